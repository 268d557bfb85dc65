/*
 * Builds two Godot shop windows and the currency helpers they share. MyVendingWindow shows the
 * seller's own stall: SetItems resets its rows, sale log and earnings, and Sold then updates only
 * the rows registered by that last SetItems call, keeping a running total. VendorBuyWindow shows
 * another player's stall: Show splits an optional "[Currency]" prefix off the title, builds one
 * row per item, and recomputes the total whenever a row's amount changes. Confirm collects the
 * nonzero amounts and hands them to SendBuy. VendCurrency does the title parsing and supplies the
 * price suffixes, names and tints both windows use.
 */
using System;
using System.Collections.Generic;
using Godot;
using EvneVik.Core;
using EvneVik.Data;
using EvneVik.Game;

namespace EvneVik.UI;

// The vendor's own shop screen: the same item list with live "remaining" counts, plus a log of
// every sale and the total earned. "Fechar loja" (Close vending) ends it.
public partial class MyVendingWindow : ThemedWindow
{
    public Action SendClose;

    private VBoxContainer _rows;
    private RichTextLabel _log;
    private Label _total;
    private long _earned;
    private string _suffix = "z"; // what the shop sells for

    /// <summary>
    /// Keyed by the shop's sold index, not by list position. Remaining is tracked here because the
    /// row only holds display text, and the whole tuple is replaced on each sale.
    /// </summary>
    private readonly Dictionary<int, (VendRow Row, int Remaining, int Price)> _rowsByIndex = new();

    public override void _Ready()
    {
        base._Ready();
        Title = "Minha loja";
        Size = new Vector2(420, 460);

        var box = new VBoxContainer { Position = new Vector2(14, 36), CustomMinimumSize = new Vector2(392, 0) };
        box.AddThemeConstantOverride("separation", 6);
        AddChild(box);

        var scroll = new ScrollContainer { CustomMinimumSize = new Vector2(392, 230), HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled };
        box.AddChild(scroll);
        _rows = new VBoxContainer { CustomMinimumSize = new Vector2(378, 0) };
        _rows.AddThemeConstantOverride("separation", 3);
        scroll.AddChild(_rows);

        box.AddChild(MakeLabel(Lang.T("Vendas"), 11, true, UiTheme.OrangeLight));
        _log = new RichTextLabel { BbcodeEnabled = true, ScrollFollowing = true, CustomMinimumSize = new Vector2(392, 80) };
        _log.AddThemeFontOverride("normal_font", HudStyle.Font);
        _log.AddThemeFontSizeOverride("normal_font_size", 11);
        _log.AddThemeColorOverride("default_color", UiTheme.Text);
        box.AddChild(_log);

        _total = MakeLabel("", 13, true, UiTheme.OrangeLight);
        box.AddChild(_total);

        var bar = new HBoxContainer { Alignment = BoxContainer.AlignmentMode.End };
        bar.AddChild(UiTheme.Button("Fechar loja", () => SendClose?.Invoke(), primary: true));
        box.AddChild(bar);
    }

    // Fills the list with what the shop offers, priced in the given currency.
    public void SetItems(List<(int, int, int, int, InvItem)> items, string currency = "Zeny")
    {
        _suffix = VendCurrency.Suffix(currency);
        // QueueFree defers removal to the end of the frame, so old rows stay children briefly,
        // while the dictionary drops them at once.
        foreach (Node child in _rows.GetChildren())
            child.QueueFree();
        _rowsByIndex.Clear();
        _log.Clear();
        _earned = 0;

        foreach (var (index, itemId, amount, price, item) in items)
        {
            var row = new VendRow(itemId, item, Lang.F("Restam: {0}", amount),
                0, false, 0, $"{price:N0} {_suffix}", "z");
            _rows.AddChild(row);
            _rowsByIndex[index] = (row, amount, price);
        }

        UpdateTotal();
        Open(new Vector2(20, 140));
    }

