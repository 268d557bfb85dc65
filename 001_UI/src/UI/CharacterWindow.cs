/*
 * Builds and draws the character panel: a header with name, class, levels and HP/SP bars, a row of
 * tabs, and a panel whose content depends on the open tab. In the equipment tab, Slot children
 * find their item by testing each item's WearState against a bit mask, a SpritePreview shows the
 * look, and buttons rotate it or invoke static actions on Inventory and other windows. The
 * attribute and trait tabs are drawn entirely in _Draw. Their + buttons are hit-tested in
 * _GuiInput against the same rectangles from PlusRect. The look tuple comes from provider
 * delegates, is re-read on a timer and is cached, so the preview is rebuilt only when the tuple
 * changes. VerEquipamento reuses Slot and the layout constants with a fixed item list to show
 * another player's equipment read-only.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Godot;
using EvneVik.Core;
using EvneVik.Data;
using EvneVik.Game;

namespace EvneVik.UI;

/// <summary>
/// "Personagem", no visual V3: 600 de largura, com o cabecalho do
/// personagem (classe, niveis, HP e SP) no topo. Arrasto pela barra de
/// cima; X fecha. Tres abas: Equipamento (as posicoes do inventario em
/// duas colunas, o boneco no meio e, embaixo, o equipamento sombrio ou
/// o visual), Atributos e Traits (esta so para as classes que os tem),
/// com o botao + que sobe um ponto por vez.
/// </summary>
public partial class CharacterWindow : Control
{
    /// <summary>
    /// Layout in unscaled pixels. _Ready scales the window by 0.75, so on screen everything is
    /// three quarters of these values. PassoSlot minus AlturaSlot leaves 4 pixels between slot
    /// rows.
    /// </summary>
    private const float W = 600, Margem = 14, AlturaSlot = 40, PassoSlot = 44, LarguraPreview = 170,
        AlturaPreview = 222, LarguraSlot = 193, TopoCabecalho = 38, AlturaCabecalho = 50, YAba = 96,
        AlturaAba = 28, TopoPainel = 124, AlturaPainel = 372, AlturaSombrio = 78, MargemSombrio = 22,
        TopoLinhas = 164, PassoLinha = 30;

    /// <summary>Altura da faixa de cima que arrasta a janela.</summary>
    private static float AlturaBarra => 26;
    /// <summary>
    /// Top of the two slot columns and of the preview in the equipment tab.
    /// </summary>
    private static float TopoGrade => 134;
    /// <summary>
    /// Y of the two view chips under the grid: 134 + 264 + 6 = 404. The compact bottom-row slots
    /// sit 26 below this, at 430.
    /// </summary>
    private static float YChips => TopoGrade + 264 + 6;

    /// <summary>
    /// Delegates set by the owner. Every read goes through ?. so an unset provider gives a default:
    /// an empty name, level (1, 1), or no look.
    /// </summary>
    public Func<string> NameProvider, JobProvider;
    public Func<(int baseLevel, int jobLevel)> LevelProvider;
    /// <summary>
    /// Eleven-int look tuple. Null means there is no look, and RefreshLook then leaves the preview
    /// unchanged. Items 1 to 8 go to ShowLook first, then the direction, then items 9 to 11.
    /// </summary>
    public Func<(int, int, int, int, int, int, int, int, int, int, int)?> LookProvider;
    /// <summary>
    /// Class id used for the emblem, the trait check and ShowLook. When it is unset, the code falls
    /// back to the first item of the look tuple, then to 0.
    /// </summary>
    public Func<int> JobBase;
    private SpritePreview _preview;
    /// <summary>
    /// A opcao de visual que esta sendo mexida no momento; enquanto houver
    /// uma, a aba de Equipamento mostra o botao para tira-la.
    /// </summary>
    public Func<string> OpcaoProvider;
    /// <summary>
    /// Invoked by the _soltar button.
    /// </summary>
    public Action RemoverOpcao;
    /// <summary>Pede ao servidor para mostrar (ou nao) o equipamento aos outros.</summary>
    public Action<bool> PedirMostrarEquip;
    /// <summary>Marcado, os outros jogadores podem ver o seu equipamento.</summary>
    public bool MostrandoEquip => _mostrarEquip?.ButtonPressed ?? false;
    /// <summary>
    /// Acerta o quadradinho com a resposta do servidor, sem pedir de novo.
    /// </summary>
    public void MostrarEquipConfirmado(bool ligado)
    {
        // Before _Ready has created the checkbox there is nothing to set.
        if (_mostrarEquip == null)
            return;
        // While the flag is set, the Toggled handler skips PedirMostrarEquip, so applying the
        // server's answer does not send the same request back.
        _mudandoMostrarEquip = true;
        _mostrarEquip.ButtonPressed = ligado;
        _mudandoMostrarEquip = false;
    }
    private CheckBox _mostrarEquip;
    private bool _mudandoMostrarEquip;

    /// <summary>
    /// Button to remove the current look option. It is shown only in the equipment tab while
    /// OpcaoProvider returns non-null, and _Process keeps its text current.
    /// </summary>
    private Button _soltar;
    /// <summary>Direcao em que o boneco esta virado (0..7).</summary>
    private int _dir;
    /// <summary>
    /// Last tuple sent to the preview. An equal tuple skips ShowLook. Rotate and Toggle clear it to
    /// force a rebuild.
    /// </summary>
    private (int, int, int, int, int, int, int, int, int, int, int)? _lookCache;
    /// <summary>
    /// Counts down in _Process. When it reaches 0 or less, RefreshLook runs and the timer restarts
    /// at 0.5 s. An inventory change sets it to 0.3 so the look is re-read sooner.
    /// </summary>
    private double _lookTimer;
    /// <summary>
    /// Set by a left press in the top bar and cleared on any left release. _dragOffset holds the
    /// press point in local, unscaled coordinates.
    /// </summary>
    private bool _dragging;
    private Vector2 _dragOffset;
    /// <summary>
    /// Index 0..11 of the + under the mouse, or -1 for none. Indices 6..11 belong to traits.
    /// </summary>
    private int _hoverPlus = -1;
    /// <summary>Aba aberta: 0 Equipamento, 1 Atributos, 2 Traits.</summary>
    private static int _aba;
    /// <summary>Quadro de baixo do Equipamento: 0 sombrio, 1 visual.</summary>
    private static int _vista;
    /// <summary>
    /// Every child that exists only in tab 0. It is filled once at the end of _Ready, so controls
    /// added later are not hidden by tab changes.
    /// </summary>
    private readonly List<Control> _vistos = new();
    /// <summary>
    /// _vmEquip and _vmVisual are the two compact bottom-row sets. They occupy the same x
    /// positions, and _vista decides which one is visible.
    /// </summary>
    private readonly List<Slot> _vmEquip = [];
    private readonly List<Slot> _vmVisual = [];
    /// <summary>
    /// O X do topo, no poligono de verdade da moldura.
    /// </summary>
    private bool _sobreX;
    /// <summary>
    /// Point totals seen at the last draw. They start at -1 so the first draw records the values
    /// without starting a bounce.
    /// </summary>
    private int _ptsMostrados = -1, _ptsTMostrados = -1;
    /// <summary>
    /// Bounce progress for the points and trait-point counters, from 0 to 1. A value of 1 means at
    /// rest.
    /// </summary>
    private float _pulo = 1, _puloT = 1;
    /// <summary>
    /// Whether the Traits tab exists. AjustarAltura refreshes it every frame.
    /// </summary>
    private bool _comTrait;

    /// <summary>
    /// Each Mask is a single bit. Slot tests it against an item's WearState to find what is worn,
    /// and against Location to accept a drop.
    /// </summary>
    private static readonly (string Name, int Mask)[] Esq =
    [
        ("Armadura", 65536), ("Arma", 131072), ("Escudo", 262144),
        ("Sapatos", 524288), ("Brinco", 1048576), ("Pingente", 2097152),
    ];
    /// <summary>
    /// Placed after the Esq positions in the row built by Grade.
    /// </summary>
    private static readonly (string Name, int Mask)[] Dir =
    [
        ("Topo", 1024), ("Meio", 2048),
        ("Baixo", 4096), ("Capa", 8192),
    ];
    /// <summary>
    /// Left column of the main grid: six slots.
    /// </summary>
    private static readonly (string Name, int Mask)[] VisEsq =
    [
        ("Topo", 256), ("Baixo", 1),
        ("Arma", 2), ("Capa", 4),
        ("Acessorio direito", 8), ("Municao", 32768),
    ];
    /// <summary>
    /// Right column: five slots. The layout loops add one only while i &lt; VisDir.Length, so the
    /// sixth row has a left slot only.
    /// </summary>
    private static readonly (string Name, int Mask)[] VisDir =
    [
        ("Meio", 512), ("Armadura", 16),
        ("Escudo", 32), ("Sapatos", 64), ("Acessorio esquerdo", 128),
    ];
    /// <summary>
    /// Tab titles, translated through Lang.T. The index matches _aba.
    /// </summary>
    private static readonly string[] Abas = ["Equipamento", "Atributos", "Traits"];

    /// <summary>
    /// A fileira de baixo (sombrio e visual lado a lado), com as posicoes
    /// compactas; usada pelo Ver Equipamento de outro jogador.
    /// </summary>
    private static void Grade(Control pai, float y, IReadOnlyList<InvItem> itens)
    {
        // One row with the six Esq positions followed by the four Dir positions, ten in all.
        var posicoes = new List<(string Name, int Mask)>(Esq);
        posicoes.AddRange(Dir);
        // 572 is W minus both margins (600 − 2·14), so each of the ten positions gets 57.2 pixels.
        float w = 572f / posicoes.Count;
        for (int i = 0; i < posicoes.Count; i++)
            pai.AddChild(new Slot(posicoes[i].Name, posicoes[i].Mask, false)
            {
                Compacto = true, Itens = itens,
                Position = new Vector2(Margem + i * w, y + 20), Size = new Vector2(w, 54)
            });
    }

    /// <summary>
    /// O quadro da fileira de baixo, com os titulos "Equipamento sombrio"
    /// e "Visual" separados por uma linha.
    /// </summary>
    private static void TituloSombrio(CanvasItem onde, float topo)
    {
        // Frame across the full inner width, AlturaSombrio high, with the two titles above the
        // slots that Grade places 20 lower.
        EstiloV3.Quadro(onde, new Rect2(Margem, topo, W - 2 * Margem, AlturaSombrio));
        onde.DrawString(
            EstiloV3.F(900), new Vector2(22, topo + 15), Lang.T("Equipamento sombrio"), fontSize: 11,
            modulate: EstiloV3.Azul);
        // The divider sits where Grade's Dir positions start: 14 + 572·6/10 = 357.2. The "Visual"
        // title begins 8 pixels to its right.
        float meio = 14 + 572f * Esq.Length / (Esq.Length + Dir.Length);
        onde.DrawLine(new Vector2(meio, topo + 6), new Vector2(meio, topo + AlturaSombrio - 6), EstiloV3.Linha, 1);
        onde.DrawString(EstiloV3.F(900), new Vector2(meio + 8, topo + 15), Lang.T("Visual"), fontSize: 11,
            modulate: EstiloV3.Azul);
    }

    /// <summary>
    /// Cache keyed by "folder/name". A missing or unreadable file is stored as null, so the disk is
    /// checked only once per key.
    /// </summary>
    private static readonly Dictionary<string, Texture2D> _iconesWr = new();
    private static Texture2D Icone(string pasta, string nome)
    {
        string chave = $"{pasta}/{nome}";
        if (_iconesWr.TryGetValue(chave, out var feito))
            return feito;
        string caminho = ClientConfig.Fora($"assets/interface/{chave}.png");
        Texture2D tex = null;
        if (File.Exists(caminho))
        {
            Image img = new();
            // The PNG is read straight from the file system. Mipmaps are generated to suit the
            // LinearWithMipmaps filtering used by these controls.
            if (img.Load(caminho) == Error.Ok)
            {
                img.GenerateMipmaps(false);
                tex = ImageTexture.CreateFromImage(img);
            }
        }
        // Stores and returns in one expression. tex stays null when the file is absent or fails to
        // load.
        return _iconesWr[chave] = tex;
    }

    /// <summary>
    /// Icon file in the "equipamento" folder for each slot mask, shown when the slot is empty.
    /// Several masks share a file, and a mask without an entry draws no icon.
    /// </summary>
    private static readonly Dictionary<int, string> _icone = new()
    {
        [256] = "topo", [512] = "cabeca_oculos", [1] = "cabeca_mascara",
        [16] = "armadura", [2] = "arma", [128] = "anel",
        [4] = "capa", [64] = "sapatos", [32] = "escudo",
        [8] = "anel_joia", [32768] = "municao",
        [15360] = "visual", [1024] = "topo", [2048] = "cabeca_oculos",
        [4096] = "cabeca_mascara", [8192] = "capa", [65536] = "armadura",
        [131072] = "arma", [262144] = "escudo", [524288] = "sapatos",
        [1048576] = "anel_joia", [2097152] = "anel",
    };
    private static Texture2D IconeVazio(int mask) =>
        _icone.TryGetValue(mask, out string n) ? Icone("equipamento", n) : null;

    /// <summary>
    /// The label, lowercased, names a file in the "status" folder; for example, "Atk" looks for
    /// status/atk.png. With no file, nothing is drawn.
    /// </summary>
    private void IconeDoRotulo(string rotulo, Rect2 onde, Color cor)
    {
        var tex = Icone("status", rotulo.ToLowerInvariant());
        if (tex != null)
            DrawTextureRect(tex, onde, false, cor);
    }

    /// <summary>
    /// Icon tints: _verde is used for the attribute-row icons and _cinza for the derived-value
    /// icons.
    /// </summary>
    private static readonly Color _verde = new(0.3f, 0.4f, 0.62f, 0.95f);
    private static readonly Color _cinza = new(0.42f, 0.48f, 0.6f, 0.9f);

    public override void _Ready()
    {
        // Stop keeps clicks on the window from reaching whatever lies beneath.
        MouseFilter = MouseFilterEnum.Stop;
        TextureFilter = TextureFilterEnum.LinearWithMipmaps;
        Visible = false;
        // Initial height only. MostrarAba at the end of _Ready sets the height for the current
        // tab.
        Size = new Vector2(W, 508);
        // Drag clamping and first-open centering multiply Size by this Scale to get the size on
        // screen.
        Scale = new Vector2(0.75f, 0.75f);
        // Six rows of slots 44 apart from TopoGrade. Left slots sit at the margin, and right slots
        // end at the right margin.
        for (int i = 0; i < 6; i++)
        {
            AddChild(new Slot(VisEsq[i].Name, VisEsq[i].Mask, false)
            {
                Position = new Vector2(Margem, TopoGrade + i * PassoSlot), Size = new Vector2(LarguraSlot, AlturaSlot)
            });
            if (i < VisDir.Length)
                AddChild(new Slot(VisDir[i].Name, VisDir[i].Mask, true)
                {
                    Position = new Vector2(W - Margem - LarguraSlot, TopoGrade + i * PassoSlot),
                    Size = new Vector2(LarguraSlot, AlturaSlot)
                });
        }
        // Width of each compact slot: (600 − 44)/6 ≈ 92.7. The four Dir slots reuse this width, so
        // they fill only the left two-thirds of the row.
        float w = (W - 2 * MargemSombrio) / Esq.Length;
        for (int i = 0; i < Esq.Length; i++)
        {
            var slot = new Slot(Esq[i].Name, Esq[i].Mask, false)
            {
                Compacto = true, Position = new Vector2(MargemSombrio + i * w, YChips + 26), Size = new Vector2(w, 54)
            };
            AddChild(slot);
            _vmEquip.Add(slot);
        }
        // These slots start at the same x positions as the first four Esq slots and overlap them.
        // MostrarAba shows one set, chosen by _vista.
        for (int i = 0; i < Dir.Length; i++)
        {
            var slot = new Slot(Dir[i].Name, Dir[i].Mask, false)
            {
                Compacto = true, Position = new Vector2(MargemSombrio + i * w, YChips + 26), Size = new Vector2(w, 54)
            };
            AddChild(slot);
            _vmVisual.Add(slot);
        }
        // Centred horizontally: (600 − 170)/2 = 215. It ignores the mouse, so drops fall through
        // to the window.
        _preview = new SpritePreview
        {
            ViewSize = new Vector2I(170, 222), OrthoSize = 3.4f, CameraHeight = 1.25f,
            Position = new Vector2((W - LarguraPreview) / 2, TopoGrade + 4), MouseFilter = MouseFilterEnum.Ignore
        };
        AddChild(_preview);

        // Just under the preview: 134 + 222 + 12 = 368.
        float yBotoes = TopoGrade + AlturaPreview + 12;
        // "<" passes +1 and ">" passes −1. Rotate wraps the direction into 0..7.
        var girarEsq = UiTheme.Button("<", () => Rotate(1), false);
        EstiloV3.Botao(girarEsq, false, 12);
        girarEsq.Position = new Vector2(254, yBotoes);
        girarEsq.Size = new Vector2(36, 24);
        AddChild(girarEsq);
        var girarDir = UiTheme.Button(">", () => Rotate(-1), false);
        EstiloV3.Botao(girarDir, false, 12);
        girarDir.Position = new Vector2(310, yBotoes);
        girarDir.Size = new Vector2(36, 24);
        AddChild(girarDir);
        var troca = UiTheme.Button("⇄", TrocaRapidaWindow.Alternar, false);
        EstiloV3.Botao(troca, false, 12);
        troca.TooltipText = Lang.T("Troca rapida de equipamento");
        troca.Position = new Vector2(350, yBotoes);
        troca.Size = new Vector2(34, 24);
        AddChild(troca);
        // Calls the static Inventory.DesequiparTudo, and only if it is set.
        var desequipar = UiTheme.Button("⇩", () => Inventory.DesequiparTudo?.Invoke(), false);
        EstiloV3.Botao(desequipar, false, 12);
        desequipar.TooltipText = Lang.T("Desequipar tudo (menos visual, sombrio e municao)");
        desequipar.Position = new Vector2(214, yBotoes);
        desequipar.Size = new Vector2(34, 24);
        AddChild(desequipar);

        // Starts with empty text. _Process fills in the option's name.
        _soltar = UiTheme.Button("", () => RemoverOpcao?.Invoke(), false);
        EstiloV3.Botao(_soltar, false, 12);
        _soltar.Position = new Vector2(219, TopoGrade + 8);
        _soltar.Size = new Vector2(162, 22);
        _soltar.AddThemeFontSizeOverride("font_size", 10);
        _soltar.Visible = false;
        AddChild(_soltar);

        _mostrarEquip = new CheckBox { Text = Lang.T("Mostrar equip.") };
        _mostrarEquip.FocusMode = FocusModeEnum.None;
        _mostrarEquip.Position = new Vector2(213, TopoGrade + AlturaPreview - 24);
        UiTheme.StyleCheckBox(_mostrarEquip);
        _mostrarEquip.AddThemeFontOverride("font", EstiloV3.F(800));
        foreach (string cor in new[] { "font_color", "font_hover_color", "font_pressed_color", "font_hover_pressed_color" })
            _mostrarEquip.AddThemeColorOverride(cor, EstiloV3.Apagado);
        _mostrarEquip.AddThemeFontSizeOverride("font_size", 11);
        _mostrarEquip.TooltipText = Lang.T("Marcado: os outros jogadores podem ver o seu equipamento.");
        // Only user changes reach the server. MostrarEquipConfirmado sets the guard flag around
        // its own change.
        _mostrarEquip.Toggled += ligado =>
        {
            if (!_mudandoMostrarEquip)
                PedirMostrarEquip?.Invoke(ligado);
        };
        // This lasts only until MostrarAba: the checkbox goes into _vistos, so it turns visible
        // whenever tab 0 is open.
        _mostrarEquip.Visible = false;
        AddChild(_mostrarEquip);

        var bonus = new Button { Text = Lang.T("Bonus de Equip") };
        bonus.FocusMode = FocusModeEnum.None;
        bonus.TooltipText = Lang.T("A soma dos bonus de tudo o que esta equipado (Ctrl+Q).");
        EstiloV3.Botao(bonus, false, 12);
        bonus.AddThemeFontSizeOverride("font_size", 10);
        bonus.Size = new Vector2(96, 24);
        bonus.Position = new Vector2(390, yBotoes);
        // BonusEquipWindow.Alternar receives this window.
        bonus.Pressed += () => BonusEquipWindow.Alternar(this);
        AddChild(bonus);

        // Both subscriptions are removed in _ExitTree. A stats change only redraws, while an
        // inventory change also redraws the slots.
        CharStats.Changed += QueueRedraw;
        Inventory.Changed += OnInventoryChanged;
        // The preview is skipped in the loop and appended afterwards, so it is listed once and
        // last.
        foreach (Node n in GetChildren())
            if (n is Control c && c != _preview)
                _vistos.Add(c);
        _vistos.Add(_preview);
        // Applies the current static tab: height, visibility of the tab-0 controls, and a redraw.
        MostrarAba();
    }

    /// <summary>Escolhe a aba que o painel abre.</summary>
    public static int TesteAba
    {
        // Only sets the static field. Size and visibility change the next time MostrarAba runs.
        set => _aba = value;
    }

    /// <summary>
    /// Tabs 1 and 2 use a 230-pixel panel, and tab 0 uses 372.
    /// </summary>
    private float AlturaDoQuadro => _aba != 0 ? 230 : AlturaPainel;

    private void MostrarAba()
    {
        // Without traits, a request for tab 2 falls back to Atributos.
        if (_aba == 2 && !_comTrait)
            _aba = 1;
        // Height is 124 + 372 + 12 = 508 for tab 0, and 124 + 230 + 12 = 366 otherwise.
        Size = new Vector2(W, TopoPainel + AlturaDoQuadro + 12);
        foreach (var c in _vistos)
            c.Visible = _aba == 0;
        if (_aba == 0)
        {
            foreach (var s in _vmEquip)
                s.Visible = _vista == 0;
            foreach (var s in _vmVisual)
                s.Visible = _vista == 1;
            // In other tabs _soltar is already hidden by the loop above, since it is one of the
            // _vistos.
            _soltar.Visible = OpcaoProvider?.Invoke() != null;
        }
        QueueRedraw();
    }

    /// <summary>
    /// Tabs run left to right from Margem with 4-pixel gaps. Widths depend on text and chip size,
    /// so a growing point count shifts the tabs after it.
    /// </summary>
    private Rect2 AbaRect(int i)
    {
        float x = Margem;
        for (int k = 0; k < i; k++)
            x += LarguraDaAba(k) + 4;
        return new Rect2(x, YAba, LarguraDaAba(i), AlturaAba);
    }

    /// <summary>
    /// Text width plus 28 pixels of padding. Tabs 1 and 2 add their points chip plus 10.
    /// </summary>
    private float LarguraDaAba(int i) =>
        EstiloV3.F(800).GetStringSize(Lang.T(Abas[i]), fontSize: 13).X + 28 + (i > 0 ? LarguraDoChip(i) + 10 : 0);

    /// <summary>
    /// Chip width follows the formatted count: Points for tab 1, TraitPoints otherwise. N0 adds
    /// group separators, so 1000 is wider than 999.
    /// </summary>
    private float LarguraDoChip(int i) =>
        EstiloV3.F(900).GetStringSize((i == 1 ? CharStats.Points : CharStats.TraitPoints).ToString("N0"), fontSize: 10).X + 10;

    /// <summary>
    /// Two chips, 114 wide and 120 apart, starting at x 22. They cover 22..136 and 142..256, and
    /// _GuiInput tests the same rectangles.
    /// </summary>
    private Rect2 ChipRect(int i) => new(MargemSombrio + i * 120, YChips, 114, 20);

    private void OnInventoryChanged()
    {
        // A hidden window skips the work. Toggle refreshes the look when the window opens.
        if (!Visible)
            return;
        // Each Slot looks up its item when it draws, so a redraw is enough to show the new
        // inventory.
        foreach (Node n in GetChildren())
            (n as Slot)?.QueueRedraw();
        _lookTimer = 0.3;
    }

    public override void _ExitTree()
    {
        CharStats.Changed -= QueueRedraw;
        Inventory.Changed -= OnInventoryChanged;
    }

    private void Rotate(int step)
    {
        // Adding 8 keeps the sum positive before the modulo: direction 0 with step −1 gives 7.
        // Clearing the cache makes RefreshLook send the new direction even when the tuple is
        // unchanged.
        _dir = (_dir + step + 8) % 8;
        _lookCache = null;
        RefreshLook();
    }

    /// <summary>
    /// Abre o painel na aba pedida; se ele ja estava aberto nela, fecha.
    /// </summary>
    public void AlternarAba(int aba)
    {
        // Asking for the tab already on screen closes the window.
        if (Visible && _aba == aba)
        {
            Toggle();
            return;
        }
        // Otherwise the tab switches, and the window opens if it was hidden.
        _aba = aba;
        MostrarAba();
        if (!Visible)
            Toggle();
    }

    public void Toggle()
    {
        // Closing does nothing else. Opening plays the effect, places the window and refreshes the
        // look.
        Visible = !Visible;
        if (!Visible)
            return;
        EstiloV3.Pulinho(this, 0, 0.75f);
        // o centro fica deslocado para a esquerda
        if (Position == Vector2.Zero)
        {
            // Only while the window is still at (0,0), that is, never placed. It is centred by its
            // scaled size, moved 150 left and 20 up, and kept at least 8 from the edges. For
            // example, a 1280×720 view with a 450×381 window gives (265, 149.5).
            var view = UiTheme.ViewSize(this);
            Position = new Vector2(Mathf.Max(8, (view.X - Size.X * Scale.X) / 2f - 150),
                Mathf.Max(8, (view.Y - Size.Y * Scale.Y) / 2f - 20));
        }
        // Forces ShowLook on each opening, even if the tuple matches the cache.
        _lookCache = null;
        RefreshLook();
        QueueRedraw();
    }

    private void RefreshLook()
    {
        var raw = LookProvider?.Invoke();
        if (!raw.HasValue)
            return;
        var key = raw.Value;
        // Tuple equality compares all eleven values, so only a real change rebuilds the preview.
        if (_lookCache.HasValue && _lookCache.Value.Equals(key))
            return;
        _lookCache = key;
        // The direction goes between item 8 and item 9. The class id goes last, and is 0 when
        // JobBase is unset.
        _preview.ShowLook(key.Item1, key.Item2, key.Item3, key.Item4, key.Item5, key.Item6, key.Item7,
            key.Item8, _dir, key.Item9, key.Item10, key.Item11, JobBase?.Invoke() ?? 0);
    }

    public override void _Process(double delta)
    {
        // Option text is assigned only when it differs, to avoid setting the button's text every
        // frame.
        if (Visible && _aba == 0 && _soltar != null)
        {
            var opcao = OpcaoProvider?.Invoke();
            _soltar.Visible = opcao != null;
            if (opcao != null)
            {
                var txt = Lang.F("Tirar: {0}", Lang.T(opcao));
                if (_soltar.Text != txt) _soltar.Text = txt;
            }
        }

        if (!Visible) return;
        // Trait availability is checked every frame while the window is visible.
        AjustarAltura();
        // Each bounce advances 2.2 per second, so it takes about 0.45 s to reach 1. A redraw is
        // requested every frame until both are at rest.
        if (_pulo < 1)
            _pulo = Mathf.Min(1, _pulo + (float)delta * 2.2f);
        if (_puloT < 1)
            _puloT = Mathf.Min(1, _puloT + (float)delta * 2.2f);
        if (_pulo < 1 || _puloT < 1)
            QueueRedraw();
        _lookTimer -= delta;
        if (_lookTimer <= 0)
        {
            _lookTimer = 0.5;
            RefreshLook();
        }
    }

    /// <summary>
    /// i % 6 makes trait indices reuse the same six rows: LinhaY(7) = 164 + 30 = 194 = LinhaY(1).
    /// </summary>
    private static float LinhaY(int i) => TopoLinhas + i % 6 * PassoLinha;

    /// <summary>
    /// The + box sits at x 236, 4 pixels below the row top, 22×21. Drawing and clicking share it.
    /// </summary>
    private Rect2 PlusRect(int i) => new(236, LinhaY(i) + 4, 22, 21);

    /// <summary>Os + de 0..5 sao da aba de Atributos; os de 6..11, da de Traits.</summary>
    private bool LinhaVisivel(int i)
    {
        // Because the two sets share rows, only the set for the open tab may react. Otherwise a
        // click in tab 1 could also hit a trait +.
        if (i >= 6)
            return _aba == 2 && _comTrait;
        return _aba == 1;
    }

    private bool MostrarTrait()
    {
        // Any server-side trait flag wins. Otherwise the class id decides, through
        // CharStats.Classe4 or the one extra id listed.
        if (CharStats.TemTrait)
            return true;
        // Same fallback chain as the emblem in _Draw: JobBase, then the first look item, then 0.
        int classe = JobBase?.Invoke() ?? LookProvider?.Invoke()?.Item1 ?? 0;
        return CharStats.Classe4(classe) || classe == 4355;
    }

    private void AjustarAltura()
    {
        bool agora = MostrarTrait();
        // Nothing happens until availability changes. If traits disappear while their tab is open,
        // the window switches to Atributos and resizes.
        if (agora == _comTrait) return;
        _comTrait = agora;
        if (!agora && _aba == 2)
        {
            _aba = 1;
            MostrarAba();
        }
        QueueRedraw();
    }

    public override void _GuiInput(InputEvent e)
    {
        if (e is InputEventMouseMotion mm)
        {
            int hover = -1;
            // All twelve boxes are scanned, but those of the hidden tab are skipped through
            // LinhaVisivel.
            for (int i = 0; i < 12; i++)
                if (LinhaVisivel(i) && PlusRect(i).HasPoint(mm.Position))
                    hover = i;
            if (hover != _hoverPlus)
            {
                _hoverPlus = hover;
                QueueRedraw();
            }
            // Each hover state requests a redraw only when it changes, not on every mouse move.
            bool sobreX = EstiloV3.NoX(mm.Position, Size);
            if (sobreX != _sobreX)
            {
                _sobreX = sobreX;
                QueueRedraw();
            }
            bool sobreAba = false;
            // Two tabs, or three when traits exist. In tab 0 the two view chips also count for the
            // hand cursor.
            for (int i = 0; i < (_comTrait ? 3 : 2); i++)
                sobreAba |= AbaRect(i).HasPoint(mm.Position);
            if (_aba == 0)
                for (int i = 0; i < 2; i++)
                    sobreAba |= ChipRect(i).HasPoint(mm.Position);
            // A + shows the hand only when CanRaise allows it, so an unaffordable + keeps the
            // arrow.
            MouseDefaultCursorShape = (hover >= 0 && CanRaise(hover)) || sobreX || sobreAba
                ? CursorShape.PointingHand : CursorShape.Arrow;
            if (_dragging)
            {
                // mm.Position is in local, unscaled coordinates. The difference times Scale
                // converts it to parent pixels. The clamp keeps the scaled window inside the view,
                // and Max(Zero) keeps the upper bound valid when the window is larger than the
                // view.
                var pos = Position + (mm.Position - _dragOffset) * Scale;
                Position = pos.Clamp(Vector2.Zero, (UiTheme.ViewSize(this) - Size * Scale).Max(Vector2.Zero));
            }
            // Every mouse move over the window is consumed, even when nothing changes.
            AcceptEvent();
            return;
        }
        if (e is InputEventMouseButton mb && mb.ButtonIndex == MouseButton.Left)
        {
            if (mb.Pressed)
            {
                // Checked in order: close X, tabs, chips, + buttons, then the drag bar. The first
                // hit handles the click and returns.
                if (EstiloV3.NoX(mb.Position, Size))
                {
                    // The X hides the window directly instead of calling Toggle.
                    Visible = false;
                    AcceptEvent();
                    return;
                }
                for (int i = 0; i < (_comTrait ? 3 : 2); i++)
                    if (AbaRect(i).HasPoint(mb.Position))
                    {
                        _aba = i;
                        MostrarAba();
                        AcceptEvent();
                        return;
                    }
                if (_aba == 0)
                    for (int i = 0; i < 2; i++)
                        if (ChipRect(i).HasPoint(mb.Position))
                        {
                            // Chip 0 shows the first compact set and chip 1 the second. MostrarAba
                            // applies the choice.
                            _vista = i;
                            MostrarAba();
                            AcceptEvent();
                            return;
                        }
                for (int i = 0; i < 12; i++)
                    if (LinhaVisivel(i) && PlusRect(i).HasPoint(mb.Position) && CanRaise(i))
                    {
                        // Indices below 6 raise an attribute. Indices 6..11 raise trait i − 6.
                        // Nothing happens if the matching CharStats action is unset.
                        if (i < 6)
                            CharStats.Raise?.Invoke(i);
                        else
                            CharStats.RaiseTrait?.Invoke(i - 6);
                        AcceptEvent();
                        return;
                    }
                // A press in the top 26 unscaled pixels that hit nothing else starts a drag.
                if (mb.Position.Y < AlturaBarra)
                {
                    _dragging = true;
                    _dragOffset = mb.Position;
                }
            }
            else
                _dragging = false;
            // Every left-button event is consumed, whether it was handled above or not.
            AcceptEvent();
        }
    }

    private static bool CanRaise(int i)
    {
        // A cost of 0 or less disables the +, and so does having fewer free points than the cost.
        if (i >= 6)
            return CharStats.TNeed[i - 6] > 0 && CharStats.TraitPoints >= CharStats.TNeed[i - 6];
        return CharStats.Need[i] > 0 && CharStats.Points >= CharStats.Need[i];
    }

    public override bool _CanDropData(Vector2 atPosition, Variant data)
    {
        // The whole window accepts any equippable item, so a drop outside a slot still equips.
        var item = Slot.ItemDoArrasto(data);
        return item != null && item.IsEquipable;
    }

    public override void _DropData(Vector2 atPosition, Variant data)
    {
        var item = Slot.ItemDoArrasto(data);
        // An item that is already equipped is ignored. Inventory.Equip chooses the position.
        if (item != null && item.IsEquipable && !item.IsEquipped)
            Inventory.Equip?.Invoke(item);
    }

    public override void _Draw()
    {
        EstiloV3.DesenharMoldura(this, Size);
        EstiloV3.DesenharTitulo(this, Size, Lang.T("Personagem"), _sobreX);
        // Level (1, 1) when no provider is set.
        var nivel = LevelProvider?.Invoke() ?? (1, 1);
        var topo = new Rect2(10, TopoCabecalho, W - 20, AlturaCabecalho);
        // A tinted box 2 pixels lower acts as a shadow under the white header box.
        DrawStyleBox(EstiloV3.Caixa(EstiloV3.C("dbe6f6"), new Color(0, 0, 0, 0), 0, 5),
            new Rect2(topo.Position + new Vector2(0, 2), topo.Size));
        DrawStyleBox(EstiloV3.Caixa(EstiloV3.C("ffffff"), EstiloV3.C("d3deef"), 1, 5), topo);
        var emblema = new Rect2(topo.Position.X + 8, topo.Position.Y + (topo.Size.Y - 36) / 2f, 36, 36);
        // Three glow layers, the largest drawn first: grown by 4.5, 3 and 1.5 pixels.
        for (int h = 3; h >= 1; h--)
            DrawStyleBox(EstiloV3.Caixa(new Color(EstiloV3.Azul, 0.08f), new Color(0, 0, 0, 0), 0, 6 + h), emblema.Grow(h * 1.5f));
        var pontos = EstiloV3.Cantos(emblema, 5);
        DrawPolygon(pontos, EstiloV3.Degrade(pontos, emblema, EstiloV3.C("f7faff"), EstiloV3.C("d7e2f2")));
        DrawStyleBox(EstiloV3.Caixa(new Color(0, 0, 0, 0), EstiloV3.C("b9c9e6"), 1, 5), emblema);
        var marca = EstiloV3.IconeDaClasse(JobBase?.Invoke() ?? LookProvider?.Invoke()?.Item1 ?? 0);
        if (marca != null)
            DrawTextureRect(marca, new Rect2(emblema.GetCenter() - new Vector2(15, 15), new Vector2(30, 30)), false);
        float x = emblema.End.X + 10;
        // Name clipped to 230 pixels at size 18.
        DrawString(EstiloV3.F(900), new Vector2(x, topo.Position.Y + 22), NameProvider?.Invoke() ?? "", HorizontalAlignment.Left, 230, 18, EstiloV3.Marinho);
        string classe = JobProvider?.Invoke() ?? "";
        DrawString(EstiloV3.F(900), new Vector2(x, topo.Position.Y + 40), classe,
            HorizontalAlignment.Left, fontSize: 12, modulate: EstiloV3.Azul);
        // The class text is measured so that the level text continues right after it on the same
        // line.
        float compClasse = EstiloV3.F(900).GetStringSize(classe, fontSize: 12).X;
        DrawString(EstiloV3.F(800), new Vector2(x + compClasse, topo.Position.Y + 40),
            $"  ·  {Lang.F("Base {0}  ·  Classe {1}", nivel.baseLevel, nivel.jobLevel)}", HorizontalAlignment.Left,
            fontSize: 12, modulate: EstiloV3.Apagado);
        // HP and SP come from Hud.Instance. Without a Hud the bars are left out.
        if (Hud.Instance is { } barras)
        {
            // topo.End.X is 590, so the HP bar covers 380..580. The SP bar sits 19 pixels lower.
            var barra = new Rect2(topo.End.X - 210, topo.Position.Y + 9, 200, 15);
            Barra(barra, barras.Hp, barras.MaxHp, EstiloV3.C("ff7684"), EstiloV3.Vermelho, "HP");
            Barra(new Rect2(barra.Position + new Vector2(0, 19), barra.Size), barras.Sp, barras.MaxSp,
                EstiloV3.C("70b9f4"), EstiloV3.C("4a78c9"), "SP");
        }
        // Point changes are noticed at draw time. After the first draw, a change resets the bounce
        // to 0, and _Process then runs it to 1.
        int pts = CharStats.Points, ptst = CharStats.TraitPoints;
        if (pts != _ptsMostrados)
        {
            if (_ptsMostrados >= 0) _pulo = 0;
            _ptsMostrados = pts;
        }
        if (ptst != _ptsTMostrados)
        {
            if (_ptsTMostrados >= 0) _puloT = 0;
            _ptsTMostrados = ptst;
        }
        for (int i = 0; i < (_comTrait ? 3 : 2); i++)
        {
            var aba = AbaRect(i);
            bool ativa = i == _aba;
            var shape = new StyleBoxFlat { BgColor = ativa ? EstiloV3.Azul : EstiloV3.C("eef3fa"), BorderColor = ativa ? EstiloV3.C("2f5fb8") : EstiloV3.C("c6d6ee"),
                AntiAliasing = true, CornerRadiusTopLeft = 5, CornerRadiusTopRight = 5 };
            shape.SetBorderWidthAll(1);
            // With no bottom border and 2 extra pixels of height, the tab overlaps the panel's top
            // line and reads as attached to it.
            shape.BorderWidthBottom = 0;
            if (ativa) { shape.ShadowColor = new Color(EstiloV3.Azul, 0.3f); shape.ShadowSize = 2; }
            DrawStyleBox(shape, new Rect2(aba.Position, aba.Size + new Vector2(0, 2)));
            var cor = ativa ? Colors.White : EstiloV3.C("4a5a7c");
            DrawString(EstiloV3.F(800), new Vector2(aba.Position.X + 14, aba.Position.Y + 19), Lang.T(Abas[i]), fontSize: 13, modulate: cor);
            if (i == 0)
                continue;
            int valor = i == 1 ? pts : ptst;
            string n = valor.ToString("N0");
            float wv = LarguraDoChip(i);
            // The chip sits 8 pixels from the tab's right edge, in the space LarguraDaAba reserved
            // for it.
            var chip = new Rect2(aba.End.X - wv - 8, aba.Position.Y + 8, wv, 14);
            DrawStyleBox(EstiloV3.Caixa(ativa ? new Color(1, 1, 1, 0.25f) : new Color(EstiloV3.Azul, 0.12f), new Color(0, 0, 0, 0), 0, 7), chip);
            DrawString(EstiloV3.F(900), new Vector2(chip.Position.X, chip.End.Y - 3.5f), n, HorizontalAlignment.Center,
                chip.Size.X, fontSize: 10, modulate: ativa ? Colors.White : EstiloV3.Azul);
        }
        // The top-left corner stays square because the first tab starts right above it.
        var painel = new Rect2(Margem, TopoPainel, W - 2 * Margem, AlturaDoQuadro);
        var shapepainel = new StyleBoxFlat { BgColor = EstiloV3.C("f7faff"), BorderColor = EstiloV3.Linha,
            AntiAliasing = true, CornerRadiusTopRight = 4, CornerRadiusBottomLeft = 4, CornerRadiusBottomRight = 4 };
        shapepainel.SetBorderWidthAll(1);
        DrawStyleBox(shapepainel, painel);
        if (_aba == 0)
            DesenharEquipamento();
        else if (_aba == 1)
            DesenharAtributos(false);
        else
            DesenharAtributos(true);
    }

    private void Barra(Rect2 r, int valor, int max, Color a, Color b, string nome)
    {
        DrawStyleBox(EstiloV3.Caixa(EstiloV3.Linha, new Color(0, 0, 0, 0), 0, 7), r);
        // The fill ratio is clamped to 0..1, and a max of 0 leaves the bar empty.
        float taxa = max > 0 ? Mathf.Clamp((float)valor / max, 0, 1) : 0;
        if (taxa > 0)
        {
            // The fill is never narrower than the bar's height, so the rounded corners fit. HP 1
            // of 1000 would give 0.2 pixels and is drawn 15 wide.
            var preenchido = new Rect2(r.Position, new Vector2(Mathf.Max(r.Size.Y, r.Size.X * taxa), r.Size.Y));
            var pontos = EstiloV3.Cantos(preenchido, 7);
            // Vertex colours run from a at the left of the fill to b at its right. Max(1, …)
            // avoids dividing by zero.
            DrawPolygon(pontos, pontos.Select(q => a.Lerp(b, (q.X - preenchido.Position.X) / Mathf.Max(1, preenchido.Size.X))).ToArray());
        }
        string total = $"{nome} {valor:N0} / {max:N0}";
        // The text is drawn twice: a translucent dark copy 0.5 pixels lower as a shadow, then
        // white on top.
        DrawString(EstiloV3.F(900), new Vector2(r.Position.X, r.End.Y - 3.5f), total, HorizontalAlignment.Center, r.Size.X, 10,
            new Color(0, 0, 0, 0.35f));
        DrawString(EstiloV3.F(900), new Vector2(r.Position.X, r.End.Y - 4), total, HorizontalAlignment.Center, r.Size.X, 10, Colors.White);
    }

    /// <summary>
    /// O quadro do boneco, com a sombra no chao, e os dois botoes que
    /// trocam a fileira de baixo entre o sombrio e o visual.
    /// </summary>
    private void DesenharEquipamento()
    {
        // The frame is 4 pixels larger than the preview on each side: 170 + 8 by 222 + 8.
        var painel = new Rect2(_preview.Position - new Vector2(4, 4), new Vector2(178, 230));
        DrawStyleBox(EstiloV3.Caixa(EstiloV3.Papel, EstiloV3.Linha, 1, 5), painel);
        var baixo = painel.Position + new Vector2(painel.Size.X / 2, painel.Size.Y - 34);
        // Five circles flattened to a quarter height, radii 70 down to 14, each with very low
        // alpha, so the overlap darkens toward the centre.
        for (int i = 5; i >= 1; i--)
        {
            DrawSetTransform(baixo, 0, new Vector2(1, 0.25f));
            DrawCircle(Vector2.Zero, 14 * i, new Color(EstiloV3.Azul, 0.035f));
        }
        // Resets the transform so the chips below are not flattened.
        DrawSetTransform(Vector2.Zero, 0, Vector2.One);
        for (int i = 0; i < 2; i++)
        {
            var tab = ChipRect(i);
            bool ativo = i == _vista;
            DrawStyleBox(EstiloV3.Caixa(ativo ? EstiloV3.Azul : EstiloV3.Papel,
                ativo ? EstiloV3.C("2f5fb8") : EstiloV3.C("c6d6ee"), 1, 5), tab);
            DrawString(EstiloV3.F(800), new Vector2(tab.Position.X, tab.End.Y - 5.5f), Lang.T(i == 0 ? "Equip. sombrio" : "Visual"),
                HorizontalAlignment.Center, tab.Size.X, 11, ativo ? Colors.White : EstiloV3.C("4a5a7c"));
        }
    }

    /// <summary>
    /// A aba de Atributos ou de Traits: os pontos livres (que pulam quando
    /// mudam), as seis linhas com o + e, ao lado, os valores derivados.
    /// </summary>
    private void DesenharAtributos(bool trait)
    {
        int pontos = trait ? CharStats.TraitPoints : CharStats.Points;
        float pulo = trait ? _puloT : _pulo;
        DrawString(EstiloV3.F(700), new Vector2(26, 146),
            Lang.T(trait ? "Traits: um ponto por vez, ate 110" : "Clique no + para subir  ·  o numero pequeno e o custo"),
            fontSize: 10, modulate: EstiloV3.Apagado);
        string n = pontos.ToString("N0");
        float wn = EstiloV3.F(900).GetStringSize(n, fontSize: 18).X;
        // The scale pulses on a sine over the first 0.4 of the progress. At 0.2 it peaks at 1.35,
        // and from 0.4 on sin(π) keeps it at 1.
        float escala = pulo < 1 ? 1 + 0.35f * Mathf.Sin(Mathf.Min(1, pulo / 0.4f) * Mathf.Pi) : 1;
        // The transform origin is the number's centre, with its right edge at 574. The string is
        // drawn at −wn/2, so scaling grows it about its centre.
        var centro = new Vector2(574 - wn / 2, 142);
        DrawSetTransform(centro, 0, new Vector2(escala, escala));
        DrawString(EstiloV3.F(900), new Vector2(-wn / 2, 7), n, fontSize: 18,
            modulate: pontos > 0 ? EstiloV3.Azul : EstiloV3.Apagado);
        DrawSetTransform(Vector2.Zero, 0, Vector2.One);
        // Right-aligned in a width of 568 − wn, so the label ends just left of the number.
        DrawString(EstiloV3.F(800), new Vector2(0, 147), Lang.T(trait ? "Pontos de Trait" : "Pontos"),
            HorizontalAlignment.Right, 568 - wn, 10, EstiloV3.Apagado);
        DrawLine(new Vector2(24, 156), new Vector2(576, 156), EstiloV3.Linha, 1);
        if (!trait)
            DrawAtributos(0, CharStats.StatNames, CharStats.Base, CharStats.Bonus, CharStats.Need, 130);
        else
            DrawAtributos(6, CharStats.TraitNames, CharStats.TBase, CharStats.TBonus, CharStats.TNeed, 110);

        // One value when both Matk numbers match, otherwise "Matk2 ~ Matk1".
        string matk = CharStats.Matk2 == CharStats.Matk1 ? $"{CharStats.Matk1}" : $"{CharStats.Matk2} ~ {CharStats.Matk1}";
        (string Rotulo, string Valor)[] derivados = !trait
            ?
            [
                ("Atk", $"{CharStats.Atk1} + {CharStats.Atk2}"), ("Def", $"{CharStats.Def1} + {CharStats.Def2}"),
                ("Matk", matk), ("Mdef", $"{CharStats.Mdef1} + {CharStats.Mdef2}"),
                ("Hit", $"{CharStats.Hit}"), ("Flee", $"{CharStats.Flee1} + {CharStats.Flee2}"),
                ("Critico", $"{CharStats.Crit}"), ("Aspd", $"{CharStats.Aspd}"),
            ]
            :
            [
                ("P.Atk", $"{CharStats.PAtk}"), ("Res", $"{CharStats.Res}"),
                ("S.Matk", $"{CharStats.SMatk}"), ("Mres", $"{CharStats.Mres}"),
                ("H.Plus", $"{CharStats.HPlus}"), ("C.Rate", $"{CharStats.CRate}"),
            ];
        float x0 = 300;
        // Two columns from x 300 to 576: (576 − 300 − 6)/2 = 135 each with a 6-pixel gap. Rows are
        // 36 apart from y 166, so 8 stats take four rows and 6 traits take three.
        float largura = (576 - x0 - 6) / 2;
        for (int i = 0; i < derivados.Length; i++)
        {
            var caixa = new Rect2(x0 + i % 2 * (largura + 6), 166 + i / 2 * 36, largura, 30);
            DrawStyleBox(EstiloV3.Caixa(EstiloV3.Papel, EstiloV3.Linha, 1, 4), caixa);
            // The label's lowercase form selects the status icon file.
            IconeDoRotulo(derivados[i].Rotulo, new Rect2(caixa.Position.X + 7, caixa.Position.Y + 8, 14, 14), _cinza);
            DrawString(EstiloV3.F(800), new Vector2(caixa.Position.X + 25, caixa.Position.Y + 20), Lang.T(derivados[i].Rotulo),
                fontSize: 11, modulate: EstiloV3.Apagado);
            DrawString(EstiloV3.F(900), new Vector2(caixa.Position.X, caixa.Position.Y + 20), derivados[i].Valor,
                HorizontalAlignment.Right, caixa.Size.X - 8, 12, EstiloV3.Tinta);
        }
    }

    /// <param name="primeiro">0: atributos de base; 6: Traits</param>
    /// <param name="limite">130 na base, 110 no Trait</param>
    private void DrawAtributos(int primeiro, string[] nomes, int[] valor, int[] bonus, int[] need, int limite)
    {
        // Index primeiro + i is the one used by _hoverPlus, CanRaise and _GuiInput, so the
        // highlight and the click refer to the same button.
        for (int i = 0; i < 6; i++)
        {
            float y = LinhaY(i);
            var col = new Rect2(20, y + 1, 270, 27);
            if (_hoverPlus == primeiro + i)
                DrawStyleBox(EstiloV3.Caixa(EstiloV3.C("f4f8fe"), new Color(0, 0, 0, 0), 0, 4), col);
            IconeDoRotulo(nomes[i], new Rect2(24, y + 7, 15, 15), _verde);
            DrawString(EstiloV3.F(900), new Vector2(44, y + 20), nomes[i], fontSize: 12, modulate: EstiloV3.Marinho);
            var trilho = new Rect2(86, y + 12, 86, 5);
            DrawStyleBox(EstiloV3.Caixa(EstiloV3.Linha, new Color(0, 0, 0, 0), 0, 3), trilho);
            // The bar fills in proportion to the value, with a minimum of 5 pixels; for example,
            // 65 of 130 gives 43 pixels.
            float taxa = Mathf.Clamp((float)valor[i] / limite, 0, 1);
            if (taxa > 0)
                DrawStyleBox(EstiloV3.Caixa(EstiloV3.Azul, new Color(0, 0, 0, 0), 0, 3),
                    new Rect2(trilho.Position, new Vector2(Mathf.Max(5, trilho.Size.X * taxa), trilho.Size.Y)));
            DrawString(EstiloV3.F(900), new Vector2(174, y + 20), valor[i].ToString(), HorizontalAlignment.Right, 34, 13,
                EstiloV3.Tinta);
            // The bonus is shown only when non-zero. Positive values get an explicit +, and
            // negative ones already carry their −.
            if (bonus[i] != 0)
                DrawString(EstiloV3.F(900), new Vector2(211, y + 20),
                    (bonus[i] > 0 ? "+" : "") + bonus[i].ToString(), fontSize: 11,
                    modulate: bonus[i] > 0 ? EstiloV3.Verde : EstiloV3.Vermelho);
            var r = PlusRect(primeiro + i);
            bool sobe = CanRaise(primeiro + i);
            // A raisable + under the mouse is green, a raisable one is blue, and an unaffordable
            // one is grey.
            DrawStyleBox(EstiloV3.Caixa(sobe ? primeiro + i == _hoverPlus ? EstiloV3.C("48C774") : EstiloV3.Azul : EstiloV3.C("eef3fa"),
                sobe ? EstiloV3.C("2f5fb8") : EstiloV3.C("c6d6ee"), 1, 4), r);
            var c = r.GetCenter();
            var ringColor = sobe ? Colors.White : EstiloV3.C("9aa6bb");
            DrawLine(c + new Vector2(-4.5f, 0), c + new Vector2(4.5f, 0), ringColor, 2);
            DrawLine(c + new Vector2(0, -4.5f), c + new Vector2(0, 4.5f), ringColor, 2);
            // The cost is shown only when positive, next to the + box.
            if (need[i] > 0)
                DrawString(EstiloV3.F(800), new Vector2(r.End.X + 5, y + 19), need[i].ToString(), fontSize: 10, modulate: EstiloV3.Apagado);
        }
    }

    /// <summary>
    /// Uma posicao de equipamento: o icone do item (ou o contorno com o
    /// icone da posicao, se vazia), o nome e o refino. Com a lista de
    /// itens preenchida, mostra o equipamento de outro jogador.
    /// </summary>
    internal sealed partial class Slot : Control
    {
        private readonly string _name;
        private readonly int _mask;
        private readonly bool _rightSide;
        private bool _hover;
        /// <summary>
        /// When set, the slot reads this list and is read-only: no unequip, no drop. When null, it
        /// reads the global Inventory.Items.
        /// </summary>
        public IReadOnlyList<InvItem> Itens;
        /// <summary>
        /// Compact: icon centred at the top and name below; used in the bottom rows.
        /// </summary>
        public bool Compacto;

        /// <summary>
        /// Leaves the mask at 0. (WearState &amp; 0) is always 0, so such a slot never finds an
        /// item.
        /// </summary>
        public Slot()
        {
        }

        public Slot(string name, int mask, bool rightSide)
        {
            _name = name;
            _mask = mask;
            _rightSide = rightSide;
            TextureFilter = TextureFilterEnum.LinearWithMipmaps;
            MouseFilter = MouseFilterEnum.Stop;
            // A non-empty tooltip text is needed for Godot to show a tooltip, which
            // _MakeCustomTooltip then builds.
            TooltipText = " ";
        }

        private InvItem Item
        {
            get
            {
                // The first item whose WearState shares a bit with the mask wins. If several
                // match, enumeration order decides.
                if (Itens != null)
                {
                    foreach (var it in Itens)
                        if ((it.WearState & _mask) != 0)
                            return it;
                    return null;
                }
                foreach (var it in Inventory.Items.Values)
                    if ((it.WearState & _mask) != 0)
                        return it;
                return null;
            }
        }

        private Rect2 IconRect
        {
            get
            {
                // 40×40 icon: centred at the top in compact mode, otherwise against the slot's
                // right or left edge.
                if (Compacto)
                    return new Rect2((Size.X - 40) / 2f, 0, 40, 40);
                return _rightSide ? new Rect2(Size.X - 40, 0, 40, 40) : new Rect2(0, 0, 40, 40);
            }
        }

        public override void _Notification(int what)
        {
            // Hover only changes the drawing, so each change requests a redraw.
            if (what == NotificationMouseEnter)
            {
                _hover = true;
                QueueRedraw();
                return;
            }
            if (what == NotificationMouseExit)
            {
                _hover = false;
                QueueRedraw();
            }
        }

        public override void _GuiInput(InputEvent e)
        {
            // Only presses on a filled slot react.
            if (e is not InputEventMouseButton mb || !mb.Pressed)
                return;
            var item = Item;
            if (item == null)
                return;
            // A double left click unequips, but only on the player's own slots.
            if (mb.ButtonIndex == MouseButton.Left && mb.DoubleClick && Itens == null)
            {
                Inventory.Unequip?.Invoke(item);
                AcceptEvent();
                return;
            }
            if (mb.ButtonIndex == MouseButton.Right)
            {
                // A right click opens the item info. A list from another player goes to
                // ShowInfoAlheio.
                if (Itens != null)
                    InventoryWindow.ShowInfoAlheio?.Invoke(item.ItemId, item);
                else
                    InventoryWindow.ShowInfo?.Invoke(item.ItemId, item);
                AcceptEvent();
            }
        }

        public override Control _MakeCustomTooltip(string forText)
        {
            var item = Item;
            // Null gives no tooltip for an empty slot.
            return item != null ? InventoryWindow.MakeItemTooltip(item.ItemId, item, 0) : null;
        }

        /// <summary>O item arrastado do inventario, pelo indice ou pelo id.</summary>
        public static InvItem ItemDoArrasto(Variant data)
        {
            // The drag payload must be a Godot dictionary whose "type" is "item".
            if (data.VariantType != Variant.Type.Dictionary)
                return null;
            var dados = data.AsGodotDictionary();
            if (!dados.TryGetValue("type", out var tipo) || tipo.AsString() != "item")
                return null;
            // An "index" key found in Inventory.Items is used first. If it is missing or not
            // found, the "id" key is looked up with FindByItemId, and without either the result is
            // null.
            if (dados.TryGetValue("index", out var indice) && Inventory.Items.TryGetValue(indice.AsInt32(), out var item))
                return item;
            if (!dados.TryGetValue("id", out var id))
                return null;
            return Inventory.FindByItemId(id.AsInt32());
        }

        public override bool _CanDropData(Vector2 atPosition, Variant data)
        {
            // Read-only slots refuse every drop. Otherwise the item's Location must share a bit
            // with this slot's mask.
            if (Itens != null)
                return false;
            var item = ItemDoArrasto(data);
            return item != null && (item.Location & _mask) != 0;
        }

        public override void _DropData(Vector2 atPosition, Variant data)
        {
            var item = ItemDoArrasto(data);
            // Dropping an item that is already equipped does nothing.
            if (item == null || item.IsEquipped)
                return;
            // acessorio que serve nas duas maos: vai para a posicao onde caiu
            if ((_mask & 136) != 0 && (item.Location & 136) == 136)
            {
                // 136 is 8 + 128, the two accessory masks in VisEsq and VisDir. For an item whose
                // Location has both bits, a new InvItem with only its Index and this slot's mask
                // as Location is sent, so Equip targets the slot it was dropped on.
                Inventory.Equip?.Invoke(new InvItem { Index = item.Index, Location = _mask });
                return;
            }
            // Any other item goes to Equip as it is.
            Inventory.Equip?.Invoke(item);
        }

        public override void _Draw()
        {
            var item = Item;
            var icone = IconRect;
            // The hover frame appears only on filled, full-size slots, 3 pixels outside their
            // bounds.
            if (!Compacto && _hover && item != null)
                DrawStyleBox(EstiloV3.Caixa(EstiloV3.C("f4f8fe"), EstiloV3.C("b9c9e6"), 1, 4),
                    new Rect2(-3, -3, Size.X + 6, Size.Y + 6));
            if (item != null)
            {
                // Filled slot: a gradient plate, a border that brightens on hover, and the 28×28
                // item icon centred on it.
                var pontos = EstiloV3.Cantos(icone, 4);
                DrawPolygon(pontos, EstiloV3.Degrade(pontos, icone, EstiloV3.C("f7faff"), EstiloV3.C("e3ebf7")));
                DrawStyleBox(EstiloV3.Caixa(new Color(0, 0, 0, 0), _hover ? EstiloV3.C("8fb0e0") : EstiloV3.C("c6d6ee"), 1, 4), icone);
                var tex = ItemDb.Icon(item.ItemId, item.Identified);
                if (tex != null)
                    DrawTextureRect(tex, new Rect2(icone.GetCenter() - new Vector2(14, 14), new Vector2(28, 28)), false);
            }
            else
            {
                // Empty slot: a dashed outline on all four sides, plus the position's icon faintly
                // tinted, stronger on hover.
                var lados = new[]
                {
                    (icone.Position, new Vector2(icone.End.X, icone.Position.Y)),
                    (new Vector2(icone.End.X, icone.Position.Y), icone.End),
                    (icone.End, new Vector2(icone.Position.X, icone.End.Y)),
                    (new Vector2(icone.Position.X, icone.End.Y), icone.Position),
                };
                foreach (var (de, para) in lados)
                    DrawDashedLine(de, para, _hover ? EstiloV3.C("8fb0e0") : EstiloV3.C("a3b2cc"), 1, 3, true);
                var vazio = IconeVazio(_mask);
                if (vazio != null)
                    DrawTextureRect(vazio, icone.Grow(-8), false, new Color(EstiloV3.C("5c77b5"), _hover ? 0.5f : 0.3f));
            }
            // Compact slots show only the translated name centred at y 52, darker when filled.
            if (Compacto)
            {
                DrawString(EstiloV3.F(800), new Vector2(0, 52), Lang.T(_name), HorizontalAlignment.Center, Size.X, 9,
                    item != null ? EstiloV3.Tinta : EstiloV3.Apagado);
                return;
            }
            // Left slots put the text at x 48 after the icon. Right slots start at 0 and
            // right-align it. The width excludes the icon and 8 pixels.
            float x = _rightSide ? 0 : 48;
            float largura = Size.X - 40 - 8;
            var alinhamento = _rightSide ? HorizontalAlignment.Right : HorizontalAlignment.Left;
            DrawString(EstiloV3.F(900), new Vector2(x, 15), Lang.T(_name), alinhamento, largura, 10, EstiloV3.Azul);
            if (item != null)
            {
                string nome = ItemDb.DisplayName(item.ItemId, item.Identified);
                var fonte = EstiloV3.F(800);
                // The refine badge appears only above +0. Its width plus 4 pixels is reserved in
                // front of the name.
                string refino = item.Refine > 0 ? "+" + item.Refine : null;
                float wRefino = refino != null ? EstiloV3.F(900).GetStringSize(refino, fontSize: 10).X + 8 : 0;
                float recuo = wRefino > 0 ? wRefino + 4 : 0;
                // Names too wide for the space left lose one character at a time until name plus
                // "…" fits, but never below 4 characters, then get "…" appended.
                if (fonte.GetStringSize(nome, fontSize: 12).X > largura - recuo)
                {
                    while (nome.Length > 4 && fonte.GetStringSize(nome + "…", fontSize: 12).X > largura - recuo)
                        nome = nome[..^1];
                    nome = nome.TrimEnd() + "…";
                }
                float wNome = fonte.GetStringSize(nome, fontSize: 12).X;
                if (refino != null)
                {
                    // On the left the badge comes before the name. On the right it sits just left
                    // of the right-aligned name.
                    float rx = _rightSide ? x + largura - wNome - recuo : x;
                    var caixa = new Rect2(rx, 22, wRefino, 15);
                    DrawStyleBox(EstiloV3.Caixa(EstiloV3.Azul, new Color(0, 0, 0, 0), 0, 3), caixa);
                    DrawString(EstiloV3.F(900), new Vector2(caixa.Position.X, caixa.End.Y - 3.5f), refino,
                        HorizontalAlignment.Center, wRefino, 10, Colors.White);
                }
                // Left slots shift the name past the badge. Right slots right-align it over the
                // full width.
                DrawString(fonte, new Vector2(_rightSide ? x : x + recuo, 34), nome, alinhamento,
                    _rightSide ? largura : largura - recuo, 12, EstiloV3.Tinta);
                return;
            }
            // An empty full-size slot shows the translated "vazio".
            DrawString(EstiloV3.F(700), new Vector2(x, 34), Lang.T("vazio"), alinhamento, largura, 11, EstiloV3.Apagado);
        }
    }

    /// <summary>
    /// O equipamento de outro jogador, so para ver: as posicoes, o boneco
    /// que gira e a fileira do sombrio e do visual.
    /// </summary>
    public sealed partial class VerEquipamento : ThemedWindow
    {
        /// <summary>
        /// Only one of these windows exists at a time: Abrir frees the previous one, and Close
        /// clears the field.
        /// </summary>
        private static VerEquipamento _aberta;
        private SpritePreview _boneco;
        /// <summary>
        /// The tuple is fixed when the window opens and is never re-read.
        /// </summary>
        private (int, int, int, int, int, int, int, int, int, int, int) _visual;
        private int _dir;
        /// <summary>
        /// Y of the bottom row. Montar sets it, and _Draw uses it once _boneco exists.
        /// </summary>
        private float _sombrioTopo;

        public VerEquipamento()
        {
        }

        public static void Abrir(Node perto, string nome, IReadOnlyList<InvItem> itens,
            (int, int, int, int, int, int, int, int, int, int, int) visual)
        {
            // The old window is freed even if the new one then fails to open.
            if (_aberta != null && IsInstanceValid(_aberta))
                _aberta.QueueFree();
            // The window is attached to the first Control named "HudRoot" in the tree. Without
            // one, nothing opens.
            if (perto.GetTree().Root.FindChild("HudRoot", true, false) is not Control hud)
                return;
            // The nested class can set the private _visual in the initializer.
            var janela = _aberta = new VerEquipamento
            {
                Title = Lang.F("Equipamento de {0}", nome),
                _visual = visual,
                V3 = true,
            };
            hud.AddChild(janela);
            // Slots, preview and buttons are built after the window has joined the HUD.
            janela.Montar(itens);
        }

        private void Montar(IReadOnlyList<InvItem> itens)
        {
            float topo = 40;
            // Grid at 40 and bottom row at 40 + 264 + 40 = 344, giving a height of 344 + 78 + 12 =
            // 434.
            _sombrioTopo = topo + 264 + 40;
            Size = new Vector2(W, _sombrioTopo + AlturaSombrio + 12);
            // Ten compact slots for the listed items, one row, with no view chips.
            Grade(this, _sombrioTopo, itens);
            TextureFilter = TextureFilterEnum.LinearWithMipmaps;
            Scale = new Vector2(0.75f, 0.75f);
            // Same grid as the main window, but Itens makes every slot read-only.
            for (int i = 0; i < 6; i++)
            {
                AddChild(new Slot(VisEsq[i].Name, VisEsq[i].Mask, false)
                {
                    Itens = itens, Position = new Vector2(Margem, topo + i * PassoSlot), Size = new Vector2(LarguraSlot, AlturaSlot)
                });
                if (i < VisDir.Length)
                    AddChild(new Slot(VisDir[i].Name, VisDir[i].Mask, true)
                    {
                        Itens = itens, Position = new Vector2(W - Margem - LarguraSlot, topo + i * PassoSlot),
                        Size = new Vector2(LarguraSlot, AlturaSlot)
                    });
            }
            _boneco = new SpritePreview
            {
                ViewSize = new Vector2I(170, 222), OrthoSize = 3.4f, CameraHeight = 1.25f,
                Position = new Vector2((W - LarguraPreview) / 2, topo + 4), MouseFilter = MouseFilterEnum.Ignore
            };
            AddChild(_boneco);
            var girarEsq = EstiloV3.BotaoV3("<", () => Girar(1), false);
            girarEsq.Position = new Vector2(254, topo + AlturaPreview + 12);
            girarEsq.Size = new Vector2(36, 24);
            AddChild(girarEsq);
            var girarDir = EstiloV3.BotaoV3(">", () => Girar(-1), false);
            girarDir.Position = new Vector2(310, topo + AlturaPreview + 12);
            girarDir.Size = new Vector2(36, 24);
            AddChild(girarDir);
            Open(null);
            // A step of 0 draws the initial look facing direction 0.
            Girar(0);
        }

        private void Girar(int passo)
        {
            // Same wrap as Rotate. It always calls ShowLook with the stored tuple and class 0,
            // with no cache.
            _dir = (_dir + passo + 8) % 8;
            var k = _visual;
            _boneco.ShowLook(k.Item1, k.Item2, k.Item3, k.Item4, k.Item5, k.Item6, k.Item7,
                k.Item8, _dir, k.Item9, k.Item10, k.Item11, 0);
        }

        public override void Close()
        {
            // A second Close on a hidden window does nothing.
            if (!Visible)
                return;
            base.Close();
            // The static field is cleared only if it still points here, so a newer window stays
            // tracked.
            if (_aberta == this)
                _aberta = null;
            QueueFree();
        }

        public override void _Draw()
        {
            base._Draw();
            // Before Montar has created the preview there is nothing to frame.
            if (_boneco == null)
                return;
            TituloSombrio(this, _sombrioTopo);
            var quadro = new Rect2(_boneco.Position - new Vector2(4, 4), new Vector2(178, 230));
            EstiloV3.Quadro(this, quadro);
        }
    }
}
