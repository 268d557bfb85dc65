/*
 * Moves the player toward things frame by frame and starts skill and attack requests. One part
 * walks toward a marked target until it is in range, then sends one attack or skill packet.
 * Another part keeps the player near a followed character. A third part guides the player across
 * maps with floor arrows, minimap marks and a ring on the destination. Each update method counts
 * down its own timer field and only rechecks when that timer runs out. The file also adds packet
 * handlers to the shared _handlers table, builds the rune window lazily with its packet senders,
 * and runs scripted test routines for runes, items and skills.
 */
using System;
using System.Collections.Generic;
using Godot;
using EvneVik.Data;
using EvneVik.Effects;
using EvneVik.Formats;
using EvneVik.Net;
using EvneVik.Resources;
using EvneVik.UI;
using EvneVik.World;
using Lang = EvneVik.Core.Lang;
using Log = EvneVik.Core.Log;

namespace EvneVik.Game;

/// <summary>
/// A tela do jogo: monta o mapa em 3D, mostra os personagens (jogador, outros e monstros),
/// o NPC do dialogo e a interface do chat. Ela nao fala direto com o servidor: escuta os
/// eventos do <see cref="GameClient"/> e manda os que a gente quer la (andar, falar, etc).
/// </summary>
public partial class WorldScene : Node
{
    // Aproxima o jogador do alvo marcado (ataque ou habilidade); ao chegar no alcance, manda a acao.
    private void AtualizarAproximacao(double delta)
    {
        // An _actorId of zero means no target is marked. The pending _castStep value is cleared
        // too, so a later approach cannot send a stale skill.
        if (_actorId == 0u)
        {
            _castStep = 0;
            return;
        }
        if (_jogador == null) return;
        // _castTick is the total time allowed for the approach. The target is dropped when that
        // time runs out, when either side dies, or when the target is no longer in _entidades.
        _castTick -= delta;
        if (_castTick <= 0d || _jogador.IsDead || !_entidades.TryGetValue(_actorId, out var alvo) || alvo.IsDead)
        {
            _actorId = 0u;
            return;
        }
        // _castStart limits the range check and re-pathing to once every 0.2 seconds. The first
        // check runs as soon as the counter reaches zero or below.
        if ((_castStart -= delta) > 0d) return;
        _castStart = 0.2;
        // Positions are rounded to whole cells because entities hold fractional positions while
        // they move between cells.
        int alvoX = Mathf.RoundToInt(alvo.CellX), alvoY = Mathf.RoundToInt(alvo.CellY);
        int meuX = Mathf.RoundToInt(_jogador.CellX), meuY = Mathf.RoundToInt(_jogador.CellY);
        // Range is the larger of the two axis distances, so a diagonal step counts as one. For a
        // target at (10,10) and the player at (13,8) the distance is max(3,2)=3, which is in range
        // when _castTotal is 3 or more.
        if (Math.Max(Math.Abs(alvoX - meuX), Math.Abs(alvoY - meuY)) <= _castTotal)
        {
            // A nonzero _castStep means this approach was for a skill, so it is sent with
            // nivelDaSkillAoChegar and then cleared. Otherwise a plain attack is sent, unless
            // PesoImpedeAtaque returns true.
            if (_castStep != 0)
            {
                GameClient.Instance.Map?.Send(new PacketWriter(1080, 10).U16(nivelDaSkillAoChegar).U16(_castStep).U32(_actorId), false);
                _castStep = 0;
            }
            else if (!PesoImpedeAtaque())
            {
                _actionAt = Time.GetTicksMsec();
                // The last byte is 7 when ataqueContinuo is set and 0 when it is not. _actionAt
                // keeps the request time in milliseconds.
                GameClient.Instance.Map?.Send(new PacketWriter(1079, 7).U32(_actorId).U8(ataqueContinuo ? 7 : 0), false);
            }
            // The target is dropped after the first send or skip, so each approach sends at most
            // one request.
            _actorId = 0u;
            return;
        }
        // The target's own cell is used only if no candidate cell below turns out to be walkable.
        var destino = new Vector2I(alvoX, alvoY);
        // Tries square rings around the target from radius _castTotal down to 1. Each candidate is
        // the player's offset clamped to the ring. Example: target (10,10), player (20,12),
        // _castTotal 3 tries (13,12), then (12,12), then (11,11). Math.Max makes sure at least one
        // candidate is tried.
        for (int r = Math.Max(1, _castTotal); r >= 1; r--)
        {
            var celula = new Vector2I(alvoX + Math.Clamp(meuX - alvoX, -r, r), alvoY + Math.Clamp(meuY - alvoY, -r, r));
            if (PodeAndar(celula.X, celula.Y))
            {
                destino = celula;
                break;
            }
        }
        // AndarAteCelula is called only when the chosen cell changes. While the target stands
        // still, the 0.2-second checks do not send the same walk again.
        if (destino != _lastCastCell)
        {
            _lastCastCell = destino;
            AndarAteCelula(destino);
        }
    }

