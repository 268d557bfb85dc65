/*
 * Tests the packet building and reading layer. PacketWriter writes little-endian fields and can
 * patch in a length, and PosCodec packs coordinates into bits. NetClient splits the incoming
 * stream into packets, and PacketCatalog sends requests by name. Conectar is shared with other
 * test classes: it returns a connected NetClient and the server-side socket on loopback.
 */
using System.Net;
using System.Net.Sockets;
using EvneVik.Net;
using Xunit;

namespace EvneVik.Tests;

public class RedeTests
{
    [Fact]
    public void PacketWriter_MontaLittleEndianECresce()
    {
        // Grows past the starting size of 4. Fixed("abc", 3) writes only 'a','b' and a zero, and
        // Zero(2) adds two more zeros.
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
        // 150, 200 and 3 are packed as 10 + 10 + 4 bits: 0010010110 0011001000 0011, which gives
        // the bytes 37, 140 and 131 after the 2-byte id.
        Assert.Equal(new byte[] { 0, 0, 37, 140, 131 }, new PacketWriter(0).Pos(150, 200, 3).ToArray());
        // 1023 and 15 are the largest values that fit in 10 and 4 bits.
        foreach (var (x, y, d) in new[] { (150, 200, 3), (0, 0, 0), (1023, 1023, 15), (511, 512, 8) })
        {
            PosCodec.Decode3(new PacketWriter(0).Pos(x, y, d).ToArray(), 2, out int x2, out int y2, out int d2);
            Assert.Equal((x, y, d), (x2, y2, d2));
        }
    }

    [Fact]
    public void PosCodec_Decode6LeOrigemEDestino()
    {
        // Six bytes hold two packed coordinate pairs, the origin and then the destination.
        PosCodec.Decode6(new byte[] { 37, 140, 132, 177, 144, 0x88 }, 0, out int x0, out int y0, out int x1, out int y1);
        Assert.Equal((150, 200, 300, 400), (x0, y0, x1, y1));
    }

    /// <summary>Cliente ligado a um servidor de teste em 127.0.0.1 e o lado do servidor.</summary>
    internal static async Task<(NetClient Cliente, TcpClient Servidor)> Conectar()
    {
        // Port 0 lets the system pick a free port, which is then read back from LocalEndpoint.
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        var cli = new NetClient("char");
        var aceito = l.AcceptTcpClientAsync();
        await cli.ConnectAsync("127.0.0.1", ((IPEndPoint)l.LocalEndpoint).Port);
        var srv = await aceito;
        // Stopping the listener does not close the client that was already accepted.
        l.Stop();
        return (cli, srv);
    }

    static void Esperar(Func<bool> condicao) => Assert.True(SpinWait.SpinUntil(condicao, 5000));

    [Fact]
    public async Task NetClient_SeparaOsPacotesEEnviaOsPedidos()
    {
        var (cli, srv) = await Conectar();
        using var _ = cli;
        using var s = srv.GetStream();
        // The first 4 bytes are then taken as the raw account id and queued under id 0xFFFF.
        cli.ExpectRawAccountId();
        s.Write(new byte[] { 1, 2, 3, 4, 0x81, 0, 5, 0x6B, 0 });   // conta crua, 0081 (3 bytes) e o comeco do 006B variavel
        // The delay splits 0x006B across two writes. Its length, 7, sits at bytes 2–3, so the
        // client has to wait for the second write.
        await Task.Delay(50);
        s.Write(new byte[] { 7, 0, 9, 8, 7 });
        var lidos = new List<Packet>();
        Esperar(() => { while (cli.TryDequeue(out var p)) lidos.Add(p); return lidos.Count == 3; });
        Assert.Equal(new ushort[] { 0xFFFF, 0x81, 0x6B }, lidos.Select(p => p.Id));
        Assert.Equal(new[] { new byte[] { 1, 2, 3, 4 }, new byte[] { 0x81, 0, 5 }, new byte[] { 0x6B, 0, 7, 0, 9, 8, 7 } }, lidos.Select(p => p.Data));

        PacketCatalog.Enviar(cli, "MoveToStore", "invIndex", 3, "amount", 2);
        PacketCatalog.Enviar(cli, "BuyVending", "shopId", 7, "uniqueId", 9, "entries", new[] { (2, 5) });
        var recebido = new byte[24];
        s.ReadTimeout = 5000;
        s.ReadExactly(recebido);
        // MoveToStore becomes 0x0364 with a 2-byte index and a 4-byte amount. BuyVending becomes
        // 0x0801 with length 16, and its entry (2, 5) is written as 5 and then 2.
        Assert.Equal(new byte[] { 0x64, 3, 3, 0, 2, 0, 0, 0, 1, 8, 16, 0, 7, 0, 0, 0, 9, 0, 0, 0, 5, 0, 2, 0 }, recebido);
        Assert.Throws<ArgumentException>(() => PacketCatalog.Enviar(cli, "Voar"));
    }

    [Theory]
    [InlineData(new byte[0], null)]   // o servidor fechou
    [InlineData(new byte[] { 0x34, 0x12 }, "pacote desconhecido 0x1234")]
    [InlineData(new byte[] { 0x6B, 0, 2, 0, 9, 9 }, "tamanho invalido (2) no pacote 0x006B")]
    public async Task NetClient_FechaNoIdDesconhecidoOuNoTamanhoInvalido(byte[] dados, string motivo)
    {
        var (cli, srv) = await Conectar();
        using (srv) srv.GetStream().Write(dados);
        Esperar(() => !cli.Connected);
        // A plain close leaves CloseReason null. Otherwise the reason is prefixed with the name
        // given to NetClient.
        if (motivo == null) Assert.Null(cli.CloseReason);
        else Assert.Equal("[char] " + motivo, cli.CloseReason);
        // Nothing from the rejected data reaches the queue.
        Assert.False(cli.TemPacote);
    }
}
