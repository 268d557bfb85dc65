/*
 * Plays a sprite effect described by an EffectDef through a child EntitySprite. Setup builds and
 * configures the sprite, loads its body from a path chosen by the "monster" flag, and reads the
 * first action's length from the matching .act file. Tick then runs each frame: it keeps the
 * sprite hidden until StartMs, applies fades, chooses an action once from where the two EffPos
 * points fall on screen, and reports whether the node should stay alive. EscalaDoMapa is read only
 * in Setup, so it must be set before Setup runs.
 */
using Godot;
using EvneVik.Data;
using EvneVik.Render;
using EvneVik.Resources;

namespace EvneVik.Effects;

/// <summary>
/// Efeito em .SPR: o sprite anima uma vez (ou em loop) sobre o chão.
/// </summary>
public partial class SprEffectNode : EffectNode
{
    private readonly EffectDef def;
    private EntitySprite? _sprite;
    private double _animLengthMs;
    private readonly EffPos lugarA;
    private readonly EffPos lugarB;
    private bool _escolheuAcao;

    // escala do mapa: a altura e o tamanho do sprite acompanham o mapa
    public float EscalaDoMapa = 1f;

    public SprEffectNode() { }

    public SprEffectNode(EffectDef d) { def = d; }

    public SprEffectNode(EffectDef d, EffPos aqui, EffPos outro) : this(d)
    {
        lugarA = aqui;
        lugarB = outro;
    }

    public override void Setup()
    {
        _sprite = new EntitySprite
        {
            FolgaDoChao = 0.6f,
            Aditivo = def.Truthy("additive"),
            Mudo = def.Truthy("mute"),
            SemPontilhado = true,
        };
        AddChild(_sprite);

        string path = def.Truthy("monster")
            ? SpritePaths.MonsterPath(def.S("file")!)
            : @"data\sprite\" + Core.Enc.Ko("이팩트") + @"\" + def.S("file");
        _sprite.SetPart(SpritePartKind.Body, path);
        if (EffectManager.Depurar)
            Core.Log.Info($"[fx] spr {Core.Enc.ToDisplay(def.S("file") ?? "")}: {(_sprite.HasBody ? "carregou" : "NAO CARREGOU")}");
        // Without a loaded body the node frees itself and stops setting up.
        if (!_sprite.HasBody) { QueueFree(); return; }

        bool loop = Persistent || def.Truthy("repeat");
        _sprite.SetAction((int)def.N("action"), loop);
        if (def.Truthy("monster"))
        {
            _sprite.IsPlayerType = false;
            // The 7.99 upper bound keeps the truncated direction at 7 or below.
            _sprite.Direction = (int)EffectManager.Rand(0, 7.99);
        }
        if (def.Has("fadeInMs")) _sprite.Alpha = 0f;
        if (def.Has("red"))
            _sprite.Tint = new Color((float)def.N("red", 1), (float)def.N("green", 1), (float)def.N("blue", 1));
        if (def.Has("scale")) _sprite.BodyScale = Vector2.One * (float)def.N("scale", 1);
        if (def.Has("dir")) _sprite.Direction = (int)def.N("dir");

        var act = ResourceCache.GetAct(path + ".act");
        if (act != null && act.Actions.Count > 0)
            _animLengthMs = act.Actions[0].Frames.Length * Mathf.Max(10, act.Actions[0].DelayMs);

        // "head" takes precedence over "lift"; only lift follows the map scale.
        if (def.Truthy("head")) _sprite.Position = new Vector3(0, -2.4f, 0);
        else if (def.Has("lift")) _sprite.Position = new Vector3(0, -(float)def.N("lift") * EscalaDoMapa, 0);

        // acompanha o mapa: num mapa menor a altura e o tamanho encolhem juntos
        if (!Mathf.IsEqualApprox(EscalaDoMapa, 1f)) _sprite.BodyScale *= EscalaDoMapa;

        // delay=/starttime=: o sprite fica parado (e fora de vista) até o
        // começo do efeito, em vez de tocar por adiantado
        if (EffectManager.Now < StartMs - 1)
        {
            _sprite.Visible = false;
            _esperando = true;
        }
    }

