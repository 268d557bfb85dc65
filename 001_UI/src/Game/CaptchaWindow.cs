/*
 * Shows an anti-bot image challenge and passes the player's typed answer to a callback. Mostrar
 * must be called first: it sets the callback, attempt count and deadline, then opens the window
 * centred horizontally and 20% down the view. While the window is visible, _Process redraws the
 * attempts-and-countdown label every frame. Confirmar sends the trimmed answer and locks the field
 * until Mostrar is called again. Close does nothing, so only Encerrar hides and frees the window.
 */
using Godot;
using EvneVik.UI;

namespace EvneVik.Game;

/// <summary>O anti-bot pede pra digitar o que esta na imagem.</summary>
public partial class CaptchaWindow : ThemedWindow
{
    const float W = 300f, Pad = 16f;

    TextureRect _imagem;
    Label _info;
    LineEdit _campo;
    System.Action<string> _enviar;
    /// <summary>
    /// Absolute deadline in seconds on the engine's tick clock, not a remaining duration.
    /// </summary>
    double _ate;
    int _tentativas;

    public override void _Ready()
    {
        base._Ready();
        Title = "Verificacao";
        Size = new Vector2(W, 288f);

        var col = new VBoxContainer { Position = new Vector2(Pad, 38f), CustomMinimumSize = new Vector2(W - Pad * 2, 0f) };
        col.AddThemeConstantOverride("separation", 8);
        AddChild(col);

        col.AddChild(MakeLabel(Core.Lang.T("Digite o que esta escrito na imagem."), 12, true, UiTheme.Text));

        _imagem = new TextureRect
        {
            CustomMinimumSize = new Vector2(W - Pad * 2, 110f),
            ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
            StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered,
            MouseFilter = Control.MouseFilterEnum.Ignore,
        };
        col.AddChild(_imagem);

        _info = MakeLabel("", 11, true, UiTheme.OrangeLight);
        col.AddChild(_info);

        _campo = new LineEdit
        {
            MaxLength = 15,
            CustomMinimumSize = new Vector2(W - Pad * 2, 32f),
            PlaceholderText = Core.Lang.T("maiusculas e minusculas contam"),
        };
        UiTheme.StyleLineEdit(_campo);
        _campo.TextSubmitted += _ => Confirmar();
        col.AddChild(_campo);

        var botoes = new HBoxContainer { Alignment = BoxContainer.AlignmentMode.End };
        botoes.AddChild(UiTheme.Button(Core.Lang.T("Responder"), Confirmar, true));
        col.AddChild(botoes);
    }

    /// <summary>Mostra o desafio e guarda a resposta digitada pelo jogador.</summary>
    public void Mostrar(Texture2D imagem, int tentativas, double segundos, System.Action<string> enviar)
    {
        _enviar = enviar;
        _tentativas = tentativas;
        // For example, with the ticks at 5000 ms and segundos at 30, the deadline becomes 35.0 s.
        _ate = Time.GetTicksMsec() / 1000.0 + segundos;
        // A null image keeps whatever texture was shown before.
        if (imagem != null) _imagem.Texture = imagem;
        _campo.Text = "";
        _campo.Editable = true;

        Vector2 view = UiTheme.ViewSize(this);
        Open(new Vector2((view.X - Size.X) / 2f, view.Y * 0.2f));
        MoveToFront();
        // foco adiado: pega depois do evento que abriu a janela.
        _campo.CallDeferred(Control.MethodName.GrabFocus);
    }

    void Confirmar()
    {
        string resposta = _campo.Text.Trim();
        // An empty answer, or one sent before any callback is set, is ignored and the field stays
        // editable.
        if (resposta.Length == 0 || _enviar == null) return;
        // Locking the field stops repeated submits of the same answer; Mostrar unlocks it.
        _campo.Editable = false;
        _enviar(resposta);
    }

    public override void _Process(double delta)
    {
        if (!Visible) return;
        // Remaining time is clamped at 0, and Ceiling rounds it up, so 0.2 s left still shows as
        // 1.
        double rest = System.Math.Max(0, _ate - Time.GetTicksMsec() / 1000.0);
        string texto = Core.Lang.F("Tentativas: {0}   Tempo: {1} s", _tentativas, (int)System.Math.Ceiling(rest));
        // Assigns the text only when it changed, instead of on every frame.
        if (_info.Text != texto) _info.Text = texto;
    }

    // o X nao fecha o desafio; so Encerrar tira a janela.
    public override void Close() { }

    public void Encerrar()
    {
        Visible = false;
        QueueFree();
    }
}
