using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using Godot;
using EvneVik.Core;
using EvneVik.Data;
using EvneVik.Effects;
using EvneVik.Net;
using EvneVik.UI;
using EvneVik.World;
using Environment = System.Environment;

namespace EvneVik.Game;

public partial class WorldScene : Node
{
    /// Tabela de evolução por pet, lida de data/pet_evolucao.json.
    private Dictionary<int, List<EvolucaoDePet>> ObterEvolucoesDePet()
    {
        // Lazy cache: the dictionary is assigned before parsing starts. If parsing throws, entries
        // stored so far stay and the file is not read again.
        if (evolucoesDePet != null) return evolucoesDePet;
        evolucoesDePet = new Dictionary<int, List<EvolucaoDePet>>();
        try
        {
            var json = Json.ParseString(Godot.FileAccess.GetFileAsString("res://data/pet_evolucao.json"));
            // Expected shape: an object keyed by pet job id as text, each value an array of
            // entries with "alvo", "ovo" and "itens", where "itens" is an array of two-integer
            // arrays.
            if (json.VariantType == Variant.Type.Dictionary)
                foreach (var par in json.AsGodotDictionary())
                {
                    var evolucoes = new List<EvolucaoDePet>();
                    foreach (var entrada in par.Value.AsGodotArray())
                    {
                        var d = entrada.AsGodotDictionary();
                        var evol = new EvolucaoDePet { MonstroAlvo = d["alvo"].AsInt32(), Ovo = d["ovo"].AsInt32() };
                        foreach (var itemJ in d["itens"].AsGodotArray())
                        {
                            var par2 = itemJ.AsGodotArray();
                            // Each pair keeps its two integers in order. The evolution prompt
                            // shows them as "first (second)".
                            evol.Itens.Add((par2[0].AsInt32(), par2[1].AsInt32()));
                        }
                        evolucoes.Add(evol);
                    }
                    // JSON object keys arrive as strings, so the job id is parsed back to int. A
                    // non-numeric key throws and ends parsing at that point.
                    evolucoesDePet[int.Parse(par.Key.AsString())] = evolucoes;
                }
        }
        catch (Exception ex)
        {
            // Any bad entry only logs a warning. Callers then see a partial or empty table, never
            // null.
            Log.Warn("pet_evolucao.json: " + ex.Message);
        }
        return evolucoesDePet;
    }

    /// Nome do monstro a partir do job id.
    private static string NomeDoMonstroPorJob(int job)
    {
        var sprite = ClientData.JobSpriteName(job);
        if (!string.IsNullOrEmpty(sprite))
            return CultureInfo.InvariantCulture.TextInfo.ToTitleCase(sprite.Replace('_', ' ').ToLowerInvariant());
        // Used when no sprite name is known for the job, so the choice list still shows a label
        // with the number.
        return Lang.F("Monstro {0}", job);
    }

    /// Pergunta a evolução do mascote chamado.
    private void PerguntarEvolucaoDoMascote()
    {
        // Evolution is looked up by the summoned pet's job, so with no active pet there is nothing
        // to look up.
        if (!Pet.Active) { MostrarMensagem(Lang.T("Chame o mascote primeiro.")); return; }
        if (!ObterEvolucoesDePet().TryGetValue(Pet.Job, out var evolucoes) || evolucoes.Count == 0)
        {
            MostrarMensagem(Lang.T("Este mascote nao tem evolucao.")); return;
        }
        // Maps each target job to its entry for the two callbacks below. A target listed twice for
        // one pet makes ToDictionary throw.
        var porJob = evolucoes.ToDictionary(evol => evol.MonstroAlvo);
        ItemChoiceWindow.Ask(_hud, Lang.T("Evoluir mascote"),
            Lang.T("Escolha a evolucao (o mascote precisa estar Leal):"),
            evolucoes.Select(evol => evol.MonstroAlvo).ToList(),
            alvo => (NomeDoMonstroPorJob(alvo), string.Join(", ", porJob[alvo].Itens.Select(item => $"{item.Item1} ({item.Item2})"))),
            alvo => GameClient.Instance.Map?.Send(new PacketWriter(0x09A1, 32)
                .U8((byte)porJob[alvo].Itens.Count)
                .Bytes(new byte[21])
                .U32((uint)alvo)
                .Bytes(new byte[7]), false));
    }

