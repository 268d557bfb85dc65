/*
 * Shows rune boards grouped by server tag, and lets the player activate runes and boards,
 * reinforce a board, choose which board is in use, and break down cards from the backpack. The
 * window changes no game state itself: player actions fire the public Action callbacks, and the
 * answers come back through RunasDaTag, TabuasDaTag, EmUso and the Resultado methods. Those
 * methods update per-tag caches and call Remontar, which rebuilds the left list and right detail
 * column from the caches, RuneDb and the inventory, then queues a redraw. _Draw paints the tabs,
 * the centre art and the notice, and _GuiInput hit-tests clicks against the same rectangles.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using EvneVik.Data;
using EvneVik.Resources;

namespace EvneVik.UI;

public partial class RuneWindow : ThemedWindow
{
    /// <summary>
    /// Invoked once per server tag when the window opens; the replies are expected through
    /// RunasDaTag and TabuasDaTag.
    /// </summary>
    public Action<int> PedirTag;
    /// <summary>
    /// Each receives (tag, id); for Usar, an id of 0 asks to stop using the board.
    /// </summary>
    public Action<int, int> AtivarRuna, AtivarTabua, Reforcar, Usar;
    /// <summary>
    /// Receives the chosen card and 1 or 2, which selects the first or second amount in
    /// RuneDb.QuantidadesDesmonte.
    /// </summary>
    public Action<Game.InvItem, int> Desmontar;

    /// <summary>
    /// Activated rune ids per tag, replaced by RunasDaTag and extended locally by a successful
    /// ResultadoRuna.
    /// </summary>
    private readonly Dictionary<int, HashSet<int>> _runasDaTag = new();
    /// <summary>
    /// Per tag, board id mapped to grade and consecutive failures; a board present here counts as
    /// activated.
    /// </summary>
    private readonly Dictionary<int, Dictionary<int, (int Grau, int Falhas)>> _tabuasDaTag = new();

    /// <summary>
    /// Layout is derived from these, e.g. MeioX = 12+226+12 = 250, DirX = 250+300+12 = 562, DirW =
    /// 820-562-12 = 246.
    /// </summary>
    private const float W = 820f, H = 548f, PAD = 12f;
    private const float LISTW = 226f, MEIOW = 300f;
    /// <summary>
    /// The index of each entry is the value stored in _modo: 0 shows boards, 1 shows card
    /// breakdown.
    /// </summary>
    private static readonly string[] Abas = { "Tabuas", "Desmontar" };

    private string _aviso = "";
    /// <summary>
    /// _tag is the server tag whose boards are listed.
    /// </summary>
    private int _modo, _tag = 0;
    /// <summary>
    /// Board the server reports as in use; default (0, 0) means none.
    /// </summary>
    private (int Tag, int Id) _emUso;
    private RuneDb.Tabua _tabua;
    /// <summary>
    /// Selected rune id on the current board; 0 means the board detail is shown instead of a rune.
    /// </summary>
    private int _runa;
    /// <summary>
    /// Card selected in the breakdown tab; it is looked up again in the inventory on every rebuild.
    /// </summary>
    private Game.InvItem _carta;
    private Color _corAviso = UiTheme.TextDim;
    private VBoxContainer _lista, _direita;
    private ScrollContainer _rolaLista, _rolaDireita;
    private Button _botao1, _botao2;
    /// <summary>
    /// Actions behind the two footer buttons; Rodape swaps them on each rebuild so the buttons are
    /// created only once.
    /// </summary>
    private Action _acao1, _acao2;

    private float MeioX => PAD + LISTW + PAD;
    private float DirX => MeioX + MEIOW + PAD;
    private float DirW => W - DirX - PAD;
    private float Topo => 34f;
    /// <summary>
    /// Only server tags that have boards in RuneDb get a tab, kept in TagsDoServidor order.
    /// </summary>
    private int[] TagsVisiveis => RuneDb.TagsDoServidor.Where(RuneDb.Tabuas.ContainsKey).ToArray();

    public override void _Ready()
    {
        base._Ready();
        Title = Core.Lang.T("Runas");
        CustomMinimumSize = Size = new Vector2(W, H);
        // RuneDb is loaded before any of its tables are read below.
        RuneDb.Carregar();

        // Starts on the first server tag that has boards, or 0 when none does.
        _tag = RuneDb.TagsDoServidor.FirstOrDefault(RuneDb.Tabuas.ContainsKey);

        // The list starts below the mode tabs and the tag tabs (Topo + 66) and runs to the bottom
        // padding.
        _rolaLista = new ScrollContainer
        {
            Position = new Vector2(PAD, Topo + 66f),
            Size = new Vector2(LISTW, H - Topo - 66f - PAD),
            HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled,
        };
        AddChild(_rolaLista);
        _lista = new VBoxContainer { CustomMinimumSize = new Vector2(LISTW - 12f, 0) };
        _lista.AddThemeConstantOverride("separation", 3);
        _rolaLista.AddChild(_lista);

        // The right column stops 98 above the bottom, leaving room for the two buttons at y 466
        // and 504.
        _rolaDireita = new ScrollContainer
        {
            Position = new Vector2(DirX, Topo),
            Size = new Vector2(DirW, H - Topo - 98),
            HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled,
        };
        AddChild(_rolaDireita);
        _direita = new VBoxContainer { CustomMinimumSize = new Vector2(DirW - PAD, 0) };
        _direita.AddThemeConstantOverride("separation", 4);
        _rolaDireita.AddChild(_direita);

        // The buttons call through _acao1/_acao2 so Rodape can rebind them without recreating the
        // controls.
        _botao1 = UiTheme.Button("", () => _acao1?.Invoke(), true);
        _botao1.Position = new Vector2(DirX, 466);
        _botao1.Size = new Vector2(DirW, 32);
        AddChild(_botao1);
        _botao2 = UiTheme.Button("", () => _acao2?.Invoke(), false);
        _botao2.Position = new Vector2(DirX, 504);
        _botao2.Size = new Vector2(DirW, 32);
        AddChild(_botao2);

        // Both subscriptions are removed in _ExitTree.
        Game.Inventory.Changed += AoMudarInventario;
        Core.Translator.Updated += Remontar;
        // Remontar returns early while _lista is null, so this first build must come after the
        // controls above exist.
        Remontar();
    }

    public override void _ExitTree()
    {
        Game.Inventory.Changed -= AoMudarInventario;
        Core.Translator.Updated -= Remontar;
    }

    // ---- Traducao dos textos vindos do banco do servidor -------------------
    // Nomes de runa/tabua e descricoes de efeito passam pela mesma tabela de
    // traducao usada para os nomes de item.
    private static string Tr(string s) => Core.Translator.Get(s, Core.Translator.Source.Item);

    /// <summary>
    /// Shows the window with the cached state at once, asks the server for every tag, and rebuilds
    /// again as the replies arrive.
    /// </summary>
    public void Abrir()
    {
        Open();
        _aviso = "";
        foreach (int t in RuneDb.TagsDoServidor)
        {
            PedirTag?.Invoke(t);
        }
        Remontar();

    }

    /// <summary>
    /// Inventory counts feed the card list and material lines, but nothing is rebuilt while hidden.
    /// </summary>
    private void AoMudarInventario() { if (Visible) Remontar(); }

    // ---- Respostas do servidor ---------------------------------------------
    // O servidor manda so o estado (runas ativadas, grau e falhas das tabuas);
    // o resto dos dados das tabuas vem do RuneDb do cliente.
    public void RunasDaTag(int tag, IEnumerable<int> ids)
    {
        // Replaces the whole set for that tag rather than merging.
        _runasDaTag[tag] = ids.ToHashSet();
        Remontar();
    }

    /// <summary>
    /// Like RunasDaTag, replaces the whole board map for the tag; duplicate board ids in the input
    /// make ToDictionary throw.
    /// </summary>
    public void TabuasDaTag(int tag, IEnumerable<(int Id, int Grau, int Falhas)> l)
    {
        _tabuasDaTag[tag] = l.ToDictionary(x => x.Id, x => (x.Grau, x.Falhas));
        Remontar();
    }

    public void EmUso(int tag, int id)
    {
        // Messages with tag 0 are ignored entirely, including the in-use marker.
        if (tag == 0)
        {
            return;
        }

        // An id of 0 clears the in-use marker; otherwise this board becomes the only one marked.
        _emUso = id != 0 ? (tag, id) : default;
        Remontar();
    }

    public void ResultadoRuna(int res, int tag, int id)
    {
        if (res == 0)
        {
            // Adds the rune locally so the board shows it active without waiting for a new
            // RunasDaTag.
            RunasDe(tag).Add(id);
            Avisar(Core.Lang.T("Runa ativada!"), true);
        }
        else
        {
            // Code 1 means already active, 3 missing materials; every other code, including 2,
            // reports the rune as unknown.
            Avisar(res switch
            {
                1 => Core.Lang.T("Essa runa ja esta ativada."),
                3 => Core.Lang.T("Faltam materiais para ativar a runa."),
                _ => Core.Lang.T("Essa runa nao existe no servidor."),
            }, false);
        }

        Remontar();
    }

    public void ResultadoTabua(int res, int tag, int id, int grau, int falhas)
    {
        if (res == 0)
        {
            // Storing the reported grade also marks the board as activated for TabuaAtiva.
            TabuasDe(tag)[id] = (grau, falhas);
            Avisar(Core.Lang.T("Tabua ativada! Agora clique em Usar esta tabua."), true);
        }
        else
        {
            Avisar(MotivoTabua(res), false);
        }

        Remontar();
    }

    /// <summary>
    /// A failed request only shows its reason; a successful one compares the new grade with the
    /// cached one.
    /// </summary>
    public void ResultadoReforco(int res, int tag, int id, int grau, int falhas)
    {
        if (res != 0)
        {
            Avisar(MotivoTabua(res), false);
            Remontar();
            return;
        }

        // Success is judged by comparing grades: cached +2 and reported 3 is a success; reported 2
        // with falhas 3 is a failed attempt. A board missing from the cache counts as grade 0.
        int antes = TabuasDe(tag).TryGetValue(id, out var t) ? t.Grau : 0;
        TabuasDe(tag)[id] = (grau, falhas);
        if (grau > antes)
        {
            Avisar(Core.Lang.F("Sucesso! A tabua agora esta +{0}.", grau), true);
        }
        else
        {
            Avisar(Core.Lang.F("Falhou... A chance da proxima tentativa aumentou ({0} falhas seguidas).", falhas), false);
        }

        Remontar();
    }

    public void ResultadoDesmonte(int res, List<(int Item, int Qtd)> ganhou)
    {
        if (res == 0)
        {
            // Builds e.g. "3x Name, 1x Name" from the server's reward list.
            string txt = string.Join(", ", ganhou.Select(g => $"{g.Qtd}x {ItemDb.DisplayName(g.Item, true)}"));
            // An empty reward list still counts as success, with its own message.
            Avisar(ganhou.Count > 0
                ? Core.Lang.F("Desmontado! Voce ganhou: {0}", txt)
                : Core.Lang.T("Desmontado, mas nao veio nada desta vez."), true);
        }
        else
        {
            Avisar(res switch
            {
                2 => Core.Lang.T("A carta nao esta mais na mochila."),
                3 => Core.Lang.T("Mochila cheia."),
                4 => Core.Lang.T("Peso demais para receber os materiais."),
                5 => Core.Lang.T("Itens demais na mochila."),
                6 => Core.Lang.T("Abra a janela de runas pelo NPC de novo."),
                7 => Core.Lang.T("Esse item nao pode ser desmontado."),
                8 => Core.Lang.T("Voce nao tem cartas suficientes."),
                _ => Core.Lang.T("Nao foi possivel desmontar."),
            }, false);
        }

        Remontar();
    }

    /// <summary>
    /// Codes 5 and 10 share a message; unknown codes show their number.
    /// </summary>
    private static string MotivoTabua(int res) => res switch
    {
        3 => Core.Lang.T("Faltam materiais."),
        4 => Core.Lang.T("Essa tabua ja esta ativada."),
        5 => Core.Lang.T("Ative a tabua primeiro."),
        7 => Core.Lang.T("A tabua ja esta no reforco maximo."),
        10 => Core.Lang.T("Ative a tabua primeiro."),
        11 => Core.Lang.T("Aguarde, carregando..."),
        _ => Core.Lang.F("Nao foi possivel (codigo {0}).", res),
    };

    /// <summary>
    /// Get-or-create: the new set is stored in the dictionary, so a later Add on it persists.
    /// </summary>
    private HashSet<int> RunasDe(int tag) =>
        _runasDaTag.TryGetValue(tag, out var s) ? s : _runasDaTag[tag] = new HashSet<int>();

    /// <summary>
    /// Same get-or-create pattern for board states.
    /// </summary>
    private Dictionary<int, (int Grau, int Falhas)> TabuasDe(int tag) =>
        _tabuasDaTag.TryGetValue(tag, out var d)
            ? d
            : _tabuasDaTag[tag] = new Dictionary<int, (int, int)>();

    /// <summary>
    /// The notice is drawn in _Draw rather than being a control, so only a redraw is needed; bom
    /// picks green or red.
    /// </summary>
    private void Avisar(string s, bool bom)
    {
        _aviso = s;
        _corAviso = bom ? new Color(0.12f, 0.52f, 0.18f) : new Color(0.78f, 0.22f, 0.15f);
        QueueRedraw();
    }

    /// <summary>
    /// Read-only check; unlike RunasDe it never creates an entry.
    /// </summary>
    private bool RunaAtiva(int tag, int id) =>
        _runasDaTag.TryGetValue(tag, out var s) && s.Contains(id);

    private bool TabuaAtiva(RuneDb.Tabua t, out int grau, out int falhas)
    {
        grau = falhas = 0;
        // A null board, an unknown tag or an unknown board all mean not activated, with grade and
        // failures 0.
        if (t == null || !_tabuasDaTag.TryGetValue(t.Tag, out var m) || !m.TryGetValue(t.Id, out var v))
        {
            return false;
        }

        (grau, falhas) = v;
        return true;
    }

    /// <summary>
    /// Counts this board's runes that are active for its tag; a rune shared by several boards
    /// counts for each of them.
    /// </summary>
    private int RunasAtivadas(RuneDb.Tabua t) => t.Runas.Count(id => RunaAtiva(t.Tag, id));

    /// <summary>
    /// Central rebuild used after every state change: fixes the selection, rebuilds both columns,
    /// then queues a redraw.
    /// </summary>
    private void Remontar()
    {
        if (_lista == null)
        {
            return;
        }

        // After a tag switch the selected board belongs to another tag, so the first board of the
        // new tag is selected and the rune is cleared.
        if (_tabua == null || _tabua.Tag != _tag)
        {
            _tabua = RuneDb.Tabuas.TryGetValue(_tag, out var l) ? l.FirstOrDefault() : null;
            _runa = 0;
        }

        // Replaces _carta with the current inventory entry for the same Index, picking up new
        // amounts; if that slot is gone the card is cleared.
        if (_carta != null && !Game.Inventory.Items.TryGetValue(_carta.Index, out _carta))
        {
            _carta = null;
        }

        MontarLista();
        MontarDireita();
        QueueRedraw();
    }

    private void MontarLista()
    {
        // QueueFree defers removal, so old rows stay in the tree until the end of the frame.
        foreach (Node n in _lista.GetChildren())
        {
            n.QueueFree();
        }

        if (_modo == 1)
        {
            // Only unequipped items that have a breakdown entry, sorted by display name.
            List<Game.InvItem> cartas = Game.Inventory.Items.Values
                .Where(c => RuneDb.ItensDesmonte.ContainsKey(c.ItemId) && !c.IsEquipped)
                .OrderBy(c => ItemDb.DisplayName(c.ItemId, true))
                .ToList();
            if (cartas.Count == 0)
            {
                Label vazio = ThemedWindow.MakeLabel(Core.Lang.T("Nenhuma carta que possa ser desmontada na mochila."), 11, false, UiTheme.TextDim);
                vazio.AutowrapMode = TextServer.AutowrapMode.WordSmart;
                vazio.CustomMinimumSize = new Vector2(LISTW - 16f, 0);
                _lista.AddChild(vazio);
            }

            foreach (Game.InvItem c in cartas)
            {
                // Selection compares inventory Index rather than references, because _carta is
                // replaced on every rebuild.
                var linha = new ListRow { CustomMinimumSize = new Vector2(LISTW - 12f, 40), Selected = _carta?.Index == c.Index };
                // The draw closure captures c, so each row draws its own card in its own
                // coordinates.
                linha.Draw2 = l =>
                {
                    Texture2D ic = ItemDb.Icon(c.ItemId, true);
                    if (ic != null)
                    {
                        l.DrawTextureRect(ic, new Rect2(4, 4, 32, 32), false);
                    }

                    HudStyle.Text(l, HudStyle.Bold, new Vector2(40, 17), ItemDb.DisplayName(c.ItemId, true), 11, UiTheme.Text, 0, HorizontalAlignment.Left, l.Size.X - 44);
                    HudStyle.Text(l, HudStyle.Font, new Vector2(40, 32), Core.Lang.F("Quantidade: {0}", c.Amount), 9, UiTheme.TextDim);
                };
                linha.LeftClick = () => { _carta = c; _aviso = ""; Remontar(); };
                _lista.AddChild(linha);
            }

            return;
        }

        if (!RuneDb.Tabuas.TryGetValue(_tag, out var tabuas))
        {
            return;
        }

        foreach (RuneDb.Tabua t in tabuas)
        {
            // These values are computed once per rebuild and captured by the draw closure, so a
            // row shows the state as of the last rebuild.
            bool ativa = TabuaAtiva(t, out int grau, out _);
            bool emUso = _emUso == (t.Tag, t.Id);
            int total = RunasAtivadas(t);
            int qtdRunas = t.Runas.Count();
            var l = new ListRow { CustomMinimumSize = new Vector2(LISTW - 12f, 46), Selected = _tabua == t };
            l.Draw2 = d =>
            {
                Texture2D ic = TexTabua(t.Res);
                if (ic != null)
                {
                    // Boards that are not activated are drawn at 45% opacity.
                    d.DrawTextureRect(ic, new Rect2(3, 3, 36, 40), false, ativa ? Colors.White : new Color(1, 1, 1, 0.45f));
                }

                // The name gets a "+2 " style prefix only when the grade is above 0.
                string nome = (grau > 0 ? $"+{grau} " : "") + Tr(t.Nome);
                HudStyle.Text(d, HudStyle.Bold, new Vector2(44, 18), nome, 11, ativa ? UiTheme.Text : UiTheme.TextDim, 0, HorizontalAlignment.Left, d.Size.X - 48);
                // In use takes priority over activated, which takes priority over not activated.
                string status = emUso ? Core.Lang.T("Em uso") : ativa ? Core.Lang.T("Ativada") : Core.Lang.T("Nao ativada");
                Color cor = emUso ? new Color(0.12f, 0.52f, 0.18f) : ativa ? UiTheme.OrangeLight : UiTheme.TextDim;
                HudStyle.Text(d, HudStyle.Font, new Vector2(44, 35), status + "  ·  " + Core.Lang.F("runas {0}/{1}", total, qtdRunas), 9, cor);
            };
            // Choosing a board also returns the detail column from any rune to the board view.
            l.LeftClick = () => { _tabua = t; _runa = 0; _aviso = ""; Remontar(); };
            _lista.AddChild(l);
        }
    }

    /// <summary>
    /// Title labels wrap at the right column width.
    /// </summary>
    private Label Titulo(string s)
    {
        Label l = ThemedWindow.MakeLabel(s, 12, true, UiTheme.OrangeLight);
        l.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        l.CustomMinimumSize = new Vector2(DirW - 16f, 0);
        return l;
    }

    private Label Linha(string s, Color c, int tam = 11)
    {
        Label l = ThemedWindow.MakeLabel(s, tam, false, c);
        l.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        l.CustomMinimumSize = new Vector2(DirW - 16f, 0);
        return l;
    }

    /// <summary>
    /// Adds one row per material; the held count is read once when the row is built and shown green
    /// when it covers the need, red otherwise.
    /// </summary>
    private void LinhasMateriais(List<(int Item, int Qtd)> mats)
    {
        foreach ((int item, int qtd) in mats)
        {
            int tenho = Game.Inventory.CountOf(item);
            // Pass lets mouse events continue to the parent, so these display-only rows don't trap
            // clicks.
            var l = new ListRow { CustomMinimumSize = new Vector2(DirW - 14f, 34), MouseFilter = Control.MouseFilterEnum.Pass };
            l.Draw2 = d =>
            {
                Texture2D ic = ItemDb.Icon(item, true);
                if (ic != null)
                {
                    d.DrawTextureRect(ic, new Rect2(3, 3, 28, 28), false);
                }

                HudStyle.Text(d, HudStyle.Font, new Vector2(36, 15), ItemDb.DisplayName(item, true), 10, UiTheme.Text, 0, HorizontalAlignment.Left, d.Size.X - 40);
                HudStyle.Text(d, HudStyle.Bold, new Vector2(36, 29), $"{tenho:N0} / {qtd:N0}", 10, tenho >= qtd ? new Color(0.12f, 0.52f, 0.18f) : new Color(0.78f, 0.22f, 0.15f));
            };
            _direita.AddChild(l);
        }
    }

    /// <summary>
    /// True when every material is held in the needed amount; an empty list gives true.
    /// </summary>
    private static bool Tem(List<(int Item, int Qtd)> mats) => mats.All(m => Game.Inventory.CountOf(m.Item) >= m.Qtd);

    /// <summary>
    /// A null label hides its button; habA and habB control whether the visible buttons are
    /// enabled.
    /// </summary>
    private void Rodape(string a, Action fa, bool habA, string b = null, Action fb = null, bool habB = true)
    {
        _botao1.Visible = a != null;
        _botao1.Text = a ?? "";
        _acao1 = fa;
        _botao1.Disabled = !habA;
        _botao2.Visible = b != null;
        _botao2.Text = b ?? "";
        _acao2 = fb;
        _botao2.Disabled = !habB;
    }

    // ---- Tabuas / runas -----------------------------------------------------
    private void MontarDireita()
    {
        foreach (Node n in _direita.GetChildren())
        {
            n.QueueFree();
        }

        if (_modo == 1)
        {
            DireitaDesmontar();
            return;
        }

        RuneDb.Tabua t = _tabua;
        if (t == null)
        {
            // With no board selected, both footer buttons are hidden.
            Rodape(null, null, false);
            return;
        }

        bool ativa = TabuaAtiva(t, out int grau, out int falhas);

        if (_runa != 0)
        {
            // The rune may be missing from RuneDb; the title then falls back to the id and the
            // material list to RuneDb.MateriaisDe(0).
            RuneDb.Runa runa = RuneDb.AcharRuna(t.Tag, _runa);
            bool ok = RunaAtiva(t.Tag, _runa);
            _direita.AddChild(Titulo(Tr(runa?.Nome ?? _runa.ToString())));
            _direita.AddChild(Linha(ok ? Core.Lang.T("Runa ativada. Ela conta para os bonus de todas as tabuas onde aparece.") : Core.Lang.T("Para ativar esta runa voce precisa de:"), ok ? new Color(0.12f, 0.52f, 0.18f) : UiTheme.TextDim));
            List<(int Item, int Qtd)> matsRuna = RuneDb.MateriaisDe(runa?.Materiais ?? 0);
            if (!ok)
            {
                LinhasMateriais(matsRuna);
            }

            // Activation is enabled only when the rune is inactive and every material is held; the
            // click reads _runa at that moment.
            Rodape(ok ? Core.Lang.T("Runa ja ativada") : Core.Lang.T("Ativar runa"), () => AtivarRuna?.Invoke(t.Tag, _runa), !ok && Tem(matsRuna),
                   Core.Lang.T("Voltar para a tabua"), () => { _runa = 0; Remontar(); });
            return;
        }

        _direita.AddChild(Titulo((grau > 0 ? $"+{grau} " : "") + Tr(t.Nome)));

        int total = RunasAtivadas(t);
        _direita.AddChild(Linha(Core.Lang.F("Efeitos (runas ativadas: {0} de {1})", total, t.Runas.Count()), UiTheme.TextDim, 10));
        // Each entry pairs a rune threshold with effect texts; with 3 active runes, the [2] and
        // [3] entries turn green and [4] stays dim.
        foreach ((int runas, List<string> efeitos) in t.Efeitos)
        {
            bool atingido = total >= runas;
            _direita.AddChild(Linha(Core.Lang.F("[{0} runas]", runas) + " " + string.Join(" ", efeitos.Select(Tr)), atingido ? new Color(0.12f, 0.52f, 0.18f) : UiTheme.TextDim));
        }

        _direita.AddChild(new Control { CustomMinimumSize = new Vector2(0, 4) });

        if (!ativa)
        {
            // An unactivated board shows only its activation cost and the activate button.
            List<(int Item, int Qtd)> mats = RuneDb.MateriaisDe(t.Materiais);
            _direita.AddChild(Titulo(Core.Lang.T("Ativar a tabua")));
            LinhasMateriais(mats);
            Rodape(Core.Lang.T("Ativar tabua"), () => AtivarTabua?.Invoke(t.Tag, t.Id), Tem(mats));
            return;
        }

        // The use button toggles: when this board is in use, Usar is sent id 0 to stop.
        bool usando = _emUso == (t.Tag, t.Id);
        string rotuloUsar = usando ? Core.Lang.T("Parar de usar esta tabua") : Core.Lang.T("Usar esta tabua");
        // At maximum grade there is no reinforce cost, so only the use button is shown.
        if (grau >= t.MaxReforco)
        {
            _direita.AddChild(Titulo(Core.Lang.T("Reforco maximo!")));
            Rodape(rotuloUsar, () => Usar?.Invoke(t.Tag, usando ? 0 : t.Id), true);
            return;
        }

        // Reforcos is indexed by the current grade, so the cost of reaching +1 is at index 0.
        List<(int Item, int Qtd)> custo = RuneDb.MateriaisDe(t.Reforcos[grau]);
        _direita.AddChild(Titulo(Core.Lang.F("Reforcar para +{0}", grau + 1)));
        // The chance comes from RuneDb.Chance with grade and failure count, shown with up to two
        // decimals.
        _direita.AddChild(Linha(Core.Lang.F("Chance: {0:0.##}%", RuneDb.Chance(t, grau, falhas)) + (falhas > 0 ? "  " + Core.Lang.F("({0} falhas seguidas)", falhas) : ""), UiTheme.Text));
        LinhasMateriais(custo);
        // The reinforce button is enabled only when the whole cost is held.
        Rodape(rotuloUsar, () => Usar?.Invoke(t.Tag, usando ? 0 : t.Id), true, Core.Lang.T("Reforcar"), () => Reforcar?.Invoke(t.Tag, t.Id), Tem(custo));
    }

    private void DireitaDesmontar()
    {
        // tipo.a and tipo.b are the breakdown types for the first and second amount in
        // QuantidadesDesmonte.
        if (_carta == null || !RuneDb.ItensDesmonte.TryGetValue(_carta.ItemId, out (int a, int b) tipo))
        {
            _direita.AddChild(Linha(Core.Lang.T("Escolha uma carta na lista para ver o que ela da ao ser desmontada."), UiTheme.TextDim));
            Rodape(null, null, false);
            return;
        }

        // Local copy so the button closures keep this card even if _carta is replaced by a later
        // rebuild.
        Game.InvItem carta = _carta;
        int qtd1 = RuneDb.QuantidadesDesmonte[0], qtd2 = RuneDb.QuantidadesDesmonte[1];

        _direita.AddChild(Titulo(Core.Lang.F("Desmontar {0} carta(s)", qtd1)));
        // An unknown type shows an empty section rather than failing.
        foreach (RuneDb.Desmonte p in RuneDb.TiposDesmonte.GetValueOrDefault(tipo.a, new List<RuneDb.Desmonte>()))
        {
            // Chance is in thousandths of a percent: 100000 or more is hidden as certain, and 2500
            // shows as "(2.5%)".
            string chance = p.Chance >= 100000 ? "" : $"  ({p.Chance / 1000.0:0.##}%)";
            // A fixed amount shows as "2", a range as "1~3".
            string qtd = p.Min == p.Max ? p.Min.ToString() : $"{p.Min}~{p.Max}";
            _direita.AddChild(Linha(qtd + "x " + ItemDb.DisplayName(p.ItemId, true) + chance, UiTheme.Text, 10));
        }

        _direita.AddChild(Titulo(Core.Lang.F("Desmontar {0} carta(s)", qtd2)));
        foreach (RuneDb.Desmonte p in RuneDb.TiposDesmonte.GetValueOrDefault(tipo.b, new List<RuneDb.Desmonte>()))
        {
            string chance = p.Chance >= 100000 ? "" : $"  ({p.Chance / 1000.0:0.##}%)";
            string qtd = p.Min == p.Max ? p.Min.ToString() : $"{p.Min}~{p.Max}";
            _direita.AddChild(Linha(qtd + "x " + ItemDb.DisplayName(p.ItemId, true) + chance, UiTheme.Text, 10));
        }

        // Each button is enabled only when the card stack holds at least that amount.
        Rodape(Core.Lang.F("Desmontar {0}", qtd1), () => Desmontar?.Invoke(carta, 1), carta.Amount >= qtd1,
               Core.Lang.F("Desmontar {0}", qtd2), () => Desmontar?.Invoke(carta, 2), carta.Amount >= qtd2);
    }

    // Para o teste visual: abre direto num modo, tag e carta.
    public void TestMostrar(int modo, int tag, int carta = 0)
    {
        // Sets mode and tag directly; a card is found by item id, taking the first matching stack.
        _modo = modo;
        if (tag != 0) _tag = tag;
        if (carta != 0)
            _carta = Game.Inventory.Items.Values.FirstOrDefault(c => c.ItemId == carta);
        Remontar();
    }

    // Para o teste visual: confere qual carta ficou marcada.
    public Game.InvItem TestCarta() => _carta;

    // ---- Desenho ------------------------------------------------------------
    // Imagens .bmp da pasta runesystem da interface.
    private static Texture2D TexTabua(string res) =>
        string.IsNullOrEmpty(res) ? null : ResourceCache.GetTexture(LoginScreen.UiDir + @"runesystem\runeset\" + res + ".bmp");
    private static Texture2D TexRuna(string res) =>
        string.IsNullOrEmpty(res) ? null : ResourceCache.GetTexture(LoginScreen.UiDir + @"runesystem\rune\" + res + ".bmp");
    private static Texture2D TexUi(string nome) => ResourceCache.GetTexture(LoginScreen.UiDir + @"runesystem\" + nome + ".bmp");

    /// <summary>
    /// Mode tabs are 111 wide on a 113 step, so tab 1 starts at x 125.
    /// </summary>
    private Rect2 RetModo(int i) => new Rect2(PAD + i * 113f, Topo, 111f, 26f);

    /// <summary>
    /// Splits the list width among the visible tags; with 2 tags each slot is 113 wide and drawn
    /// 111 wide.
    /// </summary>
    private Rect2 RetTag(int i)
    {
        // Max(1, ...) keeps the division valid when no tag is visible.
        int n = Math.Max(1, TagsVisiveis.Length);
        float largura = LISTW / n;
        return new Rect2(PAD + i * largura, Topo + 32f, largura - 2f, 26f);
    }

    /// <summary>
    /// Six slots in 3 columns and 2 rows; slot 4 is column 1, row 1, at x 250+14+94 = 358 and y
    /// 34+168+122 = 324.
    /// </summary>
    private Rect2 RetCasa(int i) =>
        new Rect2(MeioX + 14f + i % 3 * 94f, Topo + 168f + i / 3 * 122f, 84f, 112f);

    /// <summary>
    /// Tests mode tabs first, then tag tabs, then rune slots; a hit is consumed with AcceptEvent,
    /// and anything else goes to the base window.
    /// </summary>
    public override void _GuiInput(InputEvent e)
    {
        if (e is InputEventMouseButton b && b.Pressed && b.ButtonIndex == MouseButton.Left)
        {
            for (int i = 0; i < Abas.Length; i++)
            {
                if (RetModo(i).HasPoint(b.Position))
                {
                    _modo = i;
                    _aviso = "";
                    Remontar();
                    AcceptEvent();
                    return;
                }
            }

            if (_modo == 0)
            {
                int[] tags = TagsVisiveis;
                for (int i = 0; i < tags.Length; i++)
                {
                    if (!RetTag(i).HasPoint(b.Position))
                        continue;
                    _tag = tags[i];
                    _aviso = "";
                    Remontar();
                    AcceptEvent();
                    return;
                }

                if (_tabua != null)
                {
                    // Empty slots (id 0) can't be clicked.
                    for (int i = 0; i < 6; i++)
                    {
                        if (_tabua.Casas[i] != 0 && RetCasa(i).HasPoint(b.Position))
                        {
                            // Clicking the selected rune again returns to the board detail.
                            _runa = _runa == _tabua.Casas[i] ? 0 : _tabua.Casas[i];
                            Remontar();
                            AcceptEvent();
                            return;
                        }
                    }
                }
            }
        }

        base._GuiInput(e);
    }

    public override void _Draw()
    {
        base._Draw();

        for (int i = 0; i < Abas.Length; i++)
        {
            UiTheme.Tab(this, RetModo(i), Core.Lang.T(Abas[i]), _modo == i, 12);
        }

        if (_modo == 0)
        {
            int[] tags = TagsVisiveis;
            for (int i = 0; i < tags.Length; i++)
                UiTheme.Tab(this, RetTag(i), Core.Lang.T(RuneDb.NomeDaTag(tags[i])), _tag == tags[i], 11);
        }
        else
        {
            HudStyle.Text(this, HudStyle.Font, new Vector2(PAD, Topo + 50f), Core.Lang.T("Cartas na mochila"), 11, UiTheme.TextDim);
        }

        // Centre column 300 wide from MeioX down to the bottom padding; themed inset if the
        // background image is missing.
        var area = new Rect2(MeioX, Topo, MEIOW, H - Topo - PAD);
        Texture2D bg = TexUi("bg_runeset_center");
        if (bg != null)
        {
            DrawTextureRect(bg, area, false);
        }
        else
        {
            UiTheme.Inset(this, area);
        }

        if (_modo == 1)
        {
            DesenharCarta(area);
        }
        else
        {
            DesenharTabua(area);
        }

        if (!string.IsNullOrEmpty(_aviso))
        {
            // The notice is centred in 284 pixels near the bottom of the centre column.
            HudStyle.Text(this, HudStyle.Bold, new Vector2(MeioX + 8f, 526), _aviso, 11, _corAviso, 0, HorizontalAlignment.Center, 284);
        }
    }

    private void DesenharTabua(Rect2 meio)
    {
        float Y = Topo;
        RuneDb.Tabua t = _tabua;
        if (t == null)
        {
            return;
        }

        bool ativa = TabuaAtiva(t, out int grau, out _);
        bool emUso = _emUso == (t.Tag, t.Id);
        string titulo = (grau > 0 ? $"+{grau} " : "") + Tr(t.Nome);
        // Title uses the same "+grade" prefix as the list row.
        HudStyle.Text(this, HudStyle.Bold, new Vector2(meio.Position.X + 40, Y + 30), titulo, 12, UiTheme.TituloLetra, 0, HorizontalAlignment.Center, 220);

        Texture2D arte = TexTabua(t.Res);
        if (arte != null)
        {
            // Board art is drawn at 40% opacity until the board is activated.
            DrawTextureRect(arte, new Rect2(meio.Position.X + 97, Y + 44, 106, 120), false, ativa ? Colors.White : new Color(1, 1, 1, 0.4f));
        }

        if (emUso)
        {
            HudStyle.Text(this, HudStyle.Bold, new Vector2(meio.Position.X, Y + 162), Core.Lang.T("EM USO"), 11, new Color(0.12f, 0.52f, 0.18f), 0, HorizontalAlignment.Center, 300);
        }

        Texture2D card = TexUi("card_stone_frame");
        Texture2D borda = TexUi("rune_edge_big");
        Texture2D vazio = TexUi("rune_empty");

        for (int i = 0; i < 6; i++)
        {
            Rect2 casa = RetCasa(i);
            int id = t.Casas[i];
            // Empty slots draw only a faded placeholder.
            if (id == 0)
            {
                if (vazio != null)
                {
                    DrawTextureRect(vazio, casa.Grow(-6), false, new Color(1, 1, 1, 0.5f));
                }

                continue;
            }

            RuneDb.Runa runa = RuneDb.AcharRuna(t.Tag, id);
            bool ok = RunaAtiva(t.Tag, id);
            // If the rune has no image, the edge texture is used as the stone.
            Texture2D pedra = TexRuna(runa?.Res) ?? borda;
            var pedraRect = casa.Grow(-6);
            // Draw order is edge, then stone (greyed when inactive), then the card frame on top.
            if (borda != null)
            {
                DrawTextureRect(borda, pedraRect, false);
            }

            if (pedra != null)
            {
                DrawTextureRect(pedra, pedraRect, false, ok ? Colors.White : new Color(0.62f, 0.62f, 0.68f, 0.55f));
            }

            if (card != null)
            {
                DrawTextureRect(card, casa, false);
            }

            if (_runa == id)
            {
                // Selected rune gets an orange outline just outside its slot.
                DrawRect(casa.Grow(2), UiTheme.Orange, false, 2.5f);
            }

            if (!ok)
            {
                HudStyle.Text(this, HudStyle.Bold, new Vector2(casa.Position.X, casa.End.Y - 8), Core.Lang.T("inativa"), 9, UiTheme.TextOnDark, 2, HorizontalAlignment.Center, casa.Size.X);
            }
        }

        // Hint shown only while no rune is selected.
        if (_runa == 0)
        {
            HudStyle.Text(this, HudStyle.Font, new Vector2(meio.Position.X, Y + 418), Core.Lang.T("Clique numa runa para ativa-la"), 10, UiTheme.TextDim, 0, HorizontalAlignment.Center, 300);
        }
    }

    private void DesenharCarta(Rect2 meio)
    {
        float Y = Topo;
        if (_carta == null)
        {
            HudStyle.Text(this, HudStyle.Font, new Vector2(meio.Position.X, meio.GetCenter().Y), Core.Lang.T("Escolha uma carta"), 12, UiTheme.TextDim, 0, HorizontalAlignment.Center, 300);
            return;
        }

        HudStyle.Text(this, HudStyle.Bold, new Vector2(meio.Position.X + 40, Y + 30), ItemDb.DisplayName(_carta.ItemId, true), 12, UiTheme.TituloLetra, 0, HorizontalAlignment.Center, 220);

        // Ilustracao da carta; sem ela, cai na arte ou no icone do item.
        string caminho = Cartas.Ilustracao(_carta.ItemId);
        // Falls back from the card illustration to the item art, then to the item icon.
        Texture2D f = caminho != null ? ResourceCache.GetTexture(caminho) : null;
        f ??= ItemDb.Arte(_carta.ItemId) ?? ItemDb.Icon(_carta.ItemId, true);
        if (f != null)
        {
            Vector2 tam = f.GetSize();
            // Scales to fit 200×280 keeping proportions: 100×200 gives min(2, 1.4) = 1.4, so
            // 140×280, centred with an 80 offset in the 300-wide column.
            float escala = Mathf.Min(200f / tam.X, 280f / tam.Y);
            Vector2 desenho = tam * escala;
            DrawTextureRect(f, new Rect2(meio.Position.X + (300 - desenho.X) / 2, Y + 50, desenho.X, desenho.Y), false);
        }

        HudStyle.Text(this, HudStyle.Font, new Vector2(meio.Position.X, Y + 352), Core.Lang.F("Voce tem {0}", _carta.Amount), 11, UiTheme.Text, 0, HorizontalAlignment.Center, 300);
    }
}
