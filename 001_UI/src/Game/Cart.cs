/*
 * Tracks the cart's items by slot index, with item count and weight taken from server packets, and
 * raises Changed after the updates. A full listing runs BeginList (which clears), then AddList for
 * each batch, then EndList (which notifies). Single adds and deletes adjust entries in place.
 * Clear and Off reset items and totals, and NoBoneco toggles HasCart only on a real change. PutIn,
 * TakeOut and ParaArmazem are hooks that nothing here invokes.
 */
using MoonSharp.Interpreter;
using EvneVik.Core;
using System;
using System.Collections.Generic;

namespace EvneVik.Game
{
    /// <summary>
    /// Carrinho do personagem: itens, contagem e peso.
    /// </summary>
    public static class Cart
    {
        public static bool HasCart { get; private set; }
        public static int Count, Weight;
        /// <summary>
        /// Defaults until ParseInfo overwrites them; Clear does not reset them.
        /// </summary>
        public static int MaxCount = 100, MaxWeight = 8000;

        public static readonly Dictionary<int, InvItem> Items = new();
        public static event Action Changed;
        public static Action<InvItem, int> PutIn, TakeOut, ParaArmazem;
        private static void Notify() => SafeEvents.Invoke(Changed);

        public static void Clear()
        {
            Items.Clear(); HasCart = false; Count = Weight = 0;
            Notify();
        }

        /// <summary>Lista inteira: limpa antes, senao item que saiu ficava fantasma.</summary>
        public static void BeginList() { Items.Clear(); HasCart = true; }

        /// <summary>Mostra/tira o carrinho; chamada repetida com o mesmo estado nao faz nada.</summary>
        public static void NoBoneco(bool tem)
        {
            // Returns early, so a repeated call with the same state neither notifies nor clears.
            if (tem == HasCart) return;
            if (tem) { HasCart = true; Notify(); }
            else Clear();
        }

        public static void AddList(IEnumerable<InvItem> items)
        {
            HasCart = true;
            // Items with the same index replace earlier ones.
            foreach (var it in items) Items[it.Index] = it;
            Notify();
        }

        public static void EndList() { Notify(); }

        public static void ParseInfo(byte[] d)
        {
            HasCart = true;
            // Count and max count are int16 at 2 and 4; weight and max weight are int32 at 6 and
            // 10.
            Count = BitConverter.ToInt16(d, 2); MaxCount = BitConverter.ToInt16(d, 4);
            Weight = BitConverter.ToInt32(d, 6); MaxWeight = BitConverter.ToInt32(d, 10);
            Notify();
        }

        public static void ParseAdd(byte[] d)
        {
            HasCart = true;
            int idx = BitConverter.ToInt16(d, 2), amt = BitConverter.ToInt32(d, 4);
            int id = (int)BitConverter.ToUInt32(d, 8);
            // Merges only when the slot holds the same item id, e.g. slot 3 with 2 of item 501
            // plus 5 more of 501 becomes 7. A different id replaces the slot.
            if (Items.TryGetValue(idx, out var exist) && exist.ItemId == id) exist.Amount += amt;
            else
            {
                var it = new InvItem { Index = idx, ItemId = id, Type = d[12], Identified = d[13] != 0,
                    Damaged = d[14] != 0, Amount = amt, Refine = d[56] };
                if (it.Type == 10) it.Location = 0x8000;
                // Four card ids, read as uint32 at offsets 15, 19, 23 and 27.
                for (int i = 0; i < 4; i++) it.Cards[i] = (int)BitConverter.ToUInt32(d, 15 + i * 4);
                Items[idx] = it;
            }
            Notify();
        }

        public static void ParseDelete(byte[] d)
        {
            int idx = BitConverter.ToUInt16(d, 2), amt = BitConverter.ToInt32(d, 4);
            // An unknown slot is ignored without notifying.
            if (!Items.TryGetValue(idx, out var it)) return;
            it.Amount -= amt;
            // Removes the slot when the amount reaches zero or below, e.g. 7 minus 7 leaves
            // nothing.
            if (it.Amount <= 0) Items.Remove(idx);
            Notify();
        }

        public static void Off() => Clear();
    }
}
