/*
 * Builds a full-screen picker for the graphics mode, drawn over a blurred backdrop, plus the
 * backdrop and floating-logo controls it can use. TelaModoGrafico's _Ready stacks a
 * ThemedBackground, a dimming layer, a title, two cards and a fallback row. Every button sends a
 * mode string to Escolher, which records it through ModoGrafico and, when AplicarSePreciso returns
 * false, frees the screen and fires Terminou. ThemedBackground loads its picture either through
 * ResourceCache or from disk through a static per-path cache, then layers a dark fill, the picture
 * and a drawn vignette. GameLogo loads its art once into static fields and redraws every frame
 * while floating.
 */
using System.Collections.Generic;
using Godot;
using EvneVik.Core;
using EvneVik.Resources;

namespace EvneVik.UI;

/// <summary>
/// Tela em que o jogador escolhe entre o modo bonito (para computador novo com placa de video) e o
/// modo leve (para computador fraco). Pode ser trocada depois nas configuracoes.
/// </summary>
public partial class TelaModoGrafico : Control
{
    /// <summary>Chamado quando o jogador escolheu um modo e nada mais precisou ser aplicado.</summary>
    public System.Action Terminou;

    /// <summary>
    /// Children are added in draw order, so each one added later draws on top of the ones before
    /// it.
    /// </summary>
    public override void _Ready()
    {
        SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        AddChild(new ThemedBackground(ClientConfig.Fora("assets/login_bg.jpg"), fromDisk: true, blur: true));

        // Lays 45% black over the backdrop; with MouseFilter Ignore it never takes input.
        var escurecer = new ColorRect { Color = new Color(0, 0, 0, 0.45f), MouseFilter = MouseFilterEnum.Ignore };
        escurecer.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        AddChild(escurecer);

        var pergunta = new BrushTitle { Text = "COMO VOCE QUER JOGAR?", FontSize = 26, Subtitle = "VOCE PODE TROCAR DEPOIS NAS CONFIGURACOES" };
        pergunta.SetAnchorsPreset(LayoutPreset.CenterTop);
        pergunta.OffsetLeft = -500; pergunta.OffsetRight = 500; pergunta.OffsetTop = 40; pergunta.OffsetBottom = 130;
        AddChild(pergunta);

        // Read once here: it disables the pretty card's button and the Vulkan fallback, and swaps
        // the pretty card's summary text.
        bool placaFraca = ModoGrafico.PlacaSoAguentaLeve;
        Cartao(-310, "Modo bonito", placaFraca ? "Seu computador nao suporta este modo" :
            "Recomendado para PC com placa de video",
            "  •  Luzes, brilho e reflexos completos\n" +
            "  •  Precisa de placa com DirectX 12 ou Vulkan\n" +
            "  •  Windows 10 ou 11\n\n" +
            "Escolha este se o seu computador e de 2016 em diante ou tem placa de video dedicada.",
            "Jogar no modo bonito", modo: "bonito", habilitado: !placaFraca);
        // Cartao makes each card 300 wide, so x = -310 spans -310..-10 and x = 10 spans 10..310,
        // leaving a centered 20 px gap.
        Cartao(10, "Modo leve", "Para PC fraco, antigo ou notebook simples",
            "  •  Roda em video integrado e em PC antigo\n" +
            "  •  Mesmo jogo, mesmas cores, menos efeitos de tela\n" +
            "  •  Mais FPS e menos aquecimento\n\n" +
            "Escolha este se o jogo ficar travando ou se o computador for mais simples.",
            "Jogar no modo leve", modo: "leve", habilitado: true);

        // Row anchored at bottom center, 840 px wide, sitting between 96 and 54 px above the
        // bottom edge.
        var dica = new HBoxContainer { Alignment = BoxContainer.AlignmentMode.Center };
        dica.AddThemeConstantOverride("separation", 12);
        dica.SetAnchorsPreset(LayoutPreset.CenterBottom);
        dica.OffsetLeft = -420; dica.OffsetRight = 420; dica.OffsetTop = -96; dica.OffsetBottom = -54;
        AddChild(dica);
        dica.AddChild(LoginScreen.Caption("Deu tela preta ou travou no modo leve?"));
        // "leve_dx" and "leve_vk" reach ModoGrafico.Escolher unchanged through Escolher.
        var b1 = UiTheme.Button("Leve com DirectX 11", () => Escolher("leve_dx"));
        b1.CustomMinimumSize = new Vector2(190, 36);
        dica.AddChild(b1);
        var b2 = UiTheme.Button("Leve com Vulkan (placa AMD dedicada)", () => Escolher("leve_vk"));
        b2.CustomMinimumSize = new Vector2(280, 36);
        // Only the Vulkan fallback depends on the card check; the DirectX 11 button is always
        // enabled.
        b2.Disabled = placaFraca;
        dica.AddChild(b2);
    }

