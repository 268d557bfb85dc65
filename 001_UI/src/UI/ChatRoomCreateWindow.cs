/*
 * Builds a HUD window for creating or editing a chat room, and `Show` keeps only one instance at a
 * time: calling it again while the window is open closes it. `Build` places every control at fixed
 * pixel positions, and in edit mode it first loads the room's current limit, type and title from
 * `ChatRooms`. The counter buttons and the type buttons change `_pessoas` or `_publica`, then call
 * `Atualizar` to refresh the display. `Confirm` sends the title, limit, type and password to the
 * `Change` or `Create` callback and then closes the window, which also frees it.
 */
using System;
using Godot;
using EvneVik.Core;
using EvneVik.Game;
using EvneVik.Resources;

namespace EvneVik.UI;

/// <summary>Janela de criar ou editar sala de chat: título, limite de pessoas, tipo e senha.</summary>
public partial class ChatRoomCreateWindow : ThemedWindow
{
    /// <summary>
    /// Also used to center the window horizontally and to place the buttons measured from its right
    /// edge.
    /// </summary>
    private const float Largura = 380f;

    private LineEdit _title = null!, _pass = null!;
    private Label _num = null!, _rotSenha = null!;
    private Button _bPub = null!, _bPriv = null!;
    /// <summary>
    /// Room limit, which `Mudar` keeps within 2..20; new rooms start at the maximum.
    /// </summary>
    private int _pessoas = 20;
    private bool _publica = true;
    private bool _edit;          // true = está editando (o título e o botão de confirmar mudam)

    /// <summary>
    /// The open instance that lets `Show` act as a toggle.
    /// </summary>
    private static ChatRoomCreateWindow? _win;

    /// <summary>Abre a janela (ou fecha, se já estiver aberta). <paramref name="edit"/> troca o título
    /// e a ação do botão de confirmar.</summary>
    public static void Show(bool edit)
    {
        // `Close` frees the node without clearing `_win`, so a freed or pending-deletion reference
        // counts as closed and a new window opens.
        if (_win != null && GodotObject.IsInstanceValid(_win) && !_win.IsQueuedForDeletion())
        {
            _win.QueueFree(); _win = null; return;
        }
        // With no HUD root there is nothing to attach to, so no window opens.
        var hud = Hud.Instance?.GetNode<Control>("HudRoot");
        if (hud == null) return;
        var w = new ChatRoomCreateWindow { Title = Lang.T(edit ? "Editar sala" : "Criar sala de chat"), V3 = true, _edit = edit };
        _win = w;
        hud.AddChild(w);
        // `Build` runs after `AddChild`, so the window already has a parent when it reads the view
        // size and opens.
        w.Build();
    }

    private Label Rotulo(string t, float x, float y)
    {
        var l = MakeLabel(Lang.T(t).ToUpperInvariant(), 10, true, EstiloV3.Apagado);
        l.AddThemeFontOverride("font", EstiloV3.F());
        l.AddThemeConstantOverride("outline_size", 0);
        l.Position = new Vector2(x, y);
        AddChild(l);
        return l;
    }

    private void Build()
    {
        float topo = 26f + 12;
        // Height is 38 + 236 = 274, so the bottom buttons sit at y 234.
        Size = new Vector2(Largura, topo + 236);

        if (_edit) {
            // Parte do limite e do tipo atuais da sala.
            _pessoas = Math.Clamp(ChatRooms.CurrentLimit, 2, 20);
            // Type 0 counts as private, and any other value counts as public.
            _publica = ChatRooms.CurrentType != 0;
        }

        // Título
        Rotulo("Titulo", 16, topo + 6);
        _title = new LineEdit { MaxLength = 36, Position = new Vector2(14, topo + 24),
                                 Size = new Vector2(352, 30), Text = _edit ? ChatRooms.CurrentTitle : "",
                                 PlaceholderText = Lang.T("Ex.: Vendo pocoes baratas!") };
        EstiloV3.Campo(_title);
        AddChild(_title);

        // Limite de pessoas (−/+)
        Rotulo("Pessoas", 16, topo + 64);
        var bMenos = EstiloV3.BotaoV3("-", () => Mudar(-1), false);
        bMenos.Position = new Vector2(14, topo + 82); bMenos.Size = new Vector2(30, 30);
        AddChild(bMenos);
        _num = MakeLabel("", 14, true, EstiloV3.Tinta);
        _num.AddThemeFontOverride("font", EstiloV3.F()); _num.AddThemeConstantOverride("outline_size", 0);
        _num.HorizontalAlignment = HorizontalAlignment.Center; _num.VerticalAlignment = VerticalAlignment.Center;
        _num.Position = new Vector2(46, topo + 82); _num.Size = new Vector2(34, 30);
        AddChild(_num);
        var bMais = EstiloV3.BotaoV3("+", () => Mudar(1), false);
        bMais.Position = new Vector2(82, topo + 82); bMais.Size = new Vector2(30, 30);
        AddChild(bMais);

        // Tipo: Pública / Privada (radio)
        Rotulo("Tipo", 140, topo + 64);
        _bPub  = Chave(Lang.T("Publica"),  true,  new Vector2(138, topo + 82));
        _bPriv = Chave(Lang.T("Privada"), false, new Vector2(234, topo + 82));

        // Senha (só faz sentido em sala privada)
        _rotSenha = Rotulo("Senha", 16, topo + 122);
        _pass = new LineEdit { MaxLength = 8, Secret = true, Position = new Vector2(14, topo + 140),
                               Size = new Vector2(352, 30) };
        EstiloV3.Campo(_pass);
        AddChild(_pass);

        // Botões
        var bCancel = EstiloV3.BotaoV3(Lang.T("Cancelar"), Close, false);
        // With a width of 380, Cancel spans x 170..260 and OK spans 266..366, leaving a 14 px
        // right margin.
        bCancel.Position = new Vector2(Largura - 210, Size.Y - 40); bCancel.Size = new Vector2(90, 30);
        AddChild(bCancel);
        var bOk = EstiloV3.BotaoV3(Lang.T(_edit ? "Salvar" : "Criar sala"), Confirm, true);
        bOk.Position = new Vector2(Largura - 114, Size.Y - 40); bOk.Size = new Vector2(100, 30);
        AddChild(bOk);

        // Pressing Enter in the title field confirms, just like the OK button.
        _title.TextSubmitted += _ => Confirm();
        // Syncs the counter, button styles and password visibility with the starting state before
        // the window opens.
        Atualizar();
        var view = UiTheme.ViewSize(this);
        // Centers the window horizontally and puts its top at a quarter of the view height.
        Open(new Vector2((view.X - Largura) / 2f, view.Y * 0.25f));
        _title.CallDeferred(Control.MethodName.GrabFocus);
    }

