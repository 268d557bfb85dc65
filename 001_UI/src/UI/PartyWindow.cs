/*
 * Builds the party window: a header drawn by hand, a scrolling list of member rows, and a footer
 * whose buttons depend on whether the player is in a party and whether an invite is being typed.
 * Rebuild runs on every Party.Changed event and recreates the rows and buttons only when a
 * signature string of the party state differs from the last one. Each MemberRow keeps its own
 * member and redraws every 0.1 s, so HP changes show without a rebuild. Clicks on the header's
 * experience chip, the close X and the right-click member menu go out through Party's optional
 * delegates.
 */
using System;
using System.Linq;
using Godot;
using EvneVik.Game;
using EvneVik.Resources;

namespace EvneVik.UI;

/// <summary>Janelinha de GRUPO (party). Lista dos membros com barra de HP, ONLINE/OFFLINE, "Criar grupo"/"Convidar"/"Sair do grupo", o nome do grupo e a configuração de experiência (De quem mata / Dividida).</summary>
public partial class PartyWindow : ThemedWindow
{
    /// <summary>
    /// Holds one MemberRow per member; lives inside _rolagem so a long list scrolls vertically.
    /// </summary>
    private VBoxContainer? _rows;
    private ScrollContainer? _rolagem;
    private HBoxContainer? _buttons;
    private LineEdit? _convite;
    /// <summary>
    /// True while the invite name field is shown; it decides both the footer buttons and whether
    /// _Draw shows the footer hint.
    /// </summary>
    private bool _convidando;
    /// <summary>
    /// Tracks whether the mouse is over the title-bar X, so a redraw happens only when this
    /// changes.
    /// </summary>
    private bool _sobreX;
    private PopupMenu? _menu;                              // opções num membro (lider: passar lideranca / expulsar)
    private PartyMember? _alvoMenu;
    /// <summary>
    /// Screen rectangle of the experience chip, written by each _Draw pass and read by _GuiInput,
    /// so clicks are tested against the last drawn frame.
    /// </summary>
    private Rect2 _seloExp;                                // selo "De quem mata/Dividida" — clique alterna
    /// <summary>
    /// Vertical layout: list panel from TOPO (96) to 358, footer strip from 366 to 410, button row
    /// at 373, window height 415. PX is the height of each member row.
    /// </summary>
    private const float LARG = 420, PX = 50, GAPX = 10, _LINHA = 38, _TOPO_GRUPO = 50, TOPO = 96, ALTURA_LISTA = 262, H = 415;
    /// <summary>
    /// Last signature built by Rebuild; setting it to null forces the next Rebuild to recreate
    /// everything.
    /// </summary>
    private string? _sig;

    public override void _Ready()
    {
        // Lets ThemedWindow set itself up before the size and children are added here.
        base._Ready();
        Title = "Grupo";
        Size = new Vector2(LARG, H);

        // LISTA dos membros (área que dá rolagem quando há muitos)
        _rolagem = new ScrollContainer { Position = new Vector2(GAPX + 6, TOPO + 6), Size = new Vector2(LARG - (GAPX + 6) * 2, ALTURA_LISTA - 12),
            HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled };
        AddChild(_rolagem);
        // Width 384 (420 minus 2×16 inset, minus 4) matches each row's minimum width, so rows fill
        // the scroll area without a horizontal overflow.
        _rows = new VBoxContainer { CustomMinimumSize = new Vector2(LARG - (GAPX + 6) * 2 - 4, 0) };
        _rows.AddThemeConstantOverride("separation", 4);
        _rolagem.AddChild(_rows);

        // RODAPÉ dos botões + campo do convite
        _buttons = new HBoxContainer { Position = new Vector2(GAPX, TOPO + 277), Size = new Vector2(LARG - GAPX * 2, 32), Alignment = BoxContainer.AlignmentMode.End };
        _buttons.AddThemeConstantOverride("separation", 6);
        AddChild(_buttons);
        // Starts hidden; Rebuild shows it only in invite mode. MaxLength 23 matches the limit used
        // for the party name prompt.
        _convite = new LineEdit { PlaceholderText = Core.Lang.T("Nome exato do personagem"), Position = new Vector2(GAPX + 4, TOPO + 279), Size = new Vector2(196, 30), Visible = false, MaxLength = 23 };
        EstiloV3.Campo(_convite);
        // Pressing Enter in the field sends the invite, the same as the Convidar button.
        _convite.TextSubmitted += _ => EnviarConvite();
        AddChild(_convite);

        _menu = new PopupMenu();
        _menu.IdPressed += OnMenu;
        AddChild(_menu);

        // Subscribes before the first Rebuild so no change is missed; _ExitTree removes the
        // handler so a freed window is not called.
        Party.Changed += Rebuild;
        Rebuild();
    }