    /// <summary>
    /// Adds one card centered on the screen and shifted by x, 350 px tall (-155..195 around the
    /// center). Its button is styled primary when it matches the recommended mode: on a weak card
    /// that is "leve", and the "bonito" button is also disabled.
    /// </summary>
    void Cartao(float x, string titulo, string resumo, string texto, string botao, string modo, bool habilitado)
    {
        var card = new ThemedCard { Title = titulo };
        // keepOffsets is false because all four offsets are set explicitly just below.
        card.SetAnchorsPreset(LayoutPreset.Center, keepOffsets: false);
        card.OffsetLeft = x; card.OffsetRight = x + 300;
        card.OffsetTop = -155; card.OffsetBottom = 195;
        AddChild(card);

        // A width of 256 at x = 22 leaves 22 px on each side inside the 300-wide card.
        var col = new VBoxContainer { Position = new Vector2(22, 42), CustomMinimumSize = new Vector2(256, 0) };
        col.AddThemeConstantOverride("separation", 10);
        card.AddChild(col);
        col.AddChild(LoginScreen.Caption(resumo));
        // Both cards give this label the same minimum size, so when the text fits, their buttons
        // sit at the same height.
        var lbl = new Label { Text = texto, AutowrapMode = TextServer.AutowrapMode.WordSmart, CustomMinimumSize = new Vector2(256, 190) };
        lbl.AddThemeFontOverride("font", HudStyle.Font);
        lbl.AddThemeFontSizeOverride("font_size", 13);
        lbl.AddThemeColorOverride("font_color", UiTheme.Text);
        col.AddChild(lbl);
        var b = UiTheme.Button(botao, () => Escolher(modo), primary: modo == (ModoGrafico.PlacaSoAguentaLeve ? "leve" : "bonito"));
        b.CustomMinimumSize = new Vector2(0, 42);
        b.Disabled = !habilitado;
        col.AddChild(b);
    }

    /// <summary>
    /// Shared by all choice buttons on this screen.
    /// </summary>
    void Escolher(string modo)
    {
        ModoGrafico.Escolher(modo, true);
        // When AplicarSePreciso returns true, the screen stays and Terminou is not called; only
        // the false path finishes here.
        if (!ModoGrafico.AplicarSePreciso(GetTree()))
        {
            // The handler is read before QueueFree and invoked after it, so the screen is already
            // queued for deletion when the callback runs.
            var feito = Terminou;
            QueueFree();
            feito?.Invoke();
        }
    }
}

/// <summary>A imagem de fundo com o desfoque leve do jogo.</summary>
public partial class ThemedBackground : Control
{
    /// <summary>
    /// Static, so it is shared by every instance and keyed by file path. Failed loads are stored as
    /// null, so an unreadable file is not read again.
    /// </summary>
    static readonly Dictionary<string, Texture2D> _cache = new();
    readonly string _texture;
    readonly bool _fromDisk;
    TextureRect _bg;
    /// <summary>
    /// Defaults to true; only the three-argument constructor can turn the blur off. The other
    /// constructors leave _fromDisk false, so they load through ResourceCache.
    /// </summary>
    readonly bool _blur = true;

    public ThemedBackground()
    {
    }

    public ThemedBackground(string texture)
    {
        _texture = texture;
    }

