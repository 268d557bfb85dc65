/*
 * Connects WorldScene's windows and menus to the map server connection. Request methods build
 * packets with PacketWriter and pass them to GameClient.Instance.Map; because the call is
 * null-conditional, a request is silently dropped when no map connection exists. Handlers named
 * On... read fields at fixed byte offsets of Packet.Data, then either forward them to a static
 * state holder such as Party, Trade, Mail, SkillBook, Cart or Storage, or open a dialog whose
 * callback passes the player's answer on. Each size given to PacketWriter counts the two-byte id,
 * and variable-size packets repeat that total in a U16 written right after it.
 */
using System;
using System.Collections.Generic;
using Godot;
using EvneVik.Core;
using EvneVik.Data;
using EvneVik.Effects;
using EvneVik.Formats;
using EvneVik.Net;
using EvneVik.Render;
using EvneVik.Resources;
using EvneVik.UI;

namespace EvneVik.Game;

public partial class WorldScene : Node
{
    // === Buying store =========================================================
    void OpenBuyingStore(string title, long zenyLimit, List<(int ItemId, int Amount, int Price)> itens)
    {
        // The fixed 89 bytes are 2 id + 2 length + 4 zeny limit + 1 flag + 80 title, and each item
        // adds 4 + 2 + 4 = 10. For example, 3 items give 119, which is also the value written into
        // the length field.
        int len = 89 + itens.Count * 10;
        // The zeny limit is narrowed to 32 bits. The title is written into exactly 80 bytes
        // through Fixed.
        PacketWriter w = new PacketWriter(2065, len).U16(len).U32((uint)zenyLimit).U8(1).Fixed(title, 80, true);
        foreach ((int itemId, int amount, int price) in itens)
            w.U32((uint)itemId).U16(amount).U32((uint)price);
        GameClient.Instance.Map?.Send(w, true);
    }
    /// <summary>
    /// Same 89-byte layout as OpenBuyingStore, but with no items, a zero limit, flag 0 and an
    /// all-zero title field.
    /// </summary>
    void SendEmptyBuyingStore() => GameClient.Instance.Map?.Send(new PacketWriter(2065, 89).U16(89).U32(0u).U8(0).Zero(80), true);

    // === Roulette =============================================================
    void RouletteGenerate() => GameClient.Instance.Map?.Send(new PacketWriter(2591, 2), false);
    /// <summary>
    /// The extra byte is always written as 0, which makes the packet 3 bytes long.
    /// </summary>
    void RouletteReceiveItem() => GameClient.Instance.Map?.Send(new PacketWriter(2593, 3).U8(0), false);
    void RouletteClose() => GameClient.Instance.Map?.Send(new PacketWriter(2589, 2), false);

    // === Misc =================================================================
    void ShowItemInfo(int itemId) => InventoryWindow.ShowInfo?.Invoke(itemId, null);
    void RequestUnit(uint id) => GameClient.Instance.Map?.Send(new PacketWriter(873, 6).U32(id), false);
    void SendOpcode084A() => GameClient.Instance.Map?.Send(new PacketWriter(2122, 2), false);
    /// <summary>
    /// Returns a live view of the inventory dictionary's values, not a copy.
    /// </summary>
    IEnumerable<InvItem> InventoryItems() => Inventory.Items.Values;
    void LogCollectionDetail(string text)
    {
        // A null text logs a placeholder. Texts over 300 characters are cut to their first 300 and
        // followed by "...", so a 450-character reply logs 303 characters.
        Log.Info("[colecao] detalhe: " + (text == null ? "sem resposta" : text.Length > 300 ? text.Substring(0, 300) + "..." : text));
    }
    void DoNothing() { }
    static bool IsRepeating(EffectDef def) => def.Truthy("repeat");
    /// <summary>
    /// True once the Godot object behind the entity has been freed, or when the reference is null.
    /// </summary>
    static bool IsGone(Entity entity) => !GodotObject.IsInstanceValid(entity);

