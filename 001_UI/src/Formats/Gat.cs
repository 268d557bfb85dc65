/*
 * Loads a height and terrain grid from a buffer tagged "GRAT", keeping four corner heights and one
 * type value per cell in row-major order, then answers bounds, walkability and interpolated height
 * queries. Load must run first, because the queries only read the Width, Height, Heights and Types
 * it fills.
 */
using System;
using System.IO;
using EvneVik.Core;

namespace EvneVik.Formats
{
    /// <summary>Altimetria: cada celula tem 4 alturas de canto mais o tipo de terreno.</summary>
    public sealed class Gat
    {
        public int Width, Height;
        public float[] Heights; // [cel*4 + canto]
        public int[] Types;
        public static Gat Load(byte[] data)
        {
            // Reading starts at offset 6, so the two bytes after the four-byte tag are skipped.
            if (data.Length < 14 || data[0] != 'G' || data[1] != 'R' || data[2] != 'A' || data[3] != 'T')
            {
                throw new InvalidDataException("GAT: cabecalho invalido");
            }
            BinReader r = new BinReader(data, 6);
            Gat g = new Gat { Width = r.I32(), Height = r.I32() };
            // Each cell takes 20 bytes (four floats and one int). The product is computed in
            // double so that large dimensions cannot overflow int before the size check.
            if (g.Width < 0 || g.Height < 0 || (double)g.Width * g.Height * 20 > data.Length - r.Pos)
            {
                throw new InvalidDataException("GAT: dimensoes invalidas");
            }
            int n = g.Width * g.Height;
            g.Heights = new float[n * 4];
            g.Types = new int[n];
            for (int i = 0; i < n; i++)
            {
                for (int c = 0; c < 4; c++)
                {
                    // Raw heights are scaled by 0.2 on load, so a stored 10 becomes 2.
                    g.Heights[i * 4 + c] = r.F32() * 0.2f;
                }
                g.Types[i] = r.I32();
            }
            return g;
        }
        public bool InBounds(int x, int y)
        {
            return x >= 0 && y >= 0 && x < Width && y < Height;
        }
        public bool IsWalkable(int x, int y)
        {
            if (!InBounds(x, y))
            {
                return false;
            }
            // The top bit is cleared before the compare, so only the low 31 bits pick the listed
            // walkable types.
            int t = Types[x + y * Width] & 0x7FFFFFFF;
            return t == 0 || t == 2 || t == 3 || t == 4 || t == 6;
        }

        /// <summary>Altura em um ponto continuo: bilinear dentro da celula.</summary>
        public float HeightAt(float fx, float fy)
        {
            // For example, (3.25, 7.5) falls in cell (3,7) with u=0.25 and v=0.5. Corners 0 and 1
            // blend at v=0, corners 2 and 3 at v=1, and points outside the grid give 0.
            int cx = (int)MathF.Floor(fx), cy = (int)MathF.Floor(fy);
            if (!InBounds(cx, cy))
            {
                return 0f;
            }
            float u = fx - cx, v = fy - cy;
            int b = (cx + cy * Width) * 4;
            float h1 = Heights[b], h2 = Heights[b + 1], h3 = Heights[b + 2], h4 = Heights[b + 3];
            float top = h1 + (h2 - h1) * u, bot = h3 + (h4 - h3) * u;
            return top + (bot - top) * v;
        }
    }
}
