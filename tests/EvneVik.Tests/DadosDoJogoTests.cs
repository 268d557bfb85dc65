using System.Text.Json;
using EvneVik.Data;
using EvneVik.Effects;
using EvneVik.World;
using Xunit;

namespace EvneVik.Tests;

/// <summary>Os arquivos de 001_UI/data (res://data). Os leitores do jogo abrem cada um pelo FileAccess
/// (e alguns pelo Json) do Godot, que não roda fora do motor: aqui cada arquivo é lido com
/// System.Text.Json e conferido pelas classes do jogo que não tocam no motor (efeitos, clima, armas das classes).</summary>
public class DadosDoJogoTests
{
    static JsonElement Ler(string arquivo)
    {
        // Walks up from the build output to the folder that holds 001_UI/data.
        var pasta = new DirectoryInfo(AppContext.BaseDirectory);
        while (!Directory.Exists(Path.Combine(pasta.FullName, "001_UI", "data"))) pasta = pasta.Parent!;
        using var doc = JsonDocument.Parse(File.ReadAllText(Path.Combine(pasta.FullName, "001_UI", "data", arquivo)));
        // Cloned because the document is disposed on return.
        return doc.RootElement.Clone();
    }

    /// <summary>
    /// This list has to match the part types the EffectManager draws. A new type there must be
    /// added here too.
    /// </summary>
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

        // Constants are numbers turned into effect ids as integer strings, e.g. 12.0 becomes "12".
        var chaves = raiz.GetProperty("constants").EnumerateObject().Select(c => ((int)c.Value.GetDouble()).ToString())
            .Concat(raiz.GetProperty("units").EnumerateObject().Select(u => u.Value.GetString()!))
            .Concat(raiz.GetProperty("skills").EnumerateObject().SelectMany(s =>
                s.Value.EnumerateObject().SelectMany(campo => new SkillEffectDef(s.Value).Ids(campo.Name))));
        Assert.All(chaves, c => Assert.True(efeitos.ContainsKey(c), c));
        Assert.All(raiz.GetProperty("castSizes").EnumerateObject(), c => Assert.NotEmpty(c.Value.EnumerateArray()));
    }

    /// <summary>weather.json: cada peso tem o nome de um WeatherKind (outro nome cairia em Clear) e a última
    /// regra casa com qualquer mapa.</summary>
    [Fact]
    public void Clima_PesosSaoTemposDoJogo()
    {
        var regras = Ler("weather.json").GetProperty("rules").EnumerateArray().ToList();
        Assert.All(regras.SelectMany(r => r.GetProperty("weights").EnumerateObject()),
            w => Assert.True(Enum.TryParse(w.Name, true, out WeatherKind _), w.Name));
        // The last rule must have an empty match, so a map no earlier rule takes still lands on
        // one.
        Assert.Contains("", regras[^1].GetProperty("match").EnumerateArray().Select(m => m.GetString()));
    }

    /// <summary>armas_classes.json: só classes sem pasta de armas própria, cada uma levada a uma classe que tem.</summary>
    [Fact]
    public void ArmasDasClasses_LevamAUmaPastaQueExiste()
    {
        Assert.All(Ler("armas_classes.json").GetProperty("classes").EnumerateObject(), c =>
        {
            // The key is the class id as a decimal string, and it must not already have its own
            // sprite name.
            Assert.False(JobTables.SpriteName.ContainsKey(int.Parse(c.Name)), c.Name);
            Assert.True(JobTables.SpriteName.ContainsKey(c.Value.GetInt32()), c.Name);
        });
    }
}
