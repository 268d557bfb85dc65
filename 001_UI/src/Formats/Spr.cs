using System;
using System.Collections.Generic;
using System.IO;
using EvneVik.Core;

namespace EvneVik.Formats;

/// <summary>
/// SPR: frames indexados (8-bit + paleta) e RGBA puros. Guarda os dois arrays de frames e a
/// paleta; converte os indexados pra RGBA sob demanda. Os frames RGBA ja vem FLIPADOS na vertical.
/// </summary>
public sealed class Spr
{
    public sealed class Frame
    {
        public int Width, Height;
        public byte[] Indices;                         // 8-bit (so frames indexados)
        public byte[]? Rgba;                           // ja no formato pronto-pra-textura
        /// <summary>Frame RGBA com muitos pixeis meio transparentes: mais de 40 pixeis com alpha
        /// abaixo de 200 e pelo menos 25% dos pixeis visiveis.</summary>
        public bool MeioTransparente;
    }

    public int Version;
    public readonly List<Frame> IndexedFrames = new();
    public readonly List<Frame> RgbaFrames = new();
    public byte[]? Palette;   // 256*4: R,G,B,A

    public static Spr Load(byte[] data)
    {
        var r = new BinReader(data, 0);
        if (data.Length < 6 || data[0] != 0x53 || data[1] != 0x50) throw new InvalidDataException("SPR: cabecalho invalido");
        r.Pos = 2;
        var spr = new Spr();
        int vlo = r.U8(), vhi = r.U8();
        // Unlike RSW, the low byte comes first, so bytes 1 then 2 give 0x0201.
        spr.Version = vhi << 8 | vlo;

        int indexedCount = r.U16();
        // Files at 0x101 or lower have no RGBA count and so no RGBA frames.
        int rgbaCount = spr.Version <= 0x101 ? 0 : r.U16();

        for (int i = 0; i < indexedCount; i++)
        {
            int width = r.U16(), height = r.U16();
            var f = new Frame { Width = width, Height = height, Indices = new byte[width * height] };
            if (spr.Version >= 0x0201)
            {
                // RLE dos zeros
                int len = r.U16() + r.Pos;
                int p = 0, size = width * height;
                while (r.Pos < len && p < size)
                {
                    byte b = r.U8();
                    f.Indices[p++] = b;
                    // The run byte is the total number of zeros, including the one just written,
                    // so 0,5 gives five zeros. A run of 0 still gives two. Writes stop at the
                    // frame size.
                    if (b == 0)
                    {
                        int run = r.U8();
                        if (run == 0) { if (p < size) f.Indices[p++] = 0; }
                        else
                            for (int k = 1; k < run && p < size; k++)
                                f.Indices[p++] = 0;
                    }
                }
                r.Pos = len;
            }
            else
            {
                // Before 0x0201 indices are stored raw, width*height bytes.
                Buffer.BlockCopy(data, r.Pos, f.Indices, 0, width * height);
                r.Pos += width * height;
            }
            spr.IndexedFrames.Add(f);
        }

        for (int i = 0; i < rgbaCount; i++)
        {
            int width = r.I16(), height = r.I16();
            var f = new Frame { Width = width, Height = height, Rgba = new byte[width * height * 4] };
            // ABGR -> RGBA, flipado verticalmente
            for (int y = 0; y < height; y++)
            {
                // Source row y goes to row height-1-y; in a 3-row frame row 0 lands in row 2.
                int dstRow = (height - 1 - y) * width * 4;
                for (int x = 0; x < width; x++)
                {
                    int s = r.Pos + (y * width + x) * 4;
                    int d = dstRow + x * 4;
                    // Source order is A,B,G,R; reversing it gives R,G,B,A.
                    f.Rgba[d + 0] = data[s + 3]; f.Rgba[d + 1] = data[s + 2]; f.Rgba[d + 2] = data[s + 1]; f.Rgba[d + 3] = data[s + 0];
                }
            }
            r.Pos += width * height * 4;
            // "meio transparente" (ver Frame.MeioTransparente)
            int opacos = 0, quase = 0;
            for (int p = 3; p < f.Rgba.Length; p += 4)
            {
                byte a = f.Rgba[p];
                if (a == 0) continue;
                opacos++;
                if (a < 200) quase++;
            }
            // Fully transparent pixels are not counted. 100 visible with 50 below 200 qualifies;
            // 400 visible with 50 below (12.5%) does not.
            f.MeioTransparente = quase > 40 && quase * 100 >= opacos * 25;
            spr.RgbaFrames.Add(f);
        }

        // paleta - os ultimos 1024 bytes do arquivo, se versao > 0x100
        if (spr.Version > 0x0100 && data.Length >= 1024)
        {
            spr.Palette = new byte[1024];
            // The palette is taken from the file's end regardless of where the frames stop.
            Buffer.BlockCopy(data, data.Length - 1024, spr.Palette, 0, 1024);
        }
        return spr;
    }

    /// <summary>Quadro indexado convertido pra RGBA (na paleta <paramref name="palette"/> ou na do
    /// proprio arquivo). O indice 0 e a cor magenta ficam transparentes.</summary>
    public byte[] ToRgba(Frame f, byte[]? palette = null)
    {
        // RGBA frames come back as the same array, ignoring any palette.
        if (f.Rgba != null) return f.Rgba;
        byte[]? pal = palette ?? Palette;
        var rgba = new byte[f.Width * f.Height * 4];
        // With no palette the result is all zeros, fully transparent.
        if (pal == null) return rgba;
        for (int i = 0; i < f.Indices.Length; i++)
        {
            int idx = f.Indices[i];
            if (idx == 0) continue;   // transparente
            int p = idx * 4, o = i * 4;
            byte r = pal[p], g = pal[p + 1], b = pal[p + 2];
            if (r == 255 && g == 0 && b == 255) continue;   // cor chave
            rgba[o] = r; rgba[o + 1] = g; rgba[o + 2] = b; rgba[o + 3] = 255;
        }
        return rgba;
    }

    public Frame? GetFrame(int index, int sprType)
    {
        if (index < 0) return null;
        if (sprType == 1)
            return index < RgbaFrames.Count ? RgbaFrames[index] : null;
        // Any sprType other than 1 falls back to RGBA frames when there are no indexed ones.
        if (IndexedFrames.Count == 0)
            return index < RgbaFrames.Count ? RgbaFrames[index] : null;   // sem frames indexados: usa os RGBA
        return index < IndexedFrames.Count ? IndexedFrames[index] : null;
    }
}
