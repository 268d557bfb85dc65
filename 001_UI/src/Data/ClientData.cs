using System.IO;
using System.Diagnostics;
using Godot;
using EvneVik.Resources;
using EvneVik.Core;
using EvneVik.Lua;

namespace EvneVik.Data;

/// <summary>
/// As tabelas de dados do cliente, carregadas no Lua.
///
/// Todos os mapeamentos id <-> nome do cliente são <c>Hash[(double)id] = nome</c>.
///
/// Cada tabela é lida primeiro como arquivo solto na pasta de sistema; sem ele, do VFS, pelo
/// caminho original no cliente. As tabelas próprias do projeto não têm caminho no VFS e rodam
/// por último.
/// </summary>
public static class ClientData
{
    /// <summary>Lua rodado até o fim: as tabelas já estão valendo.</summary>
    public static bool Loaded { get; private set; }

    /// <summary>
    /// Imprime chaves e valores de uma variável global do Lua — utilitário de desenvolvimento.
    /// Uso: <c>ClientData.Dump("JOBWSTYLELEVEL")</c>.
    /// </summary>
    public static void Dump(string global, int maxItems = 6)
    {
        // A global that is not a table is printed as a single value, so this also works for
        // numbers and strings.
        LuaTable? tabela = Lua.Globals[global] as LuaTable;
        if (tabela is null) { Log.Info($"[luadump] {global} = {LuaUtil.ToStr(Lua.Globals[global])}"); return; }
        Log.Info($"[luadump] {global}: {tabela.Hash.Count} chaves");
        int n = 0;
        foreach (KeyValuePair<object, object> kv in tabela.Hash)
        {
            // Stops after maxItems entries; with 0 only the key count is logged.
            if (n++ >= maxItems) break;
            Log.Info($"  [{LuaUtil.ToStr(kv.Key)}] = {Fmt(kv.Value, 1)}");
        }
    }
    static string Fmt(object? v, int depth)
    {
        // Strings go through Enc.ToDisplay and are quoted; other non-table values print with
        // LuaUtil.ToStr.
        if (v is not LuaTable t) return v is string s ? $"\"{Enc.ToDisplay(s)}\"" : LuaUtil.ToStr(v);
        // Dump starts at depth 1, so tables at depth 1 and 2 are expanded and anything deeper
        // shows only its entry count.
        if (depth > 2) return $"{{{t.Hash.Count} itens}}";
        List<string> itens = new();
        foreach (KeyValuePair<object, object> kv in t.Hash)
        {
            // At most 12 entries per table, then "..." marks the cut.
            if (itens.Count >= 12) { itens.Add("..."); break; }
            itens.Add($"{LuaUtil.ToStr(kv.Key)}={Fmt(kv.Value, depth + 1)}");
        }
        return "{" + string.Join(", ", itens) + "}";
    }

    public static void Load()
    {
        Stopwatch cronometro = Stopwatch.StartNew();
        // Tables run in list order, so a later table can read or overwrite globals set by an
        // earlier one.
        foreach ((string resName, string? oldVfsPath) in Tables) RunTable(resName, oldVfsPath);
        // Runs after every table because it reads SKILL_INFO_LIST and SKILL_DESCRIPT.
        PreaquecerTraducoes();
        // Set even when tables were missing or failed, since RunTable only logs a warning.
        Loaded = true;
        Log.Info($"Tabelas Lua carregadas em {cronometro.ElapsedMilliseconds} ms " +
                 $"(acessorios: {Contagem("AccNameTable")}, jobs: {Contagem("JobNameTable")})");
    }

    /// <summary>Quantas entradas tem a tabela global — só para o log de início.</summary>
    static int Contagem(string global) => (Lua.Globals[global] as LuaTable)?.Hash.Count ?? 0;

    /// <summary>
    /// Pré-aquece a tradução dos textos próprios (ver <see cref="Translator"/>): três nomes fixos e,
    /// das habilidades de id 5000 em diante, nome e linhas de descrição.
    /// </summary>
    static void PreaquecerTraducoes()
    {
        Translator.Nosso("Project Ninja");
        Translator.Nosso("Ninja Rank E");
        Translator.Nosso("Renegado");
        if (Lua.Globals["SKILL_INFO_LIST"] is not LuaTable info) return;
        foreach (KeyValuePair<object, object> kv in info.Hash)
        {
            // Lua numbers arrive as double; string keys and ids below 5000 are skipped.
            if (kv.Key is not double key || key < 5000) continue;
            if (kv.Value is not LuaTable skill) continue;
            if ((skill["SkillName"] as string) is { } nome) Translator.Nosso(Enc.ToDisplay(nome));
            // Description lines are read from index 1 up to the first non-string entry, so a gap
            // ends the list.
            if (Lua.Globals["SKILL_DESCRIPT"] is LuaTable descricoes &&
                descricoes[key] is LuaTable linhas)
                for (int i = 1; linhas[(double)i] is string linha; i++) Translator.Nosso(Enc.ToDisplay(linha));
        }
    }

