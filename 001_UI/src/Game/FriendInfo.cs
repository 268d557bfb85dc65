namespace EvneVik.Game;

/// <summary>Um amigo da lista: conta, personagem, nome e se está online.</summary>
public sealed class FriendInfo
{
    public uint Aid, Cid;
    public string Name = "";
    public bool Online;
}
