/*
 * Draws a flat textured quad on the tile, then animates its size, height, alpha and rotation over
 * time. Setup always builds a StandardMaterial3D. When attachedEntity is set, it also builds a
 * ShaderMaterial from one of two lazily built shared shaders, mix or additive, which replaces the
 * standard one on the mesh. PorCor sends color changes to whichever material is in use. Tick
 * applies, in order, pulse, two-phase growth with fade, then rotation, so growth overrides the
 * pulse scale.
 */
using System.Linq;
using Godot;

namespace EvneVik.Effects;

/// <summary>
/// Efeito no chão do tile: textura 2D sobre plano horizontal, com pulso, crescimento, fade e rotação opcionais.
/// Preso a uma entidade (attachedEntity), usa shader próprio que aproxima o plano da câmera.
/// </summary>
public partial class TileEffectNode : EffectNode
{
    readonly EffectDef d;
    MeshInstance3D? _mi;
    StandardMaterial3D? _mat;
    ShaderMaterial? _matChao;
    float _tamanho, _pulso, _fase;
    Color _cor;
    static Shader? blend_mix_shader, blend_add_shader;
    public TileEffectNode() { }
    public TileEffectNode(EffectDef def) { d = def; }

    bool PresoNaEntidade => d.Truthy("attachedEntity");

    public override void Setup()
    {
        _tamanho = (float)d.N("size", 1.0);
        _pulso = (float)d.N("pulse", 0.0);
        // Without pulsePhase, the phase is random in [0, 2π).
        _fase = d.Has("pulsePhase") ? Mathf.DegToRad((float)d.N("pulsePhase", 0)) : EffectManager.Rand(0, Mathf.Tau);
        _cor = new Color((float)d.N("red", 1), (float)d.N("green", 1), (float)d.N("blue", 1), (float)d.N("alpha", 0.3));

        _mat = new StandardMaterial3D
        {
            ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded,
            Transparency = BaseMaterial3D.TransparencyEnum.Alpha,
            CullMode = BaseMaterial3D.CullModeEnum.Disabled,
            AlbedoColor = _cor,
            BlendMode = d.N("blendMode", 0) == 2 ? BaseMaterial3D.BlendModeEnum.Add : BaseMaterial3D.BlendModeEnum.Mix,
            DisableReceiveShadows = true,
        };
        string? file = d.S("file");
        if (file != null) _mat.AlbedoTexture = EffectTexture("data\\texture\\" + file.Replace('/', '\\'));

        if (PresoNaEntidade) // preso a entidade: shader com deslocamento de profundidade
        {
            // The shader gets its own copies of the color and texture, so later color changes go
            // through PorCor.
            _matChao = new ShaderMaterial { Shader = ShaderChao(d.N("blendMode", 0) == 2) };
            _matChao.SetShaderParameter("cor", _cor);
            if (_mat.AlbedoTexture != null) { _matChao.SetShaderParameter("tex", _mat.AlbedoTexture); _matChao.SetShaderParameter("tem_tex", true); }
        }

        _mi = new MeshInstance3D
        {
            Mesh = quad_chao,
            MaterialOverride = (Material?)_matChao ?? _mat,
            CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
            Position = new Vector3(0, -0.06f - (float)d.N("posz", 0), 0),
            Scale = new Vector3(_tamanho, 1, _tamanho),
        };
        AddChild(_mi);
    }

