/*
 * Turns effect keys from EffectDb into child EffectNodes under this manager and drives them every
 * frame. Spawn expands each def into its duplicates and applies the once-per-cast window. Spawn1
 * then works out position, timing, persistence and sound, and builds the node that matches
 * def.Type. _Process shows, places, ticks and frees the children. Tags on the nodes link marked
 * (persistent) effects to the loose ones for the same owner and key. Init must run first, because
 * Spawn returns early while Map is null.
 */
using System;
using System.Collections.Generic;
using EvneVik.Core;
using EvneVik.Game;
using EvneVik.Resources;
using EvneVik.World;
using Godot;
using Vec3 = Godot.Vector3;

namespace EvneVik.Effects;

/// Solta na cena os efeitos do lub. Casts ligam o field do skill.lub.
public partial class EffectManager : Node3D
{
    /// Opacidade dos efeitos em que você mesmo é dono ou alvo.
    public static float OpacidadeMinha = 1f;
    /// Opacidade dos efeitos dos OUTROS.
    public static float OpacidadeAlheia = 1f;
    /// Quem é o jogador local. Até ser entregue, todo efeito conta como alheio.
    public static Func<Game.Entity> Eu = () => null;
    /// Desliga os efeitos avulsos; os persistentes e os marcados continuam.
    public static bool Desligados;

    public static bool Depurar; // log de cada efeito
    public static bool EfeitosMinimos;
    /// <summary>
    /// Spawn clears this on the first matching call, so each setting yields one series of captures.
    /// </summary>
    public static string DepurarFoto; // "fx.png" => tira fotos do viewport ao longo do efeito
    public static string DepurarFotoDe; // só fotografa esta chave
    /// <summary>
    /// Key of the Spawn call being expanded, stamped on each node as Chave so TemDeVez and
    /// TirarAvulsos can match by key; SpawnDef leaves it at whatever the last Spawn set.
    /// </summary>
    string _chaveAtual;

    /// <summary>
    /// Set by Init and cleared in _ExitTree only if it still points to this node.
    /// </summary>
    public static EffectManager Instance { get; private set; }
    public MapView Map { get; private set; }
    public Camera3D Camera;
    /// Em graus; quem controla a câmera entrega.
    public Func<float> CameraYaw = () => 0f;
    public Func<float> CameraPitch = () => 50f;
    public int NivelDaSkill;

    /// <summary>
    /// Maps (identity hash of the def, owner or target id from OnceKey) to the start time in ms of
    /// the last accepted spawn, so oncePerCast defs are skipped within 600 ms.
    /// </summary>
    readonly Dictionary<(int key, uint owner), double> _umaVez = new();
    private static readonly Random _rng = new();
    /// <summary>
    /// True while Spawn loops over the duplicates of a once def it has already checked, so Spawn1
    /// does not check again and drop duplicates 2..n.
    /// </summary>
    bool _umaVezJaConferida;
    /// <summary>
    /// SkillEffects treats a cast as still running while Now is below the value stored for (caster,
    /// skill).
    /// </summary>
    public readonly Dictionary<(uint caster, int skill), double> ConjurouAte = new();
    /// <summary>
    /// Time of the last prune of _umaVez, so pruning runs at most every 5000 ms.
    /// </summary>
    double _umaVezPoda;

    /// <summary>
    /// Milliseconds since engine start; every StartMs and EndMs uses this clock.
    /// </summary>
    public static double Now => Time.GetTicksMsec();
    public static float Rand(double min, double max) => (float)(min + _rng.NextDouble() * (max - min));

    public void Init(MapView map)
    {
        Map = map;
        Instance = this;
        Name = "Effects";
    }

    public override void _ExitTree()
    {
        if (Instance == this) Instance = null;
    }