    private void AplicarMissao(Entity ent)
    {
        // The third and fourth items of the stored tuple are passed to the entity. Entities with
        // no entry in _missoesNoMinimapa are left unchanged.
        if (_missoesNoMinimapa.TryGetValue(ent.Id, out var missao)) ent.DefinirMissao(missao.Item3, missao.Item4);
    }

    private void RegistrarConquistasEMissoes()
    {
        // Later assignments overwrite any handler already stored under the same packet id in
        // _handlers.
        _handlers[2552] = OnQuestList;
        _handlers[2553] = OnQuestAdd;
        _handlers[2302] = HandleQuestHuntInfo;
        _handlers[2554] = OnQuestHuntUpdate;
        _handlers[692] = OnQuestRemoved;
        _handlers[695] = OnQuestActive;
        _handlers[1094] = OnQuestMinimapMark;
        _handlers[2595] = OnAchievementList;
        _handlers[2596] = OnAchievementUpdate;
        _handlers[2598] = OnAchievementReward;
        Achievements.Text(0u);
        // The quest and achievement windows call back into this scene through these delegates, so
        // their buttons send requests from here.
        Achievements.ClaimReward = ClaimAchievementReward;
        Quests.Text(0u);
        Quests.SetActive = SetQuestActive;
        QuestWindow.Navegar = Navegar;
    }

    // Anel pulsante embaixo do alvo selecionado; some quando nao ha alvo.
    private void MostrarAnelDoAlvo(Entity alvo)
    {
        // The marker is hidden, not freed, when there is no valid target or no map, so the next
        // target can reuse it.
        if (alvo == null || !GodotObject.IsInstanceValid(alvo) || _mapa == null)
        {
            if (marcadorAlvo != null && GodotObject.IsInstanceValid(marcadorAlvo)) marcadorAlvo.Visible = false;
            return;
        }
        // The ring is built the first time it is needed and rebuilt only when the previous
        // instance is no longer valid.
        if (marcadorAlvo == null || !GodotObject.IsInstanceValid(marcadorAlvo))
        {
            var anel = new MeshInstance3D { Mesh = new TorusMesh { InnerRadius = 0.62f, OuterRadius = 0.78f, Rings = 28, RingSegments = 4 } };
            // A Y scale of 0.05 flattens the torus into a thin ring lying on the ground.
            anel.Scale = new Vector3(1f, 0.05f, 1f);
            anel.CastShadow = GeometryInstance3D.ShadowCastingSetting.Off;
            anel.MaterialOverride = new StandardMaterial3D
            {
                ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded,
                Transparency = BaseMaterial3D.TransparencyEnum.Alpha,
                AlbedoColor = new Color(1f, 0.25f, 0.2f, 0.9f),
            };
            marcadorAlvo = anel;
            _mapa.Root.AddChild(marcadorAlvo);
        }
        marcadorAlvo.Visible = true;
        marcadorAlvo.Position = alvo.Position + new Vector3(0f, -0.06f, 0f);
        // The horizontal scale pulses by plus or minus 8 percent on a sine of the tick count. One
        // full pulse takes 2π·110 ≈ 691 ms. Y stays at 0.05.
        float escala = 1f + 0.08f * Mathf.Sin(Time.GetTicksMsec() / 110f);
        marcadorAlvo.Scale = new Vector3(escala, 0.05f, escala);
    }

    private void IniciarNavegacao(string nome, string mapa, int x, int y)
    {
        // A negative x means only the destination map matters; see the arrival check in
        // AtualizarNavegacao.
        navegacaoAtiva = true;
        nomeDoDestinoDaNavegacao = nome;
        // ".gat" is removed so the stored name compares with the current map name, which has the
        // same suffix removed.
        mapaDoDestinoDaNavegacao = mapa.Replace(".gat", "");
        xDoDestinoDaNavegacao = x;
        yDoDestinoDaNavegacao = y;
        // The last hint is reset so the first hint of this trip is always shown.
        ultimoAvisoDaNavegacao = "";
        tempoAteAtualizarNavegacao = 0d;
        // The countdown was set to zero and a delta of 1 is passed, so the first update runs at
        // once instead of waiting 0.4 seconds.
        AtualizarNavegacao(1d);
    }

    private void LimparMarcasDoMinimapa()
    {
        // Calls SetMinimapMark for every id handed out since the last clear. Resetting the counter
        // makes DesenharSetas start again from 990100.
        for (int i = 0; i < quantasMarcasNoMinimapa; i++) _hud.SetMinimapMark(990100 + i, 0, 0, 2, Colors.White);
        quantasMarcasNoMinimapa = 0;
    }

