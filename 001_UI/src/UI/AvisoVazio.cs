using Godot;
using EvneVik.Core;

namespace EvneVik.UI;

/// <summary>Aviso no lugar da lista vazia da Agência: sem anúncios ou nenhum nos filtros.</summary>
public partial class AvisoVazio : Control
{
    /// <summary>Há anúncios, mas os filtros esconderam todos.</summary>
    public bool TemAnuncios;

    /// <summary>
    /// Ignores the mouse so clicks reach the list underneath.
    /// </summary>
    public AvisoVazio() => MouseFilter = MouseFilterEnum.Ignore;

    public override void _Draw()
    {
        // Two lines around the vertical middle: the title 4 px above it, the hint 16 px below.
        // TemAnuncios picks the filtered-out wording.
        float y = Size.Y / 2f;
        DrawString(EstiloV3.F(900), new Vector2(0, y - 4), Lang.T(TemAnuncios ? "Nenhum grupo com esses filtros." : "Nenhum grupo recrutando agora."),
            HorizontalAlignment.Center, Size.X, 14, EstiloV3.Marinho);
        DrawString(EstiloV3.F(700), new Vector2(0, y + 16), Lang.T(TemAnuncios ? "Tente limpar os filtros." : "Registre o seu grupo e chame aventureiros!"),
            HorizontalAlignment.Center, Size.X, 11, EstiloV3.Apagado);
    }
}
