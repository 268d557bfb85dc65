using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Godot;
using EvneVik.Core;
using EvneVik.Data;
using EvneVik.Effects;
using EvneVik.Net;
using EvneVik.UI;

namespace EvneVik.Game;

/// <summary>Passos dos testes que os argumentos do Main ligam (agendados por ProcessarTestes).</summary>
public partial class WorldScene
{
    /// <summary>--faltatraducao: abre todas as janelas (os textos sem tradução ficam anotados) e grava a lista em <paramref name="alvo"/>.</summary>
    private void AbrirTudoTeste(string alvo)
    {
        RunLogged(() => RunWindowTour(null), "passeio");
        RunLogged(() => AgenciaWindow.Alternar(_hud), "agencia");
        RunLogged(() => InstanciasWindow.Alternar(_hud), "instancias");
        RunLogged(() => BonusEquipWindow.Alternar(_hud), "bonus");
        RunLogged(TrocaRapidaWindow.Alternar, "troca rapida");
        // The dump waits 12 s, giving the tour and the windows time to show their texts first.
        GetTree().CreateTimer(12d).Timeout += () => DumpMissingTranslations(alvo);
    }

    /// <summary>--listarusados: passa pelas janelas e grava em <paramref name="lista"/> os arquivos lidos até ali.</summary>
    private void ListarUsadosTeste(string lista)
    {
        RunWindowTour(null);
        // Same 12 s wait, so files read by the tour are included in the list.
        GetTree().CreateTimer(12d).Timeout += () => DumpUsedFiles(lista);
    }

    /// <summary>--testlote2=N: abre a N-ésima janela do segundo lote.</summary>
    private void TestarLote2(int lote)
    {
        (string, Action)[] janelas = { ("grupo", ToggleParty), ("correio", ToggleMail), ("missoes", ToggleQuests), ("conquistas", ToggleAchievements), ("companheiro", ToggleCompanion), ("carrinho", ToggleCart), ("ajuda", ToggleHelp) };
        (string nome, Action abrir) = janelas[Math.Clamp(lote, 1, janelas.Length) - 1];
        // The index above is 1-based and clamped: 0 or less opens the first window, above 7 the
        // last.
        Log.Info($"[lote2] {lote}: {nome}");
        abrir();
    }

    /// <summary>
    /// Keeps only the low 16 bits, so 70000 is written as 4464, in host byte order.
    /// </summary>
    private static void EscreverWord(byte[] dados, int pos, int valor) => BitConverter.GetBytes((ushort)valor).CopyTo(dados, pos);

    private void FinalizarCapturaTeste() => CapturaWindow.Resultado(true);

    /// <summary>--equip: equipa o item da mochila com esse id.</summary>
    private void EquiparTeste(int itemId)
    {
        InvItem item = Inventory.FindByItemId(itemId);
        Log.Info($"[equip] {itemId}: {(item == null ? "fora da mochila" : item.IsEquipped ? "ja equipado" : "equipando")}");
        if (item != null && !item.IsEquipped)
            Inventory.Equip?.Invoke(item);
    }

    /// <summary>--mostrarequip=aba: abre o personagem na aba e conta se o equipamento está à mostra.</summary>
    private void MostrarEquipTeste(int aba)
    {
        _hud.Character.AlternarAba(aba);
        Log.Info($"[equip] aba {aba}, mostrando equipamento {_hud.Character.MostrandoEquip}");
    }

    private void TestarQuest()
    {
        Log.Info($"[teste] missoes {Quests.List.Count}: {string.Join(" | ", Quests.List.Values.Select(q => Lambdas.Instancia.ResumoDaMissao(q)))}");
        if (!_hud.QuestWin.Visible)
            _hud.QuestWin.Toggle();
    }

    /// <summary>--testcard: usa a carta 4001 (abre a escolha do equipamento).</summary>
    private void TestarCarta() => Lambdas.Instancia.TestarCarta();