    private void PararNavegacao(string mensagem = null)
    {
        // Returns early when nothing is active, so repeated calls do not show the message twice.
        if (!navegacaoAtiva) return;
        navegacaoAtiva = false;
        LimparMarcasDoMinimapa();
        if (setasDoCaminho != null && GodotObject.IsInstanceValid(setasDoCaminho)) setasDoCaminho.Visible = false;
        if (mensagem != null) MostrarMensagem(mensagem);
    }

    private void AvisarNavegacao(string mensagem)
    {
        // Hints are re-sent every 0.4 seconds but shown only when the text changes.
        if (mensagem == ultimoAvisoDaNavegacao) return;
        ultimoAvisoDaNavegacao = mensagem;
        MostrarMensagem(mensagem);
    }

    private void AtualizarNavegacao(double delta)
    {
        if (!navegacaoAtiva || _mapa == null || _jogador == null) return;
        // The route and arrows are rebuilt at most once every 0.4 seconds.
        if ((tempoAteAtualizarNavegacao -= delta) > 0d) return;
        tempoAteAtualizarNavegacao = 0.4;
        string mapaAtual = _mapa.MapName.Replace(".gat", "");
        int meuX = Mathf.RoundToInt(_jogador.CellX);
        int meuY = Mathf.RoundToInt(_jogador.CellY);
        int x, y;
        // There are three cases. On the destination map the stored cell is used. On another map
        // NavegacaoDb supplies the next portal or NPC cell. With no route, navigation stops with a
        // message.
        if (mapaAtual.Equals(mapaDoDestinoDaNavegacao, StringComparison.OrdinalIgnoreCase))
        {
            if (xDoDestinoDaNavegacao < 0)
            {
                PararNavegacao(Lang.F("Voce chegou: {0} fica neste mapa.", nomeDoDestinoDaNavegacao));
                return;
            }
            x = xDoDestinoDaNavegacao;
            y = yDoDestinoDaNavegacao;
            // Arrival uses a box of 3 cells on each axis. With the destination at (50,60), a
            // player at (53,57) has arrived, but a player at (54,60) has not.
            if (Math.Abs(x - meuX) <= 3 && Math.Abs(y - meuY) <= 3)
            {
                PararNavegacao(Lang.F("Voce chegou em {0}.", nomeDoDestinoDaNavegacao));
                return;
            }
            AvisarNavegacao(Lang.F("Siga as setas ate {0}.", nomeDoDestinoDaNavegacao));
        }
        else if (NavegacaoDb.ProximoPortal(mapaAtual, mapaDoDestinoDaNavegacao, out x, out y, out string proximoMapa, out int distancia, out string npc))
        {
            // An empty npc name means the next step is a walk-in portal; otherwise the player has
            // to talk to that NPC. distancia is shown as the number of maps left.
            AvisarNavegacao(npc.Length > 0
                ? Lang.F("Siga as setas e fale com {0} para ir a {1} ({2} mapa(s) ate o destino).", npc, MapNames.Display(proximoMapa), distancia)
                : Lang.F("Siga as setas ate o portal para {0} ({1} mapa(s) ate o destino).", MapNames.Display(proximoMapa), distancia));
        }
        else
        {
            PararNavegacao(Lang.F("Nao achei caminho daqui ate {0} (nem por portal, nem por NPC).", MapNames.Display(mapaDoDestinoDaNavegacao)));
            return;
        }

        var gat = _mapa.Gat;
        // A portal or NPC cell may not be walkable. Squares of radius 1 to 4 around it are scanned
        // row by row from the top-left, and the first walkable cell wins. If none is found, the
        // original cell is kept.
        if (!gat.IsWalkable(x, y))
        {
            bool achou = false;
            for (int raio = 1; raio <= 4 && !achou; raio++)
                for (int dy = -raio; dy <= raio && !achou; dy++)
                    for (int dx = -raio; dx <= raio && !achou; dx++)
                        if (gat.IsWalkable(x + dx, y + dy))
                        {
                            x += dx;
                            y += dy;
                            achou = true;
                        }
        }
        // The path always starts from the player's current cell, so the arrows shorten as the
        // player walks.
        var caminho = PathFinder.Find(gat, meuX, meuY, x, y, 4000, 400000, false);
        DesenharSetas(caminho);
        // An empty path while the player already stands on the target cell gets no warning.
        if (caminho.Count == 0 && (meuX != x || meuY != y))
            AvisarNavegacao(Lang.T("Nao ha caminho andando ate la a partir daqui."));
    }

