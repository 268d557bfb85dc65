using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading;
using Godot;
using EvneVik.Core;

namespace EvneVik.Render;

/// <summary>
/// A IA dos sprites nos níveis 3 e 4 (HD anime): o Real-ESRGAN x4 da pasta hd (o mesmo programa dos
/// <see cref="MapasHd"/>) amplia cada quadro uma vez só, em segundo plano, e o PNG fica em cache em
/// user://hd_sprites pelo hash dos pixels. Sem o programa ou sem Vulkan fica desligada e os sprites
/// seguem na ampliação comum.
/// </summary>
public static class IaAnime
{
    public enum Modelo { Rapido, Forte }

    const int Margem = 4;     // borda transparente em volta do quadro: a IA borra a beirada da imagem
    const int Lote = 16;      // quadros por execução do programa

    /// <summary>O programa foi achado e a fila está andando.</summary>
    public static bool Ligada { get; private set; }
    /// <summary>Placa de vídeo passada ao programa (-g); -1 deixa ele escolher.</summary>
    public static int Placa = -1;
    /// <summary>FPS do jogo, posto a cada quadro: abaixo de 30 a IA espera para não roubar a placa.</summary>
    public static float Fps;

    static string _exe, _pasta, _tmp;
    static bool _tentou;
    static bool? _temVulkan;
    static volatile bool _parar;
    static int _lotesVazios;
    static Process _processo;
    static readonly ConcurrentDictionary<string, byte> _prontas = new(), _falhas = new(), _pedidas = new();
    static readonly BlockingCollection<(string Chave, byte[] Png, Modelo Modelo)> _urgentes = new(), _fila = new();

    /// <summary>O PC tem o Vulkan (vulkan-1.dll / libvulkan), sem o qual o programa nem abre.</summary>
    public static bool TemVulkan
    {
        get
        {
            if (_temVulkan == null)
            {
                _temVulkan = NativeLibrary.TryLoad(OperatingSystem.IsWindows() ? "vulkan-1.dll" : "libvulkan.so.1", out IntPtr h);
                if (_temVulkan == true) NativeLibrary.Free(h);
            }
            return _temVulkan.Value;
        }
    }

