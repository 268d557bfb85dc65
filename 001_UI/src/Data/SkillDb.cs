using System;
using System.Collections.Generic;
using System.IO;
using EvneVik.Core;
using EvneVik.Lua;
using EvneVik.Resources;
using EvneVik.UI;
using Godot;
namespace EvneVik.Data
{
    /// <summary>
    /// Accessors over the client's skill tables (SKILL_INFO_LIST, SKILL_DESCRIPT, SKILL_TREEVIEW_FOR_JOB and the
    /// job inheritance lists), decoded and localised for the UI.
    /// </summary>
    public static class SkillDb
    {
        public const int Columns = 7;
        public const int NossaPrimeira = 9000;
        public const int NossaUltima = 9299;

        private static readonly Dictionary<(int Id, int Job), List<(int SkillId, int Level)>> prereqCache
            = new Dictionary<(int, int), List<(int, int)>>();

        /// <summary>
        /// Skills (id, level) the job must have learned before this one, cached per skill and job. An empty list
        /// means there is no requirement.
        /// </summary>
        public static List<(int SkillId, int Level)> PreRequisitos(int id, int classe)
        {
            // The assignment both stores and returns the list, so every caller gets the same
            // instance for a (skill, job) pair. Changing that list changes later answers, and
            // entries are never dropped.
            return prereqCache.TryGetValue((id, classe), out var cached)
                ? cached
                : prereqCache[(id, classe)] = PreRequisitosCalculos(id, classe);
        }

        /// <summary>
        /// The result is an empty list when the skill is not in SKILL_INFO_LIST or has no list for
        /// the job.
        /// </summary>
        private static List<(int SkillId, int Level)> PreRequisitosCalculos(int id, int classe)
        {
            var lista = new List<(int, int)>();
            LuaTable e = Registro(id);
            if (e == null) return lista;

            LuaTable mapa = null;
            if (e["NeedSkillList"] is LuaTable jobs)
            {
                // The most recent job of the line wins, then the job itself, then the flat _NeedSkillList.
                var chain = JobChain(classe);
                // The chain ends with the job itself, so walking it backwards tries the job first,
                // then its ancestors from newest to oldest. The first one with its own table wins.
                for (int i = chain.Count - 1; i >= 0 && mapa == null; i--)
                    mapa = jobs[(double)chain[i]] as LuaTable;
                // This covers a classe that the chain does not hold.
                if (mapa == null) mapa = jobs[(double)classe] as LuaTable;
            }
            // The flat list applies when NeedSkillList is missing or has no table for any job in
            // the line.
            if (mapa == null) mapa = e["_NeedSkillList"] as LuaTable;
            if (mapa == null) return lista;

            // Pairs are read from index 1 up to the first slot that is not a table. A pair whose
            // two entries are not both numbers is skipped without ending the loop.
            for (int i = 1; mapa[(double)i] is LuaTable par; i++)
            {
                if (par[1d] is double a && par[2d] is double l)
                    lista.Add(((int)a, (int)l));
            }

            // This is reached only when the entry carries some list, so a skill with no list in
            // the file never gets the built-in one.
            string aegis = AegisName(id);
            if (aegis != null && PreRequisitosGerados.TryGetValue(aegis, out var gerado))
            {
                var skid = ClientData.Lua.Globals["SKID"] as LuaTable;
                var saida = new List<(int, int)>();
                foreach (var (nome, n) in gerado)
                    if (skid?[nome] is double s) saida.Add(((int)s, n));
                // The built-in list replaces the file's only when every name resolves. For
                // WS_CARTBOOST, three names found in SKID give a count of 3 against 4, and the
                // file's list is kept.
                if (saida.Count == gerado.Length) return saida;
            }
            return lista;
        }

