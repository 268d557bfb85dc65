/*
 * Static drawing helpers for an inventory window: item cells, a header, a magnifier icon, side
 * tabs, a load bar and a row of keyboard hints. Each method draws straight onto the CanvasItem it
 * is given, so it has to be called from that item's draw callback, where Godot allows drawing. No
 * state is kept between calls; layout comes only from the constants and the rectangles passed in.
 * Aba is the single source of tab geometry, used both for drawing tabs and by callers for click
 * hit-testing.
 */
using System.Linq;
using Godot;
using EvneVik.Data;
using EvneVik.Game;

namespace EvneVik.UI;

public static class GradeV3
{
    public static readonly string[] Abas = ["Todos", "Equip", "Consumo", "Materiais"];
    public const float Cell = 46, SideW = 78, TabH = 30;

    /// <summary>
    /// Draws one cell in local coordinates (0,0)-(Cell,Cell). The frame is inset 3 px, giving a
    /// 40×40 box at (3,3). Layers go frame, icon, count, refine badge, then the damage tint last so
    /// it covers everything. An empty cell gets a faded fill and never a hover border.
    /// </summary>
    public static void Celula(CanvasItem c, InvItem? item, bool sobre)
    {
        var r = new Rect2(3, 3, Cell - 6, Cell - 6);
        var cantos = EstiloV3.Cantos(r, 3);
        c.DrawPolygon(cantos, EstiloV3.Degrade(cantos, r,
            item != null ? EstiloV3.C("f7faff") : new Color(EstiloV3.C("f7faff"), 0.55f),
            item != null ? EstiloV3.C("ffffff") : new Color(EstiloV3.C("ffffff"), 0.55f)));
        c.DrawStyleBox(EstiloV3.Caixa(new Color(0, 0, 0, 0), (sobre && item != null) ? EstiloV3.Azul : EstiloV3.Linha, 1, 3), r);
        if (item == null) return;

        var icone = ItemDb.Icon(item.ItemId, item.Identified);
        // The 32×32 icon spans x 7..39, centered on 23 = Cell/2. Hovering raises it one pixel (y 4
        // instead of 5). Unidentified items are tinted grey-blue.
        if (icone != null)
            c.DrawTextureRect(icone, new Rect2(7, 7 - (sobre ? 3 : 2), 32, 32), false,
                item.Identified ? Colors.White : new Color(0.7f, 0.7f, 0.8f, 1));
        if (item.Amount > 1)
        {
            // Contorno claro atrás do número.
            var pos = new Vector2(0, Cell - 6);
            foreach (Vector2 d in new[] { new Vector2(-1, 0), new Vector2(1, 0), new Vector2(0, -1), new Vector2(0, 1) })
                c.DrawString(EstiloV3.F(900), pos + d, item.Amount.ToString(), HorizontalAlignment.Right, Cell - 6, 10, EstiloV3.Papel);
            c.DrawString(EstiloV3.F(900), pos, item.Amount.ToString(), HorizontalAlignment.Right, Cell - 6, 10, EstiloV3.C("072a49"));
        }
        if (item.Refine > 0)
        {
            // Selo de refinamento: laranja de aviso com letras brancas.
            var badge = new Rect2(4, 3, EstiloV3.F(900).GetStringSize($"+{item.Refine}", HorizontalAlignment.Left, -1, 9).X + 6, 12);
            c.DrawStyleBox(EstiloV3.Caixa(EstiloV3.C("f39a3c"), EstiloV3.C("f39a3c"), 0, 4), badge);
            c.DrawString(EstiloV3.F(900), new Vector2(badge.Position.X + 3, badge.End.Y - 2.5f), $"+{item.Refine}", HorizontalAlignment.Left, -1, 9, Colors.White);
        }
        if (item.Damaged) c.DrawRect(r, new Color(0.8f, 0.1f, 0.1f, 0.25f), true);
    }

