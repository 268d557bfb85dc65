/*
 * Shows a draggable popup that describes one item: its art, a name, tag chips, a fact grid, a
 * scrollable BBCode description, an ID footer, a card-slot row and action buttons. ShowItem is the
 * entry point. It picks the texture, stores the bag item in _dropped, and rebuilds the buttons and
 * slots. It then turns the description's first line into the name and moves the Tipo, Peso and
 * Equipa em lines out of the text into chips and grid cells. _Process re-lays out the children
 * every frame and sizes the window from that, and _Draw paints behind them using those positions.
 * Slot and comparison buttons open sibling ItemInfoWindow instances under the same parent.
 */
using Godot;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using EvneVik.Core;
using EvneVik.Data;
using EvneVik.Game;
using EvneVik.Resources;
using ItemDb = EvneVik.Data.ItemDb;

namespace EvneVik.UI;

/// <summary>
/// Popup com a descricao dum item: arte, nome, ficha, texto, vagas de carta
/// e botoes de acao.
/// </summary>
public partial class ItemInfoWindow : Control
{
    /// <summary>
    /// Window width. ShowItem uses it to centre the first opening, and the side-window placement
    /// uses it to decide whether a neighbour fits to the right.
    /// </summary>
    private const float W = 520;
    private const float TituloH = 26;
    private const float ArteX = 12;
    private const float ArteW = 140;
    private const float ArteH = 186;
    private const float TextoX = 168;
    private const float QuadroW = 168;
    private const float ColunaW = 340;

    /// <summary>Id do item mostrado.</summary>
    public int ItemId { get; private set; }

    private TextureRect _art;
    private RichTextLabel _text;
    private ScrollContainer _scroll;
    private bool _dragging;
    private Vector2 _dragOffset;
    private string _title = "";
    private HBoxContainer _actions;
    /// <summary>
    /// One reused window for the card clicked in a slot. It is recreated only when null or already
    /// freed.
    /// </summary>
    private ItemInfoWindow _encaixado;
    /// <summary>
    /// Set by every ShowItem call. When true, only the preview button can appear, the "Equipado"
    /// line and chip are dropped, and the owned count is not shown.
    /// </summary>
    private bool _alheio;
    /// <summary>
    /// Whether the pointer is over the title bar's close X. It drives the title highlight and the
    /// cursor shape.
    /// </summary>
    private bool _sobreX;
    private HBoxContainer _vagas;
    private Label _nome;
    private HFlowContainer _selos;
    private GridContainer _ficha;
    private RichTextLabel _id;
    /// <summary>
    /// Type text drawn as a ribbon over the art by _Draw. It is empty when the description has no
    /// type line.
    /// </summary>
    private string _tipo = "";
    private string _legenda = "";
    /// <summary>
    /// Comparison windows, indexed by position in ComparaEquip.Substituidos. They are reused on
    /// later calls instead of being stacked.
    /// </summary>
    private readonly List<ItemInfoWindow> _encaixadosAbertos = new();

