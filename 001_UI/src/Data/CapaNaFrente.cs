using System.Diagnostics;
using EvneVik.Core;
using EvneVik.Lua;
using EvneVik.Resources;

namespace EvneVik.Data;

/// <summary>
/// Capas e acessorios que vao por cima do personagem: em direcoes e acoes
/// especificas, e totalmente por cima (asa, capa).
/// </summary>
public static class CapaNaFrente
{
    /// <summary>
    /// Not read anywhere in this class; Roda builds its path from its own constant, so changing
    /// this value alone changes nothing.
    /// </summary>
    private const string Dir = @"data\luafiles514\lua files\spreditinfo\";

    /// <summary>
    /// Set before any loading starts, so the load runs at most once, even if a later step throws or
    /// leaves tables empty.
    /// </summary>
    private static bool carregou;
    private static readonly Dictionary<int, int> tipoPorJob = new();
    private static readonly Dictionary<int, int> tipoPorViewid = new();

    // [job] -> { acao -> { quadros que bloqueiam a capa } }
    private sealed class Quadros : Dictionary<int, Dictionary<int, HashSet<int>>> { }
    /// <summary>
    /// Each stays null when its Lua global is missing after the scripts run, and NaFrente then
    /// answers null for that sex and size.
    /// </summary>
    private static Quadros? grandeF, grandeM, pequenaF, pequenaM;
    private static readonly HashSet<int> porCimaDeTudo = new();

    private const int TIPO_GRANDE = 0, TIPO_PEQUENA = 1;

    /// <summary>
    /// Se a capa vai na frente (sim), atras (nao), ou quando nao ha informacao
    /// (null). Pelo codigo da capa, do sexo, da classe, da acao e do quadro.
    /// </summary>
    public static bool? NaFrente(int capa, int sexo, int classe, int acao, int quadro)
    {
        // A missing robe or a negative action or frame means there is no information, not
        // "behind".
        if (capa <= 0 || acao < 0 || quadro < 0) return null;
        Garantir();

        // A robe absent from LayerSizeTypeList leaves tipo at 0, so it is looked up in the large
        // tables.
        tipoPorViewid.TryGetValue(capa, out int tipo);
        // Only sexo 0 selects the female tables; any other value selects the male ones.
        var tabela = tipo == TIPO_PEQUENA ? (sexo == 0 ? pequenaF : pequenaM)
                                          : (sexo == 0 ? grandeF : grandeM);
        if (tabela == null) return null;

        // A tabela de classes traduz o codigo de job para o codigo de capa usado aqui
        if (tipoPorJob.TryGetValue(classe, out int refer)) classe = refer;

        // An unknown class yields null (no information), unlike an unknown action, which yields
        // true.
        if (!tabela.TryGetValue(classe, out var porAcao)) return null;
        // Acao ausente na tabela: nenhum quadro bloqueia a capa
        if (!porAcao.TryGetValue(acao, out var bloqueados)) return true;
        // The frame goes in front unless it is listed as blocked for that class and action.
        return !bloqueados.Contains(quadro);
    }

    /// <summary>Asa e capa que ficam por cima da arma.</summary>
    public static bool PorCimaDeTudo(int capa)
    {
        if (capa <= 0) return false;
        Garantir();
        return porCimaDeTudo.Contains(capa);
    }

    private static void Garantir()
    {
        if (carregou) return;
        carregou = true;
        var sw = Stopwatch.StartNew();
        var lua = ClientData.Lua;

        porCimaDeTudo.Clear();
        // Only positive numeric values are taken; the keys of RobeTopLayer are ignored.
        if (lua.Globals["RobeTopLayer"] is LuaTable rb)
            foreach (var v in rb.Hash.Values)
                if (v is double vd && vd > 0) porCimaDeTudo.Add((int)vd);

        // Alias usado por alguns arquivos
        if (lua.Globals["JOBID"] == null) lua.Globals["JOBID"] = lua.Globals["JTtbl"];

        // The scripts run in this order, so a global defined again by a later file replaces the
        // earlier value.
        Roda(lua, "2dlayerdir_f.lub");
        Roda(lua, "_new_2dlayerdir_f.lub");
        Roda(lua, "_new_biglayerdir_female.lub");
        Roda(lua, "_new_biglayerdir_male.lub");
        Roda(lua, "_new_smalllayerdir_female.lub");
        Roda(lua, "_new_smalllayerdir_male.lub");

        Preenche(lua.Globals["LayerSizeTypeList"] as LuaTable, tipoPorViewid);
        Preenche(lua.Globals["LAYER_ALL_TABLE_LIST"] as LuaTable, tipoPorJob);

        // These globals must be converted before the loop below nulls them.
        grandeF = Converte(lua.Globals["_New_BigLayerDir_F"] as LuaTable);
        grandeM = Converte(lua.Globals["_New_BigLayerDir_M"] as LuaTable);
        pequenaF = Converte(lua.Globals["_New_SmallLayerDir_F"] as LuaTable);
        pequenaM = Converte(lua.Globals["_New_SmallLayerDir_M"] as LuaTable);

        // Sao grandes: libera os globais depois de converter
        foreach (string n in new[] { "_New_BigLayerDir_F", "_New_BigLayerDir_M",
                                     "_New_SmallLayerDir_F", "_New_SmallLayerDir_M" })
            lua.Globals[n] = null;

        // The class counts cover only the large tables, not the small ones.
        Log.Info($"Capas na frente/atras: {grandeF?.Count ?? 0}/{grandeM?.Count ?? 0} classes (F/M), " +
                 $"{porCimaDeTudo.Count} capas por cima de tudo, em {sw.ElapsedMilliseconds} ms");
    }

    // Uma tabela nunca deve cair se o arquivo trouxer alguma surpresa.
    private static void Roda(LuaState lua, string nome)
    {
        const string pasta = @"data\luafiles514\lua files\spreditinfo\";
        string caminho = pasta + nome;
        byte[]? bruto = Vfs.Read(caminho);
        // A missing file only logs a warning; the other files still run.
        if (bruto == null) { Log.Warn("Lua ausente: " + caminho); return; }
        // A script that fails partway keeps whatever globals it set before the error.
        try { lua.DoBuffer(bruto, caminho); }
        catch (Exception ex) { Log.Warn($"Erro executando {caminho}: {ex.Message}"); }
    }

    private static void Preenche(LuaTable? t, Dictionary<int, int> destino)
    {
        // Entries without a numeric key and value are skipped; doubles are truncated to int.
        if (t == null) return;
        foreach (var kv in t.Hash)
            if (kv.Key is double k && kv.Value is double v)
                destino[(int)k] = (int)v;
    }

    private static Quadros? Converte(LuaTable? raiz)
    {
        if (raiz == null) return null;
        var resultado = new Quadros();
        foreach (var kv in raiz.Hash)
        {
            if (kv.Key is not double) continue;
            // The expected shape is [job][action] = { blocked frames }, with non-numeric keys and
            // non-table values skipped.
            if (kv.Value is not LuaTable porClasse) continue;

            var novoClasse = new Dictionary<int, HashSet<int>>();
            foreach (var ka in porClasse.Hash)
            {
                if (ka.Key is not double) continue;
                if (ka.Value is not LuaTable porQuadro) continue;

                var bloqueados = new HashSet<int>();
                // The frame numbers come from the values; the inner keys are ignored.
                foreach (var val in porQuadro.Hash.Values)
                    if (val is double q) bloqueados.Add((int)q);
                novoClasse[(int)(double)ka.Key] = bloqueados;
            }
            resultado[(int)(double)kv.Key] = novoClasse;
        }
        return resultado;
    }
}
