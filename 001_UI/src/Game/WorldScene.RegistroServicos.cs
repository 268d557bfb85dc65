/*
 * Maps incoming server packet ids to handler methods in `_handlers`, and fills static delegate
 * slots on UI windows and data classes with methods of this scene so those windows can send
 * requests through it. `RegistrarPacotesDeServicos` is the entry point and calls the other
 * `Registrar…` methods in a fixed order. Direct assignments overwrite an id, while
 * `IgnorarPacotes` only claims ids that are still free, so registration order decides which
 * handler survives. The remaining helpers build outgoing packets through
 * `GameClient.Instance.Map`, build HUD controls such as the collections button and the minimap
 * shortcut panel, and step through a timed cash shop test.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using Godot;
using EvneVik.Resources;
using EvneVik.Core;
using EvneVik.Data;
using EvneVik.Net;
using EvneVik.UI;

namespace EvneVik.Game;

public partial class WorldScene
{
	/// <summary>
	/// Uses `TryAdd`, so an id that already has a handler keeps it, and a later direct assignment
	/// replaces `IgnorePacket`.
	/// </summary>
	void IgnorarPacotes(params ushort[] ids) { foreach (var id in ids) _handlers.TryAdd(id, IgnorePacket); }

	/// <summary>
	/// The low byte becomes red, the next byte green and the third byte blue, each divided by 255;
	/// the top byte is dropped and alpha is always 1. For example, 0x00FF8000 gives red 0, green
	/// about 0.502 and blue 1.
	/// </summary>
	static Color ColorOf(uint c) => new((c & 0xFF) / 255f, ((c >> 8) & 0xFF) / 255f, ((c >> 16) & 0xFF) / 255f, 1f);
	/// <summary>
	/// Order matters here. Ids registered directly or by the sub-methods before the ignore lists at
	/// the end keep their handlers, and only ids left unmapped fall to `IgnorePacket`.
	/// </summary>
	void RegistrarPacotesDeServicos()
	{
		_handlers[0x7FB] = InicioDeConjuracao;
		_handlers[0x09A] = CpAnn;
		_handlers[0x1C3] = CpMsg;
		_handlers[0xBEA] = CpEmoticon;
		_handlers[0xBEB] = CpEmotionCant;
		_handlers[0x13C] = HandleWearChanged;
		_handlers[0xAFF] = HandleQuestList;
		_handlers[0xB0C] = CpQuestAdd;
		_handlers[0xAFE] = HandleQuestHuntUpdate;
		_handlers[0x8FE] = HandleQuestHuntInfo;
		_handlers[0x972] = CpNextSay;
		_handlers[0x973] = CpNextShow;
		_handlers[0x8D6] = CpNextClear;
		// These four ids are ignored only if nothing has claimed them yet.
		IgnorarPacotes(0xBA1, 0xBA2, 0xBA3, 0xBB5);
		_handlers[0x2C1] = CpGlobalMsg;
		_handlers[0x1B0] = CpJob;
		_handlers[0x2F0] = OnProgressBar;
		_handlers[0x2F2] = OnProgressBarCancel;
		_handlers[0x9D1] = OnUnitProgressBar;
		_handlers[0x291] = CpStatus;
		_handlers[0x7E2] = CpStatusTxt;
		_handlers[0x9CD] = CpChar;
		_handlers[0x2C2] = CpTxt;
		_handlers[0xA6F] = CpSts;
		_handlers[0xABE] = CpWarpList;
		_handlers[0x147] = CpUseSkillGnd;
		RegistrarPacotesCashEMercadoDoNpc();
		RegistrarPacoteRemoverEfeito();
		_handlers[0x10A] = CpMvp;
		_handlers[0x10B] = CpMvpExp;
		_handlers[0x10C] = CpMvpEffect;
		_handlers[0x2CB] = CpInstanceCreated;
		_handlers[0x2CC] = CpInstanceQueue;
		_handlers[0x2CD] = CpInstanceReady;
		_handlers[0x2CE] = CpInstanceStateChange;
		RegistrarPacotesGuildaBancoEOficinas();
		RegistrarConsultasEAtalhos();
		RegistrarPacotesNavegacao();
		RegistrarHandlersDoMercenario();
		RegistrarPacotesSaltos();
		RegistrarHandlersDaLojaDeCompra();
		RegistrarRoletaEColecoes();
		RegistrarPacotesOnlineECaptcha();
		// This is a plain assignment, so 0xB1D is ignored even if an earlier call mapped it.
		_handlers[0xB1D] = IgnorePacket;
		// 0xBEA and 0xBEB were already mapped above, and 0xA15 gets `HandlePresenca` inside
		// `RegistrarConsultasEAtalhos`, so `TryAdd` leaves all three handled. The other ids in
		// this list are ignored only if nothing earlier claimed them.
		IgnorarPacotes(0xA15, 0xBF6, 0xBEA, 0xBEB, 0xBED, 0xBEE, 0x1B1, 0x99B, 0x1D6, 0x199,
			0xB0D, 0xB8D, 0xB1B, 0xB68, 0xB73, 0x1D0, 0x298, 0x299);
		RegistrarPacoteRankingPvp();
	}
	/// Linha do MsgStringTable no chat da janela. `cor` sobrescreve a cor padrão.
	void ApplyStatus(int id, string? extra, Color? cor)
	{
		// With `extra` the message is formatted with that argument; without it the plain string
		// for `id` is used.
		string texto = extra != null ? EvneVik.Data.MsgStrings.Formatar(id, extra) : EvneVik.Data.MsgStrings.Get(id);
		// An id with no text, or one that formats to empty, shows nothing at all.
		if (string.IsNullOrEmpty(texto)) return;
		// When `cor` is null the line uses a pale blue.
		_hud.AddGameChat(texto, cor ?? new Color(0.85f, 0.9f, 1f), kind: ChatKind.System, source: Core.Translator.Source.Server);
	}
	void RegistrarPacotesCashEMercadoDoNpc()
	{
		var n647 = new Action<Packet>(OnRentalCashList);
		var n649 = new Action<Packet>(AddServerMsg);
		var n2938 = new Action<Packet>(OnNpcMarketOpen);
		var n2894 = new Action<Packet>(OnBuyResult);
		_handlers[0x287] = n647;
		_handlers[0x289] = n649;
		_handlers[0xB7A] = n2938;
		_handlers[0xB4E] = n2894;
	}
	void RegistrarPacotesGuildaBancoEOficinas()
	{
		RegistrarPacotesSaidaEAliancasDaGuilda();
		RegistrarPacotesBanco();
		RegistrarPacotesMelhoriaDeItens();
		RegistrarPacotesListasDeHabilidade();
	}
	void RegistrarPacotesSaidaEAliancasDaGuilda()
	{
		_handlers[0x15A] = CpGuildLeave;
		_handlers[0x839] = CpGuildBanned;
		_handlers[0x15E] = CpGuildBreakResult;
		_handlers[0x171] = HandleAllianceRequest;
		_handlers[0x173] = CpGuildAllyResult;
		_handlers[0x181] = CpGuildHostileResult;
		_handlers[0x184] = CpGuildRelationBreak;
		_handlers[0x185] = CpGuildRelationAdd;
		IgnorarPacotes(0x163, 0x16D, 0x16C);
	}
	static bool MyName(string nome)
		=> Session.Current != null && string.Equals(Enc.ToDisplay(Session.Current.Name), nome, StringComparison.Ordinal);
	static void ForgetMember(string nome)
	{
		// Stops at the first member whose name matches, so at most one entry is removed per call.
		foreach (var membro in Guild.Members.Values)
		{
			if (membro.Name == nome) { Guild.RemoveMember(membro.Cid); break; }
		}
	}
	void PedirAbrirBanco()
	{
		// Sends two requests, each with the declared length 6 and carrying the 32-bit account id.
		GameClient.Instance.Map?.Send(new PacketWriter(0x9B6, 6).U32(Session.AccountId), false);       // "abrir o banco"
		GameClient.Instance.Map?.Send(new PacketWriter(0x9AB, 6).U32(Session.AccountId), false);
	}
	void RegistrarPacotesBanco()
	{
		EvneVik.UI.BancoWindow.PedirAbrir = PedirAbrirBanco;
		EvneVik.UI.BancoWindow.PedirFechar = CloseBank;
		EvneVik.UI.BancoWindow.Depositar = BankDeposit;
		EvneVik.UI.BancoWindow.Sacar = BankWithdraw;
		// A negative `_cartZeny` falls back to `ZenyAtual()`; zero or more is returned as is.
		EvneVik.UI.BancoWindow.ZenyComVoce = () => _cartZeny >= 0 ? _cartZeny : ZenyAtual();

		_handlers[0x9A6] = OnBancoSaldo;
		_handlers[0x9A8] = OnBancoDeposito;
		_handlers[0x9AA] = OnBancoSaque;
		IgnorarPacotes(0x9B7, 0x9B9);
	}
	/// <summary>
	/// Sends a 3-byte request whose single payload byte is 5.
	/// </summary>
	void PedirPresenca() => GameClient.Instance.Map?.Send(new PacketWriter(0xA68, 3).U8(5), false);
	void RegistrarPacotesMelhoriaDeItens()
	{
		_handlers[0xA4E] = OnLaphineSintese;
		_handlers[0xAB4] = OnLaphineMelhoria;
		_handlers[0xA50] = HandleLaphineSuccess;
		_handlers[0xAB7] = HandleLaphineFailure;
		_handlers[0xB43] = HandleItemDetails;

		EvneVik.UI.LaphineWindow.Fechou = CloseItemWindow;
		EvneVik.UI.LaphineWindow.PedirUpgrade = Send2742Request;
		EvneVik.UI.LaphineWindow.PedirSintese = SendItemMaterials;
		_handlers[0xB8F] = OnLaphineReforma;
		_handlers[0xB92] = HandleRefineResult;
		EvneVik.UI.LaphineWindow.FechouReforma = Send2960Request;
		EvneVik.UI.LaphineWindow.PedirReforma = Send2961Request;
		EvneVik.UI.InventoryWindow.PedirExpansao = Send2836Request;
		_handlers[0xB15] = OnExpansaoMochilaPedido;
		_handlers[0xB17] = OnExpansaoMochilaResultado;
		_handlers[0xB18] = OnExpansaoMochilaTamanho;

		// The grade window reads the current zeny through this callback each time it asks, rather
		// than receiving a copy.
		EvneVik.UI.GradeWindow.Escolher = RequestGradeMaterials;
		EvneVik.UI.GradeWindow.Pedir = RequestGradeUpgrade;
		EvneVik.UI.GradeWindow.Fechou = CloseGradeWindow;
		EvneVik.UI.GradeWindow.Zeny = () => ZenyAtual();
		_handlers[0xB5A] = HandleGradeMaterials;
		_handlers[0xB5D] = HandleGradeResult;
		_handlers[0xB5E] = OnGradeAnuncio;

		// Aprimoramento (encantar)
		EvneVik.UI.EnchantWindow.Sortear = EnviarEnchantSelecionar;
		EvneVik.UI.EnchantWindow.Perfeito = EnviarEnchantAplicar;
		EvneVik.UI.EnchantWindow.Melhorar = EnviarEnchantOpcao;
		EvneVik.UI.EnchantWindow.Limpar = EnviarEnchantReiniciar;
		EvneVik.UI.EnchantWindow.Fechou = EnviarEnchantFechar;
		_handlers[0xB9F] = HandleEnchantResult;
		_handlers[0xAE2] = OnRemoteActionCurto;
		_handlers[0xB9A] = OnRemoteActionLongo;
		_handlers[0xAF0] = OnPresencaDiaria;
		_handlers[0xA47] = OnEstilistaResultado;
	}
	void MostrarOpcoesDoEstilista()
	{
		var opcoes = new string[]
		{
			Core.Lang.T("Estilo do cabelo"),
			Core.Lang.T("Cor do cabelo"),
			Core.Lang.T("Cor da roupa")
		};
		// The chosen index goes to `PerguntarEstilo` together with the option texts; cancelling
		// does nothing.
		_dialogoNpc.Choose(Core.Lang.T("Estilista\nO que voce quer trocar?"), opcoes, c => PerguntarEstilo(opcoes, c), DoNothing);
	}
	void RegistrarPacotesListasDeHabilidade()
	{
		_handlers[0x1CD] = OnDesejoArcano; _handlers[0xAFB] = OnDesejoArcanoLista;
		_handlers[0x442] = OnChooseSkill; _handlers[0x177] = OnUseSkillSeekStore;
		_handlers[0x179] = OnUseSkillSeekAck; _handlers[0x1B9] = OnSkillUnitAck;
		_handlers[0x221] = OnNpcRepairList; _handlers[0x223] = OnNpcRepairAck;
		_handlers[0xB65] = OnNpcItemRepairList; _handlers[0x1FE] = OnNpcItemRepairAck;
		_handlers[0x18D] = OnNpcMakableList; _handlers[0x18F] = OnNpcMakableAck;
		_handlers[0x25A] = OnNpcProductionReady;
	}
	void EscolherItemAlvo(string titulo, string texto, List<(int Id, int Item, int Amount)> itens, Action<int> escolheu)
	{
		// With an empty list only a chat warning appears, and no window opens.
		if (itens.Count == 0)
		{
			_hud.AddChat("Nao ha nada para escolher.", ColBad, ChatKind.System);
			return;
		}
		var porItem = new Dictionary<int, (int Item, int Amount)>();
		var ids = new List<int>();
		// Keys are the `Item` values, and the first entry for each key wins; the stored tuple
		// holds that entry's `Id` in its field named `Item`, plus its amount. For example, (Id 3,
		// Item 501, Amount 2) and (Id 7, Item 501, Amount 5) list 501 once, and picking it passes
		// 3 to `escolheu`.
		foreach (var (id, item, qtd) in itens) { if (porItem.TryAdd(item, (id, qtd))) ids.Add(item); }
		ItemChoiceWindow.Ask(_hud, titulo, texto, ids,
			c => porItem.TryGetValue(c, out var escolhido) ? (MapItemInfo.Display(escolhido.Item), BindDeliveryWindow.Secura(escolhido.Item, escolhido.Amount) ? "prometendo-segura" : "") : ("", ""),
			c => escolheu(porItem.TryGetValue(c, out var escolhido) ? escolhido.Item : c), null);
	}
	void RegistrarHandlersDoMercenario()
	{
		_handlers[0x29B] = CpMercInfo;
		_handlers[0x2A2] = HandleMercenaryStat;
		IgnorarPacotes(0x29D);
	}
	void AlternarMercenario(bool soAbrir = false)
	{
		// Without an active mercenary there is nothing to show, so only a chat warning is written.
		if (!Mercenario.Ativo) { _hud.AddChat("Voce nao tem um mercenario contratado.", ColBad, ChatKind.System); return; }
		// The window is created again if it was never made or has since been freed, and the
		// dismiss callback is attached at that point.
		if (mercenario == null || !GodotObject.IsInstanceValid(mercenario))
		{
			mercenario = new MercenarioWindow();
			_hud.GetNode<Control>("HudRoot").AddChild(mercenario);
			mercenario.Dispensar = ConfirmDismissMercenary;
		}
		// Acts as a toggle, but `soAbrir` forces it to open even when it is already visible.
		if (mercenario.Visible && !soAbrir) mercenario.Close();
		else mercenario.Open(new Vector2(40, 260));
	}
	void EncerrarMercenario(uint gid)
	{
		// Notices for another gid are ignored, and so is gid 0, even if `Mercenario.Gid` is also
		// 0.
		if (gid != Mercenario.Gid || gid == 0) return;
		Mercenario.Limpar();
		if (mercenario != null && GodotObject.IsInstanceValid(mercenario)) mercenario.Close();
	}
	void RegistrarHandlersDaLojaDeCompra()
	{
		_handlers[0x810] = CpCompraItemlist;
		_handlers[0x812] = CpCompraFail;
		_handlers[0x813] = CpCompraRes;
		_handlers[0x9E6] = CpCompraNotifica;
		_handlers[0x81A] = CpCompraClose;
	}
	void FecharLojaDeCompra()
	{
		if (!lojaDeCompraAberta) { _hud.AddChat("Voce nao esta com loja de compra aberta.", ColBad, ChatKind.System); return; }
		// The flag is cleared right after sending, without waiting for a reply from the server.
		GameClient.Instance.Map?.Send(new PacketWriter(0x815, 2), false);
		lojaDeCompraAberta = false;
		_hud.AddChat("Loja de compra fechada.", corDosAvisosDoSistema, ChatKind.System);
	}
	void ExecutarAposGiroDaRoleta(Action acao)
	{
		// The casts to long let the difference go negative once the spin has ended. For example,
		// an end time of 5000 ms at tick 3500 gives a wait of 1500, so the timer is set for 1.5 s.
		long wait = (long)roletaGirandoAteMs - (long)Time.GetTicksMsec();
		// If the spin has already finished, the action runs immediately.
		if (wait <= 0) { acao(); return; }
		bool armed = acaoAposGiro != null;
		acaoAposGiro = acao;
		// Only the first pending call creates a timer; later calls just replace the stored action,
		// so the most recent one is kept.
		if (armed) return;
		GetTree().CreateTimer(wait / 1000.0).Timeout += RunPendingAction;
	}
	void PedirAbrirRoleta()
	{
		GameClient.Instance.Map?.Send(new PacketWriter(0xA19, 2), false);
	}
	RoletaWindow GetRoleta()
	{
		// The window is created lazily and reused while it is still valid, so its callbacks are
		// hooked only once.
		if (roleta != null && GodotObject.IsInstanceValid(roleta)) return roleta;
		roleta = new RoletaWindow();
		_hud.GetNode<Control>("HudRoot").AddChild(roleta);
		roleta.Girar = RouletteGenerate;
		roleta.Pegar = RouletteReceiveItem;
		roleta.Closed += RouletteClose;
		return roleta;
	}
	void RegistrarRoletaEColecoes()
	{
		// Starts hidden and anchored top right; the offsets make it 152 by 24 pixels.
		botaoColecoes = EvneVik.UI.UiTheme.Button(EvneVik.Core.Lang.T("Colecoes"), AlternarColecoes);
		botaoColecoes.SetAnchorsPreset(Control.LayoutPreset.TopRight);
		botaoColecoes.OffsetLeft = -176; botaoColecoes.OffsetRight = -24;
		botaoColecoes.OffsetTop = 322; botaoColecoes.OffsetBottom = 346;
		botaoColecoes.AddThemeFontSizeOverride("font_size", 11);
		botaoColecoes.Visible = false;
		_hud.GetChild(0).AddChild(botaoColecoes);
		_hud.GetChild(0).MoveChild(botaoColecoes, 0);         // por baixo dos atalhos e dos avisos da party

		_handlers[0xA1A] = CpRouletteOpen;
		_handlers[0xA1C] = CpRouletteInfo;
		_handlers[0xA20] = CpRouletteResult;
		_handlers[0xA22] = HandleRoletaPremio;
		IgnorarPacotes(0xA1E);
	}
	void RegistrarConsultasEAtalhos()
	{
		RegistrarPacoteVerEquipamento();
		RegistrarHandlersDeNomesERanking();
		CriarAtalhosDoMinimapa();
		RegistrarPacoteSentir();
		RegistrarPacoteEscolhaDeCarrinho();
		RegistrarPacoteTaxas();
		RegistrarPacoteMembrosDaGuilda();
		RegistrarPacotePontosDeRanking();
	}
	void PedirVerEquipamento(uint id)
	{
		GameClient.Instance.Map?.Send(new PacketWriter(0x2D6, 6).U32(id), false);
	}
	void RegistrarPacoteVerEquipamento()
	{
		_handlers[0xB37] = HandleVerEquipamento;
	}
	void PedirRanking(int valor)
	{
		// The value is sent as a 16-bit field.
		GameClient.Instance.Map?.Send(new PacketWriter(0x97C, 4).U16(valor), false);
	}
	void RegistrarHandlersDeNomesERanking()
	{
		_handlers[0xAF7] = HandleNomePorCid;
		_handlers[0x194] = HandleNomePorCidCurto;
		NomesPorCid.Perguntar = RequestUnit;
		_handlers[0x97D] = HandleRanking;
		_handlers[0xAF6] = HandleRankingPontos;
	}
	void AbrirLojaDoacao()
	{
		GameClient.Instance.Map?.Send(new PacketWriter(0x844, 2), false);   // list_cash_item_all_req: abrir a loja de cash
	}
	void MostrarLojaCash()
	{
		// With no cash items loaded, the window does not open; the code sends 0x84A and warns
		// instead.
		if (itensDaLojaCash.Count == 0)
		{
			_hud.AddChat("A loja de cash esta vazia.", ijn, ChatKind.System);
			GameClient.Instance.Map?.Send(new PacketWriter(0x84A, 2), false);
			return;
		}
		// Passes a copy of the item list, so the window does not share `itensDaLojaCash`.
		EvneVik.UI.CashShopWindow.Abrir(_hud, new List<ShopWindow.BuyEntry>(itensDaLojaCash), abasDosItensCash.ToArray(),
			nomesDasAbasCash, cashSaldo, IconeDaMoedaCash(),
			ComprarCash, SendOpcode084A);
	}
	/// <summary>
	/// Runs only while `TestCash` is on, the map is ready and a player exists. `tempoDoTeste` adds
	/// up frame deltas in seconds and the stages run 0→1→2→5→6→3→4: open at 8 s, close after 11 s
	/// once `TesteAba` is negative (the step waits otherwise), reopen at 12 s, close at 15 s, ask
	/// to walk 3 cells along X at 16 s, and at 20 s log the position and turn the test off.
	/// </summary>
	void AvancarTesteCash(double delta)
	{
		if (!TestCash || !_mapaPronto || _jogador == null) return;
		tempoDoTeste += delta;
		if (etapaDoTesteCash == 0 && tempoDoTeste > 8) { etapaDoTesteCash = 1; Log.Info($"[testcash] abrindo; estou em ({_jogador.CellX},{_jogador.CellY})"); AbrirLojaDoacao(); }
		else if (etapaDoTesteCash == 1 && tempoDoTeste > 11 && EvneVik.UI.CashShopWindow.TesteAba < 0) { etapaDoTesteCash = 2; Log.Info($"[testcash] janela aberta: {EvneVik.UI.CashShopWindow.Aberta}; fechando"); EvneVik.UI.CashShopWindow.Fechar(); }
		else if (etapaDoTesteCash == 2 && tempoDoTeste > 12) { etapaDoTesteCash = 5; Log.Info("[testcash] abrindo pela segunda vez"); AbrirLojaDoacao(); }
		else if (etapaDoTesteCash == 5 && tempoDoTeste > 15) { etapaDoTesteCash = 6; Log.Info($"[testcash] segunda vez, janela aberta: {EvneVik.UI.CashShopWindow.Aberta}; fechando"); EvneVik.UI.CashShopWindow.Fechar(); }
		else if (etapaDoTesteCash == 6 && tempoDoTeste > 16) { etapaDoTesteCash = 3; GameClient.Instance.Map?.Send(new PacketWriter(0x35F, 5).Pos((int)_jogador.CellX + 3, (int)_jogador.CellY), false); Log.Info("[testcash] pedi para andar 3 celulas"); }
		else if (etapaDoTesteCash == 3 && tempoDoTeste > 20) { etapaDoTesteCash = 4; TestCash = false; Log.Info($"[testcash] agora estou em ({_jogador.CellX},{_jogador.CellY})"); }
	}
	void EnviarComandoAoServidor(string texto)
	{
		// Returns silently when there is no map connection or no session.
		if (GameClient.Instance.Map == null || Session.Current == null)
		{
			return;
		}
		// The text is sent as "name : command" under opcode 243. It carries a 16-bit zero after
		// the opcode and a terminating zero byte after the encoded text.
		string text = Enc.ToDisplay(Session.Current.Name) + " : " + texto;
		PacketWriter p = new PacketWriter(243, text.Length + 8).U16(0);
		p.Bytes(Enc.FromDisplay(text)).U8(0); GameClient.Instance.Map.Send(p, true);
	}
	void EnviarComandoDoMercado(string texto)
	{
		if (GameClient.Instance.Map == null || Session.Current == null) return;
		// Uses the same packet layout as `EnviarComandoAoServidor`, with "@mercado " put in front
		// of the text.
		string t = Enc.ToDisplay(Session.Current.Name) + " : @mercado " + texto;
		PacketWriter p = new PacketWriter(243, t.Length + 8).U16(0); p.Bytes(Enc.FromDisplay(t)).U8(0); GameClient.Instance.Map.Send(p, true);
	}
	void ChamarNpcGoldPc()
	{
		// The name is written into a fixed 24-byte field.
		GameClient.Instance.Map?.Send(new PacketWriter(0xA16, 26).Fixed("GOLDPCCAFE", 24), false);
	}
	void AtualizarPresencaNosAtalhos()
	{
		if (atalhosDoMinimapa == null) return;
		// The shortcut counts as active only when the points are known (0 or more), the map is
		// ready and nothing is loading.
		bool cim = pontosDePresenca >= 0 && _mapaPronto && !_carregando;
		// Seconds left on the timer. An end of 120.0 s at tick 100000 ms gives 20. No timer gives
		// 0, and a timer that has passed gives a negative value, which is passed on as is.
		double seg = fimDoTimerDePresenca > 0 ? fimDoTimerDePresenca - Time.GetTicksMsec() / 1000.0 : 0;
		atalhosDoMinimapa.Presenca(Math.Max(0, pontosDePresenca), seg, cim);
	}
	/// Moeda do Zeny de cash: primeiro tenta o asset (assets/interface/moeda_cash.png, 28×28);
	/// se não existir, desenha uma moeda por código.
	static ImageTexture IconeDaMoedaCash()
	{
		// Only the loaded asset is cached; the drawn fallback is not stored, so it is rebuilt on
		// every call while the file is missing.
		if (texturaDaMoedaCash != null) return texturaDaMoedaCash;
		string png = EvneVik.Core.ClientConfig.Fora("assets/interface/moeda_cash.png");
		if (File.Exists(png))
		{
			var img = new Image();
			if (img.Load(png) == Error.Ok)
			{
				// The asset is scaled to 28 by 28 whatever its source size.
				img.Resize(28, 28, Image.Interpolation.Lanczos);
				return texturaDaMoedaCash = ImageTexture.CreateFromImage(img);
			}
		}
		// Draws an 18 by 18 coin in rings by distance from (8.5, 8.5). Past 8.6 the pixel is
		// transparent, from 7.2 to 8.6 it is a dark rim, then comes the face, a dark inner ring
		// and a bright center.
		var fb = Image.CreateEmpty(18, 18, false, Image.Format.Rgba8);
		var c = new Vector2(8.5f, 8.5f);
		for (int y = 0; y < 18; y++) for (int x = 0; x < 18; x++)
		{
			float d = new Vector2(x, y).DistanceTo(c);
			Color col = d > 8.6f ? new Color(0, 0, 0, 0)
				: d > 7.2f ? new Color(0.45f, 0.27f, 0.05f)
				: d > 4.6f ? new Color(1f, 0.9f, 0.55f)      // cara mais clara
				: d > 3.4f ? new Color(0.62f, 0.4f, 0.08f)   // anel interno dourado escuro
				:              new Color(1f, 0.84f, 0.4f);    // brilho central
			// Only face-band pixels get lightened. Pixel (4,4) lies at about 6.36 with x+y of 8,
			// so it is lightened; pixel (3,3) lies at about 7.78 on the rim and is not.
			if (d <= 7.2f && x + y < 11 && d > 4.6f) col = col.Lightened(0.35f);  // brilho no topo esquerdo
			fb.SetPixel(x, y, col);
		}
		return ImageTexture.CreateFromImage(fb);
	}
	void CriarAtalhosDoMinimapa()
	{
		// The panel starts hidden, and each button calls back into this scene or into
		// `MercadoWindow`.
		atalhosDoMinimapa = new EvneVik.UI.AtalhosDoMinimapa
		{
			AbrirCash = AlternarCashShop,
			AbrirPresenca = AlternarPresenca,
			AbrirMercado = EvneVik.UI.MercadoWindow.Abrir,
			AbrirRoleta = AlternarRoleta
		};
		atalhosDoMinimapa.SetAnchorsPreset(Control.LayoutPreset.TopRight);
		// Gives a panel 237.5 wide and 91.6 tall, measured from the right edge.
		atalhosDoMinimapa.OffsetLeft = -248.75f; atalhosDoMinimapa.OffsetRight = atalhosDoMinimapa.OffsetLeft + 237.5f;
		atalhosDoMinimapa.OffsetTop = 232; atalhosDoMinimapa.OffsetBottom = 323.6f;
		atalhosDoMinimapa.Visible = false;
		_hud.Atalhos = atalhosDoMinimapa;
		_hud.GetChild(0).AddChild(atalhosDoMinimapa);
		_hud.GetChild(0).MoveChild(atalhosDoMinimapa, 0);             // por baixo dos avisos da party
		PainelEmCache.Ligar(atalhosDoMinimapa, 12);
		EvneVik.UI.MercadoWindow.Ligar(this);
		EvneVik.UI.MercadoWindow.Enviar = EnviarComandoDoMercado;
		Friends.PedirClasses = AbrirAmigosClasse;
		EvneVik.Data.CoresLivres.Enviar = EnviarComandoAoServidor;
		EvneVik.Data.CoresLivres.Mudou = RefreshLookDe;
		EvneVik.Data.CoresLivres.Abrir = AbrirCores;
		EvneVik.Data.CoresLivres.AbrirVisual = AbrirRoupa;
		EvneVik.UI.PasseWindow.Pedir = AbrirPasse;
		EvneVik.UI.PasseWindow.Perto = this;
		EvneVik.UI.AlbumPeixesWindow.Pedir = AbrirAlbumPeixes;
		EvneVik.UI.AlbumPeixesWindow.Perto = this;
		NavegacaoWindow.Ir = IniciarNavegacao; NavegacaoWindow.MapaAtual = CurrentMapName; NavegacaoWindow.Parar = OnRouteDisabled;
		// The list is rebuilt on each call from items currently equipped, taking each one's id and
		// refine level.
		AssistenteEquipado = () => Inventory.Items.Values.Where(i => i.IsEquipped).Select(i => new AssistenteCfg.Peca { ItemId = i.ItemId, Refino = i.Refine }).ToList();
		Entity.AnotarAtraso = FotografarSalto;
		EvneVik.UI.CashTopWindow.Enviar = EnviarComandoAoServidor;
		EvneVik.UI.CashTopWindow.Perto = this;
		Friends.PedirClassePorNome = ClassePm;
		EvneVik.UI.MercadoWindow.Zeny = ZenyAtual;
		EvneVik.UI.MercadoWindow.Mochila = InventoryItems;
		EvneVik.UI.MercadoWindow.Avisar = Aviso;
		// These ids are registered before the ignore list in `RegistrarPacotesDeServicos`, so
		// 0xA15 keeps `HandlePresenca` there.
		_handlers[0xA15] = HandlePresenca;
		_handlers[0xA17] = OnDynamicNpcResult;
		_handlers[0xB6E] = HandleCashPontos;
		_handlers[0x8CA] = HandleCashItens;
		_handlers[0x849] = HandleCashCompra;
	}
}