    public override void _ExitTree() { Party.Changed -= Rebuild; }

    /// <summary>Abre/fecha a janela (com o pulinho de abertura).</summary>
    public void Toggle()
    {
        if (Visible) { Close(); return; }
        // Resets invite mode and clears the signature, so opening always rebuilds from the current
        // party state even if it matches the last build.
        _convidando = false; _sig = null; Rebuild();
        Open(new Vector2(200, 120));
        EstiloV3.Pulinho(this);
    }

    /// <summary>
    /// Styled footer button: at least 84 px wide (or wider if its text needs it) and 30 px tall.
    /// With danger set, the normal, hover and pressed text colors are all made red.
    /// </summary>
    private static Button BtnV3(string text, Action cb, bool prim, bool danger = false)
    {
        var b = UiTheme.Button(text, cb, prim);
        EstiloV3.Botao(b, prim);
        if (danger)
            foreach (var c in new[] { "font_color", "font_hover_color", "font_pressed_color" })
                b.AddThemeColorOverride(c, EstiloV3.Vermelho);
        b.CustomMinimumSize = new Vector2(Mathf.Max(84f, b.GetCombinedMinimumSize().X), 30);
        return b;
    }

    private void Rebuild()
    {
        // Party.Changed can fire before _Ready has created the containers.
        if (_rows is null) return;   // chamado antes do _Ready criar o conteúdo
        // The signature covers name, share modes, invite mode and each member's id, leader flag,
        // online flag, map, level and job. For example, name "Caça" with modes 1, 0, 1 gives
        // "Caça|101|False|…". HP is left out, since rows redraw it on their own timer.
        string sig = Party.Name + "|" + Party.ExpShare + Party.ItemPick + Party.ItemShare + "|" + _convidando + "|"
            + string.Join(";", Party.Ordered.Select(m => $"{m.Aid}{m.Leader}{m.Online}{m.Map}{m.Level}{m.Job}"));
        if (sig == _sig) return;
        _sig = sig;
        // QueueFree removes the old children only at the end of the frame; the new rows are added
        // right away beside them.
        foreach (var c in _rows.GetChildren()) c.QueueFree();
        foreach (var c in _buttons!.GetChildren()) c.QueueFree();
        Title = Party.InParty ? Core.Lang.F("Grupo: {0}", Party.Name) : Core.Lang.T("Grupo");

        foreach (var m in Party.Ordered)
        {
            // The row captures m, so its right-click opens the menu for that exact member.
            var row = new MemberRow(m) { CustomMinimumSize = new Vector2(LARG - (GAPX + 6) * 2 - 4, PX) };
            row.OnRightClick = pos => AbrirMenuMembro(m, pos);
            _rows.AddChild(row);
        }

        if (!Party.InParty)
        {
            // Leaving a party also leaves invite mode, so the field is hidden again.
            _convidando = false;
            // Opens a name prompt (limit 23) and passes the entered name to Party.Create if that
            // delegate is set.
            _buttons.AddChild(BtnV3(Core.Lang.T("Criar grupo"), () =>
                TextPrompt.Ask(Core.Lang.T("Criar grupo"), Core.Lang.T("Nome do grupo"), Core.Lang.T("Ex.: Cacadores"),
                    name => Party.Create?.Invoke(name), 23), true));
        }
        else if (_convidando)
        {
            _buttons.AddChild(BtnV3(Core.Lang.T("Cancelar"), CancelarConvite, false));
            _buttons.AddChild(BtnV3(Core.Lang.T("Convidar"), EnviarConvite, true));
        }
        else
        {
            // Leaving asks for confirmation first; only a "yes" answer calls Party.Leave.
            _buttons.AddChild(BtnV3(Core.Lang.T("Sair"), () => ConfirmDialog.Ask(Core.Lang.T("Sair do grupo"), Core.Lang.T("Deseja mesmo sair do grupo?"), Core.Lang.T("Sair"), Core.Lang.T("Ficar"),
                yes => { if (yes) Party.Leave?.Invoke(); }), false, danger: true));
            // Enters invite mode, forces a rebuild so the footer switches to Cancelar/Convidar,
            // then focuses the name field.
            _buttons.AddChild(BtnV3(Core.Lang.T("Convidar"), () => { _convidando = true; _sig = null; Rebuild(); _convite!.GrabFocus(); }, true));
        }

        // Runs on every rebuild, so the field is visible only in invite mode. QueueRedraw then
        // updates the header and footer, which _Draw paints directly.
        _convite!.Visible = _convidando;
        QueueRedraw();
    }

