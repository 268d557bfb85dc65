/*
 * Provides the shared look of the UI. A color resolver remaps hex keys through a classic table and
 * then a dark table. A cached font picker and StyleBox builders skin LineEdit, OptionButton and
 * Button controls, and painters for a title strip, frame, close disc, poring and drawn tab are
 * meant to be called from a CanvasItem's _Draw. Colors in static readonly fields resolve once when
 * the class initializes, while Papel and colors fetched inside methods resolve on every call.
 * Cantos builds rounded outlines and Degrade colors their points, which DesenharMoldura and Pilula
 * pass to DrawPolygon. Pilula and Faiscas are self-drawing controls animated from their own
 * _Process.
 */
using System.Collections.Generic;
using System.Linq;
using Godot;
using EvneVik.Effects;
using EvneVik.Core;
using EvneVik.Game;
using EvneVik.Render;
using EvneVik.Resources;

namespace EvneVik.UI;

/// <summary>
/// Estilo v3: Nunito + gradientes + pílulas no branco quase puro — acento
/// rosa/azul pálido, sombras levíssimas, com variantes escura e clássica.
/// </summary>
public static partial class EstiloV3
{
    /// <summary>
    /// Dark-theme substitutions: lowercase six-digit hex key to the hex used instead. Lookup is
    /// exact string matching, so a key written in uppercase or with a leading '#' never matches and
    /// passes through unchanged.
    /// </summary>
    private static readonly Dictionary<string, string> EscuroRegra = new()
    {
        ["3b4660"] = "d6dceb", ["7a88a3"] = "8f9bb5", ["4a78c9"] = "7ea6ff", ["2a3f8f"] = "9fbcff",
        ["d3deef"] = "2c3546", ["f07aa0"] = "f07aa0", ["e0473f"] = "ff6b63", ["3bb46a"] = "4fd07f",
        ["f5f8fc"] = "1a1f2a", ["1e2a44"] = "eef2fb", ["b8c7df"] = "3a465c", ["a3b2cc"] = "6b7891",
        ["d9e7fa"] = "2b3446", ["b3cbec"] = "1b2130", ["7f9cc8"] = "3d4b66", ["a9c0e3"] = "2f3a50",
        ["f3f7fd"] = "1f2633", ["b9c9e6"] = "5f77a8", ["8ea6d3"] = "8fb0ef", ["a8b5cb"] = "5d6a82",
        ["e0587f"] = "e0587f", ["a9bbd8"] = "4a5873", ["edf1f8"] = "232a37", ["f4f8fe"] = "222a38",
        ["e8f0fc"] = "263553", ["9aa6bb"] = "7d8aa3", ["e9edf3"] = "2a3140", ["8a96ad"] = "7d889e",
        ["7f8fb8"] = "6f7ea6", ["5c77b5"] = "8aa6e6", ["f6f8fb"] = "232a36", ["e6ebf2"] = "1c222c",
        ["c6d0e0"] = "333d4f", ["ff9cbc"] = "ff9cbc", ["ea6890"] = "ea6890", ["d0567f"] = "d0567f",
        ["dfe7f3"] = "262e3d", ["e9f0fa"] = "2e3849", ["96a9c9"] = "4a5873", ["4a5a7c"] = "c5d0e6",
        ["5e7fbd"] = "8fb0ef", ["e6edf7"] = "222a38", ["f6dbe5"] = "3a2230", ["e9b6c8"] = "8a4a62",
        ["fff3f7"] = "2e1f27", ["c2557a"] = "ff8fb5", ["eef3fb"] = "222a38", ["c6d6ee"] = "3a465c",
        ["ff9fbd"] = "ff9fbd", ["f3f6fb"] = "1c222c", ["c96a14"] = "f0a64a", ["b07d10"] = "e6b84a",
        ["e9f0fb"] = "232b39", ["8fa3c4"] = "4a5873", ["eef4fd"] = "232b3a", ["fff9fb"] = "24202a",
        ["f3e3ea"] = "3a2a33", ["fff3e2"] = "3a2a1a", ["a3510c"] = "ffb067", ["fff8e0"] = "3a3120",
        ["ffefc2"] = "2e2618", ["f0c766"] = "a8862e", ["9a6cf0"] = "b49bff", ["e8ad2a"] = "e8b33a",
        ["d6e2f3"] = "333d4f", ["f1f4f9"] = "121620", ["fff6f9"] = "2a1f27", ["cfdcef"] = "2f3a4e",
        ["8fb0e0"] = "5a7cb8", ["efd391"] = "7a6430", ["f7faff"] = "222a38", ["fff6d8"] = "3a3120",
        ["ffe39a"] = "4a3c1c", ["c48a12"] = "e6b84a", ["b47a0c"] = "e8b33a", ["e6eef9"] = "1c2230",
        ["fff3e6"] = "2e2418", ["eef6ff"] = "1a2436", ["e3ebf7"] = "1c2230", ["fff6dc"] = "3a3120",
        ["f4efff"] = "2a2440", ["c7b1f6"] = "6a58a8", ["7a4ad6"] = "c7b1f6", ["aab4c4"] = "4a5568",
        ["fffffe"] = "a9b6cc", ["b9c6dc"] = "3a465c", ["eef3fa"] = "263042", ["dbe6f6"] = "1c2230",
        ["2f5fb8"] = "8fb0ef", ["fff8e6"] = "2e2418", ["8a5a10"] = "f0b060", ["eaf0f9"] = "1c2330",
        ["dde6f3"] = "2a3446", ["c7d6ec"] = "3a4a64", ["e3f6e8"] = "173322", ["f0c46a"] = "6a5320",
        ["fff4dc"] = "33291a", ["eaf6ff"] = "22324a", ["c9def5"] = "141c29", ["ffffff"] = "161b25"
    };
    /// <summary>
    /// Classic-mode substitutions, checked before the dark table. A classic result that is also a
    /// key of EscuroRegra is remapped again when the dark theme is on.
    /// </summary>
    private static readonly Dictionary<string, string> ClassicoRegra = new()
    {
        ["f07aa0"] = "4a78c9", ["ff9cbc"] = "6f9ae6", ["ea6890"] = "3f6cc4", ["d0567f"] = "3d67b3",
        ["e0587f"] = "3d67b3", ["e9b6c8"] = "a9c0e3", ["f6dbe5"] = "dbe6f6", ["fff6f9"] = "f3f7fd",
        ["fff3f7"] = "eef4fd", ["fff9fb"] = "f7faff", ["c2557a"] = "2f5fb8", ["e0567f"] = "2f5fb8",
        ["ff9fbd"] = "7fa6ee", ["f3e3ea"] = "e3ebf7", ["ffe3ea"] = "e3ebf7"
    };

