/*
 * Handles chat-room packets and the signs drawn over each room's owner, and turns slash commands
 * typed in chat into server packets or local setting changes. RegistrarSala reads a room packet
 * into ChatRooms.ByOwner and may call AtualizarPlaca, which keeps one ChatRoomSign per owner in
 * placasDeSalaPorDono. PosicionarPlacas places those signs on screen from the owner entity and the
 * camera. A click on a sign goes through AbrirSala, which talks to an NPC shop or opens, joins or
 * asks a password for the room. ComandoChat splits a typed line into command and argument, tries
 * GM and option commands first, then its own switch, and returns false when nothing matched.
 */
using System;
using System.Linq;
using Godot;
using EvneVik.Core;
using EvneVik.Data;
using EvneVik.Effects;
using EvneVik.Net;
using EvneVik.Resources;
using EvneVik.UI;
using EvneVik.World;

namespace EvneVik.Game;

public partial class WorldScene : Node
{
    // Pacote de sala de bate-papo: guarda a sala pelo dono e poe a placa no ecra
    // (as salas de tipo 3 so quando sao loja de NPC).
    ChatRoomInfo RegistrarSala(byte[] p)
    {
        // The declared length in bytes 2-3 is capped at the real packet size, so the title read
        // cannot run past the buffer; a declared 57 on a 40-byte packet gives len 40 and a 23-byte
        // title.
        int len = Math.Min(BitConverter.ToUInt16(p, 2), p.Length);
        uint owner = BitConverter.ToUInt32(p, 4);
        // A room already known for this owner is updated in place, so a sign already holding this
        // same object sees the new values; otherwise a fresh entry keyed by the owner is made.
        var r = ChatRooms.ByOwner.TryGetValue(owner, out var existing) ? existing : new ChatRoomInfo { Owner = owner };
        r.Id = BitConverter.ToUInt32(p, 8);
        r.Limit = BitConverter.ToUInt16(p, 12);
        r.Users = BitConverter.ToUInt16(p, 14);
        r.Type = p[16];
        // The title starts at offset 17 and fills the rest of the declared length; Math.Max keeps
        // the count at 0 when len is below 17.
        r.Title = Enc.ToDisplay(new BinReader(p, 17).FixedString(Math.Max(0, len - 17)));
        ChatRooms.ByOwner[owner] = r;
        // Diagnostic log, written only during a skill test or with effect debugging on.
        if (testeDeHabilidadeAtivo || EffectManager.Depurar)
            Log.Info($"[sala] {r.Title} de {owner} limite {r.Limit} tipo {r.Type} entidade {(_entidades.TryGetValue(owner, out var es) ? es.Kind.ToString() : "nao")} camada {Entity.NameLayer != null}");
        // Rooms of any type other than 3 always get their sign created or refreshed; type 3 only
        // when the limit is 0 and the owner is a known Npc or NpcEvent entity. Other type-3 rooms
        // are still stored and notified, just without a sign update.
        if (r.Type != 3 || (r.Limit == 0 && _entidades.TryGetValue(owner, out var oe) &&
            (oe.Kind == EntityKind.Npc || oe.Kind == EntityKind.NpcEvent))) AtualizarPlaca(owner, r);
        // Listeners are notified after the dictionary is updated, so they read the new room.
        ChatRooms.Notify();
        return r;
    }

