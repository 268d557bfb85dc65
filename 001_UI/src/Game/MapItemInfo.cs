using EvneVik.Data;

namespace EvneVik.Game;

/// <summary>O item por trás de uma escolha do servidor, pelo id que ela traz.</summary>
public static class MapItemInfo
{
    /// <summary>Nome de exibição: o id é um índice do inventário (com o refino do item) ou, fora dele, o id do item.</summary>
    public static string Display(int id) => Inventory.Items.TryGetValue(id, out InvItem it)
        ? (it.Refine > 0 ? $"+{it.Refine} " : "") + ItemDb.DisplayName(it.ItemId, it.Identified)
        : ItemDb.DisplayName(id);
}