    // === Battlefield ==========================================================
    void OnBattlefieldInvite(Packet p)
    {
        // Copies two raw 24-byte blocks, at offsets 2..25 and 26..49, so the answer callback can
        // send them back unchanged.
        byte[] first = p.Data.AsSpan(2, 24).ToArray();
        byte[] second = p.Data.AsSpan(26, 24).ToArray();
        // The displayed name is read from offset 2, the same bytes held in first.
        string name = Enc.ToDisplay(new BinReader(p.Data, 2).FixedString(24));
        ConfirmDialog.Ask(Lang.T("Campo de batalha"), Lang.F("{0} vai comecar. Entrar agora?", name), Lang.T("Entrar"), Lang.T("Desistir"), ok => AnswerBattlefield(ok, first, second), 20d);
    }

    // === Guild ================================================================
    void RequestGuildMenu() => GameClient.Instance.Map?.Send(new PacketWriter(335, 6).U32(3u), false);

    // === Item list window =====================================================
    void SendItemListWindow(int type, List<(int Index, int Amount)> itens)
    {
        // Header is 2 id + 2 length + 4 type + 4 flag = 12 bytes, and each entry adds 2 index + 2
        // amount. The flag is 1 only when the list is non-empty.
        PacketWriter w = new PacketWriter(2020, 12 + itens.Count * 4).U16((ushort)(12 + itens.Count * 4)).U32((uint)type).U32((uint)(itens.Count > 0 ? 1 : 0));
        foreach ((int index, int amount) in itens)
            w.U16((ushort)index).U16((ushort)amount);
        GameClient.Instance.Map?.Send(w, false);
    }

    // === Party ================================================================
    void OnPartyList(Packet p) => Party.ParseList(p.Data);
    void OnPartyMemberHp(Packet p) => Party.ParseHp(p.Data);
    void OnPartyMemberPosition(Packet p) => Party.ParsePosition(p.Data);
    void OnPartyMemberAlive(Packet p) => Party.ParseAlive(p.Data);
    void OnPartyMemberLevel(Packet p) => Party.ParseInfo(p.Data);
    void OnPartyOptions(Packet p) => Party.ParseOptions(p.Data);
    /// <summary>
    /// Sends 1 for sharing and 0 otherwise, as a 4-byte value.
    /// </summary>
    void SetPartyExpShare(bool share) => GameClient.Instance.Map?.Send(new PacketWriter(258, 6).U32((uint)(share ? 1 : 0)), false);
    void OnPartyInvite(Packet p)
    {
        // Party id at offset 2, then a 24-byte name at offset 6. The id is captured in the
        // callback so the answer refers to this invite.
        uint partyId = BitConverter.ToUInt32(p.Data, 2);
        string name = Enc.ToDisplay(new BinReader(p.Data, 6).FixedString(24));
        ConfirmDialog.Ask(Lang.T("Convite de grupo"), Lang.F("Voce foi convidado para o grupo \"{0}\". Deseja entrar?", name), Lang.T("Entrar"), Lang.T("Recusar"), ok => AnswerPartyInvite(ok, partyId), 30d);
    }
    void CreateParty(string name)
    {
        // 28 bytes are 2 id + 24 padded name + two zero bytes.
        PacketWriter w = new PacketWriter(488, 28);
        w.Bytes(NameBytes(name, 24)).U8(0).U8(0);
        GameClient.Instance.Map?.Send(w, false);
    }
    void LeaveParty()
    {
        // Sends the leave request only while the local party state says the player is in a party;
        // otherwise it does nothing.
        if (Party.InParty)
            GameClient.Instance.Map?.Send(new PacketWriter(256, 2), false);
    }
    void ExpelPartyMember(PartyMember member)
    {
        // 30 bytes are 2 id + 4 account id + 24 padded name.
        PacketWriter w = new PacketWriter(259, 30).U32(member.Aid);
        w.Bytes(NameBytes(member.Name, 24));
        GameClient.Instance.Map?.Send(w, false);
    }
    void ChangePartyLeader(PartyMember member) => GameClient.Instance.Map?.Send(new PacketWriter(2010, 6).U32(member.Aid), false);

