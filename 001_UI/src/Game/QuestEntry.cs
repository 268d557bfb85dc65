/*
 * Plain data holders for quests: QuestEntry and QuestObjective hold state decoded from server
 * packets, and QuestText holds texts read from quest list files.
 */
using System.Collections.Generic;
using EvneVik.Core;

namespace EvneVik.Game;

/// <summary>Objetivo de caça de uma quest.</summary>
public sealed class QuestObjective
{
    public string MobName = "";
    public int MobId, Killed, Total;
    /// <summary>
    /// Matched against hunt progress updates to find the objective.
    /// </summary>
    public uint HuntId;
}

public sealed class QuestEntry
{
    public uint Id;
    public bool Active;
    /// <summary>
    /// A 32-bit value from the packet, widened to long.
    /// </summary>
    public long EndTime;
    public readonly List<QuestObjective> Objectives = new();
}

/// <summary>Textos de uma quest: enunciado, ícone, NPC e recompensas.</summary>
public sealed class QuestText
{
    public string Title = "", Summary = "", Description = "", Icon = "";
    public int NpcX, NpcY;
    public string NpcSpr = "", NpcNavi = "";
    public long RewardExp, RewardJexp;
    public readonly List<(int itemId, int count)> RewardItems = new();
    /// <summary>
    /// Nosso marks entries from the project's own list; Espera is set when the block has Espera =
    /// true.
    /// </summary>
    public bool Nosso, Espera;
}
