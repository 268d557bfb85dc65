/*
 * Works out which attack action number a character uses from its job, its sex and the view of its
 * equipped weapon. WeaponType reduces a weapon view to a weapon-type index. It tries the Lua
 * global table Expansion_Weapon_IDs first, then the view itself for small values, then the item
 * database's ClassNum, following that ClassNum recursively. AttackAction looks up the job's pair
 * of per-sex maps in a dictionary that Build fills once. It looks the weapon type up in the chosen
 * map and turns the stored code into 10, Bow or 5. IsBow tests only the resolved weapon type,
 * regardless of job, and after type initialization the table is only read.
 */
using System.Collections.Generic;
using EvneVik;
using EvneVik.Lua;

namespace EvneVik.Data;

/// <summary>
/// Attack action lookup per job and sex: each entry maps a weapon type to 0 (default action),
/// 1 (action 10) or 2 (the bow action).
/// </summary>
public static class WeaponActionTable
{
    /// <summary>
    /// Job id to a pair of maps from weapon type to action code, one map per sex. Build fills it
    /// once during static type initialization, before any member of the class first runs, so an
    /// exception thrown inside Build would make the whole class unusable. The field is readonly,
    /// but that protects only the reference. The inner dictionaries stay mutable, so any write to
    /// them changes every later AttackAction result for that job.
    /// </summary>
    private static readonly Dictionary<int, (Dictionary<int, int> Sex0, Dictionary<int, int> Sex1)> ActionsByJob = Build();
    /// <summary>
    /// Serves as a weapon-type index (IsBow and the [Bow] keys in Build) and as the action number
    /// AttackAction returns for code 2. Because both roles share this one value, changing it moves
    /// both together. Callers in other assemblies embed a const's value at compile time, so they
    /// keep the old number until they are rebuilt.
    /// </summary>
    public const int Bow = 11;
    // views below this index the table directly; others go through the item database
    private const int DirectViewLimit = 103;

    /// <summary>
    /// Only packs two maps into the tuple. The element names Sex0 and Sex1 come from the return
    /// type, and AttackAction reads them by those names. Build passes fresh dictionaries on each
    /// call, so no two jobs share a map instance, even where their contents are identical.
    /// </summary>
    private static (Dictionary<int, int> Sex0, Dictionary<int, int> Sex1) Entry(Dictionary<int, int> sex0, Dictionary<int, int> sex1)
        => (sex0, sex1);

    /// <summary>Weapon type index: the Expansion_Weapon_IDs entry, the view itself, or the item's ClassNum.</summary>
    public static int WeaponType(int view)
    {
        // Zero and negative views mean no weapon and resolve to type 0 before any Lua or item
        // lookup. In AttackAction, type 0 then reads each job's [0] entry, which holds 0 for most
        // jobs and 1 for jobs such as 24.
        if (view <= 0) return 0;
        // The pattern match fails whenever the global is absent or is not a table. In that case
        // resolution falls through to the direct and item-database rules below. A table found here
        // takes precedence even for views below DirectViewLimit, so it can remap small views as
        // well as large ones.
        if (ClientData.Lua.Globals["Expansion_Weapon_IDs"] is LuaTable expw)
        {
            // Lua keys numbers as doubles, so the view is converted before indexing. Only an entry
            // that comes back as a double is used. A result of any other type, including none,
            // continues to the fallback rules.
            var id = expw[(double)view];
            // The cast truncates toward zero, so an entry of 4.0 gives type 4. The value is
            // returned as it is, without a second pass through the table, the DirectViewLimit
            // check or the item database. A table value of 150 therefore comes back as type 150,
            // and no action map in Build has that key.
            if (id is double d) return (int)d;
        }
        // Below the limit a view is its own weapon type. With no expansion entry, view 11 yields
        // 11, which equals Bow, so IsBow(11) is true. View 102 yields 102, while 103 and above go
        // to the item database.
        if (view < DirectViewLimit) return view;
        // Reached only for views of 103 or more that the expansion table did not resolve. The item
        // found here supplies a ClassNum that stands in for the view.
        var item = ItemDb.Get(view);
        // A positive ClassNum that differs from the view is resolved again through WeaponType, so
        // it gets the Lua table and the direct rule in turn. For example, view 1500 with ClassNum
        // 4 and no expansion entries resolves to 4. A missing item, a ClassNum of zero or below,
        // or a ClassNum equal to the view gives 0. The equality check stops a view from recursing
        // into itself.
        return item != null && item.ClassNum > 0 && item.ClassNum != view
            ? WeaponType(item.ClassNum) : 0;
    }

    /// <summary>
    /// Depends only on the resolved weapon type, not on job or sex. It can be true while
    /// AttackAction returns 10 for the same weapon. For example, job 3 maps type 11 to code 1,
    /// while jobs such as 6 map it to code 2 and so return Bow.
    /// </summary>
    public static bool IsBow(int view) => WeaponType(view) == Bow;

    /// <summary>
    /// Returns 10, Bow (11) or 5. The sex argument selects Sex1 only when it equals 1, and any
    /// other value, including 2 or -1, uses Sex0. WeaponType runs only when the job has an entry,
    /// so the Lua and item-database lookups are skipped for unknown jobs.
    /// </summary>
    public static int AttackAction(int job, int sex, int weaponView)
    {
        // Starts at 0 so that an unknown job, such as 22, which Build never assigns, leaves the
        // code at 0 and ends as 5.
        int wt = 0;
        // Exact match on the job id; there is no grouping of related ids and no fallback to
        // another job. Each of the 4000-range ids that the caller passes needs its own entry in
        // Build, or it gets 5 for every weapon.
        if (ActionsByJob.TryGetValue(job, out var m))
        {
            // Some jobs differ by sex. For job 0, weapon type 1 holds 2 in Sex0 but 1 in Sex1, so
            // a sex-0 character gets action 11 and a sex-1 character gets 10. Job 9 swaps the
            // codes for types 10 and 23 in the same way.
            var map = sex == 1 ? m.Sex1 : m.Sex0;
            // When the weapon type is not a key in the map, TryGetValue writes the default 0 into
            // wt, so the result is 5. An explicit 0 entry, such as [1] = 0 for job 20, gives the
            // same result as a missing key.
            map.TryGetValue(WeaponType(weaponView), out wt);
        }
        // Codes other than 1 and 2 all map to 5, including 0 and any unexpected value. Trace: job
        // 6, sex 0, view 11 with no expansion entry resolves to type 11 and code 2, so the result
        // is 11. Job 3 with the same view resolves to code 1 and returns 10.
        return wt switch
        {
            1 => 10,
            2 => Bow,
            _ => 5,
        };
    }

