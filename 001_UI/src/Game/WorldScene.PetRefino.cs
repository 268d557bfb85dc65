/*
 * Turns incoming server packets into client state and on-screen feedback for clans, pets,
 * homunculi, refining, card insertion, chat, names, NPC dialogs and logging out. Each handler
 * reads fixed byte offsets from Packet.Data, updates fields or inventory entries, and reports
 * through the HUD chat, message boxes or windows. A few flows span two calls that share a field:
 * SendPickEgg stores the chosen egg index that OnPetChangeState later removes, RequestCardSlots
 * stores the card that OnCardList and its send callback use, and BeginExitProbe raises a waiting
 * flag that OnDisconnectAck or a 3-second timer resolves. The file also holds small helpers for
 * world positions, camera and weather queries.
 */
using System;
using System.Collections.Generic;
using Godot;
using EvneVik.Core;
using EvneVik.Data;
using EvneVik.Net;
using EvneVik.Resources;
using EvneVik.UI;
using EvneVik.World;

namespace EvneVik.Game;

public partial class WorldScene
{
    void OnClanInfo(Packet p)
    {
        // A 72-byte minimum covers the three fixed fields: name at 8..31, master at 32..55 and the
        // 16-byte base map at 56..71.
        if (p.Data.Length < 72) return;
        nomeDoCla = Enc.ToDisplay(new BinReader(p.Data, 8).FixedString(24));
        mestreDoCla = Enc.ToDisplay(new BinReader(p.Data, 32).FixedString(24));
        // The base map name drops its ".gat" suffix, so "prontera.gat" shows as "prontera".
        baseDoCla = new BinReader(p.Data, 56).FixedString(16).Replace(".gat", "");
        RefreshHud();
    }
    void OnClanOnline(Packet p) { membrosOnlineDoCla = BitConverter.ToUInt16(p.Data, 2); membrosDoCla = BitConverter.ToUInt16(p.Data, 4); }
    void OnClanLeft(Packet p)
    {
        // The leave notice is only shown when a clan name is known, and the name is then cleared
        // so the HUD stops showing it.
        if (nomeDoCla.Length > 0) _hud.AddChat(Lang.F("Voce saiu do cla {0}.", nomeDoCla), corDoCla, ChatKind.Guild);
        nomeDoCla = "";
    }
    void OnClanMsg(Packet p)
    {
        // The sender name takes bytes 4..27, and everything from byte 28 to the end of the packet
        // is the message text.
        if (p.Data.Length < 28) return;
        string who = Enc.ToDisplay(new BinReader(p.Data, 4).FixedString(24));
        string msg = Enc.ToDisplay(new BinReader(p.Data, 28).FixedString(p.Data.Length - 28));
        _hud.AddChat($"[{Lang.T("Cla")}] {who}: {msg}", corDoCla, ChatKind.Guild);
    }
    void OnEvolveResult(Packet p)
    {
        uint r = BitConverter.ToUInt32(p.Data, 2);
        // Code 6 is the only success; codes 1 to 5 give specific reasons and any other value falls
        // back to a generic failure line.
        string text = r switch {
            6 => "O mascote evoluiu!",
            1 => "Evolucao falhou: mascote desconhecido.",
            2 => "Evolucao falhou: este mascote nao evolui para esse.",
            3 => "Evolucao falhou: chame o mascote primeiro.",
            4 => "Evolucao falhou: faltam itens.",
            5 => "Evolucao falhou: o mascote precisa estar Leal.",
            _ => "Evolucao falhou."
        };
        _hud.AddChat(Lang.T(text), r == 6 ? new Color(0.6f, 1f, 0.6f) : ColBad, ChatKind.System);
    }
    void OnOpenBook(Packet p)
    {
        int bookId = (int)BitConverter.ToUInt32(p.Data, 2);
        byte[]? raw = null;
        // A failed read is swallowed and treated the same as an empty file, so a missing book
        // gives a message instead of an exception.
        try { raw = Vfs.Read($@"data\book\{bookId}.txt"); } catch { }
        if (raw == null || raw.Length == 0) { MostrarMensagem(Lang.F("Nao achei o texto do livro {0} nos dados do jogo.", bookId)); return; }
        // The raw bytes are decoded as Latin-1 first and then passed through the display
        // conversion, as with the other server strings.
        string text = Enc.ToDisplay(System.Text.Encoding.Latin1.GetString(raw));
        LivroWindow.Mostrar(ItemDb.DisplayName(bookId, true), text);
    }
    void OnDropResult(Packet p) => MostrarMensagem(Lang.T(p.Data[2] != 0 ? "Jogador derrubado." : "Nao foi possivel derrubar."));
    void OnGm(Packet p)
    {
        // The account number comes from offset 2 and the name from offset 6; an empty name is
        // replaced by a placeholder text.
        string name = Enc.ToDisplay(new BinReader(p.Data, 6).FixedString(24));
        MostrarMensagem(Lang.F("Conta {0}: {1}", BitConverter.ToUInt32(p.Data, 2),
            name.Length > 0 ? name : Lang.T("nome nao informado pelo servidor")));
    }
    void OnParameters(Packet p)
    {
        // W reads a signed 16-bit value at a given offset; the six base stats above are read as
        // single bytes at even offsets 2 through 12.
        int W(int o) => BitConverter.ToInt16(p.Data, o);
        MostrarMensagem(Lang.F("FOR {0}  AGI {1}  VIT {2}  INT {3}  DES {4}  SOR {5}",
            p.Data[2], p.Data[4], p.Data[6], p.Data[8], p.Data[10], p.Data[12]));
        MostrarMensagem(Lang.F("ATQ {0}+{1}  ATQM {2}~{3}  DEF {4}+{5}  DEFM {6}+{7}",
            W(14), W(16), W(20), W(18), W(22), W(24), W(26), W(28)));
        MostrarMensagem(Lang.F("Precisao {0}  Esquiva {1}+{2}  Critico {3}  ASPD {4}",
            W(30), W(32), W(34), W(36), W(38)));
    }
    void OnPetChangeState(Packet p)
    {
        // The state byte at offset 2 picks the case, and the entity id at offset 3 finds the pet
        // among the known entities.
        Pet.ParseState(p.Data);
        // State 4 only replays action 0 on the pet entity for 900 ms.
        if (p.Data[2] == 4 && _entidades.TryGetValue(BitConverter.ToUInt32(p.Data, 3), out Entity? petEnt)) petEnt.PlayAction(0, 900f);
        // trocou de acessorio/figurino -> reveste o bicho (troca de roupa)
        if (p.Data[2] == 3 && _entidades.TryGetValue(BitConverter.ToUInt32(p.Data, 3), out Entity? pet))
        {
            pet.AcessorioDoMascote = BitConverter.ToInt32(p.Data, 7);
            Log.Info($"[mascote] acessorio {pet.AcessorioDoMascote} em {pet.Id} (tipo {pet.Kind}): animacao \"{ClientData.AnimacaoDoAcessorioDePet(pet.AcessorioDoMascote) ?? "(nao esta na tabela)"}\"");
            pet.RefreshLook();
        }
        // ovo chocou -> o mascote saiu da bolsa: apaga o ovo do meu inventario tambem
        if (p.Data[2] == 6 && indiceDoOvoEscolhido >= 0)
        {
            // The slot is removed only if it still holds a pet egg, and the stored index is reset
            // to -1 either way so a later state-6 packet cannot remove a second item.
            if (Inventory.Items.TryGetValue(indiceDoOvoEscolhido, out InvItem? egg) && egg.IsPetEgg) Inventory.Remove(indiceDoOvoEscolhido, egg.Amount);
            indiceDoOvoEscolhido = -1;
        }
    }
    void OnPetFeed(Packet p)
    {
        // Result 1 means the food was used; any other value is reported as not having the food
        // item read from offset 3.
        int r = p.Data[2];
        int food = (int)BitConverter.ToUInt32(p.Data, 3);
        _hud.AddChat(r == 1
            ? Lang.F("Voce alimentou o pet com {0}.", ItemDb.DisplayName(food, true))
            : Lang.F("Voce nao tem {0} para alimentar o pet.", ItemDb.DisplayName(food, true)),
            r == 1 ? corDosAvisosDePetEHomunculo : ColBad, ChatKind.System);
    }
    void OnPetEggList(Packet p)
    {
        var indices = new List<int>();
        // Inventory indices are 16-bit values packed from offset 4 to the end; a 10-byte packet
        // yields three indices at offsets 4, 6 and 8.
        for (int o = 4; o + 2 <= p.Data.Length; o += 2) indices.Add(BitConverter.ToUInt16(p.Data, o));
        var eggs = new List<int>();
        foreach (int idx in indices)
        {
            // Only indices still present in the local inventory contribute an item id to the list
            // shown to the player.
            if (Inventory.Items.TryGetValue(idx, out InvItem? egg)) eggs.Add(egg.ItemId);
        }
        if (eggs.Count == 0) { _hud.AddChat("Voce nao tem ovos de pet.", ColBad, ChatKind.System); return; }
        // With automatic answers on, the first index the server sent is hatched without opening
        // the choice window.
        if (ConfirmDialog.AutoAnswer) { Pet.Hatch?.Invoke(indices[0]); return; }
        ItemChoiceWindow.Ask(_hud, Lang.T("Chocar ovo"), Lang.T("Escolha o ovo do pet:"), eggs, EggLabel, i => HatchChosen(indices, i), null, null);
    }
    void OnStartCapture(Packet p)
    {
        // Capture mode stays on until it is cleared elsewhere; here it only switches on and shows
        // the hint label.
        modoCaptura = true;
        skillLabel.Text = Lang.T("Clique no monstro para tentar capturar (botao direito cancela)");
        skillLabel.Visible = true;
    }
    void OnCaptureResult(Packet p)
    {
        CapturaWindow.Resultado(p.Data[2] == 1);
        _hud.AddChat(p.Data[2] == 1 ? "Captura bem-sucedida! Um ovo foi para o seu inventario." : "A captura falhou.",
            p.Data[2] == 1 ? corDosAvisosDePetEHomunculo : ColBad, ChatKind.System);
    }
    void OnPetEmotion(Packet p)
    {
        uint targetId = BitConverter.ToUInt32(p.Data, 2);
        int x = BitConverter.ToInt32(p.Data, 6);
        // Emotion numbers outside 0..99 and unknown entity ids are ignored.
        if (x >= 0 && x < 100 && _entidades.TryGetValue(targetId, out Entity? e)) ShowEmotion(e, x);
    }
    /// <summary>
    /// The index is kept so that OnPetChangeState can remove this egg from the inventory once the
    /// pet hatches.
    /// </summary>
    void SendPickEgg(int index) { indiceDoOvoEscolhido = index; GameClient.Instance.Map?.Send(new PacketWriter(423, 4).U16(index)); }
    void OnHomunInfo(Packet p)
    {
        bool wasActive = Homun.Active;
        Homun.ParseInfo(p.Data);
        // The notice appears only on the change from active to vaporized, so repeated info packets
        // while resting stay silent.
        if (Homun.Vaporized && wasActive) _hud.AddChat(Lang.F("{0} esta descansando.", Homun.Name), corDosAvisosDePetEHomunculo, ChatKind.System);
    }
    void OnHomunFeed(Packet p)
    {
        int r = p.Data[2], food = (int)BitConverter.ToUInt32(p.Data, 3);
        _hud.AddChat(r == 1 ? Lang.F("Voce alimentou {0} com {1}.", Homun.Name, ItemDb.DisplayName(food, true))
            : Lang.F("Voce nao tem {0} para alimentar o homunculo.", ItemDb.DisplayName(food, true)),
            r == 1 ? corDosAvisosDePetEHomunculo : ColBad, ChatKind.System);
    }
    void JoyCtrl(long device, bool on)
    {
        // The log entry is written even when the scene is no longer valid; the chat line needs
        // both a live scene and a HUD.
        Log.Info($"[controle] {(on ? "conectado" : "desconectado")}: {Input.GetJoyName((int)device)} (#{device})");
        if (on && IsInstanceValid(this) && _hud != null)
            _hud.AddChat(Lang.F("Controle conectado: {0}. Para escolher os botoes: Esc > Configurar controle.", Input.GetJoyName((int)device)), new Color(0.6f, 0.9f, 1f), ChatKind.System);
    }
    /// <summary>
    /// Compares cell distance to the player as |dx| + |dy|; with the player at (10,10), a at
    /// (12,11) gives 3 and b at (10,15) gives 5, so the result is negative and a sorts first.
    /// </summary>
    int CloserTarget(Entity a, Entity b)
    {
        float da = Mathf.Abs(a.CellX - _jogador.CellX) + Mathf.Abs(a.CellY - _jogador.CellY);
        float db = Mathf.Abs(b.CellX - _jogador.CellX) + Mathf.Abs(b.CellY - _jogador.CellY);
        return da.CompareTo(db);
    }
    bool EhAlvoAtual(Entity e) => e.Id == idDoAlvoEscolhido;
    void OnRefineOpen(Packet p)
    {
        // The refine window is opened and the inventory is shown alongside it so the player can
        // pick an item.
        _hud.RefineWin.ServerOpen();
        _hud.ShowInventory();
    }
    void OnRefineAddItem(Packet p)
    {
        int idx = BitConverter.ToInt16(p.Data, 4);
        // The info byte is read as signed, so 0xFF arrives as -1.
        int info = (sbyte)p.Data[6];
        var mats = new List<RefineWindow.Material>();
        // Each material record is 9 bytes from offset 7: a 4-byte item id, a 1-byte chance and a
        // 4-byte zeny cost. A 25-byte packet yields records at 7 and 16.
        for (int o = 7; o + 9 <= p.Data.Length; o += 9)
        {
            mats.Add(new RefineWindow.Material
            {
                ItemId = (int)BitConverter.ToUInt32(p.Data, o),
                Chance = p.Data[o + 4],
                Zeny = BitConverter.ToInt32(p.Data, o + 5)
            });
        }
        _hud.RefineWin.SetMaterials(idx, info, mats);
    }
    void OnRefineAck(Packet p)
    {
        int r = BitConverter.ToUInt16(p.Data, 2), idx = BitConverter.ToUInt16(p.Data, 4), val = BitConverter.ToUInt16(p.Data, 6);
        // Any result other than 1 writes the new refine level into the local item before the
        // window shows the outcome.
        if (Inventory.Items.TryGetValue(idx, out InvItem? it) && r != 1) { it.Refine = val; Inventory.Notify(); }
        _hud.RefineWin.ShowResult(r, idx, val);
        // The chat line is only a fallback for when the refine window is hidden: 0 reports
        // success, 2 reports the drop to the given level, and the rest are plain failures.
        if (!_hud.RefineWin.Visible)
        {
            string s = r switch { 0 => Lang.F("Refino bem-sucedido! (+{0})", val), 2 => Lang.F("O refino falhou e o item caiu para +{0}.", val), _ => "O refino falhou." };
            _hud.AddChat(s, r == 0 ? new Color(0.6f, 1f, 0.6f, 1f) : ColBad, ChatKind.System);
        }
    }
    void OnRefineStatus(Packet p)
    {
        string who = Enc.ToDisplay(new BinReader(p.Data, 2).FixedString(24));
        // The item id sits at offset 26, the refine level is a signed byte at 30, and byte 31
        // equals 1 on success.
        int itemId = (int)BitConverter.ToUInt32(p.Data, 26), refine = (sbyte)p.Data[30], success = p.Data[31];
        _hud.AddChat(Lang.F(success == 1 ? "{0} refinou {1} para +{2}!" : "{0} falhou ao refinar {1} para +{2}.",
            who, ItemDb.DisplayName(itemId, true), refine), new Color(1f, 0.85f, 0.4f), ChatKind.Broadcast);
    }
    void OnCardList(Packet p)
    {
        // The card comes from RequestCardSlots; without a pending card the list is ignored.
        var it = cartaParaEncaixar;
        if (it == null) return;
        var opts = new List<int>();
        // Candidate equipment indices are 16-bit values from offset 4, and only ones still in the
        // inventory are offered.
        for (int o = 4; o + 2 <= p.Data.Length; o += 2)
        {
            int idx = BitConverter.ToUInt16(p.Data, o);
            if (Inventory.Items.ContainsKey(idx)) opts.Add(idx);
        }
        if (opts.Count == 0) { _hud.AddChat("Nenhum equipamento pode receber essa carta.", ColBad, ChatKind.System); return; }
        // Picking a target sends the card's inventory index followed by the chosen equipment
        // index.
        ItemChoiceWindow.Ask(_hud, Lang.T("Encaixar carta"), Lang.F("Onde colocar {0}?", ItemDb.DisplayName(it.ItemId, true)),
            opts, CardTargetLabel, i => { GameClient.Instance.Map?.Send(new PacketWriter(380, 6).U16(it.Index).U16(i)); }, InsertSupported, null);
    }
    /// <summary>
    /// Puts the refine level before the name only when it is above zero, for example "+7 " followed
    /// by the display name.
    /// </summary>
    internal static string SlotName(InvItem it) => (it.Refine > 0 ? $"+{it.Refine} " : "") + ItemDb.DisplayName(it.ItemId, true);
    void OnCardResult(Packet p)
    {
        int eq = BitConverter.ToUInt16(p.Data, 2), card = BitConverter.ToUInt16(p.Data, 4);
        // A nonzero byte at offset 6 is reported as a failed insertion, and the inventory is left
        // untouched.
        if (p.Data[6] != 0) { _hud.AddChat("Nao foi possivel encaixar a carta.", ColBad, ChatKind.System); return; }
        if (Inventory.Items.TryGetValue(card, out InvItem? cardIt) && Inventory.Items.TryGetValue(eq, out InvItem? eqIt))
        {
            // The card id goes into the first empty one of the four card slots, searched from slot
            // 0.
            for (int s = 0; s < 4; s++) if (eqIt.Cards[s] == 0) { eqIt.Cards[s] = cardIt.ItemId; break; }
            // One card is taken from the stack.
            Inventory.SetAmount(card, cardIt.Amount - 1);
            _hud.AddChat(Lang.F("{0} encaixada em {1}!", ItemDb.DisplayName(cardIt.ItemId, true), ItemDb.DisplayName(eqIt.ItemId, true)), new Color(0.6f, 1f, 0.6f), ChatKind.System);
            Inventory.Notify();
        }
    }
    /// <summary>
    /// The card is kept for OnCardList, which runs when the server replies with the list of
    /// possible targets.
    /// </summary>
    void RequestCardSlots(InvItem it) { cartaParaEncaixar = it; GameClient.Instance.Map?.Send(new PacketWriter(378, 4).U16(it.Index)); }

