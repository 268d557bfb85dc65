using Godot;

namespace EvneVik.World;

public static partial class CicloDia
{
    /// Cor da luz do sol: azulada à noite, branca de dia e dourada no amanhecer e no entardecer.
    public static Vector3 Cor => CorNoite.Lerp(Vector3.One.Lerp(CorDia, Dourado), Dia);
}