    /// <summary>
    /// Maps incoming opcodes to their handlers in the shared _handlers table. A later registration
    /// for the same opcode replaces the earlier one.
    /// </summary>
    private void RegistrarPacotesDeGm()
    {
        _handlers[0x00CD] = OnDropResult;
        _handlers[0x01E0] = OnGm;
        _handlers[0x0214] = OnParameters;
    }

    /// Resolve o alvo de um comando: número vira id da conta; texto procura o
    /// personagem na tela pelo nome.
    private uint ResolverIdDoAlvo(string alvo)
    {
        // Any text that parses as an unsigned number is taken as an account id, even if an
        // on-screen character has that name.
        if (uint.TryParse(alvo, out uint id)) return id;
        // The name comparison ignores case and surrounding spaces, and only covers entities
        // currently in _entidades. The first match wins.
        var entity = _entidades.Values.FirstOrDefault(ent => string.Equals(ent.NomeExibicao, alvo.Trim(),
            StringComparison.OrdinalIgnoreCase));
        if (entity == null) MostrarMensagem(Lang.F("{0} nao esta na tela. Use o numero da conta.", alvo));
        // Zero means "not found". Every caller in this file skips sending when it gets 0, and the
        // player has already been told why.
        return entity?.Id ?? 0;
    }

    /// Pacote de tamanho variável com o texto terminado em zero.
    private static PacketWriter MontarPacoteDeTexto(ushort opcode, string texto)
    {
        byte[] bytes = Enc.FromDisplay(texto);
        // The declared size is the encoded text plus 5: U8(0) adds the trailing zero byte, and the
        // rest is header. A 3-byte text gives 8.
        return new PacketWriter(opcode, bytes.Length + 5).U16(bytes.Length + 5).Bytes(bytes).U8(0);
    }

    /// <summary>
    /// Every recognised command returns true, including when args are missing and only the usage
    /// line is shown. Only unknown commands return false.
    /// </summary>
    private bool ComandoDeGm(string comando, string args)
    {
        var mapa = GameClient.Instance.Map;
        switch (comando)
        {
            // The long and short aliases send the same broadcast. An empty message shows usage
            // instead of sending.
            case "/b" or "/nb":
                if (args.Length == 0) Uso("/b mensagem");
                else mapa?.Send(MontarPacoteDeTexto(0x0099, args), false);
                return true;
            // Same flow as /b, with a different opcode.
            case "/lb" or "/nlb":
                if (args.Length == 0) Uso("/lb mensagem");
                else mapa?.Send(MontarPacoteDeTexto(0x019C, args), false);
                return true;

            // O /kickall é irreversível, então pergunta.
            case "/kick": return PorConta(0x00CC, "/kick nome", args);
            // Asks for confirmation and returns at once. The actual send happens in the dialog's
            // callback only if the player confirms.
            case "/kickall":
                ConfirmDialog.Ask(Lang.T("Derrubar todos"), Lang.T("Derrubar todos os jogadores do servidor?"),
                    Lang.T("Derrubar"), Lang.T("Cancelar"),
                    Lambdas.Instancia.DerrubarTodosSeConfirmado);
                return true;

            // Both commands share one path; the server receives only the name, not which command
            // was typed.
            case "/item" or "/monster":
                if (args.Length == 0)
                {
                    Uso(comando + " nome");
                    return true;
                }
                // Names whose encoded form is under 24 bytes use the short form, a 24-byte name
                // field (26 in total). Longer ones use a 100-byte field, so a 30-byte name goes in
                // the 102-byte packet.
                if (Enc.FromDisplay(args).Length < 24)
                    mapa?.Send(new PacketWriter(0x013F, 26).Bytes(NameBytes(args, 24)), false);
                else mapa?.Send(new PacketWriter(0x09CE, 102).Bytes(NameBytes(args, 100)), false);
                return true;

            case "/manner":
                // Needs exactly a target and a signed minute count. Zero is rejected because it
                // would change nothing.
                string[] partes = args.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                if (partes.Length != 2 || !short.TryParse(partes[1], out short manner) || manner == 0)
                {
                    Uso("/manner nome minutos (negativo tira)");
                    return true;
                }
                // The target may be a name on screen or an account number.
                uint alvo = ResolverIdDoAlvo(partes[0]);
                if (alvo != 0)
                    mapa?.Send(new PacketWriter(0x0149, 9)
                        .U32(alvo)
                        .U8(manner >= 0 ? 1 : 0)
                        .U16(Math.Abs(manner)), false);
                return true;

            case "/rc": return PorNome(0x0212, "/rc nome", args);
            case "/check": return PorNome(0x0213, "/check nome", args);
            case "/accname": return PorConta(0x01DF, "/accname nome", args);

            case "/changemaptype":
                string[] coords = args.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                // All three values must parse as unsigned 16-bit numbers, or only usage is shown.
                if (coords.Length != 3 || !ushort.TryParse(coords[0], out ushort px) || !ushort.TryParse(coords[1], out ushort py) || !ushort.TryParse(coords[2], out ushort tipo))
                {
                    Uso("/changemaptype x y tipo");
                    return true;
                }
                mapa?.Send(new PacketWriter(0x0198, 8).U16(px).U16(py).U16(tipo), false);
                return true;

            case "/hide":
                // The command takes no arguments; the payload is always zero.
                mapa?.Send(new PacketWriter(0x019D, 6).U32(0), false);
                return true;
            case "/remove": return PorNome(0x01BA, "/remove nome", args);
            case "/shift": return PorNome(0x01BB, "/shift nome", args);
            case "/recall": return PorNome(0x01BC, "/recall nome", args);
            case "/summon": return PorNome(0x01BD, "/summon nome", args);
            case "/recallid": return PorConta(0x0842, "/recallid numero da conta", args);
            case "/removeid": return PorConta(0x0843, "/removeid numero da conta", args);
            case "/fullstrip": return PorConta(0x07F5, "/fullstrip nome", args);
            case "/resetcooltime":
                mapa?.Send(new PacketWriter(0x0A88, 2), false);
                return true;
            case "/resetstate":
                // /resetstate and /resetskill share one opcode and differ only in the value: 0 for
                // stats, 1 for skills.
                mapa?.Send(new PacketWriter(0x0197, 4).U16(0), false);
                return true;
            case "/resetskill":
                mapa?.Send(new PacketWriter(0x0197, 4).U16(1), false);
                return true;
            default: return false;
        }
    }

