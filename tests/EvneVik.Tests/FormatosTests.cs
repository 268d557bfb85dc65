/*
 * Unit tests that build small in-memory samples with Dados, run them through the Formats readers
 * Gat, Gnd, Str, Spr, Act and Rsm, and check the parsed fields, plus one check of PixelScaler
 * upscaling. Each test builds its own bytes, so only the static Rsm vectors are shared. Carrega
 * maps a format name to its reader, so two theories can feed altered or cut samples and expect a
 * throw.
 */
using EvneVik.Formats;
using Godot;
using Xunit;

namespace EvneVik.Tests;

public class FormatosTests
{
    /// <summary>
    /// Compares each component separately to four decimal places, because the boxes come from a
    /// pi/2 turn in floats.
    /// </summary>
    static void Perto(Vector3 esperado, Vector3 v)
    {
        Assert.Equal(esperado.X, v.X, 4); Assert.Equal(esperado.Y, v.Y, 4); Assert.Equal(esperado.Z, v.Z, 4);
    }

    [Fact]
    public void Gat_LeAlturasETipos()
    {
        // In the first row ".#", the '#' cell is the one expected to have type 1 and to be
        // unwalkable. (2,1) lies past the width of 2, so it is also expected to be unwalkable.
        var g = Gat.Load(Dados.Gat(".#", ".."));
        Assert.Equal((2, 2), (g.Width, g.Height));
        Assert.Equal(7f, g.Heights[7], 4);
        Assert.Equal(new[] { 0, 1, 0, 0 }, g.Types);
        Assert.False(g.IsWalkable(1, 0));
        Assert.True(g.IsWalkable(1, 1));
        Assert.False(g.IsWalkable(2, 1));
        // The four corner heights average (0+1+2+3)/4 = 1.5 at the cell centre.
        Assert.Equal(1.5f, g.HeightAt(0.5f, 0.5f), 4);   // bilinear entre 0,1,2,3
    }

    [Fact]
    public void Gnd_LeTexturasTilesCubosEAgua()
    {
        var g = Gnd.Load(Dados.Gnd());
        Assert.Equal(0x109, g.Version);
        Assert.Equal(new[] { "x.bmp" }, g.Textures);   // nomes repetidos viram uma textura
        Assert.Equal((64, 256), (g.LightmapPerCell, g.LightmapData.Length));
        var t = g.Tiles.Single();
        Assert.Equal((0, 3, 2, 1, 255), (t.Texture, t.R, t.G, t.B, t.A));
        var c = g.Cubes.Single();
        Assert.Equal(4f, c.H4, 4);
        Assert.Equal((0, -1), (c.TileUp, c.TileFront));
        var agua = g.ReadWater();
        Assert.Equal(-1f, agua.Level, 4);
        Assert.Equal((1, 3), (agua.Type, agua.AnimSpeed));
        Assert.Equal(0.2f, agua.WaveHeight, 4);
        var zonas = g.ReadWaterZones(out int largura, out int altura);
        Assert.Equal((2, 1), (largura, altura));
        Assert.Equal(-2f, zonas[1].Level, 4);
    }

    [Fact]
    public void Str_LeCamadaEInterpolaOFantasma()
    {
        var s = Str.Load(Dados.Str());
        Assert.Equal((60, 10), (s.Fps, s.MaxKey));
        var camada = s.Layers.Single();
        Assert.Equal(new[] { "fx.bmp" }, camada.Textures);
        Assert.Equal((360f, 1f), (camada.Keys[0].Angle, camada.Keys[0].R));
        var amostra = new Str.Sample();
        Assert.True(Str.Evaluate(camada, 3, amostra));
        // At frame 3 that is 10 + 2 × 3 = 16.
        Assert.Equal(16f, amostra.PosX);   // 10 + 2 por frame
    }

    [Theory, InlineData(0x100), InlineData(0x201)]   // indices crus / zeros em RLE
    public void Spr_LeQuadroIndexado(int versao)
    {
        var s = Spr.Load(Dados.Spr(versao));
        Assert.Equal(versao, s.Version);
        // Both versions must decode to the same six indices.
        Assert.Equal(new byte[] { 5, 0, 0, 0, 7, 0 }, s.IndexedFrames.Single().Indices);
    }

