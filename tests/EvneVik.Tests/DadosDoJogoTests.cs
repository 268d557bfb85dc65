using System.Text.Json;
using System.Text.RegularExpressions;
using EvneVik.Data;
using EvneVik.Effects;
using EvneVik.World;
using Xunit;

namespace EvneVik.Tests;

/// <summary>Os arquivos de 001_UI/data (res://data). Os leitores do jogo abrem cada um pelo FileAccess
/// (e alguns pelo Json) do Godot, que não roda fora do motor: aqui cada arquivo é lido com
/// System.Text.Json na forma que o seu leitor pede, com as classes do jogo onde elas não tocam no motor.</summary>
public class DadosDoJogoTests
{
    static JsonElement Ler(string arquivo)
    {
        var pasta = new DirectoryInfo(AppContext.BaseDirectory);
        while (!Directory.Exists(Path.Combine(pasta.FullName, "001_UI", "data"))) pasta = pasta.Parent!;
        using var doc = JsonDocument.Parse(File.ReadAllText(Path.Combine(pasta.FullName, "001_UI", "data", arquivo)));
        return doc.RootElement.Clone();
    }

    static readonly string[] TiposDoEffectManager =
        { "TRAIL", "QUAKE", "TILE", "BODY", "WEAPONGLOW", "QuadHorn", "STR", "CYLINDER", "2D", "3D", "SPR",
          "SPEEDLINES", "WAVE", "STREAKS", "RAYS", "WREATH", "SHEET", "RSM", "WATERFALL" };

    /// <summary>effects.json: cada efeito é uma lista de partes de um tipo que o EffectManager desenha, e as
    /// constantes, as unidades e os campos das habilidades levam a efeitos que existem.</summary>
    [Fact]
    public void Efeitos_TodaReferenciaLevaAUmEfeitoDesenhavel()
    {
        JsonElement raiz = Ler("effects/effects.json");
        var efeitos = raiz.GetProperty("effects").EnumerateObject()
            .ToDictionary(e => e.Name, e => e.Value.EnumerateArray().Select(p => new EffectDef(p)).ToList());
        Assert.All(efeitos.Values.SelectMany(l => l), d => Assert.Contains(d.Type, TiposDoEffectManager));

        var chaves = raiz.GetProperty("constants").EnumerateObject().Select(c => ((int)c.Value.GetDouble()).ToString())
            .Concat(raiz.GetProperty("units").EnumerateObject().Select(u => u.Value.GetString()!))
            .Concat(raiz.GetProperty("skills").EnumerateObject().SelectMany(s =>
                s.Value.EnumerateObject().SelectMany(campo => new SkillEffectDef(s.Value).Ids(campo.Name))));
        Assert.All(chaves, c => Assert.True(efeitos.ContainsKey(c), c));
        Assert.All(raiz.GetProperty("castSizes").EnumerateObject(), c => Assert.NotEmpty(c.Value.EnumerateArray()));
    }

    /// <summary>emotes_ro.json: quadro, ordem e comandos de cada emote; o comando chega sem a barra e um
    /// comando repetido ficaria com o primeiro emote (TryAdd).</summary>
    [Fact]
    public void Emotes_CadaComandoLevaAUmSoEmote()
    {
        var emotes = Ler("emotes_ro.json").GetProperty("emotes").EnumerateObject().ToList();
        Assert.All(emotes, e => { int.Parse(e.Name); e.Value.GetProperty("quadro").GetInt32(); e.Value.GetProperty("ordem").GetInt32(); });
        var comandos = emotes.SelectMany(e => e.Value.GetProperty("comandos").EnumerateArray().Select(c => c.GetString()!)).ToList();
        Assert.DoesNotContain(comandos, c => c.StartsWith('/'));
        Assert.Equal(comandos.Count, comandos.Distinct(StringComparer.OrdinalIgnoreCase).Count());
    }

    /// <summary>i18n: inglês e espanhol traduzem os mesmos textos, e cada tradução guarda os marcadores
    /// {n} do formato (o Lang.F com marcador faltando mostraria o texto errado).</summary>
    [Fact]
    public void Idiomas_MesmosTextosEMesmosMarcadores()
    {
        static HashSet<string> Marcas(string s) => Regex.Matches(s, @"\{\d+\}").Select(m => m.Value).ToHashSet();
        var en = Ler("i18n/en.json").EnumerateObject().ToDictionary(p => p.Name, p => p.Value.GetString()!);
        var es = Ler("i18n/es.json").EnumerateObject().ToDictionary(p => p.Name, p => p.Value.GetString()!);
        Assert.Equal(en.Keys.Order(), es.Keys.Order());
        Assert.All(en.Keys, pt => { Assert.Equal(Marcas(pt), Marcas(en[pt])); Assert.Equal(Marcas(pt), Marcas(es[pt])); });
    }

