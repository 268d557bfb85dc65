/*
 * A Label placed on a 2D UI layer that follows a 3D anchor on screen. Each frame it projects the
 * anchor through a Camera3D, then adds a rise, drift, bounce, scale pop and shake, all driven by
 * elapsed time. It fades out over the last 40% of Duration and frees itself when Duration is
 * reached. Spawn builds and places the label; Number calls Spawn and then overrides the theme and
 * animation fields for each Style.
 */
using Godot;

namespace EvneVik.UI;

/// <summary>
/// Texto flutuante (dano, cura, (miss)) que sobe sobre uma entidade 3D e some.
/// É um Label numa camada de UI que segue a posição projetada da âncora.
/// </summary>
public partial class FloatingText : Label
{
    public Node3D Anchor;
    public Vector3 WorldOffset;
    /// <summary>
    /// Refreshed every frame while the anchor is valid, so the text keeps rising from the last seen
    /// spot after the anchor is freed.
    /// </summary>
    public Vector3 FallbackWorld;   // última posição conhecida se o destino some
    public Vector2 ScreenOffset;
    public float RiseSpeed = 45f;
    public float Duration = 1.2f;
    public float BounceHeight;   // altura do pulo inicial
    public float PopFrom = 1f;   // escala inicial (>1 = estoura em cima da entidade)
    public float DriftX;         // deslizamento lateral
    public float Shake;          // intensidade de tremor
    /// <summary>
    /// Seconds since spawn; the fade, rise, bounce, pop and shake all read it.
    /// </summary>
    float _t;
    Camera3D _cam;

    public static FloatingText Spawn(Control layer, Camera3D cam, Node3D anchor, string text, Color color, int size, Vector2 screenOffset)
    {
        var ft = new FloatingText
        {
            Text = text, Anchor = anchor, FallbackWorld = anchor?.GlobalPosition ?? Vector3.Zero,
            ScreenOffset = screenOffset, MouseFilter = MouseFilterEnum.Ignore,
            HorizontalAlignment = HorizontalAlignment.Center, _cam = cam,
        };
        ft.AddThemeFontOverride("font", HudStyle.Bold);
        ft.AddThemeFontSizeOverride("font_size", size);
        ft.AddThemeColorOverride("font_color", color);
        ft.AddThemeColorOverride("font_outline_color", new Color(0, 0, 0, 0.9f));
        // Number overrides this outline size and colour right after Spawn returns.
        ft.AddThemeConstantOverride("outline_size", size >= 20 ? 6 : 4);
        layer.AddChild(ft);
        // Positioned at once so the label is not drawn at the layer origin before its first
        // _Process.
        ft.UpdatePosition();
        return ft;
    }

    public enum Style { Plain, Damage, Critical, Hurt, Heal, Sp, Miss }

    /// <summary>
    /// Número flutuante estilizado por tipo, com o mesmo jeito de animar:
    /// pop de escala ao nascer, outline escuro, dano crítico maior e amarelado.
    /// </summary>
    public static FloatingText Number(Control layer, Camera3D cam, Node3D anchor, string text, Style style, float scale = 1f)
    {
        var (color, outline, size) = style switch
        {
            Style.Critical => (new Color(1.0f, 0.86f, 0.25f), new Color(0.55f, 0.12f, 0.02f), 30),
            Style.Hurt => (new Color(1.0f, 0.32f, 0.30f), new Color(0.20f, 0.0f, 0.0f), 23),
            Style.Heal => (new Color(0.45f, 1.0f, 0.50f), new Color(0.02f, 0.25f, 0.05f), 23),
            Style.Sp => (new Color(0.45f, 0.75f, 1.0f), new Color(0.02f, 0.10f, 0.30f), 20),
            Style.Miss => (new Color(0.80f, 0.85f, 0.95f), new Color(0.10f, 0.10f, 0.15f), 17),
            _ => (Colors.White, new Color(0.12f, 0.05f, 0.02f), 23),
        };
        // Heal and Sp get no random horizontal jitter and start higher; e.g. damage with scale 1.5
        // starts 108 px above the anchor.
        bool party = style is Style.Heal or Style.Sp;
        var ft = Spawn(layer, cam, anchor, text, color, size,
            new Vector2(party ? 0 : GD.RandRange(-10, 10), (party ? -64 : -72) * scale));
        ft.AddThemeColorOverride("font_outline_color", outline);
        ft.AddThemeConstantOverride("outline_size", style == Style.Critical ? 9 : 7);
        ft.AddThemeColorOverride("font_shadow_color", new Color(0, 0, 0, 0.55f));
        ft.AddThemeConstantOverride("shadow_offset_x", 2);
        ft.AddThemeConstantOverride("shadow_offset_y", 3);
        switch (style)
        {
            case Style.Critical:
                ft.PopFrom = 2.4f; ft.Shake = 5f; ft.Duration = 1.35f; ft.RiseSpeed = 22f;
                ft.BounceHeight = 14f; ft.DriftX = GD.RandRange(-18, 18);
                break;
            case Style.Heal or Style.Sp:
                ft.PopFrom = 1.5f; ft.Duration = 1.4f; ft.RiseSpeed = 38f;
                break;
            case Style.Miss:
                ft.PopFrom = 1.3f; ft.Duration = 0.9f; ft.RiseSpeed = 30f;
                break;
            default: // dano normal
                ft.PopFrom = 1.8f; ft.Duration = 1.1f; ft.RiseSpeed = 26f;
                ft.BounceHeight = 16f; ft.DriftX = GD.RandRange(-26, 26);
                break;
        }
        return ft;
    }

