/*
 * Scatters grass tufts over the cells in the grama dictionary, each cell carrying a density level.
 * All tufts are drawn as one MultiMesh of a shared X-shaped mesh. Build turns each level into a
 * fixed number of tufts placed, turned and scaled at random, and stops at a per-map cap. Malha
 * builds the mesh and its shader material once and reuses them on later calls.
 */
using System;
using System.Collections.Generic;
using Godot;
using EvneVik.Core;
using EvneVik.Formats;
using EvneVik.Resources;
using static EvneVik.Core.SN;

namespace EvneVik.World;

/// Tufos de grama em X, 3 por nivel de cada celula, com rotação e escala
/// próprias. O balanço vem do shader.
public static class GramaBuilder
{
    public const int TufosPorNivel = 3;

    /// Altura do topo dos tufos acima do chão (no espaço do RO, -Y é cima).
    private const float AlturaDoTufo = 0.85f;

    /// Limite de tufos por mapa; o que passar dele fica sem grama.
    private const int TetoDeTufos = 120_000;

    private static ArrayMesh malha;

    public static MultiMeshInstance3D Build(Gat gat, Dictionary<(int, int), int> grama)
    {
        if (gat == null || grama == null || grama.Count == 0)
            return null;

        // The initial capacity assumes about two levels per cell and is capped at the tuft limit.
        var saida = new List<Transform3D>(Math.Min(TetoDeTufos, grama.Count * TufosPorNivel * 2));
        foreach (((int, int) c, int nivel) in grama)
        {
            (int x, int z) = c;
            // Cells outside the gat, or with level 0 or below, are skipped.
            if (!gat.InBounds(x, z) || nivel <= 0)
                continue;
            // Levels above 6 count as 6: level 2 gives 6 tufts, and level 9 gives 18.
            int tufos = Math.Clamp(nivel, 1, 6) * TufosPorNivel;
            // Seeded from the cell coordinates, so a cell gets the same tufts on every build.
            System.Random rng = new(x * 73856093 ^ z * 19349663);
            // The cap is checked per tuft. Once it is reached, the remaining cells add nothing.
            for (int i = 0; i < tufos && saida.Count < TetoDeTufos; i++)
            {
                float px = x + (float)rng.NextDouble();
                float pz = z + (float)rng.NextDouble();
                float py = gat.HeightAt(px, pz);
                float rumo = (float)rng.NextDouble() * Mathf.Tau;
                // Uniform scale between 0.75 and 1.25.
                float escala = 0.75f + (float)rng.NextDouble() * 0.5f;
                var basis = new Basis(Vector3.Up, rumo).Scaled(new Vector3(escala, escala, escala));
                saida.Add(new Transform3D(basis, new Vector3(px, py, pz)));
            }
        }
        if (saida.Count == 0)
            return null;

        var mm = new MultiMesh
        {
            TransformFormat = MultiMesh.TransformFormatEnum.Transform3D,
            Mesh = Malha(),
            InstanceCount = saida.Count,
        };
        for (int i = 0; i < saida.Count; i++)
            mm.SetInstanceTransform(i, saida[i]);

        var node = new MultiMeshInstance3D { Name = "Grama", Multimesh = mm };
        node.CastShadow = GeometryInstance3D.ShadowCastingSetting.Off;
        // Bitmask 3 puts the grass on render layers 1 and 2.
        node.Layers = 3;

        // Reaching the cap means the cells visited last in dictionary order got no grass.
        if (saida.Count >= TetoDeTufos)
            Log.Warn($"Grama: bati no teto de {TetoDeTufos} tufos - parte do mapa ficou sem. "
                + "Baixe a densidade ou plante so onde o jogador anda.");
        Log.Info($"Grama: {saida.Count} tufos em {grama.Count} celulas");
        return node;
    }

    private static ArrayMesh Malha()
    {
        // Built on first use and then reused. The material sits on the mesh, so every instance
        // shares it.
        if (malha != null)
            return malha;
        var verts = new List<Vector3>();
        var uv = new List<Vector2>();
        // Two upright quads, one along X and one along Z, crossing at the origin.
        Plano(Vector3.Right, verts, uv);
        Plano(Vector3.Back, verts, uv);

        var arrays = new Godot.Collections.Array();
        arrays.Resize((int)Mesh.ArrayType.Max);
        arrays[(int)Mesh.ArrayType.Vertex] = verts.ToArray();
        arrays[(int)Mesh.ArrayType.TexUV] = uv.ToArray();

        var mesh = new ArrayMesh();
        mesh.AddSurfaceFromArrays(Mesh.PrimitiveType.Triangles, arrays);
        var mat = new ShaderMaterial { Shader = GD.Load<Shader>("res://shaders/grama.gdshader") };
        Texture2D tex = ResourceCache.GetTexture("data\\texture\\nossos\\grama_tufo.png", true);
        if (tex != null)
            mat.SetShaderParameter(De("tufo"), tex);
        else
            Log.Warn("grama: nao achei data/texture/nossos/grama_tufo.png (rode tools/gen/grama_textura.py)");
        mesh.SurfaceSetMaterial(0, mat);
        malha = mesh;
        return malha;
    }

    /// Dois triangulos de um plano.
    private static void Plano(Vector3 u, List<Vector3> verts, List<Vector2> uv)
    {
        // The base spans -0.5..0.5 along u at Y 0, and the top sits at Y -0.85. UV v is 1 at the
        // base and 0 at the top.
        Vector3 metade = u * 0.5f;
        Vector3 esq = -metade;
        Vector3 dir = metade;
        Vector3 topo = esq + Vector3.Up * -AlturaDoTufo;
        Vector3 topoDir = dir + Vector3.Up * -AlturaDoTufo;
        // The triangles are base-left, base-right, top-right and then top-right, top-left,
        // base-left.
        verts.Add(esq); uv.Add(new Vector2(0, 1));
        verts.Add(dir); uv.Add(new Vector2(1, 1));
        verts.Add(topoDir); uv.Add(new Vector2(1, 0));
        verts.Add(topoDir); uv.Add(new Vector2(1, 0));
        verts.Add(topo); uv.Add(new Vector2(0, 0));
        verts.Add(esq); uv.Add(new Vector2(0, 1));
    }
}
