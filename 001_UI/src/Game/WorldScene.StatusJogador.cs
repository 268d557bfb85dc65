/*
 * Reads incoming server packets for the world scene and applies them to the entities in
 * _entidades, the HUD, the buff bar, minimap marks, guild state and a few local caches. Each
 * handler reads fields at fixed byte offsets of packet.Data with BitConverter or BinReader, so a
 * layout change means changing every offset in that handler. Handlers that depend on the local
 * player compare against _jogador or Session.AccountId, and several return early when the player,
 * map or camera is not yet set. A few members go the other way: they build PacketWriter packets
 * and send them through GameClient.Instance.Map, or they expose the player's look and state to
 * windows and the HUD.
 */
using System;
using System.Collections.Generic;
using EvneVik.Core;
using EvneVik.Data;
using EvneVik.Effects;
using EvneVik.Net;
using EvneVik.UI;
using Godot;

namespace EvneVik.Game;

public partial class WorldScene
{
    /// <summary>
    /// Passes the 16-bit value at offset 2 and the 64-bit value at offset 4 to AplicarParametro, so
    /// values wider than 32 bits reach it intact.
    /// </summary>
    private void OnLongParChange2(Packet packet) => AplicarParametro(BitConverter.ToUInt16(packet.Data, 2), BitConverter.ToInt64(packet.Data, 4));

    /// <summary>Atualiza a Status do HUD com os atributos recebidos.</summary>
    private void OnStatus(Packet packet) => _hud.SetStats(packet.Data);

    /// <summary>Resposta ao pedido de subir atributo. Em erro, avisa no chat.</summary>
    private void OnStatusChangeAck(Packet packet)
    {
        // The chat warning is added only when ParseRaiseAck returns false; a successful raise adds
        // nothing here.
        if (!CharStats.ParseRaiseAck(packet.Data))
            _hud.AddChat("Pontos de atributo insuficientes.", new Color(1f, 0.5f, 0.5f), ChatKind.System);
    }

    private void OnResurrection(Packet packet)
    {
        // The entity id is the 32-bit value at offset 2, and an id that is not in _entidades ends
        // the handler without doing anything.
        if (!_entidades.TryGetValue(BitConverter.ToUInt32(packet.Data, 2), out var entity)) return;
        entity.Revive();
        // Revive runs for any known entity, but the death screen and the death menu belong only to
        // the local player.
        if (entity == _jogador)
        {
            _hud.ShowDeath(false);
            // fecha o menu de morte
            if (_hud.Menu.IsDeath) _hud.Menu.Close();
        }
    }

    /// <summary>Estado (corpo/saúde/efeito) de uma entidade visível. Grava nos
    /// campos da entidade e, se for o player, atualiza a sessão e a tela de estado.</summary>
    private void OnStateChange(Packet packet)
    {
        // Layout: entity id at 2, body state at 6, health state at 8, and a 32-bit effect state at
        // 10.
        uint id = BitConverter.ToUInt32(packet.Data, 2);
        if (!_entidades.TryGetValue(id, out var entity)) return;
        entity.BodyState = BitConverter.ToInt16(packet.Data, 6);
        entity.HealthState = BitConverter.ToInt16(packet.Data, 8);
        entity.EffectState = BitConverter.ToInt32(packet.Data, 10);
        // For the local player the effect state is also copied into the session's Option, so the
        // session follows the latest server value.
        if (entity == _jogador && Session.Current != null) Session.Current.Option = entity.EffectState;
        // Bits 16 and 1 of HealthState become the two flags of the state screen. For example,
        // HealthState 17 sets both flags to true and HealthState 16 sets only the first.
        if (entity == _jogador) _hud.TelaDeEstado?.Definir((entity.HealthState & 16) != 0, (entity.HealthState & 1) != 0);
        // All three fields are assigned before this call and the two below, so each of them
        // receives the entity with the new values already in place.
        entity.ApplyStates(entity == _jogador);
        AtualizarEstadosVisuais(entity);
        SincronizarVirtudes(entity, 0);
    }

    /// <summary>Marca no minimapa com cor RGB vinda do servidor.</summary>
    private void OnCompass(Packet packet)
    {
        // The color is packed as 0xRRGGBB in a 32-bit value at offset 19. For example, 0x00FF8000
        // gives red 1.0, green 128/255 ≈ 0.50 and blue 0.
        uint rgb = BitConverter.ToUInt32(packet.Data, 19);
        Color marca = new Color(((rgb >> 16) & 255L) / 255f, ((rgb >> 8) & 255L) / 255f, (rgb & 255L) / 255f);
        // 0 = vermelho padrão
        if (rgb == 0L) marca = new Color(1f, 0.3f, 0.3f);
        // The arguments are the byte at 18, the 32-bit values at 10 and 14 as the coordinates, and
        // the 32-bit value at 6, each taken straight from the packet.
        this._hud.SetMinimapMark(packet.Data[18], (int)BitConverter.ToUInt32(packet.Data, 10), (int)BitConverter.ToUInt32(packet.Data, 14), (int)BitConverter.ToUInt32(packet.Data, 6), marca);
    }

