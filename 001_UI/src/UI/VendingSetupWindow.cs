using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using EvneVik.Core;
using EvneVik.Data;
using EvneVik.Game;

namespace EvneVik.UI;

/// <summary>
/// Monta a loja pessoal: nome, e por item do carrinho a quantidade a vender e o preco.
/// A ultima loja montada fica guardada por personagem e e lembrada ao abrir.
/// </summary>
public partial class VendingSetupWindow : ThemedWindow
{
    /// <summary>
    /// A moeda da loja; define o sufixo e a cor dos precos.
    /// </summary>
    public string Currency = "Zeny";

    /// <summary>
    /// Receives the shop title and one tuple per sold row, where deck is the cart item's Index, not
    /// its ItemId.
    /// </summary>
    public Action<string, List<(int deck, int qty, int price)>>? SendOpen;
    public Action? SendCancel;

    private LineEdit _title = null!;
    private Label _currency = null!;
    private VBoxContainer _rows = null!;
    private readonly List<VendRow> _vendRows = new();
    private Label _count = null!;
    /// <summary>
    /// Maximum number of distinct items, set by each Begin call and read by UpdateCount and
    /// Confirm.
    /// </summary>
    private int _slots;

    /// <summary>
    /// Inclusive threshold: a price of exactly 10,000,000 already triggers the written-out
    /// confirmation.
    /// </summary>
    private const long LimiteExtenso = 10_000_000;

    public override void _Ready()
    {
        base._Ready();
        Title = "Abrir loja";
        Size = new Vector2(560, 494);

        var col = new VBoxContainer { Position = new Vector2(14, 36), CustomMinimumSize = new Vector2(532, 0) };
        col.AddThemeConstantOverride("separation", 6);
        AddChild(col);

        col.AddChild(MakeLabel(Lang.T("Nome da loja"), 11, true, UiTheme.OrangeLight));
        _title = new LineEdit
        {
            PlaceholderText = "Ex.: Pocoes baratas!", MaxLength = 70,
            CustomMinimumSize = new Vector2(532, 30)
        };
        UiTheme.StyleLineEdit(_title);
        col.AddChild(_title);

        _currency = MakeLabel("", 12, true, UiTheme.OrangeLight);
        col.AddChild(_currency);

        _count = MakeLabel("", 11, false, UiTheme.TextDim);
        col.AddChild(_count);

        var scroll = new ScrollContainer { CustomMinimumSize = new Vector2(532, 300), HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled };
        col.AddChild(scroll);
        _rows = new VBoxContainer { CustomMinimumSize = new Vector2(518, 0) };
        _rows.AddThemeConstantOverride("separation", 3);
        scroll.AddChild(_rows);

        var buttons = new HBoxContainer { Alignment = BoxContainer.AlignmentMode.End };
        buttons.AddThemeConstantOverride("separation", 8);
        buttons.AddChild(UiTheme.Button("Cancelar", () => Close(), false));
        buttons.AddChild(UiTheme.Button("Abrir loja", Confirm, true));
        col.AddChild(buttons);
    }

    /// <summary>
    /// Monta a janela com os itens do carrinho, lembra a ultima loja e abre.
    /// </summary>
    public void Begin(int slots)
    {
        _slots = slots;
        _currency.Text = Lang.F("Moeda da loja: {0}", Currency);
        _currency.AddThemeColorOverride("font_color", VendCurrency.Tint(Currency));

        // Clearing _vendRows along with the queued children keeps the counts and the save file
        // limited to the rows built by this call.
        foreach (Node child in _rows.GetChildren()) child.QueueFree();
        _vendRows.Clear();
        foreach (var it in Cart.Items.Values.OrderBy(item => item.Index))
        {
            var row = new VendRow(it.ItemId, it, Lang.F("No carrinho: {0}", it.Amount), it.Amount,
                true, 0, null, VendCurrency.Suffix(Currency));
            // Every change to a row recomputes the item counter.
            row.Changed += UpdateCount;
            _rows.AddChild(row);
            _vendRows.Add(row);
        }
        // Runs after the rows exist, because saved entries are matched to rows by ItemId. It runs
        // before the default title is set, so a saved title wins over the generated one, and a
        // title already in the field wins over both.
        Lembrar();
        if (string.IsNullOrWhiteSpace(_title.Text))
            _title.Text = Lang.F("Loja de {0}", Enc.ToDisplay(Session.Current?.Name ?? ""));
        UpdateCount();
        Open();
        // Comes after UpdateCount so that the empty-cart hint replaces the counter text.
        if (_vendRows.Count == 0)
            _count.Text = Lang.T("Seu carrinho esta vazio. Coloque itens nele primeiro (Alt+W).");
    }

