using System;
using Godot;

namespace EvneVik.World;

/// <summary>Onde o raio bate: um clarão azulado no chão que se apaga em meio segundo e some.</summary>
public partial class LightningImpact : Node3D
{
    private const double Duracao = 0.5;
    private const float Forca = 6f;
    private double _t;
    private OmniLight3D _luz;

    public override void _Ready()
    {
        _luz = new OmniLight3D { LightColor = new Color(0.75f, 0.82f, 1f), OmniRange = 14f, LightEnergy = Forca, Position = Vector3.Up };
        AddChild(_luz);
    }

    public override void _Process(double delta)
    {
        _t += delta;
        _luz.LightEnergy = Forca * (float)Math.Max(0, 1 - _t / Duracao);
        if (_t >= Duracao) QueueFree();
    }
}
