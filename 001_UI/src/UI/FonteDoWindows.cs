using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Godot;

namespace EvneVik.UI;

/// <summary>Monta uma fonte do Godot a partir de uma fonte instalada no Windows (a
/// que o jogo usa), em vez do bitmap fino do recurso. Rasteriza o conjunto ASCII (com
/// fallback para os glifos em falta: acentos, travessões, aspas, setas e as runas do
/// lunári) com a GDI do Windows em uma textura só e expõe para o Godot com cada glifo
/// no lugar certo.</summary>
public static class FonteDoWindows
{
    // Cada fonte dessas precisa ser rasterizada. Cachear deixa só a primeira chamada
    // pagar e ainda mantém as que nunca foram usadas sem custo nenhum. Se falhar, o
    // null fica cacheado e dá para cair no recurso de sempre sem refazer nada.
    private static readonly Dictionary<(string nome, int altura, bool negrito), Font?> _cache = new();

    public static Font? Criar(string nome, int altura, bool negrito = false)
    {
        // A null result is cached too. A failed build, or any call off Windows, keeps returning
        // null for that key without trying again.
        if (_cache.TryGetValue((nome, altura, negrito), out var emCache))
            return emCache;
        Font? fonte = null;
        // The GDI calls below exist only on Windows. On any other platform the entry is cached as
        // null.
        if (OS.GetName() == "Windows")
        {
            try { fonte = Rasterizar(nome, altura, negrito); }
            catch (Exception e) { Core.Log.Warn($"[fonte] nao deu para montar {nome} {altura}: {e.Message}"); }
        }
        return _cache[(nome, altura, negrito)] = fonte;
    }

    private static Font? Rasterizar(string nome, int altura, bool negrito)
    {
        var hdc = CreateCompatibleDC(IntPtr.Zero);
        var font = CreateFontW(altura, 0, 0, 0, negrito ? 700 : 400, 0, 0, 0,
            0 /*ANSI_CHARSET*/, 0, 0, 3 /*CLEARTYPE_QUALITY*/, 0, nome);
        var antiga = SelectObject(hdc, font);
        GetTextMetricsW(hdc, out var tm);
        int ascent = tm.tmAscent, descent = tm.tmDescent;
        int pad = 3;  // cada glifo fica com uma faixa de transparência em volta, para
                      // não encostar nos vizinhos.

        // conjunto: ASCII inteiro, os acentos do Latin-1 e o que falta ali — os que o
        // Godot desenharia pela fonte padrão (que não tem) e ficariam em branco.
        var chars = new List<(int cp, int adv)>();
        for (int cp = 32; cp < 127; cp++) Medir(cp);
        for (int cp = 160; cp < 256; cp++) Medir(cp);
        foreach (char extra in "–—‘’‚“”„•…€™·×÷←→↑↓★☆♥") Medir(extra);
        void Medir(int cp)
        {
            // Every code point measured here fits in a single UTF-16 char, so the cast keeps the
            // value unchanged.
            GetTextExtentPoint32W(hdc, ((char)cp).ToString(), 1, out var txt);
            chars.Add((cp, txt.cx));
        }
        int totalW = 0;
        // Each slot is the advance plus pad on both sides. For example, advance 7 with pad 3 gives
        // a 13 px slot, and posX steps by the same amount.
        foreach (var (_, adv) in chars) totalW += adv + pad * 2;
        int W = totalW, H = tm.tmHeight;

        // faixa de glifos no mesmo DIB (preto no branco) — só para tirar o antialias daí.
        var bi = new BITMAPINFOHEADER
        {
            biSize = Marshal.SizeOf<BITMAPINFOHEADER>(), biWidth = W, biHeight = -H,
            biPlanes = 1, biBitCount = 32,
        };
        // The negative height makes a top-down DIB, so row 0 is the top row. That is the order the
        // yy loop reads it in.
        var dib = CreateDIBSection(hdc, ref bi, 0, out var raw, IntPtr.Zero, 0);
        var dibAntigo = SelectObject(hdc, dib);
        // The strip starts all white so the black text is the only dark area the threshold can
        // pick up.
        var branco = new byte[W * H * 4];
        for (int i = 0; i < branco.Length; i++) branco[i] = 255;
        Marshal.Copy(branco, 0, raw, branco.Length);
        SetBkMode(hdc, 1);                  // TRANSPARENT
        SetTextColor(hdc, 0x000000u);
        int x = 0;
        var posX = new List<int>();
        foreach (var (cp, adv) in chars)
        {
            TextOutW(hdc, x + pad, 0, ((char)cp).ToString(), 1);
            posX.Add(x);
            x += adv + pad * 2;
        }
        var pixels = new byte[W * H * 4];
        Marshal.Copy(raw, pixels, 0, pixels.Length);
        // The pixels are copied out before the DIB is deleted, because raw points into memory that
        // DeleteObject frees.
        SelectObject(hdc, dibAntigo); SelectObject(hdc, antiga);
        DeleteObject(dib); DeleteObject(font); DeleteDC(hdc);

        // a textura da fonte: a faixa inteira a 0 de opacidade (o que é de fato letra
        // vira branco opaco em cima) e cada glifo no seu lugar.
        var img = Image.CreateEmpty(W, H, false, Image.Format.Rgba8);
        for (int yy = 0; yy < H; yy++)
            for (int xx = 0; xx < W; xx++)
            {
                int i = (yy * W + xx) * 4;
                // A pixel counts as ink when B+G+R is under 384, which is an average below 128.
                // Everything else becomes fully transparent, so ClearType shading collapses to
                // hard 1-bit edges. This matches Antialiasing = None below.
                bool letra = pixels[i] + pixels[i + 1] + pixels[i + 2] < 384;
                img.SetPixel(xx, yy, letra ? Colors.White : new Color(1, 1, 1, 0));
            }

        var ff = new FontFile();
        // Glyphs exist only at size H, and scaling is disabled. Every cache entry below uses H as
        // its size key, so other sizes go to the fallback.
        ff.FixedSize = H;
        ff.FixedSizeScaleMode = TextServer.FixedSizeScaleMode.Disable;
        ff.Antialiasing = TextServer.FontAntialiasing.None;
        ff.GenerateMipmaps = false;
        // Code points outside the rasterized set are drawn by a system font with the same face,
        // then by Arial.
        ff.Fallbacks = new Godot.Collections.Array<Font> { new SystemFont {
            FontNames = new[] { nome, "Arial" } } };   // runas etc. (o lunári do Ragnarok)
        ff.SetCacheAscent(0, H, ascent);
        ff.SetCacheDescent(0, H, descent);
        ff.SetTextureImage(0, new Vector2I(H, 0), 0, img);
        for (int k = 0; k < chars.Count; k++)
        {
            var (cp, adv) = chars[k];
            int w = adv + pad * 2;              // o slot do glifo é a faixa dele com a margem
            ff.SetGlyphAdvance(0, H, cp, new Vector2(adv, 0));
            // The -pad offset moves the slot back so the ink starts at the pen position. The
            // -ascent offset puts the top of the strip ascent pixels above the baseline.
            ff.SetGlyphOffset(0, new Vector2I(H, 0), cp, new Vector2(-pad, -ascent));
            ff.SetGlyphSize(0, new Vector2I(H, 0), cp, new Vector2(w, H));
            ff.SetGlyphUVRect(0, new Vector2I(H, 0), cp, new Rect2(posX[k], 0, w, H));
            ff.SetGlyphTextureIdx(0, new Vector2I(H, 0), cp, 0);
        }
        return ff;
    }

