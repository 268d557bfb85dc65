/*
 * Keeps up to 300 chat lines as raw text with colour, channel and an optional translation source.
 * The RichTextLabel is rebuilt from that list by Refazer whenever the tab, the language, the
 * translations or classic mode change, while Add appends only the new line when it can. Bb turns
 * each line into BBCode, with the speaker as a nick: link, and AoClicar sends clicks either to a
 * whisper prefill or to the item and navigation windows. Enter raises Submitted, Esc and Tab are
 * handled in the field, and the height cycles through three presets saved in client.cfg.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using EvneVik.Core;
using EvneVik.Data;
using EvneVik.Game;

namespace EvneVik.UI;

/// <summary>Chat do HUD: abas por canal, o histórico e a linha de digitação, com os
///  botões de emote e de sentar. Tab troca de aba; Esc larga o campo.</summary>
public partial class ChatBox : Control
{
    /// <summary>Tamanho escolhido pelo jogador (client.cfg); zero = o padrão do HUD.</summary>
    public static Vector2 TamanhoSalvo;
    /// <summary>Teste: aperta Tab no chat depois de carregar.</summary>
    public static bool TestTab;
    /// <summary>O chat do HUD aberto agora.</summary>
    public static ChatBox Atual { get; private set; }

    /// <summary>
    /// The host subscribes to these: sent text, chosen emote index, the sit toggle and size
    /// changes.
    /// </summary>
    public event Action<string> Submitted;
    public event Action<int> EmoteEscolhido;
    public event Action PediuSentar;
    public event Action TamanhoMudou;

    private const int MaxLinhas = 300;
    /// <summary>
    /// ProximoTamanho walks these in order: normal, tall, short.
    /// </summary>
    private static readonly float[] Alturas = { 238f, 360f, 130f };
    /// <summary>
    /// Null channels means the tab shows every channel.
    /// </summary>
    private static readonly (string Nome, ChatKind[] Canais)[] Abas =
    {
        ("Geral", null),
        ("Grupo", new[] { ChatKind.Party }),
        ("Guilda", new[] { ChatKind.Guild }),
        ("Cochicho", new[] { ChatKind.Whisper }),
        ("Sistema", new[] { ChatKind.System, ChatKind.Broadcast }),
    };

    /// <summary>
    /// The raw text is kept so that a rebuild can apply the current tab and translation.
    /// </summary>
    private readonly List<(string Texto, Color Cor, ChatKind Canal, Translator.Source? Fonte)> _linhas = new();
    private RichTextLabel _log;
    private LineEdit _campo;
    private SeletorDeEmote _emotes;
    private HBoxContainer _abas;
    private Button _botaoEmote, _botaoSentar;
    private int _aba;

    public bool IsTyping => _campo != null && _campo.HasFocus();

    public override void _Ready()
    {
        // The last instance to become ready wins; _ExitTree clears it only if it is still this
        // one.
        Atual = this;
        MouseFilter = MouseFilterEnum.Pass;
        _abas = new HBoxContainer { Position = new Vector2(6, 4) };
        _abas.AddThemeConstantOverride("separation", 2);
        AddChild(_abas);
        for (int i = 0; i < Abas.Length; i++)
        {
            // A copy of the loop variable, so each button's closure keeps its own index.
            int k = i;
            var b = new Button { Text = Lang.T(Abas[i].Nome), ToggleMode = true, FocusMode = FocusModeEnum.None, CustomMinimumSize = new Vector2(0, 20) };
            UiTheme.StyleButton(b);
            b.AddThemeFontSizeOverride("font_size", 10);
            b.Pressed += () => MudarAba(k);
            _abas.AddChild(b);
        }
        _log = new RichTextLabel { BbcodeEnabled = true, ScrollFollowing = true, SelectionEnabled = false, MouseFilter = MouseFilterEnum.Pass };
        _log.AddThemeFontOverride("normal_font", HudStyle.Font);
        _log.AddThemeFontSizeOverride("normal_font_size", 12);
        _log.AddThemeConstantOverride("outline_size", 3);
        _log.AddThemeColorOverride("font_outline_color", new Color(0, 0, 0, 0.8f));
        _log.MetaClicked += AoClicar;
        AddChild(_log);
        _campo = new LineEdit { PlaceholderText = Lang.T("Enter para falar"), MaxLength = 150, ContextMenuEnabled = false };
        UiTheme.StyleLineEdit(_campo);
        _campo.TextSubmitted += Enviar;
        _campo.GuiInput += TeclaNoCampo;
        AddChild(_campo);
        _emotes = new SeletorDeEmote { Escolheu = i => EmoteEscolhido?.Invoke(i) };
        AddChild(_emotes);
        // The emote picker opens above the box, aligned to its right edge.
        AddChild(_botaoEmote = Botao("☺", () => { _emotes.Visible = !_emotes.Visible; _emotes.Position = new Vector2(Size.X - _emotes.Size.X, -_emotes.Size.Y - 4); }, "Emotes"));
        AddChild(_botaoSentar = Botao("⤓", () => PediuSentar?.Invoke(), "Sentar / levantar"));
        Resized += Arrumar;
        Arrumar();
        // The saved size is applied after the first layout, so it overrides the HUD default.
        if (TamanhoSalvo != Vector2.Zero) Aplicar(TamanhoSalvo);
        Translator.Updated += Refazer;
        Lang.Changed += Refazer;
        // Also marks the first tab button pressed and does the first rebuild.
        MudarAba(0);
    }

    public override void _ExitTree()
    {
        if (Atual == this) Atual = null;
        Translator.Updated -= Refazer;
        Lang.Changed -= Refazer;
    }

    private static Button Botao(string texto, Action acao, string dica)
    {
        var b = UiTheme.Button(texto, acao);
        b.TooltipText = Lang.T(dica);
        b.CustomMinimumSize = new Vector2(26, 26);
        return b;
    }

    /// <summary>Log ocupa o meio; o campo e os dois botões, a base.</summary>
    private void Arrumar()
    {
        // Guards calls that arrive before _Ready has built the children.
        if (_log == null) return;
        _log.Position = new Vector2(6, 28);
        // The log sits between the tab row (28 px) and the input bar, and is at least 20 px tall.
        _log.Size = new Vector2(Size.X - 12, Mathf.Max(20, Size.Y - 64));
        _campo.Position = new Vector2(6, Size.Y - 32);
        // Leaves 74 px on the right for the two 26 px buttons and their gaps.
        _campo.Size = new Vector2(Size.X - 74, 26);
        _botaoEmote.Position = new Vector2(Size.X - 62, Size.Y - 32);
        _botaoSentar.Position = new Vector2(Size.X - 32, Size.Y - 32);
        QueueRedraw();
    }

    public override void _Draw()
    {
        // The dark background is more opaque while typing; the focus and escape paths queue a
        // redraw so this updates.
        var fundo = Classico.Ligado ? new Color(1, 1, 1, 0.55f) : new Color(0.03f, 0.05f, 0.1f, IsTyping ? 0.6f : 0.35f);
        DrawStyleBox(UiTheme.Flat(fundo, new Color(1, 1, 1, 0.12f), 1, 6), new Rect2(Vector2.Zero, Size));
    }

    /// <summary>Modo clássico: letra escura sem contorno sobre fundo claro, na fonte do clássico.</summary>
    public void AplicarClassico()
    {
        if (_log == null) return;
        bool cla = Classico.Ligado;
        _log.AddThemeFontOverride("normal_font", cla ? Classico.Fonte : HudStyle.Font);
        _log.AddThemeConstantOverride("outline_size", cla ? 0 : 3);
        Refazer();
    }

    private void MudarAba(int i)
    {
        // Wraps both ways: -1 becomes 4 and 5 becomes 0.
        _aba = (i % Abas.Length + Abas.Length) % Abas.Length;
        for (int k = 0; k < _abas.GetChildCount(); k++) ((Button)_abas.GetChild(k)).ButtonPressed = k == _aba;
        Refazer();
    }

    /// <summary>Teste do Tab: troca de aba como a tecla faria.</summary>
    public void TesteDoTab()
    {
        MudarAba(_aba + 1);
        Log.Info($"[testtab] aba {Abas[_aba].Nome}");
    }

    private bool NaAba(ChatKind canal) => Abas[_aba].Canais == null || Abas[_aba].Canais.Contains(canal);

    /// <summary>Texto da linha em BBCode: nick clicável, itens e lugares como links.</summary>
    private static string Bb(string texto, Color cor, ChatKind canal, Translator.Source? fonte)
    {
        if (fonte is { } f) texto = Translator.Get(texto, f);
        // Brackets in chat text become [lb] so they print literally instead of being read as tags;
        // item and place markers then become links in a light blue adjusted by Legivel.
        string s = ItemLink.ParaBbcode(texto.Replace("[", "[lb]"), "#" + UiTheme.Legivel(new Color(0.45f, 0.75f, 1f)).ToHtml(false));
        // System and broadcast lines get no nick link.
        int sep = canal is ChatKind.System or ChatKind.Broadcast ? -1 : s.IndexOf(" : ", StringComparison.Ordinal);
        // cochicho recebido, "(Fulano) : oi": o nick é o de dentro dos parênteses
        string nick = sep > 1 && canal == ChatKind.Whisper && s[0] == '(' && s[sep - 1] == ')' ? s[1..(sep - 1)] : sep > 0 ? s[..sep] : "";
        // Links the nick only when the prefix holds no tag. "Ana : oi" becomes
        // "[url=nick:Ana]Ana[/url] : oi", and a whisper "(Ana) : oi" links "(Ana)" to Ana.
        if (sep > 0 && s.IndexOf('[', 0, sep) < 0) s = $"[url=nick:{nick}]{s[..sep]}[/url]{s[sep..]}";
        return $"[color=#{cor.ToHtml(false)}]{s}[/color]";
    }

    private void Refazer()
    {
        if (_log == null) return;
        _log.Clear();
        _log.AppendText(string.Join("\n", _linhas.Where(l => NaAba(l.Canal)).Select(l => Bb(l.Texto, l.Cor, l.Canal, l.Fonte))));
    }

    /// <summary>Nova linha; com <paramref name="fonte"/> ela é traduzida (e re-traduzida ao trocar de idioma).</summary>
    public void Add(string texto, Color cor, ChatKind canal, Translator.Source? fonte = null)
    {
        _linhas.Add((texto ?? "", cor, canal, fonte));
        // Past the cap the oldest lines are dropped and the whole log is rebuilt to match.
        if (_linhas.Count > MaxLinhas) { _linhas.RemoveRange(0, _linhas.Count - MaxLinhas); Refazer(); return; }
        if (_log != null && NaAba(canal))
            _log.AppendText((_log.GetParsedText().Length > 0 ? "\n" : "") + Bb(texto ?? "", cor, canal, fonte));
    }

    private void AoClicar(Variant meta)
    {
        string m = meta.AsString();
        // Nick links start a whisper; any other link opens item info or, failing that, navigation.
        if (m.StartsWith("nick:")) { DefinirDestino(m[5..]); return; }
        if (ItemLink.DoLink(m) is { } it) InventoryWindow.ShowInfo?.Invoke(it.ItemId, it);
        else InventoryWindow.AbrirNavi(m);
    }

    public void Focus()
    {
        if (!Visible) Visible = true;
        _campo.GrabFocus();
        // Puts the LineEdit into editing mode, so typing starts at once.
        _campo.Edit();
        QueueRedraw();
    }

    /// <summary>Começa a digitação já com um texto (ex.: "% " para o grupo).</summary>
    public void Prefill(string texto)
    {
        _campo.Text = texto;
        Focus();
        // The caret is set after focusing so it lands at the end of the prefilled text.
        _campo.CaretColumn = texto.Length;
    }

    /// <summary>Cochicho para o nick clicado: "/w nome ".</summary>
    public void DefinirDestino(string nome)
    {
        // Blank names are ignored.
        if (!string.IsNullOrWhiteSpace(nome)) Prefill($"/w {nome.Trim()} ");
    }

    /// <summary>Cita o item no campo, na posição do cursor.</summary>
    public void InserirItem(InvItem it)
    {
        string marca = ItemLink.Marcar(it);
        // Inserts at the caret when the field has focus and at the end otherwise, clamped to the
        // text length.
        int pos = Mathf.Clamp(_campo.HasFocus() ? _campo.CaretColumn : _campo.Text.Length, 0, _campo.Text.Length);
        _campo.Text = _campo.Text.Insert(pos, marca);
        Focus();
        _campo.CaretColumn = pos + marca.Length;
    }

    private void Enviar(string texto)
    {
        // Markers are converted before sending. Text that is empty after trimming is not sent, but
        // the field is still cleared.
        texto = ItemLink.AoEnviar(texto.Trim());
        _campo.Text = "";
        _campo.ReleaseFocus();
        QueueRedraw();
        if (texto.Length > 0) Submitted?.Invoke(texto);
    }

    private void TeclaNoCampo(InputEvent e)
    {
        if (e is not InputEventKey { Pressed: true } k) return;
        // Shift+Tab goes to the previous tab. Other keys return early and reach the LineEdit
        // unchanged.
        if (k.Keycode == Key.Escape) { _campo.ReleaseFocus(); QueueRedraw(); }
        else if (k.Keycode == Key.Tab) MudarAba(_aba + (k.ShiftPressed ? -1 : 1));
        else return;
        // Keeps the LineEdit from also handling Esc and Tab.
        _campo.AcceptEvent();
    }

    /// <summary>Próxima altura da lista (normal, alta, baixa); fica salva no client.cfg.</summary>
    public void ProximoTamanho()
    {
        // A height that is not a preset gives -1, so the cycle restarts at 238; otherwise 238 goes
        // to 360, 360 to 130 and 130 back to 238.
        int i = Array.FindIndex(Alturas, a => Mathf.IsEqualApprox(a, Size.Y));
        Aplicar(new Vector2(Size.X, Alturas[(i + 1) % Alturas.Length]));
        TamanhoSalvo = Size;
        ClientConfig.Save();
    }

    /// <summary>Cresce para cima e para a direita a partir do canto de baixo à esquerda.</summary>
    private void Aplicar(Vector2 tam)
    {
        // Anchored at the bottom left, so only the top and right offsets move. Example:
        // OffsetBottom -10 and a height of 360 give OffsetTop -370.
        OffsetTop = OffsetBottom - tam.Y;
        OffsetRight = OffsetLeft + tam.X;
        TamanhoMudou?.Invoke();
    }
}
