/*
 * Decodes server packets for the roulette, equipment viewing, name lookups, rankings, presence
 * points, the cash shop, buying shops, guild data, party and trade, and turns each into chat
 * lines, window updates or cached fields on the scene. Outgoing requests are built with
 * PacketWriter and sent only when GameClient.Instance.Map is not null. The name handlers fill
 * _charNames, which HandleRankingPontos checks before asking for names. HandleCashItens fills
 * abaPorItemCash, which ComprarCash reads. HandleGuildSkills fills skillsDaGuilda, which
 * SubirGuildSkill reads. Several handlers defer work through scene-tree timers, and the cash flow
 * passes a fresh seqDoPedidoCash value to each timer callback.
 */
using System;
using System.Collections.Generic;
using Godot;
using EvneVik.Core;
using EvneVik.Data;
using EvneVik.Net;
using EvneVik.UI;

namespace EvneVik.Game;

public partial class WorldScene : Node
{
    /// <summary>
    /// The result code is byte 2, and only 0 counts as success.
    /// </summary>
    private void HandleRoletaPremio(Packet p)
    {
        Log.Info($"[roleta] pegar premio: {p.Data[2]}");

        string msg = p.Data[2] switch
        {
            0 => "Premio recebido! Foi para o seu inventario.",
            2 => "Voce ja tem itens demais desse tipo.",
            3 => "Voce esta carregando peso demais para receber o premio.",
            _ => "Nao ha premio para receber agora.",
        };

        // The roulette window is touched only if the reference still points to a live Godot
        // object; the chat line below is added either way.
        if (roleta != null && GodotObject.IsInstanceValid(roleta))
        {
            // On success the window is told the prize was received. Any other code shows the
            // translated message in the window, with the second argument set to true.
            if (p.Data[2] == 0)
            {
                roleta.Recebido();
            }
            else
            {
                roleta.Sorteado(Lang.T(msg), true);
            }
        }

        // The chat gets msg as written, while the window above gets Lang.T(msg).
        _hud.AddChat(msg, p.Data[2] == 0 ? new Color(0.6f, 1f, 0.6f) : ColBad, ChatKind.System);

        // Both timers start now, so the move fires at 2 s and the arrival log fires 4 s after
        // that.
        if (TestRoleta)
        {
            base.GetTree().CreateTimer(2.0, true, false, false).Timeout += RoletaTesteAndar;
            base.GetTree().CreateTimer(6.0, true, false, false).Timeout += RoletaTesteChegou;
        }
    }

    /// <summary>
    /// Closes the roulette if it exists, then asks the map server to move the player.
    /// </summary>
    private void RoletaTesteAndar()
    {
        roleta?.Close();
        Log.Info($"[roleta] teste: andando de ({_jogador.CellX},{_jogador.CellY})");
        // The target cell is four cells to the left on the same row; from (100,50) it sends
        // (96,50).
        GameClient.Instance.Map?.Send(new PacketWriter(863, 5).Pos((int)_jogador.CellX - 4, (int)_jogador.CellY, 0), false);
    }

    private void RoletaTesteChegou()
    {
        Log.Info($"[roleta] teste: agora em ({_jogador.CellX},{_jogador.CellY})");
    }

    /// <summary>
    /// Logs the position and then issues the normal request to open the roulette.
    /// </summary>
    private void RoletaTesteAntes()
    {
        Log.Info($"[roleta] teste: antes, agora em ({_jogador.CellX},{_jogador.CellY})");
        PedirAbrirRoleta();
    }

