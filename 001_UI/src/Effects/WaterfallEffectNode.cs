using Godot;
using EvneVik.Resources;

namespace EvneVik.Effects;

/// <summary>
/// Queda d'água: quatro folhas cujas UVs o shader desloca, cada uma no seu
/// próprio período, e respingos de gelo e água que caem em ciclo próprio.
/// </summary>
public partial class WaterfallEffectNode : EffectNode
{
    public WaterfallEffectNode() { }

    public WaterfallEffectNode(EffectDef d, float[] parametros)
    {
        string variante = d.S("variant") ?? "large";
        // Any variant containing "small" is small; only a "dark" prefix picks the darker textures.
        _grande = !variante.Contains("small");
        _escura = variante.StartsWith("dark");
        _deitadaEmY = d.Truthy("vertical");   // o véu fica de perfil
        _param0 = parametros is { Length: > 0 } ? parametros[0] : 0f;
    }

    private readonly bool _grande;          // folhas mais largas e mais respingos
    private readonly bool _escura;          // waterfall3 em vez de waterfall1
    private readonly bool _deitadaEmY;      // véu fica de lado, olhando +X
    private readonly float _param0;         // acima de 10 encurta a queda: fator = 10 / valor
    private MultiMesh? _gelo;
    private MultiMesh? _agua;

    /// <summary>Escala das medidas do efeito.</summary>
    private const float Fator = 0.2f;

    /// <summary>Passo de tempo, em ms, do deslocamento das UVs.</summary>
    private const double PassoMs = 24.0;

    private static Shader? _shader;
    private readonly ShaderMaterial[] _materiais = new ShaderMaterial[4];
    private readonly float[] _periodos = new float[4];
    private Respingo[] _respingos = [];

    private struct Respingo
    {
        public Vector3 Origem, Deriva;
        public float Queda, Duracao, Fase, Tamanho;
        public bool Agua;
        public int Indice;    // posição na MultiMesh de gelo ou de água
    }

    private static ArrayMesh Folha(float larg, float alto, float fundo,
        bool emY)
    {
        float hw = larg / 2;
        var v = new[] {
            Vertice(-hw, 0, fundo, emY), Vertice( hw, 0, fundo, emY),
            Vertice(-hw, -alto, fundo, emY), Vertice( hw, -alto, fundo, emY),
        };
        var arr = new Godot.Collections.Array();
        arr.Resize((int)Mesh.ArrayType.Max);
        arr[(int)Mesh.ArrayType.Vertex] = v;
        // V vai até 4: a textura repete ao longo da queda
        arr[(int)Mesh.ArrayType.TexUV] = new[]
            { new Vector2(0, 0), new Vector2(1, 0), new Vector2(0, 4), new Vector2(1, 4) };
        arr[(int)Mesh.ArrayType.Index] = new[] { 0, 1, 2, 2, 1, 3 };

        var mesh = new ArrayMesh();
        mesh.AddSurfaceFromArrays(Mesh.PrimitiveType.Triangles, arr);
        return mesh;
    }

    public override void Setup()
    {
        // The shader is loaded once and shared by every waterfall.
        _shader ??= GD.Load<Shader>("res://shaders/cachoeira.gdshader");
        string prefixo = _escura ? "waterfall3" : "waterfall1";
        var t1 = EffectNode.EffectTexture($@"data\texture\effect\{prefixo}1.tga");
        var t2 = EffectNode.EffectTexture($@"data\texture\effect\{prefixo}2.tga");
        var t3 = EffectNode.EffectTexture($@"data\texture\effect\{prefixo}3.tga");

        // A value above 10 shortens the sheet. For example, 20 gives 0.5, so alto = 160 × 0.5 ×
        // 0.2 = 16; at 10 or below the full 32 is kept.
        float quedaV = _param0 > 10 ? 10f / _param0 : 1;
        float alto = 160f * quedaV * Fator;
        int v0 = 80;

        for (int i = 0; i < 4; i++)
        {
            // cada folha um pouco mais larga que a anterior
            float larg = ((_grande ? 36 : 18) + i) * Fator;
            // cada folha um passo atrás da anterior
            float zdisp = (i - 1f) * Fator;
            // The periods are 80, 67, 54 and 41, so each sheet scrolls a little faster than the
            // one before.
            _periodos[i] = v0;
            v0 -= 13;

            var mat = new ShaderMaterial { Shader = _shader };
            mat.SetShaderParameter("tex0", t1);
            mat.SetShaderParameter("tex1", t2);
            mat.SetShaderParameter("tex2", t3);
            mat.SetShaderParameter("alfa", 0.3137255f);       // 80/255
            mat.SetShaderParameter("deslocamento", 0f);
            _materiais[i] = mat;

            var quadro = new MeshInstance3D
            {
                Mesh = Folha(larg, alto, zdisp, _deitadaEmY),
                MaterialOverride = mat,
                CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
                // sua malha para em y=-alto: o AABB padrão não cobre o véu
                CustomAabb = new Aabb(new Vector3(-6, -alto - 2, -6), new Vector3(12, alto + 4, 12)),
            };
            quadro.Layers = 8;
            AddChild(quadro);
        }

        MontarRespingos();
    }

