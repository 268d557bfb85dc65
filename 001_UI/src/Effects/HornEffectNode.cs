/*
 * Builds a horn-shaped square pyramid, growing or sliding into place under a timed scale
 * animation. A single unit pyramid mesh is built once and shared by every instance through the
 * static cache. Setup reads the definition, makes the material and adds one MeshInstance3D child.
 * Tick then rewrites that child's scale, and in mode 4 its position and alpha. Setup must run
 * before Tick, since Tick dereferences _mi with the null-forgiving operator.
 */
using System.Collections.Generic;
using System.Linq;
using Godot;

namespace EvneVik.Effects;

/// <summary>
/// Chifre: pirâmide de base quadrada que cresce até a altura em animationSpeed*4 ms (no máximo 40% da duração);
/// com animationOut recolhe no fim. animation=4 mantém a altura, desce de riseDistance até a posição e some.
/// Padrões: base 0,5; altura 1,5.
/// </summary>
public partial class HornEffectNode : EffectNode
{
    static readonly Dictionary<int, ArrayMesh> meshCache = new();
    readonly EffectDef d;
    MeshInstance3D? _mi;
    float _altura, _base;
    double _sobe; bool _desce;
    float _chao;
    float _alfa = 1f;
    public HornEffectNode() { }
    public HornEffectNode(EffectDef def) { d = def; }

    /// <summary>
    /// Reads a key that may be a two-element range or a plain number. For example, [1, 2] gives a
    /// random value between 1 and 2, 1.2 gives 1.2, and a missing key gives dflt.
    /// </summary>
    static float rnd(EffectDef d, string k, float dflt)
    {
        if (d.Arr(k) is double[] r && r.Length == 2) return EffectManager.Rand(r[0], r[1]);
        return d.Has(k) ? (float)d.N(k, 0) : dflt;
    }

    /// <summary>
    /// The mesh has a 1×1 base at y=0 with its apex at y=-1, so Y scale alone sets the height.
    /// There are four side triangles and no base face. UVs put each base edge at v=1 and the apex
    /// at (0.5, 0). The cache only ever uses key 0.
    /// </summary>
    static ArrayMesh Piramide()
    {
        if (meshCache.TryGetValue(0, out var cached)) return cached;
        var pV = new List<Vector3>();
        var pUV = new List<Vector2>();
        var b = new Vector3[] { new Vector3(-0.5f, 0, -0.5f), new Vector3(0.5f, 0, -0.5f), new Vector3(0.5f, 0, 0.5f), new Vector3(-0.5f, 0, 0.5f) };
        var apex = new Vector3(0, -1f, 0); // topo
        for (int i = 0; i < 4; i++)
        {
            foreach (var v in new[] { b[i], b[(i + 1) % 4], apex }) pV.Add(v);
            pUV.Add(new Vector2(0, 1));
            pUV.Add(new Vector2(1, 1));
            pUV.Add(new Vector2(0.5f, 0));
        }
        var arrays = new Godot.Collections.Array();
        arrays.Resize((int)Mesh.ArrayType.Max);
        arrays[(int)Mesh.ArrayType.Vertex] = pV.ToArray();
        arrays[(int)Mesh.ArrayType.TexUV] = pUV.ToArray();
        var am = new ArrayMesh();
        am.AddSurfaceFromArrays(Mesh.PrimitiveType.Triangles, arrays);
        return meshCache[0] = am;
    }