    /// <summary>
    /// Switching on frees loose effects at once; switching off only lets new ones spawn again.
    /// </summary>
    public void Desligar(bool desligar)
    {
        Desligados = desligar;
        if (!desligar) return;
        foreach (Node n in GetChildren())
            if (n is EffectNode e && !e.Persistent && e.Tag == null) e.QueueFree();
    }

    /// <summary>
    /// Height is sampled at the cell centre and stored negated; ToRo reverses this, e.g. cell
    /// (10,20) at height 3 gives EffPos(10,20,-3) and then Vector3(10.5, 3, 20.5).
    /// </summary>
    public EffPos PositionOf(Entity e) =>
        new(e.CellX, e.CellY, -Map.HeightAt(e.CellX + 0.5f, e.CellY + 0.5f));

    public Vec3 ToRo(EffPos p) => new(p.X + 0.5f, -p.Z, p.Y + 0.5f);

    public void Spawn(string key, EffectContext ctx)
    {
        var list = EffectDb.Get(key);
        if (Depurar)
            Log.Info($"[fx] efeito {key}: {(list != null ? $"{list.Count} parte(s)" : "nao existe na tabela")} dono {ctx.Owner?.Id} em ({ctx.Owner?.CellX},{ctx.Owner?.CellY})");
        if (list == null || Map == null) return;

        // Viewport snapshots are taken at fixed times after the spawn and all saved at 1.8 s;
        // processAlways keeps the timers running while the tree is paused.
        if (Depurar && DepurarFoto != null && (DepurarFotoDe == null || DepurarFotoDe == key))
        {
            var basePng = DepurarFoto; DepurarFoto = null;
            var imgs = new List<(string, Godot.Image)>();
            foreach (var t in new[] { 0.12, 0.30, 0.50, 0.70, 0.90, 1.10, 1.40 })
                GetTree().CreateTimer(t, processAlways: true).Timeout += () =>
                    imgs.Add((basePng.Replace(".png", $"_{(int)(t * 100):000}.png"), GetViewport().GetTexture().GetImage()));
            GetTree().CreateTimer(1.8, processAlways: true).Timeout += () =>
            {
                foreach (var (nome, im) in imgs) im.SavePng(nome);
                Log.Info($"[fx] {imgs.Count} fotos gravadas");
            };
        }

        // A StartMs of zero or less means start now.
        double start = ctx.StartMs > 0 ? ctx.StartMs : Now;

        // efeito avulso sobre um marcado do mesmo dono e chave: só o som
        if (ctx.Owner != null && !ctx.SoSom)
        {
            // A marked persistent effect removes loose copies with the same owner and key. A loose
            // effect that arrives while a marked one exists becomes a sound-only context; fields
            // not copied, such as DurationMs and Params, fall back to their defaults.
            if (ctx.Persistent && ctx.Tag != null) TirarAvulsos(ctx.Owner, key);
            else if (!ctx.Persistent && ctx.Tag == null && TemDeVez(ctx.Owner, key))
                ctx = new EffectContext
                {
                    Owner = ctx.Owner, Other = ctx.Other, Position = ctx.Position,
                    OtherPosition = ctx.OtherPosition, StartMs = ctx.StartMs,
                    DonoId = ctx.DonoId, Silent = ctx.Silent, SoSom = true,
                };
        }
        _chaveAtual = key;
        foreach (var def in list)
        {
            // duplicate -1 means 999 and is then clamped to 60, and 0 or less becomes 1. For
            // example, duplicate 5 with the default spacing starts copies at +0, +200, +400, +600
            // and +800 ms.
            int count = (int)def.N("duplicate", 1);
            if (count == -1) count = 999;
            count = Math.Clamp(count <= 0 ? 1 : count, 1, 60);
            double spacing = def.Has("timeBetweenDupli") ? def.N("timeBetweenDupli", 0) : 200;
            // The once check happens here only for duplicated defs; single-instance defs are
            // checked in Spawn1.
            bool once = count > 1 && (def.Truthy("oncePerCast") || def.Truthy("oncePerCaster"));
            if (once)
            {
                var umaVez = (System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(def),
                              OnceKey(def, ctx));
                // The 600 ms window compares requested start times, not Now.
                if (_umaVez.TryGetValue(umaVez, out double antes) && start - antes < 600) continue;
                _umaVez[umaVez] = start;
            }
            _umaVezJaConferida = once;
            for (int i = 0; i < count; i++) Spawn1(def, ctx, i, start + spacing * i);
            _umaVezJaConferida = false;
        }
    }

