/*
 * Turns miscellaneous server packets into chat lines, toasts, window updates and entity or map
 * changes for the world scene. Each handler reads fields at fixed byte offsets in the packet's
 * Data. Most handlers write straight to _hud and keep no state. The store search window is created
 * lazily by the open packet and then reused by the results and fail handlers. The captcha image is
 * built up over start and chunk packets before the request packet shows it, and the end packet
 * closes it. Three state packets each reduce their own encoding to the same two flags for
 * AplicarEstado.
 */
using System;
using System.Collections.Generic;
using EvneVik.Core;
using EvneVik.Data;
using EvneVik.Net;
using EvneVik.UI;
using EvneVik.World;
using Godot;

namespace EvneVik.Game;

/// <summary>
/// In-game scene: 3D map + camera rig + local player + other entities + world HUD.
/// </summary>
public partial class WorldScene : Node
{
    void HandleItemRented(Packet p)
    {
        int item = (int)BitConverter.ToUInt32(p.Data, 2);
        // Remaining rental time in seconds, read as unsigned 32-bit from offset 6.
        long segundos = BitConverter.ToUInt32(p.Data, 6);
        // At one hour or more the text is hours plus zero-padded minutes: 5400 s gives 5400/3600 =
        // 1 and 1800/60 = 30, so "1h30". Below an hour, whole minutes are shown with a floor of 1,
        // so 45 s shows "1 min" instead of "0 min".
        string resta = segundos >= 3600
            ? Lang.F("{0}h{1:00}", segundos / 3600, segundos % 3600 / 60)
            : Lang.F("{0} min", Math.Max(1L, segundos / 60));
        _hud.AddChat(Lang.F("{0}: item alugado, some em {1}.", ItemDb.DisplayName(item, true), resta), new Color(1f, 0.85f, 0.5f, 1), ChatKind.System);
    }

    void HandleItemRentalExpired(Packet p)
    {
        // Here the item id sits at offset 4, not at offset 2 as in the rental notice.
        int item = (int)BitConverter.ToUInt32(p.Data, 4);
        string texto = Lang.F("O aluguel de {0} acabou e o item sumiu.", ItemDb.DisplayName(item, true));
        _hud.AddChat(texto, new Color(1f, 0.6f, 0.4f, 1), ChatKind.System);
        _hud.Toast(texto, new Color(1f, 0.6f, 0.4f, 1), "!");
    }

    void HandleShoplistBuyAck(Packet p)
    {
        int index = BitConverter.ToUInt16(p.Data, 2);
        int qtd = BitConverter.ToUInt16(p.Data, 4);
        long preco = BitConverter.ToUInt32(p.Data, 6);
        // The index refers to an inventory slot. If that slot is not in Inventory.Items, the
        // generic word "item" is used instead of a name.
        string nome = Inventory.Items.TryGetValue(index, out var inv) ? ItemDb.DisplayName(inv.ItemId, true) : Lang.T("item");
        // The total is the unit price times the quantity, computed in long so an unsigned 32-bit
        // price times a 16-bit quantity cannot overflow; 1500 × 3 is shown as 4,500 with group
        // separators.
        _hud.AddChat(Lang.F("Loja de compra: comprou {0}x {1} por {2} zeny.", qtd, nome, (preco * qtd).ToString("N0")), new Color(0.6f, 1f, 0.6f, 1), ChatKind.System);
    }

    void HandleMercenaryEquipList(Packet p)
    {
        byte[] d = p.Data;
        int pagina = BitConverter.ToUInt16(d, 4);
        int total = BitConverter.ToUInt16(d, 6);
        var entradas = new List<RegistroArmazemGuildaWindow.Entrada>();
        // Records are 93 bytes each, starting at offset 8. The loop stops after the announced
        // count or when a whole record no longer fits, so a short packet yields fewer entries
        // instead of an out-of-range read.
        for (int i = 0, o = 8; i < total && o + 93 <= d.Length; i++, o += 93)
            entradas.Add(new RegistroArmazemGuildaWindow.Entrada((int)BitConverter.ToUInt32(d, o + 4), BitConverter.ToInt32(d, o + 8), d[o + 12] != 0,
                BitConverter.ToInt32(d, o + 13), Enc.ToDisplay(new BinReader(d, o + 44).FixedString(24)), Enc.ToDisplay(new BinReader(d, o + 68).FixedString(24))));
        RegistroArmazemGuildaWindow.Mostrar(_hud, pagina, entradas);
    }

