using Godot;
using EvneVik.Data;
using EvneVik.Game;

namespace EvneVik.UI;

/// <summary>One inventory/storage slot tile. The hover tooltip shows item info (_MakeCustomTooltip).
/// Right-click invokes RightClicked when set (storage panes pass one that moves the stack),
/// otherwise it opens the item info panel.</summary>
public partial class ItemIcon : Control
{
    private readonly int _id, _amount;
    private readonly InvItem _item;
    /// <summary>Right-click handler override; null = show the item info panel.</summary>
    public System.Action? RightClicked;

    /// <summary>
    /// Godot needs a parameterless constructor to create the node. An icon built this way has id 0,
    /// amount 0 and a null item.
    /// </summary>
    public ItemIcon() { }
    public ItemIcon(int id, int amount, InvItem item)
    {
        _id = id; _amount = amount; _item = item;
        CustomMinimumSize = new Vector2(44, 44);
        MouseFilter = MouseFilterEnum.Stop;
        TooltipText = " ";   // non-empty so Godot runs _MakeCustomTooltip on hover
    }

    public override Control? _MakeCustomTooltip(string forText) => InventoryWindow.MakeItemTooltip(_id, _item);

    public override void _GuiInput(InputEvent e)
    {
        if (e is InputEventMouseButton b && b.Pressed && b.ButtonIndex == MouseButton.Right)
        {
            // A handler, when set, fully replaces the info panel; the panel is not opened as well.
            if (RightClicked != null) RightClicked();
            else InventoryWindow.ShowInfo?.Invoke(_id, _item); // info panel
            // Consumes the right-click so it does not reach controls underneath.
            AcceptEvent();
        }
    }

    public override void _Draw()
    {
        var r = new Rect2(2, 2, Size.X - 4, Size.Y - 4);
        UiTheme.Slot(this, r, false, true);
        // A null item is treated as identified.
        var tex = ItemDb.Icon(_id, _item?.Identified ?? true);
        if (tex != null) DrawTextureRect(tex, new Rect2(r.GetCenter() - new Vector2(16, 16), new Vector2(32, 32)), false);
        // Single items show no count.
        if (_amount > 1)
            HudStyle.Text(this, HudStyle.Bold, new Vector2(0, Size.Y - 4), _amount.ToString(), 11, Colors.White, 3,
                HorizontalAlignment.Right, Size.X - 4);
    }
}
