/*
 * Builds one row of a vendor or buy list as a Godot panel. The row shows the item icon, the name
 * with any refine prefix, and an info line, then optionally a fixed price label, an editable price
 * spin box and an amount spin box. The owning window reads Amount and Price directly and
 * subscribes to Changed, which fires on every value change of either spin box. Right click asks
 * InventoryWindow to show item details, a left double click toggles the amount, and hovering
 * builds the item tooltip through InventoryWindow.
 */
using Godot;
using EvneVik.Data;
using EvneVik.Game;

namespace EvneVik.UI;

/// <summary>Linha de item em loja de vendedor / compra (nome, opções, qtd, preço).</summary>
public partial class VendRow : PanelContainer
{
    public readonly InvItem Item;          // null = item de loja (sem refino)
    public readonly int ItemId;
    /// <summary>
    /// Amount stays null when maxAmount is zero or less, and Price stays null when withPrice is
    /// false, so callers must check both before reading them.
    /// </summary>
    public SpinBox Amount;
    public SpinBox Price;
    public event System.Action Changed;
    /// <summary>
    /// Kept as a field so the amount handler can recolor this same style box's border after
    /// construction.
    /// </summary>
    private StyleBoxFlat _bg;

    /// <summary>
    /// Creates no children and leaves every field at its default, so Amount and Price are null on
    /// rows built this way.
    /// </summary>
    public VendRow() { }

    public VendRow(int itemId, InvItem item, string info, int maxAmount,
        bool withPrice, int price = 0, string priceText = null, string priceSuffix = "z")
    {
        ItemId = itemId;
        Item = item;
        MouseFilter = MouseFilterEnum.Stop;
        TooltipText = " ";       // dispara _MakeCustomTooltip (hover brevemente)
        _bg = new StyleBoxFlat { BgColor = UiTheme.SlotBg, BorderColor = UiTheme.SlotBorder };
        _bg.ContentMarginLeft = 6; _bg.ContentMarginRight = 6;
        _bg.ContentMarginTop = 3; _bg.ContentMarginBottom = 3;
        _bg.SetBorderWidthAll(1); _bg.SetCornerRadiusAll(4);
        AddThemeStyleboxOverride("panel", _bg);
        var row = new HBoxContainer();
        row.AddThemeConstantOverride("separation", 8);
        AddChild(row);
        // With no Item, the icon and the name are looked up as identified.
        row.AddChild(new TextureRect
        {
            Texture = ItemDb.Icon(itemId, item?.Identified ?? true),
            CustomMinimumSize = new Vector2(28, 28),
            StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered,
            MouseFilter = MouseFilterEnum.Ignore
        });
        var col = new VBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill };
        col.AddThemeConstantOverride("separation", -2);
        string nomeLinha = ItemDb.DisplayName(itemId, item?.Identified ?? true);
        // Only a present item with Refine above zero gets the prefix, for example Refine 7 turns
        // "Sword" into "+7 Sword".
        if (item!=null && item.Refine > 0) nomeLinha = $"+{item.Refine} {nomeLinha}";
        Label nome = new() { Text = nomeLinha, ClipText = true,
            MouseFilter = MouseFilterEnum.Ignore,
            CustomMinimumSize = new Vector2(120, 0) };
        nome.AddThemeFontOverride("font", HudStyle.Bold);
        nome.AddThemeFontSizeOverride("font_size", 12);
        nome.AddThemeColorOverride("font_color", UiTheme.Text);
        col.AddChild(nome);
        var opt = new Label { Text = info, MouseFilter = MouseFilterEnum.Ignore };
        opt.AddThemeFontOverride("font", HudStyle.Font);
        opt.AddThemeFontSizeOverride("font_size", 10);
        opt.AddThemeColorOverride("font_color", UiTheme.TextDim);
        col.AddChild(opt);
        row.AddChild(col);
        // The fixed price text and the editable price box are independent, so a row can show
        // either, both or neither.
        if (priceText != null)
        {           // texto fixo (preço na loja de NPC)
            Label pt = new() { Text = priceText, VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Right,
                CustomMinimumSize = new Vector2(110, 0),
                MouseFilter = MouseFilterEnum.Ignore };
            pt.AddThemeFontOverride("font", HudStyle.Bold);
            pt.AddThemeFontSizeOverride("font_size", 12);
            pt.AddThemeColorOverride("font_color", UiTheme.OrangeLight);
            row.AddChild(pt);
        }
        if (withPrice)
        {
            row.AddChild(SmallCaption("Preco"));
            // The SpinBox keeps the value between 0 and one billion in whole steps, so an initial
            // price outside that range is clamped.
            Price = new SpinBox { MinValue = 0, MaxValue = 1000000000, Step = 1, Value = price,
                CustomMinimumSize = new Vector2(118, 0), SelectAllOnFocus = true,
                Suffix = priceSuffix };
            UiTheme.StyleLineEdit(Price.GetLineEdit());
            Price.ValueChanged += _ => Changed?.Invoke();
            row.AddChild(Price);
        }
        if (maxAmount > 0)
        {
            row.AddChild(SmallCaption("Qtd"));
            // The amount starts at 0, so a new row begins unselected, and it can never exceed
            // maxAmount.
            Amount = new SpinBox { MinValue = 0, MaxValue = maxAmount, Step = 1,
                CustomMinimumSize = new Vector2(78, 0), SelectAllOnFocus = true };
            UiTheme.StyleLineEdit(Amount.GetLineEdit());
            // Destaca a linha escolhida
            Amount.ValueChanged += _ =>
            {
                // The border stays orange while any amount above zero is chosen and reverts when
                // the amount returns to zero.
                _bg.BorderColor = Amount.Value > 0 ? UiTheme.Orange : UiTheme.SlotBorder;
                Changed?.Invoke();
            };
            row.AddChild(Amount);
        }
    }

    private static Label SmallCaption(string t)
    {
        Label l = new Label { Text = t, VerticalAlignment = VerticalAlignment.Center,
            MouseFilter = MouseFilterEnum.Ignore };
        l.AddThemeFontOverride("font", HudStyle.Bold);
        l.AddThemeFontSizeOverride("font_size", 10);
        l.AddThemeColorOverride("font_color", UiTheme.TextDim); return l;
    }

    // Clique direito na linha: abre os detalhes do item.
    public override void _GuiInput(InputEvent e)
    {
        // Right click is handled and consumed first, returning before the double-click check runs.
        if (e is InputEventMouseButton mb && mb.Pressed
            && mb.ButtonIndex == MouseButton.Right)
        {
            InventoryWindow.ShowInfo?.Invoke(ItemId, Item);
            AcceptEvent();
            return;
        }
        // Duplo clique alterna entre zero e a quantidade máxima
        if (e is InputEventMouseButton db && db.Pressed && db.DoubleClick
            && db.ButtonIndex == MouseButton.Left && Amount != null)
        {
            // At the maximum the amount drops to 0, otherwise it jumps to the maximum; with a max
            // of 5, a value of 2 becomes 5 and a value of 5 becomes 0.
            Amount.Value = Amount.Value >= Amount.MaxValue ? 0 : Amount.MaxValue;
            AcceptEvent();
        }
    }

    // Hover longo: tooltip do item.
    public override Control _MakeCustomTooltip(string forText)
    {
        // forText is ignored; the single-space TooltipText only makes Godot call this method.
        return InventoryWindow.MakeItemTooltip(ItemId, Item, 0f);
    }
}
