using EvneVik.Data;

namespace EvneVik.UI;

/// <summary>Passos do teste --testrunas sobre a janela de runas.</summary>
public partial class RuneWindow
{
    /// <summary>Entrega à janela viva as tabuas (id, grau) como resposta do servidor, cada uma na sua tag do RuneDb, e mostra a tag da primeira.</summary>
    public void BeginTags(Func<RuneWindow> janela, params (int Id, int Grau)[] tabuas)
    {
        RuneWindow w = janela();
        // An id with no tag in RuneDb falls back to the window's current tag, because the default
        // pair's key is w._tag.
        int TagDe(int id) => RuneDb.Tabuas.FirstOrDefault(kv => kv.Value.Any(t => t.Id == id), new(w._tag, null)).Key;
        // A repeated id keeps only its first grade. Each tag gets one TabuasDaTag call with its
        // whole group.
        foreach (var g in tabuas.DistinctBy(t => t.Id).GroupBy(t => TagDe(t.Id)))
            w.TabuasDaTag(g.Key, g.Select(t => (t.Id, t.Grau, 0)));
        if (tabuas.Length > 0) w.TestMostrar(0, TagDe(tabuas[0].Id));
    }

    /// <summary>Abre a aba Desmontar com a primeira carta desmontável da lista marcada.</summary>
    public void DoOpenDesmontar()
    {
        // ??= keeps a card that is already marked. With no unequipped dismountable card, the mark
        // stays null.
        _carta ??= Game.Inventory.Items.Values.Where(c => RuneDb.ItensDesmonte.ContainsKey(c.ItemId) && !c.IsEquipped)
            .OrderBy(c => ItemDb.DisplayName(c.ItemId, true)).FirstOrDefault();
        TestMostrar(1, 0);
    }

    /// <summary>Confirma o desmonte da carta marcada, como o primeiro botão do rodapé.</summary>
    public void Desmonta()
    {
        if (_modo == 1 && _botao1 is { Disabled: false }) _acao1?.Invoke();
    }

    /// <summary>Fecha a janela (avisa o servidor por Closed).</summary>
    public void ExitRunas() => Close();
}