    /// <summary>
    /// Creates the job table exactly once, through the ActionsByJob initializer. Each job gets two
    /// separate maps, even when their contents are the same. Both the job assignments and the [key]
    /// = value entries inside each map use the indexer, so a repeated key silently keeps its last
    /// value instead of throwing. An entry added here takes effect only for job ids that callers
    /// actually pass to AttackAction.
    /// </summary>
    private static Dictionary<int, (Dictionary<int, int> Sex0, Dictionary<int, int> Sex1)> Build()
    {
        // Keys are job ids. There are two ranges: 0 to 25 without 22, and a sparse set starting at
        // 4001. The value tuple follows the same Sex0/Sex1 layout that AttackAction reads.
        var k = new Dictionary<int, (Dictionary<int, int> Sex0, Dictionary<int, int> Sex1)>();

        // 0
        k[0] = Entry(
            new Dictionary<int, int> { [0] = 0, [1] = 2, [2] = 1, [3] = 1, [6] = 1, [7] = 1, [8] = 1, [9] = 1, [10] = 1, [23] = 1 },
            new Dictionary<int, int> { [0] = 0, [1] = 1, [2] = 2, [3] = 2, [6] = 2, [7] = 2, [8] = 2, [9] = 2, [10] = 2, [23] = 2 });
        // 1
        k[1] = Entry(
            new Dictionary<int, int> { [0] = 0, [1] = 1, [2] = 1, [3] = 1, [4] = 2, [5] = 2, [6] = 1, [7] = 1, [8] = 1, [9] = 1 },
            new Dictionary<int, int> { [0] = 0, [1] = 1, [2] = 1, [3] = 1, [4] = 2, [5] = 2, [6] = 1, [7] = 1, [8] = 1, [9] = 1 });
        // 2
        k[2] = Entry(
            new Dictionary<int, int> { [0] = 0, [1] = 2, [10] = 1, [23] = 1 },
            new Dictionary<int, int> { [0] = 0, [1] = 2, [10] = 1, [23] = 1 });
        // 3
        k[3] = Entry(
            new Dictionary<int, int> { [0] = 0, [1] = 2, [11] = 1 },
            new Dictionary<int, int> { [0] = 0, [1] = 2, [11] = 1 });
        // 4
        k[4] = Entry(
            new Dictionary<int, int> { [0] = 0, [8] = 1, [9] = 1, [10] = 1, [23] = 1 },
            new Dictionary<int, int> { [0] = 0, [8] = 1, [9] = 1, [10] = 1, [23] = 1 });
        // 5
        k[5] = Entry(
            new Dictionary<int, int> { [0] = 0, [1] = 2, [2] = 1, [3] = 1, [6] = 1, [7] = 1, [8] = 1, [9] = 1 },
            new Dictionary<int, int> { [0] = 0, [1] = 2, [2] = 1, [3] = 1, [6] = 1, [7] = 1, [8] = 1, [9] = 1 });
        // 6
        k[6] = Entry(
            new Dictionary<int, int> { [0] = 0, [1] = 1, [2] = 1, [3] = 1, [11] = 2 },
            new Dictionary<int, int> { [0] = 0, [1] = 1, [2] = 1, [3] = 1, [11] = 2 });
        // 7
        k[7] = Entry(
            new Dictionary<int, int> { [0] = 0, [1] = 1, [2] = 1, [3] = 1, [4] = 2, [5] = 2, [6] = 1, [7] = 1, [8] = 1, [9] = 1 },
            new Dictionary<int, int> { [0] = 0, [1] = 1, [2] = 1, [3] = 1, [4] = 2, [5] = 2, [6] = 1, [7] = 1, [8] = 1, [9] = 1 });
        // 8
        k[8] = Entry(
            new Dictionary<int, int> { [0] = 0, [8] = 1, [9] = 1, [10] = 1, [15] = 2, [23] = 1 },
            new Dictionary<int, int> { [0] = 0, [8] = 1, [9] = 1, [10] = 1, [15] = 2, [23] = 1 });
        // 9
        k[9] = Entry(
            new Dictionary<int, int> { [0] = 0, [1] = 1, [10] = 2, [23] = 2 },
            new Dictionary<int, int> { [0] = 0, [1] = 2, [10] = 1, [23] = 1 });
        // 10
        k[10] = Entry(
            new Dictionary<int, int> { [0] = 0, [1] = 1, [2] = 2, [3] = 2, [6] = 2, [7] = 2, [8] = 2, [9] = 2 },
            new Dictionary<int, int> { [0] = 0, [1] = 1, [2] = 2, [3] = 2, [6] = 2, [7] = 2, [8] = 2, [9] = 2 });
        // 11
        k[11] = Entry(
            new Dictionary<int, int> { [0] = 0, [1] = 1, [11] = 2 },
            new Dictionary<int, int> { [0] = 0, [1] = 1, [11] = 2 });
        // 12
        k[12] = Entry(
            new Dictionary<int, int> { [0] = 0, [1] = 1, [2] = 1, [6] = 1, [16] = 2, [25] = 2, [26] = 2, [27] = 2, [28] = 2, [29] = 2, [30] = 2 },
            new Dictionary<int, int> { [0] = 0, [1] = 1, [2] = 1, [6] = 1, [16] = 2, [25] = 2, [26] = 2, [27] = 2, [28] = 2, [29] = 2, [30] = 2 });
        // 13
        k[13] = Entry(
            new Dictionary<int, int> { [0] = 0, [1] = 1, [2] = 1, [3] = 1, [4] = 2, [5] = 2, [6] = 1, [7] = 1, [8] = 1, [9] = 1 },
            new Dictionary<int, int> { [0] = 0, [1] = 1, [2] = 1, [3] = 1, [4] = 2, [5] = 2, [6] = 1, [7] = 1, [8] = 1, [9] = 1 });
        // 14
        k[14] = Entry(
            new Dictionary<int, int> { [0] = 0, [1] = 1, [2] = 1, [3] = 1, [4] = 2, [5] = 2, [6] = 1, [7] = 1, [8] = 1, [9] = 1 },
            new Dictionary<int, int> { [0] = 0, [1] = 1, [2] = 1, [3] = 1, [4] = 2, [5] = 2, [6] = 1, [7] = 1, [8] = 1, [9] = 1 });
        // 15
        k[15] = Entry(
            new Dictionary<int, int> { [0] = 0, [8] = 1, [9] = 1, [10] = 1, [12] = 2, [23] = 1 },
            new Dictionary<int, int> { [0] = 0, [8] = 1, [9] = 1, [10] = 1, [12] = 2, [23] = 1 });
        // 16
        k[16] = Entry(
            new Dictionary<int, int> { [0] = 0, [1] = 1, [10] = 2, [15] = 2, [23] = 2 },
            new Dictionary<int, int> { [0] = 0, [1] = 1, [10] = 2, [15] = 2, [23] = 2 });
        // 17
        k[17] = Entry(
            new Dictionary<int, int> { [0] = 0, [1] = 1, [2] = 1, [3] = 1, [11] = 2 },
            new Dictionary<int, int> { [0] = 0, [1] = 1, [2] = 1, [3] = 1, [11] = 2 });
        // 18
        k[18] = Entry(
            new Dictionary<int, int> { [0] = 0, [1] = 1, [2] = 2, [3] = 2, [6] = 2, [7] = 2, [8] = 2, [9] = 2 },
            new Dictionary<int, int> { [0] = 0, [1] = 1, [2] = 2, [3] = 2, [6] = 2, [7] = 2, [8] = 2, [9] = 2 });
        // 19
        k[19] = Entry(
            new Dictionary<int, int> { [0] = 0, [1] = 1, [11] = 2, [13] = 1 },
            new Dictionary<int, int> { [0] = 0, [1] = 1, [11] = 2, [13] = 1 });
        // 20
        k[20] = Entry(
            new Dictionary<int, int> { [0] = 0, [1] = 0, [11] = 2, [14] = 1 },
            new Dictionary<int, int> { [0] = 0, [1] = 0, [11] = 2, [14] = 1 });
        // 21
        k[21] = Entry(
            new Dictionary<int, int> { [0] = 0, [1] = 1, [2] = 1, [3] = 1, [4] = 2, [5] = 2, [6] = 1, [7] = 1, [8] = 1 },
            new Dictionary<int, int> { [0] = 0, [1] = 1, [2] = 1, [3] = 1, [4] = 2, [5] = 2, [6] = 1, [7] = 1, [8] = 1 });
        // 23
        k[23] = Entry(
            new Dictionary<int, int> { [0] = 0, [1] = 2, [2] = 1, [6] = 1, [7] = 1, [8] = 1, [9] = 1, [10] = 1, [23] = 1 },
            new Dictionary<int, int> { [0] = 0, [1] = 1, [2] = 2, [6] = 2, [7] = 2, [8] = 2, [9] = 2, [10] = 2, [23] = 2 });
        // 24
        k[24] = Entry(
            new Dictionary<int, int> { [0] = 1, [17] = 1, [18] = 2, [19] = 2, [20] = 1, [21] = 2 },
            new Dictionary<int, int> { [0] = 1, [17] = 1, [18] = 2, [19] = 2, [20] = 1, [21] = 2 });
        // 25
        k[25] = Entry(
            new Dictionary<int, int> { [0] = 0, [1] = 1, [22] = 2 },
            new Dictionary<int, int> { [0] = 0, [1] = 1, [22] = 2 });
        // 4001
        k[4001] = Entry(
            new Dictionary<int, int> { [0] = 0, [1] = 2, [2] = 1, [3] = 1, [6] = 1, [7] = 1, [8] = 1, [9] = 1, [10] = 1, [23] = 1 },
            new Dictionary<int, int> { [0] = 0, [1] = 1, [2] = 2, [3] = 2, [6] = 2, [7] = 2, [8] = 2, [9] = 2, [10] = 2, [23] = 2 });
        // 4002
        k[4002] = Entry(
            new Dictionary<int, int> { [0] = 0, [1] = 1, [2] = 1, [3] = 1, [4] = 2, [5] = 2, [6] = 1, [7] = 1, [8] = 1, [9] = 1 },
            new Dictionary<int, int> { [0] = 0, [1] = 1, [2] = 1, [3] = 1, [4] = 2, [5] = 2, [6] = 1, [7] = 1, [8] = 1, [9] = 1 });
        // 4003
        k[4003] = Entry(
            new Dictionary<int, int> { [0] = 0, [1] = 2, [10] = 1, [23] = 1 },
            new Dictionary<int, int> { [0] = 0, [1] = 2, [10] = 1, [23] = 1 });
        // 4004
        k[4004] = Entry(
            new Dictionary<int, int> { [0] = 0, [1] = 2, [11] = 1 },
            new Dictionary<int, int> { [0] = 0, [1] = 2, [11] = 1 });
        // 4005
        k[4005] = Entry(
            new Dictionary<int, int> { [0] = 0, [8] = 1, [9] = 1, [10] = 1, [23] = 1 },
            new Dictionary<int, int> { [0] = 0, [8] = 1, [9] = 1, [10] = 1, [23] = 1 });
        // 4006
        k[4006] = Entry(
            new Dictionary<int, int> { [0] = 0, [1] = 2, [2] = 1, [3] = 1, [6] = 1, [7] = 1, [8] = 1, [9] = 1 },
            new Dictionary<int, int> { [0] = 0, [1] = 2, [2] = 1, [3] = 1, [6] = 1, [7] = 1, [8] = 1, [9] = 1 });
        // 4007
        k[4007] = Entry(
            new Dictionary<int, int> { [0] = 0, [1] = 1, [2] = 1, [3] = 1, [11] = 2 },
            new Dictionary<int, int> { [0] = 0, [1] = 1, [2] = 1, [3] = 1, [11] = 2 });
        // 4008
        k[4008] = Entry(
            new Dictionary<int, int> { [0] = 0, [1] = 1, [2] = 1, [3] = 1, [4] = 2, [5] = 2, [6] = 1, [7] = 1, [8] = 1, [9] = 1 },
            new Dictionary<int, int> { [0] = 0, [1] = 1, [2] = 1, [3] = 1, [4] = 2, [5] = 2, [6] = 1, [7] = 1, [8] = 1, [9] = 1 });
        // 4009
        k[4009] = Entry(
            new Dictionary<int, int> { [0] = 0, [8] = 1, [9] = 1, [10] = 1, [15] = 2, [23] = 1 },
            new Dictionary<int, int> { [0] = 0, [8] = 1, [9] = 1, [10] = 1, [15] = 2, [23] = 1 });
        // 4010
        k[4010] = Entry(
            new Dictionary<int, int> { [0] = 0, [1] = 1, [10] = 2, [23] = 2 },
            new Dictionary<int, int> { [0] = 0, [1] = 2, [10] = 1, [23] = 1 });
        // 4011
        k[4011] = Entry(
            new Dictionary<int, int> { [0] = 0, [1] = 1, [2] = 2, [3] = 2, [6] = 2, [7] = 2, [8] = 2, [9] = 2 },
            new Dictionary<int, int> { [0] = 0, [1] = 1, [2] = 2, [3] = 2, [6] = 2, [7] = 2, [8] = 2, [9] = 2 });
        // 4012
        k[4012] = Entry(
            new Dictionary<int, int> { [0] = 0, [1] = 1, [11] = 2 },
            new Dictionary<int, int> { [0] = 0, [1] = 1, [11] = 2 });
        // 4013
        k[4013] = Entry(
            new Dictionary<int, int> { [0] = 0, [1] = 1, [2] = 1, [6] = 1, [16] = 2, [25] = 2, [26] = 2, [27] = 2, [28] = 2, [29] = 2, [30] = 2 },
            new Dictionary<int, int> { [0] = 0, [1] = 1, [2] = 1, [6] = 1, [16] = 2, [25] = 2, [26] = 2, [27] = 2, [28] = 2, [29] = 2, [30] = 2 });
        // 4014
        k[4014] = Entry(
            new Dictionary<int, int> { [0] = 0, [1] = 1, [2] = 1, [3] = 1, [4] = 2, [5] = 2, [6] = 1, [7] = 1, [8] = 1, [9] = 1 },
            new Dictionary<int, int> { [0] = 0, [1] = 1, [2] = 1, [3] = 1, [4] = 2, [5] = 2, [6] = 1, [7] = 1, [8] = 1, [9] = 1 });
        // 4015
        k[4015] = Entry(
            new Dictionary<int, int> { [0] = 0, [1] = 1, [2] = 1, [3] = 1, [4] = 2, [5] = 2, [6] = 1, [7] = 1, [8] = 1, [9] = 1 },
            new Dictionary<int, int> { [0] = 0, [1] = 1, [2] = 1, [3] = 1, [4] = 2, [5] = 2, [6] = 1, [7] = 1, [8] = 1, [9] = 1 });
        // 4016
        k[4016] = Entry(
            new Dictionary<int, int> { [0] = 0, [8] = 1, [9] = 1, [10] = 1, [12] = 2, [23] = 1 },
            new Dictionary<int, int> { [0] = 0, [8] = 1, [9] = 1, [10] = 1, [12] = 2, [23] = 1 });
        // 4017
        k[4017] = Entry(
            new Dictionary<int, int> { [0] = 0, [1] = 1, [10] = 2, [15] = 2, [23] = 2 },
            new Dictionary<int, int> { [0] = 0, [1] = 1, [10] = 2, [15] = 2, [23] = 2 });
        // 4018
        k[4018] = Entry(
            new Dictionary<int, int> { [0] = 0, [1] = 1, [2] = 1, [3] = 1, [11] = 2 },
            new Dictionary<int, int> { [0] = 0, [1] = 1, [2] = 1, [3] = 1, [11] = 2 });
        // 4019
        k[4019] = Entry(
            new Dictionary<int, int> { [0] = 0, [1] = 1, [2] = 2, [3] = 2, [6] = 2, [7] = 2, [8] = 2, [9] = 2 },
            new Dictionary<int, int> { [0] = 0, [1] = 1, [2] = 2, [3] = 2, [6] = 2, [7] = 2, [8] = 2, [9] = 2 });
        // 4020
        k[4020] = Entry(
            new Dictionary<int, int> { [0] = 0, [1] = 1, [11] = 2, [13] = 1 },
            new Dictionary<int, int> { [0] = 0, [1] = 1, [11] = 2, [13] = 1 });
        // 4021
        k[4021] = Entry(
            new Dictionary<int, int> { [0] = 0, [1] = 0, [11] = 2, [14] = 1 },
            new Dictionary<int, int> { [0] = 0, [1] = 0, [11] = 2, [14] = 1 });
        // 4022
        k[4022] = Entry(
            new Dictionary<int, int> { [0] = 0, [1] = 1, [2] = 1, [3] = 1, [4] = 2, [5] = 2, [6] = 1, [7] = 1, [8] = 1 },
            new Dictionary<int, int> { [0] = 0, [1] = 1, [2] = 1, [3] = 1, [4] = 2, [5] = 2, [6] = 1, [7] = 1, [8] = 1 });
        // 4023
        k[4023] = Entry(
            new Dictionary<int, int> { [0] = 0, [1] = 2, [2] = 1, [3] = 1, [6] = 1, [7] = 1, [8] = 1, [9] = 1, [10] = 1, [23] = 1 },
            new Dictionary<int, int> { [0] = 0, [1] = 1, [2] = 2, [3] = 2, [6] = 2, [7] = 2, [8] = 2, [9] = 2, [10] = 2, [23] = 2 });
        // 4024
        k[4024] = Entry(
            new Dictionary<int, int> { [0] = 0, [1] = 1, [2] = 1, [3] = 1, [4] = 2, [5] = 2, [6] = 1, [7] = 1, [8] = 1, [9] = 1 },
            new Dictionary<int, int> { [0] = 0, [1] = 1, [2] = 1, [3] = 1, [4] = 2, [5] = 2, [6] = 1, [7] = 1, [8] = 1, [9] = 1 });
        // 4025
        k[4025] = Entry(
            new Dictionary<int, int> { [0] = 0, [1] = 2, [10] = 1, [23] = 1 },
            new Dictionary<int, int> { [0] = 0, [1] = 2, [10] = 1, [23] = 1 });
        // 4026
        k[4026] = Entry(
            new Dictionary<int, int> { [0] = 0, [1] = 2, [11] = 1 },
            new Dictionary<int, int> { [0] = 0, [1] = 2, [11] = 1 });
        // 4027
        k[4027] = Entry(
            new Dictionary<int, int> { [0] = 0, [8] = 1, [9] = 1, [10] = 1, [23] = 1 },
            new Dictionary<int, int> { [0] = 0, [8] = 1, [9] = 1, [10] = 1, [23] = 1 });
        // 4028
        k[4028] = Entry(
            new Dictionary<int, int> { [0] = 0, [1] = 2, [2] = 1, [3] = 1, [6] = 1, [7] = 1, [8] = 1, [9] = 1 },
            new Dictionary<int, int> { [0] = 0, [1] = 2, [2] = 1, [3] = 1, [6] = 1, [7] = 1, [8] = 1, [9] = 1 });
        // 4029
        k[4029] = Entry(
            new Dictionary<int, int> { [0] = 0, [1] = 1, [2] = 1, [3] = 1, [Bow] = 2 },
            new Dictionary<int, int> { [0] = 0, [1] = 1, [2] = 1, [3] = 1, [Bow] = 2 });
        // 4030
        k[4030] = Entry(
            new Dictionary<int, int> { [0] = 0, [1] = 1, [2] = 1, [3] = 1, [4] = 2, [5] = 2, [6] = 1, [7] = 1, [8] = 1, [9] = 1 },
            new Dictionary<int, int> { [0] = 0, [1] = 1, [2] = 1, [3] = 1, [4] = 2, [5] = 2, [6] = 1, [7] = 1, [8] = 1, [9] = 1 });
        // 4031
        k[4031] = Entry(
            new Dictionary<int, int> { [0] = 0, [8] = 1, [9] = 1, [10] = 1, [15] = 2, [23] = 1 },
            new Dictionary<int, int> { [0] = 0, [8] = 1, [9] = 1, [10] = 1, [15] = 2, [23] = 1 });
        // 4032
        k[4032] = Entry(
            new Dictionary<int, int> { [0] = 0, [1] = 1, [10] = 2, [23] = 2 },
            new Dictionary<int, int> { [0] = 0, [1] = 2, [10] = 1, [23] = 1 });
        // 4033
        k[4033] = Entry(
            new Dictionary<int, int> { [0] = 0, [1] = 1, [2] = 2, [3] = 2, [6] = 2, [7] = 2, [8] = 2, [9] = 2 },
            new Dictionary<int, int> { [0] = 0, [1] = 1, [2] = 2, [3] = 2, [6] = 2, [7] = 2, [8] = 2, [9] = 2 });
        // 4034
        k[4034] = Entry(
            new Dictionary<int, int> { [0] = 0, [1] = 1, [Bow] = 2 },
            new Dictionary<int, int> { [0] = 0, [1] = 1, [Bow] = 2 });
        // 4035
        k[4035] = Entry(
            new Dictionary<int, int> { [0] = 0, [1] = 1, [2] = 1, [6] = 1, [16] = 2, [25] = 2, [26] = 2, [27] = 2, [28] = 2, [29] = 2, [30] = 2 },
            new Dictionary<int, int> { [0] = 0, [1] = 1, [2] = 1, [6] = 1, [16] = 2, [25] = 2, [26] = 2, [27] = 2, [28] = 2, [29] = 2, [30] = 2 });
        // 4036
        k[4036] = Entry(
            new Dictionary<int, int> { [0] = 0, [1] = 1, [2] = 1, [3] = 1, [4] = 2, [5] = 2, [6] = 1, [7] = 1, [8] = 1, [9] = 1 },
            new Dictionary<int, int> { [0] = 0, [1] = 1, [2] = 1, [3] = 1, [4] = 2, [5] = 2, [6] = 1, [7] = 1, [8] = 1, [9] = 1 });
        // 4037
        k[4037] = Entry(
            new Dictionary<int, int> { [0] = 0, [1] = 1, [2] = 1, [3] = 1, [4] = 2, [5] = 2, [6] = 1, [7] = 1, [8] = 1, [9] = 1 },
            new Dictionary<int, int> { [0] = 0, [1] = 1, [2] = 1, [3] = 1, [4] = 2, [5] = 2, [6] = 1, [7] = 1, [8] = 1, [9] = 1 });
        // 4038
        k[4038] = Entry(
            new Dictionary<int, int> { [0] = 0, [8] = 1, [9] = 1, [10] = 1, [12] = 2, [23] = 1 },
            new Dictionary<int, int> { [0] = 0, [8] = 1, [9] = 1, [10] = 1, [12] = 2, [23] = 1 });
        // 4039
        k[4039] = Entry(
            new Dictionary<int, int> { [0] = 0, [1] = 1, [10] = 2, [15] = 2, [23] = 2 },
            new Dictionary<int, int> { [0] = 0, [1] = 1, [10] = 2, [15] = 2, [23] = 2 });
        // 4040
        k[4040] = Entry(
            new Dictionary<int, int> { [0] = 0, [1] = 1, [2] = 1, [3] = 1, [Bow] = 2 },
            new Dictionary<int, int> { [0] = 0, [1] = 1, [2] = 1, [3] = 1, [Bow] = 2 });
        // 4041
        k[4041] = Entry(
            new Dictionary<int, int> { [0] = 0, [1] = 1, [2] = 2, [3] = 2, [6] = 2, [7] = 2, [8] = 2, [9] = 2 },
            new Dictionary<int, int> { [0] = 0, [1] = 1, [2] = 2, [3] = 2, [6] = 2, [7] = 2, [8] = 2, [9] = 2 });
        // 4042
        k[4042] = Entry(
            new Dictionary<int, int> { [0] = 0, [1] = 1, [Bow] = 2, [13] = 1 },
            new Dictionary<int, int> { [0] = 0, [1] = 1, [Bow] = 2, [13] = 1 });
        // 4043
        k[4043] = Entry(
            new Dictionary<int, int> { [0] = 0, [1] = 0, [Bow] = 2, [14] = 1 },
            new Dictionary<int, int> { [0] = 0, [1] = 0, [Bow] = 2, [14] = 1 });
        // 4044
        k[4044] = Entry(
            new Dictionary<int, int> { [0] = 0, [1] = 1, [2] = 1, [3] = 1, [4] = 2, [5] = 2, [6] = 1, [7] = 1, [8] = 1 },
            new Dictionary<int, int> { [0] = 0, [1] = 1, [2] = 1, [3] = 1, [4] = 2, [5] = 2, [6] = 1, [7] = 1, [8] = 1 });
        // 4045
        k[4045] = Entry(
            new Dictionary<int, int> { [0] = 0, [1] = 2, [2] = 1, [6] = 1, [7] = 1, [8] = 1, [9] = 1, [10] = 1, [23] = 1 },
            new Dictionary<int, int> { [0] = 0, [1] = 1, [2] = 2, [6] = 2, [7] = 2, [8] = 2, [9] = 2, [10] = 2, [23] = 2 });
        // 4049
        k[4049] = Entry(
            new Dictionary<int, int> { [0] = 0, [1] = 1, [10] = 2, [23] = 2 },
            new Dictionary<int, int> { [0] = 0, [1] = 2, [10] = 1, [23] = 1 });
        // 4054
        k[4054] = Entry(
            new Dictionary<int, int> { [0] = 0, [1] = 1, [2] = 1, [3] = 1, [4] = 2, [5] = 2, [6] = 1, [7] = 1, [8] = 1, [9] = 1 },
            new Dictionary<int, int> { [0] = 0, [1] = 1, [2] = 1, [3] = 1, [4] = 2, [5] = 2, [6] = 1, [7] = 1, [8] = 1, [9] = 1 });
        // 4055
        k[4055] = Entry(
            new Dictionary<int, int> { [0] = 0, [1] = 1, [10] = 2, [23] = 2 },
            new Dictionary<int, int> { [0] = 0, [1] = 2, [10] = 1, [23] = 1 });
        // 4056
        k[4056] = Entry(
            new Dictionary<int, int> { [0] = 0, [1] = 1, [Bow] = 2 },
            new Dictionary<int, int> { [0] = 0, [1] = 1, [Bow] = 2 });
        // 4057
        k[4057] = Entry(
            new Dictionary<int, int> { [0] = 0, [8] = 1, [9] = 1, [10] = 1, [15] = 2, [23] = 1 },
            new Dictionary<int, int> { [0] = 0, [8] = 1, [9] = 1, [10] = 1, [15] = 2, [23] = 1 });
        // 4058
        k[4058] = Entry(
            new Dictionary<int, int> { [0] = 0, [1] = 1, [2] = 2, [3] = 2, [6] = 2, [7] = 2, [8] = 2, [9] = 2 },
            new Dictionary<int, int> { [0] = 0, [1] = 1, [2] = 2, [3] = 2, [6] = 2, [7] = 2, [8] = 2, [9] = 2 });
        // 4059
        k[4059] = Entry(
            new Dictionary<int, int> { [0] = 0, [1] = 1, [2] = 1, [6] = 1, [16] = 2, [25] = 2, [26] = 2, [27] = 2, [28] = 2, [29] = 2, [30] = 2 },
            new Dictionary<int, int> { [0] = 0, [1] = 1, [2] = 1, [6] = 1, [16] = 2, [25] = 2, [26] = 2, [27] = 2, [28] = 2, [29] = 2, [30] = 2 });
        // 4060
        k[4060] = Entry(
            new Dictionary<int, int> { [0] = 0, [1] = 1, [2] = 1, [3] = 1, [4] = 2, [5] = 2, [6] = 1, [7] = 1, [8] = 1, [9] = 1 },
            new Dictionary<int, int> { [0] = 0, [1] = 1, [2] = 1, [3] = 1, [4] = 2, [5] = 2, [6] = 1, [7] = 1, [8] = 1, [9] = 1 });
        // 4061
        k[4061] = Entry(
            new Dictionary<int, int> { [0] = 0, [1] = 1, [10] = 2, [23] = 2 },
            new Dictionary<int, int> { [0] = 0, [1] = 2, [10] = 1, [23] = 1 });
        // 4062
        k[4062] = Entry(
            new Dictionary<int, int> { [0] = 0, [1] = 1, [Bow] = 2 },
            new Dictionary<int, int> { [0] = 0, [1] = 1, [Bow] = 2 });
        // 4063
        k[4063] = Entry(
            new Dictionary<int, int> { [0] = 0, [8] = 1, [9] = 1, [10] = 1, [15] = 2, [23] = 1 },
            new Dictionary<int, int> { [0] = 0, [8] = 1, [9] = 1, [10] = 1, [15] = 2, [23] = 1 });
        // 4064
        k[4064] = Entry(
            new Dictionary<int, int> { [0] = 0, [1] = 1, [2] = 2, [3] = 2, [6] = 2, [7] = 2, [8] = 2, [9] = 2 },
            new Dictionary<int, int> { [0] = 0, [1] = 1, [2] = 2, [3] = 2, [6] = 2, [7] = 2, [8] = 2, [9] = 2 });
        // 4065
        k[4065] = Entry(
            new Dictionary<int, int> { [0] = 0, [1] = 1, [2] = 1, [6] = 1, [16] = 2, [25] = 2, [26] = 2, [27] = 2, [28] = 2, [29] = 2, [30] = 2 },
            new Dictionary<int, int> { [0] = 0, [1] = 1, [2] = 1, [6] = 1, [16] = 2, [25] = 2, [26] = 2, [27] = 2, [28] = 2, [29] = 2, [30] = 2 });
        // 4066
        k[4066] = Entry(
            new Dictionary<int, int> { [0] = 0, [1] = 1, [2] = 1, [3] = 1, [4] = 2, [5] = 2, [6] = 1, [7] = 1, [8] = 1, [9] = 1 },
            new Dictionary<int, int> { [0] = 0, [1] = 1, [2] = 1, [3] = 1, [4] = 2, [5] = 2, [6] = 1, [7] = 1, [8] = 1, [9] = 1 });
        // 4067
        k[4067] = Entry(
            new Dictionary<int, int> { [0] = 0, [1] = 1, [10] = 2, [15] = 2, [23] = 2 },
            new Dictionary<int, int> { [0] = 0, [1] = 1, [10] = 2, [15] = 2, [23] = 2 });
        // 4068
        k[4068] = Entry(
            new Dictionary<int, int> { [0] = 0, [1] = 1, [Bow] = 2, [13] = 1 },
            new Dictionary<int, int> { [0] = 0, [1] = 1, [Bow] = 2, [13] = 1 });
        // 4069
        k[4069] = Entry(
            new Dictionary<int, int> { [0] = 0, [1] = 0, [Bow] = 2, [14] = 1 },
            new Dictionary<int, int> { [0] = 0, [1] = 0, [Bow] = 2, [14] = 1 });
        // 4070
        k[4070] = Entry(
            new Dictionary<int, int> { [0] = 0, [8] = 1, [9] = 1, [10] = 1, [12] = 2, [23] = 1 },
            new Dictionary<int, int> { [0] = 0, [8] = 1, [9] = 1, [10] = 1, [12] = 2, [23] = 1 });
        // 4071
        k[4071] = Entry(
            new Dictionary<int, int> { [0] = 0, [1] = 1, [2] = 2, [3] = 2, [6] = 2, [7] = 2, [8] = 2, [9] = 2 },
            new Dictionary<int, int> { [0] = 0, [1] = 1, [2] = 2, [3] = 2, [6] = 2, [7] = 2, [8] = 2, [9] = 2 });
        // 4072
        k[4072] = Entry(
            new Dictionary<int, int> { [0] = 0, [1] = 1, [2] = 1, [3] = 1, [Bow] = 2 },
            new Dictionary<int, int> { [0] = 0, [1] = 1, [2] = 1, [3] = 1, [Bow] = 2 });
        // 4073
        k[4073] = Entry(
            new Dictionary<int, int> { [0] = 0, [1] = 1, [2] = 1, [3] = 1, [4] = 2, [5] = 2, [6] = 1, [7] = 1, [8] = 1, [9] = 1 },
            new Dictionary<int, int> { [0] = 0, [1] = 1, [2] = 1, [3] = 1, [4] = 2, [5] = 2, [6] = 1, [7] = 1, [8] = 1, [9] = 1 });
        // 4074
        k[4074] = Entry(
            new Dictionary<int, int> { [0] = 0, [1] = 1, [10] = 2, [15] = 2, [23] = 2 },
            new Dictionary<int, int> { [0] = 0, [1] = 1, [10] = 2, [15] = 2, [23] = 2 });
        // 4075
        k[4075] = Entry(
            new Dictionary<int, int> { [0] = 0, [1] = 1, [Bow] = 2, [13] = 1 },
            new Dictionary<int, int> { [0] = 0, [1] = 1, [Bow] = 2, [13] = 1 });
        // 4076
        k[4076] = Entry(
            new Dictionary<int, int> { [0] = 0, [1] = 0, [Bow] = 2, [14] = 1 },
            new Dictionary<int, int> { [0] = 0, [1] = 0, [Bow] = 2, [14] = 1 });
        // 4077
        k[4077] = Entry(
            new Dictionary<int, int> { [0] = 0, [8] = 1, [9] = 1, [10] = 1, [12] = 2, [23] = 1 },
            new Dictionary<int, int> { [0] = 0, [8] = 1, [9] = 1, [10] = 1, [12] = 2, [23] = 1 });
        // 4078
        k[4078] = Entry(
            new Dictionary<int, int> { [0] = 0, [1] = 1, [2] = 2, [3] = 2, [6] = 2, [7] = 2, [8] = 2, [9] = 2 },
            new Dictionary<int, int> { [0] = 0, [1] = 1, [2] = 2, [3] = 2, [6] = 2, [7] = 2, [8] = 2, [9] = 2 });
        // 4079
        k[4079] = Entry(
            new Dictionary<int, int> { [0] = 0, [1] = 1, [2] = 1, [3] = 1, [Bow] = 2 },
            new Dictionary<int, int> { [0] = 0, [1] = 1, [2] = 1, [3] = 1, [Bow] = 2 });
        // 4080
        k[4080] = Entry(
            new Dictionary<int, int> { [0] = 0, [1] = 1, [2] = 1, [3] = 1, [4] = 2, [5] = 2, [6] = 1, [7] = 1, [8] = 1, [9] = 1 },
            new Dictionary<int, int> { [0] = 0, [1] = 1, [2] = 1, [3] = 1, [4] = 2, [5] = 2, [6] = 1, [7] = 1, [8] = 1, [9] = 1 });
        // 4081
        k[4081] = Entry(
            new Dictionary<int, int> { [0] = 0, [1] = 1, [2] = 1, [3] = 1, [4] = 2, [5] = 2, [6] = 1, [7] = 1, [8] = 1, [9] = 1 },
            new Dictionary<int, int> { [0] = 0, [1] = 1, [2] = 1, [3] = 1, [4] = 2, [5] = 2, [6] = 1, [7] = 1, [8] = 1, [9] = 1 });
        // 4082
        k[4082] = Entry(
            new Dictionary<int, int> { [0] = 0, [1] = 1, [2] = 1, [3] = 1, [4] = 2, [5] = 2, [6] = 1, [7] = 1, [8] = 1 },
            new Dictionary<int, int> { [0] = 0, [1] = 1, [2] = 1, [3] = 1, [4] = 2, [5] = 2, [6] = 1, [7] = 1, [8] = 1 });
        // 4083
        k[4083] = Entry(
            new Dictionary<int, int> { [0] = 0, [1] = 1, [2] = 1, [3] = 1, [4] = 2, [5] = 2, [6] = 1, [7] = 1, [8] = 1 },
            new Dictionary<int, int> { [0] = 0, [1] = 1, [2] = 1, [3] = 1, [4] = 2, [5] = 2, [6] = 1, [7] = 1, [8] = 1 });
        // 4096
        k[4096] = Entry(
            new Dictionary<int, int> { [0] = 0, [1] = 1, [2] = 1, [3] = 1, [4] = 2, [5] = 2, [6] = 1, [7] = 1, [8] = 1, [9] = 1 },
            new Dictionary<int, int> { [0] = 0, [1] = 1, [2] = 1, [3] = 1, [4] = 2, [5] = 2, [6] = 1, [7] = 1, [8] = 1, [9] = 1 });
        // 4097
        k[4097] = Entry(
            new Dictionary<int, int> { [0] = 0, [1] = 1, [10] = 2, [23] = 2 },
            new Dictionary<int, int> { [0] = 0, [1] = 2, [10] = 1, [23] = 1 });
        // 4098
        k[4098] = Entry(
            new Dictionary<int, int> { [0] = 0, [1] = 1, [Bow] = 2 },
            new Dictionary<int, int> { [0] = 0, [1] = 1, [Bow] = 2 });
        // 4099
        k[4099] = Entry(
            new Dictionary<int, int> { [0] = 0, [8] = 1, [9] = 1, [10] = 1, [15] = 2, [23] = 1 },
            new Dictionary<int, int> { [0] = 0, [8] = 1, [9] = 1, [10] = 1, [15] = 2, [23] = 1 });
        // 4100
        k[4100] = Entry(
            new Dictionary<int, int> { [0] = 0, [1] = 1, [2] = 2, [3] = 2, [6] = 2, [7] = 2, [8] = 2, [9] = 2 },
            new Dictionary<int, int> { [0] = 0, [1] = 1, [2] = 2, [3] = 2, [6] = 2, [7] = 2, [8] = 2, [9] = 2 });
        // 4101
        k[4101] = Entry(
            new Dictionary<int, int> { [0] = 0, [1] = 1, [2] = 1, [6] = 1, [16] = 2, [25] = 2, [26] = 2, [27] = 2, [28] = 2, [29] = 2, [30] = 2 },
            new Dictionary<int, int> { [0] = 0, [1] = 1, [2] = 1, [6] = 1, [16] = 2, [25] = 2, [26] = 2, [27] = 2, [28] = 2, [29] = 2, [30] = 2 });
        // 4102
        k[4102] = Entry(
            new Dictionary<int, int> { [0] = 0, [1] = 1, [2] = 1, [3] = 1, [4] = 2, [5] = 2, [6] = 1, [7] = 1, [8] = 1, [9] = 1 },
            new Dictionary<int, int> { [0] = 0, [1] = 1, [2] = 1, [3] = 1, [4] = 2, [5] = 2, [6] = 1, [7] = 1, [8] = 1, [9] = 1 });
        // 4103
        k[4103] = Entry(
            new Dictionary<int, int> { [0] = 0, [1] = 1, [10] = 2, [15] = 2, [23] = 2 },
            new Dictionary<int, int> { [0] = 0, [1] = 1, [10] = 2, [15] = 2, [23] = 2 });
        // 4104
        k[4104] = Entry(
            new Dictionary<int, int> { [0] = 0, [1] = 1, [Bow] = 2, [13] = 1 },
            new Dictionary<int, int> { [0] = 0, [1] = 1, [Bow] = 2, [13] = 1 });
        // 4105
        k[4105] = Entry(
            new Dictionary<int, int> { [0] = 0, [1] = 0, [Bow] = 2, [14] = 1 },
            new Dictionary<int, int> { [0] = 0, [1] = 0, [Bow] = 2, [14] = 1 });
        // 4106
        k[4106] = Entry(
            new Dictionary<int, int> { [0] = 0, [8] = 1, [9] = 1, [10] = 1, [12] = 2, [23] = 1 },
            new Dictionary<int, int> { [0] = 0, [8] = 1, [9] = 1, [10] = 1, [12] = 2, [23] = 1 });
        // 4107
        k[4107] = Entry(
            new Dictionary<int, int> { [0] = 0, [1] = 1, [2] = 2, [3] = 2, [6] = 2, [7] = 2, [8] = 2, [9] = 2 },
            new Dictionary<int, int> { [0] = 0, [1] = 1, [2] = 2, [3] = 2, [6] = 2, [7] = 2, [8] = 2, [9] = 2 });
        // 4108
        k[4108] = Entry(
            new Dictionary<int, int> { [0] = 0, [1] = 1, [2] = 1, [3] = 1, [Bow] = 2 },
            new Dictionary<int, int> { [0] = 0, [1] = 1, [2] = 1, [3] = 1, [Bow] = 2 });
        // 4109
        k[4109] = Entry(
            new Dictionary<int, int> { [0] = 0, [1] = 1, [2] = 1, [3] = 1, [4] = 2, [5] = 2, [6] = 1, [7] = 1, [8] = 1, [9] = 1 },
            new Dictionary<int, int> { [0] = 0, [1] = 1, [2] = 1, [3] = 1, [4] = 2, [5] = 2, [6] = 1, [7] = 1, [8] = 1, [9] = 1 });
        // 4110
        k[4110] = Entry(
            new Dictionary<int, int> { [0] = 0, [1] = 1, [2] = 1, [3] = 1, [4] = 2, [5] = 2, [6] = 1, [7] = 1, [8] = 1 },
            new Dictionary<int, int> { [0] = 0, [1] = 1, [2] = 1, [3] = 1, [4] = 2, [5] = 2, [6] = 1, [7] = 1, [8] = 1 });
        // 4190
        k[4190] = Entry(
            new Dictionary<int, int> { [0] = 0, [1] = 2, [2] = 1, [6] = 1, [7] = 1, [8] = 1, [9] = 1, [10] = 1, [23] = 1 },
            new Dictionary<int, int> { [0] = 0, [1] = 1, [2] = 2, [6] = 2, [7] = 2, [8] = 2, [9] = 2, [10] = 2, [23] = 2 });
        // 4191
        k[4191] = Entry(
            new Dictionary<int, int> { [0] = 0, [1] = 2, [2] = 1, [6] = 1, [7] = 1, [8] = 1, [9] = 1, [10] = 1, [23] = 1 },
            new Dictionary<int, int> { [0] = 0, [1] = 1, [2] = 2, [6] = 2, [7] = 2, [8] = 2, [9] = 2, [10] = 2, [23] = 2 });
        // 4211
        k[4211] = Entry(
            new Dictionary<int, int> { [0] = 0, [1] = 1, [22] = 2 },
            new Dictionary<int, int> { [0] = 0, [1] = 1, [22] = 2 });
        // 4212
        k[4212] = Entry(
            new Dictionary<int, int> { [0] = 0, [1] = 1, [22] = 2 },
            new Dictionary<int, int> { [0] = 0, [1] = 1, [22] = 2 });
        // 4215
        k[4215] = Entry(
            new Dictionary<int, int> { [0] = 1, [17] = 1, [18] = 2, [19] = 2, [20] = 1, [21] = 2 },
            new Dictionary<int, int> { [0] = 1, [17] = 1, [18] = 2, [19] = 2, [20] = 1, [21] = 2 });
        // 4222
        k[4222] = Entry(
            new Dictionary<int, int> { [0] = 0, [1] = 1, [22] = 2 },
            new Dictionary<int, int> { [0] = 0, [1] = 1, [22] = 2 });
        // 4223
        k[4223] = Entry(
            new Dictionary<int, int> { [0] = 0, [1] = 1, [22] = 2 },
            new Dictionary<int, int> { [0] = 0, [1] = 1, [22] = 2 });
        // 4224
        k[4224] = Entry(
            new Dictionary<int, int> { [0] = 0, [1] = 1, [22] = 2 },
            new Dictionary<int, int> { [0] = 0, [1] = 1, [22] = 2 });
        // 4227
        k[4227] = Entry(
            new Dictionary<int, int> { [0] = 0, [1] = 1, [10] = 2, [23] = 2 },
            new Dictionary<int, int> { [0] = 0, [1] = 2, [10] = 1, [23] = 1 });
        // 4228
        k[4228] = Entry(
            new Dictionary<int, int> { [0] = 1, [17] = 1, [18] = 2, [19] = 2, [20] = 1, [21] = 2 },
            new Dictionary<int, int> { [0] = 1, [17] = 1, [18] = 2, [19] = 2, [20] = 1, [21] = 2 });
        // 4229
        k[4229] = Entry(
            new Dictionary<int, int> { [0] = 1, [17] = 1, [18] = 2, [19] = 2, [20] = 1, [21] = 2 },
            new Dictionary<int, int> { [0] = 1, [17] = 1, [18] = 2, [19] = 2, [20] = 1, [21] = 2 });
        // 4240
        k[4240] = Entry(
            new Dictionary<int, int> { [0] = 0, [1] = 1, [10] = 2, [23] = 2 },
            new Dictionary<int, int> { [0] = 0, [1] = 2, [10] = 1, [23] = 1 });
        // 4242
        k[4242] = Entry(
            new Dictionary<int, int> { [0] = 0, [1] = 1, [10] = 2, [23] = 2 },
            new Dictionary<int, int> { [0] = 0, [1] = 2, [10] = 1, [23] = 1 });
        // 4252
        k[4252] = Entry(
            new Dictionary<int, int> { [0] = 0, [1] = 1, [2] = 1, [3] = 1, [4] = 2, [5] = 2, [6] = 1, [7] = 1, [8] = 1, [9] = 1 },
            new Dictionary<int, int> { [0] = 0, [1] = 1, [2] = 1, [3] = 1, [4] = 2, [5] = 2, [6] = 1, [7] = 1, [8] = 1, [9] = 1 });
        // 4253
        k[4253] = Entry(
            new Dictionary<int, int> { [0] = 0, [1] = 1, [2] = 2, [3] = 2, [6] = 2, [7] = 2, [8] = 2, [9] = 2 },
            new Dictionary<int, int> { [0] = 0, [1] = 1, [2] = 2, [3] = 2, [6] = 2, [7] = 2, [8] = 2, [9] = 2 });
        // 4254
        k[4254] = Entry(
            new Dictionary<int, int> { [0] = 0, [1] = 1, [2] = 1, [6] = 1, [16] = 2, [25] = 2, [26] = 2, [27] = 2, [28] = 2, [29] = 2, [30] = 2 },
            new Dictionary<int, int> { [0] = 0, [1] = 1, [2] = 1, [6] = 1, [16] = 2, [25] = 2, [26] = 2, [27] = 2, [28] = 2, [29] = 2, [30] = 2 });
        // 4255
        k[4255] = Entry(
            new Dictionary<int, int> { [0] = 0, [1] = 1, [10] = 2, [23] = 2 },
            new Dictionary<int, int> { [0] = 0, [1] = 2, [10] = 1, [23] = 1 });
        // 4256
        k[4256] = Entry(
            new Dictionary<int, int> { [0] = 0, [8] = 1, [9] = 1, [10] = 1, [15] = 2, [23] = 1 },
            new Dictionary<int, int> { [0] = 0, [8] = 1, [9] = 1, [10] = 1, [15] = 2, [23] = 1 });
        // 4257
        k[4257] = Entry(
            new Dictionary<int, int> { [0] = 0, [1] = 1, [Bow] = 2 },
            new Dictionary<int, int> { [0] = 0, [1] = 1, [Bow] = 2 });
        // 4258
        k[4258] = Entry(
            new Dictionary<int, int> { [0] = 0, [1] = 1, [2] = 1, [3] = 1, [4] = 2, [5] = 2, [6] = 1, [7] = 1, [8] = 1, [9] = 1 },
            new Dictionary<int, int> { [0] = 0, [1] = 1, [2] = 1, [3] = 1, [4] = 2, [5] = 2, [6] = 1, [7] = 1, [8] = 1, [9] = 1 });
        // 4259
        k[4259] = Entry(
            new Dictionary<int, int> { [0] = 0, [1] = 1, [2] = 2, [3] = 2, [6] = 2, [7] = 2, [8] = 2, [9] = 2 },
            new Dictionary<int, int> { [0] = 0, [1] = 1, [2] = 2, [3] = 2, [6] = 2, [7] = 2, [8] = 2, [9] = 2 });
        // 4260
        k[4260] = Entry(
            new Dictionary<int, int> { [0] = 0, [1] = 1, [2] = 1, [3] = 1, [Bow] = 2 },
            new Dictionary<int, int> { [0] = 0, [1] = 1, [2] = 1, [3] = 1, [Bow] = 2 });
        // 4261
        k[4261] = Entry(
            new Dictionary<int, int> { [0] = 0, [1] = 1, [10] = 2, [15] = 2, [23] = 2 },
            new Dictionary<int, int> { [0] = 0, [1] = 1, [10] = 2, [15] = 2, [23] = 2 });
        // 4262
        k[4262] = Entry(
            new Dictionary<int, int> { [0] = 0, [8] = 1, [9] = 1, [10] = 1, [12] = 2, [23] = 1 },
            new Dictionary<int, int> { [0] = 0, [8] = 1, [9] = 1, [10] = 1, [12] = 2, [23] = 1 });
        // 4263
        k[4263] = Entry(
            new Dictionary<int, int> { [0] = 0, [1] = 1, [Bow] = 2, [13] = 1 },
            new Dictionary<int, int> { [0] = 0, [1] = 1, [Bow] = 2, [13] = 1 });
        // 4264
        k[4264] = Entry(
            new Dictionary<int, int> { [0] = 0, [1] = 0, [Bow] = 2, [14] = 1 },
            new Dictionary<int, int> { [0] = 0, [1] = 0, [Bow] = 2, [14] = 1 });
        // 4265
        k[4265] = Entry(
            new Dictionary<int, int> { [0] = 0, [1] = 1, [2] = 1, [3] = 1, [4] = 2, [5] = 2, [6] = 1, [7] = 1, [8] = 1, [9] = 1 },
            new Dictionary<int, int> { [0] = 0, [1] = 1, [2] = 1, [3] = 1, [4] = 2, [5] = 2, [6] = 1, [7] = 1, [8] = 1, [9] = 1 });
        // 4266
        k[4266] = Entry(
            new Dictionary<int, int> { [0] = 0, [1] = 1, [2] = 2, [3] = 2, [6] = 2, [7] = 2, [8] = 2, [9] = 2 },
            new Dictionary<int, int> { [0] = 0, [1] = 1, [2] = 2, [3] = 2, [6] = 2, [7] = 2, [8] = 2, [9] = 2 });
        // 4267
        k[4267] = Entry(
            new Dictionary<int, int> { [0] = 0, [1] = 1, [2] = 1, [6] = 1, [16] = 2, [25] = 2, [26] = 2, [27] = 2, [28] = 2, [29] = 2, [30] = 2 },
            new Dictionary<int, int> { [0] = 0, [1] = 1, [2] = 1, [6] = 1, [16] = 2, [25] = 2, [26] = 2, [27] = 2, [28] = 2, [29] = 2, [30] = 2 });
        // 4268
        k[4268] = Entry(
            new Dictionary<int, int> { [0] = 0, [1] = 1, [10] = 2, [23] = 2 },
            new Dictionary<int, int> { [0] = 0, [1] = 2, [10] = 1, [23] = 1 });
        // 4269
        k[4269] = Entry(
            new Dictionary<int, int> { [0] = 0, [8] = 1, [9] = 1, [10] = 1, [15] = 2, [23] = 1 },
            new Dictionary<int, int> { [0] = 0, [8] = 1, [9] = 1, [10] = 1, [15] = 2, [23] = 1 });
        // 4270
        k[4270] = Entry(
            new Dictionary<int, int> { [0] = 0, [1] = 1, [Bow] = 2 },
            new Dictionary<int, int> { [0] = 0, [1] = 1, [Bow] = 2 });
        // 4271
        k[4271] = Entry(
            new Dictionary<int, int> { [0] = 0, [1] = 1, [2] = 1, [3] = 1, [4] = 2, [5] = 2, [6] = 1, [7] = 1, [8] = 1, [9] = 1 },
            new Dictionary<int, int> { [0] = 0, [1] = 1, [2] = 1, [3] = 1, [4] = 2, [5] = 2, [6] = 1, [7] = 1, [8] = 1, [9] = 1 });
        // 4272
        k[4272] = Entry(
            new Dictionary<int, int> { [0] = 0, [1] = 1, [2] = 2, [3] = 2, [6] = 2, [7] = 2, [8] = 2, [9] = 2 },
            new Dictionary<int, int> { [0] = 0, [1] = 1, [2] = 2, [3] = 2, [6] = 2, [7] = 2, [8] = 2, [9] = 2 });
        // 4273
        k[4273] = Entry(
            new Dictionary<int, int> { [0] = 0, [1] = 1, [2] = 1, [3] = 1, [Bow] = 2 },
            new Dictionary<int, int> { [0] = 0, [1] = 1, [2] = 1, [3] = 1, [Bow] = 2 });
        // 4274
        k[4274] = Entry(
            new Dictionary<int, int> { [0] = 0, [1] = 1, [10] = 2, [15] = 2, [23] = 2 },
            new Dictionary<int, int> { [0] = 0, [1] = 1, [10] = 2, [15] = 2, [23] = 2 });
        // 4275
        k[4275] = Entry(
            new Dictionary<int, int> { [0] = 0, [8] = 1, [9] = 1, [10] = 1, [12] = 2, [23] = 1 },
            new Dictionary<int, int> { [0] = 0, [8] = 1, [9] = 1, [10] = 1, [12] = 2, [23] = 1 });
        // 4276
        k[4276] = Entry(
            new Dictionary<int, int> { [0] = 0, [1] = 1, [Bow] = 2, [13] = 1 },
            new Dictionary<int, int> { [0] = 0, [1] = 1, [Bow] = 2, [13] = 1 });
        // 4277
        k[4277] = Entry(
            new Dictionary<int, int> { [0] = 0, [1] = 0, [Bow] = 2, [14] = 1 },
            new Dictionary<int, int> { [0] = 0, [1] = 0, [Bow] = 2, [14] = 1 });
        // 4278
        k[4278] = Entry(
            new Dictionary<int, int> { [0] = 0, [1] = 1, [Bow] = 2 },
            new Dictionary<int, int> { [0] = 0, [1] = 1, [Bow] = 2 });
        // 4279
        k[4279] = Entry(
            new Dictionary<int, int> { [0] = 0, [1] = 1, [2] = 2, [3] = 2, [6] = 2, [7] = 2, [8] = 2, [9] = 2 },
            new Dictionary<int, int> { [0] = 0, [1] = 1, [2] = 2, [3] = 2, [6] = 2, [7] = 2, [8] = 2, [9] = 2 });
        // 4280
        k[4280] = Entry(
            new Dictionary<int, int> { [0] = 0, [1] = 1, [2] = 1, [3] = 1, [4] = 2, [5] = 2, [6] = 1, [7] = 1, [8] = 1, [9] = 1 },
            new Dictionary<int, int> { [0] = 0, [1] = 1, [2] = 1, [3] = 1, [4] = 2, [5] = 2, [6] = 1, [7] = 1, [8] = 1, [9] = 1 });
        // 4281
        k[4281] = Entry(
            new Dictionary<int, int> { [0] = 0, [1] = 1, [2] = 1, [3] = 1, [4] = 2, [5] = 2, [6] = 1, [7] = 1, [8] = 1 },
            new Dictionary<int, int> { [0] = 0, [1] = 1, [2] = 1, [3] = 1, [4] = 2, [5] = 2, [6] = 1, [7] = 1, [8] = 1 });
        // 4303
        k[4303] = Entry(
            new Dictionary<int, int> { [0] = 0, [1] = 1, [10] = 2, [23] = 2 },
            new Dictionary<int, int> { [0] = 0, [1] = 2, [10] = 1, [23] = 1 });
        // 4304
        k[4304] = Entry(
            new Dictionary<int, int> { [0] = 0, [1] = 1, [22] = 2 },
            new Dictionary<int, int> { [0] = 0, [1] = 1, [22] = 2 });
        // 4305
        k[4305] = Entry(
            new Dictionary<int, int> { [0] = 0, [1] = 1, [22] = 2 },
            new Dictionary<int, int> { [0] = 0, [1] = 1, [22] = 2 });
        // 4306
        k[4306] = Entry(
            new Dictionary<int, int> { [0] = 1, [17] = 1, [18] = 2, [19] = 2, [20] = 1, [21] = 2 },
            new Dictionary<int, int> { [0] = 1, [17] = 1, [18] = 2, [19] = 2, [20] = 1, [21] = 2 });
        // 4307
        k[4307] = Entry(
            new Dictionary<int, int> { [0] = 0, [1] = 2, [2] = 1, [6] = 1, [7] = 1, [8] = 1, [9] = 1, [10] = 1, [23] = 1 },
            new Dictionary<int, int> { [0] = 0, [1] = 1, [2] = 2, [6] = 2, [7] = 2, [8] = 2, [9] = 2, [10] = 2, [23] = 2 });
        // 4332
        k[4332] = Entry(
            new Dictionary<int, int> { [0] = 0, [1] = 1, [2] = 1, [3] = 1, [4] = 2, [5] = 2, [6] = 1, [7] = 1, [8] = 1, [9] = 1 },
            new Dictionary<int, int> { [0] = 0, [1] = 1, [2] = 1, [3] = 1, [4] = 2, [5] = 2, [6] = 1, [7] = 1, [8] = 1, [9] = 1 });
        // 4333
        k[4333] = Entry(
            new Dictionary<int, int> { [0] = 0, [1] = 1, [2] = 2, [3] = 2, [6] = 2, [7] = 2, [8] = 2, [9] = 2 },
            new Dictionary<int, int> { [0] = 0, [1] = 1, [2] = 2, [3] = 2, [6] = 2, [7] = 2, [8] = 2, [9] = 2 });
        // 4334
        k[4334] = Entry(
            new Dictionary<int, int> { [0] = 0, [1] = 1, [2] = 1, [6] = 1, [16] = 2, [25] = 2, [26] = 2, [27] = 2, [28] = 2, [29] = 2, [30] = 2 },
            new Dictionary<int, int> { [0] = 0, [1] = 1, [2] = 1, [6] = 1, [16] = 2, [25] = 2, [26] = 2, [27] = 2, [28] = 2, [29] = 2, [30] = 2 });
        // 4335
        k[4335] = Entry(
            new Dictionary<int, int> { [0] = 0, [1] = 1, [10] = 2, [23] = 2 },
            new Dictionary<int, int> { [0] = 0, [1] = 2, [10] = 1, [23] = 1 });
        // 4337
        k[4337] = Entry(
            new Dictionary<int, int> { [0] = 0, [1] = 1, [Bow] = 2 },
            new Dictionary<int, int> { [0] = 0, [1] = 1, [Bow] = 2 });
        // 4338
        k[4338] = Entry(
            new Dictionary<int, int> { [0] = 0, [1] = 1, [2] = 1, [3] = 1, [4] = 2, [5] = 2, [6] = 1, [7] = 1, [8] = 1, [9] = 1 },
            new Dictionary<int, int> { [0] = 0, [1] = 1, [2] = 1, [3] = 1, [4] = 2, [5] = 2, [6] = 1, [7] = 1, [8] = 1, [9] = 1 });
        // 4339
        k[4339] = Entry(
            new Dictionary<int, int> { [0] = 0, [1] = 1, [2] = 2, [3] = 2, [6] = 2, [7] = 2, [8] = 2, [9] = 2 },
            new Dictionary<int, int> { [0] = 0, [1] = 1, [2] = 2, [3] = 2, [6] = 2, [7] = 2, [8] = 2, [9] = 2 });
        // 4340
        k[4340] = Entry(
            new Dictionary<int, int> { [0] = 0, [1] = 1, [2] = 1, [3] = 1, [Bow] = 2 },
            new Dictionary<int, int> { [0] = 0, [1] = 1, [2] = 1, [3] = 1, [Bow] = 2 });
        // 4341
        k[4341] = Entry(
            new Dictionary<int, int> { [0] = 0, [1] = 1, [10] = 2, [15] = 2, [23] = 2 },
            new Dictionary<int, int> { [0] = 0, [1] = 1, [10] = 2, [15] = 2, [23] = 2 });
        // 4342
        k[4342] = Entry(
            new Dictionary<int, int> { [0] = 0, [8] = 1, [9] = 1, [10] = 1, [12] = 2, [23] = 1 },
            new Dictionary<int, int> { [0] = 0, [8] = 1, [9] = 1, [10] = 1, [12] = 2, [23] = 1 });
        // 4343
        k[4343] = Entry(
            new Dictionary<int, int> { [0] = 0, [1] = 1, [Bow] = 2, [13] = 1 },
            new Dictionary<int, int> { [0] = 0, [1] = 1, [Bow] = 2, [13] = 1 });
        // 4344
        k[4344] = Entry(
            new Dictionary<int, int> { [0] = 0, [1] = 0, [Bow] = 2, [14] = 1 },
            new Dictionary<int, int> { [0] = 0, [1] = 0, [Bow] = 2, [14] = 1 });
        // 4345
        k[4345] = Entry(
            new Dictionary<int, int> { [0] = 0, [1] = 1, [2] = 1, [3] = 1, [4] = 2, [5] = 2, [6] = 1, [7] = 1, [8] = 1, [9] = 1 },
            new Dictionary<int, int> { [0] = 0, [1] = 1, [2] = 1, [3] = 1, [4] = 2, [5] = 2, [6] = 1, [7] = 1, [8] = 1, [9] = 1 });
        // 4346
        k[4346] = Entry(
            new Dictionary<int, int> { [0] = 0, [1] = 1, [Bow] = 2 },
            new Dictionary<int, int> { [0] = 0, [1] = 1, [Bow] = 2 });
        // 4347
        k[4347] = Entry(
            new Dictionary<int, int> { [0] = 0, [1] = 1, [2] = 2, [3] = 2, [6] = 2, [7] = 2, [8] = 2, [9] = 2 },
            new Dictionary<int, int> { [0] = 0, [1] = 1, [2] = 2, [3] = 2, [6] = 2, [7] = 2, [8] = 2, [9] = 2 });
        // 4348
        k[4348] = Entry(
            new Dictionary<int, int> { [0] = 0, [1] = 1, [2] = 1, [3] = 1, [4] = 2, [5] = 2, [6] = 1, [7] = 1, [8] = 1 },
            new Dictionary<int, int> { [0] = 0, [1] = 1, [2] = 1, [3] = 1, [4] = 2, [5] = 2, [6] = 1, [7] = 1, [8] = 1 });

        // The finished dictionary becomes ActionsByJob. No other reference to it or to its inner
        // maps leaves this method, so every later read goes through AttackAction.
        return k;
    }
}