    /// <summary>
    /// Resolves a hex key against the active theme flags and always returns a new Color. A key
    /// found in neither table is handed to Color unchanged.
    /// </summary>
    public static Godot.Color C(string hex)
    {
        // The classic swap happens first, so the dark lookup below sees the already swapped key.
        if (Classico.Ligado && ClassicoRegra.TryGetValue(hex, out var c2)) hex = c2;
        // When the dark theme is off, or the key has no dark entry, the possibly swapped hex is
        // used as is.
        return new Godot.Color(UiTheme.Escuro && EscuroRegra.TryGetValue(hex, out var e) ? e : hex);
    }

    /// <summary>
    /// Built directly rather than through C, so the theme tables never change it.
    /// </summary>
    public static readonly Godot.Color RosaFofo = new("f07aa0");

    /// <summary>
    /// These fields run C once, during type initialization. Toggling Escuro or Classico afterwards
    /// does not change them; only code that calls C again sees the new theme.
    /// </summary>
    public static readonly Godot.Color Tinta    = C("3b4660");
    public static readonly Godot.Color Apagado  = C("7a88a3");
    public static readonly Godot.Color Azul     = C("4a78c9");
    public static readonly Godot.Color Marinho  = C("2a3f8f");
    public static readonly Godot.Color Linha    = C("d3deef");
    public static readonly Godot.Color Rosa     = C("f07aa0");
    public static readonly Godot.Color Vermelho = C("e0473f");
    public static readonly Godot.Color Verde    = C("3bb46a");
    /// <summary>
    /// A property, unlike its neighbours, so each read resolves the theme again.
    /// </summary>
    public static Godot.Color Papel => C("ffffff");
    public static readonly Godot.Color Fundo2   = C("f5f8fc");
    /// <summary>Instância única por (peso, itálico).</summary>
    private static readonly Dictionary<(int, bool), Godot.Font> _fontes = new();

    /// <summary>
    /// In classic mode, returns one of two Classico fonts by weight alone, ignoring italico: 600
    /// and above gives Negrito, below gives Fonte. Otherwise, builds one SystemFont per (peso,
    /// italico) pair and reuses it.
    /// </summary>
    public static Godot.Font F(int peso = 400, bool italico = false)
    {
        if (Classico.Ligado)
            return peso >= 600 ? Classico.Negrito : Classico.Fonte;
        // On a miss, the assignment expression stores the new font in the cache and also returns
        // it, so the next call with the same pair takes the TryGetValue branch.
        return _fontes.TryGetValue((peso, italico), out var f)
            ? f
            : _fontes[(peso, italico)] = new Godot.SystemFont
            {
                FontNames = new[] { "Verdana", "Nunito", "Segoe UI", "Tahoma", "Arial" },
                FontWeight = peso, FontItalic = italico,
                Antialiasing = TextServer.FontAntialiasing.Gray
            };
    }

    /// <summary>
    /// Returns a fresh StyleBoxFlat on every call. Nothing is shared, so callers can change margins
    /// or shadows on the result without affecting other boxes.
    /// </summary>
    public static Godot.StyleBoxFlat Caixa(Godot.Color fundo, Godot.Color borda, int largura = 1, int raio = 3)
    {
        var s = new Godot.StyleBoxFlat { BgColor = fundo, BorderColor = borda, AntiAliasing = true };
        s.SetBorderWidthAll(largura);
        s.SetCornerRadiusAll(raio);
        return s;
    }

    /// <summary>Caixa dos <see cref="Opcoes"/>.</summary>
    internal static Godot.StyleBoxFlat CaixaOpcao(Godot.Color fundo, Godot.Color borda)
    {
        var s = Caixa(fundo, borda, 1, 3);
        s.ContentMarginLeft = 9;
        s.ContentMarginRight = 6;
        return s;
    }

    /// <summary>Caixa dos <see cref="Botao"/>s.</summary>
    internal static Godot.StyleBoxFlat CaixaBotao(Godot.Color fundo, Godot.Color borda)
    {
        var s = Caixa(fundo, borda, 1, 5);
        s.ContentMarginLeft = 10;
        s.ContentMarginRight = 10;
        return s;
    }

    /// <summary>Caixa das <see cref="Aba"/>s.</summary>
    internal static Godot.StyleBoxFlat CaixaAba(Godot.Color fundo, Godot.Color borda, int largura = 1)
    {
        var s = Caixa(fundo, borda, largura, 5);
        s.ContentMarginLeft = 6;
        s.ContentMarginRight = 6;
        return s;
    }

    /// <summary>Pontos de um retângulo arredondado (cantos em arco) — as <see cref="Pilula"/>s.</summary>
    public static Godot.Vector2[] Cantos(Godot.Rect2 r, float raio)
    {
        // Clamps the radius to at most just under half the shorter side, and at least zero. For a
        // 100×20 rect asked for radius 15, the radius becomes 9.99, so the left and right arcs
        // cannot cross.
        raio = Godot.Mathf.Max(0f, Godot.Mathf.Min(raio, Godot.Mathf.Min(r.Size.X, r.Size.Y) / 2f - 0.01f));
        var pts = new List<Godot.Vector2>();

        // Adds five points covering a quarter turn, four steps of π/8, from angle a0 around center
        // c. In Godot's y-down space, a0 = -π/2 starts at the top.
        static void Arco(Godot.Vector2 c, float a0, float raio, List<Godot.Vector2> dst)
        {
            for (var i = 0; i <= 4; i++)
            {
                var a = a0 + i * Mathf.Pi / 8f;
                var p = c + new Godot.Vector2(Godot.Mathf.Cos(a), Godot.Mathf.Sin(a)) * raio;
                // Skips a point closer than 0.02 to the previous one. With radius 0, all five
                // points of an arc coincide, and the outline shrinks to the four plain corners.
                if (dst.Count == 0 || dst[^1].DistanceSquaredTo(p) > 0.0004f) dst.Add(p);
            }
        }
        // The corners run top-right, bottom-right, bottom-left, top-left, so the outline goes
        // clockwise on screen. Each arc ends where the next straight side begins.
        Arco(new(r.End.X - raio, r.Position.Y + raio), -Godot.Mathf.Pi / 2, raio, pts); // topo-dir
        Arco(new(r.End.X - raio, r.End.Y - raio), 0, raio, pts); // dir-baixo
        Arco(new(r.Position.X + raio, r.End.Y - raio), Godot.Mathf.Pi / 2, raio, pts); // baixo-esq
        Arco(new(r.Position.X + raio, r.Position.Y + raio), Godot.Mathf.Pi, raio, pts); // esq-topo
        // Drops the last point if it coincides with the first, so the polygon is not closed twice.
        if (pts.Count > 1 && pts[^1].DistanceSquaredTo(pts[0]) <= 0.0004f) pts.RemoveAt(pts.Count - 1);
        return pts.ToArray();
    }

