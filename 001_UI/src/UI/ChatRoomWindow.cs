/*
 * Builds and runs the chat-room window. _Ready lays out a scrolling area of member chips, a bubble
 * conversation, a text field and a button bar, then subscribes to ChatRooms.Falou and
 * ChatRooms.Changed. Each Changed event runs Refresh, which closes the window when there is no
 * room, or clears the history and opens the window when a room is entered, then rebuilds the chips
 * and buttons. _Draw paints the title band, the member count, the public/private pill and the
 * footer directly onto the window. Right-clicking a chip stores that name and opens a popup whose
 * ids AoMenu turns into a kick, a handover of ownership or a whisper.
 */
using System;
using System.Linq;
using Godot;
using EvneVik.Core;
using EvneVik.Data;
using EvneVik.Game;

namespace EvneVik.UI;

/// <summary>A janela do ChatRoom: lista de membros em cima, conversa ao
/// centro, escrever embaixo. Abre sozinha ao entrar numa sala; fechar a
/// janela sai da sala.</summary>
public partial class ChatRoomWindow : ThemedWindow
{
    /// <summary>
    /// Every position and size in the window is derived from these two values.
    /// </summary>
    private const float Largura = 400f, Altura = 490f;
    // margem, espaco da faixa do titulo, area das fileiras de membros e altura da faixa do titulo
    private const float Margem = 12f, Topo = 46f, Fileiras = 62f, Faixa = 46f;

    private HFlowContainer? _rows;
    private Baloes? _conversa;
    private LineEdit? _escrever;
    private HBoxContainer? _buttons;
    private PopupMenu? _menu;
    /// <summary>
    /// Name of the member who was right-clicked last. It is set only when the popup opens, so a
    /// menu choice always acts on the chip that opened it.
    /// </summary>
    private string? _target;

    private float T0 => 37f;   // topo do conteudo

    public override void _Ready()
    {
        V3        = true;
        base._Ready();
        Title     = "Sala de chat";
        Hint      = "Alt+C";
        Size      = new Vector2(Largura, Altura);

        // The member area is 376 wide and 62 tall at y 85. Horizontal scrolling is off, so chips
        // can only wrap downward.
        var ss = new ScrollContainer
        {
            Position            = new Vector2(Margem, T0 + Topo + 2),
            Size                = new Vector2(Largura - Margem * 2, Fileiras),
            HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled
        };
        AddChild(ss);
        // sem coluna fixa: cada membro ocupa so o seu tamanho. As fileiras quebram de linha
        // e empilham em duas, tres, o que couber, sem buraco no meio.
        _rows = new HFlowContainer { CustomMinimumSize = new Vector2(Largura - Margem * 2 - 14, 0) };
        _rows.AddThemeConstantOverride("h_separation", 6);
        _rows.AddThemeConstantOverride("v_separation", 6);
        ss.AddChild(_rows);

        // The bar sits at y 451 and its buttons are pushed to the right.
        _buttons = new HBoxContainer { Position = new Vector2(Margem, Altura - 39), Size = new Vector2(Largura - Margem * 2, 30) };
        _buttons.Alignment = BoxContainer.AlignmentMode.End;
        _buttons.AddThemeConstantOverride("separation", 6);
        AddChild(_buttons);

        _menu = new PopupMenu();
        // AoMenu receives the id that was given to AddItem.
        _menu.IdPressed += AoMenu;
        AddChild(_menu);

        float cl = T0 + Topo + Fileiras + 10;
        // The bubbles sit at x 16, y 159 and are 233 tall (490 − 155 − 46 − 56).
        _conversa = new Baloes { Position = new Vector2(16, cl + 4), Size = new Vector2(Largura - 32, Altura - cl - 46 - 56) };
        AddChild(_conversa);

        // The input field sits at y 404, just above the 46-pixel footer.
        _escrever = new LineEdit
        {
            Position = new Vector2(Margem, Altura - 46 - 40),
            Size = new Vector2(Largura - Margem * 2, 30),
            MaxLength = 200,
            PlaceholderText = Lang.T("Escreva aqui e aperte Enter")
        };
        EstiloV3.Campo(_escrever, 12);
        _escrever.TextSubmitted += AoEnviar;
        AddChild(_escrever);

        // These are static events, so _ExitTree must remove them; otherwise they would keep
        // calling a freed window.
        ChatRooms.Falou += AoFalar;
        ChatRooms.Changed += Refresh;
        // Refreshing once here means a window created while already in a room opens at once.
        Refresh();
    }

