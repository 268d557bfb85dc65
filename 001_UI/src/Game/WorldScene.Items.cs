/*
 * Maps incoming opcodes to handlers and sets callbacks on the static Inventory, Guild and shop UI
 * delegates, so both packet dispatch through _handlers and UI actions end up in this class.
 * Companion AI runs on a throttled tick: it picks a target from the owner's chosen target or from
 * the hit records in ultimoAtacantePorAlvo, then sends an attack or follow packet. HP increases
 * are added up in curaAcumulada and shown as one floating heal number. Ground items are sprite
 * quads keyed by id in itensNoChao; hovering shows one shared label, and clicking either sends a
 * pickup or walks there and retries in UpdatePendingPickup until a deadline.
 */
using System;
using System.Collections.Generic;
using Godot;
using MoonSharp.Interpreter;
using EvneVik.Core;
using EvneVik.Data;
using EvneVik.Effects;
using EvneVik.Net;
using EvneVik.UI;
using EvneVik.World;

namespace EvneVik.Game;

public partial class WorldScene : Node
{
    /// <summary>
    /// Handlers are set by assignment, so a later registration for the same opcode replaces an
    /// earlier one. Guild.Clear runs first so guild state starts empty before any guild packet can
    /// be handled.
    /// </summary>
    private void RegisterGuildHandlers()
    {
        Guild.Clear();
        _handlers[759] = HandleGuildId;
        _handlers[2939] = HandleGuildInfo;
        _handlers[2941] = HandleGuildMembersInField;
        _handlers[358] = HandleGuildPositions;
        _handlers[352] = HandleGuildPositionInfo;
        Guild.RenamePosition = ChangeGuildPosition;
        Guild.SetMemberPosition = SetMemberPosition;
        _handlers[334] = Lambdas.Instancia.HandleGuildMenuInterface;
        _handlers[332] = HandleGuildRelacoes;
        _handlers[354] = HandleGuildSkills;
        _handlers[2855] = HandleGuildCastles;
        _handlers[2861] = HandleGuildCastleInfo;
        _handlers[2862] = HandleGuildCastleTeleportResult;
        Guild.PedirCastelo = RequestCastleInfo;
        Guild.IrAoCastelo = RequestCastleTeleport;
        _handlers[372] = HandleGuildPositionChanged;
        _handlers[342] = HandleGuildRefresh;
        _handlers[2813] = IgnorePacket;
        _handlers[491] = HandleGuildMemberPosition;
        // These opcodes get IgnorePacket through TryAdd, so any handler already registered for one
        // of them is kept.
        ushort[] opcodes = new ushort[6] { 2782, 2715, 2459, 713, 2957, 316 };
        foreach (ushort key in opcodes)
        {
            _handlers.TryAdd(key, IgnorePacket);
        }
        _handlers[2764] = OnNotifyExp;
        _handlers[2887] = HandleGuildEmblemChanged;
        _handlers[367] = HandleGuildNotice;
        _handlers[338] = HandleGuildEmblem;
        _handlers[498] = HandleGuildMemberOnline;
        _handlers[2691] = HandleGuildMemberLeft;
        _handlers[2690] = HandleGuildMemberExpelled;
        _handlers[362] = HandleGuildInvite;
        _handlers[361] = HandleGuildInviteResult;
        _handlers[359] = HandleGuildCreateResult;
        _handlers[383] = HandleGuildChat;
        Guild.RequestInfo = Lambdas.Instancia.PedirPaginasDaGuilda;
        Guild.Create = CreateGuild;
        Guild.InviteByName = InviteToGuildByName;
        Guild.InviteByAid = InviteToGuild;
        Guild.Alliance = RequestGuildAlliance;
        Guild.Opposition = RequestGuildOpposition;
        Guild.Leave = LeaveGuild;
        Guild.Expel = ExpelGuildMember;
        Guild.SetNotice = SetGuildNotice;
        Guild.RequestEmblem = RequestGuildEmblem;
        Guild.UploadEmblem = EnviarEmblemaDaGuilda;
        Guild.Chat = EnviarChatDaGuilda;
    }

