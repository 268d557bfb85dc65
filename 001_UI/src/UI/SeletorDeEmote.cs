using System;
using Godot;
using EvneVik.Data;
using EvneVik.Effects;

namespace EvneVik.UI;

public partial class SeletorDeEmote : PanelContainer
{
    /// <summary>
    /// Receives the chosen emote number; it is invoked with ?. so it may be left unset.
    /// </summary>
    public Action<int> Escolheu;

    const int Colunas = 6, Tam = 46;

    public override void _Ready()
    {
        AddThemeStyleboxOverride("panel", UiTheme.Flat(UiTheme.PanelBg, UiTheme.PanelBorder, 1, 5));
        // Stop keeps clicks on the panel from reaching controls beneath it.
        MouseFilter = MouseFilterEnum.Stop;
        Visible = false;

        var v = new VBoxContainer();
        v.AddThemeConstantOverride("separation", 4);
        AddChild(v);

        var titulo = new Label { Text = "Emotes" };
        titulo.AddThemeFontOverride("font", HudStyle.Bold);
        titulo.AddThemeFontSizeOverride("font_size", 11);
        titulo.AddThemeColorOverride("font_color", UiTheme.OrangeLight);
        v.AddChild(titulo);

        var grade = new GridContainer { Columns = Colunas };
        grade.AddThemeConstantOverride("h_separation", 3);
        grade.AddThemeConstantOverride("v_separation", 3);
        v.AddChild(grade);

        // Counts the buttons actually added, which decides whether each fallback stage runs.
        int feitos = 0;
        foreach (var (ind, em) in Emotes.Todos)
        {
            var b = Botao(ind, em);
            if (b != null) { grade.AddChild(b); feitos++; }
        }
        if (feitos == 0)
        {
            // Cai pro pacote em formato .quadro quando nenhum emote foi carregado.
            grade.Columns = 8;
            foreach (EmotesRo.Emote er in EmotesRo.DoQuadro())
            {
                // Entries with no command are skipped because the label reads Comandos[0].
                if (er.Comandos.Length == 0) continue;
                int ind = er.Tipo;
                // For commands {"a","b"} the tooltip becomes "/a  /b".
                string tip = "/" + string.Join("  /", er.Comandos);
                var b = new Button { Text = er.Comandos[0], FocusMode = FocusModeEnum.None,
                                     TooltipText = tip, CustomMinimumSize = new Vector2(52, 24) };
                UiTheme.StyleButton(b); b.AddThemeFontSizeOverride("font_size", 10);
                b.Pressed += () => { SoundManager.PlayButton(); Escolheu?.Invoke(ind); Visible = false; };
                grade.AddChild(b); feitos++;
            }
        }
        if (feitos == 0)
        {
            var vazio = new Label { Text = "Nenhum emote instalado." };
            vazio.AddThemeFontSizeOverride("font_size", 10);
            vazio.AddThemeColorOverride("font_color", UiTheme.TextDim);
            v.AddChild(vazio);
        }
    }

    Button Botao(int c, Emotes.Emote e)
    {
        var b = new Button
        {
            FocusMode = FocusModeEnum.None,
            TooltipText = e.Nome,
            CustomMinimumSize = new Vector2(Tam, Tam),
        };
        b.AddThemeStyleboxOverride("normal", UiTheme.Flat(UiTheme.SlotBg, UiTheme.SlotBorder, 1, 4));
        b.AddThemeStyleboxOverride("hover", UiTheme.Flat(UiTheme.SobreLinha, UiTheme.Orange, 1, 4));
        b.AddThemeStyleboxOverride("pressed", UiTheme.Flat(UiTheme.SobreLinha, UiTheme.Orange, 1, 4));
        b.AddThemeStyleboxOverride("focus", new StyleBoxEmpty());

        var tex = IconeDoEmote(e);
        if (tex != null)
        {
            var ic = new TextureRect
            {
                Texture = tex,
                ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
                StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered,
                MouseFilter = MouseFilterEnum.Ignore,
            };
            ic.SetAnchorsPreset(LayoutPreset.FullRect);
            ic.OffsetLeft = ic.OffsetTop = 3; ic.OffsetRight = ic.OffsetBottom = -3;
            b.AddChild(ic);
        }
        else
        {
            // With no icon the label is the name's first two characters at most, so "Feliz" shows
            // "Fe" and a null name shows "?".
            b.Text = e.Nome?[..Math.Min(2, e.Nome.Length)] ?? "?";
        }

        // c is captured per button, so each press reports its own emote number.
        b.Pressed += () => { SoundManager.PlayButton(); Escolheu?.Invoke(c); Visible = false; };
        return b;
    }

    static Texture2D IconeDoEmote(Emotes.Emote e)
    {
        string f = e.CaminhoDoIcone;
        // A null path or a missing file returns null, and the caller then falls back to the text
        // label.
        if (f == null || !System.IO.File.Exists(f)) return null;
        var img = Image.LoadFromFile(f);
        return img != null ? ImageTexture.CreateFromImage(img) : null;
    }

    /// <summary>
    /// Flips visibility; the panel starts hidden and a button press hides it again.
    /// </summary>
    public void Alternar() => Visible = !Visible;
}
