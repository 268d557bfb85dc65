using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using Godot;
using EvneVik.Core;
using EvneVik.Formats;

namespace EvneVik.Render;

/// <summary>
/// Barba desenhada em camada SEPARADA, na cabeça. As peças vêm de models/beard/beard.json
/// (chave s&lt;estilo&gt;_&lt;vista&gt;, com âncora ax/ay) e dos PNGs em models/beard/pieces.
/// O bitmap é colorido em faixas de luminosidade pela própria paleta do cabelo do
/// personagem, e posicionado no queixo (última linha de pele do frame).
/// </summary>
public static class FaceBeard
{
	/// <summary>
	/// Arrays in a tuple key compare by reference, so a new palette array with the same bytes makes
	/// a separate entry.
	/// </summary>
	private static readonly Dictionary<(Spr, int index, byte[] palette, int style, int view), Placed> Cache = new();
	/// <summary>Largura da junção (pele entre olhos e boca) por sprite.</summary>
	private static readonly Dictionary<Spr, float> JunctionHalf = new();
	/// <summary>
	/// Starts at -1 so the first Get clears the cache and records the current SpriteVersion, unless
	/// that version is itself -1.
	/// </summary>
	private static int _spriteVersion = -1;
	/// <summary>Peças de barba carregadas do beard.json.</summary>
	private static Dictionary<string, Piece> Pieces;
	/// <summary>
	/// Set before the file is read, so a missing or broken adjust.json is not read again and any
	/// entries parsed before an error stay.
	/// </summary>
	private static bool _adjustLoaded;
	/// <summary>Vistas da barba: front, 3/4 e side.</summary>
	public static readonly string[] Views = { "front", "34", "side" };
	/// <summary>Ajuste manual por vista.</summary>
	public static readonly Dictionary<string, Adjust> ViewAdjust = new();
	/// <summary>Ajuste manual por cabelo e vista.</summary>
	public static readonly Dictionary<int, Dictionary<string, Adjust>> HairAdjust = new();
	/// <summary>Cabelo de cada sprite de cabeça.</summary>
	private static readonly System.Collections.Concurrent.ConcurrentDictionary<Spr, int> hairIndexOfAct = new();
	/// <summary>Direção (linhas) e frame (colunas) → vista: front=0, 3/4=1, side=2.</summary>
	private static readonly int[,] vistaDoFrame = { { 0, 1, 1 }, { 1, 2, 0 }, { 2, -1, 1 } };

	/// <summary>Barba pronta: textura, tamanho e centro em pixel do frame.</summary>
	public sealed class Placed
	{
		public ImageTexture Tex;
		public Vector2 Size;
		public Vector2 Center;
		public Vector2 MouthAt;
		public bool Flip;
	}

	private sealed class Piece
	{
		public Image Img;
		public float Ax, Ay;
	}

	// ---------- Ajustes (JSON, para o afinador durar) ----------

	/// <summary>Deslocamento manual (pixel do jogo) e escala, somados ao calculado.</summary>
	public sealed class Adjust
	{
		public float Dx;
		public float Dy;
		public float Scale = 1f;
	}

	private static string AdjustPath() => Path.Combine(ClientConfig.Fora("models/beard"), "adjust.json");

	private static Adjust Read(JsonElement e) => new()
	{
		Dx = e.TryGetProperty("dx", out var dx) ? dx.GetSingle() : 0f,
		Dy = e.TryGetProperty("dy", out var dy) ? dy.GetSingle() : 0f,
		Scale = e.TryGetProperty("scale", out var s) ? s.GetSingle() : 1f
	};

	private static object Pack(Adjust a) => new
	{
		dx = MathF.Round(a.Dx, 2),
		dy = MathF.Round(a.Dy, 2),
		scale = MathF.Round(a.Scale, 3)
	};

	public static void NoteHead(Spr spr, int hair)
	{
		if (spr != null) hairIndexOfAct[spr] = hair;
	}

	public static Adjust GetAdjust(string view, int hair, bool forHair)
	{
		LoadAdjust();
		if (!forHair)
			return ViewAdjust.TryGetValue(view, out var a) ? a : (ViewAdjust[view] = new Adjust());
		if (!HairAdjust.TryGetValue(hair, out var byView))
			HairAdjust[hair] = byView = new Dictionary<string, Adjust>();
		return byView.TryGetValue(view, out var b) ? b : (byView[view] = new Adjust());
	}

