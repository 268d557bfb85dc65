/*
 * Handles incoming map-server packets for trade, quests, achievements, the rune tablet window,
 * skill hits and effects, friends, mail, attachments, party, cart and player vending shops, and
 * sends the matching outgoing requests. Each handler reads fields from p.Data at fixed byte
 * offsets with BitConverter, then hands them to a state object (Trade, Quests, Achievements,
 * Friends, Mail, Cart) or a HUD window, often adding a chat line. Outgoing packets go through
 * GameClient.Instance.Map?.Send, so nothing is sent while there is no map connection. State shared
 * between handlers includes _entidades, _missoesNoMinimapa, runaEmUso and tituloDaMinhaLoja.
 * OpenVendingShop stores tituloDaMinhaLoja, and OnLojaItens reads it later when the shop's item
 * list arrives.
 */
using System;
using System.Collections.Generic;
using Godot;
using EvneVik.Core;
using EvneVik.Data;
using EvneVik.Effects;
using EvneVik.Net;
using EvneVik.UI;
using EvneVik.World;

namespace EvneVik.Game;

public partial class WorldScene : Node
{
	/// <summary>Pedido de troca para um jogador.</summary>
	private void AskTrade(uint gid)
	{
		// PartnerName is updated only when the gid is a known entity; otherwise the previous value
		// stays and is used in the chat line below.
		if (_entidades.TryGetValue(gid, out var e)) Trade.PartnerName = e.Name;
		GameClient.Instance.Map?.Send(new PacketWriter(0x0E4, 6).U32(gid), false);
		var sis = Lang.F("Pedido de troca enviado para {0}.", Trade.PartnerName);
		_hud.AddChat(sis, ColInfo, ChatKind.System);
	}

	private void SetTradeZeny(long z)
	{
		// Keeps the offer between 0 and the zeny the HUD shows. For example, 5000 with 1200 in
		// hand sends 1200, and a negative amount sends 0. The same clamped value is then stored
		// locally, so the client and server agree.
		z = Math.Clamp(z, 0, _hud.Zeny);
		GameClient.Instance.Map?.Send(new PacketWriter(0x0E8, 8).U16(0).U32((uint)z), false);
		Trade.SetMyZeny(z);
	}

