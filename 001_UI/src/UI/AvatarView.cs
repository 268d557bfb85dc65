using Godot;
using EvneVik.Game;

namespace EvneVik.UI;

/// <summary>O personagem em jogo, parado, numa miniatura do tamanho do controle.</summary>
public partial class AvatarView : SpritePreview
{
    /// <summary>Enquadramento fixo; sem ele o zoom segue a figura medida.</summary>
    public bool VistaDefinida;

    public override void _Ready()
    {
        ViewSize = new Vector2I((int)Size.X, (int)Size.Y);
        AutoEnquadrar = !VistaDefinida;
        base._Ready();
        Show(Session.Current);
    }
}