        // Prerequisites kept by Aegis name; they replace the data file's list only when every name resolves in SKID.
        private static readonly Dictionary<string, (string Skill, int Level)[]> PreRequisitosGerados = new Dictionary<string, (string, int)[]>
        {
            ["HT_SPRINGTRAP"]        = new[] { ("HT_REMOVETRAP", 1), ("HT_FALCON", 1) },
            ["WS_CARTBOOST"]         = new[] { ("MC_PUSHCART", 5), ("MC_CARTREVOLUTION", 1), ("MC_CHANGECART", 1), ("BS_HILTBINDING", 1) },
            ["SH_HOGOGONG_STRIKE"]   = new[] { ("SH_MYSTICAL_CREATURE_MASTERY", 5), ("SH_CHUL_HO_SONIC_CLAW", 3) },
        };

        private static LuaTable Registro()
            => ClientData.Lua.Globals;

        private static LuaTable Registro(int id)
            => ((Registro()["SKILL_INFO_LIST"]) as LuaTable)?[(double)id] as LuaTable;

        /// <summary>Aegis name ("NV_BASIC"); null when the skill is not in the table.</summary>
        public static string AegisName(int id, string fallback = null)
            => Registro(id)?[1d] as string ?? fallback;

        /// <summary>Ids próprios (9000..9299): o texto passa por Lang.T em vez do Translator.</summary>
        public static bool Nossa(int id) => id >= NossaPrimeira && id <= NossaUltima;

        public static string Name(int id, string fallback = null)
        {
            var raw = Registro(id)?["SkillName"] as string;
            // Without a SkillName the caller's fallback is used, or "Skill <id>" when none is
            // given.
            if (raw == null) return fallback ?? $"Skill {id}";
            var txt = Enc.ToDisplay(raw);
            return Nossa(id) ? Lang.T(txt) : Translator.Get(txt, Translator.Source.Skill);
        }

        // Ids que só existem na tabela global SKID (id -> nome de montagem) recebem o nome de uma entrada de
        // SKILL_INFO_LIST achada pelos prefixos do nome de montagem; a entrada do próprio skill manda.
        private static Dictionary<int, string> gritos;

        public static string NomeDoGrito(int id)
        {
            // A skill with its own SkillName answers directly; the SKID search below is only for
            // ids that lack one.
            if (Registro(id)?["SkillName"] is string) return Name(id);
            var skid = ClientData.Lua.Globals["SKID"] as LuaTable;
            if (skid == null) return null;
            // The map is built once by inverting SKID (name → id). When two names share an id, the
            // one enumerated last is kept. Nothing is cached while SKID is absent.
            if (gritos == null)
            {
                gritos = new Dictionary<int, string>();
                foreach (var (k, v) in skid.Hash)
                    if (k is string nome && v is double d) gritos[(int)d] = nome;
            }
            // An id that SKID does not list has no name to borrow.
            if (!gritos.TryGetValue(id, out var oficial)) return null;
            // Each pass cuts the assembly name at an underscore, right to left, and stops once the
            // cut would be at index 3 or lower. For "AB_CDEF2_X" it tries "AB_CDEF2", then
            // "AB_CDEF", then stops because the next underscore is at index 2.
            for (int n = oficial.LastIndexOf('_'); n > 3; n = oficial.LastIndexOf('_', n - 1))
            {
                // Primeiro o prefixo inteiro, depois o mesmo prefixo sem os dígitos finais.
                if (skid[oficial.Substring(0, n)] is double outro &&
                    Registro((int)outro)?["SkillName"] is string)
                    return Name((int)outro);
                string raiz = oficial.Substring(0, n).TrimEnd('0', '1', '2', '3', '4', '5', '6', '7', '8', '9');
                // raiz is shorter than n only when trailing digits were trimmed, so the same key
                // is never looked up twice in one pass.
                if (raiz.Length < n && skid[raiz] is double irmao &&
                    Registro((int)irmao)?["SkillName"] is string)
                    return Name((int)irmao);
            }
            // No prefix led to an entry carrying a SkillName.
            return null;
        }

        /// <summary>iRO's AttackRange at the level, falling back to lower levels; 0 when the skill has none.</summary>
        public static int Range(int id, int level)
        {
            var table = Registro(id)?["AttackRange"] as LuaTable;
            if (table == null) return 0;
            // Levels below 1 count as 1. A level without a value takes the nearest lower one, so
            // level 5 with entries for 1 to 3 gives level 3's range.
            for (int l = Math.Max(1, level); l >= 1; l--)
                if (table[(double)l] is double d) return (int)d;
            return 0;
        }

