/*
 * Builds a minimap shortcut strip: a rounded bar with four circular image buttons in a row, each
 * routing its click to one of four public callbacks that the owner assigns. Presenca takes
 * presence state from outside. It shows or hides the second button, toggles its green dot and
 * rewrites its tooltip, and when visible it adds a centred points-and-countdown label under the
 * bar. Textures are loaded from files through ClientConfig.Fora, and the market image is also
 * cached statically for reuse elsewhere. Colours follow UiTheme.Escuro each time the strip is
 * drawn.
 */
using Godot;
using EvneVik.Core;
using Log = EvneVik.Core.Log;

namespace EvneVik.UI;

/// <summary>Barra do minimapa: quatro botões redondos — Cash, Presenca, Mercado, Roleta.</summary>
public partial class AtalhosDoMinimapa : Control
{
    const float Folga = 0.95f;
    const float Redondo = 51.3f;
    const float PasseioX = 7.6f;
    /// <summary>
    /// Buttons start at PasseioX and sit Passo apart, so the fourth spans 178.6 to 229.9, inside
    /// Largura.
    /// </summary>
    const float Passo = 57f;
    const float Margens = 15.2f;
    const float AlturaDaFaixa = 17.1f;
    const int Botoes = 4;
    public const float Largura = 237.5f;
    public const float Altura = 91.6f;
    public const float Meio = Largura / 2f;

    readonly EixoCircular[] _botoes = new EixoCircular[Botoes];
    public System.Action AbrirCash, AbrirPresenca, AbrirMercado, AbrirRoleta;
    public int PresencaPontos;
    public double PresencaResta;
    public bool PresencaVisivel;
    string _faixa = "";
    bool _temFaixa;
    static Texture2D _mercado;
    /// <summary>
    /// ??= keeps only a non-null result, so if the file is missing, every read tries to load it
    /// again.
    /// </summary>
    public static Texture2D DesenhoDoMercado => _mercado ??= Carregar("atalho_mercado");

    public override void _Ready()
    {
        // The strip itself ignores the mouse, so clicks between buttons reach whatever lies
        // underneath; each button sets Stop for itself.
        MouseFilter = MouseFilterEnum.Ignore;
        CustomMinimumSize = new Vector2(Largura, Altura);
        Size = CustomMinimumSize;
        var nomes = new[] { "atalho_cash", "atalho_presenca", "atalho_mercado", "atalho_roleta" };
        var rotulos = new[] { "Cash", "Presenca", "Mercado", "Roleta" };
        var dicas = new[] { "Loja de Cash", "Clique para trocar os pontos de presenca.",
            "Compre e venda itens com outros jogadores.", "Roleta da Sorte: gire e suba de fileira." };
        for (int i = 0; i < Botoes; i++)
        {
            // A per-iteration copy, so each lambda captures its own index instead of the shared
            // loop variable.
            int k = i;
            var b = new EixoCircular
            {
                Textura = Carregar(nomes[i]),
                Rotulo = Lang.T(rotulos[i]),
                TooltipText = Lang.T(dicas[i]),
                Position = new Vector2(PasseioX + i * Passo, 0f),
                Size = new Vector2(Redondo, 68.5f),
            };
            // The callback is chosen when the click happens, so the Abrir fields may be set after
            // _Ready; a null one makes the click do nothing.
            b.Apertado = () => (k == 0 ? AbrirCash : k == 1 ? AbrirPresenca : k == 2 ? AbrirMercado : AbrirRoleta)?.Invoke();
            AddChild(b);
            _botoes[i] = b;
        }
    }

    static Texture2D Carregar(string nome)
    {
        var img = new Image();
        // A missing file yields null rather than an exception, and the button then skips drawing
        // its image.
        if (img.Load(ClientConfig.Fora($"assets/interface/{nome}.png")) != Error.Ok)
        {
            Log.Warn($"[atalhos] faltou assets/interface/{nome}.png"); return null;
        }
        // Mipmaps match the LinearWithMipmaps filter set on each button, so scaled images stay
        // smooth.
        img.GenerateMipmaps();
        return ImageTexture.CreateFromImage(img);
    }

    /// <summary>Estado da presença.</summary>
    public void Presenca(int pontos, double resta, bool visivel)
    {
        PresencaPontos = pontos;
        PresencaResta = resta;
        PresencaVisivel = visivel;
        // Index 1 is the presence button, following the array order in _Ready. This needs _Ready
        // to have run, since _botoes is filled there.
        _botoes[1].Visible = visivel;
        _botoes[1].Bolinha = visivel && pontos >= 2;

        // resta is in seconds and is shown as minutes:seconds. For example, 4 points with resta
        // 125.7 gives "4 pts  ·  02:05".
        var faixa = !visivel ? "" : resta > 0
            ? $"{pontos} pts  ·  {(int)resta/60:00}:{(int)resta%60:00}"
            : $"{pontos} pts";
        // Minutes round up, so 61 seconds reads as 2 min.
        _botoes[1].TooltipText = resta > 0
            ? Lang.F("Proximo ponto em {0} min. Clique para trocar os pontos.", (int)System.Math.Ceiling(resta/60.0))
            : Lang.T("Clique para trocar os pontos.");
        // Redraw only when the label text or its visibility changed. The tooltip and dot above are
        // updated regardless.
        if (faixa == _faixa && _temFaixa == visivel) return;
        _faixa = faixa; _temFaixa = visivel;
        QueueRedraw();
    }

