using System.Collections.Generic;

namespace EvneVik.Data;

/// <summary>Usado tambem para itens de loja (nome exibido = nome do item). ClassNum:
/// 0=normal, 1=shadow/loot, 2=hidden shadow, 3=hidden tradeable.</summary>
public sealed class ItemInfo
{
    public int Id, Slots, ClassNum;
    public bool Costume;     // view=0 em item_db.txt: classInfo 10, o X azul
    /// <summary>
    /// These default to empty strings, so unset names and resources are never null.
    /// </summary>
    public string UnidentifiedName = "", UnidentifiedResource = "";
    public string Name = "", Resource = "";
    public readonly List<string> UnidentifiedDesc = new();
    public readonly List<string> Desc = new();
}
