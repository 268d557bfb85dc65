using System.Collections.Generic;
using Godot;

namespace EvneVik.UI;

/// <summary>Mais cores do estilo v3 (lidas na hora pelo <see cref="EstiloV3.C"/>: seguem o tema) e cantos com raio por canto.</summary>
public static partial class EstiloV3
{
    /// <summary>Hex das superfícies, para o <see cref="C"/> de quem desenha.</summary>
    public const string HexSurface = "f3f7fd", HexSelected = "b9c9e6", PainelDeep = "f5f8fc";

    /// <summary>
    /// Properties, so C runs on every read and the color follows the current theme.
    /// </summary>
    public static Color Ouro       => C("e8ad2a");
    public static Color Fundo      => C("f1f4f9");
    public static Color PapelSel   => C("e8f0fc");
    public static Color PapelFundo => C("eef4fd");
    public static Color AzulClaro  => C("eaf6ff");
    public static Color AzulForte  => C("2f5fb8");
    public static Color Borda      => C("a3b2cc");
    public static Color BordaFraca => C("c6d0e0");
    public static Color Preto      => C("1e2a44");

    /// <summary>Como <see cref="Cantos(Rect2, float)"/>, com um raio por canto
    /// (topo-esq, topo-dir, baixo-dir, baixo-esq); raio 0 deixa o canto vivo.</summary>
    public static Vector2[] Cantos(Rect2 r, float te, float td, float bd, float be)
    {
        var pts = new List<Vector2>();
        void Canto(Vector2 quina, Vector2 dentro, float a0, float raio)
        {
            // Clamped to half the shorter side, so the two arcs on that side can meet but never
            // cross.
            raio = Mathf.Clamp(raio, 0f, Mathf.Min(r.Size.X, r.Size.Y) / 2f);
            if (raio <= 0f) { pts.Add(quina); return; }
            // Five points per corner, Pi/8 apart, make a quarter turn. Unlike the one-radius
            // Cantos, coincident points are kept here.
            for (var i = 0; i <= 4; i++)
            {
                var a = a0 + i * Mathf.Pi / 8f;
                pts.Add(quina + dentro * raio + new Vector2(Mathf.Cos(a), Mathf.Sin(a)) * raio);
            }
        }
        // Corners go clockwise on screen from the top-right, so te is added last.
        Canto(new(r.End.X, r.Position.Y), new(-1, 1), -Mathf.Pi / 2, td);
        Canto(r.End, new(-1, -1), 0, bd);
        Canto(new(r.Position.X, r.End.Y), new(1, -1), Mathf.Pi / 2, be);
        Canto(r.Position, new(1, 1), Mathf.Pi, te);
        return pts.ToArray();
    }
}
