using System.Text.RegularExpressions;
using Xunit;

namespace EvneVik.Tests;

/// <summary>As cores que as janelas escrevem como texto.</summary>
public class CoresTests
{
    /// <summary>Cada cor escrita em <c>Color("...")</c>, <c>Cor("...")</c> ou <c>C("...")</c> no jogo é uma cor que
    /// o Godot lê (hex html ou nome): <c>new Color("")</c> lança, e o <c>_Draw</c> em que ela está para no meio.</summary>
    [Fact]
    public void CadaCorEscritaNoJogoEUmaCorQueOGodotLe()
    {
        var raiz = new DirectoryInfo(AppContext.BaseDirectory);
        while (!Directory.Exists(Path.Combine(raiz.FullName, "001_UI"))) raiz = raiz.Parent!;
        var literal = new Regex(@"\b(?:Color|Cor|C)\(""([^""]*)""\s*[,)]");
        int lidas = 0;
        var erradas = new List<string>();
        foreach (string arquivo in Directory.EnumerateFiles(Path.Combine(raiz.FullName, "001_UI"), "*.cs", SearchOption.AllDirectories))
        {
            string texto = File.ReadAllText(arquivo);
            foreach (Match m in literal.Matches(texto))
            {
                lidas++;
                try { _ = new Godot.Color(m.Groups[1].Value); }
                catch (ArgumentException)
                {
                    erradas.Add($"{Path.GetRelativePath(raiz.FullName, arquivo)}:{texto[..m.Index].Count(c => c == '\n') + 1} {m.Value}");
                }
            }
        }
        Assert.True(lidas > 1000, $"so {lidas} cores lidas");
        Assert.Empty(erradas);
    }

    /// <summary>O acento rosa do estilo v3 só vira o azul clássico com o modo clássico ligado.</summary>
    [Fact]
    public void EstiloV3_ORosaSoViraAzulNoModoClassico()
    {
        bool antes = EvneVik.Core.GraphicsSettings.ModoClassico;
        try
        {
            EvneVik.Core.GraphicsSettings.ModoClassico = false;
            Assert.Equal(new Godot.Color("f07aa0"), EvneVik.UI.EstiloV3.C("f07aa0"));
            EvneVik.Core.GraphicsSettings.ModoClassico = true;
            Assert.Equal(new Godot.Color("4a78c9"), EvneVik.UI.EstiloV3.C("f07aa0"));
        }
        finally { EvneVik.Core.GraphicsSettings.ModoClassico = antes; }
    }
}