    // Onde o cliente guarda suas tabelas no VFS:
    const string Info = @"data\luafiles514\lua files\datainfo\";
    const string Skill = @"data\luafiles514\lua files\skillinfoz\";
    const string State = @"data\luafiles514\lua files\stateicon\";

    /// <summary>
    /// Client tables first, project tables last; a null VFS path means the file is read only from
    /// the system folder.
    /// </summary>
    public static readonly (string name, string? oldVfsPath)[] Tables =
    [
        // --- do client ---
        ("acessorios_id.lub",        Info + "accessoryid.lub"),
        ("acessorios_nome.lub",      Info + "accname.lub"),
        ("capas_id.lub",             Info + "spriterobeid.lub"),
        ("capas_nome.lub",           Info + "spriterobename.lub"),
        ("armas.lub",                Info + "weapontable.lub"),
        ("opcoes_id.lub",            Info + "enumvar.lub"),
        ("opcoes_nome.lub",          Info + "addrandomoptionnametable.lub"),
        ("npcs_id.lub",              Info + "npcidentity.lub"),
        ("classes_id.lub",           Info + "jobidentity.lub"),
        ("classes_nome.lub",         Info + "jobname.lub"),
        ("habilidades_id.lub",       Skill + "skillid.lub"),
        ("classes_heranca.lub",      Skill + "jobinheritlist.lub"),
        ("classes_jogador.lub",      Info + "pcjobname.lub"),
        ("habilidades_arvore.lub",   Skill + "skilltreeview.lub"),
        ("habilidades_info.lub",     Skill + "skillinfolist.lub"),
        ("habilidades_descricao.lub", Skill + "skilldescript.lub"),
        ("status_id.lub",            State + "efstids.lub"),
        ("status_icones.lub",        State + "stateiconimginfo.lub"),
        ("status_info.lub",          State + "stateiconinfo.lub"),

        // --- do projeto: só da pasta de sistema, vêm DEPOIS ---
        ("status_info_pt.lub",       null),
        ("habilidades_nossas.lua",   null),
        ("monstros_nossos.lua",      null),
        ("itens_nossos.lua",         null),
    ];

    /// <summary>Roda um arquivo Lua do VFS; erro de execução vira só um aviso.</summary>
    public static void RunFile(string path) => RunVfs(path);

    /// <summary>
    /// Roda uma tabela lida por <see cref="ReadTable"/>; erro de execução vira só um aviso.
    /// </summary>
    public static void RunTable(string name, string? oldVfsPath)
    {
        byte[]? mem = ReadTable(name, oldVfsPath);
        if (mem is null) { Log.Warn("Lua ausente: sistema/" + name); return; }
        // JOBID is filled from JTtbl only when JOBID is still unset; if no earlier table set
        // JTtbl, JOBID stays null.
        if (name == "classes_jogador.lub" && Lua.Globals["JOBID"] is null) Lua.Globals["JOBID"] = Lua.Globals["JTtbl"];
        // A failing script is logged and skipped, and loading goes on with the next table.
        try { Lua.DoBuffer(mem, name); }
        catch (Exception e) { Log.Warn($"Erro executando sistema/" + name + ": " + e.Message); }
    }

    /// <summary>Bytes de uma tabela: arquivo solto na pasta de sistema (primeiro), VFS como fallback.</summary>
    public static byte[]? ReadTable(string name, string? oldVfsPath)
    {
        // A loose file in the system folder always wins over the VFS copy.
        string disco = Path.Combine(ClientConfig.SystemDir, name);
        if (File.Exists(disco)) return File.ReadAllBytes(disco);
        // Project tables have no VFS path, so a missing loose file gives null here.
        return oldVfsPath is null ? null : Vfs.Read(oldVfsPath);
    }

