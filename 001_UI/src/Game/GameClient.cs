/*
 * Runs the client's connection flow from login to the game map, one server at a time. DoLogin
 * sends the credentials; OnLoginAceito fills Session and connects to the first character server;
 * the selection screen then receives the character list and the PIN state as packets; SelectChar
 * leads to OnServidorDeMapa and ConnectMap, which opens WorldScene. Each frame, _Process drains
 * the queued login and character packets through two id-to-handler tables and pings the character
 * server. Connection and PIN state is kept on this node and in the static Session. Fail and
 * ShowLogin close every connection and return to the login screen.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading.Tasks;
using Godot;
using EvneVik.Core;
using EvneVik.Data;
using EvneVik.Net;
using EvneVik.UI;

namespace EvneVik.Game;

public partial class GameClient : Godot.Node
{
    /// <summary>
    /// Set in _EnterTree so other code can reach this node; if a second node enters the tree, it
    /// replaces the first.
    /// </summary>
    public static GameClient Instance { get; private set; }

    /// <summary>
    /// Each connect attempt replaces the client with a new NetClient, and CloseAll sets all three
    /// to null; Login is closed as soon as the character server list has been read.
    /// </summary>
    public NetClient Login { get; private set; }
    public NetClient Char  { get; private set; }
    /// <summary>
    /// Map stays null while on the selection screen, and _Process relies on that to tell a lost
    /// character connection from the expected close after entering the map.
    /// </summary>
    public NetClient Map   { get; private set; }

    /// <summary>
    /// The screen currently shown as a child; SetScreen frees the previous one before adding the
    /// next, so only one screen is active.
    /// </summary>
    private Godot.Node _screen;
    /// <summary>
    /// Seconds since the last character server ping; set back to zero after each ping.
    /// </summary>
    private double _charPing;

    /// <summary>
    /// Raised whenever Session.Characters, deletion times or the selection extras change, so the
    /// selection screen can redraw.
    /// </summary>
    public event Action CharListChanged;
    public event Action<string> CharError;

    // Handlers do servidor de login e do servidor de personagens, despachados no _Process.
    private readonly Dictionary<ushort, Action<Packet>> onLogin = new();
    /// <summary>
    /// Ids with no entry are logged and dropped by Despachar; some ids map to empty lambdas so they
    /// are consumed without a log line.
    /// </summary>
    private readonly Dictionary<ushort, Action<Packet>> onChar  = new();

    // Login automatico por linha de comando (teste em bloco): "usuario:senha".
    public string AutoLogin;
    // Entrar sozinho nesta vaga assim que a lista de personagens chegar.
    public string AutoChar;
    // Criar um personagem com este nome na primeira vaga livre.
    public string AutoCreate;
    // PIN da conta (4 digitos) para responder quando o servidor pedir.
    public string AutoPin;
    // Indice da classe inicial do personagem criado sozinho (CustomJobs.Iniciais).
    public int AutoCreateClasse;
    // Atributos FORCA,AGI,VIT,INT,DES,SOR do personagem criado sozinho.
    public int[] AutoCreateAtributos;
    // Login automatico: nao grava o ultimo usuario.
    private bool _autoLogin;

    // Conta de teste: segue sem criar PIN quando a conta nao tem um.
    private bool _emTeste;

    // Pediu a entrada ao servidor de login e a resposta ainda nao chegou.
    private bool _esperandoLogin;

    /// <summary>
    /// While true, SelectChar and TrocarPin refuse to act and AutoSelect holds its slot in
    /// _autoSlotAfterPin.
    /// </summary>
    private bool _pinPending;   // o servidor pediu PIN e a resposta ainda nao chegou
    private bool _pinPedido;    // o servidor mandou pedir o PIN (caiu no modo PIN)
    /// <summary>
    /// Cleared by ParseCharList and set by PedirExtras, so the extras are requested at most once
    /// per list.
    /// </summary>
    private bool _extrasPedidos; // extras da selecao ja pedidos desde a ultima lista

    // Estado do PIN da conta.
    private const int MaxErrosPin = 3;
    /// <summary>
    /// Remembers which PIN request was sent last, so the server's next state reply (accepted,
    /// forbidden or wrong) reopens the matching dialog.
    /// </summary>
    private enum AcaoPin { Nenhuma, Informar, Criar, Trocar, TrocarExpirado }
    private AcaoPin _pinAcao;
    /// <summary>
    /// Seed and account value from the last PIN state packet; every PIN sent is encrypted with this
    /// seed and sent with this account value.
    /// </summary>
    private uint _pinSeed;
    private uint _pinConta;
    /// <summary>
    /// Wrong PINs since the character connection opened; at MaxErrosPin the connection is dropped.
    /// Example: after two wrong PINs, one try remains.
    /// </summary>
    private int  _pinErros;
    /// <summary>
    /// The open PIN dialog, if any; FecharJanelaDoPin discards it before another opens, so dialogs
    /// never stack.
    /// </summary>
    private PinDialog _pinJanela;
    /// <summary>
    /// Slot to enter automatically once the PIN is accepted; -1 means none.
    /// </summary>
    private int _autoSlotAfterPin = -1;

    // O servidor usa PIN nesta conta.
    public bool PinAtivo { get; private set; }
    /// <summary>
    /// Set by PIN states 2 and 4 and cleared when a new PIN is accepted; while set, TrocarPin opens
    /// the create dialog instead of the change dialog.
    /// </summary>
    public bool SemPin { get; private set; } // a conta ainda nao tem pin; oferece criar

    /// <summary>
    /// Cleared together with SemPin when the server accepts the new PIN.
    /// </summary>
    private bool _mandouPinNovo;   // estamos criando um PIN novo

    public event Action<string> CharAviso;

    /// <summary>
    /// Set by DeleteChar and ConfirmarExclusao so the reply handlers know which entry to remove; 0
    /// means nothing is waiting.
    /// </summary>
    private uint _apagando;   // charId do pedido de exclusao em espera de resposta
    /// <summary>
    /// The timeout in MarcarExclusao compares against this; the server reply sets it to 0, so a
    /// late timer does nothing.
    /// </summary>
    private uint _marcando;   // charId do 0x0827 (marcar exclusao) em espera
    public event Action<uint> ExclusaoSemResposta; // timeout: cai no jeito antigo (email)
    public event Action<uint> ExclusaoMarcada;

    public override void _EnterTree()
    {
        Instance = this;
    }

    /// <summary>
    /// Every handler is registered before the first screen is shown, so any packet that arrives
    /// later finds its handler.
    /// </summary>
    public override void _Ready()
    {
        onLogin[0x0AC4] = OnLoginAceito;
        onLogin[0x083E] = OnLoginRecusado;
        onLogin[0x006A] = OnLoginRecusadoAntigo;
        onLogin[0x0081] = OnLoginBloqueado;
        onChar[0xFFFF] = _ => { };
        // Slot count is byte 7 when present and nonzero, else bytes 4 to 6 added, never below 1.
        // Example: a 7-byte packet with 3, 2 and 1 there gives 6; all zeros give 1.
        onChar[0x082D] = pkt => Session.MaxSlots = Math.Max(1,
            pkt.Data.Length > 7 && pkt.Data[7] > 0 ? pkt.Data[7] : pkt.Data[4] + pkt.Data[5] + pkt.Data[6]);
        onChar[0x0CFB] = OnExtrasDaSelecao;
        onChar[0x006B] = OnListaDePersonagens;
        onChar[0x0B72] = OnListaPorPagina;
        onChar[0x09A0] = OnAvisoDeLista;
        onChar[0x020D] = _ => { };
        onChar[0x08B9] = OnEstadoDoPin;
        onChar[0x006C] = OnEntradaRecusada;
        onChar[0x0828] = OnRespostaMarcarExclusao;
        onChar[0x082A] = OnRespostaConfirmarExclusao;
        onChar[0x082C] = OnRespostaCancelarExclusao;
        onChar[0x0AC5] = OnServidorDeMapa;
        onChar[0x0840] = OnMapaFora;
        onChar[0x0B6F] = OnPersonagemCriado;
        onChar[0x006E] = OnCriacaoRecusada;
        onChar[0x006F] = OnPersonagemApagado;
        onChar[0x0070] = OnExclusaoRecusada;
        onChar[0x0081] = OnDesconectado;
        onChar[0x0187] = _ => { };
        // The login screen opens with whatever CrashReport.PreviousCrash holds as its message.
        ShowLogin(CrashReport.PreviousCrash);
    }

    /// <summary>Texto do motivo de uma desconexao pelo codigo do servidor.</summary>
    public static string MotivoDaQueda(int codigo)
    {
        // Several server codes share one message; any code not listed falls to the generic text.
        string msg = codigo switch
        {
            0 or 100 => "Voce foi desconectado por uso irregular.",
            1        => "O servidor foi fechado.",
            2        => "Alguem entrou com esta conta em outro lugar.",
            3        => "Conexao perdida: muito atraso entre voce e o servidor.",
            4        => "O servidor esta lotado. Tente de novo daqui a pouco.",
            5        => "Esta conta nao tem idade para jogar.",
            8        => "O servidor ainda reconhece a sua ultima conexao. Aguarde uns segundos e tente de novo.",
            9 or 101 or 102 or 106 => "Conexoes demais deste endereco de IP.",
            10       => "O tempo de jogo pago desta conta acabou.",
            15       => "Voce foi desconectado por um GM.",
            108      => "Este endereco de IP esta bloqueado.",
            109      => "Senha errada vezes demais. Tente mais tarde.",
            110      => "Esta classe nao pode entrar no servidor agora.",
            _        => "Voce foi desconectado do servidor.",
        };
        // Codigo desconhecido leva o numero entre parenteses.
        string msgT = Core.Lang.T(msg);
        // Must list the same codes as the switch above, or a listed code would also get its number
        // appended. Example: code 7 is not known, so the result is the generic text plus " (7)".
        bool conhecido = codigo is 0 or 1 or 2 or 3 or 4 or 5 or 8 or 9 or 10 or 15 or 100 or 101 or 102 or 106
                                or 108 or 109 or 110;
        return msgT + (conhecido ? "" : $" ({codigo})");
    }

    /// <summary>Fecha as conexoes e mostra a tela de login.</summary>
    public void ShowLogin(string message = null)
    {
        // Closing first keeps an old connection from delivering packets while the new screen is
        // up.
        CloseAll();
        var login = new LoginScreen { Message = message };
        SetScreen(login);
        if (AutoLogin != null)
        {
            // Without a colon the password is empty.
            string[] p = AutoLogin.Split(':');
            // Cleared before the deferred call so a later ShowLogin, such as the one from Fail,
            // does not log in again.
            AutoLogin = null;
            // Deferred so the login screen is already in the tree when DoLogin calls SetBusy on
            // it.
            CallDeferred(nameof(DeferredLogin), p[0], p.Length > 1 ? p[1] : "");
        }
    }

    private void DeferredLogin(string u, string p)
    {
        _autoLogin = true; // login automatico em bloco: nao grava o ultimo usuario
        _emTeste = true;   // conta de teste: segue sem criar PIN
        DoLogin(u, p);
    }

    private void SetScreen(Godot.Node screen)
    {
        // QueueFree removes the old screen at the end of the frame, not immediately.
        _screen?.QueueFree();
        _screen = screen;
        AddChild(screen);
        // Presence text is set on every screen change: the selection screen gets one text, any
        // other screen the menu text.
        string estado = screen is CharSelectScreen ? "Escolhendo o personagem" : "No menu";
        DiscordPresenca.Definir(estado);
    }

    /// <summary>
    /// Only connects and sends the request; the answer comes later through _Process to
    /// OnLoginAceito or one of the refusal handlers.
    /// </summary>
    public async Task DoLogin(string user, string pass)
    {
        Session.Username = user;
        // Reset so PIN flags from an earlier account do not carry over.
        PinAtivo = false;
        SemPin = false;
        if (_screen is LoginScreen ls) ls.SetBusy("Conectando...");

        try
        {
            Login?.Dispose();
            Login = new NetClient("login");
            await Login.ConnectAsync(ClientConfig.LoginHost, ClientConfig.LoginPort);

            // 55-byte packet: a u32 of 20, user and password in 24 fixed bytes each, then a u8 of
            // 22.
            var w = new PacketWriter(0x0064, 55);
            w.U32(20).Fixed(user, 24, true).Fixed(pass, 24, true).U8(22);
            Login.Send(w);
            // Marca so DEPOIS de pedir a entrada: e isto que distingue o fecho esperado
            // do silencioso de um servidor que nao responde (ver _Process).
            _esperandoLogin = true;

            if (!_autoLogin)
            {
                string lembrar = user;
                // O sufixo _M/_F no fim do usuario nao entra no nome guardado.
                if (lembrar.Length > 2 && lembrar[^2] == '_' && "MmFf".Contains(lembrar[^1])) lembrar = lembrar[..^2];
                ClientConfig.LastUser = lembrar;
                ClientConfig.Save();
            }
            // Reset once the request is sent, so later manual logins save the user again.
            _autoLogin = false;
        }
        catch (Exception e)
        {
            // NoOficial hides the host and port from the message.
            Fail(ClientConfig.NoOficial
                ? Core.Lang.F("Nao foi possivel conectar ao servidor: {0}", e.Message)
                : Core.Lang.F("Nao foi possivel conectar ao servidor de login ({0}:{1}): {2}",
                    ClientConfig.LoginHost, ClientConfig.LoginPort, e.Message));
        }
    }

    /// <summary>
    /// Ids from offset 4, sex at 46, an optional 17-byte token at 47, then 160-byte server blocks
    /// from offset 64.
    /// </summary>
    private void OnLoginAceito(Packet pkt)
    {
        _esperandoLogin = false;
        Core.LoginSalvo.Confirmar();
        BinReader r = pkt.Reader(4);
        Session.LoginId1 = r.U32();
        Session.AccountId = r.U32();
        Session.LoginId2 = r.U32();
        r.Pos = 46;
        Session.Sex = pkt.Data[46];
        // The token is read only when the packet has at least 64 bytes; shorter packets leave it
        // empty.
        Session.WebToken = pkt.Data.Length >= 64 ? new BinReader(pkt.Data, 47).FixedString(17) : "";

        Session.CharServers.Clear();
        {
            // Blocos de 160 bytes: IP (4), porta, nome (20), usuarios, tipo.
            for (int p = 64; p + 160 <= pkt.Data.Length; p += 160)
            {
                // A trailing partial block is ignored. Example: 384 bytes give blocks at 64 and
                // 224, since 224 + 160 = 384 still fits.
                BinReader b = new BinReader(pkt.Data, p);
                // The IP is built from the four raw bytes in order; the reader then skips them to
                // reach the port.
                string ip = $"{pkt.Data[p]}.{pkt.Data[p + 1]}.{pkt.Data[p + 2]}.{pkt.Data[p + 3]}";
                b.Pos += 4;
                Session.CharServers.Add(new CharServerInfo
                {
                    Ip = ip,
                    Port = b.U16(),
                    Name = Core.Enc.ToDisplay(b.FixedString(20)),
                    Users = b.U16(),
                    Type = b.U16(),
                });
            }
        }
        Core.Log.Info($"Login OK: AID {Session.AccountId}, {Session.CharServers.Count} servidor(es) de personagem");

        // The login connection has done its job; everything from here goes through the character
        // server.
        Login.Close("login concluido");

        if (Session.CharServers.Count == 0)
        {
            Fail("Nenhum servidor de personagens disponivel.");
            return;
        }

        // The first listed server is the one used.
        ConnectChar(Session.CharServers[0]);
    }

    /// <summary>
    /// Resets the per-connection PIN and deletion state, sends the 17-byte entry request and opens
    /// the selection screen; the list and the PIN state arrive later as packets.
    /// </summary>
    private async Task ConnectChar(CharServerInfo cs)
    {
        Session.CharServer = cs;
        try
        {
            Char?.Dispose();
            Char = new NetClient("char");
            Char.ExpectRawAccountId();
            // 127.0.0.1 ou 0.0.0.0 querem dizer "este mesmo endereco do login": usa o LoginHost.
            string cIp = cs.Ip == "127.0.0.1" || cs.Ip == "0.0.0.0" ? ClientConfig.LoginHost : cs.Ip;
            await Char.ConnectAsync(cIp, cs.Port);

            // Reuses the ids and sex received at login; the u16 zero is sent as is.
            Char.Send(new PacketWriter(0x0065, 17)
                .U32(Session.AccountId).U32(Session.LoginId1).U32(Session.LoginId2).U16(0).U8(Session.Sex));
            // Cleared so entries from an earlier visit do not show while the new list loads.
            Session.Characters.Clear();
            _pinPending = false;
            _pinPedido = false;
            _autoSlotAfterPin = -1;
            _pinErros = 0;
            _pinAcao = AcaoPin.Nenhuma;
            _marcando = 0;

            var scene = new CharSelectScreen();
            SetScreen(scene);
        }
        catch (Exception e)
        {
            Fail(Core.Lang.F("Falha ao conectar no servidor de personagens: {0}", e.Message));
        }
    }

    /// <summary>
    /// Reads 175-byte records from start, keyed by slot, so a repeated slot overwrites. Example:
    /// start 27 with 377 bytes gives two records, at 27 and 202.
    /// </summary>
    private void ParseCharList(byte[] d, int start)
    {
        for (int p = start; p + 175 <= d.Length; p += 175)
        {
            var c = CharInfo.Parse(d, p);
            Session.Characters[c.Slot] = c;
        }
        CharListChanged?.Invoke();
        // Cleared so each new list leads to a fresh extras request.
        _extrasPedidos = false;
        // Espera 1.5s antes de pedir os extras da selecao.
        GetTree().CreateTimer(1.5).Timeout += OnListaEstavel;

        // Auto creation runs only for a list whose records start at 4, in the first free slot
        // counted up from 0. Example: slots 0 and 1 taken gives slot 2.
        if (AutoCreate != null && start == 4)
        {
            int slot = 0;
            while (Session.Characters.ContainsKey(slot)) slot++;
            // Hair color 1 and style 2; the class index wraps with modulo, so any AutoCreateClasse
            // picks an entry.
            CreateChar(AutoCreate, slot, 1, 2, Session.Sex,
                CustomJobs.Iniciais[AutoCreateClasse % CustomJobs.Iniciais.Length].Item1, AutoCreateAtributos);
            // Cleared so creation runs once.
            AutoCreate = null;
        }
        // Cleared before selecting, so a later list does not select again.
        if (AutoChar != null && int.TryParse(AutoChar, out int s) && Session.Characters.ContainsKey(s))
        {
            AutoChar = null;
            AutoSelect(s);
        }
    }

    /// <summary>
    /// Needs a live character connection; the flag limits it to one request per list.
    /// </summary>
    private void PedirExtras()
    {
        if (_extrasPedidos || Char == null || !Char.Connected) return;
        _extrasPedidos = true;
        Char.Send(new PacketWriter(0x0CFA, 2));
    }

    /// <summary>
    /// Entra sozinho no personagem desta vaga (teste). Se o PIN ainda estiver pendente,
    /// a vaga fica guardada e a entrada acontece depois de o PIN ser aceito.
    /// </summary>
    private void AutoSelect(int slot)
    {
        // The 0.6 s delay means _pinPending is checked when the timer fires, not when AutoSelect
        // is called.
        GetTree().CreateTimer(0.6).Timeout += () =>
        {
            if (_pinPending)
                _autoSlotAfterPin = slot; // nao abre o personagem por baixo da janela de PIN
            else
                SelectChar(slot);
        };
    }

    private void FecharJanelaDoPin()
    {
        // IsInstanceValid skips a dialog that was already freed, for example together with its
        // screen.
        if (_pinJanela != null && GodotObject.IsInstanceValid(_pinJanela)) _pinJanela.Descartar();
        _pinJanela = null;
    }

    private void MandarPin(string pin)
    {
        // Set before sending, so the reply is matched against this request.
        _pinAcao = AcaoPin.Informar;
        Char?.Send(new PacketWriter(0x08B8, 10).U32(_pinConta).Bytes(PinDialog.Encrypt(_pinSeed, pin)));
    }

    private void MandarPinNovo(string pin)
    {
        _pinAcao = AcaoPin.Criar;
        // Lets the accepted state clear SemPin.
        _mandouPinNovo = true;
        Char?.Send(new PacketWriter(0x08BA, 10).U32(_pinConta).Bytes(PinDialog.Encrypt(_pinSeed, pin)));
    }

    // PIN atual + PIN novo, num pacote so.
    private void MandarTrocaDePin(string atual, string novo, bool expirado)
    {
        // The expired variant is remembered so a wrong or forbidden reply reopens the expired
        // dialog, whose cancel leads back to login.
        _pinAcao = expirado ? AcaoPin.TrocarExpirado : AcaoPin.Trocar;
        Char?.Send(new PacketWriter(0x08BE, 14).U32(_pinConta)
            .Bytes(PinDialog.Encrypt(_pinSeed, atual)).Bytes(PinDialog.Encrypt(_pinSeed, novo)));
    }

    private void AbrirPedirPin(string erro)
    {
        FecharJanelaDoPin();
        // Without a screen there is nothing to attach the dialog to, and the request is dropped.
        if (_screen == null) return;
        // Tries left shown in the dialog: MaxErrosPin minus the errors so far.
        PinDialog.Restam = MaxErrosPin - _pinErros;
        _pinJanela = PinDialog.Pedir(_screen, Core.Lang.T("Digite o PIN da sua conta."), erro, MandarPin, OnPinCancelado);
    }

    private void AbrirCriarPin(string erro)
    {
        FecharJanelaDoPin();
        if (_screen == null) return;
        // Cancel only closes the dialog and leaves the account without a PIN.
        _pinJanela = PinDialog.Criar(_screen,
            Core.Lang.T("Sua conta ainda nao tem PIN. Crie um de 4 numeros: ele sera pedido sempre que voce entrar. Se preferir, crie depois pelo botao Criar PIN."),
            erro, MandarPinNovo, OnCriarPinCancelado);
    }

    private void AbrirTrocarPin(bool expirado, string erro)
    {
        FecharJanelaDoPin();
        if (_screen == null) return;
        // The expired case cannot be skipped: its cancel returns to login, while cancelling a
        // normal change only clears the action.
        if (expirado)
        {
            _pinJanela = PinDialog.Trocar(_screen, Core.Lang.T("PIN expirado"),
                Core.Lang.T("Seu PIN expirou. Digite o PIN atual para criar um novo."), erro,
                OnTrocaExpiradaConfirmada, OnTrocaExpiradaCancelada);
            return;
        }
        _pinJanela = PinDialog.Trocar(_screen, Core.Lang.T("Trocar PIN"), Core.Lang.T("Digite o PIN atual."), erro,
            OnTrocaConfirmada, OnTrocaCancelada);
    }

    /// <summary>
    /// Called from the selection screen; does nothing without PIN support, while a PIN exchange is
    /// pending or without a connection, and creates a PIN when the account has none.
    /// </summary>
    public void TrocarPin()
    {
        if (!PinAtivo || _pinPending || Char == null) return;
        if (SemPin)
        {
            _pinPending = true;
            AbrirCriarPin(null);
            return;
        }
        AbrirTrocarPin(false, null);
    }

    private void OnEstadoDoPin(Packet pkt)
    {
        // Seed at 2, account value at 6 and state at 10; seed and account are stored even when the
        // state is ignored below.
        _pinSeed = BitConverter.ToUInt32(pkt.Data, 2);
        _pinConta = BitConverter.ToUInt32(pkt.Data, 6);
        int estado = BitConverter.ToUInt16(pkt.Data, 10);
        AcaoPin anterior = _pinAcao;
        // Once on the map, PIN states no longer open dialogs.
        if (_screen is WorldScene)
        {
            Core.Log.Info($"[pin] estado {estado} recebido dentro do mapa: ignorado");
            return;
        }
        Core.Log.Info($"[pin] estado {estado} (pedido anterior: {anterior})");
        switch (estado)
        {
            // States 0 and 7 close the dialog, reset the counters, request the extras and report a
            // created or changed PIN depending on the request that was answered.
            case 0:
            case 7:
                FecharJanelaDoPin();
                _pinPedido = false;
                PedirExtras();
                if (_mandouPinNovo)
                {
                    SemPin = false;
                    _mandouPinNovo = false;
                }
                _pinPending = false;
                _pinErros = 0;
                _pinAcao = AcaoPin.Nenhuma;
                // anterior was captured before _pinAcao was reset, so the message matches the
                // request just answered.
                if (anterior == AcaoPin.Criar)
                {
                    PinAtivo = true;
                    CharAviso?.Invoke(Core.Lang.T("PIN criado. Guarde bem: ele sera pedido sempre que voce entrar."));
                }
                else if (anterior is AcaoPin.Trocar or AcaoPin.TrocarExpirado)
                {
                    CharAviso?.Invoke(Core.Lang.T("PIN trocado."));
                }
                // A slot held back by AutoSelect is entered now that the PIN is accepted.
                if (_autoSlotAfterPin >= 0)
                {
                    int slot = _autoSlotAfterPin;
                    _autoSlotAfterPin = -1;
                    SelectChar(slot);
                    return;
                }
                break;
            // State 1 asks for the PIN; AutoPin answers once without a dialog.
            case 1:
                PinAtivo = true;
                _pinPending = true;
                _pinPedido = true;
                if (AutoPin != null)
                {
                    MandarPin(AutoPin);
                    AutoPin = null;
                    return;
                }
                AbrirPedirPin(null);
                return;
            // States 2 and 4 mean the account has no PIN; AutoPin creates one, otherwise the user
            // is offered creation.
            case 2:
            case 4:
                PinAtivo = true;
                SemPin = true;
                PedirExtras();
                if (AutoPin != null)
                {
                    _pinPending = true;
                    MandarPinNovo(AutoPin);
                    AutoPin = null;
                    return;
                }
                // _pinPending stays false here, so SelectChar is not blocked for a test account.
                if (_emTeste)
                {
                    Core.Log.Warn("[pin] conta de teste sem PIN; seguindo sem criar");
                    return;
                }
                _pinPending = true;
                AbrirCriarPin(null);
                return;
            // State 3 is an expired PIN; AutoPin is sent through MandarPin as an ordinary PIN, not
            // as a change.
            case 3:
                PinAtivo = true;
                _pinPending = true;
                if (AutoPin != null)
                {
                    MandarPin(AutoPin);
                    AutoPin = null;
                    return;
                }
                AbrirTrocarPin(true, null);
                return;
            // State 5 reopens the dialog that matches the previous action with the rule text; with
            // no such action it becomes an error.
            case 5:
            {
                string proibido = Core.Lang.T("PIN nao permitido: nao use numeros repetidos (1111) nem em sequencia (1234, 4321).");
                if (anterior == AcaoPin.Criar) { AbrirCriarPin(proibido); return; }
                if (anterior == AcaoPin.TrocarExpirado) { AbrirTrocarPin(true, proibido); return; }
                if (anterior == AcaoPin.Trocar) { AbrirTrocarPin(false, proibido); return; }
                CharError?.Invoke(proibido);
                return;
            }
            case 6:
                CharError?.Invoke(Core.Lang.T("O servidor pediu uma confirmacao de documento que este jogo nao usa. Fale com a equipe."));
                return;
            case 8:
            {
                // With MaxErrosPin 3: first wrong PIN leaves 2, second leaves 1, third reaches 0
                // and disconnects.
                _pinErros++;
                int restam = MaxErrosPin - _pinErros;
                if (restam <= 0)
                {
                    FecharJanelaDoPin();
                    Core.Log.Warn("[pin] errou o PIN vezes demais; desconectando");
                    Fail(Core.Lang.F("PIN incorreto {0} vezes. Por seguranca, a conexao foi encerrada. Entre de novo para tentar outra vez.", MaxErrosPin));
                    return;
                }
                string aviso = restam == 1
                    ? Core.Lang.T("PIN incorreto. Resta 1 tentativa antes de desconectar.")
                    : Core.Lang.F("PIN incorreto. Restam {0} tentativas antes de desconectar.", restam);
                // Change dialogs reopen with the warning; any other request reopens the ask dialog
                // and blocks selection again.
                if (anterior == AcaoPin.Trocar) { AbrirTrocarPin(false, aviso); return; }
                if (anterior == AcaoPin.TrocarExpirado) { AbrirTrocarPin(true, aviso); return; }
                _pinPending = true;
                AbrirPedirPin(aviso);
                return;
            }
            default:
                Core.Log.Warn($"[pin] estado desconhecido {estado}");
                break;
        }
    }

    /// <summary>
    /// The answer comes later as the map server packet or a refusal; a missing slot returns
    /// silently.
    /// </summary>
    public void SelectChar(int slot)
    {
        if (_pinPending)
        {
            CharError?.Invoke(Core.Lang.T("Digite o PIN da conta primeiro."));
            return;
        }
        if (!Session.Characters.TryGetValue(slot, out CharInfo c)) return;
        if (c.MarcadoParaApagar)
        {
            CharError?.Invoke(Core.Lang.T("Este personagem esta marcado para exclusao. Cancele a exclusao para jogar com ele."));
            return;
        }
        Session.Current = c;
        // The slot is remembered per account, and quests are cleared so the previous character's
        // quests do not remain.
        ClientConfig.LembrarVaga(Session.AccountId, slot);
        Quests.Clear();
        Char.Send(new PacketWriter(0x0066, 3).U8(slot));
    }

    /// <summary>
    /// Stats go first, only for exactly six values with at least one above 1. Example: six 1s are
    /// not sent; 9, 9, 1, 1, 1, 1 are.
    /// </summary>
    public void CreateChar(string name, int slot, int hairColor, int hairStyle, int sex, int job, int[] atributos = null)
    {
        if (atributos != null && atributos.Length == 6 && Array.Exists(atributos, v => v > 1))
        {
            // Os seis atributos, em ordem FORCA/AGI/VIT/INT/DES/SOR, cada um entre 1 e 99.
            var statusPacket = new PacketWriter(0x0CEF, 8);
            // Each value is clamped: 0 becomes 1 and 120 becomes 99.
            foreach (int v in atributos) statusPacket.U8(Math.Clamp(v, 1, 99));
            Char.Send(statusPacket);
        }
        // 36 bytes: id + nome(24) + vaga + cor do cabelo(2) + estilo(2) + classe(2) + 2 bytes zerados + sexo.
        Char.Send(new PacketWriter(0x0A39, 36)
            .Fixed(name, 24, true).U8(slot).U16(hairColor).U16(hairStyle).U16(job).U16(0).U8(sex));
    }

    public void DeleteChar(uint charId, string email)
    {
        // Recorded so OnPersonagemApagado knows which entry to drop.
        _apagando = charId;
        Char.Send(new PacketWriter(0x01FB, 56).U32(charId).Fixed(email, 50, true));
    }

    /// <summary>
    /// Marca o personagem para exclusao (0x0827). Sem resposta em 5s, cai no caminho
    /// antigo (e-mail) em vez de deixar o pedido pendurado.
    /// </summary>
    public void MarcarExclusao(uint charId)
    {
        if (Char == null) return;
        // The timer captures charId; if a newer mark has started, _marcando differs and the old
        // timer does nothing.
        _marcando = charId;
        Char.Send(new PacketWriter(0x0827, 6).U32(charId));
        GetTree().CreateTimer(5.0).Timeout += () =>
        {
            if (_marcando != charId) return;
            _marcando = 0;
            Core.Log.Warn("[apagar] o servidor nao respondeu ao 0x0827; usando o jeito antigo (e-mail)");
            ExclusaoSemResposta?.Invoke(charId);
        };
    }

    public void ConfirmarExclusao(uint charId, string aammdd)
    {
        if (Char == null) return;
        _apagando = charId;
        // Up to six ASCII bytes are copied into a zeroed buffer; shorter or null text leaves the
        // rest zero. Example: "9503" gives four digits and two zero bytes.
        byte[] d6 = new byte[6];
        byte[] src = System.Text.Encoding.ASCII.GetBytes(aammdd ?? "");
        Array.Copy(src, d6, Math.Min(6, src.Length));
        Char.Send(new PacketWriter(0x0829, 12).U32(charId).Bytes(d6));
    }

    public void CancelarExclusao(uint charId)
    {
        Char?.Send(new PacketWriter(0x082B, 6).U32(charId));
    }

    /// <summary>
    /// Linear search over the list; null when no character has that id.
    /// </summary>
    private static CharInfo CharPor(uint charId)
    {
        foreach (CharInfo ci in Session.Characters.Values)
            if (ci.CharId == charId) return ci;
        return null;
    }

    /// <summary>
    /// 0x0828: charId, resultado (1 = marcado) e segundos ate a exclusao valer.
    /// </summary>
    private void OnRespostaMarcarExclusao(Packet pkt)
    {
        // Char id at 2, status at 6 and seconds left at 10.
        uint charId = BitConverter.ToUInt32(pkt.Data, 2);
        int status = BitConverter.ToInt32(pkt.Data, 6);
        int expiraEm = BitConverter.ToInt32(pkt.Data, 10);
        _marcando = 0;
        if (status == 1)
        {
            CharInfo c = CharPor(charId);
            // Negative seconds are clamped to 0; the notice with the date is shown only when the
            // seconds are above zero.
            if (c != null) c.ApagaEm = DateTime.Now.AddSeconds(Math.Max(0, expiraEm));
            CharListChanged?.Invoke();
            if (expiraEm > 0)
                CharAviso?.Invoke(
                    Core.Lang.F("{0} sera apagado a partir de {1}. Antes disso, voce pode cancelar.",
                        c != null ? Core.Enc.ToDisplay(c.Name) : Core.Lang.T("O personagem"),
                        DateTime.Now.AddSeconds(expiraEm).ToString("dd/MM/yyyy HH:mm")));
            ExclusaoMarcada?.Invoke(charId);
            return;
        }
        // Any status other than 1 is a failure; unknown codes get the generic text.
        CharError?.Invoke(status switch
        {
            3 => Core.Lang.T("Nao foi possivel marcar para exclusao: erro no banco de dados do servidor."),
            4 => Core.Lang.T("Nao foi possivel marcar para exclusao: saia da guilda antes."),
            5 => Core.Lang.T("Nao foi possivel marcar para exclusao: saia do grupo antes."),
            _ => Core.Lang.T("Nao foi possivel marcar para exclusao: o personagem ja esta marcado ou a conta esta com a exclusao travada."),
        });
    }

    private void OnRespostaConfirmarExclusao(Packet pkt)
    {
        uint charId = BitConverter.ToUInt32(pkt.Data, 2);
        int resultado = BitConverter.ToInt32(pkt.Data, 6);
        _apagando = 0;
        if (resultado == 1)
        {
            // The break stops the loop right after Remove, so the enumeration does not go on over
            // a changed dictionary.
            foreach (var kv in Session.Characters)
                if (kv.Value.CharId == charId) { Session.Characters.Remove(kv.Key); break; }
            CharListChanged?.Invoke();
            CharAviso?.Invoke(Core.Lang.T("Personagem apagado."));
            return;
        }
        CharError?.Invoke(resultado switch
        {
            2 => Core.Lang.T("Nao foi possivel apagar: o servidor nao permite apagar este personagem (nivel, grupo ou guilda)."),
            3 => Core.Lang.T("Nao foi possivel apagar: erro no banco de dados do servidor."),
            4 => Core.Lang.T("Ainda nao chegou a hora de apagar este personagem."),
            5 => Core.Lang.T("Data de nascimento incorreta. Use AAMMDD (ex.: 950321) ou deixe em branco se a conta nao tem data."),
            6 => Core.Lang.T("Nao foi possivel apagar: o nome nao confere."),
            7 => Core.Lang.T("Nao foi possivel apagar: e-mail incorreto."),
            _ => Core.Lang.T("Nao foi possivel apagar: a conta esta com a exclusao travada ou houve um erro desconhecido."),
        });
        // The list is also redrawn on failure.
        CharListChanged?.Invoke();
    }

    private void OnRespostaCancelarExclusao(Packet pkt)
    {
        uint charId = BitConverter.ToUInt32(pkt.Data, 2);
        // 1 at offset 6 means cancelled; the deletion time is then cleared.
        if (BitConverter.ToInt32(pkt.Data, 6) == 1)
        {
            CharInfo c = CharPor(charId);
            if (c != null) c.ApagaEm = null;
            CharListChanged?.Invoke();
            CharAviso?.Invoke(Core.Lang.T("Exclusao cancelada."));
            return;
        }
        CharError?.Invoke(Core.Lang.T("Nao foi possivel cancelar a exclusao: erro no servidor."));
    }

    private void OnServidorDeMapa(Packet pkt)
    {
        // Char id at 2, a 16-byte map name, raw IP bytes at 22 to 25 and the port at 26.
        BinReader r = pkt.Reader(2);
        uint charId = r.U32();
        Session.MapName = r.FixedString(16);
        Session.MapIp = $"{pkt.Data[22]}.{pkt.Data[23]}.{pkt.Data[24]}.{pkt.Data[25]}";
        r.Pos = 26;
        Session.MapPort = r.U16();
        Core.Log.Info($"Personagem {charId} -> {Session.MapName} em {Session.MapIp}:{Session.MapPort}");

        ConnectMap(Session.MapIp, Session.MapPort);
    }

    public async Task ConnectMap(string ip, int port)
    {
        try
        {
            Map?.Dispose();
            // Tagged with the account and character ids, and Guarda.Preparar runs before
            // connecting.
            Map = new NetClient("map") { GuardaConta = Session.AccountId, GuardaPersonagem = Session.Current.CharId };
            Guarda.Preparar();
            // 127.0.0.1 ou 0.0.0.0 querem dizer "este mesmo endereco do login": usa o LoginHost.
            string ipMapa = ip == "127.0.0.1" || ip == "0.0.0.0" ? ClientConfig.LoginHost : ip;
            await Map.ConnectAsync(ipMapa, port);

            // 23-byte entry packet with the current tick count in milliseconds and a u32 zero.
            Map.Send(new PacketWriter(0x0436, 23)
                .U32(Session.AccountId).U32(Session.Current.CharId).U32(Session.LoginId1)
                .U32((uint)Time.GetTicksMsec()).U32(0).U8(Session.Sex));

            // Map is already set, so _Process does not treat this closed character connection as a
            // loss.
            Char?.Close("entrou no mapa");
            // WorldScene is created only when it is not already shown.
            if (!(_screen is WorldScene))
            {
                var world = new WorldScene();
                SetScreen(world);
            }
        }
        catch (Exception e)
        {
            Fail(Core.Lang.F("Falha ao conectar no servidor de mapa: {0}", e.Message));
        }
    }

    public void ReloadCharSelect()
    {
        // Rebuilds the selection screen only when it is the current one.
        if (_screen is CharSelectScreen)
            SetScreen(new CharSelectScreen());
    }

    public void ReturnToCharSelect()
    {
        // Map is set to null before reconnecting, so _Process checks the character connection
        // again.
        Folego.Reiniciar();
        Map?.Close("voltando para selecao");
        Map = null;
        if (Session.CharServer != null)
            ConnectChar(Session.CharServer);
        else
            ShowLogin("Conexao encerrada.");
    }

    public override void _Process(double delta)
    {
        // Only login and character packets are dispatched here.
        Despachar(Login, onLogin);
        Despachar(Char, onChar);

        // O servidor de login fechou a conexao sem nunca responder ao pedido de entrada.
        if (_esperandoLogin && Login != null && !Login.Connected && !Login.TemPacote)
        {
            // TemPacote is checked so a reply still queued is handled first instead of being
            // reported as silence.
            _esperandoLogin = false;
            Fail(Core.Lang.T("O servidor fechou a conexao sem responder. Se voce tentou varias vezes seguidas, espere 10 minutos e tente de novo."));
        }

        if (Char != null && Char.Connected)
        {
            _charPing += delta;
            // Example: at 60 frames per second a ping goes out about every 601 frames; the counter
            // restarts at 0 with no carry.
            if (_charPing > 10.0)
            {
                _charPing = 0;
                // Ping a cada 10 s para o servidor de personagens.
                Char.Send(new PacketWriter(0x0187, 6).U32(Session.AccountId));
            }
        }

        // Only on the selection screen with no map; uses the connection's close reason when there
        // is one.
        if (Char != null && !Char.Connected && Map == null && _screen is CharSelectScreen)
            ShowLogin(Char.CloseReason ?? "Conexao com o servidor de personagens perdida.");
    }

    private static void Despachar(NetClient cli, Dictionary<ushort, Action<Packet>> os)
    {
        // At most 500 packets per call; the rest stay queued for the next frame.
        if (cli == null) return;
        // Limite por quadro: um flood de pacotes nao trava o jogo.
        for (int n = 500; n-- > 0 && cli.TryDequeue(out var pkt);)
        {
            if (os.TryGetValue(pkt.Id, out var f))
            {
                // A handler exception is logged and the loop continues with the next packet.
                try { f(pkt); } catch (Exception e) { Core.Log.Error($"[{cli.Name}] erro tratando 0x{pkt.Id:X4}: {e}"); }
            }
            else
                Core.Log.Info($"[{cli.Name}] pacote 0x{pkt.Id:X4} ({pkt.Data.Length} bytes) ignorado");
        }
    }

    private void Fail(string msg)
    {
        // Cleared so _Process does not report the same failure again.
        _esperandoLogin = false;
        Core.Log.Warn(msg);
        ShowLogin(msg);
    }

    private void CloseAll()
    {
        // Closed first, then set to null; _ExitTree uses this too.
        Login?.Close("reset");
        Char?.Close("reset");
        Map?.Close("reset");
        Map = null;
        Char = null;
        Login = null;
    }

    /// <summary>Data de ate quando vale a recusa, como texto no pacote; vazio se nao houver.</summary>
    private static string DataDoPacote(byte[] d, int o)
    {
        // Reads up to 20 ASCII bytes, cut at the first zero and trimmed; empty text or text
        // starting with 1970 gives empty, unparseable text is returned as is, else it is
        // reformatted.
        if (d.Length < o + 1) return "";
        string s = System.Text.Encoding.ASCII.GetString(d, o, Math.Min(20, d.Length - o)).Split('\0')[0].Trim();
        if (s.Length == 0 || s.StartsWith("1970")) return "";
        if (!DateTime.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime quando)) return s;
        return quando.ToString("dd/MM/yyyy HH:mm");
    }

    /// <summary>
    /// This refusal has an int code at 2 and the date at 6; the older one has one code byte at 2
    /// and the date at 3.
    /// </summary>
    private void OnLoginRecusado(Packet pkt) => Fail(LoginError(pkt.Reader(2).I32(), DataDoPacote(pkt.Data, 6)));
    private void OnLoginRecusadoAntigo(Packet pkt) => Fail(LoginError(pkt.Data[2], DataDoPacote(pkt.Data, 3)));
    /// <summary>
    /// Code 8 gets its own message; other codes go through MotivoDaQueda.
    /// </summary>
    private void OnLoginBloqueado(Packet pkt) => Fail(pkt.Data[2] == 8
        ? Core.Lang.T("Esta conta ja esta conectada. Aguarde uns segundos e tente de novo (nao clique varias vezes: o servidor bloqueia por 10 minutos).")
        : MotivoDaQueda(pkt.Data[2]));

    /// <summary>0x0CFB: extras da selecao, blocos de 37 bytes por personagem.</summary>
    private void OnExtrasDaSelecao(Packet pkt)
    {
        // The u16 at 2 limits the loop together with the array length. Example: total 78 gives
        // blocks at 4 and 41.
        int total = BitConverter.ToUInt16(pkt.Data, 2);
        for (int p = 4; p + 37 <= Math.Min(total, pkt.Data.Length); p += 37)
        {
            uint charId = BitConverter.ToUInt32(pkt.Data, p);
            uint accId = BitConverter.ToUInt32(pkt.Data, p + 4);
            int vip = pkt.Data[p + 8];
            int x = BitConverter.ToInt16(pkt.Data, p + 9);
            int y = BitConverter.ToInt16(pkt.Data, p + 11);
            string mapa = Core.Enc.ToDisplay(new BinReader(pkt.Data, p + 13).FixedString(24));
            Session.ExtrasDaSelecao[charId] = (accId, vip, x, y, mapa);
        }
        CharListChanged?.Invoke(); // a tela ouve isto e reexibe com o novo status
    }

    /// <summary>
    /// The two list packets differ only in where their records start.
    /// </summary>
    private void OnListaDePersonagens(Packet pkt) => ParseCharList(pkt.Data, 27);
    private void OnListaPorPagina(Packet pkt) => ParseCharList(pkt.Data, 4);

    private void OnAvisoDeLista(Packet pkt)
    {
        Char.Send(new PacketWriter(0x09A1, 64));
    }

    private void OnEntradaRecusada(Packet pkt)
    {
        // Code 0 gets a hint about characters marked for deletion; other codes are shown by
        // number.
        Fail(pkt.Data[2] == 0
            ? Core.Lang.T("O servidor de personagens recusou a entrada. Se o personagem estiver marcado para exclusao, cancele a exclusao antes de jogar.")
            : Core.Lang.F("O servidor de personagens recusou a entrada (codigo {0}).", pkt.Data[2]));
    }

    private void OnMapaFora(Packet pkt)
    {
        // 20-byte entries from 4: an int status, then a 16-byte name with ".gat" removed; status 0
        // means the city can be chosen.
        var cidades = new List<(string cidade, bool pode)>();
        for (int p = 4; p + 20 <= pkt.Data.Length; p += 20)
            cidades.Add((System.Text.Encoding.ASCII.GetString(pkt.Data, p + 4, 16).TrimEnd('\0').Replace(".gat", ""),
                BitConverter.ToInt32(pkt.Data, p) == 0));
        Core.Log.Info($"Mapa do personagem fora do ar; {cidades.Count} cidade(s) para escolher");
        // Slot 0 when no character is current; the first city that can be chosen is sent with it.
        int slotAtual = Session.Current?.Slot ?? 0;
        int destino = cidades.FindIndex(c => c.pode);
        if (destino >= 0)
            Char.Send(new PacketWriter(0x0841, 4).U8(slotAtual).U8(destino));
        else
            CharError?.Invoke(Core.Lang.T("O servidor esta reiniciando. Tente de novo em instantes."));
    }

    private void OnPersonagemCriado(Packet pkt)
    {
        // The record starts at 2 and replaces any entry in that slot.
        var ch = CharInfo.Parse(pkt.Data, 2);
        Session.Characters[ch.Slot] = ch;
        CharListChanged?.Invoke();
        if (AutoChar != null && int.TryParse(AutoChar, out int s) && s == ch.Slot)
        {
            AutoChar = null;
            AutoSelect(s);
        }
    }

    private void OnCriacaoRecusada(Packet pkt)
    {
        CharError?.Invoke(MakeCharError(pkt.Data[2]));
    }

    private void OnPersonagemApagado(Packet pkt)
    {
        // Removes the entry whose id matches _apagando, then clears it.
        foreach (var kv in Session.Characters)
            if (kv.Value.CharId == _apagando) { Session.Characters.Remove(kv.Key); break; }
        _apagando = 0;
        CharListChanged?.Invoke();
    }

    private void OnExclusaoRecusada(Packet pkt)
    {
        // Reason byte at 2; the list is redrawn afterwards.
        _apagando = 0;
        CharError?.Invoke(pkt.Data[2] switch
        {
            0 => "Nao foi possivel apagar: e-mail (ou data de nascimento) incorreto, ou o servidor ainda nao permite apagar este personagem.",
            2 => "Nao foi possivel apagar: saia do grupo e da guilda antes.",
            _ => "Nao foi possivel apagar: o servidor nao encontrou o personagem.",
        });
        CharListChanged?.Invoke();
    }

    private void OnDesconectado(Packet pkt)
    {
        Fail(MotivoDaQueda(pkt.Data[2]));
    }

    private void OnListaEstavel()
    {
        // Runs 1.5 s after a list and waits while a PIN is asked or pending, since an accepted PIN
        // requests the extras itself.
        if (!_pinPending && !_pinPedido) PedirExtras();
    }

    private void OnPinCancelado()
    {
        // Cancelling a required PIN returns to login and closes the connections.
        ShowLogin(null);
    }

    private void OnCriarPinCancelado()
    {
        // Leaves selection unblocked, so the account continues without a PIN.
        _pinPending = false;
        _pinJanela = null;
    }

    private void OnTrocaExpiradaConfirmada(string atual, string novo)
    {
        MandarTrocaDePin(atual, novo, true);
    }

    private void OnTrocaExpiradaCancelada()
    {
        ShowLogin(Core.Lang.T("Para jogar, troque o PIN da conta."));
    }

    private void OnTrocaConfirmada(string atual, string novo)
    {
        MandarTrocaDePin(atual, novo, false);
    }

    private void OnTrocaCancelada()
    {
        // Only clears the action; the account goes on with its current PIN.
        _pinAcao = AcaoPin.Nenhuma;
    }

    private static string MakeCharError(int code)
    {
        return code switch
        {
            0 => "Nome ja existe.",
            1 => "Voce nao tem idade para isso.",
            2 => "Nome proibido ou com simbolos invalidos.",
            3 => "Nao ha vaga livre para criar personagem.",
            _ => $"Nao foi possivel criar o personagem (codigo {code}).",
        };
    }

    private static string LoginError(int code, string data)
    {
        // Codes 6, 100, 101 and unknown codes include the date when there is one; every refusal is
        // logged.
        bool hasDate = !string.IsNullOrEmpty(data);
        string s = code switch
        {
            0  => Core.Lang.T("Usuario nao encontrado. Confira se digitou certo."),
            1  => Core.Lang.T("Senha incorreta."),
            2  => Core.Lang.T("Esta conta expirou."),
            3  => Core.Lang.T("O servidor recusou a conexao. Tente de novo em alguns minutos."),
            4  => Core.Lang.T("Esta conta foi bloqueada pela equipe. Fale com a equipe no Discord."),
            5  => Core.Lang.T("Versao do jogo antiga. Feche e abra o jogo de novo para atualizar."),
            6  => hasDate ? Core.Lang.F("Esta conta esta suspensa ate {0}.", data) : Core.Lang.T("Esta conta esta suspensa temporariamente."),
            7  => Core.Lang.T("O servidor esta lotado. Tente de novo daqui a pouco."),
            8  => Core.Lang.T("Limite de contas conectadas deste endereco atingido."),
            9  => Core.Lang.T("Esta conta foi bloqueada pela administracao. Fale com a equipe no Discord."),
            10 => Core.Lang.T("O e-mail desta conta ainda nao foi confirmado."),
            11 => Core.Lang.T("Esta conta foi bloqueada por um GM. Fale com a equipe no Discord."),
            12 => Core.Lang.T("Conta bloqueada por um tempo para manutencao do banco de dados. Tente mais tarde."),
            13 => Core.Lang.T("Esta conta foi travada pelo proprio dono."),
            14 or 15 => Core.Lang.T("Este tipo de conta nao pode entrar agora (acesso so para a equipe)."),
            99 => Core.Lang.T("Esta conta foi apagada."),
            100 => hasDate ? Core.Lang.F("A conta ainda tem uma sessao registrada ate {0}. Aguarde e tente de novo.", data) : Core.Lang.T("A conta ainda tem uma sessao registrada. Aguarde e tente de novo."),
            101 => hasDate ? Core.Lang.F("Conta travada para investigacao de programa ilegal ate {0}. Fale com a equipe.", data) : Core.Lang.T("Conta travada para investigacao de programa ilegal. Fale com a equipe."),
            102 => Core.Lang.T("Conta suspensa por um tempo por investigacao de bug. Fale com a equipe."),
            103 or 104 => Core.Lang.T("Um personagem desta conta esta sendo apagado. O login fica indisponivel por enquanto."),
            _ => hasDate ? Core.Lang.F("Login recusado (codigo {0}, ate {1}).", code, data) : Core.Lang.F("Login recusado (codigo {0}).", code),
        };
        Core.Log.Warn($"[login] recusado: codigo {code}{(hasDate ? ", data " + data : "")}");
        return s;
    }

    /// <summary>
    /// Closes every connection when the node leaves the tree.
    /// </summary>
    public override void _ExitTree() => CloseAll();
}
