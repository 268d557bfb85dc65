/*
 * Builds the market window's list pane and its details pane. LoadBackpackItems turns eligible
 * backpack items into rows in linhasMinhas and hands off to RefreshList. RefreshList redraws the
 * category buttons, titles, rows, empty state and paging from linhasMinhas, totalLinhas, _porPag
 * and ejy, then calls BuildDetails. BuildDetails replaces the details content and resets the
 * shared vertical cursor alturaDetalhes to 44 before Montar runs. Each layout helper below places
 * its controls at that cursor and then advances it, so they only work after BuildDetails has
 * created conteudoDetalhes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using EvneVik.Core;
using EvneVik.Data;
using EvneVik.Game;

namespace EvneVik.UI;

public partial class MercadoWindow : ThemedWindow
{
    /// <summary>Monta a lista de itens da mochila que podem ser anunciados, filtrada pela busca e ordenada.</summary>
    private void LoadBackpackItems()
    {
        // The list is rebuilt from scratch on each call, so rows from a previous tab or search do
        // not linger.
        linhasMinhas.Clear();
        // The same Buscar transform is applied to the search text and to each display name, so
        // both sides of the Contains check are compared in the same form.
        string needle = Buscar(campoBusca.Text.Trim());
        foreach (InvItem it in (Mochila?.Invoke() ?? Array.Empty<InvItem>())
                 .OrderBy(t => t.Tab).ThenBy(t => t.ItemId))
        {
            // Only unequipped, identified, undamaged items with Grade 0 can be listed. Every other
            // item is skipped.
            if (it.IsEquipped || !it.Identified || it.Damaged || it.Grade > 0) continue;
            // An empty search keeps every item. Otherwise an item passes if its transformed name
            // contains the search text, or if its numeric ItemId equals the search text exactly.
            if (needle != "" && !Buscar(ItemDb.DisplayName(it.ItemId)).Contains(needle) && it.ItemId.ToString() != needle) continue;
            Oferta entry = new()
            {
                tipo = 'I',
                id = it.Index,
                itemId = it.ItemId,
                Amount = it.Amount,
                refino = it.Refine,
                item = it,
            };
            // Copies the first four card slots. Array.Copy throws if either array has fewer than 4
            // elements.
            Array.Copy(it.Cards, entry.cartas, 4);
            linhasMinhas.Add(entry);
        }

        totalLinhas = linhasMinhas.Count;
        ejy = 0;
        // One page holds every row, so the page count computed in RefreshList is 1. For example, 5
        // rows give _porPag 5 and (5+5-1)/5 = 1. An empty list still uses 1 to avoid dividing by
        // zero.
        _porPag = Math.Max(1, linhasMinhas.Count);

        // Because the rows are new Oferta objects, a previous selection is looked up again with
        // MesmoItem. It becomes null if the item is no longer listed.
        if (linhaEscolhida != null) linhaEscolhida = linhasMinhas.FirstOrDefault(MesmoItem);

        RefreshList();
    }

    /// <summary>Atualiza abas, cabeçalhos, linhas da lista e paginação.</summary>
    private void RefreshList()
    {
        // Returns early if the window has already been freed, for example when a deferred callback
        // arrives after closing.
        if (!IsInstanceValid(this)) return;

        AtualizarSaldos();
        // Button 0 shows this sum over all categories, while each other button shows its own count
        // from qtdPorItem, or 0 if its index is absent.
        int mochilaTotal = qtdPorItem.Values.Sum();

        for (int ti = 0; ti < botoesCat.Count; ti++)
        {
            int cnt = ti == 0 ? mochilaTotal : qtdPorItem.GetValueOrDefault(ti);
            botoesCat[ti].Text = $"{Lang.T(Categorias[ti])} ({cnt})";
            // SetPressedNoSignal changes the toggle state without emitting the button's signals,
            // so redrawing does not re-trigger a category change.
            botoesCat[ti].SetPressedNoSignal(ti == ejw);
            // An empty category is drawn at half opacity unless it is the selected one or button
            // 0.
            botoesCat[ti].Modulate = (cnt == 0 && ti != ejw && ti != 0)
                ? new Color(1, 1, 1, 0.5f) : Godot.Colors.White;
        }

        // A coluna de preço não existe na Mochila; labels refletem a modalidade em foco.
        tituloLista.Text = abaAberta switch { 0 => Lang.T("Ofertas a venda (preco por unidade)"), 1 => Lang.T("Itens da sua mochila que podem ser anunciados"), 2 => Lang.T("Pedidos de compra (quanto pagam por unidade)"), 3 => Lang.T("Suas ofertas e seus pedidos"), 5 => Lang.F("Propostas (valem {0} dias)", diasProposta), _ => HistorySummary() };
        tituloLista.TooltipText = Lang.T("Botao direito numa linha: descricao do item.");
        // The backpack tab (1) has no price column, so its header is hidden.
        cabecalhoPreco.Visible = abaAberta != 1;
        cabecalhoPreco.Text = Lang.T(abaAberta == 4 ? "Valor" : abaAberta == 2 ? "Paga por unidade" : "Preco unitario");
        rotuloContagem.Text = abaAberta switch { 0 => Lang.F("{0} ofertas encontradas", totalLinhas), 1 => Lang.F("{0} itens para anunciar", totalLinhas), 2 => Lang.F("{0} pedidos encontrados", totalLinhas), 4 => Lang.F("{0} vendas e compras", totalLinhas), 5 => Lang.F("{0} propostas", totalLinhas), _ => Lang.F("{0} itens", totalLinhas) };

        // QueueFree deletes the old rows at the end of the frame, so they briefly coexist with the
        // new children added below.
        foreach (Node node in conteudoLista.GetChildren()) node.QueueFree();
        float width = rolagemLista.Size.X - 12f;
        for (int i = 0; i < linhasMinhas.Count; i++)
        {
            Oferta it = linhasMinhas[i];
            // Rows are 52 px tall and placed every 56 px, leaving a 4 px gap. The fourth row (i =
            // 3) sits at y = 168.
            CardItem lineNode = new() { dados = it, selecionado = it == linhaEscolhida, Position = new Vector2(0, i * 56), Size = new Vector2(width, 52) };
            // The closure captures the per-iteration local it, so each row selects its own offer.
            lineNode.aoClicar = () => EscolherLinha(it);
            conteudoLista.AddChild(lineNode);
            lineNode.Montar(this);
        }
        if (linhasMinhas.Count == 0)
        {
            // Estado vazio
            float width2 = width / 2f;
            // The 92 px emblem is centered by offsetting half its width from the middle of the
            // list.
            conteudoLista.AddChild(new Emblema() { Position = new Vector2(width2 - 46, 34), Size = new Vector2(92, 92), MouseFilter = MouseFilterEnum.Ignore });
            string leafEmptyText = abaAberta switch
            {
                0 => Lang.T("Nenhuma oferta por aqui ainda."),
                1 => Lang.T("Nenhum item na mochila para anunciar."),
                2 => Lang.T("Nenhum pedido de compra encontrado."),
                3 => Lang.T("Voce nao tem ofertas nem pedidos ativos."),
                5 => Lang.T("Nenhuma proposta por aqui."),
                _ => Lang.T("Nenhuma venda ou compra ainda."),
            };
            Label empty = MakeLabel(leafEmptyText, 14, true, UiTheme.TextDim);
            empty.Position = new Vector2(10, 138);
            empty.Size = new Vector2(width - 20, 22);
            empty.HorizontalAlignment = HorizontalAlignment.Center;
            conteudoLista.AddChild(empty);
            (string text, Action action)? emptyAction = abaAberta switch
            {
                0 => (Lang.T("Seja o primeiro: anunciar um item"), OnModo1),
                2 => (Lang.T("Criar um pedido de compra"), IniciarPedido),
                3 => (Lang.T("Ver as ofertas"), OnModo0),
                4 => (Lang.T("Ver as ofertas"), OnModo0),
                5 => (Lang.T("Ver as ofertas"), OnModo0),
                _ => null,
            };
            // Tab 1, and any unlisted tab, gets no action button in the empty state.
            if (emptyAction.HasValue)
            {
                var (text, action) = emptyAction.Value;
                Button actionButton = CriarBotao(text, action, true);
                DestacarBotao(actionButton);
                // The button width is the bold text width at size 13 plus 44 px of padding. The
                // button is then centered around width2.
                float actionW = HudStyle.Bold.GetStringSize(text, HorizontalAlignment.Left, -1f, 13).X + 44;
                actionButton.Position = new Vector2(width2 - actionW / 2f, 170);
                actionButton.Size = new Vector2(actionW, 34);
                conteudoLista.AddChild(actionButton);
            }
        }
        // An empty list reserves 220 px so the emblem, the message and the button (which ends at
        // 204) fit. Otherwise the height is rows × 56, for example 3 rows give 168.
        conteudoLista.CustomMinimumSize = new Vector2(width, Math.Max(linhasMinhas.Count == 0 ? 220 : 1, linhasMinhas.Count * 56));

        // This is ceiling division. For example, 45 rows at 20 per page give (45+19)/20 = 3 pages.
        int pages = Math.Max(1, (totalLinhas + _porPag - 1) / _porPag);
        // Only tabs 0 and 2 page their results. The other tabs show a row count and both page
        // buttons stay disabled.
        bool paged = abaAberta == 0 || abaAberta == 2;
        rotuloPagina.Text = paged ? Lang.F("Pagina {0} de {1}", ejy + 1, pages) : Lang.F("{0} itens", totalLinhas);
        botaoAnterior.Disabled = !paged || ejy <= 0;
        botaoProxima.Disabled = !paged || ejy + 1 >= pages;
        BuildDetails();
    }

    private string HistorySummary()
    {
        long[] received = { 0, 0, 0 };
        long[] paid = { 0, 0, 0 };
        foreach (Oferta it in linhasMinhas)
        {
            // Only rows of type 'H' count, and only when Validade is at most 604800 (7 × 86400)
            // and Moeda is 0–2. The Moeda check keeps the index within the three-slot arrays.
            if (it.tipo != 'H' || it.Validade > 604800 || it.Moeda is < 0 or > 2) continue;
            // When MeuComprar is set, the amount is credited net of tax: Preco 1000 with Imposto
            // 50 adds 950 to received. Otherwise the full Preco goes to paid.
            if (it.MeuComprar) received[it.Moeda] += it.Preco - it.Imposto; else paid[it.Moeda] += it.Preco;
        }
        return Lang.F("Ultimos 7 dias:  recebeu {0}  ·  gastou {1}", FormatarValores(received), FormatarValores(paid));
    }

    private static string Dias(int secs)
    {
        // Negative durations are treated as zero.
        secs = Math.Max(0, secs);
        // Picks the two largest units. For example, 90000 s gives "1d 1h" and 4000 s gives "1h
        // 6m". Anything under a minute, including 0, shows "1m".
        if (secs >= 86400) return $"{secs / 86400}d {secs % 86400 / 3600}h";
        if (secs >= 3600) return $"{secs / 3600}h {secs % 3600 / 60}m";
        return $"{Math.Max(1, secs / 60)}m";
    }

    /// <summary>
    /// Produces text such as "+7 " followed by the display name when the item is refined, and the
    /// bare name otherwise.
    /// </summary>
    private static string ItemTitle(Oferta it) =>
        (it.refino > 0 ? $"+{it.refino} " : "") + ItemDb.DisplayName(it.itemId);

    private Label Texto(string label, int size = 12, bool bold = false, Color? color = null, float height = 18f)
    {
        Label l = MakeLabel(label, size, bold, color);
        // Labels wrap at word boundaries within 250 px. The cursor then advances by the given
        // height plus 2 px.
        l.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        l.Position = new Vector2(10, alturaDetalhes);
        l.Size = new Vector2(250, height);
        // Godot's automatic translation is off, so the text is shown exactly as passed in.
        l.AutoTranslateMode = AutoTranslateModeEnum.Disabled;
        conteudoDetalhes.AddChild(l);
        alturaDetalhes += height + 2;
        return l;
    }

    private SpinBox Spin(string label, double val, double max, Action<double> onChange)
    {
        Texto(label, 11, true, UiTheme.TextDim, 16);
        // The spin starts at no less than 1, and MinValue keeps later changes at 1 or above.
        SpinBox spin = MakeSpin(Math.Max(1, val), max, 214);
        spin.MinValue = 1;
        spin.Position = new Vector2(10, alturaDetalhes);
        spin.Size = new Vector2(250, 28);
        spin.ValueChanged += v =>
        {
            // The IsInstanceValid guards skip events from a spin box freed by a details rebuild.
            if (!IsInstanceValid(spin)) return;
            if (spin.Value < 1) spin.Value = 1;
            onChange(spin.Value);
        };
        spin.GetLineEdit().TextChanged += _ =>
        {
            if (!IsInstanceValid(spin)) return;
            // Dots and commas are stripped before parsing, so "1.500" reports 1500 on each
            // keystroke. These keystroke values are passed to onChange directly, not through the
            // box's Value.
            if (double.TryParse(spin.GetLineEdit().Text.Replace(".", "").Replace(",", ""), out double result)) onChange(result);
        };
        conteudoDetalhes.AddChild(spin);
        alturaDetalhes += 34;
        return spin;
    }

    private Button Button(string label, Action onClick, bool primary = true)
    {
        Button b = CriarBotao(label, onClick, primary);
        // Only primary buttons receive the highlight. Each button takes 34 px plus a 6 px gap.
        if (primary) DestacarBotao(b);
        b.Position = new Vector2(10, alturaDetalhes);
        b.Size = new Vector2(250, 34);
        conteudoDetalhes.AddChild(b);
        alturaDetalhes += 40;
        return b;
    }

    private void AddItemHeader(int itemId, string msg, InvItem it)
    {
        bool hasArt = ItemDb.Arte(itemId) != null;
        // Retrato
        conteudoDetalhes.AddChild(new MolduraItem { Position = new Vector2(10, alturaDetalhes), Size = new Vector2(70, 70), Arte = hasArt, MouseFilter = MouseFilterEnum.Ignore });
        // Item art is preferred, with the icon as a fallback. Art is filtered with mipmaps, while
        // icons use nearest-neighbour filtering. The 46 px image is inset 12 px inside the 70 px
        // frame.
        conteudoDetalhes.AddChild(new TextureRect
        {
            ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
            Texture = ItemDb.Arte(itemId) ?? ItemDb.Icon(itemId),
            StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered,
            TextureFilter = hasArt ? CanvasItem.TextureFilterEnum.LinearWithMipmaps : CanvasItem.TextureFilterEnum.Nearest,
            Position = new Vector2(22, alturaDetalhes + 12), Size = new Vector2(46, 46),
            MouseFilter = MouseFilterEnum.Ignore,
        });
        // Nome
        Label nLbl = MakeLabel(msg, 16, true);
        nLbl.Position = new Vector2(90, alturaDetalhes);
        nLbl.Size = new Vector2(168, 42);
        nLbl.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        nLbl.VerticalAlignment = VerticalAlignment.Center;
        // Long names are wrapped and limited to two visible lines inside the 42 px box.
        nLbl.MaxLinesVisible = 2;
        nLbl.AutoTranslateMode = AutoTranslateModeEnum.Disabled;
        conteudoDetalhes.AddChild(nLbl);
        // Descrição
        Button descButton = CriarBotao(Lang.T("Ver descricao"), () => InventoryWindow.ShowInfo?.Invoke(itemId, it), false);
        descButton.Position = new Vector2(90, alturaDetalhes + 44);
        descButton.Size = new Vector2(110, 24);
        descButton.AddThemeFontSizeOverride("font_size", 11);
        descButton.TooltipText = Lang.T("Ver a descricao do item");
        conteudoDetalhes.AddChild(descButton);

        // The header occupies 80 px and always ends with a separator.
        alturaDetalhes += 80;
        AddSeparator();
    }

    private void AddSeparator()
    {
        // Draws a 1 px line in the panel border color at 60% opacity, followed by 8 px of spacing.
        conteudoDetalhes.AddChild(new ColorRect { Color = new Color(CorBordaPainel(), 0.6f), Position = new Vector2(10, alturaDetalhes), Size = new Vector2(246, 1), MouseFilter = MouseFilterEnum.Ignore });
        alturaDetalhes += 8;
    }

    private void Texto(string key, string value, Color? color = null)
    {
        Label k = MakeLabel(key, 12, color: UiTheme.TextDim);
        k.Position = new Vector2(12, alturaDetalhes);
        k.Size = new Vector2(96, 20);
        k.AutoTranslateMode = AutoTranslateModeEnum.Disabled;
        conteudoDetalhes.AddChild(k);
        Label v = MakeLabel(value, 12, true, color);
        // The value column is clipped to 146 px, and the tooltip carries the full text.
        v.ClipText = true;
        v.Position = new Vector2(110, alturaDetalhes);
        v.Size = new Vector2(146, 20);
        v.AutoTranslateMode = AutoTranslateModeEnum.Disabled;
        v.TooltipText = value;
        conteudoDetalhes.AddChild(v);
        alturaDetalhes += 22;
    }

    private void AddQuantityStepper(string label, int max, int val, Action<int> onChange)
    {
        Label l = MakeLabel(label, 12, color: UiTheme.TextDim);
        l.Position = new Vector2(12, alturaDetalhes + 5);
        l.Size = new Vector2(96, 20);
        conteudoDetalhes.AddChild(l);
        // The value stays between 1 and max, and a max below 1 is treated as 1. For example, val 0
        // with max 10 starts at 1.
        int curVal = Math.Clamp(val, 1, Math.Max(1, max));
        var field = new Godot.LineEdit
        {
            Text = curVal.ToString(),
            Alignment = HorizontalAlignment.Center,
            Position = new Vector2(142, alturaDetalhes),
            Size = new Vector2(64, 30),
        };
        EstiloV3.Campo(field, 12);
        void sync(int v) { curVal = v; field.Text = v.ToString(); onChange(v); }
        // While typing, only curVal and the callback are updated, and the field text is left alone
        // so editing is not disturbed. With max 10, typing "25" reports 10 but still shows 25
        // until focus leaves. Non-numeric text reports 1.
        field.TextChanged += _ =>
        {
            if (!IsInstanceValid(field)) return;
            int pot = int.TryParse(field.Text.Replace(".", "").Replace(",", ""), out int n)
                ? Math.Clamp(n, 1, Math.Max(1, max)) : 1;
            curVal = pot;
            onChange(pot);
        };
        // On losing focus, sync writes the clamped value back into the field.
        field.FocusExited += () => { if (IsInstanceValid(field)) sync(curVal); };

        // Both buttons step from curVal and clamp to the same range, so repeated presses stop at 1
        // or at max.
        Button minus = CriarBotao("-", () => sync(Math.Clamp(curVal - 1, 1, Math.Max(1, max))), false);
        minus.Position = new Vector2(108, alturaDetalhes);
        minus.Size = new Vector2(30, 30);
        Button plus = CriarBotao("+", () => sync(Math.Clamp(curVal + 1, 1, Math.Max(1, max))), true);
        DestacarBotao(plus);
        plus.Position = new Vector2(210, alturaDetalhes);
        plus.Size = new Vector2(30, 30);
        conteudoDetalhes.AddChild(minus);
        conteudoDetalhes.AddChild(field);
        conteudoDetalhes.AddChild(plus);
        alturaDetalhes += 38;
    }

    // Bloco de preço unitário dentro do painel.
    private Action<long> AddPriceBlock(string label, int maxHint)
    {
        // The block is drawn with only its label. The returned delegate is what later shows a
        // price, by forwarding it with maxHint to MostrarNoDestaque.
        Panel block = new() { Position = new Vector2(10, alturaDetalhes), Size = new Vector2(246, 40), MouseFilter = MouseFilterEnum.Ignore };
        block.AddThemeStyleboxOverride("panel", EstiloV3.Caixa(EstiloV3.C("123047"), EstiloV3.C("384d69"), 1, 6));
        conteudoDetalhes.AddChild(block);
        Label priceLabel = MakeLabel(label, 13, true);
        priceLabel.Position = new Vector2(10, 10);
        priceLabel.Size = new Vector2(100, 20);
        block.AddChild(priceLabel);
        alturaDetalhes += 48;
        return val => MostrarNoDestaque(val, maxHint);
    }

    private void AddHighlightLabel(int first, int second)
    {
        // The highlight label is 30 px tall so it can hold two lines, and MostrarTotalNoDestaque
        // fills it immediately.
        rotuloDestaque = Texto("", 11, true, EstiloV3.C("c96a14"), 30);
        MostrarTotalNoDestaque(first, second);
    }

    private void BuildDetails()
    {
        // The whole details pane is rebuilt on every refresh, starting with removal of the
        // previous content.
        foreach (Node node in painelDetalhes.GetChildren()) node.QueueFree();
        Panel bg = new() { Size = painelDetalhes.Size, MouseFilter = MouseFilterEnum.Ignore };
        bg.AddThemeStyleboxOverride("panel", UiTheme.Flat(CorFundoPainel(), CorBordaPainel(), 1, 8, false));
        painelDetalhes.AddChild(bg);

        ScrollContainer scroll = new ScrollContainer { Position = new Vector2(0, 0), Size = painelDetalhes.Size - new Vector2(0f, 2f), HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled };
        painelDetalhes.AddChild(scroll);
        conteudoDetalhes = new Control { MouseFilter = MouseFilterEnum.Pass };
        scroll.AddChild(conteudoDetalhes);
        // The previous highlight label has been queued for deletion, so the reference is cleared
        // until a helper creates a new one.
        rotuloDestaque = null;

        TituloDoPainel(conteudoDetalhes, Lang.T(abaAberta switch
        {
            1 => "Anunciar item",
            2 => "Pedido de compra",
            5 => "Proposta",
            4 => "Detalhes",
            _ => "Detalhes do item",
        }), 266f);
        // Content starts 44 px down, below the panel title.
        alturaDetalhes = 44;
        Montar();
        // The final cursor plus 8 px becomes the content height, which lets the scroll container
        // reach every control that Montar placed.
        conteudoDetalhes.CustomMinimumSize = new Vector2(266, alturaDetalhes + 8);
    }

}
