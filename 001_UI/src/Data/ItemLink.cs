using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;
using EvneVik.Game;

namespace EvneVik.Data;

/// <summary>Itens e lugares citados no chat. Na rede o item vai como
/// &lt;ITEML&gt;id%refino'grau(carta...&lt;/ITEML&gt; (números em base 62); no campo de texto
/// aparece só "[Nome]", trocado pelo código ao enviar. Lugares vêm como
/// &lt;NAVI&gt;[Nome]&lt;INFO&gt;mapa,x,y,...&lt;/INFO&gt;&lt;/NAVI&gt;.</summary>
public static class ItemLink
{
    /// <summary>
    /// Digit order is 0-9, a-z, A-Z; index 38 is 'C'.
    /// </summary>
    private const string Digitos = "0123456789abcdefghijklmnopqrstuvwxyzABCDEFGHIJKLMNOPQRSTUVWXYZ";
    private static readonly Regex RxItem = new(@"<ITEML>([0-9a-zA-Z%'(]+)</ITEML>", RegexOptions.Compiled);
    private static readonly Regex RxNavi = new(@"<NAVI>(.*?)<INFO>(.*?)</INFO></NAVI>", RegexOptions.Compiled | RegexOptions.Singleline);
    /// <summary>Marcas "[Nome]" postas no campo de texto -> código do item.</summary>
    private static readonly Dictionary<string, string> _marcados = new();

    /// <summary>
    /// v must be zero or positive. At least one digit is always written, and the result is padded
    /// but never cut: B62(100, 6) = "00001C" because 100 = 1*62 + 38.
    /// </summary>
    private static string B62(long v, int largura)
    {
        var sb = new StringBuilder();
        do { sb.Insert(0, Digitos[(int)(v % 62)]); v /= 62; } while (v > 0);
        return sb.ToString().PadLeft(largura, '0');
    }

    private static long De62(string s)
    {
        long v = 0;
        // Inverse of B62: "1C" = 1*62 + 38 = 100.
        foreach (char c in s) v = v * 62 + Digitos.IndexOf(c);
        return v;
    }

    /// <summary>O código de rede do item: id, refino, grau e cartas.</summary>
    public static string Codigo(InvItem it)
    {
        var sb = new StringBuilder("<ITEML>").Append(B62(it.ItemId, 6));
        // Refine and grade are written only when above 0, in the order % then ', which is the
        // order the decoder expects.
        if (it.Refine > 0) sb.Append('%').Append(B62(it.Refine, 2));
        if (it.Grade > 0) sb.Append('\'').Append(B62(it.Grade, 2));
        // Trailing empty card slots are dropped. Empty slots before the last card stay, written as
        // 0, with negatives clamped. No cards gives fim = 0.
        int fim = Array.FindLastIndex(it.Cards, c => c > 0) + 1;
        for (int k = 0; k < fim; k++) sb.Append('(').Append(B62(Math.Max(0, it.Cards[k]), 6));
        return sb.Append("</ITEML>").ToString();
    }

    /// <summary>O item de um código (sem as marcas &lt;ITEML&gt;); null se não é um código válido.</summary>
    public static InvItem Decodificar(string codigo)
    {
        // Fixed widths: 6 digits for the id, 2 for refine and grade, at most 4 cards of 6. A value
        // that B62 wrote wider than this fails to match, and the result is null.
        var m = Regex.Match(codigo ?? "", @"^([0-9a-zA-Z]{6})(?:%([0-9a-zA-Z]{2}))?(?:'([0-9a-zA-Z]{2}))?((?:\([0-9a-zA-Z]{6}){0,4})$");
        if (!m.Success) return null;
        var it = new InvItem { ItemId = (int)De62(m.Groups[1].Value), Amount = 1, Identified = true };
        if (m.Groups[2].Success) it.Refine = (int)De62(m.Groups[2].Value);
        if (m.Groups[3].Success) it.Grade = (int)De62(m.Groups[3].Value);
        var cartas = m.Groups[4].Value.Split('(', System.StringSplitOptions.RemoveEmptyEntries);
        // Cards fill slots from 0 in order; the regex caps them at four.
        for (int i = 0; i < cartas.Length; i++) it.Cards[i] = (int)De62(cartas[i]);
        return it;
    }

    private static string Nome(InvItem it)
        => "[" + (it.Refine > 0 ? $"+{it.Refine} " : "") + ItemDb.DisplayName(it.ItemId, true) + "]";

    /// <summary>Marca visível do item para o campo de texto; lembra o código para o envio.</summary>
    public static string Marcar(InvItem it)
    {
        string marca = Nome(it);
        // Every mark is kept for later sends; two items with the same display name share one mark,
        // and the last one wins.
        _marcados[marca] = Codigo(it);
        return marca;
    }

    /// <summary>Texto digitado -> texto de rede: as marcas "[Nome]" viram o código do item.</summary>
    public static string AoEnviar(string texto)
    {
        // Any typed text equal to a remembered mark is replaced, whether or not it came from
        // Marcar.
        foreach (var (marca, codigo) in _marcados)
            texto = texto.Replace(marca, codigo);
        return texto;
    }

    /// <summary>Texto de rede -> texto simples: itens e lugares pelo nome.</summary>
    public static string ParaTexto(string texto)
    {
        // Text with no '<' cannot hold a code, so it is returned unchanged; null becomes "".
        if (string.IsNullOrEmpty(texto) || texto.IndexOf('<') < 0) return texto ?? "";
        // A code that fails to decode is left as it arrived.
        texto = RxItem.Replace(texto, m => Decodificar(m.Groups[1].Value) is { } it ? Nome(it) : m.Value);
        return RxNavi.Replace(texto, m => m.Groups[1].Value);
    }

    /// <summary>Texto de rede -> BBCode: itens viram links "item:código" na cor dada.</summary>
    public static string ParaBbcode(string texto, string cor)
    {
        if (string.IsNullOrEmpty(texto) || texto.IndexOf('<') < 0) return texto ?? "";
        texto = RxItem.Replace(texto, m => Decodificar(m.Groups[1].Value) is { } it
            ? $"[url=item:{m.Groups[1].Value}][color={cor}]{Nome(it).Replace("[", "[lb]")}[/color][/url]" : m.Value);
        return NaviParaBbcode(texto, cor);
    }

    /// <summary>&lt;NAVI&gt; -> link "navi:mapa,x,y" com o nome do lugar.</summary>
    public static string NaviParaBbcode(string texto, string cor)
        => string.IsNullOrEmpty(texto) ? texto ?? "" : RxNavi.Replace(texto, m =>
        {
            // With fewer than three fields only the place name is shown; fields after y are
            // ignored.
            var p = m.Groups[2].Value.Split(',');
            return p.Length < 3 ? m.Groups[1].Value : $"[url=navi:{p[0]},{p[1]},{p[2]}][color={cor}]{m.Groups[1].Value}[/color][/url]";
        });

    /// <summary>O item de um link clicado ("item:código"); null se o link é de outra coisa.</summary>
    public static InvItem DoLink(string link)
        => link != null && link.StartsWith("item:") ? Decodificar(link[5..]) : null;
}
