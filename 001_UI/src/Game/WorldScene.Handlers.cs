using System;
using System.Collections.Generic;
using Godot;
using EvneVik.Core;
using EvneVik.Data;
using EvneVik.Net;
using EvneVik.UI;

namespace EvneVik.Game;

public partial class WorldScene
{
	// ---------------------------------------------------------------
	// Registro dos pacotes do servidor de mapa, por grupo
	// ---------------------------------------------------------------

	/// <summary>Itens: mochila, carrinho, armazém, pet/homúnculo, refino e cartas.</summary>
	void RegistrarPacotesInventario()
	{
		RegisterItemHandlers();
		RegistrarPacotesHomEMercenario();
		// This chains onto the 0xF8 handler set in RegistrarPacotesHomEMercenario, so that call
		// must come first.
		_handlers[0x00F8] += OnStorageClosed;
		RegistrarPacotesCartStorage();
		RegistrarPetHomun();
		RegistrarRefino();
	}

	/// <summary>Habilidades, estados, missões, conquistas e a janela de runas.</summary>
	void RegistrarPacotesHabilidades()
	{
		ConfigurarHabilidades();
		RegistrarPacotesDeStatus();
		RegistrarHandlersDeEstado();
		RegistrarConquistasEMissoes();
		_handlers[0x02B2] = OnQuestHuntInfo;
		RegistrarPacotesExtras();
	}

	/// <summary>Grupo, troca, guilda, clã, amigos, correio e bloqueios.</summary>
	void RegistrarPacotesGrupo()
	{
		SetupPartyHandlers();
		_handlers[0x0AE5] = OnPartyList;
		SetupTradeHandlers();
		RegistrarPacotesDeGuilda();
		RegistrarClan();
		// RegistrarPacotes is the one that registers the friend and mail packets.
		RegistrarPacotes();
		RegistrarBloqueios();
		_handlers[0x00D6] = OnChatRoomCreated;
		_handlers[0x00D7] = OnChatRoomDisplay;
		_handlers[0x00D8] = OnChatRoomDestroyed;
		_handlers[0x00DA] = OnChatRoomJoinFailed;
		_handlers[0x00DB] = OnChatRoomEntered;
		_handlers[0x00DC] = OnChatRoomMemberJoined;
		_handlers[0x00DD] = OnChatRoomMemberLeft;
		_handlers[0x00DF] = OnChatRoomChanged;
		_handlers[0x00E1] = Lambdas.Instancia.OnChatRoomRoleChange;
		ChatRooms.Create = CreateChatRoom; ChatRooms.Change = ChangeChatRoom; ChatRooms.Leave = LeaveChatRoom; ChatRooms.Enviar = SayInChatRoom;
		ChatRooms.Join = Lambdas.Instancia.JoinChatRoom; ChatRooms.Kick = Lambdas.Instancia.KickFromChatRoom; ChatRooms.GiveOwner = Lambdas.Instancia.GiveChatRoomOwner;
	}

	/// <summary>Lojas, mensagens, NPCs e o resto; o campo de batalha por último (encadeia o aviso da masmorra).</summary>
	void RegistrarPacotesLoja()
	{
		RegistrarPacotesDiversos();
		RegistrarHandlersExtras();
		RegisterExtraHandlers();
		RegistrarPacotesDeServicos();
		// RegistrarPacotesDeCampo must stay last. It saves the notice handler set by the calls
		// above as AvisoAnterior and chains to it.
		RegistrarPacotesDeCampo();
	}

	/// <summary>Troca rápida de equipamento.</summary>
	void RegistrarPacotesTrocaRapida()
	{
		_handlers[0x0A98] = HandleQuickSet;
		_handlers[0x0A9A] = HandleQuickSwitchRemoved;
		_handlers[0x0A9B] = HandleQuickSwitchList;
		_handlers[0x0A9D] = HandleEquipmentAck;
		TrocaRapidaWindow.Guardar = AddToQuickSwitch; TrocaRapidaWindow.Tirar = RemoveFromQuickSwitch; TrocaRapidaWindow.TrocarTudo = DoQuickSwitch;
	}

	/// <summary>Juntar pilhas de itens.</summary>
	void RegistrarPacotesJuntarPilhas()
	{
		_handlers[0x096D] = HandleMergeList;
		_handlers[0x096F] = HandleMergeAck;
	}

