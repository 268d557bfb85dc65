/*
 * Builds styled labels and shortens text with an ellipsis so it fits a width.
 */
using Godot;
namespace EvneVik.UI;

public partial class CharSelectScreen : Control
{
    private static Label CreateLabel(string text, Color color, int fontSize)
    {
        // Word-smart wrapping with a 396-pixel minimum width makes long text wrap onto more lines
        // instead of widening the label; translation is off, so the text is shown as given.
        var label = new Label { Text = text, AutowrapMode = TextServer.AutowrapMode.WordSmart, CustomMinimumSize = new Vector2(396f, 0f), AutoTranslateMode = AutoTranslateModeEnum.Disabled };
        label.AddThemeFontOverride((StringName)"font", HudStyle.Bold);
        label.AddThemeFontSizeOverride((StringName)"font_size", fontSize);
        label.AddThemeColorOverride((StringName)"font_color", color);
        return label;
    }

    /// <summary>
    /// Each pass drops four characters and adds "...", a net loss of one, so "abcdefgh" becomes
    /// "abcd...". Text of four characters or fewer is returned as is, even if still too wide.
    /// </summary>
    private static string FitText(string text, float maxWidth) { while (text.Length > 4 && EstiloV3.F(800, false).GetStringSize(text, HorizontalAlignment.Left, -1f, 9).X > maxWidth) { var current = text; text = current[..^4] + "..."; } return text; }
}
