/*
 * Builds the marketplace window entirely in code, placing every control at fixed pixel positions
 * inside a 1000×684 window, and turns user input into text commands for the market. Tabs, category
 * buttons, filter widgets and pager buttons only change shared state fields (abaAberta, ejw, ejy,
 * ordemLista, filtroMoeda, filtroRefino, filtroCarta) and then call RecarregarLista.
 * RecarregarLista reads that state into a command string passed to the static Enviar delegate,
 * except on tab 1, which loads backpack items instead. Incoming rows collect in linhas, and
 * ConcluirListaRecebida keeps them only when the list kind matches the open tab. MontarJanela must
 * run before AbrirAba or RecarregarLista, because both use controls it creates.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using EvneVik.Core;

namespace EvneVik.UI;

public partial class MercadoWindow : ThemedWindow
{
    /// <summary>
    /// Creates all child controls and stores the ones other methods reuse in fields. Layout runs
    /// top to bottom: header at y 32, tab row at top + 6 = 104, filter row at top + 52 = 150, then
    /// three content columns (categories, list, details) from contentY = 194, and a footer row at
    /// 648. It ends with AtualizarSaldos so the balance boxes are filled and placed as soon as the
    /// window is built.
    /// </summary>
    private void MontarJanela()
    {
        Size = new(1000f, 684f);
        float top = 98f;
        Texture2D banner = Imagens.Interface("mercado/banner");
        // A banner texture replaces the whole header. Without one, a bordered panel is built, with
        // an optional logo, the title and a subtitle.
        if (banner != null)
        {
            AddChild(new TextureRect
            {
                Texture = banner,
                ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
                StretchMode = TextureRect.StretchModeEnum.KeepAspectCovered,
                Position = new(14f, 32f),
                Size = new(972f, 64f),
                TextureFilter = CanvasItem.TextureFilterEnum.LinearWithMipmaps,
                ClipContents = true,
                MouseFilter = Control.MouseFilterEnum.Ignore
            });
        }
        else
        {
            Panel header = new()
            {
                Position = (new Vector2(14f, 34f)),
                Size = (new Vector2(972f, 62f)),
                MouseFilter = Control.MouseFilterEnum.Ignore
            };
            StyleBoxFlat styleBoxFlat = EstiloV3.Caixa(EstiloV3.C("fff9fb"), EstiloV3.C("e9b6c8"), 1, 6);
            styleBoxFlat.ShadowColor = EstiloV3.C("f6dbe5");
            styleBoxFlat.ShadowSize = 1;
            styleBoxFlat.ShadowOffset = new(0f, 2f);
            header.AddThemeStyleboxOverride("panel", styleBoxFlat);
            AddChild(header);
            Texture2D logo = LogoDoMercado();
            if (logo != null)
            {
                AddChild(new TextureRect
                {
                    Texture = logo,
                    ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
                    StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered,
                    TextureFilter = CanvasItem.TextureFilterEnum.LinearWithMipmaps,
                    Position = new(24f, 38f),
                    Size = new(52f, 52f),
                    MouseFilter = Control.MouseFilterEnum.Ignore
                });
            }
            Label label = ThemedWindow.MakeLabel(Lang.T("Mercado Global"), 26, true, CorTitulo());
            label.Position = new(82f, 37f);
            label.Size = new(360f, 32f);
            label.AddThemeFontOverride("font", EstiloV3.F(900, true));
            // The one-pixel text shadow is dark and half transparent on the dark theme and white
            // otherwise, so the title stands out from either background.
            label.AddThemeColorOverride("font_shadow_color", TemaEscuro() ? new(0f, 0f, 0f, 0.5f) : Colors.White);
            label.AddThemeConstantOverride("shadow_offset_y", 1);
            label.AddThemeConstantOverride("shadow_offset_x", 1);
            AddChild(label);
            Label label2 = ThemedWindow.MakeLabel(Lang.T("Compre e venda com os jogadores de Valviria Fable"), 12, false, EstiloV3.Apagado);
            label2.Position = new(83f, 69f);
            label2.Size = new(340f, 18f);
            AddChild(label2);
        }
        // Tabs share the 972 px row with 6 px gaps between them. For example, six names give (972
        // − 5·6) / 6 = 157 px per tab, placed at x = 14, 177, 340 and so on.
        float tabWidth = (972f - 6 * (NomesAbas.Length - 1)) / NomesAbas.Length;
        for (int i = 0; i < NomesAbas.Length; i++)
        {
            // Copies the loop index so each Pressed handler keeps its own tab number rather than
            // the loop variable's final value.
            int idx = i;
            Button button = Button(Lang.T(NomesAbas[i]), 14);
            button.Position = new(14f + i * (tabWidth + 6f), top + 6f);
            button.Size = new(tabWidth, 36f);
            button.ClipText = true;
            button.Pressed += delegate
            {
                AbrirAba(idx);
            };
            AddChild(button);
            botoesAba.Add(button);
        }
        // This combined text label starts hidden. AtualizarSaldos still fills its text, but the
        // visible balances are the three CaixaMoeda boxes created next.
        rotuloSaldos = ThemedWindow.MakeLabel("", 15, true, CorTitulo());
        rotuloSaldos.Position = new(314f, 40f);
        rotuloSaldos.Size = new(654f, 20f);
        rotuloSaldos.ClipText = true;
        rotuloSaldos.HorizontalAlignment = HorizontalAlignment.Right;
        rotuloSaldos.AutoTranslateMode = Node.AutoTranslateModeEnum.Disabled;
        rotuloSaldos.Visible = false;
        AddChild(rotuloSaldos);
        // Index j is the currency code used throughout the window: 0 is zeny, 1 is cash and 2 is
        // RMT. The same order drives the tooltip text here and the amounts array in
        // AtualizarSaldos.
        for (int j = 0; j < 3; j++)
        {
            paineisMoeda[j] = new CaixaMoeda
            {
                Moeda = j,
                MouseFilter = Control.MouseFilterEnum.Stop,
                TooltipText = Lang.T((j == 0) ? "Seu zeny" : ((j == 1) ? "Seu Valviria Cash" : "Suas Moedas RMT"))
            };
            AddChild(paineisMoeda[j]);
        }
        rotuloCondicoes = ThemedWindow.MakeLabel("", 11, false, UiTheme.TextDim);
        rotuloCondicoes.Position = new(596f, 654f);
        rotuloCondicoes.Size = new(390f, 18f);
        rotuloCondicoes.ClipText = true;
        rotuloCondicoes.HorizontalAlignment = HorizontalAlignment.Right;
        rotuloCondicoes.AutoTranslateMode = Node.AutoTranslateModeEnum.Disabled;
        AddChild(rotuloCondicoes);
        float filterY = top + 52f;
        float searchWidth = 244f;
        float cursorX = 14f;
        // Lays out the filter row left to right. It returns the current x and advances the cursor
        // by the width plus a 6 px gap. Starting at 14, the controls land at 14, 264, 346, 494,
        // 650 and 752, and the cursor finishes at 886, exactly where the fixed-position refresh
        // button begins.
        float NextX(float width)
        {
            float start = cursorX;
            cursorX += width + 6f;
            return start;
        }
        campoBusca = new LineEdit
        {
            PlaceholderText = Lang.T("Buscar item..."),
            TooltipText = Lang.T("Nome ou ID do item"),
            Position = new(NextX(searchWidth), filterY),
            Size = new(searchWidth, 32f),
            ClearButtonEnabled = true
        };
        EstiloV3.Campo(campoBusca, 12);
        campoBusca.TextSubmitted += delegate
        {
            RecarregarLista();
        };
        AddChild(campoBusca);
        Button searchButton = CriarBotao(Lang.T("Buscar"), delegate
        {
            RecarregarLista();
        }, true);
        DestacarBotao(searchButton);
        searchButton.Position = (new Vector2(NextX(76f), filterY));
        searchButton.Size = (new Vector2(76f, 32f));
        AddChild(searchButton);
        opcoesOrdem = new OptionButton
        {
            Position = new(NextX(142f), filterY),
            Size = new(142f, 32f),
            FocusMode = Control.FocusModeEnum.None,
            ClipText = true
        };
        opcoesOrdem.AddThemeFontOverride("font", HudStyle.Bold);
        opcoesOrdem.AddThemeFontSizeOverride("font_size", 12);
        // The order menu's item IDs, not their indexes, are the sort codes sent to the market.
        // This matters because AbrirAba lists the same codes in a different order on tab 2.
        opcoesOrdem.ItemSelected += index =>
        {
            ordemLista = opcoesOrdem.GetItemId((int)index);
            RecarregarLista();
        };
        AddChild(opcoesOrdem);
        opcoesMoeda = new OptionButton
        {
            Position = new(NextX(150f), filterY),
            Size = new(150f, 32f),
            FocusMode = Control.FocusModeEnum.None,
            ClipText = true
        };
        opcoesMoeda.AddThemeFontOverride("font", HudStyle.Bold);
        opcoesMoeda.AddThemeFontSizeOverride("font_size", 12);
        opcoesMoeda.AddItem(Lang.T("Todas as moedas"), -1);
        // Every currency item gets ID −1, so the handler below uses the selected index instead.
        // That gives 0 for all currencies, 1 for zeny, 2 for cash and 3 for RMT.
        opcoesMoeda.AddItem(Lang.T("So zeny"), -1);
        opcoesMoeda.AddItem(Lang.T("So cash"), -1);
        opcoesMoeda.AddItem(Lang.T("So RMT"), -1);
        opcoesMoeda.ItemSelected += delegate
        {
            filtroMoeda = opcoesMoeda.Selected;
            RecarregarLista();
        };
        AddChild(opcoesMoeda);
        opcoesRefino = new OptionButton
        {
            Position = new(NextX(96f), filterY),
            Size = new(96f, 32f),
            FocusMode = Control.FocusModeEnum.None,
            ClipText = true,
            TooltipText = Lang.T("Refino minimo")
        };
        opcoesRefino.AddThemeFontOverride("font", HudStyle.Bold);
        opcoesRefino.AddThemeFontSizeOverride("font_size", 12);
        opcoesRefino.AddItem(Lang.T("Refino"), 0);
        // Item index k equals refine level k. Index 0 means no minimum, so storing Selected as
        // filtroRefino yields the level directly.
        for (int k = 1; k <= 20; k++)
        {
            opcoesRefino.AddItem("+" + k + "+", k);
        }
        opcoesRefino.ItemSelected += delegate
        {
            filtroRefino = opcoesRefino.Selected;
            RecarregarLista();
        };
        AddChild(opcoesRefino);
        campoCarta = new()
        {
            PlaceholderText = Lang.T("Com carta..."),
            Position = (new Vector2(NextX(128f), filterY)),
            Size = (new Vector2(128f, 32f)),
            ClearButtonEnabled = true,
            TooltipText = Lang.T("So itens com esta carta (nome ou ID)")
        };
        EstiloV3.Campo(campoCarta, 12);
        campoCarta.TextSubmitted += delegate
        {
            RecarregarLista();
        };
        // The card filter reloads on every keystroke, not only on Enter. RecarregarLista resolves
        // the text to a card ID on each call.
        campoCarta.TextChanged += delegate
        {
            RecarregarLista();
        };
        AddChild(campoCarta);
        OptionButton[] array = new OptionButton[3] { opcoesOrdem, opcoesMoeda, opcoesRefino };
        foreach (OptionButton optionButton in array)
        {
            optionButton.FitToLongestItem = false;
            EstiloV3.Opcoes(optionButton, 12);
        }
        Button refreshButton = CriarBotao(Lang.T("Atualizar"), delegate
        {
        }, false);
        refreshButton.Position = (new Vector2(886f, filterY));
        refreshButton.Size = (new Vector2(100f, 32f));
        AddChild(refreshButton);
        // contentY = 150 + 44 = 194 and contentHeight = 684 − 194 − 44 = 446, which leaves room
        // for the footer row at 648.
        float contentY = filterY + 44f;
        float contentHeight = 684f - contentY - 40f - 4f;
        painelCategorias = new()
        {
            Position = (new Vector2(14f, contentY)),
            Size = (new Vector2(184f, contentHeight))
        };
        AddChild(painelCategorias);
        Panel item = new()
        {
            Size = painelCategorias.Size,
            MouseFilter = Control.MouseFilterEnum.Ignore
        };
        item.AddThemeStyleboxOverride("panel", UiTheme.Flat(CorFundoPainel(), CorBordaPainel(), 1, 8, false));
        painelCategorias.AddChild(item);
        TituloDoPainel(painelCategorias, Lang.T("Categorias"), 184f);
        float categoryTop = 40f;
        // The space below the 40 px panel title is split evenly among categories. With ten
        // categories, for example, each slot is (446 − 46) / 10 = 40 px, and each button is 38 px
        // tall, leaving a 2 px gap.
        float categoryHeight = (contentHeight - 46f) / Categorias.Length;
        for (int l = 0; l < Categorias.Length; l++)
        {
            int idx2 = l;
            Button button4 = CriarBotaoDeCategoria();
            button4.Icon = IconeDaCategoria(l);
            button4.ExpandIcon = false;
            button4.AddThemeConstantOverride("icon_max_width", 18);
            button4.AddThemeConstantOverride("h_separation", 6);
            button4.Position = (new Vector2(5f, categoryTop + l * categoryHeight));
            button4.Size = (new Vector2(174f, categoryHeight - 2f));
            // Choosing a category stores its index in ejw and resets ejy to 0, so the new category
            // always starts from its first page.
            button4.Pressed += delegate
            {
                ejw = idx2;
                ejy = 0;
                RecarregarLista();
            };
            painelCategorias.AddChild(button4);
            botoesCat.Add(button4);
        }
        float listX = 208f;
        float listWidth = 498f;
        Panel item2 = new()
        {
            Position = (new Vector2(listX, contentY)),
            Size = (new Vector2(listWidth, contentHeight)),
            MouseFilter = Control.MouseFilterEnum.Ignore
        };
        item2.AddThemeStyleboxOverride("panel", UiTheme.Flat(CorFundoPainel(), CorBordaPainel(), 1, 8, false));
        AddChild(item2);
        Control titleArea = new()
        {
            Position = (new Vector2(listX, contentY)),
            Size = (new Vector2(listWidth, 36f)),
            MouseFilter = Control.MouseFilterEnum.Ignore
        };
        AddChild(titleArea);
        tituloLista = TituloDoPainel(titleArea, "", listWidth);
        // The header row is 498 − 28 = 470 px wide. The extra 12 px beyond the side margins keeps
        // the header aligned with the scrolled rows, which lose width to the vertical scrollbar.
        cabecalhoColunas = new Control
        {
            Position = (new Vector2(listX + 8f, contentY + 40f)),
            Size = (new Vector2(listWidth - 16f - 12f, 24f)),
            MouseFilter = Control.MouseFilterEnum.Ignore
        };
        AddChild(cabecalhoColunas);
        Panel panel2 = new()
        {
            Size = cabecalhoColunas.Size,
            MouseFilter = Control.MouseFilterEnum.Ignore
        };
        panel2.AddThemeStyleboxOverride("panel", UiTheme.Flat(CorCabecalho(), new Color(CorBordaPainel(), 0.6f), 1, 5, false));
        cabecalhoColunas.AddChild(panel2);
        (string text, float x, float width, HorizontalAlignment alignment)[] columns =
        {
            (Lang.T("Item"), 12f, 200f, HorizontalAlignment.Left),
            (Lang.T("Quantidade"), cabecalhoColunas.Size.X - 250f, 84f, HorizontalAlignment.Center),
            (Lang.T("Preco unitario"), cabecalhoColunas.Size.X - 160f, 150f, HorizontalAlignment.Right)
        };
        foreach (var (text, columnX, columnWidth, alignment) in columns)
        {
            Label item4 = ThemedWindow.MakeLabel(text, 12, true, UiTheme.TextDim);
            item4.Position = new(columnX, 3f);
            item4.Size = new(columnWidth, 18f);
            item4.HorizontalAlignment = alignment;
            cabecalhoColunas.AddChild(item4);
            // Overwritten on every pass, so after the loop it refers to the last label created,
            // the unit price heading.
            cabecalhoPreco = item4;
        }
        // Starts 70 px below contentY, under the title and column header, and is 446 − 76 = 370 px
        // tall. Rows are added to conteudoLista, not directly to the scroll container.
        rolagemLista = new ScrollContainer
        {
            Position = (new Vector2(listX + 8f, contentY + 70f)),
            Size = (new Vector2(listWidth - 16f, contentHeight - 76f)),
            HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled
        };
        AddChild(rolagemLista);
        conteudoLista = new Control
        {
            MouseFilter = Control.MouseFilterEnum.Pass
        };
        rolagemLista.AddChild(conteudoLista);
        float bottomY = 648f;
        rotuloContagem = ThemedWindow.MakeLabel("", 13, true);
        rotuloContagem.Position = new(18f, bottomY + 5f);
        rotuloContagem.Size = new(224f, 20f);
        rotuloContagem.AutoTranslateMode = Node.AutoTranslateModeEnum.Disabled;
        AddChild(rotuloContagem);
        // pagerX = 208 + 249 − 115 = 342. The previous button sits at 342, the page label at 382
        // and the next button at 342 + 194 = 536, centring the pager under the list column.
        float pagerX = listX + listWidth / 2f - 115f;
        botaoAnterior = CriarBotao("<", delegate
        {
            if (ejy > 0)
            {
                ejy -= 1;
                RecarregarLista();
            }
        }, false);
        botaoAnterior.Position = new(pagerX, bottomY);
        botaoAnterior.Size = new(36f, 28f);
        AddChild(botaoAnterior);
        rotuloPagina = ThemedWindow.MakeLabel("", 12, true);
        rotuloPagina.Position = new(pagerX + 40f, bottomY + 4f);
        rotuloPagina.Size = new(150f, 20f);
        rotuloPagina.HorizontalAlignment = HorizontalAlignment.Center;
        rotuloPagina.AutoTranslateMode = Node.AutoTranslateModeEnum.Disabled;
        AddChild(rotuloPagina);
        botaoProxima = CriarBotao(">", delegate
        {
            // Moves forward only while another page exists. With _porPag 20 and totalLinhas 45,
            // page 0 can advance to 1 (20 < 45) and page 1 to 2 (40 < 45), but page 2 stops
            // because 60 ≥ 45.
            if ((ejy + 1) * _porPag < totalLinhas)
            {
                ejy += 1;
                RecarregarLista();
            }
        }, false);
        botaoProxima.Position = new(pagerX + 148f + 46f, bottomY);
        botaoProxima.Size = new(36f, 28f);
        AddChild(botaoProxima);
        // Occupies the same spot as rotuloContagem, 318 px wide up to the pager. MostrarMensagem
        // hides the count label whenever a message is shown.
        rotuloMensagem = ThemedWindow.MakeLabel("", 12, true);
        rotuloMensagem.Position = new(18f, bottomY + 5f);
        rotuloMensagem.Size = new(pagerX - 14f - 10f, 20f);
        rotuloMensagem.ClipText = true;
        rotuloMensagem.AutoTranslateMode = Node.AutoTranslateModeEnum.Disabled;
        AddChild(rotuloMensagem);
        painelDetalhes = new Control
        {
            Position = new(716f, contentY),
            Size = new(270f, contentHeight)
        };
        AddChild(painelDetalhes);
        AtualizarSaldos();
    }

    /// <summary>
    /// Tab buttons are toggle buttons. AbrirAba sets their pressed state directly so exactly one
    /// tab appears selected.
    /// </summary>
    private Button Button(string text, int fontSize)
    {
        Button button = new()
        {
            Text = text,
            ToggleMode = true,
            FocusMode = Control.FocusModeEnum.None
        };
        button.AutoTranslateMode = Node.AutoTranslateModeEnum.Disabled;
        EstiloV3.Aba(button, fontSize);
        return button;
    }

    private Button CriarBotaoDeCategoria()
    {
        Button button = new()
        {
            ToggleMode = true,
            FocusMode = Control.FocusModeEnum.None,
            MouseDefaultCursorShape = Control.CursorShape.PointingHand,
            Alignment = HorizontalAlignment.Left,
            AutoTranslateMode = Node.AutoTranslateModeEnum.Disabled
        };
        button.ClipText = true;
        button.AddThemeFontOverride("font", HudStyle.Bold);
        button.AddThemeFontSizeOverride("font_size", 12);
        // The normal style is transparent, so unselected categories look like plain list text. The
        // pressed style adds a 4 px accent bar on the left.
        StyleBoxFlat styleboxFlat = UiTheme.Flat(new Color(0f, 0f, 0f, 0f), default(Color), 0, 6, false);
        styleboxFlat.ContentMarginLeft = 8f;
        StyleBoxFlat styleboxFlat2 = UiTheme.Flat(CorSobMouse(), default(Color), 0, 6, false);
        styleboxFlat2.ContentMarginLeft = 8f;
        StyleBoxFlat styleboxFlat3 = UiTheme.Flat(CorEscolhido(), CorDestaque(), 1, 6, false);
        styleboxFlat3.ContentMarginLeft = 8f;
        styleboxFlat3.BorderWidthLeft = 4;
        button.AddThemeStyleboxOverride("normal", styleboxFlat);
        button.AddThemeStyleboxOverride("hover", styleboxFlat2);
        button.AddThemeStyleboxOverride("pressed", styleboxFlat3);
        // hover_pressed reuses the pressed style so the selected category keeps its highlight
        // while the mouse is over it.
        button.AddThemeStyleboxOverride("hover_pressed", styleboxFlat3);
        button.AddThemeStyleboxOverride("focus", new StyleBoxEmpty());
        // The same ink colour is set for all four states, so text colour never changes with hover
        // or selection. Only the background shows state.
        string[] array = new string[4] { "font_color", "font_hover_color", "font_pressed_color", "font_hover_pressed_color" };
        foreach (string text in array)
        {
            button.AddThemeColorOverride(text, EstiloV3.Tinta);
        }
        button.AddThemeFontOverride("font", EstiloV3.F(800, false));
        return button;
    }
    /// <summary>
    /// Returns early before the window is built. Otherwise it rewrites the balance text, resizes
    /// and repositions the three currency boxes, and refreshes the offer and proposal limits line.
    /// The zeny balance comes from the Zeny delegate, or 0 when none is set.
    /// </summary>
    private void AtualizarSaldos()
    {
        if (rotuloSaldos == null)
        {
            return;
        }
        rotuloSaldos.Text = Lang.F("Zeny: {0}  -  Cash: {1}  -  RMT: {2}",
            (Zeny?.Invoke() ?? 0L).ToString("N0"),
            saldoCash.ToString("N0"),
            saldoRmt.ToString("N0"));
        float right = 972f;
        long[] amounts = new long[3]
        {
            Zeny?.Invoke() ?? 0L,
            saldoCash,
            saldoRmt
        };
        // Boxes are placed right to left from x = 972, RMT first. Each box's width comes from its
        // measured value text at size 16, plus the currency name at size 12, plus 52 px of
        // padding. For example, a 120 px RMT box sits at 852, and the cash box then ends at 844.
        for (int i = 2; i >= 0; i--)
        {
            CaixaMoeda vm = paineisMoeda[i];
            if (vm == null)
            {
                continue;
            }
            vm.Valor = amounts[i].ToString("N0");
            float width = EstiloV3.F(900, false).GetStringSize(vm.Valor, HorizontalAlignment.Left, -1f, 16).X + EstiloV3.F(800, false).GetStringSize(NomeMoeda(i), HorizontalAlignment.Left, -1f, 12).X + 52f;
            vm.Size = new(width, 34f);
            vm.Position = new(right - width, 47f);
            right -= width + 8f;
            vm.QueueRedraw();
        }
        rotuloCondicoes.Text = Lang.F("Ofertas {0}/{1}  ·  Propostas {2}/{3}  ·  Taxa {4}% (RMT sem taxa)  ·  Validade {5} dias", suasOfertas, maxOfertas, suasPropostas, maxPropostas, taxaPct, diasOferta);
    }
    /// <summary>
    /// An empty message clears the line and shows the item count again. Any non-empty message hides
    /// the count. Success is shown in green and failure in red.
    /// </summary>
    private void MostrarMensagem(string message, bool success)
    {
        if (rotuloMensagem == null)
        {
            return;
        }
        rotuloMensagem.Text = message;
        if (rotuloContagem != null)
        {
            rotuloContagem.Visible = string.IsNullOrEmpty(message);
        }
        rotuloMensagem.AddThemeColorOverride("font_color", success ? new(0.15f, 0.55f, 0.2f, 1f) : new(0.8f, 0.2f, 0.2f, 1f));
    }
    /// <summary>
    /// Switching tabs resets the category, the page, the selected row and pedidoNovo, then rebuilds
    /// the sort menu for that tab. It hides the filters that apply only to the browse tabs and
    /// clears the search before reloading.
    /// </summary>
    private void AbrirAba(int tab)
    {
        abaAberta = tab;
        ejw = 0;
        ejy = 0;
        linhaEscolhida = null;
        pedidoNovo = false;
        for (int i = 0; i < botoesAba.Count; i++)
        {
            // SetPressedNoSignal changes the toggle without emitting signals, so selecting the tab
            // here does not re-enter this method through the button's handlers.
            botoesAba[i].SetPressedNoSignal(i == tab);
        }
        opcoesOrdem.Clear();
        if (tab == 0)
        {
            opcoesOrdem.AddItem(Lang.T("Menor preco"), 0);
            opcoesOrdem.AddItem(Lang.T("Maior preco"), 1);
            opcoesOrdem.AddItem(Lang.T("Mais recentes"), 2);
            opcoesOrdem.AddItem(Lang.T("Maior refino"), 3);
        }
        else if (tab == 2)
        {
            // On tab 2 the first entry has ID 1, so the default sort becomes ordemLista 1, the
            // highest price, rather than code 0 as on tab 0.
            opcoesOrdem.AddItem(Lang.T("Maior preco"), 1);
            opcoesOrdem.AddItem(Lang.T("Menor preco"), 0);
            opcoesOrdem.AddItem(Lang.T("Mais recentes"), 2);
            opcoesOrdem.AddItem(Lang.T("Maior quantidade"), 3);
        }
        // Tabs without sort entries leave the menu empty and ordemLista at 0.
        ordemLista = 0;
        if (opcoesOrdem.ItemCount > 0)
        {
            opcoesOrdem.Select(0);
            ordemLista = opcoesOrdem.GetItemId(0);
        }
        // Categories, sort, currency, refine and card filters are shown only on tabs 0 and 2. The
        // search box stays visible on every tab but is editable only on tabs 0 to 2.
        bool flag = tab == 0 || tab == 2;
        painelCategorias.Visible = flag;
        opcoesOrdem.Visible = flag;
        opcoesMoeda.Visible = flag;
        opcoesRefino.Visible = flag;
        campoCarta.Visible = flag;
        campoBusca.Editable = tab is >= 0 and <= 2;
        campoBusca.Text = "";
        MostrarMensagem("", true);
        RecarregarLista();
    }
    /// <summary>
    /// Turns the search box into the item token of a list command. Empty text gives "-", and text
    /// that parses as an integer is sent as one ID, so "007" becomes "7". Other text is matched
    /// against the given IDs by digits or by lower-cased exact name. Up to 30 matches are sent
    /// comma-separated, and "0" is sent when nothing matches.
    /// </summary>
    private string FiltroDaBusca(HashSet<int> ids)
    {
        string text = Buscar(campoBusca.Text.Trim());
        if (text == "")
        {
            return "-";
        }
        if (int.TryParse(text, out var result))
        {
            return result.ToString();
        }
        // Only the search text goes through accent stripping. The item name is only lower-cased
        // before Contains is called.
        List<int> list = ids.Where((int t2) => t2.ToString().Contains(text) || EvneVik.Core.Database.Itens.NomeExato(t2, NomeParaBusca(t2)).ToLowerInvariant().Contains(text)).Take(30).ToList();
        if (list.Count != 0)
        {
            return string.Join(",", list);
        }
        return "0";
    }
    /// <summary>
    /// Lower-cases the text, decomposes it to Unicode FormD and drops the non-spacing marks, so
    /// "Poção" becomes "pocao". Null input gives an empty string.
    /// </summary>
    private static string Buscar(string value)
    {
        string normalized = (value ?? "").ToLowerInvariant().Normalize(System.Text.NormalizationForm.FormD);
        System.Text.StringBuilder stringBuilder = new System.Text.StringBuilder();
        string text = normalized;
        for (int i = 0; i < text.Length; i++)
        {
            char ch = text[i];
            if (System.Globalization.CharUnicodeInfo.GetUnicodeCategory(ch) != System.Globalization.UnicodeCategory.NonSpacingMark)
            {
                stringBuilder.Append(ch);
            }
        }
        return stringBuilder.ToString();
    }
    /// <summary>
    /// Refreshes the balances, resolves the card filter text to an ID, and sends the command for
    /// the open tab. The currency, refine and card filters are sent as plain numbers. For example,
    /// tab 0 with ejw 3, sort 2, ejy 1, no search, all currencies, refine +5 and no card sends
    /// "lista 0 3 2 1 - 0 5 0".
    /// </summary>
    private void RecarregarLista()
    {
        AtualizarSaldos();
        string text = campoCarta?.Text.Trim() ?? "";
        filtroCarta = ((text == "") ? 0 : BuscarCarta(text));
        // An unresolved card name leaves filtroCarta at 0, which disables the filter. The warning
        // appears only on the tabs that show the card field.
        if (text != "" && filtroCarta == 0 && abaAberta is 0 or 2)
        {
            MostrarMensagem(Lang.T("Carta nao encontrada: o filtro de carta ficou desligado."), false);
        }
        string filters = $" {filtroRefino} {filtroCarta}";
        switch (abaAberta)
        {
            case 0:
                MercadoWindow.Enviar?.Invoke($"lista 0 {ejw} {ordemLista} {ejy} {FiltroDaBusca(vistos)} {filtroMoeda}{filters}");
                break;
            case 2:
                MercadoWindow.Enviar?.Invoke($"lista 1 {ejw} {ordemLista} {ejy} {FiltroDaBusca(pendentes)} {filtroMoeda}{filters}");
                break;
            case 3:
                MercadoWindow.Enviar?.Invoke("minhas");
                break;
            case 4:
                MercadoWindow.Enviar?.Invoke("vendas");
                break;
            case 5:
                MercadoWindow.Enviar?.Invoke("propostas");
                break;
            // Tab 1 sends nothing. It fills the view from the backpack instead of from a market
            // reply.
            case 1:
                LoadBackpackItems();
                break;
        }
    }
    /// <summary>
    /// Converts the open tab to the reply kind it expects. Tab 0 expects 0, tab 2 expects 1, and
    /// tabs 3 to 5 expect 2 to 4. A reply whose listaRecebida is different is ignored, and linhas
    /// is left untouched.
    /// </summary>
    private void ConcluirListaRecebida()
    {
        int listKind;
        switch (abaAberta)
        {
            case 0:
                listKind = 0;
                break;
            case 2:
                listKind = 1;
                break;
            case 3:
                listKind = 2;
                break;
            case 4:
                listKind = 3;
                break;
            case 5:
                listKind = 4;
                break;
            default:
                listKind = -1;
                break;
        }
        int expected = listKind;
        if (listaRecebida != expected)
        {
            return;
        }
        linhasMinhas.Clear();
        linhasMinhas.AddRange(linhas);
        linhas.Clear();
        // Kinds 2 and above (tabs 3 to 5) are requested without a page number, so the total is
        // simply the number of rows received. Kinds 0 and 1 keep whatever totalLinhas was set to
        // before this call.
        if (listaRecebida >= 2)
        {
            totalLinhas = linhasMinhas.Count;
        }
        if (linhaEscolhida != null)
        {
            // Looks up the previously selected offer by id in the new rows. It stays selected if
            // it is still listed and becomes null if it is gone.
            linhaEscolhida = linhasMinhas.FirstOrDefault((MercadoWindow.Oferta offer) => offer.id == linhaEscolhida.id);
        }
        RefreshList();
    }
}