    // Setas no chao ao longo do caminho (uma a cada 3 celulas, ate 60), marcas no minimapa e um aro no destino.
    private void DesenharSetas(List<Vector2I> caminho)
    {
        // One mesh instance is kept and redrawn by clearing the surfaces of its ImmediateMesh on
        // every update.
        if (setasDoCaminho == null || !GodotObject.IsInstanceValid(setasDoCaminho))
        {
            malhaDasSetas = new ImmediateMesh();
            setasDoCaminho = new MeshInstance3D
            {
                Mesh = malhaDasSetas,
                CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
                MaterialOverride = new ShaderMaterial { Shader = GD.Load<Shader>("res://shaders/seta_navegacao.gdshader") },
            };
            _mapa.Root.AddChild(setasDoCaminho);
        }
        malhaDasSetas.ClearSurfaces();
        LimparMarcasDoMinimapa();
        // Paths shorter than 3 cells draw nothing, and the minimap marks stay cleared.
        setasDoCaminho.Visible = caminho.Count >= 3;
        if (caminho.Count < 3) return;

        malhaDasSetas.SurfaceBegin(Mesh.PrimitiveType.Triangles);
        int setas = 0;
        Color cor = default;
        // Each vertex takes the current value of cor, which is set once per arrow before its six
        // vertices are added.
        void Vertice(Vector3 pos, float u, float v)
        {
            malhaDasSetas.SurfaceSetColor(cor);
            malhaDasSetas.SurfaceSetUV(new Vector2(u, v));
            malhaDasSetas.SurfaceAddVertex(pos);
        }
        // Starts at index 1 to skip the player's own cell and stops before the last cell, because
        // each arrow needs the next cell for its direction. An 11-cell path gets arrows at indices
        // 1, 4 and 7.
        for (int i = 1; i < caminho.Count - 1 && setas < 60; i += 3)
        {
            var de = caminho[i];
            var ate = caminho[i + 1];
            var centro = _mapa.RoPosition(de.X, de.Y) + new Vector3(0f, -0.07f, 0f);
            var dir = _mapa.RoPosition(ate.X, ate.Y) - _mapa.RoPosition(de.X, de.Y);
            dir.Y = 0f;
            // Direction vectors of near-zero length are skipped because they cannot be normalized.
            if (dir.LengthSquared() < 0.0001f) continue;
            dir = dir.Normalized();
            // lado is dir turned 90 degrees in the ground plane, which gives the arrow's width
            // axis.
            var lado = new Vector3(-dir.Z, 0f, dir.X);
            // Alpha fades from 1 toward 0.65 across the 60-arrow cap. The red channel carries
            // setas % 5 / 5, which cycles through 0, 0.2, 0.4, 0.6 and 0.8 on consecutive arrows.
            float alfa = Mathf.Lerp(1f, 0.65f, setas / 60f);
            cor = new Color(setas % 5 / 5f, 0f, 0f, alfa);
            var tras = centro - dir * 1.15f;
            var frente = centro + dir * 1.15f;
            // Two triangles make a 2.3-unit quad centred on the cell. u runs from back to front
            // and v runs across the width.
            Vertice(tras - lado * 1.15f, 0f, 0f);
            Vertice(frente - lado * 1.15f, 1f, 0f);
            Vertice(tras + lado * 1.15f, 0f, 1f);
            Vertice(tras + lado * 1.15f, 0f, 1f);
            Vertice(frente - lado * 1.15f, 1f, 0f);
            Vertice(frente + lado * 1.15f, 1f, 1f);
            setas++;
            // Each arrow also places a minimap mark at its cell, using ids from 990100 up to the
            // cap of 60.
            if (quantasMarcasNoMinimapa < 60) _hud.SetMinimapMark(990100 + quantasMarcasNoMinimapa++, de.X, de.Y, 1, new Color(0.78f, 0.9f, 0.1f));
        }

        // The destination ring is 28 quads between radius 0.95 and 1.1 around the last path cell,
        // added to the same surface as the arrows.
        var fim = caminho[caminho.Count - 1];
        var centroFim = _mapa.RoPosition(fim.X, fim.Y) + new Vector3(0f, -0.08f, 0f);
        var corAro = new Color(1f, 0.85f, 0.15f, 0.95f);
        for (int s = 0; s < 28; s++)
        {
            float a0 = 6.2831855f * s / 28f;
            float a1 = 6.2831855f * (s + 1) / 28f;
            var d0 = new Vector3(Mathf.Cos(a0), 0f, Mathf.Sin(a0));
            var d1 = new Vector3(Mathf.Cos(a1), 0f, Mathf.Sin(a1));
            var in0 = centroFim + d0 * 0.95f;
            var in1 = centroFim + d1 * 0.95f;
            var out0 = centroFim + d0 * 1.1f;
            var out1 = centroFim + d1 * 1.1f;
            foreach (var v in new[] { in0, out0, in1, in1, out0, out1 })
            {
                malhaDasSetas.SurfaceSetColor(corAro);
                // UV (-1,-1) is outside the 0-to-1 range used by arrow vertices, so ring and arrow
                // vertices have different UVs in the shared surface.
                malhaDasSetas.SurfaceSetUV(new Vector2(-1f, -1f));
                malhaDasSetas.SurfaceAddVertex(v);
            }
        }
        malhaDasSetas.SurfaceEnd();
    }

