using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Godot;
using EvneVik.Core;
using EvneVik.Effects;
using EvneVik.Formats;
using EvneVik.Net;

namespace EvneVik.Game;

/// <summary>Tipos auxiliares da cena: registros, estados e fechamentos das partes.</summary>
public partial class WorldScene
{
    /// <summary>Como a unidade chegou: parada, surgindo ou andando (o pacote de quem anda traz o início do passo).</summary>
    private enum TipoDeUnidade { Parado, Surgindo, Andando }

    /// <summary>Uma textura achada no despejo: recurso, nó, grupo, usos, bytes, formato e tamanho.</summary>
    private sealed class TexturaAchada
    {
        public Texture Textura;
        public string CaminhoDoNo, Grupo, Formato;
        /// <summary>
        /// Camadas starts at 1, so a texture with no layer info counts as one layer.
        /// </summary>
        public int Usos, Largura, Altura, Camadas = 1;
        public long TamanhoEmBytes;
    }

    /// <summary>Evolução de mascote: monstro alvo, ovo e itens pedidos.</summary>
    private sealed class EvolucaoDePet
    {
        public int MonstroAlvo, Ovo;
        public List<(int, int)> Itens = new();
    }

    /// <summary>O que o despejo de texturas acumula: texturas por RID e SubViewports.</summary>
    private struct DespejoDeTexturas
    {
        public Dictionary<Rid, TexturaAchada> Texturas;
        public List<(string, Vector2I)> SubViewports;
    }

    /// <summary>Canção de bardo/dançarina: quem toca, habilidade, efeito, marca, célula e validade.</summary>
    private sealed class CancaoEmCurso
    {
        public Entity Artista;
        public int Habilidade, CelulaX, CelulaY;
        public string Marca, EfeitoDoChao;
        public double Validade;
    }

    /// <summary>Habilidade de área em curso: quem usou, marca, início, fim, habilidade, posição e unidades no chão.</summary>
    private sealed class HabilidadeDeArea
    {
        public uint IdDoDono;
        public string Marca;
        public double Inicio, Fim;
        public int Habilidade;
        public EffPos Posicao;
        public HashSet<uint> UnidadesNoChao = new();
    }

    /// <summary>Peixe de enfeite da praia: entidade, pausa, velocidade, posição e destino.</summary>
    private sealed class PeixeDeEnfeite
    {
        public Entity Entidade;
        /// <summary>
        /// Fish start at a speed of 1.5 unless it is set.
        /// </summary>
        public float Pausa, Velocidade = 1.5f;
        public Vector2 Posicao, Destino;
    }

    /// <summary>IA do companheiro: alvo do dono e últimos ataque e seguida.</summary>
    private sealed class HomunAiState
    {
        public uint OwnerTarget;
        public double LastAttackMs, LastFollowMs;
    }

    private struct MatLaser { public Color Cor; }

    private struct ScanCamposAc
    {
        public int Mask;
        public List<(int, string)> Candidatos;
    }

    /// <summary>Volta do passeio pelas janelas: depois da primeira volta, repete indo para o próximo destino.</summary>
    private sealed class VoltaDoPasseio
    {
        public string Destino;
        public WorldScene Cena;
        /// <summary>
        /// Runs the tour again with the stored destination, so this tour ends with a warp.
        /// </summary>
        public void RepetirPasseio() => Cena.RunWindowTour(Destino);
    }

    /// <summary>Janelas do passeio, na ordem de RunWindowTour; ao fim vai para o destino seguinte.</summary>
    private sealed class JanelasDoPasseio
    {
        public WorldScene Cena;
        public string Destino;
        public void AlternarInventario() => Cena.ToggleInventory();
        public void AlternarHabilidades() => Cena.ToggleSkills();
        public void AlternarPersonagem() => Cena.ToggleCharacter();
        public void AlternarGrupo() => Cena.ToggleParty();
        public void AlternarGuilda() => Cena.ToggleGuild();
        public void AlternarAmigos() => Cena.ToggleFriends();
        public void AlternarCorreio() => Cena.ToggleMail();
        public void AlternarMissoes() => Cena.ToggleQuests();
        public void AlternarConquistas() => Cena.ToggleAchievements();
        public void AlternarCarrinho() => Cena.ToggleCart();
        public void AlternarMapaMundi() => Cena.ToggleWorldMap();
        public void AlternarCompanheiro() => Cena.ToggleCompanion();
        public void AlternarAjuda() => Cena.ToggleHelp();
        public void AlternarConfiguracoes() => Cena.ToggleSettings();
        public void AbrirMenuDoJogo() => Cena.OpenGameMenu();
        public void TeleportarAoDestino() => Cena.EnviarChat("@warp " + Destino + " 0 0");
    }

    /// <summary>Um passo do passeio: anota a janela e abre.</summary>
    private sealed class PassoDoPasseio
    {
        public Action AbrirJanela;
        public string NomeDaJanela;
        public void AnotarEAbrirJanela()
        {
            Log.Info("[janelas] " + NomeDaJanela);
            AbrirJanela?.Invoke();
        }
    }