    // === Trade ================================================================
    void AnswerTrade(bool ok) => Trade.Answer?.Invoke(ok);
    void OnTradeOtherItem(Packet p) => Trade.ParseTheirItem(p.Data);
    void OnTradeLocked(Packet p) => Trade.ParseLock(p.Data);
    void OnTradeUndo(Packet p)
    {
        // Clears the commit flag and both lock flags, putting the trade back into its editable
        // state on this side.
        Trade.Committed = false;
        Trade.TheirLocked = false;
        Trade.MyLocked = false;
    }
    /// <summary>
    /// Accept is encoded as 3 and refusal as 4.
    /// </summary>
    void SendTradeAnswer(bool ok) => GameClient.Instance.Map?.Send(new PacketWriter(230, 3).U8(ok ? 3 : 4), false);
    void AddTradeItem(InvItem item, int qtd)
    {
        // Clamps the amount into 1..item.Amount, so asking for 0 sends 1 and asking for 99 of a
        // stack of 10 sends 10. This expects item.Amount to be at least 1, because Math.Clamp
        // throws when the maximum is below the minimum.
        qtd = Math.Clamp(qtd, 1, item.Amount);
        // Records the pending item locally before the request is sent.
        Trade.MarkPending(item, qtd);
        GameClient.Instance.Map?.Send(new PacketWriter(232, 8).U16(item.Index).U32((uint)qtd), false);
    }
    void LockTrade() => GameClient.Instance.Map?.Send(new PacketWriter(235, 2), false);
    void CancelTrade() => GameClient.Instance.Map?.Send(new PacketWriter(237, 2), false);
    void CommitTrade() => GameClient.Instance.Map?.Send(new PacketWriter(239, 2), false);
    void RequestTradeWith(string name)
    {
        // Scans all known entities and takes the first player whose name matches exactly.
        // Non-player entities with that name are skipped, and if nothing matches no request is
        // made.
        foreach (Entity entity in _entidades.Values)
        {
            if (entity.Kind == EntityKind.Player && entity.Name == name)
            {
                Trade.Request?.Invoke(entity.Id);
                return;
            }
        }
    }

    // === Pet / homunculus =====================================================
    void OnPetMenu(long choice)
    {
        // Menu positions map to actions. Choices 3 and 5 first ask the player, and any value
        // outside 0..6 is ignored.
        switch (choice)
        {
            case 0: CompanionWindow.Abrir(0); return;
            case 1: Pet.Menu?.Invoke(1); return;
            case 2: Pet.Menu?.Invoke(2); return;
            case 3:
                // Returning to the egg only happens when the confirmation callback receives true.
                ConfirmDialog.Ask(Lang.T("Voltar ao ovo"), Lang.F("Guardar {0} de volta no ovo?", Pet.Name), Lang.T("Sim"), Lang.T("Nao"), ReturnPetToEgg, 0d);
                return;
            case 4: Pet.Menu?.Invoke(4); return;
            case 5:
                TextPrompt.Ask(Lang.T("Renomear pet"), Lang.T("Novo nome (so uma vez)"), Pet.Name, RenamePet, 23);
                return;
            // Asks for the opposite of the current auto-feed setting.
            case 6: Pet.PedirAutoFeed?.Invoke(!Pet.AutoFeed); return;
        }
    }
    void ReturnPetToEgg(bool ok)
    {
        // The confirmed action is sent as menu code 3 to Pet.Menu.
        if (ok) Pet.Menu?.Invoke(3);
    }
    void RenamePet(string name) => Pet.Rename?.Invoke(name);
    void OnHomunMenu(long choice)
    {
        // Choices 4 and 5 go through a prompt or a confirmation first, and any value outside 0..5
        // is ignored.
        switch (choice)
        {
            case 0: CompanionWindow.Abrir(1); return;
            case 1: Homun.Menu?.Invoke(1); return;
            case 2: Homun.Follow?.Invoke(true); return;
            case 3: Homun.PedirAutoFeed?.Invoke(!Homun.AutoFeed); return;
            case 4:
                TextPrompt.Ask(Lang.T("Renomear homunculo"), Lang.T("Novo nome (so uma vez)"), Homun.Name, RenameHomun, 23);
                return;
            case 5:
                // Falls back to a generic label when the homunculus has no name yet.
                ConfirmDialog.Ask(Lang.T("Excluir homunculo"), Lang.F("Excluir {0} para sempre? Ele nao volta (nem o nivel, nem as habilidades).", string.IsNullOrEmpty(Homun.Name) ? Lang.T("o homunculo") : Homun.Name), Lang.T("Excluir"), Lang.T("Cancelar"), DeleteHomun, 0d);
                return;
        }
    }
    void RenameHomun(string name) => Homun.Rename?.Invoke(name);
    void DeleteHomun(bool ok)
    {
        // Deletion uses menu code 2, not the menu position 5 that led to it.
        if (ok) Homun.Menu?.Invoke(2);
    }