    private RuneWindow BuscaRunas()
    {
        // The existing window is reused while it is valid. Otherwise a new one is created under
        // HudRoot and each action is bound to a packet send.
        if (runas != null && GodotObject.IsInstanceValid(runas)) return runas;
        runas = new RuneWindow();
        _hud.GetNode<Control>("HudRoot").AddChild(runas);
        // Every sender uses gc?.Map?, so actions send nothing when there is no client or map
        // connection.
        var gc = GameClient.Instance;
        runas.PedirTag = tagId => gc?.Map?.Send(new PacketWriter(2768, 6).U32((uint)tagId), false);
        runas.AtivarRuna = (placa, runa) => gc?.Map?.Send(new PacketWriter(2776, 16).U32((uint)placa).U32((uint)runa).Zero(8), false);
        runas.AtivarTabua = (idx, op) => gc?.Map?.Send(new PacketWriter(2798, 16).U32((uint)idx).U32((uint)op).Zero(8), false);
        runas.Reforcar = (idx, mats) => gc?.Map?.Send(new PacketWriter(2826, 26).U32((uint)idx).Zero(6).U32((uint)mats).Zero(2), false);
        runas.Usar = (invIdx, slot) => gc?.Map?.Send(new PacketWriter(2841, 26).U16(invIdx).U32((uint)slot).Zero(20), false);
        runas.Desmontar = (it, qtd) => gc?.Map?.Send(new PacketWriter(2789, 24).U32((uint)it.Index).U32((uint)qtd).Zero(16), false);
        runas.Closed += () => gc?.FecharRunas();
        // A rune stored in runaEmUso is applied again when its first item is nonzero, so a rebuilt
        // window shows it in use.
        if (runaEmUso.Item1 != 0) runas.EmUso(runaEmUso.Item1, runaEmUso.Item2);
        return runas;
    }

    // Roteiro de teste da janela de runas: cada passo roda num timer, conforme TestRunasAcao.
    private void ExecutarTesteRunas(RuneWindow w)
    {
        // Each entry pairs a delay in seconds with an action. All timers start at this call, so
        // the delays count from here, not from the previous step.
        var tests = new List<(double, Action)>();
        // Any other value of TestRunasAcao schedules nothing.
        if (TestRunasAcao == "tabua")
        {
            tests.Add((1.5, () => w.BeginTags(BuscaRunas, (8401, 3), (8403, 2), (8411, 4), (6061, 1))));
            tests.Add((2.5, () => w.AtivarTabua?.Invoke(8401, 8403)));
            tests.Add((3.5, () => w.BeginTags(BuscaRunas, (19000, 3), (19001, 2), (19002, 1), (19003, 1), (19004, 1), (19005, 5), (19006, 3), (19008, 3), (19009, 2), (19010, 2))));
            tests.Add((4.5, () => w.AtivarTabua?.Invoke(19002, 19010)));
            tests.Add((5.5, () => w.BeginTags(BuscaRunas, (8405, 1), (8407, 5), (8409, 1), (8411, 5), (8415, 1), (8417, 1), (8431, 2), (8553, 5), (8557, 10), (8559, 1), (8561, 1), (8563, 5), (8595, 5), (8596, 3), (8599, 1), (8602, 1), (8604, 1), (8605, 2), (8607, 2), (8610, 1), (8611, 3), (8612, 5), (8900, 10), (8901, 8), (6054, 1), (6053, 1), (6561, 5), (6562, 8), (6055, 5), (6091, 1), (6565, 5), (8418, 1), (8421, 1), (8422, 1), (8423, 1), (8424, 1), (8425, 1), (8427, 1), (8428, 1), (8429, 1), (8430, 1), (6547, 3), (6563, 1), (6564, 1), (8618, 1), (8619, 5), (8621, 1), (8622, 1), (8623, 1), (8624, 1), (8625, 8), (8628, 5), (8629, 5), (8630, 5), (8632, 3), (8633, 10), (8635, 1), (8603, 1), (8629, 5), (8902, 5))));
            tests.Add((6.5, () => w.AtivarTabua?.Invoke(8403, 8618)));
        }
        else if (TestRunasAcao == "desmontar")
        {
            tests.Add((1.5, () => w.DoOpenDesmontar()));
            tests.Add((2.5, () => w.Desmonta()));
            tests.Add((4.0, () => w.ExitRunas()));
        }
        // Each timer from GetTree().CreateTimer fires its action once.
        foreach (var (delay, a) in tests) GetTree().CreateTimer(delay).Timeout += a;
    }

