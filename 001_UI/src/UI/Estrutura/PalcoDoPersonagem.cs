using Godot;
using System.Collections.Generic;

namespace EvneVik.UI;

/// <summary>Palco atras do personagem: arco claro com pilares.</summary>
public partial class PalcoDoPersonagem : Control
{
    public override void _Draw()
    {
        var area = new Rect2(Vector2.Zero, Size);
        A.H.A(this, area, 12f, A.H.b(), UiTheme.TitleBottom);

        float cx = this.Size.X / 2f;
        float topo = 26f;
        float rx = this.Size.X * 0.36f;
        float baseY = this.Size.Y * 0.72f;

        var arco = new List<Vector2> { new(cx - rx, baseY) };
        const int segs = 24;
        for (int i = 0; i <= segs; i++)
        {
            float ang = Mathf.Pi + Mathf.Pi * i / segs;
            arco.Add(new Vector2(cx + Mathf.Cos(ang) * rx, topo + rx + Mathf.Sin(ang) * rx));
        }

        arco.Add(new Vector2(cx + rx, baseY));
        A.H.A(this, arco.ToArray(), new Color(1f, 1f, 1f, 0.85f), UiTheme.SobreLinha);
        A.H.A(this, arco.ToArray(), A.H.c(), 1.5f);

        foreach (int lado in new[] { -1, 1 })
        {
            float x = cx + (lado * (rx + 16));
            var pilar = new Rect2(x - 8, topo + 40, 16, baseY - topo - 40);
            A.H.A(this, pilar, 3f, A.H.b(), A.H.c());
            A.H.A(this, pilar, 3f, A.H.c().Darkened(0.1f), 1f);
            this.DrawRect(new Rect2(x - 11, topo + 34, 22, 7f), UiTheme.SobreLinha);
        }

        A.H.A(this, area, 12f, A.H.c(), 1.5f);
    }
}
