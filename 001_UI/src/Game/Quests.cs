/*
 * Static quest store. Packet parsers decode little-endian byte arrays at fixed offsets into
 * QuestEntry objects in List, keyed by quest id, and each change raises Changed through Notify.
 * Texts load lazily: the first Text call starts a background task that reads two .lub files with
 * regexes. Text returns null until that finishes, then Changed fires again on the main thread. A
 * separate list of tracked ids, capped at MaxAcompanhadas, serves the HUD panel.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Godot;
using EvneVik.Core;

namespace EvneVik.Game;

/// <summary>Missões: estado vindo do servidor (lista, nova, progresso da caça, ativa/inativa)
/// e textos lidos de OngoingQuestInfoList (mais as missões do projeto), como as conquistas.</summary>
public static class Quests
{
    /// <summary>
    /// Keyed by quest id; a later packet for the same id replaces the entry.
    /// </summary>
    public static readonly Dictionary<uint, QuestEntry> List = new();
    public static event Action Changed;
    /// <summary>(id, ativa): pede ao servidor para ativar/desativar a missão.</summary>
    public static Action<uint, bool> SetActive;
    /// <summary>Limite de missões acompanhadas no painel do HUD.</summary>
    public const int MaxAcompanhadas = 5;
    /// <summary>
    /// Tracked ids are kept apart from List. Clear leaves them, while Remove drops the id.
    /// </summary>
    private static readonly List<uint> _acompanhadas = new();

    private static void Notify() => SafeEvents.Invoke(Changed);

    public static void Clear() { List.Clear(); Notify(); }

    public static bool Acompanhando(uint id) => _acompanhadas.Contains(id);

    /// <summary>Liga/desliga o acompanhamento; false se já há o máximo acompanhado.</summary>
    public static bool AlternarAcompanhar(uint id)
    {
        // A successful Remove toggles tracking off. Otherwise the id is added unless the cap is
        // reached. With 5 tracked, a sixth id returns false and raises no event.
        if (!_acompanhadas.Remove(id))
        {
            if (_acompanhadas.Count >= MaxAcompanhadas) return false;
            _acompanhadas.Add(id);
        }
        Notify();
        return true;
    }

    /// <summary>
    /// Name fields are 24-byte fixed strings.
    /// </summary>
    private static string Nome(byte[] d, int o) => Enc.ToDisplay(new BinReader(d, o).FixedString(24));

    /// <summary>Cabeçalho de uma missão (id, ativa, início, fim) em <paramref name="o"/>; as caças vêm depois.</summary>
    private static QuestEntry Entrada(byte[] d, int o) => new()
    {
        Id = BitConverter.ToUInt32(d, o),
        Active = d[o + 4] != 0,
        EndTime = BitConverter.ToUInt32(d, o + 9),
    };

    /// <summary>Uma caça da lista completa: ident, [ident2], tipo, monstro, níveis, abates, total, nome.</summary>
    private static QuestObjective Caca(byte[] d, int o, int extra) => new()
    {
        HuntId = BitConverter.ToUInt32(d, o),
        MobId = (int)BitConverter.ToUInt32(d, o + 8 + extra),
        Killed = BitConverter.ToInt16(d, o + 16 + extra),
        Total = BitConverter.ToInt16(d, o + 18 + extra),
        MobName = Nome(d, o + 20 + extra),
    };

    /// <summary>
    /// The count is an int32 at 4, and entries start at 8. Each entry is a 15-byte header with a
    /// u16 hunt count at 13, followed by fixed-size hunts. extra = tamCaca - 44 shifts the later
    /// fields by 0 for 44-byte hunts and by 4 for 48-byte hunts. Reading stops early when bytes run
    /// out.
    /// </summary>
    private static void ParseAll(byte[] d, int tamCaca)
    {
        // The full list replaces everything known.
        List.Clear();
        int n = BitConverter.ToInt32(d, 4), o = 8;
        for (int i = 0; i < n && o + 15 <= d.Length; i++)
        {
            var q = Entrada(d, o);
            int cacas = BitConverter.ToInt16(d, o + 13);
            o += 15;
            for (int k = 0; k < cacas && o + tamCaca <= d.Length; k++, o += tamCaca)
                q.Objectives.Add(Caca(d, o, tamCaca - 44));
            List[q.Id] = q;
        }
        Notify();
    }

    /// <summary>09F8 ZC_ALL_QUEST_LIST3: caças de 44 bytes.</summary>
    public static void ParseAll(byte[] d) => ParseAll(d, 44);
    /// <summary>0AFF ZC_ALL_QUEST_LIST_V4: caças de 48 bytes (com o segundo ident).</summary>
    public static void ParseAllV4(byte[] d) => ParseAll(d, 48);

    /// <summary>Missão nova: cabeçalho em 2, caças a partir de 17 (ident, [ident2], tipo, monstro, níveis, abates, nome).</summary>
    private static QuestEntry ParseAdd(byte[] d, int tamCaca)
    {
        // The header starts at 2, the hunt count is at 15 and hunts start at 17. extra is 0 for
        // 42-byte hunts and 4 for 46-byte hunts. Total is not in this packet, so it stays 0 until
        // a progress update.
        var q = Entrada(d, 2);
        int cacas = BitConverter.ToInt16(d, 15), extra = tamCaca - 42;
        for (int k = 0, o = 17; k < cacas && o + tamCaca <= d.Length; k++, o += tamCaca)
            q.Objectives.Add(new QuestObjective
            {
                HuntId = BitConverter.ToUInt32(d, o),
                MobId = (int)BitConverter.ToUInt32(d, o + 8 + extra),
                Killed = BitConverter.ToInt16(d, o + 16 + extra),
                MobName = Nome(d, o + 18 + extra),
            });
        List[q.Id] = q;
        Notify();
        return q;
    }

    /// <summary>09F9 ZC_ADD_QUEST.</summary>
    public static QuestEntry ParseAdd(byte[] d) => ParseAdd(d, 42);
    /// <summary>0B0C ZC_ADD_QUEST_EX: com o segundo ident.</summary>
    public static QuestEntry ParseAddV4(byte[] d) => ParseAdd(d, 46);

    /// <summary>
    /// Returns the first objective in any quest that matches, in dictionary enumeration order, or
    /// null.
    /// </summary>
    private static QuestObjective Objetivo(Func<QuestObjective, bool> qual)
    {
        foreach (var q in List.Values)
            foreach (var o in q.Objectives)
                if (qual(o)) return o;
        return null;
    }

    /// <summary>Progresso da caça: u16 quantos em 4, depois (ident, [ident2], total, abates).</summary>
    private static void ParseHuntUpdate(byte[] d, int tam)
    {
        // Total and kill count are always the last 4 bytes of an entry. Example: with 12-byte
        // entries, total is at o+8 and kills at o+10.
        int n = BitConverter.ToInt16(d, 4);
        for (int i = 0, o = 6; i < n && o + tam <= d.Length; i++, o += tam)
        {
            uint id = BitConverter.ToUInt32(d, o);
            // Hunts not known from an earlier list or add are skipped.
            if (Objetivo(x => x.HuntId == id) is not { } ob) continue;
            ob.Total = BitConverter.ToInt16(d, o + tam - 4);
            ob.Killed = BitConverter.ToInt16(d, o + tam - 2);
        }
        Notify();
    }

    /// <summary>09FA ZC_UPDATE_MISSION_HUNT_EX: entradas de 8 bytes.</summary>
    public static void ParseHuntUpdate(byte[] d) => ParseHuntUpdate(d, 8);
    /// <summary>0AFE ZC_UPDATE_MISSION_HUNT_EX v4: entradas de 12 bytes.</summary>
    public static void ParseHuntUpdateV4(byte[] d) => ParseHuntUpdate(d, 12);

    /// <summary>02B2 ZC_ALL_QUEST_MISSION: por missão (id, início, fim, quantas) e 3 caças (monstro, abates, nome).</summary>
    public static void ParseHuntInfo(byte[] d)
    {
        // Blocks are 104 bytes: id at +0, end time at +8, count at +12, then up to 3 hunts of 30
        // bytes from +14 (mob u32, kills i16, 24-byte name).
        int n = BitConverter.ToInt32(d, 4);
        for (int i = 0, o = 8; i < n && o + 104 <= d.Length; i++, o += 104)
        {
            uint id = BitConverter.ToUInt32(d, o);
            // An unknown id creates a new active entry.
            if (!List.TryGetValue(id, out var q)) List[id] = q = new QuestEntry { Id = id, Active = true };
            q.EndTime = BitConverter.ToUInt32(d, o + 8);
            // The packet has no total, so each objective keeps the Total of the previous objective
            // with the same mob id, or 0. HuntId is left 0.
            var antes = q.Objectives.ToArray();
            q.Objectives.Clear();
            int cacas = Math.Min(3, (int)BitConverter.ToInt16(d, o + 12));
            for (int k = 0; k < cacas; k++)
            {
                int c = o + 14 + k * 30, mob = (int)BitConverter.ToUInt32(d, c);
                q.Objectives.Add(new QuestObjective
                {
                    MobId = mob, Killed = BitConverter.ToInt16(d, c + 4), MobName = Nome(d, c + 6),
                    Total = antes.FirstOrDefault(a => a.MobId == mob)?.Total ?? 0,
                });
            }
        }
        Notify();
    }

    /// <summary>08FE ZC_HUNTING_QUEST_INFO: entradas de 12 bytes (missão, monstro, total, abates).</summary>
    public static void ParseHuntInfoPorMonstro(byte[] d)
    {
        // 12-byte entries from offset 4, matched by quest id and mob id. Unmatched entries are
        // ignored.
        for (int o = 4; o + 12 <= d.Length; o += 12)
        {
            if (!List.TryGetValue(BitConverter.ToUInt32(d, o), out var q)) continue;
            int mob = (int)BitConverter.ToUInt32(d, o + 4);
            if (q.Objectives.FirstOrDefault(x => x.MobId == mob) is not { } ob) continue;
            ob.Total = BitConverter.ToInt16(d, o + 8);
            ob.Killed = BitConverter.ToInt16(d, o + 10);
        }
        Notify();
    }

    public static void Remove(uint id)
    {
        _acompanhadas.Remove(id);
        // Notifies only when the quest existed.
        if (List.Remove(id)) Notify();
    }

    /// <summary>
    /// Changes only the local entry; asking the server is done through SetActive.
    /// </summary>
    public static void SetActiveLocal(uint id, bool active)
    {
        if (!List.TryGetValue(id, out var q)) return;
        q.Active = active;
        Notify();
    }

    /// <summary>
    /// Falls back to the formatted "Missao {id}" while texts are loading or when the title is
    /// empty; otherwise the title goes through the translator.
    /// </summary>
    public static string Title(uint id) { string t = Text(id)?.Title; return string.IsNullOrEmpty(t) ? Lang.F("Missao {0}", id) : Tr(t); }
    public static string Summary(uint id) => Tr(Text(id)?.Summary);
    public static string Description(uint id) => Tr(Text(id)?.Description);
    private static string Tr(string s) => string.IsNullOrEmpty(s) ? "" : Translator.Get(s, Translator.Source.Quest);

    // ---- textos de OngoingQuestInfoList e das missões do projeto, carregados uma vez em segundo plano.
    private static Dictionary<uint, QuestText> _textos;
    /// <summary>
    /// Guards against starting a second load while one is running.
    /// </summary>
    private static bool _carregando;

    public static QuestText Text(uint id)
    {
        if (_textos != null) return _textos.GetValueOrDefault(id);
        if (_carregando) return null;
        _carregando = true;
        _ = Task.Run(() =>
        {
            var mapa = new Dictionary<uint, QuestText>();
            try
            {
                // The project's file is read second, so its ids override the standard list.
                Ler(mapa, ClientConfig.SystemFile("missoes.lub", "OngoingQuestInfoList_True.lub"), false);
                Ler(mapa, ClientConfig.SystemFile("missoes_nossas.lub"), true);
            }
            catch (Exception ex) { Log.Warn("Textos de missao: " + ex.Message); }
            _textos = mapa;
            _carregando = false;
            // Deferred to the main thread because the event is raised from the background task.
            Callable.From(Notify).CallDeferred();
        });
        return null;
    }

    private static void Ler(Dictionary<uint, QuestText> mapa, string caminho, bool nosso)
    {
        // A missing file is skipped without notice.
        if (File.Exists(caminho)) Carregar(mapa, Enc.Display.GetString(File.ReadAllBytes(caminho)), nosso);
    }

    /// <summary>Lê os blocos "[id] = { Title = ..., ... }" de uma lista de missões.</summary>
    public static void Carregar(Dictionary<uint, QuestText> mapa, string src, bool nosso)
    {
        // Each block runs from its "[id] = {" header to the next header or the end of text, not to
        // a matching brace.
        var blocos = Regex.Matches(src, @"\[(\d+)\]\s*=\s*\{");
        for (int i = 0; i < blocos.Count; i++)
        {
            int ini = blocos[i].Index, fim = i + 1 < blocos.Count ? blocos[i + 1].Index : src.Length;
            string b = src[ini..fim];
            // Blocks without a Title key are skipped.
            if (!uint.TryParse(blocos[i].Groups[1].Value, out uint id) || !b.Contains("Title")) continue;
            var t = new QuestText
            {
                Title = Str(b, "Title"), Summary = Str(b, "Summary"), Icon = Str(b, "IconName"),
                NpcSpr = Str(b, "NpcSpr"), NpcNavi = Str(b, "NpcNavi"),
                NpcX = (int)Num(b, "NpcPosX"), NpcY = (int)Num(b, "NpcPosY"),
                RewardExp = Num(b, "RewardEXP"), RewardJexp = Num(b, "RewardJEXP"),
                Nosso = nosso, Espera = Regex.IsMatch(b, @"\bEspera\s*=\s*true"),
            };
            // The non-greedy match ends at the first closing brace after Description. Each quoted
            // string inside becomes one line.
            var desc = Regex.Match(b, @"\bDescription\s*=\s*\{(.*?)\}", RegexOptions.Singleline);
            if (desc.Success)
                t.Description = string.Join("\n", Regex.Matches(desc.Groups[1].Value, @"""((?:[^""\\]|\\.)*)""").Select(m => m.Groups[1].Value));
            foreach (Match m in Regex.Matches(b, @"ItemID\s*=\s*(\d+)\s*,\s*ItemNum\s*=\s*(\d+)"))
                t.RewardItems.Add((int.Parse(m.Groups[1].Value), int.Parse(m.Groups[2].Value)));
            // A later block with the same id replaces the earlier one.
            mapa[id] = t;
        }
    }

    private static string Str(string b, string campo)
    {
        // Only escaped quotes are unescaped; other escapes stay as written.
        var m = Regex.Match(b, @"\b" + campo + @"\s*=\s*""((?:[^""\\]|\\.)*)""");
        return m.Success ? m.Groups[1].Value.Replace("\\\"", "\"") : "";
    }

    private static long Num(string b, string campo)
    {
        // An optional opening quote is allowed, so both "123" and 123 parse. The result is 0 when
        // the field is missing or the digits overflow a long.
        var m = Regex.Match(b, @"\b" + campo + @"\s*=\s*""?(\d+)");
        return m.Success && long.TryParse(m.Groups[1].Value, out long v) ? v : 0;
    }
}