	/// <summary>Itens alugados: prazo e fim.</summary>
	void RegistrarPacotesItensAlugados()
	{
		_handlers[0x0298] = HandleItemRented;
		_handlers[0x0299] = HandleItemRentalExpired;
	}

	/// <summary>Equipamento danificado e item preso ao personagem.</summary>
	void RegistrarPacotesItemDanificadoEPreso()
	{
		_handlers[0x02BB] = HandleEquipDamaged;
		_handlers[0x02D3] = HandleItemBound;
	}

	/// <summary>Busca de lojas.</summary>
	void RegistrarPacotesBuscaDeLojas()
	{
		_handlers[0x0836] = HandleShopSearchResults;
		_handlers[0x0837] = HandleShopSearchFail;
		_handlers[0x083A] = HandleShopSearchOpen;
		_handlers[0x083D] = HandleShopPosition;
	}

	/// <summary>Adoção e divórcio.</summary>
	void RegistrarPacotesAdocaoEDivorcio()
	{
		_handlers[0x01F6] = HandleAdoptionRequest;
		_handlers[0x0216] = HandleAdoptionReply;
		_handlers[0x0205] = HandleDivorceDone;
	}

	/// <summary>Lugares do Sol, da Lua e das Estrelas.</summary>
	void RegistrarPacotesLugaresEstelares()
	{
		_handlers[0x0253] = HandleFeelSaveRequest;
		_handlers[0x020E] = HandleStarPlace;
	}

	void RegistrarPacoteInfoDoChefe() => _handlers[0x0293] = HandleBossInfo;
	void RegistrarPacoteMembroDaGuildaOnline() => _handlers[0x016D] = HandleGuildMemberStatus;
	void RegistrarPacoteRemoverEfeito() => _handlers[0x0B0D] = HandleRemoveEffect;

	/// <summary>Navegação, células do mapa, teleporte e memória de portal.</summary>
	void RegistrarPacotesNavegacao()
	{
		_handlers[0x08E2] = HandleNavigation;
		_handlers[0x0192] = HandleChangeCell;
		_handlers[0x0189] = HandleTeleportFail;
		_handlers[0x011E] = HandleMemoResult;
	}

	/// <summary>Saltos e deslizes: reposicionam a unidade.</summary>
	void RegistrarPacotesSaltos()
	{
		_handlers[0x01FF] = HandleMove;
		// Both packet ids share one reader, so they must keep the same layout.
		_handlers[0x08D2] = HandleMove;
	}

	/// <summary>Número de jogadores online e a verificação anti-macro (imagem em pedaços, pergunta, fim).</summary>
	void RegistrarPacotesOnlineECaptcha()
	{
		_handlers[0x00C2] = HandleOnlineCount;
		_handlers[0x0A58] = HandleCaptchaStart;
		_handlers[0x0A59] = HandleCaptchaChunk;
		_handlers[0x0A5B] = HandleCaptchaRequest;
		_handlers[0x0A5D] = HandleCaptchaEnd;
	}
	void RegistrarPacoteRankingPvp() => _handlers[0x0210] = HandlePvpRank;
	void RegistrarPacoteSentir() => _handlers[0x018C] = HandleSentir;
	void RegistrarPacoteEscolhaDeCarrinho() => _handlers[0x097F] = HandlePeco;
	void RegistrarPacoteTaxas() => _handlers[0x097B] = HandleRates;
	void RegistrarPacoteMembrosDaGuilda() => _handlers[0x0AA5] = HandleGuildMembers;
	void RegistrarPacotePontosDeRanking() => _handlers[0x097E] = HandleRankPoints;
	void RegistrarPacoteMsgString() => _handlers[0x07E6] = HandleMsgString;

	// ---------------------------------------------------------------
	// Tratadores
	// ---------------------------------------------------------------

	/// <summary>Conta confirmada pelo servidor de mapa.</summary>
	void OnAccountId(Packet p) => Session.AccountId = BitConverter.ToUInt32(p.Data, 2);

	void OnStandEntry(Packet p) => AoReceberUnidade(p, TipoDeUnidade.Parado);
	void OnNewEntry(Packet p) => AoReceberUnidade(p, TipoDeUnidade.Surgindo);
	void OnMoveEntry(Packet p) => AoReceberUnidade(p, TipoDeUnidade.Andando);

