using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Godot;
using EvneVik.Core;
using EvneVik.Resources;

namespace EvneVik.Render;

/// <summary>
/// "Mapas HD": le cada textura da GRF (paredes, chao, teto) e amplia com a IA que
/// ja usamos para o portrait, Real-ESRGAN x4. Fica em CACHE em user:// para so
/// processar uma vez por textura - a primeira visita a um mapa demora, as seguintes
/// ja sao da cache. Tudo em 2. plano: o mapa aparece de imediato em resolucao
/// normal e as texturas sao trocadas assim que ficam prontas, sem travar o jogo.
/// </summary>
public static class MapasHd
{
    /// <summary>
    /// Real-ESRGAN model name passed to the program with "-n"; it has to exist in the models folder
    /// next to the executable.
    /// </summary>
    private const string Modelo = "realesr-animevideov3";
    private const int LadoMin = 1024;      // lado maximo da textura ampliada
    /// <summary>
    /// 3L &lt;&lt; 30 = 3,221,225,472 bytes. The pruning trims the cache down to 80% of this, about
    /// 2.4 GiB.
    /// </summary>
    private const long Teto = 3L << 30;    // 3 GB de cache
    /// <summary>
    /// The first texture is awaited with no limit. Up to 7 more join it, with at most 400 ms of
    /// waiting for each.
    /// </summary>
    private const int Lote = 8;            // texturas por execucao do programa
    private const int Tile = 64;           // lado de cada mosaico, em pixeis

    private static string? _exe;           // realesrgan-ncnn-vulkan.exe (null = nao disponivel)
    private static string? _models;        // pasta dos modelos da propria IA
    private static string? _pasta;         // cache em disco
    private static string? _tmp;           // espaco de trabalho
    private static volatile bool _desligado;
    private static int _falhas;
    private static readonly object _trava = new();

    // Nome em disco de cada chave, calculado uma vez so (pode exigir o md5 dos bytes da textura).
    private static readonly ConcurrentDictionary<string, string> _nomes = new();

    /// <summary>
    /// GRFs cujo conteudo nao muda sob o mesmo nome: texturas vindas de outra origem
    /// (pastas soltas, unpack/) levam tambem o md5 dos bytes na chave da cache.
    /// </summary>
    private static readonly string[] _pastasDoMapa = ["data.grf", "data_add.grf", "new.grf", "cores.grf", "newprontera.grf"];

    /// <summary>Com o nome do arquivo nao bastava - jogadores trocam o que ha em
    /// maps/-unpack/, e o mapa novo ficava com a textura antiga da cache.</summary>
    private static string Nome(string chave)
    {
        // The name is computed once per key and cached, so a key's file name stays fixed for the
        // whole process even if its bytes change later.
        return _nomes.GetOrAdd(chave, c =>
        {
            // A cache so pode valer para pixeis iguais: unpack/ do MESMO mapa pode vir diferente.
            string frase = c;
            var origem = Vfs.Origem(c);
            // Textures from the listed GRFs are keyed by path alone. Any other known origin also
            // mixes the md5 of the bytes into the key.
            if (origem != null && Array.IndexOf(_pastasDoMapa, origem.ToLowerInvariant()) < 0)
            {
                var cru = Vfs.Read(c);
                if (cru != null) frase += "|" + Convert.ToHexString(MD5.HashData(cru));
            }
            // The result is always 32 lowercase hex characters. It is used both as the cache file
            // name and as the file name in the program's temp folders.
            return Convert.ToHexString(MD5.HashData(Encoding.UTF8.GetBytes(frase))).ToLowerInvariant();
        });
    }

    /// <summary>Avisada na thread principal quando uma textura ampliada fica pronta.</summary>
    public static event Action<string, Godot.Image>? Pronta;

    public static string Estado { get; private set; } = "";

    public static string Pasta => _pasta ?? (_pasta = ProjectSettings.GlobalizePath("user://hd_mapas"));

