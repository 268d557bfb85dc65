/*
 * Loads the world-map data once from three Lua tables into a static list of worlds, each with an
 * image and its clickable areas, and then draws the whole window in Desenhar from that list and
 * the window's selection fields. Mouse handling reuses the geometry of the drawing: TabRect and
 * ImageRect are shared by drawing and hit-testing, and the layer toggles are rebuilt as click
 * rectangles on every draw and read back in _GuiInput. Search results, tab clicks and map clicks
 * all set _world or _escolhido and then call Arrumar to refresh the route button. Toggle calls
 * LoadData before opening and sizes the window. MostrarCaminho passes the chosen area to
 * NavegacaoWindow.Ir and records it as _destino, which makes Desenhar paint arrows from the
 * player's current map.
 */
using Godot;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using EvneVik.Core;
using EvneVik.Data;
using EvneVik.Effects;
using EvneVik.Game;
using EvneVik.Resources;
using EvneVik.Lua;

namespace EvneVik.UI;

/// <summary>
/// Janela do mapa-mundi: uma aba por mundo, camadas de cidades, calabouços, monstros e dirigível,
/// busca de lugares e a rota até o lugar escolhido.
/// </summary>
public partial class WorldMapWindow : ThemedWindow
{
    /// <summary>Mundos lidos do World_List (título, foto e áreas).</summary>
    private static readonly List<WorldData> _mundos = new();

    /// <summary>
    /// One tab of the map: Titulo is the tab label, and Nome is the image file name that Foto looks
    /// up under LoginScreen.UiDir.
    /// </summary>
    private sealed class WorldData
    {
        public string Titulo, Nome;
        /// <summary>
        /// Stays null until Foto finds the texture. If no texture is found it remains null, and
        /// Foto repeats the lookup on the next call.
        /// </summary>
        public Texture2D Image;
        public readonly List<Area> Areas = new();
    }

    /// <summary>
    /// A rectangle on the world image, in image pixel coordinates. Rows from the area list carry a
    /// map name, and rows from the icon list have an empty Map and Mundo set to true.
    /// </summary>
    private sealed class Area
    {
        public string Map;       // .rsw sem extensão, minúsculo (ex.: prt_fild09); vazio nos marcadores da lista de ícones
        public string Nome;      // nome do lugar na foto (aparece no balãozinho)
        public string Lv;        // nível do lugar, como vem do LUA
        /// <summary>
        /// Built by Ret from two corners, so Position is the top-left corner and Size is (x2-x1,
        /// y2-y1). Tocar converts screen points into this same space before testing.
        /// </summary>
        public Rect2 Rect;       // coordenada na foto do mundo
        public bool Mundo;       // true = marcador de calabouço da lista de ícones
    }

    /// <summary>
    /// Layout sizes in pixels: outer margin, tab height, sidebar width and footer bar height.
    /// ImageRect, TabRect, Arrumar and Desenhar all derive positions from them.
    /// </summary>
    private const float Margem = 12;
    private const float AbaAlt = 26;
    private const float Lado = 220;
    private const float Rodape = 30;

    /// <summary>Mapas que contam como cidade.</summary>
    private static readonly HashSet<string> _cidades = new()
    {
        "prontera", "geffen", "payon", "morocc", "alberta", "izlude", "aldebaran", "comodo", "umbala",
        "niflheim", "yuno", "amatsu", "gonryun", "louyang", "ayothaya", "einbroch", "einbech",
        "lighthalzen", "hugel", "rachel", "veins", "moscovia", "brasilis", "dewata", "malangdo", "malaya",
        "eclage", "mora", "dicastes01", "splendide", "manuk", "lasagna", "rockridge", "verus04", "jawaii",
        "xmas", "lutie", "mid_camp", "harboro1", "dali", "dali02",
    };
    /// <summary>Rota do dirigível, pelos nomes dos mapas.</summary>
    private static readonly string[] _rotaDirigivel = { "yuno", "einbroch", "lighthalzen", "hugel", "yuno", "izlude", "rachel", "yuno" };

    /// <summary>
    /// Memo of NivelDo results keyed by map name. It is never cleared, so each map's level is
    /// computed from NavegacaoDb only on its first request.
    /// </summary>
    private static readonly Dictionary<string, int> _nivelMapa = new();
    /// <summary>
    /// Indexed by the level from NivelDo (1 to 5). Slot 0 is unused because level 0 draws no bar.
    /// </summary>
    private static readonly Color[] _coresNivel = { default, new("3bb46a"), new("d8c43a"), new("f0a92a"), new("e07a3a"), new("e0477a") };

    // As 4 camadas da aba "Mostrar no mapa".
    private static bool _mostraCidades = true;
    /// <summary>
    /// The layer flags are static, so the user's choices survive closing and reopening the window.
    /// </summary>
    private static bool _mostraCalaboucos = true;
    private static bool _mostraMonstros = true;
    private static bool _mostraDirigivel = true;

    /// <summary>
    /// Turns a Lua value into display text: strings go through Enc.ToDisplay, other values through
    /// ToString, and null becomes "". Because of this, later Replace, ToLowerInvariant and Contains
    /// calls never see null.
    /// </summary>
    private static string S(object v) => v is string s ? Enc.ToDisplay(s) : v?.ToString() ?? "";

    /// <summary>
    /// Set at the start of LoadData, so later calls return at once even if World_List turned out to
    /// be absent. In that case _mundos stays empty and Desenhar shows the "data not found" message.
    /// </summary>
    private static bool _carregado = false;

    /// <summary>
    /// Client-relative folder with backslash separators; the .lub file names are appended to it.
    /// </summary>
    private static string Pasta => "data\\luafiles514\\lua files\\worldviewdata\\";

