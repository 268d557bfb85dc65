/*
 * Shows a guild storage log as a window under the HUD root, listing who placed or took which item,
 * how many, at what refine and when. Mostrar finds the HUD root, closes any window it opened
 * before, then adds a new one and calls Preencher. Preencher either shows one message line or
 * builds a scrolling list of rows, sizes the window to match, adds a close button at the bottom
 * and opens it. The static field holds the last opened window so only one stays open.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Godot;
using EvneVik.Core;
using EvneVik.Data;
using EvneVik.Net;

namespace EvneVik.UI;

/// <summary>
/// Janela de Registro do armazem de guilda — historico de entradas e
/// retiradas (quem + o quê + quando).
/// </summary>
public partial class RegistroArmazemGuildaWindow : ThemedWindow
{
    private const float largura = 520f, alturaLinha = 30f;
    /// <summary>
    /// Holds the last window Mostrar created so the next call can close and free it.
    /// </summary>
    private static RegistroArmazemGuildaWindow? aberta;

    /// <summary>Uma linha do registro: item, quantidade, se colocou ou tirou,
    /// refino, quem e quando.</summary>
    public readonly record struct Entrada(int ItemId, int Qtd, bool Colocou, int Refino,
        string Quem, string Quando);

    public static void Mostrar(Node perto, int resultado, List<Entrada> lista)
    {
        // With no Control named HudRoot anywhere in the tree, nothing is shown.
        if (perto.GetTree().Root.FindChild("HudRoot", true, false) is not Control raiz) return;
        // IsInstanceValid skips a window already freed, for example by its own close button.
        if (aberta is not null && GodotObject.IsInstanceValid(aberta))
        {
            aberta.Close();
            aberta.QueueFree();
        }
        var janela = new RegistroArmazemGuildaWindow { Title = Lang.T("Registro do armazem da guilda"), V3 = true };
        aberta = janela;
        raiz.AddChild(janela);
        janela.Preencher(resultado, lista);
    }

    private void Preencher(int r, List<Entrada> l)
    {
        float y = 36f;
        // Result 3 gets the read-failure text; result 2 or an empty list gets the empty-log text.
        if (r == 2 || r == 3 || l.Count == 0)
        {
            Label lb = MakeLabel(Lang.T(r == 3 ? "Nao foi possivel ler o registro agora." :
                "O registro esta vazio."), 12, false, EstiloV3.Tinta);
            lb.Position = new Vector2(16f, y);
            lb.Size = new Vector2(largura - 32f, alturaLinha);
            AddChild(lb);
            // Here the window is 36 + 90 = 126 high.
            Size = new Vector2(largura, y + 90f);
        }
        else
        {
            // At most 12 rows are visible. With 20 entries the viewport is 12 × 30 = 360 high and
            // the rest scrolls.
            int show = System.Math.Min(l.Count, 12);
            var sc = new ScrollContainer
            {
                Position = new Vector2(12f, y),
                Size = new Vector2(largura - 24f, show * alturaLinha),
                HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled
            };
            sc.CustomMinimumSize = sc.Size;
            AddChild(sc);

            // With more than 12 entries the row width drops by 14, from 496 to 482, leaving room
            // for the vertical scrollbar.
            var lista = new VBoxContainer { CustomMinimumSize = new Vector2(largura - 24f - (l.Count > 12 ? 14 : 0), 0) };
            lista.AddThemeConstantOverride("separation", 2);
            sc.AddChild(lista);
            // Walks the list from its end, so the last entry is drawn at the top.
            for (int i = l.Count - 1; i >= 0; i--)
            {
                Entrada en = l[i];
                var row = new HBoxContainer { CustomMinimumSize = new Vector2(0, 28) };
                row.AddThemeConstantOverride("separation", 8);
                row.AddChild(new TextureRect { Texture = ItemDb.Icon(en.ItemId, true), CustomMinimumSize = new Vector2(24, 24), ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize, StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered });

                // A refine above zero adds a prefix, so 3 gives "+3 " before the name.
                string coisa = (en.Refino > 0 ? "+" + en.Refino + " " : "") + ItemDb.DisplayName(en.ItemId, true);
                // The count is shown as its absolute value, so a negative Qtd still reads as a
                // plain number. Colocou picks both the verb and the colour.
                Label ln = MakeLabel(Lang.F(en.Colocou ? "{0} colocou {1}x {2}" : "{0} tirou {1}x {2}", en.Quem, System.Math.Abs(en.Qtd), coisa), 12, false, en.Colocou ? EstiloV3.C("3bb46a") : EstiloV3.C("b5452f"));
                ln.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
                ln.ClipText = true;
                row.AddChild(ln);
                row.AddChild(MakeLabel(en.Quando, 11, false, EstiloV3.Apagado));

                lista.AddChild(row);
            }
            // With 5 entries the height is 36 + 5 × 30 + 56 = 242.
            Size = new Vector2(largura, y + show * alturaLinha + 56f);
        }

        var fechar = EstiloV3.BotaoV3(Lang.T("Fechar"), () => { Close(); QueueFree(); });
        // The button sits at x = 408, and 42 above the bottom edge of the size set above.
        fechar.Position = new Vector2(largura - 112f, Size.Y - alturaLinha - 12f);
        fechar.Size = new Vector2(100f, alturaLinha);
        AddChild(fechar);

        Open();
    }
}
