/*
 * Builds a popup showing a monster's stats from a byte payload. Fixed offsets give level, size,
 * HP, defense, race, magic defense and element, and bytes 20 to 28 give nine per-element damage
 * percentages. Mostrar closes any window held in the static field, attaches the new one under the
 * HUD root, and lays out an optional sprite preview, the name, a stat column and a 3x3 resistance
 * grid before sizing and opening it. Close frees the node and clears the static reference only if
 * it still points at itself. Escape also routes to Close.
 */
using System.Globalization;
using Godot;
using EvneVik.Core;
using EvneVik.Data;

namespace EvneVik.UI;

/// <summary>
/// Sentir: raca/elemento/tamanho + resistencia a cada elemento. Cada %
/// quando difere de 100 tem uma cor: vulneravel (&gt;100) vermelho,
/// resistente (&lt;100) azul.
/// </summary>
public partial class SentirWindow : ThemedWindow
{
    private static readonly string[] Tamanhos = { "Pequeno", "Medio", "Grande" };
    private static readonly string[] Racas = { "Amorfo", "Morto-vivo", "Bruto", "Planta", "Inseto", "Peixe", "Demonio", "Humanoide", "Anjo", "Dragao" };
    private static readonly string[] Elementos = { "Neutro", "Agua", "Terra", "Fogo", "Vento", "Veneno", "Sagrado", "Sombrio", "Fantasma", "Maldito" };
    private static readonly Color[] Tintas = {
        new Color(0.75f, 0.75f, 0.75f), new Color(0.35f, 0.62f, 1f), new Color(0.72f, 0.52f, 0.28f), new Color(1f, 0.42f, 0.25f), new Color(0.55f, 0.85f, 0.35f),
        new Color(0.62f, 0.38f, 0.82f), new Color(1f, 0.9f, 0.45f), new Color(0.42f, 0.32f, 0.55f), new Color(0.7f, 0.8f, 0.9f), new Color(0.45f, 0.5f, 0.42f)
    };
    /// <summary>
    /// Maps a code to its translated name, or falls back to the raw number when out of range. For
    /// example, race 12 shows "12".
    /// </summary>
    private static string De(string[] lista, int i) => i >= 0 && i < lista.Length ? Lang.T(lista[i]) : i.ToString();

