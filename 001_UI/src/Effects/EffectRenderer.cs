/*
 * Defines a plain 3D position value and a mutable settings object for one effect instance: its
 * owner, an optional other entity, optional positions, start time, duration and flags.
 */
using Godot;
using EvneVik.Core;
using EvneVik.Game;

namespace EvneVik.Effects;

public struct EffPos
{
    public float X, Y, Z;
    public EffPos(float x, float y, float z) { X = x; Y = y; Z = z; }
}

public sealed class EffectContext
{
    public Entity Owner;
    public Entity Other;
    public EffPos? Position;      // opcional
    public EffPos? OtherPosition; // opcional
    public double StartMs;
    public bool Persistent;
    public string Tag;
    public bool RepetirStr;
    public double DurationMs = -1;
    public uint DonoId;
    public bool SoSom;
    public bool Silent;
    public float[] Params;
}
