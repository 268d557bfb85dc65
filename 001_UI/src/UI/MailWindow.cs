/*
 * Mail window: a 400×560 themed window with a header, three tabs that split the inbox by
 * MailEntry.Tab, a search field, a scrolling list of cards and a fixed bottom bar. A sheet slides
 * over the list to read one mail or to write one. Actions go to the Mail hub through nullable
 * delegates such as Refresh, RequestRead, TakeZeny and Send, and the window reads the hub's Inbox
 * and write state directly. Hub events are subscribed in _Ready and removed in _ExitTree; each
 * Changed rebuilds the list and refreshes an open reading page. Sending needs a verified
 * recipient, bulk actions are spread over timers, and items are attached by dropping them from the
 * inventory while writing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Godot;
using EvneVik.Core;
using EvneVik.Data;
using EvneVik.Game;

namespace EvneVik.UI;

/// <summary>Janela de correio: abas Personagem/Conta/Devolvidos com busca, Limpar lidos e Pegar tudo;
/// folha deslizante de leitura (anexos e zeny com pegar/apagar e a faixa do "Logue e Ganhe") e de
/// escrita (destinatário verificado, zeny e itens arrastados do inventário).</summary>
public partial class MailWindow : ThemedWindow
{
    /// <summary>
    /// Window width and height; most positions below are derived from them.
    /// </summary>
    const float JX = 400f;
    const float JH = 560f;
    const float FOLHA_W = 200f;
    /// <summary>
    /// Index into TabNomes, compared against each MailEntry.Tab.
    /// </summary>
    int _tab = 0; //0 Personagem, 1 Conta, 2 Devolvidos
    static readonly string[] TabNomes = { "Personagem", "Conta", "Devolvidos" };
    /// <summary>
    /// Trimmed search text; when empty, every mail of the tab is listed.
    /// </summary>
    string _busca = "";
    /// <summary>
    /// Current x and width of the active-tab underline, eased in _Process and drawn in _Draw.
    /// </summary>
    float _abaX, _abaW;
    /// <summary>
    /// Whether the pointer is over the close X, kept so cursor changes and redraws happen only when
    /// that changes.
    /// </summary>
    bool _sobreX;
    LineEdit _campoBusca;
    ScrollContainer _rolagem;
    VBoxContainer _list;
    EstiloV3.Pilula _limpar, _pegarTudo;
    /// <summary>
    /// List area, which is also the sheet's open position and size.
    /// </summary>
    Rect2 _pilha;
    /// <summary>
    /// Slide tween of the sheet; it is killed before a new one starts so two slides never move the
    /// sheet at once.
    /// </summary>
    FolhaView _folha; Control _leitura, _escrita; Tween _desliza;
    Label _rTitulo, _rMeta; VBoxContainer _rCorpo; EstiloV3.Pilula _rApagar, _rPegar;
    // escrita
    LineEdit _to, _subject;
    TextEdit _text;
    SpinBox _zeny;
    Label _toStatus;
    HBoxContainer _attachBox;

    public override void _Ready()
    {
        base._Ready();
        Title = "";
        Size = new Vector2(JX, JH);
        // Header buttons 28 px wide, placed 30 px apart from the right.
        AddChild(new Iconezinho { Tipo = Iconezinho.Icone.Atualizar, Position = new Vector2(JX - 96, 12), Size = new Vector2(28, 28),
            TooltipText = Lang.T("Atualizar"), Acao = () => EvneVik.Game.Mail.Refresh?.Invoke() });
        AddChild(new Iconezinho { Tipo = Iconezinho.Icone.Escrever, Position = new Vector2(JX - 66, 12), Size = new Vector2(28, 28),
            TooltipText = Lang.T("Escrever"), Acao = () => Compose("") });
        // campo de busca: filtra a lista por título ou remetente; a lupinha só põe o foco nele
        _campoBusca = new LineEdit { PlaceholderText = Lang.T("Titulo ou remetente"), Position = new Vector2(17, 66),
            Size = new Vector2(JX - 68, 28), ClearButtonEnabled = true };
        // Every edit of the search field rebuilds the list with the new filter.
        EstiloCampo(_campoBusca); _campoBusca.TextChanged += t => { _busca = t.Trim(); RebuildList(); };
        AddChild(_campoBusca);
        AddChild(new Iconezinho { Tipo = Iconezinho.Icone.Lupa, Quadrado = true, Position = new Vector2(JX - 45, 66),
            Size = new Vector2(28, 28), Acao = () => _campoBusca.GrabFocus() });
        // página: área da lista abaixo das abas
        _pilha = new Rect2(6, 131, JX - 12, JH - 131 - 6);
        // lista com rolagem interna
        _rolagem = new ScrollContainer { Position = _pilha.Position, Size = new Vector2(_pilha.Size.X, _pilha.Size.Y - 46),
            HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled };
        // _pilha is (6, 131) sized 388×423; the scroll area leaves the bottom 46 px for the bar,
        // so it is 377 px tall.
        AddChild(_rolagem);
        _list = new VBoxContainer { CustomMinimumSize = new Vector2(_pilha.Size.X - 2, 0) };
        _list.AddThemeConstantOverride("separation", 0);
        _rolagem.AddChild(_list);
        // barra de baixo FIXA fora da rolagem
        float by = _pilha.End.Y - 46;
        // The bar's top is _pilha.End.Y - 46 = 554 - 46 = 508, and its buttons sit 10 to 12 px
        // below it.
        _limpar = new EstiloV3.Pilula { Texto = Lang.T("Limpar lidos"), Position = new Vector2(16, by + 10),
            Size = new Vector2(104, 27), Apertou = LimparLidos, TooltipText = Lang.T("Apaga os correios lidos que nao tem mais itens nem zeny") };
        AddChild(_limpar);
        _pegarTudo = new EstiloV3.Pilula { Rosa = true, Texto = Lang.T("Pegar tudo"), Position = new Vector2(126, by + 10), Size = new Vector2(122, 27), Apertou = PegarTudo };
        AddChild(_pegarTudo);
        AddChild(new Iconezinho { Tipo = Iconezinho.Icone.Anterior, Redondo = true, Position = new Vector2(JX - 64, by + 12),
            Size = new Vector2(22, 22), TooltipText = Lang.T("Pagina anterior"), Acao = () => RolarPagina(-1) });
        AddChild(new Iconezinho { Tipo = Iconezinho.Icone.Proxima, Redondo = true, Position = new Vector2(JX - 38, by + 12),
            Size = new Vector2(22, 22), TooltipText = Lang.T("Proxima pagina"), Acao = () => RolarPagina(1) });
        // a folha que desliza por cima da lista (leitura e escrita), começa fora, à direita
        _folha = new FolhaView { Position = _pilha.Position + new Vector2(_pilha.Size.X + 8, 0),
            Size = _pilha.Size, ClipContents = false, Visible = false, MouseFilter = MouseFilterEnum.Stop };
        AddChild(_folha);
        // Both pages are added as children of _folha, so they must be built after it exists.
        BuildRead(); BuildWrite();
        // a barra da aba começa repousada na aba de Personagem
        var rs = TabRect(0);
        // The underline starts at tab 0's left edge and full width, so the first _Process eases it
        // to its text-sized target.
        _abaX = rs.Position.X; _abaW = rs.Size.X;
        // Each handler added here is removed in _ExitTree, so the hub never calls into a window
        // that has left the tree.
        EvneVik.Game.Mail.Changed += RebuildList;
        EvneVik.Game.Mail.Read += OnRead;
        EvneVik.Game.Mail.WriteChanged += RebuildAttach;
        EvneVik.Game.Mail.WriteReady += OnReceiver;
        EvneVik.Game.Mail.SendResult += OnSent;
    }

    public override void _ExitTree()
    {
        EvneVik.Game.Mail.Changed -= RebuildList;
        EvneVik.Game.Mail.Read -= OnRead;
        EvneVik.Game.Mail.WriteChanged -= RebuildAttach;
        EvneVik.Game.Mail.WriteReady -= OnReceiver;
        EvneVik.Game.Mail.SendResult -= OnSent;
    }

    static void EstiloCampo(LineEdit e)
    {
        // Normal and read-only states share the gray border and focus uses Azul; every state gets
        // 7 px left and 4 px right padding.
        foreach (var (st, cor) in new[] { ("normal", EstiloV3.C("d9e5ee")), ("focus", EstiloV3.Azul), ("read_only", EstiloV3.C("d9e5ee")) })
        {
            var s = EstiloV3.Caixa(EstiloV3.Papel, cor, 1, 2);
            s.ContentMarginLeft = 7; s.ContentMarginRight = 4;
            e.AddThemeStyleboxOverride(st, s);
        }
        e.AddThemeFontOverride("font", EstiloV3.F(700)); e.AddThemeFontSizeOverride("font_size", 12);
        e.AddThemeColorOverride("font_color", EstiloV3.Tinta); e.AddThemeColorOverride("font_placeholder_color", EstiloV3.C("b2c0ce"));
        e.AddThemeColorOverride("caret_color", EstiloV3.Azul);
    }

    static Label Texto(string t, int tam, int peso, Color cor)
    {
        // Auto-translation is off because callers already pass text through Lang; the label
        // ignores the mouse unless a caller changes MouseFilter.
        var l = new Label { Text = t, MouseFilter = MouseFilterEnum.Ignore, AutoTranslateMode = AutoTranslateModeEnum.Disabled };
        l.AddThemeFontOverride("font", EstiloV3.F(peso));
        l.AddThemeFontSizeOverride("font_size", tam);
        l.AddThemeColorOverride("font_color", cor);
        return l;
    }

    /// <summary>
    /// Adds a "Back" label that reacts to the left-button press, turns pink on hover and calls
    /// acao.
    /// </summary>
    Label VoltarLink(Control pai, Action acao)
    {
        var v = Texto("‹ " + Lang.T("Voltar"), 12, 900, EstiloV3.Azul);
        v.Position = new Vector2(12, 7); v.Size = new Vector2(80, 18); v.MouseFilter = MouseFilterEnum.Stop;
        v.MouseDefaultCursorShape = CursorShape.PointingHand;
        v.MouseEntered += () => v.AddThemeColorOverride("font_color", EstiloV3.Rosa);
        v.MouseExited += () => v.AddThemeColorOverride("font_color", EstiloV3.Azul);
        v.GuiInput += e => { if (e is InputEventMouseButton mb && mb.Pressed && mb.ButtonIndex == MouseButton.Left) acao(); };
        pai.AddChild(v);
        return v;
    }

    /// <summary>As duas metades (deslizadas) da página, sem o cabeçalho.</summary>
    void BuildRead()
    {
        // Layout of the reading page: title at y 26, meta line at 48, dashed rule at 70, scrolling
        // body from 76 down to 50 px above the bottom, and the 46 px button bar at the bottom.
        float w = _pilha.Size.X, h = _pilha.Size.Y;
        _leitura = new Control { Size = _pilha.Size, MouseFilter = MouseFilterEnum.Pass }; _folha.AddChild(_leitura);
        VoltarLink(_leitura, Fechar);
        _rTitulo = Texto("", 15, 900, EstiloV3.Tinta);
        _rTitulo.Position = new Vector2(12, 26); _rTitulo.Size = new Vector2(w - 24, 22); _rTitulo.ClipText = true;
        _leitura.AddChild(_rTitulo);
        _rMeta = Texto("", 11, 700, EstiloV3.Apagado); _rMeta.Position = new Vector2(12, 48); _rMeta.Size = new Vector2(w - 24, 18);
        _rMeta.ClipText = true; _leitura.AddChild(_rMeta);
        _leitura.AddChild(new Baliza { Position = new Vector2(12, 70), Size = new Vector2(w - 24, 2), MouseFilter = MouseFilterEnum.Ignore });
        var rola = new ScrollContainer { Position = new Vector2(12, 76), Size = new Vector2(w - 16, h - 76 - 50),
            HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled };
        _leitura.AddChild(rola);
        _rCorpo = new VBoxContainer { CustomMinimumSize = new Vector2(w - 30, 0) };
        _rCorpo.AddThemeConstantOverride("separation", 8); rola.AddChild(_rCorpo);
        _leitura.AddChild(new FolhaFundo { Position = new Vector2(0, h - 46), Size = new Vector2(w, 46), MouseFilter = MouseFilterEnum.Ignore });
        // Pegar ends 12 px from the right (w - 124 + 112), and Apagar ends 8 px before Pegar.
        _rApagar = new EstiloV3.Pilula { Texto = Lang.T("Apagar"), Position = new Vector2(w - 216, h - 36), Size = new Vector2(84, 27), Apertou = ApagarLer };
        _leitura.AddChild(_rApagar);
        _rPegar = new EstiloV3.Pilula { Rosa = true, Texto = Lang.T("Pegar itens"), Position = new Vector2(w - 124, h - 36), Size = new Vector2(112, 27), Apertou = Pegar };
        _leitura.AddChild(_rPegar);
    }

    void BuildWrite()
    {
        float w = _pilha.Size.X, h = _pilha.Size.Y;
        // The writing page starts hidden; Abrir switches which of the two pages is visible.
        _escrita = new Control { Size = _pilha.Size, Visible = false, MouseFilter = MouseFilterEnum.Pass }; _folha.AddChild(_escrita);
        VoltarLink(_escrita, CancelWrite);
        var tt = Texto(Lang.T("Escrever correio"), 15, 900, EstiloV3.Tinta);
        tt.Position = new Vector2(12, 26); tt.Size = new Vector2(w - 24, 22); _escrita.AddChild(tt);
        var col = new VBoxContainer { Position = new Vector2(12, 54), Size = new Vector2(w - 24, 0) };
        col.AddThemeConstantOverride("separation", 3); _escrita.AddChild(col);
        col.AddChild(Texto(Lang.T("Para"), 11, 900, EstiloV3.Apagado));
        var fila = new HBoxContainer(); fila.AddThemeConstantOverride("separation", 6);
        // Recipient names are capped at 23 characters and subjects at 39.
        _to = new LineEdit { PlaceholderText = Lang.T("Nome do personagem"), MaxLength = 23, CustomMinimumSize = new Vector2(w - 24 - 96, 28) };
        EstiloCampo(_to); _to.TextChanged += OnToTyped; fila.AddChild(_to);
        // Verification sends the trimmed name and does nothing on an empty field.
        var check = new EstiloV3.Pilula { Texto = Lang.T("Verificar"), CustomMinimumSize = new Vector2(90, 28), Apertou = () =>
        { if (_to.Text.Trim().Length > 0) EvneVik.Game.Mail.CheckName?.Invoke(_to.Text.Trim()); } };
        fila.AddChild(check);
        col.AddChild(fila);
        _toStatus = Texto("", 10, 800, EstiloV3.Apagado); col.AddChild(_toStatus);
        col.AddChild(Texto(Lang.T("Assunto"), 11, 900, EstiloV3.Apagado));
        _subject = new LineEdit { MaxLength = 39, CustomMinimumSize = new Vector2(w - 24, 28) };
        EstiloCampo(_subject); col.AddChild(_subject);
        col.AddChild(Texto(Lang.T("Mensagem"), 11, 900, EstiloV3.Apagado));
        _text = new TextEdit { CustomMinimumSize = new Vector2(w - 24, 86), WrapMode = TextEdit.LineWrappingMode.Boundary,
            PlaceholderText = Lang.T("Mensagem...") };
        _text.AddThemeFontOverride("font", EstiloV3.F(700)); _text.AddThemeFontSizeOverride("font_size", 12);
        _text.AddThemeColorOverride("font_color", EstiloV3.Tinta);
        var its = EstiloV3.Caixa(EstiloV3.Papel, EstiloV3.C("d9e5ee"), 1, 2); its.ContentMarginLeft = 6; its.ContentMarginTop = 4;
        _text.AddThemeStyleboxOverride("normal", its);
        _text.AddThemeStyleboxOverride("focus", EstiloV3.Caixa(EstiloV3.Papel, EstiloV3.Azul, 1, 2));
        col.AddChild(_text);
        // zeny
        var moneyRow = new HBoxContainer(); moneyRow.AddThemeConstantOverride("separation", 6);
        moneyRow.AddChild(Texto(Lang.T("Zeny"), 11, 900, EstiloV3.Apagado));
        // The amount sent is read from this spin box after Apply in DoSend.
        _zeny = ThemedWindow.MakeSpin(1000000000, 0, 150); _zeny.Suffix = "z";
        moneyRow.AddChild(_zeny);
        col.AddChild(moneyRow);
        var dica = Texto(Lang.T("Anexos: arraste itens do inventario (botao direito tira)"), 10, 700, EstiloV3.Apagado);
        dica.AutowrapMode = TextServer.AutowrapMode.WordSmart; dica.CustomMinimumSize = new Vector2(w - 24, 14); col.AddChild(dica);
        _attachBox = new HBoxContainer { CustomMinimumSize = new Vector2(w - 24, 44) };
        _attachBox.AddThemeConstantOverride("separation", 4);
        col.AddChild(_attachBox);
        _escrita.AddChild(new FolhaFundo { Position = new Vector2(0, h - 46), Size = new Vector2(w, 46), MouseFilter = MouseFilterEnum.Ignore });
        var cancel = new EstiloV3.Pilula { Texto = Lang.T("Cancelar"), Position = new Vector2(w - 216, h - 36), Size = new Vector2(84, 27), Apertou = CancelWrite };
        _escrita.AddChild(cancel);
        var send = new EstiloV3.Pilula { Rosa = true, Texto = Lang.T("Enviar"), Position = new Vector2(w - 124, h - 36), Size = new Vector2(112, 27), Apertou = DoSend };
        _escrita.AddChild(send);
    }

    /// <summary>Alterna a janela inteira; ao abrir mostra a lista.</summary>
    public void Toggle()
    {
        // When closed, tells the hub the window opened, clears the open mail and snaps the sheet
        // shut without animation before showing the list.
        if (Visible) { Close(); return; }
        EvneVik.Game.Mail.Open?.Invoke();
        _reading = null;
        Fechar(false); RebuildList(); AbrirJanela();
    }

    void AbrirJanela()
    {
        // The pop animation plays only when the window was not already visible.
        bool ja = Visible;
        Open();
        if (!ja) EstiloV3.Pulinho(this);
    }

    public override void Close()
    {
        // Closing while the writing page is showing tells the hub to cancel the write in progress.
        if (_escrita != null && _escrita.Visible && _folha.Visible) EvneVik.Game.Mail.CancelWrite?.Invoke();
        base.Close();
    }

    // ---------- leitura/escrita ----------

    public void Ler(EvneVik.Game.MailEntry m)
    {
        // The body is requested when it is not loaded yet or the mail is unread; UpdateRead shows
        // a loading text until OnRead brings it.
        if (m == null) return;
        _reading = m;
        if (!m.Loaded || !m.Read) EvneVik.Game.Mail.RequestRead?.Invoke(m);
        UpdateRead();
        Abrir(false);
    }

    public void Compose(string to)
    {
        // Opens the window first when needed, so Compose also works from outside the mail window.
        if (!Visible) { EvneVik.Game.Mail.Open?.Invoke(); RebuildList(); AbrirJanela(); }
        EvneVik.Game.Mail.BeginWrite?.Invoke(to);
        // Every field is reset; a null name becomes empty.
        _to.Text = to ?? ""; _subject.Text = ""; _text.Text = ""; _zeny.Value = 0; _toStatus.Text = "";
        Abrir(true);
        // A given name is verified right away, so the status line fills without a click on Verify.
        if (!string.IsNullOrEmpty(to)) EvneVik.Game.Mail.CheckName?.Invoke(to);
        // The inventory is opened so that items can be dragged from it into the attachments.
        Hud.Instance?.ShowInventory();    // pros itens poderem ser arrastados pros anexos
        RebuildAttach();
    }

    void Abrir(bool escrita)
    {
        // The page is chosen first, so a sheet that is already open only switches its content.
        _leitura.Visible = !escrita; _escrita.Visible = escrita;
        // The sheet counts as open when it is within 1 px of the list's position, the end point of
        // the opening slide.
        if (_folha.Visible && _folha.Position.X <= _pilha.Position.X + 1f) return; //já está aberta
        _folha.Visible = true;                                                     // desliza por cima da página
        // Stops any slide in progress, including a closing one, before the sheet moves back in.
        _desliza?.Kill();
        _desliza = CreateTween();
        _desliza.TweenProperty(_folha, "position", _pilha.Position, 0.25f)
            .SetTrans(Tween.TransitionType.Cubic).SetEase(Tween.EaseType.Out);
    }

    /// <summary>
    /// Mail on the reading page, matched by Id; UpdateRead replaces it with the Inbox entry that
    /// has the same Id.
    /// </summary>
    MailEntry _reading;

    void Fechar() { Fechar(true); }

    void Fechar(bool animar)
    {
        // Cleared before RebuildList, so no card stays highlighted after closing.
        _reading = null;
        _desliza?.Kill();
        var fora = _pilha.Position + new Vector2(_pilha.Size.X + 8, 0);
        // Without animation, or when the sheet is already hidden, it is moved to the closed
        // position at once.
        if (!animar || _folha == null || !_folha.Visible)
        {
            if (_folha != null) { _folha.Position = fora; _folha.Visible = false; }
            RebuildList();
            return;
        }
        _desliza = CreateTween();
        _desliza.TweenProperty(_folha, "position", fora, 0.22f)
            .SetTrans(Tween.TransitionType.Cubic).SetEase(Tween.EaseType.In);
        // The sheet hides only when the slide out finishes, while the list underneath is rebuilt
        // at once.
        _desliza.Finished += () => _folha.Visible = false;
        RebuildList();
    }

    void RolarPagina(int lado)
    {
        // Scrolls by the viewport height minus 40 px: 377 - 40 = 337 px per page. Going back from
        // 300 clamps to 0.
        CreateTween().TweenProperty(_rolagem, "scroll_vertical", Math.Max(0, _rolagem.ScrollVertical + lado * (int)(_rolagem.Size.Y - 40f)), 0.25f)
            .SetTrans(Tween.TransitionType.Cubic).SetEase(Tween.EaseType.Out);
    }

    // ---------- página ----------

    Rect2 TabRect(int i)
    {
        // Three tabs 124.67 px wide from x 13 cover 374 px and end at 387, leaving 13 px margins
        // on both sides of the 400 px window.
        float w = 124.666666f;
        return new Rect2(13 + i * w, 102, w, 28);
    }

    float LarguraDoTextoDaAba(int i) => EstiloV3.F(800).GetStringSize(Lang.T(TabNomes[i]), fontSize: 13).X;

    public override void _Process(double delta)
    {
        // a barra da aba ativa desliza até a aba escolhida
        var r = TabRect(_tab);
        // Underline target: the label width plus 4 px, centered on the tab.
        float tx = LarguraDoTextoDaAba(_tab) + 4;
        float tx0 = r.GetCenter().X - tx / 2;
        // Frame-rate independent easing: a = 1 - e^(-16·dt), about 0.23 per frame at 60 fps; it
        // stops within 0.3 px so a settled underline does not redraw every frame.
        if (Mathf.Abs(tx0 - _abaX) > 0.3f || Mathf.Abs(tx - _abaW) > 0.3f)
        { float a = 1f - Mathf.Exp(-(float)delta * 16f); _abaX = Mathf.Lerp(_abaX, tx0, a); _abaW = Mathf.Lerp(_abaW, tx, a); QueueRedraw(); }
    }

    public override void _GuiInput(InputEvent e)
    {
        // A click on the close X closes the window before any other handling.
        if (e is InputEventMouseButton mb && mb.Pressed && mb.ButtonIndex == MouseButton.Left && EstiloV3.NoX(mb.Position, Size))
        { Close(); AcceptEvent(); return; }
        if (e is InputEventMouseMotion mo)
        {
            bool sx = EstiloV3.NoX(mo.Position, Size);
            // The cursor and the redraw change only when hovering over the X starts or stops.
            if (sx != _sobreX) { _sobreX = sx; MouseDefaultCursorShape = sx ? CursorShape.PointingHand : CursorShape.Arrow; QueueRedraw(); }
        }
        if (e is InputEventMouseButton b && b.Pressed && b.ButtonIndex == MouseButton.Left)
        {
            // Hit-tests the three tab rectangles against the press position.
            for (int i = 0; i < 3; i++)
                if (TabRect(i).HasPoint(b.Position))
                {
                    // Switching tabs with the sheet open closes it, and Fechar rebuilds the list;
                    // otherwise only the list is rebuilt.
                    _tab = i;
                    // trocar de aba fecha a folha aberta (ou só refaz a lista)
                    if (_folha.Visible) Fechar(true); else RebuildList();
                    AcceptEvent(); return;
                }
        }
        base._GuiInput(e);
    }

    public override void _Notification(int what)
    { if (what == (int)NotificationMouseExit && _sobreX) { _sobreX = false; QueueRedraw(); } }

    /// <summary>
    /// Lazy query: each call reads the current Inbox and _tab again.
    /// </summary>
    IEnumerable<MailEntry> Filtrados() => Mail.Inbox.Where(m => m.Tab == _tab);

    /// <summary>
    /// Login mails are recognized by a case-insensitive title match; both the card tag and the
    /// banner depend on it.
    /// </summary>
    static bool EhLogin(MailEntry m) => m.Title.Contains("Logue e Ganhe", StringComparison.OrdinalIgnoreCase);

    /// <summary>Lista em ScrollContainer com VBoxContainer único (separação 0), filtrada pela aba e pela busca.</summary>
    void RebuildList()
    {
        if (_list == null) return;
        // QueueFree deletes the old rows at the end of the frame, so they stay in the container
        // until then.
        foreach (var c in _list.GetChildren(false)) c.QueueFree();
        var filtro = _busca.ToLowerInvariant();
        // Case-insensitive substring match on title or sender: "ana" matches a sender "Ana".
        var todos = Filtrados().Where(m => filtro.Length == 0 || m.Title.ToLowerInvariant().Contains(filtro) || m.Sender.ToLowerInvariant().Contains(filtro)).ToList();
        if (todos.Count == 0)
        {
            // With no matches, one placeholder row says whether the search or the tab is empty.
            var vazio = Texto(Lang.T(filtro.Length > 0 ? "Nenhum correio com essa busca" : "Nenhum correio aqui"), 12, 800, EstiloV3.Apagado);
            vazio.HorizontalAlignment = HorizontalAlignment.Center; vazio.VerticalAlignment = VerticalAlignment.Center;
            vazio.CustomMinimumSize = new Vector2(_pilha.Size.X - 2, 150);
            _list.AddChild(vazio);
        }
        int i = 0;
        foreach (var m in todos)
        {
            // The open mail is highlighted by Id, and each row starts its entry animation 0.03 s
            // after the previous one.
            _list.AddChild(new CorreioCard { Dados = m, Escolhida = _reading != null && _reading.Id == m.Id, CustomMinimumSize = new Vector2(_pilha.Size.X - 2, 50), Atraso = i++ * 0.03f,
                Abrir = () => Ler(m) });
        }
        // Both button states are computed over the whole tab, ignoring the search, so they can
        // count mails that are not on screen.
        int n = Filtrados().Count(m => m.HasItems || m.HasZeny);
        _pegarTudo.Texto = n > 0 ? Lang.F("Pegar tudo ({0})", n) : Lang.T("Pegar tudo");
        _pegarTudo.Desligado = n == 0;
        _pegarTudo.QueueRedraw();
        _limpar.Desligado = !Filtrados().Any(m => m.Read && !m.HasItems && !m.HasZeny);
        _limpar.QueueRedraw();
        // Keeps an open reading page in step with changes to the Inbox.
        if (_folha != null && _folha.Visible && _leitura.Visible) UpdateRead();
        QueueRedraw();
    }

    /// <summary>Pegar tudo: zeny + anexos de toda a aba, em salvas com intervalo.</summary>
    void PegarTudo()
    {
        // The list is captured now, but each timer checks HasZeny and HasItems again when it
        // fires, so a mail already emptied in between is skipped.
        var lista = Filtrados().Where(m => m.HasItems || m.HasZeny).ToList();
        double t = 0;
        foreach (var m in lista)
        {
            double at = t;
            // Timers fire at 0, 0.25, 0.5 s and so on, so four mails finish at 0.75 s; the second
            // argument makes them run even while the tree is paused.
            GetTree().CreateTimer(at, true).Timeout += () =>
            {
                if (m.HasZeny) EvneVik.Game.Mail.TakeZeny?.Invoke(m);
                if (m.HasItems) EvneVik.Game.Mail.TakeItems?.Invoke(m);
            };
            t += 0.25;
        }
    }

    /// <summary>Limpar lidos: apaga todos os da aba que já foram lidos e não têm mais itens nem zeny.
    /// Confirma antes e apaga em salvas com intervalo.</summary>
    void LimparLidos()
    {
        // Same test that enables the button in RebuildList, captured before the dialog so that
        // mails read later are not included.
        var lista = Filtrados().Where(m => m.Read && !m.HasItems && !m.HasZeny).ToList();
        if (lista.Count == 0) return;
        ConfirmDialog.Ask(Lang.T("Limpar lidos"), Lang.F("Apagar {0} correio(s) lido(s) sem itens nem zeny?", lista.Count),
            Lang.T("Apagar"), Lang.T("Cancelar"), ok =>
            {
                if (!ok) return;
                double t = 0;
                foreach (var m in lista)
                {
                    var x = m;
                    // Deletions are sent 0.2 s apart, starting at once.
                    GetTree().CreateTimer(t, true).Timeout += () => EvneVik.Game.Mail.Delete?.Invoke(x);
                    t += 0.2;
                }
            });
    }

    void OnRead(EvneVik.Game.MailEntry m)
    {
        // Only a reply for the mail on the reading page updates it; other replies are ignored
        // here.
        if (_reading != null && _reading.Id == m.Id) { _reading = m; UpdateRead(); }
    }

    void UpdateRead()
    {
        if (_rTitulo == null) return;
        // Looks the mail up again by Id; if it is no longer in the Inbox, the page keeps what it
        // showed.
        var m = _reading == null ? null : Mail.Inbox.FirstOrDefault(x => x.Id == _reading.Id);
        if (m == null) return;
        _reading = m;
        _rTitulo.Text = m.Title;
        // Days left use the same truncation and clamp as the card.
        _rMeta.Text = Lang.F("De: {0}  ·  expira em {1} dia(s)", m.Sender, Math.Max(0, m.ExpireSec / 86400));
        foreach (var c in _rCorpo.GetChildren(false)) c.QueueFree();
        float cw = _pilha.Size.X - 30;
        // Logue e Ganhe: faixa visual do dia da série
        var diaM = Regex.Match(m.Title, @"dia\s+(\d+)", RegexOptions.IgnoreCase);
        // The banner needs a login title, loaded items and a "dia N" number in the title; the
        // first such number is the streak day.
        if (EhLogin(m) && m.Loaded && m.Items.Count > 0 && diaM.Success)
        {
            _rCorpo.AddChild(new LoginBanner { Dia = int.Parse(diaM.Groups[1].Value), Item = m.Items[0],
                CustomMinimumSize = new Vector2(cw, 104) });
        }
        // Until the body is loaded a loading text takes its place.
        var corpo = Texto(m.Loaded ? m.Body : Lang.T("Carregando..."), 12, 700, EstiloV3.Tinta);
        corpo.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        corpo.CustomMinimumSize = new Vector2(cw, 0);
        _rCorpo.AddChild(corpo);
        bool tem = m.HasItems || m.HasZeny;
        // zeny e itens: mostra também quando já foi pego, pra ficar registrado o que veio na carta
        if (tem || (m.Loaded && (m.Items.Count > 0 || m.Zeny > 0)))
        {
            // The box is shown also after collection when the loaded mail still records items or
            // zeny, and it is taller while a zeny line is shown.
            _rCorpo.AddChild(new AnexosGrande { Correio = m, CustomMinimumSize = new Vector2(cw, (m.Zeny > 0 && m.HasZeny) ? 92 : 74) });
        }
        // With nothing pending, the button is disabled and reads "Recebido".
        _rPegar.Desligado = !tem;
        _rPegar.Texto = Lang.T(tem ? "Pegar itens" : "Recebido");
        _rPegar.QueueRedraw();
    }

    void ApagarLer()
    {
        var m = _reading; if (m == null) return;
        // Mail with pending zeny or items cannot be deleted; the player is told in chat instead.
        if (m.HasZeny || m.HasItems)
        {
            Hud.Instance?.AddChat("Pegue o zeny e os itens antes de apagar.", new Color(1, 0.6f, 0.4f), ChatKind.System);
            return;
        }
        ConfirmDialog.Ask(Lang.T("Apagar correio"), Lang.F("Apagar \"{0}\"?", m.Title), Lang.T("Apagar"), Lang.T("Cancelar"),
            ok => { if (ok) { Mail.Delete?.Invoke(m); Fechar(); } });
    }

    void Pegar()
    {
        var m = _reading; if (m == null) return;
        // Zeny and items are requested separately, and both go out when both are pending.
        if (m.HasZeny) Mail.TakeZeny?.Invoke(m);
        if (m.HasItems) Mail.TakeItems?.Invoke(m);
    }

    // ---------- escrita ----------

    void CancelWrite() { Mail.CancelWrite?.Invoke(); Fechar(); }

    /// <summary>
    /// Typing a new name clears the verified receiver, which makes DoSend verify again.
    /// </summary>
    void OnToTyped(string t) { Mail.ReceiverCid = 0; _toStatus.Text = ""; }

    void OnReceiver(bool ok, string name)
    {
        // Shows the lookup result; DoSend may also be waiting on the same event to send.
        _toStatus.Text = ok ? Lang.F("✔ {0} encontrado", name) : Lang.T("✖ Personagem nao encontrado");
        _toStatus.AddThemeColorOverride("font_color", ok ? EstiloV3.Verde : EstiloV3.Vermelho);
    }

    void RebuildAttach()
    {
        if (_attachBox == null) return;
        foreach (var c in _attachBox.GetChildren(false)) c.QueueFree();
        // Rebuilt from Mail.Attached on every WriteChanged; a right click detaches that
        // attachment's full amount by its inventory index.
        foreach (var it in Mail.Attached)
        {
            var att = it;
            var ic = new ItemIcon(it.ItemId, it.Amount, it.Item) { TooltipText = Lang.T("Clique direito para tirar") };
            ic.RightClicked = () => Mail.DetachItem?.Invoke(att.Item.Index, att.Amount);
            _attachBox.AddChild(ic);
        }
    }

    void DoSend()
    {
        var to = _to.Text.Trim();
        // Recipient and subject are required; message and zeny may be empty.
        if (to.Length == 0 || _subject.Text.Trim().Length == 0)
        { _toStatus.Text = Lang.T("Preencha o destinatario e o assunto."); return; }
        // Verifies again when there is no verified receiver or the field no longer matches the
        // verified name (case-insensitive).
        if (Mail.ReceiverCid == 0 || !Mail.ReceiverName.Equals(to, StringComparison.OrdinalIgnoreCase))
        {
            // verifica o destinatário e envia assim que a resposta chegar (uma vez só)
            void AoVerificar(bool ok, string name)
            {
                // One-shot handler: it unsubscribes on the first reply and sends only when the
                // name was found, using the returned name and the subject and text as they are at
                // that moment.
                Mail.WriteReady -= AoVerificar;
                if (ok) Mail.Send?.Invoke(name, Mail.ReceiverCid, _subject.Text.Trim(), _text.Text, (long)_zeny.Value);
            }
            // Removing before adding keeps repeated clicks from stacking handlers.
            Mail.WriteReady -= AoVerificar;
            Mail.WriteReady += AoVerificar;
            // Apply commits any text still typed in the spin box to Value before it is read.
            _zeny.Apply();
            Mail.CheckName?.Invoke(to);
            return;
        }
        _zeny.Apply();
        Mail.Send?.Invoke(Mail.ReceiverName, Mail.ReceiverCid, _subject.Text.Trim(), _text.Text, (long)_zeny.Value);
    }

    void OnSent(int result)
    {
        // 0 is success; codes 2 to 5 have their own messages, and any other code gets a generic
        // failure.
        string msg = result switch
        {
            0 => "Correio enviado!", 2 => "Limite diario de envios atingido.", 3 => "Problema com os itens anexados.",
            4 => "Destinatario invalido.", 5 => "Voce nao pode enviar correio agora.", _ => "Nao foi possivel enviar o correio."
        };
        Hud.Instance?.AddChat(msg, result == 0 ? new Color(0.6f, 1f, 0.6f) : new Color(1f, 0.5f, 0.45f), ChatKind.System);
        // On success the write state is cleared, the sheet closes and the inbox is fetched again.
        if (result == 0) { Mail.ClearWrite(); Fechar(); EvneVik.Game.Mail.Refresh?.Invoke(); }
    }

    // ---------- drag de item do inventário pra anexar ----------

    public override bool _CanDropData(Vector2 atPosition, Variant data)
        => _folha.Visible && _escrita.Visible && StorageWindow.TryInvItem(data, out _);

    public override void _DropData(Vector2 atPosition, Variant data)
    {
        // Drops are accepted only while the writing page is visible and the data is an inventory
        // item (_CanDropData); the amount picked in the dialog is attached.
        if (!StorageWindow.TryInvItem(data, out var it)) return;
        AmountDialog.Ask(this, Lang.T("Anexar item"), ItemDb.DisplayName(it.ItemId, it.Identified), it.Amount,
            n => Mail.AttachItem?.Invoke(it, n));
    }

    public override void _Draw()
    {
        var r = new Rect2(Vector2.Zero, Size);
        // Four shadow layers at 0.06 alpha, each 2 px larger than the last and shifted 4 px down,
        // stack into a soft drop shadow.
        for (int s = 4; s >= 1; s--)
        {
            var sb = EstiloV3.Caixa(new Color(0, 0, 0, 0.06f), new Color(0, 0, 0, 0), 0, 8 + s);
            var sr = r.Grow(s * 2); sr.Position = r.Position + new Vector2(-s * 2, -s * 2 + 4);
            DrawStyleBox(sb, sr);
        }
        DrawPolygon(EstiloV3.Cantos(r, 6), EstiloV3.Degrade(EstiloV3.Cantos(r, 6), r, EstiloV3.C("d9e7fa"), EstiloV3.C("b3cbec")));
        DrawStyleBox(EstiloV3.Caixa(new Color(0, 0, 0, 0), EstiloV3.C("9fb7d6"), 1, 6), r);

        // Paper panel inset 5 px inside the blue frame.
        var inner = new Rect2(5, 5, Size.X - 10, Size.Y - 10);
        DrawStyleBox(EstiloV3.Caixa(EstiloV3.Papel, EstiloV3.C("cad7e6"), 1, 4), inner);
        // Cabeçalho: faixa em degradê com o título e o contador de correios
        var head = new Rect2(6, 6, Size.X - 12, 56);
        DrawPolygon(new[] { head.Position, new Vector2(head.End.X, head.Position.Y), head.End, new Vector2(head.Position.X, head.End.Y) },
            new[] { EstiloV3.C("e5f1fc"), EstiloV3.C("e5f1fc"), EstiloV3.Papel, EstiloV3.Papel });
        // título: "Lumi" e "Ex" com sombra deslocada de 1px
        var toca = UiTheme.Escuro ? new Color(0, 0, 0, 0.5f) : Colors.White;
        // The offset copy of the title is dark under the dark theme and white otherwise.
        var selo = EstiloV3.F(900, true);
        DrawString(selo, new Vector2(19, 41), "Lumi", fontSize: 29, modulate: toca);
        DrawString(selo, new Vector2(18, 40), "Lumi", fontSize: 29, modulate: EstiloV3.C("3f69b5"));
        // The second word starts right after the first word's measured width.
        float lw = selo.GetStringSize("Lumi", fontSize: 29).X;
        DrawString(selo, new Vector2(19 + lw, 41), "Ex", fontSize: 29, modulate: toca);
        DrawString(selo, new Vector2(18 + lw, 40), "Ex", fontSize: 29, modulate: EstiloV3.C("b2486c"));
        DrawString(EstiloV3.F(800), new Vector2(19, 55), "Valviria Delivery Express", fontSize: 10, modulate: EstiloV3.C("62779e"));
        // Inbox count against a fixed 200, right-aligned in 62 px from x 300, so it ends at x 362.
        DrawString(EstiloV3.F(800), new Vector2(300, 54), $"{Mail.Inbox.Count}/{200}", HorizontalAlignment.Right, 62, modulate: EstiloV3.Apagado, fontSize: 10);
        EstiloV3.DesenharX(this, Size, _sobreX);

        // as abas (cada uma com a sua contagem de não lidos)
        for (int i = 0; i < 3; i++)
        {
            var a = TabRect(i); bool ativa = i == _tab;
            float tx = LarguraDoTextoDaAba(i);
            DrawString(EstiloV3.F(800), new Vector2(a.GetCenter().X - tx / 2, a.Position.Y + 18), Lang.T(TabNomes[i]),
                fontSize: 13, modulate: ativa ? EstiloV3.Marinho : EstiloV3.C("62779e"));
            // Unread count per tab; counts above 9 show "9+" in the badge.
            int n = Mail.Inbox.Count(m => m.Tab == i && !m.Read);
            if (n > 0)
            {
                // The badge sits 7 px after the label's right edge, near the top of the tab.
                var c = new Vector2(a.GetCenter().X + tx / 2 + 7, a.Position.Y + 3);
                DrawCircle(c, 8, EstiloV3.RosaFofo);
                DrawString(EstiloV3.F(900), new Vector2(c.X - 8, c.Y + 3.5f), n > 9 ? "9+" : n.ToString(),
                    HorizontalAlignment.Center, 16, modulate: Colors.White, fontSize: 9);
            }
        }
        // barra abaixo da aba ativa, na posição e largura animadas
        DrawRect(new Rect2(_abaX, 127, _abaW, 2), EstiloV3.Marinho);

        // divisor das abas e fundo da barra de baixo (os botões são controles reais fora da rolagem)
        DrawRect(new Rect2(6, 129, Size.X - 12, 1), EstiloV3.Linha);
        // Background of the bottom bar, at the same y as the real buttons added in _Ready.
        var barra = new Rect2(_pilha.Position.X, _pilha.End.Y - 46, _pilha.Size.X, 46);
        DrawStyleBox(new StyleBoxFlat { BgColor = EstiloV3.Fundo2, CornerRadiusBottomLeft = 3, CornerRadiusBottomRight = 3 }, barra);
        DrawRect(new Rect2(barra.Position, new Vector2(barra.Size.X, 1)), EstiloV3.Linha);
    }

}
