/*
 * Loads effect data from JSON files into static dictionaries keyed by effect name, skill id, unit
 * id and constant name, then answers lookups that return null, or a size of 1, when a key is
 * absent. Load reads the main file and then an optional extras file through the same Parse, so
 * extras entries replace main entries that share a key and leave the rest. Lookups made before
 * Load, or after the main file was not found, see empty dictionaries.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using Godot;
using EvneVik.Core;

namespace EvneVik.Effects;

/// <summary>
/// Carrega data/effects/effects.json e, se existir, data/effects/extras.json.
/// </summary>
public static class EffectDb
{
    private static readonly Dictionary<string, List<EffectDef>> Effects = new();
    private static readonly Dictionary<int, SkillEffectDef> SkillEffects = new();
    private static readonly Dictionary<int, string> UnitHeads = new();
    private static readonly Dictionary<string, int> Constants = new();
    /// <summary>skillActions: id numerico do efeito ou nome simbolico, por skill.</summary>
    private static readonly Dictionary<int, string> SkillActions = new();
    /// <summary>castSizes: tamanho direcional por nivel, por skill.</summary>
    private static readonly Dictionary<int, int[]> CastSizeBySkill = new();
    /// <summary>
    /// Stays null until the main file has been parsed, so it also backs Loaded and the early return
    /// in Load.
    /// </summary>
    private static JsonDocument _doc;
    private static JsonDocument _extras;

    public static bool Loaded => _doc != null;

    public static void Load()
    {
        // Makes repeated Load calls do nothing once the main file has been parsed.
        if (_doc != null) return;
        if (!FileAccess.FileExists("res://data/effects/effects.json"))
        {
            Log.Warn("Tabela de efeitos nao encontrada: res://data/effects/effects.json");
            return;
        }
        // The main parse has no try, so malformed JSON here throws out of Load; only extras errors
        // are caught and logged.
        _doc = JsonDocument.Parse(FileAccess.GetFileAsString("res://data/effects/effects.json"));
        Parse(_doc.RootElement);
        if (FileAccess.FileExists("res://data/effects/extras.json"))
        {
            try
            {
                _extras = JsonDocument.Parse(FileAccess.GetFileAsString("res://data/effects/extras.json"));
                // If this Parse throws partway through, the entries it already wrote stay in the
                // dictionaries.
                Parse(_extras.RootElement);
            }
            catch (Exception e) { Log.Warn("extras.json: " + e.Message); }
        }
        Log.Info($"Efeitos: {Effects.Count} efeitos, {SkillEffects.Count} skills, {UnitHeads.Count} unidades");
    }

    private static void Parse(JsonElement root)
    {
        // Each section is optional, and entries are assigned by key, so a later file replaces a
        // whole effect list rather than appending to it.
        if (root.TryGetProperty("effects", out var effects))
            foreach (var kv in effects.EnumerateObject())
            {
                var list = new List<EffectDef>();
                foreach (var el in kv.Value.EnumerateArray())
                    list.Add(new EffectDef(el));
                Effects[kv.Name] = list;
            }
        if (root.TryGetProperty("skills", out var skills))
            foreach (var kv in skills.EnumerateObject())
                if (int.TryParse(kv.Name, out int id))
                    SkillEffects[id] = new SkillEffectDef(kv.Value);
        if (root.TryGetProperty("units", out var units))
            foreach (var kv in units.EnumerateObject())
                if (int.TryParse(kv.Name, out int id))
                    UnitHeads[id] = kv.Value.ValueKind == JsonValueKind.Number
                        ? ((long)kv.Value.GetDouble()).ToString()
                        : kv.Value.GetString();
        if (root.TryGetProperty("castSizes", out var castSizes))
            foreach (var kv in castSizes.EnumerateObject())
                if (int.TryParse(kv.Name, out int id))
                {
                    var sizes = new List<int>();
                    foreach (var el in kv.Value.EnumerateArray())
                        sizes.Add((int)el.GetDouble());
                    // An empty array stores nothing, so CastSize falls back to 1 for that skill.
                    if (sizes.Count > 0) CastSizeBySkill[id] = sizes.ToArray();
                }
        if (root.TryGetProperty("skillActions", out var sa))
            foreach (var kv in sa.EnumerateObject())
                if (int.TryParse(kv.Name, out int id))
                    SkillActions[id] = kv.Value.GetString();
        if (root.TryGetProperty("constants", out var consts))
            foreach (var kv in consts.EnumerateObject())
                if (kv.Value.ValueKind == JsonValueKind.Number)
                    Constants[kv.Name] = (int)kv.Value.GetDouble();
    }

    /// <summary>Efeito por chave ("render_casting", "sg_ko_spiral", "guild"...) ou null.</summary>
    public static List<EffectDef> Get(string key) =>
        key != null && Effects.TryGetValue(key, out var l) ? l : null;

    /// <summary>Definicao de efeito da skill ou null.</summary>
    public static SkillEffectDef Skill(int id) =>
        SkillEffects.TryGetValue(id, out var s) ? s : null;
    /// <summary>
    /// Returns the text stored for the unit id in the units section, or null.
    /// </summary>
    public static string Unit(int unitId) =>
        UnitHeads.TryGetValue(unitId, out var h) ? h : null;
    /// <summary>Acao da skill: id numerico de efeito ou nome simbolico, ou null.</summary>
    public static string SkillAction(int skill) =>
        SkillActions.TryGetValue(skill, out var a) ? a : null;

    /// <summary>Tamanho direcional da skill no nivel (1 se a skill nao tem tabela).</summary>
    public static int CastSize(int skill, int level)
    {
        if (!CastSizeBySkill.TryGetValue(skill, out var sizes)) return 1;
        // A level outside 1..Length uses the last entry; with sizes [1,3,5], level 2 gives 3,
        // while level 0 or 7 gives 5.
        return sizes[level >= 1 && level <= sizes.Length ? level - 1 : sizes.Length - 1];
    }

    /// <summary>Constante numerica como texto, ou null.</summary>
    public static string Const(string name) =>
        Constants.TryGetValue(name, out int v) ? v.ToString() : null;
}
