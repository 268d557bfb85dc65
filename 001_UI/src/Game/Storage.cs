/*
 * Mirrors the open storage window: items keyed by their Index, plus stored count, capacity and
 * open state. A full listing runs BeginList, then AddList one or more times, then EndList.
 * ParseAdd and ParseDelete patch single slots. ParseInfo marks storage open, while ServerClosed
 * and Clear mark it closed. Every change except BeginList raises Changed.
 */
using System;
using System.Collections.Generic;
using EvneVik.Core;

namespace EvneVik.Game;

/// <summary>Open storage window.</summary>
public static class Storage
{
    public static event Action Changed;
    public static event Action Opened;
    public static event Action ClosedByServer;
    public static readonly Dictionary<int, InvItem> Items = new();
    /// <summary>
    /// ParseInfo overwrites this with the value the server reports.
    /// </summary>
    public static int MaxCount = 600;   // storage capacity; 600 until the server reports it
    public static bool IsOpen { get; private set; }
    public static int Count;

    public static Action<InvItem, int> PutIn, TakeOut;
    public static Action Close;
    /// <summary>Move an item from storage to the cart.</summary>
    public static Action<InvItem, int> ParaCarrinho;

    private static void OnChanged() => SafeEvents.Invoke(Changed);

    public static void Clear() { Items.Clear(); IsOpen = false; Count = 0; OnChanged(); }

    /// <summary>
    /// Clears without raising Changed; listeners are notified by AddList and EndList once items
    /// arrive.
    /// </summary>
    public static void BeginList() => Items.Clear();
    public static void AddList(IEnumerable<InvItem> items)
    {
        foreach (var it in items) Items[it.Index] = it;
        OnChanged();
    }
    public static void EndList() => OnChanged();

    public static void ParseInfo(byte[] d)
    {
        // Offset 2 holds the stored count and offset 4 the capacity, both u16.
        Count = BitConverter.ToUInt16(d, 2);
        MaxCount = BitConverter.ToUInt16(d, 4);
        // Opened fires only on a closed-to-open transition; repeated info packets just refresh the
        // counts.
        bool was = IsOpen;
        IsOpen = true;
        OnChanged();
        if (!was) SafeEvents.Invoke(Opened);
    }

    public static void ParseAdd(byte[] d)
    {
        int index = BitConverter.ToInt16(d, 2);
        int amount = BitConverter.ToInt32(d, 4);
        int itemId = (int)BitConverter.ToUInt32(d, 8);
        // Amounts stack only when the same index already holds the same item id; otherwise the
        // slot is replaced with a fresh item.
        if (Items.TryGetValue(index, out var ex) && ex.ItemId == itemId)
        {
            ex.Amount += amount;
        }
        else
        {
            var it = new InvItem
            {
                Index = index, ItemId = itemId,
                Type = d[12], Identified = d[13] != 0, Damaged = d[14] != 0,
                Amount = amount, Refine = d[56],
            };
            if (it.Type == 10) it.Location = 32768;
            for (int s = 0; s < 4; s++) it.Cards[s] = (int)BitConverter.ToUInt32(d, 15 + s * 4);
            Items[index] = it;
        }
        OnChanged();
    }

    public static void ParseDelete(byte[] d)
    {
        int index = BitConverter.ToUInt16(d, 2);
        int amount = (int)BitConverter.ToUInt32(d, 4);
        // An unknown index is ignored without raising Changed.
        if (!Items.TryGetValue(index, out var it)) return;
        it.Amount -= amount;
        // Removing more than is held, such as 3 from 2, drops the slot entirely.
        if (it.Amount <= 0) Items.Remove(index);
        OnChanged();
    }

    public static void ServerClosed()
    {
        // Items stay in the dictionary; only Clear empties them.
        IsOpen = false;
        OnChanged();
        SafeEvents.Invoke(ClosedByServer);
    }
}