    /// Grava as opções de comando em user://comandos.cfg.
    private static void SalvarComandos()
    {
        // Loading first keeps keys already in the file that this method does not write. A failed
        // load just starts from an empty config.
        var config = new ConfigFile();
        config.Load("user://comandos.cfg");
        // Writes every flag listed in OpcoesDosComandos. The reply text is not a flag, so it is
        // written separately.
        foreach (var (chave, valor) in OpcoesDosComandos())
            config.SetValue("comandos", chave, valor);
        config.SetValue("comandos", "automsg", RespostaAutomatica);
        config.Save("user://comandos.cfg");
    }

    /// Lê as opções de comando salvas em user://comandos.cfg.
    public static void CarregarComandos()
    {
        var config = new ConfigFile();
        // With no readable file, every field keeps its current value.
        if (config.Load("user://comandos.cfg") != Error.Ok) return;
        // Each key here must match its key in OpcoesDosComandos, or the saved value is never read
        // back. All flags default to false except loginout.
        RecusarTrocas = (bool)config.GetValue("comandos", "notrade", false);
        SemFalhaDeSkill = (bool)config.GetValue("comandos", "skillfail", false);
        SemConversaNoChat = (bool)config.GetValue("comandos", "notalkmsg", false);
        SemConversaNoBalao = (bool)config.GetValue("comandos", "notalkmsg2", false);
        ModoBatalha = (bool)config.GetValue("comandos", "battlemode", false);
        AtaqueSoComCtrl = (bool)config.GetValue("comandos", "ataquesocomctrl", false);
        SemCursorNoChao = (bool)config.GetValue("comandos", "semcursornochao", false);
        Entity.EsconderBarras = (bool)config.GetValue("comandos", "esconderbarras", false);
        SemEsferas = (bool)config.GetValue("comandos", "mable", false);
        SemEmblema = (bool)config.GetValue("comandos", "emblem", false);
        SemPlacasDeLoja = (bool)config.GetValue("comandos", "showshop", false);
        LojaSemClique = (bool)config.GetValue("comandos", "shopping", false);
        SoOTing = (bool)config.GetValue("comandos", "tingonly", false);
        SemJanelasGrudando = (bool)config.GetValue("comandos", "window", false);
        AvisoDeLogin = (bool)config.GetValue("comandos", "loginout", true);
        SalvarChatSozinho = (bool)config.GetValue("comandos", "autosavechat", false);
        Rapida1 = (bool)config.GetValue("comandos", "q1", false);
        Rapida2 = (bool)config.GetValue("comandos", "q2", false);
        SemIaHomunculo = (bool)config.GetValue("comandos", "hoai", false);
        SemIaMercenario = (bool)config.GetValue("comandos", "merai", false);
        SemImaMonstro = (bool)config.GetValue("comandos", "snap", false);
        ImaNaSkill = (bool)config.GetValue("comandos", "skillsnap", false);
        SemImaItem = (bool)config.GetValue("comandos", "itemsnap", false);
        SoMinhaAura = (bool)config.GetValue("comandos", "aura2", false);
        // The saved reply text is restored along with the flags. Any non-empty text turns the
        // automatic reply on.
        RespostaAutomatica = (string)config.GetValue("comandos", "automsg", "");
    }