    Vector3? PlayerGlobalPosition()
    {
        // Returns null while the player or map is missing or the player node has already been
        // freed.
        if (_jogador == null || _mapa == null || !GodotObject.IsInstanceValid(_jogador)) return null;
        return _mapa.RoToGlobal(_jogador.Position);
    }
    float CameraDistance() => _camera.Distance;
    Vector3? CellToGlobal(float x, float y)
    {
        if (_mapa == null) return null;
        // Coordinates are clamped to stay one cell inside the map edge; on a 200-wide map x ends
        // up between 1 and 198.
        x = Mathf.Clamp(x, 1, _mapa.Gat.Width - 2);
        y = Mathf.Clamp(y, 1, _mapa.Gat.Height - 2);
        return _mapa.RoToGlobal(_mapa.RoPosition(x, y));
    }
    Vector2 PlayerCell() => _jogador != null ? new Vector2(_jogador.CellX, _jogador.CellY) : Vector2.Zero;
    float? PlayerWaterHeight()
    {
        if (_jogador == null || !_mapaPronto) return null;
        // The player's current global height is returned as the water height, and only once the
        // map is ready.
        return _jogador.GlobalPosition.Y;
    }
    float WaterWetness() => _clima.Wetness;
    void ResnapPosition()
    {
        // Calls SetAgua with null to recompute the water state at the player's current position.
        if (_mapaPronto && _jogador != null) SetAgua(null);
    }
    /// <summary>
    /// The camera is free while a skill is being aimed, or while Ctrl is held with the Rapida2
    /// option on.
    /// </summary>
    bool FreeCameraHeld() => skillEmMira != 0 || (Rapida2 && Input.IsKeyPressed(Key.Ctrl));
    void SetWeather(WeatherKind k) => _hud.SetWeather(k);

