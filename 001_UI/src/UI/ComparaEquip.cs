using System.Collections.Generic;
using System.Linq;
using EvneVik.Game;

namespace EvneVik.UI;

/// <summary>Comparar um equipamento da mochila com o que está vestido nas mesmas posições.</summary>
public static class ComparaEquip
{
    /// <summary>Equipamento identificado, fora do corpo, para o personagem (não do mascote nem visual convertido).</summary>
    public static bool Comparavel(InvItem it)
        => it != null && it.IsEquipable && !it.IsEquipped && it.Identified && !it.IsPetArmor && !it.EhVisualConvertido;

    /// <summary>Os itens vestidos que ocupam alguma das posições deste.</summary>
    public static List<InvItem> Substituidos(InvItem it)
        => Inventory.Items.Values.Where(e => e != it && e.IsEquipped && (e.WearState & it.Location) != 0).OrderBy(e => e.WearState).ToList();
}
