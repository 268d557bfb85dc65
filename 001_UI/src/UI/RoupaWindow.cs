/*
 * Implements a wardrobe window that lets the player wear the outfit of an earlier class in their
 * own evolution line, optionally as a second style, and asks the server to apply it. Abrir builds
 * the single static instance: it reads the character's look, lists the selectable outfits and
 * parses what is worn now. It restores saved preferences, then lays out three self-drawn
 * PreviewArea panels. Those panels repaint every frame from shared state (_escolhido, _atual,
 * _dir, _pose, _fundo, _t) and register click targets while drawing. Confirmar sends a chat
 * command, and the reply arrives through CoresLivres.RespostaVisual, which this window installs
 * and clears on Close.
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
using static EvneVik.UI.EstiloV3;

namespace EvneVik.UI;

public partial class RoupaWindow : ThemedWindow
{
    /// <summary>
    /// Only one wardrobe exists at a time; Abrir closes the previous one and Close clears this
    /// reference if it still points here.
    /// </summary>
    private static RoupaWindow? _janela;
    /// <summary>
    /// Window size, gap between panels and left column width; Montar derives every panel rectangle
    /// from these.
    /// </summary>
    private const float Larg = 1000f, Alt = 640f, Betw = 14f;
    private const float Coluna = 400f;
    private const float BarraControles = 56f;
    private const float Cab = 70f;
    /// <summary>
    /// Each doll is composed on a 150x150 canvas whose feet line sits at row Cy, so PintarBoneco
    /// can place that row on the stage floor.
    /// </summary>
    private const int Tela = 150, TelaAlt = 150, Cy = 122;

    /// <summary>
    /// Look of the character (job, sex, hair, hair colour, clothes palette), the player's own base
    /// job in _eu, and view state: direction 0..7, pose index into _poses and background 0..4.
    /// </summary>
    private int _job, _sex, _hair, _hairColor, _clothes, _eu, _dir = 0, _pose = 1, _fundo = 1;
    /// <summary>
    /// _atual is what the server says is worn, _escolhido is the selection; Confirm is enabled only
    /// while they differ.
    /// </summary>
    private (int Job, int Estilo) _atual, _escolhido;
    /// <summary>
    /// Selectable jobs, from the player's own job backwards to the first of its line.
    /// </summary>
    private readonly List<int> _opcoes = new() { };
    /// <summary>
    /// _esperando blocks a second request until the server answers; _comparar draws current and
    /// chosen side by side.
    /// </summary>
    private bool _esperando, _comparar;
    /// <summary>
    /// Seconds since the window opened or the pose last changed; drives animation frames.
    /// </summary>
    private double _t;
    private string? _erro;
    private PreviewArea _palco = null!, _controles = null!, _lado = null!;
    private Label _info = null!;
    private Button _confirmar = null!;
    /// <summary>
    /// Favourite job ids of this character, loaded and saved under AtualChave.
    /// </summary>
    private readonly HashSet<int> _favoritos = new();
    /// <summary>
    /// Jobs whose style-2 sprite draws differently from every body already seen, filled by
    /// AcharEstilos2.
    /// </summary>
    private readonly HashSet<int> _estilos2 = new();
    /// <summary>
    /// Composed doll textures, cached per job, style, direction, action group and frame.
    /// </summary>
    private readonly Dictionary<(int Job, int Estilo, int Dir, int Grupo, int Quadro), ImageTexture> _bonecos = new();

    // Linhas de evolução de cada classe, da primeira à última.
    private static readonly int[][] _todas = new[]
    {
        new[] { 1,   7, 4008, 4054, 4252 },
        new[] { 1,  14, 4015, 4066, 4258 },
        new[] { 2,   9, 4010, 4055, 4255 },
        new[] { 2,  16, 4017, 4067, 4261 },
        new[] { 3,  11, 4012, 4056, 4257 },
        new[] { 3,  19, 4020, 4068, 4263 },
        new[] { 3,  20, 4021, 4069, 4264 },
        new[] { 4,   8, 4009, 4057, 4256 },
        new[] { 4,  15, 4016, 4070, 4262 },
        new[] { 5,  10, 4011, 4058, 4253 },
        new[] { 5,  18, 4019, 4071, 4259 },
        new[] { 6,  12, 4013, 4059, 4254 },
        new[] { 6,  17, 4018, 4072, 4260 },
        new[] { 4046, 4047, 4239, 4302 },
        new[] { 4046, 4049, 4240, 4303 },
        new[] { 25, 4211, 4304 },
        new[] { 25, 4212, 4305 },
        new[] { 24, 4215, 4306 },
        new[] { 23, 4190, 4307 },
        new[] { 4218, 4308 },
    };
    /// <summary>
    /// Maps these job ids to the id that appears in _todas, so _eu can be looked up in an evolution
    /// line.
    /// </summary>
    private static readonly Dictionary<int, int> _estilo2 = new()
    {
        [4060] = 4054, [4061] = 4055, [4062] = 4056, [4063] = 4057, [4064] = 4058, [4065] = 4059,
        [4073] = 4066, [4074] = 4067, [4075] = 4068, [4076] = 4069, [4077] = 4070, [4078] = 4071, [4079] = 4072,
    };

    // Ação no .act: idx*8 + direção.
    private static readonly (string Nome, int Idx)[] _poses =
    {
        ("Parado", 0), ("Andando", 1), ("Sentado", 2), ("Ataque", 10),
    };

    // Destaque da opção escolhida.
    private static readonly Color _realce = new("f2c14e"), _realceTxt = new("2a1d05");

    // ── Abrir ───────────────────────────────────────────────────────────────
    /// <summary>Abre o provador. <paramref name="atual"/> é o que o servidor diz estar vestido: "job.estilo".</summary>
    public static void Abrir(Node perto, string? atual)
    {
        // IsInstanceValid guards against a previous window already freed by the engine.
        if (_janela != null && GodotObject.IsInstanceValid(_janela)) _janela.Close();
        var tree = perto.GetTree();
        var hud = tree.Root.FindChild("HudRoot", true, false) as Control;
        var visual = EstilistaWindow.Visual?.Invoke();
        // Without the HUD root to attach to or the character's look there is nothing to show, so
        // the window is not created.
        if (hud == null || visual == null) return;

        var v = visual.Value;
        _janela = new RoupaWindow { Title = Lang.T("Trocador de Visual"), V3 = true, _job = v.Item1, _sex = v.Item2, _hair = v.Item3, _hairColor = v.Item4, _clothes = v.Item5,
            _eu = _estilo2.TryGetValue(v.Item1, out var uj) ? uj : v.Item1 };
        // Mostra as roupas de trás para frente, começando pela do próprio personagem.
        var po = _todas.FirstOrDefault(p => Array.IndexOf(p, _janela._eu) >= 0);
        // Walking the line from the player's index down to 0 gives, for a job at index 3 of {1, 7,
        // 4008, 4054, 4252}, the options 4054, 4008, 7, 1.
        if (po != null)
            for (int i = Array.IndexOf(po, _janela._eu); i >= 0; i--) _janela._opcoes.Add(po[i]);
        // A job outside every line still gets one option, itself.
        if (_janela._opcoes.Count == 0) _janela._opcoes.Add(_janela._eu);

        // "4008.1" gives job 4008 and style 1; a null, empty or unparsable part becomes 0.
        var partes = (atual ?? "").Split('.');
        int atualJob = partes.Length != 0 && int.TryParse(partes[0], out var pj) ? pj : 0;
        int atualEst = partes.Length > 1 && int.TryParse(partes[1], out var pe) ? pe : 0;
        // A tela começa no que está vestido; se não for uma das opções, na própria classe.
        _janela._atual = atualJob > 0 && _janela._opcoes.Contains(atualJob) ? (atualJob, atualEst) : (_janela._eu, 0);
        // The selection starts equal to what is worn, so Confirm starts disabled.
        _janela._escolhido = _janela._atual;
        _janela.AcharEstilos2();
        _janela.LerFavoritos();
        // These three reads must happen before Montar, which draws from _estilos2, _favoritos,
        // _fundo and _pose.
        _janela.LerPalco();
        // Com --roupacomparar abre já comparando, na pose de ataque e com a roupa mais antiga escolhida.
        bool depuracao = OS.GetCmdlineUserArgs().Concat(OS.GetCmdlineArgs()).Contains("--roupacomparar");

        // _opcoes[^1] is the first class of the line, the oldest outfit.
        if (depuracao) { _janela._comparar = true; _janela._pose = 3; _janela._escolhido = (_janela._opcoes[^1], 0); }
        // The window must be in the tree before Montar and Open; the size set in Montar is then
        // used to centre it.
        hud.AddChild(_janela);
        _janela.Montar();
        _janela.Open();
        var visto = UiTheme.ViewSize(_janela);
        // Max with zero keeps the top-left corner on screen when the view is smaller than the
        // window.
        _janela.Position = ((visto - _janela.Size) / 2f).Max(Vector2.Zero);
    }

    public override void Close()
    {
        // The server callback is cleared so a late reply cannot touch this closed window.
        base.Close();
        if (_janela == this) _janela = null;
        CoresLivres.RespostaVisual = null;
        QueueFree();
    }

    // ── Montagem ─────────────────────────────────────────────────────────────
    public override void _Process(double delta)
    {
        // The frame index in QuadroDaPose comes from _t, so both animated panels are redrawn each
        // frame.
        _t += delta;
        _palco?.QueueRedraw();
        _lado?.QueueRedraw();
    }

    private bool TemEstilo2(int job) => _estilos2.Contains(job);
    /// <summary>
    /// An option gets a second style only if its style-1 sprite exists and its signature is nonzero
    /// and unlike every base body and every earlier accepted style 2; HashSet.Add returning false
    /// marks a repeat.
    /// </summary>
    private void AcharEstilos2()  // compara o desenho de cada estilo 2 com os já vistos
    {
        var desenhos = new HashSet<long>();

        foreach (var o in _opcoes)
            desenhos.Add(Assinatura(o));
        foreach (var o in _opcoes)
        {
            // Options below 4054 are never checked for a second style.
            if (o < 4054) continue;
            if (EvneVik.Data.SpritePaths.RoupaPath(o, _sex, 1) == null) continue;
            var assin = Assinatura(o, 1);
            Log.Info($"[roupa] {o} estilo 2: {(assin == 0 ? "sem desenho" : desenhos.Contains(assin) ? "repetido" : "novo")}");
            if (assin != 0 && desenhos.Add(assin)) _estilos2.Add(o);
        }
    }

    // Caminho do corpo de uma peça: o spr do estilo pedido, ou o corpo padrão se não houver.
    private string? CaminhoCorpo(int job, int estilo) =>
        (estilo == 0 ? null : SpritePaths.RoupaPath(job, _sex, estilo)) ?? SpritePaths.BodyPath(job, _sex);

    // Número que identifica o desenho: tamanho e pixels do primeiro quadro parado. Paleta não conta.
    private long Assinatura(int job, int estilo = 0)
    {
        // Unlike CaminhoCorpo there is no fallback here: a missing style sprite yields 0, which
        // AcharEstilos2 treats as no drawing.
        string? corpo = estilo != 0 ? SpritePaths.RoupaPath(job, _sex, estilo) : SpritePaths.BodyPath(job, _sex);
        if (corpo == null) return 0;
        var spr = ResourceCache.GetSpr(SpritePaths.SprDaPeca(corpo)); var act = ResourceCache.GetAct(corpo + ".act");
        if (spr == null || act == null) return 0;
        // Action 0, frame 0 of the body, unmirrored, is hashed, so two sprites that differ only in
        // later frames count as equal.
        var (f, local, espelhado, _) = QuadroBoneco(act, spr, 0, 0, false);
        if (f == null) return 0;
        // Width and height are mixed in first, then every pixel index with xor-and-multiply;
        // unchecked lets the product wrap.
        long h = unchecked(1469598103934665603L ^ (f.Width * 31 + f.Height));
        foreach (var b in f.Indices) h = unchecked((h ^ b) * 1099511628211L);
        // 0 is reserved for "no drawing", so a hash of 0 is reported as 1.
        return h == 0 ? 1 : h;
    }

    // Grupo de ações e quadro da pose escolhida; Parado e Sentado ficam no primeiro quadro.
    private (int Grupo, int Quadro) QuadroDaPose(int job, int estilo, int pose)
    {
        // Actions are stored eight per pose, one per direction; the count and speed are read from
        // direction 0 of the group.
        int idx = _poses[pose].Idx;
        string? corpo = CaminhoCorpo(job, estilo);
        var act = corpo == null ? null : ResourceCache.GetAct(corpo + ".act");
        // A missing .act or a pose group past the end falls back to group 0, frame 0.
        if (act == null || idx * 8 >= act.Actions.Count) return (0, 0);
        var action = act.Actions[idx * 8];
        int quadros = idx == 0 || idx == 2 ? 1 : Math.Max(1, action.Frames.Length);
        float ms = Math.Max(40f, action.DelayMs);
        // The returned group is the pose index, not the action index; Boneco multiplies it by 8
        // and adds the direction. With _t = 1.0 s, 100 ms per frame and 8 frames: 1000 / 100 = 10,
        // 10 % 8 = frame 2. Delays under 40 ms are raised to 40.
        return (idx, (int)(_t * 1000 / ms) % quadros);
    }

    // Monta o boneco (corpo + cabeça) num quadro de 150x150 e guarda por classe, estilo, direção, pose e quadro.
    private ImageTexture Boneco(int job, int estilo, int dir, int grupo = 0, int quadro = 0)
    {
        var k = (job, estilo, dir, grupo, quadro);
        // Results are never evicted, so each distinct key is composed only once per window.
        if (_bonecos.TryGetValue(k, out var marcado)) return marcado;

        string? corpo = estilo != 0 ? SpritePaths.RoupaPath(job, _sex, estilo) : null;
        // A missing style sprite falls back to the base body, while corpo stays null so the base
        // palette is chosen below.
        string? superior = corpo ?? SpritePaths.BodyPath(job, _sex);
        var chapeu = SpritePaths.HeadPath(_hair, _sex, job);
        var img = Image.CreateEmpty(Tela, TelaAlt, false, Image.Format.Rgba8);

        var spr = superior != null ? ResourceCache.GetSpr(SpritePaths.SprDaPeca(superior)) : null;
        var act = superior != null ? ResourceCache.GetAct(superior + ".act") : null;
        var head = chapeu != null ? ResourceCache.GetSpr(SpritePaths.SprDaPeca(chapeu)) : null;
        var headAct = chapeu != null ? ResourceCache.GetAct(chapeu + ".act") : null;
        // Action index = group * 8 + direction; pose 3 (group 10) facing direction 3 is action 83.
        int ação = grupo * 8 + dir;
        // Parado e Sentado usam só o primeiro quadro da cabeça.
        bool parado = grupo == 0 || grupo == 2;

        // With no usable body sprite the canvas stays transparent and the empty texture is still
        // cached.
        if (spr != null && act != null)
        {
            // The palette file matches the sprite actually used; when it cannot be loaded the
            // sprite's embedded palette is used.
            var pal = ResourceCache.GetPalette(corpo != null ? SpritePaths.RoupaPalette(job, _sex, estilo, _clothes) : SpritePaths.BodyPalette(job, _clothes, _sex)) ?? spr.Palette;
            var bodyFrame = QuadroBoneco(act, spr, ação, quadro, false);
            if (bodyFrame.Sprite != null)
            {
                Pintar(img, bodyFrame.Sprite, bodyFrame.Offset, bodyFrame.Espelhado, pal, Tela / 2, Cy);
                if (head != null && headAct != null)
                {
                    var hairPal = ResourceCache.GetPalette(SpritePaths.HairPalette(_hair, _hairColor, _sex, job)) ?? head.Palette;
                    // The head frame wraps around its own count instead of clamping, since head
                    // and body frame counts can differ.
                    var hairFrame = QuadroBoneco(headAct, head, ação, parado ? 0 : quadro, true);
                    if (hairFrame.Sprite != null)
                    {
                        var final = hairFrame.Offset;
                        // A cabeça encaixa no ponto de fixação do corpo.
                        if (bodyFrame.Ponto is { } ponto && hairFrame.Ponto is { } cabeça)
                            final += ponto - cabeça;
                        Pintar(img, hairFrame.Sprite, final, hairFrame.Espelhado, hairPal, Tela / 2, Cy);
                    }
                }
            }
        }

        return _bonecos[k] = ImageTexture.CreateFromImage(img);
    }

    private static (Spr.Frame? Sprite, Vector2I Offset, bool Espelhado, Vector2I? Ponto) QuadroBoneco(Act act, Spr spr, int ação, int quadro, bool chapéu)
    {
        if (act.Actions.Count == 0) return (null, default, false, null);
        // Action fallback: the requested index if it exists, otherwise the same direction in group
        // 0 (83 % 8 = 3), otherwise action 0.
        int i = ação < act.Actions.Count ? ação : ação % 8 < act.Actions.Count ? ação % 8 : 0;
        var frames = act.Actions[i].Frames;
        if (frames.Length == 0) return (null, default, false, null);
        // Body frames clamp to the last frame; head frames wrap with modulo.
        var f = frames[chapéu ? quadro % frames.Length : Math.Min(quadro, frames.Length - 1)];
        // Only the first layer of type 0 whose sprite index exists in the sprite file is drawn;
        // other layers are ignored.
        var l = f.Layers.FirstOrDefault(x => x.SprIndex >= 0 && x.SprType == 0 && x.SprIndex < spr.IndexedFrames.Count);
        if (l == null) return (null, default, false, null);
        // Only the first attach point of the frame is returned; a frame without one gives null and
        // the head is not shifted.
        return (spr.IndexedFrames[l.SprIndex], new Vector2I(l.X, l.Y), l.Mirror, f.AttachPoints.Length == 0 ? null : f.AttachPoints[0]);
    }

    private static void Pintar(Image img, Spr.Frame f, Vector2I off, bool esp, byte[]? pal, int cx, int cy)
    {
        if (pal == null || pal.Length < 1024) return;     // sem paleta não tem cor — melhor nada que pintar tudo como índice
        // The frame is centred on the anchor plus the layer offset, so x0 and y0 are its top-left
        // corner on the canvas.
        int x0 = cx + off.X - f.Width / 2, y0 = cy + off.Y - f.Height / 2;
        for (int y = 0; y < f.Height; y++)
            for (int x = 0; x < f.Width; x++)
            {
                int px = f.Indices[y * f.Width + x];
                // Palette index 0 is treated as transparent.
                if (px == 0) continue;
                // Mirroring reads columns right to left while still writing left to right.
                int sx = x0 + (esp ? f.Width - 1 - x : x), sy = y0 + y;
                // Pixels falling outside the canvas are dropped instead of failing.
                if (sx < 0 || sy < 0 || sx >= img.GetWidth() || sy >= img.GetHeight()) continue;
                // Each index reads four palette bytes at px*4, uses the first three as RGB, and
                // forces alpha to 1.
                img.SetPixel(sx, sy, new Color(pal[px * 4] / 255f, pal[px * 4 + 1] / 255f, pal[px * 4 + 2] / 255f, 1));
            }
    }

    /// <summary>
    /// Names the evolution step of a job from its position and the length of its line: in a
    /// five-step line position 2 is "Transclasse", in a three-step line position 2 is "4ª classe".
    /// A job outside every line is labelled as the player's class.
    /// </summary>
    private string Nivel(int job)
    {
        var po = _todas.FirstOrDefault(p => Array.IndexOf(p, job) >= 0);
        if (po == null) return Lang.T("Sua classe");
        int pos = Array.IndexOf(po, job);
        var base6 = new[] { "1ª classe", "2ª classe", "4ª classe" };
        var base2 = new[] { "1ª classe", "4ª classe" };
        var t5 = new[] { "1ª classe", "2ª classe", "3ª classe", "4ª classe" };
        var t7 = new[] { "1ª classe", "2ª classe", "Transclasse", "3ª classe", "4ª classe" };
        // Lines of length 2, or any length not listed, use the two-label set; the position is
        // clamped to the last label.
        string[] lado = po.Length == 3 ? base6 : po.Length == 4 ? t5 : po.Length == 5 ? t7 : base2;
        return Lang.T(lado[Math.Min(pos, lado.Length - 1)]);
    }
    private static string Nome(int job) => Lang.T(JobNames.Get(job));
    /// <summary>
    /// Style 1 adds a translated "(estilo 2)" suffix to the class name.
    /// </summary>
    private string Nome((int Job, int Estilo) e) => Nome(e.Job) + (e.Estilo != 0 ? " " + Lang.T("(estilo 2)") : "");
    /// <summary>
    /// Config section per account and character name; '/' is replaced with '_' before use as a
    /// section key.
    /// </summary>
    private static string AtualChave => $"{Session.AccountId}_{(Session.Current?.Name ?? "").Replace('/', '_')}";

    // ── Favoritos (por personagem) ──────────────────────────────────────────
    private const string _arq = "user://roupa_da_classe.cfg";
    /// <summary>
    /// A missing or unreadable file leaves the favourites empty; unparsable entries are skipped.
    /// </summary>
    private void LerFavoritos()
    {
        var cf = new ConfigFile(); if (cf.Load(_arq) != Error.Ok) return;
        foreach (var p in ((string)cf.GetValue(AtualChave, "favoritos", "")).Split(',', StringSplitOptions.RemoveEmptyEntries))
            if (int.TryParse(p, out var v)) _favoritos.Add(v);
    }

    /// <summary>
    /// Stage and pose are shared by all characters under "geral" and are clamped to the five
    /// backgrounds and the pose list.
    /// </summary>
    private void LerPalco()
    {
        var cf = new ConfigFile(); if (cf.Load(_arq) != Error.Ok) return;
        _fundo = Math.Clamp((int)cf.GetValue("geral", "palco", 1), 0, 4);
        _pose = Math.Clamp((int)cf.GetValue("geral", "pose", 1), 0, _poses.Length - 1);
    }
    private void Guardar()
    {
        // Loading first keeps other characters' sections when saving; a failed load just starts an
        // empty file.
        var cf = new ConfigFile(); cf.Load(_arq);
        cf.SetValue(AtualChave, "favoritos", string.Join(',', _favoritos));
        cf.SetValue("geral", "palco", _fundo);
        cf.SetValue("geral", "pose", _pose);
        cf.Save(_arq);
    }
    private void Favoritar(int job)
    {
        // Remove returning false means the job was not a favourite, so it is added; the same star
        // toggles both styles of a job.
        if (!_favoritos.Remove(job)) _favoritos.Add(job);
        Guardar();
    }

    // ── Janela ──────────────────────────────────────────────────────────────
    private void Montar()
    {
        // Height budget: 640 - 36 - 56 - 8 = 540 for the side list; the stage gets 540 - 70 = 470
        // and the side list is 1000 - 428 - 14 = 558 wide.
        Size = new Vector2(Larg, Alt);
        float subH = 36f;  // topo dos painéis
        float abaixoLados = Alt - subH - BarraControles - 8f;   // área útil para palco/preview, deixa 8px de respiro
        float prevW = 428f;
        float ladoW = Larg - prevW - Betw;
        float ladoH = abaixoLados - Cab;

        _palco = new PreviewArea { Position = new Vector2(Betw, subH), Size = new Vector2(Coluna, ladoH), ClipContents = true,
            OnDesenhar = PintarPalco, OnGirar = Girar, TooltipText = Lang.T("Arraste o boneco para girar") };
        AddChild(_palco);

        // [ < ] e [ > ] sobre o palco, nos cantos de baixo
        var giroEsq = new GiroButton(this, true) { Position = new Vector2(26, subH + ladoH - 56), Size = new Vector2(44, 44) };
        var giroDir = new GiroButton(this, false) { Position = new Vector2(358, subH + ladoH - 56), Size = new Vector2(44, 44) };
        giroEsq.TooltipText = giroDir.TooltipText = Lang.T("Girar");
        AddChild(giroEsq); AddChild(giroDir);

        // The pose and background controls sit 8 px under the stage, in the 62 px band above the
        // bottom bar.
        _controles = new PreviewArea { Position = new Vector2(Betw, subH + ladoH + 8), Size = new Vector2(Coluna, 62),
            OnDesenhar = PintarControles };
        AddChild(_controles);

        _lado = new PreviewArea { Position = new Vector2(prevW, subH), Size = new Vector2(ladoW, abaixoLados), OnDesenhar = PintarLado };
        AddChild(_lado);

        float yBarra = 592f;
        // Selects the player's own job at style 0; Confirm still has to be pressed.
        var equip = EstiloV3.BotaoV3(Lang.T("Usar a roupa da minha classe"), () => Escolher(_eu, 0));
        equip.Position = new Vector2(Betw, yBarra); equip.Size = new Vector2(230, 38);
        AddChild(equip);

        // A decorative icon only: it ignores the mouse and has no action.
        var reset = new TextureRect { Texture = ResourceCache.GetTexture(LoginScreen.UiDir + "item\\화려한거울.bmp"),
            Position = new Vector2(258, yBarra + 7), Size = new Vector2(24, 24), ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
            StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered, MouseFilter = MouseFilterEnum.Ignore, TextureFilter = CanvasItem.TextureFilterEnum.Nearest };
        AddChild(reset);

        _info = new Label { Position = new Vector2(290, yBarra), Size = new Vector2(412, 38),
            VerticalAlignment = VerticalAlignment.Center, AutowrapMode = TextServer.AutowrapMode.WordSmart, MouseFilter = MouseFilterEnum.Ignore };
        _info.AddThemeFontOverride("font", F(700)); _info.AddThemeFontSizeOverride("font_size", 11);
        AddChild(_info);
        // The third argument of BotaoV3 is set only for this button and not for the equip button.
        _confirmar = BotaoV3(Lang.T("Confirmar"), Confirmar, true);
        _confirmar.Position = new Vector2(716, yBarra); _confirmar.Size = new Vector2(270, 38);
        AddChild(_confirmar);

        // Resposta do servidor à troca de roupa.
        CoresLivres.RespostaVisual = (ok, msg) =>
        {
            // The delegate can outlive the node, so a freed window ignores the reply.
            if (!IsInstanceValid(this)) return;
            _esperando = false;
            if (ok)
            {
                Hud.Instance?.Toast(Lang.F("Roupa trocada: {0}. Todo mundo ja ve.", Nome(_escolhido)), new Color(0.6f, 0.9f, 0.6f, 1f), "!");
                // On success the window closes, which also clears this callback.
                Close();
                return;
            }
            // A null message from the server becomes a generic translated failure text.
            _erro = Lang.T(msg ?? "Nao deu para trocar a roupa.");
            Atualizar();
        };
        Atualizar();
    }

    private void Escolher(int job, int estilo)
    {
        _escolhido = (job, estilo);
        // A new selection clears any error from a previous attempt.
        _erro = null;
        Atualizar();
    }

    public void Girar(int passo)
    {
        // Adding 8 keeps the result non-negative: from direction 0 a step of -1 gives (0 - 1 + 8)
        // % 8 = 7.
        _dir = (_dir + passo + 8) % 8;
        _palco.QueueRedraw();
    }

    private void Atualizar()
    {
        _palco?.QueueRedraw();
        _lado?.QueueRedraw();
        _controles?.QueueRedraw();
        // Before Montar creates the controls only the redraws run.
        if (_confirmar == null) return;
        bool mudou = _escolhido != _atual;
        bool minha = _escolhido.Job == _eu && _escolhido.Estilo == 0;
        // Confirm is disabled while waiting or while the selection equals what is worn.
        _confirmar.Disabled = !mudou || _esperando;
        _confirmar.Text = !mudou ? Lang.T("Vestindo agora") : minha ? Lang.T("Voltar a minha roupa") : Lang.F("Vestir {0}", Nome(_escolhido));
        // Message priority: error, then waiting, then "no earlier outfits" (single option without
        // style 2), then unchanged, then returning to own outfit, then the chosen outfit name.
        _info.Text = _erro ?? (_esperando ? Lang.T("Trocando...")
            : _opcoes.Count <= 1 && !TemEstilo2(_eu) ? Lang.T("Sua classe nao tem roupas anteriores para vestir.")
            : !mudou ? Lang.T("Item vitalicio: trocar de roupa nao custa nada.")
            : minha ? Lang.T("Volta para a roupa da sua classe.")
            : Lang.F("Vai vestir a roupa de {0}. Voce continua {1}.", Nome(_escolhido), Nome(_eu)));
        _info.AddThemeColorOverride("font_color", _erro != null ? Vermelho : Apagado);
    }

    private void Confirmar()
    {
        // Ignores repeated clicks while a request is pending or nothing changed.
        if (_esperando || _escolhido == _atual) return;
        _esperando = true;
        _erro = null;
        // The request is a chat command with job and style; the answer arrives later through
        // RespostaVisual.
        CoresLivres.Enviar?.Invoke($"@lumicores visual {_escolhido.Job} {_escolhido.Estilo}");
        Atualizar();
    }

    private static Texture2D? Ui(string arquivo) => ResourceCache.GetTexture(LoginScreen.UiDir + "styleshop\\" + arquivo + ".bmp");
    private static Texture2D? Fundo(int n) => ResourceCache.GetTexture($"{LoginScreen.UiDir}basic_interface\\dressroomback_{n}.bmp");

    // Texto numa pílula arredondada.
    private static void Pilula(PreviewArea a, Rect2 r, string s, Color fundo, Color letra, int tam = 10)
    {
        // A corner radius of half the height makes the box a pill.
        a.DrawStyleBox(Caixa(fundo, fundo.Darkened(0.15f), 1, (int)(r.Size.Y / 2)), r);
        // Adding 0.38 of the font size to the vertical middle places the baseline so the text
        // looks vertically centred.
        a.DrawString(F(800), new Vector2(r.Position.X, r.Position.Y + r.Size.Y / 2 + tam * 0.38f), s, HorizontalAlignment.Center, r.Size.X, tam, letra);
    }
    // Largura de uma linha de texto na fonte e tamanho pedidos.
    private static float Largura(string s, int tam, int peso = 800) => F(peso).GetStringSize(s, HorizontalAlignment.Left, -1, tam).X;

    private static void Cobrir(PreviewArea a, Texture2D t, Rect2 r)
    {
        // Preenche o painel recortando pelo aspect do alvo, sem deformar a imagem.
        var ts = t.GetSize();
        // The larger ratio fills both sides; an 800x600 image in a 400x470 panel scales by 0.783,
        // so a 510.6x600 region centred at x 144.7 is sampled and the sides are cropped.
        var escala = Mathf.Max(r.Size.X / ts.X, r.Size.Y / ts.Y);
        var area = r.Size / escala;
        a.DrawTextureRectRegion(t, r, new Rect2((ts - area) / 2, area));
    }

    private void PintarPalco(PreviewArea a)
    {
        var r = new Rect2(Vector2.Zero, a.Size);
        // Background index n selects dressroomback_n; when it is missing a flat dark colour is
        // drawn.
        var fundo = Fundo(_fundo);
        if (fundo != null) Cobrir(a, fundo, r);
        else a.DrawRect(r, new Color("141b2e"));
        float chao = a.Size.Y * 0.85f;

        // Compare draws two dolls only when they differ; otherwise one larger doll is centred.
        if (_comparar && _atual != _escolhido)
        {
            PintarBoneco(a, _atual, a.Size.X * 0.27f, chao, 1.9f, new Color(1f, 1f, 1f, 0.6f), Lang.T("Agora"));
            PintarBoneco(a, _escolhido, a.Size.X * 0.73f, chao, 1.9f, Colors.White, Lang.T("Escolhida"));
        }
        else PintarBoneco(a, _escolhido, a.Size.X / 2f, chao, 2.4f, Colors.White, null);

        // Cabeçalho com ícone, nome da classe e nível da roupa.
        var e = _escolhido;
        string nome = Nome(e.Job);
        // The style label appears only for jobs with a second style and shows 1 or 2.
        string sub = Nivel(e.Job) + (TemEstilo2(e.Job) ? " - " + Lang.F("Estilo {0}", e.Estilo + 1) : "");
        float larg = Mathf.Max(Largura(nome, 15, 900), Largura(sub, 11, 700)) + 64f;
        // The header grows to the wider of its two texts plus icon space, but never past the panel
        // width minus margins.
        var cab = new Rect2(12, 12, Mathf.Min(larg, a.Size.X - 24), 48);
        a.DrawStyleBox(Caixa(new Color(0.04f, 0.06f, 0.12f, 0.8f), new Color(1f, 1f, 1f, 0.12f), 1, 10), cab);
        var icone = IconeDaClasse(e.Job);
        if (icone != null) a.DrawTextureRect(icone, new Rect2(cab.Position + new Vector2(9, 9), new Vector2(30, 30)), false);
        a.DrawString(F(900), cab.Position + new Vector2(48, 22), nome, HorizontalAlignment.Left, cab.Size.X - 56, 15, Colors.White);
        a.DrawString(F(700), cab.Position + new Vector2(48, 38), sub, HorizontalAlignment.Left, cab.Size.X - 56, 11, new Color("b9c4dd"));

        // Caixa de marcar "Comparar".
        string txt = Lang.T("Comparar");
        float w = Largura(txt, 11) + 36f;
        var btn = new Rect2(a.Size.X - w - 12, 16, w, 26);
        a.DrawStyleBox(Caixa(_comparar ? new Color(Azul, 0.9f) : new Color(0.04f, 0.06f, 0.12f, a.Sobre(btn) ? 0.9f : 0.7f),
            _comparar ? Azul : new Color(1f, 1f, 1f, 0.2f), 1, 13), btn);
        var marca = new Rect2(btn.Position + new Vector2(9, 6), new Vector2(14, 14));
        a.DrawStyleBox(Caixa(_comparar ? Colors.White : new Color(0, 0, 0, 0), new Color(1f, 1f, 1f, 0.7f), 1, 3), marca);
        if (_comparar)
        {
            a.DrawLine(marca.Position + new Vector2(3, 7), marca.Position + new Vector2(6, 10), Azul, 2f, true);
            a.DrawLine(marca.Position + new Vector2(6, 10), marca.Position + new Vector2(11, 4), Azul, 2f, true);
        }
        a.DrawString(F(800), new Vector2(btn.Position.X + 28, btn.Position.Y + 17), txt, HorizontalAlignment.Left, w, 11, Colors.White);
        // Click targets are registered during drawing, since PreviewArea clears them at the start
        // of every draw.
        a.Alvo(btn, () => { _comparar = !_comparar; Atualizar(); });

        // Uma bolinha por direção, a atual em destaque.
        for (int i = 0; i < 8; i++)
            a.DrawCircle(new Vector2(a.Size.X / 2 - 42 + i * 12, a.Size.Y - 14), 3.5f, i == _dir ? _realce : new Color(1f, 1f, 1f, 0.3f));
        // The border is drawn last so it stays above the background and dolls.
        a.DrawStyleBox(Caixa(new Color(0, 0, 0, 0), Linha, 1, 10), r);
    }

    private void PintarBoneco(PreviewArea a, (int Job, int Estilo) e, float x, float chao, float escala, Color cor, string? legenda)
    {
        var (grupo, quadro) = QuadroDaPose(e.Job, e.Estilo, _pose);
        var boneco = Boneco(e.Job, e.Estilo, _dir, grupo, quadro);
        // Scaling Y by 0.28 turns the circle into a flat shadow ellipse; the transform is reset
        // before the doll is drawn.
        a.DrawSetTransform(new Vector2(x, chao), 0f, new Vector2(1f, 0.28f));
        a.DrawCircle(Vector2.Zero, 18f * escala, new Color(0, 0, 0, 0.35f * cor.A));
        a.DrawSetTransform(Vector2.Zero, 0f, Vector2.One);
        var tamanho = new Vector2(Tela, TelaAlt) * escala;
        // The top is chao - Cy * escala, so canvas row Cy lands on the floor; at scale 2.4 the 360
        // px doll starts 292.8 px above it. The colour tints and fades the doll.
        a.DrawTextureRect(boneco, new Rect2(new Vector2(x - tamanho.X / 2, chao - Cy * escala), tamanho), false, cor);
        if (legenda == null) return;
        float w = Largura(legenda, 10) + 18f;
        Pilula(a, new Rect2(x - w / 2, chao + 12, w, 18), legenda, new Color(0, 0, 0, 0.65f), Colors.White, 10);
    }

    // Lista das roupas que dá para vestir (favoritas primeiro): ícone, nome, nível e a estrela de favorita.
    private void PintarLado(PreviewArea a)
    {
        a.DrawString(F(900), new Vector2(4, 20), Lang.T("Roupas disponiveis"), HorizontalAlignment.Left, a.Size.X - 8, 14, Tinta);
        // Jobs with a second style become two rows; OrderByDescending is stable, so favourites
        // move first while both groups keep option order.
        var lista = _opcoes.SelectMany(j => TemEstilo2(j) ? new[] { (j, 0), (j, 1) } : new[] { (j, 0) })
            .OrderByDescending(e => _favoritos.Contains(e.Item1)).ToList();
        float y = 34f, h = 52f;
        foreach (var e in lista)
        {
            // Rows that would overflow the panel are not drawn and cannot be clicked; there is no
            // scrolling.
            if (y + h > a.Size.Y) break;
            var r = new Rect2(0, y, a.Size.X - 4, h - 6);
            bool esc = e == _escolhido, sobre = a.Sobre(r);
            a.DrawStyleBox(Caixa(esc ? new Color(_realce, 0.25f) : sobre ? C("f4f8fe") : Papel, esc ? _realce : Linha, esc ? 2 : 1, 8), r);
            if (IconeDaClasse(e.Item1) is { } ic) a.DrawTextureRect(ic, new Rect2(r.Position + new Vector2(8, 8), new Vector2(30, 30)), false);
            a.DrawString(F(900), r.Position + new Vector2(48, 20), Nome(e), HorizontalAlignment.Left, r.Size.X - 90, 12, Tinta);
            // Marks the row equal to the worn job and style.
            a.DrawString(F(700), r.Position + new Vector2(48, 36), Nivel(e.Item1) + (e == _atual ? "  ·  " + Lang.T("vestindo") : ""), HorizontalAlignment.Left, r.Size.X - 90, 10, Apagado);
            var estrela = new Rect2(r.End.X - 32, r.Position.Y + 10, 24, 24);
            bool fav = _favoritos.Contains(e.Item1);
            a.DrawString(F(900), new Vector2(estrela.Position.X, estrela.End.Y - 5), fav ? "★" : "☆", HorizontalAlignment.Center, estrela.Size.X, 18, fav ? _realce : Apagado);
            int job = e.Item1, estilo = e.Item2;
            // Locals are copied so each closure keeps its own row's values.
            a.Alvo(r, () => Escolher(job, estilo));
            // The star target is registered after the row target and PreviewArea tests targets
            // last-first, so clicking the star toggles the favourite without selecting the row.
            a.Alvo(estrela, () => { Favoritar(job); Atualizar(); });
            y += h;
        }
    }

    private void PintarControles(PreviewArea a)
    {
        a.DrawString(F(700), new Vector2(0, 19), Lang.T("Pose"), HorizontalAlignment.Left, 50, 11, Apagado);
        float x = 50f;
        for (int i = 0; i < _poses.Length; i++)
        {
            int pose = i;
            string nome = Lang.T(_poses[i].Nome);
            var r = new Rect2(x, 2, Largura(nome, 11) + 22, 24);
            Chip(a, r, nome, i == _pose);
            // Resetting _t restarts the new pose from its first frame; the pose is saved for all
            // characters.
            a.Alvo(r, () => { _pose = pose; _t = 0; Guardar(); Atualizar(); });
            x += r.Size.X + 6;
        }

        a.DrawString(F(700), new Vector2(0, 52), Lang.T("Palco"), HorizontalAlignment.Left, 50, 11, Apagado);
        // Five thumbnails, matching the 0..4 range clamped in LerPalco.
        for (int n = 0; n < 5; n++)
        {
            int fundo = n;
            var r = new Rect2(50 + n * 52, 34, 46, 28);
            var t = Fundo(n);
            if (t != null) Cobrir(a, t, r.Grow(-2));
            // The selected background gets the highlight colour and a 2 px border; hovering gives
            // a blue 1 px border.
            a.DrawStyleBox(Caixa(new Color(0, 0, 0, 0), n == _fundo ? _realce : a.Sobre(r) ? Azul : Linha, n == _fundo ? 2 : 1, 6), r);
            a.Alvo(r, () => { _fundo = fundo; Guardar(); Atualizar(); });
        }
    }

    private void Chip(PreviewArea a, Rect2 r, string s, bool on)
    {
        bool sobre = a.Sobre(r);
        a.DrawStyleBox(Caixa(on ? Azul : C("eef3fa"), on ? C("2f5fb8") : sobre ? Azul : Linha, 1, (int)(r.Size.Y / 2)), r);
        a.DrawString(F(800), new Vector2(r.Position.X, r.Position.Y + r.Size.Y / 2 + 4), s, HorizontalAlignment.Center, r.Size.X, 11, on ? Colors.White : Tinta);
    }

    // Botão redondo de girar, com as setas do styleshop; sem a imagem, desenha < ou >.
    private sealed partial class GiroButton : Control
    {
        private readonly RoupaWindow _d; private readonly bool _esq; private bool _sobre;
        public GiroButton() { }
        public GiroButton(RoupaWindow d, bool esq) { _d = d; _esq = esq; MouseDefaultCursorShape = CursorShape.PointingHand; }
        public override void _Draw()
        {
            DrawCircle(Size / 2, Size.X / 2, _sobre ? new Color(0.15f, 0.2f, 0.36f, 0.9f) : new Color(0.04f, 0.06f, 0.12f, 0.7f));
            // Picks the left or right arrow image and its hover variant from the styleshop folder.
            var t = Ui(_esq ? (_sobre ? "btn_rotatearrow_l_over" : "btn_rotatearrow_l_out") : (_sobre ? "btn_rotatearrow_r_over" : "btn_rotatearrow_r_out"));
            if (t != null) DrawTextureRect(t, new Rect2((Size - t.GetSize()) / 2, t.GetSize()), false);
            else DrawString(F(900), new Vector2(0, Size.Y / 2 + 6), _esq ? "<" : ">", HorizontalAlignment.Center, Size.X, 16, Colors.White);
        }
        public override void _GuiInput(InputEvent e)
        {
            if (e is InputEventMouseButton mb && mb.Pressed && mb.ButtonIndex == MouseButton.Left)
            { SoundManager.PlayButton(true); _d.Girar(_esq ? 1 : -1); AcceptEvent(); }
        }
        /// <summary>
        /// Notification 41 turns the hover look on and 42 turns it off, each followed by a redraw.
        /// </summary>
        public override void _Notification(int what) { if (what == 41) { _sobre = true; QueueRedraw(); } else if (what == 42) { _sobre = false; QueueRedraw(); } }
    }

    // Área desenhada e clicável.
    private sealed partial class PreviewArea : Control
    {
        public Action<PreviewArea>? OnDesenhar;
        /// <summary>
        /// When set, dragging on empty space rotates the doll.
        /// </summary>
        public Action<int>? OnGirar;                               // arrastar e girar o boneco na mão
        private float? _girarDesde;
        public bool Sobre(Rect2 r) => r.HasPoint(_mouse);
        /// <summary>
        /// Targets are rebuilt on every draw, so only what the last draw showed can be clicked.
        /// </summary>
        public override void _Draw() { _hits.Clear(); OnDesenhar?.Invoke(this); }
        private readonly System.Collections.Generic.List<(Rect2, Action)> _hits = new();
        /// <summary>
        /// Starts far off-panel so Sobre is false until the mouse first moves inside.
        /// </summary>
        private Vector2 _mouse = new(-1000, -1000);

        public PreviewArea() { TextureFilter = TextureFilterEnum.Nearest; }
        public void Alvo(Rect2 r, Action a) => _hits.Add((r, a));
        public override void _GuiInput(InputEvent e)
        {
            if (e is InputEventMouseMotion mm)
            {
                _mouse = mm.Position;
                // Shows the hand over a target, the drag cursor on a rotatable panel, and the
                // arrow otherwise.
                MouseDefaultCursorShape = _hits.Any(h => h.Item1.HasPoint(_mouse)) ? CursorShape.PointingHand
                    : (OnGirar != null ? CursorShape.Drag : CursorShape.Arrow);
                // Each 28 px of horizontal drag rotates one step (right gives +1) and moves the
                // origin, so a long drag keeps turning.
                if (_girarDesde is { } desde && OnGirar != null && Mathf.Abs(mm.Position.X - desde) > 28) { OnGirar(mm.Position.X > desde ? 1 : -1); _girarDesde = mm.Position.X; }
                QueueRedraw();
            }
            else if (e is InputEventMouseButton b && b.ButtonIndex == MouseButton.Left)
            {
                // Releasing the button ends any drag.
                if (!b.Pressed) { _girarDesde = null; return; }
                // Targets are tested in reverse so those drawn later, on top, win; the first hit
                // runs and stops handling.
                for (int i = _hits.Count - 1; i >= 0; i--)
                    if (_hits[i].Item1.HasPoint(b.Position)) { SoundManager.PlayButton(true); _hits[i].Item2(); this.AcceptEvent(); return; }
                // A press outside every target starts a drag on panels that can rotate; the event
                // is consumed either way.
                if (OnGirar != null) _girarDesde = b.Position.X;
                AcceptEvent();
            }
        }
        /// <summary>
        /// On notification 42 the hover position and any drag are reset so nothing stays
        /// highlighted or keeps turning.
        /// </summary>
        public override void _Notification(int what) { if (what == 42) { _mouse = new Vector2(-1000, -1000); _girarDesde = null; QueueRedraw(); } }
    }
}