    /// <summary>Marca a quantidade/preco da primeira linha para o teste automatico.</summary>
    public void TestFill(int amount, int price)
    {
        if (_vendRows.Count == 0) return;
        // Clamped to the row's maximum, so asking for more than the cart holds sells everything
        // available.
        _vendRows[0].Amount.Value = Math.Min(amount, _vendRows[0].Amount.MaxValue);
        _vendRows[0].Price.Value = price;
        // Confirm fires on its own after 1.2 seconds, giving the spin values time to settle.
        GetTree().CreateTimer(1.2, true, false, false).Timeout += Confirm;
    }

    private void UpdateCount()
    {
        // Counts rows with a quantity above zero even when their price is zero, so this number can
        // be higher than what Confirm will actually send.
        int escolhidas = _vendRows.Count(r => r.Amount.Value > 0);
        _count.Text = Lang.F("Itens na loja: {0}/{1}   (duplo clique: tudo  ·  clique direito: descricao)", escolhidas, _slots);
        _count.AddThemeColorOverride("font_color",
            escolhidas > _slots ? new Color(1f, 0.45f, 0.4f) : UiTheme.TextDim);
    }

    private void Confirm()
    {
        var itens = new List<(int deck, int qty, int price)>();
        var precos = new List<string>();
        foreach (var row in _vendRows)
        {
            row.Amount.Apply();
            row.Price.Apply();
            // Rows with a zero quantity or a zero price are dropped silently instead of reported
            // as errors.
            if (row.Amount.Value <= 0 || row.Price.Value <= 0) continue;
            itens.Add((row.Item.Index, (int)row.Amount.Value, (int)row.Price.Value));
            // Precos a partir do limite pedem confirmacao, com o valor por extenso.
            if (row.Price.Value >= LimiteExtenso)
                precos.Add(Lang.F("{0}: {1} {2} ({3})",
                    ItemDb.DisplayName(row.ItemId, true),
                    ((long)row.Price.Value).ToString("N0"),
                    VendCurrency.Suffix(Currency),
                    PorExtenso((long)row.Price.Value)));
        }
        // The empty check comes before the slot check. Both only write to the counter label and
        // leave the window open.
        if (itens.Count == 0)
        {
            _count.Text = Lang.T("Escolha pelo menos um item com quantidade e preco.");
            return;
        }
        if (itens.Count > _slots)
        {
            _count.Text = Lang.F("Voce so pode vender {0} itens diferentes.", _slots);
            return;
        }
        // A blank or whitespace-only name falls back to "Loja"; otherwise surrounding spaces are
        // trimmed.
        string title = string.IsNullOrWhiteSpace(_title.Text) ? "Loja" : _title.Text.Trim();
        if (precos.Count > 0)
        {
            // Only a positive answer sends. Choosing "Corrigir" keeps the window and its values so
            // the player can edit.
            ConfirmDialog.Ask(
                Lang.T("Conferir precos"),
                Lang.T("Estes precos estao altos. Confira:") + "\n" + string.Join("\n", precos),
                Lang.T("Abrir loja"), Lang.T("Corrigir"),
                ok => { if (ok) Enviar(title, itens); });
            return;
        }
        Enviar(title, itens);
    }

    private void Enviar(string title, List<(int deck, int qty, int price)> itens)
    {
        // The draft is saved before notifying, so the next Begin recalls exactly the shop that was
        // sent.
        Guardar(title);
        SendOpen?.Invoke(title, itens);
        // Hides the window directly instead of calling Close, so SendCancel does not fire after a
        // successful open.
        Visible = false;
    }

    // ---- ultima loja montada, por personagem ----------------------------------

    private static string CaminhoRascunho()
        => $"user://loja_{Session.Current?.CharId ?? 0}.json";

    /// <summary>
    /// Writes the title plus an ItemId-to-[quantity, price] map. Rows that share an ItemId
    /// overwrite each other, and the last one wins.
    /// </summary>
    private void Guardar(string titulo)
    {
        try
        {
            var itens = new Godot.Collections.Dictionary();
            foreach (var row in _vendRows)
            {
                if (row.Amount.Value <= 0 || row.Price.Value <= 0) continue;
                itens[row.ItemId.ToString()] = new Godot.Collections.Array { row.Amount.Value, row.Price.Value };
            }
            var dados = new Godot.Collections.Dictionary { ["titulo"] = titulo, ["itens"] = itens };
            // Write mode replaces the previous file. If the open fails, the call returns null and
            // nothing is stored.
            using var arq = FileAccess.Open(CaminhoRascunho(), FileAccess.ModeFlags.Write);
            arq?.StoreString(Json.Stringify(dados));
        }
        catch (Exception e)
        {
            Log.Warn("Loja: nao deu para guardar - " + e.Message);
        }
    }

