using System;
using System.Linq;
using Godot;
using EvneVik.Core;
using EvneVik.Game;
using EvneVik.Resources;

namespace EvneVik.UI;

/// <summary>
/// Lista de amigos: moldura, título "Amigos", busca por nome, filtro Todos / Online no cabeçalho e um card
/// por amigo, agrupado por status. Adicionar (por nome exato) fica no rodapé; remover, cochichar, correio e
/// convite ficam nos chips do card e no menu do clique direito.
/// </summary>
public partial class FriendsWindow : ThemedWindow
{
    /// <summary>
    /// Pixel layout shared by _Ready, FiltroRect and _Draw: ATOP/HEADER place the header box,
    /// FILTROY is the row of the search field and tabs, LISTTOP/LISTH bound the list panel, and
    /// with H = 459 and RODAPE = 46 the footer strip starts at y 408.
    /// </summary>
    private const float W = 340f, PAD = 10f, ATOP = 38f, HEADER = 48f, FILTROY = 94f, LISTTOP = 130f, LISTH = 270f;
    private const float RODAPE = 46f, H = 459f;

    private VBoxContainer? _rows;
    private ScrollContainer? _rolagem;
    private LineEdit? _busca;
    private LineEdit? _novo;
    private PopupMenu? _menu;
    /// <summary>
    /// Friend whose right-click menu is open; written by the row's Menu callback and read by OnMenu
    /// when an item is picked.
    /// </summary>
    private FriendInfo? _alvo;
    private bool _soOnline;             //filtro das abas "ONLINE / Todos" do cabeçalho
    /// <summary>
    /// Whether the mouse is over the title's close X, cached so the window redraws only when the
    /// hover state flips.
    /// </summary>
    private bool _sobreX;

    public override void _Ready()
    {
        base._Ready();
        Title = "Amigos";
        Size = new Vector2(W, H);
        _busca = new LineEdit { PlaceholderText = Lang.T("Procurar amigo..."), Position = new Vector2(PAD, FILTROY), Size = new Vector2(188, 28), ClearButtonEnabled = true };
        EstiloV3.Campo(_busca);
        // Every keystroke rebuilds the list, so filtering is live rather than on submit.
        _busca.TextChanged += _ => Rebuild();
        AddChild(_busca);
        // Inset 5 px inside the panel drawn at (PAD, LISTTOP): the scroll area sits at (15, 135)
        // with size 310 x 260, and horizontal scrolling is off so rows only grow downward.
        _rolagem = new ScrollContainer { Position = new Vector2(PAD + 5, LISTTOP + 5), Size = new Vector2(W - PAD * 2 - 10, LISTH - 10), HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled };
        AddChild(_rolagem);
        _rows = new VBoxContainer { CustomMinimumSize = new Vector2(W - PAD * 2 - 10 - 4, 0) };
        _rows.AddThemeConstantOverride("separation", 4);
        _rolagem.AddChild(_rows);
        // Footer y = H - RODAPE + 4 = 417; Enter in this field adds the friend the same way the
        // button does.
        _novo = new LineEdit { PlaceholderText = Lang.T("Nome exato do personagem"), MaxLength = 23, Position = new Vector2(PAD + 2, H - RODAPE + 4), Size = new Vector2(208, 30) };
        EstiloV3.Campo(_novo);
        _novo.TextSubmitted += _ => Adicionar();
        AddChild(_novo);
        var addBtn = UiTheme.Button(Lang.T("Adicionar"), Adicionar, primary: true);
        EstiloV3.Botao(addBtn, true);
        // x = 10 + 2 + 208 + 6 = 226, so the 102 px button ends at 328, just inside the 340 px
        // window.
        addBtn.Position = new Vector2(PAD + 2 + 208 + 6, H - RODAPE + 4); addBtn.Size = new Vector2(102, 30);
        AddChild(addBtn);
        _menu = new PopupMenu();
        _menu.IdPressed += OnMenu;
        AddChild(_menu);
        // Subscribed here and removed in _ExitTree, so any change to the friend data rebuilds the
        // cards while the window is in the tree.
        Friends.Changed += Rebuild;
        Rebuild();
    }