        /// <summary>
        /// iRO's SkillScale at the level (from 20 down when no level is given): the larger of x and y of the first
        /// row that carries an x; 0 when the skill has no such row.
        /// </summary>
        public static int Scale(int id, int level)
        {
            var tabela = Registro(id)?["SkillScale"] as LuaTable;
            if (tabela == null) return 0;
            // Without a level the scan starts at 20, giving the highest level up to 20 that has an
            // x. A row with x 3 and y 5 gives 5, and a missing y counts as 0. Fractions are
            // truncated.
            for (int l = level > 0 ? level : 20; l >= 1; l--)
                if (tabela[(double)l] is LuaTable fator && fator["x"] is double x)
                    return (int)Math.Max(x, fator["y"] as double? ?? 0);
            return 0;
        }

        /// <summary>iRO's MaxLv per skill; 0 when the skill has none.</summary>
        public static int MaxLevel(int id)
            => (int)(Registro(id)?["MaxLv"] as double? ?? 0);

        /// <summary>True when the skill's Type is "Quest".</summary>
        public static bool DeMissao(int id)
            => Registro(id)?["Type"] as string == "Quest";

        /// <summary>iRO's SpAmount: what a cast asks of the SP bar at the level.</summary>
        public static int SpCost(int id, int level)
            => (Registro(id)?["SpAmount"] as LuaTable)?[(double)level] is double d ? (int)d : 0;

        public static string Description(int id)
        {
            var desc = (Registro()["SKILL_DESCRIPT"] as LuaTable)?[(double)id] as LuaTable;
            if (desc == null) return null;
            var sb = new System.Text.StringBuilder();
            bool nossa = Nossa(id);
            int i = 1;
            // Lines are read from index 1 up to the first entry that is not a string.
            while (desc[(double)i] is string line)
            {
                var txt = Enc.ToDisplay(line);
                // Own ids are localised line by line through Lang.T. Other ids are translated once
                // below as the whole joined text, so the Translator key is the full description.
                sb.Append(nossa ? Lang.T(txt) : txt).Append('\n');
                i++;
            }
            // TrimEnd drops the newline appended after the last line.
            var final = sb.ToString().TrimEnd();
            return nossa ? final : Translator.Get(final, Translator.Source.Skill);
        }

        private static readonly Dictionary<string, Texture2D> icons = new Dictionary<string, Texture2D>();

        /// <summary>The icon the client draws for a skill, by its Aegis name: a loose
        /// assets/habilidades/&lt;aegis em minúsculas&gt;.png first, then the item bitmap of the UI.</summary>
        public static Texture2D Icon(int id, string aegis = null)
        {
            // O nome vem do banco quando o id o tem: o aegis do chamador pode entrar vazio ou errado.
            if (id > 0 && AegisName(id) is { Length: > 0 } vindo) aegis = vindo;
            aegis ??= AegisName(id);
            if (string.IsNullOrEmpty(aegis)) return null;
            // Cache keys and file names use the lowercase form, so "NV_BASIC" and "nv_basic" share
            // one entry.
            string lower = aegis.ToLowerInvariant();
            // A missing file is cached as null, so the disk is probed only once per name. The
            // bitmap fallback is still asked on every call that reaches it.
            if (!icons.TryGetValue(lower, out var texture))
            {
                string arquivo = ClientConfig.Fora("assets/habilidades/" + lower + ".png");
                texture = File.Exists(arquivo) ? ImageTexture.CreateFromImage(Image.LoadFromFile(arquivo)) : null;
                icons[lower] = texture;
            }
            // The UI bitmap path uses backslashes and a .bmp extension, unlike the loose file.
            return texture ?? ResourceCache.GetTexture(LoginScreen.UiDir + "item\\" + lower + ".bmp", false);
        }

        // Árvore da classe, de SKILL_TREEVIEW_FOR_JOB: id da habilidade -> posição na grade. Classes
        // próprias usam a tabela da sua base visual.