    /// <summary>Som mandado pelo servidor: type 1 = em loop, 2 = para o loop,
    /// outro = toca uma vez.</summary>
    private void OnSound(Packet packet)
    {
        // Layout: a 24-byte name at 2, the type byte at 26, the loop interval in ms at 27, and a
        // 32-bit value at 31 that is used both as the target and as part of the key.
        var reader = new BinReader(packet.Data, 2);
        string sound = reader.FixedString(24);
        int type = packet.Data[26];
        int loopMs = (int)BitConverter.ToUInt32(packet.Data, 27);
        uint serverTick = BitConverter.ToUInt32(packet.Data, 31);
        // A trailing ".wav" is stripped in any letter case, so "Hit.WAV" becomes "Hit" before it
        // is used to play the sound or build the key.
        if (sound.EndsWith(".wav", StringComparison.OrdinalIgnoreCase)) sound = sound[..^4];
        // The key joins the value at offset 31 and the name, for example "42:Hit", so the same
        // sound on two different targets loops on its own.
        string soundKey = serverTick + ":" + sound;
        // Stopping a loop is handled before the player and map check, so a stop still clears the
        // loop while those are unset.
        if (type == 2) { sonsEmLoopDoServidor.Remove(soundKey); return; }
        if (_jogador == null || _mapa == null) return;
        TocarSomNoAlvo(sound, serverTick);
        // The interval is raised to at least 500 ms, and the next play time is now plus that
        // interval. For example, loopMs 200 becomes 500, due 500 ms from now. A second type-1
        // packet with the same key replaces the entry.
        if (type == 1) sonsEmLoopDoServidor[soundKey] = (sound, serverTick, Math.Max(500, loopMs), Time.GetTicksMsec() + (ulong)Math.Max(500, loopMs));
    }

    /// <summary>Cutin do NPC.</summary>
    private void OnShowImage(Packet packet)
    {
        // The image name is a fixed 64-byte string at offset 2, and the byte at 66 gives its
        // position.
        var image = new BinReader(packet.Data, 2).FixedString(64);
        var position = packet.Data[66];
        _dialogoNpc.Cutin(image, position);
    }

    /// <summary>
    /// Returns null for an unknown id or an empty name. Otherwise it returns the display form cut
    /// at the first '#', so "Guard#north" becomes "Guard" and a name with no '#' stays whole.
    /// </summary>
    private string NomeDoNpc(uint id)
    {
        if (!_entidades.TryGetValue(id, out var entity) || string.IsNullOrEmpty(entity.Name)) return null;
        var name = Enc.ToDisplay(entity.Name);
        return name.Split('#')[0];
    }

    /// <summary>
    /// This helper and the five Abrir helpers below forward their arguments to the static Abrir of
    /// their window, together with _hud, and pass the confirm callback through unchanged.
    /// </summary>
    private void AbrirEstilista(int hair, int hairColor, int clothesColor, Action<string> onConfirm)
    {
        EstilistaWindow.Abrir(this._hud, hair, hairColor, clothesColor, onConfirm);
    }

    private void AbrirCorNick(int currentColor, Action<string> onConfirm)
    {
        CorNickWindow.Abrir(this._hud, currentColor, onConfirm);
    }

    private void AbrirDoacao(string text, Action<string> onConfirm)
    {
        DoacaoWindow.Abrir(this._hud, text, onConfirm);
    }

    private void AbrirRates(string text, Action<int> onConfirm)
    {
        RatesWindow.Abrir(this._hud, text, onConfirm);
    }

    private void AbrirGuia(string text, Action<int> onConfirm)
    {
        GuiaUpWindow.Abrir(this._hud, text, onConfirm);
    }

    private void AbrirPresenca(string text, Action<int> onConfirm)
    {
        PresencaWindow.Abrir(this._hud, text, onConfirm);
    }

    /// <summary>Segundos que faltam do timer.
    /// 0 = nenhum timer ativo.</summary>
    private double PresencaRestante()
    {
        // The negated comparison returns 0 for any end time that is not above zero, NaN included.
        // The result is in seconds, for example an end of 130.0 at 100000 ms leaves 30.0.
        if (!(fimDoTimerDePresenca > 0.0)) return 0.0;
        return fimDoTimerDePresenca - Time.GetTicksMsec() / 1000.0;
    }

    /// <summary>
    /// Only stores the value; nothing is redrawn here.
    /// </summary>
    private void AoMudarPontosPresenca(int value) { pontosDePresenca = value; }
    /// <summary>Estilo de corpo do player (0 fora do mapa).</summary>
    private int CorDaRoupa() => _jogador?.BodyStyle ?? 0;