    private void TestarAjuda()
    {
        _hud.HelpWin.Toggle();
        Log.Info($"[teste] ajuda aberta {_hud.HelpWin.Visible}");
    }

    /// <summary>--testphoto: grava 20 quadros seguidos numa pasta temporária.</summary>
    private void TestarFoto()
    {
        string pasta = Path.Combine(Path.GetTempPath(), "valviria-foto");
        Directory.CreateDirectory(pasta);
        // Each call subscribes one more capture handler.
        RenderingServer.FramePostDraw += new FrameCapture { Dir = pasta, Scene = this }.OnFramePostDraw;
        Log.Info("[teste] foto em " + pasta);
    }

    private void AbrirMapaTeste()
    {
        _hud.AlternarMinimapa();
        Log.Info("[teste] minimapa alternado");
    }

    /// <summary>--testach: lista as conquistas, pede a recompensa da primeira completa e abre a janela.</summary>
    private void TestarConquistas()
    {
        Log.Info($"[teste] conquistas nivel {Achievements.Level}, {Achievements.List.Count}: {string.Join(", ", Achievements.List.Values.Select(c => Lambdas.Instancia.ResumoDaConquista(c)))}");
        AchievementState pronta = Achievements.List.Values.FirstOrDefault(c => c.Completed && !c.Rewarded);
        if (pronta != null)
            Achievements.ClaimReward?.Invoke(pronta.Id);
        _hud.AchievementWin.Toggle();
    }

    private void TeleportarCastelo(int castelo)
    {
        Log.Info($"[teste] indo ao castelo {castelo} ({Guild.NomeCastelo(castelo).Nome})");
        Guild.IrAoCastelo?.Invoke(castelo);
    }

    /// <summary>--teststorage, depois do @storage: confere o armazém e guarda 3 poções.</summary>
    private void ConferirArmazem()
    {
        Log.Info($"[teste] armazem aberto {Storage.IsOpen}, {Storage.Count}/{Storage.MaxCount} itens");
        Lambdas.Instancia.GuardarPocoesTeste();
    }

    private void AbrirRoupaTeste(string roupa)
    {
        if (roupa == "#cores")
            AbrirCores("");
        else
            AbrirRoupa(roupa);
    }

    private void UsarItemTeste(int itemId)
    {
        Log.Info($"[teste] usando {itemId}: {Inventory.FindByItemId(itemId)?.Amount ?? 0} na mochila");
        UseItemById(itemId);
    }

    private void AbrirAssistenteNaAba(int aba)
    {
        _hud.AssistenteWin.AbrirNaAba(aba);
        // The window geometry is logged 1 s later, not right away.
        GetTree().CreateTimer(1d).Timeout += LogAssistantWindow;
    }

    private void EncantarTeste(long grupo)
    {
        Log.Info($"[teste] encantamento do grupo {grupo}");
        EnchantWindow.Abrir(_hud, grupo);
    }

    /// <summary>--testmonstroinfo: o nome de cada monstro com a informação ligada.</summary>
    private void ConferirMonstroInfo()
    {
        foreach (Entity monstro in _entidades.Values.Where(e => e.Kind == EntityKind.Monster))
        {
            monstro.UpdateName();
            Log.Info($"[monstro] {monstro.Id}: {monstro.TextoDoNome?.Replace('\n', '|')}");
        }
    }

    private void TestarSeguir()
    {
        Entity alvo = MaisPerto(EntityKind.Player);
        Log.Info("[teste] seguir " + (alvo?.Name ?? "ninguem por perto"));
        if (alvo != null)
            SeguirPersonagem(alvo);
    }

