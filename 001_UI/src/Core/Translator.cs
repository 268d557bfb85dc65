using System.Collections.Concurrent;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Godot;

namespace EvneVik.Core;

/// <summary>
/// Tradução automática dos textos do jogo (itens, habilidades, NPCs, chat...) para o idioma da
/// interface (Lang.Language). As traduções ficam num cache por idioma, gravado em
/// traducoes_{idioma}.json na Pasta; o que falta vai ao serviço em segundo plano e, quando chega,
/// Updated avisa para refazer os textos. Os textos próprios do projeto (Nosso) são em português.
/// </summary>
public static class Translator
{
    public enum Source { Item, Skill, Quest, Npc, NpcChat, PlayerChat, Chat, Talk, Server }

    /// <summary>Endereço do serviço (client.cfg, [traducao] servico): {0} idioma de origem, {1} de destino, {2} texto;
    /// responde [[["tradução", ...], ...]]. Vazio: só o cache.</summary>
    public static string Servico = "https://translate.googleapis.com/translate_a/single?client=gtx&dt=t&sl={0}&tl={1}&q={2}";
    /// <summary>Pasta dos arquivos de cache; null guarda só na memória.</summary>
    public static string? Pasta;
    public static event Action? Updated;

    private static readonly ConcurrentDictionary<string, ConcurrentDictionary<string, string>> caches = new();
    private static readonly ConcurrentDictionary<string, byte> nossos = new();
    private static readonly ConcurrentDictionary<string, List<Action<string>>> pedidos = new();
    /// <summary>
    /// At most two requests to the service at once.
    /// </summary>
    private static readonly SemaphoreSlim vagas = new(2);
    private static readonly System.Net.Http.HttpClient http = new() { Timeout = TimeSpan.FromSeconds(10) };
    private static SynchronizationContext? principal;
    private static DateTime pausaAte;
    private static int avisoPendente;
    private static bool sujo;

    public static void Load(ConfigFile cfg)
    {
        // Callbacks and Updated are posted to the context of the thread that calls Load. Without a
        // context they run on whichever thread finished the request.
        principal = SynchronizationContext.Current;
        Servico = (string)cfg.GetValue("traducao", "servico", Servico);
        Pasta = ClientConfig.SystemDir;
        // Clearing forces each language to be read again from the new Pasta.
        caches.Clear();
    }

    public static void Save(ConfigFile cfg)
    {
        cfg.SetValue("traducao", "servico", Servico);
    }

    /// <summary>A tradução já conhecida; sem ela devolve o original e pede a tradução.</summary>
    public static string Get(string texto, Source fonte)
    {
        if (!Precisa(texto, fonte)) return texto;
        if (Cache(Lang.Language).TryGetValue(texto, out var t)) return t;
        Pedir(texto, null);
        return texto;
    }

    /// <summary>Chama pronto com a tradução: na hora se já é conhecida (ou não se traduz), senão quando chegar.</summary>
    public static void Translate(string texto, Source fonte, Action<string> pronto)
    {
        if (!Precisa(texto, fonte)) pronto(texto);
        else if (Cache(Lang.Language).TryGetValue(texto, out var t)) pronto(t);
        else Pedir(texto, pronto);
    }

    /// <summary>Texto próprio do projeto (em português): fica como está no português; nos outros
    /// idiomas a tradução já é pedida.</summary>
    public static void Nosso(string texto)
    {
        if (string.IsNullOrWhiteSpace(texto)) return;
        nossos[texto] = 0;
        if (Precisa(texto, Source.Server) && !Cache(Lang.Language).ContainsKey(texto)) Pedir(texto, null);
    }

    /// <summary>Grava os caches que ganharam traduções.</summary>
    public static void SaveCache()
    {
        if (!sujo || Pasta is null) return;
        // The flag is cleared before writing, so translations arriving during the write mark the
        // cache for the next save.
        sujo = false;
        Directory.CreateDirectory(Pasta);
        foreach (var (idioma, d) in caches)
            File.WriteAllText(Arquivo(idioma)!, JsonSerializer.Serialize(new SortedDictionary<string, string>(d, StringComparer.Ordinal)), Encoding.UTF8);
    }

