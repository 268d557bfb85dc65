/*
 * Shows a gamepad drawing surrounded by one card per physical button, and lets the user assign an
 * action to each button in two layers: without L1 and with L1 held. Alternar keeps a single shared
 * instance under the HUD and shows or hides it. _Ready builds the cards from Linhas. Each frame,
 * _Process polls the first connected pad to light pressed buttons, move the sticks and follow the
 * physical L1. Clicking a card opens Escolher, which writes through ControleCfg.Definir.
 * ControleCfg.Mudou and pad connection changes call Atualizar to refresh texts and redraw. While
 * visible, the window keeps WorldScene.ControleOcupado set, and Close and _ExitTree clear it.
 */
using Godot;
using EvneVik.Core;
using EvneVik.Game;

namespace EvneVik.UI;

// Mapa do controle: o desenho de um controle com cada botão físico e a ação de cada um —
// com e sem o L1 segurado. Clica no botão e escolhe o que ele faz.
public partial class ControleWindow : ThemedWindow
{
    /// <summary>
    /// These are layout coordinates at scale 1. Abrir shrinks the whole window through Scale, so
    /// every position below stays in this 900x580 space.
    /// </summary>
    private const float LargW = 900f, AltW = 580;
    /// <summary>
    /// With the Colu margin, the left column starts at x 14, the right column at 900 - 14 - 228 =
    /// 658 and the centre card at (900 - 228) / 2 = 336.
    /// </summary>
    private const float LargCartao = 228;
    // Onde fica o desenho do controle na janela.
    private static readonly Rect2 Pad = new(254, 104, 392, 300);
    /// <summary>
    /// Disco is the card height and, plus 12, the row pitch. Row 0 sits at y 62 + 14 = 76 and row 7
    /// at 76 + 7 * 52 = 440.
    /// </summary>
    private const float Disco = 40;
    /// <summary>
    /// Colu is used both as the outer margin of the columns and as the extra top offset of the
    /// rows.
    /// </summary>
    private const float Colu = 14;

    // Botão → (coluna: 0 esquerda, 1 direita, 2 centro; posição na coluna; ponto na arte).
    // 100 e 101 são os gatilhos R2 e L2 lidos como botão.
    private static readonly (int Botao, int Lado, int Pos, Vector2 Ponto)[] Linhas = {
        (101, 0, 0, new(100, 14)), ((int)JoyButton.LeftShoulder, 0, 1, new(100, 32)),
        ((int)JoyButton.DpadUp, 0, 2, new(100, 86)), ((int)JoyButton.DpadLeft, 0, 3, new(76, 110)),
        ((int)JoyButton.DpadDown, 0, 4, new(100, 134)), ((int)JoyButton.DpadRight, 0, 5, new(124, 110)),
        ((int)JoyButton.Back, 0, 6, new(140, 62)), ((int)JoyButton.LeftStick, 0, 7, new(146, 176)),
        (100, 1, 0, new(292, 14)), ((int)JoyButton.RightShoulder, 1, 1, new(292, 32)),
        ((int)JoyButton.Y, 1, 2, new(292, 84)), ((int)JoyButton.B, 1, 3, new(318, 110)),
        ((int)JoyButton.A, 1, 4, new(292, 136)), ((int)JoyButton.X, 1, 5, new(266, 110)),
        ((int)JoyButton.Start, 1, 6, new(252, 62)), ((int)JoyButton.RightStick, 1, 7, new(246, 176)),
        (20, 2, 0, new(196, 72)), // 20 = o touchpad do PS4
    };
    /// <summary>
    /// Holds the layer the cards show and the layer Escolher writes into. It is switched by the two
    /// layer buttons or by an edge of the physical L1 in _Process.
    /// </summary>
    private bool _comL1;
    private Label _status, _aviso;
    private Button _semL1, _comL1Btn;
    private Desenho _desenho;
    /// <summary>
    /// Holds the physical L1 state from the previous frame, so only a press or a release changes
    /// the layer. A mouse choice made while L1 stays held is therefore kept.
    /// </summary>
    private bool _l1Antes;
    /// <summary>
    /// Holds the single window reused by Alternar. _ExitTree clears it only if it still points to
    /// that window.
    /// </summary>
    public static ControleWindow Aberta;

