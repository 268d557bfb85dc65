/*
 * Covers the writers that change SPR and ACT files in place. Each test writes bytes from Dados
 * into a Temp file and runs SprEscrita or ActEscrita on its path. It then reads the file back
 * through Spr.Load or Act.Load, so the readers are what confirm the result.
 */
using EvneVik.Formats;
using Godot;
using Xunit;

namespace EvneVik.Tests;

/// <summary>Arquivo temporario com os bytes dados.</summary>
sealed class Temp : IDisposable
{
    /// <summary>
    /// GetTempFileName creates the file, so the constructor only overwrites it, and Dispose removes
    /// it.
    /// </summary>
    public readonly string Caminho = Path.GetTempFileName();
    public Temp(byte[] dados) => File.WriteAllBytes(Caminho, dados);
    public byte[] Bytes => File.ReadAllBytes(Caminho);
    public void Dispose() => File.Delete(Caminho);
}

public class EscritaTests
{
    /// <summary>
    /// These are the index bytes that the first indexed frame of the Dados sprite is expected to
    /// keep after the palette write.
    /// </summary>
    static readonly byte[] Indices = { 5, 0, 0, 0, 7, 0 };

    [Fact]
    public void SprEscrita_GravaPaletaQueOSprLe()
    {
        using var f = new Temp(Dados.Spr(0x201));
        // 1024 bytes, which is 256 colors of 4 bytes each; the byte cast wraps, so the values run
        // 0..255 four times.
        var pal = Enumerable.Range(0, 1024).Select(i => (byte)i).ToArray();
        Assert.True(SprEscrita.TemPaleta(f.Caminho));
        SprEscrita.GravarPaleta(f.Caminho, pal);
        var s = Spr.Load(f.Bytes);
        Assert.Equal(pal, s.Palette);
        Assert.Equal(Indices, s.IndexedFrames[0].Indices);
    }

    [Fact]
    public void SprEscrita_RecusaSprSemPaletaOuPaletaCurta()
    {
        using var f = new Temp(Dados.Spr(0x100));
        Assert.False(SprEscrita.TemPaleta(f.Caminho));
        // A file with no palette and a palette of the wrong size fail with different exceptions:
        // InvalidDataException for the missing palette and ArgumentException for 768 bytes.
        Assert.Throws<InvalidDataException>(() => SprEscrita.GravarPaleta(f.Caminho, new byte[1024]));
        Assert.Throws<ArgumentException>(() => SprEscrita.GravarPaleta(f.Caminho, new byte[768]));
    }

    [Fact]
    public void SprEscrita_RecolorirGiraSoAsCoresEscolhidas()
    {
        var pal = new byte[1024];
        pal[0] = pal[4] = pal[8] = 255;   // 0, 1 e 2 vermelhas
        var nova = SprEscrita.Recolorir(pal, new[] { true, true }, 120, 1, 1);
        // The expected bytes keep color 0 at its original red, while colors 1 and 2 come out
        // changed.
        Assert.Equal(new byte[] { 255, 0, 0, 0, 0, 255, 0, 0, 255, 0, 0, 0 }, nova[..12]);
    }

    /// <summary>
    /// Flattens the layers of frame 0 of every action into one list, in action order.
    /// </summary>
    static (int X, int Y, int Spr)[] Camadas(byte[] act) =>
        Act.Load(act).Actions.SelectMany(a => a.Frames[0].Layers).Select(l => (l.X, l.Y, l.SprIndex)).ToArray();

    [Fact]
    public void ActEscrita_SomaEPrendeCamadas()
    {
        using var f = new Temp(Dados.Act(0x205));
        // Only action 1's two layers move by (3, -2), so 2 is returned and action 0 keeps (0,0)
        // and (1,-1).
        Assert.Equal(2, ActEscrita.Somar(f.Caminho, 3, -2, quadro: 7, soAcao: 1));
        Assert.Equal(new[] { (0, 0, 0), (1, -1, 1), (13, -2, 7), (14, -3, 1) }, Camadas(f.Bytes));
        Assert.Equal(4, ActEscrita.PrenderTudo(f.Caminho, 4, 5));
        Assert.All(Camadas(f.Bytes), c => Assert.Equal((4, 5), (c.X, c.Y)));
        using var spr = new Temp(Dados.Spr(0x201));
        Assert.Throws<InvalidDataException>(() => ActEscrita.Somar(spr.Caminho, 1, 1));
    }

    [Fact]
    public void ActEscrita_TrocaDesenhosPeloMapa()
    {
        using var f = new Temp(Dados.Act(0x205));
        Assert.Equal(0, ActEscrita.PorDesenhos(f.Caminho, new Dictionary<(int, int, int), int>()));
        // An empty map returns 0; the single entry changes only the last layer, from sprite 1 to
        // 9.
        Assert.Equal(1, ActEscrita.PorDesenhos(f.Caminho, new Dictionary<(int, int, int), int> { [(1, 0, 1)] = 9 }));
        Assert.Equal(new[] { 0, 1, 0, 9 }, Camadas(f.Bytes).Select(c => c.Spr));
    }

    [Fact]
    public void ActEscrita_CopiaDirecaoParaOGrupo()
    {
        using var f = new Temp(Dados.Act(0x205));
        Assert.Equal(2, ActEscrita.CopiarDirecao(f.Caminho, 0));
        Assert.Equal(new[] { (0, 0, 0), (1, -1, 1), (0, 0, 0), (1, -1, 1) }, Camadas(f.Bytes));
        Assert.Throws<InvalidDataException>(() => ActEscrita.CopiarDirecao(f.Caminho, 5));   // acao sem camadas
    }

    [Fact]
    public void ActEscrita_SomaAncoras()
    {
        using var f = new Temp(Dados.Act(0x205));
        // Every action ends with one anchor at (7,9), and the layers stay put.
        Assert.Equal(2, ActEscrita.SomarAncoras(f.Caminho, 2, 3));
        Assert.All(Act.Load(f.Bytes).Actions, a => Assert.Equal(new[] { new Vector2I(7, 9) }, a.Frames[0].AttachPoints));
        Assert.Equal((0, 0), (Camadas(f.Bytes)[0].X, Camadas(f.Bytes)[0].Y));
        using var antiga = new Temp(Dados.Act(0x202));   // antes da 0x203 nao ha ancoras
        Assert.Equal(0, ActEscrita.SomarAncoras(antiga.Caminho, 2, 3));
    }
}