    public override void _Process(double delta)
    {
        _t += (float)delta;
        // Checked before drawing, so the label never renders past Duration.
        if (_t >= Duration) { QueueFree(); return; }
        float fadeStart = Duration * 0.6f;
        // Example: Duration 1.2 gives fadeStart 0.72, so at _t = 0.96 alpha is 1 - 0.24/0.48 =
        // 0.5.
        Modulate = new Color(1, 1, 1, _t < fadeStart ? 1f : 1f - (_t - fadeStart) / (Duration - fadeStart));
        UpdatePosition();
    }

    void UpdatePosition()
    {
        // With no valid camera, the label keeps its previous position.
        if (_cam == null || !GodotObject.IsInstanceValid(_cam)) return;
        Vector3 world = Anchor != null && GodotObject.IsInstanceValid(Anchor) ? Anchor.GlobalPosition : FallbackWorld;
        // Destino sumiu: continua subindo/fadendo na última posição conhecida em vez de ficar parado.
        if (Anchor != null && GodotObject.IsInstanceValid(Anchor)) FallbackWorld = world;
        // A point behind the camera is hidden rather than projected onto the screen.
        if (_cam.IsPositionBehind(world)) { Visible = false; return; }
        Visible = true;
        Vector2 pos = _cam.UnprojectPosition(world);
        // Over the first 0.35 s, sin runs from 0 to pi, so the hop peaks at BounceHeight at 0.175
        // s and is 0 afterwards.
        float bounce = BounceHeight > 0 ? Mathf.Abs(Mathf.Sin(Mathf.Min(_t / 0.35f, 1f) * Mathf.Pi)) * BounceHeight : 0f;
        var sz = GetMinimumSize();
        Size = sz;
        // Size and pivot are reset to the minimum size each frame, so scaling pops around the
        // centre and the -sz.X/2 centring stays correct.
        PivotOffset = sz / 2f;
        // pop de escala do início: ease + overshoot
        if (PopFrom != 1f)
        {
            // Cubic ease-out from PopFrom to 1 over 0.2 s, plus a sine bump of up to 0.08; e.g.
            // PopFrom 1.8 at k = 0.5 gives 1.1 + 0.08 = 1.18.
            float k = Mathf.Clamp(_t / 0.2f, 0f, 1f);
            float ease = 1f - Mathf.Pow(1f - k, 3f);
            float overshoot = Mathf.Sin(k * Mathf.Pi) * 0.08f;
            float s = Mathf.Lerp(PopFrom, 1f, ease) + overshoot;
            Scale = new Vector2(s, s);
        }
        // The jitter is re-rolled every frame and shrinks linearly to zero at 0.25 s.
        var shake = Shake > 0f && _t < 0.25f
            ? new Vector2((float)GD.RandRange(-Shake, Shake), (float)GD.RandRange(-Shake, Shake)) * (1f - _t / 0.25f)
            : Vector2.Zero;
        // Centred horizontally, drifting DriftX px/s sideways and rising RiseSpeed px/s.
        Position = pos + ScreenOffset + shake + new Vector2(-sz.X / 2f + DriftX * _t, -_t * RiseSpeed - bounce);
    }
}
