/*
 * Shows a window listing backpack items of type 3 with a positive amount, sorted by display name,
 * each with a quantity field and a "Tudo" button. Abrir finds HudRoot, attaches the window and
 * calls Montar, which builds the rows and sizes the window from the number of visible rows.
 * Confirmar turns the quantities into (inventory index, quantity) pairs and passes them to the
 * callback with the type. Close makes sure the callback runs exactly once, sending an empty list
 * when nothing was confirmed, and then frees the node.
 */
using System;
using System.Collections.Generic;
using Godot;
using EvneVik.Core;
using EvneVik.Data;
using EvneVik.Game;

namespace EvneVik.UI;

/// <summary>
/// Escolhe materiais da mochila e quantidades antes de trocar ou analisar item.
/// </summary>
public partial class ListaDeMateriaisWindow : ThemedWindow
{
    private const float Largura = 400;
    private const float Linha = 44;
    private int _tipo;
    /// <summary>
    /// Each row pairs the inventory item with its quantity field, and Confirmar reads them back in
    /// the same order.
    /// </summary>
    private readonly List<(InvItem item, LineEdit campo)> _linhas = new();
    private Action<int, List<(int indice, int quantidade)>> _enviar;
    /// <summary>
    /// Guards the callback so Confirmar and Close together invoke it exactly once.
    /// </summary>
    private bool _respondeu;

    /// <summary>
    /// Abre a lista no HudRoot; envia tipo (0 trocar, 1 analise) e escolhas ao confirmar.
    /// </summary>
    /// <param name="perto">Nó da cena usado para localizar o HudRoot.</param>
    /// <param name="tipo">0 = trocar material, 1 = análise.</param>
    /// <param name="enviar">Callback (tipo, escolhas) ao confirmar ou cancelar.</param>
    public static void Abrir(Node perto, int tipo, Action<int, List<(int, int)>> enviar)
    {
        var hud = perto.GetTree().Root.FindChild("HudRoot", recursive: true, owned: false) as Control;
        if (hud == null)
        {
            // With no HUD, no window is created and the caller still gets its single callback,
            // with an empty choice list.
            enviar(tipo, new List<(int, int)>());
            return;
        }
        var w = new ListaDeMateriaisWindow { _tipo = tipo, _enviar = enviar, V3 = true };
        w.Title = Lang.T(tipo == 0 ? "Trocar Material" : "Analise dos Quatro Elementos");
        hud.AddChild(w);
        w.Montar();
    }

    private void Montar()
    {
        var itens = new List<InvItem>();
        foreach (var it in Inventory.Items.Values)
            if (it.Type == 3 && it.Amount > 0) itens.Add(it);
        itens.Sort((a, b) => string.Compare(ItemDb.DisplayName(a.ItemId), ItemDb.DisplayName(b.ItemId), StringComparison.CurrentCulture));

        float y = 36;
        var aviso = MakeLabel(Lang.T(_tipo == 0
            ? "Escolha os materiais e quanto de cada um. O servidor confere a receita."
            : "Escolha as pedras elementais e quantas analisar."), 12, color: EstiloV3.Tinta);
        aviso.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        aviso.Position = new Vector2(16, y);
        aviso.Size = new Vector2(Largura - 32, 34);
        AddChild(aviso);
        y += 40;

        // At least one row of height is kept, so the empty-state label fits, and at most seven are
        // shown. With 0 items the height is 44 px, and with 10 items it is 7 × 44 = 308 px and the
        // list scrolls.
        int visiveis = Math.Clamp(itens.Count, 1, 7);
        var scroll = new ScrollContainer { Position = new Vector2(14, y), Size = new Vector2(Largura - 28, visiveis * Linha), HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled };
        scroll.CustomMinimumSize = scroll.Size;
        AddChild(scroll);
        // The content is 14 px narrower only when there are more than seven items, which is the
        // case where the list scrolls.
        var vbox = new VBoxContainer { CustomMinimumSize = new Vector2(scroll.Size.X - (itens.Count > 7 ? 14 : 0), 0) };
        vbox.AddThemeConstantOverride("separation", 4);
        scroll.AddChild(vbox);

        if (itens.Count == 0)
        {
            var vazio = MakeLabel(Lang.T("Nenhum material na mochila."), 12, color: EstiloV3.Apagado);
            vbox.AddChild(vazio);
        }
        foreach (var item in itens)
        {
            var row = new PanelContainer { CustomMinimumSize = new Vector2(0, Linha - 4) };
            row.AddThemeStyleboxOverride("panel", EstiloV3.Caixa(EstiloV3.C("fbfcff"), EstiloV3.C("d3deef"), 1, 6));
            var hb = new HBoxContainer();
            hb.AddThemeConstantOverride("separation", 8);
            row.AddChild(hb);

            var icon = new TextureRect { Texture = ItemDb.Icon(item.ItemId), CustomMinimumSize = new Vector2(30, 30), ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize, StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered };
            hb.AddChild(icon);
            var nome = MakeLabel($"{ItemDb.DisplayName(item.ItemId)}  x{item.Amount}", 12, color: EstiloV3.Tinta);
            nome.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
            nome.ClipText = true;
            hb.AddChild(nome);
            var campo = new LineEdit { Text = "0", CustomMinimumSize = new Vector2(70, 28), Alignment = HorizontalAlignment.Center, MaxLength = 5 };
            EstiloV3.Campo(campo);
            hb.AddChild(campo);
            // Each row captures its own amount, so its "Tudo" button fills in that item's full
            // count.
            int max = item.Amount;
            var all = EstiloV3.BotaoV3(Lang.T("Tudo"), () => campo.Text = max.ToString());
            all.CustomMinimumSize = new Vector2(56, 28);
            hb.AddChild(all);
            vbox.AddChild(row);
            _linhas.Add((item, campo));
        }

        // Window height follows the visible rows. With 3 items, y = 76 + 132 + 10 = 218, the size
        // becomes 264, and the footer sits at 223.
        y += visiveis * Linha + 10;
        Size = new Vector2(Largura, y + 46);

        var rodape = new HBoxContainer { Position = new Vector2(12, Size.Y - 41), Size = new Vector2(Largura - 24, 30), Alignment = BoxContainer.AlignmentMode.End };
        rodape.AddThemeConstantOverride("separation", 8);
        var cancel = EstiloV3.BotaoV3(Lang.T("Cancelar"), Close);
        var ok = EstiloV3.BotaoV3(Lang.T("Confirmar"), Confirmar, true);
        cancel.CustomMinimumSize = ok.CustomMinimumSize = new Vector2(100, 30);
        rodape.AddChild(cancel);
        rodape.AddChild(ok);
        AddChild(rodape);
        Open();
    }

    private void Confirmar()
    {
        var lista = new List<(int, int)>();
        foreach (var (item, campo) in _linhas)
        {
            // Empty, non-numeric, zero or negative text is skipped. A value above the held amount
            // is lowered to that amount.
            if (int.TryParse(campo.Text.Trim(), out int q) && q > 0)
                lista.Add((item.Index, Math.Min(q, item.Amount)));
        }
        // If no row has a usable quantity, the window stays open and no callback is sent.
        if (lista.Count == 0) return;
        // This is set before the callback so that the Close call below does not also send an empty
        // list.
        _respondeu = true;
        _enviar(_tipo, lista);
        Close();
    }

    public override void Close()
    {
        // Cancelar, or any close without a confirmation, reports an empty choice list.
        if (!_respondeu)
        {
            _respondeu = true;
            _enviar(_tipo, new List<(int, int)>());
        }
        base.Close();
        QueueFree();
    }
}
