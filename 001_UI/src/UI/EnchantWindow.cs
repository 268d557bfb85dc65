/*
 * Shows a Godot window where the player picks an unequipped inventory item and sends one of four
 * enchant requests for it: a random roll, a guaranteed pick, an upgrade of an existing enchant, or
 * a wipe. The rules come from the table that Encantamentos.Do returns for a group id. Abrir
 * creates the single open instance and Montar lays out the fixed controls. After that, Refazer
 * rebuilds the item list on every inventory change or search edit. Detalhar then rebuilds the
 * tabs, the cost panel and the footer action, whose closure records the static _pedido and invokes
 * one of the static Action hooks. Resultado later patches the local cards from _pedido, plays the
 * outcome on the Palco stage and rebuilds.
 */
using Godot;
using System;
using System.Collections.Generic;
using System.Linq;

namespace EvneVik.UI;

public partial class EnchantWindow : ThemedWindow
{
    /// <summary>
    /// W feeds LargDireita: 900 - 258 - 12 leaves 630 pixels of width for the stage, the tab row
    /// and the option panel.
    /// </summary>
    private const float W = 900f;
    private const float H = 610f;
    private const float LarguraLista = 236f;
    /// <summary>
    /// Height of the gradient banner that _Draw paints from y 34 to y 120, behind the title and the
    /// floating icons.
    /// </summary>
    private const float AltFaixa = 86f;
    /// <summary>
    /// Stage height. The tab area begins 10 pixels below the stage, so its top is 130 + 250 + 10 =
    /// 390.
    /// </summary>
    private const float AltPalco = 250f;
    /// <summary>
    /// Footer height, measured up from the bottom. With the height of 636 set in Montar, the footer
    /// buttons start at 636 - 50 + 8 = 594.
    /// </summary>
    private const float AltRodape = 50f;

    /// <summary>Sorteio no proximo slot livre: (grupo, equipamento).</summary>
    public static Action<long, int> Sortear;
    /// <summary>Limpar os encantos do equipamento: (grupo, equipamento).</summary>
    public static Action<long, int> Limpar;
    /// <summary>Encanto garantido, escolha direta: (grupo, equipamento, encanto).</summary>
    public static Action<long, int, int> Perfeito;
    /// <summary>Melhorar o encanto que ja esta no slot: (grupo, equipamento, slot).</summary>
    public static Action<long, int, int> Melhorar;
    /// <summary>
    /// Raised with no arguments when the window is closed by the player or cannot be built.
    /// FecharSemAvisar suppresses it when a newer window replaces this one.
    /// </summary>
    public static Action Fechou;

    /// <summary>
    /// The one live instance. Abrir replaces it, and Close clears it only if it still points at the
    /// closing window, so closing an older window cannot null a newer one.
    /// </summary>
    private static EnchantWindow _aberta;
    /// <summary>
    /// O ultimo pedido enviado: o item, o slot (-1 na limpeza) e o grupo. A resposta
    /// do servidor so traz o encanto obtido, entao o slot vem daqui.
    /// </summary>
    private static (int Item, int Slot, Encantamentos.Grupo Grupo)? _pedido;

    /// <summary>
    /// Passed back unchanged as the first argument of every hook call. _grupo is the table resolved
    /// from it once, in Abrir.
    /// </summary>
    private long _grupoId;
    private Encantamentos.Grupo _grupo;
    /// <summary>
    /// Set only by FecharSemAvisar, so that the Close that follows skips Fechou.
    /// </summary>
    private bool _respondido;
    private VBoxContainer _itens;
    private VBoxContainer _conteudo;
    private LineEdit _busca;
    private Label _contagem, _dica, _titulo, _sub;
    private Palco _palco;
    private HBoxContainer _abas;
    private Button _acao;

    /// <summary>
    /// Holds the inventory key (InvItem.Index), not the item id. Refazer moves it to the first
    /// qualifying item when the current one stops qualifying.
    /// </summary>
    private int _escolhido = -1;    // equipamento escolhido
    /// <summary>Slot escolhido para MELHORAR. Independe do slot da roleta.</summary>
    private int _slotSel = -1;
    /// <summary>
    /// 0 is roll, 1 guaranteed, 2 upgrade, and any other value reaches the wipe branch through the
    /// switch default. It is kept across item changes and rebuilds.
    /// </summary>
    private int _aba;
    /// <summary>
    /// Index into the filtered list of guaranteed picks, not an enchant id. Detalhar resets it to 0
    /// when that list shrinks below it.
    /// </summary>
    private int _perfSel;           // encanto garantido escolhido
    /// <summary>
    /// When set, the roll tab lists only entries that pass the rare test in Detalhar.
    /// </summary>
    private bool _soRaros;
    /// <summary>
    /// _pergunta and _fazer are always written together by DefinirAcao and read by Confirmar.
    /// _fazer is null whenever the action is not allowed.
    /// </summary>
    private string _pergunta = "";
    private Action _fazer;
    /// <summary>
    /// Each banner icon is stored with its base Y, so _Process can bob it around that base without
    /// drifting.
    /// </summary>
    private readonly List<(TextureRect, float)> _icones = new();
    /// <summary>
    /// Phase is in 0..1 and speed is in rise cycles per second, as _Draw computes (_t * vel + fase)
    /// % 1.
    /// </summary>
    private readonly List<(float, float, float)> _estrelas = new();   // estrelas: x, fase, velocidade
    private const int IconeSortear = 616;
    private const int IconeEscolher = 714;
    private const int IconeMelhorar = 984;
    private const int IconeLimpar = 523;
    /// <summary>
    /// Item id used only for its icon on the zeny price pill in MostrarCusto.
    /// </summary>
    private const int IconeZeny = 671;   // Zeny, para calcular se da para pagar
    /// <summary>
    /// Seconds since the window opened, advanced in _Process. It drives the icon bobbing and the
    /// star cycle.
    /// </summary>
    private float _t;

    private static readonly Color Roxo = new("8a5cd6");
    private static readonly Color RoxoEscuro = new("6d44b8");
    private static readonly Color Lilas = new("c9a6ff");
    private static readonly Color Dourado = new("f0b23a");
    /// <summary>
    /// Item ids shown as floating icons in the top banner. The array length also sets their
    /// horizontal placement in Montar.
    /// </summary>
    private static readonly int[] IconesPalco = { 1000874, 4808, 310478, 25271, 4812, 1000405 };

    /// <summary>
    /// Builds and shows the window for a group, next to any node that is in the scene tree. If the
    /// group has no table or no HudRoot control exists, a system chat line is posted and Fechou
    /// fires at once. Any exception while building also ends with _aberta cleared and Fechou
    /// raised.
    /// </summary>
    public static void Abrir(Node perto, long grupoId)
    {
        // Uma janela aberta antes nao pode sobrar por baixo desta.
        if (_aberta != null && GodotObject.IsInstanceValid(_aberta))
        {
            // Closed silently, so the handoff to the new window does not raise Fechou for the old
            // one.
            _aberta.FecharSemAvisar();
        }
        // Cleared before the try, so a failed build below leaves no reference to a dead window.
        _aberta = null;
        try
        {
            var grupo = Encantamentos.Do(grupoId);
            // Searches recursively from the root. With owned=false, nodes added at runtime without
            // an owner are also found.
            var hud = perto.GetTree().Root.FindChild("HudRoot", true, false) as Control;
            if (grupo == null || hud == null)
            {
                Hud.Instance?.AddChat(
                    Core.Lang.F("Encantamento {0}: este cliente nao tem a tabela desse grupo.", grupoId),
                    new Color(1f, 0.75f, 0.45f), ChatKind.System);
                Fechou?.Invoke();
                return;
            }
            // The private fields are set in the initializer, so they are filled before the node
            // enters the tree and before Montar reads them.
            _aberta = new EnchantWindow
            {
                Title = Core.Lang.T("Encantamento"),
                _grupoId = grupoId,
                _grupo = grupo,
                V3 = true,
            };
            var janela = _aberta;
            hud.AddChild(janela);
            // Montar builds every control, subscribes to inventory changes and opens the window.
            // If it throws, the catch below reports Fechou.
            janela.Montar();
        }
        catch (Exception ex)
        {
            // Only the message is logged. The player sees no chat line for this path, unlike the
            // missing-table case above.
            Core.Log.Warn("janela de encantamento: " + ex.Message);
            _aberta = null;
            Fechou?.Invoke();
        }
    }

    /// <summary>
    /// Resposta do servidor ao ultimo pedido. O encanto obtido vai para o slot do
    /// pedido; na limpeza, os slots de encanto (depois dos slots nativos) zeram.
    /// </summary>
    public static void Resultado(bool certo, int encantamento)
    {
        // The result sound plays even if the window has already been closed.
        EvneVik.Effects.SoundManager.PlayResultado(certo);
        // Display name of the obtained enchant. It is empty when the reply carries 0, which
        // selects the generic success text below.
        string no = encantamento > 0 ? EvneVik.Data.ItemDb.DisplayName(encantamento, true) : "";

        // Limpar manda o equipamento sem escolher um slot (-1).
        bool limpeza = _pedido is { Slot: < 0 };

        // The local cards are patched only on success, only with a pending request, and only if
        // that request's item is still in the inventory.
        if (certo && _pedido is { } p && EvneVik.Game.Inventory.Items.TryGetValue(p.Item, out var iAlvo))
        {
            // A roll, guaranteed pick or upgrade writes the reply's enchant into the remembered
            // slot. A success that carries enchant 0 leaves the cards as they are.
            if (p.Slot >= 0 && encantamento > 0)
            {
                iAlvo.Cards[p.Slot] = encantamento;
            }
            else if (p.Slot < 0)
            {
                // Limpar: zera os slots de encanto, os que vem depois dos slots nativos.
                for (int s = EvneVik.Data.ItemDb.Get(iAlvo.ItemId)?.Slots ?? 0; s < 4; s++)
                {
                    // Example: an item with 1 native slot keeps card 0 and has cards 1 to 3
                    // zeroed. The loop always stops at index 3.
                    iAlvo.Cards[s] = 0;
                }
            }
            // Called after the patch, so inventory listeners, this window included, read the new
            // card values.
            EvneVik.Game.Inventory.Notify();
        }
        // Cleared whatever the outcome, so a repeated or late reply finds no pending request and
        // patches nothing.
        _pedido = null;
        Hud.Instance?.AddChat(
            certo ? (no != "" ? Core.Lang.F("Encantamento feito: {0}.", no) : Core.Lang.T("Encantamento feito."))
                  : Core.Lang.T("O encantamento falhou."),
            certo ? new Color(0.6f, 1f, 0.6f) : new Color(1f, 0.45f, 0.45f),
            ChatKind.System);
        // The stage animation and the rebuild only run while this window is still alive. A reply
        // that arrives after closing only patches the inventory and posts to chat.
        if (_aberta != null && GodotObject.IsInstanceValid(_aberta))
        {
            // This overload also clears Carregando, which ends the fast ring spin started in
            // Confirmar.
            _aberta._palco?.Mostrar(certo, encantamento, limpeza);
            _aberta.Refazer();
        }
    }

