/*
 * Declares the scene's mutable state as fields that the other parts of the partial WorldScene
 * class read and write; it has no methods. The collections marked readonly are created once with
 * the scene, so the other parts fill and clear them but cannot swap in a new instance. Every other
 * field starts at its type's default unless it has its own initializer. The two static fields,
 * texturaDaMoedaCash and idDoEfstIlusao, are shared by every WorldScene instance and keep their
 * values after a scene is gone.
 */
using System;
using System.Collections.Generic;
using Godot;
using EvneVik.Net;
using EvneVik.Render;
using EvneVik.UI;

namespace EvneVik.Game;

/// <summary>Estado da cena que as outras partes leem e nenhuma declara.</summary>
public partial class WorldScene
{
    // Mapa: entrada, troca, tela de carregamento e coleta de lixo
    private bool _mapaPronto, _carregando, _trocaSemTela, _coletaPendente, _efeitoDeChegadaFeito, _jogadorTransparente, _pontosEnviados;
    /// <summary>
    /// In a declaration with several names, an initializer applies only to its own name. Here only
    /// _direcaoAoTrocar starts at -1, which can never be a real direction index; _geracaoDoMapa and
    /// _framesEstaveis start at 0.
    /// </summary>
    private int _geracaoDoMapa, _framesEstaveis, _direcaoAoTrocar = -1;
    /// <summary>
    /// None of these timers and counters has an initializer, so each starts at 0.0 when the scene
    /// is built. Any code that needs another starting value must set it before first use.
    /// </summary>
    private double _tempoNaTela, _menorFrame, _tempoParado, _tempoDesdeEntrada, _tempoAteChecarPortais;
    private ulong _mapaProntoMs;
    private Node3D _raizDoJogador;
    private Entity _jogadorPreservado, _ultimoNpc;
    private int _transformado;
    private readonly HashSet<uint> _portaisComEfeito = new(), _comEstadoVisual = new(), _alvosDoMapa = new(), _pedidosDoMapa = new();
    private readonly Dictionary<int, Vector2I> _marcadoresDoMapa = new();
    private readonly Dictionary<uint, string> _lojasDoMapa = new();
    private readonly Dictionary<uint, ChatBubble> _baloesDoMapa = new();
    private readonly MarcadorDeCelula _marcadorNoChao = new();

    // Cliques, caminhada e ataque
    private Vector2I? _destinoDaCaminhada, _celulaClicada;
    /// <summary>
    /// Only _tempoDePreMovimento, _touchAt and _diagSkill start at the -1 marker; _castTick and
    /// _castStart have no initializer of their own and start at 0.
    /// </summary>
    private double _tempoDePreMovimento = -1, _touchAt = -1, _diagSkill = -1, _castTick, _castStart;
    private ulong _cliqueEmMs, _ultimoCliqueMs, _ultimoSentarMs;
    private bool _sentado, _holdFired, _atkOnStop, _vendendo, _comprando, _medindoFps;
    private Vector2 _touchPos, _rmPos;
    private uint _menuTarget, _actorId;
    private int _castStep, _castTotal, _areaSeq, _cartZeny = -1;
    private Vector2I _lastCastCell = new(-1, -1);
    private long _bancoSaldo;
    private (int, bool)? _premiacao;
    private string _pendingPartyInvite;
    private PopupMenu _petMenu, _homunMenu;
    private MultiMeshInstance3D _mundo;
    private AudioStreamPlayer _ocarinaTocando;

