/*
 * Holds the static lookup tables the world scene reads, mostly skill-id and status-name maps to
 * effect names, poses and sounds, plus colors for chat and notice kinds, along with public static
 * switches other code can set. It also holds a texture survey: AnotarTexturasDaArvore walks a node
 * tree depth-first and hands each node's materials and direct textures to AnotarTexturasDoMaterial
 * and AnotarTextura. All three fill one DespejoDeTexturas passed by ref, and textures are keyed by
 * RID, so a texture reached from several nodes or slots is recorded once with a use count. The
 * file ends with small handlers that toggle HUD windows, some routed through AbrirJanelaNoSoak
 * with a key string.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using MoonSharp.Interpreter;
using EvneVik.Core;
using EvneVik.UI;

namespace EvneVik.Game;

public partial class WorldScene : Node
{
    /// <summary>
    /// Map names, all lowercase, kept in a fixed order; lookups elsewhere must use the same
    /// spelling.
    /// </summary>
    private static readonly string[] mapasDoSoak = new[] { "prontera", "prt_fild08", "izlude", "geffen", "gef_fild10", "payon", "pay_fild01", "morocc", "moc_fild12", "alberta", "aldebaran", "mjolnir_02", "comodo", "juno", "hugel", "lighthalzen", "einbroch", "amatsu" };
    /// <summary>
    /// These public static fields are process-wide, so a value set for one scene instance stays in
    /// effect for every later one until it is reassigned.
    /// </summary>
    public static int TestCompanion = -1;
    public static int TestOpenTeclas = -1;
    public static int TestOpenEmotes = -1;
    public static int TestEmote = -1;
    public static int TestAssistenteAba = -1;
    public static int TestAtaqueDist = 9;
    public static int TestMostrarEquip = -1;
    public static bool TesteSemPreMover = true;
    public static AssistenteCfg Assistente = new AssistenteCfg();
    private static readonly HashSet<int> idd = new HashSet<int>();
    private static readonly Color corDosAvisosDaSala = new Color(0.6f, 0.85f, 1f);
    private static readonly Color corDosAvisosDeComando = new Color(0.7f, 0.85f, 1f);
    public static bool MostrarErros = true;
    private static readonly Color corDoCla = new Color(0.75f, 1f, 0.8f);
    public static bool SemJanelasGrudando = false;
    public static bool AvisoDeLogin = true;
    public static string RespostaAutomatica = "";
    private static readonly Color corDosAvisosDePetEHomunculo = new Color(1f, 0.8f, 0.6f);
    public static int TestSkillDist = 2;
    /// <summary>
    /// Monster job id to projectile effect name; 12 of the 19 entries share "ef_arrow_projectile",
    /// and the rest each have their own name. A job missing from the map has no entry here, so
    /// callers must handle a failed lookup.
    /// </summary>
    private static readonly Dictionary<int, string> projetilPorJobDeMonstro = new Dictionary<int, string> { { 1016, "ef_arrow_projectile" }, { 1189, "ef_arrow_projectile" }, { 1253, "ef_arrow_projectile" }, { 1258, "ef_arrow_projectile" }, { 1276, "ef_arrow_projectile" }, { 1282, "ef_arrow_projectile" }, { 1285, "ef_arrow_projectile" }, { 1638, "ef_arrow_projectile" }, { 1644, "ef_arrow_projectile" }, { 1650, "ef_arrow_projectile" }, { 1656, "ef_arrow_projectile" }, { 1829, "ef_arrow_projectile" }, { 1495, "ef_stone_shooter_projectile" }, { 1498, "ef_wootan_shooter_projectile" }, { 1410, "ef_peach_tree_projectile" }, { 1413, "ef_hermit_projectile" }, { 1500, "ef_parasite_projectile" }, { 1688, "ef_tanee_projectile" }, { 1865, "ef_ragged_projectile" } };
    private static readonly string[] nomesDosAtributosBasicos = new[] { "str", "agi", "vit", "int", "dex", "luk" };
    private static readonly string[] nomesDosAtributosTrait = new[] { "pow", "sta", "wis", "spl", "con", "crt" };
    private static readonly Color igo = new Color(0.65f, 0.85f, 1f);
    /// <summary>
    /// Pairs of search text and replacement text. Where two phrases share a start, the longer one
    /// comes first, as "Voce esta" before "Voce" and "Nao ha" before " nao ", so running the pairs
    /// in array order rewrites the longer phrase before a shorter one can split it.
    /// </summary>
    private static readonly (string, string)[] igx = new[]
    {
        ("Voce esta", "Voc\u00ea est\u00e1"),
        ("Voce", "Voc\u00ea"),
        ("voce", "voc\u00ea"),
        ("Nao e possivel", "N\u00e3o \u00e9 poss\u00edvel"),
        ("Nao ha", "N\u00e3o h\u00e1"),
        ("nao ha", "n\u00e3o h\u00e1"),
        (" nao ", " n\u00e3o "),
        ("So da para", "S\u00f3 d\u00e1 para"),
        (" so pode", " s\u00f3 pode"),
        ("Punicao", "Puni\u00e7\u00e3o"),
        ("punicao", "puni\u00e7\u00e3o"),
    };
    private static readonly Godot.Color corDoChatDaGuilda = new Godot.Color(0.7f, 1f, 0.55f);
    private static readonly Godot.Color corDosAvisosDaGuilda = new Godot.Color(0.75f, 0.95f, 0.6f);
    private static readonly Godot.Color iip = new Godot.Color(0.3f, 0.8f, 1f, 0.55f);
    private static readonly Godot.Color iiq = new Godot.Color(0.15f, 0.95f, 0.3f, 0.6f);
    private static readonly Godot.Color iir = new Godot.Color(0.4f, 0.8f, 1f, 0.38f);
    private static readonly Godot.Color iis = new Godot.Color(1f, 0.3f, 0.3f, 0.38f);
    private static readonly Godot.Color iit = new Godot.Color(1f, 0.6f, 0.15f, 0.35f);
    private static readonly Color corDosAvisosDoSistema = new Color(0.75f, 0.9f, 1f);
    private static readonly Color ijn = new Color(1f, 0.85f, 0.45f);
    private static readonly string[] nomesDasAbasCash = new[] { "Visual Top", "Visual Mid", "Utilidades", "Aluguel", "Visual Bot", "Visual Capa", "Consumiveis", "Caixas", "Promocao" };
    /// <summary>
    /// Status name to one or more effect names. Values mix numeric strings and named keys, and a
    /// few entries carry two, as EFST_DRAGONIC_AURA with "1726" and "1727". Two status names may
    /// share an effect, as both HALLUCINATIONWALK entries map to "792".
    /// </summary>
    private static readonly Dictionary<string, string[]> efeitosPorNomeDeStatus = new Dictionary<string, string[]>
    {
        { "EFST_DRAGONIC_AURA", new[] { "1726", "1727" } },
        { "EFST_SERVANT_SIGN", new[] { "ef_dk_sinal_fica" } },
        { "EFST_ENERGYCOAT", new[] { "169" } },
        { "EFST_SIREN", new[] { "ef_sereia_coracao" } },
        { "EFST_SPORE_EXPLOSION_DEBUFF", new[] { "ef_esporo_marca" } },
        { "EFST_HELLS_PLANT_ARMOR", new[] { "ef_planta_infernal" } },
        { "EFST_GUARD_STANCE", new[] { "buff_guard_stance" } },
        { "EFST_ATTACK_STANCE", new[] { "buff_attack_stance" } },
        { "EFST_HOLY_S", new[] { "buff_holy_shield" } },
        { "EFST_GUARDIAN_S", new[] { "buff_guardian_shield" } },
        { "EFST_DANCING_KNIFE", new[] { "buff_dancing_knife" } },
        { "EFST_UNLIMIT", new[] { "buff_unlimit" } },
        { "EFST_CALAMITYGALE", new[] { "buff_calamitygale" } },
        { "EFST_RISING_SUN", new[] { "st_rising_sun" } },
        { "EFST_NOON_SUN", new[] { "st_noon_sun" } },
        { "EFST_SUNSET_SUN", new[] { "st_sunset_sun" } },
        { "EFST_RISING_MOON", new[] { "st_rising_moon" } },
        { "EFST_MIDNIGHT_MOON", new[] { "st_midnight_moon" } },
        { "EFST_DAWN_MOON", new[] { "st_dawn_moon" } },
        { "EFST_SKY_ENCHANT", new[] { "st_sky_enchant" } },
        { "EFST_BREAKINGLIMIT", new[] { "st_breakinglimit" } },
        { "EFST_RULEBREAK", new[] { "st_rulebreak" } },
        { "EFST_VIGOR", new[] { "st_vigor" } },
        { "EFST_TEMPORARY_COMMUNION", new[] { "st_temporary_communion" } },
        { "EFST_MYSTIC_SYMPHONY", new[] { "st_mystic_symphony" } },
        { "EFST_HEAVEN_AND_EARTH", new[] { "st_heaven_and_earth" } },
        { "EFST_T_FIRST_GOD", new[] { "st_t_first_god" } },
        { "EFST_T_SECOND_GOD", new[] { "st_t_second_god" } },
        { "EFST_T_THIRD_GOD", new[] { "st_t_third_god" } },
        { "EFST_T_FOURTH_GOD", new[] { "st_t_fourth_god" } },
        { "EFST_T_FIVETH_GOD", new[] { "st_t_fiveth_god" } },
        { "EFST_HIDDEN_CARD", new[] { "st_hidden_card" } },
        { "EFST_HOGOGONG", new[] { "st_hogogong" } },
        { "EFST_MYSTERY_POWDER", new[] { "st_mystery_powder" } },
        { "EFST_SHADOW_CLOCK", new[] { "st_shadow_clock" } },
        { "EFST_NIGHTMARE", new[] { "st_nightmare" } },
        { "EFST_GROGGY", new[] { "st_groggy" } },
        { "EFST_TARGET_MARKER", new[] { "st_target_marker" } },
        { "EFST_BLOCK_SEAL", new[] { "st_block_seal" } },
        { "EFST_MEDIALE", new[] { "1810" } },
        { "EFST_COMPETENTIA", new[] { "1852", "1853" } },
        { "EFST_WINDSIGN", new[] { "1900" } },
        { "EFST_SECOND_JUDGE", new[] { "1981" } },
        { "EFST_THIRD_EXOR_FLAME", new[] { "1985" } },
        { "EFST_DEADLY_DEFEASANCE", new[] { "1741" } },
        { "EFST_HANDICAPSTATE_FROSTBITE", new[] { "2270" } },
        { "EFST_HANDICAPSTATE_LIGHTNINGSTRIKE", new[] { "2268" } },
        { "EFST_HANDICAPSTATE_CRYSTALLIZATION", new[] { "2273" } },
        { "EFST_HANDICAPSTATE_CONFLAGRATION", new[] { "2269" } },
        { "EFST_CHILL", new[] { "1055" } },
        { "EFST_DARKCROW", new[] { "1040" } },
        { "EFST_OFFERTORIUM", new[] { "1057" } },
        { "EFST_TELEKINESIS_INTENSE", new[] { "1048" } },
        { "EFST_ORATIO", new[] { "755" } },
        { "EFST_VENOMIMPRESS", new[] { "788" } },
        { "EFST_WIDEWEB", new[] { "404" } },
        { "EFST_FLOWER_LEAF", new[] { "ef_petalas" } },
        { "EFST_ZANGETSU", new[] { "1003" } },
        { "EFST_GENSOU", new[] { "1005", "963" } },
        { "EFST_KAGEMUSYA", new[] { "1004" } },
        { "EFST_HALLUCINATIONWALK", new[] { "792" } },
        { "EFST_NPC_HALLUCINATIONWALK", new[] { "792" } },
        { "EFST_STRIKING", new[] { "925" } },
        { "EFST_FROSTMISTY", new[] { "789" } },
        { "EFST_COLD", new[] { "940" } },
        { "EFST_SHADOWFORM", new[] { "809" } },
        { "EFST_MANHOLE", new[] { "st_manhole" } },
        { "EFST_CRYSTAL", new[] { "673" } },
        { "EFST_BURNT", new[] { "1054" } },
        { "EFST_DUPLELIGHT", new[] { "833" } },
    };
    /// <summary>
    /// Extra effect for four status names that also appear in efeitosPorNomeDeStatus;
    /// EFST_T_FIVETH_GOD has an entry in the other table but none here.
    /// </summary>
    private static readonly Dictionary<string, string> efeitoFinalPorNomeDeStatus = new Dictionary<string, string>
    {
        { "EFST_T_FIRST_GOD", "st_t_first_god_fim" },
        { "EFST_T_SECOND_GOD", "st_t_second_god_fim" },
        { "EFST_T_THIRD_GOD", "st_t_third_god_fim" },
        { "EFST_T_FOURTH_GOD", "st_t_fourth_god_fim" },
    };
    /// <summary>
    /// Each tuple is a status name, a sound path or name, and a flag; the first entry's path sits
    /// under "effect/" and the second has no folder prefix.
    /// </summary>
    private static readonly (string, string, bool)[] sonsDeStatus = new[]
    {
        ("EFST_SOULCURSE", "effect/s포이즌버스터", true),
        ("EFST_CHASEWALK2", "lava_golem_move", false),
        ("EFST_GRAVITYCONTROL", "effect/t_캐스팅", false),
    };
    private static readonly Godot.Color PartyChatColor = new Godot.Color(0.55f, 0.85f, 1f);
    private static readonly Godot.Color corDosAvisosDoGrupo = new Godot.Color(0.6f, 0.9f, 1f);
    private static readonly Godot.Color ColInfo = new Godot.Color(1f, 0.85f, 0.45f);
    private static readonly Godot.Color ColBad = new Godot.Color(1f, 0.5f, 0.45f);
    private static readonly HashSet<int> skillsComMergulhoDoFalcao = new HashSet<int> { 129, 381, 5326, 5329, 6520 };
    private static readonly HashSet<int> skillsComAvancoDoWarg = new HashSet<int> { 2243, 2244 };
    private static readonly HashSet<int> skillsNoChaoComMergulhoDoFalcao = new HashSet<int> { 130, 131 };
    /// <summary>
    /// Skill id to an int effect id, read by key; a skill not listed gets no entry from this map.
    /// </summary>
    private static readonly Dictionary<int, int> efeitoDeRostoPorSkill = new Dictionary<int, int> { { 2008, 1380 }, { 5004, 1388 }, { 2261, 5600 } };
    /// <summary>
    /// Starts empty and is filled at runtime; being static, its entries are shared by every
    /// WorldScene and live for the whole process.
    /// </summary>
    private static readonly Dictionary<int, Texture2D> iconesDeCarrinhoPorTipo = new Dictionary<int, Texture2D>();
    /// <summary>
    /// Skill id to an effect name; all 17 values end in "_tapete", and the number in the value
    /// differs from its key, as 319 maps to "286_tapete".
    /// </summary>
    private static readonly Dictionary<int, string> tapeteDeCancaoPorSkill = new Dictionary<int, string> { { 319, "286_tapete" }, { 320, "287_tapete" }, { 321, "288_tapete" }, { 322, "289_tapete" }, { 327, "291_tapete" }, { 328, "292_tapete" }, { 329, "293_tapete" }, { 330, "294_tapete" }, { 306, "278_tapete" }, { 307, "279_tapete" }, { 308, "280_tapete" }, { 309, "281_tapete" }, { 310, "282_tapete" }, { 311, "283_tapete" }, { 312, "284_tapete" }, { 313, "285_tapete" }, { 488, "517_tapete" } };
    /// <summary>
    /// Skill id to a five-int tuple. Some entries use -1 in the third or fifth field, as 263 holds
    /// (0, 7, -1, 11, -1), so code reading these fields must accept negatives.
    /// </summary>
    private static readonly Dictionary<int, (int, int, int, int, int)> posesDeGolpePorSkill = new Dictionary<int, (int, int, int, int, int)>
    {
        { 270, (1, 2, 1000, 12, 0) }, { 266, (3, 4, 1100, 12, 0) }, { 267, (3, 4, 1100, 12, 0) }, { 261, (0, 0, 500, 12, 0) },
        { 262, (0, 0, 500, 12, 0) }, { 269, (3, 3, 3000, 12, 0) }, { 268, (0, 0, 1000, 12, 0) }, { 263, (0, 7, -1, 11, -1) },
        { 271, (0, 7, 3500, 11, 770) }, { 272, (5, 5, -1, 12, 0) }, { 273, (1, 2, -1, 12, 0) }, { 370, (3, 4, -1, 12, 0) },
        { 371, (4, 4, -1, 12, 0) }, { 2326, (4, 4, -1, 12, 0) }, { 2327, (5, 5, -1, 12, 0) }, { 2330, (5, 5, -1, 12, 0) },
        { 2328, (1, 2, -1, 12, 0) }, { 2329, (3, 3, -1, 12, 0) }, { 2518, (3, 4, 1100, 12, 0) }, { 2334, (3, 3, 3000, 12, 0) },
        { 5238, (1, 1, 500, 12, 0) }, { 5239, (1, 1, 500, 12, 0) }, { 5242, (1, 1, 500, 12, 0) }, { 5247, (5, 5, 500, 12, 0) },
        { 5254, (2, 2, 500, 12, 0) }, { 5251, (2, 2, 500, 12, 0) }, { 5252, (2, 2, 500, 12, 0) }, { 5253, (2, 2, 500, 12, 0) },
        { 5214, (1, 3, 500, 12, 300) }, { 5220, (1, 3, 500, 12, 300) }, { 5230, (1, 3, 500, 12, 300) }, { 5350, (1, 3, 500, 12, 300) },
        { 5357, (1, 3, 500, 12, 300) }, { 2564, (0, 7, 3500, 11, 770) }, { 421, (5, 5, 500, 12, 0) }
    };
    /// <summary>
    /// Same tuple shape as posesDeGolpePorSkill. Some keys are in both maps with different values,
    /// as 5214 is (1, 3, 500, 12, 300) there and (1, 1, 500, 12, 0) here, while 5350 holds the same
    /// tuple in both, so which map is read changes the result.
    /// </summary>
    private static readonly Dictionary<int, (int, int, int, int, int)> posesDeUsoPorSkill = new Dictionary<int, (int, int, int, int, int)>
    {
        { 5214, (1, 1, 500, 12, 0) }, { 5220, (1, 1, 500, 12, 0) }, { 5216, (1, 3, 500, 12, 300) }, { 5230, (1, 3, 500, 12, 300) },
        { 5237, (1, 3, 500, 12, 300) }, { 5221, (1, 3, 500, 12, 300) }, { 5227, (1, 3, 500, 12, 300) }, { 5229, (1, 3, 500, 12, 300) },
        { 5243, (1, 2, 1100, 12, 0) }, { 5244, (1, 2, 1100, 12, 0) }, { 364, (0, 3, 1000, 11, 400) }, { 355, (0, 5, 1000, 4, 600) },
        { 326, (0, 0, 1200, 12, 0) }, { 318, (4, 5, 1800, 12, 0) }, { 1010, (4, 5, 1800, 12, 0) }, { 5361, (1, 3, 500, 12, 300) },
        { 5363, (1, 3, 500, 12, 300) }, { 5350, (1, 3, 500, 12, 300) }, { 5317, (0, 0, 700, 12, 0) }, { 5321, (0, 0, 500, 12, 0) },
        { 5331, (0, 2, 500, 3, 300) }, { 5332, (0, 2, 500, 3, 300) }, { 5333, (0, 2, 500, 3, 300) }, { 5335, (0, 2, 500, 3, 300) }
    };
    /// <summary>
    /// Skill ids kept in a set, so membership checks are constant time and a repeated id would be
    /// stored once.
    /// </summary>
    private static readonly HashSet<int> skillsSemPoseNemGrito = new HashSet<int> { 714, 717, 726, 2215, 2484, 2491, 2594, 3028, 5030, 5034, 5202, 5209, 5219, 5223, 5226, 5231, 5236, 5274, 5307, 5308, 5309, 5310, 5354, 5382, 5383, 5385, 6522, 8427, 8429, 8432, 8436, 8438, 8441, 774, 2573, 2595, 5224, 5394 };
    private static readonly HashSet<int> skillsNoChaoDeUsoRepetido = new HashSet<int> { 83, 769, 5028, 5042, 5412, 5455 };
    private static readonly Godot.Color corDosAvisosDeAmigos = new Godot.Color(0.7f, 1f, 0.7f);
    private static readonly Godot.Color ipw = new Godot.Color(1f, 0.85f, 0.5f);
    /// <summary>
    /// Plain array, so a membership check scans all six values.
    /// </summary>
    private static readonly int[] statusQueContamComoMorte = new[] { 149, 160, 1056, 1057, 1058, 1059 };
    /// <summary>
    /// Two separate Random instances, each seeded at type initialization, so draws from one do not
    /// shift the sequence of the other.
    /// </summary>
    private static readonly System.Random sorteioDaIlusao = new System.Random();
    private static readonly System.Random sorteioDosPeixes = new System.Random();
    /// <summary>
    /// Status name to a single power-of-two value, so values can be OR-ed into one mask. Names
    /// sharing a value set the same bit, as the four QUICKEN and concentration names all give 1,
    /// and ASSUMPTIO, ASSUMPTIO2 and ASSUMPTIO_BUFF all give 2048.
    /// </summary>
    private static readonly (string, int)[] virtudePorNomeDeEfst = new[] { ("EFST_TWOHANDQUICKEN", 1), ("EFST_ONEHANDQUICKEN", 1), ("EFST_SPEARQUICKEN", 1), ("EFST_LKCONCENTRATION", 1), ("EFST_OVERTHRUST", 2), ("EFST_OVERTHRUSTMAX", 2), ("EFST_SWOO", 2), ("EFST_ENERGYCOAT", 4), ("EFST_EXPLOSIONSPIRITS", 8), ("EFST_STEELBODY", 16), ("EFST_AURABLADE", 64), ("EFST_BERSERK", 128), ("EFST_MAGICPOWER", 256), ("EFST_MOON", 512), ("EFST_MARIONETTE_MASTER", 1024), ("EFST_MARIONETTE", 1024), ("EFST_ASSUMPTIO", 2048), ("EFST_ASSUMPTIO2", 2048), ("EFST_ASSUMPTIO_BUFF", 2048), ("EFST_SG_SUN_WARM", 4096), ("EFST_SG_MOON_WARM", 4096), ("EFST_SG_STAR_WARM", 4096), ("EFST_KAITE", 8192), ("EFST_NJ_BUNSINJYUTSU", 16384), ("EFST_SOULLINK", 32768), ("EFST_SOULFAIRY", 32768), ("EFST_SOULFALCON", 32768), ("EFST_SOULGOLEM", 32768), ("EFST_SOULDIVISION", 32768), ("EFST_PROPERTYUNDEAD", 65536), ("EFST_DA_CONTRACT", 131072), ("EFST_CAMOUFLAGE", 262144), ("EFST_STEALTHFIELD", 262144) };
    private static readonly HashSet<string> efeitosDeVirtudeOcultosNaPedraOuGelo = new HashSet<string> { "203", "254", "1132", "418", "586" };
    private static readonly Color corDaFuriaNoCorpo = new Color(0.98039216f, 0.78431374f, 0.78431374f);
    private static readonly Color corDoLampejoDaFuria = new Color(0.98039216f, 0.98039216f, 0.98039216f);
    /// <summary>
    /// Records one texture in the dump, estimates its memory and counts each further time it is
    /// seen. Callers pass null textures freely, since the guard below drops them.
    /// </summary>
    private static void AnotarTextura(Godot.Texture cx, Godot.Node cy, ref DespejoDeTexturas db)
    {
        // A freed Godot object can still be referenced from C#, so IsInstanceValid is checked
        // before GetRid is called on it.
        if (cx == null || !Godot.GodotObject.IsInstanceValid(cx))
            return;
        // The RID is the dedup key, so a texture met on many nodes or material slots is stored
        // once, with the path and group of the first node that reached it.
        Godot.Rid rid = cx.GetRid();
        TexturaAchada registro;
        // On a repeat only Usos is bumped; size, format and node path stay as they were recorded
        // the first time.
        if (db.Texturas.TryGetValue(rid, out registro))
        {
            registro.Usos++;
            return;
        }
        registro = new TexturaAchada { Textura = cx, CaminhoDoNo = cy.GetPath().ToString(), Grupo = GrupoDoNo(cy), Usos = 1 };
        // Stays Rgba8 for ViewportTexture and other Texture2D kinds, since their format is not
        // read below, so their size estimate uses Rgba8's bytes per pixel.
        Godot.Image.Format formato = Godot.Image.Format.Rgba8;
        bool flag = false;
        int num;
        long smallestFrameBytes;
        // ImageTexture is tested before Texture2D because it is a Texture2D subclass; its flag is
        // set to true without checking mipmaps, so its estimate always includes the mip chain.
        if (cx is Godot.ImageTexture imageTexture)
        {
            registro.Largura = imageTexture.GetWidth();
            registro.Altura = imageTexture.GetHeight();
            formato = imageTexture.GetFormat();
            flag = true;
        }
        else
        {
            // Texture2DArray is the only kind whose layer count and real mipmap state are read.
            Godot.Texture2DArray texture2DArray = cx as Godot.Texture2DArray;
            if (texture2DArray != null)
            {
                registro.Largura = texture2DArray.GetWidth();
                registro.Altura = texture2DArray.GetHeight();
                registro.Camadas = texture2DArray.GetLayers();
                formato = texture2DArray.GetFormat();
                flag = texture2DArray.HasMipmaps();
            }
            else if (cx is Godot.ViewportTexture viewportTexture)
            {
                registro.Largura = viewportTexture.GetWidth();
                registro.Altura = viewportTexture.GetHeight();
            }
            else if (cx is Godot.Texture2D texture2D)
            {
                registro.Largura = texture2D.GetWidth();
                registro.Altura = texture2D.GetHeight();
            }
        }
        // A negative result from BytesPorPixel is treated below as half a byte per pixel, as for
        // block-compressed formats.
        num = BytesPorPixel(formato, out _);
        // Multiplied as long so a large texture or many layers cannot overflow int; for example,
        // 4096 x 4096 x 1 is 16777216 before bytes per pixel.
        smallestFrameBytes = registro.Largura * (long)registro.Altura * registro.Camadas;
        // For example, if BytesPorPixel gives 4 for a 256 x 256 single-layer texture, this yields
        // 262144 bytes; a negative result gives 32768 instead.
        registro.TamanhoEmBytes = ((num < 0) ? (smallestFrameBytes / 2) : (smallestFrameBytes * num));
        // A full mip chain adds about a third, so the 262144-byte case becomes 349525 by integer
        // division.
        if (flag)
            registro.TamanhoEmBytes = registro.TamanhoEmBytes * 4 / 3;
        // Builds labels such as "Rgba8+mip" or "Rgba8 (viewport)" so the report shows both the
        // assumed format and why the estimate may differ.
        registro.Formato = formato.ToString() + (flag ? "+mip" : "") + ((cx is Godot.ViewportTexture) ? " (viewport)" : "");
        db.Texturas[rid] = registro;
    }

    /// <summary>
    /// Collects every texture a material references and follows its NextPass chain. A null material
    /// matches neither type test and simply returns.
    /// </summary>
    private static void AnotarTexturasDoMaterial(Godot.Material cx, Godot.Node cy, ref DespejoDeTexturas db)
    {
        if (cx is Godot.ShaderMaterial shaderMaterial)
        {
            if (shaderMaterial.Shader != null)
            {
                // Reads each uniform's name from the shader's uniform list and fetches its current
                // value; values that are not textures, or are unset, fail the cast and are
                // skipped.
                foreach (Godot.Variant uniform in shaderMaterial.Shader.GetShaderUniformList(false).AsEnumerable())
                {
                    Godot.StringName stringName = uniform.AsGodotDictionary()["name"].AsStringName();
                    Godot.Texture texture = shaderMaterial.GetShaderParameter(stringName).Obj as Godot.Texture;
                    if (texture != null)
                        AnotarTextura(texture, cy, ref db);
                }
                // NextPass is followed only inside the Shader != null branch, so a ShaderMaterial
                // with no shader does not reach its next pass.
                if (shaderMaterial.NextPass != null)
                    AnotarTexturasDoMaterial(shaderMaterial.NextPass, cy, ref db);
            }
            return;
        }
        // Any other material kind returns without recording anything.
        if (cx is not Godot.BaseMaterial3D baseMaterial3D)
            return;
        // Walks every TextureParam slot so no standard 3D texture slot is missed; empty slots give
        // null and are dropped by AnotarTextura.
        foreach (Godot.BaseMaterial3D.TextureParam textureParam in (Godot.BaseMaterial3D.TextureParam[])Enum.GetValues(typeof(Godot.BaseMaterial3D.TextureParam)))
        {
            // Max is the enum's count sentinel, not a real slot, so it is skipped.
            if (textureParam != Godot.BaseMaterial3D.TextureParam.Max)
                AnotarTextura(baseMaterial3D.GetTexture(textureParam), cy, ref db);
        }
        if (baseMaterial3D.NextPass != null)
            AnotarTexturasDoMaterial(baseMaterial3D.NextPass, cy, ref db);
    }

    /// <summary>
    /// Depth-first walk of cx and all its descendants, so recursion depth equals tree depth. The
    /// dedup in AnotarTextura lets a shared texture reached from many nodes add only to its use
    /// count.
    /// </summary>
    private static void AnotarTexturasDaArvore(Godot.Node cx, ref DespejoDeTexturas cy)
    {
        // The local holds a reference to the dump's list, so entries added through it end up in
        // the dump.
        List<(string, Godot.Vector2I)> List = cy.SubViewports;
        // GeometryInstance3D and CanvasItem are separate branches because a node cannot be both,
        // so each node takes at most one branch.
        if (cx is Godot.GeometryInstance3D geometryInstance3D)
        {
            AnotarTexturasDoMaterial(geometryInstance3D.MaterialOverride, cx, ref cy);
            AnotarTexturasDoMaterial(geometryInstance3D.MaterialOverlay, cx, ref cy);
            // Both the per-instance surface override and the mesh's own surface material are
            // recorded, since either may be set; when they hold the same texture it is counted
            // twice as a use.
            if (cx is Godot.MeshInstance3D meshInstance3D && meshInstance3D.Mesh != null)
            {
                for (int i = 0; i < meshInstance3D.Mesh.GetSurfaceCount(); i++)
                {
                    AnotarTexturasDoMaterial(meshInstance3D.GetSurfaceOverrideMaterial(i), cx, ref cy);
                    AnotarTexturasDoMaterial(meshInstance3D.Mesh.SurfaceGetMaterial(i), cx, ref cy);
                }
            }
            // Only the multimesh's mesh surface materials are read, not per-surface overrides,
            // since MultiMeshInstance3D has no such slot.
            if (cx is Godot.MultiMeshInstance3D multiMeshInstance3D)
            {
                Godot.Mesh mesh = multiMeshInstance3D.Multimesh?.Mesh;
                if (mesh != null)
                {
                    for (int j = 0; j < mesh.GetSurfaceCount(); j++)
                    {
                        AnotarTexturasDoMaterial(mesh.SurfaceGetMaterial(j), cx, ref cy);
                    }
                }
            }
            // Sprite3D's texture is set directly rather than through a material, so it is read
            // separately.
            if (cx is Godot.Sprite3D sprite3D)
                AnotarTextura(sprite3D.Texture, cx, ref cy);
        }
        else if (cx is Godot.CanvasItem canvasItem)
        {
            AnotarTexturasDoMaterial(canvasItem.Material, cx, ref cy);
            // Only the first matching control type is read; for TextureButton just the normal,
            // hover and pressed textures are recorded, not disabled or focused.
            if (cx is Godot.TextureRect textureRect)
                AnotarTextura(textureRect.Texture, cx, ref cy);
            else if (cx is Godot.Sprite2D sprite2D)
                AnotarTextura(sprite2D.Texture, cx, ref cy);
            else if (cx is Godot.NinePatchRect ninePatchRect)
                AnotarTextura(ninePatchRect.Texture, cx, ref cy);
            else if (cx is Godot.TextureButton textureButton)
            {
                AnotarTextura(textureButton.TextureNormal, cx, ref cy);
                AnotarTextura(textureButton.TextureHover, cx, ref cy);
                AnotarTextura(textureButton.TexturePressed, cx, ref cy);
            }
        }
        // SubViewports are listed with their size instead of as textures because their render
        // target is reached through ViewportTexture elsewhere in the tree.
        if (cx is Godot.SubViewport subViewport)
            List.Add((subViewport.GetPath().ToString(), subViewport.Size));
        // The walk goes on into children whatever the node type, so textures under plain Node
        // containers are still found.
        foreach (Godot.Node child in cx.GetChildren())
        {
            AnotarTexturasDaArvore(child, ref cy);
        }
    }

    /// <summary>
    /// Each of these handlers flips one HUD window between shown and hidden; _hud must already be
    /// set when they run.
    /// </summary>
    private void AlternarInventario()
    {
        this._hud.InventoryWin.Toggle();
    }

    private void AlternarSkills()
    {
        this._hud.Skills.Toggle();
    }

    private void AlternarPersonagem()
    {
        this._hud.Character.Toggle();
    }

    private void AlternarMissoes()
    {
        this._hud.QuestWin.Toggle();
    }

    /// <summary>
    /// Routes the world map toggle through AbrirJanelaNoSoak with the key "mapa";
    /// AlternarMapaDoMundo below does the same toggle directly, without that step.
    /// </summary>
    private void AlternarMapaNoSoak()
    {
        this.AbrirJanelaNoSoak("mapa", () => _hud.WorldMap.Toggle());
    }

    private void AlternarMapaDoMundo()
    {
        this._hud.WorldMap.Toggle();
    }

    /// <summary>
    /// Same pattern as the map: the key "guilda" goes to AbrirJanelaNoSoak, and the lambda calls
    /// the direct AlternarGuilda toggle.
    /// </summary>
    private void AlternarGuildaNoSoak()
    {
        this.AbrirJanelaNoSoak("guilda", () => AlternarGuilda());
    }

    private void AlternarGuilda()
    {
        this._hud.GuildWin.Toggle();
    }

    /// <summary>
    /// Uses the key "conquistas" with AbrirJanelaNoSoak; the lambda calls AlternarConquistas for
    /// the toggle itself.
    /// </summary>
    private void AlternarConquistasNoSoak()
    {
        this.AbrirJanelaNoSoak("conquistas", () => AlternarConquistas());
    }
}
