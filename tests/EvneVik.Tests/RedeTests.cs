using EvneVik.Net;
using Xunit;

namespace EvneVik.Tests;

public class RedeTests
{
    [Fact]
    public void PacketWriter_MontaLittleEndianECresce()
    {
        byte[] p = new PacketWriter(0x0437, 4).U32(0x11223344).U8(7).Fixed("abc", 3).Zero(2).Bytes(new byte[] { 9 }).ToArray();
        Assert.Equal(new byte[] { 0x37, 0x04, 0x44, 0x33, 0x22, 0x11, 7, (byte)'a', (byte)'b', 0, 0, 0, 9 }, p);
    }

    [Fact]
    public void PacketWriter_GravaOTamanhoDoPacoteVariavel() =>
        Assert.Equal(new byte[] { 0xF3, 0, 6, 0, (byte)'o', (byte)'i' }, new PacketWriter(0xF3).U16(0).Bytes("oi"u8).ToArray(writeLength: true));

    [Theory, InlineData(true, 0x80), InlineData(false, (byte)'?')]   // texto da tela em cp1252 / bytes crus
    public void PacketWriter_FixedCodificaOTexto(bool tela, byte esperado) =>
        Assert.Equal(new byte[] { 0, 0, esperado, 0 }, new PacketWriter(0).Fixed("€", 2, tela).ToArray());

    [Fact]
    public void PosCodec_LeOsTresBytesDoPacketWriter()
    {
        Assert.Equal(new byte[] { 0, 0, 37, 140, 131 }, new PacketWriter(0).Pos(150, 200, 3).ToArray());
        foreach (var (x, y, d) in new[] { (150, 200, 3), (0, 0, 0), (1023, 1023, 15), (511, 512, 8) })
        {
            PosCodec.Decode3(new PacketWriter(0).Pos(x, y, d).ToArray(), 2, out int x2, out int y2, out int d2);
            Assert.Equal((x, y, d), (x2, y2, d2));
        }
    }

    [Fact]
    public void PosCodec_Decode6LeOrigemEDestino()
    {
        PosCodec.Decode6(new byte[] { 37, 140, 132, 177, 144, 0x88 }, 0, out int x0, out int y0, out int x1, out int y1);
        Assert.Equal((150, 200, 300, 400), (x0, y0, x1, y1));
    }
}
