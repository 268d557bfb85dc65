/*
 * Draws a game minimap as a Godot control in one of two layouts. The first is a framed 292x244
 * panel with a square or round map, title, weather, temperature and time pills, and round buttons;
 * the second is a compact classic map with a strip of bitmap buttons under it. SetMap loads the
 * map bitmap, with its black border flood-filled away and cached. Callers fill the public lists
 * and the Player fields, and _Process throttles redraws. DrawMap recomputes the cell-to-pixel
 * scale and focus on each draw, and _GuiInput reuses them to turn a click back into a cell. The
 * static frame and vignette live in two child layers that are redrawn only when the layout
 * changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using EvneVik.Core;
using EvneVik.Data;
using EvneVik.Resources;
using EvneVik.World;

namespace EvneVik.UI;

public partial class MiniMap : Godot.Control
{
    // Coordenadas do painel enquadrado (292x244)
    private const float FrameW = 292, FrameH = 244;
    private const float RadarRadius = 94f, RadarInner = 14f, RadarTitleCy = 64f, RadarFrameInset = 16f;
    // Escala da área do mapa clássico (fator sobre 128 px).
    private static float _sx = 1f, _sy = 1f;

    /// Meio-lado (ou raio) da área do mapa: 64 no clássico, 82 no painel moderno.
    private static float RingR => Classico.Ligado ? 64f : 82f;

    /// Área do mapa clássico (128x128 escalada).
    private static Godot.Vector2 TamanhoMapa => new Godot.Vector2(128f * _sx, 128f * _sy);

    /// Centro do mapa (base): (170,124) no painel; no clássico, o meio da área do mapa.
    private static Godot.Vector2 CentroMapa => Classico.Ligado
        ? new Godot.Vector2(Tamanho.X - TamanhoMapa.X / 2f, TamanhoMapa.Y / 2f)
        : new Godot.Vector2(170f, 124f);

    /// Tamanho do controle: painel 292x244, ou o mapa clássico mais a faixa de botões.
    private static Godot.Vector2 Tamanho => Classico.Ligado
        ? new Godot.Vector2(Mathf.Max(TamanhoMapa.X, 124f), TamanhoMapa.Y + 16f)
        : new Godot.Vector2(FrameW, FrameH);

    /// <summary>
    /// The round shape applies only to the panel layout and only when the graphics setting asks for
    /// it, so the classic map is always square.
    /// </summary>
    private static bool MapaRedondo => !Classico.Ligado && EvneVik.Core.GraphicsSettings.MinimapaRedondo;

    /// <summary>
    /// Resets the shared static scale factors to 1 and, in classic mode, re-lays out the control.
    /// SetMap and Zoom call this after they change the map or the view.
    /// </summary>
    private void AcertarFormato()
    {
        _sx = 1f;
        _sy = 1f;
        if (Classico.Ligado) { AjustarClassico(); }
    }

    /// <summary>
    /// Tests whether a screen point lies in the map area, shrunk by folga. The round map uses a
    /// distance test; the square map checks each axis against the half-side. Example: panel layout,
    /// centre (170,124), RingR 82, folga 6: x must be within 94..246.
    /// </summary>
    private static bool Dentro(Godot.Vector2 q, float folga = 0f)
    {
        if (MapaRedondo) { return (q - CentroMapa).Length() <= RingR - folga; }
        return Mathf.Abs(q.X - CentroMapa.X) <= RingR - folga && Mathf.Abs(q.Y - CentroMapa.Y) <= RingR - folga;
    }

    /// Cola um ponto de fora na borda do mapa.
    private static Godot.Vector2 NaBorda(Godot.Vector2 q, float folga)
    {
        // Round map: keeps the direction from the centre and sets the distance to RingR - folga,
        // so an off-map marker sits on the rim in its true bearing.
        if (MapaRedondo) { return CentroMapa + (q - CentroMapa).Normalized() * (RingR - folga); }
        // Square map: clamps each axis on its own, so a point beyond a corner lands on that
        // corner.
        return new Godot.Vector2(Mathf.Clamp(q.X, CentroMapa.X - RingR + folga, CentroMapa.X + RingR - folga), Mathf.Clamp(q.Y, CentroMapa.Y - RingR + folga, CentroMapa.Y + RingR - folga));
    }

    /// <summary>
    /// Square of half-side meio around the map centre. Example in the panel: Quadro(94) = (76,30)
    /// with size 188x188.
    /// </summary>
    private static Godot.Rect2 Quadro(float meio) => new Godot.Rect2(CentroMapa.X - meio, CentroMapa.Y - meio, meio * 2f, meio * 2f);

    /// <summary>
    /// Raised by a left click inside the map that hits no button. The cell is clamped to 0..gatW-1
    /// and 0..gatH-1.
    /// </summary>
    public event Action<Godot.Vector2I>? CellClicked;

    /// Pedido para abrir o mapa-múndi (o HUD o abre).
    public event Action? WorldMapRequested;

    /// <summary>
    /// Screen pixels per cell on the Y axis. It differs from _scale only when the classic unzoomed
    /// map is stretched to its square.
    /// </summary>
    private float _scaleY = 1f;
    private Godot.Texture2D? _tex;
    private string _title = "";
    private string _mapName = "";
    /// <summary>
    /// Map size in cells. SetMap keeps both at least 1, so the divisions in DrawMap and Uv never
    /// divide by zero.
    /// </summary>
    private int _gatW = 1, _gatH = 1;
    /// <summary>
    /// NPC cells. They are drawn only in classic mode with ShowNpcs on, and only when inside the
    /// view.
    /// </summary>
    public readonly List<Godot.Vector2> Npcs = new();
    /// Pontos da party no minimapa: (posição, nome, retrato da cabeça ou null).
    public readonly List<(Godot.Vector2 Cell, string Name, Godot.Texture2D? Head)> PartyDots = new();
    /// Marcadores: mark_id → (posição, cor, expira-em-ms; 0 = fixo).
    public readonly Dictionary<int, (Godot.Vector2 Cell, Godot.Color Color, ulong Until)> Marks = new();
    /// Missões: (x, y, ícone, estado 1..3).
    public readonly List<(int X, int Y, int Icon, int State)> Missoes = new();
    /// Membros da guilda no mapa atual (bolinha verde).
    public readonly List<Godot.Vector2> Guilda = new();
    /// NPCs de serviço: (posição no mapa, nome do bmp em information, rótulo).
    public readonly List<(Godot.Vector2 Cell, string Icon, string Label)> Servicos = new();
    /// <summary>
    /// Player cell. It sets the view centre when zoomed, and _Process compares it with _lastPlayer
    /// to choose the redraw rate.
    /// </summary>
    public Godot.Vector2 Player;
    /// <summary>
    /// Eight-way facing. Each step turns the arrow 45° counter-clockwise on screen: 0 points up, 2
    /// left, 4 down, 6 right.
    /// </summary>
    public int PlayerDir;
    public Godot.Texture2D? PlayerHead;   // retrato da cabeça
    public float ViewCells;               // 0 = mapa inteiro; caso contrário, lado visível em células
    public bool ShowNpcs = true;          // NPCs e serviços no mapa clássico
    /// <summary>
    /// The round setting that the child layers were last drawn with. _Process redraws them when the
    /// setting changes.
    /// </summary>
    private bool _redondoDesenhado;
    /// <summary>
    /// Cell of the walk destination. DrawMap marks it with a pulsing ring only while it is inside
    /// the view.
    /// </summary>
    public System.Nullable<Godot.Vector2> WalkTarget;  // destino do clique
    private EvneVik.World.WeatherKind _weather;
    private float _scale = 1f;            // px de tela por célula (eixo X)
    /// <summary>
    /// Cell shown at the map centre on the last DrawMap. Click-to-cell conversion depends on it.
    /// </summary>
    private Godot.Vector2 _focus;
    /// <summary>
    /// Button under the mouse. It drives hover highlights, icon variants and the cursor shape.
    /// </summary>
    private Botao _hover;
    private Camada? _moldura, _vinheta;
    /// <summary>
    /// Seconds left until _Process asks for the next redraw.
    /// </summary>
    private double _redraw;
    private Godot.Vector2 _lastPlayer;
    /// <summary>
    /// Style boxes shared by all instances. DrawTitle builds _titleBox once, on first use.
    /// </summary>
    private static Godot.StyleBoxFlat? _pillBox, _pillHoverBox, _titleBox;
    /// <summary>
    /// Cleaned map textures keyed by bitmap path. A null result is cached too, so a bitmap where
    /// the fill changed nothing is not scanned again.
    /// </summary>
    private static readonly Dictionary<string, Godot.Texture2D?> mapTex = new();
    /// <summary>
    /// The order sets the slot: entry i is drawn and hit-tested at RetanguloClassico(i). Its icon
    /// name builds the file "minimap/{icon}_{state}.bmp".
    /// </summary>
    private static readonly (Botao, string)[] BtnsClassico =
    {
        (Botao.Aproximar, "i_plus"), (Botao.Afastar, "i_minus"), (Botao.Npcs, "i_viewon"), (Botao.MapaMundi, "i_object"),
    };

    /// <summary>
    /// Sizes the control for the current layout and stops mouse events so clicks are not passed
    /// through. The one-space tooltip text stands in for the text that _GetTooltip builds per
    /// button.
    /// </summary>
    public override void _Ready()
    {
        CustomMinimumSize = Tamanho;
        Size = CustomMinimumSize;
        MouseFilter = Godot.Control.MouseFilterEnum.Stop;
        TooltipText = " ";
        // Moldura e vinheta são conteúdo estático: camadas-filhas redesenhadas só quando preciso.
        _moldura = new Camada { _cb = DesenharMoldura, ShowBehindParent = true, MouseFilter = Godot.Control.MouseFilterEnum.Ignore, Size = Size };
        AddChild(_moldura);
        _vinheta = new Camada { _cb = DesenharVinheta, MouseFilter = Godot.Control.MouseFilterEnum.Ignore, Size = Size };
        AddChild(_vinheta);
        // Records the shape the layers were just built for, so _Process can detect a later toggle.
        _redondoDesenhado = MapaRedondo;
    }

    /// <summary>
    /// Resizes to the classic size while keeping the right and top offsets fixed, so the control
    /// grows or shrinks leftward and downward. It then resizes and redraws both child layers.
    /// </summary>
    public void AjustarClassico()
    {
        CustomMinimumSize = Tamanho;
        Size = Tamanho;
        OffsetLeft = OffsetRight - Size.X;
        OffsetBottom = OffsetTop + Size.Y;
        if (_moldura != null)
        {
            _moldura.Size = Size;
            _moldura.QueueRedraw();
        }
        if (_vinheta != null)
        {
            _vinheta.Size = Size;
            _vinheta.QueueRedraw();
        }
        QueueRedraw();
    }

    /// <summary>
    /// Frame callback for the frame layer, so the drawing lands on the layer d and not on the
    /// minimap. Classic mode draws nothing. Six translucent squares with half-sides 99 down to 94,
    /// shifted 3 px down, build up a soft shadow.
    /// </summary>
    private static void DesenharMoldura(Godot.Control d)
    {
        if (Classico.Ligado) { return; }   // no clássico a moldura vem na arte
        if (MapaRedondo) { DesenharMolduraRedonda(d); return; }
        for (int i = 0; i < 6; i++)
        {
            Godot.Rect2 rs = Quadro(99f - i);
            d.DrawRect(new Godot.Rect2(rs.Position + new Godot.Vector2(0, 3), rs.Size), new Godot.Color(0, 0, 0, 0.05f), true);
        }
        // Dark plate, grey border, top highlight, then an orange outline at RingR + 3 just outside
        // the map. Four 5 px ticks at 91 px from the centre mark the compass directions.
        d.DrawRect(Quadro(94f), new Godot.Color(0.09f, 0.09f, 0.1f), true);
        d.DrawRect(Quadro(93f), new Godot.Color(0.3f, 0.29f, 0.31f), false, 2f);
        Godot.Rect2 rc = Quadro(89f);
        d.DrawLine(rc.Position + new Godot.Vector2(6, 0), new Godot.Vector2(rc.End.X - 6, rc.Position.Y), new Godot.Color(1f, 1f, 1f, 0.08f), 4f);
        d.DrawRect(Quadro(RingR + 3f), UiTheme.Orange, false, 2f);
        Godot.Color gL = new Godot.Color(0.55f, 0.53f, 0.55f);
        float dl = 91f;
        foreach (Godot.Vector2 dir in new[] { Godot.Vector2.Up, Godot.Vector2.Down, Godot.Vector2.Left, Godot.Vector2.Right })
        {
            d.DrawLine(CentroMapa + dir * dl, CentroMapa + dir * (dl - 5f), gL, 1.5f);
        }
    }

    /// Moldura redonda: sombra, disco escuro, anéis e marcas de direção.
    private static void DesenharMolduraRedonda(Godot.Control c)
    {
        // Same layers as the square frame, drawn as circles. The shadow discs have radii 100 down
        // to 95 and are shifted 3 px down.
        for (int i = 0; i < 6; i++)
        {
            c.DrawCircle(CentroMapa + new Godot.Vector2(0, 3), 100 - i, new Godot.Color(0, 0, 0, 0.05f));
        }
        c.DrawCircle(CentroMapa, 94, new Godot.Color(0.09f, 0.09f, 0.1f));
        c.DrawArc(CentroMapa, 93, 0, Mathf.Pi * 2f, 96, new Godot.Color(0.3f, 0.29f, 0.31f), 2f, true);
        // Angles grow clockwise because screen Y points down, so the 200°..340° arc lies across
        // the top of the disc.
        c.DrawArc(CentroMapa, 89, Mathf.DegToRad(200f), Mathf.DegToRad(340f), 48, new Godot.Color(1f, 1f, 1f, 0.08f), 4f, true);
        c.DrawArc(CentroMapa, RingR + 3f, 0, Mathf.Pi * 2f, 96, UiTheme.Orange, 2f, true);   // anel exterior do mapa
        // Ticks at even i (0°, 90°, 180°, 270°) are 5 px long; the diagonal ones are 3 px.
        for (int i = 0; i < 8; i++)   // marcas a cada 45°
        {
            float a = i * Mathf.Pi / 4f;
            float d = i % 2 == 0 ? 5 : 3;
            Godot.Vector2 v = Godot.Vector2.FromAngle(a);
            c.DrawLine(CentroMapa + v * 91f, CentroMapa + v * (91f - d), new Godot.Color(0.55f, 0.53f, 0.55f), 1.5f, true);
        }
    }

    /// Vinheta na borda do mapa e medalhão do norte (N num círculo vermelho com anel).
    private static void DesenharVinheta(Godot.Control c)
    {
        if (Classico.Ligado) { return; }   // no clássico a vinheta vem na arte
        // Seven outlines stepping 1.4 px inward with alpha from 0.16 down to 0.04 darken the inner
        // edge of the map.
        for (int i = 0; i < 7; i++)
        {
            Godot.Color c2 = new Godot.Color(0, 0, 0, 0.16f - i * 0.02f);
            if (MapaRedondo)
            {
                c.DrawArc(CentroMapa, RingR - i * 1.4f, 0, Mathf.Pi * 2f, 72, c2, 1.6f, true);
            }
            else
            {
                c.DrawRect(Quadro(RingR - i * 1.4f), c2, false, 1.6f);
            }
        }
        // The medallion sits 88 px above the centre, over the orange outline at RingR + 3 = 85 in
        // the panel layout.
        Godot.Vector2 p = CentroMapa + new Godot.Vector2(0f, -88f);
        c.DrawCircle(p, 8.0f, UiTheme.RedDark);
        c.DrawArc(p, 8.0f, 0f, Mathf.Pi * 2f, 20, UiTheme.Orange, 1.5f, true);
        // The 16 px text box starts 8 px left of the medallion centre, so the centred "N" lands on
        // it.
        HudStyle.Text(c, HudStyle.Bold, new Godot.Vector2(p.X - 8f, p.Y + 4f), "N", 10, UiTheme.OrangeLight, 0, Godot.HorizontalAlignment.Center, 16f);
    }

    /// <summary>
    /// Strips the .gat and .rsw extensions, so "abc.gat" and "abc" give the same name, title and
    /// bitmap path. The cleaned texture is used when the fill removed something; otherwise the raw
    /// bitmap texture is loaded. The layout is refreshed at the end.
    /// </summary>
    public void SetMap(string mapName, int gatW, int gatH)
    {
        string n = mapName.Replace(".gat", "").Replace(".rsw", "");
        _mapName = n;
        _title = EvneVik.Data.MapNames.Display(n);
        _gatW = Math.Max(1, gatW); _gatH = Math.Max(1, gatH);
        _tex = SemMolduraPreta(LoginScreen.UiDir + "map\\" + n + ".bmp")
            ?? EvneVik.Resources.ResourceCache.GetTexture(LoginScreen.UiDir + "map\\" + n + ".bmp", false);
        AcertarFormato();
    }

    /// Remove a borda preta do bmp do mapa: pixels escuros ligados à borda ou a áreas
    /// transparentes ficam transparentes (até 12 passos). Null se nada mudou.
    private static Godot.Texture2D? SemMolduraPreta(string caminho)
    {
        // A cache hit returns at once, even when the cached value is null.
        if (mapTex.TryGetValue(caminho, out Godot.Texture2D? cachado)) { return cachado; }
        Image? src = EvneVik.Resources.ResourceCache.GetImage(caminho);
        if (src == null) { return null; }
        // Works on a copy of the image, then decompresses it and converts it to RGBA8 so per-pixel
        // GetPixel and SetPixel can be used.
        Image img = (Image)src.Duplicate(false);
        if (img.IsCompressed()) { img.Decompress(); }
        img.Convert(Godot.Image.Format.Rgba8);
        int w = img.GetWidth(), h = img.GetHeight();
        // Fill depth per pixel: -1 means not reached. Transparent seeds start at 0, black edge
        // seeds at 1, and each fill step adds 1.
        int[] mascarado = new int[w * h];
        System.Collections.Generic.Queue<int> v = new System.Collections.Generic.Queue<int>();
        for (int y = 0; y < h; y++)
        for (int x = 0; x < w; x++)
        {
            int pixel = y * w + x;
            mascarado[pixel] = -1;
            // True for pixels on the outer rim of the bitmap.
            bool rs = x == 0 || y == 0 || x == w - 1 || y == h - 1;
            // Seeds the breadth-first fill. Transparent pixels enter at depth 0. Near-black rim
            // pixels enter at depth 1 and are cleared at once, but they are not counted in limpos.
            if (img.GetPixel(x, y).A < 0.5f) { mascarado[pixel] = 0; v.Enqueue(pixel); }
            else if (rs && EhPreto(x, y)) { mascarado[pixel] = 1; v.Enqueue(pixel); img.SetPixel(x, y, new Godot.Color(0, 0, 0, 0)); }
        }
        int[] dxs2 = new[] { 1, -1, 0, 0 };
        int[] dys2 = new[] { 0, 0, 1, -1 };
        int limpos = 0;
        // Four-neighbour breadth-first fill through near-black pixels. A pixel at depth 12 is not
        // expanded, so the fill reaches 12 pixels in from a transparent area and 12 pixels in from
        // the rim, counting the rim pixel.
        while (v.Count > 0)
        {
            int pixel = v.Dequeue();
            int x = pixel % w, y = pixel / w;
            if (mascarado[pixel] >= 12) { continue; }
            for (int i = 0; i < 4; i++)
            {
                int nx = x + dxs2[i], ny = y + dys2[i];
                if (nx < 0 || ny < 0 || nx >= w || ny >= h) { continue; }
                int np = ny * w + nx;
                if (mascarado[np] >= 0 || !EhPreto(nx, ny)) { continue; }
                mascarado[np] = mascarado[pixel] + 1;
                img.SetPixel(nx, ny, new Godot.Color(0, 0, 0, 0));
                limpos++;
                v.Enqueue(np);
            }
        }
        // Only pixels cleared by the fill count here. When that count is zero, null is cached and
        // returned, and SetMap falls back to the raw texture.
        Godot.Texture2D? tex = limpos > 0 ? Godot.ImageTexture.CreateFromImage(img) : null;
        mapTex[caminho] = tex;
        return tex;

        // Near-black means opaque with an RGB sum below 0.16. Example: (0.05, 0.05, 0.05) sums to
        // 0.15 and counts as black.
        bool EhPreto(int px, int py)
        {
            Godot.Color cor = img.GetPixel(px, py);
            return cor.A > 0.5f && cor.R + cor.G + cor.B < 0.16f;
        }
    }

    /// <summary>
    /// Only stores the value. The pill, icon, tooltip and temperature pick it up on the next
    /// redraw.
    /// </summary>
    public void SetWeather(EvneVik.World.WeatherKind k) { _weather = k; }

    /// <summary>
    /// Throttles redraws instead of redrawing every frame. Hover changes and zoom call QueueRedraw
    /// directly, so they are not delayed.
    /// </summary>
    public override void _Process(double delta)
    {
        // When the round setting changes, both static layers are redrawn and the timer is zeroed
        // so the map redraws on this frame too.
        if (_redondoDesenhado != MapaRedondo)
        {                                // troca quadrado ⇄ redondo: redesenha as camadas
            _redondoDesenhado = MapaRedondo;
            _moldura?.QueueRedraw();
            _vinheta?.QueueRedraw();
            _redraw = 0;
        }
        _redraw -= delta;
        if (_redraw > 0) { return; }
        // 30Hz enquanto o jogador anda, 5Hz parado
        bool centroMexeu = Player != _lastPlayer;
        // Example: while Player changes, a redraw comes every 1/30 s; once it stops, every 0.2 s.
        // The pulsing marks animate only at these rates.
        _redraw = centroMexeu ? 1d / 30d : 0.2d;
        _lastPlayer = Player;
        QueueRedraw();
    }

    // Botões nas laterais (base): esquerda −1, direita +1, deslocamento vertical dy
    private static Godot.Vector2 NaMoldura(int lado, float altura) => CentroMapa + new Godot.Vector2(lado * 95f, altura);
    /// <summary>
    /// Point on a circle around the map centre. Degrees grow clockwise on screen: 0 is right, 180
    /// is left, and -40 is up-right. The default 95 px sits just outside the 85 px outline.
    /// </summary>
    private static Godot.Vector2 OnRing(float deg, float dist = 95f) => CentroMapa + Godot.Vector2.FromAngle(Mathf.DegToRad(deg)) * dist;

    /// Posições dos botões: quadrado = três de cada lado; redondo = sobre o anel.
    private static Godot.Vector2 BtnPos(Botao b)
    {
        // Round map: the buttons sit on the ring, with three on the left arc and three on the
        // right arc.
        if (MapaRedondo)
        {
            return b switch
            {
                Botao.Clima => OnRing(218f),
                Botao.Npcs => OnRing(180f),
                Botao.MapaMundi => OnRing(142f),
                Botao.Info => OnRing(-40f),
                Botao.Aproximar => OnRing(0f),
                Botao.Afastar => OnRing(40f),
                Botao.Temperatura => new Godot.Vector2(234f, 226f),
                _ => Godot.Vector2.Zero,
            };
        }
        // Square map: three buttons on each side at 95 px from the centre. Example in the panel:
        // Clima is at (75,66).
        return b switch
        {
            Botao.Clima => NaMoldura(-1, -58),
            Botao.Npcs => NaMoldura(-1, 0),
            Botao.MapaMundi => NaMoldura(-1, 58),
            Botao.Info => NaMoldura(1, -58),
            Botao.Aproximar => NaMoldura(1, 0),
            Botao.Afastar => NaMoldura(1, 58),
            Botao.Temperatura => new Godot.Vector2(214f, 226f),
            _ => Godot.Vector2.Zero,
        };
    }

    /// Faixa do clima, à esquerda do botão do clima.
    private static Godot.Rect2 WeatherPill => new Godot.Rect2(2f, BtnPos(Botao.Clima).Y - 11f, BtnPos(Botao.Clima).X - 2f, 22f);

    /// Faixa da temperatura, à direita do seu botão.
    private static Godot.Rect2 TempPill => new Godot.Rect2(BtnPos(Botao.Temperatura).X, BtnPos(Botao.Temperatura).Y - 10f, FrameW - BtnPos(Botao.Temperatura).X - 2f, 20f);

    /// Faixa da hora, sob o mapa, com largura pelo texto.
    private static Godot.Rect2 HoraPill
    {
        get
        {
            // Measures the clock text at 12 px so the pill width follows it.
            float largura = HudStyle.Bold.GetStringSize(HoraTexto, Godot.HorizontalAlignment.Left, -1f, 12).X;
            // The pill is centred 22 px left of the map centre, and its top is 82 px below the map
            // centre. Example: text 60 px wide gives a width of 106 and a left edge at 170 - 22 -
            // 53 = 95.
            return new Godot.Rect2(CentroMapa.X - 22f - (largura + 46f) / 2f, CentroMapa.Y + 94f - 12f, largura + 46f, 22f);
        }
    }

    /// <summary>
    /// Clock text, two spaces, then the translated name of the day period.
    /// </summary>
    private static string HoraTexto => CicloDia.HoraTexto + "  " + EvneVik.Core.Lang.T(CicloDia.Periodo);

    /// Faixa do título (nome do mapa) no topo.
    private Godot.Rect2 TitlePill
    {
        get
        {
            // Title width is text + 34 px, clamped to 90..252. Example: a 40 px title still gets a
            // 90 px pill. The pill is centred on the map and 2 px from the top.
            float largura = Mathf.Clamp(HudStyle.Bold.GetStringSize(_title, Godot.HorizontalAlignment.Left, -1f, 13).X + 34f, 90f, 252f);
            return new Godot.Rect2(CentroMapa.X - largura / 2f, 2f, largura, 24f);
        }
    }

    /// Clássico: botões 12x12 na faixa sob o mapa, alinhados à direita.
    private static Godot.Rect2 RetanguloClassico(int i) => new Godot.Rect2(Tamanho.X - (4 - i) * 14, TamanhoMapa.Y + 3f, 12f, 12f);

    /// <summary>
    /// Classic mode checks the four strip slots, each grown by 1 px. Panel mode checks the round
    /// buttons by distance, first the round buttons within 15 px (one more than their 14 px
    /// radius), then the weather pill and the title pill. The first match wins, so a button over a
    /// pill takes the click.
    /// </summary>
    private Botao HitTest(Godot.Vector2 p)
    {
        if (Classico.Ligado)
        {
            for (int i = 0; i < BtnsClassico.Length; i++)
            {
                Godot.Rect2 r = RetanguloClassico(i);
                r = r.Grow(1f);                                 // clique um pouco mais permissivo
                if (r.HasPoint(p)) { return BtnsClassico[i].Item1; }
            }
            return Botao.Nenhum;
        }
        Botao[] alvos = { Botao.Clima, Botao.MapaMundi, Botao.Info, Botao.Aproximar, Botao.Afastar };
        foreach (Botao q in alvos)
        {
            if (p.DistanceTo(BtnPos(q)) <= 15f) { return q; }
        }
        // Faixa do clima
        Godot.Rect2 rt = WeatherPill;
        if (rt.HasPoint(p)) { return Botao.Clima; }
        // Faixa do título
        Godot.Rect2 rm = TitlePill;
        if (rm.HasPoint(p)) { return Botao.Titulo; }
        return Botao.Nenhum;
    }

    /// Temperatura do mapa: base pelo clima, desvio por mapa e oscilação lenta.
    private int Temperature()
    {
        // Base temperature by weather. Example: Rain is 17 and anything unlisted is 25.
        int temp;
        switch (_weather)
        {
            case WeatherKind.Cloudy: temp = 21; break;
            case WeatherKind.Rain: temp = 17; break;
            case WeatherKind.Storm: temp = 15; break;
            case WeatherKind.Snow: temp = -2; break;
            case WeatherKind.Blizzard: temp = -9; break;
            case WeatherKind.Fog: temp = 12; break;
            case WeatherKind.Sakura: temp = 20; break;
            case WeatherKind.Leaves: temp = 16; break;
            default: temp = 25; break;
        }
        // Per-map offset in -3..3 from the name hash. The uint cast keeps the remainder
        // non-negative.
        int bath = (int)((uint)_mapName.GetHashCode() % 7u) - 3;
        // Slow swing of ±2 degrees following sin(unix seconds / 900). Example: Rain with offset +1
        // and a swing of 1.6 gives 17 + 1 + 2 = 20.
        float motion = Mathf.Sin((float)(Godot.Time.GetUnixTimeFromSystem() / 900d)) * 2f;
        return temp + bath + Mathf.RoundToInt(motion);
    }

    /// <summary>
    /// Tooltip text for the part under the cursor; off every button it returns an empty string.
    /// </summary>
    public override string _GetTooltip(Godot.Vector2 atPosition)
    {
        return this.HitTest(atPosition) switch
        {
            Botao.Clima => EvneVik.Core.Lang.F("Clima: {0}", EvneVik.World.WeatherSystem.Label(_weather)),
            Botao.Npcs => EvneVik.Core.Lang.T(ShowNpcs ? "Esconder NPCs no mapa" : "Mostrar NPCs no mapa"),
            Botao.MapaMundi => EvneVik.Core.Lang.T("Mapa-mundi (Ctrl+W)"),
            Botao.Info => EvneVik.Core.Lang.F("{0}\nClique no mapa para andar ate la.", EvneVik.Data.MapNames.Display(_mapName)),
            Botao.Aproximar => EvneVik.Core.Lang.T("Aproximar"),
            Botao.Afastar => EvneVik.Core.Lang.T("Afastar"),
            Botao.Temperatura => EvneVik.Core.Lang.F("Temperatura: {0} °C", Temperature()),
            Botao.Hora => EvneVik.Core.Lang.F("Voce esta em {0}, {1}", (int)Player.X, (int)Player.Y),
            Botao.Titulo => EvneVik.Data.MapNames.Display(_mapName),
            _ => "",
        };
    }

    /// <summary>
    /// Zooms by a factor: below 1 narrows the view, above 1 widens it. Example, 200x150 map: full
    /// view 200, zoom in to 160, 128 and so on until the 40-cell floor. Zooming out from 160
    /// reaches 200 and returns to full view (0). On maps 40 cells wide or smaller, the floor always
    /// reaches the full side, so zooming in has no effect.
    /// </summary>
    private void Zoom(float factor)
    {
        float sideCels = Mathf.Max(_gatW, _gatH);
        float lado = ViewCells <= 0f ? sideCels : ViewCells;
        lado = Mathf.Max(40f, lado * factor);
        ViewCells = lado >= sideCels ? 0f : lado;
        AcertarFormato();
    }

    /// <summary>
    /// Mouse motion updates hover and cursor; a press handles wheel zoom, buttons and
    /// click-to-walk.
    /// </summary>
    public override void _GuiInput(Godot.InputEvent e)
    {
        if (e is Godot.InputEventMouseMotion mm)
        {
            Botao borda = HitTest(mm.Position);
            if (borda != _hover)
            {
                _hover = borda;
                QueueRedraw();
                // Parts that only show a tooltip keep the arrow cursor; clickable buttons get the
                // pointing hand.
                MouseDefaultCursorShape = borda is Botao.Nenhum or Botao.Clima or Botao.Temperatura or Botao.Titulo ? Godot.Control.CursorShape.Arrow : Godot.Control.CursorShape.PointingHand;
            }
        }
        else if (e is Godot.InputEventMouseButton b && b.Pressed)
        {
            // The wheel steps are inverses (0.8 and 1.25), so one notch in and one out restore the
            // view.
            if (b.ButtonIndex == Godot.MouseButton.WheelUp) { Zoom(0.8f); AcceptEvent(); return; }      // aproximar
            if (b.ButtonIndex == Godot.MouseButton.WheelDown) { Zoom(1.25f); AcceptEvent(); return; }   // afastar
            // Presses other than the left button and the wheel are not consumed.
            if (b.ButtonIndex != Godot.MouseButton.Left) { return; }
            switch (HitTest(b.Position))
            {
                case Botao.Npcs: ShowNpcs = !ShowNpcs; break;
                case Botao.MapaMundi: WorldMapRequested?.Invoke(); break;
                case Botao.Aproximar: Zoom(0.8f); break;
                case Botao.Afastar: Zoom(1.25f); break;
                case Botao.Nenhum:
                    // Inverts ParaTela using the scale and focus from the last DrawMap, and
                    // negates Y because cell rows grow upward. Example: a full view of 200x150 in
                    // the panel has scale 0.82 and focus (100,75). A click 41 px right of and 41
                    // px above the centre gives cell (150,125).
                    Godot.Vector2 m = b.Position - CentroMapa;
                    if (Dentro(b.Position) && _scale > 0f)
                    {
                        int celX = Mathf.FloorToInt(m.X / _scale + _focus.X);
                        int celY = Mathf.FloorToInt(-m.Y / _scaleY + _focus.Y);
                        CellClicked?.Invoke(new Godot.Vector2I(Mathf.Clamp(celX, 0, _gatW - 1), Mathf.Clamp(celY, 0, _gatH - 1)));
                    }
                    break;
            }
            // Every left press is consumed, whether it hits a button, a cell or empty space.
            AcceptEvent();
        }
    }

    public override void _Draw()
    {
        // The profiler End sits in finally, so it also runs after the early return of the classic
        // branch.
        long _p = EvneVik.Core.Prof.Begin();
        try
        {
            DrawMap();
            if (Classico.Ligado)
            {
                for (int i = 0; i < BtnsClassico.Length; i++)
                {
                    (Botao est, string icon) = BtnsClassico[i];
                    // Icon variant: 2 when hovered, 3 for the NPC toggle while NPCs are hidden,
                    // otherwise 1. The _1 file is the fallback when a variant is missing.
                    int estIdx = _hover == est ? 2 : est == Botao.Npcs && !ShowNpcs ? 3 : 1;
                    Godot.Texture2D? ictex = Classico.Tex($"minimap/{icon}_{estIdx}.bmp") ?? Classico.Tex($"minimap/{icon}_1.bmp");
                    if (ictex != null) { DrawTextureRect(ictex, RetanguloClassico(i), false); }
                }
                // Coordenadas do jogador na faixa sob o mapa
                HudStyle.Text(this, Classico.Fonte, new Godot.Vector2(2, TamanhoMapa.Y + 13f),
                    $"{(int)Player.X}  {(int)Player.Y}", 11, Godot.Colors.White, 2);
                return;
            }
            // Panel decorations are drawn after the map, so pills and buttons cover it. Later
            // calls draw on top of earlier ones.
            DrawTitle();
            DrawWeather(); DrawTemp(); DrawHora();
            DesenharBotaoAo(Botao.MapaMundi, DrawGlobeIcon);
            DesenharBotaoAo(Botao.Info, p => HudStyle.Text(this, HudStyle.Bold, new Godot.Vector2(p.X - 8f, p.Y + 5.5f), "i", 15, Godot.Colors.White, 0, Godot.HorizontalAlignment.Center, 16f));
            DesenharBotaoAo(Botao.Aproximar, p =>
            {
                DrawLine(p + new Godot.Vector2(-6, 0), p + new Godot.Vector2(6, 0), Godot.Colors.White, 2.4f);
                DrawLine(p + new Godot.Vector2(0, -6), p + new Godot.Vector2(0, 6), Godot.Colors.White, 2.4f);
            });
            DesenharBotaoAo(Botao.Afastar, p => DrawLine(p + new Godot.Vector2(-6, 0), p + new Godot.Vector2(6, 0), Godot.Colors.White, 2.4f));
        }
        finally { EvneVik.Core.Prof.End("minimap.draw", _p); }
    }

    /// <summary>
    /// Recomputes the view on every draw. The scale is 2·RingR pixels divided by the visible side.
    /// Example, panel with a full view of a 200x150 map: 164/200 = 0.82, so the map covers 164x123
    /// px. With ViewCells 80 the scale is 2.05, centred on the player.
    /// </summary>
    private void DrawMap()
    {
        float ladoMapa = Mathf.Max(_gatW, _gatH);
        float visSide = ViewCells <= 0f ? ladoMapa : ViewCells;
        // The full view centres on the middle of the map; the zoomed view follows the player.
        Godot.Vector2 centro = ViewCells <= 0f ? new Godot.Vector2(_gatW, _gatH) / 2f : Player;
        float esc = RingR * 2f / visSide;
        float escX = esc;
        float escY = esc;
        // Clássico sem zoom: o mapa inteiro estica na área quadrada.
        if (Classico.Ligado && ViewCells <= 0f)
        {
            escX = RingR * 2f / _gatW;
            escY = RingR * 2f / _gatH;
        }
        // Saved for _GuiInput, which converts clicks back into cells with these values.
        _scale = escX;
        _scaleY = escY;
        _focus = centro;
        Godot.Vector2 pos = Godot.Vector2.Zero;
        float ang = 0f;

        Godot.Color fundo = new Godot.Color(0.05f, 0.06f, 0.08f);
        Godot.Color tinta = new Godot.Color(0.92f, 0.92f, 0.95f);
        // Round map: a dark disc, then the texture on a 72-sided polygon. Each vertex is mapped
        // back to a cell and divided by the map size. V is flipped because bitmap rows run
        // top-down while cells grow upward.
        if (MapaRedondo)
        {
            DrawCircle(CentroMapa, RingR, fundo);
            if (_tex != null)
            {
                Godot.Vector2[] pts = new Godot.Vector2[72];
                Godot.Vector2[] uvs = new Godot.Vector2[72];
                for (int i = 0; i < 72; i++)
                {
                    Godot.Vector2 s = CentroMapa + Godot.Vector2.FromAngle(i * Mathf.Pi * 2f / 72f) * RingR;
                    pts[i] = s;
                    uvs[i] = new Godot.Vector2(((s.X - CentroMapa.X) / esc + centro.X) / _gatW, 1f - (-(s.Y - CentroMapa.Y) / esc + centro.Y) / _gatH);
                }
                DrawPolygon(pts, new[] { tinta }, uvs, _tex);
            }
        }
        else if (!Classico.Ligado)
        {
            // Only the panel square gets a background; the classic map draws straight over the art
            // behind it.
            DrawRect(Quadro(RingR), fundo, true);
        }
        // Quadrado: só a parte do mapa que cai dentro da área visível.
        if (_tex != null && !MapaRedondo)
        {
            // Clips the map rectangle to the view square, so the polygon and its UVs cover only
            // the visible part. Example, full view of 200x150 in the panel: x 88..252 and y
            // 62.5..185.5.
            float x0 = Mathf.Max(CentroMapa.X - RingR, CentroMapa.X + (0f - centro.X) * escX);
            float x1 = Mathf.Min(CentroMapa.X + RingR, CentroMapa.X + (_gatW - centro.X) * escX);
            float y0 = Mathf.Max(CentroMapa.Y - RingR, CentroMapa.Y - (_gatH - centro.Y) * escY);
            float y1 = Mathf.Min(CentroMapa.Y + RingR, CentroMapa.Y - (0f - centro.Y) * escY);
            // Nothing is drawn when the map lies entirely outside the view.
            if (x1 > x0 && y1 > y0)
            {
                Godot.Vector2[] pts = { new Godot.Vector2(x0, y0), new Godot.Vector2(x1, y0), new Godot.Vector2(x1, y1), new Godot.Vector2(x0, y1) };
                Godot.Vector2[] uvs = { Uv(x0, y0), Uv(x1, y0), Uv(x1, y1), Uv(x0, y1) };
                DrawPolygon(pts, new[] { tinta }, uvs, _tex);
            }
        }

        bool props = ShowNpcs && Classico.Ligado;   // NPCs e serviços: só no clássico
        if (props)
        {
            foreach (Godot.Vector2 c in Npcs)
            {
                Godot.Vector2 np = ParaTela(c);
                // NPCs outside the view, with a 6 px margin, are hidden rather than pinned to the
                // edge.
                if (Dentro(np, 6f)) { DrawNpcBubble(np); }
            }
        }
        // Ícones dos NPCs de serviço
        if (props)
        {
            foreach ((Godot.Vector2 c, string icone, string _) in Servicos)
            {
                Godot.Vector2 np = ParaTela(c);
                if (!Dentro(np, 7f)) { continue; }
                // A service icon is looked up by name in the information folder. When it is
                // missing, the plain NPC bubble is drawn instead.
                Godot.Texture2D? tex = ResourceCache.GetTexture($"{LoginScreen.UiDir}information{'\\'}{icone}.bmp", false);
                if (tex == null) { DrawNpcBubble(np); continue; }   // sem ícone: balão de NPC
                DrawCircle(np, 8f, new Godot.Color(0, 0, 0, 0.55f));// círculo translúcido atrás
                DrawTextureRect(tex, new Godot.Rect2(np - new Godot.Vector2(7, 7), new Godot.Vector2(14, 14)), false);
            }
        }
        foreach ((int xq, int yq, int icone, int estado) in Missoes)   // ícone por estado
        {
            Godot.Vector2 np = ParaTela(new Godot.Vector2(xq, yq));
            if (!Dentro(np, 6f)) { continue; }
            // Quest texture by icon id and state clamped to 1..3. The fallback is quest_0_1. It is
            // drawn at its own size, centred and raised 5 px.
            Godot.Texture2D? tex = ResourceCache.GetTexture($"{LoginScreen.UiDir}minimap\\quest_{icone}_{Mathf.Clamp(estado, 1, 3)}.bmp", false)
                ?? ResourceCache.GetTexture(LoginScreen.UiDir + "minimap\\quest_0_1.bmp", false);
            if (tex != null)
            {
                Godot.Vector2 sz2 = tex.GetSize();
                DrawTextureRect(tex, new Godot.Rect2(np - sz2 / 2 - new Godot.Vector2(0, 5), sz2), false);
            }
        }
        foreach (Godot.Vector2 gl in Guilda)
        {
            Godot.Vector2 gp = ParaTela(gl);
            // Guild members outside the view are pinned to the edge so they stay visible.
            if (!Dentro(gp, 4f)) { gp = NaBorda(gp, 4f); }
            DrawCircle(gp, 4f, new Godot.Color(0, 0, 0, 0.8f));
            DrawCircle(gp, 3f, new Godot.Color(0.35f, 0.9f, 0.40f));
        }
        foreach ((Godot.Vector2 c, string _, Godot.Texture2D? retrato) in PartyDots)
        {
            Godot.Vector2 np = ParaTela(c);
            // Party members outside the view are pinned to the edge. A portrait gets a blue ring;
            // without one, a blue dot is drawn.
            if (!Dentro(np, 5f)) { np = NaBorda(np, 5f); }
            if (retrato != null)
            {
                DesenharCabeca(np, retrato, new Godot.Color(0.35f, 0.75f, 1f), 7.5f);   // rosto + anel azul
            }
            else
            {
                DrawCircle(np, 4.2f, new Godot.Color(0, 0, 0, 0.8f));
                DrawCircle(np, 3.2f, new Godot.Color(0.35f, 0.75f, 1f));
                DrawCircle(np + new Godot.Vector2(-1, -1), 1.1f, new Godot.Color(1, 1, 1, 0.7f));
            }
        }
        // Marcadores: losango pulsante; expirados são ignorados (0 = fixo).
        if (Marks.Count > 0)
        {
            ulong now = Godot.Time.GetTicksMsec();
            // The pulse runs from 0.6 to 1.0. It sets the diamond's alpha and a halo radius of
            // 9.4..11 px.
            float pulso = 0.8f + 0.2f * Mathf.Sin(now / 180f);                  // pulsação
            foreach ((int mid, (Godot.Vector2 cell, Godot.Color cor, ulong until)) in Marks)
            {
                // An Until of 0 means the mark never expires. Expired marks are skipped but stay
                // in the dictionary.
                if (until != 0 && now > until) { continue; }
                Godot.Vector2 c = ParaTela(cell);
                // Marks with ids in this range get a small plain dot and are hidden, not pinned,
                // when outside the view.
                if (mid >= 990100 && mid < 990200)      // NPC de serviço: bolinha simples
                {
                    if (!Dentro(c, 4f)) { continue; }
                    DrawCircle(c, 2.6f, new Godot.Color(0, 0, 0, 0.75f));
                    DrawCircle(c, 1.8f, cor);
                }
                else
                {
                    // Every other mark is pinned to the edge when outside the view, so its
                    // direction stays readable.
                    if (!Dentro(c, 6f)) { c = NaBorda(c, 6f); }  // marca fora: cola na borda
                    Godot.Vector2[] pt =
                    {
                        c + new Godot.Vector2(0, -7), c + new Godot.Vector2(6, 0), c + new Godot.Vector2(0, 7), c + new Godot.Vector2(-6, 0),
                    };
                    DrawCircle(c, 7f + 4f * pulso, new Godot.Color(cor, 0.30f));
                    DrawColoredPolygon(pt, new Godot.Color(cor, pulso));
                    DrawPolyline(new[] { pt[0], pt[1], pt[2], pt[3], pt[0] }, new Godot.Color(0, 0, 0, 0.9f), 1.2f, true);
                }
            }
        }
        // Destino do clique de caminhada: anel pulsante.
        if (WalkTarget.HasValue)
        {
            // The walk target ring is hidden when the target is outside the view.
            Godot.Vector2 w = ParaTela(WalkTarget.Value);
            if (Dentro(w, 4f))
            {
                float pulso = 3.5f + 1.5f * Mathf.Sin(Godot.Time.GetTicksMsec() / 150f);
                DrawArc(w, pulso, 0, Mathf.Pi * 2f, 16, UiTheme.OrangeLight, 1.8f, true);
                DrawCircle(w, 1.6f, UiTheme.OrangeLight);
            }
        }
        // Jogador: seta girada por PlayerDir; com retrato, ponteiro atrás da cabeça.
        pos = ParaTela(Player);
        // The player is pinned to the edge when outside the view, which can only happen in the
        // full, unzoomed view.
        if (!Dentro(pos, 7f)) { pos = NaBorda(pos, 7f); }
        // Example: PlayerDir 2 gives -90°, turning the arrow tip from (0,-8) to (-8,0), so it
        // points left.
        ang = -PlayerDir * Mathf.Pi / 4f;
        DrawCircle(pos, 9f, new Godot.Color(1f, 0.6f, 0.2f, 0.18f + 0.08f * Mathf.Sin(Godot.Time.GetTicksMsec() / 250f)));
        // With a portrait, a triangle pointer is drawn first and the head on top. The pointer's
        // base, about 8.2 px out, hides under the 8.5 px head, so only the tip shows. The return
        // skips the plain arrow.
        if (PlayerHead != null)
        {
            Godot.Vector2[] cone = {
                Girar(new Godot.Vector2(0, -15)), Girar(new Godot.Vector2(6.5f, -5)),
                Girar(new Godot.Vector2(-6.5f, -5)),
            };
            DrawColoredPolygon(cone, UiTheme.OrangeLight);
            DrawPolyline(new[] { cone[0], cone[1], cone[2], cone[0] }, new Godot.Color(0, 0, 0, 0.9f), 1.2f, true);
            DesenharCabeca(pos, PlayerHead, UiTheme.OrangeLight, 8.5f);
            return;
        }
        // Plain arrow: a tip, two wing points and a notch 2.5 px below the centre form a concave
        // chevron.
        Godot.Vector2[] arrow = {
            Girar(new Godot.Vector2(0, -8)), Girar(new Godot.Vector2(6, 6)),
            Girar(new Godot.Vector2(0, 2.5f)), Girar(new Godot.Vector2(-6, 6)),
        };
        DrawColoredPolygon(arrow, UiTheme.OrangeLight);
        DrawPolyline(new[] { arrow[0], arrow[1], arrow[2], arrow[3], arrow[0] }, new Godot.Color(0, 0, 0, 0.9f), 1.3f, true);

        // Cell to screen: +0.5 centres the point in its cell and Y is negated. Example, scale
        // 0.82, centre (100,75): cell (150,125) maps to (211.4, 82.6).
        Godot.Vector2 ParaTela(Godot.Vector2 cel) =>
            CentroMapa + new Godot.Vector2((cel.X + 0.5f - centro.X) * escX, -(cel.Y + 0.5f - centro.Y) * escY);

        // Screen to texture UV, the inverse of ParaTela without the half-cell shift. It is
        // normalised by the map size and V is flipped.
        Godot.Vector2 Uv(float x, float y) =>
            new Godot.Vector2(((x - CentroMapa.X) / escX + centro.X) / _gatW, 1f - (-(y - CentroMapa.Y) / escY + centro.Y) / _gatH);

        // Rotates an offset by ang around pos. Both are read at call time, so they must be set
        // before Girar is used.
        Godot.Vector2 Girar(Godot.Vector2 v) => pos + v.Rotated(ang);
    }

    // Retrato redondo: fundo, cabeça e anel colorido.
    private void DesenharCabeca(Godot.Vector2 p, Godot.Texture2D head, Godot.Color anel, float raio)
    {
        DrawCircle(p, raio, new Godot.Color(0.08f, 0.08f, 0.1f, 0.85f));    // fundo
        Godot.Vector2 dest = new Godot.Vector2(raio * 2, raio * 2) * 1.05f;  // bate a borda
        DrawTextureRect(head, new Godot.Rect2(p - dest / 2f, dest), false);
        DrawArc(p, raio, 0, Mathf.Pi * 2f, 20, new Godot.Color(0, 0, 0, 0.9f), 2.2f, true);
        DrawArc(p, raio, 0, Mathf.Pi * 2f, 20, anel, 1.4f, true);
    }

    /// Balão de NPC sobre o mapa: caixinha branca com rabicho e reticências.
    private void DrawNpcBubble(Godot.Vector2 p)
    {
        // A 9x6.5 box above the point, with a tail reaching down to it and three dots inside.
        Godot.Rect2 r = new Godot.Rect2(p.X - 4.5f, p.Y - 7f, 9f, 6.5f);
        DrawStyleBox(UiTheme.Flat(new Godot.Color(0.97f, 0.97f, 1f), new Godot.Color(0f, 0f, 0f, 0.75f), 1, 2, false), r);
        DrawColoredPolygon(new[] { new Godot.Vector2(p.X - 1.5f, p.Y - 0.8f), new Godot.Vector2(p.X + 1.8f, p.Y - 0.8f), new Godot.Vector2(p.X - 1.5f, p.Y + 1.8f) }, new Godot.Color(0.97f, 0.97f, 1f));
        for (int i = -1; i <= 1; i++)
        {
            DrawCircle(new Godot.Vector2(p.X + i * 2.2f, p.Y - 3.8f), 0.6f, new Godot.Color(0.35f, 0.35f, 0.4f));
        }
    }

    /// Botão redondo com sombra, brilho e anel (destacado no hover); o ícone é desenhado no centro.
    private void DesenharBotaoAo(Botao b, Action<Godot.Vector2> icone, Godot.Color? fundo = null)
    {
        // Shadow 2 px down, a body of radius 14, and a faint top highlight. On hover the fill is
        // warmer and the ring is brighter and thicker. fundo overrides the fill. The icon callback
        // runs last, at the centre, so it lands on top.
        Godot.Vector2 m = BtnPos(b);
        bool hover = _hover == b;
        DrawCircle(m + new Godot.Vector2(0, 2), 15f, new Godot.Color(0, 0, 0, 0.35f));
        float r = 14f;
        DrawCircle(m, r, fundo ?? (hover ? new Godot.Color(0.22f, 0.13f, 0.08f) : new Godot.Color(0.12f, 0.12f, 0.13f)));
        DrawCircle(m + new Godot.Vector2(0, -r * 0.35f), r * 0.6f, new Godot.Color(1f, 1f, 1f, 0.05f));
        DrawArc(m, 14f, 0, Mathf.Pi * 2f, 32, hover ? UiTheme.OrangeLight : UiTheme.Orange, hover ? 2.2f : 1.6f, true);
        icone(m);
    }

    // Título: faixa vermelha com borda laranja e o nome do mapa centrado.
    private void DrawTitle()
    {
        Godot.Rect2 r = TitlePill;
        // Built once; the border width and corner radius are set again on each call.
        _titleBox ??= new Godot.StyleBoxFlat
        {
            BgColor = UiTheme.RedDark,
            BorderColor = UiTheme.Orange,
            ShadowColor = new Godot.Color(0, 0, 0, 0.45f),
            ShadowSize = 4,
            AntiAliasing = true,
        };
        Godot.StyleBoxFlat box = _titleBox;
        box.SetBorderWidthAll(2);
        box.SetCornerRadiusAll(12);
        DrawStyleBox(box, r);
        DrawLine(r.Position + new Godot.Vector2(12, 4), new Godot.Vector2(r.End.X - 12, r.Position.Y + 4), new Godot.Color(1f, 1f, 1f, 0.12f), 2f);
        HudStyle.Text(this, HudStyle.Bold, new Godot.Vector2(r.Position.X, r.Position.Y + 17), _title, 13, UiTheme.TituloLetra, 0, Godot.HorizontalAlignment.Center, r.Size.X);
    }

    // Faixa escura arredondada sob os textos do minimapa; a borda acende no hover.
    private void Pill(Godot.Rect2 r, bool hover)
    {
        // The corner radius is half the height, so the ends are fully rounded. A new style box is
        // made on each call.
        Godot.StyleBoxFlat box = UiTheme.Flat(new Godot.Color(0.08f, 0.08f, 0.1f, 0.82f), hover ? UiTheme.OrangeLight : new Godot.Color(UiTheme.Orange, 0.6f), 1, (int)(r.Size.Y / 2));
        box.AntiAliasing = true;
        DrawStyleBox(box, r);
    }

    // Clima: faixa com o nome do clima e o botão com o ícone.
    private void DrawWeather()
    {
        Godot.Rect2 r = WeatherPill;
        Pill(r, _hover == Botao.Clima);
        // The label width leaves room for the weather button, which covers the right end of the
        // pill.
        HudStyle.Text(this, HudStyle.Bold, new Godot.Vector2(r.Position.X + 8, r.Position.Y + 15), EvneVik.World.WeatherSystem.Label(_weather), 11, UiTheme.TextOnDark, 2, Godot.HorizontalAlignment.Left, r.Size.X - 14 - 12);
        DesenharBotaoAo(Botao.Clima, DrawWeatherIcon);
    }

    /// Ícone do clima: sol, nuvem com chuva/raio, neve, neblina ou folha.
    private void DrawWeatherIcon(Godot.Vector2 c)
    {
        // Clear and Sakura share the sun. Its rays turn at one radian per 4000 ms, about one turn
        // every 25 s. Sakura adds a pink dot.
        Godot.Color sol = new Godot.Color(1f, 0.8f, 0.2f);
        Godot.Color claro = new Godot.Color(0.92f, 0.93f, 0.96f);
        switch (_weather)
        {
            case EvneVik.World.WeatherKind.Clear:
            case EvneVik.World.WeatherKind.Sakura:
                for (int i = 0; i < 8; i++)
                {
                    Godot.Vector2 d = Godot.Vector2.FromAngle(i * Mathf.Pi / 4f + Godot.Time.GetTicksMsec() / 4000f);
                    DrawLine(c + d * 6.5f, c + d * 9f, sol, 1.6f, true);
                }
                DrawCircle(c, 5f, sol);
                if (_weather == EvneVik.World.WeatherKind.Sakura) { DrawCircle(c + new Godot.Vector2(5, 5), 2.4f, new Godot.Color(1f, 0.6f, 0.75f)); }
                break;
            case EvneVik.World.WeatherKind.Rain:
            case EvneVik.World.WeatherKind.Storm:
                DrawCloud(c + new Godot.Vector2(0, -3), new Godot.Color(0.7f, 0.72f, 0.78f));
                for (int i = -1; i <= 1; i++) { DrawLine(c + new Godot.Vector2(i * 3.5f + 1, 4), c + new Godot.Vector2(i * 3.5f - 1, 8), new Godot.Color(0.45f, 0.7f, 1f), 1.5f, true); }
                if (_weather == EvneVik.World.WeatherKind.Storm) { DrawPolyline(new[] { c + new Godot.Vector2(1, 2), c + new Godot.Vector2(-2, 6), c + new Godot.Vector2(1, 6), c + new Godot.Vector2(-1, 10) }, sol, 1.5f, true); }
                break;
            case EvneVik.World.WeatherKind.Snow:
            case EvneVik.World.WeatherKind.Blizzard:
                DrawCloud(c + new Godot.Vector2(0, -3), claro);                  // nuvem em cima
                for (int i = -1; i <= 1; i++)                                    // flocos embaixo
                {
                    // (i & 1) lifts the side flakes: i = -1 and 1 give y = 7, while i = 0 gives 6.
                    DrawCircle(c + new Godot.Vector2(i * 4, 6 + (i & 1)), 1.4f, Godot.Colors.White);
                }
                break;
            case EvneVik.World.WeatherKind.Fog:
                for (int i = -1; i <= 1; i++) { DrawLine(c + new Godot.Vector2(-7 + i, i * 4), c + new Godot.Vector2(7 + i, i * 4), claro, 2f, true); }   // 3 faixas
                break;
            case EvneVik.World.WeatherKind.Leaves:
                DrawCircle(c, 5f, new Godot.Color(0.9f, 0.5f, 0.15f));
                DrawLine(c + new Godot.Vector2(-4, 4), c + new Godot.Vector2(4, -4), new Godot.Color(0.45f, 0.25f, 0.08f), 1.3f, true);
                break;
            // The default branch covers Cloudy and any other weather not listed.
            default:                                                           // nublado: sol + nuvem
                DrawCircle(c + new Godot.Vector2(-3, -3), 4f, sol);
                DrawCloud(c + new Godot.Vector2(1, 1), claro);
                break;
        }

        void DrawCloud(Godot.Vector2 p, Godot.Color cor)
        {
            DrawCircle(p + new Godot.Vector2(-3.5f, 1f), 3.6f, cor);
            DrawCircle(p + new Godot.Vector2(1f, -1.5f), 4.6f, cor);
            DrawCircle(p + new Godot.Vector2(4.5f, 1.2f), 3.2f, cor);
            DrawRect(new Godot.Rect2(p.X - 3.5f, p.Y + 0.5f, 8f, 4.1f), cor, true);
        }
    }

    /// Ícone do radar: verde aceso com ponteiro girando quando os NPCs estão visíveis.
    private void DrawRadarIcon(Godot.Vector2 center)
    {
        // Bright green with a sweep turning one radian per 600 ms while NPCs are shown; dim and
        // still otherwise.
        Godot.Color fg = ShowNpcs ? new Godot.Color(0.45f, 0.95f, 0.45f) : new Godot.Color(0.45f, 0.5f, 0.45f);
        DrawCircle(center, 9f, new Godot.Color(0.08f, 0.28f, 0.1f));
        DrawArc(center, 8f, 0, Mathf.Pi * 2f, 24, fg, 1.2f, true);
        DrawArc(center, 4.5f, 0, Mathf.Pi * 2f, 20, new Godot.Color(fg, 0.7f), 1f, true);
        if (ShowNpcs) { float a = Godot.Time.GetTicksMsec() / 600f; DrawLine(center, center + Godot.Vector2.FromAngle(a) * 8f, fg, 1.6f, true); DrawCircle(center + Godot.Vector2.FromAngle(a - 0.9f) * 5f, 1.3f, fg); }
    }

    private void DrawGlobeIcon(Godot.Vector2 center)
    {
        // Blue disc with three green blobs for land.
        Godot.Color ocean = new Godot.Color(0.25f, 0.55f, 0.95f), land = new Godot.Color(0.45f, 0.85f, 0.40f);
        DrawCircle(center, 8.5f, ocean);
        DrawCircle(center + new Godot.Vector2(-2.5f, -2), 3.2f, land);
        DrawCircle(center + new Godot.Vector2(3, 3), 2.6f, land);
        DrawCircle(center + new Godot.Vector2(-3.5f, 3.5f), 1.6f, land);
        DrawArc(center, 8.5f, 0, Mathf.Pi * 2f, 24, new Godot.Color(0.8f, 0.9f, 1f, 0.8f), 1f, true);
        // A short arc from 200° to 250° adds a highlight at the upper left.
        DrawArc(center + new Godot.Vector2(0, 0), 8.5f, Mathf.DegToRad(200), Mathf.DegToRad(250), 8, new Godot.Color(1f, 1f, 1f, 0.6f), 1.5f, true);
    }

    /// Temperatura: faixa com os graus e botão com termômetro (azul frio, laranja morno, vermelho quente).
    private void DrawTemp()
    {
        Godot.Rect2 r = TempPill;
        Pill(r, _hover == Botao.Temperatura);
        // Computed once so the text and the thermometer show the same value, since Temperature
        // changes over time.
        int t = Temperature();
        HudStyle.Text(this, HudStyle.Bold, new Godot.Vector2(r.Position.X + 14 + 2, r.Position.Y + 14), $"{t}°", 11, UiTheme.TextOnDark, 2, Godot.HorizontalAlignment.Left, r.Size.X - 14 - 4);
        DesenharBotaoAo(Botao.Temperatura, p =>
        {
            Godot.Color vidro = new Godot.Color(0.9f, 0.92f, 0.95f);
            // The fill level maps -10..35 degrees onto 0..1, with a minimum of 0.1. Example: 25
            // degrees gives 35/45 ≈ 0.78.
            float nivel = Mathf.Clamp((t + 10) / 45f, 0.1f, 1f);
            // Red from 22 degrees, orange from 10, blue below.
            Godot.Color cor = t >= 22 ? new Godot.Color(0.95f, 0.3f, 0.2f) : t >= 10 ? new Godot.Color(0.95f, 0.65f, 0.2f) : new Godot.Color(0.35f, 0.65f, 1f);
            DrawRect(new Godot.Rect2(p.X - 1.8f, p.Y - 8f, 3.6f, 11f), vidro, true);
            DrawCircle(p + new Godot.Vector2(0, 5), 3.6f, vidro);
            DrawCircle(p + new Godot.Vector2(0, 5), 2.5f, cor);
            // The column rises from the top of the bulb (p.Y + 3) by up to 10 px.
            DrawRect(new Godot.Rect2(p.X - 0.9f, p.Y + 3f - 10f * nivel, 1.8f, 10f * nivel), cor, true);
        });
    }

    /// Hora + período do dia numa faixa sob o mapa.
    private void DrawHora()
    {
        // The sun or moon sits at the left of the pill; the text is centred in the rest.
        Godot.Rect2 r = HoraPill;
        Pill(r, _hover == Botao.Hora);
        DesenharSolOuLua(new Godot.Vector2(r.Position.X + 16, r.Position.Y + 11));
        HudStyle.Text(this, HudStyle.Bold, new Godot.Vector2(r.Position.X + 28, r.Position.Y + 15.5f), HoraTexto, 12, UiTheme.TextOnDark, 2, Godot.HorizontalAlignment.Center, r.Size.X - 34);
    }

    /// Lua crescente à noite; de dia, sol com raios girando (laranja até 0.62 do dia, depois amarelo).
    private void DesenharSolOuLua(Godot.Vector2 c)
    {
        // A day fraction below 0.28 is night. The crescent is a pale disc partly covered by a dark
        // one.
        float h = CicloDia.Hora, i = CicloDia.Dia;
        if (i < 0.28f)              // noite
        {
            Godot.Color moon = new Godot.Color(0.86f, 0.88f, 0.96f);
            DrawCircle(c, 7.5f, moon);
            DrawCircle(c + new Godot.Vector2(3.4f, -2.2f), 6.2f, new Godot.Color(0.07f, 0.07f, 0.08f));
            DrawCircle(c + new Godot.Vector2(-4.5f, 4.5f), 1.1f, new Godot.Color(1f, 1f, 1f, 0.7f));
        }
        else
        {
            // The sun is orange below a day fraction of 0.62 and yellow from there on.
            Godot.Color sun = i < 0.62f ? new Godot.Color(1f, 0.6f, 0.25f) : new Godot.Color(1f, 0.85f, 0.3f);
            for (int j = 0; j < 8; j++)
            {
                // The rays shift 4° per unit of Hora and wrap every 45°. Example: Hora 13.5 gives
                // 54 % 45 = 9°.
                Godot.Vector2 d = Godot.Vector2.FromAngle(Mathf.DegToRad(j * 45 + h * 4f % 45f));
                DrawLine(c + d * 6.5f, c + d * 9.5f, new Godot.Color(sun, 0.85f), 1.6f, true);
            }
            DrawCircle(c, 5.4f, sun);
            DrawCircle(c + new Godot.Vector2(-1.4f, -1.4f), 2.2f, new Godot.Color(1f, 1f, 1f, 0.35f));
        }
    }

    /// Camada-filha que delega o próprio desenho.
    private sealed partial class Camada : Godot.Control
    {
        /// <summary>
        /// Draw callback. It receives the layer itself, so the drawing calls target the child and
        /// not the minimap.
        /// </summary>
        public Action<Godot.Control>? _cb;

        public override void _Draw()
        {
            // A layer with no callback draws nothing.
            _cb?.Invoke(this);
        }
    }

    private enum Botao
    {
        /// <summary>
        /// Nenhum is 0, the default, so _hover starts with no button.
        /// </summary>
        Nenhum = 0,
        Clima = 1,
        Npcs = 2,
        MapaMundi = 3,
        Info = 4,
        Aproximar = 5,
        Afastar = 6,
        Temperatura = 7,
        Hora = 8,
        Titulo = 9,
    }
}