    /// <summary>
    /// Reuses the owner's sign unless it is missing or its Godot object has already been freed, in
    /// which case a new one replaces it.
    /// </summary>
    void AtualizarPlaca(uint owner, ChatRoomInfo room)
    {
        if (!placasDeSalaPorDono.TryGetValue(owner, out var sign) || !GodotObject.IsInstanceValid(sign))
        {
            sign = new ChatRoomSign();
            // The sign is parented under the entity name layer only when that layer exists.
            Entity.NameLayer?.AddChild(sign);
            placasDeSalaPorDono[owner] = sign;
            // The closure keeps only the owner id, so each click looks up whatever room that owner
            // has at that moment.
            sign.Clicked = () => AbrirSala(owner);   // clique na placa abre a janela da sala
        }
        sign.Room = room;
        // Same NPC-shop test as in RegistrarSala: limit 0 and an owner entity of kind Npc or
        // NpcEvent.
        sign.DeNpc = room.Limit == 0 && _entidades.TryGetValue(owner, out var ent) &&
            (ent.Kind == EntityKind.Npc || ent.Kind == EntityKind.NpcEvent);
        // Only NPC shop signs get an icon, chosen from the room title.
        sign.Icone = sign.DeNpc ? LojaIco(room.Title) : null;
        sign.Refresh();
        // While the item database is not ready, one Loaded handler is hooked and the flag stops
        // later signs from adding more; when it fires it unhooks itself and reruns AtualizarPlaca
        // for every still-valid NPC sign, so their icons are chosen again.
        if (sign.DeNpc && !ItemDb.Ready && !aguardandoItemDbParaPlacas)
        {
            aguardandoItemDbParaPlacas = true;
            // Declared as null first so the lambda can refer to itself when unsubscribing.
            Action quandoPronto = null;
            quandoPronto = () =>
            {
                ItemDb.Loaded -= quandoPronto;
                // Walks a copy of the rooms, taking only owners that still have a valid NPC sign.
                foreach (var (dono, sala) in ChatRooms.ByOwner.ToList())
                    if (placasDeSalaPorDono.TryGetValue(dono, out var placa) && GodotObject.IsInstanceValid(placa) && placa.DeNpc) AtualizarPlaca(dono, sala);
            };
            ItemDb.Loaded += quandoPronto;
        }
    }