    /// <summary>
    /// Pauses the automatic loop for 4000 ms and points every known companion state at targetId.
    /// UpdateCompanion keeps that target after the pause for as long as HomunIsEnemy accepts it.
    /// </summary>
    private void SetCompanionTarget(uint targetId)
    {
        iaDoCompanheiroPausadaAte = EffectManager.Now + 4000.0;
        foreach (HomunAiState state in estadoDaIaPorCompanheiro.Values)
        {
            state.OwnerTarget = targetId;
        }
    }

    /// <summary>
    /// Called every frame, but does its work at most once per 0.4 s of summed delta. The homunculus
    /// is driven only while active and alive, the mercenary whenever its Gid is set, and each has
    /// its own opt-out flag.
    /// </summary>
    private void UpdateCompanionAi(double delta)
    {
        if (!GraphicsSettings.IaCompanheiro || _jogador == null || !_mapaPronto)
        {
            return;
        }
        tempoDesdeIaDoCompanheiro += delta;
        if (tempoDesdeIaDoCompanheiro < 0.4)
        {
            return;
        }
        tempoDesdeIaDoCompanheiro = 0.0;
        if (Homun.Gid != 0 && Homun.Active && Homun.Alive && !SemIaHomunculo)
        {
            UpdateCompanion(Homun.Gid);
        }
        if (Mercenario.Gid != 0 && !SemIaMercenario)
        {
            UpdateCompanion(Mercenario.Gid);
        }
    }

    private void UpdateCompanion(uint companionId)
    {
        if (!_entidades.TryGetValue(companionId, out var companion) || !GodotObject.IsInstanceValid(companion) || companion.IsDead)
        {
            return;
        }
        // State is created on first use for each companion id and kept for later ticks.
        if (!estadoDaIaPorCompanheiro.TryGetValue(companionId, out var state))
        {
            estadoDaIaPorCompanheiro[companionId] = state = new HomunAiState();
        }
        double now = EffectManager.Now;
        // This check comes after the state exists, so a pause from SetCompanionTarget also
        // suppresses the fallback search below.
        if (now < iaDoCompanheiroPausadaAte)
        {
            return;
        }
        Entity target = null;
        // An owner target that is gone, dead, not a monster or more than 12 cells from the player
        // is dropped by zeroing it, so the fallbacks take over.
        if (state.OwnerTarget != 0 && _entidades.TryGetValue(state.OwnerTarget, out var current) && HomunIsEnemy(current))
        {
            target = current;
        }
        else
        {
            state.OwnerTarget = 0u;
        }
        if (target == null && !_jogador.IsDead)
        {
            // ultimoAtacantePorAlvo maps an entity id to the last attacker and time recorded for
            // it. Fallback order is: the entity the player hit most recently, then the last hitter
            // of the player, then the last hitter of this companion, each only within 3000 ms.
            target = FreshEnemyAttackingOwner(now) ?? RecentEnemyFromOwner(_jogador.Id, now) ?? RecentEnemyFromOwner(companionId, now);
        }
        if (target != null)
        {
            // engaged means this companion was the last recorded hitter of the target within 3000
            // ms. A new attack is sent when the target changes, or when the companion is not
            // engaged and 2500 ms have passed. For example, same target, last command at t=1000
            // and now=3600: the command is sent again.
            bool engaged = ultimoAtacantePorAlvo.TryGetValue(target.Id, out (Entity, double) lastHit) && lastHit.Item1 == companion && now - lastHit.Item2 < 3000.0;
            if (target.Id != state.OwnerTarget || (!engaged && now - state.LastAttackMs > 2500.0))
            {
                state.OwnerTarget = target.Id;
                state.LastAttackMs = now;
                if (IaNoChat)
                {
                    HomunNote(Lang.F("[IA] atacar {0}", target.Name));
                }
                // The size argument 11 equals the 2-byte opcode plus the 4 + 4 + 1 bytes written.
                // Nothing is sent when there is no map connection.
                GameClient.Instance.Map?.Send(new PacketWriter(563, 11).U32(companionId).U32(target.Id).U8(1));
            }
        }
        else if (Mathf.Max(Mathf.Abs(companion.CellX - _jogador.CellX), Mathf.Abs(companion.CellY - _jogador.CellY)) > 3f && now - state.LastFollowMs > 900.0)
        {
            // With no target, a follow is sent only when the companion is more than 3 cells from
            // the player (the larger of the X and Y gaps), and at most once every 900 ms.
            state.LastFollowMs = now;
            if (IaNoChat)
            {
                HomunNote(Lang.T("[IA] voltar para perto do dono"));
            }
            GameClient.Instance.Map?.Send(new PacketWriter(564, 6).U32(companionId));
        }
    }

