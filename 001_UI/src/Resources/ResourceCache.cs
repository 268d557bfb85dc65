using System.Collections.Concurrent;
using Godot;
using EvneVik.Core;
using EvneVik.Data;
using EvneVik.Formats;
using EvneVik.Render;

namespace EvneVik.Resources;

/// <summary>Cache de recursos do jogo. Thread-safe: pode ser chamado de threads em background.</summary>
public static class ResourceCache
{
    private static readonly ConcurrentDictionary<string, Spr> sprCache = new();
    private static readonly ConcurrentDictionary<string, Act> actCache = new();
    private static readonly ConcurrentDictionary<string, Rsm> rsmCache = new();
    private static readonly ConcurrentDictionary<string, Image> imgCache = new();
    private static readonly ConcurrentDictionary<string, Texture2D> texCache = new();
    private static readonly ConcurrentDictionary<string, byte[]> palCache = new();
    private static readonly ConcurrentDictionary<string, Image> imgHd = new();             // as texturas HD já carregadas
    private static readonly ConcurrentDictionary<string, byte> imgHdSemArquivo = new();    // as que não têm PNG HD

    private static readonly string spriteMonstro = @"data\sprite\" + Enc.Ko("몬스터") + @"\";
    private static readonly string texturaInterface = @"data\texture\" + Enc.Ko("유저인터페이스");

    // as passagens de mapa: o que não continua sendo usado é esquecido
    private static int era;
    private static readonly ConcurrentDictionary<string, int> eraDoUso = new();

    private static string Norm(string p) => GrfArchive.NormalizePath(p);

    public static string Resumo()
    {
        // as texturas pela pasta de cada grupo (npc\, water\, effect\, map\). o tamanho é o descomprimido
        var porGrupo = new Dictionary<string, long>();
        long tex = 0;
        foreach (var kv in texCache)
        {
            var it = kv.Value as ImageTexture;
            if (it == null) continue;
            long n = (long)it.GetWidth() * it.GetHeight() * 4;
            tex += n;
            var pt = kv.Key.Split('\\');
            string pasta = pt.Length > 3 ? pt[2] : pt.Length > 1 ? pt[1] : "?";
            porGrupo[pasta] = (porGrupo.TryGetValue(pasta, out long v) ? v : 0) + n;
        }
        long img = 0;
        foreach (var im in imgCache.Values) if (im != null) img += im.GetData().Length;
        var top = new List<string>();
        foreach (var kv in porGrupo.OrderByDescending(kv => kv.Value).Take(4))
            top.Add(Enc.ToDisplay(kv.Key) + "=" + kv.Value / (1024 * 1024) + "MB");
        return $"cache: {texCache.Count} texturas ~{tex / (1024 * 1024)}MB ({string.Join(", ", top)}), {imgCache.Count} imagens {img / (1024 * 1024)}MB";
    }

    public static Spr? GetSpr(string path) => Load(sprCache, path, Spr.Load);

    public static Act? GetAct(string path) => Load(actCache, path, Act.Load);

    public static Rsm? GetRsm(string path) => Load(rsmCache, path, Rsm.Load);

    /// <summary>
    /// A paleta: os primeiros 1024 bytes do arquivo conferidos (PaletaGerada.Conferir), ou gerada
    /// (PaletaGerada.Gerar) quando o arquivo não existe. null quando não há paleta.
    /// </summary>
    public static byte[]? GetPalette(string path)
    {
        if (string.IsNullOrEmpty(path)) return null;
        var p = Norm(path);
        Tocar(p);
        if (palCache.TryGetValue(p, out var cached)) return cached;

        var spr = Vfs.Read(p);
        byte[] bytes = spr is not null && spr.Length >= 1024 ? spr[..1024] : null!;
        try { bytes = bytes is not null ? PaletaGerada.Conferir(p, bytes) : Vfs.Exists(p) ? null! : PaletaGerada.Gerar(p); }
        catch (Exception ex) { Log.Warn($"Paleta {Enc.ToDiskPath(p)}: {ex.Message}"); }
        return palCache[p] = bytes!;
    }

