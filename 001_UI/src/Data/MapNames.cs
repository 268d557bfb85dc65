/*
 * Turns a map name into its display name, using data\mapnametable.txt read once from the VFS and
 * keyed by the lowercase name without .gat or .rsw; a map not in the table shows that normalized
 * name.
 */
using EvneVik.Core;
using EvneVik.Resources;

namespace EvneVik.Data;

/// <summary>Nome de exibição dos mapas, do data\mapnametable.txt do cliente
/// ("prontera.rsw#Prontera#"); mapa fora da tabela mostra o próprio nome.</summary>
public static class MapNames
{
    private static Dictionary<string, string>? _nomes;

    public static string Display(string map)
    {
        if (string.IsNullOrWhiteSpace(map)) return "";
        string id = Id(map);
        return Nomes().TryGetValue(id, out var nome) ? nome : id;
    }

    private static string Id(string map)
    {
        map = map.Trim().ToLowerInvariant();
        // Example: " Prontera.RSW" becomes "prontera", so .gat and .rsw names share one key.
        return map.EndsWith(".gat") || map.EndsWith(".rsw") ? map[..^4] : map;
    }

    private static Dictionary<string, string> Nomes()
    {
        if (_nomes != null) return _nomes;
        var d = new Dictionary<string, string>();
        var raw = Vfs.Read("data\\mapnametable.txt");
        // Returns an empty table without caching it, so a later call reads again.
        if (raw == null && Vfs.ClientDir == null) return d;   // VFS ainda fechado: tenta de novo depois
        if (raw != null)
            foreach (var linha in Enc.Latin1.GetString(raw).Split('\n'))
            {
                var p = linha.Trim().Split('#');
                // Skips comment lines and lines lacking a key or name; a repeated key keeps its
                // last name.
                if (p.Length >= 2 && p[0].Length > 0 && !p[0].StartsWith("//") && p[1].Trim().Length > 0)
                    d[Id(p[0])] = Enc.ToDisplay(p[1].Trim());
            }
        return _nomes = d;
    }
}