    /// <summary>
    /// Returns the player's base Job, not LookJob as VisualPersonagem does, and has no weapon or
    /// shield. It is null when there is no player.
    /// </summary>
    private (int job, int sex, int hair, int hairc, int ccolor, int vtop, int vmid, int vbottom, int robe)? VisualEstilista()
    {
        if (this._jogador != null)
            return (this._jogador.Job, this._jogador.Sex, this._jogador.Hair, this._jogador.HairColor, this._jogador.ClothesColor, this._jogador.HeadTop, this._jogador.HeadMid, this._jogador.HeadBottom, this._jogador.Robe);
        return null;
    }

    /// <summary>
    /// Returns null when the entity is unknown, the camera is missing, or the point lies behind the
    /// camera, because UnprojectPosition has no meaningful screen point for it.
    /// </summary>
    private Vector2? PosicaoNaTelaDoNpc(uint id)
    {
        if (!_entidades.TryGetValue(id, out var entity) || _camera?.Camera == null)
            return null;
        if (_camera.Camera.IsPositionBehind(entity.GlobalPosition))
            return null;
        // The upward offset shrinks as the camera moves away, with distances under 10 counted as
        // 10. For example, distance 30 gives scale 2 and lifts the point 140 px, while distance
        // 120 gives 0.5 and 35 px.
        var scale = 60f / Mathf.Max(10f, _camera.Distance);
        return _camera.Camera.UnprojectPosition(entity.GlobalPosition) - new Vector2(0f, 70f * scale);
    }

    /// <summary>Status de um char visível: atualiza o carrinho e, se for o
    /// próprio player, a barra de buffs.</summary>
    private void OnBuffStart(Packet packet)
    {
        // Status 673 drives the cart of any visible entity. Layout: status at 2, entity at 4, on
        // flag at 8, two 32-bit values at 9 and 13, and a signed value at 17. When the flag is on,
        // the value at 17 is the cart; otherwise the cart is set to 0.
        if (BitConverter.ToUInt16(packet.Data, 2) == 673
            && _entidades.TryGetValue(BitConverter.ToUInt32(packet.Data, 4), out var other))
            other.SetCart(packet.Data[8] != 0 ? (int)BitConverter.ToUInt32(packet.Data, 17) : 0);
        // buff do próprio player: atualiza a barra de buffs
        if (BitConverter.ToUInt32(packet.Data, 4) != Session.AccountId) return;
        // The buff bar receives the status, the on flag and the three values read from offsets 9,
        // 13 and 17.
        BuffBar.Set(BitConverter.ToUInt16(packet.Data, 2), packet.Data[8] != 0, BitConverter.ToUInt32(packet.Data, 9), BitConverter.ToUInt32(packet.Data, 13), BitConverter.ToInt32(packet.Data, 17));
    }

    /// <summary>Status sem tempo: tira o carrinho quando desliga e atualiza a
    /// barra de buffs do próprio player.</summary>
    private void OnBuffChange(Packet packet)
    {
        // Uses the same offsets as OnBuffStart, but status 673 only removes the cart when the flag
        // is off, since this packet carries no cart value to set.
        if (BitConverter.ToUInt16(packet.Data, 2) == 673
            && packet.Data[8] == 0 && _entidades.TryGetValue(BitConverter.ToUInt32(packet.Data, 4), out var other))
            other.SetCart(0);
        if (BitConverter.ToUInt32(packet.Data, 4) != Session.AccountId) return;
        // Only the status and on flag are passed, without the three timed values.
        BuffBar.Set(BitConverter.ToUInt16(packet.Data, 2), packet.Data[8] != 0);
    }

    /// <summary>Status ligado em uma entidade visível: atualiza o carrinho e,
    /// se for o próprio player, a barra de buffs.</summary>
    private void OnBuffEnter(Packet packet)
    {
        // This packet has another layout: entity at 2, status at 6, and values at 8, 12 and 16.
        // There is no on flag, so the cart is always set from offset 16 and the buff bar entry is
        // always on.
        if (BitConverter.ToUInt16(packet.Data, 6) == 673 && _entidades.TryGetValue(BitConverter.ToUInt32(packet.Data, 2), out var other))
            other.SetCart((int)BitConverter.ToUInt32(packet.Data, 16));
        if (BitConverter.ToUInt32(packet.Data, 2) != Session.AccountId) return;
        BuffBar.Set(BitConverter.ToUInt16(packet.Data, 6), true,
            BitConverter.ToUInt32(packet.Data, 8), BitConverter.ToUInt32(packet.Data, 12), BitConverter.ToInt32(packet.Data, 16));
    }

