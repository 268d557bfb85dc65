using System;
using System.Collections.Generic;
using System.Linq;
using EvneVik.Core;

namespace EvneVik.Game;

/// <summary>Server-backed friend list.</summary>
public static class Friends
{
    public static readonly Dictionary<uint, FriendInfo> List = new();
    /// <summary>Class icon per char id; filled from "&lt;AMG&gt;cid:class,..." messages.</summary>
    public static readonly Dictionary<uint, int> Classes = new();
    /// <summary>Class icon per char name; filled from "&lt;CLS&gt;class:name" messages.</summary>
    public static readonly Dictionary<string, int> ClassePorNome = new(StringComparer.OrdinalIgnoreCase);
    public static event Action Changed;

    public static Action<string> Add;       // Friend UI -> client: invite by name
    public static Action<FriendInfo> Remove;
    /// <summary>Ask the server for every friend's class.</summary>
    public static Action PedirClasses;
    /// <summary>Ask the server for the class of one friend, by name.</summary>
    public static Action<string> PedirClassePorNome;

    /// <summary>Intercepts the two class messages; true if the text was one of them.
    /// "&lt;CLS&gt;class:name" files one class under a name, "&lt;AMG&gt;cid:class,..." files classes under char ids.</summary>
    public static bool MensagemClasse(string texto)
    {
        // A "<CLS>" message is always consumed and fires Changed, even when it holds no valid
        // class.
        if (texto is { } c && c.StartsWith("<CLS>"))
        {
            int dois = c.IndexOf(':');
            // The colon must come after the five-character prefix with at least one digit before
            // it. For example, "<CLS>12:Ana" has its colon at index 7, so class 12 is filed under
            // "Ana". Name lookup ignores case.
            if (dois > 5 && int.TryParse(c.Substring(5, dois - 5), out int cid)) ClassePorNome[c.Substring(dois + 1).Trim()] = cid;
            OnChanged();
            return true;
        }
        if (texto is not { } s || !s.StartsWith("<AMG>")) return false;
        // Malformed pairs are skipped silently. A repeated char id keeps the last class given.
        foreach (string par in s.Substring(5).Split(',', StringSplitOptions.RemoveEmptyEntries))
        {
            string[] cc = par.Split(':');
            if (cc.Length == 2 && uint.TryParse(cc[0], out uint cid2) && int.TryParse(cc[1], out int classe)) Classes[cid2] = classe;
        }
        OnChanged();
        return true;
    }

    private static void OnChanged() => SafeEvents.Invoke(Changed);

    private static string Nome(byte[] d, int a) => Enc.ToDisplay(new BinReader(d, a).FixedString(24));

    /// <summary>Online first, then alphabetical.</summary>
    public static IEnumerable<FriendInfo> Ordered => List.Values.OrderByDescending(c => c.Online).ThenBy(c => c.Name);

    public static void ParseList(byte[] d)   // HC_FRIENDS_LIST: u16 len, u16 count, then 32B friends
    {
        // This snapshot must be taken before Clear, or every friend would come back offline.
        var onlineBefore = List.Values.Where(c => c.Online).Select(c => c.Cid).ToHashSet();
        List.Clear();
        // Skips the 4-byte header and ignores its count. Each 32-byte record holds aid at +0, cid
        // at +4 and a 24-byte name at +8. A trailing partial record is dropped.
        for (int i = 4; i + 32 <= d.Length; i += 32)
        {
            var f = new FriendInfo { Aid = BitConverter.ToUInt32(d, i), Cid = BitConverter.ToUInt32(d, i + 4), Name = Nome(d, i + 8) };
            // Online state carries over from the previous list.
            f.Online = onlineBefore.Contains(f.Cid);
            List[f.Cid] = f;
        }
        OnChanged();
    }

    public static FriendInfo ParseState(byte[] d)   // HC_FRIENDS_STATE: cid, state, name
    {
        // Layout is aid at 2, cid at 6, state byte at 10 and name at 11. An unknown cid creates a
        // new entry.
        uint cid = BitConverter.ToUInt32(d, 6);
        if (!List.TryGetValue(cid, out var f)) List[cid] = f = new FriendInfo { Aid = BitConverter.ToUInt32(d, 2), Cid = cid };
        // Only state 0 means online.
        f.Online = d[10] == 0;
        string n = Nome(d, 11);
        // An empty name keeps the one already known.
        if (n.Length > 0) f.Name = n;
        OnChanged();
        return f;
    }

    public static void Added(uint aid, uint cid, string name)   // ZC_ADD_FRIENDS_LIST
    {
        // Replaces any existing entry for this cid and marks it online.
        List[cid] = new FriendInfo { Aid = aid, Cid = cid, Name = name, Online = true };
        OnChanged();
    }

    public static void Removed(uint cid)
    {
        // Changed fires only if the cid was present.
        if (List.Remove(cid)) OnChanged();
    }

    public static void Clear() { List.Clear(); OnChanged(); }
}
