/*
 * Holds WorldScene's entity-removal packet handler, two mask-gated helpers that add candidate keys
 * to an accumulator, an input node that swallows joypad motion, and plain data holders for queued
 * spawns, damage, effects, lookups and armor data.
 */
using System;
using System.Collections.Generic;
using Godot;

namespace EvneVik.Game;

public partial class WorldScene : Node
{
    private void AoRemoverEntidade(Net.Packet p)
    {
        // At least 18 bytes are required because the last read takes four bytes at offset 14,
        // ending at byte 17; shorter packets are silently dropped.
        if (p.Data.Length < 18) return;
        uint id = BitConverter.ToUInt32(p.Data, 2);
        // Ids not present in _entidades are ignored.
        if (!_entidades.TryGetValue(id, out var e)) return;
        RemoverEntidade(e, (int)BitConverter.ToUInt32(p.Data, 14));
    }

    private static void EscanearCama(int mascara, string[] chaves, ref ScanCamposAc acc)
    {
        // Keys are added only if mascara shares a bit with acc.Mask, e.g. Mask 0b0110 with mascara
        // 0b0100 passes, and each key is stored paired with mascara.
        if ((acc.Mask & mascara) == 0) return;
        foreach (var k in chaves) acc.Candidatos.Add((mascara, k));
    }

    private static void EscanearCampoGui(int mascara, string[] chaves, ref ScanCamposAc acc)
    {
        if ((acc.Mask & mascara) == 0) return;
        foreach (var k in chaves) acc.Candidatos.Add((mascara, k));
    }

    private sealed class ArmaduraGlbInfo
    {
        public Godot.Texture? TexturaBase;
        public long GlbMtime;
        public string? Resource;
        public string? Np;
        public string? A3;
        public int HalfRowsPerFrame;
        public int Bpf;
        public int Bpd;
        /// <summary>
        /// Dirs starts at 1 rather than 0.
        /// </summary>
        public int Dirs = 1;
    }

    private sealed class GrupoPares
    {
        public int Primeiro;
        public int Segundo;
        public List<(int, int)> Pares = new();
    }

    private sealed class SpawnQueueAc
    {
        public uint Sid;
        public double T;
        public double Warn;
    }

    private sealed class FxPendente
    {
        public uint TargetId;
        public string? Res;
        public double T;
        public double Ttl;
        public int Llevel;
        public EvneVik.Effects.EffPos Pos;
        public readonly HashSet<uint> Bounced = new();
    }

    private sealed class DanoQueueAc
    {
        public Entity E = null!;
        public float Hp;
        public float HpMax;
        public Vector2 Uv0;
        public Vector2 Uv1;
    }

    private sealed partial class CursorPollAo : Node
    {
        public override void _Input(InputEvent e)
        {
            // Joypad motion is marked handled so the viewport stops propagating it, while every
            // other event passes through untouched.
            if (e is InputEventJoypadMotion) GetViewport().SetInputAsHandled();
        }
    }

    private sealed class PendingSpawn
    {
        public uint AoId;
        public int Hp;
        public int HpMax;
        public int ClassId;
        public int Dir;
        public bool Pkt0A30;
        public Node3D Art = null!;
    }

    private sealed class SidLookupAc
    {
        public Entity E = null!;
        public string Seq = null!;
        public string? Name0;
        public int Gender;
        public int Hair;
        public int HairColor;
        public double Wait;
    }
}
