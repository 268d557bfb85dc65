/*
 * A list row control that sets Hover from mouse enter and exit notifications, sends left, double
 * and right presses to optional callbacks, and paints a rounded box before handing drawing to
 * Draw2. Selected is only set from outside, and nothing here redraws when it changes.
 */
using Godot;

namespace EvneVik.UI;

// Linha de lista (personagem/mapa): grifar ao passar o mouse, destacar ao selecionar.
// Clique direito emite a posição na tela (menu da linha).
public partial class ListRow : Control
{
    public System.Action<ListRow>? Draw2;       // conteúdo da linha (lambda recebe o próprio ListRow)
    public System.Action? LeftClick;
    public System.Action? DoubleClick;
    public System.Action<Vector2>? RightClick;
    public bool Selected;
    public bool Hover;

    public ListRow()
    {
        // Stop makes the row consume mouse events so it receives them in _GuiInput.
        MouseFilter = MouseFilterEnum.Stop;
    }

    public override void _Notification(int what)
    {
        if (what == NotificationMouseEnter)
        {
            Hover = true;
            QueueRedraw();
        }
        else if (what == NotificationMouseExit)
        {
            Hover = false;
            QueueRedraw();
        }
    }

    public override void _GuiInput(InputEvent e)
    {
        // Only presses count; releases and motion fall through.
        if (e is not InputEventMouseButton mb || !mb.Pressed)
        {
            return;
        }

        if (mb.ButtonIndex == MouseButton.Left)
        {
            // The first press of a double click has already fired LeftClick.
            if (mb.DoubleClick)
            {
                DoubleClick?.Invoke();
            }
            else
            {
                LeftClick?.Invoke();
            }
            AcceptEvent();
        }
        else if (mb.ButtonIndex == MouseButton.Right)
        {
            // The position is row-local, so the screen transform turns it into screen coordinates.
            RightClick?.Invoke(GetScreenTransform() * mb.Position);
            AcceptEvent();
        }
    }

    public override void _Draw()
    {
        var r = new Rect2(Vector2.Zero, Size);
        // Selected wins over Hover.
        var bg = Selected ? UiTheme.Selecionado : (Hover ? UiTheme.SobreLinha : UiTheme.SlotBg);
        var borda = Selected ? UiTheme.Orange : UiTheme.SlotBorder;
        var estilo = new StyleBoxFlat { BgColor = bg, BorderColor = borda };
        estilo.SetBorderWidthAll(1);
        estilo.SetCornerRadiusAll(4);
        DrawStyleBox(estilo, r);
        // Runs after the box, so the content draws on top.
        Draw2?.Invoke(this);
    }
}
