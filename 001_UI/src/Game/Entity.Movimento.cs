/*
 * Moves an entity across the map and drives its sprite actions. Walk requests (WalkTo, PreMover,
 * DeslizarRapido) turn a list of cells into two parallel lists, _path and _pathTempos, which pair
 * each waypoint with a server-clock time in milliseconds. Each frame, _Process calls AvancarPasso
 * to move CellX/CellY along those lists. A separate timed slide (_saltando) interpolates position
 * and adds a parabolic height. Action timers (_actionTimer, _afterAction, _readyTimer) decide
 * which action follows an attack, hurt or skill pose. SetPosition, StopAt, Rehome and ClearPath
 * reset the walk state before snapping, so the next frame's AvancarPasso cannot pull the entity
 * back along an old path.
 */
using System;
using System.Collections.Generic;
using Godot;
using EvneVik.Core;
using EvneVik.Data;
using EvneVik.Effects;
using EvneVik.Net;
using EvneVik.Resources;
using EvneVik.World;

namespace EvneVik.Game;

/// <summary>
/// An entity on the map: identity, position, appearance and current action.
/// </summary>
public partial class Entity : Node3D
{
    /// <summary>
    /// Height of the slide arc. 4·h·k·(1−k) is 0 at both ends and peaks at h when k = 0.5; for
    /// example, h = 2 and k = 0.25 gives 2·4·0.25·0.75 = 1.5. The clamp keeps the height from going
    /// negative after the slide's time has passed.
    /// </summary>
    private float ArcoDoPulo()
    {
        if (!_saltando) return 0f;
        float k = Mathf.Clamp(_saltoProgresso / _saltoDuracao, 0f, 1f);
        return _saltoAltura * 4f * k * (1f - k);
    }

    /// <summary>Advances the straight slide toward its destination cell.</summary>
    private void AdvanceSlide(double dt)
    {
        // dt is the frame delta in seconds from _Process, so _saltoProgresso and _saltoDuracao
        // share that unit.
        if (!_saltando) return;
        _saltoProgresso += (float)dt;
        // k is capped at 1 so the lerp never overshoots _saltoPara.
        float k = Mathf.Min(1f, _saltoProgresso / _saltoDuracao);
        Vector2 pos = _saltoDe.Lerp(_saltoPara, k);
        CellX = pos.X;
        CellY = pos.Y;
        // On completion the flag is cleared and the exact destination is written, so ArcoDoPulo
        // returns 0 from the next frame.
        if (k >= 1f)
        {
            _saltando = false;
            CellX = _saltoPara.X;
            CellY = _saltoPara.Y;
        }
    }

    /// <summary>Warp to an exact cell (server always authoritative for position).</summary>
    public void SetPosition(int x, int y, int dir = -1)
    {
        // Already sliding toward this same cell: only take the new facing.
        if (_saltando && x == (int)_saltoPara.X && y == (int)_saltoPara.Y)
        {
            if (dir >= 0) ServerDir = dir;
            return;
        }
        // Any other cell cancels both the slide and the path; otherwise AdvanceSlide or
        // AvancarPasso would drag the entity away from the warped cell on the next frame.
        _saltando = false;
        ClearPath();
        CellX = x;
        CellY = y;
        if (dir >= 0) ServerDir = dir;
        FixarChao();
        // The idle action is skipped while dead or while a skill pose owns the sprite.
        if (!IsDead && !_poseAtiva) Sprite?.SetAction(0, true, true);
    }

    /// <summary>Tamanho da fonte dos rótulos: 12 numa janela de 1080 linhas, crescendo com a altura dela.</summary>
    private static int TamanhoDeTexto
    {
        get
        {
            // Without a NameLayer it assumes 1080 lines, giving 12. A 2160-line viewport gives
            // 12·2 = 24, and the Max keeps smaller windows at 12, never below.
            float altura = NameLayer == null ? 1080f : NameLayer.GetViewportRect().Size.Y;
            return Mathf.RoundToInt(12f * Mathf.Max(1f, altura / 1080f));
        }
    }