    /// <summary>
    /// Unhooks the handler so Friends.Changed stops calling Rebuild on a window that has left the
    /// tree.
    /// </summary>
    public override void _ExitTree() { Friends.Changed -= Rebuild; }

    /// <summary>
    /// Abre ou fecha a janela. Ao abrir, recompõe a lista e pede as classes dos amigos.
    /// </summary>
    public void Toggle()
    {
        // A second Toggle while visible only closes; rebuilding and the class request happen on
        // the opening path.
        if (Visible) { Close(); return; }
        Rebuild();
        Friends.PedirClasses?.Invoke();                    //consulta os amigos offline para completar as classes
        // Opens near the right edge: the left side is placed W + 290 px short of the viewport
        // width, 120 px from the top.
        Open(new Vector2(UiTheme.ViewSize(this).X - W - 290f, 120)); EstiloV3.Pulinho(this, 0f);
    }

    /// <summary>Adiciona o nome digitado à lista de amigos.</summary>
    private void Adicionar()
    {
        var nome = _novo!.Text.Trim();
        // Blank or whitespace-only input sends nothing and puts the caret back in the field.
        if (nome.Length == 0) { _novo.GrabFocus(); return; }
        Friends.Add?.Invoke(nome);
        // Cleared right after the request; whether the name exists is left to whatever handles
        // Friends.Add.
        _novo.Text = "";
    }

    private Rect2 FiltroRect(int i) => new(202 + i * 66, FILTROY + 2, 62, 24);

    private void Rebuild()
    {
        // Guards calls that arrive before _Ready has created the container.
        if (_rows == null) return;
        // QueueFree only frees the old cards at the end of the frame; the new ones are added to
        // the same container straight away.
        foreach (var c in _rows.GetChildren()) c.QueueFree();
        var filtro = _busca!.Text.Trim().ToLowerInvariant();
        // Case-insensitive substring match on the trimmed search: typing " ana " keeps "Mariana"
        // and "ANA", and with the Online tab active offline friends are dropped first.
        var lista = Friends.Ordered.Where(f => (!_soOnline || f.Online) && (filtro.Length == 0 || f.Name.ToLowerInvariant().Contains(filtro))).ToList();
        if (lista.Count == 0)
        {
            // Three empty states: no friends at all, none online under the Online filter, or no
            // name matching the search.
            var vazio = MakeLabel(Lang.T(Friends.List.Count == 0 ? "Nenhum amigo ainda.\nDigite o nome embaixo ou use\no botao direito num jogador." : _soOnline ? "Nenhum amigo online agora." : "Nenhum amigo com esse nome."), 12, color: EstiloV3.Apagado);
            vazio.AddThemeFontOverride("font", EstiloV3.F(700)); vazio.HorizontalAlignment = HorizontalAlignment.Center;
            vazio.CustomMinimumSize = new Vector2(W - PAD * 2 - 10 - 4, 120); vazio.VerticalAlignment = VerticalAlignment.Center;
            _rows.AddChild(vazio);
        }
        // Null so the first card always gets a header; after that a header is added each time
        // Online differs from the previous card, so one ONLINE and one OFFLINE section only appear
        // if Friends.Ordered keeps equal statuses together.
        bool? secao = null;
        foreach (var f in lista)
        {
            if (secao != f.Online)
            {
                secao = f.Online;
                var rot = MakeLabel(Lang.T(f.Online ? "ONLINE" : "OFFLINE"), 10, true, color: EstiloV3.Apagado);
                rot.AddThemeFontOverride("font", EstiloV3.F(900));   //rótulo da seção
                _rows.AddChild(rot);
            }
            var alvo = f;
            var linha = new FriendRow { Info = f, CustomMinimumSize = new Vector2(W - PAD * 2 - 10 - 4, 42) };
            // Chip indices match FriendRow: 0 whisper, 1 mail, 2 invite, any other value asks to
            // remove.
            linha.Invoke = i =>
            {
                if (i == 0) Hud.Instance?.StartWhisper(alvo.Name);
                else if (i == 1) Hud.Instance?.MailWin.Compose(alvo.Name);
                else if (i == 2) Party.Invite?.Invoke(alvo.Name);
                else Pedir(alvo);
            };
            // Menu ids differ from chip indices (1 whisper, 2 mail, 4 invite, 3 remove) and are
            // decoded in OnMenu; the menu is rebuilt for each right-click and p arrives already in
            // screen coordinates from the row.
            linha.Menu = p =>
            {
                _alvo = alvo;
                _menu!.Clear();
                _menu.AddItem(Lang.T("Sussurrar"), 1);
                _menu.AddItem(Lang.T("Enviar correio"), 2);
                _menu.AddItem(Lang.T("Convidar para o grupo"), 4);
                _menu.AddItem(Lang.T("Remover amigo"), 3);
                _menu.Position = (Vector2I)p; _menu.Popup();
            };
            _rows.AddChild(linha);
        }
        // Redraws the header so the friend and online counts follow the list.
        QueueRedraw();
    }

