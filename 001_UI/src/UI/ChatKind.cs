namespace EvneVik.UI;

/// <summary>Canal de uma linha do chat: decide a aba e a cor de fundo.</summary>
public enum ChatKind
{
    General,
    System,
    Self,
    Whisper,
    Party,
    Guild,
    Trade,
    World,
    Broadcast,
}