	private static void LoadAdjust()
	{
		if (_adjustLoaded) return;
		_adjustLoaded = true;
		if (!File.Exists(AdjustPath())) return;
		try
		{
			using var doc = JsonDocument.Parse(File.ReadAllText(AdjustPath()));
			if (doc.RootElement.TryGetProperty("views", out var views))
				foreach (var v in views.EnumerateObject())
					ViewAdjust[v.Name] = Read(v.Value);
			if (doc.RootElement.TryGetProperty("hairs", out var hairs))
				foreach (var hp in hairs.EnumerateObject())
				{
					// int.Parse throws on a non-numeric hair key; the catch below keeps whatever
					// was already read.
					var map = HairAdjust[int.Parse(hp.Name)] = new Dictionary<string, Adjust>();
					foreach (var v in hp.Value.EnumerateObject())
						map[v.Name] = Read(v.Value);
				}
		}
		catch (Exception e)
		{
			Log.Warn("adjust.json invalido: " + e.Message);
		}
	}

	public static void SaveAdjust()
	{
		var views = new Dictionary<string, object>();
		foreach (var (view, adj) in ViewAdjust)
			views[view] = Pack(adj);
		var hairs = new Dictionary<string, object>();
		foreach (var (hair, byView) in HairAdjust)
		{
			var packed = new Dictionary<string, object>();
			foreach (var (view, adj) in byView)
				if (adj.Dx != 0f || adj.Dy != 0f || adj.Scale != 1f)
					packed[view] = Pack(adj);
			if (packed.Count > 0) hairs[hair.ToString()] = packed;
		}
		File.WriteAllText(AdjustPath(), JsonSerializer.Serialize(new { views, hairs }, new JsonSerializerOptions { WriteIndented = true }));
	}

	/// <summary>
	/// Only the placed beards are dropped; Pieces and JunctionHalf keep their values.
	/// </summary>
	public static void ClearCache() => Cache.Clear();

	private static void LoadPieces()
	{
		// Loads once; if beard.json is missing, Pieces stays empty and every Build returns null.
		if (Pieces != null) return;
		Pieces = new Dictionary<string, Piece>();
		string dir = ClientConfig.Fora("models/beard");
		string json = Path.Combine(dir, "beard.json");
		if (!File.Exists(json))
		{
			Log.Warn("Barba: models/beard/beard.json nao encontrado");
			return;
		}
		using var doc = JsonDocument.Parse(File.ReadAllText(json));
		foreach (var prop in doc.RootElement.EnumerateObject())
		{
			string file = Path.Combine(dir, "pieces", prop.Name + ".png");
			var img = File.Exists(file) ? Image.LoadFromFile(file) : null;
			// A key without its PNG is skipped, so that style and view yield no beard.
			if (img == null) continue;
			img.Convert(Image.Format.Rgba8);
			Pieces[prop.Name] = new Piece
			{
				Img = img,
				Ax = prop.Value.TryGetProperty("ax", out var ax) && ax.ValueKind == JsonValueKind.Number ? ax.GetSingle() : img.GetWidth() / 2f,
				Ay = prop.Value.TryGetProperty("ay", out var ay) && ay.ValueKind == JsonValueKind.Number ? ay.GetSingle() : img.GetHeight() * 0.35f
			};
		}
	}

	/// <summary>Vista (front/34/side) do frame do ACT que usa este índice de sprite; -1 se nenhum.</summary>
	public static int ViewOf(Act act, int sprIndex)
	{
		if (act == null) return -1;
		// Only the first three directions and three frames are looked at, and the first matching
		// layer wins. The table gives -1 for direction 2, frame 1.
		for (int d = 0; d < 3 && d < act.Actions.Count; d++)
			for (int b = 0; b < 3 && b < act.Actions[d].Frames.Length; b++)
				foreach (var camada in act.Actions[d].Frames[b].Layers)
					if (camada.SprIndex == sprIndex && camada.SprType == 0) return vistaDoFrame[d, b];
		return -1;
	}

	/// <summary>Barba pronta para o frame/paleta/estilo/vista; null sem barba.</summary>
	public static Placed Get(Spr sp, int index, byte[] palette, int style, int view)
	{
		// Null from Build is stored in Cache too, so a failed frame is not rebuilt until
		// SpriteVersion changes.
		if (style <= 0) return null;
		if (GraphicsSettings.SpriteVersion != _spriteVersion) { Cache.Clear(); _spriteVersion = GraphicsSettings.SpriteVersion; }
		var key = (sp, index, palette, style, view);
		if (!Cache.TryGetValue(key, out var p)) Cache[key] = p = Build(sp, index, palette, style, view);
		return p;
	}

	/// <summary>Primeira e última coluna de pele na linha y; null sem pele.</summary>
	private static (int a, int b)? SkinSpan(Spr.Frame f, int y)
	{
		if (y < 0 || y >= f.Height) return null;
		int a = -1, b = -1;
		for (int x = 0; x < f.Width; x++)
			if (FaceMouth.IsSkinIndex(f.Indices[y * f.Width + x]))
			{
				if (a < 0) a = x;
				b = x;
			}
		return a >= 0 ? (a, b) : null;
	}

