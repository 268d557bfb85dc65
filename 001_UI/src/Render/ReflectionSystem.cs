using System;
using System.Linq;
using Godot;
using EvneVik.Core;
using Environment = Godot.Environment;

namespace EvneVik.Render;

/// <summary>
/// Espelho d'água por câmera auxiliar: 1 SubViewport + câmera refletida.
///   • a câmera auxiliar reflete a principal em torno do PLANO da água (y = k), suavizado
///     quando o plano muda pouco;
///   • CullMask sem NoReflectLayer e EffectLayer; na qualidade 1 também sem EntityLayer;
///   • molhado (Wet > 0.02, sem água perto) usa o plano do CHÃO próximo — a mesma
///     textura cobre os dois;
///   • qualidade 0 (GraphicsSettings.Reflections=0): desliga o render e o shader não amostra.
/// </summary>
public partial class ReflectionSystem : Node
{
    /// <summary>Camada do que nunca entra no reflexo.</summary>
    public const uint NoReflectLayer = 1u << 1;
    /// <summary>Entidades (player/NPC/mob): só refletem na qualidade alta.</summary>
    public const uint EntityLayer = 1u << 2;
    /// <summary>Efeitos: ficam fora do reflexo.</summary>
    public const uint EffectLayer = 1u << 3;

    private static uint MascaraDoReflexo(int qualidade)
    {
        // Godot has 20 render layers, so this keeps the low 20 bits minus the excluded ones.
        uint m = 0xFFFFFu & ~(NoReflectLayer | EffectLayer);
        if (qualidade < 2) m &= ~EntityLayer;
        return m;
    }

    public Camera3D MainCamera;
    public float? WaterY;
    /// <summary>Chão próximo: o molhado reflete ELE quando não há água perto.</summary>
    public Func<float?> GroundY;
    /// <summary>Molhado do chão: 0 = seco; acima de 0.02 o chão próximo vira plano de reflexo
    /// quando não há água perto.</summary>
    public Func<float> Wet;

    private SubViewport _vp;
    private Camera3D _cam;
    private Environment _env;
    private float _plane;
    private bool _hasPlane;
    private bool _active;
    /// <summary>Contador de renders (qualidade 1 intercala: meia frequência = 2x mais barato).</summary>
    private int _tick;

    public void Reiniciar() { _hasPlane = false; WaterY = null; SetOn(false); }

    public override void _Ready()
    {
        _vp = new SubViewport { Name = "Reflection", TransparentBg = true };
        _vp.Msaa3D = Viewport.Msaa.Disabled;
        _vp.ScreenSpaceAA = Viewport.ScreenSpaceAAEnum.Disabled;
        _vp.RenderTargetUpdateMode = SubViewport.UpdateMode.Disabled;
        _vp.PositionalShadowAtlasSize = 0;
        AddChild(_vp);

        // Only a starting value; _Process replaces the mask every frame from the quality level.
        _cam = new Camera3D { Current = true, CullMask = 0xFFFFFu & ~NoReflectLayer };
        _cam.Attributes = new CameraAttributesPractical();
        _vp.AddChild(_cam);

        RenderingServer.GlobalShaderParameterSet(SN.De("reflect_tex"), _vp.GetTexture());
        SetOn(false);
    }

    public override void _ExitTree() => SetOn(false);

    /// <summary>Liga/desliga o amostrador do shader de água + congela o render (economia real,
    /// não só esconder — UpdateMode Disabled não renderiza um frame sequer).</summary>
    private void SetOn(bool on)
    {
        // Skipping repeats keeps the global shader parameter from being rewritten every frame.
        if (_active == on) return;
        _active = on;
        RenderingServer.GlobalShaderParameterSet(SN.De("reflect_on"), on ? 1f : 0f);
        if (_vp != null) _vp.RenderTargetUpdateMode = on ? SubViewport.UpdateMode.Always : SubViewport.UpdateMode.Disabled;
    }

