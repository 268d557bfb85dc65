/*
 * Draws HUD text and rounded status bars onto a Godot CanvasItem, using the Classico fonts when
 * that mode is on and otherwise lazily built, cached system fonts. GlossBar stacks a dark backing,
 * an optional white trail, the filled value with a highlight, and centered bold text through Text.
 * Text translates with Lang.T and outlines only light colors.
 */
using Godot;
using EvneVik.Core;

namespace EvneVik.UI;

/// Estilo do HUD inteiro (status, hotkeys, skills, macros) — uma família só, crua e
/// compacta = o do cliente oficial.
public static class HudStyle {
	private static Font? _font, _bold;

	/// <summary>
	/// The system font is built on the first read while Classico is off and reused after that.
	/// </summary>
	public static Font Font => Classico.Ligado ? Classico.Fonte : (_font ??= new SystemFont {
		FontNames = new[] { "Verdana", "Tahoma", "Segoe UI", "Noto Sans", "Arial" },
		FontWeight = 400, Antialiasing = TextServer.FontAntialiasing.Gray });
	public static Font Bold => Classico.Ligado ? Classico.Negrito : (_bold ??= new SystemFont {
		FontNames = new[] { "Verdana", "Tahoma", "Segoe UI Semibold", "Noto Sans", "Arial" },
		FontWeight = 700, Antialiasing = TextServer.FontAntialiasing.Gray });

	/// Texto (traduzido se traduzir): contorno só nas cores claras.
	public static void Text(CanvasItem ci, Font f, Vector2 pos, string text, int size,
			Color color, int outline = 3,
			HorizontalAlignment align = HorizontalAlignment.Left, float width = -1,
			bool traduzir = true) {
		if (string.IsNullOrEmpty(text)) { return; }
		if (traduzir) { text = Lang.T(text); }
		// Dark text is left without an outline. White has luminance 1, so it gets the black
		// outline.
		if (outline > 0 && color.Luminance > 0.45f) {
			ci.DrawStringOutline(f, pos, text, align, width, size, outline, new Color(0, 0, 0, 0.85f));
		}
		ci.DrawString(f, pos, text, align, width, size, color);
	}

	/// Cores das barras de status.
	public static readonly Color HpA = UiTheme.HpA, HpB = UiTheme.HpB;
	public static readonly Color SpA = UiTheme.SpA, SpB = UiTheme.SpB;
	public static readonly Color XpA = UiTheme.XpA, XpB = UiTheme.XpB;
	public static readonly Color JobA = new(0.8f, 0.55f, 0.1f);
	public static readonly Color JobB = new(1.0f, 0.82f, 0.3f);

	/// Barra brilhosa: fundo escuro + rastro branco até trail + miolo com reflexo por cima.
	public static void GlossBar(CanvasItem ci, Rect2 r, float value, Color a, Color b,
			string text, float trail = -1f, float alpha = 1f) {
		// The corner radius is half the bar height, which makes the ends fully round. A 14px bar
		// gets radius 7.
		int cap = (int)(r.Size.Y / 2f);
		ci.DrawStyleBox(UiTheme.Flat(new Color(0.05f, 0.05f, 0.07f, 0.85f),
			new Color(0, 0, 0, 0.9f), 1, cap), r);
		Rect2 in1 = r.Grow(-1f);
		// The default trail of -1 draws nothing. The trail shows only when it exceeds the value by
		// more than 0.002.
		if (trail > value + 0.002f) {
			ci.DrawStyleBox(UiTheme.Flat(new Color(1, 1, 1, 0.45f), default, 0, cap),
				new Rect2(in1.Position, new Vector2(Mathf.Max(in1.Size.Y, in1.Size.X * trail), in1.Size.Y)));
		}
		if (value > 0.002f) {
			// The width is at least the height so the rounded ends stay whole. With a 100px inner
			// width at 0.05, the fill would be 5px, so it is raised to the 12px height.
			float fw = Mathf.Max(in1.Size.Y, in1.Size.X * Mathf.Clamp(value, 0f, 1f));
			ci.DrawStyleBox(UiTheme.Flat(new Color(a, alpha), default, 0, cap),
				new Rect2(in1.Position, new Vector2(fw, in1.Size.Y)));
			ci.DrawStyleBox(UiTheme.Flat(new Color(b, alpha * 0.85f), default, 0, cap, true),
				new Rect2(in1.Position, new Vector2(fw, in1.Size.Y * 0.48f)));
			ci.DrawStyleBox(UiTheme.Flat(new Color(1, 1, 1, 0.35f * alpha), default, 0, cap, true),
				new Rect2(in1.Position + new Vector2(cap * 0.6f, 1f),
					new Vector2(Mathf.Max(0f, fw - cap * 1.2f), in1.Size.Y * 0.25f)));
		}
		if (!string.IsNullOrEmpty(text)) {
			// The font size is the height minus 2, clamped to 9–12. A 16px bar therefore uses size
			// 12.
			int fs = Mathf.Clamp((int)(r.Size.Y - 2), 9, 12);
			Text(ci, Bold, new Vector2(r.Position.X, r.Position.Y + r.Size.Y / 2f + fs * 0.36f),
				text, fs, Colors.White, 3, HorizontalAlignment.Center, r.Size.X);
		}
	}
}
