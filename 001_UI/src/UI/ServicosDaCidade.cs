using System;
using System.Collections.Generic;
using EvneVik.Core;

namespace EvneVik.UI;

// Mapeia o titulo de um NPC a um nome de icone de servico.
//
// Matching por substring (pt-BR/EN). Ordem importa - lojas especificas antes da generica.
public static class ServicosDaCidade
{
    // icone -> palavras-chave. Ordem = prioridade.
    static readonly (string Icone, string[] Chave)[] Tabela =
    {
        ("kafra",      new[] { "kafra" }),
        ("style",      new[] { "estilista", "stylist", "cabeleireir" }),
        ("smithy",     new[] { "ferreiro", "refinad", "refiner", "blacksmith", "forjad", "mestre ferreiro" }),
        ("weaponshop", new[] { "vendedor de armas", "loja de armas", "weapon dealer", "weapon merchant",
                               "weapon shop", "armeiro" }),
        ("armorshops", new[] { "vendedor de armaduras", "loja de armaduras", "armor dealer", "armor merchant",
                               "armor shop" }),
        ("store",      new[] { "ferramenta", "tool dealer", "tool merchant", "tool shop",
                               "loja de itens", "mercador de itens", "vendedor de itens",
                               "item merchant", "item dealer" }),
        ("inn",        new[] { "pousada", "estalagem", "innkeeper", "hotel" }),
        ("guide",      new[] { "guia", "guide" }),
        ("warp",       new[] { "teleportador", "warper", "teletransport" }),
    };

    static bool Bate(string t, string chave)
    {
        // This is an ordinal, case-sensitive search. Callers pass lowercased text, so table
        // keywords must be lowercase too.
        int i = t.IndexOf(chave, StringComparison.Ordinal);
        if (i < 0) return false;
        // 'guia'/'guide' colidem em substring com palavras comuns (distrito, guide stone, guided...):
        // exige que nao seja de uma palavra maior. Resto segue substring pra pegar variacao de idioma
        // (refinador/refinad/refiner).
        if (chave == "guia" || chave == "guide")
        {
            // Only the first occurrence is checked. Start or end of text, or a non-letter next to
            // the match, counts as a word boundary.
            bool antes = i == 0 || !char.IsLetter(t[i - 1]);
            bool depois = i + chave.Length >= t.Length || !char.IsLetter(t[i + chave.Length]);
            return antes && depois;
        }
        return true;
    }

    // nomeCru = titulo cru (com #tag). Null se nao for servico conhecido.
    public static string Icone(string nomeCru)
    {
        if (string.IsNullOrEmpty(nomeCru)) return null;
        // Null results are cached as well, so unknown titles are not matched again.
        if (cache.TryGetValue(nomeCru, out var v)) return v;
        string nome = Enc.ToDisplay(nomeCru);
        // Anything from '#' on is dropped before matching, so "Kafra#2" becomes "kafra".
        string t = nome.Split('#')[0].ToLowerInvariant();

        string found = null;
        // The first table row with any matching keyword wins, even if later rows would also match.
        foreach (var (icone, chaves) in Tabela)
        {
            foreach (var c in chaves)
            {
                if (Bate(t, c)) { found = icone; break; }
            }
            if (found != null) break;
        }
        // "Inn" sozinho - so quando o titulo for basicamente a propria palavra
        if (found == null && (t == "inn" || t.EndsWith(" inn") || t.StartsWith("inn ")))
            found = "inn";

        // Clearing the whole cache past 4000 entries keeps memory bounded. Afterwards titles are
        // simply recomputed.
        if (cache.Count > 4000) cache.Clear();
        return cache[nomeCru] = found;
    }

    static readonly Dictionary<string, string> cache = new();
}