    /// Conjunto de flags e opções de tela controláveis por comando.
    private static IEnumerable<(string chave, bool valor)> OpcoesDosComandos()
    {
        // Builds a new array on every call, so it holds the flag values at the moment of the call.
        // Adding a persisted flag needs an entry here and a read in CarregarComandos.
        return new[]
        {
            ("notrade", RecusarTrocas),
            ("skillfail", SemFalhaDeSkill),
            ("notalkmsg", SemConversaNoChat),
            ("notalkmsg2", SemConversaNoBalao),
            ("battlemode", ModoBatalha),
            ("mable", SemEsferas),
            ("emblem", SemEmblema),
            ("showshop", SemPlacasDeLoja),
            ("shopping", LojaSemClique),
            ("tingonly", SoOTing),
            ("window", SemJanelasGrudando),
            ("loginout", AvisoDeLogin),
            ("autosavechat", SalvarChatSozinho),
            ("q1", Rapida1),
            ("q2", Rapida2),
            ("hoai", SemIaHomunculo),
            ("merai", SemIaMercenario),
            ("snap", SemImaMonstro),
            ("skillsnap", ImaNaSkill),
            ("itemsnap", SemImaItem),
            ("aura2", SoMinhaAura),
            ("ataquesocomctrl", AtaqueSoComCtrl),
            ("semcursornochao", SemCursorNoChao),
            ("esconderbarras", Entity.EsconderBarras),
        };
    }

