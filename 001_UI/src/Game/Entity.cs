/*
 * Represents one actor on the map and turns the look and state values it is given into visuals,
 * sounds and overhead labels. Init attaches an EntitySprite and the labels. RefreshLook then
 * rebuilds the sprite parts only when a key joined from every look input changes. It picks one of
 * three forms: a layered player-style sprite, a 3D body from Monstros3D, or a single monster or
 * NPC body sprite. ApplyStates reacts to BodyState, HealthState and EffectState by playing a sound
 * for newly set states, setting alpha, visibility and tint, and creating or freeing falcon and
 * warg companions. UpdateName, SetHover and Falar drive the name, guild line and chat bubble, and
 * Saltar records a jump arc between cells.
 */
using EvneVik.Core;
using EvneVik.Data;
using EvneVik.Effects;
using EvneVik.Render;
using EvneVik.UI;
using EvneVik.World;
using Godot;

namespace EvneVik.Game;

public partial class Entity : Node3D
{
  public uint Id;
  public int GolpeMs;
  public EntityKind Kind;
  public int Job, Hair, HairColor, ClothesColor, Weapon, Shield, HeadTop, HeadMid, HeadBottom, Robe, Sex;
  public int BodyStyle;
  public int Level;
  public uint GuildId;
  public int AcessorioDoMascote;
  public uint GuildaDaBandeira;
  public bool FullNameRequested;
  /// <summary>
  /// Bitfields and codes read by ApplyStates, TocarSomDeEstado, LookJob and AlturaDeFlutuar to
  /// choose sounds, tints, visibility, mounts and companions.
  /// </summary>
  public int BodyState, HealthState, EffectState;

  public int VirtudePacote;
  public bool EncolhidoPeloEswoo;

  public int CartType;
  public bool SemDesenho, Voa;
  private bool _escondidoDosOutros;
  private bool _montadoNoVisual;
  public bool TodasMontarias;
  public int Transformado;
  public int FormaDeMonstro;
  private FalcaoVisual _falcao, _warg;
  private int _healthStateAnterior;
  public bool Staff;
  public Color? CorNick;
  /// <summary>
  /// Set only in ApplyStates: true when an invisibility bit is on and the entity is not the local
  /// one, and it also keeps the name labels hidden.
  /// </summary>
  public bool HiddenForOthers { get => _escondidoDosOutros; private set => _escondidoDosOutros = value; }

  /// <summary>
  /// The job actually drawn. A non-zero Transformado wins. With TodasMontarias, the job's mount
  /// from Montarias.De is used if there is one. Otherwise Montarias.PelaOpcao picks the look from
  /// Job and EffectState.
  /// </summary>
  public int LookJob
  {
    get
    {
      if (Transformado != 0) return Transformado;
      if (TodasMontarias)
      {
        if (Montarias.De(Job) is int m) return m;
      }
      return Montarias.PelaOpcao(Job, EffectState);
    }
  }
  /// <summary>
  /// True only when not transformed and the drawn job differs from Job, that is, a mount replaced
  /// the look.
  /// </summary>
  public bool Montado => Transformado == 0 && LookJob != Job;

  public int Hp;
  public int MaxHp;
  public bool IsDead;
  public bool PosturaFixa;

  public float CellX;
  public float CellY;

  public int ServerDir;
  public int HeadDir;

  EntitySprite _sprite;
  public EntitySprite Sprite { get => _sprite; private set => _sprite = value; }
  Visual3D _corpo3D;
  /// O corpo em 3D (só os monstros em 3D - os demais são o spr).
  public Visual3D Corpo3D { get => _corpo3D; private set => _corpo3D = value; }

  /// <summary>
  /// A non-zero FormaDeMonstro overrides Job for the 3D lookup, sprite name and scale of non-player
  /// bodies.
  /// </summary>
  private int JobDoCorpo() => FormaDeMonstro != 0 ? FormaDeMonstro : Job;

