/*
 * Builds a form that opens a buy shop: a name, a zeny spending limit, and one row per distinct
 * non-equipment item in the inventory with quantity and price boxes. Montar builds every control
 * and opens the window, so it has to run first. Confirmar keeps the rows whose quantity and price
 * are both positive, checks them against the slot count and the name, and passes them to Abrir.
 * Close calls Desistir instead, and _feito makes sure only one of the two callbacks ever runs.
 */
using System.Collections.Generic;
using Godot;
using EvneVik.Core;
using EvneVik.Data;
using EvneVik.Net;
using EvneVik.UI;

namespace EvneVik.Game;

// Abrir uma loja de compra: um nome, um limite de zeny disposto e, para cada item que voce
// tem na mochila, quantos quer comprar e por quanto.
public partial class MinhaCompraWindow : ThemedWindow
{
    const float W = 460;
    const float H = 440;
    const float PAD = 14;

    LineEdit _nome;
    SpinBox _limite;
    VBoxContainer _linhas;            // uma linha por item selecionavel
    Label _aviso;
    /// <summary>
    /// Receives the trimmed shop name, the spending limit and the filled rows as (itemId, quantity,
    /// unit price).
    /// </summary>
    System.Action<string, long, List<(int itemId, int qtd, int preco)>> Abrir;
    System.Action Desistir;
    /// <summary>
    /// The greatest number of different items the shop may list; Confirmar checks against it.
    /// </summary>
    int _vagas;
    /// <summary>
    /// Set once the shop is opened, cancelled or closed, so that neither Abrir nor Desistir runs a
    /// second time.
    /// </summary>
    bool _feito;

    // Uma linha por item na mochila: [ tex | nome | Qtd | Preco ]
    readonly List<(int itemId, SpinBox qtd, SpinBox preco)> _itens = new();

    public void Montar(int vagas, long zeny, System.Action<string, long, List<(int itemId, int qtd, int preco)>> abrir, System.Action desistir)
    {
        _vagas = vagas;
        Abrir = abrir;
        Desistir = desistir;

        Title = "Abrir loja de compra";
        Size = new Vector2(W, H);

        float y = 38;
        var lNome = MakeLabel(Lang.T("Nome da loja"), 11, bold: true, color: UiTheme.OrangeLight);
        lNome.Position = new Vector2(PAD, y);
        AddChild(lNome);
        var lZ = MakeLabel(Lang.T("Gastar no maximo (z)"), 11, bold: true, color: UiTheme.OrangeLight);
        lZ.Position = new Vector2(296, y);
        AddChild(lZ);
        y += 18;

        _nome = new LineEdit { Position = new Vector2(PAD, y), Size = new Vector2(270, 30), MaxLength = 36, Text = Lang.T("Compro itens") };
        UiTheme.StyleLineEdit(_nome);
        AddChild(_nome);

        // Both bounds come from the current zeny capped at 99,990,000. The first is raised to at
        // least 1, so a character with 0 zeny still gets a nonzero bound.
        _limite = MakeSpin(System.Math.Max(1L, System.Math.Min(zeny, 99_990_000L)), System.Math.Min(zeny, 99_990_000L), 150);
        _limite.Position = new Vector2(296, y);
        AddChild(_limite);
        y += 38;

        _aviso = MakeLabel(Lang.F("Escolha ate {0} itens: quantos comprar e quanto pagar por cada um.", vagas), 11, false, UiTheme.TextDim);
        _aviso.Position = new Vector2(PAD, y);
        _aviso.Size = new Vector2(W - 2 * PAD, 18);
        AddChild(_aviso);
        y += 22;

        // The height fills the space down to 50 px above the bottom, which leaves room for the
        // buttons placed at H - 42.
        var scroll = new ScrollContainer
        {
            Position = new Vector2(PAD, y),
            Size = new Vector2(W - 2 * PAD, H - y - 50),
            HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled,
        };
        AddChild(scroll);
        _linhas = new VBoxContainer { CustomMinimumSize = new Vector2(420, 0) };
        _linhas.AddThemeConstantOverride("separation", 4);
        scroll.AddChild(_linhas);

        // The inventory can hold several stacks with the same ItemId, and only the first stack
        // found gets a row.
        var vistos = new HashSet<int>();
        foreach (var it in Inventory.Items.Values)
        {
            if (it.IsEquipable || it.IsEquipped) continue;   // equipamento nao entra na loja
            if (!vistos.Add(it.ItemId)) continue;            // nao repete o mesmo item

            var linha = new HBoxContainer();
            linha.AddThemeConstantOverride("separation", 6);

            linha.AddChild(new TextureRect
            {
                Texture = ItemDb.Icon(it.ItemId), CustomMinimumSize = new Vector2(24, 24),
                ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize, StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered,
            });

            var lbl = MakeLabel(ItemDb.DisplayName(it.ItemId), 12, false, UiTheme.Text);
            lbl.CustomMinimumSize = new Vector2(170, 0);
            lbl.ClipText = true;
            lbl.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
            linha.AddChild(lbl);

            // The quantity is capped so the bought amount plus what is already held stays within
            // 9999; holding 300 allows up to 9699.
            var qtd = MakeSpin(9999 - it.Amount, 0, 84);
            qtd.TooltipText = Lang.T("Quantos comprar");
            linha.AddChild(qtd);

            var preco = MakeSpin(99_990_000, 0, 110);
            preco.TooltipText = Lang.T("Preco de cada um, em zeny");
            linha.AddChild(preco);

            _linhas.AddChild(linha);
            _itens.Add((it.ItemId, qtd, preco));
        }

        // With no rows, Confirmar can only ever report that nothing is filled in.
        if (_itens.Count == 0)
            _aviso.Text = Lang.T("Voce nao tem na mochila nenhum item que possa ser comprado em loja.");

        var botoes = new HBoxContainer { Position = new Vector2(PAD, H - 42), Size = new Vector2(W - 2 * PAD, 30) };
        botoes.Alignment = BoxContainer.AlignmentMode.End;
        botoes.AddThemeConstantOverride("separation", 8);
        // Cancelling goes through Close, so the owner is notified through Desistir.
        botoes.AddChild(UiTheme.Button(Lang.T("Cancelar"), Close));
        botoes.AddChild(UiTheme.Button(Lang.T("Abrir loja"), Confirmar, primary: true));
        AddChild(botoes);

        Open();
    }

