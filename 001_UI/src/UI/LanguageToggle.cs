/*
 * Draws a pill-shaped language selector showing the current language's flag and upper-cased code,
 * and opens a popup list with one row per entry in Lang.Languages. Each row forwards its code to
 * Escolher, which closes the popup and, only for a different language, switches the language,
 * saves ClientConfig and raises Changed. The pill also redraws whenever Lang.Changed fires, so it
 * stays current when the language is changed elsewhere. Bandeira is a static helper shared by the
 * pill and the rows, drawing onto whichever CanvasItem it is given.
 */
using Godot;
using EvneVik.Core;
using System;

namespace EvneVik.UI;

/// <summary>Seletor de idioma estilo pílula com bandeira e sanfona de opções.
/// Ao escolher um idioma diferente chama <see cref="Lang.SetLanguage"/>, grava em
/// <c>ClientConfig</c> e avisa <see cref="Changed"/>.</summary>
public partial class LanguageToggle : Control
{
    /// <summary>Disparado quando o idioma muda.</summary>
    public System.Action? Changed;

    private bool _hover;
    /// <summary>
    /// The open popup, or null when closed; it lives under the scene root, not under this control,
    /// so it is freed explicitly.
    /// </summary>
    private PopupPanel? _lista;

    public override void _Ready()
    {
        CustomMinimumSize = new Vector2(74f, 30f);
        Size = CustomMinimumSize;
        MouseFilter = MouseFilterEnum.Stop;
        MouseDefaultCursorShape = CursorShape.PointingHand;
        TooltipText = "Idioma / Language / Idioma";
        Lang.Changed += QueueRedraw;
    }

    public override void _ExitTree()
    {
        // Lang.Changed is a static event, so without this the event would keep calling QueueRedraw
        // on a node that has left the tree.
        Lang.Changed -= QueueRedraw;
        if (_lista != null && GodotObject.IsInstanceValid(_lista)) _lista.QueueFree();
    }

    public override void _GuiInput(InputEvent e)
    {
        if (e is InputEventMouseButton mb && mb.Pressed && mb.ButtonIndex == MouseButton.Left)
        {
            Abrir();
            AcceptEvent();
        }
    }

    public override void _Notification(int what)
    {
        if (what == NotificationMouseEnter) { _hover = true; QueueRedraw(); }
        else if (what == NotificationMouseExit) { _hover = false; QueueRedraw(); }
    }

    private void Abrir()
    {
        // A second click on the pill while the list is open only closes it, acting as a toggle.
        if (_lista != null && GodotObject.IsInstanceValid(_lista))
        {
            _lista.QueueFree();
            _lista = null;
            // Fecha a sanfona sem mudar o idioma (ex.: clicaram na pílula de novo).
            return;
        }

        _lista = new PopupPanel();
        var estilo = new StyleBoxFlat
        {
            BgColor = new Color(0.07f, 0.09f, 0.13f, 0.96f),
            BorderColor = new Color(0.55f, 0.75f, 1f),
        };
        estilo.SetBorderWidthAll(2);
        estilo.SetCornerRadiusAll(8);
        estilo.SetContentMarginAll(4);
        _lista.AddThemeStyleboxOverride("panel", estilo);

        var caixa = new VBoxContainer();
        caixa.AddThemeConstantOverride("separation", 2);
        _lista.AddChild(caixa);
        foreach (var (code, label) in Lang.Languages)
        {
            string c = code, l = label;
            caixa.AddChild(new OpcaoIdiomaUi(c, l, Escolher));
        }

        GetTree().Root.AddChild(_lista);
        // Right-aligns the 170-px-wide popup with the pill, just below it: with a width of 74 the
        // popup starts 96 px left of the pill and 2 px under its bottom edge.
        Vector2I origem = (Vector2I)GlobalPosition + new Vector2I((int)Size.X - 170, (int)Size.Y + 2);
        // Não sai pelo lado esquerdo da janela.
        if (origem.X < 4) origem.X = 4;
        _lista.Popup(new Rect2I(origem, new Vector2I(170, 0)));
    }