	/// <summary>Parâmetro do personagem: tipo (u16) e valor (i32 / u32).</summary>
	void OnParChange(Packet p) => AplicarParametro(BitConverter.ToUInt16(p.Data, 2), BitConverter.ToInt32(p.Data, 4));
	/// <summary>
	/// Same offsets as OnParChange, but read unsigned, so values above int.MaxValue survive.
	/// </summary>
	void OnLongParChange(Packet p) => AplicarParametro(BitConverter.ToUInt16(p.Data, 2), BitConverter.ToUInt32(p.Data, 4));

	/// <summary>Opção (efeitos do corpo), nível e virtude de uma entidade visível.</summary>
	void OnStateChange2(Packet p)
	{
		// Ids not in view are ignored. ApplyStates gets true only for your own player.
		if (!_entidades.TryGetValue(BitConverter.ToUInt32(p.Data, 2), out var e)) return;
		e.EffectState = BitConverter.ToInt32(p.Data, 6);
		e.Level = BitConverter.ToInt32(p.Data, 10);
		DefinirVirtudePacote(e, BitConverter.ToInt32(p.Data, 14));
		e.ApplyStates(e == _jogador);
	}

	/// <summary>Fim de uma unidade de habilidade no chão.</summary>
	void OnGroundUnitRemoved(Packet p) => RemoveGroundUnit(BitConverter.ToUInt32(p.Data, 2));

	/// <summary>Resposta ao pedido de NPC chamado por comando (0 = criado).</summary>
	void OnDynamicNpcResult(Packet p)
	{
		// Any result other than 0 is a failure.
		if (BitConverter.ToInt32(p.Data, 2) != 0)
			_hud.AddChat(Lang.T("Nao foi possivel chamar o NPC agora."), ColBad, ChatKind.System);
	}

	/// <summary>Experiência ganha (o servidor só manda com /showexp): conta, quantidade, 1 base / 2 classe, origem 1 = missão.</summary>
	void OnNotifyExp(Packet p)
	{
		// Only your own account counts. N0 adds group separators that depend on the culture, e.g.
		// 1234567 becomes "1,234,567". A type other than 2 shows as base.
		if (BitConverter.ToUInt32(p.Data, 2) != Session.AccountId) return;
		string qtd = BitConverter.ToInt64(p.Data, 6).ToString("N0");
		string texto = Lang.F(BitConverter.ToUInt16(p.Data, 14) == 2 ? "Experiencia de classe: +{0}" : "Experiencia de base: +{0}", qtd);
		if (BitConverter.ToInt16(p.Data, 16) == 1) texto += " " + Lang.T("(missao)");
		_hud.AddChat(texto, ColInfo, ChatKind.System);
	}

	/// <summary>Mercado do NPC: 19 bytes por item (id, tipo, preço, estoque, peso, local).</summary>
	void OnNpcMarketOpen(Packet p)
	{
		var itens = new List<ShopWindow.BuyEntry>();
		// After the 4-byte header, a trailing partial record is dropped. Example: a length of 61
		// gives 3 items. Only id, type and price are read.
		for (int o = 4; o + 19 <= p.Data.Length; o += 19)
			itens.Add(new ShopWindow.BuyEntry { ItemId = (int)BitConverter.ToUInt32(p.Data, o), Type = p.Data[o + 4], Price = BitConverter.ToInt32(p.Data, o + 5) });
		_hud.Shop.OpenBuyCom(itens, "z", _hud.Zeny, BuyMarketItems, CloseMarket);
	}

	/// <summary>Estado (buff) ligado ou desligado: efeitos, som, virtude, esferas do Arcano, formas e montarias.</summary>
	void AplicarStatus(uint id, int status, bool ligado, int valor)
	{
		AplicarEfstDeVirtude(id, status, ligado);
		AplicarEfeitoDeStatus(id, status, ligado);
		if (ligado) TocarSomDeStatus(id, status);
		AplicarEsferaWarlock(id, status, ligado, valor);
		AplicarTransformacao(id, status, ligado);
		AplicarFormaDeMonstro(id, status, ligado, valor);
		if (status == BuffBar.IdDoEfst("EFST_ALL_RIDING")) DefinirTodasMontarias(id, ligado);
	}

	/// <summary>Menus da janela da guilda: o bit 0x80 só vem para o mestre.</summary>
	private sealed partial class Lambdas
	{
		internal void HandleGuildMenuInterface(Packet packet) => Guild.IsMaster = (BitConverter.ToInt32(packet.Data, 2) & 0x80) != 0;
	}

