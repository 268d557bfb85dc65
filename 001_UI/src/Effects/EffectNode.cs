using System.Collections.Generic;
using Godot;
using EvneVik.Game;
using EvneVik.Resources;

namespace EvneVik.Effects;

/// <summary>
/// Um efeito visual vivo: nasce em StartMs e morre em EndMs.
/// Cada subclasse descreve o que VE (Setup), como MUDA no tempo (Tick) e onde fica.
/// Ancorado a uma entidade (Attached), segue a posicao dela.
/// </summary>
public abstract partial class EffectNode : Node3D
{
    public EffectManager Manager = default!;
    public double StartMs;
    /// <summary>Nao expira por tempo.</summary>
    public bool Persistent;
    public Entity? Attached;
    public EffPos BasePos;
    public abstract bool Tick(double now);

    /// <summary>Colocado na arvore: monta os filhos do mesh. Posicao aplica-se no Place.</summary>
    public virtual void Setup() { }
    /// <summary>Momento de sumir: passou de EndMs (quando definido) e nao e persistente.</summary>
    protected bool TimeOver(double now) => EndMs > 0 && now > EndMs && !Persistent;
    /// <summary>
    /// -1 means no time limit. TimeOver also requires EndMs &gt; 0, so 0 means no limit too.
    /// </summary>
    public double EndMs = -1;
    public string? Tag;
    /// <summary>Quem lancou o efeito.</summary>
    public Entity? Dono;
    public string? Chave;
    /// <summary>Deslocamento vertical aplicado no Place.</summary>
    public float Sobe;
    public EffPos? OutroLado;
    /// <summary>Em personagem montado, desloca pela altura extra do sprite.</summary>
    public bool SegueCabeca;
    const float Célula = 1.4857143f;

    public EffPos CurrentPos
    {
        get
        {
            // Falls back to BasePos when there is no attached entity or it has been freed, so a
            // dead owner never leaves a stale reference.
            return Attached == null || !GodotObject.IsInstanceValid(Attached) ? BasePos : Manager.PositionOf(Attached);
        }
    }

    public virtual void Place()
    {
        // Only a mounted entity with a sprite is raised. Max(0, …) means a short sprite never
        // lowers the effect. For example, AlturaCelulas 2.0 gives 2.0 - 1.4857 ≈ 0.51 extra.
        float sobeCabeça = SegueCabeca && Attached != null && GodotObject.IsInstanceValid(Attached)
            && Attached.Montado && Attached.Sprite != null
            ? Mathf.Max(0, Attached.Sprite.AlturaCelulas - Célula) : 0;
        // Sobe and the head offset are added together and applied as negative Y.
        Position = Manager.ToRo(CurrentPos) + new Vector3(0, -(Sobe + sobeCabeça), 0);
    }

    /// <summary>Quad unitario (0..1 em X e Y) com UV, criado uma vez e compartilhado.</summary>
    static ArrayMesh? _cornerQuad;
    protected static ArrayMesh CornerQuad
    {
        get
        {
            // Built lazily on first use, then the same mesh is shared by every effect node.
            if (_cornerQuad != null) return _cornerQuad;
            var a = new Godot.Collections.Array();
            a.Resize((int)Mesh.ArrayType.Max);
            a[(int)Mesh.ArrayType.Vertex] = new[] { new Vector3(0, 0, 0), new Vector3(1, 0, 0), new Vector3(0, 1, 0), new Vector3(1, 1, 0) };
            a[(int)Mesh.ArrayType.TexUV] = new[] { new Vector2(0, 0), new Vector2(1, 0), new Vector2(0, 1), new Vector2(1, 1) };
            // Two triangles, (0,1,2) and (2,1,3), cover the whole quad.
            a[(int)Mesh.ArrayType.Index] = new[] { 0, 1, 2, 2, 1, 3 };
            _cornerQuad = new ArrayMesh();
            _cornerQuad.AddSurfaceFromArrays(Mesh.PrimitiveType.Triangles, a);
            return _cornerQuad;
        }
    }

    /// <summary>
    /// Instancia de efeito: material de shader, sem sombra, AABB fixo grande (para nao
    /// sumir no frustum cull) e na camada dos efeitos.
    /// </summary>
    protected static MeshInstance3D NewInstance(Mesh mesh, Shader shader) => new()
    {
        Mesh = mesh,
        MaterialOverride = new ShaderMaterial { Shader = shader },
        CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
        CustomAabb = new Aabb(new Vector3(-20, -20, -20), new Vector3(40, 40, 40)),
        Layers = 8u
    };

    protected static readonly QuadMesh UnitQuad = new() { Size = Vector2.One };

    static readonly HashSet<string> _semTexturaAvisada = new();

    protected static Texture2D? EffectTexture(string? path)
    {
        // A null or empty path returns null without logging.
        if (string.IsNullOrEmpty(path)) return null;
        var texture = ResourceCache.GetTexture(path, false);
        // HashSet.Add is false for a path already seen, so each missing texture is warned about
        // only once.
        if (texture == null && _semTexturaAvisada.Add(path))
            EvneVik.Core.Log.Warn($"Textura de efeito ausente: {EvneVik.Core.Enc.ToDiskPath(path)}");
        return texture;
    }
}