    /// <summary>
    /// Accepts only valid, living monsters within 12 cells of the player on both axes. A monster
    /// near the companion but far from the owner is rejected.
    /// </summary>
    private bool HomunIsEnemy(Entity entity)
    {
        if (entity == null || !GodotObject.IsInstanceValid(entity) || entity.IsDead || entity.Kind != EntityKind.Monster)
        {
            return false;
        }
        return Mathf.Max(Mathf.Abs(entity.CellX - _jogador.CellX), Mathf.Abs(entity.CellY - _jogador.CellY)) <= 12f;
    }

    /// <summary>
    /// Scans the records whose attacker is the player and returns the entity keyed by the newest
    /// such hit within 3000 ms. Because latest starts at 0, a hit stamped at 0 never wins; on equal
    /// times the first one found is kept.
    /// </summary>
    private Entity FreshEnemyAttackingOwner(double now)
    {
        Entity result = null;
        double latest = 0.0;
        foreach (var (attackerId, hit) in ultimoAtacantePorAlvo)
        {
            if (hit.Item1 == _jogador && !(now - hit.Item2 > 3000.0) && !(hit.Item2 <= latest) && _entidades.TryGetValue(attackerId, out var attacker) && HomunIsEnemy(attacker))
            {
                result = attacker;
                latest = hit.Item2;
            }
        }
        return result;
    }

    /// <summary>
    /// Returns the entity recorded as the last hitter of ownerId, but only if that hit is under
    /// 3000 ms old and the entity still passes HomunIsEnemy; otherwise returns null.
    /// </summary>
    private Entity RecentEnemyFromOwner(uint ownerId, double now)
    {
        if (!ultimoAtacantePorAlvo.TryGetValue(ownerId, out (Entity, double) hit) || !(now - hit.Item2 < 3000.0) || !GodotObject.IsInstanceValid(hit.Item1) || !HomunIsEnemy(hit.Item1))
        {
            return null;
        }
        return hit.Item1;
    }

    /// <summary>
    /// Order matters where opcodes overlap: handlers assigned after the helper registrations
    /// replace any earlier ones for the same opcode. Each call also adds one more subscription of
    /// AtualizarGuildaNoJogador to both Guild.Changed and Party.Changed.
    /// </summary>
    private void RegisterItemHandlers()
    {
        _handlers[2824] = HandleItemListStart;
        _handlers[2825] = HandleNormalItemList;
        _handlers[2873] = HandleEquipItemList;
        _handlers[2827] = HandleItemListEnd;
        _handlers[2312] = HandleFavoriteChanged;
        Inventory.Favoritar = SetItemFavorite;
        Inventory.DesequiparTudo = Lambdas.Instancia.DesequiparTudo;
        _handlers[2990] = OnUnequipAllResult;
        Inventory.IdentificarComLupa = IdentificarComLupa;
        _handlers[2881] = OnItemPickup;
        _handlers[2042] = HandleItemRemoved;
        _handlers[175] = HandleItemUsedUp;
        _handlers[456] = OnItemUsed;
        _handlers[2599] = OnRecovery;
        _handlers[2457] = OnEquipResult;
        RegisterNpcShopHandlers();
        RegistrarPacotesTrocaRapida();
        RegistrarPacotesJuntarPilhas();
        RegistrarPacotesItensAlugados();
        RegistrarPacotesItemDanificadoEPreso();
        RegistrarPacotesBuscaDeLojas();
        RegisterGuildHandlers();
        Guild.Changed += AtualizarGuildaNoJogador;
        Party.Changed += AtualizarGuildaNoJogador;
        RegistrarPacotesAdocaoEDivorcio();
        RegistrarPacotesLugaresEstelares();
        RegistrarPacoteInfoDoChefe();
        RegistrarPacoteMembroDaGuildaOnline();
        _handlers[2458] = OnUnequipResult;
        _handlers[2781] = OnGroundItemDropped;
        _handlers[2045] = OnItemObtainedBroadcast;
        _handlers[157] = OnGroundItemVisible;
        _handlers[161] = OnGroundItemDisappear;
        Inventory.Use = UseItem;
        Inventory.Equip = EquipItem;
        Inventory.Unequip = UnequipItem;
        Inventory.Drop = DropItem;
    }