    void HandleGuildMemberStatus(Packet p)
    {
        uint charId = BitConverter.ToUInt32(p.Data, 6);
        bool online = BitConverter.ToUInt32(p.Data, 10) != 0;
        // Online/offline notices are dropped until the map is ready and whenever AvisoDeLogin is
        // off. Without a session, meuId stays 0.
        if (!_mapaPronto || !AvisoDeLogin) return;
        var eu = Session.Current;
        int meuId = eu == null ? 0 : (int)eu.CharId;
        // The player's own status change and characters missing from Guild.Members produce no
        // message.
        if ((int)charId == meuId || !Guild.Members.TryGetValue(charId, out var membro)) return;
        _hud.AddChat(Lang.F(online ? "[Guilda] {0} entrou no jogo." : "[Guilda] {0} saiu do jogo.", membro.Name), new Color(0.55f, 0.95f, 0.6f, 1), ChatKind.Guild);
    }

    void HandlePvpRank(Packet p)
    {
        // Wins, losses and points are three signed 32-bit values at offsets 10, 14 and 18.
        _hud.AddChat(Lang.F("PvP: {0} vitorias, {1} derrotas, {2} pontos.", BitConverter.ToInt32(p.Data, 10), BitConverter.ToInt32(p.Data, 14), BitConverter.ToInt32(p.Data, 18)),
            new Color(1f, 0.7f, 0.5f, 1), ChatKind.System);
    }

    void HandleAdoptionReply(Packet p)
    {
        // The reply code picks the failure reason, and any code other than 0–2 gets the generic
        // text.
        string msg = BitConverter.ToInt32(p.Data, 2) switch
        {
            0 => "Nao foi possivel adotar: esse casal ja tem um filho.",
            1 => "Nao foi possivel adotar: e preciso nivel de base 70 ou mais.",
            2 => "Nao foi possivel adotar: a pessoa ja e casada.",
            _ => "Nao foi possivel adotar.",
        };
        _hud.AddChat(Lang.T(msg), ColBad, ChatKind.System);
    }

    void HandleDivorceDone(Packet p)
    {
        // The partner's name is a 24-byte fixed string at offset 2.
        _hud.AddChat(Lang.F("Voce e {0} se divorciaram.", Enc.ToDisplay(new BinReader(p.Data, 2).FixedString(24))), new Color(1f, 0.7f, 0.7f, 1), ChatKind.System);
    }

    void HandleMove(Packet p)
    {
        // Moves for entity ids that are not in _entidades are ignored.
        if (!_entidades.TryGetValue(BitConverter.ToUInt32(p.Data, 2), out var e)) return;
        int cx = BitConverter.ToInt16(p.Data, 6), cy = BitConverter.ToInt16(p.Data, 8);
        // Packet 0x1FF becomes a jump only if this entity asked to jump less than 1500 ms ago.
        // Clearing PuloPedidoEm makes a second 0x1FF place the entity normally. Without a recent
        // request, 0x1FF falls through to SetPosition.
        if (p.Id == 0x1FF && e.PuloPedidoEm > 0 && Time.GetTicksMsec() - e.PuloPedidoEm < 1500)
        {
            e.PuloPedidoEm = 0;
            e.Saltar(cx, cy);
        }
        else if (p.Id == 0x8D2)
        {
            // Facing comes from the step between the rounded current cell and the new cell. Moving
            // from (10.4, 20) to (12, 20) gives dx = 2, dy = 0. A zero step keeps the old
            // ServerDir.
            int dx = cx - Mathf.RoundToInt(e.CellX), dy = cy - Mathf.RoundToInt(e.CellY);
            if (dx != 0 || dy != 0) e.ServerDir = PathFinder.ServerDir(dx, dy);
            e.DeslizarRapido(cx, cy);
            // After a pet slides, AjustarPet runs on it.
            if (e.Kind == EntityKind.Pet) AjustarPet(e);
        }
        else e.SetPosition(cx, cy, -1);
        if (testeDeHabilidadeAtivo) EvneVik.Core.Log.Info($"[testskill] deslizou para ({e.CellX},{e.CellY})");
    }