	private void OnQuestAdd(Packet p)
	{
		// The title is looked up twice, once for the chat line and once for the toast, with
		// slightly different colours.
		var q = Quests.ParseAdd(p.Data);
		_hud.AddChat(Lang.F("Nova missao: {0}", Quests.Title(q.Id)),
			new Color(1f, 0.85f, 0.45f), ChatKind.System);
		_hud.Toast(Lang.F("Nova missao: {0}", Quests.Title(q.Id)),
			new Color(1f, 0.75f, 0.3f), "!");
	}
	// Marcador da missao no minimapa: id, XY, abates atuais, abates necessarios.
	private void OnQuestMinimapMark(Packet p)
	{
		var md = p.Data;
		// Layout: mob gid u32 at 2, cell X and Y u16 at 6 and 8, current and needed kills u16 at
		// 10 and 12.
		uint mobGid = BitConverter.ToUInt32(md, 2);
		int x = BitConverter.ToUInt16(md, 6), y = BitConverter.ToUInt16(md, 8);
		int cur = BitConverter.ToUInt16(md, 10), need = BitConverter.ToUInt16(md, 12);
		// A current count of 9999 or more removes the marker instead of storing it, and the entity
		// receives -1 as its count.
		if (cur >= 9999) _missoesNoMinimapa.Remove(mobGid);
		else _missoesNoMinimapa[mobGid] = (x, y, cur, need);
		// IsInstanceValid skips entities that are still in the dictionary but whose Godot node has
		// been freed.
		if (_entidades.TryGetValue(mobGid, out var ent) && Godot.GodotObject.IsInstanceValid(ent))
			ent.DefinirMissao(cur >= 9999 ? -1 : cur, need);
		// The whole marker collection is pushed on every update, not just the changed entry.
		_hud.SetMinimapQuests(_missoesNoMinimapa.Values);
	}
	private void OnAchievementUpdate(Packet p)
	{
		var upd = Achievements.ParseUpdate(p.Data);
		// A null parse result shows nothing.
		if (upd == null) return;
		var titulo = Achievements.Title(upd.Id);
		_hud.AddChat(Lang.F("Conquista concluida: {0}", titulo), new Color(1f, 0.85f, 0.35f), ChatKind.System);
		_hud.Toast(Lang.F("Conquista: {0}", titulo), new Color(1f, 0.78f, 0.25f), "★");
	}
	private void OnAchievementReward(Packet p)
	{
		// Byte 2 is the success flag and the achievement id is the u32 at offset 3. The id is
		// acknowledged whether or not the claim succeeded.
		bool ok = p.Data[2] != 0; uint id = BitConverter.ToUInt32(p.Data, 3);
		Achievements.RewardAck(id, ok);
		_hud.AddChat(ok ? Lang.F("Recompensa de \"{0}\" resgatada!", Achievements.Title(id))
			: Lang.T("Nenhuma recompensa para resgatar."), ok ? new Color(0.6f, 1f, 0.6f) : ColBad, ChatKind.System);
	}
	/// <summary>
	/// The colour and UV set here apply to the vertex added right after, so the two setters must
	/// come before SurfaceAddVertex. Both u0 and u1 go into one UV pair.
	/// </summary>
	private void EmitirSegmento(Vector3 a, float u0, float u1, ref MatLaser mat)
	{
		malhaDasSetas.SurfaceSetColor(mat.Cor);
		malhaDasSetas.SurfaceSetUV(new Vector2(u0, u1));
		malhaDasSetas.SurfaceAddVertex(a);
	}
	// ===== janela de runas =====
	private void OnRuneTablet(Packet p)
	{
		// A zero at byte 2 means close. The window is closed only if it exists and its node is
		// still valid.
		if (p.Data[2] == 0)
		{
			if (runas != null && GodotObject.IsInstanceValid(runas)) runas.Close();
			return;
		}
		var win = BuscaRunas();
		// A 3-byte 0xBE0 packet with byte 1 is sent before the window opens.
		GameClient.Instance.Map?.Send(new PacketWriter(0xBE0, 3).U8(1), false);
		win.Abrir();
		if (TestRunas) { Log.Info("[runas] janela aberta"); ExecutarTesteRunas(win); }
	}
	/// <summary>Lista de runas de uma tag.</summary>
	private void OnRunas(Packet p)
	{
		// Tag u16 at 5, count u16 at 7, then u32 rune ids from offset 9.
		int tag = BitConverter.ToUInt16(p.Data, 5), n = BitConverter.ToUInt16(p.Data, 7);
		var lista = new List<int>();
		// The loop stops at the count or at the end of the data, whichever comes first. For
		// example, n = 10 with a 25-byte payload reads 4 ids, because a fifth would need bytes 25
		// to 28.
		for (int i = 0; i < n && 9 + i * 4 + 4 <= p.Data.Length; i++)
			lista.Add((int)BitConverter.ToUInt32(p.Data, 9 + i * 4));
		if (TestRunas) Log.Info($"[runas] tag {tag}: {lista.Count} runas ativadas");
		BuscaRunas().RunasDaTag(tag, lista);
	}
	private void OnBoards(Packet p)
	{
		int tag = BitConverter.ToUInt16(p.Data, 5), n = BitConverter.ToUInt16(p.Data, 7);
		var lista = new List<(int M, int L, int P)>();
		// Each entry is 8 bytes: a u32 followed by two u16 values. The count check is bounded by
		// the payload length, the same way as in OnRunas.
		for (int i = 0; i < n && 9 + i * 8 + 8 <= p.Data.Length; i++)
		{
			int o = 9 + i * 8;
			lista.Add(((int)BitConverter.ToUInt32(p.Data, o),
                BitConverter.ToUInt16(p.Data, o + 4),
                BitConverter.ToUInt16(p.Data, o + 6)));
		}
		if (TestRunas) Log.Info($"[runas] tag {tag}: {lista.Count} tabuas ativadas");
		BuscaRunas().TabuasDaTag(tag, lista);
	}
	private void OnRuneActiveResult(Packet p)
	{
		if (TestRunas) Log.Info($"[runas] ativar runa: resultado {p.Data[2]}");
		// Result byte at 2, tag u16 at 3, rune id u32 at 5.
		BuscaRunas().ResultadoRuna(p.Data[2], BitConverter.ToUInt16(p.Data, 3), (int)BitConverter.ToUInt32(p.Data, 5));
	}
	private void OnBoardActiveResult(Packet p)
	{
		if (TestRunas) Log.Info($"[runas] ativar tabua: resultado {p.Data[2]}");
		// Same header as the rune result, plus two u16 values at 9 and 11.
		BuscaRunas().ResultadoTabua(p.Data[2], BitConverter.ToUInt16(p.Data, 3),
			(int)BitConverter.ToUInt32(p.Data, 5), BitConverter.ToUInt16(p.Data, 9), BitConverter.ToUInt16(p.Data, 11));
	}
	private void OnRuneReinforceResult(Packet p)
	{
		// Grade and failure count are read from the same offsets 9 and 11 that are passed on
		// below.
		if (TestRunas) Log.Info($"[runas] reforco: resultado {p.Data[2]} grau {BitConverter.ToUInt16(p.Data, 9)} falhas {BitConverter.ToUInt16(p.Data, 11)}");
		BuscaRunas().ResultadoReforco(p.Data[2], BitConverter.ToUInt16(p.Data, 3),
			(int)BitConverter.ToUInt32(p.Data, 5), BitConverter.ToUInt16(p.Data, 9), BitConverter.ToUInt16(p.Data, 11));
	}
	private void OnRuneInUse(Packet p)
	{
		int tag = BitConverter.ToUInt16(p.Data, 3), board = (int)BitConverter.ToUInt32(p.Data, 5);
		if (TestRunas) Log.Info($"[runas] em uso: tag {tag} tabua {board}");
		// A tag of 0 leaves runaEmUso unchanged, and a board of 0 resets it to default. The open
		// window is told in every case.
		if (tag != 0) runaEmUso = board != 0 ? (tag, board) : default;
		if (runas != null && GodotObject.IsInstanceValid(runas)) runas.EmUso(tag, board);
	}

