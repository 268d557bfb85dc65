/*
 * Draws a small speaker button that switches the shared mute flag on left click. The flag lives in
 * AudioSettings, so the click handler flips it, applies it, saves the config, then refreshes the
 * tooltip and requests a redraw. _Draw reads AudioSettings.Muted on every paint, so the icon
 * always shows the current shared state. Mouse enter and exit notifications keep a hover flag that
 * only changes the colours.
 */
using Godot;
using EvneVik.Core;

namespace EvneVik.UI;

// Botão de som na barra inferior do jogo: clique alterna mudo/ligado.
// Desenho minimalista (alto-falante + ondas).
public partial class MuteToggle : Control
{
    /// <summary>
    /// Set and cleared only by the mouse enter and exit notifications; _Draw uses it to brighten
    /// the background, border and icon.
    /// </summary>
    private bool _hover;

    public override void _Ready()
    {
        CustomMinimumSize = new Vector2(34, 30);
        Size = CustomMinimumSize;
        // Stop keeps the click on this control instead of passing it to controls underneath.
        MouseFilter = MouseFilterEnum.Stop;
        MouseDefaultCursorShape = CursorShape.PointingHand;
        Dica();
    }

    private void Dica()
    {
        // The tooltip names the action the next click will take, so it is read from the current
        // flag and must be refreshed after every toggle.
        TooltipText = AudioSettings.Muted ? "Ligar o som" : "Desligar o som";
    }

    public override void _GuiInput(InputEvent e)
    {
        if (e is InputEventMouseButton mb && mb.Pressed && mb.ButtonIndex == MouseButton.Left)
        {
            // Order matters: flip the flag, push it to the audio output, then save, so the saved
            // config holds the new value.
            AudioSettings.Muted = !AudioSettings.Muted;
            AudioSettings.Apply();
            ClientConfig.Save();
            Dica();
            QueueRedraw();
            // Marks the click as handled so no other control reacts to it.
            AcceptEvent();
        }
    }

    public override void _Notification(int what)
    {
        if (what == NotificationMouseEnter) { _hover = true; QueueRedraw(); }
        else if (what == NotificationMouseExit) { _hover = false; QueueRedraw(); }
    }

    public override void _Draw()
    {
        var bg = new StyleBoxFlat
        {
            BgColor = new Color(0.07f, 0.09f, 0.13f, _hover ? 0.88f : 0.72f),
            BorderColor = _hover ? new Color(0.55f, 0.75f, 1f, 1f) : new Color(1, 1, 1, 0.28f),
            ShadowColor = new Color(0, 0, 0, 0.35f),
            ShadowSize = 3,
        };
        bg.SetBorderWidthAll(1);
        bg.SetCornerRadiusAll(15);
        DrawStyleBox(bg, new Rect2(Vector2.Zero, Size));

        bool muted = AudioSettings.Muted;
        Color ic = muted ? new Color(1, 1, 1, 0.45f) : (_hover ? new Color(0.7f, 0.85f, 1f, 1f) : Colors.White);
        // The centre is moved 3 px left because the waves or the X reach out to cx + 12 on the
        // right; at the 34 px width, cx is 14.
        float cx = Size.X / 2f - 3;
        float cy = Size.Y / 2f;
        // alto-falante
        DrawRect(new Rect2(cx - 7, cy - 3, 4, 6), ic);
        DrawColoredPolygon(new[]
        {
            new Vector2(cx - 3, cy - 3), new Vector2(cx + 2, cy - 7),
            new Vector2(cx + 2, cy + 7), new Vector2(cx - 3, cy + 3)
        }, ic);
        if (muted)
        {
            // These two crossed red strokes, from cx + 5 to cx + 12, replace the sound waves while
            // muted.
            DrawLine(new Vector2(cx + 5, cy - 4), new Vector2(cx + 12, cy + 4), new Color(1f, 0.42f, 0.38f, 1f), 2f, true);
            DrawLine(new Vector2(cx + 12, cy - 4), new Vector2(cx + 5, cy + 4), new Color(1f, 0.42f, 0.38f, 1f), 2f, true);
        }
        else
        {
            // Two arcs of ±0.9 rad around the speaker mouth, radii 5 and 9, draw the sound waves.
            DrawArc(new Vector2(cx + 2, cy), 5, -0.9f, 0.9f, 8, ic, 1.6f, true);
            DrawArc(new Vector2(cx + 2, cy), 9, -0.9f, 0.9f, 10, ic, 1.6f, true);
        }
    }
}