    /// <summary>Tira o .act do cache (o arquivo mudou).</summary>
    public static void EsquecerAct(string path)
    {
        if (!string.IsNullOrEmpty(path)) actCache.TryRemove(Norm(path), out _);
    }

    /// <summary>Tira o .spr do cache (o arquivo mudou).</summary>
    public static void EsquecerSpr(string path)
    {
        if (!string.IsNullOrEmpty(path)) sprCache.TryRemove(Norm(path), out _);
    }

    public static Image? GetImage(string path)
    {
        // com MapasHd, a textura de cenário vem do PNG HD quando existe; sem ele, vai a
        // original e o HD é pedido
        if (GraphicsSettings.MapasHd)
        {
            string? hd = HdDoMapa(path);
            if (hd is not null)
            {
                Tocar(hd);
                if (imgHd.TryGetValue(hd, out var pronta)) return pronta;
                if (!imgHdSemArquivo.ContainsKey(hd))
                {
                    pronta = MapasHd.Carregar(hd);
                    if (pronta is not null) return imgHd[hd] = pronta;
                    imgHdSemArquivo[hd] = 0;                // sem o PNG: não tenta carregar de novo
                }
                var ram = Load(imgCache, path, b => ImageDecoder.Decode(b, path));
                MapasHd.Pedir(hd, ram);
                return ram;
            }
        }
        return Load(imgCache, path, b => ImageDecoder.Decode(b, path));
    }

