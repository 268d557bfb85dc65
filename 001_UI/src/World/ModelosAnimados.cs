/*
 * Plays back keyframed RSM model animation for many placed copies at once. For each group (one RSM
 * shared by several placements), Preparar links the nodes to their parents and orders them parent
 * first. Montar then builds one MultiMesh per node that has textured faces, with one instance per
 * copy. Each frame, _Process computes a frame number per group, accumulates every node's pose
 * through its parent chain and writes the poses, normal matrices and UV animation values into each
 * node's ShaderMaterials. The vertices stay in node space, so the shader has to apply the pose.
 * Montar must run after the groups are filled and before the per-frame updates rely on the
 * materials.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Godot;
using EvneVik.Core;
using EvneVik.Formats;
using EvneVik.Resources;

namespace EvneVik.World;

// Modelos animados por instância: MultiMesh por (grupo, objeto RSM), com transform próprio por
// instância; a pose de cada nó vai ao shader do modelo a cada quadro.
public partial class ModelosAnimados : Node3D
{
    /// <summary>
    /// Frames per second of the RSM1 clock. QuadroAtual multiplies elapsed seconds by this before
    /// applying the per-model step.
    /// </summary>
    private const float FpsLegado = 60f;

    private readonly Dictionary<string, Grupo> _grupos = new Dictionary<string, Grupo>(System.StringComparer.Ordinal);
    /// <summary>
    /// Groups in the order that Montar builds them and Atualizar animates them.
    /// </summary>
    private readonly List<Grupo> _lista = new List<Grupo>();
    /// <summary>
    /// Every material created by MontaMesh, so that _Process can push the inverse map transform to
    /// all of them in one pass.
    /// </summary>
    private readonly List<ShaderMaterial> _materiais = new List<ShaderMaterial>();
    /// <summary>
    /// Engine tick in milliseconds taken in _Ready. It is the zero point of the animation clock.
    /// </summary>
    private ulong _inicio;
    /// <summary>
    /// Last global transform pushed to the shaders. It starts null, so the first _Process always
    /// uploads it.
    /// </summary>
    private Transform3D? _ctInv;
    public int Grupos => _lista.Count;
    public int Copias
    {
        // Total instances across all groups, summed on every read.
        get { int n = 0; foreach (Grupo g in _lista) n += g.Copias.Count; return n; }
    }

    private static readonly StringName SAlbedo = new StringName("albedo");
    private static readonly StringName SAnimado = new StringName("animado");
    private static readonly StringName SNo = new StringName("anim_no");
    private static readonly StringName SNormal = new StringName("anim_normal");
    private static readonly StringName SCt = new StringName("ro_inv");
    private static readonly StringName SUv = new StringName("uv_anim");
    private static readonly StringName SUvGiro = new StringName("uv_giro");

    /// <summary>
    /// Keyed weakly by the Rsm object, so a cached movement flag goes away when that model is
    /// collected. The value is a boxed bool.
    /// </summary>
    private static readonly ConditionalWeakTable<Rsm, object> CacheMov = new ConditionalWeakTable<Rsm, object>();

    /// <summary>Pode entrar no lote de modelos animados?</summary>
    public static bool Anima(Rsm rsm, Rsw.Model? m)
    {
        // Returns false for a model with no main node, and for a missing placement.
        if (rsm?.MainNode == null || m == null) return false;
        // só os tipos 1 (uma vez) e 2 (loop) animam.
        if (m.AnimType != 1 && m.AnimType != 2) return false;
        // A zero-length animation would give QuadroAtual nothing to cycle through.
        if (rsm.AnimLength <= 0) return false;
        if (rsm.IsVersion2)
        {
            // RSM2 timing divides by the model's Fps and multiplies by the placement's speed, so
            // either being zero or negative rules the model out.
            if (rsm.Fps <= 0 || m.AnimSpeed <= 0) return false;
        }
        // RSM1: o passo vem do AnimSpeed; passo 0 não anima.
        else if (PassoLegado(m.AnimSpeed) <= 0) return false;
        // sem keys que mudem no tempo: nada a animar (cacheado por RSM).
        return TemMovimento(rsm);
    }

    /// <summary>
    /// Converts the RSM1 speed into an integer frame step per 60 Hz tick. For example, 1.5 / 3 ×
    /// 100 = 50, while 0.02 truncates to 0, which means no animation.
    /// </summary>
    private static int PassoLegado(float animSpeed) => animSpeed > 0 ? (int)(animSpeed / 3f * 100f) : 0;

    /// <summary>Alguma parte do RSM se move no tempo? O resultado fica cacheado por RSM.</summary>
    public static bool TemMovimento(Rsm rsm)
    {
        // Returns the cached flag when this Rsm has been checked before. Otherwise it scans the
        // nodes and stops at the first moving one.
        if (CacheMov.TryGetValue(rsm, out object? c)) return (bool)c;
        bool r = false;
        foreach (Rsm.Node n in rsm.Nodes)
            if (NodeAnimado(rsm, n)) { r = true; break; }
        // A failure to store the flag is ignored, and the computed result is still returned.
        try { CacheMov.AddOrUpdate(rsm, r); } catch { }
        return r;
    }

    private static bool NodeAnimado(Rsm rsm, Rsm.Node n)
    {
        // Rotation keys count as movement in both versions. Position, scale and texture keys are
        // only checked for RSM2.
        if (TemKeys(n.RotKeys)) return true;
        if (!rsm.IsVersion2) return false;
        // no v2 as keys de translação/escala valem apenas quando MUDAM entre os quadros.
        for (int i = 1; i < n.PosKeys.Length; i++)
        {
            // The squared-distance threshold of 1e-6 means a key must differ from the first key by
            // more than 0.001 units.
            if ((n.PosKeys[i].Pos - n.PosKeys[0].Pos).LengthSquared() > 0.000001f) return true;
        }
        for (int i = 1; i < n.ScaleKeys.Length; i++)
        {
            // Scale keys must differ by more than 0.0001 in length, since the threshold is the
            // squared value 1e-8.
            if ((n.ScaleKeys[i].Scale - n.ScaleKeys[0].Scale).LengthSquared() > 0.00000001f) return true;
        }
        foreach (Rsm.TexAnim ta in n.TexAnims)
            foreach (Rsm.TexKey[]? canal in ta.Canais)
                if (canal != null)
                {
                    for (int i = 1; i < canal.Length; i++)
                        if (System.Math.Abs(canal[i].Value - canal[0].Value) > 0.00001f) return true;
                }
        return false;
    }

    private static bool TemKeys(Rsm.RotKey[] keys)
    {
        // A single rotation key is a fixed orientation, not movement.
        if (keys.Length < 2) return false;
        // Every key is compared with the first key. A key counts as different when the absolute
        // dot product falls below 0.99999.
        Quaternion q0 = QuatDe(in keys[0]);
        for (int i = 1; i < keys.Length; i++)
        {
            // q e -q são a mesma rotação.
            if (System.Math.Abs(q0.Dot(QuatDe(in keys[i]))) < 0.99999f) return true;
        }
        return false;
    }

    private static Quaternion QuatDe(in Rsm.RotKey k)
    {
        // The key components are cast to float and normalised, so key scale does not affect the
        // dot-product tests or the slerp.
        Quaternion q = new Quaternion((float)k.X, (float)k.Y, (float)k.Z, (float)k.W);
        float comp = q.Length();
        // degenerado (zero): identidade no lugar da key.
        return comp > 1f / 1000000f ? q / comp : Quaternion.Identity;
    }

    /// <summary>Liga os nós do grupo aos pais, ordena pai antes de filho e calcula as poses de repouso.</summary>
    private static void Preparar(Grupo g)
    {
        Rsm rsm = g.Rsm;
        int total = rsm.Nodes.Count;
        // Builds one Nó per RSM node at the same index, so parent links and Ordem use the indices
        // of rsm.Nodes.
        g.Nos = new Nó[total];
        for (int i = 0; i < total; i++) g.Nos[i] = new Nó { Rsm = rsm.Nodes[i] };
        for (int i = 0; i < total; i++)
        {
            Rsm.Node n = rsm.Nodes[i];
            // Nodes with no parent name, or naming themselves, stay roots (Pai = -1).
            if (string.IsNullOrEmpty(n.ParentName) || n.ParentName == n.Name) continue;
            for (int p = 0; p < total; p++)
            {
                // Takes the first other node with a matching name. If the name matches nothing,
                // the node stays a root.
                if (p != i && rsm.Nodes[p].Name == n.ParentName) { g.Nos[i].Pai = p; break; }
            }
        }
        // ciclo na cadeia de pais: o nó vira raiz.
        for (int i = 0; i < total; i++)
        {
            // Walks up from each node, recording the indices it has seen. Revisiting an index
            // means a cycle, so the starting node is cut loose as a root.
            HashSet<int> vistos = new HashSet<int> { i };
            int p = g.Nos[i].Pai;
            while (p >= 0)
            {
                if (!vistos.Add(p)) { g.Nos[i].Pai = -1; break; }
                p = g.Nos[p].Pai;
            }
        }
        List<int> ordem = new List<int>(total);
        bool[] visitado = new bool[total];
        // Depth-first visit that adds a parent before its child. Without the cycle removal above,
        // this recursion would never end.
        void Visitar(int i)
        {
            if (visitado[i]) return;
            if (g.Nos[i].Pai >= 0) Visitar(g.Nos[i].Pai);
            visitado[i] = true;
            ordem.Add(i);
        }
        for (int i = 0; i < total; i++) Visitar(i);
        // Ordem lets a single forward pass compute poses, because each parent's PoseLocal is
        // already set when its child is reached.
        g.Ordem = ordem.ToArray();
        foreach (int i in g.Ordem)
        {
            Nó no = g.Nos[i];
            // A node animates if it moves itself or if any ancestor does. The parent's flag is
            // already final because of the ordering.
            no.Anima = NodeAnimado(rsm, no.Rsm) || (no.Pai >= 0 && g.Nos[no.Pai].Anima);
            if (rsm.IsVersion2)
            {
                Transform3D proprio = TransformDe(no.Rsm);
                Transform3D pai = no.Pai >= 0 ? TransformDe(g.Nos[no.Pai].Rsm) : Transform3D.Identity;
                // Stores the RSM2 rest pose relative to the parent by removing the parent's
                // transform. If the parent basis is singular (|det| ≤ 1e-12), it keeps the node's
                // own transform.
                no.ROriginRot = System.Math.Abs(pai.Basis.Determinant()) > 1e-12f ? pai.AffineInverse() * proprio : proprio;
            }
            else
            {
                Rsm.Node n = no.Rsm;
                Mat4 giro = Mat4.AxisAngle(n.RotAngle, n.RotAxis.X, n.RotAxis.Y, n.RotAxis.Z);
                // RSM1 rest rotation is built from the node's axis and angle. PoseLegada uses it
                // when the node has no rotation keys.
                no.RsBase = ModelBuilder.ParaTransform(in giro).Basis;
            }
        }
    }

    /// <summary>
    /// Combines the node's 3×3 matrix with its offset as the translation.
    /// </summary>
    private static Transform3D TransformDe(Rsm.Node n) => new Transform3D(Mat3(n.Mat3), n.Offset);

    /// <summary>Monta uma MultiMesh por (grupo RSM, objeto) com as cópias do grupo.</summary>
    public void Montar()
    {
        Shader sh = GD.Load<Shader>("res://shaders/model.gdshader");
        Shader shT = GD.Load<Shader>("res://shaders/model_blend.gdshader");
        // pré-carrega as texturas em paralelo.
        HashSet<string> texturas = new HashSet<string>(System.StringComparer.Ordinal);
        // Texture names are deduplicated with an ordinal set, so each texture is requested once no
        // matter how many groups share it.
        foreach (Grupo g in _lista) foreach (string t in g.Rsm.Textures) texturas.Add(t);
        Parallel.ForEach(texturas, Carga.Opcoes, t =>
        {
            ModelBuilder.TexturaTranslucida(t);              // pré-computa o cache
            ResourceCache.GetTexture("data\\texture\\" + t);
        });

        int mmeshId = 0;
        foreach (Grupo g in _lista)
        {
            // pra frustum: união das caixas das cópias.
            Aabb? caixaGrupo = null;
            // The union of the per-copy boxes of the group. It is assigned to every MultiMesh of
            // the group so that culling covers all the copies.
            foreach (Aabb c in g.Caixas) caixaGrupo = caixaGrupo.HasValue ? caixaGrupo.Value.Merge(c) : c;
            for (int o = 0; o < g.Nos.Length; o++)
            {
                ArrayMesh? mesh = MontaMesh(g, g.Nos[o], sh, shT);
                // Nodes whose faces all lack a texture or valid vertex indices produce no mesh and
                // no MultiMesh.
                if (mesh == null) continue;
                MultiMesh mm = new MultiMesh { TransformFormat = MultiMesh.TransformFormatEnum.Transform3D, Mesh = mesh };
                mm.InstanceCount = g.Copias.Count;
                // Instance i takes copy i's placement transform. The node's pose is applied in the
                // shader, not here.
                for (int i = 0; i < g.Copias.Count; i++) mm.SetInstanceTransform(i, g.Copias[i]);
                MultiMeshInstance3D mmi = new MultiMeshInstance3D { Name = $"A{mmeshId++}", Multimesh = mm };
                mmi.CastShadow = GeometryInstance3D.ShadowCastingSetting.Off;    // sem sombras
                if (caixaGrupo.HasValue) mmi.CustomAabb = caixaGrupo.Value;
                AddChild(mmi);
            }
            // The boxes are only needed while building, so they are dropped once the group's
            // meshes exist.
            g.Caixas.Clear();
        }

        // With tudo = true, every node uploads its pose at time 0, including nodes that Atualizar
        // skips later because they never move.
        Atualizar(0, true);  // pose inicial
    }

    /// <summary>Mesh de um nó do RSM (objeto), uma superfície por textura.</summary>
    private ArrayMesh? MontaMesh(Grupo g, Nó no, Shader sh, Shader shT)
    {
        Rsm rsm = g.Rsm;
        Rsm.Node n = no.Rsm;

        // bucket por textura: vértices, normal da face e UVs
        SortedDictionary<int, Bucket> buckets = new SortedDictionary<int, Bucket>();
        foreach (Rsm.Face f in n.Faces)
        {
            // Skips faces that point past the vertex array instead of indexing out of range.
            if (f.V0 >= n.Vertices.Length || f.V1 >= n.Vertices.Length || f.V2 >= n.Vertices.Length) continue;
            if (rsm.TextureFor(n, f) == null) continue;
            // The SortedDictionary keeps the buckets ordered by TexId, so the surface order
            // follows ascending texture ids.
            if (!buckets.TryGetValue(f.TexId, out Bucket b)) buckets[f.TexId] = b = new Bucket();
            Vector3 p0 = n.Vertices[f.V0], p1 = n.Vertices[f.V1], p2 = n.Vertices[f.V2];
            // normal da face no espaço do nó.
            Vector3 fn = (p1 - p0).Cross(p2 - p0);
            // A zero-area face would give a zero cross product, so Up stands in.
            fn = fn.LengthSquared() > 1e-12f ? fn.Normalized() : Vector3.Up;
            if (rsm.ShadeType == 0) fn = Vector3.Zero;       // shadeType 0 = sem sombreamento
            b.Verts.Add(p0); b.Verts.Add(p1); b.Verts.Add(p2);
            b.Normais.Add(fn); b.Normais.Add(fn); b.Normais.Add(fn);
            // UV indices outside TexCoords read as (0,0), through the UvDe overload below.
            b.Uvs.Add(UvDe(n, f.T0)); b.Uvs.Add(UvDe(n, f.T1)); b.Uvs.Add(UvDe(n, f.T2));
        }
        if (buckets.Count == 0) return null;

        ArrayMesh mesh = new ArrayMesh();
        foreach ((int texId, Bucket b) in buckets)
        {
            // Looks up the texture name with a face that carries only this TexId. The faces in
            // this bucket already passed the TextureFor check with that id.
            string tname = rsm.TextureFor(n, new Rsm.Face { TexId = (ushort)texId })!;
            Godot.Collections.Array arrs = new Godot.Collections.Array();
            arrs.Resize((int)Mesh.ArrayType.Max);
            arrs[(int)Mesh.ArrayType.Vertex] = b.Verts.ToArray();
            arrs[(int)Mesh.ArrayType.Normal] = b.Normais.ToArray();
            arrs[(int)Mesh.ArrayType.TexUV] = b.Uvs.ToArray();
            mesh.AddSurfaceFromArrays(Mesh.PrimitiveType.Triangles, arrs);

            // textura translúcida → shader de blend.
            ShaderMaterial mat = new ShaderMaterial { Shader = ModelBuilder.TexturaTranslucida(tname) ? shT : sh };
            Texture2D? tex = ResourceCache.GetTexture("data\\texture\\" + tname);
            if (tex != null) mat.SetShaderParameter(SAlbedo, tex);
            mat.SetShaderParameter(SAnimado, true);
            // The material goes on the surface that was just added, the last one, so the materials
            // line up with the buckets.
            mesh.SurfaceSetMaterial(mesh.GetSurfaceCount() - 1, mat);
            Rsm.TexAnim? ta = null;
            // If several texture animations name this texture id, the last one wins.
            foreach (Rsm.TexAnim t in n.TexAnims) if (t.Texture == texId) ta = t;
            // Keeps the material on the node so Atualizar can write this node's pose and UV
            // animation into it.
            no.Materiais.Add(new MaterialDoNo { M = mat, Anim = ta });
            _materiais.Add(mat);
        }
        return mesh;
    }

    /// <summary>
    /// Returns (0,0) for a texture coordinate index outside the array.
    /// </summary>
    private static Vector2 UvDe(Rsm.Node n, int i) => i < n.TexCoords.Length ? n.TexCoords[i] : Vector2.Zero;

    public override void _Ready() => _inicio = Time.GetTicksMsec();

    public override void _Process(double delta)
    {
        // Nothing is updated while the group list is empty or the node is hidden, and the clock
        // keeps running meanwhile.
        if (_lista.Count == 0 || !IsVisibleInTree()) return;
        // só na mudança do transform do mapa
        Transform3D gt = GlobalTransform;
        if (_ctInv != gt)
        {
            _ctInv = gt;
            // The inverse of the map node's global transform, converted to a 4×4 matrix for the
            // ro_inv parameter on every material.
            Projection pInv = new Projection(gt.AffineInverse());
            foreach (ShaderMaterial m in _materiais) m.SetShaderParameter(SCt, pInv);
        }
        // Elapsed seconds since _Ready. The clock is shared by all groups, and each group applies
        // its own speed.
        Atualizar((Time.GetTicksMsec() - _inicio) / 1000.0, false);
    }

    private void Atualizar(double segundos, bool tudo)
    {
        foreach (Grupo g in _lista)
        {
            // All nodes in a group use the same frame number.
            float frame = QuadroAtual(g, segundos);
            // nós em ordem de pai: o pai já tem a pose acumulada.
            foreach (int i in g.Ordem)
            {
                Nó no = g.Nos[i];
                Transform3D animado = g.Rsm.IsVersion2 ? PoseV2(no, frame) : PoseLegada(no, frame);
                // PoseLocal is computed even for nodes that do not move, because their children
                // multiply onto it.
                no.PoseLocal = no.Pai >= 0 ? g.Nos[no.Pai].PoseLocal * animado : animado;
                // After the first upload, non-moving nodes keep their earlier shader values.
                if (!no.Anima && !tudo) continue;        // pose constante: uploado na criação
                Transform3D t = no.PoseLocal;
                if (!g.Rsm.IsVersion2)
                {
                    // v1 aplica a matriz do nó depois da pose acumulada.
                    Transform3D pm = new Transform3D(Mat3(no.Rsm.Mat3), no.Rsm.IsOnly ? Vector3.Zero : no.Rsm.Offset);
                    t *= pm;
                }
                // The normal matrix is the inverse transpose of the pose basis. A singular basis
                // (|det| ≤ 1e-12) falls back to the identity.
                Basis ctN = System.Math.Abs(t.Basis.Determinant()) > 1e-12f ? t.Basis.Inverse().Transposed() : Basis.Identity;
                Projection m4 = new Projection(t);
                foreach (MaterialDoNo d in no.Materiais)
                {
                    d.M.SetShaderParameter(SNo, m4);
                    d.M.SetShaderParameter(SNormal, ctN);   // transpose da inversa
                }
            }
            // animação de UV (texanim).
            foreach (Nó no in g.Nos)
            {
                foreach (MaterialDoNo d in no.Materiais)
                {
                    if (d.Anim == null) continue;
                    // Returns u1, v1, u2, v2 and the rotation angle for this frame. The first four
                    // go out as one vector, and the angle is sent separately.
                    float[] u = UvDe(d.Anim, frame);
                    d.M.SetShaderParameter(SUv, new Vector4(u[0], u[1], u[2], u[3]));
                    d.M.SetShaderParameter(SUvGiro, u[4]);
                }
            }
        }
    }

    /// <summary>Frame do grupo segundo o tipo: 1 = uma vez, parando no último quadro; senão loop.</summary>
    private static float QuadroAtual(Grupo g, double segundos)
    {
        Rsm rsm = g.Rsm;
        if (rsm.IsVersion2)
        {
            // RSM2 time in milliseconds, scaled by the placement speed stored in g.Fps. tl is the
            // clip length in milliseconds. For example, AnimLength 60 at 30 fps gives tl = 2000.
            // With speed 1 at 2.5 s, looping gives t = 500 and frame 15, while type 1 holds at
            // 1999 ms, which is frame 59.97.
            double t = segundos * 1000.0 * g.Fps;
            double tl = 1000.0 * rsm.AnimLength / rsm.Fps;
            // duração de até 1 ms: fica no frame 0.
            if (tl <= 1.0) return 0f;
            t = g.Tipo == 1 ? System.Math.Min(t, tl - 1.0) : t % tl;
            return (float)(rsm.Fps * t / 1000.0);
        }
        // RSM1 uses g.Fps as the speed value for the step. Speed 1.5 gives a step of 50.
        int passo = PassoLegado(g.Fps);
        int len = rsm.AnimLength;
        if (passo <= 0 || len <= 0) return 0f;
        double f = segundos * FpsLegado;    // frames do RSM1 (60 por segundo)
        // For example, with step 50 and length 1000, at 1 s f = 60, and 60 × 50 is clamped to 999
        // for a type 1 animation.
        if (g.Tipo == 1) return (float)System.Math.Min(f * passo, len - 1);              // uma vez
        // The number of 60 Hz ticks in one cycle, rounded up. With length 1000 and step 50 this is
        // 20, so at 0.5 s the tick is 30 % 20 = 10 and the frame is 500.
        int periodo = (len + passo - 1) / passo;
        return (float)System.Math.Min(f % periodo * passo, len);                          // loop
    }

    /// <summary>Pose relativa animada do nó no RSM1: rotação da key (slerp entre keys adjacentes) · escala.</summary>
    private static Transform3D PoseLegada(Nó no, float frame)
    {
        Rsm.Node n = no.Rsm;
        Basis rs;
        Rsm.RotKey[] keys = n.RotKeys;
        // Without keys, the node uses its rest rotation. With exactly one key, that key is used at
        // every frame.
        if (keys.Length == 0) rs = no.RsBase;
        else if (keys.Length == 1) rs = new Basis(QuatDe(in keys[0]));
        else
        {
            // Finds the first key whose frame is later than the current frame. For keys at 0 and
            // 100 and frame 50, j = 1 and u = 0.5.
            int j = 1;
            while (j < keys.Length && keys[j].Frame <= frame) j++;
            if (j >= keys.Length) rs = new Basis(QuatDe(in keys[^1]));          // segura o último
            else if (frame <= keys[0].Frame) rs = new Basis(QuatDe(in keys[0]));
            else
            {
                Rsm.RotKey a = keys[j - 1], b = keys[j];
                // When both keys have W exactly 1, the rotation is taken as the identity without
                // interpolating.
                if (a.W == 1.0 && b.W == 1.0) rs = Basis.Identity;      // ambas identidade
                else
                {
                    // keys com o mesmo frame: u = 0 em vez de divisão por zero.
                    float u = b.Frame != a.Frame ? (frame - a.Frame) / (b.Frame - a.Frame) : 0f;
                    rs = new Basis(Slerp(QuatDe(in a), QuatDe(in b), u));
                }
            }
        }
        Basis local = Basis.FromScale(n.Scale);
        // Scale is applied first, then rotation, with the node's fixed position as the
        // translation.
        return new Transform3D(rs * local, n.Pos);
    }

    /// <summary>Pose relativa do RSM2: escala, rotação e translação interpoladas entre as keys; sem keys,
    /// vale a pose de repouso relativa ao pai.</summary>
    private static Transform3D PoseV2(Nó no, float frame)
    {
        Rsm.Node n = no.Rsm;
        Basis local = Basis.FromScale(ScaleV2(n.ScaleKeys, frame));
        Basis rs;
        Rsm.RotKey[] keys = n.RotKeys;
        // A node without rotation keys keeps the rotation of its rest pose relative to its parent.
        if (keys.Length == 0) rs = no.ROriginRot.Basis;
        else if (keys.Length == 1 || frame >= keys[^1].Frame)
        {
            Rsm.RotKey k = keys.Length == 1 ? keys[0] : keys[^1];
            rs = new Basis(QuatDe(in k));
        }
        else
        {
            int j = 0;
            while (j < keys.Length && keys[j].Frame <= frame) j++;
            // Before the first key, it interpolates from the rest rotation at frame 0. For
            // example, with keys at 20 and 40 and frame 10, j = 0, f0 = 0 and u = 0.5 from rest
            // toward key 20.
            Quaternion p0 = j > 0 ? QuatDe(in keys[j - 1]) : ParaQuat(no.ROriginRot.Basis);
            float f0 = j > 0 ? keys[j - 1].Frame : 0;
            Quaternion p1 = QuatDe(in keys[j]);
            float u = keys[j].Frame != f0 ? (frame - f0) / (keys[j].Frame - f0) : 0f;
            // u is clamped so that the frame arithmetic cannot overshoot the keys.
            rs = new Basis(Slerp(p0, p1, System.Math.Clamp(u, 0f, 1f)));
        }
        // Position falls back to the rest-pose origin when the node has no position keys.
        Vector3 pos = PosKeyV2(n.PosKeys, frame, no.ROriginRot.Origin);
        return new Transform3D(rs * local, pos);
    }

    private static Vector3 ScaleV2(Rsm.ScaleKey[] keys, float frame)
    {
        // Without scale keys, the scale is 1 on every axis. Before the first key, it blends up
        // from 1.
        if (keys.Length == 0) return Vector3.One;
        if (keys.Length == 1 || frame >= keys[^1].Frame) return keys.Length == 1 ? keys[0].Scale : keys[^1].Scale;
        int j = 0;
        while (j < keys.Length && keys[j].Frame <= frame) j++;
        Vector3 p0 = j > 0 ? keys[j - 1].Scale : Vector3.One;
        float f0 = j > 0 ? keys[j - 1].Frame : 0;
        float u = keys[j].Frame != f0 ? (frame - f0) / (keys[j].Frame - f0) : 0f;
        return p0.Lerp(keys[j].Scale, System.Math.Clamp(u, 0f, 1f));
    }

    private static Vector3 PosKeyV2(Rsm.PosKey[] keys, float frame, Vector3 defaultPos)
    {
        // Follows the same pattern as ScaleV2, but the fallback and the starting value before the
        // first key are the rest position.
        if (keys.Length == 0) return defaultPos;
        if (keys.Length == 1 || frame >= keys[^1].Frame) return keys.Length == 1 ? keys[0].Pos : keys[^1].Pos;
        int j = 0;
        while (j < keys.Length && keys[j].Frame <= frame) j++;
        Vector3 p0 = j > 0 ? keys[j - 1].Pos : defaultPos;
        float f0 = j > 0 ? keys[j - 1].Frame : 0;
        float u = keys[j].Frame != f0 ? (frame - f0) / (keys[j].Frame - f0) : 0f;
        return p0.Lerp(keys[j].Pos, System.Math.Clamp(u, 0f, 1f));
    }

    /// <summary>UV animado no frame (texanim): u1/v1/u2/v2/ângulo, interp linear entre keys adjacentes;
    /// canal sem key fica na identidade (0,0,1,1,0).</summary>
    private static float[] UvDe(Rsm.TexAnim ta, float frame)
    {
        // Values are indexed 0–4 as u1, v1, u2, v2 and angle. Channels that are missing or empty
        // keep these identity defaults.
        float[] r = { 0f, 0f, 1f, 1f, 0f };
        for (int c = 0; c < 5; c++)
        {
            Rsm.TexKey[]? ks = ta.Canais[c];
            if (ks == null || ks.Length == 0) continue;
            // With one key, or past the last key, the channel holds the last value. Before the
            // first key, it holds the first value.
            if (ks.Length == 1 || frame >= ks[^1].Frame) { r[c] = ks[^1].Value; continue; }
            if (frame <= ks[0].Frame) { r[c] = ks[0].Value; continue; }
            int j = 1;
            while (j < ks.Length && ks[j].Frame <= frame) j++;
            Rsm.TexKey a = ks[j - 1], b = ks[j];
            float u = b.Frame != a.Frame ? (frame - a.Frame) / (b.Frame - a.Frame) : 0f;
            // Linear blend between adjacent keys. For example, values 0 and 1 at frames 10 and 20
            // give 0.3 at frame 13.
            r[c] = a.Value + (b.Value - a.Value) * u;
        }
        return r;
    }

    private static Quaternion Slerp(Quaternion a, Quaternion b, float t)
    {
        float d = a.Dot(b);
        // Negating one quaternion when the dot product is negative makes the interpolation take
        // the shorter arc between the same two rotations.
        if (d < 0) { a = -a; d = -d; }             // caminho mais curto
        Quaternion q;
        // Above 0.9995, sin(w) is close to zero, so a plain linear blend replaces the slerp
        // division. The renormalisation below repairs its length.
        if (d > 0.9995f) q = a * (1f - t) + b * t;  // quase paralelo: nlerp evita NaN
        else
        {
            // Min keeps rounding from pushing the dot product above 1, where Acos would return
            // NaN.
            float w = System.MathF.Acos(System.Math.Min(d, 1f));
            float s = System.MathF.Sin(w);
            q = a * (System.MathF.Sin((1f - t) * w) / s) + b * (System.MathF.Sin(t * w) / s);
        }
        float comp = q.Length();
        // resultado degenerado: identidade.
        return comp > 1e-6f ? q / comp : Quaternion.Identity;
    }

    private static Quaternion ParaQuat(Basis b)
    {
        // base degenerada vira identidade; senão ortonormaliza e tira a reflexão antes do quaternion.
        Vector3 ex = b.Column0, ey = b.Column1, ez = b.Column2;
        // A column that is close to zero cannot define an axis, so such a basis converts to no
        // rotation.
        if (ex.LengthSquared() < 1e-12f || ey.LengthSquared() < 1e-12f || ez.LengthSquared() < 1e-12f)
            return Quaternion.Identity;
        Basis c = new Basis(ex.Normalized(), ey.Normalized(), ez.Normalized()).Orthonormalized();
        // ortonormalizar pode deixar um sistema reflexivo: inverte os três eixos.
        if (c.Determinant() < 0) c = new Basis(-c.Column0, -c.Column1, -c.Column2);
        Quaternion q = c.GetRotationQuaternion();
        // A result that is not finite or is near zero length falls back to the identity instead of
        // reaching the shader.
        return float.IsFinite(q.X) && float.IsFinite(q.Y) && float.IsFinite(q.Z) && float.IsFinite(q.W)
            && q.LengthSquared() >= 1e-12f
            ? q.Normalized() : Quaternion.Identity;
    }

    /// <summary>
    /// The nine floats are read three at a time as the basis columns X, Y and Z.
    /// </summary>
    private static Basis Mat3(float[] m) => new Basis(
        new Vector3(m[0], m[1], m[2]), new Vector3(m[3], m[4], m[5]), new Vector3(m[6], m[7], m[8]));

    // ---------------- modelo compartilhado por (grupo RSM, objeto) ----------------

    private sealed class Grupo
    {
        public Rsm Rsm = null!;
        /// <summary>
        /// Tipo 1 plays once and holds the last frame. Any other value loops.
        /// </summary>
        public int Tipo;
        /// <summary>
        /// The placement speed. RSM2 uses it as a time multiplier, and RSM1 turns it into a frame
        /// step through PassoLegado.
        /// </summary>
        public float Fps;
        public Nó[] Nos = null!;
        public int[] Ordem = null!;
        /// <summary>
        /// One world transform per placed copy, each becoming one MultiMesh instance in index
        /// order.
        /// </summary>
        public readonly List<Transform3D> Copias = new List<Transform3D>();
        /// <summary>
        /// Bounding boxes of the copies, merged in Montar and cleared afterwards.
        /// </summary>
        public readonly List<Aabb> Caixas = new List<Aabb>();
    }
    private sealed class Nó
    {
        public Rsm.Node Rsm = null!;
        public bool Anima;
        public Transform3D ROriginRot;          // só RSM2: pose de repouso relativa ao pai
        public Basis RsBase;                   // só RSM1: rotação de repouso (eixo + ângulo)
        /// <summary>
        /// Index into Nos of the parent node, or -1 for a root.
        /// </summary>
        public int Pai = -1;
        public Transform3D PoseLocal;           // pose acumulada com a dos pais
        public readonly List<MaterialDoNo> Materiais = new List<MaterialDoNo>();
    }
    /// <summary>
    /// A surface material paired with the texture animation for its texture id, if the node has
    /// one.
    /// </summary>
    private sealed class MaterialDoNo { public ShaderMaterial M = null!; public Rsm.TexAnim? Anim; }
    private sealed class Bucket
    {
        public readonly List<Vector3> Verts = new List<Vector3>();
        public readonly List<Vector3> Normais = new List<Vector3>();
        public readonly List<Vector2> Uvs = new List<Vector2>();
    }
}
