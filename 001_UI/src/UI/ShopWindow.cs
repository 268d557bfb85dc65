/*
 * Shows an NPC trade window in one of three states: a buy-or-sell question, a buy list or a sell
 * list, told apart by which of _compra and _venda is set. Each open method resets the window
 * through Limpar and stores the list, a currency suffix and two callbacks. _confirmar turns cart
 * positions into what the caller sends, and _fechou runs once when the window closes. Clicking a
 * row asks for a quantity into _carrinho, keyed by list position. Total and PodePagar read that
 * cart both for the drawn total and for Confirmar, which checks the balance, hands the cart to
 * _confirmar and closes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using EvneVik.Core;
using EvneVik.Data;
using EvneVik.Game;

namespace EvneVik.UI;

/// <summary>Loja de NPC: escolher comprar ou vender, a lista de itens à esquerda e o
///  carrinho à direita com o total. Também serve às lojas de troca (itens por itens),
///  de aluguel e ao comprador ambulante, que passam as próprias ações.</summary>
public partial class ShopWindow : ThemedWindow
{
    /// <summary>Item à venda: preço em zeny ou, com <see cref="Moeda"/>, em unidades desse item; <see cref="Indice"/> é a posição na loja de troca.</summary>
    public sealed class BuyEntry { public int ItemId, Price, Type, Moeda, Indice; }
    /// <summary>Item da mochila que a loja compra (índice na mochila e preço unitário).</summary>
    public sealed class SellEntry { public int Index, Price; }

    /// <summary>
    /// Current zeny, read once when OpenBuy or OpenBarter runs and kept in _saldo; without a
    /// provider the balance is 0.
    /// </summary>
    public Func<long> ZenyProvider;
    /// <summary>Nome do NPC da loja aberta (para o título).</summary>
    public Func<string> NomeDoNpc;
    /// <summary>(npc, 0 comprar / 1 vender).</summary>
    public Action<uint, int> SendDealType;
    /// <summary>
    /// SendBuy receives (item id, amount), SendSell (inventory index, amount) and SendBarter (item
    /// id, barter position, amount); every one is called null-conditionally.
    /// </summary>
    public Action<List<(int ItemId, int Qtd)>> SendBuy;
    public Action<List<(int Index, int Qtd)>> SendSell;
    public Action SendNpcShopClose;
    public Action<List<(int ItemId, int Indice, int Qtd)>> SendBarter;
    public Action SendBarterClose;
    /// <summary>Teste: id do item que é comprado sozinho (1 unidade) quando a loja abre.</summary>
    public static string TestAuto;

    /// <summary>
    /// Lista is the width of the left column; the cart column and the total box start to its right
    /// at x 324.
    /// </summary>
    private const float W = 560, H = 440, Lista = 300;
    /// <summary>
    /// In a buy or sell list exactly one of these is set; both null means the buy-or-sell question,
    /// where _Draw skips the total box.
    /// </summary>
    private List<BuyEntry> _compra;
    private List<SellEntry> _venda;
    /// <summary>
    /// Rental days per list position; null when the list has no rentals.
    /// </summary>
    private int[] _dias;
    /// <summary>
    /// Suffix for amounts; empty for barter, which hides the balance line and switches the
    /// shortfall message.
    /// </summary>
    private string _moeda = "z";
    private long _saldo;
    /// <summary>
    /// Receives (list position, quantity) pairs from Confirmar.
    /// </summary>
    private Action<List<(int, int)>> _confirmar;
    private Action _fechou;
    /// <summary>
    /// List position to chosen quantity; positions only mean something for the list that is open,
    /// which is why Limpar empties it.
    /// </summary>
    private readonly Dictionary<int, int> _carrinho = new();
    private VBoxContainer _itens, _escolhidos;
    private HBoxContainer _botoes;

    public override void _Ready()
    {
        base._Ready();
        V3 = true; Title = "Loja";
        Size = new Vector2(W, H);
        _itens = Coluna(new Rect2(12, 40, Lista, H - 96));
        _escolhidos = Coluna(new Rect2(Lista + 24, 40, W - Lista - 36, H - 140));
        _botoes = new HBoxContainer { Position = new Vector2(12, H - 44), Size = new Vector2(W - 24, 32), Alignment = BoxContainer.AlignmentMode.End };
        _botoes.AddThemeConstantOverride("separation", 6);
        AddChild(_botoes);
    }

    private VBoxContainer Coluna(Rect2 r)
    {
        var rol = new ScrollContainer { Position = r.Position, Size = r.Size, HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled };
        AddChild(rol);
        var v = new VBoxContainer { CustomMinimumSize = new Vector2(r.Size.X - 14, 0) };
        v.AddThemeConstantOverride("separation", 3);
        rol.AddChild(v);
        return v;
    }

    public override void Close()
    {
        // Does nothing when already hidden, so the close action cannot run twice this way.
        if (!Visible) return;
        base.Close();
        var f = _fechou;
        // Cleared before invoking, so a close started from inside the callback cannot run it
        // again.
        _fechou = null;
        f?.Invoke();
    }

    private void Limpar(string titulo, Action fechou)
    {
        // Dropping the old action before base.Close means that replacing an open shop does not run
        // the previous shop's close action; the new one is stored only afterwards.
        _fechou = null;
        if (Visible) base.Close();
        _fechou = fechou;
        _carrinho.Clear();
        string npc = NomeDoNpc?.Invoke();
        Title = string.IsNullOrEmpty(npc) ? Lang.T(titulo) : $"{Lang.T(titulo)} - {npc}";
        foreach (Node c in _itens.GetChildren()) c.QueueFree();
        foreach (Node c in _escolhidos.GetChildren()) c.QueueFree();
        foreach (Node c in _botoes.GetChildren()) c.QueueFree();
    }

    /// <summary>O NPC pergunta: comprar ou vender?</summary>
    public void OpenDealType(uint npc)
    {
        Limpar("Loja", () => SendNpcShopClose?.Invoke());
        _compra = null; _venda = null;
        _botoes.AddChild(EstiloV3.BotaoV3(Lang.T("Cancelar"), Close));
        // Choosing Vender or Comprar drops the close action and leaves the window open until a
        // list replaces it through Limpar; closing before then sends no close notice.
        _botoes.AddChild(EstiloV3.BotaoV3(Lang.T("Vender"), () => { _fechou = null; SendDealType?.Invoke(npc, 1); }, true));
        _botoes.AddChild(EstiloV3.BotaoV3(Lang.T("Comprar"), () => { _fechou = null; SendDealType?.Invoke(npc, 0); }, true));
        _itens.AddChild(MakeLabel(Lang.T("O que deseja fazer?"), 14, true, EstiloV3.Marinho));
        Open();
    }

    /// <summary>Lista de compra do NPC, em zeny.</summary>
    public void OpenBuy(List<BuyEntry> itens)
        => OpenBuyCom(itens, "z", ZenyProvider?.Invoke() ?? 0, l => SendBuy?.Invoke(l), () => SendNpcShopClose?.Invoke());

    /// <summary>Lista de venda para o NPC.</summary>
    public void OpenSell(List<SellEntry> itens) => OpenSellCom(itens, l => SendSell?.Invoke(l), () => SendNpcShopClose?.Invoke());

    /// <summary>Loja de troca: cada item custa unidades de outro item; a compra leva a posição de cada um na loja.</summary>
    public void OpenBarter(List<BuyEntry> itens)
        => OpenBuyCom(itens, "", ZenyProvider?.Invoke() ?? 0, null, () => SendBarterClose?.Invoke(), porPosicao: l => SendBarter?.Invoke(l.ConvertAll(c => (itens[c.Item1].ItemId, itens[c.Item1].Indice, c.Item2))));

    /// <summary>Abre a compra com as ações dadas; <paramref name="dias"/> é o prazo de aluguel de cada item (-1 = permanente);
    /// <paramref name="porPosicao"/>, no lugar de <paramref name="comprar"/>, recebe a posição de cada item na lista.</summary>
    public void OpenBuyCom(List<BuyEntry> itens, string moeda, long saldo, Action<List<(int ItemId, int Qtd)>> comprar, Action fechou, int[] dias = null, Action<List<(int, int)>> porPosicao = null)
    {
        Limpar("Comprar", fechou);
        _compra = itens; _venda = null; _moeda = moeda; _saldo = saldo; _dias = dias;
        // Without porPosicao, comprar must be non-null; the default mapping swaps each position
        // for its ItemId.
        _confirmar = porPosicao ?? (l => comprar(l.ConvertAll(c => (itens[c.Item1].ItemId, c.Item2))));
        // Rows are added in list order, so row i matches _compra[i] and the cart keys by the same
        // position.
        for (int i = 0; i < itens.Count; i++) _itens.AddChild(Linha(i, itens[i].ItemId, null, Preco(i)));
        Botoes("Comprar");
        Open();
        // Test hook: when TestAuto parses as an item id present in the list, one unit goes into
        // the cart and Confirmar runs as if clicked, balance check included.
        if (int.TryParse(TestAuto, out int teste) && itens.FindIndex(e => e.ItemId == teste) is int k and >= 0)
        {
            Log.Info($"[loja] teste: comprando 1x {teste}");
            _carrinho[k] = 1; Confirmar();
        }
    }

    /// <summary>Abre a venda dos itens da mochila que a loja aceita.</summary>
    public void OpenSellCom(List<SellEntry> itens, Action<List<(int Index, int Qtd)>> vender, Action fechou = null)
    {
        Limpar("Vender", fechou);
        _venda = itens; _compra = null; _moeda = "z"; _dias = null;
        _confirmar = l => vender(l.ConvertAll(c => (itens[c.Item1].Index, c.Item2)));
        // Entries whose inventory index is gone get no row, but the rest keep their original
        // positions, so cart keys still index _venda.
        for (int i = 0; i < itens.Count; i++)
            if (Inventory.Items.TryGetValue(itens[i].Index, out var it))
                _itens.AddChild(Linha(i, it.ItemId, it, $"{itens[i].Price:N0} z"));
        Botoes("Vender");
        Open();
    }

    private string Preco(int i)
    {
        var e = _compra[i];
        // A zeny price of 1500 shows as "1,500 z", with the group separator of the current
        // culture; with Moeda set and Price 3, it shows "3x " followed by that item's name.
        string p = e.Moeda > 0 ? $"{e.Price:N0}x {ItemDb.DisplayName(e.Moeda)}" : $"{e.Price:N0} {_moeda}";
        // Days are appended only for positive values, so -1 (permanent) and 0 add nothing, and
        // positions beyond the end of _dias get no suffix.
        return _dias != null && i < _dias.Length && _dias[i] > 0 ? p + "  " + Lang.F("({0} dias)", _dias[i]) : p;
    }

    private void Botoes(string acao)
    {
        _botoes.AddChild(EstiloV3.BotaoV3(Lang.T("Cancelar"), Close));
        _botoes.AddChild(EstiloV3.BotaoV3(Lang.T(acao), Confirmar, true));
    }

    private ListRow Linha(int i, int itemId, InvItem it, string preco)
    {
        var r = new ListRow { CustomMinimumSize = new Vector2(Lista - 16, 38) };
        r.Draw2 = row =>
        {
            row.DrawStyleBox(EstiloV3.Caixa(row.Hover ? EstiloV3.C("f4f8fe") : EstiloV3.Papel, EstiloV3.Linha, 1, 4), new Rect2(Vector2.Zero, row.Size));
            // Inventory rows use the unidentified icon and name when the item is not identified;
            // buy rows have no InvItem and count as identified.
            if (ItemDb.Icon(itemId, it?.Identified ?? true) is { } ic) row.DrawTextureRect(ic, new Rect2(6, 5, 28, 28), false);
            row.DrawString(EstiloV3.F(800), new Vector2(40, 16), ItemDb.DisplayName(itemId, it?.Identified ?? true) + (it != null ? $" x{it.Amount}" : ""), HorizontalAlignment.Left, row.Size.X - 46, 11, EstiloV3.Tinta);
            row.DrawString(EstiloV3.F(700), new Vector2(40, 31), preco, HorizontalAlignment.Left, row.Size.X - 46, 10, EstiloV3.Azul);
        };
        r.LeftClick = () => Escolher(i, itemId, it);
        r.RightClick = _ => InventoryWindow.ShowInfo?.Invoke(itemId, it);
        return r;
    }

    private void Escolher(int i, int itemId, InvItem it)
    {
        // Selling is capped at the stack's Amount and buying at 30000 per item.
        int max = it?.Amount ?? 30000;
        AmountDialog.Ask(this, Lang.T(_compra != null ? "Comprar" : "Vender"), ItemDb.DisplayName(itemId, it?.Identified ?? true), max, q =>
        {
            // A quantity of 0 or less removes the line; a new amount replaces the previous one
            // instead of adding to it.
            if (q <= 0) _carrinho.Remove(i); else _carrinho[i] = q;
            Carrinho();
        });
    }

    private (long Total, Dictionary<int, long> PorMoeda) Total()
    {
        long z = 0;
        var itens = new Dictionary<int, long>();
        foreach (var (i, q) in _carrinho)
        {
            if (_venda != null) { z += (long)_venda[i].Price * q; continue; }
            var e = _compra[i];
            // Costs are summed as long: 30000 units at 100000 each is 3,000,000,000, beyond what
            // an int holds.
            if (e.Moeda > 0) itens[e.Moeda] = itens.GetValueOrDefault(e.Moeda) + (long)e.Price * q;
            else z += (long)e.Price * q;
        }
        return (z, itens);
    }

    /// <summary>Cabe no saldo? Zeny (ou a moeda dada) e os itens de troca na mochila.</summary>
    private bool PodePagar()
    {
        var (z, itens) = Total();
        // Selling always passes. Buying needs the zeny within _saldo and enough of each currency
        // item in the inventory: two rows costing 5 of the same item, at quantities 2 and 3, need
        // 25 of it.
        return _venda != null || (z <= _saldo && itens.All(kv => Inventory.CountOf(kv.Key) >= kv.Value));
    }

    private void Carrinho()
    {
        foreach (Node c in _escolhidos.GetChildren()) c.QueueFree();
        foreach (var (i, q) in _carrinho)
        {
            // Sale lines look the item up again by inventory index; if it has vanished, id 0 is
            // shown.
            int id = _compra != null ? _compra[i].ItemId : Inventory.Items.TryGetValue(_venda[i].Index, out var it) ? it.ItemId : 0;
            var l = MakeLabel($"{q}x {ItemDb.DisplayName(id)}", 11, false, EstiloV3.Tinta);
            l.AutowrapMode = TextServer.AutowrapMode.WordSmart;
            _escolhidos.AddChild(l);
        }
        // Redraw so _Draw recomputes the total box for the new cart.
        QueueRedraw();
    }

    private void Confirmar()
    {
        if (_carrinho.Count == 0) return;
        if (!PodePagar())
        {
            // With _moeda "z" the message names zeny; any other suffix gets the generic balance
            // message.
            Hud.Instance?.AddChat(_moeda == "z" ? "Zeny insuficiente." : "Saldo insuficiente.", new Color(1f, 0.5f, 0.45f), ChatKind.System);
            return;
        }
        // The cart is copied and emptied before the callback so it gets a fixed list; Close then
        // runs _fechou, so the NPC close notice follows the purchase or sale.
        var lista = _carrinho.Select(kv => (kv.Key, kv.Value)).ToList();
        var confirmar = _confirmar;
        _carrinho.Clear();
        confirmar?.Invoke(lista);
        Close();
    }

    public override void _Draw()
    {
        base._Draw();
        if (_compra == null && _venda == null) return;
        var r = new Rect2(Lista + 24, H - 96, W - Lista - 36, 44);
        DrawStyleBox(EstiloV3.Caixa(EstiloV3.Fundo2, EstiloV3.Linha, 1, 5), r);
        var (z, itens) = Total();
        // When any currency item is in the cart, only the item totals are listed, such as "25x "
        // plus a name; otherwise the zeny sum with _moeda. The line turns red when PodePagar
        // fails.
        string total = _venda != null || itens.Count == 0 ? $"{z:N0} {_moeda}" : string.Join(", ", itens.Select(kv => $"{kv.Value}x {ItemDb.DisplayName(kv.Key)}"));
        DrawString(EstiloV3.F(900), new Vector2(r.Position.X + 8, r.Position.Y + 18), Lang.F("Total: {0}", total), HorizontalAlignment.Left, r.Size.X - 16, 12,
            PodePagar() ? EstiloV3.Marinho : EstiloV3.Vermelho);
        // The balance line appears only for buy lists with a currency suffix, so never for sales
        // or barter.
        if (_compra != null && _moeda.Length > 0)
            DrawString(EstiloV3.F(700), new Vector2(r.Position.X + 8, r.Position.Y + 35), Lang.F("Saldo: {0}", $"{_saldo:N0} {_moeda}"), HorizontalAlignment.Left, r.Size.X - 16, 10, EstiloV3.Apagado);
    }
}
