/*
 * Shows the cart's items as a searchable, tabbed grid of cells inside a themed window, with a
 * header, a weight bar and a shop button that appears only when a particular skill is known. The
 * window subscribes to cart and skill-book change events in _Ready and unsubscribes in _ExitTree.
 * A cart change, a search edit or a tab click clears the grid and rebuilds it. Items dropped from
 * the inventory or from open storage go through an amount dialog before the matching cart or
 * storage callback runs. Each CartCell handles its own clicks and drags, and passes drops up to
 * its enclosing window.
 */
using Godot;
using System.Collections.Generic;
using System.Linq;
using EvneVik.Core;
using EvneVik.Data;
using EvneVik.Game;
using EvneVik.Resources;

namespace EvneVik.UI;

public partial class CartWindow : ThemedWindow
{
    private const int Cols = 6, Abas = 5;
    /// <summary>
    /// GridW comes from these values: 6 × 46 + 12 = 288.
    /// </summary>
    private const float CellSize = 46f, Gap = 12f, ListH = 78f;
    /// <summary>
    /// Skill id that is checked in SkillBook.Skills to show the shop button, and that the button
    /// invokes.
    /// </summary>
    private const int SkillShop = 41;

    private GridContainer? _grid;
    private LineEdit? _search;
    private Button? _loja;
    private int _tab;

    /// <summary>
    /// The layout is a chain of offsets: TopoY 34, BuscaY 98, GridY 134, RodapeY 374.
    /// </summary>
    private float TopoY => 34f;
    private float BuscaY => TopoY + 56f + 8f;
    private float GridY => BuscaY + 28f + 8f;
    private float GridW => Cols * CellSize + Gap;
    private float RodapeY => GridY + 230f + 10f;

    public override void _Ready()
    {
        base._Ready();
        V3 = true;

        Title = "Carrinho";
        Hint = "Alt+W";
        // The starting size is 390 × 482, where the trailing 46 leaves room for the shop button;
        // AtualizarLoja later shrinks this when the skill is missing.
        Size = new Vector2(102 + GridW, RodapeY + 62 + 46f);

        _search = new LineEdit
        {
            PlaceholderText = Lang.T("Buscar no carrinho..."),
            Position = new Vector2(38, BuscaY),
            Size = new Vector2(Size.X - 24f - 26f, 28),
            ClearButtonEnabled = true,
        };
        EstiloV3.Campo(_search, 12);
        // Every keystroke rebuilds the whole grid.
        _search.TextChanged += _ => Rebuild();
        AddChild(_search);

        var scroll = new ScrollContainer
        {
            Position = new Vector2(90, GridY),
            Size = new Vector2(GridW, 230f),
            HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled,
        };
        AddChild(scroll);

        _grid = new GridContainer { Columns = Cols };
        // Zero separation makes the cells tile exactly every CellSize pixels.
        _grid.AddThemeConstantOverride("h_separation", 0);
        _grid.AddThemeConstantOverride("v_separation", 0);
        scroll.AddChild(_grid);

        // The button does nothing unless the shop skill is known; it passes the level returned by
        // NivelDeUso.
        _loja = EstiloV3.BotaoV3(Lang.T("Abrir loja"), () =>
        {
            if (Game.SkillBook.Skills.ContainsKey(SkillShop))
                Game.SkillBook.UseSkill?.Invoke(SkillShop, Game.SkillBook.NivelDeUso(SkillShop));
        }, principal: true);
        // Placed 40 px above the bottom edge, so it depends on Size already being set.
        _loja.Position = new Vector2(12, Size.Y - 40f);
        _loja.Size = new Vector2(Size.X - 24f, 30);
        AddChild(_loja);

        // These subscriptions are paired with the removals in _ExitTree, so a window that has left
        // the tree no longer receives cart or skill events.
        Game.Cart.Changed += Rebuild;
        Game.SkillBook.Changed += AtualizarLoja;
        // The first Rebuild also runs AtualizarLoja, which fixes the button's visibility and the
        // window height.
        Rebuild();
    }