    private void Escolher(string code)
    {
        // The popup is closed even when the chosen language is already active, so picking the
        // current row simply dismisses the list.
        if (_lista != null && GodotObject.IsInstanceValid(_lista))
        {
            _lista.QueueFree();
            _lista = null;
        }
        // Choosing the current language returns before saving, so Changed is not raised.
        if (code == Lang.Language) return;
        // The language is set before ClientConfig.Save is called and before listeners are
        // notified.
        Lang.SetLanguage(code);
        ClientConfig.Save();
        Changed?.Invoke();
        QueueRedraw();
    }

    public override void _Draw()
    {
        // Hovering raises the background opacity from 0.72 to 0.88 and swaps the faint white
        // border for a light-blue one.
        var estilo = new StyleBoxFlat
        {
            BgColor = new Color(0.07f, 0.09f, 0.13f, _hover ? 0.88f : 0.72f),
            BorderColor = _hover ? new Color(0.55f, 0.75f, 1f) : new Color(1f, 1f, 1f, 0.28f),
            ShadowColor = new Color(0f, 0f, 0f, 0.35f),
            ShadowSize = 3,
        };
        estilo.SetBorderWidthAll(1);
        estilo.SetCornerRadiusAll(15);
        DrawStyleBox(estilo, new Rect2(Vector2.Zero, Size));

        string codigo = Lang.Language;
        // The 18x12 flag is centred vertically: with the default height of 30 its top is at y = 9.
        Bandeira(codigo, new Rect2(8f, Size.Y / 2f - 6f, 18f, 12f), 1f, this);
        DrawString(HudStyle.Bold, new Vector2(30f, Size.Y / 2f + 4.5f), codigo.ToUpperInvariant(),
            HorizontalAlignment.Left, 24f, 12, Colors.White);

        // Triângulo indicando que é um dropdown.
        float x = Size.X - 13f, y = Size.Y / 2f - 1f;
        // A downward triangle 8 px wide and 5 px tall; with a width of 74 its tip is at x = 61.
        DrawColoredPolygon(new[] { new Vector2(x - 4f, y), new Vector2(x + 4f, y), new Vector2(x, y + 5f) },
            _hover ? new Color(0.7f, 0.85f, 1f) : new Color(1f, 1f, 1f, 0.75f));
    }

    /// <summary>Bandeira do país mostrada no seletor (e nas linhas da lista) —
    /// desenhada no <c>CanvasItem</c> passado, fina o bastante pra 18x12 px.</summary>
    private static void Bandeira(string code, Rect2 r, float alfa, CanvasItem onde)
    {
        // Any code other than "pt" or "es" falls to the default branch and draws the third flag.
        switch (code)
        {
            case "pt": // Brasil
                // A full green field, then a yellow diamond inset 1.5 px vertically and 2 px
                // horizontally, then a blue disc of radius 2.6 at the centre.
                Listra(0f, r.Size.Y, new Color(0f, 0.6f, 0.28f));
                onde.DrawColoredPolygon(
                    [new Vector2(r.Position.X + r.Size.X / 2f, r.Position.Y + 1.5f),
                     new Vector2(r.End.X - 2f, r.Position.Y + r.Size.Y / 2f),
                     new Vector2(r.Position.X + r.Size.X / 2f, r.End.Y - 1.5f),
                     new Vector2(r.Position.X + 2f, r.Position.Y + r.Size.Y / 2f)],
                    new Color(1f, 0.87f, 0.15f, alfa));
                onde.DrawCircle(r.Position + r.Size / 2f, 2.6f, new Color(0.05f, 0.21f, 0.6f, alfa));
                break;
            case "es": // Espanha
                // Three bands of 25%, 50% and 25% of the height: for a height of 12 these cover
                // 0–3, 3–9 and 9–12.
                Listra(0f, r.Size.Y * 0.25f, new Color(0.67f, 0.05f, 0.09f));
                Listra(r.Size.Y * 0.25f, r.Size.Y * 0.5f, new Color(1f, 0.77f, 0f));
                Listra(r.Size.Y * 0.75f, r.Size.Y * 0.25f, new Color(0.67f, 0.05f, 0.09f));
                break;
            default: // EUA
                Listra(0f, r.Size.Y, new Color(0.88f, 0.89f, 0.91f));
                // Red stripes start every 2/5 of the height and are 1/5 tall: for a height of 12,
                // at 0, 4.8 and 9.6, each 2.4 tall, so the last one ends at the bottom edge.
                for (int i = 0; i < 3; i++)
                    Listra(i * r.Size.Y / 2.5f, r.Size.Y / 5f, new Color(0.7f, 0.11f, 0.2f));
                // The blue canton covers the top-left 42% by 55%, about 7.6 x 6.6 px at 18x12.
                onde.DrawRect(new Rect2(r.Position, new Vector2(r.Size.X * 0.42f, r.Size.Y * 0.55f)),
                    new Color(0.14f, 0.19f, 0.47f, alfa));
                break;
        }
        // A 1-px dark outline at 55% of alfa, drawn over every flag variant.
        onde.DrawRect(r, new Color(0f, 0f, 0f, alfa * 0.55f), false, 1f);
        return;

        // Each stripe spans the full flag width, and its colour's alpha is replaced by alfa.
        void Listra(float dy, float altura, Color cor)
            => onde.DrawRect(new Rect2(r.Position.X, r.Position.Y + dy, r.Size.X, altura),
                new Color(cor, alfa));
    }