    private static void Pedir(FriendInfo f)
    {
        // Removal only happens when the dialog answers ok; cancelling leaves the list untouched.
        ConfirmDialog.Ask(Lang.T("Remover amigo"), Lang.F("Remover {0} da sua lista de amigos?", f.Name), Lang.T("Remover"), Lang.T("Cancelar"), ok => { if (ok) Friends.Remove?.Invoke(f); });
    }

    // ------------------------------ menu do item (Sussurrar / Enviar correio / Convidar / Remover)
    private void OnMenu(long id)
    {
        var f = _alvo;
        // Ignores a menu pick if no row has set a target yet.
        if (f == null) return;
        if (id == 1) Hud.Instance?.StartWhisper(f.Name);
        else if (id == 2) Hud.Instance?.MailWin.Compose(f.Name);
        else if (id == 4) Party.Invite?.Invoke(f.Name);
        else if (id == 3) Pedir(f);
    }

    // ------------------------------ cabeçalho + lista por status (filtros) + rodapé
    public override void _GuiInput(InputEvent e)
    {
        // The close X and both tabs are painted, not nodes, so left clicks are tested against
        // their rectangles here and consumed on a hit.
        if (e is InputEventMouseButton { Pressed: true, ButtonIndex: MouseButton.Left } mb)
        {
            if (EstiloV3.NoX(mb.Position, Size)) { Close(); AcceptEvent(); return; }
            for (int i = 0; i < 2; i++)
                if (FiltroRect(i).HasPoint(mb.Position)) { _soOnline = i == 1; Rebuild(); AcceptEvent(); return; }
        }
        if (e is InputEventMouseMotion mm)
        {
            // Tracks hover over the X for the title highlight and shows a hand cursor over the X
            // or either tab.
            bool x = EstiloV3.NoX(mm.Position, Size);
            if (x != _sobreX) { _sobreX = x; QueueRedraw(); }
            MouseDefaultCursorShape = x || FiltroRect(0).HasPoint(mm.Position) || FiltroRect(1).HasPoint(mm.Position) ? CursorShape.PointingHand : CursorShape.Arrow;
        }
        base._GuiInput(e);
    }

    /// <summary>
    /// Leaving the window clears a lingering X highlight, since no motion event arrives once the
    /// pointer is outside.
    /// </summary>
    public override void _Notification(int what) { if (what == NotificationMouseExit && _sobreX) { _sobreX = false; QueueRedraw(); } }