    public override void _ExitTree()
    {
        Game.Cart.Changed -= Rebuild;
        Game.SkillBook.Changed -= AtualizarLoja;
    }

    private void AtualizarLoja()
    {
        if (_loja is null) return;
        bool dono = Game.SkillBook.Skills.ContainsKey(SkillShop);
        _loja.Visible = dono;
        // Height is 374 + 62 + 46 = 482 with the shop skill and 374 + 62 + 6 = 442 without it;
        // Size is assigned only when it differs.
        var tamanho = new Vector2(Size.X, RodapeY + 62 + (dono ? 46 : 6));
        if (Size != tamanho) Size = tamanho;
    }

    public void Toggle()
    {
        if (Visible) { Close(); return; }
        // Opening is refused with a chat message when there is no cart; closing is always allowed.
        if (!Game.Cart.HasCart)
        {
            Hud.Instance?.AddChat("Voce nao tem um carrinho.", new Color(1f, 0.7f, 0.4f), ChatKind.System);
            return;
        }
        // The window opens 520 px left of where it would sit flush with the right edge, at y 120.
        Open(new Vector2(UiTheme.ViewSize(this).X - Size.X - 520, 120));
    }

    private void Rebuild()
    {
        if (_grid is null) return;
        // QueueFree defers deletion, so the old cells stay until the end of the frame.
        foreach (var c in _grid.GetChildren()) c.QueueFree();
        IEnumerable<InvItem> rows = Game.Cart.Items.Values;
        string q = _search?.Text.Trim() ?? "";
        // A non-empty query searches every tab, ignoring _tab. It matches either a folded,
        // lowercased substring of the display name or the exact item id as text.
        if (q.Length > 0)
        {
            string norm = InventoryWindow.Fold(q.ToLowerInvariant());
            rows = rows.Where(i =>
                InventoryWindow.Fold(ItemDb.DisplayName(i.ItemId, i.Identified).ToLowerInvariant()).Contains(norm) ||
                i.ItemId.ToString() == q);
        }
        else
            rows = rows.Where(i => InventoryWindow.Pertence(i, _tab));
        // Cells follow the item Index order, not the order of the dictionary.
        var list = rows.OrderBy(i => i.Index).ToList();
        // Full rows with at least 30 cells: 4 items give 30 cells, and 31 items give (31 + 5) / 6
        // × 6 = 36 cells.
        int cells = System.Math.Max(30, (list.Count + Cols - 1) / Cols * Cols);
        for (int k = 0; k < cells; k++)
            _grid.AddChild(new CartCell(k < list.Count ? list[k] : null)
            {
                CustomMinimumSize = new Vector2(CellSize, CellSize),
            });
        AtualizarLoja();
        // A redraw refreshes the header count and the weight bar.
        QueueRedraw();
    }

    public override void _GuiInput(InputEvent e)
    {
        if (e is InputEventMouseButton mb && mb.Pressed && mb.ButtonIndex == MouseButton.Left)
        {
            // A hit on a tab clears the search, because a non-empty query would override the tab
            // filter, then rebuilds directly.
            for (int i = 0; i < GradeV3.Abas.Length; i++)
                if (GradeV3.Aba(12, GridY, i).HasPoint(mb.Position))
                { _tab = i; _search!.Text = ""; Rebuild(); AcceptEvent(); return; }
        }
        base._GuiInput(e);
    }