    /// <summary>Aparência do player (lookJob, sexo, cabelo, cores, visuais de
    /// cabeça, arma, escudo, capa); null fora do mapa.</summary>
    private (int job, int sex, int hair, int hairc, int ccolor, int vtop, int vmid, int vbottom, int weapon, int shield, int robe)? VisualPersonagem()
    {
        if (this._jogador != null)
            return (this._jogador.LookJob, this._jogador.Sex, this._jogador.Hair, this._jogador.HairColor, this._jogador.ClothesColor, this._jogador.HeadTop, this._jogador.HeadMid, this._jogador.HeadBottom, this._jogador.Weapon, this._jogador.Shield, this._jogador.Robe);
        return null;
    }

    /// <summary>Job do player. Char que ainda não entrou no mapa = 0.</summary>
    private int JobBaseAtual() => _jogador?.Job ?? 0;

    /// <summary>Acessório visível do player: "Falcao", o nome da montaria ou
    /// "Carrinho". Null se nenhum.</summary>
    private string OpcaoAtual()
    {
        // Returns the first match in this order: the falcon bit 16 of EffectState, then a mount
        // name from Montarias, then any CartType above 0. A player with both a falcon and a cart
        // reports only "Falcao".
        if (_jogador != null)
        {
            // falcão tem prioridade
            if ((_jogador.EffectState & 16) != 0) return "Falcao";
            string mount = Montarias.NomeDaOpcao(_jogador.Job, _jogador.EffectState);
            if (mount != null) return mount;
            if (_jogador.CartType > 0) return "Carrinho";
        }
        return null;
    }

    /// <summary>Confirmação de mostrar o equipamento aos outros.</summary>
    private void OnShowEquipConfig(Packet packet)
    {
        if (Log.Diag) Log.Info($"[equip] mostrar equipamento ao entrar: {packet.Data[2]}");
        // The byte at offset 2 is the only field read; any value other than zero counts as on.
        _hud.Character.MostrarEquipConfirmado(packet.Data[2] != 0);
    }

    /// <summary>Opção confirmada pelo servidor (type 0=mostrar equip, 2=auto-feeding
    /// de pet, 3=auto-feeding de homun).</summary>
    private void OnConfig(Packet packet)
    {
        // The option type is the 32-bit value at 2 and the on flag is the 32-bit value at 6.
        uint type = BitConverter.ToUInt32(packet.Data, 2);
        bool on = BitConverter.ToUInt32(packet.Data, 6) != 0;
        // Types without a case, such as 1, are ignored without any message.
        switch (type)
        {
            case 2:
                Pet.AutoFeedConfirmado(on);
                break;
            case 3:
                Homun.AutoFeedConfirmado(on);
                break;
            case 0:
                _hud.Character.MostrarEquipConfirmado(on);
                _hud.AddChat(Lang.T(on
                    ? "Os outros jogadores agora podem ver o seu equipamento."
                    : "Os outros jogadores nao podem mais ver o seu equipamento."),
                    new Color(0.75f, 0.85f, 1f), ChatKind.System);
                break;
        }
    }

    /// <summary>Guarda os quatro valores do id atual.</summary>
    private void AoReceber081D(Packet packet)
    {
        // Records this id as the current one, which AoReceber081E then updates. The four 32-bit
        // values are stored as longs.
        this.idDasBarrasAtuais = BitConverter.ToUInt32(packet.Data, 2);
        this._barrasConhecidas[this.idDasBarrasAtuais] = (BitConverter.ToUInt32(packet.Data, 6), BitConverter.ToUInt32(packet.Data, 10), BitConverter.ToUInt32(packet.Data, 14), BitConverter.ToUInt32(packet.Data, 18));
    }

    /// <summary>Atualiza um dos quatro valores do id atual (tipos 5 a 8).</summary>
    private void AoReceber081E(Packet packet)
    {
        // Updates are dropped until a current id exists and has an entry in the dictionary.
        if (idDasBarrasAtuais == 0 || !_barrasConhecidas.TryGetValue(idDasBarrasAtuais, out var values)) return;
        long value = BitConverter.ToUInt32(packet.Data, 4);
        switch (BitConverter.ToUInt16(packet.Data, 2))
        {
            case 5: values.Item1 = value; break;
            case 6: values.Item2 = value; break;
            case 7: values.Item3 = value; break;
            case 8: values.Item4 = value; break;
        }
        // The tuple read by TryGetValue is a copy of a value type, so the change reaches the
        // dictionary only through this write-back. Types outside 5–8 write the entry back
        // unchanged.
        _barrasConhecidas[idDasBarrasAtuais] = values;
    }

    private void AoReceber0B6B(Packet packet)
    {
        // Replaces any existing entry: the first two values come from offsets 6 and 10, and the
        // third and fourth are reset to 0.
        _barrasConhecidas[BitConverter.ToUInt32(packet.Data, 2)] = (BitConverter.ToUInt32(packet.Data, 6), BitConverter.ToUInt32(packet.Data, 10), 0L, 0L);
    }