    public override void _Draw()
    {
        EstiloV3.DesenharMoldura(this, Size);
        EstiloV3.DesenharTitulo(this, Size, Lang.T("Amigos"), _sobreX);
        var cab = new Rect2(8, ATOP, W - 16, HEADER);
        // Same box shifted 2 px down in a dark fill, with a transparent border, reads as a drop
        // shadow under the header.
        DrawStyleBox(EstiloV3.Caixa(EstiloV3.C("1F283A"), new Color(0, 0, 0, 0), 0, 5), new Rect2(cab.Position + new Vector2(0, 2), cab.Size));   //sombra
        DrawStyleBox(EstiloV3.Caixa(EstiloV3.C("EBF1F7"), EstiloV3.C("90A5BD"), 1, 5), cab);
        var avatar = new Rect2(cab.Position.X + 8, cab.Position.Y + 6, 36, 36);                     //botão avatar
        var poly = EstiloV3.Cantos(avatar, 6);
        DrawPolygon(poly, EstiloV3.Degrade(poly, avatar, EstiloV3.C("FB54A1"), EstiloV3.C("D6337F")));
        DrawStyleBox(EstiloV3.Caixa(new Color(0, 0, 0, 0), EstiloV3.C("CEA1A9"), 1, 6), avatar);
        // The add-friend icon is drawn only if the texture loads; otherwise the pink avatar square
        // stays empty.
        var tx = ResourceCache.GetTexture($"{LoginScreen.UiDir}achievement_re\\icon_add_friend.bmp");
        if (tx != null) DrawTextureRect(tx, new Rect2(avatar.GetCenter() - new Vector2(17, 14), new Vector2(34, 28)), false);
        int nOnline = Friends.List.Values.Count(f => f.Online);
        DrawString(EstiloV3.F(900), new Vector2(avatar.End.X + 10, cab.Position.Y + 21), Lang.T("Lista de amigos"), HorizontalAlignment.Left, -1, 14, EstiloV3.Marinho);
        string sub = Lang.F("{0} amigo(s)", Friends.List.Count) + "  ·  ";
        DrawString(EstiloV3.F(800), new Vector2(avatar.End.X + 10, cab.Position.Y + 38), sub, HorizontalAlignment.Left, -1, 11, EstiloV3.Apagado);
        // The subtitle is drawn in two colours: the grey count plus separator is measured with the
        // same font and size, and the green online count starts exactly where it ends.
        DrawString(EstiloV3.F(900), new Vector2(avatar.End.X + 10 + EstiloV3.F(800).GetStringSize(sub, HorizontalAlignment.Left, -1, 11).X, cab.Position.Y + 38), Lang.F("{0} online", nOnline), HorizontalAlignment.Left, -1, 11, EstiloV3.Verde);
        for (int i = 0; i < 2; i++)                                                                  //abas de status no canto do cabeçalho
        {
            var r = FiltroRect(i);
            // Tab 0 is active when _soOnline is false, tab 1 when it is true.
            bool ativo = (i == 1) == _soOnline;
            DrawStyleBox(EstiloV3.Caixa(ativo ? EstiloV3.Azul : EstiloV3.C("3A4A5E"), ativo ? EstiloV3.C("6B8AB0") : EstiloV3.C("6E7E92"), 1, 5), r);
            DrawString(EstiloV3.F(800), new Vector2(r.Position.X, r.End.Y - 7), Lang.T(i == 0 ? "Todos" : "Online"), HorizontalAlignment.Center, r.Size.X, 11, ativo ? Godot.Colors.White : EstiloV3.C("E0B33B"));
        }
        DrawStyleBox(EstiloV3.Caixa(EstiloV3.C("F6F9FD"), EstiloV3.Linha, 1, 4), new Rect2(PAD, LISTTOP, W - PAD * 2, LISTH));
        var pRect = new Rect2(5, H - RODAPE - 5, W - 10, RODAPE);                                    //rodapé
        DrawRect(pRect, EstiloV3.C("001D3A"), true);
        DrawRect(new Rect2(pRect.Position, new Vector2(pRect.Size.X, 1)), EstiloV3.Linha, true);
    }

    /// <summary>Uma linha da lista: faixa de status + silhueta + nome + badge ONLINE/OFFLINE + chips Cochichar/Correio/Convidar/Remover.</summary>
    private sealed partial class FriendRow : Control
    {
        /// <summary>
        /// Friend shown by this card; _Draw, _Process and Ativo dereference it, so it must be set
        /// before the row enters the tree.
        /// </summary>
        public FriendInfo? Info;
        public Action<int>? Invoke;            //0 cochichar · 1 correio · 2 convidar · 3 remover
        /// <summary>
        /// Receives the click point converted to screen coordinates.
        /// </summary>
        public Action<Vector2>? Menu;

        /// <summary>
        /// _sobre eases toward _alvo (0 or 1) and drives the border tint and whether chips react.
        /// </summary>
        private float _sobre, _alvo;
        private double _t;

        public FriendRow()
        {
            MouseFilter = MouseFilterEnum.Stop;
            TooltipText = " ";                 //texto não vazio para que _GetTooltip seja consultado sobre os chips
        }

