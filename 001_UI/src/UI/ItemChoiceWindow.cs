/*
 * Shows a modal list of item choices and reports the result through one callback: the chosen id,
 * or 0 when the window closes without a pick. Ask either auto-answers with the first id after one
 * second or creates the window under HudRoot (falling back to the caller's parent) and hands off
 * to Build. Build sizes the window, fills a scroll list with one button per id and adds a Cancel
 * footer. A row press and Close share the _done flag, so Close does not report 0 after a row has
 * already reported its id. Closing also frees the node.
 */
using System;
using System.Collections.Generic;
using Godot;
using EvneVik.Data;

namespace EvneVik.UI;

public partial class ItemChoiceWindow : ThemedWindow
{
    /// <summary>
    /// Receives the picked id, or 0 on cancel.
    /// </summary>
    Action<int> _pick;
    /// <summary>
    /// Set once a result has been reported, so Close does not report 0 after a pick.
    /// </summary>
    bool _done;
    string _pergunta = "";
    /// <summary>
    /// Maps a choice id to the id used for the ItemDb icon lookup; when null, the choice id itself
    /// is used.
    /// </summary>
    Func<int, int> _iconeDe;
    /// <summary>
    /// Optional texture supplier, tried first; a null result falls through to the other icon rules.
    /// </summary>
    Func<int, Texture2D> _texturaDe;

    /// <summary>Apresenta uma janela de escolha com o mesmo visual das outras janelas do jogo.</summary>
    public static void Ask(Node near, string title, string caption, IReadOnlyList<int> itemIds,
        Func<int, (string, string)> describe, Action<int> pick, Func<int, int> iconeDe = null, Func<int, Texture2D> texturaDe = null)
    {
        // With an empty list the auto-answer is skipped and the normal window is built instead.
        if (ConfirmDialog.AutoAnswer && itemIds.Count > 0)
        {
            near.GetTree().CreateTimer(1d).Timeout += () => pick(itemIds[0]);
            return;
        }
        var canvas = near.GetTree().Root.FindChild("HudRoot", true, false) as Control ?? near.GetParent() as Control;
        var win = new ItemChoiceWindow { Title = title, V3 = true };
        canvas?.AddChild(win);
        // Assigned before Build because MakeChoice reads them while creating each row.
        win._iconeDe = iconeDe;
        win._texturaDe = texturaDe;
        win.Build(caption, itemIds, describe, pick);
    }

    void Build(string caption, IReadOnlyList<int> itemIds, Func<int, (string nam, string inf)> describe, Action<int> pick)
    {
        _pick = pick;
        // At most 7 rows are visible; more items scroll. Height = 62 header + 52 per row + 12 gap
        // + 50 footer, e.g. 3 items give 280 and 10 items give 488.
        int visiveis = Math.Min(itemIds.Count, 7);
        Size = new Vector2(380, 62 + visiveis * 52 + 12 + 50);
        _pergunta = caption;
        var scroll = new ScrollContainer { Position = new Vector2(14, 62), Size = new Vector2(352, visiveis * 52), HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled };
        AddChild(scroll);
        // Pins the minimum size so the scroll area keeps its computed height.
        scroll.CustomMinimumSize = scroll.Size;
        // With more than 7 items, rows are narrowed by 14 px to leave room for the vertical
        // scrollbar.
        var lista = new VBoxContainer { CustomMinimumSize = new Vector2(scroll.Size.X - (itemIds.Count > 7 ? 14 : 0), 0) };
        lista.AddThemeConstantOverride("separation", 6);
        scroll.AddChild(lista);
        foreach (int id in itemIds)
        {
            var (nam, inf) = describe(id);
            lista.AddChild(MakeChoice(id, nam, inf));
        }
        // Placed inside the footer band that _Draw paints from Size.Y - 50.
        var rodape = new HBoxContainer { Alignment = BoxContainer.AlignmentMode.End, Position = new Vector2(12, Size.Y - 41), Size = new Vector2(356, 30) };
        var cancelBtn = EstiloV3.BotaoV3(Core.Lang.T("Cancelar"), () => Close());
        cancelBtn.CustomMinimumSize = new Vector2(100, 30);
        rodape.AddChild(cancelBtn);
        AddChild(rodape);
        Open();
    }

    public override void _Draw()
    {
        base._Draw();
        // The caption sits between the title and the list, which starts at y = 62, with 16 px
        // margins on both sides.
        DrawString(EstiloV3.F(900), new Vector2(16, 50), _pergunta, HorizontalAlignment.Left, Size.X - 32, 12, EstiloV3.Azul);
        var rod = new Rect2(5, Size.Y - 50, Size.X - 10, 45);
        DrawRect(rod, EstiloV3.C("#8B5A1E12"), true);
        DrawRect(new Rect2(rod.Position, new Vector2(rod.Size.X, 1)), EstiloV3.Linha);
    }