    /// <summary>Imagem quase toda preta (media dos pixeis visiveis abaixo de 6).</summary>
    private static bool EImagemPreta(Image img)
    {
        var amostra = (Image)img.Duplicate();
        if (amostra.IsCompressed()) amostra.Decompress();
        amostra.Convert(Image.Format.Rgba8);
        // 16x16 = 256 samples. Pixels with alpha below 128 are skipped, so an image that is
        // entirely transparent never counts as black.
        amostra.Resize(16, 16, Image.Interpolation.Bilinear);
        var px = amostra.GetData();
        double soma = 0;
        int visiveis = 0;
        for (int i = 0; i + 3 < px.Length; i += 4)
        {
            if (px[i + 3] < 128) continue;
            soma += px[i] + px[i + 1] + px[i + 2];
            visiveis++;
        }
        // Average per channel below 6 out of 255.
        return visiveis > 0 && soma / (visiveis * 3) < 6;
    }

    /// <summary>Imagem ampliada do cache, ou null.</summary>
    public static Image? Carregar(string chave)
    {
        // Imagem preta salva em versoes antigas (JPEG de textura transparente etc.)
        // faz o mapa ficar invisivel: descarta e re-amplia.
        var p = System.IO.Path.Combine(Pasta, Nome(chave));
        try
        {
            var img = new Image();
            // JPG is tried before PNG. The first file that loads wins.
            foreach (var ext in new[] { ".jpg", ".png" })
            {
                var f = p + ext;
                if (File.Exists(f) && (ext == ".jpg" ? img.LoadJpgFromBuffer(File.ReadAllBytes(f)) : img.LoadPngFromBuffer(File.ReadAllBytes(f))) == Error.Ok)
                {
                    if (EImagemPreta(img))
                    {
                        Log.Warn("mapas HD: imagem preta descartada (" + chave + ")");
                        try { File.Delete(f); } catch { }
                        return null;
                    }
                    return img;
                }
            }
        }
        catch (Exception ex) { Log.Warn("mapas HD: " + ex.Message); }
        return null;
    }

    /// <summary>Chamado pela thread de imagem para texturas que ainda nao tem cache.</summary>
    public static void Pedir(string chave, Image original)
    {
        // Textures narrower than 8 px are never sent for upscaling.
        if (_desligado || !GraphicsSettings.MapasHd || original == null || original.GetWidth() < 8) return;
        // The key stays marked, so each key is queued at most once per process.
        if (!_pedidas.TryAdd(chave, 0)) return; // ja na fila
        if (!GarantirPrograma()) return;

        // Duplicado: a original vai ser redimensionada e descomprimida na geometria
        // mais adiante, e o worker precisa dos pixeis em RGBA8.
        var copia = (Image)original.Duplicate();
        if (copia.IsCompressed()) copia.Decompress();
        if (copia.GetFormat() != Image.Format.Rgba8) copia.Convert(Image.Format.Rgba8);
        _fila.Add((chave, copia));
    }

    private static readonly BlockingCollection<(string chave, Image img)> _fila = new();
    private static readonly ConcurrentDictionary<string, byte> _pedidas = new(); // 1 chave = 1 job (ver Pedir)