    // Icone da placa de loja de NPC, escolhido pelo titulo da sala.
    static Texture2D LojaIco(string t)
    {
        // A null title is treated as empty and everything is lowercased; the checks then run top
        // to bottom and the first match wins, so order decides overlaps: "armas
        // illusion/automatic" matches "armas illusion" before "illusion/automatic". Most tests are
        // substring matches, some compare the whole title, a few after trimming.
        string s = (t ?? "").ToLowerInvariant();
        if (s.Trim() == "runas") return ItemDb.Icon(12731, true);
        if (s.Trim() == "boss mundial") return ItemDb.Icon(714, true);
        if (s.Trim() == "trocador de zeny") return ItemDb.Icon(39157);
        if (s.Trim() == "guia de up") return ResourceCache.GetTexture(LoginScreen.UiDir + @"item\al_warp.bmp");
        if (s.Contains("quias de temporada")) return ItemDb.Icon(39166);
        if (s.StartsWith("doa")) return ItemDb.Icon(39121);
        if (s.Contains("saque rmt") || s.Contains("rmt")) return ItemDb.Icon(39123);
        if (s.Contains("votar")) return Imagens.Interface("placa_voto");
        if (s.Contains("loja de quest normal")) return ItemDb.Icon(39109);
        if (s.Contains("loja de quest interm")) return ItemDb.Icon(39110);
        if (s.Contains("loja de quest avan")) return ItemDb.Icon(39111);
        if (s.Contains("asas de arcanjo")) return ItemDb.Icon(2589);
        if (s.Contains("reform de pedras")) return ItemDb.Icon(1000433);
        if (s.Contains("mestre do pl")) return ItemDb.Icon(7433);
        if (s.Contains("gray wolf")) return ItemDb.Icon(450177);
        if (s.Contains("moedas do explorador")) return ItemDb.Icon(7515);
        if (s.Contains("equipamentos temporais")) return ItemDb.Icon(22000);
        if (s.Contains("armas illusion")) return ItemDb.Icon(25271);
        if (s.Contains("illusion/automatic")) return ItemDb.Icon(450127);
        if (s.Contains("elmos bio 5")) return ItemDb.Icon(18971);
        if (s.Contains("armas einbech")) return ItemDb.Icon(25814);
        if (s.Contains("armas flush")) return ItemDb.Icon(500056);
        if (s.Contains("armas muqaddas")) return ItemDb.Icon(500074);
        if (s.Contains("soutane")) return ItemDb.Icon(15397);
        if (s.Contains("dragon plate")) return ItemDb.Icon(15391);
        if (s.Contains("poenitentia")) return ItemDb.Icon(1000367);
        if (s.Contains("armas de cinzas")) return ItemDb.Icon(13441);
        if (s.Contains("troca de nome")) return ItemDb.Icon(12790);
        // A partial word such as "mbio de moedas" is found inside both "cambio de moedas" and
        // "câmbio de moedas".
        if (s.Contains("mbio de moedas")) return ItemDb.Icon(39111);
        if (s.Contains("clock tower")) return ItemDb.Icon(1000681);
        if (s.Contains("sinful")) return ItemDb.Icon(490044);
        if (s.Contains("snow flower")) return ItemDb.Icon(1000608);
        if (s.Contains("equipamentos glacier")) return ItemDb.Icon(450264);
        if (s.Contains("equipamentos de honra")) return ItemDb.Icon(480018);
        if (s == "encantamentos") return ItemDb.Icon(1000874);
        if (s == "grade") return ItemDb.Icon(1000323);
        if (s.Contains("estrada da gl")) return ItemDb.Icon(39138);
        if (s.Contains("nio estelar")) return ItemDb.Icon(1000);
        if (s.Contains("nio da aurora")) return ItemDb.Icon(7938);
        if (s.Contains("gelo e fogo")) return ItemDb.Icon(995);
        if (s.Contains("jardim das dunas")) return ItemDb.Icon(1061);
        if (s.Contains("cheffenia")) return ItemDb.Icon(39101);
        if (s == "trials") return ItemDb.Icon(1137);
        if (s == "bio 5" || s == "loja bio 5") return ItemDb.Icon(39105);
        if (s.Contains("varmundt")) return ItemDb.Icon(450200);
        if (s.Contains("armas vivatus")) return ItemDb.Icon(600018);
        if (s.Contains("armas adulter")) return ItemDb.Icon(600017);
        if (s.Contains("elmos of faith")) return ItemDb.Icon(400226);
        if (s.Contains("consumiveis") || s.Contains("consumíveis")) return ItemDb.Icon(12710);
        if (s.Contains("armazem") || s.Contains("armazém")) return ItemDb.Icon(603);
        // A title like "+50% exp" starts with "+" and contains "% exp", so it gets the same icon
        // as the prosperity fountain.
        if (s.Contains("fonte da prosperidade") || (s.StartsWith("+") && s.Contains("% exp"))) return ItemDb.Icon(671);
        if (s.Trim() == "refinamento") return ItemDb.Icon(984);
        if (s.Contains("hall dos conte")) return ItemDb.Icon(25098);
        if (s.Contains("de eventos")) return ItemDb.Icon(644);
        if (s.Contains("santuario infernal") || s.Contains("santuário infernal")) return ItemDb.Icon(32900);
        if (s.Contains("santuario celeste") || s.Contains("santuário celeste")) return ItemDb.Icon(32901);
        if (s.Contains("agente vip")) return ItemDb.Icon(39076);
        if (s.Contains("encantar armas")) return ItemDb.Icon(12114);
        if (s.Contains("rito das classes")) return ItemDb.Icon(7321);
        if (s.Contains("premia") && s.Contains("beta")) return ItemDb.Icon(7444);
        if (s.Contains("removedora")) return ItemDb.Icon(4001);
        if (s.Contains("curandeir")) return ItemDb.Icon(501);
        if (s.Contains("mestre das classes")) return ItemDb.Icon(1550);
        if (s.Contains("mvp rank")) return ItemDb.Icon(4147);
        if (s.Contains("em visual")) return ItemDb.Icon(39075);
        if (s.Contains("estilista")) return ItemDb.Icon(982);
        if (s.Contains("utilidades")) return ItemDb.Icon(602);
        if (s.Contains("teleport")) return ItemDb.Icon(601);
        if (s.Contains("platina")) return ItemDb.Icon(1550);
        if (s.Contains("resetadora")) return ItemDb.Icon(12213);
        if (s.Contains("montaria")) return ItemDb.Icon(12622);
        if (s.Contains("mister peso")) return ItemDb.Icon(7776);
        if (s.Contains("comercio") || s.Contains("comércio")) return ItemDb.Icon(671);
        if (s == "eden" || s == "evenor") return ItemDb.Icon(22508);
        if (s.Contains("turn-in")) return ItemDb.Icon(39069);
        if (s.Contains("caminho do iniciante") || s.Contains("do guerreiro")) return ItemDb.Icon(7144);
        if (s == "equipamentos mora") return ItemDb.Icon(6380);
        if (s == "encantamentos visuais") return ItemDb.Icon(39203);
        // Titles starting with "miss" are split by the number they contain: "missoes 150" gives
        // 39110, and a "miss" title with none of 70, 150 or 200 falls through to 39071 on the next
        // test.
        if (s.StartsWith("miss") && s.Contains("70")) return ItemDb.Icon(39109);
        if (s.StartsWith("miss") && s.Contains("150")) return ItemDb.Icon(39110);
        if (s.StartsWith("miss") && s.Contains("200")) return ItemDb.Icon(39111);
        if (s.StartsWith("miss") || s == "loja das quest") return ItemDb.Icon(39071);
        if (s == "kafra") return ItemDb.Icon(7059);
        if (s.Contains("area hall") || s.Contains("área hall")) return ItemDb.Icon(7026);
        // No match leaves the sign without an icon.
        return null;
    }

