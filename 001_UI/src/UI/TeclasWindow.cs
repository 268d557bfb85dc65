using Godot;
using EvneVik.Core;
using System.Collections.Generic;

namespace EvneVik.UI;

/// <summary>A janela "Configurar teclas": lista as acoes de cada aba numa lista rolavel na mesma
/// caixa de estilo. Clique no atalho de uma acao e aperte a tecla nova; ela e trocada na hora.
/// Cada tecla so abre UMA acao: ao escolher a de outra, esta ultima fica sem tecla e a troca e
/// dita no aviso da janela. A aba dos atalhos dinamicos mostra a skill ou o item gravado naquela
/// tecla ao lado do nome, pra saber o que cada uma faz. As abas do topo filtram a lista.</summary>
public partial class TeclasWindow : ThemedWindow
{
    private readonly Button[] _abas = new Button[Teclas.Abas.Length];

    /// <summary>O atalho de cada acao (o botao direito da linha).</summary>
    private readonly Dictionary<Teclas.Acao, Button> _atalhos = new();

    /// <summary>Medidas da janela e da faixa das abas.</summary>
    private const float W = 520, H = 500, Borda = 12, FaixaY = 36;
    private ScrollContainer _rolagem = null!;
    private VBoxContainer _lista = null!;
    private Label _aviso = null!;
    private int _aba;

    /// <summary>A acao cuja tecla esta sendo trocada agora, ou null fora do modo de captura.</summary>
    private Teclas.Acao? _captura;

    public override void _Ready()
    {
        V3 = true;
        base._Ready();
        Title = "Configurar teclas";
        Size = new Vector2(W, H);
        float x = Borda;
        for (int i = 0; i < _abas.Length; i++)
        {
            int aba = i;
            var b = new Button { Flat = true, MouseDefaultCursorShape = CursorShape.PointingHand };
            foreach (string box in new[] { "normal", "hover", "pressed", "focus", "hover_pressed" })
                b.AddThemeStyleboxOverride(box, new StyleBoxEmpty());
            b.Pressed += () => Mostrar(aba);
            b.Position = new Vector2(x, FaixaY + 4);
            b.Size = new Vector2((W - Borda * 2 - 12) / 3f, 28);
            b.FocusMode = FocusModeEnum.None;
            AddChild(b);
            _abas[i] = b;
            x += b.Size.X + 6;
        }
        _rolagem = new ScrollContainer { Position = new Vector2(18, 82), Size = new Vector2(W - 36, 322), HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled };
        AddChild(_rolagem);
        _lista = new VBoxContainer { CustomMinimumSize = new Vector2(W - 50, 0) };
        _lista.AddThemeConstantOverride("separation", 3);
        _rolagem.AddChild(_lista);
        _aviso = new Label { Position = new Vector2(14, 414), Size = new Vector2(W - 28, 32), AutowrapMode = TextServer.AutowrapMode.WordSmart };
        _aviso.AddThemeFontOverride("font", EstiloV3.F(800));
        _aviso.AddThemeFontSizeOverride("font_size", 11);
        _aviso.AddThemeColorOverride("font_color", EstiloV3.Azul);
        AddChild(_aviso);
        var padrao = EstiloV3.BotaoV3(Core.Lang.T("Padrao"), () => { Cancelar(); Teclas.Padrao(_aba); Dizer("As teclas desta aba voltaram ao padrao."); });
        padrao.Position = new Vector2(302, H - 41);
        padrao.Size = new Vector2(100, 30);
        padrao.FocusMode = FocusModeEnum.None;
        AddChild(padrao);
        var fechar = EstiloV3.BotaoV3(Core.Lang.T("Fechar"), Close, true);
        fechar.Position = new Vector2(408, H - 41);
        fechar.Size = new Vector2(100, 30);
        fechar.FocusMode = FocusModeEnum.None;
        AddChild(fechar);
        Teclas.Mudou += Atualizar;
        Closed += Cancelar;
        Mostrar(0);
    }

    public override void _ExitTree() => Teclas.Mudou -= Atualizar;

    public void Toggle()
    {
        if (Visible) { Close(); return; }
        Mostrar(_aba);
        Open();
    }

    /// <summary>Abre na aba dada (fora do intervalo, na primeira).</summary>
    public void AbrirNaAba(int aba)
    {
        if (aba >= Teclas.Abas.Length) aba = 0;
        Mostrar(Mathf.Clamp(aba, 0, Teclas.Abas.Length - 1));
        if (!Visible) Open();
        // no teste, rola a lista perto do fim para conferir as ultimas teclas da aba
        if (TestRolarFim) GetTree().CreateTimer(0.4).Timeout += () =>
        {
            if (GodotObject.IsInstanceValid(_rolagem))
                _rolagem.ScrollVertical = (int)(_rolagem.GetVScrollBar().MaxValue - _rolagem.GetVScrollBar().Page) - 160;
        };
    }

