using System.Reflection;
using Godot;
using EvneVik.Core;
using EvneVik.Game;
using EvneVik.Net;
using EvneVik.UI;
using Xunit;

namespace EvneVik.Tests;

/// <summary>As regras das janelas em que os botoes se apoiam: o nick clicavel do cochicho recebido, a sala de chat
/// e os pacotes da loja de troca.</summary>
[Collection("Estado do jogo")]
public class JanelasTests
{
    /// <summary>
    /// Static is included so the same flags find the instance fields and the static Bb helper.
    /// </summary>
    const BindingFlags Privado = BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;

    /// <summary>O cochicho 0x09DE pelo OnWhisper do mundo, sem janela de conversa aberta: a linha que ele poe no
    /// chat do Hud, em BBCode (o texto que o RichTextLabel do chat recebe).</summary>
    [Fact]
    public void ChatBox_ONickDoCochichoRecebidoVemSemParenteses()
    {
        var chat = PacotesEnviadosTests.SemMotor<ChatBox>();
        // The element type of _linhas is not named here: the list is built from the field's own
        // type and read through IList.
        var linhas = (System.Collections.IList)Activator.CreateInstance(typeof(ChatBox).GetField("_linhas", Privado)!.FieldType)!;
        PacotesEnviadosTests.Campo(chat, "_linhas", linhas);
        var hud = PacotesEnviadosTests.SemMotor<Hud>();
        PacotesEnviadosTests.Campo(hud, "_chat", chat);
        PacotesEnviadosTests.Campo(hud, "_chatLog", new List<string>());
        var mundo = PacotesEnviadosTests.SemMotor<WorldScene>();
        PacotesEnviadosTests.Campo(mundo, "_hud", hud);
        // The declared length 36 is 2 for the id, 2 for the length, 4 for the int, 25 for the name
        // and 3 for the text.
        typeof(WorldScene).GetMethod("OnWhisper", Privado)!.Invoke(mundo, [new Packet(0x09DE, Dados.Of(w => { w.H(0x09DE, 36); w.I(0); w.Nome("Fulano", 25); w.Nome("oi", 3); }))]);
        // Each chat line is a (text, color, kind, source) tuple, and the whisper must add exactly
        // one.
        var (texto, cor, canal, fonte) = ((string, Color, ChatKind, Translator.Source?))Assert.Single(linhas)!;
        string bb = (string)typeof(ChatBox).GetMethod("Bb", Privado)!.Invoke(null, [texto, cor, canal, fonte])!;
        Assert.Contains("[url=nick:Fulano](Fulano)[/url] : oi", bb);
    }

    [Fact]
    public void ChatRooms_ExpulsoSaiDaSalaEASalaSomeDaLista()
    {
        ChatRooms.Clear();
        ChatRooms.ByOwner[100] = new ChatRoomInfo { Owner = 100, Id = 7, Title = "Vendo pocoes", Type = 1 };
        ChatRooms.ByOwner[200] = new ChatRoomInfo { Owner = 200, Id = 8, Type = 0 };
        (ChatRooms.InRoom, ChatRooms.CurrentId) = (true, 7);
        ChatRooms.Members.Add(("Ana", true));
        ChatRooms.Fala("Ana : oi");
        // Type 1 reads as a public room and Type 0 as a private one.
        Assert.Equal(("Vendo pocoes", false, true), (ChatRooms.FindById(7).Title, ChatRooms.FindById(7).Private, ChatRooms.FindById(8).Private));
        ChatRooms.RemoveById(8);   // outra sala: continuo na minha
        Assert.Equal((true, 1), (ChatRooms.InRoom, ChatRooms.ByOwner.Count));
        ChatRooms.RemoveById(7);   // a minha sala sumiu sem o Leave: saio dela
        Assert.Equal((false, 0u, 0, 0), (ChatRooms.InRoom, ChatRooms.CurrentId, ChatRooms.Members.Count, ChatRooms.ByOwner.Count));
        int falas = ChatRooms.Historico.Count;
        ChatRooms.Fala("Ana : ainda ai?");   // fora da sala nada entra no historico
        Assert.Equal(falas, ChatRooms.Historico.Count);
    }

    /// <summary>Chama o envio do WorldScene com o GameClient ligado a um servidor de teste em 127.0.0.1
    /// (o objeto sem construtor nao chama o motor) e devolve os bytes que chegaram.</summary>
    static async Task<byte[]> Enviado(string envio, params object[] argumentos)
    {
        var (cli, srv) = await RedeTests.Conectar();
        using var _ = cli;
        using var __ = srv;
        var jogo = PacotesEnviadosTests.SemMotor<GameClient>();
        var instancia = typeof(GameClient).GetProperty("Instance")!;
        // Instance is static, so the finally clears it even when the call throws and no later test
        // sends through this closed client.
        instancia.SetValue(null, jogo);
        typeof(GameClient).GetProperty("Map")!.SetValue(jogo, cli);
        try { typeof(WorldScene).GetMethod(envio, BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null, argumentos); }
        finally { instancia.SetValue(null, null); }
        var s = srv.GetStream();
        s.ReadTimeout = 5000;
        var b = new byte[64];
        // A single Read of up to 64 bytes is expected to hold the whole request, and the slice
        // keeps only what arrived.
        return b[..s.Read(b)];
    }

    [Fact]
    public async Task Troca_CompraPelaPosicaoNaLoja()
    {
        var compra = new List<(int, int, int)> { (501, 3, 2) };   // item, posicao na loja, quantidade
        // With false the request is 0x0B0F, 18 bytes: item 501, quantity 2, two zero bytes, then
        // position 3. With true it is 0x0B57, 16 bytes: item, position, then quantity.
        Assert.Equal(new byte[] { 0x0F, 0x0B, 18, 0, 0xF5, 1, 0, 0, 2, 0, 0, 0, 0, 0, 3, 0, 0, 0 }, await Enviado("SendBuyList", false, compra));
        Assert.Equal(new byte[] { 0x57, 0x0B, 16, 0, 0xF5, 1, 0, 0, 3, 0, 0, 0, 2, 0, 0, 0 }, await Enviado("SendBuyList", true, compra));
        Assert.Equal(new byte[] { 0x12, 0x0B }, await Enviado("CloseBuyWindow", false));
        Assert.Equal(new byte[] { 0x58, 0x0B }, await Enviado("CloseBuyWindow", true));
    }
}
