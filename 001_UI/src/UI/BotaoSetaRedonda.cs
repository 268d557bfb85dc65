/*
 * Draws a rounded orange button with a white chevron on top, lightening the fill while the
 * inherited _hover flag is set; Direita chooses whether the chevron points right or left.
 */
using Godot;

namespace EvneVik.UI;

/// <summary>Botao seta redondo, desenhado via script.</summary>
public partial class SetaRedonda : BotaoDesenhado
{
    public bool Direita;

    public override void _Draw()
    {
        var area = new Rect2(Vector2.Zero, Size);
        ThemeArt.FillCard(this, area, 8f, this._hover ? UiTheme.BotaoPrincipalSobre : ThemeArt.StrongOrange, ThemeArt.OptionText);
        ThemeArt.OutlineCard(this, area, 8f, ThemeArt.ButtonHighlight, 1.4f);

        Vector2 c = this.Size / 2f;
        float t = 7f;
        // f mirrors every x offset: with Direita true the tip sits 3.5 px right of the centre c,
        // otherwise 3.5 px left.
        float f = this.Direita ? 1 : -1;
        this.DrawPolyline(new Vector2[]
        {
            c + new Vector2(-t * 0.5f * f, -t),
            c + new Vector2(t * 0.5f * f, 0),
            c + new Vector2(-t * 0.5f * f, t),
        }, Colors.White, 2.6f, true);
    }
}
