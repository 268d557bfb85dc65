using System.IO.Compression;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using EvneVik.Core;
using EvneVik.Net;
using EvneVik.Resources;
using Xunit;

namespace EvneVik.Tests;

/// <summary>Nenhum teste sai desta máquina: o serviço de tradução padrão fica guardado e o Translator começa sem serviço.</summary>
static class SemServicoDeTraducao
{
    /// <summary>
    /// Holds the default translation service taken off Translator, so a test that needs it can put
    /// it back.
    /// </summary>
    public static string Padrao = "";

    /// <summary>
    /// Runs once when the test assembly loads, before any test, so every test starts with
    /// Translator.Servico empty.
    /// </summary>
    [ModuleInitializer]
    internal static void Apagar() => (Padrao, Translator.Servico) = (Translator.Servico, "");
}

/// <summary>GRF de mais de 2 GiB, nomes coreanos, o pacote cifrado e tamanhos de pacotes.</summary>
[Collection("Estado do jogo")]
public class ArquivosGrandesTests
{
    static readonly byte[] Texto = Encoding.ASCII.GetBytes("ola mundo");

    [Fact]
    public void GrfArchive_AbreUmGrfDeMaisDe2GiB()
    {
        byte[] grf = Dados.Grf((@"data\a.txt", Texto, 1));
        // Offset 30 holds the table offset counted from the end of the 0x2E-byte header, so corpo
        // is the absolute start of the table.
        int corpo = 0x2E + BitConverter.ToInt32(grf, 30);
        const uint Longe = 0x9000_0000;   // a tabela depois de 2,25 GiB (arquivo esparso)
        // Only the header and entry bodies go in now; the table is written later at the far
        // offset.
        using var f = new Temp(grf[..corpo]);
        using (var s = new FileStream(f.Caminho, FileMode.Open))
        {
            // 0x9000_0000 is above int.MaxValue, so read as a signed int32 this offset would be
            // negative.
            s.Position = 30; s.Write(BitConverter.GetBytes(Longe));
            // 0x2E + 0x9000_0000 puts the table past 2 GiB and leaves a hole between the bodies
            // and the table.
            s.Position = 0x2E + Longe; s.Write(grf, corpo, grf.Length - corpo);
        }
        using var g = new GrfArchive(f.Caminho);
        Assert.Equal(Texto, g.Read(@"data\A.txt"));
    }

    [Fact]
    public void GrfArchive_GuardaOsNomesCoreanosComoEstao()
    {
        using var f = new Temp(Dados.Grf((Enc.Ko(@"data\갂\Arq.TXT"), Texto, 1)));
        using var g = new GrfArchive(f.Caminho);
        Assert.Equal(@"data\갂\arq.txt", Enc.ToDiskPath(g.Names.Single()));   // 갂 = 81 41: o 41 não vira 61
        Assert.Equal(Texto, g.Read(Enc.Ko("DATA/갂/arq.txt")));
        // depois do segundo byte (mesmo um de 0x81 a 0xFE, como o A1 de 가) as letras voltam a ser ASCII
        Assert.Equal(Enc.Ko("갂a가b"), GrfArchive.NormalizePath(Enc.Ko("갂A가B")));
    }

    static byte[] Cifrar(byte[] claro, byte[] chave)
    {
        // The layout is a 12-byte nonce, then the ciphertext, then a 16-byte tag.
        var b = new byte[12 + claro.Length + 16];
        RandomNumberGenerator.Fill(b.AsSpan(0, 12));
        using var aes = new AesGcm(chave, 16);
        aes.Encrypt(b.AsSpan(0, 12), claro, b.AsSpan(12, claro.Length), b.AsSpan(12 + claro.Length));
        return b;
    }

    [Fact]
    public void PacoteValviria_AbreSoDepoisDaChave()
    {
        const string Senha = "senha dos dados";
        // The key is SHA-256 of the UTF-8 password, and the same password is handed to Guarda
        // below.
        byte[] chave = SHA256.HashData(Encoding.UTF8.GetBytes(Senha)), arquivo = Cifrar(Texto, chave);
        var toc = new MemoryStream();
        using (var z = new ZLibStream(toc, CompressionLevel.Optimal))
            z.Write(Dados.Of(w => { w.I(1); w.H(10); w.Nome(@"data\a.txt", 10); w.Write(24L); w.I(arquivo.Length, Texto.Length); w.B(1); }));
        byte[] tocCifrado = Cifrar(toc.ToArray(), chave);
        using var f = new Temp(Dados.Of(w =>
        {
            // The 24-byte header is an 8-byte magic, version 2, the table offset (24 + file
            // length) and the table length.
            w.Write("LUMINIPK"u8); w.I(2); w.Write(24L + arquivo.Length); w.I(tocCifrado.Length);
            w.Write(arquivo); w.Write(tocCifrado);
        }));
        Assert.Throws<InvalidDataException>(() => new GrfArchive(f.Caminho));   // antes de ProtegerDados não há chave
        Guarda.TestDados = Senha;   // --guardadados=
        Guarda.ProtegerDados();
        using var g = new GrfArchive(f.Caminho);
        Assert.Equal(Texto, g.Read("data/A.txt"));
    }

    [Fact]
    public void NetClient_SeparaOsPacotesDeTamanhoFixoQueOCatalogoNaoTinha()
    {
        // Each of these ids has a fixed total length. The client has to split them by that length
        // and not by a field in the body.
        var tamanhos = new (int Id, int Tamanho)[] { (0x0B45, 58), (0x0B44, 58), (0x0A22, 7), (0x0BA1, 3), (0x0BA2, 10), (0x0BA3, 10), (0x0BB5, 10), (0x0B3F, 64),
            (0x0BED, 9), (0x0BEE, 5), (0x0BF6, 7), (0x0191, 27), (0x09E6, 24), (0x0B0C, 155), (0x0B68, 12), (0x0B69, 18), (0x0BEB, 7),
            (0x0A58, 8), (0x0A59, 7), (0x0BD9, 51), (0x0BF2, 13), (0x0B47, 14) };
        var cli = new NetClient("mapa");
        foreach (var (id, n) in tamanhos)   // o u16 do offset 2 (o índice do item em 0B44/0B45) não é tamanho; 0BF6 e 0A59, variáveis, têm 7 nele
            cli.Receber(Dados.Of(w => { w.H(id); w.B(7); w.Write(new byte[n - 3]); }));
        var lidos = new List<(int, int)>();
        while (cli.TryDequeue(out var p)) lidos.Add((p.Id, p.Data.Length));
        // The same ids must come out in the same order, each with its catalog length.
        Assert.Equal(tamanhos, lidos);
    }
}