    /// <summary>
    /// The owner's name is 24 bytes at offset 4. Items follow as 68-byte records from offset 47,
    /// and the loop stops when a full record no longer fits, so any trailing partial bytes are
    /// ignored. For example, a length of 183 yields records at 47 and 115, which is two items.
    /// </summary>
    private void HandleVerEquipamento(Packet p)
    {
        string nome = Enc.ToDisplay(new BinReader(p.Data, 4).FixedString(24));
        List<InvItem> itens = new();

        for (int o = 47; o + 68 <= p.Data.Length; o += 68)
        {
            // Offsets inside a record: index 0, id 2, type 6, location 7, wear state 11, cards
            // from 15, options from 40, refine 65, grade 66. Amount is always 1.
            InvItem item = new()
            {
                Index = BitConverter.ToInt16(p.Data, o),
                ItemId = (int)BitConverter.ToUInt32(p.Data, o + 2),
                Type = p.Data[o + 6],
                Amount = 1,
                Location = (int)BitConverter.ToUInt32(p.Data, o + 7),
                WearState = (int)BitConverter.ToUInt32(p.Data, o + 11),
                Refine = p.Data[o + 65],
                Grade = p.Data[o + 66],
            };

            // There are four card slots of 4 bytes each, covering bytes o+15 through o+30.
            for (int c = 0; c < 4; c++)
            {
                item.Cards[c] = (int)BitConverter.ToUInt32(p.Data, o + 15 + c * 4);
            }

            item.LerOpcoes(p.Data, o + 40);
            itens.Add(item);
        }

        // If a visible player with exactly this name is found (the first match wins), its live
        // appearance is used. Otherwise the look is read from fixed header offsets in the packet,
        // with weapon and shield set to 0.
        Entity? dono = null;

        foreach (Entity ent in _entidades.Values)
        {
            if (ent.Kind == EntityKind.Player && ent.Name == nome)
            {
                dono = ent;
                break;
            }
        }

        (int, int, int, int, int, int, int, int, int, int, int) look = dono != null
            ? (dono.LookJob, dono.Sex, dono.Hair, dono.HairColor, dono.ClothesColor, dono.HeadTop, dono.HeadMid, dono.HeadBottom, dono.Weapon, dono.Shield, dono.Robe)
            : (BitConverter.ToInt16(p.Data, 28), p.Data[46], BitConverter.ToInt16(p.Data, 30), BitConverter.ToInt16(p.Data, 40), BitConverter.ToInt16(p.Data, 42), BitConverter.ToInt16(p.Data, 34), BitConverter.ToInt16(p.Data, 36), BitConverter.ToInt16(p.Data, 32), 0, 0, BitConverter.ToInt16(p.Data, 38));

        CharacterWindow.VerEquipamento.Abrir(_hud, nome, itens, look);
    }

    /// <summary>
    /// Layout with the id at offset 4 and the name at offset 8. Any earlier name for that id is
    /// overwritten, and NomesPorCid is notified.
    /// </summary>
    private void HandleNomePorCid(Packet p)
    {
        uint cid = BitConverter.ToUInt32(p.Data, 4);
        string nome = Enc.ToDisplay(new BinReader(p.Data, 8).FixedString(24));
        _charNames[cid] = nome;
        NomesPorCid.Chegou(cid, nome);
    }

    /// <summary>
    /// Same as HandleNomePorCid, but the fields sit two bytes earlier: the id at 2 and the name at
    /// 6.
    /// </summary>
    private void HandleNomePorCidCurto(Packet p)
    {
        uint cid = BitConverter.ToUInt32(p.Data, 2);
        string nome = Enc.ToDisplay(new BinReader(p.Data, 6).FixedString(24));
        _charNames[cid] = nome;
        NomesPorCid.Chegou(cid, nome);
    }

    /// <summary>
    /// The ranking type at offset 2 picks the title. Up to 10 slots of 28 bytes follow from offset
    /// 4, each a 24-byte name plus 4 bytes of points.
    /// </summary>
    private void HandleRanking(Packet p)
    {
        short tipo = BitConverter.ToInt16(p.Data, 2);
        string titulo = tipo switch
        {
            0 => "Ranking de Ferreiros",
            1 => "Ranking de Alquimistas",
            2 => "Ranking de Taekwons",
            3 => "Ranking de PK",
            _ => "Ranking",
        };

        _hud.AddChat(Lang.T(titulo), ijn, ChatKind.System);

        // Stops at 10 slots or at the first slot that does not fully fit. For i=2 the name is at
        // 60, the points are at 84, and the line shows "3.".
        for (int i = 0; i < 10 && 4 + i * 28 + 28 <= p.Data.Length; i++)
        {
            string nome = Enc.ToDisplay(new BinReader(p.Data, 4 + i * 28).FixedString(24));

            // Empty slots are skipped, but numbering still follows the slot index, so gaps leave
            // gaps in the numbers.
            if (nome.Length != 0)
            {
                _hud.AddChat($"  {i + 1}. {nome}  -  {BitConverter.ToUInt32(p.Data, 4 + i * 28 + 24):N0}", new Color(0.9f, 0.92f, 1f), ChatKind.System);
            }
        }

        // The player's own points sit at 284, just past the ten slots (4 + 10*28), so the packet
        // needs at least 288 bytes.
        if (p.Data.Length >= 288)
        {
            _hud.AddChat(Lang.F("  Seus pontos: {0}", BitConverter.ToUInt32(p.Data, 284).ToString("N0")), new Color(0.9f, 0.92f, 1f), ChatKind.System);
        }
    }

