using System.IO;
using Godot;
using EvneVik.Lua;
using EvneVik.Core;
using EvneVik.Resources;

namespace EvneVik.Data;

/// <summary>
/// Caminhos dos sprites de acessório, arma e escudo, a partir das tabelas do cliente
/// (<see cref="ClientData"/>) e do banco de itens.
/// </summary>
public static class ItemTables
{
    /// <summary>Caminho do acessório pelo nome do cliente e o sexo.</summary>
    public static string? AccessoryPath(int viewId, int sex)
    {
        if (viewId <= 0) return null;
        string? nome = ClientData.AccessoryName(viewId);
        return nome is null ? null : SpritePaths.AccessoryPath(nome, sex);
    }

    /// <summary>
    /// Nome do cliente de uma arma pelo view id: na <c>WeaponNameTable</c>, depois pelo par da
    /// <c>Expansion_Weapon_IDs</c>, por fim pelo visual do item no banco.
    /// </summary>
    public static string? WeaponName(int viewId)
    {
        if (viewId <= 0) return null;
        LuaTable? tabelaDeArmas = ClientData.Lua.Globals["WeaponNameTable"] as LuaTable;
        string? nome = tabelaDeArmas?[(double)viewId] as string;
        if (nome is { Length: > 0 }) return nome;
        // Expansion_Weapon_IDs points to another view id, whose WeaponNameTable name is used.
        if ((ClientData.Lua.Globals["Expansion_Weapon_IDs"] as LuaTable)?[(double)viewId] is double idPar)
        {
            string? nomePar = tabelaDeArmas?[idPar] as string;
            if (nomePar is { Length: > 0 }) return nomePar;
        }
        // Only ids above 500 go to the item database. The ClassNum != viewId check stops a call
        // that would repeat itself at once.
        if (viewId > 500 && ItemDb.Get(viewId) is { ClassNum: > 0 } item && item.ClassNum != viewId)
            return WeaponName(item.ClassNum);
        return null;
    }

    /// <summary>
    /// Classe cujo sprite a classe usa, de <c>res://data/armas_classes.json</c>; sem entrada, a própria.
    /// </summary>
    static int ClasseVisual(int job)
    {
        // Loaded once; the empty dictionary set first means a failed parse is not retried and
        // every class maps to itself.
        if (classesVisuais is null)
        {
            classesVisuais = new();
            try
            {
                if (Godot.FileAccess.FileExists("res://data/armas_classes.json"))
                {
                    using System.Text.Json.JsonDocument json = System.Text.Json.JsonDocument.Parse(Godot.FileAccess.GetFileAsString("res://data/armas_classes.json"));
                    // A missing "classes" property throws and is logged; keys that are not numbers
                    // are skipped.
                    foreach (System.Text.Json.JsonProperty classe in json.RootElement.GetProperty("classes").EnumerateObject())
                        if (int.TryParse(classe.Name, out int id)) classesVisuais[id] = classe.Value.GetInt32();
                }
            }
            catch (Exception e) { Log.Warn($"{"armas_classes.json"}: {e.Message}"); }
        }
        return classesVisuais.TryGetValue(job, out int visual) ? visual : job;
    }
    static Dictionary<int, int>? classesVisuais;

    /// <summary>
    /// VisualBase first, then the JSON mapping; an unnamed class uses the folder of class 0.
    /// </summary>
    static string PastaDaClasse(int job) => JobTables.SpriteName.TryGetValue(ClasseVisual(CustomJobs.VisualBase(job)), out string? p) ? p : JobTables.SpriteName[0];

    /// <summary>
    /// Caminho do sprite da <b>arma</b> pelo view id: com id&gt;500, primeiro o arquivo com o
    /// próprio id; senão, o nome da tabela de armas.
    /// </summary>
    public static string? WeaponPath(int job, int sex, int viewId)
    {
        if (viewId <= 0) return null;
        string dir = PastaDaClasse(job);
        string modulo = SpritePaths.IsDoram(job) ? SpritePaths.DoramDir : SpritePaths.Human;
        string caminho = $"data\\sprite\\{modulo}\\{dir}\\{dir}_{SpritePaths.Sex(sex)}";
        // Only ids above 500 look for a sprite named after the id itself.
        if (viewId > 500 && Vfs.Exists($"{caminho}_{viewId}.spr")) return $"{caminho}_{viewId}";
        string? arquivo = WeaponName(viewId);
        string? caminhoNome = arquivo is null ? null : caminho + arquivo;
        bool temDesenho = caminhoNome is not null && Vfs.Exists(caminhoNome + ".spr");
        // Shifts bind tighter than ^: job 7, sex 1, view 2 gives 7340032 ^ 524288 ^ 2 = 7864322.
        // Each combination is warned about once.
        if (!temDesenho && avisados.Add(job << 20 ^ sex << 19 ^ viewId))
            Log.Warn($"Arma sem desenho: classe {job}, sexo {sex}, visual {viewId} -> {Enc.ToDisplay(caminhoNome ?? "(sem nome na tabela de armas)")}");
        else if (testeArma) Log.Info($"[arma] classe {job} visual {viewId} -> {Enc.ToDisplay(caminhoNome ?? "")}");
        // The name-based path is returned even when its .spr does not exist.
        return caminhoNome;
    }

    static readonly HashSet<int> avisados = new();
    /// <summary>
    /// Set by the user argument --testearma on the command line.
    /// </summary>
    static readonly bool testeArma = Array.IndexOf(OS.GetCmdlineUserArgs(), "--testearma") >= 0;

