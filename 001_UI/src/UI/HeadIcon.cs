using System.Collections.Generic;
using Godot;
using EvneVik.Core;
using EvneVik.Data;
using EvneVik.Formats;
using EvneVik.Resources;

namespace EvneVik.UI;

/// <summary>
/// Cabecinha do personagem para o minimapa: recortamos a cabeça do sprite
/// (o primeiro quadro da ação 0) no cabelo e na cor certos, e guardamos como textura fixa.
/// </summary>
public static class HeadIcon
{
    private const int Size = 32;

    /// <summary>Cache por sexo+cabelo+cor: quem troca de penteado ganha um ícone novo.</summary>
    private static readonly Dictionary<string, ImageTexture?> Cache = new();

    /// <summary>Ícone do rosto; null se o sprite não se recortar (o minimapa cai na fotinha).</summary>
    public static ImageTexture? Get(int sex, int hair, int hairColor)
    {
        // Sex is reduced to its low bit and hair to its style, so hair ids that share a style also
        // share one icon.
        string key = $"{sex & 1}:{SpritePaths.HairStyle(hair)}:{hairColor}";
        if (Cache.TryGetValue(key, out var cached)) return cached;

        ImageTexture? tex = null;
        try { tex = Build(sex, hair, hairColor); }
        catch (System.Exception ex) { Log.Warn("Cabecinha do minimapa: " + ex.Message); }
        // A failed build caches null as well, so later calls return null without retrying until
        // Limpar runs.
        Cache[key] = tex;   // null também fica guardado: não reabrir o .spr a cada redesenho
        return tex;
    }

    private static ImageTexture? Build(int sex, int hair, int hairColor)
    {
        string path = SpritePaths.HeadPath(hair, sex, 0);
        var spr = ResourceCache.GetSpr(path + ".spr");
        var act = ResourceCache.GetAct(path + ".act");
        if (spr == null || act == null || act.Actions.Count == 0) return null;

        var frames = act.Actions[0].Frames;              // ação 0: parado, olhando para baixo
        if (frames.Length == 0) return null;

        var pal = ResourceCache.GetPalette(SpritePaths.HairPalette(hair, hairColor, sex, 0));

        // Only the first layer that yields visible pixels becomes the icon; later layers are
        // ignored.
        foreach (var layer in frames[0].Layers)
        {
            if (layer.SprIndex < 0) continue;
            var sprFrame = spr.GetFrame(layer.SprIndex, layer.SprType);
            if (sprFrame == null || sprFrame.Width <= 0) continue;

            // Frames that carry their own RGBA get no palette. Otherwise the hair-colour palette
            // is used, or the sprite's palette when that one is missing.
            var rgba = spr.ToRgba(sprFrame, sprFrame.Rgba != null ? null : (pal ?? spr.Palette));
            var img = Image.CreateFromData(sprFrame.Width, sprFrame.Height, false, Image.Format.Rgba8, rgba);
            var used = img.GetUsedRect();
            if (used.Size.X <= 0 || used.Size.Y <= 0) continue;

            // só a cabeça, num quadrado, reduzida ao tamanho do ícone
            var head = img.GetRegion(used);
            // The crop is centred on a transparent square so resizing keeps its aspect. For a
            // 20×28 crop, side is 28 and the offset is (4, 0).
            int side = System.Math.Max(used.Size.X, used.Size.Y);
            var square = Image.CreateEmpty(side, side, false, Image.Format.Rgba8);
            square.BlitRect(head, new Rect2I(Vector2I.Zero, used.Size),
                new Vector2I((side - used.Size.X) / 2, (side - used.Size.Y) / 2));
            square.Resize(Size, Size, Image.Interpolation.Lanczos);
            return ImageTexture.CreateFromImage(square);
        }
        return null;
    }

    /// <summary>Esquece os ícones — o cabelo pode ter mudado de cor ou de forma.</summary>
    public static void Limpar() => Cache.Clear();
}