    /// <summary>
    /// Ten ids sit at offsets 4–43, ten matching point values at 44–83, and the player's own points
    /// at 84.
    /// </summary>
    private void HandleRankingPontos(Packet p)
    {
        short tipo = BitConverter.ToInt16(p.Data, 2);
        uint[] ids = new uint[10];
        uint[] pontos = new uint[10];

        for (int i = 0; i < 10; i++)
        {
            ids[i] = BitConverter.ToUInt32(p.Data, 4 + i * 4);
            pontos[i] = BitConverter.ToUInt32(p.Data, 44 + i * 4);
        }

        uint meusPontos = BitConverter.ToUInt32(p.Data, 84);

        foreach (uint id in ids)
        {
            // A name request is sent only for nonzero ids whose names are not yet cached.
            // Duplicate ids in the list each send a request.
            if (id != 0u && !_charNames.ContainsKey(id))
            {
                GameClient.Instance.Map?.Send(new PacketWriter(873, 6).U32(id), false);
            }
        }

        // The closure captures the arrays and type. It waits 0.8 s, during which replies to the
        // name requests above can update _charNames through the name handlers.
        base.GetTree().CreateTimer(0.8, true, false, false).Timeout += () => MostrarRanking(tipo, ids, pontos, meusPontos);
    }

    /// <summary>
    /// The declared length is 10 plus 10 per item, for example 30 for two items. The header is a
    /// U16 length, a U16 count and a U32 zero. Each item then adds a U32 id, a U32 quantity and a
    /// U16 tab.
    /// </summary>
    private void ComprarCash(List<(int, int)> itens)
    {
        PacketWriter w = new PacketWriter(2120, 10 + itens.Count * 10).U16(10 + itens.Count * 10).U16(itens.Count).U32(0u);

        foreach ((int itemId, int quantidade) in itens)
        {
            // The tab comes from what HandleCashItens recorded, and 0 is used for an item it never
            // listed.
            w.U32((uint)itemId).U32((uint)quantidade).U16(abaPorItemCash.TryGetValue(itemId, out int aba) ? aba : 0);
        }

        GameClient.Instance.Map?.Send(w, true);
    }

    /// <summary>
    /// Toggles the cash shop: it closes the window if it is open, otherwise it opens it through
    /// AbrirLojaDoacao.
    /// </summary>
    private void AlternarCashShop()
    {
        if (CashShopWindow.Aberta)
        {
            CashShopWindow.Fechar();
            return;
        }

        AbrirLojaDoacao();
    }

    /// <summary>
    /// Opening also calls ChamarNpcGoldPc; closing does not.
    /// </summary>
    private void AlternarPresenca()
    {
        if (PresencaWindow.Aberta)
        {
            PresencaWindow.Fechar();
            return;
        }

        PresencaWindow.AbrirJa(_hud);
        ChamarNpcGoldPc();
    }

    /// <summary>
    /// Closes the roulette only when it exists, is valid and is visible; in every other case it
    /// asks to open it.
    /// </summary>
    private void AlternarRoleta()
    {
        if (roleta != null && GodotObject.IsInstanceValid(roleta) && roleta.Visible)
        {
            roleta.Close();
            return;
        }

        PedirAbrirRoleta();
    }

    private void AbrirAmigosClasse()
    {
        EnviarComandoAoServidor("@amigosclasse");
    }

    /// <summary>
    /// Both refreshes can run for one id: the entity in _entidades and the local player when its id
    /// matches.
    /// </summary>
    private void RefreshLookDe(uint id)
    {
        if (_entidades.TryGetValue(id, out Entity? ent))
        {
            ent.RefreshLook();
        }

        if (_jogador != null && _jogador.Id == id)
        {
            _jogador.RefreshLook();
        }
    }

