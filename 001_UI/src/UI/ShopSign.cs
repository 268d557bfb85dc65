/*
 * Draws a clickable shop signboard showing a title beside a coin coloured for its currency.
 * SetTitle is the entry point: it separates the currency from the title through
 * VendCurrency.Split, stores both, sizes the sign to the text and requests a redraw. Assigning
 * ShopTitle directly changes neither the displayed text nor the size. Mouse enter and exit toggle
 * a hover flag that thickens the border and recolours the border and text. A left press raises
 * Clicked and consumes the event.
 */
using System;
using Godot;

namespace EvneVik.UI;

public partial class ShopSign : Control
{
    public string ShopTitle = "";
    public string Currency = "Zeny";
    public Action Clicked;
    bool _hover;
    string _shown = "";

    public ShopSign()
    {
        // Stop keeps clicks on the sign from reaching controls beneath it.
        MouseFilter = MouseFilterEnum.Stop;
        MouseDefaultCursorShape = CursorShape.PointingHand;
    }

    public void SetTitle(string title)
    {
        ShopTitle = title;
        _shown = VendCurrency.Split(title, out Currency);
        float textW = HudStyle.Bold.GetStringSize(_shown, HorizontalAlignment.Left, -1, 12).X;
        // 44 px covers the coin area and padding. Clamping gives 90 for 30 px of text, and 260 for
        // 300 px, where _Draw clips the text to Size.X - 34.
        Size = new Vector2(Mathf.Clamp(textW + 44, 90, 260), 28);
        QueueRedraw();
    }

    public override void _Notification(int what)
    {
        if (what == (int)NotificationMouseEnter) { _hover = true; QueueRedraw(); }
        else if (what == (int)NotificationMouseExit) { _hover = false; QueueRedraw(); }
    }

    public override void _GuiInput(InputEvent e)
    {
        if (e is InputEventMouseButton mb && mb.Pressed && mb.ButtonIndex == MouseButton.Left)
        {
            Clicked?.Invoke();
            AcceptEvent();
        }
    }

    public override void _Draw()
    {
        var rect = new Rect2(Vector2.Zero, Size);
        var sb = new StyleBoxFlat
        {
            BgColor = new Color(UiTheme.PanelBg, 0.92f),
            BorderColor = _hover ? UiTheme.OrangeLight : UiTheme.Orange,
            ShadowColor = new Color(0, 0, 0, 0.4f), ShadowSize = 4,
        };
        sb.SetBorderWidthAll(_hover ? 2 : 1);
        sb.SetCornerRadiusAll(6);
        DrawStyleBox(sb, rect);
        var coinAt = new Vector2(15, Size.Y / 2);
        var tint = VendCurrency.Tint(Currency);
        DrawCircle(coinAt + new Vector2(0, 2), 7, tint);
        DrawRect(new Rect2(coinAt + new Vector2(-3, -9), new Vector2(6, 4)), tint.Darkened(0.2f));
        // Glyph is "$" for zeny, "C" for cash, and "?" for any other currency.
        HudStyle.Text(this, HudStyle.Bold, new Vector2(coinAt.X - 7, coinAt.Y + 6), VendCurrency.IsZeny(Currency) ? "$" : VendCurrency.IsCash(Currency) ? "C" : "?", 10, tint.Darkened(0.6f), align: HorizontalAlignment.Center, width: 14);
        string text = _shown;
        HudStyle.Text(this, HudStyle.Bold, new Vector2(28, Size.Y / 2 + 4.5f), text, 12, _hover ? UiTheme.OrangeLight : UiTheme.Text, 2, width: Size.X - 34);
    }
}