    /// <summary>Modo de teste: ao abrir uma aba, rola a lista perto do fim depois do layout
    /// assentar.</summary>
    public static bool TestRolarFim;

    private void Dizer(string texto) => _aviso.Text = Core.Lang.T(texto);

    /// <summary>Mostra uma aba: preenche a lista so com as teclas dela.</summary>
    private void Mostrar(int aba)
    {
        Cancelar();
        _aba = aba;
        foreach (Node n in _lista.GetChildren())
            n.QueueFree();
        _atalhos.Clear();
        foreach (Teclas.Acao a in Teclas.Todas)
        {
            if (a.Aba != aba)
                continue;
            var linha = new AcaoLinha { Acao = a, CustomMinimumSize = new Vector2(W - 50, 36), MouseFilter = MouseFilterEnum.Pass };
            var atalho = new Atalho { Janela = this, Acao = a, Position = new Vector2(340, 4), Size = new Vector2(122, 28), MouseDefaultCursorShape = CursorShape.PointingHand, FocusMode = FocusModeEnum.None };
            atalho.Pressed += () => Escolher(a);
            linha.AddChild(atalho);
            _lista.AddChild(linha);
            _atalhos[a] = atalho;
        }
        QueueRedraw();
        Dizer("Clique na tecla de uma acao e aperte a tecla nova. Esc cancela; Delete deixa sem tecla.");
        _rolagem.ScrollVertical = 0;
    }

    private void Atualizar()
    {
        foreach ((Teclas.Acao _, Button b) in _atalhos)
            if (GodotObject.IsInstanceValid(b))
                b.QueueRedraw();
    }

    private void Escolher(Teclas.Acao a)
    {
        _captura = a;
        Atualizar();
        Dizer("Aperte a tecla nova (pode ser com Alt, Ctrl ou Shift). Esc cancela; Delete deixa sem tecla.");
    }

    private void Cancelar()
    {
        if (_captura == null)
            return;
        _captura = null;
        Atualizar();
    }

    public override void _Input(InputEvent e)
    {
        if (_captura == null || !Visible || e is not InputEventKey k)
            return;
        GetViewport().SetInputAsHandled();
        if (!k.Pressed || k.Echo)
            return;
        if (k.Keycode is Key.Shift or Key.Ctrl or Key.Alt or Key.Meta)
            return;
        Teclas.Acao a = _captura;
        if (k.Keycode == Key.Escape)
        {
            Cancelar();
            Dizer("Cancelado.");
            return;
        }
        if (k.Keycode == Key.Delete && !k.AltPressed && !k.CtrlPressed && !k.ShiftPressed)
        {
            _captura = null;
            Teclas.Definir(a, Key.None, false, false, false);
            Dizer("Acao sem tecla.");
            return;
        }
        if (Teclas.Proibida(k.Keycode, k.AltPressed, k.CtrlPressed, k.ShiftPressed))
        {
            Dizer("Essa tecla e do proprio jogo e nao pode ser usada. Escolha outra.");
            return;
        }
        _captura = null;
        Teclas.Acao? roubada = Teclas.Definir(a, k.Keycode, k.AltPressed, k.CtrlPressed, k.ShiftPressed);
        _aviso.Text = roubada != null
            ? Core.Lang.F("{0} agora e {1}. A acao \"{2}\" usava essa tecla e ficou sem tecla.", Core.Lang.T(a.Nome), Teclas.Texto(a.Id), Core.Lang.T(roubada.Nome))
            : Core.Lang.F("{0} agora e {1}.", Core.Lang.T(a.Nome), Teclas.Texto(a.Id));
    }

    public override void _Draw()
    {
        base._Draw();
        for (int i = 0; i < _abas.Length; i++)
            EstiloV3.AbaDesenhada(this, new Rect2(_abas[i].Position, _abas[i].Size), Core.Lang.T(Teclas.Abas[i]), i == _aba);
        // quadro da lista de teclas
        EstiloV3.Quadro(this, new Rect2(Borda, 76, W - Borda * 2, H - 166));
        // rodape da janela, sob os botoes
        var rod = new Rect2(5, H - 50, W - 10, 45);
        DrawRect(rod, EstiloV3.C("ede7df"));
        DrawRect(new Rect2(rod.Position, new Vector2(rod.Size.X, 1)), EstiloV3.Linha);
    }