    /// <summary>
    /// Shows the summed heal as one number above the player, then resets the sum and the timer.
    /// Scale is 60 divided by the camera distance (floored at 10) and clamped to 0.6–1.6; distance
    /// 50 gives 1.2. The sum is cleared even when there is no player or camera.
    /// </summary>
    private void FlushHealFloat()
    {
        if (curaAcumulada <= 0)
        {
            return;
        }
        if (_jogador != null && _camera?.Camera != null)
        {
            FloatingText.Number(Entity.NameLayer, _camera.Camera, _jogador, "+" + curaAcumulada.ToString("N0"), FloatingText.Style.Heal, Mathf.Clamp(60f / Mathf.Max(10f, _camera.Distance), 0.6f, 1.6f));
        }
        curaAcumulada = 0;
        tempoAteMostrarCura = 0.0;
    }

    /// <summary>
    /// Counts down the delay set by TrackHpGain and flushes when it reaches zero. A timer already
    /// at zero or below stays idle.
    /// </summary>
    private void UpdateHealFloat(double delta)
    {
        if (tempoAteMostrarCura > 0.0 && (tempoAteMostrarCura -= delta) <= 0.0)
        {
            FlushHealFloat();
        }
    }

    /// <summary>
    /// Only rises above the last seen HP count. The first call, with ultimoHpVisto below 0, just
    /// records the value. A gain shows at once when the total reaches the larger of 8 and MaxHp/50;
    /// otherwise display waits 0.9 s, restarted on each small gain. With MaxHp 1000 the threshold
    /// is 20, so gains of 12 then 9 flush on the second.
    /// </summary>
    private void TrackHpGain(int hp)
    {
        if (ultimoHpVisto >= 0 && hp > ultimoHpVisto)
        {
            curaAcumulada += hp - ultimoHpVisto;
            if (curaAcumulada >= Math.Max(8, _hud.MaxHp / 50))
            {
                FlushHealFloat();
            }
            else
            {
                tempoAteMostrarCura = 0.9;
            }
        }
        ultimoHpVisto = hp;
    }

    /// <summary>
    /// Uses the held item through the inventory window. If none is held, it writes a red system
    /// message naming the item.
    /// </summary>
    private void UseItemById(int itemId)
    {
        InvItem invItem = Inventory.FindByItemId(itemId);
        if (invItem == null)
        {
            _hud.AddChat(Lang.F("Voce nao tem {0}.", ItemDb.DisplayName(itemId, true)), new Color(1f, 0.5f, 0.5f, 1f), ChatKind.System);
        }
        else
        {
            InventoryWindow.Activate(invItem);
        }
    }

    /// <summary>
    /// Inventory.Pickup returns null on failure, and the byte at offset 33 then selects the
    /// message. On success the amount comes from offset 4. Chat shows the name with cards, while
    /// the HUD popup passes cards only for identified items.
    /// </summary>
    private void OnItemPickup(Packet packet)
    {
        InvItem invItem = Inventory.Pickup(packet.Data);
        int reason = packet.Data[33];
        if (invItem == null)
        {
            string text = reason switch
            {
                2 => "Peso excessivo, voce nao pode carregar mais.",
                4 => "Voce nao pode carregar mais itens desse tipo.",
                5 => "Limite de quantidade atingido.",
                _ => "Nao foi possivel pegar o item."
            };
            _hud.AddChat(text, new Color(1f, 0.5f, 0.5f, 1f), ChatKind.System);
            return;
        }
        int amount = BitConverter.ToUInt16(packet.Data, 4);
        _hud.AddChat(Lang.F("Voce obteve {0} x{1}.", Cartas.NomeComCartas(ItemDb.DisplayName(invItem.ItemId, invItem.Identified), invItem.Cards), amount), new Color(0.55f, 1f, 0.55f, 1f), ChatKind.System);
        _hud.ItemObtido(ItemDb.Icon(invItem.ItemId, invItem.Identified), Cartas.NomeComCartas(ItemDb.DisplayName(invItem.ItemId, invItem.Identified), invItem.Identified ? invItem.Cards : null), amount);
    }

