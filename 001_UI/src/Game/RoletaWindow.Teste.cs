namespace EvneVik.Game;

/// <summary>Os botões da roleta apertados pelo roteiro de teste.</summary>
public partial class RoletaWindow
{
    /// <summary>Aperta Girar, se a roleta não está girando.</summary>
    public void SpinStart()
    {
        if (!_animando) Girar?.Invoke();
    }

    /// <summary>Aperta Pegar prêmio, quando há prêmio para pegar.</summary>
    public void SpinReady()
    {
        // A missing or disabled prize button means no prize is taken.
        if (!_animando && _pegar is { Disabled: false }) Pegar?.Invoke();
    }
}