    Control MakeChoice(int id, string name, string info)
    {
        // Pass lets events the button leaves unhandled continue up to the scroll container; with
        // no focus, the focus style is never shown.
        var btn = new Button
        {
            CustomMinimumSize = new Vector2(0, 46), FocusMode = Control.FocusModeEnum.None,
            MouseDefaultCursorShape = Control.CursorShape.PointingHand, MouseFilter = Control.MouseFilterEnum.Pass,
        };
        var caixaNorm = EstiloV3.Caixa(EstiloV3.Papel, EstiloV3.Linha, 1, 7);
        var caixaSobre = EstiloV3.Caixa(EstiloV3.C("#ffffff12"), EstiloV3.Azul, 1, 7);
        btn.AddThemeStyleboxOverride("normal", caixaNorm);
        btn.AddThemeStyleboxOverride("hover", caixaSobre);
        btn.AddThemeStyleboxOverride("pressed", caixaSobre);
        btn.AddThemeStyleboxOverride("focus", new StyleBoxEmpty());
        var linha = new HBoxContainer { MouseFilter = Control.MouseFilterEnum.Ignore };
        linha.SetAnchorsPreset(Control.LayoutPreset.FullRect);
        linha.OffsetLeft = 8; linha.AddThemeConstantOverride("separation", 10);
        btn.AddChild(linha);
        var miniMold = new PanelContainer
        {
            CustomMinimumSize = new Vector2(34, 34), SizeFlagsVertical = Control.SizeFlags.ShrinkCenter, MouseFilter = Control.MouseFilterEnum.Ignore,
        };
        miniMold.AddThemeStyleboxOverride("panel", EstiloV3.Caixa(EstiloV3.C("#e8ddc822"), EstiloV3.C("#bca47b"), 1, 6));
        linha.AddChild(miniMold);
        Control miniIcon;
        // Icon precedence: supplied texture, then a CoinIcon for ids 41005/41006 (glyph "z" or
        // "C"), then the ItemDb icon.
        var iconTex = _texturaDe?.Invoke(id);
        if (iconTex != null)
        {
            miniIcon = new TextureRect { Texture = iconTex, ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize, StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered };
        }
        else if (id == 41005 || id == 41006)
        {
            miniIcon = new CoinIcon { Tint = VendCurrency.Tint(VendCurrency.Name(id)), Glyph = id == 41005 ? "z" : "C" };
        }
        else
        {
            miniIcon = new TextureRect { Texture = ItemDb.Icon(_iconeDe != null ? _iconeDe(id) : id), StretchMode = TextureRect.StretchModeEnum.KeepCentered };
        }
        miniIcon.CustomMinimumSize = new Vector2(30, 30);
        miniIcon.SizeFlagsVertical = Control.SizeFlags.ShrinkCenter;
        miniIcon.MouseFilter = Control.MouseFilterEnum.Ignore;
        miniMold.AddChild(miniIcon);
        var texts = new VBoxContainer { MouseFilter = Control.MouseFilterEnum.Ignore, SizeFlagsVertical = Control.SizeFlags.ShrinkCenter };
        // Negative separation pulls the info line up tight under the name.
        texts.AddThemeConstantOverride("separation", -2);
        var linhaNome = MakeLabel(name, 13, true, EstiloV3.Tinta);
        linhaNome.AddThemeFontOverride("font", EstiloV3.F(900));
        linhaNome.AddThemeConstantOverride("outline_size", 0);
        texts.AddChild(linhaNome);
        // Without info, only the name label is added and it is centred on its own.
        if (!string.IsNullOrEmpty(info))
        {
            var linhaInfo = MakeLabel(info, 10, false, EstiloV3.Apagado);
            linhaInfo.AddThemeFontOverride("font", EstiloV3.F(800));
            linhaInfo.AddThemeConstantOverride("outline_size", 0);
            texts.AddChild(linhaInfo);
        }
        linha.AddChild(texts);
        btn.Pressed += () =>
        {
            // Flagged before invoking, so the Close call that follows does not also report 0.
            _done = true;
            _pick?.Invoke(id);
            Close();
        };
        return btn;
    }

    /// <summary>
    /// Any close without a pick, including Cancel, reports 0 exactly once, then frees the window,
    /// so an instance is not reused.
    /// </summary>
    public override void Close()
    {
        if (!_done)
        {
            _done = true;
            _pick?.Invoke(0);
        }
        // Self-dispose,
        base.Close();
        QueueFree();
    }
}
