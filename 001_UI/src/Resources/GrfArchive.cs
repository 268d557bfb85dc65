using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text;
using EvneVik.Core;

namespace EvneVik.Resources;

/// <summary>
/// Arquivo GRF 0x200 (ou o pacote Valviria.pkg) aberto para leitura. Cabeçalho de 0x2E bytes:
/// "Master of Magic", chave (14), offset da tabela (u32), semente (u32), contagem (u32, mais
/// semente + 7) e versão (u32). A tabela, em offset + 0x2E, vem em zlib (u32 tamanho comprimido,
/// u32 tamanho real); cada entrada: nome (CP949, termina em 0), comprimido, alinhado, real (u32),
/// marcas (u8) e offset (u32, a partir de 0x2E). Os nomes ficam no estilo Latin-1 de Enc e a
/// busca usa NormalizePath. Leituras por posição: pode ser lido de várias threads.
/// </summary>
public sealed class GrfArchive : IDisposable
{
    public const int Cabecalho = 0x2E;
    public const byte MarcaArquivo = 1, MarcaDesMisto = 2, MarcaDesCabeca = 4;
    private static readonly byte[] Assinatura = Encoding.ASCII.GetBytes("Master of Magic");

    /// <summary>Entrada da tabela; Offset já é a posição absoluta no arquivo.</summary>
    public readonly record struct Entry(long Offset, int CompressedSize, int AlignedSize, int RealSize, byte Flags);

    private readonly FileStream _arquivo;
    private readonly Dictionary<string, Entry> _entradas = new(StringComparer.Ordinal);
    private readonly bool _pacote;

    public string FilePath { get; }
    public uint Version { get; }
    public int Count => _entradas.Count;
    public IEnumerable<string> Names => _entradas.Keys;

    public GrfArchive(string path)
    {
        FilePath = path;
        _arquivo = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        try
        {
            var cab = new byte[Cabecalho];
            _arquivo.ReadExactly(cab, 0, (int)Math.Min(Cabecalho, _arquivo.Length));
            if (PacoteValviria.EhPacote(cab))
            {
                _pacote = true;
                Version = PacoteValviria.Versao;
                foreach (var (nome, e) in PacoteValviria.LerToc(_arquivo)) _entradas[NormalizePath(nome)] = e;
                return;
            }
            if (!cab.AsSpan(0, Assinatura.Length).SequenceEqual(Assinatura))
                throw new InvalidDataException("nao e um GRF");
            Version = BitConverter.ToUInt32(cab, 42);
            if (Version != 0x200) throw new InvalidDataException($"versao de GRF nao suportada: 0x{Version:X}");
            long tabela = BitConverter.ToUInt32(cab, 30) + (long)Cabecalho;
            int total = (int)(BitConverter.ToUInt32(cab, 38) - BitConverter.ToUInt32(cab, 34) - 7);
            var tam = Ler(tabela, 8);
            var dados = Descomprimir(Ler(tabela + 8, BitConverter.ToInt32(tam, 0)), BitConverter.ToInt32(tam, 4));
            for (int pos = 0, n = 0; n < total && pos < dados.Length; n++)
            {
                int fim = Array.IndexOf(dados, (byte)0, pos);
                string nome = Enc.Latin1.GetString(dados, pos, fim - pos);
                pos = fim + 1;
                var e = new Entry(BitConverter.ToUInt32(dados, pos + 13) + (long)Cabecalho, BitConverter.ToInt32(dados, pos),
                    BitConverter.ToInt32(dados, pos + 4), BitConverter.ToInt32(dados, pos + 8), dados[pos + 12]);
                pos += 17;
                // pastas e entradas cifradas em DES ficam de fora: o VFS procura em outro lugar
                if ((e.Flags & MarcaArquivo) != 0 && (e.Flags & (MarcaDesMisto | MarcaDesCabeca)) == 0)
                    _entradas[NormalizePath(nome)] = e;
            }
        }
        catch { _arquivo.Dispose(); throw; }
    }

    /// <summary>Caminho RO na forma de busca: '\' como separador, sem barras repetidas nem no
    /// começo, e só as letras ASCII em minúsculas (os bytes CP949 ficam como estão).</summary>
    public static string NormalizePath(string path)
    {
        var sb = new StringBuilder(path.Length);
        bool segundo = false;   // o byte depois de um primeiro byte CP949 (0x81–0xFE)
        foreach (char c in path)
        {
            char d = c == '/' ? '\\' : c is >= 'A' and <= 'Z' && !segundo ? (char)(c + 32) : c;
            segundo = !segundo && c is >= '\x81' and <= '\xFE';
            if (d == '\\' && (sb.Length == 0 || sb[^1] == '\\')) continue;
            sb.Append(d);
        }
        return sb.ToString();
    }

    public bool Contains(string path) => _entradas.ContainsKey(NormalizePath(path));

    /// <summary>Tamanho real (descomprimido) do arquivo; -1 se não estiver no arquivo.</summary>
    public int SizeOf(string path) => _entradas.TryGetValue(NormalizePath(path), out var e) ? e.RealSize : -1;

    /// <summary>Conteúdo do arquivo, descomprimido; null se não estiver no arquivo.</summary>
    public byte[]? Read(string path)
    {
        if (!_entradas.TryGetValue(NormalizePath(path), out var e)) return null;
        var cru = Ler(e.Offset, Math.Max(e.AlignedSize, e.CompressedSize));
        return _pacote ? PacoteValviria.LerArquivo(cru, e) : Descomprimir(cru, e.RealSize);
    }

    private byte[] Ler(long offset, int tamanho)
    {
        var b = new byte[tamanho];
        for (int lidos = 0, n; lidos < tamanho; lidos += n)
            if ((n = RandomAccess.Read(_arquivo.SafeFileHandle, b.AsSpan(lidos), offset + lidos)) <= 0)
                throw new EndOfStreamException("GRF truncado");
        return b;
    }

    private static byte[] Descomprimir(byte[] dados, int tamanho)
    {
        var saida = new byte[tamanho];
        using var z = new ZLibStream(new MemoryStream(dados), CompressionMode.Decompress);
        z.ReadExactly(saida);
        return saida;
    }

    public void Dispose() => _arquivo.Dispose();
}
