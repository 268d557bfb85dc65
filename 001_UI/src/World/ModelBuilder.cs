/*
 * Turns the .rsm models placed by an RSW map into Godot nodes. Build walks the map's model list,
 * loads each file through ResourceCache and turns its placement into a Transform3D. Animated
 * placements go to ModelosAnimados; static ones are grouped by file so each file gets one
 * MultiMeshInstance3D. Malha bakes the node transforms into a static mesh with one surface per
 * texture id and caches it per Rsm. Material and TexturaTranslucida cache shader materials and
 * alpha checks per texture name, and BuildSolto reuses the same mesh cache for a single model.
 */
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using Godot;
using EvneVik.Core;
using EvneVik.Formats;
using EvneVik.Resources;

namespace EvneVik.World;

/// <summary>
/// Modelos .rsm no espaço RO do mapa (Y para baixo). Cada arquivo vira uma malha (uma superfície
/// por textura, vértices já no espaço do modelo) e uma MultiMesh com uma cópia por objeto do RSW;
/// os que animam vão para o lote de ModelosAnimados.
/// </summary>
public static class ModelBuilder
{
    /// <summary>
    /// Keyed weakly by the Rsm object, so a baked mesh lives only as long as its Rsm; a null result
    /// is stored as well, so a model with no usable faces is not rebuilt on every call.
    /// </summary>
    private static readonly ConditionalWeakTable<Rsm, ArrayMesh> Malhas = new();
    /// <summary>
    /// Caches the alpha check per texture name, including a false result when the image fails to
    /// load.
    /// </summary>
    private static readonly ConcurrentDictionary<string, bool> Translucidas = new(StringComparer.Ordinal);
    /// <summary>
    /// One ShaderMaterial per texture name, shared by every mesh that uses that texture.
    /// </summary>
    private static readonly ConcurrentDictionary<string, ShaderMaterial> Materiais = new(StringComparer.Ordinal);
    /// <summary>
    /// A plain HashSet guarded by the lock below, so each missing file is warned about once per
    /// process.
    /// </summary>
    private static readonly HashSet<string> Avisados = new();

    /// <summary>Todos os modelos do mapa num nó só.</summary>
    public static Node3D Build(Rsw rsw, Gnd gnd)
    {
        var raiz = new Node3D { Name = "Modelos" };
        var animados = new ModelosAnimados { Name = "Animados" };
        var copias = new Dictionary<string, (Rsm Rsm, List<Transform3D> Lista)>(StringComparer.Ordinal);
        foreach (var m in rsw.Models)
        {
            string arquivo = "data\\model\\" + m.File;
            var rsm = ResourceCache.GetRsm(arquivo);
            if (rsm?.MainNode == null)
            {
                lock (Avisados) if (Avisados.Add(arquivo)) Log.Warn("Modelo nao encontrado: " + Enc.ToDiskPath(arquivo));
                continue;
            }
            var p = m.Position;
            // Centro is applied to vertices first, then scale, then the Y, X and Z rotations, then
            // the translation. X and Z are shifted by the ground's Width and Height; for example,
            // X = -10 on a ground with Width 100 becomes 90.
            var copia = ParaTransform(Mat4.Translation(p.X + gnd.Width, p.Y, p.Z + gnd.Height)
                * Mat4.RotZ(Mathf.DegToRad(m.Rotation.Z)) * Mat4.RotX(Mathf.DegToRad(m.Rotation.X)) * Mat4.RotY(Mathf.DegToRad(m.Rotation.Y))
                * Mat4.Scaling(m.Scale.X, m.Scale.Y, m.Scale.Z) * Centro(rsm));
            if (ModelosAnimados.Anima(rsm, m))
            {
                var b = rsm.BoundingBox;
                // The world bounds come from transforming the model's bounding box by the same
                // placement transform.
                animados.Adicionar(arquivo, rsm, m, copia, copia * new Aabb(b.Min, b.Max - b.Min));
                continue;
            }
            // The tuple holds a reference to the list, so adding to c.Lista also updates the copy
            // stored in the dictionary.
            if (!copias.TryGetValue(arquivo, out var c)) copias[arquivo] = c = (rsm, new List<Transform3D>());
            c.Lista.Add(copia);
        }
        foreach (var (rsm, lista) in copias.Values)
        {
            var malha = Malha(rsm);
            if (malha == null) continue;
            // The format is assigned before InstanceCount in the initializer, because Godot only
            // accepts a format change while the count is zero.
            var mm = new MultiMesh { TransformFormat = MultiMesh.TransformFormatEnum.Transform3D, Mesh = malha, InstanceCount = lista.Count };
            for (int i = 0; i < lista.Count; i++) mm.SetInstanceTransform(i, lista[i]);
            raiz.AddChild(new MultiMeshInstance3D { Multimesh = mm, CastShadow = GeometryInstance3D.ShadowCastingSetting.Off });
        }
        if (animados.Grupos > 0) { animados.Montar(); raiz.AddChild(animados); }
        else animados.Free();
        return raiz;
    }

