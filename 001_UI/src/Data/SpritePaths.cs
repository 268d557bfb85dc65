/*
 * Builds relative resource paths for character bodies, heads, hair and body palettes, costumes,
 * transformation forms, robes, monsters, NPCs and accessories. Character paths are assembled from
 * a race folder, a section folder and a gender label, and the job id chooses between the human and
 * Doram trees. A job with no sprite or palette name of its own is redirected through SpriteDesvio,
 * and for sprites it finally falls back to the name of job 0. Several methods probe Vfs or
 * ResourceCache and return null, or a generic file, when the candidate file is absent.
 */
using System;
using EvneVik.Resources;
using EvneVik.Core;

namespace EvneVik.Data
{
    /// <summary>
    /// Caminhos de sprites/paletas de personagem, monstro, NPC, robe e acessório
    /// (layout: data\sprite\{raça}\{seção}\{gênero}\{sprite}_{gênero}).
    /// </summary>
    public static class SpritePaths
    {
        // Último estilo de cabelo de Doram
        public const int UltimoCabeloDoram = 10;

        public const int BeardStep = 64;

        public const string Shadow = "data\\sprite\\shadow";

        public static readonly string Human = Enc.Ko("인간족");

        public static readonly string Body = Enc.Ko("몸통");

        public static readonly string HeadDir = Enc.Ko("머리통");

        public static readonly string Monster = Enc.Ko("몬스터");

        public static readonly string Accessory = Enc.Ko("악세사리");

        public static readonly string Hair = Enc.Ko("머리");

        public static readonly string BodyPal = Enc.Ko("몸");

        public static readonly string RobeDir = Enc.Ko("로브");

        /// <summary>
        /// Each gender label is used both as a folder name and as a filename suffix.
        /// </summary>
        private static readonly string strMale = Enc.Ko("남");

        private static readonly string strFemale = Enc.Ko("여");

        /// <summary>
        /// Only SprDaPeca uses this, as a filename prefix that marks Doram files; DoramDir is the
        /// folder used when building Doram paths.
        /// </summary>
        private static readonly string DoramRace = Enc.Ko("묘족");

        public static readonly string DoramDir = Enc.Ko("도람족");

        // Gênero: 1 = masculino / outro = feminino
        public static string Sex(int sex) => sex == 1 ? strMale : strFemale;

        /// <summary>
        /// True for every id below 45, negatives included, and for 4001 through 4999; for example,
        /// 45, 4000 and 5000 all return false.
        /// </summary>
        public static bool IsPlayerJob(int job)
        {
            if (job < 45) return true;
            if (job >= 4001 && job < 4400) return true;
            return job >= 4400 && job < 5000;
        }

        // Sprite servido no lugar (ACT nativo ausente)
        private static readonly System.Collections.Generic.Dictionary<int, int> SpriteDesvio = new()
        {
            [4001] = 0, [4002] = 1, [4003] = 2, [4004] = 3, [4005] = 4, [4006] = 5, [4007] = 6,
            [4023] = 0, [4024] = 1, [4025] = 2, [4026] = 3, [4027] = 4, [4028] = 5, [4029] = 6,
            [4030] = 7, [4031] = 8, [4032] = 9, [4033] = 10, [4034] = 11, [4035] = 12, [4036] = 13,
            [4037] = 14, [4038] = 15, [4039] = 16, [4040] = 17, [4041] = 18, [4042] = 19, [4043] = 20,
            [4044] = 21, [4045] = 23, [4060] = 4054, [4061] = 4055, [4062] = 4056, [4063] = 4057,
            [4064] = 4058, [4065] = 4059, [4073] = 4066, [4074] = 4067, [4075] = 4068, [4076] = 4069,
            [4077] = 4070, [4078] = 4071, [4079] = 4072, [4096] = 4054, [4097] = 4055, [4098] = 4056,
            [4099] = 4057, [4100] = 4058, [4101] = 4059, [4102] = 4066, [4103] = 4067, [4104] = 4068,
            [4105] = 4069, [4106] = 4070, [4107] = 4071, [4108] = 4072, [4109] = 4080, [4110] = 4086,
            [4111] = 4084, [4112] = 4082,
            [4191] = 4190,
            [4192] = 4128, [4193] = 4128,
        };

