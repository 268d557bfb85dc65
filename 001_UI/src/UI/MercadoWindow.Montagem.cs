/*
 * Builds the market window's detail panel from abaAberta, linhaEscolhida and pedidoNovo, stacking
 * controls downward by advancing alturaDetalhes after each one. Montar chooses among the tab-2
 * request intro or form, a per-tab hint when nothing is selected, or a detail layout keyed by the
 * chosen row's tipo. Each detail branch creates one small state object and passes its methods as
 * callbacks to spins, buttons and text fields, so later edits update that object rather than the
 * window. Seletor draws the currency buttons used by the listing and new-request forms. BuscarItem
 * and BuscarCarta turn typed text into an item id, with 0 meaning not found.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using EvneVik.Core;
using EvneVik.Data;
using EvneVik.Game;

namespace EvneVik.UI
{
	// Janela do Mercado: monta o conteudo da aba aberta ou o detalhe da oferta escolhida.
	public partial class MercadoWindow : ThemedWindow
	{
		// Monta a aba aberta; com uma oferta escolhida, mostra o detalhe dela e as acoes possiveis.
		private void Montar()
		{
			// The Zeny callback, if set, runs at the start of every build.
			if (Zeny != null)
				Zeny();
			// Tab 2 with no row selected, or with pedidoNovo set, never reaches the shared detail
			// code: it shows either the form or the intro and returns. A row selected on tab 2
			// falls through to the switch below.
			if (abaAberta == 2)
			{
				if (pedidoNovo || linhaEscolhida == null)
				{
					if (pedidoNovo)
						MontarPedidoNovo();
					else
					{
						Texto(Lang.T("Pedido de Compra"), 14, true, null, 18);
						Texto(Lang.F("Peca um item pelo preco que voce quer pagar, em zeny ou cash. O valor fica reservado ate alguem vender (ou o pedido vencer em {0} dias).", diasOferta), 11, false, UiTheme.TextDim, 76);
						// The button sets the flag and rebuilds, so the next Montar takes the
						// MontarPedidoNovo path.
						Button(Lang.T("Criar pedido"), () => { pedidoNovo = true; Montar(); }, true);
						Texto(Lang.T("Ou clique num pedido da lista para vender o seu item para ele."), 11, false, UiTheme.TextDim, 40);
					}
					return;
				}
			}
			if (linhaEscolhida == null)
			{
				// Espaco do boneco, para o texto abaixo nao subir por cima dele.
				conteudoDetalhes.AddChild(new AvatarView { Position = new Vector2(85, alturaDetalhes + 10), Size = new Vector2(100, 92), VistaDefinida = true, MouseFilter = MouseFilterEnum.Ignore });
				// Moves the layout cursor below the avatar space added above, so the hint starts
				// under it.
				alturaDetalhes += 116;
				// Tab 2 cannot reach here with no row selected, so the final branch covers every
				// tab other than 0, 1, 2, 3 and 5.
				string dica = abaAberta == 0 ? Lang.T("Clique numa oferta para ver o item e comprar.")
					: abaAberta == 1 ? Lang.T("Clique num item da mochila para anunciar.")
					: abaAberta == 3 ? Lang.T("Clique numa oferta ou pedido seu para cancelar.")
					: abaAberta == 5 ? Lang.T("Clique numa proposta para aceitar, recusar ou desistir.")
					: Lang.F("Quando voce vende, recebe o zeny pelo correio (RODEX) ou o cash direto na conta, ja descontada a taxa de {0}%.", taxaPct);
				Texto(dica, 12, false, UiTheme.TextDim, 80);
				return;
			}
			Oferta o = linhaEscolhida;
			AddItemHeader(o.itemId, ItemTitle(o), o.Item());
			// No default case: an unknown tipo leaves only the item header and price line.
			switch (o.tipo)
			{
				case 'O':
					Texto(Lang.T("Vendedor"), o.MinhaOferta ? Lang.T("voce") : o.Vendedor);
					Texto(Lang.T("Disponivel"), "x" + o.Amount);
					Texto(Lang.T("Validade"), Dias(o.Validade));
					if (o.cartas.Any(c => c != 0))
						Texto(Lang.T("Cartas: ") + string.Join(", ", o.cartas.Where(c => c != 0).Select(c => ItemDb.DisplayName(c, true))), 11, false, null, 34);
					AddSeparator();
					// Preco unitario, nao o total da oferta.
					var rotUnit = ThemedWindow.MakeLabel(Lang.T("Preco unitario"), 12, false, UiTheme.TextDim);
					rotUnit.Position = new Vector2(12, alturaDetalhes + 4); rotUnit.Size = new Vector2(110, 20);
					conteudoDetalhes.AddChild(rotUnit);
					LayoutPreco(conteudoDetalhes, o.Preco, o.Moeda, 256, alturaDetalhes);
					alturaDetalhes += 32;
					LinhaPreco(ItemTitle(o), o.Moeda);
					if (o.MinhaOferta)
						Button(Lang.T("Cancelar oferta"), CancelarNoServidor, false);
					else
					{
						// Comprador starts at quantity 1, so the total shown first is one unit's
						// price; comp.Este.linhaEscolhida is the same row as o.
						var comp = new Comprador { Este = this, quantidade = 1, total = null };
						if (comp.Este.linhaEscolhida.Amount > 1)
							Spin(Lang.T("Quantidade"), comp.Este.linhaEscolhida.Amount, 1, comp.MudouQuantidade);
						comp.total = LinhaPreco(Lang.T("Preco total"), comp.Este.linhaEscolhida.Moeda);
						// Fills the total line once now; the Comprador's quantity callback holds
						// the total delegate for any update after a spin change.
						comp.total(comp.Este.linhaEscolhida.Preco * comp.quantidade);
						var bc = Button(Lang.T("Comprar item"), comp.Comprar, true);
						bc.Size = new Vector2(246, 42);
						bc.AddThemeFontSizeOverride("font_size", 16);
						alturaDetalhes += 6;
						Texto(Lang.T("O item vai direto para a sua mochila."), 11, false, UiTheme.TextDim, 30);
						// Proposta de preco, so para itens de 2 ou mais.
						if (o.Preco >= 2)
						{
							// Both values round the percentage up. For example, if Preco is 1000
							// and propostaMinimaPct is 70, total is (70000+99)/100 = 700, and piso
							// is max(700, 900) = 900, so the 90% rule wins.
							var np = new Negociar { Este = this, total = (o.Preco * propostaMinimaPct + 99) / 100,
								piso = Math.Max((o.Preco * propostaMinimaPct + 99) / 100, o.Preco * 9 / 10), proposta = 1, total0 = null };
							alturaDetalhes += 6;
							Texto(Lang.T("Fazer uma proposta"), 13, true, null, 18);
							Texto(Lang.F("Ofereca menos (a partir de {0}% do preco). O valor fica reservado; se o vendedor recusar ou nao responder em {1} dias, volta para voce.", propostaMinimaPct, diasProposta), 10, false, UiTheme.TextDim, 52);
							// The quantity spin appears only when the offer holds more than one
							// unit; otherwise the Negociar object keeps whatever quantity it was
							// created with.
							if (np.Este.linhaEscolhida.Amount > 1)
								Spin(Lang.T("Quantidade"), np.Este.linhaEscolhida.Amount, 1, np.MudouQuantidade);
							// The spin is built from Preco-1 and np.piso, keeping a proposal below
							// the asking price and not under the floor computed above.
							Spin(Lang.T("Sua proposta por unidade"), np.Este.linhaEscolhida.Preco - 1, np.piso, np.MudouProposta);
							np.total0 = Texto("", 11, true, EstiloV3.C("c96a14"), 18);
							// Atualizar runs after total0 exists so it has a label to fill.
							np.Atualizar();
							Button(Lang.T("Enviar proposta"), np.Enviar, false);
						}
					}
					break;
				case 'F':
					Texto(o.MinhaOferta ? Lang.F("Sua proposta para {0}", o.Vendedor) : Lang.F("Proposta de {0}", o.Vendedor), 12, true);
					Texto(Lang.F("Quantidade: {0}  -  vence em {1}", o.Amount, Dias(o.Validade)));
					Texto(Lang.T("Proposta por unidade"), 11, true, UiTheme.TextDim, 16);
					IconeMoeda(conteudoDetalhes, o.Moeda, 260, alturaDetalhes + 3);
					Texto(Preco(o.Preco, o.Moeda), 16, true, CorMoeda(o.Moeda), 22).Size = new Vector2(184, 22);
					Texto(Lang.F("Preco da oferta: {0} cada", Preco(o.PrecoOferta, o.Moeda)), 11, false, UiTheme.TextDim, 18);
					Texto(Lang.F("Total: {0}", Preco(o.Preco * o.Amount, o.Moeda)), 13, true);
					LinhaPreco(ItemTitle(o), o.Moeda);
					if (o.MinhaOferta)
					{
						Texto(Lang.T("O valor fica reservado ate o vendedor responder."), 11, false, UiTheme.TextDim, 30);
						Button(Lang.T("Desistir da proposta"), RecusarProposta, false);
					}
					else
					{
						var taxa = new Taxa { Este = this, qTotal = o.Preco * o.Amount };
						// Integer division truncates the fee. For example, a total of 1999 at 5%
						// gives 99, and the seller is shown 1900.
						long desconto = taxa.qTotal * AliqOfertaOuPedido(o.Moeda) / 100;
						Texto(AliqOfertaOuPedido(o.Moeda) == 0 ? Lang.F("Voce recebe: {0} (sem taxa)", Preco(taxa.qTotal, o.Moeda)) : Lang.F("Voce recebe: {0} (taxa de {1}%)", Preco(taxa.qTotal - desconto, o.Moeda), AliqOfertaOuPedido(o.Moeda)), 12, true, new Color(0.15f, 0.55f, 0.2f), 36);
						Button(Lang.T("Aceitar"), taxa.Aceitar, true);
						Button(Lang.T("Recusar"), Recusar, false);
						Texto(Lang.T("Aceitando, o item sai da sua oferta e vai pelo correio para quem propos."), 10, false, UiTheme.TextDim, 30);
					}
					break;
				case 'P':
					Texto(Lang.F("Quem pediu: {0}", o.MinhaOferta ? Lang.T("voce") : o.Vendedor));
					Texto(Lang.F("Quer: {0}  -  vence em {1}", o.Amount, Dias(o.Validade)));
					// A request that names a minimum refine or a card takes the stricter matching
					// path below.
					bool ccard = o.refino > 0 || o.Carta > 0;
					if (o.refino > 0) Texto(Lang.F("Refino: +{0} ou mais", o.refino), 12, true, EstiloV3.Marinho);
					if (o.Carta > 0) Texto(Lang.F("Com a carta: {0}", ItemDb.DisplayName(o.Carta, true)), 12, true, EstiloV3.Marinho, 34);
					// O preco de cada unidade vai em destaque.
					Texto(Lang.T("Paga por unidade"), 11, true, UiTheme.TextDim, 16);
					IconeMoeda(conteudoDetalhes, o.Moeda, 260, alturaDetalhes + 3);
					Texto(Preco(o.Preco, o.Moeda), 16, true, CorMoeda(o.Moeda), 22).Size = new Vector2(184, 22);
					LinhaPreco(ItemTitle(o), o.Moeda);
					if (o.MinhaOferta)
						Button(Lang.T("Cancelar pedido"), CancelarPedido, false);
					else
					{
						var dar = new Entregar { Este = this };
						// A missing Mochila callback counts as an empty bag, which leads to the
						// "not in your bag" message.
						IEnumerable<InvItem> itens = Mochila?.Invoke() ?? Enumerable.Empty<InvItem>();
						// With a refine or card requirement, an unequipped item qualifies if its
						// refine is at least the minimum and, when a card is required, its
						// non-zero cards are exactly that one card. The lowest refine, then the
						// lowest grade, is picked. Without a requirement, only a plain unequipped
						// item qualifies (no cards, refine 0, grade 0, no options), and the
						// largest stack is picked.
						dar.item = ccard ? itens.Where(it => it.ItemId == o.itemId && it.Refine >= o.refino && (o.Carta <= 0 || it.Cards.Where(c => c > 0).SequenceEqual(new[] { o.Carta })) && !it.IsEquipped).OrderBy(it => it.Refine).ThenBy(it => it.Grade).FirstOrDefault()
							: itens.Where(it => it.ItemId == o.itemId && !it.Cards.Any(c => c > 0) && it.Refine == 0 && it.Grade == 0 && !it.TemOpcoes && !it.IsEquipped).OrderByDescending(it => it.Amount).FirstOrDefault();
						if (dar.item == null)
							Texto(ccard ? Lang.T("Voce nao tem na mochila um desses que cumpra o pedido (refino e carta), desequipado.") : Lang.T("Voce nao tem esse item na mochila (sem refino, cartas ou encantamentos e desequipado)."), 11, false, new Color(0.8f, 0.2f, 0.2f), 50);
						else
						{
							if (ccard)
							{
								// O item vai inteiro, com as outras cartas e opcoes dele; avisa antes.
								var outros = dar.item.Cards.Where(c => c != o.Carta).Select(c => ItemDb.DisplayName(c, true)).ToList();
								Texto(Lang.F("Vai o seu: {0}", (dar.item.Refine > 0 ? "+" + dar.item.Refine + " " : "") + ItemDb.DisplayName(dar.item.ItemId, true)), 11, true, null, 18);
								if (outros.Count > 0 || dar.item.TemOpcoes)
									Texto(Lang.T("Atencao: o item vai inteiro, com todas as cartas e encantamentos dele."), 10, false, new Color(0.8f, 0.45f, 0.1f), 30);
							}
							// The amount that can be sold is capped by both sides. For example, a
							// request for 10 when you hold 4 gives 4. The spin is only shown when
							// more than one unit is possible.
							int max = Math.Min(dar.Este.linhaEscolhida.Amount, dar.item.Amount);
							dar.quantidade = max;
							dar.aviso = null;
							if (max > 1)
								Spin(Lang.F("Quantidade (voce tem {0})", dar.item.Amount), max, max, dar.MudouQuantidade);
							// aviso is created before Atualizar so the first update has a label to
							// write to.
							dar.aviso = Texto("", 12, true, new Color(0.15f, 0.55f, 0.2f), 36);
							dar.Atualizar();
							Button(Lang.T("Vender para o pedido"), dar.Vender, true);
						}
					}
					break;
				case 'H':
					Texto(o.MeuComprar ? Lang.F("Voce vendeu para {0}", o.Vendedor) : Lang.F("Voce comprou de {0}", o.Vendedor), 12, true);
					Texto(Lang.F("Quantidade: {0}", o.Amount));
					IconeMoeda(conteudoDetalhes, o.Moeda, 260, alturaDetalhes + 1);
					Texto(Lang.F("Valor: {0}", Preco(o.Preco, o.Moeda)), 11, false, null, 18).Size = new Vector2(184, 18);
					// Only the selling side sees the fee and the net amount, which is Preco minus
					// Imposto.
					if (o.MeuComprar)
						Texto(Lang.F("Taxa: {0}  -  recebido: {1}", Preco(o.Imposto, o.Moeda), Preco(o.Preco - o.Imposto, o.Moeda)), 11, false, null, 34);
					Texto(Lang.F("Ha {0}", Dias(o.Validade)), 11, false, UiTheme.TextDim, 18);
					break;
				case 'I':
					// moeda 1 matches Seletor's default marked button (index 1, Cash), so the form
					// and the buttons agree before any click.
					var anuncio = new Vender { Este = this, quantidade = o.Amount, moeda = 1, preco = 0, aviso = null };
					if (anuncio.Este.linhaEscolhida.Amount > 1)
						Spin(Lang.F("Quantidade (voce tem {0})", anuncio.Este.linhaEscolhida.Amount), anuncio.Este.linhaEscolhida.Amount, anuncio.Este.linhaEscolhida.Amount, anuncio.MudouQuantidade);
					Seletor(new Action<int>(anuncio.MudouMoeda));
					Spin(Lang.T("Preco por unidade"), 2000000000, 1, anuncio.MudouPreco);
					LinhaPreco(ItemTitle(o), anuncio.moeda);
					// preco is set to 1 before the first Atualizar, so the initial summary
					// reflects a price of 1 rather than the 0 the object was created with.
					anuncio.preco = 1;
					anuncio.aviso = Texto("", 12, true, new Color(0.15f, 0.55f, 0.2f), 36);
					anuncio.Atualizar();
					Button(Lang.T("Anunciar"), anuncio.Anunciar, true);
					Texto(Lang.F("A oferta fica {0} dias no mercado. Se ninguem comprar, o item volta pelo correio.", diasOferta), 11, false, UiTheme.TextDim, 50);
					break;
			}
		}

		// Seletor de moeda: tres botoes (Zeny, Cash, RMT), um marcado; a escolha vai para aoTrocar.
		private void Seletor(Action<int> aoTrocar, int marcado = 1)
		{
			var grupo = new GrupoMoeda { aoTrocar = aoTrocar };
			Texto(Lang.T("Moeda"), 11, true, UiTheme.TextDim, 16);
			grupo.botoes = new Button[] { Button(Lang.T("Zeny"), 12), Button(Lang.T("Cash"), 12), Button(Lang.T("RMT"), 12) };
			// Three buttons share 242 px with 4 px gaps: each is about 80.67 px wide, they start
			// at 10, 94.67 and 179.33, and the last ends at 260.
			float MBMoeda = (250 - 8) / 3f;
			for (int QSeletor = 0; QSeletor < grupo.botoes.Length; QSeletor++)
			{
				// Each CMoeda keeps its own index, so the Pressed handler knows which currency it
				// stands for without relying on the loop variable.
				var M = new CMoeda { grupo = grupo, moeda = QSeletor };
				var b = M.grupo.botoes[QSeletor];
				// Corta o rotulo para caber no botao.
				b.ClipText = true;
				b.Position = new Vector2(10 + QSeletor * (MBMoeda + 4), alturaDetalhes);
				b.Size = new Vector2(MBMoeda, 28);
				// Marks the starting button without firing Pressed, so the aoTrocar callback is
				// not called during the build.
				b.SetPressedNoSignal(QSeletor == marcado);
				b.Pressed += M.Marcar;
				conteudoDetalhes.AddChild(b);
			}
			alturaDetalhes += 34;
		}

		// Formulario de um pedido de compra novo.
		private void MontarPedidoNovo()
		{
			// NovoPedido holds the form state; its fields are reset below before any callback is
			// connected or Atualizar runs.
			var voltar = new NovoPedido { este = this };
			Texto(Lang.T("Novo pedido de compra"), 14, true, null, 18);
			Texto(Lang.T("Item (nome ou ID)"), 11, true, UiTheme.TextDim, 16);
			var campo = new LineEdit { PlaceholderText = Lang.T("ex.: 607 ou Ygg"), Position = new Vector2(10, alturaDetalhes), Size = new Vector2(250, 28) };
			EstiloV3.Campo(campo, 12);
			conteudoDetalhes.AddChild(campo);
			alturaDetalhes += 34;
			voltar.onde = Texto("", 12, true, corLaranja, 34);
			voltar.max = 0;
			voltar.quantidade = 1;
			voltar.qtd = 1;
			voltar.refino = 0;
			voltar.carta = 0;
			voltar.proposta = 1;
			voltar.proposta0 = null;
			campo.TextChanged += voltar.MudouItem;
			Spin(Lang.T("Quantidade"), 30000, 1, voltar.MudouQuantidade);
			// After creation the spin's minimum and value are forced to 0, so refine 0 ("any") is
			// the default.
			var refino = Spin(Lang.T("Refino minimo (equipamento; 0 = qualquer)"), 20, 0, voltar.MudouRefino);
			refino.MinValue = 0;
			refino.Value = 0;
			Texto(Lang.T("Carta exigida (nome ou ID; vazio = qualquer)"), 11, true, UiTheme.TextDim, 16);
			voltar.cartaCampo = new LineEdit { PlaceholderText = Lang.T("ex.: Carta Thara Frog"), Position = new Vector2(10, alturaDetalhes), Size = new Vector2(250, 28) };
			EstiloV3.Campo(voltar.cartaCampo, 12);
			conteudoDetalhes.AddChild(voltar.cartaCampo);
			alturaDetalhes += 32;
			voltar.carta0 = Texto("", 11, true, corLaranja, 18);
			voltar.cartaCampo.TextChanged += voltar.MudouCarta;
			Seletor(new Action<int>(voltar.MudouMoeda));
			Spin(Lang.T("Preco por unidade"), 2000000000, 1, voltar.MudouPreco);
			voltar.proposta0 = Texto("", 13, true);
			// Atualizar runs once after proposta0 exists, so the summary label starts filled.
			voltar.Atualizar();
			Button(Lang.T("Criar pedido"), voltar.Criar, true);
			Button(Lang.T("Voltar"), voltar.Voltar, false);
		}

		// Carta digitada: aceita o ID ou o nome; pelo nome, so itens que sao cartas. Retorna 0 se nao achar.
		private static int BuscarCarta(string texto)
		{
			string t = texto.Trim();
			// Blank input, or input that is only whitespace, means "no card".
			if (t == "") return 0;
			int id;
			// A numeric input is accepted if ItemDb knows the id, even if that item is not a card.
			if (int.TryParse(t, out id))
				return ItemDb.Get(id) != null ? id : 0;
			// O nome exato (com ou sem "carta " na frente) vence; senao fica o nome mais curto que contem o texto.
			string u = Buscar(t);
			ItemInfo melhor = null;
			foreach (var info in ItemDb.All)
			{
				if (string.IsNullOrEmpty(info.Name)) continue;
				string nome = Buscar(info.Name);
				// Only names whose Buscar form contains "carta" or "card" are considered.
				if (!nome.Contains("carta") && !nome.Contains("card")) continue;
				if (nome == u || nome == "carta " + u)
					return info.Id;
				if (nome.Contains(u))
				{
					// The strict < keeps the first item found among names of equal length.
					if (melhor == null || info.Name.Length < melhor.Name.Length)
						melhor = info;
				}
			}
			return melhor == null ? 0 : melhor.Id;
		}

		// Item digitado: aceita o ID ou o nome; o nome exato vence, senao o mais curto que contem o texto.
		// Retorna 0 se nao achar.
		private static int BuscarItem(string texto)
		{
			string t = texto.Trim();
			if (t == "") return 0;
			int id;
			// As in BuscarCarta, a number is returned only if ItemDb has that id; a numeric string
			// is never matched against names.
			if (int.TryParse(t, out id))
				return ItemDb.Get(id) != null ? id : 0;
			string u = Buscar(t);
			ItemInfo melhor = null;
			foreach (var info in ItemDb.All)
			{
				if (string.IsNullOrEmpty(info.Name)) continue;
				string nome = Buscar(info.Name);
				// An exact match returns at once; otherwise the loop keeps the shortest name that
				// contains the text. For example, typing "ygg" would prefer a shorter name over a
				// longer one that also contains it.
				if (nome == u)
					return info.Id;
				if (nome.Contains(u))
				{
					if (melhor == null || info.Name.Length < melhor.Name.Length)
						melhor = info;
				}
			}
			return melhor == null ? 0 : melhor.Id;
		}
	}
}