    /// <summary>
    /// If the shared window is still valid, this only toggles it between closed and open. Otherwise
    /// it creates one under HudRoot and opens it.
    /// </summary>
    public static void Alternar(Node onde)
    {
        if (Aberta != null && GodotObject.IsInstanceValid(Aberta))
        {
            if (Aberta.Visible) Aberta.Close(); else Aberta.Abrir();
            return;
        }
        // Searches the whole tree from the root (recursive, not owned-only) for a Control named
        // HudRoot. It does nothing when onde is null or no such Control exists.
        if (onde?.GetTree().Root.FindChild("HudRoot", true, false) is not Control hud) return;
        Aberta = new ControleWindow();
        hud.AddChild(Aberta);
        Aberta.Abrir();
    }

    /// <summary>
    /// Cartao._Draw reads this to pick which layer's action to show.
    /// </summary>
    public bool ComL1 => _comL1;

    // Monta a janela: o estado do controle no cabeçalho, as duas camadas (sem/com L1) acima
    // do desenho, um cartão por botão nas colunas em volta dele, o aviso e o "padrão" embaixo.
    public override void _Ready()
    {
        base._Ready();
        Title = Lang.T("Configurar controle");
        Size = new Vector2(LargW, AltW);
        _status = MakeLabel("", 12);
        _status.Position = new Vector2(50, 40);
        _status.Size = new Vector2(LargW - 64, 18);
        AddChild(_status);
        // Half the drawing width minus an 8 px gap is (392 - 8) / 2 = 192, so the two layer
        // buttons together span exactly x 254 to 646, the width of the drawing.
        float meio = (Pad.Size.X - 8) / 2;
        _semL1 = UiTheme.Button("", MostrarSemL1);
        _semL1.Position = new Vector2(Pad.Position.X, 70);
        _semL1.Size = new Vector2(meio, 28);
        AddChild(_semL1);
        _comL1Btn = UiTheme.Button("", MostrarComL1);
        _comL1Btn.Position = new Vector2(Pad.End.X - meio, 70);
        _comL1Btn.Size = new Vector2(meio, 28);
        AddChild(_comL1Btn);
        // The drawing ignores the mouse, so it never takes clicks or hover.
        _desenho = new Desenho { Position = Pad.Position, Size = Pad.Size, MouseFilter = MouseFilterEnum.Ignore };
        AddChild(_desenho);
        foreach (var l in Linhas)
        {
            // Lado 0 gives x 14, Lado 1 gives x 658 and Lado 2 centres the card. For example, the
            // touchpad entry lands at x 336.
            float x = l.Lado == 0 ? Colu : l.Lado == 1 ? LargW - Colu - LargCartao : (LargW - LargCartao) / 2;
            // The centre card goes right under the drawing (Pad.End.Y = 404). Side cards stack by
            // Pos, so DpadUp at Pos 2 gets y 76 + 2 * 52 = 180.
            float y = l.Lado == 2 ? Pad.End.Y : 62 + Colu + l.Pos * (Disco + 12);
            // Ponto is moved from art coordinates to window coordinates here, because the window's
            // _Draw runs the wires in window space.
            var c = new Cartao { Botao = l.Botao, Lado = l.Lado, Ponto = Pad.Position + l.Ponto, Janela = this, Position = new Vector2(x, y), Size = new Vector2(LargCartao, Disco) };
            AddChild(c);
            _cartoes.Add(c);
        }
        _aviso = MakeLabel("", 12, false, UiTheme.TextDim);
        _aviso.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        _aviso.Position = new Vector2(Colu, AltW - 68);
        // The width 900 - 42 - 160 = 698 leaves room for the 160 px reset button on the same
        // bottom strip.
        _aviso.Size = new Vector2(LargW - Colu * 3 - 160, 54);
        AddChild(_aviso);
        var padrao = UiTheme.Button(Lang.T("Restaurar padrao"), RestaurarPadrao);
        padrao.Position = new Vector2(LargW - Colu - 160, AltW - 44);
        padrao.Size = new Vector2(160, 30);
        AddChild(padrao);
        // These are static events, so they hold a reference to this window until _ExitTree removes
        // the handlers.
        ControleCfg.Mudou += Atualizar;
        Input.JoyConnectionChanged += Conexao;
    }

    public override void _ExitTree()
    {
        ControleCfg.Mudou -= Atualizar;
        Input.JoyConnectionChanged -= Conexao;
        if (Aberta == this) Aberta = null;
        // _Process sets this flag again every frame while visible, so clearing it here only
        // matters once the window is gone.
        WorldScene.ControleOcupado = false;
    }

    public override void Close()
    {
        base.Close();
        // Clears the flag right away instead of waiting for the next _Process frame.
        WorldScene.ControleOcupado = false;
    }

