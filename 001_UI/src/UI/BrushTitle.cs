using Godot;

namespace EvneVik.UI;

/// <summary>Logo em pincel: fonte grossa, preenchimento branco e traço escuro grosso
/// ao redor do texto, com subtítulo opcional centralizado abaixo.</summary>
public partial class BrushTitle : Control
{
    public string Text = Main.NomeDoJogo;
    public string Subtitle = "";
    public int FontSize = 44;

    private double _t;

    public override void _Ready() => MouseFilter = MouseFilterEnum.Ignore;

    public override void _Process(double delta)
    {
    }

    public override void _Draw()
    {
        var f = HudStyle.Bold;
        // The width is measured on the translated string so the centering matches what is drawn.
        string t = Core.Lang.T(Text);
        float w = f.GetStringSize(t, fontSize: FontSize).X;
        var cell = Size;
        float baseY = FontSize * 1.3f;
        // The outline is drawn before the fill so the white covers the inner half of the stroke.
        // With FontSize 44 the baseline sits at 57.2 + 15.84 = 73.04.
        var base0 = new Vector2((cell.X - w) / 2f, baseY + FontSize * 0.36f);

        // traço grosso escuro
        DrawStringOutline(f, base0, t, fontSize: FontSize, size: 8, modulate: new Color(0.05f, 0.08f, 0.18f, 0.9f));
        // preenchimento branco
        DrawString(f, base0, t, fontSize: FontSize, modulate: Colors.White);

        if (!string.IsNullOrEmpty(Subtitle))
        {
            HudStyle.Text(this, HudStyle.Bold, new Vector2(0, baseY + FontSize * 1.2f), Subtitle, 13,
                new Color(0.85f, 0.92f, 1f), 4, HorizontalAlignment.Center, cell.X, true);
        }
    }
}
