using Godot;

namespace EvneVik.Game;

/// <summary>
/// Na raiz da árvore: engole os eventos crus do controle, que a cena lê por consulta e
/// transforma em teclas e cliques; assim a interface não navega sozinha com o controle.
/// </summary>
public partial class FiltroDoControle : Node
{
    public override void _Input(InputEvent e)
    {
        Core.Teclas.Observar(e);
        // Teclas sees every event first; joypad events are then marked handled so GUI controls
        // never get them.
        if (e is InputEventJoypadButton or InputEventJoypadMotion) GetViewport().SetInputAsHandled();
    }
}