    void Spawn1(EffectDef def, EffectContext ctx, int index, double start)
    {
        // An owner that has already been freed drops the effect.
        if (ctx.Owner != null && !GodotObject.IsInstanceValid(ctx.Owner)) return;
        EffPos basePos;
        if (ctx.Position != null) basePos = ctx.Position.Value;
        else if (ctx.Owner != null) basePos = PositionOf(ctx.Owner);
        else return;
        // posDx and posDy move the effect by whole cells and resample the ground height; they are
        // ignored for attachedEntity, because the node follows the entity.
        if (def.Has("posDx") || def.Has("posDy"))
            // com 'attachedEntity' quem manda é a ENTIDADE, não o desvio de célula
            if (!def.Truthy("attachedEntity"))
            {
                float dx = basePos.X + (float)def.N("posDx"), dy = basePos.Y + (float)def.N("posDy");
                basePos = new EffPos(dx, dy, -Map.HeightAt(dx + 0.5f, dy + 0.5f));
            }
        if (def.Has("posRand") && !def.Truthy("attachedEntity"))
        {
            // Adds uniform jitter of up to ±posRand on each axis, then resamples the height.
            float rr = (float)def.N("posRand"),
                  rx = basePos.X + Rand(-rr, rr), ry = basePos.Y + Rand(-rr, rr);
            basePos = new EffPos(rx, ry, -Map.HeightAt(rx + 0.5f, ry + 0.5f));
        }
        EffPos otherPos;
        if (ctx.OtherPosition != null) otherPos = ctx.OtherPosition.Value;
        else if (ctx.Other is { } o && GodotObject.IsInstanceValid(o)) otherPos = PositionOf(o);
        else otherPos = new EffPos(basePos.X - 5, basePos.Y + 5, basePos.Z);

        // The def's duration wins over the context's, and durationRand overrides both; delayStart
        // shifts the start, and an end of -1 means the effect has no fixed end.
        double dur = def.Has("duration") ? def.N("duration") : ctx.DurationMs;
        var durRand = def.Arr("durationRand");
        if (durRand is { Length: 2 }) dur = Rand(durRand[0], durRand[1]);
        start += def.N("delayStart");
        double end = dur > 0 ? start + dur : -1;

        // Persistence comes from the context and can be overridden by repeat. ownLife then clears
        // both persistence and tag, and an SPR with its own duration stops repeating unless the
        // context itself is persistent.
        bool persistent = ctx.Persistent;
        if (def.Has("repeat")) persistent = def.Truthy("repeat");
        string tag = ctx.Tag;
        // own_life: dura e acaba sozinho, sem marca
        if (def.Truthy("ownLife")) { persistent = false; tag = null; }
        // sprite com duração declarada não repete
        if (def.Type == "SPR" && def.Has("duration") && !ctx.Persistent) persistent = false;
        // Following the owner only applies when no explicit position was given.
        bool attached = (def.Truthy("attachedEntity")) && !ctx.Position.HasValue;

        // This covers single-instance once defs and SpawnDef calls, and prunes the table as it
        // goes.
        if (def.Truthy("oncePerCast") || def.Truthy("oncePerCaster"))
            if (!_umaVezJaConferida)
            {
                var k2 = (System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(def), OnceKey(def, ctx));
                if (_umaVez.TryGetValue(k2, out double q2) && start - q2 < 600) return;
                _umaVez[k2] = start;
                PodarUmaVez(start);
            }

        string wav = def.S("wav");
        if (wav != null && !ctx.Silent)
        {
            string arq = Aleatorio(def, wav);
            // The sound delay is measured against the wall clock, so a start already in the past
            // (d ≤ 1 ms) plays at once; the delayed callback checks that the manager still exists.
            double d = start + def.N("delayWav") - Now;
            Vec3 pos = ToRo(basePos);
            if (d <= 1) SoundManager.PlayAt(arq, pos, this);
            else GetTree().CreateTimer(d / 1000, processAlways: true).Timeout +=
                () => { if (GodotObject.IsInstanceValid(this)) SoundManager.PlayAt(arq, pos, this); };
        }
        if (ctx.SoSom) return; // só o som, sem partícula
        // Desligados suppresses only loose effects; persistent or tagged ones still spawn.
        if (Desligados && !persistent && ctx.Tag == null) return;

        // TRAIL and QUAKE return before the common node setup below; a TRAIL with no duration
        // lasts 2500 ms.
        if (def.Type == "TRAIL")
        {
            AddChild(new TrailEffectNode(def)
            { Manager = this, StartMs = start, EndMs = start + (dur > 0 ? dur : 2500),
              BasePos = basePos, Outro = otherPos, Tag = ctx.Tag });
            return;
        }
        if (def.Type == "QUAKE")
        {
            // treme a tela de jogo inteira
            if (!ctx.Silent)
                World.CameraRig.Tremer(start, def.N("duration", 650), (float)def.N("force", 1));
            return;
        }
        // An unknown type maps to null and spawns nothing beyond the sound.
        EffectNode node = def.Type switch
        {
            "TILE" => new TileEffectNode(def),
            "BODY" => new BodyEffectNode(def, ctx.Owner),
            "WEAPONGLOW" => new WeaponGlowEffectNode(ctx.Owner),
            "QuadHorn" => new HornEffectNode(def),
            "STR" => NewNodeWithStr(def),
            "CYLINDER" => new CylinderEffectNode(def, basePos, otherPos, ctx.Owner),
            "2D" or "3D" => new BillboardEffectNode(def, basePos, otherPos, index, def.Type == "2D"),
            "SPR" => new SprEffectNode(def, basePos, otherPos)
            {
                EscalaDoMapa = def.Truthy("mapScale") && ctx.Params is { Length: > 0 } && ctx.Params[0] > 0.01f
                    ? ctx.Params[0] : 1f
            },
            "SPEEDLINES" => new SpeedLinesEffectNode(def, basePos, otherPos),
            "WAVE" => new WaveEffectNode(def, basePos, otherPos),
            "STREAKS" => new StreaksEffectNode(def, basePos, otherPos),
            "RAYS" => new RaysEffectNode(def),
            "WREATH" => new WreathEffectNode(def),
            "SHEET" => new SheetEffectNode(def),
            "RSM" => new RsmEffectNode(def),
            "WATERFALL" => new WaterfallEffectNode(def, ctx.Params),
            _ => null,
        };
        if (node == null) return;

        if (node is StrEffectNode str)
        {
            if (def.Truthy("loopDuringCast") || ctx.RepetirStr)
            {
                // Looping only applies to a finite end, since an end of -1 would never stop.
                if (end > 0) str.RepeteAteOFim = true;
            }
        }
        node.Manager = this;
        node.StartMs = start;
        node.EndMs = end;
        node.Persistent = persistent;
        // The conditional binds after ||, so the node follows the owner when either condition
        // holds, and otherwise follows nothing.
        node.Attached = attached || (def.Type == "SPR" && def.Truthy("attachedEntity") && !ctx.Position.HasValue) ? ctx.Owner : null;
        node.BasePos = basePos;
        // head lifts STR effects by headLift (default 2.6) and tracks the head; otherwise hatPos
        // is divided by 5, e.g. hatPos 10 lifts by 2.
        if (def.Type == "STR" && def.Truthy("head")) { node.Sobe = (float)def.N("headLift", 2.6); node.SegueCabeca = true; }
        else if (def.Has("hatPos")) node.Sobe = (float)def.N("hatPos", 0) / 5f;
        if (node is StrEffectNode sa && def.Has("strAlpha")) sa.Forca = (float)def.N("strAlpha", 1);
        if (node is StrEffectNode sm && def.Truthy("strMix")) sm.MisturaComum = true;
        if (node is StrEffectNode sd && def.Arr("strOffset") is { Length: 2 } dd) sd.Desloca = new Vector2((float)dd[0], (float)dd[1]);
        // escala própria do .str
        if (node is StrEffectNode && def.Has("strScale")) node.Scale = Vec3.One * (float)def.N("strScale", 1);
        node.OutroLado = otherPos;
        if (node is StrEffectNode sr && def.Truthy("strAim")) sr.MiraNoAlvo = true;
        node.Tag = tag;
        node.Dono = ctx.Owner;
        node.Chave = _chaveAtual;
        // The node is added to the tree before Setup and Place, and opacity is applied after Setup
        // so that parts built there are covered too.
        AddChild(node);
        node.Setup();
        node.Place();
        float aura = MinhaOpacidade(ctx);
        // For example, an opacity of 0.4 gives transparency 0.6; the clamp caps transparency at
        // 0.95, and opacities of 0.995 or more skip the walk.
        if (aura < 0.995f) Clarear(node, 1f - Mathf.Clamp(aura, 0.05f, 1f));
    }