    private void Conexao(long id, bool ligado)
    {
        // The pad id and state are ignored. Any connection change just refreshes the status line
        // and the labels.
        if (GodotObject.IsInstanceValid(this)) Atualizar();
    }

    // A janela é grande: encolhe para caber na tela e abre centralizada.
    private void Abrir()
    {
        // Measures the viewport through the parent HUD when there is one, and falls back to the
        // window itself.
        var tela = UiTheme.ViewSize(GetParent() as CanvasItem ?? this);
        // The scale never goes above 1. For an 800x600 screen it is min(1, 784 / 900 = 0.871, 584
        // / 580 = 1.007) = 0.871.
        float e = Mathf.Min(1f, Mathf.Min((tela.X - 16) / LargW, (tela.Y - 16) / AltW));
        Scale = new Vector2(e, e);
        // Centres the window using its scaled size, not the 900x580 layout size.
        Open(new Vector2((tela.X - LargW * e) / 2, (tela.Y - AltW * e) / 2));
        Atualizar();
    }

    /// <summary>
    /// The message line holds one message at a time; each call replaces the previous one.
    /// </summary>
    private void Dizer(string t) { _aviso.Text = t; }

    private void MostrarSemL1()
    {
        _comL1 = false;
        Atualizar();
    }

    private void MostrarComL1()
    {
        _comL1 = true;
        Atualizar();
    }

    private void RestaurarPadrao()
    {
        ControleCfg.Padrao();
        Dizer(Lang.T("Os botoes voltaram ao padrao."));
    }

    // ───────── tela ─────────

    private void Atualizar()
    {
        // Atualizar can arrive from static events or the connection signal. A null _status means
        // _Ready has not built the controls yet.
        if (!GodotObject.IsInstanceValid(this) || _status == null) return;
        var pads = Input.GetConnectedJoypads();
        bool ha = pads.Count > 0;
        // Only the first connected pad is reported, the same pad that _Process reads.
        _status.Text = ha ? Lang.F("Controle conectado: {0}", Input.GetJoyName(pads[0])) : Lang.T("Nenhum controle conectado. Ligue pelo cabo USB ou Bluetooth.");
        _status.AddThemeColorOverride("font_color", ha ? new Color(0.15f, 0.55f, 0.2f) : new Color(0.8f, 0.3f, 0.2f));
        bool ps = ControleCfg.EstiloPlaystation();
        _semL1.Text = Lang.T(ps ? "Sem L1" : "Sem LB");
        _comL1Btn.Text = Lang.T(ps ? "Com L1 segurado" : "Com LB segurado");
        // The second argument marks which layer button shows as active.
        UiTheme.StyleButton(_semL1, !_comL1);
        UiTheme.StyleButton(_comL1Btn, _comL1);
        _desenho.Playstation = ps;
        // O touchpad (botão 20) só aparece no estilo PlayStation.
        foreach (var c in _cartoes)
        {
            // Hidden cards also skip their wire in the window's _Draw.
            c.Visible = c.Botao != 20 || ps;
            // Every card is redrawn, since its action text depends on both the layer and the
            // current configuration.
            c.QueueRedraw();
        }
        _desenho.QueueRedraw();
        // The window is redrawn too, because the wires depend on which cards are visible.
        QueueRedraw();
        // The default hint is written only when the line is empty, so a message from Escolher or
        // RestaurarPadrao stays until replaced.
        if (_aviso.Text == "") Dizer(Lang.T("Clique no quadro de um botao para escolher o que ele faz. Fixos: analogico esquerdo anda, analogico direito move o cursor e o L1 serve para as combinacoes."));
    }

    /// <summary>
    /// Holds the cards in Linhas order. Atualizar, _Process and _Draw all walk this list.
    /// </summary>
    private readonly System.Collections.Generic.List<Cartao> _cartoes = new();

