/*
 * Builds two small prompt windows in code and attaches them under the HUD root. ConfirmDialog asks
 * yes or no and reports exactly once through a callback, and can decline on its own after a
 * timeout. TextPrompt collects a trimmed, length-capped string. Each is created by a static Ask
 * that adds the window to the host and then calls Build. Build lays out the controls, sizes the
 * window and opens it centred horizontally at 28% of the view height. Both paint a bottom button
 * strip in _Draw and free themselves once closed.
 */
using System;
using Godot;
using EvneVik.Core;

namespace EvneVik.UI;

/// <summary>
/// Diálogos v3 — todos janelas ThemedWindow independentes do redimensionamento
/// (bottom-right), com a peça compartilhada EstiloV3.
///
///   ConfirmDialog — pergunta bonita com Sim/Não (substitui o ConfirmationDialog)
///   TextPrompt    — entrada de texto: até 23 chars e sem espaço nas pontas
/// </summary>
public partial class ConfirmDialog : ThemedWindow
{
    /// <summary>
    /// Result callback, guarded by _done so it fires at most once.
    /// </summary>
    Action<bool>? _answer;
    bool  _done;
    /// <summary>
    /// Seconds left before an automatic No; zero or less means no countdown.
    /// </summary>
    double _timeout;
    /// <summary>
    /// Static flag, so it affects every dialog opened while set; each one answers Yes 1.5 seconds
    /// after opening.
    /// </summary>
    public static bool AutoAnswer; // dev: resolve sozinho

    public static ConfirmDialog Ask(string title, string text, string yes, string no,
                                    Action<bool> answer, double timeoutSec = 0)
    {
        var host = Hud.Instance?.GetNode<Control>("HudRoot");
        var dlg = new ConfirmDialog { Title = title, _answer = answer, _timeout = timeoutSec, V3 = true };
        host?.AddChild(dlg);
        // Build runs after AddChild so the dialog is already in the tree when it reads the view
        // size and opens.
        dlg.Build(text, yes, no);
        return dlg;
    }

    void Build(string text, string yes, string no)
    {
        // Texto com quebra de linha pelo WIDTH real — AutowrapMode sem CustomMinimumSize
        // virava 1 char por linha (janela ~3400 de largura).
        const float colW = 344f;
        var label = MakeLabel(text, 13, color: EstiloV3.Tinta);
        label.AddThemeFontOverride("font", EstiloV3.F());
        label.AddThemeConstantOverride("outline_size", 0);
        label.AutowrapMode   = TextServer.AutowrapMode.WordSmart;
        label.Position       = new Vector2(18, 40);
        label.Size           = new Vector2(colW, 10);
        label.CustomMinimumSize = new Vector2(colW, 0);
        AddChild(label);
        // Text height is measured with the same font, size 13 and column width as the label, with
        // a floor of 44. For example, a measured height of 60 gives th = 66 and a window height of
        // 40 + 66 + 14 + 50 = 170.
        float th = Mathf.Max(44f, EstiloV3.F().GetMultilineStringSize(
            text, HorizontalAlignment.Left, colW, 13).Y + 6f);
        Size = new Vector2(380, 40 + th + 14f + 50f); // +14 de respiro entre texto e botão

        // The row sits 41 px above the bottom, inside the 45 px strip that _Draw paints starting
        // 50 px above the bottom.
        var row = new HBoxContainer { Alignment = BoxContainer.AlignmentMode.Center,
                                       Position = new Vector2(12, Size.Y - 41f),
                                       Size = new Vector2(356, 30) };
        row.AddThemeConstantOverride("separation", 8);
        var bNo  = EstiloV3.BotaoV3(no, () => { Answer(false); });
        var bYes = EstiloV3.BotaoV3(yes, () => { Answer(true); }, principal: true);
        foreach (var b in new[] { bNo, bYes })
            b.CustomMinimumSize = new Vector2(Mathf.Max(96f, b.GetCombinedMinimumSize().X), 30);
        row.AddChild(bNo);
        row.AddChild(bYes);
        AddChild(row);

        var hostView = UiTheme.ViewSize(this);
        Open(new Vector2((hostView.X - Size.X) / 2f, hostView.Y * 0.28f));
        if (AutoAnswer) // dev sem mouse: resolve o diálogo automaticamente
            GetTree().CreateTimer(1.5f).Timeout += () => { Answer(true); };
    }

    public override void _Process(double delta)
    {
        // A countdown that reaches zero counts as a No.
        if (_timeout <= 0 || _done) return;
        _timeout -= delta;
        if (_timeout <= 0) Answer(false);
    }