    /// <summary>Abre a janela; se ja houver uma aberta, ela e' fechada e substituida.</summary>
    public static void Mostrar(byte[] d)
    {
        // Stops when the HUD root is missing or the payload is shorter than 29 bytes, since the
        // last resistance byte sits at offset 28.
        if (Hud.Instance?.GetNode<Control>("HudRoot") is not { } raiz || d.Length < 29) return;
        if (aberta != null && GodotObject.IsInstanceValid(aberta))
            aberta.Close();
        // Bytes 0 and 1 are not read here. The job value is the monster id used for the sprite
        // lookup and the fallback name.
        int job = System.BitConverter.ToUInt16(d, 2), nivel = System.BitConverter.ToUInt16(d, 4), tamanho = System.BitConverter.ToUInt16(d, 6), hp = System.BitConverter.ToInt32(d, 8), defesa = System.BitConverter.ToInt16(d, 12), raca = System.BitConverter.ToUInt16(d, 14), mdef = System.BitConverter.ToInt16(d, 16), elemento = System.BitConverter.ToUInt16(d, 18);
        // Layout pedido: sprite anexada a esquerda da janela e textos a direita.
        var w = new SentirWindow { Title = Lang.T("Sentir"), Hint = "Esc" };
        aberta = w;
        raiz.AddChild(w);
        float ay = 38, ax;
        string nm = ClientData.JobSpriteName(job);
        // An empty name or a .gr2 model name gets a generic label. Otherwise underscores become
        // spaces and the name is title-cased, so "FOO_BAR" becomes "Foo Bar".
        nm = string.IsNullOrEmpty(nm) || nm.EndsWith(".gr2", System.StringComparison.OrdinalIgnoreCase) ? Lang.F("Monstro {0}", job) : CultureInfo.InvariantCulture.TextInfo.ToTitleCase(nm.Replace('_', ' ').ToLowerInvariant());
        string sp = ClientData.JobSpriteName(job);
        bool comSprite = !string.IsNullOrEmpty(sp) && !sp.EndsWith(".gr2", System.StringComparison.OrdinalIgnoreCase);
        // ax moves the text column right by the sprite width, and Size below adds the same amount
        // to the window width.
        ax = comSprite ? LarguraSprite : 0;
        if (comSprite)
        {
            var moldura = new Panel { Position = new Vector2(12, ay), Size = new Vector2(122, 172) };
            moldura.AddThemeStyleboxOverride("panel", UiTheme.Flat(UiTheme.PanelInner, UiTheme.SlotBorder, radius: 6));
            w.AddChild(moldura);
            var preview = new SpritePreview { ViewSize = new Vector2I(118, 168), Position = new Vector2(14, ay + 2), MouseFilter = Control.MouseFilterEnum.Ignore, OrthoSize = 4f };
            w.AddChild(preview);
            preview.MostrarMonstro(sp);
        }
        var nome = MakeLabel(nm, 15, bold: true); nome.Position = new Vector2(14 + ax, ay); nome.Size = new Vector2(288 + 8, 22); nome.ClipText = true; w.AddChild(nome);
        ay += 28;
        F("Nivel", nivel.ToString());
        F("HP", hp.ToString("N0"));
        F("Tamanho", De(Tamanhos, tamanho));
        F("Raca", De(Racas, raca));
        // The element code carries a level: the base element is code % 20 and the level is code /
        // 20. For example, 43 gives index 3 ("Fogo") followed by " 2", while codes below 20 show
        // no level.
        F("Elemento", De(Elementos, elemento % 20) + (elemento >= 20 ? " " + (elemento / 20).ToString() : ""), colour: UiTheme.OrangeLight);
        F("Defesa", defesa.ToString());
        F("Defesa magica", mdef.ToString());
        ay += 6;
        var sub = MakeLabel(Lang.T("Dano recebido por elemento"), 11, bold: true, color: UiTheme.TextDim);
        sub.Position = new Vector2(14, ay);
        w.AddChild(sub);
        ay += 20;
        // Draws elements 1 to 9 and skips Neutro, so i + 1 keeps the names and Tintas aligned. For
        // i = 4 the box lands in column 1, row 1, at x = 14 + ax/2 + 100 and y = ay + 24.
        for (int i = 0; i < 9 && 20 + i < d.Length; i++)
        {
            int r = d[20 + i];
            float x = 14 + ax / 2 + i % 3 * 100, y = ay + i / 3 * 24;
            var box = new Panel { Position = new Vector2(x, y), Size = new Vector2(96, 21) };
            box.AddThemeStyleboxOverride("panel", UiTheme.Flat(UiTheme.PanelInner, Tintas[i + 1], radius: 4));
            w.AddChild(box);
            var el = MakeLabel(De(Elementos, i + 1), 10);
            el.Position = new Vector2(6, 3); el.Size = new Vector2(50, 15); el.ClipText = true;
            box.AddChild(el);
            // Exactly 100 uses the default text colour.
            var pct = MakeLabel(r + "%", 11, bold: true, color: r > 100 ? new Color(0.85f, 0.25f, 0.2f) : r < 100 ? new Color(0.2f, 0.45f, 0.85f) : UiTheme.Text);
            pct.Position = new Vector2(54, 2); pct.Size = new Vector2(36, 16);
            pct.HorizontalAlignment = HorizontalAlignment.Right;
            box.AddChild(pct);
        }
        // Leaves room for the three grid rows of 24 plus a bottom margin.
        ay += 80;
        w.Size = new Vector2(LarguraBase + ax, ay);
        w.Open();

        // Captures w, ax and ay. Each call places a label/value pair at the current ay and
        // advances it by 21, so the call order sets the row order.
        void F(string rotulo, string valor, Color? colour = null)
        {
            var rot = MakeLabel(Lang.T(rotulo), 12, bold: false, color: UiTheme.TextDim);
            rot.Position = new Vector2(14 + ax, ay);
            w.AddChild(rot);
            var val = MakeLabel(valor, 12, bold: true, color: colour);
            val.Position = new Vector2(130 + ax, ay); val.Size = new Vector2(180, 18); val.ClipText = true;
            w.AddChild(val);
            ay += 21;
        }
    }

    public override void Close()
    {
        // Makes a repeated Close a no-op.
        if (!Visible) return;
        base.Close();
        // The identity check keeps a closing window from clearing the reference to a newer one.
        if (aberta == this) aberta = null;
        QueueFree();
    }

    /// <summary>Janela aberta no momento; uma nova resposta fecha a anterior antes de abrir outra.</summary>
    static SentirWindow aberta;
    const float LarguraBase = 324f;
    const float LarguraSprite = 132f;

    public override void _UnhandledKeyInput(InputEvent e)
    {
        if (!Visible) return;
        if (e is InputEventKey k && k.Pressed && k.Keycode == Key.Escape)
        {
            Close();
            // Marks Escape as consumed so other handlers do not react to it as well.
            GetViewport().SetInputAsHandled();
        }
    }
}