    public override void _ExitTree()
    {
        ChatRooms.Changed -= Refresh;
        ChatRooms.Falou -= AoFalar;
    }

    private void Refresh()
    {
        if (_rows == null) return;
        // With no room, the shared history is cleared. Close only calls Leave when InRoom is true,
        // so closing here does not leave a second time.
        if (!ChatRooms.InRoom)
        {
            ChatRooms.Historico.Clear();
            _conversa?.Limpar();
            if (Visible)
                Close();
            return;
        }
        // Entering a room while hidden: the conversation is cleared, the window opens and the
        // field takes focus on a later frame.
        if (!Visible)
        {
            // ao abrir, a conversa comeca limpa
            ChatRooms.Historico.Clear();
            _conversa?.Limpar();
            Open();
            _escrever?.CallDeferred(Godot.Control.MethodName.GrabFocus);
        }

        // QueueFree drops the old chips at the end of the frame, while the new ones are added
        // right away.
        foreach (var fi in _rows.GetChildren())
            fi.QueueFree();
        // o dono sempre na frente
        foreach (var m in ChatRooms.Members.OrderByDescending(m => m.Item2))
        {
            // Copying into locals makes each closure capture its own member.
            string nm = m.Item1;
            bool owner = m.Item2;
            var membro = new Membro { Nome = nm, Dono = owner };
            membro.AoDireito = pos =>
            {
                // Right-clicking your own chip does nothing. The comparison uses the display form
                // of the session name.
                if (nm == Enc.ToDisplay(Session.Current?.Name ?? "")) return;
                _target = nm;
                _menu!.Clear();
                // Whisper (3) is always offered. Kick (1) and handover (2) are added only for the
                // owner.
                _menu.AddItem(Lang.T("Sussurrar"), 3);
                if (ChatRooms.IAmOwner)
                {
                    _menu.AddItem(Lang.T("Expulsar da sala"), 1);
                    _menu.AddItem(Lang.T("Passar lideranca"), 2);
                }
                // pos is already in screen coordinates from Membro, and the cast drops the
                // fractional part.
                _menu.Position = (Vector2I)pos;
                _menu.Popup();
            };
            _rows.AddChild(membro);
        }

        // The buttons are rebuilt every time because Editar depends on IAmOwner, which can change.
        foreach (var ch in _buttons!.GetChildren())
            ch.QueueFree();
        if (ChatRooms.IAmOwner)
            _buttons.AddChild(EstiloV3.BotaoV3(Lang.T("Editar"), () => ChatRoomCreateWindow.Show(true)));
        var sair = EstiloV3.BotaoV3(Lang.T("Sair da sala"), () => ChatRooms.Leave?.Invoke());
        // The red is applied to the normal, hover and pressed text states.
        foreach (var s in new[] { "font_color", "font_hover_color", "font_pressed_color" })
            sair.AddThemeColorOverride(s, EstiloV3.Vermelho);
        _buttons.AddChild(sair);
        QueueRedraw();
    }

    /// <summary>
    /// Closing the window by any path while in a room leaves the room.
    /// </summary>
    public override void Close()
    {
        if (ChatRooms.InRoom)
            ChatRooms.Leave?.Invoke();
        base.Close();
    }

