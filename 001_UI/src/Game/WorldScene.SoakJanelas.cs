using Godot;
using EvneVik.Core;

namespace EvneVik.Game;

public partial class WorldScene : Node
{
    /// <summary>Soak e passeio das janelas: abre uma janela pelo nome, anotando no log; um erro dela não para o teste.</summary>
    private void AbrirJanelaNoSoak(string janela, Action abrir)
    {
        Log.Info("[soak] janela " + janela);
        // Only the exception message is logged, so the soak goes on to the next window.
        try { abrir(); }
        catch (Exception e) { Log.Warn($"[soak] {janela}: {e.Message}"); }
    }

    /// <summary>Passeio: as conquistas, última janela do soak.</summary>
    private void AlternarConquistas() => _hud.AchievementWin.Toggle();

    /// <summary>Agendado por ScheduleAfterSecond: o passeio pelas janelas, sem destino seguinte.</summary>
    private void IniciarPasseioDeJanelas() => RunWindowTour(null);
}