    /// <summary>Um idioma da sanfona: bandeira e depois o nome;
    /// destaca (fundo vermelho) o que já está escolhido.</summary>
    private sealed partial class OpcaoIdiomaUi : Control
    {
        public OpcaoIdiomaUi(string code, string label, System.Action<string> escolher)
        {
            _code = code;
            _label = label;
            _escolher = escolher;
            CustomMinimumSize = new Vector2(160f, 28f);
            MouseFilter = MouseFilterEnum.Stop;
            MouseDefaultCursorShape = CursorShape.PointingHand;
        }

        private readonly string _code, _label;
        private readonly System.Action<string> _escolher;
        private bool _hover;

        public override void _GuiInput(InputEvent e)
        {
            if (e is InputEventMouseButton mb && mb.Pressed && mb.ButtonIndex == MouseButton.Left)
            {
                // Passes this row's code to the callback, which is LanguageToggle.Escolher for the
                // rows built in Abrir.
                _escolher(_code);
                AcceptEvent();
            }
        }

        public override void _Notification(int what)
        {
            if (what == NotificationMouseEnter) { _hover = true; QueueRedraw(); }
            else if (what == NotificationMouseExit) { _hover = false; QueueRedraw(); }
        }

        public override void _Draw()
        {
            bool escolhido = _code == Lang.Language;
            // Only the selected row or the hovered row gets a background; the selected one uses
            // UiTheme.Red and overrides the hover tint.
            if (escolhido || _hover)
            {
                var fundo = new StyleBoxFlat { BgColor = escolhido ? UiTheme.Red : new Color(1f, 1f, 1f, 0.08f) };
                fundo.SetCornerRadiusAll(6);
                DrawStyleBox(fundo, new Rect2(Vector2.Zero, Size));
            }
            Bandeira(_code, new Rect2(7f, Size.Y / 2f - 6f, 18f, 12f), 1f, this);
            // Text starts at x = 32 and is limited to Size.X - 38; it is white when selected,
            // light blue on hover, and dimmed white otherwise.
            DrawString(HudStyle.Bold, new Vector2(32f, Size.Y / 2f + 4.5f), _label,
                HorizontalAlignment.Left, Size.X - 38f, 12, escolhido ? Colors.White : (_hover ? new Color(0.7f, 0.85f, 1f) : new Color(1f, 1f, 1f, 0.78f)));
        }
    }
}
