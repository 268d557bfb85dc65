/*
 * Runs the cash shop window: a tabbed, searchable grid of catalog entries, a cart, the cash
 * balance and a confirmed purchase. Abrir builds one shared instance under the HUD, and Montar
 * creates the banner, tabs, grid and footer. MostrarAba then picks the visible cells and Atualizar
 * redraws the balance, cart totals and button states. The cart is keyed by catalog index and is
 * only turned into item ids by Pedido when sending. Cells are created lazily, and _Process loads
 * their art within a per-frame time budget.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Text;
using Godot;
using EvneVik.Core;
using EvneVik.Data;
using EvneVik.Game;

namespace EvneVik.UI;

public partial class CashShopWindow : ThemedWindow
{
    // Dimensões da janela e da grade de itens.
    private const float W = 716f, H = 548f;
    private const float Margem = 16f;
    /// <summary>
    /// Lado is the grid panel width, and a row of four cells fits in it: 4 × 164 + 3 × 8 = 680.
    /// </summary>
    private const float TamCelula = 164f, AlturaCelula = 118f, EspacoGrade = 8f, Lado = 684f;
    private const int ColunasGrade = 4;

    /// <summary>
    /// Only one shop window exists at a time; Abrir replaces it and Close clears it.
    /// </summary>
    private static CashShopWindow _instance;

    /// <summary>
    /// Cart: catalog index (into _itens) to quantity, always kept between 1 and 99, since Mexer
    /// removes entries that reach zero.
    /// </summary>
    private readonly Dictionary<int, int> _carrinho = new();
    private List<ShopWindow.BuyEntry> _itens;
    /// <summary>
    /// One slot per catalog entry, in the same order as _itens. A slot stays null until its entry
    /// is first shown.
    /// </summary>
    private readonly List<CellView> _celulas = new();
    /// <summary>
    /// Visible cells whose art has not been loaded yet, drained by _Process.
    /// </summary>
    private readonly Queue<CellView> _celulasPorMontar = new();
    private readonly List<(int Aba, Button Botao)> _botoesAba = new();
    /// <summary>
    /// Tab index of each catalog entry, parallel to _itens.
    /// </summary>
    private int[] _abaDoItem;
    private string[] _abas;
    private long _saldo;
    private int _abaAtual = -1;
    private Action<List<(int ItemId, int Qtd)>> _enviar;
    private Action _fechado;
    private Texture2D _moeda;

    private ScrollContainer _rolagem;
    private Control _grade;
    private Label _saldoTxt, _totalTxt;
    private Button _comprar, _limpar;
    private bool _sobreX;
    private LineEdit _busca;
    private bool _confirmando;

    /// <summary>
    /// IsInstanceValid guards against an instance that has already been freed but not yet cleared.
    /// </summary>
    public static bool Aberta => _instance != null && GodotObject.IsInstanceValid(_instance) && _instance.Visible;

    private static Texture2D _bannerCache;
    private static bool _bannerAvaliado;

    public static void Abrir(Node perto, List<ShopWindow.BuyEntry> itens, int[] abaDoItem, string[] abas, long saldo,
                             Texture2D moeda, Action<List<(int ItemId, int Qtd)>> enviar, Action aoFechar)
    {
        // The old window's close callback is dropped first, so replacing the window does not fire
        // the caller's aoFechar for the old one.
        if (_instance != null && GodotObject.IsInstanceValid(_instance)) { _instance._fechado = null; _instance.Close(); }
        var hud = perto.GetTree().Root.FindChild("HudRoot", true, false) as Control;
        // Without a HUD root nothing is shown, but aoFechar is still called so the caller is not
        // left waiting for a close.
        if (hud == null) { aoFechar?.Invoke(); return; }
        var w = new CashShopWindow
        {
            Title = Lang.T("Loja de Cash"), _itens = itens, _abaDoItem = abaDoItem, _abas = abas,
            _saldo = saldo, _moeda = moeda, _enviar = enviar, _fechado = aoFechar,
        };
        _instance = w;
        hud.AddChild(w);
        // Montar must run before Open so the window has its size and children when it is shown.
        w.Montar();
        w.Open();
        EstiloV3.Pulinho(w);
    }

    public static void Fechar()
    {
        if (Aberta) _instance.Close();
    }

    // Textura do banner, carregada sob demanda.
    private static Texture2D Banner()
    {
        // The load is tried only once. If the file fails to load, the flag stays set and later
        // calls return the cached null without retrying.
        if (_bannerAvaliado) return _bannerCache;
        _bannerAvaliado = true;
        var img = new Image();
        if (img.Load(ClientConfig.Fora("assets/interface/valviria_cash_topo.png")) != Error.Ok) return null;
        img.GenerateMipmaps();
        return _bannerCache = ImageTexture.CreateFromImage(img);
    }

    // Atualiza o saldo exibido.
    public static void MudarSaldo(long saldo)
    {
        // Ignored when no window is open, so callers can push balance changes at any time.
        if (!Aberta) return;
        _instance._saldo = saldo;
        _instance.Atualizar();
    }

    public override void Close()
    {
        // The Visible guard makes repeated calls harmless, for example Escape and the X button in
        // the same frame.
        if (!Visible) return;
        base.Close();
        // Cleared only if this is still the current instance, so a replaced window does not clear
        // its successor.
        if (_instance == this) _instance = null;
        var f = _fechado;
        // The callback is cleared before it is invoked, so a re-entrant Close can never run it
        // twice.
        _fechado = null;
        f?.Invoke();
        QueueFree();
    }

    public override void _UnhandledKeyInput(InputEvent e)
    {
        if (!Visible) return;
        if (e is InputEventKey k && k.Pressed && k.Keycode == Key.Escape)
        {
            Close();
            GetViewport().SetInputAsHandled();
        }
    }

    public override void _Draw()
    {
        EstiloV3.DesenharMoldura(this, Size);
        EstiloV3.DesenharTitulo(this, Size, Lang.T("Loja de Cash"), _sobreX);
        // rodapé interno com a busca, o total e os botoes
        var rRod = new Rect2(5, 488, 706, 55);
        DrawRect(rRod, EstiloV3.C("fff0f5"));
        DrawRect(new Rect2(rRod.Position, new Vector2(rRod.Size.X, 1)), EstiloV3.Linha);
    }

    public override void _GuiInput(InputEvent e)
    {
        if (e is InputEventMouseButton mb && mb.Pressed && mb.ButtonIndex == MouseButton.Left
            && EstiloV3.NoX(mb.Position, Size)) { Close(); AcceptEvent(); return; }
        if (e is InputEventMouseMotion mm)
        {
            bool sobre = EstiloV3.NoX(mm.Position, Size);
            // Redraws only when the hover state of the X changes, not on every mouse move.
            if (sobre != _sobreX) { _sobreX = sobre; MouseDefaultCursorShape = sobre ? CursorShape.PointingHand : CursorShape.Arrow; QueueRedraw(); }
        }
        base._GuiInput(e);
    }

    public override void _Notification(int what)
    {
        // Resets the X hover when the mouse leaves the window, since no motion event arrives after
        // that.
        if (what == (int)NotificationMouseExit && _sobreX) { _sobreX = false; QueueRedraw(); }
    }

    // Botoes do cash-shop: sem padding interno, o texto fica no centro do proprio botao.
    private static void SemMargem(Button b)
    {
        // Only StyleBoxFlat boxes are changed; any other stylebox type keeps its margins.
        foreach (string nome in new[] { "normal", "hover", "pressed", "disabled" })
            if (b.GetThemeStylebox(nome) is StyleBoxFlat f)
                f.ContentMarginLeft = f.ContentMarginRight = f.ContentMarginTop = f.ContentMarginBottom = 0;
    }

    private void Montar()
    {
        Size = new Vector2(W, H);

        float faixaTop = 26;
        // The banner strip sits at y 36 (26 + 10), 684 px wide and 46 px tall. The balance
        // elements below are placed relative to it.
        var rFaixa = new Rect2(16, faixaTop + 10, 684, 46);
        var banner = Banner();
        if (banner != null)
            AddChild(new TextureRect
            {
                Texture = banner,
                ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
                StretchMode = TextureRect.StretchModeEnum.Scale,
                Position = rFaixa.Position,
                Size = rFaixa.Size,
                TextureFilter = CanvasItem.TextureFilterEnum.LinearWithMipmaps,
                MouseFilter = MouseFilterEnum.Ignore,
            });
        else
        {
            // Fallback when the banner image fails to load: a styled panel with the title drawn as
            // text.
            var pFaixa = new Panel
            {
                Position = rFaixa.Position,
                Size = rFaixa.Size,
                MouseFilter = MouseFilterEnum.Ignore,
            };
            var caixa = EstiloV3.Caixa(EstiloV3.C("2a1422"), EstiloV3.C("f6dbe5"), 1, 6);
            caixa.ShadowColor = EstiloV3.C("f6dbe5");
            caixa.ShadowSize = 1;
            caixa.ShadowOffset = new Vector2(0, 2);
            pFaixa.AddThemeStyleboxOverride("panel", caixa);
            AddChild(pFaixa);
            var t = MakeLabel("Valviria Cash", 21, true, EstiloV3.C("c2557a"));
            t.AddThemeFontOverride("font", EstiloV3.F(900, true));
            t.AutoTranslateMode = AutoTranslateModeEnum.Disabled;
            t.Position = new Vector2(30, faixaTop + 18);
            t.Size = new Vector2(320, 28);
            AddChild(t);
        }

        // Balance anchors at fixed fractions of the strip width, e.g. 16 + 684 × 966 / 1292 ≈
        // 527.4 for the coin icon.
        float cxAtual = rFaixa.Position.X + rFaixa.Size.X * 966f / 1292f;
        float cxOutra = rFaixa.Position.X + rFaixa.Size.X * 1280f / 1292f;
        var cifra = new TextureRect
        {
            Texture = _moeda,
            Position = new Vector2(cxAtual + 10, faixaTop + 18),
            Size = new Vector2(30, 30),
            ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
            StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered,
            TextureFilter = CanvasItem.TextureFilterEnum.Linear,
            MouseFilter = MouseFilterEnum.Ignore,
        };
        AddChild(cifra);
        // A second Banner() call here only reads the cached result and picks a text colour for the
        // banner or the fallback panel.
        _saldoTxt = MakeLabel("", 17, true, Banner() != null ? new Color("#2a3f8f") : EstiloV3.Marinho);
        _saldoTxt.AddThemeFontOverride("font", EstiloV3.F(900));
        _saldoTxt.Position = new Vector2(cxAtual + 44, faixaTop + 20);
        _saldoTxt.Size = new Vector2(cxOutra - cxAtual - 56, 26);
        _saldoTxt.HorizontalAlignment = HorizontalAlignment.Right;
        _saldoTxt.AutoTranslateMode = AutoTranslateModeEnum.Disabled;
        AddChild(_saldoTxt);

        // Abas das categorias, a aba 2 primeiro. Esconde as que nao tem item.
        float ax = Margem, ay = faixaTop + 66;
        // Tab 2 comes first, then every other tab in index order.
        var ordem = Enumerable.Concat(
            new[] { 2 },
            Enumerable.Range(0, _abas.Length).Where(i => i != 2));
        foreach (var i in ordem)
        {
            // Skips index 2 when there are fewer than three tabs, and skips any tab no catalog
            // entry belongs to.
            if (i >= _abas.Length || System.Array.IndexOf(_abaDoItem, i) < 0) continue;
            int aba = i;
            var b = new Button { Text = Lang.T(_abas[i]), ToggleMode = true, FocusMode = FocusModeEnum.None };
            EstiloV3.Aba(b);
            b.Position = new Vector2(ax, ay);
            // Width is the label's text width plus 30 px of padding, never under 84 px. The x
            // position advances by the width plus a 6 px gap.
            b.Size = new Vector2(Mathf.Max(84, EstiloV3.F(800).GetStringSize(b.Text, HorizontalAlignment.Left, -1, 12).X + 30), 28);
            b.Pressed += () =>
            {
                // Signals are blocked while the search is cleared, so TextChanged does not run an
                // extra MostrarAba before the one below.
                _busca?.SetBlockSignals(true);
                _busca?.Clear();
                _busca?.SetBlockSignals(false);
                MostrarAba(aba);
            };
            AddChild(b);
            _botoesAba.Add((i, b));
            ax += b.Size.X + 6;
            if (_abaAtual < 0) _abaAtual = i;
        }

        // Grade de itens logo abaixo das abas.
        float gy = ay + 36, gh = H - gy - 64;
        var painel = new Panel { Position = new Vector2(Margem, gy), Size = new Vector2(Lado, gh), MouseFilter = MouseFilterEnum.Ignore };
        painel.AddThemeStyleboxOverride("panel", EstiloV3.Caixa(EstiloV3.C("fff3f8"), EstiloV3.Linha, 1, 3));
        AddChild(painel);
        _rolagem = new ScrollContainer { Position = new Vector2(22, gy + 6), Size = new Vector2(Lado - 12, gh - 12), HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled };
        AddChild(_rolagem);
        _grade = new Control { MouseFilter = MouseFilterEnum.Pass };
        _rolagem.AddChild(_grade);
        // Creates one empty slot per catalog entry. MostrarAba depends on this to index cells by
        // catalog position.
        for (int i = 0; i < _itens.Count; i++) _celulas.Add(null);

        // busca por nome (ignora acento e caixa) e rodape com o carrinho + compra
        float yBtn = H - 50;
        _busca = new LineEdit { PlaceholderText = Lang.T("Buscar item..."), Position = new Vector2(Margem, yBtn + 2), Size = new Vector2(190, 28), ClearButtonEnabled = true };
        EstiloV3.Campo(_busca);
        // Any search edit reruns the current tab's filter; a non-empty query searches the whole
        // catalog instead.
        _busca.TextChanged += _ => MostrarAba(_abaAtual);
        AddChild(_busca);
        _totalTxt = MakeLabel("", 12);
        _totalTxt.Position = new Vector2(214, yBtn);
        _totalTxt.Size = new Vector2(208, 32);
        _totalTxt.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        _totalTxt.VerticalAlignment = VerticalAlignment.Center;
        _totalTxt.AutoTranslateMode = AutoTranslateModeEnum.Disabled;
        AddChild(_totalTxt);
        _limpar = UiTheme.Button("Limpar", () => { _carrinho.Clear(); Atualizar(); });
        EstiloV3.Botao(_limpar, false, 12);
        _limpar.Position = new Vector2(430, yBtn);
        _limpar.Size = new Vector2(90, 32);
        AddChild(_limpar);
        _comprar = new Button { Text = Lang.T("Comprar") };
        _comprar.MouseDefaultCursorShape = CursorShape.PointingHand;
        _comprar.FocusMode = FocusModeEnum.None;
        EstiloV3.Botao(_comprar, true, 14); _comprar.Position = new Vector2(530, yBtn); _comprar.Size = new Vector2(170, 32);
        _comprar.Pressed += Comprar;
        AddChild(_comprar);

        // The first created tab button (tab 2 if it has items) opens first. With no buttons,
        // _abaAtual stays -1.
        if (_botoesAba.Count > 0) _abaAtual = _botoesAba[0].Aba;
        if (TesteAba >= 0) _abaAtual = TesteAba;   // depuracao de visual: abre direto nesta aba
        MostrarAba(_abaAtual);

        // Depuracao de visual: poe itens no carrinho e, no modo 2, abre a confirmacao.
        if (Teste > 0)
        {
            int modo = Teste;
            // Reset at once, so the debug cart only fills for the first window opened after Teste
            // is set.
            Teste = 0;
            GetTree().CreateTimer(1.0).Timeout += () =>
            {
                Mexer(0, 2);
                if (_itens.Count > 2) Mexer(2, 1);
            };
            // At 2 s the cart from the 1 s timer is already filled, so Comprar gets past its
            // empty-cart check and opens the dialog.
            if (modo == 2) GetTree().CreateTimer(2.0).Timeout += Comprar;   // ja com a confirmacao aberta
        }
    }

    // remove acentos e normaliza caixa para a busca
    private static string SemAcento(string t)
    {
        var sb = new StringBuilder();
        // FormD splits accented letters into base letter plus combining mark. Dropping
        // NonSpacingMark chars and lowercasing turns "Ação" into "acao".
        string fd = t.Normalize(NormalizationForm.FormD);
        for (int i = 0; i < fd.Length; i++)
        {
            char c = fd[i];
            if (CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark)
                sb.Append(char.ToLowerInvariant(c));
        }
        return sb.ToString();
    }

    private void MostrarAba(int aba)
    {
        _abaAtual = aba;
        // While searching, no tab button is shown as pressed because results come from every tab.
        bool busca = (_busca?.Text.Trim().Length ?? 0) > 0;
        foreach (var (a, b) in _botoesAba) b.SetPressedNoSignal(!busca && a == aba);
        int n = 0;
        // Reaproveita os controles por indice do catalogo: evita recriar as celulas a cada troca de aba.
        _celulasPorMontar.Clear();
        string q = SemAcento(_busca?.Text.Trim() ?? "");
        var jaNaGrade = new HashSet<int>();
        for (int i = 0; i < _celulas.Count; i++)
        {
            // With no query, an entry shows if it belongs to the tab. With a query, it shows if
            // its accent-free name contains the query and its item id is not already on the grid.
            // Because && short-circuits, only matching ids are recorded.
            bool mostrar = q.Length == 0
                ? _abaDoItem[i] == aba
                : SemAcento(ItemDb.DisplayName(_itens[i].ItemId, true)).Contains(q) && jaNaGrade.Add(_itens[i].ItemId);
            if (_celulas[i] == null)
            {
                // Hidden entries never get a cell, so a tab's cells are first built when it is
                // first shown.
                if (!mostrar) continue;
                int idx = i;
                // Clique esquerdo poe 1 no carrinho; o direito mostra a informacao do item.
                var c = new CellView { It = _itens[i], Moeda = _moeda, Size = new Vector2(TamCelula, AlturaCelula), MostrarQtd = x => Mexer(idx, x) };
                _grade.AddChild(c);
                c.Montar();
                _celulas[i] = c;
            }
            var cell = _celulas[i];
            cell.Visible = mostrar;
            if (!mostrar) continue;
            // 4 colunas fixas, alinhadas a esquerda
            cell.Position = new Vector2(n % ColunasGrade * (TamCelula + EspacoGrade), n / ColunasGrade * (AlturaCelula + EspacoGrade));
            if (!cell.ArtePronta) _celulasPorMontar.Enqueue(cell);
            n++;
        }
        // Ceiling division, e.g. 9 cells give 3 rows and a minimum height of 3 × 126 = 378. At
        // least one row is kept so the height is never zero.
        int linhas = (n + ColunasGrade - 1) / ColunasGrade;
        _grade.CustomMinimumSize = new Vector2(Lado - 4, Mathf.Max(1, linhas) * (AlturaCelula + EspacoGrade));
        // Each filter change scrolls back to the top, and Atualizar refreshes the quantity badges
        // of the cells.
        _rolagem.ScrollVertical = 0;
        Atualizar();
    }

    // Carrega a arte de poucas celulas por frame para a grade nao ser montada toda de uma vez.
    public override void _Process(double delta)
    {
        if (_celulasPorMontar.Count == 0) return;
        var cronometro = Stopwatch.StartNew();
        // Loads art until 6 ms have passed in this frame and resumes next frame. At least one cell
        // is loaded per frame while any remain.
        while (_celulasPorMontar.Count > 0 && cronometro.Elapsed.TotalMilliseconds < 6)
        {
            var cell = _celulasPorMontar.Dequeue();
            // Cells freed while still queued are skipped.
            if (GodotObject.IsInstanceValid(cell)) cell.CarregarArte();
        }
    }

    private void Mexer(int indice, int delta)
    {
        // Clamped to 0–99: adding to 99 stays 99, and removing from 1 reaches 0, which drops the
        // entry so the cart holds no zero counts.
        int quantidade = Math.Clamp(_carrinho.GetValueOrDefault(indice) + delta, 0, 99);
        if (quantidade == 0) _carrinho.Remove(indice);
        else _carrinho[indice] = quantidade;
        Atualizar();
    }

    private long Total()
    {
        long t = 0;
        // The cast makes each product 64-bit before it is summed.
        foreach (var (indice, n) in _carrinho) t += (long)_itens[indice].Price * n;
        return t;
    }

    private void Atualizar()
    {
        _saldoTxt.Text = _saldo.ToString("N0") + " cash";
        for (int i = 0; i < _celulas.Count; i++)
            _celulas[i]?.MostrarQuantidade(_carrinho.GetValueOrDefault(i));
        long total = Total();
        int itens = 0;
        foreach (var n in _carrinho.Values) itens += n;
        // Buying is blocked and the shortfall is shown whenever the total exceeds the balance,
        // e.g. total 1,200 with balance 1,000 shows "faltam 200".
        bool semSaldo = total > _saldo;
        _totalTxt.Text = itens == 0 ? Lang.T("Clique num item para por no carrinho.")
            : semSaldo ? Lang.F("Total: {0} cash - faltam {1}", total.ToString("N0"), (total - _saldo).ToString("N0"))
            : Lang.F("Total: {0} cash ({1} item(ns)) - sobram {2}", total.ToString("N0"), itens, (_saldo - total).ToString("N0"));
        _totalTxt.AddThemeColorOverride("font_color", semSaldo ? UiTheme.Red : itens == 0 ? UiTheme.TextDim : UiTheme.Text);
        _comprar.Disabled = itens == 0 | semSaldo;
        // Limpar appears only while the cart holds something.
        _limpar.Visible = itens > 0;
    }

    // Confirma itens + total ANTES de enviar.
    private void Comprar()
    {
        // _confirmando stops a second dialog while one is already open.
        if (_carrinho.Count == 0 || Total() > _saldo || _confirmando) return;
        var pedido = Pedido();
        var sb = new StringBuilder();
        int n = 0;
        foreach (var (itemId, q) in pedido)
            if (++n > 6) { sb.Append(Lang.F("... e mais {0} item(ns)", pedido.Count - 6)).Append('\n'); break; }
            else sb.Append(q).Append("x ").Append(ItemDb.DisplayName(itemId, true)).Append('\n');
        long total = Total();
        _confirmando = true;
        ConfirmDialog.Ask(Lang.T("Confirmar compra"), sb + Lang.F("Total: {0} cash (sobram {1}). Confirmar a compra?",
            total.ToString("N0"), (_saldo - total).ToString("N0")), Lang.T("Comprar"), Lang.T("Cancelar"),
            res => { _confirmando = false; if (res) Enviar(); });
    }

    // Pedido final: quantidades por item, somando entradas do catalogo que tenham o mesmo
    // item id.
    private Dictionary<int, int> Pedido()
    {
        var pedido = new Dictionary<int, int>();
        foreach (var (indice, q) in _carrinho)
        {
            // Entries sharing an item id are merged: indices 0 and 3 both holding item 500 with 2
            // and 1 become {500: 3}.
            int id = _itens[indice].ItemId;
            pedido[id] = pedido.GetValueOrDefault(id) + q;
        }
        return pedido;
    }

    private void Enviar()
    {
        // Checks again after the dialog because the window may have been freed, or the cart or
        // balance changed, while it was open.
        if (!GodotObject.IsInstanceValid(this) || _carrinho.Count == 0 || Total() > _saldo) return;
        var pedido = new List<(int, int)>();
        foreach (var (id, q) in Pedido())
            pedido.Add((id, q));
        // The cart is emptied before the callback, so the order is sent once and the window shows
        // an empty cart at once.
        _carrinho.Clear();
        Atualizar();
        _enviar?.Invoke(pedido);
    }

    /// <summary>
    /// Debug hooks: Teste 1 fills the cart on open, 2 also opens the confirmation. TesteAba ≥ 0
    /// forces the starting tab.
    /// </summary>
    public static int Teste = 0;
    public static int TesteAba = -1;
}

// Item da grade da loja.
public partial class CashShopWindow
{
    private partial class CellView : Control
    {
        /// <summary>
        /// Catalog entry shown by this cell, set before Montar is called.
        /// </summary>
        public ShopWindow.BuyEntry It;
        public Texture2D Moeda;
        /// <summary>
        /// Receives +1 or −1 from the buttons and a left click; the window wires it to Mexer.
        /// </summary>
        public Action<int> MostrarQtd;
        private int _qtd;
        private bool _hover, _comArte;
        private TextureRect _icone;
        private Label _qtdTxt;
        private Button _menos;

        public bool ArtePronta { get; private set; }

        /// <summary>
        /// Needs Size set first, since the price, buttons and quantity positions are measured from
        /// it. The final MostrarQuantidade(0) needs _qtdTxt and _menos to exist already.
        /// </summary>
        public void Montar()
        {
            MouseFilter = MouseFilterEnum.Stop;
            MouseDefaultCursorShape = CursorShape.PointingHand;
            // A non-empty tooltip text is needed for Godot to ask _MakeCustomTooltip for the item
            // tooltip.
            TooltipText = " ";
            _icone = new TextureRect
            {
                ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
                Position = new Vector2(11, 11),
                Size = new Vector2(50, 50),
                StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered,
                MouseFilter = MouseFilterEnum.Ignore,
            };
            AddChild(_icone);
            var nome = MakeLabel(ItemDb.DisplayName(It.ItemId, true), 12, true, EstiloV3.Tinta);
            nome.AddThemeFontOverride("font", EstiloV3.F(800));
            nome.AutowrapMode = TextServer.AutowrapMode.WordSmart;
            nome.ClipText = true;
            nome.Position = new Vector2(70, 10);
            nome.Size = new Vector2(Size.X - 78, 52);
            nome.MaxLinesVisible = 3;
            nome.TextOverrunBehavior = TextServer.OverrunBehavior.TrimEllipsis;
            nome.VerticalAlignment = VerticalAlignment.Center;
            nome.AutoTranslateMode = AutoTranslateModeEnum.Disabled;
            AddChild(nome);
            var cifra = new TextureRect
            {
                Texture = Moeda,
                ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
                StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered,
                TextureFilter = CanvasItem.TextureFilterEnum.Linear,
                MouseFilter = MouseFilterEnum.Ignore,
                Position = new Vector2(10, Size.Y - 35),
                Size = new Vector2(20, 20),
            };
            AddChild(cifra);
            var cash = MakeLabel(It.Price.ToString("N0"), 14, true, EstiloV3.Marinho);
            cash.AddThemeFontOverride("font", EstiloV3.F(900));
            cash.Position = new Vector2(34, Size.Y - 37);
            cash.Size = new Vector2(70, 22);
            cash.AutoTranslateMode = AutoTranslateModeEnum.Disabled;
            AddChild(cash);
            // The minus button is kept so MostrarQuantidade can hide it when the count is zero;
            // the plus button is always visible.
            _menos = Botaozinho("-", -1, Size.X - 92);
            _qtdTxt = MakeLabel("", 13, true, EstiloV3.Tinta);
            _qtdTxt.AddThemeFontOverride("font", EstiloV3.F(900));
            _qtdTxt.Position = new Vector2(Size.X - 64, Size.Y - 34);
            _qtdTxt.Size = new Vector2(26, 22);
            _qtdTxt.HorizontalAlignment = HorizontalAlignment.Center;
            _qtdTxt.AutoTranslateMode = AutoTranslateModeEnum.Disabled;
            AddChild(_qtdTxt);
            Botaozinho("+", 1, Size.X - 36);
            MouseEntered += () => { _hover = true; QueueRedraw(); };
            MouseExited += () => { _hover = false; QueueRedraw(); };
            MostrarQuantidade(0);
        }

        // Arte do item: carrega sob demanda quando a celula visivel entra na montagem em fila.
        public void CarregarArte()
        {
            if (ArtePronta) return;
            // Marked first, so a cell queued twice loads its art only once.
            ArtePronta = true;
            var arte = ItemDb.Arte(It.ItemId);
            _comArte = arte != null;
            // Falls back to the item icon with nearest filtering when there is no art; _comArte
            // also picks the frame drawn in _Draw.
            _icone.Texture = arte ?? ItemDb.Icon(It.ItemId, true);
            _icone.TextureFilter = _comArte ? CanvasItem.TextureFilterEnum.LinearWithMipmaps : CanvasItem.TextureFilterEnum.Nearest;
            QueueRedraw();
        }

        // Botoes do card: sem padding interno, o "+"/"-" fica certo no centro.
        private Button Botaozinho(string texto, int delta, float x)
        {
            var b = new Button { Text = texto, FocusMode = FocusModeEnum.None, MouseDefaultCursorShape = CursorShape.PointingHand };
            EstiloV3.Botao(b, delta > 0, 14); CashShopWindow.SemMargem(b);
            b.Pressed += () => MostrarQtd?.Invoke(delta);
            b.Position = new Vector2(x, Size.Y - 36);
            b.Size = new Vector2(26, 26);
            AddChild(b);
            return b;
        }

        public void MostrarQuantidade(int q)
        {
            _qtd = q;
            // Zero shows no number and hides the minus button.
            _qtdTxt.Text = q > 0 ? q.ToString() : "";
            _menos.Visible = q > 0;
            QueueRedraw();
        }

        public override void _GuiInput(InputEvent e)
        {
            // Esquerdo adiciona 1; direito abre a informacao do item.
            if (e is not InputEventMouseButton mb || !mb.Pressed) return;
            // Left click adds one through the same path as the plus button; AcceptEvent keeps the
            // click from reaching the grid.
            if (mb.ButtonIndex == MouseButton.Left) { MostrarQtd?.Invoke(1); AcceptEvent(); }
            else if (mb.ButtonIndex == MouseButton.Right)
            {
                InventoryWindow.ShowInfo?.Invoke(It.ItemId, null);
                AcceptEvent();
            }
        }

        public override Control _MakeCustomTooltip(string forText) => InventoryWindow.MakeItemTooltip(It.ItemId);

        public override void _Draw()
        {
            // Draws a soft shadow offset by (1, 2), then the card. Cards with items in the cart
            // use a dark fill and a 2 px blue border, hovered cards a light fill.
            var r = new Rect2(Vector2.Zero, Size);
            bool colocado = _qtd > 0;
            DrawStyleBox(EstiloV3.Caixa(new Color(0, 0, 0, UiTheme.Escuro ? 0.25f : 0.06f), new Color(0, 0, 0, 0), 0, 4), new Rect2(1, 2, Size.X - 1, Size.Y));
            DrawStyleBox(EstiloV3.Caixa(colocado ? EstiloV3.C("233342") :
                _hover ? EstiloV3.C("f4f8fe") : EstiloV3.Papel,
                colocado ? EstiloV3.Azul : (_hover ? EstiloV3.Marinho : EstiloV3.Linha), colocado ? 2 : 1, 4), r);
            // arte do item: caixa clara arredondada
            var ic = new Rect2(8, 8, 56, 56);
            // Art gets a flat rounded frame; a plain icon gets a gradient polygon and a border
            // that darkens on hover or when in the cart.
            if (_comArte)
                DrawStyleBox(EstiloV3.Caixa(ItemDb.FundoDaArte, EstiloV3.C("c6d6ee"), 1, 3), ic);
            else
            {
                var poly = EstiloV3.Cantos(ic, 3f);
                DrawPolygon(poly, EstiloV3.Degrade(poly, ic, EstiloV3.C("f7faff"), EstiloV3.C("d9e5f7")));
                DrawStyleBox(EstiloV3.Caixa(new Color(0, 0, 0, 0), _hover || colocado ? EstiloV3.C("5b9ad5") : EstiloV3.C("8fb6e4"), 1, 3), ic);
            }
            // Separator 44 px above the bottom, between the name area and the price and button
            // row.
            DrawLine(new Vector2(10, Size.Y - 44), new Vector2(Size.X - 10, Size.Y - 44), EstiloV3.Linha);
        }
    }
}