    /// <summary>
    /// The use effect plays for any user on success. The last-use timestamp, the amount update and
    /// the failure message apply only to the local account.
    /// </summary>
    private void OnItemUsed(Packet packet)
    {
        int index = BitConverter.ToInt16(packet.Data, 2);
        uint userId = BitConverter.ToUInt32(packet.Data, 8);
        int amount = BitConverter.ToInt16(packet.Data, 12);
        bool success = packet.Data[14] != 0;
        int itemId = (int)BitConverter.ToUInt32(packet.Data, 4);
        if (success && userId == Session.AccountId)
        {
            ultimoUsoDeItemMs = Time.GetTicksMsec();
        }
        if (success)
        {
            PlayItemUseEffect(userId, itemId);
        }
        if (userId != Session.AccountId)
        {
            return;
        }
        if (success)
        {
            Inventory.SetAmount(index, amount);
        }
        else
        {
            _hud.AddChat("Nao e possivel usar este item agora.", new Color(1f, 0.5f, 0.5f, 1f), ChatKind.System);
        }
    }

    /// <summary>
    /// An effect id of 0 from ItemUseEffectId means no effect is played.
    /// </summary>
    private void PlayItemUseEffect(uint userId, int itemId)
    {
        int effectId = ItemUseEffectId(itemId);
        if (effectId > 0)
        {
            OnServerEffect(userId, effectId);
        }
    }

    /// <summary>
    /// Maps groups of item ids to one effect id each; any unlisted id yields 0.
    /// </summary>
    private static int ItemUseEffectId(int itemId)
    {
        int result;
        switch (itemId)
        {
            case 501:
            case 507:
            case 545:
            case 569:
            case 11500:
            case 11501:
                result = 204;
                break;
            case 502:
            case 548:
                result = 205;
                break;
            case 503:
            case 508:
            case 546:
            case 11502:
                result = 206;
                break;
            case 504:
            case 509:
            case 547:
            case 11503:
            case 11504:
                result = 207;
                break;
            case 505:
            case 510:
            case 11505:
                result = 208;
                break;
            case 506:
            case 511:
                result = 209;
                break;
            case 645:
                result = 218;
                break;
            case 656:
                result = 219;
                break;
            case 657:
                result = 220;
                break;
            case 512:
            case 513:
            case 514:
            case 515:
            case 516:
            case 517:
            case 518:
            case 519:
            case 520:
            case 521:
            case 522:
            case 523:
            case 526:
            case 528:
            case 529:
            case 530:
            case 531:
            case 532:
            case 533:
            case 534:
            case 535:
            case 536:
            case 538:
            case 539:
            case 540:
            case 541:
            case 542:
            case 543:
            case 544:
                result = 210;
                break;
            case 525:
            case 537:
            case 607:
            case 608:
            case 610:
                result = 211;
                break;
            default:
                result = 0;
                break;
        }
        return result;
    }

    /// <summary>
    /// Success needs result byte 0 and a nonzero location, which is stored through SetWear. The
    /// sound plays only once the map is ready. Result 1 selects the level message, and any other
    /// failure the generic one.
    /// </summary>
    private void OnEquipResult(Packet packet)
    {
        int index = BitConverter.ToUInt16(packet.Data, 2);
        int location = (int)BitConverter.ToUInt32(packet.Data, 4);
        int result = packet.Data[10];
        if (result == 0 && location != 0)
        {
            Inventory.SetWear(index, location);
            if (_mapaPronto)
            {
                SoundManager.PlayUi("se_equip_item_01", 0.6f);
            }
            return;
        }
        string text = ((result == 1) ? "Voce nao tem nivel suficiente para equipar." : "Nao foi possivel equipar este item.");
        _hud.AddChat(text, new Color(1f, 0.5f, 0.5f, 1f), ChatKind.System);
    }