	/// <summary>Linha de pele mais larga entre os olhos e a boca.</summary>
	private static (int a, int b)? SkinSpan(Spr.Frame f, FaceMouth.Info fm)
	{
		(int a, int b)? melhor = null;
		// Ties keep the upper row, since only a strictly wider span replaces it.
		for (int y = fm.EyeBottom + 1; y <= fm.MouthRow; y++)
		{
			var s = SkinSpan(f, y);
			if (s is not { } sp) continue;
			var (a, b) = sp;
			if (melhor == null || b - a > melhor.Value.b - melhor.Value.a) melhor = (a, b);
		}
		return melhor;
	}

	/// <summary>Largura da cara no primeiro frame (9-13px, padrão 11), usada como escala da barba.</summary>
	private static float JunctionOf(Spr sp)
	{
		if (JunctionHalf.TryGetValue(sp, out var v)) return v;
		v = 11f;
		var frm = sp.GetFrame(0, 0);
		// Spans under 9 px are ignored. The pixel width is clamped to 9–13, e.g. columns 3..14
		// give 12.
		if (frm?.Indices != null && FaceMouth.FaceInfo(sp, 0, 0) is { } info && SkinSpan(frm, info) is { } span && span.b - span.a >= 8)
			v = Mathf.Clamp(span.b - span.a + 1, 9, 13);
		return JunctionHalf[sp] = v;
	}

