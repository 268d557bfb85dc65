/*
 * Places an ear on a sprite frame and supplies a small ear texture tinted from the palette. Find
 * asks FaceMouth.FaceInfo for the eye and mouth rows, measures how wide the skin is on a band
 * midway between them, and caches the result per sprite and frame index, including failures.
 * Textura takes body and inner colors from two palette entries and caches one generated texture
 * per color pair.
 */
using System.Collections.Generic;
using Godot;
using EvneVik.Core;
using EvneVik.Formats;
namespace EvneVik.Render;
public static class FaceEar
{
    public static readonly Vector2 SizePx = new(2.6f, 3.6f);
    public static float ForaPx = 1.3f;
    public static float DescePx = 1f;
    /// <summary>
    /// Keyed weakly by sprite, so an entry lives only as long as its Spr. The inner map also stores
    /// null results, so a frame that yields no place or throws is never analyzed twice.
    /// </summary>
    private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<Spr, Dictionary<int, Lugar?>> placeCache = new();
    public static Lugar? Find(Spr spr, int index, int sprType)
    {
        // Only sprite type 0 is analyzed; other types return null without touching the cache.
        if (sprType != 0)
        {
            return null;
        }

        Dictionary<int, Lugar?> cache = placeCache.GetOrCreateValue(spr);
        if (cache.TryGetValue(index, out Lugar? cached))
        {
            return cached;
        }

        Lugar? result = null;
        try
        {
            result = Locate(spr, index, sprType);
        }
        catch (System.Exception ex)
        {
            Log.Warn($"FaceEar: quadro {index} ignorado ({ex.Message})");
        }
        cache[index] = result;
        return result;
    }
    private static Lugar? Locate(Spr spr, int index, int sprType)
    {
        FaceMouth.Info? info = FaceMouth.FaceInfo(spr, index, sprType);
        if (!info.HasValue)
        {
            return null;
        }

        FaceMouth.Info face = info.Value;
        Spr.Frame frame = spr.GetFrame(index, sprType);
        if (frame?.Indices == null)
        {
            return null;
        }

        int width = frame.Width;
        int height = frame.Height;
        // The band sits halfway between the eye bottom and the mouth row. For example, eye bottom
        // 10 and mouth row 16 give row 13, which is scanned together with rows 12 and 14, each
        // clamped into the frame.
        int row = Mathf.Clamp((face.EyeBottom + face.MouthRow) / 2, 0, height - 1);
        int minX = int.MaxValue;
        int maxX = -1;
        for (int dy = -1; dy <= 1; dy++)
        {
            int y = Mathf.Clamp(row + dy, 0, height - 1);
            for (int x = 0; x < width; x++)
            {
                if (FaceMouth.IsSkinIndex(frame.Indices[y * width + x]))
                {
                    minX = Mathf.Min(minX, x);
                    maxX = Mathf.Max(maxX, x);
                }
            }
        }

        // Requires skin on some scanned row and a span of at least 5 pixels. With skin from x 4 to
        // x 20 and DescePx 1, the result is (4.5, 20.5, 14.5): pixel centers, with Y moved down by
        // DescePx.
        if (maxX < 0 || maxX - minX < 5)
        {
            return null;
        }

        return new Lugar(minX + 0.5f, maxX + 0.5f, row + 0.5f + DescePx);
    }
    private static readonly Dictionary<int, ImageTexture> textureCache = new();
    public static Texture2D Textura(byte[] palette)
    {
        (Color Body, Color Inner) colors = SkinColors(palette);
        Color body = colors.Body;
        Color inner = colors.Inner;
        // Folds both RGBA values into one int key, so each body and inner pair gets its own cached
        // texture.
        int key = ((int)body.ToRgba32() << 1) ^ (int)inner.ToRgba32();
        if (textureCache.TryGetValue(key, out ImageTexture cached))
        {
            return cached;
        }

        return textureCache[key] = BuildTexture(body, inner);
    }
    private static (Color Body, Color Inner) SkinColors(byte[] palette)
    {
        // Setting ORELHA_DEBUG to any value swaps in magenta and cyan regardless of the palette.
        if (System.Environment.GetEnvironmentVariable("ORELHA_DEBUG") != null)
        {
            return (Colors.Magenta, Colors.Cyan);
        }

        return (corDo(130, new Color(0.96f, 0.8f, 0.7f, 1f)), corDo(133, new Color(0.78f, 0.56f, 0.48f, 1f)));
        Color corDo(int colorIndex, Color fallback)
        {
            // The palette is read as 256 four-byte entries, so a palette shorter than 1024 bytes
            // falls back to the fixed colors. Entry 130 gives the body color and entry 133 the
            // inner color.
            if (palette == null || palette.Length < 1024)
            {
                return fallback;
            }

            int offset = colorIndex * 4;
            return new Color(palette[offset] / 255f, palette[offset + 1] / 255f, palette[offset + 2] / 255f, 1f);
        }
    }
    private static ImageTexture BuildTexture(Color body, Color inner)
    {
        // Drawn at two texels per sprite pixel, so SizePx 2.6 by 3.6 truncates to a 5 by 7 image.
        int width = (int)(SizePx.X * 2f);
        int height = (int)(SizePx.Y * 2f);
        Image image = Image.CreateEmpty(width, height, false, Image.Format.Rgba8);
        Color rim = new Color(inner.R * 0.8f, inner.G * 0.72f, inner.B * 0.7f, 1f);
        for (int y = 0; y < height; y++)
        {
            for (int x = 0; x < width; x++)
            {
                float dx = (x + 0.5f) / 2f - SizePx.X / 2f;
                float dy = (y + 0.5f) / 2f - SizePx.Y / 2f;
                float radiusX = SizePx.X / 2f - 0.15f;
                float radiusY = SizePx.Y / 2f - 0.15f;
                // edge is the normalized ellipse distance and is positive outside the ellipse, so
                // those texels stay transparent. The outer 0.3 of the inside gets the rim, which
                // is a darkened copy of the inner color.
                float edge = Mathf.Sqrt(dx * dx / (radiusX * radiusX) + dy * dy / (radiusY * radiusY)) - 1f;
                if (edge > 0f)
                {
                    image.SetPixel(x, y, new Color(0f, 0f, 0f, 0f));
                    continue;
                }

                // ring measures the distance from a smaller concentric ellipse; texels within 0.3
                // of it take the inner color and the rest take the body color.
                float ring = Mathf.Abs(Mathf.Sqrt(dx * dx / (radiusX * radiusX * 0.3f) + dy * dy / (radiusY * radiusY * 0.55f)) - 1f);
                Color color = (edge > -0.3f) ? rim : ((ring < 0.3f) ? inner : body);
                image.SetPixel(x, y, new Color(color, 1f));
            }
        }
        image.GenerateMipmaps();
        return ImageTexture.CreateFromImage(image);
    }
    public readonly record struct Lugar(float LeftX, float RightX, float Y);
}
