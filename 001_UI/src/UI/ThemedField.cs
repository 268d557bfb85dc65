/*
 * Builds a themed text input: a LineEdit that fills the control, restyled with margins that leave
 * room for a vector icon on the left and, in secret fields, a show-password button on the right. A
 * transparent IconLayer child, drawn over the LineEdit, reads the parent's private _focus, _icon
 * and Edit.Secret each time it draws. The focus handlers and the eye button therefore only change
 * state and queue a redraw. The eye button is added last, so it sits above the icon layer, which
 * ignores the mouse, and it receives the clicks.
 */
using Godot;

namespace EvneVik.UI;

/// <summary>Campo de texto do tema: painel com borda fina e um ícone à esquerda (e, nos
/// campos de cadeado, um olho à direita) desenhados ao vivo como vetores. O foco do campo
/// acende o ícone de laranja.</summary>
public partial class ThemedField : Control
{
    public enum IconKind { User, Lock, Pen, Mail }

    public LineEdit Edit { get; private set; } = null!;
    private readonly IconKind _icon;
    /// <summary>
    /// Tracks whether Edit has keyboard focus; IconLayer reads it to choose between the orange and
    /// the dim icon color.
    /// </summary>
    private bool _focus;

    public ThemedField()
    {
    }

    public ThemedField(IconKind icon, bool secret = false)
    {
        _icon = icon;
        CustomMinimumSize = new Vector2(0, 42);
        Edit = new LineEdit
        {
            Secret = secret,
        };
        Edit.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        UiTheme.StyleLineEdit(Edit);
        foreach (var st in new[] { "normal", "focus" })
        {
            // Duplicate before editing, so the changes apply only to this LineEdit; the cast
            // requires UiTheme.StyleLineEdit to have set StyleBoxFlat styles, or it throws.
            var sb = (StyleBoxFlat)Edit.GetThemeStylebox(st).Duplicate();
            // 42 px keeps the text clear of the icon centered at x 21 and the divider at x 38;
            // secret fields reserve 40 px on the right for the eye, whose button spans 38 to 4 px
            // from the right edge.
            sb.ContentMarginLeft = 42;
            sb.ContentMarginRight = secret ? 40 : 12;
            sb.SetCornerRadiusAll(6);
            if (st == "focus")
            {
                sb.SetBorderWidthAll(2);
                sb.ShadowColor = new Color(UiTheme.Orange, 0.25f);
                sb.ShadowSize = 6;
            }

            Edit.AddThemeStyleboxOverride(st, sb);
        }

        Edit.AddThemeFontOverride("font", HudStyle.Bold);
        Edit.AddThemeFontSizeOverride("font_size", 15);
        AddChild(Edit);
        Edit.FocusEntered += () => { _focus = true; QueueRedraw(); };
        Edit.FocusExited += () => { _focus = false; QueueRedraw(); };

        // Ícone + divisória vertical — desenhados em cima do LineEdit, ignoram o clique.
        var icoLayer = new IconLayer(this) { MouseFilter = MouseFilterEnum.Ignore };
        icoLayer.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        AddChild(icoLayer);
        // The icon layer caches its own drawing, so it needs its own redraw; redrawing this
        // control alone would not update the icon color.
        Edit.FocusEntered += icoLayer.QueueRedraw;
        Edit.FocusExited += icoLayer.QueueRedraw;

        // Olho "mostrar senha" no campo secreto
        if (secret)
        {
            // Flat with empty text, so only IconLayer's vector eye is seen; FocusModeEnum.None
            // keeps a click from pulling focus out of the LineEdit.
            var eye = new Button { Text = "", Flat = true, FocusMode = FocusModeEnum.None, TooltipText = "Mostrar senha" };
            // The CenterRight anchor plus these offsets give a 34x30 hit area, vertically centered
            // and centered 21 px from the right.
            eye.SetAnchorsPreset(LayoutPreset.CenterRight);
            eye.OffsetLeft = -38;
            eye.OffsetRight = -4;
            eye.OffsetTop = -15;
            eye.OffsetBottom = 15;
            eye.Pressed += () =>
            {
                // Flipping Secret masks or shows the text, and the icon-layer redraw switches the
                // eye between dim with a slash and orange.
                Edit.Secret = !Edit.Secret;
                icoLayer.QueueRedraw();
            };
            AddChild(eye);
        }
    }