    // === Quests / achievements ================================================
    void OnQuestList(Packet p) => Quests.ParseAll(p.Data);
    void OnQuestHuntInfo(Packet p) => Quests.ParseHuntInfo(p.Data);
    void OnQuestHuntUpdate(Packet p) => Quests.ParseHuntUpdate(p.Data);
    void OnQuestRemoved(Packet p) => Quests.Remove(BitConverter.ToUInt32(p.Data, 2));
    /// <summary>
    /// Quest id at offset 2 and the active flag at byte 6, where any non-zero byte counts as
    /// active.
    /// </summary>
    void OnQuestActive(Packet p) => Quests.SetActiveLocal(BitConverter.ToUInt32(p.Data, 2), p.Data[6] != 0);
    void OnAchievementList(Packet p) => Achievements.ParseAll(p.Data);
    void ClaimAchievementReward(uint id) => GameClient.Instance.Map?.Send(new PacketWriter(2597, 6).U32(id), false);
    void SetQuestActive(uint questId, bool active) => GameClient.Instance.Map?.Send(new PacketWriter(694, 7).U32(questId).U8(active ? 1 : 0), false);

    // === Skills / hotkeys =====================================================
    void OnSkillList(Packet p) => SkillBook.SetList(p.Data);
    void OnSkillUpdate(Packet p)
    {
        // Reads four 16-bit fields at offsets 2, 4, 6 and 8 and a flag at 10. It passes -1 as the
        // last argument because this layout has no 32-bit field.
        SkillBook.Update(BitConverter.ToUInt16(p.Data, 2), BitConverter.ToUInt16(p.Data, 4), BitConverter.ToUInt16(p.Data, 6), BitConverter.ToUInt16(p.Data, 8), p.Data[10] != 0, -1);
    }
    void OnSkillUpdateInfo(Packet p)
    {
        // The extended layout puts a 32-bit value at offset 4, which moves the four 16-bit fields
        // to 8..14 and the flag to 14.
        SkillBook.Update(BitConverter.ToUInt16(p.Data, 2), BitConverter.ToUInt16(p.Data, 8), BitConverter.ToUInt16(p.Data, 10), BitConverter.ToUInt16(p.Data, 12), p.Data[14] != 0, BitConverter.ToInt32(p.Data, 4));
    }
    void OnSkillAdd(Packet p) => SkillBook.Add(SkillBook.Parse(p.Data, 2));
    void OnSkillRemove(Packet p) => SkillBook.Remove(BitConverter.ToUInt16(p.Data, 2));
    /// <summary>
    /// The server value is divided by 1000 to get seconds, so 2500 becomes a 2.5-second cooldown.
    /// </summary>
    void OnSkillCooldown(Packet p) => SkillBook.StartCooldown(BitConverter.ToUInt16(p.Data, 2), BitConverter.ToUInt32(p.Data, 4) / 1000d);
    void UpgradeSkill(int skillId) => GameClient.Instance.Map?.Send(new PacketWriter(274, 4).U16(skillId), false);
    void RaiseSkill(int skillId) => GameClient.Instance.Map?.Send(new PacketWriter(274, 4).U16(skillId), false);
    void SaveHotkey(int slot, HotkeyEntry entry)
    {
        // 13 bytes are 2 id + a leading zero U16 + 2 slot + 1 skill flag + 4 id + 2 count.
        GameClient.Instance.Map?.Send(new PacketWriter(2849, 13).U16(0).U16(slot).U8(entry.IsSkill ? 1 : 0).U32((uint)entry.Id).U16(entry.Count), false);
    }

