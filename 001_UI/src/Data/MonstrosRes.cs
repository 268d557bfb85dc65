using EvneVik.Lua;

namespace EvneVik.Data;

/// <summary>
/// HP, RES e MRES de cada monstro, da tabela <c>MonstrosRes</c> das tabelas do projeto:
/// <c>MonstrosRes[classe] = { hp = 55, res = 0, mres = 0 }</c>.
/// </summary>
public static class MonstrosRes
{
    /// <summary>Os números do monstro; false (e zeros) quando a classe não está na tabela.</summary>
    public static bool Pegar(int classe, out (long hp, int res, int mres) dados)
    {
        // Cleared first so the false path always hands back zeros.
        dados = default;
        // The class is looked up as a double because Lua table keys are numbers.
        if ((ClientData.Lua.Globals["MonstrosRes"] as LuaTable)?[(double)classe] is not LuaTable t) return false;
        // Missing fields become 0. The casts truncate, so 55.9 gives 55.
        dados = (t["hp"] is double hp ? (long)hp : 0, t["res"] is double res ? (int)res : 0, t["mres"] is double mres ? (int)mres : 0);
        return true;
    }
}