    private void AbrirCores(string arg)
    {
        CoresWindow.Abrir(_hud, arg);
    }

    private void AbrirRoupa(string arg)
    {
        RoupaWindow.Abrir(_hud, arg);
    }

    private void AbrirPasse()
    {
        EnviarComandoAoServidor("@passe");
    }

    private void AbrirAlbumPeixes()
    {
        EnviarComandoAoServidor("@albumpeixes");
    }

    private void ClassePm(string arg)
    {
        EnviarComandoAoServidor("@classepm " + arg);
    }

    private long ZenyAtual()
    {
        return _hud.Zeny;
    }

    private void AvisoResultado(string texto, bool ok)
    {
        _hud.AddChat(texto, ok ? new Color(0.6f, 1f, 0.6f) : new Color(1f, 0.5f, 0.5f), ChatKind.System);
    }

    /// <summary>
    /// Points are at offset 4, elapsed seconds at 8, and an active flag at 2.
    /// </summary>
    private void HandlePresenca(Packet p)
    {
        pontosDePresenca = BitConverter.ToInt32(p.Data, 4);
        PresencaWindow.MudarPontos(pontosDePresenca);
        int segundos = BitConverter.ToInt32(p.Data, 8);
        // Stores an absolute end time in seconds. For example, with 3000 s elapsed at time 500 s,
        // the end is 500 + 600 = 1100. The value is 0 when the flag is off or 3600 s have passed.
        fimDoTimerDePresenca = p.Data[2] != 0 && segundos < 3600 ? Time.GetTicksMsec() / 1000.0 + (3600 - segundos) : 0.0;
    }

    /// <summary>
    /// Stores the balance. If the item list is already loaded, the shop is shown at once. Otherwise
    /// the list is requested, and a 2.5 s timer receives this request's new sequence number.
    /// </summary>
    private void HandleCashPontos(Packet p)
    {
        cashSaldo = BitConverter.ToUInt32(p.Data, 2);

        if (itensDaLojaCash.Count > 0)
        {
            MostrarLojaCash();
            return;
        }

        GameClient.Instance.Map?.Send(new PacketWriter(2249, 2), false);
        int pedido = ++seqDoPedidoCash;
        base.GetTree().CreateTimer(2.5, true, false, false).Timeout += () => CashPedidoExpirou(pedido);
    }

    /// <summary>
    /// The item count is at offset 4 and the tab at offset 6. The record stride is the payload
    /// divided by the count, with a minimum of 8. For example, length 68 with count 5 gives 12, and
    /// count 0 gives 8.
    /// </summary>
    private void HandleCashItens(Packet p)
    {
        int aba = BitConverter.ToInt16(p.Data, 6);
        int quantidade = BitConverter.ToInt16(p.Data, 4);
        int passo = quantidade > 0 ? (p.Data.Length - 8) / quantidade : 8;

        if (passo < 8)
        {
            passo = 8;
        }

        // Each record holds the id at 0 and the price at 4. The lists are not cleared here, so
        // successive packets append to them.
        for (int o = 8; o + passo <= p.Data.Length; o += passo)
        {
            int itemId = (int)BitConverter.ToUInt32(p.Data, o);
            // TryAdd keeps the first tab seen for an item. The two lists are appended in parallel,
            // and the tab is clamped into the range of tab names.
            abaPorItemCash.TryAdd(itemId, aba);
            itensDaLojaCash.Add(new ShopWindow.BuyEntry { ItemId = itemId, Price = (int)BitConverter.ToUInt32(p.Data, o + 4) });
            abasDosItensCash.Add(Math.Clamp(aba, 0, nomesDasAbasCash.Length - 1));
        }

        // Each packet increments the sequence number again, so a burst of item packets hands each
        // 0.35 s timer a distinct number.
        int pedido = ++seqDoPedidoCash;
        base.GetTree().CreateTimer(0.35, true, false, false).Timeout += () => CashItensChegaram(pedido);
    }

