namespace EvneVik.UI;

public partial class SpritePreview
{
    /// <summary>O personagem passado por último a <see cref="Show"/>.</summary>
    public Game.CharInfo Info { get; private set; }

    /// <summary>Mostra o primeiro dos arquivos de monstro (ou NPC) que existir; false se nenhum.</summary>
    public bool Carregar(IEnumerable<string> arquivos) => arquivos.Any(MostrarMonstro);
}
