using EvneVik.Game;
using EvneVik.Net;
using Xunit;

namespace EvneVik.Tests;

/// <summary>O correio sobre os pacotes que o servidor manda: a resposta de leitura 0x0B63 e o anexo 0x0B3F.</summary>
[Collection("Estado do jogo")]
public class CorreioTests
{
    /// <summary>Item de 60 bytes da leitura: quantidade, id, identificado, cartas(8), posicao(24), tipo(28), refino(58).</summary>
    static Action<BinaryWriter> Anexo(int qtd, int id, int carta, int refino) => w =>
    {
        w.H(qtd); w.I(id); w.B(1, 0); w.I(carta, 0, 0, 0, 2); w.B(4); w.Write(new byte[29]); w.B(refino, 0);
    };

    [Fact]
    public void Mail_ARespostaDeLeituraGuardaOCorpoEOsItensDe60Bytes()
    {
        Mail.ParseList(Dados.Of(w => { w.Write(new byte[5]); w.B(0); w.Write(7L); w.B(0, 4); w.Nome("Kafra", 24); w.I(3600); w.H(2); w.Nome("Oi", 2); }));
        Mail.ParseRead(Dados.Of(w =>
        {
            w.H(0x0B63, 0); w.B(0); w.Write(7L); w.H(5); w.Write(0L); w.B(2); w.Nome("Corpo", 5);
            Anexo(3, 501, 0, 0)(w); Anexo(1, 1201, 4001, 7)(w);
        }));
        var carta = Assert.Single(Mail.Inbox);   // a leitura nao apaga a caixa
        var espada = carta.Items[1].Item;
        Assert.Equal((7ul, true, "Corpo", 2), (carta.Id, carta.Loaded, carta.Body, carta.Items.Count));
        Assert.Equal((1201, 1, 4001, 2, 4, 7), (espada.ItemId, espada.Amount, espada.Cards[0], espada.Location, espada.Type, espada.Refine));
    }

    [Fact]
    public async Task NetClient_SeparaOAnexoDoCorreioPeloTamanhoFixo()
    {
        var (cli, srv) = await RedeTests.Conectar();
        using var _ = cli;
        using var __ = srv;
        var anexo = Dados.Of(w => { w.H(0x0B3F); w.B(0); w.H(5, 3); w.I(501); w.Write(new byte[53]); });
        srv.GetStream().Write(anexo.Concat(new byte[] { 0x81, 0, 5 }).ToArray());   // 0x0B3F (64 bytes) e um 0081
        var lidos = new List<Packet>();
        Assert.True(SpinWait.SpinUntil(() => { while (cli.TryDequeue(out var p)) lidos.Add(p); return lidos.Count == 2; }, 5000));
        Assert.Equal(new ushort[] { 0x0B3F, 0x81 }, lidos.Select(p => p.Id));
        Assert.Equal(64, lidos[0].Data.Length);
    }
}
