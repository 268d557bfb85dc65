/*
 * Provides a base Control window with two chrome styles, chosen by V3, and stays hidden from
 * _Ready until Open is called. Open centres the window only when it goes from hidden to visible,
 * and clamps it inside the viewport. Close hides it and raises Closed. _GuiInput swallows wheel
 * events, handles the close button and hover state, and lets the window be dragged by its top
 * strip. Static helpers build themed labels and spin boxes for subclasses.
 */
using System;
using Godot;
using EvneVik.Core;

namespace EvneVik.UI;

/// <summary>
/// Default window: compact title bar + X close button.
/// Completely hidden by default until Open() is called.
/// </summary>
public partial class ThemedWindow : Control
{
    public string Title = "";
    public string Hint;
    protected bool V3;            // V3 style (chrome provided by EstiloV3)
    /// <summary>
    /// Tracks the hover state so the cursor changes and a redraw happens only when the pointer
    /// enters or leaves the X.
    /// </summary>
    private bool _sobreXV3;
    private bool _dragging;
    private Vector2 _dragOffset;
    /// <summary>
    /// When true, Open skips the deferred EstiloV3.Pulinho call.
    /// </summary>
    public bool SemPulinho;

    public event Action Closed;

    public override void _Ready()
    {
        MouseFilter = MouseFilterEnum.Stop;
        Visible = false;
    }

    public void Open(Vector2? preferred = null)
    {
        // The call is deferred and checks validity and visibility again, because the window may be
        // closed or freed before it runs.
        if (!Visible && V3 && !SemPulinho) Callable.From(() =>
        {
            if (GodotObject.IsInstanceValid(this) && Visible) EstiloV3.Pulinho(this);
        }).CallDeferred();
        if (!Visible)
        {
            Vector2 vp = UiTheme.ViewSize(this);
            // The default position is centred and raised 30 px, with a top of at least 8.
            Position = preferred ?? new Vector2((vp.X - Size.X) / 2, Mathf.Max(8, (vp.Y - Size.Y) / 2 - 30));
            // A preferred position is clamped too; Max(Vector2.Zero) keeps the range valid,
            // pinning the window at 0 when it is larger than the viewport.
            Position = Position.Clamp(Vector2.Zero, (vp - Size).Max(Vector2.Zero));
        }
        Visible = true;
        QueueRedraw();
    }

    public virtual void Close()
    {
        // This guard makes Closed fire only once per open.
        if (!Visible) return;
        Visible = false;
        Closed?.Invoke();
    }

    public override void _GuiInput(InputEvent e)
    {
        // Mouse wheel over a window must not reach the world.
        if (e is InputEventMouseButton w && w.ButtonIndex is MouseButton.WheelUp or MouseButton.WheelDown or MouseButton.WheelLeft or MouseButton.WheelRight)
        {
            AcceptEvent();
            return;
        }
        if (V3)
        {
            // In V3 style, a left press over the X closes the window before the drag logic can
            // start.
            if (e is InputEventMouseButton mb && mb.Pressed && mb.ButtonIndex == MouseButton.Left && EstiloV3.NoX(mb.Position, Size))
            {
                Close();
                AcceptEvent();
                return;
            }
            if (e is InputEventMouseMotion mm && EstiloV3.NoX(mm.Position, Size) != _sobreXV3)
            {
                _sobreXV3 = !_sobreXV3;
                MouseDefaultCursorShape = _sobreXV3 ? CursorShape.PointingHand : CursorShape.Arrow;
                QueueRedraw();
            }
        }
        // Every left-button press or release that reaches the window is accepted, so it never
        // falls through to the world.
        if (e is InputEventMouseButton b && b.ButtonIndex == MouseButton.Left)
        {
            if (b.Pressed)
            {
                if (!V3 && UiTheme.CloseRect(Size).HasPoint(b.Position)) { Close(); AcceptEvent(); return; }
                // Only presses in the top 26 px start a drag; the grab point is stored in local
                // coordinates.
                if (b.Position.Y < 26) { _dragging = true; _dragOffset = b.Position; }
            }
            else _dragging = false;
            AcceptEvent();
        }
        else if (e is InputEventMouseMotion m && _dragging)
        {
            // A motion event with the left button up ends the drag, even if the release was never
            // delivered here.
            _dragging = (m.ButtonMask & MouseButtonMask.Left) != 0;
            if (_dragging)
            {
                // m.Position is local, so this shift keeps the grab point under the cursor while
                // staying inside the viewport.
                Position = (Position + m.Position - _dragOffset).Clamp(Vector2.Zero, (UiTheme.ViewSize(this) - Size).Max(Vector2.Zero));
                AcceptEvent();
            }
        }
    }

    public override void _Draw()
    {
        if (!V3)
        {
            UiTheme.Window(this, Size, Title, Hint);
            return;
        }
        EstiloV3.DesenharMoldura(this, Size);
        EstiloV3.DesenharTitulo(this, Size, Title, _sobreXV3);
    }

    // ---- helpers ----

    protected static Label MakeLabel(string text, int size = 12, bool bold = true, Color? color = null)
    {
        var l = new Label
        {
            Text = text,
            MouseFilter = MouseFilterEnum.Ignore,
        };
        l.AddThemeFontOverride("font", bold ? HudStyle.Bold : HudStyle.Font);
        l.AddThemeFontSizeOverride("font_size", size);
        l.AddThemeColorOverride("font_color", color ?? UiTheme.Text);
        return l;
    }

    /// <summary>SpinBox with our LineEdit skin; typing any number gets clamped on commit.</summary>
    protected static SpinBox MakeSpin(double max, double value = 0, double width = 90)
    {
        // A negative max becomes 0. Initialiser order sets the range before Value, so the initial
        // value is clamped to it.
        var s = new SpinBox { MinValue = 0, MaxValue = Math.Max(0, max), Step = 1, Value = value, CustomMinimumSize = new Vector2((float)width, 0), SelectAllOnFocus = true };
        LineEdit le = s.GetLineEdit();
        UiTheme.StyleLineEdit(le);
        le.AddThemeFontOverride("font", HudStyle.Bold);
        return s;
    }
}