    // A customer bought something: update the remaining count and tally it.
    public void Sold(int index, int amount, int zeny)
    {
        if (!_rowsByIndex.TryGetValue(index, out var entry))
            return;

        // Clamps at zero, so selling 5 when 3 remain leaves 0 rather than -2.
        int remaining = Math.Max(0, entry.Remaining - amount);
        _rowsByIndex[index] = (entry.Row, remaining, entry.Price);
        // A positive reported zeny amount wins; otherwise price times amount is computed in long,
        // so 1,500,000,000 × 2 gives 3,000,000,000 without int overflow.
        _earned += zeny > 0 ? zeny : (long)entry.Price * amount;

        string name = ItemDb.DisplayName(entry.Row.ItemId, entry.Row.Item?.Identified ?? true);
        // Each "[" in the name becomes "[lb]", so an item name can't open a BBCode tag in the log;
        // the shown amount uses the same fallback as the earnings line.
        _log.AppendText($"[color=#1a8f1a]+{(zeny > 0 ? zeny : (long)entry.Price * amount):N0} {_suffix}[/color]  {name.Replace("[", "[lb]")} x{amount}\n");

        // Refresh the row's "remaining" line.
        if (entry.Row.GetChild(0) is HBoxContainer top && top.GetChild(1) is VBoxContainer left
            && left.GetChild(1) is Label sub)
            sub.Text = remaining > 0 ? Lang.F("Restam: {0}", remaining) : Lang.T("Esgotado");

        UpdateTotal();
    }

    /// <summary>
    /// The total is shown with digit grouping and the currency suffix chosen in SetItems.
    /// </summary>
    private void UpdateTotal() => _total.Text = Lang.F("Ganho nesta loja: {0:N0} {1}", _earned, _suffix);

    /// <summary>
    /// Hides instead of freeing, so the window and its fields survive until the next SetItems.
    /// </summary>
    public override void Close() => Visible = false;
}

// Another player's shop: pick amounts and buy.
public partial class VendorBuyWindow : ThemedWindow
{
    public Action<uint, uint, List<(int, int)>> SendBuy; // aid, vender id, (sold index, amount)
    public Func<long> ZenyProvider;

    private VBoxContainer _rows;
    private Label _total;
    private string _currency = "Zeny";
    /// <summary>
    /// Set by Show and passed back unchanged when Confirm sends the purchase.
    /// </summary>
    private uint _aid, _venderId;

    /// <summary>
    /// Keeps the display order of the rows; Index is the vendor's sold index, which is what gets
    /// sent, not the list position.
    /// </summary>
    private readonly List<(VendRow Row, int Index, int Price)> _entries = new();

    public override void _Ready()
    {
        base._Ready();
        Title = "Loja";
        Size = new Vector2(520, 460);

        var box = new VBoxContainer { Position = new Vector2(14, 36), CustomMinimumSize = new Vector2(492, 0) };
        box.AddThemeConstantOverride("separation", 6);
        AddChild(box);

        var scroll = new ScrollContainer { CustomMinimumSize = new Vector2(492, 330), HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled };
        box.AddChild(scroll);
        _rows = new VBoxContainer { CustomMinimumSize = new Vector2(478, 0) };
        _rows.AddThemeConstantOverride("separation", 3);
        scroll.AddChild(_rows);

        _total = MakeLabel("", 13, true);
        box.AddChild(_total);

        var bar = new HBoxContainer { Alignment = BoxContainer.AlignmentMode.End };
        bar.AddThemeConstantOverride("separation", 8);
        bar.AddChild(UiTheme.Button("Cancelar", Close));
        bar.AddChild(UiTheme.Button("Comprar", Confirm, primary: true));
        box.AddChild(bar);
    }

    public void Show(uint aid, uint venderId, string title, List<(int, int, int, int, InvItem)> items)
    {
        _aid = aid;
        _venderId = venderId;
        // Strip the "[Currency]" prefix and remember what the shop accepts
        title = VendCurrency.Split(title, out _currency);
        // An empty or whitespace title, including one left empty after stripping the prefix, falls
        // back to "Loja".
        Title = string.IsNullOrWhiteSpace(title) ? Lang.T("Loja") : title;
        foreach (Node child in _rows.GetChildren())
            child.QueueFree();
        _entries.Clear();

        foreach (var (index, itemId, amount, price, item) in items)
        {
            var row = new VendRow(itemId, item,
                Lang.F("Disponivel: {0}", amount), amount, false, 0, $"{price:N0} {VendCurrency.Suffix(_currency)}", "z");
            // Any amount change on any row triggers a full recompute over all entries.
            row.Changed += UpdateTotal;
            _rows.AddChild(row);
            _entries.Add((row, index, price));
        }

        UpdateTotal();
        Open();
    }

