using System;
using Godot;
using EvneVik.Formats;

namespace EvneVik.World;

/// <summary>
/// A luz queimada no chao do mapa (o lightmap do GND), resolvida em uma cor por quadradinho do GAT
/// para ser multiplicada por cima do mapa.
/// </summary>
public static class LuzDoChao
{
    /// <summary>
    /// O menor brilho que a luz de um quadradinho pode ter. Mais escura que isso, a cor e levantada
    /// ate ele; passando de 1, e dividida ate caber.
    /// </summary>
    private const float PisoDeBrilho = 0.42f;

    /// <summary>A bandeira do pixel de uma celula do mapa para o sub-quadrado (cx, cz).</summary>
    private static int Bandeira(int cx, int cz)
    {
        // cx and cz are 0 or 1. As indices into the 8x8 cell, (0,0) → 9, (1,0) → 13, (0,1) → 41
        // and (1,1) → 45, one texel inside each quadrant.
        return 1 + 4 * cx + 8 * (1 + 4 * cz);
    }

    /// <summary>
    /// Uma cor de luz por quadradinho do mapa: a soma das amostras do lightmap em volta, a parte de
    /// sombra dividida por 255x5 somada a cada cor dividida por 128x5, e depois o brilho (a maior das
    /// tres) mantido entre o piso e 1.
    /// </summary>
    public static Vector3[] Montar(Gnd gnd, Gat gat)
    {
        // A null result makes Em return white everywhere.
        if (gnd == null || gat == null || gnd.LightmapData == null || gnd.LightmapCount <= 0)
        {
            return null;
        }

        int w = gat.Width;
        int h = gat.Height;
        var luz = new Vector3[w * h];
        int per = gnd.LightmapPerCell;
        // Bandeira reaches 45, so blocks under 64 bytes (8x8) per plane are rejected.
        if (per < 4 * 16)
        {
            return null; // lightmap curto demais
        }

        for (int y = 0; y < h; y++)
        {
            for (int x = 0; x < w; x++)
            {
                Vector3 corDoQuadradinho = Vector3.One; // sem luz: neutro
                int cx = x >> 1;           // a celula do GND cobre 2x2 quadradinhos do GAT
                int cz = y >> 1;
                if (cx < gnd.Width && cz < gnd.Height)
                {
                    Gnd.Cube c = gnd.Cubes[cx + (cz * gnd.Width)];
                    float alt = Math.Min(Math.Min(c.H1, c.H2), Math.Min(c.H3, c.H4));
                    int bi = (x + (y * w)) * 4;
                    // Each GAT cell has four heights at index cell*4. Light is computed only when
                    // their mean is at least the lowest GND corner minus 0.5; otherwise the cell
                    // stays white.
                    float meio = (gat.Heights[bi] + gat.Heights[bi + 1]
                        + gat.Heights[bi + 2] + gat.Heights[bi + 3]) * 0.25f;
                    // Um quadradinho mais alto que o topo mais baixo do GND nao e piso: fica sem luz.
                    if (meio >= alt - 0.5f)
                    {
                        // 5 amostras: o meio e os 4 vizinhos, somadas.
                        int tr = 0, tg = 0, tb = 0, ta = 0;
                        foreach ((int dx, int dy) in Amostras)
                        {
                            Somar(x + dx, y + dy, ref tr, ref tg, ref tb, ref ta);
                        }

                        // tr sums shadow bytes, and tg/tb/ta sum the R, G and B bytes. Five
                        // samples with shadow 0 and colour 32 give 0.25 per channel, which is
                        // raised to 0.42. Shadow 255 with colour 64 gives 1.5, which is divided
                        // down to 1.
                        float bs = tr / 5f / 255f;
                        var remasterizado = new Vector3(
                            (tg / 5f / 128f) + bs,
                            (tb / 5f / 128f) + bs,
                            (ta / 5f / 128f) + bs);
                        float brilho = Math.Max(remasterizado.X, Math.Max(remasterizado.Y, remasterizado.Z));
                        corDoQuadradinho = remasterizado;
                        if (brilho > 1f)
                        {
                            // Estourou: divide pro brilho nao passar de 1.
                            corDoQuadradinho = remasterizado / brilho;
                        }
                        else if (brilho < PisoDeBrilho)
                        {
                            // Ficou mais escuro que o piso: escala as tres cores ate o piso.
                            corDoQuadradinho = brilho < 0.001f
                                ? new Vector3(PisoDeBrilho, PisoDeBrilho, PisoDeBrilho)
                                : remasterizado * (PisoDeBrilho / brilho);
                        }
                    }
                }

                luz[x + (y * w)] = corDoQuadradinho;
            }
        }

        return luz;

        // Uma amostra do lightmap no pixel (px, pz), somada aos quatro canais. Fora do mapa ou sem
        // lightmap valido, soma 255 em cada um.
        void Somar(int px, int pz, ref int d, ref int e, ref int f, ref int g)
        {
            // Each GND cell covers two GAT cells per axis. px < 0 is tested on its own because -1
            // >> 1 is still -1.
            int i = px >> 1;
            int j = pz >> 1;
            if (px < 0 || pz < 0 || i >= gnd.Width || j >= gnd.Height)
            {
                d += 255;
                e += 255;
                f += 255;
                g += 255;
                return;
            }

            Gnd.Cube cube = gnd.Cubes[i + (j * gnd.Width)];
            if (cube.TileUp < 0 || cube.TileUp >= gnd.Tiles.Length)
            {
                d += 255;
                e += 255;
                f += 255;
                g += 255;
                return;
            }

            int l = gnd.Tiles[cube.TileUp].Light;
            if (l < 0 || l >= gnd.LightmapCount)
            {
                d += 255;
                e += 255;
                f += 255;
                g += 255;
                return;
            }

            int basePl = l * 4 * per;
            int flag = Bandeira(px & 1, pz & 1);
            // The shadow byte sits at basePl + flag and the colour triple at basePl + per +
            // flag*3. Checking the colour index also covers the smaller shadow index.
            int iPix = basePl + per + (flag * 3);
            if (iPix + 2 >= gnd.LightmapData.Length)
            {
                d += 255;
                e += 255;
                f += 255;
                g += 255;
                return;
            }
            d += gnd.LightmapData[basePl + flag];
            e += gnd.LightmapData[iPix];
            f += gnd.LightmapData[iPix + 1];
            g += gnd.LightmapData[iPix + 2];
        }
    }