    /// <summary>
    /// Closes without raising Fechou. Abrir uses it when a new window takes over.
    /// </summary>
    private void FecharSemAvisar()
    {
        _respondido = true;
        Close();
    }

    /// <summary>
    /// Does nothing once the window is hidden. Otherwise it hides through the base class,
    /// unsubscribes Refazer, releases the static slot if it still holds this window, raises Fechou
    /// unless closing silently, and frees the node.
    /// </summary>
    public override void Close()
    {
        if (!Visible)
        {
            return;
        }
        base.Close();
        EvneVik.Game.Inventory.Changed -= Refazer;
        if (_aberta == this)
        {
            _aberta = null;
        }
        if (!_respondido)
        {
            Fechou?.Invoke();
        }
        QueueFree();
    }

    // ---------- construcao ----------

    private static Color Ok => EstiloV3.C("f6f2e8");
    private static Color Falta => EstiloV3.Vermelho;

    /// <summary>
    /// The right column starts at x 258: the left box spans 8 to 252, leaving a 6-pixel gap.
    /// </summary>
    private float XDireita => 258;
    private float LargDireita => W - XDireita - 12;
    private float Topo => 130;
    /// <summary>
    /// (630 - 34 - 10) / 3 = 195.33. Three columns plus the grid's two 5-pixel separations fill
    /// exactly the 596-pixel minimum width of _conteudo.
    /// </summary>
    private float LarguraOpcao => (LargDireita - 34 - 10) / 3;

    /// <summary>
    /// Builds every fixed control once. Later, Refazer and Detalhar only replace the children of
    /// _itens, _abas and _conteudo. It ends by subscribing Refazer to Inventory.Changed, which
    /// Close undoes, running a first Refazer and opening the window.
    /// </summary>
    private void Montar()
    {
        // The height here is 636. Every footer position below is computed from Size.Y, so it
        // follows this value.
        Size = new Vector2(W, 636);
        _titulo = MakeLabel(Core.Lang.T("Encantamento"), 24, true, Colors.White);
        _titulo.AddThemeFontOverride("font", EstiloV3.F(900));
        _titulo.AddThemeColorOverride("font_outline_color", new Color(0.05f, 0.03f, 0.15f, 0.6f));
        _titulo.AddThemeConstantOverride("outline_size", 4);
        _titulo.Position = new Vector2(30, 46);
        AddChild(_titulo);
        _sub = MakeLabel(Core.Lang.T("Escolha o equipamento e deixe ele ainda mais forte!"), 12, true, EstiloV3.C("7b5bd6"));
        _sub.AddThemeFontOverride("font", EstiloV3.F(800));
        _sub.Position = new Vector2(31, 80);
        AddChild(_sub);

        // Icones de encantamento flutuando de leve na faixa do topo.
        for (int i = 0; i < IconesPalco.Length; i++)
        {
            float y0 = 60;
            var ic = Icone(IconesPalco[i], 34);
            // The icons end near x 876. With six icons the first sits at 876 - 6 * 46 = 600 and
            // the last at 830.
            ic.Position = new Vector2(876 - (IconesPalco.Length - i) * 46, y0);
            ic.Size = new Vector2(34, 34);
            AddChild(ic);
            _icones.Add((ic, y0));
        }
        // Estrelas da faixa: semente fixa, nao varia entre uma abertura e outra.
        var rng = new RandomNumberGenerator { Seed = 0x104C };
        // Twenty-two stars, each with an x inside the banner width, a start phase and a rise speed
        // between 0.18 and 0.4 cycles per second.
        for (int i = 0; i < 22; i++)
        {
            _estrelas.Add((rng.RandfRange(16, 884), rng.RandfRange(0, 1), rng.RandfRange(0.18f, 0.4f)));
        }

        var lbl = MakeLabel(Core.Lang.T("EQUIPAMENTOS DA MOCHILA"), 11, true, EstiloV3.Azul);
        lbl.AddThemeFontOverride("font", EstiloV3.F(900));
        lbl.Position = new Vector2(16, Topo);
        AddChild(lbl);
        _contagem = MakeLabel("", 10, true, EstiloV3.Azul);
        _contagem.AddThemeFontOverride("font", EstiloV3.F(900));
        // The count label sits at the right end of the header, centered in a 26-pixel box.
        _contagem.Position = new Vector2(218, Topo);
        _contagem.Size = new Vector2(26, 16);
        _contagem.HorizontalAlignment = HorizontalAlignment.Center;
        AddChild(_contagem);

        _busca = new LineEdit { PlaceholderText = Core.Lang.T("Procurar..."), Position = new Vector2(12, Topo + 20), Size = new Vector2(LarguraLista, 28) };
        EstiloV3.Campo(_busca, 12);
        // Every keystroke rebuilds the list. The filtering itself happens in Refazer.
        _busca.TextChanged += _ => Refazer();
        AddChild(_busca);

        // Height is 586 - 130 - 62 = 394, so the list runs from y 184 to 578, inside the left box
        // that _Draw paints down to y 580.
        var rolagem = new ScrollContainer { Position = new Vector2(12, Topo + 54), Size = new Vector2(LarguraLista, 586 - Topo - 62), HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled };
        // Horizontal scrolling is off, so rows keep their 224-pixel width.
        _itens = new VBoxContainer { CustomMinimumSize = new Vector2(224, 0) };
        _itens.AddThemeConstantOverride("separation", 6);
        rolagem.AddChild(_itens);
        AddChild(rolagem);

        // Palco
        _palco = new Palco { Dono = this, Position = new Vector2(XDireita, Topo), Size = new Vector2(LargDireita, AltPalco) };
        // Dono is how the stage calls back EscolherSlot when the player clicks a slot.
        AddChild(_palco);

        // Abas dos encantos
        float topo = Topo + AltPalco + 10;
        // The tab row starts at y 400, 10 pixels below the top of the lower panel.
        _abas = new HBoxContainer { Position = new Vector2(XDireita + 12, topo + 10), Size = new Vector2(LargDireita - 24, 34) };
        _abas.AddThemeConstantOverride("separation", 6);
        AddChild(_abas);

        // The option area starts at 390 + 52 = 442 and is 586 - 390 - 62 = 134 pixels tall.
        var opcoesRolagem = new ScrollContainer { Position = new Vector2(XDireita + 12, topo + 52), Size = new Vector2(LargDireita - 20, 586 - topo - 62), HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled };
        _conteudo = new VBoxContainer { CustomMinimumSize = new Vector2(LargDireita - 34, 0) };
        _conteudo.AddThemeConstantOverride("separation", 8);
        opcoesRolagem.AddChild(_conteudo);
        AddChild(opcoesRolagem);

        _dica = MakeLabel(Core.Lang.T("Passe o mouse num encanto para ver o que ele faz"), 11, true, EstiloV3.Apagado);
        _dica.AddThemeFontOverride("font", EstiloV3.F(800));
        // With Size.Y at 636 the hint line sits at y 601, inside the footer strip.
        _dica.Position = new Vector2(16, Size.Y - AltRodape + 15);
        AddChild(_dica);

        // Botoes do rodape
        _acao = new Button { FocusMode = FocusModeEnum.None, Position = new Vector2(584, Size.Y - AltRodape + 8), Size = new Vector2(300, 34), ClipText = true };
        // Confirmar does nothing while DefinirAcao has left _fazer null.
        _acao.Pressed += Confirmar;
        AddChild(_acao);
        // The Fechar button goes through the same Close as any other close, so it raises Fechou.
        var fechar = EstiloV3.BotaoV3(Core.Lang.T("Fechar"), Close, false);
        fechar.Position = new Vector2(480, Size.Y - AltRodape + 8);
        fechar.Size = new Vector2(96, 34);
        AddChild(fechar);

        // Subscribed here and removed in Close. Refazer also checks the node's validity in case an
        // event still arrives.
        EvneVik.Game.Inventory.Changed += Refazer;
        // The first Refazer selects the first qualifying item and fills the tabs before the window
        // becomes visible.
        Refazer();
        Open();
    }

    /// <summary>
    /// Asks for confirmation using the text stored by DefinirAcao, then starts the stage's fast
    /// spin and runs the stored action. The action is copied into a local before the dialog opens,
    /// so a Detalhar that runs while the dialog is up does not change what gets sent.
    /// </summary>
    private void Confirmar()
    {
        if (_fazer == null)
        {
            return;
        }
        EvneVik.Effects.SoundManager.PlayButton(true);
        var fazer = _fazer;
        void Depois(bool sim)
        {
            if (!sim)
            {
                return;
            }
            // Carregando stays true until Resultado calls the stage's result overload.
            _palco.Carregando = true;
            fazer();
        }
        ConfirmDialog.Ask(Core.Lang.T("Encantamento"), _pergunta, Core.Lang.T("Confirmar"), Core.Lang.T("Cancelar"), Depois);
    }

    /// <summary>
    /// Advances the window clock and redraws the banner every frame while the window is visible.
    /// The stage keeps its own separate clock.
    /// </summary>
    public override void _Process(double delta)
    {
        if (!Visible)
        {
            return;
        }
        _t += (float)delta;

        // Icones da faixa deslizando de leve.
        for (int i = 0; i < _icones.Count; i++)
        {
            // Each icon moves 4 pixels up and down around its base, with its phase 0.9 radians
            // apart from its neighbour's.
            _icones[i].Item1.Position = new Vector2(_icones[i].Item1.Position.X, _icones[i].Item2 + Mathf.Sin(_t * 2.2f + i * 0.9f) * 4);
        }
        // Needed every frame because the star positions in _Draw depend on _t.
        QueueRedraw();
    }