  /// <summary>
  /// Type 13 has its own name. Type 1 uses the base name, and any other type above 1 appends tipo-1
  /// to it, so type 3 gives the base name plus "2". A baby path is returned without checking that
  /// it exists, because RefreshLook retries with the normal cart when no part loads. A missing
  /// normal cart falls back to the base cart with a warning.
  /// </summary>
  public static string CaminhoDoCarrinho(int tipo, bool baby = false)
  {
    string pasta = "data\\sprite\\" + Enc.Ko("이팩트") + "\\";
    string nome = tipo == 13 ? "슈노손수레" : "손수레" + (tipo > 1 ? (tipo - 1).ToString() : "");
    string caminho = pasta + Enc.Ko((baby ? "베이비" : "") + nome);
    if (baby || EvneVik.Resources.Vfs.Exists(caminho + ".spr")) return caminho;
    Log.Warn($"Carrinho {tipo}: sem desenho ({nome}), usando o carrinho comum");
    return pasta + Enc.Ko("손수레");
  }

  public void SetCart(int type)
  {
    // An unchanged type returns early, so the look is not rebuilt and Cart is not told again.
    if (type == CartType) return;
    CartType = type;
    RefreshLook();
    // Only the local account's entity reports to Cart whether a cart is present.
    if (Id == Session.AccountId) Cart.NoBoneco(type > 0);
  }

  private void AtualizarWarg()
  {
    // The warg is shown only for a player with bit 1048576 set and bit 2097152 clear, with a
    // sprite, while in the tree.
    bool on = (EffectState & 1048576) != 0 && (EffectState & 2097152) == 0 && Kind == EntityKind.Player
      && Sprite != null && IsInsideTree();
    bool exists = _warg != null && GodotObject.IsInstanceValid(_warg);
    // IsInstanceValid guards against a companion already freed elsewhere. The reference is cleared
    // either way so the next call can create a new one.
    if (!on) { if (exists) _warg.QueueFree(); _warg = null; return; }
    if (!exists) _warg = FalcaoVisual.Criar(this, true);
  }

  /// <summary>
  /// The dive target is ignored when no live falcon exists.
  /// </summary>
  public void FalcaoMergulhar(Vector3 alvoNoRo)
  {
    if (_falcao != null && GodotObject.IsInstanceValid(_falcao)) _falcao.Mergulhar(alvoNoRo);
  }

  public void WargAvancar(Vector3 alvoNoRo)
  {
    if (_warg != null && GodotObject.IsInstanceValid(_warg)) _warg.Mergulhar(alvoNoRo);
  }

  private void TocarSomDeEstado()
  {
    // The first call only records a baseline, so an entity that appears already in a state plays
    // no sound.
    if (_corpoAntes < 0) { _corpoAntes = BodyState; _healthStateAnterior = HealthState; return; }
    string som = null;
    if (BodyState != _corpoAntes)
    {
      // Entering state 1 straight from state 6 plays nothing, because both use the same sound.
      som = BodyState switch
      {
        1 when _corpoAntes != 6 => "_stonecurse",
        3 => "_stun",
        6 => "_stonecurse",
        _ => null
      };
      // A return to state 0 overrides the switch's null with a break sound that depends on which
      // state was left.
      if (BodyState == 0 && _corpoAntes is 1 or 6) som = "_stone_explosion";
      else if (BodyState == 0 && _corpoAntes is 2 or 9) som = "_frozen_explosion";
    }
    // Keeps only bits newly set since the last call, so clearing bits never plays a sound. For
    // example, a previous value of 0x02 and a new value of 0x03 give 0x01, which plays "_poison".
    int novo = HealthState & ~_healthStateAnterior;
    // A body-state sound takes priority, and at most one sound plays per call, checked in the
    // order poison, curse, silence, blind.
    if (som == null && novo != 0)
    {
      som = (novo & 0x81) != 0 ? "_poison"
        : (novo & 0x02) != 0 ? "_curse"
        : (novo & 0x04) != 0 ? "_silence"
        : (novo & 0x10) != 0 ? "_blind" : null;
    }
    // The baseline is updated even when no sound plays, so each change is heard at most once.
    _corpoAntes = BodyState; _healthStateAnterior = HealthState;
    if (som != null && IsInsideTree()
      && GetParent() is Node3D cena) SoundManager.PlayAt(som, Position, cena);
  }