    /// <summary>
    /// Runs the three world-view tables, then walks the World_List global. Each entry names two
    /// more global tables, one of areas and one of icons, and both are read into Area objects.
    /// </summary>
    private static void LoadData()
    {
        if (_carregado) return;
        // Marked before any work is done, so a failure in the calls below does not cause a retry
        // on a later call.
        _carregado = true;
        // World_List and the tables it refers to are read from Lua globals only after all three
        // runs.
        ClientData.RunTable("mapa_mundi_textos.lub", Pasta + "worldviewdata_language.lub");
        ClientData.RunTable("mapa_mundi_tabela.lub", Pasta + "worldviewdata_table.lub");
        ClientData.RunTable("mapa_mundi_lista.lub",  Pasta + "worldviewdata_list.lub");

        // World_List[i] = { titulo, lista de áreas, lista de ícones, imagem, ... }
        if (ClientData.Lua.Globals["World_List"] is not LuaTable lista) { Log.Warn("Mapa-mundi: World_List ausente"); return; }
        // Lua arrays are 1-based and are indexed here with double keys. Entries that are not
        // tables are skipped.
        for (int i = 1; i <= lista.Length; i++)
        {
            if (lista[(double)i] is not LuaTable w) continue;
            // Slot 1 is the title and slot 4 the image name. Slots 2 and 3 hold the names of
            // global tables, not the tables themselves.
            var mundo = new WorldData { Titulo = S(w[1d]), Nome = S(w[4d]) };
            // Area rows carry the map in slot 2. It is stripped of ".rsw" and lowercased so it
            // compares equal to CurrentMap and to party members' map names. Slots 3 to 6 are the
            // corners, 7 the name and 8 the level text.
            if (ClientData.Lua.Globals[S(w[2d])] is LuaTable coords)  // mapa, x1, y1, x2, y2, nome, nível
                for (int j = 1; j <= coords.Length; j++)
                    if (coords[(double)j] is LuaTable a)
                        mundo.Areas.Add(new Area { Map = S(a[2d]).Replace(".rsw", "").ToLowerInvariant(), Rect = Ret(a[3d], a[4d], a[5d], a[6d]), Nome = S(a[7d]), Lv = S(a[8d]) });
            // Icon rows sit one slot earlier than area rows (corners 2 to 5, name 6, level 7).
            // They get an empty Map and Mundo = true, which Cidade, Campo, Tipo and the route
            // button all check.
            if (ClientData.Lua.Globals[S(w[3d])] is LuaTable icones)  // icones: x1, y1, x2, y2, nome, nível
                for (int j = 1; j <= icones.Length; j++)
                    if (icones[(double)j] is LuaTable a)
                        mundo.Areas.Add(new Area { Map = "", Rect = Ret(a[2d], a[3d], a[4d], a[5d]), Nome = S(a[6d]), Lv = S(a[7d]), Mundo = true });
            // Worlds are added even with no areas or image. Foto and LigaCampo decide later
            // whether a world gets a tab.
            _mundos.Add(mundo);
        }
    }

    /// <summary>Despeja todas as áreas do mapa-mundi em TSV, para conferência.</summary>
    public static void Despejar(string arquivo)
    {
        // Loads the data itself, so the dump works even if the window was never opened.
        LoadData();
        var sb = new System.Text.StringBuilder();
        // One line per area: world image name, area name, map, x, y, width, height (rounded to
        // whole pixels), level text, and 1 for an icon marker or 0 otherwise.
        foreach (var m in _mundos)
            foreach (var a in m.Areas)
                sb.Append(m.Nome).Append('\t').Append(a.Nome).Append('\t').Append(a.Map).Append('\t')
                    .Append($"{a.Rect.Position.X:0}\t{a.Rect.Position.Y:0}\t{a.Rect.Size.X:0}\t{a.Rect.Size.Y:0}\t")
                    .Append(a.Lv).Append('\t').Append(a.Mundo ? 1 : 0).Append('\n');
        // Replaces any existing file with the full dump.
        System.IO.File.WriteAllText(arquivo, sb.ToString());
    }

    /// <summary>
    /// Converts the two Lua corners into a Rect2, with any missing or non-numeric value taken as 0.
    /// For example, (10, 20, 50, 60) gives position (10, 20) and size (40, 40).
    /// </summary>
    private static Rect2 Ret(object x1, object y1, object x2, object y2)
    {
        var a = (float)(EvneVik.Lua.LuaUtil.ToNumber(x1) ?? 0); var b = (float)(EvneVik.Lua.LuaUtil.ToNumber(y1) ?? 0);
        var c = (float)(EvneVik.Lua.LuaUtil.ToNumber(x2) ?? 0); var d = (float)(EvneVik.Lua.LuaUtil.ToNumber(y2) ?? 0);
        return new Rect2(a, b, c - a, d - b);
    }

    /// <summary>Foto do LUA, no maiúsculo original e, se não achar, em minúsculo.</summary>
    private static Texture2D Foto(WorldData w)
    {
        // Returns the cached texture. An empty Nome returns null, which leaves that world without
        // a tab and out of search.
        if (w.Image != null || string.IsNullOrEmpty(w.Nome)) return w.Image;
        // Tries the name as written, then lowercased, and caches whichever is found.
        w.Image = ResourceCache.GetTexture(LoginScreen.UiDir + w.Nome)
               ?? ResourceCache.GetTexture(LoginScreen.UiDir + w.Nome.ToLowerInvariant());
        return w.Image;
    }

    /// <summary>
    /// Exact match against the city set, so "prontera" counts as a city but "prt_fild08" does not.
    /// Icon markers never count.
    /// </summary>
    private static bool Cidade(Area a) => !a.Mundo && _cidades.Contains(a.Map);
    /// <summary>
    /// Any map name containing "fild" counts as a field, for example "prt_fild09".
    /// </summary>
    private static bool Campo(Area a) => !a.Mundo && a.Map.Contains("fild");
    /// <summary>Classifica uma área para o balãozinho e para o ícone.</summary>
    private static string Tipo(Area a) => !a.Mundo && (Cidade(a) || Campo(a) || a.Map.Length <= 0) ? (Cidade(a) ? "village" : "field") : "dungeon";
    /// <summary>
    /// Tipo above returns "village" for cities, and "field" for fields and for area-list rows with
    /// an empty map. It returns "dungeon" for every icon marker and for every other map. Those
    /// strings, their "_s1" variants and "mob1" to "mob5" are image names loaded through this
    /// helper. A missing image yields a null texture, which the drawing code skips.
    /// </summary>
    private static Texture2D Ico(string nome) => Imagens.Interface("mapa/" + nome);

    /// <summary>Nível do mapa de 0 a 5: média dos monstros comuns ou, sem eles, o número do nível do LUA.</summary>
    private static int NivelDo(Area a)
    {
        // Each map is computed once; every later call returns the stored bucket.
        if (_nivelMapa.TryGetValue(a.Map, out var nivel)) return nivel;
        int media = 0;
        // The average uses only non-boss monsters and is truncated to an int. A map with no
        // entries, or with only bosses, keeps media at 0.
        var mobs = NavegacaoDb.DoMapa(a.Map);
        if (mobs != null && mobs.Count > 0)
        {
            var comuns = mobs.Where(m => !m.Item1.Chefe).Select(m => m.Item1.Nivel).ToList();
            media = comuns.Count > 0 ? (int)comuns.Average() : 0;
        }
        // Fallback to the first run of digits in the Lua level text, so a text like "45-60" gives
        // 45. With no digits the level stays unknown.
        if (media <= 0)
        {
            var numero = Regex.Match(a.Lv ?? "", "\\d+");
            if (numero.Success) media = int.Parse(numero.Value);
        }
        // Buckets: 1-29 gives 1, 30-59 gives 2, 60-99 gives 3, 100-149 gives 4, and 150 or more
        // gives 5. For example, an average of 72 gives 3, and 0 means unknown, which draws no icon
        // or bar.
        nivel = media <= 0 ? 0 : media < 30 ? 1 : media < 60 ? 2 : media < 100 ? 3 : media < 150 ? 4 : 5;
        // Stored even when the result is 0, so unknown maps are not queried again.
        _nivelMapa[a.Map] = nivel;
        return nivel;
    }

