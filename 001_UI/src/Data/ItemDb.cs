using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Godot;
using MoonSharp.Interpreter;
using MoonSharp.Interpreter.Loaders;
using EvneVik.Core;
using EvneVik.Render;
using EvneVik.Resources;
using EvneVik.UI;
using Script = MoonSharp.Interpreter.Script;

namespace EvneVik.Data;

/// <summary>
/// Nome, descricao e icone dos itens, lidos do cliente.
///
/// A base vem de system/itens.lua (ou do iteminfo em client/System);
/// por cima entram system/itens_extras.lua, system/descricoes_geradas.lua
/// e system/descricoes_traduzidas.lua.
/// </summary>
public static class ItemDb
{
    /// <summary>
    /// Concurrent because the load task fills it while the UI reads it.
    /// </summary>
    private static readonly ConcurrentDictionary<int, ItemInfo> Items = new();
    private static Task _loadTask;
    private static bool _ready;

    /// <summary>Todos os itens conhecidos (vazio ate carregar).</summary>
    public static IEnumerable<ItemInfo> All => Items.Values;

    /// <summary>True depois de itens.lua e itens_extras.lua em memoria.</summary>
    public static bool Ready
    {
        get => _ready;
        private set => _ready = value;
    }

    public static event System.Action Loaded;

    public static ItemInfo Get(int id)
        => Items.TryGetValue(id, out var item) ? item : null;

    /// <summary>Nome visivel: 'Asa de Borboleta' ou, se inidentificado, 'Asa Estranha'.</summary>
    public static string DisplayName(int id, bool identified = true)
    {
        var item = Get(id);
        // An unknown id shows as "Item <id>", with a loading note until Ready.
        if (item == null) return Ready ? $"Item {id}" : $"Item {id} (carregando...)";

        // Falls back to the identified name when the unidentified one is empty.
        var name = identified || string.IsNullOrEmpty(item.UnidentifiedName)
            ? item.Name
            : item.UnidentifiedName;
        return Core.Translator.Get(Core.Enc.ToDisplay(name), Core.Translator.Source.Item);
    }

    // Cache do icone pronto pra UI, pra nao escalar a HD a cada refresh
    private static readonly Dictionary<string, Texture2D> IconHd = new();

    // Cache das artes (bmp do grupo 'collection') ja prontas pra UI.
    // Guarda tambem os null (arte ausente), senao re-tentaria a cada refresh.
    private static readonly Dictionary<int, Texture2D> ArtCache = new();

    /// <summary>Cor de fundo da arte dos bmps da collection.</summary>
    public static readonly Color FundoDaArte = Colors.White;

    /// <summary>
    /// Arte do item (tex/collection/&lt;resource&gt;.bmp), recortada no menor
    /// quadrado que cobre o desenho (com uma pequena margem) sobre fundo
    /// branco. Cacheado por id; null pros itens sem arte legivel.
    /// </summary>
    public static Texture2D Arte(int id)
    {
        if (ArtCache.TryGetValue(id, out var tex)) return tex;

        Texture2D icon = null;
        var resource = Get(id)?.Resource;
        var image = string.IsNullOrEmpty(resource)
            ? null
            : ResourceCache.GetImage(LoginScreen.UiDir + "collection\\" + resource + ".bmp");
        // Images narrower than 40 pixels, missing images, and items without a resource all end up
        // caching null.
        if (image != null && image.GetWidth() >= 40)
        {
            // GetImage devolve uma instancia compartilhada no cache: copia
            // antes de converter
            image = (Image)image.Duplicate();
            image.Convert(Image.Format.Rgba8);

            int w = image.GetWidth(), h = image.GetHeight();
            // limites do desenho (o fundo e bem claro ou transparente)
            int left = w, top = h, right = -1, bottom = -1;
            var px = image.GetData();
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    // Byte offset of pixel (x, y). For example, w=40, x=2, y=1 gives
                    // p=(40+2)*4=168.
                    int p = (y * w + x) * 4;
                    // Pixels are RGBA8, so 4 bytes each. A pixel counts as background when its
                    // alpha is under 13 or all three colour channels are over 243. Only the rest
                    // widen the bounding box.
                    if (px[p + 3] < 13 || Math.Min(px[p], Math.Min(px[p + 1], px[p + 2])) > 243)
                        continue;
                    if (x < left) left = x;
                    if (x > right) right = x;
                    if (y < top) top = y;
                    if (y > bottom) bottom = y;
                }

            // desenho pequeno demais (ou ausente): sem arte
            if (right - left >= 8 && bottom - top >= 8)
            {
                // recorte: o desenho inteiro + margem, centralizado num quadrado
                const int margin = 3;
                // The square fits the longer side of the box plus a 3-pixel margin on each side.
                // For example, left=5, right=30, top=10, bottom=20 gives max(25,10)+1+6=32.
                int side = Math.Max(right - left, bottom - top) + 1 + 2 * margin;
                var canvas = Image.CreateEmpty(side, side, false, Image.Format.Rgba8);
                canvas.Fill(FundoDaArte);
                var rect = new Rect2I(left, top, right - left + 1, bottom - top + 1);
                // Centres the crop in the square. With the box above (26x11 in a 32 side), the
                // offsets are (3, 10).
                canvas.BlitRect(image, rect,
                    new Vector2I((side - rect.Size.X) / 2, (side - rect.Size.Y) / 2));

                canvas.GenerateMipmaps(false);
                icon = ImageTexture.CreateFromImage(canvas);
            }
        }

