/*
 * Builds water meshes over a GND cell grid. Build covers the whole grid at one level, while
 * BuildZonas splits the grid into zw by zh blocks and makes one mesh per distinct set of zone
 * parameters. MontarMalha emits two triangles per cell that has a top tile, gets a level from the
 * given function, and is not entirely below the wave trough. It then loads up to 32 frames into a
 * Texture2DArray and sets up a shader material. It returns null when no cell qualifies or no frame
 * image is found.
 */
using System.Collections.Generic;
using Godot;
using EvneVik.Core;
using EvneVik.Formats;
using EvneVik.Resources;

namespace EvneVik.World;

/// <summary>Planos de agua (RoWater): malha animada por Texture2DArray. A agua tem nivel proprio (nao combina quads como o terreno).</summary>
public static class WaterBuilder
{
    const float CellSize = 2f;

    /// <summary>Agua unica em todo o GND, no nivel da agua dada.</summary>
    public static MeshInstance3D Build(Gnd gnd, RoWater water)
    {
        return MontarMalha(gnd, water, (c, d) => water.Level);
    }

    /// <summary>Agua por zona: uma malha por combinacao de parametros de zona (nivel, animacao e textura propria). null se nenhuma celula tem agua.</summary>
    public static Node3D BuildZonas(Gnd gnd, RoWater[] zonas, int zw, int zh)
    {
        int bw = Mathf.Max(1, gnd.Width / zw), bh = Mathf.Max(1, gnd.Height / zh);
        // Example: width 100 and zw 3 give bw 33, so cell 99 maps to 99 / 33 = 3, clamped to block
        // 2. Leftover cells join the last block. zonas must hold at least zw * zh entries.
        int Zona(int c, int d) => Mathf.Min(c / bw, zw - 1) + Mathf.Min(d / bh, zh - 1) * zw;
        var raiz = new Node3D { Name = "Water" };
        var feitas = new HashSet<(int, float, float, float, int)>();
        foreach (RoWater z in zonas)
        {
            // Level is not part of the key. Zones that differ only in level share one mesh, and
            // each cell still takes its own zone's Level.
            var chave = (z.Type, z.WaveHeight, z.WaveSpeed, z.WavePitch, z.AnimSpeed);
            if (!feitas.Add(chave)) continue; // zonas identicas no mesmo GND viram uma malha so
            MeshInstance3D m = MontarMalha(gnd, z, (c, d) =>
            {
                RoWater z2 = zonas[Zona(c, d)];
                return (z2.Type, z2.WaveHeight, z2.WaveSpeed, z2.WavePitch, z2.AnimSpeed) == chave ? z2.Level : null;
            });
            if (m != null) raiz.AddChild(m);
        }
        // An empty root is freed and null is returned, so callers never get an empty node.
        if (raiz.GetChildCount() == 0) { raiz.Free(); return null; }
        return raiz;
    }

    static MeshInstance3D MontarMalha(Gnd gnd, RoWater water, System.Func<int, int, float?> nivelDe)
    {
        int zw = gnd.Width, zh = gnd.Height;
        // nivel is captured by Vertice and reset before each cell, so every vertex gets the level
        // of the cell being emitted.
        float nivel = water.Level, amp = water.WaveHeight;
        var verts = new List<Vector3>();
        var uvs = new List<Vector2>();
        void Vertice(int px, int py)
        {
            verts.Add(new Vector3(px * CellSize, nivel, py * CellSize));
            uvs.Add(new Vector2(px % 5 / 5f, py % 5 / 5f));
        }
        for (int y = 0; y < zh; y++)
            for (int x = 0; x < zw; x++)
            {
                Gnd.Cube c = gnd.Cubes[x + y * zw];
                if (c.TileUp < 0) continue;
                if (nivelDe(x, y) is not { } n) continue;
                nivel = n;
                float baixo = nivel - amp;
                // A cell is skipped when all four corner heights are at or below the level minus
                // the wave height.
                if (c.H1 <= baixo && c.H2 <= baixo && c.H3 <= baixo && c.H4 <= baixo) continue;
                int a = uvs.Count;
                Vertice(x, y); Vertice(x + 1, y); Vertice(x + 1, y + 1); Vertice(x + 1, y + 1); Vertice(x, y + 1); Vertice(x, y);
                // Vertice na borda direita/inferior da celula com UV 0 fecha o ciclo da textura em 1.
                for (int i = a; i < uvs.Count; i++)
                {
                    Vector2 t = uvs[i];
                    Vector3 v = verts[i];
                    // Example: for cell x = 4, the right vertices have px 5 and UV 0, so they are
                    // set to 1 and the five-cell texture repeat ends at 1 instead of wrapping
                    // back.
                    int vx = (int)(v.X / CellSize), vy = (int)(v.Z / CellSize);
                    if (vx > x && t.X == 0) t.X = 1;
                    if (vy > y && t.Y == 0) t.Y = 1;
                    uvs[i] = t;
                }
            }
        if (verts.Count == 0) return null;

        // Textura animada: waterN00..waterN31 jpg 256x256 (viram Texture2DArray = "frames"; a animacao vive no shader).
        var frames = new Godot.Collections.Array<Image>();
        string pa = Enc.Ko("워터");
        for (int i = 0; i < 32; i++)
        {
            Image img = ResourceCache.GetImage($@"data\texture\{pa}\water{water.Type}{i:00}.jpg");
            // Loading stops at the first missing frame. Each image is duplicated so resizing and
            // mipmaps change a copy, not the image ResourceCache returned. All layers are forced
            // to 256 by 256 because Texture2DArray layers must share one size.
            if (img == null) break;
            img = (Image)img.Duplicate();
            if (img.GetWidth() != 256 || img.GetHeight() != 256) img.Resize(256, 256, Image.Interpolation.Bilinear);
            img.GenerateMipmaps();
            frames.Add(img);
        }
        if (frames.Count == 0) { Log.Warn($"Texturas de agua tipo {water.Type} nao encontradas"); return null; }
        var tex = new Texture2DArray();
        tex.CreateFromImages(frames);

        var arr = new Godot.Collections.Array();
        arr.Resize((int)Mesh.ArrayType.Max);
        arr[(int)Mesh.ArrayType.Vertex] = verts.ToArray();
        arr[(int)Mesh.ArrayType.TexUV] = uvs.ToArray();
        var mesh = new ArrayMesh();
        mesh.AddSurfaceFromArrays(Mesh.PrimitiveType.Triangles, arr);

        ShaderMaterial mat = new() { Shader = GD.Load<Shader>("res://shaders/water.gdshader") };
        mat.SetShaderParameter(SN.De("frames"), tex);
        mat.SetShaderParameter(SN.De("frame_count"), frames.Count);
        mat.SetShaderParameter(SN.De("wave_height"), water.WaveHeight);
        mat.SetShaderParameter(SN.De("wave_speed"), water.WaveSpeed);
        mat.SetShaderParameter(SN.De("wave_pitch"), water.WavePitch);
        mat.SetShaderParameter(SN.De("anim_speed"), Mathf.Max(1, water.AnimSpeed));
        // Types 4 and 6 are drawn opaque with stylized off. Every other type uses 0.8 opacity.
        mat.SetShaderParameter(SN.De("opacity"), water.Type is 4 or 6 ? 1f : 0.8f);
        mat.SetShaderParameter(SN.De("stylized"), water.Type != 4 && water.Type != 6);
        mesh.SurfaceSetMaterial(0, mat);
        return new MeshInstance3D { Mesh = mesh, Name = "Water", CastShadow = GeometryInstance3D.ShadowCastingSetting.Off, Layers = 2 };
    }
}
