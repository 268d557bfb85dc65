/*
 * Tests the static game-state classes that the windows read. Each test builds server packets with
 * Dados, feeds them to a parser, and checks the state left behind. The state is static and shared
 * with the other classes in the collection, so tests call Clear or reload first where a class
 * offers it.
 */
using System.Reflection;
using EvneVik.Data;
using EvneVik.Game;
using EvneVik.UI;
using Xunit;

namespace EvneVik.Tests;

/// <summary>As regras das janelas (mochila, armazem, troca, grupo, guilda, correio, missoes, habilidades,
/// mercado) sobre os pacotes que o servidor manda.</summary>
[Collection("Estado do jogo")]
public class RegrasTests
{
    /// <summary>
    /// The header is zeros of the given length, standing for the part of the packet before the list
    /// that the parsers skip.
    /// </summary>
    static byte[] Lista(int cabecalho, params Action<BinaryWriter>[] itens) => Dados.Of(w =>
    {
        w.Write(new byte[cabecalho]);
        foreach (var i in itens) i(w);
    });

    /// <summary>Item comum de 34 bytes: indice, id, tipo, quantidade, posicao, 4 cartas, validade, marcas.</summary>
    static Action<BinaryWriter> Comum(int indice, int id, int tipo, int qtd, int marcas) => w =>
    {
        w.H(indice); w.I(id); w.B(tipo); w.H(qtd); w.I(2, 0, 0, 0, 0, 0); w.B(marcas);
    };

    /// <summary>Equipamento de 68 bytes com a carta 4001 e a opcao (3, 10).</summary>
    static Action<BinaryWriter> Equipamento(int indice, int id, int tipo, int posicao, int refino, int marcas) => w =>
    {
        w.H(indice); w.I(id); w.B(tipo); w.I(posicao, 0, 4001, 0, 0, 0, 0); w.H(0, 0); w.B(1); w.H(3, 10); w.Write(new byte[21]); w.B(refino, 0, marcas);
    };

    static byte[] Recolhido(int indice, int id, int qtd, int falha) => Dados.Of(w =>
    {
        w.H(0x0B41, indice, qtd); w.I(id); w.Write(new byte[22]); w.B(0, falha); w.Write(new byte[36]);
    });

    [Fact]
    public void Inventory_LeAsListasEEmpilhaORecolhido()
    {
        Inventory.Clear();
        Inventory.ParseNormalList(Lista(5, Comum(2, 501, 0, 7, 3), Comum(3, 1750, 10, 99, 0)));
        Inventory.ParseEquipList(Lista(5, Equipamento(4, 1101, 5, 2, 7, 1), Equipamento(5, 9001, 4, 0, 0, 2)));
        var (pocao, flecha, espada) = (Inventory.Items[2], Inventory.Items[3], Inventory.Items[4]);
        // Marks 3 set both Identified and Favorito, while the arrows with marks 0 stay
        // unidentified.
        Assert.Equal((2, 0, true, true, ItemTab.Items), (pocao.Location, pocao.WearState, pocao.Identified, pocao.Favorito, pocao.Tab));
        Assert.Equal((32768, false), (flecha.Location, flecha.Identified));   // municao fica na posicao 0x8000
        Assert.Equal((2, 7, 4001, (3, 10), ItemTab.Equip), (espada.Location, espada.Refine, espada.Cards[0], espada.Opcoes[0], espada.Tab));
        Assert.False(Inventory.Items.ContainsKey(5));   // ovo de pet danificado fica de fora
        // Same index and same item: the amount stacks 7 + 3 = 10 on the existing object.
        Assert.Same(pocao, Inventory.Pickup(Recolhido(2, 501, 3, 0)));
        // A nonzero failure byte returns null and adds nothing.
        Assert.Null(Inventory.Pickup(Recolhido(6, 502, 1, 1)));
        Assert.Equal(2, Inventory.Pickup(Recolhido(3, 502, 2, 0)).Amount);   // outro item no indice: troca
        Assert.Equal((10, 0), (Inventory.CountOf(501), Inventory.CountOf(1750)));
        // Removing all 10 takes the entry out of the inventory.
        Inventory.Remove(2, 10);
        Assert.Null(Inventory.FindByItemId(501));
    }

    static byte[] Guardado(int indice, int qtd, int id) => Dados.Of(w => { w.H(0x0A0A, indice); w.I(qtd, id); w.B(10, 1, 0); w.Write(new byte[43]); });

