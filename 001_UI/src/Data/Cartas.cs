using System.Text;
using EvneVik.Core;
using EvneVik.Resources;
using EvneVik.UI;

namespace EvneVik.Data;

/// <summary>
/// Carta inserida na arma/armadura, equivalente ao CardName da tabela antiga
/// do cliente. A carta e gravada no item como um codigo numerico; este modulo
/// transforma o codigo no nome que vai na frente ou atras do nome do item no
/// inventario, na loja e no tooltip.
/// </summary>
public static class Cartas
{
    /// <summary>
    /// A null prefixos means "not loaded"; all three tables are created together, so the later '!'
    /// uses hold.
    /// </summary>
    private static Dictionary<int, string>? prefixos;
    private static HashSet<int>? sufixo;
    private static Dictionary<int, string>? ilustracoes;

    private static void Carregar()
    {
        if (prefixos != null) return;

        prefixos = new Dictionary<int, string>();
        ilustracoes = new Dictionary<int, string>();
        sufixo = new HashSet<int>();

        // Cards with an empty name never get an entry, so NomeComCartas never shows them.
        foreach (var (id, nome) in Ler(@"data\cardprefixnametable.txt"))
            if (nome.Length > 0)
                prefixos[id] = Enc.ToDisplay(nome);

        // Only the id matters here; a suffix card still needs a prefix name to appear at all.
        foreach (var (id, _) in Ler(@"data\cardpostfixnametable.txt"))
            sufixo.Add(id);

        foreach (var (id, img) in Ler(@"data\num2cardillustnametable.txt"))
            if (img.Length > 0)
                ilustracoes[id] = img;
    }

    private static IEnumerable<(int Id, string Valor)> Ler(string arquivo)
    {
        byte[]? bruto;
        // A read error counts as an absent file. The table stays empty and is never reloaded,
        // because prefixos is already set.
        try { bruto = Vfs.Read(arquivo); } catch { bruto = null; }
        if (bruto == null) { Core.Log.Warn("Tabela de cartas ausente: " + arquivo); yield break; }

        // Latin1 maps each byte to one char; the display conversion happens later, through
        // Enc.ToDisplay.
        string[] linhas = Encoding.Latin1.GetString(bruto).Split('\n');
        foreach (var bruta in linhas)
        {
            // Trim also removes the '\r' left by CRLF line ends.
            string t = bruta.Trim();
            if (t.Length == 0 || t.StartsWith("//")) continue;

            // For "123#Abc#" this gives id 123 and value "Abc"; a line without '#' gives "".
            string[] partes = t.Split('#');
            if (!int.TryParse(partes[0], out int id)) continue;
            yield return (id, partes.Length > 1 ? partes[1] : "");
        }
    }

    /// <summary>Caminho da ilustracao (moldura preta com a carta), ou null.</summary>
    public static string? Ilustracao(int id)
    {
        Carregar();
        return ilustracoes!.TryGetValue(id, out var img)
            ? LoginScreen.UiDir + "cardbmp\\" + img + ".bmp"
            : null;
    }

    /// <summary>
    /// Nome do item com suas cartas: as de prefixo vao antes do nome e as de
    /// sufixo depois; uma carta repetida aparece uma vez so, com "xN".
    /// Itens especiais (0xFE, 0xFF ou 0xFF00 no primeiro slot) nao levam
    /// cartas: os dois primeiros mostram o nome de quem os fez, quando ha.
    /// </summary>
    public static string NomeComCartas(string nome, int[]? cartas)
    {
        if (cartas == null) return nome;
        Carregar();

        // Especial: os slots 2 e 3 trazem o codigo do personagem de origem.
        if (cartas.Length > 0)
        {
            if (cartas[0] == 0xFE || cartas[0] == 0xFF || cartas[0] == 0xFF00)
            {
                // 0xFF00 never shows a creator, and fewer than 4 slots leaves no id to read.
                if (cartas.Length >= 4 && cartas[0] != 0xFF00)
                {
                    // Slot 2 supplies the low 16 bits and slot 3 the high: 0x5678 and 0x1234 give
                    // 0x12345678.
                    uint cid = (uint)((cartas[2] & 0xFFFF) | ((cartas[3] & 0xFFFF) << 16));
                    string? origem = NomesPorCid.Nome(cid);
                    if (!string.IsNullOrEmpty(origem)) return nome + " de " + origem;
                }
                return nome;
            }
        }

        var frente = new List<int>();
        var contagem = new Dictionary<int, int>();
        foreach (int id in cartas)
        {
            // Zero and negative slots are empty; cards without a prefix name are skipped.
            if (id <= 0 || !prefixos!.ContainsKey(id)) continue;
            // Keeps the order of first appearance, so repeats do not move a card.
            if (!contagem.ContainsKey(id)) frente.Add(id);
            contagem[id] = contagem.GetValueOrDefault(id) + 1;
        }
        if (frente.Count == 0) return nome;

        var pre = new StringBuilder();
        var pos = new StringBuilder();

        foreach (int id in frente)
        {
            string carta = prefixos![id];
            string rotulo = carta + (contagem[id] > 1 ? " x" + contagem[id] : "");

            // With prefix card A twice and suffix card B, the result is "A x2 Nome B".
            if (sufixo!.Contains(id)) pos.Append(' ').Append(rotulo);
            else pre.Append(rotulo).Append(' ');
        }

        return pre + nome + pos;
    }
}