        public static readonly string[] BeardLabels = { "Sem barba", "Curta", "Media", "Grande" };

        // Índice do sprite de cabelo por estilo, por gênero (sex & 1)
        private static readonly int[][] HairIndex = new int[][]
        {
            new int[] { 2, 2, 4, 7, 1, 5, 3, 6, 12, 10, 9, 11, 8 },
            new int[] { 2, 2, 1, 7, 5, 4, 3, 6, 8, 9, 10, 12, 11 },
        };

        /// <summary>
        /// Because this returns its input unchanged, HeadPath and HairPalette treat the raw hair
        /// number as the style.
        /// </summary>
        public static int HairStyle(int hair) => hair;

        public static int BeardOf(int hair) => 0;

        public static int CombineHair(int style, int beard) => style;

        /// <summary>
        /// Example: hair 2 gives HairIndex[0][2] = 4 for sex 0 and HairIndex[1][2] = 1 for sex 1.
        /// The row is chosen by sex &amp; 1, but the gender label comes from Sex(sex).
        /// </summary>
        public static string HeadPath(int hair, int sex, int job = 0)
        {
            int h = HairStyle(hair);
            // Doram styles skip the table and are clamped to 1..UltimoCabeloDoram, so 0 becomes 1
            // and 15 becomes 10.
            if (IsDoram(job))
                return $"data\\sprite\\{DoramDir}\\{HeadDir}\\{Sex(sex)}\\{Math.Clamp(h, 1, UltimoCabeloDoram)}_{Sex(sex)}";
            // A style outside the 13-entry table, such as 20, is used as the file number
            // unchanged.
            int nat = h >= 0 && h < HairIndex[sex & 1].Length ? HairIndex[sex & 1][h] : h;
            return $"data\\sprite\\{Human}\\{HeadDir}\\{Sex(sex)}\\{nat}_{Sex(sex)}";
        }

        public static string HairPalette(int hair, int color, int sex, int job = 0)
        {
            // A color of zero or below means the default palette, so no palette file is named.
            if (color <= 0) return null;
            int h = HairStyle(hair);
            if (IsDoram(job))
                return $"data\\palette\\{DoramDir}\\{Hair}\\{Hair}{Math.Clamp(h, 1, UltimoCabeloDoram)}_{Sex(sex)}_{color}.pal";
            int nat = h >= 0 && h < HairIndex[sex & 1].Length ? HairIndex[sex & 1][h] : h;
            return $"data\\palette\\{Hair}\\{Hair}{nat}_{Sex(sex)}_{color}.pal";
        }

        /// <summary>
        /// The custom-job path wins first; otherwise the name comes from the job itself, then from
        /// its SpriteDesvio target, then from job 0.
        /// </summary>
        public static string BodyPath(int job, int sex)
        {
            // Personagem editado: caminho próprio
            string customP = CustomJobs.BodyPath(job, sex);
            if (customP != null) return customP;
            // Example: job 4060 has no name of its own, so it uses the name of job 4054, provided
            // that entry exists.
            if (!JobTables.SpriteName.TryGetValue(job, out string s))
                if (!SpriteDesvio.TryGetValue(job, out int alt) || !JobTables.SpriteName.TryGetValue(alt, out s)) s = JobTables.SpriteName[0];
            return $"data\\sprite\\{(IsDoram(job) ? DoramDir : Human)}\\{Body}\\{Sex(sex)}\\{s}_{Sex(sex)}";
        }

