/*
 * Keeps the client's mailbox state: inbox headers from list packets, bodies and attachments from
 * read replies, and the compose window's attachments and receiver. The parse and handler methods
 * change this static state and then raise events through SafeEvents. The Action fields are hooks
 * assigned elsewhere, which the UI calls to send requests. ParseList rebuilds Inbox but carries
 * over bodies already loaded for the same id. ParseRead, ClearedZeny and ClearedItems only touch
 * entries already in Inbox, so a list has to arrive before them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using EvneVik.Core;
using EvneVik.Data;

namespace EvneVik.Game;

/// <summary>
/// ItemId and Amount are copied from Item when created; in the compose list Amount is later reduced
/// by ItemDetached without touching Item.Amount.
/// </summary>
public sealed class MailItem { public InvItem Item; public int ItemId, Amount; }

public sealed class MailEntry
{
    public ulong Id;
    public int Tab;
    public bool Read;
    /// <summary>
    /// Bit 2 of Flags drives HasZeny and bit 4 drives HasItems; the ClearedZeny and ClearedItems
    /// handlers clear these bits.
    /// </summary>
    public int Flags;              // 2 zeny, 4 attached items
    public bool HasZeny => (Flags & 2) != 0;
    public bool HasItems => (Flags & 4) != 0;
    public string Sender = "", Title = "", Body = "";
    public int ExpireSec;
    public long Zeny;
    /// <summary>
    /// Becomes true only in ParseRead, or in ParseList when an earlier entry with the same Id was
    /// already loaded.
    /// </summary>
    public bool Loaded;            // header only until ZC_READ_MAIL_RES
    public readonly List<MailItem> Items = new();
}

public static class Mail
{
    public static readonly List<MailEntry> Inbox = new();
    public static bool HasUnread;

    /// <summary>The open compose window: attached items + the receiver being resolved.</summary>
    public static readonly List<MailItem> Attached = new();
    public static uint ReceiverCid;
    public static string ReceiverName = "";

    /// <summary>Fires when the inbox changes.</summary>
    public static event Action Changed;
    /// <summary>Signals that the mail window opened.</summary>
    public static event Action Opened;
    public static event Action<MailEntry> Read;
    public static event Action WriteChanged;
    public static event Action<bool, string> WriteReady;
    public static event Action<int> SendResult;

    public static Action Open, Refresh;
    public static Action<MailEntry> RequestRead, TakeZeny, TakeItems, Delete;
    public static Action<string> BeginWrite, CheckName;
    public static Action<InvItem, int> AttachItem;
    public static Action<int, int> DetachItem;
    public static Action<string, uint, string, string, long> Send;
    public static Action CancelWrite;

    private static void OnChanged() => SafeEvents.Invoke(Changed);

    private static string Nome(byte[] d, int a, int n) => Enc.ToDisplay(new BinReader(d, a).FixedString(n));

    public static void ParseList(byte[] d)   // HC_ACK_LIST: 5-byte header, then 41-byte headers
    {
        // Snapshot of the previous entries by Id; ids must be unique, because ToDictionary throws
        // on a duplicate key.
        var loaded = Inbox.ToDictionary(e => e.Id);
        Inbox.Clear();
        // Headers have variable size: 41 fixed bytes plus a title of titleLen bytes. With a
        // 10-byte title, the next header starts at o + 51. If the title would run past the buffer,
        // Title is "" but o still advances.
        for (int o = 5; o + 41 <= d.Length;)
        {
            int titleLen = BitConverter.ToUInt16(d, o + 39);
            var e = new MailEntry
            {
                Tab = d[o],
                Id = BitConverter.ToUInt64(d, o + 1),
                Read = d[o + 9] != 0,
                Flags = d[o + 10],
                Sender = MsgStrings.Resolver(Nome(d, o + 11, 24)),
                ExpireSec = BitConverter.ToInt32(d, o + 35),
                Title = titleLen > 0 && o + 41 + titleLen <= d.Length ? MsgStrings.Resolver(Nome(d, o + 41, titleLen)) : "",
            };
            // Re-listing must not forget a body/items the server already sent for this id.
            if (loaded.TryGetValue(e.Id, out var keep) && keep.Loaded)
            {
                e.Loaded = true; e.Body = keep.Body;
                // Zeny and items are restored only while the refreshed header still has the
                // matching flag bit, so an emptied attachment is not brought back.
                e.Zeny = e.HasZeny ? keep.Zeny : 0;
                if (e.HasItems) e.Items.AddRange(keep.Items);
            }
            Inbox.Add(e);
            o += 41 + titleLen;
        }
        OnChanged();
    }

    public static void OpenedWindow() => SafeEvents.Invoke(Opened);

    public static void ParseRead(byte[] d)   // ZC_READ_MAIL_RES
    {
        // Layout: mail id at 5, body length at 13, zeny at 15, item count at 23, body text from
        // 24, then 60-byte item records.
        ulong id = BitConverter.ToUInt64(d, 5);
        var e = Inbox.FirstOrDefault(m => m.Id == id);
        // A reply for a mail not in Inbox is dropped without raising any event.
        if (e == null) return;
        int len = BitConverter.ToUInt16(d, 13);
        e.Zeny = BitConverter.ToInt64(d, 15);
        int count = d[23];
        e.Body = len > 0 ? MsgStrings.Resolver(Nome(d, 24, len)) : "";
        e.Items.Clear();
        int p = 24 + len;
        // Stops at count records or when fewer than 60 bytes remain. With a 20-byte body, the
        // first item starts at 44 and the second at 104.
        for (int i = 0; i < count && p + 60 <= d.Length; i++, p += 60)
        {
            var it = new InvItem
            {
                Amount = BitConverter.ToUInt16(d, p),
                ItemId = (int)BitConverter.ToUInt32(d, p + 2),
                Identified = d[p + 6] != 0, Damaged = d[p + 7] != 0,
                Location = (int)BitConverter.ToUInt32(d, p + 24),
                Type = d[p + 28],
                Refine = d[p + 58],
            };
            // The four card ids sit as consecutive u32 values at p+8, p+12, p+16 and p+20.
            for (int s = 0; s < 4; s++) it.Cards[s] = (int)BitConverter.ToUInt32(d, p + 8 + s * 4);
            e.Items.Add(new MailItem { Item = it, ItemId = it.ItemId, Amount = it.Amount });
        }
        e.Read = true;
        e.Loaded = true;
        OnChanged();
        // Read fires after Changed, so inbox listeners see the updated entry before the reader
        // view gets it.
        SafeEvents.Invoke(() => Read?.Invoke(e));
    }

    public static void Deleted(ulong id)
    {
        Inbox.RemoveAll(e => e.Id == id);
        OnChanged();
    }

    public static void ClearedZeny(ulong id)
    {
        var e = Inbox.FirstOrDefault(m => m.Id == id);
        if (e == null) return;
        // Clearing bit 2 also keeps a later ParseList from restoring the old Zeny value.
        e.Zeny = 0; e.Flags &= ~2;
        OnChanged();
        SafeEvents.Invoke(() => Read?.Invoke(e));
    }

    public static void ClearedItems(ulong id)
    {
        var e = Inbox.FirstOrDefault(m => m.Id == id);
        if (e == null) return;
        e.Items.Clear(); e.Flags &= ~4;
        OnChanged();
        SafeEvents.Invoke(() => Read?.Invoke(e));
    }

    public static void ReceiverChecked(uint cid, string name)
    {
        // A cid of 0 means the name did not resolve; WriteReady then reports false along with the
        // name.
        ReceiverCid = cid; ReceiverName = name;
        SafeEvents.Invoke(() => WriteReady?.Invoke(cid != 0, name));
    }

    public static void ItemAttached(InvItem it)
    {
        // Attachments are matched by inventory Index. Attaching the same index again replaces its
        // Amount instead of adding to it.
        var ex = Attached.FirstOrDefault(m => m.Item.Index == it.Index);
        if (ex != null) ex.Amount = it.Amount;
        else Attached.Add(new MailItem { Item = it, ItemId = it.ItemId, Amount = it.Amount });
        SafeEvents.Invoke(WriteChanged);
    }

    public static void ItemDetached(int index, int count)
    {
        var m = Attached.FirstOrDefault(x => x.Item.Index == index);
        if (m == null) return;
        // Partial detaches reduce Amount. For example, 5 attached minus 3 leaves 2, and the entry
        // is removed once Amount reaches 0 or less.
        m.Amount -= count; if (m.Amount <= 0) Attached.Remove(m);
        SafeEvents.Invoke(WriteChanged);
    }

    public static void ClearWrite()
    {
        // Resets the whole compose state at once and raises WriteChanged a single time.
        Attached.Clear(); ReceiverCid = 0; ReceiverName = "";
        SafeEvents.Invoke(WriteChanged);
    }

    public static void Sent(int result) => SafeEvents.Invoke(() => SendResult?.Invoke(result));
}