    private sealed partial class IconLayer : Control
    {
        private readonly ThemedField _f;

        public IconLayer()
        {
        }

        public IconLayer(ThemedField d)
        {
            _f = d;
        }

        public override void _Draw()
        {
            var col = _f._focus ? UiTheme.OrangeLight : UiTheme.TextDim;
            // Icon anchor: vertically centered, 21 px from the left, in the middle of the 42 px
            // left margin.
            var p = new Vector2(21, Size.Y / 2f);
            DrawLine(new Vector2(38, 9), new Vector2(38, Size.Y - 9), new Color(1, 1, 1, 0.08f), 1);
            switch (_f._icon)
            {
                case IconKind.User:
                    DrawCircle(p + new Vector2(0, -4), 4.5f, col);
                    DrawColoredPolygon(
                        new[] { p + new Vector2(-8, 9), p + new Vector2(-6, 2), p + new Vector2(-2, 1), p + new Vector2(2, 1), p + new Vector2(6, 2), p + new Vector2(8, 9) },
                        col);
                    break;
                case IconKind.Lock:
                    // In Godot's y-down space, the angles from Pi to Tau sweep the upper half
                    // circle, which forms the shackle above the body.
                    DrawArc(p + new Vector2(0, -3), 5, Mathf.Pi, Mathf.Tau, 12, col, 2f, true);
                    var body = new StyleBoxFlat { BgColor = col };
                    body.SetCornerRadiusAll(2);
                    DrawStyleBox(body, new Rect2(p + new Vector2(-7.5f, -2), new Vector2(15, 11)));
                    // Painted in the panel background color, so it reads as a keyhole cut into the
                    // body.
                    DrawCircle(p + new Vector2(0, 3), 1.8f, UiTheme.PanelBg);
                    break;
                case IconKind.Pen:
                    DrawLine(p + new Vector2(-7, 7), p + new Vector2(6, -6), col, 3.5f, true);
                    DrawColoredPolygon(new[] { p + new Vector2(-9, 9), p + new Vector2(-8, 5), p + new Vector2(-5, 8) }, col);
                    break;
                case IconKind.Mail:
                    DrawRect(new Rect2(p + new Vector2(-8, -6), new Vector2(16, 12)), col, false, 1.8f);
                    DrawPolyline(new[] { p + new Vector2(-8, -6), p + new Vector2(0, 1), p + new Vector2(8, -6) }, col, 1.8f, true);
                    break;
            }

            // olho do campo de senha
            if (_f._icon == IconKind.Lock)
            {
                // Centered 21 px from the right edge, the same point as the center of the eye
                // button.
                var e = new Vector2(Size.X - 21, Size.Y / 2f);
                var c = _f.Edit.Secret ? UiTheme.TextDim : UiTheme.OrangeLight;
                // Two 9 px arcs, offset 5 px down and up, form the upper and lower lids that meet
                // around the pupil.
                DrawArc(e + new Vector2(0, 5), 9, -Mathf.Pi * 0.82f, -0.18f * Mathf.Pi, 12, c, 1.6f, true);
                DrawArc(e + new Vector2(0, -5), 9, 0.18f * Mathf.Pi, Mathf.Pi * 0.82f, 12, c, 1.6f, true);
                DrawCircle(e, 2.6f, c);
                // A diagonal slash marks the text as hidden.
                if (_f.Edit.Secret)
                {
                    DrawLine(e + new Vector2(-8, 7), e + new Vector2(8, -7), c, 1.6f, true);
                }
            }
        }
    }
}