    /// <summary>Atualiza o primeiro ou o segundo valor de outro id (tipos 5 e 6).</summary>
    private void AoReceber0B6C(Packet packet)
    {
        uint id = BitConverter.ToUInt32(packet.Data, 2);
        // The result of TryGetValue is ignored, so an unknown id starts from all zeros and is then
        // added. For example, a new id with type 6 and value 300 is stored as (0, 300, 0, 0).
        _barrasConhecidas.TryGetValue(id, out var values);
        long value = BitConverter.ToUInt32(packet.Data, 8);
        switch (BitConverter.ToUInt16(packet.Data, 6))
        {
            case 5: values.Item1 = value; break;
            case 6: values.Item2 = value; break;
        }
        _barrasConhecidas[id] = values;
    }

    private void EnviarEmocaoPendente()
    {
        // The pending emotion is cleared before it is sent, so each one is sent at most once.
        // Sending is skipped when there was none (-1) or when this node is no longer a valid
        // instance.
        int pending = emocaoPendente;
        emocaoPendente = -1;
        if (pending >= 0 && GodotObject.IsInstanceValid(this)) EnviarEmocaoComIntervalo(pending);
    }

    private bool AtacouOJogadorHaPouco((Entity, double) entry)
    {
        // True only when the entry is the local player and its time is less than 2000 before
        // EffectManager.Now. For example, Now 10500 with an entry at 9000 gives 1500, which is
        // true.
        return entry.Item1 == _jogador && EffectManager.Now - entry.Item2 < 2000.0;
    }

    private void DesenharTrianguloAmarelo()
    {
        // Godot's 2D y axis points down, so this 18×13 triangle has its tip at the bottom middle,
        // at (9, 13).
        var points = new[] { new Vector2(0f, 0f), new Vector2(18f, 0f), new Vector2(9f, 13f) };
        controleDoTriangulo.DrawColoredPolygon(points, new Color(1f, 0.8f, 0.2f));
        // Repeating the first point closes the outline. It is drawn 1.5 wide, antialiased, in dark
        // brown over the yellow fill.
        controleDoTriangulo.DrawPolyline(new[] { points[0], points[1], points[2], points[0] }, new Color(0.25f, 0.12f, 0f), 1.5f, true);
    }

    private void FotografarSalto(Entity entity, string text)
    {
        // A photo is saved only for the local player, the pet or the homunculus, each matched by
        // id.
        if (entity == _jogador || entity.Id == Pet.Gid || entity.Id == Homun.Gid) SalvarFotoDoSalto(text);
    }

    private void FecharLojaDoTeste()
    {
        Log.Info($"[loja] aberta={_hud.Shop.Visible}: fechando sem comprar");
        _hud.Shop.Close();
    }

    private void ConferirLojaReaberta()
    {
        Log.Info($"[loja] abriu de novo={_hud.Shop.Visible}");
    }

    /// <summary>Resposta ao pedido de ir ao castelo (0 = ok).</summary>
    private void HandleGuildCastleTeleportResult(Packet packet)
    {
        // The result is a signed 16-bit value at offset 2. Zero adds nothing, 1 gives the zeny
        // message, and any other value gives the generic message.
        int result = BitConverter.ToInt16(packet.Data, 2);
        if (result != 0)
            _hud.AddChat(Lang.T(result == 1 ? "Voce nao tem zeny para ir ao castelo." : "Nao e possivel ir ao castelo agora."), corDosAvisosDaGuilda, ChatKind.Guild);
    }

    /// <summary>Aviso da guilda; mostra no chat quando chega o primeiro.</summary>
    private void HandleGuildNotice(Packet packet)
    {
        // Whether the notice was empty is captured before parsing, so the chat line appears only
        // when the notice goes from empty to non-empty, and not on later updates.
        bool wasEmpty = Guild.NoticeTitle.Length == 0 && Guild.NoticeText.Length == 0;
        Guild.ParseNotice(packet.Data);
        // Trim drops the space left by an empty title or text.
        if (wasEmpty && (Guild.NoticeTitle.Length > 0 || Guild.NoticeText.Length > 0))
            _hud.AddGameChat($"[{Guild.Name}] {Guild.NoticeTitle} {Guild.NoticeText}".Trim(), corDosAvisosDaGuilda, ChatKind.Guild, Translator.Source.PlayerChat);
    }

    /// <summary>Estado de um membro da guilda (entrou/saiu do jogo).</summary>
    private void HandleGuildMemberOnline(Packet packet)
    {
        var member = Guild.ParseStatus(packet.Data);
        // Null results and the player's own status change add no chat line.
        if (member != null && !member.IsMe)
            _hud.AddChat(Lang.F(member.Online ? "[Guilda] {0} entrou no jogo." : "[Guilda] {0} saiu do jogo.", member.Name), corDosAvisosDaGuilda, ChatKind.Guild);
    }