    [Fact]
    public void Storage_AbreEmpilhaERetira()
    {
        Storage.Clear();
        // Count 1 and maximum 300.
        Storage.ParseInfo(Dados.Of(w => w.H(0x00F2, 1, 300)));
        Assert.Equal((true, 1, 300), (Storage.IsOpen, Storage.Count, Storage.MaxCount));
        Storage.ParseAdd(Guardado(1, 5, 1750));
        // The same index stacks 5 + 3 = 8.
        Storage.ParseAdd(Guardado(1, 3, 1750));
        Assert.Equal((8, 32768), (Storage.Items[1].Amount, Storage.Items[1].Location));
        // Deleting 5 of 8 leaves 3, and deleting the last 3 removes the entry.
        Storage.ParseDelete(Dados.Of(w => { w.H(0x00F6, 1); w.I(5); }));
        Assert.Equal(3, Storage.Items[1].Amount);
        Storage.ParseDelete(Dados.Of(w => { w.H(0x00F6, 1); w.I(3); }));
        Assert.Empty(Storage.Items);
        Storage.ServerClosed();
        Assert.False(Storage.IsOpen);
    }

    /// <summary>
    /// Reason 0 is an accept and 1 is a refusal.
    /// </summary>
    static byte[] Aceite(int razao) => Dados.Of(w => { w.H(0x00EA, 2); w.B(razao); });
    static byte[] DoOutro(int id, int qtd) => Dados.Of(w => { w.H(0x0A09); w.I(id); w.B(5); w.I(qtd); w.B(1, 0); w.I(4001); w.Write(new byte[37]); w.I(2); w.H(0); w.B(7, 0); });

    [Fact]
    public void Trade_MoveSoOQueOServidorAceita()
    {
        Inventory.Clear();
        Inventory.Items[2] = new InvItem { Index = 2, ItemId = 501, Amount = 7 };
        Trade.Begin("Fulano", 50);
        Trade.MarkPending(Inventory.Items[2], 3);
        // The accepted 3 move to Mine and come off the inventory, taking it from 7 to 4.
        Assert.Equal(0, Trade.ParseAddAck(Aceite(0)));
        Assert.Equal(0, Trade.ParseAddAck(Aceite(0)));   // sem pedido pendente nada muda
        Trade.MarkPending(Inventory.Items[2], 4);
        Assert.Equal(1, Trade.ParseAddAck(Aceite(1)));   // recusado: o item fica
        Assert.Equal((501, 3, 4), (Trade.Mine.Single().ItemId, Trade.Mine.Single().Amount, Inventory.Items[2].Amount));
        // Item id 0 carries zeny, so amount 1000 goes to TheirZeny rather than Theirs.
        Trade.ParseTheirItem(DoOutro(0, 1000));
        Trade.ParseTheirItem(DoOutro(1101, 1));
        var it = Trade.Theirs.Single().Item;
        Assert.Equal((1000L, 1101, 1, 7, 4001, 2, true), (Trade.TheirZeny, it.ItemId, it.Amount, it.Refine, it.Cards[0], it.Location, it.Identified));
        // The last byte, 1, marks the other side as locked, and MyLocked stays false.
        Trade.ParseLock([0xEC, 0, 1]);
        Assert.Equal((false, true), (Trade.MyLocked, Trade.TheirLocked));
        Trade.End();
        Assert.False(Trade.IsOpen);
    }

    static Action<BinaryWriter> Membro(int aid, string nome, int lider, int offline) => w =>
    {
        w.I(aid, 0); w.Nome(nome, 24); w.Nome("prontera", 16); w.B(lider, offline); w.H(7, 99);
    };

