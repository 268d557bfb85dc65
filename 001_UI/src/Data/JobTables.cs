using EvneVik.Core;

namespace EvneVik.Data;

/// <summary>
/// Nomes que o cliente dá a cada classe nas pastas de sprite: o do corpo e da pasta das armas
/// (<c>인간족\몸통\남\검사_남</c>, <c>인간족\검사\검사_남_...</c>) e o da paleta do corpo
/// (<c>palette\몸\검사_남_1.pal</c>). Em hangul, nos bytes EUC-KR do GRF (<see cref="Enc.Ko"/>).
/// Classes que desenham o corpo de outra (transcendentes, bebês) vão por <see cref="SpritePaths"/>.
/// </summary>
public static class JobTables
{
    /// <summary>
    /// Must stay above PaletteName: static initializers run in textual order, and Paletas reads
    /// SpriteName.
    /// </summary>
    public static readonly Dictionary<int, string> SpriteName = Nomes();

    /// <summary>As classes montadas pintam o corpo com a paleta da classe a pé.</summary>
    public static readonly Dictionary<int, string> PaletteName = Paletas();

    static Dictionary<int, string> Nomes()
    {
        var d = new Dictionary<int, string>();
        // Names are split on spaces, so a name uses "_" instead of spaces. The loop follows ids,
        // so there must be at least as many names as ids. A later call overwrites an earlier id.
        void Ko(string nomes, params int[] ids) { string[] n = nomes.Split(' '); for (int i = 0; i < ids.Length; i++) d[ids[i]] = Enc.Ko(n[i]); }
        void En(string nomes, params int[] ids) { string[] n = nomes.Split(' '); for (int i = 0; i < ids.Length; i++) d[ids[i]] = n[i]; }
        Ko("초보자 검사 마법사 궁수 성직자 상인 도둑 기사 프리스트 위저드 제철공 헌터 어세신 페코페코_기사 크루세이더 몽크 세이지 로그 연금술사 바드 무희 신페코크루세이더 결혼 슈퍼노비스 건너 닌자 산타 여름 한복",
            0, 1, 2, 3, 4, 5, 6, 7, 8, 9, 10, 11, 12, 13, 14, 15, 16, 17, 18, 19, 20, 21, 22, 23, 24, 25, 26, 27, 28);
        Ko("로드나이트 하이프리 하이위저드 화이트스미스 스나이퍼 어쌔신크로스 로드페코 팔라딘 챔피온 프로페서 스토커 크리에이터 클라운 집시 페코팔라딘",
            4008, 4009, 4010, 4011, 4012, 4013, 4014, 4015, 4016, 4017, 4018, 4019, 4020, 4021, 4022);
        Ko("태권소년 권성 권성융합 소울링커 룬나이트 워록 레인져 아크비숍 미케닉 길로틴크로스 가드 소서러 민스트럴 원더러 슈라 제네릭 쉐도우체이서",
            4046, 4047, 4048, 4049, 4054, 4055, 4056, 4057, 4058, 4059, 4066, 4067, 4068, 4069, 4070, 4071, 4072);
        // Pairs such as 4080 and 4081 share one name on purpose, one entry per id.
        Ko("룬나이트쁘띠 룬나이트쁘띠 그리폰가드 그리폰가드 레인져늑대 레인져늑대 마도기어 마도기어 슈퍼노비스 닌자 태권소년 권성 소울링커 건너 성제 소울리퍼 성제 소울리퍼",
            4080, 4081, 4082, 4083, 4084, 4085, 4086, 4087, 4190, 4222, 4225, 4226, 4227, 4228, 4239, 4240, 4241, 4242);
        En("kagerou oboro rebellion summoner summoner kagerou oboro rebellion",
            4211, 4212, 4215, 4218, 4220, 4223, 4224, 4229);
        En("dragon_knight meister shadow_cross arch_mage cardinal windhawk imperial_guard biolo abyss_chaser elemental_master inquisitor troubadour trouvere",
            4252, 4253, 4254, 4255, 4256, 4257, 4258, 4259, 4260, 4261, 4262, 4263, 4264);
        En("windhawk_wolf meister_madogear dragon_knight_chicken imperial_guard_chicken sky_emperor soul_ascetic shinkiro shiranui night_watch hyper_novice spirit_handler",
            4278, 4279, 4280, 4281, 4302, 4303, 4304, 4305, 4306, 4307, 4308);
        En("druid karnos alitea druid_riding karnos_riding alitea_riding", 4351, 4353, 4355, 4358, 4359, 4360);
        return d;
    }

    static Dictionary<int, string> Paletas()
    {
        var d = new Dictionary<int, string>(SpriteName);
        // The mounted class takes the walking class's name, replacing its own, but only when the
        // walking class has one.
        foreach (var (job, montado, _, _) in Montarias.Tabela)
            if (SpriteName.TryGetValue(job, out string nome)) d[montado] = nome;
        return d;
    }
}
