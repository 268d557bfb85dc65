using System.Collections.Generic;
using Godot;

namespace EvneVik.Render;

/// <summary>
/// Sobrancelha: um traço fino e arredondado, inclinado conforme a expressão da boca.
/// </summary>
public static class FaceBrow
{
	/// <summary>Tamanho do traço em pixel do jogo.</summary>
	public static readonly Vector2 SizePx = new(2.6f, 1f);
	public static float SobePx = 0.7f;
	/// <summary>
	/// Keyed by the colour packed as RGBA32.
	/// </summary>
	private static readonly Dictionary<int, ImageTexture> Cache = new();

	/// <summary>Inclinação em graus por expressão.</summary>
	public static float Angulo(FaceMouth.Cara c) => c switch
	{
		FaceMouth.Cara.Brava => 18f,
		FaceMouth.Cara.Aberta => 12f,
		FaceMouth.Cara.Feliz => -10f,
		FaceMouth.Cara.Morta => -16f,
		_ => 0f
	};

	/// <summary>Textura da sobrancelha, em cache por cor.</summary>
	public static Texture2D Textura(byte[] palette)
	{
		Color c = Cor(palette);
		int k = (int)c.ToRgba32();
		if (!Cache.TryGetValue(k, out var tex))
			Cache[k] = tex = Tex(c);
		return tex;
	}

	/// <summary>Castanho escuro fixo.</summary>
	private static Color Cor(byte[] pal) => new(0.22f, 0.12f, 0.1f, 0.92f);

	/// <summary>Traço com pontas afinadas, a 8 texels por pixel do jogo, com borda suavizada.</summary>
	private static ImageTexture Tex(Color cor)
	{
		// 2.6 × 8 truncates to 20 texels and 1 × 8 gives 8 texels.
		int w = (int)(SizePx.X * 8);
		int h = (int)(SizePx.Y * 8);
		var img = Image.CreateEmpty(w, h, false, Image.Format.Rgba8);
		for (int y = 0; y < h; y++)
		for (int x = 0; x < w; x++)
		{
			float px = (x + 0.5f) / 8f - SizePx.X / 2f;
			float py = (y + 0.5f) / 8f - SizePx.Y / 2f;
			// The tips end 0.2 px inside each side, so hw is 1.1 px.
			float hw = SizePx.X / 2f - 0.2f;
			float t = Mathf.Clamp(Mathf.Abs(px) / hw, 0f, 1f);
			// Half-thickness is 0.42 px in the middle and 0.42 × 0.45 ≈ 0.19 px at the tips.
			float topo = 0.42f * (1f - 0.55f * t * t);
			float d = Mathf.Max(Mathf.Abs(py) - topo, Mathf.Abs(px) - hw);
			// d is in game pixels. Coverage is 0.5 on the edge and fades to 0 one texel outside it
			// and to 1 one texel inside.
			float cob = Mathf.Clamp(0.5f - d * 8f * 0.5f, 0f, 1f);
			img.SetPixel(x, y, new Color(cor, cob));
		}
		img.GenerateMipmaps(false);
		return ImageTexture.CreateFromImage(img);
	}
}
