using System;
using Godot;
using EvneVik.Core;

namespace EvneVik.Effects
{
    public partial class CylinderEffectNode
    {
        /// <summary>Quadro do cilindro (60 quadros de efeito por segundo): tamanhos de baixo e de cima e
        /// altura (animation 1 cresce na primeira metade), giro (rotate graus por quadro), alfa até
        /// alphaMax com fade no primeiro e no último quarto, textura animada ao longo da duração e onda.</summary>
        public override bool Tick(double now)
        {
            if (TimeOver(now) || _mi == null) return false;
            // Without an end time the duration comes from the definition, and that fallback is at
            // least 1 ms.
            double ms = now - StartMs, dur = EndMs > 0 ? EndMs - StartMs : Math.Max(1, _def.N("duration", 1000));
            if (Persistent && dur > 0 && ms > dur) ms %= dur;   // persistente (portal): repete o ciclo
            // t counts effect frames at 60 per second: 500 ms gives t = 30, which scales rotate
            // and the P curves.
            float t = (float)(ms / 1000.0 * 60.0);
            var mat = (ShaderMaterial)_mi.MaterialOverride;
            float altura = P("height", (float)_def.N("height", 1), t);
            if (_def.N("animation", 0) == 1) altura *= (float)Math.Clamp(ms / (dur / 2), 0, 1);
            mat.SetShaderParameter(SN.De("bottom_size"), P("bottomSize", (float)_def.N("bottomSize", 1), t));
            mat.SetShaderParameter(SN.De("top_size"), P("topSize", (float)_def.N("topSize", 1), t));
            mat.SetShaderParameter(SN.De("height"), altura);
            float alfa = (float)_def.N("alphaMax", 1);
            // Alpha reaches full a quarter of the way in and falls over the last quarter; with dur
            // 1000, ms 100 gives 0.4.
            if (_def.Truthy("fade")) alfa *= (float)Math.Clamp(Math.Min(ms, dur - ms) / (dur / 4), 0, 1);
            mat.SetShaderParameter(SN.De("color"), new Color(_color, alfa));
            _mi.RotationDegrees = new Vector3(_angleX, _angleY + (float)_def.N("rotate", 0) * t, _angleZ);
            if (_quadros != null && _quadros[(int)Math.Clamp(ms / dur * _quadros.Length, 0, _quadros.Length - 1)] is { } quadro)
                mat.SetShaderParameter(SN.De("tex"), quadro);
            if (_onda != null) mat.SetShaderParameter(SN.De("wave"), P("wave", 0, t));
            return true;
        }
    }
}
