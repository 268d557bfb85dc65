/*
 * Defines the runtime values the text interpreter works with: null is nil, bool is boolean, double
 * is number, string is string, and tables and functions are class instances. LuaTable keeps its
 * array and hash parts in one dictionary and normalizes numeric keys to double, so integer-like
 * keys of any numeric type share one entry. LuaUtil holds the conversion, truthiness and equality
 * rules that expression evaluation uses.
 */
using System.Globalization;

namespace EvneVik.Lua;

/// <summary>Tabela Lua: array + hash unificados num Dictionary.</summary>
public sealed class LuaTable
{
    /// <summary>
    /// Array entries are simply the keys 1.0, 2.0, ... in this dictionary.
    /// </summary>
    public readonly Dictionary<object, object?> Hash = new(LuaKeyComparer.Instance);

    public object? this[object key]
    {
        get
        {
            if (key == null) return null;
            key = Normalize(key);
            if (Hash.TryGetValue(key, out var v)) return v;
            // A missing key falls back to the metatable's __index only when __index is itself a
            // table. The lookup recurses, so chains of such tables are followed.
            if (Metatable?.Hash.TryGetValue("__index", out var ix) == true && ix is LuaTable t) return t[key];
            return null;
        }
        set
        {
            if (key == null) return;
            key = Normalize(key);
            // Assigning nil deletes the key, so the dictionary never stores null values. A nil key
            // is ignored on set and reads as nil.
            if (value == null) Hash.Remove(key); else Hash[key] = value;
        }
    }
    public LuaTable? Metatable;

    /// <summary>
    /// Counts consecutive keys from 1 and stops at the first gap, so a table with keys 1, 2 and 4
    /// has length 2. Each read rescans the table.
    /// </summary>
    public int Length
    {
        get
        {
            int n = 0;
            while (Hash.ContainsKey((double)(n + 1))) n++;
            return n;
        }
    }

    /// <summary>
    /// Converting int, long and float keys to double makes t[1] and t[1.0] the same entry.
    /// </summary>
    private static object Normalize(object k) => k switch
    {
        int i => (double)i, long l => (double)l, float f => (double)f, _ => k
    };

    /// <summary>
    /// Returns nil when the value is missing or is not a string.
    /// </summary>
    public string GetString(object key) => this[key] as string;

    private sealed class LuaKeyComparer : IEqualityComparer<object>
    {
        public static readonly LuaKeyComparer Instance = new();
        /// <summary>
        /// Doubles compare by value; everything else falls back to object.Equals.
        /// </summary>
        public new bool Equals(object a, object b) => a is double x && b is double y ? x == y : object.Equals(a, b);
        public int GetHashCode(object o) => o.GetHashCode();
    }
}

public abstract class LuaFunction
{
    public abstract object?[] Call(LuaState state, object?[] args);
}

public sealed class NativeFunction : LuaFunction
{
    private readonly Func<LuaState, object?[], object?[]> _fn;
    public readonly string Name;
    public NativeFunction(string name, Func<LuaState, object?[], object?[]> fn) { Name = name; _fn = fn; }
    public override object?[] Call(LuaState state, object?[] args) => _fn(state, args);
}

public sealed class LuaException : Exception
{
    public LuaException(string msg) : base(msg) { }
}

public static class LuaUtil
{
    public static readonly object?[] None = [];

    /// <summary>
    /// Only nil and false are falsy; 0 and the empty string count as true.
    /// </summary>
    public static bool Truthy(object v) => v != null && v is not false;

    public static string TypeName(object v) => v switch
    {
        null => "nil", bool => "boolean", double => "number", string => "string",
        LuaTable => "table", LuaFunction => "function", _ => "userdata"
    };

    /// <summary>
    /// Strings are trimmed first. "0x1F" parses as hex to 31 and "1e3" to 1000. An unparseable
    /// string, like any value that is neither string nor double, gives null.
    /// </summary>
    public static double? ToNumber(object v) => v switch
    {
        double d => d,
        string s when s.Trim() is var t => t.StartsWith("0x", StringComparison.OrdinalIgnoreCase)
            && long.TryParse(t[2..], System.Globalization.NumberStyles.HexNumber, CultureInfo.InvariantCulture, out long hx) ? hx
            : double.TryParse(t, System.Globalization.NumberStyles.Float, CultureInfo.InvariantCulture, out double dd) ? dd : null,
        _ => null
    };

    /// <summary>
    /// Any value not matched above prints as "function".
    /// </summary>
    public static string ToStr(object v) => v switch
    {
        null => "nil", bool b => b ? "true" : "false", double d => NumberToString(d),
        string s => s, LuaTable => "table", _ => "function"
    };

    /// <summary>
    /// Integral values below 1e15 print without a decimal part, so 3.0 gives "3". Other values use
    /// 14 significant digits, so 0.1 gives "0.1".
    /// </summary>
    public static string NumberToString(double d) =>
        d == Math.Floor(d) && Math.Abs(d) < 1e15 ? ((long)d).ToString(CultureInfo.InvariantCulture)
        : d.ToString("G14", CultureInfo.InvariantCulture);

    public static bool RawEquals(object a, object b)
    {
        // Nil equals only nil.
        if (a == null || b == null) return a == b;
        if (a is double x && b is double y) return x == y;
        return a.Equals(b);
    }
}