        private static readonly string[] _dica = ["Cochichar", "Enviar correio", "Convidar para o grupo", "Remover amigo"];

        /// <summary>
        /// Returns a tip only over a chip, using the same index order as _dica and the chip icons.
        /// </summary>
        public override string? _GetTooltip(Vector2 p)
        {
            int i = BotaoEm(p);
            return i < 0 ? null : Lang.T(_dica[i]);
        }

        public override void _Notification(int what)
        {
            if (what == NotificationMouseEnter) _alvo = 1;
            else if (what == NotificationMouseExit) _alvo = 0;
        }

        public override void _Process(double delta)
        {
            _t += delta; float ant = _sobre;
            // Moves 8 units per second, so a full hover fade takes 0.125 s.
            _sobre = Mathf.MoveToward(_sobre, _alvo, (float)delta * 8f);
            // Online cards redraw every frame; offline ones only while the hover fade is moving.
            if (ant != _sobre || Info!.Online) QueueRedraw();
        }

        /// <summary>
        /// Four 24 px chips 28 px apart, right-aligned and vertically centred: chip 0 starts at
        /// Size.X - 116 and chip 3 ends at Size.X - 8.
        /// </summary>
        private Rect2 BotaoRect(int i) => new(Size.X - 112 - 4 + i * 28, (Size.Y - 24) / 2, 24, 24);    //chips sobre a parte direita

        private bool Ativo(int i) => i == 1 || i == 3 || Info!.Online;     //correio e remover são sempre possíveis

        private int BotaoEm(Vector2 p)
        {
            // Chips stay inert until the hover fade passes halfway, so a click on an unhovered
            // card never hits a chip.
            if (_sobre < 0.5f) return -1;
            for (int i = 0; i < 4; i++)
                if (BotaoRect(i).HasPoint(p)) return i;
            return -1;
        }

        public override void _GuiInput(InputEvent e)
        {
            if (e is InputEventMouseMotion mm)             //cursor de mão só sobre um chip ativo, seta nas outras partes
            {
                int i = BotaoEm(mm.Position);
                MouseDefaultCursorShape = i >= 0 && Ativo(i) ? CursorShape.PointingHand : CursorShape.Arrow;
                QueueRedraw();
            }
            if (e is not InputEventMouseButton { Pressed: true } mb) return;
            // Right click opens the window's menu at the pointer regardless of where on the card
            // it lands.
            if (mb.ButtonIndex == MouseButton.Right) { Menu?.Invoke(GetScreenTransform() * mb.Position); AcceptEvent(); return; }
            if (mb.ButtonIndex != MouseButton.Left) return;
            int chip = BotaoEm(mb.Position);
            // A click on a greyed-out chip is still consumed, so it cannot fall through to the
            // double-click path.
            if (chip >= 0) { if (Ativo(chip)) Invoke?.Invoke(chip); AcceptEvent(); }
            else if (mb.DoubleClick && Info!.Online) { Invoke?.Invoke(0); AcceptEvent(); }  //clique duplo num amigo online começa o cochicho
        }

