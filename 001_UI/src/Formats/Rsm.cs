/*
 * Parses a binary 3D model from a byte array into a tree of nodes with geometry, key frames and
 * texture animations. Load checks the magic, reads a header whose layout depends on the version,
 * and reads each node through ReadNode. For versions from 515 it then gathers the per-node texture
 * names into one global list. Last, it computes bounding boxes by walking from the main node down
 * through children matched by ParentName. TextureFor later maps a face's node-local texture slot
 * to a global texture name.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Godot;
using EvneVik.Core;

namespace EvneVik.Formats;

/// <summary>
/// RSM: modelo 3D. Le as versoes 1.x e 2.x. Guarda o que o renderizador precisa: nos, malhas,
/// matrizes, chaves de posicao/rotacao/escala, animacoes de textura e alpha.
/// </summary>
public sealed partial class Rsm
{
    /// <summary>
    /// Major byte shifted into the high byte plus the minor byte, so 1.2 is 258, 1.4 is 260, 1.6 is
    /// 262, 2.2 is 514 and 2.3 is 515; every version check below compares against these numbers.
    /// </summary>
    public int Version;
    public int AnimLength;
    public int ShadeType;
    public float Alpha = 1f;
    public float Fps;
    public List<string> Textures = new();
    public List<Node> Nodes = new();
    public Node? MainNode;
    public Box BoundingBox = new();

    /// <summary>
    /// True from 2.2 (514) onward, the same point where ReadNode switches to length-prefixed names
    /// and stops reading per-node position, rotation and scale.
    /// </summary>
    public bool IsVersion2 => Version >= 514;

    // ------------------------------------------------------------------ cheque / leitura

    public static Rsm Load(byte[] data)
    {
        // Needs at least 8 bytes and checks the first three magic bytes; the reader then starts at
        // offset 4, right after the four-byte magic.
        if (data.Length < 8 || data[0] != 0x47 || data[1] != 0x52 || data[2] != 0x53 /* "GRS" */)
            throw new InvalidDataException("RSM: cabecalho invalido");

        var r = new BinReader(data, 4);
        var rsm = new Rsm();
        int major = r.U8(), minor = r.U8();
        rsm.Version = major << 8 | minor;
        rsm.AnimLength = r.I32();
        rsm.ShadeType = r.I32();
        // A single byte scaled to 0..1, so 255 gives 1 and 128 about 0.502; versions below 260
        // keep the default of 1.
        if (rsm.Version >= 260) rsm.Alpha = r.U8() / 255f;

        List<string>? mainNode = null;
        // From 515 the header's texture list is read only to advance the reader; textures are
        // rebuilt from the per-node names after all nodes are read.
        if (rsm.Version >= 515)
        {
            rsm.Fps = r.F32();
            int texCount = r.I32();
            for (int i = 0; i < texCount; i++) r.LenString();
        }
        else if (rsm.Version >= 514)
        {
            // At exactly 514 the first string list fills Textures, and the second list is read and
            // discarded.
            rsm.Fps = r.F32();
            int texCount = r.I32();
            for (int i = 0; i < texCount; i++) rsm.Textures.Add(r.LenString());
            texCount = r.I32();
            for (int i = 0; i < texCount; i++) r.LenString();
        }
        else
        {
            // Versions below 514 skip 16 bytes, read 40-byte fixed names, and only these versions
            // name a main node; for 2.x mainNode stays null, so the first node becomes the main
            // node.
            r.Skip(16);
            int texCount = r.I32();
            for (int i = 0; i < texCount; i++) rsm.Textures.Add(r.FixedString(40));
            mainNode = new List<string> { r.FixedString(40) };   // nome do no-pai (so presente em 1.x)
        }

        int nodeCount = r.I32();
        var textureByIndex = new List<string[]?>();
        for (int i = 0; i < nodeCount; i++)
        {
            // A file with a single node marks it IsOnly, which makes CalcBoundingBox leave out the
            // node's Offset translation.
            var node = ReadNode(rsm, r, rsm.Version, nodeCount == 1, out var textures);
            rsm.Nodes.Add(node);
            textureByIndex.Add(textures);
            // If several nodes carry the main node's name, the first one read is chosen.
            if (mainNode != null && node.Name == mainNode[0] && rsm.MainNode == null)
                rsm.MainNode = node;
        }
        rsm.MainNode ??= rsm.Nodes.Count > 0 ? rsm.Nodes[0] : null;

        // versao 2.0: cada no traz os nomes das texturas; agora que todos os nos foram lidos,
        // monta a lista global e converte os nomes em indices globais.
        if (rsm.Version >= 515)
        {
            for (int i = 0; i < rsm.Nodes.Count; i++)
            {
                var names = textureByIndex[i];
                if (names == null) continue;
                var ids = new int[names.Length];
                for (int t = 0; t < names.Length; t++)
                {
                    // The match is an exact, case-sensitive IndexOf, so a name shared by several
                    // nodes gets one global index; for example, node 0 with [a,b] and node 1 with
                    // [b,c] give Textures [a,b,c], ids {0,1} and {1,2}.
                    int idx = rsm.Textures.IndexOf(names[t]);
                    if (idx < 0) { idx = rsm.Textures.Count; rsm.Textures.Add(names[t]); }
                    ids[t] = idx;
                }
                rsm.Nodes[i].TextureIds = ids;
            }
        }

        // bounding box de toda a arvore a partir do no-pai
        if (rsm.MainNode != null)
        {
            // Only the main node and the nodes reachable from it by ParentName get a Matrix and a
            // Box here; any other node keeps the inverted initial box, which the check below
            // skips.
            rsm.MainNode.CalcBoundingBox(Mat4.Identity);
            foreach (var n in rsm.Nodes)
            {
                // Min.X greater than Max.X means no vertex ever updated the box, either because
                // the node has no vertices or because the walk never reached it.
                if (n.Box.Min.X > n.Box.Max.X) continue;   // no degenerado
                rsm.BoundingBox.Min = rsm.BoundingBox.Min.Min(n.Box.Min);
                rsm.BoundingBox.Max = rsm.BoundingBox.Max.Max(n.Box.Max);
            }
            // If no node contributed, Min and Max stay at their float extremes, and the derived
            // values come out of those.
            rsm.BoundingBox.Finish();
        }
        return rsm;
    }

    /// <summary>Nome da textura de uma face, ou null se nao existir.</summary>
    public string? TextureFor(Node node, Face face)
    {
        // TexId is unsigned, so only the upper bound needs a check; the local slot gives a global
        // index, which is checked again against Textures before the lookup.
        if (face.TexId >= node.TextureIds.Length) return null;
        int globalIdx = node.TextureIds[face.TexId];
        if (globalIdx < 0 || globalIdx >= Textures.Count) return null;
        return Textures[globalIdx];
    }

    // ------------------------------------------------------------------ no

    private static Node ReadNode(Rsm rsm, BinReader r, int version, bool isOnly, out string[]? textures)
    {
        // Owner is what lets CalcBoundingBox scan the sibling list for children.
        var node = new Node { Owner = rsm, IsOnly = isOnly };
        textures = null;
        if (version >= 514) { node.Name = r.LenString(); node.ParentName = r.LenString(); }
        else { node.Name = r.FixedString(40); node.ParentName = r.FixedString(40); }

        int textureCount = r.I32();
        // For versions from 515 this array stays zero-filled until Load replaces it with resolved
        // global indices.
        node.TextureIds = new int[textureCount];
        if (version >= 515)
        {
            textures = new string[textureCount];   // 2.0: nomes por no; indices sao resolvidos depois
            for (int i = 0; i < textureCount; i++) textures[i] = r.LenString();
        }
        else for (int i = 0; i < textureCount; i++) node.TextureIds[i] = r.I32();

        for (int i = 0; i < 9; i++) node.Mat3[i] = r.F32();
        node.Offset = r.Vec3();
        // From 514 no per-node position, rotation or scale is stored, so identity values are set
        // and CalcBoundingBox depends on the rotation keys and Mat3.
        if (version >= 514) { node.Pos = Vector3.Zero; node.RotAngle = 0; node.RotAxis = Vector3.Zero; node.Scale = Vector3.One; }
        else { node.Pos = r.Vec3(); node.RotAngle = r.F32(); node.RotAxis = r.Vec3(); node.Scale = r.Vec3(); }

        int vertCount = r.I32();
        node.Vertices = new Vector3[vertCount];
        for (int i = 0; i < vertCount; i++) node.Vertices[i] = r.Vec3();

        int tvertCount = r.I32();
        node.TexCoords = new Vector2[tvertCount];
        for (int i = 0; i < tvertCount; i++)
        {
            // From 258 each texture coordinate has 4 leading bytes, which are skipped.
            if (version >= 258) r.Skip(4);
            // Maps 0..1 onto 0.01..0.99: 0 becomes 0.01, 1 becomes 0.99 and 0.5 stays 0.5.
            float u = r.F32() * .98f + .01f;   // coordenadas encolhidas
            float v = r.F32() * .98f + .01f;
            node.TexCoords[i] = new Vector2(u, v);
        }

        int faceCount = r.I32();
        node.Faces = new Face[faceCount];
        for (int i = 0; i < faceCount; i++)
        {
            int faceSize = -1;
            // faceSize counts the bytes after this field; the base fields come to 24 bytes, so for
            // faceSize 36 two extra ints are read and 4 more bytes are skipped. Older versions
            // keep -1 and read no extras.
            if (version >= 514) faceSize = r.I32();
            var face = new Face { V0 = r.U16(), V1 = r.U16(), V2 = r.U16(), T0 = r.U16(), T1 = r.U16(), T2 = r.U16(), TexId = r.U16() };
            r.U16();   // padding
            face.TwoSide = r.I32();
            if (version >= 258)
            {
                face.SmoothGroup = r.I32();
                if (faceSize > 24) r.I32();
                if (faceSize > 28) r.I32();
                if (faceSize > 32) r.Skip(faceSize - 32);
            }
            node.Faces[i] = face;
        }

        // Scale keys exist from 262 onward; each key is a frame and a vector followed by one float
        // that is read and dropped.
        if (version >= 262)
        {
            int scaleCount = r.I32();
            node.ScaleKeys = new ScaleKey[scaleCount];
            for (int i = 0; i < scaleCount; i++)
            {
                node.ScaleKeys[i] = new ScaleKey { Frame = r.I32(), Scale = r.Vec3() };
                r.F32();
            }
        }

        // Each rotation key is a frame plus four floats read as a quaternion, X, Y, Z and W, and
        // stored as doubles.
        int rotCount = r.I32();
        node.RotKeys = new RotKey[rotCount];
        for (int i = 0; i < rotCount; i++)
            node.RotKeys[i] = new RotKey { Frame = r.I32(), X = r.F32(), Y = r.F32(), Z = r.F32(), W = r.F32() };

        // Position keys exist only from 514 onward, and each one has a trailing int that is
        // discarded.
        if (version >= 514)
        {
            int posCount = r.I32();
            node.PosKeys = new PosKey[posCount];
            for (int i = 0; i < posCount; i++)
            {
                node.PosKeys[i] = new PosKey { Frame = r.I32(), Pos = r.Vec3() };
                r.I32();
            }
        }

        if (version >= 515)
        {
            // por textura: id, numero de canais; por canal: id (0..4), numero de chaves e as chaves (frame, valor)
            int texAnimCount = r.I32();
            // Keyed by texture id, so a later entry with the same id replaces the earlier one.
            var byTex = new Dictionary<int, TexAnim>();
            for (int i = 0; i < texAnimCount; i++)
            {
                int texId = r.I32();
                int channelCount = r.I32();
                var channels = new List<TexKey>?[5];   // 0=red,1=green,2=blue,3=alpha,4=texRot
                for (int c = 0; c < channelCount; c++)
                {
                    int chId = r.I32();
                    int keyCount = r.I32();
                    // An out-of-range channel id skips its keys at 8 bytes each (frame and value);
                    // a negative count skips nothing.
                    if (chId < 0 || chId >= 5 || keyCount < 0) { r.Skip(Math.Max(0, keyCount) * 8); continue; }
                    // A channel id that appears twice in one texture appends its keys to the same
                    // list.
                    channels[chId] ??= new List<TexKey>();
                    for (int k = 0; k < keyCount; k++) channels[chId]!.Add(new TexKey { Frame = r.I32(), Value = r.F32() });
                }
                var anim = new TexAnim { Texture = texId };
                // Empty or missing channels stay null in Canais.
                for (int c = 0; c < 5; c++) if (channels[c] is { Count: > 0 } cl) anim.Canais[c] = cl.ToArray();
                byTex[anim.Texture] = anim;
            }
            if (byTex.Count > 0) node.TexAnims = new List<TexAnim>(byTex.Values).ToArray();
        }
        return node;
    }

    // ------------------------------------------------------------------ tipos

    public sealed class Box
    {
        /// <summary>
        /// Min and Max start inverted so that the first point merged sets both of them.
        /// </summary>
        public Vector3 Min = new(float.MaxValue, float.MaxValue, float.MaxValue);
        public Vector3 Max = new(float.MinValue, float.MinValue, float.MinValue);
        public Vector3 Offset, Range, Center;
        /// <summary>
        /// Offset and Center both end up at the midpoint, and Range is the half-extent; Min (0,0,0)
        /// and Max (4,2,2) give Offset and Center (2,1,1) and Range (2,1,1).
        /// </summary>
        public void Finish() { Offset = (Max + Min) / 2f; Range = (Max - Min) / 2f; Center = Min + Range; }
    }

    public sealed partial class Node
    {
        public string Name, ParentName;
        public int[] TextureIds;
        public float[] Mat3 = new float[9];
        public Vector3 Offset, Pos, RotAxis;
        public float RotAngle;
        public Vector3 Scale = Vector3.One;
        public Vector3[] Vertices;
        public Vector2[] TexCoords;
        public Face[] Faces;
        public RotKey[] RotKeys = Array.Empty<RotKey>();
        public PosKey[] PosKeys = Array.Empty<PosKey>();
        public ScaleKey[] ScaleKeys = Array.Empty<ScaleKey>();
        public TexAnim[] TexAnims = Array.Empty<TexAnim>();
        public bool IsOnly;
        public Rsm? Owner;
        // estado derivado
        public Mat4 Matrix = Mat4.Identity;
        public Box Box = new();
        /// <summary>
        /// Set on first entry so that each node is processed at most once, even if several nodes
        /// share a name or the parent names form a loop.
        /// </summary>
        private bool BoxDone;

        /// <summary>Monta a matriz do no sobre a do pai, mede a caixa dos vertices ja transformados
        /// e desce para os filhos (nos cujo pai tem o nome deste).</summary>
        public void CalcBoundingBox(Mat4 pai)
        {
            if (BoxDone) return;
            BoxDone = true;
            // The first rotation key takes precedence; without keys, the axis-angle read from
            // pre-2.2 files is used.
            var rot = RotKeys.Length > 0 ? Mat4.FromQuat(RotKeys[0].X, RotKeys[0].Y, RotKeys[0].Z, RotKeys[0].W)
                                         : Mat4.AxisAngle(RotAngle, RotAxis.X, RotAxis.Y, RotAxis.Z);
            // Matrix is parent times translation times rotation times scale; children receive this
            // Matrix, so Offset and Mat3 affect only this node's own vertices.
            Matrix = pai * Mat4.Translation(Pos.X, Pos.Y, Pos.Z) * rot * Mat4.Scaling(Scale.X, Scale.Y, Scale.Z);
            // A single-node model skips the Offset translation.
            var m = IsOnly ? Matrix : Matrix * Mat4.Translation(Offset.X, Offset.Y, Offset.Z);
            m = m * Mat4.FromMat3(Mat3);
            foreach (var v in Vertices)
            {
                var p = m.TransformPoint(v);
                Box.Min = Box.Min.Min(p);
                Box.Max = Box.Max.Max(p);
            }
            Box.Finish();
            if (Owner == null) return;
            // Children are found by scanning all nodes for a ParentName equal to this Name, so the
            // walk costs one pass over the list per visited node.
            foreach (var filho in Owner.Nodes)
                if (filho != this && filho.ParentName == Name) filho.CalcBoundingBox(Matrix);
        }
    }

    public sealed class Face { public ushort V0, V1, V2, T0, T1, T2, TexId; public int TwoSide, SmoothGroup; }
    public struct RotKey { public int Frame; public double X, Y, Z, W; }
    public struct PosKey { public int Frame; public Vector3 Pos; }
    public struct ScaleKey { public int Frame; public Vector3 Scale; }
    public struct TexKey { public int Frame; public float Value; }
    public sealed class TexAnim
    {
        public int Texture;                 // indice global em Rsm.Textures
        public TexKey[]?[] Canais = new TexKey[5][];   // 0=red,1=green,2=blue,3=alpha,4=texRotation
    }
}
