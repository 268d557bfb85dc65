/*
 * Clickable controls drawn by hand in Godot. The base class sets hover and pressed flags from
 * mouse notifications and left-button input, then redraws. A click fires only on release, when the
 * press began on the control and the pointer never left it; it plays the button sound and then
 * invokes Apertou. Each subclass reads these flags in _Draw to pick its colors. Desligado blocks
 * input and switches to the disabled colors.
 */
using Godot;

namespace EvneVik.UI;

/// <summary>Base: estados hover/pressionado + callback no release dentro do botão.</summary>
public abstract partial class BotaoDesenhado : Control
{
    /// <summary>
    /// _apertado is set by a left press and cleared by the release or by the mouse leaving, so it
    /// marks a click that is still pending.
    /// </summary>
    protected bool _hover, _apertado;
    private bool _desligado;
    public bool Desligado
    {
        get => _desligado;
        set
        {
            _desligado = value;
            // The cursor and the redraw change with the flag, so a disabled button shows at once
            // without further input.
            MouseDefaultCursorShape = value ? CursorShape.Arrow : CursorShape.PointingHand;
            QueueRedraw();
        }
    }
    public System.Action Apertou;

    public override void _Ready()
    {
        // Stop makes this control take mouse events itself instead of passing them to controls
        // behind it.
        MouseFilter = MouseFilterEnum.Stop;
        MouseDefaultCursorShape = CursorShape.PointingHand;
    }
    public override void _Notification(int what)
    {
        // Leaving also clears _apertado, so a release outside the button never fires Apertou.
        if (what == NotificationMouseEnter) { _hover = true; QueueRedraw(); }
        else if (what == NotificationMouseExit) { _hover = false; _apertado = false; QueueRedraw(); }
    }
    public override void _GuiInput(InputEvent e)
    {
        // Events other than the left button, and every event while disabled, return before
        // AcceptEvent, so they stay unhandled.
        if (e is not InputEventMouseButton m || m.ButtonIndex != MouseButton.Left || Desligado) return;
        if (m.Pressed) { _apertado = true; QueueRedraw(); }
        else if (_apertado)
        {
            _apertado = false; QueueRedraw();
            EvneVik.Effects.SoundManager.PlayButton();
            // Apertou may be null; the sound plays even when nothing is subscribed.
            Apertou?.Invoke();
        }
        // Both the press and the matching release are marked as handled here.
        AcceptEvent();
    }
}

/// <summary>CTA azul angular hexagonal ("Entrar no servidor" / "Iniciar Jornada").</summary>
public partial class BotaoEntrar : BotaoDesenhado
{
    public string Texto = "";

