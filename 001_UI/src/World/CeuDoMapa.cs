/*
 * Loads the MapSkyData Lua table once and turns each map's row into a Dados with background
 * colour, star and fog flags, a cloud amount and an average cloud colour. Achar looks a map up
 * through Tabela, which builds the shared cache under a lock on first use. Every later call reuses
 * that cache.
 */
using System;
using System.Collections.Generic;
using Godot;
using EvneVik.Core;
using EvneVik.Lua;
using EvneVik.Resources;

namespace EvneVik.World;

/// MapSkyData: fundo, estrelas, nuvens e cor das nuvens de cada mapa.
public static class CeuDoMapa
{
    private static Dictionary<string, Dados> cache;

    /// null se o mapa não tem céu próprio.
    public static Dados Achar(string mapa)
        => Tabela().TryGetValue(NeblinaDoMapa.ChaveDoMapa(mapa), out Dados v) ? v : null;

    private static Dictionary<string, Dados> Tabela()
    {
        lock (trava)
        {
            if (cache != null)
                return cache;
            // The cache is assigned before loading. A missing or failing file therefore leaves an
            // empty or partial table that is kept, and loading is not tried again.
            cache = new Dictionary<string, Dados>();
            try
            {
                byte[] lub = Vfs.Read($"data\\luafiles514\\lua files\\{"mapskydata"}\\{"mapskydata"}.lub");
                if (lub != null)
                {
                    LuaState estadoLua = new();
                    estadoLua.DoBuffer(lub, $"{"mapskydata"}.lub");
                    // Only string keys with table values are kept, and they are stored
                    // lower-cased.
                    if (estadoLua.Globals[$"{"MapSkyData"}"] is LuaTable tabela)
                        foreach ((object chave, object valor) in tabela.Hash)
                            if (chave is string s && valor is LuaTable linha)
                                cache[s.ToLowerInvariant()] = Ler(linha);
                }
                Log.Info($"MapSkyData: {cache.Count} mapas com ceu proprio");
            }
            catch (Exception e) { Log.Warn("MapSkyData: " + e.Message); }
            return cache;
        }
    }

    private static Dados Ler(LuaTable v)
    {
        // Star_Effect and BG_Fog count only when they are the Lua boolean true. A missing or short
        // BG_Color leaves Fundo null.
        Dados d = new()
        {
            Fundo = Cor(v["BG_Color"] as LuaTable),
            Estrelas = v["Star_Effect"] is bool a2 && a2,
            FundoNaNeblina = v["BG_Fog"] is bool b2 && b2,
        };
        if (v["Cloud_Effect"] is LuaTable c)
        {
            // Cloud colour is each layer's colour weighted by its Num, with negatives counted as 0
            // and a missing colour as white. k is the total Num. Example: 300 white plus 300 black
            // give grey 0.5 and k 600, so Nuvens = 0.45 + 0.4 = 0.85, the cap.
            double k = 0;
            double g = 0, h = 0, i = 0;
            foreach (object f in c.Hash.Values)
                if (f is LuaTable t)
                {
                    double d2 = t["Num"] is double n ? Math.Max(0, n) : 0;
                    Color cor = Cor(t["Color"] as LuaTable) ?? Colors.White;
                    k += d2;
                    g += cor.R * d2; h += cor.G * d2; i += cor.B * d2;
                }
            if (k > 0)
            {
                d.CorDasNuvens = new((float)(g / k), (float)(h / k), (float)(i / k));
                d.Nuvens = Mathf.Clamp(0.45f + (float)k / 1500f, 0f, 0.85f);
            }
        }
        // Mapa que so define o efeito antigo conta como tendo nuvem.
        if (d.Nuvens <= 0f
            && v["Old_Cloud_Effect"] is LuaTable z && z.Hash.Count > 0)
            d.Nuvens = 0.55f;
        return d;
    }

    /// Lua [0..255] para cor da Godot.
    private static Color? Cor(LuaTable v)
    {
        if (v == null)
            return null;
        // Entries 1, 2 and 3 must all be numbers, otherwise the result is null.
        if (v[1.0] is not double vermelho || v[2.0] is not double verde || v[3.0] is not double azul)
            return null;
        return new Color((float)Math.Clamp(vermelho / 255, 0, 1),
                         (float)Math.Clamp(verde / 255, 0, 1),
                         (float)Math.Clamp(azul / 255, 0, 1));
    }

    private static readonly object trava = new();

    public sealed class Dados
    {
        public Color? Fundo;
        public bool Estrelas;
        public float Nuvens;
        public bool FundoNaNeblina;
        public Color CorDasNuvens = Colors.White;
    }
}
