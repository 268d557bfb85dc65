using Godot;

namespace EvneVik.UI;

/// <summary>
/// Janelinha que mostra o desenho de uma carta. Criada sob demanda e destruida
/// ao fechar.
/// </summary>
public partial class CartaWindow : ThemedWindow
{
    public static void Mostrar(Node perto, string titulo, Texture2D desenho)
    {
        var hud = perto.GetTree().Root.FindChild("HudRoot", true, false) as Control ?? perto.GetParent() as Control;
        if (hud == null) return;
        var win = new CartaWindow { Title = titulo };
        hud.AddChild(win);
        var s = desenho.GetSize();
        // The image sits 12 in from the sides and 38 from the top, leaving 12 below, so a 100x150
        // drawing gives a 124x200 window.
        win.Size = new Vector2(s.X + 24, s.Y + 26 + 24);
        win.AddChild(new TextureRect { Texture = desenho, Position = new Vector2(12, 38), Size = s,
            MouseFilter = Control.MouseFilterEnum.Ignore });
        win.Open();
    }

    /// <summary>
    /// Freeing on close means every Mostrar call builds a new window.
    /// </summary>
    public override void Close() { base.Close(); QueueFree(); }
}
