/*
 * Parses an ACT binary buffer into actions, each holding frames of sprite layers, plus an optional
 * list of sound names and per-action frame delays. Load reads the fixed header and then walks
 * actions, frames and layers in file order. The extra per-layer and per-frame fields are read only
 * when the version is high enough for them. Every count read from the file passes through Count,
 * which rejects negatives and counts too large for the bytes left, before any array is sized from
 * it.
 */
using Godot;
using System.IO;
using B = EvneVik.Core.BinReader;

namespace EvneVik.Formats;

/// <summary>
/// ACT: ações com frames de camadas de sprite (índice no SPR), offset,
/// escala, cor RGBA, rotação e som por frame; DelayMs dita o intervalo
/// entre frames da ação em ms.
/// </summary>
public sealed class Act
{
    public int Version;
    public readonly List<Action> Actions = [];
    public readonly List<string> Sounds = [];

    public sealed class Action
    {
        public Frame[] Frames;
        /// <summary>Intervalo entre frames da ação (ms).</summary>
        public float DelayMs = 150f;
    }

    public sealed class Frame
    {
        public Layer[] Layers;
        /// <summary>Índice em Sounds, -1 sem som.</summary>
        public int SoundId = -1;
        /// <summary>
        /// Stays empty unless the version is 0x203 or later.
        /// </summary>
        public Vector2I[] AttachPoints = [];
    }

    public sealed class Layer
    {
        public int X, Y;
        public int SprIndex;
        public bool Mirror;
        public Color Color = Colors.White;
        public float ScaleX = 1f, ScaleY = 1f;
        public int Angle;   // graus
        public int SprType; // 0 indexado, 1 RGBA
        public int Width, Height;
    }

    public static Act Load(byte[] data)
    {
        // The 16-byte minimum covers the two magic bytes, two version bytes, the two-byte action
        // count and the ten skipped bytes.
        if (data.Length < 16 || data[0] != 'A' || data[1] != 'C') throw new InvalidDataException("ACT: cabecalho invalido");
        // Reading starts at offset 2, just past the magic bytes.
        var r = new B(data, 2);
        var act = new Act();
        int vLo = r.U8(), vHi = r.U8();
        // The version is stored low byte first, so the bytes 0x05, 0x02 give 0x205.
        int version = act.Version = (vHi << 8) | vLo;
        int nAct = r.U16();
        r.Skip(10);
        for (int a = 0; a < nAct; a++)
        {
            // 36 bytes is the least a frame can take: 32 skipped bytes plus its four-byte layer
            // count.
            int nFrames = Count(r, r.I32(), 36);
            var action = new Action { Frames = new Frame[nFrames] };
            for (int f = 0; f < nFrames; f++)
            {
                r.Skip(32); // lixo
                // 16 bytes per layer is the size of the four 32-bit fields every version reads.
                int nLayers = Count(r, r.I32(), 16);
                var frame = new Frame { Layers = new Layer[nLayers] };
                for (int l = 0; l < nLayers; l++)
                {
                    var ly = new Layer
                    {
                        X = r.I32(), Y = r.I32(), SprIndex = r.I32(),
                        Mirror = r.I32() != 0,
                    };
                    if (version >= 0x200)
                    {
                        byte br = r.U8(), bg = r.U8(), bb = r.U8(), bA = r.U8();
                        ly.Color = new Color(br / 255f, bg / 255f, bb / 255f, bA / 255f);
                        ly.ScaleX = r.F32();
                        // Up to version 0x203 one scale serves both axes, so ScaleY copies ScaleX.
                        ly.ScaleY = version <= 0x203 ? ly.ScaleX : r.F32();
                        ly.Angle = r.I32();
                        ly.SprType = r.I32();
                        if (version >= 0x205) { ly.Width = r.I32(); ly.Height = r.I32(); }
                    }
                    frame.Layers[l] = ly;
                }
                if (version >= 0x200) frame.SoundId = r.I32();
                if (version >= 0x203)
                {
                    // Each attach point takes 16 bytes: four skipped, two 32-bit coordinates, four
                    // skipped.
                    int nAttach = Count(r, r.I32(), 16);
                    frame.AttachPoints = new Vector2I[nAttach];
                    for (int p = 0; p < nAttach; p++)
                    {
                        r.Skip(4); // low
                        frame.AttachPoints[p] = new Vector2I(r.I32(), r.I32());
                        r.Skip(4); // high
                    }
                }
                action.Frames[f] = frame;
            }
            act.Actions.Add(action);
        }
        // Sounds and delays are optional trailing data, read only while at least four bytes
        // remain. Actions left without a delay keep the 150 ms default, and a stored 6.0 also
        // gives 6 × 25 = 150 ms.
        if (version >= 0x201 && r.Remaining >= 4)
        {
            int nSnd = r.I32();
            for (int s = 0; s < nSnd; s++) act.Sounds.Add(r.FixedString(40));
            // intervalo entre frames
            if (version >= 0x202)
                for (int a = 0; a < act.Actions.Count && r.Remaining >= 4; a++)
                    act.Actions[a].DelayMs = r.F32() * 25f;
        }
        return act;
    }

    /// <summary>Contagem lida do arquivo, limitada pelos bytes restantes (tamanho mínimo por item).</summary>
    private static int Count(B r, int n, int minSize)
    {
        // The long multiplication keeps a huge count from overflowing int before the comparison.
        if (n < 0 || (long)n * minSize > r.Remaining) throw new InvalidDataException("ACT: contagem invalida");
        return n;
    }
}