    /// OpacidadeMinha se o efeito é meu (dono, alvo ou DonoId), 1 se não é de
    /// ninguém, senão OpacidadeAlheia.
    float MinhaOpacidade(EffectContext ctx)
    {
        // Until Eu returns an entity, any effect with an owner, target or DonoId uses
        // OpacidadeAlheia.
        var eu = Eu();
        if (eu != null && (ctx.Owner == eu || ctx.Other == eu || (ctx.DonoId != 0 && ctx.DonoId == eu.Id)))
            return OpacidadeMinha;
        if (ctx.Owner == null && ctx.Other == null && ctx.DonoId == 0) return 1f;
        return OpacidadeAlheia;
    }

    /// Aplica a transparência na árvore inteira, inclusive em filhos que entrarem depois.
    static void Clarear(Node n, float transparencia)
    {
        if (n is GeometryInstance3D g) g.Transparency = transparencia;
        foreach (Node filho in n.GetChildren()) Clarear(filho, transparencia);
        // Each node in the tree gets this handler, so nodes added deeper down later also get the
        // transparency.
        n.ChildEnteredTree += novo => Clarear(novo, transparencia);
    }

    /// <summary>
    /// Reports whether a marked effect with this owner and key is alive and not queued for
    /// deletion.
    /// </summary>
    bool TemDeVez(Entity dono, string chave)
    {
        for (int i = GetChildCount() - 1; i >= 0; i--)
            if (GetChild(i) is EffectNode n && n.Tag != null && n.Dono == dono
                && n.Chave == chave && !n.IsQueuedForDeletion()) return true;
        return false;
    }

