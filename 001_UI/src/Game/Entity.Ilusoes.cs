using Godot;
using EvneVik.Effects;

namespace EvneVik.Game;

/// <summary>O que as ilusões (sósias) da cena pedem ao boneco.</summary>
public partial class Entity
{
    /// <summary>Cor de todo o boneco; o alfa esmaece.</summary>
    public Color Modulate
    {
        // Without a sprite, reads return white and writes are dropped.
        get => Sprite?.Tint ?? Colors.White;
        set { if (Sprite != null) Sprite.Tint = value; }
    }

    /// <summary>Golpe no vazio, no ritmo de um ataque comum.</summary>
    public void AttackPerformed() => Attack(GolpeComumMs);

    /// <summary>
    /// Attack clamps to 150..1500 ms, so this 600 passes through unchanged.
    /// </summary>
    private const int GolpeComumMs = 600;

    /// <summary>Som de folhas mexendo onde o boneco está (o de se esconder).</summary>
    public void ReproduzirRestolho()
    {
        // Needs a Node3D parent to host the sound. Otherwise nothing plays.
        if (GetParent() is Node3D pai) SoundManager.PlayAt("effect/ef_hiding", Position, pai);
    }
}