    static void RunVfs(string path)
    {
        byte[]? lua = Vfs.Read(path);
        if (lua is null) { Log.Warn($"Lua ausente: {path}"); return; }
        try { Lua.DoBuffer(lua, path); }
        catch (Exception e) { Log.Warn($"Erro executando {path}: {e.Message}"); }
    }

    /// <summary>
    /// Altura da placa de nome sobre o personagem, da tabela <c>AlturaPlaca</c>.
    /// Sem a tabela (ou um id desconhecido), 1.0.
    /// </summary>
    public static float AlturaDaPlaca(int job)
    {
        // Values of 0.05 or less count as absent, so a zero or negative height never reaches the
        // nameplate.
        if ((Lua.Globals["AlturaPlaca"] as LuaTable)?[(double)job] is double h && h > 0.05) return (float)h;
        return 1f;
    }

    /// <summary>
    /// Escala do sprite de uma classe, da tabela <c>MonstroEscala</c>. Sem a tabela (ou um id
    /// desconhecido), 1.0.
    /// </summary>
    public static float MonsterScale(int job)
    {
        if ((Lua.Globals["MonstroEscala"] as LuaTable)?[(double)job] is double s && s > 0.05) return (float)s;
        return 1f;
    }

    /// <summary>
    /// Tamanho e efeitos por monstro — <c>monstros_tamanho_efeito.lub</c>:
    /// <c>tbl[id] = { MonsterSize = escala, MonsterEff = { [n] = efeito } }</c>.
    /// <see langword="null"/> = sem entrada. O arquivo só é lido na primeira pergunta.
    /// </summary>
    public static (float escala, int[] efeitos)? MonstroTamanhoEfeito(int classe)
    {
        // Loaded once; the dictionary is created before reading, so a missing or failing file is
        // not tried again and every id answers null.
        if (tamanhoEfeito is null)
        {
            tamanhoEfeito = new();
            byte[]? lua = ReadTable("monstros_tamanho_efeito.lub", null);
            if (lua is not null)
                try
                {
                    // The script runs in the shared Lua state and leaves its result in the global
                    // tbl.
                    Lua.DoBuffer(lua, "monstros_tamanho_efeito.lub");
                    if (Lua.Globals["tbl"] is LuaTable tbl)
                        foreach (KeyValuePair<object, object> kv in tbl.Hash)
                            if (kv.Key is double id && kv.Value is LuaTable reg)
                            {
                                // Size of 0.05 or less, or none, falls back to 1.
                                float escala = reg["MonsterSize"] is double d && d > 0.05 ? (float)d : 1f;
                                List<int> efeitos = new();
                                if (reg["MonsterEff"] is LuaTable eff)
                                    foreach (object v in eff.Hash.Values)
                                        if (v is double n && n >= 0) efeitos.Add((int)n);
                                tamanhoEfeito[(int)id] = (escala, [.. efeitos]);
                            }
                    // Clearing these keeps the script's globals out of later lookups in the shared
                    // state.
                    Lua.Globals["tbl"] = null;                     // devolve as globais que o script
                    Lua.Globals["main"] = null;                    //   usou de passagem
                }
                catch (Exception e) { Log.Warn($"monstros_tamanho_efeito.lub: {e.Message}"); }
            // Also logged when the file is absent, with a count of 0.
            Log.Info($"{"monstros_tamanho_efeito.lub"}: {tamanhoEfeito.Count} monstros");
        }
        return tamanhoEfeito.TryGetValue(classe, out (float escala, int[] efeitos) fx) ? fx : null;
    }
    static Dictionary<int, (float escala, int[] efeitos)>? tamanhoEfeito;

    /// <summary>
    /// Animação do acessório no pet (<c>PetAccActNameTable</c> do <c>petinfo.lub</c>), sem a
    /// extensão <c>.act</c>. <see langword="null"/> = sem entrada.
    /// </summary>
    public static string? AnimacaoDoAcessorioDePet(int acessorio)
    {
        // The flag is set before running, so petinfo.lub runs at most once even if it fails.
        if (!petInfoLido) { petInfoLido = true; RunFile(Info + "petinfo.lub"); }
        string? caminho = (Lua.Globals["PetAccActNameTable"] as LuaTable)?[(double)acessorio] as string;
        if (caminho is null || caminho.Length == 0) return null;
        // The extension is stripped case-insensitively: "x.ACT" gives "x".
        return caminho.EndsWith(".act", StringComparison.OrdinalIgnoreCase) ? caminho[..^4] : caminho;
    }
    static bool petInfoLido;