    /// <summary>Desenha um ícone centrado, com a altura dada (espelhado, se pedido).</summary>
    private void Icone(Texture2D t, Vector2 centro, float alto, bool espelhar = false, float alfa = 1f)
    {
        // A missing image simply draws nothing.
        if (t == null) return;
        var g = t.GetSize();
        // Keeps the aspect ratio: a 64x32 texture drawn at height 20 becomes 40x20.
        var tam = new Vector2(g.X * alto / g.Y, alto);
        // Mirroring moves the origin to the centre and flips X, so the rectangle is drawn around
        // the origin. The transform is reset afterwards so later draws are not flipped.
        if (espelhar) { DrawSetTransform(centro, 0, new Vector2(-1, 1)); DrawTextureRect(t, new Rect2(-tam / 2, tam), false, new Color(1, 1, 1, alfa)); DrawSetTransform(Vector2.Zero); }
        else DrawTextureRect(t, new Rect2(centro - tam / 2, tam), false, new Color(1, 1, 1, alfa));
    }

    // Mouse: as áreas clicáveis da lateral (camadas), refeitas a cada quadro.
    private readonly List<(Rect2 R, Action A)> _cliques = new();
    /// <summary>
    /// Index into _mundos, not the tab slot; LigaCampo maps tab slots to these indices.
    /// </summary>
    private int _world = 0;
    /// <summary>
    /// Last mouse position, used to place the monster list next to the cursor.
    /// </summary>
    private Vector2 _mouse;

    /// <summary>Mapa atual do personagem.</summary>
    public Func<string> CurrentMap;
    /// <summary>X onde começa a lateral.</summary>
    private float LadoX => Size.X - Margem - Lado;

    /// <summary>
    /// These controls are created in _Ready, which must run before Toggle or Arrumar touch them.
    /// </summary>
    private LineEdit _busca;
    private VBoxContainer _achados;
    private Button _caminho;
    /// <summary>
    /// _sobre is the hovered area, _escolhido is the area shown in the sidebar and used by the
    /// route button, and _destino is the area the route arrows lead to. Only MostrarCaminho sets
    /// _destino; it is cleared by Toggle, by a tab change and by picking a search result.
    /// </summary>
    private Area _sobre, _escolhido, _destino;
    /// <summary>
    /// Countdown in seconds until _Process forces the next redraw.
    /// </summary>
    private double _redesenho;
    private string _marca; private long _marcaT;   // trecho aberto do medidor de desempenho + início

    /// <summary>
    /// Builds the search field, the result list and the route button. Their positions are set later
    /// by Arrumar, once Toggle has given the window its size.
    /// </summary>
    public override void _Ready()
    {
        base._Ready();
        V3 = true;
        SemPulinho = true;
        Title = "Mapa-mundi";
        Hint = "Ctrl+W";
        MouseDefaultCursorShape = CursorShape.Arrow;

        _busca = new LineEdit { PlaceholderText = Lang.T("Procurar lugar...") };
        EstiloV3.Campo(_busca, 12);
        // Every edit of the text rebuilds the result buttons.
        _busca.TextChanged += Procurar;
        AddChild(_busca);
        _achados = new VBoxContainer();
        _achados.AddThemeConstantOverride("separation", 2);
        AddChild(_achados);
        _caminho = EstiloV3.BotaoV3(Lang.T("Mostrar o caminho"), MostrarCaminho, true);
        AddChild(_caminho);
    }


    /// <summary>
    /// Closes the window if it is open. Otherwise it loads the data, switches to the world that
    /// contains the player's map and preselects that area, drops any old route destination, and
    /// sizes the window to the viewport minus 40, capped at 1100x780.
    /// </summary>
    public void Toggle()
    {
        if (Visible) { Close(); return; }
        LoadData();
        var atual = CurrentMap?.Invoke() ?? "";
        // Takes the first world whose areas include the current map. If no world matches, _world
        // and _escolhido keep their previous values.
        int i = _mundos.FindIndex(m => m.Areas.Any(a => a.Map == atual));
        if (i >= 0) { _world = i; _escolhido = _mundos[i].Areas.FirstOrDefault(a => a.Map == atual); }
        _destino = null;
        var v = UiTheme.ViewSize(this);
        // For example, a 1280x720 viewport gives a 1100x680 window.
        Size = new Vector2(Math.Min(v.X - 40, 1100), Math.Min(v.Y - 40, 780));
        // Procurar with empty text only frees the old result buttons, since queries shorter than
        // two characters add none.
        _busca.Text = ""; Procurar("");
        Arrumar();
        Open();
    }

    /// <summary>
    /// Places the sidebar controls from LadoX and the current Size, so it must run again after any
    /// size change. It also enables the route button only for an area that has a map.
    /// </summary>
    private void Arrumar()
    {
        // The 68-pixel header height is repeated in ImageRect and Desenhar; all three must agree.
        float cabecalho = 68;
        _busca.Position = new Vector2(LadoX + 8, cabecalho + 8); _busca.Size = new Vector2(Lado - 16, 28);
        // A height of 0 lets the list grow with its children. Desenhar reads its minimum size to
        // push the layer box down below the results.
        _achados.Position = new Vector2(LadoX + 8, cabecalho + 40); _achados.Size = new Vector2(Lado - 16, 0);
        _caminho.Size = new Vector2(Lado - 16, 30);
        _caminho.Position = new Vector2(LadoX + 8, Size.Y - Rodape - 44);
        _caminho.Disabled = _escolhido == null || _escolhido.Map.Length == 0; // marcador sem mapa não tem rota
        _caminho.TooltipText = _caminho.Disabled ? Lang.T("Esse lugar nao tem rota (escolha um mapa no mapa-mundi)") : "";
    }

