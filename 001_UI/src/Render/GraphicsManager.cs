/*
 * Drives the client's post-processing from GraphicsSettings and the camera style. It uses a
 * full-screen sharpen and vignette rect, a colour-blindness rect on a separate layer, glow and
 * colour adjustment on the shared WorldEnvironment, and depth of field through a
 * CameraAttributesPractical. _Ready builds the layers, attaches the camera attributes to World and
 * calls Apply. Apply pushes every setting at once. _Process re-runs Apply while desaturation moves
 * toward SemCorAlvo or when the camera enters or leaves Ombro, and at level 2 it recomputes blur
 * distances from FocusDistance.
 */
using Godot;
using Environment = Godot.Environment;
using EvneVik.Core;
using EvneVik.World;

namespace EvneVik.Render;

/// <summary>
/// Pós-processamento do cliente:
/// - Sharpen e vinheta numa camada de tela;
/// - Glow e ajuste de brilho/contraste/saturação do ambiente conforme o nível visual;
/// - Simulação de daltonismo numa camada própria;
/// - Depth of field só no nível 2, com o foco seguindo FocusDistance.
/// </summary>
public partial class GraphicsManager : Node
{
    public static GraphicsManager Instance { get; private set; }
    /// <summary>
    /// World has to be assigned before _Ready for the camera attributes to be attached; Apply and
    /// _Process skip the environment when it is null.
    /// </summary>
    public static WorldEnvironment World;
    // Distância da câmera ao alvo que o depth of field focaliza.
    public static System.Func<float> FocusDistance;

    // Alvo de dessaturação (0 a 1); a intensidade atual anda até ele em _Process.
    public static float SemCorAlvo;

    private CanvasLayer _layer;
    private ColorRect _post;
    private ShaderMaterial _mat;
    private CameraAttributesPractical _cam;
    private CanvasLayer _camadaDaltonismo;
    private ColorRect _daltonismo;
    private ShaderMaterial _matDaltonismo;
    private bool _ombroPosto;
    private static float _semCor;

    public override void _Ready()
    {
        Instance = this;
        // Layer -10 is drawn before canvas layers with higher numbers, such as the default layer
        // 0.
        _layer = new CanvasLayer { Layer = -10 };
        AddChild(_layer);
        _mat = new ShaderMaterial { Shader = GD.Load<Shader>("res://shaders/post_sharpen.gdshader") };
        _post = new ColorRect { Material = _mat, MouseFilter = Control.MouseFilterEnum.Ignore };
        _post.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect);
        _layer.AddChild(_post);
        // Viewport settings are re-applied on every resize, not only when Apply runs.
        GetViewport().SizeChanged += () => GraphicsSettings.ApplyViewport(GetViewport());

        // Camada de daltonismo, bem acima do pós-sharpen.
        _camadaDaltonismo = new CanvasLayer { Layer = 128 };
        AddChild(_camadaDaltonismo);
        _matDaltonismo = new ShaderMaterial { Shader = GD.Load<Shader>("res://shaders/daltonismo.gdshader") };
        _daltonismo = new ColorRect { Material = _matDaltonismo, MouseFilter = Control.MouseFilterEnum.Ignore, Visible = false };
        _daltonismo.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect);
        _camadaDaltonismo.AddChild(_daltonismo);

        _cam = new CameraAttributesPractical();
        if (World != null)
        {
            World.CameraAttributes = _cam;
        }
        Apply();
    }

    public void Apply()
    {
        GraphicsSettings.ApplyViewport(GetViewport());
        int nivel = GraphicsSettings.Visual;
        // The style is cached so that _Process can detect a switch and call Apply again.
        _ombroPosto = CameraRig.EstiloAtual == CameraRig.Estilo.Ombro;
        // No estilo de câmera Ombro a vinheta fica mais forte.
        float vinheta = nivel switch { 1 => 0.35f, 2 => 0.6f, _ => 0f };
        if (_ombroPosto && vinheta > 0f)
        {
            vinheta += 0.18f;
        }
        _mat.SetShaderParameter(SN.De("amount"), GraphicsSettings.Sharpness);
        _mat.SetShaderParameter(SN.De("vignette"), vinheta);
        // The rect is hidden when neither sharpening nor vignette would change the image.
        _post.Visible = GraphicsSettings.Sharpness > 0.01f || vinheta > 0f;
        _matDaltonismo.SetShaderParameter(SN.De("tipo"), GraphicsSettings.Daltonismo);
        _daltonismo.Visible = GraphicsSettings.Daltonismo > 0;
        Environment environment = World?.Environment;
        if (environment != null)
        {
            bool glow = nivel > 0;
            environment.GlowEnabled = glow;
            environment.GlowIntensity = nivel == 2 ? 0.45f : 0.3f;
            environment.GlowStrength = 1f;
            environment.GlowBloom = 0f;
            environment.GlowHdrThreshold = 0.92f;
            environment.GlowBlendMode = Environment.GlowBlendModeEnum.Softlight;
            // Adjustment stays enabled without glow if brightness differs from 1 or desaturation
            // is active, so those two still take effect.
            environment.AdjustmentEnabled = glow || !Mathf.IsEqualApprox(GraphicsSettings.Brightness, 1f) || _semCor > 0.001f;
            float gain = glow ? 1.02f : 1f;
            environment.AdjustmentBrightness = gain * GraphicsSettings.Brightness;
            environment.AdjustmentContrast = nivel == 2 ? 1.12f : 1.08f;
            environment.AdjustmentSaturation = nivel == 2 ? 1.2f : 1.14f;
            if (!glow)
            {
                environment.AdjustmentContrast = 1f;
                environment.AdjustmentSaturation = 1f;
            }
            // At level 1 with _semCor at 0.5, saturation is 1.14 × 0.5 = 0.57; at _semCor 1 it
            // reaches 0.
            environment.AdjustmentSaturation *= 1f - _semCor;
        }

        _cam.DofBlurFarEnabled = nivel == 2;
        _cam.DofBlurNearEnabled = nivel == 2;
        _cam.DofBlurAmount = 0.06f;
    }

    public override void _Process(double delta)
    {
        Ceu.Atualizar(World?.Environment);
        if (!Mathf.IsEqualApprox(_semCor, SemCorAlvo))
        {
            // At 1.6 per second a full 0-to-1 change takes about 0.625 s, and Apply runs on every
            // frame of it.
            _semCor = Mathf.MoveToward(_semCor, SemCorAlvo, (float)delta * 1.6f);
            Apply();
        }

        if ((CameraRig.EstiloAtual == CameraRig.Estilo.Ombro) != _ombroPosto)
        {
            Apply();
        }
        // Only level 2 enables depth of field, so the distances below are left alone otherwise.
        if (GraphicsSettings.Visual != 2 || FocusDistance == null)
        {
            return;
        }
        float distancia = FocusDistance();
        bool ombro = _ombroPosto;
        // With distancia 10, Ombro gives far 75 with transition 45 and no near blur. Other styles
        // give far 85 with transition 51, near 4.5 and near transition 3.
        float longe = ombro ? distancia * 3f + 45f : distancia * 2.5f + 60f;
        _cam.DofBlurFarDistance = longe;
        _cam.DofBlurFarTransition = longe * 0.6f;
        _cam.DofBlurNearEnabled = !ombro;
        _cam.DofBlurNearDistance = Mathf.Max(1f, distancia * 0.45f);
        _cam.DofBlurNearTransition = Mathf.Max(3f, distancia * 0.25f);
    }
}
