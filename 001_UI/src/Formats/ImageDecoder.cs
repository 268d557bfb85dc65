/*
 * Picks a decoder from the first bytes. "BM" goes to the local BMP decoder, JPEG and PNG
 * signatures go to Godot's Image loaders, and a ".tga" path hint also goes to Godot; images from
 * Godot are converted to Rgba8. Anything else, input under 4 bytes, or a failed load returns null.
 * Exceptions are logged as warnings and also give null. The BMP path reads the header and palette,
 * expands each row to RGBA, and passes every pixel through KeyMask to turn near-magenta into
 * transparency. Bleed then colours the fully transparent pixels from their neighbours.
 */
using System;
using EvneVik.Core;
using Godot;

namespace EvneVik.Formats;

/// <summary>BMP (paleta de 4/8 bits, 16/24/32 bits) decodificado aqui; TGA, PNG e JPG pelo loader do Godot.
/// No BMP o fundo magenta vira transparencia, com as bordas suavizadas.</summary>
public static class ImageDecoder
{
    public static Image Decode(byte[] data, string pathHint)
    {
        if (data == null || data.Length < 4)
        {
            return null;
        }
        try
        {
            if (data[0] == 'B' && data[1] == 'M')
            {
                return DecodeBmp(data);
            }
            if (data[0] == 0xFF && data[1] == 0xD8)
            {
                Image img = new Image();
                return img.LoadJpgFromBuffer(data) == Error.Ok ? Convert(img) : null;
            }
            if (data[0] == 0x89 && data[1] == 0x50)
            {
                Image img = new Image();
                return img.LoadPngFromBuffer(data) == Error.Ok ? Convert(img) : null;
            }
            if (pathHint != null && pathHint.EndsWith(".tga", StringComparison.OrdinalIgnoreCase))
            {
                Image img = new Image();
                return img.LoadTgaFromBuffer(data) == Error.Ok ? Convert(img) : null;
            }
        }
        catch (Exception ex)
        {
            Log.Warn("Imagem invalida " + pathHint + ": " + ex.Message);
        }
        return null;
    }
    private static Image Convert(Image img)
    {
        if (img.GetFormat() != Image.Format.Rgba8)
        {
            img.Convert(Image.Format.Rgba8);
        }
        return img;
    }
    private static Image DecodeBmp(byte[] b)
    {
        // Offset 10 holds the pixel-data offset, and the header size follows at 14.
        BinReader r = new BinReader(b, 10);
        int dataOff = r.I32();
        int headerSize = r.I32();
        int w, h, bpp;
        int paletteStart = 0;
        if (headerSize == 12) // BITMAPCOREHEADER: largura/altura de 16 bits, paleta em triplas
        {
            w = r.I16();
            h = r.I16();
            r.U16();
            bpp = r.U16();
        }
        else
        {
            w = r.I32();
            h = r.I32();
            r.U16();
            bpp = r.U16();
            // The compression field is read and discarded, the next 12 bytes are skipped, and then
            // the colours-used count is read to size the palette.
            r.I32();
            r.Skip(12);
            int clrUsed = r.I32();
            paletteStart = clrUsed;
        }
        // A negative height marks rows stored top-down. Otherwise the file stores the bottom row
        // first.
        bool topDown = h < 0;
        h = Math.Abs(h);
        if (w <= 0 || h <= 0 || w > 8192 || h > 8192)
        {
            return null;
        }
        byte[] palette = null;
        if (bpp <= 8)
        {
            // The palette uses the colours-used count when it is set, otherwise 2^bpp entries,
            // capped at 256. Entries are 3 bytes after a 12-byte header and 4 bytes otherwise, and
            // start right after the 14-byte file header plus the info header. Stored B,G,R is
            // swapped to R,G,B, and entries past the end of the data stay black.
            int n = paletteStart > 0 ? paletteStart : 1 << bpp;
            int stride = headerSize == 12 ? 3 : 4;
            palette = new byte[768];
            int pos = 14 + headerSize;
            for (int i = 0; i < n && i < 256; i++)
            {
                int p = pos + i * stride;
                if (p + 2 >= b.Length)
                {
                    break;
                }
                palette[i * 3] = b[p + 2];
                palette[i * 3 + 1] = b[p + 1];
                palette[i * 3 + 2] = b[p];
            }
        }
        // Rows are padded to 32 bits; for example w=5 at 24 bpp gives 120 bits, rounded up to 16
        // bytes.
        int rowSize = (w * bpp + 31) / 32 * 4;
        byte[] rgba = new byte[w * h * 4];
        for (int row = 0; row < h; row++)
        {
            int src = dataOff + (topDown ? row : h - 1 - row) * rowSize;
            // When the data is truncated, decoding stops and the remaining rows stay zero, which
            // is transparent black.
            if (src + rowSize > b.Length)
            {
                break;
            }
            for (int x = 0; x < w; x++)
            {
                byte rr, gg, bb;
                byte a = 255;
                switch (bpp)
                {
                    case 8:
                        int ix = b[src + x] * 3;
                        rr = palette[ix];
                        gg = palette[ix + 1];
                        bb = palette[ix + 2];
                        break;
                    case 4:
                        int v = b[src + x / 2];
                        // Even x takes the high nibble and odd x takes the low nibble.
                        int ipix = ((x & 1) == 0 ? v >> 4 : v & 15) * 3;
                        rr = palette[ipix];
                        gg = palette[ipix + 1];
                        bb = palette[ipix + 2];
                        break;
                    case 24:
                        int o = src + x * 3;
                        bb = b[o];
                        gg = b[o + 1];
                        rr = b[o + 2];
                        break;
                    case 32:
                        int o2 = src + x * 4;
                        bb = b[o2];
                        gg = b[o2 + 1];
                        rr = b[o2 + 2];
                        // The fourth byte is ignored here, because alpha always comes from
                        // KeyMask.
                        break;
                    case 16:
                        // The value is read as 5-5-5, so 0x7C00 gives red 31, scaled to 255.
                        int p16 = b[src + x * 2] | b[src + x * 2 + 1] << 8;
                        rr = (byte)((p16 >> 10 & 31) * 255 / 31);
                        gg = (byte)((p16 >> 5 & 31) * 255 / 31);
                        bb = (byte)((p16 & 31) * 255 / 31);
                        break;
                    default:
                        return null;
                }
                a = KeyMask(rr, gg, bb, out rr, out gg, out bb);
                int d = (row * w + x) * 4;
                rgba[d] = rr;
                rgba[d + 1] = gg;
                rgba[d + 2] = bb;
                rgba[d + 3] = a;
            }
        }
        Bleed(rgba, w, h);
        return Image.CreateFromData(w, h, false, Image.Format.Rgba8, rgba);
    }
    private const int ALC_FUNDO = 170;   // a partir daqui o pixel e fundo magenta, todo transparente
    private const int ALC_CANTO = 60;    // ate aqui o pixel nao puxa para o magenta
    private const int ALC_CREST = 80;    // diferenca maxima entre vermelho e azul para contar como magenta