    /// <summary>
    /// Frees the old buttons and, for two or more characters, lists up to seven areas in world
    /// order. An area matches when its lowercased name or its map contains the query. Worlds
    /// without an image are skipped.
    /// </summary>
    private void Procurar(string texto)
    {
        foreach (Node filho in _achados.GetChildren()) filho.QueueFree();
        var q = texto.Trim().ToLowerInvariant();
        if (q.Length < 2) return;
        int n = 0;
        // The limit of seven is checked in both loops, so the total across all worlds stops at
        // seven.
        for (int m = 0; m < _mundos.Count && n < 7; m++)
        {
            if (Foto(_mundos[m]) == null) continue;
            foreach (var a in _mundos[m].Areas)
            {
                if (n >= 7) break;
                // Map is already lowercase from LoadData. Icon markers have an empty Map, so they
                // can only match by name.
                if (!a.Nome.ToLowerInvariant().Contains(q) && !a.Map.Contains(q)) continue;
                // m is a for-loop variable shared by all iterations, so it is copied for the
                // lambda. Without the copy, every button would switch to the index left after the
                // loop.
                int mundo = m; Area sitio = a;
                var b = new Button { Text = a.Nome + (a.Map.Length > 0 ? "  (" + a.Map + ")" : "") };
                b.FocusMode = Control.FocusModeEnum.None; b.ClipText = true; b.Alignment = HorizontalAlignment.Left;
                b.CustomMinimumSize = new Vector2(Lado - 16, 24); b.MouseDefaultCursorShape = CursorShape.PointingHand;
                var nor = EstiloV3.Caixa(EstiloV3.Papel, EstiloV3.Linha, 1, 5); nor.ContentMarginLeft = 8;
                var hov = EstiloV3.Caixa(EstiloV3.C("eaf0f9"), EstiloV3.C("b9c9e6"), 1, 5); hov.ContentMarginLeft = 8;
                b.AddThemeStyleboxOverride("normal", nor); b.AddThemeStyleboxOverride("hover", hov); b.AddThemeStyleboxOverride("pressed", hov);
                b.AddThemeStyleboxOverride("focus", new StyleBoxEmpty()); b.AddThemeFontOverride("font", EstiloV3.F(800, false));
                b.AddThemeFontSizeOverride("font_size", 11);
                foreach (var k in new[] { "font_color", "font_hover_color", "font_pressed_color" })
                    b.AddThemeColorOverride(k, a.Mundo ? EstiloV3.Vermelho : EstiloV3.Tinta);
                // Picking a result switches the tab, selects the area and drops the old route; the
                // result list stays open.
                b.Pressed += () => {
                    _world = mundo; _escolhido = sitio;
                    _destino = null;
                    Arrumar(); QueueRedraw();
                };
                _achados.AddChild(b); n++;
            }
        }
    }

    /// <summary>
    /// Does nothing for a marker without a map. Otherwise it sends the name and map to
    /// NavegacaoWindow.Ir, if that is set, and keeps the area as _destino so the arrows are drawn
    /// here too.
    /// </summary>
    private void MostrarCaminho()
    {
        if (_escolhido == null || _escolhido.Map.Length == 0) return;
        SoundManager.PlayButton(true);
        NavegacaoWindow.Ir?.Invoke(_escolhido.Nome, _escolhido.Map, -1, -1);
        _destino = _escolhido; // a rota pintada fica na janela; fechar o mapa não apaga
    }

    /// <summary>Índices dos mundos que têm foto (só eles viram aba).</summary>
    private List<int> LigaCampo() => Enumerable.Range(0, _mundos.Count).Where(i => Foto(_mundos[i]) != null).ToList();

    /// <summary>Retângulo na tela da aba N — mesma conta do desenho e do clique, senão um descasa do outro.</summary>
    private Rect2 TabRect(int slot, int count)
    {
        // Tab width is (Size.X - 24) / count - 3, capped at 130, with tabs 3 pixels apart from the
        // left margin at y = 34. For example, 10 tabs in an 1100-pixel window are min(130, 104.6)
        // = 104.6 wide. Max(1, count) prevents division by zero.
        float w = Math.Min(130, (Size.X - 24) / Math.Max(1, count) - 3);
        return new Rect2(Margem + slot * (w + 3), 34, w, AbaAlt);
    }

    /// <summary>Onde a foto do mapa-mundi cai na janela — o mesmo cálculo do desenho e do Tocar,
    /// senão marcar e clicar descasam do mapa que aparece.</summary>
    private Rect2 ImageRect(Texture2D tex)
    {
        // The drawing area lies left of the sidebar and below the header. The image is scaled
        // uniformly to fit and centred. For example, an 1100x780 window gives an 846x676 area, and
        // a 1024x768 image scales by min(0.826, 0.880) = 0.826 to about 846x634, offset about 21
        // pixels down.
        float cabecalho = 68, rodape = Rodape;
        var miolo = new Rect2(Margem, cabecalho, LadoX - Margem - 10, Size.Y - AbaAlt - AbaAlt - 16 - rodape - 6);
        var s = tex.GetSize();
        float esc = Math.Min(miolo.Size.X / s.X, miolo.Size.Y / s.Y);
        var tam = s * esc;
        return new Rect2(miolo.Position + (miolo.Size - tam) / 2, tam);
    }

    /// <summary>
    /// Mouse motion updates the hover area and cursor and requests a redraw. A left press tries, in
    /// order, the layer toggles, the tabs and the map areas, and the first hit consumes the event.
    /// </summary>
    public override void _GuiInput(InputEvent e)
    {
        if (e is InputEventMouseMotion mm)
        {
            _mouse = mm.Position;
            var achou = Tocar(mm.Position);
            var botao = _cliques.Any(c => c.R.HasPoint(mm.Position));
            if (achou != _sobre) _sobre = achou;
            MouseDefaultCursorShape = achou != null || botao ? CursorShape.PointingHand : CursorShape.Arrow;
            QueueRedraw();
        }
        if (e is InputEventMouseButton b && b.Pressed && b.ButtonIndex == MouseButton.Left)
        {
            // _cliques holds the rectangles from the last drawn frame, so clicks match what is on
            // screen.
            foreach (var (r, accao) in _cliques) // as 4 camadas da lateral
                if (r.HasPoint(b.Position)) { SoundManager.PlayButton(false); accao(); QueueRedraw(); AcceptEvent(); return; }
            // Tab slot s stands for world abas[s]. Changing tabs clears both the selection and the
            // route.
            var abas = LigaCampo(); // índices com foto
            for (int s = 0; s < abas.Count; s++)
                if (TabRect(s, abas.Count).HasPoint(b.Position)) { _world = abas[s]; _escolhido = null; _destino = null; Arrumar(); QueueRedraw(); AcceptEvent(); return; }
            var area = Tocar(b.Position);
            // A click on empty map space keeps the current selection and falls through to the base
            // handler.
            if (area != null) { SoundManager.PlayButton(false); _escolhido = area; Arrumar(); QueueRedraw(); AcceptEvent(); return; }
        }
        base._GuiInput(e);
    }

