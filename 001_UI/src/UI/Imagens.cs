using Godot;
using System.Collections.Generic;
using EvneVik.Core;

namespace EvneVik.UI;

/// Carrega os pngs DO CLIENTE (assets/interface/*.png, extraídos do rgz) — assim os
/// botões/ícones da UI do cliente aparecem ANTES de haver login. Cache por nome.
public static class Imagens {
	private static readonly Dictionary<string, Texture2D?> C = new();

	public static Texture2D? Interface(string nome) {
		if (C.TryGetValue(nome, out Texture2D? t)) {
			return t;
		}
		string p = ClientConfig.Fora($"assets/interface/{nome}.png");
		Texture2D? r = null;
		if (System.IO.File.Exists(p)) {
			var img = new Image();
			if (img.Load(p) == Error.Ok) {
				// Mipmaps must exist before the texture is created from the image.
				img.GenerateMipmaps();
				r = ImageTexture.CreateFromImage(img);
			}
		}
		// Null results are cached too, so a missing or unloadable png is never retried for that
		// name.
		C[nome] = r;
		return r;
	}
}
