using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using Xunit;

namespace EvneVik.Tests;

/// <summary>
/// Os shaders que o jogo carrega de res://shaders/ (001_UI/shaders) contra o código que os usa. Nenhum
/// motor os compila aqui: confere os nomes lidos das fontes, que o Godot exige iguais.
/// </summary>
public class ShadersTests
{
    /// <summary>
    /// CallerFilePath is the test source path at build time, so 001_UI is found two folders up only
    /// while the sources stay where they were built.
    /// </summary>
    static string Jogo([CallerFilePath] string aqui = "") => Path.GetFullPath(Path.Combine(Path.GetDirectoryName(aqui)!, "..", "..", "001_UI"));

    static IEnumerable<string> Nomes(string texto, string padrao) => Regex.Matches(texto, padrao).Select(m => m.Groups[1].Value);

    /// <summary>Uniforms declarados num shader: (nome, instance?).</summary>
    static Dictionary<string, bool> Uniforms(string codigo) => Regex.Matches(codigo, @"(instance )?uniform\s+\w+\s+(\w+)")
        .GroupBy(m => m.Groups[2].Value).ToDictionary(g => g.Key, g => g.First().Groups[1].Success);

    static string Shader(string nome) => File.ReadAllText(Path.Combine(Jogo(), "shaders", nome + ".gdshader"));

    [Fact]
    public void CadaShaderCarregado_ExisteEDeclaraOsUniformsQueAClassePoe()
    {
        // Uma classe: os arquivos da mesma pasta com o mesmo nome antes do ponto (A.cs, A.Tick.cs, A.2.cs).
        var classes = Directory.EnumerateFiles(Path.Combine(Jogo(), "src"), "*.cs", SearchOption.AllDirectories)
            .GroupBy(f => Path.Combine(Path.GetDirectoryName(f)!, Path.GetFileName(f).Split('.')[0]));
        var todos = new HashSet<string>();
        foreach (var classe in classes)
        {
            // The files of one class are joined so a field declared in one file still resolves
            // where another file uses it.
            string texto = string.Concat(classe.Select(File.ReadAllText));
            var shaders = Nomes(texto, @"res://shaders/(\w+)\.gdshader").Distinct().ToList();
            // os do arquivo e os escritos no próprio código (céu, marcas no chão, muralha...)
            var declarados = shaders.Select(Shader).Append(texto).SelectMany(c => Uniforms(c)).GroupBy(u => u.Key)
                .ToDictionary(g => g.Key, g => g.Any(u => u.Value));
            // Field name to StringName literal, so SetShaderParameter(field, ...) resolves to the
            // uniform name.
            var campos = Regex.Matches(texto, @"\b(\w+) = new StringName\(""(\w+)""\)").GroupBy(m => m.Groups[1].Value)
                .ToDictionary(g => g.Key, g => g.First().Groups[2].Value);
            // The optional "...De(" matches names passed through a helper ending in De.
            var postos = Nomes(texto, @"SetShaderParameter\((?:[\w.]*De\()?""(\w+)""")
                .Concat(Nomes(texto, @"SetShaderParameter\((\w+),").Where(campos.ContainsKey).Select(c => campos[c]));
            foreach (string nome in postos)
                Assert.True(declarados.ContainsKey(nome), $"{classe.Key}: '{nome}' não está em {string.Join(", ", shaders)}");
            foreach (string nome in Nomes(texto, @"SetInstanceShaderParameter\((?:[\w.]*De\()?""(\w+)"""))
                Assert.True(declarados.GetValueOrDefault(nome), $"{classe.Key}: '{nome}' não é instance uniform");
            // WeatherSystem.Mat("res://shaders/X.gdshader", ("nome", valor), ...): cada nome no seu shader
            foreach (Match m in Regex.Matches(texto, @"Mat\(""res://shaders/(\w+)\.gdshader""([^\n]*)"))
                foreach (string nome in Nomes(m.Groups[2].Value, @"\(""(\w+)"","))
                    Assert.True(Uniforms(Shader(m.Groups[1].Value)).ContainsKey(nome), $"{m.Groups[1].Value}: '{nome}'");
            todos.UnionWith(shaders);
        }
        // The lower bound keeps the test from passing when the patterns find nothing.
        Assert.True(todos.Count >= 29, $"{todos.Count} shaders");
    }

    [Fact]
    public void CadaGlobal_EstaEmShaderGlobalsEOsShadersADeclaramNoTipoDele()
    {
        string projeto = File.ReadAllText(Path.Combine(Jogo(), "project.godot"));
        var tipos = Regex.Matches(projeto, @"^(\w+)=\{ ""type"": ""(\w+)""", RegexOptions.Multiline)
            .ToDictionary(m => m.Groups[1].Value, m => m.Groups[2].Value == "color" ? "vec4" : m.Groups[2].Value);
        foreach (string f in Directory.EnumerateFiles(Path.Combine(Jogo(), "src"), "*.cs", SearchOption.AllDirectories))
            foreach (string nome in Nomes(File.ReadAllText(f), @"GlobalShaderParameterSet\([\w.]*De\(""(\w+)""\)"))
                Assert.True(tipos.ContainsKey(nome), $"{f}: global '{nome}' fora do [shader_globals]");
        foreach (string f in Directory.EnumerateFiles(Path.Combine(Jogo(), "shaders"), "*.gdshader"))
        {
            string codigo = File.ReadAllText(f);
            foreach (Match m in Regex.Matches(codigo, @"global uniform (\w+) (\w+);"))
                Assert.Equal(tipos.GetValueOrDefault(m.Groups[2].Value), m.Groups[1].Value);
            if (codigo.Contains("instance uniform"))
                Assert.Contains("shader_type spatial;", codigo);   // o Godot só aceita instance uniform em spatial
        }
    }
}