    /// <summary>
    /// Returns null when there is no world, no image or the point lies outside the image. Otherwise
    /// the point is mapped into image pixels by its relative position inside the drawn rectangle.
    /// For example, with the image drawn at (12, 88) at 846x634.5 for a 1024x768 picture, the point
    /// (435, 405) becomes about (512, 384).
    /// </summary>
    private Area Tocar(Vector2 pos)
    {
        if (_world >= _mundos.Count) return null;
        var img = Foto(_mundos[_world]);
        if (img == null) return null;
        var r = ImageRect(img);
        if (!r.HasPoint(pos)) return null;
        var ponto = (pos - r.Position) / r.Size * img.GetSize(); // tela → coordenada da foto do mundo
        // os marcadores de calabouço levam o clique primeiro; depois, o menor retângulo
        return _mundos[_world].Areas.Where(a => a.Rect.HasPoint(ponto)).OrderByDescending(a => a.Mundo).ThenBy(a => a.Rect.Area).FirstOrDefault();
    }

    /// <summary>
    /// While the window is visible, it redraws every two seconds, so party members and the player's
    /// map update even without mouse movement.
    /// </summary>
    public override void _Process(double delta)
    {
        if (!Visible) return;
        // Counts down by the frame time and returns until the countdown passes zero.
        if ((_redesenho -= delta) > 0) return;
        _redesenho = 2;
        QueueRedraw();
    }

    /// <summary>
    /// Any type other than village or dungeon is labelled as a field.
    /// </summary>
    private static string NomeDoTipo(string t) => t == "village" ? Lang.T("Cidade") : t == "dungeon" ? Lang.T("Calabouco") : Lang.T("Campo");

    /// <summary>Bolinha com sombra, borda branca e brilho.</summary>
    private void Joia(Vector2 c, float r, Color cor, Color brilho)
    {
        // Draws a shadow shifted 1.5 pixels down, a white ring 2 pixels wide, the body, and a
        // highlight offset up-left at 42% of the radius.
        DrawCircle(c + new Vector2(0, 1.5f), r + 2.5f, new Color(0, 0, 0, 0.35f));
        DrawCircle(c, r + 2f, Colors.White);
        DrawCircle(c, r, cor);
        DrawCircle(c + new Vector2(-r * 0.3f, -r * 0.35f), r * 0.42f, brilho);
    }

    /// <summary>Fecha o trecho anterior do medidor de desempenho e abre o próximo.</summary>
    private void Marca(string nome)
    {
        // Ends the open segment with its start time, then begins the named one. Passing null ends
        // the last segment without opening another. A draw that returns early leaves its segment
        // open until the next draw's first Marca call closes it.
        if (_marca != null) Prof.End(_marca, _marcaT);
        _marca = nome;
        _marcaT = nome == null ? 0 : Prof.Begin();
    }

    /// <summary>
    /// All drawing is done in Desenhar.
    /// </summary>
    public override void _Draw()
    {
        Desenhar();
    }