    static Color FundoBarra   => UiTheme.Escuro ? new Color(0.04f, 0.07f, 0.15f, 0.93f) : new Color(0.95f, 0.97f, 1f, 0.95f);
    static Color BordaBarra   => UiTheme.Escuro ? new Color(0.3f,  0.45f, 0.75f, 0.85f) : new Color(0.52f, 0.64f, 0.88f, 0.95f);
    static Color TextoMidia   => UiTheme.Escuro ? new Color(0.88f, 0.92f, 1f)           : new Color(0.12f, 0.21f, 0.48f);
    static Color TextoDoNome(bool sobre) => UiTheme.Escuro
        ? (sobre ? new Color(1f, 0.95f, 0.8f) : Colors.White)
        : (sobre ? new Color(0.2f, 0.36f, 0.75f) : new Color(0.1f, 0.16f, 0.36f));
    static int ContornoDoPonto => UiTheme.Escuro ? 3 : 0;

    public override void _Draw()
    {
        // The bar covers y 15.39 to 74.5, while the button circles span 0 to 51.3, so they stick
        // out above its top edge.
        var barra = new Rect2(0, 15.39f, Largura, 59.11f);
        var fundo = new StyleBoxFlat
        {
            BgColor = FundoBarra,
            BorderColor = BordaBarra,
            AntiAliasing = true,
            ShadowColor = new Color(0, 0, 0, UiTheme.Escuro ? 0.35f : 0.18f), ShadowSize = 4,
        };
        fundo.SetBorderWidthAll(1); fundo.SetCornerRadiusAll(14);
        DrawStyleBox(fundo, barra);

        if (!_temFaixa || _faixa == "") return;
        var fonte = HudStyle.Bold;
        // The label width is the text width at size 10 plus 22 pixels of padding.
        float w = fonte.GetStringSize(_faixa, fontSize: 10).X + 22;
        // The label starts 4 pixels above the bar's bottom edge, overlapping it, and ends at 87.6,
        // inside Altura.
        var rot = new Rect2(Meio - w / 2f, barra.End.Y - 4, w, AlturaDaFaixa);
        var fundoRot = new StyleBoxFlat
        { BgColor = FundoBarra, BorderColor = BordaBarra, AntiAliasing = true };
        fundoRot.SetBorderWidthAll(1); fundoRot.SetCornerRadiusAll(9);
        DrawStyleBox(fundoRot, rot);
        HudStyle.Text(this, fonte, new Vector2(rot.Position.X, rot.Position.Y + 13), _faixa, 10, TextoMidia,
            outline: ContornoDoPonto == 0 ? 0 : 2, align: HorizontalAlignment.Center, width: rot.Size.X);
    }

    // ---------- BOTÃO REDONDO ----------
    sealed partial class EixoCircular : Control
    {
        public Texture2D Textura;
        public string Rotulo = "";
        public System.Action Apertado;
        bool _bolinha, _sobre, _apertado;

        public bool Bolinha
        {
            get => _bolinha;
            set { if (_bolinha != value) { _bolinha = value; QueueRedraw(); } }
        }

        public override void _Ready()
        {
            MouseFilter = MouseFilterEnum.Stop;
            MouseDefaultCursorShape = CursorShape.PointingHand;
            TextureFilter = TextureFilterEnum.LinearWithMipmaps;
        }

        public override void _Notification(int what)
        {
            if (what == NotificationMouseEnter) { _sobre = true; QueueRedraw(); }
            else if (what == NotificationMouseExit) { _sobre = false; _apertado = false; QueueRedraw(); }
        }

        public override void _GuiInput(InputEvent e)
        {
            if (e is not InputEventMouseButton b || b.ButtonIndex != MouseButton.Left) return;
            if (b.Pressed) { _apertado = true; QueueRedraw(); }
            else if (_apertado) { _apertado = false; QueueRedraw(); if (_sobre) Apertado?.Invoke(); }
            AcceptEvent();
        }

        public override void _Draw()
        {
            var c = new Vector2(Redondo / 2f, Redondo / 2f);
            // A translucent circle 2 pixels lower acts as a drop shadow.
            DrawCircle(c + new Vector2(0, 2f), Redondo / 2f, new Color(0, 0, 0, 0.35f));
            if (Textura != null)
            {
                // Hover tint components above 1 brighten the image; pressing darkens it and shifts
                // it down 1 pixel.
                var tinta = _apertado ? new Color(0.85f, 0.85f, 0.9f)
                   : _sobre ? new Color(1.12f, 1.12f, 1.15f)
                   : Colors.White;
                DrawTextureRect(Textura, new Rect2(_apertado ? new Vector2(0, 1) : Vector2.Zero, new Vector2(Redondo, Redondo)), false, tinta);
            }
            if (_bolinha)
            {
                var p = new Vector2(44.30f, 6.00f);
                DrawCircle(p, 8, new Color(0.03f, 0.09f, 0.05f));
                DrawCircle(p, 6.6f, new Color(0.27f, 0.80f, 0.22f));
                DrawCircle(p + new Vector2(-1.8f, -2f), 2.6f, new Color(0.8f, 1f, 0.62f, 0.95f));
            }
            // The label box runs from -14 with width 79.3, so its centre sits at 25.65, the middle
            // of the circle.
            HudStyle.Text(this, HudStyle.Bold, new Vector2(-14f, 65.3f), Rotulo, 11,
                TextoDoNome(_sobre), outline: ContornoDoPonto, align: HorizontalAlignment.Center, width: 79.3f);
        }
    }
}