    /// <summary>
    /// A zero status byte at offset 8 clears the slot's wear. A nonzero status still clears it when
    /// the location at offset 4 is 0 and the item is type 10 and equipped.
    /// </summary>
    private void OnUnequipResult(Packet packet)
    {
        int index = BitConverter.ToUInt16(packet.Data, 2);
        if (packet.Data[8] == 0)
        {
            Inventory.SetWear(index, 0);
        }
        else if (BitConverter.ToUInt32(packet.Data, 4) == 0 && Inventory.Items.TryGetValue(index, out var item) && item.Type == 10 && item.IsEquipped)
        {
            Inventory.SetWear(index, 0);
        }
    }

    /// <summary>
    /// Reads identified at 12, cells as signed 16-bit at 13 and 15, sub-cell bytes at 17 and 18 and
    /// amount at 19, then spawns with the drop animation.
    /// </summary>
    private void OnGroundItemDropped(Packet packet)
    {
        byte[] data = packet.Data;
        SpawnGroundItem(BitConverter.ToUInt32(data, 2), (int)BitConverter.ToUInt32(data, 6), data[12] != 0, BitConverter.ToInt16(data, 13), BitConverter.ToInt16(data, 15), data[17], data[18], BitConverter.ToInt16(data, 19), true);
    }

    /// <summary>
    /// Same fields in another layout (identified at 10, cells at 11 and 13, amount at 15) read as
    /// unsigned, shown without animation.
    /// </summary>
    private void OnGroundItemVisible(Packet packet)
    {
        byte[] data = packet.Data;
        SpawnGroundItem(BitConverter.ToUInt32(data, 2), (int)BitConverter.ToUInt32(data, 6), data[10] != 0, BitConverter.ToUInt16(data, 11), BitConverter.ToUInt16(data, 13), data[17], data[18], BitConverter.ToUInt16(data, 15), false);
    }

    /// <summary>
    /// Spawning an id that already exists removes its old view first, so each id has at most one
    /// node. Nothing is created before a map exists.
    /// </summary>
    private void SpawnGroundItem(uint id, int itemId, bool identified, int cellX, int cellY, int subX, int subY, int amount, bool animate)
    {
        if (_mapa == null)
        {
            return;
        }
        RemoveGroundItem(id);
        // Loaded once, then shared by every ground item material.
        if (shaderDeSprite == null)
        {
            shaderDeSprite = GD.Load<Shader>("res://shaders/sprite.gdshader");
        }
        Texture2D texture2D = ItemDb.Icon(itemId, identified);
        Node3D node3D = new Node3D();
        // A fixed 4-unit box around the quad is used for culling instead of the quad's own bounds.
        MeshInstance3D meshInstance3D = new MeshInstance3D
        {
            Mesh = new QuadMesh
            {
                Size = Vector2.One
            },
            MaterialOverride = new ShaderMaterial
            {
                Shader = shaderDeSprite
            },
            CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
            CustomAabb = new Aabb(new Vector3(-2f, -2f, -2f), new Vector3(4f, 4f, 4f))
        };
        ShaderMaterial material = (ShaderMaterial)meshInstance3D.MaterialOverride;
        // Without an icon, the texture parameter is left unset.
        if (texture2D != null)
        {
            material.SetShaderParameter(SN.De("tex"), texture2D);
        }
        material.SetShaderParameter(SN.De("size_px"), new Vector2(24f, 24f));
        material.SetShaderParameter(SN.De("offset_px"), new Vector2(0f, -12f));
        material.SetShaderParameter(SN.De("depth_bias"), 0.3f);
        node3D.AddChild(meshInstance3D);
        _mapa.Root.AddChild(node3D);
        // Sub-cell bytes shift from the cell in twelfths around 6: subX 6 stays on cellX, 0 moves
        // half a cell back, 12 half a cell forward.
        float x = cellX + (subX - 6) / 12f;
        float y = cellY + (subY - 6) / 12f;
        Vector3 vector = _mapa.RoPosition(x, y);
        node3D.Position = vector;
        // Dropped items start 2.5 units below their place and bounce up to it over 0.45 s.
        if (animate)
        {
            node3D.Position = vector + new Vector3(0f, -2.5f, 0f);
            node3D.CreateTween().TweenProperty(node3D, "position", vector, 0.45).SetTrans(Tween.TransitionType.Bounce).SetEase(Tween.EaseType.Out);
        }
        // Only whole cells are stored; InPickupRange and walking use them, while the sub-cell
        // offset affects drawing only.
        itensNoChao[id] = new GroundItemView
        {
            Id = id,
            ItemId = itemId,
            X = cellX,
            Y = cellY,
            Amount = amount,
            Identified = identified,
            Node = node3D
        };
    }