        public static string BodyPalette(int job, int color, int sex)
        {
            // Custom jobs never get a palette path here, whatever the color.
            if (color <= 0 || CustomJobs.IsCustom(job)) return null;
            // Unlike BodyPath, a missing palette name has no job-0 fallback, so the result is
            // null.
            if (!JobTables.PaletteName.TryGetValue(job, out string p))
                if (!SpriteDesvio.TryGetValue(job, out int alt) || !JobTables.PaletteName.TryGetValue(alt, out p)) return null;
            if (IsDoram(job))
                return $"data\\palette\\{DoramDir}\\body\\{p}_{Sex(sex)}_{color}.pal";
            return $"data\\palette\\{BodyPal}\\{p}_{Sex(sex)}_{color}.pal";
        }

        // True p/ classes Doram
        public static bool IsDoram(int job) => job is >= 4217 and <= 4221 or 4308 or 4315;

        // Sprite da indumentária: pasta do body + "\costume_N", nome + "_N"; null se o .spr não existe.
        public static string RoupaPath(int job, int sex, int roupa)
        {
            // Only costume numbers 1 to 4 are accepted.
            if (roupa < 1 || roupa > 4) return null;
            string body = BodyPath(job, sex); int slash = body.LastIndexOf('\\');
            // Example: "...\M\knight_M" with roupa 2 becomes "...\M\costume_2\knight_M_2", and the
            // result stays null unless the matching .spr loads.
            string p = body[..slash] + "\\costume_" + roupa + body[slash..] + "_" + roupa;
            return ResourceCache.GetSpr(p + ".spr") != null ? p : null;
        }

        // Paleta da indumentária: paleta do body da job na pasta "\costume_N", nome + "_N".
        public static string RoupaPalette(int job, int sex, int roupa, int cor)
        {
            if (cor <= 0 || BodyPalette(job, cor, sex) is not string body) return null;
            int slash = body.LastIndexOf('\\');
            // The ^4 end index drops ".pal", so "...\knight_M_3.pal" with roupa 2 becomes
            // "...\costume_2\knight_M_3_2.pal".
            string p = body[..slash] + "\\costume_" + roupa + body[slash..^4] + "_" + roupa + ".pal";
            return ResourceCache.GetPalette(p) != null ? p : null;
        }

        public static string FormaPalette(int forma, int job, int color)
        {
            // The form's own sprite name gives the palette name, while the job decides the suffix.
            // For example, form name "x", job 4353 and color 5 give "x2_5.pal".
            if (color <= 0 || !JobTables.SpriteName.TryGetValue(forma, out string forg)) return null;
            return $"data\\palette\\{BodyPal}\\{forg}{SufixoDaForma(job)}_{color}.pal";
        }

        // Sufixo da forma por job: "_2"/"_3" ou nenhum.
        private static string SufixoDaForma(int c)
        {
            // The suffix is a bare digit with no underscore, and it is appended straight to the
            // sprite name.
            string s = c is 4353 or 4354 or 4359 ? "2"
                     : c is 4355 or 4360 ? "3" : "";
            return s;
        }

        // Sprite da forma: só usado se houver sufixo e o .spr existir; senão o body da forma.
        public static string FormaBodyPath(int forma, int job, int sex)
        {
            // A form without a sprite name falls back to BodyPath, which applies the SpriteDesvio
            // and job-0 fallbacks.
            if (!JobTables.SpriteName.TryGetValue(forma, out string fn)) return BodyPath(forma, sex);
            string gf = SufixoDaForma(job);
            // This candidate is always built in the human body folder, even for Doram jobs.
            string p = $"data\\sprite\\{Human}\\{Body}\\{Sex(sex)}\\{fn}{gf}_{Sex(sex)}";
            // The suffixed file is used only when a suffix exists and its .spr is present in Vfs.
            return gf == "" || !Vfs.Exists(p + ".spr") ? BodyPath(forma, sex) : p;
        }

        /// <summary>
        /// Names are lowercased, so the same sprite name in any letter case maps to one path.
        /// </summary>
        public static string MonsterPath(string spriteName)
            => "data\\sprite\\" + Monster + "\\" + spriteName.ToLowerInvariant();

        public static string NpcPath(string spriteName)
            => "data\\sprite\\npc\\" + spriteName.ToLowerInvariant();

