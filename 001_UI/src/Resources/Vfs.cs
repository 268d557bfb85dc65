using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using EvneVik.Core;

namespace EvneVik.Resources;

/// <summary>
/// VFS estilo GRF: agrega todos os arquivos dos .grf/.thor listados no DATA.INI
/// da pasta do client e, como fallback, os arquivos soltos dessa pasta. Lookup
/// por caminho RO normalizado.
///
/// Por padrão o GRF é prioridade: um arquivo solto só é lido quando nenhum GRF
/// tem o caminho. Com ReadFolderFirst a pasta é consultada antes dos GRFs.
///
/// resnametable.txt: o cliente pede "data\texture\&lt;asset&gt;" e o nome é
/// traduzido pelo mapa antes de abrir (com resolução encadeada, até 8 passos).
/// </summary>
public static class Vfs
{
    private static readonly List<GrfArchive> _grfs = new();
    private static readonly bool _separadorEhBarraInvertida = Path.DirectorySeparatorChar == '\\';

    public static string? ClientDir
    {
        get => _clientDir;
        private set => _clientDir = value;
    }

    private static string? _clientDir;

    public static bool ReadFolderFirst
    {
        get => _readFolderFirst;
        set => _readFolderFirst = value;
    }

    private static bool _readFolderFirst;

    public static IReadOnlyList<GrfArchive> Grfs => _grfs;

    /// <summary>Conjunto de caminhos lidos (para o relatório de uso). Ligado sob
    /// demanda para não inflar a memória em lookups massivos.</summary>
    public static readonly ConcurrentDictionary<string, byte> Usados = new();
    public static bool AnotarUsados = false;

    /// <summary>Coleta: quando ligado, todo arquivo que vier do GRF e ainda não
    /// existir solto é escrito na pasta do client.</summary>
    public static bool CollectFromGrf = false;
    private static readonly ConcurrentDictionary<string, byte> _jaColetados = new();
    private static int _totalColetados;

    /// <summary>Quando não nulo, um arquivo solto só entra se o predicado autorizar.</summary>
    public static System.Func<string, bool>? SoltoPermitido;

    /// <summary>Abre os GRFs do client na ordem do DATA.INI. Sem DATA.INI (ou sem
    /// entradas numeradas) usa só data.grf.</summary>
    public static void Init(string clientDir, bool readFolderFirst = false)
    {
        ClientDir = clientDir;
        ReadFolderFirst = readFolderFirst;
        // Old archives are disposed before the list is replaced, so a repeated Init does not keep
        // them open.
        foreach (var g in _grfs) g.Dispose();
        _grfs.Clear();
        FileNames.Load(clientDir);
        // Cleared so the next lookup reloads the table from the new client's GRFs.
        _resnameTable = null;

        foreach (var nome in LerListaGrfs(clientDir))
        {
            string path = System.IO.Path.Combine(clientDir, nome);
            if (!System.IO.File.Exists(path))
            {
                Log.Info($"VFS: GRF ausente, ignorado: {nome}");
                continue;
            }

            try
            {
                var sw = Stopwatch.StartNew();
                var archive = new GrfArchive(path);
                _grfs.Add(archive);
                Log.Info($"VFS: {nome} (0x{archive.Version:X}) {archive.Count} arquivos em {sw.ElapsedMilliseconds} ms");
            }
            catch (Exception e)
            {
                Log.Error($"VFS: falha ao abrir {nome}: {e.Message}");
            }
        }
    }

    /// <summary>Lista de GRFs do cliente: as linhas "n=arquivo" do DATA.INI, em ordem
    /// crescente de n. Sem INI ou sem entradas cai em data.grf.</summary>
    private static IEnumerable<string> LerListaGrfs(string e)
    {
        if (!Directory.Exists(e)) return new[] { "data.grf" };
        // The name is compared ignoring case, so DATA.INI is found however it is written on disk.
        string? ini = Directory.GetFiles(e, "*.ini").FirstOrDefault(c => Path.GetFileName(c).Equals("DATA.INI", StringComparison.OrdinalIgnoreCase));
        if (ini == null) return new[] { "data.grf" };
        var f = new SortedDictionary<int, string>();
        foreach (var k0 in File.ReadAllLines(ini))
        {
            string k1 = k0.Trim(); int l = k1.IndexOf('=');
            // "2=rdata.grf" gives f[2]="rdata.grf". Lines like "[Data]" or "=x" are skipped, and a
            // repeated number keeps the last line. The sorted order is the priority order, because
            // the first GRF that has a path wins.
            if (l > 0 && int.TryParse(k1.Substring(0, l).Trim(), out int n)) f[n] = k1.Substring(l + 1).Trim();
        }
        return f.Count > 0 ? f.Values : new[] { "data.grf" };
    }

    /// <summary>resnametable.txt do cliente. Vazio se o client não tem.</summary>
    private static Dictionary<string, string>? _resnameTable;

