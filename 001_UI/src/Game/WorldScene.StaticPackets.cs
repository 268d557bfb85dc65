/*
 * Builds the map-server requests and handles the map-server packets for the world scene, all as
 * static members. Incoming handlers read fixed byte offsets from packet.Data and hand the values
 * to shared static state (Guild, Inventory, Cart, Storage, the quick-switch set, the grade and
 * mercenary windows) or open a ConfirmDialog whose answer goes to a reply method. Outgoing helpers
 * build a PacketWriter from an id and a total byte size and send it through
 * GameClient.Instance.Map, which is skipped when that connection is null. Item lists come as a
 * start packet, list packets and an end packet, and a type byte routes each one to the inventory,
 * the cart or the storage. Variable-length requests write their own total length after the id and
 * pass true to Send.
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
    private static void OnStatusChange(Packet packet)
    {
        // The whole payload, header included, goes to CharStats.ParseNeed, which works out the
        // offsets itself.
        CharStats.ParseNeed(packet.Data);
    }

    /// <summary>
    /// The stat index is offset by 13 before sending, so stat 0 goes out as 13. The declared size
    /// of 5 covers the two leading bytes, the U16 and the U8 amount of 1.
    /// </summary>
    private static void RaiseStatus(int stat)
    {
        GameClient.Instance.Map?.Send(new PacketWriter(187, 5).U16(13 + stat).U8(1));
    }

    /// <summary>
    /// Same shape as RaiseStatus, with the index offset by 219 and a U16 amount of 1. Stat 2 goes
    /// out as 221, and the size is 2 + 2 + 2 = 6.
    /// </summary>
    private static void RaiseTraitStatus(int stat)
    {
        GameClient.Instance.Map?.Send(new PacketWriter(2852, 6).U16(219 + stat).U16(1));
    }

    private static void OnStatusExtra(Packet packet)
    {
        // The byte at offset 4 picks the mode. Mode 2 only switches back to the map's music. Any
        // other mode plays the track named after offset 5.
        int mode = packet.Data[4];
        if (mode == 2)
        {
            MusicPlayer.VoltarAoMapa();
            return;
        }

        // The name is decoded as Latin-1 and its NUL padding is trimmed. Math.Max keeps the byte
        // count from going negative on short payloads. The second argument is true for every mode
        // except 1.
        MusicPlayer.Play(Enc.Latin1.GetString(packet.Data, 5, Math.Max(0, packet.Data.Length - 5)).TrimEnd('\0'), mode != 1);
    }

    private static void OnRestartAck(Packet packet)
    {
        GameClient.Instance.ReturnToCharSelect();
    }

    private static void OnServerTime(Packet packet)
    {
        // The server time is an unsigned 32-bit value at offset 2, just after the two leading
        // bytes.
        RelogioServidor.Recebeu(BitConverter.ToUInt32(packet.Data, 2));
    }

    private static void HandleFolego(Packet packet)
    {
        Folego.Receber(packet.Data);
    }

    /// <summary>
    /// This plain send and SendToMapFlushed differ only in the true passed to Send. The list
    /// builders below pass that flag themselves.
    /// </summary>
    private static void SendToMap(PacketWriter writer)
    {
        GameClient.Instance.Map?.Send(writer);
    }

    private static void SendToMapFlushed(PacketWriter writer)
    {
        GameClient.Instance.Map?.Send(writer, true);
    }

    /// <summary>
    /// Other methods here treat Session.Current as possibly null and fall back to character id 0.
    /// </summary>
    private static CharInfo CurrentCharacter()
    {
        return Session.Current;
    }

    private static void RequestCartOff()
    {
        GameClient.Instance.Map?.Send(new PacketWriter(298, 2));
    }

    private static void SendShowEquipConfig(bool show)
    {
        // Size 10 is the two leading bytes plus two U32s: a zero, then 1 or 0 for the flag.
        GameClient.Instance.Map?.Send(new PacketWriter(728, 10).U32(0).U32(show ? 1u : 0u));
    }

    private static void HandleGuildId(Packet packet)
    {
        // InGuild is read before parsing so that the follow-up requests fire only when the
        // character goes from no guild to a guild. A repeated id packet while already in a guild
        // triggers nothing.
        bool wasInGuild = Guild.InGuild;
        Guild.ParseGdid(packet.Data);
        if (!wasInGuild && Guild.InGuild)
        {
            Guild.RequestInfo?.Invoke();
            // This is the same request that RequestGuildEmblem builds, sent here for the
            // character's own new guild id.
            GameClient.Instance.Map?.Send(new PacketWriter(337, 6).U32(Guild.Id));
        }
    }

    private static void HandleGuildInfo(Packet packet)
    {
        Guild.ParseInfo(packet.Data);
    }

    private static void HandleGuildMembers(Packet packet)
    {
        Guild.ParseMembers(packet.Data);
    }

    private static void HandleGuildPositions(Packet packet)
    {
        Guild.ParsePositions(packet.Data);
    }

    private static void HandleGuildPositionInfo(Packet packet)
    {
        Guild.ParsePositionInfo(packet.Data);
    }

    private static void ChangeGuildPosition(int position, string name)
    {
        // The mode and ranking stored for the position by HandleGuildPositionInfo are sent back
        // unchanged. An unknown position sends zeros for both.
        int mode;
        int ranking;
        if (Guild.PositionInfo.TryGetValue(position, out var info))
        {
            mode = info.Item1;
            ranking = info.Item2;
        }
        else
        {
            mode = 0;
            ranking = 0;
        }

        // Position 0 always goes out with mode 273, whatever is stored for it.
        if (position == 0)
        {
            mode = 273;
        }

        // The position is written twice. The total is 2 + 2 + four I32s + a 24-byte name = 44,
        // which is also written as the length field.
        GameClient.Instance.Map?.Send(new PacketWriter(353, 44).U16(44).I32(position).I32(mode).I32(position).I32(ranking).Fixed(name, 24, true), true);
    }

    private static void SetMemberPosition(GuildMember member, int position)
    {
        // The length 16 is the two leading bytes, the U16 length, and then the member's account
        // id, character id and new position.
        GameClient.Instance.Map?.Send(new PacketWriter(341, 16).U16(16).U32(member.Aid).U32(member.Cid).I32(position), true);
    }

    /// <summary>
    /// Registered for packets that need no client action. The payload is dropped.
    /// </summary>
    private static void IgnorePacket(Packet packet)
    {
    }

    private static void HandleGuildCastles(Packet packet)
    {
        Guild.ParseCastelos(packet.Data);
    }

    private static void HandleGuildCastleInfo(Packet packet)
    {
        Guild.ParseInfoCastelo(packet.Data);
    }

    private static void RequestCastleTeleport(int castle)
    {
        // The castle number is narrowed to one byte, so values above 255 wrap.
        GameClient.Instance.Map?.Send(new PacketWriter(2860, 3).U8((byte)castle));
    }

    private static void RequestCastleInfo(int castle)
    {
        GameClient.Instance.Map?.Send(new PacketWriter(2856, 3).U8((byte)castle));
    }

    private static void HandleGuildPositionChanged(Packet packet)
    {
        // After the parser runs, a full guild info refresh is requested through the RequestInfo
        // callback when one is set.
        Guild.ParsePositionChanged(packet.Data);
        Guild.RequestInfo?.Invoke();
    }

    private static void HandleGuildRefresh(Packet packet)
    {
        Guild.RequestInfo?.Invoke();
    }

    private static void HandleGuildEmblemChanged(Packet packet)
    {
        // The guild id at offset 2 is checked before anything is requested. An id of 0 never asks
        // for an emblem.
        uint guildId = BitConverter.ToUInt32(packet.Data, 2);
        // A new emblem is fetched for the character's own guild, or for a guild with no cached
        // entry in Guild.Emblems. A cached emblem of another guild is left as it is.
        if (guildId != 0 && (guildId == Guild.Id || !Guild.Emblems.ContainsKey(guildId)))
        {
            GameClient.Instance.Map?.Send(new PacketWriter(337, 6).U32(guildId));
        }
    }

    private static void HandleGuildEmblem(Packet packet)
    {
        Guild.ParseEmblem(packet.Data);
    }

    private static void HandleGuildInvite(Packet packet)
    {
        // The guild id is at offset 2 and the 24-byte name at offset 6. Both are captured so the
        // dialog callback can answer after the packet is gone.
        uint guildId = BitConverter.ToUInt32(packet.Data, 2);
        string guildName = Enc.ToDisplay(new BinReader(packet.Data, 6).FixedString(24));
        // Accept and refuse both go through AnswerGuildInvite with the captured id.
        ConfirmDialog.Ask(Lang.T("Convite de guilda"), Lang.F("Voce foi convidado para a guilda \"{0}\". Deseja entrar?", guildName),
            Lang.T("Entrar"), Lang.T("Recusar"), accept => AnswerGuildInvite(guildId, accept), 30);
    }

    private static void RequestGuildPages()
    {
        // Nothing is requested while out of a guild, because the three pages belong to the current
        // guild.
        if (!Guild.InGuild)
        {
            return;
        }

        // The three requests differ only in the page value 0, 1 and 2, and they are sent in that
        // order.
        GameClient.Instance.Map?.Send(new PacketWriter(335, 6).U32(0));
        GameClient.Instance.Map?.Send(new PacketWriter(335, 6).U32(1));
        GameClient.Instance.Map?.Send(new PacketWriter(335, 6).U32(2));
    }

    private static void CreateGuild(string name)
    {
        NetClient map = GameClient.Instance.Map;
        if (map == null)
        {
            return;
        }

        PacketWriter writer = new PacketWriter(357, 30);
        // With no character selected, id 0 is sent. The id goes through int and back to uint, so
        // its bit pattern is kept.
        int charId = Session.Current == null ? 0 : (int)Session.Current.CharId;
        // Total 30: two leading bytes, the 4-byte character id and the name padded to 24 bytes by
        // NameBytes.
        map.Send(writer.U32((uint)charId).Bytes(NameBytes(name, 24)));
    }

    private static void InviteToGuildByName(string name)
    {
        // Size 26 is the two leading bytes plus the 24-byte padded name. Unlike InviteToGuild, no
        // account or character ids are sent.
        GameClient.Instance.Map?.Send(new PacketWriter(2326, 26).Bytes(NameBytes(name, 24)));
    }

    private static void InviteToGuild(uint accountId)
    {
        NetClient map = GameClient.Instance.Map;
        if (map == null)
        {
            return;
        }

        // The target's account id comes first, then this session's account id, then this session's
        // character id, which is 0 when none is selected. Total 14.
        PacketWriter writer = new PacketWriter(360, 14).U32(accountId).U32(Session.AccountId);
        int charId = Session.Current == null ? 0 : (int)Session.Current.CharId;
        map.Send(writer.U32((uint)charId));
    }

    /// <summary>Propõe aliança à guilda do personagem (0x0170: a conta dele, a minha e o meu personagem).</summary>
    private static void RequestGuildAlliance(uint accountId)
    {
        // When no character is selected, the null-conditional and ?? 0 write a zero character id,
        // as in InviteToGuild.
        GameClient.Instance.Map?.Send(new PacketWriter(368, 14).U32(accountId).U32(Session.AccountId).U32(Session.Current?.CharId ?? 0));
    }

    /// <summary>Declara inimiga a guilda do personagem (0x0180: a conta dele).</summary>
    private static void RequestGuildOpposition(uint accountId)
    {
        GameClient.Instance.Map?.Send(new PacketWriter(384, 6).U32(accountId));
    }

    private static void LeaveGuild(string reason)
    {
        NetClient map = GameClient.Instance.Map;
        if (map == null)
        {
            return;
        }

        // Total 54: two leading bytes, guild id, account id, character id and a 40-byte reason.
        PacketWriter writer = new PacketWriter(345, 54).U32(Guild.Id).U32(Session.AccountId);
        int charId = Session.Current == null ? 0 : (int)Session.Current.CharId;
        // A null reason is sent as an empty, zero-padded 40-byte field.
        map.Send(writer.U32((uint)charId).Bytes(NameBytes(reason ?? "", 40)));
    }

    private static void ExpelGuildMember(GuildMember member, string reason)
    {
        // The same 54-byte layout as LeaveGuild, with the expelled member's account and character
        // ids in place of this session's.
        GameClient.Instance.Map?.Send(new PacketWriter(347, 54).U32(Guild.Id).U32(member.Aid).U32(member.Cid).Bytes(NameBytes(reason ?? "", 40)));
    }

    private static void SetGuildNotice(string subject, string body)
    {
        // Total 186: two leading bytes, the 4-byte guild id, a 60-byte subject and a 120-byte
        // body, each padded by NameBytes.
        GameClient.Instance.Map?.Send(new PacketWriter(366, 186).U32(Guild.Id).Bytes(NameBytes(subject, 60)).Bytes(NameBytes(body, 120)));
    }

    private static void RequestGuildEmblem(uint guildId)
    {
        GameClient.Instance.Map?.Send(new PacketWriter(337, 6).U32(guildId));
    }

    private static void HandleItemListStart(Packet packet)
    {
        // The byte at offset 4 picks the container: 0 empties the inventory, 1 opens a cart list
        // and 2 opens a storage list. Other values are ignored.
        if (packet.Data[4] == 0)
        {
            Inventory.Clear();
            return;
        }

        if (packet.Data[4] == 1)
        {
            Cart.BeginList();
            return;
        }

        if (packet.Data[4] == 2)
        {
            Storage.BeginList();
        }
    }

    private static void HandleNormalItemList(Packet packet)
    {
        // The inventory parses in place. The cart and the storage reuse the inventory decoders and
        // then append the decoded entries, so all three share one item layout.
        if (packet.Data[4] == 0)
        {
            Inventory.ParseNormalList(packet.Data);
            return;
        }

        if (packet.Data[4] == 1)
        {
            Cart.AddList(Inventory.ReadNormalList(packet.Data));
            return;
        }

        if (packet.Data[4] == 2)
        {
            Storage.AddList(Inventory.ReadNormalList(packet.Data));
        }
    }

    /// <summary>
    /// Mirrors HandleNormalItemList for equipment entries, with the same container byte at offset
    /// 4.
    /// </summary>
    private static void HandleEquipItemList(Packet packet)
    {
        if (packet.Data[4] == 0)
        {
            Inventory.ParseEquipList(packet.Data);
            return;
        }

        if (packet.Data[4] == 1)
        {
            Cart.AddList(Inventory.ReadEquipList(packet.Data));
            return;
        }

        if (packet.Data[4] == 2)
        {
            Storage.AddList(Inventory.ReadEquipList(packet.Data));
        }
    }

    private static void HandleItemListEnd(Packet packet)
    {
        // The end marker keeps its type at offset 2, unlike the start and list packets. A payload
        // of two bytes or less counts as type 0.
        int type = packet.Data.Length <= 2 ? 0 : packet.Data[2];
        if (type == 1)
        {
            Cart.EndList();
            return;
        }

        if (type == 2)
        {
            Storage.EndList();
            return;
        }

        // Type 0 and any unknown type end an inventory list. The inventory was filled as it was
        // parsed, so only listeners need to be told.
        Inventory.Notify();
    }

    private static void HandleFavoriteChanged(Packet packet)
    {
        // The item index is at offset 2. A zero byte at offset 4 means the item is a favorite,
        // which matches the inverted flag SetItemFavorite sends.
        Inventory.SetFavorito(BitConverter.ToInt16(packet.Data, 2), packet.Data[4] == 0);
    }

    private static void SetItemFavorite(InvItem item, bool favorite)
    {
        // Only items still in the inventory by index are sent. A null or removed item sends
        // nothing.
        if (item == null || !Inventory.Items.ContainsKey(item.Index))
        {
            return;
        }

        // The flag is inverted: favorite true goes out as 0 and false as 1.
        GameClient.Instance.Map?.Send(new PacketWriter(2311, 5).U16(item.Index).U8((byte)(favorite ? 0 : 1)));
    }

    private static void SendClientOptions()
    {
        GameClient.Instance.Map?.Send(new PacketWriter(3061, 6).U32(1023u));
    }

    private static void HandleItemRemoved(Packet packet)
    {
        // The index and count sit at offsets 4 and 6 here, two bytes later than in
        // HandleItemUsedUp.
        Inventory.Remove(BitConverter.ToUInt16(packet.Data, 4), BitConverter.ToInt16(packet.Data, 6));
    }

    private static void HandleItemUsedUp(Packet packet)
    {
        // The used-up packet keeps the index at offset 2 and the remaining value at offset 4.
        Inventory.Remove(BitConverter.ToUInt16(packet.Data, 2), BitConverter.ToUInt16(packet.Data, 4));
    }

    private static void UseItem(InvItem item)
    {
        // Total 8: two leading bytes, the U16 inventory index and this session's account id.
        GameClient.Instance.Map?.Send(new PacketWriter(1081, 8).U16(item.Index).U32(Session.AccountId));
    }

    private static void EquipItem(InvItem item)
    {
        // The item's Location is sent as a U32 next to its index.
        GameClient.Instance.Map?.Send(new PacketWriter(2456, 8).U16(item.Index).U32((uint)item.Location));
    }

    private static void UnequipItem(InvItem item)
    {
        // The stored entry at the same index is used only if it still holds the same item id,
        // since the caller's object may be out of date.
        InvItem target = Inventory.Items.TryGetValue(item.Index, out InvItem current) && current.ItemId == item.ItemId ? current : null;
        if (target == null)
        {
            // If not, the first equipped entry with the same item id in dictionary order is taken.
            foreach (InvItem candidate in Inventory.Items.Values)
            {
                if (candidate.ItemId == item.ItemId && candidate.IsEquipped)
                {
                    target = candidate;
                    break;
                }
            }
        }

        // With no match at all, the caller's own index is sent.
        if (target == null)
        {
            target = item;
        }

        GameClient.Instance.Map?.Send(new PacketWriter(171, 4).U16(target.Index));
    }

    private static void DropItem(InvItem item, int amount)
    {
        // The amount is clamped to the stack: 0 drops 1, and 50 from a stack of 10 drops 10.
        GameClient.Instance.Map?.Send(new PacketWriter(867, 6).U16(item.Index).U16(Math.Clamp(amount, 1, item.Amount)));
    }

    private static void SendBuyList(bool newFormat, List<(int, int, int)> items)
    {
        if (newFormat)
        {
            // New format: 12 bytes per entry after a 4-byte head, so 2 items give a size and
            // length field of 28.
            PacketWriter writer = new PacketWriter(2903, 4 + items.Count * 12).U16(4 + items.Count * 12);
            foreach ((int first, int second, int third) in items)
            {
                writer.U32((uint)first).U32((uint)second).U32((uint)third);
            }

            GameClient.Instance.Map?.Send(writer, true);
            return;
        }

        // Old format: 14 bytes per entry, so 2 items give 32.
        PacketWriter oldWriter = new PacketWriter(2831, 4 + items.Count * 14).U16(4 + items.Count * 14);
        foreach ((int first, int second, int third) in items)
        {
            // The old layout writes the third tuple value before the second, with a zero U16
            // between them.
            oldWriter.U32((uint)first).U32((uint)third).U16(0).U32((uint)second);
        }

        GameClient.Instance.Map?.Send(oldWriter, true);
    }

    private static void CloseBuyWindow(bool newFormat)
    {
        GameClient.Instance.Map?.Send(new PacketWriter((ushort)(newFormat ? 2904 : 2834), 64));
    }

    private static void Send2516Request()
    {
        GameClient.Instance.Map?.Send(new PacketWriter(2516, 2));
    }

    private static void SelectDealType(uint npcId, int type)
    {
        // The deal type is written as a single byte after the NPC id.
        GameClient.Instance.Map?.Send(new PacketWriter(197, 7).U32(npcId).U8(type));
    }

    private static void SendNpcBuyList(List<(int, int)> items)
    {
        // Each entry is 6 bytes, amount first and then the item id. Three items give 4 + 18 = 22.
        PacketWriter writer = new PacketWriter(200, 4 + items.Count * 6).U16(4 + items.Count * 6);
        foreach ((int itemId, int amount) in items)
        {
            writer.U16(amount).U32((uint)itemId);
        }

        GameClient.Instance.Map?.Send(writer, true);
    }

    private static void SendNpcSellList(List<(int, int)> items)
    {
        // Each entry is 4 bytes, inventory index then amount. Three items give 16.
        PacketWriter writer = new PacketWriter(201, 4 + items.Count * 4).U16(4 + items.Count * 4);
        foreach ((int index, int amount) in items)
        {
            writer.U16(index).U16(amount);
        }

        GameClient.Instance.Map?.Send(writer, true);
    }

    /// <summary>
    /// Orders by Item1 and then by Item2. (3,1) against (3,2) gives -1, and (4,0) against (3,9)
    /// gives 1.
    /// </summary>
    private static int CompareByFirstThenSecond((int, int) a, (int, int) b)
    {
        if (a.Item1 == b.Item1)
        {
            return a.Item2.CompareTo(b.Item2);
        }

        return a.Item1.CompareTo(b.Item1);
    }

    private static void HandleAdoptionRequest(Packet packet)
    {
        // The parent account id is at offset 2, the character id at 6 and the 24-byte name at 10.
        // All three are captured for AnswerAdoption.
        uint parentAccountId = BitConverter.ToUInt32(packet.Data, 2);
        uint parentCharId = BitConverter.ToUInt32(packet.Data, 6);
        string parentName = Enc.ToDisplay(new BinReader(packet.Data, 10).FixedString(24));
        ConfirmDialog.Ask(Lang.T("Adocao"), Lang.F("{0} quer adotar voce. Voce vira um personagem bebe. Aceitar?", parentName),
            Lang.T("Aceitar"), Lang.T("Recusar"), accept => AnswerAdoption(parentAccountId, parentCharId, accept), 30);
    }

    private static void HandleCardSlotChanged(Packet packet)
    {
        int itemIndex = BitConverter.ToInt16(packet.Data, 2);
        int slot = BitConverter.ToInt16(packet.Data, 4);
        // The update is applied only when the item exists and the slot at offset 4 is within its
        // Cards array. Otherwise the packet is dropped without a notify.
        if (Inventory.Items.TryGetValue(itemIndex, out InvItem item) && slot >= 0 && slot < item.Cards.Length)
        {
            // The new card value is the Int32 at offset 6.
            item.Cards[slot] = BitConverter.ToInt32(packet.Data, 6);
            Inventory.Notify();
        }
    }

    private static void HandleSentir(Packet packet)
    {
        SentirWindow.Mostrar(packet.Data);
    }

    private static void AddToQuickSwitch(InvItem item)
    {
        // Same layout as EquipItem, with index and Location, under a different packet id.
        GameClient.Instance.Map?.Send(new PacketWriter(2711, 8).U16(item.Index).U32((uint)item.Location));
    }

    private static void RemoveFromQuickSwitch(InvItem item)
    {
        GameClient.Instance.Map?.Send(new PacketWriter(2713, 4).U16(item.Index));
    }

    private static void DoQuickSwitch()
    {
        GameClient.Instance.Map?.Send(new PacketWriter(2716, 2));
    }

    private static void HandleQuickSwitchList(Packet packet)
    {
        // The set is rebuilt from scratch on each list, so entries missing from the packet are
        // dropped.
        TrocaRapidaWindow.Conjunto.Clear();
        // Entries are 6 bytes from offset 4: a U16 key and an Int32 value. A trailing fragment
        // shorter than 6 bytes is skipped.
        for (int i = 4; i + 6 <= packet.Data.Length; i += 6)
        {
            TrocaRapidaWindow.Conjunto[BitConverter.ToUInt16(packet.Data, i)] = BitConverter.ToInt32(packet.Data, i + 2);
        }
        TrocaRapidaWindow.Atualizar();
    }

    private static void HandleQuickSwitchRemoved(Packet packet)
    {
        // The entry is removed only when the U16 at offset 8 is zero. The window is refreshed
        // either way.
        if (BitConverter.ToUInt16(packet.Data, 8) == 0) { TrocaRapidaWindow.Conjunto.Remove(BitConverter.ToUInt16(packet.Data, 2)); }
        TrocaRapidaWindow.Atualizar();
    }

    private static (string, string) CartSlotLabel(int slot)
    {
        // Slot numbers are shifted down by 9 for display, so slot 10 shows as "Carrinho 1". The
        // second element is always empty.
        return (Lang.F("Carrinho {0}", slot - 9), "");
    }

    private static void HandleFeelSaveRequest(Packet packet)
    {
        // The byte at offset 2 picks the body: 0 and 1 have their own names, and any other value
        // falls to "Estrelas".
        int which = packet.Data[2];
        string body;
        switch (which)
        {
            case 0:
                body = "Sol";
                break;
            case 1:
                body = "Lua";
                break;
            default:
                body = "Estrelas";
                break;
        }

        // The current map name is used with ".gat" stripped, so "abc.gat" shows as "abc". A null
        // name becomes an empty string.
        string mapName = MapNames.Display((Session.MapName ?? "").Replace(".gat", ""));
        ConfirmDialog.Ask(Lang.T("Sensacao"), Lang.F("Gravar {0} como o mapa do {1}? Depois de gravado nao da para trocar.", mapName, Lang.T(body)),
            Lang.T("Gravar"), Lang.T("Cancelar"), accept => SaveFeelMap(which, accept), 30);
    }

    private static void HandleFieldInfo(Packet packet)
    {
        Guild.ParseInfoDoCampo(packet.Data);
    }

    private static void RequestStoreSearchNextPage()
    {
        GameClient.Instance.Map?.Send(new PacketWriter(2104, 2));
    }

    private static void ClickStoreSearchResult(BuscaLojasWindow.Resultado result)
    {
        // Total 14: the result's account, shop and item, each as a U32.
        GameClient.Instance.Map?.Send(new PacketWriter(2108, 14).U32(result.Conta).U32(result.Loja).U32((uint)result.Item));
    }

    private static void CloseStoreSearch()
    {
        GameClient.Instance.Map?.Send(new PacketWriter(2107, 2));
    }

    private static void SendNameRequest(string name)
    {
        // The name is fixed to 16 bytes after the two leading bytes, for a size of 18.
        GameClient.Instance.Map?.Send(new PacketWriter(2652, 18).Fixed(name, 16, false));
    }

    private static void HandleWearChanged(Packet packet)
    {
        // Every other item with the 0x8000 bit set gets its whole WearState reset to 0, not just
        // that bit.
        int index = BitConverter.ToInt16(packet.Data, 2);
        foreach (InvItem it in Inventory.Items.Values)
        {
            if (0 != (it.WearState & 0x8000) && it.Index != index) { it.WearState = 0; }
        }
        // A positive index at offset 2 gets the bit set through SetWear. Zero or negative only
        // clears, then notifies.
        if (0 < index) { Inventory.SetWear(index, 0x8000); } else { Inventory.Notify(); }
    }

    private static void HandleQuestList(Packet packet)
    {
        Quests.ParseAllV4(packet.Data);
    }

    private static void HandleQuestHuntUpdate(Packet packet)
    {
        Quests.ParseHuntUpdateV4(packet.Data);
    }

    private static void HandleQuestHuntInfo(Packet packet)
    {
        Quests.ParseHuntInfoPorMonstro(packet.Data);
    }

    private static void Send2844Request()
    {
        GameClient.Instance.Map?.Send(new PacketWriter(2844, 2));
    }

    private static void BuyCashItems(List<(int, int)> items)
    {
        // A 10-byte head: the two leading bytes, the length, a zero U32 and the entry count, then
        // 6 bytes per entry. Two items give 22.
        PacketWriter writer = new PacketWriter(648, 10 + items.Count * 6).U16(10 + items.Count * 6).U32(0).U16(items.Count);
        foreach ((int itemId, int amount) in items)
        {
            writer.U16(amount).U32((uint)itemId);
        }

        GameClient.Instance.Map?.Send(writer, true);
    }

    private static void BuyMarketItems(List<(int, int)> items)
    {
        // Each market entry is 8 bytes: item id then amount, both as U32.
        PacketWriter writer = new PacketWriter(2518, 4 + items.Count * 8).U16(4 + items.Count * 8);
        foreach ((int itemId, int amount) in items)
        {
            writer.U32((uint)itemId).U32((uint)amount);
        }

        GameClient.Instance.Map?.Send(writer, true);
    }

    private static void CloseMarket()
    {
        GameClient.Instance.Map?.Send(new PacketWriter(2520, 2));
    }

    private static void HandleAllianceRequest(Packet packet)
    {
        // The inviter id at offset 2 and the 24-byte guild name at offset 6 mirror the
        // guild-invite layout. The answer goes to ResponderPedido.
        uint inviterId = BitConverter.ToUInt32(packet.Data, 2);
        string guildName = Enc.ToDisplay(new BinReader(packet.Data, 6).FixedString(24));
        ConfirmDialog.Ask(Lang.T("Alianca"), Lang.F("A guilda \"{0}\" propoe uma alianca. Aceitar?", guildName),
            Lang.T("Aceitar"), Lang.T("Recusar"), accept => ResponderPedido(inviterId, accept), 30);
    }

    private static void CloseBank()
    {
        // The bank requests all lead with this session's account id. Deposit and withdraw add the
        // amount as a U32.
        GameClient.Instance.Map?.Send(new PacketWriter(2488, 6).U32(Session.AccountId));
    }

    private static void BankDeposit(int amount)
    {
        GameClient.Instance.Map?.Send(new PacketWriter(2471, 10).U32(Session.AccountId).U32((uint)amount));
    }

    private static void BankWithdraw(int amount)
    {
        GameClient.Instance.Map?.Send(new PacketWriter(2473, 10).U32(Session.AccountId).U32((uint)amount));
    }

    private static void Send2799Request()
    {
        GameClient.Instance.Map?.Send(new PacketWriter(2799, 2));
    }

    private static void HandleLaphineSuccess(Packet packet)
    {
        // The success and failure handlers read the same offset 2, signed for success and unsigned
        // for failure.
        LaphineWindow.Resultado(true, BitConverter.ToInt16(packet.Data, 2));
    }

    private static void HandleLaphineFailure(Packet packet)
    {
        LaphineWindow.Resultado(false, BitConverter.ToUInt16(packet.Data, 2));
    }

    private static void HandleItemDetails(Packet packet)
    {
        // The item index is at offset 2. Details for an index no longer in the inventory are
        // dropped.
        if (!Inventory.Items.TryGetValue(BitConverter.ToInt16(packet.Data, 2), out InvItem item))
        {
            return;
        }

        item.Damaged = packet.Data[4] != 0;
        // Four card values, 4 bytes each, fill offsets 5 to 20. Options are read from offset 21,
        // and refine and grade are single bytes at 46 and 47.
        for (int i = 0; i < 4; i++)
        {
            item.Cards[i] = (int)BitConverter.ToUInt32(packet.Data, 5 + (i * 4));
        }

        item.LerOpcoes(packet.Data, 21);
        item.Refine = packet.Data[46];
        item.Grade = packet.Data[47];
        Inventory.Notify();
        // Listeners are notified first, then the info view opens for the updated item when a
        // handler is set.
        InventoryWindow.ShowInfo?.Invoke(item.ItemId, item);
    }

    private static void CloseItemWindow(bool first)
    {
        GameClient.Instance.Map?.Send(new PacketWriter(first ? (ushort)2672 : (ushort)2741, 2));
    }

    private static void Send2742Request(int itemId, int index)
    {
        GameClient.Instance.Map?.Send(new PacketWriter(2742, 8).U32((uint)itemId).U16(index));
    }

    private static void SendItemMaterials(int targetItemId, List<(int, int)> items)
    {
        // The head is 8 bytes: the two leading bytes, the length and the target item id. Each
        // material adds 4, so two materials give 16.
        PacketWriter writer = new PacketWriter(2639, 8 + (items.Count * 4)).U16(8 + (items.Count * 4)).U32((uint)targetItemId);
        foreach ((int index, int amount) in items)
        {
            writer.U16(index).U16(amount);
        }

        GameClient.Instance.Map?.Send(writer);
    }

    private static void HandleRefineResult(Packet packet)
    {
        LaphineWindow.ResultadoDaReforma(packet.Data[4]);
    }

    private static void Send2960Request()
    {
        GameClient.Instance.Map?.Send(new PacketWriter(2960, 2));
    }

    private static void Send2961Request(int itemId, int index)
    {
        GameClient.Instance.Map?.Send(new PacketWriter(2961, 8).U32((uint)itemId).U16(index));
    }

    private static void Send2836Request()
    {
        GameClient.Instance.Map?.Send(new PacketWriter(2836, 2));
    }

    private static void Send2838Or2841Request(bool first)
    {
        GameClient.Instance.Map?.Send(new PacketWriter(first ? (ushort)2838 : (ushort)2841, 2));
    }

    private static void RequestGradeMaterials(int index)
    {
        GameClient.Instance.Map?.Send(new PacketWriter(2905, 4).U16(index));
    }

    private static void RequestGradeUpgrade(int index, int material, int protection)
    {
        // Total 14: index, material, a 1 or 0 byte that is 1 only when protection is positive, the
        // protection value and a trailing zero byte.
        GameClient.Instance.Map?.Send(new PacketWriter(2907, 14).U16(index).I32(material).U8(protection > 0 ? 1 : 0).I32(protection).U8(0));
    }

    private static void CloseGradeWindow()
    {
        GameClient.Instance.Map?.Send(new PacketWriter(2908, 2));
    }

    private static void HandleGradeMaterials(Packet packet)
    {
        List<GradeWindow.Material> materials = new List<GradeWindow.Material>();
        // The material entries start at offset 34 and are 17 bytes each. A partial trailing entry
        // is not read.
        for (int i = 34; i + 17 <= packet.Data.Length; i += 17)
        {
            materials.Add(new GradeWindow.Material
            {
                Id = BitConverter.ToInt32(packet.Data, i),
                Quantos = BitConverter.ToInt32(packet.Data, i + 4),
                Zeny = BitConverter.ToInt32(packet.Data, i + 8),
                PodeBaixar = BitConverter.ToInt32(packet.Data, i + 12) != 0,
                PodeQuebrar = packet.Data[i + 16] != 0,
            });
        }

        // The fields before the entries are a 16-bit value at offset 4 and five Int32s at offsets
        // 6 to 22.
        GradeWindow.Materiais(BitConverter.ToInt16(packet.Data, 4), BitConverter.ToInt32(packet.Data, 6), BitConverter.ToInt32(packet.Data, 10), BitConverter.ToInt32(packet.Data, 14), BitConverter.ToInt32(packet.Data, 18), BitConverter.ToInt32(packet.Data, 22), materials);
    }

    private static void HandleGradeResult(Packet packet)
    {
        GradeWindow.Resultado(BitConverter.ToInt16(packet.Data, 2), BitConverter.ToInt16(packet.Data, 4), BitConverter.ToInt32(packet.Data, 6));
    }

    private static NetClient MapClient()
    {
        return GameClient.Instance.Map;
    }

    private static void HandleEnchantResult(Packet packet)
    {
        // The result counts as success only when the Int32 at offset 2 equals 3857. The second
        // value is the U32 at offset 6.
        EnchantWindow.Resultado(BitConverter.ToInt32(packet.Data, 2) == 3857, (int)BitConverter.ToUInt32(packet.Data, 6));
    }

    private static void Send2632Request()
    {
        GameClient.Instance.Map?.Send(new PacketWriter(2632, 2));
    }

    private static bool IsNotPositive(int value)
    {
        return value <= 0;
    }

    private static void CancelAutoSpell()
    {
        GameClient.Instance.Map?.Send(new PacketWriter(462, 6).U32(0));
    }

    private static bool IsNotPositiveValue(int value)
    {
        return value <= 0;
    }

    private static void IdentifyItem(int index)
    {
        GameClient.Instance.Map?.Send(new PacketWriter(376, 4).U16(index));
    }

    private static void RefineWeapon(int index)
    {
        GameClient.Instance.Map?.Send(new PacketWriter(546, 6).U32((uint)index));
    }

    private static void MakeItem(int itemId)
    {
        // The item id is followed by three zero U32s, for 2 + 16 = 18 bytes.
        GameClient.Instance.Map?.Send(new PacketWriter(398, 18).U32((uint)itemId).U32(0).U32(0).U32(0));
    }

    private static void HandleMercenaryStat(Packet packet)
    {
        // The value is always the Int32 at offset 4. The U16 at offset 2 picks which field
        // receives it.
        int value = BitConverter.ToInt32(packet.Data, 4);
        switch (BitConverter.ToInt16(packet.Data, 2))
        {
            case 5:
                Mercenario.Hp = value;
                break;
            case 6:
                Mercenario.MaxHp = value;
                break;
            case 7:
                Mercenario.Sp = value;
                break;
            case 8:
                Mercenario.MaxSp = value;
                break;
            case 41:
                Mercenario.Atk = value;
                break;
            case 43:
                Mercenario.Matk = value;
                break;
            case 45:
                Mercenario.Def = value;
                break;
            case 47:
                Mercenario.Mdef = value;
                break;
            case 49:
                Mercenario.Hit = value;
                break;
            case 52:
                Mercenario.Critico = value;
                break;
            case 53:
                Mercenario.Aspd = value;
                break;
            case 165:
                Mercenario.Flee = value;
                break;
            case 189:
                Mercenario.Abates = value;
                break;
            case 190:
                Mercenario.Fe = value;
                break;
        }

        // Listeners are told even when the type matched no case and nothing changed.
        Mercenario.Avisar();
    }

    private static void ConfirmDismissMercenary()
    {
        ConfirmDialog.Ask(Lang.T("Dispensar mercenario"), Lang.F("Dispensar {0}? O contrato acaba agora.", Mercenario.Nome),
            Lang.T("Dispensar"), Lang.T("Cancelar"), accept =>
            {
                // Only on accept is the dismiss request sent and the local mercenary state
                // cleared. This dialog passes 0 as its last argument where the invite dialogs pass
                // 30.
                if (accept)
                {
                    GameClient.Instance.Map?.Send(new PacketWriter(671, 3).U8(2));
                    Mercenario.Limpar();
                }
            }, 0);
    }
}
