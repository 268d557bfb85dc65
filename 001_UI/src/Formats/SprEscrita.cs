using System;
using System.IO;

namespace EvneVik.Formats;

/// <summary>
/// escrita de .spr:
/// - grava a paleta nos bytes do .spr (os ultimos 1024 bytes do arquivo sao a
///   paleta, 256 cores de 4 bytes);
/// - converte cor em matiz/saturacao/brilho e de volta;
/// - aplica recolorir: rotaciona as cores escolhidas e devolve uma copia dos bytes.
/// </summary>
public static class SprEscrita
{
    /// <summary>offset da paleta ou null se as ultimas 1024 bytes nao sao uma paleta valida</summary>
    private static int? OffsetPaleta(byte[] a)
    {
        // needs the 8 header bytes plus the 1024-byte palette, and the "SP" signature.
        if (a.Length < 1024 + 8 || a[0] != (byte)'S' || a[1] != (byte)'P') return null;
        // version is little-endian; 0x0100 and older are rejected as having no palette.
        int versao = a[3] << 8 | a[2];
        if (versao <= 0x0100) return null;
        // a zero in the 16-bit field at offset 4 also counts as no palette.
        if (BitConverter.ToUInt16(a, 4) == 0) return null;
        return a.Length - 1024;
    }

    public static bool TemPaleta(string caminho)
    {
        // any read error counts as no palette.
        try { return OffsetPaleta(File.ReadAllBytes(caminho)) != null; } catch { return false; }
    }

    /// <summary>grava 256 cores RGBA no fim do .spr (so funciona se TemPaleta)</summary>
    public static void GravarPaleta(string caminho, byte[] paleta)
    {
        if (paleta == null || paleta.Length != 1024) throw new ArgumentException("a paleta tem que ter 1024 bytes (256 cores RGBA)");
        byte[] a = File.ReadAllBytes(caminho);
        // the whole file is read and rewritten; only the last 1024 bytes change.
        int offset = OffsetPaleta(a) ?? throw new InvalidDataException("este .spr nao tem paleta (o desenho e de cor direta)");
        Buffer.BlockCopy(paleta, 0, a, offset, 1024);
        File.WriteAllBytes(caminho, a);
    }

    /// <summary>cor RGB (0..255) em matiz 0..360, saturacao 0..1 e brilho 0..1</summary>
    public static (float matiz, float sat, float brilho) ParaHsv(byte r, byte g, byte b)
    {
        float rf = r / 255f, gf = g / 255f, bf = b / 255f;
        float max = Math.Max(rf, Math.Max(gf, bf));
        float min = Math.Min(rf, Math.Min(gf, bf));
        float dif = max - min;
        float matiz = 0f;
        if (dif > 1e-5f)
        {
            // C# % keeps the sign, so this can be negative: r=255, g=0, b=128 gives about -30,
            // which becomes about 330 below.
            if (max == rf) matiz = 60f * (((gf - bf) / dif) % 6f);
            else if (max == gf) matiz = 60f * ((bf - rf) / dif + 2f);
            else matiz = 60f * ((rf - gf) / dif + 4f);
        }
        if (matiz < 0) matiz += 360f;
        // black (max 0) gets saturation 0 instead of dividing by zero.
        return (matiz, max <= 0 ? 0 : dif / max, max);
    }

    /// <summary>volta de matiz 0..360, saturacao 0..1 e brilho 0..1 pra RGB 0..255</summary>
    public static (byte r, byte g, byte b) ParaRgb(float h, float s, float v)
    {
        // brings any hue into 0..360 even after a rotation: -30 becomes 330.
        h = ((h % 360f) + 360f) % 360f;
        // the factors in Recolorir can push these past 1.
        s = Math.Clamp(s, 0f, 1f);
        v = Math.Clamp(v, 0f, 1f);
        float c = v * s;
        float x = c * (1f - Math.Abs(h / 60f % 2f - 1f));
        float m = v - c;
        (float r, float g, float b) = h switch
        {
            < 60 => (c, x, 0f), < 120 => (x, c, 0f), < 180 => (0f, c, x),
            < 240 => (0f, x, c), < 300 => (x, 0f, c), _ => (c, 0f, x),
        };
        return ((byte)Math.Round((r + m) * 255f), (byte)Math.Round((g + m) * 255f), (byte)Math.Round((b + m) * 255f));
    }

    /// <summary>
    /// devolve uma copia dos bytes com as cores escolhidas rotacionadas;
    /// o indice 0 (transparente) nunca mexe
    /// </summary>
    public static byte[] Recolorir(byte[] original, bool[] escolhidas, float giroMatiz, float fatorSat, float fatorBrilho)
    {
        // reads always come from original, so each color is converted only once.
        byte[] novo = (byte[])original.Clone();
        for (int i = 1; i < 256; i++)
        {
            if (escolhidas == null || i >= escolhidas.Length || !escolhidas[i]) continue;
            // the fourth byte of each color is kept as is.
            int b = i * 4; // 4 bytes por cor, os tres primeiros sao os canais de cor
            var (h, s, v) = ParaHsv(original[b], original[b + 1], original[b + 2]);
            var (r, g, bb) = ParaRgb(h + giroMatiz, s * fatorSat, v * fatorBrilho);
            novo[b] = r; novo[b + 1] = g; novo[b + 2] = bb;
        }
        return novo;
    }
}
