/*
 * Handles the server's NPC-service packets and sends the client's replies. The services are shops,
 * the bank, server-requested windows, backpack expansion, grade and enchant, the stylist, skill
 * choices, and the refine, repair, craft and cook lists. Each handler reads fields at fixed
 * offsets in Packet.Data, turns result codes into Lang texts for the HUD chat, or opens a window
 * or choice dialog. Replies are built with PacketWriter and sent through GameClient.Instance.Map
 * with a null-conditional call, so nothing is sent while Map is null. Shared state includes
 * _bancoSaldo, _premiacao, _handlers and static fields of other windows.
 */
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
    /// <summary>
    /// Reads a 16-bit result code at offset 10 and maps it to a purchase message. Unlisted codes
    /// such as 1 or 5 fall to the generic failure text, and only code 0 gets the green colour.
    /// </summary>
    private void AddServerMsg(Packet p)
    {
        ushort code = BitConverter.ToUInt16(p.Data, 10);
        string msg = code switch
        {
            0 => "Compra realizada.",
            2 => "Item invalido.",
            3 => "Peso excedido.",
            4 => "Voce nao pode carregar tantos tipos de itens.",
            6 => "Saldo insuficiente.",
            _ => "Nao foi possivel comprar.",
        };
        _hud.AddChat(msg, code == 0 ? new Color(0.6f, 1.0f, 0.6f) : ColBad, ChatKind.System);
    }

    /// <summary>Janela de itens alugáveis. Cada registro tem 19 bytes: itemId U32 @0, type U8 @4,
    ///   price U32 @5, timeprice U32 @9.</summary>
    private void OnRentalCashList(Packet p)
    {
        var lista = new List<EvneVik.UI.ShopWindow.BuyEntry>();
        var dias = new List<int>();
        // Records start after a 4-byte header, and the bound keeps only whole 19-byte records.
        // Example: a 42-byte packet gives records at 4 and 23, and the loop stops at 42.
        for (int off = 4; off + 19 <= p.Data.Length; off += 19)
        {
            lista.Add(new EvneVik.UI.ShopWindow.BuyEntry
            {
                ItemId = (int)BitConverter.ToUInt32(p.Data, off),
                Type = p.Data[off + 4],
                Price = (int)BitConverter.ToUInt32(p.Data, off + 5),
            });
            // timeprice is widened to long so the comparison stays unsigned. Values above 30000
            // become -1. dias stays index-aligned with lista because both lists get one entry per
            // record.
            long tp = BitConverter.ToUInt32(p.Data, off + 9);
            dias.Add(tp > 30000 ? -1 : (int)tp);
        }
        // The NPC dialog is closed before the buy window opens over it.
        _dialogoNpc.Close();
        // The zeny shown is 0 when no ZenyProvider is set. BuyCashItems receives the purchase, and
        // the cancel callback does nothing.
        _hud.Shop.OpenBuyCom(lista, "z", _hud.Shop.ZenyProvider?.Invoke() ?? 0L, BuyCashItems,
            () => { }, dias.ToArray());
    }

    private void OnBuyResult(Packet p)
    {
        // Only code 0 at offset 4 counts as success; every other value shows the generic failure.
        bool ok = BitConverter.ToUInt16(p.Data, 4) == 0;
        _hud.AddChat(ok ? "Compra realizada." : "Nao foi possivel comprar.", ok ? new Color(0.6f, 1.0f, 0.6f) : ColBad, ChatKind.System);
    }

    private static void ResponderPedido(uint id, bool aceito)
    {
        // The accept flag travels as a full 32-bit 1 or 0 after the request id.
        GameClient.Instance.Map?.Send(new PacketWriter(0x172, 10).U32(id).U32(aceito ? 1u : 0u));
    }

    private void OnBancoSaldo(Packet p)
    {
        // The balance is read as 64 bits at offset 2 and shown with no message and no error flag.
        _bancoSaldo = BitConverter.ToInt64(p.Data, 2);
        BancoWindow.Atualizar(this, _bancoSaldo, null, false);
    }

    private void OnBancoResultado(Packet p, bool deposito)
    {
        // The balance is stored even when the operation failed, so the displayed amount always
        // follows the server.
        int res = BitConverter.ToInt16(p.Data, 2);
        _bancoSaldo = BitConverter.ToInt64(p.Data, 4);
        // The same code reads differently per direction. For example, code 1 on a withdrawal
        // becomes "O banco nao tem esse valor", while on a deposit the player lacks the zeny.
        string msg = res switch
        {
            0 => deposito ? "Deposito feito." : "Saque feito.",
            1 => deposito ? "Voce nao tem esse zeny para depositar." : "O banco nao tem esse valor.",
            2 => deposito ? "O valor passa do limite do banco." : "Voce nao tem como carregar tanto zeny.",
            _ => "O banco recusou a operacao.",
        };
        // With the bank window open, the result goes only into the window, flagged as an error
        // when res is not 0. The return skips the chat line.
        if (BancoWindow.Aberta)
        {
            BancoWindow.Atualizar(this, _bancoSaldo, Lang.T(msg), res != 0);
            return;
        }
        // Otherwise the chat line adds the balance formatted with N0. For example, 1234567 shows
        // with the current culture's group separators and no decimals.
        _hud.AddChat(Lang.T(msg) + " " + Lang.F("No banco: {0} z", _bancoSaldo.ToString("N0")), res == 0 ? new Color(0.6f, 1.0f, 0.6f) : ColBad, ChatKind.System);
    }

    private void OnBancoDeposito(Packet p) => OnBancoResultado(p, true);

    private void OnBancoSaque(Packet p) => OnBancoResultado(p, false);

    /// <summary>O servidor pede para abrir uma janela: abrimos as que este cliente tem; o resto só avisa.</summary>
    private void OnRemoteAction(int op, long val)
    {
        // Ops 0, 1, 7, 8 and 10 act directly. Every other op warns in chat that this window is
        // missing.
        switch (op)
        {
            case 0: CloseAllWindows(); break;
            case 1: OpenStorage(); break;
            case 7:
                LogueGanheWindow.Receber = Send2799Request;
                // val packs two values. val / 10 is the integer and the last decimal digit is the
                // flag. Example: 53 gives (5, true) and 50 gives (5, false). This case only stores
                // them and sets the callback; it opens no window.
                _premiacao = ((int)(val / 10), val % 10 != 0);
                break;
            case 8: GradeWindow.Abrir(_hud); break;
            case 10: EnchantWindow.Abrir(_hud, val); break;
            default:
                // Ops 2, 3 and 6 get readable names. Other numbers appear as "janela" followed by
                // the op.
                string nome = op switch { 2 or 3 => "macro", 6 => "missoes", 8 => "encantamento por grau", 10 => "encantamento", _ => "janela " + op };
                _hud.AddChat(Lang.F("O servidor pediu a janela de {0}, que este cliente ainda nao tem.", Lang.T(nome)), new Color(1.0f, 0.75f, 0.45f), ChatKind.System);
                if (op == 8) GameClient.Instance.Map?.Send(new PacketWriter(0xb5c, 2));
                else if (op == 10) GameClient.Instance.Map?.Send(new PacketWriter(0xba0, 2));
                break;
        }
    }

    /// <summary>
    /// The op is the byte at offset 2, and the value is a 32-bit int at offset 3. The long variant
    /// reads the same field as 64 bits.
    /// </summary>
    private void OnRemoteActionCurto(Packet p) => OnRemoteAction(p.Data[2], BitConverter.ToInt32(p.Data, 3));

    private void OnRemoteActionLongo(Packet p) => OnRemoteAction(p.Data[2], BitConverter.ToInt64(p.Data, 3));

    /// <summary>
    /// Assigning through the indexer replaces any handler already registered for cmd. Each received
    /// packet warns in chat and answers with the bare 2-byte packet resposta.
    /// </summary>
    private void RegistrarJanelaAusente(ushort cmd, ushort resposta, string nome)
    {
        _handlers[cmd] = p =>
        {
            _hud.AddChat(Lang.F("O servidor pediu a janela de {0}, que este cliente ainda nao tem.", Lang.T(nome)), new Color(1.0f, 0.75f, 0.45f), ChatKind.System);
            GameClient.Instance.Map?.Send(new PacketWriter(resposta, 2));
        };
    }

    /// <summary>
    /// The item id sits at offset 2. The boolean selects synthesis (true) or upgrade (false) in the
    /// same window.
    /// </summary>
    private void OnLaphineSintese(Packet p) => LaphineWindow.Abrir(_hud, (int)BitConverter.ToUInt32(p.Data, 2), true);

    private void OnLaphineMelhoria(Packet p) => LaphineWindow.Abrir(_hud, (int)BitConverter.ToUInt32(p.Data, 2), false);

    private void OnLaphineReforma(Packet p) => LaphineWindow.AbrirReforma(_hud, BitConverter.ToInt32(p.Data, 2));

    private void OnExpansaoMochilaPedido(Packet p)
    {
        // A result of 0 means the expansion may proceed, so the player confirms before
        // Send2838Or2841Request is called. Any other code only prints a reason.
        int res = p.Data[2];
        int itemId = (int)BitConverter.ToUInt32(p.Data, 3);
        if (res == 0)
        {
            ConfirmDialog.Ask(Lang.T("Expandir a mochila"), Lang.F("Usar 1 {0} para aumentar a mochila em 10 espacos?", ItemDb.DisplayName(itemId)),
                Lang.T("Usar"), Lang.T("Cancelar"), Send2838Or2841Request, 0d);
            return;
        }
        // Codes 2 to 4 have specific texts. Any other nonzero code gets the generic failure.
        string msg = res switch
        {
            2 => "Agora nao da: termine o que esta fazendo.",
            3 => "Voce precisa de um Ticket de Expansao de Inventario.",
            4 => "A mochila ja esta no tamanho maximo.",
            _ => "Nao foi possivel expandir a mochila.",
        };
        _hud.AddChat(Lang.T(msg), new Color(1.0f, 0.75f, 0.45f), ChatKind.System);
    }

    private void OnExpansaoMochilaResultado(Packet p)
    {
        int res = p.Data[2];
        // Uses the same code table as the request, plus 0 for success.
        string msg = res switch
        {
            0 => "Mochila aumentada em 10 espacos!",
            2 => "Agora nao da: termine o que esta fazendo.",
            3 => "Voce precisa de um Ticket de Expansao de Inventario.",
            4 => "A mochila ja esta no tamanho maximo.",
            _ => "Nao foi possivel expandir a mochila.",
        };
        _hud.AddChat(Lang.T(msg), res == 0 ? new Color(0.6f, 1.0f, 0.6f) : new Color(1.0f, 0.75f, 0.45f), ChatKind.System);
    }

    private void OnExpansaoMochilaTamanho(Packet p)
    {
        // The new expansion count is kept in a static field. The redraw is skipped when no
        // inventory window exists.
        InventoryWindow.Expansao = BitConverter.ToUInt16(p.Data, 2);
        _hud.InventoryWin?.QueueRedraw();
    }

    private void OnGradeAnuncio(Packet p)
    {
        // Layout: a 24-byte fixed name at 2, the item id at 26, a 16-bit grade at 30 and a success
        // byte at 32. Only a success also raises the on-screen announcement.
        string quem = Enc.ToDisplay(new BinReader(p.Data, 2).FixedString(24));
        string item = ItemDb.DisplayName((int)BitConverter.ToUInt32(p.Data, 26));
        string grau = GradeWindow.Letra(BitConverter.ToInt16(p.Data, 30));
        bool ok = p.Data[32] != 0;
        string msg = Lang.F(ok ? "{0} conseguiu o grau {1} em {2}!" : "{0} falhou ao tentar o grau {1} em {2}.", quem, grau, item);
        _hud.AddChat(msg, ColInfo, ChatKind.Broadcast);
        if (ok) _hud.Anuncio(msg, new Color(1.0f, 0.6f, 0.95f));
    }

    private void EnviarEnchantSelecionar(long uid, int slot)
    {
        // The 64-bit uid is split low word first. Example: 0x0000000100000002 is written as U32 2,
        // then U32 1. The length 12 equals 2 plus uid 8 plus slot 2.
        GameClient.Instance.Map?.Send(new PacketWriter(0xb9b, 12).U32((uint)uid).U32((uint)(uid >> 32)).U16(slot));
    }

    private void EnviarEnchantAplicar(long uid, int slot, int material)
    {
        // The length 16 equals 2 plus uid 8 plus slot 2 plus material 4.
        GameClient.Instance.Map?.Send(new PacketWriter(0xb9c, 16).U32((uint)uid).U32((uint)(uid >> 32)).U16(slot).U32((uint)material));
    }

    private void EnviarEnchantOpcao(long uid, int slot, int opcao)
    {
        // The option is written as 16 bits, so the length is 14 instead of 16.
        GameClient.Instance.Map?.Send(new PacketWriter(0xb9d, 14).U32((uint)uid).U32((uint)(uid >> 32)).U16(slot).U16(opcao));
    }

    private void EnviarEnchantReiniciar(long uid, int slot)
    {
        GameClient.Instance.Map?.Send(new PacketWriter(0xb9e, 12).U32((uint)uid).U32((uint)(uid >> 32)).U16(slot));
    }

    private void EnviarEnchantFechar()
    {
        // This is the same bare packet the remote-action default path sends for op 10.
        GameClient.Instance.Map?.Send(new PacketWriter(0xba0, 2));
    }

    private void OnPresencaDiaria(Packet p)
    {
        _hud.AddChat(Lang.T("Presenca diaria registrada. A recompensa chega pelo correio."), new Color(0.6f, 1.0f, 0.6f), ChatKind.System);
        // The window is told the reward was received after the chat line is posted.
        LogueGanheWindow.Recebido();
    }

    private void OnEstilistaResultado(Packet p)
    {
        // A zero byte at offset 2 means success; any other value is shown as missing zeny or item.
        bool ok = p.Data[2] == 0;
        _hud.AddChat(ok ? "Visual trocado!" : "O estilista nao pode fazer essa troca (zeny ou item faltando).", ok ? new Color(0.6f, 1.0f, 0.6f) : ColBad, ChatKind.System);
    }

    private void PerguntarEstilo(string[] nomes, int linhaNum)
    {
        // The prompt title is the chosen line's name from nomes, and the default answer is "1".
        TextPrompt.Ask(nomes[linhaNum], Lang.T("Numero do estilo (1, 2, 3...)"), "1",
            s =>
            {
                // Non-numeric, zero or negative input is ignored, and no packet is sent.
                if (!int.TryParse(s.Trim(), out int v) || v <= 0) return;
                // There are seven 16-bit fields. linhaNum 0 fills the second, 1 fills the first
                // and 2 fills the third. Example: linhaNum 0 with v = 3 gives 0, 3, 0, 0, 0, 0, 0.
                // A bare packet 2632 follows.
                var w = new PacketWriter(2812, 16)
                    .U16(linhaNum == 1 ? v : 0).U16(linhaNum == 0 ? v : 0).U16(linhaNum == 2 ? v : 0).U16(0).U16(0).U16(0).U16(0);
                GameClient.Instance.Map?.Send(w);
                GameClient.Instance.Map?.Send(new PacketWriter(2632, 2));
            }, 4);
    }

    private void EscolherMagia(List<int> ids)
    {
        // Filters the caller's list in place. An empty result opens no dialog.
        ids.RemoveAll(IsNotPositive);
        if (ids.Count == 0) return;
        var nomes = new List<string>();
        foreach (int id in ids) nomes.Add(SkillDb.Name(id) ?? Lang.F("Habilidade {0}", id));
        // nomes and ids share one order, so choice index i sends ids[i]. Cancelling calls
        // CancelAutoSpell instead of sending.
        _dialogoNpc.Choose(Lang.T("Desejo Arcano\nQual magia?"), nomes, i => GameClient.Instance.Map?.Send(new PacketWriter(0x1ce, 6).U32((uint)ids[i])), CancelAutoSpell);
    }

    private void OnDesejoArcano(Packet p)
    {
        var ids = new List<int>();
        // This list starts at offset 2. The list variant below starts at 4, and both use 4-byte
        // ids.
        for (int off = 2; off + 4 <= p.Data.Length; off += 4) ids.Add(System.BitConverter.ToInt32(p.Data, off));
        EscolherMagia(ids);
    }

    private void OnDesejoArcanoLista(Packet p)
    {
        var ids = new List<int>();
        for (int off = 4; off + 4 <= p.Data.Length; off += 4) ids.Add(System.BitConverter.ToInt32(p.Data, off));
        EscolherMagia(ids);
    }

    private void OnChooseSkill(Packet p)
    {
        // The target id is at offset 4. The 16-bit skill ids start at 8 and are echoed back with
        // it.
        uint alvo = BitConverter.ToUInt32(p.Data, 4);
        var ids = new List<int>();
        for (int off = 8; off + 2 <= p.Data.Length; off += 2) ids.Add(BitConverter.ToUInt16(p.Data, off));
        ids.RemoveAll(IsNotPositiveValue);
        if (ids.Count == 0) return;
        // When 3290 is present, the prompt asks what to view instead of which skill. Ids 3290 to
        // 3292 get fixed labels instead of skill names.
        bool verEquip = ids.Contains(3290);
        var nomes = new List<string>();
        foreach (int id in ids)
        {
            nomes.Add(id == 3290 ? Lang.T("Ver equipamentos") : id == 3291 ? Lang.T("Estatisticas de Battleground") : id == 3292 ? Lang.T("Estatisticas de WoE") : SkillDb.Name(id) ?? Lang.F("Habilidade {0}", id));
        }
        // Cancelling sends the same packet with skill 0.
        _dialogoNpc.Choose(Lang.T(verEquip ? "O que voce quer ver?" : "Qual habilidade?"), nomes, i => GameClient.Instance.Map?.Send(new PacketWriter(0x443, 8).U32(alvo).U16(ids[i])), () => GameClient.Instance.Map?.Send(new PacketWriter(0x443, 8).U32(alvo).U16(0)));
    }

    /// <summary>Identificar: ids de slot dos itens não identificados.</summary>
    private void OnUseSkillSeekStore(Packet p)
    {
        var alvos = new List<(int Id, int ItemId, int Refino)>();
        for (int off = 4; off + 2 <= p.Data.Length; off += 2)
        {
            // Slot ids missing from Inventory.Items are dropped, so the choice lists only known
            // items.
            int id = BitConverter.ToInt16(p.Data, off);
            if (!Inventory.Items.TryGetValue(id, out var ii)) continue;
            alvos.Add((id, ii.ItemId, 0));
        }
        EscolherItemAlvo(Lang.T("Identificar"), Lang.T("Qual item voce quer identificar?"), alvos, id => GameClient.Instance.Map?.Send(new PacketWriter(0x988, 4).U16(id)));
    }

    /// <summary>Resultado do Identificar.</summary>
    private void OnUseSkillSeekAck(Packet p)
    {
        int id = BitConverter.ToInt16(p.Data, 2);
        bool ok = p.Data[4] == 0;
        // The item is marked identified and listeners notified only on success with a known slot.
        if (ok && Inventory.Items.TryGetValue(id, out var it)) { it.Identified = true; Inventory.Notify(); }
        if (!ok)
            _hud.AddChat("Nao foi possivel identificar o item.", ColBad, ChatKind.System);
    }

    /// <summary>Para o visual de cast da entidade e, se for o herói, a conjuração da barra de atalhos.</summary>
    private void OnSkillUnitAck(Packet p)
    {
        // The entity id is at offset 2, and unknown ids are ignored. The hotbar cast stops only
        // when the entity is the player.
        if (_entidades.TryGetValue(System.BitConverter.ToUInt32(p.Data, 2), out var uId))
        {
            uId.StopCast();
            if (uId == _jogador) HotBar.Atual?.PararConjuracao();
        }
    }

    /// <summary>Refinar arma: 23 bytes por slot.</summary>
    private void OnNpcRepairList(Packet p)
    {
        const int reg = 23;
        var alvos = new List<(int Id, int ItemId, int Refino)>();
        for (int off = 4; off + reg <= p.Data.Length; off += reg)
        {
            // Each record holds a 16-bit slot at 0, a 32-bit item id at 2 and the refine byte at
            // 6. The other bytes of the 23 are not read.
            alvos.Add((BitConverter.ToInt16(p.Data, off), (int)BitConverter.ToUInt32(p.Data, off + 2), p.Data[off + 6]));
        }
        EscolherItemAlvo(Lang.T("Refinar arma"), Lang.T("Qual arma voce quer refinar?"), alvos, id => GameClient.Instance.Map?.Send(new PacketWriter(0x9bb, 4).U16(id)));
    }

    private void OnNpcRepairAck(Packet p)
    {
        string nome = ItemDb.DisplayName((int)BitConverter.ToUInt32(p.Data, 6));
        // Codes 0 to 2 have specific texts. Any other code is reported as missing materials.
        int res = BitConverter.ToInt32(p.Data, 2);
        string msg = res switch { 0 => "Refino deu certo: {0}", 1 => "O refino falhou e {0} foi destruido.", 2 => "O refino falhou e {0} baixou de nivel.", _ => "Faltam materiais para refinar {0}." };
        _hud.AddChat(Lang.F(msg, nome), res == 0 ? new Color(0.6f, 1.0f, 0.6f) : ColBad, ChatKind.System);
    }

    /// <summary>Consertar: ids + bytes do registro original, reenviados na escolha.</summary>
    private void OnNpcItemRepairList(Packet p)
    {
        var gastos = new Dictionary<int, byte[]>();
        var disponiveis = new List<(int Id, int ItemId, int Refino)>();
        const int reg = 24;
        for (int off = 4; off + reg <= p.Data.Length; off += reg)
        {
            int id = BitConverter.ToInt16(p.Data, off);
            // The whole 24-byte record is kept and resent unchanged in a 26-byte packet. If a slot
            // id repeats, the later record overwrites the earlier one, so both entries resend the
            // last bytes.
            gastos[id] = p.Data.AsSpan(off, reg).ToArray();
            // The refine level is read from byte 22 of the record.
            disponiveis.Add((id, (int)BitConverter.ToUInt32(p.Data, off + 2), p.Data[off + 22]));
        }
        EscolherItemAlvo(Lang.T("Consertar"), Lang.T("Qual item voce quer consertar?"), disponiveis, id => GameClient.Instance.Map?.Send(new PacketWriter(0xb66, 26).Bytes(gastos[id])));
    }

    private void OnNpcItemRepairAck(Packet p)
    {
        bool ok = p.Data[4] == 0;
        _hud.AddChat(ok ? "Item consertado." : "Nao foi possivel consertar o item.", ok ? new Color(0.6f, 1.0f, 0.6f) : ColBad, ChatKind.System);
    }

    /// <summary>Fabricar: registros de 16 bytes, o id do item no começo.</summary>
    private void OnNpcMakableList(Packet p)
    {
        var alvos = new List<(int Id, int ItemId, int Refino)>();
        for (int off = 4; off + 16 <= p.Data.Length; off += 16)
        {
            // The item id fills both tuple fields, so the choice callback sends the item id
            // itself.
            int id = (int)BitConverter.ToUInt32(p.Data, off);
            alvos.Add((id, id, 0));
        }
        EscolherItemAlvo(Lang.T("Fabricar"), Lang.T("O que voce quer fazer?"), alvos, id => GameClient.Instance.Map?.Send(new PacketWriter(0x25b, 6).U32((uint)id)));
    }

    private void OnNpcMakableAck(Packet p)
    {
        string nome = ItemDb.DisplayName((int)BitConverter.ToUInt32(p.Data, 4));
        int res = BitConverter.ToInt16(p.Data, 2);
        // Results 0 and 2 both count as success.
        bool ok = res == 0 || res == 2;
        _hud.AddChat(ok ? Lang.F("Voce fez: {0}", nome) : Lang.F("A fabricacao de {0} falhou.", nome), ok ? new Color(0.6f, 1.0f, 0.6f) : ColBad, ChatKind.System);
    }

    /// <summary>Preparar: lista os itens possíveis; a escolha volta com o valor do cabeçalho.</summary>
    private void OnNpcProductionReady(Packet p)
    {
        // The header value at offset 4 is echoed before the chosen id. That makes the reply 8
        // bytes, against 6 for the make list.
        int cookMastery = BitConverter.ToUInt16(p.Data, 4);
        var alvos = new List<(int Id, int ItemId, int Refino)>();
        for (int off = 6; off + 4 <= p.Data.Length; off += 4)
        {
            int id = (int)BitConverter.ToUInt32(p.Data, off);
            alvos.Add((id, id, 0));
        }
        EscolherItemAlvo(Lang.T("Preparar"), Lang.T("O que voce quer preparar?"), alvos, id => GameClient.Instance.Map?.Send(new PacketWriter(0x25b, 8).U16(cookMastery).U32((uint)id)));
    }

    /// <summary>
    /// Adds a "+N " prefix when the refine level is above 0; for example, refine 7 gives "+7 "
    /// before the name. The second element is empty. A missing itemId throws KeyNotFoundException
    /// from the indexer.
    /// </summary>
    private static (string, string) RotuloItemRefinado(Dictionary<int, (int Id, int Refino)> itens, int itemId)
        => ((itens[itemId].Refino > 0 ? $"+{itens[itemId].Refino} " : "") + ItemDb.DisplayName(itemId), "");

    /// <summary>
    /// Maps the chosen item id back to its slot id before calling escolher.
    /// </summary>
    private static void EscolherPorItem(Dictionary<int, (int Id, int Refino)> itens, Action<int> escolher, int itemId)
        => escolher(itens[itemId].Id);

    private static (string, string) RotuloItem(Dictionary<int, int> refinos, int itemId)
        => ((refinos[itemId] > 0 ? $"+{refinos[itemId]} " : "") + ItemDb.DisplayName(itemId), "");

    /// <summary>
    /// Sends a packet built entirely from constants and TestCompra, then closes the window.
    /// </summary>
    private void EnviarCompraTeste(MinhaCompraWindow janela)
    {
        var w = new PacketWriter(0x811, 99).U16(99).U32(1000).U8(1).Fixed("Teste da Loja Exemplo", 80, display: false).U32((uint)TestCompra).U16(5).U32(100);
        GameClient.Instance.Map?.Send(w, true);
        janela.Encerrar();
    }

    private static void GirarRoleta(RoletaWindow roleta) => roleta.Girar();

    private static void PegarRoleta(RoletaWindow roleta) => roleta.Pegar();

    private void MostrarRanking(int tipo, uint[] ids, uint[] pts, uint meus)
    {
        // Does nothing when the scene is not in the tree.
        if (!IsInsideTree()) return;
        string titulo = tipo switch
        {
            0 => "Ranking de Ferreiros",
            1 => "Ranking de Alquimistas",
            2 => "Ranking de Taekwons",
            3 => "Ranking de PK",
            _ => "Ranking",
        };
        _hud.AddChat(Lang.T(titulo), ColInfo, ChatKind.System);
        // Reads exactly ten entries, so both arrays need at least ten elements. Zero ids are
        // skipped but keep their rank, so an empty third place makes the list jump from 2 to 4.
        for (int i = 0; i < 10; i++)
        {
            if (ids[i] == 0) continue;
            // Unknown or empty names show as "?".
            string nome = _charNames.TryGetValue(ids[i], out var nm) && nm.Length > 0 ? nm : "?";
            _hud.AddChat($"  {i + 1}. {nome}  -  {pts[i]:N0}", new Color(0.9f, 0.92f, 1.0f), ChatKind.System);
        }
        _hud.AddChat(Lang.F("  Seus pontos: {0}", meus.ToString("N0")), new Color(0.9f, 0.92f, 1.0f), ChatKind.System);
    }

    private void AtualizarAreaSeAtual(int seq)
    {
        // Refreshes only when seq still equals _areaSeq, so a call carrying an older sequence
        // number is ignored.
        if (seq == _areaSeq && IsInsideTree()) AtualizarAreaDaCidade();
    }
}