    // ---- cabeçalho ----
    public static void Topo(CanvasItem c, Rect2 r, Texture2D? icone, string titulo, string sub,
        string conta, bool contaCheia)
    {
        var cantos = EstiloV3.Cantos(r, 7);
        c.DrawPolygon(cantos, cantos.Select(p => EstiloV3.C("e6f0fb").Lerp(EstiloV3.C("cfe0f1"), (p.X - r.Position.X) / r.Size.X)).ToArray());
        c.DrawStyleBox(EstiloV3.Caixa(new Color(0, 0, 0, 0), EstiloV3.Linha, 1, 7), r);
        // The vertical centering uses TabH + 10 (= 40) as the height, which equals the 40 px
        // medallion, so it is exactly centered. The icon's -15 offset and TabH size only stay
        // centered while TabH is 30.
        var medalhao = new Rect2(r.Position.X + 10, r.Position.Y + (r.Size.Y - TabH - 10) / 2f, 40, 40);
        // A copy offset 2 px down is drawn first, acting as a drop shadow.
        c.DrawStyleBox(EstiloV3.Caixa(EstiloV3.Linha, EstiloV3.Linha, 0, 9), new Rect2(medalhao.Position + new Vector2(0, 2), medalhao.Size));
        c.DrawStyleBox(EstiloV3.Caixa(EstiloV3.Papel, EstiloV3.C("ffffff"), 1, 9), medalhao);
        if (icone != null)
            c.DrawTextureRect(icone, new Rect2(medalhao.GetCenter() - new Vector2(15, 15), new Vector2(TabH, TabH)), false);
        float x = medalhao.End.X + 10;
        c.DrawString(EstiloV3.F(900), new Vector2(x, r.Position.Y + r.Size.Y / 2f - 2), titulo, HorizontalAlignment.Left, -1, 14, EstiloV3.Marinho);
        // The subtitle is clipped 90 px short of the right edge so it never runs into the
        // right-aligned count.
        c.DrawString(EstiloV3.F(), new Vector2(x, r.Position.Y + r.Size.Y / 2f + 13), sub, HorizontalAlignment.Left, r.End.X - x - 90, 10, EstiloV3.Apagado);
        c.DrawString(EstiloV3.F(900), new Vector2(r.Position.X, r.Position.Y + r.Size.Y / 2f + 1), conta, HorizontalAlignment.Right,
            r.Size.X - 12, 16, contaCheia ? EstiloV3.Vermelho : EstiloV3.Marinho);
        c.DrawString(EstiloV3.F(), new Vector2(r.Position.X, r.Position.Y + r.Size.Y / 2f + 15), Core.Lang.T("itens"), HorizontalAlignment.Right, r.Size.X - 12, 10, EstiloV3.Apagado);
    }

    /// <summary>
    /// A ring of radius 5.5 with a handle running diagonally down-right from (4,4) to (8,8) off the
    /// center.
    /// </summary>
    public static void Lupa(CanvasItem c, Vector2 centro)
    {
        c.DrawArc(centro, 5.5f, 0, Mathf.Tau, 20, EstiloV3.Azul, 2, true);
        c.DrawLine(centro + new Vector2(4, 4), centro + new Vector2(8, 8), EstiloV3.Azul, 2.4f, true);
    }

    // ---- abas em pills (posição reutilizada pelo cliente para o clique) ----
    public static Rect2 Aba(float x, float y, int i)
        => new(x, y + 6 + i * (TabH + 4), SideW - 4, TabH);

    public static void DesenharAbas(CanvasItem c, float x, float y, int aba, bool buscando)
    {
        for (int i = 0; i < Abas.Length; i++)
        {
            var r = Aba(x, y, i);
            // While searching, no tab is highlighted, even the selected one.
            bool viva = i == aba && !buscando;
            var pill = new StyleBoxFlat
            {
                BgColor = viva ? EstiloV3.Azul : EstiloV3.C("ffffff"),
                BorderColor = viva ? EstiloV3.C("0455aa") : EstiloV3.C("c9dcef"),
                AntiAliasing = true, CornerRadiusTopLeft = 5, CornerRadiusBottomLeft = 5,
            };
            // Only the left corners are rounded and the right border is removed, so the extended
            // right side joins the frame without a seam.
            pill.SetBorderWidthAll(1); pill.BorderWidthRight = 0;
            if (viva) { pill.ShadowColor = new Color(EstiloV3.Azul, 0.3f); pill.ShadowSize = 2; }
            // Overshoot além da borda direita: ela mergulha na moldura da janela.
            c.DrawStyleBox(pill, new Rect2(r.Position, r.Size + new Vector2(viva ? 8 : 4, 0)));
            // The label is centered on the unextended width, so the overshoot does not shift it.
            c.DrawString(EstiloV3.F(800), new Vector2(r.Position.X, r.Position.Y + r.Size.Y / 2f + 4.5f),
                Core.Lang.T(Abas[i]), HorizontalAlignment.Center, r.Size.X, 12, viva ? Colors.White : EstiloV3.C("1a5fb8"));
        }
    }

