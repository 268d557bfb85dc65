/*
 * Builds and caches Godot textures for sprite frames, enlarging them according to the current
 * smoothing level and keeping count of the video memory they take. Get is the entry point: it
 * looks in a per-sprite cache keyed by palette array, frame index and frame kind. On a miss it
 * either takes an AI result, takes pixels already enlarged on a worker thread, or returns a
 * temporary texture at the original size while the enlargement is queued. Prepare and
 * PedeAmpliacao run on worker threads and hand their pixels back through the Ampliados dictionary
 * under LockPreparo, and textures are created only on calls reached from Get. Global byte and
 * texture totals change on every add and removal, are trimmed by MantemCache in economy mode, and
 * are handed back by the SprCache finalizer when a sprite is collected.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Godot;
using EvneVik.Formats;
using EvneVik.Core;

namespace EvneVik.Render;

public static class SpriteTextures
{
    /// <summary>
    /// Níveis de suavização de sprite: a partir do 3 os quadros passam pela IA;
    /// no 4 a IA usa o modelo forte em vez do rápido.
    /// </summary>
    public const int ModoIa = 3;
    public const int ModoIaForte = 4;

    /// <summary>
    /// Modo econômico: as texturas de sprite ficam limitadas a <see cref="LimiteBytes"/>
    /// (o cache descarrega os quadros sem uso), quadros grandes são menos ampliados e a
    /// memória dos quadros preparados em segundo plano ganha um teto.
    /// </summary>
    public static bool Economia = true;
    /// <summary>
    /// Default of 1 GiB, enforced only while Economia is true, by MantemCache trimming the caches
    /// down to three quarters of it.
    /// </summary>
    public static long LimiteBytes = 1024L * 1024 * 1024;
    /// <summary>
    /// Estimated video memory of every live texture in all caches, as computed by BytesNaVram;
    /// changed with Interlocked because the SprCache finalizer also subtracts from it.
    /// </summary>
    static long _totalBytes;
    static int _totalTexturas;
    static long _totalPrep;    // quadros ampliados em segundo plano, à espera de virar textura
    /// <summary>
    /// In economy mode Prepare stops once the enlarged pixels waiting in all caches pass this cap
    /// of 160 MiB.
    /// </summary>
    const long TetoPreparadosBytes = 160L * 1024 * 1024;
    /// <summary>
    /// Process frame of the last trim, so MantemCache runs at most once every 60 frames.
    /// </summary>
    static ulong _ultimaVarreduraCache;
    /// <summary>
    /// Count of builds that Get starts after a cache miss or a swap; it is never reset here.
    /// </summary>
    public static int Created;
    /// <summary>
    /// Calls to the pixel-level Ampliar and the total Stopwatch ticks they took, kept for
    /// profiling.
    /// </summary>
    public static long Ampliados;
    public static long TicksAmpliando;
    /// <summary>
    /// Budget for PodeTrocarNoFrame: four swaps per process frame. _framePedidosIa holds the frame
    /// the count belongs to, and _pedidosNoFrame holds the count.
    /// </summary>
    const int TetoPedidosPorFrame = 4;
    static ulong _framePedidosIa;
    static int _pedidosNoFrame;

    /// <summary>
    /// A weak table, so a cache lives only as long as its sprite; once the sprite is collected its
    /// SprCache becomes unreachable and its finalizer returns the bytes it counted.
    /// </summary>
    static readonly ConditionalWeakTable<EvneVik.Formats.Spr, SprCache> _porSpr = new();
    /// <summary>
    /// A single shared empty array, used in keys for RGBA frames and for a null palette. Tuple keys
    /// compare byte arrays by reference, so two palette arrays with equal contents still give
    /// separate entries.
    /// </summary>
    static readonly byte[] PaletaNula = [];

    /// <summary>Quadro pequeno o bastante para ser ampliado.</summary>
    static bool Ampliavel(EvneVik.Formats.Spr.Frame frame)
    {
        // RGBA frames stop at 16384 pixels (128x128 fits); indexed frames stop at 262144 (512x512
        // fits).
        if (frame.Rgba != null)
            return frame.Width * frame.Height <= 16384;
        return frame.Width * frame.Height <= 262144;
    }

    /// <summary>No modo econômico, quadros grandes ganham uma ampliação menor.</summary>
    static bool AmpliarPesado(EvneVik.Formats.Spr.Frame frame)
        => Economia && frame.Width * frame.Height > 10000;

    /// <summary>
    /// Four bytes per pixel, times 4/3 when a mip chain is present. Example: 64x64 with mipmaps
    /// gives 16384 * 4 / 3 = 21845 bytes; without mipmaps it gives 16384.
    /// </summary>
    static long BytesNaVram(Image img)
        => (long)img.GetWidth() * img.GetHeight() * 4L * (img.HasMipmaps() ? 4 : 3) / 3L;

    static void MantemCache()
    {
        ulong frame = Engine.GetProcessFrames();
        // Nothing happens outside economy mode, under the limit, or within 60 frames of the last
        // sweep.
        if (!Economia || _totalBytes <= LimiteBytes || frame - _ultimaVarreduraCache < 60UL)
            return;
        _ultimaVarreduraCache = frame;
        // Coleta antes de remover, para não alterar os dicionários enquanto são percorridos.
        var candidatos = new List<(SprCache cache, (byte[] paleta, int indice, int tipo) key, SprEntry entrada)>();
        foreach (var kv in _porSpr)
        {
            var cache = kv.Value;
            foreach (var e in cache.Entradas)
            {
                // Only entries that Get has not touched for more than 180 frames can be dropped.
                if (frame - e.Value.UltimoFrame > 180UL)
                    candidatos.Add((cache, e.Key, e.Value));
            }
        }
        // Least recently used entries come first, so the oldest frames go before newer ones.
        candidatos.Sort((a, b) => a.entrada.UltimoFrame.CompareTo(b.entrada.UltimoFrame));
        // The trim aims at three quarters of the limit, which leaves room before the next sweep
        // triggers; with the 1 GiB default the target is 768 MiB.
        long alvo = LimiteBytes * 3L / 4L;
        int removidos = 0;
        foreach (var (cache, key, entrada) in candidatos)
        {
            if (_totalBytes <= alvo)
                break;
            // The AI tag and the temporary marker are dropped along with the texture, so a later
            // Get rebuilds the frame from scratch instead of trying to swap it.
            cache.Entradas.Remove(key);
            cache.DadosIa.Remove(key);
            cache.Preparados.Remove(key);
            RemoveEntrada(cache, entrada);
            removidos++;
        }
        if (removidos > 0)
            Log.Info($"[memoria] sprites: {removidos} quadros sem uso tirados ({_totalBytes / 1048576} MB agora)");
    }

    /// <summary>Fator de ampliação de cada nível de suavização.</summary>
    static int FatorDoEstagio(int fluidez)
    {
        int fator;
        // Level 0 means no enlargement and 1 passes factor 1. Every other value, the AI levels 3
        // and 4 included, maps to 3.
        switch (fluidez)
        {
            case 0:
                fator = 0;
                break;
            case 1:
                fator = 1;
                break;
            default:
                fator = 3;
                break;
        }

        return fator;
    }

    public static bool EmModoIa => GraphicsSettings.SpriteSmoothing >= ModoIa;

    static IaAnime.Modelo ModeloDoEstagio()
        => GraphicsSettings.SpriteSmoothing == ModoIaForte
            ? IaAnime.Modelo.Forte
            : IaAnime.Modelo.Rapido;

    /// <summary>
    /// Limita quantas texturas trocam por frame, para espalhar o custo de subir
    /// imagens para a GPU.
    /// </summary>
    static bool PodeTrocarNoFrame()
    {
        ulong frame = Engine.GetProcessFrames();

        // The counter resets when a new process frame starts, so five calls in one frame return
        // true, true, true, true, false.
        if (frame != _framePedidosIa)
        {
            _framePedidosIa = frame;
            _pedidosNoFrame = 0;
        }

        if (_pedidosNoFrame >= TetoPedidosPorFrame)
            return false;

        // Callers that take a slot but do not upload give it back by decrementing _pedidosNoFrame
        // directly.
        _pedidosNoFrame++;
        return true;
    }

    /// <summary>Cria a textura, guarda no cache e contabiliza a memória.</summary>
    static ImageTexture _ImageTexture(SprCache cache, ((byte[] paleta, int indice, int tipo) key, Image img) dados)
    {
        var tex = ImageTexture.CreateFromImage(dados.img);
        long bytes = BytesNaVram(dados.img);
        // Se essa chave já tinha textura, descarta a antiga e conta só a nova.
        if (cache.Entradas.Remove(dados.key, out var anterior))
            RemoveEntrada(cache, anterior);
        cache.Entradas[dados.key] = new SprEntry { Texture = tex, Bytes = bytes, UltimoFrame = Engine.GetProcessFrames() };
        // The global totals and the per-sprite counters rise together, so RemoveEntrada and the
        // finalizer can undo them exactly.
        Interlocked.Add(ref _totalBytes, bytes);
        Interlocked.Increment(ref _totalTexturas);
        Interlocked.Add(ref cache.CacheNoArquivo, bytes);
        Interlocked.Increment(ref cache.EntradasNoArquivo);
        // Reports native memory that the GC cannot see; RemoveMemoryPressure later takes back the
        // same byte count.
        GC.AddMemoryPressure(bytes);
        return tex;
    }

    /// <summary>
    /// Undoes the bookkeeping of one entry only; the dictionaries are left alone, so callers remove
    /// the key themselves.
    /// </summary>
    static void RemoveEntrada(SprCache cache, SprEntry entrada)
    {
        Interlocked.Add(ref _totalBytes, -entrada.Bytes);
        Interlocked.Decrement(ref _totalTexturas);
        Interlocked.Add(ref cache.CacheNoArquivo, -entrada.Bytes);
        Interlocked.Decrement(ref cache.EntradasNoArquivo);
        GC.RemoveMemoryPressure(entrada.Bytes);
    }

    /// <summary>
    /// Sizes are whole MiB from integer division, so anything under 1 MiB reads as 0.
    /// </summary>
    public static string Resumo()
        => $"sprites: {_totalTexturas} texturas, {_totalBytes / 1048576} MB (teto {LimiteBytes / 1048576} MB), " +
           $"preparados {Interlocked.Read(ref _totalPrep) / 1048576} MB";

    /// <summary>Textura provisória na resolução original, enquanto a versão ampliada não fica pronta.</summary>
    static ImageTexture TexturaProvisoria(EvneVik.Formats.Spr spr, EvneVik.Formats.Spr.Frame frame,
        byte[]? palette, SprCache cache, (byte[] paleta, int indice, int tipo) key)
    {
        // Cloned so the one-pixel dilation works on a private copy rather than on the array ToRgba
        // returned.
        byte[] pixels = (byte[])spr.ToRgba(frame, palette).Clone();
        PixelScaler.DilateColors(pixels, frame.Width, frame.Height, 1);
        Image img = Image.CreateFromData(frame.Width, frame.Height, false, Image.Format.Rgba8, pixels);
        return _ImageTexture(cache, (key, img));
    }

    /// <summary>Amplia o quadro em segundo plano; o resultado entra no próximo <see cref="Get"/>.</summary>
    static void PedeAmpliacao(EvneVik.Formats.Spr spr, EvneVik.Formats.Spr.Frame frame,
        byte[]? palette, SprCache cache, (byte[] paleta, int indice, int tipo) key)
    {
        lock (cache.LockPreparo)
        {
            // A key that is already enlarged, or already queued (HashSet.Add returns false), is
            // not queued a second time.
            if (cache.Ampliados.ContainsKey(key) || !cache.Pedidos.Add(key))
                return;
        }
        // Snapshot of the sprite version, checked before and after the work so that pixels made
        // for an old setting are thrown away.
        int versao = GraphicsSettings.SpriteVersion;

        _ = Task.Run(() =>
        {
            try
            {
                if (versao != GraphicsSettings.SpriteVersion)
                    return;
                byte[] pixels = Ampliar(spr, frame, palette, out int nw, out int nh);
                if (versao != GraphicsSettings.SpriteVersion)
                    return;
                lock (cache.LockPreparo)
                {
                    cache.Ampliados[key] = (pixels, nw, nh);
                }
                // Waiting pixels are counted here and subtracted when Get consumes them or a
                // version change clears them.
                Interlocked.Add(ref _totalPrep, pixels.Length);
                Interlocked.Add(ref cache.CachePrep, pixels.Length);
            }
            catch (Exception ex)
            {
                Log.Warn("ampliacao de sprite: " + ex.Message);
            }
            finally
            {
                lock (cache.LockPreparo)
                {
                    // Removed in finally, so a request that failed or was discarded can be queued
                    // again.
                    cache.Pedidos.Remove(key);
                }
            }
        });
    }

    static byte[] Ampliar(byte[] pixels, int w, int h, int fator,
        out int nw, out int nh)
    {
        long t0 = System.Diagnostics.Stopwatch.GetTimestamp();
        byte[] resultado = PixelScaler.Upscale(pixels, w, h, fator, out nw, out nh);
        Interlocked.Increment(ref Ampliados);
        // Elapsed time in Stopwatch timestamp ticks, not milliseconds.
        Interlocked.Add(ref TicksAmpliando, System.Diagnostics.Stopwatch.GetTimestamp() - t0);
        return resultado;
    }

    /// <summary>
    /// Textura do frame, com cache por (paleta, índice, tipo).
    /// </summary>
    public static ImageTexture? Get(
        EvneVik.Formats.Spr spr,
        int index, int sprType,
        byte[]? palette, out EvneVik.Formats.Spr.Frame? frame,
        bool ia = true)
    {
        frame = spr.GetFrame(index, sprType);
        // A missing or zero-sized frame yields null and does no cache work.
        if (frame is not { Width: > 0, Height: > 0 })
            return null;
        // Frames flagged MeioTransparente skip the AI path.
        if (frame.MeioTransparente)
            ia = false;

        SprCache cache = _porSpr.GetOrCreateValue(spr);
        int versao = GraphicsSettings.SpriteVersion;
        // A changed SpriteVersion discards every texture and every waiting pixel block of this
        // sprite, along with their counters, before any lookup.
        if (cache.Versao != versao)
        {
            foreach (SprEntry antiga in cache.Entradas.Values)
                RemoveEntrada(cache, antiga);
            cache.Entradas.Clear();
            cache.DadosIa.Clear();
            cache.Preparados.Clear();
            lock (cache.LockPreparo)
            {
                foreach (var (pixels, _, _) in cache.Ampliados.Values)
                {
                    Interlocked.Add(ref _totalPrep, -pixels.Length);
                    Interlocked.Add(ref cache.CachePrep, -pixels.Length);
                }
                cache.Ampliados.Clear();
            }
            cache.Versao = versao;
        }
        bool temRgb = frame.Rgba != null;
        // RGBA frames ignore the palette and get kind 1; indexed frames get kind 0 keyed by the
        // palette array reference. Example: frame 5 with palette P gives (P, 5, 0); with no
        // palette it gives (PaletaNula, 5, 0).
        var key = ((temRgb ? PaletaNula : palette ?? PaletaNula), index, temRgb ? 1 : 0);
        if (cache.Entradas.TryGetValue(key, out var existente))
        {
            // Refreshes the age that MantemCache uses.
            existente.UltimoFrame = Engine.GetProcessFrames();

            // Textura provisória: troca pela ampliada assim que ela estiver pronta.
            if (cache.Preparados.Count > 0 && cache.Preparados.Contains(key))
            {
                bool pronto;
                lock (cache.LockPreparo)
                {
                    pronto = cache.Ampliados.ContainsKey(key);
                }
                // The temporary texture stays if the enlargement is not done yet or this frame's
                // budget is spent.
                if (!pronto || !PodeTrocarNoFrame())
                    return existente.Texture;
                cache.Preparados.Remove(key);
                cache.Entradas.Remove(key);
                RemoveEntrada(cache, existente);
                // Gives back the slot just taken, because the rebuild below takes one again
                // through semPressa.
                _pedidosNoFrame--;
            }
            // Textura à espera da IA: refaz quando a IA terminou (ou falhou).
            else
            {
                // A rebuild happens only when this key waits on an AI result that is now ready or
                // has failed, and budget is left.
                if (cache.DadosIa.Count == 0
                    || !cache.DadosIa.TryGetValue(key, out var chaveIa)
                    || (!IaAnime.Pronto(chaveIa) && !IaAnime.Falhou(chaveIa))
                    || !PodeTrocarNoFrame())
                    return existente.Texture;
                // Gives the slot back in the same way, since the rebuild below asks for its own.
                _pedidosNoFrame--;

                cache.Entradas.Remove(key);
                RemoveEntrada(cache, existente);
                cache.DadosIa.Remove(key);
            }
        }

        // Trimming runs only when something is built, after any old entry for this key has already
        // been dropped.
        MantemCache();
        Created++;
        var tempoPreparo = EvneVik.Core.Prof.Begin();
        ImageTexture? iaTex;
        // The AI path is tried first when allowed; a null from TryIa falls through to the normal
        // enlargement.
        if (ia && EmModoIa && (iaTex = TryIa(spr, frame, temRgb ? null : palette, cache, key)) != null)
        {
            EvneVik.Core.Prof.End("spritetex", tempoPreparo);
            return iaTex;
        }

        // Quadro já ampliado em segundo plano: só falta virar textura.
        (byte[] pixels, int largura, int altura) entrada = default;
        // Takes a budget slot up front. Without a slot, waiting pixels stay in Ampliados for a
        // later call and this call goes on to the branches below.
        bool semPressa = PodeTrocarNoFrame();
        lock (cache.LockPreparo)
        {
            if (semPressa && cache.Ampliados.Remove(key, out entrada))
            {
                Interlocked.Add(ref _totalPrep, -entrada.pixels.Length);
                Interlocked.Add(ref cache.CachePrep, -entrada.pixels.Length);
            }
        }
        // entrada keeps its default, with null pixels, when nothing was taken from Ampliados.
        if (entrada.pixels != null)
        {
            Image imgPrep = Image.CreateFromData(
                entrada.largura, entrada.altura, false, Image.Format.Rgba8, entrada.pixels);
            imgPrep.GenerateMipmaps();
            var texPrep = _ImageTexture(cache, (key, imgPrep));
            EvneVik.Core.Prof.End("spritetex", tempoPreparo);
            return texPrep;
        }
        // Sem quadro preparado: pede a ampliação em segundo plano e devolve uma
        // textura provisória na resolução original.
        if (FatorDoEstagio(GraphicsSettings.SpriteSmoothing) > 0 && Ampliavel(frame))
        {
            // The slot did not pay for an upload of enlarged pixels, so it is returned.
            if (semPressa)
                _pedidosNoFrame--;
            PedeAmpliacao(spr, frame, temRgb ? null : palette, cache, key);
            var tex = TexturaProvisoria(spr, frame, temRgb ? null : palette, cache, key);
            cache.Preparados.Add(key);
            EvneVik.Core.Prof.End("spritetex", tempoPreparo);
            return tex;
        }
        // The remaining case is level 0 or a frame too large to enlarge; it is built at once, and
        // Ampliar then returns the original size.
        byte[] pixelsFinal = Ampliar(spr, frame, temRgb ? null : palette,
            out int nw, out int nh);
        Image img = Image.CreateFromData(nw, nh, false, Image.Format.Rgba8, pixelsFinal);
        // Mipmaps are made only for an enlarged image, which also decides whether BytesNaVram
        // counts the 4/3 share.
        if (nw != frame.Width)
            img.GenerateMipmaps();
        var texFinal = _ImageTexture(cache, (key, img));
        EvneVik.Core.Prof.End("spritetex", tempoPreparo);
        return texFinal;
    }

    static ImageTexture? TryIa(EvneVik.Formats.Spr spr, EvneVik.Formats.Spr.Frame frame,
        byte[]? palette, SprCache cache, (byte[] paleta, int indice, int tipo) chave)
    {
        IaAnime.Iniciar();
        // No AI result is tried while the AI is off or the frame is over the Ampliavel size.
        if (!IaAnime.Ligada || !Ampliavel(frame))
            return null;

        byte[] pixels = spr.ToRgba(frame, palette);
        // The key comes from the palette-resolved pixels, the frame size and the model of the
        // current level.
        string chaveIa = IaAnime.Chave(pixels, frame.Width, frame.Height, ModeloDoEstagio());
        if (IaAnime.Falhou(chaveIa))
            return null;

        Image img;
        Image? dados = null;
        // Pronto, mas sem vaga neste frame: provisória agora, troca depois.
        if (IaAnime.Pronto(chaveIa) && !PodeTrocarNoFrame())
        {
            // The DadosIa tag makes the next Get that has budget rebuild this key through TryIa.
            cache.DadosIa[chave] = chaveIa;
            return TexturaProvisoria(spr, frame, palette, cache, chave);
        }

        // A null from Ler is taken to mean that no result is on hand, which leads to the request
        // branch below.
        var bytes = IaAnime.Ler(chaveIa);
        if (bytes != null)
        {
            dados = new Image();
            // Arquivo ilegível ou menor que o esperado: descarta o resultado.
            if (dados.LoadPngFromBuffer(bytes) != Error.Ok
                || dados.GetWidth() < frame.Width * 4
                || dados.GetHeight() < frame.Height * 4)
            {
                IaAnime.Estragado(chaveIa);
                return null;
            }
        }

        if (dados != null)
        {
            // Converted to RGBA8 so that GetData matches the layout CreateFromData expects below.
            dados.Convert(Image.Format.Rgba8);
            // Se a IA devolveu a moldura inteira, recorta só o quadro.
            var (larguraMoldura, alturaMoldura, xMoldura, yMoldura) = IaAnime.Moldura(frame.Width, frame.Height);
            // Example: if Moldura gives a 40x40 box at offset (4,4) for a 32x32 frame, a 160x160
            // result is cropped to the 128x128 region at (16,16).
            if (dados.GetWidth() == larguraMoldura * 4 && dados.GetHeight() == alturaMoldura * 4)
                dados = dados.GetRegion(new Rect2I(xMoldura * 4, yMoldura * 4, frame.Width * 4, frame.Height * 4));
            // In economy mode, frames over 10000 pixels are reduced from 4x to 2x.
            if (AmpliarPesado(frame))
                dados.Resize(frame.Width * 2, frame.Height * 2, Image.Interpolation.Cubic);

            byte[] data = dados.GetData();
            PixelScaler.DilateColors(data, dados.GetWidth(), dados.GetHeight(), 2);
            img = Image.CreateFromData(dados.GetWidth(), dados.GetHeight(), false, Image.Format.Rgba8, data);
        }
        else
        {
            // Pede à IA e, enquanto ela trabalha, usa a ampliação comum.
            IaAnime.Pedir(chaveIa, pixels, frame.Width, frame.Height,
                ModeloDoEstagio(), true);
            // Interim result while the AI works: 2x, or 1x for heavy frames in economy mode,
            // dilated by two pixels.
            byte[] pixelsIa = Ampliar(pixels, frame.Width, frame.Height,
                AmpliarPesado(frame) ? 1 : 2,
                out int nw, out int nh);
            PixelScaler.DilateColors(pixelsIa, nw, nh, 2);
            img = Image.CreateFromData(nw, nh, false, Image.Format.Rgba8, pixelsIa);
            // Tagged so that a later Get replaces this texture once the AI finishes or fails.
            cache.DadosIa[chave] = chaveIa;
        }
        // Both branches carry mipmaps, so BytesNaVram counts the 4/3 mip chain.
        img.GenerateMipmaps();
        return _ImageTexture(cache, (chave, img));
    }

    /// <summary>
    /// Prepara em segundo plano os quadros do sprite com a paleta dada (ou, no
    /// modo IA, pede à IA os quadros ainda não gerados), para que a textura
    /// saia pronta sem travar a thread principal.
    /// </summary>
    public static void Prepare(EvneVik.Formats.Spr spr, byte[]? palette)
    {
        if (spr is null)
            return;
        SprCache cache = _porSpr.GetOrCreateValue(spr);
        lock (cache.LockPreparo)
        {
            // One preparation pass per sprite at a time; the flag is set under the lock so two
            // callers cannot both start.
            if (cache.Preparando)
                return;

            cache.Preparando = true;
        }
        int versao = GraphicsSettings.SpriteVersion;
        // The mode and the model are fixed when the pass starts and are not reread for each frame.
        bool preGerarIa = EmModoIa && IaAnime.Ligada;
        IaAnime.Modelo modelo = ModeloDoEstagio();

        _ = Task.Run(() =>
        {
            bool concluido = false;
            bool parou = false;
            try
            {
                // Every index is read with kind 0, so stored keys have the same shape as the ones
                // Get builds for indexed frames with the same palette array.
                int total = spr.IndexedFrames.Count;
                for (int i = 0; i < total; i++)
                {
                    // A version change ends the pass; the finally block then clears Preparando.
                    if (versao != GraphicsSettings.SpriteVersion)
                        return;

                    var frame = spr.GetFrame(i, 0);
                    if (frame is not { Width: > 0, Height: > 0 })
                        continue;

                    // In AI mode only AI requests are queued, and no pixels are stored.
                    if (preGerarIa)
                    {
                        if (Ampliavel(frame))
                        {
                            byte[] ch = spr.ToRgba(frame, palette);
                            var cKey = IaAnime.Chave(ch, frame.Width, frame.Height, modelo);
                            if (!IaAnime.Pronto(cKey))
                                IaAnime.Pedir(cKey, ch, frame.Width, frame.Height, modelo, false);
                        }
                        continue;
                    }

                    var key = ((palette ?? PaletaNula), i, 0);
                    lock (cache.LockPreparo)
                    {
                        if (cache.Ampliados.ContainsKey(key))
                            continue;
                    }
                    try
                    {
                        // Leitura concorrente com a thread principal; se falhar, prepara de novo.
                        if (cache.Entradas.ContainsKey(key))
                            continue;
                    }
                    catch
                    {
                    }
                    // Hitting the cap ends the pass early instead of skipping a single frame.
                    if (Economia
                        && Interlocked.Read(ref _totalPrep) > TetoPreparadosBytes)
                    {
                        parou = true;
                        break;
                    }

                    byte[] pixels = Ampliar(spr, frame, palette, out int nw, out int nh);
                    lock (cache.LockPreparo)
                    {
                        cache.Ampliados[key] = (pixels, nw, nh);
                    }
                    Interlocked.Add(ref _totalPrep, pixels.Length);
                    Interlocked.Add(ref cache.CachePrep, pixels.Length);
                }
                // A pass stopped by the cap counts as not finished, so Preparando is cleared and a
                // later Prepare can fill in the keys still missing.
                concluido = !parou;
            }
            catch (Exception ex)
            {
                Log.Warn("preparo de sprite: " + ex.Message);
            }
            finally
            {
                // After a full pass the flag stays set, so later Prepare calls for this sprite
                // return at once.
                if (!concluido)
                {
                    lock (cache.LockPreparo)
                    {
                        cache.Preparando = false;
                    }
                }
            }
        });
    }

    /// <summary>Pixels RGBA do quadro, ampliados conforme o nível de suavização.</summary>
    static byte[] Ampliar(EvneVik.Formats.Spr spr, EvneVik.Formats.Spr.Frame f, byte[]? palette,
        out int nw, out int nh)
    {
        // Example: level 2 gives factor 3, but a 120x100 frame in economy mode drops to 1; level 0
        // stays at 0.
        int fator = FatorDoEstagio(GraphicsSettings.SpriteSmoothing);
        if (fator > 1 && AmpliarPesado(f))
            fator = 1;
        // RGBA frames are read without the palette.
        byte[] pixels = spr.ToRgba(f, f.Rgba != null ? null : palette);
        if (fator > 0 && Ampliavel(f))
        {
            byte[] ampliado = Ampliar(pixels, f.Width, f.Height, fator, out nw, out nh);
            PixelScaler.DilateColors(ampliado, nw, nh, 2);
            return ampliado;
        }
        // Cloned so the dilation does not write into the array ToRgba returned.
        byte[] copia = (byte[])pixels.Clone();
        PixelScaler.DilateColors(copia, f.Width, f.Height, 1);
        nw = f.Width;
        nh = f.Height;
        return copia;
    }

    /// <summary>
    /// One live texture, the bytes counted for it and the process frame of its last use.
    /// </summary>
    sealed class SprEntry
    {
        public ImageTexture Texture = null!;
        public long Bytes;
        public ulong UltimoFrame;
    }

    /// <summary>
    /// Per-sprite state shared between Get and the worker tasks. Ampliados, Pedidos and Preparando
    /// are accessed under LockPreparo, and the counters use Interlocked so the finalizer can read
    /// and reset them.
    /// </summary>
    sealed class SprCache
    {
        /// <summary>
        /// The SpriteVersion the contents belong to; it starts at 0, and Get compares it on every
        /// call.
        /// </summary>
        public int Versao;
        public bool Preparando;
        public long CacheNoArquivo;
        public long CachePrep;
        public int EntradasNoArquivo;

        public readonly Dictionary<(byte[] paleta, int indice, int tipo), SprEntry> Entradas = new();
        public readonly Dictionary<(byte[] paleta, int indice, int tipo), (byte[] pixels, int largura, int altura)> Ampliados = new();
        public readonly Dictionary<(byte[] paleta, int indice, int tipo), string> DadosIa = new();
        public readonly HashSet<(byte[] paleta, int indice, int tipo)> Preparados = new();
        public readonly HashSet<(byte[] paleta, int indice, int tipo)> Pedidos = new();
        public readonly object LockPreparo = new();

        // O sprite foi coletado: devolve aos totais o que ainda estava contado nele.
        ~SprCache()
        {
            // Each counter is read and zeroed in one step, so its amount is subtracted from the
            // totals once.
            long bytes = Interlocked.Exchange(ref CacheNoArquivo, 0L);
            if (bytes > 0L)
            {
                Interlocked.Add(ref _totalBytes, -bytes);
                GC.RemoveMemoryPressure(bytes);
            }
            int texturas = Interlocked.Exchange(ref EntradasNoArquivo, 0);
            if (texturas > 0)
                Interlocked.Add(ref _totalTexturas, -texturas);
            long prep = Interlocked.Exchange(ref CachePrep, 0L);
            if (prep > 0L)
                Interlocked.Add(ref _totalPrep, -prep);
        }
    }
}