    public ThemedBackground(string file, bool fromDisk, bool blur)
    {
        _texture = file;
        _fromDisk = fromDisk;
        _blur = blur;
    }

    Texture2D LoadTexture() => _fromDisk ? DoDisco(_texture) : ResourceCache.GetTexture(_texture, false);

    /// <summary>
    /// The first call for a path reads the file and caches the texture, and later calls return that
    /// same texture. A missing or empty image gives null.
    /// </summary>
    static Texture2D DoDisco(string arquivo)
    {
        if (_cache.TryGetValue(arquivo, out var pronta))
            return pronta;

        var img = Image.LoadFromFile(arquivo);
        if (img == null || img.IsEmpty())
        {
            _cache[arquivo] = null;
            return null;
        }
        // Mipmaps serve the LinearWithMipmaps filter set on the TextureRect when the picture is
        // drawn scaled down.
        img.GenerateMipmaps(false);
        var nova = ImageTexture.CreateFromImage(img);
        _cache[arquivo] = nova;
        return nova;
    }

    /// <summary>Troca a imagem ja aberta.</summary>
    public void Trocar(string arquivo)
    {
        // _bg is set only in _Ready, so calling this earlier does nothing; an unreadable file
        // keeps the current picture.
        if (_bg == null)
            return;
        var tex = DoDisco(arquivo);
        if (tex != null)
            _bg.Texture = tex;
    }

    public override void _Ready()
    {
        MouseFilter = MouseFilterEnum.Ignore;
        SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);

        // This near-black opaque fill is what shows when the texture is null.
        var fundo = new ColorRect { Color = new Color(0.04f, 0.04f, 0.05f, 1f), MouseFilter = MouseFilterEnum.Ignore };
        fundo.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        AddChild(fundo);

        var bg = new TextureRect
        {
            Texture = LoadTexture(),
            TextureFilter = CanvasItem.TextureFilterEnum.LinearWithMipmaps,
            ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
            StretchMode = TextureRect.StretchModeEnum.KeepAspectCovered,
            MouseFilter = MouseFilterEnum.Ignore,
            Material = _blur ? new ShaderMaterial { Shader = GD.Load<Shader>("res://shaders/ui_blur.gdshader") } : null
        };
        bg.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        AddChild(bg);
        _bg = bg;
        // Keeps the pivot at the center, so any scale or rotation applied to bg happens around its
        // middle.
        bg.Resized += () => bg.PivotOffset = bg.Size / 2f;

        var vinheta = new Vinheta { MouseFilter = MouseFilterEnum.Ignore };
        vinheta.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        AddChild(vinheta);
    }

    /// <summary>Escurece as bordas e o topo/rodape por cima da imagem.</summary>
    private sealed partial class Vinheta : Control
    {
        /// <summary>
        /// Draws three layers: a 25% tint over everything, a bottom band fading from transparent at
        /// 55% height to 0.85 alpha at the bottom edge, and a lighter top band.
        /// </summary>
        public override void _Draw()
        {
            var tam = Size;
            DrawRect(new Rect2(Vector2.Zero, tam), new Color(0.05f, 0.02f, 0.02f, 0.25f));

            var escuro = new Color(0.02f, 0.01f, 0.01f, 0.85f);
            var claro = new Color(0.02f, 0.01f, 0.01f, 0f);

            // parte de baixo
            DrawPolygon(new[]
            {
                new Vector2(0, tam.Y * 0.55f),
                new Vector2(tam.X, tam.Y * 0.55f),
                new Vector2(tam.X, tam.Y),
                new Vector2(0, tam.Y)
            }, new[] { claro, claro, escuro, escuro });

            // parte de cima, mais leve
            var topo = new Color(escuro, 0.7f);
            // Covers the top 30%, going from 0.7 alpha at the edge to transparent.
            DrawPolygon(new[]
            {
                new Vector2(0, 0),
                new Vector2(tam.X, 0),
                new Vector2(tam.X, tam.Y * 0.3f),
                new Vector2(0, tam.Y * 0.3f)
            }, new[] { topo, topo, claro, claro });

            // vinheta em volta do centro
            var centro = tam / 2f + new Vector2(0, 40);
            // The ellipse is drawn as 48 triangles fanning out from a center 40 px below the
            // middle. Each triangle shades from 45% black at the center to transparent at the rim.
            const int fatias = 48;
            var sombra = new Color(0, 0, 0, 0.45f);
            var nada = new Color(0, 0, 0, 0);
            for (int i = 0; i < fatias; i++)
            {
                // 6.2831855 is 2π, so each slice spans 2π/48, which is 7.5 degrees.
                float ang0 = i * 6.2831855f / fatias;
                float ang1 = (i + 1) * 6.2831855f / fatias;
                // Radii are 45% of the width and 50% of the height; at 1920x1080 that gives 864 by
                // 540 px.
                var p0 = centro + new Vector2(Mathf.Cos(ang0) * tam.X * 0.45f, Mathf.Sin(ang0) * tam.Y * 0.5f);
                var p1 = centro + new Vector2(Mathf.Cos(ang1) * tam.X * 0.45f, Mathf.Sin(ang1) * tam.Y * 0.5f);
                DrawPrimitive(new[] { centro, p0, p1 }, new[] { sombra, nada, nada }, null);
            }
        }
    }
}