    private void RegistrarPacotesExtras()
    {
        _handlers[3039] = OnRuneTablet;
        _handlers[3020] = OnRunas;
        _handlers[3021] = OnBoards;
        _handlers[3023] = OnRuneActiveResult;
        _handlers[3025] = OnBoardActiveResult;
        _handlers[3027] = OnRuneReinforceResult;
        Action<Packet> lista = OnRuneInUse;
        // Both packet ids share the same OnRuneInUse delegate.
        _handlers[3029] = lista;
        _handlers[3031] = lista;
        _handlers[3033] = OnRuneReturn;
        _handlers[3058] = OnBoardInUse;
    }

    private void SeguirPersonagem(Entity alvo)
    {
        // Walking alone and any marked target are cancelled, so following is the only thing moving
        // the player.
        PararCaminharSozinho();
        _actorId = 0u;
        idDoPersonagemSeguido = alvo.Id;
        tempoAteSeguirDeNovo = 0d;
        // A destination of (-1,-1) never equals a real cell, so the first update always sends a
        // walk.
        destinoAoSeguir = new Vector2I(-1, -1);
        _hud.AddChat(Lang.F("Seguindo {0}.", alvo.Name), new Color(0.7f, 0.85f, 1f), ChatKind.System);
    }

    // Mantem o jogador a ate 2 celulas do personagem seguido.
    private void AtualizarSeguir(double delta)
    {
        if (idDoPersonagemSeguido == 0u || _jogador == null) return;
        // Following stops if the player or the target is dead, or if the target has left
        // _entidades. The name is found only when the target is still listed, and no chat line is
        // added while the player is dead.
        if (_jogador.IsDead || !_entidades.TryGetValue(idDoPersonagemSeguido, out var alvo) || alvo.IsDead)
        {
            string nome = _entidades.TryGetValue(idDoPersonagemSeguido, out var ent) ? ent.Name : null;
            idDoPersonagemSeguido = 0u;
            if (!_jogador.IsDead)
                _hud.AddChat(nome != null ? Lang.F("Parou de seguir {0}.", nome) : Lang.T("Parou de seguir: o personagem saiu de vista."), new Color(0.7f, 0.85f, 1f), ChatKind.System);
            return;
        }
        // The distance is rechecked every 0.25 seconds.
        if ((tempoAteSeguirDeNovo -= delta) > 0d) return;
        tempoAteSeguirDeNovo = 0.25;
        int alvoX = Mathf.RoundToInt(alvo.CellX), alvoY = Mathf.RoundToInt(alvo.CellY);
        int meuX = Mathf.RoundToInt(_jogador.CellX), meuY = Mathf.RoundToInt(_jogador.CellY);
        // Within 2 cells on both axes the player stays put. The remembered destination is reset so
        // the next move is sent even if it targets the same cell as before.
        if (Math.Max(Math.Abs(alvoX - meuX), Math.Abs(alvoY - meuY)) <= 2)
        {
            destinoAoSeguir = new Vector2I(-1, -1);
            return;
        }
        var destino = new Vector2I(alvoX, alvoY);
        // Uses the same ring search as the approach code with a fixed radius of 2. For a target at
        // (10,10) and the player at (4,10), it tries (8,10) and then (9,10).
        for (int r = 2; r >= 1; r--)
        {
            var celula = new Vector2I(alvoX + Math.Clamp(meuX - alvoX, -r, r), alvoY + Math.Clamp(meuY - alvoY, -r, r));
            if (PodeAndar(celula.X, celula.Y))
            {
                destino = celula;
                break;
            }
        }
        if (destino != destinoAoSeguir)
        {
            destinoAoSeguir = destino;
            AndarAteCelula(destino);
        }
    }