    /// <summary>
    /// Both the name label and the guild row start hidden and ignore the mouse, so they never block
    /// clicks on the map. They are only attached when NameLayer exists.
    /// </summary>
    private void BuildLabels()
    {
        int fontSize = TamanhoDeTexto;
        _nomeLabel = new Label
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            MouseFilter = Control.MouseFilterEnum.Ignore,
            Visible = false,
        };
        _nomeLabel.AddThemeFontSizeOverride("font_size", fontSize);
        _nomeLabel.AddThemeColorOverride("font_color", Colors.White);
        _nomeLabel.AddThemeColorOverride("font_outline_color", new Color(0f, 0f, 0f, 0.9f));
        _nomeLabel.AddThemeConstantOverride("outline_size", 4);
        NameLayer?.AddChild(_nomeLabel);

        // Emblema e nome da guilda
        _linhaDaGuilda = new HBoxContainer
        {
            MouseFilter = Control.MouseFilterEnum.Ignore,
            Visible = false,
        };
        _linhaDaGuilda.AddThemeConstantOverride("separation", 2);
        _emblemaDaGuilda = new TextureRect
        {
            Size = new Vector2(24f, 24f),
            ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
            StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered,
            MouseFilter = Control.MouseFilterEnum.Ignore,
        };
        _guildaLabel = new Label
        {
            MouseFilter = Control.MouseFilterEnum.Ignore,
            VerticalAlignment = VerticalAlignment.Center,
        };
        _guildaLabel.AddThemeFontSizeOverride("font_size", fontSize);
        _guildaLabel.AddThemeColorOverride("font_color", Colors.White);
        _guildaLabel.AddThemeColorOverride("font_outline_color", new Color(0f, 0f, 0f, 0.9f));
        _guildaLabel.AddThemeConstantOverride("outline_size", 4);
        _linhaDaGuilda.AddChild(_guildaLabel);
        _guildaLabel.AddChild(_emblemaDaGuilda);
        NameLayer?.AddChild(_linhaDaGuilda);
    }

    /// <summary>
    /// Map warp arrival: pose is relative to the new map — drop walking from the old cell,
    /// redraw the sprite and refresh the transforms so no frame keeps the pose from the old map.
    /// </summary>
    public void Rehome(MapView map, int x, int y, int dir)
    {
        // The map reference is replaced first, so the later steps here and any later WalkTo
        // pathfinding use the new map's grid.
        _mapa = map;
        // Any walk from the old map is dropped, because its waypoints are cells of that map.
        ClearPath();
        CellX = x;
        CellY = y;
        if (dir >= 0) ServerDir = dir;

        FixarChao();
        Sprite?.Redesenhar();
        // The transforms of the entity, its sprite and each 3D child of the sprite are forced in
        // this same frame, so nothing renders one frame at the old map's pose.
        ForceUpdateTransform();
        Sprite?.ForceUpdateTransform();
        if (Sprite != null)
            foreach (Node child in Sprite.GetChildren())
                if (child is Node3D n3d) n3d.ForceUpdateTransform();
    }

    /// <summary>
    /// Walks from the server's from-cell to the target along the official path, falling back
    /// to a straight line when no path exists. `inicioServidor` is the server time the walk
    /// started (null = now).
    /// </summary>
    public void WalkTo(int fromX, int fromY, int toX, int toY, double? inicioServidor = null)
    {
        // Without a map there is no grid to search, so the request is ignored.
        if (_mapa == null) return;

        // Dead entities drop any remaining path and do not start a new walk.
        if (IsDead)
        {
            ClearPath();
            return;
        }

        // Timestamps start at the server's start time, so a message that arrives late places the
        // entity partway along the route.
        double agora = inicioServidor ?? RelogioServidor.Agora;

        // Zero-length move: an idle entity that is more than 0.01 cell away snaps to the target,
        // while one that is walking keeps its current route.
        if (fromX == toX && fromY == toY)
        {
            if (!_walking)
            {
                if (new Vector2(CellX, CellY).DistanceTo(new Vector2(toX, toY)) > 0.01f)
                    StopAt(toX, toY);
            }
            return;
        }

        // Authoritative server path goes first.
        List<Vector2I> steps =
            PathFinder.FindOficial(_mapa.Gat, fromX, fromY, toX, toY, out bool naoAchou, Voa);
        Vector2 animFrom = new(fromX, fromY);
        // Own player: retry from the current client cell.
        if (steps.Count == 0 && Kind == EntityKind.Player && Id == IdDoJogador)
        {
            Vector2I cur = new(Mathf.RoundToInt(CellX), Mathf.RoundToInt(CellY));
            steps = PathFinder.FindOficial(_mapa.Gat, cur.X, cur.Y, toX, toY, out naoAchou, Voa);
            animFrom = new Vector2(CellX, CellY);
        }

        // A busca desistiu: fica parado como o oficial, sem atravessar paredes em linha reta
        if (steps.Count == 0 && naoAchou)
        {
            if (Log.Diag) Log.Info($"[diag] busca desistiu (149 pontos): {Name} ({fromX},{fromY}) -> ({toX},{toY}), fica parado como o oficial");
            bool estavaAndando = _walking;
            ClearPath();
            if (estavaAndando && !IsDead && Sprite != null && Sprite.Action == 1)
                Sprite.SetAction(0, true, true);
            return;
        }

        // Any other empty result falls back to a straight cell line from the server's start cell.
        if (steps.Count == 0)
        {
            steps = PathFinder.LinhaReta(fromX, fromY, toX, toY);
            animFrom = new Vector2(fromX, fromY);
            if (Log.Diag) Log.Info($"[diag] sem caminho: {Name} ({fromX},{fromY}) -> ({toX},{toY}), andando em linha reta");
            // An empty straight line as well means there is nothing to walk, so the entity snaps
            // to the target.
            if (steps.Count == 0) { StopAt(toX, toY); return; }
        }

        if (Log.Diag)
        {
            // Diagnostic only: logs when the client position trails the walk's start by 2 or more
            // cells.
            float gap = new Vector2(CellX, CellY).DistanceTo(animFrom);
            if (gap >= 2f) Log.Info($"[diag] pulo: {Name} lag={gap:0.0} cliente=({CellX:0.0},{CellY:0.0}) servidor=({fromX},{fromY}) vel={Speed}");
        }

        AndarPorTotal(animFrom, steps, agora);
    }

    /// <summary>Começa a andar até a célula antes da resposta do servidor, só se o servidor for aceitar o caminho.</summary>
    public void PreMover(int toX, int toY)
    {
        // Client-side prediction. The walk starts before the server replies, and only if
        // ServidorAceita approves the path from the current rounded cell.
        if (_mapa == null || IsDead) return;
        Vector2I cur = new(Mathf.RoundToInt(CellX), Mathf.RoundToInt(CellY));
        if (cur.X == toX && cur.Y == toY) return;
        var p = PathFinder.FindOficial(_mapa.Gat, cur.X, cur.Y, toX, toY, out _, Voa);
        if (!PathFinder.ServidorAceita(_mapa.Gat, cur.X, cur.Y, p, Voa)) return;
        AndarPorTotal(new Vector2(CellX, CellY), p, RelogioServidor.Agora);
    }

    private void AndarPorTotal(Vector2 De, List<Vector2I> p, double agora)
    {
        // Starting a walk ends any fast slide and releases any skill pose before the new timeline
        // is built.
        EndFastSlide();
        SoltarPoseDeSkill();
        ComputarPulo(De, p, agora, Speed);
        // O caminho inteiro já teria terminado no relógio atual: recalcula a partir de agora, mais rápido
        double terminaAntes = RelogioServidor.Agora;
        // If the whole route would already be over, for example because inicioServidor is old, the
        // route is rebuilt from now at 10/13 of the ms per cell. With Speed 150 this gives about
        // 115 ms per cell, so the entity catches up faster.
        if (_pathTempos.Count > 0 && _pathTempos[^1] <= terminaAntes)
            ComputarPulo(De, p, terminaAntes, Speed * 10f / 13f);
        bool jaAndava = _walking;
        // A path holding only the start point is not a walk.
        _walking = _path.Count > 1;
        // -1 makes AvancarPasso call StartDirectionAnim on the first segment.
        _rotaSeg = -1;
        // The walk action is only (re)set when a walk begins or the sprite left action 1, so
        // updating a route does not restart the cycle. DistanciaAndada is reset only on a fresh
        // start.
        if (_walking && !IsDead && Sprite != null && (!jaAndava || Sprite.Action != 1))
        {
            if (!jaAndava) Sprite.DistanciaAndada = 0f;
            Sprite.SetAction(1, true, true);
            _actionTimer = 0;
            _afterAction = -1;
        }
    }

    private void ComputarPulo(Vector2 De, List<Vector2I> p, double agora,
        float velocidadeMsPorCelula)
    {
        // Index 0 is the start position at time agora, and index i+1 pairs cell p[i] with its
        // arrival time.
        _path.Clear();
        _pathTempos.Clear();
        _path.Add(De);
        _pathTempos.Add(agora);
        double tempo = agora;
        Vector2 anterior = De;
        for (int i = 0; i < p.Count; i++)
        {
            Vector2 here = new(p[i].X, p[i].Y);
            // Primeiro passo pela distância real; depois célula reta ou diagonal, em ms inteiros
            tempo += i == 0
                ? (int)(anterior.DistanceTo(here) * velocidadeMsPorCelula)
                : (here.X != anterior.X && here.Y != anterior.Y
                    ? (int)(velocidadeMsPorCelula * 1.414f) : (int)velocidadeMsPorCelula);
            _path.Add(here);
            _pathTempos.Add(tempo);
            anterior = here;
        }
    }

    /// <summary>Milliseconds left until the current walk reaches its last waypoint (0 when not walking).</summary>
    public double TempoRestanteMs => _walking && _pathTempos.Count > 0
        ? Math.Max(0, _pathTempos[^1] - RelogioServidor.Agora) : 0;

    /// <summary>
    /// Advance position along the path based on the server clock, snapping to the last
    /// waypoint and returning to idle when the path runs out.
    /// </summary>
    private void AvancarPasso()
    {
        double now = RelogioServidor.Agora;
        // On the first call _ultimaHora is NaN, so lastNow equals now and nothing moves this
        // frame.
        double lastNow = double.IsNaN(_ultimaHora) ? now : _ultimaHora;
        _ultimaHora = now;

        if (!_walking || _path.Count < 2) return;
        int last = _path.Count - 1;

        // seg becomes the first waypoint whose arrival time is still ahead. Segments whose time
        // has passed are skipped within a single frame.
        int seg = 1;
        while (seg <= last && _pathTempos[seg] <= now) seg++;

        // Every arrival time has passed: snap to the last waypoint, leave the walk and go back to
        // idle unless dead.
        if (seg > last)
        {
            CellX = _path[last].X; CellY = _path[last].Y;
            _walking = false;
            _rotaSeg = -1;
            EndFastSlide();
            if (!IsDead && Sprite != null)
                Sprite.SetAction(0, true, true);
            return;
        }

        Vector2 to = _path[seg];
        // dt is the time still left at the previous frame, so the position covers the fraction
        // elapsed/dt of the remaining gap. With 100 ms left and 25 ms elapsed it moves a quarter
        // of the way. It reaches the waypoint exactly at its time and absorbs any lag.
        double dt = _pathTempos[seg] - lastNow;
        double elapsed = now - lastNow;

        if (dt > 0 && elapsed > 0)
        {
            float t = (float)(elapsed / dt);
            Vector2 cur = new(CellX, CellY);
            Vector2 next = cur + (to - cur) * t;
            CellX = next.X;
            CellY = next.Y;

            // Derive ServerDir from the sub-cell movement so direction stays continuous.
            Vector2 delta = next - cur;
            if (delta.LengthSquared() > 1e-8f)
            {
                // The movement angle is rounded to a multiple of 45°. A delta of (1,1) gives idx
                // 1, and cos/sin round to (1,1) before being passed to ServerDir.
                int idx = Mathf.RoundToInt(Mathf.Atan2(delta.Y, delta.X) / (Mathf.Pi / 4f));
                ServerDir = PathFinder.ServerDir(
                    Mathf.RoundToInt(Mathf.Cos(idx * Mathf.Pi / 4f)),
                    Mathf.RoundToInt(Mathf.Sin(idx * Mathf.Pi / 4f)));
                if (Sprite != null) Sprite.DistanciaAndada += delta.Length();
            }
        }

        // Entering a new segment triggers StartDirectionAnim once per segment, not once per frame.
        if (seg != _rotaSeg)
        {
            Vector2 ant = _path[seg - 1];
            _rotaSeg = seg;
            StartDirectionAnim(ant, _path[seg]);
        }
    }

    /// <summary>True while a fast slide is in progress.</summary>
    public bool DeslizandoRapido => _deslizeRapido && _walking;

    /// <summary>True while walking along a path.</summary>
    public bool Andando => _walking;

    /// <summary>Move in a straight line at the fast slide speed, holding the slide frame.</summary>
    public void DeslizarRapido(int x, int y)
    {
        // Without a map, a sprite or life, the slide becomes an instant warp, as it also does at
        // 336 when the straight line is empty.
        if (_mapa == null || IsDead || Sprite == null)
        {
            SetPosition(x, y);
            return;
        }
        Vector2I cur = new(Mathf.RoundToInt(CellX), Mathf.RoundToInt(CellY));
        var steps = PathFinder.LinhaReta(cur.X, cur.Y, x, y);
        if (steps.Count == 0)
        {
            SetPosition(x, y);
            return;
        }
        _saltando = false;
        ClearPath();
        // Unlike AndarPorTotal, there is no late-start recompute; timing uses VelocidadeDoDeslize
        // ms per cell from now.
        ComputarPulo(new Vector2(CellX, CellY), steps, RelogioServidor.Agora, VelocidadeDoDeslize);
        _walking = _path.Count > 1;
        _rotaSeg = -1;
        // The flag is set after ClearPath, because ClearPath calls EndFastSlide, which would
        // otherwise clear it at once.
        _deslizeRapido = true;
        _actionTimer = 0;
        _afterAction = -1;
        Sprite.SetAction(1, true, true);
        // Frame 7 is held until EndFastSlide restores -1, either when the walk ends or when a new
        // walk starts.
        Sprite.ForcedFrame = 7;
    }

    private void EndFastSlide()
    {
        if (!_deslizeRapido) return;
        _deslizeRapido = false;
        if (Sprite != null) Sprite.ForcedFrame = -1;
    }

    private void ClearPath()
    {
        // Position and sprite action are left untouched; each caller snaps or changes the action
        // itself.
        EndFastSlide();
        _path.Clear();
        _pathTempos.Clear();
        _rotaSeg = -1;
        _walking = false;
    }

    /// <summary>Golpe/dano em curso.</summary>
    public bool EmGolpeOuDano =>
        !IsDead && _actionTimer > 0 && Sprite != null
        && Sprite.Action is 3 or 5 or 10 or 11;

    // Modelos 3D (.gr2): troca pelo desenho 2D alternativo quando ele existe.
    private static string TrocarkGr2(string? modelo)
    {
        // Names that are not .gr2, including null, come back unchanged.
        if (modelo == null || !modelo.EndsWith(".gr2", StringComparison.OrdinalIgnoreCase)) return modelo!;
        // Both found replacements and misses are cached, so each model is searched and logged only
        // once.
        if (TrocasDeSprite.TryGetValue(modelo, out string? ja)) return ja;
        string resultado = modelo;
        // Candidates are tried in order, and the first one with a monster or NPC .spr wins;
        // otherwise the original name is kept.
        if (SpritesDosModelos.TryGetValue(modelo, out string[]? tentativas))
            foreach (string t in tentativas)
                if (Vfs.Exists(SpritePaths.MonsterPath(t) + ".spr")
                    || Vfs.Exists(SpritePaths.NpcPath(t) + ".spr")) { resultado = t; break; }
        Log.Info($"Modelo 3D {modelo}: {(resultado == modelo ? "nenhum desenho no lugar" : $"usando o desenho \"{resultado}\"")}");
        return TrocasDeSprite[modelo] = resultado;
    }

    private void StartDirectionAnim(Vector2 from, Vector2 to)
    {
        // The delta is taken between rounded cells; a zero delta keeps the previous facing.
        int dx = Mathf.RoundToInt(to.X) - Mathf.RoundToInt(from.X);
        int dy = Mathf.RoundToInt(to.Y) - Mathf.RoundToInt(from.Y);
        if (!IsDead)
        {
            // Footstep sounds and prints are only produced for living entities.
            Passos.Tocar(this, _mapa);
            Pegadas.Marcar(this, _mapa, from, to);
        }

        if (dx != 0 || dy != 0)
            ServerDir = PathFinder.ServerDir(dx, dy);

        HeadDir = 0;
        if (Sprite == null) return;

        // Reapplied on every segment, so a speed change takes effect at the next cell.
        Sprite.WalkSpeedMs = Speed;

        if (!IsDead && Sprite.Action != 1)
        {
            Sprite.SetAction(1, true, true);
            _actionTimer = 0;
            _afterAction = -1;
        }
    }

    /// <summary>Stop walking and snap to a cell.</summary>
    public void StopAt(int x, int y)
    {
        // Captured before ClearPath, which resets _walking.
        bool wasWalking = _walking;
        ClearPath();
        CellX = x;
        CellY = y;
        if (wasWalking && !IsDead && Sprite != null && Sprite.Action == 1)
            Sprite.SetAction(0, true, true);

        FixarChao();
    }

    /// <summary>Golpe recebido andando: para no lugar e volta ao parado.</summary>
    public void PararPorGolpe()
    {
        // This does nothing unless a living entity is walking and TesteSemPararGolpe is off.
        if (!_walking || IsDead || TesteSemPararGolpe) return;
        ClearPath();
        if (Sprite != null && Sprite.Action == 1)
            Sprite.SetAction(0, true, true);
    }

    private void DiscardUnusedPath()
    {
        // Waypoints 0.._rotaSeg are kept, so the entity finishes its current segment and stops
        // there. For example, with 6 points and _rotaSeg 2, indices 3–5 are removed. It needs a
        // started segment and at least one point beyond it.
        if (!_walking || _rotaSeg < 1 || _rotaSeg + 1 >= _path.Count) return;
        // Drops the waypoints after the segment currently being walked.
        int firstRemove = _rotaSeg + 1;
        _path.RemoveRange(firstRemove, _path.Count - firstRemove);
        _pathTempos.RemoveRange(firstRemove, _pathTempos.Count - firstRemove);
    }

    public bool IsWalking => _walking;

    public void PlayAction(int action, float durationMs)
    {
        // Under a monster disguise only the monster sprite's actions exist.
        if (FormaDeMonstro != 0) action = AcaoDisfarcado(action);
        RunActionTimed(action, durationMs);
    }

    public void PosesDoCorpoNovo()
    {
        // The timers are cleared so no pending follow-up runs, then the action matches whether the
        // entity is walking.
        _afterAction = -1;
        _readyTimer = 0;
        _actionTimer = 0;
        if (Sprite != null && !IsDead)
            Sprite.SetAction(_walking ? 1 : 0, true, true);
    }

    /// <summary>
    /// Maps the player action numbers onto the disguise sprite's set. For example, 6 becomes 3, the
    /// number MonsterAction uses for hurt on non-player bodies; anything unlisted becomes 0.
    /// </summary>
    private static int AcaoDisfarcado(int action) => action switch
    {
        1 => 1,
        5 or 10 or 11 or 12 => 2,
        6 => 3,
        8 => 4,
        _ => 0
    };

    /// <summary>Pose de skill do jogador: quadros de `de` até `ate`, segurada por `ms`.</summary>
    public void PoseDeSkill(int de, int ate, int ms, int acao = 12, int animMs = 0)
    {
        // Only living, undisguised players with a sprite take skill poses.
        if (Sprite == null || IsDead || Kind != EntityKind.Player || FormaDeMonstro != 0) return;
        // For these Job values an action-12 pose goes through PlayAction, and RunActionTimed then
        // replaces 12 with 4.
        if (acao == 12 && Job is 4218 or 4220 or 4308 or (>= 4351 and <= 4355))
        {
            PlayAction(12, ms);
            return;
        }
        // RunActionTimed releases any older pose first, so _poseAtiva must be set after it.
        RunActionTimed(acao, ms);
        // Each timer below captures this number. SoltarPoseDeSkill and any later pose increment
        // _poseSeq, so a capture that no longer matches belongs to an older pose.
        int sequencia = ++_poseSeq;
        _poseAtiva = true;
        // Frames after de are spread evenly over animMs. With de 2, ate 5 and animMs 400, passos
        // is 3 and frames 3, 4 and 5 fire at 100, 200 and 300 ms.
        if (animMs > 0 && de > 0)
        {
            Sprite.ForcedFrame = de;
            int passos = ate - de;
            for (int q = 1; q <= passos; q++)
            {
                int quadro = de + q;
                GetTree().CreateTimer((double)(animMs * q) / (passos + 1) / 1000d).Timeout +=
                    () => QuadroDaPoseDeSkill(sequencia, quadro);
            }
        }
        else if (animMs > 0)
        {
            // With de 0, the full action duration is stretched so that the ate−de+1 frames take
            // animMs. With 8 body frames, a range of 0..3 and 400 ms, the duration is 800 ms.
            Sprite.ActionDurationMs = (float)animMs * Math.Max(1, Sprite.BodyActionFrameCount()) / Math.Max(1, ate - de + 1);
            GetTree().CreateTimer(animMs / 1000d).Timeout += () => FimDaAnimacaoDaPose(sequencia, ate);
        }
        else
        {
            // Without animation time, de is held, and after 0.1 s the pose jumps to ate if it
            // differs.
            Sprite.ForcedFrame = de;
            if (ate != de)
                GetTree().CreateTimer(0.1).Timeout += () => SaltarParaFimDaPose(sequencia, ate);
        }
        GetTree().CreateTimer(ms / 1000d).Timeout += () => FimDaPoseDeSkill(sequencia);
    }

    private void SoltarPoseDeSkill()
    {
        if (!_poseAtiva) return;
        _poseAtiva = false;
        _poseSeq++;
        // During a fast slide the held frame belongs to the slide, so it is not cleared here.
        if (Sprite != null && !_deslizeRapido) Sprite.ForcedFrame = -1;
    }

    private void RunActionTimed(int action, float ms)
    {
        SoltarPoseDeSkill();
        // Any follow-up is cleared; Attack sets _afterAction again after this call.
        _afterAction = -1;

        if (Sprite == null || IsDead) return;
        if (action == 12 && Job is 4218 or 4220 or 4308 or (>= 4351 and <= 4355)
            && Kind == EntityKind.Player)
            action = 4;
        Sprite.SetAction(action, false, true);
        // _actionTimer is in seconds and is counted down by _Process only while not walking.
        _actionTimer = ms / 1000d;
    }

    public void Die()
    {
        // Already dead and showing the death action (8 for player bodies, 4 otherwise): nothing is
        // replayed, so repeated death notices do not repeat the burst.
        if (IsDead && Sprite != null && Sprite.Action == (UsaCorpoDeJogador() ? 8 : 4)) return;
        IsDead = true;
        _actionTimer = 0;
        _afterAction = -1;
        _readyTimer = 0;
        // _walking is kept, so AvancarPasso still carries the body to the end of its current
        // segment without setting the idle action.
        DiscardUnusedPath();
        Sprite?.SetAction(UsaCorpoDeJogador() ? 8 : 4, false, true);
        // The burst height is at least 0.8 cells, or 1.5 when there is no sprite.
        float altura = Sprite != null ? Mathf.Max(0.8f, Sprite.AlturaCelulas) : 1.5f;
        Morte.Estourar(GetParent(), GlobalPosition, altura, new Color(0.82f, 0.8f, 0.78f, 1f));
    }

    public void Revive() { IsDead = false; Sprite?.SetAction(0, true, true); }

    /// <summary>Parado, sem ação em curso e vivo.</summary>
    public bool Ocioso => !_walking && _actionTimer <= 0 && !IsDead;

    /// <summary>Attack the target. attackMotionMs = full attack cycle, clamped to 150..1500 ms.</summary>
    public void Attack(int attackMotionMs)
    {
        if (Sprite == null || IsDead) return;

        // For example, 100 becomes 150 and 2000 becomes 1500.
        float full = Math.Clamp(attackMotionMs, 150, 1500);
        if (IsPlayerLike && Kind == EntityKind.Player)
        {
            Sprite.SetAction(WeaponActionTable.AttackAction(Job, Sex, ItemTables.ArmaDoGolpe(Weapon, Shield)), false, true);
            Sprite.ActionDurationMs = full;
            // The extra 0.05 s keeps the action timer running just past the attack cycle.
            _actionTimer = full / 1000d + 0.05;
            if (Log.Diag)
            {
                var (ac, aa, am, am2) = Sprite.QuadrosCorpoEArma();
                Log.Info($"[diag] golpe {Name}: acao {Sprite.Action} {full:0}ms corpo {ac} quadros/{am}ms arma {aa} quadros/{am2}ms");
            }
            // Som da arma no momento do golpe quando o corpo não traz som próprio
            if (!Sprite.CorpoTemSons && Transformado == 0)
            {
                string? som = SonsDeArma.DoGolpe(Weapon);
                // The weapon sound plays at 35% of the cycle, and only when the body has no sounds
                // of its own and the entity is not transformed.
                if (som != null) GetTree().CreateTimer(full / 1000d * 0.35).Timeout += () => NoSomAtual(som);
            }
            // When the timer runs out, _Process switches to action 4 and starts the 3-second
            // _readyTimer.
            _afterAction = 4;
            return;
        }

        MonsterAction("attack");
    }

    /// <summary>Ação de golpe ou dano para monstros e demais entidades.</summary>
    public void MonsterAction(string what)
    {
        int action = what switch
        {
            "attack" => _corpoHumano ? 10 : (!IsPlayerLike ? 2 : 5),
            "hurt" => UsaCorpoDeJogador() ? 6 : 3,
            _ => 0,
        };
        // A hurt while walking stops the walk. With TesteSemPararGolpe set, the whole hurt
        // reaction is skipped.
        if (what == "hurt" && _walking)
        {
            if (TesteSemPararGolpe) return;
            if (Log.Diag) Log.Info($"[diag] {Name} apanhou andando: para no lugar (como o oficial)");
            PararPorGolpe();
        }
        // The 3D body gets 700/450 ms, while the sprite timer runs 600/300 ms.
        Corpo3D?.Acao(what, what == "attack" ? 700 : 450);
        RunActionTimed(action, what == "attack" ? 600f : 300f);
    }

    public override void _Process(double delta)
    {
        // Profiling is closed in finally, so End runs even if an exception escapes.
        long _prof = Prof.Begin();
        try
        {
            if (Job == 722 && Corpo3D != null)
            {
                // Estandarte com o brasão da guilda.
                if (GuildaDaBandeira != 0) Guild.EnsureEmblem(GuildaDaBandeira);
                Corpo3D.Emblema(GuildaDaBandeira != 0 && Guild.Emblems.TryGetValue(GuildaDaBandeira, out var brasao) ? brasao : null);
            }
            // The slide is advanced before walking, so both can update CellX/CellY in the same
            // frame.
            AdvanceSlide(delta);
            // Keeping _ultimaHora current while idle means a new walk measures its first elapsed
            // time from the last frame.
            if (!_walking) _ultimaHora = RelogioServidor.Agora;
            // Walking takes priority: action and ready timers only count down while the entity is
            // not walking.
            if (_walking) AvancarPasso();
            else if (_actionTimer > 0)
            {
                _actionTimer -= delta;
                if (_actionTimer <= 0 && !IsDead)
                {
                    if (_afterAction >= 0)
                    {
                        // The follow-up action is remapped under a disguise, as PlayAction does.
                        Sprite.SetAction(FormaDeMonstro != 0 ? AcaoDisfarcado(_afterAction) : _afterAction, true, true);
                        _afterAction = -1;
                        _readyTimer = 3;
                    }
                    else
                    {
                        Sprite.SetAction(0, true, true);
                    }
                }
            }
            else if (_readyTimer > 0)
            {
                _readyTimer -= delta;
                // After the ready time, action 4 returns to idle unless PosturaFixa holds it.
                if (_readyTimer <= 0 && !IsDead
                    && Sprite.Action == 4 && !PosturaFixa)
                    Sprite.SetAction(0, true, true);
            }

            // Players with PosturaFixa who reach idle are put back into action 4.
            if (PosturaFixa && FormaDeMonstro == 0 && !IsDead && Sprite != null
                && Sprite.Action == 0 && Kind == EntityKind.Player)
                Sprite.SetAction(4, true, true);

            if (Sprite != null)
            {
                Sprite.Direction = PathFinder.ActDir(ServerDir);
                Sprite.HeadDir = HeadDir;
            }

            if (Corpo3D != null)
            {
                Corpo3D.Virar(ServerDir, delta);
                if (IsDead) Corpo3D.Morreu();
                else if (_walking) Corpo3D.Andando();
                else Corpo3D.Parado();
            }

            FixarChao();
            PosicionarRotulos();
            if (Sprite != null)
            {
                // The slide arc and floating height are combined into one vertical offset, written
                // only when it changes.
                float salto = ArcoDoPulo() + AlturaDeFlutuar(delta);
                Vector3 pos = Sprite.Position;
                if (pos.Y != -salto)
                    Sprite.Position = new Vector3(pos.X, -salto, pos.Z);
            }

            AtualizarEfeitosAtreladosAoMundo((float)delta);
        }
        finally
        {
            Prof.End("entity", _prof);
        }
    }

    /// <summary>Parâmetros do shader: textura, tamanho e deslocamento em pixels, direção e comprimento da sombra do mapa e força.</summary>
    private void AplicarShader(ShaderMaterial shader, Texture2D tex, Vector2 size, Vector2 offset, float strength)
    {
        shader.SetShaderParameter(SN.De("tex"), tex);
        shader.SetShaderParameter(SN.De("size_px"), size);
        shader.SetShaderParameter(SN.De("offset_px"), offset);
        // _mapa is dereferenced here, so this must only run while a map is set.
        shader.SetShaderParameter(SN.De("dir_chao"), _mapa.DirSombra);
        shader.SetShaderParameter(SN.De("comprimento"), _mapa.ComprimentoSombra);
        shader.SetShaderParameter(SN.De("forca"), strength);
    }
}