    /// <summary>encantamentos.json: os campos que Encantamentos.Carregar exige, e cada slot da ordem tem a sua tabela.</summary>
    [Fact]
    public void Encantamentos_CadaSlotDaOrdemTemTabela()
    {
        foreach (var grupo in Ler("encantamentos.json").EnumerateObject())
        {
            long.Parse(grupo.Name);
            JsonElement g = grupo.Value;
            g.GetProperty("refino").GetInt32(); g.GetProperty("grau").GetInt32();
            Assert.NotEmpty(g.GetProperty("alvos").EnumerateArray());
            var slots = g.GetProperty("slots").EnumerateObject().ToDictionary(s => int.Parse(s.Name), s => s.Value);
            Assert.All(g.GetProperty("ordem").EnumerateArray(), o => Assert.True(slots.ContainsKey(o.GetInt32())));
            Assert.All(slots.Values, s =>
            {
                s.GetProperty("chance").GetInt32();
                Assert.All(s.GetProperty("sorteio").EnumerateObject().SelectMany(p => p.Value.EnumerateArray()), p => { p[0].GetInt32(); p[1].GetInt32(); });
                _ = s.GetProperty("perfeitos").EnumerateArray().Concat(s.GetProperty("melhorias").EnumerateArray()).ToList();
            });
        }
    }

    /// <summary>laphine.json: sintese e upgrade (obrigatórios) e reforma com todos os campos que Laphine.Carrega lê.</summary>
    [Fact]
    public void Laphine_AsTresTabelasTemOsCamposLidos()
    {
        JsonElement raiz = Ler("laphine.json");
        static void Campos(JsonElement e, params string[] nomes) => Assert.All(nomes, n => Assert.True(e.TryGetProperty(n, out _), n));
        Assert.All(raiz.GetProperty("sintese").EnumerateObject(), s => Campos(s.Value, "precisa", "refMin", "refMax", "itens"));
        Assert.All(raiz.GetProperty("upgrade").EnumerateObject(), u => Campos(u.Value, "refMin", "refMax", "opcoes", "cartas", "alvos", "refino"));
        Assert.All(raiz.GetProperty("reforma").EnumerateObject().SelectMany(r => r.Value.EnumerateObject()),
            r => Campos(r.Value, "refMin", "refMax", "opcoes", "cartas", "vira", "refino", "limpa", "materiais"));
    }

    /// <summary>navegacao.json: as linhas têm as colunas que NavegacaoDb.Ler indexa.</summary>
    [Fact]
    public void Navegacao_LinhasComAsColunasLidas()
    {
        JsonElement raiz = Ler("navegacao.json");
        Assert.All(raiz.GetProperty("mobs").EnumerateArray(), m => Assert.NotEmpty(m[8].EnumerateArray()));
        Assert.All(raiz.GetProperty("npcs").EnumerateArray(), n => Assert.Equal(4, n.GetArrayLength()));
        Assert.All(raiz.GetProperty("portais").EnumerateArray(), p => Assert.Equal(4, p.GetArrayLength()));
        Assert.All(raiz.GetProperty("por_npc").EnumerateArray(), p => Assert.Equal(7, p.GetArrayLength()));
    }

    /// <summary>weather.json: cada peso tem o nome de um WeatherKind (outro nome cairia em Clear) e a última
    /// regra casa com qualquer mapa.</summary>
    [Fact]
    public void Clima_PesosSaoTemposDoJogo()
    {
        var regras = Ler("weather.json").GetProperty("rules").EnumerateArray().ToList();
        Assert.All(regras.SelectMany(r => r.GetProperty("weights").EnumerateObject()),
            w => Assert.True(Enum.TryParse(w.Name, true, out WeatherKind _), w.Name));
        Assert.Contains("", regras[^1].GetProperty("match").EnumerateArray().Select(m => m.GetString()));
    }

    /// <summary>armas_classes.json: só classes sem pasta de armas própria, cada uma levada a uma classe que tem.</summary>
    [Fact]
    public void ArmasDasClasses_LevamAUmaPastaQueExiste()
    {
        Assert.All(Ler("armas_classes.json").GetProperty("classes").EnumerateObject(), c =>
        {
            Assert.False(JobTables.SpriteName.ContainsKey(int.Parse(c.Name)), c.Name);
            Assert.True(JobTables.SpriteName.ContainsKey(c.Value.GetInt32()), c.Name);
        });
    }

    /// <summary>pet_evolucao.json: por pet, as evoluções com alvo, ovo e os pares (item, quantidade).</summary>
    [Fact]
    public void EvolucaoDePet_AlvoOvoEItens()
    {
        Assert.All(Ler("pet_evolucao.json").EnumerateObject().SelectMany(p => p.Value.EnumerateArray()), e =>
        {
            e.GetProperty("alvo").GetInt32(); e.GetProperty("ovo").GetInt32();
            Assert.All(e.GetProperty("itens").EnumerateArray(), i => Assert.Equal(2, i.GetArrayLength()));
        });
    }
}