    /// <summary>A chave da textura de cenário; null para interface, efeitos, água e as de data\texture\nossos\.</summary>
    private static string? HdDoMapa(string? path)
    {
        if (string.IsNullOrEmpty(path)) return null;
        var p = Norm(path);
        return p.StartsWith(@"data\texture\") && !p.StartsWith(texturaInterface)
                && !p.StartsWith(@"data\texture\effect\")
                && !p.StartsWith(@"data\texture\" + Enc.Ko("워터"))
                && !p.StartsWith(@"data\texture\nossos\")
                ? p : null;
    }

    /// <summary>Chegou a textura HD: troca a imagem das texturas que já estão em cache.</summary>
    public static void HdDoMapaPronta(string chave, Image hd)
    {
        imgHdSemArquivo.TryRemove(chave, out _);             // se tinha ficado sem PNG, agora tem
        // a textura pode estar em cache com mipmaps (|m) e sem
        foreach (var sufixo in new[] { "|m", "" })
        {
            if (!texCache.TryGetValue(chave + sufixo, out var tex) || tex is not ImageTexture it) continue;
            var img = Reduzir((Image)hd.Duplicate(), chave)!;
            if (sufixo == "|m")
            {
                img.GenerateMipmaps();
                if (GraphicsSettings.CompressTextures && img.GetWidth() >= 16 && img.GetHeight() >= 16)
                    img.Compress(Image.CompressMode.S3Tc, Image.CompressSource.Srgb);
            }
            it.SetImage(img);
        }
    }

    public static Texture2D? GetTexture(string path, bool mipmaps = true)
    {
        // cache por caminho + se tem mipmaps; thread-safe
        string key = Norm(path) + (mipmaps ? "|m" : "");
        Tocar(Norm(path));
        if (texCache.TryGetValue(key, out var cached)) return cached;

        var img = GetImage(path);
        if (img is null) { texCache[key] = null!; return null; }
        // a imagem em cache é compartilhada: reduz e gera os mips numa cópia
        img = Reduzir((Image)img.Duplicate(), Norm(path));
        if (mipmaps)
        {
            img.GenerateMipmaps();
            if (GraphicsSettings.CompressTextures && img.GetWidth() >= 16 && img.GetHeight() >= 16)
                img.Compress(Image.CompressMode.S3Tc, Image.CompressSource.Srgb);
        }
        // com a textura pronta, a imagem de origem sai do cache
        imgCache.TryRemove(Norm(path), out _); imgHd.TryRemove(Norm(path), out _);
        var texture = ImageTexture.CreateFromImage(img);
        texCache[key] = texture;
        return texture;
    }

    // por quantos mapas um recurso sem uso continua no cache
    private static int LidoNoJogo => !GraphicsSettings.UltraLeve ? 1 : 0;

    public static int LadoMaximoCenario => !GraphicsSettings.UltraLeve ? 1024 : 512;

    /// <summary>
    /// A textura de cenário maior que LadoMaximoCenario é reduzida à metade até caber.
    /// </summary>
    private static Image? Reduzir(Image? b, string path)
    {
        if (b is null || HdDoMapa(path) is null) return b;
        int w = b.GetWidth(), h = b.GetHeight();
        if (w <= LadoMaximoCenario && h <= LadoMaximoCenario) return b;
        if (b.IsCompressed()) b.Decompress();
        while (w > LadoMaximoCenario || h > LadoMaximoCenario) { w = Math.Max(1, w / 2); h = Math.Max(1, h / 2); }
        b.Resize(w, h, Image.Interpolation.Cubic);        // antes dos mipmaps
        return b;
    }

    /// <summary>Lê e decodifica pelo cache; uma falha fica guardada como null.</summary>
    private static T? Load<T>(ConcurrentDictionary<string, T> cache, string path, Func<byte[], T> parse)
        where T : class
    {
        if (string.IsNullOrEmpty(path)) return null;
        string key = Norm(path);
        Tocar(key);                                  // todos os carregamentos passam aqui
        if (cache.TryGetValue(key, out var cached)) return cached;

        T? result = null;
        var bytes = Vfs.Read(key);
        if (bytes != null)
        {
            try { result = parse(bytes); }
            catch (Exception ex) { Log.Warn($"Falha carregando {Enc.ToDiskPath(key)}: {ex.Message}"); }  // um arquivo ruim não pode derrubar o motor
        }
        cache[key] = result;
        return result;
    }

    // os recursos de mapa: modelos, sprites de monstro e de NPC, texturas (menos as da interface)
    private static bool Improvisado(string p) =>
        p.StartsWith(@"data\model\") || p.StartsWith(spriteMonstro) ||
            p.StartsWith(@"data\sprite\npc\") ||
            p.StartsWith(@"data\texture\") && !p.StartsWith(texturaInterface);

    private static void Tocar(string p) => eraDoUso[p] = era;

    /// <summary>
    /// Passagem ao mapa novo: os recursos de mapa que não foram usados recentemente saem do
    /// cache. O que o mapa usa de novo volta do jeito normal quando é pedido.
    /// </summary>
    public static void NewMap()
    {
        era++;
        int solto = 0;
        Liberar(rsmCache, k => k, ref solto);
        Liberar(imgCache, k => k, ref solto);
        Liberar(imgHd, k => k, ref solto);
        Liberar(texCache, k => k.EndsWith("|m") ? k[..^2] : k, ref solto);   // a chave pode ter o sufixo dos mipmaps (|m)
        Liberar(sprCache, k => k, ref solto);
        Liberar(actCache, k => k, ref solto);
        if (solto > 0) Log.Info($"Cache: {solto} recursos antigos liberados");
        if (GraphicsSettings.UltraLeve)
        {
            // modo leve: compacta também o large object heap
            System.Runtime.GCSettings.LargeObjectHeapCompactionMode = System.Runtime.GCLargeObjectHeapCompactionMode.CompactOnce;
            GC.Collect(2, GCCollectionMode.Forced, blocking: true, compacting: true);
        }
    }

    private static void Liberar<T>(ConcurrentDictionary<string, T> cache, Func<string, string> norm, ref int soltos)
        where T : class
    {
        foreach (var item in cache.Keys)
        {
            string path = norm(item);
            if (!Improvisado(path)) continue;
            if (eraDoUso.TryGetValue(path, out var ultimoUso) && era - ultimoUso <= LidoNoJogo) continue;
            if (!cache.TryRemove(item, out var val)) continue;
            soltos++;
            // só as texturas de cenário são descartadas na hora
            if (val is Texture2D tex && HdDoMapa(path) is not null && !path.StartsWith(@"data\texture\effect\"))
                tex.Dispose();
        }
    }
}