        public static Dictionary<int, int> Tree(int job)
        {
            var result = new Dictionary<int, int>();
            // Own classes read the tree of their visual base.
            job = CustomJobs.VisualBase(job);
            if ((ClientData.Lua.Globals["SKILL_TREEVIEW_FOR_JOB"] as LuaTable)?
                [(double)job] is not LuaTable t) return result;
            // Only numeric id → numeric position pairs are kept; a job without a table yields an
            // empty dictionary.
            foreach (var (k, v) in t.Hash)
                if (k is double id && v is double pos) result[(int)id] = (int)pos;
            return result;
        }

        /// <summary>
        /// The job line from its oldest ancestor to the job itself, following JOB_INHERIT_LIST (and
        /// JOB_INHERIT_LIST2 for a second parent), at most eight steps. A custom job walks the line of its visual
        /// base and takes its own id at the end.
        /// </summary>
        public static List<int> JobChain(int job)
        {
            var chain = new List<int>();
            var inherit = Registro()["JOB_INHERIT_LIST"] as LuaTable;
            var alt = Registro()["JOB_INHERIT_LIST2"] as LuaTable;
            // The walk starts from the visual base, so a custom job takes the line of the job it
            // looks like.
            int atual = CustomJobs.VisualBase(job);
            // The line is built oldest first by inserting at the front. The eight passes keep a
            // loop in JOB_INHERIT_LIST from running forever, and the Contains check ends the walk
            // as soon as a job repeats. A second parent goes in right before the job that names
            // it. With C→B→A and X as C's second parent, the result is [A, B, X, C].
            for (int i = 0; i < 8; i++)
            {
                if (chain.Contains(atual)) break;
                chain.Insert(0, atual);
                var alternativo = alt?[(double)atual];
                if (alternativo is double a && (int)a != atual && !chain.Contains((int)a)) chain.Insert(0, (int)a);
                // A job with no numeric entry in JOB_INHERIT_LIST is the oldest ancestor.
                if (inherit?[(double)atual] is not double d) break;
                int pai = (int)d;
                // A job listed as its own parent ends the line here instead of repeating.
                if (pai == atual || (pai == 0 && atual == 0)) break;
                atual = pai;
            }
            // For a custom job the last element is its visual base. Replacing it puts the job's
            // own id at the end, with the base's ancestors before it.
            if (CustomJobs.IsCustom(job) && chain.Count > 0) chain[^1] = job;
            return chain;
        }
    }

    /// <summary>
    /// Sons de arma do cliente: o golpe por tipo de arma, o acerto por tipo de arma (ou pela
    /// WeaponHitWaveNameTable do cliente) e o som de quem apanha pela classe do alvo.
    /// </summary>
    public static class SonsDeArma
    {
        private static Dictionary<int, string> nomesDoLua;
        private static readonly Dictionary<int, string[]> porArma;
        private static readonly Dictionary<int, string[]> acertoPorArma;
        private static readonly Dictionary<int, string[]> porArmaJogador;

        /// <summary>Uma das variantes da série, ao acaso; nomes com caracteres fora do Latin-1 passam por Enc.Ko.</summary>
        private static string UmaDaSerie(string[] serie)
        {
            if (serie == null || serie.Length == 0) return null;
            // Randi's uint result is reduced modulo the length, so the pick is always a valid
            // index.
            var escolhido = serie[(int)(GD.Randi() % (uint)serie.Length)];
            // Any character above 0xFF, as in the series for types 17 to 21, sends the name
            // through Enc.Ko. Pure Latin-1 names are returned as written.
            foreach (var ch in escolhido) if (ch > 0xFF) return Enc.Ko(escolhido);
            return escolhido;
        }

        /// <summary>Som do golpe pelo tipo da arma; sem linha própria, o de mãos vazias.</summary>
        public static string DoGolpe(int weaponView)
            => UmaDaSerie(porArma.TryGetValue(WeaponActionTable.WeaponType(weaponView), out var s) ? s : porArma[0]);

