/*
 * Places vending-shop signs on screen, animates decorative fish and shoal NPCs on the praia_pesca
 * map, and keeps an entity's client-side enchantment visuals in step with packet and status-effect
 * state. AtualizarVidaNaAgua runs each frame. On first use it builds the water-cell caches
 * (celulasDeAgua, _cellMarks), then sways shoals and moves decorative fish only through deep
 * cells. DefinirVirtudePacote and AplicarEfstDeVirtude update an entity's masks and call
 * SincronizarVirtudes. That method diffs the wanted effects against VirtudeNaTela, spawning or
 * removing tagged effects or setting entity fields. A lazily created timer drives trail
 * afterimages and fury tint from those fields.
 */
using System;
using System.Collections.Generic;
using Godot;
using EvneVik.Core;
using EvneVik.Formats;
using EvneVik.Net;
using EvneVik.UI;
using EvneVik.World;

namespace EvneVik.Game;

public partial class WorldScene : Node
{
    /// <summary>
    /// Signs whose Godot instance is no longer valid are skipped, not removed. A sign is hidden
    /// when its entity is unknown or behind the camera.
    /// </summary>
    private void PosicionarPlacasDeLoja()
    {
        if (_vendingShops.Count == 0 || _camera?.Camera == null)
        {
            return;
        }
        Camera3D camera = _camera.Camera;
        foreach (var (id, placa) in _vendingShops)
        {
            if (!GodotObject.IsInstanceValid(placa))
            {
                continue;
            }
            if (!_entidades.TryGetValue(id, out Entity? entity) || camera.IsPositionBehind(entity.GlobalPosition))
            {
                placa.Visible = false;
            }
            else
            {
                Vector2 tela = camera.UnprojectPosition(entity.GlobalPosition);
                // Sign scale shrinks with zoom. A distance of 40 gives 1.5, a distance of 100
                // gives 0.6 after clamping, and any distance under 10 counts as 10, which also
                // clamps to 1.5.
                float escala = Mathf.Clamp(60f / Mathf.Max(10f, _camera.Distance), 0.6f, 1.5f);
                placa.Visible = true;
                // Subtracting half the width centres the sign horizontally, and the scaled
                // 140-pixel offset lifts it above the entity.
                placa.Position = new Vector2(tela.X - placa.Size.X / 2f, tela.Y - 140f * escala);
            }
        }
    }

    /// <summary>True if the entity is a swimming shoal NPC.</summary>
    private static bool EhCardume(Entity entity)
    {
        EntityKind kind = entity.Kind;
        if (kind == EntityKind.Npc || kind == EntityKind.NpcEvent)
        {
            int job = entity.Job;
            // Job 19922 is also the large variant in AnimarCardumes.
            return job == 10065 || (job >= 19919 && job <= 19922);
        }
        return false;
    }