    /// <summary>Despejo de texturas agendado para alguns segundos depois de entrar.</summary>
    private sealed class DespejoAgendado
    {
        public WorldScene Cena;
        public double Segundos;
        public void Despejar() => Cena.DespejarTexturas($"{Segundos:0}s");
    }

    /// <summary>Troca de mapa agendada ("mapa@segundos").</summary>
    private sealed class TrocaDeMapaAgendada
    {
        public WorldScene Cena;
        /// <summary>
        /// Only element 0, the map name, is read here.
        /// </summary>
        public string[] MapaESegundos;
        public void TeleportarAoMapa() => Cena.EnviarChat("@warp " + MapaESegundos[0] + " 0 0");
    }

    /// <summary>Conversa automática com o segundo NPC, depois do primeiro.</summary>
    private sealed class ConversaComSegundoNpc
    {
        public WorldScene Cena;
        public string NpcNome, Mapa;
        public void FalarComSegundoNpc()
        {
            // These are static test fields; only the timer belongs to the scene instance. One
            // second after this call the scene's own countdown takes over.
            TestNpcNome = NpcNome;
            TestTalkMapa = Mapa;
            AutoTalk = true;
            Cena.tempoAteFalarComNpc = 1;
        }
    }

    /// <summary>Teste da loja do NPC: escolhe comprar e, depois de fechar, fala com ele de novo.</summary>
    private sealed class TesteDaLojaDoNpc
    {
        public uint NpcId;
        /// <summary>
        /// Passes this object's NpcId and 0 to SelectDealType.
        /// </summary>
        public void EscolherCompra() => SelectDealType(NpcId, 0);
        /// <summary>
        /// Sends NpcId followed by the byte 1 in a 7-byte packet: 2 + 4 + 1.
        /// </summary>
        public void FalarComNpcDeNovo() => GameClient.Instance.Map?.Send(new PacketWriter(0x0090, 7).U32(NpcId).U8(1), false);
    }

    /// <summary>Pedido de trilha do /andarat: calcula fora da thread principal e devolve na cena.</summary>
    private sealed class PedidoDeTrilha
    {
        public WorldScene Cena;
        public Gat GradeDoMapa;
        public int OrigemX, OrigemY, Sequencia;
        public Vector2I Destino;
        public bool Voando;
        /// <summary>
        /// Uses only the fields copied into this object, not the scene. 1000 and 400000 are passed
        /// to PathFinder.Find as they are.
        /// </summary>
        public List<Vector2I> CalcularTrilha() => PathFinder.Find(GradeDoMapa, OrigemX, OrigemY, Destino.X, Destino.Y, 1000, 400000, Voando);
        /// <summary>
        /// The task runs off the main thread. CallDeferred hands the result back to the scene on
        /// the main thread, together with Sequencia and Destino.
        /// </summary>
        public void DevolverTrilhaNaCena(Task<List<Vector2I>> tarefa) => Callable.From(() => Cena.TrilhaCalculada(tarefa, Sequencia, Destino)).CallDeferred();
    }

    private sealed partial class Lambdas
    {
        /// <summary>Guild.RequestInfo: pede as páginas da guilda.</summary>
        internal void PedirPaginasDaGuilda() => RequestGuildPages();

        /// <summary>Guild.SubirSkill e SkillBook.UpgradeSkill: sobe um nível da habilidade.</summary>
        internal void SubirSkillDaGuilda(int skillId) => SubirSkill(skillId);

        /// <summary>
        /// Same call as SubirSkillDaGuilda.
        /// </summary>
        internal void SubirNivelDaSkill(int skillId) => SubirSkill(skillId);

        /// <summary>Inventory.DesequiparTudo: tira cada item equipado.</summary>
        internal void DesequiparTudo()
        {
            // The equipped items are copied first, so the loop does not depend on Items staying
            // unchanged while items are unequipped.
            foreach (InvItem item in Inventory.Items.Values.Where(i => i.IsEquipped).ToList())
                UnequipItem(item);
        }

        /// <summary>Fecha a loja do NPC.</summary>
        internal void FecharLojaDoNpc() => Send2516Request();

        /// <summary>Guild.PedirSkills: pede a página de habilidades da guilda.</summary>
        internal void PedirSkillsDaGuilda() => GameClient.Instance.Map?.Send(new PacketWriter(335, 6).U32(3u), false);

        /// <summary>Cancelar a escolha de habilidade da guilda: nada a enviar.</summary>
        internal void CancelarSkillsDaGuilda()
        {
        }
    }

    /// <summary>Procura no inventário um item de certo id.</summary>
    private sealed class ProcuraDeItem
    {
        public int IdDoItem;
        /// <summary>
        /// Matches by ItemId, so any stack of that id qualifies.
        /// </summary>
        public bool EhOItemProcurado(InvItem item) => item.ItemId == IdDoItem;
    }
}
