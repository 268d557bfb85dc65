/*
 * Handles map changes and the packets that create, move and remove units on the current map. A map
 * change clears per-map state. It then either reuses a neighbour map prefetched near portals or
 * loads the map on a worker task. Both paths finish in AplicarMapaBuscado on the main thread,
 * where a generation counter makes late loads free themselves. After entry, per-frame helpers hide
 * the loading screen once frame times settle and run a garbage collection at a quiet moment. Unit
 * packets are parsed at fixed byte offsets into Entity nodes held in _entidades by id, and the
 * player entity is kept there too.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading.Tasks;
using Godot;
using EvneVik.Core;
using EvneVik.Data;
using EvneVik.Effects;
using EvneVik.Net;
using EvneVik.Resources;
using EvneVik.UI;
using EvneVik.World;

namespace EvneVik.Game;

/// Cena do mundo: mapa RSW + entidades + HUD + chat.
public partial class WorldScene : Node
{
    /// <summary>Troca de mapa: reaproveita um mapa vizinho já carregado ou monta o novo em segundo plano.</summary>
    void TrocarDeMapa(string mapa, int x, int y, int dir)
    {
        _hud?.ClearMinimapMarks();
        CoresLivres.Esquecer();
        _mapaPronto = false;
        // This must be computed before DescartarMapasVizinhos runs, because that call frees every
        // cached neighbour except this key.
        bool preBuscado = _mapasVizinhos.ContainsKey(MapPortals.Norm(mapa));    // chegou pelo portal - já está carregado
        DescartarMapasVizinhos(MapPortals.Norm(mapa));
        // On the reuse path the player node survives so it can be rehomed onto the new map; on a
        // full load every entity, the player included, is freed.
        foreach (Entity outro in _entidades.Values)
            if (!preBuscado || outro != _jogador) outro.QueueFree();
        _entidades.Clear();

        _missoesNoMinimapa.Clear();
        _marcadoresDoMapa.Clear();
        _lojasDoMapa.Clear();
        _hud.SetMinimapQuests(_missoesNoMinimapa.Values);
        // AplicarMapaBuscado picks up _jogadorPreservado and rehomes it instead of building a new
        // player Entity; if the load fails, it frees it there.
        if (preBuscado && _jogador != null) _jogadorPreservado = _jogador;

        _portaisComEfeito.Clear();
        _alvosDoMapa.Clear();
        _jogador = null;

        _sentado = false;
        _alvo = null;
        // The ground marker is detached before the old map is freed so it survives;
        // AplicarMapaBuscado re-parents it under the new map's Root.
        _marcadorNoChao.GetParent()?.RemoveChild(_marcadorNoChao);
        LimparSelecao();
        FecharJanelasDoMapa();
        _baloesDoMapa.Clear();
        _comEstadoVisual.Clear();
        _pedidosDoMapa.Clear();
        // Tagged effects belong to the current EffectManager, so they are removed before the map
        // and its effects go away.
        foreach (string tag in _tagsDoMapa) _efeitos?.RemoveTag(tag);
        _tagsDoMapa.Clear();
        _ultimoNpc = null;
        LimparEstadoDoMapa();
        SilenciarSons();
        _vendendo = _comprando = false;
        if (_ocarinaTocando != null) PararOcarina();
        mapaVivo?.Limpar();
        LimparEfeitosDoMapa();
        _mapa?.QueueFree();
        _mapa = null;

        reflexos?.Reiniciar();
        _dialogoNpc.Close();
        // The stopwatch is passed through to AplicarMapaBuscado, which stores the elapsed time in
        // LastMapLoadMs.
        Stopwatch cronometro = Stopwatch.StartNew();
        // Fast path: the destination was prefetched, so it is applied at once through an already
        // completed task. With _trocaSemTela set, the loading screen, the map-name update and
        // EnviarPedidoDeEntrada are skipped.
        if (_mapasVizinhos.Remove(MapPortals.Norm(mapa), out MapView pronto))
        {
            _trocaSemTela = true;
            _carregando = true;
            _hud.CongelarTela(4);
            ResourceCache.NewMap();
            // Incrementing the generation makes any load still in flight see a mismatch and free
            // its result.
            AplicarMapaBuscado(Task.FromResult(pronto), ++_geracaoDoMapa, mapa, x, y, dir, cronometro);
            return;
        }

        _trocaSemTela = false;

        // Uma construção de mapa iniciada antes desta troca é descartada ao chegar.
        int deTroca = ++_geracaoDoMapa;
        _carregando = true;
        _hud.ShowMapLoading(mapa);
        _hud.WarmUpWindows();
        ResourceCache.NewMap();
        // MapView.Load runs on the thread pool. The continuation defers AplicarMapaBuscado to the
        // main thread so the scene tree is changed only there, and it runs whether the load
        // succeeded or faulted.
        _ = Task.Run(() =>
            MapView.Load(mapa))
            .ContinueWith(t => Callable.From(() =>
                AplicarMapaBuscado(t, deTroca, mapa, x, y, dir, cronometro)).CallDeferred());
    }

    /// <summary>Efeito de chegada do jogador, uma vez só.</summary>
    void MostrarEfeitoDeChegada()
    {
        // The flag keeps this to a single run while it stays set; without a player or effects
        // manager nothing happens and the flag stays clear.
        if (_efeitoDeChegadaFeito || _efeitos == null || _jogador == null) return;
        _efeitoDeChegadaFeito = true;
        foreach (string efeito in new[] { "1", "4" })
            _efeitos.Spawn(efeito, new EffectContext { Owner = _jogador, Other = _jogador, Silent = true });
        // The player stays half transparent until AtualizarTelaDeCarregamento sets alpha back to 1
        // when the loading screen hides.
        _jogador.Sprite.Alpha = 0.5f;
        _jogadorTransparente = true;
        Morte.Aquecer(_jogador.GetParent());
    }

    /// <summary>A cada meio segundo, pré-carrega os mapas dos portais próximos do jogador.</summary>
    void VerificarPortaisProximos(double delta)
    {
        if (_jogador == null || _mapa == null) return;
        // This is a countdown: delta is subtracted each frame and the scan runs only when it
        // reaches zero, then it rearms for 0.5 s.
        if ((_tempoAteChecarPortais -= delta) > 0d) return;
        _tempoAteChecarPortais = 0.5;
        // Distance is measured in cells along both axes. A player at (100,100) and a portal at
        // (110,105) give 10+5=15, which is within 16, so that destination is prefetched.
        foreach (MapPortals.Portal portal in MapPortals.For(Session.MapName))
            if (Mathf.Abs(_jogador.CellX - portal.X) + Mathf.Abs(_jogador.CellY - portal.Y) <= 16f)
                PreCarregarMapaVizinho(portal.Dest);
    }

    void PreCarregarMapaVizinho(string destino)
    {
        string chave = MapPortals.Norm(destino);
        // The current map and empty names are never prefetched.
        if (string.IsNullOrEmpty(chave) || chave == MapPortals.Norm(Session.MapName)) return;
        if (_mapasVizinhos.ContainsKey(chave) || _mapasVizinhosCarregando.Contains(chave)) return;
        if (GraphicsSettings.UltraLeve) return;
        // Cached and in-flight neighbours count together, capped at two. With one cached and one
        // loading, a third request is ignored.
        if (_mapasVizinhos.Count + _mapasVizinhosCarregando.Count >= 2) return;
        // The key is marked as loading before the task starts, so the next scan half a second
        // later does not start a duplicate load.
        _mapasVizinhosCarregando.Add(chave);
        // The map that was current at request time is passed to GuardarMapaVizinho along with the
        // load result.
        string mapaDeOrigem = Session.MapName;
        _ = Task.Run(() =>
            Carga.EmSegundoPlano(() => MapView.Load(chave)))
            .ContinueWith(t => Callable.From(() =>
                GuardarMapaVizinho(chave, mapaDeOrigem, t)).CallDeferred());
    }

    void DescartarMapasVizinhos(string manter = null)
    {
        // The keys are copied because removing from the dictionary while enumerating it would
        // throw. A null manter discards every entry, and IsInstanceValid skips nodes that were
        // already freed.
        foreach (string chave in new List<string>(_mapasVizinhos.Keys))
            if (chave != manter && _mapasVizinhos.Remove(chave, out MapView vizinho) && IsInstanceValid(vizinho))
                vizinho.QueueFree();
    }

    void ContinueWalk(int x, int y)
    {
        // This runs deferred, so the player or map may have changed before it runs; the guard
        // re-checks them.
        if (_jogador == null || _mapa == null) return;
        AndarAteCelula(new Vector2I(x, y));
    }

    /// <summary>Esconde a tela de carregamento quando os frames ficam estáveis (ou após 4 s).</summary>
    void AtualizarTelaDeCarregamento(double delta)
    {
        if (!_telaDeCarregamento) return;
        _tempoNaTela += delta;
        // _menorFrame tracks the shortest frame seen since the screen appeared. It resets on the
        // first frame after _tempoNaTela was zeroed, when no stable frames exist and the elapsed
        // time equals this delta.
        _menorFrame = _framesEstaveis == 0 && _tempoNaTela <= delta ? delta : Math.Min(_menorFrame, delta);
        // A frame counts as stable below max(34 ms, 1.6 × the shortest frame). A shortest frame of
        // 16 ms gives a 34 ms limit, and 25 ms gives 40 ms. Any slower frame resets the streak to
        // zero.
        _framesEstaveis = delta < Math.Max(0.034, _menorFrame * 1.6) ? _framesEstaveis + 1 : 0;
        if (_framesEstaveis >= 12 || _tempoNaTela > 4d)
        {
            // Before hiding, one pass frees unused resources and runs GC while the screen still
            // covers the hitch, then the stable streak restarts. Clearing _coletaPendente makes
            // the next trigger hide the screen; after 6 s the collection is skipped.
            if (_coletaPendente && _tempoNaTela < 6d)
            {
                _coletaPendente = false;
                LiberarRecursosNaoUsados();
                GC.Collect();
                _framesEstaveis = 0;
                return;
            }
            _telaDeCarregamento = false;
            Log.Info($"[tela] carregamento escondido {Time.GetTicksMsec() - _mapaProntoMs} ms depois de entrar");
            if (_jogadorTransparente && _jogador != null)
            {
                _jogador.Sprite.Alpha = 1f;
                _jogadorTransparente = false;
            }
            _hud.HideMapLoading();
        }
    }

    void AgendarEnvioDosPontos(double segundos, int envio)
    {
        // The envio value is handed back unchanged to ContinuarEnvioDosPontos when the timer
        // fires.
        GetTree().CreateTimer(segundos).Timeout += () => ContinuarEnvioDosPontos(envio);
    }

    /// <summary>Monta o mapa carregado, coloca o jogador e avisa o servidor.</summary>
    void AplicarMapaBuscado(Task<MapView> carga, int geracao, string mapa, int x, int y, int dir, Stopwatch cronometro)
    {
        // A stale generation or a scene that left the tree discards the loaded map. _carregando is
        // left alone because a newer load owns it.
        if (geracao != _geracaoDoMapa || !IsInsideTree())
        {
            if (carga.IsCompletedSuccessfully) carga.Result.QueueFree();
            return;
        }
        _carregando = false;
        // On failure _mapa stays null, so the per-frame helpers that check it stay idle. The
        // preserved player is freed because its old map is already gone.
        if (!carga.IsCompletedSuccessfully)
        {
            _jogadorPreservado?.QueueFree();
            _jogadorPreservado = null;
            Log.Error($"Falha ao carregar o mapa {mapa}: {carga.Exception?.GetBaseException()}");
            MostrarErro("Falha ao carregar o mapa " + mapa + ": " + carga.Exception?.GetBaseException().Message);
            return;
        }

        _mapa = carga.Result;
        EvneVik.World.Luzes.Usar(_mapa.LuzesDoMapa);
        mapaVivo.Montar(_mapa.Rsw, _mapa.Gnd);
        EvneVik.World.GroundBuilder.Usar(_mapa.ChaoHd);
        AddChild(_mapa);
        _mapa.ForceUpdateTransform();
        _mapa.Root.ForceUpdateTransform();
        _mapa.ApplyLight();
        _mapa.Root.AddChild(_marcadorNoChao);
        reflexos.WaterY = _mapa.WaterY;
        // A new EffectManager is made for each map and added under the map Root, so it is freed
        // together with the map.
        _efeitos = new EffectManager();
        // The delegate reads _jogador at call time, so it follows the player assigned below.
        EffectManager.Eu = () => _jogador;
        _efeitos.Init(_mapa);
        _efeitos.CameraYaw = () => _camera.Yaw;
        _efeitos.CameraPitch = () => _camera.Pitch;
        _efeitos.ProcessPriority = 50;   // efeitos animam depois da MapView
        _mapa.Root.AddChild(_efeitos);

        CharInfo me = Session.Current;
        // Reuse path: the existing player node is moved onto the new map. Its on-screen virtue
        // display is cleared, then rebuilt deferred.
        if (_jogadorPreservado != null)
        {
            _jogador = _jogadorPreservado;
            Entity.IdDoJogador = _jogador.Id;
            _jogadorPreservado = null;
            _jogador.Rehome(_mapa, x, y, dir);
            if (_jogador.VirtudeNaTela.Count > 0)
            {
                _jogador.VirtudeNaTela.Clear();
                Entity doJogador = _jogador;
                Callable.From(() => MostrarVirtudes(doJogador)).CallDeferred();
            }
        }
        else
        {
            // A non-zero JobVisual overrides Job. A session speed of zero or less falls back to
            // 150.
            _jogador = new Entity
            {
                Id = Session.AccountId,
                Kind = EntityKind.Player,
                Job = me.JobVisual != 0 ? me.JobVisual : me.Job,
                Hair = me.Hair, HairColor = me.HairColor, ClothesColor = me.ClothesColor,
                HeadTop = me.HeadTop, HeadMid = me.HeadMid, HeadBottom = me.HeadBottom,
                Sex = me.Sex, Robe = me.Robe, BodyStyle = me.Body,
                Weapon = me.Weapon, Shield = me.Shield, Name = me.Name,
                Speed = me.Speed > 0 ? me.Speed : 150,
                CellX = x, CellY = y, ServerDir = dir, Hp = me.Hp, MaxHp = me.MaxHp, Sp = me.Sp, MaxSp = me.MaxSp,
                EffectState = me.Option,
                Transformado = _transformado
            };
            _raizDoJogador.AddChild(_jogador);
            _jogador.Init(_mapa);
        }
        _entrouNoMapaMs = Time.GetTicksMsec();
        // The points command is scheduled only on the first map entry. _pontosEnviados is set even
        // when cmd is null, so it is never tried again.
        if (!_pontosEnviados)
        {
            string cmd = CharSelectScreen.ComandoDosPontos(Enc.ToDisplay(me?.Name ?? ""));
            if (cmd != null)
                AgendarEnvioDosPontos(3d, CharSelectScreen.ComecarEnvioDosPontos(Enc.ToDisplay(me?.Name ?? ""), cmd));
        }
        _pontosEnviados = true;
        // Returning null while dead hides the bars. Math.Max(1, …) avoids dividing by zero: Hp 0
        // with MaxHp 0 gives 0/1 = 0.
        _jogador.BarsProvider = () => _jogador.IsDead ? null
            : (_jogador.Hp / (float)Math.Max(1, _jogador.MaxHp), _jogador.Sp / (float)Math.Max(1, _jogador.MaxSp), true);

        // The player is also kept in _entidades so packets addressed to its id find it.
        _entidades[_jogador.Id] = _jogador;
        Entity.IdDoJogador = _jogador.Id;
        _jogador.ApplyStates(true);
        Passos.Jogador = _jogador;
        AtualizarPasso();

        // The camera jumps straight to the arrival cell instead of easing there.
        _camera.Mapa = _mapa; _camera.Target = _mapa.RoToGlobal(_mapa.RoPosition(x, y));
        _camera.SnapToTarget();
        if (!_trocaSemTela) _hud.SetMapName(mapa);
        _hud.SetMinimap(mapa, _mapa.Gat.Width, _mapa.Gat.Height);
        _hud.SetCharacter(me);

        _framesEstaveis = 0; _tempoNaTela = 0d;
        // The loading screen is shown only after a full load; a prefetched map switches with no
        // screen.
        _telaDeCarregamento = !_trocaSemTela;

        if (_trocaSemTela && _direcaoAoTrocar >= 0)  // continua a caminhada que cruzou o portal
        {
            // The walk resumes four cells past the arrival point along the old heading. Arriving
            // at (50,80) with a step of (1,0) walks to (54,80). Resetting to -1 makes it happen
            // once.
            var (dx, dy) = PathFinder.DirStep(_direcaoAoTrocar);
            _direcaoAoTrocar = -1;
            CallDeferred(MethodName.ContinueWalk, x + dx * 4, y + dy * 4);
        }

        MostrarEfeitoDeChegada();
        AtualizarHudDoMapa();
        UI.PosicaoDasJanelas.ReabrirAbertas(_hud.GetNodeOrNull("HudRoot"));
        _clima.EnterMap(mapa, _mapa?.AoArLivre ?? true);
        Ceu.Entrar(mapa, _mapa?.AoArLivre ?? true);
        Ceu.Mostrar = _mapa?.MostrarCeu ?? false;
        _hud.SetWeather(_clima.Kind);
        MusicPlayer.PlayMap(mapa);
        ambiente?.EntrarNoMapa(mapa);
        // Test weather is forced over the map's own weather and reapplied by a timer that repeats
        // every 2 s; TestStrike adds a second repeating timer.
        if (!string.IsNullOrEmpty(TestWeather) && WeatherSystem.Names.TryGetValue(TestWeather, out var climaDeTeste))
        {
            _clima.SetManual(climaDeTeste);
            _clima.EnterMap(mapa, _mapa?.AoArLivre ?? true);
            var reforco = new Godot.Timer { WaitTime = 2d, Autostart = true };
            reforco.Timeout += () => ReforcarClimaDeTeste(climaDeTeste);
            AddChild(reforco);
            if (TestStrike)
            {
                var raio = new Godot.Timer { WaitTime = 3.5, Autostart = true };
                raio.Timeout += () => TestarRaio();
                AddChild(raio);
            }
        }
        // The entry request goes out only on full loads, not on seamless switches.
        if (!_trocaSemTela) EnviarPedidoDeEntrada();
        GameClient.Instance.Map.Send(new PacketWriter(125, 64), false);
        GameClient.Instance.Map.Send(new PacketWriter(872, 6).U32(_jogador.Id), false);
        // _mapaPronto becomes true only after the map, player, camera and HUD are set up;
        // TrocarDeMapa clears it first thing.
        _mapaPronto = true;
        Callable.From(() => RefrescarMinimapas()).CallDeferred();
        GameClient.Instance.Map?.Send(new PacketWriter(1095, 2), false);
        LastMapLoadMs = cronometro.ElapsedMilliseconds;
        _mapaProntoMs = Time.GetTicksMsec();
        Log.Info($"No mapa {mapa} ({x},{y}) em {LastMapLoadMs} ms");
        // The pending collection is used either by the loading-screen path or, when no screen is
        // shown, by ColetarLixoAposCarregar.
        _coletaPendente = true;
        _tempoParado = 0d; _tempoDesdeEntrada = 0d;
    }

    /// <summary>Coleta de lixo depois de entrar, quando o jogador fica parado por 1 s (ou após 30 s).</summary>
    void ColetarLixoAposCarregar(double delta)
    {
        // This waits until the loading screen is gone and nothing is loading, so after a full load
        // the loading-screen path usually runs the collection first.
        if (!_coletaPendente || _telaDeCarregamento || _carregando || _jogador == null) return;
        _tempoDesdeEntrada += delta;
        // The idle timer restarts whenever the player walks. Collection happens after 1 s idle or
        // 30 s after entry, whichever comes first.
        _tempoParado = _jogador.IsWalking ? 0d : _tempoParado + delta;
        if (_tempoParado < 1d && _tempoDesdeEntrada < 30d) return;
        _coletaPendente = false;
        GC.Collect();
    }

    void OnMapMove(Packet pacote)
    {
        GradeWindow.Fechar();
        if (_dialogoNpc.CutinVisible) _dialogoNpc.Cutin("", 255);
        BinReader leitor = pacote.Reader(2);
        // Layout: a 16-byte map name from offset 2, then the x and y cells as two u16 values.
        string mapa = leitor.FixedString(16);
        int x = leitor.U16();
        int y = leitor.U16();
        // Map names are compared ignoring case.
        if (_mapa != null && _jogador != null && string.Equals(mapa, Session.MapName, StringComparison.OrdinalIgnoreCase))
        {
            // Teleporte dentro do mesmo mapa: só reposiciona.
            _hud.FadeFlash();
            foreach (KeyValuePair<uint, Entity> par in _entidades)
                if (par.Value != _jogador) par.Value.QueueFree();
            _entidades.Clear();
            _portaisComEfeito.Clear();
            // The player is put back after the dictionary is cleared, since it is the only entity
            // kept.
            _entidades[_jogador.Id] = _jogador;
            _alvo = null;
            if (_jogador.IsDead)
            {
                _jogador.Revive();
                _hud.ShowDeath(false);
            }
            _jogador.SetPosition(x, y, -1);
            _camera.Target = _mapa.RoToGlobal(_jogador.Position);
            _camera.SnapToTarget();
            GameClient.Instance.Map.Send(new PacketWriter(125, 64), false);
            return;
        }
        // The heading is kept only if a walk destination was active. AplicarMapaBuscado then
        // continues that walk, but only on the seamless path.
        _direcaoAoTrocar = _destinoDaCaminhada != null && _jogador != null ? _jogador.ServerDir : -1;
        Session.MapName = mapa;
        TrocarDeMapa(mapa, x, y, 0);
    }

    void OnServerMove(Packet pacote)
    {
        BinReader leitor = pacote.Reader(2);
        // The map name is stored for the next connection; the two coordinates are read and
        // ignored.
        Session.MapName = leitor.FixedString(16);
        leitor.U16();
        leitor.U16();
        // The map server address is built from bytes 22–25 as a dotted quad, and the port is the
        // u16 at offset 26.
        string ip = $"{pacote.Data[22]}.{pacote.Data[23]}.{pacote.Data[24]}.{pacote.Data[25]}";
        int porta = BitConverter.ToUInt16(pacote.Data, 26);
        GameClient.Instance.ConnectMap(ip, porta);
    }

    void AoReceberUnidade(Packet pacote, TipoDeUnidade tipo)
    {
        if (_mapa == null) return;
        byte[] dados = pacote.Data;
        // Byte 4 is cast straight to EntityKind, except value 12, which is mapped to Npc.
        EntityKind tipoDeEntidade = (EntityKind)dados[4];
        if (dados[4] == 12) tipoDeEntidade = EntityKind.Npc;
        uint id = BitConverter.ToUInt32(dados, 5);
        // Packets about the player's own account are ignored once the player exists.
        if (id == Session.AccountId && _jogador != null) return;
        // From offset 37 on, walking packets are shifted by 4: HeadTop is read at 37 for a
        // standing unit and at 41 for a walking one.
        int desloc = tipo == TipoDeUnidade.Andando ? 4 : 0;   // o pacote de quem anda traz o início do passo
        Entity ent = ObterOuCriarEntidade(id);
        ent.Kind = tipoDeEntidade;
        // Speed is read as a signed 16-bit value and floored at 20.
        int velocidade = Math.Max(20, (int)BitConverter.ToInt16(dados, 13));
        if (Log.Diag && ent == _jogador && ent.Speed != velocidade)
            Log.Info($"[diag] velocidade (pacote de unidade): {ent.Speed} -> {velocidade}");
        ent.Speed = velocidade;
        ent.BodyState = BitConverter.ToInt16(dados, 15);
        ent.HealthState = BitConverter.ToInt16(dados, 17);
        ent.EffectState = BitConverter.ToInt32(dados, 19);
        ent.Job = BitConverter.ToInt16(dados, 23);
        ent.Hair = BitConverter.ToUInt16(dados, 25);
        ent.Weapon = (int)BitConverter.ToUInt32(dados, 27);
        ent.Shield = (int)BitConverter.ToUInt32(dados, 31);
        ent.HeadBottom = BitConverter.ToUInt16(dados, 35);
        ent.HeadTop = BitConverter.ToUInt16(dados, 37 + desloc);
        ent.HeadMid = BitConverter.ToUInt16(dados, 39 + desloc);
        ent.HairColor = BitConverter.ToInt16(dados, 41 + desloc);
        ent.ClothesColor = BitConverter.ToInt16(dados, 43 + desloc);
        ent.HeadDir = BitConverter.ToInt16(dados, 45 + desloc);
        ent.Robe = BitConverter.ToUInt16(dados, 47 + desloc);
        ent.Sex = dados[62 + desloc];
        // For pets, HeadBottom is mirrored into AcessorioDoMascote.
        if (tipoDeEntidade == EntityKind.Pet && ent.AcessorioDoMascote != ent.HeadBottom)
            ent.AcessorioDoMascote = ent.HeadBottom;
        if (ent.Job == 722 && tipoDeEntidade != EntityKind.Player)
        {
            // Bandeira de guilda: o id da guilda vem nos dois acessórios.
            ent.GuildaDaBandeira = (uint)(ent.HeadTop << 16 | ent.HeadMid);
            ent.HeadTop = 0;
            ent.HeadMid = 0;
            ent.HeadBottom = 0;
        }
        // Only players carry a guild id in this packet; other kinds use 0.
        uint guilda = tipoDeEntidade == EntityKind.Player ? BitConverter.ToUInt32(dados, 49 + desloc) : 0u;
        if (tipoDeEntidade == EntityKind.Player)
        {
            // The name request goes out once per entity, and again whenever its guild changes;
            // FullNameRequested stops repeats for the same guild.
            if (guilda != ent.GuildId || !ent.FullNameRequested)
            {
                ent.GuildId = guilda;
                ent.FullNameRequested = true;
                GameClient.Instance.Map?.Send(new PacketWriter(872, 6).U32(id), false);
                Guild.EnsureEmblem(guilda);
            }
        }
        // The three layouts differ in where level, HP and name sit. A standing unit has a dead
        // flag at 68 and level at 69, HP at 73 and name at 84. A spawning unit has no dead byte,
        // so each is one byte earlier. A walking unit starts at 75, 79 and 90.
        switch (tipo)
        {
            case TipoDeUnidade.Parado:
            {
                PosCodec.Decode3(dados, 63, out int x, out int y, out int dir);
                ent.IsDead = dados[68] == 1;
                ConcluirUnidade(ent, dados, 69, 73, 84);
                ent.SetPosition(x, y, dir);
                if (ent.IsDead) ent.Die();
                break;
            }
            case TipoDeUnidade.Surgindo:
            {
                PosCodec.Decode3(dados, 63, out int x, out int y, out int dir);
                ConcluirUnidade(ent, dados, 68, 72, 83);
                ent.SetPosition(x, y, dir);
                break;
            }
            default:
            {
                PosCodec.Decode6(dados, 67, out int x0, out int y0, out int x1, out int y1);
                // This must be captured before ConcluirUnidade, which creates the sprite. A new
                // walking unit is placed at its walk start before WalkTo runs.
                bool semSprite = ent.Sprite == null;
                ConcluirUnidade(ent, dados, 75, 79, 90);
                if (semSprite) ent.SetPosition(x0, y0, -1);
                // The walk start time sits at offset 37, ahead of the shifted fields.
                ent.WalkTo(x0, y0, x1, y1, RelogioServidor.InicioDoAndar(BitConverter.ToUInt32(dados, 37)));
                break;
            }
        }
        // The 4-byte virtue value at 57+desloc is read only if the packet reaches offset
        // 61+desloc.
        if (dados.Length >= 61 + desloc)
            DefinirVirtudePacote(ent, BitConverter.ToInt32(dados, 57 + desloc));
    }

    void ConcluirUnidade(Entity ent, byte[] dados, int posNivel, int posHp, int posNome)
    {
        if (ent.Kind == EntityKind.Player)
            ent.BodyStyle = BitConverter.ToUInt16(dados, posNome - 2);
        ent.Level = BitConverter.ToInt16(dados, posNivel);
        ent.MaxHp = BitConverter.ToInt32(dados, posHp);
        ent.Hp = BitConverter.ToInt32(dados, posHp + 4);
        // The name is at most 24 bytes, or whatever remains when the packet is shorter.
        string nome = new BinReader(dados, posNome).FixedString(Math.Min(24, dados.Length - posNome));
        // A missing sprite means the unit is not yet in the scene: it is added under the map Root
        // and initialised. Otherwise only its look and name are refreshed.
        bool nova = ent.Sprite == null;
        if (!string.IsNullOrEmpty(nome)) ent.Name = nome;
        if (nova)
        {
            _mapa.Root.AddChild(ent);
            ent.Init(_mapa);
        }
        else
        {
            ent.RefreshLook();
            ent.UpdateName();
        }
        ent.ApplyStates(false);
        // NPC units with Job 45 are treated as portals. They get a warp effect unless their cell
        // is a seamless portal of the current map.
        bool portal = ent.Job == 45 && (ent.Kind == EntityKind.Npc || ent.Kind == EntityKind.NpcEvent);
        if (portal && !MapPortals.IsSeamless(Session.MapName, ent.CellX, ent.CellY))
            Callable.From(() => CriarEfeitoDePortal(ent)).CallDeferred();
        if (string.IsNullOrEmpty(ent.Name))
            GameClient.Instance.Map.Send(new PacketWriter(872, 6).U32(ent.Id), false);
        if (ent.Id == IdDoClone) AtualizarVisibilidadeDoJogador();
        AplicarMissao(ent);
    }

    /// <summary>
    /// The clone id is the account id negated as a 32-bit int and read back as uint. Account
    /// 2000000 gives 4294967296 − 2000000 = 4292967296.
    /// </summary>
    uint IdDoClone => (uint)(-(int)Session.AccountId);

    /// <summary>Esconde o sprite do jogador enquanto o clone dele estiver no mapa.</summary>
    void AtualizarVisibilidadeDoJogador()
    {
        if (_jogador?.Sprite == null || !IsInstanceValid(_jogador)) return;
        // A clone counts only while its node is valid and not queued for deletion.
        bool cloneVivo = _entidades.TryGetValue(IdDoClone, out Entity clone) && IsInstanceValid(clone) && !clone.IsQueuedForDeletion();
        _jogador.Sprite.Visible = !cloneVivo;
    }

    Entity ObterOuCriarEntidade(uint id)
    {
        // The new entity is registered before its fields are filled, so the caller fills it in
        // place.
        if (_entidades.TryGetValue(id, out Entity ent)) return ent;
        ent = new Entity { Id = id };
        _entidades[id] = ent;
        if (ent.BarsProvider == null)
            ent.BarsProvider = () => BarrasDe(id);
        return ent;
    }

    (float, float, bool)? BarrasDe(uint id)
    {
        // Tuple items 1 and 2 are HP and max HP, and 3 and 4 are SP and max SP. Without a max SP
        // the SP ratio is 0 and the third value is false.
        if (_barrasConhecidas.TryGetValue(id, out var barras) && barras.Item2 > 0L)
            return ((float)barras.Item1 / barras.Item2, barras.Item4 > 0L ? (float)barras.Item3 / barras.Item4 : 0f, barras.Item4 > 0L);
        // The unit whose id matches Homun.Gid uses those values when no bars are known; id 0 never
        // matches.
        if (id != 0u && id == Homun.Gid && Homun.MaxHp > 0L)
            return ((float)Homun.Hp / Homun.MaxHp, Homun.MaxSp > 0L ? (float)Homun.Sp / Homun.MaxSp : 0f, Homun.MaxSp > 0L);
        return null;
    }

    void RegistrarHandlersExtras()
    {
        _handlers[0x081D] = AoReceber081D;
        _handlers[0x081E] = AoReceber081E;
        _handlers[0x0B6B] = AoReceber0B6B;
        _handlers[0x0B6C] = AoReceber0B6C;
    }

    void AoSumirUnidade(Packet pacote)
    {
        uint id = BitConverter.ToUInt32(pacote.Data, 2);
        // Byte 6 is the vanish type. Type 1 is treated as death, types 2 and 3 add an effect for
        // visible players, and every non-death type clears the unit's state.
        int tipo = pacote.Data[6];
        if (tipo == 1) EncerrarMercenario(id);   // o mercenario morto leva a ficha (o fim do contrato chega no 0x0291); o que so sai de vista a guarda
        if (!_entidades.TryGetValue(id, out Entity ent)) return;
        // The player entity is never removed here; it only dies on type 1.
        if (ent == _jogador)
        {
            if (tipo == 1)
            {
                _jogador.Die();
                _hud.ShowDeath(true);
            }
            return;
        }
        if (tipo != 1) LimparEstadoDe(id);
        if (tipo == 2 || tipo == 3)
        {
            if (_mapa != null && ent.Visible && ent.Kind == EntityKind.Player)
                _efeitos?.Spawn("304", new EffectContext
                {
                    Position = new EffPos((int)ent.CellX, (int)ent.CellY, -_mapa.HeightAt(ent.CellX + 0.5f, ent.CellY + 0.5f))
                });
        }
        if (tipo == 1)
        {
            ent.Die();
            // Dead non-players are removed after 1.5 s so the death can play; dead players stay on
            // the map.
            if (ent.Kind != EntityKind.Player)
                GetTree().CreateTimer(1.5).Timeout += () => RemoverEntidade(id, ent);
        }
        else
        {
            RemoverEntidade(id, ent);
        }
    }

    void CriarEfeitoDePortal(Entity portal)
    {
        // HashSet.Add returns false when the portal already has an effect, which prevents
        // duplicates.
        if (_efeitos == null || !_portaisComEfeito.Add(portal.Id)) return;
        if (EffectDb.Get("warpnpc") == null) return;
        int x = Mathf.RoundToInt(portal.CellX);
        int y = Mathf.RoundToInt(portal.CellY);
        // The effect is persistent and tagged with the portal id, so RemoverEntidade can remove it
        // by that tag.
        _efeitos.Spawn("warpnpc", new EffectContext
        {
            Position = new EffPos(x, y, -_mapa.HeightAt(x + 0.5f, y + 0.5f)),
            Persistent = true,
            Tag = "warpnpc:" + portal.Id
        });
    }

    void RemoverEntidade(uint id, Entity ent)
    {
        if (_portaisComEfeito.Remove(id)) _efeitos?.RemoveTag("warpnpc:" + id);
        EsquecerEntidade(id);
        _efeitos?.TirarDeVezDe(ent);
        // These two state tags are removed only for units recorded in _comEstadoVisual.
        if (_comEstadoVisual.Remove(id))
        {
            _efeitos?.RemoveTag("estado:1:" + id);
            _efeitos?.RemoveTag("estado:8192:" + id);
        }
        // The dictionary entry is dropped only if it still holds this instance. A newer entity
        // with the same id, for example one that reappeared during the 1.5 s delay, is kept.
        if (_entidades.TryGetValue(id, out Entity atual) && atual == ent) _entidades.Remove(id);
        if (_alvo == ent) _alvo = null;
        ent.QueueFree();
        if (id == IdDoClone) AtualizarVisibilidadeDoJogador();
    }

    void AoAndarUnidade(Packet pacote)
    {
        uint id = BitConverter.ToUInt32(pacote.Data, 2);
        PosCodec.Decode6(pacote.Data, 6, out int x0, out int y0, out int x1, out int y1);
        // The player's own walks arrive through AoAndarJogador, so it is skipped here.
        if (_entidades.TryGetValue(id, out Entity ent) && ent != _jogador)
            ent.WalkTo(x0, y0, x1, y1, RelogioServidor.InicioDoAndar(BitConverter.ToUInt32(pacote.Data, 12)));
    }

    void AoAndarJogador(Packet pacote)
    {
        PosCodec.Decode6(pacote.Data, 6, out int x0, out int y0, out int x1, out int y1);
        if (Log.Diag && _jogador != null)
            Log.Info($"[diag] andar (0x0087): servidor ({x0},{y0}) -> ({x1},{y1}), cliente em ({_jogador.CellX:0.0},{_jogador.CellY:0.0})");
        if (Log.Diag && _celulaClicada.HasValue && _tempoDePreMovimento < 0d)
            Log.Info($"[diag] clique->andar: {Time.GetTicksMsec() - _cliqueEmMs:0} ms (resposta do servidor)");
        if (Log.Diag && TesteSemPreMover)
            Log.Info($"[diag] clique->andar: {Time.GetTicksMsec() - _ultimoCliqueMs:0} ms (resposta do servidor)");
        AoConfirmarAndar();
        // In this packet the walk start time is at offset 2, not 12 as in AoAndarUnidade.
        _jogador?.WalkTo(x0, y0, x1, y1, RelogioServidor.InicioDoAndar(BitConverter.ToUInt32(pacote.Data, 2)));
    }

    void AoPararUnidade(Packet pacote)
    {
        uint id = BitConverter.ToUInt32(pacote.Data, 2);
        int x = BitConverter.ToUInt16(pacote.Data, 6);
        int y = BitConverter.ToUInt16(pacote.Data, 8);
        if (Log.Diag && _jogador != null && id == _jogador.Id)
            Log.Info($"[diag] parar (0x0088): servidor ({x},{y}), cliente em ({_jogador.CellX:0.0},{_jogador.CellY:0.0})");
        // Stop packets for unknown ids are ignored.
        if (_entidades.TryGetValue(id, out Entity ent))
            ent.StopAt(x, y);
    }

    void OnChangeDirection(Packet pacote)
    {
        uint id = BitConverter.ToUInt32(pacote.Data, 2);
        if (!_entidades.TryGetValue(id, out Entity ent)) return;
        // The head direction is the u16 at offset 6 and the body direction is byte 8.
        ent.HeadDir = BitConverter.ToUInt16(pacote.Data, 6);
        ent.ServerDir = pacote.Data[8];
    }

    /// <summary>Vira o jogador para a célula indicada e avisa o servidor.</summary>
    void VirarPara(int x, int y)
    {
        if (_jogador == null) return;
        // Only the sign of each delta is used. Player at (10,10) with target (13,8) gives dx 3, dy
        // −2, so the signs are (1,−1), a diagonal.
        int dx = x - Mathf.RoundToInt(_jogador.CellX);
        int dy = y - Mathf.RoundToInt(_jogador.CellY);
        if (dx == 0 && dy == 0) return;
        int dir = PathFinder.ServerDir(Math.Sign(dx), Math.Sign(dy));
        // Nothing is sent if the player already faces that way with the head straight.
        if (dir == _jogador.ServerDir && _jogador.HeadDir == 0) return;
        _jogador.ServerDir = dir;
        _jogador.HeadDir = 0;
        GameClient.Instance.Map?.Send(new PacketWriter(865, 5).U16(0).U8(dir), false);
    }

    /// <summary>Pede para sentar ou levantar (sem valor, alterna), no máximo a cada 500 ms.</summary>
    void AlternarSentar(bool? sentar = null)
    {
        ulong agora = Time.GetTicksMsec();
        // Requests are throttled to one per 500 ms and ignored while dead.
        if (_jogador == null || _jogador.IsDead || agora - _ultimoSentarMs < 500ul) return;
        _ultimoSentarMs = agora;
        // With no argument it toggles against _sentado; this method only sends the request and
        // does not change _sentado.
        bool sentando = sentar ?? !_sentado;
        GameClient.Instance.Map?.Send(new PacketWriter(1079, 7).U32(0u).U8(sentando ? 2 : 3), false);
    }
}