    /// <summary>
    /// Paints the banner gradient and the rising stars, then the fixed backgrounds that sit behind
    /// the child controls.
    /// </summary>
    public override void _Draw()
    {
        base._Draw();
        // Banner rectangle from x 8 to 892 and from y 34 to 120, with corners rounded by 10.
        var palco = new Rect2(8, 34, 884, AltFaixa);
        var pts = EstiloV3.Cantos(palco, 10);
        var fundo = new Color[pts.Length];
        for (int i = 0; i < pts.Length; i++)
        {
            // Degrade da faixa do topo: da esquerda para a direita e de cima para baixo.
            float px = (pts[i].X - palco.Position.X) / palco.Size.X;
            float py = (pts[i].Y - palco.Position.Y) / palco.Size.Y;
            var cor = EstiloV3.C("1d1840");
            // Blends toward the lighter tone across the width. px * 1.2 reaches full weight at px
            // ≈ 0.83.
            cor = cor.Lerp(EstiloV3.C("6b5cc2"), Mathf.Clamp(px * 1.2f, 0f, 1f));
            // Then darkens toward the right. Worked weights: the top-right corner gives 1 - 0.45 -
            // 0 = 0.55, and the bottom-right gives 1 - 0.45 - 0.3 = 0.25.
            fundo[i] = cor.Lerp(EstiloV3.C("33275a"), Mathf.Clamp(px - 0.45f - py * 0.3f, 0f, 1f));
        }
        DrawPolygon(pts, fundo);
        foreach (var (x, fase, vel) in _estrelas)
        {
            // Cycle position in 0..1. A speed of 0.25 wraps every 4 seconds.
            float s = (_t * vel + fase) % 1;
            // Fades in over the first 15% of the cycle and fades out over the rest. At s = 0.5 the
            // opacity is 1 - 0.35 / 0.85 ≈ 0.59.
            float op = s < 0.15f ? s / 0.15f : 1 - (s - 0.15f) / 0.85f;
            // Rises 76 pixels, from 6 above the banner bottom (y 114) up to y 38.
            var pos = new Vector2(x, palco.End.Y - 6 - s * 76);
            // A wide faint circle under a small bright core gives each star its glow.
            DrawCircle(pos, 3, new Color(1, 1, 1, 0.25f * op));
            DrawCircle(pos, 1.4f, new Color(1, 1, 1, 0.9f * op));
        }

        // Coluna esquerda: cremoso, linha fina, arestas de 10.
        DrawStyleBox(EstiloV3.Caixa(EstiloV3.C("f6f2e8"), EstiloV3.Linha, 1, 10), new Rect2(8, Topo - 6, 244, 586 - Topo));
        // Painel dos encantos: cremoso com arestas de 12.
        float topo = Topo + AltPalco + 10;
        // Option panel box from y 390, with a height of 586 - 390 - 6 = 190, so it also ends at y
        // 580.
        DrawStyleBox(EstiloV3.Caixa(EstiloV3.Papel, EstiloV3.Linha, 1, 12), new Rect2(XDireita, topo, LargDireita, 586 - topo - 6));
        // Rodape dos botoes.
        var rodape = new Rect2(5, Size.Y - AltRodape, Size.X - 10, 45);
        DrawRect(rodape, EstiloV3.C("f6f2e8"));
        DrawRect(new Rect2(rodape.Position, new Vector2(rodape.Size.X, 1)), EstiloV3.Linha);
    }

    // ---------- helpers visuais ----------

    private static TextureRect Icone(int item, float tam)
    {
        // The Pass mouse filter lets the tooltip show while mouse events also continue to the
        // parent.
        return new TextureRect
        {
            Texture = EvneVik.Data.ItemDb.Icon(item, true),
            ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
            StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered,
            CustomMinimumSize = new Vector2(tam, tam),
            MouseFilter = Control.MouseFilterEnum.Pass,
            TooltipText = EvneVik.Data.ItemDb.DisplayName(item, true),
        };
    }

    // ---------- logica ----------

    /// <summary>
    /// Equipamentos da mochila que a tabela deste grupo aceita: desequipados, sem
    /// dano e com o refino minimo.
    /// </summary>
    private bool Encantavel(EvneVik.Game.InvItem i) => _grupo.Alvos.Contains(i.ItemId) && !i.IsEquipped && !i.Damaged && i.Refine >= _grupo.Refino;

    /// <summary>
    /// A refine prefix appears only above +0, for example "+7 " in front of the name. The name
    /// respects the item's Identified flag.
    /// </summary>
    private static string NomeCompleto(EvneVik.Game.InvItem i) => (i.Refine > 0 ? $"+{i.Refine} " : "") + EvneVik.Data.ItemDb.DisplayName(i.ItemId, i.Identified);

    /// <summary>O primeiro slot vazio na ordem de encantamento do grupo, -1 se todos estao ocupados.</summary>
    private int ProximoLivre(EvneVik.Game.InvItem i)
    {
        // Walks the group's slot order, not index order. With Ordem {3, 2}, an item with card 3
        // filled and card 2 empty returns 2.
        foreach (int s in _grupo.Ordem)
        {
            // A card value of 0 marks an empty position.
            if (i.Cards[s] == 0)
            {
                return s;
            }
        }
        return -1;
    }

    /// <summary>
    /// Rebuilds the item list: it keeps the items Encantavel accepts, sorts them by inventory
    /// index, applies the search text and finally calls Detalhar. The selection is repaired before
    /// the search filter runs, so a selected item can stay selected while the search hides it.
    /// </summary>
    private void Refazer()
    {
        // Inventory.Changed or the search box can fire after the node is freed, or before Montar
        // has created _itens.
        if (!GodotObject.IsInstanceValid(this) || _itens == null)
        {
            return;
        }
        foreach (var ch in _itens.GetChildren())
        {
            // QueueFree is deferred, so the old rows stay in the tree until the end of the frame
            // while the new rows are appended after them.
            ch.QueueFree();
        }
        // Sorting by inventory index keeps the row order stable across rebuilds.
        var itens = EvneVik.Game.Inventory.Items.Values.Where(Encantavel).OrderBy(x => x.Index).ToList();
        // Equipamento escolhido que sumiu da lista: cai no primeiro da lista, ou em nenhum.
        if (itens.All(x => x.Index != _escolhido))
        {
            // The slot choice is dropped together with the item, so Detalhar picks the next free
            // slot of the new one.
            _escolhido = itens.Count >= 1 ? itens[0].Index : -1;
            _slotSel = -1;
        }
        // The count covers every qualifying item, before the search text filters the rows.
        _contagem.Text = itens.Count.ToString();
        var busca = (_busca?.Text ?? "").Trim().ToLowerInvariant();
        // The empty message mentions the minimum refine only when the group requires one.
        if (itens.Count == 0)
        {
            var ac = MakeLabel(Core.Lang.T("Nenhum item da mochila pode receber este encantamento.")
                + (_grupo.Refino > 0 ? "\n" + Core.Lang.F("Refino minimo: +{0}.", _grupo.Refino) : "")
                + "\n" + Core.Lang.T("O item precisa estar desequipado."), 11, true, EstiloV3.Apagado);
            ac.AddThemeFontOverride("font", EstiloV3.F(800));
            ac.AutowrapMode = TextServer.AutowrapMode.WordSmart;
            ac.CustomMinimumSize = new Vector2(220, 0);
            _itens.AddChild(ac);
        }
        foreach (var i in itens)
        {
            // Substring match on the full name, refine prefix included, so typing "+7" finds +7
            // items.
            if (busca.Length > 0 && !NomeCompleto(i).ToLowerInvariant().Contains(busca))
            {
                continue;
            }
            // The index is copied into a local so each row's click closure keeps its own item.
            int ix = i.Index;
            var row = new LinhaItem
            {
                Item = i,
                Nome = NomeCompleto(i),
                Slots = _grupo.Ordem,
                Sel = ix == _escolhido,
                Alvo = ix == _escolhido ? ProximoLivre(i) : -1,
                CustomMinimumSize = new Vector2(224, 50),
                AoClicar = () =>
                {
                    EvneVik.Effects.SoundManager.PlayButton();
                    _escolhido = ix;
                    _slotSel = -1;        // cada item melhora o seu primeiro slot
                    // A click rebuilds the whole list so the highlight moves, and Refazer then
                    // calls Detalhar.
                    Refazer();
                },
            };
            _itens.AddChild(row);
        }
        Detalhar();
    }

    /// <summary>Clique num slot do palco: ele passa a ser o slot para MELHORAR, e se tem melhoria a aba abre nela.</summary>
    private void EscolherSlot(int slot)
    {
        EvneVik.Effects.SoundManager.PlayButton();
        // Stored even when the slot is empty. Detalhar keeps the value only if the slot is in the
        // group's order.
        _slotSel = slot;
        // Switches to the upgrade tab only when the clicked slot holds an enchant that has an
        // upgrade rule. Otherwise the current tab stays.
        if (_escolhido >= 0 && EvneVik.Game.Inventory.Items.TryGetValue(_escolhido, out var inv)
            && inv.Cards[slot] != 0 && Melhorias(inv, slot).Count > 0)
        {
            _aba = 2;
        }
        Detalhar();
    }

    /// <summary>Melhorias do encanto no slot pela tabela do grupo: elas sao por ENCANTO, nao por grupo inteiro.</summary>
    private List<Encantamentos.Melhoria> Melhorias(EvneVik.Game.InvItem i, int slot)
    {
        // Native slot count from the item database, or 0 when the item is unknown there.
        int nativosDoEquipamento = EvneVik.Data.ItemDb.Get(i.ItemId)?.Slots ?? 0;
        // Empty slots, native slots and slots without a table entry have no upgrades. Example:
        // with 2 native slots, slot 1 is never upgradeable here, even if the group lists it.
        if (i.Cards[slot] == 0 || slot < nativosDoEquipamento || !_grupo.Slots.TryGetValue(slot, out var nivel))
        {
            return new();
        }
        // Only rules whose source equals the current enchant id apply. Several can match, and
        // Detalhar uses the first.
        return nivel.Melhorias.Where(m => m.De == i.Cards[slot]).ToList();
    }