    /// <summary>O icone da linha na aba dos atalhos dinamicos: a skill ou o item gravado naquela
    /// posicao da barra.</summary>
    private static Texture2D? IconeDoAtalho(Teclas.Acao a)
    {
        if (a.Aba != 0 || !a.Id.StartsWith("barra") || a.Id.Length < 8
            || !int.TryParse(a.Id.Substring(5, 1), out int pagina)
            || !int.TryParse(a.Id[(a.Id.IndexOf('_') + 1)..], out int posicao))
            return null;
        HotBar? barra = Hud.Instance?.HotBar;
        int slot = (pagina - 1) * 9 + posicao - 1;
        if (barra == null || slot < 0 || slot >= barra.Entries.Length)
            return null;
        HotkeyEntry e = barra.Entries[slot];
        if (e.Empty)
            return null;
        return e.IsSkill ? Data.SkillDb.Icon(e.Id) : Data.ItemDb.Icon(e.Id, true);
    }

    /// <summary>Uma linha da lista: o nome da acao e o atalho do lado direito.</summary>
    private sealed partial class AcaoLinha : Control
    {
        public Teclas.Acao Acao = null!;

        public override void _Draw()
        {
            DrawStyleBox(EstiloV3.Caixa(EstiloV3.Papel, EstiloV3.Linha, 1, 5), new Rect2(Vector2.Zero, Size));
            // caixa do icone da acao: a do item/skill gravado nas barras, se houver
            var caixa = new Rect2(6, (Size.Y - 26f) / 2f, 26, 26);
            DrawStyleBox(EstiloV3.Caixa(EstiloV3.C("eadfd7"), EstiloV3.C("cf9a87"), 1, 4), caixa);
            Texture2D? icone = IconeDoAtalho(Acao);
            if (icone != null)
                DrawTextureRect(icone, caixa.Grow(-3), false);
            DrawString(EstiloV3.F(800), new Vector2(caixa.End.X + 9, Size.Y / 2f + 4.5f), Core.Lang.T(Acao.Nome), HorizontalAlignment.Left, Size.X - caixa.End.X - 150, 12, EstiloV3.Tinta);
        }
    }

    /// <summary>O atalho de uma linha: mostra a tecla (ou "sem tecla" se nao tem) e so muda de cor
    /// ao passar o mouse e quando esta esperando a tecla.</summary>
    private sealed partial class Atalho : Button
    {
        public TeclasWindow Janela = null!;
        public Teclas.Acao Acao = null!;
        /// <summary>O mouse esta sobre o atalho (MouseEntered/MouseExited).</summary>
        private bool _sobre;

        public Atalho()
        {
            Flat = true;
            // o clique e do botao (Pressed); deixa o mouse passar
            MouseFilter = MouseFilterEnum.Pass;
            foreach (string box in new[] { "normal", "hover", "pressed", "focus", "hover_pressed" })
                AddThemeStyleboxOverride(box, new StyleBoxEmpty());
            MouseEntered += () => { _sobre = true; QueueRedraw(); };
            MouseExited += () => { _sobre = false; QueueRedraw(); };
        }

        public override void _Process(double delta)
        {
            // a cor da tecla em captura pulsa: redesenha so enquanto ela esta assim
            if (Janela?._captura == Acao)
                QueueRedraw();
        }

        public override void _Draw()
        {
            bool captura = Janela?._captura == Acao;
            string nome = captura ? Core.Lang.T("aperte...") : Teclas.Texto(Acao.Id);
            bool vazio = !captura && (string.IsNullOrEmpty(nome) || nome == "-");
            if (vazio)
                nome = Core.Lang.T("sem tecla");
            float pulso = captura ? 0.55f + 0.45f * Mathf.Abs(Mathf.Cos(Time.GetTicksMsec() / 320f)) : 1f;
            var rc = new Rect2(Vector2.Zero, Size);
            Color fundo = captura ? EstiloV3.Azul : _sobre ? EstiloV3.C("f7ede4") : EstiloV3.C("f5edf0");
            DrawStyleBox(EstiloV3.Caixa(fundo, new Color(0, 0, 0, 0), 0, 5), rc);
            DrawStyleBox(EstiloV3.Caixa(captura ? EstiloV3.C("fbeee1") : EstiloV3.C("fffdfd"), fundo, 1, 5), new Rect2(0, 0, Size.X, (Size.Y - 3f)));
            DrawString(EstiloV3.F(900), new Vector2(0, (Size.Y - 3f) / 2f + 4.5f), nome, HorizontalAlignment.Center, Size.X, 12, new Color(captura ? EstiloV3.Azul : vazio ? EstiloV3.Apagado : EstiloV3.Tinta, pulso));
        }
    }
}