    void HandleChangeCell(Packet p)
    {
        // With no map loaded, or with a cell out of bounds, the change is skipped.
        var g = _mapa?.Gat;
        int cx = BitConverter.ToInt16(p.Data, 2), cy = BitConverter.ToInt16(p.Data, 4);
        // The walkability grid is stored row-major: in a map 300 cells wide, cell (5, 2) is index
        // 5 + 2·300 = 605.
        if (g != null && g.InBounds(cx, cy)) g.Types[cx + cy * g.Width] = BitConverter.ToInt16(p.Data, 6);
    }

    void HandleGlobalMessage(Packet p)
    {
        // Text must follow the 8-byte header, and it is only shown for a known entity.
        if (p.Data.Length <= 8 || !_entidades.TryGetValue(BitConverter.ToUInt32(p.Data, 4), out var e)) return;
        // The message runs from offset 8 to the end of the packet, so its length is Data.Length −
        // 8.
        string t = Enc.ToDisplay(new BinReader(p.Data, 8).FixedString(p.Data.Length - 8));
        if (!string.IsNullOrWhiteSpace(t)) e.Falar(t);
    }

    void OnHealed(Packet p)
    {
        uint aid = BitConverter.ToUInt32(p.Data, 2);
        int v = (int)BitConverter.ToUInt32(p.Data, 6);
        // Value 657 is handled apart: it only shows a floating heal number and never reaches
        // AtualizarRecuperacao.
        if (v == 657)
        {
            // The healed amount is read only when the packet has at least 14 bytes. Otherwise it
            // counts as 0 and nothing is drawn.
            int total = p.Data.Length >= 14 ? BitConverter.ToInt32(p.Data, 10) : 0;
            // Text size is 60 divided by the camera distance (at least 10), clamped to 0.6–1.6.
            // Distance 50 gives 1.2, and distance 120 gives 0.5, raised to 0.6.
            if (total > 0 && _camera?.Camera != null && _entidades.TryGetValue(aid, out var e))
                FloatingText.Number(Entity.NameLayer, _camera.Camera, e, "+" + total.ToString("N0"),
                    FloatingText.Style.Heal, Mathf.Clamp(60f / Mathf.Max(10f, _camera.Distance), 0.6f, 1.6f));
            return;
        }
        AtualizarRecuperacao(aid, v);
    }

    void HandleQuickSet(Packet p)
    {
        // A zero result at offset 8 stores the item from offset 4 in the slot given at offset 2.
        // Any other result only prints the refusal.
        if (BitConverter.ToUInt16(p.Data, 8) == 0) TrocaRapidaWindow.Conjunto[BitConverter.ToUInt16(p.Data, 2)] = BitConverter.ToInt32(p.Data, 4);
        else _hud.AddChat(Lang.T("Este item nao pode ser guardado na troca rapida."), ColBad, ChatKind.System);
        // The quick-swap window refreshes on both outcomes.
        TrocaRapidaWindow.Atualizar();
    }

    void HandleEquipmentAck(Packet p)
    {
        // A nonzero code at offset 2 means the swap failed. The window refreshes either way.
        if (BitConverter.ToUInt16(p.Data, 2) != 0) _hud.AddChat(Lang.T("Nao foi possivel trocar o equipamento agora."), ColBad, ChatKind.System);
        TrocaRapidaWindow.Atualizar();
    }