    /// <summary>
    /// Rebuilds the tab row, the content panel and the footer action for the chosen item and tab,
    /// and refreshes the stage. Each tab case either shows a notice and disables the action, or
    /// lists costs and options and arms the action with a closure that stores _pedido and then
    /// calls the matching hook.
    /// </summary>
    private void Detalhar()
    {
        foreach (var ch in _conteudo.GetChildren())
        {
            ch.QueueFree();
        }
        foreach (var ch in _abas.GetChildren())
        {
            ch.QueueFree();
        }
        // Cleared first, so any branch that does not arm an action leaves the footer button inert.
        _fazer = null;
        if (_escolhido < 0 || !EvneVik.Game.Inventory.Items.TryGetValue(_escolhido, out var inv))
        {
            // Giving the stage a null item makes it draw the "choose equipment" prompt.
            _palco.Mostrar(null, _grupo.Ordem, -1, -1);
            Aviso(Core.Lang.T("Escolha na lista o equipamento que vai receber o encantamento."));
            DefinirAcao(Core.Lang.T("Encantar"), false, false);
            return;
        }
        int item = inv.Index;
        int nativos = EvneVik.Data.ItemDb.Get(inv.ItemId)?.Slots ?? 0;
        int livre = ProximoLivre(inv);
        if (_slotSel < 0 || !_grupo.Ordem.Contains(_slotSel))
        {
            // When every slot is full, the first slot in the order is used. FirstOrDefault gives 0
            // if the order is empty.
            _slotSel = livre >= 0 ? livre : _grupo.Ordem.FirstOrDefault();
        }
        // The stage gets both the selected slot and the next free slot, so it can mark them
        // differently.
        _palco.Mostrar(inv, _grupo.Ordem, _slotSel, livre);

        // The roll and guaranteed tables come from the level of the next free slot. The level is
        // null when nothing is free or when that slot is native. Example: with 1 native slot,
        // livre 1 uses _grupo.Slots[1], while livre 0 gives null.
        var nivel = livre >= nativos && livre >= 0 && _grupo.Slots.TryGetValue(livre, out var s1) ? s1 : null;
        // Prefers the weight table stored under key 0 and falls back to any table in that level.
        var sorteio = nivel == null ? null : nivel.Sorteio.TryGetValue(0, out var sv) ? sv : nivel.Sorteio.Values.FirstOrDefault();
        bool temEncanto = _grupo.Ordem.Any(s => inv.Cards[s] != 0);
        // Number of matching upgrade rules across all group slots. It appears as the badge on the
        // upgrade tab.
        int precisa = _grupo.Ordem.Sum(s => Melhorias(inv, s).Count);
        // Guaranteed picks filtered by _grupo.Cabe against the current cards, so picks that
        // reached their per-item limit drop out.
        var perfeitos = nivel?.Perfeitos.Where(p => _grupo.Cabe(inv.Cards, p.Item)).ToList() ?? new List<Encantamentos.Perfeito>();

        // Sem sorteio no grupo, a primeira aba e a dos garantidos.
        bool temSorteio = _grupo.TemSorteio;
        // Only tab 0 is remapped. Without a roll, no roll tab is created, so this branch is the
        // only way to leave tab 0.
        if (!temSorteio && _aba == 0)
        {
            _aba = 1;
        }
        if (temSorteio)
        {
            Aba(0, Core.Lang.T("Sortear"), IconeSortear, 0);
        }
        Aba(1, Core.Lang.T("Escolher"), IconeEscolher, perfeitos.Count);
        Aba(2, Core.Lang.T("Melhorar"), IconeMelhorar, precisa);
        Aba(3, Core.Lang.T("Limpar"), IconeLimpar, 0);

        switch (_aba)
        {
            case 0:
            {
                // Rolling always targets the next free slot, so a full item cannot roll.
                if (livre < 0)
                {
                    Aviso(Core.Lang.T("Todos os slots de encantamento deste item ja estao ocupados."));
                    DefinirAcao(Core.Lang.T("Encantar"), false, false);
                    break;
                }
                if (sorteio == null || sorteio.Count == 0)
                {
                    Aviso(Core.Lang.F("O slot {0} nao tem sorteio neste encantamento.", livre + 1));
                    DefinirAcao(Core.Lang.T("Encantar"), false, false);
                    break;
                }
                // The chance is passed through unchanged. MostrarCusto reads it in thousandths of
                // a percent.
                bool ok = MostrarCusto(nivel.Custo, nivel.Chance);
                // The weights are summed as long, so many large int weights cannot overflow the
                // total.
                long pesoTotal = sorteio.Sum(x => (long)x.Item2);
                // Each weight becomes a percent of the total, listed from most likely. Example:
                // weights 60, 30 and 10 give 60%, 30% and 10%.
                var chances = sorteio
                    .OrderByDescending(x => x.Item2)
                    .Select(x => (Encanto: x.Item1, Pct: pesoTotal > 0 ? x.Item2 * 100d / pesoTotal : 0d)).ToList();
                double menor = chances.Count > 0 ? chances.Min(x => x.Pct) : 0d;
                // Example of the rare test below: percents 40, 30, 20, 5 and 5 give menor 5 and
                // maior 40. An entry is rare when it is at most 8 and at most 20, so only the two
                // 5% entries qualify.
                double maior = chances.Count > 0 ? chances.Max(x => x.Pct) : 1d;
                // Raro: so com varios encantos, perto do menor e abaixo da metade do maior.
                Func<double, bool> raro = pct => chances.Count > 3 && pct <= menor * 1.6 && pct <= maior * 0.5;

                var head = new HBoxContainer();
                var htxt = MakeLabel(Core.Lang.F("PODE SAIR NO SLOT {0}", livre + 1), 11, true, EstiloV3.Azul);
                htxt.AddThemeFontOverride("font", EstiloV3.F(900));
                htxt.SizeFlagsHorizontal = SizeFlags.ExpandFill;
                head.AddChild(htxt);
                head.AddChild(Filtro(Core.Lang.F("Todos {0}", chances.Count), !_soRaros, () => { _soRaros = false; Detalhar(); }));
                head.AddChild(Filtro(Core.Lang.T("Raros"), _soRaros, () => { _soRaros = true; Detalhar(); }));
                _conteudo.AddChild(head);
                var lista = Grade();
                foreach (var (encanto, pct) in chances)
                {
                    if (_soRaros && !raro(pct))
                    {
                        continue;
                    }
                    // The bar length is relative to the most likely entry: 30% against a top of
                    // 60% gives a half bar. The 0.001 floor keeps the division finite.
                    lista.AddChild(new Opcao
                    {
                        Item = encanto,
                        Texto = NomeCurto(encanto),
                        Valor = pct.ToString("0.#") + "%",
                        Barra = (float)(pct / Math.Max(0.001, maior)),
                        Raro = raro(pct),
                        CustomMinimumSize = new Vector2(LarguraOpcao, 30),
                    });
                }

                // Copied so the closure sends the slot shown now, even if Detalhar runs again
                // before the player confirms.
                int slotAtual = livre;
                // The label adds "(sorteio)" when the player selected a different, filled slot,
                // because the roll always goes to the next free slot and not to the clicked one.
                DefinirAcao(inv.Cards[_slotSel] != 0 && _slotSel != livre
                        ? Core.Lang.F("Encantar o slot {0} (sorteio)", livre + 1)
                        : Core.Lang.F("Encantar o slot {0}", livre + 1),
                    ok, false, () =>
                    {
                        // Stored before the hook because the hook sends only the group and the
                        // item. Resultado needs the slot to place the drawn enchant.
                        _pedido = (item, slotAtual, _grupo);
                        Sortear?.Invoke(_grupoId, item);
                    }, Core.Lang.F("Encantar o slot {0} (sorteio)?", livre + 1) + "\n" + TextoCusto(nivel.Custo));
                break;
            }
            case 1:
            {
                if (livre < 0)
                {
                    Aviso(Core.Lang.T("Todos os slots de encantamento deste item ja estao ocupados."));
                    DefinirAcao(Core.Lang.T("Escolher"), false, false);
                    break;
                }
                // Encantos garantidos, sem sorteio.
                if (nivel == null || nivel.Perfeitos.Count == 0)
                {
                    Aviso(Core.Lang.F("O slot {0} nao tem encanto garantido neste encantamento.", livre + 1));
                    DefinirAcao(Core.Lang.T("Escolher"), false, false);
                    break;
                }
                // The level has picks, but every one of them is already at its limit on this item.
                if (perfeitos.Count == 0)
                {
                    Aviso(Core.Lang.T("Nenhum encanto cabe mais nesta peca: todos ja estao no limite."));
                    DefinirAcao(Core.Lang.T("Escolher"), false, false);
                    break;
                }
                // Keeps the index valid after _grupo.Cabe removed picks from the list.
                if (_perfSel >= perfeitos.Count)
                {
                    _perfSel = 0;
                }
                var sel = perfeitos[_perfSel];
                var needLbl = MakeLabel(Core.Lang.T("ITEM NECESSARIO PARA ENCANTAR"), 11, true, EstiloV3.Azul);
                needLbl.AddThemeFontOverride("font", EstiloV3.F(900));
                _conteudo.AddChild(needLbl);

                // Guaranteed picks always show 100000, which is 100%, and that value gets the
                // success colour.
                bool ok = MostrarCusto(sel.Custo, 100_000);
                var tit = MakeLabel(Core.Lang.F("ESCOLHA O ENCANTO DO SLOT {0} (GARANTIDO, SEM SORTEIO)", livre + 1), 11, true, EstiloV3.Azul);
                tit.AddThemeFontOverride("font", EstiloV3.F(900));
                _conteudo.AddChild(tit);
                if (_grupo.Limites != null)
                {
                    var nota = MakeLabel(Core.Lang.T("Cada encanto tem um limite por peca; os que ja chegaram no limite nao aparecem."), 10, true, EstiloV3.Apagado);
                    _conteudo.AddChild(nota);
                }
                var grade = Grade();
                for (int k = 0; k < perfeitos.Count; k++)
                {
                    var perf = perfeitos[k];
                    // Shows the first material's quantity when there is one. Otherwise it shows
                    // the zeny price in short form, for example 1500 becomes 1.5k.
                    string desc = perf.Custo.Materiais.Count <= 0 ? Curto(perf.Custo.Preco) : "x" + perf.Custo.Materiais[0].Item2.ToString("N0");
                    // Copied per iteration so each card's click selects its own index.
                    int idx = k;
                    grade.AddChild(new Opcao
                    {
                        Item = perf.Item,
                        Texto = NomeCurto(perf.Item),
                        Valor = desc,
                        Sel = k == _perfSel,
                        AoClicar = () => { EvneVik.Effects.SoundManager.PlayButton(); _perfSel = idx; Detalhar(); },
                        CustomMinimumSize = new Vector2(LarguraOpcao, 30),
                    });
                }
                int slotAtual = livre;
                int encanto = sel.Item;
                DefinirAcao(Core.Lang.F("Colocar {0} no slot {1}", NomeCurto(encanto), livre + 1), ok, false,
                    () =>
                    {
                        _pedido = (item, slotAtual, _grupo);
                        // The hook carries the chosen enchant id. The slot comes from _pedido when
                        // the reply arrives.
                        Perfeito?.Invoke(_grupoId, item, encanto);
                    }, Core.Lang.F("Colocar {0} no slot {1}?", EvneVik.Data.ItemDb.DisplayName(encanto, true), livre + 1) + "\n" + TextoCusto(sel.Custo));
                break;
            }
            case 2:
            {
                // O slot melhorado e o do clique no palco ou o primeiro que tem melhoria.
                int slot = Melhorias(inv, _slotSel).Count > 0 ? _slotSel
                    : _grupo.Ordem.FirstOrDefault(s => Melhorias(inv, s).Count > 0, -1);
                // No slot with an upgrade rule was found, either the selected one or any in the
                // order.
                if (slot < 0)
                {
                    // The message depends on whether the item has any enchant at all in a group
                    // slot.
                    Aviso(temEncanto ? Core.Lang.T("Os encantos deste item nao tem melhoria.") : Core.Lang.T("Escolha um slot que ja tenha encanto para melhorar."));
                    DefinirAcao(Core.Lang.T("Melhorar"), false, false);
                    break;
                }
                // When the remembered slot has no upgrade, the first upgradeable slot is adopted
                // and the stage is redrawn to highlight it.
                if (slot != _slotSel)
                {
                    _slotSel = slot;
                    _palco.Mostrar(inv, _grupo.Ordem, _slotSel, livre);
                }

                var regras = Melhorias(inv, slot)[0];   // o encanto deste slot melhora so assim
                var pares = new HBoxContainer();
                pares.AddThemeConstantOverride("separation", 10);
                // The before and after pills carry the enchant ids, so hovering them opens each
                // enchant's info card.
                pares.AddChild(Pilula(EvneVik.Data.ItemDb.Icon(regras.De, true), EvneVik.Data.ItemDb.DisplayName(regras.De, true), EstiloV3.Tinta, regras.De, false));
                var seta = MakeLabel("»", 22, true, Roxo);
                seta.AddThemeFontOverride("font", EstiloV3.F(900));
                pares.AddChild(seta);
                pares.AddChild(Pilula(EvneVik.Data.ItemDb.Icon(regras.Para, true), EvneVik.Data.ItemDb.DisplayName(regras.Para, true), Ok, regras.Para, false));
                _conteudo.AddChild(pares);

                // Upgrades are shown at 100%, the same as guaranteed picks.
                bool ok = MostrarCusto(regras.Custo, 100_000);
                DefinirAcao(Core.Lang.F("Melhorar para {0}", NomeCurto(regras.Para)), ok, false,
                    () =>
                    {
                        // Captures the resolved slot, which may differ from the slot the player
                        // clicked.
                        _pedido = (item, slot, _grupo);
                        Melhorar?.Invoke(_grupoId, item, slot);
                    }, Core.Lang.F("Slot {0}: {1} > {2}?", slot + 1, EvneVik.Data.ItemDb.DisplayName(regras.De, true), EvneVik.Data.ItemDb.DisplayName(regras.Para, true)) + "\n" + TextoCusto(regras.Custo));
                break;
            }
            default:
            {
                // A group without a reset cost cannot wipe, so the action is shown in its danger
                // style but disabled.
                if (_grupo.Reset == null)
                {
                    Aviso(Core.Lang.T("Este encantamento nao deixa limpar."));
                    DefinirAcao(Core.Lang.T("Limpar os encantos"), false, true);
                    break;
                }
                Aviso(Core.Lang.T("Tira todos os encantos deste equipamento.") + "\n" + Core.Lang.T("O equipamento continua; so os encantos somem. Nao da para desfazer."), true);
                // The wipe uses the group-wide reset cost and reset chance, not a per-slot level.
                bool ok = MostrarCusto(_grupo.Reset, _grupo.ChanceReset);
                // Enabled only when the cost is payable and at least one group slot holds an
                // enchant.
                DefinirAcao(Core.Lang.T("Limpar os encantos"), ok & temEncanto, true, () =>
                {
                    // Slot -1 is how Resultado recognizes a wipe and zeroes the non-native cards.
                    _pedido = (item, -1, _grupo);
                    Limpar?.Invoke(_grupoId, item);
                }, Core.Lang.T("Limpar tudo?") + "\n" + TextoCusto(_grupo.Reset));
                break;
            }
        }
    }

