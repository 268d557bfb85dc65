using System.IO;
using System.IO.Compression;
using System.Text;
using EvneVik.Core;

namespace EvneVik.Resources;

/// <summary>
/// client/Valviria.pkg — os arquivos do cliente num arquivo único. Formato (tudo little-endian):
///
///   [0x00] "LUMINIPK"         (8)
///   [0x08] versão            u32 = 2
///   [0x0C] offset do TOC     i64
///   [0x14] tamanho do TOC    i32
///
/// O TOC e cada arquivo vêm cifrados (Net.Guarda); o TOC e os arquivos com MarcaZlib
/// vêm também comprimidos em zlib.
/// </summary>
public static class PacoteValviria
{
    public const uint Versao = 2;
    /// <summary>
    /// 8 bytes of magic, plus 4 for the version, 8 for the TOC offset and 4 for the TOC size.
    /// </summary>
    public const int Cabecalho = 24;                      // o cabeçalho de 24 bytes

    public const byte
            MarcaArquivo = 1,
            MarcaZlib = 0x10,
            MarcaPacote = 0x20;

    public static readonly byte[] Magica = Encoding.ASCII.GetBytes("LUMINIPK");

    private const int
            TamanhoNonce = 12,
            TamanhoTag = 16;

    public static bool EhPacote(byte[] inicio) =>
            inicio.Length >= Magica.Length && inicio.AsSpan(0, Magica.Length).SequenceEqual(Magica);

    // a decifragem fica em Net.Guarda
    public static byte[] Decifrar(byte[] bloco)
    {
        // The nonce and tag alone take 28 bytes, so anything shorter is rejected before
        // decryption.
        if (bloco.Length < TamanhoNonce + TamanhoTag)
            throw new InvalidDataException("bloco do pacote curto demais");
        return Net.Guarda.PacoteAbrir(bloco);
    }

    // o TOC: nº de entradas e, por entrada, tamanho do nome (u16), nome (latin1), offset (i64),
    // tamanho guardado (i32), tamanho real (i32) e as marcas (u8)
    internal static Dictionary<string, GrfArchive.Entry> LerToc(FileStream stream)
    {
        var cab = new byte[Cabecalho];
        stream.Position = 0;
        stream.ReadExactly(cab);
        uint versao = BitConverter.ToUInt32(cab, 8);
        if (versao != Versao)
            throw new InvalidDataException($"versao do pacote nao suportada: {versao}");
        var offsetToc = BitConverter.ToInt64(cab, 12);
        var tocCifrado = new byte[BitConverter.ToInt32(cab, 20)];
        stream.Position = offsetToc;
        stream.ReadExactly(tocCifrado);
        // The TOC is always decompressed, and without a known size it is read to the end.
        var toc = Descomprimir(Decifrar(tocCifrado));
        var total = BitConverter.ToInt32(toc, 0);
        var pos = 4;
        // Math.Max keeps the capacity valid if total is negative. In that case the loop does
        // nothing.
        var entradas = new Dictionary<string, GrfArchive.Entry>(Math.Max(total, 16), StringComparer.Ordinal);
        for (var n = 0; n < total; n++)
        {
            var tamanhoNome = BitConverter.ToUInt16(toc, pos);
            pos += 2;
            // Each entry takes 19 bytes plus its name: a 20-byte name gives 39.
            var nome = Enc.Latin1.GetString(toc, pos, tamanhoNome);
            pos += tamanhoNome;
            var offset = BitConverter.ToInt64(toc, pos);
            pos += 8;
            var tamanhoGuardado = BitConverter.ToInt32(toc, pos);
            pos += 4;
            var tamanhoReal = BitConverter.ToInt32(toc, pos);
            pos += 4;
            var marcas = toc[pos++];
            // If a name repeats, the later entry replaces the earlier one.
            entradas[nome] = new GrfArchive.Entry(offset, tamanhoGuardado, tamanhoGuardado, tamanhoReal, marcas);
        }
        return entradas;
    }

    // um arquivo do pacote, dos bytes crus ao descomprimido: cifra -> zlib
    internal static byte[] LerArquivo(byte[] dados, GrfArchive.Entry entrada)
    {
        byte[] decifrado = Decifrar(dados);
        // Without MarcaZlib, the decrypted bytes are the file itself.
        if ((entrada.Flags & MarcaZlib) == 0)
            return decifrado;
        return Descomprimir(decifrado, entrada.RealSize);
    }

    // zlib; com o tamanho conhecido (>=0) lê até ele, senão até o fim
    private static byte[] Descomprimir(byte[] dados, int tamanho = -1)
    {
        using var entrada = new MemoryStream(dados);
        using var zlib = new ZLibStream(entrada, CompressionMode.Decompress);
        if (tamanho < 0)
        {
            using var saida = new MemoryStream();
            zlib.CopyTo(saida);
            return saida.ToArray();
        }
        var buffer = new byte[tamanho];
        int lidos = 0;
        // ZLibStream.Read can return fewer bytes than asked, so it loops.
        while (lidos < tamanho)
        {
            int n = zlib.Read(buffer, lidos, tamanho - lidos);
            // A stream shorter than tamanho leaves the rest of the buffer zero, and the array is
            // still tamanho long.
            if (n <= 0) break;
            lidos += n;
        }
        return buffer;
    }
}