    void Answer(bool yes)
    {
        // Buttons, the dev timer, the timeout and Close all funnel here; only the first call
        // delivers an answer.
        if (_done) return;
        _done = true;
        _answer?.Invoke(yes);
        // Calls base.Close rather than Close, because the override routes back into Answer.
        base.Close();
        QueueFree();
    }

    public override void Close()
    {
        // Closing the window any other way still gives the caller a No.
        Answer(false); // fecharam a janela = cancelou
    }

    // Faixa inferior com a linha de tema (substitui o fundo cinza do tema nativo).
    public override void _Draw()
    {
        base._Draw();
        // Strip inset 5 px on each side and 45 px tall, topped by a 1 px theme line.
        var bar = new Rect2(5f, Size.Y - 50f, Size.X - 10f, 45f);
        DrawRect(bar, EstiloV3.C(EstiloV3.PainelDeep), true);
        DrawRect(new Rect2(bar.Position, new Vector2(bar.Size.X, 1f)), EstiloV3.Linha);
    }
}

// ══════════════════════════════════════════════════════════════════════
// TextPrompt — entrada de texto (até 23 chars, sem espaço nas pontas)
// ══════════════════════════════════════════════════════════════════════
public partial class TextPrompt : ThemedWindow
{
    LineEdit _edit = null!;
    Action<string>? _ok;
    string _rotulo = "";
    /// <summary>
    /// Cap shown in the character counter.
    /// </summary>
    int _max;

    public static void Ask(string title, string label, string placeholder, Action<string> ok, int maxLength = 23)
    {
        var host = Hud.Instance?.GetNode<Control>("HudRoot");
        var p = new TextPrompt { Title = title, _ok = ok, V3 = true };
        host?.AddChild(p);
        p.Build(label, placeholder, maxLength);
    }

    void Build(string label, string placeholder, int maxLength)
    {
        Size = new Vector2(380, 172);
        // Stored in upper case for _Draw, which paints it above the field.
        _rotulo = label.ToUpperInvariant();
        _max = maxLength;
        _edit = new LineEdit
        {
            PlaceholderText = placeholder,
            MaxLength = maxLength,
            Position = new Vector2(16, 60),
            Size = new Vector2(348, 36),
        };
        EstiloV3.Campo(_edit);
        _edit.AddThemeFontOverride("font", EstiloV3.F(900));
        // Enter behaves the same as OK.
        _edit.TextSubmitted += _ => { Confirm(); };
        _edit.TextChanged   += _ => { QueueRedraw(); }; // repinta o contador
        AddChild(_edit);

        var row = new HBoxContainer { Alignment = BoxContainer.AlignmentMode.Center,
                                       Position = new Vector2(12, Size.Y - 41f),
                                       Size = new Vector2(356, 30) };
        row.AddThemeConstantOverride("separation", 8);
        var bNo  = EstiloV3.BotaoV3(Lang.T("Cancelar"), Close);
        var bYes = EstiloV3.BotaoV3(Lang.T("OK"), Confirm, principal: true);
        foreach (var b in new[] { bNo, bYes })
            b.CustomMinimumSize = new Vector2(96, 30);
        row.AddChild(bNo);
        row.AddChild(bYes);
        AddChild(row);

        var hostView = UiTheme.ViewSize(this);
        Open(new Vector2((hostView.X - Size.X) / 2f, hostView.Y * 0.28f));
        // Focus is grabbed deferred, after the window opens, so typing goes straight into the
        // field.
        _edit.CallDeferred(Control.MethodName.GrabFocus);
    }

    void Confirm()
    {
        // Empty or whitespace-only input is ignored and the window stays open. The counter shows
        // the untrimmed length.
        var t = _edit.Text.Trim();
        if (t.Length == 0) return;
        _ok?.Invoke(t);
        Close();
    }

    public override void Close()
    {
        base.Close();
        QueueFree();
    }

    public override void _Draw()
    {
        base._Draw();
        DrawString(EstiloV3.F(900), new Vector2(18, 52), _rotulo,
            HorizontalAlignment.Left, Size.X - 90f, 10, EstiloV3.Azul);
        // _Draw can run before Build assigns _edit, because the prompt is added to the host first.
        if (_edit != null)
            DrawString(EstiloV3.F(900), new Vector2(0, 52), $"{_edit.Text.Length}/{_max}",
                HorizontalAlignment.Right, Size.X - 18, 10, EstiloV3.Apagado);
        var bar = new Rect2(5f, Size.Y - 50f, Size.X - 10f, 45f);
        DrawRect(bar, EstiloV3.C(EstiloV3.PainelDeep), true);
        DrawRect(new Rect2(bar.Position, new Vector2(bar.Size.X, 1f)), EstiloV3.Linha);
    }
}