    /// <summary>
    /// Builds every child once with a fixed size. _Process overwrites the positions of the name,
    /// chips, scroll, grid and footer each frame, so the positions set here only matter before the
    /// first frame.
    /// </summary>
    public override void _Ready()
    {
        MouseFilter = MouseFilterEnum.Stop;
        Size = new Vector2(W, 260);
        Visible = false;

        _art = new TextureRect
        {
            Position = new Vector2(18, 44),
            Size = new Vector2(128, 174),
            ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
            StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered,
            MouseFilter = MouseFilterEnum.Ignore,
        };
        AddChild(_art);

        _nome = new Label { Position = new Vector2(168, 36), Size = new Vector2(340, 22), MouseFilter = MouseFilterEnum.Ignore, AutowrapMode = TextServer.AutowrapMode.WordSmart };
        _nome.AddThemeFontOverride("font", EstiloV3.F(900));
        _nome.AddThemeFontSizeOverride("font_size", 16);
        _nome.AddThemeColorOverride("font_color", EstiloV3.Marinho);
        AddChild(_nome);

        _selos = new HFlowContainer { Size = new Vector2(340, 20), MouseFilter = MouseFilterEnum.Ignore };
        _selos.AddThemeConstantOverride("h_separation", 4);
        _selos.AddThemeConstantOverride("v_separation", 3);
        AddChild(_selos);

        _scroll = new ScrollContainer { Size = new Vector2(332, 168), HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled };
        AddChild(_scroll);

        _text = new RichTextLabel
        {
            BbcodeEnabled = true,
            FitContent = true,
            ScrollActive = false,
            AutowrapMode = TextServer.AutowrapMode.WordSmart,
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
            SelectionEnabled = true,
        };
        _text.AddThemeFontOverride("normal_font", HudStyle.Font);
        _text.AddThemeFontOverride("bold_font", HudStyle.Bold);
        _text.AddThemeFontSizeOverride("normal_font_size", 12);
        _text.AddThemeFontSizeOverride("bold_font_size", 13);
        _text.AddThemeColorOverride("default_color", EstiloV3.Tinta);
        // Links in the description send their meta string to InventoryWindow.AbrirNavi.
        _text.MetaClicked += m => InventoryWindow.AbrirNavi(m.AsString());
        _scroll.AddChild(_text);

        _ficha = new GridContainer { Columns = 2, Size = new Vector2(340, 52), MouseFilter = MouseFilterEnum.Ignore };
        _ficha.AddThemeConstantOverride("h_separation", 4);
        _ficha.AddThemeConstantOverride("v_separation", 4);
        AddChild(_ficha);

        // Linha-rodape com o ID do item e o link pra Divine Pride.
        _id = new RichTextLabel
        {
            BbcodeEnabled = true,
            FitContent = true,
            ScrollActive = false,
            Size = new Vector2(340, 16),
            AutowrapMode = TextServer.AutowrapMode.Off,
        };
        _id.AddThemeFontOverride("normal_font", EstiloV3.F(700));
        _id.AddThemeFontSizeOverride("normal_font_size", 10);
        _id.AddThemeColorOverride("default_color", EstiloV3.Apagado);
        // The footer link carries a full URL, which is opened through the OS shell.
        _id.MetaClicked += m => OS.ShellOpen(m.AsString());
        AddChild(_id);

        _vagas = new HBoxContainer { Position = new Vector2(14, 248) };
        _vagas.AddThemeConstantOverride("separation", 2);
        AddChild(_vagas);

        _actions = new HBoxContainer { Position = new Vector2(144, 0), Alignment = BoxContainer.AlignmentMode.End };
        _actions.AddThemeConstantOverride("separation", 6);
        AddChild(_actions);

        // Static event, so _ExitTree must unsubscribe or the freed window would still be called.
        Inventory.Changed += OnInventoryChanged;
    }

    /// <summary>Bolsa mudou: remonta os botoes e as vagas da janela aberta.</summary>
    private void OnInventoryChanged()
    {
        // A hidden window skips the rebuild, because ShowItem rebuilds both parts whenever it is
        // shown again.
        if (!Visible) return;
        BuildActions();
        MontarVagas();
    }

    /// <summary>
    /// Strips bracket tags except the [lb]/[rb] escapes, then ^ plus six hex digits, then turns the
    /// escapes into literal brackets. For example, "[b]Peso:[/b] ^ff000010" becomes "Peso: 10".
    /// Null input becomes "".
    /// </summary>
    private static string SemCodigos(string t) => System.Text.RegularExpressions.Regex.Replace(
        System.Text.RegularExpressions.Regex.Replace(t ?? "",
            @"\[(?!lb\]|rb\])/?[^\]]*\]", ""), @"\^[0-9a-fA-F]{6}", "").Replace("[lb]", "[").Replace("[rb]", "]").Trim();
    /// <summary>
    /// Decomposes to FormD, drops combining marks and lowercases the result, so "Posição" becomes
    /// "posicao". This is the form the label arrays below are written in.
    /// </summary>
    private static string SemAcento(string t)
    {
        var d = t.Normalize(System.Text.NormalizationForm.FormD);
        var b = new System.Text.StringBuilder();
        foreach (var c in d) if (System.Globalization.CharUnicodeInfo.GetUnicodeCategory(c)
            != System.Globalization.UnicodeCategory.NonSpacingMark) b.Append(c);
        return b.ToString().ToLowerInvariant();
    }
    /// <summary>
    /// Labels must match exactly after SemAcento. They are checked in the order tipo, peso, onde,
    /// and the first hit wins.
    /// </summary>
    private static readonly string[] rotsTipo = { "tipo", "type" };
    private static readonly string[] rotsPeso = { "peso", "weight" };
    private static readonly string[] rotsOnde = { "equipa em", "encaixa em", "equipado em", "posicao",
                                                   "position", "location", "compound on" };

    /// <summary>Eh linha com esse formato (Tipo:/Peso:/Equipa em:) em qualquer
    /// idioma? O rotulo e comparado sem acento e sem caixa contra cada idioma.</summary>
    public static bool EhLinhaDaFicha(string linha) => Ficha(SemCodigos(linha)) != null;

