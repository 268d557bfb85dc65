using Godot;
using EvneVik.Game;

namespace EvneVik.Effects;

/// <summary>
/// BodyEffect: pinta o sprite do personagem numa cor (red/green/blue do efeito).
/// Dura até <c>EndMs</c> (1500 ms se não vier) e volta pro tint normal;
/// <c>Persistent</c> segura o efeito até ele ser removido.
/// </summary>
public partial class BodyEffectNode : EffectNode
{
    private readonly EffectDef def;
    private readonly Entity dono;
    private Color cor;
    private Color antes;
    private bool pegouCor;

    public BodyEffectNode()
    {
    }

    public BodyEffectNode(EffectDef d, Entity dono)
    {
        def = d;
        this.dono = dono;
    }

    public override void Setup()
    {
        // Each channel defaults to 1, so a missing channel leaves that channel of the base tint
        // unchanged when multiplied at the end.
        cor = new Color((float)def.N("red", 1), (float)def.N("green", 1), (float)def.N("blue", 1));
        if (EndMs <= 0)
        {
            EndMs = StartMs + 1500;
        }
    }

    public override bool Tick(double now)
    {
        if (dono == null || !GodotObject.IsInstanceValid(dono) || dono.Sprite == null)
        {
            return false;
        }

        // The base tint is reread every tick so the blend never compounds on the previous tick's
        // tinted value.
        antes = dono.TintBase;
        pegouCor = true;
        if (now >= EndMs && !Persistent)
        {
            dono.Sprite.Tint = antes;
            return false;
        }

        // Max(1, …) avoids dividing by zero when EndMs equals StartMs. Example: start 0, end 1500,
        // now 750 gives f = 0.5.
        float f = (float)((now - StartMs) / System.Math.Max(1, EndMs - StartMs));
        float peso;
        if (Persistent)
        {
            // A cor vai subindo e fica; com blink ela alterna.
            peso = Mathf.Clamp(f * 6, 0, 1);
            if (def.Truthy("blink"))
            {
                peso *= 0.6f + 0.4f * Mathf.Sin((float)(now / 250));
            }
        }
        else
        {
            // Sobe no começo, desce no fim.
            peso = Mathf.Clamp(Mathf.Min(f, 1 - f) * 6, 0, 1);
            if (def.Truthy("blink"))
            {
                peso *= 0.5f + 0.5f * Mathf.Sin((float)(now / 60)); // pisca rápida
            }
        }

        dono.Sprite.Tint = antes.Lerp(antes * cor, peso);
        return true;
    }

    public override void _ExitTree()
    {
        // Restores the tint only if a tick has already changed the sprite.
        if (pegouCor && dono != null && GodotObject.IsInstanceValid(dono) && dono.Sprite != null)
        {
            dono.Sprite.Tint = dono.TintBase;
        }
    }
}