    // A lista de ações por botão: cada ação pode estar num botão só. Onde escolhe outra, a
    // escolhida passa para lá — e o que estava nele fica sem ação (dá para desfazer pelo "nada").
    internal void Escolher(Cartao c)
    {
        // A new popup is built on each click and freed after a choice or when it hides.
        var menu = new PopupMenu();
        menu.AddThemeFontOverride("font", HudStyle.Font);
        menu.AddThemeFontSizeOverride("font_size", 12);
        // Id 0 means clear the button. Action k of lista gets id k + 1.
        menu.AddItem(Lang.T("(nada)"), 0);
        var lista = new System.Collections.Generic.List<ControleCfg.Acao>();
        string grupo = "";
        foreach (var a in ControleCfg.Todas)
        {
            // The "tecla:barra" prefix is tested first because it also starts with "tecla:". A
            // header is added each time the group changes from the previous action, so the same
            // header repeats if ControleCfg.Todas interleaves groups.
            string g = a.Id.StartsWith("tecla:barra") ? "barra" : a.Id.StartsWith("tecla:") ? "janelas" : "controle";
            if (g != grupo)
            {
                menu.AddSeparator(g == "barra" ? Lang.T("Barra de atalhos") : g == "janelas" ? Lang.T("Janelas e atalhos") : Lang.T("Acoes"));
                grupo = g;
            }
            lista.Add(a);
            // lista.Count right after Add is the new action's 1-based id, which is why the handler
            // reads lista[id - 1].
            menu.AddItem(Lang.T(a.Nome), lista.Count);
        }
        menu.IdPressed += id =>
        {
            // The button comes from the card captured at creation, but _comL1 is read when the
            // item is picked. The choice goes to the layer shown at that moment.
            int botao = c.Botao;
            var antes = ControleCfg.DoBotaoExato(botao, _comL1);
            if (id == 0)
            {
                // Button -1 with no L1 takes the action off any button. -1 is also the "no button"
                // value tested in the message below.
                if (antes != null) ControleCfg.Definir(antes, -1, false);
                Dizer(Lang.F("{0}: sem acao.", Nome(botao)));
            }
            else
            {
                var acao = lista[(int)id - 1];
                // The previous button and layer are read before Definir, so the message can say
                // where the action was.
                int de = acao.Botao;
                bool antesL1 = acao.L1;
                ControleCfg.Definir(acao, botao, _comL1);
                // "Moved from" is only reported when the action had a button and its button or
                // layer differs. Example: an action on X without L1, chosen for A with L1, reports
                // leaving X.
                Dizer(de != -1 && (de != botao || antesL1 != _comL1) ? Lang.F("{0} agora e {1} (saiu de {2}).", Lang.T(acao.Nome), Nome(botao), (antesL1 ? "L1 + " : "") + ControleCfg.NomeDoBotao(de)) : Lang.F("{0} agora e {1}.", Lang.T(acao.Nome), Nome(botao)));
            }
            menu.QueueFree();
        };
        // Hiding can follow a selection that already queued the free, so validity is checked
        // before freeing again.
        menu.PopupHide += () => { if (GodotObject.IsInstanceValid(menu)) menu.QueueFree(); };
        AddChild(menu);
        // Opens the popup right under the card. The card height is multiplied by the window Scale,
        // because the shrunken window also shrinks the card on screen.
        var pos = c.GetScreenPosition() + new Vector2(0, c.Size.Y * Scale.Y);
        // A height of 0 lets the menu size itself to its items. MaxSize then caps it at 320x460.
        menu.Popup(new Rect2I((Vector2I)pos, new Vector2I(260, 0)));
        menu.MaxSize = new Vector2I(320, 460);
    }

    /// <summary>
    /// Prefixes the layer modifier when the L1 layer is active. The prefix follows the button
    /// style, L1 or LB.
    /// </summary>
    private string Nome(int botao) { return (_comL1 ? (ControleCfg.EstiloPlaystation() ? "L1 + " : "LB + ") : "") + Lang.T(ControleCfg.NomeDoBotao(botao)); }

    // ───────── prévia ao vivo ─────────

    public override void _Process(double delta)
    {
        // The flag mirrors visibility on every frame, including the frames where the window is
        // hidden.
        WorldScene.ControleOcupado = Visible;
        if (!Visible) return;
        var pads = Input.GetConnectedJoypads();
        // With no pad, id is -1, so every card reads as not pressed.
        int id = pads.Count > 0 ? pads[0] : -1;
        bool mudou = false;
        foreach (var c in _cartoes)
        {
            // Codes 100 and 101 are not Godot buttons. The right and left triggers count as
            // pressed past half travel (axis > 0.5).
            bool on = id >= 0 && (c.Botao == 100 ? Input.GetJoyAxis(id, JoyAxis.TriggerRight) > 0.5f
                : c.Botao == 101 ? Input.GetJoyAxis(id, JoyAxis.TriggerLeft) > 0.5f // gatilho virando botão
                : Input.IsJoyButtonPressed(id, (JoyButton)c.Botao));
            // Only cards whose state flipped are redrawn. The flag decides whether the drawing
            // needs a redraw.
            if (on != c.Apertado) { c.Apertado = on; c.QueueRedraw(); mudou = true; }
            // The drawing's table is written for every card every frame, so it always matches the
            // cards.
            _desenho._pressed[c.Botao] = on;
        }
        if (id >= 0)
        {
            var esq = new Vector2(Input.GetJoyAxis(id, JoyAxis.LeftX), Input.GetJoyAxis(id, JoyAxis.LeftY));
            var dir = new Vector2(Input.GetJoyAxis(id, JoyAxis.RightX), Input.GetJoyAxis(id, JoyAxis.RightY));
            // Stick values are copied only when they change. With no pad they are not updated and
            // keep their last values.
            if (esq != _desenho.Esq || dir != _desenho.Dir) { _desenho.Esq = esq; _desenho.Dir = dir; mudou = true; }
            // "Segurando L1": o L1 físico troca a camada mostrada nos cards.
            bool l1 = Input.IsJoyButtonPressed(id, JoyButton.LeftShoulder);
            if (l1 != _l1Antes)
            {
                _l1Antes = l1;
                // On an L1 edge, the layer follows the physical button and Atualizar refreshes
                // every card's text.
                if (l1 != _comL1) { _comL1 = l1; Atualizar(); } // a coluna dos cards acompanha
            }
        }
        if (mudou) _desenho.QueueRedraw();
    }

