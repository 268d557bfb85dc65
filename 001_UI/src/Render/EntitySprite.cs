/*
 * Each frame, _Process draws every sprite part as one unit quad per ACT layer, driven only by
 * shader parameters. The body is drawn first, and the attach point it reports anchors every other
 * part except those marked Fixo. A part picks its action from movement and facing, and its frame
 * from elapsed time, walked distance or forced values. A DrawKey holding every input lets an
 * unchanged part skip the work and replay its stored measures. Head layers of player types also
 * place face pieces, the body frame plays the ACT's sounds, and the measured height and depth
 * below ground are exposed in cells.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Godot;
using EvneVik.Core;
using EvneVik.Data;
using EvneVik.Effects;
using EvneVik.Formats;
using EvneVik.Resources;

namespace EvneVik.Render
{
    /// <summary>
    /// Desenha um personagem ou monstro a partir de sprites do RO (.spr + .act): o corpo e as pecas por cima dele
    /// (cabeca, acessorios, arma, escudo, capa, carrinho e sombra). Cada camada do ACT vira um MeshInstance3D
    /// proprio e as pecas se encaixam pelo ATTACH_POINT do corpo.
    /// Quem chama escolhe as pecas com SetPart, a animacao com SetAction e o lado com Direction.
    /// </summary>
    public partial class EntitySprite : Node3D
    {
        /// <summary>
        /// These are movement numbers: IndiceDaAcao multiplies the current one by 8 and adds the
        /// facing, so each movement owns eight consecutive actions in the .act.
        /// </summary>
        public const int ActIdle = 0;     // parado
        public const int ActWalk = 1;     // andando
        public const int ActSit = 2;      // sentado
        public const int ActPickup = 3;
        public const int ActReady = 4;
        public const int ActAttack1 = 5;
        public const int ActHurt = 6;
        public const int ActFreeze = 7;
        public const int ActDie = 8;
        public const int ActFreeze2 = 9;
        public const int ActAttack2 = 10;
        public const int ActAttack3 = 11;
        public const int ActCast = 12;

        /// <summary>
        /// ZOrder returns this value for a robe in front when CapaNaFrente.PorCimaDeTudo holds for
        /// CapaId; it sits above the shield's 650.
        /// </summary>
        private const int ZCapaPorCima = 700;

        /// <summary>
        /// Every mesh created here shares this one quad; each one only changes its material's
        /// parameters, never the mesh.
        /// </summary>
        private static readonly QuadMesh Quad = new QuadMesh { Size = Vector2.One };
        /// <summary>
        /// The shaders are static, and _Ready loads each one only while it is still null, so all
        /// instances share them.
        /// </summary>
        private static Shader _shaderNormal;            // desenho de camada normal
        private static Shader _shaderMistura;           // desenho com mistura e folga do chao
        private static Shader _shaderAditivo;           // desenho aditivo
        /// <summary>
        /// Holds palettes corrected by ComMascaraRosa, keyed by palette path and sprite path; a
        /// null value records that the palette needed no correction. It is shared by all instances,
        /// and every access takes a lock on it.
        /// </summary>
        private static readonly Dictionary<string, byte[]> _masked = new Dictionary<string, byte[]>();
        /// <summary>
        /// Unit steps for the eight directions, indexed by Direction; CartOffset normalizes one and
        /// reverses it to place the cart behind.
        /// </summary>
        private static readonly Vector2[] _direcoes =
        {
            new Vector2(0f, -1f), new Vector2(-1f, -1f), new Vector2(-1f, 0f), new Vector2(-1f, 1f),
            new Vector2(0f, 1f), new Vector2(1f, 1f), new Vector2(1f, 0f), new Vector2(1f, -1f)
        };

        /// <summary>
        /// Static, so one switch mutes animation sounds for every sprite.
        /// </summary>
        public static bool SonsDaAnimacao = true;

        private readonly Dictionary<SpritePartKind, PartSprite> _parts = new Dictionary<SpritePartKind, PartSprite>();

        public bool IsPlayerType;
        /// <summary>
        /// Tick, in milliseconds, until which CaraAgora returns Feliz.
        /// </summary>
        ulong _felizAte;
        public int Action;
        public int Direction;             // 0..7, mesma contagem do .act
        public int HeadDir;               // escolhe o grupo de quadros da cabeca e do corpo parado
        public int CameraDirection;       // somado a Direction para escolher a acao do .act
        public float WalkSpeedMs = 150f;
        public float DistanciaAndada;
        public float ActionDurationMs;    // quanto dura a acao inteira; 0 toca no ritmo do .act
        public bool Loop = true;
        public float FolgaDoChao = -1f;   // folga do chao passada ao shader quando >= 0
        public bool Aditivo = false;      // o sprite inteiro e desenhado aditivo
        public bool SemPontilhado = false;// nunca pontilha as camadas meio transparentes
        public float Alpha = 1f;
        public Color Tint = Colors.White;
        public float BrilhoDaArma;
        public float Shade = 1f;
        public Vector3 LuzDoChao = Vector3.One; // cor da luz do chao sob o sprite
        public Color CorDoCorpo = new Color(0, 0, 0, 0);
        public Vector2 BodyScale = Vector2.One;
        public float TamanhoGeral = 1f;
        public Vector2 HeadScale = Vector2.One;
        public Vector2 EscalaDoDesenhoDaCabeca = Vector2.One;
        Vector2 _escalaDaCabeca = Vector2.One;
        /// <summary>
        /// BodyOffsets is keyed by the body layer's SprIndex; WeaponOffsets keys are
        /// "action:dir:frame", "action:dir", "action" or "*", tried in that order by
        /// DeslocamentoDaArma.
        /// </summary>
        public Dictionary<int, Vector2I> BodyOffsets;
        public Dictionary<string, Vector2I> WeaponOffsets;

        // Quadro escolhido na mao, ou -1 para voltar a andar sozinho
        public int ForcedFrame = -1;
        /// <summary>
        /// When set, ForcedFrame also applies while idle or sitting; otherwise those movements
        /// ignore it.
        /// </summary>
        public bool QuadroFixoParado;

        public int CapaId;
        public int CapaSexo;
        public int CapaClasse;

        /// <summary>
        /// Body action index and frame of the current draw, reset to -1 at the start of each
        /// _Process and filled when the body is drawn; ZOrder passes them to CapaNaFrente for
        /// robes.
        /// </summary>
        int _acaoDoCorpo = -1;
        int _quadroDoCorpo = -1;

        public int RawActionIndex = -1;  // Indice direto na lista de acoes, ignorando movimento e direcao
        public int MovimentoForcado = -1;

        /// <summary>
        /// Tick when the current action started; every part measures its frame time from it, so all
        /// parts stay in step.
        /// </summary>
        ulong _animStart;
        /// <summary>
        /// SetAction sets this to 0, and it becomes -1 once AnimationFinished has fired, so the
        /// event fires once per non-looping action.
        /// </summary>
        int _lastBodyFrame;
        public System.Func<string> SomDoAtaque;
        public bool Mudo;

        // O corpo e quem toca os sons gravados nos quadros do ACT.
        Act.Action _somAcao;
        /// <summary>
        /// Last body action and frame whose sounds were played; -1 means none yet.
        /// </summary>
        int _somQuadro = -1;
        /// <summary>
        /// Time and name of the last sound played; the same name within 60 ms is skipped.
        /// </summary>
        ulong _somQuando;
        string _somUltimo;

        /// <summary>
        /// _topoNovo and _baixoNovo collect the largest values during one draw and are copied over
        /// only when above zero, so a draw that measured nothing keeps the previous extent.
        /// </summary>
        float _topoPx = 52;  // Ate onde o boneco sobe acima do chao, em px
        float _topoNovo;
        float _baixoPx;      // Ate quanto ele desce abaixo do chao, em px
        float _baixoNovo;

        /// <summary>
        /// Face meshes are created on first need and hidden at the end of any _Process in which no
        /// head layer placed them.
        /// </summary>
        MeshInstance3D _mouth;
        MeshInstance3D _beard;
        MeshInstance3D _earL;
        MeshInstance3D _earR;
        MeshInstance3D _browL;
        MeshInstance3D _browR;
        /// <summary>
        /// _Process clears these at the start; head face drawing or a cached head replay sets them
        /// again.
        /// </summary>
        bool _earsDrawn;
        bool _browsDrawn;
        bool _mouthDrawn;
        bool _beardDrawn;
        public bool IsMale;
        public int Beard;

        /// <summary>
        /// Raised by QuadroDoPersonagem with the current Action when a non-looping body animation
        /// runs past its last frame.
        /// </summary>
        public event System.Action<int> AnimationFinished;

        public void Comemorar(double segundos = 3.0)
        {
            // With the default 3.0 the happy face lasts 3000 ms from now.
            _felizAte = Time.GetTicksMsec() + (ulong)(segundos * 1000.0);
        }

        // A cara que tem que estar na cabeca agora, conforme o que o boneco esta fazendo.
        public FaceMouth.Cara CaraAgora()
        {
            // The checks run in priority order: dead or frozen first, then hurt, attacks and
            // casting, and only then the timed happy face.
            if (Action is ActDie or ActFreeze or ActFreeze2)
                return FaceMouth.Cara.Morta;
            if (Action == ActHurt)
                return FaceMouth.Cara.Brava;
            if (Action == ActAttack1 || Action == ActAttack2 || Action == ActAttack3 || Action == ActCast)
                return FaceMouth.Cara.Aberta;
            if (Time.GetTicksMsec() < _felizAte)
                return FaceMouth.Cara.Feliz;
            return FaceMouth.Cara.Normal;
        }

        /// <summary>
        /// The head combines HeadScale with EscalaDoDesenhoDaCabeca, the body uses BodyScale,
        /// accessories use HeadScale, and every other part uses one; TamanhoGeral is applied
        /// separately in DesenharPeca.
        /// </summary>
        Vector2 EscalaDaPeca(SpritePartKind kind)
        {
            switch (kind)
            {
                case SpritePartKind.Head:
                    return HeadScale * EscalaDoDesenhoDaCabeca;
                case SpritePartKind.Body:
                    return BodyScale;
            }
            return NaCabeca(kind) ? HeadScale : Vector2.One;
        }

        private static bool NaCabeca(SpritePartKind k)
        {
            return k is SpritePartKind.Head or SpritePartKind.AccBottom or SpritePartKind.AccMid or SpritePartKind.AccTop;
        }

        /// <summary>
        /// A forced movement, when non-negative, replaces Action wherever movement decides the
        /// action index or the frame rule.
        /// </summary>
        public int MovimentoAtual => MovimentoForcado < 0 ? Action : MovimentoForcado;

        private static bool ContaNaAltura(SpritePartKind k)
        {
            return k is SpritePartKind.Body or SpritePartKind.Head;
        }

        public bool CorpoTemSons => _parts.TryGetValue(SpritePartKind.Body, out var corpo) && corpo.Act != null && corpo.Act.Sounds.Count > 0;

        // Toca os sons dos quadros que passaram desde o ultimo desenho, sem pular nenhum.
        void TocarSonsDoQuadro(PartSprite peca, Act.Action acao, int quadro, Act.Frame frame)
        {
            // A sound plays once per entry into a frame, not once per draw.
            if (ReferenceEquals(acao, _somAcao) && quadro == _somQuadro) return;
            // When the same action moved on by more than one frame, the skipped frames play too.
            // With 8 frames, last 2 and now 5, it plays 3 and 4 and then 5 below; from 6 to 1 it
            // plays 7 and 0. After an action change, only the new frame plays.
            if (ReferenceEquals(acao, _somAcao) && _somQuadro >= 0 && acao.Frames.Length > 1)
            {
                var total = acao.Frames.Length;
                for (int i = (_somQuadro + 1) % total, n = 0; i != quadro && n < total; i = (i + 1) % total, n++)
                    TocarSom(peca, acao.Frames[i]);
            }
            _somAcao = acao;
            _somQuadro = quadro;
            TocarSom(peca, frame);
        }

        void TocarSom(PartSprite peca, Act.Frame frame)
        {
            // Nothing plays when muted, when sounds are globally off, or when the frame's sound
            // index falls outside the ACT's sound list.
            if (Mudo || !SonsDaAnimacao || frame.SoundId < 0 || peca.Act == null || frame.SoundId >= peca.Act.Sounds.Count)
                return;
            var som = peca.Act.Sounds[frame.SoundId];
            if (string.IsNullOrWhiteSpace(som)) return;
            // Sound names starting with "atk" are replaced by whatever SomDoAtaque returns; with
            // no callback or an empty result, nothing plays.
            if (som.StartsWith("atk", StringComparison.OrdinalIgnoreCase))
            {
                som = SomDoAtaque?.Invoke();
                if (string.IsNullOrEmpty(som)) return;
            }
            var agora = Time.GetTicksMsec();
            // The repeat check compares the name after the attack substitution and before the
            // extension is stripped.
            if (som == _somUltimo && agora - _somQuando < 60) return;
            _somQuando = agora;
            _somUltimo = som;
            // The extension is dropped, so "hit.wav" becomes "hit"; a dot at index 0 is left in
            // place.
            var ponto = som.LastIndexOf('.');
            if (ponto > 0)
                som = som.Substring(0, ponto);
            if (EffectManager.Depurar)
                EvneVik.Core.Log.Info("[som] animacao pede " + som.Trim());
            SoundManager.PlayAt(som.Trim(), Vector3.Zero, this);
        }

        /// <summary>
        /// Height in cells at 35 px each: the starting 52 px gives about 1.49, and the result is
        /// never below 0.6.
        /// </summary>
        public float AlturaCelulas => Mathf.Max(0.6f, _topoPx / 35f);

        /// <summary>
        /// The depth below ground is capped at 0.8 cells, which is 28 px.
        /// </summary>
        public float AbaixoCelulas => Mathf.Clamp(_baixoPx / 35f, 0f, 0.8f);

        /// <summary>
        /// Texture, size and offset of the first drawn layer of the body and of the head, refreshed
        /// only on draws that miss the cache.
        /// </summary>
        public Texture2D SombraTex { get; private set; }
        public Vector2 SombraTam { get; private set; }
        public Vector2 SombraPos { get; private set; }
        public Texture2D SombraCabecaTex { get; private set; }
        public Vector2 SombraCabecaTam { get; private set; }
        public Vector2 SombraCabecaPos { get; private set; }

        public override void _Ready()
        {
            if (_shaderNormal == null)
                _shaderNormal = GD.Load<Shader>("res://shaders/sprite.gdshader");
            if (_shaderMistura == null)
                _shaderMistura = GD.Load<Shader>("res://shaders/sprite_blend.gdshader");
            if (_shaderAditivo == null)
                _shaderAditivo = GD.Load<Shader>("res://shaders/sprite_add_camada.gdshader");
            // Starting the clock here makes the first action's frames count from when the node
            // entered the tree.
            _animStart = Time.GetTicksMsec();
        }

        // Troca so o .act do corpo, mantendo o .spr e a paleta.
        public void TrocarAnimacaoDoCorpo(string actSemExtensao)
        {
            // The body's current act stays when the new one is missing or has no actions. No cache
            // reset is needed, because DrawKey holds the Act.Action object, and that object
            // changes with the act.
            if (!_parts.TryGetValue(SpritePartKind.Body, out var cortado)) return;

            var act = ResourceCache.GetAct(actSemExtensao + ".act");
            if (act != null && act.Actions.Count > 0)
                cortado.Act = act;
        }

        public void SetPart(SpritePartKind kind, string pathNoExt, string palettePath = null, bool animado = false, bool fixo = false, bool atras = false)
        {
            // A null path, a missing .spr or a missing .act removes the part and frees its meshes.
            if (pathNoExt == null) { RemovePart(kind); return; }
            var spr = ResourceCache.GetSpr(SpritePaths.SprDaPeca(pathNoExt));
            var act = ResourceCache.GetAct(pathNoExt + ".act");
            if (spr == null || act == null) { RemovePart(kind); return; }
            // An existing PartSprite is reused, so its meshes, Ajuste, Ancoragem, Trocas and
            // QuadroTravado carry over when the sprite is swapped.
            if (!_parts.TryGetValue(kind, out var ps)) _parts[kind] = ps = new PartSprite { Kind = kind };
            ps.Spr = spr;
            ps.Act = act;
            ps.Animado = animado;
            ps.Fixo = fixo;
            ps.Atras = atras;
            ps.Path = pathNoExt;
            ps.PalettePath = palettePath;
            // The mask key joins palette and sprite paths, since the correction depends on both
            // palettes.
            ps.Paleta = palettePath != null
                ? ComMascaraRosa(ResourceCache.GetPalette(palettePath), spr, palettePath + "|" + pathNoExt)
                : null;

            SpriteTextures.Prepare(spr, ps.Paleta);
            // Base depth order: shadow lowest, then cart, robe and body, with head, accessories,
            // weapon and shield stacking upward.
            ps.ZOrdem = kind switch
            {
                SpritePartKind.Shadow => -1,
                SpritePartKind.Robe => 100,
                SpritePartKind.Body => 150,
                SpritePartKind.Head => 300,
                SpritePartKind.AccBottom => 350,
                SpritePartKind.AccMid => 450,
                SpritePartKind.AccTop => 550,
                SpritePartKind.Weapon => 600,
                SpritePartKind.Shield => 650,
                SpritePartKind.Cart => 40,
                _ => 150
            };
            // Parts behind the body share the robe's 100; ZOrder can raise them to 320 when the
            // figure faces the viewer.
            if (atras) ps.ZOrdem = 100;
        }

        // onde o corpo encaixa as outras pecas no ultimo desenho
        public Vector2I UltimoEncaixe { get; private set; }

        public bool RecarregarPeca(SpritePartKind kind)
        {
            // The part is reloaded from its stored path; Paleta and any manual adjustments are
            // kept, and false means nothing changed.
            if (!_parts.TryGetValue(kind, out var antiga) || antiga.Path == null) return false;
            var spr = ResourceCache.GetSpr(SpritePaths.SprDaPeca(antiga.Path));
            var act = ResourceCache.GetAct(antiga.Path + ".act");
            if (spr == null || act == null) return false;
            antiga.Spr = spr;
            antiga.Act = act;
            // Marks the part for a full redraw on the next _Process.
            antiga.CacheValido = false;
            return true;
        }

        /// <summary>
        /// Only arguments given with a value change anything. Setting atras recomputes ZOrdem; for
        /// kinds not listed in the switch, the current ZOrdem stays.
        /// </summary>
        public void AjustarPeca(SpritePartKind kind, Vector2I? ajuste = null, bool? fixo = null, bool? animado = null, int? quadroTravado = null, bool? atras = null, Vector2I? ancora = null)
        {
            if (!_parts.TryGetValue(kind, out var antiga)) return;
            if (ajuste.HasValue)
                antiga.Ajuste = ajuste.Value;
            if (ancora.HasValue)
                antiga.Ancoragem = ancora.Value;
            if (fixo.HasValue)
                antiga.Fixo = fixo.Value;
            if (animado.HasValue)
                antiga.Animado = animado.Value;
            if (quadroTravado.HasValue)
                antiga.QuadroTravado = quadroTravado.Value;
            if (atras.HasValue)
            {
                antiga.Atras = atras.Value;
                antiga.ZOrdem = atras.Value ? 100 : kind switch
                {
                    SpritePartKind.AccBottom => 350,
                    SpritePartKind.AccMid => 450,
                    SpritePartKind.AccTop => 550,
                    SpritePartKind.Weapon => 600,
                    SpritePartKind.Shield => 650,
                    _ => antiga.ZOrdem
                };
            }
            // Ajuste, Ancoragem, Fixo, Animado and QuadroTravado are not in DrawKey, so the cache
            // must be cleared by hand.
            antiga.CacheValido = false;
        }

        public (Vector2I Ajuste, bool Fixo, bool Animado, int QuadroTravado, int QuadrosDoAct, bool Atras, Vector2I Ancoragem)?
            EstadoDaPeca(SpritePartKind kind)
        {
            if (!_parts.TryGetValue(kind, out var antiga) || antiga.Act == null) return null;
            // QuadrosDoAct counts the frames of action 0, not of the action on screen.
            var acoes = antiga.Act.Actions.Count > 0 ? antiga.Act.Actions[0].Frames.Length : 0;
            return (antiga.Ajuste, antiga.Fixo, antiga.Animado, antiga.QuadroTravado, acoes, antiga.Atras, antiga.Ancoragem);
        }

        // O ATTACH_POINT gravado no arquivo para o quadro que esta na tela.
        public Vector2I? AncoraNoArquivo(SpritePartKind kind)
        {
            if (!_parts.TryGetValue(kind, out var antiga) || antiga.Act == null) return null;
            var quadro = QuadroNaTela(kind);
            if (quadro == null) return null;
            // The indices come from QuadroNaTela, so this is the attach point of the frame shown
            // now, without the part's Ancoragem added.
            var act = antiga.Act.Actions[quadro.Value.Acao].Frames[quadro.Value.Quadro];
            return act.AttachPoints.Length == 0 ? null : act.AttachPoints[0];
        }

        public (int Acao, int Quadro, int QuadrosDoAct, int Camadas)? QuadroNaTela(SpritePartKind kind)
        {
            if (!_parts.TryGetValue(kind, out var antiga) || antiga.Act == null || antiga.Spr == null) return null;
            if (antiga.Act.Actions.Count == 0) return null;
            var indiceDaAcao = IndiceDaAcao(antiga.Act.Actions.Count);
            var acao = antiga.Act.Actions[indiceDaAcao];
            if (acao.Frames.Length == 0) return null;
            // The frame is computed from the same elapsed time as _Process and clamped to the
            // action's frame range.
            var quadro = Math.Clamp(QuadroDoPersonagem(antiga, acao, Time.GetTicksMsec() - _animStart), 0, acao.Frames.Length - 1);
            return (indiceDaAcao, quadro, acao.Frames.Length, acao.Frames[quadro].Layers.Length);
        }

        /// <summary>
        /// Returns the layer's sprite type and how many images that type's list holds; indices out
        /// of range leave the type at 0.
        /// </summary>
        public (int Tipo, int Quantas) ListaDaCamada(SpritePartKind kind, int acao, int quadro, int camada)
        {
            if (!_parts.TryGetValue(kind, out var antiga) || antiga.Act == null || antiga.Spr == null) return (0, 0);
            var tipo = 0;
            if (acao >= 0 && acao < antiga.Act.Actions.Count)
            {
                var quadros = antiga.Act.Actions[acao].Frames;
                if (quadro >= 0 && quadro < quadros.Length && camada >= 0 && camada < quadros[quadro].Layers.Length)
                    tipo = quadros[quadro].Layers[camada].SprType;
            }
            // A sprite with no indexed images is read as type 1: a layer that says type 0 on an
            // RGBA-only sprite gives (1, RgbaFrames.Count).
            if (tipo != 1 && antiga.Spr.IndexedFrames.Count == 0)
                tipo = 1;
            return (tipo, tipo == 1 ? antiga.Spr.RgbaFrames.Count : antiga.Spr.IndexedFrames.Count);
        }

        public int DesenhoDaCamada(SpritePartKind kind, int acao, int quadro, int camada)
        {
            if (!_parts.TryGetValue(kind, out var antiga) || antiga.Act == null) return -1;
            // A swap is returned before any range check, so a swapped index is returned even for
            // indices outside the act.
            if (antiga.Trocas != null
                && antiga.Trocas.TryGetValue((acao, quadro, camada), out var trocado))
                return trocado;
            if (acao < 0 || acao >= antiga.Act.Actions.Count) return -1;
            var quadros = antiga.Act.Actions[acao].Frames;
            if (quadro < 0 || quadro >= quadros.Length || camada < 0 || camada >= quadros[quadro].Layers.Length) return -1;
            return quadros[quadro].Layers[camada].SprIndex;
        }

        public void TrocarDesenho(SpritePartKind kind, int acao, int quadro, int camada, int desenho)
        {
            if (!_parts.TryGetValue(kind, out var peca)) return;
            (peca.Trocas ??= new Dictionary<(int, int, int), int>())[(acao, quadro, camada)] = desenho;
            peca.CacheValido = false;
        }

        public IReadOnlyDictionary<(int Acao, int Quadro, int Camada), int> TrocasDaPeca(SpritePartKind kind)
        {
            return _parts.TryGetValue(kind, out var peca) ? peca.Trocas : null;
        }

        public void LimparTrocas(SpritePartKind kind)
        {
            if (!_parts.TryGetValue(kind, out var peca)) return;
            peca.Trocas = null;
            peca.CacheValido = false;
        }

        // Onde a paleta trocada tem magenta e a do proprio .spr nao, volta a cor do .spr; o resultado fica em cache por chave.
        static byte[] ComMascaraRosa(byte[] paleta, Spr spr, string chave)
        {
            var origem = spr != null ? spr.Palette : null;
            // Both palettes must be full 256-entry RGBA tables (1024 bytes); otherwise the given
            // palette comes back unchanged.
            if (paleta == null || origem == null || paleta.Length < 1024 || origem.Length < 1024)
                return paleta;
            lock (_masked)
                if (_masked.TryGetValue(chave, out var feita))
                    return feita ?? paleta; // a entrada null diz que essa paleta nao tem nada fora do lugar
            byte[] corrigida = null;
            // Entry 0 is skipped; each entry takes 4 bytes, and only pure magenta (255, 0, 255) in
            // the given palette counts.
            for (var i = 1; i < 256; i++)
            {
                var j = i * 4;
                var no = paleta[j] == 255 && paleta[j + 1] == 0 && paleta[j + 2] == 255;
                var na = origem[j] != 255 || origem[j + 1] != 0 || origem[j + 2] != 255;
                if (no && na)
                {
                    // The palette is copied only at the first differing entry, so a palette that
                    // needs no change is returned as is and never copied.
                    corrigida ??= (byte[])paleta.Clone();
                    corrigida[j] = origem[j];
                    corrigida[j + 1] = origem[j + 1];
                    corrigida[j + 2] = origem[j + 2];
                    corrigida[j + 3] = origem[j + 3];
                }
            }
            lock (_masked)
                _masked[chave] = corrigida;
            return corrigida ?? paleta;
        }

        public byte[] PaletaDaPeca(SpritePartKind kind)
        {
            // Sprites without indexed images have no palette and return null; otherwise the part's
            // palette is used, or the .spr's own.
            return _parts.TryGetValue(kind, out var peca) && peca.Spr != null && peca.Spr.IndexedFrames.Count != 0 ? peca.Paleta ?? peca.Spr.Palette : null;
        }

        public void PintarPeca(SpritePartKind kind, byte[] paleta)
        {
            // The palette is used as given, without the magenta correction that SetPart applies.
            if (!_parts.TryGetValue(kind, out var peca)) return;
            peca.Paleta = paleta;
            peca.CacheValido = false;
        }

        public Texture2D Miniatura(SpritePartKind kind, int desenho, int tipo)
        {
            return _parts.TryGetValue(kind, out var peca) && peca.Spr != null
                ? SpriteTextures.Get(peca.Spr, desenho, tipo, peca.Paleta, out _, true)
                : null;
        }

        // Onde a primeira camada da peca caiu na tela no ultimo desenho.
        public (Vector2 Origem, Vector2 Tamanho)? RetanguloDaPeca(SpritePartKind kind)
        {
            // A Tamanho of zero means no layer of this part has been drawn yet.
            return _parts.TryGetValue(kind, out var peca) && peca.Tamanho != Vector2.Zero
                ? (peca.Origem, peca.Tamanho)
                : ((Vector2, Vector2)?)null;
        }

        public bool HasBody => _parts.ContainsKey(SpritePartKind.Body);
        public bool HasPart(SpritePartKind kind) => _parts.ContainsKey(kind);

        // Altura e meia largura do primeiro quadro do corpo, em celulas.
        public (float Altura, float MeiaLargura) BodyExtent()
        {
            // The size comes from frame 0 of action 0, whatever action is playing, so it stays
            // stable across animations.
            if (!_parts.TryGetValue(SpritePartKind.Body, out var corpo) || corpo.Act.Actions.Count == 0)
                return (1.5f, 0.5f);
            var acao = corpo.Act.Actions[0];
            if (acao.Frames.Length == 0)
                return (1.5f, 0.5f);
            var alto = 0f;
            var largo = 0f;
            foreach (var layer in acao.Frames[0].Layers)
            {
                if (layer.SprIndex < 0) continue;
                var frame = corpo.Spr.GetFrame(layer.SprIndex, layer.SprType);
                if (frame == null) continue;
                // The top edge above the origin is -Y plus half the scaled height: a layer at Y
                // -40 with a 60 px frame reaches 70 px, which becomes 2 cells after dividing by
                // 35.
                alto = Math.Max(alto, -layer.Y + frame.Height * Math.Abs(layer.ScaleY) / 2f);
                largo = Math.Max(largo, Math.Abs(layer.X) + frame.Width * Math.Abs(layer.ScaleX) / 2f);
            }
            alto *= Math.Abs(BodyScale.Y);
            largo *= Math.Abs(BodyScale.X);
            // The results never drop below 0.4 cells high or 0.3 cells half-wide.
            return (Math.Max(0.4f, alto / 35f), Math.Max(0.3f, largo / 35f));
        }

        public void RemovePart(SpritePartKind kind)
        {
            // Removal frees every mesh the part created; a later SetPart starts from a fresh
            // PartSprite.
            if (!_parts.Remove(kind, out var antiga)) return;
            foreach (var mesh in antiga.Nodes)
                mesh.QueueFree();
        }

        public void SetAction(int action, bool loop = true, bool restart = true)
        {
            // A new action, or any restart, drops the stretched duration, so callers set
            // ActionDurationMs after SetAction.
            if (action != Action || restart)
                ActionDurationMs = 0f;
            // Repeating the same action without restart and with the same loop flag keeps its
            // timing; changing only the loop flag restarts it.
            if (action == Action && !restart && Loop == loop) return;
            Action = action;
            Loop = loop;
            _animStart = Time.GetTicksMsec();
            // Rearms AnimationFinished for the new action.
            _lastBodyFrame = 0;
        }

        // Quantos quadros e qual atraso tem a acao atual do corpo e da arma.
        public (int Corpo, int Arma, int CorpoDesenho, int ArmaDesenho) QuadrosCorpoEArma()
        {
            // -1 frames means the part is absent; the delay is the action's DelayMs truncated to
            // whole milliseconds.
            var corpo = -1;
            var arma = -1;
            var corpoDesenho = 0;
            var armaDesenho = 0;
            if (_parts.TryGetValue(SpritePartKind.Body, out var cortado))
            {
                var acao = AcaoDoPersonagem(cortado.Act);
                if (acao != null)
                {
                    corpo = acao.Frames.Length;
                    corpoDesenho = (int)acao.DelayMs;
                }
            }
            if (_parts.TryGetValue(SpritePartKind.Weapon, out var peca))
            {
                var acao = AcaoDoPersonagem(peca.Act);
                if (acao != null)
                {
                    arma = acao.Frames.Length;
                    armaDesenho = (int)acao.DelayMs;
                }
            }
            return (corpo, arma, corpoDesenho, armaDesenho);
        }

        // Quantos quadros o act do corpo tem na acao em andamento.
        public int BodyActionFrameCount()
        {
            return _parts.TryGetValue(SpritePartKind.Body, out var cortado) ? AcaoDoPersonagem(cortado.Act)?.Frames.Length ?? 0 : 0;
        }

        Vector2I? DeslocamentoDaArma(int quadro)
        {
            if (WeaponOffsets == null || WeaponOffsets.Count == 0) return null;
            // The double modulo keeps negative sums inside 0..7, so -1 becomes 7.
            var direcao = ((Direction + CameraDirection) % 8 + 8) % 8;
            // The most specific key wins: action 5, facing 2, frame 3 tries "5:2:3", then "5:2",
            // then "5", then "*".
            if (WeaponOffsets.TryGetValue($"{Action}:{direcao}:{quadro}", out var exato)) return exato;
            if (WeaponOffsets.TryGetValue($"{Action}:{direcao}", out var deAcaoEDirecao)) return deAcaoEDirecao;
            if (WeaponOffsets.TryGetValue($"{Action}", out var deAcao)) return deAcao;
            if (WeaponOffsets.TryGetValue("*", out var deTodaArma)) return deTodaArma;
            return null;
        }

        Act.Action AcaoDoPersonagem(Act act)
        {
            return act.Actions.Count == 0 ? null : act.Actions[IndiceDaAcao(act.Actions.Count)];
        }

        /// <summary>
        /// Walking (1) facing 3 gives 1 * 8 + 3 = 11; with only 8 actions this wraps to 11 % 8 = 3.
        /// RawActionIndex bypasses facing and is clamped to the last action.
        /// </summary>
        public int IndiceDaAcao(int quantas)
        {
            if (quantas <= 0) return 0;
            if (RawActionIndex >= 0)
                return Math.Min(RawActionIndex, quantas - 1);
            var direcao = ((Direction + CameraDirection) % 8 + 8) % 8;
            return (MovimentoAtual * 8 + direcao) % quantas;
        }

        public int MovimentosDaPeca(SpritePartKind kind)
        {
            return _parts.TryGetValue(kind, out var peca) && peca.Act != null ? peca.Act.Actions.Count : 0;
        }

        public void Redesenhar()
        {
            // Every part misses the cache, and a draw runs at once instead of waiting for the next
            // frame.
            foreach (var peca in _parts.Values)
                peca.CacheValido = false;
            _Process(0);
        }

        public override void _Process(double delta)
        {
            var __profInicio = EvneVik.Core.Prof.Begin();
            try
            {
                // One elapsed time for all parts keeps the body, head and gear on matching frames.
                var ms = Time.GetTicksMsec() - _animStart;
                var bodyAttach = Vector2I.Zero;
                var hasBody = false;
                _mouthDrawn = false;
                _beardDrawn = false;
                _earsDrawn = false;
                _browsDrawn = false;
                _topoNovo = 0f;
                _baixoNovo = 0f;
                _acaoDoCorpo = _quadroDoCorpo = -1;
                // The body goes first because its attach point is the anchor for the other parts
                // and its frame feeds ZOrder for robes.
                if (_parts.TryGetValue(SpritePartKind.Body, out var corpo))
                    hasBody = DesenharPeca(corpo, ms, Vector2I.Zero, true, out bodyAttach);
                UltimoEncaixe = hasBody ? bodyAttach : Vector2I.Zero;
                // Fixo parts, and every part when the body reported no attach point, get a zero
                // anchor.
                foreach (var peca in _parts.Values)
                    if (peca.Kind != SpritePartKind.Body)
                        DesenharPeca(peca, ms, hasBody && !peca.Fixo ? bodyAttach : Vector2I.Zero, false, out _);

                // Face meshes left over from an earlier draw are hidden when no head layer placed
                // them this time.
                if (_mouth != null && !_mouthDrawn) _mouth.Visible = false;
                if (_beard != null && !_beardDrawn) _beard.Visible = false;
                if (!_earsDrawn)
                {
                    if (_earL != null) _earL.Visible = false;
                    if (_earR != null) _earR.Visible = false;
                }
                if (!_browsDrawn)
                {
                    if (_browL != null) _browL.Visible = false;
                    if (_browR != null) _browR.Visible = false;
                }

                if (_topoNovo > 0f) _topoPx = _topoNovo;
                if (_baixoNovo > 0f) _baixoPx = _baixoNovo;
            }
            finally { EvneVik.Core.Prof.End("sprite", __profInicio); }
        }

        bool DesenharPeca(PartSprite peca, ulong ms, Vector2I encaixeFora, bool ehCorpo, out Vector2I attach)
        {
            attach = Vector2I.Zero;
            var acao = AcaoDoPersonagem(peca.Act);
            var usadas = 0;
            var hasAttach = false;
            DrawKey chave = default;
            var chaveValida = false;
            if (acao != null && acao.Frames.Length > 0)
            {
                var quadro = QuadroDoPersonagem(peca, acao, ms);
                var act = acao.Frames[quadro];
                if (peca.Kind == SpritePartKind.Body)
                {
                    TocarSonsDoQuadro(peca, acao, quadro, act);
                    _acaoDoCorpo = IndiceDaAcao(peca.Act.Actions.Count);
                    _quadroDoCorpo = quadro;
                }
                var z = ZOrder(peca);
                // The weapon glow multiplies Tint by 1 + 4 * BrilhoDaArma, which is times 3 at
                // 0.5; the alpha is recomputed from Tint further down, so only the colour grows.
                var cor = peca.Kind == SpritePartKind.Weapon && BrilhoDaArma > 0.001f
                    ? Tint * (1f + 4f * BrilhoDaArma) : Tint;

                // Each channel's factor is 1 + (channel - 0.3) * alpha: red 1 at alpha 0.5 gives
                // 1.35, and red 0 gives 0.85.
                if (peca.Kind == SpritePartKind.Body && CorDoCorpo.A > 0.01f)
                    cor *= new Color((1f + (CorDoCorpo.R - 0.3f) * CorDoCorpo.A),
                                     (1f + (CorDoCorpo.G - 0.3f) * CorDoCorpo.A),
                                     (1f + (CorDoCorpo.B - 0.3f) * CorDoCorpo.A), 1f);
                // The shadow's key ignores LuzDoChao, the cart's includes Direction because its
                // position depends on it, and the current face and beard are included so
                // expression changes redraw the head.
                var chaveTentativa = new DrawKey(acao, quadro, encaixeFora, cor,
                    Alpha, Shade, peca.Kind == SpritePartKind.Shadow ? Vector3.One : LuzDoChao,
                    BodyScale * TamanhoGeral, HeadScale, EscalaDoDesenhoDaCabeca, GraphicsSettings.SpriteVersion, GraphicsSettings.ShowMouth, CaraAgora(), Beard,
                    _parts.ContainsKey(SpritePartKind.AccBottom), peca.Paleta, peca.Spr,
                    peca.Kind == SpritePartKind.Cart ? Direction : 0);
                chave = chaveTentativa;
                chaveValida = true;
                // The depth order must match too, since ZOrder changes with facing and body frame
                // without changing the key.
                if (peca.CacheValido && peca.UltimaChave == chaveTentativa && peca.UltimoZ == z)
                {
                    // Nada mudou desde o ultimo desenho: reaproveita as medidas guardadas.
                    if (peca.Kind != SpritePartKind.Shadow)
                    {
                        // On a cache hit the stored measures, attach point and face flags are
                        // replayed so the totals match a real draw.
                        if (ContaNaAltura(peca.Kind)) _topoNovo = Math.Max(_topoNovo, peca.UltimoTopo);
                        if (peca.Kind == SpritePartKind.Body) _baixoNovo = Math.Max(_baixoNovo, peca.UltimoBaixo);
                    }
                    attach = peca.UltimoEncaixe;
                    hasAttach = peca.UltimoTemEncaixe;
                    if (peca.DesenhouBoca) _mouthDrawn = true;
                    if (peca.DesenhouBarba) _beardDrawn = true;
                    if (peca.DesenhouOrelhas) _earsDrawn = true;
                    if (peca.DesenhouSobrancelhas) _browsDrawn = true;
                    return hasAttach;
                }
                var deslocamento = Vector2I.Zero;

                var attachHere = act.AttachPoints.Length > 0 ? act.AttachPoints[0] + peca.Ancoragem : Vector2I.Zero;
                var layers = act.Layers;

                // Non-body parts are moved so their own attach point lands on the body's: body
                // (0,-60) and head (0,-10) give a shift of (0,-50). Cart and robe keep their own
                // positions.
                if (!ehCorpo && peca.Kind != SpritePartKind.Cart && peca.Kind != SpritePartKind.Robe && act.AttachPoints.Length > 0)
                    deslocamento = encaixeFora - attachHere;

                if (ehCorpo && act.AttachPoints.Length > 0)
                {
                    // The body's attach point is scaled by BodyScale and rounded: (3,-61) at 1.2
                    // becomes (4,-73).
                    attach = peca.Kind == SpritePartKind.Body
                        ? new Vector2I(Mathf.RoundToInt(attachHere.X * BodyScale.X), Mathf.RoundToInt(attachHere.Y * BodyScale.Y))
                        : attachHere;
                    hasAttach = true;
                }
                // The same action index as TrocarDesenho's key, so swaps line up.
                var idxAcao = peca.Act.Actions.Count == 0 ? -1 : IndiceDaAcao(peca.Act.Actions.Count);
                for (var camada = 0; camada < layers.Length; camada++)
                {
                    var layer = layers[camada];
                    var sprIndex = layer.SprIndex;
                    if (peca.Trocas != null && peca.Trocas.TryGetValue((idxAcao, quadro, camada), out var trocado))
                        sprIndex = trocado;
                    if (sprIndex < 0) continue;
                    var tex = SpriteTextures.Get(peca.Spr, sprIndex, layer.SprType, peca.Paleta, out var frame, peca.Kind != SpritePartKind.Shadow);
                    if (tex == null) continue;
                    // Meshes are reused by their position in Nodes; any left over are hidden after
                    // the loop.
                    var mesh = GetMesh(peca, usadas++);
                    if (peca.Kind == SpritePartKind.Cart)
                        mesh.Position = CartOffset();
                    var lc = layer.Color * cor;
                    // The alpha comes only from the layer, Tint and Alpha, not from the glow or
                    // body colour multipliers.
                    lc.A = layer.Color.A * Tint.A * Alpha;
                    var quandoExtra = Tint.A * Alpha < 0.99f || _parts.TryGetValue(SpritePartKind.Head, out var cabecaParaPontilhar) && cabecaParaPontilhar.Spr != null;
                    // Translucent layers between 0.02 and 0.99 alpha are dithered: the tint is
                    // sent at full alpha, and the alpha goes to the pontilhado parameter instead.
                    var pontilhado = !Aditivo && !SemPontilhado && peca.Kind != SpritePartKind.Shadow && lc.A < 0.99f
                                     && lc.A > 0.02f && quandoExtra;
                    var metade = frame.MeioTransparente
                                 && peca.Kind is SpritePartKind.AccBottom or SpritePartKind.AccMid or SpritePartKind.AccTop or SpritePartKind.Robe;
                    // Additive mode takes the additive shader; the shadow, translucent layers that
                    // are not dithered, and half-transparent accessory or robe frames take the
                    // blend shader; everything else uses the normal one. A layer at alpha 0.5 uses
                    // the normal shader when dithered and the blend shader otherwise.
                    var precisaColorLevel = Aditivo || peca.Kind == SpritePartKind.Shadow
                                            || !pontilhado && (lc.A < 0.99f || metade);
                    var shader = (ShaderMaterial)mesh.MaterialOverride;
                    var shaderAlvo = Aditivo ? _shaderAditivo : precisaColorLevel ? _shaderMistura : _shaderNormal;
                    if (shader.Shader != shaderAlvo)
                        shader.Shader = shaderAlvo;
                    // An explicit FolgaDoChao wins; otherwise non-additive, non-shadow parts get
                    // 0.6 and the rest get -1. The value is sent only to the blend shader.
                    var folga = FolgaDoChao >= 0f ? FolgaDoChao : !Aditivo && peca.Kind != SpritePartKind.Shadow ? 0.6f : -1f;
                    if (precisaColorLevel) shader.SetShaderParameter(SN.De("folga_do_chao"), folga);
                    var larg = frame.Width * layer.ScaleX;
                    var alt = frame.Height * layer.ScaleY;
                    // A negative width is how the quad is mirrored.
                    if (layer.Mirror) larg = -larg;
                    shader.SetShaderParameter(SN.De("tex"), tex);
                    shader.SetShaderParameter(SN.De("tint"), pontilhado ? new Color(lc.R, lc.G, lc.B, 1f) : lc);
                    shader.SetShaderParameter(SN.De("pontilhado"), pontilhado ? lc.A : 1f);
                    var ampliacao = EscalaDaPeca(peca.Kind);
                    if (peca.Kind == SpritePartKind.Head)
                        _escalaDaCabeca = ampliacao;
                    var tamanhoPx = new Vector2(larg, alt) * ampliacao * TamanhoGeral;
                    shader.SetShaderParameter(SN.De("size_px"), tamanhoPx);
                    var ajuste = Vector2.Zero;
                    // BodyOffsets is looked up by the layer's original SprIndex, not a swapped
                    // one, and its X is mirrored with the layer.
                    if (peca.Kind == SpritePartKind.Body && BodyOffsets != null && BodyOffsets.TryGetValue(layer.SprIndex, out var off))
                        ajuste = new Vector2(layer.Mirror ? -off.X : off.X, off.Y);
                    if (peca.Kind == SpritePartKind.Weapon && DeslocamentoDaArma(quadro) is Vector2I forca)
                        ajuste = new Vector2(layer.Mirror ? -forca.X : forca.X, forca.Y);
                    // Offsets are multiplied by the head scale below, so the anchor is
                    // pre-divided. With anchor Y -60 and scale 1.5, ajuste gets +20, and (-60 +
                    // 20) * 1.5 = -60.
                    if (NaCabeca(peca.Kind) && ampliacao != Vector2.One)
                        // mantem o ponto de encaixe no lugar quando a cabeca muda de escala
                        ajuste += new Vector2(encaixeFora.X * (1f / ampliacao.X - 1f), encaixeFora.Y * (1f / ampliacao.Y - 1f));
                    ajuste += (Vector2)peca.Ajuste;
                    var posicaoBruta = new Vector2(layer.X + deslocamento.X, layer.Y + deslocamento.Y);
                    // TamanhoGeral scales offsets as well as sizes, so the whole figure grows
                    // around its origin.
                    var posicaoFinal = (posicaoBruta + ajuste) * ampliacao * TamanhoGeral;
                    shader.SetShaderParameter(SN.De("offset_px"), posicaoFinal);
                    // usadas has already been incremented, so 1 means the first layer actually
                    // drawn.
                    if (usadas == 1)
                    {
                        peca.Origem = posicaoFinal;
                        peca.Tamanho = tamanhoPx;
                    }
                    if (peca.Kind == SpritePartKind.Body && usadas == 1)
                    {
                        SombraTex = tex;
                        SombraTam = tamanhoPx;
                        SombraPos = posicaoFinal;
                    }
                    else if (peca.Kind == SpritePartKind.Head && usadas == 1)
                    {
                        SombraCabecaTex = tex;
                        SombraCabecaTam = tamanhoPx;
                        SombraCabecaPos = posicaoFinal;
                    }
                    if (peca.Kind != SpritePartKind.Shadow)
                    {
                        // Y grows downward: a layer at Y -40 with a 60 px height reaches 70 px
                        // above the origin, and the part below the origin is clamped at 0.
                        var teto = -posicaoFinal.Y + Math.Abs(tamanhoPx.Y) / 2f;
                        var pe = Math.Max(0f, posicaoFinal.Y + Math.Abs(tamanhoPx.Y) / 2f);
                        if (usadas == 1)
                        {
                            peca.UltimoTopo = teto;
                            peca.UltimoBaixo = pe;
                        }
                        else
                        {
                            peca.UltimoTopo = Math.Max(peca.UltimoTopo, teto);
                            peca.UltimoBaixo = Math.Max(peca.UltimoBaixo, pe);
                        }

                        // Only the body and head count toward height, and only the body counts
                        // toward depth below ground.
                        if (ContaNaAltura(peca.Kind)) _topoNovo = Math.Max(_topoNovo, peca.UltimoTopo);
                        if (peca.Kind == SpritePartKind.Body) _baixoNovo = Math.Max(_baixoNovo, peca.UltimoBaixo);
                    }

                    shader.SetShaderParameter(SN.De("angle_deg"), (float)layer.Angle);
                    // Depth grows with z and with layer order: the head's first layer gets 0.6 +
                    // 300 * 0.0006 + 0.0001 = 0.7801, while the shadow stays at 0.05.
                    shader.SetShaderParameter(SN.De("depth_bias"), peca.Kind == SpritePartKind.Shadow ? 0.05f : 0.6f + z * 0.0006f + usadas * 0.0001f);
                    shader.SetShaderParameter(SN.De("shade"), Shade);
                    shader.SetShaderParameter(SN.De("luz_chao"), peca.Kind == SpritePartKind.Shadow ? Vector3.One : LuzDoChao);
                    // Render layer bitmask 2 for the shadow and 4 for everything else.
                    mesh.Layers = (uint)(peca.Kind == SpritePartKind.Shadow ? 2 : 4);
                    mesh.Visible = true;

                    // Face pieces belong only to unrotated head layers of player types; each
                    // piece's flag stops it after the first layer that places it.
                    if (peca.Kind == SpritePartKind.Head && !_earsDrawn && IsPlayerType && layer.Angle == 0 && GraphicsSettings.ShowEars)
                        AplicarOrelhas(peca, layer, frame, deslocamento, encaixeFora, lc);
                    if (peca.Kind == SpritePartKind.Head && !_browsDrawn && IsPlayerType && layer.Angle == 0 && GraphicsSettings.ShowBrows)
                        AplicarSobrancelhas(peca, layer, frame, deslocamento, encaixeFora, lc);
                    if (peca.Kind == SpritePartKind.Head && !_mouthDrawn && IsPlayerType && layer.Angle == 0 && GraphicsSettings.ShowMouth)
                        AplicarBoca(peca, layer, frame, deslocamento, encaixeFora, lc);
                    if (peca.Kind == SpritePartKind.Head && !_beardDrawn && IsPlayerType
                        && IsMale && layer.Angle == 0 && Beard > 0 && !_parts.ContainsKey(SpritePartKind.AccBottom))
                        AplicarBarba(peca, layer, frame, deslocamento, encaixeFora, lc);
                }
            }
            // Meshes beyond the layers drawn this time are hidden.
            for (var i = usadas; i < peca.Nodes.Count; i++)
                peca.Nodes[i].Visible = false;
            peca.UltimaChave = chave;
            peca.UltimoZ = ZOrder(peca);
            // Without a drawable action the key stays invalid, so the next draw misses the cache.
            peca.CacheValido = chaveValida;
            if (chaveValida)
            {
                peca.UltimoEncaixe = attach;
                peca.UltimoTemEncaixe = hasAttach;
                // Only the head records face flags, so replaying a cached head marks its pieces as
                // drawn; their meshes keep their last parameters.
                peca.DesenhouBoca = peca.Kind == SpritePartKind.Head && _mouthDrawn;
                peca.DesenhouBarba = peca.Kind == SpritePartKind.Head && _beardDrawn;
                peca.DesenhouOrelhas = peca.Kind == SpritePartKind.Head && _earsDrawn;
                peca.DesenhouSobrancelhas = peca.Kind == SpritePartKind.Head && _browsDrawn;
            }
            return hasAttach;
        }

        void AplicarSobrancelhas(PartSprite peca, Act.Layer layer, Spr.Frame frame,
            Vector2I deslocamento, Vector2I encaixeFora, Color cor)
        {
            // Without face data for this head image nothing is drawn, and _Process hides both
            // brows.
            var info = FaceMouth.FaceInfo(peca.Spr, layer.SprIndex, layer.SprType);
            if (info == null) return;
            var rosto = info.Value;
            var textura = FaceBrow.Textura(peca.Paleta ?? peca.Spr.Palette);
            var graus = FaceBrow.Angulo(CaraAgora());
            float y = rosto.EyeTop - FaceBrow.SobePx;

            // Two eyes place the brows at EyeLeft + 1.2 and EyeRight - 0.2; a single eye gets one
            // brow at the midpoint plus 0.5, and the right brow is hidden.
            if (rosto.DoisOlhos)
            {
                DesenharSobrancelha(MeshDoRosto(ref _browL, "BrowL"), rosto.EyeLeft + 1.2f, false, layer, frame, y, graus, textura, cor, deslocamento, encaixeFora);
                DesenharSobrancelha(MeshDoRosto(ref _browR, "BrowR"), rosto.EyeRight - 0.2f, true, layer, frame, y, graus, textura, cor, deslocamento, encaixeFora);
            }
            else
            {
                var meio = (rosto.EyeLeft + rosto.EyeRight) / 2f + 0.5f;
                DesenharSobrancelha(MeshDoRosto(ref _browL, "BrowL"), meio, false, layer, frame, y, graus, textura, cor, deslocamento, encaixeFora);
                if (_browR != null) _browR.Visible = false;
            }
            _browsDrawn = true;
        }

        void AplicarOrelhas(PartSprite peca, Act.Layer layer, Spr.Frame frame,
            Vector2I deslocamento, Vector2I encaixeFora, Color cor)
        {
            var achado = FaceEar.Find(peca.Spr, layer.SprIndex, layer.SprType);
            if (achado == null) return;
            var lugar = achado.Value;
            var miolo = FaceEar.Textura(peca.Paleta ?? peca.Spr.Palette);
            // The ear height is measured from the middle of the frame and already scaled by the
            // layer.
            var subir = (lugar.Y - frame.Height / 2f) * layer.ScaleY;

            DesenharOrelha(MeshDoRosto(ref _earL, "EarL"), lugar.LeftX, false, layer, frame, subir, miolo, cor, deslocamento, encaixeFora);
            DesenharOrelha(MeshDoRosto(ref _earR, "EarR"), lugar.RightX, true, layer, frame, subir, miolo, cor, deslocamento, encaixeFora);
            _earsDrawn = true;
        }

        // Leva um ponto da escala da cabeca para a tela, mantendo fixo o encaixe do corpo.
        Vector2 NaCabecaPx(Vector2 px, Vector2I bodyAttach)
        {
            // The body's attach point stays fixed while everything else scales around it: with
            // scale 1.5 and anchor (0,-50), the point (0,-60) maps to -90 + 25 = -65, and the
            // anchor maps to itself.
            return px * _escalaDaCabeca + new Vector2(bodyAttach.X, bodyAttach.Y) * (Vector2.One - _escalaDaCabeca);
        }

        /// <summary>
        /// Set on every beard attempt, including ones where no beard texture was found.
        /// </summary>
        public int VistaDaBarba { get; private set; } = -1;

        void AplicarBarba(PartSprite peca, Act.Layer layer, Spr.Frame frame,
            Vector2I deslocamento, Vector2I encaixeFora, Color cor)
        {
            var vista = FaceBeard.ViewOf(peca.Act, layer.SprIndex);
            VistaDaBarba = vista;
            var central = FaceBeard.Get(peca.Spr, layer.SprIndex, peca.Paleta, Beard, vista);
            if (central == null) return;
            if (_beard == null)
            {
                _beard = new MeshInstance3D { Mesh = Quad };
                _beard.MaterialOverride = new ShaderMaterial { Shader = _shaderNormal };
                _beard.CastShadow = GeometryInstance3D.ShadowCastingSetting.Off;
                _beard.CustomAabb = new Aabb(new Vector3(-4, -8, -4), new Vector3(8, 12, 8));
                _beard.Name = "Beard";
                AddChild(_beard);
            }

            // A beard marked Flip is drawn mirrored, and a mirrored layer flips it again along
            // with its horizontal centre.
            var larg = central.Size.X * layer.ScaleX * (central.Flip ? -1 : 1);
            var alt = central.Size.Y * layer.ScaleY;
            var defX = central.Center.X * layer.ScaleX;
            var defY = central.Center.Y * layer.ScaleY;

            if (layer.Mirror) { larg = -larg; defX = -defX; }
            var mat = (ShaderMaterial)_beard.MaterialOverride;
            mat.SetShaderParameter(SN.De("tex"), central.Tex);
            // Unlike the brows, ears and mouth, the beard takes the head layer's full colour, not
            // only its alpha.
            mat.SetShaderParameter(SN.De("tint"), cor);
            mat.SetShaderParameter(SN.De("size_px"), new Vector2(larg, alt) * _escalaDaCabeca);
            mat.SetShaderParameter(SN.De("offset_px"), NaCabecaPx(new Vector2(layer.X + deslocamento.X + defX, layer.Y + deslocamento.Y + defY), encaixeFora));
            mat.SetShaderParameter(SN.De("angle_deg"), 0f);
            mat.SetShaderParameter(SN.De("depth_bias"), 0.79200006f);
            mat.SetShaderParameter(SN.De("alpha_cut"), 0.5f);
            mat.SetShaderParameter(SN.De("shade"), Shade);
            mat.SetShaderParameter(SN.De("luz_chao"), LuzDoChao);
            _beard.Visible = true;
            _beardDrawn = true;
        }

        void AplicarBoca(PartSprite peca, Act.Layer layer, Spr.Frame frame,
            Vector2I deslocamento, Vector2I encaixeFora, Color cor)
        {
            var centroNoDesenho = FaceMouth.Find(peca.Spr, layer.SprIndex, layer.SprType);
            if (centroNoDesenho == null) return;
            if (_mouth == null)
            {
                _mouth = new MeshInstance3D { Mesh = Quad };
                _mouth.MaterialOverride = new ShaderMaterial { Shader = _shaderNormal };
                _mouth.CastShadow = GeometryInstance3D.ShadowCastingSetting.Off;
                _mouth.CustomAabb = new Aabb(new Vector3(-4, -8, -4), new Vector3(8, 12, 8));
                _mouth.Name = "Mouth";
                AddChild(_mouth);
            }

            var defX = (centroNoDesenho.Value.X - frame.Width / 2f) * layer.ScaleX;
            // The mouth sits DropPx below the point FaceMouth.Find returns, measured from the
            // middle of the frame.
            var defY = (centroNoDesenho.Value.Y + FaceMouth.DropPx - frame.Height / 2f) * layer.ScaleY;
            if (layer.Mirror) defX = -defX;
            var mat = (ShaderMaterial)_mouth.MaterialOverride;
            var cara = CaraAgora();
            // Texture and size follow the current expression from CaraAgora.
            mat.SetShaderParameter(SN.De("tex"), FaceMouth.Textura(cara));
            mat.SetShaderParameter(SN.De("tint"), new Color(1, 1, 1, cor.A));
            mat.SetShaderParameter(SN.De("size_px"), FaceMouth.Tamanho(cara) * new Vector2(layer.ScaleX, layer.ScaleY) * _escalaDaCabeca);
            mat.SetShaderParameter(SN.De("offset_px"), NaCabecaPx(new Vector2(layer.X + deslocamento.X + defX, layer.Y + deslocamento.Y + defY), encaixeFora));
            mat.SetShaderParameter(SN.De("angle_deg"), 0f);
            mat.SetShaderParameter(SN.De("depth_bias"), 0.79800004f);
            mat.SetShaderParameter(SN.De("alpha_cut"), 0.3f);
            mat.SetShaderParameter(SN.De("shade"), Shade);
            mat.SetShaderParameter(SN.De("luz_chao"), LuzDoChao);
            _mouth.Visible = true;
            _mouthDrawn = true;
        }

        // O carrinho fica atras do boneco, do lado contrario ao que ele olha.
        Vector3 CartOffset()
        {
            // Direction 0 gives the step (0,-1), reversed to (0,0.85) on X and Z; normalizing
            // keeps diagonals at the same 0.85 distance. CameraDirection is not added here.
            var virado = (Direction % 8 + 8) % 8;
            var d = _direcoes[virado].Normalized() * -0.85f;
            return new Vector3(d.X, 0, d.Y);
        }

        int ZOrder(PartSprite peca)
        {
            if (peca.Kind == SpritePartKind.Robe || peca.Atras)
            {
                var virado = ((Direction + CameraDirection) % 8 + 8) % 8;
                // Robes and behind parts come forward for facings 2 to 5; for player robes without
                // a raw action index, the CapaNaFrente table decides per body action and frame
                // when it has an entry.
                var naFrente = virado > 1 && virado < 6;

                if (peca.Kind == SpritePartKind.Robe && IsPlayerType && RawActionIndex < 0)
                {
                    var tabela = EvneVik.Data.CapaNaFrente.NaFrente(CapaId, CapaSexo, CapaClasse, _acaoDoCorpo, _quadroDoCorpo);
                    if (tabela.HasValue) naFrente = tabela.Value;
                }

                if (!naFrente) return peca.ZOrdem;
                // In front they go to 320, between head (300) and lower accessory (350), or to 700
                // for robes listed as over everything.
                if (peca.Kind != SpritePartKind.Robe || !EvneVik.Data.CapaNaFrente.PorCimaDeTudo(CapaId)) return 320;
                return ZCapaPorCima;
            }
            if (peca.Kind != SpritePartKind.Shield) return peca.ZOrdem;
            var lado = ((Direction + CameraDirection) % 8 + 8) % 8;
            // The shield drops to 50, below the body's 150, for facings 2 to 5.
            if (lado <= 1 || lado >= 6) return peca.ZOrdem;
            return 50;
        }

        public string QuadrosDasPecas()
        {
            var texto = new StringBuilder();
            foreach (var (kind, peca) in _parts)
            {
                var acao = AcaoDoPersonagem(peca.Act);
                if (acao == null || acao.Frames.Length == 0) continue;
                // Builds entries such as "Body:3/8 Head:0/3A ", where A marks animated parts.
                texto.Append(kind).Append(':')
                    .Append(QuadroDoPersonagem(peca, acao, Time.GetTicksMsec() - _animStart))
                    .Append('/').Append(acao.Frames.Length)
                    .Append(peca.Animado ? "A " : " ");
            }
            return texto.ToString();
        }

        public int QuadroDoCorpo()
        {
            if (!_parts.TryGetValue(SpritePartKind.Body, out var corpo)) return -1;
            var acao = AcaoDoPersonagem(corpo.Act);
            if (acao == null || acao.Frames.Length == 0) return -1;
            return Math.Clamp(QuadroDoPersonagem(corpo, acao, Time.GetTicksMsec() - _animStart), 0, acao.Frames.Length - 1);
        }

        int QuadroDoPersonagem(PartSprite peca, Act.Action acao, ulong ms)
        {
            var total = acao.Frames.Length;
            // Rules are tried in order: locked frame, shadow at 0, idle player body, cart standing
            // still, forced frame, walking by distance, and finally timed playback.
            if (peca.QuadroTravado >= 0)
                return Math.Min(peca.QuadroTravado, total - 1);
            if (peca.Kind == SpritePartKind.Shadow)
                return 0;
            var parado = MovimentoAtual == ActIdle || MovimentoAtual == ActSit;
            // An idle or sitting player body, and a non-animated robe, show the frame picked by
            // HeadDir instead of animating.
            if (IsPlayerType && parado
                && (peca.Kind == SpritePartKind.Body || peca.Kind == SpritePartKind.Robe && !peca.Animado))
                return Math.Min(HeadDir, total - 1);
            if (peca.Kind == SpritePartKind.Cart && MovimentoAtual != ActWalk)
                return 0;
            if (ForcedFrame >= 0 && (!parado || QuadroFixoParado))
                return Math.Min(ForcedFrame, total - 1);
            var atraso = acao.DelayMs > 0f ? acao.DelayMs : 150f;
            if (MovimentoAtual == ActWalk && !peca.Animado)
            {
                // a passada acompanha a distancia andada
                var passo = Math.Max(0.01f, atraso / 25f);
                // The stride follows DistanciaAndada: with a 150 ms delay, passo is 6, and a
                // distance of 2 gives 2 * 5 * 0.37 * 4 / 6 = 2.47, which is frame 2 wrapped by the
                // frame count.
                return Math.Min((int)(DistanciaAndada * 5f * 0.37f * 4f / passo) % total, total - 1);
            }
            if (ActionDurationMs > 0f && MovimentoAtual != ActWalk && !peca.Animado)
                atraso = Math.Max(40f, ActionDurationMs / Math.Max(1, total));
            var grupo = 0;
            var porGrupo = total;
            if (IsPlayerType && parado && peca.Kind != SpritePartKind.Body && !peca.Animado)
            {
                // Idle parts other than the body are split into three groups chosen by HeadDir: 9
                // frames with HeadDir 2 use frames 6 to 8.
                porGrupo = Math.Max(1, total / 3);
                grupo = Math.Min(HeadDir, total - 1);
                if (porGrupo > 1 && total % 3 == 0)
                {
                    var ritmo = (int)(acao.DelayMs / 25f);
                    if (ritmo == 0) ritmo = 4;
                    // Grouped frames cycle on the global clock, not _animStart: a DelayMs of 100
                    // gives ritmo 4, which advances one frame every 96 ms.
                    return Math.Min((int)(Time.GetTicksMsec() / 24d / ritmo) % porGrupo + porGrupo * grupo, total - 1);
                }
            }
            var decorridos = (int)(ms / Math.Max(1f, atraso));
            int quadro;
            if (Loop)
                quadro = decorridos % porGrupo;
            else
            {
                // A non-looping action holds its last frame; with 5 frames, only the body fires
                // AnimationFinished, once decorridos reaches 6.
                quadro = Math.Min(decorridos, porGrupo - 1);
                if (peca.Kind == SpritePartKind.Body && decorridos >= porGrupo - 1 && _lastBodyFrame != -1 && decorridos > porGrupo)
                {
                    _lastBodyFrame = -1;
                    AnimationFinished?.Invoke(Action);
                }
            }
            // The frame is moved into its HeadDir group and wrapped into range.
            quadro += porGrupo * grupo;
            return Math.Min(quadro % total, total - 1);
        }

        MeshInstance3D GetMesh(PartSprite peca, int indice)
        {
            // Nodes only grows here; meshes are freed only by RemovePart.
            while (peca.Nodes.Count <= indice)
            {
                var mesh = new MeshInstance3D { Mesh = Quad };
                mesh.MaterialOverride = new ShaderMaterial { Shader = _shaderNormal };
                mesh.CastShadow = GeometryInstance3D.ShadowCastingSetting.Off;
                mesh.CustomAabb = new Aabb(new Vector3(-4, -8, -4), new Vector3(8, 12, 8));
                AddChild(mesh);
                peca.Nodes.Add(mesh);
            }
            return peca.Nodes[indice];
        }

        // Tudo o que decide o desenho de uma peca: se nao mudou, o desenho anterior vale.
        private readonly record struct DrawKey(
            Act.Action Action,
            int Frame,
            Vector2I Attach,
            Color Tint,
            float Alpha,
            float Shade,
            Vector3 LuzChao,
            Vector2 BodyScale,
            Vector2 HeadScale,
            Vector2 EscalaCabeca,
            int SpriteVersion,
            bool Mouth,
            FaceMouth.Cara Cara,
            int Beard,
            bool AccBottom,
            byte[] Palette,
            Spr Spr,
            int CartDir);

        /// <summary>
        /// Per-part state: loaded sprite data, manual adjustments, the previous DrawKey with the
        /// measures replayed on a cache hit, and the meshes it owns.
        /// </summary>
        private sealed class PartSprite
        {
            public SpritePartKind Kind;
            public Spr Spr;
            public Act Act;
            public bool Animado;
            public bool Fixo;
            public bool Atras;
            /// <summary>
            /// Manual pixel offset, added before the part's scale is applied.
            /// </summary>
            public Vector2I Ajuste;
            /// <summary>
            /// Added to the part's own attach point before the part is aligned to the body.
            /// </summary>
            public Vector2I Ancoragem;
            public Vector2 Origem;      // onde a primeira camada caiu no ultimo desenho
            public Vector2 Tamanho;
            public float UltimoTopo;
            public float UltimoBaixo;
            /// <summary>
            /// Swapped sprite images, keyed by action, frame and layer; null when there are none.
            /// </summary>
            public Dictionary<(int, int, int), int> Trocas;
            public string Path;
            public string PalettePath;
            public byte[] Paleta;
            /// <summary>
            /// Base depth order; ZOrder may return another value for robes, behind parts and the
            /// shield.
            /// </summary>
            public int ZOrdem;
            public DrawKey UltimaChave;
            public int UltimoZ;
            public bool CacheValido;
            public bool UltimoTemEncaixe;
            public bool DesenhouBoca;
            public bool DesenhouBarba;
            public bool DesenhouOrelhas;
            public bool DesenhouSobrancelhas;
            public Vector2I UltimoEncaixe;
            /// <summary>
            /// -1 lets the part animate; any other value pins that frame, clamped to the action's
            /// last frame.
            /// </summary>
            public int QuadroTravado = -1;
            public readonly List<MeshInstance3D> Nodes = new List<MeshInstance3D>();
        }
    }
}
