using System.IO;
using System.Text.RegularExpressions;

namespace EvneVik.Resources;

/// <summary>Conferência das paletas lidas (.pal, 256 cores RGBA) e as que faltam no GRF e são montadas de outra.</summary>
public static class PaletaGerada
{
    private static readonly Regex Indumentaria = new(@"^(.*)\\costume_(\d+)(\\.*)_\2\.pal$", RegexOptions.CultureInvariant);

    /// <summary>Devolve a paleta; curta ou de uma cor só (arquivo estragado) é erro.</summary>
    public static byte[] Conferir(string caminho, byte[] pal)
    {
        if (pal.Length < 1024) throw new InvalidDataException($"paleta curta ({pal.Length} bytes)");
        for (int i = 4; i < 1024; i++) if (pal[i] != pal[i & 3]) return pal;
        throw new InvalidDataException("paleta de uma cor so");
    }

    /// <summary>Paleta de indumentária ausente ("...\costume_N\nome_N.pal"): a mesma cor da paleta
    /// do corpo, sem a pasta e o sufixo da indumentária. Outros caminhos não se geram (null).</summary>
    public static byte[]? Gerar(string caminho)
    {
        var m = Indumentaria.Match(caminho);
        return m.Success ? ResourceCache.GetPalette(m.Groups[1].Value + m.Groups[3].Value + ".pal") : null;
    }
}