    // plano do chão; o shader aproxima cada vértice da câmera em depth_bias
    static readonly PlaneMesh quad_chao = new() { Size = Vector2.One };
    static Shader? ShaderChao(bool soma)
    {
        if (!soma) return blend_mix_shader ??= new Shader { Code = CodigoChao("blend_mix") };
        return blend_add_shader ??= new Shader { Code = CodigoChao("blend_add") };
    }
    /// <summary>
    /// With skip_vertex_transform, the vertex function moves vertices to view space itself. It
    /// scales each one along its view ray to distance len - depth_bias, with a floor of 0.05. A
    /// vertex 10 units away ends at 9.6, in front of geometry just behind it. depth_draw_never
    /// keeps the quad out of the depth buffer.
    /// </summary>
    static string CodigoChao(string blend) => $@"shader_type spatial;
render_mode unshaded, cull_disabled, depth_draw_never, skip_vertex_transform, {blend};
uniform sampler2D tex : source_color, filter_linear_mipmap;
uniform bool tem_tex = false;
uniform vec4 cor : source_color = vec4(1.0);
uniform float depth_bias = 0.4;
void vertex() {{
	vec3 v = (MODELVIEW_MATRIX * vec4(VERTEX, 1.0)).xyz;
	float len = length(v);
	VERTEX = v * (max(len - depth_bias, 0.05) / len);
	NORMAL = vec3(0.0, 0.0, 1.0);
}}
void fragment() {{
	vec4 c = cor;
	if (tem_tex) c *= texture(tex, UV);
	ALBEDO = c.rgb;
	ALPHA = c.a;
}}";
    void PorCor(Color c) { if (_matChao != null) _matChao.SetShaderParameter("cor", c); else _mat!.AlbedoColor = c; }

    public override bool Tick(double now)
    {
        if (TimeOver(now)) return false;
        if (_pulso > 0)
        {
            // The scale swings between size*(1-pulse) and size*(1+pulse) once per pulseMs. For
            // size 1 and pulse 0.2, that is 0.8 to 1.2.
            double p = d.N("pulseMs", 3392.9200658769764);
            float s = _tamanho * (1f + _pulso * Mathf.Sin((float)(now / p * System.Math.Tau) + _fase));
            _mi!.Scale = new Vector3(s, 1, s); // ao vivo
        }
        if (d.Arr("grow") is double[] g && g.Length == 5) // crescimento em duas fases, separadas em grow[2] ticks
        {
            // Elapsed time in 60 Hz ticks, so 500 ms gives 30.
            float t = (float)((now - StartMs) / 1000.0 * 60.0);
            float t1 = (float)g[2], a = Mathf.Min(t, t1), b = Mathf.Max(0, t - t1);
            // Each phase adds speed times ticks plus acceleration times a triangular number, then
            // the total is scaled by 2/5. For g=[1,0,10,0,0] at t=30, a=10 and b=20, so
            // w=2*10/5=4.
            float w = 2f * (float)(g[0] * a + g[1] * a * (a + 1) / 2 + g[3] * b + g[4] * b * (b + 1) / 2) / 5f;
            _mi!.Scale = new Vector3(w, 1, w);
            // Rise is subtracted from Y at rise/5 per tick.
            _mi.Position = new Vector3(0, -0.06f - (float)d.N("posz", 0) - (float)d.N("rise", 0) * t / 5f, 0);
            float ff = (float)d.N("fadeFrom", 0);
            // Alpha falls linearly from tick fadeFrom to tick fadeTo, or to the lifetime in ticks
            // if fadeTo is unset. For ff=30, fadeTo=60 and t=45, alpha is _cor.A*0.5.
            if (ff > 0 && EndMs > StartMs)
                PorCor(new Color(_cor.R, _cor.G, _cor.B, _cor.A * (t <= ff ? 1f : Mathf.Clamp(1f - (t - ff) / Mathf.Max(1f, (d.N("fadeTo", 0) > 0 ? (float)d.N("fadeTo", 0) : (float)((EndMs - StartMs) / 1000.0 * 60.0)) - ff), 0, 1))));
        }
        // Spin uses absolute now, not StartMs, at one radian per 1500 ms. Otherwise a fixed angle
        // is used when one is given.
        if (d.Truthy("rotate")) _mi!.Rotation = new Vector3(0, (float)(now / 1500.0), 0);
        else if (d.Has("angle")) _mi!.Rotation = new Vector3(0, Mathf.DegToRad((float)d.N("angle", 0)), 0);
        return true;
    }
}
