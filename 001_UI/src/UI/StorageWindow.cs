/*
 * Shows the account's shared storage as a scrollable 8-column grid that is rebuilt lazily:
 * storage, item-data and search changes only set a dirty flag, and _Process rebuilds at most once
 * per frame while the window is visible. Visiveis filters Storage.Items by the search text across
 * all tabs, or by the current tab when there is no search, and then sorts by the chosen order.
 * Both Rebuild and the result count in _Draw use it. Tabs and sort buttons are painted rectangles,
 * hit-tested in _GuiInput with the same geometry. Drops from inventory or cart ask for a quantity
 * before storing, and the nested cell handles take-out, linking, info and dragging.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using EvneVik.Core;
using EvneVik.Data;
using EvneVik.Game;

namespace EvneVik.UI;

/// <summary>O armazém da conta, compartilhado entre os personagens. Grade de 8 colunas com
///  abas, busca e ordenação. Retirar/guardar reutilizam a janela de quantidade.</summary>
public partial class StorageWindow : ThemedWindow
{
    /// <summary>8 colunas por linha.</summary>
    private const int Cols = 8;

    /// <summary>Linhas visíveis; o resto fica na rolagem.</summary>
    private const int LinhasVisiveis = 6;
    /// <summary>
    /// Side of one square cell in pixels; the grid, scroll area and frame sizes all derive from it.
    /// </summary>
    private const float Celula = 46f;
    /// <summary>Cabeçalho com imagem, abas e busca — mesmo layout da mochila.</summary>
    private float TopoY => 34f;
    /// <summary>
    /// Search row sits below the 56px header: 34 + 56 + 8 = 98.
    /// </summary>
    private float BuscaY => TopoY + 56f + 8f;
    /// <summary>
    /// Grid starts below the 28px search field: 98 + 28 + 8 = 134.
    /// </summary>
    private float GridY => BuscaY + 28f + 8f;
    private const float GridX = 12f;
    /// <summary>
    /// Eight cells plus 12px: 8 × 46 + 12 = 380.
    /// </summary>
    private float GridW => Cols * Celula + 12f;
    /// <summary>Abaixo da grade fica a ordenação: 4 botões largos pedem mais janela.</summary>
    private float RodapeY => GridY + LinhasVisiveis * Celula + 10f;
    /// <summary>
    /// Footer height; with RodapeY = 134 + 6 × 46 + 10 = 420 it sets the window height in _Ready.
    /// </summary>
    private const float Rodape = 78f;

    private GridContainer _grid = null!;
    private ScrollContainer _scroll = null!;
    private LineEdit _search = null!;
    private int _tab;
    private int _ordem;   // 0 Chegada 1 Nome 2 Tipo 3 Quantidade — mesma enumeração da mochila
    /// <summary>
    /// Starts true so the first visible frame builds the grid.
    /// </summary>
    private bool _dirty = true;

    public override void _Ready()
    {
        base._Ready();
        V3 = true; Title = "Armazem";
        // Width 102 + 380 = 482 and height 420 + 108 + 46 = 574. It is set before the children
        // because their sizes and positions read Size.
        Size = new Vector2(102f + GridW, RodapeY + (Rodape + 30f) + 46f);

        _search = new LineEdit
        {
            PlaceholderText = Lang.T("Buscar no armazem..."),
            Position = new Vector2(38f, BuscaY),
            Size = new Vector2(Size.X - 24f - 26f, 28f),
            ClearButtonEnabled = true
        };
        EstiloV3.Campo(_search, 12);
        // Only flags the change, so typing several characters in one frame costs a single rebuild.
        _search.TextChanged += _ => _dirty = true;
        AddChild(_search);

        // The scroll area starts at x 90, leaving the strip from GridX for the tabs that are drawn
        // and clicked at GridX.
        _scroll = new ScrollContainer
        {
            Position = new Vector2(90f, GridY),
            Size = new Vector2(GridW, LinhasVisiveis * Celula),
            HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled
        };
        AddChild(_scroll);

        _grid = new GridContainer { Columns = Cols };
        // Zero separation makes the cells tile exactly 46px apart, matching GridW and the drawn
        // frame.
        _grid.AddThemeConstantOverride("h_separation", 0);
        _grid.AddThemeConstantOverride("v_separation", 0);
        _scroll.AddChild(_grid);

        var fechar = EstiloV3.BotaoV3(Lang.T("Fechar armazem"), Close);
        fechar.Position = new Vector2(12f, Size.Y - 40);
        fechar.Size = new Vector2(Size.X - 24f, 30);
        AddChild(fechar);

        // These are static events, so the same handlers are removed in _ExitTree to stop them
        // outliving the window.
        Storage.Changed += MarkDirty;
        ItemDb.Loaded += MarkDirty;
        Storage.Opened += OnOpened;
        Storage.ClosedByServer += OnServerClosed;
    }

    public override void _ExitTree()
    {
        Storage.Changed -= MarkDirty;
        ItemDb.Loaded -= MarkDirty;
        Storage.Opened -= OnOpened;
        Storage.ClosedByServer -= OnServerClosed;
    }

    private void MarkDirty()
    {
        _dirty = true;
        // A redraw is also needed because the header counter and space bar read Storage.Count in
        // _Draw.
        QueueRedraw();
    }

    private void OnOpened()
    {
        // Each opening resets the search and tab, but the sort order is kept.
        _search.Text = "";
        _tab = 0;
        _dirty = true;
        // Canto esquerdo do centro: carrinho e armazém se ladeiam.
        var tela = UiTheme.ViewSize(this);
        // Puts the right edge 10px left of screen centre, never closer than 8px to the left edge.
        // On a 1280px screen x = 640 − 482 − 10 = 148.
        Open(new Vector2(Mathf.Max(8f, tela.X / 2 - Size.X - 10f), 90f));
        Hud.Instance?.ShowInventory();
    }

    /// <summary>O servidor fechou o armazém; o cliente não envia resposta.</summary>
    private void OnServerClosed()
    {
        // Calls base.Close directly so the override below does not send a close back to the
        // server.
        if (Visible) base.Close();
    }

    public override void Close()
    {
        // Guard against a second close, which would otherwise notify the server twice.
        if (!Visible) return;
        base.Close();
        // Tem que avisar o servidor.
        if (Storage.IsOpen) Storage.Close?.Invoke();
    }

    public override void _Process(double delta)
    {
        // While the window is hidden the flag stays set, so the rebuild happens on the next
        // visible frame.
        if (!_dirty || !Visible) return;
        _dirty = false; Rebuild();
    }

    /// <summary>
    /// Uses the same trim as Visiveis, so tab highlighting and the result line agree with the
    /// filtering.
    /// </summary>
    private bool Buscando => _search is not null && _search.Text.Trim().Length > 0;

    /// <summary>Itens que passam na busca ou, sem busca, na aba corrente, já ordenados.</summary>
    private IEnumerable<InvItem> Visiveis()
    {
        string filtro = _search.Text.Trim();
        IEnumerable<InvItem> itens = Storage.Items.Values;
        if (filtro.Length > 0)
        {
            // Query and names are both lowercased and folded, so matching ignores case.
            string q = InventoryWindow.Fold(filtro.ToLowerInvariant());
            // The raw trimmed text is also compared with the item id, so typing an id finds the
            // item even when its name does not contain those digits.
            itens = itens.Where(i => InventoryWindow.Fold(ItemDb.DisplayName(i.ItemId, i.Identified).ToLowerInvariant()).Contains(q) || i.ItemId.ToString() == filtro);
        }
        else
            // Sem busca cada aba é uma aba; na busca o item aparece em qualquer aba.
            itens = itens.Where(i => InventoryWindow.Pertence(i, _tab));

        // Ordenação local, como na mochila.
        return _ordem switch
        {
            0 => itens.OrderBy(i => i.Index),
            1 => itens.OrderBy(i => ItemDb.DisplayName(i.ItemId, i.Identified), StringComparer.CurrentCultureIgnoreCase),
            2 => itens.OrderBy(i => (int)i.Tab).ThenBy(i => i.ItemId),
            3 => itens.OrderByDescending(i => i.Amount).ThenBy(i => i.Index),
            _ => itens.OrderBy(i => i.Index)
        };
    }

    /// <summary>Reconstrói a grade, como a mochila: só os itens visíveis entram, o resto são
    ///  células vazias.</summary>
    private void Rebuild()
    {
        foreach (Node child in _grid.GetChildren())
            child.QueueFree();

        var itens = Visiveis().ToList();
        // At least 48 cells (six rows), otherwise rounded up to whole rows. For example, 50 items
        // give (50 + 7) / 8 = 7 rows, or 56 cells.
        int total = Math.Max(48, (itens.Count + Cols - 1) / Cols * Cols);
        for (int i = 0; i < total; i++)
        {
            var cel = new ArmCell(i < itens.Count ? itens[i] : null)
            {
                CustomMinimumSize = new Vector2(Celula, Celula)
            };
            _grid.AddChild(cel);
        }
        QueueRedraw();
    }

    private static readonly string[] Ordens =
        { "Chegada", "Nome", "Tipo", "Quantidade" };

    private Rect2 OrdemRect(int i)
    {
        float x = 82;
        // Buttons run left to right from x 82 with 5px gaps, each as wide as its translated label.
        // Drawing and clicking both use this rectangle, so they stay aligned.
        for (int k = 0; k < i; k++) x += LarguraOrdem(k) + 5f;
        return new Rect2(x, RodapeY + 34f, LarguraOrdem(i), 20f);
    }

    /// <summary>Mesma medida da mochila: largura do texto mais margem.</summary>
    private static float LarguraOrdem(int i) =>
        EstiloV3.F(800).GetStringSize(Lang.T(Ordens[i]),
            HorizontalAlignment.Left, -1, 10).X + 18f;

    public override void _GuiInput(InputEvent e)
    {
        if (e is InputEventMouseButton { Pressed: true, ButtonIndex: MouseButton.Left } mb)
        {
            for (int a = 0; a < GradeV3.Abas.Length; a++)
                if (GradeV3.Aba(GridX, GridY, a).HasPoint(mb.Position))
                { _tab = a; _search.Text = ""; _dirty = true; AcceptEvent(); return; }

            for (int i = 0; i < Ordens.Length; i++)
                if (OrdemRect(i).HasPoint(mb.Position))
                { _ordem = i; _dirty = true; AcceptEvent(); return; }
        }
        // Clicks outside the tabs and sort buttons fall through to the base window.
        base._GuiInput(e);
    }

    public override void _Draw()
    {
        base._Draw();
        // Flags the counter once usage reaches 95%, e.g. 570 of 600. A MaxCount of 0 never flags.
        bool quase = Storage.MaxCount > 0 && Storage.Count >= Storage.MaxCount * 0.95f;
        GradeV3.Topo(this, new Rect2(12, TopoY, Size.X - 24f, 56f), ItemDb.Icon(12211, true), Lang.T("Armazem da conta"), Lang.T("Compartilhado entre os seus personagens"), $"{Storage.Count}/{Storage.MaxCount}", quase);
        GradeV3.Lupa(this, new Vector2(24, BuscaY + 13));
        GradeV3.DesenharAbas(this, GridX, GridY, _tab, Buscando);

        // Com busca a aba é ignorada: avisa quantos resultados há em todas as abas.
        if (Buscando)
            DrawString(EstiloV3.F(800), new Vector2(GridX + 78, GridY - 2),
                Lang.F("{0} resultado(s) em todas as abas", Visiveis().Count()),
                HorizontalAlignment.Left, -1, 10, EstiloV3.Azul);

        // Moldura da grade.
        DrawStyleBox(EstiloV3.Caixa(EstiloV3.C("f7faff"), EstiloV3.Linha, 1, 3),
            new Rect2(90f, GridY, GridW, LinhasVisiveis * Celula).Grow(2));

        // Rodapé: espaço do armazém e ordenação.
        var rp = new Rect2(12, RodapeY, Size.X - 24, Rodape + 24);
        DrawStyleBox(EstiloV3.Caixa(EstiloV3.C("f5f8fc"), EstiloV3.Linha, 1, 6), rp);
        DrawString(EstiloV3.F(900), new Vector2(22, RodapeY + 21), Lang.T("Espaco"),
            HorizontalAlignment.Left, -1, 11, EstiloV3.Apagado);
        string num = Lang.F("{0} de {1}", Storage.Count, Storage.MaxCount);
        // The counter text is measured so the bar ends before the right-aligned number. The fill
        // fraction is guarded against MaxCount 0.
        float nw = EstiloV3.F(900).GetStringSize(num, HorizontalAlignment.Left, -1, 11).X;
        GradeV3.Barra(this, new Rect2(82, RodapeY + 11, rp.Size.X - 70 - nw - 20, 12),
            Storage.MaxCount > 0 ? (float)Storage.Count / Storage.MaxCount : 0f);
        DrawString(EstiloV3.F(900), new Vector2(rp.End.X - nw - 10, RodapeY + 21), num,
            HorizontalAlignment.Left, -1, 11, EstiloV3.Marinho);
        DrawString(EstiloV3.F(900), new Vector2(22, RodapeY + 48), Lang.T("Ordenar"),
            HorizontalAlignment.Left, -1, 11, EstiloV3.Apagado);
        for (int i = 0; i < Ordens.Length; i++)
        {
            var r = OrdemRect(i);
            bool ativo = i == _ordem;
            // The active order gets a blue border and text; the others are neutral.
            DrawStyleBox(EstiloV3.Caixa(ativo ? EstiloV3.C("e8f0fc") : EstiloV3.Papel, ativo ? EstiloV3.Azul : EstiloV3.C("c6d6ee"), 1, 10), r);
            DrawString(EstiloV3.F(800), new Vector2(r.Position.X, r.End.Y - 5.5f),
                Lang.T(Ordens[i]), HorizontalAlignment.Center, r.Size.X, 10,
                ativo ? EstiloV3.Azul : EstiloV3.C("4a5a7c"));
        }

        GradeV3.Dicas(this, new Vector2(22, RodapeY + 76), rp.Size.X - 20, ("Arrastar", "do inventario/carrinho guarda"), ("Duplo clique", "retira"), ("Alt + botao dir.", "manda para a mochila"));
    }

    /// <summary>
    /// Only unequipped inventory items or cart items are accepted. The "storageitem" payload from
    /// this window's own cells matches neither, so it is refused.
    /// </summary>
    public override bool _CanDropData(Vector2 atPosition, Variant data)
        => TryInvItem(data, out _) || TryCartItem(data, out _);

    public override void _DropData(Vector2 atPosition, Variant data)
        => DropFromInventory(data);

    private static bool TryCartItem(Variant data, out InvItem item)
    {
        item = null!;
        if (data.VariantType != Variant.Type.Dictionary) return false;
        var d = data.AsGodotDictionary();
        if (!d.TryGetValue("type", out var t) || t.AsString() != "cartitem") return false;
        if (!d.TryGetValue("index", out var idx)) return false;
        // The dictionary index is looked up in the current cart, so an index that is no longer
        // present fails the drop.
        return Cart.Items.TryGetValue(idx.AsInt32(), out item!);
    }

    internal static bool TryInvItem(Variant data, out InvItem item)
    {
        item = null!;
        if (data.VariantType != Variant.Type.Dictionary) return false;
        var d = data.AsGodotDictionary();
        if (!d.TryGetValue("type", out var t) || t.AsString() != "item") return false;
        if (!d.TryGetValue("index", out var idx)) return false;
        // Equipped items are refused even though they are in the inventory.
        return Inventory.Items.TryGetValue(idx.AsInt32(), out item!) && !item.IsEquipped;
    }

    private void DropFromInventory(Variant data)
    {
        // The cart is checked first and routes through Cart.ParaArmazem; inventory items go
        // through Storage.PutIn. Both dialogs cap the quantity at the stack amount.
        if (TryCartItem(data, out var cartItem))
        {
            AmountDialog.Ask(this, Lang.T("Guardar no armazem"), ItemDb.DisplayName(cartItem.ItemId, cartItem.Identified), cartItem.Amount, q => Cart.ParaArmazem?.Invoke(cartItem, q));
        }
        else
        {
            if (!TryInvItem(data, out var invItem)) return;
            AmountDialog.Ask(this, Lang.T("Guardar no armazem"), ItemDb.DisplayName(invItem.ItemId, invItem.Identified), invItem.Amount, q => Storage.PutIn?.Invoke(invItem, q));
        }
    }

    /// <summary>Uma célula do armazém: clique, arrasto e dica do item.</summary>
    private sealed partial class ArmCell : Control
    {
        private readonly InvItem? _item;
        private bool _hover;

        /// <summary>
        /// Leaves _item null, so the cell draws and behaves as empty.
        /// </summary>
        public ArmCell()
        {
        }

        public ArmCell(InvItem? item)
        {
            _item = item;
            // Pass lets events the cell does not accept continue up to the scroll container and
            // window.
            MouseFilter = MouseFilterEnum.Pass;
            // A dica de verdade vem de _MakeCustomTooltip; o texto só a habilita.
            TooltipText = item != null ? " " : "";
        }

        /// <summary>
        /// Walks up past the grid and scroll container to reach the owning window. It returns null
        /// if the cell is detached.
        /// </summary>
        private StorageWindow? Window
        {
            get
            {
                Node p = GetParent();
                while (p != null && p is not StorageWindow) p = p.GetParent();
                return p as StorageWindow;
            }
        }

        public override void _Notification(int what)
        {
            if (what == NotificationMouseEnter) { _hover = true; QueueRedraw(); return; }
            if (what == NotificationMouseExit) { _hover = false; QueueRedraw(); }
        }

        public override void _GuiInput(InputEvent e)
        {
            // Empty cells and anything other than a button press are ignored.
            if (_item is null || e is not InputEventMouseButton { Pressed: true } mb) return;
            if (mb.ButtonIndex == MouseButton.Left && mb.ShiftPressed)
            {
                Hud.Instance?.LinkarItem(_item); AcceptEvent(); return;
            }
            // Alt+right is tested before plain right, otherwise the info handler would catch it.
            // It takes out the whole stack, as a double left click does.
            if (mb.ButtonIndex == MouseButton.Right && mb.AltPressed)
            {
                Storage.TakeOut?.Invoke(_item, _item.Amount); AcceptEvent(); return;
            }
            if (mb.ButtonIndex == MouseButton.Right)
            {
                InventoryWindow.ShowInfo?.Invoke(_item.ItemId, _item); AcceptEvent(); return;
            }
            if (mb.ButtonIndex == MouseButton.Left && mb.DoubleClick)
            {
                Storage.TakeOut?.Invoke(_item, _item.Amount); AcceptEvent();
            }
        }

        public override Variant _GetDragData(Vector2 atPosition)
        {
            if (_item == null) return default;
            var prev = ItemDb.Icon(_item.ItemId, _item.Identified);
            if (prev != null) SetDragPreview(new TextureRect { Texture = prev, Size = new Vector2(32, 32), ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize });
            // The payload has the same shape as inventory drags but a different type, which the
            // storage drop checks reject.
            return new Godot.Collections.Dictionary { ["type"] = "storageitem", ["id"] = _item.ItemId, ["index"] = _item.Index };
        }

        public override bool _CanDropData(Vector2 atPosition, Variant data)
            => StorageWindow.TryInvItem(data, out _) || StorageWindow.TryCartItem(data, out _);

        /// <summary>
        /// Drops on a cell go to the window, so they behave the same as drops on empty window
        /// space.
        /// </summary>
        public override void _DropData(Vector2 atPosition, Variant data) => Window?.DropFromInventory(data);

        public override Control? _MakeCustomTooltip(string forText)
            => _item != null ? InventoryWindow.MakeItemTooltip(_item.ItemId, _item) : null;

        public override void _Draw()
        {
            GradeV3.Celula(this, _item, _hover);
        }
    }
}
