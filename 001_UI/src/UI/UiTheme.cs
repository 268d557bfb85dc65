using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using Godot;
using EvneVik.Effects;

namespace EvneVik.UI;

/// <summary>
/// Tema da interface: as cores dos dois temas ("claro" e "escuro", de <c>ui/tema</c> no client.cfg),
/// as caixas e o desenho comum das janelas, e a escala da interface (<c>ui/scale</c>, 0,6–1,6).
/// </summary>
public static class UiTheme
{
    /// <summary>Tema gravado no client.cfg: "claro" ou "escuro".</summary>
    public static string TemaEscolhido = "claro";
    /// <summary>O tema aplicado agora é o escuro.</summary>
    public static bool Escuro { get; private set; }

    public static Color Text, TextDim, TextOnDark, Orange, OrangeLight, Red, RedDark, PanelBg, PanelInner, PanelBorder,
        SlotBg, SlotBorder, TitleTop, TitleBottom, TituloLetra, CampoBg, BotaoBg, BotaoSobre, BotaoPrincipalSobre,
        BordaForte, Selecionado, AbaApagada, SobreLinha, MenuAro, MenuAroSobre, MenuMiolo, MenuMioloSobre;

    /// <summary>Pares das barras (base, brilho): HP, SP e experiência — iguais nos dois temas.</summary>
    public static readonly Color HpA = new(0.75f, 0.15f, 0.15f), HpB = new(1f, 0.45f, 0.4f),
        SpA = new(0.15f, 0.35f, 0.8f), SpB = new(0.45f, 0.7f, 1f),
        XpA = new(0.2f, 0.6f, 0.3f), XpB = new(0.55f, 0.9f, 0.5f);

    static UiTheme() => Aplicar("claro");

    /// <summary>Troca as cores para o tema <paramref name="tema"/>; o que não for "escuro" vale "claro".</summary>
    public static void Aplicar(string tema)
    {
        Escuro = tema == "escuro";
        TemaEscolhido = Escuro ? "escuro" : "claro";
        Color P(string claro, string escuro) => new(Escuro ? escuro : claro);
        Text = P("3b4660", "d6dceb"); TextDim = P("7a88a3", "8f9bb5"); TextOnDark = P("f5f8fc", "eef2fb");
        Orange = P("d9761c", "f08c2e"); OrangeLight = P("b07d10", "e6b84a");
        Red = P("e0473f", "ff6b63"); RedDark = P("f6dbe5", "3a2230");
        PanelBg = new(P("f5f8fc", "1a1f2a"), 0.96f); PanelInner = new(P("ffffff", "161b25"), 0.9f);
        PanelBorder = P("b8c7df", "3a465c"); SlotBg = P("edf1f8", "232a37"); SlotBorder = P("a9bbd8", "4a5873");
        TitleTop = P("e8f0fc", "263553"); TitleBottom = P("d9e7fa", "2b3446"); TituloLetra = P("2a3f8f", "9fbcff");
        CampoBg = P("ffffff", "161b25"); BotaoBg = P("eef3fa", "263042"); BotaoSobre = P("dfe7f3", "262e3d");
        BotaoPrincipalSobre = Orange.Lightened(0.15f); BordaForte = P("5c77b5", "8aa6e6");
        Selecionado = P("d6e2f3", "333d4f"); AbaApagada = P("e6ebf2", "1c222c"); SobreLinha = P("e9f0fb", "232b39");
        MenuAro = P("c6d6ee", "3a465c"); MenuAroSobre = P("8fb0e0", "5a7cb8");
        MenuMiolo = P("ffffff", "161b25"); MenuMioloSobre = P("eaf6ff", "22324a");
    }

    /// <summary>Cor legível sobre o fundo do tema: clareia as escuras no escuro, escurece as claras no claro.</summary>
    public static Color Legivel(Color c)
    {
        float l = c.Luminance;
        if (Escuro) return l < 0.5f ? c.Lerp(Colors.White, (0.5f - l) / (1f - l)) : c;
        return l > 0.6f ? c.Lerp(Colors.Black, (l - 0.6f) / l) : c;
    }

    private static readonly Regex CorBb = new(@"\[color=#([0-9a-fA-F]{6})\]");

    /// <summary>BBCode com cada <c>[color=#rrggbb]</c> passado pelo <see cref="Legivel"/>.</summary>
    public static string Bb(string texto) =>
        CorBb.Replace(texto, m => $"[color=#{Legivel(new Color(m.Groups[1].Value)).ToHtml(false)}]");

    // ---- escala ----

    /// <summary>Escala escolhida (<c>ui/scale</c>).</summary>
    public static float Scale { get; private set; } = 1f;
    /// <summary>Escala aplicada: a escolhida; no modo clássico a interface fica em 1.</summary>
    public static float EffectiveScale => Classico.Ligado ? 1f : Scale;
    /// <summary>Escala das dicas (tooltips ficam fora da raiz escalada): nunca menor que 1.</summary>
    public static float DicaGrande => Mathf.Max(1f, EffectiveScale);