    // aguardar delay/starttime
    private bool _esperando;

    public override bool Tick(double now)
    {
        if (_sprite == null) return false;
        if (_esperando)
        {
            if (now < StartMs) return true;       // ainda não é a vez
            _esperando = false;
            _sprite.Visible = true;
            // Restarting the action here makes the animation begin at StartMs instead of at Setup
            // time.
            _sprite.SetAction((int)def.N("action"), Persistent || def.Truthy("repeat"));
        }

        if (def.Has("fadeInMs") || def.Has("fadeOutMs"))
        {
            double sum = now - StartMs;
            double rem = EndMs > 0 ? EndMs - now : 1e9;
            // Alpha is the smaller of the fade-in and fade-out ratios, clamped to 0..1, and a
            // missing duration defaults to 1 ms. With fadeInMs=200 and 100 ms elapsed, k=0.5. With
            // no EndMs the remaining time is 1e9, so fade-out never lowers alpha.
            float k = (float)Mathf.Clamp(Mathf.Min(
                sum / Mathf.Max(1, def.N("fadeInMs", 1)),
                rem / Mathf.Max(1, def.N("fadeOutMs", 1))), 0, 1);
            _sprite.Alpha = k * (float)def.N("alphaMax", 1);
        }
        // The flag is set before the camera check, so the choice is tried only once. If both side
        // and quadrant flags are set, side wins.
        if (!_escolheuAcao && def.Truthy("actionBySide"))
        {
            _escolheuAcao = true;
            var cam = GetViewport()?.GetCamera3D();
            if (cam != null && Manager != null)
            {
                float sa = cam.UnprojectPosition(Manager.ToGlobal(Manager.ToRo(lugarA))).X;
                float sb = cam.UnprojectPosition(Manager.ToGlobal(Manager.ToRo(lugarB))).X;
                _sprite.SetAction(0, Persistent || def.Truthy("repeat"));
                // Raw action 0 when B is on screen at or left of A, otherwise 2.
                _sprite.RawActionIndex = sb <= sa ? 0 : 2;
            }
        }
        if (!_escolheuAcao && def.Truthy("actionByQuadrant"))
        {
            _escolheuAcao = true;
            var cam = GetViewport()?.GetCamera3D();
            if (cam != null && Manager != null)
            {
                var pa = cam.UnprojectPosition(Manager.ToGlobal(Manager.ToRo(lugarA)));
                var pb = cam.UnprojectPosition(Manager.ToGlobal(Manager.ToRo(lugarB)));
                float dx = pb.X - pa.X, dy = pb.Y - pa.Y;
                // Screen Y grows downward, so B right of and above A gives action 0, and B right
                // of and below A gives 1.
                int acao = dx >= 0 ? (dy >= 0 ? 1 : 0) : (dy >= 0 ? 2 : 3);
                _sprite.SetAction(0, Persistent || def.Truthy("repeat"));
                _sprite.RawActionIndex = acao;
                if (EffectManager.Depurar || Core.Log.Diag)
                    Core.Log.Info($"[fx] onda: tela dx={dx:0} dy={dy:0} -> acao {acao}");
            }
        }
        // monta virado para onde o conjurador olha
        if (Attached != null && def.Truthy("direction"))
            _sprite.Direction = Game.PathFinder.ActDir(Attached.ServerDir);
        if (EndMs > 0) return now <= EndMs || Persistent;
        if (Persistent || def.Truthy("repeat") || def.Truthy("stopAtEnd")) return true;
        // Non-looping effects without an end time live for one animation pass plus 50 ms.
        return now - StartMs <= _animLengthMs + 50;
    }
}