    // === Cart =================================================================
    (string, string) CartLabel(int n) => (Lang.F("Carrinho {0}", n), "");
    void ChangeCart(int type)
    {
        // Type 0 is never sent.
        if (type != 0)
            GameClient.Instance.Map?.Send(new PacketWriter(431, 4).U16(type), false);
    }
    void OnCart(Packet p) => Cart.ParseInfo(p.Data);
    void OnCartAdd(Packet p) => Cart.ParseAdd(p.Data);
    void OnCartRemove(Packet p) => Cart.ParseDelete(p.Data);
    /// <summary>
    /// Same 1..item.Amount clamp as trading, with the amount sent as a 32-bit value.
    /// </summary>
    void PutInCart(InvItem item, int qtd) => GameClient.Instance.Map?.Send(new PacketWriter(294, 8).U16(item.Index).U32((uint)Math.Clamp(qtd, 1, item.Amount)), false);
    void TakeFromCart(InvItem item, int qtd) => GameClient.Instance.Map?.Send(new PacketWriter(295, 8).U16(item.Index).U32((uint)Math.Clamp(qtd, 1, item.Amount)), false);

    // === Friends ==============================================================
    void OnFriendsList(Packet p) => Friends.ParseList(p.Data);
    void OnFriendRequest(Packet p)
    {
        // Account id at offset 2, character id at 6 and name at 10. Both ids are kept in the
        // callback so they can be echoed back in the answer.
        uint aid = BitConverter.ToUInt32(p.Data, 2);
        uint cid = BitConverter.ToUInt32(p.Data, 6);
        string name = Enc.ToDisplay(new BinReader(p.Data, 10).FixedString(24));
        ConfirmDialog.Ask(Lang.T("Pedido de amizade"), Lang.F("{0} quer adicionar voce como amigo.", name), Lang.T("Aceitar"), Lang.T("Recusar"), ok => AnswerFriendRequest(ok, aid, cid), 30d);
    }
    /// <summary>
    /// Takes the id from offset 6, skipping the 4 bytes at offset 2.
    /// </summary>
    void OnFriendRemoved(Packet p) => Friends.Removed(BitConverter.ToUInt32(p.Data, 6));
    void RemoveFriend(FriendInfo friend) => GameClient.Instance.Map?.Send(new PacketWriter(515, 10).U32(friend.Aid).U32(friend.Cid), false);