    // Nomes gerados sem par descritivo
    private bool modoCaptura, controlePreparado, navegacaoAtiva, testeDeHabilidadeAtivo, vidaNaAguaPronta, esperandoRespostaDaSaida, lojaDeCompraAberta, jogadorBloqueando, mouseSobreOProprioJogador, aguardandoItemDbParaPlacas, temPosicaoAnterior, medicaoDoSoakLigada, andandoPeloTeclado;
    /// <summary>
    /// seqDoPedidoCash identifies the latest cash-shop request. CashItensChegaram and
    /// CashPedidoExpirou open the shop only when the request number they carry equals it, so a
    /// stale callback does nothing. Example: if it is 3, a callback for request 2 is ignored. The
    /// expiry path also opens the shop only while itensDaLojaCash is still empty.
    /// </summary>
    private int skillEmMira, nivelEmMira, vezesParado, pontosDeSkillDaGuilda, curaAcumulada, bytesDoCaptchaRecebidos, quantasMarcasNoMinimapa, xDoDestinoDaNavegacao, yDoDestinoDaNavegacao, seqDoProgresso, seqDoPedidoDeTrilha, minhaTransformacao, passoDoSoak, nivelDaSkillAoChegar, membrosOnlineDoCla, membrosDoCla, seqDoPedidoCash, ultimaSkillUsada, contagemAteLogDaPosicao, texturasCriadasAntes, seqDasCancoes, indiceDoMapaDoSoak, etapaDoTesteCash;
    private uint idDoAlvoEscolhido, idDoPersonagemSeguido, itemParaPegar, idDasBarrasAtuais;
    private double fimDoTimerDePresenca, tempoAteOProximoPasso, tempoAteMostrarCura, tempoComPremiacaoPendente, tempoAteAtualizarRotulo, tempoDoSoak, piorFrameDoSoak, tempoAteAtualizarNavegacao, tempoAteSeguirDeNovo, tempoDesdeSincronia, semAndarAteMs, tempoDesdeIaDoCompanheiro, prazoParaPegar, tempoAteRevisarEfeitos, tempoDaMedicaoDeVelocidade, tempoAteApanhar, tempoAteSegurarDeNovo, ultimaRespostaAutomaticaEm, ultimoAvisoDePesoEm, tempoAteLogDoFolego, tempoAteAtualizarLuzes, iaDoCompanheiroPausadaAte, proximoSosiaEmMs, tempoAteRepetirTeclado, tempoDoTeste;
    private float velocidadeMaxima, forcaDaAlucinacao, tempoDaVidaNaAgua;
    private ulong roletaGirandoAteMs, classeVisualLiberadaEmMs, ultimoUsoDeItemMs;
    private string ultimoQueSussurrou, textoDoRotuloNoCanto;
    private Vector2 posicaoAnterior;
    private Vector2I ultimaDirecaoDoTeclado, destinoDaTrilha, celulaDaUltimaChecagem, destinoAoSeguir;
    private (int, int) runaEmUso;
    private (string, int, int) salaPedida;
    private SkillTarget tipoDeAlvoEmMira;
    private Packet? pacoteAdiado;
    private Entity entidadeSobOMouse, copiaDoCorpo;
    private InvItem cartaParaEncaixar;
    private GroundItemView itemNoChaoSobOMouse;
    private Func<(float, float, bool)?> barrasGuardadas;
    private Action acaoAposGiro;
    private List<Vector2I> trilhaDaCaminhada;
    private Dictionary<int, int> virtudePorEfst;
    private Dictionary<int, List<EvolucaoDePet>> evolucoesDePet;
    private Dictionary<int, string[]> efeitosPorStatus;
    private Dictionary<int, string> efeitoFinalPorStatus, somDeStatusProprio, somDeStatusDoGrupo;
    private Label rotuloNoCanto, rotuloDoItemNoChao;
    private Button botaoColecoes;
    private Control controleDoTriangulo;
    private MeshInstance3D setasDoCaminho;
    private ImmediateMesh malhaDasSetas;
    private Godot.Timer timerDeRastro;
    private Shader shaderDeSprite;
    private static ImageTexture texturaDaMoedaCash;
    private static int idDoEfstIlusao;
    private CanvasLayer camadaDaAlucinacao;
    private ColorRect telaDaAlucinacao;
    private ShaderMaterial materialDaAlucinacao;
}