    /// <summary>
    /// The item id is at 2, the result at 6 and the new balance at 8. The window balance is updated
    /// before the message is composed.
    /// </summary>
    private void HandleCashCompra(Packet p)
    {
        int resultado = BitConverter.ToUInt16(p.Data, 6);
        cashSaldo = BitConverter.ToUInt32(p.Data, 8);
        CashShopWindow.MudarSaldo(cashSaldo);

        string msg = resultado switch
        {
            0 => "Compra feita: {0}. Saldo de cash: {1}",
            2 => "Cash insuficiente para {0}. Saldo: {1}",
            4 => "Peso excedido ao comprar {0}. Saldo: {1}",
            5 => "Inventario cheio ao comprar {0}. Saldo: {1}",
            _ => "Nao foi possivel comprar {0}. Saldo: {1}",
        };

        _hud.AddChat(Lang.F(msg, ItemDb.DisplayName((int)BitConverter.ToUInt32(p.Data, 2), true), cashSaldo.ToString("N0")), resultado == 0 ? new Color(0.6f, 1f, 0.6f) : ColBad, ChatKind.System);
    }

    /// <summary>
    /// The shop title is 80 bytes at offset 6 and is shown above the buyer with a translated
    /// prefix. The id is tracked until HandleCompradorFechou removes it.
    /// </summary>
    private void HandleCompradorAbriu(Packet p)
    {
        uint id = BitConverter.ToUInt32(p.Data, 2);
        idsComLojaDeCompra.Add(id);
        SetPetto(id, Lang.T("Compro: ") + Enc.ToDisplay(new BinReader(p.Data, 6).FixedString(80)));
    }

    private void HandleCompradorFechou(Packet p)
    {
        uint id = BitConverter.ToUInt32(p.Data, 2);
        idsComLojaDeCompra.Remove(id);
        RemovePetto(id);
    }

    /// <summary>
    /// The buyer id is at 4 and the shop id at 8. 11-byte records start at 16, with the price at 0
    /// and the item id at 7; a later record for the same item replaces the earlier price.
    /// </summary>
    private void HandleCompradorLista(Packet p)
    {
        uint compradorId = BitConverter.ToUInt32(p.Data, 4);
        uint lojaId = BitConverter.ToUInt32(p.Data, 8);
        Dictionary<int, int> precos = new();

        for (int o = 16; o + 11 <= p.Data.Length; o += 11)
        {
            precos[(int)BitConverter.ToUInt32(p.Data, o + 7)] = (int)BitConverter.ToUInt32(p.Data, o);
        }

        List<ShopWindow.SellEntry> venda = new();

        // Only unequipped inventory items with a listed price are offered, and each matching stack
        // gets that item's price.
        foreach (InvItem item in Inventory.Items.Values)
        {
            if (!item.IsEquipped && precos.TryGetValue(item.ItemId, out int preco))
            {
                venda.Add(new ShopWindow.SellEntry { Index = item.Index, Price = preco });
            }
        }

        // With nothing to sell, no window opens and only a chat line is shown.
        if (venda.Count == 0)
        {
            _hud.AddChat("Voce nao tem nenhum dos itens que essa loja compra.", ijn, ChatKind.System);
            return;
        }

        // The sell callback forwards both the buyer id and the shop id with the chosen items.
        _hud.Shop.OpenSellCom(venda, itens => VenderParaComprador(compradorId, lojaId, itens));
    }

    /// <summary>
    /// The failure reason is a U16 at offset 2.
    /// </summary>
    private void HandleCompradorFalhou(Packet p)
    {
        string msg = BitConverter.ToUInt16(p.Data, 2) switch
        {
            5 => "A loja de compra fechou ou mudou.",
            6 => "O comprador nao tem zeny suficiente.",
            7 => "O comprador ja comprou tudo o que queria desse item.",
            _ => "Nao foi possivel vender para essa loja.",
        };

        _hud.AddChat(msg, ColBad, ChatKind.System);
    }

    private void HandleCompradorVenda(Packet p)
    {
        _hud.AddChat("Venda feita para a loja de compra.", new Color(0.6f, 1f, 0.6f), ChatKind.System);
    }

    private void HandleCompradorVenda2(Packet p)
    {
        _hud.AddChat("Venda feita para a loja de compra.", new Color(0.6f, 1f, 0.6f), ChatKind.System);
    }

    /// <summary>
    /// Runs only when the collection window exists, requesting "DETAIL" with "1" and
    /// LogCollectionDetail as the callback.
    /// </summary>
    private void ColecaoPedirDetalhe()
    {
        colecao?.Pedir.Invoke("DETAIL", "1", LogCollectionDetail);
    }

