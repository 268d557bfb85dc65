/*
 * Runs the per-frame loop of the connected world scene: it drains the map connection's packet
 * queue under a per-frame count and time budget, dispatching each packet to its registered
 * handler, then keeps that connection's clock sync and silence watchdog, and while both player and
 * map exist it ticks camera, movement, minimap, targeting, lighting, cursor and auto-walk.
 * Auto-walk is split across calls: CaminharAte picks a walkable destination and computes the trail
 * on a worker task, TrilhaCalculada keeps a finished trail only if its request number is still
 * current, and AndarSozinho steps along it, replanning when stuck or off the trail.
 * PararCaminharSozinho bumps that same request number so late results are dropped. _ExitTree
 * resets global shader, cursor and sky state and unhooks the static guild and party events.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Threading.Tasks;
using Godot;
using EvneVik.Core;
using EvneVik.UI;
using EvneVik.World;
using EvneVik.Net;

namespace EvneVik.Game;

/// <summary>
/// Cena do jogo conectada ao servidor: executa os pacotes do mapa recebidos da rede e
/// envia os movimentos do jogador.
/// </summary>
public partial class WorldScene : Node
{
    /// <summary>
    /// The whole body sits in try/finally so the "world" profile span is closed on every early
    /// return and on exceptions.
    /// </summary>
    public override void _Process(double delta)
    {
        long tWorld = Prof.Begin();
        try
        {
            CheckTouchHold();
            UpdateMuralhas();
            TirarMarcaAoChegar();
            NetClient map = GameClient.Instance.Map;
            if (map != null)
            {
                long tPacotes = Prof.Begin();
                // While _carregando is set the budget is zero, so no packet is read and the queue
                // waits for later frames; otherwise at most 400 packets are handled per frame.
                int restantes = _carregando ? 0 : 400;
                long inicio = Stopwatch.GetTimestamp();
                int lidos = 0;
                while (restantes-- > 0)
                {
                    Packet pkt;
                    // A packet held back by last frame's time check is handled before anything new
                    // is dequeued, so packet order is kept.
                    if (pacoteAdiado.HasValue)
                    {
                        pkt = pacoteAdiado.Value;
                        pacoteAdiado = null;
                    }
                    else if (!map.TryDequeue(out pkt))
                    {
                        break;
                    }
                    // Passou de 6 ms neste quadro: o pacote fica para o proximo
                    if (++lidos > 12 && Stopwatch.GetElapsedTime(inicio).TotalMilliseconds > 6)
                    {
                        // A dequeued packet cannot go back into the queue, so it is parked here.
                        // The first 12 packets of a frame always run; e.g. the 13th packet, seen 7
                        // ms after the loop began, waits for the next frame.
                        pacoteAdiado = pkt;
                        break;
                    }
                    // Every packet is recorded here, whether or not a handler exists for it.
                    AnotarPacoteRecebido(pkt);
                    // Handler exceptions are logged and swallowed so one bad packet does not stop
                    // the rest of the batch.
                    if (_handlers.TryGetValue(pkt.Id, out var handler))
                    {
                        // Handler timing only happens in soak mode; otherwise t0 stays 0 and is
                        // not read.
                        long t0 = SoakMinutes > 0 ? Stopwatch.GetTimestamp() : 0;
                        try
                        {
                            handler(pkt);
                        }
                        catch (Exception ex)
                        {
                            Log.Error($"[map] erro tratando 0x{pkt.Id:X4}: {ex}");
                        }
                        if (SoakMinutes > 0)
                        {
                            double ms = Stopwatch.GetElapsedTime(t0).TotalMilliseconds;
                            if (ms > 4)
                                Log.Info($"[lento] pacote 0x{pkt.Id:X4}: {ms:0.0} ms {ContadoresDePipeline()}");
                        }
                    }
                    else if (pacotesSemTratamentoVistos.Add(pkt.Id))
                    {
                        // HashSet.Add returns false for an id already in the set, so each
                        // unhandled packet id is logged once per scene.
                        Log.Info($"[map] pacote sem tratamento 0x{pkt.Id:X4} ({pkt.Data.Length} bytes)");
                    }
                }
                Prof.End("w.pacotes", tPacotes);
                // If a handler replaced the map connection, the rest of the frame is skipped so
                // the old connection is neither checked nor sent to.
                if (GameClient.Instance.Map != map) return;
                if (!map.Connected)
                {
                    // Falls back to a fixed message when the connection set no close reason.
                    Voltar(map.CloseReason ?? "Conexao com o servidor de mapa perdida.");
                    return;
                }
                tempoDesdeSincronia += delta;
                // Sync is sent every second until RelogioServidor has 6 samples, then every 10
                // seconds.
                if (tempoDesdeSincronia > (RelogioServidor.Amostras < 6 ? 1 : 10))
                {
                    tempoDesdeSincronia = 0;
                    RelogioServidor.Enviou();
                    // RelogioServidor.Enviou marks the send first; the packet carries the local
                    // millisecond tick truncated to 32 bits.
                    map.Send(new PacketWriter(0x0360, 6).U32((uint)Time.GetTicksMsec()), false);
                }
                // After a frame longer than 5 seconds the watchdog is reset instead of checked, so
                // a local stall does not count toward the 60 seconds of server silence.
                if (delta > 5)
                {
                    map.ZerarVigia();
                }
                else if (map.SegundosSemReceber > 60)
                {
                    map.Close("Sem resposta do servidor por 60 segundos. Conexao encerrada.");
                    Voltar(map.CloseReason);
                    return;
                }
            }
            // These two run every frame, even with no map connection or no player.
            AtualizarTelaDeCarregamento(delta);
            ColetarLixoAposCarregar(delta);
            if (_jogador != null && _mapa != null)
            {
                // The camera target is the player's position converted by _mapa.RoToGlobal.
                _camera.Target = _mapa.RoToGlobal(_jogador.Position);
                // IsInstanceValid guards against a freed node still held in the field.
                if (gaviao != null && GodotObject.IsInstanceValid(gaviao))
                    gaviao.Apontar(_jogador.ServerDir, GetProcessDeltaTime());
                long tPlacas = Prof.Begin();
                UpdateHealFloat(delta);
                AtualizarEfeitosPersistentes(delta);
                ProcessarControle(delta);
                Prof.End("w.placas", tPlacas);
                long tPerseguir = Prof.Begin();
                AtualizarAproximacao(delta);
                AtualizarSeguir(delta);
                Prof.End("w.perseguir", tPerseguir);
                AtualizarNavegacao(delta);
                VerificarPortaisProximos(delta);
                UpdateCompanionAi(delta);
                // The && short-circuits, so the test timer only counts down while TestSkill is
                // positive.
                if (TestSkill > 0 && (tempoAteTesteDeHabilidade -= delta) <= 0) ExecutarTesteHabilidade();
                PosicionarOuvinte();
                if (efeitosDeArea.Count > 0) ExpireAreaCasts();
                UpdateSongTiles();
                AtualizarGuildaNoMinimapa();

                // While the current map name does not start with TestTalkMapa the countdown is
                // held at 6, so the talk fires 6 seconds after arriving on that map.
                if (AutoTalk && TestTalkMapa != null && !(Session.MapName ?? "").StartsWith(TestTalkMapa))
                    tempoAteFalarComNpc = 6;
                // AutoTalk is cleared first so this fires once; it is re-armed below only when a
                // named NPC was not found while a test map is set.
                if (AutoTalk && (tempoAteFalarComNpc -= delta) <= 0)
                {
                    AutoTalk = false;
                    if (TestNpcNome2 != null)
                    {
                        // The second NPC request is captured in its own object, and TestNpcNome2
                        // is cleared so it is scheduled only once, 4 seconds later.
                        var segundo = new ConversaComSegundoNpc { Cena = this, NpcNome = TestNpcNome2, Mapa = TestTalkMapa2 };
                        TestNpcNome2 = null;
                        GetTree().CreateTimer(4).Timeout += segundo.FalarComSegundoNpc;
                    }
                    // NPC mais perto (com o nome pedido, se houver)
                    Entity alvo = null;
                    // Picks the nearest NPC by Manhattan cell distance, e.g. player (10,10) and
                    // NPC (12,13) gives 5; on a tie the first one found is kept.
                    foreach (Entity npc in _entidades.Values)
                    {
                        if (npc.Kind is not (EntityKind.Npc or EntityKind.NpcEvent)) continue;
                        // Outside headless mode NPCs without a sprite body are skipped; headless
                        // runs accept them.
                        if (!(npc.Sprite != null && npc.Sprite.HasBody) && DisplayServer.GetName() != "headless") continue;
                        // Name match is a case-insensitive substring test, with a null name
                        // treated as empty.
                        if (TestNpcNome != null && !(npc.Name ?? "").Contains(TestNpcNome, StringComparison.OrdinalIgnoreCase)) continue;
                        float dist = Mathf.Abs(npc.CellX - _jogador.CellX) + Mathf.Abs(npc.CellY - _jogador.CellY);
                        if (alvo == null || dist < Mathf.Abs(alvo.CellX - _jogador.CellX) + Mathf.Abs(alvo.CellY - _jogador.CellY))
                            alvo = npc;
                    }
                    if (alvo != null)
                    {
                        // Sends packet 0x0090 with the chosen NPC's id and a byte 1.
                        GameClient.Instance.Map.Send(new PacketWriter(0x0090, 7).U32(alvo.Id).U8(1), false);
                    }
                    else if (TestNpcNome != null && TestTalkMapa != null)
                    {
                        // No named NPC yet: retries in 3 seconds.
                        tempoAteFalarComNpc = 3;
                        AutoTalk = true;
                    }
                    // Timers run at 1.5, 3, 5 and 7 seconds, keeping the order choose purchase,
                    // close shop, talk again, check the shop reopened.
                    if (alvo != null && TestFechaLoja)
                    {
                        var loja = new TesteDaLojaDoNpc { NpcId = alvo.Id };
                        // Clears the shop's close callback, so the close step at 3 seconds runs
                        // without it.
                        if (TestSemAvisoDeLoja)
                            _hud.Shop.SendNpcShopClose = null;
                        GetTree().CreateTimer(1.5).Timeout += loja.EscolherCompra;
                        GetTree().CreateTimer(3).Timeout += FecharLojaDoTeste;
                        GetTree().CreateTimer(5).Timeout += loja.FalarComNpcDeNovo;
                        GetTree().CreateTimer(7).Timeout += ConferirLojaReaberta;
                    }
                }

                // Marcadores do minimapa: servicos da cidade com icone, demais NPCs como ponto
                pontosDeNpcNoMinimapa.Clear();
                // Both lists are reused every frame and cleared, not reallocated, before being
                // handed to the HUD below.
                servicosNoMinimapa.Clear();
                foreach (Entity npc in _entidades.Values)
                {
                    // Only NPCs with a sprite body are marked, unlike the auto-talk search, which
                    // also accepts bodiless ones in headless mode.
                    if (npc.Kind is not (EntityKind.Npc or EntityKind.NpcEvent) || npc.Sprite == null || !npc.Sprite.HasBody) continue;
                    // A null icon means the name is not a known service, so the NPC becomes a
                    // plain dot; a service label is cut at the first '#', e.g. "Guarda#2" shows
                    // "Guarda".
                    string icone = ServicosDaCidade.Icone(npc.Name);
                    if (icone != null)
                        servicosNoMinimapa.Add((new Vector2(npc.CellX, npc.CellY), icone, Enc.ToDisplay(npc.Name ?? "").Split('#')[0]));
                    else
                        pontosDeNpcNoMinimapa.Add(new Vector2(npc.CellX, npc.CellY));
                }
                long tMinimapa = Prof.Begin();
                _hud.UpdateMinimap(new Vector2(_jogador.CellX, _jogador.CellY), _jogador.ServerDir, pontosDeNpcNoMinimapa, GetPartyMarkers());
                _hud.SetMinimapServicos(servicosNoMinimapa);
                _hud.SetMinimapGuilda(MembrosDaGuildaNoMinimapa());
                Prof.End("w.minimapa", tMinimapa);
                // The local player's party entry is refreshed from the HUD's HP and the player's
                // death flag every frame; nothing happens if the account is not in the member
                // list.
                if (Party.Members.TryGetValue(Session.AccountId, out PartyMember eu))
                {
                    eu.Hp = _hud.Hp;
                    eu.MaxHp = _hud.MaxHp;
                    eu.Dead = _jogador.IsDead;
                }
                long tAlvo = Prof.Begin();
                AtualizarAnelDoAlvoEscolhido();
                ConferirAlvoEscolhido();
                Prof.End("w.alvo", tAlvo);
                AtualizarEfeitos(delta);
                AtualizarVidaNaAgua(delta);
                // AguaDaCelula must run before WaterY is copied to the reflections and passed to
                // the ambience, so both see the water level for the player's current cell.
                if (_mapa != null && _mapa.AguaPorZona && _jogador != null)
                {
                    _mapa.AguaDaCelula((int)_jogador.CellX, (int)_jogador.CellY);
                    reflexos.WaterY = _mapa.WaterY;
                }
                ambiente?.Atualizar(delta, _jogador?.GlobalPosition.Y, _mapa?.WaterY);
                AtualizarLuzes(delta);
                ProcessarHudExtra(delta);
                AvancarTrocaDeMapa(delta);
                RepetirSonsEmLoop();
                if (_jogador != null && _mapa != null)
                    mapaVivo.Atualizar(delta, new Vector2(_jogador.CellX, _jogador.CellY), _mapa.Root);
                long tSoak = Prof.Begin();
                TickTests(delta);
                Prof.End("w.soak", tSoak);
                TickUiShots(delta);

                long tMouse = Prof.Begin();
                Vector2 mouse = GetViewport().GetMousePosition();
                Entity hover = EntidadeEm(mouse);
                Prof.End("w.mouse", tMouse);
                // Hover flags only change when the entity under the cursor changes: the old one is
                // cleared, then the new one is set.
                if (hover != entidadeSobOMouse)
                {
                    entidadeSobOMouse?.SetHover(false);
                    entidadeSobOMouse = hover;
                    entidadeSobOMouse?.SetHover(true);
                }
                // The aiming ring follows the hovered entity only while a skill is being aimed.
                MostrarAnelNaMira(skillEmMira != 0 ? hover : null);
                // The own player counts as hovered only when no other entity is under the cursor.
                bool sobreJogador = hover == null && ProprioSobOMouse(mouse) != null;
                if (sobreJogador != mouseSobreOProprioJogador)
                {
                    mouseSobreOProprioJogador = sobreJogador;
                    _jogador.SetHover(sobreJogador);
                }
                GameCursor.Current = CursorPara(mouse, hover);
                AtualizarSelecaoDoChao(mouse, hover);
                // A ground item is highlighted only when no entity, no own player and no GUI
                // control is under the cursor.
                HoverGroundItem(hover == null && !sobreJogador && GetViewport().GuiGetHoveredControl() == null ? GroundItemAt(mouse) : null);

                long tAndar = Prof.Begin();
                AndarSozinho(delta);
                UpdatePendingPickup();
                AmostrarFluidez();
                AtualizarFolego(delta);
                AtualizarHover(delta);
                Prof.End("w.andar", tAndar);
                _hud.ShowDeath(_jogador.IsDead);
            }
        }
        finally
        {
            Prof.End("world", tWorld);
        }
    }

    // Voando (e liberado para andar) vale qualquer celula dentro do mapa
    private bool PodeAndar(int cellX, int cellY)
    {
        // While movement is locked by semAndarAteMs even a flying player is limited to walkable
        // cells; after it, flying accepts any in-bounds cell.
        if (Time.GetTicksMsec() >= semAndarAteMs && _jogador != null && _jogador.Voa)
            return _mapa.Gat.InBounds(cellX, cellY);
        return _mapa.Gat.IsWalkable(cellX, cellY);
    }

    // Caminhar sozinho (/andarat): calcula a trilha ate o destino fora da thread principal.
    private void CaminharAte(Vector2I destino)
    {
        // Returns silently without map, without player or when dead; the HUD target and request
        // number are then left unchanged.
        var pedido = new PedidoDeTrilha { Cena = this };
        if (_mapa == null || _jogador == null || _jogador.IsDead) return;
        pedido.GradeDoMapa = _mapa.Gat;
        if (!PodeAndar(destino.X, destino.Y))
        {
            // Celula bloqueada: procura uma livre em volta (ate 6 celulas)
            bool achou = false;
            // Rings r = 1..6 each scan the full square of side 2r+1, rows top to bottom and left
            // to right, so the first walkable cell wins rather than the strictly nearest; cells of
            // inner rings are tested again.
            for (int r = 1; r <= 6 && !achou; r++)
            {
                for (int dy = -r; dy <= r && !achou; dy++)
                {
                    for (int dx = -r; dx <= r && !achou; dx++)
                    {
                        if (PodeAndar(destino.X + dx, destino.Y + dy))
                        {
                            destino = new Vector2I(destino.X + dx, destino.Y + dy);
                            achou = true;
                        }
                    }
                }
            }
            // Nothing walkable within 6 cells: the request is dropped.
            if (!achou) return;
        }
        // The start cell is the player's position rounded to the nearest cell.
        pedido.OrigemX = Mathf.RoundToInt(_jogador.CellX);
        pedido.OrigemY = Mathf.RoundToInt(_jogador.CellY);
        _hud.SetWalkTarget(new Vector2(destino.X, destino.Y));
        // Bumping the sequence makes any earlier request still computing stale.
        pedido.Sequencia = ++seqDoPedidoDeTrilha;
        pedido.Destino = destino;
        pedido.Voando = _jogador.Voa;
        // The trail is computed on the thread pool; the continuation receives the finished task,
        // including faulted ones.
        Task.Run<List<Vector2I>>(pedido.CalcularTrilha).ContinueWith(pedido.DevolverTrilhaNaCena);
    }

    /// <summary>
    /// Receives the finished task, the request's sequence number and its destination.
    /// </summary>
    private void TrilhaCalculada(Task<List<Vector2I>> tarefa, int pedido, Vector2I destino)
    {
        // Resposta de um pedido antigo ou cena ja fechada: descarta
        if (pedido != seqDoPedidoDeTrilha || !GodotObject.IsInstanceValid(this) || _jogador == null) return;
        // A faulted or cancelled task is treated as no path; Result is only read on success, since
        // reading it otherwise would rethrow.
        List<Vector2I> trilha = tarefa.IsCompletedSuccessfully ? tarefa.Result : null;
        if (trilha == null || trilha.Count == 0)
        {
            _hud.SetWalkTarget(null);
            _hud.AddChat("Nao ha caminho ate esse ponto.", new Color(1f, 0.7f, 0.4f), ChatKind.System);
            return;
        }
        trilhaDaCaminhada = trilha;
        destinoDaTrilha = destino;
        // With the step timer at 0 the first step is requested on the next AndarSozinho call.
        tempoAteOProximoPasso = 0;
        vezesParado = 0;
    }

    /// <summary>
    /// Raising the sequence makes a trail still being computed get discarded by TrilhaCalculada;
    /// following another character also ends here.
    /// </summary>
    private void PararCaminharSozinho()
    {
        seqDoPedidoDeTrilha++;
        trilhaDaCaminhada = null;
        idDoPersonagemSeguido = 0;
        _hud.SetWalkTarget(null);
    }

    /// <summary>
    /// The stamina prediction advances every frame; running is requested only while walking, alive,
    /// not typing and not in a camera gesture, with Shift, the touch control or the test flag held.
    /// </summary>
    private void AtualizarFolego(double delta)
    {
        Folego.Prever((float)delta);
        // Typing also counts when focus is on a text or number input control.
        bool digitando = _hud.IsTyping || _dialogoNpc.IsBlocking;
        if (!digitando)
        {
            Control foco = GetViewport().GuiGetFocusOwner();
            digitando = foco is LineEdit || foco is TextEdit || foco is SpinBox;
        }
        bool andando = _jogador != null && _jogador.IsWalking;
        Folego.PedirCorrida(!digitando && !_jogador.IsDead && andando && !GestoDeCamera()
            && (Input.IsKeyPressed(Key.Shift) || ControlesToque.PedindoCorrida || TestCorrer));
        // Diagnostic stamina log at most every 0.5 seconds.
        if (Log.Diag && Folego.Ativo && (tempoAteLogDoFolego -= delta) <= 0)
        {
            tempoAteLogDoFolego = 0.5;
            Log.Info($"[folego] {Folego.Atual:0} / {Folego.Maximo} (bloq {Folego.Bloqueado:0}) "
                + $"exaustao {Folego.Exaustao:0} nivel {Folego.Nivel} {(Folego.Correndo ? "CORRENDO" : "andando")}{(Folego.Forcada ? " FORCADA" : "")}{(Folego.Cansado ? " CANSADO" : "")}{(Folego.Travado ? " TRAVADO" : "")} "
                + $"vel={_jogador?.Speed:0} aspd={CharStats.Aspd}");
        }
    }

    private static bool GestoDeCamera() => CameraRig.GestoDeCamera;

    private void AndarSozinho(double delta)
    {
        if (trilhaDaCaminhada == null || _jogador == null) return;
        if (_jogador.IsDead || _dialogoNpc.IsBlocking)
        {
            if (Log.Diag)
                Log.Info($"[diag] andar sozinho: parou (morto={_jogador.IsDead} dialogo={_dialogoNpc.IsBlocking})");
            PararCaminharSozinho();
            return;
        }
        tempoAteOProximoPasso -= delta;
        if (tempoAteOProximoPasso > 0) return;
        // Steps are re-requested every 0.9 s while walking and every 0.15 s when idle, so commands
        // go out rarely in motion and quickly after stopping.
        tempoAteOProximoPasso = _jogador.IsWalking ? 0.9 : 0.15;
        var aqui = new Vector2I(Mathf.RoundToInt(_jogador.CellX), Mathf.RoundToInt(_jogador.CellY));
        // Arrival is within one cell on both axes, e.g. player (20,21) for destination (21,22)
        // stops here.
        if (Mathf.Abs(aqui.X - destinoDaTrilha.X) <= 1 && Mathf.Abs(aqui.Y - destinoDaTrilha.Y) <= 1)
        {
            PararCaminharSozinho();
            return;
        }
        // Ponto da trilha mais perto de onde o jogador esta
        int indice = 0;
        // Nearest trail point by Manhattan distance; on a tie the earliest index is kept.
        int menor = int.MaxValue;
        for (int i = 0; i < trilhaDaCaminhada.Count; i++)
        {
            int dist = Math.Abs(trilhaDaCaminhada[i].X - aqui.X) + Math.Abs(trilhaDaCaminhada[i].Y - aqui.Y);
            if (dist < menor)
            {
                menor = dist;
                indice = i;
            }
        }
        // Counts consecutive checks on the same rounded cell; any walking resets the count.
        if (aqui == celulaDaUltimaChecagem) vezesParado++;
        else vezesParado = 0;
        celulaDaUltimaChecagem = aqui;
        if (_jogador.IsWalking) vezesParado = 0;
        // More than 6 idle checks in a row (about a second at 0.15 s) or more than 6 cells from
        // the trail: the saved destination is planned again from the current cell.
        if (vezesParado > 6 || menor > 6)
        {
            // Parado ou fora da trilha: pede o caminho de novo
            Vector2I destino = destinoDaTrilha;
            PararCaminharSozinho();
            if (vezesParado <= 12)
                CaminharAte(destino);
            return;
        }
        // Aims 12 points past the nearest one, clamped to the end, e.g. nearest index 5 on a
        // 10-point trail gives index 9.
        Vector2I proximo = trilhaDaCaminhada[Math.Min(indice + 12, trilhaDaCaminhada.Count - 1)];
        // During the movement lock the step is skipped; the timer is already reset, so the next
        // try comes after one interval.
        if (Time.GetTicksMsec() < semAndarAteMs)
        {
            if (Log.Diag)
                Log.Info("[diag] andar sozinho: esperando (_semAndarAte)");
            return;
        }
        if (Log.Diag)
            Log.Info($"[diag] andar sozinho: pede ({proximo.X},{proximo.Y}) de ({aqui.X},{aqui.Y}) andando={_jogador.IsWalking} parado_ha={vezesParado}");
        AndarAteCelula(proximo);
    }

    // Quadrado do chao sob o cursor
    private void AtualizarSelecaoDoChao(Vector2 mouse, Entity hover)
    {
        // The cell marker is recreated when it was freed or belongs to a different map root, so it
        // always lives under the current map.
        if (_mapa == null || _camera?.Camera == null) return;
        if (marcadorDeCelula == null || !GodotObject.IsInstanceValid(marcadorDeCelula) || marcadorDeCelula.GetParent() != _mapa.Root)
        {
            // Marcador fora do mapa atual: recria
            if (marcadorDeCelula != null && GodotObject.IsInstanceValid(marcadorDeCelula))
                marcadorDeCelula.QueueFree();
            marcadorDeCelula = new Render.MarcadorDeCelula();
            _mapa.Root.AddChild(marcadorDeCelula);
        }
        Vector2I? celula = null;
        Camera3D cam = _camera.Camera;
        // A cell is shown only with no entity, own player or GUI control under the cursor, no
        // right button held, a picking hit and a cell PodeAndar accepts.
        if (hover == null && !mouseSobreOProprioJogador && GetViewport().GuiGetHoveredControl() == null
            && !Input.IsMouseButtonPressed(MouseButton.Right)
            && _mapa.PickCell(cam.ProjectRayOrigin(mouse), cam.ProjectRayNormal(mouse), out Vector2I cel)
            && PodeAndar(cel.X, cel.Y))
        {
            celula = cel;
        }
        // Mostrar is always called, with null when no cell qualifies or the cursor marker is
        // turned off.
        if (SemCursorNoChao)
            celula = null;
        marcadorDeCelula.Mostrar(_mapa, celula);
    }

    /// <summary>
    /// True when any equipped item has an id from 39083 to 39085 inclusive; false for an empty
    /// inventory.
    /// </summary>
    private static bool EquipouItemEspecial()
    {
        foreach (InvItem item in Inventory.Items.Values)
        {
            if (item.IsEquipped && item.ItemId >= 39083 && item.ItemId <= 39085)
                return true;
        }
        return false;
    }

    // Portal (NPC de visual 45) perto da celula: a celula livre dele ou a mais perto em volta
    private Vector2I? PortalPerto(Vector2I celula)
    {
        // Only the first Job 45 NPC within 1.5 cells on both axes, and not a seamless portal, is
        // considered; the loop returns on it even when no free cell is found.
        foreach (Entity npc in _entidades.Values)
        {
            if (npc.Kind is not (EntityKind.Npc or EntityKind.NpcEvent) || npc.Job != 45) continue;
            if (Mathf.Abs(npc.CellX - celula.X) > 1.5f || Mathf.Abs(npc.CellY - celula.Y) > 1.5f) continue;
            if (MapPortals.IsSeamless(Session.MapName, npc.CellX, npc.CellY)) continue;
            var portal = new Vector2I(Mathf.RoundToInt(npc.CellX), Mathf.RoundToInt(npc.CellY));
            if (PodeAndar(portal.X, portal.Y))
                return portal;
            Vector2I? melhor = null;
            int menor = int.MaxValue;
            // Searches a 5x5 square by squared distance with a strict comparison, so ties keep the
            // first scanned; e.g. if (-1,0) and (0,-1) are both free, (-1,0) wins.
            for (int dx = -2; dx <= 2; dx++)
            {
                for (int dy = -2; dy <= 2; dy++)
                {
                    if (PodeAndar(portal.X + dx, portal.Y + dy) && dx * dx + dy * dy < menor)
                    {
                        menor = dx * dx + dy * dy;
                        melhor = new Vector2I(portal.X + dx, portal.Y + dy);
                    }
                }
            }
            return melhor;
        }
        return null;
    }

    /// <summary>
    /// Priority runs GUI, right-button rotate, skill aiming, NPC talk, live monster or attackable
    /// player, ground item, nearby portal, then default.
    /// </summary>
    private GameCursor.Kind CursorPara(Vector2 mouse, Entity hover)
    {
        if (GetViewport().GuiGetHoveredControl() != null) return GameCursor.Kind.Default;
        if (Input.IsMouseButtonPressed(MouseButton.Right)) return GameCursor.Kind.Rotate;
        if (skillEmMira != 0) return GameCursor.Kind.Target;
        if (hover != null)
        {
            if (hover.Kind is EntityKind.Npc or EntityKind.NpcEvent) return GameCursor.Kind.Talk;
            if (hover.Kind == EntityKind.Monster && !hover.IsDead) return GameCursor.Kind.Attack;
            if (PodeAtacarJogador(hover)) return GameCursor.Kind.Attack;
        }
        if (GroundItemAt(mouse) != null) return GameCursor.Kind.Pick;
        Camera3D cam = _camera.Camera;
        if (_mapa != null && _mapa.PickCell(cam.ProjectRayOrigin(mouse), cam.ProjectRayNormal(mouse), out Vector2I celula))
        {
            foreach (Entity npc in _entidades.Values)
            {
                // Same portal test as PortalPerto, without checking for a free cell.
                if (npc.Kind is EntityKind.Npc or EntityKind.NpcEvent && npc.Job == 45
                    && Mathf.Abs(npc.CellX - celula.X) <= 1.5f && Mathf.Abs(npc.CellY - celula.Y) <= 1.5f
                    && !MapPortals.IsSeamless(Session.MapName, npc.CellX, npc.CellY))
                    return GameCursor.Kind.Warp;
            }
        }
        return GameCursor.Kind.Default;
    }

    // /hora: mostra, trava ou solta a hora do ciclo dia/noite
    private void ComandoHora(string arg)
    {
        var cor = new Color(0.72f, 0.82f, 1f);
        // "", "auto" and "solta" all print the current hour; only the two words release the lock,
        // and the empty argument also prints usage.
        if (arg is "auto" or "solta" or "")
        {
            if (arg != "")
                CicloDia.Fixa = -1f;
            _hud.AddChat($"Hora do jogo: {CicloDia.HoraTexto} ({CicloDia.Periodo})" + (CicloDia.Fixa >= 0f ? " — travada" : ""), cor, ChatKind.System);
            if (arg == "")
                _hud.AddChat("Uso: /hora 0-23 para travar, /hora auto para soltar.", cor, ChatKind.System);
            _mapa?.ApplyLight();
            return;
        }
        // A comma is accepted as decimal separator, e.g. "7,5" locks 7.5; the range is 0 up to but
        // not including 24, so 24 is rejected.
        if (float.TryParse(arg.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out float hora) && hora >= 0f && hora < 24f)
        {
            CicloDia.Fixa = hora;
            _mapa?.ApplyLight();
            _hud.AddChat($"Hora travada em {CicloDia.HoraTexto} ({CicloDia.Periodo}).", cor, ChatKind.System);
            return;
        }
        _hud.AddChat("Hora invalida. Use /hora 0-23 ou /hora auto.", new Color(1f, 0.5f, 0.5f), ChatKind.System);
    }

    private void AtualizarLuzes(double delta)
    {
        // Lights update every 0.25 seconds; the timer runs negative and is reset after each
        // update.
        if ((tempoAteAtualizarLuzes -= delta) > 0) return;
        tempoAteAtualizarLuzes = 0.25;
        if (_mapa == null) return;
        _mapa.ApplyLight();
        // Night strength is 0 with map lights off, a fixed 0.16 on maps without day and night,
        // otherwise (1 - Dia) × 0.9 with the cycle on, e.g. Dia 0.2 gives 0.72.
        float noite = !GraphicsSettings.LuzesDoMapa ? 0f
            : !_mapa.TemDiaNoite ? 0.16f
            : GraphicsSettings.CicloDiaNoite ? (1f - CicloDia.Dia) * 0.9f : 0f;
        // Position is passed in cell units as (CellX, 0, CellY).
        Vector3 pos = _jogador != null ? new Vector3(_jogador.CellX, 0f, _jogador.CellY) : Vector3.Zero;
        Luzes.Atualizar(_mapa.Root, pos, noite);
        // The diagnostic position log fires once every 41 light updates, about every 10 seconds.
        if (Log.Diag && contagemAteLogDaPosicao-- <= 0)
        {
            contagemAteLogDaPosicao = 40;
            Log.Info($"[diag] jogador em {pos}");
        }
    }

    public override void _ExitTree()
    {
        // Guarda a posicao das janelas
        UI.PosicaoDasJanelas.GuardarAbertas((_hud as Node)?.GetNodeOrNull("HudRoot"));
        if (SalvarChatSozinho && _hud != null) SalvarTestChat(true);

        AtualizarDiscord(null);
        // Sai do mapa: para os efeitos por tela e solta o cursor do sistema operacional
        RenderingServer.GlobalShaderParameterSet(Core.SN.De("cam_fade"), (Variant)0.0f);
        RenderingServer.GlobalShaderParameterSet(Core.SN.De("ciclo_luz"), (Variant)Vector3.One);
        MapView.TintoDeStatus = Vector3.One;
        Render.GraphicsManager.SemCorAlvo = 0f;
        World.Ceu.Mostrar = false;
        SoltarReferenciasDoJogador();
        GameCursor.Current = GameCursor.Kind.Default;
        MusicPlayer.Stop();
        // Static events keep a reference to this scene, so both handlers are removed to stop calls
        // on a freed node.
        Guild.Changed -= AtualizarGuildaNoJogador;
        Party.Changed -= AtualizarGuildaNoJogador;
    }

    // Quem ja esta logado quando entra na guilda / cria um grupo nao recebe um pacote com o
    // nome: o personagem de mapa nasceu sem ele.
    private void AtualizarGuildaNoJogador()
    {
        // A freed or missing player node is skipped.
        if (_jogador == null || !GodotObject.IsInstanceValid(_jogador)) return;
        _jogador.PartyName = Party.InParty ? Party.Name : "";
        _jogador.GuildId = Guild.Id;
        _jogador.GuildName = Guild.InGuild ? Guild.Name : "";
        GuildMember mim = Session.Current != null && Guild.Members.TryGetValue(Session.Current.CharId, out var m) ? m : null;
        // The position comes from the character's own member entry; with no entry a master gets
        // position 0's name, otherwise it is empty.
        _jogador.GuildPosition = mim != null ? Guild.PositionName(mim.Position)
            : Guild.IsMaster ? Guild.PositionName(0) : "";
        // Runs last so the name is rebuilt from all the fields set above.
        _jogador.UpdateName();   // aplica o nome com a guilda
    }
}