    /// Tira os avulsos do mesmo dono e chave antes de pôr o marcado.
    void TirarAvulsos(Entity dono, string chave)
    {
        for (int i = GetChildCount() - 1; i >= 0; i--)
            if (GetChild(i) is EffectNode n && n.Tag == null && !n.Persistent && n.Dono == dono && n.Chave == chave)
                n.QueueFree();
    }

    /// <summary>
    /// Frees every marked effect of the owner, whatever its key.
    /// </summary>
    public void TirarDeVezDe(Entity dono)
    {
        if (dono == null) return;
        for (int i = GetChildCount() - 1; i >= 0; i--)
            if (GetChild(i) is EffectNode n && n.Tag != null && n.Dono == dono) n.QueueFree();
    }

    void PodarUmaVez(double agora)
    {
        if (agora - _umaVezPoda < 5000 || _umaVez.Count < 256) return;
        _umaVezPoda = agora;
        // The keys are copied first because the dictionary is changed inside the loop; only
        // entries older than 2000 ms are dropped, and only once there are at least 256 entries.
        foreach (var k in new List<(int, uint)>(_umaVez.Keys))
            if (agora - _umaVez[k] > 2000) _umaVez.Remove(k);
    }

    /// oncePerCaster conta por dono; o resto, por alvo.
    static uint OnceKey(EffectDef def, EffectContext ctx)
        => def.Truthy("oncePerCaster")
            ? (ctx.Owner?.Id ?? 0)
            : ctx.Other?.Id ?? 0;