    [Fact]
    public void Spr_LeQuadroRgbaEPaleta()
    {
        var s = Spr.Load(Dados.Spr(0x201));
        Assert.Equal(new byte[] { 4, 5, 6, 100, 1, 2, 3, 255 }, s.GetFrame(0, 1).Rgba);   // ABGR -> RGBA, de baixo pra cima
        var rgba = s.ToRgba(s.IndexedFrames[0]);
        Assert.Equal(new byte[] { 10, 20, 30, 255 }, rgba[..4]);
        Assert.All(rgba[4..], b => Assert.Equal(0, b));   // indice 0 e magenta ficam transparentes
    }

    /// <summary>O HD (xBR) de um traço diagonal preto no branco deixa cada pixel do traço com os dois
    /// subpixels da diagonal pretos, da ponta ao fim: o traço não se parte.</summary>
    [Fact]
    public void PixelScaler_HdMantemOTracoDiagonalInteiro()
    {
        var px = new byte[8 * 8 * 4];
        // Pixel i is black when i % 9 == 0, so indices 0, 9, ..., 63 are black. These lie on the
        // main diagonal of the 8 by 8 image, since row r, column r is index 9r. On a little-endian
        // machine, the first byte of black is 0 and of white is 255.
        for (int i = 0; i < 64; i++) BitConverter.TryWriteBytes(px.AsSpan(i * 4, 4), i % 9 == 0 ? 0xFF000000u : 0xFFFFFFFFu);
        byte[] o = EvneVik.Render.PixelScaler.Upscale(px, 8, 8, 2, out int nw, out _);
        // With factor 2 the diagonal spans 16 output pixels. (k * nw + k) * 4 is the first byte of
        // pixel (k, k), and it must stay 0.
        for (int k = 0; k < 16; k++) Assert.Equal(0, o[(k * nw + k) * 4]);
    }

    [Fact]
    public void Act_LeCamadasAncorasSonsEIntervalo()
    {
        var a = Act.Load(Dados.Act(0x205));
        Assert.Equal(0x205, a.Version);
        var q = a.Actions[1].Frames.Single();
        var l = q.Layers[1];
        Assert.Equal((11, -1, 1, true), (l.X, l.Y, l.SprIndex, l.Mirror));
        // Channels are compared as byte over 255, so 128 becomes 128/255 and not 0.5.
        Assert.Equal(new Color(1f, 128 / 255f, 0f, 51 / 255f), l.Color);
        Assert.Equal((1.5f, 2f, 90, 0, 8, 9), (l.ScaleX, l.ScaleY, l.Angle, l.SprType, l.Width, l.Height));
        Assert.Equal(0, q.SoundId);
        Assert.Equal(new[] { new Vector2I(5, 6) }, q.AttachPoints);
        Assert.Equal(new[] { "atk.wav" }, a.Sounds);
        Assert.Equal(100f, a.Actions[1].DelayMs);
    }

    [Fact]
    public void Act_Versao200TemEscalaUnicaSemAncorasNemSons()
    {
        var a = Act.Load(Dados.Act(0x200));
        var q = a.Actions[0].Frames[0];
        Assert.Equal((1.5f, 1.5f), (q.Layers[0].ScaleX, q.Layers[0].ScaleY));
        Assert.Empty(q.AttachPoints);
        Assert.Empty(a.Sounds);
        Assert.Equal(150f, a.Actions[0].DelayMs);
    }

    /// <summary>
    /// Scale doubles x, Pos shifts x by 1, and Offset lifts z by 1.
    /// </summary>
    static readonly Vector3 Pos = new(1, 0, 0), Escala = new(2, 1, 1), Offset = new(0, 0, 1);
    static readonly Vector3[] Triangulo = { new(0, 0, 0), new(2, 0, 0), new(0, 4, 0) };