	/// <summary>Loja do NPC: guarda o NPC da conversa e abre na janela da loja as listas que ele manda.</summary>
	private sealed class OpcaoNpc
	{
		private readonly WorldScene cena;
		private readonly ShopWindow loja;
		private uint npc;
		/// <summary>A troca aberta é a expandida (0x0B79), que compra e fecha com os pacotes dela.</summary>
		public bool Expandida;

		public OpcaoNpc(WorldScene cena, ShopWindow loja)
		{
			this.cena = cena;
			this.loja = loja;
		}

		/// <summary>Nome do NPC da loja aberta.</summary>
		public string NomeDoNpcDaLoja() => cena._entidades.TryGetValue(npc, out var e) ? e.Name : "";

		/// <summary>Comprar ou vender?</summary>
		public void OnSelectDealType(Packet p)
		{
			npc = BitConverter.ToUInt32(p.Data, 2);
			loja.OpenDealType(npc);
		}

		/// <summary>Lista de compra, 19 bytes por item: preço, preço com desconto, tipo, id, local, visual.</summary>
		public void OnNpcBuyList(Packet p)
		{
			var itens = new List<ShopWindow.BuyEntry>();
			for (int o = 4; o + 19 <= p.Data.Length; o += 19)
				itens.Add(new ShopWindow.BuyEntry { Price = BitConverter.ToInt32(p.Data, o + 4), Type = p.Data[o + 8], ItemId = (int)BitConverter.ToUInt32(p.Data, o + 9) });
			loja.OpenBuy(itens);
		}

		/// <summary>Troca por itens: id, tipo, estoque, moeda, quanto da moeda, peso, índice (25 bytes; 31 com visual e local).</summary>
		public void OnBarterList(Packet p)
		{
			// The record size is guessed from the length. Example: a body of 62 bytes gives 2
			// records of 31, and 50 bytes gives 2 of 25. A length that is a multiple of both sizes
			// is read as 31.
			int tam = (p.Data.Length - 4) % 31 == 0 ? 31 : 25;
			// Marks this as a regular barter, so buying uses the non-expanded packets.
			Expandida = false;
			var itens = new List<ShopWindow.BuyEntry>();
			for (int o = 4; o + tam <= p.Data.Length; o += tam)
				itens.Add(new ShopWindow.BuyEntry
				{
					ItemId = (int)BitConverter.ToUInt32(p.Data, o), Type = p.Data[o + 4],
					Moeda = (int)BitConverter.ToUInt32(p.Data, o + 9), Price = BitConverter.ToInt32(p.Data, o + 13), Indice = BitConverter.ToInt32(p.Data, o + 21),
				});
			loja.OpenBarter(itens);
		}

		/// <summary>Troca expandida: id, tipo, estoque, peso, índice, zeny, visual, local, e N moedas de 12 bytes (id, refino, quanto, tipo); vale a primeira.</summary>
		public void OnExpandedBarterList(Packet p)
		{
			Expandida = true;
			var itens = new List<ShopWindow.BuyEntry>();
			// After the 8-byte header, each record takes 32 bytes plus 12 per currency. Example: 2
			// currencies make 56 bytes. Only the first currency is read, and only when all 44
			// bytes are present. A negative count steps as 0.
			for (int o = 8; o + 32 <= p.Data.Length;)
			{
				int moedas = BitConverter.ToInt32(p.Data, o + 28);
				var item = new ShopWindow.BuyEntry { ItemId = (int)BitConverter.ToUInt32(p.Data, o), Type = p.Data[o + 4], Price = BitConverter.ToInt32(p.Data, o + 18), Indice = BitConverter.ToInt32(p.Data, o + 14) };
				if (moedas > 0 && o + 44 <= p.Data.Length)
				{
					item.Moeda = (int)BitConverter.ToUInt32(p.Data, o + 32);
					item.Price = BitConverter.ToInt32(p.Data, o + 38);
				}
				itens.Add(item);
				o += 32 + Math.Max(0, moedas) * 12;
			}
			loja.OpenBarter(itens);
		}