    /// <summary>
    /// Most cases flip a static flag, save at once, and confirm in chat. Graphics settings go
    /// through ClientConfig.Save instead of SalvarComandos.
    /// </summary>
    private bool ComandoDeOpcao(string comando, string args)
    {
        switch (comando)
        {
            case "/notrade" or "/nt":
                // The flag is saved before the message, so the file already holds the new state.
                RecusarTrocas = !RecusarTrocas; SalvarComandos();
                MostrarMensagem(Lang.T(RecusarTrocas ? "Pedidos de troca: recusando todos. [/notrade ON]"
                    : "Pedidos de troca: aceitando. [/notrade OFF]"));
                return true;
            case "/medirfps": MedirFps(); return true;
            // Passing false makes SalvarTestChat report the result or failure in chat.
            case "/savechat": SalvarTestChat(false); return true;
            case "/autosavechat":
                SalvarChatSozinho = !SalvarChatSozinho; SalvarComandos();
                Alternado("AutoSaveChat", SalvarChatSozinho);
                return true;
            case "/q1" or "/quickspell":
                Rapida1 = !Rapida1; SalvarComandos();
                MostrarMensagem(Lang.T(Rapida1
                    ? "Skill rapida: clique direito usa a skill do F9. [/q1 ON]"
                    : "Skill rapida do clique direito desligada. [/q1 OFF]"));
                return true;
            case "/q2" or "/quickspell2":
                Rapida2 = !Rapida2; SalvarComandos();
                MostrarMensagem(Lang.T(Rapida2
                    ? "Skill rapida: Ctrl + roda do mouse usa F7 (para cima) e F8 (para baixo). [/q2 ON]"
                    : "Skill rapida da roda desligada. [/q2 OFF]"));
                return true;
            case "/q3":
                // If either quick-skill option is off, both turn on; if both are on, both turn
                // off. With Rapida1 on and Rapida2 off, the test gives true and both end up on.
                Rapida2 = Rapida1 = !Rapida1 || !Rapida2; SalvarComandos();
                Alternado("Q3", Rapida1);
                return true;
            case "/noshift" or "/ns":
                MostrarMensagem(Lang.T("Aqui as skills de suporte ja miram em quem voce clicar, sem precisar de Shift."));
                return true;
            case "/sf" or "/skillfail":
                SemFalhaDeSkill = !SemFalhaDeSkill; SalvarComandos();
                // Several flags here mean "hide", so the value shown is negated to report whether
                // the feature itself is on.
                Alternado("SkillFail", !SemFalhaDeSkill);
                return true;
            case "/nm" or "/notalkmsg":
                SemConversaNoChat = !SemConversaNoChat; SalvarComandos();
                MostrarMensagem(Lang.T(SemConversaNoChat
                    ? "Conversas dos outros escondidas no chat. [/notalkmsg ON]"
                    : "Conversas dos outros aparecem no chat. [/notalkmsg OFF]"));
                return true;
            case "/nm2" or "/notalkmsg2":
                SemConversaNoBalao = !SemConversaNoBalao; SalvarComandos();
                MostrarMensagem(Lang.T(SemConversaNoBalao
                    ? "Baloes de fala dos outros escondidos. [/notalkmsg2 ON]"
                    : "Baloes de fala dos outros aparecem. [/notalkmsg2 OFF]"));
                return true;
            case "/am" or "/automsg":
                // Any trimmed text turns the automatic reply on, and an empty argument turns it
                // off. ResponderCochichoAutomaticamente reads this value.
                RespostaAutomatica = args.Trim(); SalvarComandos();
                MostrarMensagem(RespostaAutomatica.Length > 0
                    ? Lang.F("Resposta automatica ligada: \"{0}\" (quem cochichar com voce parado ha 2 minutos recebe isso). [/am OFF: /am sem texto]", RespostaAutomatica)
                    : Lang.T("Resposta automatica desligada."));
                return true;
            case "/bm" or "/battlemode":
                ModoBatalha = !ModoBatalha; SalvarComandos();
                MostrarMensagem(Lang.T(ModoBatalha
                    ? "Modo batalha: Q a O = linha 2 da barra, A a L = linha 3, Z a . = linha 1. Enter ou Espaco abre o chat. [/bm ON]"
                    : "Modo batalha desligado. [/bm OFF]"));
                return true;
            case "/bc" or "/battlechat":
                if (args.Length == 0) MostrarMensagem(Lang.T("Uso: /bc mensagem (chat do time no Campo de Batalha)"));
                else EnviarChatDeBatalha(args);
                return true;

            // Writes both config files, because it changes a graphics setting and a command flag.
            // Then it refreshes every entity's name label so the hover setting takes effect at
            // once.
            case "/set1":
                GraphicsSettings.PlayerNamesOnHover = false;
                SemFalhaDeSkill = true;
                ClientConfig.Save();
                SalvarComandos();
                foreach (var entity in _entidades.Values) entity.UpdateName();
                MostrarMensagem(Lang.T("Set 1: ataque continuo sem Ctrl, nomes sempre e sem aviso de falha de skill."));
                return true;
            case "/set2":
                // Only touches the two quick-skill flags; other options stay as they are.
                Rapida1 = Rapida2 = true;
                SalvarComandos();
                MostrarMensagem(Lang.T("Set 2: skills rapidas ligadas (/q1 e /q2)."));
                return true;
            case "/set3":
                // Turns off only the flags set by /set1 and /set2 here. The name-on-hover setting
                // changed by /set1 is not restored.
                Rapida1 = Rapida2 = false;
                SemFalhaDeSkill = false;
                SalvarComandos();
                MostrarMensagem(Lang.T("Set 3: opcoes dos sets voltaram ao padrao."));
                return true;

            case "/mineffect":
                EffectManager.EfeitosMinimos = !EffectManager.EfeitosMinimos;
                ClientConfig.Save();
                Alternado("MinEffect", EffectManager.EfeitosMinimos);
                return true;
            case "/fog":
                GraphicsSettings.NeblinaOficial = !GraphicsSettings.NeblinaOficial;
                ClientConfig.Save();
                // Reapplies the current weather so the fog change is visible at once.
                this._clima?.Reaplicar();
                Alternado("Fog", GraphicsSettings.NeblinaOficial);
                return true;
            case "/lightmap":
                GraphicsSettings.LuzDoChaoNosPersonagens = !GraphicsSettings.LuzDoChaoNosPersonagens;
                ClientConfig.Save();
                Alternado("Lightmap", GraphicsSettings.LuzDoChaoNosPersonagens);
                return true;
            case "/objlight":
                GraphicsSettings.LuzesDoMapa = !GraphicsSettings.LuzesDoMapa;
                ClientConfig.Save();
                Alternado("ObjLight", GraphicsSettings.LuzesDoMapa);
                return true;
            case "/aura2":
                SoMinhaAura = !SoMinhaAura; SalvarComandos();
                // Removes every aura drawn so far. The flag then decides which auras are drawn
                // again.
                TirarAuras();
                MostrarMensagem(Lang.T(SoMinhaAura ? "Aura: so a sua aparece (a dos outros some). [/aura2 ON]"
                    : "Aura de todos aparece. [/aura2 OFF]"));
                return true;
            case "/mable":
                SemEsferas = !SemEsferas; SalvarComandos();
                // Only turning the spheres off removes existing sphere effects, by their
                // per-entity tag. Turning them back on removes nothing.
                if (SemEsferas)
                    foreach (var idCarga in _entidades.Keys) _efeitos?.RemoveTag("esferas:" + idCarga);
                Alternado("Mable", !SemEsferas);
                return true;
            case "/emblem":
                SemEmblema = !SemEmblema; SalvarComandos();
                foreach (var entity in _entidades.Values) entity.UpdateName();
                Alternado("Emblem", !SemEmblema);
                return true;
            case "/showshop":
                SemPlacasDeLoja = !SemPlacasDeLoja; SalvarComandos();
                // Shop signs may already be freed while still in the dictionary, so each is
                // checked before its visibility changes.
                foreach (var sinal in _vendingShops.Values)
                    if (GodotObject.IsInstanceValid(sinal)) sinal.Visible = !SemPlacasDeLoja;
                Alternado("ShowShop", !SemPlacasDeLoja);
                return true;
            case "/sh" or "/shopping":
                LojaSemClique = !LojaSemClique; SalvarComandos();
                MostrarMensagem(Lang.T(LojaSemClique
                    ? "Clique na placa nao abre mais a loja (use o botao direito no vendedor). [/shopping OFF]"
                    : "Clique na placa abre a loja. [/shopping ON]"));
                return true;
            case "/cashshop":
                // Only toggles if the shortcut panel exists and has not been freed.
                if (atalhosDoMinimapa != null && GodotObject.IsInstanceValid(atalhosDoMinimapa)) atalhosDoMinimapa.Visible = !atalhosDoMinimapa.Visible;
                return true;
            case "/minimap":
                this._hud.AlternarMinimapa();
                return true;
            case "/roulette":
                MostrarMensagem(Lang.T("A roleta abre pelo comando /roleta."));
                return true;

            case "/help" or "/h":
                this._hud.HelpWin.Toggle();
                return true;

            case "/hoai":
                SemIaHomunculo = !SemIaHomunculo; SalvarComandos();
                Alternado("HoAI", !SemIaHomunculo);
                return true;
            case "/merai":
                SemIaMercenario = !SemIaMercenario; SalvarComandos();
                Alternado("MerAI", !SemIaMercenario);
                return true;
            case "/traceai":
                // Not persisted, so it starts off on every launch.
                IaNoChat = !IaNoChat;
                Alternado("TraceAI", IaNoChat);
                return true;
            case "/tip":
                MostrarMensagem(LoadingScreen.DicaAleatoria());
                return true;
            case "/pvpinfo":
                GameClient.Instance.Map?.Send(new PacketWriter(0x020F, 10)
                    .U32(Session.Current?.CharId ?? 0)
                    .U32(Session.AccountId), false);
                return true;
            case "/hunting":
                ListarCacadasDasMissoes();
                return true;
            case "/tingonly":
                // SoundManager holds its own copy of the flag, so it is set here as well.
                SoOTing = !SoOTing; SalvarComandos(); SoundManager.SoOTing = SoOTing;
                MostrarMensagem(Lang.T(SoOTing ? "Sons do jogo desligados; so o aviso de entrada na sala de chat toca. [/tingonly ON]"
                    : "Sons do jogo de volta. [/tingonly OFF]"));
                return true;
            case "/wi" or "/window":
                // The drag helper's snap setting is the inverse of this flag.
                SemJanelasGrudando = !SemJanelasGrudando; SalvarComandos(); ArrastarJanelas.Grudar = !SemJanelasGrudando;
                MostrarMensagem(Lang.T(SemJanelasGrudando ? "Janelas soltas (nao grudam). [/window OFF]"
                    : "Janelas grudam na borda e umas nas outras. [/window ON]"));
                return true;
            case "/li" or "/loginout":
                AvisoDeLogin = !AvisoDeLogin; SalvarComandos();
                MostrarMensagem(Lang.T(AvisoDeLogin ? "Avisos de amigos e guilda entrando e saindo: ligados. [/loginout ON]"
                    : "Avisos de amigos e guilda entrando e saindo: desligados. [/loginout OFF]"));
                return true;
            case "/snap":
                SemImaMonstro = !SemImaMonstro; SalvarComandos(); this.Alternado("Snap", !SemImaMonstro); return true;
            case "/skillsnap":
                ImaNaSkill = !ImaNaSkill; SalvarComandos(); this.Alternado("SkillSnap", ImaNaSkill); return true;
            case "/itemsnap":
                SemImaItem = !SemImaItem; SalvarComandos(); this.Alternado("ItemSnap", !SemImaItem); return true;
            case "/monsterhp":
                GraphicsSettings.MonstroInfo = !GraphicsSettings.MonstroInfo;
                ClientConfig.Save();
                // Only monster labels show this information, so only monsters are refreshed.
                foreach (var entity in _entidades.Values)
                    if (entity.Kind == EntityKind.Monster) entity.UpdateName();
                Alternado("MonsterHP", GraphicsSettings.MonstroInfo);
                return true;

            case "/eqopen":
                this._hud.AddChat(Lang.T("O equipamento de todos os jogadores fica sempre visivel."),
                    new Color(0.75f, 0.85f, 1f), ChatKind.System);
                return true;
            case "/emotion":
                this._hud.EmojiWin.Toggle();
                return true;
            default: return false;
        }
    }