    [Fact]
    public void Party_OrdenaPassaALiderancaESaiDoGrupo()
    {
        Session.AccountId = 100;
        // The member whose account is 100, the Session.AccountId, is "Eu". Ana, with leader byte
        // 0, is the leader, and Bia is offline.
        Party.ParseList(Lista(4, w => w.Nome("Grupo", 24), Membro(200, "Ana", 0, 0), Membro(300, "Bia", 1, 1), Membro(400, "Caio", 1, 0), Membro(100, "Eu", 1, 0)));
        Assert.Equal(new[] { "Eu", "Ana", "Caio", "Bia" }, Party.Ordered.Select(m => m.Name));   // eu, o lider, os online, o resto
        Assert.False(Party.IAmLeader);
        // 0x07FC names 200 as the old leader and 100 as the new one.
        Party.ParseLeader(Dados.Of(w => { w.H(0x07FC); w.I(200, 100); }));
        Assert.Equal((true, false), (Party.IAmLeader, Party.Members[200].Leader));
        Party.ParseOptions(Dados.Of(w => { w.H(0x07D8); w.I(1); w.B(1, 0); }));
        Assert.Equal("Experiencia dividida - itens no rodizio", Party.RegrasTexto());
        byte[] Saiu(int aid, string nome) => Dados.Of(w => { w.H(0x0105); w.I(aid); w.Nome(nome, 24); w.B(0); });
        Assert.Equal("Ana", Party.ParseDelete(Saiu(200, "Ana")));
        Assert.Equal(3, Party.Members.Count);
        // When the removed account is our own, the whole party is cleared.
        Party.ParseDelete(Saiu(100, "Eu"));   // eu saio: o grupo acaba
        Assert.Equal((false, ""), (Party.InParty, Party.Name));
    }

    static Action<BinaryWriter> MembroGuilda(int cid, bool online, int cargo, int nivel, string nome) => w =>
    {
        w.I(cid + 1000, cid); w.H(0, 0, 0, 4, nivel); w.I(0, online ? 1 : 0, cargo, 0); w.Nome(nome, 24);
    };

    /// <summary>
    /// With these values, Guild reads CanInvite as true and CanExpel as false.
    /// </summary>
    static byte[] Guilda(int id) => Dados.Of(w => { w.H(0x02F7); w.I(id, 0, 0x01); w.B(0); w.I(0); w.Nome("Os Bravos", 24); w.I(5); });

    [Fact]
    public void Guild_LeMembrosCargosECastelos()
    {
        Guild.Clear();
        Guild.ParseGdid(Guilda(9));
        Assert.Equal((9u, "Os Bravos", 5u, true, false), (Guild.Id, Guild.Name, Guild.MasterCid, Guild.CanInvite, Guild.CanExpel));
        Guild.ParseMembers(Lista(4, MembroGuilda(1, true, 2, 50, "Ana"), MembroGuilda(2, false, 0, 99, "Bia"), MembroGuilda(3, true, 2, 90, "Caio"), MembroGuilda(4, true, 1, 10, "Davi")));
        // Online members come first, then lower position, then higher level: Davi (1), Caio (2,
        // 90), Ana (2, 50), and finally the offline Bia.
        Assert.Equal(new[] { "Davi", "Caio", "Ana", "Bia" }, Guild.Ordered.Select(m => m.Name));   // online, cargo, nivel
        Guild.ParsePositions(Dados.Of(w => { w.H(0x0166, 32); w.I(3); w.Nome("Tesoureiro", 24); }));
        // A position without a name reads "Cargo n+1": position 2 gives "Cargo 3".
        Assert.Equal(("Lider", "Cargo 3", "Tesoureiro"), (Guild.PositionName(0), Guild.PositionName(2), Guild.PositionName(3)));
        // MembroGuilda writes account cid + 1000, so 1001 matches Ana (cid 1).
        Assert.False(Guild.ParseStatus(Dados.Of(w => { w.H(0x016D); w.I(1001, 1, 0); })).Online);
        // A second removal of the same cid returns null.
        Assert.Equal(("Ana", (string)null), (Guild.RemoveMember(1), Guild.RemoveMember(1)));
        Guild.ParseGdid(Guilda(10));   // outra guilda: os membros saem
        Assert.Empty(Guild.Members);
        Assert.Equal(("Neuschwanstein", "Al De Baran"), Guild.NomeCastelo(6));
        // An unknown castle falls back to "Castelo n" with an empty town.
        Assert.Equal(("Castelo 31", ""), Guild.NomeCastelo(31));
    }

    static Action<BinaryWriter> Carta(long id, int marcas, string titulo) => w =>
    {
        w.B(0); w.Write(id); w.B(0, marcas); w.Nome("Kafra", 24); w.I(3600); w.H(titulo.Length); w.Nome(titulo, titulo.Length);
    };