  private void AtualizarFalcao()
  {
    // The falcon follows the same rules as the warg, but is driven by bit 16 only.
    bool on = (EffectState & 16) != 0 && Kind == EntityKind.Player && Sprite != null && IsInsideTree();
    bool exists = _falcao != null && GodotObject.IsInstanceValid(_falcao);
    if (!on) { if (exists) _falcao.QueueFree(); _falcao = null; return; }
    if (!exists) _falcao = FalcaoVisual.Criar(this, false);
  }

  /// <summary>
  /// `self` marks the local player. The sound check runs before RefreshLook, and RefreshLook runs
  /// before the companions are updated, so a mount change in EffectState is drawn in the same call.
  /// </summary>
  public void ApplyStates(bool self)
  {
    if (Sprite == null) return;
    TocarSomDeEstado();
    RefreshLook();
    AtualizarWarg();
    // Any bit of 0x4046 counts as invisible. Others then get alpha 0 and are hidden, the local
    // player sees itself at 0.4, and SemDesenho forces alpha 0 regardless.
    bool invis = (EffectState & 0x4046) != 0;
    HiddenForOthers = invis && !self;
    Sprite.Alpha = SemDesenho ? 0f : (invis ? (self ? 0.4f : 0f) : 1f);
    // Bit 64 is also in the invisibility mask, so for the local player it leaves alpha at 0.4 and
    // hides the whole node.
    bool camouflado = self && (EffectState & 64) != 0;
    Visible = !HiddenForOthers && !camouflado;
    // The base tint comes from BodyState, and each active HealthState bit multiplies another tint
    // onto it. For example, BodyState 2 with HealthState 1 gives (0.8,0.92,1)*(0.88,1,0.86) =
    // (0.704,0.92,0.86).
    Color bloqueio = BodyState switch { 1 or 6 => new Color(0.8f, 0.8f, 0.8f), 2 or 9 => new Color(0.8f, 0.92f, 1f), 7 => new Color(1f, 0.86f, 0.78f), _ => Colors.White };
    Color mistura = bloqueio;
    if ((HealthState & 1) != 0 || (HealthState & 128) != 0) mistura *= new Color(0.88f, 1f, 0.86f);
    if ((HealthState & 2) != 0) mistura *= new Color(0.93f, 0.86f, 0.9f);
    if ((HealthState & 64) != 0) mistura *= new Color(1f, 0.9f, 0.9f);
    Sprite.Tint = mistura;
    TintBase = mistura;
    // Labels are only hidden here. UpdateName and SetHover recompute when they show again.
    if (_nomeLabel != null && HiddenForOthers) { _nomeLabel.Visible = false; _linhaDaGuilda.Visible = false; }
    AtualizarFalcao();
  }

  /// <summary>
  /// Unknown ids give an empty string.
  /// </summary>
  public static string TituloDaRate(int titleId) => titleId switch
  {
    900001 => "[Temporada]",
    900002 => "[1x]",
    900003 => "[12x]",
    900004 => "[25x]",
    900005 => "[50x]",
    900006 => "[100x]",
    _ => ""
  };

  public MapView Mapa => _mapa;
  Label _nomeLabel;
  HBoxContainer _linhaDaGuilda;
  TextureRect _emblemaDaGuilda;
  Label _guildaLabel;
  /// <summary>
  /// Static layer shared by all entities for chat bubbles. Falar does nothing while it is null.
  /// </summary>
  public static Control NameLayer;
  MapView _mapa;

  /// <summary>
  /// The layered player sprite is used only with no monster form, a player job, and one of these
  /// five kinds.
  /// </summary>
  public bool IsPlayerLike => FormaDeMonstro == 0 && SpritePaths.IsPlayerJob(Job) &&
      Kind is EntityKind.Player or EntityKind.Npc or EntityKind.NpcEvent or EntityKind.Pet or EntityKind.Merc;

  public bool IsClone => Kind == EntityKind.Monster && SpritePaths.IsPlayerJob(Job);

  bool _caindo;
  double _velocidadeQueda;

  /// <summary>
  /// Names always show only for players, and only when the hover-only setting is off.
  /// </summary>
  public bool ShowNameAlways =>
      Kind == EntityKind.Player && !GraphicsSettings.PlayerNamesOnHover;

