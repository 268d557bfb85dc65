/*
 * Keeps achievement state that arrives in binary server packets, plus the player's achievement
 * level, total score and experience counters, and raises Changed after each update. ParseAll
 * rebuilds the whole dictionary. ParseUpdate overwrites the counters and at most one entry, and
 * returns that entry only when it has just become completed; both go through Add, which reads the
 * same 50-byte entry layout. Display texts come from a script file that is read with regular
 * expressions on a background task, started by the first Text call. Until that task finishes,
 * lookups return null and Title falls back to a formatted id.
 */
using Godot;
using MoonSharp.Interpreter;
using EvneVik.Core;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace EvneVik.Game
{
    /// <summary>
    /// Conquistas: estado vindo do servidor (lista, atualizacao, resgate) e textos
    /// lidos de achievement_list.lub. Nada disso passa por lua: aqui e parser de
    /// texto, sem VM nenhuma.
    /// </summary>
    public static class Achievements
    {
        /// <summary>
        /// Keyed by achievement id; Add overwrites any entry with the same id, so repeated packets
        /// replace rather than duplicate.
        /// </summary>
        public static readonly Dictionary<uint, AchievementState> List = new Dictionary<uint, AchievementState>();
        /// <summary>Abas da janela de conquistas; InCategory(i) pega as de major i + 1.</summary>
        public static readonly string[] Categories =
        {
            "Geral",      // 0
            "Aventura",   // 1
            "Colecao",   // 2
            "Historia",  // 3
            "Batalha", // 4
            "Especiais" // 5
        };

        /// <summary>Tamanho de uma entrada na lista completa.</summary>
        private const int Size = 50;

        public static int Level, TotalScore;
        public static int Exp, ExpNext;
        public static event Action Changed;
        public static Action<uint> ClaimReward;

        private static void Notify() => SafeEvents.Invoke(Changed);

        /// <summary>
        /// Header layout: entry count at 4, total score at 8, level as uint16 at 12, exp at 14, exp
        /// for next level at 18, entries from 22. The loop stops at the count or when the next full
        /// 50-byte entry would not fit, e.g. a 122-byte packet yields at most two entries (22 + 100
        /// = 122).
        /// </summary>
        public static void ParseAll(byte[] d)
        {
            List.Clear();
            int n = BitConverter.ToInt32(d, 4);
            TotalScore = BitConverter.ToInt32(d, 8);
            Level = BitConverter.ToUInt16(d, 12);
            Exp = BitConverter.ToInt32(d, 14);
            ExpNext = BitConverter.ToInt32(d, 18);
            for (int i = 0; i < n && 22 + i * Size + Size <= d.Length; i++)
                Add(d, 22 + i * Size);
            Notify();
        }

        /// <summary>0x09DB: contadores, e a entrada so quando fecha uma. So se
        /// falta na lista, arma a animacao — re-update depois do resgate nao relanca.</summary>
        public static AchievementState ParseUpdate(byte[] d)
        {
            TotalScore = BitConverter.ToInt32(d, 2);
            Level = BitConverter.ToUInt16(d, 6);
            Exp = BitConverter.ToInt32(d, 8);
            ExpNext = BitConverter.ToInt32(d, 12);
            uint p = BitConverter.ToUInt32(d, 16);
            AchievementState fresh = null;
            if (p != 0)
            {
                // Completed state before this update; an id not yet in the list counts as not
                // completed.
                bool had = List.TryGetValue(p, out var e0) ? e0.Completed : false;
                // The entry starts at offset 16, where p was read, so the id read by Add equals p.
                AchievementState e1 = Add(d, 16);
                // Only a transition to completed returns the entry, so a repeat update for an
                // already completed achievement returns null.
                if (e1.Completed && !had)
                    fresh = e1;
            }
            Notify();
            return fresh;
        }

        /// <summary>
        /// Entry layout from o: id at 0, completed byte at 4, ten int32 counters from 5 to 44,
        /// completion time at 45, rewarded byte at 49, 50 bytes in all, matching Size.
        /// </summary>
        private static AchievementState Add(byte[] d, int o)
        {
            uint id = BitConverter.ToUInt32(d, o);
            var e = new AchievementState
            {
                Id = id,
                Completed = d[o + 4] != 0,
                CompletedAt = BitConverter.ToUInt32(d, o + 45),
                Rewarded = d[o + 49] != 0
            };
            for (int i = 0; i < 10; i++)
                e.Counts[i] = BitConverter.ToInt32(d, o + 5 + i * 4);
            List[e.Id] = e;
            return e;
        }

        public static void RewardAck(uint id, bool ok)
        {
            // Marks rewarded only when the server accepted and the id is known, but notifies in
            // every case so the window refreshes after a refused claim too.
            if (ok && List.TryGetValue(id, out var e)) e.Rewarded = true;
            Notify();
        }

        /// <summary>
        /// An empty or not yet loaded title falls back to "Conquista {id}" through Lang.F.
        /// </summary>
        public static string Title(uint id) { string t = Text(id)?.Title; return string.IsNullOrEmpty(t) ? Lang.F("Conquista {0}", id) : Tr(t); }
        public static string Summary(uint id) => Tr(Text(id)?.Summary);
        public static string Details(uint id) => Tr(Text(id)?.Details);
        /// <summary>
        /// Empty or null text returns "" without calling the translator.
        /// </summary>
        private static string Tr(string s) => string.IsNullOrEmpty(s) ? "" : Translator.Get(s, Translator.Source.Quest);

        // ---- textos de achievement_list.lub, carregados uma vez em segundo plano.
        public static IReadOnlyDictionary<uint, AchievementText> Texts { get { Text(0); return loadedTexts ?? new Dictionary<uint, AchievementText>(); } }
        /// <summary>
        /// Stays null until the background load finishes; afterwards every lookup is served from
        /// it.
        /// </summary>
        private static Dictionary<uint, AchievementText> loadedTexts;
        /// <summary>
        /// Prevents a second load task while the first is still running.
        /// </summary>
        private static bool loadingTexts;
        /// <summary>
        /// The first call starts the load and returns null; calls during the load also return null;
        /// after it, an unknown id gives null through GetValueOrDefault.
        /// </summary>
        public static AchievementText Text(uint id)
        {
            if (loadedTexts != null) return loadedTexts.GetValueOrDefault(id);
            if (loadingTexts) return null;
            loadingTexts = true;
            _ = Task.Run(LoadTexts);
            return null;
        }

        private static void LoadTexts()
        {
            var map = new Dictionary<uint, AchievementText>();
            try
            {
                string path = ClientConfig.SystemFile("conquistas.lub", "achievement_list.lub");
                if (File.Exists(path))
                {
                    // lub e ANSI (cp1252), nao UTF-8
                    string src = Encoding.GetEncoding(1252).GetString(File.ReadAllBytes(path));
                    // An entry starts at a newline, one tab and "[digits] = {"; each block runs up
                    // to the next match or to the end of the file.
                    var matches = new Regex("\\n\\t\\[(\\d+)\\]\\s*=\\s*\\{").Matches(src);
                    for (int i = 0; i < matches.Count; i++)
                    {
                        int start = matches[i].Index;
                        int end = (i + 1 < matches.Count) ? matches[i + 1].Index : src.Length;
                        string block = src.Substring(start, end - start);
                        // Ids that do not parse as uint are skipped.
                        if (uint.TryParse(matches[i].Groups[1].Value, out uint id))
                        {
                            var entry = new AchievementText {
                                Id = id,
                                Title = StrField(block, "title"),
                                Summary = StrField(block, "summary"),
                                Details = StrField(block, "details"),
                                Group = StrField(block, "group"),
                                Major = IntField(block, "major"),
                                Score = IntField(block, "score")
                            };
                            // The resource block ends at the first newline followed by two tabs
                            // and a closing brace; each quoted text value inside becomes a step,
                            // in file order.
                            Match res = Regex.Match(block, @"resource\s*=\s*\{(.*?)\n\t\t\}", RegexOptions.Singleline);
                            if (res.Success)
                                foreach (Match m in Regex.Matches(res.Groups[1].Value, @"text\s*=\s*""((?:[^""\\]|\\.)*)"""))
                                    entry.Steps.Add(m.Groups[1].Value);
                            // so tem recompensa se o bloco reward declara item, title ou buff
                            Match rw = Regex.Match(block, @"reward\s*=\s*\{(.*?)\}", RegexOptions.Singleline);
                            // The reward block ends at its first closing brace; it counts as a
                            // reward if any line in it starts with item, title or buff followed by
                            // "=".
                            entry.HasReward = rw.Success && Regex.IsMatch(rw.Groups[1].Value, @"^\s*(item|title|buff)\s*=", RegexOptions.Multiline);
                            // A repeated id keeps the later block.
                            map[id] = entry;
                        }
                    }
                }
            }
            catch (Exception ex) { Log.Warn("Textos de conquista: " + ex.Message); }
            // Assigned even after an exception, so entries parsed before the failure stay
            // available and the load is not retried.
            loadedTexts = map;
            loadingTexts = false;
            // Deferred through Godot's CallDeferred so that handlers run from the engine loop, not
            // from the background task.
            Callable.From(Notify).CallDeferred();
        }

        private static string StrField(string block, string f)
        {
            // The \b stops "title" from matching inside a longer word. Only the first match in the
            // block counts, escaped quotes are allowed, only \" is unescaped, and a missing field
            // gives "".
            Match m = Regex.Match(block, @"\b" + f + @"\s*=\s*""((?:[^""\\]|\\.)*)""");
            return m.Success ? m.Groups[1].Value.Replace("\\\"", "\"") : "";
        }
        private static int IntField(string block, string f)
        {
            Match m = Regex.Match(block, @"\b" + f + @"\s*=\s*(\d+)");
            // Uses the first digit run after the field name; a missing field gives 0.
            return m.Success ? int.Parse(m.Groups[1].Value) : 0;
        }
        /// <summary>
        /// Tabs are 0-based and Major is 1-based, so InCategory(0) returns the ids with Major 1.
        /// Reading Texts starts the load if needed.
        /// </summary>
        public static IEnumerable<uint> InCategory(int major) => Texts.Values.Where(c => c.Major == major + 1).Select(c => c.Id);
    }
}