    /// <summary>
    /// Gives each point the color cima at the rect's top edge and baixo at its bottom edge,
    /// interpolated by height. A point halfway down gets the mid color, and x plays no part.
    /// </summary>
    public static Godot.Color[] Degrade(Godot.Vector2[] pts, Godot.Rect2 r, Godot.Color cima, Godot.Color baixo) =>
        pts.Select(p => cima.Lerp(baixo, (p.Y - r.Position.Y) / r.Size.Y)).ToArray();

    /// <summary>Aparece pulando — pra debutar painel/balão. <paramref name="escalaBase"/>:
    /// a escala FINAL do control.</summary>
    public static void Pulinho(Godot.Control w, float descer = 0f, float escalaBase = 1f)
    {
        // The final scale is escalaBase multiplied by a factor that TamanhoDasJanelas looks up by
        // the control's runtime type name.
        var escala = Godot.Vector2.One * escalaBase * TamanhoDasJanelas.FatorDe(w.GetType().Name);
        // The "pulando" meta holds escalaBase while the animation runs. The callback at the end of
        // the tween removes it.
        w.SetMeta("pulando", escalaBase);
        // A zero pivot makes the growth start from the top-left corner instead of the center.
        w.PivotOffset = Godot.Vector2.Zero;
        w.Scale = escala * 0.9f;
        w.Modulate = new(w.Modulate, 0);
        // SetParallel makes the scale, fade and optional drop tweens run together. Chain later
        // waits for all of them before the callback.
        var t = w.CreateTween().SetParallel();
        // The scale goes from 90% to 100% in 0.38 s. Back with Out overshoots slightly before
        // settling, which gives the bounce, while alpha reaches 1 in 0.2 s.
        t.TweenProperty(w, "scale", escala, 0.38).SetTrans(Godot.Tween.TransitionType.Back).SetEase(Godot.Tween.EaseType.Out);
        t.TweenProperty(w, "modulate:a", 1f, 0.2);
        if (descer != 0)
        {
            // Moves the control down by descer first, then tweens it back to where it started. A
            // negative descer makes it rise into place instead.
            w.Position += new Godot.Vector2(0, descer);
            t.TweenProperty(w, "position:y", w.Position.Y - descer, 0.38)
             .SetTrans(Godot.Tween.TransitionType.Back).SetEase(Godot.Tween.EaseType.Out);
        }
        // no fim a marca "pulando" sai
        t.Chain().TweenCallback(Godot.Callable.From(() =>
        {
            // The control may have been freed before the tween ends, so its meta is touched only
            // while it is still valid.
            if (Godot.GodotObject.IsInstanceValid(w)) w.RemoveMeta("pulando");
        }));
    }

    /// <summary>Faixa de título em degrade por cima da janela, o título e o X
    /// (<see cref="DesenharX"/>).</summary>
    public static void DesenharTitulo(Godot.CanvasItem ci, Godot.Vector2 tam, string titulo, bool sobreX)
    {
        // The strip is inset 6 px from the top, left and right edges, and is 26 px tall.
        var faixa = new Godot.Rect2(6, 6, tam.X - 12, 26);
        // The four vertices run top-left, top-right, bottom-right, bottom-left. The two top colors
        // and the two Papel colors make a vertical gradient.
        ci.DrawPolygon(
            new[] { faixa.Position, new Godot.Vector2(faixa.End.X, faixa.Position.Y), faixa.End, new Godot.Vector2(faixa.Position.X, faixa.End.Y) },
            new[] { C("eef4fd"), C("eef4fd"), Papel, Papel });
        // A 1 px separator right under the strip.
        ci.DrawRect(new Godot.Rect2(6, faixa.End.Y, tam.X - 12, 1), Linha);
        // The baseline at y = 24 sits inside the 6–32 strip for a 13 px font.
        ci.DrawString(F(900), new Godot.Vector2(15, 24), titulo,
            Godot.HorizontalAlignment.Left, -1, 13, C("2a3f8f"));
        // Draws the close disc last, so it sits over the strip.
        DesenharX(ci, tam, sobreX);
    }

    /// <summary>
    /// Every state gets its own box with the same Papel fill; only the border color changes between
    /// normal, focus and read-only.
    /// </summary>
    public static void Campo(Godot.LineEdit e, int tamanho = 12)
    {
        foreach (var (estado, cor) in new[] { ("normal", C("d3deef")), ("focus", Azul), ("read_only", C("e6ebf2")) })
        {
            var s = Caixa(Papel, cor); s.ContentMarginLeft = 8; s.ContentMarginRight = 4;
            e.AddThemeStyleboxOverride(estado, s);
        }
        e.AddThemeFontOverride("font", F(700));
        e.AddThemeFontSizeOverride("font_size", tamanho);
        e.AddThemeColorOverride("font_color", Tinta);
        e.AddThemeColorOverride("font_placeholder_color", C("8a96ad"));
        e.AddThemeColorOverride("caret_color", Azul);
        e.AddThemeColorOverride("clear_button_color", Apagado);
    }