    public override void _Draw()
    {
        base._Draw();
        // The title band is 388 by 46 at (6, 32), with a 1-pixel line under it.
        var box = new Rect2(6, T0 - 5, Largura - 12, Faixa);
        DrawRect(box, EstiloV3.C("eef3fb"));
        DrawRect(new Rect2(box.Position.X, box.End.Y, box.Size.X, 1), EstiloV3.Linha);
        // o nome da sala numa linha, a contagem na linha de baixo
        string tit = ChatRooms.CurrentTitle ?? "";
        // The title is clipped at 250 pixels so it stays clear of the pill on the right.
        DrawString(EstiloV3.F(900), new Vector2(16, box.Position.Y + 21), tit, HorizontalAlignment.Left, 250, 14, EstiloV3.Marinho);
        string cnt = ChatRooms.InRoom ? Lang.F("{0} / {1} pessoas", ChatRooms.Members.Count, ChatRooms.CurrentLimit) : "";
        DrawString(EstiloV3.F(800), new Vector2(16, box.Position.Y + 37), cnt, HorizontalAlignment.Left, -1f, 10, EstiloV3.Apagado);
        // publica ou privada, la no canto: privada com um cadeado,
        // publica com um circulo cruzado. Desenho, nao emoji.
        bool priv    = ChatRooms.CurrentType == 0;
        string rot   = Lang.T(priv ? "Privada" : "Publica");
        // The pill width is the text width plus 26. The icon centre is 11 in, and the text starts
        // at 18.
        float rw     = EstiloV3.F(900).GetStringSize(rot, HorizontalAlignment.Left, -1f, 10).X + 26;
        var   pil    = new Rect2(Largura - 16 - rw, box.GetCenter().Y - 10, rw, 20);
        DrawStyleBox(EstiloV3.Caixa(priv ? EstiloV3.C("fff4e2") : EstiloV3.C("eef3fb"), priv ? EstiloV3.C("f0b080") : EstiloV3.Linha, 1, 10), pil);
        var ice = new Vector2(pil.Position.X + 11, pil.GetCenter().Y);
        var cor = priv ? EstiloV3.C("d9822b") : EstiloV3.Azul;
        if (priv)
        {
            // The lock is an arc from Pi to Tau, which is the upper half with y pointing down,
            // over an 8 by 6 body.
            DrawArc    (ice + new Vector2(0, -2), 3f, Mathf.Pi, Mathf.Tau, 8, cor, 1.5f);
            DrawRect   (new Rect2(ice + new Vector2(-4, -1), new Vector2(8, 6)), cor);
        }
        else
        {
            DrawArc    (ice, 4.5f, 0f, Mathf.Tau, 16, cor, 1.3f);
            DrawLine   (ice + new Vector2(-4.5f, 0), ice + new Vector2(4.5f, 0), cor, 1f);
            DrawLine   (ice + new Vector2(0, -4.5f), ice + new Vector2(0, 4.5f), cor, 1f);
        }
        DrawString(EstiloV3.F(900), new Vector2(pil.Position.X + 18, pil.End.Y - 6), rot, HorizontalAlignment.Left, -1f, 10, cor);

        // The paper box starts at y 155 and is 241 tall. That puts it 4 pixels outside the bubble
        // area on each side.
        float th = T0 + Topo + Fileiras + 10;
        DrawStyleBox(EstiloV3.Caixa(EstiloV3.Papel, EstiloV3.Linha, 1, 4), new Rect2(12, th, Largura - 24, Altura - th - 46 - 48));
        // The footer starts at y 444.
        var rod = new Rect2(5, Altura - 46, Largura - 10, 41);   // la em baixo, faixa inteira
        DrawRect(rod, EstiloV3.C("eef3fb"));
        DrawRect(new Rect2(rod.Position, new Vector2(rod.Size.X, 1)), EstiloV3.Linha);
        if (ChatRooms.IAmOwner)
            DrawString(EstiloV3.F(700), new Vector2(12, rod.GetCenter().Y + 4), Lang.T("Dono: botao direito numa pessoa para expulsar"),
                HorizontalAlignment.Left, 200, 10, EstiloV3.Apagado);
    }

    // o que foi escolhido no menu da pessoa
    private void AoMenu(long d)
    {
        if (_target == null) return;
        if (d == 1) { ChatRooms.Kick?.Invoke(_target); return; }
        if (d == 2) { ChatRooms.GiveOwner?.Invoke(_target); return; }
        // Any other id is ignored.
        if (d == 3) Hud.Instance?.StartWhisper(_target);
    }

