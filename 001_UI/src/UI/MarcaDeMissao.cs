using Godot;

namespace EvneVik.UI;

/// <summary>
/// Indicador minimalista usado como marca de missão (interrogação/exclamação)
/// sobre NPCs e entregas. Balão com um bounce e um brilho sutil, redesenhado
/// a cada quadro em _Draw enquanto visível.
/// </summary>
public partial class MarcaDeMissao : Control
{
    private const float Raio = 13f;

    private string _sinal = "!";
    private Color _cor = new("f5c542");
    private float _t;

    public override void _Ready()
    {
        MouseFilter = MouseFilterEnum.Ignore;
        ZIndex = 4;
        Size = new Vector2(32, 40);
    }

    /// <summary>tipo 1, 3 ou 5 = interrogação / demais = exclamação. cor 2 = verde, 3 = roxa; demais cores dependem do tipo.</summary>
    public void Definir(int tipo, int cor)
    {
        _sinal = tipo is 1 or 3 or 5 ? "?" : "!";
        _cor = cor switch
        {
            2 => new Color("4cc46a"),
            3 => new Color("a67cf0"),
            _ => tipo switch
            {
                2 or 3 or 9 => new Color("5aa0f0"),
                4 or 5 or 8 => new Color("f07ab0"),
                7 => new Color("f0a040"),
                _ => new Color("f5c542"),
            },
        };
        QueueRedraw();
    }

    public override void _Process(double delta)
    {
        // While hidden, time stops and no redraw is queued.
        if (!Visible) return;
        _t += (float)delta;
        QueueRedraw();
    }

    public override void _Draw()
    {
        // Bob swings ±3 px with a period of about 1.96 s (2π / 3.2), which also scales the shadow
        // width between 0.88 and 1.12.
        float bob = Mathf.Sin(_t * 3.2f) * 3f;
        var centro = new Vector2(Size.X / 2f, Raio + 3f + bob);

        // Sombra no chão.
        DrawSetTransform(new Vector2(Size.X / 2f, Size.Y - 4f), 0f, new Vector2(1f - bob * 0.04f, 0.35f));
        DrawCircle(Vector2.Zero, Raio * 0.7f, new Color(0, 0, 0, 0.28f));
        // Reset the transform so the halo and balloon are not squashed like the shadow.
        DrawSetTransform(Vector2.Zero, 0f, Vector2.One);

        // Halo + balão.
        DrawCircle(centro, Raio + 4f + Mathf.Sin(_t * 4f) * 1.2f, new Color(_cor, 0.22f));
        DrawCircle(centro, Raio + 1.5f, new Color(0.08f, 0.06f, 0.04f, 0.9f));
        DrawCircle(centro, Raio, _cor);
        DrawCircle(centro + new Vector2(0, 3.25f), Raio * 0.82f, _cor.Darkened(0.12f));
        DrawCircle(centro - new Vector2(Raio * 0.32f, Raio * 0.38f), Raio * 0.32f, new Color(1, 1, 1, 0.45f));

        // Sinal com contorno.
        var fonte = HudStyle.Bold;
        const int size = 19;
        float largura = fonte.GetStringSize(_sinal, HorizontalAlignment.Left, -1, size).X;
        // DrawString places the origin on the baseline, so shifting down by size * 0.36 (about 6.8
        // px at size 19) roughly centres the glyph in the balloon.
        var origem = new Vector2(centro.X - largura / 2f, centro.Y + size * 0.36f);
        // Outline goes first so the white fill covers its inner half.
        DrawStringOutline(fonte, origem, _sinal, HorizontalAlignment.Left, -1, size, 4, new Color(0.15f, 0.08f, 0.02f, 0.9f));
        DrawString(fonte, origem, _sinal, HorizontalAlignment.Left, -1, size, Colors.White);
    }
}