        // Robe → jobs alternativos cujo .act é usado quando falta o do próprio job.
        private static readonly System.Collections.Generic.Dictionary<string, string[]> RobeActFallback = new()
        {
            ["druid"] = new[] { "dragon_knight", JobTables.SpriteName[4054], JobTables.SpriteName[7] },
            ["karnos"] = new[] { "hyper_novice", JobTables.SpriteName[4057], JobTables.SpriteName[8] },
            ["alitea"] = new[] { JobTables.SpriteName[4054], "dragon_knight", JobTables.SpriteName[7] },
            ["druid_riding"] = new[] { "rebellion", JobTables.SpriteName[4054], JobTables.SpriteName[7] },
            ["karnos_riding"] = new[] { "rebellion", JobTables.SpriteName[4057], JobTables.SpriteName[8] },
            ["alitea_riding"] = new[] { "rebellion", JobTables.SpriteName[4054], JobTables.SpriteName[7] },
        };

        /// <summary>
        /// The sprite name comes from the job's visual base, so custom jobs wear robes drawn for
        /// their base job; the result has no extension.
        /// </summary>
        public static string RobePath(int robeId, int job, int sex)
        {
            if (robeId <= 0) return null;
            string robe = ClientData.RobeName(robeId);
            if (robe == null) return null;
            if (!JobTables.SpriteName.TryGetValue(CustomJobs.VisualBase(job), out string sprite))
                sprite = JobTables.SpriteName[0];                        // Noviço
            string dir = $"data\\sprite\\{RobeDir}\\{robe}\\{Sex(sex)}\\";
            // Alternates are tried in order only when the job has an entry and its own .act is
            // missing. If none of them exists either, the job's own name is kept.
            if (RobeActFallback.TryGetValue(sprite, out string[] alts)
                && !Vfs.Exists(dir + sprite + "_" + Sex(sex) + ".act"))   // sem act do próprio job: o que existir na árvore evolutiva
                foreach (string alt in alts)
                    if (Vfs.Exists(dir + alt + "_" + Sex(sex) + ".act")) { sprite = alt; break; }
            return dir + sprite + "_" + Sex(sex);
        }

        // .spr de uma peça: o próprio, senão (robes) o .spr genérico da pasta do robe,
        // com variante "_doram" para jobs Doram.
        public static string SprDaPeca(string pathNoExt)
        {
            // Non-robe paths, and robe paths whose own .spr exists, are returned as they are.
            string basic = pathNoExt + ".spr";
            string robeBase = "data\\sprite\\" + RobeDir + "\\";
            if (!pathNoExt.StartsWith(robeBase, System.StringComparison.OrdinalIgnoreCase)
                || Vfs.Exists(basic)) return basic;
            // The robe name is the first folder after the robe root; a path with no further
            // backslash cannot be parsed and keeps the basic file.
            string rest = pathNoExt[robeBase.Length..]; int i = rest.IndexOf('\\'); if (i <= 0) return basic;
            string robeName = rest[..i];
            string generic = robeBase + robeName + "\\" + robeName;
            string file = rest[(rest.LastIndexOf('\\') + 1)..];
            // Doram wearers are recognised by their filename alone. For example,
            // "...\wings\{gender}\summoner_{gender}" tries "wings\wings_doram.spr", then
            // "wings\wings.spr", and finally the basic path.
            bool doramJob = file.Contains("summoner", System.StringComparison.OrdinalIgnoreCase)
                || file.Contains("spirit_handler", System.StringComparison.OrdinalIgnoreCase)
                || file.StartsWith(DoramRace);
            if (doramJob && Vfs.Exists(generic + "_doram.spr"))
                return generic + "_doram.spr";
            return Vfs.Exists(generic + ".spr") ? generic + ".spr" : basic;
        }

        /// <summary>
        /// The gender appears twice, once as the folder and once as the prefix of the accessory
        /// filename.
        /// </summary>
        public static string AccessoryPath(string accName, int sex)
            => $"data\\sprite\\{Accessory}\\{Sex(sex)}\\{Sex(sex)}{accName}";
    }
}