    void BeginExitProbe()
    {
        // Without a map connection the game quits at once, because no reply can arrive.
        if (GameClient.Instance.Map == null) { GetTree().Quit(0); return; }
        esperandoRespostaDaSaida = true;
        GameClient.Instance.Map.Send(new PacketWriter(394, 4).U16(0));
        GetTree().CreateTimer(3.0).Timeout += ExitProbeTimeout; // se o servidor nao responder, sai na mesma -- nunca trava
    }
    /// <summary>
    /// The flag is still set only if no acknowledgement came within the 3 seconds, and in that case
    /// the game quits.
    /// </summary>
    void ExitProbeTimeout() { if (esperandoRespostaDaSaida) GetTree().Quit(0); }
    void OnDisconnectAck(Packet p)
    {
        // A value of 0 at offset 2 allows the quit; any other value means the server refused and
        // the cooldown warning is shown.
        bool refused = BitConverter.ToInt16(p.Data, 2) == 0;
        // The flag is cleared before branching so the pending 3-second timer does nothing. The
        // quit is then scheduled 0.2 s later, and only if this exchange began from BeginExitProbe.
        bool wasExit = esperandoRespostaDaSaida;
        esperandoRespostaDaSaida = false;
        if (refused)
        {
            if (wasExit) GetTree().CreateTimer(0.2).Timeout += QuitNow;
            return;
        }
        string msg = Lang.T("Voce nao pode sair agora: espere 10 segundos depois de lutar.");
        MostrarMensagem(msg);
        _hud.Toast(msg, new Color(1, 0.45f, 0.4f), "!");
    }
    void QuitNow() => GetTree().Quit(0);
    void OnRefuseEnter(Packet p) => Voltar($"Entrada no mapa recusada (codigo {p.Data[2]})");
    void OnBan(Packet p) => Voltar(GameClient.MotivoDaQueda(p.Data[2]));
    void OnPlayerMove(Packet p) => AoAndarJogador(p);
    void OnEntityMove(Packet p) => AoAndarUnidade(p);
    void OnStopMove(Packet p) => AoPararUnidade(p);
    void OnPlayerChat(Packet p)
    {
        string s = Enc.ToDisplay(new BinReader(p.Data, 4).FixedString(p.Data.Length - 4));
        // Lines that start with "[PK]" are passed through Embaralhar before anything else sees
        // them.
        if (s.StartsWith("[PK]")) s = Embaralhar(s);
        // Each window handler in this chain can claim the line; the first one to return true stops
        // it from reaching the chat log.
        if (MercadoWindow.Mensagem(s) || Friends.MensagemClasse(s) || PasseWindow.Mensagem(s) || CashTopWindow.Mensagem(s) || AlbumPeixesWindow.Mensagem(s) || CharSelectScreen.MensagemPontos(s) || CoresLivres.Mensagem(s) || RespostaDaConsulta(s)) return;
        _hud.AddGameChat(s, new Color(0.6f, 1f, 0.6f), ChatKind.Self, s.Contains(" : ") ? Translator.Source.Talk : Translator.Source.Chat);
        ChatRooms.Fala(s);
        // A " : " separator marks spoken text, so the line is also tagged as talk for translation
        // and shown over the player without the name prefix.
        if (s.Contains(" : ")) _jogador?.Falar(TirarNomeDaFala(s));
    }
    void OnBroadcast(Packet p) => _hud.AddGameChat(Enc.ToDisplay(new BinReader(p.Data, 4).FixedString(p.Data.Length - 4)), new Color(1f, 1f, 0.4f), ChatKind.Broadcast, Translator.Source.Server);
    /// <summary>
    /// This broadcast variant starts its text at offset 16 rather than 4.
    /// </summary>
    void OnBroadcast2(Packet p) => _hud.AddGameChat(Enc.ToDisplay(new BinReader(p.Data, 16).FixedString(p.Data.Length - 16)), new Color(1f, 1f, 0.4f), ChatKind.Broadcast, Translator.Source.Server);
    void OnWhisperAck(Packet p)
    {
        // Result 0 is a successful send and shows nothing; codes 1 to 3 have specific texts and
        // any other value gets a generic failure.
        string? s = p.Data[2] switch {
            0 => null,
            1 => "Esse jogador nao esta online.",
            2 => "Esse jogador esta ignorando suas mensagens.",
            3 => "Esse jogador esta ignorando todas as mensagens.",
            _ => "Nao foi possivel enviar a mensagem."
        };
        if (s != null) _hud.AddChat(s, new Color(1f, 0.5f, 0.5f), ChatKind.Whisper);
    }
    void OnName(Packet p) => ShowName(BitConverter.ToUInt32(p.Data, 2), new BinReader(p.Data, 6).FixedString(24));
    void OnNameAll(Packet p)
    {
        uint id = BitConverter.ToUInt32(p.Data, 2);
        ShowName(id, new BinReader(p.Data, 6).FixedString(24));
        // Party, guild and guild position are read from three 24-byte fields at offsets 30, 54 and
        // 78, but only for entities already known.
        if (_entidades.TryGetValue(id, out Entity? e))
        {
            e.PartyName = Enc.ToDisplay(new BinReader(p.Data, 30).FixedString(24));
            e.GuildName = Enc.ToDisplay(new BinReader(p.Data, 54).FixedString(24));
            e.GuildPosition = Enc.ToDisplay(new BinReader(p.Data, 78).FixedString(24));
            // The extra 4-byte field at offset 102 is read only when the packet is at least 106
            // bytes long.
            if (p.Data.Length >= 106)
            {
                int job = BitConverter.ToInt32(p.Data, 102);
                Color? nick = null;
                // With bit 30 set, bits 4..27 hold an RGB color and the low 3 bits pick a value.
                // For example, color 0xFF8000 with low bits 2 gives an orange nick and job 900002,
                // while low bits 0 give job 0.
                if ((job & 0x40000000) != 0) // cor customizada: bit 30 + RGB em 24 bits
                {
                    int rgb = (job >> 4) & 0xFFFFFF;
                    nick = new Color(((rgb >> 16) & 0xFF) / 255f, ((rgb >> 8) & 0xFF) / 255f, (rgb & 0xFF) / 255f);
                    job = (job & 0x07) == 0 ? 0 : 900000 + (job & 0x07);
                }
                // Values from 900100 to 900199 mark staff, and 100 is subtracted before the title
                // lookup; a value decoded from a custom color is at most 900007, so it never
                // counts as staff.
                bool staff = job >= 900100 && job < 900200; // 900100.. = tag de staff/titulo
                e.RateTitulo = Entity.TituloDaRate(staff ? job - 100 : job);
                e.CorNick = nick;
                // The entity's look is refreshed only when its staff flag actually changes.
                if (staff != e.Staff) { e.Staff = staff; e.RefreshLook(); }
            }
            if (Log.Diag && e.RateTitulo.Length > 0) Log.Info("[nome] " + e.Name + ": " + e.RateTitulo);
            e.UpdateName();
        }
    }
    /// <summary>
    /// This name variant reads the name at offset 10 instead of 6.
    /// </summary>
    void OnNameTitle(Packet p) => ShowName(BitConverter.ToUInt32(p.Data, 2), new BinReader(p.Data, 10).FixedString(24));
    void OnNameAllOld(Packet p) => ShowName(BitConverter.ToUInt32(p.Data, 2), new BinReader(p.Data, 6).FixedString(24));
    /// <summary>
    /// NPC text and menu packets carry the NPC id at offset 4 and the text from offset 8 to the
    /// end; the other NPC prompts take the id from offset 2.
    /// </summary>
    void OnNpcSay(Packet p) => _dialogoNpc.Say(BitConverter.ToUInt32(p.Data, 4), Enc.ToDisplay(new BinReader(p.Data, 8).FixedString(p.Data.Length - 8)));
    void OnNpcNext(Packet p) => _dialogoNpc.WaitNext(BitConverter.ToUInt32(p.Data, 2));
    void OnNpcClose(Packet p) => _dialogoNpc.WaitClose(BitConverter.ToUInt32(p.Data, 2));
    void OnNpcMenu(Packet p) => _dialogoNpc.Menu(BitConverter.ToUInt32(p.Data, 4), Enc.ToDisplay(new BinReader(p.Data, 8).FixedString(p.Data.Length - 8)));
    void OnNpcInputNumber(Packet p) => _dialogoNpc.InputNumber(BitConverter.ToUInt32(p.Data, 2));
    void OnNpcInputText(Packet p) => _dialogoNpc.InputText(BitConverter.ToUInt32(p.Data, 2));
    void OnVanish(Packet p) => AoSumirUnidade(p);
    void OnVanish2(Packet p) => AoSumirUnidade(p);
}
