namespace EvneVik.Render;

/// <summary>As peças de um <see cref="EntitySprite"/>, cada uma com o seu .spr/.act.</summary>
public enum SpritePartKind
{
    Shadow,
    Body,
    Head,
    AccBottom,
    AccMid,
    AccTop,
    Weapon,
    Shield,
    Robe,
    Cart,
}
