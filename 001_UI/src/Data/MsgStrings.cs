using System.Text.RegularExpressions;
using EvneVik.Core;
using EvneVik.Resources;

namespace EvneVik.Data;

/// <summary>As mensagens do cliente (data\msgstringtable.txt): a linha N é a mensagem N,
/// cada uma terminada por '#'.</summary>
public static class MsgStrings
{
    private static string[] _linhas;
    private static readonly Regex RxMsg = new(@"<MSG>(\d{1,9})(?:<INFO>(.*?)</INFO>)?</MSG>", RegexOptions.Compiled);

    /// <summary>Troca a tabela pelo texto dado (uma mensagem por linha).</summary>
    public static void Carregar(string texto)
        => _linhas = texto.Split('\n').Select(l => l.TrimEnd('\r')).Select(l => l.EndsWith('#') ? l[..^1] : l).ToArray();

    private static string[] Linhas
    {
        get
        {
            if (_linhas == null)
            {
                byte[] b = null;
                try { b = Vfs.Read(@"data\msgstringtable.txt"); } catch (System.Exception e) { Log.Warn("msgstringtable: " + e.Message); }
                Carregar(b != null ? Enc.Display.GetString(b) : "");
            }
            return _linhas;
        }
    }

    /// <summary>A mensagem <paramref name="id"/>; vazia se não existe.</summary>
    public static string Get(int id) => id >= 0 && id < Linhas.Length ? Linhas[id] : "";

    /// <summary>A mensagem com o primeiro %s/%d trocado por <paramref name="extra"/>.</summary>
    public static string Formatar(int id, string extra)
    {
        string m = Get(id);
        var p = Regex.Match(m, "%[0-9.]*[sdiu]");
        return p.Success ? m[..p.Index] + extra + m[(p.Index + p.Length)..] : m.Length > 0 ? m + " " + extra : "";
    }

    /// <summary>Troca as marcas &lt;MSG&gt;id&lt;/MSG&gt; (com &lt;INFO&gt; opcional) pelo texto da tabela.</summary>
    public static string Resolver(string s)
        => string.IsNullOrEmpty(s) || !s.Contains("<MSG>") ? s
            : RxMsg.Replace(s, m => m.Groups[2].Success ? Formatar(int.Parse(m.Groups[1].Value), m.Groups[2].Value) : Get(int.Parse(m.Groups[1].Value)));
}
