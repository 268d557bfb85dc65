/*
 * Shows a saved set of backpack equipment and lets the player add items to it, remove them, or
 * swap the whole set onto the body. The window only reads Conjunto and the inventory; adding,
 * removing and swapping go through the static Guardar, Tirar and TrocarTudo delegates, which other
 * code assigns. The list is rebuilt from Conjunto and Inventory.Items whenever Inventory.Changed
 * fires or Atualizar is called. One instance is tracked in _win: Alternar opens or closes it, and
 * Close unsubscribes, clears _win and frees the node.
 */
using System.Collections.Generic;
using System.Linq;
using Godot;
using EvneVik.Core;
using EvneVik.Data;
using EvneVik.Game;

namespace EvneVik.UI;

/// <summary>Janela da troca rapida: guarde um conjunto de equipamentos e, com "Trocar tudo", o conjunto
/// e vestido de uma vez e o que estava no corpo e guardado.</summary>
public partial class TrocaRapidaWindow : ThemedWindow
{
    private const float Pw = 360f, Ph = 400f;

    /// <summary>Conjunto salvo: indice do item na mochila -> ordem de exibicao (se o item sumir da
    /// mochila ele simplesmente nao aparece na lista).</summary>
    public static readonly Dictionary<int, int> Conjunto = [];

    /// <summary>
    /// The buttons call these with ?.Invoke, so while a delegate is unassigned its button does
    /// nothing.
    /// </summary>
    public static System.Action<InvItem>? Guardar, Tirar;
    public static System.Action? TrocarTudo;
    /// <summary>
    /// The single open window, or null; Close clears it only when it still points at the window
    /// being closed.
    /// </summary>
    private static TrocaRapidaWindow? _win;

    private VBoxContainer? _lista;
    private Label _vazio = null!;

    /// <summary>
    /// IsInstanceValid keeps a reference to an already freed node from counting as open.
    /// </summary>
    public static bool Aberta => _win != null && GodotObject.IsInstanceValid(_win) && _win.Visible;

    /// <summary>Abre/fecha a janela.</summary>
    public static void Alternar()
    {
        // Close also frees the node, so the next call builds a fresh window instead of reshowing
        // the old one.
        if (Aberta) { _win!.Close(); return; }
        var root = Hud.Instance?.GetNode<Control>("HudRoot");
        // If the HUD root is not available, no window is created.
        if (root == null) return;
        var w = new TrocaRapidaWindow { Title = Lang.T("Troca rapida de equipamento"), Hint = "Esc" };
        _win = w;
        root.AddChild(w);
        w.Mostrar();
        w.Open(null);
    }

    public static void Atualizar() { if (Aberta) _win!.Montar(); }

    private void Mostrar()
    {
        Size = new Vector2(Pw, Ph);

        // Layout trace: the hints sit at y 36 and 53, then y becomes 76, so the scroll area is 400
        // - 76 - 54 = 270 tall and ends above the buttons at 356.
        float y = 36f;
        var dica = MakeLabel(Lang.T("Guarde aqui um segundo conjunto de equipamentos."),
            11, color: UiTheme.TextDim);
        dica.Position = new Vector2(14, y); dica.Size = new Vector2(Pw - 28f, 16f); dica.ClipText = true;
        AddChild(dica);
        var dica2 = MakeLabel(Lang.T("Trocar tudo veste este e guarda o que estava no corpo."),
            11, color: UiTheme.TextDim);
        dica2.Position = new Vector2(14, y + 17f); dica2.Size = new Vector2(Pw - 28f, 16f); dica2.ClipText = true;
        AddChild(dica2);
        y += 40f;

        var scroll = new ScrollContainer
        {
            Position = new Vector2(14, y),
            Size = new Vector2(Pw - 28f, Ph - y - 54f),
            HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled,
        };
        AddChild(scroll);
        _lista = new VBoxContainer { CustomMinimumSize = new Vector2(Pw - 40f, 0) };
        _lista.AddThemeConstantOverride("separation", 4);
        scroll.AddChild(_lista);
        _vazio = MakeLabel(Lang.T("Nenhum equipamento guardado."), 12, color: UiTheme.TextDim);
        _vazio.Position = new Vector2(14, y + 30f); _vazio.Size = new Vector2(Pw - 28f, 20f);
        _vazio.HorizontalAlignment = HorizontalAlignment.Center;
        AddChild(_vazio);

        var botoes = new HBoxContainer
        {
            Position = new Vector2(14, Ph - 44f), Size = new Vector2(Pw - 28f, 30f),
            Alignment = BoxContainer.AlignmentMode.End,
        };
        botoes.AddThemeConstantOverride("separation", 6);
        AddChild(botoes);
        botoes.AddChild(UiTheme.Button("Guardar item", EscolherItem));
        botoes.AddChild(UiTheme.Button("Trocar tudo", () => TrocarTudo?.Invoke(), primary: true));

        // Paired with the unsubscribe in Close; each window subscribes once, here.
        Inventory.Changed += Montar;
        Montar();
    }

