using System;
using Godot;
using EvneVik.Game;

namespace EvneVik.Effects;

/// <summary>
/// Brilho na arma do dono: controla o BrilhoDaArma do sprite. Persistente, pulsa
/// enquanto o status durar; curto (600 ms por padrão), sobe e desce uma vez.
/// </summary>
public partial class WeaponGlowEffectNode : EffectNode
{
    private readonly Entity dono;

    public WeaponGlowEffectNode()
    {
    }

    public WeaponGlowEffectNode(Entity dono)
    {
        this.dono = dono;
    }

    public override void Setup()
    {
        if (EndMs <= 0)
        {
            EndMs = StartMs + 600;
        }
    }

    public override bool Tick(double now)
    {
        if (dono == null || !GodotObject.IsInstanceValid(dono) || dono.Sprite == null)
        {
            return false;
        }

        float f = (float)((now - StartMs) / System.Math.Max(1, EndMs - StartMs));
        if (Persistent)
        {
            // Ramps in over the first half of the nominal span, then oscillates between 0.3 and
            // 0.8 with a period of about 1.9 s.
            float pulso = Mathf.Clamp(f * 2, 0, 1) * (0.55f + 0.25f * Mathf.Sin((float)(now / 300)));
            dono.Sprite.BrilhoDaArma = pulso;

            return true; // dura até a duração do status acabar
        }

        // Only non-persistent effects reach this branch, because persistent ones return above.
        if (now >= EndMs)
        {
            dono.Sprite.BrilhoDaArma = 0;

            return false;
        }

        // Buff (curto): ida até o pico no meio e volta até 0.
        float pulsoGolpe = Mathf.Clamp(Mathf.Sin(Mathf.Clamp(f, 0, 1) * Mathf.Pi), 0, 1);
        dono.Sprite.BrilhoDaArma = pulsoGolpe;

        return true;
    }

    public override void _ExitTree()
    {
        // Clears the glow when the node leaves the tree. This is the only reset for persistent
        // effects.
        if (dono != null && GodotObject.IsInstanceValid(dono) && dono.Sprite != null)
        {
            dono.Sprite.BrilhoDaArma = 0;
        }
    }
}