	private static Placed Build(Spr spr, int index, byte[] palette, int style, int view)
	{
		LoadPieces();
		var f = spr.GetFrame(index, 0);
		if (view < 0 || f?.Indices == null) return null;

		float alt = JunctionOf(spr);
		// Queixo: última linha com pelo menos dois pixels de pele.
		int queixo = -1;
		// Searches upward from the bottom; the chin needs a span of at least two pixels.
		for (int y = f.Height - 1; y >= 0 && queixo < 0; y--)
			if (SkinSpan(f, y) is { } s && s.b - s.a >= 1) queixo = y;
		if (queixo < 4) return null;

		FaceMouth.Info? fm = FaceMouth.FaceInfo(spr, index, 0);
		// Without face info, the eyes are taken as 6 rows above the chin.
		int olhos = fm?.EyeBottom ?? queixo - 6;
		var meio = FaceMouth.Find(spr, index, 0);
		int linha = queixo - 1;
		if (SkinSpan(f, linha) is not { } span) return null;
		var (esq, dir) = span;

		// Âncora: front no centro da pele; 3/4 na boca (se perto) ou a 30% da largura; side na borda.
		Vector2 centro = view switch
		{
			0 => new Vector2((esq + dir + 1) / 2f, linha + 0.5f),
			1 when meio is { } m && Mathf.Abs(m.Y - (linha + 0.5f)) <= 2f => new Vector2(m.X, linha + 0.5f),
			1 => new Vector2(esq + (dir - esq + 1) * 0.3f, linha + 0.5f),
			_ => new Vector2(esq + 1.5f, linha + 0.5f)
		};

		if (!Pieces.TryGetValue($"s{style}_{Views[view]}", out var peca)) return null;
		// Scale comes from the front piece, so all views of a style share one width; the view's
		// own piece is the fallback.
		if (!Pieces.TryGetValue($"s{style}_front", out var frente)) frente = peca;
		LoadAdjust();
		var adVista = ViewAdjust.TryGetValue(Views[view], out var av) ? av : null;
		var adCabelo = hairIndexOfAct.TryGetValue(spr, out int cabelo) && HairAdjust.TryGetValue(cabelo, out var porVista) && porVista.TryGetValue(Views[view], out var ac) ? ac : null;
		// The view and hair offsets add, and their scales multiply.
		centro += new Vector2((adVista?.Dx ?? 0f) + (adCabelo?.Dx ?? 0f), (adVista?.Dy ?? 0f) + (adCabelo?.Dy ?? 0f));
		float escala = (adVista?.Scale ?? 1f) * (adCabelo?.Scale ?? 1f);

		// Cores do cabelo: pixels acima dos olhos que não são pele, contorno, magenta nem quase pretos.
		var rgba = palette ?? spr.Palette;
		if (rgba == null) return null;
		var cores = new List<Color>();
		for (int y = 0; y < olhos && y < f.Height; y++)
			for (int x = 0; x < f.Width; x++)
			{
				byte idx = f.Indices[y * f.Width + x];
				if (idx == 0 || FaceMouth.IsSkinIndex(idx) || idx == 2 || idx == 175) continue;
				// The palette holds 4 bytes per index, in RGBA order.
				int o = idx * 4;
				if (rgba[o] == 0xFF && rgba[o + 1] == 0x00 && rgba[o + 2] == 0xFF) continue;
				var c = new Color(rgba[o] / 255f, rgba[o + 1] / 255f, rgba[o + 2] / 255f, 1f);
				if (c.Luminance < 0.16f) continue;
				cores.Add(c);
			}
		if (cores.Count < 4) return null;
		cores.Sort((a, b) => a.Luminance.CompareTo(b.Luminance));
		// A quantile pick, e.g. 50 colours at q 0.45 gives index 22.
		Color Cor(float q) => cores[Mathf.Clamp((int)(cores.Count * q), 0, cores.Count - 1)];
		var padrao = new[]
		{
			Cor(0.05f).Darkened(0.12f), Cor(0.22f), Cor(0.45f), Cor(0.68f), Cor(0.86f), Cor(0.98f).Lightened(0.08f)
		};
		var contorno = Cor(0.02f).Darkened(0.55f);

		// Faixas de luminosidade da própria peça.
		var src = peca.Img;
		int w = src.GetWidth(), h = src.GetHeight();
		var lumPeca = new List<float>();
		for (int y = 0; y < h; y++)
			for (int x = 0; x < w; x++)
			{
				var p = src.GetPixel(x, y);
				if (p.A > 0.5f) lumPeca.Add(p.Luminance);
			}
		if (lumPeca.Count == 0) return null;
		lumPeca.Sort();
		float Lum(float q) => lumPeca[Mathf.Clamp((int)(lumPeca.Count * q), 0, lumPeca.Count - 1)];
		float limiar = Lum(0.12f);
		// Five limits split the pixels into six bands, one for each colour in padrao, so fx runs
		// from 0 to 5.
		var faixas = new[] { Lum(0.25f), Lum(0.42f), Lum(0.6f), Lum(0.78f), Lum(0.93f) };

		float porEstilo = style switch { 2 => 1.45f, 1 => 1.35f, _ => 1.5f };
		// Frame pixels per texel, e.g. alt 11, style 1 and a front 30 wide give 11 × 1.35 / 30 ≈
		// 0.495. The side view is 0.72 of that.
		float escalaMundo = alt * porEstilo / frente.Img.GetWidth() * (view == 2 ? 0.72f : view == 1 ? 0.92f : 1f) * escala;
		// Fora da frente a barba não sobe acima dos olhos.
		float teto = view == 0 ? float.NegativeInfinity : olhos + 1.5f;
		float desce = view == 2 ? 1f : 0f;

		// A one-texel empty border leaves room for the dilation; the anchor is shifted by that
		// same 1 below.
		int cw = w + 2, ch = h + 2;
		var buffer = new byte[cw * ch * 4];
		for (int y = 0; y < h; y++)
			for (int x = 0; x < w; x++)
			{
				var px = src.GetPixel(x, y);
				// A texel is dropped when its mapped frame row lies above teto.
				if (px.A <= 0.5f || centro.Y + desce + (y + 0.5f - peca.Ay) * escalaMundo < teto) continue;
				float lite = px.Luminance;
				Color cor;
				if (lite <= limiar) cor = contorno;
				else
				{
					int fx = 0;
					while (fx < faixas.Length && lite > faixas[fx]) fx++;
					cor = padrao[fx];
				}
				int o = ((y + 1) * cw + x + 1) * 4;
				buffer[o] = (byte)(cor.R * 255f);
				buffer[o + 1] = (byte)(cor.G * 255f);
				buffer[o + 2] = (byte)(cor.B * 255f);
				buffer[o + 3] = 255;
			}
		PixelScaler.DilateColors(buffer, cw, ch, 1);
		var img = Image.CreateFromData(cw, ch, false, Image.Format.Rgba8, buffer);
		img.GenerateMipmaps(false);

		var tamanho = new Vector2(cw, ch) * escalaMundo;
		float ancX = peca.Ax + 1f, ancY = peca.Ay + 1f;
		// Center is measured from the frame's centre and moved so the anchor texel lands on
		// centro.
		var deslocamento = new Vector2(cw / 2f - ancX, ch / 2f - ancY) * escalaMundo;
		var origem = new Vector2(centro.X - f.Width / 2f, centro.Y + desce - f.Height / 2f);
		return new Placed
		{
			Tex = ImageTexture.CreateFromImage(img),
			Size = tamanho,
			Center = origem + deslocamento,
			MouthAt = new Vector2(centro.X, centro.Y + desce),
			Flip = false
		};
	}
}
