/*
 * Checks how Opcoes reads and writes client.cfg through ArquivoCfg. Ler writes text to a temporary
 * file and parses it, so each test starts from a known file.
 */
using QuameVio;

namespace Setup.Tests;

/// <summary>As regras do client.cfg em que o Setup.exe se apoia (Config.cs).</summary>
public class RegrasTests
{
    static Opcoes Ler(string texto)
    {
        string f = Path.GetTempFileName();
        File.WriteAllText(f, texto);
        var op = new Opcoes();
        op.Ler(new ArquivoCfg(f));
        return op;
    }

    [Theory]
    [InlineData(0)]
    [InlineData(1)]
    [InlineData(2)]
    [InlineData(3)]
    [InlineData(4)]
    public void PerfilGravadoEhReconhecidoAoLer(int p)
    {
        var op = new Opcoes();
        op.Perfil(p);
        // Keeps only the graphics keys and strips their 9-character "graphics/" prefix, so the
        // text matches the file layout Ler expects.
        string texto = "[graphics]\n" + string.Concat(op.Texto().Where(kv => kv.Key.StartsWith("graphics/")).Select(kv => kv.Key[9..] + "=" + kv.Value + "\n"));
        Opcoes lido = Ler(texto);
        Assert.Equal(p, lido.PerfilAtual());
        // Moves Sprites off the value the profile set, so no profile matches any more.
        lido.Sprites = p == 4 ? 3 : 4;
        Assert.Equal(-1, lido.PerfilAtual());
    }

    [Fact]
    public void LerLimitaOsValoresForaDaFaixa()
    {
        // Each value lies outside its range. The assertions below expect it to be brought back
        // into range, and an unknown theme falls back to "claro".
        var t = Ler("[graphics]\nsprites2=9\nantialias=-3\nrender_scale=5\nbrightness=0.1\nwindow_mode=7\nmax_fps=-10\n[ui]\nscale=3\ntema=\"azul\"\n").Texto();
        Assert.Equal(("4", "0", "2.0", "0.6", "1", "0"), (t["graphics/sprites2"], t["graphics/antialias"], t["graphics/render_scale"],
            t["graphics/brightness"], t["graphics/window_mode"], t["graphics/max_fps"]));
        Assert.Equal(("1.6", "\"claro\""), (t["ui/scale"], t["ui/tema"]));
    }

    [Theory]
    [InlineData("sprites=7", 4)]
    [InlineData("sprites=6", 3)]
    [InlineData("sprites=3", 2)]
    [InlineData("sprites=1", 1)]
    [InlineData("sprites=-1", 0)]
    [InlineData("sprites=7\nsprites2=1", 1)]
    public void ChaveAntigaSpritesViraSprites2(string linhas, int esperado)
    {
        Assert.Equal(esperado, Ler("[graphics]\n" + linhas + "\n").Sprites);
    }

    [Fact]
    public void GravarCriaASecaoQueFalta()
    {
        string f = Path.GetTempFileName();
        File.WriteAllText(f, "[client]\nport=6900\n");
        var c = new ArquivoCfg(f);
        c.Gravar("graphics", "vsync", "true");
        c.Gravar("graphics", "max_fps", "60");
        c.Gravar("client", "port", "6901");
        c.Salvar();
        // The missing section is appended after a blank line, and the existing port is replaced in
        // place.
        Assert.Equal("[client]\nport=6901\n\n[graphics]\n\nvsync=true\nmax_fps=60\n", File.ReadAllText(f));
        Assert.Equal("60", new ArquivoCfg(f).Valor("graphics", "max_fps"));
    }
}
