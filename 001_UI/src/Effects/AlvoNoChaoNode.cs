/*
 * Draws a rotating target marker on the ground over a square of cells. Setup loads the texture,
 * builds a grid mesh whose vertices follow the terrain height relative to the base cell, and
 * attaches a shader material to it. Tick then advances the shader's rotation angle until the
 * effect's time runs out. If the texture fails to load, no material is created and Tick ends the
 * effect at once. The shader is compiled once and shared by every instance through a static field.
 */
using Godot;

namespace EvneVik.Effects;

/// <summary>
/// marca no chao sobre a area afetada (tamanho x tamanho celulas) com magic_target.tga:
/// a placa acompanha o relevo, o shader descarta o fundo preto e gira a textura.
/// </summary>
public partial class AlvoNoChaoNode : EffectNode
{
    private readonly int _tamanho;
    private ShaderMaterial _mat;
    private static Shader _shader;
    private const string CodigoShader = @"
shader_type spatial;
render_mode unshaded, cull_disabled, depth_draw_never, shadows_disabled, blend_mix;
uniform sampler2D tex : source_color, repeat_disable, filter_linear;
uniform float giro = 0.0;
void fragment() {
    vec2 c = UV - vec2(0.5);
    float s = sin(giro), k = cos(giro);
    vec2 uv = vec2(c.x * k - c.y * s, c.x * s + c.y * k) + vec2(0.5);
    if (uv.x < 0.0 || uv.x > 1.0 || uv.y < 0.0 || uv.y > 1.0) discard;
    vec4 t = texture(tex, uv);
    if (t.a < 0.01 || max(t.r, max(t.g, t.b)) < 0.03) discard;
    ALBEDO = t.rgb;
    ALPHA = t.a;
}";

    /// <summary>
    /// Size is kept in 1..31 cells, so 0 becomes 1 and 40 becomes 31.
    /// </summary>
    public AlvoNoChaoNode(int tamanho) => _tamanho = Mathf.Clamp(tamanho, 1, 31);

    public override void Setup()
    {
        var tex = EffectTexture(@"data\texture\effect\magic_target.tga");
        if (tex == null) return;
        _shader ??= new Shader { Code = CodigoShader };
        _mat = new ShaderMaterial { Shader = _shader };
        _mat.SetShaderParameter("tex", tex);

        // placa quadriculada no chao na area afetada (tamanho x tamanho)
        int n = _tamanho + 1;
        // Centers the grid on the base cell: with tamanho 3, the four vertex columns sit at x =
        // -1.5, -0.5, 0.5 and 1.5.
        float half = _tamanho * 0.5f;
        // Heights are taken relative to the base cell's center so the mesh stays local to the
        // node.
        float baseH = Manager.Map.HeightAt(BasePos.X + 0.5f, BasePos.Y + 0.5f);
        var verts = new Vector3[n * n];
        var uvs = new Vector2[n * n];
        for (int row = 0; row < n; row++)
            for (int col = 0; col < n; col++)
            {
                float x = col - half, z = row - half;
                // Each vertex sits 0.08 below the sampled terrain height.
                verts[row * n + col] = new Vector3(x, Manager.Map.HeightAt(BasePos.X + 0.5f + x, BasePos.Y + 0.5f + z) - baseH - 0.08f, z);
                // UV goes from 0 to 1 across the whole grid, so one copy of the texture covers the
                // entire area.
                uvs[row * n + col] = new Vector2(col / (float)_tamanho, row / (float)_tamanho);
            }
        var idx = new int[_tamanho * _tamanho * 6];
        int k = 0;
        for (int row = 0; row < _tamanho; row++)
            for (int col = 0; col < _tamanho; col++)
            {
                // a and b are a cell's corners on this row and c and d the corners on the next
                // row, giving two triangles per cell.
                int a = row * n + col, b = a + 1, c = a + n, d = c + 1;
                idx[k++] = a; idx[k++] = b; idx[k++] = c; idx[k++] = c; idx[k++] = b; idx[k++] = d;
            }
        var arr = new Godot.Collections.Array();
        arr.Resize((int)Mesh.ArrayType.Max);
        arr[(int)Mesh.ArrayType.Vertex] = verts;
        arr[(int)Mesh.ArrayType.TexUV] = uvs;
        arr[(int)Mesh.ArrayType.Index] = idx;
        var mesh = new ArrayMesh();
        mesh.AddSurfaceFromArrays(Mesh.PrimitiveType.Triangles, arr);
        var mi = new MeshInstance3D { Mesh = mesh, MaterialOverride = _mat, CastShadow = GeometryInstance3D.ShadowCastingSetting.Off };
        AddChild(mi);
    }

    public override bool Tick(double now)
    {
        if (_mat == null || TimeOver(now)) return false;
        // gira o desenho do alvo a 40 graus por segundo
        _mat.SetShaderParameter("giro", (float)(now / 1000 * 40 * Mathf.Pi / 180));
        return true;
    }
}