    /// <summary>
    /// A null map name counts as empty. ".gat" is stripped wherever it appears, and the comparison
    /// ignores case.
    /// </summary>
    private static bool NaPraiaPesca => string.Equals((Session.MapName ?? "").Replace(".gat", ""), "praia_pesca", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Frees the fish nodes, empties both water caches and resets the ready flag, so returning to
    /// the map rebuilds everything through PrepararVidaNaAgua.
    /// </summary>
    private void LimparVidaNaAgua()
    {
        foreach (PeixeDeEnfeite peixe in peixesDeEnfeite)
        {
            if (GodotObject.IsInstanceValid(peixe.Entidade))
            {
                peixe.Entidade.QueueFree();
            }
        }
        peixesDeEnfeite.Clear();
        celulasDeAgua.Clear();
        _cellMarks.Clear();
        vidaNaAguaPronta = false;
    }

    private void AtualizarVidaNaAgua(double delta)
    {
        if (_mapa == null || _jogador == null)
        {
            return;
        }
        if (!NaPraiaPesca)
        {
            // Clearing happens only once after leaving the map, because the flag is false
            // afterwards.
            if (vidaNaAguaPronta)
            {
                LimparVidaNaAgua();
            }
            return;
        }
        if (!vidaNaAguaPronta)
        {
            PrepararVidaNaAgua();
        }
        float dt = (float)delta;
        tempoDaVidaNaAgua += dt;
        int dir = _camera?.SpriteDirection ?? 0;
        AnimarCardumes();
        foreach (PeixeDeEnfeite peixe in peixesDeEnfeite)
        {
            AtualizarPeixe(peixe, dt, dir);
        }
        // Logs once each time the accumulated time crosses a multiple of 3 seconds. For example,
        // going from 2.98 to 3.01 gives (int)1 against (int)0.
        if (Log.Diag && (int)(tempoDaVidaNaAgua / 3f) != (int)((tempoDaVidaNaAgua - dt) / 3f))
        {
            Entity? enfeite = peixesDeEnfeite.Count > 0 && GodotObject.IsInstanceValid(peixesDeEnfeite[0].Entidade) ? peixesDeEnfeite[0].Entidade : null;
            Entity? cardume = null;
            foreach (Entity entity in _entidades.Values)
            {
                if (EhCardume(entity) && entity.Visible)
                {
                    cardume = entity;
                    break;
                }
            }
            Log.Info($"[vida na agua] enfeite: ({enfeite?.CellX:0.00},{enfeite?.CellY:0.00})" + (cardume != null ? $" | cardume {cardume.Id}: casa ({cardume.CellX},{cardume.CellY}) nado ({cardume.Nado.X:0.00},{cardume.Nado.Y:0.00})" : " | sem cardume na tela"));
        }
    }

    /// <summary>
    /// A cell is water when it is in bounds, not walkable, the map has a water level, and its
    /// RoPosition Y exceeds the negated level. Maps without a water level have no water cells.
    /// </summary>
    private bool EhAgua(int x, int y)
    {
        Gat gat = _mapa.Gat;
        if (gat.InBounds(x, y) && !gat.IsWalkable(x, y) && _mapa.WaterY is float nivel)
        {
            return _mapa.RoPosition(x, y).Y > -nivel;
        }
        return false;
    }

    private void PrepararVidaNaAgua()
    {
        // The flag is set before the scan, so the scan is not repeated on later frames.
        vidaNaAguaPronta = true;
        Gat gat = _mapa.Gat;
        Func<int, int, bool> terra = (x, y) => gat.InBounds(x, y) && gat.IsWalkable(x, y);
        for (int y = 0; y < gat.Height; y++)
        {
            for (int x = 0; x < gat.Width; x++)
            {
                if (!EhAgua(x, y))
                {
                    continue;
                }
                // Records the smallest ring distance, from 1 to 6, at which land exists. A water
                // cell with land two cells away diagonally gets 2. Water cells farther than 6 from
                // land go into neither collection.
                for (int dist = 1; dist <= 6; dist++)
                {
                    if (TemVizinho(x, y, dist, terra))
                    {
                        celulasDeAgua.Add(new Vector2I(x, y));
                        _cellMarks[new Vector2I(x, y)] = dist;
                        break;
                    }
                }
            }
        }
        Log.Info($"[vida na agua] praia_pesca: {celulasDeAgua.Count} celulas de agua");
    }

    /// <summary>
    /// Tests every cell of the (2*dist+1) square except the centre, so distance is Chebyshev. Inner
    /// rings are re-tested at each larger dist.
    /// </summary>
    private static bool TemVizinho(int x, int y, int dist, Func<int, int, bool> teste)
    {
        for (int dy = -dist; dy <= dist; dy++)
        {
            for (int dx = -dist; dx <= dist; dx++)
            {
                if ((dx != 0 || dy != 0) && teste(x + dx, y + dy))
                {
                    return true;
                }
            }
        }
        return false;
    }

    private bool EhFundo(Vector2 pos)
    {
        // Deep water means a recorded cell at least 2 from land. Casting to int truncates toward
        // zero, so -0.5 maps to cell 0.
        return _cellMarks.TryGetValue(new Vector2I((int)pos.X, (int)pos.Y), out int dist) && dist >= 2;
    }

    /// <summary>
    /// Tries up to 12 random targets within ±6 cells on each axis. It accepts the first target that
    /// is deep and whose straight path, sampled every 0.5 cells, stays deep. Otherwise it returns
    /// the origin, so the fish arrives at once and pauses again.
    /// </summary>
    private Vector2 SortearDestino(Vector2 origem)
    {
        for (int tentativa = 0; tentativa < 12; tentativa++)
        {
            Vector2 destino = origem + new Vector2((float)(sorteioDosPeixes.NextDouble() * 12.0 - 6.0), (float)(sorteioDosPeixes.NextDouble() * 12.0 - 6.0));
            if (!EhFundo(destino))
            {
                continue;
            }
            bool livre = true;
            float distancia = origem.DistanceTo(destino);
            for (float passo = 0.5f; passo < distancia && livre; passo += 0.5f)
            {
                livre = EhFundo(origem.Lerp(destino, passo / distancia));
            }
            if (livre)
            {
                return destino;
            }
        }
        return origem;
    }

    private void AtualizarPeixe(PeixeDeEnfeite peixe, float dt, int dir)
    {
        Entity entity = peixe.Entidade;
        if (!GodotObject.IsInstanceValid(entity) || entity.Sprite == null)
        {
            return;
        }
        entity.SetCameraDirection(dir);
        // While paused the fish does not move. When the pause expires a new destination is chosen,
        // and movement starts on the next frame.
        if (peixe.Pausa > 0f)
        {
            peixe.Pausa -= dt;
            if (peixe.Pausa <= 0f)
            {
                peixe.Destino = SortearDestino(peixe.Posicao);
            }
            return;
        }
        Vector2 falta = peixe.Destino - peixe.Posicao;
        float dist = falta.Length();
        if (dist < 0.05f)
        {
            // On arrival within 0.05 cells the fish pauses for 0.3 to 1.8 seconds.
            peixe.Pausa = 0.3f + (float)sorteioDosPeixes.NextDouble() * 1.5f;
            return;
        }
        // The step is capped at the remaining distance to avoid overshoot. With speed 2, dt 0.1
        // and 0.15 cells left, the fish moves 0.15 and not 0.2.
        peixe.Posicao += falta / dist * Mathf.Min(dist, peixe.Velocidade * dt);
        entity.CellX = peixe.Posicao.X;
        entity.CellY = peixe.Posicao.Y;
        entity.ServerDir = DirecaoDe(falta);
    }

    private static int DirecaoDe(Vector2 v)
    {
        // Components below 38% of the length are dropped. (1,0.3) has a threshold of about 0.397,
        // so it gives dx=1, dy=0. (1,1) has a threshold of about 0.537, so it stays diagonal. A
        // zero vector gives 0,0.
        float limiar = 0.38f * v.Length();
        int dx = Mathf.Abs(v.X) > limiar ? Math.Sign(v.X) : 0;
        int dy = Mathf.Abs(v.Y) > limiar ? Math.Sign(v.Y) : 0;
        return PathFinder.ServerDir(dx, dy);
    }

    private void AnimarCardumes()
    {
        foreach (Entity entity in _entidades.Values)
        {
            if (!EhCardume(entity))
            {
                continue;
            }
            bool grande = entity.Job == 19922;
            // The phase comes from Id mod 997, so shoals sway out of sync. The large variant moves
            // slower and in a smaller orbit.
            float fase = entity.Id % 997u * 0.37f;
            float t = tempoDaVidaNaAgua * (grande ? 0.35f : 0.55f) + fase;
            float raio = grande ? 0.8f : 1.8f;
            // The offset traces a figure: X follows sin(t), and Y follows a double-frequency sine
            // at 60% of the radius.
            Vector2 nado = new Vector2(Mathf.Sin(t) * raio, Mathf.Sin(t * 2f + fase) * raio * 0.6f);
            // The offset is halved up to four times until its cell is water, so a radius of 1.8
            // tries 0.9, 0.45, 0.225 and 0.1125. If none works, the shoal stays centred.
            for (int i = 0; i < 4 && !EhAgua((int)(entity.CellX + nado.X), (int)(entity.CellY + nado.Y)); i++)
            {
                nado *= 0.5f;
            }
            if (!EhAgua((int)(entity.CellX + nado.X), (int)(entity.CellY + nado.Y)))
            {
                nado = Vector2.Zero;
            }
            Vector2 movimento = nado - entity.Nado;
            // Facing changes only when the offset moves more than 0.02 cells (squared 0.0004),
            // which avoids jitter near rest.
            if (movimento.LengthSquared() > 0.0004f)
            {
                entity.ServerDir = DirecaoDe(movimento);
            }
            entity.Nado = nado;
        }
    }

    private void RegistrarHandlersDeEstado()
    {
        _handlers[650] = OnStateChange2;
    }

    /// <summary>
    /// Resyncs with novo 0, so effects already on screen are kept rather than respawned.
    /// </summary>
    private void DefinirVirtudePacote(Entity entity, int opcoes)
    {
        if (entity == null)
        {
            return;
        }
        entity.VirtudePacote = opcoes;
        SincronizarVirtudes(entity, 0);
    }

    private bool AplicarEfstDeVirtude(uint gid, int id, bool ativo)
    {
        // The EFST-id to mask-bit map is built on first use from names. Names that
        // BuffBar.IdDoEfst resolves to a non-positive id are left out.
        if (virtudePorEfst == null)
        {
            virtudePorEfst = new Dictionary<int, int>();
            foreach (var (text, key) in virtudePorNomeDeEfst)
            {
                int num = BuffBar.IdDoEfst(text);
                if (num > 0)
                {
                    virtudePorEfst[num] = key;
                }
            }
        }
        // Returns false when the id is not a mapped effect or the entity is unknown, so the caller
        // can handle it otherwise.
        if (!virtudePorEfst.TryGetValue(id, out var value) || !_entidades.TryGetValue(gid, out var value2))
        {
            return false;
        }
        if (ativo)
        {
            value2.VirtudeEfst.Add(id);
        }
        else
        {
            value2.VirtudeEfst.Remove(id);
            // Deactivation also clears the bit from the packet mask, so the visual drops even if a
            // packet had set it.
            value2.VirtudePacote &= ~value;
        }
        // On activation the bit is passed as novo, which forces a respawn even when the effect is
        // already shown.
        SincronizarVirtudes(value2, ativo ? value : 0);
        return true;
    }

    /// <summary>
    /// Combines the packet mask with the bits of active EFSTs. Before the lookup map exists, only
    /// the packet mask counts.
    /// </summary>
    private int MascaraDeVirtude(Entity entity)
    {
        int num = entity.VirtudePacote;
        if (virtudePorEfst != null)
        {
            foreach (int item in entity.VirtudeEfst)
            {
                if (virtudePorEfst.TryGetValue(item, out var value))
                {
                    num |= value;
                }
            }
        }
        return num;
    }

    private static void ListarEfeitosDeVirtude(int dir, bool player, List<(int cor, string efeito)> saida)
    {
        List<(int cor, string efeito)> list = saida;
        // For players only the first set bit among 1, 2, 4 and 0x4000 adds an entry, through the
        // else-if chain. The remaining bits each add independently. Each entry keeps its bit so
        // SincronizarVirtudes can tell which are newly raised.
        if (player)
        {
            if ((dir & 1) != 0)
            {
                list.Add((1, "rastro:C8C800"));
            }
            else if ((dir & 2) != 0)
            {
                list.Add((2, "rastro:FA9696"));
            }
            else if ((dir & 4) != 0)
            {
                list.Add((4, "rastro:B4B4FA"));
            }
            else if ((dir & 0x4000) != 0)
            {
                list.Add((16384, "617"));
            }
            Adicionar(8, "203", "furia:corpo");
            Adicionar(16, "254", "1132");
            Adicionar(4096, "418", "544");
            Adicionar(8192, "419");
            Adicionar(32768, "424");
            Adicionar(131072, "586");
            Adicionar(65536, "655");
            Adicionar(64, "474");
            Adicionar(256, "382");
            Adicionar(128, "368");
            Adicionar(512, "394");
            Adicionar(1024, "396");
            Adicionar(2048, "375");
            Adicionar(262144, "744");
            void Adicionar(int id, params string[] efeitos)
            {
                if ((dir & id) == 0)
                {
                    return;
                }
                foreach (string efeito in efeitos)
                {
                    list.Add((id, efeito));
                }
            }
        }
        else
        {
            // Non-players use a separate set: bit 4 gives "427", and 32768 gives "667".
            AdicionarMonstro(4, "427");
            AdicionarMonstro(16, "254", "1132");
            AdicionarMonstro(65536, "655");
            AdicionarMonstro(32768, "667");
            AdicionarMonstro(2048, "375");
            AdicionarMonstro(262144, "744");
            void AdicionarMonstro(int id, params string[] efeitos)
            {
                if ((dir & id) == 0)
                {
                    return;
                }
                foreach (string efeito in efeitos)
                {
                    list.Add((id, efeito));
                }
            }
        }
    }

    /// <summary>Reconciles an entity's "client-side" enchantments with the packet state: what does not
    /// come in the state this branch drops; what comes and is not there raises.</summary>
    private void SincronizarVirtudes(Entity entity, int novo)
    {
        if (_efeitos == null || entity == null || !GodotObject.IsInstanceValid(entity))
        {
            return;
        }
        int num = MascaraDeVirtude(entity);
        bool flag = entity.Kind == EntityKind.Player;
        efeitosDeVirtude.Clear();
        ListarEfeitosDeVirtude(num, flag, efeitosDeVirtude);
        // In body states 1, 2 and 6, listed effects are excluded and the wanted set is intersected
        // with what is on screen. Nothing new appears, and effects already shown stay.
        bool flag2 = entity.BodyState == 1 || entity.BodyState == 2 || entity.BodyState == 6;
        HashSet<string> hashSet = new HashSet<string>();
        foreach (var item in efeitosDeVirtude)
        {
            string item3 = item.Item2;
            if (!flag2 || !efeitosDeVirtudeOcultosNaPedraOuGelo.Contains(item3))
            {
                hashSet.Add(item3);
            }
        }
        if (flag2)
        {
            hashSet.IntersectWith(entity.VirtudeNaTela);
        }
        // Iterates over a copy because entries are removed from VirtudeNaTela inside the loop.
        foreach (string item6 in new List<string>(entity.VirtudeNaTela))
        {
            if (!hashSet.Contains(item6))
            {
                if (!AplicarVirtudeLocal(entity, item6, enabled: false))
                {
                    _efeitos.RemoveTag(TagDeVirtude(item6, entity.Id));
                }
                entity.VirtudeNaTela.Remove(item6);
                // For non-players, removing "655" plays a one-shot "656".
                if (item6 == "655" && !flag)
                {
                    _efeitos.Spawn("656", new Effects.EffectContext
                    {
                        Owner = entity,
                        Silent = true
                    });
                }
            }
        }
        foreach (var item7 in efeitosDeVirtude)
        {
            int item8 = item7.Item1;
            string item9 = item7.Item2;
            if (hashSet.Contains(item9))
            {
                // An effect already on screen is kept as is unless its bit is in novo. Otherwise
                // the old tag is removed first, so the respawn does not duplicate it.
                bool flag3 = (novo & item8) != 0;
                if (entity.VirtudeNaTela.Contains(item9) && !flag3)
                {
                    continue;
                }
                if (AplicarVirtudeLocal(entity, item9, enabled: true))
                {
                    entity.VirtudeNaTela.Add(item9);
                    continue;
                }
                string text = TagDeVirtude(item9, entity.Id);
                _efeitos.RemoveTag(text);
                _efeitos.Spawn(item9, new Effects.EffectContext
                {
                    Owner = entity,
                    Persistent = true,
                    Tag = text,
                    Silent = true
                });
                entity.VirtudeNaTela.Add(item9);
            }
        }
        // For non-players, bit 2 drives the shrunken size.
        if (!flag)
        {
            Encolher(entity, (num & 2) != 0);
        }
        if (Effects.EffectManager.Depurar)
        {
            Log.Info($"[fx] opt3 {entity.Id}: 0x{num:X} -> {string.Join(",", entity.VirtudeNaTela)}");
        }
    }

    private static string TagDeVirtude(string id, uint uid)
    {
        // The tag is unique per effect and entity, for example "opt3:655:1234", so removal affects
        // only that entity.
        return $"opt3:{id}:{uid}";
    }

    /// <summary>
    /// Returns true when the effect is carried by entity fields instead of the effect manager. The
    /// hex colour follows the 7-character "rastro:" prefix. Turning fury off reapplies states to
    /// restore normal tint.
    /// </summary>
    private bool AplicarVirtudeLocal(Entity e, string fx, bool enabled)
    {
        if (fx.StartsWith("rastro:"))
        {
            e.CorDoRastro = (enabled ? Color.FromHtml(fx.Substring(7).AsSpan()) : null);
            IniciarTimerDeRastro();
            return true;
        }
        if (fx == "furia:corpo")
        {
            e.FuriaNoCorpo = enabled;
            if (!enabled && GodotObject.IsInstanceValid(e))
            {
                e.ApplyStates(e == _jogador);
            }
            IniciarTimerDeRastro();
            return true;
        }
        return false;
    }

    private void IniciarTimerDeRastro()
    {
        if (timerDeRastro != null)
        {
            return;
        }
        // One shared timer ticks about 12 times per second. Later calls reuse it.
        timerDeRastro = new Godot.Timer
        {
            WaitTime = 0.08333333333333333,
            Autostart = true
        };
        AddChild(timerDeRastro);
        timerDeRastro.Timeout += TickDeRastro;
    }

    private void TickDeRastro()
    {
        if (_mapa == null)
        {
            return;
        }
        foreach (var (_, entity2) in _entidades)
        {
            if (entity2 == null || !GodotObject.IsInstanceValid(entity2) || entity2.Sprite == null || entity2.IsDead)
            {
                continue;
            }
            if (entity2.FuriaNoCorpo && entity2.BodyState == 0)
            {
                // Fury shows its normal tint, with a 1-in-14 chance per tick of the flash colour,
                // and only while BodyState is 0.
                entity2.Sprite.Tint = sorteioDaFuria.Next(14) > 0 ? corDaFuriaNoCorpo : corDoLampejoDaFuria;
            }
            Color? corDoRastro = entity2.CorDoRastro;
            if (corDoRastro.HasValue)
            {
                Color value = corDoRastro.GetValueOrDefault();
                // Afterimages spawn only while walking or in an attack or hit, and never while
                // DeslizandoRapido.
                if (entity2.DeslizandoRapido || (!entity2.Andando && !entity2.EmGolpeOuDano))
                {
                    continue;
                }
                SpawnAfterImage(entity2, value);
            }
        }
    }

    /// <summary>
    /// Removes everything on screen but leaves the masks untouched, so a later sync can raise the
    /// effects again.
    /// </summary>
    private void LimparVirtudes(Entity? entity)
    {
        if (entity == null)
        {
            return;
        }
        foreach (string item in entity.VirtudeNaTela)
        {
            if (!AplicarVirtudeLocal(entity, item, enabled: false))
            {
                _efeitos?.RemoveTag(TagDeVirtude(item, entity.Id));
            }
        }
        entity.VirtudeNaTela.Clear();
    }

    private bool AplicarEswoo(Entity e, int tipo)
    {
        // Types 420/421 shrink to 0.6 and 422/423 grow to 1.5. 420 and 422 animate, while 421 and
        // 423 resize at once and return true. Other types change nothing and return false.
        float tamanho;
        switch (tipo)
        {
            case 420:
            case 421:
                tamanho = 0.6f;
                break;
            case 422:
            case 423:
                tamanho = 1.5f;
                break;
            default:
                return false;
        }
        Redimensionar(e, tamanho, tipo == 420 || tipo == 422);
        return tipo == 421 || tipo == 423;
    }

    private void Encolher(Entity e, bool encolher)
    {
        // Acts only on a change of state, so repeated syncs do not respawn "420" or "540".
        if (e.Sprite != null && e.EncolhidoPeloEswoo != encolher)
        {
            e.EncolhidoPeloEswoo = encolher;
            float tamanho = ((!encolher) ? 1f : 0.6f);
            _efeitos?.Spawn((!encolher) ? "540" : "420", new Effects.EffectContext
            {
                Owner = e,
                Silent = true
            });
            Redimensionar(e, tamanho, animado: true);
        }
    }

    private void Redimensionar(Entity entity, float tamanho, bool animado)
    {
        var sprite = entity?.Sprite;
        if (sprite == null)
        {
            return;
        }
        if (!GodotObject.IsInstanceValid(entity))
        {
            return;
        }
        if (!animado)
        {
            sprite.TamanhoGeral = tamanho;
        }
        else
        {
            // Tweens from the current size over 0.45 seconds, so a resize interrupted midway
            // starts from where it is.
            CreateTween().TweenMethod(Callable.From<float>(delegate (float v)
            {
                sprite.TamanhoGeral = v;
            }), sprite.TamanhoGeral, tamanho, 0.45);
        }
    }
}
