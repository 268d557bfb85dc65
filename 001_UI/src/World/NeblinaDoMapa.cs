/*
 * Loads a fog table once from the virtual file system and turns each record into near and far
 * distances in Godot units, an RGB color and a density. Entrar looks up the entered map, or
 * MapaAjustes.NeblinaDe when that is set, and stores the result in Atual, which is null when the
 * map has no entry. Lookups normalize the name with ChaveDoMapa, but table keys are only
 * lowercased, so an entry matches only if it is written with the .rsw suffix.
 */
using System.Collections.Generic;
using System.Globalization;
using Godot;
using EvneVik.Core;

namespace EvneVik.World;

/// <summary>
/// Neblina por mapa (data/fogparametertable.txt: "mapa.rsw#Perto#Longe#0xRRGGBB#Densidade").
/// </summary>
public static class NeblinaDoMapa
{
    public readonly record struct Dados(float Perto, float Longe, Vector3 Cor, float Densidade);

    static readonly object sync = new();
    static Dictionary<string, Dados> tabela;

    /// <summary>Dados em coordenadas Godot: Perto/Longe ja sobre o fator de escala do mapa.</summary>
    public static Dados? Atual { get; private set; }
    const float Escala = 5f;

    public static void Entrar(string mapa)
    {
        Atual = Achar(MapaAjustes.NeblinaDe ?? mapa);
        if (Atual is { } n)
            Log.Info($"Neblina do mapa {mapa}: {n.Perto:0.#} a {n.Longe:0.#} celulas, cor {n.Cor}");
    }

    public static Dados? Achar(string mapa)
    {
        return Tabela().TryGetValue(ChaveDoMapa(mapa), out Dados d) ? d : null;
    }

    public static string ChaveDoMapa(string mapa)
    {
        string m = (mapa ?? "").Trim().ToLowerInvariant();
        if (m.EndsWith(".gat") || m.EndsWith(".rsw"))
            m = m[..^4];
        int o = m.LastIndexOf('@');
        if (o >= 4) m = m.Remove(o - 4, 3);
        return m + ".rsw";
    }

    static Dictionary<string, Dados> Tabela()
    {
        lock (sync)
        {
            // The table is assigned before loading, so a missing file or an exception leaves it
            // empty and the load is never retried.
            if (tabela != null) return tabela;
            tabela = [];
            try
            {
                byte[] b = Resources.Vfs.Read(@"data\fogparametertable.txt");
                if (b != null) Carregar(Core.Enc.Latin1.GetString(b));
                Log.Info($"fogParameterTable: {tabela.Count} mapas com neblina");
            }
            catch (System.Exception ex) { Log.Warn("fogParameterTable: " + ex.Message); }
            return tabela;
        }
    }
    static void Carregar(string texto)
    {
        var k = new List<string>(5);
        foreach (string raw in texto.Split('\n'))
        {
            // Only the text before the first '#' on a line counts, as one field. Lines without '#'
            // and fields starting with "//" are skipped, and every five collected fields form one
            // record.
            int h = raw.IndexOf('#');
            if (h < 0) continue;
            string lin = raw[..h].Trim();
            if (lin.StartsWith("//")) continue;
            k.Add(lin);
            if (k.Count < 5) continue;
            string mapa = k[0].ToLowerInvariant();
            // If near, far or color fails to parse, the five fields are dropped and collection
            // starts over.
            if (Numero(k[1]) is not { } p || Numero(k[2]) is not { } l || CorHex(k[3]) is not { } co)
            { k.Clear(); continue; }
            // The value is clamped to 0..1, mapped to 10..1500 and divided by Escala: 0.1 gives
            // (10 + 149) / 5 = 31.8.
            p = (10f + Mathf.Clamp(p, 0f, 1f) * 1490f) / Escala;
            l = (10f + Mathf.Clamp(l, 0f, 1f) * 1490f) / Escala;
            // Far stays at least one unit past near so the fog range never collapses. A density
            // that doesn't parse becomes 0.
            if (l < p + 1f) l = p + 1f;
            tabela[mapa] = new Dados(p, l, co, Numero(k[4]) ?? 0f);
            k.Clear();
        }
    }
    static float? Numero(string b) =>
        float.TryParse(b, NumberStyles.Float, CultureInfo.InvariantCulture, out float v) ? v : null;

    /// <summary>"0xFFDFFF" do parser; RGB normalizado em 0-1.</summary>
    static Vector3? CorHex(string b)
    {
        b = b.Trim();
        if (b.StartsWith("0x") || b.StartsWith("0X"))
            b = b[2..];
        if (!uint.TryParse(b, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out uint c))
            return null;
        // Example: 0xFFDFFF yields (1, 223/255, 1), about (1, 0.875, 1).
        return new Vector3((c >> 16 & 0xFF) / 255f, (c >> 8 & 0xFF) / 255f, (c & 0xFF) / 255f);
    }
}