	private void OnBoardInUse(Packet p)
	{
		int tag = BitConverter.ToUInt16(p.Data, 3), board = (int)BitConverter.ToUInt32(p.Data, 5);
		// Unlike OnRuneInUse, this always overwrites runaEmUso, even with zeros.
		runaEmUso = (tag, board);
		if (runas != null && GodotObject.IsInstanceValid(runas)) runas.EmUso(tag, board);
	}
	/// <summary>(id u32) x8 @2, (qtd u16) x8 @34 — resultado @50.</summary>
	private void OnRuneReturn(Packet p)
	{
		// The layout is fixed at eight slots, so the payload must be at least 51 bytes long.
		var itens = new List<(int A, int C)>();
		for (int i = 0; i < 8; i++)
		{
			int gid = (int)BitConverter.ToUInt32(p.Data, 2 + i * 4), q = BitConverter.ToUInt16(p.Data, 34 + i * 2);
			// Slots with a zero id or a zero quantity are empty and are skipped.
			if (gid != 0 && q > 0) itens.Add((gid, q));
		}
		int res = p.Data[50];
		if (TestRunas) Log.Info($"[runas] desmontar: resultado {res}, {itens.Count} itens");
		BuscaRunas().ResultadoDesmonte(res, itens);
	}
	private void OnAmmoAction(Packet p)
	{
		// Codes outside 0 to 3 produce no message.
		int cmd = BitConverter.ToInt16(p.Data, 2);
		string? msg = cmd switch
		{
			0 => Lang.T("Equipe a municao certa primeiro."),
			1 => Lang.T("Voce nao pode atacar nem usar habilidades: limite de peso excedido."),
			2 => Lang.T("Voce nao pode usar habilidades: limite de peso excedido."),
			3 => Lang.T("Municao equipada."),
			_ => null,
		};
		// Only code 3 reports success, so it gets the light-blue colour; the others use ColBad.
		if (msg != null) _hud.AddChat(msg, cmd == 3 ? new Color(0.75f, 0.9f, 1f) : ColBad, ChatKind.System);
	}
	private void OnSkillDamage(Packet p)
	{
		var d = p.Data;
		// Bytes 12 to 15 are not read. The last three arguments come from the i32 at 24, the i16
		// at 30 and the signed byte at 32.
		GolpeDeSkill(d, BitConverter.ToUInt16(d, 2),
			BitConverter.ToUInt32(d, 4), BitConverter.ToUInt32(d, 8),
			BitConverter.ToInt32(d, 16), BitConverter.ToInt32(d, 20), BitConverter.ToInt32(d, 24),
			BitConverter.ToInt16(d, 30), (sbyte)d[32]);
	}
	private void OnSkillDamageGround(Packet p)
	{
		var d = p.Data;
		// The ground variant shares the first five fields but takes the i16 at 28, the i16 at 32
		// and the signed byte at 34 for the last three arguments.
		GolpeDeSkill(d, BitConverter.ToUInt16(d, 2),
			BitConverter.ToUInt32(d, 4), BitConverter.ToUInt32(d, 8),
			BitConverter.ToInt32(d, 16), BitConverter.ToInt32(d, 20),
			BitConverter.ToInt16(d, 28), BitConverter.ToInt16(d, 32), (sbyte)d[34]);
	}
	/// <summary>
	/// The u32 at offset 2 is passed straight to EndCast.
	/// </summary>
	private void OnSkillCastBegin(Packet p) => EndCast(BitConverter.ToUInt32(p.Data, 2));
	private void OnMapEffectChange(Packet p)
	{
		// The u32 at offset 6 is mapped to a local effect id. Unlisted values, such as 4 or
		// anything above 9, become -1, and no effect is played.
		int doping = (int)BitConverter.ToUInt32(p.Data, 6) switch
		{
			0 => 371, 1 => 158, 7 => 338, 8 => 337, 9 => 582, 2 => 155, 3 => 154, 5 => 305, 6 => 306,
			_ => -1,
		};
		if (doping >= 0) OnServerEffect(BitConverter.ToUInt32(p.Data, 2), doping);
	}
	private void OnTalkBox(Packet p)
	{
		// The text runs from offset 6 to the end of the packet. Blank results are dropped.
		var txt = Enc.ToDisplay(new BinReader(p.Data, 6).FixedString(p.Data.Length - 6));
		if (!string.IsNullOrWhiteSpace(txt))
			_hud.AddChat(Lang.F("Caixa Falante: {0}", txt), new Color(1f, 0.85f, 0.4f), ChatKind.System);
	}
	private void OnNotifyEffect0(Packet p)
	{
		uint who = BitConverter.ToUInt32(p.Data, 2);
		int effId = (int)BitConverter.ToUInt32(p.Data, 6);
		// For the player's own account, _clima gets the effect first. When it returns true, the
		// generic effect is not played.
		if (who == Session.AccountId && _clima.OnServerEffect(effId)) return;
		OnServerEffect(who, effId);
	}
	private void OnExtraNotice(Packet p)
	{
		// A u64 at offset 2 and the byte at offset 10 are passed through as they are.
		_clima.SyncServer(
			(long)BitConverter.ToUInt64(p.Data, 2),
			p.Data[10]);
	}
	private void OnNotifyEffect(Packet p)
	{
		OnServerEffect(BitConverter.ToUInt32(p.Data, 2), (int)BitConverter.ToUInt32(p.Data, 6));
	}
	// Efeito no chao: sem XY no pacote, usa a celula da entidade.
	private void OnSkillEffect(Packet p)
	{
		// Without the effects system or the map there is nothing to draw.
		if (_efeitos == null || _mapa == null) return;
		uint gid = BitConverter.ToUInt32(p.Data, 2);
		int effectId = BitConverter.ToUInt16(p.Data, 6), level = BitConverter.ToUInt16(p.Data, 8);
		int targetX = BitConverter.ToInt16(p.Data, 10), targetY = BitConverter.ToInt16(p.Data, 12);
		int duracao = (int)BitConverter.ToUInt32(p.Data, 14);
		// A non-positive target coordinate falls back to the caster entity's cell, rounded to
		// whole cells.
		if (targetX <= 0 || targetY <= 0)
		{
			if (_entidades.TryGetValue(gid, out var alvo))
			{
				targetX = Mathf.RoundToInt(alvo.CellX);
				targetY = Mathf.RoundToInt(alvo.CellY);
			}
		}
		// If the fallback also gives no positive cell (the entity is unknown or at 0), nothing is
		// drawn.
		if (targetX <= 0 || targetY <= 0) return;
		// The size is chosen in order: SkillDb scale, then EffectDb cast size, then 5.
		int grau = SkillDb.Scale(effectId, level);
		if (grau <= 0) grau = EffectDb.CastSize(effectId, level);
		if (grau <= 0) grau = 5;
		// The height is sampled at the cell centre (+0.5) and negated for EffPos. The duration is
		// at least 500.
		_efeitos.AlvoNoChao(new EffPos(targetX, targetY, -_mapa.HeightAt(targetX + 0.5f, targetY + 0.5f)),
			grau, Math.Max(duracao, 500));
	}
	private void OnFriendLogin(Packet p)
	{
		// The old online state must be read before ParseState updates the list. A friend not yet
		// in the list gives antes = false and ant = null.
		bool antes = Friends.List.TryGetValue(BitConverter.ToUInt32(p.Data, 6), out var ant) && ant.Online;
		var f = Friends.ParseState(p.Data);
		// Notices are shown only after the map is ready, when AvisoDeLogin is on, for friends
		// already known, and only when the online state actually changes.
		if (_mapaPronto && AvisoDeLogin && f.Online != antes && ant != null)
		{
			_hud.AddChat(Lang.F(f.Online ? "{0} entrou no jogo." : "{0} saiu do jogo.", f.Name),
				corDosAvisosDeAmigos, ChatKind.System);
			if (f.Online) _hud.Toast(Lang.F("{0} esta online", f.Name), new Color(0.45f, 0.9f, 0.45f), "♥");
		}
	}
	private void OnFriendOutcome(Packet p)
	{
		// Result u16 at 2, two u32 ids at 4 and 8, and a 24-byte name at 12. Only result 0 adds
		// the friend.
		int res = BitConverter.ToUInt16(p.Data, 2);
		uint acc = BitConverter.ToUInt32(p.Data, 4), aid = BitConverter.ToUInt32(p.Data, 8);
		string nome = Enc.ToDisplay(new BinReader(p.Data, 12).FixedString(24));
		if (res == 0) Friends.Added(acc, aid, nome);
		// Every result of 3 or more is reported as the other player's list being full.
		string msg = res switch
		{
			0 => Lang.F("{0} agora e seu amigo.", nome),
			1 => Lang.F("{0} recusou o pedido de amizade.", nome),
			2 => Lang.T("Sua lista de amigos esta cheia."),
			_ => Lang.F("A lista de amigos de {0} esta cheia.", nome),
		};
		_hud.AddChat(msg, res == 0 ? corDosAvisosDeAmigos : ColBad, ChatKind.System);
	}