    public override void _Draw()
    {
        base._Draw();
        // The search state is passed to the tab drawing so the tabs can show that a search is
        // active.
        bool busca = _search is not null && _search.Text.Trim().Length > 0;
        // The header icon falls back to ItemDb.Icon(12211) when the cart bitmap is not in the
        // cache; the last argument is true once the cart is full.
        GradeV3.Topo(this, new Rect2(12, TopoY, Size.X - 24f, 56),
            ResourceCache.GetTexture(LoginScreen.UiDir + "item\\mc_pushcart.bmp")
            ?? ItemDb.Icon(12211),
            Lang.T("Carrinho do mercador"), Lang.T("Pode virar loja na hora"),
            $"{Game.Cart.Count}/{Game.Cart.MaxCount}",
            Game.Cart.Count >= Game.Cart.MaxCount);

        GradeV3.Lupa(this, new Vector2(24, BuscaY + 13));
        GradeV3.DesenharAbas(this, 12, GridY, _tab, busca);

        DrawStyleBox(EstiloV3.Caixa(EstiloV3.C("f7faff"), EstiloV3.Linha, 1, 3),
            new Rect2(90, GridY, GridW, 230f).Grow(2));

        var rodape = new Rect2(12, RodapeY, Size.X - 24f, 56);
        DrawStyleBox(EstiloV3.Caixa(EstiloV3.C("f5f8fc"), EstiloV3.Linha, 1, 6), rodape);
        DrawString(EstiloV3.F(), new Vector2(22, RodapeY + 21), Lang.T("Peso"),
            HorizontalAlignment.Left, -1, 11, EstiloV3.Apagado);
        // Both weights are shown divided by 10, with thousands grouping.
        string peso = $"{Game.Cart.Weight / 10:N0}/{Game.Cart.MaxWeight / 10:N0}";
        float largPeso = EstiloV3.F().GetStringSize(peso,
            HorizontalAlignment.Left, -1, 11).X;
        // The bar's width shrinks by the measured text width; its ratio is 0 when MaxWeight is 0,
        // which avoids a division by zero.
        GradeV3.Barra(this, new Rect2(64, RodapeY + 11, rodape.Size.X - 52 - largPeso - 20, 12),
            Game.Cart.MaxWeight > 0 ? (float)Game.Cart.Weight / Game.Cart.MaxWeight : 0);
        DrawString(EstiloV3.F(), new Vector2(rodape.End.X - largPeso - 10, RodapeY + 21), peso,
            HorizontalAlignment.Left, -1, 11, EstiloV3.Marinho);
        GradeV3.Dicas(this, new Vector2(22, RodapeY + 44), rodape.Size.X - 20,
            ("Arrastar", "do inventario coloca"), ("Duplo clique", "devolve"));
    }

    // --- aceita drop do inventário (colocar no carrinho) ------------------------
    public override bool _CanDropData(Vector2 atPosition, Variant data)
        => TryGetInv(data, out _) || TryGetStorage(data, out _);

    public override void _DropData(Vector2 atPosition, Variant data) => DropFromInventory(data);

    /// <summary>
    /// Accepts only while storage is open, and only a dictionary whose type is "storageitem" and
    /// whose index exists in Storage.Items.
    /// </summary>
    private static bool TryGetStorage(Variant data, out InvItem item)
    {
        item = null!;
        if (!Game.Storage.IsOpen || data.VariantType != Variant.Type.Dictionary) return false;
        var d = data.AsGodotDictionary();
        return d.TryGetValue("type", out var t) && t.AsString() == "storageitem" &&
               d.TryGetValue("index", out var ix) &&
               Game.Storage.Items.TryGetValue(ix.AsInt32(), out item!);
    }

    /// <summary>
    /// Accepts a dictionary whose type is "item" and whose index exists in Inventory.Items, and
    /// rejects equipped items.
    /// </summary>
    private static bool TryGetInv(Variant data, out InvItem item)
    {
        item = null!;
        if (data.VariantType != Variant.Type.Dictionary) return false;
        var d = data.AsGodotDictionary();
        return d.TryGetValue("type", out var t) && t.AsString() == "item" &&
               d.TryGetValue("index", out var ix) &&
               Game.Inventory.Items.TryGetValue(ix.AsInt32(), out item!) && !item.IsEquipped;
    }

    private void DropFromInventory(Variant data)
    {
        // Storage payloads are checked first, so they are sent to Storage.ParaCarrinho instead of
        // Cart.PutIn.
        if (TryGetStorage(data, out var s))
        {
            // The dialog's upper limit is the full stack amount, and the callback receives the
            // amount chosen.
            AmountDialog.Ask(this, Lang.T("Colocar no carrinho"), ItemDb.DisplayName(s.ItemId, s.Identified), s.Amount, a => Game.Storage.ParaCarrinho?.Invoke(s, a));
            return;
        }
        if (!TryGetInv(data, out var it)) return;
        AmountDialog.Ask(this, Lang.T("Colocar no carrinho"), ItemDb.DisplayName(it.ItemId, it.Identified), it.Amount, a => Game.Cart.PutIn?.Invoke(it, a));
    }