    // === Mail =================================================================
    void OnMailList(Packet p)
    {
        Mail.ParseList(p.Data);
        // Parsing runs before OpenedWindow, so the window opens with the new list already in
        // place.
        Mail.OpenedWindow();
    }
    void OnMailRead(Packet p) => Mail.ParseRead(p.Data);
    /// <summary>
    /// The mail id is a 64-bit value starting at offset 3, after one byte at offset 2.
    /// </summary>
    void OnMailDeleted(Packet p) => Mail.Deleted(BitConverter.ToUInt64(p.Data, 3));
    void OnMailNameCheck(Packet p)
    {
        // Reads a 32-bit value at offset 2 and a name at offset 10; bytes 6..9 are not read.
        Mail.ReceiverChecked(BitConverter.ToUInt32(p.Data, 2), Enc.ToDisplay(new BinReader(p.Data, 10).FixedString(24)));
    }
    void OnMailAttachResult(Packet p)
    {
        // Only a result byte of 1 updates the local attachment state, using the two 16-bit values
        // at offsets 3 and 5.
        if (p.Data[2] == 1)
            Mail.ItemDetached(BitConverter.ToUInt16(p.Data, 3), BitConverter.ToUInt16(p.Data, 5));
    }
    void OnMailWriteResult(Packet p)
    {
        Mail.Sent(p.Data[2]);
        // A status of 0 is followed by the same two-byte packet that CancelMailWrite sends.
        if (p.Data[2] == 0)
            GameClient.Instance.Map?.Send(new PacketWriter(2563, 2), false);
    }
    void OpenMailbox() => GameClient.Instance.Map?.Send(new PacketWriter(2752, 26).Bytes(new byte[24]), false);
    void RefreshMailbox() => GameClient.Instance.Map?.Send(new PacketWriter(2753, 26).Bytes(new byte[24]), false);
    /// <summary>
    /// The 64-bit mail id goes out as low 32 bits then high 32 bits. Reading and deleting write the
    /// tab byte first, while the two take requests below write it last.
    /// </summary>
    void ReadMail(MailEntry e) => GameClient.Instance.Map?.Send(new PacketWriter(2538, 11).U8(e.Tab).U32((uint)e.Id).U32((uint)(e.Id >> 32)), false);
    void TakeMailZeny(MailEntry e) => GameClient.Instance.Map?.Send(new PacketWriter(2545, 11).U32((uint)e.Id).U32((uint)(e.Id >> 32)).U8(e.Tab), false);
    void TakeMailItems(MailEntry e) => GameClient.Instance.Map?.Send(new PacketWriter(2547, 11).U32((uint)e.Id).U32((uint)(e.Id >> 32)).U8(e.Tab), false);
    void DeleteMail(MailEntry e) => GameClient.Instance.Map?.Send(new PacketWriter(2549, 11).U8(e.Tab).U32((uint)e.Id).U32((uint)(e.Id >> 32)), false);
    void OpenMailWrite(string receiver)
    {
        Mail.ClearWrite();
        // The local draft is cleared before the request goes out. A null receiver is sent as an
        // empty padded name.
        GameClient.Instance.Map?.Send(new PacketWriter(2568, 26).Bytes(NameBytes(receiver ?? "", 24)), false);
    }
    void CheckMailReceiver(string receiver) => GameClient.Instance.Map?.Send(new PacketWriter(2967, 27).Bytes(NameBytes(receiver, 24)).U8(0), false);
    /// <summary>
    /// Unlike trade, cart and storage, this amount is written as 16 bits.
    /// </summary>
    void AttachMailItem(InvItem item, int qtd) => GameClient.Instance.Map?.Send(new PacketWriter(2564, 6).U16(item.Index).U16(Math.Clamp(qtd, 1, item.Amount)), false);
    void DetachMailItem(int index, int qtd) => GameClient.Instance.Map?.Send(new PacketWriter(2566, 6).U16(index).U16(qtd), false);
    void CancelMailWrite()
    {
        // The server is told about the cancel before the local draft is cleared.
        GameClient.Instance.Map?.Send(new PacketWriter(2563, 2), false);
        Mail.ClearWrite();
    }
    void SendMail(string receiver, uint receiverCid, string title, string body, long zeny)
    {
        // Title and body are encoded before the length is computed, because their byte counts, not
        // their character counts, fix the packet size.
        byte[] t = Enc.FromDisplay(title), b = Enc.FromDisplay(body);
        // 68 fixed bytes are 2 id + 2 length + 24 receiver + 24 sender + 8 zeny + 2 title length +
        // 2 body length + 4 receiver id. Each text adds its bytes plus one terminator, so a 5-byte
        // title and a 20-byte body give 95.
        int len = 68 + t.Length + 1 + b.Length + 1;
        PacketWriter w = new PacketWriter(2670, len).U16(len);
        w.Bytes(NameBytes(receiver, 24)).Bytes(NameBytes(Enc.ToDisplay(Session.Current.Name), 24));
        // Zeny is split into low and high 32-bit halves. The two length fields include the
        // terminating zero written after each text.
        w.U32((uint)zeny).U32((uint)(zeny >> 32)).U16(t.Length + 1).U16(b.Length + 1).U32(receiverCid);
        w.Bytes(t).U8(0).Bytes(b).U8(0);
        GameClient.Instance.Map?.Send(w, true);
    }

