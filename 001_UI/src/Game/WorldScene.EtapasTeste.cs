using System.Linq;
using EvneVik.Core;
using EvneVik.UI;

namespace EvneVik.Game;

/// <summary>Sequências de teste: cada etapa roda no seu tempo, agendada por ProcessarTestes.</summary>
public partial class WorldScene
{
    /// <summary>--testrefine, depois do @refineui: escolhe a faca (1201) na janela de refino.</summary>
    private void RefinoEtapa2()
    {
        // FirstOrDefault gives null when no item passes EhFaca. The log runs first, so the window
        // state is recorded even when nothing gets picked.
        InvItem faca = Inventory.Items.Values.FirstOrDefault(i => Lambdas.Instancia.EhFaca(i));
        Log.Info($"[teste] refino: janela {_hud.RefineWin.Visible}, faca {faca != null}");
        if (faca != null)
            _hud.RefineWin.TestPick(faca);
    }

    /// <summary>--testcompanion=0|1: abre a janela do mascote (0) ou do homúnculo (1).</summary>
    private void CompanheiroEtapa1(int qual)
    {
        CompanionWindow.Abrir(qual);
        Log.Info($"[teste] companheiro {qual} aberto");
    }

    /// <summary>Alimenta o mascote ou o homúnculo.</summary>
    private void CompanheiroEtapa2(int qual)
    {
        // Only 0 selects the pet. Every other value, not just 1, goes to the homunculus. ?.Invoke
        // does nothing when no menu callback is set.
        if (qual == 0)
            Pet.Menu?.Invoke(1);
        else
            Homun.Menu?.Invoke(1);
    }

    private void CompanheiroEtapa3() => Lambdas.Instancia.ConferirCompanheiros();

    private void MenuEtapa1() => _hud.OpenGameMenu();

    private void MenuEtapa2()
    {
        Log.Info($"[teste] menu aberto {_hud.Menu.Visible}");
        _hud.Menu.Close();
    }

    /// <summary>--testroom=create: cria uma sala de chat.</summary>
    private void CriarSalaTeste() => Lambdas.Instancia.CriarSalaTeste();

    /// <summary>--testroom: entra na primeira sala à vista.</summary>
    private void EntrarSalaTeste() => Lambdas.Instancia.EntrarSalaTeste();

    // --testguild=nome: cria a guilda, convida o nome, põe o emblema, confere e fala no chat da guilda.
    private void GuildaEtapa1() => Lambdas.Instancia.CriarGuildaTeste();

    private void GuildaEtapa2(string nome)
    {
        Log.Info($"[teste] convidando {nome} para a guilda '{Guild.Name}'");
        Guild.InviteByName?.Invoke(nome);
    }

    private void GuildaEtapa3() => Lambdas.Instancia.EnviarEmblemaTeste();

    private void GuildaEtapa4() => Lambdas.Instancia.ConferirGuilda();

    // --openmail/--lercorreio: abre o correio, lê a primeira carta e confere o que veio nela.
    private void CorreioEtapa1()
    {
        if (!_hud.MailWin.Visible)
            _hud.MailWin.Toggle();
    }

    private void CorreioEtapa3() => Lambdas.Instancia.ConferirCartaDoCorreio();

    // --testsocial=nome: pede amizade, escreve uma carta com 2 poções para o nome e confere os amigos.
    private void SocialEtapa1(string nome)
    {
        Log.Info("[teste] pedindo amizade a " + nome);
        Friends.Add?.Invoke(nome);
    }

    private void SocialEtapa2(string nome)
    {
        Mail.BeginWrite?.Invoke(nome);
        // BeginWrite comes before CheckName. SocialEtapa4 later sends to whatever Mail.ReceiverCid
        // holds at that time, so this step must run first.
        Mail.CheckName?.Invoke(nome);
    }

    private void SocialEtapa3() => Lambdas.Instancia.AnexarPocoesTeste();

    private void SocialEtapa4(string nome)
    {
        Log.Info($"[teste] carta para {nome} (cid {Mail.ReceiverCid}) com {Mail.Attached.Count} anexo(s)");
        // The zeny amount is 0L: the letter carries only the items attached in SocialEtapa3.
        Mail.Send?.Invoke(nome, Mail.ReceiverCid, "Teste", "Ola, " + nome + "!", 0L);
    }

    private void SocialEtapa5() => Lambdas.Instancia.ConferirAmigos();

    // --testparty=nome: cria o grupo, convida o nome e fala no chat do grupo.
    private void GrupoEtapa1() => Lambdas.Instancia.CriarGrupoTeste();

    private void GrupoEtapa2(string nome)
    {
        Log.Info("[teste] convidando para o grupo: " + nome);
        Party.Invite?.Invoke(nome);
    }

    /// <summary>--testverequip, depois de pedir o próprio equipamento: confere a janela e liga "mostrar equipamento".</summary>
    private void VerEquipEtapa2()
    {
        // This counts every VerEquipamento child of HudRoot. A second open window shows up as 2,
        // not as true.
        int janelas = _hud.GetNode("HudRoot").GetChildren().Count(n => n is CharacterWindow.VerEquipamento);
        Log.Info($"[teste] ver equipamento: {janelas} janela(s), mostrando {_hud.Character.MostrandoEquip}");
        _hud.Character.PedirMostrarEquip?.Invoke(true);
    }

    /// <summary>Pede o equipamento do jogador mais perto.</summary>
    private void VerEquipEtapa3()
    {
        Entity outro = MaisPerto(EntityKind.Player);
        Log.Info("[teste] ver equipamento de " + (outro?.Name ?? "ninguem por perto"));
        if (outro != null)
            PedirVerEquipamento(outro.Id);
    }

    /// <summary>--testcargo=nome: renomeia o primeiro cargo da guilda.</summary>
    private void CargoEtapa1(string cargo)
    {
        // The old name of position 0 is logged before the rename request, so the log shows the
        // before and after pair.
        Log.Info($"[cargo] antes: {Guild.PositionName(0)} -> {cargo}");
        Guild.RenamePosition?.Invoke(0, cargo);
    }

    /// <summary>--testpegar: anota as poções e joga uma no chão (depois anda, volta para pegar e confere).</summary>
    private void PegarEtapa1(ref int pegos)
    {
        InvItem pocao = Inventory.FindByItemId(501);
        // pegos holds the count before the drop, and is 0 when there is no item 501. Example: 10
        // here and 10 again in PegarEtapa4 means the dropped one was picked back up.
        pegos = pocao?.Amount ?? 0;
        Log.Info($"[pegar] {pegos} pocoes; jogando 1 em ({_jogador.CellX},{_jogador.CellY})");
        if (pocao != null)
            Inventory.Drop?.Invoke(pocao, 1);
    }

    private void PegarEtapa4(ref int pegos) => Log.Info($"[pegar] pocoes antes {pegos}, agora {Inventory.FindByItemId(501)?.Amount ?? 0}");
}