    [Fact]
    public void MsgStrings_TrocaAsMarcasPelasMensagens()
    {
        // Entries are split at '#', line breaks are dropped, and entry 0 is "zero".
        MsgStrings.Carregar("zero#\r\num#\nNivel %d alcancado#");
        // Formatar fills %d. With no placeholder it appends the argument after a space, and an
        // unknown id gives an empty string.
        Assert.Equal(("um", "", "Nivel 5 alcancado", "um x", ""), (MsgStrings.Get(1), MsgStrings.Get(9), MsgStrings.Formatar(2, "5"), MsgStrings.Formatar(1, "x"), MsgStrings.Formatar(9, "x")));
        Assert.Equal("um e Nivel 7 alcancado", MsgStrings.Resolver("<MSG>1</MSG> e <MSG>2<INFO>7</INFO></MSG>"));
    }

    [Fact]
    public void Mail_LeACartaEGuardaAoListarDeNovo()
    {
        MsgStrings.Carregar("zero#\num#");
        // The title "<MSG>1</MSG>" comes out of ParseList already resolved to "um".
        var lista = Lista(5, Carta(1, 6, "<MSG>1</MSG>"), Carta(2, 0, "Oi"));
        Mail.ParseList(lista);
        Assert.Equal(new[] { "um", "Oi" }, Mail.Inbox.Select(e => e.Title));
        Mail.ParseRead(Dados.Of(w => { w.H(0x09EB, 0); w.B(0); w.Write(1L); w.H(5); w.Write(500L); w.B(1); w.Nome("Corpo", 5); w.H(2); w.I(1101); w.B(1, 0); w.Write(new byte[52]); }));
        Mail.ParseList(lista);   // a lista de novo nao esquece o que ja foi lido
        var carta = Mail.Inbox[0];
        Assert.Equal((true, "Corpo", 500L, 1101, 2), (carta.Loaded, carta.Body, carta.Zeny, carta.Items.Single().ItemId, carta.Items.Single().Amount));
        // Only the zeny is cleared; the attached item keeps HasItems true.
        Mail.ClearedZeny(1);
        Assert.Equal((0L, false, true), (carta.Zeny, carta.HasZeny, carta.HasItems));
        Mail.Deleted(2);
        Assert.Single(Mail.Inbox);
    }

    [Fact]
    public void Quests_LeMissoesCacasETextos()
    {
        Quests.ParseAllV4(Lista(4, w => { w.I(1, 7001); w.B(1); w.I(0, 99); w.H(1); w.I(55, 56, 0, 1002); w.H(1, 99, 3, 10); w.Nome("Poring", 24); }));
        var caca = Quests.List[7001].Objectives.Single();
        Assert.Equal((true, 99L, 1002, 3, 10, "Poring"), (Quests.List[7001].Active, Quests.List[7001].EndTime, caca.MobId, caca.Killed, caca.Total, caca.MobName));
        // The pair 55, 56 matches the objective keys written in the list above, so killed becomes
        // 4.
        Quests.ParseHuntUpdateV4(Dados.Of(w => { w.H(0x0AFE, 0, 1); w.I(55, 56); w.H(10, 4); }));
        Assert.Equal(4, caca.Killed);
        var textos = new Dictionary<uint, QuestText>();
        // The quoted escapes survive, Description lines are joined with '\n', and the RewardEXP
        // string becomes 500. Entry 7002 has no Title, and only one text is kept.
        Quests.Carregar(textos, """
            [7001] = { Title = "Caca ao \"Poring\"", Description = { "Linha 1", "Linha 2" }, NpcPosX = 150, RewardEXP = "500",
              RewardItemList = { { ItemID = 501, ItemNum = 3 } } },
            [7002] = { Summary = "sem titulo" },
            """, true);
        var t = Assert.Single(textos).Value;
        Assert.Equal(("Caca ao \"Poring\"", "Linha 1\nLinha 2", 150, 500L, true), (t.Title, t.Description, t.NpcX, t.RewardExp, t.Nosso));
        Assert.Equal(new[] { (501, 3) }, t.RewardItems);
        // Turning tracking off also returns true. Only a sixth tracked quest is refused.
        Assert.All(Enumerable.Range(1, 5), i => Assert.True(Quests.AlternarAcompanhar((uint)i)));
        Assert.False(Quests.AlternarAcompanhar(6));   // no maximo 5
        Assert.True(Quests.AlternarAcompanhar(1));
        Assert.False(Quests.Acompanhando(1));
    }

    static Action<BinaryWriter> Habilidade(int id, int nivel) => w => { w.H(id); w.I(4); w.H(nivel, 8, 1); w.Nome("SM_BASH", 24); w.B(1); };

