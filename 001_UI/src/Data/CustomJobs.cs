using System;
using System.Collections.Generic;
using System.Text.Json;
using Godot;
using EvneVik.Core;
using EvneVik.Resources;

namespace EvneVik.Data;

/// <summary>As classes nossas (Ninja Rank E, Renegado e Espadachim). Tudo que e diferente de classe
/// de verdade fica num mesmo lugar: sprite do corpo, escalas e offsets de roupa e arma.</summary>
public static class CustomJobs
{
    public const int NinjaRankE = 4400;
    public const int Renegado = 4401;
    public const int Espadachim = 4402;
    public const int Algoz = 4013;
    public const int Doram = 4218;

    /// <summary>As classes que o personagem pode começar o jogo na criação.</summary>
    public static readonly (int Id, string Nome)[] Iniciais =
    {
        (0, "Aprendiz"),
        (Doram, "Doram"),
    };

    /// <summary>Escala da cabeca.</summary>
    public static float HeadSize = 1f;

    /// <summary>Escala do corpo das classes nossas, por sexo.</summary>
    public static Vector2 MaleScale = Vector2.One;
    public static Vector2 FemaleScale = new(1f, 0.89f);

    /// <summary>
    /// Only these three ids count as custom. Algoz and Doram are plain job ids and take the normal
    /// path everywhere below.
    /// </summary>
    public static bool IsCustom(int job) => job is NinjaRankE or Renegado or Espadachim;

    /// <summary>A arma vem desenhada no proprio sprite do corpo.</summary>
    public static bool ArmaNoDesenho(int job) => job == Espadachim;

    /// <summary>O job cujo visual serve de base: as classes nossas usam o 25.</summary>
    public static int VisualBase(int job)
    {
        // Non-custom jobs are their own visual base; all three custom classes borrow job 25.
        if (!IsCustom(job)) return job;
        return 25;
    }

    /// <summary>O SPR da classe no sexo pedido: o feminino (<c>_f</c>) quando existe, senao o padrao.</summary>
    public static string BodyPath(int job, int sex)
    {
        var p = job switch
        {
            NinjaRankE => "custom\\classes\\ninja_rank_e",
            Renegado => "custom\\classes\\renegado",
            Espadachim => "custom\\classes\\espadachim",
            _ => null,
        };
        // Non-custom jobs get null, not the default body path.
        if (p == null) return null;
        // Sex 0 is female. The returned path has no extension, and the female variant is used only
        // when its .spr exists.
        if (sex == 0 && Vfs.Exists(p + "_f.spr")) return p + "_f";
        return p;
    }

    /// <summary>Offsets do corpo por sexo, lidos de classes/ninja_rank_e_ajuste.json
    /// (ou ninja_rank_e_f_ajuste.json na feminina).</summary>
    static readonly Dictionary<int, Dictionary<int, Vector2I>> cache = new();

    static string Arquivo(int sex) => System.IO.Path.Combine(ClientConfig.Fora("models/classes"),
        sex == 0 ? "ninja_rank_e_f_ajuste.json" : "ninja_rank_e_ajuste.json");

    public static Dictionary<int, Vector2I> BodyOffsets(int job, int sex)
    {
        if (!IsCustom(job)) return null;
        // Only the low bit is kept, so any even value reads as female and any odd value as male.
        // The cache is keyed by sex alone, so all three custom classes share one offset table.
        sex &= 1;
        if (cache.TryGetValue(sex, out var pronto)) return pronto;
        var r = new Dictionary<int, Vector2I>();
        try
        {
            var caminho = Arquivo(sex);
            if (System.IO.File.Exists(caminho))
            {
                var bruto = JsonSerializer.Deserialize<Dictionary<string, int[]>>(
                    System.IO.File.ReadAllText(caminho));
                // Keys that are not integers, and values that are not exactly two numbers, are
                // skipped.
                foreach (var kv in bruto)
                    if (int.TryParse(kv.Key, out var id) && kv.Value.Length == 2)
                        r[id] = new Vector2I(kv.Value[0], kv.Value[1]);
            }
        }
        catch (Exception e) { Log.Warn("ajuste de roupa: " + e.Message); }
        // The result is cached even when it is empty or the read failed, so the file is not read
        // again for that sex while the game runs.
        return cache[sex] = r;
    }

    /// <summary>Escalas do corpo e da cabeca por classe e sexo, em <c>classes/escalas.json</c>.
    /// Chave "job:sexo".</summary>
    static Dictionary<string, (float Corpo, float Cabeca)> cacheDeEscalas;
    static string ArquivoDeEscalas() => System.IO.Path.Combine(ClientConfig.Fora("models/classes"), "escalas.json");
    static string ChaveDeEscala(int job, int sex) => $"{job}:{sex & 1}";

