/*
 * Plain data holders for achievements. AchievementText carries the display text, score, reward
 * flag and step list for one id. AchievementState records that id's completion, reward, completion
 * time and ten counters.
 */
using System.Collections.Generic;
using Godot;
using EvneVik.Core;
using EvneVik.Net;
using EvneVik.UI;

namespace EvneVik.Game;

public sealed class AchievementText
{
    public uint Id;
    public int Major;
    public int Score;
    public bool HasReward;
    public string Title="";
    public string Summary="";
    public string Details="";
    public string Group="";
    public readonly List<string> Steps=new();
}

public sealed class AchievementState
{
    public uint Id;
    public bool Completed;
    public bool Rewarded;
    public long CompletedAt;
    public readonly int[] Counts=new int[10];
}