    /// <summary>
    /// Nothing happens if the owner no longer has a room.
    /// </summary>
    void AbrirSala(uint owner)
    {
        if (!ChatRooms.ByOwner.TryGetValue(owner, out var room)) return;
        // placa de loja de NPC: o clique fala com o NPC
        if (placasDeSalaPorDono.TryGetValue(owner, out var sign) && GodotObject.IsInstanceValid(sign) && sign.DeNpc)
        {
            // For an NPC shop sign the click sends the owner id with a byte 1 and returns without
            // touching the room window.
            GameClient.Instance.Map?.Send(new PacketWriter(0x090, 7).U32(owner).U8(1));
            return;
        }
        // The owner's own room, or the room the player is already in, just opens the window; a
        // private room first asks for the password and joins with it; any other room is joined
        // with an empty password. Join is a nullable delegate and is skipped when unset.
        if (owner == Session.AccountId || ChatRooms.InRoom && ChatRooms.CurrentId == room.Id) _hud.ChatRoomWin.Open();
        else if (room.Private) TextPrompt.Ask(Lang.T("Sala privada"), Lang.F("Senha da sala \"{0}\"", room.Title), Lang.T("Senha"), s => ChatRooms.Join?.Invoke(room.Id, s), 8);
        else ChatRooms.Join?.Invoke(room.Id, "");
    }

    void RemoverPlaca(uint owner)
    {
        // Remove hands back the removed sign; it is queued for freeing only when the Godot object
        // is still alive.
        if (placasDeSalaPorDono.Remove(owner, out var sign) && GodotObject.IsInstanceValid(sign)) sign.QueueFree();
    }

    void LimparPlacas()
    {
        // Every live sign is freed before the map and the room list are emptied.
        foreach (var s in placasDeSalaPorDono.Values) if (GodotObject.IsInstanceValid(s)) s.QueueFree();
        placasDeSalaPorDono.Clear();
        ChatRooms.Clear();
    }