    private void FecharColecao()
    {
        colecao?.Close();
    }

    /// <summary>
    /// Skill points are at 4. 37-byte records start at 6 and hold a U16 id at 0, a U16 at 6, a
    /// 24-byte name at 12 and a flag at 36.
    /// </summary>
    private void HandleGuildSkills(Packet p)
    {
        pontosDeSkillDaGuilda = BitConverter.ToInt16(p.Data, 4);
        skillsDaGuilda.Clear();

        for (int o = 6; o + 37 <= p.Data.Length; o += 37)
        {
            skillsDaGuilda.Add((BitConverter.ToUInt16(p.Data, o), BitConverter.ToUInt16(p.Data, o + 6), new BinReader(p.Data, o + 12).FixedString(24), p.Data[o + 36] != 0));
        }

        // The local list is rebuilt first, then copied into Guild, and Guild.SkillsMudaram is
        // raised last so listeners see the complete data.
        Guild.Skills.Clear();
        Guild.Skills.AddRange(skillsDaGuilda);
        Guild.SkillPoints = pontosDeSkillDaGuilda;
        Guild.SkillsMudaram();
    }

    /// <summary>
    /// 32-byte records from offset 4; a nonzero first int gives the flag, and the name is 24 bytes
    /// at offset 8.
    /// </summary>
    private void HandleGuildRelacoes(Packet p)
    {
        relacoesDaGuilda.Clear();

        for (int o = 4; o + 32 <= p.Data.Length; o += 32)
        {
            relacoesDaGuilda.Add((BitConverter.ToInt32(p.Data, o) != 0, Enc.ToDisplay(new BinReader(p.Data, o + 8).FixedString(24))));
        }
    }

    /// <summary>
    /// 16-byte records keyed by the int at the start, storing the ints at +4 and +12. Keys are
    /// overwritten, not cleared, so entries missing from the packet remain.
    /// </summary>
    private void HandleGuildTabela(Packet p)
    {
        for (int o = 4; o + 16 <= p.Data.Length; o += 16)
        {
            cargosDaGuilda[BitConverter.ToInt32(p.Data, o)] = (BitConverter.ToInt32(p.Data, o + 4), BitConverter.ToInt32(p.Data, o + 12));
        }
    }

    /// <summary>
    /// Sends the skill id only for the guild master, when the entry's flag is set and points
    /// remain. The local list is then emptied until the next HandleGuildSkills.
    /// </summary>
    private void SubirGuildSkill(int indice)
    {
        (int skillId, _, _, bool podeSubir) = skillsDaGuilda[indice];

        if (!Guild.IsMaster || !podeSubir || pontosDeSkillDaGuilda <= 0)
        {
            return;
        }

        GameClient.Instance.Map?.Send(new PacketWriter(274, 4).U16(skillId), false);
        skillsDaGuilda.Clear();
    }

    /// <summary>
    /// True for any id other than the player's own account that is not in _entidades.
    /// </summary>
    private bool OutroForaDaVista(uint id)
    {
        return id != Session.AccountId && !_entidades.ContainsKey(id);
    }

    private bool OutroForaDaVista2(uint id)
    {
        return id != Session.AccountId && !_entidades.ContainsKey(id);
    }

    /// <summary>
    /// Unlike the two checks above, this also returns true for the player's own id when it is not
    /// in _entidades.
    /// </summary>
    private bool ForaDaVista(uint id)
    {
        return !_entidades.ContainsKey(id);
    }

    private bool NaoMarcado(uint id)
    {
        return !comAuraDesenhada.Contains(id);
    }

    /// <summary>
    /// Needs at least 10 frames. The caller's list is sorted in place. For example, 20 frames
    /// averaging 16.7 ms give 60 FPS, and the worst-5% figure uses index (int)(20*0.95)=19, the
    /// largest frame.
    /// </summary>
    internal static string ResumoFps(List<double> quadros, double montarMs)
    {
        if (quadros.Count < 10)
        {
            return "sem quadros suficientes";
        }

        double soma = 0.0;

        foreach (double q in quadros)
        {
            soma += q;
        }

        double media = soma / quadros.Count;
        quadros.Sort();
        return $"{1000.0 / media:0} FPS (quadro {media:0.0} ms, pior 5% {quadros[(int)(quadros.Count * 0.95)]:0} ms; montar o desenho {montarMs / quadros.Count:0.0} ms)";
    }