    public static (float Corpo, float Cabeca) Escalas(int job, int sex)
    {
        // The file is loaded once. If parsing throws, whatever was read before the error stays
        // cached.
        if (cacheDeEscalas == null)
        {
            cacheDeEscalas = new Dictionary<string, (float Corpo, float Cabeca)>();
            try
            {
                var p = ArquivoDeEscalas();
                if (System.IO.File.Exists(p))
                    using (var doc = JsonDocument.Parse(System.IO.File.ReadAllText(p)))
                        foreach (var j in doc.RootElement.EnumerateObject())
                        {
                            var corpo = j.Value.TryGetProperty("corpo", out var c) ? c.GetSingle() : 1f;
                            var cabeca = j.Value.TryGetProperty("cabeca", out var a) ? a.GetSingle() : 1f;
                            // A missing, zero or negative value falls back to 1.
                            cacheDeEscalas[j.Name] = (corpo > 0 ? corpo : 1f, cabeca > 0 ? cabeca : 1f);
                        }
            }
            catch (Exception e) { Log.Warn("escalas por classe: " + e.Message); }
        }
        // Unknown job and sex pairs default to (1, 1).
        return cacheDeEscalas.TryGetValue(ChaveDeEscala(job, sex), out var v) ? v : (1f, 1f);
    }

    /// <summary>Grava a escala de uma classe+sexo, no tempo real. Valor 1 remove a entrada (padrao).</summary>
    public static void GravarEscalas(int job, int sex, float corpo, float cabeca)
    {
        // This forces the load first, so the rewrite below keeps entries already in the file.
        Escalas(job, sex);   // garante o cache carregado
        var chave = ChaveDeEscala(job, sex);
        // A value within 0.0005 of 1 counts as the default and is removed, so the file holds only
        // deviations.
        if (Math.Abs(corpo - 1f) < 0.0005f && Math.Abs(cabeca - 1f) < 0.0005f) cacheDeEscalas.Remove(chave);
        else cacheDeEscalas[chave] = (corpo, cabeca);
        var dict = new Dictionary<string, object>();
        // Only the file gets values rounded to 4 decimals; the cache keeps full precision.
        foreach (var kv in cacheDeEscalas) dict[kv.Key] = new
        {
            corpo = MathF.Round(kv.Value.Corpo, 4),
            cabeca = MathF.Round(kv.Value.Cabeca, 4),
        };
        System.IO.File.WriteAllText(ArquivoDeEscalas(), JsonSerializer.Serialize(dict,
            new JsonSerializerOptions { WriteIndented = true }));
    }

    static Dictionary<int, float> cacheDoCabelo;

    static string Arquivo() => System.IO.Path.Combine(ClientConfig.Fora("models/classes"), "cabecas_escala.json");

    public static Vector2 EscalaDoCabelo(int hair)
    {
        if (cacheDoCabelo == null)
        {
            cacheDoCabelo = new Dictionary<int, float>();
            try
            {
                var p = Arquivo();
                if (System.IO.File.Exists(p))
                    foreach (var kv in JsonSerializer.Deserialize<Dictionary<string, float>>(System.IO.File.ReadAllText(p)))
                        if (int.TryParse(kv.Key, out var id) && kv.Value > 0)
                            cacheDoCabelo[id] = kv.Value;
            }
            catch (Exception e) { Log.Warn("escala de cabeca: " + e.Message); }
        }
        // Hair ids wrap every 64, so 70 shares 6's entry; negative ids are kept as they are.
        var hs = hair < 0 ? hair : hair % 64;
        var s = cacheDoCabelo.TryGetValue(hs, out var valor) ? valor : 1f;
        // The file stores a resolution and the scale is its inverse: 2 gives (0.5, 0.5).
        return new Vector2(1f / s, 1f / s);
    }

    public static void GravarEscalaDoCabelo(int hair, float resolucao)
    {
        // Called only to make sure the cache is loaded; the 0 is not used otherwise.
        EscalaDoCabelo(0);
        int hs = hair < 0 ? hair : hair % 64;
        if (Math.Abs(resolucao - 1f) < 0.0005f) cacheDoCabelo.Remove(hs);
        else cacheDoCabelo[hs] = resolucao;
        // Int keys are written as JSON strings, which the reader parses back with int.TryParse.
        var json = JsonSerializer.Serialize(cacheDoCabelo, new JsonSerializerOptions { WriteIndented = true });
        System.IO.File.WriteAllText(Arquivo(), json);
    }