    /// Tira as auras desenhadas e esvazia a lista delas.
    private void TirarAuras()
    {
        // Tags follow the "aura:" + entity id pattern. Clearing the set afterwards keeps it in
        // step with what is actually drawn.
        foreach (uint id in comAuraDesenhada) this._efeitos?.RemoveTag("aura:" + id);
        comAuraDesenhada.Clear();
    }

    /// Salva as linhas do chat num arquivo em user://chat. Em modo silencioso
    /// não avisa nada no chat.
    private void SalvarTestChat(bool silencioso)
    {
        var linhas = this._hud.LinhasDoChat();
        // Nothing to write for an empty chat. In silent mode it returns without a message.
        if (linhas.Count == 0) { if (!silencioso) MostrarMensagem(Lang.T("O chat esta vazio.")); return; }
        try
        {
            string pasta = ProjectSettings.GlobalizePath("user://chat");
            Directory.CreateDirectory(pasta);
            // The file name is the character name (or "chat") plus a local timestamp, so each save
            // creates a new file.
            string nome = $"{Enc.ToDisplay(Session.Current?.Name ?? "chat")}_{DateTime.Now:yyyy-MM-dd_HH-mm-ss}.txt";
            // Characters the file system rejects become underscores, so a name containing '/'
            // still gives a valid single file name.
            foreach (char invalido in Path.GetInvalidFileNameChars()) nome = nome.Replace(invalido, '_');
            string caminho = Path.Combine(pasta, nome);
            // Writes UTF-8 text. Any I/O failure is caught below and reported only when not
            // silent.
            File.WriteAllLines(caminho, linhas, System.Text.Encoding.UTF8);
            if (!silencioso) MostrarMensagem(Lang.F("Chat salvo em {0}", caminho));
        }
        catch (Exception ex) { if (!silencioso) MostrarMensagem(Lang.F("Nao deu para salvar o chat: {0}", ex.Message)); }
    }