        public override void _Draw()
        {
            var info = Info!;
            var card = new Rect2(0, 0, Size.X, Size.Y);
            // Hovering moves the border up to 35% toward the accent blue.
            var borda = (info.Online ? EstiloV3.C("5E79C2") : EstiloV3.C("90A5BD")).Lerp(EstiloV3.Azul, _sobre * .35f);
            DrawStyleBox(EstiloV3.Caixa(EstiloV3.C("EBF1F7"), borda, 1, 6), card);
            var faixa = new Rect2(card.Position + new Vector2(2, 2), new Vector2(card.Size.X - 4, 12));   //faixa de status em cima
            var pf = EstiloV3.Cantos(faixa, 5, 5, 0, 0);
            DrawPolygon(pf, EstiloV3.Degrade(pf, faixa, info.Online ? EstiloV3.C("8CEC5F") : EstiloV3.C("B9CDDE"), info.Online ? EstiloV3.C("49C033") : EstiloV3.C("90A5BD")));
            // Silhouette scales with the card: at the 42 px height av = 22, giving a head of
            // radius about 5.6 centred near (23, 17.5) and a body box of about 15 x 10 below it.
            float av = Size.Y - 12 - 8;                                                                 //silhueta redonda
            float ax = 12, ay = 10;
            var azul = info.Online ? EstiloV3.C("6B9CE0") : EstiloV3.C("A9B8CE");
            DrawCircle(new Vector2(ax + av / 2, ay + av * .34f), av * .255f, azul);
            var corpo = new Rect2(ax + av * .16f, ay + av * .52f, av * .68f, av * .46f);
            var pc = EstiloV3.Cantos(corpo, av / 2);
            DrawPolygon(pc, EstiloV3.Degrade(pc, corpo, azul, azul.Darkened(.1f)));
            float x = 12 + av + 10f;                                                                    //nome + badge ONLINE / OFFLINE
            DrawString(EstiloV3.F(900), new Vector2(x, card.GetCenter().Y - 1 + 6), info.Name, HorizontalAlignment.Left, -1, 13, EstiloV3.Marinho);
            float w = EstiloV3.F(900).GetStringSize(info.Name, HorizontalAlignment.Left, -1, 13).X;
            bool on = info.Online;
            string badge = Lang.T(on ? "ONLINE" : "OFFLINE");
            var fb = EstiloV3.F(900).GetStringSize(badge, HorizontalAlignment.Left, -1, 10).X;
            // Badge width wraps the measured label plus padding, 4 px wider when online; on a 42
            // px card the badge top is y 14 and it is 15 px tall.
            float bx = x + w + 7, by = card.GetCenter().Y - 7, bw = (on ? 11f : 7f) + 4f + fb + 9f, bh = 15f;
            DrawStyleBox(EstiloV3.Caixa(on ? EstiloV3.C("FFFFFF").Lerp(EstiloV3.C("3E8718"), .45f) : EstiloV3.C("FFFFFF"), EstiloV3.C(on ? "AFCB8F" : "ABB6CF"), 1, 7), new Rect2(bx, by, bw, bh));
            float dex = bx + 9 + 5.5f;
            //pino de status dentro do badge
            DrawCircle(new Vector2(dex, by + 5), 3.3f, EstiloV3.C("5DC67D")); DrawRect(new Rect2(dex - 0.9f, by + 7, 1.8f, 5.2f), EstiloV3.C("5DC67D"));
            if (!on)
            {
                // Offline only: two stacks of five 1 px strips, 5 px wide, centred at by + 3.5 and
                // by + 11.5 and shifted right by half of (label width - 7); each middle strip uses
                // the lighter 0.72 alpha.
                float xw = (fb - 7) / 2f;
                var CONTRASTE = new Color(.10f, .14f, .27f);
                var CS = new Color(CONTRASTE.R, CONTRASTE.G, CONTRASTE.B, .90f);
                var AC = new Color(CONTRASTE.R, CONTRASTE.G, CONTRASTE.B, .72f);
                for (int d = -2; d <= 2; d++)
                {
                    DrawRect(new Rect2(dex + 6.5f + xw, by + 11.5f + d, 5, 1), d == 0 ? AC : CS);
                    DrawRect(new Rect2(dex + 6.5f + xw, by + 3.5f + d, 5, 1), d == 0 ? AC : CS);
                }
            }
            DrawString(EstiloV3.F(900), new Vector2(dex + 4, by + bh - 5), badge, HorizontalAlignment.Left, -1, 10, on ? EstiloV3.C("4A7615") : EstiloV3.C("4A5777"));
            // Icon order matches chip indices and _dica: chat, mail, invite, close.
            var ic = new[] { "chat", "mail", "invite", "close" };                                       //chips Cochichar / Correio / Convidar / Remover
            for (int i = 0; i < 4; i++)
            {
                var r = BotaoRect(i);
                var tx = ResourceCache.GetTexture($"{LoginScreen.UiDir}button\\{ic[i]}.bmp");
                // Chips that Ativo rejects are tinted with the line colour instead of white.
                if (tx != null) DrawTextureRect(tx, r, false, Ativo(i) ? Godot.Colors.White : EstiloV3.Linha);   //chip apagado quando o amigo está offline
            }
        }
    }
}