    private sealed partial class CartCell : Control
    {
        /// <summary>
        /// Null for the filler cells that pad the grid to full rows.
        /// </summary>
        private readonly InvItem? _item;
        private bool _hover;
        public CartCell() { }

        public CartCell(InvItem? item)
        {
            _item = item;
            MouseFilter = MouseFilterEnum.Pass;
            // A non-empty tooltip text is needed for _MakeCustomTooltip to run; filler cells get
            // none.
            TooltipText = item is null ? "" : " ";
        }

        /// <summary>
        /// Walks up the ancestors because the cell sits inside a GridContainer within a
        /// ScrollContainer, not directly under the window.
        /// </summary>
        private CartWindow? Janela
        {
            get
            {
                Node? n = GetParent();
                while (n is not null && n is not CartWindow) n = n.GetParent();
                return n as CartWindow;
            }
        }

        public override void _Notification(int what)
        {
            if (what == NotificationMouseEnter) { _hover = true; QueueRedraw(); }
            else if (what == NotificationMouseExit) { _hover = false; QueueRedraw(); }
        }

        public override void _GuiInput(InputEvent e)
        {
            // Filler cells and button releases are ignored.
            if (_item is null || e is not InputEventMouseButton { Pressed: true } b) return;
            // The modifier combinations are tested before the plain right click; otherwise
            // Alt+right would open the info panel.
            if (b.ButtonIndex == MouseButton.Left && b.ShiftPressed)
            {
                Hud.Instance?.LinkarItem(_item);
                AcceptEvent(); return;
            }
            if (b.ButtonIndex == MouseButton.Right && b.AltPressed)
            {
                // Moves the whole stack to storage when storage is open, otherwise back to the
                // inventory.
                if (Game.Storage.IsOpen) Game.Cart.ParaArmazem?.Invoke(_item, _item.Amount);
                else Game.Cart.TakeOut?.Invoke(_item, _item.Amount);
                AcceptEvent(); return;
            }
            if (b.ButtonIndex == MouseButton.Right)
            {
                InventoryWindow.ShowInfo?.Invoke(_item.ItemId, _item);
                AcceptEvent(); return;
            }
            // A double click takes out the full amount.
            if (b.ButtonIndex == MouseButton.Left && b.DoubleClick)
            {
                Game.Cart.TakeOut?.Invoke(_item, _item.Amount);
                AcceptEvent();
            }
        }

        public override Variant _GetDragData(Vector2 atPosition)
        {
            // Returning default from an empty cell starts no drag.
            if (_item is null) return default;
            var tex = ItemDb.Icon(_item.ItemId, _item.Identified);
            if (tex is not null)
            {
                var prev = new TextureRect { Texture = tex, Size = new Vector2(32, 32), ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize };
                SetDragPreview(prev);
            }
            // The payload uses type "cartitem", so this window's own drop checks, which want
            // "item" or "storageitem", reject it.
            return new Godot.Collections.Dictionary
            {
                ["type"] = "cartitem", ["id"] = _item.ItemId, ["index"] = _item.Index
            };
        }

        /// <summary>
        /// Forwarding makes a drop on a cell behave the same as a drop on the window.
        /// </summary>
        public override bool _CanDropData(Vector2 atPosition, Variant data)
            => Janela?._CanDropData(atPosition, data) ?? false;
        public override void _DropData(Vector2 atPosition, Variant data) => Janela?.DropFromInventory(data);

        public override Control? _MakeCustomTooltip(string forText)
            => _item is null ? null : InventoryWindow.MakeItemTooltip(_item.ItemId, _item);

        public override void _Draw() => GradeV3.Celula(this, _item, _hover);
    }
}
