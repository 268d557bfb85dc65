/*
 * Spawns the "spawn" child effects again and again along one or more straight lines over time.
 * _Ready fixes the start point and the unit directions, taken either from the "angles" list or
 * from the vector between this effect's position and Outro. Tick then moves a head outward at a
 * fixed speed and spawns children around it at each due step. It returns false, ending the effect,
 * once the time window closes or the head passes _alcance.
 */
using System.Collections.Generic;
using Godot;

namespace EvneVik.Effects;

/// <summary>Um "rastro": cai uma nuvem de partículas a intervalos ao longo de uma direção, por um tempo.</summary>
public partial class TrailEffectNode : EffectNode
{
    private readonly EffectDef _def;
    private readonly List<EffectDef> _spawn;
    private float _ox, _oy;
    private readonly List<Vector2> _dirs = new();
    public EffPos Outro;
    private float _alcance = float.PositiveInfinity;
    private double _proximo, _intervalo, _velocidade;

    public TrailEffectNode() { }
    public TrailEffectNode(EffectDef d) { _def = d; _spawn = d.Defs("spawn"); }

    public override void _Ready()
    {
        // The step is at least 5 ms even if the definition asks for less; the default is 17.
        _intervalo = System.Math.Max(5, _def.N("interval", 17));
        _velocidade = _def.N("speed", 24) / 1000.0;       // tiles por ms
        _proximo = StartMs;
        var angulos = _def.Arr("angles");
        var origem = angulos is not null || _def.Truthy("sourceIsOwner") ? BasePos : Outro;
        var destino = _def.Truthy("sourceIsOwner") ? Outro : BasePos;
        _ox = origem.X + 0.5f; _oy = origem.Y + 0.5f;
        if (angulos is not null)
            foreach (var a in angulos)
                _dirs.Add(new Vector2(Mathf.Cos(Mathf.DegToRad((float)a)), Mathf.Sin(Mathf.DegToRad((float)a))));
        else
        {
            var d = new Vector2(destino!.X - origem.X, destino.Y - origem.Y);
            float len = d.Length();
            // If origin and target are the same point, the length is zero and the direction falls
            // back to (0,-1).
            _dirs.Add(len > 0f ? d / len : new Vector2(0f, -1f));
            // o rastro para no alvo, mais a sobra
            if (_def.Truthy("stopAtTarget")) _alcance = len + (float)_def.N("overshoot", 0);
        }
    }

    public override void Place() { }   // a partícula nasce onde o rastro passar

    public override bool Tick(double now)
    {
        if (now >= EndMs || Manager?.Map is null) return false;
        var spread = _def.Arr("spread");

        // The loop catches up on every step that is due, so a slow frame spawns several steps at
        // once, each stamped with its own _proximo. For example, with speed 24 (0.024 tiles/ms)
        // and a 17 ms interval, the third step is 34 ms in and sits 0.816 tiles out.
        while (_proximo <= now)
        {
            // o rastro cresce a cada passo e acaba ao passar do alcance
            double passado = _def.N("startOffset", 0) + (_proximo - StartMs) * _velocidade;
            if (passado > _alcance || _proximo >= EndMs) return false;

            foreach (var dir in _dirs)
            {
                // A two-element "spread" array gives the minimum and maximum radius; otherwise the
                // radius is drawn from 0 up to the number "spread".
                float a = EffectManager.Rand(0, System.Math.PI * 2), r = spread is { Length: 2 } ? EffectManager.Rand(spread[0], spread[1]) : EffectManager.Rand(0, _def.N("spread", 0));
                float x = _ox + dir.X * (float)passado + Mathf.Cos(a) * r;
                float y = _oy + dir.Y * (float)passado + Mathf.Sin(a) * r;
                var at = new EffPos(x - 0.5f, y - 0.5f, -Manager.Map.HeightAt(x, y));
                foreach (var child in _spawn) Manager.SpawnDef(child, at, _proximo, Tag);
            }
            _proximo += _intervalo;
        }
        return true;
    }
}
