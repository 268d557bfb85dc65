using System;
using System.IO;
using System.Linq;
using Godot;
using EvneVik.Core;

namespace EvneVik.Render;

/// <summary>O Susanoo do Sasuke: o modelo 3D roxo, translúcido e glyphado, brotando do
/// corpo e seguindo o Sasuke enquanto o Susanoo do treino está ligado.</summary>
public partial class SusanooVisual : Node3D
{
    public const string Folder = "models/susanoo";   // pasta com o .glb/.gltf do Susanoo

    public float TargetHeight = 6.9f;                // altura em mundo (Susanoo completo ≈ 2× o Sasuke)
    public Color Chakra = new(0.55f, 0.25f, 1f, 1f);

    private Node3D _model;
    private ShaderMaterial _mat;
    private float _appear;
    /// <summary>
    /// Shared by every instance; each one only duplicates it.
    /// </summary>
    private static Node3D _template;                 // modelo GLB em cena, parseado 1× e duplicado
    private float _wanted = 1f,                      // rumo da aparição: 1 = surgindo, 0 = indo embora
                  _yaw = float.NaN;                  // guinada suavizada do Susanoo

    public static string FindModel()
    {
        var folder = ClientConfig.Fora(Folder);
        if (!Directory.Exists(folder)) return null;
        return Directory.EnumerateFiles(folder, "*.*", SearchOption.AllDirectories)
                        .FirstOrDefault(p => p.EndsWith(".glb", StringComparison.OrdinalIgnoreCase)
                                          || p.EndsWith(".gltf", StringComparison.OrdinalIgnoreCase));
    }

    public override void _Ready()
    {
        TopLevel = true;                 // ignora a transform do Player; posiciona-se em mundo
        var model = FindModel();
        if (model == null) { Log.Warn("Susanoo: nenhum .glb/.gltf em models/susanoo"); QueueFree(); return; }

        // parseia o GLB 1×; cada aparição só duplica a árvore de cena
        if (_template == null)
        {
            var doc = new GltfDocument();
            var st = new GltfState();
            if (doc.AppendFromFile(model, st) != Error.Ok) { Log.Warn($"Susanoo: falha ao ler {model}"); QueueFree(); return; }
            // Animations are baked at 30 fps.
            _template = doc.GenerateScene(st, 30) as Node3D;
            if (_template == null) { QueueFree(); return; }
        }
        _model = (Node3D)_template.Duplicate();
        AddChild(_model);
        // as armas vêm na mesma postura das mãos (Sasuke-style): baixa-se só o par de braços
        // que segura o katon, para não cruzar a cintura do boneco nem esconder a espada
        if (Path.GetFileName(model).StartsWith("sasukes_susanoo", StringComparison.OrdinalIgnoreCase))
            LowerArms(_model, 26f);

        _mat = new ShaderMaterial { Shader = GD.Load<Shader>("res://shaders/susanoo.gdshader") };
        _mat.SetShaderParameter(SN.De("chakra"), Chakra);

        // centraliza e escala o GLB em coordenadas do nó local (que já está escalado pro mundo)
        var bb = new Aabb();
        bool first = true;
        foreach (var mi in _model.FindChildren("*", "MeshInstance3D", true, false).OfType<MeshInstance3D>())   // inclui as markings
        {
            mi.MaterialOverride = _mat;
            mi.CastShadow = GeometryInstance3D.ShadowCastingSetting.Off;
            mi.Layers = 3;               // câmeras de jogo e espelho
            var local = mi.GetAabb();
            local = _model.GlobalTransform.AffineInverse() * mi.GlobalTransform * local;
            // The first box replaces the empty one so the origin is not merged into the bounds.
            bb = first ? local : bb.Merge(local);
            first = false;
        }
        // alguns GLBs trazem um AnimationPlayer parado (sem Autoplay): sem o Play
        // abaixo a geometria fica congelada na pose T (braços abertos, cintura descida, roupa solta)
        foreach (var ap in _model.FindChildren("*", "AnimationPlayer", true, false).OfType<AnimationPlayer>())
        {
            var anims = ap.GetAnimationList();
            if (anims.Length == 0) continue;
            // Only the first animation is played, set to loop.
            ap.GetAnimation(anims[0]).LoopMode = Animation.LoopModeEnum.Linear;   // loop da Animation
            ap.Play(anims[0]);
        }
        // Guards the division when no mesh was found or the model is flat.
        float height = Mathf.Max(0.01f, bb.Size.Y);
        float scale = TargetHeight / height;
        _model.Scale = Vector3.One * scale;
        var c = bb.GetCenter();
        // Centres X and Z and puts the lowest point on the node origin, at the feet.
        _model.Position = new Vector3(-c.X * scale, -bb.Position.Y * scale, -c.Z * scale);
        _mat.SetShaderParameter(SN.De("height"), TargetHeight);
    }