    [Fact]
    public void SkillBook_LeAListaELimitaONivelDeUso()
    {
        SkillBook.SetList(Lista(4, Habilidade(5, 10), Habilidade(6, 3)));
        var s = SkillBook.Skills[5];
        Assert.Equal((SkillTarget)4, s.Inf);
        Assert.Equal((10, 8, 1, "SM_BASH", true), (s.Level, s.Sp, s.Range, s.Aegis, s.Upgradable));
        // A chosen level of 20 is capped at the learned 10.
        SkillBook.NivelEscolhido[5] = 20;
        Assert.Equal(10, SkillBook.NivelDeUso(5));   // nunca acima do aprendido
        SkillBook.NivelEscolhido[5] = 3;
        // Skill 6, with no choice, uses its learned 3, and an unknown skill gives 0.
        Assert.Equal((3, 3, 0), (SkillBook.NivelDeUso(5), SkillBook.NivelDeUso(6), SkillBook.NivelDeUso(99)));
        SkillBook.StartCooldown(5, 60);
        // Right after a 60 cooldown starts, the remaining ratio is near 1, and a cooldown of 0
        // clears it.
        Assert.InRange(SkillBook.CooldownRatio(5), 0.99f, 1f);
        SkillBook.StartCooldown(5, 0);
        Assert.Equal(0f, SkillBook.CooldownRatio(5));
    }

    [Fact]
    public void ItemLink_CodificaEDecodificaOItemDoChat()
    {
        var it = new InvItem { ItemId = 1101, Refine = 7, Grade = 2, Cards = [4001, 0, 0, 0] };
        string codigo = ItemLink.Codigo(it);
        Assert.Equal("<ITEML>0000hL%07'02(00012x</ITEML>", codigo);
        // [7..^8] strips "<ITEML>" (7 characters) and "</ITEML>" (8 characters).
        var volta = ItemLink.DoLink("item:" + codigo[7..^8]);
        Assert.Equal((1101, 7, 2, 4001), (volta.ItemId, volta.Refine, volta.Grade, volta.Cards[0]));
        Assert.Null(ItemLink.DoLink("navi:prontera,1,1"));
        var encantado = ItemLink.Decodificar(ItemLink.Codigo(new InvItem { ItemId = 1101, Cards = [0, 0, 0, 4700] })[7..^8]);
        Assert.Equal([0, 0, 0, 4700], encantado.Cards);   // cada carta no seu encaixe
        // Five card pieces are one too many, so decoding fails.
        Assert.Null(ItemLink.Decodificar("0000hL" + string.Concat(Enumerable.Repeat("(000001", 5))));   // cinco cartas
        Assert.Equal("Veja [+7 Item 1101 (carregando...)] em [Prontera]",
            ItemLink.ParaTexto("Veja <ITEML>0000hL%07</ITEML> em <NAVI>[Prontera]<INFO>prontera,150,160,0</INFO></NAVI>"));
        Assert.Equal("[url=navi:prontera,150,160][color=red][Prontera][/color][/url]", ItemLink.NaviParaBbcode("<NAVI>[Prontera]<INFO>prontera,150,160,0</INFO></NAVI>", "red"));
    }

    /// <summary>
    /// Calls a private static method of MercadoWindow by name.
    /// </summary>
    static object Mercado(string nome, params object[] argumentos) =>
        typeof(MercadoWindow).GetMethod(nome, BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null, argumentos);

    [Fact]
    public void Mercado_LeAsCondicoesECobraATaxa()
    {
        string aviso = null;
        MercadoWindow.Avisar = m => aviso = m;
        // Text without the <MERC> prefix is not handled and returns false.
        Assert.False(MercadoWindow.Mensagem("ola"));
        Assert.True(MercadoWindow.Mensagem("<MERC>OK|Vendido"));
        Assert.Equal("Vendido", aviso);
        Assert.True(MercadoWindow.Mensagem("<MERC>C|10|7|20|3|15|2|5|3|0|0"));
        Assert.True(MercadoWindow.Mensagem("<MERC>C|50"));   // condicoes incompletas ficam de fora
        // Type 0 keeps 900 of 1000, a 10% fee.
        Assert.Equal((900L, 1000L), ((long)Mercado("Liquido", 1000L, 0), (long)Mercado("Liquido", 1000L, 2)));   // RMT nao paga taxa
        // The expected text uses the current culture's N0 format, just as the method under test
        // does.
        Assert.Equal($"{1234567:N0} Cash", Mercado("Preco", 1234567L, 1));
    }
}