    public override void Setup()
    {
        _altura = rnd(d, "height", 1.5f);
        _base = rnd(d, "bottomSize", 0.5f);
        // Rise time in ms is animationSpeed*4, with the speed floored at 1. A speed of 100 gives
        // 400 ms; a speed of 0 gives 4 ms.
        _sobe = System.Math.Max(1, d.N("animationSpeed", 100)) * 4;
        _desce = d.Truthy("animationOut");
        var col = d.Arr("color"); // cor dos vértices
        var mat = new StandardMaterial3D
        {
            ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded,
            CullMode = BaseMaterial3D.CullModeEnum.Disabled,
            AlbedoColor = col != null && col.Length >= 3 ? new Color((float)col[0], (float)col[1], (float)col[2], col.Length > 3 ? (float)col[3] : 1) : Colors.White,
            Transparency = d.N("blendMode", 0) == 8 ? BaseMaterial3D.TransparencyEnum.Alpha : BaseMaterial3D.TransparencyEnum.Disabled,
        };
        // blendMode 8 replaces any alpha from color with 0.82.
        if (d.N("blendMode", 0) == 8) mat.AlbedoColor = new Color(mat.AlbedoColor, 0.82f);
        string? tex = d.S("textureFile");
        if (tex != null) mat.AlbedoTexture = EffectTexture("data\\texture\\" + tex.Replace('/', '\\'));
        _mi = new MeshInstance3D
        {
            Mesh = Piramide(),
            MaterialOverride = mat,
            CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
            Position = new Vector3(rnd(d, "offsetX", 0.5f) - 0.5f, -rnd(d, "offsetZ", 0), rnd(d, "offsetY", 0.5f) - 0.5f), // offsetY->eixo Z, offsetZ->eixo Y (invertido)
            RotationDegrees = new Vector3(rnd(d, "rotateX", 0), rnd(d, "rotateY", 0), rnd(d, "rotateZ", 0)),
        };
        AddChild(_mi);
        // Keeps the rest height and base alpha, because mode 4 offsets from _chao and scales _alfa
        // on every tick.
        _chao = _mi.Position.Y;
        _alfa = mat.AlbedoColor.A;
    }

    public override bool Tick(double now)
    {
        if (TimeOver(now)) return false;
        double t = now - StartMs;
        if (d.N("animation", 0) == 4) // altura fixa; desce de riseDistance até a posição e some nos últimos fadeOut ms
        {
            // Ease-out: e = 1-(1-p)². With speed 100 and t=50, p=0.5 and e=0.75, so the horn sits
            // at _chao + riseDistance*0.25.
            float p = (float)System.Math.Clamp(t / System.Math.Max(1, d.N("animationSpeed", 100)), 0, 1), e = 1f - (1f - p) * (1f - p);
            // The mesh is one unit wide and tall, so the factor 2 makes base 0.5 span 1 unit and
            // height 1.5 span 3.
            _mi!.Scale = new Vector3(_base * 2, System.Math.Max(0.01f, _altura * 2), _base * 2);
            _mi.Position = new Vector3(_mi.Position.X, _chao + (float)d.N("riseDistance", 0) * (1f - e), _mi.Position.Z);
            double f = d.N("fadeOut", 0);
            // Alpha falls linearly over the last fadeOut ms. With f=200 and 100 ms left, alpha is
            // _alfa*0.5.
            if (f > 0 && EndMs > 0 && _mi.MaterialOverride is StandardMaterial3D sm) sm.AlbedoColor = new Color(sm.AlbedoColor, _alfa * (float)System.Math.Clamp((EndMs - now) / f, 0, 1));
            return true;
        }
        // With _sobe=400 and a 600 ms lifetime, up = min(400, 240) = 240.
        double up = EndMs > 0 ? System.Math.Min(_sobe, (EndMs - StartMs) * 0.4) : _sobe; // subida limitada a 40% da duração
        float frac = (float)System.Math.Clamp(t / up, 0, 1);
        // Retraction mirrors the rise over the final up ms, going from full height back to 0 at
        // EndMs.
        if (_desce && EndMs > 0 && now > EndMs - up) frac = (float)System.Math.Clamp((EndMs - now) / up, 0, 1);
        // The 0.01 floor keeps the Y scale from reaching zero at frac 0.
        _mi!.Scale = new Vector3(_base * 2, System.Math.Max(0.01f, _altura * 2 * frac), _base * 2);
        return true;
    }
}