    [Fact]
    public void Rsm_LeNoTexturasECaixa()
    {
        var m = Rsm.Load(Dados.Rsm(Dados.No("raiz", "", Offset, Pos, Mathf.Pi / 2, Escala, Triangulo)));
        Assert.Equal((0x104, 1f), (m.Version, m.Alpha));
        Assert.Equal(new[] { "a.bmp", "b.bmp" }, m.Textures);
        var no = Assert.Single(m.Nodes);
        Assert.Same(no, m.MainNode);
        Assert.Equal(Triangulo, no.Vertices);
        Assert.Equal(new Vector2(0.5f, 0.99f), no.TexCoords[0]);
        var face = no.Faces.Single();
        Assert.Equal((1, 2, 1), (face.V1, face.V2, face.TwoSide));
        Assert.Equal("b.bmp", m.TextureFor(no, face));
        // escala (2,1,1), gira 90 graus em z, soma pos; no unico: o offset nao entra
        Perto(new(-3, 0, 0), m.BoundingBox.Min);
        Perto(new(1, 4, 0), m.BoundingBox.Max);
        Perto(new(-1, 2, 0), m.BoundingBox.Center);
    }

    [Fact]
    public void Rsm_CaixaDoFilhoUsaAMatrizDoPai()
    {
        var m = Rsm.Load(Dados.Rsm(
            Dados.No("filho", "raiz", default, default, 0, Vector3.One, new Vector3(1, 0, 0)),
            Dados.No("raiz", "", Offset, Pos, Mathf.Pi / 2, Escala, Triangulo)));
        Assert.Equal("raiz", m.MainNode.Name);
        // This is the single-node box lifted by Offset's z of 1.
        Perto(new(-3, 0, 1), m.Nodes[1].Box.Min);   // com mais de um no o offset entra
        // Vertex (1,0,0) scales to (2,0,0), turns to (0,2,0), then adds Pos to reach (1,2,0).
        Perto(new(1, 2, 0), m.Nodes[0].Box.Max);    // pos, giro e escala do pai; sem o offset dele
        Perto(new(-3, 0, 0), m.BoundingBox.Min);
        Perto(new(1, 4, 1), m.BoundingBox.Max);
    }

    /// <summary>
    /// Any name other than the five listed, including "rsm", falls through to Rsm.Load.
    /// </summary>
    static object Carrega(string formato, byte[] d) => formato switch
    {
        "gat" => Gat.Load(d),
        "gnd" => Gnd.Load(d),
        "str" => Str.Load(d),
        "spr" => Spr.Load(d),
        "act" => Act.Load(d),
        _ => Rsm.Load(d),
    };

    /// <summary>
    /// The expression-bodied property builds new arrays on every read. Each case is a Dados sample
    /// either passed through Troca or sliced: [..^20] drops the last 20 bytes and [..200] keeps the
    /// first 200.
    /// </summary>
    public static TheoryData<string, byte[]> Recusados => new()
    {
        { "gat", Dados.Gat(".").Troca(3, (byte)'X') },
        { "gat", Dados.Gat("..")[..^20] },
        { "gnd", Dados.Gnd().Troca(3, (byte)'X') },
        { "gnd", Dados.Gnd()[..^90] },
        { "str", Dados.Str().Troca(3, (byte)'X') },
        { "str", Dados.Str().Troca(4, 0x95) },
        { "str", Dados.Str()[..200] },
        { "spr", Dados.Spr(0x201).Troca(1, (byte)'X') },
        { "act", Dados.Act(0x205).Troca(1, (byte)'X') },
        { "act", Dados.Act(0x205)[..20] },
        { "rsm", Dados.Rsm().Troca(2, (byte)'X') },
    };

    /// <summary>
    /// Assert.Throws requires exactly InvalidDataException, not a subtype.
    /// </summary>
    [Theory, MemberData(nameof(Recusados))]
    public void RecusaMagiaVersaoOuContagemAlemDoFim(string formato, byte[] dados) =>
        Assert.Throws<InvalidDataException>(() => Carrega(formato, dados));

    public static TheoryData<string, byte[]> Cortados => new()
    {
        { "spr", Dados.Spr(0x201)[..12] },
        { "rsm", Dados.Rsm(Dados.No("raiz", "", Offset, Pos, 0, Escala, Triangulo))[..200] },
    };

    /// <summary>
    /// ThrowsAny accepts any exception type raised while reading.
    /// </summary>
    [Theory, MemberData(nameof(Cortados))]   // sem checagem de tamanho: o leitor falha ao passar do fim
    public void FalhaNoArquivoCortado(string formato, byte[] dados) =>
        Assert.ThrowsAny<Exception>(() => Carrega(formato, dados));
}