    void Confirmar()
    {
        var itens = new List<(int itemId, int qtd, int preco)>();
        // Rows with a zero quantity or zero price are dropped without any warning.
        foreach (var (itemId, qtd, preco) in _itens)
            if (qtd.Value > 0 && preco.Value > 0)
                itens.Add((itemId, (int)qtd.Value, (int)preco.Value));

        if (itens.Count == 0) { _aviso.Text = Lang.T("Preencha a quantidade e o preco de pelo menos um item."); return; }
        // The slot limit counts only the filled rows, so the list may show more items than the
        // shop can hold.
        if (itens.Count > _vagas) { _aviso.Text = Lang.F("Cabem so {0} itens diferentes nessa loja.", _vagas); return; }
        var nome = _nome.Text.Trim();
        if (nome.Length == 0) { _aviso.Text = Lang.T("De um nome para a loja."); return; }

        // The flag is set before the callback, so the Encerrar call that follows, or a later
        // Close, cannot also fire Desistir.
        _feito = true;
        Abrir?.Invoke(nome, (long)_limite.Value, itens);
        Encerrar();
    }

    public override void Close()
    {
        // Desistir runs only if nothing has finished yet, and setting the flag first stops a
        // repeated Close from calling it again.
        if (!_feito) { _feito = true; Desistir?.Invoke(); }
        Encerrar();
    }

    /// <summary>Teste: pede 1 unidade do primeiro item, a 1 zeny cada, e abre a loja.</summary>
    public void Testar()
    {
        // Does nothing once the window has been freed or already finished.
        if (!IsInstanceValid(this) || _feito) return;
        if (_itens.Count > 0) { _itens[0].qtd.Value = 1; _itens[0].preco.Value = 1; }
        Log.Info($"[compra] teste: {_itens.Count} itens na lista");
        Confirmar();
    }

    public void Encerrar()
    {
        // Marking the window finished here means that closing it after Encerrar is called directly
        // does not trigger Desistir.
        _feito = true;
        Visible = false;
        QueueFree();
    }
}
