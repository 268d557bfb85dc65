/*
 * Opens a Godot window where the player picks new colors for outfit parts, hair and skin, shows a
 * live preview built from indexed sprite frames and retinted palettes, and sends the confirmed
 * choice as a text command through CoresLivres.Enviar. Abrir copies the character's visual tuple
 * into a new window, Preparar loads sprites, acts, palettes and color templates, Montar builds the
 * child controls, and Atualizar refreshes the buttons and queues redraws. Edits only change
 * _previa, while _salva keeps the choice read at open; Mudancas compares the two to enable
 * Confirmar, and the CoresLivres.Resposta callback either closes the window or shows the error.
 * The Area panels repaint every frame and register their click targets while painting. Stage
 * background, pose, recent colors and four saved sets are kept in a local ConfigFile.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using EvneVik.Core;
using EvneVik.Data;
using EvneVik.Effects;
using EvneVik.Formats;
using EvneVik.Game;
using EvneVik.Resources;

namespace EvneVik.UI;

// ESTILISTA DE CORES.
//
// Janela em que voce escolhe cores novas para as partes da roupa, o cabelo e
// a pele do boneco, ve a previa e confirma. Cada confirmacao gasta UMA Paleta
// de Cores, do tamanho que for a mudanca. Ate quatro conjuntos ficam
// guardados neste computador.

public partial class CoresWindow : ThemedWindow
{
    /// <summary>
    /// The one open window. Abrir closes any earlier instance before storing a new one, and Close
    /// clears this field only when it still points at the closing window.
    /// </summary>
    static CoresWindow _aberta;

    const float JanelaW = 1080f;
    const float JanelaH = 660f;
    const float Margem = 14f;
    const float PalcoW = 420f;
    const float Rodape = 56f;
    const float ControlesH = 34f;
    const float ConjH = 112f;
    const int Slots = 4;
    /// <summary>
    /// Inventory item id whose count appears in the window title. Nothing here checks that count
    /// before confirming.
    /// </summary>
    const int COR_LIVRE_ID = 39293;
    /// <summary>
    /// Godot user-data ConfigFile. It holds a "geral" section for stage and pose, plus one section
    /// per account and character (see Secao) for recent colors and the slots c0..c3.
    /// </summary>
    const string Arquivo = "user://cores_conjuntos.cfg";
    /// <summary>
    /// ImgW x ImgH is the size of the preview image built by Boneco. PeY is the y inside it where
    /// frame centres sit. The literals 60 and 112 in PintarPalco equal ImgW/2 and PeY, so changing
    /// these constants means changing those literals too.
    /// </summary>
    const int ImgW = 120;
    const int ImgH = 130;
    const int PeY = 112;
    /// <summary>
    /// Y offset inside the side panel where the color chooser box starts. The wheel row in Montar
    /// is placed from it (topo + AreaCores + 58).
    /// </summary>
    const float AreaCores = 220f;
    /// <summary>
    /// 2π. Dividing an atan2 angle by it, adding 1 and taking % 1 turns any angle into a hue in
    /// 0..1.
    /// </summary>
    const float Volta = 6.2831855f;

    int _job;
    int _sex;
    int _hair;
    int _hairColor;
    int _clothes;
    /// <summary>
    /// Costume id from the static Roupa provider. A nonzero value makes Preparar try the costume
    /// sprite and palette first.
    /// </summary>
    int _roupa;
    /// <summary>
    /// Static provider of the current costume id. When it is null the window uses 0, meaning the
    /// plain body sprite.
    /// </summary>
    public static Func<int> Roupa;

    CoresLivres.Molde _molde;
    CoresLivres.Molde _moldeCabeca;
    /// <summary>
    /// Base palettes, 4 bytes per entry (see CorDa). Paletas clones them and never writes to them.
    /// </summary>
    byte[] _palCorpo;
    byte[] _palCabeca;
    Spr _sprCorpo;
    Spr _sprCabeca;
    Act _actCorpo;
    Act _actCabeca;
    /// <summary>
    /// Palette index sets used for hit tests and highlights. The head sets are empty when there is
    /// no head template.
    /// </summary>
    HashSet<int> _idxCabelo;
    HashSet<int> _idxPeleCabeca;
    HashSet<int> _idxPeleCorpo;
    /// <summary>
    /// Display name and representative color for each outfit part key. Preparar fills it, and
    /// Juntas, the cards and CorOriginal read it. It holds an entry for every key in _molde.Partes.
    /// </summary>
    readonly Dictionary<int, (string Nome, Color Cor)> _nomes = new();
    /// <summary>
    /// _salva stays as parsed in Abrir. _previa is the working copy that every edit changes.
    /// Mudancas, the compare view and the Confirmar label all depend on keeping the two apart.
    /// </summary>
    CoresLivres.Escolha _salva = new CoresLivres.Escolha();
    CoresLivres.Escolha _previa = new CoresLivres.Escolha();

    Modo _modo;
    Seletor _seletor;
    /// <summary>
    /// Selected outfit part key. It is -1 only until Preparar selects the first part.
    /// </summary>
    int _parte = -1;
    /// <summary>
    /// Facing 0..7. It is added to pose*8 to pick an act action.
    /// </summary>
    int _dir;
    /// <summary>
    /// 0 = standing (always frame 0), 1 = walking (animated from the walk block at actions 8..15).
    /// </summary>
    int _pose = 1;
    int _fundo = 1;
    /// <summary>
    /// When true, the outfit parts whose names share a base (see Base) are painted, reverted and
    /// highlighted together.
    /// </summary>
    bool _ligar = true;
    /// <summary>
    /// True from Confirmar until the Resposta callback runs. While it is true, Confirmar is
    /// disabled and ignores calls.
    /// </summary>
    bool _esperando;
    bool _comparar;
    /// <summary>
    /// Set while code writes the slider values, so their ValueChanged handlers do not call Aplicar
    /// again.
    /// </summary>
    bool _sincronizando;
    string _erro;
    /// <summary>
    /// Seconds since the window opened. It drives the animation, the highlight blink and the 0.5 s
    /// grouping of quick Aplicar calls.
    /// </summary>
    double _t;
    /// <summary>
    /// The selected part blinks until _t reaches this value. Aplicar sets it to 0 to stop the
    /// blink.
    /// </summary>
    double _pulsoAte;
    /// <summary>
    /// Starts at -10 so that the first Aplicar is never treated as a quick follow-up within 0.5 s.
    /// </summary>
    double _ultimoAplicar = -10d;
    /// <summary>
    /// Wheel hue in 0..1. Saturation and lightness live in the sliders.
    /// </summary>
    float _rodaH = 0.6f;
    /// <summary>
    /// Undo stack of _previa copies, oldest first, capped at 50 by Marcar.
    /// </summary>
    readonly List<CoresLivres.Escolha> _historico = new();
    /// <summary>
    /// Up to 10 recent colors, newest first. Each hex value appears at most once.
    /// </summary>
    readonly List<Color> _recentes = new();
    (Modo, int)? _sobrePalco;
    (Modo, int)? _sobreLado;
    /// <summary>
    /// Keeps the selection highlighted all the time instead of blinking.
    /// </summary>
    bool _destaqueFixo;
    /// <summary>
    /// Rendered previews, keyed by pose, direction, frame, choice text and highlight. Cleared in
    /// one go when it grows past 300 entries, and also when linking is toggled.
    /// </summary>
    readonly Dictionary<string, ImageTexture> _texCache = new();
    /// <summary>
    /// Retinted palette pairs keyed by choice text. Cleared in one go when it grows past 40
    /// entries.
    /// </summary>
    readonly Dictionary<string, (byte[] Corpo, byte[] Cabeca)> _palCache = new();

    Area _palco;
    Area _controles;
    Area _conj;
    Area _lado;
    Roda _roda;
    HSlider _brilho;
    HSlider _intens;
    LineEdit _hex;
    Label _info;
    Label _rotBrilho;
    Label _rotIntens;
    Button _confirmar;
    Button _btnDesfazer;

    /// <summary>
    /// Static switches read once by Abrir: an initial turn, a color to paint, a pinned highlight
    /// and an immediate confirm.
    /// </summary>
    public static int TesteDir;
    public static bool TesteDestaque;
    public static string TestePintar;
    public static bool TesteSalvar;

    /// <summary>
    /// 104 swatches built once (see MontarAmostras).
    /// </summary>
    static readonly Color[] Amostras = MontarAmostras();
    static readonly Color[] Peles = MontarPele();
    /// <summary>
    /// A fixed palette that Grupos always appends as the last group.
    /// </summary>
    static readonly Color[] CoresServidor =
    {
        new Color("7a3fd1"), new Color("f2c46b"), new Color("3d66c2"),
        new Color("b0122e"), new Color("1f8a70"), new Color("e6e1d6"),
    };
    static readonly Color Dourado = new Color("f2c14e");
    static readonly Color FundoEscuro = new Color(0.04f, 0.06f, 0.12f, 0.8f);

    /// <summary>
    /// Builds and shows the window. Parts of the visual tuple map to job, sex, hair, hair color and
    /// clothes color. The cores argument is choice text parsed by Escolha.Ler. The method returns
    /// quietly when there is no HudRoot control or no visual.
    /// </summary>
    public static void Abrir(Node perto, string cores)
    {
        // Keeps only one window open at a time.
        if (_aberta != null && GodotObject.IsInstanceValid(_aberta)) _aberta.Close();

        var raiz = perto.GetTree().Root.FindChild("HudRoot", true, false) as Control;
        var self = EstilistaWindow.Visual?.Invoke();
        if (raiz == null || !self.HasValue) return;
        var meu = self.Value;

        int paletas = Inventory.CountOf(COR_LIVRE_ID);
        var janela = new CoresWindow { V3 = true };
        _aberta = janela;
        // The title shows the palette count only when it is above zero.
        janela.Title = paletas > 0 ? Lang.F("Estilista de Cores - voce tem {0} Paleta(s) de Cores", paletas) : Lang.T("Estilista de Cores");
        janela._job = meu.Item1;
        janela._sex = meu.Item2;
        janela._hair = meu.Item3;
        janela._hairColor = meu.Item4;
        janela._clothes = meu.Item5;
        janela._roupa = Roupa?.Invoke() ?? 0;
        janela._salva = CoresLivres.Escolha.Ler(cores);
        // The preview starts as a copy of the loaded choice, so Mudancas is 0 and Confirmar starts
        // disabled.
        janela._previa = janela._salva.Copia();

        raiz.AddChild(janela);
        // When Preparar fails (no sprite, act, template or parts), the window is freed with a
        // toast before it opens.
        if (!janela.Preparar())
        {
            Hud.Instance?.Toast(Lang.T("Esta classe nao tem cores para pintar."), new Color(1f, 0.8f, 0.4f, 1f), "!");
            janela.QueueFree();
            return;
        }
        // Prefs are read before Montar so that the first Atualizar and paint use the stored stage,
        // pose and recent colors.
        janela.LerDoComputador();
        janela.Montar();
        janela.Open();
        var view = UiTheme.ViewSize(janela);
        // Centres the window in the view, clamped so that it never starts above or left of the
        // origin.
        janela.Position = ((view - janela.Size) / 2f).Max(Vector2.Zero);

        if (TesteDir != 0) janela.Girar(TesteDir);
        if (!string.IsNullOrEmpty(TestePintar))
        {
            // Picks the first part whose linked group has more than one member, so that the
            // painted color shows on several parts. Nothing is painted if no group qualifies.
            var reg = janela._molde.Partes.FirstOrDefault(p => janela.Juntas(p.Chave).Count > 1);
            if (reg != null)
            {
                janela._parte = reg.Chave;
                janela.Aplicar(new Color("#" + TestePintar.TrimStart('#')));
            }
        }
        if (TesteDestaque) janela._destaqueFixo = true;
        // The --corescomparar argument, read from both the user and engine argument lists, starts
        // the window in before/after mode.
        if (Godot.OS.GetCmdlineUserArgs().Concat(Godot.OS.GetCmdlineArgs()).Contains("--corescomparar")) janela._comparar = true;
        // The flag is reset before Confirmar runs, so the confirm happens only once.
        if (TesteSalvar) { TesteSalvar = false; janela.Confirmar(); }
    }

    /// <summary>
    /// Saves prefs before the base Close. It also drops the Resposta callback set in Montar, so
    /// later replies stop reaching this window.
    /// </summary>
    public override void Close()
    {
        GuardarNoComputador();
        base.Close();
        if (_aberta == this) _aberta = null;
        CoresLivres.Resposta = null;
        QueueFree();
    }

    // ..............................................................
    //  SPRITES E PALETAS.
    // ..............................................................

    bool Preparar()
    {
        // The costume path is tried only for a nonzero _roupa. When it resolves to null, the plain
        // body path is used and the body template is asked for with costume 0.
        string roupa = _roupa != 0 ? SpritePaths.RoupaPath(_job, _sex, _roupa) : null;
        string corpo = roupa ?? SpritePaths.BodyPath(_job, _sex);
        string cabeca = SpritePaths.HeadPath(_hair, _sex, _job);
        if (corpo == null || cabeca == null) return false;

        _sprCorpo = ResourceCache.GetSpr(SpritePaths.SprDaPeca(corpo));
        _sprCabeca = ResourceCache.GetSpr(SpritePaths.SprDaPeca(cabeca));
        _actCorpo = ResourceCache.GetAct(corpo + ".act");
        _actCabeca = ResourceCache.GetAct(cabeca + ".act");
        // All four resources must load. Otherwise Abrir shows the "no colors" toast.
        if (_sprCorpo == null || _sprCabeca == null || _actCorpo == null || _actCabeca == null) return false;

        _molde = CoresLivres.MoldeCorpo(_job, _sex, roupa != null ? _roupa : 0);
        _moldeCabeca = CoresLivres.MoldeCabeca(_hair, _sex, _job);
        if (_molde == null || _molde.Partes.Length == 0) return false;

        // A clothes-color or hair-color palette file is preferred. When it is missing, the
        // sprite's embedded palette is used.
        _palCorpo = ResourceCache.GetPalette(roupa != null
            ? SpritePaths.RoupaPalette(_job, _sex, _roupa, _clothes)
            : SpritePaths.BodyPalette(_job, _clothes, _sex)) ?? _sprCorpo.Palette;
        _palCabeca = ResourceCache.GetPalette(SpritePaths.HairPalette(_hair, _hairColor, _sex, _job)) ?? _sprCabeca.Palette;

        // The hair template can be null. Empty sets then make every head pixel miss in ParteEm and
        // stay dark in highlights.
        _idxCabelo = new HashSet<int>(_moldeCabeca?.Tingiveis ?? Array.Empty<int>());
        _idxPeleCabeca = new HashSet<int>(_moldeCabeca?.Pele ?? Array.Empty<int>());
        _idxPeleCorpo = new HashSet<int>(_molde.Pele);

        // Names each part after its most vivid index, the one with the highest S*V. Repeated names
        // get a counter: two parts named "Azul" become "Azul" and "Azul 2", and Base later strips
        // the counter so Juntas can link them.
        var vistos = new Dictionary<string, int>();
        foreach (var r in _molde.Partes)
        {
            int i = r.Idx.OrderByDescending(j => CorDa(_palCorpo, j).S * CorDa(_palCorpo, j).V).First();
            Color c = CorDa(_palCorpo, i);
            string nome = CoresLivres.NomeDaCor(c);
            vistos[nome] = vistos.TryGetValue(nome, out int n) ? n + 1 : 1;
            _nomes[r.Chave] = (vistos[nome] == 1 ? nome : $"{nome} {vistos[nome]}", c);
        }

        // The standing pose facing 0 must have a body frame, or the window would have nothing to
        // draw.
        var (corpoCamada, _) = Camadas(0, 0, 0);
        if (!corpoCamada.HasValue) return false;
        _parte = _molde.Partes[0].Chave;
        return true;
    }

    /// <summary>
    /// Reads palette entry i as 4 bytes starting at i*4. It uses the first three as R, G and B,
    /// ignores the fourth and forces alpha to 1. For example, i = 3 reads bytes 12..14.
    /// </summary>
    static Color CorDa(byte[] pal, int i)
    {
        return new Color(pal[i * 4] / 255f, pal[i * 4 + 1] / 255f, pal[i * 4 + 2] / 255f, 1f);
    }

    /// <summary>
    /// Finds the drawable image for an action and frame. The action falls back from acao to acao %
    /// 8 to 0 when the act has fewer actions; with 8 actions, acao 12 becomes 4. The frame index
    /// wraps. It uses the first layer with SprType 0 whose index is in range, and returns default
    /// (null Img) when nothing is usable.
    /// </summary>
    static (Spr.Frame Img, Vector2I Pos, bool Esp, Vector2I? Ancora) Quadro(Act act, Spr spr, int acao, int quadro)
    {
        if (act.Actions.Count == 0) return default;
        int a = acao < act.Actions.Count ? acao : acao % 8 < act.Actions.Count ? acao % 8 : 0;
        var quadros = act.Actions[a].Frames;
        if (quadros.Length == 0) return default;
        var f = quadros[quadro % quadros.Length];
        var camada = f.Layers.FirstOrDefault(l => l.SprIndex >= 0 && l.SprType == 0 && l.SprIndex < spr.IndexedFrames.Count);
        if (camada == null) return default;
        // Only the first attach point is used, as the anchor for aligning head and body.
        Vector2I? ancora = f.AttachPoints.Length == 0 ? null : f.AttachPoints[0];
        return (spr.IndexedFrames[camada.SprIndex], new Vector2I(camada.X, camada.Y), camada.Mirror, ancora);
    }

    (Camada? Corpo, Camada? Cabeca) Camadas(int pose, int dir, int quadro)
    {
        // Pose 0 always uses frame 0, so the standing preview does not animate even though
        // QuadroAgora keeps counting.
        int acao = pose * 8 + dir;
        var corpo = Quadro(_actCorpo, _sprCorpo, acao, pose == 0 ? 0 : quadro);
        var cabeca = Quadro(_actCabeca, _sprCabeca, acao, pose == 0 ? 0 : quadro);
        // Without a body frame, neither layer is returned, which stops both painting and hit
        // testing.
        if (corpo.Img == null) return (null, null);

        Vector2I posCabeca = cabeca.Pos;
        // Moves the head so that its anchor lands on the body's anchor. With body anchor (0,-20)
        // and head anchor (0,-5), the head moves by (0,-15).
        if (corpo.Ancora is Vector2I a && cabeca.Ancora is Vector2I b) posCabeca += a - b;

        Camada? camadaCabeca = null;
        if (cabeca.Img != null) camadaCabeca = Em(cabeca, posCabeca);
        return (Em(corpo, corpo.Pos), camadaCabeca);

        // Turns a layer offset into the top-left corner inside the ImgW x ImgH image, with the
        // frame centred at (ImgW/2 + X, PeY + Y).
        static Camada Em((Spr.Frame Img, Vector2I Pos, bool Esp, Vector2I? Ancora) q, Vector2I pos)
        {
            return new Camada(q.Img, ImgW / 2 + pos.X - q.Img.Width / 2, PeY + pos.Y - q.Img.Height / 2, q.Esp);
        }
    }

    /// <summary>
    /// Counts the walk frames for a direction from the body act's action 8+dir. The result is 1
    /// when standing or when that action is missing, so the modulo in QuadroAgora never divides by
    /// zero.
    /// </summary>
    int NQuadros(int pose, int dir)
    {
        if (pose == 0) return 1;
        int acao = 8 + dir;
        if (acao >= _actCorpo.Actions.Count) return 1;
        return Math.Max(1, _actCorpo.Actions[acao].Frames.Length);
    }

    int QuadroAgora(int pose, int dir)
    {
        int n = NQuadros(pose, dir);
        // Each frame lasts the action's delay, but at least 60 ms, or 100 ms when there is no walk
        // action. With 8 frames of 100 ms and _t = 1.25 s, the frame is 12 % 8 = 4.
        float ms = pose == 0 || 8 + dir >= _actCorpo.Actions.Count ? 100f : Math.Max(60f, _actCorpo.Actions[8 + dir].DelayMs);
        return (int)(_t * 1000d / ms) % n;
    }

    (byte[] Corpo, byte[] Cabeca) Paletas(CoresLivres.Escolha e)
    {
        // Builds the body and head palettes for a choice. It clones the base palettes, retints
        // each overridden part's indices, the skin indices on both body and head, and the hair
        // indices on the head. Equal choice text reuses the cached pair.
        string chave = e.Texto();
        if (_palCache.TryGetValue(chave, out var pronto)) return pronto;

        byte[] corpo = (byte[])_palCorpo.Clone();
        byte[] cabeca = (byte[])_palCabeca.Clone();
        foreach (var r in _molde.Partes)
        {
            // Keys in the choice that are not parts of this template are never visited, so they
            // have no effect here.
            if (e.Roupa.TryGetValue(r.Chave, out Color c)) CoresLivres.Tingir(corpo, _palCorpo, r.Idx, c);
        }
        if (e.Pele is Color pele)
        {
            CoresLivres.Tingir(corpo, _palCorpo, _molde.Pele, pele);
            if (_moldeCabeca != null) CoresLivres.Tingir(cabeca, _palCabeca, _moldeCabeca.Pele, pele);
        }
        if (e.Cabelo is Color cabelo && _moldeCabeca != null)
            CoresLivres.Tingir(cabeca, _palCabeca, _moldeCabeca.Tingiveis, cabelo);

        // The cache is cleared before the new entry is stored, so the entry just built always
        // stays.
        if (_palCache.Count > 40) _palCache.Clear();
        return _palCache[chave] = (corpo, cabeca);
    }

    /// <summary>
    /// Renders one preview image. Each palette index is looked up in the choice's palettes; index 0
    /// is skipped as transparent. When a highlight is given, pixels outside the lit sets are
    /// dimmed. The cache key includes _ligar ("j") because Juntas, and so the lit set, depends on
    /// it.
    /// </summary>
    ImageTexture Boneco(int pose, int dir, int quadro, CoresLivres.Escolha e, (Modo, int)? destaque)
    {
        string marca = destaque is { } d ? d.Item1.ToString() + ":" + d.Item2.ToString() + (_ligar ? "j" : "") : "";
        string chave = $"{pose}.{dir}.{quadro}|{e.Texto()}|{marca}";
        if (_texCache.TryGetValue(chave, out var pronta)) return pronta;

        var (palCorpo, palCabeca) = Paletas(e);
        var (acesosCorpo, acesosCabeca) = Acesos(destaque);
        var img = Image.CreateEmpty(ImgW, ImgH, false, Image.Format.Rgba8);
        var (corpo, cabeca) = Camadas(pose, dir, quadro);
        Desenhar(corpo, palCorpo, acesosCorpo);
        Desenhar(cabeca, palCabeca, acesosCabeca);

        if (_texCache.Count > 300) _texCache.Clear();
        return _texCache[chave] = ImageTexture.CreateFromImage(img);

        void Desenhar(Camada? camada, byte[] pal, HashSet<int> acesos)
        {
            // The head layer is null when the head act has no usable frame; the body is then drawn
            // alone.
            if (camada is not Camada c) return;
            for (int y = 0; y < c.F.Height; y++)
            {
                for (int x = 0; x < c.F.Width; x++)
                {
                    int i = c.F.Indices[y * c.F.Width + x];
                    if (i == 0) continue;
                    // Mirrored layers read source columns right to left, so x = 0 lands at the far
                    // edge.
                    int px = c.X + (c.Esp ? c.F.Width - 1 - x : x);
                    int py = c.Y + y;
                    // Pixels falling outside the 120x130 image are dropped instead of wrapping.
                    if (px < 0 || py < 0 || px >= ImgW || py >= ImgH) continue;
                    Color cor = CorDa(pal, i);
                    // acesos is null only when there is no highlight, which the HasValue check
                    // rules out. Dimming keeps 38% of red and green and 42% of blue.
                    if (destaque.HasValue && !acesos.Contains(i))
                        cor = new Color(cor.R * 0.38f, cor.G * 0.38f, cor.B * 0.42f, 1f);
                    img.SetPixel(px, py, cor);
                }
            }
        }
    }

    (HashSet<int> Corpo, HashSet<int> Cabeca) Acesos((Modo, int)? d)
    {
        // Picks the palette indices that stay bright for a highlight. Hair lights only head hair
        // indices, skin lights the skin indices of both layers, and an outfit part lights the
        // union of its linked parts' indices on the body.
        if (d is not { } alvo) return (null, null);
        if (alvo.Item1 == Modo.Cabelo) return (new HashSet<int>(), _idxCabelo);
        if (alvo.Item1 == Modo.Pele) return (_idxPeleCorpo, _idxPeleCabeca);
        var juntas = Juntas(alvo.Item2);
        return (new HashSet<int>(_molde.Partes.Where(r => juntas.Contains(r.Chave)).SelectMany(r => r.Idx)), new HashSet<int>());
    }

    (Modo, int)? ParteEm(int pose, int dir, int quadro, int x, int y)
    {
        // Maps a pixel of the preview image (same frame as Boneco) to what should be painted
        // there. The head is tested first because it is drawn over the body. A head pixel that is
        // neither hair nor skin returns null and does not fall through to the body behind it.
        var (corpo, cabeca) = Camadas(pose, dir, quadro);
        int i = IndiceEm(cabeca);
        if (i != 0)
        {
            if (_idxCabelo.Contains(i)) return (Modo.Cabelo, -1);
            if (_idxPeleCabeca.Contains(i)) return (Modo.Pele, -1);
            return null;
        }
        int idx = IndiceEm(corpo);
        if (idx == 0) return null;
        // Skin is tested before the outfit parts, so an index in both counts as skin.
        if (_idxPeleCorpo.Contains(idx)) return (Modo.Pele, -1);
        var r = _molde.Partes.FirstOrDefault(p => p.Idx.Contains(idx));
        if (r == null) return null;
        return (Modo.Roupa, r.Chave);

        // Reverses the drawing transform, including the mirror, to get the palette index under (x,
        // y). It returns 0, meaning nothing, outside the layer.
        int IndiceEm(Camada? camada)
        {
            if (camada is not Camada c) return 0;
            int px = x - c.X;
            int py = y - c.Y;
            if (px < 0 || py < 0 || px >= c.F.Width || py >= c.F.Height) return 0;
            if (c.Esp) px = c.F.Width - 1 - px;
            return c.F.Indices[py * c.F.Width + px];
        }
    }

    /// <summary>
    /// Lists the part keys edited together with parte. With linking off, or for a key without a
    /// name, it is just [parte]. Otherwise every part whose Base name matches is listed, which
    /// includes parte itself.
    /// </summary>
    List<int> Juntas(int parte)
    {
        if (!_ligar || !_nomes.TryGetValue(parte, out var n)) return new List<int> { parte };
        string raiz = Base(n.Nome);
        return _molde.Partes.Where(r => Base(_nomes[r.Chave].Nome) == raiz).Select(r => r.Chave).ToList();
    }

    /// <summary>
    /// Strips a trailing " &lt;integer&gt;" that Preparar adds to repeated names: "Azul 2" becomes
    /// "Azul". Names without such a suffix, or whose only space is the first character, are
    /// returned unchanged.
    /// </summary>
    static string Base(string n)
    {
        int i = n.LastIndexOf(' ');
        if (i <= 0 || !int.TryParse(n.Substring(i + 1), out _)) return n;
        return n.Substring(0, i);
    }

    /// <summary>
    /// Returns an empty string for an outfit key that has no entry in _nomes.
    /// </summary>
    string NomeDe((Modo, int) alvo)
    {
        if (alvo.Item1 == Modo.Cabelo) return Lang.T("Cabelo");
        if (alvo.Item1 == Modo.Pele) return Lang.T("Pele");
        return _nomes.TryGetValue(alvo.Item2, out var n) ? Lang.T(n.Nome) : "";
    }

    // ..............................................................
    //  CONJUNTOS E PREFERENCIAS, NESTE COMPUTADOR.
    // ..............................................................

    static string Secao => $"{Session.AccountId}_{(Session.Current?.Name ?? "").Replace('/', '_')}";

    /// <summary>
    /// Reads saved slot i ("c0".."c3") for this account and character. Load errors are ignored and
    /// give "". PintarConjuntos calls this for every slot on each repaint.
    /// </summary>
    public string Conjunto(int i)
    {
        var cfg = new ConfigFile();
        cfg.Load(Arquivo);
        return (string)cfg.GetValue(Secao, "c" + i, "");
    }

    /// <summary>
    /// Leaves the field defaults when the file cannot load. The stored stage is clamped to 0..4 and
    /// the pose to 0..1. Each recent hex is parsed by wrapping it as "c=&lt;hex&gt;" for
    /// Escolha.Ler and taking its Cabelo; entries that do not parse are dropped.
    /// </summary>
    void LerDoComputador()
    {
        var cfg = new ConfigFile();
        if (cfg.Load(Arquivo) != Error.Ok) return;
        _fundo = Math.Clamp((int)cfg.GetValue("geral", "palco", 1), 0, 4);
        _pose = Math.Clamp((int)cfg.GetValue("geral", "pose", 1), 0, 1);
        foreach (string s in ((string)cfg.GetValue(Secao, "recentes", "")).Split(',', StringSplitOptions.RemoveEmptyEntries))
        {
            if (CoresLivres.Escolha.Ler("c=" + s).Cabelo is Color c) _recentes.Add(c);
        }
    }

    /// <summary>
    /// Loads first so that saved slots and other characters' sections are kept, then rewrites the
    /// stage, pose and recent colors.
    /// </summary>
    void GuardarNoComputador()
    {
        var cfg = new ConfigFile();
        cfg.Load(Arquivo);
        cfg.SetValue("geral", "palco", _fundo);
        cfg.SetValue("geral", "pose", _pose);
        cfg.SetValue(Secao, "recentes", string.Join(',', _recentes.Select(CoresLivres.Hex)));
        cfg.Save(Arquivo);
    }

    /// <summary>
    /// Saves the current preview, not the confirmed colors, into a slot. An all-original preview
    /// has empty text, so saving it erases the slot.
    /// </summary>
    void GuardarConjunto(int slot)
    {
        var cfg = new ConfigFile();
        cfg.Load(Arquivo);
        string s = _previa.Texto();
        if (s == "") cfg.EraseSectionKey(Secao, "c" + slot);
        else cfg.SetValue(Secao, "c" + slot, s);
        cfg.Save(Arquivo);
        Hud.Instance?.Toast(s == "" ? Lang.F("Conjunto {0} apagado.", slot + 1) : Lang.F("Conjunto {0} guardado.", slot + 1), new Color(0.6f, 0.85f, 1f, 1f), "!");
        _conj.QueueRedraw();
    }

    /// <summary>
    /// Empty slots do nothing. A filled slot pushes an undo step and replaces the preview; nothing
    /// is sent until Confirmar.
    /// </summary>
    void CarregarConjunto(int slot)
    {
        string s = Conjunto(slot);
        if (s == "") return;
        Marcar();
        _previa = CoresLivres.Escolha.Ler(s);
        _erro = null;
        Hud.Instance?.Toast(Lang.F("Conjunto {0} na previa. Confirme para valer no jogo.", slot + 1), new Color(0.6f, 0.85f, 1f, 1f), "!");
        Atualizar();
    }

    // ..............................................................
    //  A JANELA.
    // ..............................................................

    void Montar()
    {
        // With the constants above: altura = 660 - 36 - 56 - 8 = 560, ladoX = 448, ladoW = 618,
        // and palcoH = 560 - 34 - 112 - 16 = 398. The controls row and the saved-sets row are
        // stacked under the stage.
        Size = new Vector2(JanelaW, JanelaH);
        float topo = 36f;
        float altura = JanelaH - topo - Rodape - 8f;
        float ladoX = Margem + PalcoW + Margem;
        float ladoW = JanelaW - ladoX - Margem;
        float palcoH = altura - ControlesH - ConjH - 16f;

        _palco = new Area
        {
            Position = new Vector2(Margem, topo),
            Size = new Vector2(PalcoW, palcoH),
            ClipContents = true,
            AoPintar = PintarPalco,
            AoGirar = Girar,
            AoClicar = CliqueNoPalco,
            TooltipText = "",
        };
        AddChild(_palco);

        // The left arrow turns with +1 and the right arrow with -1 (see BotaoGirar).
        var girarEsq = new BotaoGirar(this, true) { Position = new Vector2(24f, topo + palcoH - 54f), Size = new Vector2(44f, 44f), TooltipText = Lang.T("Girar") };
        var girarDir = new BotaoGirar(this, false) { Position = new Vector2(380f, topo + palcoH - 54f), Size = new Vector2(44f, 44f), TooltipText = Lang.T("Girar") };
        AddChild(girarEsq);
        AddChild(girarDir);

        _controles = new Area { Position = new Vector2(Margem, topo + palcoH + 8f), Size = new Vector2(PalcoW, ControlesH), AoPintar = PintarControles };
        AddChild(_controles);
        _conj = new Area { Position = new Vector2(Margem, topo + palcoH + 8f + ControlesH + 8f), Size = new Vector2(PalcoW, ConjH), AoPintar = PintarConjuntos };
        AddChild(_conj);
        _lado = new Area { Position = new Vector2(ladoX, topo), Size = new Vector2(ladoW, altura), AoPintar = PintarLado };
        AddChild(_lado);

        // rodaY = 36 + 220 + 58 = 314, so the wheel sits below the chooser tabs and recent colors
        // inside the side panel.
        float rodaY = topo + AreaCores + 58f;
        _roda = new Roda(this) { Position = new Vector2(ladoX + 16f, rodaY), Size = new Vector2(150f, 150f) };
        AddChild(_roda);

        float sx = ladoX + 190f;
        float sw = 240f;
        _rotBrilho = Rotulo("Brilho", sx, rodaY + 4f);
        // Brightness runs 15..85 and intensity 0..85. The 85 matches the wheel's maximum radius in
        // PegarRoda and Roda.
        _brilho = Slider(sx, rodaY + 24f, sw, 15d, 85d);
        _rotIntens = Rotulo("Intensidade", sx, rodaY + 54f);
        _intens = Slider(sx, rodaY + 74f, sw, 0d, 85d);

        _hex = new LineEdit
        {
            Position = new Vector2(sx + 40f, rodaY + 112f),
            Size = new Vector2(110f, 30f),
            MaxLength = 7,
            TooltipText = Lang.T("Codigo da cor (ex.: #3d66c2). Enter para usar."),
        };
        EstiloV3.Campo(_hex, 12);
        // Typed codes use the same "c=" parsing trick as the recent colors. Text that does not
        // parse is ignored.
        _hex.TextSubmitted += t =>
        {
            if (CoresLivres.Escolha.Ler("c=" + t.Trim().TrimStart('#')).Cabelo is Color c) Aplicar(c);
        };
        AddChild(_hex);
        // Each slider move applies the wheel color unless SincronizarRoda or PegarRoda is writing
        // the value.
        _brilho.ValueChanged += _ => { if (!_sincronizando) Aplicar(CorDaRoda()); };
        _intens.ValueChanged += _ => { if (!_sincronizando) Aplicar(CorDaRoda()); };

        float rodapeY = 612f;
        // Pushes an undo step, then clears every override in a fresh copy, so the preview shows
        // the base palettes again.
        var originais = EstiloV3.BotaoV3(Lang.T("Cores originais"), () =>
        {
            Marcar();
            _previa = _previa.Copia();
            _previa.Roupa.Clear();
            _previa.Cabelo = _previa.Pele = null;
            _erro = null;
            Atualizar();
        }, false);
        originais.Position = new Vector2(14f, rodapeY);
        originais.Size = new Vector2(140f, 38f);
        originais.TooltipText = Lang.T("Volta todas as partes para as cores do jogo (so na previa).");
        AddChild(originais);

        _btnDesfazer = EstiloV3.BotaoV3(Lang.T("Desfazer"), Desfazer, false);
        _btnDesfazer.Position = new Vector2(162f, rodapeY);
        _btnDesfazer.Size = new Vector2(110f, 38f);
        _btnDesfazer.TooltipText = Lang.T("Volta um passo (Ctrl+Z).");
        AddChild(_btnDesfazer);

        _info = new Label
        {
            Position = new Vector2(284f, rodapeY),
            Size = new Vector2(492f, 38f),
            VerticalAlignment = VerticalAlignment.Center,
            AutowrapMode = TextServer.AutowrapMode.WordSmart,
            MouseFilter = Control.MouseFilterEnum.Ignore,
        };
        _info.AddThemeFontOverride("font", EstiloV3.F(700, false));
        _info.AddThemeFontSizeOverride("font_size", 11);
        _info.AddThemeColorOverride("font_color", EstiloV3.Apagado);
        AddChild(_info);

        _confirmar = EstiloV3.BotaoV3(Lang.T("Confirmar"), Confirmar, true);
        _confirmar.Position = new Vector2(786f, rodapeY);
        _confirmar.Size = new Vector2(280f, 38f);
        AddChild(_confirmar);

        // Registered once per window. Either reply clears _esperando. Success closes the window,
        // which also saves prefs; failure shows the message, or a default text when it is null.
        CoresLivres.Resposta = (ok, msg) =>
        {
            if (!GodotObject.IsInstanceValid(this)) return;
            _esperando = false;
            if (ok)
            {
                Hud.Instance?.Toast(Lang.T("Cores salvas! Todo mundo ja ve o seu visual novo."), new Color(0.6f, 0.9f, 0.6f, 1f), "!");
                Close();
                return;
            }
            _erro = Lang.T(msg ?? "Nao deu para salvar.");
            Atualizar();
        };
        Atualizar();
    }

    Label Rotulo(string t, float x, float y)
    {
        var l = new Label { Text = Lang.T(t), Position = new Vector2(x, y), MouseFilter = Control.MouseFilterEnum.Ignore };
        l.AddThemeFontOverride("font", EstiloV3.F(800, false));
        l.AddThemeFontSizeOverride("font_size", 11);
        l.AddThemeColorOverride("font_color", EstiloV3.Apagado);
        AddChild(l);
        return l;
    }

    HSlider Slider(float x, float y, float w, double min, double max)
    {
        var s = new HSlider { Position = new Vector2(x, y), Size = new Vector2(w, 20f), MinValue = min, MaxValue = max, Step = 1d };
        AddChild(s);
        return s;
    }

    /// <summary>
    /// Both painted panels redraw every frame, for the walk animation, the highlight blink and
    /// hover states.
    /// </summary>
    public override void _Process(double delta)
    {
        _t += delta;
        _palco?.QueueRedraw();
        _lado?.QueueRedraw();
    }

    public override void _UnhandledKeyInput(InputEvent e)
    {
        // Ctrl+Z undoes unless the hex field has focus, which leaves the key to the field.
        if (e is InputEventKey k && k.Pressed && k.Keycode == Key.Z && k.CtrlPressed)
        {
            if (!(_hex?.HasFocus() ?? false))
            {
                Desfazer();
                GetViewport().SetInputAsHandled();
            }
        }
    }

    /// <summary>
    /// Wraps the facing into 0..7; the + 8 keeps the sum non-negative for steps down to -8. Facing
    /// 0 with step -1 gives 7.
    /// </summary>
    public void Girar(int passo)
    {
        _dir = (_dir + passo + 8) % 8;
        _palco?.QueueRedraw();
    }

    void CliqueNoPalco(Vector2 _)
    {
        // Uses the hover target found during the last paint, not the click position. A click on
        // empty stage does nothing.
        if (_sobrePalco is not { } alvo) return;
        SoundManager.PlayButton(true, false);
        _modo = alvo.Item1;
        // Hair and skin targets keep the current _parte, so returning to the Roupa tab restores
        // the earlier part.
        if (alvo.Item1 == Modo.Roupa) _parte = alvo.Item2;
        // Blinks the selection for 1.4 s.
        _pulsoAte = _t + 1.4;
        Atualizar();
    }

    // ..............................................................
    //  CORES E PREVIA.
    // ..............................................................

    Color CorAtual()
    {
        // The override from the preview, or else the template's original color for the current
        // tab.
        switch (_modo)
        {
            case Modo.Cabelo: return _previa.Cabelo ?? CorOriginal();
            case Modo.Pele: return _previa.Pele ?? CorOriginal();
            default: return _previa.Roupa.TryGetValue(_parte, out Color c) ? c : CorOriginal();
        }
    }

    Color CorOriginal()
    {
        return CorOriginal(_modo, _parte);
    }

    /// <summary>
    /// Original color shown on cards and used as the default pick. Hair and skin use the most
    /// saturated of their indices. An outfit part uses the name color chosen in Preparar (highest
    /// S*V), with a fallback for keys missing from _nomes. Missing index lists give gray.
    /// </summary>
    Color CorOriginal(Modo modo, int parte)
    {
        switch (modo)
        {
            case Modo.Cabelo:
                return MaisViva(_palCabeca, _moldeCabeca?.Tingiveis);
            case Modo.Pele:
                return MaisViva(_palCorpo, _molde.Pele.Length != 0 ? _molde.Pele : null);
            default:
                return _nomes.TryGetValue(parte, out var n)
                    ? n.Cor
                    : MaisViva(_palCorpo, _molde.Partes.FirstOrDefault(r => r.Chave == parte)?.Idx);
        }

        static Color MaisViva(byte[] pal, int[] idx)
        {
            if (idx == null || idx.Length == 0) return Colors.Gray;
            int i = idx.OrderByDescending(j => CorDa(pal, j).S).First();
            return CorDa(pal, i);
        }
    }

    /// <summary>
    /// Pushes a copy of the preview onto the undo stack, dropping the oldest past 50. With
    /// juntarSeguidos, no step is pushed when the last Aplicar was under 0.5 s ago, so one wheel
    /// drag becomes one undo step.
    /// </summary>
    void Marcar(bool juntarSeguidos = false)
    {
        if (juntarSeguidos && _t - _ultimoAplicar < 0.5 && _historico.Count > 0) return;
        _historico.Add(_previa.Copia());
        if (_historico.Count > 50) _historico.RemoveAt(0);
    }

    void Desfazer()
    {
        if (_historico.Count == 0) return;
        // Restores the stored copy itself; it was never handed out elsewhere, so no new copy is
        // needed.
        _previa = _historico[_historico.Count - 1];
        _historico.RemoveAt(_historico.Count - 1);
        _erro = null;
        Atualizar();
    }

    /// <summary>
    /// Sets the current tab's color in the preview. The color is first pulled into range by
    /// Limitar. Then any recent entry with the same hex is removed. In a quick series (within 0.5
    /// s) the current newest entry is also dropped, so a drag leaves one entry. Finally the color
    /// is put first and the list is cut to 10.
    /// </summary>
    public void Aplicar(Color c)
    {
        c = CoresLivres.Limitar(c);
        Marcar(true);
        bool seguido = _t - _ultimoAplicar < 0.5 && _recentes.Count > 0;
        _recentes.RemoveAll(r => CoresLivres.Hex(r) == CoresLivres.Hex(c));
        if (seguido && _recentes.Count > 0) _recentes.RemoveAt(0);
        _recentes.Insert(0, c);
        if (_recentes.Count > 10) _recentes.RemoveRange(10, _recentes.Count - 10);
        _ultimoAplicar = _t;
        _erro = null;

        if (_modo == Modo.Cabelo) _previa.Cabelo = c;
        else if (_modo == Modo.Pele) _previa.Pele = c;
        else
        {
            // Every part linked with the selection gets the same color.
            foreach (int k in Juntas(_parte)) _previa.Roupa[k] = c;
        }
        _pulsoAte = 0d;
        Atualizar();
    }

    void Escolher(Modo modo, int parte)
    {
        _modo = modo;
        if (parte >= 0) _parte = parte;
        _pulsoAte = _t + 1.4;
        Atualizar();
    }

    /// <summary>
    /// Right-click revert: removes the override for hair, skin, or the whole linked group of an
    /// outfit key, with an undo step first.
    /// </summary>
    void Voltar(Modo modo, int chave)
    {
        Marcar();
        if (modo == Modo.Cabelo) _previa.Cabelo = null;
        else if (modo == Modo.Pele) _previa.Pele = null;
        else
        {
            foreach (int k in Juntas(chave)) _previa.Roupa.Remove(k);
        }
        _erro = null;
        Atualizar();
    }

    /// <summary>
    /// Counts the changed items between the loaded and preview choices: each template part, plus
    /// hair and skin. Override keys that are not in the template are not counted. Zero disables
    /// Confirmar.
    /// </summary>
    int Mudancas()
    {
        int n = 0;
        foreach (var r in _molde.Partes)
        {
            Color? antes = _salva.Roupa.TryGetValue(r.Chave, out Color a) ? a : null;
            Color? agora = _previa.Roupa.TryGetValue(r.Chave, out Color b) ? b : null;
            if (Difere(antes, agora)) n++;
        }
        if (Difere(_salva.Cabelo, _previa.Cabelo)) n++;
        if (Difere(_salva.Pele, _previa.Pele)) n++;
        return n;
    }

    /// <summary>
    /// An item that is set in one choice and unset in the other differs. Two set colors differ only
    /// when their hex text differs. Two unset ones are equal.
    /// </summary>
    static bool Difere(Color? a, Color? b)
    {
        return a.HasValue != b.HasValue || a.HasValue && CoresLivres.Hex(a.Value) != CoresLivres.Hex(b.Value);
    }

    void Atualizar()
    {
        // Does nothing before Montar has created the controls.
        if (_confirmar == null) return;
        _palco.QueueRedraw();
        _lado.QueueRedraw();
        _conj.QueueRedraw();
        _controles.QueueRedraw();

        bool roda = _seletor == Seletor.Roda;
        // The wheel, sliders, labels and hex field are shown only for the Roda chooser, and only
        // then is the wheel synced to the current color.
        _roda.Visible = _brilho.Visible = _intens.Visible = _hex.Visible = _rotBrilho.Visible = _rotIntens.Visible = roda;
        if (roda) SincronizarRoda();
        _roda.QueueRedraw();

        int n = Mudancas();
        _btnDesfazer.Disabled = _historico.Count == 0;
        _confirmar.Disabled = n == 0 || _esperando;
        // When the preview has no overrides but differs from the loaded choice, the button offers
        // to restore the originals. That still counts as one change.
        _confirmar.Text = n == 0
            ? Lang.T("Nada mudou ainda")
            : _previa.Vazia ? Lang.T("Voltar as cores originais - gasta 1 Paleta") : Lang.T("Confirmar - gasta 1 Paleta");
        _info.Text = _erro ?? (_esperando
            ? Lang.T("Salvando...")
            : n == 0
                ? Lang.T("Escolha uma parte e uma cor. Cores muito claras ou escuras sao puxadas para o meio.")
                : Lang.T("So voce ve a previa. Ao confirmar, todo mundo passa a ver."));
        _info.AddThemeColorOverride("font_color", _erro != null ? EstiloV3.Vermelho : EstiloV3.Apagado);
    }

    /// <summary>
    /// Sends the preview text, or "-" when it is empty, after the command prefix, then waits for
    /// Resposta. Repeated calls while waiting, or calls with no changes, are ignored.
    /// </summary>
    void Confirmar()
    {
        if (_esperando || Mudancas() == 0) return;
        string s = _previa.Texto();
        _esperando = true;
        _erro = null;
        CoresLivres.Enviar?.Invoke("@lumicores salvar " + (s == "" ? "-" : s));
        Atualizar();
    }

    Color CorDaRoda()
    {
        // Hue comes from _rodaH, saturation from intensity / 100 and lightness from brightness /
        // 100, so full intensity is 0.85.
        return CoresLivres.DeHsl(_rodaH, (float)_intens.Value / 100f, (float)_brilho.Value / 100f);
    }

    void SincronizarRoda()
    {
        // Hue, saturation and lightness of the current color are written into the wheel and
        // sliders without applying. The hex text is left alone while the user is typing in it.
        var (h, s, l) = CoresLivres.ParaHsl(CorAtual());
        _sincronizando = true;
        _rodaH = h;
        _intens.Value = Mathf.Round(s * 100f);
        _brilho.Value = Mathf.Round(l * 100f);
        if (!_hex.HasFocus()) _hex.Text = "#" + CoresLivres.Hex(CorAtual());
        _sincronizando = false;
    }

    /// <summary>
    /// Turns a wheel point into a color. The angle from the centre gives the hue, and the distance
    /// over the radius, capped at 1 and times 85, gives the intensity; brightness is kept. On a 150
    /// px wheel, point (150,75) gives d = (75,0), hue 0 and intensity 85.
    /// </summary>
    public void PegarRoda(Vector2 local, Vector2 tamanho)
    {
        Vector2 d = local - tamanho / 2f;
        _rodaH = (Mathf.Atan2(d.Y, d.X) / Volta + 1f) % 1f;
        _sincronizando = true;
        _intens.Value = Mathf.Round(Mathf.Min(1f, d.Length() / (tamanho.X / 2f)) * 85f);
        _sincronizando = false;
        Aplicar(CorDaRoda());
    }

    static Color[] MontarAmostras()
    {
        var l = new List<Color>();
        // 13 grays with lightness from 0.14 up to 0.80 in 0.055 steps, followed by 7 rows of 13
        // hues with falling saturation and lightness: 104 swatches, shown as 8 rows of 13.
        for (int i = 0; i < 13; i++) l.Add(CoresLivres.DeHsl(0f, 0f, 0.14f + i * 0.055f));
        foreach (var (s, v) in new[] { (0.72f, 0.7f), (0.55f, 0.62f), (0.45f, 0.55f), (0.38f, 0.5f), (0.3f, 0.42f), (0.25f, 0.35f), (0.2f, 0.28f) })
        {
            for (int h = 0; h < 13; h++) l.Add(CoresLivres.DeHsl(h / 13f, s, v));
        }
        return l.ToArray();
    }

    /// <summary>
    /// 9 base skin tones, each with 3 variants (hue +0.01, saturation -0.08 and lightness ±0.02 per
    /// step), make 27 entries. 9 extra tinted tones follow, 36 in all, shown as 4 rows of 9.
    /// </summary>
    static Color[] MontarPele()
    {
        var l = new List<Color>();
        foreach (var (h, s, v) in new[]
        {
            (0.07f, 0.55f, 0.82f), (0.06f, 0.5f, 0.76f), (0.06f, 0.48f, 0.7f),
            (0.05f, 0.45f, 0.62f), (0.05f, 0.42f, 0.54f), (0.04f, 0.4f, 0.46f),
            (0.04f, 0.38f, 0.38f), (0.03f, 0.35f, 0.3f), (0.03f, 0.3f, 0.24f),
        })
        {
            for (int i = 0; i < 3; i++) l.Add(CoresLivres.DeHsl(h + i * 0.01f, s - i * 0.08f, v + (i - 1) * 0.02f));
        }
        foreach (float h in new[] { 0.58f, 0.62f, 0.68f, 0.75f, 0.33f, 0.45f, 0f, 0.9f, 0.12f })
            l.Add(CoresLivres.DeHsl(h, 0.35f, 0.62f));
        return l.ToArray();
    }

    /// <summary>
    /// Preset groups for the "Cores do jogo" chooser. Hair shows the most saturated hair index from
    /// the sprite palette (n = 0) and from hair palettes 1..8, stopping at the first missing one.
    /// Skin shows the middle variant of each base tone. The outfit tab shows each part's name
    /// color. The fixed list is always added last.
    /// </summary>
    List<(string Titulo, Color[] Cores)> Grupos()
    {
        var l = new List<(string Titulo, Color[] Cores)>();
        if (_modo == Modo.Cabelo && _moldeCabeca != null)
        {
            var cores = new List<Color>();
            for (int n = 0; n < 9; n++)
            {
                byte[] pal = n == 0 ? _sprCabeca.Palette : ResourceCache.GetPalette(SpritePaths.HairPalette(_hair, n, _sex, _job));
                if (pal == null) break;
                // Without tintable indices, entry 0 of each palette is shown.
                int i = _moldeCabeca.Tingiveis.Length != 0 ? _moldeCabeca.Tingiveis.OrderByDescending(j => CorDa(pal, j).S).First() : 0;
                cores.Add(CorDa(pal, i));
            }
            l.Add(("As cores de cabelo do jogo", cores.ToArray()));
        }
        else if (_modo == Modo.Pele)
        {
            // i % 3 == 1 keeps the middle variant of each base tone, giving 9 colors from the
            // first 27.
            l.Add(("Tons de pele", Peles.Where((c, i) => i < 27 && i % 3 == 1).ToArray()));
        }
        else
        {
            l.Add(("Cores de agora desta roupa", _molde.Partes.Select(r => _nomes[r.Chave].Cor).ToArray()));
        }
        l.Add(("Cores do Valviria Fable", CoresServidor));
        return l;
    }

    // ..............................................................
    //  DESENHO.
    // ..............................................................

    static Texture2D Ui(string arquivo)
    {
        // UI bitmaps from the game's folder. Callers draw a fallback when a texture is null.
        return ResourceCache.GetTexture(LoginScreen.UiDir + "styleshop\\" + arquivo + ".bmp", false);
    }

    static Texture2D Fundo(int n)
    {
        return ResourceCache.GetTexture($"{LoginScreen.UiDir}basic_interface\\dressroomback_{n}.bmp", false);
    }

    static float Largura(string s, int tam, int peso = 800)
    {
        return EstiloV3.F(peso, false).GetStringSize(s, HorizontalAlignment.Left, -1f, tam).X;
    }

    /// <summary>
    /// Fills r while keeping the texture's aspect ratio, cropping the centre. A 200x100 texture in
    /// a 420x398 rect gives k = max(2.1, 3.98) = 3.98, a source size of about 105.5x100, cropped
    /// from x ≈ 47.
    /// </summary>
    static void Cobrir(Area a, Texture2D t, Rect2 r)
    {
        Vector2 tam = t.GetSize();
        float k = Mathf.Max(r.Size.X / tam.X, r.Size.Y / tam.Y);
        Vector2 fonte = r.Size / k;
        a.DrawTextureRectRegion(t, r, new Rect2((tam - fonte) / 2f, fonte));
    }

    static void Pilula(Area a, Rect2 r, string texto, Color fundo, Color letra, int tam = 10)
    {
        // Corner radius of half the height makes the box a pill.
        a.DrawStyleBox(EstiloV3.Caixa(fundo, fundo.Darkened(0.15f), 1, (int)(r.Size.Y / 2f)), r);
        a.DrawString(EstiloV3.F(800, false), new Vector2(r.Position.X, r.Position.Y + r.Size.Y / 2f + tam * 0.38f), texto, HorizontalAlignment.Center, r.Size.X, tam, letra);
    }

    void Chip(Area a, Rect2 r, string s, bool on)
    {
        bool sobre = a.Sobre(r);
        a.DrawStyleBox(EstiloV3.Caixa(on ? EstiloV3.Azul : EstiloV3.C("eef3fa"), on ? EstiloV3.C("2f5fb8") : sobre ? EstiloV3.Azul : EstiloV3.Linha, 1, (int)(r.Size.Y / 2f)), r);
        a.DrawString(EstiloV3.F(800, false), new Vector2(r.Position.X, r.Position.Y + r.Size.Y / 2f + 4f), s, HorizontalAlignment.Center, r.Size.X, 11, on ? Colors.White : EstiloV3.Tinta);
    }

    static void Quadradinho(Area a, Rect2 r, Color c, bool marcado, bool sobre)
    {
        a.DrawStyleBox(EstiloV3.Caixa(c, marcado || sobre ? (UiTheme.Escuro ? Colors.White : EstiloV3.Tinta) : new Color(0f, 0f, 0f, 0.35f), marcado ? 2 : 1, 4), r);
    }

    static void Marcador(Area a, Vector2 p, bool on, Color borda)
    {
        var r = new Rect2(p, new Vector2(14f, 14f));
        a.DrawStyleBox(EstiloV3.Caixa(on ? EstiloV3.Azul : EstiloV3.Papel, on ? EstiloV3.Azul : borda, 1, 3), r);
        if (!on) return;
        a.DrawLine(r.Position + new Vector2(3f, 7f), r.Position + new Vector2(6f, 10f), Colors.White, 2f, true);
        a.DrawLine(r.Position + new Vector2(6f, 10f), r.Position + new Vector2(11f, 4f), Colors.White, 2f, true);
    }

    /// <summary>
    /// Stage centres, scales and floor line. The scale is min(3.3, 0.8 * height / 112): about 2.84
    /// for the 398 px stage. Compare mode uses two stages at 28% and 72% of the width, each at 80%
    /// scale.
    /// </summary>
    List<(float X, float Escala, float Chao)> Palcos(Vector2 tam)
    {
        float chao = tam.Y * 0.86f;
        float escala = Mathf.Min(3.3f, tam.Y * 0.8f / PeY);
        if (!_comparar) return new List<(float X, float Escala, float Chao)> { (tam.X / 2f, escala, chao) };
        return new List<(float X, float Escala, float Chao)> { (tam.X * 0.28f, escala * 0.8f, chao), (tam.X * 0.72f, escala * 0.8f, chao) };
    }

    void PintarPalco(Area a)
    {
        var r = new Rect2(Vector2.Zero, a.Size);
        var fundo = Fundo(_fundo);
        if (fundo != null) Cobrir(a, fundo, r);
        else a.DrawRect(r, new Color("141b2e"));

        int quadro = QuadroAgora(_pose, _dir);
        var palcos = Palcos(a.Size);
        var ultimo = palcos[palcos.Count - 1];
        Vector2 m = a.Mouse;
        // Converts the mouse to preview-image pixels with the inverse of the draw at the
        // DrawTextureRect below, using the last stage. In compare mode only the right-hand
        // ("after") figure can be hovered.
        int mx = Mathf.FloorToInt((m.X - (ultimo.X - 60f * ultimo.Escala)) / ultimo.Escala);
        int my = Mathf.FloorToInt((m.Y - (ultimo.Chao - 112f * ultimo.Escala)) / ultimo.Escala);
        _sobrePalco = r.HasPoint(m) ? ParteEm(_pose, _dir, quadro, mx, my) : null;
        a.MouseDefaultCursorShape = _sobrePalco.HasValue ? Control.CursorShape.PointingHand : Control.CursorShape.Drag;

        // Highlight priority: a hovered side card, then a hovered stage part, then the selection
        // when pinned or while sin(12·_t) > 0 during the blink.
        var destaque = _sobreLado ?? _sobrePalco;
        if (!destaque.HasValue && (_destaqueFixo || _t < _pulsoAte && Mathf.Sin((float)_t * 12f) > 0f))
            destaque = (_modo, _modo == Modo.Roupa ? _parte : -1);

        for (int i = 0; i < palcos.Count; i++)
        {
            // The first stage in compare mode shows the loaded choice with no highlight.
            bool antes = _comparar && i == 0;
            var (x, escala, chao) = palcos[i];
            // Squashes the transform vertically to draw an oval shadow, then resets it before the
            // sprite is drawn.
            a.DrawSetTransform(new Vector2(x, chao), 0f, new Vector2(1f, 0.28f));
            a.DrawCircle(Vector2.Zero, 15f * escala, new Color(0f, 0f, 0f, 0.35f));
            a.DrawSetTransform(Vector2.Zero, 0f, Vector2.One);
            var tex = Boneco(_pose, _dir, quadro, antes ? _salva : _previa, antes ? null : destaque);
            a.DrawTextureRect(tex, new Rect2(new Vector2(x - 60f * escala, chao - 112f * escala), new Vector2(ImgW, ImgH) * escala), false);
            if (_comparar)
            {
                string rot = Lang.T(antes ? "Antes" : "Depois");
                float w = Largura(rot, 10) + 18f;
                Pilula(a, new Rect2(x - w / 2f, chao - 98f * escala - 22f, w, 18f), rot, new Color(0f, 0f, 0f, 0.65f), Colors.White, 10);
            }
        }

        string classe = Lang.T(JobNames.Get(_job));
        // Counts overrides in the preview, not differences from the loaded choice, so a loaded
        // choice already shows as changed.
        int mudadas = _previa.Roupa.Count + (_previa.Cabelo.HasValue ? 1 : 0) + (_previa.Pele.HasValue ? 1 : 0);
        string resumo = mudadas switch
        {
            0 => Lang.T("Cores originais"),
            1 => Lang.T("1 parte mudada"),
            _ => Lang.F("{0} partes mudadas", mudadas),
        };
        var caixa = new Rect2(12f, 12f, Mathf.Max(Largura(classe, 15, 900), Largura(resumo, 11, 700)) + 26f, 46f);
        a.DrawStyleBox(EstiloV3.Caixa(FundoEscuro, new Color(1f, 1f, 1f, 0.12f), 1, 10), caixa);
        a.DrawString(EstiloV3.F(900, false), caixa.Position + new Vector2(13f, 21f), classe, HorizontalAlignment.Left, -1f, 15, Colors.White);
        a.DrawString(EstiloV3.F(700, false), caixa.Position + new Vector2(13f, 37f), resumo, HorizontalAlignment.Left, -1f, 11, mudadas > 0 ? Dourado : new Color("b9c4dd"));

        string comp = Lang.T("Antes e depois");
        var rc = new Rect2(a.Size.X - Largura(comp, 11) - 52f, 16f, Largura(comp, 11) + 40f, 26f);
        a.DrawStyleBox(EstiloV3.Caixa(
            _comparar ? new Color(EstiloV3.Azul, 0.95f) : new Color(FundoEscuro, a.Sobre(rc) ? 0.95f : 0.75f),
            _comparar ? EstiloV3.Azul : new Color(1f, 1f, 1f, 0.22f), 1, 13), rc);
        Marcador(a, rc.Position + new Vector2(9f, 6f), _comparar, new Color(1f, 1f, 1f, 0.7f));
        a.DrawString(EstiloV3.F(800, false), new Vector2(rc.Position.X + 29f, rc.Position.Y + 17f), comp, HorizontalAlignment.Left, -1f, 11, Colors.White);
        // Toggling compare changes the stage count, and with it the hover mapping above.
        a.Clicavel(rc, () => { _comparar = !_comparar; Atualizar(); });

        string dica = _sobrePalco is { } alvo
            ? Lang.F("{0} - clique para pintar", NomeDe(alvo))
            : Lang.T("Clique numa parte do boneco para escolher");
        float dw = Largura(dica, 11, 700) + 24f;
        var rd = new Rect2((a.Size.X - dw) / 2f, a.Size.Y - 34f, dw, 22f);
        a.DrawStyleBox(EstiloV3.Caixa(new Color(0f, 0f, 0f, 0.6f), new Color(0f, 0f, 0f, 0f), 0, 11), rd);
        a.DrawString(EstiloV3.F(700, false), rd.Position + new Vector2(0f, 15f), dica, HorizontalAlignment.Center, dw, 11, Colors.White);
        a.DrawStyleBox(EstiloV3.Caixa(new Color(0f, 0f, 0f, 0f), EstiloV3.Linha, 1, 10), r);
    }

    /// <summary>
    /// Two pose chips on the left, then five stage backgrounds right-aligned in 50 px cells.
    /// Picking a pose resets _t, so the walk starts at frame 0.
    /// </summary>
    void PintarControles(Area a)
    {
        float x = 0f;
        string[] poses = { "Parado", "Andando" };
        for (int i = 0; i < 2; i++)
        {
            int pose = i;
            string s = Lang.T(poses[i]);
            var r = new Rect2(x, 4f, Largura(s, 11) + 24f, 26f);
            Chip(a, r, s, i == _pose);
            a.Clicavel(r, () => { _pose = pose; _t = 0d; Atualizar(); });
            x += r.Size.X + 6f;
        }
        for (int i = 0; i < 5; i++)
        {
            int n = i;
            // Cell i starts at width - (5 - i) * 50 + 4, so the last cell ends 4 px from the right
            // edge.
            var r = new Rect2(a.Size.X - (5 - i) * 50 + 4f, 2f, 46f, 30f);
            var t = Fundo(i);
            if (t != null) Cobrir(a, t, r.Grow(-2f));
            a.DrawStyleBox(EstiloV3.Caixa(new Color(0f, 0f, 0f, 0f), i == _fundo ? Dourado : a.Sobre(r) ? EstiloV3.Azul : EstiloV3.Linha, i == _fundo ? 2 : 1, 6), r);
            a.Clicavel(r, () => { _fundo = n; Atualizar(); });
        }
    }

    void PintarConjuntos(Area a)
    {
        a.DrawString(EstiloV3.F(900, false), new Vector2(2f, 11f), Lang.T("CONJUNTOS GUARDADOS"), HorizontalAlignment.Left, -1f, 11, EstiloV3.Apagado);
        a.DrawString(EstiloV3.F(700, false), new Vector2(Largura(Lang.T("CONJUNTOS GUARDADOS"), 11, 900) + 10f, 11f), Lang.T("neste computador"), HorizontalAlignment.Left, -1f, 10, EstiloV3.Apagado);

        // With the 420 px panel, each of the four slots is (420 - 24) / 4 = 99 px wide, separated
        // by 8 px gaps.
        float w = (a.Size.X - 24f) / Slots;
        float topo = 20f;
        float h = a.Size.Y - topo;
        for (int i = 0; i < Slots; i++)
        {
            int slot = i;
            var r = new Rect2(i * (w + 8f), topo, w, h);
            string s = Conjunto(i);
            bool sobre = a.Sobre(r);
            a.DrawStyleBox(EstiloV3.Caixa(EstiloV3.C("f7faff"), sobre ? EstiloV3.Azul : EstiloV3.Linha, 1, 10), r);
            if (s != "")
            {
                // Shows the slot as the standing figure facing 0, cropped to the (30,24,60,90)
                // region of the 120x130 preview and scaled to the slot height.
                var tex = Boneco(0, 0, 0, CoresLivres.Escolha.Ler(s), null);
                float k = (h - 26f) / 90f;
                a.DrawTextureRectRegion(tex, new Rect2(r.Position.X + (w - 60f * k) / 2f, r.Position.Y + 4f, 60f * k, 90f * k), new Rect2(30f, 24f, 60f, 90f));
                // Filled slots load on click. The pill is registered after the card, and Area
                // searches from the last target, so clicking the pill saves instead of loading.
                a.Clicavel(r, () => CarregarConjunto(slot));
            }
            else
            {
                a.DrawString(EstiloV3.F(800, false), new Vector2(r.Position.X, r.Position.Y + h / 2f), "+", HorizontalAlignment.Center, w, 20, EstiloV3.Apagado);
            }
            a.DrawString(EstiloV3.F(700, false), new Vector2(r.Position.X, r.End.Y - 7f), s == "" ? Lang.T("Vazio") : Lang.F("Conjunto {0}", i + 1), HorizontalAlignment.Center, w, 10, EstiloV3.Apagado);

            string acao = Lang.T(s == "" ? "Guardar" : "Trocar");
            var rb = new Rect2(r.End.X - Largura(acao, 9) - 18f, r.Position.Y + 5f, Largura(acao, 9) + 12f, 16f);
            Pilula(a, rb, acao, a.Sobre(rb) ? EstiloV3.Azul : EstiloV3.C("8fb0e0"), Colors.White, 9);
            a.Clicavel(rb, () => GuardarConjunto(slot));
        }
    }

    void PintarLado(Area a)
    {
        float w = a.Size.X;
        // Reset on each paint; the card loop sets it again when a card is hovered.
        _sobreLado = null;

        var abas = new Rect2(0f, 0f, w, 36f);
        a.DrawStyleBox(EstiloV3.Caixa(EstiloV3.C("f5f8fc"), EstiloV3.Linha, 1, 10), abas);
        string[] nomes = { "Roupa", "Cabelo", "Pele" };
        float aw = (w - 8f) / 3f;
        for (int i = 0; i < 3; i++)
        {
            // Tab index i maps straight to Modo, so the nomes order must follow the enum.
            var modo = (Modo)i;
            var r = new Rect2(4f + i * aw, 4f, aw - (i < 2 ? 3 : 0), 28f);
            bool on = _modo == modo;
            if (on)
                a.DrawStyleBox(EstiloV3.Caixa(EstiloV3.Azul, EstiloV3.C("2f5fb8"), 1, 8), r);
            else if (a.Sobre(r))
                a.DrawStyleBox(EstiloV3.Caixa(new Color(EstiloV3.Azul, 0.12f), new Color(0f, 0f, 0f, 0f), 0, 8), r);
            a.DrawString(EstiloV3.F(800, false), new Vector2(r.Position.X, r.Position.Y + 19f), Lang.T(nomes[i]), HorizontalAlignment.Center, r.Size.X, 12, on ? Colors.White : EstiloV3.Tinta);
            // Passing -1 keeps the selected outfit part when switching tabs.
            a.Clicavel(r, () => Escolher(modo, -1));
        }

        string titulo = _modo == Modo.Roupa ? Lang.T("PARTES DA ROUPA") : _modo == Modo.Cabelo ? Lang.T("CABELO") : Lang.T("PELE");
        a.DrawString(EstiloV3.F(900, false), new Vector2(2f, 60f), titulo, HorizontalAlignment.Left, -1f, 11, EstiloV3.Apagado);

        if (_modo == Modo.Roupa)
        {
            string s = Lang.T("Pintar juntas as da mesma cor");
            float sw = Largura(s, 11, 700) + 22f;
            var r = new Rect2(w - sw, 47f, sw, 18f);
            Marcador(a, r.Position + new Vector2(0f, 2f), _ligar, a.Sobre(r) ? EstiloV3.Azul : EstiloV3.Linha);
            a.DrawString(EstiloV3.F(700, false), new Vector2(r.Position.X + 20f, r.Position.Y + 14f), s, HorizontalAlignment.Left, -1f, 11, EstiloV3.Tinta);
            // Linking changes both the highlighted sets and the cache marker, so cached previews
            // are dropped.
            a.Clicavel(r, () => { _ligar = !_ligar; _texCache.Clear(); Atualizar(); });
        }

        var cartoes = new List<(Modo Tipo, int Chave, string Nome, Color Original, Color Atual, bool Mudada)>();
        if (_modo == Modo.Roupa)
        {
            foreach (var p in _molde.Partes)
            {
                bool mudada = _previa.Roupa.TryGetValue(p.Chave, out Color c);
                cartoes.Add((Modo.Roupa, p.Chave, Lang.T(_nomes[p.Chave].Nome), _nomes[p.Chave].Cor, mudada ? c : _nomes[p.Chave].Cor, mudada));
            }
        }
        else
        {
            Color? atual = _modo == Modo.Cabelo ? _previa.Cabelo : _previa.Pele;
            cartoes.Add((_modo, -1, Lang.T(_modo == Modo.Cabelo ? "Cor do cabelo" : "Tom de pele"), CorOriginal(), atual ?? CorOriginal(), atual.HasValue));
        }

        // 3 columns for up to 9 cards, otherwise 4. Only 3 rows are drawn, so at most 12 parts get
        // cards.
        int colunas = cartoes.Count <= 9 ? 3 : 4;
        float cw = (w - (colunas - 1) * 6) / colunas;
        float ch = 40f;
        var juntas = _modo == Modo.Roupa ? Juntas(_parte) : new List<int>();
        for (int i = 0; i < cartoes.Count && i < colunas * 3; i++)
        {
            var c = cartoes[i];
            var r = new Rect2(i % colunas * (cw + 6f), 72f + i / colunas * (ch + 6f), cw, ch);
            // In the hair and skin tabs the only card is always shown as selected.
            bool sel = _modo != Modo.Roupa || c.Chave == _parte;
            // Parts linked to the selection get a blue border without the selected fill.
            bool junta = !sel && juntas.Contains(c.Chave);
            bool sobre = a.Sobre(r);
            if (sobre) _sobreLado = (c.Tipo, c.Chave);
            a.DrawStyleBox(EstiloV3.Caixa(sel ? EstiloV3.C("e8f0fc") : EstiloV3.Papel, sel || junta ? EstiloV3.Azul : sobre ? EstiloV3.C("b9c9e6") : EstiloV3.Linha, sel ? 2 : 1, 9), r);
            a.DrawStyleBox(EstiloV3.Caixa(c.Original, new Color(0f, 0f, 0f, 0.35f), 1, 3), new Rect2(r.Position.X + 9f, r.Position.Y + 16f, 11f, 11f));
            a.DrawStyleBox(EstiloV3.Caixa(c.Atual, new Color(0f, 0f, 0f, 0.45f), 1, 5), new Rect2(r.Position.X + 23f, r.Position.Y + 9f, 22f, 22f));
            a.DrawString(EstiloV3.F(800, false), new Vector2(r.Position.X + 53f, r.Position.Y + 18f), c.Nome, HorizontalAlignment.Left, cw - 58f, 12, sel ? EstiloV3.Marinho : EstiloV3.Tinta);
            a.DrawString(EstiloV3.F(700, false), new Vector2(r.Position.X + 53f, r.Position.Y + 32f), Lang.T(c.Mudada ? "mudada" : "original"), HorizontalAlignment.Left, cw - 58f, 10, c.Mudada ? new Color("c8922a") : EstiloV3.Apagado);
            // Left click selects the card; right click reverts it through Voltar.
            a.Clicavel(r, () => Escolher(c.Tipo, c.Chave), () => Voltar(c.Tipo, c.Chave));
        }
        if (_modo == Modo.Roupa)
            a.DrawString(EstiloV3.F(700, false), new Vector2(2f, 212f), Lang.T("Clique direito num cartao volta a cor original."), HorizontalAlignment.Left, -1f, 10, EstiloV3.Apagado);

        var area = new Rect2(0f, AreaCores, w, a.Size.Y - AreaCores);
        a.DrawStyleBox(EstiloV3.Caixa(EstiloV3.C("f7faff"), EstiloV3.Linha, 1, 10), area);
        string[] seletores = { "Amostras", "Roda", "Cores do jogo" };
        float sx = 12f;
        for (int i = 0; i < 3; i++)
        {
            var seletor = (Seletor)i;
            string s = Lang.T(seletores[i]);
            var r = new Rect2(sx, 228f, Largura(s, 12) + 20f, 30f);
            bool on = _seletor == seletor;
            a.DrawString(EstiloV3.F(800, false), new Vector2(r.Position.X, r.Position.Y + 19f), s, HorizontalAlignment.Center, r.Size.X, 12, on ? EstiloV3.Marinho : a.Sobre(r) ? EstiloV3.Tinta : EstiloV3.Apagado);
            if (on) a.DrawRect(new Rect2(r.Position.X + 4f, r.End.Y - 3f, r.Size.X - 8f, 3f), EstiloV3.Azul);
            a.Clicavel(r, () => { _seletor = seletor; Atualizar(); });
            sx += r.Size.X + 4f;
        }
        a.DrawLine(new Vector2(12f, 258f), new Vector2(w - 12f, 258f), EstiloV3.Linha, 1f);

        // Recent colors fill a row of 10 cells 22 px apart, anchored 232 px from the right edge;
        // empty cells are drawn as outlines.
        float rx = w - 12f - 220f;
        a.DrawString(EstiloV3.F(800, false), new Vector2(rx - Largura(Lang.T("Recentes"), 10) - 8f, 247f), Lang.T("Recentes"), HorizontalAlignment.Left, -1f, 10, EstiloV3.Apagado);
        string hexAtual = CoresLivres.Hex(CorAtual());
        for (int i = 0; i < 10; i++)
        {
            var r = new Rect2(rx + i * 22, 233f, 18f, 18f);
            if (i >= _recentes.Count)
            {
                a.DrawStyleBox(EstiloV3.Caixa(new Color(0f, 0f, 0f, 0f), EstiloV3.Linha, 1, 4), r);
            }
            else
            {
                Color c = _recentes[i];
                // A recent color is marked when its hex matches the current color.
                Quadradinho(a, r, c, CoresLivres.Hex(c) == hexAtual, a.Sobre(r));
                a.Clicavel(r, () => Aplicar(c));
            }
        }

        float y0 = 270f;
        float ah = a.Size.Y - y0 - 12f;
        if (_seletor == Seletor.Amostras)
        {
            // Skin swatches in the skin tab, otherwise the general swatches. The cell side is the
            // largest whole size that fits both the width and the height, and the grid is centred.
            Color[] cores = _modo == Modo.Pele ? Peles : Amostras;
            int porLinha = _modo == Modo.Pele ? 9 : 13;
            int linhas = (cores.Length + porLinha - 1) / porLinha;
            float lado = Mathf.Floor(Mathf.Min((w - 24f - (porLinha - 1) * 4) / porLinha, (ah - (linhas - 1) * 4) / linhas));
            float x0 = (w - (porLinha * (lado + 4f) - 4f)) / 2f;
            for (int i = 0; i < cores.Length; i++)
            {
                var r = new Rect2(x0 + i % porLinha * (lado + 4f), y0 + i / porLinha * (lado + 4f), lado, lado);
                Color c = cores[i];
                // Presets are compared after Limitar, because applied colors are stored limited.
                Quadradinho(a, r, c, CoresLivres.Hex(CoresLivres.Limitar(c)) == hexAtual, a.Sobre(r));
                a.Clicavel(r, () => Aplicar(c));
            }
            return;
        }
        if (_seletor == Seletor.Jogo)
        {
            float y = y0;
            foreach (var (grupo, cores) in Grupos())
            {
                a.DrawString(EstiloV3.F(800, false), new Vector2(14f, y + 10f), Lang.T(grupo).ToUpperInvariant(), HorizontalAlignment.Left, -1f, 10, EstiloV3.Apagado);
                y += 18f;
                for (int i = 0; i < cores.Length; i++)
                {
                    // Wraps to a new 38 px row every 14 swatches. Each group then takes another 50
                    // px.
                    if (i > 0 && i % 14 == 0) y += 38f;
                    var r = new Rect2(14 + i % 14 * 38, y, 32f, 32f);
                    Color c = cores[i];
                    Quadradinho(a, r, c, CoresLivres.Hex(CoresLivres.Limitar(c)) == hexAtual, a.Sobre(r));
                    a.Clicavel(r, () => Aplicar(c));
                }
                y += 50f;
            }
        }
        else
        {
            // In Roda mode the panel only draws the current color; the wheel and sliders are
            // separate controls.
            a.DrawStyleBox(EstiloV3.Caixa(CorAtual(), new Color(0f, 0f, 0f, 0.45f), 1, 6), new Rect2(190f, y0 + 120f, 32f, 32f));
        }
    }

    // ..............................................................
    //  PECAS.
    // ..............................................................

    private readonly record struct Camada(Spr.Frame F, int X, int Y, bool Esp);

    /// <summary>
    /// Order matches the tab labels in PintarLado, which cast the index to Modo. Camada holds a
    /// frame, its top-left inside the preview image and its mirror flag.
    /// </summary>
    private enum Modo
    {
        Roupa,
        Cabelo,
        Pele,
    }

    /// <summary>
    /// Order matches the chooser labels in PintarLado, which cast the index to Seletor.
    /// </summary>
    private enum Seletor
    {
        Amostras,
        Roda,
        Jogo,
    }

    // Area desenhada por fora, com alvos de clique registrados a cada desenho.
    private sealed partial class Area : Control
    {
        /// <summary>
        /// AoPintar paints and registers targets; AoGirar and AoClicar are used only by the stage.
        /// A left press that hits no target starts a drag. Each 26 px of horizontal movement calls
        /// AoGirar and restarts the drag from there. Releasing without having turned calls
        /// AoClicar.
        /// </summary>
        public Action<Area> AoPintar;
        public Action<int> AoGirar;
        public Action<Vector2> AoClicar;
        float? _arrasteX;
        bool _arrastou;
        /// <summary>
        /// Rebuilt on every _Draw, so targets always match what was just painted.
        /// </summary>
        readonly List<(Rect2 R, Action Esq, Action Dir)> _alvos = new();

        /// <summary>
        /// Parked far off-screen when the pointer is outside, so Sobre and the hit tests all fail.
        /// </summary>
        public Vector2 Mouse { get; private set; } = new Vector2(-1000f, -1000f);

        public Area()
        {
            TextureFilter = TextureFilterEnum.Nearest;
        }

        public bool Sobre(Rect2 r)
        {
            return r.HasPoint(Mouse);
        }

        public void Clicavel(Rect2 r, Action esq, Action dir = null)
        {
            _alvos.Add((r, esq, dir));
        }

        public override void _Draw()
        {
            _alvos.Clear();
            AoPintar?.Invoke(this);
            // A hovered target shows a hand cursor. Otherwise panels without turning fall back to
            // an arrow, while the stage keeps the cursor that PintarPalco chose.
            if (_alvos.Any(x => x.R.HasPoint(Mouse)))
            {
                MouseDefaultCursorShape = Control.CursorShape.PointingHand;
                return;
            }
            if (AoGirar == null) MouseDefaultCursorShape = Control.CursorShape.Arrow;
        }

        public override void _GuiInput(InputEvent e)
        {
            if (e is InputEventMouseMotion mm)
            {
                Mouse = mm.Position;
                if (_arrasteX is float x0 && AoGirar != null && Mathf.Abs(mm.Position.X - x0) > 26f)
                {
                    // Moving right turns with +1 and moving left with -1.
                    AoGirar(mm.Position.X > x0 ? 1 : -1);
                    _arrasteX = mm.Position.X;
                    _arrastou = true;
                }
                QueueRedraw();
                return;
            }
            if (e is not InputEventMouseButton mb) return;
            if (mb.ButtonIndex != MouseButton.Left && mb.ButtonIndex != MouseButton.Right) return;

            if (!mb.Pressed)
            {
                // Fires only when the press hit no target (so a drag started) and no turn happened
                // during it.
                if (mb.ButtonIndex == MouseButton.Left && _arrasteX.HasValue && !_arrastou)
                    AoClicar?.Invoke(mb.Position);
                _arrasteX = null;
                AcceptEvent();
                return;
            }
            // Searches from the last registered target, so later-painted controls win over the
            // ones under them.
            for (int i = _alvos.Count - 1; i >= 0; i--)
            {
                if (!_alvos[i].R.HasPoint(mb.Position)) continue;
                var acao = mb.ButtonIndex == MouseButton.Left ? _alvos[i].Esq : _alvos[i].Dir;
                // When the top target has no action for this button, the search stops and a left
                // press falls through to start a drag.
                if (acao == null) break;
                SoundManager.PlayButton(true, false);
                acao();
                AcceptEvent();
                return;
            }
            if (mb.ButtonIndex == MouseButton.Left)
            {
                _arrasteX = mb.Position.X;
                _arrastou = false;
            }
            AcceptEvent();
        }

        public override void _Notification(int what)
        {
            if (what == NotificationMouseExit)
            {
                // Leaving cancels any drag, so a later release outside does not count as a click.
                Mouse = new Vector2(-1000f, -1000f);
                _arrasteX = null;
                QueueRedraw();
            }
        }
    }

    private sealed partial class BotaoGirar : Control
    {
        /// <summary>
        /// The window that receives Girar calls, +1 for the left arrow and -1 for the right. A
        /// press turns once; holding the button does not repeat.
        /// </summary>
        readonly CoresWindow _d;
        readonly bool _esq;
        bool _sobre;

        public BotaoGirar()
        {
        }

        public BotaoGirar(CoresWindow d, bool esq)
        {
            _d = d;
            _esq = esq;
            MouseDefaultCursorShape = Control.CursorShape.PointingHand;
        }

        public override void _Draw()
        {
            DrawCircle(Size / 2f, Size.X / 2f, _sobre ? new Color(0.15f, 0.2f, 0.36f, 0.9f) : new Color(0.04f, 0.06f, 0.12f, 0.7f));
            // Uses the over/out arrow bitmap when it exists, otherwise a drawn "<" or ">".
            var t = Ui(_esq
                ? _sobre ? "btn_rotatearrow_l_over" : "btn_rotatearrow_l_out"
                : _sobre ? "btn_rotatearrow_r_over" : "btn_rotatearrow_r_out");
            if (t != null)
            {
                DrawTextureRect(t, new Rect2((Size - t.GetSize()) / 2f, t.GetSize()), false);
                return;
            }
            DrawString(EstiloV3.F(900, false), new Vector2(0f, Size.Y / 2f + 6f), _esq ? "<" : ">", HorizontalAlignment.Center, Size.X, 16, Colors.White);
        }

        public override void _GuiInput(InputEvent e)
        {
            if (e is not InputEventMouseButton b || !b.Pressed || b.ButtonIndex != MouseButton.Left) return;
            SoundManager.PlayButton(true, false);
            _d.Girar(_esq ? 1 : -1);
            AcceptEvent();
        }

        public override void _Notification(int what)
        {
            if (what == NotificationMouseEnter)
            {
                _sobre = true;
                QueueRedraw();
                return;
            }
            if (what == NotificationMouseExit)
            {
                _sobre = false;
                QueueRedraw();
            }
        }
    }

    private sealed partial class Roda : Control
    {
        /// <summary>
        /// Color wheel that caches its texture and rebuilds it only when brightness moves more than
        /// 0.001. Pixel hue comes from the angle, saturation is distance × 0.85, and alpha fades
        /// over the last pixel before the rim to smooth the edge.
        /// </summary>
        readonly CoresWindow _d;
        ImageTexture _tex;
        float _brilhoDaTex = -1f;
        bool _arrastando;

        public Roda()
        {
        }

        public Roda(CoresWindow d)
        {
            _d = d;
            MouseDefaultCursorShape = Control.CursorShape.Cross;
        }

        public override void _Draw()
        {
            float brilho = (float)_d._brilho.Value / 100f;
            if (_tex == null || Mathf.Abs(brilho - _brilhoDaTex) > 0.001f)
            {
                // The texture is square at the control's width; Montar sets it to 150x150.
                int n = (int)Size.X;
                var img = Image.CreateEmpty(n, n, false, Image.Format.Rgba8);
                float raio = n / 2f;
                for (int y = 0; y < n; y++)
                {
                    for (int x = 0; x < n; x++)
                    {
                        float dx = x - raio;
                        float dy = y - raio;
                        float dist = Mathf.Sqrt(dx * dx + dy * dy) / raio;
                        if (dist > 1f) continue;
                        Color c = CoresLivres.DeHsl((Mathf.Atan2(dy, dx) / Volta + 1f) % 1f, dist * 0.85f, brilho);
                        // (1 - dist) * raio is the distance to the rim in pixels, so only the
                        // outermost pixel is partly transparent.
                        c.A = Mathf.Clamp((1f - dist) * raio, 0f, 1f);
                        img.SetPixel(x, y, c);
                    }
                }
                _tex = ImageTexture.CreateFromImage(img);
                _brilhoDaTex = brilho;
            }
            DrawTexture(_tex, Vector2.Zero);

            // The marker sits at intensity / 85 of the radius along the hue angle, the inverse of
            // PegarRoda.
            float intens = (float)_d._intens.Value / 85f;
            float ang = _d._rodaH * Volta;
            Vector2 p = Size / 2f + new Vector2(Mathf.Cos(ang), Mathf.Sin(ang)) * intens * Size.X / 2f;
            DrawArc(p, 7f, 0f, Volta, 24, Colors.White, 2.5f, true);
            DrawArc(p, 9f, 0f, Volta, 24, new Color(0f, 0f, 0f, 0.5f), 1f, true);
        }

        public override void _GuiInput(InputEvent e)
        {
            if (e is InputEventMouseButton b && b.ButtonIndex == MouseButton.Left)
            {
                // Pressing picks a color straight away. Motion keeps picking only while the press
                // is tracked and the left button is still held.
                _arrastando = b.Pressed;
                if (b.Pressed) _d.PegarRoda(b.Position, Size);
                AcceptEvent();
                return;
            }
            if (e is InputEventMouseMotion m && _arrastando && (m.ButtonMask & MouseButtonMask.Left) != 0)
            {
                _d.PegarRoda(m.Position, Size);
                AcceptEvent();
            }
        }
    }
}