		/// <summary>Lista de venda, 10 bytes por item: índice, preço, preço com Lábia.</summary>
		public void OnNpcSellList(Packet p)
		{
			var itens = new List<ShopWindow.SellEntry>();
			for (int o = 4; o + 10 <= p.Data.Length; o += 10)
				itens.Add(new ShopWindow.SellEntry { Index = BitConverter.ToUInt16(p.Data, o), Price = BitConverter.ToInt32(p.Data, o + 6) });
			loja.OpenSell(itens);
		}

		/// <summary>Resultado da compra.</summary>
		public void OnNpcBuyResult(Packet p)
		{
			int r = p.Data[2];
			string texto = r switch
			{
				0 => "Compra realizada.",
				1 => "Zeny insuficiente.",
				2 => "Peso excedido.",
				3 => "Voce nao pode carregar tantos tipos de itens.",
				_ => "Nao foi possivel comprar.",
			};
			cena._hud.AddChat(Lang.T(texto), r == 0 ? new Color(0.6f, 1f, 0.6f) : ColBad, ChatKind.System);
		}

		/// <summary>Resultado da venda.</summary>
		public void OnNpcSellResult(Packet p)
		{
			bool ok = p.Data[2] == 0;
			cena._hud.AddChat(Lang.T(ok ? "Venda realizada." : "Nao foi possivel vender."), ok ? new Color(0.6f, 1f, 0.6f) : ColBad, ChatKind.System);
		}
	}

	/// <summary>Pacotes de campo: masmorra memorial e campos de batalha (fila, chat, placar).</summary>
	private sealed class PacotesDeCampo
	{
		public WorldScene Cena;
		/// <summary>Quem já tratava o aviso da masmorra (o chat).</summary>
		public Action<Packet> AvisoAnterior;

		/// <summary>Masmorra memorial: nome (61), fim e fim sem jogadores (segundos).</summary>
		public void OnMemorialInfo(Packet p) => Cena.ObterMemorial().Mostrar(Enc.ToDisplay(new BinReader(p.Data, 2).FixedString(61)), BitConverter.ToUInt32(p.Data, 63), BitConverter.ToUInt32(p.Data, 67));

		/// <summary>Aviso da masmorra: 0 = novo prazo, outro = acabou.</summary>
		public void OnMemorialNotice(Packet p)
		{
			// The previous handler runs first, so the chat line still appears.
			AvisoAnterior?.Invoke(p);
			var janela = Cena.ObterMemorial();
			if (BitConverter.ToUInt32(p.Data, 2) == 0) janela.NovoLimite(BitConverter.ToUInt32(p.Data, 6));
			else janela.Acabou();
		}

		/// <summary>Placar do campo de batalha: pontos dos dois lados.</summary>
		public void OnBattlefieldScore(Packet p) => Cena._hud.AddChat(Lang.F("Placar: {0} x {1}", BitConverter.ToUInt16(p.Data, 2), BitConverter.ToUInt16(p.Data, 4)), ColInfo, ChatKind.System);

		/// <summary>Chat do campo de batalha: conta, nome (24), fala.</summary>
		public void OnBattlefieldChat(Packet p)
		{
			string nome = Enc.ToDisplay(new BinReader(p.Data, 8).FixedString(24));
			string fala = Enc.ToDisplay(new BinReader(p.Data, 32).FixedString(p.Data.Length - 32));
			Cena._hud.AddGameChat(nome + " : " + fala, new Color(1f, 0.7f, 0.35f), ChatKind.Party, Translator.Source.PlayerChat);
		}

		/// <summary>Inscrição na fila: resultado (1 = aceita) e o campo.</summary>
		public void OnQueueJoinResult(Packet p)
		{
			string campo = Enc.ToDisplay(new BinReader(p.Data, 3).FixedString(24));
			// Only 1 means accepted. Any other code is shown to the player.
			bool ok = p.Data[2] == 1;
			Cena._hud.AddChat(ok ? Lang.F("Voce entrou na fila de {0}.", campo) : Lang.F("Nao foi possivel entrar na fila de {0} (codigo {1}).", campo, p.Data[2]), ok ? ColInfo : ColBad, ChatKind.System);
		}

		/// <summary>Posição na fila.</summary>
		public void OnQueuePosition(Packet p) => Cena._hud.AddChat(Lang.F("Fila de {0}: posicao {1}.", Enc.ToDisplay(new BinReader(p.Data, 2).FixedString(24)), BitConverter.ToUInt32(p.Data, 26)), ColInfo, ChatKind.System);

