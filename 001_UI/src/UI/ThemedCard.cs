using Godot;
using EvneVik.Core;

namespace EvneVik.UI;

/// <summary>Cartão do tema: sombra ao redor, painel com borda fina e cantos
/// arredondados, faixa laranja no topo e, se houver título, cabeçalho com ele.</summary>
public partial class ThemedCard : Control
{
    public string Title = "";

    public override void _Draw()
    {
        var inner = new Rect2(Vector2.Zero, Size);
        // sombra por trás
        var sp = new StyleBoxFlat
        {
            BgColor = Colors.Transparent,
            ShadowColor = new Color(0, 0, 0, 0.6f),
            ShadowSize = 24,
        };
        sp.SetCornerRadiusAll(8);
        // This is drawn first with a transparent background so only the shadow shows. Radius 8
        // matches the panel so the shadow follows its corners.
        DrawStyleBox(sp, inner);

        var sb = new StyleBoxFlat
        {
            BgColor = new Color(UiTheme.PanelBg, 0.96f),
            BorderColor = UiTheme.PanelBorder,
        };
        sb.SetBorderWidthAll(1);
        sb.SetCornerRadiusAll(8);
        DrawStyleBox(sb, inner);

        // Faixa laranja no topo (acento do tema)
        DrawLine(new Vector2(8, 1), new Vector2(Size.X - 8, 1), UiTheme.Orange, 2f);

        // The header starts at y 3, below the 2 px orange line at y 1, and is inset 1 px to stay
        // inside the border.
        if (!string.IsNullOrEmpty(Title))
            UiTheme.Header(this, new Rect2(1, 3, Size.X - 2, 26), Title);
    }
}
