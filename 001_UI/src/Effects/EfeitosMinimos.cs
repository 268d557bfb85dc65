/*
 * Rewrites an effect STR file path, and its folder, to a reduced variant when one exists in the
 * Vfs under data\texture\effect with a .str extension. Trocar tries, in order, the exact table,
 * the regex rules, a "mineffect/" prefix, a "min_" prefix on the file name and a "_min" suffix,
 * taking the first candidate that exists. When the chosen replacement has a folder part, the
 * folder is changed to it; otherwise the folder is kept. Every outcome, including "no change", is
 * cached per file and folder pair, so each pair is looked up in the Vfs only once.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using EvneVik.Resources;

namespace EvneVik.Effects;

/// <summary>
/// Efeitos minimos trocam varios STR inteiros por versoes menores.
/// Algumas dessas versoes ficam em pastas com o mesmo stem, entao o fallback
/// generico pode achar o arquivo, mas carregar a simulacao errada.
/// </summary>
public static class EfeitosMinimos
{
    /// <summary>
    /// Keys are lowercase with '/' separators because lookups use the normalized path; a value is
    /// used only if its file exists, otherwise the regex rules are tried.
    /// </summary>
    private static readonly Dictionary<string, string> Exatos = new()
    {
        ["angelus"] = "jong_mini",
        ["maximizepower"] = "maximize_min",
        ["maemor"] = "memor_min",
        ["new_rollingcutter/new_rollingcutter/new_rollingcutter"] =
            "mineffect/new_rollingcutter/new_rollingcutter/new_rollingcutter_cast",

        ["tetravortex/tetra_cast/tetra_cast"] =
            "mineffect/new_tetravortex/new_tetravortex_cast/new_tetravortex_cast",
        ["tetravortex/tetra_ball_00_core/tetra_ball_00_core"] =
            "mineffect/new_tetravortex/new_tetravortex_ball_core/new_tetravortex_ball_core",
        ["tetravortex/tetra_ball_01_fire/tetra_01_fire"] =
            "mineffect/new_tetravortex/new_tetravortex_fire/new_tetravortex_fire",
        ["tetravortex/tetra_ball_02_wind/tetra_02_wind"] =
            "mineffect/new_tetravortex/new_tetravortex_wind/new_tetravortex_wind",
        ["tetravortex/tetra_ball_03_earth/tetra_03_earth"] =
            "mineffect/new_tetravortex/new_tetravortex_earth/new_tetravortex_earth",
        ["tetravortex/tetra_ball_04_water/tetra_04_water"] =
            "mineffect/new_tetravortex/new_tetravortex_water/new_tetravortex_water",
        ["tetravortex/tetra_ball_00_core_ground/tetra_ball_00_core_grd"] =
            "mineffect/new_tetravortex/new_tetravortex_ball_core_bottom/new_tetravortex_ball_core_bottom",
        ["tetravortex/tetra_01_fire_ground/tetra_01_fire_grd"] =
            "mineffect/new_tetravortex/new_tetravortex_fire_bottom/new_tetravortex_fire_bottom",
        ["tetravortex/tetra_02_wind_ground/tetra_02_wind_grd"] =
            "mineffect/new_tetravortex/new_tetravortex_wind_bottom/new_tetravortex_wind_bottom",
        ["tetravortex/tetra_03_earth_ground/tetra_03_earth_grd"] =
            "mineffect/new_tetravortex/new_tetravortex_earth_bottom/new_tetravortex_earth_bottom",
        ["tetravortex/tetra_04_water_ground/tetra_04_water_grd"] =
            "mineffect/new_tetravortex/new_tetravortex_water_bottom/new_tetravortex_water_bottom",

        // clientinfo traz aliases para variantes *_min, mas estas pastas nao existem no GRF.
        ["new_epiclesis/new_epiclesis_combine/new_epiclesis_combine"] =
            "mineffect/new_epiclesis/new_epiclesis_combine",
        ["new_armscannon/new_armscannon_explosion/new_armscannon_explosion"] =
            "mineffect/new_armscannon/new_armscannon_explosion/armscannon_explosion",
        ["new_armscannon/new_armscannon_explosion_bottom/new_armscannon_explosion_bottom"] =
            "mineffect/new_armscannon/new_armscannon_explosion_bottom/armscannon_explosion_bottom",
        ["new_cart_cannon/new_cart_cannon_explosion/new_cart_cannon_explosion"] =
            "mineffect/new_cart_cannon/new_cart_cannon_explosion/armscannon_explosion",
        ["new_cart_cannon/new_cart_cannon_explosion_bottom/new_cart_cannon_explosion_bottom"] =
            "mineffect/new_cart_cannon/new_cart_cannon_explosion_bottom/armscannon_explosion_bottom",
    };

    /// <summary>
    /// Anchored patterns that carry the two-digit number into the target, e.g.
    /// "new_powerswing/new_powerwing_03_clock/new_powerwing_03_clock" becomes
    /// "mineffect/new_powerswing/new_powerswing_03_clock/new_powerswing_03_clock"; the first rule
    /// whose result exists wins.
    /// </summary>
    private static readonly (Regex Padrao, string Troca)[] Regras =
    {
        (new("^new_powerswing/new_powerwing_(\\d\\d)_clock/new_powerwing_\\d\\d_clock$"),
            "mineffect/new_powerswing/new_powerswing_$1_clock/new_powerswing_$1_clock"),
        (new("^new_dragonbreath/new_dragonbreath_(\\d\\d)_clock/new_dragonbreath_\\d\\d_clock$"),
            "mineffect/new_dragonbreath/new_dragonbreath_fire_$1/new_dragonbreath_fire_$1"),
        (new("^new_dragonbreath_water/new_dragonbreath_water_(\\d\\d)_clock/new_dragonbreath_water_\\d\\d_clock$"),
            "mineffect/new_dragonbreath_water/new_dragonbreath_water_$1/new_dragonbreath_water_$1"),
        (new("^new_jackfrost/new_jackfrost/(new_jackfrost_\\d\\d)$"),
            "mineffect/new_jackfrost/new_jackfrost_ice/$1"),
    };

    /// <summary>
    /// Keyed by the original file and folder joined with '|', in their original case and not
    /// normalized.
    /// </summary>
    private static readonly Dictionary<string, (string Arquivo, string Pasta)> Cache = new();

    /// <summary>
    /// For example "mineffect/a/b" is checked as "data\texture\effect\mineffect\a\b.str".
    /// </summary>
    private static bool Existe(string caminho)
        => Vfs.Exists("data\\texture\\effect\\" + caminho.Replace('/', '\\') + ".str");

    /// <summary>
    /// Keeps the trailing separator: "a/b/c" gives "a/b/", and a name with no separator gives "".
    /// </summary>
    private static string Pasta(string caminho)
    {
        int i = caminho.LastIndexOfAny(new[] { '/', '\\' });
        return i < 0 ? "" : caminho[..(i + 1)];
    }

    public static void Trocar(ref string arquivo, ref string pasta)
    {
        // Null or empty names are returned unchanged and are not cached.
        if (string.IsNullOrEmpty(arquivo)) return;

        string chave = arquivo + "|" + pasta;
        // A cache hit repeats the earlier outcome without any Vfs lookups.
        if (Cache.TryGetValue(chave, out var ja)) { arquivo = ja.Arquivo; pasta = ja.Pasta; return; }

        string destinoArquivo = arquivo;
        // A null folder comes back as "", even when no replacement is found.
        string destinoPasta = pasta ?? "";
        // Matching is case-insensitive, but the "mineffect/" and "min_" fallbacks build their
        // results from the original-case name.
        string norm = arquivo.Replace('\\', '/').ToLowerInvariant();

        string? destino = null;
        if (Exatos.TryGetValue(norm, out var troca) && Existe(troca)) destino = troca;

        if (destino == null)
        {
            foreach (var regra in Regras)
            {
                if (!regra.Padrao.IsMatch(norm)) continue;
                // Because the patterns are anchored, Replace rewrites the whole path.
                string candidato = regra.Padrao.Replace(norm, regra.Troca);
                if (Existe(candidato)) { destino = candidato; break; }
            }
        }

        if (destino != null)
        {
            destinoArquivo = destino;
            // Single-name targets such as "jong_mini" have no '/', so the caller's folder is kept
            // for them.
            destinoPasta = destino.Contains('/') ? Pasta(destino) : destinoPasta;
        }
        else if (!norm.StartsWith("mineffect/") && norm.Contains('/') && Existe("mineffect/" + norm))
        {
            // For example "new_x/a/a" becomes "mineffect/new_x/a/a"; a folder "new_x/a/" becomes
            // "mineffect/new_x/a/", and an empty one is taken from the new path.
            destinoArquivo = "mineffect/" + arquivo.Replace('\\', '/');
            destinoPasta = destinoPasta.Length > 0
                ? "mineffect/" + destinoPasta.Replace('\\', '/')
                : Pasta(destinoArquivo);
        }
        else if (norm.Contains('/') && Existe(Pasta(norm) + "min_" + norm[(norm.LastIndexOf('/') + 1)..]))
        {
            // Prefixes only the last segment, e.g. "eff/spark" becomes "eff/min_spark"; the folder
            // is left unchanged.
            destinoArquivo = Pasta(arquivo) + "min_" + arquivo[(arquivo.LastIndexOfAny(new[] { '/', '\\' }) + 1)..];
        }
        else if (Existe(arquivo + "_min"))
        {
            // This is the only fallback that also applies to names without a folder; the folder is
            // left unchanged.
            destinoArquivo = arquivo + "_min";
        }

        // Unchanged results are cached too, so names with no reduced variant do not query the Vfs
        // again.
        Cache[chave] = (destinoArquivo, destinoPasta);
        arquivo = destinoArquivo;
        pasta = destinoPasta;
    }
}
