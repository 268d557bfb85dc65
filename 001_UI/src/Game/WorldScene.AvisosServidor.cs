/*
 * Turns server packets into on-screen feedback and local state. Each handler reads values at fixed
 * offsets in the packet bytes, then updates shared state (the entity table, the mercenary record,
 * the guild, the buy-store flag, the roulette window) and writes to the HUD chat, toasts or NPC
 * dialog. Handlers that carry text first offer the decoded string to a chain of window-specific
 * interceptors and stop if any of them claims it. Progress bars share a sequence counter so that
 * only the latest timer can stop the cast. The roulette handlers fill a prize table that later
 * spin results look up by stage and slot.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using EvneVik.Core;
using EvneVik.Data;
using EvneVik.Effects;
using EvneVik.Net;
using EvneVik.Render;
using EvneVik.UI;
namespace EvneVik.Game;
/// <summary>Map view: parses the server's map/world packets and drives an Entity per visible unit.</summary>
public partial class WorldScene : Node
{
    /// <summary>
    /// Reads the status id at offset 2. Ids 1266 through 1269 first end the current mercenary,
    /// using the Gid held in Mercenario, and then still go on to ApplyStatus like any other id,
    /// with no text and no color.
    /// </summary>
    private void CpStatus(Packet p)
    {
        if (BitConverter.ToUInt16(p.Data, 2) is >= 1266 and <= 1269) EncerrarMercenario(Mercenario.Gid);   // fim do contrato do mercenario: sai e leva a ficha
        ApplyStatus(BitConverter.ToUInt16(p.Data, 2), null, null);
    }
    /// <summary>
    /// The int32 at offset 4 becomes the text argument as a decimal string, so a value of 250 is
    /// passed as "250".
    /// </summary>
    private void CpStatusTxt(Packet p) => ApplyStatus(BitConverter.ToUInt16(p.Data, 2), BitConverter.ToInt32(p.Data, 4).ToString(), null);
    /// <summary>
    /// Same id offset, but the uint32 at 4 is passed through ColorOf and used as a color instead of
    /// text.
    /// </summary>
    private void CpChar(Packet p) => ApplyStatus(BitConverter.ToUInt16(p.Data, 2), null, ColorOf(BitConverter.ToUInt32(p.Data, 4)));
    /// <summary>
    /// The status id moves to offset 4, and the text fills everything from offset 6 to the end of
    /// the packet, so its length is Data.Length - 6.
    /// </summary>
    private void CpTxt(Packet p) => ApplyStatus(BitConverter.ToUInt16(p.Data, 4), Enc.ToDisplay(new BinReader(p.Data, 6).FixedString(p.Data.Length - 6)), null);
    /// <summary>
    /// Id at 4, color at 6 and text from 10 to the end of the packet.
    /// </summary>
    private void CpSts(Packet p) => ApplyStatus(BitConverter.ToUInt16(p.Data, 4), Enc.ToDisplay(new BinReader(p.Data, 10).FixedString(p.Data.Length - 10)), ColorOf(BitConverter.ToUInt32(p.Data, 6)));
    private void CpAnn(Packet p)
    {
        // The announcement text starts at offset 4 and runs to the end of the packet.
        string text = Enc.ToDisplay(new BinReader(p.Data, 4).FixedString(p.Data.Length - 4));
        // TwitchAviso and CoresLivres see the message first; if either returns true, the text
        // belongs to it and nothing is shown here.
        if (TwitchAviso.Mensagem(text) || CoresLivres.Mensagem(text)) return;
        var cor = new Color(1f, 1f, 0.35f);
        // A four-letter prefix picks the color and is cut off: "blueHi" shows "Hi" in light blue,
        // "ssssHi" shows "Hi" in orange, and anything else keeps the pale yellow default. The
        // comparison is ordinal, so case matters.
        if (text.StartsWith("blue", StringComparison.Ordinal))
        {
            text = text[4..];
            cor = new Color(0.45f, 0.85f, 1f);
        }
        else if (text.StartsWith("ssss", StringComparison.Ordinal))
        {
            text = text[4..];
            cor = new Color(1f, 0.75f, 0.3f);
        }
        _hud.Anuncio(text, cor); // gritos na barra em cima + no chat da aba Geral
        _hud.AddGameChat(text, cor, ChatKind.Broadcast, Translator.Source.Server);
    }
    private void CpMsg(Packet p)
    {
        // The color sits in the low 24 bits as 0xRRGGBB, and the top byte is ignored: 0x3366CC
        // gives 0x33/255, 0x66/255 and 0xCC/255, which is (0.2, 0.4, 0.8).
        uint rgb = BitConverter.ToUInt32(p.Data, 4);
        var color = new Color((rgb >> 16 & 255u) / 255f, (rgb >> 8 & 255u) / 255f, (rgb & 255u) / 255f);
        // Colors that are too dark are pulled halfway to white so they stay readable: black
        // (0,0,0) becomes mid grey (0.5,0.5,0.5).
        if (color.Luminance < 0.25f) color = color.Lerp(Colors.White, 0.5f);
        // The text begins at offset 16, after the color and the rest of the header bytes.
        string text = Enc.ToDisplay(new BinReader(p.Data, 16).FixedString(p.Data.Length - 16));
        if (TwitchAviso.Mensagem(text) || CoresLivres.Mensagem(text)) return;
        _hud.Anuncio(text, color);                      // gritos na barra em cima...
        _hud.AddGameChat(text, color, ChatKind.Broadcast, Translator.Source.Server); // ...e no chat da aba "Geral"
    }
    private void CpEmoticon(Packet p)
    {
        if (_entidades.TryGetValue(BitConverter.ToUInt32(p.Data, 2), out var e)) ShowEmotion(e, BitConverter.ToInt16(p.Data, 8));
    }
    private void CpEmotionCant(Packet p) => _hud.AddChat("Voce nao pode usar esse emote agora.", ColBad, ChatKind.System);
    private void CpQuestAdd(Packet p)
    {
        var q = Quests.ParseAddV4(p.Data);
        _hud.AddChat(Lang.F("Nova missao: {0}", Quests.Title(q.Id)), new(1f, 0.85f, 0.45f), ChatKind.System);
        _hud.Toast(Lang.F("Nova missao: {0}", Quests.Title(q.Id)), new(1f, 0.75f, 0.3f), "!");
    }
    private void CpNextSay(Packet p) => _dialogoNpc.Say(BitConverter.ToUInt32(p.Data, 4), Enc.ToDisplay(new BinReader(p.Data, 9).FixedString(p.Data.Length - 9)));
    private void CpNextShow(Packet p) => _dialogoNpc.WaitNext(BitConverter.ToUInt32(p.Data, 2));
    private void CpNextClear(Packet p) => _dialogoNpc.ClearText(BitConverter.ToUInt32(p.Data, 2));
    private void CpGlobalMsg(Packet p)
    {
        // The uint32 at 4 identifies the speaking unit. Id 0 together with a known prefix routes
        // the text to trade or world chat below.
        uint id = BitConverter.ToUInt32(p.Data, 4);
        var color = ColorOf(BitConverter.ToUInt32(p.Data, 8));
        string text = Enc.ToDisplay(new BinReader(p.Data, 12).FixedString(p.Data.Length - 12));
        // The interceptors are tried in order and the first one that returns true consumes the
        // text. So the order decides which window wins when several could match.
        if (MercadoWindow.Mensagem(text) || Friends.MensagemClasse(text) || PasseWindow.Mensagem(text)
            || CashTopWindow.Mensagem(text) || AlbumPeixesWindow.Mensagem(text) || CharSelectScreen.MensagemPontos(text)
            || CoresLivres.Mensagem(text) || RespostaDaConsulta(text)) return;
        // text[7..] drops exactly the seven characters of "[Trade]" and puts the translated tag in
        // their place. "[Global]" below is eight characters long, hence [8..].
        if (id == 0 && text.StartsWith("[Trade]"))
        {
            _hud.AddChat(Lang.T("[Comercio]") + text[7..], color, ChatKind.Trade);
            return;
        }
        if (id == 0 && text.StartsWith("[Global]"))
        {
            _hud.AddChat("[Mundial]" + text[8..], color, ChatKind.World);
            return;
        }
        // Everything else goes to the general chat. If the id matches a visible entity, that
        // entity also speaks the line, after TirarNomeDaFala is applied to the text.
        _hud.AddGameChat(text, color, ChatKind.General, Translator.Source.Npc);
        if (_entidades.TryGetValue(id, out var e)) e.Falar(TirarNomeDaFala(text));
    }

    private void CpJob(Packet p) // units change job class
    {
        if (!_entidades.TryGetValue(BitConverter.ToUInt32(p.Data, 2), out var e)) return;
        // The job value sits at offset 7. RefreshLook is called after the assignment so the unit's
        // appearance follows the new job.
        e.Job = (int)BitConverter.ToUInt32(p.Data, 7);
        e.RefreshLook();
    }

    private void OnProgressBar(Packet p)
    {
        // seqDoProgresso is bumped for each bar and captured in the closure, so the timer stops
        // the cast only if no newer bar or cancel has come since. Example: bar A (seq 1, 5 s)
        // starts, then bar B (seq 2, 10 s) arrives at 1 s; when A's timer fires at 5 s it sees 2
        // and leaves B running.
        uint segundos = BitConverter.ToUInt32(p.Data, 6);
        int seq = ++seqDoProgresso;
        _jogador?.StartCast(segundos);
        // Math.Max keeps the delay at no less than 0.05 s, so a zero-second bar still gets a timer
        // that ends it.
        GetTree().CreateTimer(Math.Max(0.05, segundos)).Timeout += () => { if (seq == seqDoProgresso) _jogador?.StopCast(); };
    }

    private void OnProgressBarCancel(Packet p)
    {
        // Bumping the counter makes every pending OnProgressBar timer stale, so a late timer
        // cannot stop a cast that begins after this cancel.
        seqDoProgresso++;
        _jogador?.StopCast();
    }
    private void OnUnitProgressBar(Packet p)
    {
        // Other units only get StartCast with the duration read at offset 10; no timer is
        // scheduled for them here.
        if (_entidades.TryGetValue(BitConverter.ToUInt32(p.Data, 2), out var e))
            e.StartCast(BitConverter.ToUInt32(p.Data, 10));
    }
    private void CpWarpList(Packet p) // "/menu": skill warps show their destinations
    {
        ushort skill = BitConverter.ToUInt16(p.Data, 4);
        // WarpMenuPacket.Destinos is set to the same list object that is filled below, so it holds
        // exactly the names offered in the menu.
        var names = WarpMenuPacket.Destinos = new List<string>();
        // Destinations are 16-byte fixed strings starting at offset 6. The loop condition stops
        // before a partial record, and empty slots are skipped, so a chosen index counts only the
        // non-empty names.
        for (int i = 6; i + 16 <= p.Data.Length; i += 16)
        {
            string mapName = new BinReader(p.Data, i).FixedString(16);
            if (mapName.Length > 0) names.Add(mapName);
        }
        var labels = new List<string>();
        // The "Random" entry, matched case-insensitively, gets a translated label; every other
        // name goes through MapNames.Display.
        foreach (var name in names) labels.Add(name.Equals("Random", StringComparison.OrdinalIgnoreCase) ? Lang.T("Lugar aleatorio") : MapNames.Display(name));
        // Picking entry i sends its index, and closing without a choice sends 255. The title falls
        // back to a generic label when SkillDb has no name for the skill.
        _dialogoNpc.Choose(SkillDb.Name(skill) ?? Lang.T("Destino"), labels, i => GameClient.Instance.Map?.Send(new WarpMenuPacket(skill, (ushort)i)), () => GameClient.Instance.Map?.Send(new WarpMenuPacket(skill, 255)));
    }
    private void CpUseSkillGnd(Packet p)
    {
        // Skill id at 2, target flags at 4, level at 8.
        int skill = BitConverter.ToUInt16(p.Data, 2);
        int level = BitConverter.ToUInt16(p.Data, 8);
        SkillTarget targetType = (SkillTarget)(int)BitConverter.ToUInt32(p.Data, 4);
        // This return comes after parsing but before any state change, so without a player the
        // packet is dropped.
        if (_jogador == null) return;
        // Self-only skills are cast right away at yourself; the others wait for a clicked target or cell.
        bool needsGround = targetType.HasFlag(SkillTarget.Ground) || targetType.HasFlag(SkillTarget.Trap);
        // Only a Self flag without Attack, Support or Ground casts at once on the player's own id;
        // for example, Self plus Support still waits for a target. Otherwise the skill, level and
        // flags are stored for the next click, and the label says whether a cell (Ground or Trap)
        // or a unit is wanted.
        if (targetType.HasFlag(SkillTarget.Self) && !targetType.HasFlag(SkillTarget.Attack) && !targetType.HasFlag(SkillTarget.Support) && !targetType.HasFlag(SkillTarget.Ground))
            UsarSkillNoAlvo(skill, level, _jogador.Id);
        else
        {
            skillEmMira = skill;
            nivelEmMira = level;
            tipoDeAlvoEmMira = targetType;
            skillLabel.Text = Lang.F("{0} Nv.{1} - escolha {2} (botao direito cancela)", SkillDb.Name(skill), level, Lang.T(needsGround ? "o local" : "o alvo"));
            skillLabel.Visible = true;
        }
    }
    private void CpMvp(Packet p)
    {
        _hud.AddChat(Lang.F("Voce recebeu o premio de MVP: {0}", ItemDb.DisplayName((int)BitConverter.ToUInt32(p.Data, 2), true)), new Color(1f, 0.85f, 0.35f), ChatKind.System);
    }
    private void CpMvpExp(Packet p)
    {
        _hud.AddChat(Lang.F("Parabens! Voce foi o MVP e ganhou {0} de experiencia.", BitConverter.ToUInt32(p.Data, 2).ToString("N0")), new Color(1f, 0.85f, 0.35f), ChatKind.System);
    }
    private void CpMvpEffect(Packet p) // the monster just killed was the MVP: a golden burst over it
    {
        if (!_entidades.TryGetValue(BitConverter.ToUInt32(p.Data, 2), out var e)) return;
        // If EffectDb has no EF_MVP constant, the visual effect is skipped but the floating text
        // still appears.
        string? eff = EffectDb.Const("EF_MVP");
        if (eff != null) _efeitos?.Spawn(eff, new EffectContext { Owner = e });
        FloatNoMundo(e, "MVP !!", new Color(1f, 0.9f, 0.3f), 16, -110f, 2f, 14f);
    }
    private void CpInstanceCreated(Packet p) // reservation of an instance dungeon (created or queued)
    {
        // The instance name is a 61-byte fixed string at offset 2, followed by the queue position
        // as a uint16 at 63.
        _hud.AddChat(Lang.F("Instancia reservada: {0} (posicao {1} na fila)", InstanciasWindow.NomeEmPortugues(Enc.ToDisplay(new BinReader(p.Data, 2).FixedString(61))), BitConverter.ToUInt16(p.Data, 63)), new Color(0.75f, 0.9f, 1f), ChatKind.System);
    }
    private void CpInstanceQueue(Packet p) => _hud.AddChat(Lang.F("Instancia: posicao {0} na fila", BitConverter.ToUInt16(p.Data, 2)), new Color(0.75f, 0.9f, 1f), ChatKind.System);
    private void CpInstanceReady(Packet p) => _hud.AddChat(Lang.F("Instancia pronta: {0}", Enc.ToDisplay(new BinReader(p.Data, 2).FixedString(61))), new Color(0.75f, 0.9f, 1f), ChatKind.System);
    private void CpInstanceStateChange(Packet p)
    {
        // State 0 produces no message, and any value above 4 falls into the generic text.
        string? msg = BitConverter.ToUInt32(p.Data, 2) switch
        {
            0 => null,
            1 => "A instancia foi fechada: o tempo acabou.",
            2 => "A instancia foi fechada: ficou vazia tempo demais.",
            3 => "A instancia foi destruida.",
            4 => "Nao foi possivel criar a instancia.",
            _ => "O estado da instancia mudou.",
        };
        if (msg != null) _hud.AddChat(Lang.T(msg), new Color(0.75f, 0.9f, 1f), ChatKind.System);
    }
    private void CpGuildLeave(Packet p) // someone left the guild
    {
        string who = Enc.ToDisplay(new BinReader(p.Data, 2).FixedString(24));
        string message = Enc.ToDisplay(new BinReader(p.Data, 26).FixedString(40));
        // When the name is the player's own, the local guild data is cleared. For anyone else, the
        // member is dropped locally and fresh guild info is requested.
        if (MyName(who))
        {
            _hud.AddChat("Voce saiu da guilda.", corDosAvisosDaGuilda, ChatKind.Guild);
            Guild.Clear();
        }
        else
        {
            ForgetMember(who);
            // Trim removes the trailing space left when the message field is empty.
            _hud.AddChat(Lang.F("[Guilda] {0} saiu da guilda. {1}", who, message).Trim(), corDosAvisosDaGuilda, ChatKind.Guild);
            Guild.RequestInfo?.Invoke();
        }
    }
    private void CpGuildBanned(Packet p) // a member was expelled (or it was you)
    {
        string who = Enc.ToDisplay(new BinReader(p.Data, 2).FixedString(24));
        string reason = Enc.ToDisplay(new BinReader(p.Data, 26).FixedString(40));
        if (MyName(who))
        {
            _hud.AddChat(Lang.F("Voce foi expulso da guilda. Motivo: {0}", reason), ColBad, ChatKind.Guild);
            Guild.Clear();
        }
        else
        {
            ForgetMember(who);
            _hud.AddChat(Lang.F("[Guilda] {0} foi expulso. Motivo: {1}", who, reason), corDosAvisosDaGuilda, ChatKind.Guild);
            Guild.RequestInfo?.Invoke();
        }
    }
    private void CpGuildBreakResult(Packet p) // the guild was disbanded (ok) or the attempt failed
    {
        // Only result 0 counts as success and clears the guild; any other value keeps it.
        bool ok = BitConverter.ToInt32(p.Data, 2) == 0;
        _hud.AddChat(ok ? "A guilda foi desfeita." : "Nao foi possivel desfazer a guilda (ainda ha membros?).", ok ? corDosAvisosDaGuilda : ColBad, ChatKind.Guild);
        if (ok) Guild.Clear();
    }
    /// <summary>
    /// Code 2 is the only alliance success and gets the guild color; every other code uses ColBad.
    /// </summary>
    private void CpGuildAllyResult(Packet p) => _hud.AddChat(p.Data[2] switch { 0 => "Essa guilda ja e sua aliada.", 1 => "A proposta de alianca foi recusada.", 2 => "Alianca firmada!", 3 => "A outra guilda ja tem aliancas demais.", 4 => "Sua guilda ja tem aliancas demais.", _ => "Nao foi possivel firmar a alianca." }, p.Data[2] == 2 ? corDosAvisosDaGuilda : ColBad, ChatKind.Guild);
    /// <summary>
    /// For hostility the success code is 0, unlike the alliance result above.
    /// </summary>
    private void CpGuildHostileResult(Packet p) => _hud.AddChat(p.Data[2] switch { 0 => "Guilda declarada inimiga.", 1 => "A lista de guildas inimigas esta cheia.", 2 => "Essa guilda ja e sua inimiga.", _ => "Nao foi possivel declarar inimizade." }, p.Data[2] == 0 ? corDosAvisosDaGuilda : ColBad, ChatKind.Guild);
    /// <summary>
    /// The int32 at 6 picks the kind: 0 is an alliance and any other value is a hostility.
    /// </summary>
    private void CpGuildRelationBreak(Packet p) => _hud.AddChat(BitConverter.ToInt32(p.Data, 6) == 0 ? "Uma alianca da guilda foi desfeita." : "Uma inimizade da guilda foi desfeita.", corDosAvisosDaGuilda, ChatKind.Guild);
    /// <summary>
    /// Here the kind is the int32 at offset 2, and the other guild's name is a 24-byte string at
    /// 10.
    /// </summary>
    private void CpGuildRelationAdd(Packet p) => _hud.AddChat(Lang.F(BitConverter.ToInt32(p.Data, 2) == 0 ? "Nova guilda aliada: {0}" : "Nova guilda inimiga: {0}", Enc.ToDisplay(new BinReader(p.Data, 10).FixedString(24))), corDosAvisosDaGuilda, ChatKind.Guild);
    private void CpMercInfo(Packet p) // mercenary stats
    {
        // first is computed before Gid is overwritten, so the hire message appears only when the
        // Gid changes, not on every stats refresh.
        bool first = Mercenario.Gid != BitConverter.ToUInt32(p.Data, 2);
        Mercenario.Gid = BitConverter.ToUInt32(p.Data, 2);
        Mercenario.Atk = BitConverter.ToInt16(p.Data, 6);
        Mercenario.Matk = BitConverter.ToUInt16(p.Data, 8);
        Mercenario.Hit = BitConverter.ToInt16(p.Data, 10);
        Mercenario.Critico = BitConverter.ToInt16(p.Data, 12);
        Mercenario.Def = BitConverter.ToInt16(p.Data, 14);
        Mercenario.Mdef = BitConverter.ToInt16(p.Data, 16);
        Mercenario.Flee = BitConverter.ToInt16(p.Data, 18);
        Mercenario.Aspd = BitConverter.ToInt16(p.Data, 20);
        Mercenario.Nome = Enc.ToDisplay(new BinReader(p.Data, 22).FixedString(24));
        Mercenario.Nivel = BitConverter.ToInt16(p.Data, 46);
        Mercenario.Hp = BitConverter.ToInt32(p.Data, 48);
        Mercenario.MaxHp = BitConverter.ToInt32(p.Data, 52);
        Mercenario.Sp = BitConverter.ToInt32(p.Data, 56);
        Mercenario.MaxSp = BitConverter.ToInt32(p.Data, 60);
        // The contract end arrives as absolute Unix seconds and is converted to the engine's tick
        // clock: remaining = end - now, clamped at 0, then added to the current tick seconds.
        // Example: an end 1800 s from now at tick 100 s gives FimDoContrato 1900, and an end
        // already past gives 100.
        long fimDoContrato = BitConverter.ToUInt32(p.Data, 64);
        Mercenario.FimDoContrato = Godot.Time.GetTicksMsec() / 1000.0 + Math.Max(0, fimDoContrato - DateTimeOffset.UtcNow.ToUnixTimeSeconds());
        Mercenario.Fe = BitConverter.ToInt16(p.Data, 68);
        Mercenario.Chamados = BitConverter.ToInt32(p.Data, 70);
        Mercenario.Abates = BitConverter.ToInt32(p.Data, 74);
        Mercenario.Avisar();
        // The logged contract time reverses that conversion, giving whole seconds left.
        if (testeDeHabilidadeAtivo) Log.Info($"[testskill] mercenario {Mercenario.Nome} nv {Mercenario.Nivel}, HP {Mercenario.Hp}/{Mercenario.MaxHp}, atk {Mercenario.Atk}, contrato {(int)(Mercenario.FimDoContrato - Godot.Time.GetTicksMsec() / 1000.0)} s");
        if (first) _hud.AddChat(Lang.F("Mercenario contratado: {0} (nivel {1}). Ctrl+R abre a ficha; Alt + botao direito manda atacar ou andar.", Mercenario.Nome, Mercenario.Nivel), corDosAvisosDoSistema, ChatKind.System);
    }

    private void CpCompraItemlist(Packet p) // montar a tela da loja de compra
    {
        // The item count is a single byte at offset 2, so it cannot exceed 255.
        int itens = p.Data[2];
        Log.Info($"[compra] montar loja: {itens} itens");
        var janela = new MinhaCompraWindow();
        // The window is parented to HudRoot. Montar gets the count, the current zeny, and
        // callbacks to open the store or send an empty one.
        _hud.GetNode<Control>("HudRoot").AddChild(janela);
        janela.Montar(itens, _hud.Zeny,
            OpenBuyingStore, SendEmptyBuyingStore);
        // When TestCompra is positive, the window's Testar runs one second later.
        if (TestCompra > 0) GetTree().CreateTimer(1d).Timeout += janela.Testar;
    }
    private void CpCompraFail(Packet p) // a loja de compra nao pode abrir
    {
        int motivo = BitConverter.ToInt16(p.Data, 2);
        Log.Info($"[compra] falhou: {motivo}");
        string aviso = motivo switch
        {
            2 => Lang.F("Os itens pedidos passam do seu limite de peso em {0}.", BitConverter.ToInt32(p.Data, 4) / 10),
            8 => Lang.T("Sem informacao de compra para esse item."),
            _ => Lang.T("Nao foi possivel abrir a loja de compra. Confira se o item pode ser comprado em loja, se voce tem ao menos um dele e se o lugar permite."),
        };
        _hud.AddChat(aviso, ColBad, ChatKind.System);
    }
    private void CpCompraRes(Packet p) // nosso pedido de compra foi montado
    {
        // Marks the store open before listing; CpCompraClose clears the flag.
        lojaDeCompraAberta = true;
        // After a 12-byte header (limit at offset 8), each entry is 11 bytes: price uint32 at +0,
        // amount uint16 at +4, item id uint32 at +7. Example: a 34-byte packet gives (34-12)/11 =
        // 2 entries, at 12 and 23. Trailing bytes shorter than 11 are ignored by both the count
        // and the loop.
        int itens = (p.Data.Length - 12) / 11;
        Log.Info($"[compra] loja aberta: {itens} itens, limite {BitConverter.ToUInt32(p.Data, 8)} z");
        _hud.AddChat(Lang.F("Sua loja de compra abriu: {0} itens, limite de {1} z. Digite /fecharcompra para fechar.", itens, BitConverter.ToUInt32(p.Data, 8).ToString("N0")), corDosAvisosDoSistema, ChatKind.System);
        for (int pos = 12; pos + 11 <= p.Data.Length; pos += 11)
            _hud.AddChat(Lang.F("  compro {0} x{1} por {2} z cada", ItemDb.DisplayName((int)BitConverter.ToUInt32(p.Data, pos + 7), true), BitConverter.ToUInt16(p.Data, pos + 4), BitConverter.ToUInt32(p.Data, pos).ToString("N0")), corDosAvisosDoSistema, ChatKind.System);
    }
    private void CpCompraNotifica(Packet p) // compramos um item; zeny e limite restantes chegam no proprio aviso
    {
        // Item id at 2, amount at 6, price at 8, remaining limit at 12.
        _hud.AddChat(Lang.F("Sua loja comprou {0} x{1} por {2} z (limite restante: {3} z).", ItemDb.DisplayName((int)BitConverter.ToUInt32(p.Data, 2), true), BitConverter.ToUInt16(p.Data, 6), BitConverter.ToUInt32(p.Data, 8).ToString("N0"), BitConverter.ToUInt32(p.Data, 12).ToString("N0")), new Color(0.6f, 1f, 0.6f), ChatKind.System);
    }
    private void CpCompraClose(Packet p) // limite de zeny gasto ou tudo comprado
    {
        lojaDeCompraAberta = false;
        // Reason 3 means the zeny limit ran out; every other reason is reported as everything
        // bought.
        _hud.AddChat(BitConverter.ToInt16(p.Data, 2) == 3 ? "Sua loja de compra fechou: o limite de zeny foi gasto." : "Sua loja de compra fechou: tudo o que voce queria foi comprado.", corDosAvisosDoSistema, ChatKind.System);
    }
    private void RunPendingAction()
    {
        // The field is cleared before the call, so the action runs only once and can register a
        // new pending action without it being wiped.
        var action = acaoAposGiro;
        acaoAposGiro = null;
        action?.Invoke();
    }
    private void CpRouletteOpen(Packet p) // roulette window
    {
        // Any nonzero status byte at offset 2 stops here with a message, before the window is
        // touched.
        if (p.Data[2] != 0) { _hud.AddChat("A roleta nao esta disponivel agora.", ColBad, ChatKind.System); return; }
        var roleta = GetRoleta();
        // The stage is the byte at 7; the gold, silver and bronze coin counts are int32 values at
        // 13, 17 and 21.
        roleta.Estagio = p.Data[7];
        roleta.Moedas(BitConverter.ToInt32(p.Data, 13), BitConverter.ToInt32(p.Data, 17), BitConverter.ToInt32(p.Data, 21));
        Log.Info($"[roleta] aberta: estagio {roleta.Estagio}, ouro {BitConverter.ToInt32(p.Data, 13)}, prata {BitConverter.ToInt32(p.Data, 17)}, bronze {BitConverter.ToInt32(p.Data, 21)}");
        roleta.Open();
        GameClient.Instance.Map?.Send(new PacketWriter(0x0A1B, 2), false); // pede a tabela de premios
        // When TestRoleta is set, a spin starts automatically 1.5 s after the window opens.
        if (TestRoleta) GetTree().CreateTimer(1.5).Timeout += roleta.SpinStart;
    }
    private void CpRouletteInfo(Packet p) // tabela de premios da roleta
    {
        var roleta = GetRoleta();
        // The table is rebuilt from scratch so prizes from an earlier table never linger.
        roleta.Premios.Clear();
        // Records are 12 bytes starting at offset 8: stage uint16 at +0, slot uint16 at +2, item
        // id uint32 at +4, amount uint16 at +8. Entries with item 0 are skipped, and the (stage,
        // slot) key matches the lookup in CpRouletteResult.
        for (int pos = 8; pos + 12 <= p.Data.Length; pos += 12)
        {
            int item = (int)BitConverter.ToUInt32(p.Data, pos + 4);
            if (item > 0) roleta.Premios[(BitConverter.ToUInt16(p.Data, pos), BitConverter.ToUInt16(p.Data, pos + 2))] = (item, BitConverter.ToUInt16(p.Data, pos + 8));
        }
        Log.Info($"[roleta] {roleta.Premios.Count} premios na tabela");
        roleta.QueueRedraw();
    }
    private void CpRouletteResult(Packet p) // roulette spin result
    {
        var roleta = GetRoleta();
        // Result code at 2, stage at 3, slot at 5.
        int pos = p.Data[2], curStage = BitConverter.ToUInt16(p.Data, 3), curPos = BitConverter.ToUInt16(p.Data, 5);
        // Results 0 and 3 block spinning for max(1, 6 - stage) seconds plus 200 ms: stage 2 gives
        // 4200 ms, and stage 5 or 6 gives 1200 ms.
        if (pos is 0 or 3) roletaGirandoAteMs = Godot.Time.GetTicksMsec() + (ulong)(Math.Max(1, 6 - curStage) * 1000 + 200);
        // The coin counts here sit at 11, 15 and 19, shifted from their place in the open packet.
        roleta.Moedas(BitConverter.ToInt32(p.Data, 11), BitConverter.ToInt32(p.Data, 15), BitConverter.ToInt32(p.Data, 19));
        // The prize name comes from the table filled by CpRouletteInfo, keyed by (stage, slot); a
        // missing entry falls back to a generic phrase.
        string premio = roleta.Premios.TryGetValue((curStage, curPos), out var info) ? $"{ItemDb.DisplayName(info.Item1, true)} x{info.Item2}" : Lang.T("um premio");
        Log.Info($"[roleta] giro: resultado {pos}, estagio {curStage}, casa {curPos} ({premio})");
        switch (pos)
        {
            case 0: // premio na fileira; a 6 e a ultima
                // The next stage is capped at 6, and reaching stage 6 switches to the top-of-wheel
                // message.
                roleta.Resultado(curStage, curPos, Math.Min(curStage + 1, 6), curStage >= 6
                    ? Lang.F("Voce chegou ao topo! Pegue o seu {0}.", premio)
                    : Lang.F("Saiu {0}! Pegue agora ou gire de novo para tentar a proxima fileira.", premio));
                break;
            case 3: // casa que volta para a primeira fileira
                roleta.Resultado(curStage, curPos, 0, Lang.F("Ah, casa que volta! Voce leva {0} e recomeca da primeira fileira.", premio));
                break;
            case 2: // sem rodadas
                // Whether the inventory holds item 39211 decides which of the two hints is shown.
                roleta.Sorteado(Lang.T(Inventory.FindByItemId(39211) != null ? "Voce nao tem rodadas. De dois cliques na Moeda da Sorte da mochila para ganhar uma." : "Suas Moedas da Sorte acabaram. Compre mais na Loja de Cash."), false);
                break;
            default:
                roleta.Sorteado(Lang.T("Espere um pouquinho antes de girar de novo."), false);
                break;
        }
        // The pattern binds as pos is (0 or 3), so in test mode only real prize results trigger
        // SpinReady, two seconds later.
        if (TestRoleta && pos is 0 or 3) GetTree().CreateTimer(2).Timeout += roleta.SpinReady;
    }
}