    void HandlePeco(Packet p)
    {
        List<int> opcoes = new();
        // Each byte after offset 8 is one cart option. With no options, no chooser opens.
        for (int i = 8; i < p.Data.Length; i++) opcoes.Add(p.Data[i]);
        if (opcoes.Count == 0) return;
        // The closure below captures tcId, so the choice is sent back with the id from this
        // packet.
        uint tcId = BitConverter.ToUInt32(p.Data, 4);
        ItemChoiceWindow.Ask(this, Lang.T("Trocar carrinho"), Lang.T("Escolha o modelo do carrinho"), opcoes,
            id => CartLabel(id),
            id => TrocarCarrinho(tcId, id),
            null, CartIcon);
    }

    void HandleOnlineCount(Packet p)
    {
        _hud.AddChat(Lang.F("Jogadores online: {0}", BitConverter.ToInt32(p.Data, 2)), corDosAvisosDoSistema, ChatKind.System);
    }

    void HandleMemoResult(Packet p)
    {
        string msg = p.Data[2] switch
        {
            0 => "Ponto de teleporte memorizado.",
            1 => "Nivel de Portal insuficiente para memorizar outro ponto.",
            _ => "Voce nao pode memorizar um ponto aqui.",
        };
        // Only code 0 uses the system colour. Every other code is shown as a failure.
        _hud.AddChat(Lang.T(msg), p.Data[2] == 0 ? corDosAvisosDoSistema : ColBad, ChatKind.System);
    }

    void HandleTeleportFail(Packet p)
    {
        string msg = BitConverter.ToInt16(p.Data, 2) switch
        {
            0 => "Nao e possivel teleportar nesta area.",
            1 => "Voce nao tem pontos de teleporte memorizados.",
            _ => "Essa habilidade nao pode ser usada aqui.",
        };
        _hud.AddChat(Lang.T(msg), ColBad, ChatKind.System);
    }

    void HandleEquipDamaged(Packet p)
    {
        // Damage reports for other accounts are ignored.
        if (BitConverter.ToUInt32(p.Data, 4) != Session.AccountId) return;
        _hud.AddChat("Um equipamento seu foi danificado. Procure um Ferreiro para consertar.", ColBad, ChatKind.System);
    }

    void HandleItemBound(Packet p)
    {
        // The slot index is a signed 16-bit value at offset 2. If that slot is missing, no message
        // is shown.
        if (Inventory.Items.TryGetValue(BitConverter.ToInt16(p.Data, 2), out var inv))
            _hud.AddChat(Lang.F("{0} agora esta preso ao seu personagem.", ItemDb.DisplayName(inv.ItemId, true)), corDosAvisosDoSistema, ChatKind.System);
    }

    void HandleItemMoveFail(Packet p)
    {
        _hud.AddChat("Nao foi possivel mover o item.", ColBad, ChatKind.System);
    }

    void HandleMsgString(Packet p)
    {
        // Looks up a message table entry by the 32-bit id at offset 4. Ids without text produce
        // nothing.
        string texto = MsgStrings.Get(BitConverter.ToInt32(p.Data, 4));
        if (!string.IsNullOrEmpty(texto)) _hud.AddChat(texto, ColBad, ChatKind.System);
    }

    void HandleRankPoints(Packet p)
    {
        string ranking = BitConverter.ToInt16(p.Data, 2) switch
        {
            0 => "Ferreiro",
            1 => "Alquimista",
            2 => "Taekwon",
            _ => "fama",
        };
        // Values are the points gained (offset 4) and the new total (offset 8).
        _hud.AddChat(Lang.F("Ranking de {0}: +{1} (total {2})", Lang.T(ranking), BitConverter.ToInt32(p.Data, 4), BitConverter.ToInt32(p.Data, 8)), corDosAvisosDoSistema, ChatKind.System);
    }