		/// <summary>Saída da fila: resultado (1 = saiu) e o campo.</summary>
		public void OnQueueLeaveResult(Packet p)
		{
			string campo = Enc.ToDisplay(new BinReader(p.Data, 3).FixedString(24));
			Cena._hud.AddChat(p.Data[2] == 1 ? Lang.F("Voce saiu da fila de {0}.", campo) : Lang.F("Nao foi possivel sair da fila de {0}.", campo), ColInfo, ChatKind.System);
		}
	}

	/// <summary>Visual dos estados: buffs (passam antes a quem já os tratava), chapéus, esferas e amuletos.</summary>
	private sealed class PacotesDeStatus
	{
		public WorldScene Cena;
		public Action<Packet> AnteriorComTempo, AnteriorNaVisao, AnteriorSemTempo;

		/// <summary>Estado com tempo: índice, conta, ligado, total, resta, valor 1.</summary>
		public void OnBuffStartVisual(Packet p)
		{
			// The previous handler runs before the visual is applied, in each of these three
			// methods.
			AnteriorComTempo?.Invoke(p);
			Cena.AplicarStatus(BitConverter.ToUInt32(p.Data, 4), BitConverter.ToUInt16(p.Data, 2), p.Data[8] != 0, BitConverter.ToInt32(p.Data, 17));
		}

		/// <summary>Estado de quem entra na visão: conta, índice, total, resta, valor 1.</summary>
		public void OnBuffEnterVisual(Packet p)
		{
			AnteriorNaVisao?.Invoke(p);
			// Entering view always means the state is on.
			Cena.AplicarStatus(BitConverter.ToUInt32(p.Data, 2), BitConverter.ToUInt16(p.Data, 6), true, BitConverter.ToInt32(p.Data, 16));
		}

		/// <summary>Estado sem tempo: índice, conta, ligado.</summary>
		public void OnBuffChangeVisual(Packet p)
		{
			AnteriorSemTempo?.Invoke(p);
			Cena.AplicarStatus(BitConverter.ToUInt32(p.Data, 4), BitConverter.ToUInt16(p.Data, 2), p.Data[8] != 0, 0);
		}

		/// <summary>Chapéus com efeito: conta, ligado e os ids (u16).</summary>
		public void OnHatEffect(Packet p)
		{
			uint id = BitConverter.ToUInt32(p.Data, 4);
			// The ids are read as u16 from offset 9 to the end. The hats are reapplied once, after
			// the loop.
			for (int o = 9; o + 2 <= p.Data.Length; o += 2)
				Cena.AplicarEstadoDeAparencia(id, BitConverter.ToUInt16(p.Data, o), p.Data[8] != 0);
			Cena.ReaplicarChapeus();
		}

		/// <summary>Esferas, moedas e afins: conta e quantidade.</summary>
		public void OnSpirits(Packet p) => Cena.AplicarEsferas(BitConverter.ToUInt32(p.Data, 2), BitConverter.ToInt16(p.Data, 6));
		public void OnSpirits2(Packet p) => OnSpirits(p);
		/// <summary>
		/// Same as OnSpirits, but the count is at offset 10.
		/// </summary>
		public void OnSpiritsExtended(Packet p) => Cena.AplicarEsferas(BitConverter.ToUInt32(p.Data, 2), BitConverter.ToInt16(p.Data, 10));
		public void OnSpirits3(Packet p) => OnSpirits(p);

		/// <summary>Amuletos: conta, tipo e quantidade.</summary>
		public void OnSpiritCharms(Packet p) => Cena.AplicarAmuletos(BitConverter.ToUInt32(p.Data, 2), BitConverter.ToUInt16(p.Data, 6), BitConverter.ToUInt16(p.Data, 8));

		/// <summary>Janela de escolha de itens da habilidade (trocar material, análise): o tipo, e a resposta com as escolhas.</summary>
		public void OnItemListWindowOpen(Packet p) => ListaDeMateriaisWindow.Abrir(Cena, (int)BitConverter.ToUInt32(p.Data, 2), Cena.SendItemListWindow);

		/// <summary>Escudos do Milênio: conta, quantidade e estado (0 = acabaram).</summary>
		public void OnMillenniumShields(Packet p) => Cena.AplicarEsferas(BitConverter.ToUInt32(p.Data, 2), BitConverter.ToUInt16(p.Data, 8) == 0 ? 0 : BitConverter.ToUInt16(p.Data, 6));
	}
}