    private void EnviarConvite()
    {
        // A name that is empty after trimming does nothing and stays in invite mode, so the user
        // can keep typing.
        string nome = _convite!.Text.Trim();
        if (nome.Length == 0) return;
        Party.Invite?.Invoke(nome);
        // After sending, the field is cleared and invite mode ends; the result of the invite is
        // not awaited here.
        _convite.Text = "";
        _convidando = false; _sig = null; Rebuild();
    }

    private void CancelarConvite()
    {
        _convidando = false; _sig = null; Rebuild();
    }

    /// <summary>Botao direito num membro: menu de gestão — Passar lideranca / Expulsar do grupo (só o líder, e nunca em si mesmo).</summary>
    private void AbrirMenuMembro(PartyMember m, Vector2 posGlobal)
    {
        // Non-leaders, and right-clicks on the player's own row, open no menu.
        if (!Party.IAmLeader || m.IsMe) return;
        // Stores the target for OnMenu, because PopupMenu only reports the chosen item id.
        _alvoMenu = m;
        _menu!.Clear();
        // Ids 1 and 2 here must match the checks in OnMenu.
        _menu.AddItem(Core.Lang.T("Passar lideranca"), 1);
        _menu.AddItem(Core.Lang.T("Expulsar do grupo"), 2);
        // The global click position is cast to integer pixels for the popup.
        _menu.Position = (Vector2I)posGlobal;
        _menu.Popup();
    }

    private void OnMenu(long id)
    {
        // Uses the member kept by the last AbrirMenuMembro, so it acts on whoever was
        // right-clicked most recently.
        var m = _alvoMenu;
        if (m is null) return;
        // Making someone leader happens at once; expelling goes through a confirmation that
        // captures m, so the answer applies to that member even if another menu is opened later.
        if (id == 1) Party.MakeLeader?.Invoke(m);
        else if (id == 2)
            ConfirmDialog.Ask(Core.Lang.T("Expulsar"), Core.Lang.F("Expulsar {0} do grupo?", m.Name), Core.Lang.T("Expulsar"), Core.Lang.T("Cancelar"),
                v => { if (v) Party.Expel?.Invoke(m); });
    }

    /// <summary>Selo "De quem mata/Dividida" pode alternar? Só o dono num grupo, e fora do modo "Compartilhada completa" (ExpShare==2).</summary>
    private bool PodeTrocarExp => Party.InParty && Party.IAmLeader && Party.ExpShare != 2;