    /// <summary>
    /// mn measures how far both red and blue rise above green. A pixel is kept as is when mn ≤ 60
    /// or red and blue differ by more than 80, and it becomes fully transparent when mn ≥ 170.
    /// Returning early at 170 is needed because at that point alD would be 0 and the division would
    /// fail. Between 60 and 170, al runs from 0 to 1 over the 110 steps. The colour is then unmixed
    /// from magenta (255,0,255): for (200,60,200), mn=140, al≈0.727, which gives RGB about
    /// (53,220,53) with alpha 69.
    /// </summary>
    private static byte KeyMask(int r, int g, int b, out byte ro, out byte go, out byte bo)
    {
        int mn = Math.Min(r, b) - g;
        if (mn <= ALC_CANTO || Math.Abs(r - b) > ALC_CREST)
        {
            ro = (byte)r;
            go = (byte)g;
            bo = (byte)b; // pixel de verdade fica como esta
            return 255;
        }
        if (mn >= ALC_FUNDO)
        {
            ro = go = bo = 0; // fundo: transparente, a cor vem do Bleed
            return 0;
        }
        float al = (mn - ALC_CANTO) / 110f;
        float alD = 1f - al;
        ro = (byte)Math.Clamp((r - al * 255f) / alD, 0, 255);
        go = (byte)Math.Clamp(g / alD, 0, 255);
        bo = (byte)Math.Clamp((b - al * 255f) / alD, 0, 255);
        return (byte)Math.Clamp(alD * 255f, 0, 255);
    }

    /// <summary>
    /// Each pass reads from a copy, so neighbours are seen as they were before that pass. Only the
    /// four side neighbours with nonzero alpha are averaged. A filled pixel keeps alpha 0, and a
    /// pixel with no such neighbour keeps its colour.
    /// </summary>
    private static void Bleed(byte[] px, int w, int h)
    {
        for (int pass = 0; pass < 2; pass++)
        {
            byte[] src = (byte[])px.Clone();
            for (int y = 0; y < h; y++)
            {
                for (int x = 0; x < w; x++)
                {
                    int i = (y * w + x) * 4;
                    if (src[i + 3] != 0)
                    {
                        continue;
                    }
                    int r = 0, g = 0, bl = 0, n = 0;
                    for (int k = 0; k < 4; k++)
                    {
                        int sx = x + (k == 0 ? -1 : k == 1 ? 1 : 0), sy = y + (k == 2 ? -1 : k == 3 ? 1 : 0);
                        if (sx < 0 || sy < 0 || sx >= w || sy >= h)
                        {
                            continue;
                        }
                        int j = (sy * w + sx) * 4;
                        if (src[j + 3] == 0)
                        {
                            continue;
                        }
                        r += src[j];
                        g += src[j + 1];
                        bl += src[j + 2];
                        n++;
                    }
                    if (n > 0)
                    {
                        px[i] = (byte)(r / n);
                        px[i + 1] = (byte)(g / n);
                        px[i + 2] = (byte)(bl / n);
                    }
                }
            }
        }
    }
}
