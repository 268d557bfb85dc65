/*
 * Draws a round coin badge scaled to the control: a darker shadow disc offset downward, the tinted
 * face, a darker inner disc with a lighter rim, and a centred glyph.
 */
using Godot;

namespace EvneVik.UI;

public partial class CoinIcon : Control
{
    public Godot.Color Tint = new(0.96f, 0.72f, 0.2f);
    public string Glyph = "z";

    public override void _Draw()
    {
        var c = Size / 2;
        // Radius is half the shorter side minus one pixel, so a 30x30 control gives r = 14.
        float r = Mathf.Min(Size.X, Size.Y) / 2 - 1;
        DrawCircle(c + new Vector2(0, 1.5f), r, Tint.Darkened(0.45f));
        DrawCircle(c, r, Tint);
        DrawCircle(c, r * 0.72f, Tint.Darkened(0.12f));
        DrawArc(c, r * 0.72f, 0, Mathf.Tau, 24, Tint.Lightened(0.35f), 1.2f);
        HudStyle.Text(this, HudStyle.Bold, new Vector2(c.X - r, c.Y + r * 0.42f), Glyph, (int)(r * 1.15f), Tint.Darkened(0.6f), align: HorizontalAlignment.Center, width: r * 2);
    }
}