    // Placas de sala no ecra, acima do dono, com escala pela distancia da camera.
    void PosicionarPlacas()
    {
        // Nothing to place without signs or a camera.
        if (placasDeSalaPorDono.Count == 0 || _camera?.Camera == null) return;
        var cam = _camera.Camera;
        foreach (var (owner, sign) in placasDeSalaPorDono)
        {
            if (!GodotObject.IsInstanceValid(sign)) continue;
            // A sign is hidden when its owner entity is unknown, behind the camera or hidden for
            // others.
            if (!_entidades.TryGetValue(owner, out var e) || cam.IsPositionBehind(e.GlobalPosition) || e.HiddenForOthers) { sign.Visible = false; continue; }
            var s = cam.UnprojectPosition(e.GlobalPosition);
            // Scale shrinks as the camera moves away, with the distance floored at 10: distance 40
            // gives 1.5, 50 gives 1.2, 100 gives 0.6, and results stay within 0.6 to 1.5.
            var k = Mathf.Clamp(60f / Mathf.Max(10f, _camera.Distance), .6f, 1.5f);
            sign.Visible = true;
            // Screen offset above the feet: 165 pixels when MovimentoAtual is 2, 198 otherwise,
            // later scaled by k.
            float full = e.Sprite?.MovimentoAtual == 2 ? 165 : 198;
            if (sign.DeNpc)
            {
                // guarda a maior altura vista do sprite, para a placa nao descer com a animacao
                float ah = e.Sprite?.AlturaCelulas ?? 1.6f;
                // Remembers the tallest sprite height seen per owner, so a shorter frame never
                // lowers the sign.
                if (!maiorAlturaDoDonoDaPlaca.TryGetValue(owner, out var amax) || ah > amax) maiorAlturaDoDonoDaPlaca[owner] = amax = ah;
                var escNpc = ClientData.AlturaDaPlaca(e.Job);
                // Projects a point above the NPC along the camera's up axis by the remembered
                // height times the job factor plus 0.25, puts the sign's bottom there centered on
                // the entity, and rounds to whole pixels.
                sign.Position = new Vector2(Mathf.Round(s.X - sign.Size.X / 2), Mathf.Round(cam.UnprojectPosition(e.GlobalPosition + cam.GlobalTransform.Basis.Y * (amax * escNpc + .25f)).Y - sign.Size.Y));
            }
            else
            {
                // Example: feet at screen Y 400 with k 1.2 and full 198 gives 162.4.
                var signY = s.Y - full * k;
                // A smaller Y is higher on screen, so Min keeps whichever is higher: the fixed
                // offset or the projected top of the sprite plus 0.25.
                if (e.Sprite != null) signY = Mathf.Min(signY, cam.UnprojectPosition(e.GlobalPosition + cam.GlobalTransform.Basis.Y * (e.Sprite.AlturaCelulas + .25f)).Y - sign.Size.Y);
                // Owners with a vending shop get the sign lifted a further 32 pixels.
                sign.Position = new Vector2(s.X - sign.Size.X / 2, signY - (_vendingShops.ContainsKey(owner) ? 32 : 0));
            }
        }
    }

    // Fala de um comando (/clan, /in, /bangbang): cor de canal de aviso no chat.
    void Aviso(string t) => _hud.AddChat(t, corDosAvisosDeComando, ChatKind.System);

    // ---- chat do jogador -> comandos do servidor ----
    private static byte[] PackMsg(string s)
    {
        // Fixed 24-byte field; at most 23 bytes are copied, so the last byte stays zero and longer
        // names are cut.
        var b = new byte[24];
        var src = Enc.FromDisplay(s);
        Array.Copy(src, b, Math.Min(src.Length, 23));
        return b;
    }

    void RegistrarBloqueios()
    {
        _handlers[0xd1] = OnIgnoreResult;
        _handlers[0xd2] = OnIgnoreAllResult;
        _handlers[0xb7c] = OnGuildExpelList;
        _handlers[0xd4] = OnIgnoreList;
    }

    // Aviso de opcao ligada ou desligada por comando.
    void Alternado(string tx, bool on) => Aviso(Lang.F(on ? "{0} ligado. [/{1} ON]" : "{0} desligado. [/{1} OFF]", Lang.T(tx), tx.ToLowerInvariant()));