    /// <summary>Rotulo+valor da linha, se ela for dessas tres. "Tamanho: Pequena"
    /// NAO eh — e descricao de arma, tem que ficar.</summary>
    private static (string chave, string valor)? Ficha(string l)
    {
        // The colon must sit at index 1 to 16. A leading colon or a long label means ordinary
        // text. For example, "Equipa em: Cabeça" has i=9 and gives ("onde", "Cabeça").
        var i = l.IndexOf(':');
        if (i <= 0 || i > 16) return null;                 // rotulo eh curto
        var rotulo = SemAcento(l[..i].Trim());
        var valor = l[(i + 1)..].Trim();
        // A label with nothing after it is left in the description.
        if (valor.Length == 0) return null;
        foreach (var r in rotsTipo) if (rotulo == r) return ("tipo", valor);
        foreach (var r in rotsPeso) if (rotulo == r) return ("peso", valor);
        foreach (var r in rotsOnde) if (rotulo == r) return ("onde", valor);
        return null;
    }

    /// <summary>
    /// Rounded chip for the tag row. It ignores the mouse, so it only displays.
    /// </summary>
    private Control Selo(string texto, Color cor)
    {
        var p = new PanelContainer { MouseFilter = MouseFilterEnum.Ignore };
        var s = EstiloV3.Caixa(EstiloV3.Papel, EstiloV3.Linha, 1, 9);
        s.ContentMarginLeft = s.ContentMarginRight = 8;
        s.ContentMarginTop = s.ContentMarginBottom = 1;
        p.AddThemeStyleboxOverride("panel", s);
        var l = new Label { Text = texto, MouseFilter = MouseFilterEnum.Ignore };
        l.AddThemeFontOverride("font", EstiloV3.F(900));
        l.AddThemeFontSizeOverride("font_size", 10);
        l.AddThemeColorOverride("font_color", cor);
        p.AddChild(l);
        return p;
    }

    /// <summary>Uma linha da ficha: "Posicao — Cabeca alta". O valor inteiro
    /// vai no tooltip quando nao cabe na celula.</summary>
    private Control Quadrinho(string chave, string valor)
    {
        // The value label below trims with an ellipsis, so the panel's tooltip carries the full
        // value. Pass lets the panel receive hover for that tooltip.
        var p = new PanelContainer { MouseFilter = MouseFilterEnum.Pass,
            CustomMinimumSize = new Vector2(168, 24), TooltipText = valor };
        var s = EstiloV3.Caixa(EstiloV3.C("f7faff"), EstiloV3.Linha, 1, 4);
        s.ContentMarginLeft = s.ContentMarginRight = 8;
        s.ContentMarginTop = s.ContentMarginBottom = 3;
        p.AddThemeStyleboxOverride("panel", s);
        var h = new HBoxContainer { MouseFilter = MouseFilterEnum.Ignore };
        var rot = new Label { Text = chave, MouseFilter = MouseFilterEnum.Ignore };
        rot.AddThemeFontOverride("font", EstiloV3.F(800));
        rot.AddThemeFontSizeOverride("font_size", 11);
        rot.AddThemeColorOverride("font_color", EstiloV3.Apagado);
        h.AddChild(rot);
        var val = new Label { Text = valor, MouseFilter = MouseFilterEnum.Ignore, SizeFlagsHorizontal = SizeFlags.ExpandFill,
            HorizontalAlignment = HorizontalAlignment.Right,
            ClipText = true, TextOverrunBehavior = TextServer.OverrunBehavior.TrimEllipsis };
        val.AddThemeFontOverride("font", EstiloV3.F(900));
        val.AddThemeFontSizeOverride("font_size", 11);
        val.AddThemeColorOverride("font_color", EstiloV3.Tinta);
        h.AddChild(val);
        p.AddChild(h);
        return p;
    }

