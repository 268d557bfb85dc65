/*
 * Shows a modal window where the user types a four-digit account PIN on a keypad whose digits are
 * shuffled every time it opens. It can also run a two-step create-and-confirm flow or a three-step
 * change flow. Each static opener sets the mode and callbacks, adds the window to a parent, then
 * builds the layout. Keypad clicks and keyboard keys feed one shared `_pin` buffer, and `Confirm`
 * moves through the steps, storing each accepted entry in `Passos`. The dialog ends with exactly
 * one of the success or cancel callbacks, unless `Descartar` closes it with neither.
 * `MotivoInvalido` and `Encrypt` are static helpers for PIN rules and the server encoding.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using EvneVik.Core;
using EvneVik.Effects;

namespace EvneVik.UI;

/// <summary>Dialogo do PIN de 4 numeros da conta.
/// Teclado embaralhado: os numeros trocam de posicao a cada abertura.</summary>
public partial class PinDialog : ThemedWindow
{
    /// <summary>
    /// Digit count used by the buffer cap, validation and `Encrypt`. The dot widgets still draw a
    /// fixed four.
    /// </summary>
    public const int Len = 4;

    enum Modo { Digitar, Criar, Trocar }
    /// <summary>
    /// Set once by the opener and read throughout. It decides the step count, the labels and which
    /// callback fires.
    /// </summary>
    Modo _modo;
    /// <summary>
    /// Digits typed in the current step. It holds only '0'-'9' and never more than `Len`
    /// characters. `MostrarPasso` clears it on every step change.
    /// </summary>
    string _pin = "";
    string _message, _erroInicial;
    Action<string> _ok;
    Action<string, string> _trocado;
    Action _cancel;
    Label _info, _erro, _passo;
    /// <summary>
    /// Entries accepted in earlier steps, in order. In change mode, index 0 is the current PIN and
    /// index 1 is the new one.
    /// </summary>
    readonly List<string> Passos = new();
    /// <summary>
    /// Set before any closing path that must not fire `_cancel`, so `Close` reports a cancel at
    /// most once.
    /// </summary>
    bool _done;

    /// <summary>Tentativas restantes, mostradas no rodape.</summary>
    public static int Restam = 3;

    /// <summary>
    /// `DlgW` by `DlgH` is the area the background art is scaled into. `PanelW` is the width of the
    /// right-hand keypad column.
    /// </summary>
    const float DlgW = 540, DlgH = 320, PanelW = 236;
    /// <summary>
    /// Process-wide cache of the darkened art, filled by the first `FundoEscuro` call and reused by
    /// every later dialog.
    /// </summary>
    static Texture2D _darken;

    static readonly Color Fundo = new Color(0.105f, 0.115f, 0.145f);
    static readonly Color FundoPainel = new Color(0.105f, 0.115f, 0.145f, 0.9f);
    static readonly Color Border = new Color(0.3f, 0.36f, 0.48f);
    static readonly Color FillNum = new Color(0.165f, 0.18f, 0.225f);
    static readonly Color BorderNum = new Color(0.31f, 0.36f, 0.46f);
    static readonly Color FtxPri = new Color(0.42f, 0.62f, 1f);
    static readonly Color Cep = new Color(0.56f, 0.72f, 1f);
    static readonly Color FtxL = new Color(0.9f, 0.91f, 0.94f);
    static readonly Color FtxSec = new Color(0.6f, 0.63f, 0.7f);
    static readonly Color Rojo = new Color(1f, 0.54f, 0.5f);
    static readonly Color Verde = new Color(0.23f, 0.71f, 0.42f);
    static readonly Color BtnPri = new Color(0.24f, 0.4f, 0.76f);
    static readonly Color Knob = new Color(0.2f, 0.22f, 0.28f);

    /// <summary>
    /// Digitar needs 1 entry, Criar needs 2 (new, confirm) and Trocar needs 3 (current, new,
    /// confirm).
    /// </summary>
    int NumSteps => _modo switch { Modo.Digitar => 1, Modo.Criar => 2, _ => 3 };

    public static PinDialog Pedir(Node parent, string message, string erro, Action<string> ok, Action cancel = null)
        => Abrir(parent, new PinDialog { Title = Lang.T("PIN da conta"), _modo = Modo.Digitar,
            _message = message, _erroInicial = erro, _ok = ok, _cancel = cancel });
    public static PinDialog Criar(Node parent, string message, string erro, Action<string> ok, Action cancel = null)
        => Abrir(parent, new PinDialog { Title = Lang.T("Criar PIN"), _modo = Modo.Criar,
            _message = message, _erroInicial = erro, _ok = ok, _cancel = cancel });
    public static PinDialog Trocar(Node parent, string titulo, string message, string erro,
        Action<string, string> ok, Action cancel = null)
        => Abrir(parent, new PinDialog { Title = titulo ?? Lang.T("Trocar PIN"), _modo = Modo.Trocar,
            _message = message, _erroInicial = erro, _trocado = ok, _cancel = cancel });

    /// <summary>
    /// `confirmTwice` selects the two-step create flow, which also enforces `MotivoInvalido`.
    /// Otherwise a single entry is asked. The caller's title replaces the default set by the
    /// opener.
    /// </summary>
    public static PinDialog Ask(Node parent, string title, string message, bool confirmTwice,
        Action<string> ok, Action cancel = null)
    {
        var d = confirmTwice ? Criar(parent, message, null, ok, cancel)
                             : Pedir(parent, message, null, ok, cancel);
        d.Title = title;
        return d;
    }

    /// <summary>
    /// The window is parented before `Build`, so building, measuring the view and opening happen
    /// with the dialog already under `parent`.
    /// </summary>
    static PinDialog Abrir(Node parent, PinDialog dlg)
    {
        dlg.V3 = true;
        parent.AddChild(dlg);
        dlg.Build();
        return dlg;
    }

    // ---------- fundo escuro ----------

    /// <summary>No tema escuro, a arte clara 2ndpassword_bg.bmp escurece so no fundo liso
    /// (flood fill a partir das bordas); o resto da arte fica intacto.</summary>
    static Texture2D FundoEscuro(Texture2D arte)
    {
        // Returns the cached texture when one exists, whatever art is passed in.
        if (_darken != null) return _darken;
        var img = arte.GetImage();
        if (img == null) return arte;
        // Works on a copy, so the source texture's image is left unchanged. Decompressing and
        // converting to RGBA8 makes per-pixel reads and writes possible.
        img = (Image)img.Duplicate();
        if (img.IsCompressed()) img.Decompress();
        img.Convert(Image.Format.Rgba8);
        int w = img.GetWidth(), h = img.GetHeight();
        var seen = new bool[w * h];
        var queue = new Queue<int>();

        // Marks and enqueues a pixel only once, and only if it looks like background. This stops
        // the fill at frames and drawings.
        void Push(int x, int y)
        {
            int i = y * w + x;
            if (seen[i] || !IsBg(img.GetPixel(x, y))) return;
            seen[i] = true;
            queue.Enqueue(i);
        }
        // Seeds the fill from all four edges. Light areas enclosed by artwork are never reached
        // and keep their colour.
        for (int x = 0; x < w; x++) { Push(x, 0); Push(x, h - 1); }
        for (int y = 0; y < h; y++) { Push(0, y); Push(w - 1, y); }
        // Breadth-first fill over the four neighbours; `i` encodes a pixel as `y * w + x`.
        while (queue.Count > 0)
        {
            int i = queue.Dequeue(), x = i % w, y = i / w;
            if (x > 0) Push(x - 1, y);
            if (x < w - 1) Push(x + 1, y);
            if (y > 0) Push(x, y - 1);
            if (y < h - 1) Push(x, y + 1);
        }

        var to = new Color(0.105f, 0.115f, 0.145f);
        for (int y = 0; y < h; y++)
        {
            for (int x = 0; x < w; x++)
            {
                if (!seen[y * w + x]) continue;
                var c = img.GetPixel(x, y);
                float gray = (c.R * 0.299f + c.G * 0.587f + c.B * 0.114f);
                // Maps brightness onto the dark fill colour: pure white (gray 1) becomes exactly
                // `to`, and a pixel with gray 0.8 gets R = 0.105 + 0.2 * 0.25 = 0.155. Shading in
                // the art shows as a faint lift, and alpha is kept.
                img.SetPixel(x, y, new Color(to.R + (1 - gray) * 0.25f, to.G + (1 - gray) * 0.25f, to.B + (1 - gray) * 0.3f, c.A));
            }
        }
        _darken = ImageTexture.CreateFromImage(img);
        return _darken;
    }

    /// <summary>Fundo claro da arte (branco ou azulado); moldura e desenhos ficam de fora.</summary>
    static bool IsBg(Color c)
    {
        float gray = c.R * 0.299f + c.G * 0.587f + c.B * 0.114f;
        float chroma = Mathf.Max(c.R, Mathf.Max(c.G, c.B)) - Mathf.Min(c.R, Mathf.Min(c.G, c.B));
        // Needs luminance above 0.72 and blue at least red minus 0.02. It must also be near-grey
        // (chroma under 0.14) or a green-leaning tint with chroma under 0.6. White (1,1,1) passes
        // with chroma 0. Pale yellow (1,1,0.6) fails because its blue is below red.
        return gray > 0.72f && c.B >= c.R - 0.02f && (chroma < 0.14f || c.G >= c.R && chroma < 0.6f);
    }

    // ---------- construcao ----------

    void Build()
    {
        float w = 540 + 16; // largura da arte + 8px de margem de cada lado
        const float caption = 34;
        // With `w` = 556 the window is 556 by 34 + 320 + 104 = 458. The caption strip above y = 26
        // is left to the window frame.
        Size = new Vector2(w, caption + DlgH + 104);

        // painel da caixa inteira (area cliente)
        var back = new Panel { Position = new Vector2(0, 26), Size = new Vector2(w, Size.Y - 26), MouseFilter = MouseFilterEnum.Ignore };
        back.AddThemeStyleboxOverride("panel", new StyleBoxFlat { BgColor = Fundo });
        AddChild(back);

        var bgTex = Classico.Tex("basic_interface/2ndpassword_bg.bmp");
        // The flood-fill darkening runs only under the dark theme. If the art is missing, the
        // dialog is built without it.
        if (bgTex != null && UiTheme.Escuro) bgTex = FundoEscuro(bgTex);
        if (bgTex != null)
            AddChild(new TextureRect { Texture = bgTex, Position = new Vector2(8, caption), Size = new Vector2(DlgW, DlgH),
                ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize, StretchMode = TextureRect.StretchModeEnum.Scale,
                MouseFilter = MouseFilterEnum.Ignore });

        // -------- coluna direita: caixa escura com passo, bolinhas e teclado --------
        float PX = 300, PY0 = caption + 12, PH = 296;
        var panel = new Panel { Position = new Vector2(PX, PY0), Size = new Vector2(PanelW, PH), MouseFilter = MouseFilterEnum.Ignore };
        panel.AddThemeStyleboxOverride("panel", EstiloV3.Caixa(FundoPainel, Border, 1, 12));
        AddChild(panel);

        // passo + subtitulo
        _passo = Rotulo(10, Cep, 900);
        _passo.Position = new Vector2(PX, PY0 + 12);
        _passo.Size = new Vector2(PanelW, 14);
        _titulo = Rotulo(14, FtxL, 900);
        _titulo.Position = new Vector2(PX + 8, PY0 + 30);
        _titulo.Size = new Vector2(PanelW - 16, 18);

        // bolinhas
        _bolinhas = new DotsW(this) { Position = new Vector2(PX, PY0 + 56), Size = new Vector2(PanelW, 22), MouseFilter = MouseFilterEnum.Ignore };
        AddChild(_bolinhas);

        // teclado 3x4: 0-9 em ordem embaralhada a cada abertura (C e apagar ficam fixos)
        var nums = new[]
        {
            1, 2, 3, 4, 5, 6, 7, 8, 9, 0,
        }.OrderBy(_ => Random.Shared.Next()).ToArray();
        float kx0 = PX + 19, ky0 = PY0 + 90;
        // Twelve slots in a 3-wide grid: slots 0-8 take `nums[0..8]`, slot 9 is clear, slot 10
        // takes `nums[9]` and slot 11 is backspace. For example, slot 10 lands at column 1, row 3,
        // which is (`kx0` + 68, `ky0` + 132).
        for (int i = 0; i < 12; i++)
        {
            string label; Action act; var fill = FillNum; var textc = FtxL;
            // `d` is copied into a loop-local variable so each lambda captures its own digit.
            if (i < 9) { int d = nums[i]; label = d.ToString(); act = () => Press(d); }
            else if (i == 9) { label = "C"; act = () => Limpar(); fill = new Color(0.23f, 0.14f, 0.16f); textc = Rojo; }
            else if (i == 10) { int d = nums[9]; label = d.ToString(); act = () => Press(d); }
            else { label = "←"; act = () => Back(); fill = new Color(0.18f, 0.2f, 0.26f); textc = Cep; }
            var key = Boton(label, fill, BorderNum, textc, 17, act);
            key.Position = new Vector2(kx0 + (i % 3) * 68, ky0 + (i / 3) * 44);
            key.Size = new Vector2(62, 38);
            AddChild(key);
        }

        // rodape: tentativas (so no login) + mensagem/erro
        float fy = caption + 320 + 8;
        // Only the single-entry login mode shows the attempts indicator.
        _tentativas = new TentativasW { Position = new Vector2(16, fy + 6), Size = new Vector2(150, 18),
            MouseFilter = MouseFilterEnum.Ignore, Visible = _modo == Modo.Digitar };
        AddChild(_tentativas);
        // Com o chip de tentativas, o texto comeca depois dele; sem ele, ocupa o lado todo.
        float offX = _modo == Modo.Digitar ? 170 : 16;
        _info = Rotulo(11, FtxSec, 700);
        _info.Position = new Vector2(offX, fy);
        _info.Size = new Vector2(w - offX - 16, 30);
        _info.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        _info.VerticalAlignment = VerticalAlignment.Center;
        _erro = Rotulo(12, Rojo, 800);
        // The error label shares the info label's box; `SetErro` shows one or the other.
        _erro.Position = _info.Position; _erro.Size = _info.Size;
        _erro.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        _erro.VerticalAlignment = VerticalAlignment.Center;

        // botoes do rodape
        float by = Size.Y - 52;
        var cancel = Boton(Lang.T(_modo == Modo.Criar ? "Agora nao" : "Cancelar"), Knob, Border, FtxL, 13, Close);
        cancel.Position = new Vector2(16, by);
        // Splits the width into one third and two thirds with a 10px gap. With `w` = 556: cancel
        // is 171.3 wide at x 16, ok is 342.7 wide at x 197.3, and ok ends at 540, mirroring the
        // 16px left margin.
        cancel.Size = new Vector2((w - 42) / 3f, 40);
        AddChild(cancel);
        var ok = Boton(Lang.T(_modo == Modo.Digitar ? "Entrar" : "Continuar"), BtnPri, FtxPri, Colors.White, 13, Confirm);
        ok.Position = new Vector2(16 + (w - 42) / 3f + 10, by);
        ok.Size = new Vector2((w - 42) * 2f / 3f, 40);
        AddChild(ok);

        // Fills the step texts and the initial error before the window is shown.
        MostrarPasso();
        SetErro(_erroInicial);

        // centraliza na tela
        var view = UiTheme.ViewSize(this);
        Open(new Vector2((view.X - Size.X) / 2, (view.Y - Size.Y) / 2));
    }

    Label Rotulo(int tam, Color cor, int peso)
    {
        var lb = ThemedWindow.MakeLabel("", tam, true, cor);
        lb.AddThemeFontOverride("font", EstiloV3.F(peso));
        lb.HorizontalAlignment = HorizontalAlignment.Center;
        // Texts are already passed through `Lang`, so Godot's own translation is turned off for
        // these labels.
        lb.AutoTranslateMode = AutoTranslateModeEnum.Disabled;
        lb.MouseFilter = MouseFilterEnum.Ignore;
        AddChild(lb);
        return lb;
    }

    static Button Boton(string text, Color fill, Color border, Color textc, int fontSize, Action act)
    {
        // Keys never take focus, so Enter, digits and Escape reach `_UnhandledKeyInput` instead of
        // pressing a focused button.
        var b = new Button { Text = text, FocusMode = FocusModeEnum.None, MouseDefaultCursorShape = CursorShape.PointingHand };
        b.AddThemeStyleboxOverride("normal", Caja(fill, border));
        b.AddThemeStyleboxOverride("hover", Caja(fill.Lightened(0.12f), FtxPri));
        b.AddThemeStyleboxOverride("pressed", Caja(fill.Darkened(0.15f), FtxPri));
        b.AddThemeStyleboxOverride("focus", new StyleBoxEmpty());
        b.AddThemeFontOverride("font", EstiloV3.F(900));
        b.AddThemeFontSizeOverride("font_size", fontSize);
        foreach (var c in new[] { "font_color", "font_hover_color", "font_pressed_color" })
            b.AddThemeColorOverride(c, textc);
        // Plays the click sound before running the key's action.
        b.Pressed += () => { SoundManager.PlayButton(); act(); };
        return b;
    }

    static StyleBoxFlat Caja(Color fill, Color border)
    {
        var sb = EstiloV3.Caixa(fill, border, 1, 8);
        sb.ContentMarginLeft = sb.ContentMarginRight = 6;
        return sb;
    }

    void MostrarPasso()
    {
        int n = Passos.Count;
        // Step numbers are 1-based, e.g. "PASSO 2 DE 3" while the new PIN is typed in change mode.
        // Login mode shows a fixed heading instead.
        _passo.Text = NumSteps > 1 ? Lang.F("PASSO {0} DE {1}", n + 1, NumSteps) : Lang.T("PIN DA CONTA");
        // The fallback arm covers the confirm steps (Criar at 1, Trocar at 2). The caller's
        // `_message` is shown only on the first step.
        _titulo.Text = _modo switch
        {
            Modo.Criar when n == 0 => Lang.T("Crie um PIN de 4 numeros"),
            Modo.Trocar when n == 0 => Lang.T("Digite o PIN atual"),
            Modo.Trocar when n == 1 => Lang.T("Digite o PIN novo"),
            Modo.Digitar => Lang.T("Digite o seu PIN"),
            _ => Lang.T("Digite o PIN de novo"),
        };
        _info.Text = _modo switch
        {
            Modo.Criar when n == 0 => _message ?? Lang.T("Crie um PIN de 4 numeros para proteger a sua conta."),
            Modo.Trocar when n == 0 => _message ?? Lang.T("Digite o PIN atual."),
            Modo.Trocar when n == 1 => Lang.T("O teclado muda de ordem toda vez que abre. Nao use 1111 nem 1234."),
            Modo.Digitar => _message ?? Lang.T("Digite o PIN da sua conta."),
            _ => Lang.T("Digite o novo PIN de novo para confirmar."),
        };
        // Every step starts with an empty buffer, including after a mismatch sends the user back.
        _pin = "";
        UpdateDots();
    }

    /// <summary>
    /// `_info` is visible only while the error is empty, so clearing the error brings the hint
    /// back.
    /// </summary>
    void SetErro(string t) { _erro.Text = t ?? ""; _info.Visible = string.IsNullOrEmpty(_erro.Text); }

    // ---------- teclado ----------

    void Press(int d)
    {
        // Digits past the fourth are ignored rather than shifting the buffer.
        if (_pin.Length >= Len) return;
        _pin += (char)('0' + d);
        UpdateDots();
    }
    void Back() { if (_pin.Length > 0) _pin = _pin[..^1]; UpdateDots(); }
    void Limpar() { _pin = ""; UpdateDots(); }
    /// <summary>
    /// Redraws the attempts widget too, since both read dialog state in `_Draw`. The null checks
    /// cover calls made before `Build` creates them.
    /// </summary>
    void UpdateDots() { _bolinhas?.QueueRedraw(); _tentativas?.QueueRedraw(); }

    public override void _UnhandledKeyInput(InputEvent e)
    {
        if (!Visible || e is not InputEventKey k || !k.Pressed) return;
        // Top-row and numeric-pad digits both map to 0-9 by their offset from the zero key.
        if (k.Keycode >= Key.Key0 && k.Keycode <= Key.Key9) Press((int)k.Keycode - (int)Key.Key0);
        else if (k.Keycode >= Key.Kp0 && k.Keycode <= Key.Kp9) Press((int)k.Keycode - (int)Key.Kp0);
        else if (k.Keycode == Key.Backspace) Back();
        else if (k.Keycode == Key.Enter || k.Keycode == Key.KpEnter) Confirm();
        else if (k.Keycode == Key.Escape) Close();
        else return;
        GetViewport().SetInputAsHandled();
    }

    /// <summary>Motivo pelo qual o PIN nao pode ser usado, ou null: 4 digitos, nem repetidos nem em sequencia.</summary>
    public static string MotivoInvalido(string pin)
    {
        // Returns a message for the first broken rule, or null when the PIN is acceptable. The
        // length and digits-only checks come first, so the later arithmetic sees only four digits.
        if (pin.Length != Len || pin.Any(c => c < '0' || c > '9')) return Lang.T("O PIN precisa ter 4 numeros.");
        if (pin.All(c => c == pin[0])) return Lang.T("PIN nao permitido: nao use o mesmo numero repetido (ex.: 1111).");
        // Steps wrap modulo 10, so 7890 counts as ascending. Adding 9 is subtracting 1, so 1098
        // counts as descending. A single break, as in 1235, clears that flag.
        bool up = true, down = true;
        for (int i = 1; i < Len; i++)
        {
            int prev = pin[i - 1] - '0', cur = pin[i] - '0';
            if (cur != (prev + 1) % 10) up = false;
            if (cur != (prev + 9) % 10) down = false;
        }
        if (up || down) return Lang.T("PIN nao permitido: nao use numeros em sequencia (ex.: 1234 ou 4321).");
        return null;
    }

    void Confirm()
    {
        if (_pin.Length != Len) { SetErro(Lang.T("Digite os 4 numeros.")); return; }
        int n = Passos.Count;
        // A new PIN is being chosen on Criar step 0 and Trocar step 1. Only those entries go
        // through the PIN rules, and the current PIN in Trocar step 0 is not checked.
        bool escolha = (_modo == Modo.Criar && n == 0) || (_modo == Modo.Trocar && n == 1);
        if (escolha)
        {
            var bad = MotivoInvalido(_pin);
            if (bad != null) { SetErro(bad); _pin = ""; UpdateDots(); return; }
        }
        // `Passos[0]` is the current PIN typed in step 0.
        if (escolha && _modo == Modo.Trocar && _pin == Passos[0])
        { SetErro(Lang.T("O novo PIN precisa ser diferente do atual.")); _pin = ""; UpdateDots(); return; }
        // Confirm steps compare against the entry just before them. On mismatch that entry is
        // dropped, so the user chooses the new PIN again rather than only retyping the
        // confirmation.
        if ((_modo == Modo.Criar && n == 1) || (_modo == Modo.Trocar && n == 2))
        {
            if (_pin != Passos[^1])
            {
                Passos.RemoveAt(Passos.Count - 1);
                SetErro(Lang.T("Os PINs nao conferem. Digite o novo PIN de novo."));
                // Runs after `SetErro`, so the mismatch message stays visible while the step texts
                // reset.
                MostrarPasso();
                return;
            }
        }
        // Not yet the last step: keep the entry and advance. `SetErro("")` brings the hint back.
        if (n + 1 < NumSteps)
        {
            Passos.Add(_pin);
            SetErro("");
            MostrarPasso();
            return;
        }
        // Marked done before `Close`, so the cancel callback is skipped. Change mode reports old
        // and new PINs; the other modes report only the final PIN.
        _done = true;
        if (_modo == Modo.Trocar) _trocado?.Invoke(Passos[0], _pin);
        else _ok?.Invoke(_pin);
        Close();
    }

    public override void Close()
    {
        // Reached by the cancel button, Escape, or a direct close; each fires `_cancel` only if
        // nothing has finished the dialog yet. The window is then freed, so it cannot be reopened.
        if (!_done) { _done = true; _cancel?.Invoke(); }
        base.Close();
        QueueFree();
    }

    /// <summary>Fecha sem chamar o cancelamento.</summary>
    public void Descartar()
    {
        _done = true;
        Close();
    }

    /// <summary>Cifra o PIN para o servidor: a seed embaralha os digitos 0-9 e cada digito
    /// do PIN vai como a posicao que ocupa nessa ordem (nao pelo valor).</summary>
    public static byte[] Encrypt(uint seed, string pin)
    {
        // Shuffles 0-9 with a seed-driven sequence. Each step updates `seed` with unsigned 32-bit
        // wraparound and swaps slot `i` with a slot `j` in 0..i. The same seed always gives the
        // same order.
        var numbers = Enumerable.Range(0, 10).ToArray();
        for (int i = 1; i < 10; i++)
        {
            seed = 0x00881234u + seed * 0x00003498u;
            int j = (int)(seed % (uint)(i + 1));
            if (i != j) (numbers[i], numbers[j]) = (numbers[j], numbers[i]);
        }
        var buf = new byte[Len];
        for (int i = 0; i < Len; i++)
            buf[i] = (byte)('0' + Array.IndexOf(numbers, pin[i] - '0'));
        return buf;
    }

    // ---------- bolinhas / tentativas ----------

    Control _bolinhas, _tentativas;
    Label _titulo;

    /// <summary>4 bolinhas, acesas conforme os digitos digitados.</summary>
    sealed partial class DotsW : Control
    {
        readonly PinDialog _d;
        public DotsW(PinDialog d) { _d = d; }
        public override void _Draw()
        {
            // Centres four 9px-radius dots spaced 28px apart, a span of 3 * 28 + 18 = 102. With a
            // width of 236, `x0` = 67 + 9 = 76, giving centres at 76, 104, 132 and 160.
            float x0 = (Size.X - (4 - 1) * 28 - 2 * 9f) / 2 + 9f, y = Size.Y / 2;
            for (int i = 0; i < 4; i++)
            {
                var c = new Vector2(x0 + i * 28, y);
                // A dot is lit for each digit in the owning dialog's current buffer.
                bool on = i < _d._pin.Length;
                DrawCircle(c, 9f, on ? new Color(0.42f, 0.62f, 1) : new Color(0.075f, 0.08f, 0.1f));
                DrawArc(c, 8f, 0, Mathf.Tau, 24, on ? new Color(0.56f, 0.72f, 1) : new Color(0.31f, 0.36f, 0.46f), 2, true);
            }
        }
    }

    sealed partial class TentativasW : Control
    {
        public override void _Draw()
        {
            // Reads the shared static `Restam`, clamped to 0-3. Whatever sets it must also redraw
            // this widget to refresh it.
            int n = Math.Clamp(Restam, 0, 3);
            var verde = new Color(0.23f, 0.71f, 0.42f);
            for (int i = 0; i < 3; i++)
                DrawCircle(new Vector2(5 + i * 13, Size.Y / 2), 4.5f, i < n ? verde : new Color(0.31f, 0.36f, 0.46f));
            // One remaining attempt switches to the warning text and the red colour.
            string s = n == 1 ? Lang.T("Ultima tentativa!") : Lang.F("{0} tentativas", n);
            DrawString(EstiloV3.F(800), new Vector2(44, Size.Y / 2 + 4), s, default, -1, 11,
                n == 1 ? new Color(1, 0.54f, 0.5f) : new Color(0.6f, 0.63f, 0.7f));
        }
    }
}