    static StrEffectNode NewNodeWithStr(EffectDef def)
    {
        string file = Aleatorio(def, def.S("file")), tex = def.S("texturePath");
        var fb = def.StrArr("fallback");
        // Fallbacks are tried only when the main .str is missing from data\texture\effect. The
        // first fallback that exists also sets the texture folder, e.g. "a/b" gives "a/", and a
        // name with no slash gives "".
        if (fb != null && file != null && !Vfs.Exists("data\\texture\\effect\\" + file.Replace('/', '\\') + ".str"))
            foreach (var f in fb)
                if (Vfs.Exists("data\\texture\\effect\\" + f.Replace('/', '\\') + ".str"))
                {
                    file = f; int s = f.LastIndexOf('/'); tex = s >= 0 ? f.Substring(0, s + 1) : ""; break;
                }
        // texturePath com %d: a textura vem da pasta do 'file'
        if (tex != null && tex.Contains("%d") && file != null)
            tex = file[..(file.LastIndexOf('/') + 1)];
        return new StrEffectNode(file, tex);
    }

    /// Mira no meio do chão, por duracaoMs.
    public void AlvoNoChao(EffPos pos, int tamanho, double duracaoMs)
    {
        // A duration of zero or less shows nothing.
        if (Map == null || duracaoMs <= 0) return;
        if (Depurar) Log.Info($"[fx] alvo no chao {tamanho}x{tamanho} em ({pos.X},{pos.Y}) por {duracaoMs:0} ms");
        var n = new AlvoNoChaoNode(tamanho)
        { Manager = this, StartMs = Now, EndMs = Now + duracaoMs, BasePos = pos };
        AddChild(n);
        n.Setup();
        n.Place();
    }

    /// <summary>
    /// Skips duplicates, the once table in Spawn and the sound-only merge; with no owner, the
    /// opacity stays 1.
    /// </summary>
    public void SpawnDef(EffectDef def, EffPos pos, double start, string tag = null) =>
        Spawn1(def, new EffectContext { Position = pos, Tag = tag }, 0, start);

    /// 'rand' sorteia o %d do caminho.
    static string Aleatorio(EffectDef def, string val)
    {
        var rand = def.Arr("rand");
        if (val != null && rand is { Length: 2 } && val.Contains("%d"))
            val = val.Replace("%d", Math.Round(rand[0] + (rand[1] - rand[0]) * _rng.NextDouble()).ToString());
        return val;
    }

    // ===== Emoticon =====

    public void Emote(Entity dono, int acao)
    {
        if (dono == null || acao < 0) return;
        string tag = "emote:" + dono.Id;
        // The "emote:"+id tag keeps at most one emote per entity, so a new emote replaces the old
        // one.
        RemoveTag(tag);
        var n = new EmoteSpriteNode(acao)
        { Manager = this, StartMs = Now, Attached = dono, BasePos = PositionOf(dono), Tag = tag };
        AddChild(n);
        n.Setup();
        n.Place();
    }