    /// <summary>Grade de opcoes em tres colunas.</summary>
    private GridContainer Grade()
    {
        // Added to _conteudo at once, so it sits below whatever was added before it. Options are
        // filled in afterwards.
        var g = new GridContainer { Columns = 3 };
        g.AddThemeConstantOverride("h_separation", 5);
        g.AddThemeConstantOverride("v_separation", 5);
        _conteudo.AddChild(g);
        return g;
    }

    /// <summary>Zeny curto: 950z, 1.5k, 2kk.</summary>
    private static string Curto(long z)
    {
        // Examples: 950 gives 950z, 1500 gives 1.5k and 2000000 gives 2kk. At most one decimal is
        // kept, and it is dropped when it is zero.
        if (z < 1_000_000)
        {
            if (z < 1000)
            {
                return z + "z";
            }
            return (z / 1000d).ToString("0.#") + "k";
        }
        return (z / 1e6).ToString("0.#") + "kk";
    }

    /// <summary>Aba dos encantos, com o icone e o numero de opcoes.</summary>
    private void Aba(int qual, string texto, int icone, int numero)
    {
        // The count after the label appears only above zero. For example, three guaranteed picks
        // show "Escolher  3".
        var aba = new Button
        {
            Text = numero > 0 ? $"{texto}  {numero}" : texto,
            Icon = EvneVik.Data.ItemDb.Icon(icone, true),
            FocusMode = FocusModeEnum.None,
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
            CustomMinimumSize = new Vector2(0, 34),
            MouseDefaultCursorShape = CursorShape.PointingHand,
        };
        // The selected tab gets the filled style and keeps it on hover and press, so it does not
        // flicker.
        bool foco = qual == _aba;
        var normal = foco ? Caixa(Roxo, RoxoEscuro) : Caixa(EstiloV3.C("faf7f0"), EstiloV3.Linha);
        aba.AddThemeStyleboxOverride("normal", normal);
        aba.AddThemeStyleboxOverride("hover", foco ? normal : Caixa(EstiloV3.C("eaf0f9"), EstiloV3.C("cdd3ea")));
        aba.AddThemeStyleboxOverride("pressed", normal);
        aba.AddThemeStyleboxOverride("focus", new StyleBoxEmpty());
        aba.AddThemeFontOverride("font", EstiloV3.F(900));
        aba.AddThemeFontSizeOverride("font_size", 12);
        var corTxt = foco ? Colors.White : EstiloV3.Apagado;
        foreach (string cor in new[] { "font_color", "font_hover_color", "font_pressed_color" })
        {
            // Unselected tabs change text colour only on hover. The selected tab stays white in
            // every state.
            aba.AddThemeColorOverride(cor, foco ? Colors.White : cor == "font_hover_color" ? EstiloV3.Marinho : corTxt);
        }
        aba.AddThemeConstantOverride("icon_max_width", 20);
        aba.AddThemeConstantOverride("h_separation", 6);
        // Choosing a tab rebuilds only the details. The item list stays as it is.
        aba.Pressed += () => { EvneVik.Effects.SoundManager.PlayButton(); _aba = qual; Detalhar(); };
        _abas.AddChild(aba);
    }

    /// <summary>Botao pequeno de filtro ("Todos" / "Raros").</summary>
    private Control Filtro(string texto, bool ativo, Action aoClicar)
    {
        var pilula = new Button
        {
            Text = texto,
            FocusMode = FocusModeEnum.None,
            MouseDefaultCursorShape = CursorShape.PointingHand,
        };
        // The active pill is filled and keeps its look on hover. Inactive pills show a light hover
        // box.
        var normal = ativo ? CaixaFiltro(EstiloV3.Azul, EstiloV3.Azul) : CaixaFiltro(EstiloV3.Papel, EstiloV3.Linha);
        pilula.AddThemeStyleboxOverride("normal", normal);
        pilula.AddThemeStyleboxOverride("hover", ativo ? normal : CaixaFiltro(EstiloV3.C("eaf0f9"), EstiloV3.C("c9aef0")));
        pilula.AddThemeStyleboxOverride("pressed", normal);
        pilula.AddThemeFontOverride("font", EstiloV3.F(900));
        pilula.AddThemeFontSizeOverride("font_size", 10);
        foreach (string cor in new[] { "font_color", "font_hover_color", "font_pressed_color" })
        {
            pilula.AddThemeColorOverride(cor, ativo ? Colors.White : EstiloV3.Apagado);
        }
        // The caller's action sets _soRaros and calls Detalhar, which redraws both pills with the
        // new state.
        pilula.Pressed += aoClicar;
        return pilula;
    }

    /// <summary>
    /// Appends a notice box to _conteudo. forte switches the text to the red used for shortfalls.
    /// </summary>
    private void Aviso(string texto, bool forte = false)
    {
        // Caixa com borda dourada e texto em tinta; vermelho quando forte.
        var fundo = new PanelContainer();
        var caixa = EstiloV3.Caixa(EstiloV3.C("fff8e0"), EstiloV3.C("e0b25a"), 1, 8);
        caixa.ContentMarginLeft = caixa.ContentMarginRight = 10;
        caixa.ContentMarginTop = caixa.ContentMarginBottom = 8;
        fundo.AddThemeStyleboxOverride("panel", caixa);
        var txt = MakeLabel(texto, 11, true, forte ? EstiloV3.Vermelho : EstiloV3.Tinta);
        txt.AddThemeFontOverride("font", EstiloV3.F(800));
        txt.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        // The fixed minimum width lets the word wrap break lines inside the 630-pixel column.
        txt.CustomMinimumSize = new Vector2(LargDireita - 60, 0);
        fundo.AddChild(txt);
        _conteudo.AddChild(fundo);
    }

    /// <summary>O nome do encanto sem o prefixo: o que esta entre parenteses, quando houver.</summary>
    private static string NomeCurto(int item)
    {
        // A null display name is treated as empty, and the empty name is returned unchanged.
        string nome = EvneVik.Data.ItemDb.DisplayName(item, true) ?? "";
        int abre = nome.IndexOf('(');
        // The parenthesis must be at index 4 or later and must not be the last character. Example:
        // "Rune (Power 2)" gives "Power 2", while "(X)" keeps the full name.
        if (abre < 4 || abre >= nome.Length - 1)
        {
            return nome;
        }
        // Takes everything after the first "(" and trims the trailing ")" and spaces.
        string curto = nome.Substring(abre + 1).TrimEnd(')').Trim();
        return curto.Length > 0 ? curto : nome;
    }

    /// <summary>Mostra o custo e a chance de sucesso; devolve se o jogador pode pagar.</summary>
    private bool MostrarCusto(Encantamentos.Custo custo, int chance)
    {
        // Starts as payable and turns false at the first shortfall. Every part is still listed, so
        // the player sees everything that is missing.
        bool serve = true;
        var linhas = new HFlowContainer { CustomMinimumSize = new Vector2(LargDireita - 40, 0) };
        linhas.AddThemeConstantOverride("h_separation", 6);
        linhas.AddThemeConstantOverride("v_separation", 6);
        if (custo.Preco > 0)
        {
            // With no current session the zeny counts as 0, so any price shows as missing.
            long zeny = EvneVik.Game.Session.Current?.Zeny ?? 0;
            bool falta = zeny < custo.Preco;
            if (falta)
            {
                serve = false;
            }
            // A short price shows what the player has, for example "5,000 z - tem 1,200", in the
            // shortfall colour.
            linhas.AddChild(Pilula(EvneVik.Data.ItemDb.Icon(IconeZeny, true), falta ? Core.Lang.F("{0} z - tem {1}", custo.Preco.ToString("N0"), zeny.ToString("N0")) : custo.Preco.ToString("N0") + " z", falta ? Falta : EstiloV3.Marinho, 0, falta));
        }
        foreach (var (m, q) in custo.Materiais)
        {
            // Counted from the local inventory for each material in the cost.
            int tenho = EvneVik.Game.Inventory.CountOf(m);
            if (tenho < q)
            {
                serve = false;
            }
            linhas.AddChild(Pilula(EvneVik.Data.ItemDb.Icon(m, true), Core.Lang.F("{0} x{1} - tem {2}", EvneVik.Data.ItemDb.DisplayName(m, true), q, tenho), tenho >= q ? Ok : Falta, m, tenho < q));
        }
        // A cost with neither zeny nor materials still shows one pill, so the row is never empty.
        if (custo.Preco <= 0 && custo.Materiais.Count == 0)
        {
            linhas.AddChild(Pilula(null, Core.Lang.T("sem custo"), Ok, 0, false));
        }
        _conteudo.AddChild(linhas);

        var linhaChance = new HBoxContainer { Alignment = BoxContainer.AlignmentMode.End };
        var rotulo = MakeLabel(Core.Lang.T("sucesso") + " ", 11, true, EstiloV3.Apagado);
        rotulo.AddThemeFontOverride("font", EstiloV3.F(900));
        rotulo.SizeFlagsVertical = SizeFlags.ShrinkCenter;
        linhaChance.AddChild(rotulo);
        // chance is in thousandths of a percent: 50000 gives 50% and 100000 gives 100%. Anything
        // below 100000 is drawn in the warning colour.
        var valor = MakeLabel((chance / 1000d).ToString("0.#") + "%", 16, true, chance >= 100_000 ? Ok : EstiloV3.C("e08a22"));
        valor.AddThemeFontOverride("font", EstiloV3.F(900));
        linhaChance.AddChild(valor);
        _conteudo.AddChild(linhaChance);
        return serve;
    }

