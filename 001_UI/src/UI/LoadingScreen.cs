using Godot;
using EvneVik.Core;
using EvneVik.Data;


namespace EvneVik.UI;


/// <summary>A tela de carregamento da troca de mapa. Mostra uma arte de fundo sorteada, o nome
/// do mapa em destaque, uma barra de progresso suavizada e uma dica de jogo numa caixa
/// arredondada. Abre em <see cref="Begin"/>, engole o mouse enquanto está aberta e some com um
/// fade depois de <see cref="End"/>.
/// A largura do preenchimento corre suavemente até a meta e só chega a 100% no fechamento.</summary>
public partial class LoadingScreen : Control
{
    Label _title;
    /// <summary>Nome do mapa (ou texto livre) mostrado em destaque acima da barra.</summary>
    private string _mapa = "";
    private string _dicaTitulo = "";
    private string _dica = "";
    /// <summary>Uma dica sorteada, já traduzida.</summary>
    public static string DicaAleatoria()
    {
        return Lang.T(Dicas[System.Random.Shared.Next(Dicas.Length)]);
    }
    private Control _bar;
    private ColorRect _black;
    /// <summary>
    /// Created once and shared by every instance. The names are tried in order down to the generic
    /// serif.
    /// </summary>
    static Font _font; static Font DisplayFont => _font ??= new SystemFont { FontNames = ["Palatino Linotype", "Book Antiqua", "Georgia", "Times New Roman", "serif"], FontWeight = 700, Antialiasing = TextServer.FontAntialiasing.Gray };
    double _progress, _target;
    bool _open, _finishing;
    double _shownAt;
    Tween _fade;
    // O fundo do tema — arte aleatória, sorteada de novo a cada tela nova.
    ThemedBackground _fundo;
    readonly System.Collections.Generic.List<string> _fundos = [];
    int _arteAtual = -1;

    public override void _Ready()
    {
        SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        // STOP: o clique não atravessa a tela de carregamento.
        MouseFilter = MouseFilterEnum.Stop;
        // A high ZIndex keeps the screen above other canvas items regardless of tree order.
        ZIndex = 4000;
        Visible = false;
        // The screen starts fully transparent and hidden. Begin fades it in.
        Modulate = new Color(1, 1, 1, 0);

        // As artes de fundo do <c>assets/loading</c>; sem nenhuma, fica a arte do login.
        try
        {
            string pasta = ClientConfig.Fora("assets/loading");
            if (System.IO.Directory.Exists(pasta))
                foreach (string f in System.IO.Directory.GetFiles(pasta))
                    if (f.EndsWith(".jpg", System.StringComparison.OrdinalIgnoreCase) || f.EndsWith(".png", System.StringComparison.OrdinalIgnoreCase))
                        _fundos.Add(f.Replace('\\', '/'));
        }
        catch (System.Exception e) { Log.Warn("artes de carregamento: " + e.Message); }
        // With no loading arts, the login art is used instead.
        _fundo = new ThemedBackground(_fundos.Count > 0 ? _fundos[System.Random.Shared.Next(_fundos.Count)] : ClientConfig.Fora("assets/login_bg.jpg"), true, false);
        AddChild(_fundo);
        // Vinheta: transparente no alto, escurecendo até a borda de baixo.
        var g = new Gradient();
        g.SetColor(0, new Color(0, 0, 0, 0f));
        g.SetColor(1, new Color(0, 0, 0, 0.85f));
        var grad = new GradientTexture2D { Gradient = g, FillFrom = new Vector2(0, .45f), FillTo = new Vector2(0, 1f) };
        var vinheta = new TextureRect { Texture = grad, ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize, StretchMode = TextureRect.StretchModeEnum.Scale, MouseFilter = MouseFilterEnum.Ignore };
        vinheta.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        AddChild(vinheta);

        _title = MakeLabel(30, UiTheme.OrangeLight, 8);
        _title.Text = Main.NomeDoJogo;
        _title.SetAnchorsPreset(LayoutPreset.CenterBottom);
        _title.OffsetLeft = -400; _title.OffsetRight = 400; _title.OffsetTop = -178; _title.OffsetBottom = -136;
        _title.Visible = false;
        if (GameLogo.Texture != null)
        {
            _title.Visible = false;
            var logo = new GameLogo { Float = false };
            logo.SetAnchorsPreset(LayoutPreset.CenterBottom);
            logo.OffsetLeft = -200; logo.OffsetRight = 200; logo.OffsetTop = -300; logo.OffsetBottom = -140;
            AddChild(logo);
        }

        _bar = new Control { MouseFilter = MouseFilterEnum.Ignore };
        _bar.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        _bar.Draw += DrawBar;
        AddChild(_bar);

        // Véu preto por cima de tudo: some no fade de entrada e volta antes de a tela fechar.
        _black = new ColorRect { Color = Colors.Black, MouseFilter = MouseFilterEnum.Ignore };
        _black.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        AddChild(_black);
    }