    // uma fala da sala ("nome : texto") vira um balao; a minha fica do lado direito
    private void AoFalar(string texto)
    {
        string eu = Enc.ToDisplay(Session.Current?.Name ?? "");
        // A line counts as mine only if it begins with my name plus " : ". An empty session name
        // never matches.
        bool meu = eu.Length > 0 && texto.StartsWith(eu + " : ", StringComparison.Ordinal);
        // Turning each "[" into "[lb]" keeps typed brackets from acting as BBCode before
        // ParaBbcode adds item links. A clicked link shows item info if it resolves to an item,
        // and otherwise goes to AbrirNavi.
        _conversa?.Adicionar(ItemLink.ParaBbcode(texto.Replace("[", "[lb]"), meu ? "#ffe9a8" : "#1f55c0"), meu, DateTime.Now.ToString("HH:mm"), m =>
        {
            if (ItemLink.DoLink(m) is { } it) InventoryWindow.ShowInfo?.Invoke(it.ItemId, it);
            else InventoryWindow.AbrirNavi(m);
        });
    }

    private void AoEnviar(string e)
    {
        // The field is cleared even when the text is blank, and text that is only spaces is not
        // sent.
        e = e.Trim();
        _escrever!.Text = "";
        if (e.Length > 0)
            ChatRooms.Enviar?.Invoke(e);
    }

    // nome + coroa ou ponto, do jeito que aparece na lista. Botao direito
    // numa pessoa abre o menu com o que da pra fazer com ela.
    private sealed partial class Membro : Control
    {
        /// <summary>
        /// Nome and Dono must be set before AddChild, because _Ready reads them to size the chip.
        /// </summary>
        public string Nome = "";
        public bool Dono;
        public Action<Vector2>? AoDireito;
        private bool _sobre;

        /// <summary>
        /// Pass lets the chip get hover and right-clicks while the scroll container still receives
        /// the input.
        /// </summary>
        public Membro() { this.MouseFilter = MouseFilterEnum.Pass; }
        public override void _Ready()
        {
            // The width is the name's width at size 12 plus 44 with the crown or 38 with the dot,
            // capped at 200. For example, an 80-pixel owner name gives 124.
            float w = EstiloV3.F(800).GetStringSize(Nome, HorizontalAlignment.Left, -1f, 12).X + (Dono ? 44 : 38);
            CustomMinimumSize = new Vector2(Mathf.Min(w, 200), 26);
        }
        public override void _Notification(int what)
        {
            if (what == (int)NotificationMouseEnter) { _sobre = true; QueueRedraw(); }
            else if (what == (int)NotificationMouseExit) { _sobre = false; QueueRedraw(); }
        }
        public override void _GuiInput(InputEvent e)
        {
            if (e is InputEventMouseButton mb && mb.Pressed && mb.ButtonIndex == MouseButton.Right)
            {
                // The click position is converted to screen space so the popup appears under the
                // pointer. AcceptEvent stops the click from reaching parent controls.
                AoDireito?.Invoke(GetScreenTransform() * mb.Position);
                AcceptEvent();
            }
        }
        // o dono leva uma coroa amarela, um poligono de 7 vertices;
        // os outros, um ponto verde.
        public override void _Draw()
        {
            var box = new Rect2(Vector2.Zero, Size);
            DrawStyleBox(EstiloV3.Caixa(_sobre ? EstiloV3.C("f4f8fe") : EstiloV3.Papel,
                                        _sobre ? EstiloV3.C("97b6e0") : EstiloV3.Linha, 1, 13), box);
            float x = 10;
            if (Dono)
            {
                // The crown is centred at x 16 and is 12 wide.
                var o = new Vector2(x + 6, Size.Y / 2 + 1);
                DrawColoredPolygon(new[] {
                    o + new Vector2(-6, 4), o + new Vector2(-6, -3), o + new Vector2(-3, 0),
                    o + new Vector2(0, -5), o + new Vector2(3, 0),  o + new Vector2(6, -3), o + new Vector2(6, 4) },
                    EstiloV3.C("e8ad2a"));
                // The name starts at x 26 after the crown, or at x 22 after the dot.
                x += 16;
            }
            else
            {
                DrawCircle(new Vector2(x + 3, Size.Y / 2), 3.5f, EstiloV3.Verde);
                x += 12;
            }
            // The name is clipped to the chip width minus the start offset and an 8-pixel right
            // margin.
            DrawString(EstiloV3.F(800), new Vector2(x, Size.Y / 2 + 4.5f), Nome, HorizontalAlignment.Left,
                       Size.X - x - 8, 12, EstiloV3.Tinta);
        }
    }
}