    /// <summary>
    /// Split with a limit of 2 keeps spaces inside the argument: "/ex Some Name" gives cmd "/ex"
    /// and valor "Some Name". GM and option commands are tried first, so they win over any same
    /// name in the switch below.
    /// </summary>
    bool ComandoChat(string t)
    {
        var partes = t.Trim().Split(' ', 2);
        var cmd = partes[0].ToLowerInvariant();
        var valor = partes.Length > 1 ? partes[1].Trim() : "";
        var mapa = GameClient.Instance.Map;
        if (ComandoDeGm(cmd, valor)) return true;
        if (ComandoDeOpcao(cmd, valor)) return true;
        switch (cmd)
        {
            // The same packet carries 0 to accept and 1 to refuse group invites.
            case "/accept": case "/aceitar": mapa?.Send(new PacketWriter(0x2c8, 3).U8(0)); Aviso(Lang.T("Convites de grupo: aceitando.")); return true;
            case "/refuse": case "/recusar": mapa?.Send(new PacketWriter(0x2c8, 3).U8(1)); Aviso(Lang.T("Convites de grupo: recusando todos.")); return true;
            case "/changedress": case "/nocosplay": mapa?.Send(new PacketWriter(0xae8, 2)); return true;
            case "/memo": mapa?.Send(new PacketWriter(0x11d, 2)); return true;
            case "/hi":
                // cumprimenta cada amigo online por fala privada; /hi mensagem troca o "Hi"
                var amigosOn = Friends.List.Values.Where(f => f.Online).ToList();
                // With no online friends nothing is sent.
                if (amigosOn.Count == 0) { Aviso(Lang.T("Nenhum amigo online para cumprimentar.")); return true; }
                foreach (var f in amigosOn) EnviarPm(f.Name, valor.Length > 0 ? valor : "Hi");
                Aviso(Lang.F("Cumprimento enviado para {0} amigo(s).", amigosOn.Count));
                return true;
            case "/q": ChatRooms.Leave?.Invoke(); return true;
            case "/ex":
                // Without a name /ex sends the bare two-byte request; with one it sends the packed
                // name and flag 0, while /in sends flag 1. The name is kept in
                // nomeDoBloqueioPedido.
                if (valor.Length == 0) { mapa?.Send(new PacketWriter(0xd3, 2)); return true; }
                mapa?.Send(new PacketWriter(0xcf, 27).Bytes(PackMsg(valor)).U8(0));
                nomeDoBloqueioPedido = valor; return true;
            case "/in":
                if (valor.Length == 0) { Aviso(Lang.T("Uso: /in Nome do personagem")); return true; }
                mapa?.Send(new PacketWriter(0xcf, 27).Bytes(PackMsg(valor)).U8(1));
                nomeDoBloqueioPedido = valor; return true;
            case "/expulsos": mapa?.Send(new PacketWriter(0x14f, 6).U32(4)); return true;
            case "/exall": mapa?.Send(new PacketWriter(0xd0, 3).U8(0)); return true;
            case "/inall": mapa?.Send(new PacketWriter(0xd0, 3).U8(1)); return true;
            // Creates a room from the title with fixed settings and no password.
            case "/chat": if (valor.Length == 0) Aviso(Lang.T("Uso: /chat Titulo da sala")); else ChatRooms.Create?.Invoke(valor, 20, true, ""); return true;
            // Sends the packet first, then plays four head-shake steps through Gesto.
            case "/doridori": mapa?.Send(new PacketWriter(0x1ed, 2)); Gesto(4); return true;
            case "/bangbang": Gira(-1); return true;
            case "/bingbing": Gira(1); return true;
            case "/guildinvite":   // convite por nome, sem clicar no personagem
                if (valor.Length == 0) Aviso(Lang.T("Uso: /guildinvite NomeDoPersonagem")); else Guild.InviteByName?.Invoke(valor.Trim('"'));
                return true;
            case "/breakguild":   // o lider desfaz a guilda quando ninguem mais e membro
                if (valor.Length == 0) Aviso(Lang.T("Uso: /breakguild NomeDaGuilda (so o lider, com a guilda vazia)")); else mapa?.Send(new PacketWriter(0x15d, 42).Fixed(valor, 40, true));
                return true;
            // Any nonzero effects volume goes to 0 and zero goes to 0.6; music below toggles
            // between 0 and 0.5. Both apply the change and save the config before the notice.
            case "/sound": AudioSettings.Effects = AudioSettings.Effects > 0f ? 0f : .6f; AudioSettings.Apply(); ClientConfig.Save(); Alternado("Sound", AudioSettings.Effects > 0f); return true;
            case "/bgm":   AudioSettings.Music = AudioSettings.Music > 0f ? 0f : .5f;   AudioSettings.Apply(); ClientConfig.Save(); Alternado("BGM", AudioSettings.Music > 0f); return true;
            case "/miss":     MostrarErros = !MostrarErros; Alternado("Miss", MostrarErros); return true;
            // Turning auras off also removes the aura tag of every entity recorded as drawn and
            // empties that record.
            case "/aura":     SemAura = !SemAura; if (SemAura) { foreach (var id in comAuraDesenhada) _efeitos?.RemoveTag("aura:" + id); comAuraDesenhada.Clear(); } Alternado("Aura", !SemAura); return true;
            // The notice gets the inverse of the hover flag, so ON means names are always shown;
            // every entity refreshes its name.
            case "/showname": GraphicsSettings.PlayerNamesOnHover = !GraphicsSettings.PlayerNamesOnHover; ClientConfig.Save(); foreach (var pe in _entidades.Values) pe.UpdateName(); Alternado("Showname", !GraphicsSettings.PlayerNamesOnHover); return true;   // showname: nomes so com mouseover
            case "/camera":  // troca o estilo de camera
                GraphicsSettings.CameraStyle = GraphicsSettings.CameraStyle == 0 ? 1 : 0;
                ClientConfig.Save();
                Aviso(Lang.F("Camera: {0}", Lang.T(GraphicsSettings.CameraLabels[GraphicsSettings.CameraStyle]))); return true;
            case "/navi": if (string.IsNullOrWhiteSpace(valor)) Navegacao(); else Navegar(valor); return true;
            case "/navegacao": case "/navigation": Navegacao(); return true;
            // Without text it prints clan info; with text the message is sent as "Name : text",
            // re-encoded, after a zero U16 and followed by a zero terminator, in a packet sized
            // text length plus 5.
            case "/clan": case "/cla": if (valor.Length == 0) Clan(); else { var msg = Enc.FromDisplay(Enc.ToDisplay(Session.Current.Name) + " : " + valor); var w = new PacketWriter(0x98d, msg.Length + 5).U16(0); w.Bytes(msg).U8(0); mapa?.Send(w, true); } return true;
            case "/evoluir": case "/evolucao": PerguntarEvolucaoDoMascote(); return true;
            // /noctrl troca o modo de ataque do clique
            case "/noctrl": case "/nc": AtaqueSoComCtrl = !AtaqueSoComCtrl; SalvarComandos(); Aviso(Lang.T(AtaqueSoComCtrl ? "Clique da um golpe so; Ctrl+clique ataca sem parar." : "Clique ataca sem parar; Shift+clique da um golpe so.")); return true;
        }
        // Not a known command.
        return false;
    }