/// <summary>
/// A arte do nome do jogo, desenhada como imagem com sombra. Se o arquivo nao existir, nao mostra nada.
/// </summary>
public partial class GameLogo : Control
{
    /// <summary>
    /// Static, so it is shared by every logo. _carregou is set before loading, so a missing or
    /// failed file is tried only once and null is returned from then on.
    /// </summary>
    private static Godot.ImageTexture _textura;
    private static bool _carregou;
    private double _t;
    /// <summary>A arte do logo (carregada uma vez), ou nulo se o arquivo nao existe.</summary>
    public static Godot.ImageTexture Texture
    {
        get
        {
            if (_carregou)
            {
                return _textura;
            }
            _carregou = true;
            string path = ClientConfig.Fora("assets/logo_jogo.png");
            if (!System.IO.File.Exists(path))
            {
                return null;
            }
            // If LoadFromFile yields null, _textura stays null and the logo draws nothing.
            Godot.Image image = Godot.Image.LoadFromFile(path);
            if (image != null)
            {
                GameLogo._textura = Godot.ImageTexture.CreateFromImage(image);
            }
            return GameLogo._textura;
        }
    }
    /// <summary>Faz o logo flutuar de leve.</summary>
    public bool Float = true;
    public override void _Ready()
    {
        base.MouseFilter = MouseFilterEnum.Ignore;
    }
    /// <summary>
    /// _t advances only while Float is on, and the redraw is requested every frame.
    /// </summary>
    public override void _Process(double delta)
    {
        if (Float)
        {
            _t += delta;
            QueueRedraw();
        }
    }
    public override void _Draw()
    {
        Godot.ImageTexture texture = GameLogo.Texture;
        if (texture == null)
        {
            return;
        }
        Vector2 size = base.Size;
        // Fits the art inside the control. For example, a 600x200 control and a 1200x300 image
        // give s = min(0.5, 0.667) = 0.5, a 600x150 drawing, centered 25 px from the top.
        float s = Godot.Mathf.Min(size.X / texture.GetWidth(), size.Y / texture.GetHeight());
        Vector2 desenho = new Godot.Vector2(texture.GetWidth(), texture.GetHeight()) * s;
        // The bob moves ±3 px with a period of 2π/1.6, about 3.9 s.
        Vector2 position = (size - desenho) / 2f + new Godot.Vector2(0f, Float ? Godot.Mathf.Sin((float)_t * 1.6f) * 3f : 0f);
        // The shadow is drawn first, 6 px lower and tinted 35% black, so the image drawn next
        // covers it.
        base.DrawTextureRect(texture, new Godot.Rect2(position + new Godot.Vector2(0f, 6f), desenho), false, new Godot.Color(0f, 0f, 0f, 0.35f), false);
        base.DrawTextureRect(texture, new Godot.Rect2(position, desenho), false, null);
    }
}