    /// <summary>Baixa SÓ os dois braços (as duas <c>Top</c> do torso do Gen2, ombro ao pulso)
    /// em <paramref name="degrees"/>°, e <paramref name="model"/> é subnó direto do nó escalado.
    /// Os pivôs são fixos em X (centro dos ombros): cada vértice do braço gira sobre eles e sai
    /// do feixe dos braços, então mãos e armas nunca cruzam o corpo; um sorriso suave evita
    /// quinas duras no caimento. Em posição local do <b>modelo</b>.</summary>
    private static void LowerArms(Node3D model, float degrees)
    {
        foreach (var mi in model.FindChildren("*", "MeshInstance3D", true, false).OfType<MeshInstance3D>())
        {
            if (mi.Mesh is not ArrayMesh src) continue;
            // vértices levados às coordenadas do modelo, para o braço cair girando
            // em vez de encolher sem sair do lugar
            var transform = model.GlobalTransform.AffineInverse() * mi.GlobalTransform;
            var from = transform.AffineInverse();
            var arr = new ArrayMesh();
            for (int s = 0; s < src.GetSurfaceCount(); s++)
            {
                var tool = new MeshDataTool();
                // A surface that fails to load is left out of the new mesh.
                if (tool.CreateFromSurface(src, s) != Error.Ok) continue;
                for (int i = 0; i < tool.GetVertexCount(); i++)
                {
                    var vertex = transform * tool.GetVertex(i);
                    if (vertex.Y > 520f) continue;             // só os braços: abaixo da barriga
                    // o PIVÔ é fixo em X: sem isso o braço só encolhia de tamanho e o katon
                    // atravessava a cintura; o eixo é Z, então o braço gira no plano frontal
                    bool left = vertex.X < 600f, right = vertex.X > 1000f;
                    if (!left && !right) continue;              // só os braços: o torso fica
                    float span = left ? 600f - vertex.X : vertex.X - 1000f;
                    // quanto mais longe do ombro, mais o vértice gira, até a rotação inteira
	                    float t = Mathf.SmoothStep(0f, 160f, span);
	                    // The sign flips so the two arms swing down mirrored.
	                    float angle = Mathf.DegToRad(degrees) * t * (left ? 1 : -1);
	                    var pivot = new Vector3(left ? 600f : 1000f, 440f, vertex.Z);
	                    var rot = new Basis(Vector3.Back, angle);
	                    var v = pivot + rot * (vertex - pivot);
	                    // o braço puxa um pouco para o centro, na proporção da rotação
	                    v.X += (800f - v.X) * .03f * t;
                    tool.SetVertex(i, from * v);
                    // Normals get the same rotation in model space, then go back to mesh space.
                    tool.SetVertexNormal(i, (from.Basis * (rot * (transform.Basis * tool.GetVertexNormal(i)))).Normalized());
                }
                tool.CommitToSurface(arr);
                // The index is the last committed surface, so materials stay aligned even when a
                // surface was skipped above.
                arr.SurfaceSetMaterial(arr.GetSurfaceCount() - 1, src.SurfaceGetMaterial(s));
            }
            mi.Mesh = arr;
        }
    }

    /// <summary>Pede pra ir embora (treino cancelado): o Susanoo encolhe pra dentro do corpo e some.</summary>
    public void Dismiss() => _wanted = 0f;

    /// <summary>Posta o Susanoo em mundo nos pés do Sasuke, olhando na direção do olhar.</summary>
    public void Follow(Vector3 feet, float yawDeg, double delta)
    {
        // Nothing is set up if _Ready bailed out, so the call is ignored.
        if (_mat == null) return;
        // The first call snaps to the gaze; lerping from NaN would leave the yaw NaN forever.
        if (float.IsNaN(_yaw)) _yaw = Mathf.DegToRad(yawDeg);

        // a aparição avança mais devagar que o escoamento
        _appear = Mathf.MoveToward(_appear, _wanted, (float)delta * (_wanted > 0f ? 0.9f : 1.6f));
        _mat.SetShaderParameter(SN.De("appear"), _appear);
        _mat.SetShaderParameter(SN.De("strength"), 0.8f + 0.2f * Mathf.Sin(Time.GetTicksMsec() / 180f));

        float t = Time.GetTicksMsec() / 1000f;
        // Exponential smoothing keeps the turn rate independent of frame rate. At 60 fps about 5%
        // of the gap closes per frame.
        _yaw = Mathf.LerpAngle(_yaw, Mathf.DegToRad(yawDeg), 1f - Mathf.Exp(-(float)delta * 3f));

        // "respiração" de chakra: devagar, em volta da escala-base
        // (o crescimento na aparição é multiplicado por cima)
        float breath = 1f + Mathf.Sin(t * 1.6f) * 0.025f;
        // Engulf only applies while appearing. At appear 0 it is 0.75, near 0.8 it peaks around
        // 1.035, and at 1 it settles back to 1.
        var engulf = _wanted > 0f
            ? 1f + Mathf.Max(0f, 1f - _appear * 1.25f) * -0.25f + Mathf.Sin(Mathf.Clamp(_appear, 0f, 1f) * Mathf.Pi) * 0.06f
            : 1f;

        // "flutuação" de chakra: o Susanoo sobe e desce uns centímetros e balança devagar na guinada
        // (origem nos pés: sobe = paira, desce = entra no corpo)
        float bob = Mathf.Sin(t * 1.1f) * 0.18f;
        var rock = Mathf.Sin(t * 0.7f) * 0.05f;
        // The bob is scaled by appear so a half-formed Susanoo does not hover.
        GlobalPosition = feet + new Vector3(0, -0.05f + bob * _appear, 0);
        GlobalRotation = new Vector3(Mathf.Sin(t * 0.9f + 1.3f) * 0.03f, _yaw + rock, rock * 0.5f);
        // Y shrinks as X and Z grow, by half as much: breath 1.025 gives X and Z 1.025 and Y
        // 0.9875, all times engulf.
        Scale = new Vector3(breath * engulf, (2f - breath) * 0.5f * engulf + 0.5f * engulf, breath * engulf);

        // The node frees itself only once a dismissal has fully drained, so Follow must keep being
        // called after Dismiss.
        if (_wanted == 0f && _appear <= 0f)
        {
            QueueFree();
        }
    }
}
