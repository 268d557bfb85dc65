/*
 * Tests GrfArchive against archives that Dados.Grf builds in memory. One test checks which entries
 * are listed and readable. A theory passes four malformed archives and expects the constructor to
 * throw the given exception.
 */
using System.Text;
using EvneVik.Resources;
using Xunit;

namespace EvneVik.Tests;

public class ArquivosTests
{
    static readonly byte[] Texto = Encoding.ASCII.GetBytes("ola mundo");

    [Fact]
    public void GrfArchive_LeEListaSoOsArquivosLegiveis()
    {
        using var f = new Temp(Dados.Grf((@"data\Texto.TXT", Texto, 1), (@"data\pasta", [], 0), (@"data\cifrado.spr", Texto, 3)));
        using var g = new GrfArchive(f.Caminho);
        Assert.Equal(0x200u, g.Version);
        Assert.Equal(new[] { @"data\texto.txt" }, g.Names);   // pastas e cifrados ficam de fora
        // The lookup ignores case, a leading slash and doubled separators, so "/DATA//texto.txt"
        // reaches the entry listed as data\texto.txt.
        Assert.Equal(Texto, g.Read("/DATA//texto.txt"));
        Assert.Equal(9, g.SizeOf(@"data\texto.txt"));
        Assert.Null(g.Read(@"data\cifrado.spr"));
        Assert.Equal(-1, g.SizeOf(@"data\nada.txt"));
    }

    /// <summary>
    /// The cases are a broken first magic byte, a changed version byte, a header cut to 10 bytes,
    /// and a whole archive cut at 60 bytes.
    /// </summary>
    public static TheoryData<byte[], Type> GrfsRecusados => new()
    {
        { Dados.Grf().Troca(0, (byte)'X'), typeof(InvalidDataException) },
        { Dados.Grf().Troca(42, 3), typeof(InvalidDataException) },   // versao 0x203
        { Dados.Grf()[..10], typeof(InvalidDataException) },
        { Dados.Grf((@"data\a.txt", Texto, 1))[..60], typeof(EndOfStreamException) },   // tabela cortada
    };

    [Theory, MemberData(nameof(GrfsRecusados))]
    public void GrfArchive_RecusaMagiaVersaoOuArquivoCortado(byte[] dados, Type erro)
    {
        using var f = new Temp(dados);
        Assert.Throws(erro, () => new GrfArchive(f.Caminho));
    }
}
