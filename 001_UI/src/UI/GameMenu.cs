/*
 * Shows a modal popup panel with a translated title, an optional message and a vertical stack of
 * custom-drawn buttons. Open removes the previous buttons, builds new ones, sizes and places the
 * panel from the layout constants, then shows it with an animation. _GuiInput swallows all input
 * and handles hovering over and clicking the close glyph. _Draw paints the frame, the header and
 * the message, plus a dim red screen tint in death mode. The nested button draws itself and picks
 * its glyph and shortcut hint from its text. _Ready must run before Open, because it creates the
 * button container.
 */
using Godot;

namespace EvneVik.UI;

public partial class GameMenu : Control
{
    /// <summary>
    /// Each button is W - 2*M wide and BH tall, and the panel grows by BH + 6 per button, which
    /// matches the separation of 6 set in _Ready.
    /// </summary>
    const float W = 300f, M = 10f, BH = 42f;
    string _title = "", _message = "";
    public bool IsDeath { get; private set; }
    VBoxContainer _box;
    /// <summary>
    /// _sobreX only changes when the pointer crosses the close glyph's edge, so the cursor and the
    /// redraw are updated on transitions only.
    /// </summary>
    bool _closable = true, _sobreX;
    static float TH => 26f;

    public override void _Ready()
    {
        // Stop keeps clicks from reaching controls behind the panel, and the panel stays hidden
        // until Open.
        MouseFilter = MouseFilterEnum.Stop;
        Visible = false;
        _box = new VBoxContainer();
        _box.AddThemeConstantOverride("separation", 6);
        AddChild(_box);
    }

    public void Open(string title, string message, bool closable, bool death,
                     params (string Text, System.Action Action, bool Primary)[] buttons)
    {
        _title = EvneVik.Core.Lang.T(title);
        // A null message stays null and is not translated; null and empty both drop the message
        // row from the layout.
        _message = message == null ? null : EvneVik.Core.Lang.T(message);
        _closable = closable;
        IsDeath = death;
        // QueueFree removes the old buttons at the end of the frame, so they are still children of
        // the box while the new ones are added.
        foreach (var ch in _box.GetChildren()) ch.QueueFree();
        foreach (var b in buttons)
        {
            var text = b.Text; var action = b.Action;
            var btn = new _Botao { Texto = text, Principal = b.Primary || text == "Continuar jogando" };
            btn.CustomMinimumSize = new Vector2(W - 2 * M, BH);
            // This overrides the line above, so "Sair do jogo" is never primary, even when Primary
            // is passed.
            if (text == "Sair do jogo") btn.Principal = false;
            btn.Pressed += action;
            _box.AddChild(btn);
        }
        // Example: with a message and three buttons, the box starts at y = 26 + 12 + 34 = 72 and
        // the panel is 72 + 3*48 + 8 = 224 tall.
        float ph = string.IsNullOrEmpty(_message) ? 0 : 34;
        _box.Position = new Vector2(M, TH + 12 + ph);
        Size = new Vector2(W, TH + 12 + ph + buttons.Length * (BH + 6) + 8);
        var vp = UiTheme.ViewSize(this);
        // On a 720-tall viewport a death panel sits at y = 417.6, while the 224-tall panel from
        // above sits at (720 - 224) / 2 - 40 = 208.
        Position = new Vector2((vp.X - W) / 2,
                               death ? vp.Y * 0.58f : (vp.Y - Size.Y) / 2 - 40);
        Visible = true;
        EstiloV3.Pulinho(this, 0f, 1f);
        QueueRedraw();
    }

    public void Close() { Visible = false; IsDeath = false; }

    public override void _GuiInput(InputEvent e)
    {
        if (_closable && e is InputEventMouseMotion mm)
        {
            bool x = EstiloV3.NoX(mm.Position, Size);
            if (x != _sobreX) { _sobreX = !_sobreX; MouseDefaultCursorShape = _sobreX ? CursorShape.PointingHand : CursorShape.Arrow; QueueRedraw(); }
        }
        if (e is InputEventMouseButton mb && mb.Pressed && mb.ButtonIndex == MouseButton.Left && _closable && EstiloV3.NoX(mb.Position, Size))
        {
            Close();
        }
        // Every event is accepted, so input never passes through, even when the panel cannot be
        // closed.
        AcceptEvent();
    }

    public override void _Draw()
    {
        if (IsDeath)
            DrawRect(new Rect2(-Position, UiTheme.ViewSize(this)), new Color(0.15f, 0f, 0f, 0.35f));
        EstiloV3.DesenharMoldura(this, Size);
        if (_closable)
        {
            EstiloV3.DesenharTitulo(this, Size, _title, _sobreX);
        }
        else
        {
            // Without a close glyph the header is drawn here instead: a gradient band fading into
            // paper, a 1-pixel rule below it and a left-aligned title.
            var cab = new Rect2(M - 4, M - 4, Size.X - 2 * (M - 4), TH);
            DrawPolygon(new[] { cab.Position, new Vector2(cab.End.X, cab.Position.Y), cab.End, new Vector2(cab.Position.X, cab.End.Y) },
                        new[] { EstiloV3.C("eef4fd"), EstiloV3.C("eef4fd"), EstiloV3.Papel, EstiloV3.Papel });
            DrawRect(new Rect2(M - 4, cab.End.Y, Size.X - 2 * (M - 4), 1), EstiloV3.Linha);
            DrawString(EstiloV3.F(900), new Vector2(M + 5, 24), _title, HorizontalAlignment.Left, -1, 13, EstiloV3.C("18223a"));
        }
        if (!string.IsNullOrEmpty(_message))
            DrawString(EstiloV3.F(900), new Vector2(M, TH + 26), _message, HorizontalAlignment.Center, W - 2 * M, 13,
                       IsDeath ? EstiloV3.Vermelho : EstiloV3.Tinta);
    }