    // ───────── desenho do controle ─────────

    public override void _Draw()
    {
        // Draws the themed frame first, then the header icon, then the wires on top.
        UiTheme.Window(this, Size, Title, Hint, true);
        DesenharIconeControle(this, new Vector2(16, 40), new Color(0.12f, 0.21f, 0.48f));
        // Fio de cada cartão até o botão correspondente na arte.
        foreach (var c in _cartoes)
        {
            if (!c.Visible) continue;
            // The wire starts at mid-height (20 of 40) on the inner edge of side cards, and at the
            // top centre of the centre card.
            var ponta = c.Lado == 0 ? c.Position + new Vector2(LargCartao, 20)
                : c.Lado == 1 ? c.Position + new Vector2(0, 20)
                : c.Position + new Vector2(LargCartao / 2, 0);
            // A pressed button's wire becomes more opaque and 2 px thick.
            DrawLine(ponta, c.Ponto, new Color(0.35f, 0.42f, 0.6f, c.Apertado ? 0.9f : 0.35f), c.Apertado ? 2 : 1, true);
            DrawCircle(c.Ponto, 2.5f, new Color(0.35f, 0.42f, 0.6f, 0.7f));
        }
    }

    // Ícone pequeno de controle no cabeçalho.
    private static void DesenharIconeControle(CanvasItem c, Vector2 p, Color cor)
    {
        // Two grip circles are joined by a bar, with two white dots as buttons, all relative to p.
        c.DrawCircle(p + new Vector2(6, 10), 7, cor);
        c.DrawCircle(p + new Vector2(20, 10), 7, cor);
        c.DrawRect(new Rect2(p + new Vector2(5, 2), new Vector2(16, 10)), cor);
        c.DrawCircle(p + new Vector2(8, 7), 1.6f, Colors.White);
        c.DrawCircle(p + new Vector2(18, 7), 1.6f, Colors.White);
    }