    /// <summary>Vagas de carta do equipamento: um quadrinho por slot; um slot
    /// com carta abre a janela da propria carta encaixada (clique esquerdo
    /// ou direito).</summary>
    private void MontarVagas()
    {
        // QueueFree only frees at the end of the frame, so old slots stay in the tree until then.
        foreach (Node c in _vagas.GetChildren()) c.QueueFree();
        var it = _dropped;
        // With a bag item, slots are shown only for identified items on the Equip tab that are not
        // visual conversions.
        if (it != null && (it.Tab != ItemTab.Equip || !it.Identified || it.EhVisualConvertido)) return;
        // The slot count comes from the item database, using the bag item's id when there is one.
        // An unknown id counts as 0 slots.
        var slots = ItemDb.Get(it?.ItemId ?? ItemId)?.Slots ?? 0;
        if (it == null && slots <= 0) return;
        // A preview without a bag item shows every slot empty. The loop reads indexes 0 to 3, so
        // Encaixados must return at least four entries.
        var preenchidos = it != null ? InventoryWindow.Encaixados(it) : new int[4];
        for (var i = 0; i < 4; i++)
        {
            var cid = preenchidos[i];
            // A position past the slot count with no card becomes a locked diamond. Any other
            // position becomes a button. For example, with Slots=2 and cards {4001,0,0,0}, index 0
            // is an icon button, index 1 is a disabled empty button, and indexes 2 and 3 are
            // diamonds.
            if (cid == 0 && i >= slots)
            {
                var l = new Label
                {
                    CustomMinimumSize = new Vector2(29, 29),
                    Text = "◆",
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center,
                    MouseFilter = MouseFilterEnum.Ignore,
                };
                l.AddThemeColorOverride("font_color", EstiloV3.C("aeb7c4"));
                l.AddThemeFontSizeOverride("font_size", 13);
                l.AddThemeStyleboxOverride("normal", EstiloV3.Caixa(EstiloV3.C("e9edf3"), EstiloV3.C("c6d0e0"), 1, 4));
                _vagas.AddChild(l);
            }
            else
            {
                var b = new Button
                {
                    CustomMinimumSize = new Vector2(29, 29),
                    FocusMode = FocusModeEnum.None,
                    ExpandIcon = true,
                    IconAlignment = HorizontalAlignment.Center,
                    Icon = cid > 0 ? ItemDb.Icon(cid, true) : null,
                    TooltipText = cid > 0 ? ItemDb.DisplayName(cid, true) : Lang.T("Slot vazio"),
                    Disabled = cid == 0,
                };
                // Empty slot buttons get a half-transparent fill. All four states share one box,
                // so hover and press look the same.
                var caixa = EstiloV3.Caixa(new Color(EstiloV3.C("f7faff"), cid > 0 ? 1f : 0.5f), EstiloV3.C("c6d6ee"), 1, 4);
                foreach (var estado in new[] { "normal", "hover", "pressed", "disabled" })
                    b.AddThemeStyleboxOverride(estado, caixa);
                b.AddThemeStyleboxOverride("focus", new StyleBoxEmpty());
                if (cid > 0)
                {
                    b.Pressed += () => AbrirEncaixado(cid);
                    // A right click opens the card too. AcceptEvent keeps the click from reaching
                    // the window underneath.
                    b.GuiInput += ev =>
                    {
                        if (ev is InputEventMouseButton mb && mb.Pressed && mb.ButtonIndex == MouseButton.Right)
                        {
                            AbrirEncaixado(cid);
                            b.AcceptEvent();
                        }
                    };
                }
                _vagas.AddChild(b);
            }
        }
    }

    /// <summary>
    /// Shows the card with no bag item, so that window offers at most the preview button.
    /// </summary>
    private void AbrirEncaixado(int id)
    {
        if (_encaixado == null || !Godot.GodotObject.IsInstanceValid(_encaixado))
        { _encaixado = new ItemInfoWindow(); GetParent().AddChild(_encaixado); }
        var abriu = !_encaixado.Visible;
        _encaixado.ShowItem(id, null);
        // If the card window is already open, only its content changes and it keeps its position.
        if (!abriu) return;                                    // outro slot: so troca, nao empilha

        // ao lado da janela da arma, senao atropela o proprio cartao de origem
        var tela = UiTheme.ViewSize(this);
        // Places the card window 6 px right of this one, or on the left if it would pass the
        // screen edge, then clamps it to the screen. For example, with a screen width of 1280 and
        // Position.X of 700, the right side gives 1226, and 1226+520 exceeds 1280, so the window
        // goes to 174.
        var pos = Position + new Vector2(Size.X + 6, 0);
        if (pos.X + W > tela.X) pos = Position - new Vector2(W + 6, 0);
        _encaixado.Position = pos.Clamp(Vector2.Zero, (tela - _encaixado.Size).Max(Vector2.Zero));
    }

    /// <summary>Janela de comparacao: abre ao lado uma janela por item equipado
    /// que este substituiria. Reabrir reaproveita as mesmas janelas.</summary>
    private void AbrirComparacao()
    {
        if (_dropped == null) return;
        // One window per equipped item this one would replace. Each window is stacked 40 px lower
        // than the one before, on the right or, if that overflows, on the left.
        var subs = ComparaEquip.Substituidos(_dropped);
        var tela = UiTheme.ViewSize(this);
        for (var i = 0; i < subs.Count; i++)
        {
            if (i >= _encaixadosAbertos.Count || !Godot.GodotObject.IsInstanceValid(_encaixadosAbertos[i]))
            {
                var nova = new ItemInfoWindow();
                GetParent().AddChild(nova);
                if (i < _encaixadosAbertos.Count) _encaixadosAbertos[i] = nova;
                else _encaixadosAbertos.Add(nova);
            }
            var w = _encaixadosAbertos[i];
            // Passes the equipped bag item with alheio false, so the comparison window gets its
            // own buttons, such as Desequipar.
            w.ShowItem(subs[i].ItemId, subs[i]);
            var pos = Position + new Vector2(Size.X + 6, i * 40);
            if (pos.X + W > tela.X) pos = Position - new Vector2(W + 6, -i * 40);
            w.Position = pos.Clamp(Vector2.Zero, (tela - w.Size).Max(Vector2.Zero));
        }
    }