    void HandleNavigation(Packet p)
    {
        int tipo = p.Data[2];
        // The map field is 16 bytes at offset 5, and ".gat" is removed so the bare map name
        // remains.
        string mapa = Enc.ToDisplay(new BinReader(p.Data, 5).FixedString(16)).Replace(".gat", "").Trim();
        int x = BitConverter.ToUInt16(p.Data, 21);
        int y = BitConverter.ToUInt16(p.Data, 23);
        if (mapa.Length == 0) return;
        string nome = MapNames.Display(mapa);
        // An exact target such as "Name 150, 200" is used only for type 0 with positive
        // coordinates. Otherwise -1, -1 marks the whole map as the destination.
        if (tipo == 0 && x > 0 && y > 0) IniciarNavegacao($"{nome} {x}, {y}", mapa, x, y);
        else IniciarNavegacao(nome, mapa, -1, -1);
        _hud.AddChat(Lang.F("Navegacao: siga as setas ate {0}.", nome), corDosAvisosDoSistema, ChatKind.System);
    }

    void HandleStarPlace(Packet p)
    {
        string mapa = Enc.ToDisplay(new BinReader(p.Data, 2).FixedString(24));
        // The kind byte lies at offset 30, after the 24-byte map name that starts at offset 2.
        string tipo = p.Data[30] switch
        {
            0 => "Sol",
            1 => "Lua",
            _ => "Estrelas",
        };
        if (mapa.Length > 0) _hud.AddChat(Lang.F("{0}: {1}", Lang.T(tipo), mapa), corDosAvisosDoSistema, ChatKind.System);
    }

    void HandlePartyPickup(Packet p)
    {
        uint aid = BitConverter.ToUInt32(p.Data, 2);
        // The player's own pickups are not announced.
        if (aid == Session.AccountId) return;
        string quem = Party.Members.TryGetValue(aid, out var membro) ? membro.Name : Lang.T("Alguem do grupo");
        // The byte at offset 10 is passed as DisplayName's second argument. The other handlers
        // pass true there.
        _hud.AddChat(Lang.F("{0} pegou {1}.", quem, ItemDb.DisplayName((int)BitConverter.ToUInt32(p.Data, 6), p.Data[10] != 0)), new Color(0.7f, 1f, 0.75f, 1), ChatKind.System);
    }

    void HandleItemObtained(Packet p)
    {
        // At least 34 bytes are needed because the 24-byte name begins at offset 10.
        if (p.Data.Length < 34) return;
        string quem = Enc.ToDisplay(new BinReader(p.Data, 10).FixedString(24));
        string item = ItemDb.DisplayName((int)BitConverter.ToUInt32(p.Data, 5), true);
        if (quem.Length > 0) _hud.Anuncio(Lang.F("{0} obteve {1}!", quem, item), new Color(1f, 0.9f, 0.45f, 1));
    }

    void HandleRates(Packet p)
    {
        // Sixteen bytes cover the three 32-bit rates at offsets 4, 8 and 12.
        if (p.Data.Length < 16) return;
        // The rates are divided by 1000 using integer division, so 150000 shows as 150%. The drop
        // rate (offset 12) is printed before the death penalty (offset 8).
        _hud.AddChat(Lang.F("Taxas: experiencia {0}%, drop {1}%, perda ao morrer {2}%",
            BitConverter.ToInt32(p.Data, 4) / 1000, BitConverter.ToInt32(p.Data, 12) / 1000, BitConverter.ToInt32(p.Data, 8) / 1000), corDosAvisosDoSistema, ChatKind.System);
    }

    void HandleGuildMembersInField(Packet p)
    {
        // NomeDoCompanheiro is passed so the guild parser can resolve a name for each member.
        Guild.ParseMembersDoCampo(p.Data, NomeDoCompanheiro);
    }

