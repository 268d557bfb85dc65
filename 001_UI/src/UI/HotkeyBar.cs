using Godot;
using EvneVik.Core;
using EvneVik.Data;
using EvneVik.Resources;

namespace EvneVik.UI;

/// <summary>Um atalho: vazio (0), skill ou item.</summary>
public struct HotkeyEntry
{
    public bool IsSkill;
    public int Id;
    public int Count;
    /// <summary>
    /// Id 0 marks the slot empty, whatever IsSkill or Count hold.
    /// </summary>
    public bool Empty => Id == 0;
}
