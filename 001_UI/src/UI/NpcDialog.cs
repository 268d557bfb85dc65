/*
 * Runs the NPC conversation overlay. Server-driven calls fill a speech bubble with text and
 * rebuild its options, text field and buttons: Say, WaitNext, WaitClose, Menu, InputNumber,
 * InputText, ClearText and Cutin. Each player action goes back through Send or SendVariable as a
 * PacketWriter that carries the NPC id. Some Say lines begin with a tag and show no text. They
 * either drive the fishing HUD or store a payload that the next Menu or InputText call uses to
 * open an external window in place of the normal controls. Every frame, _Process sizes and places
 * the bubble. In classic mode it also moves the option list, field and buttons into a separate box
 * below the bubble, keeping any offset the user dragged. ColorCodes and Marcas turn game markup
 * into BBCode, and _Input maps keys to skipping the typing effect, choosing options or pressing
 * the first button.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;
using Godot;
using EvneVik.Core;
using EvneVik.Data;
using EvneVik.Net;
using EvneVik.Resources;

namespace EvneVik.UI;

/// <summary>
/// Caixa de dialogo do NPC: balao com a aba do nome do NPC, menu de opcoes,
/// campo de digitacao e cutin. No modo classico o menu e os botoes vao numa
/// caixa separada logo abaixo do balao.
/// </summary>
public partial class NpcDialog : CanvasLayer
{
    /// <summary>
    /// Send carries the next, close, menu-choice and number replies, and SendVariable carries every
    /// text reply. Both are invoked with ?., so if a delegate is unset the reply is dropped without
    /// error.
    /// </summary>
    public Action<PacketWriter> Send, SendVariable;
    public Func<uint, Vector2?> NpcScreenPosition;
    /// <summary>
    /// Called every frame by _Process to fill the title tab. When _npc is 0, as it is for a local
    /// Choose menu, it is not called and the title falls back to "...".
    /// </summary>
    public Func<uint, string> NpcName;

    // ---- teste automatico ---------------------------------------------------

    /// <summary>Textos pra digitar quando o NPC pede um texto ou um numero.</summary>
    public static readonly Queue<string> TestTextos = new();

    /// <summary>Fila dos menus subsequentes (o primeiro vem em TestEscolha).</summary>
    public static readonly Queue<int> TestEscolhasSeguintes = new();

    /// <summary>Liga o modo de teste: mostra uma fala e um menu de exemplo
    /// e depois arrasta a caixa do menu.</summary>
    public static bool TestFalso;

    /// <summary>Escolha automatica do proximo menu (0 = nenhuma).</summary>
    public static int TestEscolha;
    /// <summary>
    /// When set, the typing effect is skipped and tagged payloads and spoken lines are logged. The
    /// first menu option is activated after 0.8 s, and any button whose text starts with Proximo or
    /// equals Fechar presses itself after 0.8 s.
    /// </summary>
    public static bool TestAuto;

    // ---- estilista ----------------------------------------------------------

    /// <summary>Abre a janela do estilista com os tres limites mandados pelo
    /// NPC; a escolha volta pelo callback como texto pro NPC.</summary>
    public Action<int, int, int, Action<string>> AbrirEstilista;

    /// <summary>Prefixo da fala que abre a janela do estilista.</summary>
    private const string TagEstilista = "<ESTILISTA>";

    /// <summary>Limites do NPC, guardados ate o pedido de texto seguinte.</summary>
    private int[] _estilista;
    /// <summary>
    /// Receives the number parsed after the &lt;CORNICK&gt; tag. The string returned through the
    /// callback is sent to the NPC as a text reply by InputText.
    /// </summary>
    public Action<int, Action<string>> AbrirCorNick;
    private const string TagCorNick = "<CORNICK>";
    /// <summary>
    /// Nullable so that a parsed value of 0 still counts as pending. An unparsable payload also
    /// stores 0, because TryParse leaves the out value at 0.
    /// </summary>
    private int? _corNick;

    /// <summary>Abre a janela de rates com o texto mandado pelo NPC; a
    /// escolha volta pelo callback como opcao de menu.</summary>
    public Action<string, Action<int>> AbrirRates;
    private const string TagRates = "<RATES>";
    /// <summary>
    /// When not null, the next Menu call opens the rates window instead of listing options. While
    /// it is set, Say discards every later line except the fishing, donation, guide and presence
    /// tags, which are tested before this check.
    /// </summary>
    private string _rates;

    /// <summary>Abre a janela de presenca com o texto mandado pelo NPC; a
    /// escolha volta pelo callback como opcao de menu.</summary>
    public Action<string, Action<int>> AbrirPresenca;
    private const string TagGoldpc = "<GOLDPC>";
    /// <summary>
    /// Same scheme as _rates, for the presence window. It is checked before _rates in both Say and
    /// Menu, so a pending presence payload wins over a pending rates payload.
    /// </summary>
    private string _goldpc;
    /// <summary>
    /// Receives the text after &lt;GUIAUP&gt;. The option chosen in that window is sent back by
    /// Menu as a one-byte menu choice.
    /// </summary>
    public Action<string, Action<int>> AbrirGuia;
    private const string TagGuia = "<GUIAUP>";
    /// <summary>
    /// When not null, it blocks every later Say line except the fishing and donation tags, and it
    /// is used by the next Menu call.
    /// </summary>
    private string _guia;
    /// <summary>
    /// In Say, the wait and end tags never open the bubble. The pull tag skips the bubble only when
    /// PescaPuxa.Configurar accepts its payload; otherwise the line falls through and is shown as
    /// text.
    /// </summary>
    private const string TagPescaEspera = "<PESCAESPERA>", TagPescaPuxa = "<PESCAPUXA>", TagPescaFim = "<PESCAFIM>";
    /// <summary>HUD da fisgada da pesca, acima do balao.</summary>
    private PescaPuxa _pescaPuxa;
    /// <summary>
    /// Set by InputNumber while the HUD is pulling. Puxar sends only while this is true and clears
    /// it first, so a timeout, a pull and the button press together produce a single reply.
    /// </summary>
    private bool _pescaEsperando;

    // ---- doacao -------------------------------------------------------------

    /// <summary>Abre a janela de doacao; o texto digitado volta ao NPC como
    /// resposta.</summary>
    public Action<string, Action<string>> AbrirDoacao;
    /// <summary>Resultado da doacao: "OK:..." ou "ERRO:...".</summary>
    public Action<string> RespostaDoacao;
    /// <summary>
    /// The result tags are only looked at while _doacaoEsperando is true, and the opening tag only
    /// while AbrirDoacao is set.
    /// </summary>
    private const string TagDoacao = "<DOACAO>", TagDoacaoOk = "<DOACAO_OK>", TagDoacaoErro = "<DOACAO_ERRO>";
    /// <summary>
    /// Donation payload stored by Say until the next InputText call. While it is not null, Say
    /// drops every line that is not a fishing tag.
    /// </summary>
    private string _doacao;
    /// <summary>
    /// Set when the donation window opens. While it is true, Say only forwards &lt;DOACAO_OK&gt;
    /// and &lt;DOACAO_ERRO&gt; results and drops all other lines. The next WaitClose sends the
    /// close reply, clears this flag and closes the dialog.
    /// </summary>
    private bool _doacaoEsperando;

    private const float LarguraV3 = 460f;
    /// <summary>
    /// Vertical offset of the bubble's content in the new mode. It leaves room for the title strip
    /// and name tab that Balao draws above it.
    /// </summary>
    private const float TopoV3 = 46f;

    private Balao _bubble;
    private VBoxContainer _content;
    private CaixaMenu _caixaMenu;
    private VBoxContainer _conteudoMenu;
    private RichTextLabel _text;
    /// <summary>
    /// Raw lines of the current page, kept so TranslatePage can send them joined by newlines. The
    /// label itself holds the converted BBCode.
    /// </summary>
    private readonly List<string> _falas = [];
    private VBoxContainer _menu;
    private ScrollContainer _rolagemMenu;
    private HBoxContainer _buttons;
    private LineEdit _input;
    private TextureRect _cutin;
    private uint _npc;
    /// <summary>
    /// Set when the player answers with Next or a menu choice. The next Say then starts a new page
    /// instead of appending to the current text.
    /// </summary>
    private bool _textPending;
    /// <summary>
    /// Incremented whenever the page is cleared or a translation is requested. A translation
    /// callback applies only while the id it captured is still the current one.
    /// </summary>
    private int _pageId;
    private Tween _cutinTween;
    /// <summary>Modo do ultimo estilo aplicado; o _Process reaplica quando
    /// o modo muda.</summary>
    private bool _estiloClassico;

    /// <summary>
    /// Typing-effect tween that reveals visible_characters. It is killed before any new reveal,
    /// translation or close.
    /// </summary>
    private Tween _escrita;

    /// <summary>
    /// Offset the user has dragged the bubble away from its default place, built up from the
    /// difference between _posBolha and the actual position. It is not reset when the bubble hides,
    /// so a drag carries over to the next conversation.
    /// </summary>
    private Vector2 _arrasto;
    private Vector2? _posBolha;
    private Vector2 _arrastoMenu;
    /// <summary>
    /// Position last written by _Process. If the control's position no longer matches it, something
    /// else moved the box, and that difference is added to _arrastoMenu.
    /// </summary>
    private Vector2? _posMenu;

    /// <summary>
    /// Classic mode uses a 274 px wide bubble with 10 px margins and no header. The new mode uses
    /// 460 px, 16 px margins and a 46 px header.
    /// </summary>
    private static float Largura => Classico.Ligado ? 274 : LarguraV3;
    private static float Cabecalho => Classico.Ligado ? 0 : TopoV3;
    private static float Margem => Classico.Ligado ? 10 : 16;

    /// <summary>
    /// True whenever the bubble is shown, including local Choose menus that have no NPC.
    /// </summary>
    public bool IsBlocking => _bubble.Visible;

    /// <summary>
    /// A cutin whose alpha has faded to 0.05 or below counts as hidden, so an image in the middle
    /// of fading out does not report as visible.
    /// </summary>
    public bool CutinVisible => _cutin != null && _cutin.Visible && _cutin.Modulate.A > 0.05f;

    /// <summary>Fontes, cores e campos conforme o modo classico ou o novo.</summary>
    private void AplicarEstilo()
    {
        bool c = Classico.Ligado;
        // Recorded so that _Process can call this method again as soon as Classico.Ligado changes.
        _estiloClassico = c;
        _text.AddThemeFontOverride("normal_font", c ? Classico.Fonte : EstiloV3.F(700));
        _text.AddThemeFontOverride("bold_font", c ? Classico.Negrito : EstiloV3.F(900));
        _text.AddThemeFontOverride("italics_font", c ? Classico.Fonte : EstiloV3.F(700, true));
        _text.AddThemeFontOverride("bold_italics_font", c ? Classico.Negrito : EstiloV3.F(900, true));
        _text.AddThemeColorOverride("default_color", c ? Colors.Black : EstiloV3.Tinta);
        _text.AddThemeConstantOverride("line_separation", c ? 3 : 3);
        // Content top is the header plus a small gap: 0 + 9 = 9 in classic mode and 46 + 10 = 56
        // in the new mode, which matches the initial position set in _Ready.
        _content.Position = new Vector2(Margem, Cabecalho + (c ? 9 : 10));
        _content.AddThemeConstantOverride("separation", c ? 6 : 4);
        // In classic mode the text keeps a fixed height, scrolls, and follows the newest line. In
        // the new mode it grows to fit its content.
        _text.FitContent = !c;
        _text.ScrollActive = c;
        _text.ScrollFollowing = c;
        if (c)
        {
            // An empty stylebox with no top margin removes the scroll container's panel padding in
            // classic mode. The new mode goes back to the theme's panel.
            _rolagemMenu.AddThemeStyleboxOverride("panel", new StyleBoxEmpty { ContentMarginTop = 0 });
        }
        else
        {
            _rolagemMenu.RemoveThemeStyleboxOverride("panel");
        }
        _menu.AddThemeConstantOverride("separation", c ? 0 : 5);
        if (c)
        {
            var campo = new StyleBoxFlat { BgColor = Colors.White, BorderColor = new Color(0.62f, 0.62f, 0.66f), ContentMarginLeft = 4 };
            campo.SetBorderWidthAll(1);
            _input.AddThemeStyleboxOverride("normal", campo);
            _input.AddThemeStyleboxOverride("focus", campo);
            _input.AddThemeFontOverride("font", Classico.Fonte);
            _input.AddThemeColorOverride("font_color", Colors.Black);
            _input.AddThemeColorOverride("caret_color", Colors.Black);
            // Returns early so the new-mode field styling below is not applied over the classic
            // white field.
            return;
        }
        EstiloV3.Campo(_input, 13);
    }

    public override void _Ready()
    {
        // Places the dialog on canvas layer 5, so it draws above any canvas layers with a lower
        // number.
        Layer = 5;
        // The root ignores the mouse so that clicks on empty screen areas reach the game.
        // UiTheme.BindScale is given both the layer and this root.
        var raiz = new Control { MouseFilter = Control.MouseFilterEnum.Ignore };
        AddChild(raiz);
        UiTheme.BindScale(this, raiz);

        _cutin = new TextureRect
        {
            MouseFilter = Control.MouseFilterEnum.Ignore,
            StretchMode = TextureRect.StretchModeEnum.KeepAspect,
            ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
            Visible = false
        };
        raiz.AddChild(_cutin);

        _bubble = new Balao { Visible = false, MouseFilter = Control.MouseFilterEnum.Stop };
        // ArrumarPais removes and restores this meta depending on the mode. _Process treats any
        // outside change to the bubble's position as a drag.
        _bubble.SetMeta("arrastavel", true);
        raiz.AddChild(_bubble);

        // These starting values match the new mode. AplicarEstilo overwrites the position and
        // separation every time Open runs.
        _content = new VBoxContainer { Position = new Vector2(16, 56), CustomMinimumSize = new Vector2(428, 0) };
        _content.AddThemeConstantOverride("separation", 4);
        _bubble.AddChild(_content);

        _text = new RichTextLabel
        {
            AutoTranslateMode = Node.AutoTranslateModeEnum.Disabled,
            BbcodeEnabled = true,
            FitContent = true,
            ScrollActive = false,
            AutowrapMode = TextServer.AutowrapMode.WordSmart,
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
            CustomMinimumSize = new Vector2(428, 0),
            MouseFilter = Control.MouseFilterEnum.Ignore
        };
        _text.AddThemeFontOverride("normal_font", EstiloV3.F(700));
        _text.AddThemeFontOverride("bold_font", EstiloV3.F(900));
        _text.AddThemeFontOverride("italics_font", EstiloV3.F(700, true));
        _text.AddThemeFontOverride("bold_italics_font", EstiloV3.F(900, true));
        // All four font variants share size 14. AplicarEstilo changes fonts and colours but never
        // these sizes.
        foreach (string nome in new[] { "normal_font_size", "bold_font_size", "italics_font_size", "bold_italics_font_size" })
            _text.AddThemeFontSizeOverride(nome, 14);
        _text.AddThemeColorOverride("default_color", EstiloV3.Tinta);
        _text.AddThemeConstantOverride("line_separation", 3);
        _content.AddChild(_text);
        // Changes the Ignore set in the initializer to Pass, so the label can receive clicks on
        // the [url] links that Marcas produces.
        _text.MouseFilter = Control.MouseFilterEnum.Pass;
        // An http or https link opens in the system shell. Any other link is offered to
        // ItemLink.DoLink, and if that yields no item it is handed to InventoryWindow.AbrirNavi.
        _text.MetaClicked += meta =>
        {
            string link = meta.AsString();
            if (link.StartsWith("http://", StringComparison.OrdinalIgnoreCase) || link.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            {
                OS.ShellOpen(link);
                return;
            }
            var item = ItemLink.DoLink(link);
            if (item != null)
            {
                InventoryWindow.ShowInfo?.Invoke(item.ItemId, item);
                return;
            }
            InventoryWindow.AbrirNavi(link);
        };

        _menu = new VBoxContainer();
        _menu.AddThemeConstantOverride("separation", 5);
        // Horizontal scrolling is disabled so options keep the content width, and only vertical
        // scrolling is possible.
        _rolagemMenu = new ScrollContainer
        {
            HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled,
            CustomMinimumSize = new Vector2(428, 0)
        };
        _rolagemMenu.AddChild(_menu);
        _content.AddChild(_rolagemMenu);

        _input = new LineEdit { Visible = false };
        EstiloV3.Campo(_input, 13);
        _content.AddChild(_input);

        _buttons = new HBoxContainer { Alignment = BoxContainer.AlignmentMode.End };
        _buttons.AddThemeConstantOverride("separation", 6);
        _content.AddChild(_buttons);

        _pescaPuxa = new PescaPuxa();
        // Both the HUD timing out and the player pulling route to Puxar, which sends a reply only
        // while InputNumber has left _pescaEsperando set.
        _pescaPuxa.Esgotou = Puxar;
        _pescaPuxa.Puxou = Puxar;
        raiz.AddChild(_pescaPuxa);

        // This box is only shown by ProcessarClassico. In the new mode, _Process hides it every
        // frame.
        _caixaMenu = new CaixaMenu { Visible = false, MouseFilter = Control.MouseFilterEnum.Stop };
        _caixaMenu.SetMeta("arrastavel", true);
        raiz.AddChild(_caixaMenu);

        _conteudoMenu = new VBoxContainer { Position = new Vector2(10, 9) };
        _conteudoMenu.AddThemeConstantOverride("separation", 6);
        _caixaMenu.AddChild(_conteudoMenu);

        // Test mode: after 9 s it shows a line and a three-option menu for NPC id 1. At 11 s it
        // moves the menu box by (160, 40), which ProcessarClassico then picks up as a user drag.
        if (TestFalso)
        {
            GetTree().CreateTimer(9).Timeout += () =>
            {
                Say(1, "[Teste] Uma fala qualquer para ver o balao do modo classico.");
                Menu(1, "Primeira opcao:Segunda opcao:Terceira opcao");
            };
            GetTree().CreateTimer(11).Timeout += () =>
            {
                _caixaMenu.Position += new Vector2(160, 40);
                Log.Info("[npc] teste: caixa do menu arrastada");
            };
        }
    }

    /// <summary>No classico a rolagem, o campo e (com menu) os botoes moram na
    /// caixa do menu; no modo novo, tudo fica no balao.</summary>
    private void ArrumarPais(bool classico, bool temMenu)
    {
        Control pai = classico ? _conteudoMenu : _content;
        Control paiBotoes = classico && temMenu ? _conteudoMenu : _content;
        // Returns early when every control already has the right parent, so calling this every
        // frame does not reparent nodes.
        if (_rolagemMenu.GetParent() == pai && _input.GetParent() == pai && _buttons.GetParent() == paiBotoes)
            return;
        // Each control is detached from whatever holds it before being added, because AddChild
        // requires a node with no parent.
        foreach (Control filho in new Control[] { _rolagemMenu, _input, _buttons })
            filho.GetParent()?.RemoveChild(filho);
        // The order in which they are added keeps the option list above the field and the field
        // above the buttons in either container.
        pai.AddChild(_rolagemMenu);
        pai.AddChild(_input);
        paiBotoes.AddChild(_buttons);
        // A classic bubble is pinned by ProcessarClassico, so it loses the draggable meta. The
        // new-mode bubble gets it back.
        if (classico)
        {
            if (_bubble.HasMeta("arrastavel"))
                _bubble.RemoveMeta("arrastavel");
        }
        else
        {
            _bubble.SetMeta("arrastavel", true);
        }
    }

    private void Open(uint npc)
    {
        AplicarEstilo();
        // The page is reset only when the NPC changes or the bubble was hidden. A further Say from
        // the same open NPC appends to the current text.
        if (_npc != npc || !_bubble.Visible)
        {
            _text.Clear();
            _falas.Clear();
            _textPending = false;
        }
        _npc = npc;
        _bubble.Visible = true;
    }

    private void Puxar()
    {
        if (!_pescaEsperando) return;
        _pescaEsperando = false;
        ClearControls();
        // Uses the same packet as InputNumber's reply, with the HUD's Decorrido value sent as the
        // number.
        Send?.Invoke(new PacketWriter(323, 10).U32(_npc).I32(_pescaPuxa.Decorrido));
    }

    public void Say(uint npc, string msg)
    {
        // The fishing tags are tested first, so they work even while a donation, guide, presence
        // or rates payload is pending.
        if (msg.StartsWith(TagPescaEspera) && _pescaPuxa != null)
        {
            _pescaPuxa.Esperar();
            return;
        }
        if (msg.StartsWith(TagPescaPuxa) && _pescaPuxa != null
            && _pescaPuxa.Configurar(msg.Substring(TagPescaPuxa.Length).Split('<')[0]))
        {
            _npc = npc;
            return;
        }
        if (msg.StartsWith(TagPescaFim) && _pescaPuxa != null)
        {
            // An unparsable result leaves resultado at 0 before it is passed to Terminar.
            int.TryParse(msg.Substring(TagPescaFim.Length).Split('<')[0], out int resultado);
            _pescaPuxa.Terminar(resultado);
            return;
        }
        // Each tag is recognised only when its window delegate is set. Otherwise the line
        // continues and may be shown as plain text.
        if (msg.StartsWith(TagDoacao) && AbrirDoacao != null)
        {
            _doacao = msg.Substring(TagDoacao.Length).Split('<')[0];
            _npc = npc;
            return;
        }
        // While a donation payload is waiting for InputText, every other line is ignored.
        if (_doacao != null) return;
        if (_doacaoEsperando)
        {
            if (msg.StartsWith(TagDoacaoOk))
            {
                RespostaDoacao?.Invoke("OK:" + msg.Substring(TagDoacaoOk.Length).Split('<')[0]);
                return;
            }
            // Any line other than the two result tags is dropped while the donation window is
            // waiting.
            if (msg.StartsWith(TagDoacaoErro))
                RespostaDoacao?.Invoke("ERRO:" + msg.Substring(TagDoacaoErro.Length).Split('<')[0]);
            return;
        }
        if (msg.StartsWith(TagGuia) && AbrirGuia != null)
        {
            _guia = msg.Substring(TagGuia.Length).Split('<')[0];
            _npc = npc;
            if (TestAuto) Log.Info("[npc] guia de up: " + _guia.Length + " letras");
            return;
        }
        if (_guia != null) return;
        if (msg.StartsWith(TagGoldpc) && AbrirPresenca != null)
        {
            _goldpc = msg.Substring(TagGoldpc.Length).Split('<')[0];
            _npc = npc;
            if (TestAuto) Log.Info("[npc] presenca: " + _goldpc);
            return;
        }
        if (_goldpc != null) return;
        if (msg.StartsWith(TagRates) && AbrirRates != null)
        {
            _rates = msg.Substring(TagRates.Length).Split('<')[0];
            _npc = npc;
            if (TestAuto) Log.Info("[npc] rates: " + _rates);
            return;
        }
        if (_rates != null) return;
        // Unlike the guide, presence and rates tags, a pending nick colour or stylist payload does
        // not block later lines.
        if (msg.StartsWith(TagCorNick) && AbrirCorNick != null)
        {
            int.TryParse(msg.Substring(TagCorNick.Length).Split('<')[0], out int cor);
            _corNick = cor;
            _npc = npc;
            return;
        }
        if (msg.StartsWith(TagEstilista) && AbrirEstilista != null)
        {
            // The payload must be exactly three comma-separated integers. For example,
            // "<ESTILISTA>3,5,7" stores [3, 5, 7]. Any other form falls through and is shown as an
            // ordinary line.
            string[] partes = msg.Substring(TagEstilista.Length).Split('<')[0].Split(',');
            if (partes.Length == 3 && int.TryParse(partes[0], out int a) && int.TryParse(partes[1], out int b) && int.TryParse(partes[2], out int c))
            {
                _estilista = [a, b, c];
                if (TestAuto) Log.Info($"[npc] estilista: limites {a},{b},{c}");
                _npc = npc;
                return;
            }
        }
        Open(npc);
        // After the player has answered, the next line starts a fresh page. Incrementing _pageId
        // also makes any translation still in flight for the old page be ignored.
        if (_textPending)
        {
            _text.Clear();
            _falas.Clear();
            _pageId++;
            _textPending = false;
        }
        // Removes the previous step's buttons and options, so a line that arrives without a
        // following wait shows no controls.
        ClearControls();
        _falas.Add(msg);
        if (TestAuto) Log.Info("[npc] " + msg);
        // The character count before appending is the point from which Escrever starts revealing,
        // so earlier lines stay fully visible.
        int desde = _text.GetTotalCharacterCount();
        _text.AppendText(ColorCodes(msg) + "\n");
        Escrever(desde);
    }

    /// <summary>Revela o texto novo aos poucos, a partir de <paramref name="desde"/>.</summary>
    private void Escrever(int desde)
    {
        // Any reveal already running is killed. Because VisibleCharacters is set again below, the
        // older text is never cut short.
        _escrita?.Kill();
        int total = _text.GetTotalCharacterCount();
        // Nothing new to reveal, or test mode, shows everything at once. A value of -1 means no
        // limit.
        if (total <= desde || TestAuto)
        {
            _text.VisibleCharacters = -1;
            return;
        }
        _text.VisibleCharacters = desde;
        _escrita = _text.CreateTween();
        // Duration is the number of new characters divided by 90 per second, clamped between 0.1
        // and 1.6 s. For example, 45 characters take 0.5 s, 9 characters take 0.1 s, and 200
        // characters are capped at 1.6 s.
        _escrita.TweenProperty(_text, "visible_characters", total, Mathf.Clamp((total - desde) / 90f, 0.1f, 1.6f));
        _escrita.TweenCallback(Callable.From(() =>
        {
            // Sets -1 at the end so that text appended later is not held at the tween's final
            // count.
            if (IsInstanceValid(_text)) _text.VisibleCharacters = -1;
        }));
    }

    /// <summary>Mostra o texto inteiro se ainda estiver sendo escrito.</summary>
    private bool TerminarEscrita()
    {
        // Returns false when no reveal is running, so _Input can tell whether a confirm key press
        // was used up by finishing the text.
        if (_escrita == null || !_escrita.IsValid() || !_escrita.IsRunning()) return false;
        _escrita.Kill();
        _text.VisibleCharacters = -1;
        return true;
    }

    private void TranslatePage()
    {
        if (_falas.Count == 0) return;
        // The page id captured here lets the callback detect that the page was replaced while the
        // translation was pending.
        int pagina = ++_pageId;
        string original = string.Join("\n", _falas);
        Translator.Translate(original, Translator.Source.Npc, traduzido =>
        {
            // The translation is dropped if the page changed, if it came back identical to the
            // original, or if the label has been freed.
            if (pagina != _pageId || traduzido == original || !IsInstanceValid(_text)) return;
            _escrita?.Kill();
            _text.VisibleCharacters = -1;
            _text.Clear();
            // The whole page is rebuilt from the translated text, one line per newline. It is
            // shown at once, without the typing effect.
            foreach (string linha in traduzido.Split('\n'))
                _text.AppendText(ColorCodes(linha) + "\n");
        });
    }

    public void WaitNext(uint npc)
    {
        Open(npc);
        ClearControls();
        TranslatePage();
        var dica = new Label
        {
            Text = Lang.T("Enter ou clique"),
            VerticalAlignment = VerticalAlignment.Center,
            MouseFilter = Control.MouseFilterEnum.Ignore
        };
        dica.AddThemeFontOverride("font", EstiloV3.F(800));
        dica.AddThemeFontSizeOverride("font_size", 10);
        dica.AddThemeColorOverride("font_color", EstiloV3.Apagado);
        dica.AddThemeConstantOverride("outline_size", 0);
        // The "Enter ou clique" hint is added only in the new mode. In classic mode the label is
        // freed straight away.
        if (!Classico.Ligado)
            _buttons.AddChild(dica);
        else
            dica.QueueFree();
        // Pressing Next marks the text as pending, so the NPC's following Say opens a new page
        // rather than appending.
        _buttons.AddChild(Botao("Proximo  ›", () =>
        {
            _textPending = true;
            ClearControls();
            Send?.Invoke(new PacketWriter(185, 6).U32(_npc));
        }));
    }

    public void WaitClose(uint npc)
    {
        // After a donation the close is answered at once and the dialog shuts, with no Fechar
        // button.
        if (_doacaoEsperando)
        {
            _doacaoEsperando = false;
            Send?.Invoke(new PacketWriter(326, 6).U32(npc));
            Close();
            return;
        }
        // With _npc at 0 and options present, a local Choose menu is showing. The close reply is
        // sent for the given NPC, but the local menu is left open.
        if (_bubble.Visible && _npc == 0 && Opcoes().Count > 0)
        {
            Send?.Invoke(new PacketWriter(326, 6).U32(npc));
            return;
        }
        // If there is no visible text to read, the close reply goes out straight away and no
        // button is shown.
        if (!_bubble.Visible || _text.GetParsedText().Trim().Length == 0)
        {
            Send?.Invoke(new PacketWriter(326, 6).U32(npc));
            Close();
            return;
        }
        Open(npc);
        ClearControls();
        TranslatePage();
        _buttons.AddChild(Botao("Fechar", () =>
        {
            // The button uses _npc, not the argument, so it replies for whichever NPC the bubble
            // belongs to when it is clicked.
            Send?.Invoke(new PacketWriter(326, 6).U32(_npc));
            Close();
        }));
    }

    public void Menu(uint npc, string items)
    {
        // Pending window payloads are checked in the order presence, guide, rates. Only the first
        // one found is used; it is cleared, and the window's callback sends the chosen index as
        // the menu reply for this npc.
        string goldpc = _goldpc;
        if (goldpc != null)
        {
            _goldpc = null;
            Close();
            AbrirPresenca(goldpc, escolha => Send?.Invoke(new PacketWriter(184, 7).U32(npc).U8(escolha)));
            return;
        }
        string guia = _guia;
        if (guia != null)
        {
            _guia = null;
            Close();
            AbrirGuia(guia, escolha => Send?.Invoke(new PacketWriter(184, 7).U32(npc).U8(escolha)));
            return;
        }
        string rates = _rates;
        if (rates != null)
        {
            _rates = null;
            Close();
            AbrirRates(rates, escolha => Send?.Invoke(new PacketWriter(184, 7).U32(npc).U8(escolha)));
            return;
        }
        Open(npc);
        ClearControls();
        TranslatePage();
        // Test mode: the queued choice is sent after 0.8 s, and the next queued value, or 0, is
        // prepared for the following menu.
        if (TestEscolha > 0)
        {
            int automatica = TestEscolha;
            TestEscolha = TestEscolhasSeguintes.Count > 0 ? TestEscolhasSeguintes.Dequeue() : 0;
            GetTree().CreateTimer(0.8).Timeout += () =>
            {
                _textPending = true;
                ClearControls();
                Send?.Invoke(new PacketWriter(184, 7).U32(_npc).U8(automatica));
            };
        }
        int numero = 0;
        // Options are numbered from 1 and empty segments are skipped. For example, "A::B:" gives A
        // = 1 and B = 2, and that number is the byte sent back.
        foreach (string item in items.Split(':'))
        {
            if (string.IsNullOrEmpty(item)) continue;
            int indice = ++numero;
            var opcao = new OpcaoMenu(StripCodes(item), indice, () =>
            {
                _textPending = true;
                ClearControls();
                Send?.Invoke(new PacketWriter(184, 7).U32(_npc).U8(indice));
                // A menu shown without any NPC text closes as soon as a choice is made.
                if (_text.GetParsedText().Trim().Length == 0) Close();
            });
            // The colour comes from a ^rrggbb code at the start of the raw item, but the label
            // shows the item with its codes removed.
            opcao.Cor = PrimeiraCor(item);
            _menu.AddChild(opcao);
            // Each option is translated on its own and relabelled when the result arrives, unless
            // the option has been freed by then.
            Translator.Translate(StripCodes(item), Translator.Source.Npc, traduzido =>
            {
                if (IsInstanceValid(opcao)) opcao.Label = traduzido;
            });
        }
        // Selects the first option so that Enter, Space or the classic OK button have a target
        // straight away.
        MarcarOpcao(0);
        if (TestAuto && Engine.GetMainLoop() is SceneTree arvore)
        {
            arvore.CreateTimer(0.8).Timeout += () =>
            {
                List<OpcaoMenu> opcoes = Opcoes();
                if (opcoes.Count > 0)
                {
                    Log.Info("[npc] menu -> escolhe a primeira opcao");
                    opcoes[0].Ativar();
                }
            };
        }
        if (Classico.Ligado)
        {
            _buttons.AddChild(Botao("OK", () =>
            {
                List<OpcaoMenu> opcoes = Opcoes();
                // Classic OK activates the selected option, or the first one when none is
                // selected.
                if (opcoes.Count > 0)
                    opcoes[Math.Max(0, opcoes.FindIndex(o => o.Marcada))].Ativar();
            }));
        }
        _buttons.AddChild(Botao("Cancelar", false, () =>
        {
            // Cancel sends 255 in the place of an option number and then closes the bubble.
            Send?.Invoke(new PacketWriter(184, 7).U32(_npc).U8(255));
            Close();
        }));
    }

    public void ClearText(uint npc)
    {
        // Ignored unless the bubble is open for this same NPC. Incrementing _pageId drops any
        // translation still pending for the cleared text.
        if (_npc != npc || !_bubble.Visible) return;
        _text.Clear();
        _falas.Clear();
        _pageId++;
        _textPending = false;
    }

    /// <summary>Menu local, sem NPC: a escolha volta pelo callback.</summary>
    public void Choose(string titulo, IList<string> opcoes, Action<int> escolheu, Action cancelou)
    {
        // _npc set to 0 marks a local menu. It suppresses the title and makes WaitClose leave the
        // menu open.
        _npc = 0;
        _bubble.Visible = true;
        ClearControls();
        _text.Clear();
        _falas.Clear();
        _textPending = false;
        // The title is not added to _falas, so a local menu is never sent for translation.
        _text.AppendText(ColorCodes(titulo) + "\n");
        for (int i = 0; i < opcoes.Count; i++)
        {
            int indice = i;
            // Options are shown numbered from 1, but the callback gets the 0-based index. The
            // bubble is closed before the callback runs, so the callback can open another dialog.
            _menu.AddChild(new OpcaoMenu(opcoes[i], i + 1, () =>
            {
                Close();
                escolheu?.Invoke(indice);
            }));
        }
        MarcarOpcao(0);
        _buttons.AddChild(Botao("Cancelar", false, () =>
        {
            Close();
            cancelou?.Invoke();
        }));
    }

    public void InputNumber(uint npc)
    {
        // While the fishing HUD is pulling, the number request becomes a PUXAR button. Its reply,
        // sent by Puxar, carries the HUD's elapsed value.
        if (_pescaPuxa != null && _pescaPuxa.Puxando)
        {
            Open(npc);
            ClearControls();
            TerminarEscrita();
            _pescaEsperando = true;
            _buttons.AddChild(Botao("PUXAR! (Espaco)", Puxar));
            return;
        }
        Open(npc);
        ClearControls();
        _input.Visible = true;
        // The field starts at "0". Any text that does not parse as an integer also sends 0.
        _input.Text = "0";
        _input.GrabFocus();
        // Test mode: the next queued text is parsed and sent after 0.8 s. An unparsable value
        // sends 0.
        if (TestTextos.Count > 0)
        {
            int.TryParse(TestTextos.Dequeue(), out int numero);
            if (TestAuto) Log.Info("[npc] digitando numero: " + numero);
            GetTree().CreateTimer(0.8).Timeout += () =>
            {
                ClearControls();
                Send?.Invoke(new PacketWriter(323, 10).U32(_npc).I32(numero));
            };
        }
        _buttons.AddChild(Botao("OK", () =>
        {
            int.TryParse(_input.Text, out int valor);
            ClearControls();
            Send?.Invoke(new PacketWriter(323, 10).U32(_npc).I32(valor));
        }));
    }

    public void InputText(uint npc)
    {
        // Pending window payloads are checked in the order donation, nick colour, stylist. The
        // first one found is cleared and opens its window, whose answer is sent as a text reply
        // for this npc.
        string doacao = _doacao;
        if (doacao != null)
        {
            _doacao = null;
            _doacaoEsperando = true;
            Close();
            AbrirDoacao(doacao, resposta => SendVariable?.Invoke(new PacketWriter(469, 16).U16(0).U32(npc).Bytes(Enc.FromDisplay(resposta)).U8(0)));
            return;
        }
        if (_corNick is int cor)
        {
            _corNick = null;
            Close();
            AbrirCorNick(cor, resposta => SendVariable?.Invoke(new PacketWriter(469, 16).U16(0).U32(npc).Bytes(Enc.FromDisplay(resposta)).U8(0)));
            return;
        }
        int[] limites = _estilista;
        if (limites != null)
        {
            _estilista = null;
            if (TestAuto) Log.Info("[npc] estilista: abre a janela");
            Close();
            // Stylist limits are passed in the order they appeared in the tag.
            AbrirEstilista(limites[0], limites[1], limites[2], resposta => SendVariable?.Invoke(new PacketWriter(469, 16).U16(0).U32(npc).Bytes(Enc.FromDisplay(resposta)).U8(0)));
            return;
        }
        Open(npc);
        ClearControls();
        _input.Visible = true;
        _input.Text = "";
        _input.GrabFocus();
        if (TestTextos.Count > 0)
        {
            string digitado = TestTextos.Dequeue();
            if (TestAuto) Log.Info("[npc] digitando: " + digitado);
            GetTree().CreateTimer(0.8).Timeout += () =>
            {
                ClearControls();
                SendVariable?.Invoke(new PacketWriter(469, 16).U16(0).U32(_npc).Bytes(Enc.FromDisplay(digitado)).U8(0));
            };
        }
        _buttons.AddChild(Botao("OK", () =>
        {
            // The text reply is a zero U16, the NPC id, the typed text converted by
            // Enc.FromDisplay, and a final zero byte.
            byte[] bytes = Enc.FromDisplay(_input.Text);
            ClearControls();
            SendVariable?.Invoke(new PacketWriter(469, 16).U16(0).U32(_npc).Bytes(bytes).U8(0));
        }));
    }

    public void Cutin(string image, int position)
    {
        _cutinTween?.Kill();
        // Position 255 or an empty name fades the current cutin out over 0.25 s and then hides it.
        // If nothing is showing, nothing happens.
        if (position == 255 || string.IsNullOrEmpty(image))
        {
            if (!_cutin.Visible) return;
            _cutinTween = _cutin.CreateTween();
            _cutinTween.TweenProperty(_cutin, "modulate:a", 0.0, 0.25);
            _cutinTween.TweenCallback(Callable.From(() => _cutin.Visible = false));
            return;
        }
        // A name without a .bmp or .png ending gets ".bmp" added. For example, "abc" loads
        // "abc.bmp" from the illust folder.
        string arquivo = image.EndsWith(".bmp", StringComparison.OrdinalIgnoreCase) || image.EndsWith(".png", StringComparison.OrdinalIgnoreCase)
            ? image : image + ".bmp";
        Texture2D tex = ResourceCache.GetTexture(LoginScreen.UiDir + "illust\\" + arquivo, false);
        if (tex == null)
        {
            Log.Warn("Cutin nao encontrado: " + image);
            return;
        }
        Vector2 tela = UiTheme.ViewSize(_cutin);
        Vector2 original = tex.GetSize();
        // The image is scaled to 85% of the screen height, with a cap of 1.15. For a 720 px
        // screen, an 800 px image gets 612 / 800 = 0.765, while a 400 px image would get 1.53 and
        // is capped at 1.15.
        float escala = Mathf.Min(1.15f, tela.Y * 0.85f / original.Y);
        Vector2 tamanho = original * escala;
        // Position 0 is left-aligned, 1, 3 and 4 are centred, and any other value is
        // right-aligned. Positions 3 and 4 are also centred vertically; the others sit on the
        // bottom edge.
        float x = position switch
        {
            0 => 0f,
            1 or 3 or 4 => (tela.X - tamanho.X) / 2f,
            _ => tela.X - tamanho.X,
        };
        float y = position is 3 or 4 ? (tela.Y - tamanho.Y) / 2f : tela.Y - tamanho.Y;
        _cutin.Texture = tex;
        _cutin.Size = tamanho;
        // The image starts 20 px below its target and fully transparent. The parallel tween fades
        // it in and slides it up over 0.3 s.
        _cutin.Position = new Vector2(x, y + 20);
        _cutin.Modulate = new Color(1, 1, 1, 0);
        _cutin.Visible = true;
        _cutinTween = _cutin.CreateTween().SetParallel(true);
        _cutinTween.TweenProperty(_cutin, "modulate:a", 1.0, 0.3);
        _cutinTween.TweenProperty(_cutin, "position:y", y, 0.3).SetTrans(Tween.TransitionType.Cubic).SetEase(Tween.EaseType.Out);
    }

    private List<OpcaoMenu> Opcoes()
    {
        var lista = new List<OpcaoMenu>();
        foreach (Node filho in _menu.GetChildren())
        {
            // ClearControls only queues nodes for freeing, so they stay children until the end of
            // the frame. Skipping them keeps counts and indexes limited to the current options.
            if (filho is OpcaoMenu opcao && !opcao.IsQueuedForDeletion())
                lista.Add(opcao);
        }
        return lista;
    }

    private bool TemBotao()
    {
        foreach (Node filho in _buttons.GetChildren())
        {
            // Same filter as Opcoes. Buttons about to be freed do not count, so Escape can close a
            // bubble that is being cleared.
            if (filho is Button botao && !botao.IsQueuedForDeletion())
                return true;
        }
        return false;
    }

    private void MarcarOpcao(int indice)
    {
        List<OpcaoMenu> opcoes = Opcoes();
        for (int i = 0; i < opcoes.Count; i++)
            opcoes[i].Marcada = i == indice;
        if (indice >= 0 && indice < opcoes.Count)
        {
            OpcaoMenu alvo = opcoes[indice];
            // Scrolling is deferred so that a newly added option has its layout size before it is
            // scrolled into view.
            Callable.From(() =>
            {
                if (IsInstanceValid(alvo)) _rolagemMenu.EnsureControlVisible(alvo);
            }).CallDeferred();
        }
    }

    public override void _Input(InputEvent e)
    {
        if (_bubble == null || !_bubble.Visible) return;
        if (e is not InputEventKey k || !k.Pressed || k.AltPressed || k.CtrlPressed) return;
        bool confirma = k.Keycode is Key.Enter or Key.KpEnter;
        // Escape closes the bubble only when there is nothing to answer: no field, no options and
        // no buttons. Any pending reply is left for the server flow.
        if (k.Keycode == Key.Escape && !_input.Visible && Opcoes().Count == 0 && !TemBotao())
        {
            Close();
            GetViewport().SetInputAsHandled();
            return;
        }
        Control foco = GetViewport().GuiGetFocusOwner();
        // Focus in some other LineEdit or TextEdit counts as typing elsewhere. In that case only
        // Enter, keypad Enter, Up and Down are handled here.
        bool digitando = (foco is LineEdit || foco is TextEdit) && foco != _input;
        if (digitando && !(k.Keycode is Key.Enter or Key.KpEnter or Key.Up or Key.Down)) return;
        // Space confirms only when the dialog's own field is hidden and nothing else has focus, so
        // it never interrupts typing.
        if (!_input.Visible && !digitando && k.Keycode == Key.Space) confirma = true;
        // The first confirm press while text is still being revealed only finishes the reveal. A
        // second press acts on the options or buttons.
        if (confirma && !k.Echo && !_input.Visible && TerminarEscrita())
        {
            GetViewport().SetInputAsHandled();
            return;
        }
        List<OpcaoMenu> opcoes = Opcoes();
        if (opcoes.Count > 0 && !_input.Visible)
        {
            // Keys 1 to 9 pick options by their position on screen. Key 4 with only three options
            // falls through to the checks below.
            if (!digitando && !k.Echo && k.Keycode >= Key.Key1 && k.Keycode <= Key.Key9 && (int)(k.Keycode - Key.Key1) < opcoes.Count)
            {
                GetViewport().SetInputAsHandled();
                opcoes[(int)(k.Keycode - Key.Key1)].Ativar();
                return;
            }
            int marcada = opcoes.FindIndex(o => o.Marcada);
            if (k.Keycode is Key.W or Key.S or Key.Up or Key.Down)
            {
                int total = opcoes.Count;
                bool desce = k.Keycode is Key.S or Key.Down;
                // Moving wraps around. With 4 options and the first one selected, Up gives (0 + 3)
                // % 4 = 3, the last option. With none selected, either key selects the first.
                MarcarOpcao(marcada < 0 ? 0 : (marcada + (desce ? 1 : total - 1)) % total);
                GetViewport().SetInputAsHandled();
                return;
            }
            if (confirma && !k.Echo)
            {
                GetViewport().SetInputAsHandled();
                opcoes[Math.Max(0, marcada)].Ativar();
            }
            return;
        }
        // Only a fresh confirm press reaches here. With the field shown, Enter presses its OK
        // button. Non-button children such as the hint label are skipped.
        if (!confirma || k.Echo) return;
        foreach (Node filho in _buttons.GetChildren())
        {
            if (filho is Button botao && !botao.IsQueuedForDeletion() && !botao.Disabled)
            {
                GetViewport().SetInputAsHandled();
                botao.EmitSignal(BaseButton.SignalName.Pressed);
                return;
            }
        }
    }

    private void ClearControls()
    {
        // Nodes are queued for freeing rather than removed, so code that reads children in the
        // same frame must filter with IsQueuedForDeletion.
        foreach (Node filho in _buttons.GetChildren()) filho.QueueFree();
        foreach (Node filho in _menu.GetChildren()) filho.QueueFree();
        _input.Visible = false;
    }

    /// <summary>
    /// Sends nothing to the server and leaves _npc and any pending window payload in place. It also
    /// ends a fishing wait and hides the HUD.
    /// </summary>
    public void Close()
    {
        if (_bubble == null) return;
        ClearControls();
        _escrita?.Kill();
        _text.VisibleCharacters = -1;
        _text.Clear();
        _bubble.Visible = false;
        if (_caixaMenu != null) _caixaMenu.Visible = false;
        _pescaEsperando = false;
        _pescaPuxa?.Esconder();
    }

    public override void _Process(double delta)
    {
        if (!_bubble.Visible)
        {
            // Clearing the last positions while hidden keeps the jump to the next default position
            // from being read as a drag.
            _posBolha = null;
            _posMenu = null;
            if (_caixaMenu.Visible) _caixaMenu.Visible = false;
            return;
        }
        Vector2 vp = UiTheme.ViewSize(_bubble);
        if (_pescaPuxa.Visible)
        {
            Vector2 hud = _pescaPuxa.Size;
            // The HUD is centred above the bubble, kept 4 px inside the screen edges and at least
            // 8 px from the top. For example, a bubble at x 410 that is 460 px wide, with a 200 px
            // HUD, places the HUD at x 540.
            _pescaPuxa.Position = new Vector2(
                Mathf.Round(Mathf.Clamp(_bubble.Position.X + (_bubble.Size.X - hud.X) / 2, 4, Mathf.Max(4, vp.X - hud.X - 4))),
                Mathf.Max(8, _bubble.Position.Y - hud.Y - 6));
        }
        if (_estiloClassico != Classico.Ligado) AplicarEstilo();
        if (Classico.Ligado)
        {
            ProcessarClassico(vp);
            return;
        }
        // New mode: everything goes back into the bubble, and the classic menu box stays hidden.
        ArrumarPais(false, false);
        if (_caixaMenu.Visible) _caixaMenu.Visible = false;
        // Content width is the bubble width minus both margins: 460 - 32 = 428.
        float largura = Largura, conteudo = largura - Margem * 2;
        _content.Size = new Vector2(conteudo, 0);
        _content.CustomMinimumSize = new Vector2(conteudo, 0);
        bool temMenu = Opcoes().Count > 0 || _input.Visible;
        bool mostraRolagem = !Classico.Ligado || Opcoes().Count > 0 || _input.Visible;
        if (_rolagemMenu.Visible != mostraRolagem) _rolagemMenu.Visible = mostraRolagem;
        float textoAltura = Classico.Ligado ? (temMenu ? 156 : 132) : 0;
        _text.CustomMinimumSize = new Vector2(conteudo, textoAltura);
        _text.Size = new Vector2(conteudo, Classico.Ligado ? textoAltura : _text.Size.Y);
        float alturaOpcoes = _menu.GetCombinedMinimumSize().Y;
        float resto = _content.GetCombinedMinimumSize().Y - _rolagemMenu.GetCombinedMinimumSize().Y;
        // The scroll height is the option list's height, limited by the free screen height but
        // never below 110. With a 720 px screen and 150 px of other content, free = 720 - 148 - 68
        // - 150 = 354, so 500 px of options scroll in 354 px and 80 px of options take 80 px.
        float livre = vp.Y - 132 - 16 - (Cabecalho + 22) - resto;
        float rolagem = Mathf.Round(Mathf.Min(alturaOpcoes, Mathf.Max(110, livre)));
        if (Classico.Ligado) rolagem = Opcoes().Count > 0 ? 104 : _input.Visible ? 22 : 0;
        // The minimum size is reassigned only when it changes by more than half a pixel, which
        // avoids a relayout every frame.
        if (Mathf.Abs(_rolagemMenu.CustomMinimumSize.Y - rolagem) > 0.5f
            || Mathf.Abs(_rolagemMenu.CustomMinimumSize.X - conteudo) > 0.5f)
            _rolagemMenu.CustomMinimumSize = new Vector2(conteudo, rolagem);
        float altura = Classico.Ligado
            ? _content.GetCombinedMinimumSize().Y + 9 + 6
            : Mathf.Max(110, _content.GetCombinedMinimumSize().Y + Cabecalho + 24);
        _bubble.Size = new Vector2(largura, altura);
        // Tells Balao where the menu starts. In classic mode, Balao uses this to split its drawing
        // when TemMenu is true.
        _bubble.FimDoTexto = _content.Position.Y + _text.Position.Y + _text.Size.Y + 8;
        _bubble.TemMenu = temMenu;
        _bubble.InicioDoMenu = _content.Position.Y + _rolagemMenu.Position.Y;
        _bubble.Titulo = _npc != 0 ? NpcName?.Invoke(_npc) : null;
        // Default place is centred horizontally, with the bottom edge 132 px above the bottom of
        // the screen. The user's drag offset is added to it, and the result is clamped to keep the
        // bubble on screen.
        var posicao = new Vector2((vp.X - largura) / 2, vp.Y - altura - 132);
        _bubble.Ponta = null;
        if (_posBolha.HasValue && _bubble.Position != _posBolha.Value)
            _arrasto += _bubble.Position - _posBolha.Value;
        posicao += _arrasto;
        posicao.X = Mathf.Clamp(posicao.X, 8, Mathf.Max(8, vp.X - largura - 8));
        // Vertically the bubble may come no closer than 60 px to the bottom edge, and no closer
        // than 8 px to the top.
        posicao.Y = Mathf.Clamp(posicao.Y, 8, Mathf.Max(8, vp.Y - altura - 60));
        _bubble.Position = posicao;
        _posBolha = posicao;
        _bubble.QueueRedraw();
    }

    /// <summary>Modo classico: balao fixo no canto superior esquerdo e, havendo
    /// menu ou campo, a caixa do menu logo abaixo (arrastavel).</summary>
    private void ProcessarClassico(Vector2 vp)
    {
        int opcoes = Opcoes().Count;
        // The menu box is needed when there are options or the field is shown. Without either, the
        // buttons stay in the bubble.
        bool escreve = opcoes > 0 || _input.Visible;
        ArrumarPais(true, escreve);
        float largura = Largura, conteudo = largura - Margem * 2;
        _content.Size = new Vector2(conteudo, 0);
        _content.CustomMinimumSize = new Vector2(conteudo, 0);
        if (_rolagemMenu.Visible != opcoes > 0) _rolagemMenu.Visible = opcoes > 0;
        // The classic text area has a fixed height: 156 px when a menu box follows, 132 px when it
        // does not. Longer text scrolls inside it.
        float textoAltura = escreve ? 156 : 132;
        _text.CustomMinimumSize = new Vector2(conteudo, textoAltura);
        _text.Size = new Vector2(conteudo, textoAltura);
        float rolagem = opcoes > 0 ? 64 : 0;
        if (Mathf.Abs(_rolagemMenu.CustomMinimumSize.Y - rolagem) > 0.5f
            || Mathf.Abs(_rolagemMenu.CustomMinimumSize.X - conteudo) > 0.5f)
            _rolagemMenu.CustomMinimumSize = new Vector2(conteudo, rolagem);
        float altura = _content.GetCombinedMinimumSize().Y + 9 + 6;
        _bubble.Size = new Vector2(largura, altura);
        _bubble.TemMenu = false;
        _bubble.Titulo = null;
        _bubble.Ponta = null;
        // The bubble is pinned at 13.7% and 23.8% of the viewport. For 1280 by 720 that gives
        // (175, 171), clamped 8 px inside the edges. Because the bubble is pinned, it is not
        // draggable in this mode.
        var posicao = new Vector2(Mathf.Round(vp.X * 0.137f), Mathf.Round(vp.Y * 0.238f));
        posicao.X = Mathf.Clamp(posicao.X, 8, Mathf.Max(8, vp.X - largura - 8));
        posicao.Y = Mathf.Clamp(posicao.Y, 8, Mathf.Max(8, vp.Y - altura - 8));
        _bubble.Position = posicao;
        _posBolha = posicao;
        _bubble.QueueRedraw();
        if (!escreve)
        {
            if (_caixaMenu.Visible) _caixaMenu.Visible = false;
            _posMenu = null;
            return;
        }
        _conteudoMenu.Position = new Vector2(Margem, 9);
        _conteudoMenu.CustomMinimumSize = new Vector2(conteudo, 0);
        _conteudoMenu.Size = new Vector2(conteudo, 0);
        // Menu box height is its content plus 9 px above and 7 px below.
        float alturaMenu = _conteudoMenu.GetCombinedMinimumSize().Y + 9 + 7;
        _caixaMenu.Size = new Vector2(largura, alturaMenu);
        // When the box first appears, its last-position record is cleared, so the jump to its new
        // place does not count as a drag.
        if (!_caixaMenu.Visible) { _caixaMenu.Visible = true; _posMenu = null; }
        if (_posMenu.HasValue && _caixaMenu.Position != _posMenu.Value)
            _arrastoMenu += _caixaMenu.Position - _posMenu.Value;
        // The box sits 14 px below the bubble plus the offset the user dragged it. It is clamped
        // to stay fully on screen.
        Vector2 posicaoMenu = posicao + new Vector2(0, altura + 14) + _arrastoMenu;
        posicaoMenu.X = Mathf.Clamp(posicaoMenu.X, 0, Mathf.Max(0, vp.X - largura));
        posicaoMenu.Y = Mathf.Clamp(posicaoMenu.Y, 0, Mathf.Max(0, vp.Y - alturaMenu));
        _caixaMenu.Position = posicaoMenu;
        _posMenu = posicaoMenu;
        _caixaMenu.QueueRedraw();
    }

    private static Button Botao(string texto, System.Action acao) => Botao(texto, true, acao);

    /// <summary>Cancelar sai sem cor; os demais botoes vem azuis.</summary>
    private static Button Botao(string texto, bool azul, System.Action acao)
    {
        // No teste automatico, Proximo e Fechar se apertam sozinhos.
        if (TestAuto && (texto.StartsWith("Proximo") || texto == "Fechar")
            && Engine.GetMainLoop() is SceneTree arvore)
        {
            Log.Info("[npc] botao \"" + texto.Trim() + "\" -> aperta sozinho");
            arvore.CreateTimer(0.8).Timeout += () => acao();
        }
        if (Classico.Ligado) return Cachinho(texto, acao);
        // New-mode buttons translate their text with Lang.T and are at least 96 px wide and 32 px
        // tall.
        Button b = EstiloV3.BotaoV3(Lang.T(texto), acao, azul);
        b.CustomMinimumSize = new Vector2(Mathf.Max(96, b.GetCombinedMinimumSize().X), 32);
        return b;
    }

    /// <summary>Botao do modo classico: o OK usa a textura do jogo, os outros
    /// uma caixa clara com o rotulo.</summary>
    private static Button Cachinho(string texto, System.Action acao)
    {
        // Proximo, Fechar and Cancelar get the short classic labels next, close and cancel. Any
        // other text keeps its own label.
        string rotulo = texto.StartsWith("Proximo") ? "next" : texto == "Fechar" ? "close" : texto == "Cancelar" ? "cancel" : texto;
        // OK shows no text, because its look comes from the game texture when one is found.
        Button cachinho = new() { Text = rotulo == "OK" ? "" : rotulo };
        // The button never takes focus, so keyboard focus stays where it was, for example on the
        // text field.
        cachinho.FocusMode = Control.FocusModeEnum.None;
        cachinho.CustomMinimumSize = new Vector2(42, 20);
        cachinho.AddThemeFontOverride("font", Classico.Fonte);
        cachinho.AddThemeColorOverride("font_color", Colors.Black);
        cachinho.AddThemeColorOverride("font_hover_color", Colors.Black);
        cachinho.AddThemeColorOverride("font_pressed_color", Colors.Black);
        cachinho.AddThemeStyleboxOverride("normal", Tex("btn_ok.bmp", new Color(0.95f, 0.95f, 0.96f)));
        cachinho.AddThemeStyleboxOverride("hover", Tex("btn_ok_a.bmp", new Color(0.86f, 0.9f, 0.99f)));
        cachinho.AddThemeStyleboxOverride("pressed", Tex("btn_ok_b.bmp", new Color(0.8f, 0.85f, 0.97f)));
        cachinho.AddThemeStyleboxOverride("focus", new StyleBoxEmpty());
        cachinho.Pressed += () => acao?.Invoke();
        return cachinho;

        StyleBox Tex(string arquivo, Color fundo)
        {
            // Only OK tries the texture. Other buttons, and OK when its texture cannot be loaded,
            // get a light flat box with a grey border and rounded corners.
            Texture2D tex = rotulo == "OK" ? Classico.Tex("basic_interface/" + arquivo) : null;
            if (tex != null) return new StyleBoxTexture { Texture = tex };
            var caixa = new StyleBoxFlat
            {
                BgColor = fundo, BorderColor = new Color(0.5f, 0.5f, 0.53f),
                ContentMarginLeft = 6, ContentMarginRight = 6,
            };
            caixa.SetBorderWidthAll(1);
            caixa.SetCornerRadiusAll(4);
            return caixa;
        }
    }

    /// <summary>Caixa branca de borda cinza do modo classico; com
    /// <paramref name="cinza"/> o miolo ganha um fundo cinza claro.</summary>
    private static void CaixaClassica(Control c, Rect2 r, bool cinza)
    {
        var borda = new StyleBoxFlat { BgColor = Colors.White, BorderColor = new Color(0.773f, 0.773f, 0.773f), AntiAliasing = false };
        borda.SetBorderWidthAll(1);
        borda.SetCornerRadiusAll(6);
        borda.ExpandMarginLeft = borda.ExpandMarginRight = borda.ExpandMarginTop = borda.ExpandMarginBottom = 0;
        // A white rectangle 2 px larger is painted first, then the rounded border is drawn over
        // it.
        c.DrawRect(r.Grow(2), Colors.White);
        c.DrawStyleBox(borda, r);
        // The grey inner area is inset 7 px on the top and sides and stops 27 px above the bottom
        // edge.
        if (cinza)
            c.DrawRect(new Rect2(r.Position + new Vector2(7, 7), r.Size - new Vector2(14, 34)), new Color(0.969f, 0.969f, 0.969f));
    }

    /// <summary>Marcacao do jogo -> BBCode: &lt;ITEM&gt; e &lt;URL&gt; viram
    /// links, &lt;NAVI&gt; passa pelo ItemLink, &lt;font color&gt; vira cor,
    /// &lt;b&gt;/&lt;i&gt;/&lt;u&gt; viram BBCode e as marcas soltas somem.
    /// So links http/https viram [url].</summary>
    private static readonly Regex RxUrlItem = new(@"<ITEM>(.*?)<INFO>(\d+)</INFO></ITEM>", RegexOptions.Compiled);
    /// <summary>
    /// Removes any game tag that is still left after the conversions in Marcas.
    /// </summary>
    private static readonly Regex RxMarcaSolta = new(@"</?(NAVI|ITEM|ITEML|URL|TIPBOX|INFO|MSG|END)>", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    private static readonly Regex RxInfo = new(@"<INFO>.*?</INFO>", RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.Singleline);
    private static readonly Regex RxFont = new(@"</?font\b[^>]*>", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    /// <summary>
    /// Takes the first six hex digits after color=, with or without quotes or a #.
    /// </summary>
    private static readonly Regex RxFontCor = new(@"color\s*=\s*[""']?#?([0-9a-fA-F]{6})", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    private static readonly Regex RxFontBius = new(@"<(/?)([biu])>", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    private static readonly Regex RxUrl = new(@"<URL>(.*?)<INFO>(.*?)</INFO></URL>", RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.Singleline);
    /// <summary>
    /// An inline colour code: a caret followed by six hex digits.
    /// </summary>
    private static readonly Regex RxCtlCor = new(@"\^([0-9a-fA-F]{6})", RegexOptions.Compiled);

    private static string Marcas(string safe)
    {
        // A message with no '<' has no markup to convert and is returned unchanged.
        if (safe.IndexOf('<') < 0) return safe;
        safe = RxUrlItem.Replace(safe, m =>
        {
            int id = int.Parse(m.Groups[2].Value);
            // The item database name is used when the id is known. Otherwise the text inside the
            // tag is used, with its [lb] escapes and ']' characters removed.
            string nome = ItemDb.Get(id) != null ? ItemDb.DisplayName(id, true) : m.Groups[1].Value.Replace("[lb]", "").Replace("]", "");
            // Brackets in the name are escaped again so the name cannot close or open BBCode tags.
            return $"[url=item:{id}][color=#{UiTheme.Legivel(new Color(0.12f, 0.37f, 0.82f)).ToHtml(false)}]{nome.Replace("[", "[lb]")}[/color][/url]";
        });
        safe = RxUrl.Replace(safe, m =>
        {
            string dest = m.Groups[2].Value.Trim();
            // Only http and https targets without a ']' become links. Any other <URL> keeps just
            // its visible text.
            if (!(dest.StartsWith("http://", StringComparison.OrdinalIgnoreCase) || dest.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                || dest.IndexOf(']') >= 0)
                return m.Groups[1].Value;
            return $"[color=#1f55c0][url={dest}]{m.Groups[1].Value}[/url][/color]";
        });
        safe = ItemLink.NaviParaBbcode(safe, "#" + UiTheme.Legivel(new Color(0.12f, 0.37f, 0.82f)).ToHtml(false));
        // Item and URL tags have already been converted at this point, so any INFO block still
        // present, with its contents, is removed.
        safe = RxInfo.Replace(safe, "");
        var abertura = new Stack<bool>();
        // The stack remembers whether each opening font tag produced a colour, so its closing tag
        // closes only a colour it opened. For example, "<font size=2>a</font>" becomes just "a".
        safe = RxFont.Replace(safe, m =>
        {
            if (m.Value.StartsWith("</")) return abertura.Count > 0 && abertura.Pop() ? "[/color]" : "";
            Match cor = RxFontCor.Match(m.Value);
            abertura.Push(cor.Success);
            return cor.Success ? "[color=#" + Brighten(cor.Groups[1].Value) + "]" : "";
        });
        // Bold, italic and underline tags map directly, case-insensitively: "<B>" becomes "[b]"
        // and "</u>" becomes "[/u]".
        safe = RxFontBius.Replace(safe, m => "[" + (m.Groups[1].Value.Length > 0 ? "/" : "") + m.Groups[2].Value.ToLowerInvariant() + "]");
        return RxMarcaSolta.Replace(safe, "");
    }

    /// <summary>Fala do NPC -> BBCode: colchetes escapados, marcas convertidas
    /// e cada ^rrggbb vira uma cor (000000 volta a cor padrao).</summary>
    private static string ColorCodes(string msg)
    {
        // Every '[' in the message is escaped before conversion, so NPC text cannot add BBCode of
        // its own. Only what Marcas and the colour codes generate remains as markup.
        string s = Marcas(msg.Replace("[", "[lb]"));
        var sb = new StringBuilder();
        int ultimo = 0;
        bool aberto = false;
        // Each code closes the colour opened by the previous one. For example, "^ff0000Red^000000
        // rest" becomes a coloured "Red" followed by " rest" in the default colour.
        foreach (Match m in RxCtlCor.Matches(s))
        {
            sb.Append(s, ultimo, m.Index - ultimo);
            if (aberto) sb.Append("[/color]");
            string hex = m.Groups[1].Value;
            aberto = !hex.Equals("000000", StringComparison.Ordinal);
            if (aberto) sb.Append("[color=#").Append(Brighten(hex)).Append(']');
            ultimo = m.Index + m.Length;
        }
        sb.Append(s, ultimo, s.Length - ultimo);
        // A colour still open at the end of the message is closed, so it does not leak into the
        // next line.
        if (aberto) sb.Append("[/color]");
        return sb.ToString();
    }

    /// <summary>No modo novo a cor passa pelo UiTheme.Legivel; no classico fica como veio.</summary>
    private static string Brighten(string hex)
    {
        if (Classico.Ligado) return hex;
        return UiTheme.Legivel(Color.FromHtml(hex)).ToHtml(false);
    }

    /// <summary>
    /// Used for option labels and for their translation requests, which are shown without colour
    /// codes.
    /// </summary>
    private static string StripCodes(string s) => RxCtlCor.Replace(s, "");

    /// <summary>Cor do ^rrggbb no inicio da opcao; sem ele, preto.</summary>
    private static Color PrimeiraCor(string s)
    {
        Match m = RxCtlCor.Match(s);
        // Only a code at index 0 counts. For example, "^00ff00Yes" is green, while "Yes ^00ff00"
        // stays black.
        if (!m.Success || m.Index != 0) return Colors.Black;
        return Color.FromHtml(m.Groups[1].Value);
    }

    /// <summary>Caixa do menu do modo classico.</summary>
    private sealed partial class CaixaMenu : Control
    {
        public override void _Draw()
        {
            var r = new Rect2(Vector2.Zero, Size);
            CaixaClassica(this, r, false);
            // Grey fill inset 8 px, leaving a white band 30 px tall at the bottom of the box.
            DrawRect(new Rect2(r.Position + new Vector2(8, 8), new Vector2(r.Size.X - 16, r.Size.Y - 16 - 22)), new Color(0.969f, 0.969f, 0.969f));
        }
    }

    /// <summary>Balao da fala: caixa classica ou moldura com a aba do nome do NPC.</summary>
    private sealed partial class Balao : Control
    {
        public Vector2? Ponta;
        public float FimDoTexto;
        public float InicioDoMenu;
        /// <summary>
        /// ProcessarClassico sets this to false. When it is true, a classic bubble is drawn as a
        /// text box and a menu box split at InicioDoMenu.
        /// </summary>
        public bool TemMenu;
        /// <summary>
        /// Drawn in the new mode's title strip and name tab. An empty value or null shows "...".
        /// </summary>
        public string Titulo;

        private void CaixaClassica(Rect2 r, bool cinza) => NpcDialog.CaixaClassica(this, r, cinza);

        public override void _Draw()
        {
            if (Classico.Ligado)
            {
                if (!TemMenu)
                {
                    CaixaClassica(new Rect2(Vector2.Zero, Size), true);
                    return;
                }
                // The split point is kept between 40 px from the top and 30 px from the bottom.
                // The menu part starts 16 px below it.
                float corte = Mathf.Clamp(InicioDoMenu, 40, Size.Y - 30);
                CaixaClassica(new Rect2(0, 0, Size.X, corte + 2), true);
                var menu = new Rect2(0, corte + 16, Size.X, Size.Y - corte - 16);
                CaixaClassica(menu, false);
                DrawRect(new Rect2(menu.Position + new Vector2(8, 8), new Vector2(menu.Size.X - 16, menu.Size.Y - 16 - 22)), new Color(0.969f, 0.969f, 0.969f));
                return;
            }
            // The top strip shades from a light blue to the paper colour and is underlined by a 1
            // px rule.
            EstiloV3.DesenharMoldura(this, Size);
            var faixa = new Rect2(6, 6, Size.X - 12, 26);
            DrawPolygon(
                new[] { faixa.Position, new Vector2(faixa.End.X, faixa.Position.Y), faixa.End, new Vector2(faixa.Position.X, faixa.End.Y) },
                new[] { EstiloV3.C("eef4fd"), EstiloV3.C("eef4fd"), EstiloV3.Papel, EstiloV3.Papel });
            DrawRect(new Rect2(6, faixa.End.Y, Size.X - 12, 1), EstiloV3.Linha);
            string titulo = string.IsNullOrEmpty(Titulo) ? "..." : Titulo;
            DrawString(EstiloV3.F(900), new Vector2(15, 24), titulo, HorizontalAlignment.Left, Size.X - 30, 13, EstiloV3.C("2a3f8f"));
            // The tab is the title's width at size 10 plus 18 px, but never wider than the bubble
            // minus 40 px. Its top corners are squared off so it hangs from the strip.
            float larguraAba = Mathf.Min(Size.X - 40, EstiloV3.F(900).GetStringSize(titulo, HorizontalAlignment.Left, -1, 10).X + 18);
            var aba = new Rect2(14, faixa.End.Y + 1, larguraAba, 16);
            StyleBoxFlat estilo = EstiloV3.Caixa(EstiloV3.Azul, new Color(0, 0, 0, 0), 0, 6);
            estilo.CornerRadiusTopLeft = 0;
            estilo.CornerRadiusTopRight = 0;
            DrawStyleBox(estilo, aba);
            DrawString(EstiloV3.F(900), new Vector2(aba.Position.X, aba.End.Y - 4), titulo, HorizontalAlignment.Center, larguraAba, 10, Colors.White);
        }
    }

    /// <summary>Uma opcao do menu: clicavel, marcavel pelo teclado e com um
    /// deslize curto no hover.</summary>
    private sealed partial class OpcaoMenu : Control
    {
        private string _label;
        private readonly System.Action _acao;
        private readonly int _numero;
        private bool _hover;
        private bool _marcada;
        private float _desl;

        /// <summary>
        /// Write-only. Setting it redraws the option, which is how late translations replace the
        /// text.
        /// </summary>
        public string Label
        {
            set
            {
                _label = value;
                QueueRedraw();
            }
        }

        public bool Marcada
        {
            get => _marcada;
            set
            {
                _marcada = value;
                // Changing the mark slides the option, the same way hovering does.
                Deslizar();
            }
        }

        public void Ativar() => _acao?.Invoke();

        public Color Cor = Colors.Black;

        public OpcaoMenu()
        {
        }

        public OpcaoMenu(string label, int numero, System.Action acao)
        {
            _label = label;
            _numero = numero;
            _acao = acao;
            // The size is fixed when the option is created: 428 by 34 in the new mode, 254 by 16
            // in classic mode. Existing options do not resize when the mode changes.
            CustomMinimumSize = new Vector2(Largura - Margem * 2, Classico.Ligado ? 16 : 34);
            MouseFilter = MouseFilterEnum.Pass;
            MouseDefaultCursorShape = CursorShape.PointingHand;
        }

        private void Deslizar()
        {
            // Outside the scene tree no tween can be created, so the offset jumps straight to its
            // final value.
            if (!IsInsideTree())
            {
                _desl = _hover || _marcada ? 3 : 0;
                QueueRedraw();
                return;
            }
            // Moves the offset from its current value to 3 px when hovered or selected, or to 0
            // otherwise, over 0.12 s.
            CreateTween().TweenMethod(Callable.From<float>(v =>
            {
                _desl = v;
                QueueRedraw();
            }), _desl, _hover || _marcada ? 3f : 0f, 0.12f);
        }

        public override void _Notification(int what)
        {
            if (what == NotificationMouseEnter)
            {
                _hover = true;
                Deslizar();
                return;
            }
            if (what == NotificationMouseExit)
            {
                _hover = false;
                Deslizar();
            }
        }

        public override void _GuiInput(InputEvent e)
        {
            // The option fires on the left button's press, not its release. AcceptEvent keeps the
            // click from reaching the bubble behind it.
            if (e is InputEventMouseButton mb && mb.Pressed && mb.ButtonIndex == MouseButton.Left)
            {
                AcceptEvent();
                _acao?.Invoke();
            }
        }

        public override void _Draw()
        {
            bool ativo = _hover || _marcada;
            if (Classico.Ligado)
            {
                // In classic mode a hovered or selected option gets a flat blue highlight and no
                // slide.
                if (ativo)
                    DrawRect(new Rect2(0, 0, Size.X, Size.Y), new Color(0.808f, 0.871f, 1f));
                Classico.Texto(this, new Vector2(4, 13), _label, 12, Cor, HorizontalAlignment.Left, Size.X - 8, false, null);
                return;
            }
            var caixa = new Rect2(_desl, 0, Size.X - 4, Size.Y);
            DrawStyleBox(EstiloV3.Caixa(ativo ? EstiloV3.C("e8f0fc") : EstiloV3.Papel, ativo ? EstiloV3.Azul : EstiloV3.Linha, 1, 6), caixa);
            float x = caixa.Position.X + 10;
            if (_numero > 0)
            {
                // The number badge grows with the digit count: 20 px for 7, 24 px for 12, 30 px
                // for 100 or more.
                float largura = _numero < 10 ? 20 : _numero < 100 ? 24 : 30;
                var selo = new Rect2(x, (Size.Y - 20) / 2, largura, 20);
                DrawStyleBox(EstiloV3.Caixa(ativo ? EstiloV3.Azul : EstiloV3.C("eef3fa"), ativo ? EstiloV3.C("2f5fb8") : EstiloV3.C("c6d6ee"), 1, 5), selo);
                DrawString(EstiloV3.F(900), new Vector2(selo.Position.X, selo.End.Y - 5.5f), _numero.ToString(), HorizontalAlignment.Center, largura, 10, ativo ? Colors.White : EstiloV3.Azul);
                x = selo.End.X + 9;
            }
            else
            {
                var seta = new Vector2(x + 4, Size.Y / 2);
                DrawColoredPolygon(new[] { seta + new Vector2(-3, -4.5f), seta + new Vector2(4, 0), seta + new Vector2(-3, 4.5f) }, EstiloV3.Azul);
                x += 16;
            }
            // The label is clipped to the space left between the badge or arrow and the right edge
            // of the box.
            DrawString(EstiloV3.F(800), new Vector2(x, Size.Y / 2 + 4.5f), _label, HorizontalAlignment.Left, caixa.End.X - x - 8, 13, ativo ? EstiloV3.Marinho : EstiloV3.Tinta);
        }
    }
}
