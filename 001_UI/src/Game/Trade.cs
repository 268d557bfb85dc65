using System;
using System.Collections.Generic;
using EvneVik.Core;

namespace EvneVik.Game
{
    /// <summary>
    /// Troca direta entre jogadores.
    /// </summary>
    public static class Trade
    {
        /// <summary>
        /// The setter is private, so only Begin and End change it.
        /// </summary>
        public static bool IsOpen { get; private set; }
        public static string PartnerName = "";
        public static int PartnerLevel;
        public static long MyZeny, TheirZeny;
        public static bool MyLocked, TheirLocked, Committed;

        /// <summary>Itens que coloquei na troca.</summary>
        public static readonly List<Offer> Mine = new List<Offer>();
        /// <summary>Itens que a outra pessoa colocou.</summary>
        public static readonly List<Offer> Theirs = new List<Offer>();

        /// <summary>index do inventario -> quantidade enviada, esperando o ACK do servidor.</summary>
        private static readonly Dictionary<int, int> _pending = new Dictionary<int, int>();

        public sealed class Offer
        {
            public int ItemId;
            public int Amount;
            public InvItem? Item;
        }

        public static event Action? Changed;
        public static event Action? Opened;
        public static event Action? Closed;

        /// <summary>
        /// These outgoing actions are never invoked in this class. It only holds them for whoever
        /// assigns and calls them.
        /// </summary>
        public static Action<uint>? Request;
        public static Action<bool>? Answer;
        public static Action<InvItem, int>? AddItem;
        public static Action<long>? AddZeny;
        public static Action? Lock;
        public static Action? Cancel;
        public static Action? Commit;

        private static void Notify() => SafeEvents.Invoke(Changed);

        // ---------- abertura / fechamento ----------

        public static void Begin(string partner, int level)
        {
            // Clearing _pending too means a late acknowledgement from an earlier trade finds no
            // entry and changes nothing.
            Mine.Clear(); Theirs.Clear(); _pending.Clear();
            MyZeny = TheirZeny = 0;
            MyLocked = TheirLocked = Committed = false;
            // An empty partner name keeps the previous name.
            if (!string.IsNullOrEmpty(partner)) PartnerName = partner;
            PartnerLevel = level;
            IsOpen = true;
            Notify();
            SafeEvents.Invoke(Opened);
        }

        public static void End()
        {
            // A second End does nothing, so Closed fires only once.
            if (!IsOpen) return;
            IsOpen = false;
            _pending.Clear();
            Notify();
            SafeEvents.Invoke(Closed);
        }

        // ---------- itens meus ----------

        /// <summary>Marca que acabei de pedir pra mover um item pra troca.</summary>
        public static void MarkPending(InvItem it, int amount) => _pending[it.Index] = amount;

        /// <summary>Resposta do servidor ao item que coloquei. 0 = aceito.</summary>
        public static int ParseAddAck(byte[] d)
        {
            // The index is a ushort at offset 2 and the reason is the byte at offset 4, so d needs
            // at least 5 bytes.
            ushort index = BitConverter.ToUInt16(d, 2);
            int reason = d[4];
            // Remove consumes the pending entry. A duplicate or unexpected acknowledgement just
            // returns its reason, and a rejected one drops the entry without moving anything.
            if (!_pending.Remove(index, out int amount)) return reason;

            if (reason == 0 && Inventory.Items.TryGetValue(index, out var it))
            {
                // Adding the same inventory slot twice adds to one offer. For example, 3 then 2
                // gives a single offer of 5.
                var existente = Mine.Find(o => o.Item != null && o.Item.Index == index);
                if (existente != null) existente.Amount += amount;
                else Mine.Add(new Offer { ItemId = it.ItemId, Amount = amount, Item = it });

                // Tira do inventario.
                Inventory.Remove(index, amount);
                Notify();
            }
            return reason;
        }

        // ---------- itens dele ----------

        /// <summary>Item (ou zeny) que o outro colocou.</summary>
        public static void ParseTheirItem(byte[] d)
        {
            // The offsets are id 2, type 6, amount 7, identified 11, damaged 12, cards 13 to 28,
            // location 54 and refine 60, so a full item packet needs at least 61 bytes.
            int itemId = (int)BitConverter.ToUInt32(d, 2);
            int amount = BitConverter.ToInt32(d, 7);
            // Item id 0 carries zeny in the amount field and replaces the earlier value rather
            // than adding to it.
            if (itemId == 0)
            {
                TheirZeny = amount;
            }
            else
            {
                var it = new InvItem
                {
                    ItemId = itemId,
                    Type = d[6],
                    Amount = amount,
                    Identified = d[11] != 0,
                    Damaged = d[12] != 0,
                    Location = (int)BitConverter.ToUInt32(d, 54),
                    Refine = d[60],
                };
                for (int c = 0; c < 4; c++) it.Cards[c] = (int)BitConverter.ToUInt32(d, 13 + c * 4);
                // Each packet appends a new offer. Unlike Mine, nothing is merged here.
                Theirs.Add(new Offer { ItemId = itemId, Amount = amount, Item = it });
            }
            Notify();
        }

        // ---------- zeny ----------

        /// <summary>
        /// Zeny que coloquei na troca, confirmado pelo servidor.
        /// </summary>
        public static void SetMyZeny(long z) { MyZeny = z; Notify(); }

        public static void ParseLock(byte[] d)
        {
            // A zero at offset 2 marks my side as locked; any other value marks the other player's
            // side.
            if (d[2] == 0) MyLocked = true; else TheirLocked = true;
            Notify();
        }
    }
}