    /// <summary>
    /// Replaces the default focus style with an empty box, so keyboard focus draws no extra ring.
    /// The same font color is used for every interaction state.
    /// </summary>
    public static void Opcoes(Godot.OptionButton b, int tamanho = 12)
    {
        b.AddThemeStyleboxOverride("normal", CaixaOpcao(Papel, C("d3deef")));
        b.AddThemeStyleboxOverride("hover", CaixaOpcao(C("f4f8fe"), C("b9c9e6")));
        b.AddThemeStyleboxOverride("pressed", CaixaOpcao(C("e9f0fb"), Azul));
        b.AddThemeStyleboxOverride("focus", new Godot.StyleBoxEmpty());
        b.AddThemeFontOverride("font", F(800));
        b.AddThemeFontSizeOverride("font_size", tamanho);
        foreach (var cor in new[] { "font_color", "font_hover_color", "font_pressed_color", "font_focus_color" })
            b.AddThemeColorOverride(cor, Tinta);
        b.AddThemeColorOverride("arrow_modulate", Apagado);
    }

    /// <summary>
    /// With rosa, the button gets the accent fill, a darker border, white text and a soft 3 px glow
    /// of the accent at 35% alpha. Without it, the button gets a light fill and tinted text.
    /// </summary>
    public static void Botao(Godot.Button b, bool rosa, int tamanho = 12)
    {
        var normal = rosa ? C("f07aa0") : C("eef3fa");
        var borda = rosa ? C("d0567f") : C("c6d6ee");
        var fonte = rosa ? Godot.Colors.White : C("5c77b5");
        var n = CaixaBotao(normal, borda);
        if (rosa) { n.ShadowColor = new Godot.Color(C("f07aa0"), 0.35f); n.ShadowSize = 3; }
        b.AddThemeStyleboxOverride("normal", n);
        // Hover and pressed reuse the normal fill, 8% lighter or darker, and keep the border, so
        // the states differ only in brightness.
        b.AddThemeStyleboxOverride("hover", CaixaBotao(normal.Lightened(0.08f), borda));
        b.AddThemeStyleboxOverride("pressed", CaixaBotao(normal.Darkened(0.08f), borda));
        // The disabled box is fixed and ignores rosa, so disabled pink and light buttons look the
        // same.
        b.AddThemeStyleboxOverride("disabled", CaixaBotao(C("e3ebf7"), C("c6d6ee")));
        b.AddThemeStyleboxOverride("focus", new Godot.StyleBoxEmpty());
        b.AddThemeFontOverride("font", F(800));
        b.AddThemeFontSizeOverride("font_size", tamanho);
        foreach (var cor in new[] { "font_color", "font_hover_color", "font_pressed_color", "font_focus_color" })
            b.AddThemeColorOverride(cor, fonte);
        b.AddThemeColorOverride("font_disabled_color", C("9aa6bb"));
        b.MouseDefaultCursorShape = Godot.Control.CursorShape.PointingHand;
    }

    /// <summary>Aba de tela: inativa é pílula leve clara; ligada, rosa sólido
    /// com brilho.</summary>
    public static void Aba(Godot.Button b, int tamanho = 12)
    {
        // The styles follow Button's toggle states: "pressed" is the toggled-on tab, and
        // "hover_pressed" is the toggled-on tab under the mouse.
        b.AddThemeStyleboxOverride("normal", CaixaAba(C("eef3fa"), C("c6d6ee"), 1));
        b.AddThemeStyleboxOverride("hover", CaixaAba(C("f4f8fe"), C("b9c9e6"), 1));
        // The toggled-on tab gets a 3 px glow at 30% alpha; the other states have no shadow.
        var on = CaixaAba(C("f07aa0"), C("d0567f"), 1);
        on.ShadowColor = new Godot.Color(C("f07aa0"), 0.30f); on.ShadowSize = 3;
        b.AddThemeStyleboxOverride("pressed", on);
        b.AddThemeStyleboxOverride("hover_pressed", CaixaAba(C("f07aa0").Lightened(0.08f), C("d0567f"), 1));
        b.AddThemeStyleboxOverride("focus", new Godot.StyleBoxEmpty());
        b.AddThemeFontOverride("font", F(800));
        b.AddThemeFontSizeOverride("font_size", tamanho);
        // Off tabs use tinted text, while toggled-on tabs use white text in both plain and hover
        // states.
        foreach (var cor in new[] { "font_color", "font_hover_color" })
            b.AddThemeColorOverride(cor, C("5c77b5"));
        foreach (var cor in new[] { "font_pressed_color", "font_hover_pressed_color" })
            b.AddThemeColorOverride(cor, Godot.Colors.White);
        b.MouseDefaultCursorShape = Godot.Control.CursorShape.PointingHand;
    }

    /// <summary>Bicho num <see cref="SpritePreview"/> dentro de <paramref name="pai"/>.
    /// <paramref name="direcao"/>: 0 mantém a direção do sprite.</summary>
    /// <param name="pronto">Chamado quando o sprite carrega (true) ou falha (false);
    /// na falha o preview some.</param>
    public static SpritePreview Bicho(Godot.Control pai, string arquivo, Godot.Rect2 r, System.Action<bool> pronto = null, int direcao = 0)
    {
        // The preview is sized from r with its fractional part cut off. It ignores the mouse, so
        // clicks pass through to the parent.
        var det = new SpritePreview { ViewSize = new Vector2I((int)r.Size.X, (int)r.Size.Y), Position = r.Position,
            MouseFilter = Godot.Control.MouseFilterEnum.Ignore, AutoEnquadrar = true, Folga = 1.10f,
            OrthoMinimo = 1.4f, ComSombra = true };
        // Added to the parent right away, so the caller gets a live node before the sprite has
        // loaded.
        pai.AddChild(det);
        // Loading is deferred to idle time, after the current frame's processing, so the node is
        // already in the tree when MostrarMonstro runs.
        Godot.Callable.From(() =>
        {
            // If the parent freed the preview before the deferred call, nothing runs and pronto is
            // never invoked.
            if (!Godot.GodotObject.IsInstanceValid(det)) return;
            var ok = det.MostrarMonstro(arquivo);
            // The direction is applied only after a successful load, because Sprite is set only
            // then.
            if (ok && direcao != 0) det.Sprite.Direction = direcao;
            // A failed load hides the preview instead of removing it; the node stays a child of
            // pai.
            det.Visible = ok;
            pronto?.Invoke(ok);
        }).CallDeferred();
        return det;
    }

