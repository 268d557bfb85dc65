/*
 * Checks the requests the world scene sends to the map server and the state its handlers leave
 * behind. The constructor links a NetClient to a loopback server, installs a bare GameClient as
 * the static Instance with that client as Map, and gives the scene the handler table. Registrar*
 * methods, called through Chamar, fill that table. Receber then runs a handler on a built packet,
 * and Recebido reads what reached the server side. Dispose clears Instance because the static is
 * shared with the other classes in the "Estado do jogo" collection, whose tests xUnit does not run
 * in parallel.
 */
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.CompilerServices;
using EvneVik.Data;
using EvneVik.Game;
using EvneVik.Net;
using EvneVik.UI;
using Xunit;

namespace EvneVik.Tests;

/// <summary>
/// Os pedidos do mundo ao servidor de mapa, lidos do lado de um servidor de teste em 127.0.0.1, e o estado
/// que os handlers deixam. GameClient, WorldScene, Hud e Entity são nós do motor: saem sem construtor
/// (nada do motor roda) e levam só os campos que o caminho lê.
/// </summary>
[Collection("Estado do jogo")]
public sealed class PacotesEnviadosTests : IDisposable
{
    const BindingFlags Privado = BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;
    readonly NetClient _mapa;
    readonly TcpClient _servidor;
    readonly WorldScene _mundo = SemMotor<WorldScene>();
    readonly Dictionary<ushort, Action<Packet>> _handlers = new();

    public PacotesEnviadosTests()
    {
        (_mapa, _servidor) = RedeTests.Conectar().Result;
        var jogo = SemMotor<GameClient>();
        typeof(GameClient).GetProperty("Map")!.SetValue(jogo, _mapa);
        typeof(GameClient).GetProperty("Instance")!.SetValue(null, jogo);
        // The scene gets this same dictionary, so handlers registered by its methods are the ones
        // Receber looks up.
        Campo(_mundo, "_handlers", _handlers);
        Campo(_mundo, "_entidades", new Dictionary<uint, Entity>());
    }

    public void Dispose()
    {
        typeof(GameClient).GetProperty("Instance")!.SetValue(null, null);
        _mapa.Dispose();
        _servidor.Dispose();
    }

    /// <summary>Um nó do motor sem construtor nem finalizador: só os campos.</summary>
    internal static T SemMotor<T>()
    {
        // Field initializers are skipped as well, so every field a tested path reads must be set
        // with Campo.
        var o = (T)RuntimeHelpers.GetUninitializedObject(typeof(T));
        GC.SuppressFinalize(o);
        return o;
    }

    /// <summary>
    /// A wrong field name makes GetField return null, and the test fails with a
    /// NullReferenceException.
    /// </summary>
    internal static void Campo(object dono, string nome, object valor) => dono.GetType().GetField(nome, Privado)!.SetValue(dono, valor);

    /// <summary>
    /// Throws KeyNotFoundException if no Registrar* call registered the id first.
    /// </summary>
    void Receber(int id, Action<BinaryWriter> corpo) => _handlers[(ushort)id](new Packet((ushort)id, Dados.Of(w => { w.H(id); corpo(w); })));

    /// <summary>
    /// The overload is chosen by the runtime types of the arguments. For example, 6 and 900L select
    /// an (int, long) method.
    /// </summary>
    void Chamar(string metodo, params object[] argumentos) =>
        typeof(WorldScene).GetMethod(metodo, Privado, argumentos.Select(a => a.GetType()).ToArray())!.Invoke(_mundo, argumentos);

    /// <summary>
    /// ReadExactly blocks until the full size has arrived. If the scene sends fewer bytes, the test
    /// fails after the 5 second timeout.
    /// </summary>
    byte[] Recebido(int tamanho)
    {
        var bytes = new byte[tamanho];
        var s = _servidor.GetStream();
        s.ReadTimeout = 5000;
        s.ReadExactly(bytes);
        return bytes;
    }

    [Fact]
    public void Captcha_AImagemVemEm0A58E0A59EARespostaSaiComo0A5C()
    {
        Chamar("RegistrarPacotesOnlineECaptcha");
        Receber(0x0A58, w => { w.H(4); w.I(0); });   // a imagem terá 4 bytes
        Receber(0x0A59, w => { w.H(10); w.I(0); w.B(0x42, 0x4D); });   // o primeiro pedaço, do 8 ao fim
        // The image was announced as 4 bytes but only 2 arrived, so the rest stays zero.
        Assert.Equal(new byte[] { 0x42, 0x4D, 0, 0 }, _mundo.GetType().GetField("captchaDados", Privado)!.GetValue(_mundo));
        Chamar("SendNameRequest", "x7Kq");
        // 18 bytes: 2 for the id plus the 16-byte name field.
        Assert.Equal(Dados.Of(w => { w.H(0x0A5C); w.Nome("x7Kq", 16); }), Recebido(18));
    }