        /// <summary>Som do acerto: desarmado usa a série de punhos (salvo as classes 4046 e 4225); senão o nome da
        /// WeaponHitWaveNameTable do cliente para o tipo da arma, e na falta a série do tipo.</summary>
        public static string DoAcerto(int weaponView, int job = -1)
        {
            int tipo = WeaponActionTable.WeaponType(weaponView);
            bool classeEspecial = job == 4046 || job == 4225;
            if (tipo == 0 && !classeEspecial)
                return UmaDaSerie(acertoPorArma[0]);
            // A name from WeaponHitWaveNameTable wins over the local series. It is returned as
            // stored, with no random pick and no Enc.Ko pass.
            string som = NomeDoLua(tipo);
            if (som != null) return som;
            // Only the two listed jobs reach this line unarmed, and only when the client table has
            // no name for type 0.
            if (tipo == 0) return "_hit_mace";
            // A type without a row here falls back to the fist series.
            return UmaDaSerie(acertoPorArma.TryGetValue(tipo, out var s) ? s : acertoPorArma[0]);
        }

        private static string NomeDoLua(int id)
        {
            if (nomesDoLua == null)
            {
                // While client data is not loaded nothing is cached, so a later call still reads
                // the table. Once built, the map is never rebuilt.
                if (!ClientData.Loaded) return null; // sem os dados do cliente, não cacheia vazio
                nomesDoLua = new Dictionary<int, string>();
                if (ClientData.Lua.Globals["WeaponHitWaveNameTable"] is LuaTable t)
                    foreach (var (k, v) in t.Hash)
                        if (k is double onda && v is string nome && nome.Length != 0)
                        {
                            // O registro traz a extensão junto; o nome fica sem ".wav".
                            if (nome.EndsWith(".wav", StringComparison.OrdinalIgnoreCase))
                                nome = nome[..^4];
                            // Only numeric keys with non-empty names are kept. ".wav" is cut
                            // case-insensitively, so "x.WAV" becomes "x".
                            nomesDoLua[(int)onda] = nome;
                        }
            }
            return nomesDoLua.TryGetValue(id, out var som) ? som : null;
        }

        /// <summary>Som de quem apanha, pela classe do alvo; sem linha própria, o da classe 0.</summary>
        public static string DeQuemApanha(int job)
            => UmaDaSerie(porArmaJogador.TryGetValue(job, out var s) ? s : porArmaJogador[0]);