    /// <summary>Membro saiu da guilda.</summary>
    private void HandleGuildMemberLeft(Packet packet)
    {
        // When the char id is the player's own, the guild is cleared and the handler returns
        // without asking for guild info.
        uint charId = BitConverter.ToUInt32(packet.Data, 2);
        if (Session.Current != null && charId == Session.Current.CharId)
        {
            _hud.AddChat("Voce saiu da guilda.", corDosAvisosDaGuilda, ChatKind.Guild);
            Guild.Clear();
            return;
        }
        // RemoveMember returns null for a char id it does not know, so no chat line is added, but
        // the guild info is still requested below.
        string name = Guild.RemoveMember(charId);
        if (name != null)
            _hud.AddChat(Lang.F("[Guilda] {0} saiu da guilda.", name), corDosAvisosDaGuilda, ChatKind.Guild);
        Guild.RequestInfo?.Invoke();
    }

    /// <summary>Membro expulso da guilda, com o motivo.</summary>
    private void HandleGuildMemberExpelled(Packet packet)
    {
        // Layout: a 40-byte reason at offset 2, then the expelled char id at 42.
        uint charId = BitConverter.ToUInt32(packet.Data, 42);
        string reason = Enc.ToDisplay(new BinReader(packet.Data, 2).FixedString(40));
        if (Session.Current != null && charId == Session.Current.CharId)
        {
            _hud.AddChat(Lang.F("Voce foi expulso da guilda. Motivo: {0}", reason), ColBad, ChatKind.Guild);
            Guild.Clear();
            return;
        }
        string name = Guild.RemoveMember(charId);
        if (name != null)
            _hud.AddChat(Lang.F("[Guilda] {0} foi expulso. Motivo: {1}", name, reason), corDosAvisosDaGuilda, ChatKind.Guild);
        Guild.RequestInfo?.Invoke();
    }

    /// <summary>Resultado do convite pra guilda.</summary>
    private void HandleGuildInviteResult(Packet packet)
    {
        // Any byte of 3 or above falls to the full-guild message; only 2 counts as success and
        // refreshes the guild info.
        string message = packet.Data[2] switch
        {
            0 => "O jogador ja esta em uma guilda ou nao pode entrar agora.",
            1 => "O convite foi recusado.",
            2 => "O jogador entrou na guilda!",
            _ => "A guilda esta cheia.",
        };
        _hud.AddChat(message, packet.Data[2] == 2 ? corDosAvisosDaGuilda : ColBad, ChatKind.Guild);
        if (packet.Data[2] == 2) Guild.RequestInfo?.Invoke();
    }

    /// <summary>Resultado da criação de guilda.</summary>
    private void HandleGuildCreateResult(Packet packet)
    {
        // Only 0 is success; any byte of 3 or above gives the Emperium message.
        string message = packet.Data[2] switch
        {
            0 => "Guilda criada!",
            1 => "Voce ja esta em uma guilda.",
            2 => "Ja existe uma guilda com esse nome.",
            _ => "Voce precisa de um Emperium para criar uma guilda.",
        };
        _hud.AddChat(message, packet.Data[2] == 0 ? corDosAvisosDaGuilda : ColBad, ChatKind.Guild);
    }

    /// <summary>Mensagem do chat da guilda.</summary>
    private void HandleGuildChat(Packet packet)
    {
        // The text runs from offset 4 to the end of the packet.
        string text = Enc.ToDisplay(new BinReader(packet.Data, 4).FixedString(packet.Data.Length - 4));
        _hud.AddGameChat(text, corDoChatDaGuilda, ChatKind.Guild, Translator.Source.PlayerChat);
    }

    /// <summary>Envia o emblema da guilda.</summary>
    private void EnviarEmblemaDaGuilda(byte[] emblem)
    {
        // Packet 339 with a 4-byte header followed by the raw emblem. The length field counts the
        // header, for example 1000 emblem bytes give 1004.
        var writer = new PacketWriter(339, 4 + emblem.Length).U16(4 + emblem.Length);
        writer.Bytes(emblem);
        GameClient.Instance.Map?.Send(writer, true);
        _hud.AddChat("Emblema enviado.", corDosAvisosDaGuilda, ChatKind.Guild);
    }

    /// <summary>Envia uma mensagem no chat da guilda.</summary>
    private void EnviarChatDaGuilda(string message)
    {
        if (!Guild.InGuild)
        {
            _hud.AddChat("Voce nao esta em uma guilda.", ColBad, ChatKind.Guild);
            return;
        }
        // The sender's name and " : " are put before the message, and the whole line is then
        // converted back to the wire encoding.
        byte[] bytes = Enc.FromDisplay(Enc.ToDisplay(Session.Current.Name) + " : " + message);
        // The buffer holds the 4-byte header, the text and a trailing zero byte, which is written
        // next.
        var writer = new PacketWriter(382, 4 + bytes.Length + 1).U16(0);
        writer.Bytes(bytes).U8(0);
        GameClient.Instance.Map?.Send(writer, true);
    }