    // /bangbang e /bingbing: gira o personagem uma direcao (-1 ou 1) e avisa o servidor.
    void Gira(int d)
    {
        if (_jogador == null) return;
        // Turning resets the head and wraps the body direction into 0-7; adding 8 keeps it
        // positive: direction 0 with d -1 gives (0 - 1 + 8) % 8 = 7.
        _jogador.HeadDir = 0; _jogador.ServerDir = (_jogador.ServerDir + d % 8 + 8) % 8;
        GameClient.Instance.Map?.Send(new PacketWriter(0x361, 5).U16(0).U8(_jogador.ServerDir));
    }

    // /doridori: abana a cabeca, um passo a cada 0,25 s, e volta a olhar em frente no fim.
    void Gesto(int vezes)
    {
        if (_jogador == null) return;
        // The sign of vezes picks the first head direction, 1 if positive and 2 if negative, and
        // steps alternate between 1 and 2; vezes 4 sends 1 at 0 s, 2 at 0.25 s, 1 at 0.5 s and 0
        // at 0.75 s.
        var total = Math.Abs(vezes);
        var prim = vezes > 0 ? 1 : 2;
        for (int i = 0; i < total; i++)
        {
            var passo = i % 2 == 0 ? prim : 3 - prim;
            // Copied per iteration so each timer sends its own step.
            var indice = i;
            GetTree().CreateTimer(0.25d * i).Timeout += () =>
            {
                // The player is checked again because the timer fires later.
                if (_jogador == null) return;
                var cabeca = indice == total - 1 ? 0 : passo;
                GameClient.Instance.Map?.Send(new PacketWriter(0x361, 5).U16((ushort)cabeca).U8(_jogador.ServerDir));
            };
        }
    }

