using Godot;

namespace EvneVik.World;

/// <summary>
/// Passagens que ligam um mapa ao seguinte de forma transparente, sem tela de
/// carregamento. Lidas de <c>portais.txt</c> (<c>origem → destino</c>, área em volta do ponto de entrada).
/// </summary>
public static class MapPortals
{
    /// <summary>Uma passagem: pisar (ou passar dentro de um raio de) <c>X/Y</c> em
    /// <c>Map</c>, com folga <c>SpanX/SpanY</c>, leva a mapa <c>Dest</c> sem transição.</summary>
    public readonly record struct Portal(string Map, int X, int Y, int SpanX, int SpanY, string Dest);

    private static Dictionary<string, List<Portal>>? byMap;

    public static IReadOnlyList<Portal> For(string map)
    {
        Load();
        // Looks up with the same normalisation used for the file's keys, so "Prt_Fild01.gat" finds
        // "prt_fild01".
        return byMap!.TryGetValue(Norm(map), out var l) ? l : Array.Empty<Portal>();
    }

    /// <summary>Normaliza para a chave do <c>portais.txt</c>: minúsculo, sem
    /// extensão.</summary>
    public static string Norm(string map) => (map ?? "").Replace(".gat", "").Replace(".rsw", "").ToLowerInvariant();

    /// <summary>No mapa e dentro do raio de alguma passagem?</summary>
    public static bool IsSeamless(string map, float x, float y)
    {
        foreach (var p in For(map))
            if (Mathf.Abs(x - p.X) <= p.SpanX + 1 && Mathf.Abs(y - p.Y) <= p.SpanY + 1) return true;
        return false;
    }

    /// <summary>Carrega e indexa <c>portais.txt</c> na 1ª chamada (<c>map,x,y,sx,sy,dest</c>).</summary>
    private static void Load()
    {
        if (byMap != null) return;
        // Set before reading, so a missing or empty file leaves an empty index and is not retried.
        byMap = new();
        var raw = EvneVik.Data.ClientData.ReadTable("portais.txt", null);
        if (raw == null) return;
        int n = 0;
        foreach (var ln in EvneVik.Core.Enc.Latin1.GetString(raw).Split('\n'))
        {
            // Trim also drops the '\r' left by splitting CRLF text on '\n'.
            var t = ln.Trim();
            if (t.Length == 0 || t.StartsWith("//")) continue;
            var f = t.Split(','); // map, x, y, spanx, spany, dest
            // Lines with fewer than six fields or non-integer numbers are skipped without a
            // warning.
            if (f.Length < 6 || !int.TryParse(f[1], out var x) || !int.TryParse(f[2], out var y)
                || !int.TryParse(f[3], out var sx) || !int.TryParse(f[4], out var sy)) continue;
            var map = Norm(f[0]); var dest = Norm(f[5]);
            // Duplicate lines for one map are all kept, in file order.
            if (!byMap.TryGetValue(map, out var list)) byMap[map] = list = new();
            list.Add(new Portal(map, x, y, sx, sy, dest));
            n++;
        }
        if (n > 0) EvneVik.Core.Log.Info($"Passagens entre mapas: {n}");
    }
}
