/*
 * Holds one party member's identity, map, leader and online flags, job, level, HP and death state;
 * X and Y start at -1.
 */
using EvneVik.Core;

namespace EvneVik.Game;

public sealed class PartyMember
{
    public uint Aid, Gid;
    public string Name = "";
    public string Map = "";
    public bool Leader;
    public bool Online;
    public int Job, Level;
    public int Hp, MaxHp;
    public bool Dead;
    public int X = -1, Y = -1;
    public bool IsMe => Aid == Session.AccountId;
}