    /// <summary>
    /// ficha is the item id for the hover card, and 0 turns it off. The border is red when
    /// something is missing, the Ok colour when the text colour is Ok, and the plain line
    /// otherwise.
    /// </summary>
    private Control Pilula(Texture2D icone, string texto, Color cor, int ficha, bool falta = false)
    {
        var caixa = new PanelContainer { MouseFilter = MouseFilterEnum.Pass };
        var papel = EstiloV3.Caixa(falta ? EstiloV3.C("fff1ef") : EstiloV3.C("f6f2e8"),
            falta ? EstiloV3.Vermelho : cor == Ok ? Ok : EstiloV3.Linha, 1, 13);
        papel.ContentMarginLeft = 4;
        papel.ContentMarginRight = 10;
        papel.ContentMarginTop = 2;
        papel.ContentMarginBottom = 2;
        caixa.AddThemeStyleboxOverride("panel", papel);
        // Children ignore the mouse, so hover events land on the outer box where FichaAoPassar
        // attaches.
        var h = new HBoxContainer { MouseFilter = MouseFilterEnum.Ignore };
        h.AddThemeConstantOverride("separation", 5);
        if (icone != null)
        {
            h.AddChild(new TextureRect { Texture = icone, ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize, StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered, CustomMinimumSize = new Vector2(22, 22), MouseFilter = MouseFilterEnum.Ignore });
        }
        var txt = MakeLabel(texto, 12, true, cor);
        txt.AddThemeFontOverride("font", EstiloV3.F(900));
        txt.VerticalAlignment = VerticalAlignment.Center;
        h.AddChild(txt);
        caixa.AddChild(h);
        FichaAoPassar(caixa, ficha);
        return caixa;
    }

    /// <summary>Botao de acao do rodape: texto, se pode, se e a limpeza, o que faz e a pergunta de confirmacao.</summary>
    private void DefinirAcao(string texto, bool pode, bool perigo, Action fazer = null, string pergunta = "")
    {
        // The text is repeated as a tooltip because ClipText can cut long labels inside the
        // 300-pixel button.
        _acao.Text = texto;
        _acao.TooltipText = texto;
        // The button is enabled only when the action is allowed and a closure was given.
        _acao.Disabled = !pode || fazer == null;
        // Only an allowed action is kept, so Confirmar returns early for anything disabled.
        _fazer = pode ? fazer : null;
        _pergunta = pergunta;
        // perigo switches to the red palette used for the wipe. Everything else uses the purple
        // one.
        var claro = perigo ? EstiloV3.C("fff0d8") : EstiloV3.C("c7b1f6");
        var escuro = perigo ? EstiloV3.Vermelho : RoxoEscuro;
        // The normal state is the dark tone moved 35% toward the light one, with a slightly darker
        // border.
        _acao.AddThemeStyleboxOverride("normal", CaixaAcao(escuro.Lerp(claro, 0.35f), escuro.Darkened(0.2f)));
        _acao.AddThemeStyleboxOverride("hover", CaixaAcao(claro, Dourado));
        _acao.AddThemeStyleboxOverride("pressed", CaixaAcao(escuro, Dourado));
        _acao.AddThemeStyleboxOverride("disabled", CaixaAcao(new Color(0.62f, 0.62f, 0.7f, 0.6f), new Color(0.5f, 0.5f, 0.58f, 0.6f)));
        _acao.AddThemeStyleboxOverride("focus", new StyleBoxEmpty());
        _acao.AddThemeFontOverride("font", EstiloV3.F(900));
        _acao.AddThemeFontSizeOverride("font_size", 13);
        foreach (string cor in new[] { "font_color", "font_hover_color", "font_pressed_color", "font_disabled_color" })
        {
            _acao.AddThemeColorOverride(cor, Colors.White);
        }
    }

    /// <summary>O custo em texto, para a pergunta de confirmacao.</summary>
    private static string TextoCusto(Encantamentos.Custo custo)
    {
        // Builds the confirmation text, for example "5,000 z  +  Name x2 (voce tem 3)". With no
        // parts it returns the "sem custo" text.
        var partes = new List<string>();
        if (custo.Preco > 0)
        {
            partes.Add(custo.Preco.ToString("N0") + " z");
        }
        foreach (var (m, q) in custo.Materiais)
        {
            partes.Add(Core.Lang.F("{0} x{1} (voce tem {2})", EvneVik.Data.ItemDb.DisplayName(m, true), q, EvneVik.Game.Inventory.CountOf(m)));
        }
        return partes.Count != 0 ? string.Join("  +  ", partes) : Core.Lang.T("sem custo");
    }

    /// <summary>Passar o mouse mostra a ficha do item.</summary>
    private static void FichaAoPassar(Control c, int item)
    {
        // Ids of 0 or below get no hover card. The zeny pill passes 0 for this reason.
        if (item <= 0)
        {
            return;
        }
        // Controls set to Ignore receive no MouseEntered, so they are switched to Pass. Any other
        // filter is kept.
        if (c.MouseFilter == Control.MouseFilterEnum.Ignore)
        {
            c.MouseFilter = Control.MouseFilterEnum.Pass;
        }
        // Each subscription captures its own item id, so hide requests are matched by id.
        c.MouseEntered += () => MostrarFicha(item);
        c.MouseExited += () => EsconderFicha(item);
    }

    private static void MostrarFicha(int item)
    {
        // Shows the shared info card through the InventoryWindow.ShowInfo hook, passing null as
        // its second argument.
        InventoryWindow.ShowInfo?.Invoke(item, null);
    }

    private static void EsconderFicha(int item)
    {
        var ficha = Hud.Instance?.ItemInfo;
        // Hides the card only if it still shows this item. Leaving one control after entering
        // another then does not hide the newer card.
        if (ficha != null && GodotObject.IsInstanceValid(ficha) && ficha.ItemId == item)
        {
            ficha.Visible = false;
        }
    }

    // ---------- estilo ----------

    /// <summary>Caixa das abas.</summary>
    internal static StyleBoxFlat Caixa(Color fundo, Color borda)
    {
        // Tab boxes have 8 pixels of side padding and rounded corners of 9.
        var caixa = EstiloV3.Caixa(fundo, borda, 1, 9);
        caixa.ContentMarginLeft = caixa.ContentMarginRight = 8;
        return caixa;
    }

    /// <summary>Caixa dos filtros: mais apertada.</summary>
    internal static StyleBoxFlat CaixaFiltro(Color fundo, Color borda)
    {
        // Filter boxes are tighter, with 1 pixel of top and bottom padding, to fit the header
        // line.
        var caixa = EstiloV3.Caixa(fundo, borda, 1, 9);
        caixa.ContentMarginLeft = caixa.ContentMarginRight = 9;
        caixa.ContentMarginTop = caixa.ContentMarginBottom = 1;
        return caixa;
    }

    /// <summary>Caixa do botao de acao: larga, para o rotulo caber inteiro.</summary>
    internal static StyleBoxFlat CaixaAcao(Color fundo, Color borda)
    {
        // Action boxes have 12 pixels of side padding.
        var caixa = EstiloV3.Caixa(fundo, borda, 1, 9);
        caixa.ContentMarginLeft = caixa.ContentMarginRight = 12;
        return caixa;
    }

    /// <summary>Linha de um equipamento da lista: icone, nome e um ponto por slot de encanto.</summary>
    private sealed partial class LinhaItem : Control
    {
        /// <summary>
        /// The inventory entry is read at draw time for its icon and its card values.
        /// </summary>
        public EvneVik.Game.InvItem Item;
        public string Nome;
        /// <summary>
        /// The group's slot order. It sets how many dots are drawn and which card each dot reads.
        /// </summary>
        public List<int> Slots;
        public bool Sel;
        public int Alvo = -1;          // proximo slot livre (-1: sem)
        public Action AoClicar;
        /// <summary>
        /// True while the mouse is over the row. It shifts unselected rows and changes their
        /// border.
        /// </summary>
        private bool _sobre;

        public override void _Ready()
        {
            MouseFilter = MouseFilterEnum.Pass;
            MouseDefaultCursorShape = CursorShape.PointingHand;
            MouseEntered += () => { _sobre = true; QueueRedraw(); };
            MouseExited += () => { _sobre = false; QueueRedraw(); };
            // The full name goes into the tooltip because the drawn name is clipped to the row
            // width.
            TooltipText = Nome;
        }

        public override void _GuiInput(InputEvent e)
        {
            if (e is InputEventMouseButton bot && bot.Pressed && bot.ButtonIndex == MouseButton.Left)
            {
                AoClicar?.Invoke();
                // Accepting the click stops it from also reaching the parent scroll container.
                AcceptEvent();
            }
        }

        public override void _Draw()
        {
            var r = new Rect2(Vector2.Zero, Size);
            // A hovered row that is not selected shifts 2 pixels to the right.
            float deslocar = _sobre && !Sel ? 2 : 0;
            r.Position += new Vector2(deslocar, 0);
            if (Sel)
            {
                var pts = EstiloV3.Cantos(r, 9);
                var cores = new Color[pts.Length];
                for (int p = 0; p < pts.Length; p++)
                {
                    // The selected row fades from a tint at its left edge to paper at its right
                    // edge. The start tint depends on UiTheme.Escuro.
                    cores[p] = (UiTheme.Escuro ? EstiloV3.C("33275a") : EstiloV3.C("efe7ff")).Lerp(EstiloV3.Papel, (pts[p].X - r.Position.X) / r.Size.X);
                }
                DrawPolygon(pts, cores);
                DrawStyleBox(EstiloV3.Caixa(new Color(0, 0, 0, 0), Roxo, 2, 9), r);
            }
            else
            {
                DrawStyleBox(EstiloV3.Caixa(EstiloV3.Papel, _sobre ? EstiloV3.C("c2addc") : EstiloV3.Linha, 1, 9), r);
            }

            // A 36-pixel art frame inset 7 pixels. The icon is drawn 4 pixels inside it.
            var arte = new Rect2(r.Position + new Vector2(7, 7), new Vector2(36, 36));
            EstiloV3.Quadro(this, arte);
            var ico = EvneVik.Data.ItemDb.Icon(Item.ItemId, Item.Identified);
            if (ico != null)
            {
                DrawTextureRect(ico, arte.Grow(-4), false);
            }

            float esquerda = arte.End.X + 8;
            // The name is clipped to the space left after the art frame, with 6 pixels of margin.
            DrawString(EstiloV3.F(900), new Vector2(esquerda, r.Position.Y + 21), Nome, HorizontalAlignment.Left, Size.X - esquerda - 6, 12, EstiloV3.Marinho);

            for (int s = 0; s < Slots.Count; s++)
            {
                // One dot per group slot, 13 pixels apart, in enchant order.
                var ponto = new Vector2(esquerda + 5 + s * 13, r.Position.Y + 34);
                bool temEncanto = Item.Cards[Slots[s]] != 0;
                // O proximo slot a encantar ganha um anel dourado.
                if (Slots[s] == Alvo)
                {
                    // The gold ring is drawn before the dot, so only a 1.5-pixel rim of it stays
                    // visible.
                    DrawCircle(ponto, 6.5f, Dourado);
                }
                DrawCircle(ponto, 5f, temEncanto ? RoxoEscuro : EstiloV3.C("c7c1e3"));
                DrawCircle(ponto, 4f, temEncanto ? Roxo : EstiloV3.C("abb1e3"));
                if (temEncanto)
                {
                    // A small offset highlight marks a filled dot.
                    DrawCircle(ponto + new Vector2(-1.2f, -1.2f), 1.6f, EstiloV3.C("f6f2e8"));
                }
            }
        }
    }

