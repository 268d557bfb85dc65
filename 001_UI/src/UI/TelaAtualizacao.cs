/*
 * Builds a full-window update screen and starts the update through Atualizacao.Comecar, then polls
 * the static Atualizacao state every frame to mirror its title, detail and progress into the
 * labels and bar. Once Atualizacao.Terminou is true, the screen handles the outcome once. On an
 * error it shows retry, play-anyway and quit buttons. If Reabrir is set it relaunches the
 * executable and quits. Otherwise it waits 0.4 seconds and calls Seguir, which frees the screen
 * and invokes the Terminou callback. DeNovo clears the buttons and restarts the update so polling
 * resumes.
 */
using Godot;

namespace EvneVik.UI;

/// <summary>Tela de atualizacao: aparece antes do login enquanto o cliente
/// se atualiza, mostrando titulo, detalhe e progresso.</summary>
[Godot.ScriptPathAttribute("res://src/UI/TelaAtualizacao.cs")]
public partial class TelaAtualizacao : Godot.Control
{
    // chamado quando a tela segue para o login (atualizou ou decidiu pular)
    public System.Action Terminou;

    private Godot.Label _titulo;
    private Godot.Label _detalhe;
    private BarraProgresso _barra;
    private Godot.HBoxContainer _botoes;
    /// <summary>
    /// Set once the finished state has been handled, so the buttons are added only once per update
    /// run.
    /// </summary>
    private bool _acabou;
    /// <summary>
    /// Negative means idle; a non-negative value is a countdown in seconds before Seguir, and while
    /// it runs nothing else in _Process happens.
    /// </summary>
    private double _espera = -1;

    public override void _Ready()
    {
        SetAnchorsAndOffsetsPreset(Godot.Control.LayoutPreset.FullRect);

        AddChild(new EvneVik.UI.ThemedBackground(EvneVik.Core.ClientConfig.Fora("assets/login_bg.jpg"), fromDisk: true, blur: true));
        var logo = new EvneVik.UI.GameLogo();
        logo.SetAnchorsPreset(Godot.Control.LayoutPreset.CenterTop);
        logo.OffsetLeft = -260; logo.OffsetRight = 260;
        logo.OffsetTop = 40; logo.OffsetBottom = 220;
        AddChild(logo);

        // faixa de baixo: estado da atualizacao
        var faixa = new Godot.ColorRect
        {
            Color = new Godot.Color(0.03f, 0.05f, 0.09f, 0.86f),
            MouseFilter = Godot.Control.MouseFilterEnum.Ignore,
        };
        faixa.SetAnchorsPreset(Godot.Control.LayoutPreset.BottomWide);
        faixa.OffsetTop = -150; faixa.OffsetBottom = 0;
        AddChild(faixa);

        var caixa = new Godot.VBoxContainer();
        // Centered box 720 pixels wide, placed between -132 and -16 from the bottom so it sits
        // inside the 150-pixel strip.
        caixa.SetAnchorsPreset(Godot.Control.LayoutPreset.CenterBottom);
        caixa.OffsetLeft = -360; caixa.OffsetRight = 360;
        caixa.OffsetTop = -132; caixa.OffsetBottom = -16;
        caixa.AddThemeConstantOverride("separation", 8);
        AddChild(caixa);

        _titulo = Texto(19, Godot.Colors.White);
        _detalhe = Texto(13, new Godot.Color(0.78f, 0.82f, 0.88f));
        caixa.AddChild(_titulo);
        caixa.AddChild(_detalhe);

        _barra = new BarraProgresso { CustomMinimumSize = new Godot.Vector2(0, 14) };
        caixa.AddChild(_barra);

        _botoes = new Godot.HBoxContainer { Alignment = Godot.BoxContainer.AlignmentMode.Center, Visible = false };
        _botoes.AddThemeConstantOverride("separation", 12);
        caixa.AddChild(_botoes);

        // Starts only after every label exists, because the first _Process already writes into
        // them.
        EvneVik.Core.Atualizacao.Comecar();
    }

    private static Godot.Label Texto(int tamanho, Godot.Color cor)
    {
        var l = new Godot.Label { HorizontalAlignment = Godot.HorizontalAlignment.Center,
            AutowrapMode = Godot.TextServer.AutowrapMode.WordSmart };
        l.AddThemeFontOverride("font", EvneVik.UI.HudStyle.Bold);
        l.AddThemeFontSizeOverride("font_size", tamanho);
        l.AddThemeColorOverride("font_color", cor);
        return l;
    }

