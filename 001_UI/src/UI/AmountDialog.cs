/*
 * Asks the player for a quantity from 1 to a maximum and hands the chosen number to a callback.
 * Ask skips the dialog entirely when the maximum is 1 or less. Otherwise it creates the dialog,
 * parents it under the HUD, and only then calls Construir, which builds a spin box with -, +, Max,
 * Cancel and OK controls and opens the dialog. Confirm commits the value, invokes the callback and
 * closes. Close also frees the node, so each dialog is used once.
 */
using System;
using Godot;
using EvneVik.Core;

namespace EvneVik.UI;

/// <summary>
/// "How many?" dialog.
/// </summary>
public partial class AmountDialog : ThemedWindow
{
    private SpinBox _spin;
    private string _nome = "";
    private int _max;
    private Action<int> _ok;

    public static void Ask(Node near, string title, string itemName, int max, Action<int> ok)
    {
        // Only 1 available → no point asking.
        if (max <= 1) { ok(1); return; }
        // FindChild searches recursively and also matches nodes without an owner; if neither
        // candidate is a Control, root stays null and the dialog is never added to the tree.
        Node root = near.GetTree().Root.FindChild("HudRoot", true, false) as Control ?? near.GetParent() as Control;
        var dlg = new AmountDialog { Title = title, V3 = true };  // nasce já no estilo chat
        root?.AddChild(dlg);
        dlg.Construir(itemName, max, ok);
    }

    private void Construir(string itemName, int max, Action<int> ok)
    {
        // The size must be set before Open, because Open centres the window from Size; for
        // example, 340x168 in a 1280x720 view lands at (470, 246).
        Size = new Vector2(340, 168);
        _nome = itemName; _max = max; _ok = ok;

        var top = new HBoxContainer { Position = new Vector2(16, 66), Size = new Vector2(308, 34) };
        top.AddThemeConstantOverride("separation", 6);
        // MakeSpin gives a range of 0..max with the initial value max, and the next line raises
        // the floor to 1; with max 25 the spin shows 25 and accepts 1..25.
        _spin = MakeSpin(max, max, 150);
        _spin.MinValue = 1;
        EstiloV3.Campo(_spin.GetLineEdit(), 15);
        _spin.GetLineEdit().AddThemeFontOverride("font", EstiloV3.F(900));
        _spin.GetLineEdit().Alignment = HorizontalAlignment.Center;
        _spin.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        _spin.CustomMinimumSize = new Vector2(0, 34);

        Button dec = EstiloV3.BotaoV3("-", () => _spin.Value = Math.Max(1, _spin.Value - 1), false);
        Button inc = EstiloV3.BotaoV3("+", () => _spin.Value = Math.Min(max, _spin.Value + 1), false);
        Button all = EstiloV3.BotaoV3(Lang.T("Max"), () => _spin.Value = max, false);
        foreach (Button boton in new[] { dec, inc }) boton.CustomMinimumSize = new Vector2(34, 34);
        all.CustomMinimumSize = new Vector2(58, 34);
        top.AddChild(dec); top.AddChild(_spin); top.AddChild(inc); top.AddChild(all);
        AddChild(top);

        // With a height of 168, the bar sits at y 127 inside the footer band that _Draw paints
        // from y 118.
        var bar = new HBoxContainer { Alignment = BoxContainer.AlignmentMode.End, Position = new Vector2(12, Size.Y - 41), Size = new Vector2(316, 30) };
        bar.AddThemeConstantOverride("separation", 8);
        Button cancel = EstiloV3.BotaoV3(Lang.T("Cancelar"), Close, false);
        Button confirm = EstiloV3.BotaoV3(Lang.T("OK"), Confirm, true);
        foreach (Button boton in new[] { cancel, confirm }) boton.CustomMinimumSize = new Vector2(96, 30);
        bar.AddChild(cancel); bar.AddChild(confirm);
        AddChild(bar);

        // Pressing Enter in the text field confirms just like the OK button.
        _spin.GetLineEdit().TextSubmitted += _ => Confirm();
        Open();
        // Focus is deferred so it is grabbed after this frame's setup finishes.
        _spin.GetLineEdit().CallDeferred(Control.MethodName.GrabFocus);
    }

    private void Confirm()
    {
        // Apply commits text that has been typed but not yet submitted; without it, the callback
        // would receive the previous value.
        _spin.Apply();
        _ok?.Invoke((int)_spin.Value);
        Close();
    }

    public override void Close()
    {
        base.Close();
        // base.Close raises Closed before the node is freed. Cancel, the title-bar X and Confirm
        // all reach this method.
        QueueFree();
    }

    public override void _Draw()
    {
        base._Draw();
        // Width is limited to Size.X - 110, which is 230 px, so the name does not run into the
        // right-aligned max label.
        DrawString(EstiloV3.F(900), new Vector2(18, 54), _nome, HorizontalAlignment.Left, Size.X - 110, 13, EstiloV3.Marinho);
        DrawString(EstiloV3.F(800), new Vector2(0, 54), Lang.F("max {0}", _max.ToString("N0")), HorizontalAlignment.Right, Size.X - 18, 10, EstiloV3.Apagado);
        var aba = new Rect2(5, Size.Y - 50, Size.X - 10, 45);
        DrawRect(aba, EstiloV3.C("#F2FAFF"));
        DrawRect(new Rect2(aba.Position, new Vector2(aba.Size.X, 1)), EstiloV3.Linha);
    }
}