    private static void CarregarResnametable()
    {
        // The table is assigned before reading. If the file is missing, the table stays empty and
        // is not loaded again until Init resets it.
        _resnameTable = new Dictionary<string, string>(StringComparer.Ordinal);
        // ReadRaw, not Read, so the table's own path is not resolved through the table.
        var data = ReadRaw("data\\resnametable.txt");
        if (data == null) return;
        foreach (var linha in Enc.Latin1.GetString(data).Split('\n'))
        {
            var l = linha.Trim();
            if (l.Length == 0 || l.StartsWith("//")) continue;
            var p = l.Split('#');
            if (p.Length < 2 || p[0].Length == 0 || p[1].Length == 0) continue;
            // "a#b#" splits into "a", "b", "". Only the first two fields are used, and both are
            // normalized the same way as lookup keys.
            _resnameTable[GrfArchive.NormalizePath(p[0])] = GrfArchive.NormalizePath(p[1]);
        }
        Log.Info($"VFS: resnametable com {_resnameTable.Count} entradas");
    }

    /// <summary>Caminho efetivo do asset, com o redirecionamento do resnametable
    /// (data\ e data\texture\). Se o caminho não estiver no resnametable, volta igual.</summary>
    public static string CaminhoReal(string path)
    {
        if (string.IsNullOrEmpty(path)) return path;
        if (_resnameTable == null) CarregarResnametable();
        return Resolver(GrfArchive.NormalizePath(path));
    }

    private static string Resolver(string norm)
    {
        // An existing name is never translated. Only a name that no GRF and no loose file has goes
        // through resnametable.
        if (_resnameTable == null || ExisteResolvido(norm)) return norm;
        // "data\texture\" is tried before "data\" because it also starts with "data\". Reversed,
        // texture names would be looked up with "texture\" still in the key.
        foreach (var prefixo in new[] { "data\\texture\\", "data\\" })
        {
            if (!norm.StartsWith(prefixo)) continue;
            string rel = norm.Substring(prefixo.Length);
            bool mudou = false;
            // The 8-step cap stops cycles in the table, such as a→b→a. The first hop that exists
            // wins.
            for (int i = 0; i < 8 && _resnameTable.TryGetValue(rel, out var novo); i++)
            {
                rel = novo; mudou = true;
                if (ExisteResolvido(prefixo + rel)) return prefixo + rel;
            }
            // If the chain moved but no hop exists, the last name reached is returned, not the
            // original.
            if (mudou) return prefixo + rel;
        }
        return norm;
    }

    private static bool ExisteResolvido(string norm)
    {
        foreach (var g in _grfs)
            if (g.Contains(norm)) return true;
        return CaminhoSolto(norm) != null;
    }

    private static string? CaminhoSolto(string norm)
    {
        string? root = ClientDir;
        if (root == null) return null;
        // caminho de disco traduzido pelo FileNames
        string diskPath = Path.Combine(root, ParaSeparadorNativo(FileNames.DiskPath(norm, false)));
        if (File.Exists(diskPath)) return diskPath;
        // caminho convertido para a codificação de disco
        string raw = Path.Combine(root, ParaSeparadorNativo(Enc.ToDiskPath(norm)));
        // Existence is checked again only when the encoded form differs from the earlier one.
        if (raw != diskPath && File.Exists(raw)) return raw;
        // caminho na forma de exibição
        string enc = Path.Combine(root, ParaSeparadorNativo(Enc.ToDisplay(norm)));
        if (enc != raw && enc != diskPath && File.Exists(enc)) return enc;
        return null;
    }

    /// <summary>Caminhos RO usam '\'; fora do Windows viram o separador nativo.</summary>
    private static string? ParaSeparadorNativo(string? relPath)
    {
        // On Windows the RO path is already native and is returned unchanged.
        if (_separadorEhBarraInvertida || relPath == null) return relPath;
        return relPath.Replace('\\', Path.DirectorySeparatorChar);
    }

    /// <summary>"custom\modelo.gltf" => pasta "models" da configuração do cliente
    /// (ClientConfig.Fora), fora da pasta do GRF.</summary>
    private static string? CaminhoCustom(string norm)
    {
        if (!norm.StartsWith("custom\\")) return null;
        // 7 is the length of "custom\". For example, "custom\a\b.gltf" becomes "a\b.gltf" under
        // models.
        return Path.Combine(ClientConfig.Fora("models"), ParaSeparadorNativo(norm.Substring(7)));
    }

    /// <summary>Lê um asset. Caminhos custom\ vêm da pasta de modelos; os demais
    /// passam pelo resnametable e depois pelos GRFs, com fallback em arquivos soltos
    /// na pasta do client.</summary>
    public static byte[]? Read(string path)
    {
        if (string.IsNullOrEmpty(path)) return null;
        var norm = GrfArchive.NormalizePath(path);
        if (AnotarUsados) Vfs.Usados.TryAdd(norm, 0);

        // custom\... são caminhos de disco, sem GRF.
        string? diskPath = CaminhoCustom(norm);
        if (diskPath != null)
        {
            return File.Exists(diskPath) ? File.ReadAllBytes(diskPath) : null;
        }
        if (_resnameTable == null) CarregarResnametable();
        string norm2 = Resolver(norm);
        // Both the requested and the resolved name are recorded.
        if (AnotarUsados) Vfs.Usados.TryAdd(norm2, 0);
        return ReadRaw(norm2);
    }