    public override void _GuiInput(InputEvent e)
    {
        // The X is checked before the chip, so a click over both closes the window.
        if (e is InputEventMouseButton mb && mb.Pressed && mb.ButtonIndex == MouseButton.Left)
        {
            if (EstiloV3.NoX(mb.Position, Size)) { Close(); AcceptEvent(); return; }
            if (PodeTrocarExp && _seloExp.HasPoint(mb.Position))   // alterna entre De quem mata (0) e Dividida (1)
            {
                // Sends true when the current mode is 0, switching to divided (1), and false when
                // it is 1, switching back. The window changes when Party raises Changed and a
                // redraw follows.
                Party.SetExpShare?.Invoke(Party.ExpShare != 1);
                AcceptEvent(); return;
            }
        }
        if (e is InputEventMouseMotion mm)
        {
            // The chip hover counts only when it can actually be toggled, so the pointing-hand
            // cursor marks clickable areas only.
            bool noX = EstiloV3.NoX(mm.Position, Size), hoverSelo = PodeTrocarExp && _seloExp.HasPoint(mm.Position);
            if (noX != _sobreX) { _sobreX = noX; QueueRedraw(); }
            MouseDefaultCursorShape = noX || hoverSelo ? CursorShape.PointingHand : CursorShape.Arrow;
        }
        base._GuiInput(e);
    }

    public override void _Notification(int what)
    {
        // Clears the X highlight when the mouse leaves the window; otherwise it would stay lit.
        if (what == NotificationMouseExit && _sobreX) { _sobreX = false; QueueRedraw(); }
    }