    /// <summary>
    /// Tipo de mão do item para as duplas, de <c>armas_duplas.json</c> na pasta de sistema
    /// (0 = não cadastrado).
    /// </summary>
    public static int TipoDeMaoEsquerda(int itemId)
    {
        if (maosEsquerdas is null)
        {
            maosEsquerdas = new();
            try
            {
                string caminho = ClientConfig.SystemFile("armas_duplas.json", null);
                if (File.Exists(caminho))
                {
                    using System.Text.Json.JsonDocument json = System.Text.Json.JsonDocument.Parse(File.ReadAllText(caminho));
                    foreach (System.Text.Json.JsonProperty mao in json.RootElement.GetProperty("armas").EnumerateObject())
                        if (int.TryParse(mao.Name, out int id)) maosEsquerdas[id] = mao.Value.GetInt32();
                }
            }
            catch (Exception e) { Log.Warn($"{"armas_duplas.json"}: {e.Message}"); }
        }
        return maosEsquerdas.TryGetValue(itemId, out int tipo) ? tipo : 0;
    }
    static Dictionary<int, int>? maosEsquerdas;

    /// <summary>
    /// Tipo de arma do golpe de quem empunha as duas: pelo par de tipos (menor primeiro), 25 a 29
    /// para as duplas conhecidas e 30 para as demais. Se um lado não tem tipo, a direita.
    /// </summary>
    public static int ArmaDoGolpe(int direita, int esquerda)
    {
        int a = TipoDeMaoEsquerda(direita), b = TipoDeMaoEsquerda(esquerda);
        // Here the right item's id is returned, not a weapon type.
        if (a == 0 || b == 0) return direita;                     // não é dupla
        // Sorting lets (2, 1) match the (1, 2) case.
        if (a > b) { int t = a; a = b; b = t; }                   // menor tipo primeiro
        int golpe = (a, b) switch
        {
            (1, 1) => 25,
            (2, 2) => 26,
            (6, 6) => 27,
            (1, 2) => 28,
            (1, 6) => 29,
            _ => 30
        };
        return golpe;
    }

    /// <summary>
    /// Caminho do sprite da dupla para o par de armas, com os tipos em ordem crescente;
    /// <see langword="null"/> se não é dupla ou não há o arquivo.
    /// </summary>
    public static string? ArmaDupla(int job, int sex, int direita, int esquerda)
    {
        int a = TipoDeMaoEsquerda(direita), b = TipoDeMaoEsquerda(esquerda);
        if (a == 0 || b == 0) return null;                        // não é dupla
        if (a > b) { int t = a; a = b; b = t; }                   // menor tipo primeiro
        string dir = PastaDaClasse(job);
        // Only types 1, 2 and 6 have a name for the file; any other type gives null.
        if (!tiposDupla.ContainsKey(a) || !tiposDupla.ContainsKey(b)) return null;
        string dir2 = SpritePaths.IsDoram(job) ? SpritePaths.DoramDir : SpritePaths.Human;
        string caminho = $"data\\sprite\\{dir2}\\{dir}\\{dir}_{SpritePaths.Sex(sex)}_{tiposDupla[a]}_{tiposDupla[b]}";
        bool existe = Vfs.Exists(caminho + ".spr");
        if (testeArma) Log.Info($"[arma] dupla classe {job}: {direita} + {esquerda} -> {Enc.ToDisplay(caminho)} {(existe ? "ok" : "SEM ARQUIVO")}");
        return existe ? caminho : null;
    }

    static readonly Dictionary<int, string> tiposDupla = new()
    {
        [1] = Enc.Ko("단검"), [2] = Enc.Ko("검"), [6] = Enc.Ko("도끼")
    };

    /// <summary>
    /// Caminho do sprite do escudo: com id&gt;500, o visual do item no banco; tenta o arquivo com o
    /// sufixo do escudo, depois sem ele, por fim o escudo padrão da classe.
    /// </summary>
    public static string? ShieldPath(int job, int sex, int viewId)
    {
        if (viewId <= 0) return null;
        string dir = PastaDaClasse(job);
        // A database ClassNum from 1 to 499 replaces the view id.
        if (viewId > 500 && ItemDb.Get(viewId) is { ClassNum: > 0 and < 500, ClassNum: var visual })
        {
            viewId = visual;
        }
        // Ids 1 to 4 use their named suffix; any other id uses "_" plus the id.
        string chave = sufixosEscudo.TryGetValue(viewId, out string? visual2) ? visual2 : $"_{viewId}";
        string caminho = $"data\\sprite\\{escudo}\\{dir}\\{dir}_{SpritePaths.Sex(sex)}{chave}";
        // Tried in order: with the shield suffix, then without it, then the class default.
        if (Vfs.Exists(caminho + "_" + escudo + ".spr")) return caminho + "_" + escudo;
        if (Vfs.Exists(caminho + ".spr")) return caminho;
        return ShieldFallback(job, sex);
    }

    /// <summary>Escudo padrão da classe (o sufixo do id 1).</summary>
    public static string ShieldFallback(int job, int sex)
    {
        string dir = JobTables.SpriteName.TryGetValue(ClasseVisual(CustomJobs.VisualBase(job)), out string? p) ? p : JobTables.SpriteName[0];
        string dir2 = $"data\\sprite\\{escudo}\\{dir}\\{dir}_{SpritePaths.Sex(sex)}{sufixosEscudo[1]}";
        // The second path is returned without checking that it exists.
        return Vfs.Exists(dir2 + ".spr") ? dir2 : dir2 + '_' + escudo;
    }

    static readonly string escudo = Enc.Ko("방패");                                   // o escudo
    static readonly Dictionary<int, string> sufixosEscudo = new()
    {
        [1] = Enc.Ko("_가드"), [2] = Enc.Ko("_버클러"), [3] = Enc.Ko("_쉴드"), [4] = Enc.Ko("_미러쉴드")
    };
}