    /// <summary>Leitura já resolvida (chamada internamente, sem reaplicar resnametable).</summary>
    private static byte[]? ReadRaw(string path)
    {
        string norm = GrfArchive.NormalizePath(path);
        if (ReadFolderFirst)
        {
            byte[]? solto = LerSolto(norm);
            if (solto != null) return solto;
        }
        foreach (var g in _grfs)
        {
            if (!g.Contains(norm)) continue;
            // A failing read is logged and the next GRF that has the path is tried. After that,
            // the loose file is tried, unless folder-first mode already tried it.
            try
            {
                var data = g.Read(norm);
                if (CollectFromGrf && data != null) Coletar(norm, data);
                return data;
            }
            catch (Exception e) { Log.Error($"VFS: erro lendo {path}: {e.Message}"); }
        }
        // In folder-first mode the loose file was already tried above, so it is not looked up
        // twice.
        return ReadFolderFirst ? null : LerSolto(norm);
    }

    /// <summary>Modo coleta: copia o arquivo que veio do GRF para a pasta do client
    /// (se ainda não existir).</summary>
    private static void Coletar(string norm, byte[] data)
    {
        // TryAdd comes first, so each path is attempted at most once per process, even when the
        // copy fails or the file already exists.
        if (ClientDir == null || !_jaColetados.TryAdd(norm, 0)) return;
        string dest = Path.Combine(ClientDir, ParaSeparadorNativo(FileNames.DiskPath(norm, true))!);
        try
        {
            if (File.Exists(dest)) return;
            Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
            File.WriteAllBytes(dest, data);
            int total = Interlocked.Increment(ref _totalColetados);
            // Logs the first 3 copies and then every 100th, so mass collection does not flood the
            // log.
            if (total <= 3 || total % 100 == 0)
                Log.Info($"VFS coleta: {total} arquivos copiados do GRF (ultimo: {Enc.ToDiskPath(norm)})");
        }
        catch (Exception e) { Log.Warn($"VFS coleta: {norm}: {e.Message}"); }
    }

    /// <summary>Caminho físico do arquivo solto que corresponde a `path`. Null se não
    /// houver arquivo solto.</summary>
    public static string? CaminhoNoDisco(string path)
    {
        if (string.IsNullOrEmpty(path)) return null;
        string norm = GrfArchive.NormalizePath(path);
        string? solto = CaminhoCustom(norm);
        if (solto != null) return File.Exists(solto) ? solto : null;
        if (_resnameTable == null) CarregarResnametable();
        return CaminhoSolto(Resolver(norm));
    }

    /// <summary>Grava o asset como arquivo solto na pasta do client, se ainda não
    /// existir solto. Falso se o asset não pôde ser lido.</summary>
    public static bool ExtractToDisk(string path)
    {
        string norm = GrfArchive.NormalizePath(path);
        // The loose check uses the name as given. Read applies resnametable, so the data may come
        // from a redirected name while dest keeps the requested one.
        if (CaminhoSolto(norm) != null) return true;
        string? root = ClientDir;
        string dest = Path.Combine(root ?? "", ParaSeparadorNativo(FileNames.DiskPath(norm, true))!);
        byte[]? data = Read(norm);
        if (data == null) return false;
        Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
        File.WriteAllBytes(dest, data);
        return true;
    }

    /// <summary>Verdadeiro se o asset existe em algum GRF ou solto no disco.</summary>
    public static bool Exists(string path)
    {
        string? solto = CaminhoCustom(GrfArchive.NormalizePath(path));
        if (solto != null) return File.Exists(solto);
        if (_resnameTable == null) CarregarResnametable();
        return ExisteResolvido(Resolver(GrfArchive.NormalizePath(path)));
    }

    /// <summary>De ONDE cai o asset: nome do GRF ou "disco". Null se não existir.</summary>
    public static string? Origem(string path)
    {
        string norm = GrfArchive.NormalizePath(path);
        // No resnametable here; the origin reported is that of the name exactly as passed.
        if (ReadFolderFirst)
        {
            var solto = CaminhoSolto(norm);
            if (solto != null && (SoltoPermitido == null || SoltoPermitido(solto))) return "disco";
        }
        foreach (var g in _grfs)
            if (g.Contains(norm)) return Path.GetFileName(g.FilePath);
        // GRF antes da pasta: o disco entra como último recurso.
        return ReadFolderFirst || CaminhoSolto(norm) == null ? null : "disco";
    }

    /// <summary>Lê o arquivo solto do disco se ele existir. Se SoltoPermitido recusar
    /// o caminho, volta null.</summary>
    private static byte[]? LerSolto(string norm)
    {
        var p = CaminhoSolto(norm);
        // A refused file counts as absent, so in folder-first mode ReadRaw goes on to the GRFs.
        if (p != null && SoltoPermitido != null && !SoltoPermitido(p)) return null;
        // Read errors are returned as null, the same as a missing file.
        try { return p != null ? File.ReadAllBytes(p) : null; }
        catch { return null; }
    }
}