    /// <summary>
    /// Name lookup tries three sources in order: the visible entity's name, then the cached
    /// _charNames, and finally a 0x368 request carrying the account id while a placeholder name is
    /// returned.
    /// </summary>
    string NomeDoCompanheiro(uint aid, uint charId)
    {
        if (_entidades.TryGetValue(aid, out var e) && !string.IsNullOrEmpty(e.Name)) return e.Name;
        if (_charNames.TryGetValue(charId, out var nome)) return nome;
        GameClient.Instance.Map?.Send(new PacketWriter(0x368, 6).U32(aid), false);
        return Lang.T("Companheiro");
    }

    void HandleMergeList(Packet p)
    {
        // Inventory slot indices are grouped by item id. Entries are 2-byte slot indices from
        // offset 4, and indices not in the inventory are skipped.
        var pilhas = new Dictionary<int, List<int>>();
        for (int o = 4; o + 2 <= p.Data.Length; o += 2)
        {
            int index = BitConverter.ToInt16(p.Data, o);
            if (!Inventory.Items.TryGetValue(index, out var inv)) continue;
            if (!pilhas.TryGetValue(inv.ItemId, out var lista)) pilhas[inv.ItemId] = lista = new List<int>();
            lista.Add(index);
        }
        var itens = new List<int>();
        // Only items with two or more stacks can be merged, so only those are offered.
        foreach (var (itemId, lista) in pilhas)
            if (lista.Count >= 2) itens.Add(itemId);
        if (itens.Count == 0)
        {
            _hud.AddChat("Nao ha pilhas para juntar.", ColBad, ChatKind.System);
            return;
        }
        // Both callbacks capture pilhas, so the merge uses the slots gathered from this packet.
        ItemChoiceWindow.Ask(this, Lang.T("Juntar itens"), Lang.T("Qual item voce quer juntar numa pilha so?"), itens,
            id => InfoDaPilha(pilhas, id),
            id => JuntarPilha(pilhas, id),
            null, null);
    }

    void HandleMergeAck(Packet p)
    {
        string msg = p.Data[6] switch
        {
            0 => "Itens juntados numa pilha so.",
            2 => "Nao da para juntar: passaria do limite de uma pilha.",
            _ => "Esses itens nao podem ser juntados.",
        };
        // Only code 0 is shown as success.
        _hud.AddChat(msg, p.Data[6] == 0 ? corDosAvisosDoSistema : ColBad, ChatKind.System);
    }

    void HandleShopSearchOpen(Packet p)
    {
        int efeito = BitConverter.ToInt16(p.Data, 2);
        // If the packet stops at 4 bytes, the search count defaults to 0.
        int buscas = p.Data.Length <= 4 ? 0 : p.Data[4];
        // The window is created once and created again if Godot has freed it. Callbacks are wired
        // only at creation, so a reused window keeps them.
        if (buscaLojas == null || !GodotObject.IsInstanceValid(buscaLojas))
        {
            buscaLojas = new BuscaLojasWindow();
            _hud.GetNode<Control>("HudRoot").AddChild(buscaLojas);
            buscaLojas.Buscar = BuscarLojas;
            buscaLojas.MaisResultados = RequestStoreSearchNextPage;
            buscaLojas.Escolheu = ClickStoreSearchResult;
            buscaLojas.Closed += CloseStoreSearch;
        }
        buscaLojas.Abrir(efeito == 1, buscas);
        EvneVik.Core.Log.Info($"[busca] janela aberta: efeito {efeito}, {buscas} buscas");
        // When TestBusca is set, a search runs one second after the window opens.
        if (TestBusca != null) GetTree().CreateTimer(1.0).Timeout += BuscaDeTeste;
    }