    // === Agency ===============================================================
    void RequestAgencyJoin(uint first, uint second) => GameClient.Instance.Map?.Send(new PacketWriter(2790, 10).U32(first).U32(second), false);
    void OnAgencyRequest(Packet p)
    {
        uint first = BitConverter.ToUInt32(p.Data, 2);
        uint second = BitConverter.ToUInt32(p.Data, 6);
        // After the 24-byte name at offset 10, two signed 16-bit values follow at offsets 34 and
        // 36. The ids read at 2 and 6 are kept for the answer.
        AgenciaPedido.Mostrar(Enc.ToDisplay(new BinReader(p.Data, 10).FixedString(24)), BitConverter.ToInt16(p.Data, 34), BitConverter.ToInt16(p.Data, 36), ok => AnswerAgencyRequest(ok, first, second));
    }

    // === Storage ==============================================================
    void OnStorageList(Packet p) => Storage.ParseInfo(p.Data);
    void OnStorageAdd(Packet p) => Storage.ParseAdd(p.Data);
    void OnStorageRemove(Packet p) => Storage.ParseDelete(p.Data);
    void OnStorageClosed(Packet p) => Storage.ServerClosed();
    /// <summary>
    /// Each storage and cart transfer below clamps the amount to 1..item.Amount and sends it as 32
    /// bits.
    /// </summary>
    void PutInStorage(InvItem item, int qtd) => GameClient.Instance.Map?.Send(new PacketWriter(868, 8).U16(item.Index).U32((uint)Math.Clamp(qtd, 1, item.Amount)), false);
    void TakeFromStorage(InvItem item, int qtd) => GameClient.Instance.Map?.Send(new PacketWriter(869, 8).U16(item.Index).U32((uint)Math.Clamp(qtd, 1, item.Amount)), false);
    void StorageToCart(InvItem item, int qtd) => GameClient.Instance.Map?.Send(new PacketWriter(296, 8).U16(item.Index).U32((uint)Math.Clamp(qtd, 1, item.Amount)), false);
    void CartToStorage(InvItem item, int qtd) => GameClient.Instance.Map?.Send(new PacketWriter(297, 8).U16(item.Index).U32((uint)Math.Clamp(qtd, 1, item.Amount)), false);
    void CloseStorage() => GameClient.Instance.Map?.Send(new PacketWriter(403, 2), false);

    // === Vending ==============================================================
    (string, string) CurrencyLabel(int id)
    {
        string name = VendCurrency.Name(id);
        // Ids 41005 and 41006 get fixed descriptions; every other id is described as paid with an
        // item.
        string word = id == 41005 ? Lang.T("O zeny normal do jogo") : id == 41006 ? Lang.T("Pontos de cash da conta") : Lang.T("Pago com este item");
        return (name, word);
    }
    (string, string) CurrencyItemLabel(int itemId) => (ItemDb.DisplayName(itemId, true), Lang.F("No inventario: {0}", Inventory.FindByItemId(itemId)?.Amount ?? 0));
    void CancelVendingOpen()
    {
        // 85 bytes are 2 id + 2 length + 80 zeroed title + a final zero flag.
        PacketWriter w = new PacketWriter(434, 85).U16(85);
        w.Bytes(new byte[80]).U8(0);
        GameClient.Instance.Map?.Send(w, true);
    }
    void BuyFromVendor(uint aid, uint key, List<(int Index, int Amount)> items)
    {
        // 12-byte header is 2 id + 2 length + 4 aid + 4 key, plus 4 bytes per entry.
        PacketWriter w = new PacketWriter(2049, 12 + items.Count * 4).U16(12 + items.Count * 4).U32(aid).U32(key);
        // Each entry writes the amount before the index, the reverse of SendItemListWindow.
        foreach ((int index, int amount) in items) w.U16(amount).U16(index);
        GameClient.Instance.Map?.Send(w, true);
    }