    /// Manda uma mensagem no chat do time do Campo de Batalha.
    private void EnviarChatDeBatalha(string mensagem)
    {
        // Prefixes the sender's name and " : " to the text, then frames it as in
        // MontarPacoteDeTexto: length field, encoded text, trailing zero.
        byte[] bytes = Enc.FromDisplay(Enc.ToDisplay(Session.Current?.Name ?? "") + " : " + mensagem);
        var pacote = new PacketWriter(0x02DB, bytes.Length + 5).U16(bytes.Length + 5);
        pacote.Bytes(bytes).U8(0);
        GameClient.Instance.Map?.Send(pacote, false);
    }

    /// Lista os monstros das missões ativas de caça com o contador ao vivo.
    private void ListarCacadasDasMissoes()
    {
        // Counts only objectives with a kill target from active quests. The Active check sits
        // inside the objective loop, so inactive quests add nothing.
        int total = 0;
        foreach (var entry in Quests.List.Values)
            foreach (var obj in entry.Objectives)
                if (entry.Active && obj.Total > 0)
                {
                    total++;
                    // Each line shows the quest title, the monster and killed/total, such as
                    // "3/10".
                    MostrarMensagem(Lang.F("{0}: {1} {2}/{3}", Quests.Title(entry.Id), obj.MobName, obj.Killed, obj.Total));
                }
        if (total == 0) MostrarMensagem(Lang.T("Nenhuma cacada nas missoes ativas."));
    }

