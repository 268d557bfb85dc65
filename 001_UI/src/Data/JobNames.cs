/*
 * Turns a class id into a name for display. Get looks first in a fixed table for the current
 * language, then in the client's PCJobNameTable in the Lua state of ClientData, and last falls
 * back to the bare number. The Lua step only finds names once the client tables have run in that
 * state; before then, any id missing from the fixed table comes out as a number.
 */
using EvneVik.Lua;
using EvneVik.Core;

namespace EvneVik.Data;

/// <summary>
/// Nomes de classe (id -> nome), em português ou inglês. Sem entrada, cai na
/// <c>PCJobNameTable</c> do cliente e, por fim, no número.
/// </summary>
public static class JobNames
{
    /// <summary>
    /// Several ids share one name (4054 and 4060 are both "Cavaleiro Runico", and 4072, 4079 and
    /// 4401 are all "Renegado"), so a name does not lead back to a single id. Ids 13, 21 and 22
    /// have no entry and go on to the client table.
    /// </summary>
    static readonly Dictionary<int, string> pt = new()
    {
        [0] = "Aprendiz", [1] = "Espadachim", [2] = "Mago", [3] = "Arqueiro",
        [4] = "Novico", [5] = "Mercador", [6] = "Gatuno",
        [7] = "Cavaleiro", [8] = "Sacerdote", [9] = "Bruxo", [10] = "Ferreiro",
        [11] = "Caçador", [12] = "Mercenario",
        [14] = "Templario", [15] = "Monge", [16] = "Sabio", [17] = "Arruaceiro", [18] = "Alquimista",
        [19] = "Bardo", [20] = "Odalisca",
        [23] = "Superaprendiz",
        [24] = "Justiceiro", [25] = "Ninja",
        [4001] = "Aprendiz T.", [4002] = "Espadachim T.", [4003] = "Mago T.", [4004] = "Arqueiro T.",
        [4005] = "Novico T.", [4006] = "Mercador T.", [4007] = "Gatuno T.", [4008] = "Lorde",
        [4009] = "Sumo Sacerdote", [4010] = "Arquimago", [4011] = "Mestre-Ferreiro", [4012] = "Atirador de Elite",
        [4013] = "Algoz", [4015] = "Paladino", [4016] = "Mestre",
        [4017] = "Professor", [4018] = "Desordeiro", [4019] = "Criador", [4020] = "Menestrel",
        [4021] = "Cigana", [4046] = "Taekwon", [4047] = "Mestre Taekwon", [4049] = "Espiritualista",
        [4400] = "Ninja Rank E", [4401] = "Renegado",
        [4054] = "Cavaleiro Runico", [4055] = "Arcano", [4056] = "Sentinela", [4057] = "Arcebispo",
        [4058] = "Mecanico", [4059] = "Sicario",
        [4060] = "Cavaleiro Runico", [4061] = "Arcano", [4062] = "Sentinela", [4063] = "Arcebispo",
        [4064] = "Mecanico", [4065] = "Sicario",
        [4066] = "Guardiao Real", [4067] = "Feiticeiro", [4068] = "Trovador",
        [4069] = "Musa", [4070] = "Shura", [4071] = "Bioquimico", [4072] = "Renegado",
        [4073] = "Guardiao Real", [4074] = "Feiticeiro", [4075] = "Trovador",
        [4076] = "Musa", [4077] = "Shura", [4078] = "Bioquimico", [4079] = "Renegado",
        [4190] = "Superaprendiz",
        [4211] = "Kagerou", [4212] = "Oboro",
        [4215] = "Insurgente", [4218] = "Invocador",
        [4351] = "Druida", [4353] = "Karnos", [4355] = "Alitea"
    };

    /// <summary>
    /// Only the first and transcendent classes plus 4400 and 4401 are here, so in English an id
    /// such as 4054 goes on to the client table, while in Portuguese it is answered from pt.
    /// </summary>
    static readonly Dictionary<int, string> en = new()
    {
        [0] = "Novice", [1] = "Swordman", [2] = "Magician", [3] = "Archer",
        [4] = "Acolyte", [5] = "Merchant", [6] = "Thief",
        [7] = "Knight", [8] = "Priest", [9] = "Wizard", [10] = "Blacksmith",
        [11] = "Hunter", [12] = "Assassin",
        [14] = "Crusader", [15] = "Monk", [16] = "Sage", [17] = "Rogue", [18] = "Alchemist",
        [19] = "Bard", [20] = "Dancer",
        [23] = "Super Novice",
        [24] = "Gunslinger", [25] = "Ninja",
        [4001] = "High Novice", [4002] = "High Swordman", [4003] = "High Magician", [4004] = "High Archer",
        [4005] = "High Acolyte", [4006] = "High Merchant", [4007] = "High Thief", [4008] = "Lord Knight",
        [4009] = "High Priest", [4010] = "High Wizard", [4011] = "Whitesmith", [4012] = "Sniper",
        [4013] = "Assassin Cross", [4015] = "Paladin", [4016] = "Champion",
        [4017] = "Professor", [4018] = "Stalker", [4019] = "Creator", [4020] = "Clown",
        [4021] = "Gypsy", [4046] = "Taekwon", [4047] = "Star Gladiator", [4049] = "Soul Linker",
        [4400] = "Ninja Rank E", [4401] = "Renegado",
    };

    /// <summary>
    /// Nome para mostrar da classe: da tabela do idioma; sem entrada, da <c>PCJobNameTable</c> do
    /// cliente, traduzido; senão, o número.
    /// </summary>
    public static string Get(int job)
    {
        // The language is checked on every call, so a change in Lang shows on the next lookup with
        // nothing to reload.
        if ((Lang.IsEnglish ? en : pt).TryGetValue(job, out string? k)) return k;
        // The id is cast to double because client tables are keyed by Lua numbers. An empty string
        // counts as no entry and falls through to the number.
        if (ClientData.Lua.Globals["PCJobNameTable"] is LuaTable outras &&
            outras[(double)job] is string s3 && s3.Length > 0)
            return Enc.ToDisplay(s3);
        // For example, id 9999 with no entry in either table gives the pattern "Classe {0}" filled
        // with 9999 through Lang.F.
        return Lang.F("Classe {0}", job);
    }
}