    /// <summary>Nome da pasta do sprite para uma classe (ex.: 18 -> "alchemist").</summary>
    public static string? JobSpriteName(int job)
        => (Lua.Globals["JobNameTable"] as LuaTable)?[(double)job] as string;

    /// <summary>
    /// Sprites de NPC do cliente, <c>id</c> + nome: os <c>.spr</c> de <c>data/sprite/npc</c> cujo
    /// nome está na <c>JobNameTable</c>, em ordem alfabética.
    /// </summary>
    public static List<(int id, string nome)> SpritesDeNpc()
    {
        List<(int id, string nome)> lista = new();
        string pasta = Path.Combine(ClientConfig.ClientPath, "data", "sprite", "npc");
        if (!Directory.Exists(pasta)) return lista;
        Dictionary<string, int> peloNome = new(StringComparer.OrdinalIgnoreCase);
        // Matching to file names ignores case, because the dictionary uses OrdinalIgnoreCase.
        if (Lua.Globals["JobNameTable"] is LuaTable nomes)
            foreach (KeyValuePair<object, object> kv in nomes.Hash)
                if (kv.Key is double d && kv.Value is string nome && !peloNome.ContainsKey(nome))
                    peloNome[nome] = (int)d;                               // primeira entrada de cada nome
        foreach (string arq in Directory.GetFiles(pasta, "*.spr"))
        {
            string nome = Path.GetFileNameWithoutExtension(arq);
            if (peloNome.TryGetValue(nome, out int id)) lista.Add((id, nome));
        }
        // Ordinal sort, so upper-case names come before lower-case ones.
        lista.Sort((a, b) => string.CompareOrdinal(a.nome, b.nome));
        return lista;
    }

    /// <summary>Nome do cliente de um acessório pelo <i>view id</i>.</summary>
    public static string? AccessoryName(int viewId)
        => (Lua.Globals["AccNameTable"] as LuaTable)?[(double)viewId] as string;

    /// <summary>Acessório marcado como animado na tabela <c>AccAnimado</c>.</summary>
    public static bool AcessorioAnimado(int viewId)
        => viewId > 0 && (Lua.Globals["AccAnimado"] as LuaTable)?[(double)viewId] is true;

    /// <summary>Acessório marcado como fixo na tabela <c>AccFixo</c>.</summary>
    public static bool AcessorioFixo(int viewId)
        => viewId > 0 && (Lua.Globals["AccFixo"] as LuaTable)?[(double)viewId] is true;

    /// <summary>Acessório marcado na tabela <c>AccAtras</c>.</summary>
    public static bool AcessorioAtras(int viewId)
        => viewId > 0 && (Lua.Globals["AccAtras"] as LuaTable)?[(double)viewId] is true;

    /// <summary>Capa marcada como animada na tabela <c>RobeAnimado</c>.</summary>
    public static bool CapaAnimada(int viewId)
        => viewId > 0 && (Lua.Globals["RobeAnimado"] as LuaTable)?[(double)viewId] is true;

    /// <summary>
    /// Texto de uma opção aleatória: o nome da <c>NameTable_VAR</c> com o primeiro <c>%d</c>
    /// trocado pelo valor. Sem o nome, "Opcao id: valor"; com id&lt;=0, <see langword="null"/>.
    /// </summary>
    public static string? OpcaoAleatoria(int id, int valor)
    {
        if (id <= 0) return null;
        string? nome = (Lua.Globals["NameTable_VAR"] as LuaTable)?[(double)id] as string;
        if (nome is null) return $"Opcao {id}: {valor}";
        nome = Enc.ToDisplay(nome);
        // Only the first %d is replaced. After that, %% becomes %: "ATK +%d%%" with 5 gives "ATK
        // +5%".
        int cursor = nome.IndexOf("%d", StringComparison.Ordinal);
        if (cursor >= 0) nome = nome[..cursor] + valor + nome[(cursor + 2)..];
        return nome.Replace("%%", "%");
    }

    /// <summary>Nome do cliente da capa pelo <i>view id</i>.</summary>
    public static string? RobeName(int viewId)
        => (Lua.Globals["RobeNameTable"] as LuaTable)?[(double)viewId] as string;

    /// <summary>
    /// A single Lua state holds every client and project table.
    /// </summary>
    public static readonly LuaState Lua = new();
}