    /// <summary>Confere so uma vez, depois reaproveita.</summary>
    private static bool GarantirPrograma()
    {
        // The lock lets only one caller start the worker and the pruning thread.
        lock (_trava)
        {
            if (_exe != null) return true;
            if (_desligado) return false;

            // A mesma exigencia Vulkan que derruba o portrait e as midias:
            // sem vulkan-1.dll o programa nao abre, e isso pode matar o processo.
            if (!IaAnime.TemVulkan)
            {
                Desligar("o PC nao tem Vulkan (vulkan-1.dll), que os Mapas HD precisam");
                return false;
            }

            var pasta = ClientConfig.ResolveFolder("hd");
            string exe = System.IO.Path.Combine(pasta, "realesrgan-ncnn-vulkan.exe");
            if (!File.Exists(exe)) { Desligar($"programa nao encontrado em {pasta}"); return false; }

            Directory.CreateDirectory(Pasta);
            _models = System.IO.Path.Combine(pasta, "models");

            // Pasta por processo: dois clientes com Mapas HD ligados nao se misturam.
            _tmp = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "valsalix_mapahd_" + System.Environment.ProcessId);

            _exe = exe;
            Estado = "Mapas HD ligado.";

            var thread = new Thread(ProcessarLoop) { IsBackground = true, Name = "Mapas HD", Priority = ThreadPriority.BelowNormal };
            thread.Start();

            // Disco nao eh infinito e o cache so cresce. Em outra thread - a poda
            // nao tem por que atrasar o primeiro pedido.
            new Thread(() =>
            {
                try
                {
                    // O criterio da poda eh a data: os mais antigos saem primeiro.
                    var arquivos = new DirectoryInfo(Pasta).GetFiles().OrderBy(f => f.LastWriteTimeUtc).ToList();
                    var total = arquivos.Sum(f => f.Length);
                    foreach (var f in arquivos)
                    {
                        // Files are deleted oldest first until the total reaches 80% of Teto. This
                        // pruning runs once per process, when the program is first found.
                        if (total <= Teto * 8 / 10) break;
                        total -= f.Length;
                        try { f.Delete(); } catch { }
                    }
                }
                catch { }
            }) { IsBackground = true, Priority = ThreadPriority.Lowest }.Start();
            return true;
        }
    }

    // Sem placa que aguente: desliga de vez e avisa, em vez de tentar de novo a cada textura.
    private static void Desligar(string motivo)
    {
        _desligado = true;
        Estado = "Mapas HD indisponivel neste PC (placa de video sem suporte). O mapa fica com as texturas originais.";
        Log.Warn("mapas HD: " + motivo);
    }

    private static void ProcessarLoop()
    {
        while (!_desligado)
        {
            // Junta ate Lote texturas (esperando 400 ms por cada uma a mais) para
            // abrir o programa uma vez so por lote.
            var lote = new System.Collections.Generic.List<(string, Image)> { _fila.Take() };
            while (lote.Count < Lote && _fila.TryTake(out var j, 400)) lote.Add(j);

            try { Ampliar(lote); }
            catch (Exception ex) { Log.Warn("mapas HD: " + ex.Message); }
        }
    }

    private static void Ampliar(System.Collections.Generic.List<(string, Image)> lote)
    {
        var entrada = System.IO.Path.Combine(_tmp!, "in");
        var saida = System.IO.Path.Combine(_tmp!, "out");

        foreach (var pasta in new[] { entrada, saida })
        {
            // The program upscales whatever is in the input folder. Emptying both folders keeps
            // earlier batches from being processed or read again.
            if (Directory.Exists(pasta)) Directory.Delete(pasta, true);
            Directory.CreateDirectory(pasta);
        }

        foreach (var (chave, img) in lote)
            File.WriteAllBytes(System.IO.Path.Combine(entrada, Nome(chave) + ".png"), img.SavePngToBuffer());

        var t = System.Diagnostics.Stopwatch.StartNew();
        int codigo = EvneVik.Render.MapasHd.Programa(entrada, saida);
        int prontas = 0;
        foreach (var (chave, img) in lote)
        {
            var saidaPng = System.IO.Path.Combine(saida, Nome(chave) + ".png");
            if (!File.Exists(saidaPng)) continue;
            var amp = new Image();
            if (amp.LoadPngFromBuffer(File.ReadAllBytes(saidaPng)) != Error.Ok) continue;
            // Imagem preta da IA ou do programa nunca vai para o cache.
            if (EImagemPreta(amp) && !EImagemPreta(img))
            {
                Log.Warn("mapas HD: o ampliador devolveu imagem preta (" + chave + "), fica a original");
                continue;
            }

            // O mesmo teto nos dois formatos: no maximo 2x o original e nunca
            // acima de LadoMin no lado maior.
            int w = img.GetWidth(), h = img.GetHeight();
            // The program always enlarges 4x. Here it is scaled back down. Examples: 256x128 gives
            // min(2, 4) = 2, so 512x256. 1024x512 gives min(2, 1) = 1, so it keeps its size.
            // 2048x2048 gives 0.5, so 1024x1024.
            float ganho = Math.Min(2f, (float)LadoMin / Math.Max(w, h));
            amp.Resize(Math.Max(1, (int)(w * ganho)), Math.Max(1, (int)(h * ganho)), Image.Interpolation.Lanczos);

            if (amp.GetFormat() != Image.Format.Rgba8) amp.Convert(Image.Format.Rgba8);

            // Opaca vai em JPG; com transparencia fica em PNG.
            var arq = System.IO.Path.Combine(Pasta, Nome(chave));
            if (img.DetectAlpha() == Image.AlphaMode.None)
            {
                // RGB8 antes do JPEG: JPEG de imagem com alfa aborta a leitura do arquivo todo.
                amp.Convert(Image.Format.Rgb8);
                File.WriteAllBytes(arq + ".jpg", amp.SaveJpgToBuffer(0.9f));
            }
            else
            {
                // Alfa binario (0 ou 255): a ampliacao deixa as bordas translucidas demais.
                var af = amp.GetData();
                // Threshold at 128: everything below becomes fully transparent, everything else
                // fully opaque.
                for (int i = 3; i < af.Length; i += 4) af[i] = af[i] < 128 ? (byte)0 : (byte)255;
                amp = Image.CreateFromData(amp.GetWidth(), amp.GetHeight(), false, Image.Format.Rgba8, af);
                File.WriteAllBytes(arq + ".png", amp.SavePngToBuffer());
            }

            prontas++;
            // Locals are captured so each deferred call keeps its own key and image.
            var nome = chave;
            var feita = amp;
            // The events are raised on the main thread, where Godot objects may be handed to the
            // scene.
            Callable.From(() =>
            {
                ResourceCache.HdDoMapaPronta(nome, feita);
                Pronta?.Invoke(nome, feita);
            }).CallDeferred();
        }
        try { Directory.Delete(_tmp!, true); } catch { }

        Log.Info($"mapas HD: {prontas}/{lote.Count} texturas em {t.ElapsedMilliseconds} ms");
        // Three batches in a row with nothing upscaled turn the feature off for the rest of the
        // process.
        if (prontas > 0) { _falhas = 0; Estado = "Mapas HD ligado."; }
        else if (++_falhas >= 3) Desligar($"o programa nao ampliou nada (codigo {codigo})");
    }

    private static int Programa(string d, string e)
    {
        var i = new ProcessStartInfo(_exe!) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true, WorkingDirectory = System.IO.Path.GetDirectoryName(_exe!) };
        // "-j 1:1:1" gives one thread each for loading, processing and saving. "-t" sets the tile
        // size, which limits GPU memory per step.
        foreach (var a in new[] { "-i", d, "-o", e, "-n", Modelo, "-s", "4", "-m", _models!, "-f", "png", "-t", Tile.ToString(), "-j", "1:1:1" }) i.ArgumentList.Add(a);
        // The GPU is chosen only when a board index has been set.
        if (IaAnime.Placa >= 0) { i.ArgumentList.Add("-g"); i.ArgumentList.Add(IaAnime.Placa.ToString()); }
        var p = Process.Start(i)!;
        // Saida e erros sao lidos e descartados; no maximo 10 minutos por lote.
        try
        {
            p.OutputDataReceived += (_, _) => { };
            p.ErrorDataReceived += (_, _) => { };
            // Both pipes are drained asynchronously. Otherwise a full output buffer could block
            // the program and it would never exit.
            p.BeginOutputReadLine(); p.BeginErrorReadLine();
            // 600,000 ms = 10 minutes.
            if (!p.WaitForExit(600_000)) { try { p.Kill(); } catch { } }
            // Waits again after Kill so that ExitCode can be read.
            p.WaitForExit();
            return p.ExitCode;
        }
        finally { p.Dispose(); }
    }

    /// <summary>Total em disco do cache HD.</summary>
    public static long TamanhoDoCache()
    {
        // A missing folder or any I/O error reports 0.
        try { return Directory.Exists(Pasta) ? new DirectoryInfo(Pasta).GetFiles().Sum(f => f.Length) : 0; }
        catch { return 0; }
    }
}
