/*
 * Holds ten shortcut phrases in one static array shared by every window instance and by the static
 * Frase lookup. The array is read from the config file once, on the first call to Frase or _Ready,
 * and later calls reuse it. _Ready builds one label and text field per row, and every edit writes
 * all ten phrases back to the file. Row index i maps to key digit (i + 1) % 10, so rows 0..8 are
 * Alt+1..Alt+9 and row 9 is Alt+0.
 */
using Godot;
using EvneVik;

namespace EvneVik.UI;

/// <summary>
/// Editor das frases de atalho (Alt+1…Alt+0), gravadas em user://atalhos.cfg.
/// </summary>
public partial class AtalhosWindow : ThemedWindow
{
    private const float _Ancho = 380f;
    private const float _Pad = 14f;
    private const float _AltoLin = 30f;
    private const int _Linhas = 10;
    private const string _Arquivo = "user://atalhos.cfg";

    private readonly LineEdit[] _campos = new LineEdit[_Linhas];
    /// <summary>
    /// Static so Frase can answer without a window instance; entries stay null until loaded and are
    /// read as "".
    /// </summary>
    private static readonly string[] _frases = new string[_Linhas];
    /// <summary>
    /// Set before loading, so a missing or unreadable file is not retried and the phrases stay
    /// empty.
    /// </summary>
    private static bool _carregado;

    /// <summary>Frase da posição informada (0..9); "" se vazia.</summary>
    public static string Frase(int posicao)
    {
        Ler();
        // Out-of-range positions return "" instead of throwing.
        if (posicao < 0 || posicao >= _Linhas) return "";
        return _frases[posicao] ?? "";
    }

    static void Ler()
    {
        if (_carregado) return;
        _carregado = true;
        ConfigFile cfg = new ConfigFile();
        if (cfg.Load(_Arquivo) != Error.Ok) return;
        for (int i = 0; i < _Linhas; i++)
        {
            // Maps indices to keyboard order: i = 0 gives "alt1", i = 8 gives "alt9", i = 9 gives
            // "alt0".
            int tecla = (i + 1) % 10;
            _frases[i] = (string)cfg.GetValue("atalhos", "alt" + tecla, "");
        }
    }

    static void Gravar()
    {
        // A fresh ConfigFile is filled with all ten keys, so the saved file is rebuilt from the
        // array each time.
        ConfigFile cfg = new ConfigFile();
        for (int i = 0; i < _Linhas; i++)
        {
            int tecla = (i + 1) % 10;
            cfg.SetValue("atalhos", "alt" + tecla, _frases[i] ?? "");
        }
        cfg.Save(_Arquivo);
    }

    public override void _Ready()
    {
        base._Ready();
        Title = "Atalhos de frase";
        Hint = "Alt+M";
        // Height = 60 header + 10 rows × 30 + 16 bottom margin = 376.
        Size = new Vector2(_Ancho, 60f + _Linhas * _AltoLin + 16f);
        Ler();
        for (int i = 0; i < _Linhas; i++)
        {
            // Per-iteration copy of i, so each TextChanged handler writes its own slot.
            int pos = i;
            int tecla = (i + 1) % 10;
            var etiqueta = new Label
            {
                Text = "Alt+" + tecla,
                Position = new Vector2(_Pad, 60f + i * _AltoLin + 3f),
                Size = new Vector2(50f, 22f),
            };
            etiqueta.AddThemeFontOverride("font", HudStyle.Bold);
            etiqueta.AddThemeFontSizeOverride("font_size", 12);
            etiqueta.AddThemeColorOverride("font_color", UiTheme.OrangeLight);
            AddChild(etiqueta);
            var campo = new LineEdit
            {
                Text = _frases[i] ?? "",
                MaxLength = 120,
                Position = new Vector2(_Pad + 54f, 60f + i * _AltoLin),
                Size = new Vector2(_Ancho - _Pad * 2f - 54f, 24f),
            };
            UiTheme.StyleLineEdit(campo);
            // Each keystroke updates the shared array and saves the whole file.
            campo.TextChanged += t => { _frases[pos] = t; Gravar(); };
            // Enter only drops focus, because TextChanged has already saved the text.
            campo.TextSubmitted += _ => campo.ReleaseFocus();
            AddChild(campo);
            _campos[i] = campo;
        }
    }

    public void Toggle()
    {
        if (Visible) Close();
        else Open();
    }

    public override void _Draw()
    {
        UiTheme.Window(this, Size, Title, Hint, true);
        HudStyle.Text(this, HudStyle.Font, new Vector2(_Pad, 42f + 4f),
                      "Escreva a frase ou o comando e solte com Alt+numero.",
                      11, UiTheme.TextDim);
    }
}