    private static readonly List<Control> Raizes = new();

    public static void SetScale(float escala)
    {
        Scale = Mathf.Clamp(escala, 0.6f, 1.6f);
        ReaplicarEscala();
    }

    /// <summary>Prende a escala em <paramref name="raiz"/>: cobre a tela de <paramref name="dono"/> e segue o tamanho dela.</summary>
    public static void BindScale(Node dono, Control raiz)
    {
        var vp = dono.GetViewport();
        void Ajustar() => Escalar(raiz);
        Raizes.Add(raiz);
        vp.SizeChanged += Ajustar;
        raiz.TreeExiting += () => { Raizes.Remove(raiz); vp.SizeChanged -= Ajustar; };
        Escalar(raiz);
    }

    /// <summary>Reaplica a escala nas raízes presas (mudou a escala ou o modo clássico).</summary>
    public static void ReaplicarEscala()
    {
        foreach (var raiz in Raizes) Escalar(raiz);
        if (Raizes.Count > 0) AjustarDicas();
    }

    private static void Escalar(Control raiz)
    {
        float e = EffectiveScale;
        raiz.Position = Vector2.Zero;
        raiz.Scale = new Vector2(e, e);
        raiz.Size = raiz.GetViewportRect().Size / e;
    }

    /// <summary>Tamanho da tela nas coordenadas de <paramref name="ci"/> (descontada a escala da raiz).</summary>
    public static Vector2 ViewSize(CanvasItem ci)
    {
        var tela = ci.GetViewportRect().Size;
        for (Node n = ci; n != null; n = n.GetParent())
            if (n is Control c && Raizes.Contains(c)) return tela / c.Scale;
        return tela;
    }

    /// <summary>Dicas (tooltips) com a caixa e as cores do tema, no tamanho de <see cref="DicaGrande"/>.</summary>
    public static void AjustarDicas()
    {
        var t = ThemeDB.GetDefaultTheme();
        t.SetStylebox("panel", "TooltipPanel", TooltipBox());
        t.SetFont("font", "TooltipLabel", HudStyle.Font);
        t.SetFontSize("font_size", "TooltipLabel", Mathf.RoundToInt(12 * DicaGrande));
        t.SetColor("font_color", "TooltipLabel", Text);
    }

    // ---- caixas e controles ----

    /// <summary>Caixa lisa; <paramref name="soTopo"/>: só os cantos de cima arredondados (brilhos).</summary>
    public static StyleBoxFlat Flat(Color bg, Color border = default, int width = 1, int radius = 4, bool soTopo = false)
    {
        var s = EstiloV3.Caixa(bg, border, width, radius);
        if (soTopo) s.CornerRadiusBottomLeft = s.CornerRadiusBottomRight = 0;
        return s;
    }

    public static StyleBoxFlat TooltipBox()
    {
        var s = Flat(new Color(PanelBg, 0.97f), PanelBorder, 1, 5);
        s.SetContentMarginAll(8);
        s.ShadowColor = new Color(0, 0, 0, 0.25f);
        s.ShadowSize = 4;
        return s;
    }

    /// <summary>Botão do tema; <paramref name="primary"/>: o laranja da ação principal.</summary>
    public static Button Button(string text, Action onClick, bool primary = false)
    {
        var b = new Button { Text = text, FocusMode = Control.FocusModeEnum.None };
        StyleButton(b, primary);
        b.Pressed += () => { SoundManager.PlayButton(primary); onClick?.Invoke(); };
        return b;
    }

    public static void StyleButton(Button b, bool destaque = false)
    {
        var borda = destaque ? Orange.Darkened(0.2f) : PanelBorder;
        foreach (var (estado, fundo) in new[] { ("normal", destaque ? Orange : BotaoBg),
            ("hover", destaque ? BotaoPrincipalSobre : BotaoSobre), ("pressed", destaque ? Orange.Darkened(0.1f) : Selecionado),
            ("disabled", AbaApagada) })
        {
            var s = Flat(fundo, borda, 1, 5);
            s.ContentMarginLeft = s.ContentMarginRight = 10;
            b.AddThemeStyleboxOverride(estado, s);
        }
        b.AddThemeStyleboxOverride("focus", new StyleBoxEmpty());
        b.AddThemeFontOverride("font", HudStyle.Bold);
        foreach (var cor in new[] { "font_color", "font_hover_color", "font_pressed_color", "font_focus_color" })
            b.AddThemeColorOverride(cor, destaque ? Colors.White : Text);
        b.AddThemeColorOverride("font_disabled_color", TextDim);
        b.MouseDefaultCursorShape = Control.CursorShape.PointingHand;
    }