    public override void _Draw()
    {
        EstiloV3.DesenharMoldura(this, Size);
        EstiloV3.DesenharTitulo(this, Size, Core.Lang.T("Grupo"), _sobreX);

        // CABEÇALHO do grupo: sombra + caixa com borda arredondada
        var cab = new Rect2(8, 38, LARG - 16, 50);
        // A copy of the header box offset 2 px down is drawn first, so it shows as a shadow below
        // the real box.
        DrawStyleBox(EstiloV3.Caixa(EstiloV3.C("dbe6f6"), new Color(0, 0, 0, 0), 0, 5), new Rect2(cab.Position + new Vector2(0, 2), cab.Size));
        DrawStyleBox(EstiloV3.Caixa(EstiloV3.Papel, EstiloV3.Linha, 1, 5), cab);

        // ÍCONE do grupo — brasão redondo com brilho e gradiente + icon_party.bmp por cima
        var ic = new Rect2(cab.Position.X + 8, cab.Position.Y + 6, 38, 38);
        // Three glow rings are drawn from largest to smallest: grown by 4.5, 3 and 1.5 px with
        // corner radii 9, 8 and 7. The faint blue layers therefore stack toward the icon.
        for (int g = 3; g >= 1; g--)
            DrawStyleBox(EstiloV3.Caixa(new Color(EstiloV3.Azul, 0.08f), new Color(0, 0, 0, 0), 0, 6 + g), ic.Grow(g * 1.5f));
        var icPts = EstiloV3.Cantos(ic, 6);
        DrawPolygon(icPts, EstiloV3.Degrade(icPts, ic, EstiloV3.C("f7faff"), EstiloV3.C("e3ebf7")));
        DrawStyleBox(EstiloV3.Caixa(new Color(0, 0, 0, 0), EstiloV3.C("b9c9e6"), 1, 6), ic);
        var imgIc = ResourceCache.GetTexture($"{LoginScreen.UiDir}achievement_re\\icon_party.bmp");
        // The party icon is optional; a missing texture leaves just the drawn badge.
        if (imgIc != null) DrawTextureRect(imgIc, new Rect2(ic.GetCenter() - new Vector2(19, 16), new Vector2(38, 32)), false);
        float fonteX = ic.End.X + 10;
        if (Party.InParty)
        {
            int online = Party.Members.Values.Count(m => m.Online);
            // The party name is clipped to 180 px so it does not run into the chips on the right.
            DrawString(EstiloV3.F(900), new Vector2(fonteX, cab.Position.Y + 22), Party.Name, HorizontalAlignment.Left, 180, 15, EstiloV3.Marinho);
            string resto = Core.Lang.F("{0} membro(s)", Party.Members.Count) + "  ·  ";
            DrawString(EstiloV3.F(800), new Vector2(fonteX, cab.Position.Y + 39), resto, HorizontalAlignment.Left, -1, 11, EstiloV3.Apagado);
            // The "online" count starts where the measured width of the member-count text ends, so
            // the two strings read as one line in two colors.
            DrawString(EstiloV3.F(900), new Vector2(fonteX + EstiloV3.F(800).GetStringSize(resto, HorizontalAlignment.Left, -1, 11).X, cab.Position.Y + 39),
                Core.Lang.F("{0} online", online), HorizontalAlignment.Left, -1, 11, EstiloV3.Verde);

            // SELOS à direita do nome — "De quem mata/Dividida" é o CONFIGURÁVEL (clique troca, só o dono e só fora da "Compartilhada completa"); "Itens:" só informa o modo de pegar os itens
            string exp = Party.ExpShare == 1 ? Core.Lang.T("dividida") : Core.Lang.T("de quem mata");
            // Item modes map by the (pick, share) pair; (1,1) and any other values fall to
            // "rodizio e divididos".
            string itens = (Party.ItemPick, Party.ItemShare) switch
            {
                (0, 0) => Core.Lang.T("de quem pega"), (1, 0) => Core.Lang.T("no rodizio"), (0, 1) => Core.Lang.T("divididos"), _ => Core.Lang.T("rodizio e divididos"),
            };
            // Both chips are right-aligned 8 px inside the header. Only the experience chip's
            // rectangle is kept for click testing; the items chip is display only.
            _seloExp = Selo(cab.End.X - 8, cab.Position.Y + 7, Core.Lang.T("Experiencia"), exp, PodeTrocarExp);
            Selo(cab.End.X - 8, cab.Position.Y + 27, Core.Lang.T("Itens"), itens, false);
        }
        else
        {
            DrawString(EstiloV3.F(900), new Vector2(fonteX, cab.Position.Y + 22), Core.Lang.T("Sem grupo"), HorizontalAlignment.Left, -1, 15, EstiloV3.Marinho);
            DrawString(EstiloV3.F(800), new Vector2(fonteX, cab.Position.Y + 39), Core.Lang.T("A experiencia pode ser dividida entre todos"), HorizontalAlignment.Left, -1, 11, EstiloV3.Apagado);
        }

        // PAINEL da lista: fundo claro + borda fina arredondada
        var lista = new Rect2(10, TOPO, LARG - 20, ALTURA_LISTA);
        DrawStyleBox(EstiloV3.Caixa(EstiloV3.C("f7faff"), EstiloV3.Linha, 1, 4), lista);
        if (!Party.InParty)
        {
            // sem grupo: pictograma de pessoas + texto, no mesmo painel arredondado da lista (sai assim que entrar num grupo)
            var cx = lista.GetCenter() + new Vector2(0, -26);
            // Three person figures are drawn: two back ones at x ±22 (size 11, half alpha, lowered
            // 4 px) and a front one at the center (size 14, alpha 0.9). Each has a head circle of
            // radius size×0.62 and an arc from π to 2π, which is the upper half in screen
            // coordinates, as shoulders.
            foreach (var (ox, rr, al) in new[] { (-22, 11f, 0.5f), (22f, 11f, 0.5f), (0f, 14f, 0.9f) })
            {
                DrawCircle(cx + new Vector2(ox, -8 + (rr < 14 ? 4 : 0)), rr * 0.62f, new Color(EstiloV3.Azul, al));
                DrawArc(cx + new Vector2(ox, 16 + (rr < 14 ? 4 : 0)), rr, Mathf.Pi, Mathf.Tau, 16, new Color(EstiloV3.Azul, al), 5, true);
            }
            DrawString(EstiloV3.F(900), new Vector2(lista.Position.X, cx.Y + 44), Core.Lang.T("Voce nao esta em um grupo"), HorizontalAlignment.Center, lista.Size.X, 13, EstiloV3.Marinho);
            DrawString(EstiloV3.F(700), new Vector2(lista.Position.X, cx.Y + 62), Core.Lang.T("Crie um grupo e convide seus amigos para cacar juntos!"), HorizontalAlignment.Center, lista.Size.X, 11, EstiloV3.Apagado);
        }

        // RODAPÉ: faixa clara com linha no topo + dica
        var rodape = new Rect2(5, TOPO + ALTURA_LISTA + 8, LARG - 10, 44);
        DrawRect(rodape, EstiloV3.C("f5f8fc"));
        DrawRect(new Rect2(rodape.Position, new Vector2(rodape.Size.X, 1)), EstiloV3.Linha);
        // The hint is hidden in invite mode, where the name field covers that part of the footer;
        // leaders get the right-click tip instead of the generic one.
        if (Party.InParty && !_convidando)
            DrawString(EstiloV3.F(700), new Vector2(12, TOPO + ALTURA_LISTA + 34), Core.Lang.T(Party.IAmLeader ? "Botao direito num membro: opcoes do lider" : "Convide amigos para cacar juntos"),
                HorizontalAlignment.Left, -1, 10, EstiloV3.Apagado);
    }