    /// <summary>Cartao de opcao: encanto com a chance do sorteio ou com o custo do garantido.</summary>
    private sealed partial class Opcao : Control
    {
        public int Item;
        public string Texto, Valor;
        /// <summary>
        /// A negative value means the card has no chance bar. Guaranteed picks leave it at -1.
        /// </summary>
        public float Barra = -1f;
        public bool Raro;
        public bool Sel;
        public Action AoClicar;
        private bool _sobre;

        public override void _Ready()
        {
            MouseFilter = MouseFilterEnum.Pass;
            // The hand cursor appears only on clickable cards. Roll entries have no click action.
            if (AoClicar != null)
            {
                MouseDefaultCursorShape = CursorShape.PointingHand;
            }

            // Hovering any card shows the enchant's info card, whether it is clickable or not.
            MouseEntered += () => { _sobre = true; QueueRedraw(); MostrarFicha(Item); };
            MouseExited += () => { _sobre = false; QueueRedraw(); EsconderFicha(Item); };
        }

        public override void _GuiInput(InputEvent e)
        {
            // Clicks are handled only when the card has an action.
            if (AoClicar != null && e is InputEventMouseButton bot && bot.Pressed && bot.ButtonIndex == MouseButton.Left)
            {
                AoClicar();
                AcceptEvent();
            }
        }

        public override void _Draw()
        {
            var r = new Rect2(Vector2.Zero, Size);
            // Background precedence: selected first, then rare, then plain paper. UiTheme.Escuro
            // picks the tint for the first two.
            var fundo = Sel ? (UiTheme.Escuro ? EstiloV3.C("2d2450") : EstiloV3.C("f3edff")) : Raro ? (UiTheme.Escuro ? EstiloV3.C("33291a") : EstiloV3.C("fff9ec")) : EstiloV3.Papel;
            // A selected or hovered card gets the purple border. A rare card otherwise gets the
            // gold one.
            var borda = Sel ? Roxo : _sobre ? Roxo : Raro ? Dourado : EstiloV3.Linha;
            DrawStyleBox(EstiloV3.Caixa(fundo, borda, Sel ? 2 : 1, 7), r);

            var ico = EvneVik.Data.ItemDb.Icon(Item, true);
            if (ico != null)
            {
                DrawTextureRect(ico, new Rect2(5, (Size.Y - 20) / 2, 20, 20), false);
            }

            var fonte = EstiloV3.F(900);
            // The value's width is measured first, so the name can be clipped to leave room for
            // it.
            float larg = fonte.GetStringSize(Valor, HorizontalAlignment.Left, -1, 11).X;
            DrawString(EstiloV3.F(800), new Vector2(30, Size.Y / 2 + 4), Texto, HorizontalAlignment.Left, Size.X - 30 - larg - 10, 11, EstiloV3.Tinta);
            // The value is right-aligned 7 pixels from the card edge.
            DrawString(fonte, new Vector2(0, Size.Y / 2 + 4), Valor, HorizontalAlignment.Right, Size.X - 7, 11, EstiloV3.Azul);

            // Barra da chance, relativa ao encanto mais provavel.
            if (Barra >= 0)
            {
                // The bar spans the card width minus 2, scaled by Barra clamped to 0..1, and is
                // drawn along the bottom edge.
                float comp = (Size.X - 2) * Mathf.Clamp(Barra, 0f, 1f);
                var pts = new[] { new Vector2(1, Size.Y - 3), new Vector2(1 + comp, Size.Y - 3), new Vector2(1 + comp, Size.Y - 1), new Vector2(1, Size.Y - 1) };
                DrawPolygon(pts, new[] { Lilas, Roxo, Roxo, Lilas });
            }
        }
    }

    /// <summary>
    /// Palco da roleta: o equipamento no centro, os aneis girando e os slots de
    /// encanto em volta. Clicar num slot escolhe o slot para melhorar.
    /// </summary>
    private sealed partial class Palco : Control
    {
        /// <summary>
        /// The window that owns the stage. Slot clicks are forwarded to its EscolherSlot.
        /// </summary>
        public EnchantWindow Dono;
        private EvneVik.Game.InvItem _item;
        /// <summary>
        /// The group's slot order, as handed over by Detalhar. The stage shows at most the first
        /// four.
        /// </summary>
        private List<int> _slots = new();
        private int _sel = -1;
        private int _proximo = -1;
        /// <summary>
        /// Position index 0..3 under the mouse, not a slot id, or -1 when the mouse is over no
        /// slot.
        /// </summary>
        private int _sobre = -1;
        /// <summary>
        /// _t drives the floating and the dashed ring, _giro is the ring angle in radians, and
        /// _efeito is the time left in the result animation.
        /// </summary>
        private float _t, _giro, _efeito;
        private bool _certo, _limpeza;
        private int _resultado;
        /// <summary>
        /// Set by Confirmar and cleared by the result overload of Mostrar. While set, the rings
        /// spin fast.
        /// </summary>
        public bool Carregando;

        /// <summary>
        /// Shared by every stage and loaded on the first Mostrar. When a texture is missing,
        /// drawing falls back to a plain circle.
        /// </summary>
        private static Texture2D _btnOut, _btnOver, _btnSel;
        private static Texture2D Ui(string a) => EvneVik.Resources.ResourceCache.GetTexture(LoginScreen.UiDir + "enchantui\\" + a, false);

        /// <summary>
        /// Updates what the stage shows. Detalhar calls it on every rebuild with the item, the
        /// order, the selected slot and the next free slot.
        /// </summary>
        public void Mostrar(EvneVik.Game.InvItem item, List<int> slots, int sel, int proximo)
        {
            _item = item; _slots = slots; _sel = sel; _proximo = proximo;
            _btnOut ??= Ui("btn_socket_out.bmp");
            _btnOver ??= Ui("btn_socket_over.bmp");
            _btnSel ??= Ui("btn_socket_select.bmp");
            QueueRedraw();
        }

        /// <summary>
        /// Starts the 2.8-second result animation and ends the waiting spin.
        /// </summary>
        public void Mostrar(bool certo, int encantamento, bool limpeza)
        {
            Carregando = false;
            _certo = certo; _resultado = encantamento; _limpeza = limpeza; _efeito = 2.8f;
        }

        public override void _Ready()
        {
            MouseFilter = MouseFilterEnum.Pass;
            // Clipping keeps the rings and the glow inside the stage rectangle.
            ClipContents = true;
        }

        public override void _Process(double delta)
        {
            if (!IsVisibleInTree())
            {
                return;
            }
            _t += (float)delta;
            // The rings turn at 0.35 rad/s when idle and at 4.2 rad/s while waiting for a reply.
            _giro += (float)delta * (Carregando ? 4.2f : 0.35f);
            if (_efeito > 0)
            {
                // Counts down to exactly 0, which ends the result banner in _Draw.
                _efeito = Mathf.Max(0, _efeito - (float)delta);
            }
            QueueRedraw();
        }

        /// <summary>
        /// The centre sits 6 pixels below the stage midpoint.
        /// </summary>
        private Vector2 Centro => new(Size.X / 2, Size.Y / 2 + 6);

        /// <summary>
        /// Even positions go left and odd ones right, at ±120. With two slots or fewer, both sit 8
        /// pixels above the centre. Otherwise positions 0 and 1 sit 52 above and positions 2 and 3
        /// sit 58 below. Example: position 3 is at centre + (120, 58).
        /// </summary>
        private Vector2 PosEncaixe(int i) => Centro + new Vector2(i % 2 == 0 ? -120 : 120, _slots.Count <= 2 ? -8 : i < 2 ? -52 : 58);

        /// <summary>A posicao (0 a 3) do slot sob o ponto, -1 se nao estiver em cima de nenhum.</summary>
        private int EncaixeEm(Vector2 p)
        {
            // A hit needs to be within 24 pixels of a slot's centre, and only the first four
            // positions are tested.
            for (int s = 0; s < _slots.Count && s < 4; s++)
            {
                if (p.DistanceTo(PosEncaixe(s)) <= 24)
                {
                    return s;
                }
            }
            return -1;
        }

        public override void _GuiInput(InputEvent e)
        {
            // Without an item there are no slots to hover or click.
            if (_item == null)
            {
                return;
            }
            // Passar o mouse num slot encantado mostra a ficha do encanto.
            if (e is InputEventMouseMotion mov)
            {
                // Work happens only when the hovered position changes, not on every mouse move.
                int sobre = EncaixeEm(mov.Position);
                if (sobre != _sobre)
                {
                    // Hides the card of the slot being left. EsconderFicha ignores it if the card
                    // now shows another item.
                    if (_sobre >= 0 && _sobre < _slots.Count)
                    {
                        EsconderFicha(_item.Cards[_slots[_sobre]]);
                    }
                    _sobre = sobre;
                    MouseDefaultCursorShape = sobre >= 0 ? CursorShape.PointingHand : CursorShape.Arrow;
                    // Only a filled slot opens an info card. Empty slots only change the cursor.
                    if (sobre >= 0 && _item.Cards[_slots[sobre]] > 0)
                    {
                        MostrarFicha(_item.Cards[_slots[sobre]]);
                    }
                }
            }
            else if (e is InputEventMouseButton bot && bot.Pressed && bot.ButtonIndex == MouseButton.Left)
            {
                int slot = EncaixeEm(bot.Position);
                if (slot >= 0)
                {
                    // Translates the position back into the slot id before handing it to the
                    // window.
                    Dono.EscolherSlot(_slots[slot]);
                    AcceptEvent();
                }
            }
        }

        public override void _Notification(int what)
        {
            // O mouse saiu do palco: a ficha do slot some.
            if (what == NotificationMouseExit && _sobre >= 0 && _item != null)
            {
                // Guards against _slots having shrunk since the hover started.
                if (_sobre < _slots.Count)
                {
                    EsconderFicha(_item.Cards[_slots[_sobre]]);
                }
                // Resetting makes the next mouse entry count as a change.
                _sobre = -1;
            }
        }

