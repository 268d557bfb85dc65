/*
 * Shows chat messages as a vertical scrolling stack of bubbles. Adicionar measures the message
 * with its BBCode tags stripped and sizes the bubble to that width, capped at a share of the
 * container width. Own messages get a filled bubble aligned to the end, and others get an outlined
 * bubble aligned to the start. Each call then fades the new bubble in, trims the oldest bubble
 * past 200, and scrolls to the bottom after the next frame.
 */
using System;
using System.Text.RegularExpressions;
using Godot;
using EvneVik;

namespace EvneVik.UI;

/// <summary>
/// Lista de balões de fala: os meus à direita, os demais à esquerda,
/// cada um com a hora embaixo.
/// </summary>
public partial class Baloes : ScrollContainer
{
    private static readonly Regex _Tags = new Regex(@"\[[^\]]*\]");
    private readonly VBoxContainer _lista;

    public Baloes()
    {
        HorizontalScrollMode = ScrollMode.Disabled;
        _lista = new VBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill };
        _lista.AddThemeConstantOverride("separation", 5);
        AddChild(_lista);
    }

    public void Limpar()
    {
        // QueueFree removes children at the end of the frame, so they still count as children
        // until then.
        foreach (Node n in _lista.GetChildren()) n.QueueFree();
    }

    /// <summary>Mensagem em BBCode; aoClicarLink recebe o meta do link
    /// clicado.</summary>
    public void Adicionar(string bbcode, bool meu, string hora,
                          Action<string> aoClicarLink = null)
    {
        // Caps the bubble at 78% of the width minus 16: for Size.X = 500, (484) × 0.78 ≈ 377.5;
        // narrow containers still get at least 120.
        float maxW = Mathf.Max(120f, (Size.X - 16f) * 0.78f);
        Font fonte = EstiloV3.F(700, false);
        // Removes every [..] span, so tag markup is not counted in the width.
        string texto = _Tags.Replace(bbcode, "");
        // Single-line widths (no wrap limit) of the text at size 12 and the time at size 9, plus 6
        // px slack; text wider than maxW wraps inside the capped width.
        float larguraNatural = Mathf.Max(
            fonte.GetStringSize(texto, HorizontalAlignment.Left, -1, 12).X,
            fonte.GetStringSize(hora, HorizontalAlignment.Left, -1, 9).X) + 6f;
        PanelContainer balao = new PanelContainer
        {
            SizeFlagsHorizontal = meu ? SizeFlags.ShrinkEnd : SizeFlags.ShrinkBegin,
            MouseFilter = Control.MouseFilterEnum.Pass,
        };
        StyleBoxFlat caixa = EstiloV3.Caixa(meu ? EstiloV3.C("4a78c9") : EstiloV3.C("eef4fd"),
                                            meu ? new Color(0f, 0f, 0f, 0f) : EstiloV3.Linha,
                                            meu ? 0 : 1, 10);
        // A sharper bottom corner on the sender's side.
        if (meu) caixa.CornerRadiusBottomRight = 3;
        else caixa.CornerRadiusBottomLeft = 3;
        caixa.ContentMarginLeft = 9f;
        caixa.ContentMarginRight = 9f;
        caixa.ContentMarginTop = 5f;
        caixa.ContentMarginBottom = 5f;
        balao.AddThemeStyleboxOverride("panel", caixa);
        Color tinta = meu ? Colors.White : EstiloV3.Tinta;
        var texto2 = new RichTextLabel
        {
            BbcodeEnabled = true,
            FitContent = true,
            ScrollActive = false,
            SelectionEnabled = true,
            AutoTranslateMode = AutoTranslateModeEnum.Disabled,
            AutowrapMode = TextServer.AutowrapMode.WordSmart,
            CustomMinimumSize = new Vector2(Mathf.Min(larguraNatural, maxW), 0f),
            MouseFilter = Control.MouseFilterEnum.Pass,
        };
        texto2.AddThemeFontOverride("normal_font", fonte);
        texto2.AddThemeFontOverride("bold_font", EstiloV3.F(900));
        texto2.AddThemeFontSizeOverride("normal_font_size", 12);
        texto2.AddThemeFontSizeOverride("bold_font_size", 12);
        texto2.AddThemeColorOverride("default_color", tinta);
        if (aoClicarLink != null)
            texto2.MetaClicked += meta => aoClicarLink(meta.AsString());
        // The time goes on a second line at size 9, in a translucent colour that matches the
        // bubble style.
        texto2.Text = $"{bbcode}\n[font_size=9][color=#{(meu ? new Color(1f, 1f, 1f, 0.65f) : new Color(EstiloV3.Apagado, 0.8f)).ToHtml()}]{hora}[/color][/font_size]";
        balao.AddChild(texto2);
        _lista.AddChild(balao);
        // Starts fully transparent; the tween raises alpha to 1 over 0.2 s.
        balao.Modulate = new Color(1, 1, 1, 0);
        balao.CreateTween().TweenProperty(balao, "modulate:a", 1f, 0.2f);
        // Drops the oldest bubble once more than 200 are listed.
        if (_lista.GetChildCount() > 200) _lista.GetChild(0).QueueFree();
        // Deferred and then awaits a process frame, so layout has run and MaxValue includes the
        // new bubble.
        Callable.From(RolarParaOFim).CallDeferred();
    }

    private async void RolarParaOFim()
    {
        await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
        // The node may have been freed while awaiting the frame.
        if (GodotObject.IsInstanceValid(this))
            ScrollVertical = (int)GetVScrollBar().MaxValue;
    }
}