    /// <summary>Acha o programa e liga a fila (uma vez só; as chamadas seguintes não custam nada).</summary>
    public static void Iniciar()
    {
        if (_tentou) return;
        _tentou = true;
        string pasta = ClientConfig.ResolveFolder("hd");
        string exe = System.IO.Path.Combine(pasta, "realesrgan-ncnn-vulkan.exe");
        if (!TemVulkan || !File.Exists(exe)) { Log.Warn($"IA de sprites: {(TemVulkan ? "programa nao encontrado em " + pasta : "o PC nao tem Vulkan")}; fica a ampliacao comum"); return; }
        _exe = exe;
        _pasta = ProjectSettings.GlobalizePath("user://hd_sprites");
        _tmp = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "valsalix_iasprite_" + System.Environment.ProcessId);
        Directory.CreateDirectory(_pasta);
        foreach (string f in Directory.GetFiles(_pasta, "*.png")) _prontas.TryAdd(System.IO.Path.GetFileNameWithoutExtension(f), 0);
        _parar = false;
        Ligada = true;
        new Thread(Trabalhar) { IsBackground = true, Name = "IA de sprites", Priority = ThreadPriority.BelowNormal }.Start();
        Log.Info($"IA de sprites ligada ({_prontas.Count} quadros em cache)");
    }

    /// <summary>Para a fila e o programa em andamento (saída do jogo).</summary>
    public static void Parar()
    {
        _parar = true;
        Ligada = false;
        try { if (_processo is { HasExited: false }) _processo.Kill(); } catch { }
    }

    /// <summary>Chave do quadro na cache: modelo, tamanho e o md5 dos pixels.</summary>
    public static string Chave(byte[] pixels, int largura, int altura, Modelo modelo)
        => $"{(int)modelo}_{largura}x{altura}_{Convert.ToHexString(MD5.HashData(pixels)).ToLowerInvariant()}";

    public static bool Pronto(string chave) => _prontas.ContainsKey(chave);

    public static bool Falhou(string chave) => _falhas.ContainsKey(chave);

    /// <summary>O PNG ampliado (4x da <see cref="Moldura"/>), ou null.</summary>
    public static byte[] Ler(string chave)
    {
        if (!Pronto(chave)) return null;
        try { return File.ReadAllBytes(Arquivo(chave)); }
        catch (Exception e) { Log.Warn("IA de sprites: " + e.Message); return null; }
    }

    /// <summary>Resultado ilegível: sai da cache e o quadro fica na ampliação comum.</summary>
    public static void Estragado(string chave)
    {
        _prontas.TryRemove(chave, out _);
        _falhas.TryAdd(chave, 0);
        try { File.Delete(Arquivo(chave)); } catch { }
        Log.Warn("IA de sprites: resultado estragado descartado (" + chave + ")");
    }

    /// <summary>O tamanho da imagem que vai à IA e onde o quadro fica dentro dela.</summary>
    public static (int Largura, int Altura, int X, int Y) Moldura(int largura, int altura)
        => (largura + 2 * Margem, altura + 2 * Margem, Margem, Margem);

    /// <summary>Põe o quadro na fila da IA; <paramref name="urgente"/> passa à frente do preparo em segundo plano.</summary>
    public static void Pedir(string chave, byte[] pixels, int largura, int altura, Modelo modelo, bool urgente)
    {
        if (!Ligada || Pronto(chave) || Falhou(chave) || !_pedidas.TryAdd(chave, 0)) return;
        (urgente ? _urgentes : _fila).Add((chave, Emoldurar(pixels, largura, altura), modelo));
    }

    /// <summary>Ferramenta de desenvolvimento: amplia um quadro na hora e grava o PNG em <paramref name="caminho"/>.</summary>
    public static void AmpliarParaPng(string caminho, byte[] pixels, int largura, int altura)
    {
        Iniciar();
        if (!Ligada) return;
        string pasta = System.IO.Path.Combine(_tmp, "um"), entrada = System.IO.Path.Combine(pasta, "in"), saida = System.IO.Path.Combine(pasta, "out");
        Directory.CreateDirectory(entrada);
        Directory.CreateDirectory(saida);
        File.WriteAllBytes(System.IO.Path.Combine(entrada, "q.png"), Emoldurar(pixels, largura, altura));
        Programa(entrada, saida, Modelo.Forte);
        var img = new Image();
        string png = System.IO.Path.Combine(saida, "q.png");
        if (File.Exists(png) && img.LoadPngFromBuffer(File.ReadAllBytes(png)) == Error.Ok)
            img.GetRegion(new Rect2I(Margem * 4, Margem * 4, largura * 4, altura * 4)).SavePng(caminho);
        else Log.Warn("IA de sprites: nada ampliado para " + caminho);
        try { Directory.Delete(pasta, true); } catch { }
    }

    static string Arquivo(string chave) => System.IO.Path.Combine(_pasta, chave + ".png");

    static byte[] Emoldurar(byte[] pixels, int largura, int altura)
    {
        var (w, h, x0, y0) = Moldura(largura, altura);
        var dados = new byte[w * h * 4];
        for (int y = 0; y < altura; y++)
            Buffer.BlockCopy(pixels, y * largura * 4, dados, ((y + y0) * w + x0) * 4, largura * 4);
        return Image.CreateFromData(w, h, false, Image.Format.Rgba8, dados).SavePngToBuffer();
    }

    static void Trabalhar()
    {
        var filas = new[] { _urgentes, _fila };
        while (!_parar)
        {
            BlockingCollection<(string, byte[], Modelo)>.TakeFromAny(filas, out var primeiro);
            var lote = new List<(string Chave, byte[] Png, Modelo Modelo)> { primeiro };
            while (lote.Count < Lote && BlockingCollection<(string, byte[], Modelo)>.TryTakeFromAny(filas, out var mais, 200) >= 0) lote.Add(mais);
            while (!_parar && Fps > 0f && Fps < 30f) Thread.Sleep(250);
            foreach (var grupo in lote.GroupBy(q => q.Modelo))
            {
                if (_parar) return;
                try { Ampliar(grupo.ToList(), grupo.Key); }
                catch (Exception e) { Log.Warn("IA de sprites: " + e.Message); }
            }
        }
    }

    static void Ampliar(List<(string Chave, byte[] Png, Modelo Modelo)> lote, Modelo modelo)
    {
        string entrada = System.IO.Path.Combine(_tmp, "in"), saida = System.IO.Path.Combine(_tmp, "out");
        foreach (string p in new[] { entrada, saida })
        {
            if (Directory.Exists(p)) Directory.Delete(p, true);
            Directory.CreateDirectory(p);
        }
        foreach (var q in lote) File.WriteAllBytes(System.IO.Path.Combine(entrada, q.Chave + ".png"), q.Png);
        int codigo = Programa(entrada, saida, modelo);
        int feitos = 0;
        foreach (var q in lote)
        {
            string png = System.IO.Path.Combine(saida, q.Chave + ".png");
            if (File.Exists(png)) { File.Move(png, Arquivo(q.Chave), true); _prontas.TryAdd(q.Chave, 0); feitos++; }
            else _falhas.TryAdd(q.Chave, 0);
            _pedidas.TryRemove(q.Chave, out _);
        }
        if (feitos > 0) _lotesVazios = 0;
        else if (++_lotesVazios >= 3)
        {
            Parar();
            Log.Warn($"IA de sprites desligada: o programa nao ampliou nada (codigo {codigo})");
        }
    }

    static int Programa(string entrada, string saida, Modelo modelo)
    {
        var i = new ProcessStartInfo(_exe) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true, WorkingDirectory = System.IO.Path.GetDirectoryName(_exe) };
        string nome = modelo == Modelo.Forte ? "realesrgan-x4plus-anime" : "realesr-animevideov3";
        foreach (string a in new[] { "-i", entrada, "-o", saida, "-n", nome, "-s", "4", "-m", System.IO.Path.Combine(System.IO.Path.GetDirectoryName(_exe), "models"), "-f", "png" }) i.ArgumentList.Add(a);
        if (Placa >= 0) { i.ArgumentList.Add("-g"); i.ArgumentList.Add(Placa.ToString()); }
        using var p = _processo = Process.Start(i);
        p.OutputDataReceived += (_, _) => { };
        p.ErrorDataReceived += (_, _) => { };
        p.BeginOutputReadLine(); p.BeginErrorReadLine();
        if (!p.WaitForExit(300_000)) { try { p.Kill(); } catch { } }
        p.WaitForExit();
        return p.ExitCode;
    }
}