  /// <summary>
  /// The sprite and labels must exist before RefreshLook and UpdateName, which return early without
  /// them.
  /// </summary>
  public void Init(MapView map)
  {
    _mapa = map;
    AddToGroup("entities");
    Sprite = new EntitySprite();
    Sprite.SomDoAtaque = SomDaArma;
    AddChild(Sprite);
    BuildLabels();
    RefreshLook();
    UpdateName();
    FixarChao();
  }

  /// <summary>
  /// The key of the last built look. RefreshLook skips all work while it matches.
  /// </summary>
  string _chaveDoVisual;

  public void RefreshLook()
  {
    if (Sprite == null) return;
    const char SEP = (char)44;

    // SpriteVersion is part of the key, so a change in settings forces a rebuild. The per-player
    // CoresLivres key is included only for players.
    string chave = string.Join(SEP,
        LookJob, Job, (int)Kind, Sex, Hair, HairColor, ClothesColor, HeadTop, HeadMid, HeadBottom,
        Weapon, Shield, Robe, CartType, GraphicsSettings.SpriteVersion, Staff, FormaDeMonstro, Transformado,
        BodyStyle, Kind == EntityKind.Player ? CoresLivres.Chave(Id) : "");
    // This makes repeated calls cheap, such as the one ApplyStates makes on every state update.
    if (chave == _chaveDoVisual) return;
    _chaveDoVisual = chave;

    Sprite.IsPlayerType = IsPlayerLike;
    _shadowR = -1f;
    // Every part and any 3D body are dropped before the look is rebuilt from scratch.
    foreach (SpritePartKind k in System.Enum.GetValues(typeof(SpritePartKind))) Sprite.RemovePart(k);
    if (Corpo3D != null) { if (GodotObject.IsInstanceValid(Corpo3D)) Corpo3D.QueueFree(); Corpo3D = null; }
    // These jobs end with no visual at all once the old parts are cleared.
    if (Job is 45 or 111 or 139 or 2337) return;
    if (IsPlayerLike)
    {
      // A player whose CoresLivres entry sets SemMontaria is drawn with Job even while mounted.
      int look = Kind == EntityKind.Player && Transformado == 0
        && LookJob != Job && (CoresLivres.De(Id)?.SemMontaria ?? false) ? Job : LookJob;
      _montadoNoVisual = look != Job;
      int lk = look; int bs = BodyStyle; int klJob = Job;
      // A VisJob above 0 swaps the drawn job. Its mount is found the same way LookJob does it,
      // retrying with option 32 when mounted but VisJob has no mount. The swap happens when
      // unmounted (lk = VisJob) or when a distinct mount for VisJob exists; otherwise the original
      // mounted look stays.
      if (Kind == EntityKind.Player && Transformado == 0 && CoresLivres.De(Id) is { VisJob: > 0 } cl)
      {
        int lMit = TodasMontarias && Montarias.De(cl.VisJob) is int mt ? mt : Montarias.PelaOpcao(cl.VisJob, EffectState);
        if (look != Job && lMit == cl.VisJob)
        {
          int ca = Montarias.PelaOpcao(cl.VisJob, 32);
          if (ca != cl.VisJob) lMit = ca;
        }
        if (look == Job || lMit != cl.VisJob)
        {
          lk = (look == Job ? cl.VisJob : lMit);
          klJob = cl.VisJob; bs = cl.VisEstilo;
        }
      }
      // Only players pass their weapon and shield, and other kinds pass 0.
      SpritePreview.ApplyLook(Sprite, lk, Sex, Hair, HairColor, ClothesColor,
          HeadTop, HeadMid, HeadBottom, Kind == EntityKind.Player ? Weapon : 0, Kind == EntityKind.Player ? Shield : 0, Robe,
          klJob, bs);
      Sprite.RemovePart(SpritePartKind.Shadow);
      if (Kind == EntityKind.Player && Transformado == 0)
        CoresLivres.Pintar(Sprite, lk, Sex, Hair, CoresLivres.De(Id), klJob, Id == Session.AccountId, bs);
      // A transformation strips head, accessories, weapon, shield and robe and replaces the body.
      // It returns before the cart step, so a transformed player shows no cart.
      if (Transformado != 0)
      {
        foreach (SpritePartKind x in new[] { SpritePartKind.Head, SpritePartKind.AccTop, SpritePartKind.AccMid,
            SpritePartKind.AccBottom, SpritePartKind.Weapon, SpritePartKind.Shield, SpritePartKind.Robe})
          Sprite.RemovePart(x);
        Sprite.SetPart(SpritePartKind.Body, SpritePaths.FormaBodyPath(Transformado, Job, Sex), SpritePaths.FormaPalette(Transformado, Job, ClothesColor), false, false, false);
        return;
      }
      if (CartType > 0)
      {
        // Baby jobs try the baby cart first and fall back to the normal cart when no part loaded.
        bool baby = Job is >= 4023 and <= 4045 or >= 4096 and <= 4112 or >= 4158 and <= 4181;
        Sprite.SetPart(SpritePartKind.Cart, CaminhoDoCarrinho(CartType, baby), null, false, false, false);
        if (baby && !Sprite.HasPart(SpritePartKind.Cart))
          Sprite.SetPart(SpritePartKind.Cart, CaminhoDoCarrinho(CartType), null, false, false, false);
      }
      return;
    }
    // A 3D model is tried first. On a failed Montar the node is freed and the sprite path below is
    // used.
    Monstros3D.Ficha m3d = Monstros3D.Achar(JobDoCorpo());
    if (m3d != null)
    {
      if (Corpo3D == null)
      {
        var v = new Visual3D { Raio = m3d.Sombra };
        AddChild(v);
        v.GiroExtra = m3d.Giro;
        if (v.Montar(m3d.Caminho, m3d.Altura)) Corpo3D = v;
        else v.QueueFree();
      }
      if (Corpo3D != null) return;
    }
    string nome = ClientData.JobSpriteName(JobDoCorpo());
    nome = TrocarkGr2(nome);
    if (nome == null) { Log.Warn($"Sprite desconhecido para classe {Job}"); return; }
    // Without a monster form, NPC kinds and jobs 45–999 or 10000 and up use the NPC folder.
    // Everything else uses the monster folder.
    string caminho = FormaDeMonstro == 0 && (Kind is EntityKind.Npc or EntityKind.NpcEvent || Job >= 45 && Job < 1000 || Job >= 10000)
        ? SpritePaths.NpcPath(nome) : SpritePaths.MonsterPath(nome);
    // Names under either human body prefix are redirected to the human body folder. The flag is
    // kept for UsaCorpoDeJogador.
    string corpoHumano = CaminhoDeCorpoHumano(nome);
    _corpoHumano = corpoHumano != null;
    if (_corpoHumano) caminho = corpoHumano;
    float escala = ClientData.MonsterScale(JobDoCorpo());
    // The body colour is reset to transparent and only champion monsters tint it. Red wins when
    // both effects are listed, and the size factor multiplies the base scale.
    Sprite.CorDoCorpo = new Color(0, 0, 0, 0);
    (float tam, int[] efeitos)? camp = Kind == EntityKind.Monster ? ClientData.MonstroTamanhoEfeito(Job) : null;
    if (camp.HasValue) escala *= camp.Value.tam;
    Sprite.BodyScale = new Vector2(escala, escala);
    if (camp.HasValue)
    {
      var (_, efeitos) = camp.Value;
      const int CampeaoVermelho = 544;
      const int CampeaoAzul = 1003;
      if (System.Array.IndexOf(efeitos, CampeaoVermelho) >= 0) Sprite.CorDoCorpo = new Color(1f, 0.02f, 0.02f, 0.9f);
      else if (System.Array.IndexOf(efeitos, CampeaoAzul) >= 0) Sprite.CorDoCorpo = new Color(0.02f, 0.02f, 1f, 0.9f);
      if (Log.Diag) Log.Info($"[campeao] {Job} tamanho={camp.Value.tam} cor={Sprite.CorDoCorpo}");
    }
    Sprite.SetPart(SpritePartKind.Body, caminho);
    if (Kind == EntityKind.Merc)
    {
      string arma = ArmaDoSoldado(nome);
      if (arma != null) Sprite.SetPart(SpritePartKind.Weapon, arma);
    }
    if (Kind == EntityKind.Pet && AcessorioDoMascote != 0)
    {
      string acao = ClientData.AnimacaoDoAcessorioDePet(AcessorioDoMascote);
      // MonsterPath("x") without its last character gives the folder prefix, and the accessory's
      // animation name is appended to it.
      if (acao != null) { string pad = SpritePaths.MonsterPath("x"); Sprite.TrocarAnimacaoDoCorpo(pad[..^1] + acao); }
    }
    // If nothing loaded, the other folder is tried before giving up.
    if (!Sprite.HasBody) Sprite.SetPart(SpritePartKind.Body, caminho.Contains(@"\npc\") ? SpritePaths.MonsterPath(nome) : SpritePaths.NpcPath(nome));
    // Logs only when JobsEspeciais.Add(Job) returns true.
    if (!Sprite.HasBody && JobsEspeciais.Add(Job)) Log.Warn($"Sprite nao encontrado para a classe {Job}: \"{nome}\"");
    // The gold palette is built once from the first such body's palette and then reused for both
    // jobs.
    if (Job is 31778 or 31779)
    {
      byte[] paleta = Sprite.PaletaDaPeca(SpritePartKind.Body);
      if (paleta != null) Sprite.PintarPeca(SpritePartKind.Body, _paletaDourada ??= PintarDeDourado(paleta));
    }
  }

  static byte[] _paletaDourada;
  /// <summary>
  /// Palette entries are 4 bytes each, and the loop starts at index 4, so entry 0 and every fourth
  /// byte are kept. Luminance below 0.6 blends dark brown to gold, and higher luminance blends gold
  /// to pale yellow. For example, white gives luz 1, which becomes (1,0.96,0.62), or bytes
  /// 255,244,158.
  /// </summary>
  static byte[] PintarDeDourado(byte[] original)
  {
    byte[] saida = (byte[])original.Clone();
    for (int i = 4; i + 2 < saida.Length; i += 4)
    {
      float luz = (((original[i] * 0.3f) + (original[i + 1] * 0.59f)) + (original[i + 2] * 0.11f)) / 255f;
      Color cor = luz < 0.6f ? new Color(0.28f, 0.15f, 0f, 1f).Lerp(new Color(0.95f, 0.68f, 0.08f, 1f), luz / 0.6f) : new Color(0.95f, 0.68f, 0.08f, 1f).Lerp(new Color(1f, 0.96f, 0.62f, 1f), (luz - 0.6f) / 0.4f);
      saida[i] = (byte)(cor.R * 255f);
      saida[i + 1] = (byte)(cor.G * 255f);
      saida[i + 2] = (byte)(cor.B * 255f);
    }
    return saida;
  }

  bool _corpoHumano;
  bool UsaCorpoDeJogador() => (IsPlayerLike || _corpoHumano);

  static string CaminhoDeCorpoHumano(string nome) => (nome.StartsWith(PastaMasculina) || nome.StartsWith(PastaFeminina))
      ? $"data\\sprite\\{SpritePaths.Human}\\{Enc.Ko("몸통")}\\{nome}" : null;

  /// <summary>
  /// Returns the path for the first ArmasDosMercenarios pair whose key appears in the body name, or
  /// null when none matches.
  /// </summary>
  static string ArmaDoSoldado(string nomeDoCorpo)
  {
    foreach (var (cor, corPt) in ArmasDosMercenarios)
    {
      if (nomeDoCorpo.Contains(cor))
        return $"data\\sprite\\{SpritePaths.Human}\\{Enc.Ko("용병")}\\{cor}_{corPt}";
    }
    return null;
  }

  public void UpdateName()
  {
    if (_nomeLabel == null) return;
    // Everything from '#' on is dropped, so "Abc#2" shows as "Abc".
    string nome = Name ?? "";
    int hash = nome.IndexOf('#');
    if (hash >= 0) nome = nome.Substring(0, hash);
    string titulo = RateTitulo.Length > 0 ? RateTitulo + " " + Enc.ToDisplay(nome) : Enc.ToDisplay(nome);
    _nomeLabel.Text = PartyName.Length > 0 ? titulo + " (" + PartyName + ")" : titulo;
    // With monster info on, the HP and resistance line replaces the party suffix.
    if (Kind == EntityKind.Monster && GraphicsSettings.MonstroInfo) _nomeLabel.Text = titulo + "\n" + InfoDoMonstro();
    // Staff gold overrides CorNick, and white is the default for both labels.
    _nomeLabel.AddThemeColorOverride("font_color", Staff ? new Color(1f, 0.9f, 0.25f) : (CorNick ?? Colors.White));
    _guildaLabel.AddThemeColorOverride("font_color", Staff ? new Color(1f, 0.9f, 0.25f) : (CorNick ?? Colors.White));
    _guildaLabel.Text = GuildPosition.Length > 0 ? GuildName + " [" + GuildPosition + "]" : GuildName;
    _nomeLabel.Visible = ShowNameAlways && !string.IsNullOrEmpty(Name) && !HiddenForOthers;
    _linhaDaGuilda.Visible = _nomeLabel.Visible && GuildName.Length > 0;
  }

  ChatBubble _balao;
  ulong _balaoAte;

  /// <summary>
  /// Blank text, marks consumed by BuffBar, and text with "&lt;MURALHA&gt;" never show. Text is cut
  /// at 200 characters plus "...". The bubble is created once in NameLayer and removed when the
  /// entity leaves the tree.
  /// </summary>
  public void Falar(string texto)
  {
    if (NameLayer == null || string.IsNullOrWhiteSpace(texto)) return;
    if (EvneVik.UI.BuffBar.LerMarca(texto)) return;
    if (texto != null && texto.Contains("<MURALHA>")) return;
    texto = ItemLink.ParaTexto(texto).Trim();
    if (texto.Length > 200) texto = texto.Substring(0, 200) + "...";
    if (_balao == null || !GodotObject.IsInstanceValid(_balao))
    {
      _balao = new ChatBubble();
      NameLayer.AddChild(_balao);
      TreeExiting += new System.Action(RemoverBalao);
    }
    _balao.SetText(texto);
    _balao.Visible = true;
    // Shown for 2200 ms plus 70 ms per character, kept between 2200 and 9000. 20 characters give
    // 3600 ms, and 100 characters give 9200, capped at 9000.
    _balaoAte = Godot.Time.GetTicksMsec() + (ulong)Mathf.Clamp(2200 + texto.Length * 70, 2200, 9000);
  }

  public string TextoDoNome => _nomeLabel?.Text;

  private string InfoDoMonstro()
  {
    // The server's MaxHp is used when it is known. Otherwise the table HP is shown as both current
    // and maximum.
    MonstrosRes.Pegar(Job, out (long hp, int res, int mres) dados);
    long max = MaxHp > 0 ? MaxHp : dados.hp;
    long atual = MaxHp > 0 ? Hp : max;
    return $"HP {atual.ToString("N0", CulturaBr)} / {max.ToString("N0", CulturaBr)}  ·  RES {dados.res}  ·  MRES {dados.mres}";
  }

  string _chaveDaPassiva;
  Vector2 _ultimaPosicaoTela;
  public System.Func<(float, float, bool)?> BarsProvider;
  MeshInstance3D _passivaMalha;
  ShaderMaterial _passivaMaterial;
  bool _passivaLigada;
  public Godot.Vector2 Nado;
  public int MissaoCor;
  public ulong PuloPedidoEm;
  EvneVik.UI.MarcaDeMissao _marcaDeMissao;

  const float TesouraAlturaSobreTorso = 1.4f;
  const float AlturaDeReferencia = 116f;
  MeshInstance3D _barras;
  static PlaneMesh _malhaDasBarras;
  static ShaderMaterial _materialDasBarras;
  ShaderMaterial _materialProprioDasBarras;

  public static bool TesteSemPararGolpe;

  public void SetHover(bool hover)
  {
    if (_nomeLabel == null) return;
    // Monster info is refreshed on hover so the HP shown is current.
    if (hover && Kind == EntityKind.Monster && GraphicsSettings.MonstroInfo) UpdateName();
    _nomeLabel.Visible = (ShowNameAlways || hover) && !string.IsNullOrEmpty(Name) && !HiddenForOthers;
    _linhaDaGuilda.Visible = _nomeLabel.Visible && GuildName.Length > 0;
  }

  public static uint IdDoJogador;
  public const float VelocidadeDoDeslize = 15f;
  float _flutuarAltura;
  double _flutuarAngulo, _flutuarAcumulado;
  /// <summary>
  /// Works only while bit 32768 is set and the entity is alive, and otherwise resets. Time
  /// accumulates at 60 steps per second. Each step adds 2 degrees, and each 30-degree mark moves
  /// the height one unit toward 20 (actions 0 and 1) or 100 (action 2); other actions sink toward
  /// 0. The result is a sine bob of amplitude 4 on top of that height, over 35, so height 20 at 90
  /// degrees gives 24/35 ≈ 0.69.
  /// </summary>
  float AlturaDeFlutuar(double delta)
  {
    const int NovaEscuta = 32768;
    if ((EffectState & NovaEscuta) == 0 || IsDead || Sprite == null)
    {
      _flutuarAltura = 0; _flutuarAcumulado = 0;
      return 0;
    }
    _flutuarAcumulado += delta * 60.0;
    int zona = Sprite.Action is 0 or 1 ? 20 : Sprite.Action == 2 ? 100 : 0;
    while (_flutuarAcumulado >= 1)
    {
      _flutuarAcumulado--;
      _flutuarAngulo += 2;
      if (_flutuarAngulo >= 360) _flutuarAngulo -= 360;
      bool numeroGirou = ((int)_flutuarAngulo % 30) == 0;
      if (zona > 0)
      {
        if (numeroGirou && _flutuarAltura < zona) _flutuarAltura++;
        else if (numeroGirou && _flutuarAltura > zona) _flutuarAltura--;
      }
      else if (_flutuarAltura > 0) _flutuarAltura--;
    }
    float arc = Godot.Mathf.Sin(Godot.Mathf.DegToRad((float)_flutuarAngulo)) * 4f + _flutuarAltura;
    return Godot.Mathf.Max(0f, arc) / 35f;
  }

  /// <summary>salto da cambalhota a foto da boneca, que sai no meio do ar</summary>
  public static string FotoNoSalto;
  public static System.Action<Entity, string> AnotarAtraso;
  /// <summary>
  /// A move under half a cell is placed directly. Otherwise duration is 0.25+0.035·d, kept to
  /// 0.35–0.7 s, and height is 0.8+0.12·d, kept to 1.2–2.6. So d=10 gives 0.6 s and a height of
  /// 2.0.
  /// </summary>
  public void Saltar(int x, int y)
  {
    ClearPath();
    _saltoDe = new Vector2(CellX, CellY);
    _saltoPara = new Vector2(x, y);
    float dist = _saltoDe.DistanceTo(_saltoPara);
    if (dist < 0.5f) { SetPosition(x, y, -1); return; }
    _saltoProgresso = 0;
    _saltoDuracao = Mathf.Clamp(0.25f + dist * 0.035f, 0.35f, 0.7f);
    _saltoAltura = Mathf.Clamp(0.8f + dist * 0.12f, 1.2f, 2.6f);
    _saltando = true;
    if (!IsDead) Sprite?.SetAction(0, true, true);
    // FotoNoSalto is used by a single jump and cleared. AnotarAtraso receives it halfway through
    // the jump.
    if (FotoNoSalto != null && IsInsideTree())
    {
      string foto = FotoNoSalto;
      FotoNoSalto = null;
      GetTree().CreateTimer(_saltoDuracao / 2f).Timeout += () => Entity.AnotarAtraso?.Invoke(this, foto);
    }
    if (OS.IsDebugBuild()) Log.Info($"[salto] {Name}: de ({_saltoDe.X},{_saltoDe.Y}) para ({x},{y}) em {_saltoDuracao:0.00} s, altura {_saltoAltura:0.0}");
  }
  /// <summary>
  /// State read by the jump animation: start and target cells, progress, duration and peak height.
  /// </summary>
  bool _saltando;
  Vector2 _saltoDe;
  Vector2 _saltoPara;
  float _saltoProgresso;
  float _saltoDuracao;
  float _saltoAltura;
  float _barrasFim, _barrasInicio;
  const float JogadorAltura = 24f;
  bool _rastroLigado;
  public Color? CorDoRastro;
  public bool FuriaNoCorpo;

  double _tempoDasBarras;
  public static bool EsconderBarras;
  int _versaoDoEmblema;
  bool _barrasProntas;
}
