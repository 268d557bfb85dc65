/*
 * Runs the built Setup.exe under mono in a fresh temporary folder and checks the files it leaves
 * there. Pasta copies the executable, Rodar runs it with arguments and fails on a nonzero exit,
 * showing its output.
 */
using System.Diagnostics;
using QuameVio;

namespace Setup.Tests;

/// <summary>Roda o Setup.exe como o jogador (mono, sob xvfb-run) numa pasta temporária.</summary>
public class SetupTests
{
    static string Pasta()
    {
        string d = Directory.CreateTempSubdirectory("setup").FullName;
        File.Copy(Path.Combine(AppContext.BaseDirectory, "Setup.exe"), Path.Combine(d, "Setup.exe"));
        return d;
    }

    static void Rodar(string pasta, params string[] args)
    {
        var psi = new ProcessStartInfo("mono") { RedirectStandardError = true, RedirectStandardOutput = true };
        psi.ArgumentList.Add(Path.Combine(pasta, "Setup.exe"));
        foreach (string a in args) psi.ArgumentList.Add(a);
        using var p = Process.Start(psi);
        // Both streams are read before the wait, and their text becomes the assertion message.
        string erro = p.StandardError.ReadToEnd() + p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        Assert.True(p.ExitCode == 0, erro);
    }

    [Fact]
    public void SalvarGravaOsArgumentosEMantemOResto()
    {
        string d = Pasta(), cfg = Path.Combine(d, "client.cfg");
        string antes = "; jogo\r\n[client]\r\nserver=\"127.0.0.1\"\r\n\r\n[graphics]\r\nvsync=false\r\nsetup_aberto=true\r\n";
        File.WriteAllText(cfg, antes + "\r\n[network]\r\ntimeout=30\r\n");
        // Profile 1 is expected to write render_scale=0.75, while the other lines already in the
        // file must stay untouched.
        Rodar(d, "--salvar", "--perfil=1", "--tema=escuro", "-MaxFps=60");
        string txt = File.ReadAllText(cfg);
        Assert.StartsWith(antes, txt);
        Assert.Contains("\r\n\r\n[network]\r\ntimeout=30\r\n", txt);
        // After every CRLF pair is removed, no bare line feed may remain, so the file keeps its
        // Windows line endings.
        Assert.DoesNotContain("\n", txt.Replace("\r\n", ""));
        foreach (string s in new[] { "render_scale=0.75\r\n", "max_fps=60\r\n", "tema=\"escuro\"\r\n", "[audio]" })
            Assert.Contains(s, txt);
        var op = new Opcoes();
        op.Ler(new ArquivoCfg(cfg));
        Assert.Equal(1, op.PerfilAtual());
    }

    [Fact]
    public void SalvarSemArquivoCriaOClientCfgNaPastaJogo()
    {
        string d = Pasta();
        Directory.CreateDirectory(Path.Combine(d, "jogo"));
        // With no client.cfg present and a jogo folder beside Setup.exe, the new file goes into
        // jogo with LF endings.
        Rodar(d, "--salvar");
        string txt = File.ReadAllText(Path.Combine(d, "jogo", "client.cfg"));
        Assert.StartsWith("[graphics]\n\nsprites2=1\n", txt);
        Assert.Contains("\n[ui]\n\nscale=1.0\ntema=\"claro\"\n", txt);
        Assert.False(File.Exists(Path.Combine(d, "client.cfg")));
    }

    [Fact]
    public void FotoGravaUmPng()
    {
        string d = Pasta(), png = Path.Combine(d, "janela.png");
        Rodar(d, "--foto=" + png, "--perfil=3");
        Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' }, File.ReadAllBytes(png).Take(4));
        // Taking a screenshot must not write any configuration.
        Assert.False(File.Exists(Path.Combine(d, "client.cfg")));
    }
}
