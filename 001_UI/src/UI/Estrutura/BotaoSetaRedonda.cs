using Godot;

namespace EvneVik.UI;

/// <summary>Botao seta redondo, desenhado via script.</summary>
public partial class SetaRedonda : BotaoDesenhado
{
    public bool Direita;

    public override void _Draw()
    {
        var area = new Rect2(Vector2.Zero, Size);
        A.H.A(this, area, 8f, this._hover ? UiTheme.BotaoPrincipalSobre : A.H.f(), A.H.G());
        A.H.A(this, area, 8f, A.H.E(), 1.4f);

        Vector2 c = this.Size / 2f;
        float t = 7f;
        float f = this.Direita ? 1 : -1;
        this.DrawPolyline(new Vector2[]
        {
            c + new Vector2(-t * 0.5f * f, -t),
            c + new Vector2(t * 0.5f * f, 0),
            c + new Vector2(-t * 0.5f * f, t),
        }, Colors.White, 2.6f, true);
    }
}