    void BuscarLojas(bool modo, string nome)
    {
        // Names are turned into item ids on the client. If nothing matches, a notice appears in
        // the window and no packet is sent.
        List<int> itens = BuscaLojasWindow.ItensPorNome(nome);
        if (itens.Count == 0)
        {
            buscaLojas.Aviso(Lang.F("Nenhum item com \"{0}\" no nome.", nome));
            return;
        }
        // The declared length is 15 bytes of header plus 4 per item, so 3 items gives 27. The
        // header holds the mode byte, two fixed 32-bit values, the item count and a zero byte.
        // Each id follows as 32 bits.
        var w = new PacketWriter(0x835, 15 + itens.Count * 4).U16(15 + itens.Count * 4).U8(modo ? 1 : 0).U32(2000000000u).U32(0u).U8(itens.Count).U8(0);
        foreach (int id in itens) w.U32((uint)id);
        GameClient.Instance.Map?.Send(w, true);
    }

    void BuscaDeTeste() => buscaLojas.Buscar(false, TestBusca);

    void HandleShopSearchResults(Packet p)
    {
        var resultados = new List<BuscaLojasWindow.Resultado>();
        // Results are 142-byte records starting at offset 7. Bytes 4, 5 and 6 hold the first-page
        // flag, the more-results flag and the searches left.
        for (int o = 7; o + 142 <= p.Data.Length; o += 142)
            resultados.Add(new BuscaLojasWindow.Resultado
            {
                Loja = BitConverter.ToUInt32(p.Data, o),
                Conta = BitConverter.ToUInt32(p.Data, o + 4),
                NomeDaLoja = Enc.ToDisplay(new BinReader(p.Data, o + 8).FixedString(80)),
                Item = (int)BitConverter.ToUInt32(p.Data, o + 88),
                Preco = BitConverter.ToUInt32(p.Data, o + 93),
                Quantidade = BitConverter.ToUInt16(p.Data, o + 97),
                Refino = p.Data[o + 140],
            });
        EvneVik.Core.Log.Info($"[busca] {resultados.Count} resultados (primeira pagina: {p.Data[4]}, tem mais: {p.Data[5]}, buscas restantes: {p.Data[6]})");
        // Results that arrive after the window has closed or been freed are only logged.
        if (buscaLojas != null && GodotObject.IsInstanceValid(buscaLojas))
            buscaLojas.Resultados(resultados, p.Data[4] != 0, p.Data[5] != 0, p.Data[6]);
    }

    void HandleShopSearchFail(Packet p)
    {
        string msg = p.Data[2] switch
        {
            0 => "Nenhuma loja tem esse item.",
            1 => "Abra a busca de lojas antes.",
            2 => "Resultados demais: escreva um nome mais completo.",
            3 => "Espere alguns segundos antes de buscar de novo.",
            4 => "As buscas deste catalogo acabaram.",
            _ => "A busca falhou.",
        };
        EvneVik.Core.Log.Info("[busca] falhou: " + msg);
        // While the search window is visible the error goes there. Otherwise it goes to chat.
        if (buscaLojas != null && GodotObject.IsInstanceValid(buscaLojas) && buscaLojas.Visible)
        {
            buscaLojas.Aviso(Lang.T(msg));
            return;
        }
        _hud.AddChat(msg, ColBad, ChatKind.System);
    }

    void HandleShopPosition(Packet p)
    {
        int x = BitConverter.ToInt16(p.Data, 2);
        int y = BitConverter.ToInt16(p.Data, 4);
        _hud.SetMinimapMark(266, x, y, 0, new Color(1f, 0.85f, 0.2f, 1));
        _hud.AddChat(Lang.F("A loja fica em ({0}, {1}) neste mapa. Marquei no minimapa.", x, y), corDosAvisosDoSistema, ChatKind.System);
    }

    void HandleCaptchaStart(Packet p)
    {
        // Starting an image sizes the buffer from the 16-bit length at offset 2 and clears the
        // progress counter and any earlier texture.
        captchaDados = new byte[BitConverter.ToUInt16(p.Data, 2)];
        bytesDoCaptchaRecebidos = 0;
        captchaTextura = null;
    }

