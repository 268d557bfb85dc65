using System;
using Godot;

namespace EvneVik.Effects;

/// <summary>
/// StateEffect com imagem: um Sprite3D billboard acima da cabeça que
/// pula → estufa → volta ao normal, levita e some no fim.
/// </summary>
public partial class EmoteImagemNode : EffectNode
{
    private readonly Texture2D tex;
    private Sprite3D s;

    private const double DURACAO_MS = 2600;
    private const double POP_MS = 260;
    private const double FADE_MS = 350;
    private const float SCALE = 1.3f;

    public EmoteImagemNode()
    {
    }

    public EmoteImagemNode(Texture2D tex)
    {
        this.tex = tex;
    }

    public override void Setup()
    {
        if (tex == null)
        {
            QueueFree();
            return;
        }

        SegueCabeca = true;
        // Scale starts at zero so nothing shows before the first Tick. PixelSize makes the texture
        // SCALE world units wide whatever its pixel width.
        s = new Sprite3D
        {
            Texture = tex,
            Billboard = BaseMaterial3D.BillboardModeEnum.Enabled,
            Shaded = false,
            DoubleSided = true,
            NoDepthTest = true, // aparece por cima do chão
            RenderPriority = 10,
            TextureFilter = BaseMaterial3D.TextureFilterEnum.LinearWithMipmaps,
            PixelSize = SCALE / Math.Max(1, tex.GetWidth()),
            CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
            Layers = 2u,
            AlphaCut = SpriteBase3D.AlphaCutMode.Disabled,
            Scale = Vector3.Zero
        };
        AddChild(s);
    }

    public override bool Tick(double now)
    {
        if (s == null)
        {
            return false;
        }

        double t = now - StartMs;
        if (t > DURACAO_MS)
        {
            return false;
        }

        // Pula → estufa → volta ao normal (0 → 1.15 → 1).
        float pop;
        if (t < POP_MS)
        {
            float f = (float)(t / POP_MS);
            // The first 70% of POP_MS (182 ms) grows to 1.15, and the last 78 ms settles back to
            // 1.
            pop = f < 0.7f ? Mathf.Lerp(0, 1.15f, f / 0.7f) : Mathf.Lerp(1.15f, 1, (f - 0.7f) / 0.3f);
        }
        else
        {
            pop = 1;
        }

        s.Scale = new Vector3(pop, pop, pop);

        Vector3 topo = ToGlobal(new Vector3(0, -2.35f, 0)); // acima da cabeça
        // pop is reused as a height factor. It swings between 1.69 and 1.81 node widths, one cycle
        // per second.
        pop = 1.75f + 0.06f * Mathf.Sin((float)(t / 1000 * Math.PI * 2)); // levita

        // Projeta com a profundidade fixa e sobe na DIREÇÃO-TELA, não só no Y
        // do mundo — assim funciona com a câmera de qualquer ângulo/zoom.
        Camera3D cam = GetViewport().GetCamera3D();
        // Without a camera the sprite sits at the head point with no rise and no fade.
        if (cam == null)
        {
            s.GlobalPosition = topo;
            return true;
        }

        float larguraMundo = (ToGlobal(new Vector3(1, 0, 0)) - ToGlobal(Vector3.Zero)).Length();
        Vector2 pixCabeca = cam.UnprojectPosition(topo);
        // One world unit of this node's X axis, measured in screen pixels along the camera's right
        // axis, so the rise follows zoom and node scale.
        float subidaPixels = (cam.UnprojectPosition(topo + cam.GlobalBasis.X.Normalized() * larguraMundo) - pixCabeca).Length() * pop;
        // Depth along the camera's forward axis keeps the reprojected point at the head's depth.
        float profundidade = -cam.ToLocal(topo).Z;
        s.GlobalPosition = cam.ProjectPosition(pixCabeca - new Vector2(0, subidaPixels), profundidade);

        // Alpha falls linearly from 2250 ms to 2600 ms.
        float alpha = t > DURACAO_MS - FADE_MS ? (float)((DURACAO_MS - t) / FADE_MS) : 1f;
        s.Modulate = new Color(1, 1, 1, Mathf.Clamp(alpha, 0, 1));
        return true;
    }
}