    /// <summary>
    /// Any read or parse failure is logged and leaves the rows as Begin built them.
    /// </summary>
    private void Lembrar()
    {
        try
        {
            if (!FileAccess.FileExists(CaminhoRascunho())) return;
            using var arq = FileAccess.Open(CaminhoRascunho(), FileAccess.ModeFlags.Read);
            if (arq == null) return;
            var raiz = Json.ParseString(arq.GetAsText()).AsGodotDictionary();
            if (raiz == null) return;
            if (raiz.TryGetValue("titulo", out var titulo) && string.IsNullOrWhiteSpace(_title.Text))
                _title.Text = titulo.AsString();
            if (!raiz.TryGetValue("itens", out var itensG)) return;
            var itens = itensG.AsGodotDictionary();
            foreach (var row in _vendRows)
            {
                if (!itens.TryGetValue(row.ItemId.ToString(), out var v)) continue;
                var par = v.AsGodotArray();
                // Entries that are not exactly a two-element [quantity, price] array are ignored.
                if (par == null || par.Count != 2) continue;
                // The saved quantity is capped at the row's current maximum, because the cart may
                // now hold fewer. The price is restored unchanged.
                row.Amount.Value = Math.Min(par[0].AsDouble(), row.Amount.MaxValue);
                row.Price.Value = par[1].AsDouble();
            }
        }
        catch (Exception e)
        {
            Log.Warn("Loja: nao deu para lembrar a ultima - " + e.Message);
        }
    }

    /// <summary>Valor por extenso no plural do portugues ("um milhao e quinhentos mil").</summary>
    public static string PorExtenso(long n)
    {
        // Splits n into billions, millions, thousands and units. For example, 1,500,000 gives "um
        // milhao" and "quinhentos mil", units are 0 and skipped, and the final join yields "um
        // milhao e quinhentos mil".
        if (n == 0) return "zero";
        string[] u = { "", "um", "dois", "tres", "quatro", "cinco", "seis", "sete", "oito", "nove",
            "dez", "onze", "doze", "treze", "quatorze", "quinze", "dezesseis", "dezessete", "dezoito", "dezenove" };
        string[] d = { "", "", "vinte", "trinta", "quarenta", "cinquenta", "sessenta", "setenta", "oitenta", "noventa" };
        string[] c = { "", "cento", "duzentos", "trezentos", "quatrocentos", "quinhentos", "seiscentos", "setecentos", "oitocentos", "novecentos" };
        var grupos = new List<(long escala, string sing, string plu)>
        {
            (1_000_000_000, "bilhao", "bilhoes"), (1_000_000, "milhao", "milhoes"),
            (1_000, "mil", "mil"), (1, "", "")
        };
        var pedacos = new List<string>();
        foreach (var (escala, sing, plu) in grupos)
        {
            long q = n / escala;
            n %= escala;
            if (q == 0) continue;
            if (escala == 1)
            {
                pedacos.Add(Trio((int)q, u, d, c));
                continue;
            }
            // Exactly one thousand is "mil", not "um mil". For 1,000 this gives "mil" by itself.
            if (escala == 1_000 && q == 1)
            {
                pedacos.Add("mil");
                continue;
            }
            pedacos.Add(Trio((int)q, u, d, c) + " " + (q == 1 ? sing : plu));
        }
        // All pieces but the last are joined with commas and the last with " e ". For example,
        // 2,003,040 becomes "dois milhoes, tres mil e quarenta".
        return pedacos.Count == 1
            ? pedacos[0]
            : string.Join(", ", pedacos.Take(pedacos.Count - 1)) + " e " + pedacos[^1];
    }

    /// <summary>
    /// Spells 1 to 999. For example, 245 becomes c[2] "duzentos", d[4] "quarenta" and u[5] "cinco",
    /// giving "duzentos e quarenta e cinco".
    /// </summary>
    private static string Trio(int q, string[] u, string[] d, string[] c)
    {
        // Exactly 100 is "cem", while 101 and above use "cento", as in "cento e um".
        if (q == 100) return "cem";
        var partes = new List<string>();
        if (q >= 100) { partes.Add(c[q / 100]); q %= 100; }
        // Values below 20 skip the tens table and go straight to u, so 15 gives "quinze".
        if (q >= 20) { partes.Add(d[q / 10]); q %= 10; }
        if (q > 0) partes.Add(u[q]);
        return string.Join(" e ", partes);
    }

    public override void Close()
    {
        // The Visible check stops a cancel from being sent after Enviar has already hidden the
        // window.
        if (Visible) SendCancel?.Invoke();
        base.Close();
    }
}