    /// Mesma marca do Emote: um troca o outro.
    public void EmoteImagem(Entity dono, Godot.Texture2D tex)
    {
        if (dono == null || tex == null) return;
        string tag = "emote:" + dono.Id;
        RemoveTag(tag);
        var n = new EmoteImagemNode(tex)
        { Manager = this, StartMs = Now, Attached = dono, BasePos = PositionOf(dono), Tag = tag };
        AddChild(n);
        n.Setup();
        n.Place();
    }

    // ===== Tags =====

    public bool TemMarca(string tag)
    {
        // Nodes already queued for deletion do not count, so a tag removed in this frame reads as
        // absent.
        foreach (Node n in GetChildren())
            if (n is EffectNode e && e.Tag == tag && !e.IsQueuedForDeletion()) return true;
        return false;
    }

    public void RemoveTag(string tag)
    {
        foreach (Node n in GetChildren())
            if (n is EffectNode e && e.Tag == tag) e.QueueFree();
    }

    public override void _Process(double delta)
    {
        long t = Prof.Begin();
        try
        {
            double now = Now;
            // The loop runs backwards so that freeing nodes does not skip children. Nodes stay
            // hidden until StartMs and are freed when the entity they follow is gone or when Tick
            // returns false.
            for (int i = GetChildCount() - 1; i >= 0; i--)
            {
                if (GetChild(i) is not EffectNode n || n.IsQueuedForDeletion()) continue;
                if (n.Attached is { } a && !GodotObject.IsInstanceValid(a)) { n.QueueFree(); continue; }
                if (now < n.StartMs) { n.Visible = false; continue; }
                n.Visible = true;
                n.Place();
                if (!n.Tick(now)) n.QueueFree();
            }
        }
        finally { Prof.End("fx", t); }
    }

    /// Casts ligam o field do skill.lub. Com NivelDaSkill, `field`+"ByLevel"
    /// escolhe um efeito só. Os ids de "castDup" no caster só tocam o som, e só
    /// quando não há conjuração ainda valendo em ConjurouAte.
    /// `tag`: torna os efeitos persistentes, marcados com ela.
    public void SkillEffects(string field, int skillId, Entity owner, Entity other,
        EffPos? pos = null, double startMs = 0, double duration = -1, string tag = null,
        bool repetirStr = false)
    {
        var e = EffectDb.Skill(skillId);
        if (e == null) return;
        // The cast counts as running only while Now is below the stored ConjurouAte value for this
        // caster and skill.
        bool conjurou = owner != null && ConjurouAte.TryGetValue((owner.Id, skillId), out double ate) && Now < ate;
        // castDup only applies to the effectIdOnCaster field; an empty set is treated as none.
        var ehMae = field == "effectIdOnCaster" ? new HashSet<string>(e.Ids("castDup")) : null;
        if (ehMae?.Count == 0) ehMae = null;
        IEnumerable<string> ids = e.Ids(field);
        if (NivelDaSkill > 0)
        {
            var porNivel = new List<string>(e.Ids(field + "ByLevel"));
            // The level picks one entry, capped at the last one; e.g. level 3 with two ByLevel ids
            // picks index min(3,2)-1 = 1, the second.
            if (porNivel.Count > 0) ids = new[] { porNivel[Math.Min(NivelDaSkill, porNivel.Count) - 1] };
        }
        foreach (var id in ids)
        {
            // castDup ids play only their sound, and only when no cast is running; the other ids
            // get the full context, which becomes persistent when a tag is given.
            if (ehMae?.Contains(id) == true) { if (!conjurou) Spawn(id, new EffectContext { Owner = owner, Other = other, Position = pos, StartMs = startMs, SoSom = true }); }
            else Spawn(id, new EffectContext
                { Owner = owner, Other = other, Position = pos, StartMs = startMs,
                  DurationMs = duration, Persistent = tag != null, Tag = tag, RepetirStr = repetirStr });
        }
    }
}