    /// <summary>Ícone da classe.</summary>
    public static Godot.Texture2D IconeDaClasse(int job) =>
        ResourceCache.GetTexture($@"{LoginScreen.UiDir}renewalparty\icon_jobs_{job}.bmp");

    /// <summary>Botão do tema com a casca v3: rosa quando principal.</summary>
    public static Godot.Button BotaoV3(string texto, System.Action clique, bool principal = false)
    {
        // UiTheme.Button builds and wires the button; Botao then replaces its styles, so the v3
        // look overrides whatever the theme set.
        var b = UiTheme.Button(texto, clique, principal);
        Botao(b, rosa: principal);
        return b;
    }

    /// <summary>Aba desenhada no próprio <c>_Draw</c> — pílula azul com
    /// sombrinha quando ligada, pílula leve quando não.</summary>
    public static void AbaDesenhada(Godot.CanvasItem ci, Godot.Rect2 r, string texto, bool on, int tamanho = 12)
    {
        // Builds a new StyleBoxFlat on every call, and therefore on every _Draw that uses it.
        var caixa = new Godot.StyleBoxFlat
        {
            BgColor = on ? Azul : C("eef3fa"),
            BorderColor = on ? C("2f5fb8") : C("c6d6ee"),
            AntiAliasing = true
        };
        caixa.SetBorderWidthAll(1);
        caixa.SetCornerRadiusAll(5);
        // Only the active tab casts a 2 px shadow.
        if (on) { caixa.ShadowColor = new Godot.Color(Azul, 0.3f); caixa.ShadowSize = 2; }
        ci.DrawStyleBox(caixa, r);
        // The baseline is the rect's vertical middle plus 0.36 of the font size. At size 12 that
        // is 4.3 px below center, which roughly centers the glyphs. The text goes through Lang.T
        // before drawing.
        ci.DrawString(F(800), new Godot.Vector2(r.Position.X, r.Position.Y + r.Size.Y / 2f + tamanho * 0.36f),
            Core.Lang.T(texto), Godot.HorizontalAlignment.Center, r.Size.X, tamanho,
            on ? Godot.Colors.White : C("4a5a7c"));
    }

    /// <summary>Quadro de conteúdo — borda fina, miolo branco, num
    /// <paramref name="r"/>.</summary>
    public static void Quadro(Godot.CanvasItem ci, Godot.Rect2 r) =>
        ci.DrawStyleBox(Caixa(C("ffffff"), Linha, 1, 4), r);

    /// <summary>A moldura inteira em desenho — degrade frio
    /// <c>D9E7FA</c>→<c>B3CBEC</c> com sombrinha em camadas, interior branco e
    /// borda fina.</summary>
    public static void DesenharMoldura(Godot.CanvasItem ci, Godot.Vector2 tam)
    {
        // Everything is drawn relative to the CanvasItem's own origin, filling tam.
        var todo = new Godot.Rect2(Vector2.Zero, tam);

        // sombra deslocada pra baixo
        for (var i = 4; i >= 1; i--)
        {
            // Four transparent-border layers at 6% black each, from widest to narrowest. They
            // stack, so the shadow is darkest nearest the frame.
            var s = Caixa(new Color(0, 0, 0, 0.06f), new Color(0, 0, 0, 0), 0, 8 + i);
            // Grow widens the rect by 2i on every side; only the position is changed afterwards.
            var r = todo.Grow(i * 2);
            // Moves each layer 4 px down compared with a centered grow, so more shadow shows below
            // the frame than above it.
            r.Position = todo.Position + new Vector2(-i * 2, -i * 2 + 4);
            ci.DrawStyleBox(s, r);
        }

        // The outer fill is a radius-6 rounded polygon with a vertical gradient, drawn with
        // DrawPolygon because a StyleBoxFlat holds only one fill color.
        var pol = Cantos(todo, 6);
        ci.DrawPolygon(pol, Degrade(pol, todo, C("d9e7fa"), C("b3cbec")));
        // A transparent box used only to draw the 1 px outer border over the gradient.
        ci.DrawStyleBox(Caixa(new Color(0, 0, 0, 0), C("8ea6d3"), 1, 6), todo);
        // The inner paper panel is inset 5 px on every side, with a smaller radius of 4.
        ci.DrawStyleBox(Caixa(Papel, C("c9def5"), 1, 4), new Godot.Rect2(5, 5, tam.X - 10, tam.Y - 10));
    }

    /// <summary>Onde fica a bolinha do X no canto.</summary>
    public static Godot.Vector2 CentroDoX(Godot.Vector2 tam) => new(tam.X - 20, 19);
    /// <summary>
    /// The hit radius is 11, larger than the drawn disc (8 or 8.5), so clicks just outside the disc
    /// edge still count.
    /// </summary>
    public static bool NoX(Godot.Vector2 p, Godot.Vector2 tam) =>
        p.DistanceTo(CentroDoX(tam)) <= 11;

    /// <summary>O X em disco. <paramref name="sobre"/>: mouse por cima —
    /// o disco cresce e fica rosa.</summary>
    public static void DesenharX(Godot.CanvasItem ci, Godot.Vector2 tam, bool sobre)
    {
        // Uses the same center as NoX, so the drawing and the hit test stay aligned.
        var c = CentroDoX(tam);
        var raio = sobre ? 8.5f : 8f;
        // A 12% black copy 1 px lower acts as a drop shadow.
        ci.DrawCircle(c + new Vector2(0, 1), raio, new Color(0, 0, 0, 0.12f));
        ci.DrawCircle(c, raio, sobre ? Rosa : Papel);
        // A 32-segment antialiased ring around the disc; its color changes with the hover state.
        ci.DrawArc(c, raio, 0, Godot.Mathf.Pi * 2, 32, sobre ? C("e0587f") : C("d3deef"), 1.2f, true);
        var x = sobre ? Godot.Colors.White : C("5c77b5");
        ci.DrawLine(c + new Vector2(-3, -3), c + new Vector2(3, 3), x, 1.8f, true);
        ci.DrawLine(c + new Vector2(3, -3), c + new Vector2(-3, 3), x, 1.8f, true);
    }