    private void ConfigurarHabilidades()
    {
        _handlers[271] = OnSkillList;
        _handlers[270] = OnSkillUpdate;
        _handlers[2017] = OnSkillUpdateInfo;
        _handlers[273] = OnSkillAdd;
        _handlers[1089] = OnSkillRemove;
        _handlers[272] = FalhaDeSkill;
        _handlers[315] = OnAmmoAction;
        _handlers[2842] = InicioDeConjuracao;
        _handlers[478] = OnSkillDamage;
        _handlers[277] = OnSkillDamageGround;
        _handlers[279] = UsoDeSkillNoChao;
        // RegistrarPacoteMsgString is called in the middle of the list; any packet id it shares
        // with a later line is overwritten there.
        RegistrarPacoteMsgString();
        _handlers[2507] = OnSupportSkill;
        _handlers[1085] = OnSkillCooldown;
        _handlers[2848] = OnHotkeys;
        _handlers[2506] = OnGroundUnit;
        _handlers[288] = OnGroundUnitRemoved;
        _handlers[411] = OnNotifyEffect;
        _handlers[457] = OnGraffiti;
        _handlers[401] = OnTalkBox;
        _handlers[499] = OnNotifyEffect0;
        _handlers[3216] = HandleFolego;
        _handlers[2921] = OnMapEffectChange;
        _handlers[2625] = OnSkillEffect;
        SkillBook.UseSkill = UsarHabilidade;
        SkillBook.UpgradeSkill = Lambdas.Instancia.SubirNivelDaSkill;
        // HUD events are added with +=, so running this method twice would subscribe each handler
        // twice.
        _hud.HotkeyActivated += AoAtivarAtalho;
        _hud.AtacarMaisProximo += AttackNearestMonster;
        _hud.HotkeyChanged += SaveHotkey;
        // The aim label starts hidden and ignores the mouse. UsarHabilidade shows it and
        // CancelarMira hides it.
        skillLabel = new Label { Visible = false, MouseFilter = Control.MouseFilterEnum.Ignore };
        skillLabel.AddThemeFontOverride("font", HudStyle.Bold);
        skillLabel.AddThemeFontSizeOverride("font_size", 12);
        skillLabel.AddThemeColorOverride("font_color", new Color(1f, 0.9f, 0.5f));
        skillLabel.AddThemeConstantOverride("outline_size", 4);
        skillLabel.AddThemeColorOverride("font_outline_color", Colors.Black);
        Entity.NameLayer.AddChild(skillLabel);
    }

    private void AoMudarStatus(int tipo, long valor)
    {
        // Only status type 12 is handled here, and its value is cast to int for
        // SkillBook.SetPoints.
        if (tipo == 12) SkillBook.SetPoints((int)valor);
    }

    private void AoAtivarAtalho(int slot)
    {
        var atalho = _hud.HotBar.Entries[slot];
        // Empty slots do nothing. Item entries are used by id, and skill entries use Count as the
        // requested level.
        if (atalho.Empty) return;
        if (!atalho.IsSkill)
        {
            UseItemById(atalho.Id);
            return;
        }
        int nivel = atalho.Count;
        if (SkillBook.Skills.TryGetValue(atalho.Id, out var skill))
            nivel = Math.Clamp(nivel <= 0 ? SkillBook.NivelDeUso(atalho.Id) : nivel, 1, Math.Max(1, skill.Level));
        UsarHabilidade(atalho.Id, nivel);
    }

    // Habilidade so em si mesmo vai direto; as outras entram no modo de mira ate o jogador escolher.
    private void UsarHabilidade(int skillId, int nivel)
    {
        // Returns quietly when there is no player or no map connection. Unlearned skills post a
        // chat line, while passive skills and skills still cooling down do nothing.
        if (_jogador == null || GameClient.Instance.Map == null) return;
        if (!SkillBook.Skills.TryGetValue(skillId, out var skill) || skill.Level <= 0)
        {
            _hud.AddChat("Voce ainda nao aprendeu essa habilidade.", new Color(1f, 0.5f, 0.5f), ChatKind.System);
            return;
        }
        if (skill.IsPassive) return;
        if (SkillBook.CooldownRatio(skillId) > 0f) return;
        nivel = Math.Clamp(nivel, 1, skill.Level);
        // Only skills flagged Self with none of Attack, Support or Ground go straight to the
        // player. A skill flagged Self and Support enters aim mode.
        if (skill.Inf.HasFlag(SkillTarget.Self) && !skill.Inf.HasFlag(SkillTarget.Attack) && !skill.Inf.HasFlag(SkillTarget.Support) && !skill.Inf.HasFlag(SkillTarget.Ground))
        {
            UsarSkillNoAlvo(skillId, nivel, _jogador.Id);
            return;
        }
        // A nonzero skillEmMira marks aim mode. The level and target flags are stored for the
        // click that picks the target.
        skillEmMira = skillId;
        nivelEmMira = nivel;
        tipoDeAlvoEmMira = skill.Inf;
        // Ground and trap skills ask for a place; all others ask for a target.
        string alvo = Lang.T(skill.Inf.HasFlag(SkillTarget.Ground) || skill.Inf.HasFlag(SkillTarget.Trap) ? "o local" : "o alvo");
        skillLabel.Text = Lang.F("{0} Nv.{1} - escolha {2} (botao direito cancela)", SkillDb.Name(skillId, skill.Aegis), nivel, alvo);
        skillLabel.Visible = true;
    }

    private void UsarHabilidadeNoChaoComTexto(int skillId, int nivel, int x, int y, string texto)
    {
        if (string.IsNullOrWhiteSpace(texto)) return;
        // Text longer than 20 characters is cut before being written into the 21-byte fixed field.
        if (texto.Length > 20) texto = texto.Substring(0, 20);
        GameClient.Instance.Map?.Send(new PacketWriter(871, 31).U16(nivel).U16(skillId).U16(x).U16(y).Fixed(texto, 21, true), false);
    }