    /// <summary>Botão do menu: cápsula sólida no primário, papel com borda no resto, com glifo.</summary>
    private sealed partial class _Botao : Button
    {
        public string Texto = "";
        public bool Principal;
        float _desl;
        bool _sobre;
        static SystemFont _glifo;

        public _Botao()
        {
            // With empty style boxes and no focus, only this class's _Draw paints the button.
            Flat = true;
            MouseDefaultCursorShape = CursorShape.PointingHand;
            FocusMode = FocusModeEnum.None;
            foreach (string st in new[] { "normal", "hover", "pressed", "focus", "hover_pressed" })
                AddThemeStyleboxOverride(st, new StyleBoxEmpty());
            MouseEntered += () => Deslizar(true);
            MouseExited += () => Deslizar(false);
        }

        void Deslizar(bool sobre)
        {
            _sobre = sobre;
            // The tween starts from the current _desl, so reversing the hover partway through
            // continues from the shifted position.
            CreateTween().TweenMethod(Callable.From<float>(v => { _desl = v; QueueRedraw(); }),
                                      _desl, sobre ? 2f : 0f, 0.12f);
        }

        (string Glifo, string Atalho) _Info() => Texto switch
        {
            "Configuracoes" => ("⚙", "Alt+O"),
            "Configurar teclas" => ("⌨", ""),
            "Configurar controle" => ("◎", ""),
            "Voltar a selecao de personagem" => ("↩", ""),
            "Sair do jogo" => ("⏻", ""),
            "Continuar jogando" => ("▶", "Esc"),
            "Voltar ao ponto de retorno" => ("⌂", ""),
            "Esperar ressurreicao" => ("⧗", ""),
            _ => Texto.StartsWith("Ressuscitar") ? ("✚", "") : ("•", ""),
        };

        public override void _Draw()
        {
            bool perigo = Texto == "Sair do jogo";
            // Taking 2 off the width leaves room for the 2-pixel hover slide.
            var r = new Rect2(_desl, 0, Size.X - 2, Size.Y);
            if (Principal)
            {
                var a = EstiloV3.Cantos(r, 6);
                DrawPolygon(a, EstiloV3.Degrade(a, r, _sobre ? EstiloV3.C("7aa4ee") : EstiloV3.C("b8d2f8"),
                                                     EstiloV3.C("b8d2f8")));
            }
            else
            {
                DrawStyleBox(EstiloV3.Caixa(_sobre ? EstiloV3.C("f4f8fe") : EstiloV3.Papel,
                                            _sobre ? EstiloV3.C("b8d2f8") : EstiloV3.Linha, 1, 6), r);
            }
            var gcaixa = new Rect2(r.Position.X + 10, (Size.Y - 26) / 2, 26, 26);
            DrawStyleBox(EstiloV3.Caixa(Principal ? new Color(1, 1, 1, 0.2f)
                                         : (perigo ? EstiloV3.C("fde8e6") : EstiloV3.C("eaf0fb")),
                                        new Color(0, 0, 0, 0), 0, 6), gcaixa);
            var cor = Principal ? Colors.White : (perigo ? EstiloV3.Vermelho : EstiloV3.Tinta);
            var acor = Principal ? Colors.White : (perigo ? EstiloV3.Vermelho : EstiloV3.Azul);
            // One font is created lazily and shared by all buttons, with several names to fall
            // back on.
            _glifo ??= new SystemFont { FontNames = new[] { "Segoe UI Symbol", "Segoe UI Emoji", "Noto Sans Symbols", "DejaVu Sans" } };
            var (g, a2) = _Info();
            if (perigo)
            {
                var c = gcaixa.GetCenter() + new Vector2(0, 1);
                // An arc open at the top and a short vertical line through the gap draw the power
                // sign instead of a font glyph.
                DrawArc(c, 6f, -0.8707964f, 4.012389f, 20, acor, 1.8f, true);
                DrawLine(c + new Vector2(0, -8), c + new Vector2(0, -1), acor, 1.8f, true);
            }
            else
            {
                DrawString(_glifo, new Vector2(gcaixa.Position.X, gcaixa.GetCenter().Y + 5), g,
                           HorizontalAlignment.Center, gcaixa.Size.X, 13, acor);
            }
            // The label width reserves 100 pixels when a shortcut hint is shown, and 52 otherwise.
            DrawString(EstiloV3.F(800), new Vector2(gcaixa.End.X + 10, Size.Y / 2 + 5), EvneVik.Core.Lang.T(Texto),
                       HorizontalAlignment.Left, r.Size.X - (a2.Length > 0 ? 100 : 52), 13, cor);
            // The shortcut is right-aligned 12 pixels from the edge, smaller and at 60% opacity of
            // the label color.
            if (a2.Length > 0)
                DrawString(EstiloV3.F(800), new Vector2(r.Position.X, Size.Y / 2 + 4), a2, HorizontalAlignment.Right,
                           r.Size.X - 12, 10, new Color(cor, 0.6f));
        }
    }
}