	private void SendRequest(string name)
	{
		// The name is written into a fixed 24-byte field after the 2-byte header, 26 bytes in
		// total.
		var w = new PacketWriter(0x202, 26); w.Bytes(NameBytes(name, 24));
		GameClient.Instance.Map?.Send(w, false);
		// The confirmation is posted right away, without waiting for a server reply.
		_hud.AddChat(Lang.F("Pedido de amizade enviado para {0}.", name), corDosAvisosDeAmigos, ChatKind.System);
	}

	// ===== correio =====
	private void OnMailUnread(Packet p) { Mail.HasUnread = p.Data[2] != 0; _hud.SetMailIcon(Mail.HasUnread); }
	private void OnMailZenyResult(Packet p)
	{
		// A zero at byte 11 means success, and the u64 at offset 2 is passed to Mail.ClearedZeny.
		if (p.Data[11] == 0)
			Mail.ClearedZeny(BitConverter.ToUInt64(p.Data, 2));
		else _hud.AddChat("Voce nao pode carregar mais zeny.", ColBad, ChatKind.System);
	}
	private void OnMailItemResult(Packet p)
	{
		if (p.Data[11] == 0)
			Mail.ClearedItems(BitConverter.ToUInt64(p.Data, 2));
		else _hud.AddChat("Sem espaco ou peso para pegar os itens.", ColBad, ChatKind.System);
	}
	private void OnMailRecipientCheck(Packet p)
	{
		// Any value other than 1 at byte 26 means the compose window cannot be used now.
		if (p.Data[26] != 1) _hud.AddChat("Nao e possivel escrever agora (feche armazem ou troca).", ColBad, ChatKind.System);
	}

