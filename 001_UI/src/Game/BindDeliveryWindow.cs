namespace EvneVik.Game;

/// <summary>Escolhas de equipamento entregues ao servidor: se o próximo refino ainda é seguro.</summary>
public static class BindDeliveryWindow
{
    /// <summary>Limite seguro que vale para armaduras e para toda arma (nível 4; os níveis menores vão além).</summary>
    public const int RefinoSeguro = 4;

    /// <summary>O equipamento no índice <paramref name="id"/> do inventário, com <paramref name="refino"/> já feito, sobe mais um sem risco de quebrar.</summary>
    public static bool Secura(int id, int refino) =>
        refino >= 0 && refino < RefinoSeguro && Inventory.Items.TryGetValue(id, out InvItem it) && it.IsEquipable;
}