    // === Map / sprites ========================================================
    static bool GatWalkable(Gat gat, int x, int y) => gat.IsWalkable(x, y);
    /// <summary>
    /// A cell counts as marked only when its stored value is 2 or more.
    /// </summary>
    bool IsCellMarked(Vector2I cell) => _cellMarks[cell] >= 2;
    static void SetSpriteSize(EntitySprite sprite, float size)
    {
        // Skips sprites that have already been freed.
        if (GodotObject.IsInstanceValid(sprite))
            sprite.TamanhoGeral = size;
    }
    void RunDeferred(int n) => OnDeferredAction(n);
    /// <summary>
    /// Always shows the fixed text "+1,500" above the player.
    /// </summary>
    void ShowHealPreview(float delay) => FloatingText.Number(Entity.NameLayer, _camera.Camera, _jogador, "+1,500", FloatingText.Style.Heal, delay);

    // === HUD shortcuts ========================================================
    void ShowGameMenu() => _hud.OpenGameMenu();

    // === Debug dumps ==========================================================
    void DumpUsedFiles(string path)
    {
        // Copies the used-file keys and sorts them ignoring case, so the dump order is stable.
        List<string> files = new List<string>(Vfs.Usados.Keys);
        files.Sort(StringComparer.OrdinalIgnoreCase);
        using (Godot.FileAccess f = Godot.FileAccess.Open(path, Godot.FileAccess.ModeFlags.Write))
        {
            // If the file cannot be opened nothing is written, but the count is still logged and
            // the application still quits.
            if (f != null)
                foreach (string file in files)
                    f.StoreLine(file);
            Log.Info($"[usados] {files.Count} arquivos anotados -> {path}");
            GetTree().Quit(0);
        }
    }
    void DumpMissingTranslations(string path)
    {
        List<string> missing = new List<string>();
        // Copies the list while holding its lock, so the writing loop works on a snapshot.
        lock (Lang.Faltaram)
            missing.AddRange(Lang.Faltaram);
        using (Godot.FileAccess f = Godot.FileAccess.Open(path, Godot.FileAccess.ModeFlags.Write))
        {
            if (f != null)
                foreach (string text in missing)
                    f.StoreLine(text);
            Log.Info($"[traducao] {missing.Count} textos sem traducao -> {path}");
            GetTree().Quit(0);
        }
    }
    static void RunLogged(Action action, string label)
    {
        try
        {
            // Any exception is caught and only its message is logged with the label, so the caller
            // keeps running.
            action();
        }
        catch (Exception e)
        {
            Log.Warn("[traducao] " + label + ": " + e.Message);
        }
    }

    /// <summary>
    /// Captures screenshots from a frame post-draw callback. It keeps its own frame counter and
    /// removes itself from RenderingServer.FramePostDraw after frame 40.
    /// </summary>
    sealed class FrameCapture
    {
        public int Count;
        public string Dir;
        public WorldScene Scene;

        public void OnFramePostDraw()
        {
            Count++;
            // Only even frames are saved, as q002.png through q040.png, which makes 20 images in
            // Dir.
            if (Count % 2 == 0)
                Scene.GetViewport().GetTexture().GetImage().SavePng(System.IO.Path.Combine(Dir, $"q{Count:000}.png"));
            if (Count >= 40)
                RenderingServer.FramePostDraw -= OnFramePostDraw;
        }
    }

    /// <summary>
    /// Polled through Tick while a trade is open. It schedules three one-shot timers on the scene,
    /// and each is scheduled only once per instance because the flags are never reset.
    /// </summary>
    sealed class TradeWatch
    {
        public bool Started;
        public bool Confirmed;
        public WorldScene Scene;

        public void Tick()
        {
            if (!Trade.IsOpen) return;
            // On the first tick with a trade open, two timers are scheduled, at 1.0 and 2.5
            // seconds.
            if (!Started)
            {
                Started = true;
                Scene.GetTree().CreateTimer(1.0).Timeout += Scene.TradeScriptFirst;
                Scene.GetTree().CreateTimer(2.5).Timeout += Scene.TradeScriptSecond;
            }
            // Once both sides have locked, the final step is scheduled 2.0 seconds later, and
            // Confirmed stops it from being scheduled again.
            if (Trade.MyLocked && Trade.TheirLocked && !Confirmed)
            {
                Confirmed = true;
                Scene.GetTree().CreateTimer(2.0).Timeout += Scene.TradeScriptFinal;
            }
        }
    }
}
