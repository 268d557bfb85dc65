using System;
using System.Collections.Concurrent;
using System.IO;
using System.Text;
using EvneVik.Core;

namespace EvneVik.Resources;

/// <summary>
/// Nomes dos arquivos soltos da pasta do client: Load indexa a pasta data\ pela forma de busca
/// do GRF (bytes CP949 no estilo Latin-1, ver GrfArchive.NormalizePath), seja o nome em coreano,
/// em outra caixa ou ilegível (bytes CP949 lidos como Windows-1252). DiskPath devolve o caminho
/// relativo que existe no disco ou, para um arquivo novo, a pasta já existente mais o resto em coreano.
/// </summary>
public static class FileNames
{
    private static readonly ConcurrentDictionary<string, string> Indice = new(StringComparer.Ordinal);
    private static Encoding? _cp949Estrito;
    internal static Encoding Cp949Estrito => _cp949Estrito ??= Encoding.GetEncoding(Enc.Cp949.CodePage, EncoderFallback.ExceptionFallback, DecoderFallback.ExceptionFallback);

    public static void Load(string clientDir)
    {
        Indice.Clear();
        if (!Directory.Exists(clientDir)) return;
        foreach (var d in Directory.EnumerateDirectories(clientDir))
        {
            string nome = Path.GetFileName(d);
            if (!nome.Equals("data", StringComparison.OrdinalIgnoreCase)) continue;
            Indice.TryAdd("data", nome);
            Indexar(d, nome, "data");
        }
    }

    private static void Indexar(string pasta, string rel, string chave)
    {
        foreach (var p in Directory.EnumerateFileSystemEntries(pasta))
        {
            string nome = Path.GetFileName(p), r = rel + "\\" + nome, k = chave + "\\" + FormaGrf(nome);
            Indice.TryAdd(GrfArchive.NormalizePath(k), r);
            if (Directory.Exists(p)) Indexar(p, r, k);
        }
    }

    /// <summary>O nome do disco nos bytes do GRF: coreano em CP949, senão o ilegível em Windows-1252.</summary>
    private static string FormaGrf(string nome)
    {
        try { return Enc.Latin1.GetString(Cp949Estrito.GetBytes(nome)); }
        catch (EncoderFallbackException) { return Enc.Latin1.GetString(Enc.Display.GetBytes(nome)); }
    }

    /// <summary>Caminho relativo no disco (separador '\') do caminho RO. Com criar, o caminho
    /// de um arquivo que ainda não existe passa a valer nas próximas buscas.</summary>
    public static string DiskPath(string path, bool criar = false)
    {
        string k = GrfArchive.NormalizePath(path);
        if (Indice.TryGetValue(k, out var d)) return d;
        int corte = k.Length;
        string? inicio = null;
        while (corte > 0 && (corte = k.LastIndexOf('\\', corte - 1)) > 0)
            if (Indice.TryGetValue(k[..corte], out inicio)) break;
        d = inicio != null ? inicio + Enc.ToDiskPath(k[corte..]) : Enc.ToDiskPath(k);
        if (criar) Indice[k] = d;
        return d;
    }
}