    private void EscolherItem()
    {
        // Lista os equipamentos soltos que ainda nao estao no conjunto (ordenados pelo nome).
        var candidatos = new Dictionary<int, InvItem>();
        // Only identified, unequipped equip-tab items that are not already in the set are offered,
        // keyed by their backpack index.
        foreach (var it in Inventory.Items.Values
                     .Where(d => d.IsEquipable && !d.IsEquipped && d.Tab == ItemTab.Equip
                                 && d.Identified && !Conjunto.ContainsKey(d.Index))
                     .OrderBy(d => ItemDb.DisplayName(d.ItemId)))
            candidatos[it.Index] = it;
        if (candidatos.Count == 0)
        {
            Hud.Instance?.AddChat(Lang.T("Nao ha equipamento solto na mochila para guardar na troca rapida."),
                new Color(1f, 0.7f, 0.5f), ChatKind.System);
            return;
        }
        // The label puts any refine level first, e.g. Refine 3 gives "+3 " before the name. The
        // choice callback ignores index 0 and any index that was not offered.
        ItemChoiceWindow.Ask(this, Lang.T("Guardar na troca rapida"), Lang.T("Escolha o equipamento da mochila:"),
            [.. candidatos.Keys],
            i => (((candidatos[i].Refine > 0) ? "+" + candidatos[i].Refine + " " : "")
                    + ItemDb.DisplayName(candidatos[i].ItemId), ""),
            i => { if (i != 0 && candidatos.TryGetValue(i, out var it)) Guardar?.Invoke(it); },
            i => candidatos.TryGetValue(i, out var it2) ? it2.ItemId : 0);
    }

    private void Montar()
    {
        // Inventory.Changed can fire after the node is freed or before Mostrar has built the list,
        // so both cases return early.
        if (!GodotObject.IsInstanceValid(this) || _lista == null) return;
        foreach (Node c in _lista.GetChildren()) c.QueueFree();
        int n = 0;
        // Rows follow the stored display order, not the backpack index. Saved items missing from
        // the inventory are skipped and not counted: with {5:0, 9:1} and item 5 gone, only one row
        // is shown and n ends at 1.
        foreach (var (idx, _) in Conjunto.OrderBy(kv => kv.Value))
        {
            if (!Inventory.Items.TryGetValue(idx, out var it)) continue;
            n++;
            var linha = new Panel { CustomMinimumSize = new Vector2(0, 36f), ClipContents = true };
            linha.AddThemeStyleboxOverride("panel", UiTheme.Flat(UiTheme.PanelBg, UiTheme.SlotBorder, 1, 5));
            _lista.AddChild(linha);
            var h = new HBoxContainer();
            h.SetAnchorsPreset(Control.LayoutPreset.FullRect);
            h.OffsetLeft = 8; h.OffsetRight = -8; h.OffsetTop = 4; h.OffsetBottom = -4;
            h.AddThemeConstantOverride("separation", 8);
            linha.AddChild(h);
            h.AddChild(new TextureRect
            {
                Texture = ItemDb.Icon(it.ItemId), StretchMode = TextureRect.StretchModeEnum.KeepCentered,
                CustomMinimumSize = new Vector2(26, 26), SizeFlagsVertical = Control.SizeFlags.ShrinkCenter,
                MouseFilter = Control.MouseFilterEnum.Ignore,
            });
            var nome = MakeLabel((it.Refine > 0 ? "+" + it.Refine + " " : "") + ItemDb.DisplayName(it.ItemId), 12, bold: true);
            nome.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
            nome.SizeFlagsVertical = Control.SizeFlags.ShrinkCenter;
            nome.ClipText = true; h.AddChild(nome);
            // The lambda captures this row's item, so each Tirar button passes its own item.
            var tirar = UiTheme.Button("Tirar", () => Tirar?.Invoke(it));
            tirar.AddThemeFontSizeOverride("font_size", 11);
            tirar.CustomMinimumSize = new Vector2(64, 26);
            tirar.SizeFlagsVertical = Control.SizeFlags.ShrinkCenter;
            h.AddChild(tirar);
        }
        // The empty label also shows when entries exist but none of their items are still in the
        // backpack.
        _vazio.Visible = n == 0;
    }

    /// <summary>Fecha desinscrevendo do evento da mochila (nao deixa delegate vivo).</summary>
    public override void Close()
    {
        // Repeat calls return early, so the unsubscribe and QueueFree run only once.
        if (!Visible) return;
        Inventory.Changed -= Montar;
        base.Close();
        // Checking identity keeps a stale window's Close from dropping the reference to a newer
        // window.
        if (_win == this) _win = null;
        QueueFree();
    }

    public override void _UnhandledKeyInput(InputEvent e)
    {
        if (!Visible) return;
        // Marking the input handled stops the same Escape press from reaching other handlers.
        if (e is InputEventKey k && k.Pressed && k.Keycode == Key.Escape)
        { Close(); GetViewport().SetInputAsHandled(); }
    }
}