    public override void _Draw()
    {
        // m is the horizontal inset of the pointed ends. For example, h = 66 gives m = 30, so the
        // top edge runs from x = 30 to w − 30 and the tips sit at y = 33.
        float w = Size.X, h = Size.Y, m = h / 2.2f;
        var pts = new[] {
            new Vector2(m, 0), new Vector2(w - m, 0), new Vector2(w, h / 2),
            new Vector2(w - m, h), new Vector2(m, h), new Vector2(0, h / 2) };
        // Sombra/glow azul
        if (_hover && !Desligado)
            Desenho.DesenharSombra(this, new Rect2(m * 0.6f, 4, w - m * 1.2f, h - 8), 20, new Color(Desenho.AzulBrilho, 0.5f), 16);
        // Degradê simulado: duas camadas de polígono
        Desenho.PoligonoGradiente(this, pts,
            Desligado ? new Color("a3adc4") : _apertado ? Desenho.AzulPressionado : _hover ? UiTheme.BotaoPrincipalSobre : Desenho.AzulBrilho,
            Desligado ? new Color("7f8aa3") : _apertado ? Desenho.AzulPressionado.Darkened(0.2f) : Desenho.AzulPressionado);
        Desenho.ContornoPoligono(this, pts, Desenho.BordaBotao, 2f);
        // Brilho interno no topo
        Desenho.ContornoPoligono(this, new[] {
            new Vector2(m + 4, 5), new Vector2(w - m - 4, 5), new Vector2(w - 8, h / 2),
            new Vector2(w - m - 4, h - 5), new Vector2(m + 4, h - 5), new Vector2(8, h / 2) },
            new Color(1, 1, 1, 0.3f), 1f);
        DrawLine(new Vector2(m + 6, 7), new Vector2(w - m - 6, 7), new Color(1, 1, 1, 0.25f), 1f);
        // Detalhes de sci-fi nas bordas: linhas com nós.
        if (w >= 340)
            foreach (int dir in new[] { -1, 1 })
            {
                // The side lines are drawn only when w ≥ 340. On the left, a line from x = 26 to m
                // + 26 (56 when m = 30), mirrored on the right.
                float x0 = dir < 0 ? 26 : w - 26;
                float x1 = dir < 0 ? m + 26 : w - m - 26;
                DrawLine(new Vector2(x0, h / 2), new Vector2(x1, h / 2), new(1, 1, 1, 0.55f), 1.2f);
                Desenho.PontoBrilho(this, new Vector2(x0, h / 2), 3, new Color(1, 1, 1, 0.8f), false);
                Desenho.PontoBrilho(this, new Vector2(x1, h / 2), 2, new Color(1, 1, 1, 0.6f), false);
            }
        // Texto e ícone centralizados juntos.
        var f = Desenho.Fonte;
        int fontSz = 27;
        float textW = f.GetStringSize(
            Texto, HorizontalAlignment.Left, -1, fontSz).X;
        // The text starts 22 px right of center so the icon, drawn 30 px to its left, and the text
        // are centered together. With w = 400 and textW = 200, x = 122 and the icon sits at 92.
        float x = (w - textW) / 2 + 22;
        Desenho.IconeEntrar(this, new Vector2(x - 30, h / 2), 11, Colors.White);
        Desenho.DesenharTexto(this, f, new Vector2(x, h / 2 + 10),
            Texto, fontSz, Colors.White, HorizontalAlignment.Left, -1, 3);
    }
}

/// <summary>Botão frio sobre vidro: pílula com ícone (+, lixeira, voltar).</summary>
public partial class BotaoClaro : BotaoDesenhado
{
    public string Texto = "";
    public enum Icone { Mais, Lixeira, Voltar }
    public Icone Tipo;
    public bool Perigo;

    public override void _Draw()
    {
        var r = new Rect2(Vector2.Zero, Size);
        if (_hover && !Desligado)
            Desenho.DesenharSombra(this, r, 8, new Color(Desenho.AzulBrilho, 0.35f), 8);
        Desenho.RetanguloGradiente(this, r, 8, _apertado ? UiTheme.BotaoBg : UiTheme.CampoBg,
            _hover ? UiTheme.BotaoSobre : UiTheme.BotaoBg, true, true);
        Desenho.ContornoArredondado(this, r, 8, _hover && !Desligado ? Desenho.Cromado : Desenho.CromadoClaro, 1.6f);
        // Color priority is disabled, then danger, then the normal steel blue; the icon follows
        // the same order.
        var cor = Desligado ? new Color("a3adc4") : Perigo ? Desenho.Vermelho : Desenho.AzulAco;
        var iconeCor = Desligado ? cor : Perigo ? Desenho.Vermelho : Desenho.AzulIcone;
        // Texto e ícone juntos no centro da pílula.
        var f = HudStyle.Bold;
        int fontSz = 16;
        float textW = f.GetStringSize(Texto, HorizontalAlignment.Left, -1, fontSz).X;
        // This works the same way with a 14 px shift and the icon 20 px left. With width 200 and
        // textW 80, x = 74 and the icon center is at 54.
        float x = (Size.X - textW) / 2 + 14;
        var iconeC = new Vector2(x - 20, Size.Y / 2);
        switch (Tipo)
        {
            case Icone.Mais:
                DrawCircle(iconeC, 10, iconeCor);
                DrawLine(iconeC + new Vector2(-5, 0), iconeC + new Vector2(5, 0), Colors.White, 2);
                DrawLine(iconeC + new Vector2(0, -5), iconeC + new Vector2(0, 5), Colors.White, 2); break;
            case Icone.Lixeira: Desenho.IconeLixeira(this, iconeC, iconeCor); break;
            case Icone.Voltar: Desenho.IconeVoltar(this, iconeC, iconeCor); break;
        }
        Desenho.DesenharTexto(this, f,
            new Vector2(x, Size.Y / 2 + 6),
            Texto, fontSz, cor, HorizontalAlignment.Left, -1, 0);
    }
}