    /// <summary>
    /// Text with no letters (numbers, symbols) is never translated. The project's own texts stay
    /// untouched while the interface is in Portuguese.
    /// </summary>
    private static bool Precisa(string texto, Source fonte) =>
        !string.IsNullOrWhiteSpace(texto) && texto.Any(char.IsLetter)
        && !(Lang.EhPortugues && nossos.ContainsKey(texto));

    private static string? Arquivo(string idioma) => Pasta is null ? null : Path.Combine(Pasta, $"traducoes_{idioma}.json");

    /// <summary>
    /// A language's file is read only the first time that language is used.
    /// </summary>
    private static ConcurrentDictionary<string, string> Cache(string idioma) => caches.GetOrAdd(idioma, i =>
    {
        var arq = Arquivo(i);
        try
        {
            if (arq != null && File.Exists(arq))
                return new(JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(arq, Encoding.UTF8)) ?? new());
        }
        catch (Exception) { }   // cache quebrado: começa vazio e é regravado
        return new();
    });

    private static void Pedir(string texto, Action<string>? pronto)
    {
        // If Load had no context, the first caller that has one provides it.
        principal ??= SynchronizationContext.Current;
        // The key joins language and text, so the same text waiting in two languages makes two
        // separate requests.
        string idioma = Lang.Language, chave = idioma + "\n" + texto;
        var nova = new List<Action<string>>();
        // GetOrAdd hands back our fresh list only to the first caller. Only that caller starts the
        // fetch, and every later caller just adds its callback to the waiting list.
        var lista = pedidos.GetOrAdd(chave, nova);
        if (pronto != null) lock (lista) lista.Add(pronto);
        // The project's own texts are sent as Portuguese; everything else lets the service detect
        // the language.
        if (ReferenceEquals(lista, nova) && Servico != "" && DateTime.UtcNow >= pausaAte) _ = Buscar(texto, nossos.ContainsKey(texto) ? "pt" : "auto", idioma, chave);
        else if (ReferenceEquals(lista, nova)) pedidos.TryRemove(chave, out _);
    }

    private static async Task Buscar(string texto, string origem, string idioma, string chave)
    {
        string? traduzido = null;
        await vagas.WaitAsync();
        try
        {
            using var doc = JsonDocument.Parse(await http.GetStringAsync(string.Format(Servico, origem, idioma, Uri.EscapeDataString(texto))));
            var sb = new StringBuilder();
            // The response is a list of segments; the translation is the first field of each
            // segment, joined in order.
            foreach (var parte in doc.RootElement[0].EnumerateArray()) sb.Append(parte[0].GetString());
            traduzido = sb.ToString();
        }
        catch (Exception) { pausaAte = DateTime.UtcNow.AddMinutes(1); }   // sem serviço: o original fica e tenta de novo depois
        finally { vagas.Release(); }
        // The entry is removed even when the fetch failed. Callbacks waiting on a failed fetch are
        // dropped, and the next Get asks again once the pause is over.
        pedidos.TryRemove(chave, out var lista);
        if (traduzido is null || lista is null) return;
        Cache(idioma)[texto] = traduzido;
        sujo = true;
        // The lock covers a caller that got this list from Pedir just before it was removed and is
        // still adding to it.
        Avisar(() => { lock (lista) foreach (var f in lista) f(traduzido); });
        // Many translations arriving before the main thread runs the posted action raise Updated
        // only once. The flag is cleared inside that action, so the next arrival schedules a new
        // notice.
        if (Interlocked.Exchange(ref avisoPendente, 1) == 0)
            Avisar(() => { avisoPendente = 0; Updated?.Invoke(); });
    }

    private static void Avisar(Action a)
    {
        if (principal is null) a();
        else principal.Post(_ => a(), null);
    }
}
