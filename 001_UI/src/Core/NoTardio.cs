/*
 * Each frame, calls the assignable Acao with the frame delta, if set.
 */
using Godot;

namespace EvneVik.Core;

public partial class NoTardio : Node
{
    public override void _Process(double delta)
    {
        Acao?.Invoke(delta);
    }

    public System.Action<double> Acao;
}
