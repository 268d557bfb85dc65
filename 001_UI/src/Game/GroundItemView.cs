using Godot;

namespace EvneVik.Game;

/// <summary>Um item caído no chão do mapa: o que é, onde está e o nó que o desenha.</summary>
public sealed class GroundItemView
{
    public uint Id;
    public int ItemId, X, Y, Amount;
    public bool Identified;
    public Node3D Node;
}