    /// <summary>
    /// Clears the hover first if this item owns the label, then frees the node if it is still
    /// valid.
    /// </summary>
    private void RemoveGroundItem(uint id)
    {
        if (!itensNoChao.Remove(id, out var item))
        {
            return;
        }
        if (item == itemNoChaoSobOMouse)
        {
            HoverGroundItem(null);
        }
        if (GodotObject.IsInstanceValid(item.Node))
        {
            item.Node.QueueFree();
        }
    }

    /// <summary>
    /// Frees every node, empties the dictionary and hides the hover label.
    /// </summary>
    private void ClearGroundItems()
    {
        foreach (GroundItemView item in itensNoChao.Values)
        {
            if (GodotObject.IsInstanceValid(item.Node))
            {
                item.Node.QueueFree();
            }
        }
        itensNoChao.Clear();
        HoverGroundItem(null);
    }

    /// <summary>
    /// Null hides the label. Otherwise the label is created once on Entity.NameLayer, and its text
    /// and size are rebuilt only when the hovered item changes. It is moved on every call to sit
    /// centred 44 px above the item's projected point.
    /// </summary>
    private void HoverGroundItem(GroundItemView item)
    {
        if (item == null)
        {
            if (itemNoChaoSobOMouse != null)
            {
                itemNoChaoSobOMouse = null;
                if (GodotObject.IsInstanceValid(rotuloDoItemNoChao))
                {
                    rotuloDoItemNoChao.Visible = false;
                }
            }
            return;
        }
        if (!GodotObject.IsInstanceValid(rotuloDoItemNoChao))
        {
            rotuloDoItemNoChao = new Label
            {
                MouseFilter = Control.MouseFilterEnum.Ignore,
                ZIndex = 50
            };
            rotuloDoItemNoChao.AddThemeFontOverride("font", HudStyle.Bold);
            rotuloDoItemNoChao.AddThemeFontSizeOverride("font_size", 12);
            rotuloDoItemNoChao.AddThemeColorOverride("font_color", Colors.White);
            rotuloDoItemNoChao.AddThemeStyleboxOverride("normal", UiTheme.Flat(new Color(0f, 0f, 0f, 0.72f), new Color(0f, 0f, 0f, 0f), 0, 3));
            Entity.NameLayer?.AddChild(rotuloDoItemNoChao);
        }
        if (item != itemNoChaoSobOMouse)
        {
            itemNoChaoSobOMouse = item;
            rotuloDoItemNoChao.Text = " " + Lang.F("{0}: {1} un.", ItemDb.DisplayName(item.ItemId, item.Identified), item.Amount) + " ";
            rotuloDoItemNoChao.ResetSize();
        }
        Vector2 vector = _camera.Camera.UnprojectPosition(item.Node.GlobalPosition);
        rotuloDoItemNoChao.Position = new Vector2(vector.X - rotuloDoItemNoChao.Size.X / 2f, vector.Y - 44f - rotuloDoItemNoChao.Size.Y);
        rotuloDoItemNoChao.Visible = true;
    }

    /// <summary>
    /// Picks the item whose projected point, raised 12 px, is nearest the cursor and within 22 px
    /// (10 px when SemImaItem is set). Freed nodes and items behind the camera are skipped.
    /// </summary>
    private GroundItemView GroundItemAt(Vector2 screenPos)
    {
        Camera3D camera = _camera.Camera;
        GroundItemView result = null;
        float bestDistance = (SemImaItem ? 10 : 22);
        foreach (GroundItemView item in itensNoChao.Values)
        {
            if (GodotObject.IsInstanceValid(item.Node) && !camera.IsPositionBehind(item.Node.GlobalPosition))
            {
                Vector2 point = camera.UnprojectPosition(item.Node.GlobalPosition) + new Vector2(0f, -12f);
                float distance = point.DistanceTo(screenPos);
                if (distance < bestDistance)
                {
                    bestDistance = distance;
                    result = item;
                }
            }
        }
        return result;
    }