    public static void StyleLineEdit(LineEdit e)
    {
        foreach (var (estado, fundo, borda) in new[] { ("normal", CampoBg, PanelBorder), ("focus", CampoBg, Orange),
            ("read_only", AbaApagada, PanelBorder) })
        {
            var s = Flat(fundo, borda, 1, 4);
            s.ContentMarginLeft = 8; s.ContentMarginRight = 4;
            e.AddThemeStyleboxOverride(estado, s);
        }
        e.AddThemeFontOverride("font", HudStyle.Font);
        e.AddThemeColorOverride("font_color", Text);
        e.AddThemeColorOverride("font_placeholder_color", TextDim);
        e.AddThemeColorOverride("caret_color", Orange);
        e.AddThemeColorOverride("selection_color", new Color(Orange, 0.35f));
    }

    public static void StyleCheckBox(CheckBox c)
    {
        c.AddThemeFontOverride("font", HudStyle.Bold);
        c.AddThemeFontSizeOverride("font_size", 12);
        foreach (var cor in new[] { "font_color", "font_pressed_color", "font_focus_color" })
            c.AddThemeColorOverride(cor, Text);
        foreach (var cor in new[] { "font_hover_color", "font_hover_pressed_color" })
            c.AddThemeColorOverride(cor, OrangeLight);
        c.AddThemeColorOverride("font_disabled_color", TextDim);
    }

    // ---- desenho das janelas ----

    /// <summary>Onde fica o X de fechar de uma janela de tamanho <paramref name="tam"/>.</summary>
    public static Rect2 CloseRect(Vector2 tam) => new(tam.X - 24, 5, 18, 18);

    /// <summary>Moldura da janela: corpo, faixa de título (alta: desce até 62 px), título, a tecla de atalho e o X.</summary>
    public static void Window(CanvasItem ci, Vector2 tam, string titulo, string dica, bool cabecalhoAlto = false)
    {
        ci.DrawStyleBox(Flat(PanelBg, PanelBorder, 1, 6), new Rect2(Vector2.Zero, tam));
        float alto = cabecalhoAlto ? 62 : 28;
        ThemeArt.FillCard(ci, new Rect2(1, 1, tam.X - 2, alto - 1), 5, TitleTop, TitleBottom, true, false);
        ci.DrawLine(new Vector2(1, alto), new Vector2(tam.X - 1, alto), PanelBorder);
        var x = CloseRect(tam);
        HudStyle.Text(ci, HudStyle.Bold, new Vector2(12, 19), titulo, 13, TituloLetra, 0);
        if (!string.IsNullOrEmpty(dica))
            HudStyle.Text(ci, HudStyle.Font, new Vector2(0, 19), dica, 11, TextDim, 0, HorizontalAlignment.Right, x.Position.X - 8, false);
        ci.DrawStyleBox(Flat(BotaoBg, PanelBorder, 1, 4), x);
        var c = x.GetCenter();
        ci.DrawLine(c + new Vector2(-4, -4), c + new Vector2(4, 4), Text, 1.6f, true);
        ci.DrawLine(c + new Vector2(4, -4), c + new Vector2(-4, 4), Text, 1.6f, true);
    }

    /// <summary>Faixa de título de um cartão.</summary>
    public static void Header(CanvasItem ci, Rect2 r, string titulo)
    {
        ThemeArt.FillCard(ci, r, 4, TitleTop, TitleBottom, true, false);
        HudStyle.Text(ci, HudStyle.Bold, new Vector2(r.Position.X + 10, r.Position.Y + r.Size.Y / 2 + 4.5f), titulo, 12, TituloLetra, 0);
    }

    /// <summary>Aba desenhada: a ligada no fundo do painel com borda laranja, as outras apagadas.</summary>
    public static void Tab(CanvasItem ci, Rect2 r, string texto, bool ligada, int tamanho)
    {
        ci.DrawStyleBox(Flat(ligada ? PanelBg : AbaApagada, ligada ? Orange : SlotBorder, 1, 4, true), r);
        HudStyle.Text(ci, ligada ? HudStyle.Bold : HudStyle.Font, new Vector2(r.Position.X, r.Position.Y + r.Size.Y / 2 + tamanho * 0.36f),
            texto, tamanho, ligada ? TituloLetra : TextDim, 0, HorizontalAlignment.Center, r.Size.X, false);
    }

    /// <summary>Área rebaixada do conteúdo.</summary>
    public static void Inset(CanvasItem ci, Rect2 r) => ci.DrawStyleBox(Flat(PanelInner, SlotBorder, 1, 4), r);

    /// <summary>Casa de item/skill; <paramref name="fundo"/>: com o fundo da casa, senão só a borda.</summary>
    public static void Slot(CanvasItem ci, Rect2 r, bool sobre, bool fundo) =>
        ci.DrawStyleBox(Flat(fundo ? SlotBg : new Color(0, 0, 0, 0), sobre ? Orange : SlotBorder, sobre ? 2 : 1, 4), r);
}
