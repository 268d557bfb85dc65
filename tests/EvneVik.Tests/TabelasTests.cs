/*
 * Runs the client's Lua tables, its skill table and the translator against files in one temporary
 * folder. The static constructor points ClientConfig and Translator at that folder and seeds a
 * translation cache before any test runs. Rodar writes a script there and has ClientData execute
 * it, and the tests then query ClientData, ItemTables and SkillDb. A hand-built Lua 5.1 chunk
 * checks the interpreter directly, and a one-shot loopback HTTP listener stands in for the
 * translation service.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using EvneVik.Core;
using EvneVik.Data;
using EvneVik.Lua;
using Xunit;

namespace EvneVik.Tests;

/// <summary>Tabelas Lua do cliente, habilidades e traducao; as tabelas e o cache ficam numa pasta de sistema temporaria.</summary>
[Collection("Estado do jogo")]
public class TabelasTests
{
    /// <summary>
    /// Created once per test run; every script, the seeded cache and the saved cache live here.
    /// </summary>
    static readonly string Pasta = Directory.CreateTempSubdirectory("evnevik").FullName;

    /// <summary>
    /// Both folders must be set before any test reads them, and the cache file seeds Sword and
    /// Apple for the translator test.
    /// </summary>
    static TabelasTests()
    {
        ClientConfig.SystemFolder = Pasta;
        Translator.Pasta = Pasta;
        File.WriteAllText(Path.Combine(Pasta, "traducoes_pt.json"), """{"Sword":"Espada","Apple":"Maca"}""");
    }

    /// <summary>
    /// The script is written as Latin-1, so a character such as the one in metodo.lub reaches the
    /// reader as a single byte.
    /// </summary>
    static void Rodar(string nome, string lua)
    {
        File.WriteAllText(Path.Combine(Pasta, nome), lua, Encoding.Latin1);
        ClientData.RunTable(nome, null);
    }

    /// <summary>
    /// Packs one 32-bit instruction: opcode in the low 6 bits, A from bit 6, C from bit 14 and B
    /// from bit 23. For example, Abc(10, 0, 1, 1) = 10 + 16384 + 8388608 = 8405002.
    /// </summary>
    static uint Abc(int op, int a, int b, int c) => (uint)(op | a << 6 | c << 14 | b << 23);
    /// <summary>
    /// Same layout with one Bx field from bit 14, so ABx(1, 1, 3) = 1 + 64 + 49152 = 49217.
    /// </summary>
    static uint ABx(int op, int a, int bx) => (uint)(op | a << 6 | bx << 14);
    const int K = 0x100;

    /// <summary>Bytecode Lua 5.1 de: T = { "a", x = 5 }; T.n = F(2)</summary>
    static byte[] Trecho() => Dados.Of(w =>
    {
        w.Write("\u001bLua"u8); w.B(0x51, 0, 1, 4, 4, 4, 8, 0);
        w.I(0, 0, 0); w.B(0, 0, 2, 4);   // sem nome, linhas, upvalues, parametros, vararg, pilha
        uint[] codigo =
        {
            Abc(10, 0, 1, 1), ABx(1, 1, 0), Abc(9, 0, K | 1, K | 2), Abc(34, 0, 1, 1),
            ABx(5, 1, 3), ABx(1, 2, 4), Abc(28, 1, 2, 2), Abc(9, 0, K | 5, 1), ABx(7, 0, 6), Abc(30, 0, 1, 0),
        };
        w.I(codigo.Length); foreach (uint c in codigo) w.Write(c);
        object[] k = { "a", "x", 5.0, "F", 2.0, "n", "T" };
        w.I(k.Length);
        foreach (object c in k)
            if (c is string s) { w.B(4); w.I(s.Length + 1); w.Nome(s, s.Length + 1); }
            else { w.B(3); w.Write((double)c); }
        w.I(0, 0, 0, 0);   // funcoes, linhas, locais, nomes de upvalues
    });

    [Fact]
    public void Lua51_RodaBytecodeComNativa()
    {
        var vm = new Lua51();
        vm.Basico();
        // The native multiplies its first argument by 10, so F(2) in the chunk yields the 20.0
        // checked for T.n.
        vm.G["F"] = new Lua51.Nativa(a => [Lua51.ComoNumero(a[0]) * 10]);
        var f = vm.Carregar(Trecho());
        vm.Chamar(f);
        var t = Assert.IsType<Lua51.Tabela>(vm.G["T"]);
        Assert.Equal(new object[] { "a", 5.0, 20.0 }, new[] { t[1], t["x"], t["n"] });
        vm.Passos = Lua51.LimitePassos;
        Assert.Throws<LuaException>(() => vm.Chamar(f));   // nativas demais
    }

    /// <summary>
    /// The signature takes indexes 0 to 3, so index 4 is the 0x51 byte and index 10 is the 8
    /// written after it in Trecho.
    /// </summary>
    [Theory, InlineData(4, 0x52), InlineData(10, 4)]   // Lua 5.2 / numero de 4 bytes
    public void Lua51_RecusaOutroBytecode(int pos, byte valor)
    {
        var vm = new Lua51();
        vm.Basico();
        Assert.Throws<LuaException>(() => vm.Carregar(Trecho().Troca(pos, valor)));
    }

    [Fact]
    public void ClientData_RodaAsTabelasDaPastaDeSistema()
    {
        // %d takes the value and %% gives a literal percent sign. Id 9, absent from NameTable_VAR,
        // falls back to generated text, while id 0 gives null.
        Rodar("opcoes_nome.lub", "NameTable_VAR = { [1] = \"MaxHP + %d\", [2] = \"ATK %d%%\" }\nAccAnimado = { [5] = true }");
        Assert.Equal(("MaxHP + 50", "ATK 5%", "Opcao 9: 3"), (ClientData.OpcaoAleatoria(1, 50), ClientData.OpcaoAleatoria(2, 5), ClientData.OpcaoAleatoria(9, 3)));
        Assert.Null(ClientData.OpcaoAleatoria(0, 3));
        Assert.Equal((true, false), (ClientData.AcessorioAnimado(5), ClientData.AcessorioAnimado(6)));
        Rodar("classes_id.lub", "JTtbl = { JT_NOVICE = 0, JT_KNIGHT = 7 }");
        // JobSpriteName(7) resolves through JT_KNIGHT = 7 from the previous script, so these two
        // Rodar calls must run in this order.
        Rodar("classes_jogador.lub", "JobNameTable = { [JOBID.JT_KNIGHT] = \"knight\" }   -- JOBID e o JTtbl");
        Assert.Equal("knight", ClientData.JobSpriteName(7));
        Rodar("armas.lub", "WeaponNameTable = { [1] = \"_dagger\" }\nExpansion_Weapon_IDs = { [300] = 1 }");
        Assert.Equal("_dagger", ItemTables.WeaponName(300));   // pelo par da expansao
        Assert.Null(ItemTables.WeaponName(301));
        // a chamada com ':' passa a tabela; um caractere Latin-1 fora de string nao trava a leitura
        Assert.True(Task.Run(() => Rodar("metodo.lub", "T = { 7, 8, getn = table.getn }\nN = T:getn()\n\u00b7 = 1")).Wait(5000));
        Assert.Equal(2.0, ClientData.Lua.Globals["N"]);
        Rodar("formatos.lub", "F = string.format(\"%03d|%.2f|%-3s|\", 7, 1.5, \"a\") .. string.rep(\"a\", -1)");
        Assert.Equal("007|1.50|a  |", ClientData.Lua.Globals["F"]);
    }

    [Fact]
    public void SkillDb_LeHabilidadesDaTabela()
    {
        Rodar("habilidades_info.lub", """
            SKID = { SM_SWORD = 2, SM_TWOHAND = 3, SM_BASH = 5, SM_BASH2_FOGO = 700 }
            JOB_INHERIT_LIST = { [1] = 0, [7] = 1 }
            SKILL_INFO_LIST = {
              [SKID.SM_BASH] = { "SM_BASH", SkillName = "Bash", MaxLv = 10, SpAmount = { 8, 8, 15 }, AttackRange = { 1, 2 },
                _NeedSkillList = { { SKID.SM_SWORD, 1 } }, NeedSkillList = { [7] = { { SKID.SM_TWOHAND, 2 } } } },
              [9001] = { "EV_GOLPE", SkillName = "Golpe do Paraiso", SkillScale = { [1] = { x = 2, y = 3 } } },
            }
            SKILL_DESCRIPT = { [9001] = { "Ataca em circulo", "Custa 5 SP" } }
            """);
        Assert.Equal(new[] { 0, 1, 7 }, SkillDb.JobChain(7));
        Assert.Equal(new[] { (3, 2) }, SkillDb.PreRequisitos(5, 7));   // a lista da classe mais nova da linha
        Assert.Equal(new[] { (2, 1) }, SkillDb.PreRequisitos(5, 1));   // sem ela, _NeedSkillList
        // SpCost(5, 3) is the third SpAmount entry, 15, and level 4, past the list, gives 0. The
        // test expects Range at level 9, past both AttackRange entries, to be 2, and Scale(9001,
        // 0) to be the y of the first SkillScale entry, 3.
        Assert.Equal((10, 15, 0, 2, 3), (SkillDb.MaxLevel(5), SkillDb.SpCost(5, 3), SkillDb.SpCost(5, 4), SkillDb.Range(5, 9), SkillDb.Scale(9001, 0)));
        Assert.Equal(("SM_BASH", "Golpe do Paraíso", "Skill 42"), (SkillDb.AegisName(5), SkillDb.Name(9001), SkillDb.Name(42)));   // as nossas so acentuam
        Assert.Equal("Ataca em círculo\nCusta 5 SP", SkillDb.Description(9001));
        Assert.Equal(("Bash", null), (SkillDb.NomeDoGrito(700), SkillDb.NomeDoGrito(701)));   // pelo prefixo sem os digitos
    }

    /// <summary>O serviço de tradução de teste: atende um pedido HTTP com <paramref name="corpo"/> e devolve a linha do pedido.</summary>
    internal static async Task<string> ResponderUmPedido(TcpListener l, byte[] corpo)
    {
        // Gives up after five seconds if the translator never connects.
        using var c = await l.AcceptTcpClientAsync().WaitAsync(TimeSpan.FromSeconds(5));
        var s = c.GetStream();
        var r = new StreamReader(s);
        string pedido = r.ReadLine()!;
        while (r.ReadLine() is { Length: > 0 }) { }
        s.Write(Encoding.ASCII.GetBytes($"HTTP/1.1 200 OK\r\nContent-Type: application/json\r\nContent-Length: {corpo.Length}\r\nConnection: close\r\n\r\n"));
        s.Write(corpo);
        return pedido;
    }

    [Fact]
    public async Task Translator_UsaOCacheEPedeAoServicoOQueFalta()
    {
        Assert.Equal("Espada", Translator.Get("Sword", Translator.Source.Item));
        Translator.Nosso("Apple");
        // After Nosso, Apple comes back untranslated even though the cache holds an entry for it.
        // A chat text made only of digits also returns unchanged.
        Assert.Equal(("Apple", "123"), (Translator.Get("Apple", Translator.Source.Item), Translator.Get("123", Translator.Source.Chat)));

        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        // Only the host of the default address is swapped for the loopback port, so the path and
        // query checked below are the ones the translator builds.
        Translator.Servico = SemServicoDeTraducao.Padrao.Replace("https://translate.googleapis.com", $"http://127.0.0.1:{((IPEndPoint)l.LocalEndpoint).Port}");   // o serviço padrão
        var pronto = new TaskCompletionSource<string>();
        Translator.Translate("Good day", Translator.Source.Chat, pronto.SetResult);
        // The reply holds segment pairs, and the expected result joins the first item of each:
        // "Bom " + "dia".
        string pedido = await ResponderUmPedido(l, """[[["Bom ","Good "],["dia","day"]]]"""u8.ToArray());
        l.Stop();
        Translator.Servico = "";
        Assert.Equal("Bom dia", await pronto.Task.WaitAsync(TimeSpan.FromSeconds(5)));
        Assert.StartsWith("GET /translate_a/single?client=gtx&dt=t&sl=auto&tl=pt&q=Good%20day ", pedido);
        Translator.SaveCache();
        Assert.Contains("\"Good day\":\"Bom dia\"", File.ReadAllText(Path.Combine(Pasta, "traducoes_pt.json")));
    }
}
