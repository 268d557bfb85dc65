/*
 * Shows a one-line status with an icon and text. Each setter stores a kind and text, then requests
 * a redraw; _Draw picks icon and colours from the kind and the light-theme flag Claro. While busy,
 * _Process redraws every frame so the arc spins.
 */
using Godot;

namespace EvneVik.UI;
public partial class StatusLine : Control
{
    enum Kind
    {
        Info,
        Busy,
        Error
    }

    public bool Claro;
    Kind _kind = Kind.Info;
    string _text = "";
    /// <summary>
    /// Seconds accumulated since start; only the busy arc uses them.
    /// </summary>
    double _t;

    public void SetBusy(string t) { _kind = Kind.Busy; _text = t ?? ""; QueueRedraw(); }
    public void SetError(string t) { _kind = Kind.Error; _text = t ?? ""; QueueRedraw(); }
    public void SetInfo(string t) { _kind = Kind.Info; _text = t ?? ""; QueueRedraw(); }
    public override void _Process(double delta) { _t += delta; if (_kind == Kind.Busy) QueueRedraw(); }
    public override void _Draw()
    {
        // With empty text, not even the icon is drawn.
        if (_text.Length == 0) return;
        var r = new Rect2(Vector2.Zero, Size); var c = new Vector2(16, Size.Y / 2);
        if (_kind == Kind.Error)
        {
            var sbE = Claro ? new StyleBoxFlat { BgColor = new Color("fbe9e7"), BorderColor = new Color("d98a80") } : new StyleBoxFlat { BgColor = new Color(0.35f, 0.06f, 0.04f, 0.55f), BorderColor = new Color(0.9f, 0.3f, 0.2f, 0.7f) };
            sbE.SetBorderWidthAll(1); sbE.SetCornerRadiusAll(5);
            DrawStyleBox(sbE, r);
            DrawCircle(c, 8, new Color(0.9f, 0.3f, 0.2f, 1f));
            HudStyle.Text(this, HudStyle.Bold, new Vector2(c.X - 8, c.Y + 5), "!", 13, Colors.White, width: 16, align: HorizontalAlignment.Center);
        }
        else if (_kind == Kind.Busy)
        {
            // Turns 6 radians per second and sweeps 1.4π, leaving a gap.
            float start = (float)_t * 6; DrawArc(c, 7, start, start + 4.3982296f, 16, UiTheme.Orange, 2.5f, true);
        }
        else { DrawCircle(c, 4.5f, new Color(0.35f, 0.85f, 0.4f, 1f)); DrawCircle(c, 7.5f, new Color(0.35f, 0.85f, 0.4f, 0.2f)); }
        var col = Claro ? (_kind == Kind.Error ? new Color("9a2f2f") : _kind == Kind.Busy ? new Color("3d5aa8") : new Color("4f5b7c")) : (_kind == Kind.Error ? new Color(1f, 0.78f, 0.72f) : _kind == Kind.Busy ? UiTheme.OrangeLight : UiTheme.TextDim);
        // Each pass drops four characters and appends "...", so the first pass takes "Loading
        // file" to "Loading ..." and later passes net one character shorter ("Loading...").
        var f = HudStyle.Font; var txt = _text;
        while (txt.Length > 4 && f.GetStringSize(txt, fontSize: 12).X > Size.X - 38) txt = txt[..^4] + "...";
        HudStyle.Text(this, _kind == Kind.Info ? HudStyle.Font : HudStyle.Bold, new Vector2(32, c.Y + 4.5f), txt, 12, col, 2, HorizontalAlignment.Left, width: -1);
        // The tooltip keeps the full, untruncated text.
        TooltipText = _text;
    }
}
