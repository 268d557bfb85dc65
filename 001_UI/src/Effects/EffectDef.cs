/*
 * Provides read-only, type-tolerant accessors over JSON effect definitions, where a missing key or
 * a value of the wrong kind yields a default or null instead of throwing. EffectDef reads its
 * "type" string once at construction and wraps nested object arrays as further EffectDef instances
 * through Defs. SkillEffectDef reads skill fields and turns numeric or string ids into strings.
 */
using System.Collections.Generic;
using System.Text.Json;

namespace EvneVik.Effects;

/// Wrapper JsonElement com acessores tipo dict
public sealed class EffectDef
{
    /// <summary>
    /// A JsonElement is valid only while its owning JsonDocument is not disposed, so that document
    /// must outlive this wrapper.
    /// </summary>
    private readonly JsonElement json;
    public readonly string Type;

    public EffectDef(JsonElement e) { json = e; Type = S("type")!; }

    /// <summary>
    /// A JSON null counts as absent, while false, 0 and "" count as present.
    /// </summary>
    public bool Has(string k) => json.TryGetProperty(k, out var v) && v.ValueKind != JsonValueKind.Null;
    /// <summary>
    /// Booleans become 1 or 0; strings, objects and missing keys give def, so "3" as a string
    /// returns def.
    /// </summary>
    public double N(string k, double def = 0) => json.TryGetProperty(k, out var v) ? v.ValueKind switch
    {
        JsonValueKind.Number => v.GetDouble(),
        JsonValueKind.True => 1,
        JsonValueKind.False => 0,
        _ => def,
    } : def;
    /// <summary>
    /// An empty array is true, while an empty string, 0, null and objects are false.
    /// </summary>
    public bool Truthy(string k) => json.TryGetProperty(k, out var v) && v.ValueKind switch
    {
        JsonValueKind.True => true,
        JsonValueKind.Number => v.GetDouble() != 0,
        JsonValueKind.String => v.GetString()!.Length > 0,
        JsonValueKind.Array => true,
        _ => false,
    };
    public string? S(string k) => json.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
    /// <summary>
    /// Non-number elements are dropped, e.g. [1,"a",2] gives [1,2]; a missing key or a non-array
    /// gives null.
    /// </summary>
    public double[]? Arr(string k)
        => json.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.Array
            ? System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Select(
                System.Linq.Enumerable.Where(v.EnumerateArray(), x => x.ValueKind == JsonValueKind.Number),
                x => x.GetDouble()))
            : null;
    /// <summary>
    /// Never returns null; non-object items are skipped, and a missing key gives an empty list.
    /// </summary>
    public List<EffectDef> Defs(string k)
    {
        var l = new List<EffectDef>();
        if (json.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.Array)
            foreach (var e in v.EnumerateArray())
                if (e.ValueKind == JsonValueKind.Object) l.Add(new EffectDef(e));
        return l;
    }
    /// <summary>
    /// Returns null when the key is missing, unlike Defs; non-string items are dropped.
    /// </summary>
    public string[]? StrArr(string k)
    {
        if (!json.TryGetProperty(k, out var v) || v.ValueKind != JsonValueKind.Array) return null;
        var l = new List<string>();
        foreach (var e in v.EnumerateArray())
            if (e.ValueKind == JsonValueKind.String) l.Add(e.GetString()!);
        return l.ToArray();
    }
}

/// Campos da referência de efeitos por skill
public sealed class SkillEffectDef
{
    private readonly JsonElement json;
    public SkillEffectDef(JsonElement e) { json = e; }

    // id pode vir como número ou como string; ambos viram string
    public System.Collections.Generic.IEnumerable<string> Ids(string field)
    {
        // A missing key or a non-array value yields an empty sequence.
        if (!json.TryGetProperty(field, out var v) || v.ValueKind != JsonValueKind.Array) yield break;
        foreach (var e in v.EnumerateArray())
            yield return IdTexto(e);
    }
    /// <summary>
    /// Numbers are truncated through a long cast, e.g. 12.7 gives "12"; strings pass through
    /// unchanged.
    /// </summary>
    private static string IdTexto(JsonElement e)
        => e.ValueKind == JsonValueKind.Number
            ? ((long)e.GetDouble()).ToString()
            : e.GetString()!;
    /// <summary>
    /// Only JSON numbers count; booleans give 0, unlike EffectDef.N.
    /// </summary>
    public double Num(string field)
        => json.TryGetProperty(field, out var v) && v.ValueKind == JsonValueKind.Number ? v.GetDouble() : 0;
    /// <summary>
    /// Only a literal true counts; 1 or "true" give false.
    /// </summary>
    public bool Flag(string field)
        => json.TryGetProperty(field, out var v) && v.ValueKind == JsonValueKind.True;
    public bool Has(string field) => json.TryGetProperty(field, out var v) && v.ValueKind != JsonValueKind.Null;
}