    /// <summary>
    /// Returns true whenever an item was hit, so the click counts as handled even with no player or
    /// when only walking starts. Out of range, the id is kept with a 12 s deadline and the player
    /// walks to the item's cell.
    /// </summary>
    private bool TryPickGroundItem(Vector2 screenPos)
    {
        GroundItemView groundItemView = GroundItemAt(screenPos);
        if (groundItemView == null)
        {
            itemParaPegar = 0u;
            return false;
        }
        if (_jogador == null)
        {
            return true;
        }
        if (InPickupRange(groundItemView))
        {
            itemParaPegar = 0u;
            GameClient.Instance.Map?.Send(new PacketWriter(866, 6).U32(groundItemView.Id));
        }
        else
        {
            itemParaPegar = groundItemView.Id;
            prazoParaPegar = Time.GetTicksMsec() / 1000.0 + 12.0;
            AndarAteCelula(new Vector2I(groundItemView.X, groundItemView.Y));
        }
        return true;
    }

    /// <summary>
    /// In range means at most one cell from the player's rounded cell on both axes, so the item's
    /// own cell and its eight neighbours count.
    /// </summary>
    private bool InPickupRange(GroundItemView item)
    {
        if (Mathf.Abs(Mathf.RoundToInt(_jogador.CellX) - item.X) <= 1)
        {
            return Mathf.Abs(Mathf.RoundToInt(_jogador.CellY) - item.Y) <= 1;
        }
        return false;
    }

    /// <summary>
    /// Follow-up to TryPickGroundItem. The pending pickup is dropped if the item is gone, the
    /// player died or the deadline passed; otherwise it is sent once the player is in range.
    /// </summary>
    private void UpdatePendingPickup()
    {
        if (itemParaPegar == 0 || _jogador == null)
        {
            return;
        }
        if (!itensNoChao.TryGetValue(itemParaPegar, out var item) || _jogador.IsDead || Time.GetTicksMsec() / 1000.0 > prazoParaPegar)
        {
            itemParaPegar = 0u;
        }
        else if (InPickupRange(item))
        {
            itemParaPegar = 0u;
            GameClient.Instance.Map?.Send(new PacketWriter(866, 6).U32(item.Id));
        }
    }

    /// <summary>
    /// A single OpcaoNpc serves the shop packets and the barter callbacks. The barter callbacks
    /// read its Expandida value when they run, not when they are registered.
    /// </summary>
    private void RegisterNpcShopHandlers()
    {
        OpcaoNpc npc = new OpcaoNpc(this, _hud.Shop);
        _hud.Shop.NomeDoNpc = npc.NomeDoNpcDaLoja;
        _handlers[196] = npc.OnSelectDealType;
        _handlers[2935] = npc.OnNpcBuyList;
        _handlers[2936] = npc.OnBarterList;
        _handlers[2937] = npc.OnExpandedBarterList;
        _hud.Shop.SendBarter = l => SendBuyList(npc.Expandida, l);
        _hud.Shop.SendBarterClose = () => CloseBuyWindow(npc.Expandida);
        _handlers[199] = npc.OnNpcSellList;
        _handlers[202] = npc.OnNpcBuyResult;
        _handlers[203] = npc.OnNpcSellResult;
        _hud.Shop.SendNpcShopClose = Lambdas.Instancia.FecharLojaDoNpc;
        _hud.Shop.SendDealType = SelectDealType;
        _hud.Shop.SendBuy = SendNpcBuyList;
        _hud.Shop.SendSell = SendNpcSellList;
    }

    /// <summary>
    /// Registers one extra handler.
    /// </summary>
    private void RegisterExtraHandlers()
    {
        _handlers[314] = OnAttackRangeUpdate;
    }
}