    // Desenho de um botão físico: círculo colorido por tipo (A=verde, B=vermelho, X=azul,
    // Y=amarelo), ou os símbolos do PlayStation; setas em triângulo; Select/Start em
    // traços; o touchpad em retângulo; os demais com o nome no centro.
    private static void Simbolo(CanvasItem c, int b, Vector2 centro, float r, bool ps)
    {
        var fundo = new Color(0.16f, 0.18f, 0.24f);
        var branco = Colors.White;
        // Godot numbers the face buttons A = 0, B = 1, X = 2, Y = 3, so face covers exactly these
        // four.
        bool face = b >= 0 && b <= 3; // A, B, X, Y
        if (face && !ps)
        {
            fundo = b switch
            {
                0 => new Color(0.2f, 0.62f, 0.25f),
                1 => new Color(0.82f, 0.22f, 0.2f),
                2 => new Color(0.2f, 0.42f, 0.85f),
                _ => new Color(0.9f, 0.7f, 0.1f),
            };
        }
        c.DrawCircle(centro, r, fundo);
        // m is half the radius and sets the size of every glyph below.
        float m = r * 0.5f;
        // In the PlayStation style, face buttons get a shape instead of a letter and return before
        // the text is drawn.
        if (face && ps)
        {
            switch (b)
            {
                case 0: // xis
                    var azul = new Color(0.45f, 0.65f, 1f);
                    c.DrawLine(centro + new Vector2(-m, -m), centro + new Vector2(m, m), azul, 2.4f, true);
                    c.DrawLine(centro + new Vector2(-m, m), centro + new Vector2(m, -m), azul, 2.4f, true);
                    return;
                case 1: // círculo
                    c.DrawArc(centro, m, 0, Mathf.Tau, 24, new Color(1f, 0.4f, 0.4f), 2.2f, true);
                    return;
                case 2: // quadrado
                    c.DrawRect(new Rect2(centro - new Vector2(m * 0.85f, m * 0.85f), new Vector2(m * 1.7f, m * 1.7f)), new Color(1f, 0.55f, 0.85f), false, 2.2f);
                    return;
                default: // triângulo
                    var verde = new Color(0.35f, 0.95f, 0.65f);
                    var topo = centro + new Vector2(0, -m);
                    var dir = centro + new Vector2(m, m * 0.75f);
                    var esq = centro + new Vector2(-m, m * 0.75f);
                    c.DrawPolyline(new[] { topo, dir, esq, topo }, verde, 2.2f, true);
                    return;
            }
        }
        // The codes follow Godot's JoyButton numbers: 4 Back, 6 Start, 7 and 8 the sticks, 9 and
        // 10 the shoulders, 20 the touchpad, plus the two trigger codes. Any other code gets an
        // empty label.
        string texto = b switch
        {
            0 => "A",
            1 => "B",
            2 => "X",
            3 => "Y",
            101 => ps ? "L2" : "LT",
            100 => ps ? "R2" : "RT",
            9 => ps ? "L1" : "LB",
            10 => ps ? "R1" : "RB",
            7 => ps ? "L3" : "LS",
            8 => ps ? "R3" : "RS",
            6 => "≡",
            4 => ps ? "≡" : "⧉",
            20 => "▭",
            _ => "",
        };
        // Codes 11 to 14 are the D-pad. lado is sentido turned 90 degrees; for Up (0, -1) it is
        // (1, 0). The tip sits m ahead of the centre and the base 0.6m behind it.
        if (b >= 11 && b <= 14) // setas
        {
            var sentido = b switch { 11 => Vector2.Up, 12 => Vector2.Down, 13 => Vector2.Left, _ => Vector2.Right };
            var lado = new Vector2(-sentido.Y, sentido.X);
            c.DrawColoredPolygon(new[] { centro + sentido * m, centro - sentido * m * 0.6f + lado * m * 0.8f, centro - sentido * m * 0.6f - lado * m * 0.8f }, branco);
            return;
        }
        if (b == 4 || b == 6) // Select e Start
        {
            // Draws three horizontal strokes at heights -0.55m, 0 and 0.55m.
            for (int y = -1; y <= 1; y++)
                c.DrawLine(centro + new Vector2(-m * 0.8f, y * m * 0.55f), centro + new Vector2(m * 0.8f, y * m * 0.55f), branco, 1.6f);
            return;
        }
        if (b == 20)
        {
            c.DrawRect(new Rect2(centro - new Vector2(m, m * 0.6f), new Vector2(m * 2, m * 1.2f)), branco, false, 1.6f);
            return;
        }
        // The text is centred in a box 2r wide. Two-letter labels drop from size 13 to 10 to fit.
        c.DrawString(HudStyle.Bold, centro + new Vector2(-r, 4.5f), texto, HorizontalAlignment.Center, r * 2, texto.Length > 1 ? 10 : 13, branco);
    }

    // Quadro de um botão: o símbolo, o nome e a ação escolhida. Clicar abre a lista de ações.
    internal partial class Cartao : Control
    {
        /// <summary>
        /// Holds a Godot JoyButton code, or 100 or 101 for the triggers.
        /// </summary>
        public int Botao;
        /// <summary>
        /// The column decides which card edge the wire leaves from in the window's _Draw.
        /// </summary>
        public int Lado;
        public Vector2 Ponto;
        public ControleWindow Janela;
        /// <summary>
        /// Written by the window's _Process and read here and by the wire drawing.
        /// </summary>
        public bool Apertado;
        private bool _hover;

        public override void _Ready()
        {
            MouseFilter = MouseFilterEnum.Stop;
            // L1 is the fixed layer modifier, so its card gets a plain cursor and _GuiInput never
            // opens a menu for it.
            MouseDefaultCursorShape = Botao == (int)JoyButton.LeftShoulder ? CursorShape.Arrow : CursorShape.PointingHand;
        }