    private void UpdateTotal()
    {
        long total = 0;
        foreach (var (row, _, price) in _entries)
            total += (long)row.Amount.Value * price;

        string suffix = VendCurrency.Suffix(_currency);
        // Only zeny shops are checked against the player's balance; the total turns red when it
        // exceeds it. With no ZenyProvider the balance reads 0, so any nonzero total is red. Other
        // currencies get no balance check, only a tint.
        if (VendCurrency.IsZeny(_currency))
        {
            long zeny = ZenyProvider?.Invoke() ?? 0;
            _total.Text = Lang.F("Total: {0:N0} z      Seu zeny: {1:N0} z", total, zeny);
            _total.AddThemeColorOverride("font_color", total > zeny ? new Color(1f, 0.45f, 0.4f) : UiTheme.Text);
        }
        else
        {
            _total.Text = Lang.F("Total: {0:N0} {1}      (loja em {2})", total, suffix, _currency);
            _total.AddThemeColorOverride("font_color", VendCurrency.Tint(_currency));
        }
    }

    private void Confirm()
    {
        var picks = new List<(int, int)>();
        foreach (var (row, index, _) in _entries)
        {
            // Apply is called on each row's amount before its Value is read for the purchase list.
            row.Amount.Apply();
            if (row.Amount.Value > 0)
                picks.Add((index, (int)row.Amount.Value));
        }

        // With nothing picked, nothing is sent and the window stays open.
        if (picks.Count == 0)
            return;

        SendBuy?.Invoke(_aid, _venderId, picks);
        // Closes right after sending, without waiting for any reply.
        Close();
    }
}

public static class VendCurrency
{
    /// <summary>
    /// Name maps these two item ids to the Zeny and Cash labels; every other id goes to the item
    /// database.
    /// </summary>
    public const int ZenyItem = 41005;
    public const int CashItem = 41006;

    // A shop title may start with "[Currency]": split it off and return the rest.
    public static string Split(string title, out string currency)
    {
        // Zeny is the default whenever no valid prefix is found.
        currency = "Zeny";
        if (title != null && title.StartsWith('['))
        {
            int close = title.IndexOf(']');
            // Requires at least one character between the brackets. "[Cash] Loja" gives close 5,
            // currency "Cash", title "Loja"; "[]Loja" gives close 1 and is returned unchanged as a
            // Zeny shop.
            if (close > 1)
            {
                currency = title.Substring(1, close - 1);
                return title.Substring(close + 1).TrimStart();
            }
        }
        // A null title becomes an empty string, which Show then replaces with its default title.
        return title ?? "";
    }

    /// <summary>
    /// Null or empty counts as zeny, and the match ignores case, so "zeny" and "ZENY" both qualify.
    /// </summary>
    public static bool IsZeny(string currency) => string.IsNullOrEmpty(currency)
                                                  || currency.Equals("Zeny", StringComparison.OrdinalIgnoreCase);
    public static bool IsCash(string currency) => currency != null
                                                  && currency.Equals("Cash", StringComparison.OrdinalIgnoreCase);

    // Price suffix: "z" for zeny, "Cash", else the currency's own name.
    public static string Suffix(string currency) => IsZeny(currency) ? "z"
        : IsCash(currency) ? "Cash"
        : currency;

    /// <summary>
    /// Ids other than the two constants use the item database's identified display name.
    /// </summary>
    public static string Name(int itemId) => itemId switch
    {
        ZenyItem => "Zeny",
        CashItem => "Cash",
        _ => ItemDb.DisplayName(itemId, true),
    };

    // A small tint, so a Zeny stall doesn't look like a Cash one before you read the sign.
    public static Color Tint(string currency) => IsZeny(currency) ? new Color(0.96f, 0.72f, 0.2f)
        : IsCash(currency) ? new Color(0.35f, 0.75f, 1f)
        : new Color(0.7f, 0.9f, 0.5f);
}