    /// <summary>Vértice da folha; deitada em Y troca X por Z.</summary>
    private static Vector3 Vertice(float x, float y, float z, bool deitada)
        => deitada ? new Vector3(z, y, x) : new Vector3(x, y, z);

    private void MontarRespingos()
    {
        // The seed comes from BasePos, so a waterfall at the same spot always gets the same splash
        // layout; ^ binds looser than *, so only the Y hash is multiplied.
        var per = new System.Random(BasePos.X.GetHashCode() ^ BasePos.Y.GetHashCode() * 397);

        // 80 splashes for large, 40 for small; about one in ten is water, the rest ice.
        int nGelo = (_grande ? 40 : 20) * 2;
        _respingos = new Respingo[nGelo];
        int nI = 0, nA = 0;
        float heightMax = _grande ? 22f : 11f;
        for (int i = 0; i < nGelo; i++)
        {
            bool aI = per.Next(10) == 0;
            float h = (float)(per.NextDouble() * 2 - 1) * heightMax * Fator;
            float desvio = (float)(per.NextDouble() * 2 - 1) * 5f * Fator;
            Vector3 p = _deitadaEmY ? new Vector3(desvio, 0, h) : new Vector3(h, 0, desvio);
            _respingos[i] = new Respingo
            {
                Origem = p,
                Deriva = new Vector3((float)(per.NextDouble() * 2 - 1), 0,
                    (float)(per.NextDouble() * 2 - 1)) * 0.6f,
                Queda = (float)per.NextDouble() * 30 * Fator,
                Duracao = 900 + (float)per.NextDouble() * 900,
                Fase = (float)per.NextDouble(),
                Tamanho = (aI ? 7f : 4.5f) * Fator * 1.6f,
                Agua = aI,
                Indice = aI ? nA++ : nI++,
            };
        }
        _gelo = NovoRespingo(EffectNode.EffectTexture(@"data\texture\effect\freeze_a_small.bmp"), nI);
        _agua = NovoRespingo(EffectNode.EffectTexture(@"data\texture\effect\waterp1.tga"), nA);
    }

    private MultiMesh? NovoRespingo(Texture2D? tex, int quantos)
    {
        // Returns null when there is no texture or no instances; Tick skips splashes whose
        // MultiMesh is null.
        if (tex == null || quantos == 0) return null;
        var mm = new MultiMesh
        {
            TransformFormat = MultiMesh.TransformFormatEnum.Transform3D,
            UseColors = true,
            Mesh = EffectNode.UnitQuad,
            InstanceCount = quantos,
        };
        var mat = new StandardMaterial3D
        {
            ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded,
            Transparency = BaseMaterial3D.TransparencyEnum.Alpha,
            BlendMode = BaseMaterial3D.BlendModeEnum.Add,
            CullMode = BaseMaterial3D.CullModeEnum.Disabled,
            BillboardMode = BaseMaterial3D.BillboardModeEnum.Enabled,
            BillboardKeepScale = true,
            VertexColorUseAsAlbedo = true,
            DisableReceiveShadows = true,
            AlbedoTexture = tex,
        };
        var inst = new MultiMeshInstance3D { Multimesh = mm, MaterialOverride = mat,
            CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
            // cobre a área por onde os respingos caem
            CustomAabb = new Aabb(new Vector3(-8, -10, -8), new Vector3(16, 12, 16)) };
        inst.Layers = 8;
        AddChild(inst);
        return mm;
    }

    public override bool Tick(double now)
    {
        if (TimeOver(now)) return false;

        // desloca as UVs de cada folha no seu próprio período
        double sum = Mathf.Max(0, (now - StartMs) / PassoMs);
        for (int s = 0; s < 4; s++)
            _materiais[s]?.SetShaderParameter("deslocamento",
                (float)(sum / _periodos[s] % 3));

        // cada respingo cai no seu ciclo e some nas pontas (alfa pelo seno)
        foreach (var respingo in _respingos)
        {
            var mm = respingo.Agua ? _agua : _gelo;
            if (mm == null) continue;
            float t = (float)((now - StartMs) / respingo.Duracao + respingo.Fase) % 1f;
            var pos = respingo.Origem + respingo.Deriva * t + new Vector3(0, -respingo.Queda * t, 0);
            // The splash grows from 0.6× to 1.2× its size over each cycle.
            float tam = respingo.Tamanho * (0.6f + 0.6f * t);
            mm.SetInstanceTransform(respingo.Indice,
                new Transform3D(Basis.Identity.Scaled(Vector3.One * tam), pos));
            // Alpha is 0 at both ends of the cycle and peaks at 0.55 in the middle.
            mm.SetInstanceColor(respingo.Indice, new Color(1, 1, 1, Mathf.Sin(t * Mathf.Pi) * 0.55f));
        }
        return true;
    }
}