    /// <summary>O poring desenhado pulando em <c>_Draw</c> — rosa, ou branco
    /// com asinhas quando <paramref name="anjo"/>.</summary>
    public static void DesenharPoring(Godot.CanvasItem ci, Godot.Vector2 base_, double t,
                                      float escala = 1f, bool anjo = false, float atraso = 0f)
    {
        // Normalizes time to a 1.8 s cycle, and atraso shifts it so several porings can bounce out
        // of step. Example: with t = 2.0 and atraso 0, fase is 0.2/1.8 ≈ 0.111.
        var fase = (float)((t + atraso) % 1.8 / 1.8);
        // The height rises on a sine for the first 40% of the cycle, up to 5 px times escala. It
        // falls on a cosine until 55% and then rests on the ground. At fase 0.2 with escala 1, voo
        // = sin(π/4)·5 ≈ 3.54.
        var voo = (fase < 0.4f ? Godot.Mathf.Sin(fase / 0.4f * Godot.Mathf.Pi / 2) * 5
                 : fase < 0.55f ? Godot.Mathf.Cos((fase - 0.4f) / 0.15f * Godot.Mathf.Pi / 2) * 5 : 0) * escala;
        // restica widens and flattens the body. Between 50% and 65% of the cycle, a sine bump of
        // up to 0.08 gives the landing squash. While rising, a negative value stretches it: at voo
        // 3.54, restica ≈ -0.028, a little taller and narrower.
        var restica = fase > 0.5f && fase < 0.65f ? Godot.Mathf.Sin((fase - 0.5f) / 0.15f * Godot.Mathf.Pi) * 0.08f
                    : fase < 0.4f ? -voo / 5 * 0.04f : 0f;
        // Flattens the next circle to 30% height, so it reads as a ground shadow at base_.
        ci.DrawSetTransform(base_, 0, new Godot.Vector2(escala, escala * 0.30f));
        // The shadow shrinks by the unscaled lift, so it is 15 px wide on the ground and 10 px at
        // the peak.
        ci.DrawCircle(Vector2.Zero, 15 - voo / escala, anjo ? new(0.35f, 0.42f, 0.55f, 0.15f) : new(0.94f, 0.47f, 0.61f, 0.18f));
        // Opposite changes on x and y keep the squash roughly area-preserving.
        var esc = new Godot.Vector2(1 + restica, 1 - restica) * escala;
        // The head is drawn around a point lifted by voo above the ground anchor.
        var cab = base_ - new Vector2(0, voo);
        // The following shapes use local coordinates, with the body resting on y = 0 and extending
        // upward.
        ci.DrawSetTransform(cab, 0, esc);

        // asinhas atrás da cabeça
        if (anjo)
        {
            // Drawn before the body, so the body covers their inner ends.
            foreach (var lado in new[] { -1f, 1 })
            {
                var o = new Vector2(lado * 15, -20);
                var pan = new[] { o, o + new Vector2(lado * 9, -8), o + new Vector2(lado * 13, -2), o + new Vector2(lado * 8, 3), o + new Vector2(0, 2) };
                ci.DrawColoredPolygon(pan, Godot.Colors.White);
                ci.DrawPolyline(pan.Append(pan[0]).ToArray(), new Color("c6d0e0"), 1, true);
            }
        }
        // A 40-point egg shape: the top half uses a 22 px vertical radius, and the bottom half
        // uses 13. Both are shifted up 13 px, so the body spans y from -35 to 0.
        const int pontas = 40;
        var orelha = new Godot.Vector2[pontas];
        for (var i = 0; i < pontas; i++)
        {
            var a = i / (float)pontas * Godot.Mathf.Pi * 2;
            // In y-down space a negative sine is the upper half, which gets the taller radius.
            var ry = Godot.Mathf.Sin(a) < 0 ? 22 : 13;
            orelha[i] = new Godot.Vector2(Godot.Mathf.Cos(a) * 19, Godot.Mathf.Sin(a) * ry - 13);
        }
        // The gradient parameter maps the body top (y = -35) to 0 and the bottom (y = 0) to 1, so
        // the light color is on top.
        ci.DrawPolygon(orelha, orelha.Select(p => (anjo ? Godot.Colors.White : new Color("ffb3c7")).Lerp(anjo ? new Color("d7dfec") : new Color("f0789c"),
            (p.Y + 35) / 35f)).ToArray());
        ci.DrawPolyline(orelha.Append(orelha[0]).ToArray(), anjo ? new Color("aab6cc") : new Color("e0587f", 0.6f), 1, true);
        // Two translucent white circles on the upper left form the highlight.
        ci.DrawCircle(new Vector2(-7, -24), 4, new Color(1, 1, 1, 0.85f));
        ci.DrawCircle(new Vector2(-2, -27), 1.6f, new Color(1, 1, 1, 0.7f));
        var tinta = new Color("3b2a33");
        // Each eye gets its own transform. The position follows the squashed head, but the scale
        // is escala by 1.6·escala, so the eyes stay tall ovals and ignore restica.
        foreach (var lado in new[] { -6f, 6f })
        {
            ci.DrawSetTransform(cab + new Vector2(lado * esc.X, -13 * esc.Y), 0, new Godot.Vector2(escala, escala * 1.6f));
            ci.DrawCircle(Vector2.Zero, 1.7f, tinta);
        }
        // Restores the head transform for the mouth arc, which was replaced by the eye transforms.
        ci.DrawSetTransform(cab, 0, esc);
        ci.DrawArc(new Vector2(0, -8), 3, 0.3f, Godot.Mathf.Pi - 0.3f, 8, tinta, 1.2f, true);
        // Resets to identity, so later drawing on the same CanvasItem is not left moved or scaled.
        ci.DrawSetTransform(Vector2.Zero, 0, Godot.Vector2.One);
    }