	// ===== anexo / grupo / carrinho =====
	private void OnAttachResult(Packet p)
	{
		int cr = p.Data[2];
		string? msg = cr switch
		{
			0 => null,
			1 => "Peso demais no anexo.",
			3 => "Sem espaco para mais anexos.",
			4 => "Esse item nao pode ser enviado.",
			_ => "Nao foi possivel anexar.",
		};
		// On success the attached item is rebuilt from the payload: index 3, amount 5, id 7, type
		// 11, identified flag 12, cards from 14 and refine at 62.
		if (cr == 0)
		{
			var it = new InvItem
			{
				Index = BitConverter.ToUInt16(p.Data, 3), Amount = BitConverter.ToUInt16(p.Data, 5),
				ItemId = (int)BitConverter.ToUInt32(p.Data, 7), Type = p.Data[11], Identified = p.Data[12] != 0,
				Refine = p.Data[62],
			};
			// This writes into it.Cards, so the array must already hold at least four slots.
			for (int c = 0; c < 4; c++) it.Cards[c] = (int)BitConverter.ToUInt32(p.Data, 14 + c * 4);
			Mail.ItemAttached(it);
		}
		else if (msg != null)
			_hud.AddChat(msg, ColBad, ChatKind.System);
	}
	private void OnPartyJoinReq(Packet p)
	{
		Enc.ToDisplay(new BinReader(p.Data, 2).FixedString(24));
		string party = Enc.ToDisplay(new BinReader(p.Data, 26).FixedString(24));
		// A non-zero u32 at offset 54 means the leader refused.
		bool recusou = BitConverter.ToUInt32(p.Data, 54) != 0;
		_hud.AddChat(recusou ? Lang.F("O lider do grupo [{0}] recusou o seu pedido de entrada.", party)
			: Lang.F("O lider do grupo [{0}] aprovou o seu pedido de entrada.", party),
			recusou ? ColBad : new Color(0.6f, 1f, 0.6f), ChatKind.System);
	}
	private void OnCartOff(Packet p)
	{
		Cart.Off();
		_hud.CartWin.Close();
	}
	private void OnCartAddFail(Packet p)
	{
		// A zero at byte 2 means weight; any other value means the cart is full.
		_hud.AddChat(p.Data[2] == 0 ? "Peso do carrinho excedido." : "O carrinho esta cheio.", new Color(1, .5f, .5f), ChatKind.System);
	}