    /// Responde o cochicho com a resposta automática, no máximo a cada 10s.
    private void ResponderCochichoAutomaticamente(string remetente)
    {
        // No reply when the feature is off or the sender is unknown.
        if (RespostaAutomatica.Length == 0 || string.IsNullOrEmpty(remetente)) return;
        if (Teclas.SegundosParado() < 120) return; // só responde cochicho estando AFK há 2 min
        double agora = EffectManager.Now;
        // EffectManager.Now is compared against 10_000, which matches the 10-second limit. Replies
        // inside that window are dropped, not queued.
        if (agora - ultimaRespostaAutomaticaEm < 10_000) return;
        // The time is stored before sending, so a failing send still starts the wait.
        ultimaRespostaAutomaticaEm = agora;
        EnviarPm(remetente, "[Resposta automatica] " + RespostaAutomatica);
    }

    /// O jogador está digitando no chat ou em qualquer outra caixa de texto.
    private bool EstaDigitando => this._hud.IsTyping || this.GetViewport().GuiGetFocusOwner() is LineEdit or TextEdit or SpinBox;

    /// /bm: Q a O viram a linha 2 da barra, A a L a linha 3, Z a . a linha 1, e Enter
    /// ou Espaço abre o chat.
    private bool AtalhoDoModoBatalha(Godot.InputEventKey evento)
    {
        // Only fresh presses without Alt or Ctrl count, and only while battle mode is on and no
        // text field has focus. Otherwise the key is left for other handlers.
        if (!ModoBatalha || !evento.Pressed || evento.Echo || evento.AltPressed || evento.CtrlPressed || EstaDigitando) return false;
        // Enter, keypad Enter and Space open the chat and consume the key.
        if (evento.Keycode is Godot.Key.Enter or Godot.Key.KpEnter or Godot.Key.Space)
        {
            this._hud.FocarChat();
            return true;
        }
        int linha = -1, coluna = -1;
        const string teclasLinha2 = "QWERTYUIO", teclasLinha3 = "ASDFGHJKL", teclasLinha1 = "ZXCVBNM";
        // Letter keys have one-character names in Godot's Key enum, so a single character
        // identifies the letter.
        string tecla = evento.Keycode.ToString();
        if (tecla.Length == 1)
        {
            // Each string gives the column, and the row index follows the bar row each string
            // stands for. Letters in none of the strings, such as P, leave row -1.
            if ((coluna = teclasLinha2.IndexOf(tecla[0])) >= 0) linha = 1;
            else if ((coluna = teclasLinha3.IndexOf(tecla[0])) >= 0) linha = 2;
            else if ((coluna = teclasLinha1.IndexOf(tecla[0])) >= 0) linha = 0;
        }
        else if (evento.Keycode == Godot.Key.Comma) { linha = 0; coluna = 7; }
        else if (evento.Keycode == Godot.Key.Period) { linha = 0; coluna = 8; }
        // Unmapped keys return false so they keep their normal function.
        if (linha < 0 || coluna < 0) return false;
        // The shortcut slot is row × 9 + column. For example W gives 1×9+1 = 10, Z gives 0, period
        // gives 8, and A gives 18.
        this.AoAtivarAtalho(linha * 9 + coluna);
        return true;
    }
}