    /// <summary>--testlink=id: manda no chat o link do item e confere a volta do código.</summary>
    private void TestarLink(int itemId)
    {
        // An item not in the bag is replaced by an identified one with amount 1.
        string codigo = ItemLink.Codigo(Inventory.FindByItemId(itemId) ?? new InvItem { ItemId = itemId, Amount = 1, Identified = true });
        Log.Info($"[teste] link {codigo} -> {ItemLink.ParaTexto(codigo)}");
        EnviarChat(codigo);
    }

    private void TestarPresenca()
    {
        AlternarPresenca();
        Log.Info($"[teste] presenca aberta {PresencaWindow.Aberta}");
    }

    /// <summary>--testonda=x,y[,efeito]: o efeito sai do jogador até a célula (x, y).</summary>
    private void TestarOnda(int x, int y, string efeito)
    {
        Log.Info($"[fx] onda {efeito} ate ({x},{y})");
        // The height is sampled at the cell centre and negated for the effect position.
        _efeitos?.Spawn(efeito, new EffectContext { Owner = _jogador, OtherPosition = new EffPos(x, y, -_mapa.HeightAt(x + 0.5f, y + 0.5f)) });
    }

    private void CapturarQuadroSerie(List<(string, Image)> quadros, string pasta, int quadro)
        => quadros.Add(($"serie_{quadro:00}.png", GetViewport().GetTexture().GetImage()));

    private void SalvarSerie(List<(string, Image)> quadros, string pasta)
    {
        Directory.CreateDirectory(pasta);
        foreach ((string nome, Image imagem) in quadros)
            imagem.SavePng(Path.Combine(pasta, nome));
        Log.Info($"[serie] {quadros.Count} quadros em {pasta}");
    }

    /// <summary>--testpesca=N mostra o peixe N pescado; outro valor abre o álbum.</summary>
    private void TestarPesca(string pesca)
    {
        if (int.TryParse(pesca, out int peixe))
            NovoPeixe.Mostrar(_hud, peixe);
        else
            AlbumPeixesWindow.Alternar();
        Log.Info("[pesca] teste " + pesca);
    }

    /// <summary>--testdica=id: mostra a dica (tooltip) do item na tela.</summary>
    private void MostrarDicaTeste(int itemId)
    {
        Control dica = InventoryWindow.MakeItemTooltip(itemId, Inventory.FindByItemId(itemId));
        _hud.GetNode<Control>("HudRoot").AddChild(dica);
        dica.Position = new Vector2(200f, 120f);
        Log.Info($"[teste] dica do item {itemId}: {dica.Size}");
    }

    /// <summary>--say=a;b: cada fala vai ao chat 2 s depois da anterior.</summary>
    private void DizerEmSequencia(string[] falas, int indice)
    {
        // Each line is sent 2 s after the previous one was sent. An empty array sends nothing.
        if (indice >= falas.Length)
            return;
        EnviarChat(falas[indice]);
        GetTree().CreateTimer(2d).Timeout += () => DizerEmSequencia(falas, indice + 1);
    }

    /// <summary>--repetir=segundos:comando[;comando]: manda os comandos a cada volta do relógio.</summary>
    private void RepetirTeste(string[] repeticao)
    {
        // Only the command part is used here. Split keeps empty pieces, so "a;;b" also sends an
        // empty text.
        foreach (string comando in repeticao[1].Split(';'))
            EnviarChat(comando);
    }

    /// <summary>Testes que esperam o jogador: teclas de andar (--andarteclado) e a mira LGP de uma habilidade de chão (--lgpmira=id).</summary>
    private void ProcessarTestesPendentes()
    {
        RodarAutomacoesTestes();
        // A non-numeric TestLgpMira stays set and is checked again on every call. A numeric one is
        // cleared first, so the aim runs once.
        if (!int.TryParse(TestLgpMira, out int skill))
            return;
        TestLgpMira = null;
        // LGP is switched on before the skill is used; the log then checks whether the skill went
        // into aiming.
        GraphicsSettings.Lgp = true;
        UsarHabilidade(skill, 10);
        Log.Info($"[lgp] mirando {skill}: {skillEmMira == skill}");
    }