	// ===== lojas de jogadores =====
	private void OnVendingSetup(Packet p)
	{
		_hud.VendSetup.Begin(BitConverter.ToUInt16(p.Data, 2));
	}

	private void OnItemArrowList(Packet p)
	{
		var miña = p.Data;
		var ids = new List<int>();
		// Item ids are u32 values read from offset 4 in 4-byte steps, and any trailing partial
		// word is ignored.
		for (int off = 4; off + 4 <= miña.Length; off += 4) ids.Add((int)BitConverter.ToUInt32(miña, off));
		if (ids.Count == 0) return;
		// When the list has either of these ids, or the last skill used was 41, the choice is
		// treated as picking a shop currency rather than crafting arrows.
		bool aLoja = ids.Contains(41005) || ids.Contains(41006)
			|| ultimaSkillUsada == 41;
		if (aLoja)
		{
			// A non-zero TestVendCurrency skips the dialog and sends that currency at once.
			if (TestVendCurrency != 0)
			{
				_hud.VendSetup.Currency = VendCurrency.Name(TestVendCurrency);
				SendMakeArrow(TestVendCurrency);
				return;
			}
			ItemChoiceWindow.Ask(_hud, Lang.T("Moeda da loja"),
				Lang.T("Em qual moeda os compradores vao pagar?"),
				ids,
				CurrencyLabel,
				ChooseVendCurrency);
			return;
		}
		// Both paths end by sending the chosen id through SendMakeArrow.
		ItemChoiceWindow.Ask(_hud, Lang.T("Criar flechas"),
			Lang.T("Escolha o item para transformar em flechas:"),
			ids, CurrencyItemLabel, WorldScene.SendMakeArrow);
	}
	internal static void SendMakeArrow(int id) => GameClient.Instance.Map?.Send(new PacketWriter(0x1AE, 6).U32((uint)id), false);
	private void ChooseVendCurrency(int currency)
	{
		// Choosing 0 leaves the currency label unchanged but still sends 0.
		if (currency != 0)
			_hud.VendSetup.Currency = VendCurrency.Name(currency);
		SendMakeArrow(currency);
	}