        public override void _Notification(int what)
        {
            if (what == NotificationMouseEnter)
            {
                _hover = true;
                QueueRedraw();
                return;
            }
            if (what == NotificationMouseExit)
            {
                _hover = false;
                QueueRedraw();
            }
        }

        public override void _GuiInput(InputEvent e)
        {
            if (e is InputEventMouseButton m && m.Pressed && m.ButtonIndex == MouseButton.Left && Botao != (int)JoyButton.LeftShoulder)
            {
                Janela.Escolher(this);
                AcceptEvent();
            }
        }

        public override void _Draw()
        {
            bool modificador = Botao == (int)JoyButton.LeftShoulder;
            // Background priority is pressed first, then hover (never for L1), then white.
            var fundo = Apertado ? new Color(0.8f, 0.88f, 1f) : _hover && !modificador ? new Color(0.94f, 0.96f, 1f) : Colors.White;
            DrawStyleBox(UiTheme.Flat(fundo, Apertado ? new Color(0.25f, 0.45f, 0.9f) : new Color(0.78f, 0.8f, 0.86f), Apertado ? 2 : 1, 8), new Rect2(Vector2.Zero, Size));
            Simbolo(this, Botao, new Vector2(22, Size.Y / 2), 13, ControleCfg.EstiloPlaystation());
            string texto;
            // The L1 card shows which layer is active instead of an action.
            if (modificador)
            {
                texto = Lang.T(Janela.ComL1 ? "(segurando: camada L1)" : "Modificador (L1 + botao)");
            }
            else
            {
                // Looks up only the exact button and layer shown, so a button empty in this layer
                // reads "(nada)".
                var acao = ControleCfg.DoBotaoExato(Botao, Janela.ComL1);
                texto = acao != null ? Lang.T(acao.Nome) : Lang.T("(nada)");
            }
            // The button name goes on the top line (y 15) and the action on the second line (y
            // 31), both clipped to the card width minus the symbol area.
            DrawString(HudStyle.Bold, new Vector2(42, 15), Lang.T(ControleCfg.NomeDoBotao(Botao)) + (Janela.ComL1 && !modificador ? "  (com L1)" : ""), HorizontalAlignment.Left, Size.X - 48, 10, UiTheme.TextDim);
            DrawString(HudStyle.Font, new Vector2(42, 31), texto, HorizontalAlignment.Left, Size.X - 48, 12, modificador ? UiTheme.TextDim : UiTheme.Text);
        }
    }

    // Desenho do controle: os dois analógicos mostram o desvio do último input e os botões
    // apertados acendem. Com "Playstation" ligado, no estilo do DualShock.
    private partial class Desenho : Control
    {
        /// <summary>
        /// Each stick holds its two axis values as read from the pad.
        /// </summary>
        public Vector2 Esq, Dir;
        /// <summary>
        /// Starts in PlayStation style until Atualizar sets the actual style.
        /// </summary>
        public bool Playstation = true;
        public readonly System.Collections.Generic.Dictionary<int, bool> _pressed = new();
        /// <summary>
        /// A button never written to the table counts as not pressed.
        /// </summary>
        private bool _P(int b) { return _pressed.TryGetValue(b, out bool v) && v; }