    /// <summary>Selo do cabeçalho: rótulo à esquerda + chip com o valor; devolve o retângulo do chip (clicável para o configurável).</summary>
    private Rect2 Selo(float direita, float y, string nome, string valor, bool clicavel)
    {
        // The chip is the value's text width plus 14 px, and 16 px tall. For example, a 60 px
        // value gives a 74 px chip ending at the given right edge.
        float larg = EstiloV3.F(900).GetStringSize(valor, HorizontalAlignment.Left, -1, 10).X + 14;
        var chip = new Rect2(direita - larg, y, larg, 16);
        DrawStyleBox(EstiloV3.Caixa(clicavel ? EstiloV3.C("e8f0fc") : EstiloV3.Papel,
            clicavel ? EstiloV3.C("8fb0e0") : EstiloV3.Linha, 1, 8), chip);
        DrawString(EstiloV3.F(900), new Vector2(chip.Position.X, chip.End.Y - 4), valor, HorizontalAlignment.Center, larg, 10, EstiloV3.Azul);
        // The label is right-aligned in the space from x=0 to 5 px left of the chip, so it always
        // ends just before the chip.
        DrawString(EstiloV3.F(800), new Vector2(0, chip.End.Y - 4), nome, HorizontalAlignment.Right, chip.Position.X - 5, 10, EstiloV3.Apagado);
        return chip;
    }

    /// <summary>Ícone da classe caída (die), usado quando o membro está morto ou offline.</summary>
    internal static Texture2D? IconeCaido(int job)
        => ResourceCache.GetTexture($"{LoginScreen.UiDir}renewalparty\\icon_jobs_{job}_die.bmp");

    /// <summary>Uma linha de membro: avatar redondo da classe + nome (e marca "voce") + nível · classe + mapa + barra de HP à direita.</summary>
    private sealed partial class MemberRow : Control
    {
        private readonly PartyMember _m;
        public Action<Vector2>? OnRightClick;
        private bool _hover;
        /// <summary>
        /// Countdown to the next redraw; it starts at 0, so the first frame redraws right away.
        /// </summary>
        private double _redraw;

        /// <summary>
        /// Leaves _m null; _Draw checks for this and draws nothing.
        /// </summary>
        public MemberRow() { }
        /// <summary>
        /// Stop makes the row take mouse events, so it gets hover notifications and right-clicks
        /// instead of passing them on.
        /// </summary>
        public MemberRow(PartyMember m) { _m = m; MouseFilter = MouseFilterEnum.Stop; }

        public override void _Process(double delta)   // redesenha a cada 0,1 s (HP/mapa ao vivo)
        {
            // Subtracts the frame time and redraws only when the countdown runs out, so HP and map
            // are refreshed about ten times per second.
            if ((_redraw -= delta) > 0) return;
            _redraw = 0.1;
            QueueRedraw();
        }

        public override void _Notification(int what)
        {
            if (what == NotificationMouseEnter) { _hover = true; QueueRedraw(); }
            if (what == NotificationMouseExit) { _hover = false; QueueRedraw(); }
        }