    public override void _ExitTree() => Inventory.Changed -= OnInventoryChanged;

    /// <summary>
    /// Takes a UiTheme button and restyles it with EstiloV3 at size 12.
    /// </summary>
    private static Button Acao(string t, Action f, bool vip)
    {
        var b = UiTheme.Button(t, f, vip);
        EstiloV3.Botao(b, vip, 12);                 // estilo consistente com o resto do jogo
        return b;
    }

    // item da bolsa por tras da janela (null = so o id)
    private InvItem _dropped;

    /// <summary>
    /// Rebuilds the buttons in a fixed order. Previa can appear for any item, including preview and
    /// foreign windows, while the rest need an own bag item that is still present.
    /// </summary>
    private void BuildActions()
    {
        foreach (Node c in _actions.GetChildren()) c.QueueFree();
        var it = _dropped;
        if (PreviaWindow.TemPrevia(ItemId))
        {
            // Copies the id so the click opens the item shown now, not whatever ItemId holds
            // later.
            var id = ItemId;
            _actions.AddChild(Acao("Previa", () => PreviaWindow.Abrir(this, id), false));
        }
        // sem item da propria bolsa so a previa aparece
        if (it == null) return;
        if (_alheio) return;
        // If the stored index is gone, no item buttons are shown.
        if (!Inventory.Items.ContainsKey(it.Index)) return;     // foi usado/vendido
        if (it.IsUsable) _actions.AddChild(Acao("Usar", () =>
        {
            // releitura por ItemId: o indice guardado pode ter mudado desde que
            // a janela abriu, e o indice errado usaria o item de outro slot.
            var atual = Inventory.Items.TryGetValue(it.Index, out var b) && b.ItemId == it.ItemId
                ? b : Inventory.FindByItemId(it.ItemId);
            if (atual != null) Inventory.Use?.Invoke(atual);
        }, true));
        // The label is chosen at build time. Inventory.Changed rebuilds the row, which flips it
        // after equipping.
        if (it.IsEquipable) _actions.AddChild(Acao(it.IsEquipped ? "Desequipar" : "Equipar", () =>
        { if (it.IsEquipped) Inventory.Unequip?.Invoke(it); else Inventory.Equip?.Invoke(it); }, true));
        if (it.IsPetArmor) _actions.AddChild(Acao("Equipar no mascote",
            () => InventoryWindow.EquiparNoMascote(it), true));
        if (!it.Identified && Inventory.TemLupa()) _actions.AddChild(Acao("Identificar",
            () => Inventory.IdentificarComLupa?.Invoke(it), true));
        if (ComparaEquip.Comparavel(it) && ComparaEquip.Substituidos(it).Count > 0)
            _actions.AddChild(Acao("Comparar", AbrirComparacao, false));
        // Favoritar poe o item na aba Favoritos; some enquanto o item esta vestido.
        if (!it.IsEquipped)
        {
            // The click passes the opposite of it.Favorito, read when clicked.
            var estrela = Acao(it.Favorito ? "★" : "☆",
                () => Inventory.Favoritar?.Invoke(it, !it.Favorito), false);
            estrela.TooltipText = Lang.T(it.Favorito ? "Desfavoritar (tirar da aba Favoritos)" : "Favoritar (por na aba Favoritos)");
            _actions.AddChild(estrela);
        }
        if (!it.IsEquipped)
        {
            if (it.Identified && !it.Damaged) _actions.AddChild(Acao("Mercado", () =>
                MercadoWindow.VenderItem(it), false));
            // Pilha de mais de um: da pra largar uma unidade so ou a pilha toda.
            if (it.Amount > 1) _actions.AddChild(Acao("Jogar 1",
                () => Inventory.Drop?.Invoke(it, 1), false));
            _actions.AddChild(Acao(it.Amount > 1 ? "Jogar todos" : "Jogar no chao",
                () => Inventory.Drop?.Invoke(it, it.Amount), false));
        }
    }

    /// <summary>Remonta o conteudo da janela aberta com o mesmo item.</summary>
    public void RefreshTexts()
    {
        // Keeps the current _alheio, which a plain ShowItem call would reset to false.
        if (Visible) ShowItem(ItemId, _dropped, _alheio);
    }

