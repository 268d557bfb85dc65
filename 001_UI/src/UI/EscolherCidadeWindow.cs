/*
 * Shows a fixed-width dialog where the player picks a city when the saved map is unavailable.
 * Abrir attaches the window to the parent and then calls Montar, which stacks a wrapped message
 * and one button per entry, sizes the window to fit, and opens it centered horizontally. Picking
 * an enabled button passes its index to the callback, then closes and frees the window.
 */
using System;
using System.Collections.Generic;
using Godot;
using EvneVik.Core;
using EvneVik.Data;

namespace EvneVik.UI;

/// <summary>Cidade onde entrar quando o mapa salvo nao esta no ar.
/// Devolve o indice da cidade escolhida.</summary>
public partial class EscolherCidadeWindow : ThemedWindow
{
    const float W = 340f;

    /// <summary>Abre a janelinha; <paramref name="escolher"/> recebe o indice escolhido.
    /// As cidades indisponiveis aparecem desabilitadas (feedback visual).</summary>
    public static void Abrir(Node pai, IReadOnlyList<(string Pt, bool Disponivel)> mapas, Action<int> escolher)
    {
        // With no parent the dialog is never shown and the callback is never called.
        if (pai == null) return;
        var w = new EscolherCidadeWindow { Title = Lang.T("Escolha onde entrar"), V3 = true };
        pai.AddChild(w);
        w.Montar(mapas, escolher);
    }

    void Montar(IReadOnlyList<(string Pt, bool Disponivel)> mapas, Action<int> escolher)
    {
        const float m = 16f, inner = W - 2 * m;
        float y = 38f;
        var lbl = MakeLabel(Lang.T("O mapa onde o seu personagem estava nao esta disponivel agora. Escolha uma cidade para entrar:"),
            12, color: EstiloV3.Tinta);
        lbl.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        lbl.Position = new Vector2(m, y); lbl.Size = new Vector2(inner, 40);
        AddChild(lbl);
        y += 50f;
        for (int k = 0; k < mapas.Count; k++)
        {
            var (pt, ok) = mapas[k];
            // Copying k gives each button's lambda its own index instead of the shared loop
            // variable.
            int idx = k;
            string nome = MapNames.Display(pt);
            var b = EstiloV3.BotaoV3(ok ? nome : Lang.F("{0} (fora do ar)", nome),
                () => { escolher(idx); Close(); QueueFree(); }, ok);
            b.Disabled = !ok;
            b.Position = new Vector2(m, y); b.Size = new Vector2(inner, 32);
            AddChild(b);
            y += 38f;
        }
        // Height follows the rows: with three cities y ends at 38 + 50 + 3 × 38 = 202, so the
        // window is 212 tall.
        Size = new Vector2(W, y + 10f);
        var v = UiTheme.ViewSize(this);
        // The window is horizontally centered, with its top edge a quarter of the way down the
        // view.
        Open(new Vector2((v.X - Size.X) / 2f, v.Y * 0.25f));
    }
}