    /// <summary>
    /// Bilinear entre os 4 quadradinhos ao redor do ponto (cx, cy). Sem luz de mapa (<c>luz</c> nulo),
    /// devolve branco.
    /// </summary>
    public static Vector3 Em(Vector3[] luz, int w, int h, float cx, float cy)
    {
        if (luz == null || w <= 0 || h <= 0)
        {
            return Vector3.One;
        }

        // Expects luz to hold w*h entries. cx = 2.25 blends columns 2 and 3 with weight 0.25; at
        // the last column x1 equals x0.
        float fx = Mathf.Clamp(cx, 0f, w - 1);
        float fy = Mathf.Clamp(cy, 0f, h - 1);
        int x0 = (int)fx;
        int y0 = (int)fy;
        int x1 = Math.Min(x0 + 1, w - 1);
        int y1 = Math.Min(y0 + 1, h - 1);
        float tx = fx - x0;
        float ty = fy - y0;
        Vector3 a0 = luz[x0 + (y0 * w)].Lerp(luz[x1 + (y0 * w)], tx);
        Vector3 a1 = luz[x0 + (y1 * w)].Lerp(luz[x1 + (y1 * w)], tx);
        return a0.Lerp(a1, ty);
    }

    // As amostras de cada quadradinho: o meio e os quatro vizinhos.
    private static readonly (int dx, int dy)[] Amostras =
    {
        (0, 0), (0, -1), (0, 1), (1, 0), (-1, 0),
    };
}