    /// <summary>
    /// Without a bag item, the item counts as identified. Card names, grade and refine are added
    /// only to identified bag items.
    /// </summary>
    public void ShowItem(int itemId, InvItem it, bool alheio = false)
    {
        _alheio = alheio;
        ItemId = itemId;
        var info = ItemDb.Get(itemId);
        var identificado = it?.Identified ?? true;
        _title = ItemDb.DisplayName(itemId, identificado);
        if (it != null && identificado)
            _title = InventoryWindow.ComGrauERefino(Cartas.NomeComCartas(_title, it.Cards), it);

        Texture2D tex = null;
        if (info != null)
        {
            // Uses the unidentified art only when the item is unidentified and that resource name
            // is non-empty.
            var recurso = identificado || string.IsNullOrEmpty(info.UnidentifiedResource)
                ? info.Resource : info.UnidentifiedResource;
            tex = ResourceCache.GetTexture(LoginScreen.UiDir + "collection\\" + recurso + ".bmp", false);
        }
        // ilustracao inteira da carta substitui o bmp da colecao
        if (Cartas.Ilustracao(itemId) is { } ilustracao
            && ResourceCache.GetTexture(ilustracao, false) is { } grande)
            tex = grande;
        // Falls back to the inventory icon. Linear filtering is used only for loaded art, and the
        // icon stays pixel-sharp.
        _art.Texture = tex ?? ItemDb.Icon(itemId, identificado);
        // arte grande suavizada; o icone pequeno fica nitido
        _art.TextureFilter = tex != null ? CanvasItem.TextureFilterEnum.Linear
                                         : CanvasItem.TextureFilterEnum.Nearest;

        // _dropped must be set before BuildActions and MontarVagas, because both read it.
        _dropped = it;
        BuildActions();
        MontarVagas();

        // primeira linha da descricao vira o nome; o resto e o texto.
        var separada = InventoryWindow.ItemDescriptionBbcode(itemId, it);
        // na janela alheia o "Equipado" do texto nao vale
        if (alheio) separada = separada.Replace($"[color=#1a8f1a]{Lang.T("Equipado")}[/color]\n", "");
        var desc = separada.Split('\n').ToList();
        // The description's first line becomes the name label after its codes are stripped. The
        // remaining lines form the body text.
        var selo = desc.Count > 0 ? desc[0] : _title;
        if (desc.Count > 0) desc.RemoveAt(0);
        var tipo = ""; var peso = ""; var onde = "";
        // Fact lines are removed from the text, and only the first value of each kind is kept. The
        // captured variables fill while ToList runs the filter.
        desc = desc.Where(l =>
        {
            var p = Ficha(SemCodigos(l));
            if (p == null) return true;
            if (p.Value.chave == "tipo" && tipo == "") tipo = p.Value.valor;
            else if (p.Value.chave == "peso" && peso == "") peso = p.Value.valor;
            else if (p.Value.chave == "onde" && onde == "") onde = p.Value.valor;
            return false;
        }).ToList();
        // ID e link do Divine Pride ja vao no rodape da janela.
        desc.RemoveAll(l =>
        {
            var clara = SemCodigos(l);
            return clara.StartsWith("Divine Pride", StringComparison.OrdinalIgnoreCase)
                || clara.StartsWith("ID do Item", StringComparison.OrdinalIgnoreCase)
                || System.Text.RegularExpressions.Regex.IsMatch(clara, @"^ID\s*:?\s*\d+$");
        });
        while (desc.Count > 0 && SemCodigos(desc[^1]).Trim('_', '-', ' ').Length == 0) desc.RemoveAt(desc.Count - 1);
        _nome.Text = SemCodigos(selo);

        // faixa da arte mostra o tipo; a legenda diz se e ilustracao de carta.
        _tipo = tipo;
        _legenda = Cartas.Ilustracao(itemId) != null ? Lang.T("Ilustracao da carta") : Lang.T("Imagem do item");
        _id.Text = $"ID {itemId} · [url=https://www.divine-pride.net/database/item/{itemId}]" +
                   $"[color=#4a78c9]{Lang.T("ver no Divine Pride")}[/color][/url]";
        foreach (Node c in _selos.GetChildren()) c.QueueFree();
        if (tipo != "") _selos.AddChild(Selo(tipo, EstiloV3.Azul));
        if (onde != "") _selos.AddChild(Selo(onde, EstiloV3.Azul));
        if (it?.IsEquipped == true && !alheio) _selos.AddChild(Selo(Lang.T("Equipado"), EstiloV3.C("1a8f1a")));
        // quadrinhos da ficha: rotulo apagado + valor em caixa.
        foreach (Node c in _ficha.GetChildren()) c.QueueFree();
        // The count of this id in the bag is shown only for the player's own windows.
        var tem = alheio ? 0 : Inventory.CountOf(itemId);
        var quadros = new List<(string chave, string valor)>();
        if (tipo != "") quadros.Add((Lang.T("Tipo"), tipo));
        if (peso != "") quadros.Add((Lang.T("Peso"), peso));
        // Card types get the label "Encaixa em", and everything else gets "Equipa em". For
        // example, a tipo of "Carta" gives ("Encaixa em", onde).
        if (onde != "") quadros.Add((Lang.T(tipo.ToLowerInvariant().Contains("carta") || tipo.ToLowerInvariant().Contains("card") ? "Encaixa em" : "Equipa em"), onde));
        // N0 adds the culture's group separators, for example x1,250.
        if (tem > 0) quadros.Add((Lang.T("Voce tem"), "x" + tem.ToString("N0")));
        foreach (var (chave, valor) in quadros) _ficha.AddChild(Quadrinho(chave, valor));

        _text.Text = UiTheme.Bb(string.Join("\n", desc));
        // Resets the scroll to the top so a new item does not open mid-text.
        _scroll.ScrollVertical = 0;

        if (!Visible)
        {
            var tela = UiTheme.ViewSize(this);
            // A first opening at (0,0) is placed centred minus 120 px, 140 px down. Callers that
            // place the window themselves do so after this.
            if (Position == Vector2.Zero) Position = new Vector2((tela.X - W) / 2 - 120, 140);
            Visible = true;
            EstiloV3.Pulinho(this);
        }
        // Runs on every call, so re-showing an open window also raises it above its siblings.
        MoveToFront();
        QueueRedraw();
    }