    void HandleCaptchaChunk(Packet p)
    {
        // Chunks that arrive with no image started are ignored.
        if (captchaDados == null) return;
        // The payload starts at offset 8 and is clipped to the space left. With a 1000-byte
        // buffer, 900 bytes already received and a 300-byte chunk, only 100 bytes are copied.
        int n = Math.Min(p.Data.Length - 8, captchaDados.Length - bytesDoCaptchaRecebidos);
        if (n > 0)
        {
            Array.Copy(p.Data, 8, captchaDados, bytesDoCaptchaRecebidos, n);
            bytesDoCaptchaRecebidos += n;
        }
        // Once the buffer is full the image is decoded and the buffer dropped, so further chunks
        // are ignored. Then 0xA5A is sent.
        if (bytesDoCaptchaRecebidos < captchaDados.Length) return;
        captchaTextura = ImagemDoCaptcha(captchaDados);
        captchaDados = null;
        GameClient.Instance.Map?.Send(new PacketWriter(0xA5A, 2), false);
    }

    void HandleCaptchaRequest(Packet p)
    {
        int tentativas = p.Data[2];
        // The time limit arrives in milliseconds at offset 3 and is converted to seconds.
        double segundos = BitConverter.ToInt32(p.Data, 3) / 1000d;
        EvneVik.Core.Log.Info($"[captcha] pedido: {tentativas} tentativas, {segundos:0} s, imagem {(captchaTextura != null ? "ok" : "AUSENTE")}");
        if (captcha == null || !GodotObject.IsInstanceValid(captcha))
        {
            captcha = new CaptchaWindow();
            _hud.GetNode<Control>("HudRoot").AddChild(captcha);
        }
        // The texture is null if the chunks never completed. The window receives SendNameRequest
        // as its callback.
        captcha.Mostrar(captchaTextura, tentativas, segundos, SendNameRequest);
        if (TestCaptcha != null) GetTree().CreateTimer(1.5).Timeout += () => CaptchaDeTeste(tentativas);
    }

    void HandleCaptchaEnd(Packet p)
    {
        int resultado = BitConverter.ToInt32(p.Data, 2);
        EvneVik.Core.Log.Info($"[captcha] fim: {resultado}");
        if (captcha != null && GodotObject.IsInstanceValid(captcha)) captcha.Encerrar();
        // The reference is cleared so the next request creates a new window.
        captcha = null;
        // Code 1 means a wrong answer and code 2 means success. Every other code is treated as a
        // timeout.
        string msg = resultado == 1 ? "Resposta errada na verificacao."
            : resultado == 2 ? "Verificacao concluida. Bom jogo!"
            : "O tempo da verificacao acabou.";
        _hud.AddChat(msg, resultado == 2 ? new Color(0.6f, 1f, 0.6f, 1) : ColBad, ChatKind.System);
    }

    void Consultar(string acao, string valor, Action<string>? retorno)
    {
        // Builds a pipe-separated query of action, value, player name and account id. With no
        // player, the name part is empty.
        Consultar($"{acao}|{valor}|{_jogador?.Name}|{Session.AccountId}", retorno);
    }

    void FecharConsulta()
    {
        Consultar("CLOSE|" + _jogador?.Name, null);
    }

    void HandleStateFlags(Packet p)
    {
        // Bit 0 sets the first state flag and bit 1 sets the second.
        uint flags = BitConverter.ToUInt32(p.Data, 4);
        AplicarEstado((flags & 1u) != 0, (flags & 2u) != 0);
    }

    void HandleStateCode(Packet p)
    {
        int codigo = BitConverter.ToInt16(p.Data, 2);
        // Code 1 sets the first flag and code 3 sets the second. Every other code clears both.
        AplicarEstado(codigo == 1, codigo == 3);
    }

    void HandleStateResult(Packet p)
    {
        int codigo = BitConverter.ToInt16(p.Data, 2);
        // Code 6 sets the first flag, codes 7, 8 and 19 set the second, and anything else clears
        // both.
        AplicarEstado(codigo == 6, codigo == 7 || codigo == 8 || codigo == 19);
    }
}