    private Label MakeLabel(int size, Color color, int outline)
    {
        Label l = new()
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            MouseFilter = MouseFilterEnum.Ignore,
        };
        l.AddThemeFontOverride("font", HudStyle.Bold);
        l.AddThemeFontSizeOverride("font_size", size);
        l.AddThemeColorOverride("font_color", color);
        l.AddThemeConstantOverride("outline_size", outline);
        l.AddThemeColorOverride("font_outline_color", new Color(0, 0, 0, .9f));
        AddChild(l);
        return l;
    }

    /// <summary>Liga a tela, com o nome do mapa (ou um texto livre) e uma dica sorteada.</summary>
    public void Begin(string mapName, string text = null)
    {
        // Moving to the last child draws the screen above siblings added after it.
        GetParent()?.MoveChild(this, -1); // na frente de tudo que acabou de aparecer
        _mapa = text ?? (string.IsNullOrEmpty(mapName) ? Lang.T("Carregando...") : Data.MapNames.Display(mapName));
        string dica = Lang.T(Dicas[System.Random.Shared.Next(Dicas.Length)]);
        // The tip is split at its first ": ". "Dica: F12 …" gives the title "Dica" and the text
        // "F12 …". Without a separator, the whole tip becomes the text and no title is drawn.
        int sep = dica.IndexOf(": ", System.StringComparison.Ordinal);
        _dicaTitulo = sep > 0 ? dica[..sep] : "";
        _dica = sep > 0 ? dica[(sep + 2) ..] : dica;
        // Ao abrir, troca a arte de fundo por outra diferente da atual.
        if (!_open && _fundos.Count > 1)
        {
            int i;
            // This loop needs at least two arts to stop, which the Count > 1 check guarantees.
            do { i = System.Random.Shared.Next(_fundos.Count); } while (i == _arteAtual);
            _arteAtual = i;
            _fundo.Trocar(_fundos[i]);
        }
        _progress = 0; _target = 0.9; _finishing = false; _shownAt = Godot.Time.GetTicksMsec() / 1000.0;
        // Calling Begin again while open refreshes the text and tip and restarts the bar from
        // zero, without replaying the fade.
        if (_open) return;
        _open = true;
        Visible = true;
        _fade?.Kill();
        // The veil is set opaque before the tween so the fade-in always starts from black.
        _black.Modulate = new Color(1, 1, 1, 1);
        _fade = CreateTween();
        _fade.TweenProperty(this, "modulate:a", 1.0f, 0.18);
        _fade.TweenProperty(_black, "modulate:a", 0f, 0.25);
    }

    /// <summary>Fecha a tela: completa a barra, espera o tempo mínimo de exibição, escurece pelo
    /// véu e some com um fade.</summary>
    public void End()
    {
        if (!_open) return;
        _finishing = true;
        _target = 1.0;
        double held = Godot.Time.GetTicksMsec() / 1000.0 - _shownAt;
        // The hold lasts at least 0.15 s even when the screen has already been up longer than
        // MinShowSecs. Shown for 0.1 s gives a 0.35 s hold; shown for 2 s gives 0.15 s.
        double hold = System.Math.Max(0.15, MinShowSecs - held);
        // Ending during the fade-in drops that tween, so the two fades never fight over the same
        // alphas.
        _fade?.Kill();
        _fade = CreateTween();
        _fade.TweenInterval(hold);
        _fade.TweenProperty(_black, "modulate:a", 1f, 0.2);
        _fade.TweenCallback(Callable.From(() => _black.Modulate = new Color(1, 1, 1, 1)));
        _fade.TweenProperty(this, "modulate:a", 0f, 0.35);
        // _open goes false only after the fade-out, so a Begin during the fade-out still takes the
        // already-open path. Hiding also stops _Process.
        _fade.TweenCallback(Callable.From(() => { Visible = false; _open = false; }));
    }

    public override void _Process(double delta)
    {
        if (!Visible) return;
        // Aproxima o progresso da meta suavemente; mais rápido ao fechar.
        double speed = _finishing ? 8.0 : 1.6;
        // Exponential easing that does not depend on frame rate. At speed 1.6 and 60 fps the bar
        // covers about 2.6% of the remaining gap per frame, so it gets halfway to 0.9 in about
        // 0.43 s. Because the target stays at 0.9 while open, the bar only fills completely after
        // End.
        _progress += (_target - _progress) * (1 - System.Math.Exp(-delta * speed));
        _bar.QueueRedraw();
    }

    const double MinShowSecs = 0.45;
    /// <summary>Desenha a caixa arredondada da dica, a barra de progresso com brilho correndo,
    /// os losangos dourados nas pontas e o nome do mapa com seus ornamentos.</summary>
    private void DrawBar()
    {
        Control ci = _bar;
        Vector2 sz = Size;
        float cx = sz.X / 2;
        float top = 36f, boxH = 78f;
        float y = sz.Y - boxH - top;
        // Título da dica em dourado, separador e o texto da dica.
        string sep = _dicaTitulo.Length > 0 ? "  ·  " : "";
        float w0 = DisplayFont.GetStringSize(_dicaTitulo, HorizontalAlignment.Left, -1, 17).X;
        float w1 = HudStyle.Font.GetStringSize(sep, HorizontalAlignment.Left, -1, 17).X;
        float w2 = HudStyle.Font.GetStringSize(_dica, HorizontalAlignment.Left, -1, 17).X;
        float padX = 44f, boxW = w0 + w1 + w2 + padX;
        // The box is only `top` high. boxH is used only to place it 114 px above the bottom edge.
        Rect2 box = new(cx - boxW / 2, y, boxW, top);
        ci.DrawStyleBox(UiTheme.Flat(new Color(0.08f, 0.05f, 0.13f, .85f), new Color(Dourado, .4f), 1, (int)(top / 2)),
            box);
        float lx = box.Position.X + 22; // início do texto, alinhado à esquerda dentro da caixa
        float baseline = y + top / 2 + 6.12f;
        ci.DrawString(DisplayFont, new Vector2(lx, baseline), _dicaTitulo, HorizontalAlignment.Left, -1, 17, Dourado);
        ci.DrawString(HudStyle.Font, new Vector2(lx + w0, baseline), sep, HorizontalAlignment.Left, -1, 17, new Color(Dourado, .7f));
        ci.DrawString(HudStyle.Font, new Vector2(lx + w0 + w1, baseline), _dica, HorizontalAlignment.Left, -1, 17, new Color(.9f, .88f, .93f));
        // A barra, centrada acima da caixa da dica.
        float w = Mathf.Min(720f, sz.X - 160f);
        float barH = 14f;
        Rect2 r = new(cx - w / 2, y - 22 - barH, w, barH);
        ci.DrawStyleBox(UiTheme.Flat(new Color(.08f, .05f, .13f, .85f), new Color(0.55f, .42f, .18f, 1), 1, 2), r);
        Rect2 trilho = r.Grow(-2);
        Rect2 p = new(trilho.Position, new Vector2(trilho.Size.X * (float)_progress, trilho.Size.Y));
        // Nothing is drawn until the fill is more than one pixel wide.
        if (p.Size.X > 1)
        {
            ci.DrawPolygon([p.Position, p.Position + new Vector2(p.Size.X, 0), p.End, p.Position + new Vector2(0, p.Size.Y)],
                [BarraTopo, BarraTopo, BarraBase, BarraBase]);
            // Uma faixa clara correndo por cima do preenchimento.
            float faixa = (Godot.Time.GetTicksMsec() % 1600) / 1600f;
            float fx0 = p.Position.X + p.Size.X * faixa;
            // The glare is up to 40 px wide around fx0 and clipped to the fill on both sides.
            Rect2 brilho = new(Mathf.Max(p.Position.X, fx0 - 20), p.Position.Y, 0, p.Size.Y);
            brilho.Size = new Vector2(Mathf.Min(p.End.X, fx0 + 20) - brilho.Position.X, p.Size.Y);
            // Alpha rises and falls in a triangle: 0.35 at mid-cycle, 0.175 at a quarter, 0 at
            // both ends.
            if (brilho.Size.X > 0) ci.DrawRect(brilho, new Color(1, 1, 1, .35f * (1 - Mathf.Abs(faixa * 2 - 1))));
        }
        // Losangos nas pontas da barra.
        float cy = r.Position.Y + barH / 2;
        // The dark diamond inside the gold one leaves a 3 px gold rim.
        Losango(ci, new Vector2(r.Position.X, cy), 11, Dourado); Losango(ci, new Vector2(r.Position.X, cy), 8, new Color(.17f, .1f, .23f));
        Losango(ci, new Vector2(r.End.X, cy), 11, Dourado); Losango(ci, new Vector2(r.End.X, cy), 8, new Color(.17f, .1f, .23f));
        // O nome do mapa acima da barra, com losangos e traços que desvanecem dos lados.
        float tw = DisplayFont.GetStringSize(_mapa, HorizontalAlignment.Left, -1, 40).X;
        float ty = r.Position.Y - 26;
        ci.DrawStringOutline(DisplayFont, new Vector2(cx - tw / 2, ty), _mapa, HorizontalAlignment.Left, -1, 40, 6, new Color(0, 0, 0, .75f));
        ci.DrawString(DisplayFont, new Vector2(cx - tw / 2, ty), _mapa, HorizontalAlignment.Left, -1, 40, TituloCor);
        float mark = ty - 13.2f;
        float mx0 = cx - tw / 2 - 26, mx1 = cx + tw / 2 + 26;
        Losango(ci, new Vector2(mx0, mark), 6, Dourado); Losango(ci, new Vector2(mx1, mark), 6, Dourado);
        // The lines start 14 px past the diamonds and fade out over 140 px away from the name.
        Traco(ci, new Vector2(mx0 - 14 - 140, mark), new Vector2(mx0 - 14, mark), new Color(Dourado, 0), Dourado);
        Traco(ci, new Vector2(mx1 + 14, mark), new Vector2(mx1 + 14 + 140, mark), Dourado, new Color(Dourado, 0));
    }

    /// <summary>Losango preenchido, centrado em <paramref name="c"/>.</summary>
    private static void Losango(CanvasItem ci, Vector2 c, float raio, Color cor) =>
        ci.DrawColoredPolygon([c + new Vector2(0, -raio), c + new Vector2(raio, 0), c + new Vector2(0, raio), c + new Vector2(-raio, 0)], cor);
    /// <summary>Traço fino horizontal com degradê de cor entre as duas pontas.</summary>
    private static void Traco(CanvasItem ci, Vector2 a, Vector2 b, Color ca, Color cb) =>
        ci.DrawPolygon([a + new Vector2(0, -1), b + new Vector2(0, -1), b + new Vector2(0, 1), a + new Vector2(0, 1)], [ca, cb, cb, ca]);
    static readonly string[] Dicas =
    [
        "Dica: Alt+F1 mostra todos os atalhos e comandos.",
        "Dica: F12 tira uma foto da tela.",
        "Dica: Alt+G abre a janela da guilda.",
        "Dica: clique com o botao direito num jogador para convidar para o grupo.",
        "Dica: Alt+Y mostra suas conquistas.",
        "Dica: a engrenagem no topo abre e recolhe o menu.",
        "Dica: segure o botao direito do mouse para girar a camera.",
    ];
    /// <summary>Dourado dos ornamentos.</summary>
    static readonly Color Dourado = new(0.91f, .76f, .42f);
    static readonly Color BarraTopo = new(0.96f, .87f, .56f, 1f);   // ouro vivo de cima
    static readonly Color BarraBase = new(0.79f, .54f, .17f, 1f);   // âmbar mais escuro embaixo
    static readonly Color TituloCor = new(1f, .96f, .88f, 1f);      // nome do mapa
}
