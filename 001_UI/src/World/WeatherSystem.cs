/*
 * Drives the client's visible weather: it picks a weather kind from the server, from the map's
 * weighted rules on a clock shared by all clients, from a weather zone under the player, or from
 * the player's own choice, and turns it into GPU particle systems, looping sounds, lightning and
 * global shader parameters. Apply sets a target WeatherState and builds any particle node it needs
 * on first use. Each frame, _Process eases the current state toward that target, grows or dries
 * wetness and snow cover, moves the emitters and the height-field collider around the camera
 * focus, and pushes everything to the renderer through ApplyGlobals. The map name and the
 * server-corrected UTC time feed deterministic hashes in AutoFor and UpdateLightning, so clients
 * with corrected clocks land on the same weather and the same strike seconds. Mode records who
 * chose the weather, and SyncServer, EnterMap, OnServerEffect and the Set methods move it between
 * Auto, Server, Manual and Off.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using Godot;

namespace EvneVik.World
{
    /// <summary>
    /// Chuva, neve, neblina, flores e outras pétalas voando pelo caminho, feitos com partículas
    /// em GPU. Cada efeito fica perto da câmera (em quadradinhos), então não existe borda nem
    /// parede invisível mesmo no mapa mais aberto.
    ///
    /// Regra principal: a chuva bate GRAÇAS a um mapa de alturas global (o
    /// GpuParticlesCollisionHeightField3D segue a câmera) e pode mandar partículas em cascata
    /// (splash): a gota cai na superfície real do jogo ou bate no telhado e ali explode em gotas.
    /// A neve e as pétalas colidem com o terreno e param nele.
    ///
    /// O tempo do mapa vem do servidor ou das regras do mapa pelo relógio compartilhado (o mesmo
    /// para todo mundo). O jogador pode fixar um tempo ou desligar.
    ///
    /// Trovoada: um lampejo, um raio azul que desce da nuvem e o som do trovão um pouco depois
    /// (porque a luz é mais rápida).
    /// </summary>
    public partial class WeatherSystem : Node3D
    {
        /// <summary>
        /// Kind is the weather last requested through Apply, even on an indoor map where _target is
        /// forced to Clear. Changed fires only when a new request differs from it.
        /// </summary>
        public WeatherKind Kind { get; private set; } = WeatherKind.Clear;
        /// <summary>
        /// Camera rig assigned from outside. FollowFocus and DrawBolt return early while its Camera
        /// is null, and ApplyGlobals then falls back to a 60-unit camera distance.
        /// </summary>
        public CameraRig Rig;

        /// <summary>
        /// Normalised map name from EnterMap, with the extension stripped and lower-cased. It feeds
        /// the rule match, the region hash and the lightning hash, and an empty value stops the
        /// periodic automatic checks.
        /// </summary>
        private string _map = "";
        /// <summary>
        /// False on indoor maps: Apply then targets Clear whatever kind is asked, and ApplyGlobals
        /// drops the 0.5 cloud floor.
        /// </summary>
        private bool _aoArLivre = true;

        /// <summary>
        /// Converte uma célula do mapa em posição global: prende neve/brasas dentro da zona de
        /// clima e posiciona o raio perto do personagem.
        /// </summary>
        public Func<float, float, Vector3?> CellToGlobal;

        /// <summary>Célula atual do personagem, pra saber se ele está dentro de uma zona.</summary>
        public Func<Vector2> PlayerCell;
        /// <summary>
        /// Last kind mapped from a server effect. It is kept even while Manual or Off, so SetAuto
        /// can return to it.
        /// </summary>
        private WeatherKind _serverKind = WeatherKind.Clear;
        /// <summary>
        /// Set when a recognised server effect arrives and cleared on each map entry. It decides
        /// whether SetAuto and SyncServer fall back to Server or to Auto.
        /// </summary>
        private bool _hasServer;
        /// <summary>
        /// Countdown in seconds to the next 20-second automatic re-evaluation in _Process. Because
        /// it starts at zero, the first check runs on the first frame.
        /// </summary>
        private double _autoCheck;
        /// <summary>
        /// _current is what is drawn and eased each frame. Only Apply writes _target, and an
        /// instant Apply copies it straight into _current.
        /// </summary>
        private WeatherState _current = WeatherState.Of(WeatherKind.Clear);
        private WeatherState _target = WeatherState.Of(WeatherKind.Clear);
        /// <summary>
        /// Recomputed every frame in _Process, so this starting value only lasts until the first
        /// frame.
        /// </summary>
        private Vector2 _wind = new Vector2(1f, 0.3f);
        /// <summary>
        /// Ground wetness from 0 to 1. It is integrated over time in _Process rather than set, so
        /// it lags behind the weather.
        /// </summary>
        private float _wet;
        /// <summary>
        /// Snow cover from 0 to 1. It is forced to 0 each frame when the map settings disable snow
        /// accumulation, and it is published through Neve.
        /// </summary>
        private float _snowCover;

        public float Wetness => _wet;

        /// <summary>
        /// Raised by Apply only when the requested kind differs from the previous Kind, not on
        /// every re-apply.
        /// </summary>
        public event Action<WeatherKind> Changed;

        /// <summary>
        /// Static copies of cloud amount, snow cover, sky tint and wind. ApplyGlobals rewrites them
        /// every frame and _ExitTree resets all but the wind, so other code can read the weather
        /// without a reference to this node.
        /// </summary>
        public static float NuvensDoCeu;
        public static float Neve;
        public static Vector3 TomDoCeu = Vector3.One;
        public static Vector2 VentoDoCeu = new Vector2(1f, 0.25f);

        /// <summary>
        /// Case-insensitive lookup from Portuguese and English weather words to kinds, with several
        /// aliases per kind. For example, "NEVE", "neve" and "snow" all give Snow.
        /// </summary>
        public static readonly Dictionary<string, WeatherKind> Names = new(StringComparer.OrdinalIgnoreCase)
        {
            ["limpo"] = WeatherKind.Clear, ["sol"] = WeatherKind.Clear, ["clear"] = WeatherKind.Clear,
            ["nublado"] = WeatherKind.Cloudy, ["nuvens"] = WeatherKind.Cloudy, ["cloudy"] = WeatherKind.Cloudy,
            ["chuva"] = WeatherKind.Rain, ["rain"] = WeatherKind.Rain,
            ["tempestade"] = WeatherKind.Storm, ["storm"] = WeatherKind.Storm,
            ["neve"] = WeatherKind.Snow, ["snow"] = WeatherKind.Snow,
            ["nevasca"] = WeatherKind.Blizzard, ["blizzard"] = WeatherKind.Blizzard,
            ["neblina"] = WeatherKind.Fog, ["nevoa"] = WeatherKind.Fog, ["fog"] = WeatherKind.Fog,
            ["sakura"] = WeatherKind.Sakura, ["petalas"] = WeatherKind.Sakura,
            ["folhas"] = WeatherKind.Leaves, ["outono"] = WeatherKind.Leaves, ["leaves"] = WeatherKind.Leaves,
            ["brasas"] = WeatherKind.Embers, ["embers"] = WeatherKind.Embers,
        };

        // Partículas
        private GpuParticlesCollisionHeightField3D _collider;
        /// <summary>
        /// Particle systems are created by EnsureNodes the first time a target needs them and are
        /// then kept. A null entry means that effect has not been built yet.
        /// </summary>
        private GpuParticles3D _rain, _splash, _snow, _petals, _leaves, _mist, _embers;
        /// <summary>
        /// Looping sounds created silent at -80 dB in _Ready. UpdateAudio sets their volume and
        /// starts or stops them.
        /// </summary>
        private AudioStreamPlayer _rainSnd, _heavySnd, _windSnd;
        /// <summary>
        /// Lightning ribbon mesh, rebuilt by DrawBolt for each visible strike. The instance is
        /// TopLevel, so it ignores this node's transform and sits in world space.
        /// </summary>
        private MeshInstance3D _bolt;
        private ImmediateMesh _boltMesh;
        /// <summary>
        /// Seconds of bolt fade left, set to 0.35 at a strike. The bolt is hidden once this reaches
        /// zero.
        /// </summary>
        private double _boltTime = 0;
        private double _nextStrike = 6;
        /// <summary>
        /// Seconds accumulated from _Process deltas. Flashes, the thunder schedule and the
        /// map-entry time are measured on this clock, not on the shared UTC one.
        /// </summary>
        private double _time;
        /// <summary>
        /// Pending and live screen flashes as (start time, strength). FlashNow removes each one 0.6
        /// s after it starts.
        /// </summary>
        private readonly List<(double At, float Power)> _flashes = new();
        /// <summary>
        /// Scheduled thunder sounds. UpdateLightning plays and removes each one once _time reaches
        /// its At.
        /// </summary>
        private readonly List<(double At, AudioStreamWav Som, float Vol)> _thunders = new();
        /// <summary>
        /// Replaced by a generator seeded with the strike hash before each synced Strike. The
        /// strike's random choices therefore come out the same on clients that hash the same
        /// second.
        /// </summary>
        private Random _rng = new Random();

        /// <summary>
        /// True while the server has pinned a fixed kind through SyncServer. A later map entry, or
        /// a sync without a fixed kind, clears it and hands the mode back.
        /// </summary>
        private bool _fixedByServer;
        /// <summary>
        /// Countdown for the half-second zone check in _Process.
        /// </summary>
        private double _zonaCheck;
        /// <summary>
        /// Last shared-clock second already tested for a strike. Each second is rolled at most
        /// once, however many frames fall inside it.
        /// </summary>
        private long _lastStrikeSec;
        /// <summary>
        /// Quality level last applied by AjustarQualidade. A value of -1 forces the next call to
        /// rescale even if the quality setting is unchanged.
        /// </summary>
        private int _qualidadeAplicada = -1;

        /// <summary>
        /// Rules loaded once from weather.json and shared by all instances. Null means they have
        /// not been loaded yet.
        /// </summary>
        private static List<Rule> _rules;
        /// <summary>
        /// Length of one weather window in minutes. It is 12 unless weather.json gives
        /// slot_minutes, which is clamped to at least 1.
        /// </summary>
        private static int _slotMinutes = 12;
        /// <summary>
        /// Visibility bounds given to every particle system: a box spanning -80 to 80 horizontally
        /// and -120 to 120 vertically around the emitter. It covers particles that fall or drift
        /// tens of units away from their emitter.
        /// </summary>
        private static readonly Aabb VisAabb = new Aabb(new Vector3(-80f, -120f, -80f), new Vector3(160f, 240f, 160f));

        /// <summary>
        /// Display name for a kind. The Portuguese word is chosen here and passed through
        /// Core.Lang.T, and any kind without its own case, including Clear, shows as "Limpo".
        /// </summary>
        public static string Label(WeatherKind k)
        {
            string nome = k switch
            {
                WeatherKind.Cloudy => "Nublado",
                WeatherKind.Rain => "Chuva",
                WeatherKind.Storm => "Tempestade",
                WeatherKind.Snow => "Neve",
                WeatherKind.Blizzard => "Nevasca",
                WeatherKind.Fog => "Neblina",
                WeatherKind.Sakura => "Sakura",
                WeatherKind.Leaves => "Folhas de outono",
                WeatherKind.Embers => "Brasas",
                _ => "Limpo"
            };
            return Core.Lang.T(nome);
        }

        /// <summary>
        /// Builds only the pieces that always exist: the collider, three silent sound loops and the
        /// hidden bolt mesh. Particle systems wait for EnsureNodes, and the closing ApplyGlobals
        /// pushes the initial Clear state to the shaders before the first frame.
        /// </summary>
        public override void _Ready()
        {
            // Height-field collider 96 units wide and 160 tall that FollowFocus keeps under the
            // camera focus. With WhenMoved, the height map is redrawn only after the collider
            // moves, which is why its position is snapped to a grid.
            _collider = new GpuParticlesCollisionHeightField3D
            {
                Size = new Vector3(96f, 160f, 96f),
                Resolution = GpuParticlesCollisionHeightField3D.ResolutionEnum.Resolution1024,
                UpdateMode = GpuParticlesCollisionHeightField3D.UpdateModeEnum.WhenMoved,
                Visible = false
            };
            AddChild(_collider);
            _rainSnd = Loop(WeatherAudio.RainLoop);
            _heavySnd = Loop(WeatherAudio.HeavyRainLoop);
            _windSnd = Loop(WeatherAudio.WindLoop);
            _boltMesh = new ImmediateMesh();
            // Additive, unshaded, double-sided material colored by vertex colors. The ribbon's
            // colors come straight from Ribbon, and both faces show whichever way the camera
            // looks.
            _bolt = new MeshInstance3D
            {
                Mesh = _boltMesh,
                CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
                MaterialOverride = new StandardMaterial3D
                {
                    ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded,
                    BlendMode = BaseMaterial3D.BlendModeEnum.Add,
                    Transparency = BaseMaterial3D.TransparencyEnum.Alpha,
                    VertexColorUseAsAlbedo = true,
                    CullMode = BaseMaterial3D.CullModeEnum.Disabled,
                    NoDepthTest = false
                },
                Visible = false,
                TopLevel = true
            };
            AddChild(_bolt);
            ApplyGlobals();
        }

        /// <summary>
        /// Creates a player on the Clima bus that is silent at -80 dB and not playing. SetLoop
        /// later sets its volume and starts it.
        /// </summary>
        private AudioStreamPlayer Loop(AudioStream s)
        {
            var p = new AudioStreamPlayer { Stream = s, VolumeDb = -80f, Bus = "Clima" };
            AddChild(p);
            return p;
        }

        /// <summary>Diferença entre o relógio do servidor e o do cliente, em ms (vem do SyncServer).</summary>
        public static long ClockOffsetMs;
        /// <summary>
        /// RELÓGIO COMPARTILHADO: todo cliente olha o MESMO mapa e pula de "estado do tempo" na
        /// MESMA janela do relógio UTC corrigido pelo servidor. Não é aleatório (que daria tempo
        /// diferente em cada máquina) nem precisa de pacote novo; aqui é só exibição compartilhada.
        /// </summary>
        public static DateTime SharedNow => DateTime.UtcNow.AddMilliseconds(ClockOffsetMs);

        /// <summary>
        /// Receives the server's Unix time in ms and a fixed kind, where 255 means no fixed kind.
        /// It stores the clock offset first, even in Off mode, so SharedNow stays aligned for
        /// AutoFor and for lightning. For example, server 1,000,500 ms against local 1,000,000 ms
        /// gives an offset of +500.
        /// </summary>
        public void SyncServer(long serverUnixMs, int fixedKind)
        {
            // Diferença de relógio: guardamos a diferença pra o contador de tempo usar o relógio
            // do servidor, não o da máquina do jogador.
            ClockOffsetMs = serverUnixMs - DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            Core.Log.Info($"[clima] servidor: diferenca de relogio {ClockOffsetMs} ms, fixo {(fixedKind == 255 ? "auto" : ((WeatherKind)fixedKind).ToString())}");
            // Nos primeiros 3s depois de entrar no mapa o tempo é aplicado na hora, sem transição.
            var quieto = (_time - _enteredAt) < 3;
            // Within 3 seconds of EnterMap the result is applied without easing. Off mode ignores
            // the sync apart from the stored offset.
            if (Mode == Source.Off) return;
            // A fixed kind is accepted only if it is a defined WeatherKind value. Any other number
            // falls to the else branch, like an automatic sync.
            if (fixedKind != 255 && Enum.IsDefined(typeof(WeatherKind), fixedKind))
            {
                _fixedByServer = true;
                Mode = Source.Server;
                Apply((WeatherKind)fixedKind, quieto);
            }
            else
            {
                // Without a fixed kind, a mode that was pinned by the server or set by the player
                // goes back to Server if a server effect arrived on this map, and to Auto
                // otherwise. A plain Auto or Server mode is kept as it is.
                if (_fixedByServer || Mode == Source.Manual) Mode = _hasServer ? Source.Server : Source.Auto;
                _fixedByServer = false;
                // Server mode reuses the last effect's kind, while Auto re-evaluates the zone and
                // the rules right now.
                Apply(Mode == Source.Server ? _serverKind : AutoAgora(), quieto);
            }
        }

        /// <summary>Entrou num mapa: reinicia as partículas e aplica o tempo do mapa na hora.</summary>
        private double _enteredAt;
        /// <summary>
        /// On map entry, per-map server state is reset and built particle systems are restarted,
        /// then the chosen kind is applied instantly. Manual keeps the player's Kind and Off gives
        /// Clear. Auto and Server both recompute automatically, and Server mode stays set even
        /// though _hasServer was just cleared.
        /// </summary>
        public void EnterMap(string map, bool aoArLivre = true)
        {
            _aoArLivre = aoArLivre;  // mapa fechado fica sempre com tempo limpo
            // For example, "Vila_Norte.gat" becomes "vila_norte". A null map becomes "", which
            // makes AutoFor return Clear and stops the periodic checks.
            _map = (map ?? "").Replace(".gat", "").Replace(".rsw", "").ToLowerInvariant();
            NeblinaDoMapa.Entrar(_map);             // a neblina nova chega antes do tempo, pra o ambiente já aparecer montado
            _hasServer = false;
            // Start of the 3-second window in which SyncServer applies changes instantly.
            _enteredAt = _time;
            // A server-pinned kind does not carry over to the new map, so the mode returns to Auto
            // here.
            if (_fixedByServer) { _fixedByServer = false; Mode = Source.Auto; }
            // Null entries are effects not built yet. Restart drops the particles already in
            // flight.
            foreach (var g in new[] { _rain, _splash, _snow, _petals, _leaves, _mist, _embers })
                g?.Restart();
            var k = Mode == Source.Manual ? Kind
                  : Mode == Source.Off ? WeatherKind.Clear
                  : AutoAgora();
            Apply(k, instant: true);
        }

        /// <summary>Recebeu efeito visual do servidor: ele manda o CLIMA, o cliente escolhe o visual.</summary>
        public bool OnServerEffect(int effectId)
        {
            WeatherKind? k = effectId switch
            {
                161 => WeatherKind.Rain,   // RainOn
                162 => WeatherKind.Snow,   // SnowOn
                163 => WeatherKind.Sakura, // SakuraOn
                233 => WeatherKind.Cloudy, // nuvens
                857 => WeatherKind.Rain,   // chuva forte
                515 => WeatherKind.Fog,
                516 => WeatherKind.Cloudy,
                333 => WeatherKind.Leaves,
                _ => null
            };
            // Ids missing from the table return false and change no state.
            if (k == null) return false;
            _serverKind = k.Value;
            _hasServer = true;   // o servidor mandou: a partir de agora o mapa atual importa
            // Only Auto and Server modes follow the server immediately. In Manual or Off the kind
            // is only stored for a later SetAuto, and an accepted change is applied instantly.
            if (Mode == Source.Auto || Mode == Source.Server)
            {
                Mode = Source.Server;
                Apply(k.Value, true);
            }
            return true;
        }

        private WeatherKind AutoAgora()
        {
            // Zona do mapa tem prioridade; fora dela vale a regra do mapa pelo relógio compartilhado.
            var z = ZonaAtual();
            return z?.Clima ?? AutoFor(_map, SharedNow);
        }

        /// <summary>
        /// Returns the first zone in the list whose Tem accepts the player's cell, so overlapping
        /// zones resolve by list order. It returns null when there are no zones or no PlayerCell
        /// delegate.
        /// </summary>
        private MapaAjustes.ZonaDeClima ZonaAtual()
        {
            var zonas = MapaAjustes.ClimaZonas;
            if (zonas == null || PlayerCell == null) return null;
            var c = PlayerCell();
            foreach (var z in zonas) if (z.Tem(c.X, c.Y)) return z;
            return null;
        }

        /// <summary>
        /// SetManual pins a kind. SetAuto returns to the server's kind if one arrived on this map,
        /// or to the automatic kind otherwise, and SetOff shows Clear. None of the three pass
        /// instant, so each change eases in.
        /// </summary>
        public void SetManual(WeatherKind k) { Mode = Source.Manual; Apply(k); }
        public void SetAuto() { Mode = _hasServer ? Source.Server : Source.Auto; Apply(_hasServer ? _serverKind : AutoAgora()); }
        public void SetOff() { Mode = Source.Off; Apply(WeatherKind.Clear); }
        /// <summary>
        /// Who decides the weather: Auto uses zones and map rules on the shared clock, Server uses
        /// the last server effect or fixed kind, Manual uses the player's choice, and Off always
        /// shows Clear.
        /// </summary>
        public enum Source { Auto, Server, Manual, Off }
        public Source Mode { get; private set; } = Source.Auto;

        /// <summary>
        /// Records the kind, sets the target state (Clear on indoor maps), creates any nodes needed
        /// and notifies listeners. With instant, the state jumps and wetness and snow cover are
        /// preset so the ground already matches. Otherwise _Process eases toward the target.
        /// </summary>
        private void Apply(WeatherKind k, bool instant = false)
        {
            bool troca = k != Kind;
            Kind = k;
            _target = WeatherState.Of(_aoArLivre ? k : WeatherKind.Clear);
            if (instant)
            {
                _current = _target;
                // o chão já sai molhado/coberto quando o mapa chega com o tempo feito
                _wet = _target.Rain > 0 ? 1f : 0f;
                // AcumulaNeve is nullable, and only an explicit false blocks the preset, so null
                // counts as allowed. The preset 0.62 is a starting point that _Process keeps
                // growing while snow falls.
                _snowCover = (_target.Snow > 0 && MapaAjustes.AcumulaNeve != false) ? 0.62f : 0f;
            }
            _nextStrike = 3 + _rng.NextDouble() * 6;
            // Nodes are ensured only after _target is set, because EnsureNodes reads the target
            // amounts.
            EnsureNodes(instant);
            if (troca) Changed?.Invoke(k);
        }

        /// <summary>
        /// Loads weather.json at most once per process. _rules is assigned an empty list before
        /// parsing, so a missing file leaves no rules and every map gets Clear. A parse error keeps
        /// whatever rules were read before it, and loading is not retried.
        /// </summary>
        private static void LoadRules()
        {
            if (_rules != null) return;
            _rules = new List<Rule>();
            try
            {
                if (!FileAccess.FileExists("res://data/weather.json")) return;
                using var doc = JsonDocument.Parse(FileAccess.GetFileAsString("res://data/weather.json"));
                var root = doc.RootElement;
                if (root.TryGetProperty("slot_minutes", out var slot))
                    _slotMinutes = Math.Max(1, slot.GetInt32());
                foreach (var r in root.GetProperty("rules").EnumerateArray())
                {
                    // Each rule needs name, match and weights. A missing property throws and ends
                    // loading at that rule.
                    var rule = new Rule { Name = r.GetProperty("name").GetString(), Weights = new Dictionary<string, int>() };
                    var match = new List<string>();
                    foreach (var m in r.GetProperty("match").EnumerateArray())
                        match.Add(m.GetString().ToLowerInvariant());
                    rule.Match = match.ToArray();
                    foreach (var w in r.GetProperty("weights").EnumerateObject())
                        rule.Weights[w.Name] = w.Value.GetInt32();
                    _rules.Add(rule);
                }
            }
            catch (Exception e)
            {
                Core.Log.Warn("weather.json invalido: " + e.Message);
            }
        }

        /// <summary>
        /// Tempo automático do mapa: a primeira regra que casa com o nome do mapa dá os pesos, e
        /// a janela do relógio (slot_minutes) junto com a região do mapa sorteia de forma
        /// determinística, igual em todos os clientes.
        /// </summary>
        public static WeatherKind AutoFor(string map, DateTime utc)
        {
            // Picks a weather kind deterministically for a map at a UTC time. The steps below
            // trace an example with weights Clear:5, Rain:3, Storm:2.
            LoadRules();
            if (string.IsNullOrEmpty(map)) return WeatherKind.Clear;
            Rule rule = null;
            // The first rule in file order with any matching pattern wins, so a broad or empty
            // pattern placed earlier shadows every rule after it.
            foreach (var r in _rules)
            {
                foreach (var m in r.Match)
                {
                    if (m.Length == 0 || map.Contains(m)) { rule = r; break; }
                }
                if (rule != null) break;
            }
            // No matching rule, or a rule with no weights, gives Clear.
            if (rule == null || rule.Weights.Count == 0) return WeatherKind.Clear;

            // The window index is whole minutes since the Unix epoch divided by the slot length.
            // With 12-minute slots, minutes 1,200 to 1,211 all give window 100, and the pick can
            // only change when the window number does.
            long janela = (long)(utc - DateTime.UnixEpoch).TotalMinutes / _slotMinutes;
            // Maps of four characters or fewer are used whole. Longer names are cut just after
            // their first underscore, or kept whole when they have none. For example, "vila_norte"
            // and "vila_sul" both give "vila_" and share the same roll, while "cidade" stays
            // "cidade".
            string regiao = map.Length <= 4
                ? map
                : map.Substring(0, Math.Min(map.Length, map.IndexOf('_') > 0 ? map.IndexOf('_') + 1 : map.Length));
            // FNV-1a style hash over the region, ':' and the window number, followed by
            // shift-and-multiply mixing steps that spread the bits. No random source is involved,
            // so every client computes the same h for the same inputs.
            uint h = 2166136261u;
            foreach (char c in regiao + ":" + janela.ToString()) h = (h ^ c) * 16777619u;
            h ^= h >> 15;
            h *= 2246822519u;
            h ^= h >> 13;

            // Negative weights count as zero in the total, and a total of zero gives Clear.
            int total = 0;
            foreach (var w in rule.Weights.Values) total += Math.Max(0, w);
            if (total <= 0) return WeatherKind.Clear;
            // The roll runs from 0 to total-1 and is walked through the weights in the
            // dictionary's enumeration order. With total 10 and h % 10 = 7: 7 is not below 5,
            // subtracting 5 leaves 2, and 2 is below 3, so the result is Rain.
            int sorteio = (int)(h % (uint)total);
            foreach (var (nome, peso) in rule.Weights)
            {
                if (sorteio < peso)
                    return Enum.TryParse(nome, true, out WeatherKind k) ? k : WeatherKind.Clear;
                sorteio -= Math.Max(0, peso);
            }
            return WeatherKind.Clear;
        }

        /// <summary>
        /// Returns the name of the first rule whose pattern appears in the map, using the same
        /// first-match order as AutoFor, or "?" when none matches. Unlike AutoFor, it accepts null
        /// and lower-cases the map itself.
        /// </summary>
        public static string RuleFor(string map)
        {
            LoadRules();
            foreach (var r in _rules)
                foreach (var m in r.Match)
                    if (m.Length == 0 || (map ?? "").ToLowerInvariant().Contains(m)) return r.Name;
            return "?";
        }

        /// <summary>
        /// Creates any particle system the new target needs that was not built yet. Systems are
        /// never destroyed, only driven to zero. New rain or snow resets _qualidadeAplicada, so
        /// AjustarQualidade sizes the fresh nodes to the current quality.
        /// </summary>
        private void EnsureNodes(bool instant)
        {
            if (_target.Rain > 0 && _rain == null)
            {
                BuildRain();
                _qualidadeAplicada = -1;
                AjustarQualidade();
            }
            if (_target.Snow > 0 && _snow == null)
            {
                BuildSnow();
                _qualidadeAplicada = -1;
                AjustarQualidade();
            }
            if (_target.Petals > 0 && _petals == null)
                _petals = BuildFloaters(1, new Color(1f, 0.7f, 0.8f), Gradient(new Color(1f, 0.62f, 0.76f), new Color(1f, 0.88f, 0.93f)), 900, 0.26f);
            if (_target.Leaves > 0 && _leaves == null)
                _leaves = BuildFloaters(2, Colors.White, Gradient(new Color(0.85f, 0.35f, 0.08f), new Color(0.95f, 0.72f, 0.18f), new Color(0.6f, 0.18f, 0.08f)), 500, 0.34f);
            if (_target.Embers > 0 && _embers == null) BuildEmbers();
            if (_target.Mist > 0 && _mist == null) BuildMist();
            // For an instant change, each built system's AmountRatio is set at once. Systems that
            // are turning on restart with Preprocess equal to their lifetime, so they appear
            // already filled, with rain falling the whole way down, instead of starting from an
            // empty sky.
            if (instant)
            {
                foreach (var (g, v) in new[] { (_rain, _target.Rain), (_snow, _target.Snow), (_petals, _target.Petals), (_leaves, _target.Leaves), (_embers, _target.Embers), (_mist, _target.Mist) })
                {
                    if (g == null) continue;
                    g.AmountRatio = v;
                    if (v > 0f)
                    {
                        g.Preprocess = g.Lifetime;
                        g.Restart();
                    }
                }
            }
        }

        /// <summary>
        /// Builds a 1D color ramp with evenly spaced stops: the first color at offset 0, then color
        /// i at i/(n-1). For example, three colors land at 0, 0.5 and 1. At least one color is
        /// required, and with exactly one the loop does not run.
        /// </summary>
        private static GradientTexture1D Gradient(params Color[] colors)
        {
            var g = new Godot.Gradient { Offsets = new float[] { 0f }, Colors = new[] { colors[0] } };
            for (int i = 1; i < colors.Length; i++)
                g.AddPoint((float)i / (colors.Length - 1), colors[i]);
            return new GradientTexture1D { Gradient = g };
        }

        /// <summary>
        /// Loads a shader by path and sets each (name, value) pair as a parameter on a new
        /// material. Each call returns a separate material.
        /// </summary>
        private static ShaderMaterial Mat(string shader, params (string, Variant)[] pars)
        {
            var m = new ShaderMaterial { Shader = GD.Load<Shader>(shader) };
            foreach (var (nome, valor) in pars) m.SetShaderParameter(nome, valor);
            return m;
        }

        /// <summary>
        /// Builds the splash system first, then the rain that feeds it. Each rain drop that touches
        /// the height field is hidden and spawns one splash particle where it hit.
        /// </summary>
        private void BuildRain()
        {
            // Splash particles have no gravity or velocity and live 0.38 s, so they stay where
            // they spawn. Both draw passes use the same shader: crown off on a plane mesh, and
            // crown on at a smaller size on a quad.
            _splash = new GpuParticles3D
            {
                Name = "RainSplash",
                Amount = 6000,
                Lifetime = 0.38,
                LocalCoords = false,
                VisibilityAabb = VisAabb,
                CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
                DrawPasses = 2,
                DrawPass1 = new PlaneMesh
                {
                    Size = Vector2.One,
                    Material = Mat("res://shaders/weather_splash.gdshader", ("crown", false), ("size", 0.95f))
                },
                DrawPass2 = new QuadMesh
                {
                    Size = Vector2.One,
                    Material = Mat("res://shaders/weather_splash.gdshader", ("crown", true), ("size", 0.75f))
                },
                ProcessMaterial = new ParticleProcessMaterial
                {
                    Gravity = Vector3.Zero,
                    InitialVelocityMin = 0f,
                    InitialVelocityMax = 0f,
                    ScaleMin = 0.7f,
                    ScaleMax = 1.2f
                }
            };
            AddChild(_splash);

            // 22,000 drops (later rescaled by AjustarQualidade) leave a 60 by 4 by 60 box 46 units
            // above the focus at 34 to 40 units/s plus gravity. They live 1.6 s, long enough to
            // fall well past 46 units, and AlignY turns each quad's Y axis along its velocity.
            _rain = new GpuParticles3D
            {
                Name = "Rain",
                Amount = 22000,
                Lifetime = 1.6,
                LocalCoords = false,
                FixedFps = 0,
                VisibilityAabb = VisAabb,
                CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
                CollisionBaseSize = 0.05f,
                DrawPass1 = new QuadMesh { Size = Vector2.One, Material = Mat("res://shaders/weather_rain.gdshader") },
                ProcessMaterial = new ParticleProcessMaterial
                {
                    EmissionShape = ParticleProcessMaterial.EmissionShapeEnum.Box,
                    EmissionBoxExtents = new Vector3(30f, 2f, 30f),
                    Direction = new Vector3(0.15f, -1f, 0.05f),
                    Spread = 2f,
                    InitialVelocityMin = 34f,
                    InitialVelocityMax = 40f,
                    Gravity = new Vector3(0f, -12f, 0f),
                    ParticleFlagAlignY = true,
                    ScaleMin = 0.75f,
                    ScaleMax = 1.25f,
                    CollisionMode = ParticleProcessMaterial.CollisionModeEnum.HideOnContact,
                    SubEmitterMode = ParticleProcessMaterial.SubEmitterModeEnum.AtCollision,
                    SubEmitterAmountAtCollision = 1
                }
            };
            AddChild(_rain);
            // The sub-emitter is linked by node path, which resolves because both systems are
            // already children of this node.
            _rain.SubEmitter = _rain.GetPathTo(_splash);
        }

        /// <summary>
        /// 14,000 flakes in a 60 by 28 by 60 box 22 units up fall slowly, with damping and light
        /// turbulence, and live 18 s. Rigid collision with full friction and no bounce makes them
        /// come to rest on the height field rather than vanish.
        /// </summary>
        private void BuildSnow()
        {
            _snow = new GpuParticles3D
            {
                Name = "Snow",
                Amount = 14000,
                Lifetime = 18,
                LocalCoords = false,
                VisibilityAabb = VisAabb,
                CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
                CollisionBaseSize = 0.04f,
                DrawPass1 = new QuadMesh
                {
                    Size = Vector2.One,
                    Material = Mat("res://shaders/weather_flake.gdshader", ("mode", 0), ("size", 0.16f), ("color", new Color(0.95f, 0.97f, 1f, 0.95f)))
                },
                ProcessMaterial = new ParticleProcessMaterial
                {
                    EmissionShape = ParticleProcessMaterial.EmissionShapeEnum.Box,
                    EmissionBoxExtents = new Vector3(30f, 14f, 30f),
                    Direction = new Vector3(0f, -1f, 0f),
                    Spread = 15f,
                    InitialVelocityMin = 2.4f,
                    InitialVelocityMax = 4.2f,
                    Gravity = new Vector3(0f, -0.8f, 0f),
                    DampingMin = 0.4f,
                    DampingMax = 0.8f,
                    ScaleMin = 0.5f,
                    ScaleMax = 1.5f,
                    TurbulenceEnabled = true,
                    TurbulenceNoiseStrength = 1.4f,
                    TurbulenceNoiseScale = 7f,
                    TurbulenceNoiseSpeed = new Vector3(0.2f, 0f, 0.1f),
                    TurbulenceInfluenceMin = 0.05f,
                    TurbulenceInfluenceMax = 0.18f,
                    CollisionMode = ParticleProcessMaterial.CollisionModeEnum.Rigid,
                    CollisionFriction = 1f,
                    CollisionBounce = 0f,
                    CollisionUseScale = true
                }
            };
            AddChild(_snow);
        }

        /// <summary>
        /// Shared builder for petals (mode 1) and leaves (mode 2). The mode picks both the node
        /// name and the shader mode. Particles drift sideways with random spin, take their color
        /// from the ramp and settle on the ground like snow.
        /// </summary>
        private GpuParticles3D BuildFloaters(int mode, Color tint, GradientTexture1D colors, int amount, float size)
        {
            var g = new GpuParticles3D
            {
                Name = mode == 1 ? "Petals" : "Leaves",
                Amount = amount,
                Lifetime = 16,
                LocalCoords = false,
                VisibilityAabb = VisAabb,
                CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
                CollisionBaseSize = 0.06f,
                DrawPass1 = new QuadMesh
                {
                    Size = Vector2.One,
                    Material = Mat("res://shaders/weather_flake.gdshader", ("mode", mode), ("size", size), ("color", tint))
                },
                ProcessMaterial = new ParticleProcessMaterial
                {
                    EmissionShape = ParticleProcessMaterial.EmissionShapeEnum.Box,
                    EmissionBoxExtents = new Vector3(30f, 12f, 30f),
                    Direction = new Vector3(0.6f, -1f, 0.2f),
                    Spread = 25f,
                    InitialVelocityMin = 1.2f,
                    InitialVelocityMax = 2.6f,
                    Gravity = new Vector3(0f, -0.5f, 0f),
                    DampingMin = 0.3f,
                    DampingMax = 0.6f,
                    AngleMin = -180f,
                    AngleMax = 180f,
                    AngularVelocityMin = -120f,
                    AngularVelocityMax = 120f,
                    ScaleMin = 0.7f,
                    ScaleMax = 1.3f,
                    ColorInitialRamp = colors,
                    TurbulenceEnabled = true,
                    TurbulenceNoiseStrength = 2.2f,
                    TurbulenceNoiseScale = 9f,
                    TurbulenceInfluenceMin = 0.1f,
                    TurbulenceInfluenceMax = 0.3f,
                    CollisionMode = ParticleProcessMaterial.CollisionModeEnum.Rigid,
                    CollisionFriction = 1f,
                    CollisionBounce = 0f
                }
            };
            AddChild(g);
            return g;
        }

        /// <summary>
        /// Embers start in a flat 44 by 44 box 1 unit above the focus. They rise because both their
        /// direction and their small gravity point up.
        /// </summary>
        private void BuildEmbers()
        {
            _embers = new GpuParticles3D
            {
                Name = "Embers",
                Amount = 3200,
                Lifetime = 6,
                LocalCoords = false,
                VisibilityAabb = VisAabb,
                CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
                DrawPass1 = new QuadMesh
                {
                    Size = Vector2.One,
                    Material = Mat("res://shaders/weather_flake.gdshader", ("mode", 4), ("size", 0.38f), ("color", new Color(1f, 0.55f, 0.15f)))
                },
                ProcessMaterial = new ParticleProcessMaterial
                {
                    EmissionShape = ParticleProcessMaterial.EmissionShapeEnum.Box,
                    EmissionBoxExtents = new Vector3(22f, 1.5f, 22f),
                    Direction = new Vector3(0f, 1f, 0f),
                    Spread = 25f,
                    InitialVelocityMin = 1f,
                    InitialVelocityMax = 2.6f,
                    Gravity = new Vector3(0f, 0.35f, 0f),
                    DampingMin = 0.1f,
                    DampingMax = 0.3f,
                    ScaleMin = 0.5f,
                    ScaleMax = 1.4f,
                    ColorInitialRamp = Gradient(new Color(1f, 0.85f, 0.35f), new Color(1f, 0.45f, 0.1f), new Color(0.95f, 0.25f, 0.05f)),
                    TurbulenceEnabled = true,
                    TurbulenceNoiseStrength = 1.6f,
                    TurbulenceNoiseScale = 5f,
                    TurbulenceInfluenceMin = 0.08f,
                    TurbulenceInfluenceMax = 0.25f
                }
            };
            AddChild(_embers);
        }

        /// <summary>
        /// Only 90 large quads of size 11 drift horizontally with slow rotation and no gravity.
        /// UpdateParticles turns their direction with the wind.
        /// </summary>
        private void BuildMist()
        {
            _mist = new GpuParticles3D
            {
                Name = "Mist",
                Amount = 90,
                Lifetime = 16,
                LocalCoords = false,
                VisibilityAabb = VisAabb,
                CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
                DrawPass1 = new QuadMesh
                {
                    Size = Vector2.One,
                    Material = Mat("res://shaders/weather_flake.gdshader", ("mode", 3), ("size", 11f), ("color", new Color(0.86f, 0.88f, 0.9f, 0.2f)))
                },
                ProcessMaterial = new ParticleProcessMaterial
                {
                    EmissionShape = ParticleProcessMaterial.EmissionShapeEnum.Box,
                    EmissionBoxExtents = new Vector3(28f, 1.5f, 28f),
                    Direction = new Vector3(1f, 0f, 0.3f),
                    Spread = 30f,
                    InitialVelocityMin = 0.3f,
                    InitialVelocityMax = 0.9f,
                    Gravity = Vector3.Zero,
                    ScaleMin = 0.6f,
                    ScaleMax = 1.4f,
                    AngleMin = -180f,
                    AngleMax = 180f,
                    AngularVelocityMin = -4f,
                    AngularVelocityMax = 4f
                }
            };
            AddChild(_mist);
        }

        /// <summary>
        /// Per-frame driver wrapped in Core.Prof, with End in a finally so it runs even if a step
        /// throws. Order matters: the automatic checks may call Apply first, then the state eases
        /// and the ground values update, and only then are nodes moved, particles, lightning and
        /// audio updated and globals pushed from the new state.
        /// </summary>
        public override void _Process(double delta)
        {
            long prof = Core.Prof.Begin();
            try
            {
                float dt = (float)delta;
                _time += delta;

                // zona de clima: confere a cada meio segundo se o personagem entrou/saiu
                _zonaCheck -= delta;
                // Zone checks run every half second, only in Auto mode on a map that has zones.
                // Walking into or out of a zone therefore switches weather within 0.5 s, while the
                // 20-second check below follows the clock windows.
                if (_zonaCheck <= 0)
                {
                    _zonaCheck = 0.5;
                    if (MapaAjustes.ClimaZonas != null && Mode == Source.Auto && !string.IsNullOrEmpty(_map))
                    {
                        var k = AutoAgora();
                        if (k != Kind) Apply(k);
                    }
                }

                _autoCheck -= delta;
                // The slower clock-window check also runs only in Auto mode. Server and Manual
                // modes are never changed here.
                if (_autoCheck <= 0)
                {
                    _autoCheck = 20;
                    if (Mode == Source.Auto && !string.IsNullOrEmpty(_map))
                    {
                        var k = AutoAgora();
                        if (k != Kind) Apply(k);
                    }
                }

                // Frame-rate independent easing with a 5-second time constant. At 60 fps t is
                // about 0.0033 per frame; after 5 s the state has covered about 63% of the gap,
                // and after 15 s about 95%.
                float t = 1f - Mathf.Exp(-dt / 5f);
                _current = WeatherState.Lerp(_current, _target, t);

                // While it rains, wetness rises at Rain/18 per second, so storm rain (1.0) soaks
                // the ground in 18 s and normal rain (0.55) in about 33 s. Once rain is 0.05 or
                // less, a fully wet ground dries over 80 s.
                if (_current.Rain > 0.05f) _wet = Mathf.Min(1f, _wet + dt * _current.Rain / 18f);
                else _wet = Mathf.Max(0f, _wet - dt / 80f);

                // Snow cover grows at Snow/50 per second, so normal snow (0.6) needs about 83 s
                // from bare ground to full. Without snow it melts over 40 s while rain is falling,
                // or over 140 s otherwise.
                if (_current.Snow > 0.05f) _snowCover = Mathf.Min(1f, _snowCover + dt * _current.Snow / 50f);
                else _snowCover = Mathf.Max(0f, _snowCover - dt / (_current.Rain > 0.05f ? 40f : 140f));
                if (MapaAjustes.AcumulaNeve == false) _snowCover = 0f;

                // The wind direction turns at 0.02 rad/s, a full circle in about 314 s. The vector
                // is normalised and scaled by the state's wind, never below 0.1.
                float ang = (float)_time * 0.02f;
                _wind = new Vector2(Mathf.Cos(ang), Mathf.Sin(ang) * 0.4f + 0.3f).Normalized() * Mathf.Max(0.1f, _current.Wind);

                FollowFocus();
                UpdateParticles();
                UpdateLightning(delta);
                UpdateAudio(dt);
                ApplyGlobals();
            }
            finally
            {
                Core.Prof.End("weather", prof);
            }
        }

        /// <summary>
        /// The center lies 45% of the way from the focus toward the camera, measured on the ground
        /// plane. Each emitter is then placed at its own height above that center.
        /// </summary>
        private void FollowFocus()
        {
            if (Rig?.Camera == null) return;
            var alvo = Rig.Target;
            var cam = Rig.Camera.GlobalPosition;
            var paraCamera = new Vector3(cam.X - alvo.X, 0f, cam.Z - alvo.Z);
            var centro = alvo + paraCamera * 0.45f;

            void Posicionar(Node3D n, float altura)
            {
                if (n != null) n.GlobalPosition = centro + new Vector3(0f, altura, 0f);
            }

            // Rain sits 46 units up, snow 22, petals and leaves 16, embers 1. Splash is spawned by
            // the rain itself and is not positioned here.
            Posicionar(_rain, 46f);
            Posicionar(_snow, 22f);
            Posicionar(_petals, 16f);
            Posicionar(_leaves, 16f);
            Posicionar(_embers, 1f);

            // dentro de uma zona de clima, neve/brasas não saem da área da zona
            var zona = ZonaAtual();
            // Inside a zone, snow and embers are clamped so their emission box stays within the
            // zone rectangle, and the far corner uses X2 + 1 and Y2 + 1 to include the last cell.
            // For example, a zone spanning X 100 to 200 with half-width 30 clamps the center to
            // 130..170, while a zone 60 or less wide is not clamped.
            if (zona != null && CellToGlobal != null)
            {
                foreach (var g in new[] { _snow, _embers })
                {
                    if (g?.ProcessMaterial is not ParticleProcessMaterial pm) continue;
                    var a = CellToGlobal(zona.X1, zona.Y1);
                    var b = CellToGlobal(zona.X2 + 1, zona.Y2 + 1);
                    if (!a.HasValue || !b.HasValue) continue;
                    var p = g.GlobalPosition;
                    float ex = pm.EmissionBoxExtents.X;
                    float ez = pm.EmissionBoxExtents.Z;
                    float minX = Mathf.Min(a.Value.X, b.Value.X);
                    float maxX = Mathf.Max(a.Value.X, b.Value.X);
                    float minZ = Mathf.Min(a.Value.Z, b.Value.Z);
                    float maxZ = Mathf.Max(a.Value.Z, b.Value.Z);
                    if (maxX - minX > 2f * ex) p.X = Mathf.Clamp(p.X, minX + ex, maxX - ex);
                    if (maxZ - minZ > 2f * ez) p.Z = Mathf.Clamp(p.Z, minZ + ez, maxZ - ez);
                    g.GlobalPosition = p;
                }
            }

            // Mist sits nearer the focus, 20% of the way toward the camera and 2.5 units up.
            if (_mist != null)
                _mist.GlobalPosition = alvo + paraCamera * 0.2f + new Vector3(0f, 2.5f, 0f);

            // The collider follows the focus itself, not the shifted center. It snaps to a 4-unit
            // grid at quality 2 or higher and to 8 units below that, and moves only when the
            // snapped spot is more than 0.5 away, so small steps do not trigger a height-map
            // redraw.
            if (_collider != null)
            {
                float passo = Core.GraphicsSettings.WeatherQuality >= 2 ? 4 : 8;
                var pos = new Vector3(Mathf.Snapped(alvo.X, passo), alvo.Y, Mathf.Snapped(alvo.Z, passo));
                if (_collider.GlobalPosition.DistanceTo(pos) > 0.5f) _collider.GlobalPosition = pos;
            }
        }

        /// <summary>
        /// Rescales particle counts and collider detail only when WeatherQuality differs from the
        /// last applied level. Counts are 22,000 rain, 6,000 splash and 14,000 snow times
        /// WeatherScale, with floors of 500, 200 and 500; scale 0.25 gives 5,500, 1,500 and 3,500.
        /// </summary>
        private void AjustarQualidade()
        {
            int q = Core.GraphicsSettings.WeatherQuality;
            if (q == _qualidadeAplicada) return;
            _qualidadeAplicada = q;
            float escala = Core.GraphicsSettings.WeatherScale;
            if (_rain != null)
            {
                _rain.Amount = Mathf.Max(500, (int)(22000f * escala));
                var pm = (ParticleProcessMaterial)_rain.ProcessMaterial;
                // At quality 0, rain passes through everything and makes no splashes. Above 0,
                // drops hide on contact and each emits a splash.
                pm.CollisionMode = q == 0 ? ParticleProcessMaterial.CollisionModeEnum.Disabled : ParticleProcessMaterial.CollisionModeEnum.HideOnContact;
                pm.SubEmitterMode = q == 0 ? ParticleProcessMaterial.SubEmitterModeEnum.Disabled : ParticleProcessMaterial.SubEmitterModeEnum.AtCollision;
            }
            if (_splash != null) _splash.Amount = Mathf.Max(200, (int)(6000f * escala));
            if (_snow != null) _snow.Amount = Mathf.Max(500, (int)(14000f * escala));
            // The height map uses 1024 resolution at quality 2 or higher and 512 below.
            if (_collider != null)
                _collider.Resolution = q >= 2
                    ? GpuParticlesCollisionHeightField3D.ResolutionEnum.Resolution1024
                    : GpuParticlesCollisionHeightField3D.ResolutionEnum.Resolution512;
        }

        /// <summary>
        /// Maps the eased state onto the systems each frame. AmountRatio follows the intensity, and
        /// Emitting turns off at 0.01 or below, so a fading effect stops spawning while existing
        /// particles finish their life.
        /// </summary>
        private void UpdateParticles()
        {
            AjustarQualidade();
            bool algumAtivo = false;
            // Rain leans by 0.22 of the wind vector and snow by 0.9, so snow drifts much more.
            // Snow's top speed also rises by 3 per unit of wind.
            if (_rain != null)
            {
                _rain.AmountRatio = Mathf.Clamp(_current.Rain, 0f, 1f);
                _rain.Emitting = _current.Rain > 0.01f;
                ((ParticleProcessMaterial)_rain.ProcessMaterial).Direction = new Vector3(_wind.X * 0.22f, -1f, _wind.Y * 0.22f);
                algumAtivo |= _rain.Emitting;
            }
            if (_snow != null)
            {
                _snow.AmountRatio = Mathf.Clamp(_current.Snow, 0f, 1f);
                _snow.Emitting = _current.Snow > 0.01f;
                var pm = (ParticleProcessMaterial)_snow.ProcessMaterial;
                pm.Direction = new Vector3(_wind.X * 0.9f, -1f, _wind.Y * 0.9f);
                pm.InitialVelocityMax = 4.2f + _current.Wind * 3f;
                algumAtivo |= _snow.Emitting;
            }
            foreach (var (g, v) in new[] { (_petals, _current.Petals), (_leaves, _current.Leaves), (_embers, _current.Embers) })
            {
                if (g == null) continue;
                // Petals, leaves and embers multiply their ratio by WeatherScale here. Rain,
                // splash and snow were scaled through Amount in AjustarQualidade instead.
                g.AmountRatio = Mathf.Clamp(v * Core.GraphicsSettings.WeatherScale, 0f, 1f);
                g.Emitting = v > 0.01f;
                algumAtivo |= g.Emitting;
            }
            if (_mist != null)
            {
                _mist.AmountRatio = Mathf.Clamp(_current.Mist, 0f, 1f);
                _mist.Emitting = _current.Mist > 0.01f;
                ((ParticleProcessMaterial)_mist.ProcessMaterial).Direction = new Vector3(_wind.X, 0f, _wind.Y);
            }
            // The collider is shown only while rain, snow, petals, leaves or embers are emitting
            // and quality is above 0; mist does not count.
            if (_collider != null)
                _collider.Visible = algumAtivo && Core.GraphicsSettings.WeatherQuality > 0;
        }

        /// <summary>
        /// Strikes are rolled only while the target has lightning and current rain is above 0.6.
        /// Easing from Clear into Storm, rain passes 0.6 after about 4.6 s, so lightning starts
        /// once the rain has built up.
        /// </summary>
        private void UpdateLightning(double delta)
        {
            // raios na mesma hora pra todo mundo: cada segundo do relógio compartilhado vira um sorteio
            if (_current.Lightning && _current.Rain > 0.6f)
            {
                // Each whole second of shared time is rolled once. The hash of map name, '#' and
                // that second hits when it is divisible by 9, about one second in nine, and the
                // same hash seeds _rng so the strike's choices repeat on clients with the same map
                // and second.
                long seg = (long)(SharedNow - DateTime.UnixEpoch).TotalSeconds;
                if (seg != _lastStrikeSec)
                {
                    _lastStrikeSec = seg;
                    uint h = 2166136261u;
                    foreach (char c in _map + "#" + seg.ToString()) h = (h ^ c) * 16777619u;
                    h ^= h >> 13;
                    h *= 2246822519u;
                    h ^= h >> 16;
                    if (h % 9u == 0u)
                    {
                        _rng = new Random((int)h & int.MaxValue);
                        Strike();
                    }
                }
            }

            // The bolt fades over 0.35 s as a goes from 1 to 0, and every third 1/30-s step
            // applies only 40% of the fade as a flicker. With 0.2 s left, a ≈ 0.57 and step 6 is a
            // multiple of 3, so transparency is 1 - 0.57 * 0.4 ≈ 0.77.
            if (_boltTime > 0)
            {
                _boltTime -= delta;
                float a = (float)Math.Clamp(_boltTime / 0.35, 0d, 1d);
                bool pisca = (int)(_boltTime * 30) % 3 != 0;
                _bolt.Transparency = 1f - a * (pisca ? 1f : 0.4f);
                if (_boltTime <= 0) _bolt.Visible = false;
            }

            // Each thunder entry whose time has come gets a one-shot player on the Clima bus that
            // frees itself when the sound finishes. Its volume is 80% of the entry's, never below
            // 0.001 linear, converted to dB. Walking the list backwards keeps indexes valid while
            // entries are removed.
            for (int i = _thunders.Count - 1; i >= 0; i--)
            {
                if (_thunders[i].At > _time) continue;
                var (_, som, vol) = _thunders[i];
                _thunders.RemoveAt(i);
                var p = new AudioStreamPlayer
                {
                    Stream = som,
                    VolumeDb = Mathf.LinearToDb(Math.Max(0.001f, vol * 0.8f)),
                    Bus = "Clima"
                };
                AddChild(p);
                p.Finished += p.QueueFree;
                p.Play();
            }
        }

        /// <summary>
        /// Schedules one strike. A near strike (35% chance, or forced) flashes at 1, then at 0.7
        /// after 0.09 to 0.15 s, and with 60% chance at 0.85 after 0.22 to 0.32 s; a far strike
        /// uses 0.55, 0.35 and 0.4. Only near strikes draw a bolt.
        /// </summary>
        public void Strike(bool forceVisible = false)
        {
            bool perto = forceVisible || _rng.NextDouble() < 0.35;
            _flashes.Add((_time, perto ? 1f : 0.55f));
            _flashes.Add((_time + 0.09 + _rng.NextDouble() * 0.06, perto ? 0.7f : 0.35f));
            if (_rng.NextDouble() < 0.6)
                _flashes.Add((_time + 0.22 + _rng.NextDouble() * 0.1, perto ? 0.85f : 0.4f));

            // The bolt lands 3 to 9 cells from the player in a random direction. It is skipped
            // when either delegate is missing or the cell has no global position.
            if (perto && CellToGlobal != null && PlayerCell != null)
            {
                var c = PlayerCell();
                float ang = (float)(_rng.NextDouble() * Math.Tau);
                float dist = 3f + (float)_rng.NextDouble() * 6f;
                var chao = CellToGlobal(c.X + Mathf.Cos(ang) * dist, c.Y + Mathf.Sin(ang) * dist);
                if (chao.HasValue) DrawBolt(chao.Value);
            }

            // o som chega depois da luz: perto quase junto, longe alguns segundos depois
            double atraso = perto ? 0.05 + _rng.NextDouble() * 0.2 : 0.8 + _rng.NextDouble() * 2.2;
            // Near strikes are followed by thunder after 0.05 to 0.25 s and far ones after 0.8 to
            // 3 s. Each picks one of two sounds, at volume 1 for near and 0.7 for far.
            _thunders.Add((_time + atraso, WeatherAudio.Thunder(_rng.Next(2), perto), perto ? 1f : 0.7f));
        }

        /// <summary>
        /// Rebuilds the bolt mesh as one triangle surface. A 22-step trunk runs down to the ground
        /// from a point 70 units above it, shifted up to 7 units sideways, drawn as a wide faint
        /// blue ribbon under a thin bright one, with four shorter branches. The bolt then shows for
        /// 0.35 s and a LightningImpact is added at the ground point.
        /// </summary>
        private void DrawBolt(Vector3 ground)
        {
            if (Rig?.Camera == null) return;
            // Ribbons are widened along the camera's right axis, so their width faces the camera.
            var lado = Rig.Camera.GlobalBasis.X;
            var topo = ground + new Vector3((float)(_rng.NextDouble() - 0.5) * 14f, 70f, (float)(_rng.NextDouble() - 0.5) * 14f);
            _boltMesh.ClearSurfaces();
            _boltMesh.SurfaceBegin(Mesh.PrimitiveType.Triangles);
            var tronco = Zigzag(topo, ground, 22, 2.2f);
            Ribbon(tronco, lado, 0.9f, new Color(0.45f, 0.55f, 1f, 0.28f));
            Ribbon(tronco, lado, 0.22f, new Color(0.95f, 0.97f, 1f, 1f));
            for (int n = 0; n < 4; n++)
            {
                // Branch starts avoid both ends: with 23 trunk points, Next(15) plus 3 gives
                // indexes 3 to 17. Each branch drops 8 to 22 units and spreads up to 8 sideways.
                int i = 3 + _rng.Next(tronco.Count - 8);
                var inicio = tronco[i];
                var fim = inicio + new Vector3((float)(_rng.NextDouble() - 0.5) * 16f, -8f - (float)_rng.NextDouble() * 14f, (float)(_rng.NextDouble() - 0.5) * 16f);
                var galho = Zigzag(inicio, fim, 8, 1.4f);
                Ribbon(galho, lado, 0.45f, new Color(0.45f, 0.55f, 1f, 0.18f));
                Ribbon(galho, lado, 0.1f, new Color(0.9f, 0.93f, 1f, 0.8f));
            }
            _boltMesh.SurfaceEnd();
            // The vertices are already world positions, so the top-level instance sits at
            // identity.
            _bolt.GlobalTransform = Transform3D.Identity;
            _bolt.Visible = true;
            _bolt.Transparency = 0f;
            _boltTime = 0.35;
            var impacto = new LightningImpact();
            AddChild(impacto);
            impacto.GlobalPosition = ground;
        }

        /// <summary>
        /// Returns passos + 1 points on the straight line from de to ate. The two ends stay exact,
        /// and each inner point is pushed horizontally by up to desvio in X and in Z.
        /// </summary>
        private List<Vector3> Zigzag(Vector3 de, Vector3 ate, int passos, float desvio)
        {
            var pontos = new List<Vector3>(passos + 1);
            for (int i = 0; i <= passos; i++)
            {
                var p = de.Lerp(ate, (float)i / passos);
                if (i > 0 && i < passos)
                    p += new Vector3((float)(_rng.NextDouble() - 0.5), 0f, (float)(_rng.NextDouble() - 0.5)) * desvio * 2f;
                pontos.Add(p);
            }
            return pontos;
        }

        /// <summary>
        /// Appends two triangles per segment (a, b, d and a, d, c) spanning the segment's width
        /// along lado. The width tapers linearly: for 23 points, the last segment starts at 1 -
        /// 21/23 * 0.5 ≈ 0.54 of largura.
        /// </summary>
        private void Ribbon(List<Vector3> pontos, Vector3 lado, float largura, Color cor)
        {
            for (int i = 0; i + 1 < pontos.Count; i++)
            {
                float w0 = largura * (1f - (float)i / pontos.Count * 0.5f);
                float w1 = largura * (1f - (float)(i + 1) / pontos.Count * 0.5f);
                var a = pontos[i] - lado * w0;
                var b = pontos[i] + lado * w0;
                var c = pontos[i + 1] - lado * w1;
                var d = pontos[i + 1] + lado * w1;
                foreach (var v in new[] { a, b, d, a, d, c })
                {
                    // The color is set before each vertex because ImmediateMesh attaches the
                    // current color to the next vertex added.
                    _boltMesh.SurfaceSetColor(cor);
                    _boltMesh.SurfaceAddVertex(v);
                }
            }
        }

        /// <summary>
        /// Each flash ramps linearly from 0 to its power over 0.03 s, then decays as exp(-9t), and
        /// the brightest one wins. Power 1 gives 0.5 at 0.015 s and about 0.53 at 0.1 s. Entries
        /// older than 0.6 s are removed, and future ones are skipped.
        /// </summary>
        private float FlashNow()
        {
            float flash = 0f;
            for (int i = _flashes.Count - 1; i >= 0; i--)
            {
                double dt = _time - _flashes[i].At;
                if (dt < 0) continue;
                if (dt > 0.6)
                {
                    _flashes.RemoveAt(i);
                    continue;
                }
                float v = _flashes[i].Power * (dt < 0.03 ? (float)(dt / 0.03) : Mathf.Exp(-(float)(dt - 0.03) * 9f));
                flash = Mathf.Max(flash, v);
            }
            return flash;
        }

        /// <summary>
        /// The light rain loop plays at rain*1.2 capped at 0.5, the heavy loop only above rain 0.5,
        /// and the wind loop at half the gust. Rain 0.55 gives 0.5 and 0.06, while storm rain 1
        /// gives 0.5 and 0.5.
        /// </summary>
        private void UpdateAudio(float dt)
        {
            SetLoop(_rainSnd, Mathf.Clamp(_current.Rain * 1.2f, 0f, 0.5f));
            SetLoop(_heavySnd, Mathf.Clamp((_current.Rain - 0.5f) * 1.2f, 0f, 0.5f));
            SetLoop(_windSnd, Mathf.Clamp(_current.Gust, 0f, 1f) * 0.5f);
        }

        /// <summary>
        /// Below 0.005 linear the loop is stopped rather than left playing silently. When it
        /// starts, it begins at a random offset of 0 to 3 s.
        /// </summary>
        private static void SetLoop(AudioStreamPlayer p, float vol)
        {
            if (p == null) return;
            if (vol < 0.005f)
            {
                if (p.Playing) p.Stop();
                return;
            }
            p.VolumeDb = Mathf.LinearToDb(vol);
            if (!p.Playing) p.Play((float)(new Random().NextDouble() * 3));
        }

        /// <summary>Após mudar a configuração, reaplica os parâmetros globais de shader.</summary>
        public void Reaplicar() => ApplyGlobals();

        /// <summary>
        /// Pushes the eased state to global shader parameters and the static fields every frame,
        /// and also from _Ready and Reaplicar. The flash value comes from FlashNow, which also
        /// prunes old flashes. Outdoors clouds never drop below 0.5, and quality 0 forces them to
        /// 0.
        /// </summary>
        private void ApplyGlobals()
        {
            float flash = FlashNow();
            RenderingServer.GlobalShaderParameterSet(Core.SN.De("weather_tint"), _current.Tint);
            RenderingServer.GlobalShaderParameterSet(Core.SN.De("weather_flash"), flash);
            RenderingServer.GlobalShaderParameterSet(Core.SN.De("weather_wet"), _wet);
            RenderingServer.GlobalShaderParameterSet(Core.SN.De("weather_rain"), _current.Rain);
            RenderingServer.GlobalShaderParameterSet(Core.SN.De("weather_snow"), _snowCover);
            RenderingServer.GlobalShaderParameterSet(Core.SN.De("weather_neve_caindo"), _current.Snow);
            Neve = _snowCover;
            TomDoCeu = _current.Tint;
            NuvensDoCeu = _current.Clouds;
            VentoDoCeu = _wind;

            float nuvens = _aoArLivre ? Mathf.Max(_current.Clouds, 0.5f) : _current.Clouds;
            if (Core.GraphicsSettings.WeatherQuality == 0) nuvens = 0f;
            RenderingServer.GlobalShaderParameterSet(Core.SN.De("weather_clouds"), nuvens);
            RenderingServer.GlobalShaderParameterSet(Core.SN.De("weather_wind"), _wind);

            // Fog distances scale with the camera-to-focus distance, or 60 without a camera. As
            // fog goes from 0 to 1, near goes from 1.1 to 0.35 times that distance and far from
            // 2.6 to 1.5 times. Distance 60 with fog 0.8 gives near 30 and far 103.2; fog 0 gives
            // 66 and 156.
            float dist = Rig?.Camera != null ? Rig.Camera.GlobalPosition.DistanceTo(Rig.Target) : 60f;
            var corNeblina = _current.FogColor;
            float densidade = Mathf.Clamp(_current.Fog, 0f, 1f);
            float perto = dist * Mathf.Lerp(1.1f, 0.35f, _current.Fog);
            float longe = dist * Mathf.Lerp(2.6f, 1.5f, _current.Fog);
            // When map fog is enabled and present, the map's color and range are the base. Weather
            // fog pulls the color up to 60% toward its own and can only bring near and far closer,
            // scaled by density. Far is kept at least 1 past near, and density is then forced to
            // 1.
            if (Core.GraphicsSettings.NeblinaOficial && NeblinaDoMapa.Atual is NeblinaDoMapa.Dados n)
            {
                // a neblina do mapa manda; o tempo só escurece/aproxima por cima dela
                var corMapa = n.Cor;
                // Outdoors, with day-night on in the settings and not turned off by the map, the
                // map fog color is tinted by CicloDia.Cor.
                if (_aoArLivre && Core.GraphicsSettings.CicloDiaNoite && MapaAjustes.DiaNoite != false)
                    corMapa *= CicloDia.Cor;
                corNeblina = corMapa.Lerp(corNeblina, densidade * 0.6f);
                perto = Mathf.Lerp(n.Perto, Mathf.Min(n.Perto, perto), densidade);
                longe = Mathf.Lerp(n.Longe, Mathf.Min(n.Longe, longe), densidade);
                if (longe < perto + 1f) longe = perto + 1f;
                densidade = 1f;
            }
            // The fog color carries the density in its alpha channel.
            RenderingServer.GlobalShaderParameterSet(Core.SN.De("fog_color"), new Color(corNeblina.X, corNeblina.Y, corNeblina.Z, densidade));
            RenderingServer.GlobalShaderParameterSet(Core.SN.De("fog_range"), new Vector2(perto, longe));
        }

        /// <summary>
        /// Puts neutral values back into the tint, flash, wetness, rain, snow, clouds and fog color
        /// globals and into the static sky fields when the node leaves the tree, so shaders and
        /// readers of the statics do not keep the last weather.
        /// </summary>
        public override void _ExitTree()
        {
            RenderingServer.GlobalShaderParameterSet(Core.SN.De("weather_tint"), Vector3.One);
            RenderingServer.GlobalShaderParameterSet(Core.SN.De("weather_flash"), 0f);
            RenderingServer.GlobalShaderParameterSet(Core.SN.De("weather_wet"), 0f);
            RenderingServer.GlobalShaderParameterSet(Core.SN.De("weather_rain"), 0f);
            RenderingServer.GlobalShaderParameterSet(Core.SN.De("weather_snow"), 0f);
            RenderingServer.GlobalShaderParameterSet(Core.SN.De("weather_neve_caindo"), 0f);
            RenderingServer.GlobalShaderParameterSet(Core.SN.De("weather_clouds"), 0f);
            RenderingServer.GlobalShaderParameterSet(Core.SN.De("fog_color"), new Color(1f, 1f, 1f, 0f));
            Neve = 0f;
            TomDoCeu = Vector3.One;
            NuvensDoCeu = 0f;
        }

        /// <summary>Intensidades de cada efeito para um tipo de tempo.</summary>
        private struct WeatherState
        {
            /// <summary>
            /// Per-kind intensities, mostly from 0 to 1 (Wind reaches 1.6 in a blizzard), with Tint
            /// and FogColor as RGB in a Vector3. Unset fields stay zero, so Sakura has no fog, and
            /// only Storm sets Lightning.
            /// </summary>
            public float Rain;
            public float Snow;
            public float Petals;
            public float Leaves;
            public float Embers;
            public float Mist;
            public float Clouds;
            public float Fog;
            public float Wind;
            public float Gust;
            public Vector3 Tint;
            public Vector3 FogColor;
            public bool Lightning;

            /// <summary>
            /// Table of target states. Clear has no case of its own and takes the default branch,
            /// as does any other unlisted kind.
            /// </summary>
            public static WeatherState Of(WeatherKind k) => k switch
            {
                WeatherKind.Cloudy => new WeatherState
                {
                    Clouds = 1f, Tint = new Vector3(0.86f, 0.87f, 0.9f), FogColor = new Vector3(0.6f, 0.62f, 0.66f),
                    Fog = 0.12f, Wind = 0.3f, Gust = 0.15f
                },
                WeatherKind.Rain => new WeatherState
                {
                    Rain = 0.55f, Clouds = 0.7f, Mist = 0.1f, Tint = new Vector3(0.7f, 0.72f, 0.78f),
                    FogColor = new Vector3(0.52f, 0.55f, 0.6f), Fog = 0.3f, Wind = 0.35f, Gust = 0.1f
                },
                WeatherKind.Storm => new WeatherState
                {
                    Rain = 1f, Clouds = 0.9f, Mist = 0.18f, Tint = new Vector3(0.5f, 0.52f, 0.6f),
                    FogColor = new Vector3(0.32f, 0.34f, 0.4f), Fog = 0.45f, Wind = 1f, Gust = 0.45f, Lightning = true
                },
                WeatherKind.Snow => new WeatherState
                {
                    Snow = 0.6f, Clouds = 0.35f, Tint = new Vector3(0.9f, 0.93f, 1f),
                    FogColor = new Vector3(0.84f, 0.87f, 0.93f), Fog = 0.28f, Wind = 0.25f, Gust = 0.12f
                },
                WeatherKind.Blizzard => new WeatherState
                {
                    Snow = 1f, Clouds = 0.5f, Mist = 0.3f, Tint = new Vector3(0.8f, 0.84f, 0.92f),
                    FogColor = new Vector3(0.86f, 0.89f, 0.94f), Fog = 0.6f, Wind = 1.6f, Gust = 0.8f
                },
                WeatherKind.Fog => new WeatherState
                {
                    Mist = 1f, Clouds = 0.2f, Tint = new Vector3(0.86f, 0.87f, 0.89f),
                    FogColor = new Vector3(0.78f, 0.8f, 0.82f), Fog = 0.8f, Wind = 0.15f
                },
                WeatherKind.Sakura => new WeatherState
                {
                    Petals = 1f, Tint = new Vector3(1f, 0.98f, 0.98f), Wind = 0.5f, Gust = 0.08f
                },
                WeatherKind.Leaves => new WeatherState
                {
                    Leaves = 1f, Clouds = 0.25f, Tint = new Vector3(1f, 0.96f, 0.9f), Wind = 0.6f, Gust = 0.15f
                },
                WeatherKind.Embers => new WeatherState
                {
                    Embers = 1f, Tint = new Vector3(1f, 0.94f, 0.86f), FogColor = new Vector3(0.45f, 0.25f, 0.15f),
                    Fog = 0.12f, Wind = 0.2f
                },
                _ => new WeatherState
                {
                    Tint = Vector3.One, FogColor = new Vector3(0.6f, 0.62f, 0.66f), Wind = 0.2f
                }
            };

            /// <summary>
            /// Component-wise blend used by the easing in _Process. Lightning is not blended but
            /// taken from b, so it switches as soon as the target does.
            /// </summary>
            public static WeatherState Lerp(WeatherState a, WeatherState b, float t) => new WeatherState
            {
                Rain = Mathf.Lerp(a.Rain, b.Rain, t),
                Snow = Mathf.Lerp(a.Snow, b.Snow, t),
                Petals = Mathf.Lerp(a.Petals, b.Petals, t),
                Leaves = Mathf.Lerp(a.Leaves, b.Leaves, t),
                Embers = Mathf.Lerp(a.Embers, b.Embers, t),
                Mist = Mathf.Lerp(a.Mist, b.Mist, t),
                Clouds = Mathf.Lerp(a.Clouds, b.Clouds, t),
                Fog = Mathf.Lerp(a.Fog, b.Fog, t),
                Wind = Mathf.Lerp(a.Wind, b.Wind, t),
                Gust = Mathf.Lerp(a.Gust, b.Gust, t),
                Tint = a.Tint.Lerp(b.Tint, t),
                FogColor = a.FogColor.Lerp(b.FogColor, t),
                Lightning = b.Lightning
            };
        }

        /// <summary>Regra de weather.json: mapas que casam com Match sorteiam o tempo pelos pesos.</summary>
        private sealed class Rule
        {
            /// <summary>
            /// Name is what RuleFor reports, Match holds lower-cased substrings tested against the
            /// map name, and Weights maps kind names to integer shares of the roll.
            /// </summary>
            public string Name;
            public string[] Match;
            public Dictionary<string, int> Weights;
        }
    }
}