    /// <summary>Botão em pílula desenhado: rosa com brilho passando quando
    /// <see cref="Rosa"/>, claro quando não, acinzentado quando desligado.</summary>
    public sealed partial class Pilula : Godot.Control
    {
        /// <summary>
        /// Selects the accent style with its animated shine; Desligado overrides it in drawing and
        /// blocks clicks.
        /// </summary>
        public bool Rosa;
        public bool Desligado;
        /// <summary>
        /// Invoked on a left-button press while enabled; the press is then consumed.
        /// </summary>
        public System.Action Apertou;
        /// <summary>
        /// Current hover amount, 0 to 1, eased toward _alvo each frame.
        /// </summary>
        private float _sobre;
        /// <summary>
        /// Hover target, 1 while the mouse is inside and 0 after it leaves.
        /// </summary>
        private float _alvo;
        /// <summary>
        /// Elapsed seconds, used only for the shine cycle.
        /// </summary>
        private double _t;
        public string Texto = "";
        /// <summary>
        /// Corner radius before clamping: drawing limits it to half the height.
        /// </summary>
        public int Raio = 5;

        public Pilula()
        {
            // Stop makes the control receive mouse events and the enter and exit notifications
            // that drive the hover.
            MouseFilter = MouseFilterEnum.Stop;
            MouseDefaultCursorShape = CursorShape.PointingHand;
        }

        /// <summary>
        /// Only sets the target; _Process does the easing.
        /// </summary>
        public override void _Notification(int what)
        {
            if (what == NotificationMouseEnter) { _alvo = 1f; return; }
            if (what == NotificationMouseExit) _alvo = 0f;
        }

        public override void _GuiInput(Godot.InputEvent e)
        {
            // Acts on the press, not on the release, and ignores other buttons and disabled pills.
            if (e is Godot.InputEventMouseButton m && m.Pressed && m.ButtonIndex == Godot.MouseButton.Left && !Desligado)
            {
                Apertou?.Invoke();
                AcceptEvent();
            }
        }

        public override void _Process(double delta)
        {
            _t += delta;
            var antes = _sobre;
            // At 7 units per second, a full hover change takes about 0.14 s.
            _sobre = Godot.Mathf.MoveToward(_sobre, _alvo, (float)delta * 7f);
            // Redraws every frame while pink and enabled, for the shine, and otherwise only while
            // the hover amount is still moving.
            if (Rosa && !Desligado || antes != _sobre) QueueRedraw();
        }

        public override void _Draw()
        {
            var r = new Godot.Rect2(Vector2.Zero, Size);
            // The height is halved and truncated before the minimum, so a 25 px pill with Raio 20
            // gets a radius of 12.
            var raio = Godot.Mathf.Min(Raio, (int)(Size.Y / 2f));
            Godot.Color cima, baixo, borda, texto;
            if (Desligado)
            {
                cima = C("f3f6fb");
                baixo = C("e6ebf2");
                borda = C("c6d6ee");
                texto = C("9aa6bb");
            }
            else if (Rosa)
            {
                cima = C("f07aa0").Lightened(_sobre * 0.08f);
                baixo = C("ea6890").Lightened(_sobre * 0.08f);
                borda = C("d0567f");
                texto = Godot.Colors.White;
            }
            else
            {
                // The light variant's top color is chosen from the theme flag directly rather than
                // through a color key.
                cima = UiTheme.Escuro ? C("2e3849") : Godot.Colors.White;
                // Hover moves only the bottom color, so the gradient brightens from below.
                baixo = C("dfe7f3").Lerp(C("e9f0fa"), _sobre);
                borda = C("c6d6ee");
                texto = C("5c77b5");
            }
            if (Rosa && !Desligado)
            {
                // Three 1.5 px glow rings with widening radius. Their alpha grows with hover from
                // 0.12 to 0.18 each.
                for (var i = 3; i >= 1; i--)
                    DrawStyleBox(Caixa(new Color(C("f07aa0"), 0.12f + _sobre * 0.06f), new Color(0, 0, 0, 0), 0, raio + i), r.Grow(i * 1.5f));
            }
            var pts = Cantos(r, raio);
            DrawPolygon(pts, Degrade(pts, r, cima, baixo));
            if (Rosa && !Desligado)
            {
                // faixa de brilho que atravessa a pílula de tempos em tempos
                var fase = (float)(_t % 2.4 / 2.4);
                // The shine crosses only in the last 45% of each 2.4 s cycle, about 1.08 s; for
                // the rest of the cycle none is drawn.
                if (fase > 0.55f)
                {
                    // Sweeps from 40% of the width left of the pill to 130% of the width, so the
                    // band enters and leaves fully off its edges.
                    var x = Godot.Mathf.Lerp(-Size.X * 0.4f, Size.X * 1.3f, (fase - 0.55f) / 0.45f);
                    // A slanted quad whose x values are clamped 3 px inside the pill, so the band
                    // does not spill past the sides.
                    var brilho = new[] { new Vector2(x, 0), new Vector2(x + 14, 0), new Vector2(x + 6, Size.Y), new Vector2(x - 8, Size.Y) }
                        .Select(p => new Vector2(Godot.Mathf.Clamp(p.X, 3f, Size.X - 3f), p.Y)).ToArray();
                    DrawColoredPolygon(brilho, new Color(1, 1, 1, 0.35f));
                }
            }
            DrawStyleBox(Caixa(new Color(0, 0, 0, 0), borda, 1, raio), r);
            // A 1 px highlight along the top edge, inset by the radius so it avoids the rounded
            // corners; it is faint in the dark theme.
            if (!Desligado && !Rosa)
                DrawLine(new Vector2(raio, 1.5f), new Vector2(Size.X - raio, 1.5f), new Color(1, 1, 1, UiTheme.Escuro ? 0.08f : 0.9f), 1f);
            // On the pink pill, a 20% black copy drawn 1 px lower works as a text shadow.
            if (Rosa && !Desligado)
                DrawString(F(800), new Vector2(0, Size.Y / 2f + 5.5f), Texto, Godot.HorizontalAlignment.Center, Size.X, 12, new Color(0, 0, 0, 0.2f));
            // Font size 12 is fixed here; the baseline 4.5 px below the middle centers it
            // vertically.
            DrawString(F(800), new Vector2(0, Size.Y / 2f + 4.5f), Texto, Godot.HorizontalAlignment.Center, Size.X, 12, texto);
        }
    }