    public override void _Process(double delta)
    {
        static Vector3 FlipY(Vector3 v) => new Vector3(v.X, -v.Y, v.Z);

        int c = GraphicsSettings.Reflections;
        if (c == 0 || MainCamera == null || !GodotObject.IsInstanceValid(MainCamera)) { SetOn(false); return; }
        float? g = GroundY?.Invoke(), molhadoDoChao = Wet?.Invoke() ?? 0f;
        float? k = null;
        // Water wins unless the ground sits 2 or more above it (1.5 when wet). Ground below the
        // water always passes.
        if (WaterY is float h && (g == null || g.Value - h < (molhadoDoChao > 0.02f ? 1.5f : 2f))) k = WaterY;
        else if (molhadoDoChao > 0.02f && g != null) k = g;
        // Clearing _hasPlane makes the next plane snap instead of easing in from a stale height.
        if (k == null) { SetOn(false); _hasPlane = false; return; }
        // Changes under 6 ease in at a frame-rate-independent rate, about 9.5% per frame at 60
        // fps. Larger jumps snap.
        _plane = _hasPlane && Mathf.Abs(_plane - k.Value) < 6f
            ? Mathf.Lerp(_plane, k.Value, 1f - Mathf.Exp(-(float)delta * 6f))
            : k.Value;
        _hasPlane = true;
        RenderingServer.GlobalShaderParameterSet(SN.De("reflect_plane"), _plane);
        // For example, 1920x1080 at quality 1 gives 768x432, never below 16x16.
        Vector2I d = ((Vector2I)(MainCamera.GetViewport().GetVisibleRect().Size * (c == 2 ? 0.65f : 0.4f))).Max(new Vector2I(16, 16));
        if (_vp.Size != d) _vp.Size = d;
        _cam.CullMask = MascaraDoReflexo(c);
        _cam.Fov = MainCamera.Fov; _cam.Near = MainCamera.Near;
        _cam.Far = Mathf.Min(MainCamera.Far, 260f);
        _cam.KeepAspect = MainCamera.KeepAspect;
        _cam.Environment = MirrorEnvironment(MainCamera);
        Transform3D m = MainCamera.GlobalTransform;
        Basis b = m.Basis;
        Vector3 p = m.Origin;
        // Mirror the origin across y = plane. A camera at y 5 over plane 1 goes to y -3.
        p.Y = 2f * _plane - p.Y;
        // Flipping Y alone gives a left-handed basis. Negating X as well keeps it a proper
        // rotation.
        _cam.GlobalTransform = new Transform3D(new Basis(-FlipY(b.X), FlipY(b.Y), FlipY(b.Z)), p);
        SetOn(true);
        // Qualidade alta: re-render POR FRAME (todos os detalhes, animação fluida).
        // Qualidade baixa: meia frequência (1 render a cada 2 frames) = metade do custo.
        if (c == 1)
        {
            _tick++;
            // This overrides the Always set by SetOn, so only even ticks render.
            _vp.RenderTargetUpdateMode = (_tick % 2 == 0) ? SubViewport.UpdateMode.Once : SubViewport.UpdateMode.Disabled;
        }
        else _vp.RenderTargetUpdateMode = SubViewport.UpdateMode.Always;
    }

    private Environment MirrorEnvironment(Camera3D main)
    {
        var d = GraphicsManager.World?.Environment;
        if (d == null) return null;
        // One Environment is reused. It copies only tonemap and adjustments, with a clear-color
        // background and glow off.
        _env ??= new Environment();
        _env.BackgroundMode = Environment.BGMode.ClearColor;
        _env.TonemapMode = d.TonemapMode;
        _env.AdjustmentEnabled = d.AdjustmentEnabled;
        _env.AdjustmentBrightness = d.AdjustmentBrightness;
        _env.AdjustmentContrast = d.AdjustmentContrast;
        _env.AdjustmentSaturation = d.AdjustmentSaturation;
        _env.GlowEnabled = false;
        return _env;
    }
}