	private void OpenVendingShop(string data, List<(int Id, int Qtd, int Preco)> items)
	{
		// The title is kept for OnLojaItens, which builds the shop window's title from it.
		tituloDaMinhaLoja = data;
		// The length is 2 (id) + 2 (length) + 80 (title) + 1 (flag) = 85, plus 8 bytes per item.
		// For example, 3 items give 109.
		var w = new PacketWriter(0x1B2, 85 + items.Count * 8)
			.U16(85 + items.Count * 8)
			.Bytes(NameBytes(data, 80)).U8(1);
		foreach (var (id, qtd, preco) in items)
			w.U16(id).U16(qtd).U32((uint)preco);
		GameClient.Instance.Map?.Send(w, true);
	}
	private void OnLojaAberta(Packet p)
	{
		// Result byte at 2. Code 0 is silent and code 3 is a location error.
		string? msg = p.Data[2] switch
		{
			0 => null,
			3 => "Nao e possivel abrir uma loja neste local.",
			_ => "Nao foi possivel abrir a loja.",
		};
		if (msg != null)
			_hud.AddChat(msg, new Color(1f, 0.5f, 0.5f), ChatKind.System);
	}
	private void OnLojaItens(Packet p)
	{
		var d = p.Data;
		var itens = new List<(int Index, int Id, int Qtd, int Preco, InvItem Item)>();
		// Records are 58 bytes long from offset 8: price u32 at +0, index at +4, quantity at +6.
		// LerItem reads the rest.
		for (int off = 8; off + 58 <= d.Length; off += 58)
		{
			int price = (int)BitConverter.ToUInt32(d, off);
			int idx = BitConverter.ToInt16(d, off + 4), qtd = BitConverter.ToInt16(d, off + 6);
			InvItem it = LerItem(d, off, off + 9, off + 8, off + 13, off + 15, off + 56, qtd);
			itens.Add((idx, it.ItemId, qtd, price, it));
		}
		// The stored title goes through VendCurrency.Split, whose out value is discarded.
		_hud.VendMine.Title = string.IsNullOrEmpty(tituloDaMinhaLoja) ? Lang.T("Minha loja") : VendCurrency.Split(tituloDaMinhaLoja, out _);
		_hud.VendMine.SetItems(itens, _hud.VendSetup.Currency);
		// The close callback is set only once, so later item lists don't replace it.
		if (_hud.VendMine.SendClose == null) _hud.VendMine.SendClose = FecharLojaPrópria;
	}
	/// <summary>Fecha a propria loja.</summary>
	private void FecharLojaPrópria()
	{
		// Sends the 2-byte 0x12E request, closes the window and removes the player's own shop
		// sign.
		GameClient.Instance.Map?.Send(new PacketWriter(0x12E, 2), false);
		_hud.VendMine.Close();
		RemovePetto(Session.AccountId);
	}
	private void OnLojaVendido(Packet p)
	{
		var q = p.Data;
		// Index u16 at 2, quantity u16 at 4, earnings i32 at 14.
		int idx = BitConverter.ToUInt16(q, 2), qtd = BitConverter.ToUInt16(q, 4);
		int ganho = BitConverter.ToInt32(q, 14);
		_hud.VendMine.Sold(idx, qtd, ganho);
		_hud.AddChat(Lang.F("Voce vendeu {0} item(ns) na sua loja.", qtd), new Color(0.6f, 1f, 0.6f), ChatKind.System);
		SoundManager.PlayUi("effect/ef_steal", 0.8f);
	}
	private void OnPlacaLoja(Packet p)
	{
		uint acc = BitConverter.ToUInt32(p.Data, 2);
		// The sign is keyed by the account id, with an 80-byte title from offset 6.
		string title = Enc.ToDisplay(new BinReader(p.Data, 6).FixedString(80));
		SetPetto(acc, title);
	}
	private void OnPlacaFechada(Packet p)
	{
		RemovePetto(BitConverter.ToUInt32(p.Data, 2));
	}
	private void OnLojaCatalogo(Packet p)
	{
		var d = p.Data;
		uint gid = BitConverter.ToUInt32(d, 4);
		uint loja = BitConverter.ToUInt32(d, 8);
		var itens = new List<(int Idx, int Id, int Qtd, int Preco, InvItem Item)>();
		// Records are 64 bytes long from offset 12. Here the quantity comes before the index (+4,
		// +6), the reverse of the own-shop list, and the location is the u32 at +56.
		for (int off = 12; off + 64 <= d.Length; off += 64)
		{
			int price = (int)BitConverter.ToUInt32(d, off);
			int qtd = BitConverter.ToUInt16(d, off + 4), idx = BitConverter.ToInt16(d, off + 6);
			InvItem it = LerItem(d, off, off + 9, off + 8, off + 13, off + 15, off + 62, qtd);
			it.Location = (int)BitConverter.ToUInt32(d, off + 56);
			itens.Add((idx, it.ItemId, qtd, price, it));
		}
		// The shop's name comes from its known sign when there is one; otherwise a generic label
		// is used.
		var nome = _vendingShops.TryGetValue(gid, out var sign) ? sign.ShopTitle : Lang.T("Loja");
		_hud.VendBuy.Show(gid, loja, nome, itens);
	}
	private void OnLojaCompraFalhou(Packet p)
	{
		// The result byte is at offset 6. Code 0 means the purchase went through, so this handler
		// also reports success.
		string? m = p.Data[6] switch
		{
			0 => null,
			1 => "Zeny insuficiente.",
			2 => "Peso excedido.",
			4 => "O vendedor nao tem mais essa quantidade.",
			5 => "O vendedor esta negociando agora.",
			6 => "A loja mudou. Abra de novo.",
			_ => "Nao foi possivel comprar.",
		};
		if (m == null) _hud.AddChat("Compra realizada.", new Color(0.6f, 1f, 0.6f), ChatKind.System);
		else _hud.AddChat(m, new Color(1f, 0.5f, 0.5f), ChatKind.System);
	}

	private void OnRefreshToggled(bool enabled)
	{
		// Turning the toggle off does nothing. Only enabling it triggers a refresh.
		if (enabled) Refresh();
	}
}