    /// <summary>
    /// Returns 0 both for a missing or unparsable argument and for a literal "0".
    /// </summary>
    private static int ArgInt(int indice, string[] args)
    {
        if (indice >= args.Length || !int.TryParse(args[indice], out int valor))
        {
            return 0;
        }

        return valor;
    }

    private void OnPartyMemberInfo(Packet p)
    {
        // Membership is checked before ParseMember runs, so it reflects the roster as it was
        // before this packet.
        bool novo = !Party.Members.ContainsKey(BitConverter.ToUInt32(p.Data, 2));
        PartyMember membro = Party.ParseMember(p.Data);

        // Announced only for a new member who is not the player, and only when the party then has
        // more than one member.
        if (novo && !membro.IsMe && Party.Members.Count > 1)
        {
            _hud.AddChat(Lang.F("{0} entrou no grupo.", membro.Name), corDosAvisosDoGrupo, ChatKind.Party);
            _hud.Toast(Lang.F("{0} entrou no grupo", membro.Name), new Color(0.4f, 0.75f, 1f), "+");
        }
    }

    private void OnPartyLeaderChanged(Packet p)
    {
        Party.ParseLeader(p.Data);

        // The new leader's id is at offset 6 and is looked up after ParseLeader has run.
        if (Party.Members.TryGetValue(BitConverter.ToUInt32(p.Data, 6), out var lider))
        {
            _hud.AddChat(Lang.F("{0} agora e o lider do grupo.", lider.Name), corDosAvisosDoGrupo, ChatKind.Party);
        }
    }

    private void OnPartyMemberLeft(Packet p)
    {
        uint id = BitConverter.ToUInt32(p.Data, 2);
        // Type 1 at offset 30 selects the "expelled" wording, and comparing the id with the
        // player's account picks the first- or third-person form.
        int tipo = p.Data[30];
        string nome = Party.ParseDelete(p.Data);
        string msg = id == Session.AccountId
            ? (tipo == 1 ? Lang.T("Voce foi expulso do grupo.") : Lang.T("Voce saiu do grupo."))
            : (tipo == 1 ? Lang.F("{0} foi expulso do grupo.", nome) : Lang.F("{0} saiu do grupo.", nome));
        _hud.AddChat(msg, corDosAvisosDoGrupo, ChatKind.Party);
    }

    private void OnPartyCreated(Packet p)
    {
        string? erro = p.Data[2] switch
        {
            0 => null,
            1 => "Ja existe um grupo com esse nome.",
            2 => "Voce ja esta em um grupo.",
            3 => "Nao e possivel criar grupos neste mapa.",
            _ => "Nao foi possivel criar o grupo.",
        };

        // Code 0 means success.
        if (erro == null)
        {
            _hud.AddChat("Grupo criado! Convide jogadores pela janela do grupo (Alt+Z).", corDosAvisosDoGrupo, ChatKind.Party);
            return;
        }

        _hud.AddChat(erro, ColBad, ChatKind.Party);
    }

    private void OnPartyInviteResult(Packet p)
    {
        // The name is at offset 2 and the reply code is an int at 26. Only code 2 uses the party
        // color; every other code uses the error color.
        string nome = Enc.ToDisplay(new BinReader(p.Data, 2).FixedString(24));
        int resposta = BitConverter.ToInt32(p.Data, 26);

        string msg = resposta switch
        {
            0 => Lang.F("{0} ja esta em um grupo.", nome),
            1 => Lang.F("{0} recusou o convite.", nome),
            2 => Lang.F("{0} aceitou o convite.", nome),
            3 => Lang.T("O grupo esta cheio."),
            4 => Lang.T("Outro personagem da mesma conta ja esta no grupo."),
            5 => Lang.F("{0} bloqueou convites de grupo.", nome),
            7 => Lang.F("{0} nao esta online (ou nao existe).", nome),
            8 or 9 => Lang.T("Nao e possivel entrar em grupo neste mapa."),
            _ => Lang.T("Nao foi possivel convidar."),
        };

        _hud.AddChat(msg, resposta == 2 ? corDosAvisosDoGrupo : ColBad, ChatKind.Party);
    }