    /// <summary>Um modelo avulso (efeitos): base no chão, centrado em X/Z e na escala pedida; null se o arquivo não existe.</summary>
    public static Node3D? BuildSolto(string file, float escala)
    {
        // Paths already starting with data\ (in any case) are used as given; bare names are looked
        // up under data\model\.
        var rsm = ResourceCache.GetRsm(file.StartsWith("data\\", StringComparison.OrdinalIgnoreCase) ? file : "data\\model\\" + file);
        var malha = rsm?.MainNode == null ? null : Malha(rsm);
        if (malha == null) return null;
        var no = new Node3D { Name = "Modelo", Transform = ParaTransform(Mat4.Scaling(escala, escala, escala) * Centro(rsm!)) };
        no.AddChild(new MeshInstance3D { Mesh = malha, CastShadow = GeometryInstance3D.ShadowCastingSetting.Off });
        return no;
    }

    /// <summary>Mat4 (colunas M0..M15) na Transform3D do Godot.</summary>
    public static Transform3D ParaTransform(in Mat4 m) => new(
        new Basis(new Vector3((float)m.M0, (float)m.M1, (float)m.M2), new Vector3((float)m.M4, (float)m.M5, (float)m.M6),
                  new Vector3((float)m.M8, (float)m.M9, (float)m.M10)),
        new Vector3((float)m.M12, (float)m.M13, (float)m.M14));

    /// <summary>A textura tem meia transparência (pede o shader de mistura)? Guardado por nome.</summary>
    public static bool TexturaTranslucida(string textura) => Translucidas.GetOrAdd(textura,
        t => ResourceCache.GetImage("data\\texture\\" + t) is { } img && img.DetectAlpha() == Image.AlphaMode.Blend);

    /// <summary>RSM 1.x: o meio em X/Z e o fundo da caixa vão para a origem; o 2.x já vem no lugar.</summary>
    private static Mat4 Centro(Rsm rsm) => rsm.IsVersion2 ? Mat4.Identity
        : Mat4.Translation(-rsm.BoundingBox.Center.X, -rsm.BoundingBox.Max.Y, -rsm.BoundingBox.Center.Z);

