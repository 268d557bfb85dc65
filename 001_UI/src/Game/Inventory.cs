/*
 * Keeps the character's inventory, keyed by each item's server Index, and publishes changes
 * through Changed. ReadNormalList and ReadEquipList decode fixed-size records (34 and 68 bytes,
 * starting at offset 5) into new InvItem objects without touching state. ParseNormalList and
 * ParseEquipList merge those results into Items. Pickup, Remove, SetAmount, SetFavorito and
 * SetWear each update one entry and notify, while the button actions are delegates assigned by
 * callers.
 */
using System;
using System.Collections.Generic;
using EvneVik.Core;

namespace EvneVik.Game;

/// <summary>
/// One inventory stack. Index is its key in Inventory.Items.
/// </summary>
public sealed class InvItem
{
    public int Index;
    public int ItemId;
    public int Type;
    public int Amount;
    public int Location;
    public int WearState;
    public int[] Cards = new int[4];
    public bool Identified = true;
    public bool Damaged;
    public bool Favorito;
    public int Refine;
    public int Grade;
    // as 5 opcoes geradas (veio, tipo).
    public (int Veio, int Tipo)[] Opcoes = new (int, int)[5];

    public bool TemOpcoes
    {
        // True as soon as any of the five entries has a Veio above zero.
        get { foreach (var o in Opcoes) if (o.Veio > 0) return true; return false; }
    }

    public void LerOpcoes(byte[] d, int onde)
    {
        // Stops at the first entry that would read past the array. Entries not read keep their
        // earlier values.
        for (int i = 0; i < 5 && onde + i * 5 + 4 <= d.Length; i++)
            Opcoes[i] = (BitConverter.ToInt16(d, onde + i * 5), BitConverter.ToInt16(d, onde + i * 5 + 2));
    }
    public long Expira;

    // Item convertido em visual: carta 0 = 0xFE e o id do visual nas cartas 2 e 3.
    public const uint IdDoVisual = 999998;
    /// <summary>
    /// The id is the low 16 bits of Cards[2] plus the low 16 bits of Cards[3] shifted up. For
    /// example, Cards[2] = 0x423E and Cards[3] = 0xF give 0xF423E = 999998.
    /// </summary>
    public bool EhVisualConvertido =>
        Cards.Length >= 4 && Cards[0] == 0xFE && (Cards[2] & 0xFFFF | (Cards[3] & 0xFFFF) << 16) == IdDoVisual;

    public bool IsEquipable => Location != 0;
    public bool IsPetArmor => Type == 8;           // 8 é que veste o pet
    public bool IsPetEgg => Type == 4 && Location == 0;
    public bool IsEquipped => WearState != 0;

    /// <summary>
    /// Types 0, 2, 11 and 18 go to the Items tab, which is also exactly the set IsUsable accepts.
    /// Types 4, 5, 8 and 12 go to Equip, and every other type goes to Etc.
    /// </summary>
    public ItemTab Tab => Type switch
    {
        0 or 2 or 11 or 18 => ItemTab.Items,
        4 or 5 or 8 or 12 => ItemTab.Equip,
        _ => ItemTab.Etc,
    };
    public bool IsUsable => Type is 0 or 2 or 11 or 18;
}

/// <summary>Inventario do personagem.</summary>
public static class Inventory
{
    public static readonly Dictionary<int, InvItem> Items = new();

    public const int NormalSize = 34;
    public const int EquipSize = 68;

    public static event Action Changed;
    public static void Notify() => SafeEvents.Invoke(Changed);
    public static void Clear() { Items.Clear(); Notify(); }

    public static void ParseNormalList(byte[] d)
    {
        // Merges by Index: entries in the packet replace existing ones, and everything else stays.
        // A full refresh needs Clear first.
        foreach (InvItem item in ReadNormalList(d)) Items[item.Index] = item;
        Notify();
    }

    public static void ParseEquipList(byte[] d)
    {
        foreach (InvItem item in ReadEquipList(d)) Items[item.Index] = item;
        Notify();
    }

    /// <summary>Itens comuns de um pacote, sem publicar nada.</summary>
    public static System.Collections.Generic.List<InvItem> ReadNormalList(byte[] d)
    {
        System.Collections.Generic.List<InvItem> itens = new();
        // Offset 5 is the first record. A trailing partial record is ignored.
        for (int o = 5; o + NormalSize <= d.Length; o += NormalSize)
        {
            InvItem it = new()
            {
                Index = BitConverter.ToInt16(d, o),
                ItemId = (int)BitConverter.ToUInt32(d, o + 2),
                Type = d[o + 6],
                Amount = BitConverter.ToInt16(d, o + 7),
                WearState = (int)BitConverter.ToUInt32(d, o + 9),
                Identified = (d[o + 33] & 0x01) != 0,
                Favorito = (d[o + 33] & 0x02) != 0,
                Expira = BitConverter.ToUInt32(d, o + 29),
            };
            // Tipo 10 fica com a posicao 0x8000; os outros usam o valor lido como posicao.
            if (it.Type == 10)
            {
                it.Location = 32768;
                it.WearState = 0;
            }
            else
            {
                it.Location = it.WearState;
                it.WearState = 0;
            }
            for (int i = 0; i < 4; i++) it.Cards[i] = (int)BitConverter.ToUInt32(d, o + 13 + i * 4);
            itens.Add(it);
        }
        return itens;
    }