    // --- GDI via P/Invoke (gdi32) -------------------------------

    private struct BITMAPINFOHEADER
    {
        public int biSize, biWidth, biHeight;
        public short biPlanes, biBitCount;
        public int biCompression, biSizeImage, biXPelsPerMeter, biYPelsPerMeter, biClrUsed, biClrImportant;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct SIZE { public int cx, cy; }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct TEXTMETRICW
    {
        public int tmHeight, tmAscent, tmDescent, tmInternalLeading, tmExternalLeading,
            tmAveCharWidth, tmMaxCharWidth, tmWeight, tmOverhang, tmDigitizedAspectX,
            tmDigitizedAspectY;
        public char tmFirstChar, tmLastChar, tmDefaultChar, tmBreakChar;
        public byte tmItalic, tmUnderlined, tmStruckOut, tmPitchAndFamily, tmCharSet;
    }

    [DllImport("gdi32.dll")] private static extern IntPtr CreateCompatibleDC(IntPtr hdc);
    [DllImport("gdi32.dll")] private static extern bool DeleteDC(IntPtr hdc);
    [DllImport("gdi32.dll")] private static extern IntPtr SelectObject(IntPtr hdc, IntPtr h);
    [DllImport("gdi32.dll")] private static extern bool DeleteObject(IntPtr h);
    [DllImport("gdi32.dll", CharSet = CharSet.Unicode)]
    private static extern IntPtr CreateFontW(int height, int width, int escapement, int orientation,
        int weight, uint italic, uint underline, uint strikeOut, uint charSet, uint outPrecision,
        uint clipPrecision, uint quality, uint pitchAndFamily, string face);
    [DllImport("gdi32.dll")]
    private static extern IntPtr CreateDIBSection(IntPtr hdc, ref BITMAPINFOHEADER bmi, uint usage,
        out IntPtr bits, IntPtr section, uint offset);
    [DllImport("gdi32.dll")] private static extern int SetBkMode(IntPtr hdc, int mode);
    [DllImport("gdi32.dll")] private static extern uint SetTextColor(IntPtr hdc, uint color);
    [DllImport("gdi32.dll", CharSet = CharSet.Unicode)]
    private static extern bool TextOutW(IntPtr hdc, int x, int y, string text, int len);
    [DllImport("gdi32.dll", CharSet = CharSet.Unicode)]
    private static extern bool GetTextExtentPoint32W(IntPtr hdc, string text, int len, out SIZE size);
    [DllImport("gdi32.dll", CharSet = CharSet.Unicode)]
    private static extern bool GetTextMetricsW(IntPtr hdc, out TEXTMETRICW tm);

}