        public override void _GuiInput(InputEvent e)
        {
            if (e is InputEventMouseButton mb && mb.Pressed && mb.ButtonIndex == MouseButton.Right)
            {
                // GetScreenTransform turns the row-local click into screen coordinates, which
                // AbrirMenuMembro uses as the popup position.
                OnRightClick?.Invoke(GetScreenTransform() * mb.Position);   // posição global (menu abre onde clicou)
                AcceptEvent();
            }
        }

        public override void _Draw()
        {
            if (_m is null) return;
            // On hover the card is drawn 1 px higher, which gives it a small lifted look.
            float ol = _hover ? -1 : 0;
            var rect = new Rect2(0, ol, Size.X, Size.Y - 2);   // 2px gap entre linhas
            // Only online members can be dead. HP of 0 counts as dead only when MaxHp is known
            // (above 0), so a member with no HP data yet is not shown as dead.
            bool dead = _m.Online && (_m.Dead || (_m.MaxHp > 0 && _m.Hp <= 0));
            // Offline members are drawn at 60% opacity in the card, icon and name.
            float a = _m.Online ? 1f : 0.6f;

            DrawStyleBox(EstiloV3.Caixa(new Color(_hover ? EstiloV3.C("f4f8fe") : EstiloV3.Papel, a), _hover ? EstiloV3.C("b9c9e6") : EstiloV3.Linha, 1, 4), rect);
            if (_m.IsMe)
                DrawStyleBox(new StyleBoxFlat { BgColor = EstiloV3.Azul, CornerRadiusTopLeft = 4, CornerRadiusBottomLeft = 4 },
                    new Rect2(rect.Position, new Vector2(3, rect.Size.Y)));

            // AVATAR — brasão redondo com gradiente
            var ic = new Rect2(9, rect.Position.Y + (rect.Size.Y - 34) / 2, 34, 34);
            var icPts = EstiloV3.Cantos(ic, 5);
            DrawPolygon(icPts, EstiloV3.Degrade(icPts, ic, EstiloV3.C("f7faff"), EstiloV3.C("e3ebf7")));
            DrawStyleBox(EstiloV3.Caixa(new Color(0, 0, 0, 0), EstiloV3.C("c6d6ee"), 1, 5), ic);
            // Online, living members get the normal class icon. Dead or offline members get the
            // "die" icon, or the normal icon if that texture is missing.
            var icon = !dead && _m.Online ? EstiloV3.IconeDaClasse(_m.Job) : PartyWindow.IconeCaido(_m.Job) ?? EstiloV3.IconeDaClasse(_m.Job);
            if (icon != null)
                DrawTextureRect(icon, new Rect2(ic.GetCenter() - new Vector2(12.5f, 12.5f), new Vector2(25, 25)), false, new Color(1, 1, 1, a));
            var ponto = new Vector2(ic.End.X, ic.End.Y) - new Vector2(2, 2);   // bolinha de status sobre o canto do avatar
            DrawCircle(ponto, 6, EstiloV3.Papel);     // anel branco pra destacar sobre o brasão
            // Status dot: red when dead, green when online, gray when offline.
            DrawCircle(ponto, 4.3f, dead ? EstiloV3.Vermelho : _m.Online ? EstiloV3.Verde : EstiloV3.C("9aa6bb"));

            float fonteX = ic.End.X + 9;
            float l1 = rect.Position.Y + 20;
            if (_m.Leader)                     // coroinha dourada na linha do nome
            {
                var c = new Vector2(fonteX + 7, l1 - 5);
                DrawColoredPolygon(new[] { c + new Vector2(-7, 5), c + new Vector2(-7, -3), c + new Vector2(-3.5f, 1), c + new Vector2(0, -6), c + new Vector2(3.5f, 1), c + new Vector2(7, -3), c + new Vector2(7, 5) }, EstiloV3.C("e8ad2a"));
                // The crown takes 18 px, so the name and the "voce" pill move right to make room.
                fonteX += 18;
            }
            DrawString(EstiloV3.F(900), new Vector2(fonteX, l1), _m.Name, HorizontalAlignment.Left, 150, 13, new Color(EstiloV3.Tinta, a));
            if (_m.IsMe)   // selo "voce" (pilula azul no padrão das tags)
            {
                // The name's width is capped at 150, the same clip width used when drawing it, so
                // the pill sits right after the visible text.
                float la = Mathf.Min(150, EstiloV3.F(900).GetStringSize(_m.Name, HorizontalAlignment.Left, -1, 13).X);
                var selo = new Rect2(fonteX + la + 6, l1 - 11, EstiloV3.F(900).GetStringSize(Core.Lang.T("voce"), HorizontalAlignment.Left, -1, 9).X + 8, 13);
                DrawStyleBox(EstiloV3.Caixa(EstiloV3.Azul, new Color(0, 0, 0, 0), 0, 3), selo);
                DrawString(EstiloV3.F(900), new Vector2(selo.Position.X, selo.End.Y - 3), Core.Lang.T("voce"), HorizontalAlignment.Center, selo.Size.X, 9, Colors.White);
            }

            // LINHA de info: nv · classe · mapa (o mapa só quando online e se couber)
            string info = Core.Lang.F("Nv {0}  ·  {1}", _m.Level, Data.JobNames.Get(_m.Job));
            DrawString(EstiloV3.F(700), new Vector2(ic.End.X + 9, rect.Position.Y + 37), info, HorizontalAlignment.Left, -1, 10, EstiloV3.Apagado);
            if (_m.Online)
            {
                float lInfo = EstiloV3.F(700).GetStringSize(info, HorizontalAlignment.Left, -1, 10).X;
                // Space left for the map after the info text, with 150 px kept on the right for
                // the HP bar. For example, a row 384 wide with info 120 px wide starting at 52
                // leaves 384−150−172 = 62 px; the map is drawn only above 30 px and is clipped to
                // that width.
                float lMapa = Size.X - 150 - (ic.End.X + 9 + lInfo);
                if (lMapa > 30) DrawString(EstiloV3.F(800), new Vector2(ic.End.X + 9 + lInfo, rect.Position.Y + 37),
                    "  ·  " + Data.MapNames.Display(_m.Map.Replace(".gat", "")), HorizontalAlignment.Left, lMapa, 10, EstiloV3.Azul);
            }

            if (_m.Online)
            {
                // BARRA de HP + linha fina de SP (no próprio personagem, com os dados do HUD)
                var barra = new Rect2(Size.X - 140, rect.Position.Y + 12, 130, 13);
                int hp = _m.Hp, mx = _m.MaxHp, sp = 0, spm = 0;
                // For the player's own row, HP and SP come from the HUD. Other members keep sp and
                // spm at 0, so only the player's own row can show an SP bar.
                if (_m.IsMe && Hud.Instance is { } hud) { hp = hud.Hp; mx = hud.MaxHp; sp = hud.Sp; spm = hud.MaxSp; }
                PartyFrames.BarraHp(this, barra, hp, mx, dead);
                if (spm > 0)
                {
                    var barraSp = new Rect2(barra.Position.X, barra.End.Y + 4, barra.Size.X, 6);
                    DrawStyleBox(EstiloV3.Caixa(EstiloV3.C("e3ebf7"), new Color(0, 0, 0, 0), 0, 3), barraSp);
                    // SP is clamped to 0..1. Any non-zero fill is drawn at least 6 px wide so its
                    // rounded corners stay visible.
                    float relSp = Mathf.Clamp((float)sp / spm, 0f, 1f);
                    if (relSp > 0) DrawStyleBox(EstiloV3.Caixa(EstiloV3.C("4a78c9"), new Color(0, 0, 0, 0), 0, 3),
                        new Rect2(barraSp.Position, new Vector2(Mathf.Max(6, barraSp.Size.X * relSp), barraSp.Size.Y)));
                }
            }
            else
                DrawString(EstiloV3.F(800), new Vector2(0, rect.Position.Y + 29), Core.Lang.T("Offline"), HorizontalAlignment.Right, Size.X - 12, 11, EstiloV3.Apagado);
        }
    }
}
