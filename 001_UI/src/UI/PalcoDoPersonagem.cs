/*
 * Paints a stage backdrop: a rounded card, then a pale arch filled with a gradient and outlined,
 * then a capped pillar on each side. The card outline is drawn last so it sits over everything
 * else.
 */
using Godot;
using System.Collections.Generic;

namespace EvneVik.UI;

/// <summary>Palco atras do personagem: arco claro com pilares.</summary>
public partial class PalcoDoPersonagem : Control
{
    public override void _Draw()
    {
        var area = new Rect2(Vector2.Zero, Size);
        ThemeArt.FillCard(this, area, 12f, ThemeArt.CardBody, UiTheme.TitleBottom);

        float cx = this.Size.X / 2f;
        float topo = 26f;
        float rx = this.Size.X * 0.36f;
        float baseY = this.Size.Y * 0.72f;

        // The polygon starts at the left base. Points at angles π to 2π trace the upper half of a
        // circle of radius rx centred at (cx, topo + rx), so i = 12 lands on (cx, topo). It closes
        // at the right base.
        var arco = new List<Vector2> { new(cx - rx, baseY) };
        const int segs = 24;
        for (int i = 0; i <= segs; i++)
        {
            float ang = Mathf.Pi + Mathf.Pi * i / segs;
            arco.Add(new Vector2(cx + Mathf.Cos(ang) * rx, topo + rx + Mathf.Sin(ang) * rx));
        }

        arco.Add(new Vector2(cx + rx, baseY));
        ThemeArt.FillGradient(this, arco.ToArray(), new Color(1f, 1f, 1f, 0.85f), UiTheme.SobreLinha);
        ThemeArt.Outline(this, arco.ToArray(), ThemeArt.SlotBorder, 1.5f);

        foreach (int lado in new[] { -1, 1 })
        {
            // Each pillar stands 16 px outside the arch radius. Its 22 px cap is drawn after the
            // body so it overlaps the pillar's top.
            float x = cx + (lado * (rx + 16));
            var pilar = new Rect2(x - 8, topo + 40, 16, baseY - topo - 40);
            ThemeArt.FillCard(this, pilar, 3f, ThemeArt.CardBody, ThemeArt.SlotBorder);
            ThemeArt.OutlineCard(this, pilar, 3f, ThemeArt.SlotBorder.Darkened(0.1f), 1f);
            this.DrawRect(new Rect2(x - 11, topo + 34, 22, 7f), UiTheme.SobreLinha);
        }

        ThemeArt.OutlineCard(this, area, 12f, ThemeArt.SlotBorder, 1.5f);
    }
}