    /// <summary>
    /// Runs only while visible. It checks bag ownership and stacks the children vertically every
    /// frame.
    /// </summary>
    public override void _Process(double delta)
    {
        if (!Visible) return;
        // So o dono da bolsa age sobre o item; se o item saiu da bolsa,
        // os botoes somem.
        var deDono = !_alheio && _dropped != null
            && Inventory.Items.ContainsKey(_dropped.Index);
        // Once the item leaves the bag, the window falls back to id-only mode and its buttons are
        // rebuilt.
        if (!deDono && !_alheio && _dropped != null) { _dropped = null; BuildActions(); }  // item acabou
        // Decides whether the bottom reserves room for the button row (46 px) or only a 12 px
        // margin.
        var podeUsar = deDono || PreviaWindow.TemPrevia(ItemId);

        // Worked example for the layout: the name at 36 with a 22 px minimum brings y to 60. One
        // chip row brings it to 86. The scroll sits at 90, and y becomes 268. A 52 px grid brings
        // y to 326, where the footer goes, and then y is 344.
        var y = 36f;
        _nome.Position = new Vector2(168, y);
        _nome.Size = new Vector2(340, 0);
        y += Mathf.Max(22, _nome.GetMinimumSize().Y) + 2;
        _selos.Position = new Vector2(168, y);
        _selos.Size = new Vector2(340, 0);
        if (_selos.GetChildCount() > 0) y += Mathf.Max(20, _selos.GetMinimumSize().Y) + 6;

        _scroll.Position = new Vector2(172, y + 4);
        y += 182;
        _ficha.Position = new Vector2(168, y);
        if (_ficha.GetChildCount() > 0) y += _ficha.GetMinimumSize().Y + 6;
        _id.Position = new Vector2(170, y);
        y += 18;

        // Lower limit that keeps the window tall enough for the art column and the slot row, which
        // starts at y 248.
        var arteY = 281f;                                     // base da arte com a legenda
        var baseY = Mathf.Max(y, arteY);
        // Continuing the example, baseY is max(344, 281) = 344, so a window with buttons is 390 px
        // tall.
        var h = baseY + (podeUsar ? 46 : 12);
        Size = new Vector2(W, h);
        _actions.Size = new Vector2(W - 24, 28);
        _actions.Position = new Vector2(12, baseY + 6);
    }

    public override void _Notification(int what)
    {
        // When the mouse leaves the window, the close X highlight is turned off. Otherwise it
        // would stay lit.
        if (what == (int)NotificationMouseExit && _sobreX)
        { _sobreX = false; QueueRedraw(); }
    }