        static SonsDeArma()
        {
            // Keyed by the weapon type from WeaponActionTable. Types with no row, such as 17 to
            // 21, play the sound for 0.
            porArma = new Dictionary<int, string[]>
            {
                [0]  = new[] { "attack_fist" },
                [1]  = new[] { "attack_short_sword", "attack_short_sword_" },
                [2]  = new[] { "attack_sword" },
                [3]  = new[] { "attack_twohand_sword" },
                [4]  = new[] { "attack_spear" },
                [5]  = new[] { "attack_spear" },
                [6]  = new[] { "attack_axe" },
                [7]  = new[] { "attack_axe" },
                [8]  = new[] { "attack_mace" },
                [9]  = new[] { "attack_mace" },
                [10] = new[] { "attack_rod" },
                [11] = new[] { "attack_bow1", "attack_bow2" },
                [12] = new[] { "attack_fist" },
                [13] = new[] { "attack_mace" },
                [14] = new[] { "attack_whip" },
                [15] = new[] { "attack_book" },
                [16] = new[] { "attack_katar" },
                [22] = new[] { "attack_sword" },
                [23] = new[] { "attack_rod" },
                [24] = new[] { "attack_fist" },
                [25] = new[] { "attack_mace" },
                [26] = new[] { "attack_mace" },
                [27] = new[] { "attack_mace" },
                [28] = new[] { "attack_mace" },
                [29] = new[] { "attack_mace" },
                [30] = new[] { "attack_mace" },
                [103] = new[] { "attack_fist" },
            };

            // Entry 0 is also the fallback for any type without a row.
            acertoPorArma = new Dictionary<int, string[]>
            {
                [0]  = new[] { "_hit_fist1", "_hit_fist2", "_hit_fist3", "_hit_fist4" },
                [1]  = new[] { "_hit_sword" },
                [2]  = new[] { "_hit_sword" },
                [3]  = new[] { "_hit_sword" },
                [4]  = new[] { "_hit_spear" },
                [5]  = new[] { "_hit_spear" },
                [6]  = new[] { "_hit_axe" },
                [7]  = new[] { "_hit_axe" },
                [8]  = new[] { "_hit_mace" },
                [9]  = new[] { "_hit_mace" },
                [10] = new[] { "_hit_rod" },
                [11] = new[] { "_hit_arrow" },
                [12] = new[] { "_hit_fist2" },
                [13] = new[] { "_hit_mace" },
                [14] = new[] { "_hit_mace" },
                [15] = new[] { "_hit_mace" },
                [16] = new[] { "_hit_mace" },
                [17] = new[] { "_hit_권총" },
                [18] = new[] { "_hit_라이플" },
                [19] = new[] { "_hit_개틀링한발" },
                [20] = new[] { "_hit_샷건" },
                [21] = new[] { "_hit_그레네이드런쳐" },
                [22] = new[] { "_hit_mace" },
                [23] = new[] { "_hit_rod" },
                [24] = new[] { "_hit_fist4" },
                [25] = new[] { "_hit_sword" },
                [26] = new[] { "_hit_sword" },
                [27] = new[] { "_hit_axe" },
                [28] = new[] { "_hit_sword" },
                [29] = new[] { "_hit_sword" },
                [30] = new[] { "_hit_sword" },
                [103] = new[] { "_hit_mace" },
            };

            // Keyed by the target's job; jobs with no row use entry 0.
            porArmaJogador = new Dictionary<int, string[]>
            {
                [0] = new[] { "player_clothes" }, [1] = new[] { "player_metal" }, [2] = new[] { "player_clothes" },
                [3] = new[] { "player_wooden_male" }, [4] = new[] { "player_clothes" },
                [5] = new[] { "player_clothes" }, [6] = new[] { "player_wooden_male" },
                [7] = new[] { "player_metal" }, [8] = new[] { "player_clothes" }, [9] = new[] { "player_clothes" },
                [10] = new[] { "player_clothes" }, [11] = new[] { "player_wooden_male" },
                [12] = new[] { "player_wooden_male" }, [13] = new[] { "player_metal" },
                [14] = new[] { "player_metal" }, [15] = new[] { "player_metal" },
                [16] = new[] { "player_clothes" }, [17] = new[] { "player_wooden_male" },
                [18] = new[] { "player_clothes" }, [19] = new[] { "player_wooden_male" },
                [20] = new[] { "player_wooden_male" }, [21] = new[] { "player_metal" },
                [22] = new[] { "player_clothes" }, [23] = new[] { "player_clothes" },
                [24] = new[] { "player_wooden_male" }, [25] = new[] { "player_wooden_male" },
                [26] = new[] { "player_clothes" }, [27] = new[] { "player_clothes" },
                [4008] = new[] { "player_metal" }, [4009] = new[] { "player_clothes" },
                [4010] = new[] { "player_clothes" }, [4011] = new[] { "player_clothes" },
                [4012] = new[] { "player_wooden_male" }, [4013] = new[] { "player_wooden_male" },
                [4014] = new[] { "player_metal" }, [4015] = new[] { "player_metal" },
                [4016] = new[] { "player_metal" }, [4017] = new[] { "player_clothes" },
                [4018] = new[] { "player_wooden_male" }, [4019] = new[] { "player_clothes" },
                [4020] = new[] { "player_wooden_male" }, [4021] = new[] { "player_wooden_male" },
                [4022] = new[] { "player_metal" }, [4046] = new[] { "player_wooden_male" },
                [4047] = new[] { "player_metal" }, [4048] = new[] { "player_metal" },
                [4049] = new[] { "player_clothes" }, [4054] = new[] { "player_metal" },
                [4055] = new[] { "player_clothes" }, [4056] = new[] { "player_wooden_male" },
                [4057] = new[] { "player_clothes" }, [4058] = new[] { "player_clothes" },
                [4059] = new[] { "player_wooden_male" }, [4066] = new[] { "player_metal" },
                [4067] = new[] { "player_clothes" }, [4068] = new[] { "player_wooden_male" },
                [4069] = new[] { "player_wooden_male" }, [4070] = new[] { "player_metal" },
                [4071] = new[] { "player_clothes" }, [4072] = new[] { "player_wooden_male" },
                [4080] = new[] { "player_metal" }, [4082] = new[] { "player_metal" },
                [4084] = new[] { "player_wooden_male" }, [4086] = new[] { "player_clothes" },
                [4114] = new[] { "player_wooden_male" }, [4115] = new[] { "player_wooden_male" },
                [4116] = new[] { "player_metal" }, [4117] = new[] { "player_clothes" },
                [4118] = new[] { "player_clothes" }, [4119] = new[] { "player_clothes" },
                [4120] = new[] { "player_clothes" }, [4121] = new[] { "player_clothes" },
                [4122] = new[] { "player_wooden_male" }, [4123] = new[] { "player_metal" },
                [4124] = new[] { "player_clothes" }, [4125] = new[] { "player_metal" },
                [4126] = new[] { "player_clothes" }, [4127] = new[] { "player_metal" },
                [4128] = new[] { "player_clothes" }, [4129] = new[] { "player_clothes" },
                [4130] = new[] { "player_clothes" }, [4131] = new[] { "player_clothes" },
                [4132] = new[] { "player_clothes" }, [4133] = new[] { "player_clothes" },
                [4134] = new[] { "player_clothes" }, [4135] = new[] { "player_clothes" },
                [4136] = new[] { "player_clothes" }, [4137] = new[] { "player_clothes" },
                [4138] = new[] { "player_clothes" }, [4139] = new[] { "player_metal" },
                [4140] = new[] { "player_wooden_male" }, [4141] = new[] { "player_wooden_male" },
                [4142] = new[] { "player_wooden_male" }, [4143] = new[] { "player_wooden_male" },
                [4144] = new[] { "player_wooden_male" }, [4145] = new[] { "player_wooden_male" },
                [4146] = new[] { "player_wooden_male" }, [4147] = new[] { "player_wooden_male" },
                [4148] = new[] { "player_wooden_male" }, [4149] = new[] { "player_wooden_male" },
                [4150] = new[] { "player_wooden_male" }, [4151] = new[] { "player_wooden_male" },
                [4152] = new[] { "player_wooden_male" }, [4153] = new[] { "player_wooden_male" },
                [4154] = new[] { "player_wooden_male" }, [4155] = new[] { "player_wooden_male" },
                [4156] = new[] { "player_clothes" }, [4157] = new[] { "player_clothes" },
                [4190] = new[] { "player_clothes" }, [4197] = new[] { "player_clothes" },
                [4198] = new[] { "player_wooden_male" }, [4199] = new[] { "player_metal" },
                [4200] = new[] { "player_metal" }, [4201] = new[] { "player_metal" },
                [4202] = new[] { "player_metal" }, [4203] = new[] { "player_metal" },
                [4204] = new[] { "player_metal" }, [4211] = new[] { "player_wooden_male" },
                [4212] = new[] { "player_wooden_male" }, [4213] = new[] { "player_wooden_male" },
                [4214] = new[] { "player_wooden_male" }, [4215] = new[] { "player_clothes" },
                [4216] = new[] { "player_clothes" }, [4218] = new[] { "player_clothes" },
                [4252] = new[] { "player_metal" }, [4253] = new[] { "player_clothes" },
                [4254] = new[] { "player_wooden_male" }, [4255] = new[] { "player_clothes" },
                [4256] = new[] { "player_clothes" }, [4257] = new[] { "player_wooden_male" },
                [4258] = new[] { "player_metal" }, [4259] = new[] { "player_clothes" },
                [4260] = new[] { "player_wooden_male" }, [4261] = new[] { "player_clothes" },
                [4262] = new[] { "player_metal" }, [4263] = new[] { "player_wooden_male" },
                [4264] = new[] { "player_wooden_male" }, [4278] = new[] { "player_wooden_male" },
                [4279] = new[] { "player_clothes" }, [4280] = new[] { "player_metal" },
                [4281] = new[] { "player_metal" },
            };
        }
    }
}