    private Button Chave(string texto, bool publica, Vector2 pos)
    {
        var b = new Button { Text = texto };
        b.Position = pos; b.Size = new Vector2(96, 30); b.MouseDefaultCursorShape = CursorShape.PointingHand;
        b.AddThemeFontOverride("font", EstiloV3.F()); b.AddThemeFontSizeOverride("font_size", 12);
        // Each button captures its own fixed value, so pressing it sets the type instead of
        // toggling it, and the pair acts like radio buttons.
        b.Pressed += () => { _publica = publica; Atualizar(); };
        AddChild(b);
        return b;
    }

    /// <summary>
    /// At 20, pressing + stays at 20. At 2, pressing − stays at 2.
    /// </summary>
    private void Mudar(int d) { _pessoas = Math.Clamp(_pessoas + d, 2, 20); Atualizar(); }

    /// <summary>Sincroniza o visual (cores dos botões, contador, campo de senha sim/não).</summary>
    private void Atualizar()
    {
        _num.Text = _pessoas.ToString();
        // Each tuple holds a button, whether it is active, and whether it is the left one, which
        // decides which inner corners get squared.
        foreach (var (b, ativo, primeiro) in new[] { (_bPub, _publica, true), (_bPriv, !_publica, false) })
        {
            var fundo = ativo ? EstiloV3.Azul : EstiloV3.C("#31415B");
            var borda = ativo ? EstiloV3.C("#9CC6FF") : EstiloV3.C("#4B6285");
            var estilo = EstiloV3.Caixa(fundo, borda, 1, 6);
            // Junta os dois botões formando uma faixa de chaves: tira o arredondamento do lado de dentro.
            if (primeiro) { estilo.CornerRadiusTopRight = 0; estilo.CornerRadiusBottomRight = 0; }
            else          { estilo.CornerRadiusTopLeft = 0; estilo.CornerRadiusBottomLeft = 0; }
            // The same stylebox covers every state, so hovering or pressing does not change a
            // button's look.
            foreach (var e in new[] { "normal", "hover", "pressed", "focus" }) b.AddThemeStyleboxOverride(e, estilo);
            foreach (var c in new[] { "font_color", "font_hover_color", "font_pressed_color", "font_focus_color" })
                b.AddThemeColorOverride(c, ativo ? Colors.White : EstiloV3.C("#F2ECDB"));
        }
        // The password label and field are shown only when the room is private.
        _rotSenha.Visible = _pass.Visible = !_publica;
        QueueRedraw();
    }

    /// <summary>Faixa suave no rodapé com o lembrete "aparece sobre a sua cabeça".</summary>
    public override void _Draw()
    {
        base._Draw();
        // The strip is inset 5 px on each side and ends 5 px above the bottom; at a height of 274
        // it spans y 226..269, behind the buttons.
        var faixa = new Rect2(5, Size.Y - 48, Size.X - 10, 43);
        DrawRect(faixa, EstiloV3.C("#1D2A3A"));
        // Draws a 1 px line along the top edge of the strip.
        DrawRect(new Rect2(faixa.Position, new Vector2(faixa.Size.X, 1)), EstiloV3.Linha);
        DrawString(EstiloV3.F(700), new Vector2(16, faixa.GetCenter().Y + 4), Lang.T("Aparece sobre a sua cabeca"),
                   HorizontalAlignment.Left, 160, 10, EstiloV3.Apagado);
    }

    private void Confirm()
    {
        string t = _title.Text.Trim();
        // An empty or whitespace-only title does nothing, and the window stays open.
        if (t.Length == 0) return;
        // If the callback is null nothing is sent, but the window still closes.
        if (_edit) ChatRooms.Change?.Invoke(t, _pessoas, _publica, _pass.Text);
        else       ChatRooms.Create?.Invoke(t, _pessoas, _publica, _pass.Text);
        Close();
    }

    public override void Close()
    {
        base.Close();
        // The node is freed on every close, so each `Show` builds a fresh window.
        QueueFree();
    }
}