        // cache compartilhado podia crescer sem limite em navegacao longa
        if (ArtCache.Count > 2000) ArtCache.Clear();
        // Stores null as well, so an item without art is looked up only once.
        return ArtCache[id] = icon;
    }

    /// <summary>
    /// Icone do item (bmp do grupo 'item'). Sem recurso no item, ou com um
    /// bmp que nao carrega, cai no icone generico (maca), que sempre existe
    /// no cliente.
    /// </summary>
    public static Texture2D Icon(int id, bool identified = true)
    {
        var item = Get(id);
        var resource = item == null
            ? null
            : identified || string.IsNullOrEmpty(item.UnidentifiedResource)
                ? item.Resource
                : item.UnidentifiedResource;
        var defaultIcon = LoginScreen.UiDir + "item\\" + Enc.Ko("사과") + ".bmp";
        if (string.IsNullOrEmpty(resource)) return Hd(defaultIcon);

        var path = LoginScreen.UiDir + "item\\" + resource + ".bmp";
        var tex = ResourceCache.GetTexture(path, false);
        // A resource whose bmp does not load falls back to the default icon.
        if (tex == null)
        {
            return Hd(defaultIcon);
        }
        return Hd(path);
    }

    /// <summary>
    /// Com icones HD ligados, devolve uma textura que comeca com o icone
    /// original e recebe a versao ampliada (Xbr 4x, feita em background)
    /// quando ela fica pronta. Cacheado por caminho.
    /// </summary>
    private static Texture2D Hd(string path)
    {
        var lowRes = ResourceCache.GetTexture(path, false);
        // With HD icons off, the original texture is returned and IconHd is never filled.
        if (lowRes == null || !Core.GraphicsSettings.IconesHd) return lowRes;
        if (IconHd.TryGetValue(path, out var cached)) return cached;

        var result = lowRes;
        try
        {
            var src = ResourceCache.GetImage(path);
            // Only icons up to 64x64 are upscaled. Larger ones are cached as the original texture.
            if (src != null && src.GetWidth() <= 64 && src.GetHeight() <= 64)
            {
                // copia: a imagem do cache e compartilhada
                src = (Image)src.Duplicate();
                src.Convert(Image.Format.Rgba8);

                // a textura nasce aqui com o icone original; so o Xbr vai
                // pra outra thread
                var hd = new HdIcon
                {
                    Size = new Vector2I(src.GetWidth(), src.GetHeight()),
                    Texture = ImageTexture.CreateFromImage(src),
                    Pixels = src.GetData(),
                };
                // Not awaited. Run catches its own errors, and the UI keeps the original image
                // meanwhile.
                _ = Task.Run(hd.Run);
                result = hd.Texture;
            }
        }
        catch (Exception e)
        {
            // fica o icone original
            Core.Log.Warn("icone HD: " + e.Message);
        }
        // Failures are cached too, so a path is tried only once.
        IconHd[path] = result;
        return result;
    }

    /// <summary>Carrega os itens e espera terminar.</summary>
    public static void LoadBlocking()
    {
        LoadAsync();
        _loadTask.Wait();
    }

    /// <summary>Carrega itens do cliente em background (uma vez so).</summary>
    public static void LoadAsync()
    {
        // Later calls reuse the first task, and LoadBlocking waits on that same task.
        if (_loadTask != null) return;
        _loadTask = Task.Run(() =>
        {
            try
            {
                LoadItemDb();
                LoadItemExtras();
            }
            catch (Exception e)
            {
                // Errors raised inside a callback can arrive wrapped in TargetInvocationException;
                // this logs the inner error instead.
                var inner = e is System.Reflection.TargetInvocationException tie && tie.InnerException != null
                    ? tie.InnerException : e;
                Core.Log.Error($"ItemDb: {inner.GetType().Name}: {inner.Message} | {inner.StackTrace}");
            }
            // Set even after a failure, so DisplayName stops adding the loading note and Loaded
            // still fires.
            Ready = true;
            // The load runs on a pool thread. Loaded is raised later on the main thread through
            // CallDeferred.
            Godot.Callable.From(() => Core.SafeEvents.Invoke(Loaded)).CallDeferred();
        });
    }

    // versao do formato do cache; modulos Lua liberados aos scripts (sem IO nem OS)
    private const int ItemDbCacheVersion = 2;
    /// <summary>
    /// The complete preset minus the IO and OS_System modules.
    /// </summary>
    private const CoreModules ItemDbModules = CoreModules.Preset_Complete & ~(CoreModules.IO | CoreModules.OS_System);

    private static void LoadItemDb()
    {
        var sw = Stopwatch.StartNew();
        var path = Core.ClientConfig.SystemFile("itens.lua");
        // system/itens.lua takes precedence. The client System folder is read only when it is
        // absent.
        if (File.Exists(path))
        {
            LoadItemDb(path, sw);
            return;
        }

        var systemPath = Path.Combine(Core.ClientConfig.ClientPath, "System");
        string itens = null;
        // Order of preference; the first file that exists is used.
        foreach (var name in new[] { "iteminfo_true.lub", "iteminfo.lub", "itemInfo.lua" })
            if (File.Exists(Path.Combine(systemPath, name))) { itens = Path.Combine(systemPath, name); break; }
        if (itens == null)
        {
            Core.Log.Warn("ItemDb: client/sistema/itens.lua nao encontrado");
            return;
        }

        // Any .lua or .lub in the folder changing size or write time changes the stamp and forces
        // a reparse.
        var stamp = StampOf(systemPath);
        var cache = ProjectSettings.GlobalizePath("user://cache/iteminfo.bin");
        if (ReadItemInfoCache(cache, stamp))
        {
            Core.Log.Info($"ItemDb: {Items.Count} itens do cache em {sw.ElapsedMilliseconds} ms");
            return;
        }

        var bytes = File.ReadAllBytes(itens);
        // A first byte of 0x1B is the signature of precompiled Lua bytecode, which this text-based
        // loader does not parse.
        if (bytes.Length > 0 && bytes[0] == 0x1B)
        {
            Core.Log.Warn("ItemDb: iteminfo em bytecode ainda nao suportado");
            return;
        }

        // o script vive em client/System, os includes ficam na raiz
        var script = new Script(ItemDbModules);
        script.Options.ScriptLoader = new RootScriptLoader(Core.ClientConfig.ClientPath);
        var g = script.Globals;
        // Unlike AddItem(DynValue, DynValue), this indexer overwrites, so a repeated id keeps its
        // last definition.
        g["AddItem"] = (Func<int, string, string, string, string, int, int, DynValue>)((id, uname, ures, name, res, slots, cls) =>
        {
            Items[id] = new ItemInfo { Id = id, UnidentifiedName = uname ?? "", UnidentifiedResource = ures ?? "",
                Name = name ?? "", Resource = res ?? "", Slots = slots, ClassNum = cls };
            // Every callback hands the script the tuple (true, "").
            return OkNoIcons();
        });
        g["AddItemUnidentifiedDesc"] = (Func<int, string, DynValue>)((id, t) => { Get(id)?.UnidentifiedDesc.Add(t ?? ""); return OkNoIcons(); });
        g["AddItemIdentifiedDesc"] = (Func<int, string, DynValue>)((id, t) => { Get(id)?.Desc.Add(t ?? ""); return OkNoIcons(); });
        g["AddItemEffectInfo"] = (Func<int, DynValue, DynValue>)((id, _) => OkNoIcons());
        g["AddItemIsCostume"] = (Func<int, DynValue, DynValue>)((id, t) => { var i = Get(id); if (i != null) i.Costume = t.CastToBool(); return OkNoIcons(); });
        g["AddItemPackageID"] = (Func<int, DynValue, DynValue>)((_, __) => OkNoIcons());

        // Latin-1 maps each byte to one char, so the file's bytes reach the script unchanged
        // whatever its real encoding.
        script.DoString(Enc.Latin1.GetString(bytes), codeFriendlyName: Path.GetFileName(itens));
        // The script's main function is what calls the callbacks above. Before this, Items holds
        // nothing from this file.
        var main = script.Call(g.Get("main"));
        Core.Log.Info($"ItemDb: {Items.Count} itens em {sw.ElapsedMilliseconds} ms (main: {main})");
        // Written only after main returns. An exception skips the write, so a failed parse is
        // never cached.
        WriteItemInfoCache(cache, stamp);
    }

    // Junto com os itens: system/itens_extras.lua (itens novos e trocas por
    // cima do iteminfo) e system/descricoes_geradas.lua (descricoes dos itens
    // do iteminfo que vieram em branco)
    private static void LoadItemExtras()
    {
        var extras = Core.ClientConfig.SystemFile("itens_extras.lua");
        if (!File.Exists(extras)) return;

        // CheckItem goes through AddItem, which uses TryAdd, so ids already loaded are kept. The
        // difference counts only new ids. Changes to existing items come through TrocarDescricao
        // and TrocarImagem.
        var antes = Items.Count;
        new Script(ItemDbModules)
        {
            Globals =
            {
                ["CheckItem"] = (Action<DynValue, DynValue>)((id, t) => AddItem(id, t)),
                ["TrocarDescricao"] = (Action<DynValue, DynValue>)((id, d) => DefinirDescricao(id, d)),
                ["TrocarImagem"] = (Action<DynValue, DynValue>)((id, img) =>
                {
                    if (id.Type != DataType.Number || img.Type != DataType.String) return;
                    var info = Get((int)id.Number);
                    // Both resources get the same image, so the icon no longer changes with
                    // identification.
                    if (info != null) info.Resource = info.UnidentifiedResource = img.String;
                }),
            },
        }.DoString(Enc.Latin1.GetString(File.ReadAllBytes(extras)), codeFriendlyName: "itens_extras.lua");
        Core.Log.Info($"ItemDb: itens_extras.lua acrescentou {Items.Count - antes} itens");

        var gerado = Core.ClientConfig.SystemFile("descricoes_geradas.lua");
        if (File.Exists(gerado))
        {
            int n = 0;
            new Script(ItemDbModules)
            {
                // Counts only the items that were actually filled.
                Globals = { ["DescricaoSeVazia"] = (Action<DynValue, DynValue>)((id, d) => { if (TrocarDescricao(id, d)) n++; }) },
            }.DoString(Enc.Latin1.GetString(File.ReadAllBytes(gerado)), codeFriendlyName: "descricoes_geradas.lua");
            Core.Log.Info($"ItemDb: descricoes_geradas.lua completou {n} descricoes");
        }

        // traducoes editadas pelo time (substituem por inteiro: todas as linhas
        // da descricao na ordem)
        var trad = Core.ClientConfig.SystemFile("descricoes_traduzidas.lua");
        if (File.Exists(trad))
        {
            int n = 0;
            new Script(ItemDbModules)
            {
                Globals =
                {
                    ["TrocarDescricao"] = (Action<DynValue, DynValue>)((id, d) => { DefinirDescricao(id, d); n++; }),
                    ["TrocarNome"] = (Action<DynValue, DynValue>)((id, t) => { if (id.Type == DataType.Number && t.Type == DataType.String) { var it = Get((int)id.Number); if (it != null) it.Name = t.String; } }),
                },
            }.DoString(Enc.Latin1.GetString(File.ReadAllBytes(trad)), codeFriendlyName: "descricoes_traduzidas.lua");
            Core.Log.Info($"ItemDb: descricoes_traduzidas.lua traduziu {n} descricoes");
        }
    }

    /// <summary>Item que veio da fonte oficial mas sem descricao nenhuma.</summary>
    private static bool SemDescricao(ItemInfo item)
    {
        foreach (var linha in item.Desc)
        {
            // Removes ^RRGGBB colour codes. A line counts as empty when nothing is left, when it
            // is only dashes, or when it starts with the prefix checked here.
            var sem = Regex.Replace(linha ?? "", @"\^[0-9a-fA-F]{6}", "").Trim();
            if (sem.Length != 0 && !sem.StartsWith("Divine Pride") && sem.Trim('-').Length != 0)
                return false;
        }
        return true;
    }

    // So preenche item vazio, e guarda tanto na descricao identificada como na
    // inidentificada (o iteminfo carrega as duas separadas)
    private static bool TrocarDescricao(DynValue id, DynValue t)
    {
        // Only fills items whose description is empty by the rule in SemDescricao; returns true
        // only when it filled one.
        if (id.Type != DataType.Number || t.Table == null) return false;
        var item = Get((int)id.Number);
        if (item == null || !SemDescricao(item)) return false;
        DefinirDescricao(id, t);
        return true;
    }

    private static void DefinirDescricao(DynValue id, DynValue t)
    {
        if (id.Type != DataType.Number || t.Table == null) return;
        var item = Get((int)id.Number);
        if (item == null) return;
        item.Desc.Clear();
        item.UnidentifiedDesc.Clear();
        foreach (var l in t.Table.Values)
        {
            // CastToString gives null for values that are neither strings nor numbers. Those
            // become empty lines.
            item.Desc.Add(l.CastToString() ?? "");
            item.UnidentifiedDesc.Add(l.CastToString() ?? "");
        }
    }

    private static void LoadItemDb(string path, Stopwatch sw)
    {
        var stamp = StampOf(Path.GetDirectoryName(path));
        var cache = ProjectSettings.GlobalizePath("user://cache/iteminfo.bin");
        if (ReadItemInfoCache(cache, stamp))
        {
            Core.Log.Info($"ItemDb: {Items.Count} itens do cache em {sw.ElapsedMilliseconds} ms");
            return;
        }

        var text = Enc.Latin1.GetString(File.ReadAllBytes(path));
        // linhas comentadas com // (invalidas em Lua) saem antes do parse
        var sb = new System.Text.StringBuilder(text.Length);
        foreach (var line in text.Split('\n'))
        {
            // Only whole lines starting with // are dropped; a // after code on the same line
            // stays.
            if (line.TrimStart().StartsWith("//")) continue;
            sb.Append(line).Append('\n');
        }
        var script = new Script(ItemDbModules);
        script.Globals["CheckItem"] = (Action<DynValue, DynValue>)((id, t) => AddItem(id, t));
        script.DoString(sb.ToString(), codeFriendlyName: Path.GetFileName(path));

        // Fallback for files that never call CheckItem: the items are read from the global table
        // tbl instead.
        if (Items.IsEmpty)
        {
            var tbl = script.Globals.Get("tbl").Table;
            if (tbl != null)
                foreach (var pair in tbl.Pairs)
                    AddItem(pair.Key, pair.Value);
        }
        Core.Log.Info($"ItemDb: {Items.Count} itens de {Path.GetFileName(path)} em {sw.ElapsedMilliseconds} ms");
        WriteItemInfoCache(cache, stamp);
    }

    private static void AddItem(DynValue key, DynValue value)
    {
        // Non-numeric keys and non-table values are skipped.
        if (key.Type != DataType.Number || value.Table == null) return;
        var t = value.Table;
        int id = (int)key.Number;
        var info = new ItemInfo
        {
            Id = id,
            UnidentifiedName = S("unidentifiedDisplayName", t),
            UnidentifiedResource = S("unidentifiedResourceName", t),
            Name = S("identifiedDisplayName", t),
            Resource = S("identifiedResourceName", t),
            Slots = I("slotCount", t),
            ClassNum = I("ClassNum", t),
            Costume = t.Get("costume").CastToBool(),
        };
        Strings(info.UnidentifiedDesc, "unidentifiedDescriptionName", t);
        Strings(info.Desc, "identifiedDescriptionName", t);
        // TryAdd keeps the first definition of an id.
        Items.TryAdd(id, info);
    }

    private static DynValue OkNoIcons()
        => DynValue.NewTuple(DynValue.True, DynValue.NewString(""));

    // ---- cache do iteminfo (serializado em user://cache) -----------------

    private static string StampOf(string dir)
    {
        // The version prefix makes caches written in an older format mismatch the stamp.
        var sb = new System.Text.StringBuilder($"v{ItemDbCacheVersion}|");
        foreach (var f in Directory.GetFiles(dir))
        {
            var ext = Path.GetExtension(f).ToLowerInvariant();
            if (ext != ".lua" && ext != ".lub") continue;
            var fi = new FileInfo(f);
            sb.Append(fi.Name).Append(':').Append(fi.Length).Append(':').Append(fi.LastWriteTimeUtc.Ticks).Append('|');
        }
        return sb.ToString();
    }

    private static bool ReadItemInfoCache(string path, string stamp)
    {
        try
        {
            if (!File.Exists(path)) return false;
            using var r = new BinaryReader(File.OpenRead(path), Enc.Latin1);
            // A different stamp means the source files changed, so the caller parses them again.
            if (r.ReadString() != stamp) return false;
            int n = r.ReadInt32();
            for (int i = 0; i < n; i++)
            {
                var info = new ItemInfo
                {
                    Id = r.ReadInt32(),
                    UnidentifiedName = r.ReadString(),
                    UnidentifiedResource = r.ReadString(),
                    Name = r.ReadString(),
                    Resource = r.ReadString(),
                    Slots = r.ReadInt32(),
                    ClassNum = r.ReadInt32(),
                    Costume = r.ReadBoolean(),
                };
                int u = r.ReadInt32();
                for (int j = 0; j < u; j++) info.UnidentifiedDesc.Add(r.ReadString());
                int d = r.ReadInt32();
                for (int j = 0; j < d; j++) info.Desc.Add(r.ReadString());
                Items[info.Id] = info;
            }
            return true;
        }
        catch
        {
            // A cache that fails partway may have loaded some items. Clearing them lets the caller
            // reparse from empty.
            Items.Clear();
            return false;
        }
    }

    private static void WriteItemInfoCache(string path, string stamp)
    {
        try
        {
            // Field order here must match ReadItemInfoCache exactly.
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            // BinaryWriter.Write(string) rejects null. The loaders replace null strings with ""
            // before they get here.
            using var w = new BinaryWriter(File.Create(path), Enc.Latin1);
            w.Write(stamp);
            w.Write(Items.Count);
            foreach (var it in Items.Values)
            {
                w.Write(it.Id);
                w.Write(it.UnidentifiedName);
                w.Write(it.UnidentifiedResource);
                w.Write(it.Name);
                w.Write(it.Resource);
                w.Write(it.Slots);
                w.Write(it.ClassNum);
                w.Write(it.Costume);
                w.Write(it.UnidentifiedDesc.Count);
                foreach (var s in it.UnidentifiedDesc) w.Write(s);
                w.Write(it.Desc.Count);
                foreach (var s in it.Desc) w.Write(s);
            }
        }
        catch (Exception ex)
        {
            Core.Log.Warn("ItemDb: nao foi possivel gravar cache: " + ex.Message);
        }
    }

    private static string S(string k, Table t) => t.Get(k).CastToString() ?? "";
    /// <summary>
    /// A missing or non-numeric field reads as 0.
    /// </summary>
    private static int I(string k, Table t) => t.Get(k).Type == DataType.Number ? (int)t.Get(k).Number : 0;
    private static void Strings(List<string> list, string k, Table t)
    {
        var tb = t.Get(k).Table;
        if (tb == null) return;
        foreach (var v in tb.Values) list.Add(v.CastToString() ?? "");
    }

    // amplia o icone fora da thread principal e troca a imagem da textura
    // ja entregue a UI, mantendo o tamanho de exibicao original
    private sealed class HdIcon
    {
        public byte[] Pixels;
        public Vector2I Size;
        public ImageTexture Texture;

        public void Run()
        {
            try
            {
                var data = PixelScaler.Xbr(Pixels, Size.X, Size.Y, 4, out var ow, out var oh);
                Godot.Callable.From(() =>
                {
                    // The texture may have been freed before the upscale finished.
                    if (!GodotObject.IsInstanceValid(Texture)) return;
                    Texture.SetImage(Image.CreateFromData(ow, oh, false, Image.Format.Rgba8, data));
                    // Keeps the original display size. For example, a 24x24 icon upscaled to 96x96
                    // is still shown at 24x24.
                    Texture.SetSizeOverride(Size);
                }).CallDeferred();
            }
            catch (Exception e)
            {
                Core.Log.Warn("icone HD: " + e.Message);
            }
        }
    }

    // loader que le os includes como bytes crus (Latin-1) a partir da raiz do cliente
    private sealed class RootScriptLoader : ScriptLoaderBase
    {
        private readonly string _root;
        public RootScriptLoader(string root) => _root = root;
        private string Resolve(string name)
            => Path.IsPathRooted(name) ? name : Path.Combine(_root, name.Replace('/', Path.DirectorySeparatorChar));
        public override object LoadFile(string file, Table globalContext)
            => Enc.Latin1.GetString(File.ReadAllBytes(Resolve(file)));
        public override bool ScriptFileExists(string name)
            => File.Exists(Resolve(name));
    }
}
