/*
 * Toggles HUD windows, runs debug test actions, and handles the chat room, whisper-block and
 * guild-expel packets for the world scene. Test actions either send packets to the map server or
 * build byte buffers by hand and pass them to the scene's own packet handlers, as if the server
 * had sent them. The chat room handlers keep the static ChatRooms state (rooms by owner, the
 * current room, its members) in step and report results in chat. CreateChatRoom and ChangeChatRoom
 * store the requested title, limit and type in salaPedida before sending, so that
 * OnChatRoomCreated can build the local room record when the reply arrives. Handlers read fields
 * at fixed byte offsets in p.Data, and variable-length lists use the length word at offset 2 as
 * the end bound.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using EvneVik.Core;
using EvneVik.Data;
using EvneVik.Net;
using EvneVik.UI;

namespace EvneVik.Game;

public partial class WorldScene : Node
{
    private void ToggleAchievements()
    {
        _hud.AchievementWin.Toggle();
    }

    private void ToggleInventory()
    {
        _hud.InventoryWin.Toggle();
    }

    private void ToggleSkills()
    {
        _hud.Skills.Toggle();
    }

    private void ToggleCharacter()
    {
        _hud.Character.Toggle();
    }

    private void ToggleQuests()
    {
        _hud.QuestWin.Toggle();
    }

    private void ToggleAchievementsFromMenu()
    {
        _hud.AchievementWin.Toggle();
    }

    private void ToggleWorldMap()
    {
        _hud.WorldMap.Toggle();
    }

    private void ToggleHelp()
    {
        _hud.HelpWin.Toggle();
    }

    private void ToggleSettings()
    {
        _hud.Settings.Toggle();
    }

    private void ToggleFriends()
    {
        _hud.FriendsWin.Toggle();
    }

    private void ToggleParty()
    {
        _hud.PartyWin.Toggle();
    }

    private void ToggleGuild()
    {
        _hud.GuildWin.Toggle();
    }

    private void ToggleMail()
    {
        _hud.MailWin.Toggle();
    }

    private void ToggleCompanion()
    {
        _hud.CompanionWin.Toggle(0);
    }

    private void ToggleCart()
    {
        _hud.CartWin.Toggle();
    }

    private void OpenGameMenu()
    {
        _hud.OpenGameMenu();
    }

    /// <summary>Ataca o monstro cuja distância mais se aproxima de <see cref="TestAtaqueDist"/>.</summary>
    private void TestAttackMonster()
    {
        // The first pass finds the live monster nearest the player by Manhattan distance (the sum
        // of the X and Y gaps). The second pass then replaces it with any monster whose Chebyshev
        // distance (the larger gap) is strictly closer to TestAtaqueDist, so a tie keeps the
        // current choice. Example: TestAtaqueDist 3, player at (10,10), A at (11,10) and B at
        // (13,12). A is nearest, but its Chebyshev distance is 1 (off by 2), while B's is 3 (off
        // by 0), so B is attacked.
        Entity? alvo = null;
        foreach (Entity m in _entidades.Values)
        {
            if (m.Kind == EntityKind.Monster && !m.IsDead)
            {
                if (alvo == null || Mathf.Abs(m.CellX - _jogador.CellX) + Mathf.Abs(m.CellY - _jogador.CellY)
                    < Mathf.Abs(alvo.CellX - _jogador.CellX) + Mathf.Abs(alvo.CellY - _jogador.CellY))
                {
                    alvo = m;
                }
            }
        }
        foreach (Entity m in _entidades.Values)
        {
            if (m.Kind == EntityKind.Monster && !m.IsDead && alvo != null
                && Math.Abs(Math.Max(Mathf.Abs(m.CellX - _jogador.CellX), Mathf.Abs(m.CellY - _jogador.CellY)) - TestAtaqueDist)
                   < Math.Abs(Math.Max(Mathf.Abs(alvo.CellX - _jogador.CellX), Mathf.Abs(alvo.CellY - _jogador.CellY)) - TestAtaqueDist))
            {
                alvo = m;
            }
        }
        if (alvo != null)
        {
            // Records the attack time in milliseconds, only when a target exists, before the
            // attack packet is sent.
            _actionAt = Time.GetTicksMsec();
            GameClient.Instance.Map?.Send(new PacketWriter(0x0437, 7).U32(alvo.Id).U8(7), false);
        }
        // Logs even when no monster was found; the target fields then print empty.
        Log.Info($"[teste] atacando {alvo?.Id} em ({alvo?.CellX},{alvo?.CellY}), eu em ({_jogador.CellX},{_jogador.CellY})");
    }

    private void TestCartSkill()
    {
        _hud.CartWin.Toggle();
        // The skill is used only if a handler is attached to SkillBook.UseSkill.
        SkillBook.UseSkill?.Invoke(41, 10);
    }

    private void TestVendFill()
    {
        _hud.VendSetup.TestFill(10, 50);
    }

    private void TestRefineCommand()
    {
        EnviarChat("@refineui");
    }

    private void OpenGameMenuFromShortcut()
    {
        _hud.OpenGameMenu();
    }

    private void ShowAlreadyInGuild()
    {
        _hud.AddChat("Voce ja esta em uma guilda. Nao foi possivel.", Colors.White, ChatKind.General);
    }

    private void ToggleHelpFromMenu()
    {
        _hud.HelpWin.Toggle();
    }

    private void TakeScreenshot()
    {
        _hud.TakeScreenshot();
    }

    private void HideHud()
    {
        _hud.Visible = false;
    }

    private void TestEquipBonus()
    {
        // The outer array runs parallel to BonusEquip.Categorias, so index i names the category of
        // every result in resultados[i].
        List<BonusEquip.Resultado>[] resultados = BonusEquip.Calcular();
        for (int i = 0; i < resultados.Length; i++)
        {
            foreach (BonusEquip.Resultado res in resultados[i])
            {
                Log.Info($"[bonusequip] {BonusEquip.Categorias[i].Nome}: {res.Valor} | {res.Texto}");
            }
        }
        // A null BonusEquip.Problema is logged as "ok".
        Log.Info("[bonusequip] fim (" + (BonusEquip.Problema ?? "ok") + ")");
        _hud.Character.Toggle();
        BonusEquipWindow.Alternar(_hud);
    }

    private void TestChatRoomSay()
    {
        EnviarChat("ola sala");
        Log.Info($"[teste] sala {ChatRooms.InRoom} '{ChatRooms.CurrentTitle}' membros {string.Join(",", ChatRooms.Members)} salas {ChatRooms.ByOwner.Count}");
    }

    private void TestStatusChanges()
    {
        // The player's own entity gets effect state 2, with body and health states 0.
        InjectStatusChange(_jogador.Id, 0, 0, 2);
        int n = 0;
        // Iterates over a copy of the entity values, so a handler that changes the dictionary
        // cannot break this loop. Only the first three monsters are changed: n=0 gives body 2 and
        // health 0, n=1 gives body 1 and health 0, and n=2 gives body 2 and health 1.
        foreach (Entity m in _entidades.Values.ToList())
        {
            if (m != _jogador && m.Kind == EntityKind.Monster)
            {
                InjectStatusChange(m.Id, (short)(n % 2 == 0 ? 2 : 1), (short)(n == 2 ? 1 : 0), 0);
                if (++n >= 3)
                {
                    break;
                }
            }
        }
        foreach (Entity m in _entidades.Values)
        {
            if (m != _jogador && m.Kind == EntityKind.Player)
            {
                InjectStatusChange(m.Id, 0, 1, 0);
                Log.Info($"[teste] estado {m.Name} tint {m.Sprite.Tint} alpha {m.Sprite.Alpha} body {m.BodyState} health {m.HealthState}");
            }
        }
        Log.Info($"[teste] eu alpha {_jogador.Sprite.Alpha} tint {_jogador.Sprite.Tint}");
    }

    /// <summary>Simula a chegada de uma mudança de estado (0x229) para a entidade.</summary>
    private void InjectStatusChange(uint id, short bodyState, short healthState, int effectState)
    {
        // Builds the buffer in the layout the 0x0229 handler reads. Bytes 0-1 stay zero, the id
        // goes at 2, the body state (short) at 6, the health state (short) at 8, and the effect
        // state (int) at 10-13. BitConverter writes these in the machine's byte order.
        byte[] data = new byte[15];
        BitConverter.GetBytes(id).CopyTo(data, 2);
        BitConverter.GetBytes(bodyState).CopyTo(data, 6);
        BitConverter.GetBytes(healthState).CopyTo(data, 8);
        BitConverter.GetBytes(effectState).CopyTo(data, 10);
        // Calls the registered handler directly, so no network traffic is involved.
        _handlers[0x0229].Invoke(new Packet(0x0229, data));
    }

    /// <summary>Simula duas marcas de bússola (0x144) perto do personagem.</summary>
    private void TestCompassMarks()
    {
        // The 23-byte layout has the opcode at 0, a 32-bit value of 1 at 6, X at 10, Y at 14, a
        // mark number at 18 and a colour value at 19. Bytes 2-5 stay zero.
        byte[] data = new byte[23];
        BitConverter.GetBytes((ushort)0x0144).CopyTo(data, 0);
        BitConverter.GetBytes(1u).CopyTo(data, 6);
        BitConverter.GetBytes((uint)(_jogador.CellX + 12f)).CopyTo(data, 10);
        BitConverter.GetBytes((uint)(_jogador.CellY - 8f)).CopyTo(data, 14);
        data[18] = 1;
        BitConverter.GetBytes(0xFFCC00u).CopyTo(data, 19);
        _handlers[0x0144].Invoke(new Packet(0x0144, data));
        // The same buffer is reused for the second mark, with only the mark number, X and colour
        // changed. Y stays at CellY - 8. Example: with the player at (100,50), the marks land at
        // (112,42) and (40,42).
        data[18] = 2;
        BitConverter.GetBytes((uint)(_jogador.CellX - 60f)).CopyTo(data, 10);
        BitConverter.GetBytes(0x33AAFFu).CopyTo(data, 19);
        _handlers[0x0144].Invoke(new Packet(0x0144, data));
    }

    private void TestGuildChat()
    {
        Guild.Chat?.Invoke("ola guilda");
        _hud.GuildWin.Toggle();
    }

    private void TestReadFirstMail()
    {
        MailEntry? primeiro = Mail.Inbox.FirstOrDefault();
        Log.Info($"[teste] correios {Mail.Inbox.Count} primeiro '{primeiro?.Title}' de {primeiro?.Sender}");
        // TestLerMail chooses between opening the first letter in the mail window and asking for
        // it through Mail.RequestRead. Nothing happens when the inbox is empty.
        if (primeiro != null && TestLerMail)
        {
            _hud.MailWin.Ler(primeiro);
            return;
        }
        if (primeiro != null)
        {
            Mail.RequestRead?.Invoke(primeiro);
        }
    }

    private void TestPartyChat()
    {
        // Opens the party window only if it is hidden, because Toggle would close a window that is
        // already open.
        if (!_hud.PartyWin.Visible)
        {
            _hud.PartyWin.Toggle();
        }
        EnviarChatDoGrupo("ola grupo");
    }

    private void TestRespawn()
    {
        Log.Info($"[teste] morto {_jogador?.IsDead} menu {_hud.Menu.Visible}");
        _hud.Respawn?.Invoke();
        _hud.Menu.Close();
    }

    private void TestLogAfterRespawn()
    {
        Log.Info($"[teste] depois do retorno: morto {_jogador?.IsDead} menu {_hud.Menu.Visible} hp {_hud.Hp}");
    }

    private void TestEntityEffect1234()
    {
        MostrarDano(_jogador, 1234, false, false);
    }

    private void TestEntityEffect5678()
    {
        MostrarDano(_jogador, 5678, true, false);
    }

    private void TestEntityEffect321()
    {
        MostrarDano(_jogador, 321, false, true);
    }

    private void TestEntityEffectZero()
    {
        MostrarDano(_jogador, 0, false, false);
    }

    private void LogAssistantWindow()
    {
        Log.Info($"[assistente] janela {_hud.AssistenteWin.GetGlobalRect()} escala {_hud.AssistenteWin.GetGlobalTransformWithCanvas().Scale}");
    }

    private void ShowCharacterWindow()
    {
        if (!_hud.Character.Visible)
        {
            _hud.Character.Toggle();
        }
    }

    /// <summary>
    /// A TestItem of zero or less skips equipping, but the character window is still toggled. An
    /// item that is already equipped is not sent again.
    /// </summary>
    private void TestEquipItem()
    {
        if (TestItem > 0)
        {
            InvItem? item = Inventory.FindByItemId(TestItem);
            if (item != null && !item.IsEquipped)
            {
                Inventory.Equip?.Invoke(item);
            }
        }
        _hud.Character.Toggle();
    }

    private void TestOwnAccount()
    {
        PedirVerEquipamento(Session.AccountId);
    }

    private void TestSkillSelectResponse()
    {
        // The NPC dialog is closed before the 8-byte 0x0443 reply is sent, which carries a 32-bit
        // value and a 16-bit value.
        _dialogoNpc.Close();
        GameClient.Instance.Map?.Send(new PacketWriter(0x0443, 8).U32(1u).U16(3290), false);
    }

    private void LogGuildPosition()
    {
        Log.Info("[cargo] depois: " + Guild.PositionName(0) + " | no personagem: " + _jogador?.GuildPosition);
    }

    private void TestWalkEast()
    {
        AndarAteCelula(new Vector2I((int)_jogador.CellX + 7, (int)_jogador.CellY));
    }

    private void TestPickUpItem()
    {
        // Only the first ground item with id 501 is targeted. The deadline is stored in seconds:
        // the tick count in milliseconds divided by 1000, plus 12.
        foreach (GroundItemView item in itensNoChao.Values)
        {
            if (item.ItemId == 501)
            {
                Log.Info($"[pegar] estou em ({_jogador.CellX},{_jogador.CellY}), item em ({item.X},{item.Y}), perto={InPickupRange(item)}; mandando buscar");
                itemParaPegar = item.Id;
                prazoParaPegar = Time.GetTicksMsec() / 1000d + 12d;
                AndarAteCelula(new Vector2I(item.X, item.Y));
                return;
            }
        }
    }

    private void TestSelectQuest()
    {
        _hud.QuestWin.Selecionar(TestQuestSel);
    }

    private void OnChatRoomDisplay(Packet p)
    {
        RegistrarSala(p.Data);
    }

    private void OnChatRoomChanged(Packet p)
    {
        // The room is registered first. The current room's fields are overwritten only while the
        // player is in a room and the changed room is either the current one or owned by this
        // account.
        ChatRoomInfo? sala = RegistrarSala(p.Data);
        if (sala != null && ChatRooms.InRoom)
        {
            if (ChatRooms.CurrentId == sala.Id || sala.Owner == Session.AccountId)
            {
                ChatRooms.CurrentTitle = sala.Title;
                ChatRooms.CurrentLimit = sala.Limit;
                ChatRooms.CurrentType = sala.Type;
                ChatRooms.Notify();
            }
        }
    }

    private void OnChatRoomDestroyed(Packet p)
    {
        // The room id is at offset 2. The owner key is found first because placards are removed by
        // owner, and only the first match is removed. The room entry itself is then dropped by id.
        uint id = BitConverter.ToUInt32(p.Data, 2);
        foreach (var (dono, sala) in ChatRooms.ByOwner)
        {
            if (sala.Id == id)
            {
                RemoverPlaca(dono);
                break;
            }
        }
        ChatRooms.RemoveById(id);
    }

    private void OnChatRoomCreated(Packet p)
    {
        // A result byte of 0 means success, 1 means the room limit was reached, and any other
        // non-zero value is reported as a duplicate name.
        int resultado = p.Data[2];
        if (resultado != 0)
        {
            _hud.AddChat(resultado == 1 ? "Limite de salas atingido." : "Voce ja tem uma sala com esse nome.", ColBad, ChatKind.System);
            return;
        }
        // Built from salaPedida, which CreateChatRoom filled in: Item1 is the title, Item2 the
        // limit, and Item3 the type (1 public, 0 private). The owner becomes the only member, with
        // the flag set to true.
        ChatRoomInfo sala = new ChatRoomInfo { Owner = Session.AccountId, Limit = salaPedida.Item2, Users = 1, Type = salaPedida.Item3, Title = salaPedida.Item1 };
        ChatRooms.ByOwner[Session.AccountId] = sala;
        AtualizarPlaca(Session.AccountId, sala);
        ChatRooms.InRoom = true;
        ChatRooms.CurrentTitle = sala.Title;
        ChatRooms.CurrentLimit = sala.Limit;
        ChatRooms.CurrentType = sala.Type;
        ChatRooms.Members.Clear();
        ChatRooms.Members.Add((NomeDoJogador(), true));
        ChatRooms.Notify();
    }

    private void OnChatRoomJoinFailed(Packet p)
    {
        // Codes 3 and above 7 map to null and show nothing.
        string? motivo = p.Data[2] switch
        {
            0 => "A sala esta cheia.",
            1 => "Senha incorreta.",
            2 => "Voce foi expulso desta sala.",
            4 => "Zeny insuficiente para entrar.",
            5 => "Seu nivel e baixo demais para esta sala.",
            6 => "Seu nivel e alto demais para esta sala.",
            7 => "Sua classe nao pode entrar nesta sala.",
            _ => null,
        };
        if (motivo != null)
        {
            _hud.AddChat(Lang.T(motivo), ColBad, ChatKind.System);
        }
    }

    private void OnChatRoomEntered(Packet p)
    {
        byte[] data = p.Data;
        // The declared length is capped at the buffer size, so the loop never reads past the data
        // received. Members start at offset 8 in 28-byte records: a 32-bit value (zero sets the
        // member's flag) followed by a 24-byte name. Example: a length of 64 gives records at 8
        // and 36, which is two members.
        int fim = Math.Min(BitConverter.ToUInt16(data, 2), data.Length);
        uint id = BitConverter.ToUInt32(data, 4);
        ChatRooms.Members.Clear();
        for (int i = 8; i + 28 <= fim; i += 28)
        {
            ChatRooms.Members.Add((Enc.ToDisplay(new BinReader(data, i + 4).FixedString(24)), BitConverter.ToUInt32(data, i) == 0u));
        }
        ChatRoomInfo? sala = ChatRooms.FindById(id);
        ChatRooms.InRoom = true;
        ChatRooms.CurrentId = id;
        // If no display packet registered this room, the defaults are the title "Sala de chat", a
        // limit equal to the member count, and type 1.
        ChatRooms.CurrentTitle = sala?.Title ?? Lang.T("Sala de chat");
        ChatRooms.CurrentLimit = sala != null ? sala.Limit : ChatRooms.Members.Count;
        ChatRooms.CurrentType = sala != null ? sala.Type : 1;
        AtualizarUsuariosDaSala(ChatRooms.Members.Count);
        ChatRooms.Notify();
    }

    private void OnChatRoomMemberJoined(Packet p)
    {
        // The name is at offset 4 and the new user count at offset 2. A name already in the list
        // is not added twice, but the count and the notice still go out.
        string nome = Enc.ToDisplay(new BinReader(p.Data, 4).FixedString(24));
        if (!ChatRooms.Members.Exists(m => m.Item1 == nome))
        {
            ChatRooms.Members.Add((nome, false));
        }
        AtualizarUsuariosDaSala(BitConverter.ToUInt16(p.Data, 2));
        _hud.AddChat(Lang.F("{0} entrou na sala.", nome), corDosAvisosDaSala, ChatKind.System);
        ChatRooms.Notify();
    }

    private void OnChatRoomMemberLeft(Packet p)
    {
        string nome = Enc.ToDisplay(new BinReader(p.Data, 4).FixedString(24));
        // The kicked flag is at offset 28. When the leaving name is the player's own, LeftRoom
        // takes over and the member list and count here are left untouched.
        bool expulso = p.Data[28] != 0;
        if (nome == NomeDoJogador())
        {
            if (expulso)
            {
                _hud.AddChat("Voce foi expulso da sala.", ColBad, ChatKind.System);
            }
            ChatRooms.LeftRoom();
            return;
        }
        ChatRooms.Members.RemoveAll(m => m.Item1 == nome);
        AtualizarUsuariosDaSala(BitConverter.ToUInt16(p.Data, 2));
        _hud.AddChat(Lang.F(expulso ? "{0} foi expulso da sala." : "{0} saiu da sala.", nome), corDosAvisosDaSala, ChatKind.System);
        ChatRooms.Notify();
    }

    private void CreateChatRoom(string titulo, int limite, bool publica, string senha)
    {
        salaPedida = (titulo, limite, publica ? 1 : 0);
        byte[] nome = Enc.FromDisplay(titulo);
        // The length is 15 plus the encoded title: 2 for the opcode, 2 for the length, 2 for the
        // limit, 1 for the public flag and 8 for the password. Example: a title that encodes to 10
        // bytes gives 25. Public rooms send an empty password.
        PacketWriter w = new PacketWriter(0x00D5, 15 + nome.Length).U16(15 + nome.Length).U16(limite).U8(publica ? 1 : 0);
        w.Bytes(NameBytes(publica ? "" : senha, 8)).Bytes(nome);
        GameClient.Instance.Map?.Send(w, true);
    }

    private void ChangeChatRoom(string titulo, int limite, bool publica, string senha)
    {
        // Uses the same layout as CreateChatRoom under opcode 0x00DE. salaPedida is overwritten
        // here as well.
        salaPedida = (titulo, limite, publica ? 1 : 0);
        byte[] nome = Enc.FromDisplay(titulo);
        PacketWriter w = new PacketWriter(0x00DE, 15 + nome.Length).U16(15 + nome.Length).U16(limite).U8(publica ? 1 : 0);
        w.Bytes(NameBytes(publica ? "" : senha, 8)).Bytes(nome);
        GameClient.Instance.Map?.Send(w, true);
    }

    private void SayInChatRoom(string texto)
    {
        EnviarChat(texto);
    }

    private string CurrentMapName()
    {
        return _mapa?.MapName ?? "";
    }

    private void OnRouteDisabled()
    {
        PararNavegacao(Lang.T("Rota desligada."));
    }

    private void LeaveChatRoom()
    {
        // Sends the 2-byte leave packet. If this account owned a room, that room and its placard
        // are removed locally before the room state is cleared.
        GameClient.Instance.Map?.Send(new PacketWriter(0x00E3, 2), false);
        if (ChatRooms.ByOwner.ContainsKey(Session.AccountId))
        {
            ChatRooms.ByOwner.Remove(Session.AccountId);
            RemoverPlaca(Session.AccountId);
        }
        ChatRooms.LeftRoom();
    }

    private void OnIgnoreResult(Packet p)
    {
        int tipo = p.Data[2];
        int resultado = p.Data[3];
        // Type 0 is a block request and any other type an unblock. Result 0 is success and 2 means
        // the list is full; any other result means the name was already in the requested state.
        // The name shown comes from nomeDoBloqueioPedido, because the bytes read here carry none.
        string msg = resultado switch
        {
            0 => tipo == 0 ? Lang.F("Sussurros de {0} bloqueados.", nomeDoBloqueioPedido) : Lang.F("Sussurros de {0} liberados.", nomeDoBloqueioPedido),
            2 => Lang.T("A lista de bloqueados esta cheia."),
            _ => tipo == 0 ? Lang.F("{0} ja estava bloqueado.", nomeDoBloqueioPedido) : Lang.F("{0} nao estava bloqueado.", nomeDoBloqueioPedido),
        };
        MostrarMensagem(msg);
    }

    private void OnIgnoreAllResult(Packet p)
    {
        int tipo = p.Data[2];
        bool jaEstava = p.Data[3] != 0;
        MostrarMensagem(tipo == 0
            ? Lang.T(jaEstava ? "Voce ja estava bloqueando todos os sussurros." : "Todos os sussurros bloqueados. Use /inall para liberar.")
            : Lang.T(jaEstava ? "Os sussurros ja estavam liberados." : "Sussurros liberados."));
    }

    private void OnGuildExpelList(Packet p)
    {
        // Records are 68 bytes from offset 4. The first 4 bytes are skipped, then come a 40-byte
        // reason at +4 and a 24-byte name at +44. Example: a length of 140 gives records at 4 and
        // 72. An empty reason shows only the name.
        int fim = BitConverter.ToUInt16(p.Data, 2);
        List<string> nomes = new List<string>();
        for (int i = 4; i + 68 <= fim; i += 68)
        {
            string motivo = Enc.ToDisplay(new BinReader(p.Data, i + 4).FixedString(40));
            string nome = Enc.ToDisplay(new BinReader(p.Data, i + 44).FixedString(24));
            nomes.Add(motivo.Length > 0 ? nome + " (" + motivo + ")" : nome);
        }
        _hud.AddChat(nomes.Count == 0
            ? Lang.T("Ninguem foi expulso da guilda.")
            : Lang.F("Expulsos da guilda ({0}): {1}", nomes.Count, string.Join(", ", nomes)), corDosAvisosDeComando, ChatKind.Guild);
    }

    private void OnIgnoreList(Packet p)
    {
        // Names are fixed 24-byte fields from offset 4. Example: a length of 52 yields two names.
        // A length of 27 or less yields none, and the hint for blocking someone is shown instead.
        int fim = BitConverter.ToUInt16(p.Data, 2);
        List<string> nomes = new List<string>();
        for (int i = 4; i + 24 <= fim; i += 24)
        {
            nomes.Add(Enc.ToDisplay(new BinReader(p.Data, i).FixedString(24)));
        }
        MostrarMensagem(nomes.Count == 0
            ? Lang.T("Ninguem bloqueado. Use /ex Nome para bloquear sussurros de alguem.")
            : Lang.F("Bloqueados ({0}): {1}", nomes.Count, string.Join(", ", nomes)));
    }
}
