/*
 * Holds the state of one 3D world entity: identity, appearance, status, cell position, walking,
 * jumping, speech, shadow and label nodes. Most members are plain fields that other code writes.
 * The computed properties turn the private walking, action, jump and speech fields into quick
 * status checks.
 */
using Godot;
using EvneVik.Core;
using EvneVik.Data;
using EvneVik.Effects;
using EvneVik.Render;
using EvneVik.Net;

namespace EvneVik.Game;

public partial class Entity : Node3D
{
    public bool HiddenForOthers;
    public int LookJob;
    public bool Montado;
    public int CorpoId;
    public AnimatedSprite3D Sprite;
    public Node3D Corpo3D;
    public string Mapa;
    public bool IsPlayerLike;
    public bool IsClone;
    public bool ShowNameAlways;
    public string PoseDePersonagem;
    public string TextoDoNome;
    public int TempoRestanteMs;
    public bool DeslizandoRapido;
    public bool Andando => _walking;
    /// <summary>
    /// True only while _actionTimer is above zero, so the 0 it starts at means no hit or damage is
    /// playing.
    /// </summary>
    public bool EmGolpeOuDano => _actionTimer > 0f;
    /// <summary>
    /// A queued path counts as walking only when it holds at least one step; a null or empty list
    /// does not.
    /// </summary>
    public bool IsWalking => _walking || _walkBusy || _walkPathReady is {Count: > 0};
    /// <summary>
    /// Every condition must hold at once: no walk, no queued steps, the action timer spent, the
    /// jump time at or past its duration, no speech text, and no pending item list or missing-item
    /// flag.
    /// </summary>
    public bool Ocioso => !_walking && !_walkBusy && _walkPathReady is null or {Count: 0} && _actionTimer <= 0f
                          && _saltoT >= _saltoDur && _fala is null
                          && _bonecoItens is null && !_bonecoFalta;
    public string DisplayName;
    public uint Id;
    public float GolpeMs;
    public int Kind;
    /// <summary>
    /// Appearance and class values are packed on one line; each is a separate int that starts at 0.
    /// </summary>
    public int Job, Hair, HairColor, ClothesColor, Weapon, Shield, HeadTop, HeadMid, HeadBottom, Robe, Sex, BodyStyle, Level;
    public string Name;
    public uint GuildId;
    public int AcessorioDoMascote;
    public uint GuildaDaBandeira;
    public bool FullNameRequested;
    public int BodyState, HealthState, EffectState;
    public uint TintBase;
    public bool VirtudePacote;
    public int EncolhidoPeloEswoo;
    public int CartType;
    public bool SemDesenho, Voa;
    private bool _ridingShown;
    public Node3D TodasMontarias;
    public Node3D Transformado;
    public int FormaDeMonstro;
    private Node3D _falcao, _warg;
    private bool _corpoAntes, _saudeAntes;

    public string PartyName, GuildName, GuildPosition;
    /// <summary>
    /// Starts at 1, which serves as a neutral scale.
    /// </summary>
    public float RateTitulo = 1f;
    public bool Staff;
    public int Hp, MaxHp;
    public bool IsDead;
    public bool PosturaFixa;
    public int Speed;
    public int CellX, CellY;
    public byte ServerDir, HeadDir;
    public Label3D _nameLabel;
    private Control _guildRow;
    private TextureRect _emblem;
    private Label _guildLabel;

    private World.MapView _map;
    private int _rotaSeg;
    private ulong _ultimaHora;
    private bool _walking;
    private float _actionTimer = 0f;
    private Node3D _visual;
    public Node3D _corpoDePersonagem;
    public string _fala;
    public double _falaAte;

    private bool _saltando;
    private Vector3 _saltoDe, _saltoPara;
    /// <summary>
    /// A jump runs from _saltoDe to _saltoPara. _saltoT moves toward _saltoDur (0.5 by default),
    /// and Ocioso treats the jump as done once _saltoT reaches it.
    /// </summary>
    private float _saltoT, _saltoDur = 0.5f, _saltoAltura;
    public float PuloPedidoEm;
    private float _flutuarBase;
    private float _flutuarAngulo;
    public double[] _flutuarQuadros;
    private bool _deslizeRapido;
    public bool FuriaNoCorpo;
    public Control _castBar;
    public Node3D _bars;
    public Label3D _nameSizeText;
    private Label _hpNoNome;
    public string _nameSize;
    public string MissaoTipo;
    public string MissaoCor;
    public string _marcaMissao;
    /// <summary>
    /// Default offset placed 1.72 units above the entity origin.
    /// </summary>
    public Vector3 _baixoNpc = new(0f, 1.72f, 0f);

    public string _afterAction;
    public double _readyTimer;
    public int _poseSeq;
    public bool _poseAtiva;

    public Node3D _shadow;
    private float _shadowStrength;
    private float _shadowR;
    private StandardMaterial3D _shadowSpriteMat;
    private MeshInstance3D _shadowCabeca;
    private StandardMaterial3D _shadowCabecaMat;

    private Node3D _luzDoChao;
    private float _alturaEmPe;
    private float _baixoEmPe;
    private bool _luzIniciada;
    public bool Nado;
}
