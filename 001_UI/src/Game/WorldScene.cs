/*
 * Holds the world scene's static test switches and its private state for movement, targeting,
 * windows and effects, along with diagnostic routines that those switches drive.
 * AgendarDespejoDeTexturas turns the TestTexDump and TestTexWarps strings into one-shot scene-tree
 * timers that later dump texture memory or warp to a map. DespejarTexturas walks the whole node
 * tree, totals texture sizes and logs a grouped report. AmostrarFluidez gathers per-frame samples,
 * and RelatarFluidez turns them into frame-time and movement statistics and then clears them.
 * AvancarTrocaDeMapa warps through TestTrocar on a countdown and quits once every map has been
 * visited twice.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using Godot;
using MoonSharp.Interpreter;
using EvneVik.Core;
using EvneVik.Effects;
using EvneVik.Net;
using EvneVik.Render;
using EvneVik.UI;
using EvneVik.World;

namespace EvneVik.Game;

public partial class WorldScene : Node
{
    public static string TestTexDump = null;   // ex: "8,120" (em segundos)
    public static string TestTexWarps = null;  // ex: "ins_maze05@6"
    public static double SoakMinutes;
    private double soakTempo;
    private double soakProximo;
    private int soakPasso;
    private int soakEstado;
    public static long LastMapLoadMs;
    /// <summary>
    /// Tick count in milliseconds that AvancarTrocaDeMapa subtracts from Time.GetTicksMsec to get
    /// the elapsed seconds it prints for slow frames.
    /// </summary>
    private ulong _entrouNoMapaMs;
    private bool soakIniciado = false;
    private int soakContagem = 0;
    public static bool TestSemModelos = false;
    public static bool TestSemEntidades = false;
    /// <summary>
    /// AmostrarFluidez takes samples only while this is positive, so zero or a negative value
    /// switches smoothness sampling off.
    /// </summary>
    public static int TestSegurar = 0;
    public static bool TestApanhar;
    private double fluidezTempo;
    private double fluidezTotal;
    /// <summary>
    /// Previous planar (X, Z) position and previous per-frame step of the player; AmostrarFluidez
    /// compares them to measure speed and to detect reversals of direction.
    /// </summary>
    private Vector2 fluidezUltimaPos, fluidezUltimoPasso;
    /// <summary>
    /// Stays false until the first sample, so the first frame only records a position and produces
    /// no step or speed.
    /// </summary>
    private bool fluidezTemPos;
    /// <summary>
    /// Reversals counted since the last velocity report; RelatarFluidez resets it only in the
    /// branch that prints velocity statistics.
    /// </summary>
    private int fluidezVoltas;
    /// <summary>
    /// Map names that AvancarTrocaDeMapa warps through in order; null disables the whole cycle.
    /// </summary>
    public static string[] TestTrocar;
    /// <summary>
    /// Number of warps issued so far; taken modulo the list length to pick the next map and
    /// compared with twice the length to decide when to quit.
    /// </summary>
    private int trocaIndice;
    private bool trocaAtiva;
    public static string TestCliques;
    private double cliquesTempo;
    private float cliquesAngulo;
    private Vector2 cliquesPos;
    private bool cliquesAtivo;
    public static string UiShotsDir;
    public static string? TestSkillUp;
    public static string? TestUseSkill;
    public static int TestVendCurrency;
    public static int TestUseItem;
    public static string? TestAbrirRoupa;
    public static bool TestStorage;
    public static bool TestAutoTrade;
    public static bool TestNumbers;
    public static bool TestWorldMap;
    public static bool TestDie;
    public static string? TestParty;
    public static string TestTradeWith;
    public static string TestSocial;
    public static string TestGuild;
    public static string TestRoom;
    public static int TestCasteloTp;
    public static bool TestOpenMail;
    public static bool TestOpenAmigos;
    public static bool TestOpenGuilda;
    public static bool TestTroca;
    public static int TestLote2;
    public static bool TestLerMail;
    public static bool TestMedirHud;
    public static bool TestMedirQuadro;
    public static bool TestMedirAndando;
    public static bool TestBonusEquip;
    public static bool TestAbrirMapa;
    public static bool TestRefine;
    public static bool TestCard;
    public static bool TestQuest;
    public static bool TestAchievements;
    public static bool TestMark;
    public static bool TestStates;
    public static bool TestPhoto;
    public static bool TestHelp;
    public static bool TestMenu;
    public static bool TestSemHud;
    public static int TestSettingsGrupo;
    public static bool TestOpenSkills;
    public static bool TestOpenInventory;
    public static bool TestOpenSettings;
    public static bool TestOpenChar;
    public static bool TestOpenQuests;
    public static uint TestQuestSel;
    public static string? TestOpenInstancias;
    public static bool TestCaptura;
    public static int TestPrevia;
    public static string? TestMemorial;
    public static string? TestRaiseStat;
    public static string? TestSay;
    public static string? TestWalkTo;
    public static string? TestFx;
    public static string? TestRepetir;
    public static long TestEnchant;
    public static double TestOpenCharEm;
    public static bool TestVerEquip;
    public static bool TestSeguir;
    public static bool TestMonstroInfo;
    public static int TestItemInfo;
    public static int TestLink;
    public static int TestDica;
    public static string? TestPesca;
    public static string TestCargo;
    public static string TestListar;
    public static bool TestPresenca;
    public static bool TestPegar;
    public static string TestAgencia;
    public static string TestExtras;
    public static bool TestBackToChar;
    public static bool TestAttackNearest;
    public static bool TestVend;
    public static bool TestSemLogueGanhe;
    public static bool TestAbrirCarrinho;
    public static string? TestEquip;
    public static string? TestPose;
    public static int TestReentryStage;
    public static string? TestInvSearch;
    public static string? TestInfoItem;
    public static string? TestInfoSkill;
    public static string? TestDumpMapa;
    public static bool EditarMapa = false;
    public static bool EditarMonstro;
    public static string? TestAbrirTudo;
    public static string? ListaUsados;

    private const double MovPacket = 350.0;
    private Vector2I? ultimaCelulaPedida;
    private double ultimoMovimento;
    private Vector2I? celulaPendente;
    private double pedidoTempo;
    private Vector2I celulaDoPedido;
    private bool pedidoFeito;
    private static Action aoTrocarMapa;
    public static Func<List<AssistenteCfg.Peca>> AssistenteEquipado;
    private const double AssistenteAtraso = 0.12;
    private const double AssistenteMinimo = 0.7;
    private const double AssistenteEspera = 4.0;
    private const double AssistenteRepete = 3.0;
    private static bool assistenteAtivo;
    private static string assistenteUltimo;
    private static double assistenteTempo;
    private double assistenteProximo;
    private double assistenteAguardo;
    private bool assistenteOcupado;
    private static AssistenteCfg.Buff assistenteBuff;
    private static double assistenteBuffTempo;
    private static bool assistenteBuffPendente;
    private (string, int, int) ultimoWarp;
    private bool warpPendente;
    public static bool SemAura;
    private int auraAlvo;
    private int auraEfeito;
    private Dictionary<int, List<EvolucaoDePet>>? danoPorMonstro;

    public static bool RecusarTrocas;
    public static bool SemFalhaDeSkill;
    public static bool SemConversaNoChat;
    public static bool SemConversaNoBalao;
    public static bool ModoBatalha;
    public static bool SemEsferas;
    public static bool SemEmblema;
    public static bool SemPlacasDeLoja;
    public static bool LojaSemClique;
    public static bool SoOTing = false;
    public static bool SalvarChatSozinho;
    public static bool Rapida1 = false, Rapida2 = false;
    public static bool SemIaHomunculo, SemIaMercenario;
    public static bool IaNoChat = false;
    public static bool SemImaMonstro, ImaNaSkill, SemImaItem;
    public static bool SoMinhaAura;
    public static bool AtaqueSoComCtrl;
    public static bool SemCursorNoChao;
    private double comandosTempo;
    private const string ModoComandos = "comandos";
    private const string ArqComandos = "user://comandos.cfg";
    private bool comandosCarregados;
    private const float ComandosAtraso = 0.25f;
    private bool comandosAlterados;

    public static bool ControleOcupado;
    private InvItem itemSelecionado;
    private MapView _mapa;
    private EffectManager _efeitos;
    private CameraRig _camera;
    private Entity _jogador;
    private Hud _hud;
    private NpcDialog _dialogoNpc;
    private double tempoNoMapa;
    private bool medindoEntrada;
    private bool cenaPronta;
    private Entity _alvo;
    private Node3D marcadorAlvo;
    private const int EfeitoDoAlvo = 673;
    public static bool AutoTalk;
    public static bool TestSemAvisoDeLoja;
    public static string TestNpcNome;
    public static string TestNpcNome2;
    public static string TestTalkMapa2;
    public static string TestTalkMapa;
    public static bool TestFechaLoja;
    public static int TestSkill;
    public static double TestSerie;
    public static string TestOnda;
    public static string? TestWeather;
    public static bool TestStrike;
    private WeatherSystem _clima;
    private ReflectionSystem reflexos;
    private static bool climaIniciado;
    private bool reflexosAtivos;
    private double ambienteTempo;
    private Ambiente ambiente;
    private MapaVivo mapaVivo;
    private bool mapaVivoAtivo;
    private Node3D raizEntidades;
    private Entity entidadeSobMouse;
    private bool _telaDeCarregamento;
    private int carregamentoEtapa;
    private double carregamentoTempo;
    private int entidadesPendentes;
    private bool mapaCarregado;
    private bool modelosCarregados;
    private bool entidadesCarregadas;
    private double fadeTempo;
    private double fadeDuracao;
    private uint alvoId;
    private bool atacando;
    private ulong ultimoAtaqueMs;
    private double ataqueTempo;
    private const double DistanciaAtaque = 2.05;
    private string ultimoMapa;
    private bool trocandoMapa;
    private Vector2 mousePos;
    private uint entidadeSobMouseId;
    private Control dicaControle;
    private bool arrastando;
    private Vector2I celulaSobMouse;
    private const int RaioBusca = 12;
    private bool andando;
    private double andarTempo;
    private Packet? pacotePendente;
    private double pacoteTempo;
    private AudioListener3D ouvinte;
    private int teclaX;
    private int teclaY;
    private Vector2 direcaoTeclado;
    private bool andandoTeclado;
    private static bool tecladoAvisado;
    private List<Vector2I> caminho;
    private Vector2I destino;
    private double caminhoTempo;
    private int caminhoIndice;
    private Vector2I ultimaCelula;
    private double ultimaCelulaTempo;
    private int passosParado;
    public static bool TestCorrer;
    private double correrTempo;
    private MarcadorDeCelula? marcadorDeCelula;
    private ulong marcadorDesde;
    private double marcadorTempo;
    private int marcadorEstado;
    private double cliqueTempo;
    private double cliqueDuplo;
    private static Shader shaderContorno;
    private ulong danoUltimoMs;
    private int danoContagem;
    private double danoTempo;
    private Label danoLabel;
    private GroundItemView danoEstado;
    private uint danoAlvo;
    private double danoAtraso;
    private MeshInstance3D areaMesh;
    private StandardMaterial3D areaMaterial;
    private static Dictionary<int, (int[], int[])> tabelaDeAreas;
    public static string TestLgpMira;
    private Vector2I? miraCelula;
    private const int BuscaLojasInicio = 990900;
    private const int BuscaLojasFim = 990950;
    private BuscaLojasWindow buscaLojas;
    public static string TestBusca;
    private byte[] captchaDados;
    private int captchaTamanho;
    private ImageTexture captchaTextura;
    private CaptchaWindow captcha;
    public static string TestCaptcha;
    private static byte[] captchaVazio;
    private ColecaoWindow? colecao;
    private const int ColecaoId = 5005;
    public static bool TestColecao;
    private bool colecaoAberta;
    private bool colecaoPendente;
    private int colecaoPagina;
    private long mercenarioTempo;
    private MercenarioWindow mercenario;
    private bool mercenarioAberto;
    public static int TestCompra;
    private RoletaWindow roleta;
    private Button roletaBotao;
    public static bool TestRoleta;
    private ulong roletaDesde;
    private Action aoFecharCash;
    private long cashSaldo;
    private int cashPagina;
    public static bool TestCash;
    private double minimapaTempo;
    private int minimapaZoom;
    private AtalhosDoMinimapa atalhosDoMinimapa;
    private double avisoTempo;
    private static ImageTexture iconeAviso;
    private double mensagemTempo;
    private Label mensagemLabel;
    private string mensagemTexto;
    private long mensagemDesde;
    private string memorialNome;
    private double memorialTempo;
    private MemorialWindow memorial;
    private (int, bool)? memorialPendente;
    private int memorialPasso;
    private const int EfeitoMemorial = 613;
    private const int EfeitoMemorialA = 1675;
    private const int EfeitoMemorialB = 1680;
    private int memorialEfeito;
    private const int EfeitoEspecialA = 621;
    private const int EfeitoEspecialB = 665;
    private Dictionary<int, string[]> tabelaFalas;
    private Dictionary<int, string> nomesDeItens;
    private Dictionary<int, string> nomesDeSkills;
    private Dictionary<int, string> nomesDeMapas;
    private const int LimiteNome = 43;
    private double efeitoTempo;
    private bool efeitoAtivo;
    private const float AlturaNome = 1.7f;
    private const int MaxPlacas = 20;
    private const float EscalaPlaca = 0.35f;
    private MultiMeshInstance3D placasMesh;
    private static Shader shaderPlaca;
    private static Shader shaderPlacaFundo;
    private PopupMenu menuEntidade;
    private uint menuEntidadeId;
    private Vector2 menuPos;
    private PopupMenu _playerMenu;
    private PopupMenu menuChao;
    private const float ZoomMinimo = 0.5f;
    private const float ZoomMaximo = 18f;
    private Vector2 arrastoInicio;
    private bool arrastoCamera;
    private uint seguirId;
    private int lojaX;
    private int lojaY;
    private int lojaEstado;
    private double lojaTempo;
    private double lojaAviso;
    private Vector2I lojaCelula;
    private bool lojaAberta;
    private int pescaEstado;
    private int pescaContagem;
    private double pescaTempo;
    private MeshInstance3D linhaMesh;
    private ImmediateMesh linhaImediata;
    private MeshInstance3D boiaMesh;
    private const int IdPesca = 990100;
    private int pescaPeixe;
    private RuneWindow runas;
    public static bool TestRunas;
    public static string TestRunasAcao;
    private (int, int) skillPendente;
    private uint skillAlvo;
    private double skillTempo;
    private Vector2I skillCelula;
    private int skillId;
    private int skillNivel;
    private SkillTarget skillMira;
    private Label skillLabel;
    private const int BarraAltura = 12;
    private const int BarraLargura = 220;
    private const int BarraY = 125;
    private const int BarraMargem = 20;
    public static int TestItem;
    private bool navalhaAtiva;
    private int navalhaAlvo;
    private const int AngryShredder = 2005;
    private const int Patience = 3;
    private const double PatienceTickMs = 1000;
    private int paciencia;
    private const int BuldingSkillGuia = 294;
    private const double PassoAnimacao = 1.0 / 12;
    private const double AtrasoAnimacao = 0.3;
    private const float EscalaSprite = 0.55f;
    private const int RoupaNova = 129;
    private const int RoupaVelha = 128;
    public static bool MostrarUnidadesSemEfeito = true;
    private const int IdJanelaCash = 5002;
    private const int IdJanelaRoleta = 5003;
    private const int IdJanelaMercenario = 5004;
    private const int IdJanelaColecao = 5005;
    private Entity gaviaoDono;
    private GaviaoEspiritual gaviao;
    private Func<(float, float, bool)?> gaviaoAlvo;
    private const float GaviaoVelocidade = 0.005f;
    private const double GaviaoDistancia = 24.0;
    private static int telaContagem;
    private float telaBrilho;
    private CanvasLayer telaCamada;
    private ColorRect telaRect;
    private ShaderMaterial telaMaterial;
    private double telaTempo;
    private double tecladoTempo;
    private Vector2I tecladoCelula;
    private bool tecladoAtivo;
    public static string TestAndarTeclado;
    private const string MapaPesca = "praia_pesca";
    private const int ItemPescaA = 19919;
    private const int ItemPescaB = 19922;
    private const int ItemIsca = 10065;
    private const int ItemNenhum = 0;
    private bool pescando;
    private float pescaForca;
    private Dictionary<int, int> contagemPorItem;
    private Timer autoSalvar;
    private const float FadeMinimo = 0.6f;
    private const float FadeMaximo = 1.5f;

    /// <summary>
    /// Parses the two test strings once and schedules their work on scene-tree timers, so nothing
    /// happens immediately; each timer fires once after its delay.
    /// </summary>
    private void AgendarDespejoDeTexturas()
    {
        // With no dump list there is nothing to schedule, and the warp list is also left untouched
        // in that case.
        if (string.IsNullOrEmpty(TestTexDump)) return;
        foreach (var segundos in TestTexDump.Split(',', StringSplitOptions.RemoveEmptyEntries))
        {
            {
                var dump = new DespejoAgendado { Cena = this };
                // Each comma-separated entry is its own delay, so "8,120" gives two timers, at 8 s
                // and at 120 s; an entry that does not parse as an invariant-culture number is
                // skipped without a timer.
                if (!double.TryParse(segundos, NumberStyles.Float, CultureInfo.InvariantCulture, out dump.Segundos)) continue;
                GetTree().CreateTimer(dump.Segundos).Timeout += dump.Despejar;
            }
        }
        // Clearing the static means a later call, for example after re-entering the scene,
        // schedules nothing again.
        TestTexDump = null;
        foreach (var item in (TestTexWarps ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries))
        {
            var warp = new TrocaDeMapaAgendada { Cena = this, MapaESegundos = item.Split('@') };
            // Entries must split on '@' into exactly two pieces: "ins_maze05@6" gives map
            // "ins_maze05" and a 6-second timer, while "a@b@3" or an entry without '@' is skipped.
            if (warp.MapaESegundos.Length != 2 || !double.TryParse(warp.MapaESegundos[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var espera)) continue;
            GetTree().CreateTimer(espera).Timeout += warp.TeleportarAoMapa;
        }
        TestTexWarps = null;
    }

    /// <summary>Bytes por pixel do que o formato ocuparia no lado da GPU.</summary>
    private static int BytesPorPixel(Godot.Image.Format formato, out bool comprimido)
    {
        // Defaults to uncompressed; only the block-compressed cases below set it to true.
        comprimido = false;
        switch (formato)
        {
            // These formats store 4 bits per pixel, half a byte, which an int cannot hold, so they
            // return -2 with the compressed flag rather than a byte count.
            case Image.Format.Dxt1: case Image.Format.RgtcR: case Image.Format.Etc2R11: { comprimido = true; return -2; }
            // These block-compressed formats store 8 bits per pixel, so they count as one byte per
            // pixel.
            case Image.Format.Dxt3: case Image.Format.Dxt5: case Image.Format.RgtcRg: case Image.Format.BptcRgba: { comprimido = true; return 1; }
            case Image.Format.L8: case Image.Format.R8: return 1;
            case Image.Format.La8: case Image.Format.Rg8: return 2;
            // Four 16-bit half-float channels make 8 bytes per pixel, and four 32-bit floats below
            // make 16.
            case Image.Format.Rgbah: return 8;
            case Image.Format.Rgbaf: return 16;
            case Image.Format.Rh: return 2;
            case Image.Format.Rf: return 4;
        }
        // Every format not listed, such as 8-bit RGBA, is counted as 4 bytes per pixel.
        return 4;
    }

    /// <summary>
    /// Builds a short grouping label from a node's tree path plus its class, so the texture report
    /// can add up sizes per area of the scene.
    /// </summary>
    private static string GrupoDoNo(Godot.Node no)
    {
        // Drops the first two path segments and keeps the next three, with '|' characters removed:
        // "/root/A/B/C/D/E" becomes "B/C/D", and the result is "B/C/D [MeshInstance3D]" for a mesh
        // node.
        IEnumerable<string> partes = no.GetPath().ToString().Split('/', StringSplitOptions.RemoveEmptyEntries).Skip(2).Take(3).Select(parte => parte.Replace("|", ""));
        return string.Join("/", partes) + " [" + no.GetClass() + "]";
    }

    /// <summary>
    /// Logs a texture memory report tagged with the given moment label; it only reads the tree and
    /// performance monitors and changes no scene state.
    /// </summary>
    private void DespejarTexturas(string quando)
    {
        // Textures are keyed by Rid, so a texture reached through several nodes is a single entry
        // and is counted once in the totals below.
        var achadas = new DespejoDeTexturas { Texturas = new Dictionary<Rid, TexturaAchada>(), SubViewports = new() };
        // The helper fills the shared texture map and viewport list by walking down from the root,
        // so the report covers every node currently in the tree.
        AnotarTexturasDaArvore(GetTree().Root, ref achadas);
        long total = achadas.Texturas.Values.Sum(tex => tex.TamanhoEmBytes);
        // The rendering server's own texture memory figure, converted from bytes to MiB; printing
        // it next to the scene total shows how much the tree walk does not account for.
        double naPlaca = Performance.GetMonitor(Performance.Monitor.RenderTextureMemUsed) / 1048576.0;
        var relatorio = new System.Text.StringBuilder();
        // The scene total uses integer division and is truncated to whole MiB, while the group and
        // texture lines below keep one decimal.
        relatorio.AppendLine($"[texdump {quando}] mapa {Session.MapName}: placa diz {naPlaca:0} MB de texturas; achei {achadas.Texturas.Count} texturas na cena = {total / 1048576} MB " +
            $"(sprites contadas a parte: {SpriteTextures.Resumo()})");
        relatorio.AppendLine("[texdump] por grupo:");
        // Groups textures by the node-path label, with "?" when none was recorded, and lists the
        // 25 heaviest groups by summed bytes.
        foreach (var grupo in achadas.Texturas.Values.GroupBy(tex => tex.Grupo ?? "?").OrderByDescending(g => g.Sum(tex => tex.TamanhoEmBytes)).Take(25))
            relatorio.AppendLine($"   {grupo.Sum(tex => tex.TamanhoEmBytes) / 1048576.0,8:0.0} MB  {grupo.Count(),5} tex  {grupo.Key}");
        relatorio.AppendLine("[texdump] por formato:");
        foreach (var porFormato in achadas.Texturas.Values.GroupBy(tex => tex.Formato.ToString()).OrderByDescending(g => g.Sum(tex => tex.TamanhoEmBytes)))
            relatorio.AppendLine($"   {porFormato.Sum(tex => tex.TamanhoEmBytes) / 1048576.0,8:0.0} MB  {porFormato.Count(),5} tex  {porFormato.Key}");
        relatorio.AppendLine("[texdump] as 30 maiores:");
        // The 30 largest individual textures; the layer count is printed only when above one, so a
        // 512x512 array of 4 layers shows as "512x512x4".
        foreach (var tex in achadas.Texturas.Values.OrderByDescending(t => t.TamanhoEmBytes).Take(30))
            relatorio.AppendLine($"   {tex.TamanhoEmBytes / 1048576.0,7:0.0} MB  {tex.Largura}x{tex.Altura}{(tex.Camadas > 1 ? "x" + tex.Camadas : "")} {tex.Formato} usos={tex.Usos} nome='{tex.Textura.ResourceName}{tex.Textura.ResourcePath}'  {tex.CaminhoDoNo}");
        // Texturas repetidas: mesmo nome+tamanho em RIDs diferentes é o
        // indicativo clássico de uma textura recarregada por instância (uma
        // por monstro na tela). Compartilhadas corretamente têm UM RID só.
        var repetidas = achadas.Texturas.Values.Where(t => !string.IsNullOrEmpty(t.Textura.ResourcePath))
            .GroupBy(t => (t.Textura.ResourcePath, t.Largura, t.Altura)).Where(g => g.Count() > 1).ToList();
        // The extra amount is the full size of every texture in each repeated group, not only the
        // copies beyond the first.
        relatorio.AppendLine($"[texdump] repetidas (mesmo nome e tamanho em RIDs diferentes): {repetidas.Count} grupos, " +
            $"{repetidas.Sum(g => g.Sum(t => t.TamanhoEmBytes)) / (1024 * 1024)} MB a mais");
        // Each sub-viewport found during the walk is listed with its size, since it owns a render
        // target of its own.
        foreach (var viewport in achadas.SubViewports) relatorio.AppendLine($"[texdump] SubViewport {viewport.Item2.X}x{viewport.Item2.Y}  {viewport.Item1}");
        // The report is built as one string and split on newlines so each row goes to the log as a
        // separate line, with blank rows dropped.
        foreach (var linha in relatorio.ToString().Split('\n')) if (linha.Length > 0) Log.Info(linha.TrimEnd());
    }

    /// <summary>
    /// Produces a compact string such as "c12/m3/s0/d5/e1" from the engine's cumulative counters,
    /// suitable for appending to other log lines.
    /// </summary>
    private static string ContadoresDePipeline()
    {
        // Compilacoes de pipeline por tipo: canvas, malha, superficie, desenho e especializacao.
        return $"c{Performance.GetMonitor(Performance.Monitor.PipelineCompilationsCanvas):0}/m{Performance.GetMonitor(Performance.Monitor.PipelineCompilationsMesh):0}/s{Performance.GetMonitor(Performance.Monitor.PipelineCompilationsSurface):0}"
            + $"/d{Performance.GetMonitor(Performance.Monitor.PipelineCompilationsDraw):0}/e{Performance.GetMonitor(Performance.Monitor.PipelineCompilationsSpecialization):0}";
    }

    /// <summary>
    /// Runs the action synchronously and logs its wall-clock duration in whole milliseconds under
    /// the soak tag; if the action throws, nothing is logged.
    /// </summary>
    private static void Medir(string nome, Action acao)
    {
        var relogio = Stopwatch.StartNew();
        acao();
        Log.Info($"[soak] abrir {nome}: {relogio.Elapsed.TotalMilliseconds:0} ms");
    }

    /// <summary>
    /// Records one smoothness sample per call, meant to be called each frame while TestSegurar is
    /// active, feeding the lists that RelatarFluidez reads.
    /// </summary>
    private void AmostrarFluidez()
    {
        // Needs a player and a camera, because the on-screen position is projected through the
        // camera.
        if (TestSegurar <= 0 || _jogador == null || _camera?.Camera == null) return;
        fluidezPosNaTela.Add(_camera.Camera.UnprojectPosition(_jogador.GlobalPosition));
        var pos = new Vector2(_jogador.Position.X, _jogador.Position.Z);
        // Steps and speeds are recorded only during the first 11 seconds of the hold test, while
        // the screen position above is recorded for the whole test.
        if (fluidezTemPos && tempoDoTesteSegurar < 11.0)
        {
            Vector2 passo = pos - fluidezUltimaPos;
            // Speed is the planar step length divided by the frame delta, with the delta kept at
            // or above 0.0001 s so a zero delta cannot divide by zero.
            fluidezVelocidades.Add(passo.Length() / Math.Max(0.0001, GetProcessDeltaTime()));
            // A reversal needs two steps longer than 0.02 whose angle has a cosine below -0.3,
            // that is, more than about 107 degrees apart; a step of (0.1, 0) after (-0.1, 0.01)
            // qualifies.
            if (passo.Length() > 0.02f && fluidezUltimoPasso.Length() > 0.02f && passo.Dot(fluidezUltimoPasso) < -0.3f * passo.Length() * fluidezUltimoPasso.Length())
                fluidezVoltas++;
            fluidezUltimoPasso = passo;
        }
        fluidezUltimaPos = pos;
        fluidezTemPos = true;
    }

    /// <summary>
    /// Summarises the collected frame times, screen positions and speeds in the log, then empties
    /// those lists so the next report starts fresh.
    /// </summary>
    private void RelatarFluidez()
    {
        // With fewer than 10 frame samples nothing is reported and nothing is cleared, so samples
        // keep accumulating until the next call.
        if (fluidezQuadros.Count < 10) return;
        // Sorts a copy so that percentiles can be read by index without reordering the collected
        // list.
        var quadros = new List<double>(fluidezQuadros);
        quadros.Sort();
        double media = 0;
        foreach (double quadro in quadros) media += quadro;
        media /= quadros.Count;
        int acimaDoDobro = 0, acima33 = 0;
        foreach (double quadro in quadros)
        {
            if (quadro > media * 2) acimaDoDobro++;
            // 0.033 s is the length of one frame at about 30 frames per second, so this counts
            // frames slower than that.
            if (quadro > 0.033) acima33++;
        }
        double maiorPulo = 0;
        // The largest jump of the player's projected position between consecutive samples, in
        // pixels; it shows visible stutter even when frame times look even.
        for (int i = 1; i < fluidezPosNaTela.Count; i++)
            maiorPulo = Math.Max(maiorPulo, (fluidezPosNaTela[i] - fluidezPosNaTela[i - 1]).Length());
        // Percentiles are read directly from sorted indices: with 200 frames the p99 is element
        // (int)(200 * 0.99) = 198 and the worst is element 199.
        Log.Info($"[fluidez] quadros={quadros.Count} media={media * 1000:0.0}ms p99={quadros[(int)(quadros.Count * 0.99)] * 1000:0.0}ms pior={quadros[quadros.Count - 1] * 1000:0.0}ms "
            + $">2x_media={acimaDoDobro} >33ms={acima33} | pe_na_tela: maior_pulo_entre_quadros={maiorPulo:0.0}px");
        // Velocity statistics need more than 10 speed samples; otherwise only the frame line is
        // printed and the reversal count is kept.
        if (fluidezVelocidades.Count > 10)
        {
            var velocidades = new List<double>(fluidezVelocidades);
            velocidades.Sort();
            int parados = 0;
            foreach (double velocidade in velocidades)
                if (velocidade < 0.5) parados++;
            // Upper median: with 100 sorted speeds this is element 50.
            double mediana = velocidades[velocidades.Count / 2];
            int saltos = 0;
            foreach (double velocidade in velocidades)
                if (velocidade > mediana * 2.5 && velocidade > 3.0) saltos++;
            Log.Info($"[fluidez] velocidade (celulas/s): p5={velocidades[(int)(velocidades.Count * 0.05)]:0.0} mediana={mediana:0.0} p95={velocidades[(int)(velocidades.Count * 0.95)]:0.0} max={velocidades[velocidades.Count - 1]:0.0} quadros_parado={parados}/{velocidades.Count} saltos(>2,5x)={saltos} voltas={fluidezVoltas}");
            // The reversal count is reset here together with the report that printed it.
            fluidezVoltas = 0;
        }
        // Clearing all three lists, including the speeds when they were not reported, keeps the
        // next report from mixing in older samples.
        fluidezQuadros.Clear();
        fluidezPosNaTela.Clear();
        fluidezVelocidades.Clear();
    }

    /// <summary>
    /// Runs each frame while TestTrocar is set: it turns profiling on, logs slow frames shortly
    /// after each map entry and warps to the next map every 10 seconds.
    /// </summary>
    private void AvancarTrocaDeMapa(double delta)
    {
        if (TestTrocar == null || _jogador == null) return;
        // Turns profiling and per-viewport render-time measurement on once, so the CPU draw times
        // logged below have data to report.
        if (!Prof.On)
        {
            Prof.On = true;
            RenderingServer.ViewportSetMeasureRenderTime(GetViewport().GetViewportRid(), true);
        }
        double segundos = (Time.GetTicksMsec() - _entrouNoMapaMs) / 1000.0;
        // Logs only frames longer than 25 ms within 4 seconds of entering the map, and notes
        // whether the loading screen was still covering them.
        if (medindoEntrada && segundos < 4.0 && delta > 0.025)
        {
            Rid viewport = GetViewport().GetViewportRid();
            Log.Info($"[entrada] {delta * 1000:0} ms aos {segundos:0.00}s {(_telaDeCarregamento ? "(atras do carregamento)" : "(VISIVEL)")} entidades={_entidades.Count} texturas={SpriteTextures.Created} "
                + $"fora={Main.OutsideMs:0.0}ms desenho_cpu={RenderingServer.ViewportGetMeasuredRenderTimeCpu(viewport) + RenderingServer.GetFrameSetupTimeCpu():0.0}ms gc={GC.CollectionCount(0)}/{GC.CollectionCount(2)} | {Prof.LastFrame()}");
        }
        // The countdown is decremented before it is tested, so the warp fires on the first frame
        // in which it reaches zero or below.
        if ((tempoAteTrocarDeMapa -= delta) > 0) return;
        // Each map is visited twice: with ["a", "b"] the warps are a, b, a, b, and on the fifth
        // expiry the game exits with code 0.
        if (trocaIndice >= TestTrocar.Length * 2)
        {
            Log.Info("[entrada] fim");
            GetTree().Quit(0);
            return;
        }
        // The next warp comes 10 seconds after this one, whatever the load time.
        tempoAteTrocarDeMapa = 10.0;
        // Modulo indexing wraps around the list, which makes the second pass repeat the first in
        // the same order.
        string mapa = TestTrocar[trocaIndice++ % TestTrocar.Length];
        Log.Info("[entrada] indo para " + mapa);
        // The warp is sent as the "@warp <map> 0 0" chat command.
        this.EnviarChat("@warp " + mapa + " 0 0");
    }
}