    /// <summary>A escala do corpo: a do sexo nas classes nossas, dividida pelo ajuste da classe, e
    /// multiplicada pela escala de cada classe em <c>escalas.json</c> (<see cref="Escalas"/>).</summary>
    public static Vector2 BodyScale(int job, int sex)
    {
        // Example: female Espadachim is (1, 0.89) / 2 = (0.5, 0.445), then multiplied by Corpo.
        // Non-custom jobs start from (1, 1).
        var s = IsCustom(job) ? (sex == 0 ? FemaleScale : MaleScale) / AjusteDaClasse(job, sex) : Vector2.One;
        return s * Escalas(job, sex).Corpo;
    }

    /// <summary>Ajuste do corpo por classe e sexo, no espaço em que a escala do jRO é aplicada
    /// (1 = sem correção).</summary>
    static float AjusteDaClasse(int job, int sex) => job switch
    {
        Espadachim => 2f,
        // o sprite é 28 x 56/58: acima da cintura, os mesmos 28 px do Ninja Rank E,
        // e um pixel a mais até o tornozelo. Sem a correção ele fica 85 % do porte.
        NinjaRankE => sex == 0 ? 1f : 2f,
        _ => 1f,
    };

    /// <summary>
    /// This overload ignores the per-class cabeca factor.
    /// </summary>
    public static Vector2 HeadScale() => new(HeadSize, HeadSize);

    /// <summary>A cabeça por classe e sexo: <see cref="HeadSize"/> vezes a escala da cabeça em
    /// <c>escalas.json</c>.</summary>
    public static Vector2 HeadScale(int job, int sex)
    {
        // Example: HeadSize 1 with cabeca 1.2 in escalas.json gives (1.2, 1.2).
        var s = HeadSize * Escalas(job, sex).Cabeca;
        return new Vector2(s, s);
    }

    // Offsets da arma por sexo, chaveados pelo tipo da arma.
    static readonly Dictionary<int, Dictionary<string, Vector2I>> cacheDaArma = new();

    static string ArquivoDaArma(int sex) => System.IO.Path.Combine(ClientConfig.Fora("models/classes"),
        sex == 0 ? "ninja_rank_e_f_arma.json" : "ninja_rank_e_arma.json");

    /// <summary>Topico e tronco por arma, chaveados pelo tipo.</summary>
    public static Dictionary<string, Vector2I> WeaponOffsets(int job, int sex)
    {
        if (!IsCustom(job)) return null;
        // As with body offsets, the cache is keyed by sex only and shared by all custom classes,
        // with empty results cached too.
        sex &= 1;
        if (cacheDaArma.TryGetValue(sex, out var pronto)) return pronto;
        var r = new Dictionary<string, Vector2I>();
        try
        {
            var caminho = ArquivoDaArma(sex);
            if (System.IO.File.Exists(caminho))
            {
                var bruto = JsonSerializer.Deserialize<Dictionary<string, int[]>>(System.IO.File.ReadAllText(caminho));
                // Keys are weapon-type strings taken as written; only values of exactly two
                // numbers are kept.
                foreach (var kv in bruto)
                    if (kv.Value.Length == 2)
                        r[kv.Key] = new Vector2I(kv.Value[0], kv.Value[1]);
            }
        }
        catch (Exception e) { Log.Warn("ajuste de arma: " + e.Message); }
        return cacheDaArma[sex] = r;
    }

    public static void SaveWeaponOffsets(int sex)
    {
        sex &= 1;
        // Nothing is written unless the offsets for this sex were loaded first.
        if (!cacheDaArma.TryGetValue(sex, out var v)) return;
        var dict = new Dictionary<string, int[]>();
        foreach (var (tipo, vec) in v) dict[tipo] = new[] { vec.X, vec.Y };
        System.IO.File.WriteAllText(ArquivoDaArma(sex), JsonSerializer.Serialize(dict));
    }

    public static void SaveOffsets(int sex)
    {
        sex &= 1;
        if (!cache.TryGetValue(sex, out var v)) return;
        var dict = new SortedDictionary<int, int[]>();
        // Zero offsets are dropped, and SortedDictionary writes ids in ascending order.
        foreach (var (id, o) in v)
            if (o != Vector2I.Zero) dict[id] = new[] { o.X, o.Y };
        var json = JsonSerializer.Serialize(dict);
        System.IO.File.WriteAllText(Arquivo(sex), json);
    }
}