    // Teste disparado depois da mochila chegar: lista as opcoes dos itens, usa TestItem se houver,
    // senao lanca TestSkill no chao, em si mesmo ou no monstro mais perto.
    private void ExecutarTesteHabilidade()
    {
        int skillId = TestSkill;
        // TestSkill is cleared at once so the test runs only once. testeDeHabilidadeAtivo and
        // EffectManager.Depurar stay set afterwards.
        TestSkill = 0;
        testeDeHabilidadeAtivo = true;
        EffectManager.Depurar = true;
        // For each item with options, the readable option texts are logged and null texts are
        // dropped. The card illustration check is logged once per such item.
        foreach (var item in Inventory.Items.Values)
        {
            if (!item.TemOpcoes) continue;
            var opcoes = new List<string>();
            foreach (var (id, valor) in item.Opcoes)
            {
                string texto = ClientData.OpcaoAleatoria(id, valor);
                if (texto != null) opcoes.Add(texto);
            }
            Log.Info("[testskill] opcoes de " + Cartas.NomeComCartas(ItemDb.DisplayName(item.ItemId, true), item.Cards) + ": " + string.Join(" | ", opcoes));
            string ilustracao = Cartas.Ilustracao(4001);
            Log.Info($"[testskill] ilustracao da carta 4001: {ilustracao != null && Vfs.Exists(ilustracao)}");
        }

        // A positive TestItem replaces the skill test, and the skill part is skipped whether or
        // not the item is found.
        if (TestItem > 0)
        {
            var teste = Inventory.FindByItemId(TestItem);
            Log.Info($"[testskill] item {TestItem}: {(teste != null ? "usando" : "nao esta na mochila")}");
            if (teste != null) Inventory.Use?.Invoke(teste);
            return;
        }

        if (!SkillBook.Skills.TryGetValue(skillId, out var skill) || skill.Level <= 0)
        {
            Log.Info($"[testskill] {skillId}: o personagem nao tem essa skill");
            return;
        }
        // These two skill ids are cast on the ground with text, two cells along +x from the
        // player, at the learned level.
        if (skillId == 125 || skillId == 220)
        {
            UsarHabilidadeNoChaoComTexto(skillId, skill.Level, (int)_jogador.CellX + 2, (int)_jogador.CellY, "Teste do Servidor Exemplo");
            Log.Info($"[testskill] {skillId} nv {skill.Level}: no chao com frase em ({(int)_jogador.CellX + 2},{(int)_jogador.CellY})");
            return;
        }
        if (skill.Inf.HasFlag(SkillTarget.Ground) || skill.Inf.HasFlag(SkillTarget.Trap))
        {
            // The level is stored in nivelUsadoNoChao under the skill id before the ground request
            // is sent.
            nivelUsadoNoChao[skillId] = skill.Level;
            GameClient.Instance.Map.Send(new PacketWriter(870, 10).U16(skill.Level).U16(skillId).U16((int)_jogador.CellX + TestSkillDist).U16((int)_jogador.CellY), false);
            Log.Info($"[testskill] {skillId} nv {skill.Level}: no chao em ({_jogador.CellX + TestSkillDist},{_jogador.CellY})");
            return;
        }
        // Non-attack skills target the player. Attack skills pick the closest living monster by x
        // plus y distance, and the first one found wins a tie.
        var alvo = _jogador;
        if (skill.Inf.HasFlag(SkillTarget.Attack))
        {
            alvo = null;
            foreach (var ent in _entidades.Values)
            {
                if (ent.Kind != EntityKind.Monster || ent.IsDead) continue;
                // A monster at dx 3, dy 3 (total 6) loses to one at dx 5, dy 0 (total 5), even
                // though it is closer diagonally.
                if (alvo == null || Mathf.Abs(ent.CellX - _jogador.CellX) + Mathf.Abs(ent.CellY - _jogador.CellY) < Mathf.Abs(alvo.CellX - _jogador.CellX) + Mathf.Abs(alvo.CellY - _jogador.CellY))
                    alvo = ent;
            }
            if (alvo == null)
            {
                Log.Info($"[testskill] {skillId}: nenhum monstro por perto");
                return;
            }
        }
        UsarSkillNoAlvo(skillId, skill.Level, alvo.Id);
        Log.Info($"[testskill] {skillId} nv {skill.Level}: em {(alvo == _jogador ? "si mesmo" : "monstro " + alvo.Id)}");
    }

    private void CancelarMira()
    {
        // Only skillEmMira is cleared; nivelEmMira and tipoDeAlvoEmMira keep their old values.
        skillEmMira = 0;
        skillLabel.Visible = false;
    }
}
