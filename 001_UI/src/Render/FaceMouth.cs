/*
 * Finds the eyes and mouth on palette-indexed sprite frames and builds small anti-aliased mouth
 * textures for several expressions. Analyze scans for eye pixels, derives a center column, the
 * lowest skin row and a mouth row, returns the mouth point, and leaves the full measurements in
 * the static lastInfo. Find caches the point and FaceInfo caches the Info, per sprite and frame,
 * each in its own weak table, so one frame can be analyzed once for each. Textures are built
 * lazily and cached per expression, with Normal kept in its own field.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Godot;
using EvneVik.Core;
using EvneVik.Formats;
namespace EvneVik.Render;
public static class FaceMouth
{
    /// <summary>
    /// Measurements of one frame in pixel rows and columns. MouthX is fractional because it is an
    /// average of eye pixel columns, possibly shifted sideways.
    /// </summary>
    public readonly struct Info
    {
        public readonly float MouthX;
        public readonly int MouthRow;
        public readonly int EyeBottom;
        public readonly int SkinBottom;
        public readonly int EyeTop;
        public readonly int EyeLeft;
        public readonly int EyeRight;
        public Info(float mx, int row, int eyeBottom, int skinBottom, int eyeTop, int eyeLeft, int eyeRight)
        {
            MouthX = mx;
            MouthRow = row;
            EyeBottom = eyeBottom;
            SkinBottom = skinBottom;
            EyeTop = eyeTop;
            EyeLeft = eyeLeft;
            EyeRight = eyeRight;
        }
        /// <summary>
        /// Uses the same 5-column threshold that Analyze uses to tell two eyes apart from a single
        /// eye seen in profile.
        /// </summary>
        public bool DoisOlhos => EyeRight - EyeLeft >= 5;
    }
    private const byte SK_DARK = 2;
    private const byte SK_MAIN = 175;
    private const byte SK_MOUTH = 216;
    public static readonly Vector2 SizePx = new(3f, 2f);
    public static float DropPx;
    private static ImageTexture normalTexture;
    /// <summary>
    /// Written by Analyze only on success. FaceInfo clears it before each call and reads it right
    /// afterward, so the two steps must run back to back.
    /// </summary>
    private static Info? lastInfo;
    public enum Cara
    {
        Normal,
        Aberta,
        Brava,
        Feliz,
        Morta
    }
    private static readonly Dictionary<Cara, ImageTexture> faceTextures = new();
    private static bool IsSkin(byte idx)
    {
        // Palette indices 128 to 135 count as skin, and so does 216, the mouth marker, so mouth
        // pixels do not break skin runs.
        return (idx >= 128 && idx <= 135) || idx == 216;
    }
    /// <summary>
    /// Size in sprite pixels for each expression. BuildFace renders at 8 texels per pixel, so
    /// Aberta's 2.2 by 2.6 becomes a 17 by 20 image.
    /// </summary>
    public static Vector2 Tamanho(Cara c) => c switch
    {
        Cara.Aberta => new Vector2(2.2f, 2.6f),
        Cara.Brava => new Vector2(3.6f, 2.2f),
        Cara.Feliz => new Vector2(3.8f, 2.4f),
        Cara.Morta => new Vector2(3.4f, 3f),
        _ => new Vector2(3f, 2f)
    };
    public static Texture2D Texture => normalTexture ?? (normalTexture = BuildNormal());
    public static Texture2D Textura(Cara c)
    {
        if (c == Cara.Normal)
        {
            return Texture;
        }

        if (faceTextures.TryGetValue(c, out ImageTexture cached))
        {
            return cached;
        }

        // Each expression other than Normal is built once on first request and reused afterward.
        return faceTextures[c] = BuildFace(c);
    }
    private static ImageTexture BuildFace(Cara cara)
    {
        Vector2 size = Tamanho(cara);
        int width = (int)(size.X * 8f);
        int height = (int)(size.Y * 8f);
        Image image = Image.CreateEmpty(width, height, false, Image.Format.Rgba8);
        Color dark = new(0.3f, 0.09f, 0.1f, 1f);
        Color teeth = new(0.95f, 0.93f, 0.9f, 1f);
        Color tongue = new(0.55f, 0.2f, 0.22f, 1f);
        for (int y = 0; y < height; y++)
        {
            for (int x = 0; x < width; x++)
            {
                float dx = (x + 0.5f) / 8f - size.X / 2f;
                float dy = (y + 0.5f) / 8f - size.Y / 2f;
                Color color = dark;
                float alpha = 0f;
                // Each case computes a signed distance to its shape in sprite pixels and turns it
                // into alpha with a steep ramp. Alpha is 0.5 on the outline and reaches 1 or 0
                // about one texel to either side.
                switch (cara)
                {
                    case Cara.Aberta:
                        {
                            float radiusX = size.X / 2f - 0.2f;
                            float radiusY = size.Y / 2f - 0.2f;
                            float dist = Mathf.Sqrt(dx * dx / (radiusX * radiusX) + dy * dy / (radiusY * radiusY)) - 1f;
                            alpha = Mathf.Clamp(0.5f - dist * 8f * 0.4f, 0f, 1f);
                            // Texels lower than 35% of the vertical radius below center show the
                            // tongue, because y grows downward.
                            color = (dy > radiusY * 0.35f) ? tongue : dark;
                            break;
                        }
                    case Cara.Brava:
                        {
                            float halfWidth = size.X / 2f - 0.35f;
                            float distY = Mathf.Abs(dy) - 0.55f;
                            float distX = Mathf.Abs(dx) - halfWidth;
                            float dist = Mathf.Max(distY, distX);
                            alpha = Mathf.Clamp(0.5f - dist * 8f * 0.5f, 0f, 1f);
                            // A box 0.55 high on each side of center. A central dark line, plus
                            // dark gaps every 1.2 pixels along x, split the teeth.
                            color = (Mathf.Abs(dy) < 0.2f || Mathf.Abs(dx % 1.2f) < 0.18f) ? dark : teeth;
                            break;
                        }
                    case Cara.Feliz:
                        {
                            float halfWidth = size.X / 2f - 0.3f;
                            float t = Mathf.Clamp(dx / halfWidth, -1f, 1f);
                            // The band follows a parabola through dy 0.55 at the center and -0.4
                            // at the ends, so the corners curve up into a smile. Its lower part is
                            // drawn as teeth.
                            float curve = -0.55f + 0.95f * t * t;
                            float dist = Mathf.Max(Mathf.Abs(dy - (0f - curve)) - 0.55f, Mathf.Abs(dx) - halfWidth);
                            alpha = Mathf.Clamp(0.5f - dist * 8f * 0.5f, 0f, 1f);
                            color = (dy > 0.1f) ? teeth : dark;
                            break;
                        }
                    case Cara.Morta:
                        {
                            float radiusX = size.X / 2f - 0.5f;
                            float radiusY = size.Y / 2f - 0.3f;
                            // An ellipse shifted 0.2 pixels down and filled entirely dark.
                            float dist = Mathf.Sqrt(dx * dx / (radiusX * radiusX) + (dy - 0.2f) * (dy - 0.2f) / (radiusY * radiusY)) - 1f;
                            alpha = Mathf.Clamp(0.5f - dist * 8f * 0.45f, 0f, 1f);
                            color = dark;
                            break;
                        }
                }
                image.SetPixel(x, y, new Color(color, alpha));
            }
        }
        image.GenerateMipmaps();
        return ImageTexture.CreateFromImage(image);
    }
    private static readonly ConditionalWeakTable<Spr, Dictionary<int, Vector2?>> mouthCache = new();
    public static Vector2? Find(Spr spr, int index, int sprType)
    {
        if (sprType != 0)
        {
            return null;
        }
        // A per-sprite weak cache like FaceInfo's. It stores nulls so failing frames are not
        // retried, which means the warning is logged once per frame.
        Dictionary<int, Vector2?> cache = mouthCache.GetOrCreateValue(spr);
        if (cache.TryGetValue(index, out Vector2? value))
        {
            return value;
        }
        try
        {
            value = Analyze(spr.GetFrame(index, sprType));
        }
        catch (System.Exception ex)
        {
            value = null;
            Log.Warn($"FaceMouth: quadro {index} ignorado ({ex.Message})");
        }
        cache[index] = value;
        return value;
    }
    private static readonly ConditionalWeakTable<Spr, Dictionary<int, Info?>> infoCache = new();
    public static Info? FaceInfo(Spr spr, int index, int sprType)
    {
        if (sprType != 0)
        {
            return null;
        }

        Dictionary<int, Info?> cache = infoCache.GetOrCreateValue(spr);
        if (cache.TryGetValue(index, out Info? value))
        {
            return value;
        }

        // Cleared first because Analyze leaves lastInfo untouched when it returns null, which
        // would otherwise hand back another frame's data.
        lastInfo = null;
        try
        {
            Analyze(spr.GetFrame(index, sprType));
        }
        catch
        {
            lastInfo = null;
        }
        cache[index] = lastInfo;
        return lastInfo;
    }
    public static bool IsSkinIndex(byte i)
    {
        return IsSkin(i);
    }
    private static Vector2? Analyze(Spr.Frame frame)
    {
        FrameView view = default(FrameView);
        view.Frame = frame;
        // Frames without indices, or smaller than 8 by 8, are not analyzed.
        if (view.Frame?.Indices == null || view.Frame.Width < 8 || view.Frame.Height < 8)
        {
            return null;
        }
        view.Width = view.Frame.Width;
        view.Height = view.Frame.Height;
        int eyeTop = -1;
        int eyeBottom = -1;
        int eyeLeft = view.Width;
        int eyeRight = -1;
        float sumX = 0f;
        int count = 0;
        // Rows are scanned top-down. The eye band is the first run of consecutive rows that hold
        // eye pixels, and the first empty row after it ends the scan. The last row and the border
        // columns are skipped because IsEyePixel looks at the next row and at neighboring columns.
        for (int y = 0; y < view.Height - 1; y++)
        {
            bool rowHasEye = false;
            for (int x = 1; x < view.Width - 1; x++)
            {
                if (IsEyePixel(x, y, ref view))
                {
                    rowHasEye = true;
                    sumX += x;
                    count++;
                    eyeLeft = Godot.Mathf.Min(eyeLeft, x);
                    eyeRight = Godot.Mathf.Max(eyeRight, x);
                }
            }
            if (rowHasEye)
            {
                if (eyeTop < 0)
                {
                    eyeTop = y;
                }
                eyeBottom = y;
            }
            else if (eyeTop >= 0)
            {
                break;
            }
        }
        // At least two eye pixels are needed; mouthX starts as their mean column.
        if (count < 2)
        {
            return null;
        }
        float mouthX = sumX / count;
        float darkSumX = 0f;
        int darkCount = 0;
        for (int y = eyeTop; y <= eyeBottom; y++)
        {
            for (int x = 1; x < view.Width - 1; x++)
            {
                if (PixelAt(x, y, ref view) == 2 && IsEyePixel(x, y, ref view))
                {
                    darkSumX += x;
                    darkCount++;
                }
            }
        }
        // When the eyes span 5 or more columns and there are at least two dark (index 2) eye
        // pixels, the mean column of those dark pixels replaces mouthX.
        if (eyeRight - eyeLeft >= 5 && darkCount >= 2)
        {
            mouthX = darkSumX / darkCount;
        }
        int centerX = Godot.Mathf.Clamp(Godot.Mathf.RoundToInt(mouthX), 0, view.Width - 1);
        int skinBottom = -1;
        // skinBottom is the lowest skin row anywhere below the eyes within the three columns
        // around the center, not the end of a contiguous run. If it lies fewer than three rows
        // below the eyes, the frame is rejected.
        for (int y = eyeBottom + 1; y < view.Height; y++)
        {
            if (RowHasSkin(centerX - 1, centerX + 1, y, ref view))
            {
                skinBottom = y;
            }
        }
        if (skinBottom < eyeBottom + 3)
        {
            return null;
        }
        // The mouth row is the lowest row holding index 216 within three columns of the center, or
        // else one row above skinBottom. It is then kept at least two rows below the eyes and
        // above skinBottom; the previous check guarantees that range is not empty.
        int mouthSkinRow = -1;
        for (int y = eyeBottom + 1; y <= skinBottom; y++)
        {
            for (int x = centerX - 3; x <= centerX + 3; x++)
            {
                if (PixelAt(x, y, ref view) == 216)
                {
                    mouthSkinRow = y;
                }
            }
        }
        int mouthRow = ((mouthSkinRow >= 0) ? mouthSkinRow : (skinBottom - 1));
        mouthRow = Godot.Mathf.Clamp(mouthRow, eyeBottom + 2, skinBottom - 1);
        // A narrow eye span is treated as a one-sided face. The mouth row is walked outward over
        // skin, 2 and 175 until another index or the frame edge, which PixelAt reports as 0. The
        // mouth then moves 1.5 pixels toward the nearer end, with ties going left, and stays one
        // pixel inside the run. For example, center 10 with a run from 6 to 20 moves mouthX from
        // 10 to 8.5.
        if (eyeRight - eyeLeft < 5)
        {
            int left = centerX;
            int right = centerX;
            while (IsSkin(PixelAt(left - 1, mouthRow, ref view)) || PixelAt(left - 1, mouthRow, ref view) == 2 || PixelAt(left - 1, mouthRow, ref view) == 175)
            {
                left--;
            }
            while (IsSkin(PixelAt(right + 1, mouthRow, ref view)) || PixelAt(right + 1, mouthRow, ref view) == 2 || PixelAt(right + 1, mouthRow, ref view) == 175)
            {
                right++;
            }
            float side = ((centerX - left <= right - centerX) ? (-1) : 1);
            mouthX = Godot.Mathf.Clamp(mouthX + side * 1.5f, left + 1, right - 1);
        }
        lastInfo = new Info(mouthX, mouthRow, eyeBottom, skinBottom, eyeTop, eyeLeft, eyeRight);
        // The returned point is the center of the mouth pixel.
        return new Vector2(mouthX + 0.5f, mouthRow + 0.5f);
    }
    private static ImageTexture BuildNormal()
    {
        // Produces 24 by 16 texels at 8 per pixel. The band follows a shallow parabola, 0.28 below
        // center in the middle and 0.14 above it at the ends, with half-thickness 0.5 and
        // half-width 1.05.
        int width = (int)(SizePx.X * 8f);
        int height = (int)(SizePx.Y * 8f);
        Image image = Image.CreateEmpty(width, height, false, Image.Format.Rgba8);
        Color color = new(0.3f, 0.09f, 0.1f, 1f);
        for (int y = 0; y < height; y++)
        {
            for (int x = 0; x < width; x++)
            {
                float dx = (x + 0.5f) / 8f - SizePx.X / 2f;
                float dy = (y + 0.5f) / 8f - SizePx.Y / 2f;
                float halfWidth = 1.05f;
                float t = Mathf.Clamp(dx / halfWidth, -1f, 1f);
                float curve = -0.28f + 0.42f * t * t;
                float distY = Mathf.Abs(dy - (0f - curve));
                float distX = Mathf.Abs(dx) - halfWidth;
                float dist = Mathf.Max(distY - 0.5f, distX);
                float alpha = Mathf.Clamp(0.5f - dist * 8f * 0.5f, 0f, 1f);
                image.SetPixel(x, y, new Color(color, alpha));
            }
        }
        image.GenerateMipmaps();
        return ImageTexture.CreateFromImage(image);
    }
    private static byte PixelAt(int x, int y, ref FrameView view)
    {
        // Out-of-range coordinates read as 0, which is neither skin nor an eye index, so scans can
        // safely step past the edges.
        if (x >= 0 && y >= 0 && x < view.Width && y < view.Height)
        {
            return view.Frame.Indices[y * view.Width + x];
        }
        return 0;
    }
    private static bool RowHasSkin(int x0, int x1, int y, ref FrameView view)
    {
        // Both ends of the column range are inclusive.
        for (int x = x0; x <= x1; x++)
        {
            if (IsSkin(PixelAt(x, y, ref view)))
            {
                return true;
            }
        }
        return false;
    }
    private static bool IsEyePixel(int x, int y, ref FrameView view)
    {
        // An eye pixel is index 2 or 175 with skin somewhere 1 to 4 columns to each side of it,
        // and skin directly below it within one column.
        switch (PixelAt(x, y, ref view))
        {
            case 2:
            case 175:
                return RowHasSkin(x - 4, x - 1, y, ref view) && RowHasSkin(x + 1, x + 4, y, ref view) && RowHasSkin(x - 1, x + 1, y + 1, ref view);
            default:
                return false;
        }
    }
    /// <summary>
    /// Bundles the frame with its size so the helper methods can take it by ref.
    /// </summary>
    [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Auto)]
    private struct FrameView
    {
        public int Width;
        public int Height;
        public Spr.Frame Frame;
    }
}
