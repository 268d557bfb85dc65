/*
 * Boots the game as the root node: it reads the command-line user arguments into _args, then runs
 * a chain of startup stages. The stages cover crash and watcher hooks, client and graphics
 * settings, a cap on how many copies may run at once, an optional updater screen, the choice of
 * graphics mode and hardware profile, and data loading. At the end it hands control to a developer
 * tool, a bare map viewer, or a GameClient configured from test arguments. Screens shown
 * mid-startup resume the chain through their Terminou callbacks, and _args is read again at every
 * later stage. Each frame, _Process reports window state, drains the Windows message queue, logs
 * performance and memory on request, refreshes the title and takes scripted screenshots.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Text.Encodings.Web;
using System.Threading.Tasks;
using Godot;
using EvneVik.Core;
using EvneVik.Game;

namespace EvneVik;

public partial class Main : Node
{
    /// <summary>
    /// Parsed command-line arguments. A flag without '=' is stored with the value "1", so later
    /// code tests flags with ContainsKey and reads values with TryGetValue. Keys use the default
    /// case-sensitive comparer, and a repeated key keeps the last value given.
    /// </summary>
    private readonly Dictionary<string, string> _args = new();
    /// <summary>
    /// Count of _Process calls since start. It paces the perf report (every 30 frames) and the
    /// memory report (every 300), sets the 600-frame warm-up before slow frames are logged, and
    /// times the scripted screenshots.
    /// </summary>
    private int _frames;
    /// <summary>
    /// Largest delta seen since the last perf report. It is reset only when the "perf" report
    /// prints, so without that flag it only grows.
    /// </summary>
    private double _worstFrame;
    /// <summary>
    /// Frame on which the final screenshot is saved and the game quits. Any negative value,
    /// including the initial -1, turns off every screenshot and mouse step in _Process.
    /// </summary>
    private int _shotFrame = -1;
    private string _shotPath;
    /// <summary>
    /// Seconds left until the window title is refreshed. It starts at zero, so the first frame sets
    /// the title at once.
    /// </summary>
    private double _titleTimer;
    /// <summary>
    /// Guards the one-time setup of render-time measurement and the LigarEtapas hooks. Without it,
    /// every slow frame would subscribe a new set of handlers.
    /// </summary>
    private bool _medindoRender;
    /// <summary>
    /// Timestamps set by the LigarEtapas hooks: the start of the process step, then before and
    /// after drawing. The three _ms fields are computed from them one frame later.
    /// </summary>
    private long _tInicio;
    private long _tPreDesenho;
    private long _tPosDesenho;
    private double _msScripts;
    private double _msDesenho;
    private double _msEspera;
    /// <summary>
    /// Timestamp taken at the end of the previous _Process. The gap from it to the next call's
    /// start becomes OutsideMs, and zero marks that no frame has finished yet.
    /// </summary>
    private static long _last;
    /// <summary>
    /// Read from project settings on every access. It serves as the title of alerts and as the
    /// window title.
    /// </summary>
    public static string NomeDoJogo => (string)ProjectSettings.GetSetting("application/config/name");

    /// <summary>
    /// Instancias deste jogo ja abertas em outros processos. So vale no jogo exportado;
    /// rodando pelo Godot nao conta.
    /// </summary>
    private static int JanelasAbertas()
    {
        // Counts other running processes that share this executable's process name. Any exception
        // while listing them yields 0, so the instance limit never blocks startup when the process
        // list cannot be read.
        try
        {
            using var atual = Process.GetCurrentProcess();
            var achados = Process.GetProcessesByName(atual.ProcessName);
            // Excludes this process by Id. With three copies already open, this fourth one finds
            // four matches and returns 3. Every Process from the list is disposed after counting
            // to release its handle, and the current one is released by the using.
            var conta = achados.Count(p => p.Id != atual.Id);
            foreach (var p in achados) p.Dispose();
            return conta;
        }
        catch { return 0; }
    }
    /// <summary>Com 3 ou mais contas ja abertas no mesmo computador, nao deixa abrir outra.</summary>
    public const int MaximoDeContas = 3;
    /// <summary>
    /// In an exported build every other key is removed from _args. Any key outside this set that
    /// remains marks the run as a test run.
    /// </summary>
    private static readonly HashSet<string> ArgsPermitidos = new() { "windowed", "lang" };
    public override void _Ready()
    {
        // Each argument loses all its leading dashes and is split at the first '=' only. So
        // "--frames=60" becomes frames="60" and "-windowed" becomes windowed="1", while a value
        // may itself hold further '=' characters. An argument that starts with '=' is kept whole
        // as a key with value "1".
        foreach (var arg in OS.GetCmdlineUserArgs())
        {
            var a = arg.TrimStart('-');
            var eq = a.IndexOf('=');
            if (eq > 0) _args[a[..eq]] = a[(eq + 1)..];
            else _args[a] = "1";
        }
        // Only in exported builds. Keys are copied with ToList first, because removing entries
        // while enumerating the live Keys collection would throw.
        if (OS.HasFeature("template"))
            foreach (var chave in _args.Keys.ToList())
                if (!ArgsPermitidos.Contains(chave)) _args.Remove(chave);
        // After the strip above, exported builds never count as test runs. A test run skips the
        // crash report, the watcher, the updater screen, the first-run configurator and the
        // automatic hardware profile (the last unless "setup" is given).
        var testRun = _args.Keys.Any(k => !ArgsPermitidos.Contains(k));
        if (!testRun) CrashReport.Start();
        if (!testRun) Vigia.Iniciar();
        // Connects the watcher's end-of-frame call to the moment just before each frame is drawn,
        // pairing with ComecoDoQuadro in _Process.
        if (!testRun) RenderingServer.FramePreDraw += Vigia.FimDoQuadro;
        // Loaded before the argument overrides below, so those assignments run after the saved
        // configuration has been read.
        ClientConfig.Load();
        if (!_args.ContainsKey("windowed")) GraphicsSettings.ApplyWindowMode();
        Prof.On = _args.ContainsKey("perf");
        if (_args.ContainsKey("shownames")) GraphicsSettings.PlayerNamesOnHover = false; // foto comparativa do nick sempre visivel
        if (_args.ContainsKey("menucollapsed")) UI.TopMenu.Expanded = false;            // foto/teste do icone Menu fechado
        if (_args.TryGetValue("client", out var cliPath)) ClientConfig.DataFolder = cliPath;
        // int.Parse and float.Parse throw on a malformed value, so a bad number in any of these
        // arguments stops _Ready at that point.
        if (_args.TryGetValue("sprites", out var sm)) GraphicsSettings.SpriteSmoothing = int.Parse(sm);
        if (_args.TryGetValue("aa", out var aam)) GraphicsSettings.Antialias = int.Parse(aam);
        // Checked after the "sprites" override, so that argument decides whether IaAnime starts.
        if (GraphicsSettings.SpriteSmoothing >= 3) Render.IaAnime.Iniciar();
        // The invariant culture makes "0.8" parse the same way on systems whose decimal separator
        // is a comma.
        if (_args.TryGetValue("sharp", out var shm)) GraphicsSettings.Sharpness = float.Parse(shm, System.Globalization.CultureInfo.InvariantCulture);
        if (_args.TryGetValue("visual", out var vm)) GraphicsSettings.Visual = int.Parse(vm);
        if (_args.TryGetValue("reflect", out var rfm)) GraphicsSettings.Reflections = int.Parse(rfm);
        if (_args.TryGetValue("rscale", out var rsm)) GraphicsSettings.RenderScale = float.Parse(rsm, System.Globalization.CultureInfo.InvariantCulture);
        if (_args.TryGetValue("lang", out var lgm)) Core.Lang.SetLanguage(lgm);
        if (_args.TryGetValue("tema", out var temaArg))
        {
            // O tema da linha de comando vale so nesta sessao, nao troca o escolhido.
            var escolhido = UI.UiTheme.TemaEscolhido;
            UI.UiTheme.Aplicar(temaArg);
            UI.UiTheme.TemaEscolhido = escolhido;
        }
        // Installed after the "lang" override, so the alerts below are translated into the
        // language chosen on the command line.
        Core.Lang.Install();
        // Applies only to exported builds. JanelasAbertas counts the other copies, so with
        // MaximoDeContas at 3 the fourth copy sees 3 and closes, while the third sees 2 and opens.
        if (OS.HasFeature("template") && JanelasAbertas() >= MaximoDeContas)
        {
            OS.Alert(Core.Lang.F("Ja existem {0} contas do jogo abertas neste computador. Feche uma para abrir outra.", MaximoDeContas), NomeDoJogo);
            // Quit takes effect at the end of the frame, so the return is what stops the rest of
            // _Ready from running.
            GetTree().Quit();
            return;
        }
        // No Mac, aberto pelo Finder de dentro de "AppTranslocation", o jogo nao acha os dados.
        if (ClientConfig.NoMac && OS.GetExecutablePath().Contains("/AppTranslocation/"))
        {
            OS.Alert(Core.Lang.T("O Mac abriu o jogo de uma pasta escondida e ele nao acha os dados. Feche e abra pelo \"Atualizar Valviria Fable.command\" (veja o LEIA-ME)."), NomeDoJogo);
            GetTree().Quit();
            return;
        }
        // Sets _shotPath, and a missing "frames" argument defaults to 30. TryGetValue writes null
        // into _shotPath when "shot" is absent, and _shotFrame then stays -1.
        if (_args.TryGetValue("shot", out _shotPath))
            _shotFrame = _args.TryGetValue("frames", out var fr) ? int.Parse(fr) : 30;
        // Com argumentos de teste nao passa pela tela de atualizacao.
        if (!testRun && Core.Atualizacao.Ativa)
        {
            AddChild(new UI.TelaAtualizacao { Terminou = () => DepoisDaAtualizacao(testRun) });
            return;
        }
        DepoisDaAtualizacao(testRun);
    }

    /// <summary>Escolhe o modo de imagem e o perfil do PC, se preciso, e vai para o jogo.</summary>
    private void DepoisDaAtualizacao(bool testRun)
    {
        // A forced graphics mode is chosen and marked as given. If AplicarSePreciso returns true
        // the game is restarting with another backend, so the chain stops.
        if (_args.TryGetValue("modografico", out var mg))
        {
            Core.ModoGrafico.Escolher(mg, true);
            if (Core.ModoGrafico.AplicarSePreciso(GetTree())) return; // o jogo reinicia com o backend certo
        }
        // When there is no graphics card (and the device is not a phone), the no-card mode is used
        // and the configurator, hardware profile and mode screen are all skipped.
        if (Core.ModoGrafico.SemPlaca && !Core.ClientConfig.NoCelular)
        {
            Core.ModoGrafico.FicarSemPlaca();
            DepoisDoSetup();
            return;
        }
        // The external configurator opens only on a real desktop run with no graphics mode chosen
        // yet and with SetupAberto still false. A true return means this process is already
        // quitting.
        if (!testRun && !Core.ClientConfig.NoCelular && !Core.ClientConfig.NoMac
            && Core.ModoGrafico.Escolhido == ""
            && !Core.GraphicsSettings.SetupAberto && AbrirConfiguradorNaPrimeiraVez()) return;
        if (!Core.ClientConfig.NoCelular)
        {
            // Real sessions always pass through here. Test runs pass only when "setup" is given,
            // which also forces the mode screen.
            if (!testRun || _args.ContainsKey("setup"))
            {
                // Runs first because it may set the mode to "leve", which changes the empty-mode
                // check on the next line.
                ConfigurarPeloPc();
                if (Core.ModoGrafico.Escolhido == "" || _args.ContainsKey("setup"))
                {
                    // DepoisDoSetup continues the chain once the player confirms the mode screen.
                    AddChild(new UI.TelaModoGrafico { Terminou = DepoisDoSetup });
                    return;
                }
                // The mode adjustments run before AplicarSePreciso, which may restart the game to
                // switch backend. The chain stops if it does.
                Core.ModoGrafico.TrocarLeveEmAmd();
                Core.ModoGrafico.SairDoVulkanEmIntegrada();
                if (Core.ModoGrafico.AplicarSePreciso(GetTree())) return;
            }
        }
        DepoisDoSetup();
    }

    /// <summary>Na primeira abertura, abre o configurador que fica ao lado do jogo e fecha este.</summary>
    private bool AbrirConfiguradorNaPrimeiraVez()
    {
        // The configurator must sit next to the game's files. If it is absent, startup simply
        // continues in this process.
        var setup = Path.Combine(Core.ClientConfig.AoLadoDoJogo, "Setup.exe");
        if (!File.Exists(setup)) return false;
        // The flag is saved before the launch. A failed launch therefore still leaves it set, so
        // the configurator is attempted only on the first opening.
        Core.GraphicsSettings.SetupAberto = true;
        Core.ClientConfig.Save();
        // A process id of zero or less is taken as a failed launch, and startup goes on in this
        // process.
        if (OS.CreateProcess(setup, new[] { "--primeira" }, false) <= 0) return false;
        Core.Log.Info("[setup] primeira abertura: abrindo o configurador");
        GetTree().Quit();
        return true;
    }

    /// <summary>Escolhe, uma unica vez, o perfil grafico pela memoria, pelos nucleos e pela placa de video.</summary>
    private static void ConfigurarPeloPc()
    {
        // UltraLeveAuto marks that the profile was already chosen once. It is set before any work,
        // so even a run that applies nothing will not repeat. Mac builds skip this entirely.
        if (Core.GraphicsSettings.UltraLeveAuto || Core.ClientConfig.NoMac) return;
        Core.GraphicsSettings.UltraLeveAuto = true;
        // Captured before any change, so a mode picked below does not count as an earlier choice.
        bool semEscolha = Core.ModoGrafico.Escolhido == "";
        var memoria = OS.GetMemoryInfo();
        // Bytes divided by 2^30 with integer division, so 7.9 GB counts as 7. A missing "physical"
        // entry gives 0, which means unknown memory.
        long gb = memoria.ContainsKey("physical") ? memoria["physical"].AsInt64() / 1073741824L : 0L;
        int nucleos = OS.GetProcessorCount();
        string placa = (RenderingServer.GetVideoAdapterName() ?? "").ToLowerInvariant();
        // The card counts as integrated when the driver reports it so, or when its lower-cased
        // name contains one of the listed fragments. The name becomes "" when the adapter name is
        // null.
        bool integrada = RenderingServer.GetVideoAdapterType() == RenderingDevice.DeviceType.IntegratedGpu
            || placa.Contains("intel") || placa.Contains("uhd") || placa.Contains("iris") || placa.Contains("vega")
            || placa.Contains("radeon(tm) graphics") || placa.Contains("radeon graphics");
        // Checked in order. 4 GB gives 0. 8 GB, or any integrated card with enough memory, gives
        // 1. A discrete card with unknown or more than 12 GB of memory and more than 4 cores gives
        // 3. Anything else gives 2, such as 10 GB, or 16 GB with 4 cores. Unknown memory can never
        // give 0.
        int perfil = gb > 0 && gb <= 6 ? 0
            : (gb > 0 && gb <= 8) || integrada ? 1
            : (gb <= 0 || gb > 12) && nucleos > 4 ? 3
            : 2;
        // PresetLabels is indexed by the profile number 0 to 3. The suffix notes when an existing
        // choice kept the profile from being applied.
        Core.Log.Info($"[pc] {gb} GB, {nucleos} nucleos, placa '{placa}' (integrada: {integrada}) -> perfil {Core.GraphicsSettings.PresetLabels[perfil]}"
            + (semEscolha || perfil == 0 ? "" : " (nao aplicado: ja tinha configuracao)"));
        // The profile is applied when there was no earlier choice, and always when it is 0, which
        // overrides the saved choice on machines with 6 GB or less. Profiles 0 and 1 also select
        // the "leve" mode, without marking it as forced.
        if (semEscolha || perfil == 0)
        {
            Core.GraphicsSettings.ApplyPreset(perfil);
            if (perfil <= 1) Core.ModoGrafico.Escolher("leve", false);
        }
        // Saved even when nothing was applied, so the UltraLeveAuto flag persists for the next
        // start.
        Core.ClientConfig.Save();
    }

    /// <summary>Depois da escolha do modo de imagem segue a abertura normal.</summary>
    private void DepoisDoSetup()
    {
        // The single resume point shared by the mode screen callback and the direct paths of
        // DepoisDaAtualizacao.
        Iniciar();
    }

    /// <summary>
    /// Log do que o jogo esta segurando na memoria. So aparece com ?memoria= na linha
    /// de comando, assim nao polui o log de quem esta jogando normalmente.
    /// </summary>
    private void Memoria(string etapa)
    {
        // GC.GetTotalMemory(true) forces a full collection before measuring, which costs time. The
        // value is in whole megabytes.
        if (_args.ContainsKey("memoria"))
            Core.Log.Info($"[memoria] {etapa}: {GC.GetTotalMemory(true) / (1024 * 1024)} MB");
    }

    private void Iniciar()
    {
        Memoria("antes dos dados");
        // Collecting from archives is off on phones, with "nocollect", or when the saved
        // configuration disables it.
        Resources.Vfs.CollectFromGrf = ClientConfig.CollectFromGrf && !_args.ContainsKey("nocollect") && !ClientConfig.NoCelular;
        if (_args.TryGetValue("guardadados", out var gd)) Net.Guarda.TestDados = gd;
        // When the updater is active or a test data key is given, collecting is turned off and the
        // data protection is set up before Vfs.Init opens the archives.
        if (Core.Atualizacao.Ativa || Net.Guarda.TestDados != null)
        {
            Resources.Vfs.CollectFromGrf = false;
            Net.Guarda.ProtegerDados();
        }
        Resources.Vfs.Init(ClientConfig.ClientPath, ClientConfig.ReadFolderFirst);   // depois da chave: o Valviria.pkg abre com ela
        Memoria("GRFs abertos");
        // A plain black background with linear tone mapping. The environment node is assigned to
        // GraphicsManager.World before the manager node is added to the tree.
        var root = new WorldEnvironment { Environment = new Godot.Environment { BackgroundMode = Godot.Environment.BGMode.Color, BackgroundColor = Colors.Black, TonemapMode = Godot.Environment.ToneMapper.Linear } };
        AddChild(root);
        AddChild(new Core.MusicPlayer());
        Render.GraphicsManager.World = root;
        AddChild(new Render.GraphicsManager());

        // Created before the tool branches so that "dumpcursor" can use it.
        var cursor = new UI.GameCursor();
        AddChild(cursor);
        // Resolves the argument through Enc.Ko, then logs the byte count read from the virtual
        // file system and the file's place on disk, or "-" when it is not on disk. Then it quits.
        if (_args.TryGetValue("vfsteste", out var vt))
        {
            var caminho = Core.Enc.Ko(vt);
            var dados = Resources.Vfs.Read(caminho);
            Core.Log.Info($"vfsteste {vt}: {(dados == null ? "NAO ACHOU" : dados.Length + " bytes")} | no disco: {Resources.Vfs.CaminhoNoDisco(caminho) ?? "-"}");
            GetTree().Quit(); return;
        }
        if (_args.ContainsKey("contarspr"))
        {
            Dev.DumpSprites.Contar();
            GetTree().Quit(); return;
        }
        if (_args.TryGetValue("dumpsprites", out var ds))
        {
            Dev.DumpSprites.Salvar(ds);
            GetTree().Quit(); return;
        }
        if (_args.TryGetValue("dumpcursor", out var dc))
        {
            cursor.Dump(dc);
            GetTree().Quit(); return;
        }
        // Presenca no Discord.
        Core.DiscordPresenca.Iniciar();
        // The client's Lua tables load before DevToolsBeforeData, because CapaPeloNome reads their
        // globals.
        Data.ClientData.Load();
        Memoria("tabelas lua");
        // Each tool returns true when it has taken over startup, so loading stops before the
        // effects and items.
        if (DevToolsBeforeData()) return;
        Effects.EffectDb.Load();
        Memoria("efeitos");
        // Items load in the background. Tools that need them call LoadBlocking or wait for the
        // Loaded event.
        Data.ItemDb.LoadAsync();
        if (_args.ContainsKey("memoria")) GetTree().CreateTimer(8).Timeout += () => Memoria("8 s depois (itens carregados)");
        if (DevToolsAfterData()) return;
        // The map viewer replaces the game client, and no GameClient is created.
        if (_args.TryGetValue("map", out var mapName)) { StartViewer(mapName); return; }
        // ApplyTestArgs runs before the client enters the tree, so the client reads the test
        // values when it is added.
        var game = new Game.GameClient();
        ApplyTestArgs(game);
        AddChild(game);
    }

    /// <summary>Abre so o mapa, com alguns personagens e um poring em volta do centro (?x= ?y=).</summary>
    private void StartViewer(string map)
    {
        var inv = CultureInfo.InvariantCulture;
        // A fixed time of day, parsed with the invariant culture.
        if (_args.TryGetValue("hora", out var hr)) World.CicloDia.Fixa = float.Parse(hr, inv);
        World.MapView view;
        // A map that fails to load is logged and the game exits with code 1, which a script can
        // detect.
        try
        {
            view = World.MapView.Load(map);
        }
        catch (Exception e)
        {
            Core.Log.Error($"Falha ao carregar mapa {map}: {e}");
            GetTree().Quit(1);
            return;
        }
        // Lights and ground data are handed over before the view enters the tree.
        World.Luzes.Usar(view.LuzesDoMapa);
        World.GroundBuilder.Usar(view.ChaoHd);
        AddChild(view);
        // Transforms are forced so that RoToGlobal and ApplyLight see correct global positions in
        // this same frame, before the tree updates them.
        view.ForceUpdateTransform();
        view.Root.ForceUpdateTransform();
        view.ApplyLight();
        World.Ceu.Entrar(view.MapName, view.AoArLivre);
        World.NeblinaDoMapa.Entrar(view.MapName);
        // "semceu" hides the sky even on maps that would show it.
        World.Ceu.Mostrar = view.MostrarCeu && !_args.ContainsKey("semceu");
        // Only outdoor maps get cloud cover (0.5, or 0 with "semnuvem") and a fixed wind vector.
        if (view.AoArLivre)
        {
            RenderingServer.GlobalShaderParameterSet(Core.SN.De("weather_clouds"), _args.ContainsKey("semnuvem") ? 0f : 0.5f);
            RenderingServer.GlobalShaderParameterSet(Core.SN.De("weather_wind"), new Vector2(1f, 0.3f));
        }
        // Defaults to the middle cell of the map grid with integer division. A 400 by 300 map is
        // centred on 200,150.
        int cx = _args.TryGetValue("x", out var xArg) ? int.Parse(xArg) : view.Gat.Width / 2;
        int cy = _args.TryGetValue("y", out var yArg) ? int.Parse(yArg) : view.Gat.Height / 2;
        var cam = new World.CameraRig();
        AddChild(cam);
        // Camera distance defaults to 60 and yaw to 0. Both values use the invariant culture.
        cam.SetView(_args.TryGetValue("dist", out var distArg) ? float.Parse(distArg, inv) : 60f,
            _args.TryGetValue("yaw", out var yawArg) ? float.Parse(yawArg, inv) : 0f);
        // The camera target is the world point of the centre cell. SnapToTarget places the camera
        // there at once instead of moving it gradually.
        cam.Target = view.RoToGlobal(view.RoPosition(cx, cy));
        cam.SnapToTarget();

        int direcao = 0;
        // Each tuple holds class, sex, and a cell offset from the centre. The four figures face
        // directions 0 to 3 in turn, and the % 8 keeps the value among the 8 directions.
        foreach (var (classe, sexo, dx, dy) in new[] { (0, 1, 0, 0), (7, 0, 2, 0), (4, 1, -2, 0), (12, 0, 0, 2) })
        {
            var boneco = new Render.EntitySprite { IsPlayerType = true, Direction = direcao++ % 8 };
            view.Root.AddChild(boneco);
            boneco.Position = view.RoPosition(cx + dx, cy + dy);
            boneco.SetPart(Render.SpritePartKind.Shadow, "data\\sprite\\shadow", null, false, false, false);
            boneco.SetPart(Render.SpritePartKind.Body, Data.SpritePaths.BodyPath(classe, sexo), null, false, false, false);
            // Head style is 2 + classe % 5 and hair colour is classe % 4. Class 7, for example,
            // gets head 4 with colour 3, and class 12 gets head 4 with colour 0.
            boneco.SetPart(Render.SpritePartKind.Head, Data.SpritePaths.HeadPath(2 + classe % 5, sexo, 0), Data.SpritePaths.HairPalette(2 + classe % 5, classe % 4, sexo, 0), false, false, false);
        }
        var poring = new Render.EntitySprite { Direction = 1 };
        view.Root.AddChild(poring);
        poring.Position = view.RoPosition(cx + 3, cy - 3);
        poring.SetPart(Render.SpritePartKind.Shadow, "data\\sprite\\shadow", null, false, false, false);
        poring.SetPart(Render.SpritePartKind.Body, Data.SpritePaths.MonsterPath("poring"), null, false, false, false);
        // The monster faces direction 1 and plays action 1 in a loop.
        poring.SetAction(1, true, true);

        // Turns snow cover on with no falling snow, then lays 22 footprints from (cx-10, cy+10).
        // The first 12 steps go diagonally (+1,-1) to (cx+2, cy-2), and the next 10 go along X to
        // end at (cx+12, cy-2).
        if (_args.ContainsKey("pegadas"))
        {
            RenderingServer.GlobalShaderParameterSet(Core.SN.De("weather_snow"), 0.9f);
            RenderingServer.GlobalShaderParameterSet(Core.SN.De("weather_neve_caindo"), 0f);
            World.WeatherSystem.Neve = 0.9f;
            var passo = new Vector2(cx - 10, cy + 10);
            for (int n = 0; n < 22; n++)
            {
                var proximo = passo + (n < 12 ? new Vector2(1f, -1f) : new Vector2(1f, 0f));
                Effects.Pegadas.Pisar(view, passo, proximo, 1ul);
                passo = proximo;
            }
        }
        if (_args.ContainsKey("gaviao"))
        {
            // With "gdir" one bird is placed, facing that direction. Otherwise 8 are placed, one
            // for each direction starting at 0.
            int quantos = _args.ContainsKey("gdir") ? 1 : 8;
            int dirBase = _args.TryGetValue("gdir", out var gdirArg) ? int.Parse(gdirArg) : 0;
            for (int g = 0; g < quantos; g++)
            {
                var ponto = new Node3D();
                view.Root.AddChild(ponto);
                // Spreads the birds 3 cells apart around the centre. With 8 birds the offsets run
                // from -10.5 to 10.5, and a single bird sits at 0.
                float ox = (g - (quantos - 1) / 2f) * 3f;
                ponto.Position = view.RoPosition(cx + ox, cy - 5);
                // Criar may return null. The owner figure below is still placed, so the layout
                // stays the same.
                var gaviao = Render.GaviaoEspiritual.Criar(ponto, view);
                if (gaviao != null)
                {
                    gaviao.Apontar(dirBase + g, 10.0);
                    gaviao.Diagnostico(dirBase + g);
                }
                // The owner stands 4 cells south of its bird, facing the same direction through
                // PathFinder.ActDir.
                var dono = new Render.EntitySprite { IsPlayerType = true, Direction = Game.PathFinder.ActDir(dirBase + g) };
                view.Root.AddChild(dono);
                dono.Position = view.RoPosition(cx + ox, cy - 1);
                dono.SetPart(Render.SpritePartKind.Shadow, "data\\sprite\\shadow", null, false, false, false);
                dono.SetPart(Render.SpritePartKind.Body, Data.SpritePaths.BodyPath(0, 1), null, false, false, false);
                dono.SetPart(Render.SpritePartKind.Head, Data.SpritePaths.HeadPath(2, 1, 0), Data.SpritePaths.HairPalette(2, 0, 1, 0), false, false, false);
            }
        }
        if (_args.TryGetValue("fx", out var fxArg))
        {
            // The manager reads the camera's yaw and pitch through callbacks, so effects follow
            // the live camera.
            var efeitos = new Effects.EffectManager();
            efeitos.Init(view);
            efeitos.CameraYaw = () => cam.Yaw;
            efeitos.CameraPitch = () => cam.Pitch;
            view.Root.AddChild(efeitos);
            var nomes = fxArg.Split(',');
            // Effect names are comma-separated, and the repeat interval defaults to 2 seconds.
            float intervalo = _args.TryGetValue("fxinterval", out var fiArg) ? float.Parse(fiArg, inv) : 2f;
            void Disparar()
            {
                for (int n = 0; n < nomes.Length; n++)
                {
                    // Effects are spaced 4 cells apart around the centre. With three names the
                    // offsets are -4, 0 and 4. Height is sampled at the cell centre (+0.5) and
                    // negated for the effect's third coordinate.
                    float ox = (n - (nomes.Length - 1) / 2f) * 4f;
                    efeitos.Spawn(nomes[n], new Effects.EffectContext
                    {
                        Position = new Effects.EffPos(cx + ox, cy + 3, -view.HeightAt(cx + ox + 0.5f, cy + 3.5f)),
                        OtherPosition = new Effects.EffPos(cx + ox - 5f, cy - 2, -view.HeightAt(cx + ox, cy - 2)),
                        Persistent = _args.ContainsKey("fxpersist"),
                    });
                }
            }
            Disparar();
            // The debug timer is always built. It is added only with "fxdebug" and freed
            // otherwise. Every half second it logs each effect node's visibility, position, and
            // start and end times relative to now.
            var depurar = new Godot.Timer { WaitTime = 0.5, Autostart = true };
            depurar.Timeout += () =>
            {
                var sb = new StringBuilder();
                foreach (var no in efeitos.GetChildren())
                    if (no is Effects.EffectNode efeito)
                        sb.Append($"{efeito.GetType().Name}(vis={efeito.Visible},pos={efeito.Position},start={efeito.StartMs - Effects.EffectManager.Now:0},end={efeito.EndMs - Effects.EffectManager.Now:0}) ");
                Core.Log.Info($"[fx] {efeitos.GetChildCount()} nos: {sb}");
            };
            if (_args.ContainsKey("fxdebug")) AddChild(depurar);
            else depurar.QueueFree();
            // "fxpersist" keeps the single persistent spawn and adds no repeat timer.
            if (_args.ContainsKey("fxpersist")) return;
            var repetir = new Godot.Timer { WaitTime = intervalo, Autostart = true };
            repetir.Timeout += Disparar;
            AddChild(repetir);
        }
    }

    /// <summary>Id da capa: numero direto ou o nome pela RobeNameTable dos dados do cliente.</summary>
    private static int CapaPeloNome(string capa)
    {
        // A numeric argument is used as is. Otherwise the RobeNameTable is searched for an entry
        // whose displayed name matches, ignoring case. A name that is not found is logged and
        // gives 0.
        if (int.TryParse(capa, out var id)) return id;
        if (Data.ClientData.Lua.Globals["RobeNameTable"] is Lua.LuaTable tabela)
            foreach (var (chave, valor) in tabela.Hash)
                if (chave is double numero && valor is string nome && string.Equals(Core.Enc.ToDisplay(nome), capa, StringComparison.OrdinalIgnoreCase))
                    return (int)numero;
        Core.Log.Warn("[spriteshot] capa nao achada: " + capa);
        return 0;
    }

    /// <summary>Ferramentas de foto e de exportacao de sprites. Devolve true quando tomou conta da abertura.</summary>
    private bool DevToolsBeforeData()
    {
        var inv = CultureInfo.InvariantCulture;
        // The grid argument has the form "sexo:classe". Colours form the rows and hair styles the
        // columns, so "cabelos=1,2,3" with "cores=0,1" gives a 3 by 2 grid.
        if (_args.TryGetValue("lookgrid", out var grade))
        {
            var p = grade.Split(':');
            int sexo = int.Parse(p[0]);
            int classe = int.Parse(p[1]);
            var cabelos = _args.GetValueOrDefault("cabelos", "1").Split(',').Select(s => int.Parse(s)).ToArray();
            var cores = _args.GetValueOrDefault("cores", "0").Split(',').Select(s => int.Parse(s)).ToArray();
            // The cell size has the form "WIDTHxHEIGHT", defaulting to 110 by 140. The background
            // colour is a hex string that defaults to white.
            var cel = _args.GetValueOrDefault("cel", "110x140").Split('x');
            var camada = new CanvasLayer();
            AddChild(camada);
            camada.AddChild(new ColorRect { Color = new Color(_args.GetValueOrDefault("fundo", "ffffff")), Size = new Vector2(1280f, 720f) });
            var tabela = new GridContainer { Columns = cabelos.Length };
            tabela.AddThemeConstantOverride("h_separation", 0);
            tabela.AddThemeConstantOverride("v_separation", 0);
            camada.AddChild(tabela);
            foreach (var cor in cores)
                foreach (var cabelo in cabelos)
                {
                    var previa = new UI.SpritePreview
                    {
                        ViewSize = new Vector2I(int.Parse(cel[0]), int.Parse(cel[1])),
                        OrthoSize = float.Parse(_args.GetValueOrDefault("ortho", "2.6"), inv),
                        CameraHeight = float.Parse(_args.GetValueOrDefault("camh", "1.3"), inv),
                    };
                    tabela.AddChild(previa);
                    previa.ShowLook(classe, sexo, cabelo, cor, 0, 0, 0, 0, 0, 0, 0, 0, 0);
                }
            // The "shot" argument is read again here with a default of 60 frames, because this
            // branch returns before the normal game starts.
            if (_args.TryGetValue("shot", out _shotPath))
                _shotFrame = _args.TryGetValue("frames", out var nq) ? int.Parse(nq) : 60;
            return true;
        }
        // The argument has the form "sexo:cabelo:classe", with optional top, middle and bottom
        // parts. The eight directions are laid out in 4 columns, giving two rows.
        if (_args.TryGetValue("spriteshot", out var sprite))
        {
            var p = sprite.Split(':');
            int sexo = int.Parse(p[0]);
            int cabelo = int.Parse(p[1]);
            int classe = int.Parse(p[2]);
            if (_args.TryGetValue("escalacorpo", out var ec))
            {
                var s = float.Parse(ec, inv);
                Data.CustomJobs.MaleScale = new Vector2(s, s);
            }
            if (_args.TryGetValue("escalacabeca", out var ek)) Data.CustomJobs.HeadSize = float.Parse(ek, inv);
            if (_args.TryGetValue("orelhas", out var orelhas)) Core.GraphicsSettings.ShowEars = orelhas != "0";
            if (_args.TryGetValue("sobrancelhas", out var sobrancelhas)) Core.GraphicsSettings.ShowBrows = sobrancelhas != "0";
            // The beard index is folded into the hair number before the figures are built.
            if (_args.TryGetValue("beard", out var barba)) cabelo = Data.SpritePaths.CombineHair(cabelo, int.Parse(barba));
            int topo = p.Length > 3 ? int.Parse(p[3]) : 0;
            int meio = p.Length > 4 ? int.Parse(p[4]) : 0;
            int baixo = p.Length > 5 ? int.Parse(p[5]) : 0;
            var camada = new CanvasLayer();
            AddChild(camada);
            camada.AddChild(new ColorRect { Color = new Color(0.35f, 0.5f, 0.35f, 1f), Size = new Vector2(1280f, 720f) });
            var tabela = new GridContainer { Columns = 4 };
            camada.AddChild(tabela);
            for (int dir = 0; dir < 8; dir++)
            {
                var previa = new UI.SpritePreview
                {
                    ViewSize = new Vector2I(310, 350),
                    OrthoSize = float.Parse(_args.GetValueOrDefault("ortho", "1.3"), inv),
                    CameraHeight = float.Parse(_args.GetValueOrDefault("camh", "2.1"), inv),
                };
                tabela.AddChild(previa);
                // Parsed inside the loop, so every direction uses the same values.
                int arma = int.Parse(_args.GetValueOrDefault("arma", "0"));
                int corCabelo = int.Parse(_args.GetValueOrDefault("corcabelo", "1"));
                int roupa = int.Parse(_args.GetValueOrDefault("roupa", "0"));
                int escudo = int.Parse(_args.GetValueOrDefault("escudo", "0"));
                // The cape is resolved once per direction, so a name that is not found logs its
                // warning eight times.
                previa.ShowLook(classe, sexo, cabelo, corCabelo, roupa, topo, meio, baixo, dir, arma, escudo, CapaPeloNome(_args.GetValueOrDefault("capa", "0")), 0);
                if (_args.TryGetValue("acao", out var acao)) previa.Sprite?.SetAction(int.Parse(acao), true, true);
            }
            if (_args.TryGetValue("shot", out _shotPath))
                _shotFrame = _args.TryGetValue("frames", out var nq) ? int.Parse(nq) : 60;
            return true;
        }
        // Checks that each interface sound file exists and has a positive length, skipping empty
        // names. It then plays a button sound and quits after a one-second timer, so the sound can
        // be heard.
        if (_args.ContainsKey("testsom"))
        {
            foreach (var som in Core.GraphicsSettings.UiSoundFiles)
            {
                if (som == "") continue;
                var arquivo = ProjectSettings.GlobalizePath("res://assets/sons/interface/" + som + ".ogg");
                var stream = File.Exists(arquivo) ? AudioStreamOggVorbis.LoadFromFile(arquivo) : null;
                if (stream == null || stream.GetLength() <= 0) Core.Log.Warn("[testsom] falhou " + som);
            }
            Effects.SoundManager.PlayButton(false, true);
            Core.Log.Info("[testsom] ok");
            GetTree().CreateTimer(1).Timeout += () => GetTree().Quit();
            return true;
        }
        if (_args.TryGetValue("beardsheet", out var folha))
        {
            // The argument has the form "out.png;beardType;first-last". The nine poses are actions
            // 0 to 2 times frames 0 to 2, one 256-pixel column each, with one 272-pixel row per
            // head. Heads 1 to 4 give a 2304 by 1088 sheet.
            var p = folha.Split(';');
            int tipoBarba = int.Parse(p[1]);
            var faixa = p[2].Split('-');
            int primeiro = int.Parse(faixa[0]);
            int ultimo = int.Parse(faixa[1]);
            var poses = new List<(int acao, int quadro)>();
            for (int a = 0; a < 3; a++)
                for (int q = 0; q < 3; q++)
                    poses.Add((a, q));
            var img = Image.CreateEmpty(poses.Count * 256, (ultimo - primeiro + 1) * 272, false, Image.Format.Rgba8);
            img.Fill(new Color(0.35f, 0.45f, 0.35f, 1f));
            for (int cab = primeiro; cab <= ultimo; cab++)
            {
                var caminho = Data.SpritePaths.HeadPath(cab, 1, 0);
                var spr = Resources.ResourceCache.GetSpr(caminho + ".spr");
                var act = Resources.ResourceCache.GetAct(caminho + ".act");
                if (spr == null || act == null) continue;
                for (int i = 0; i < poses.Count; i++)
                {
                    var (acao, quadro) = poses[i];
                    // A pose missing from the head's act data leaves its cell as background.
                    if (acao >= act.Actions.Count || quadro >= act.Actions[acao].Frames.Length) continue;
                    var camada = act.Actions[acao].Frames[quadro].Layers.FirstOrDefault(l => l.SprIndex >= 0);
                    if (camada == null) continue;
                    var fr = spr.GetFrame(camada.SprIndex, camada.SprType);
                    if (fr == null) continue;
                    var rgba = spr.ToRgba(fr, null);
                    // Sprite pixels are drawn 8 times larger and centred in the cell. A
                    // 24-pixel-wide frame becomes 192 pixels with a 32-pixel margin, and the row
                    // is lifted 16 pixels.
                    int ox = i * 256 + (256 - fr.Width * 8) / 2;
                    int oy = (cab - primeiro) * 272 + (272 - fr.Height * 8) / 2 - 16;
                    for (int y = 0; y < fr.Height; y++)
                        for (int x = 0; x < fr.Width; x++)
                        {
                            int k = (y * fr.Width + x) * 4;
                            // Pixels with alpha of 128 or more are drawn as opaque 8 by 8 blocks.
                            // The rest are skipped.
                            if (rgba[k + 3] >= 128)
                                img.FillRect(new Rect2I(ox + x * 8, oy + y * 8, 8, 8), new Color(rgba[k] / 255f, rgba[k + 1] / 255f, rgba[k + 2] / 255f, 1f));
                        }
                    // The beard overlay texture is decompressed because GetPixel needs raw pixel
                    // data. Its top-left corner in sprite pixels is the frame centre plus Center
                    // minus half of Size.
                    var posta = Render.FaceBeard.Get(spr, camada.SprIndex, null, tipoBarba, Render.FaceBeard.ViewOf(act, camada.SprIndex));
                    if (posta != null)
                    {
                        var tex = posta.Tex.GetImage();
                        if (tex.IsCompressed()) tex.Decompress();
                        int tw = tex.GetWidth();
                        int th = tex.GetHeight();
                        var canto = new Vector2(fr.Width / 2f, fr.Height / 2f) + posta.Center - posta.Size / 2f;
                        for (int y = 0; y < (int)(posta.Size.Y * 8f); y++)
                            for (int x = 0; x < (int)(posta.Size.X * 8f); x++)
                            {
                                // Nearest-neighbour sampling stretches the texture over Size * 8
                                // output pixels. Texels with alpha below 0.5 are skipped, and
                                // writes outside the sheet are dropped.
                                int tx = (int)(x / (posta.Size.X * 8f) * tw);
                                int ty = (int)(y / (posta.Size.Y * 8f) * th);
                                var c = tex.GetPixel(Math.Clamp(tx, 0, tw - 1), Math.Clamp(ty, 0, th - 1));
                                if (c.A < 0.5f) continue;
                                int px = ox + (int)(canto.X * 8f) + x;
                                int py = oy + (int)(canto.Y * 8f) + y;
                                if (px >= 0 && py >= 0 && px < img.GetWidth() && py < img.GetHeight()) img.SetPixel(px, py, c);
                            }
                    }
                    // A green 5 by 5 square marks the mouth that FaceMouth.Find returns, and a red
                    // 3 by 16 bar marks the overlay's MouthAt, so the two can be compared by eye.
                    var boca = Render.FaceMouth.Find(spr, camada.SprIndex, 0);
                    if (boca.HasValue)
                        img.FillRect(new Rect2I(ox + (int)(boca.Value.X * 8f) - 2, oy + (int)(boca.Value.Y * 8f) - 2, 5, 5), new Color(0.2f, 1f, 0.3f, 1f));
                    if (posta != null)
                        img.FillRect(new Rect2I(ox + (int)(posta.MouthAt.X * 8f) - 1, oy + (int)(posta.MouthAt.Y * 8f) - 8, 3, 16), new Color(1f, 0.15f, 0.15f, 1f));
                }
            }
            img.SavePng(p[0]);
            GetTree().Quit();
            return true;
        }
        if (_args.TryGetValue("dumphead", out var cabecas))
        {
            // The argument has the form "folder;sex:head,sex:head". For frame 0 of up to the first
            // 8 actions, every layer is written out 8 times larger as PNG, and a text file records
            // offsets, mirroring, the first attach point and the palette indices.
            var p = cabecas.Split(';');
            DirAccess.MakeDirRecursiveAbsolute(p[0]);
            foreach (var par in p[1].Split(','))
            {
                var sc = par.Split(':');
                int sexo = int.Parse(sc[0]);
                int cab = int.Parse(sc[1]);
                var caminho = Data.SpritePaths.HeadPath(cab, sexo, 0);
                var spr = Resources.ResourceCache.GetSpr(caminho + ".spr");
                var act = Resources.ResourceCache.GetAct(caminho + ".act");
                if (spr == null || act == null)
                {
                    Core.Log.Warn("sem " + caminho);
                    continue;
                }
                var sb = new StringBuilder();
                for (int d = 0; d < Math.Min(8, act.Actions.Count); d++)
                {
                    var quadro = act.Actions[d].Frames[0];
                    foreach (var camada in quadro.Layers)
                    {
                        var fr = spr.GetFrame(camada.SprIndex, camada.SprType);
                        if (fr == null) continue;
                        var img = Image.CreateFromData(fr.Width, fr.Height, false, Image.Format.Rgba8, spr.ToRgba(fr, null));
                        var boca = Render.FaceMouth.Find(spr, camada.SprIndex, camada.SprType);
                        if (boca.HasValue)
                            for (int dx = -1; dx <= 0; dx++)
                                img.SetPixel(Math.Clamp((int)boca.Value.X + dx, 0, fr.Width - 1), Math.Clamp((int)boca.Value.Y, 0, fr.Height - 1), new Color(1f, 0f, 0f, 1f));
                        img.Resize(fr.Width * 8, fr.Height * 8, Image.Interpolation.Nearest);
                        img.SavePng($"{p[0]}/h{sexo}_{cab}_d{d}.png");
                        sb.AppendLine($"dir {d} spr {camada.SprIndex} {fr.Width}x{fr.Height} layer ({camada.X},{camada.Y}) mirror {camada.Mirror} attach {(quadro.AttachPoints.Length != 0 ? quadro.AttachPoints[0] : Vector2I.Zero)}");
                        // Frames without palette indices get no hexadecimal grid in the text file.
                        if (fr.Indices != null)
                            for (int y = 0; y < fr.Height; y++)
                            {
                                for (int x = 0; x < fr.Width; x++)
                                    sb.Append(fr.Indices[y * fr.Width + x].ToString("X2")).Append(' ');
                                sb.AppendLine();
                            }
                    }
                }
                File.WriteAllText($"{p[0]}/h{sexo}_{cab}.txt", sb.ToString());
            }
            GetTree().Quit();
            return true;
        }
        return false;
    }

    /// <summary>Previas de janela e ferramentas dos dados do cliente. Devolve true quando tomou conta da abertura.</summary>
    private bool DevToolsAfterData()
    {
        // The argument is the enchant target id, optionally followed by ",e". The item database
        // loads in blocking mode so the window finds its data when it opens.
        if (_args.TryGetValue("previaencanto", out var pe))
        {
            var camada = new CanvasLayer();
            AddChild(camada);
            var raiz = new Control { Name = "HudRoot" };
            raiz.SetAnchorsPreset(Control.LayoutPreset.FullRect);
            camada.AddChild(raiz);
            var fundo = new ColorRect { Color = new Color(0.32f, 0.38f, 0.3f, 1f), MouseFilter = Control.MouseFilterEnum.Ignore };
            fundo.SetAnchorsPreset(Control.LayoutPreset.FullRect);
            raiz.AddChild(fundo);
            Data.ItemDb.LoadBlocking();
            long alvo = long.Parse(pe.Split(',')[0]);
            var grupo = UI.Encantamentos.Do(alvo);
            if (grupo != null && grupo.Alvos.Count > 0)
            {
                // A fake item using the group's first target is placed in inventory index 2 with
                // refine 20, so the enchant window has something to show.
                var item = new Game.InvItem { Index = 2, ItemId = grupo.Alvos.First(), Amount = 1, Refine = 20, Location = 2 };
                Game.Inventory.Items[2] = item;
                // With ",e", the first slot in Ordem is pre-filled. It uses the first upgrade's De
                // item, or failing that the first perfect item, or 0.
                if (pe.EndsWith(",e") && grupo.Ordem.Count > 0 && grupo.Slots.TryGetValue(grupo.Ordem[0], out var slot))
                    item.Cards[grupo.Ordem[0]] = slot.Melhorias.FirstOrDefault()?.De ?? slot.Perfeitos.FirstOrDefault()?.Item ?? 0;
                foreach (var s in grupo.Slots.Values)
                    foreach (var perfeito in s.Perfeitos.Take(1))
                        foreach (var (id, qtd) in perfeito.Custo.Materiais)
                            Game.Inventory.Items[100 + id % 1000] = new Game.InvItem { Index = 100 + id % 1000, ItemId = id, Amount = qtd * 3 };
            }
            UI.EnchantWindow.Abrir(raiz, alvo);
            if (_args.TryGetValue("shot", out _shotPath))
                _shotFrame = _args.TryGetValue("frames", out var nq) ? int.Parse(nq) : 60;
            return true;
        }
        if (_args.TryGetValue("previaitem", out var pi))
        {
            var camada = new CanvasLayer();
            AddChild(camada);
            var raiz = new Control { Name = "HudRoot" };
            raiz.SetAnchorsPreset(Control.LayoutPreset.FullRect);
            camada.AddChild(raiz);
            var fundo = new ColorRect { Color = new Color(0.32f, 0.38f, 0.3f, 1f), MouseFilter = Control.MouseFilterEnum.Ignore };
            fundo.SetAnchorsPreset(Control.LayoutPreset.FullRect);
            raiz.AddChild(fundo);
            Data.ItemDb.LoadBlocking();
            // The argument has the form "id,cN:card,opt:value,...". Parts starting with 'c' set
            // card slot N, and the others fill up to 5 random options in order. Extra options are
            // ignored. "1201,c0:4001,1:50" puts card 4001 in slot 0 and option (1,50) first.
            var partes = pi.Split(',');
            var item = new Game.InvItem { Index = 2, ItemId = int.Parse(partes[0]), Amount = 1, Location = 16, Type = 5 };
            int opcoes = 0;
            for (int n = 1; n < partes.Length; n++)
            {
                var kv = partes[n].TrimStart('c').Split(':');
                if (partes[n].StartsWith('c')) item.Cards[int.Parse(kv[0])] = int.Parse(kv[1]);
                else if (opcoes < 5) item.Opcoes[opcoes++] = (int.Parse(kv[0]), int.Parse(kv[1]));
            }
            Game.Inventory.Items[2] = item;
            var janela = new UI.ItemInfoWindow();
            raiz.AddChild(janela);
            janela.ShowItem(item.ItemId, item, false);
            if (_args.ContainsKey("abrirslot"))
                Callable.From(() =>
                {
                    foreach (var no in janela.FindChildren("*", "Button", true, false))
                        if (no is Button botao && !botao.Disabled && botao.Icon != null)
                        {
                            botao.EmitSignal(BaseButton.SignalName.Pressed);
                            return;
                        }
                }).CallDeferred();
            // Logs the first four description lines joined by " | ". The 0..4 range needs at least
            // four lines in the description.
            Core.Log.Info("[previaitem] " + UI.InventoryWindow.ItemDescriptionBbcode(item.ItemId, item).Split('\n')[0..4].Aggregate((a, b) => a + " | " + b));
            if (_args.TryGetValue("shot", out _shotPath))
                _shotFrame = _args.TryGetValue("frames", out var nq) ? int.Parse(nq) : 60;
            return true;
        }
        if (_args.TryGetValue("dumptex", out var dt))
        {
            foreach (var nome in dt.Split(','))
            {
                var img = Resources.ResourceCache.GetImage(nome.Replace('/', '\\'));
                Core.Log.Info("[dumptex] " + nome + ": " + (img == null ? "nao encontrada" : $"{img.GetWidth()}x{img.GetHeight()} {img.GetFormat()}"));
                img?.SavePng(ProjectSettings.GlobalizePath("res://screenshots/tex_" + Path.GetFileNameWithoutExtension(nome) + ".png"));
            }
            GetTree().Quit();
            return true;
        }
        if (_args.TryGetValue("susanooshot", out var ss))
        {
            // A fixed camera looks at a point 3 units up, from the front by default or from the
            // side or top when asked.
            var cam = new Camera3D { Current = true, Fov = 40f };
            AddChild(cam);
            var susanoo = new Render.SusanooVisual();
            AddChild(susanoo);
            cam.Position = ss switch
            {
                "side" => new Vector3(16f, 3.5f, 0f),
                "top" => new Vector3(0f, 14f, 9f),
                _ => new Vector3(0f, 3.5f, 16f),
            };
            cam.LookAt(new Vector3(0f, 3f, 0f));
            // Each frame the visual follows the origin with a fixed 1/60 step. IsInstanceValid
            // stops the call once the node has been freed.
            GetTree().ProcessFrame += () =>
            {
                if (GodotObject.IsInstanceValid(susanoo)) susanoo.Follow(Vector3.Zero, 0f, 1.0 / 60);
            };
            if (_args.TryGetValue("shot", out _shotPath))
                _shotFrame = _args.TryGetValue("frames", out var nq) ? int.Parse(nq) : 30;
            return true;
        }
        if (_args.TryGetValue("vfsfind", out var vf))
        {
            var sb = new StringBuilder();
            // Matches the argument, ignoring case, against both the stored name and its disk-path
            // form. The disk paths go to "vfsout", or to vfsfind.txt.
            foreach (var grf in Resources.Vfs.Grfs)
                foreach (var nome in grf.Names)
                    if (nome.Contains(vf, StringComparison.OrdinalIgnoreCase) || Core.Enc.ToDiskPath(nome).Contains(vf, StringComparison.OrdinalIgnoreCase))
                        sb.AppendLine(Core.Enc.ToDiskPath(nome));
            File.WriteAllText(_args.GetValueOrDefault("vfsout", "vfsfind.txt"), sb.ToString());
            GetTree().Quit();
            return true;
        }
        if (_args.TryGetValue("vfsdump", out var vd))
        {
            var pasta = _args.GetValueOrDefault("vfsout", ".");
            Directory.CreateDirectory(pasta);
            foreach (var nome in vd.Split(','))
            {
                // "{ui}" is replaced by the UI folder before reading. Backslashes are turned into
                // slashes so GetFileName finds the bare file name on any system, and files are
                // written flat into the output folder.
                var dados = Resources.Vfs.Read(nome.Replace("{ui}", UI.LoginScreen.UiDir));
                Core.Log.Info("[vfsdump] " + nome + ": " + (dados != null ? dados.Length + " bytes" : "nao encontrado"));
                if (dados != null) File.WriteAllBytes(Path.Combine(pasta, Path.GetFileName(nome.Replace('\\', '/'))), dados);
            }
            GetTree().Quit();
            return true;
        }
        if (_args.TryGetValue("grfextract", out var grfNome))
        {
            // The archive is matched by file name only, ignoring case. When none matches, the loop
            // runs over an empty list and the log reports zero for every count.
            var grf = Resources.Vfs.Grfs.FirstOrDefault(g => Path.GetFileName(g.FilePath).Equals(grfNome, StringComparison.OrdinalIgnoreCase));
            var pasta = _args.GetValueOrDefault("vfsout", ".");
            int gravados = 0, existiam = 0, falharam = 0;
            foreach (var nome in grf?.Names ?? Enumerable.Empty<string>())
            {
                var destino = Path.Combine(pasta, Core.Enc.ToDiskPath(nome));
                // Files already on disk are counted and skipped, so an interrupted extraction can
                // be run again and continues where it stopped.
                if (File.Exists(destino))
                {
                    existiam++;
                    continue;
                }
                try
                {
                    var dados = grf.Read(nome);
                    if (dados == null)
                    {
                        falharam++;
                        continue;
                    }
                    Directory.CreateDirectory(Path.GetDirectoryName(destino));
                    File.WriteAllBytes(destino, dados);
                    gravados++;
                }
                catch (Exception e)
                {
                    falharam++;
                    Core.Log.Warn("extrair " + nome + ": " + e.Message);
                }
            }
            Core.Log.Info($"[grfextract] {grfNome}: {gravados} gravados, {existiam} ja existiam, {falharam} falharam");
            GetTree().Quit();
            return true;
        }
        if (_args.ContainsKey("renomeararquivos"))
        {
            // Blocks the main thread until the renaming task ends. Quit runs only after that.
            Task.Run(() => Resources.FileRenamer.Run(Core.ClientConfig.ClientPath)).Wait();
            GetTree().Quit();
            return true;
        }
        if (_args.TryGetValue("listarmodelos", out var mapa))
        {
            var rswDados = Resources.Vfs.Read("data\\" + mapa + ".rsw");
            var rsw = rswDados == null ? null : Formats.Rsw.Load(rswDados);
            if (rsw == null)
            {
                Core.Log.Warn("mapa " + mapa + " nao encontrado");
                GetTree().Quit();
                return true;
            }
            // Model indices are grouped by their disk file name, ignoring case, so the report can
            // list how often each model is placed.
            var porArquivo = new SortedDictionary<string, List<int>>(StringComparer.OrdinalIgnoreCase);
            for (int n = 0; n < rsw.Models.Count; n++)
            {
                var arquivo = Resources.FileNames.DiskPath(rsw.Models[n].File, false);
                if (!porArquivo.TryGetValue(arquivo, out var lista)) porArquivo[arquivo] = lista = new List<int>();
                lista.Add(n);
            }
            // The argument has the form "x,y,radius". A model is listed when its cell lies inside
            // the square of that radius around x,y.
            if (_args.TryGetValue("perto", out var perto))
            {
                var gndDados = Resources.Vfs.Read("data\\" + mapa + ".gnd");
                var gnd = gndDados == null ? null : Formats.Gnd.Load(gndDados);
                if (gnd != null)
                {
                    var pp = perto.Split(',');
                    int px = int.Parse(pp[0]);
                    int py = int.Parse(pp[1]);
                    int raio = int.Parse(pp[2]);
                    for (int n = 0; n < rsw.Models.Count; n++)
                    {
                        var pos = rsw.Models[n].Position;
                        // Cell coordinates are the model position plus the ground size. The int
                        // cast truncates toward zero, so with width 200 a model at X -50.3 lands
                        // in cell 149.
                        int celX = (int)(pos.X + gnd.Width);
                        int celY = (int)(pos.Z + gnd.Height);
                        if (Math.Abs(celX - px) <= raio && Math.Abs(celY - py) <= raio)
                            Core.Log.Info($"  perto: #{n} {Resources.FileNames.DiskPath(rsw.Models[n].File, false)} celula {celX},{celY} escala {rsw.Models[n].Scale.X:0.00}");
                    }
                }
            }
            Core.Log.Info($"[{mapa}] {rsw.Models.Count} modelos plantados, {porArquivo.Count} arquivos diferentes:");
            // Files are listed most-placed first. Each shows the first placement's position and
            // scale and up to 12 indices, with ",..." marking more.
            foreach (var (arquivo, indices) in porArquivo.OrderByDescending(kv => kv.Value.Count))
            {
                var pos = rsw.Models[indices[0]].Position;
                var primeiro = rsw.Models[indices[0]];
                Core.Log.Info($"  {indices.Count,4}x  {arquivo}   (1o em {pos.X:0},{pos.Y:0},{pos.Z:0}, escala {primeiro.Scale.X:0.00})  indices: "
                    + string.Join(",", indices.Take(12)) + (indices.Count > 12 ? ",..." : ""));
            }
            if (_args.ContainsKey("colunas"))
            {
                var gndDados = Resources.Vfs.Read($"data\\{mapa}.gnd");
                var gnd = gndDados == null ? null : Formats.Gnd.Load(gndDados);
                // Without ground data the width and height count as 0, so cells come straight from
                // the raw positions.
                int largura = gnd?.Width ?? 0;
                int altura = gnd?.Height ?? 0;
                var faixas = new SortedDictionary<int, int>();
                for (int n = 0; n < rsw.Models.Count; n++)
                {
                    var modelo = rsw.Models[n];
                    int celX = (int)(modelo.Position.X + largura);
                    int celY = (int)(modelo.Position.Z + altura);
                    // Counts models per band of 10 cells on X. Cell 137 falls in band 13, printed
                    // as "x 130-139", and each bar is capped at 60 characters.
                    faixas.TryGetValue(celX / 10, out var qtd);
                    faixas[celX / 10] = qtd + 1;
                    if (_args.ContainsKey("todos"))
                        Core.Log.Info($"  #{n,3} {Resources.FileNames.DiskPath(modelo.File, false)} celula {celX},{celY}");
                }
                Core.Log.Info("quantos objetos em cada faixa de 10 celulas no eixo X:");
                foreach (var (faixa, qtd) in faixas)
                    Core.Log.Info($"  x {faixa * 10,3}-{faixa * 10 + 9,3}: {new string('#', Math.Min(60, qtd))} {qtd}");
            }
            GetTree().Quit();
            return true;
        }
        if (_args.TryGetValue("extrairmapa", out var em))
        {
            foreach (var nome in em.Split(',')) Resources.MapExtractor.Extract(nome);
            GetTree().Quit();
            return true;
        }
        if (_args.ContainsKey("grfdiff"))
        {
            // Each other archive is compared with data.grf, and "antes" tells whether it comes
            // before data.grf in the archive list. If data.grf is absent its position is -1, so no
            // archive counts as before and every entry is "novo".
            var dataGrf = Resources.Vfs.Grfs.FirstOrDefault(g => Path.GetFileName(g.FilePath).Equals("data.grf", StringComparison.OrdinalIgnoreCase));
            var resumo = new StringBuilder();
            int posData = Resources.Vfs.Grfs.ToList().IndexOf(dataGrf);
            for (int n = 0; n < Resources.Vfs.Grfs.Count; n++)
            {
                var grf = Resources.Vfs.Grfs[n];
                if (ReferenceEquals(grf, dataGrf)) continue;
                bool antes = n < posData;
                var grupos = new SortedDictionary<string, (int qtd, long bytes)>();
                var lista = new StringBuilder();
                foreach (var nome in grf.Names)
                {
                    bool naData = dataGrf != null && dataGrf.Contains(nome);
                    // Entries that data.grf also holds are skipped for archives placed after it.
                    // For archives before it, a size match counts as "igual" and is dropped, and a
                    // size difference counts as "sobrescreve".
                    if (naData && !antes) continue;
                    var tipo = naData ? (dataGrf.SizeOf(nome) == grf.SizeOf(nome) ? "igual" : "sobrescreve") : "novo";
                    if (tipo == "igual") continue;
                    var partes = Core.Enc.ToDiskPath(nome).Split('\\');
                    // Groups entries by type and by up to their first three folders. The disk path
                    // "data\texture\effect\a.bmp" falls under "data\texture\effect".
                    var chave = tipo + "  " + string.Join("\\", partes.Take(Math.Min(3, partes.Length - 1)));
                    var soma = grupos.GetValueOrDefault(chave);
                    grupos[chave] = (soma.qtd + 1, soma.bytes + grf.SizeOf(nome));
                    lista.AppendLine(tipo + "\t" + Core.Enc.ToDiskPath(nome));
                }
                resumo.AppendLine($"== {Path.GetFileName(grf.FilePath)} ({(antes ? "antes" : "depois")} da data.grf)");
                foreach (var (grupo, total) in grupos.OrderByDescending(kv => kv.Value.bytes))
                    resumo.AppendLine($"{total.qtd,7} {total.bytes / 1048576.0,9:0.0}MB  {grupo}");
                // Each archive gets a full list file, and the summary orders groups by total
                // bytes, largest first.
                File.WriteAllText(_args.GetValueOrDefault("vfsout", ".") + "/" + Path.GetFileName(grf.FilePath) + ".txt", lista.ToString());
            }
            File.WriteAllText(_args.GetValueOrDefault("vfsout", ".") + "/resumo.txt", resumo.ToString());
            GetTree().Quit();
            return true;
        }
        if (_args.TryGetValue("vfsexport", out var ve))
        {
            var pasta = _args.GetValueOrDefault("vfsout", ".");
            bool comPastas = _args.ContainsKey("vfspastas");
            // A leading "@" names a file that lists one path per line. Otherwise the paths are
            // separated by ';'. "vfspastas" keeps the folder structure, and paths not found are
            // only logged.
            var nomes = ve.StartsWith("@") ? File.ReadAllLines(ve.Substring(1)) : ve.Split(';');
            foreach (var nome in nomes)
            {
                if (string.IsNullOrWhiteSpace(nome)) continue;
                var dados = Resources.Vfs.Read(Core.Enc.Ko(nome));
                var destino = Path.Combine(pasta, comPastas ? nome.Replace('\\', '/') : Path.GetFileName(nome.Replace('\\', '/')));
                if (comPastas) Directory.CreateDirectory(Path.GetDirectoryName(destino));
                if (dados != null) File.WriteAllBytes(destino, dados);
                Core.Log.Info("export " + nome + ": " + (dados != null ? dados.Length + " bytes" : "nao achou"));
            }
            GetTree().Quit();
            return true;
        }
        if (_args.TryGetValue("actdump", out var ad))
        {
            // For each action it writes the frame count, and for frame 0 the layer offsets, sprite
            // indices and attach points, to "vfsout" or to actdump.txt.
            var act = Resources.ResourceCache.GetAct(Core.Enc.Ko(ad));
            var sb = new StringBuilder();
            if (act == null)
                sb.AppendLine("nao achou");
            else
                for (int n = 0; n < act.Actions.Count; n++)
                {
                    var quadros = act.Actions[n].Frames;
                    sb.Append($"acao {n}: {quadros.Length} quadros");
                    if (quadros.Length != 0)
                        sb.Append(" | q0: " + string.Join(" ", quadros[0].Layers.Select(l => $"({l.X},{l.Y} spr{l.SprIndex})")) + " attach " + string.Join(" ", quadros[0].AttachPoints));
                    sb.AppendLine();
                }
            File.WriteAllText(_args.GetValueOrDefault("vfsout", "actdump.txt"), sb.ToString());
            GetTree().Quit();
            return true;
        }
        if (_args.TryGetValue("luarun", out var lr))
        {
            // Global names are snapshotted before the files run, so only the globals they add are
            // dumped afterwards.
            var antes = new HashSet<string>();
            foreach (var chave in Data.ClientData.Lua.Globals.Hash.Keys) antes.Add(chave.ToString());
            foreach (var arquivo in lr.Split(',')) Data.ClientData.RunFile(arquivo);
            foreach (var chave in Data.ClientData.Lua.Globals.Hash.Keys)
                if (!antes.Contains(chave.ToString())) Data.ClientData.Dump(chave.ToString(), 400);
            GetTree().Quit();
            return true;
        }
        if (_args.TryGetValue("exportarnomes", out var arqNomes))
        {
            void ExportarNomes()
            {
                var nomes = new SortedDictionary<int, string>();
                foreach (var info in Data.ItemDb.All) nomes[info.Id] = Data.ItemDb.DisplayName(info.Id, true);
                File.WriteAllText(arqNomes, JsonSerializer.Serialize(nomes, new JsonSerializerOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping }));
                Core.Log.Info($"[exportarnomes] {nomes.Count} itens em {arqNomes}");
                GetTree().Quit();
            }
            // If items are still loading, the export waits for Loaded and is deferred to the main
            // thread. Relaxed escaping keeps accented names readable in the JSON, and the
            // dictionary orders items by id.
            if (Data.ItemDb.Ready) ExportarNomes();
            else Data.ItemDb.Loaded += () => Callable.From(() => ExportarNomes()).CallDeferred();
        }
        if (_args.TryGetValue("exportardescricoes", out var arqDescricoes))
        {
            void ExportarDescricoes()
            {
                var itens = new List<object>();
                foreach (var info in Data.ItemDb.All.OrderBy(i => i.Id))
                    itens.Add(new { id = info.Id, nome = Data.ItemDb.DisplayName(info.Id, true), desc = info.Desc.Select(l => Core.Enc.ToDisplay(l ?? "")).ToArray() });
                File.WriteAllText(arqDescricoes, JsonSerializer.Serialize(itens, new JsonSerializerOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping }));
                Core.Log.Info($"[exportardescricoes] {itens.Count} itens em {arqDescricoes}");
                GetTree().Quit();
            }
            if (Data.ItemDb.Ready) ExportarDescricoes();
            else Data.ItemDb.Loaded += () => Callable.From(() => ExportarDescricoes()).CallDeferred();
        }
        if (_args.TryGetValue("luadump", out var ld))
        {
            foreach (var nome in ld.Split(',')) Data.ClientData.Dump(nome, 6);
            GetTree().Quit();
            return true;
        }
        return false;
    }

    /// <summary>
    /// Time spent between two _Process calls and inside one, in milliseconds. Both are updated each
    /// frame.
    /// </summary>
    public static double OutsideMs { get; private set; }
    public static double InsideMs { get; private set; }
    public override void _Notification(int what)
    {
        // Em segundo plano o jogo passa a usar o limite de FPS de fora de foco.
        if (what == Node.NotificationApplicationFocusIn || what == Node.NotificationApplicationFocusOut)
        {
            // Losing focus switches to the background frame limit, and gaining focus restores the
            // normal one. The limit is read again from FpsAgora each time.
            GraphicsSettings.EmSegundoPlano = what == Node.NotificationApplicationFocusOut;
            Engine.MaxFps = GraphicsSettings.FpsAgora;
        }
    }
    /// <summary>
    /// Copies test arguments into static hooks before the client enters the tree. Hooks set with
    /// ContainsKey always receive true or false. Those set through TryGetValue with a field as out
    /// also get null when absent, while the "if (TryGetValue...)" ones change only when the
    /// argument is present.
    /// </summary>
    private void ApplyTestArgs(Game.GameClient game)
    {
        if (_args.TryGetValue("autologin", out var a)) game.AutoLogin = a;
        // The theme is applied again here, without the keep-and-restore of TemaEscolhido done in
        // _Ready.
        if (_args.TryGetValue("tema", out var tm)) UI.UiTheme.Aplicar(tm);
        if (_args.TryGetValue("testlive", out var tl)) UI.TwitchAviso.Teste = tl;
        if (_args.TryGetValue("testplayer", out var tp)) UI.TwitchPlayer.Teste = tp;
        if (_args.TryGetValue("autochar", out var ac)) game.AutoChar = ac;
        UI.CharSelectScreen.TestOpenCreate = _args.ContainsKey("testcriar");
        UI.CharSelectScreen.TestTrocar = _args.ContainsKey("testtrocar");
        UI.CharSelectScreen.TestSemAdiantar = _args.ContainsKey("semadiantar");
        if (_args.TryGetValue("testclasse", out var tcs)) UI.CharSelectScreen.TestCreateClasse = int.Parse(tcs);
        // Only a value containing ':' is read as a list of look numbers. A bare "testcriar" just
        // opens the creation screen.
        if (_args.TryGetValue("testcriar", out var tcl) && tcl.Contains(':'))
            UI.CharSelectScreen.TestCreateLook = System.Array.ConvertAll(tcl.Split(':'), int.Parse);
        if (_args.TryGetValue("pin", out var pin)) game.AutoPin = pin;
        if (_args.TryGetValue("autocreate", out var ct)) game.AutoCreate = ct;
        // ct comes from the "autocreate" lookup above and is null without it, so points apply only
        // together with automatic creation.
        if (_args.TryGetValue("testpontos", out var tpo) && ct != null)
        {
            UI.CharSelectScreen.PontosDeTeste(ct, tpo);
            game.AutoCreateAtributos = System.Array.ConvertAll(tpo.Split(','), int.Parse);
        }
        if (_args.TryGetValue("autoclasse", out var cj)) game.AutoCreateClasse = int.Parse(cj);
        if (_args.TryGetValue("faltatraducao", out var ft)) { Core.Lang.AnotarFaltas = true; WorldScene.TestAbrirTudo = ft; }
        if (_args.TryGetValue("listarusados", out var lu)) { Resources.Vfs.AnotarUsados = true; WorldScene.ListaUsados = lu; }
        UI.Hud.ForcarToque = _args.ContainsKey("toque");
        WorldScene.TestCorrer = _args.ContainsKey("correr");
        WorldScene.AutoTalk = _args.ContainsKey("autotalk");
        UI.NpcDialog.TestAuto = _args.ContainsKey("autotalk") || _args.ContainsKey("npcauto");
        // Must come after the line above, so "npcparar" wins over "autotalk" and "npcauto".
        if (_args.ContainsKey("npcparar")) UI.NpcDialog.TestAuto = false;
        UI.NpcDialog.TestFalso = _args.ContainsKey("npcfalso");
        _args.TryGetValue("fotosalto", out Game.Entity.FotoNoSalto);
        WorldScene.TestFechaLoja = _args.ContainsKey("fechaloja");
        _args.TryGetValue("npc", out WorldScene.TestNpcNome);
        _args.TryGetValue("npc2", out WorldScene.TestNpcNome2);
        _args.TryGetValue("talkmapa2", out WorldScene.TestTalkMapa2);
        _args.TryGetValue("talkmapa", out WorldScene.TestTalkMapa);
        WorldScene.TestSemAvisoDeLoja = _args.ContainsKey("semavisodeloja");
        WorldScene.TestCash = _args.ContainsKey("testcash");
        _args.TryGetValue("testcaptcha", out WorldScene.TestCaptcha);
        UI.Hud.EcoDoChat = _args.ContainsKey("testcash") || _args.ContainsKey("testskill");
        _args.TryGetValue("testbusca", out WorldScene.TestBusca);
        if (_args.TryGetValue("testcompra", out var tcm)) WorldScene.TestCompra = int.Parse(tcm);
        WorldScene.TestRoleta = _args.ContainsKey("testroleta");
        WorldScene.TestColecao = _args.ContainsKey("testcolecao");
        // A single call gives both the flag and the action text for the runes test.
        WorldScene.TestRunas = _args.TryGetValue("testrunas", out WorldScene.TestRunasAcao);
        if (_args.TryGetValue("testitem", out var ti)) WorldScene.TestItem = int.Parse(ti);
        if (_args.TryGetValue("testskill", out var sk)) WorldScene.TestSkill = int.Parse(sk);
        if (_args.TryGetValue("skilldist", out var skd)) WorldScene.TestSkillDist = int.Parse(skd);
        _args.TryGetValue("testonda", out WorldScene.TestOnda);
        if (_args.TryGetValue("serie", out var tsr)) WorldScene.TestSerie = double.Parse(tsr, System.Globalization.CultureInfo.InvariantCulture);
        _args.TryGetValue("fxshot", out Effects.EffectManager.DepurarFoto);
        _args.TryGetValue("fxshotde", out Effects.EffectManager.DepurarFotoDe);
        WorldScene.TestVerEquip = _args.ContainsKey("testverequip");
        WorldScene.TestSeguir = _args.ContainsKey("testseguir");
        WorldScene.TestMonstroInfo = _args.ContainsKey("testmonstroinfo");
        UI.LaphineWindow.TestAuto = _args.ContainsKey("testlaphine");
        UI.GradeWindow.TestAuto = _args.ContainsKey("testgrau");
        WorldScene.TestPresenca = _args.ContainsKey("testpresenca");
        _args.TryGetValue("listar", out WorldScene.TestListar);
        WorldScene.TestPegar = _args.ContainsKey("testpegar");
        _args.TryGetValue("testcargo", out WorldScene.TestCargo);
        if (_args.TryGetValue("testlink", out var tlk)) WorldScene.TestLink = int.Parse(tlk);
        if (_args.TryGetValue("testiteminfo", out var tii)) WorldScene.TestItemInfo = int.Parse(tii); // abre a janela do item pelo id
        if (_args.TryGetValue("testdica", out var tdi)) WorldScene.TestDica = int.Parse(tdi);
        _args.TryGetValue("testpesca", out WorldScene.TestPesca);
        UI.PescaPuxa.TesteAutoPuxar = _args.ContainsKey("pescaauto");
        if (_args.TryGetValue("opencharem", out var ocm)) WorldScene.TestOpenCharEm = double.Parse(ocm, System.Globalization.CultureInfo.InvariantCulture);
        if (_args.TryGetValue("assistente", out var ass)) WorldScene.TestAssistenteAba = int.Parse(ass); // aba do painel do assistente
        if (_args.TryGetValue("ratesauto", out var radm)) UI.RatesWindow.TestEscolha = int.Parse(radm);
        if (_args.TryGetValue("cashteste", out var ashm)) UI.CashShopWindow.Teste = int.Parse(ashm);
        if (_args.TryGetValue("cashaba", out var abam)) UI.CashShopWindow.TesteAba = int.Parse(abam);
        if (_args.TryGetValue("altqaba", out var atqm)) UI.CharacterWindow.TesteAba = int.Parse(atqm);
        if (_args.TryGetValue("mercadoaba", out var aboam)) UI.MercadoWindow.TesteAba = int.Parse(aboam);
        if (_args.TryGetValue("mercadovender", out var boda)) UI.MercadoWindow.TesteVender = boda;
        if (_args.TryGetValue("presencateste", out var prsm)) UI.PresencaWindow.Teste = int.Parse(prsm);
        if (_args.TryGetValue("estilistaaba", out var esam)) UI.EstilistaWindow.TestAba = int.Parse(esam);
        _args.TryGetValue("estilistaauto", out UI.EstilistaWindow.TestResposta);
        if (_args.TryGetValue("testenchant", out var encm)) WorldScene.TestEnchant = long.Parse(encm);
        if (_args.TryGetValue("npctexto", out var ntx)) // respostas do NPC em sequencia, separadas por virgula
            foreach (var p in ntx.Split(',')) UI.NpcDialog.TestTextos.Enqueue(p);
        _args.TryGetValue("doacaoauto", out UI.DoacaoWindow.TesteResposta);
        _args.TryGetValue("doacaotela", out UI.DoacaoWindow.TesteTela);
        if (_args.TryGetValue("npcmenu", out var nm)) // a 1a escolha vai ja, as seguintes ficam na fila (?npcmenu=6,1,1)
        {
            var p = nm.Split(',');
            UI.NpcDialog.TestEscolha = int.Parse(p[0]);
            for (int i = 1; i < p.Length; i++) UI.NpcDialog.TestEscolhasSeguintes.Enqueue(int.Parse(p[i]));
        }
        _args.TryGetValue("weather", out WorldScene.TestWeather);
        WorldScene.TestStrike = _args.ContainsKey("strike");
        WorldScene.TestOpenSkills = _args.ContainsKey("openskills");
        // Keeps a non-null string in TestAgencia when the argument is present.
        if (_args.TryGetValue("agencia", out var ag)) WorldScene.TestAgencia = ag ?? "";
        _args.TryGetValue("extras", out WorldScene.TestExtras);
        WorldScene.EditarMapa = _args.ContainsKey("editarmapa");
        WorldScene.EditarMonstro = _args.ContainsKey("editarmonstro");
        WorldScene.TestOpenSettings = _args.ContainsKey("opensettings");
        WorldScene.TestSemModelos = _args.ContainsKey("semmodelos");
        if (_args.TryGetValue("trocar", out var tr)) WorldScene.TestTrocar = tr.Split(',');
        WorldScene.TestApanhar = _args.ContainsKey("apanhar");
        if (_args.TryGetValue("segurar", out var sg)) WorldScene.TestSegurar = int.Parse(sg);
        if (_args.ContainsKey("classico")) Core.GraphicsSettings.ModoClassico = true;
        if (_args.ContainsKey("compacta")) UI.JanelaBasica.Compacta = true;
        if (_args.ContainsKey("ultraleve")) Core.GraphicsSettings.ApplyPreset(0);
        WorldScene.TestSemEntidades = _args.ContainsKey("sementidades");
        // "opensettings" works both as a flag above and, with a number, as the group to open.
        if (_args.TryGetValue("opensettings", out var ocf) && int.TryParse(ocf, out var ocv)) WorldScene.TestSettingsGrupo = ocv;
        if (_args.TryGetValue("testmemorial", out var tmm)) WorldScene.TestMemorial = tmm.Replace("_", " ");
        if (_args.TryGetValue("testprevia", out var tpr)) WorldScene.TestPrevia = int.Parse(tpr);
        WorldScene.TestCaptura = _args.ContainsKey("testcaptura");
        UI.MemorialWindow.TesteDestruir = _args.ContainsKey("destruirinst");
        if (_args.TryGetValue("openinst", out var oif)) WorldScene.TestOpenInstancias = oif ?? "";
        // A non-numeric value opens tab 0.
        if (_args.TryGetValue("openteclas", out var otm)) WorldScene.TestOpenTeclas = int.TryParse(otm, out var otv) ? otv : 0;
        WorldScene.TestOpenChar = _args.ContainsKey("openchar");
        WorldScene.TestSemLogueGanhe = _args.ContainsKey("semlogue");
        WorldScene.TestAbrirCarrinho = _args.ContainsKey("abrircarrinho");
        if (_args.TryGetValue("mostrarequip", out var ome)) WorldScene.TestMostrarEquip = int.Parse(ome);
        _args.TryGetValue("raisestat", out WorldScene.TestRaiseStat);
        _args.TryGetValue("shop", out UI.ShopWindow.TestAuto);
        if (_args.TryGetValue("escalacorpo", out var ec))
        {
            // The female height factor is 0.89 of the male one, so 1.2 gives 1.2 by 1.068.
            var s = float.Parse(ec, System.Globalization.CultureInfo.InvariantCulture);
            Data.CustomJobs.MaleScale = new Godot.Vector2(s, s);
            Data.CustomJobs.FemaleScale = new Godot.Vector2(s, s * 0.89f);
        }
        if (_args.TryGetValue("escalacabeca", out var ek)) Data.CustomJobs.HeadSize = float.Parse(ek, System.Globalization.CultureInfo.InvariantCulture);
        if (_args.TryGetValue("luzes", out var lz)) Core.GraphicsSettings.LuzesDoMapa = lz != "0";
        if (_args.TryGetValue("mapacinza", out var ms)) Core.GraphicsSettings.MapaCinza = ms != "0";
        if (_args.TryGetValue("semobjetos", out var so)) Core.GraphicsSettings.EscondeObjetos = so != "0";
        if (_args.TryGetValue("hora", out var hr)) World.CicloDia.Fixa = float.Parse(hr, System.Globalization.CultureInfo.InvariantCulture);
        if (_args.TryGetValue("ciclo", out var cd)) Core.GraphicsSettings.CicloDiaNoite = cd != "0";
        _args.TryGetValue("say", out WorldScene.TestSay);
        _args.TryGetValue("repetir", out WorldScene.TestRepetir);
        _args.TryGetValue("texdump", out WorldScene.TestTexDump);
        _args.TryGetValue("texwarps", out WorldScene.TestTexWarps);
        if (_args.ContainsKey("semeconomia")) Render.SpriteTextures.Economia = false;
        if (_args.TryGetValue("spritemode", out var spm)) Core.GraphicsSettings.SetSpriteSmoothing(int.Parse(spm));
        if (_args.TryGetValue("openemotes", out var oem)) WorldScene.TestOpenEmotes = int.Parse(oem);
        if (_args.TryGetValue("testemote", out var tem)) WorldScene.TestEmote = int.Parse(tem);
        _args.TryGetValue("testfx", out WorldScene.TestFx);
        _args.TryGetValue("walkto", out WorldScene.TestWalkTo);
        if (_args.ContainsKey("diag")) Core.Log.Diag = true;
        if (_args.ContainsKey("semparargolpe")) Game.Entity.TesteSemPararGolpe = true;
        if (_args.ContainsKey("sempremover")) WorldScene.TesteSemPreMover = true;
        // Comes after "sempremover", so when both are given pre-moving stays on.
        if (_args.ContainsKey("premover"))    WorldScene.TesteSemPreMover = false;
        if (_args.TryGetValue("cliques", out var cq)) WorldScene.TestCliques = cq; // "x,y;x,y"
        // Todos os pacotes enviados chegam ao servidor N ms depois.
        if (_args.TryGetValue("atrasorede", out var atr)) Net.NetClient.AtrasoTesteMs = int.Parse(atr);
        _args.TryGetValue("infoskill", out WorldScene.TestInfoSkill);
        // Any value starting with "omb" selects style 1, and anything else selects style 0.
        if (_args.TryGetValue("camera", out var camst)) Core.GraphicsSettings.CameraStyle = camst.StartsWith("omb") ? 1 : 0;
        WorldScene.TestBackToChar = _args.ContainsKey("backtochar");
        WorldScene.TestAttackNearest = _args.ContainsKey("attacknearest");
        if (_args.TryGetValue("atacardist", out var adm)) WorldScene.TestAtaqueDist = int.Parse(adm);
        WorldScene.TestVend = _args.ContainsKey("testvend");
        if (_args.TryGetValue("camdist", out var cdm)) World.CameraRig.TestDistance = float.Parse(cdm, System.Globalization.CultureInfo.InvariantCulture); // distancia da camera do mundo
        WorldScene.TestStorage = _args.ContainsKey("teststorage");
        WorldScene.TestAutoTrade = _args.ContainsKey("autotrade");
        if (_args.ContainsKey("autoyes")) UI.ConfirmDialog.AutoAnswer = true; // responde SIM em toda confirmacao sozinha
        // Applied at once when the graphics manager already exists, so the colour filter shows
        // without waiting for another settings change.
        if (_args.TryGetValue("daltonismo", out var dlt)) { Core.GraphicsSettings.Daltonismo = int.Parse(dlt); Render.GraphicsManager.Instance?.Apply(); }
        if (_args.ContainsKey("openmail")) WorldScene.TestOpenMail = true;
        WorldScene.TestOpenAmigos = _args.ContainsKey("openamigos");
        WorldScene.TestOpenGuilda = _args.ContainsKey("openguilda");
        WorldScene.TestTroca = _args.ContainsKey("testtroca");
        // A non-numeric value counts as 1.
        if (_args.TryGetValue("testlote2", out var tl2)) WorldScene.TestLote2 = int.TryParse(tl2, out var tl2v) ? tl2v : 1;
        // Reading mail implies opening the mailbox, so both hooks are set.
        if (_args.ContainsKey("lercorreio")) { WorldScene.TestOpenMail = true; WorldScene.TestLerMail = true; }
        WorldScene.TestNumbers = _args.ContainsKey("testnumbers");
        WorldScene.TestWorldMap = _args.ContainsKey("worldmap");
        _args.TryGetValue("dumpmapa", out WorldScene.TestDumpMapa);
        WorldScene.TestDie = _args.ContainsKey("testdie");
        _args.TryGetValue("testparty", out WorldScene.TestParty);
        _args.TryGetValue("testsocial", out WorldScene.TestSocial);
        _args.TryGetValue("testguild", out WorldScene.TestGuild);
        if (_args.TryGetValue("guildaaba", out var gab))
            UI.GuildWindow.TesteAba = int.Parse(gab);
        if (_args.TryGetValue("castelotp", out var ctp)) WorldScene.TestCasteloTp = int.Parse(ctp);
        _args.TryGetValue("testroom", out WorldScene.TestRoom);
        WorldScene.TestRefine = _args.ContainsKey("testrefine");
        WorldScene.TestCard = _args.ContainsKey("testcard");
        WorldScene.TestQuest = _args.ContainsKey("testquest");
        WorldScene.TestAchievements = _args.ContainsKey("testach");
        WorldScene.TestMark = _args.ContainsKey("testmark");
        WorldScene.TestStates = _args.ContainsKey("teststates");
        WorldScene.TestPhoto = _args.ContainsKey("testphoto");
        WorldScene.TestSemHud = _args.ContainsKey("semhud");
        WorldScene.TestMedirHud = _args.ContainsKey("medirhud");
        WorldScene.TestMedirQuadro = _args.ContainsKey("medirquadro");
        WorldScene.TestMedirAndando = _args.ContainsKey("medirandando");
        WorldScene.TestBonusEquip = _args.ContainsKey("bonusequip");
        WorldScene.TestAbrirMapa = _args.ContainsKey("abrirmapa");
        UI.PainelEmCache.Desligado = _args.ContainsKey("semcache");
        WorldScene.TestHelp = _args.ContainsKey("testhelp");
        WorldScene.TestMenu = _args.ContainsKey("testmenu");
        _args.TryGetValue("uishots", out WorldScene.UiShotsDir);
        if (_args.TryGetValue("testconfig", out var tcf)) UI.SettingsWindow.TesteAba = int.Parse(tcf);
        UI.Toasts.Teste = _args.ContainsKey("testavisos");
        if (_args.TryGetValue("soak", out var soak)) WorldScene.SoakMinutes = double.Parse(soak, System.Globalization.CultureInfo.InvariantCulture);
        if (_args.TryGetValue("testcompanion", out var tco)) WorldScene.TestCompanion = int.Parse(tco);
        _args.TryGetValue("tradewith", out WorldScene.TestTradeWith);
        if (_args.TryGetValue("cornick", out var cnk)) UI.CorNickWindow.TesteCor = cnk;
        if (_args.TryGetValue("useitem", out var ui1)) WorldScene.TestUseItem = int.Parse(ui1);
        if (_args.TryGetValue("abrirroupa", out var abr)) WorldScene.TestAbrirRoupa = abr;
        // Comes after "abrirroupa", so "abrircores" replaces any outfit value with "#cores".
        if (_args.ContainsKey("abrircores")) WorldScene.TestAbrirRoupa = "#cores";
        if (_args.TryGetValue("coresdir", out var cdr)) UI.CoresWindow.TesteDir = int.Parse(cdr);
        UI.CoresWindow.TesteDestaque = _args.ContainsKey("coresdestaque");
        _args.TryGetValue("corespintar", out UI.CoresWindow.TestePintar);
        UI.CoresWindow.TesteSalvar = _args.ContainsKey("coressalvar");
        if (_args.TryGetValue("vendcurrency", out var vcr)) WorldScene.TestVendCurrency = int.Parse(vcr);
        _args.TryGetValue("equip", out WorldScene.TestEquip);
        _args.TryGetValue("pose", out WorldScene.TestPose);
        if (_args.ContainsKey("reentry")) WorldScene.TestReentryStage = 1;
        UI.Hud.TestAbrirEmotes = _args.ContainsKey("openemotes");
        if (_args.TryGetValue("mapahd", out var mhd)) Core.GraphicsSettings.MapasHd = mhd != "0";
        if (_args.TryGetValue("uiscale", out var uism)) UI.UiTheme.SetScale(float.Parse(uism, System.Globalization.CultureInfo.InvariantCulture));
        WorldScene.TestOpenInventory = _args.ContainsKey("openinv");
        WorldScene.TestOpenQuests = _args.ContainsKey("openquests");
        // A value that does not parse leaves TestQuestSel at 0.
        if (_args.TryGetValue("questsel", out var qsl)) uint.TryParse(qsl, out WorldScene.TestQuestSel);
        _args.TryGetValue("invsearch", out WorldScene.TestInvSearch);
        _args.TryGetValue("infoitem", out WorldScene.TestInfoItem);
        _args.TryGetValue("skillup", out WorldScene.TestSkillUp);
        _args.TryGetValue("useskill", out WorldScene.TestUseSkill);
        _args.TryGetValue("lgpmira", out WorldScene.TestLgpMira);
        _args.TryGetValue("andarteclado", out WorldScene.TestAndarTeclado);
        UI.TeclasWindow.TestRolarFim = _args.ContainsKey("teclasfim");
        UI.ChatBox.TestTab = _args.ContainsKey("testtab");              // 12 s depois de carregar, aperta Tab no chat
        // The chat box may not exist after 12 seconds, and in that case the test only logs that it
        // was not found.
        if (UI.ChatBox.TestTab) GetTree().CreateTimer(12).Timeout += () =>
        {
            if (GodotObject.IsInstanceValid(UI.ChatBox.Atual)) UI.ChatBox.Atual.TesteDoTab();
            else Core.Log.Info("[testtab] chat nao achado");
        };
        _args.TryGetValue("guardadll", out Net.Guarda.TestDll);
        UI.Hud.TestReviver = _args.ContainsKey("reviver");
        if (_args.TryGetValue("guardarelogio", out var grg)) Net.Guarda.TestRelogio = double.Parse(grg, System.Globalization.CultureInfo.InvariantCulture);
        if (_args.TryGetValue("host", out var th)) Core.ClientConfig.LoginHost = th; // login: aponta para outro servidor
    }

    public override void _ExitTree()
    {
        // Saves the translation cache and stops the background services when the node leaves the
        // tree at shutdown.
        Core.Translator.SaveCache();
        CrashReport.Stop();
        Core.DiscordPresenca.Encerrar();
        Render.IaAnime.Parar();
        long ampliados = Render.SpriteTextures.Ampliados;
        // Average upscaling time is ticks * 1000 / Frequency / count. 2,000,000 ticks at
        // 10,000,000 per second over 100 sprites gives 2.00 ms each.
        if (Prof.On && ampliados > 0)
            Core.Log.Info($"[perf] sprites ampliados: {ampliados}, media {Render.SpriteTextures.TicksAmpliando * 1000.0 / Stopwatch.Frequency / ampliados:0.00} ms cada");
    }

    /// <summary>Mede quanto do quadro vai em scripts, no desenho e na espera.</summary>
    private void LigarEtapas()
    {
        // At the start of each process step, the previous frame is split into scripts (start to
        // pre-draw), drawing (pre-draw to post-draw) and waiting (post-draw to now). The check on
        // _tPosDesenho skips the frame before any draw has been timed.
        GetTree().ProcessFrame += () =>
        {
            long agora = Stopwatch.GetTimestamp();
            if (_tPosDesenho != 0)
            {
                _msScripts = Stopwatch.GetElapsedTime(_tInicio, _tPreDesenho).TotalMilliseconds;
                _msDesenho = Stopwatch.GetElapsedTime(_tPreDesenho, _tPosDesenho).TotalMilliseconds;
                _msEspera = Stopwatch.GetElapsedTime(_tPosDesenho, agora).TotalMilliseconds;
            }
            _tInicio = agora;
        };
        RenderingServer.FramePreDraw += () => _tPreDesenho = Stopwatch.GetTimestamp();
        RenderingServer.FramePostDraw += () => _tPosDesenho = Stopwatch.GetTimestamp();
    }

    /// <summary>
    /// Must match the field order and sizes of the Win32 MSG structure that PeekMessageW fills,
    /// with the cursor point as X and Y.
    /// </summary>
    private struct Msg
    {
        public nint Hwnd;
        public uint Message;
        public nint WParam;
        public nint LParam;
        public uint Time;
        public int X;
        public int Y;
    }

    [DllImport("user32.dll", EntryPoint = "PeekMessageW")]
    private static extern bool PeekMessage(out Msg msg, nint hwnd, uint filtroMin, uint filtroMax, uint remover);
    [DllImport("user32.dll", EntryPoint = "TranslateMessage")]
    private static extern bool TranslateMessage(ref Msg msg);
    [DllImport("user32.dll", EntryPoint = "DispatchMessageW")]
    private static extern nint DispatchMessage(ref Msg msg);

    /// <summary>Atende ate <paramref name="maximo"/> mensagens pendentes da fila do Windows.</summary>
    private static void EsvaziarFilaDoWindows(int maximo)
    {
        // PM_REMOVE takes each message off the queue, so the loop ends when the queue is empty or
        // maximo is reached. Any failure of the native calls is swallowed so the frame still goes
        // on.
        const uint PmRemove = 1;
        try
        {
            int i = 0;
            Msg msg;
            while (i < maximo && PeekMessage(out msg, IntPtr.Zero, 0, 0, PmRemove))
            {
                TranslateMessage(ref msg);
                DispatchMessage(ref msg);
                i++;
            }
        }
        catch { }
    }

    public override void _Process(double delta)
    {
        // Besides the watcher, this state picks how many Windows messages to drain this frame.
        var estado = DisplayServer.WindowGetMode() == DisplayServer.WindowMode.Minimized ? "minimizada"
            : DisplayServer.WindowIsFocused() ? "focada" : "segundo plano";
        Core.Vigia.ComecoDoQuadro(estado, Session.MapName);
        // No Windows atende a fila de mensagens a cada quadro: ate 32 com a janela focada, 200 fora dela.
        if (OperatingSystem.IsWindows()) EsvaziarFilaDoWindows(estado == "focada" ? 32 : 200);

        // IaAnime receives the engine's measured frames per second every frame.
        Render.IaAnime.Fps = (float)Engine.GetFramesPerSecond();

        // A frame over 12.5 ms is logged as slow, but only once 600 frames have passed. The first
        // slow frame turns on render-time measurement and the phase hooks, so those numbers fill
        // in from later frames.
        if (Prof.On && delta > 0.0125 && _frames > 600)
        {
            var rid = GetViewport().GetViewportRid();
            if (!_medindoRender) { RenderingServer.ViewportSetMeasureRenderTime(rid, true); _medindoRender = true; LigarEtapas(); }
            Core.Log.Info($"[lento] {delta * 1000:0}ms | secoes: {Prof.LastFrame()} | gc {GC.CollectionCount(0)}/{GC.CollectionCount(1)}/{GC.CollectionCount(2)} | " +
                $"render cpu {RenderingServer.ViewportGetMeasuredRenderTimeCpu(rid):0.0}ms gpu {RenderingServer.ViewportGetMeasuredRenderTimeGpu(rid):0.0}ms preparo {RenderingServer.GetFrameSetupTimeCpu():0.0}ms" +
                $" | etapas do quadro anterior: scripts {_msScripts:0.0}ms desenho {_msDesenho:0.0}ms espera {_msEspera:0.0}ms");
        }
        Prof.EndFrame();

        var t0 = Stopwatch.GetTimestamp();
        // OutsideMs covers the time from the end of the previous _Process to now. On the first
        // frame _last is still zero, so it is skipped.
        if (_last != 0) OutsideMs = Stopwatch.GetElapsedTime(_last, t0).TotalMilliseconds;
        _frames++;
        // Every 30 frames, with "perf", the worst frame since the last report is printed and then
        // reset.
        if (_args.ContainsKey("perf") && _frames % 30 == 0)
        {
            var pior = _worstFrame; _worstFrame = 0;
            Core.Log.Info($"[perf] fps {Engine.GetFramesPerSecond():0} process {Performance.GetMonitor(Performance.Monitor.TimeProcess) * 1000:0.0}ms " +
                $"pior {pior * 1000:0}ms gc {GC.CollectionCount(0)}/{GC.CollectionCount(1)}/{GC.CollectionCount(2)} alloc {GC.GetTotalAllocatedBytes() / 1048576}MB draws {Performance.GetMonitor(Performance.Monitor.RenderTotalDrawCallsInFrame):0} " +
                $"objs {Performance.GetMonitor(Performance.Monitor.RenderTotalObjectsInFrame):0} nodes {Performance.GetMonitor(Performance.Monitor.ObjectNodeCount):0} " +
                $"vram {Performance.GetMonitor(Performance.Monitor.RenderVideoMemUsed) / 1048576.0:0}MB | {Prof.Report(30)}");
            Core.Log.Info("[aloc] " + Prof.ReportAloc(30));
        }
        // Every 300 frames, with "memlog", it logs process, heap, engine and video memory together
        // with the cache summaries.
        if (_args.ContainsKey("memlog") && _frames % 300 == 0)
        {
            using var proc = System.Diagnostics.Process.GetCurrentProcess();
            Core.Log.Info($"[memoria] processo {proc.PrivateMemorySize64 / 1048576}MB conjunto {proc.WorkingSet64 / 1048576}MB gc {GC.GetTotalMemory(false) / 1048576}MB " +
                $"godot {OS.GetStaticMemoryUsage() / 1048576}MB vram {Performance.GetMonitor(Performance.Monitor.RenderVideoMemUsed) / 1048576.0:0}MB " +
                $"tex {Performance.GetMonitor(Performance.Monitor.RenderTextureMemUsed) / 1048576.0:0}MB | {Render.SpriteTextures.Resumo()} | {Resources.ResourceCache.Resumo()}");
        }
        _worstFrame = Math.Max(_worstFrame, delta);
        _last = Stopwatch.GetTimestamp();
        // InsideMs covers this call from t0, so OutsideMs plus InsideMs spans one full frame.
        InsideMs = Stopwatch.GetElapsedTime(t0, _last).TotalMilliseconds;
        _titleTimer -= delta;
        if (_titleTimer <= 0)
        {
            // Refreshed every half second. FPS and the map's display name appear only while
            // Prof.On is set.
            _titleTimer = 0.5;
            var m = Game.Session.MapName;
            var cena = string.IsNullOrEmpty(m) ? "" : "  |  " + Data.MapNames.Display(m);
            GetWindow().Title = Prof.On ? $"{NomeDoJogo}  |  {Engine.GetFramesPerSecond():0} FPS{cena}" : NomeDoJogo;
        }
        // With "shotevery", intermediate screenshots are saved every N frames before the final
        // one, starting at "shotfrom" when given. Every ".png" in the path becomes a
        // frame-numbered name, so "a.png" becomes "a_0060.png".
        if (_shotFrame >= 0 && _args.TryGetValue("shotevery", out var shEvery) && _frames % int.Parse(shEvery) == 0 && _frames < _shotFrame
            && (!_args.TryGetValue("shotfrom", out var shFrom) || _frames >= int.Parse(shFrom)))
            GetViewport().GetTexture().GetImage().SavePng(_shotPath.Replace(".png", $"_{_frames:0000}.png"));
        // For the 11 frames from shotFrame-150 to shotFrame-140 the mouse is warped and a motion
        // event is injected. With shotFrame 300 this covers frames 150 to 160.
        if (_shotFrame >= 0 && _args.TryGetValue("mouseem", out var mousem) && _frames >= _shotFrame - 150 && _frames <= _shotFrame - 140)
        {
            var p = mousem.Split(',');
            var v = new Vector2(float.Parse(p[0], System.Globalization.CultureInfo.InvariantCulture), float.Parse(p[1], System.Globalization.CultureInfo.InvariantCulture));
            v.X += _frames % 2; // o parado nao repinta, empurra 1 px para o evento chegar
            GetViewport().WarpMouse(v);
            var ev = new InputEventMouseMotion { Position = v, GlobalPosition = v, Relative = new Vector2(1, 0) };
            Input.ParseInputEvent(ev);
        }
        // Saves the final screenshot and quits on the exact frame. "frames" therefore sets how
        // long the scene runs before the capture.
        if (_shotFrame >= 0 && _frames == _shotFrame) { GetViewport().GetTexture().GetImage().SavePng(_shotPath); Core.Log.Info("Screenshot salvo em " + _shotPath); GetTree().Quit(); }
    }
}
