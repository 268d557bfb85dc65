/*
 * Keeps the state of one homunculus in static fields, filled by parsers that read raw packet byte
 * arrays at fixed offsets. Each parser overwrites the fields it reads and then raises Changed
 * through SafeEvents so listeners can redraw. Requests going the other way are made by invoking
 * the Action delegates, which other code assigns. ParseSkillUpdate only edits entries already in
 * Skills, so ParseSkills must run first.
 */
using System;
using System.Collections.Generic;
using EvneVik.Core;

namespace EvneVik.Game;

/// <summary>Homunculo actual.</summary>
public static class Homun
{
    public static uint Gid;
    public static bool Active;
    public static bool Vaporized;
    public static bool Renamed;
    public static bool Alive;
    public static string Name = "";

    public static int Level, Hunger, Intimacy;
    public static int Atk, Matk, Hit, Crit, Def, Mdef, Flee, Aspd;
    public static int SkillPoints, Range;
    public static long Hp, MaxHp, Sp, MaxSp, Exp, ExpNext;

    public static readonly List<HomunSkill> Skills = new();

    public static event Action? Changed;
    public static Action<int>? Menu;
    public static Action<string>? Rename;
    public static Action<bool>? Follow;
    public static Action<int>? SkillUp;       // hom skill id
    // {hom skill id, target aid, skill level}
    public static Action<uint, int, int>? UseSkillOn;

    public static bool AutoFeed;
    /// <summary>Conmutar el AUTO_FEED del homunculo (pregunta el servidor).</summary>
    public static Action<bool>? PedirAutoFeed;
    /// <summary>
    /// AutoFeed changes only here, never when PedirAutoFeed is invoked.
    /// </summary>
    public static void AutoFeedConfirmado(bool on) { AutoFeed = on; Notify(); }
    private static void Notify() => SafeEvents.Invoke(Changed);

    public static void Clear()
    {
        // Only Gid, Active and Skills are reset; name, stats and flags keep their last values.
        Gid = 0;
        Active = false;
        Skills.Clear();
        Notify();
    }

    /// <summary>0239 ZC_HOMUN_STATUS_INFO.</summary>
    public static void ParseInfo(byte[] d)
    {
        // The name takes bytes 2 to 25, so the flags byte follows at 26.
        Name = Enc.ToDisplay(new BinReader(d, 2).FixedString(24));
        int flags = d[26];
        Renamed = (flags & 1) != 0;
        Vaporized = (flags & 2) != 0;
        // Bits 0, 1 and 2 map to renamed, vaporized and alive; flags 5 means renamed and alive.
        Alive = (flags & 4) != 0;
        Level = BitConverter.ToUInt16(d, 27);
        Hunger = BitConverter.ToUInt16(d, 29);
        Intimacy = BitConverter.ToUInt16(d, 31);
        Atk = BitConverter.ToUInt16(d, 33);
        Matk = BitConverter.ToUInt16(d, 35);
        Hit = BitConverter.ToUInt16(d, 37);
        Crit = BitConverter.ToUInt16(d, 39);
        Def = BitConverter.ToUInt16(d, 41);
        Mdef = BitConverter.ToUInt16(d, 43);
        Flee = BitConverter.ToUInt16(d, 45);
        int asp = BitConverter.ToUInt16(d, 47);
        // A zero attack speed is skipped, so the previous Aspd stays.
        if (asp > 0) Aspd = asp;
        // HP and SP are unsigned 32-bit values widened into long.
        Hp = BitConverter.ToUInt32(d, 49);
        MaxHp = BitConverter.ToUInt32(d, 53);
        Sp = BitConverter.ToUInt32(d, 57);
        MaxSp = BitConverter.ToUInt32(d, 61);
        Exp = BitConverter.ToInt64(d, 65);
        ExpNext = BitConverter.ToInt64(d, 73);
        SkillPoints = BitConverter.ToUInt16(d, 81);
        Range = BitConverter.ToUInt16(d, 83);
        // Active is derived from the vaporized bit, not from Alive.
        Active = !Vaporized;
        Notify();
    }

    /// <summary>0230 ZC_HOMUN_PARAM_CHANGE.</summary>
    public static void ParseParam(byte[] d)
    {
        int type = BitConverter.ToUInt16(d, 2);
        long value = BitConverter.ToInt64(d, 4);
        switch (type)
        {
            case 1: Exp = value; break;
            case 5: Hp = value; break;
            case 7: Sp = value; break;
            // Types other than 1, 5 and 7 return without raising Changed.
            default: return;
        }
        Notify();
    }

    /// <summary>0234 ZC_HOMUN_STATE_CHANGE.</summary>
    public static void ParseState(byte[] d)
    {
        int type = d[3];
        uint id = BitConverter.ToUInt32(d, 4);
        int value = BitConverter.ToInt32(d, 8);
        switch (type)
        {
            // Type 0 is the only path outside ParseInfo that sets Active to true.
            case 0: Gid = id; Active = true; break;
            // Values up to 10 are scaled by 100: 7 becomes 700, while 250 stays 250.
            case 1: Intimacy = value * 100 <= 1000 ? value * 100 : value; break;
            case 2: Hunger = value; break;
        }
        Notify();
    }

    /// <summary>022E ZC_HOMUN_SKILLINFO_LIST: cada habilidad ocupa 37 bytes.</summary>
    public static void ParseSkills(byte[] d)
    {
        Skills.Clear();
        // Entries start at offset 4 and a trailing partial entry is dropped; length 78 gives two
        // skills, at 4 and 41.
        for (int off = 4; off + 37 <= d.Length; off += 37)
            Skills.Add(new HomunSkill
            {
                Id = BitConverter.ToUInt16(d, off),
                Inf = BitConverter.ToUInt16(d, off + 2),
                Level = BitConverter.ToUInt16(d, off + 6),
                Sp = BitConverter.ToUInt16(d, off + 8),
                Range = BitConverter.ToUInt16(d, off + 10),
                Name = new BinReader(d, off + 12).FixedString(24),
                Upgradable = d[off + 36] != 0,
            });
        Notify();
    }

    public static void ParseSkillUpdate(byte[] d)
    {
        int id = BitConverter.ToUInt16(d, 2);
        var sk = Skills.Find(s => s.Id == id);
        // An id not already in Skills is ignored and Changed is not raised.
        if (sk is null) return;
        sk.Level = BitConverter.ToInt16(d, 4);
        sk.Sp = BitConverter.ToInt16(d, 6);
        sk.Range = BitConverter.ToInt16(d, 8);
        sk.Upgradable = d[10] != 0;
        Notify();
    }
}
