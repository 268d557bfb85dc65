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
    private sealed class ais
    {
        public Texture A;
        public string a, B, irk;
        public int b, irl, irm, irn = 1;
        public long irj;
    }

    /// <summary>Evolução de mascote: monstro alvo, ovo e itens pedidos.</summary>
    private sealed class ait
    {
        public int A, a;
        public List<(int, int)> iro = new();
    }

    /// <summary>O que o despejo de texturas acumula: texturas por RID e SubViewports.</summary>
    private struct anq
    {
        public Dictionary<Rid, ais> A;
        public List<(string, Vector2I)> jmv;
    }

    /// <summary>Canção de bardo/dançarina: quem toca, habilidade, efeito, marca, célula e validade.</summary>
    private sealed class aiz
    {
        public Entity A;
        public int B, iru, irv;
        public string a, irt;
        public double irw;
    }

    /// <summary>Habilidade de área em curso: quem usou, marca, início, fim, habilidade, posição e unidades no chão.</summary>
    private sealed class aja
    {
        public uint A;
        public string irx;
        public double iry, a;
        public int irz;
        public EffPos isa;
        public HashSet<uint> isb = new();
    }

    /// <summary>Peixe de enfeite da praia: entidade, pausa, velocidade, posição e destino.</summary>
    private sealed class PeixeDeEnfeite
    {
        public Entity A;
        public float a, isc = 1.5f;
        public Vector2 isd, ise;
    }

    /// <summary>IA do companheiro: alvo do dono e últimos ataque e seguida.</summary>
    private sealed class HomunAiState
    {
        public uint OwnerTarget;
        public double LastAttackMs, LastFollowMs;
    }

    private struct MatLaser { public Color A; }

    private struct ScanCamposAc
    {
        public int Mask;
        public List<(int, string)> Candidatos;
    }

    /// <summary>Volta do passeio pelas janelas: depois da primeira volta, repete indo para o próximo destino.</summary>
    private sealed class aji
    {
        public string jet;
        public WorldScene jeu;
        public void A() => jeu.RunWindowTour(jet);
    }

    /// <summary>Janelas do passeio, na ordem de RunWindowTour; ao fim vai para o destino seguinte.</summary>
    private sealed class ajj
    {
        public WorldScene jev;
        public string jew;
        public void A() => jev.ToggleInventory();
        public void a() => jev.ToggleSkills();
        public void B() => jev.ToggleCharacter();
        public void b() => jev.ToggleParty();
        public void C() => jev.ToggleGuild();
        public void c() => jev.ToggleFriends();
        public void D() => jev.ToggleMail();
        public void d() => jev.ToggleQuests();
        public void E() => jev.ToggleAchievements();
        public void e() => jev.ToggleCart();
        public void F() => jev.ToggleWorldMap();
        public void f() => jev.ToggleCompanion();
        public void G() => jev.ToggleHelp();
        public void g() => jev.ToggleSettings();
        public void H() => jev.OpenGameMenu();
        public void h() => jev.EnviarChat("@warp " + jew + " 0 0");
    }

    /// <summary>Um passo do passeio: anota a janela e abre.</summary>
    private sealed class ajk
    {
        public Action jex;
        public string jey;
        public void A()
        {
            Log.Info("[janelas] " + jey);
            jex?.Invoke();
        }
    }

    /// <summary>Despejo de texturas agendado para alguns segundos depois de entrar.</summary>
    private sealed class alo
    {
        public WorldScene jiy;
        public double jix;
        public void A() => jiy.DespejarTexturas($"{jix:0}s");
    }

    /// <summary>Troca de mapa agendada ("mapa@segundos").</summary>
    private sealed class alp
    {
        public WorldScene jja;
        public string[] jiz;
        public void A() => jja.EnviarChat("@warp " + jiz[0] + " 0 0");
    }

    /// <summary>Conversa automática com o segundo NPC, depois do primeiro.</summary>
    private sealed class amh
    {
        public WorldScene jko;
        public string jkn, a;
        public void A()
        {
            TestNpcNome = jkn;
            TestTalkMapa = a;
            AutoTalk = true;
            jko.iez = 1;
        }
    }

    /// <summary>Teste da loja do NPC: escolhe comprar e, depois de fechar, fala com ele de novo.</summary>
    private sealed class ami
    {
        public uint jkp;
        public void A() => SelectDealType(jkp, 0);
        public void a() => GameClient.Instance.Map?.Send(new PacketWriter(0x0090, 7).U32(jkp).U8(1), false);
    }

    /// <summary>Pedido de trilha do /andarat: calcula fora da thread principal e devolve na cena.</summary>
    private sealed class amj
    {
        public WorldScene jku;
        public Gat jkq;
        public int jkr, a, B;
        public Vector2I jks;
        public bool jkt;
        public List<Vector2I> A() => PathFinder.Find(jkq, jkr, a, jks.X, jks.Y, 1000, 400000, jkt);
        public void A(Task<List<Vector2I>> tarefa) => Callable.From(() => jku.TrilhaCalculada(tarefa, B, jks)).CallDeferred();
    }

    private sealed partial class ajd
    {
        /// <summary>Guild.RequestInfo: pede as páginas da guilda.</summary>
        internal void m() => RequestGuildPages();

        /// <summary>Guild.SubirSkill e SkillBook.UpgradeSkill: sobe um nível da habilidade.</summary>
        internal void m(int skillId) => E(skillId);

        internal void N(int skillId) => E(skillId);

        /// <summary>Inventory.DesequiparTudo: tira cada item equipado.</summary>
        internal void N()
        {
            foreach (InvItem item in Inventory.Items.Values.Where(i => i.IsEquipped).ToList())
                UnequipItem(item);
        }

        /// <summary>Fecha a loja do NPC.</summary>
        internal void n() => Send2516Request();

        /// <summary>Guild.PedirSkills: pede a página de habilidades da guilda.</summary>
        internal void x() => GameClient.Instance.Map?.Send(new PacketWriter(335, 6).U32(3u), false);

        /// <summary>Cancelar a escolha de habilidade da guilda: nada a enviar.</summary>
        internal void Y()
        {
        }
    }

    /// <summary>Procura no inventário um item de certo id.</summary>
    private sealed class aku
    {
        public int jhg;
        public bool A(InvItem item) => item.ItemId == jhg;
    }
}