    public override void _GuiInput(InputEvent e)
    {
        // A left press is checked in order: the close X, then a double click on the art, then the
        // start of a drag on the top 26 px. Every left-button event is consumed.
        if (e is InputEventMouseButton b && b.ButtonIndex == MouseButton.Left)
        {
            if (b.Pressed)
            {
                if (EstiloV3.NoX(b.Position, Size))
                {
                    Visible = false;
                    AcceptEvent();
                    return;
                }
                // duplo clique na arte abre a ilustracao da carta em tamanho grande
                if (b.DoubleClick && new Rect2(_art.Position, _art.Size).HasPoint(b.Position)
                    && Cartas.Ilustracao(ItemId) is { } ilu
                    && ResourceCache.GetTexture(ilu, false) is { } img)
                {
                    CartaWindow.Mostrar(this, _title, img);
                    AcceptEvent();
                    return;
                }
                // Remembers the click point in local coordinates so the window moves without
                // jumping.
                if (b.Position.Y < 26) { _dragging = true; _dragOffset = b.Position; }
            }
            else _dragging = false;
            AcceptEvent();
            return;
        }
        if (e is InputEventMouseMotion motion)
        {
            // Redraws and switches the cursor only when hover over the X actually changes.
            var sobre = EstiloV3.NoX(motion.Position, Size);
            if (sobre != _sobreX)
            {
                _sobreX = sobre;
                MouseDefaultCursorShape = sobre ? CursorShape.PointingHand : CursorShape.Arrow;
                QueueRedraw();
            }
        }
        // enquanto o botao ESQUERDO estiver pressionado a janela acompanha;
        // soltou (mesmo fora da janela), o arrasto acaba.
        if (e is InputEventMouseMotion drag && _dragging)
        {
            // Ends the drag as soon as a motion event arrives without the left button held,
            // because a release outside the window may never reach here.
            if (!(_dragging = ((int)drag.ButtonMask & (int)MouseButtonMask.Left) != 0)) return;
            // Adds the local mouse movement to the position and keeps the whole window on screen.
            Position = (Position + drag.Position - _dragOffset).Clamp(Vector2.Zero, (UiTheme.ViewSize(this) - Size).Max(Vector2.Zero));
            AcceptEvent();
        }
    }

    /// <summary>
    /// Paints the frame and title first, then draws behind the children. The layout rectangles used
    /// here come from _Process.
    /// </summary>
    public override void _Draw()
    {
        EstiloV3.DesenharMoldura(this, Size);
        EstiloV3.DesenharTitulo(this, Size, Lang.T("Descricao do item"), _sobreX);

        // arte: moldura desenhada com degrade, brilho e faixa do tipo
        var a = new Rect2(12, 38, 140, 186);
        // Four blue layers at 6% alpha grow by 6, 4.5, 3 and 1.5 px. Drawing the largest first
        // makes the glow deepen toward the art.
        for (var g = 4; g >= 1; g--)                // brilho suave por trás da arte
            DrawStyleBox(EstiloV3.Caixa(new Color(EstiloV3.Azul, 0.06f), new Color(0, 0, 0, 0), 0, 6 + g), a.Grow(g * 1.5f));
        var pts = EstiloV3.Cantos(a, 6);
        DrawPolygon(pts, EstiloV3.Degrade(pts, a, EstiloV3.C("ffffff"), EstiloV3.C("c9daf3")));
        DrawStyleBox(EstiloV3.Caixa(new Color(0, 0, 0, 0), EstiloV3.C("ffffff"), 1, 6), a);
        if (_tipo != "")
        {
            var f = EstiloV3.F(900);
            // Ribbon width is the text width plus 10, capped at 124 px (the art width minus 16).
            // It is right-aligned 8 px in from the art's edge.
            var w = Mathf.Min(f.GetStringSize(_tipo, fontSize: 10).X + 10, a.Size.X - 16);
            var rot = new Rect2(a.End.X - w - 8, a.Position.Y + 8, w, 16);
            DrawStyleBox(EstiloV3.Caixa(EstiloV3.Azul, default, 0, 3), rot);   // faixinha de rotulo
            DrawString(f, new Vector2(rot.Position.X, rot.Position.Y + 12), _tipo,
                HorizontalAlignment.Center, w, 10, Colors.White);
        }
        // The caption is centred in the art's 140 px width, 14 px below it.
        DrawString(EstiloV3.F(800), new Vector2(a.Position.X, a.End.Y + 14),
            _legenda,
            HorizontalAlignment.Center, 140, 10, EstiloV3.Apagado);

        // caixa de papel em volta da descricao
        DrawStyleBox(EstiloV3.Caixa(EstiloV3.Papel, EstiloV3.Linha, 1, 4),
            new Rect2(_scroll.Position - new Vector2(4, 4), _scroll.Size + new Vector2(8, 8)));

        if (_actions.GetChildCount() > 0)
        {
            // The button strip runs from 6 px above the buttons to the window bottom, with a 1 px
            // line on top.
            var r = new Rect2(5, _actions.Position.Y - 6, Size.X - 10, Size.Y - _actions.Position.Y + 1);
            DrawRect(r, new Color(1, 0.9f, 0.97f, 0.72f), true);
            DrawRect(new Rect2(r.Position, new Vector2(r.Size.X, 1)), EstiloV3.Linha, true);
        }
    }
}