    [Fact]
    public void Agencia_PedirEntradaManda0AE6ComPersonagemEConta()
    {
        Chamar("RegistrarPacotes");
        AgenciaWindow.PedirEntrada(150001, 2000001);
        Assert.Equal(Dados.Of(w => { w.H(0x0AE6); w.I(150001, 2000001); }), Recebido(10));
    }

    [Fact]
    public void Mail_0B63LeACartaE0B3FAnexaOItem()
    {
        Chamar("RegistrarPacotes");
        Mail.ClearWrite();
        // The inbox entry with id 7 has to exist before 0x0B63 can fill it in.
        Mail.ParseList(Dados.Of(w => { w.Write(new byte[5]); w.B(0); w.Write(7L); w.B(0, 4); w.Nome("Kafra", 24); w.I(3600); w.H(0); }));
        Receber(0x0B63, w => { w.H(29); w.B(0); w.Write(7L); w.H(5); w.Write(0L); w.B(0); w.Nome("Corpo", 5); });
        Receber(0x0B3F, w => { w.B(0); w.H(5, 3); w.I(501); w.Write(new byte[53]); });
        var carta = Assert.Single(Mail.Inbox);   // a leitura nao apaga a caixa
        var anexo = Assert.Single(Mail.Attached).Item;
        Assert.Equal((7ul, true, "Corpo"), (carta.Id, carta.Loaded, carta.Body));
        Assert.Equal((5, 3, 501), (anexo.Index, anexo.Amount, anexo.ItemId));
    }

    [Fact]
    public void Guild_AliancaEOposicaoMandamAContaDoAlvo()
    {
        Chamar("RegisterGuildHandlers");
        (Session.AccountId, Session.Current) = (0x11, new CharInfo { CharId = 0x22 });
        Guild.Alliance(0x33);
        Guild.Opposition(0x33);
        Session.Current = null;
        // Both requests are read together: 0x0170 with target 0x33, account 0x11 and char 0x22 (14
        // bytes), then 0x0180 with target 0x33 (6 bytes).
        Assert.Equal(new byte[] { 0x70, 1, 0x33, 0, 0, 0, 0x11, 0, 0, 0, 0x22, 0, 0, 0, 0x80, 1, 0x33, 0, 0, 0 }, Recebido(20));
    }

    [Fact]
    public void Runas_ATabuaEmUsoVemEm0BF2()
    {
        Chamar("RegistrarPacotesExtras");
        Receber(0x0BF2, w => { w.B(0); w.H(3); w.I(25, 0); });   // runa 3 na tábua 25
        Assert.Equal((3, 25), ((int, int))_mundo.GetType().GetField("runaEmUso", Privado)!.GetValue(_mundo)!);
    }

    [Fact]
    public void Guild_OEmblemaNovoEm0B47PedeOEmblema()
    {
        Chamar("RegisterGuildHandlers");
        Receber(0x0B47, w => w.I(0x33, 2, 0x11));   // guilda, emblema, conta
        // Only the guild id 0x33 goes into the 0x0151 request.
        Assert.Equal(new byte[] { 0x51, 1, 0x33, 0, 0, 0 }, Recebido(6));
    }

    [Fact]
    public void Status_MaxHpSpEMaxSpChegamAoPersonagemDoJogador()
    {
        var hud = SemMotor<Hud>();
        Campo(hud, "_status", SemMotor<StatusPanel>());
        var jogador = SemMotor<Entity>();
        jogador.MaxHp = 500;   // o da seleção de personagem
        Campo(_mundo, "_hud", hud);
        Campo(_mundo, "_jogador", jogador);
        // Parameters 6, 7 and 8 land on MaxHp, Sp and MaxSp of both the entity and the Hud,
        // replacing the 500 set above.
        Chamar("AplicarParametro", 6, 900L);
        Chamar("AplicarParametro", 7, 40L);
        Chamar("AplicarParametro", 8, 80L);
        Assert.Equal((900, 40, 80), (jogador.MaxHp, jogador.Sp, jogador.MaxSp));
        Assert.Equal((900, 40, 80), (hud.MaxHp, hud.Sp, hud.MaxSp));
    }

    [Fact]
    public void Mercenario_SoAMorteOuOFimDoContratoLimpamAFicha()
    {
        void Sumir(uint id, int tipo) => Chamar("AoSumirUnidade", new Packet(0x0080, Dados.Of(w => { w.H(0x0080); w.I((int)id); w.B(tipo); })));
        Mercenario.Gid = 77;
        // A different id leaves the mercenary untouched.
        Sumir(78, 1);
        Sumir(77, 0);   // so saiu de vista
        Assert.True(Mercenario.Ativo);
        Sumir(77, 1);
        Assert.False(Mercenario.Ativo);
        Mercenario.Gid = 77;
        MsgStrings.Carregar("");
        // Status 0x0291 with 1267 also clears the sheet, even with no unit leaving.
        Chamar("CpStatus", new Packet(0x0291, Dados.Of(w => w.H(0x0291, 1267))));
        Assert.False(Mercenario.Ativo);
    }
}