    /// <summary>Equipamentos de um pacote, sem publicar nada.</summary>
    public static System.Collections.Generic.List<InvItem> ReadEquipList(byte[] d)
    {
        System.Collections.Generic.List<InvItem> itens = new();
        for (int o = 5; o + EquipSize <= d.Length; o += EquipSize)
        {
            InvItem it = new()
            {
                Index = BitConverter.ToInt16(d, o),
                ItemId = (int)BitConverter.ToUInt32(d, o + 2),
                Type = d[o + 6],
                Amount = 1,
                Location = (int)BitConverter.ToUInt32(d, o + 7),
                WearState = (int)BitConverter.ToUInt32(d, o + 11),
                Refine = d[o + 65],
                Grade = d[o + 66],
                Identified = (d[o + 67] & 0x01) != 0,
                Damaged = (d[o + 67] & 0x02) != 0,
                Favorito = (d[o + 67] & 0x04) != 0,
                Expira = BitConverter.ToUInt32(d, o + 31),
            };
            for (int i = 0; i < 4; i++) it.Cards[i] = (int)BitConverter.ToUInt32(d, o + 15 + i * 4);
            it.LerOpcoes(d, o + 40);
            // Ovo de pet danificado fica de fora da lista.
            if (it.IsPetEgg && it.Damaged) continue;
            itens.Add(it);
        }
        return itens;
    }

    public static InvItem Pickup(byte[] d)
    {
        // A nonzero byte at 33 returns null and leaves the inventory and its listeners untouched.
        if (d[33] != 0) return null; // não foi possível recolher
        int index = BitConverter.ToUInt16(d, 2);
        int amount = BitConverter.ToUInt16(d, 4);

        // Stacks onto an entry only when both the index and the item id match, and then only
        // Amount changes. Otherwise a new item replaces whatever held that index.
        InvItem existing = Items.TryGetValue(index, out InvItem item) && item.ItemId == (int)BitConverter.ToUInt32(d, 6) ? item : null;
        if (existing != null)
        {
            existing.Amount += amount;
            item = existing;
        }
        else
        {
            item = new InvItem
            {
                Index = index,
                ItemId = (int)BitConverter.ToUInt32(d, 6),
                Identified = d[10] != 0,
                Damaged = d[11] != 0,
                Location = (int)BitConverter.ToUInt32(d, 28),
                Type = d[32],
                Amount = amount,
                Refine = d[EquipSize],
                Grade = d[EquipSize + 1],
                Expira = BitConverter.ToUInt32(d, NormalSize),
                Favorito = d[65] != 0,
            };
            for (int i = 0; i < 4; i++) item.Cards[i] = (int)BitConverter.ToUInt32(d, 12 + i * 4);
            item.LerOpcoes(d, 40);
            Items[index] = item;
        }
        Notify();
        return item;
    }

    public static void Remove(int index, int count)
    {
        if (!Items.TryGetValue(index, out InvItem item)) return;
        // A count that takes the amount to zero or below removes the entry. An unknown index does
        // nothing and raises no event.
        item.Amount -= count;
        if (item.Amount <= 0) Items.Remove(index);
        Notify();
    }

    public static void SetAmount(int index, int amount)
    {
        if (!Items.TryGetValue(index, out InvItem item)) return;
        // Sets the absolute amount rather than a difference; zero or a negative value removes the
        // entry.
        if (amount <= 0) Items.Remove(index); else item.Amount = amount;
        Notify();
    }

    public static bool TemLupa() => FindByItemId(611) != null || FindByItemId(12325) != null;

    public static void SetFavorito(int index, bool favorito)
    {
        if (!Items.TryGetValue(index, out InvItem item)) return;
        item.Favorito = favorito;
        Notify();
    }

    public static void SetWear(int index, int location)
    {
        if (!Items.TryGetValue(index, out InvItem item)) return;
        // The given location becomes WearState, so 0 makes IsEquipped false.
        item.WearState = location;
        Notify();
    }

    // Actions para os botões
    public static Action<InvItem, bool> Favoritar;
    public static Action DesequiparTudo;
    public static Action<InvItem> IdentificarComLupa;
    public static Action<InvItem> Use;
    public static Action<InvItem> UseCard;
    public static Action<InvItem> Equip;
    public static Action<InvItem> Unequip;
    public static Action<InvItem, int> Drop;

    public static InvItem FindByItemId(int itemId)
    {
        // Returns the first match in dictionary order, or null when no stack matches.
        foreach (InvItem invItem in Items.Values)
            if (invItem.ItemId == itemId) return invItem;
        return null;
    }

    /// <summary>Total de mesmo ID somado nos stacks do inventario.</summary>
    public static int CountOf(int itemId)
    {
        int total = 0;
        // Sums every stack with that id and returns 0 when none exists.
        foreach (InvItem invItem in Items.Values)
            if (invItem.ItemId == itemId) total += invItem.Amount;
        return total;
    }
}