    private void OnPartyChat(Packet p)
    {
        // The message runs from offset 8 to the end of the packet.
        string texto = Enc.ToDisplay(new BinReader(p.Data, 8).FixedString(p.Data.Length - 8));
        _hud.AddGameChat(texto, PartyChatColor, ChatKind.Party, Translator.Source.PlayerChat);
    }

    /// <summary>
    /// Refuses locally when the player is not in a party. Otherwise it sends the name as a 24-byte
    /// field built by NameBytes.
    /// </summary>
    private void ConvidarParaGrupo(string nome)
    {
        if (!Party.InParty)
        {
            _hud.AddChat("Crie um grupo antes de convidar.", ColBad, ChatKind.Party);
            return;
        }

        PacketWriter w = new PacketWriter(708, 26);
        w.Bytes(NameBytes(nome, 24));
        GameClient.Instance.Map?.Send(w, false);
    }

    private void OnTradeRequest(Packet p)
    {
        string nome = Enc.ToDisplay(new BinReader(p.Data, 2).FixedString(24));
        int nivel = BitConverter.ToUInt16(p.Data, 30);
        // The partner name is stored before the refusal check, so OnTradeStart can use it on
        // either path.
        Trade.PartnerName = nome;

        // With RecusarTrocas set, the request is answered false through Trade.Answer with no
        // dialog shown.
        if (RecusarTrocas)
        {
            Trade.Answer?.Invoke(false);
            _hud.AddChat(Lang.F("Pedido de troca de {0} recusado (/notrade).", nome), new Color(0.8f, 0.8f, 0.8f), ChatKind.System);
            return;
        }

        // The dialog routes the answer to AnswerTrade, with a 20 s limit.
        ConfirmDialog.Ask(Lang.T("Pedido de troca"), Lang.F("{0} (Nv. {1}) quer trocar itens com voce.", nome, nivel), Lang.T("Aceitar"), Lang.T("Recusar"), AnswerTrade, 20.0);
    }

    private void OnTradeStart(Packet p)
    {
        // The result code is byte 2 and the partner level a U16 at 7; code 3 opens the trade under
        // the name saved by OnTradeRequest.
        int resultado = p.Data[2];
        int nivel = BitConverter.ToUInt16(p.Data, 7);

        switch (resultado)
        {
            case 3:
                Trade.Begin(Trade.PartnerName, nivel);
                return;
            case 0:
                _hud.AddChat("O jogador esta longe demais para trocar.", ColBad, ChatKind.System);
                return;
            case 1:
                _hud.AddChat("Esse jogador nao existe.", ColBad, ChatKind.System);
                return;
            case 4:
                _hud.AddChat("A troca foi recusada.", ColBad, ChatKind.System);
                return;
            default:
                _hud.AddChat("O jogador esta ocupado agora.", ColBad, ChatKind.System);
                return;
        }
    }

    private void OnTradeItemAdded(Packet p)
    {
        // Trade.ParseAddAck returns the result code; 0 means accepted, and any unlisted code gets
        // the generic message.
        int resultado = Trade.ParseAddAck(p.Data);

        string? erro = resultado switch
        {
            0 => null,
            1 => "O outro jogador nao aguenta esse peso.",
            3 => "Limite de itens na troca atingido.",
            4 => "O outro jogador nao tem espaco para esse item.",
            _ => "Esse item nao pode ser trocado.",
        };

        if (erro != null)
        {
            _hud.AddChat(erro, ColBad, ChatKind.System);
        }
    }

    /// <summary>
    /// The notice appears only if a trade was open, but Trade.End runs either way.
    /// </summary>
    private void OnTradeCancelled(Packet p)
    {
        if (Trade.IsOpen)
        {
            _hud.AddChat("A troca foi cancelada.", ColInfo, ChatKind.System);
        }

        Trade.End();
    }

    private void OnTradeFinished(Packet p)
    {
        // Byte 2 equal to 0 means the trade completed; Trade.End runs in both cases.
        _hud.AddChat(p.Data[2] == 0 ? "Troca concluida!" : "A troca falhou.", p.Data[2] == 0 ? new Color(0.6f, 1f, 0.6f) : ColBad, ChatKind.System);
        Trade.End();
    }
}
