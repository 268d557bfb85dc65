namespace EvneVik.Data;

/// <summary>Nome do personagem pelo código (char id) gravado nos itens que alguém fez: pergunta ao
/// servidor uma vez por código (Perguntar) e guarda a resposta (Chegou).</summary>
public static class NomesPorCid
{
    /// <summary>
    /// Set by whoever sends the query to the server. While it is null nothing is asked, and the id
    /// is not marked as asked, so it will be asked once a hook is set.
    /// </summary>
    public static Action<uint>? Perguntar;
    private static readonly Dictionary<uint, string> Nomes = new();
    private static readonly HashSet<uint> Perguntados = new();

    /// <summary>O nome já conhecido; null enquanto a resposta não chega.</summary>
    public static string? Nome(uint cid)
    {
        // Read once so the check and the call below use the same delegate even if Perguntar
        // changes meanwhile.
        var perguntar = Perguntar;
        // Id 0 is never looked up or asked about.
        if (cid == 0) return null;
        lock (Nomes)
        {
            if (Nomes.TryGetValue(cid, out var nome)) return nome;
            // Add returns false for an id already asked, so each id is asked at most once. There
            // is no retry if the answer never comes.
            if (perguntar == null || !Perguntados.Add(cid)) return null;
        }
        // Called outside the lock, so sending the query does not hold up other callers.
        perguntar(cid);
        return null;
    }

    public static void Chegou(uint cid, string nome)
    {
        // Overwrites any earlier name. Perguntados is left as is, so the id is not asked again.
        lock (Nomes) Nomes[cid] = nome;
    }
}
