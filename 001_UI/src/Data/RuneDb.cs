/*
 * Loads rune-board data from the client's Lua tables into static dictionaries once, then answers
 * lookups from them. Carregar runs the rune Lua files, and CarregarListas copies their globals
 * into Tags, Materiais, the chance tables, Runas, Tabuas and the dismantle tables. CarregarTabuas
 * then trims Tabuas to the pairs listed in an optional server file. The lookup methods read only
 * that shared state, so Carregar has to run before them. Any exception during loading is logged as
 * a warning, and whatever was filled up to that point stays.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;
using EvneVik.Core;
using EvneVik.Lua;

namespace EvneVik.Data
{
    /// <summary>Tabuas de reforco de runas. Opcional: se faltar algo, so fica um aviso no log.</summary>
    public static class RuneDb
    {
        /// <summary>
        /// Tags that still have boards after filtering, in ascending order; empty until Carregar
        /// finishes.
        /// </summary>
        public static int[] TagsDoServidor = System.Array.Empty<int>();
        /// <summary>
        /// Filled from the server file; a board survives CarregarTabuas only if its (Tag, Id) pair
        /// is here.
        /// </summary>
        static readonly HashSet<(int Tag, int Id)> tabuasDoServidor = new();   // (tag, id) das tabuas que o servidor tem

        public static readonly Dictionary<int, string> Tags = new();
        /// <summary>
        /// Keyed by tag, and each list is sorted by board Id.
        /// </summary>
        public static readonly Dictionary<int, List<Tabua>> Tabuas = new();
        public static readonly Dictionary<(int, int), Runa> Runas = new();
        /// <summary>
        /// Keyed by the numeric key of RuneTable_itemList, read by MateriaisDe. Each pair comes
        /// from positions 1 and 2 of a row.
        /// </summary>
        public static readonly Dictionary<int, List<(int ItemId, int Amount)>> Materiais = new();
        // chance em milesimos
        static readonly Dictionary<int, int[]> chances = new();
        /// <summary>
        /// Both are keyed by the numeric key of GradeTable or GradeTable_Fail and indexed by grade.
        /// A board's TabelaChance and TabelaChanceFalha pick the row.
        /// </summary>
        static readonly Dictionary<int, int[]> chancesFalha = new();
        /// <summary>
        /// Default pair, replaced only when itemDecomItemNum_tbl has at least two entries.
        /// </summary>
        public static int[] QuantidadesDesmonte = { 1, 30 };
        public static readonly Dictionary<int, List<Desmonte>> TiposDesmonte = new();   // pools, por grupo
        /// <summary>
        /// For each item, the first two values of its itemDecom_tbl row, in order.
        /// </summary>
        public static readonly Dictionary<int, (int Logo, int Inicio)> ItensDesmonte = new();

        public sealed class Runa
        {
            public int Tag, Id, Materiais;
            public string Res = "", Nome = "";
        }

        public sealed class Tabua
        {
            public int Tag, Id, Materiais, TabelaChance, TabelaChanceFalha;
            public string Res = "", Nome = "";
            /// <summary>
            /// Padded with zeros to six after loading. Zeros mark empty slots, and Runas skips
            /// them.
            /// </summary>
            public int[] Casas = new int[6];          // no minimo 6
            public int[] Reforcos = System.Array.Empty<int>();
            // bonus por grau
            public readonly SortedDictionary<int, List<string>> Efeitos = new();

            public IEnumerable<int> Runas => Casas.Where(c => c != 0);
            /// <summary>
            /// Chance accepts only grades 0 to MaxReforco - 1.
            /// </summary>
            public int MaxReforco => Reforcos.Length;
        }

        public sealed class Desmonte
        {
            /// <summary>
            /// Filled from positions 1 to 4 of each itemDecomType_tbl row.
            /// </summary>
            public int ItemId, Min, Max, Chance;
        }


        /// <summary>Carrega so uma vez.</summary>
        static bool carregado;
        public static void Carregar()
        {
            if (carregado) return;
            // Set before loading, so a failed load is not retried and later calls keep the partial
            // data.
            carregado = true;
            try
            {
                string[] panos = { "runesystemid.lub", "runeSystem_table.lub", "rune_info.lub", "rune_desc.lub",
                                   "runeset_info.lub", "runeset_desc.lub", "itemDecom.lub" };
                // All files run first because CarregarListas reads the globals they define.
                foreach (var p in panos)
                    ClientData.RunTable("runas/" + p, @"System\Rune\" + p);

                CarregarListas();
                // Must follow CarregarListas, because it filters the Tabuas that step just filled.
                CarregarTabuas();
                Log.Info($"[runas] {Tabuas.Values.Sum(v => v.Count)} tabuas, {Runas.Count} runas, {ItensDesmonte.Count} itens desmontaveis");
            }
            catch (System.Exception ex) { Log.Warn("runas: " + ex.Message); }
        }


        static LuaTable? Tab(string nome) => ClientData.Lua.Globals[nome] as LuaTable;

        /// <summary>
        /// Lua numbers arrive as double and are truncated toward zero; nil, strings or tables
        /// become 0.
        /// </summary>
        static int I(object? v) => v is double d ? (int)d : 0;

        static IEnumerable<(int Chave, LuaTable Valor)> IdTabuas(LuaTable? t) =>
            t == null ? Enumerable.Empty<(int, LuaTable)>() :
            t.Hash.Where(p => p.Key is double && p.Value is LuaTable).Select(p => ((int)(double)p.Key, (LuaTable)p.Value));

        static int[] Lista(LuaTable? t)
        {
            if (t == null) return System.Array.Empty<int>();
            var r = new int[t.Length];
            // Lua indexes from 1, so element i + 1 goes to slot i: a table of length 3 yields
            // [t[1], t[2], t[3]], and non-numbers become 0.
            for (int i = 0; i < r.Length; i++) r[i] = I(t[i + 1]);
            return r;
        }


        static void CarregarListas()
        {
            // Only numeric keys with string values become tag names.
            if (Tab("Runesystemtbl_tag") is { } tags)
                foreach (var p in tags.Hash)
                    if (p.Key is double k && p.Value is string n) Tags[(int)k] = n;

            foreach (var (tag, lista) in IdTabuas(Tab("RuneTable_itemList")))
            {
                var mats = new List<(int, int)>();
                for (int i = 1; i <= lista.Length; i++)
                    if (lista[i] is LuaTable par) mats.Add((I(par[1]), I(par[2])));
                Materiais[tag] = mats;
            }

            foreach (var (tag, t) in IdTabuas(Tab("GradeTable")))
                chances[tag] = Lista(t);
            foreach (var (tag, t) in IdTabuas(Tab("GradeTable_Fail")))
                chancesFalha[tag] = Lista(t);

            var descRunas = Tab("Runetbl_desc");
            foreach (var (tag, runas) in IdTabuas(Tab("Runetbl_info")))
            foreach (var (id, linha) in IdTabuas(runas))
            {
                // A missing description row leaves desc null, so the name falls back to Rune_Res.
                var desc = (descRunas?[tag] as LuaTable)?[id] as LuaTable;
                Runas[(tag, id)] = new Runa
                {
                    Tag = tag, Id = id,
                    Res = linha.GetString("Rune_Res") ?? "",
                    Materiais = I(linha["Rune_ActiveList"]),
                    // o Rune_Res eh o fallback do DisplayName
                    Nome = Enc.ToDisplay(desc?.GetString("Rune_DisplayName") ?? linha.GetString("Rune_Res") ?? "")
                };
            }

            var descTabuas = Tab("RuneSettbl_desc");
            foreach (var (tag, tabuas) in IdTabuas(Tab("RuneSettbl_info")))
            {
                var lista = new List<Tabua>();
                foreach (var (id, t) in IdTabuas(tabuas))
                {
                    var tab = new Tabua
                    {
                        Tag = tag, Id = id,
                        Res = t.GetString("RuneSetRes") ?? "",
                        Materiais = I(t["RuneSetActiveList"]),
                        Casas = Lista(t["RuneSet_SlotList"] as LuaTable),
                        Reforcos = Lista(t["RuneSet_UpGradeList"] as LuaTable),
                        TabelaChance = I(t["RuneSet_UpGrade_Percentage_table"]),
                        TabelaChanceFalha = I(t["RuneSet_UpGrade_Percentage_table_Fail"])
                    };
                    // Shorter slot lists are extended with zero slots, and longer ones keep their
                    // length.
                    if (tab.Casas.Length < 6) System.Array.Resize(ref tab.Casas, 6);

                    var desc = (descTabuas?[tag] as LuaTable)?[id] as LuaTable;
                    tab.Nome = Enc.ToDisplay(desc?.GetString("RuneSetDisplayName") ?? tab.Res);
                    // Each numeric key of RuneSetDescription is a grade. Its string lines become
                    // that grade's Efeitos, which SortedDictionary keeps ordered by grade.
                    foreach (var (grau, linhas) in IdTabuas(desc?["RuneSetDescription"] as LuaTable))
                    {
                        var ef = new List<string>();
                        for (int i = 1; i <= linhas.Length; i++)
                            if (linhas[i] is string s) ef.Add(Enc.ToDisplay(s));
                        tab.Efeitos[grau] = ef;
                    }
                    lista.Add(tab);
                }
                // Replaces any earlier list for the same tag.
                Tabuas[tag] = lista.OrderBy(t => t.Id).ToList();
            }

            if (Tab("itemDecomItemNum_tbl") is { Length: >= 2 } nums)
                QuantidadesDesmonte = new[] { I(nums[1]), I(nums[2]) };
            foreach (var (grupo, t) in IdTabuas(Tab("itemDecomType_tbl")))
            {
                var lista = new List<Desmonte>();
                for (int i = 1; i <= t.Length; i++)
                    if (t[i] is LuaTable d) lista.Add(new Desmonte { ItemId = I(d[1]), Min = I(d[2]), Max = I(d[3]), Chance = I(d[4]) });
                TiposDesmonte[grupo] = lista;
            }
            foreach (var (item, d) in IdTabuas(Tab("itemDecom_tbl")))
                ItensDesmonte[item] = (I(d[1]), I(d[2]));
        }


        /// <summary>Deixa so as tabuas da lista do servidor; sem a lista, ficam todas.</summary>
        static void CarregarTabuas()
        {
            byte[]? raw = ClientData.ReadTable("runas/tabuas_do_servidor.txt", null);
            if (raw == null)
            {
                // Without the server file, every loaded tag counts.
                TagsDoServidor = Tabuas.Keys.OrderBy(t => t).ToArray();
                return;
            }

            foreach (string linha in Encoding.UTF8.GetString(raw).Split('\n'))
            {
                // Trim also drops a trailing '\r'. A line counts only when it has exactly two
                // integers and does not start with '#', so "3 12" adds (3, 12).
                var p = linha.Trim().Split(' ', System.StringSplitOptions.RemoveEmptyEntries);
                if (p.Length == 2 && !p[0].StartsWith("#") && int.TryParse(p[0], out int tag) && int.TryParse(p[1], out int id))
                    tabuasDoServidor.Add((tag, id));
            }
            // Keys are copied with ToList because the loop removes entries from Tabuas.
            foreach (int t in Tabuas.Keys.ToList())
            {
                Tabuas[t] = Tabuas[t].Where(x => tabuasDoServidor.Contains((x.Tag, x.Id))).ToList();
                // A tag with no listed board disappears entirely, so AcharTabua returns null for
                // it.
                if (Tabuas[t].Count == 0) Tabuas.Remove(t);
            }
            TagsDoServidor = Tabuas.Keys.OrderBy(t => t).ToArray();
        }


        /// <summary>Acha a tabua pela tag e pelo id.</summary>
        public static Tabua? AcharTabua(int tag, int id) =>
            Tabuas.TryGetValue(tag, out var l) ? l.FirstOrDefault(t => t.Id == id) : null;

        public static Runa? AcharRuna(int tag, int id) =>
            Runas.TryGetValue((tag, id), out var r) ? r : null;

        /// <summary>(itemid, quantidade) por material, vazio se nao tiver</summary>
        public static List<(int ItemId, int Amount)> MateriaisDe(int idx) =>
            Materiais.TryGetValue(idx, out var l) ? l : new List<(int, int)>();

        /// <summary>Chance do proximo reforco; cada falha soma a chance de falha do grau</summary>
        public static double Chance(Tabua t, int grau, int falhas)
        {
            // A null board, or a grade outside 0 to MaxReforco - 1, gives 0.
            if (t == null || grau < 0 || grau >= t.MaxReforco) return 0;
            // A missing chance row, or a grade beyond that row's length, contributes 0.
            int ch = chances.TryGetValue(t.TabelaChance, out var c) && grau < c.Length ? c[grau] : 0;
            int fa = chancesFalha.TryGetValue(t.TabelaChanceFalha, out var f) && grau < f.Length ? f[grau] : 0;
            // Values are thousandths. Base 500 and failure 50 with 3 failures give (500 + 50 × 3)
            // / 1000 = 0.65, and the result is then capped at 100.
            return System.Math.Min(100, (ch + (double)fa * falhas) / 1000.0);
        }

        /// <summary>
        /// Tag 500 is fixed to "Evento". A name starting with "EP" becomes "Episodio" plus the
        /// rest, so "EP17" gives "Episodio 17". An unknown tag shows as its number.
        /// </summary>
        public static string NomeDaTag(int tag) =>
            tag == 500 ? "Evento" : Tags.TryGetValue(tag, out var e) ? (e.StartsWith("EP") ? "Episodio " + e[2..] : e) : tag.ToString();
    }
}