    /// <summary>
    /// Faíscas + recado do modal: uma explosão de quadradinhos coloridos e uma
    /// legenda que sobe, fica um tempo e some.
    /// </summary>
    public sealed partial class Faiscas : Godot.Control
    {
        /// <summary>Distância do recado até a base do control.</summary>
        public float RecadoY = 35f;
        /// <summary>
        /// Live particles. Faisca is a struct, so _Process edits a copy and writes it back.
        /// </summary>
        private readonly System.Collections.Generic.List<Faisca> _p = new();
        /// <summary>
        /// The caption being shown; null means no caption.
        /// </summary>
        private string _recado;
        /// <summary>
        /// Selects the red border and text for a bad-news caption.
        /// </summary>
        private bool _ruim;
        /// <summary>
        /// Caption visibility, 0 to 1, eased in and out.
        /// </summary>
        private float _r;
        /// <summary>
        /// Seconds left before the caption starts fading out.
        /// </summary>
        private double _ate;

        /// <summary>
        /// Each call adds 24 more particles, so bursts stack. With emVolta they fly in any
        /// direction; otherwise the angle keeps π/20 away from horizontal on both sides, which in
        /// y-down space is an upward fan.
        /// </summary>
        public void Estourar(Godot.Vector2 onde, bool emVolta = false)
        {
            // The particles cycle through five colors, so 24 particles give four colors five times
            // and the last one four times.
            string[] cores = { "ff9cbc", "f07aa0", "ffe39a", "9db9e3", "b08cf5" };
            for (var i = 0; i < 24; i++)
            {
                float a = emVolta ? (float)Godot.GD.RandRange(0, Godot.Mathf.Tau) : (float)Godot.GD.RandRange(-Godot.Mathf.Pi + Godot.Mathf.Pi / 20, -Godot.Mathf.Pi / 20);
                // Speeds range from 70 to 170 px/s. Every particle starts at full life with a
                // random spin of up to 6 rad.
                _p.Add(new Faisca { Pos = onde, Vel = new Godot.Vector2(Mathf.Cos(a), Mathf.Sin(a)) * Godot.GD.RandRange(70, 170),
                    Cor = new(cores[i % cores.Length]), Vida = 1, Giro = Godot.GD.RandRange(0, 6) });
            }
        }
        /// <summary>
        /// A new caption replaces the old one and restarts the 2.6 s hold, while the current
        /// visibility carries over, so there is no fade-out between captions.
        /// </summary>
        public void Recado(string texto, bool ruim) { _recado = texto; _ruim = ruim; _ate = 2.6; }

        public override void _Process(double delta)
        {
            var d = (float)delta;
            // Iterates backwards so RemoveAt does not shift particles that have not been visited
            // yet.
            for (var i = _p.Count - 1; i >= 0; i--)
            {
                var f = _p[i];
                // Gravity adds 260 px/s² downward, and drag takes away 1.5 times the velocity per
                // second.
                f.Pos += f.Vel * d; f.Vel.Y += 260 * d; f.Vel *= 1 - d * 1.5f;
                f.Vida -= d / 0.9f; f.Giro += d * 9;
                // Life drops by 1 every 0.9 s, so a particle lasts about 0.9 s and its alpha fades
                // with it.
                if (f.Vida <= 0) _p.RemoveAt(i); else _p[i] = f;
            }
            if (_recado != null)
            {
                _ate -= delta;
                // The caption fades in over about 0.2 s while the hold lasts and out over about
                // 0.25 s after it ends.
                _r = _ate > 0 ? Godot.Mathf.MoveToward(_r, 1, d * 5) : Godot.Mathf.MoveToward(_r, 0, d * 4);
                // The caption clears only once it has fully faded, so the fade-out still shows the
                // text.
                if (_ate <= 0 && _r <= 0) _recado = null;
            }
            // Redraws only while something is active.
            if (_p.Count > 0 || _recado != null) QueueRedraw();
        }

        public override void _Draw()
        {
            foreach (var f in _p)
            {
                // Each particle is a 6×6 square rotated by Giro around its own position.
                DrawSetTransform(f.Pos, f.Giro, Vector2.One);
                DrawRect(new Godot.Rect2(-3, -3, 6, 6), new Color(f.Cor, Godot.Mathf.Clamp(f.Vida, 0f, 1f)));
            }
            // Resets the transform before drawing the caption in plain control coordinates.
            DrawSetTransform(Vector2.Zero);
            if (_recado == null || _r <= 0) return;
            // Cubic ease-out: at _r = 0.5, u = 1 − 0.125 = 0.875, so most of the motion happens
            // early.
            var u = 1 - Godot.Mathf.Pow(1 - _r, 3); // entrada que desacelera
            var fonte = F(900);
            // The box width is the text width at size 11 plus 13 px of padding on each side.
            var lg = fonte.GetStringSize(_recado, Godot.HorizontalAlignment.Left, -1, 11).X + 26;
            // Legenda em branco-papel com borda fina, não faixa de alerta por cima do jogo.
            var r = new Godot.Rect2((Size.X - lg) / 2, Size.Y - RecadoY + (1 - u) * 14, lg, 26);
            // The shadow fades in with the caption.
            var sombra = Caixa(new Color(0, 0, 0, 0.12f * u), new Color(0, 0, 0, 0), 0, 4);
            // Grow moves the box 2 px up and left; the next line puts the 2 px of vertical offset
            // back, so the shadow shows mostly below the box.
            var rs = r.Grow(2);
            rs.Position = r.Position + new Vector2(-2, 0);
            DrawStyleBox(sombra, rs);
            // Fill, border and text all take alpha u, so the whole caption fades as one. The
            // caption also starts 14 px low and slides up to its resting height as u reaches 1.
            DrawStyleBox(Caixa(new Color(Papel, u),
                    new Color(_ruim ? Vermelho : C("8fa3c4"), u), 1, 3), r);
            DrawString(fonte, new Vector2(r.Position.X, r.Position.Y + 17),
                _recado, Godot.HorizontalAlignment.Center, lg, 11,
                new Color(_ruim ? Vermelho : C("c2557a"), u));
        }

        /// <summary>
        /// Per-particle state: Vida runs from 1 down to 0 and is used as alpha; Giro is the
        /// rotation in radians.
        /// </summary>
        private struct Faisca { public Godot.Vector2 Pos, Vel; public Godot.Color Cor; public float Vida, Giro; }

    }
}
