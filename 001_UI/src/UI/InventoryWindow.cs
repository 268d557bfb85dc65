/*
 * Shows the unequipped backpack items in a seven-column scrolling grid. Tabs, search field, sort
 * chips, weight bar and optional expand button sit around it, and all but the grid are painted in
 * _Draw and hit-tested in _GuiInput from shared rect helpers. Inventory and ItemDb changes only
 * mark the window dirty, and _Process rebuilds the grid once while visible, so many changes in one
 * frame cost a single rebuild. Each InvCell handles its own clicks, drags and tooltip, and storage
 * or cart items dropped here open an amount dialog. The static helpers after the marker are shared
 * with the other item windows.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Godot;
using EvneVik.Core;
using EvneVik.Data;
using EvneVik.Game;

namespace EvneVik.UI;

/// <summary>A mochila: grade com abas, busca e ordenação, como o armazém e o carrinho.
///  Duplo clique usa ou equipa; arrastar leva o item para outras janelas.</summary>
public partial class InventoryWindow : ThemedWindow
{
    /// <summary>
    /// Six rows of 46 px give a 276 px tall viewport, and seven columns plus 12 px make GridW =
    /// 334.
    /// </summary>
    private const int Cols = 7, LinhasVisiveis = 6;
    private const float Celula = 46f, GridX = 12f, Rodape = 78f;
    /// <summary>Espaços da mochila sem expansão.</summary>
    public const int TamanhoBase = 100;
    /// <summary>
    /// The vertical layout chains from here: TopoY 34, BuscaY 98, GridY 134, RodapeY 134 + 276 + 10
    /// = 420.
    /// </summary>
    private float TopoY => 34f;
    private float BuscaY => TopoY + 64f;
    private float GridY => BuscaY + 36f;
    private float GridW => Cols * Celula + 12f;
    private float RodapeY => GridY + LinhasVisiveis * Celula + 10f;

    /// <summary>Zeny, peso e peso máximo do personagem.</summary>
    public Func<(long Zeny, int Peso, int PesoMax)> Stats;
    /// <summary>Abre a janela de informação do item (id, item da mochila ou null).</summary>
    public static Action<int, InvItem> ShowInfo;
    /// <summary>Informação de um item de outro jogador.</summary>
    public static Action<int, InvItem> ShowInfoAlheio;
    /// <summary>Espaços a mais comprados com ticket de expansão.</summary>
    public static int Expansao;
    /// <summary>Pede ao servidor para expandir a mochila.</summary>
    public static Action PedirExpansao;

    private static readonly string[] Ordens = { "Chegada", "Nome", "Tipo", "Quantidade" };
    private GridContainer _grid;
    private LineEdit _search;
    private int _tab, _ordem;
    private bool _dirty = true;

    public override void _Ready()
    {
        base._Ready();
        V3 = true; Title = "Inventario"; Hint = "Alt+E";
        // The window size follows the layout: 102 + 334 = 436 wide and 420 + 78 + 16 = 514 tall.
        Size = new Vector2(102f + GridW, RodapeY + Rodape + 16f);
        _search = new LineEdit
        {
            PlaceholderText = Lang.T("Buscar na mochila..."),
            Position = new Vector2(38f, BuscaY), Size = new Vector2(Size.X - 50f, 28f), ClearButtonEnabled = true
        };
        EstiloV3.Campo(_search, 12);
        // The discard parameter drops the text; the filter is read again in Visiveis on the next
        // rebuild.
        _search.TextChanged += _ => MarkDirty();
        AddChild(_search);
        var scroll = new ScrollContainer
        {
            Position = new Vector2(90f, GridY), Size = new Vector2(GridW, LinhasVisiveis * Celula),
            HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled
        };
        AddChild(scroll);
        _grid = new GridContainer { Columns = Cols };
        _grid.AddThemeConstantOverride("h_separation", 0);
        _grid.AddThemeConstantOverride("v_separation", 0);
        scroll.AddChild(_grid);
        Inventory.Changed += MarkDirty;
        ItemDb.Loaded += MarkDirty;
    }

    public override void _ExitTree()
    {
        Inventory.Changed -= MarkDirty;
        ItemDb.Loaded -= MarkDirty;
    }

    private void MarkDirty() { _dirty = true; QueueRedraw(); }

    public void Toggle()
    {
        if (Visible) { Close(); return; }
        _dirty = true;
        var tela = UiTheme.ViewSize(this);
        // Opens just right of the screen centre but never past the right edge: in a 1280 view,
        // min(1280 - 436 - 8, 650) = 650.
        Open(new Vector2(Mathf.Min(tela.X - Size.X - 8f, tela.X / 2f + 10f), 90f));
    }

    /// <summary>Põe um texto na busca (abre a aba de todos os itens).</summary>
    public void SetSearch(string texto) { _search.Text = texto ?? ""; MarkDirty(); }

    public override void _Process(double delta)
    {
        // A hidden window stays dirty and rebuilds when shown, and Toggle sets the flag too.
        if (!_dirty || !Visible) return;
        _dirty = false; Rebuild();
    }

    private bool Buscando => _search != null && _search.Text.Trim().Length > 0;

    private IEnumerable<InvItem> Visiveis()
    {
        // A non-empty search ignores the tab and matches a case- and accent-folded name substring
        // or an exact numeric item id, so "Poção" and "pocao" find the same items.
        string filtro = _search.Text.Trim();
        var itens = Inventory.Items.Values.Where(i => !i.IsEquipped);
        if (filtro.Length > 0)
        {
            string q = Fold(filtro.ToLowerInvariant());
            itens = itens.Where(i => Fold(ItemDb.DisplayName(i.ItemId, i.Identified).ToLowerInvariant()).Contains(q) || i.ItemId.ToString() == filtro);
        }
        else itens = itens.Where(i => Pertence(i, _tab));
        // Sort 0 is arrival order (Index), 1 is name by current culture ignoring case, 2 is tab
        // then id, and 3 is amount descending with Index breaking ties.
        return _ordem switch
        {
            1 => itens.OrderBy(i => ItemDb.DisplayName(i.ItemId, i.Identified), StringComparer.CurrentCultureIgnoreCase),
            2 => itens.OrderBy(i => (int)i.Tab).ThenBy(i => i.ItemId),
            3 => itens.OrderByDescending(i => i.Amount).ThenBy(i => i.Index),
            _ => itens.OrderBy(i => i.Index),
        };
    }

    private void Rebuild()
    {
        foreach (Node c in _grid.GetChildren()) c.QueueFree();
        var itens = Visiveis().ToList();
        // Fills at least the 42 visible cells, otherwise rounds up to whole rows: 10 items give 42
        // cells and 45 items give (45 + 6) / 7 = 7 rows, which is 49 cells.
        int total = Math.Max(Cols * LinhasVisiveis, (itens.Count + Cols - 1) / Cols * Cols);
        for (int i = 0; i < total; i++)
            _grid.AddChild(new InvCell(i < itens.Count ? itens[i] : null) { CustomMinimumSize = new Vector2(Celula, Celula) });
        QueueRedraw();
    }

    /// <summary>
    /// Chips run left to right from x 82, each sized to its translated label plus 18 px with 5 px
    /// gaps; drawing and clicking both call this so they stay aligned.
    /// </summary>
    private Rect2 OrdemRect(int i)
    {
        float x = 82;
        for (int k = 0; k < i; k++) x += LarguraOrdem(k) + 5f;
        return new Rect2(x, RodapeY + 34f, LarguraOrdem(i), 20f);
    }

    private static float LarguraOrdem(int i) => EstiloV3.F(800).GetStringSize(Lang.T(Ordens[i]), HorizontalAlignment.Left, -1, 10).X + 18f;

    private Rect2 ExpandirRect => new(Size.X - 102f, RodapeY + 34f, 78f, 20f);

    public override void _GuiInput(InputEvent e)
    {
        if (e is InputEventMouseButton { Pressed: true, ButtonIndex: MouseButton.Left } mb)
        {
            // Choosing a tab clears the search, because an active search would override the tab
            // filter.
            for (int a = 0; a < GradeV3.Abas.Length; a++)
                if (GradeV3.Aba(GridX, GridY, a).HasPoint(mb.Position))
                { _tab = a; _search.Text = ""; MarkDirty(); AcceptEvent(); return; }
            for (int i = 0; i < Ordens.Length; i++)
                if (OrdemRect(i).HasPoint(mb.Position))
                { _ordem = i; MarkDirty(); AcceptEvent(); return; }
            // Expand is only hit-tested when the delegate is set, matching the draw code.
            if (PedirExpansao != null && ExpandirRect.HasPoint(mb.Position))
            { PedirExpansao(); AcceptEvent(); return; }
        }
        base._GuiInput(e);
    }

    public override void _Draw()
    {
        base._Draw();
        // Without a Stats provider it shows zero zeny and weight, and the 1 as max keeps the ratio
        // finite.
        var (zeny, peso, pesoMax) = Stats?.Invoke() ?? (0, 0, 1);
        // Equipped items don't count against the slots, and the counter is flagged as full once
        // used reaches base plus expansion.
        int usados = Inventory.Items.Values.Count(i => !i.IsEquipped), max = TamanhoBase + Expansao;
        GradeV3.Topo(this, new Rect2(12, TopoY, Size.X - 24f, 56f), null, Lang.T("Mochila"),
            Lang.F("{0} zeny", zeny.ToString("N0")), $"{usados}/{max}", usados >= max);
        GradeV3.Lupa(this, new Vector2(24, BuscaY + 13));
        GradeV3.DesenharAbas(this, GridX, GridY, _tab, Buscando);
        DrawStyleBox(EstiloV3.Caixa(EstiloV3.C("f7faff"), EstiloV3.Linha, 1, 3), new Rect2(90f, GridY, GridW, LinhasVisiveis * Celula).Grow(2));

        var rp = new Rect2(12, RodapeY, Size.X - 24, Rodape);
        DrawStyleBox(EstiloV3.Caixa(EstiloV3.C("f5f8fc"), EstiloV3.Linha, 1, 6), rp);
        DrawString(EstiloV3.F(900), new Vector2(22, RodapeY + 21), Lang.T("Peso"), HorizontalAlignment.Left, -1, 11, EstiloV3.Apagado);
        // Both weights are integer-divided by 10 for display, so 12345 shows as 1,234.
        string num = $"{peso / 10:N0}/{Math.Max(1, pesoMax) / 10:N0}";
        float nw = EstiloV3.F(900).GetStringSize(num, HorizontalAlignment.Left, -1, 11).X;
        // The bar shrinks by the measured width of the number so the text fits to its right.
        GradeV3.Barra(this, new Rect2(82, RodapeY + 11, rp.Size.X - 70 - nw - 20, 12), (float)peso / Math.Max(1, pesoMax));
        DrawString(EstiloV3.F(900), new Vector2(rp.End.X - nw - 10, RodapeY + 21), num, HorizontalAlignment.Left, -1, 11, EstiloV3.Marinho);
        for (int i = 0; i < Ordens.Length; i++)
        {
            var r = OrdemRect(i);
            bool ativo = i == _ordem;
            DrawStyleBox(EstiloV3.Caixa(ativo ? EstiloV3.C("e8f0fc") : EstiloV3.Papel, ativo ? EstiloV3.Azul : EstiloV3.C("c6d6ee"), 1, 10), r);
            DrawString(EstiloV3.F(800), new Vector2(r.Position.X, r.End.Y - 5.5f), Lang.T(Ordens[i]), HorizontalAlignment.Center, r.Size.X, 10, ativo ? EstiloV3.Azul : EstiloV3.C("4a5a7c"));
        }
        if (PedirExpansao != null)
        {
            var r = ExpandirRect;
            DrawStyleBox(EstiloV3.Caixa(EstiloV3.Papel, EstiloV3.Azul, 1, 10), r);
            DrawString(EstiloV3.F(800), new Vector2(r.Position.X, r.End.Y - 5.5f), Lang.T("Expandir"), HorizontalAlignment.Center, r.Size.X, 10, EstiloV3.Azul);
        }
        GradeV3.Dicas(this, new Vector2(22, RodapeY + 70), rp.Size.X - 20, ("Duplo clique", "usa ou equipa"), ("Botao dir.", "informacoes"), ("Shift + clique", "cita no chat"));
    }

    /// <summary>
    /// Only storage and cart drags are accepted; the window's own "item" drags are rejected, so
    /// dropping a cell back here does nothing.
    /// </summary>
    public override bool _CanDropData(Vector2 atPosition, Variant data) => De(data, "storageitem") != null || De(data, "cartitem") != null;

    public override void _DropData(Vector2 atPosition, Variant data) => Receber(this, data);

    /// <summary>O item de um arrasto do armazém ("storageitem") ou do carrinho ("cartitem").</summary>
    private static InvItem De(Variant data, string tipo)
    {
        // Needs a Dictionary whose "type" equals the expected tag and which has an "index".
        if (data.VariantType != Variant.Type.Dictionary) return null;
        var d = data.AsGodotDictionary();
        if (!d.TryGetValue("type", out var t) || t.AsString() != tipo || !d.TryGetValue("index", out var ix)) return null;
        // Looks the index up in the current cart or storage contents, giving null if the item is
        // no longer there.
        var origem = tipo == "cartitem" ? Cart.Items : Storage.Items;
        return origem.TryGetValue(ix.AsInt32(), out var it) ? it : null;
    }

    private static void Receber(Node perto, Variant data)
    {
        // Both sources pass the full stack amount to the dialog and hand the chosen quantity to
        // the matching TakeOut delegate.
        if (De(data, "storageitem") is { } s)
            AmountDialog.Ask(perto, Lang.T("Retirar do armazem"), ItemDb.DisplayName(s.ItemId, s.Identified), s.Amount, q => Storage.TakeOut?.Invoke(s, q));
        else if (De(data, "cartitem") is { } c)
            AmountDialog.Ask(perto, Lang.T("Retirar do carrinho"), ItemDb.DisplayName(c.ItemId, c.Identified), c.Amount, q => Cart.TakeOut?.Invoke(c, q));
    }

    // ---- regras compartilhadas com as outras janelas de itens ----

    /// <summary>Texto sem acentos, para a busca.</summary>
    public static string Fold(string s) => new((s ?? "").Normalize(NormalizationForm.FormD)
        .Where(c => System.Globalization.CharUnicodeInfo.GetUnicodeCategory(c) != System.Globalization.UnicodeCategory.NonSpacingMark).ToArray());

    /// <summary>O item cabe na aba (0 Todos, 1 Equip, 2 Consumo, 3 Materiais)?</summary>
    public static bool Pertence(InvItem i, int aba) => aba switch
    {
        1 => i.Tab == ItemTab.Equip,
        2 => i.Tab == ItemTab.Items,
        3 => i.Tab == ItemTab.Etc,
        _ => true,
    };

    /// <summary>As cartas encaixadas; equipamento forjado, nomeado ou visual não tem cartas.</summary>
    public static int[] Encaixados(InvItem it) => it.Cards[0] is 254 or 255 or -256 ? new int[4] : it.Cards;

    /// <summary>"+7 Nome [B]": refino antes e grau depois do nome.</summary>
    public static string ComGrauERefino(string nome, InvItem it)
        => (it.Refine > 0 ? $"+{it.Refine} " : "") + nome + (it.Grade > 0 ? $" [{GradeWindow.Letra(it.Grade)}]" : "");

    /// <summary>O que o duplo clique faz: usa, encaixa a carta, equipa/desequipa ou veste o mascote.</summary>
    public static void Activate(InvItem it)
    {
        // The order matters: usable items and eggs first, then type 6 items to UseCard, and pet
        // armour is checked before the generic equipable case so it goes through the pet check.
        if (it.IsUsable || it.IsPetEgg) Inventory.Use?.Invoke(it);
        else if (it.Type == 6) Inventory.UseCard?.Invoke(it);
        else if (it.IsPetArmor) EquiparNoMascote(it);
        else if (it.IsEquipable)
        {
            if (it.IsEquipped) Inventory.Unequip?.Invoke(it); else Inventory.Equip?.Invoke(it);
        }
    }

    /// <summary>Acessório de mascote: vai no mascote chamado.</summary>
    public static void EquiparNoMascote(InvItem it)
    {
        // Warns in the system chat channel and equips nothing while no pet is active.
        if (!Pet.Active) { Hud.Instance?.AddChat("Chame o mascote antes de equipar.", new Color(1f, 0.7f, 0.4f), ChatKind.System); return; }
        Inventory.Equip?.Invoke(it);
    }

    /// <summary>Link "navi:mapa,x,y" clicado num texto: manda o personagem até lá.</summary>
    public static void AbrirNavi(string link)
    {
        // "navi:map,x,y" becomes "map x y"; fewer than three parts is ignored and any extra parts
        // are dropped.
        if (link == null || !link.StartsWith("navi:")) return;
        var p = link[5..].Split(',');
        if (p.Length >= 3) QuestWindow.Navegar?.Invoke($"{p[0]} {p[1]} {p[2]}");
    }

    internal static string Cores(string s)
    {
        bool aberta = false;
        // Literal "[" is escaped first so item text cannot open BBCode tags; each ^RRGGBB code
        // closes any open colour and opens a new one, and ^000000 only closes.
        s = Regex.Replace(s.Replace("[", "[lb]"), @"\^([0-9a-fA-F]{6})", m =>
        {
            string fecha = aberta ? "[/color]" : "";
            aberta = m.Groups[1].Value != "000000";
            return fecha + (aberta ? $"[color=#{m.Groups[1].Value}]" : "");
        });
        // A colour still open at the end is closed, so "^ff0000Red^000000 x" gives
        // "[color=#ff0000]Red[/color] x".
        return aberta ? s + "[/color]" : s;
    }

    /// <summary>Descrição em BBCode: 1ª linha o nome (com refino, grau e cartas), depois
    ///  "Equipado" se vestido e o texto do item com as cores do cliente.</summary>
    public static string ItemDescriptionBbcode(int id, InvItem it)
    {
        var info = ItemDb.Get(id);
        // With no inventory item the description is shown as identified.
        bool ident = it?.Identified ?? true;
        string nome = ItemDb.DisplayName(id, ident);
        // Cards, refine and grade are added only for an actual, identified item.
        if (it != null && ident) nome = ComGrauERefino(Cartas.NomeComCartas(nome, it.Cards), it);
        var sb = new StringBuilder("[b]").Append(nome.Replace("[", "[lb]")).Append("[/b]\n");
        if (it?.IsEquipped == true) sb.Append($"[color=#1a8f1a]{Lang.T("Equipado")}[/color]\n");
        // No database entry gives no text, and unidentified items use their own description only
        // when one exists.
        var linhas = info == null ? new List<string>() : ident || info.UnidentifiedDesc.Count == 0 ? info.Desc : info.UnidentifiedDesc;
        foreach (var l in linhas)
            sb.Append(ItemLink.NaviParaBbcode(Cores(Translator.Get(Enc.ToDisplay(l), Translator.Source.Item)), "#1f55c0")).Append('\n');
        return sb.ToString().TrimEnd('\n');
    }

    /// <summary>Dica do item: ícone e descrição; <paramref name="largura"/> 0 usa a largura padrão.</summary>
    public static Control MakeItemTooltip(int id, InvItem it = null, float largura = 0f)
    {
        var painel = new PanelContainer();
        painel.AddThemeStyleboxOverride("panel", UiTheme.TooltipBox());
        var linha = new HBoxContainer();
        linha.AddThemeConstantOverride("separation", 8);
        painel.AddChild(linha);
        if (ItemDb.Icon(id, it?.Identified ?? true) is { } icone)
            linha.AddChild(new TextureRect { Texture = icone, CustomMinimumSize = new Vector2(32, 32), ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
                StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered, SizeFlagsVertical = SizeFlags.ShrinkBegin });
        // The same scale grows the width (280 px when largura is 0) and both font sizes.
        float escala = UiTheme.DicaGrande;
        var texto = new RichTextLabel
        {
            BbcodeEnabled = true, FitContent = true, ScrollActive = false, AutowrapMode = TextServer.AutowrapMode.WordSmart,
            CustomMinimumSize = new Vector2((largura > 0 ? largura : 280f) * escala, 0), Text = UiTheme.Bb(ItemDescriptionBbcode(id, it)),
        };
        texto.AddThemeFontOverride("normal_font", HudStyle.Font);
        texto.AddThemeFontOverride("bold_font", HudStyle.Bold);
        texto.AddThemeFontSizeOverride("normal_font_size", Mathf.RoundToInt(12f * escala));
        texto.AddThemeFontSizeOverride("bold_font_size", Mathf.RoundToInt(13f * escala));
        texto.AddThemeColorOverride("default_color", UiTheme.Text);
        linha.AddChild(texto);
        return painel;
    }

    /// <summary>Uma célula da mochila: clique, arrasto e dica do item.</summary>
    private sealed partial class InvCell : Control
    {
        private readonly InvItem _item;
        private bool _hover;

        /// <summary>
        /// Godot creates script node types through a parameterless constructor.
        /// </summary>
        public InvCell() { }

        public InvCell(InvItem item)
        {
            _item = item;
            MouseFilter = MouseFilterEnum.Pass;
            // A non-empty tooltip text is what makes Godot call _MakeCustomTooltip, and empty
            // cells get none.
            TooltipText = item != null ? " " : "";
        }

        public override void _Notification(int what)
        {
            if (what == NotificationMouseEnter) { _hover = true; QueueRedraw(); }
            else if (what == NotificationMouseExit) { _hover = false; QueueRedraw(); }
        }

        public override void _GuiInput(InputEvent e)
        {
            // Only presses on filled cells are handled, and releases are ignored.
            if (_item == null || e is not InputEventMouseButton { Pressed: true } mb) return;
            // Shift+left links the item in chat.
            if (mb.ButtonIndex == MouseButton.Left && mb.ShiftPressed) Hud.Instance?.LinkarItem(_item);
            else if (mb.ButtonIndex == MouseButton.Right && mb.AltPressed)
            {
                // Alt+right moves the whole stack to storage when it is open, otherwise to the
                // cart if there is one.
                if (Storage.IsOpen) Storage.PutIn?.Invoke(_item, _item.Amount);
                else if (Cart.HasCart) Cart.PutIn?.Invoke(_item, _item.Amount);
            }
            else if (mb.ButtonIndex == MouseButton.Right) ShowInfo?.Invoke(_item.ItemId, _item);
            else if (mb.ButtonIndex == MouseButton.Left && mb.DoubleClick) Activate(_item);
            else return;
            // Only the handled cases reach here; any other press returns earlier without consuming
            // the event.
            AcceptEvent();
        }

        public override Variant _GetDragData(Vector2 atPosition)
        {
            // Empty cells start no drag.
            if (_item == null) return default;
            if (ItemDb.Icon(_item.ItemId, _item.Identified) is { } tex)
                SetDragPreview(new TextureRect { Texture = tex, Size = new Vector2(32, 32), ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize });
            // The "item" payload carries the id and the index so the receiving window can find the
            // stack.
            return new Godot.Collections.Dictionary { ["type"] = "item", ["id"] = _item.ItemId, ["index"] = _item.Index };
        }

        public override bool _CanDropData(Vector2 atPosition, Variant data) => De(data, "storageitem") != null || De(data, "cartitem") != null;

        /// <summary>
        /// Cells forward drops to the same handler, so dropping on a cell acts like dropping on the
        /// window.
        /// </summary>
        public override void _DropData(Vector2 atPosition, Variant data) => Receber(this, data);

        public override Control _MakeCustomTooltip(string forText) => _item != null ? MakeItemTooltip(_item.ItemId, _item) : null;

        public override void _Draw() => GradeV3.Celula(this, _item, _hover);
    }
}