    public override void _Process(double delta)
    {
        if (_espera >= 0)
        {
            _espera -= delta;
            if (_espera < 0) Seguir();
            return;
        }
        if (_acabou) return;

        // An error only counts once the update has finished; until then the title shows Titulo
        // even if Erro is set.
        bool erro = EvneVik.Core.Atualizacao.Terminou && EvneVik.Core.Atualizacao.Erro != null;
        _titulo.Text = EvneVik.Core.Lang.T(erro ? EvneVik.Core.Atualizacao.Erro : EvneVik.Core.Atualizacao.Titulo);
        // A null Detalhe is shown as an empty string.
        _detalhe.Text = EvneVik.Core.Lang.T(EvneVik.Core.Atualizacao.Detalhe ?? "");
        _barra.Valor = EvneVik.Core.Atualizacao.Progresso;
        _barra.Erro = erro;

        if (!EvneVik.Core.Atualizacao.Terminou) return;
        _acabou = true;

        if (erro)
        {
            _titulo.AddThemeColorOverride("font_color", new Godot.Color(1f, 0.62f, 0.56f));
            EvneVik.Core.Log.Warn("Atualizacao: " + EvneVik.Core.Atualizacao.Erro + " " + EvneVik.Core.Atualizacao.Detalhe);
            _botoes.Visible = true;
            // Retry is drawn as the primary button only when playing is not allowed; otherwise
            // "Jogar assim" takes that role.
            _botoes.AddChild(Botao("Tentar de novo", DeNovo, !EvneVik.Core.Atualizacao.PodeJogar));
            if (EvneVik.Core.Atualizacao.PodeJogar)
                _botoes.AddChild(Botao("Jogar assim", Seguir, true));
            _botoes.AddChild(Botao("Sair", Sair, false));
            return;
        }
        if (EvneVik.Core.Atualizacao.Reabrir)
        {
            _titulo.Text = EvneVik.Core.Lang.T("Atualizacao instalada! Reabrindo o jogo...");
            EvneVik.Core.Log.Info("Atualizacao: programa trocado, reabrindo");
            // Launches the executable again with the same command-line arguments, then quits this
            // process with code 0.
            Godot.OS.CreateProcess(Godot.OS.GetExecutablePath(), Godot.OS.GetCmdlineArgs());
            GetTree().Quit(0);
            return;
        }
        // Short pause so the final state is visible before moving on to the login.
        _espera = 0.4;
    }

    private static Godot.Button Botao(string texto, System.Action acao, bool primeiro)
    {
        var b = EvneVik.UI.UiTheme.Button(EvneVik.Core.Lang.T(texto), acao, primeiro);
        b.CustomMinimumSize = new Godot.Vector2(170, 40);
        return b;
    }

    private void DeNovo()
    {
        _acabou = false;
        // QueueFree removes the old buttons at the end of the frame, and clearing _acabou lets the
        // next finished state add a fresh set.
        foreach (var c in _botoes.GetChildren()) c.QueueFree();
        _botoes.Visible = false;
        _titulo.AddThemeColorOverride("font_color", Godot.Colors.White);
        EvneVik.Core.Atualizacao.Comecar();
    }

    private void Sair() { GetTree().Quit(0); }

    /// <summary>Continua para o login.</summary>
    private void Seguir()
    {
        // The callback is read before QueueFree and invoked afterwards, so the login is set up
        // while this node is already scheduled for removal.
        var done = Terminou;
        QueueFree();
        done?.Invoke();
    }

    /// <summary>Barra de progresso: bloco animado correndo enquanto indefinida,
    /// com porcentagem ao lado quando ha valor.</summary>
    private sealed partial class BarraProgresso : Godot.Control
    {
        /// <summary>
        /// Drawing clamps values above 1 to a full bar and 100%.
        /// </summary>
        public double Valor = -1;          // -1 = indefinida
        public bool Erro;
        private double _t;

        public override void _Process(double delta) { _t += delta; QueueRedraw(); }

        public override void _Draw()
        {
            var area = new Godot.Rect2(Godot.Vector2.Zero, Size);
            DrawRect(area, new Godot.Color(0f, 0f, 0f, 0.6f), true);
            var cor = new Godot.Color(0.95f, 0.74f, 0.3f);
            if (!Erro)
            {
                if (Valor < 0)
                {
                    float w = Size.X / 4f;
                    // The block moves at 260 pixels per second and wraps over Size.X + w. For
                    // example, with a width of 400, w is 100 and the period is 500. At _t = 1, x =
                    // 260 % 500 - 100 = 160, so the block spans 160 to 260. At _t = 0 it starts
                    // fully off the left edge.
                    float x = (float)(_t * 260 % (Size.X + w)) - w;
                    // Clips the block to the bar so it slides in and out at the edges.
                    float x0 = Godot.Mathf.Max(0, x), x1 = Godot.Mathf.Min(Size.X, x + w);
                    if (x1 > x0) DrawRect(new Godot.Rect2(x0, 2, x1 - x0, Size.Y - 4), cor, true);
                }
                else if (Valor > 0)
                    DrawRect(new Godot.Rect2(2, 2, (Size.X - 4) * (float)System.Math.Min(1, Valor), Size.Y - 4), cor, true);
            }
            // The outline is drawn in every state, including errors.
            DrawRect(area, new Godot.Color(cor, 0.5f), false, 1f);
            // The percentage is drawn 8 pixels to the right of the bar, outside its own rect, and
            // truncated. For example, 0.456 shows as 45%.
            if (Valor >= 0 && !Erro)
                DrawString(EvneVik.UI.HudStyle.Bold, new Godot.Vector2(Size.X + 8, Size.Y - 1),
                    ((int)(System.Math.Min(1, Valor) * 100)) + "%",
                    Godot.HorizontalAlignment.Left, -1, 12, new Godot.Color(1f, 0.89f, 0.6f));
        }
    }
}