    /// <summary>Falha ao tirar o equipamento: avisa no chat.</summary>
    private void OnUnequipAllResult(Packet packet)
    {
        // The length is checked before byte 2 is read. A zero result counts as success and adds
        // nothing.
        if (packet.Data.Length > 2 && packet.Data[2] != 0)
            _hud.AddChat(Lang.T("Nao foi possivel tirar o equipamento agora."), new Color(1f, 0.5f, 0.5f), ChatKind.System);
    }

    /// <summary>Pede ao servidor pra identificar o item com uma Lupa.</summary>
    private void IdentificarComLupa(InvItem item)
    {
        // Nothing is sent for a null or already identified item, and without a Lupa only the chat
        // warning appears.
        if (item == null || item.Identified) return;
        if (!Inventory.TemLupa()) { _hud.AddChat(Lang.T("Voce precisa de uma Lupa para identificar."), new Color(1f, 0.5f, 0.5f), ChatKind.System); return; }
        // Packet 2613 carries only the inventory index of the item.
        GameClient.Instance.Map?.Send(new PacketWriter(2613, 4).U16(item.Index));
    }

    /// <summary>Número flutuante sobre o player (5 = HP, 7 = SP).</summary>
    private void OnRecovery(Packet packet)
    {
        var type = BitConverter.ToUInt16(packet.Data, 2);
        var amount = BitConverter.ToInt32(packet.Data, 4);
        // Zero or negative amounts and a missing player or camera show nothing.
        if (amount <= 0 || _jogador == null || _camera?.Camera == null) return;
        // Same distance-based scale as the NPC position, but kept between 0.6 and 1.6. For
        // example, distance 30 gives 2, clamped to 1.6, and distance 100 gives 0.6.
        var scale = Mathf.Clamp(60f / Mathf.Max(10f, _camera.Distance), 0.6f, 1.6f);
        if (type == 5)
        {
            FloatingText.Number(Entity.NameLayer, _camera.Camera, _jogador, "+" + amount.ToString("N0"), FloatingText.Style.Heal, scale);
            return;
        }
        // Types other than 5 and 7 show nothing.
        if (type == 7)
        {
            FloatingText.Number(Entity.NameLayer, _camera.Camera, _jogador, "+" + amount.ToString("N0") + " SP", FloatingText.Style.Sp, scale);
            return;
        }
    }

    /// <summary>Anúncio de item obtido por um jogador: vai pro chat e pro aviso.</summary>
    private void OnItemObtainedBroadcast(Packet packet)
    {
        var data = packet.Data;
        // Packets shorter than 35 bytes are ignored. Layout: kind at 4, item id at 5, name length
        // at 9, name at 10, capped at 24 bytes.
        if (data.Length < 35) return;
        var kind = data[4];
        var itemId = BitConverter.ToUInt32(data, 5);
        var nameLength = Math.Clamp((int)data[9], 0, 24);
        var name = Enc.ToDisplay(new BinReader(data, 10).FixedString(nameLength));
        string itemName = ItemDb.DisplayName((int)itemId, true);
        string text;
        // Kind 0 needs at least 39 bytes to read the source item id at 35. With fewer bytes it
        // falls through to the plain message.
        if (kind == 0 && data.Length >= 39)
        {
            var sourceItemId = BitConverter.ToUInt32(data, 35);
            text = Lang.F("{0} tirou {1} de {2}!", name, itemName, ItemDb.DisplayName((int)sourceItemId, true));
        }
        else if (kind == 1 && data.Length > 35)
        {
            // Kind 1 reads a source name at 35 whose length is the byte at 34, capped at the bytes
            // left. For example, a length of 20 with only 10 bytes left reads 10.
            string source = Enc.ToDisplay(new BinReader(data, 35).FixedString(Math.Min(data[34], data.Length - 35)));
            text = Lang.F("{0} conseguiu {1} de {2}!", name, itemName, source);
        }
        else text = Lang.F("{0} conseguiu {1}!", name, itemName);
        _hud.AddChat(text, new Color(1f, 0.82f, 0.3f), ChatKind.Broadcast);
        _hud.Toast(text, new Color(1f, 0.78f, 0.25f), "★");
    }

    private void OnGroundItemDisappear(Packet packet) => RemoveGroundItem(BitConverter.ToUInt32(packet.Data, 2));

    /// <summary>
    /// A range of 0 from the server is stored as 1.
    /// </summary>
    private void OnAttackRangeUpdate(Packet packet) => alcanceDeAtaque = Math.Max(1, (int)BitConverter.ToUInt16(packet.Data, 2));

