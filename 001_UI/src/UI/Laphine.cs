/*
 * Loads three item-keyed lookup tables from a JSON resource on first use and hands them out by
 * item id. Each getter calls Carrega, which fills the static dictionaries once. The sintese and
 * upgrade sections are parsed in one try block, and reforma in a second block that reads the file
 * again, so a failure in one block keeps the other's results. An item id that is not in a table
 * yields null.
 */
using System.Collections.Generic;
using System.Text.Json;
using Godot;
using EvneVik.Core;

namespace EvneVik.UI;

/// <summary>
/// Tabelas de Laphine, lidas de <c>data/laphine.json</c>:
/// <c>sintese</c> (item -> refino min/max, quantos itens precisa e itens aceitos), <c>upgrade</c>
/// (item -> refino min/max, opcoes, se leva cartas, alvos e o refino resultante) e
/// <c>reforma</c> (item -> alvo -> { refino min/max, opcoes, cartas, vira, refino, limpa, materiais }).
/// </summary>
public static class Laphine
{
    /// <summary>
    /// Carrega overwrites Precisa, RefMin and RefMax from JSON, so these defaults only matter for
    /// instances built elsewhere.
    /// </summary>
    public sealed class Sintese { public int RefMin; public int Precisa = 1; public int RefMax = 20; public Dictionary<int, int> Itens = new(); }
    /// <summary>
    /// Refino stays null unless the JSON "refino" value is an array; then it holds that array's
    /// first two numbers as Min and Max.
    /// </summary>
    public sealed class Upgrade { public int RefMin; public int Opcoes; public bool Cartas; public (int Min, int Max)? Refino; public HashSet<int> Alvos = new(); public int RefMax = 20; }
    public sealed class Reforma { public int RefMin; public int Opcoes; public bool Cartas = true; public int Vira; public int MudaRefino; public bool Limpa; public List<(int Id, int Qtd)> Materiais = new(); public int RefMax = 20; }

    static Dictionary<int, Sintese> sintese;
    static Dictionary<int, Upgrade> upgrade;
    /// <summary>
    /// The outer key is the item id and the inner key is the target id, matching the nested JSON
    /// objects.
    /// </summary>
    static Dictionary<int, Dictionary<int, Reforma>> reformas; // item -> (alvo -> formula)

    public static Dictionary<int, Reforma> DaReforma(int item) { Carrega(); return reformas.GetValueOrDefault(item); }
    public static Sintese DaSintese(int item) { Carrega(); return sintese.GetValueOrDefault(item); }
    public static Upgrade DoUpgrade(int item) { Carrega(); return upgrade.GetValueOrDefault(item); }

    static void Carrega()
    {
        // sintese is assigned before the file check, so a missing or broken file leaves empty
        // tables for good and loading is never retried.
        if (sintese != null) return;
        sintese = new Dictionary<int, Sintese>();
        upgrade = new Dictionary<int, Upgrade>();
        reformas = new Dictionary<int, Dictionary<int, Reforma>>();
        string path = "res://data/laphine.json";
        if (!FileAccess.FileExists(path)) { Log.Warn("Tabela Laphine nao encontrada: " + path); return; }
        try
        {
            using var doc = JsonDocument.Parse(FileAccess.GetFileAsString(path));
            var raiz = doc.RootElement;
            // GetProperty throws on any missing key, and the catch keeps only the entries stored
            // before the failure; an error in sintese skips the whole upgrade section.
            foreach (var entrada in raiz.GetProperty("sintese").EnumerateObject())
            {
                var e = entrada.Value;
                var s = new Sintese { Precisa = e.GetProperty("precisa").GetInt32(), RefMin = e.GetProperty("refMin").GetInt32(),
                                      RefMax = e.GetProperty("refMax").GetInt32() };
                foreach (var it in e.GetProperty("itens").EnumerateObject())
                    s.Itens[int.Parse(it.Name)] = it.Value.GetInt32();
                // Keys are JSON property names parsed as ints, and a non-numeric name throws into
                // the catch.
                sintese[int.Parse(entrada.Name)] = s;
            }
            foreach (var entrada in raiz.GetProperty("upgrade").EnumerateObject())
            {
                var e = entrada.Value;
                var u = new Upgrade { RefMin = e.GetProperty("refMin").GetInt32(), RefMax = e.GetProperty("refMax").GetInt32(),
                                      Opcoes = e.GetProperty("opcoes").GetInt32(), Cartas = e.GetProperty("cartas").GetBoolean() };
                foreach (var a in e.GetProperty("alvos").EnumerateArray()) u.Alvos.Add(a.GetInt32());
                // The "refino" key must exist; a null value leaves Refino null, while [3, 5] gives
                // (3, 5).
                if (e.GetProperty("refino") is JsonElement r && r.ValueKind == JsonValueKind.Array)
                    u.Refino = (r[0].GetInt32(), r[1].GetInt32());
                upgrade[int.Parse(entrada.Name)] = u;
            }
        }
        catch (System.Exception ex) { Log.Warn("laphine.json: " + ex.Message); }

        try
        {
            using var doc = JsonDocument.Parse(FileAccess.GetFileAsString(path));
            // A file without "reforma" just leaves reformas empty and logs nothing.
            if (!doc.RootElement.TryGetProperty("reforma", out var refo)) return;
            foreach (var item in refo.EnumerateObject())
            {
                var db = new Dictionary<int, Reforma>();
                foreach (var alvo in item.Value.EnumerateObject())
                {
                    var e = alvo.Value;
                    var r = new Reforma { RefMin = e.GetProperty("refMin").GetInt32(), RefMax = e.GetProperty("refMax").GetInt32(),
                                          Opcoes = e.GetProperty("opcoes").GetInt32(), Cartas = e.GetProperty("cartas").GetBoolean(),
                                          Vira = e.GetProperty("vira").GetInt32(), MudaRefino = e.GetProperty("refino").GetInt32(),
                                          Limpa = e.GetProperty("limpa").GetBoolean() };
                    // Each material is a two-element array read as [id, quantity], so [7, 2]
                    // becomes (7, 2).
                    foreach (var m in e.GetProperty("materiais").EnumerateArray()) r.Materiais.Add((m[0].GetInt32(), m[1].GetInt32()));
                    db[int.Parse(alvo.Name)] = r;
                }
                // An item's targets are stored only after all of them parse, so an error drops
                // that item and every later one.
                reformas[int.Parse(item.Name)] = db;
            }
        }
        catch (System.Exception ex) { Log.Warn("laphine.json (reforma): " + ex.Message); }
    }
}