    // ---- barra de carga com degradê e faixas de perigo ----
    public static void Barra(CanvasItem c, Rect2 r, float fracao)
    {
        fracao = Mathf.Clamp(fracao, 0, 1);
        c.DrawStyleBox(EstiloV3.Caixa(EstiloV3.C("e3ebf7"), EstiloV3.Linha, 1, 5), r);
        // Near-zero loads draw only the empty track.
        if (fracao <= 0.005f) return;
        // The color bands are below 0.5 green, from 0.5 to under 0.9 orange, and 0.9 or more red.
        // The gradient runs from the lighter fill toward the stronger tone.
        var preen = fracao >= 0.9f ? EstiloV3.C("d8414a") : fracao >= 0.5f ? EstiloV3.C("f39a3c") : EstiloV3.C("6fd39a");
        var bicho = fracao >= 0.9f ? EstiloV3.Vermelho : fracao >= 0.5f ? EstiloV3.C("f39a3c") : EstiloV3.Verde;
        // The fill is inset 1 px and never narrower than 5 px, so small loads stay visible. For
        // example, a 202 px bar at 0.25 gives (200 × 0.25) = 50 px.
        var preencher = new Rect2(r.Position + Vector2.One, new Vector2(Mathf.Max(5, (r.Size.X - 2) * fracao), r.Size.Y - 2));
        var cantos = EstiloV3.Cantos(preencher, 4);
        // Max(1, …) keeps the per-vertex gradient fraction from dividing by zero.
        c.DrawPolygon(cantos, cantos.Select(p => preen.Lerp(bicho, (p.X - preencher.Position.X) / Mathf.Max(1, preencher.Size.X))).ToArray());
    }

    // ---- dicas de teclado ----
    public static void Dicas(CanvasItem c, Vector2 pos, float largura, params (string atalho, string texto)[] partes)
    {
        float x = pos.X, y = pos.Y;
        foreach (var (atalho, texto) in partes)
        {
            float w1 = string.IsNullOrEmpty(atalho) ? 0 : EstiloV3.F().GetStringSize(Core.Lang.T(atalho), HorizontalAlignment.Left, -1, 9).X + 8;
            float w2 = EstiloV3.F(700).GetStringSize(Core.Lang.T(texto), HorizontalAlignment.Left, -1, 10).X;
            // Wrapping only happens when the part is not already at the line start. An oversized
            // part is therefore drawn overflowing instead of wrapping forever.
            if (x + w1 + w2 > pos.X + largura && x > pos.X) { x = pos.X; y += 17; }
            if (w1 > 0)
            {
                // The key cap is 15 px tall from 11 above the baseline, and 8 px wider than its
                // text (4 px padding each side).
                var r = new Rect2(x, y - 11, w1, 15);
                c.DrawStyleBox(EstiloV3.Caixa(EstiloV3.Papel, EstiloV3.C("aecbe7"), 1, 3), r);
                c.DrawString(EstiloV3.F(), new Vector2(x + 4, y), Core.Lang.T(atalho), HorizontalAlignment.Left, -1, 9, EstiloV3.C("1a5fb8"));
                x += w1 + 4;
            }
            c.DrawString(EstiloV3.F(700), new Vector2(x, y), Core.Lang.T(texto), HorizontalAlignment.Left, -1, 10, EstiloV3.Apagado);
            // Parts are separated by 12 px. The key-to-text gap is 4 px.
            x += w2 + 12;
        }
    }
}
