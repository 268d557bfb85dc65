using Godot;
using EvneVik.Core;
using EvneVik.Data;
using EvneVik.Game;

namespace EvneVik.UI;

public partial class ChaoParaSoltar : Control
{
    /// <summary>Jogar item no chao: soltar item do inventario ou da janela
    /// de armazem. Usa o <c>Drop</c> centralizado do Inventory.</summary>
    public ChaoParaSoltar()
    {
        Name = nameof(ChaoParaSoltar);
        // Starts as Ignore so this full-screen layer never blocks ordinary map clicks before a
        // drag begins.
        MouseFilter = MouseFilterEnum.Ignore;
    }

    public override void _Ready()
        => SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);

    /// <summary>So aceita arrasto quando algo esta sendo arrastado — um clique
    /// normal no mapa passa direto pra camada abaixo (o chao de movimento).</summary>
    public override void _Notification(int what)
    {
        if (what == NotificationDragBegin) MouseFilter = MouseFilterEnum.Stop;
        else if (what == NotificationDragEnd) MouseFilter = MouseFilterEnum.Ignore;
    }

    public override bool _CanDropData(Vector2 atPosition, Variant data)
        => StorageWindow.TryInvItem(data, out _);

    public override void _DropData(Vector2 atPosition, Variant data)
    {
        if (!StorageWindow.TryInvItem(data, out InvItem it)) return;
        // A stack of one, or a non-positive amount, drops exactly one unit without asking. Larger
        // stacks open the dialog, capped at the full stack.
        if (it.Amount <= 1) { Inventory.Drop?.Invoke(it, 1); return; }
        AmountDialog.Ask(this, Lang.T("Jogar no chao"),
            ItemDb.DisplayName(it.ItemId, it.Identified), it.Amount,
            a => Inventory.Drop?.Invoke(it, a));
    }
}
