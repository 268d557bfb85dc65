/*
 * Opens a window with plain, scrollable, selectable text under the HUD root. The static _atual
 * keeps at most one of these windows open: a new call closes the previous one. Close frees the
 * window, and Escape triggers it.
 */
using Godot;
using EvneVik.Core;

namespace EvneVik.UI;

public partial class LivroWindow : ThemedWindow
{
    const float W = 460, H = 440;
    static LivroWindow _atual;

    public static void Mostrar(string titulo, string texto)
    {
        var root = Hud.Instance?.GetNode<Control>("HudRoot");
        // Without a Hud instance, nothing is shown.
        if (root == null) return;
        if (_atual != null && GodotObject.IsInstanceValid(_atual)) _atual.Close();

        // An empty or null title falls back to the translated "Livro".
        var w = new LivroWindow { Title = string.IsNullOrEmpty(titulo) ? EvneVik.Core.Lang.T("Livro") : titulo, Hint = "Esc" };
        _atual = w;
        root.AddChild(w);
        w.Size = new Vector2(W, H);

        var lbl = new RichTextLabel
        {
            Position = new Vector2(16, 38), Size = new Vector2(W - 32, H - 54),
            BbcodeEnabled = false, ScrollActive = true, SelectionEnabled = true,
            Text = texto.Replace("\r", ""),
        };
        lbl.AddThemeFontOverride("normal_font", HudStyle.Font);
        lbl.AddThemeFontSizeOverride("normal_font_size", 13);
        lbl.AddThemeColorOverride("default_color", UiTheme.Text);
        w.AddChild(lbl);

        w.Open();
    }

    public override void Close()
    {
        // A hidden window returns early, so a repeated Close doesn't free it twice.
        if (!Visible) return;
        base.Close();
        // The slot is cleared only if it still points at this window.
        if (_atual == this) _atual = null;
        QueueFree();
    }

    public override void _UnhandledKeyInput(InputEvent e)
    {
        if (!Visible) return;
        // Marking the key as handled stops Escape from reaching other handlers.
        if (e is InputEventKey k && k.Pressed && k.Keycode == Key.Escape)
        { Close(); GetViewport().SetInputAsHandled(); }
    }
}