    /// <summary>Lê uma chave como inteiro único ou como array de inteiros;
    /// null se a chave não existe.</summary>
    internal static int[] LerListaDeInteiros(System.Text.Json.JsonElement element, string key)
    {
        if (!element.TryGetProperty(key, out var value)) return null;
        // A single number becomes a one-element array. Any other kind goes to EnumerateArray,
        // which throws for a value that is not an array, and GetInt32 throws for numbers outside
        // int.
        if (value.ValueKind == System.Text.Json.JsonValueKind.Number) return new[] { value.GetInt32() };
        var list = new System.Collections.Generic.List<int>();
        foreach (var item in value.EnumerateArray()) list.Add(item.GetInt32());
        return list.ToArray();
    }

    /// <summary>Chefe do mapa: 1/2 = vivo (marca no minimapa; 2 avisa no chat),
    /// 3 = derrotado com a janela de volta, outro = nenhum chefe.</summary>
    private void HandleBossInfo(Packet packet)
    {
        var data = packet.Data;
        var state = data[2];
        // The boss name is read from offset 19, up to 51 bytes or the end of the packet.
        string bossName = Enc.ToDisplay(new BinReader(data, 19).FixedString(Math.Min(51, data.Length - 19)));
        // The unsigned cast makes this true only for 1 and 2. State 0 wraps to a very large value
        // and state 3 gives 2, so both fail the test.
        if ((uint)(state - 1) <= 1)
        {
            var x = (int)BitConverter.ToUInt32(data, 3);
            var y = (int)BitConverter.ToUInt32(data, 7);
            // uma marca fixa só pro chefe
            _hud.SetMinimapMark(990900, x, y, 1, new Color(1f, 0.25f, 0.25f));
            if (state == 2) _hud.AddChat(Lang.F("{0} esta neste mapa! Veja no minimapa.", bossName), new Color(1f, 0.6f, 0.4f), ChatKind.System);
        }
        else if (state == 3)
        {
            // Marker 990900 is always the boss slot. Zero coordinates with 2 as the last argument
            // are the form this code uses to clear a mark.
            _hud.SetMinimapMark(990900, 0, 0, 2);
            var fromHour = BitConverter.ToUInt16(data, 11);
            var fromMinute = BitConverter.ToUInt16(data, 13);
            var toHour = BitConverter.ToUInt16(data, 15);
            var toMinute = BitConverter.ToUInt16(data, 17);
            _hud.AddChat(Lang.F("{0} foi derrotado. Volta entre {1}h{2:00} e {3}h{4:00}.", bossName, fromHour, fromMinute, toHour, toMinute), new Color(1f, 0.85f, 0.5f), ChatKind.System);
        }
        else { _hud.SetMinimapMark(990900, 0, 0, 2); _hud.AddChat(Lang.T("Nao ha nenhum chefe neste mapa."), new Color(0.8f, 0.8f, 0.8f), ChatKind.System); }
    }

    /// <summary>Posição de um char no minimapa; coordenada negativa apaga a marca.</summary>
    private void HandleGuildMemberPosition(Packet packet)
    {
        var charId = BitConverter.ToUInt32(packet.Data, 2);
        var x = BitConverter.ToInt16(packet.Data, 6);
        var y = BitConverter.ToInt16(packet.Data, 8);
        // id fixo por char, slots 990950-990989
        var markId = 990950 + (int)(charId % 40u);
        // A negative x or y alone is enough to clear the mark.
        if (x < 0 || y < 0)
        {
            _hud.SetMinimapMark(markId, 0, 0, 2);
            return;
        }
        _hud.SetMinimapMark(markId, x, y, 1, new Color(0.9f, 0.1f, 0.2f));
    }

    /// <summary>Posição de outro char, guardada com o instante em que chegou.</summary>
    private void GuardarPosicaoAvisadaDaGuilda(Packet packet)
    {
        var charId = BitConverter.ToUInt32(packet.Data, 2);
        // The player's own account is never stored.
        if (charId == Session.AccountId) return;
        var x = BitConverter.ToInt16(packet.Data, 6);
        var y = BitConverter.ToInt16(packet.Data, 8);
        // sem coordenada: remove a posição
        if (x <= 0 && y <= 0) { this.posicoesAvisadasDaGuilda.Remove(charId); return; }
        // The stored time is EffectManager.Now, the same clock AtacouOJogadorHaPouco compares
        // against.
        this.posicoesAvisadasDaGuilda[charId] = (new Vector2(x, y), EffectManager.Now);
    }

    /// <summary>Remove o efeito mandado pelo servidor pelo tag srv:id:efeito.</summary>
    private void HandleRemoveEffect(Packet packet)
    {
        // The tag joins the two 32-bit values at 2 and 6, for example "srv:1200:45". Nothing
        // happens while _efeitos is null.
        _efeitos?.RemoveTag($"srv:{BitConverter.ToUInt32(packet.Data, 2)}:{BitConverter.ToUInt32(packet.Data, 6)}");
    }
}