        /// <summary>
        /// Draws the background, the rings, the item card and up to four slot buttons. While
        /// _efeito is running it also draws the result banner.
        /// </summary>
        public override void _Draw()
        {
            var r = new Rect2(Vector2.Zero, Size);
            var contorno = EstiloV3.Cantos(r, 12);
            var corContorno = new Color[contorno.Length];
            for (int i = 0; i < contorno.Length; i++)
            {
                corContorno[i] = EstiloV3.C("110f26");
            }
            DrawPolygon(contorno, corContorno);
            var centro = Centro;
            // Eight translucent circles stacked from the largest down build a radial glow. The
            // largest radius is 0.72 times the stage height.
            for (int u = 8; u >= 1; u--)
            {
                DrawCircle(centro, Size.Y * 0.09f * u, new Color(EstiloV3.C("2f2366"), 0.22f));
            }
            DrawStyleBox(EstiloV3.Caixa(new Color(0, 0, 0, 0), EstiloV3.C("3d3478"), 1, 12), r);
            // The outer ring turns one way. The inner ring turns the other way, 1.5 times faster.
            Anel(centro, 100, 104, _giro, 24, 0.4f);
            Anel(centro, 70, 73, -_giro * 1.5f, 16, 0.3f);
            DrawArc(centro, 92, 0, Mathf.Tau, 72, new Color(EstiloV3.C("bea0ff"), 0.25f), 1, true);

            var fonte = EstiloV3.F(900);
            if (_item == null)
            {
                DrawString(fonte, new Vector2(0, centro.Y + 5), Core.Lang.T("Escolha um equipamento na lista"), HorizontalAlignment.Center, Size.X, 13, EstiloV3.C("c9a6ff"));
                return;
            }
            // Counts the group slots whose card is non-zero, for the "n de m" line.
            int encantados = _slots.Count(s => _item.Cards[s] != 0);
            DrawString(fonte, new Vector2(0, 26), NomeCompleto(_item), HorizontalAlignment.Center, Size.X, 15, Colors.White);
            DrawString(EstiloV3.F(800), new Vector2(0, 42), Core.Lang.F("{0} de {1} slots encantados", encantados, _slots.Count), HorizontalAlignment.Center, Size.X, 10, EstiloV3.C("bea0ff"));

            // Cartao do equipamento, flutuando de leve.
            float flutua = Mathf.Sin(_t * 2) * 4;
            // A 96 by 120 card centred on the stage, drawn with four soft halo layers behind it.
            var cartao = new Rect2(centro - new Vector2(48, 60), new Vector2(96, 120));
            for (int v = 4; v >= 1; v--)
            {
                DrawStyleBox(EstiloV3.Caixa(new Color(EstiloV3.C("aa82ff"), 0.1f), default, 0, 14 + v * 4), cartao.Grow(v * 4));
            }
            var cantos = EstiloV3.Cantos(cartao, 14);
            var corCantos = new Color[cantos.Length];
            for (int x = 0; x < cantos.Length; x++)
            {
                // The corner colours blend by distance from the centre, up to full weight at 70
                // pixels.
                corCantos[x] = Colors.White.Lerp(EstiloV3.C("e4defa"), Mathf.Clamp(cantos[x].DistanceTo(centro) / 70f, 0f, 1f));
            }
            DrawPolygon(cantos, corCantos);
            DrawStyleBox(EstiloV3.Caixa(new Color(0, 0, 0, 0), new Color(1f, 1f, 1f, 0.55f), 3, 14), cartao);
            // The large item art is preferred, with the icon as fallback. Both move up and down
            // with flutua.
            var arte = EvneVik.Data.ItemDb.Arte(_item.ItemId);
            if (arte != null)
            {
                DrawTextureRect(arte, new Rect2(centro - new Vector2(37, 50 - flutua), new Vector2(75, 100)), false);
            }
            else
            {
                var ico = EvneVik.Data.ItemDb.Icon(_item.ItemId, _item.Identified);
                if (ico != null)
                {
                    DrawTextureRect(ico, new Rect2(centro - new Vector2(28, 28 - flutua), new Vector2(56, 56)), false);
                }
            }

            // The refine badge is centred under the card and sized to its text plus 18 pixels.
            if (_item.Refine > 0)
            {
                var texto = "+" + _item.Refine;
                var larg = fonte.GetStringSize(texto, HorizontalAlignment.Left, -1, 11).X + 18;
                DrawStyleBox(EstiloV3.Caixa(Dourado, Colors.White, 2, 9), new Rect2(centro.X - larg / 2, cartao.End.Y - 10, larg, 18));
                DrawString(fonte, new Vector2(centro.X - larg / 2, cartao.End.Y + 4), texto, HorizontalAlignment.Center, larg, 11, EstiloV3.C("141234"));
            }

            for (int i = 0; i < _slots.Count && i < 4; i++)
            {
                int slot = _slots[i];
                int encanto = _item.Cards[slot];
                var pos = PosEncaixe(i);
                // The selected slot is drawn 15% larger and a hovered slot 10% larger.
                float escala = slot == _sel ? 1.15f : i == _sobre ? 1.1f : 1f;
                if (slot == _sel)
                {
                    // Twelve short gold arcs turn around the selected slot to make a dashed ring.
                    for (int k = 0; k < 12; k++)
                    {
                        float ang = k * Mathf.Tau / 12 + _t * 0.9f;
                        DrawArc(pos, 29, ang, ang + 0.28f, 4, Dourado, 2, true);
                    }
                }
                // Texture priority: the selected texture first, then the over texture for filled
                // or hovered slots, then the plain one.
                var botao = slot == _sel ? _btnSel : encanto != 0 || i == _sobre ? _btnOver : _btnOut;
                var tam = new Vector2(44, 44) * escala;
                if (botao != null)
                {
                    DrawTextureRect(botao, new Rect2(pos - tam / 2, tam), false);
                }
                else
                {
                    DrawCircle(pos, 20 * escala, EstiloV3.C("3d3478"));
                }
                if (encanto != 0)
                {
                    var icoEncanto = EvneVik.Data.ItemDb.Icon(encanto, true);
                    if (icoEncanto != null)
                    {
                        DrawCircle(pos, 12, new Color(1, 1, 1, 0.35f));
                        DrawTextureRect(icoEncanto, new Rect2(pos - new Vector2(12, 12), new Vector2(24, 24)), false);
                    }
                }
                // Slots are numbered from 1 for display, so slot 0 reads "Slot 1 - vazio".
                var nome = encanto != 0 ? NomeCurto(encanto) : Core.Lang.F("Slot {0} - vazio", slot + 1);
                var corNome = encanto != 0 ? EstiloV3.C("ffe58a") : EstiloV3.C("b3a6c4");
                // A dark copy drawn one pixel offset acts as a text shadow.
                DrawString(fonte, new Vector2(pos.X - 80 + 1, pos.Y + 38), nome, HorizontalAlignment.Center, 160, 10, new Color(0, 0, 0, 0.7f));
                DrawString(fonte, new Vector2(pos.X - 80, pos.Y + 37), nome, HorizontalAlignment.Center, 160, 10, corNome);
                // The "proximo encanto" tag appears only under the next free slot while it is
                // still empty.
                if (slot == _proximo && encanto == 0)
                {
                    DrawString(EstiloV3.F(800), new Vector2(pos.X - 80, pos.Y + 49), Core.Lang.T("proximo encanto"), HorizontalAlignment.Center, 160, 9, Dourado);
                }
            }

            if (_efeito > 0)
            {
                // Resultado: clarao no centro e uma faixa que sobe com o texto.
                float segundos = 2.8f - _efeito;
                // The glow rises over the first 0.18 s and then fades over 0.7 s, so it is gone
                // 0.88 s into the 2.8 s animation.
                float halo = segundos < 0.18f ? segundos / 0.18f : Mathf.Max(0f, 1f - (segundos - 0.18f) / 0.7f);
                if (halo > 0f)
                {
                    for (int k = 6; k >= 1; k--)
                    {
                        DrawCircle(centro, Size.X * 0.08f * k, new Color(1f, 0.96f, 1f, 0.12f * halo));
                    }
                }
                // The banner slides up over its first 0.35 s.
                var sobe = Mathf.Clamp(segundos / 0.35f, 0, 1);
                // Opacity follows the slide-in and then fades out during the last 0.4 s.
                var opacidade = _efeito < 0.4f ? _efeito / 0.4f : sobe;
                // Failure wins over the other texts, then a wipe, then the obtained enchant's
                // name, and "Feito!" is the fallback.
                var texto = !_certo ? Core.Lang.T("Falhou")
                    : _limpeza ? Core.Lang.T("Encantos limpos")
                    : _resultado > 0 ? EvneVik.Data.ItemDb.DisplayName(_resultado, true) + "!" : Core.Lang.T("Feito!");
                // The banner is 14 pixels wider when it shows an enchant icon.
                var largura = fonte.GetStringSize(texto, HorizontalAlignment.Left, -1, 13).X + (_resultado > 0 && _certo ? 36 : 22);
                // The banner starts 16 pixels lower and ends 40 pixels above the stage bottom.
                var faixa = new Rect2(centro.X - largura / 2, Size.Y - 40 + (1 - sobe) * 16, largura, 28);
                Color de, ate;
                if (!_certo)
                {
                    de = EstiloV3.C("3d2340");
                    ate = EstiloV3.Vermelho;
                }
                else
                {
                    de = EstiloV3.C("ffe58a");
                    ate = EstiloV3.C("f0a92a");
                }
                var pts = EstiloV3.Cantos(faixa, 14);
                var cores = new Color[pts.Length];
                for (int k = 0; k < pts.Length; k++)
                {
                    // A vertical gradient from the top colour to the bottom colour, at the current
                    // opacity.
                    cores[k] = new Color(de.Lerp(ate, (pts[k].Y - faixa.Position.Y) / faixa.Size.Y), opacidade);
                }
                DrawPolygon(pts, cores);
                float esquerda = faixa.Position.X + 11;
                // The icon appears only on a success that carries an enchant id. The text then
                // moves 23 pixels to the right.
                if (_resultado > 0 && _certo)
                {
                    var ico = EvneVik.Data.ItemDb.Icon(_resultado, true);
                    if (ico != null)
                    {
                        DrawTextureRect(ico, new Rect2(esquerda - 2, faixa.Position.Y + 3, 22, 22), false, new Color(1, 1, 1, opacidade));
                        esquerda += 23;
                    }
                }
                // Dark text on the gold success banner and white text on the failure banner.
                DrawString(fonte, new Vector2(esquerda, faixa.Position.Y + 19), texto, HorizontalAlignment.Left, -1, 13, new Color(_certo ? EstiloV3.C("5a3a0c") : Colors.White, opacidade));
            }
        }

        /// <summary>
        /// Draws two concentric circles plus radial ticks that run from the inner radius to 6
        /// pixels past the outer one, all rotated by giro.
        /// </summary>
        private void Anel(Vector2 c, float r1, float r2, float giro, int riscos, float alfa)
        {
            var cor = new Color(EstiloV3.C("bea0ff"), alfa);
            DrawArc(c, r1, 0, Mathf.Tau, 96, cor, 1.2f, true);
            DrawArc(c, r2, 0, Mathf.Tau, 96, cor, 1.2f, true);
            for (int p = 0; p < riscos; p++)
            {
                var d = Vector2.FromAngle(giro + p * Mathf.Tau / riscos);
                DrawLine(c + d * r1, c + d * (r2 + 6), cor, 1.6f, true);
            }
        }
    }
}