        public override void _Draw()
        {
            float e = Size.X / Pad.Size.X; // a arte tem 392 px: encolhe na hora que a janela encolhe
            DrawSetTransform(Vector2.Zero, 0, new Vector2(e, e));
            bool ps = Playstation;
            var aro = ps ? new Color(0.96f, 0.96f, 0.98f) : new Color(0.24f, 0.26f, 0.3f);
            var corpo = ps ? new Color(0.12f, 0.12f, 0.16f) : new Color(0.08f, 0.08f, 0.1f);
            var botao = ps ? new Color(0.14f, 0.15f, 0.19f) : new Color(0.13f, 0.14f, 0.17f);
            var destaque = new Color(0.30f, 0.55f, 1f);
            // Gatilhos.
            Gatilho(new Rect2(70, 2, 60, 22), _P(101) ? destaque : botao, corpo);
            Gatilho(new Rect2(262, 2, 60, 22), _P(100) ? destaque : botao, corpo);
            // Ombros: gatilho em y 2..24, ombro em 24..40.
            Gatilho(new Rect2(62, 24, 76, 16), _P((int)JoyButton.LeftShoulder) ? destaque : botao, corpo);
            Gatilho(new Rect2(254, 24, 76, 16), _P((int)JoyButton.RightShoulder) ? destaque : botao, corpo);
            // Aro do controle em dois tons: borda por baixo, miolo por cima.
            foreach (var (cor, folga) in new[] { (corpo, 3f), (aro, 0f) })
            {
                DrawCircle(new Vector2(96, 180), 64 + folga, cor);
                DrawCircle(new Vector2(296, 180), 64 + folga, cor);
                // A rounded box joins the two grip circles. Its corner radius grows with the
                // outline margin so the outline stays even.
                DrawStyleBox(UiTheme.Flat(cor, default, 0, (int)(46 + folga)), new Rect2(44 - folga, 36 - folga, 304 + folga * 2, 150 + folga * 2));
            }
            if (ps)
            {
                DrawStyleBox(UiTheme.Flat(_P(20) ? destaque : new Color(0.86f, 0.87f, 0.9f), corpo, 1, 10), new Rect2(150, 44, 92, 58)); // touchpad do DualShock
            }
            else
            {
                // In the other style, a round centre button is drawn instead of the touchpad. It
                // never lights.
                DrawCircle(new Vector2(196, 64), 13, new Color(0.18f, 0.6f, 0.25f));
                DrawCircle(new Vector2(196, 64), 7, new Color(0.9f, 0.95f, 0.9f));
            }
            DrawStyleBox(UiTheme.Flat(_P((int)JoyButton.Back) ? destaque : botao, default, 0, 4), new Rect2(132, 56, 14, 10));
            DrawStyleBox(UiTheme.Flat(_P((int)JoyButton.Start) ? destaque : botao, default, 0, 4), new Rect2(246, 56, 14, 10));
            // D-pad em cruz, com a seta apertada acesa.
            var dp = new Vector2(100, 110);
            DrawStyleBox(UiTheme.Flat(botao, default, 0, 4), new Rect2(dp.X - 9, dp.Y - 30, 18, 60));
            DrawStyleBox(UiTheme.Flat(botao, default, 0, 4), new Rect2(dp.X - 30, dp.Y - 9, 60, 18));
            // Each lit arrow fills the half-arm on its side. Up covers y 81 to 99 above the centre
            // at 110, leaving the 2 px middle gap.
            if (_P((int)JoyButton.DpadUp)) DrawRect(new Rect2(dp.X - 8, dp.Y - 29, 16, 18), destaque);
            if (_P((int)JoyButton.DpadDown)) DrawRect(new Rect2(dp.X - 8, dp.Y + 11, 16, 18), destaque);
            if (_P((int)JoyButton.DpadLeft)) DrawRect(new Rect2(dp.X - 29, dp.Y - 8, 18, 16), destaque);
            if (_P((int)JoyButton.DpadRight)) DrawRect(new Rect2(dp.X + 11, dp.Y - 8, 18, 16), destaque);
            // Losango de botões: bolinhas coloridas, ou os símbolos do PlayStation.
            foreach (var (key, p) in new[] { ((int)JoyButton.Y, new Vector2(292, 84)), ((int)JoyButton.B, new Vector2(318, 110)), ((int)JoyButton.A, new Vector2(292, 136)), ((int)JoyButton.X, new Vector2(266, 110)) })
            {
                if (_P(key)) DrawCircle(p, 15, destaque);
                Simbolo(this, key, p, 12, ps);
            }
            // Analógicos: anel fixo no eixo neutro, a bolinha desvia conforme o eixo.
            Analogico(new Vector2(146, 176), Esq, _P((int)JoyButton.LeftStick), botao, corpo, destaque);
            Analogico(new Vector2(246, 176), Dir, _P((int)JoyButton.RightStick), botao, corpo, destaque);
            // Drawing is done in art coordinates; the transform returns to identity at the end.
            DrawSetTransform(Vector2.Zero, 0, Vector2.One);
        }

        private void Gatilho(Rect2 r, Color cor, Color borda)
        {
            DrawStyleBox(UiTheme.Flat(cor, borda, 2, 8), r);
        }

        private void Analogico(Vector2 c, Vector2 eixo, bool aceso, Color peca, Color borda, Color corAceso)
        {
            DrawCircle(c, 25, borda); // anel do analógico por cima do aro
            DrawCircle(c, 23, new Color(0.55f, 0.57f, 0.62f)); // metal do encaixe
            // The knob moves 9 px per unit of axis. At full tilt (1, 0), its 16 px radius reaches
            // 9 + 16 = 25, exactly the ring's edge.
            DrawCircle(c + eixo * 9, 16, aceso ? corAceso : peca);
            // The knob cap is a lighter, fully opaque version of the button colour.
            DrawCircle(c + eixo * 9, 10, new Color(peca, 1f).Lightened(0.12f));
        }
    }
}