    /// <summary>Malha do modelo na pose de repouso, uma superfície por textura.</summary>
    private static ArrayMesh? Malha(Rsm rsm)
    {
        if (Malhas.TryGetValue(rsm, out var pronta)) return pronta;
        // Sorted by texture id, so surfaces are added in ascending id order; a surface index
        // matches the id only when no id is skipped.
        var porTextura = new SortedDictionary<int, (List<Vector3> V, List<Vector3> N, List<Vector2> Uv)>();
        foreach (var n in rsm.Nodes)
        {
            // For 2.x files the offset follows the Mat3. For 1.x files the node Matrix comes
            // first, plus the offset unless IsOnly is set.
            var m = rsm.IsVersion2 ? Mat4.Translation(n.Offset.X, n.Offset.Y, n.Offset.Z) * Mat4.FromMat3(n.Mat3)
                : (n.IsOnly ? n.Matrix : n.Matrix * Mat4.Translation(n.Offset.X, n.Offset.Y, n.Offset.Z)) * Mat4.FromMat3(n.Mat3);
            foreach (var f in n.Faces)
            {
                // Faces that point at a vertex outside the node's array are dropped instead of
                // throwing.
                if (f.V0 >= n.Vertices.Length || f.V1 >= n.Vertices.Length || f.V2 >= n.Vertices.Length) continue;
                if (f.TexId >= n.TextureIds.Length || rsm.TextureFor(n, f) == null) continue;
                int tex = n.TextureIds[f.TexId];
                if (!porTextura.TryGetValue(tex, out var b)) porTextura[tex] = b = (new(), new(), new());
                Vector3 p0 = m.TransformPoint(n.Vertices[f.V0]), p1 = m.TransformPoint(n.Vertices[f.V1]), p2 = m.TransformPoint(n.Vertices[f.V2]);
                var fn = (p1 - p0).Cross(p2 - p0);
                // A flat per-face normal whose sign follows the winding. ShadeType 0 gives zero
                // normals, and a degenerate triangle (a squared cross product of at most 1e-12)
                // falls back to Up.
                fn = rsm.ShadeType == 0 ? Vector3.Zero : fn.LengthSquared() > 1e-12f ? fn.Normalized() : Vector3.Up;
                b.V.Add(p0); b.V.Add(p1); b.V.Add(p2);
                b.N.Add(fn); b.N.Add(fn); b.N.Add(fn);
                b.Uv.Add(Uv(n, f.T0)); b.Uv.Add(Uv(n, f.T1)); b.Uv.Add(Uv(n, f.T2));
            }
        }
        ArrayMesh? malha = null;
        if (porTextura.Count > 0)
        {
            malha = new ArrayMesh();
            foreach (var (tex, b) in porTextura)
            {
                var arrays = new Godot.Collections.Array();
                arrays.Resize((int)Mesh.ArrayType.Max);
                arrays[(int)Mesh.ArrayType.Vertex] = b.V.ToArray();
                arrays[(int)Mesh.ArrayType.Normal] = b.N.ToArray();
                arrays[(int)Mesh.ArrayType.TexUV] = b.Uv.ToArray();
                malha.AddSurfaceFromArrays(Mesh.PrimitiveType.Triangles, arrays);
                // The material is looked up by texture name and attached to the surface that was
                // just added, which is the last one.
                malha.SurfaceSetMaterial(malha.GetSurfaceCount() - 1, Material(rsm.Textures[tex]));
            }
        }
        Malhas.AddOrUpdate(rsm, malha!);
        return malha;
    }

    /// <summary>
    /// A texture-coordinate index past the end of the array yields (0,0).
    /// </summary>
    private static Vector2 Uv(Rsm.Node n, int i) => i < n.TexCoords.Length ? n.TexCoords[i] : Vector2.Zero;

    private static ShaderMaterial Material(string textura) => Materiais.GetOrAdd(textura, t =>
    {
        // Textures with partial alpha get the blend shader; all others get the opaque model
        // shader.
        var mat = new ShaderMaterial { Shader = GD.Load<Shader>(TexturaTranslucida(t) ? "res://shaders/model_blend.gdshader" : "res://shaders/model.gdshader") };
        // Albedo is set only when the texture loads; otherwise the material keeps the shader's
        // default.
        if (ResourceCache.GetTexture("data\\texture\\" + t) is { } tex) mat.SetShaderParameter(SN.De("albedo"), tex);
        return mat;
    });
}