    private void AbrirMercadoTeste() => MercadoWindow.Abrir();

    private void RepetirEmote(int emote)
    {
        if (_jogador != null)
            ShowEmotion(_jogador, emote);
    }

    /// <summary>--testfx=a,b: cada efeito no jogador, um a cada 2 s.</summary>
    private void TestarEfeito(string[] efeitos)
    {
        for (int i = 0; i < efeitos.Length; i++)
        {
            string efeito = efeitos[i];
            // Timers fire at 0, 2, 4 s and so on. Each lambda captures its own per-iteration
            // efeito.
            GetTree().CreateTimer(2d * i).Timeout += () =>
            {
                Log.Info("[fx] teste " + efeito);
                _efeitos?.Spawn(efeito, new EffectContext { Owner = _jogador });
            };
        }
    }

    private void ConferirAtributo() => Lambdas.Instancia.ConferirAtributo();

    /// <summary>--useskill=idxN: usa a habilidade N vezes (no monstro mais perto, no chão ou em si), uma a cada 1,5 s.</summary>
    private void UsarSkillTeste(int skillId, int vezes, ref int usadas)
    {
        Skill skill = SkillBook.Skills[skillId];
        // If both flags are set, Ground wins. Ground skills target the cell TestSkillDist east of
        // the player, and alvo is then only logged.
        Entity alvo = skill.Inf.HasFlag(SkillTarget.Attack) ? MaisPerto(EntityKind.Monster) : _jogador;
        if (skill.Inf.HasFlag(SkillTarget.Ground))
            GameClient.Instance.Map?.Send(new PacketWriter(870, 10).U16(skill.Level).U16(skillId).U16((int)_jogador.CellX + TestSkillDist).U16((int)_jogador.CellY), false);
        else if (alvo != null)
            UsarSkillNoAlvo(skillId, skill.Level, alvo.Id);
        Log.Info($"[testskill] {skillId} uso {++usadas}/{vezes} em {alvo?.Id}");
        // A lambda cannot capture a ref parameter, so the count is copied. The next call counts on
        // this copy, and the caller's counter sees only the first use.
        int feitas = usadas;
        if (feitas < vezes)
            GetTree().CreateTimer(1.5).Timeout += () => UsarSkillTeste(skillId, vezes, ref feitas);
    }

    private void TestarRaio() => _clima.Strike(true);

    /// <summary>Mede os quadros por 5 s e anota o resumo da etapa.</summary>
    private async Task MedirEtapa(string etapa)
    {
        List<double> quadros = new List<double>();
        double montar = 0d;
        // 5,000,000 µs is a 5 s window. Each sample is the time since the previous frame in ms,
        // the first one measured from the start.
        ulong t0 = Time.GetTicksUsec(), fim = t0 + 5000000;
        while (Time.GetTicksUsec() < fim)
        {
            await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
            ulong t = Time.GetTicksUsec();
            quadros.Add((t - t0) / 1000d);
            t0 = t;
            montar += RenderingServer.GetFrameSetupTimeCpu();
        }
        Log.Info($"[medirandando] {etapa}: {ResumoFps(quadros, montar)}");
    }

    /// <summary>--testcaptcha=resposta: responde o desafio sozinho.</summary>
    private void CaptchaDeTeste(int tentativas)
    {
        Log.Info($"[captcha] teste responde '{TestCaptcha}' ({tentativas} tentativas)");
        SendNameRequest(TestCaptcha);
    }

    /// <summary>A entidade viva do tipo mais perto do jogador (em células), ou null.</summary>
    private Entity MaisPerto(EntityKind tipo) => _entidades.Values.Where(e => e.Kind == tipo && e != _jogador && !e.IsDead)
        .MinBy(e => Mathf.Abs(e.CellX - _jogador.CellX) + Mathf.Abs(e.CellY - _jogador.CellY));
}