    private void Desenhar()
    {
        // The base window is drawn first, so everything below appears on top of the frame.
        base._Draw();
        Marca("wm.inicio");
        // Toggle rectangles are added again further down; until then, clicks would find an empty
        // list.
        _cliques.Clear(); // cada quadro redesenha as áreas clicáveis
        // Shown when LoadData found no worlds.
        if (_mundos.Count == 0)
        {
            HudStyle.Text(this, EstiloV3.F(800, false), new Vector2(0, Size.Y / 2), Lang.T("Dados do mapa-mundi nao encontrados no cliente."), 14, EstiloV3.Apagado, 2, HorizontalAlignment.Center, Size.X, true);
            return;
        }

        // ---- As ABAS: uma por mundo que tem foto
        Marca("wm.abas");
        var abas = LigaCampo();
        for (int s = 0; s < abas.Count; s++)
            EstiloV3.AbaDesenhada(this, TabRect(s, abas.Count), _mundos[abas[s]].Titulo, abas[s] == _world, 11);
        // If the current world has no image, the view falls back to the first tab. If no world has
        // an image, Foto below returns null and drawing stops.
        if (!abas.Contains(_world) && abas.Count > 0) _world = abas[0];

        // ---- A FOTO
        Marca("wm.mapa");
        var mundo = _mundos[_world];
        var tex = Foto(mundo);
        if (tex == null) return;
        var r = ImageRect(tex);
        DrawStyleBox(new StyleBoxFlat { BgColor = Colors.Black, BorderColor = EstiloV3.C("a3b2cc"), ShadowColor = new Color(0, 0, 0, 0.35f), ShadowSize = 6, CornerRadiusTopLeft = 4, CornerRadiusTopRight = 4, CornerRadiusBottomLeft = 4, CornerRadiusBottomRight = 4, BorderWidthLeft = 1, BorderWidthTop = 1, BorderWidthRight = 1, BorderWidthBottom = 1 }, r.Grow(2));
        DrawTextureRect(tex, r, false);
        // A single factor is enough because ImageRect keeps the image's aspect ratio.
        float sc = r.Size.X / tex.GetSize().X; // coordenada da foto do mundo → na tela

        // naTela maps an image-space rectangle to the screen, and centro takes its centre. porNome
        // returns the first area in this world with the given map, so route stops from other
        // worlds come back null.
        Func<Rect2, Rect2> naTela = o => new Rect2(r.Position + o.Position * sc, o.Size * sc);
        Func<Area, Vector2> centro = a => naTela(a.Rect).GetCenter();
        Func<string, Area> porNome = n => mundo.Areas.FirstOrDefault(a => a.Map == n);

        // ---- O escolhido (se estiver neste mundo) e o contorno do que está sob o mouse
        if (_escolhido != null && mundo.Areas.Contains(_escolhido))
        {
            // The selection is drawn only when it belongs to the world shown, as a translucent
            // fill with a 2-pixel outline.
            var m = naTela(_escolhido.Rect);
            DrawRect(m, new Color(EstiloV3.C("f0b23a"), 0.18f), true);
            DrawRect(m.Grow(1), EstiloV3.C("f0b23a"), false, 2);
        }
        // Icon markers get no hover outline.
        if (_sobre != null && !_sobre.Mundo)
            DrawRect(naTela(_sobre.Rect), new Color(1, 1, 1, 0.9f), false, 1.5f);

        // ---- Rota do dirigível: linha tracejada e o dirigível no primeiro trecho
        Marca("wm.dirigivel");
        // Stops whose map is not in this world are dropped, so the dashed route appears only where
        // at least two stops are present. The airship icon sits 8 pixels above the midpoint of the
        // first leg and is mirrored when that leg points left.
        if (_mostraDirigivel)
        {
            var rota = _rotaDirigivel.Select(porNome).Where(a => a != null).Select(centro).ToList();
            if (rota.Count >= 2)
            {
                for (int i = 1; i < rota.Count; i++)
                    DrawDashedLine(rota[i - 1], rota[i], new Color(1, 1, 1, 0.55f), 2, 9, true);
                Icone(Ico("wv_airplen32"), rota[0].Lerp(rota[1], 0.5f) + new Vector2(0, -8), 34, rota[1].X < rota[0].X);
            }
        }

        // ---- Monstros: ícone de nível em cada campo
        Marca("wm.monstros");
        if (_mostraMonstros)
        {
            // Level icons are drawn on fields only. Level 0 is skipped, and the icon grows from 20
            // to 26 pixels when hovered. NivelDo is called on every draw, but its results are
            // memoized.
            foreach (var a in mundo.Areas.Where(Campo))
            {
                int nv = NivelDo(a);
                if (nv > 0) Icone(Ico("mob" + nv), centro(a), a == _sobre ? 26 : 20);
            }
        }

        // ---- Calabouços
        Marca("wm.calaboucos");
        if (_mostraCalaboucos)
        {
            // Only icon markers get the dungeon symbol, with a translucent red halo.
            foreach (var a in mundo.Areas.Where(a => a.Mundo))
            {
                var c = centro(a);
                DrawCircle(c, a == _sobre ? 9 : 7, new Color(1, 0.25f, 0.15f, 0.35f));
                Icone(Ico("wv_dunpos"), c, a == _sobre ? 14 : 11);
            }
        }

        // ---- Cidades
        Marca("wm.cidades");
        if (_mostraCidades)
        {
            // Cidade already excludes icon markers.
            foreach (var a in mundo.Areas.Where(Cidade))
                Joia(centro(a), a == _sobre ? 8f : 6.5f, EstiloV3.Azul, EstiloV3.C("bfe0ff"));
        }

        // ---- Grupo: uma bolinha verde por membro online, lado a lado no mesmo mapa
        Marca("wm.grupo");
        // Counts members per map, so each extra member on the same map shifts 12 pixels further
        // right: the first at +12, the second at +24, all 10 pixels below the centre.
        var porMapa = new Dictionary<string, int>();
        foreach (PartyMember membro in Party.Members.Values)
        {
            // The player is drawn separately as the face icon, and offline members are skipped.
            if (membro.IsMe || !membro.Online) continue;
            // Party map names carry ".gat"; it is stripped and the name lowercased to match
            // Area.Map.
            var mapa = membro.Map.Replace(".gat", "").ToLowerInvariant();
            var onde = mundo.Areas.FirstOrDefault(a => a.Map == mapa);
            if (onde == null) continue;
            porMapa[mapa] = porMapa.GetValueOrDefault(mapa) + 1;
            Joia(centro(onde) + new Vector2(12 * porMapa[mapa], 10), 5, EstiloV3.C("3bb46a"), EstiloV3.C("e5f7ec"));
        }

        // ---- Rota até o destino e a posição do personagem
        Marca("wm.rota");
        // Arrows are drawn only when both the player's map and the destination are in the world
        // shown.
        var atual = CurrentMap?.Invoke() ?? "";
        var aqui = mundo.Areas.FirstOrDefault(a => a.Map == atual);
        if (_destino != null && aqui != null && mundo.Areas.Contains(_destino))
        {
            var de = centro(aqui);
            var ate = centro(_destino);
            // About one arrow per 22 pixels, with at least three steps. For example, 110 pixels
            // gives 5 steps, with arrows at t = 0.3, 0.5, 0.7 and 0.9.
            int passos = Math.Max(3, (int)(de.DistanceTo(ate) / 22));
            float angulo = (ate - de).Angle();
            var seta = Ico("wv_runline");
            for (int i = 1; i < passos; i++)
            {
                float t = (i + 0.5f) / passos;
                var p = de.Lerp(ate, t);
                // Alpha is min(1, 4t, 4(1 - t)), so arrows fade near both ends; t = 0.9 gives 0.4.
                float alfa = Mathf.Min(1, Mathf.Min(t * 4, (1 - t) * 4));
                if (seta != null)
                {
                    // Each arrow is rotated to face the destination, and the transform is reset
                    // afterwards.
                    DrawSetTransform(p, angulo, Vector2.One);
                    DrawTextureRect(seta, new Rect2(-8, -8, 16, 16), false, new Color(1, 1, 1, alfa));
                    DrawSetTransform(Vector2.Zero, 0, Vector2.One);
                }
            }
            // The end marker sits 22 pixels above the destination's centre.
            Icone(Ico("wv_end"), ate + new Vector2(0, -22), 30);
        }
        // The face appears whenever the player's map is in this world, route or not. Its shadow is
        // a circle squashed to 0.92 by 0.3.
        if (aqui != null)
        {
            var voce = centro(aqui);
            DrawSetTransform(voce + new Vector2(0, 4), 0, new Vector2(0.92f, 0.3f));
            DrawCircle(Vector2.Zero, 10, new Color(0, 0, 0, 0.35f));
            DrawSetTransform(Vector2.Zero, 0, Vector2.One);
            Icone(Ico("wv_face"), voce + new Vector2(0, -17), 30);
        }

        // ---- O balãozinho do lugar sob o mouse, com a etiqueta embaixo e a lista de monstros
        Marca("wm.balao");
        if (_sobre != null)
        {
            // The balloon is at least 200 pixels wide, or the name width plus 70. It sits 52
            // pixels above the hovered rectangle and is clamped inside the image horizontally and
            // at 2 pixels below the image top.
            string tipo = Tipo(_sobre);
            var fonte = EstiloV3.F(900, false);
            var larg = Mathf.Max(200, fonte.GetStringSize(_sobre.Nome, HorizontalAlignment.Left, -1, 13).X + 70);
            var ponta = naTela(_sobre.Rect).GetCenter();
            var R = new Rect2(ponta.X - larg / 2, naTela(_sobre.Rect).Position.Y - 52, larg, 44);
            R.Position = new Vector2(Mathf.Clamp(R.Position.X, r.Position.X, r.End.X - larg), Mathf.Max(R.Position.Y, r.Position.Y + 2));

            // corpo: imagem do tipo do lugar
            var skin = Ico(tipo);
            if (skin != null) DrawTextureRect(skin, R, false);
            // The name is drawn twice, first 1 pixel right and down as a shadow.
            DrawString(fonte, new Vector2(R.Position.X + 1, R.Position.Y + 22), _sobre.Nome, HorizontalAlignment.Center, larg, 13, new Color(0, 0, 0, 0.8f));
            DrawString(fonte, new Vector2(R.Position.X, R.Position.Y + 21), _sobre.Nome, HorizontalAlignment.Center, larg, 13, Colors.White);
            // The label reads type · level · map, and each empty part is left out.
            var ibge = NomeDoTipo(tipo) + (string.IsNullOrEmpty(_sobre.Lv) ? "" : ("  ·  " + Lang.F("Nv. {0}", _sobre.Lv))) + (_sobre.Map.Length > 0 ? "  ·  " + _sobre.Map : "");
            var pq = EstiloV3.F(800, false).GetStringSize(ibge, HorizontalAlignment.Left, -1, 11).X + 20;
            // The label overlaps the balloon's bottom edge by 6 pixels.
            var eti = new Rect2(R.GetCenter().X - pq / 2, R.End.Y - 6, pq, 20);
            DrawStyleBox(EstiloV3.Caixa(new Color(0.08f, 0.09f, 0.16f, 0.9f), default, 0, 7), eti);
            DrawString(EstiloV3.F(800, false), new Vector2(eti.Position.X, eti.Position.Y + 14), ibge, HorizontalAlignment.Center, pq, 11, Colors.White);
            // Icon markers have no map, so they get no monster list.
            var mobs = _sobre.Map.Length > 0 ? NavegacaoDb.DoMapa(_sobre.Map) : null;
            if (mobs != null && mobs.Count > 0)
            {
                // Up to ten monsters plus one "and more" line. For example, 14 monsters give 11
                // lines and a height of 11 × 15 + 12 = 177.
                int qtd = Math.Min(mobs.Count, 10) + (mobs.Count > 10 ? 1 : 0);
                var balao = new Rect2(_mouse + new Vector2(16, 16), new Vector2(220, qtd * 15 + 12));
                // The list flips above the cursor if it would pass the bottom, and to the left if
                // it would enter the sidebar.
                if (balao.End.Y > Size.Y - 4) balao.Position = new Vector2(balao.Position.X, _mouse.Y - balao.Size.Y - 10);
                if (balao.End.X > LadoX - 4) balao.Position = new Vector2(_mouse.X - balao.Size.X - 12, balao.Position.Y);
                var moldura = EstiloV3.Caixa(EstiloV3.Papel, EstiloV3.Linha, 1, 6); moldura.ShadowColor = new Color(0, 0, 0, 0.30f); moldura.ShadowSize = 6;
                DrawStyleBox(moldura, balao);
                float g = balao.Position.Y + 17;
                foreach (var (mob, _) in mobs.Take(10))
                {
                    DrawString(EstiloV3.F(800, false), new Vector2(balao.Position.X + 10, g), mob.Nome, HorizontalAlignment.Left, balao.Size.X - 74, 10, mob.Chefe ? EstiloV3.Vermelho : EstiloV3.Tinta);
                    DrawString(EstiloV3.F(900, false), new Vector2(balao.End.X - 64, g), Lang.F("Nv. {0}", mob.Nivel), HorizontalAlignment.Right, 54, 10, EstiloV3.C("c9921f"));
                    g += 15;
                }
                if (mobs.Count > 10) DrawString(EstiloV3.F(800, false), new Vector2(balao.Position.X + 10, g), Lang.F("... e mais {0}", mobs.Count - 10), HorizontalAlignment.Left, -1, 10, EstiloV3.Apagado);
            }
        }

        // ---- A LATERAL (mostrar no mapa + legenda + lugar escolhido)
        Marca("wm.lado");
        // The sidebar panel runs from the header down to the footer bar.
        float cabecalho = 68;
        var lado = new Rect2(LadoX, cabecalho, Lado, Size.Y - cabecalho - Rodape - 6);
        DrawStyleBox(EstiloV3.Caixa(EstiloV3.C("f7faff"), EstiloV3.Linha, 1, 8), lado);

        // mostrar no mapa — as quatro camadas
        float y0 = cabecalho + 44 + (_achados.GetChildCount() > 0 ? _achados.GetMinimumSize().Y + 8 : 0);
        // The layer box starts below the search results and is 70 pixels high, room for two rows
        // of toggles.
        var caixaAbas = new Rect2(LadoX + 8, y0, Lado - 16, 70);
        DrawStyleBox(EstiloV3.Caixa(EstiloV3.Papel, EstiloV3.Linha, 1, 6), caixaAbas);
        DrawString(EstiloV3.F(900, false), new Vector2(caixaAbas.Position.X + 10, y0 + 16), Lang.T("MOSTRAR NO MAPA"), HorizontalAlignment.Left, -1, 10, EstiloV3.Azul);
        float cx = caixaAbas.Position.X + 8;
        float cy = y0 + 24;
        void Checkbox(string t, bool on, Action acao)
        {
            // Each toggle is a pill sized to its text plus 18. It wraps to a new row 22 pixels
            // lower when it would pass the box's right edge minus 6, and registers its rectangle
            // and action for _GuiInput.
            var w = EstiloV3.F(900, false).GetStringSize(t, HorizontalAlignment.Left, -1, 10).X + 18;
            if (cx + w > caixaAbas.End.X - 6) { cx = caixaAbas.Position.X + 8; cy += 22; } // quebra de linha
            var cr = new Rect2(cx, cy, w, 19);
            DrawStyleBox(EstiloV3.Caixa(on ? EstiloV3.Azul : EstiloV3.Papel, on ? EstiloV3.Azul : EstiloV3.Linha, 1, 9), cr);
            DrawString(EstiloV3.F(900, false), new Vector2(cr.Position.X, cr.Position.Y + 13.5f), t, HorizontalAlignment.Center, w, 10, on ? Colors.White : EstiloV3.Apagado);
            _cliques.Add((cr, acao));
            cx += w + 4;
        }
        // Each action flips one static flag; _GuiInput redraws after calling it.
        Checkbox(Lang.T("Cidades"), _mostraCidades, () => _mostraCidades = !_mostraCidades);
        Checkbox(Lang.T("Calaboucos"), _mostraCalaboucos, () => _mostraCalaboucos = !_mostraCalaboucos);
        Checkbox(Lang.T("Monstros"), _mostraMonstros, () => _mostraMonstros = !_mostraMonstros);
        Checkbox(Lang.T("Dirigivel"), _mostraDirigivel, () => _mostraDirigivel = !_mostraDirigivel);
        // 78 is the layer box height (70) plus an 8-pixel gap.
        y0 += 78;

        // legenda
        var legenda = new Rect2(LadoX + 8, y0, Lado - 16, 160);
        // The legend is a fixed 160 pixels high, with six rows 20 pixels apart starting at y0 +
        // 34.
        DrawStyleBox(EstiloV3.Caixa(EstiloV3.Papel, EstiloV3.Linha, 1, 6), legenda);
        DrawString(EstiloV3.F(900, false), new Vector2(legenda.Position.X + 10, y0 + 16), Lang.T("LEGENDA"), HorizontalAlignment.Left, -1, 10, EstiloV3.Azul);
        void Linha(int i, string texto, Action<Vector2> desenhar) // símbolo + nome, uma por linha
        {
            var pos = new Vector2(legenda.Position.X + 20, y0 + 34 + i * 20);
            desenhar(pos);
            DrawString(EstiloV3.F(800, false), new Vector2(pos.X + 16, pos.Y + 4), texto, HorizontalAlignment.Left, -1, 11, EstiloV3.Tinta);
        }
        Linha(0, Lang.T("Voce"), c => Icone(Ico("wv_face"), c, 20));
        Linha(1, Lang.T("Cidade"), c => Joia(c, 5.5f, EstiloV3.Azul, EstiloV3.C("bfe0ff")));
        Linha(2, Lang.T("Calabouco"), c => Icone(Ico("wv_dunpos"), c, 11));
        // The easy and hard field icons share one row, 150 pixels apart.
        Linha(3, Lang.T("Campo facil ... dificil"), c => { Icone(Ico("mob1"), c, 18); Icone(Ico("mob5"), c + new Vector2(150, 0), 18); });
        Linha(4, Lang.T("Dirigivel"), c => Icone(Ico("wv_airplen32"), c, 20));
        Linha(5, Lang.T("Grupo"), c => Joia(c, 4.5f, EstiloV3.C("3bb46a"), EstiloV3.C("e5f7ec")));

        // lugar escolhido
        float caixaY = y0 + 160 + 8;
        // The chosen-area box fills the space from below the legend to 8 pixels above the route
        // button. It is skipped when that space is 40 pixels or less.
        var caixa = new Rect2(LadoX + 8, caixaY, Lado - 16, _caminho.Position.Y - 8 - caixaY);
        if (caixa.Size.Y > 40)
        {
            DrawStyleBox(EstiloV3.Caixa(EstiloV3.Papel, EstiloV3.Linha, 1, 6), caixa);
            if (_escolhido == null)
                DrawString(EstiloV3.F(800, false), new Vector2(caixa.Position.X + 10, caixaY + 20), Lang.T("Clique num lugar do mapa"), HorizontalAlignment.Left, caixa.Size.X - 20, 11, EstiloV3.Apagado);
            else
            {
                // o TIPO em faixa colorida + o NOME grande + mapa e nível
                string tipo = Tipo(_escolhido);
                // The coloured band is the type image with "_s1". When that image is missing no
                // band is drawn, but the text still moves down.
                var faixa = Ico(tipo + "_s1");
                if (faixa != null)
                {
                    var topo = new Rect2(caixa.Position.X + 2, caixaY + 4, caixa.Size.X - 4, 24);
                    DrawTextureRect(faixa, topo, false);
                    DrawString(EstiloV3.F(900, false), new Vector2(topo.Position.X, topo.Position.Y + 14), NomeDoTipo(tipo), HorizontalAlignment.Center, topo.Size.X, 11, Colors.White);
                }
                caixaY += 22;
                var fonte = EstiloV3.F(900, false);
                // The name takes one or two lines: its width divided by the space available,
                // rounded up. For example, a 250-pixel name in 184 pixels takes 2 lines and pushes
                // the text below 17 pixels down.
                int lin = Mathf.Clamp((int)Mathf.Ceil(fonte.GetStringSize(_escolhido.Nome, HorizontalAlignment.Left, -1, 14).X / (caixa.Size.X - 20)), 1, 2);
                DrawMultilineString(fonte, new Vector2(caixa.Position.X + 10, caixaY + 22), _escolhido.Nome, HorizontalAlignment.Left, caixa.Size.X - 20, 14, 2, EstiloV3.Marinho);
                caixaY += (lin - 1) * 17;
                // Icon markers show a generic dungeon-area text instead of a map name.
                var ibge = (_escolhido.Map.Length > 0 ? _escolhido.Map : Lang.T("area do calabouco")) + (string.IsNullOrEmpty(_escolhido.Lv) ? "" : ("  ·  " + Lang.F("Nv. {0}", _escolhido.Lv)));
                DrawString(EstiloV3.F(800, false), new Vector2(caixa.Position.X + 10, caixaY + 38), ibge, HorizontalAlignment.Left, caixa.Size.X - 20, 11, EstiloV3.Apagado);

                float y = caixaY + 50;
                // The level bar is drawn only for fields with a known level. It has five segments,
                // and the first nivel of them take that level's colour; level 3 fills three.
                if (Campo(_escolhido))
                {
                    int nivel = NivelDo(_escolhido);
                    if (nivel > 0)
                    {
                        // Segment width is (box width - 28) / 5 with 2-pixel gaps, which is 35.2
                        // pixels for a 204-pixel box.
                        float sw = (caixa.Size.X - 20 - 8) / 5f;
                        for (int i = 0; i < 5; i++)
                            DrawStyleBox(EstiloV3.Caixa(i < nivel ? _coresNivel[nivel] : EstiloV3.Linha, default, 0, 3), new Rect2(caixa.Position.X + 10 + i * (sw + 2), y, sw, 5));
                        y += 14;
                    }
                }
                var mobs = _escolhido.Map.Length > 0 ? NavegacaoDb.DoMapa(_escolhido.Map) : null;
                if (mobs != null && mobs.Count > 0)
                {
                    y += 8; DrawString(EstiloV3.F(900, false), new Vector2(caixa.Position.X + 10, y), Lang.T("MONSTROS"), HorizontalAlignment.Left, -1, 10, EstiloV3.Azul); y += 15;
                    foreach (var (mob, _) in mobs)
                    {
                        if (y > caixa.End.Y - 6) break; // a lista não atravessa o botão do caminho
                        DrawString(EstiloV3.F(800, false), new Vector2(caixa.Position.X + 10, y), mob.Nome, HorizontalAlignment.Left, caixa.Size.X - 70, 10, mob.Chefe ? EstiloV3.Vermelho : EstiloV3.Tinta);
                        // The level is right-aligned on the same baseline as the monster's name.
                        DrawString(EstiloV3.F(900, false), new Vector2(caixa.Position.X + 10, y), Lang.F("Nv. {0}", mob.Nivel), HorizontalAlignment.Right, caixa.Size.X - 20, 10, EstiloV3.C("c9921f"));
                        y += 14;
                    }
                }
            }
        }

        // ---- A barra da parte de baixo
        var wh = new Rect2(5, Size.Y - 30, Size.X - 10, 25);
        // Footer bar 25 pixels high, with a 1-pixel line along its top.
        DrawRect(wh, EstiloV3.C("f5f8fc"), true);
        DrawRect(new Rect2(wh.Position, new Vector2(wh.Size.X, 1)), EstiloV3.Linha, true);
        // The hint switches to route guidance once a destination has been set.
        var hint = _destino != null
            ? Lang.F("Siga as setas ate {0} (no jogo elas tambem aparecem no chao)", _destino.Nome)
            : Lang.T("Passe o mouse para ver o nome  ·  clique para escolher  ·  Mostrar o caminho liga as setas ate la");
        DrawString(EstiloV3.F(800, false), new Vector2(14, Size.Y - 11), hint, HorizontalAlignment.Left, Size.X - 24, 11, EstiloV3.Apagado);
        // Closes the last profiler segment of the frame.
        Marca(null);
    }
}
