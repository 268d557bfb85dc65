/*
 * Scripted in-game tests and diagnostics for the world scene, all advanced by per-frame ticks with
 * a `dt` in seconds: timed clicks and walks from cell lists, a held-direction smoothness test, a
 * soak run that cycles eight gameplay steps and logs hitches and memory, a UI screenshot dump, and
 * a window tour run on scene-tree timers. Each test keeps its own countdown and step fields, and
 * most switch themselves off by clearing their input field, resetting a counter or quitting the
 * tree.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using Godot;
using EvneVik.Core;
using EvneVik.Net;
using EvneVik.Render;
using EvneVik.UI;
using EvneVik.World;

namespace EvneVik.Game;

public partial class WorldScene : Node
{
    // teste de hit-test: mede a velocidade da personagem a cada segundo e,
    // a cada 4 segundos, dispara um clique virtual na próxima celula de TestCliques
    private void TickClickTest(double dt)
    {
        if (TestCliques == null || _jogador == null || !_mapaPronto) return;
        // The ground plane is X/Z of the 3D position, so height changes do not count as movement.
        var pos = new Vector2(_jogador.Position.X, _jogador.Position.Z);
        if (temPosicaoAnterior)
        {
            // Math.Max keeps a zero dt from dividing by zero; e.g. 0.11 units moved in 0.016 s
            // gives about 6.9 per second.
            float speed = (pos - posicaoAnterior).Length() / (float)Math.Max(0.0001, dt);
            velocidadeMaxima = Math.Max(velocidadeMaxima, speed);
            // Only frames above 0.5 are kept, so standing still does not drag the median down.
            if (speed > 0.5f) velocidadesMedidas.Add(speed);
        }
        posicaoAnterior = pos;
        temPosicaoAnterior = true;

        tempoDaMedicaoDeVelocidade += dt;
        if (tempoDaMedicaoDeVelocidade >= 1)
        {
            velocidadesMedidas.Sort();
            // After sorting, Count / 2 picks the middle sample, or the upper of the two middles
            // when the count is even (4 samples give index 2).
            string med = velocidadesMedidas.Count > 0 ? $"{velocidadesMedidas[velocidadesMedidas.Count / 2]:0.0}" : "-";
            int fast = 0;
            foreach (float v in velocidadesMedidas)
                if (v > 9f) fast++;
            Log.Info($"[teste] ultimo segundo: mediana {med}, maxima {velocidadeMaxima:0.0} celulas/s, quadros acima de 9 c/s: {fast}/{velocidadesMedidas.Count} (normal ~6,7) pos=({_jogador.CellX:0.0},{_jogador.CellY:0.0})");
            // All three accumulators reset together so each log line covers exactly one window of
            // about one second.
            tempoDaMedicaoDeVelocidade = 0;
            velocidadeMaxima = 0;
            velocidadesMedidas.Clear();
        }

        // One cell is consumed every 4 seconds; the countdown is reset before parsing, so a bad
        // entry is not retried at once.
        tempoAteProximoClique -= dt;
        if (tempoAteProximoClique > 0) return;
        tempoAteProximoClique = 4;
        // TestCliques has the form "x,y|x,y|..."; the head is parsed with int.Parse, which throws
        // on malformed text, and the rest is kept.
        var parts = TestCliques.Split('|');
        var xy = parts[0].Split(',');
        var cell = new Vector2I(int.Parse(xy[0]), int.Parse(xy[1]));
        // When the last cell is taken the field becomes null, which stops this test at the guard
        // above.
        TestCliques = parts.Length > 1 ? string.Join("|", parts, 1, parts.Length - 1) : null;
        int fromX = Mathf.RoundToInt(_jogador.CellX), fromY = Mathf.RoundToInt(_jogador.CellY);
        // The path and the ServidorAceita check only feed the log line (direct or in segments);
        // the actual walk goes through AndarAteCelula.
        var path = PathFinder.FindOficial(_mapa.Gat, fromX, fromY, cell.X, cell.Y, out bool _, _jogador.Voa);
        bool direct = PathFinder.ServidorAceita(_mapa.Gat, fromX, fromY, path, _jogador.Voa);
        Log.Info($"[teste] clique em {cell} (de {fromX},{fromY}; caminho {path.Count}; {(direct ? "direto" : "em trechos")})");
        // Any auto-walk in progress is stopped first so it does not fight the new destination.
        PararCaminharSozinho();
        AndarAteCelula(cell);
    }

    private void TickTests(double dt)
    {
        // The order matters: the soak section at the end returns early, so any test added after it
        // would not run while no soak is active.
        TickClickTest(dt);
        ProcessarTestes(dt);

        // teste: andar até uma celula ("mapa:x,y|x,y|...")
        if (TestWalkTo != null && TestWalkTo.Contains(':') && _jogador != null && _mapaPronto
            && (Session.MapName ?? "").Contains(TestWalkTo.Split(':')[0]))
        {
            // Runs only while the current map name contains the prefix before ':', and then one
            // cell every 6 seconds.
            tempoAteAndarParaTeste -= dt;
            if (tempoAteAndarParaTeste <= 0)
            {
                var parts = TestWalkTo.Split(':');
                var cells = parts[1].Split('|');
                var xy = cells[0].Split(',');
                Log.Info($"[teste] andando para {xy[0]},{xy[1]} em {Session.MapName} (cliente em {_jogador.CellX:0},{_jogador.CellY:0})");
                AndarAteCelula(new Vector2I(int.Parse(xy[0]), int.Parse(xy[1])));
                // The map prefix is kept on the remaining cells, e.g. "prt:10,20|30,40" becomes
                // "prt:30,40"; after the last cell it is null.
                TestWalkTo = cells.Length > 1 ? parts[0] + ":" + string.Join("|", cells, 1, cells.Length - 1) : null;
                tempoAteAndarParaTeste = 6;
            }
        }

        // teste de jogabilidade: segura uma direção e registra se o personagem anda
        // e quanto o frame de pico é
        if (TestSegurar > 0 && _jogador != null && _mapaPronto)
        {
            // A negative timer means not started; the test lasts 12 seconds and frames are
            // recorded only once below 11, skipping the first second.
            if (tempoDoTesteSegurar < 0) tempoDoTesteSegurar = 12;
            if (tempoDoTesteSegurar < 11) fluidezQuadros.Add(dt);
            // With TestApanhar set, a hurt action plays every 0.35 s to measure walking while
            // being hit.
            if (TestApanhar)
            {
                tempoAteApanhar -= dt;
                if (tempoAteApanhar <= 0)
                {
                    tempoAteApanhar = 0.35;
                    _jogador.MonsterAction("hurt");
                }
            }
            // Profiling and viewport render-time measurement are switched on once, since the hitch
            // log below reads them.
            if (!Prof.On)
            {
                Prof.On = true;
                RenderingServer.ViewportSetMeasureRenderTime(GetViewport().GetViewportRid(), true);
            }
            // Frames longer than 33 ms (below about 30 fps) during the measured part are logged
            // with their timing breakdown.
            if (tempoDoTesteSegurar < 11 && dt > 0.033)
            {
                var rid = GetViewport().GetViewportRid();
                Log.Info($"[travada] {dt * 1000:0} ms andando entidades={_entidades.Count} gc={GC.CollectionCount(0)}/{GC.CollectionCount(2)} texturas={SpriteTextures.Created} " +
                         $"fora={Main.OutsideMs:0.0}ms dentro={Main.InsideMs:0.0}ms desenho_cpu={RenderingServer.ViewportGetMeasuredRenderTimeCpu(rid) + RenderingServer.GetFrameSetupTimeCpu():0.0}ms gpu={RenderingServer.ViewportGetMeasuredRenderTimeGpu(rid):0.0}ms | {Prof.LastFrame()}");
            }
            tempoDoTesteSegurar -= dt;
            // When time runs out, zeroing TestSegurar ends the test and RelatarFluidez reports the
            // collected frame times.
            if (tempoDoTesteSegurar <= 0)
            {
                TestSegurar = 0;
                RelatarFluidez();
            }
            else
            {
                tempoAteSegurarDeNovo -= dt;
                if (tempoAteSegurarDeNovo <= 0)
                {
                    // The walk is reissued every 0.3 s toward a cell TestSegurar cells away on X,
                    // so its sign picks the direction and the target keeps moving ahead.
                    tempoAteSegurarDeNovo = 0.3;
                    AndarAteCelula(new Vector2I(Mathf.RoundToInt(_jogador.CellX) + TestSegurar, Mathf.RoundToInt(_jogador.CellY)));
                }
            }
        }

        // teste de regressão: esconder a segunda camada do mapa e as entidades para ver se a travada volta
        if (TestSemModelos && _mapa?.Root != null && _mapa.Root.GetChildCount() > 1
            && _mapa.Root.GetChild(1) is Node3D layer && layer.Visible)
            layer.Visible = false;

        // Applied every frame, so entities that appear later are hidden too.
        if (TestSemEntidades)
            foreach (var e in _entidades.Values)
                if (e.Visible) e.Visible = false;

        // simular jogo por alguns minutos e medir travadas, trocas de mapa e vazamentos
        if (SoakMinutes <= 0 || _jogador == null) return;
        // Profiling and render timing are enabled once per soak run.
        if (!medicaoDoSoakLigada)
        {
            medicaoDoSoakLigada = true;
            Prof.On = true;
            RenderingServer.ViewportSetMeasureRenderTime(GetViewport().GetViewportRid(), true);
        }
        tempoDoSoak += dt;
        // The texture count delta gives textures created since the previous frame.
        int created = SpriteTextures.Created;
        int newTextures = created - texturasCriadasAntes;
        texturasCriadasAntes = created;
        // The worst frame counts only while the map is ready, so loading time is left out.
        if (_mapaPronto) piorFrameDoSoak = Math.Max(piorFrameDoSoak, dt);
        if (dt > 0.05)
        {
            double since = (Time.GetTicksMsec() - _entrouNoMapaMs) / 1000d;
            // Each hitch is labelled by context: loading screen, within 3 s of entering the map,
            // or normal play.
            string when = _carregando || _telaDeCarregamento ? "atras da tela de carregamento" : since < 3 ? $"{since:0.0}s apos entrar" : "jogando";
            var rid = GetViewport().GetViewportRid();
            Log.Info($"[travada] {dt * 1000:0} ms ({when}) entidades={_entidades.Count} passo={passoDoSoak % 8} pipelines={ContadoresDePipeline()} gc={GC.CollectionCount(0)}/{GC.CollectionCount(2)} texturas={newTextures} " +
                     $"fora={Main.OutsideMs:0.0}ms dentro={Main.InsideMs:0.0}ms script={Performance.GetMonitor(Performance.Monitor.TimeProcess) * 1000:0.0}ms desenho_cpu={RenderingServer.ViewportGetMeasuredRenderTimeCpu(rid) + RenderingServer.GetFrameSetupTimeCpu():0.0}ms gpu={RenderingServer.ViewportGetMeasuredRenderTimeGpu(rid):0.0}ms | {Prof.LastFrame()}");
        }
        // Soak steps are spaced 4 seconds apart; hitch logging above still runs every frame.
        if (tempoDoSoak < proximoPassoDoSoakEm) return;
        // After SoakMinutes * 60 seconds the soak ends and the tree quits; zeroing SoakMinutes
        // also stops later ticks at the guard.
        if (tempoDoSoak > SoakMinutes * 60)
        {
            Log.Info("[soak] fim");
            SoakMinutes = 0;
            GetTree().Quit();
            return;
        }
        proximoPassoDoSoakEm = tempoDoSoak + 4;
        Log.Info($"[soak] passo {passoDoSoak % 8} pipelines={ContadoresDePipeline()}");
        // The counter advances after the modulo, so steps run 0..7 and wrap; step 0 is the start
        // of each cycle.
        switch (passoDoSoak++ % 8)
        {
            case 0:
                // Maps are visited round-robin and warped to with coordinates 0 0.
                string dest = mapasDoSoak[indiceDoMapaDoSoak++ % mapasDoSoak.Length];
                // Stats are logged and the worst frame reset before warping, so each log line
                // covers the map just left.
                LogSoak();
                piorFrameDoSoak = 0;
                EnviarChat("@warp " + dest + " 0 0");
                return;
            case 1:
                // Split(';')[0] sends only the poring command; the lunatic command goes in its own
                // call.
                EnviarChat("@monster poring 6;@monster lunatic 4".Split(';')[0]);
                EnviarChat("@monster lunatic 4");
                return;
            case 2:
            case 4:
                // Picks the nearest living monster by Manhattan distance in cells.
                Entity nearest = null;
                foreach (var m in _entidades.Values)
                    if (m.Kind == EntityKind.Monster && !m.IsDead
                        && (nearest == null || Mathf.Abs(m.CellX - _jogador.CellX) + Mathf.Abs(m.CellY - _jogador.CellY) < Mathf.Abs(nearest.CellX - _jogador.CellX) + Mathf.Abs(nearest.CellY - _jogador.CellY)))
                        nearest = m;
                if (nearest != null)
                {
                    // A map-server packet is built from the monster id; with no monster found the
                    // case breaks and the step does nothing.
                    GameClient.Instance.Map?.Send(new PacketWriter(0x0437, 7).U32(nearest.Id).U8(7), false);
                    return;
                }
                break;
            case 3:
                // Step 3 opens four windows; step 5 toggles the same four again.
                AbrirJanelaNoSoak("inventario", AlternarInventario);
                AbrirJanelaNoSoak("skills", AlternarSkills);
                AbrirJanelaNoSoak("personagem", AlternarPersonagem);
                AbrirJanelaNoSoak("quest", AlternarMissoes);
                return;
            case 5:
                _hud.InventoryWin.Toggle();
                _hud.Skills.Toggle();
                _hud.Character.Toggle();
                _hud.QuestWin.Toggle();
                // These timers toggle the world map, guild and achievement windows at staggered
                // times; step 6 toggles them back four seconds later.
                GetTree().CreateTimer(0.1).Timeout += AlternarMapaNoSoak;
                GetTree().CreateTimer(1.2).Timeout += AlternarGuildaNoSoak;
                GetTree().CreateTimer(2.4).Timeout += AlternarConquistasNoSoak;
                return;
            case 6:
                _hud.WorldMap.Toggle();
                _hud.GuildWin.Toggle();
                _hud.AchievementWin.Toggle();
                // Also walks 8 cells along X and 5 along Y from the rounded current cell.
                AndarAteCelula(new Vector2I(Mathf.RoundToInt(_jogador.CellX) + 8, Mathf.RoundToInt(_jogador.CellY) + 5));
                return;
            case 7:
                EnviarChat("@heal");
                break;
            default:
                return;
        }
    }

    private void LogSoak()
    {
        // Managed heap size without forcing a collection, in whole megabytes.
        long gcMb = GC.GetTotalMemory(false) / 1048576L;
        double staticMb = Performance.GetMonitor(Performance.Monitor.MemoryStatic) / 1048576.0;
        double texMb = Performance.GetMonitor(Performance.Monitor.RenderTextureMemUsed) / 1048576.0;
        double vramMb = Performance.GetMonitor(Performance.Monitor.RenderVideoMemUsed) / 1048576.0;
        double nodes = Performance.GetMonitor(Performance.Monitor.ObjectNodeCount);
        double orphans = Performance.GetMonitor(Performance.Monitor.ObjectOrphanNodeCount);
        double objects = Performance.GetMonitor(Performance.Monitor.ObjectCount);
        double resources = Performance.GetMonitor(Performance.Monitor.ObjectResourceCount);
        // The reported RAM is static engine memory plus the managed heap, truncated to whole
        // megabytes.
        long ramMb = (long)(staticMb + gcMb);
        Log.Info($"[soak] t={cronometroDoSoak.Elapsed.TotalMinutes:0.0}min mapa={Session.MapName} carga={LastMapLoadMs}ms pior={piorFrameDoSoak * 1000:0}ms fps={Engine.GetFramesPerSecond():0} " +
                 $"ram={ramMb}MB static={staticMb:0}MB gc={gcMb}MB tex={texMb:0}MB vram={vramMb:0}MB nos={nodes:0} orfaos={orphans:0} obj={objects:0} res={resources:0} entidades={_entidades.Count} avisos={Log.Warnings} erros={Log.Errors}");
    }

    // dump de todas as janelas do jogo numa pasta, pra conferir a tela inteira
    private void TickUiShots(double dt)
    {
        // A null UiShotsDir disables the dump; one step runs every 0.8 s.
        if (UiShotsDir == null || !_mapaPronto) return;
        tempoAteProximaCapturaDeUi -= dt;
        if (tempoAteProximaCapturaDeUi > 0) return;
        tempoAteProximaCapturaDeUi = 0.8;
        (string Name, Action Open)[] shots =
        {
            ("hud", Lambdas.naoAbrirJanela ??= Lambdas.Instancia.NaoAbrirJanela),
            ("inventario", ToggleInventory),
            ("habilidades", ToggleSkills),
            ("personagem", ToggleCharacter),
            ("missoes", ToggleQuests),
            ("conquistas", ToggleAchievements),
            ("mapamundi", ToggleWorldMap),
            ("ajuda", ToggleHelp),
            ("config", ToggleSettings),
            ("amigos", ToggleFriends),
            ("grupo", ToggleParty),
            ("guilda", ToggleGuild),
            ("correio", ToggleMail),
            ("pet", ToggleCompanion),
            ("carrinho", ToggleCart),
            ("menu", OpenGameMenu),
        };
        // Each window takes two steps: even opens it, odd captures and closes it; step 5 is the
        // capture of index 2, "habilidades".
        int idx = passoDasCapturasDeUi / 2;
        // A negative counter is turned into 0 and spends one tick doing nothing.
        if (passoDasCapturasDeUi < 0)
        {
            passoDasCapturasDeUi = 0;
            return;
        }
        // After the last window, the dir is cleared and the tree quits.
        if (idx >= shots.Length)
        {
            UiShotsDir = null;
            GetTree().Quit();
            return;
        }
        if (passoDasCapturasDeUi % 2 == 0)
        {
            try
            {
                // An open failure is logged, but the counter still advances, so a capture is still
                // taken for that index.
                shots[idx].Open();
            }
            catch (Exception e)
            {
                Log.Warn("uishot " + shots[idx].Name + ": " + e.Message);
            }
        }
        else
        {
            Directory.CreateDirectory(UiShotsDir);
            Image img = GetViewport().GetTexture().GetImage();
            Vector2 size = GetViewport().GetVisibleRect().Size;
            // Files are named size_index_name, e.g. "1280x720_03_personagem.png".
            img.SavePng(Path.Combine(UiShotsDir, $"{(int)size.X}x{(int)size.Y}_{idx:00}_{shots[idx].Name}.png"));
            try
            {
                // The game menu is closed directly, while the other windows are toggled again; any
                // failure here is ignored.
                if (shots[idx].Name == "menu") _hud.Menu.Close();
                else shots[idx].Open();
            }
            catch
            {
            }
        }
        passoDasCapturasDeUi++;
    }

    private void ScheduleAfterSecond()
    {
        // After one second, IniciarPasseioDeJanelas is called.
        GetTree().CreateTimer(1).Timeout += IniciarPasseioDeJanelas;
    }

    private void StartWindowTour(string next)
    {
        // The tour runs now without a destination; the state object keeps `next` for the repeat
        // scheduled 18 seconds later.
        var state = new VoltaDoPasseio { Destino = next, Cena = this };
        RunWindowTour(null);
        GetTree().CreateTimer(18).Timeout += state.RepetirPasseio;
    }

    // abre cada janela do jogo em sequência, uma a cada pouco mais de meio segundo
    private void RunWindowTour(string next)
    {
        var state = new JanelasDoPasseio { Cena = this, Destino = next };
        (string Name, Action Open)[] windows =
        {
            ("inventario", state.AlternarInventario),
            ("habilidades", state.AlternarHabilidades),
            ("personagem", state.AlternarPersonagem),
            ("grupo", state.AlternarGrupo),
            ("guilda", state.AlternarGuilda),
            ("amigos", state.AlternarAmigos),
            ("correio", state.AlternarCorreio),
            ("missoes", state.AlternarMissoes),
            ("conquistas", state.AlternarConquistas),
            ("carrinho", state.AlternarCarrinho),
            ("mapa-mundi", state.AlternarMapaMundi),
            ("companheiro", state.AlternarCompanheiro),
            ("ajuda", state.AlternarAjuda),
            ("configuracoes", state.AlternarConfiguracoes),
            ("menu do jogo", state.AbrirMenuDoJogo),
        };
        // Windows open at 0.6 s and then every 0.55 s; with 15 windows the last is at 8.3 s and
        // `at` ends at 8.85 s.
        double at = 0.6;
        foreach (var (name, open) in windows)
        {
            // Each timer gets its own step object holding the action and name, so callbacks don't
            // share loop variables.
            var step = new PassoDoPasseio { AbrirJanela = open, NomeDaJanela = name };
            GetTree().CreateTimer(at).Timeout += step.AnotarEAbrirJanela;
            at += 0.55;
        }
        // The teleport runs only with a destination, 2 s after the last scheduled slot (10.85 s
        // here).
        if (state.Destino == null) return;
        GetTree().CreateTimer(at + 2).Timeout += state.TeleportarAoDestino;
    }
}