    void Navegacao() => NavegacaoWindow.Abrir(this);

    void Navegar(string destino)
    {
        // aceita "x y", "x, y" e "mapa x y"
        var nums = destino.Split([' ', ',', '/'], StringSplitOptions.RemoveEmptyEntries);
        // An empty argument after splitting stops navigation and removes the minimap mark.
        if (nums.Length == 0)
        {
            PararNavegacao(null);
            _hud.SetMinimapMark(990001, 0, 0, 2, Colors.White);  // navegacao desligada: tira a marca
            Aviso(Lang.T("Navegacao desligada. Uso: /navi x y"));
            return;
        }
        // /navi mapa x y com outro mapa: navega ate la
        if (nums.Length == 3 && _mapa != null && !nums[0].Equals(_mapa.MapName.Replace(".gat", ""), StringComparison.OrdinalIgnoreCase))
        {
            if (int.TryParse(nums[1], out var mx) && int.TryParse(nums[2], out var my)) IniciarNavegacao($"{nums[0]} {mx}, {my}", nums[0], mx, my);
            else Aviso(Lang.T("Uso: /navi mapa x y"));
            return;
        }
        // The last two parts are the coordinates, so "x y", "x, y" and "mapa x y" for the current
        // map all work.
        if (nums.Length < 2 || !int.TryParse(nums[^2], out var x) || !int.TryParse(nums[^1], out var y)) { Aviso(Lang.T("Uso: /navi x y")); return; }
        _hud.SetMinimapMark(990001, x, y, 1, new Color(1f, 0.85f, 0.2f));
        if (_mapa != null) IniciarNavegacao($"{x}, {y}", _mapa.MapName, x, y);
        var dx = x - Mathf.RoundToInt(_jogador.CellX); var dy = y - Mathf.RoundToInt(_jogador.CellY);
        var dirs = new[] { "leste", "nordeste", "norte", "noroeste", "oeste", "sudoeste", "sul", "sudeste" };
        // The angle is rounded to the nearest eighth of a turn and wrapped into 0-7 to index the
        // list: dx 3, dy 3 gives atan2 = π/4, index 1, "nordeste", and a distance of √18 truncated
        // to 4.
        var d = (int)Math.Round(Math.Atan2(dy, dx) / (Math.PI / 4)) is var t && ((t % 8) + 8) % 8 is var q ? dirs[q] : "";
        Aviso(Lang.F("Ponto {0}, {1} marcado no minimapa: {2} celulas a {3}.", x, y, (int)Math.Sqrt(dx * dx + dy * dy), Lang.T(d)));
    }

    void Clan()
    {
        // An empty clan name means the player has no clan.
        if (nomeDoCla.Length == 0) { Aviso(Lang.T("Voce nao esta em um cla.")); return; }
        _hud.AddChat(Lang.F("Cla {0} - mestre {1}, base em {2}. Online: {3} de {4}. Para falar: /clan mensagem", nomeDoCla, mestreDoCla, baseDoCla, membrosOnlineDoCla, membrosDoCla), corDoCla, ChatKind.Guild);
    }

    void RegistrarClan()
    {
        // Clan registration also registers the GM packet handlers.
        RegistrarPacotesDeGm();
        _handlers[0x98a] = OnClanInfo;
        _handlers[0x988] = OnClanOnline;
        _handlers[0x989] = OnClanLeft;
        _handlers[0x98e] = OnClanMsg;
        _handlers[0x9fc] = OnEvolveResult;
        _handlers[0x294] = OnOpenBook;
    }
}
