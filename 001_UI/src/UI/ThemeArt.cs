using System.Collections.Generic;
using System.Linq;
using Godot;

namespace EvneVik.UI;

// Enfeites de tema desenhados so com primitivas, sem arquivo de imagem.
// Tudo aqui desenha em quem chama, nunca cria filhos.
internal static class ThemeArt
{
	/// <summary>Cor da letra do titulo.</summary>
	public static Color TitleLetter => EvneVik.UI.UiTheme.TituloLetra;

    /// <summary>Faixa dourada do topo.</summary>
    public static Color GoldStripe => EvneVik.UI.UiTheme.OrangeLight;

    /// <summary>Laranja da borda dos botoes tematicos.</summary>
    public static Color ButtonBorder => EvneVik.UI.UiTheme.Orange;

    /// <summary>Corpo do balao/cartao, sem alfa.</summary>
    public static Color CardBody => new(EvneVik.UI.UiTheme.PanelBg, 1f);

    /// <summary>Fundo do campo de nome, sem alfa.</summary>
    public static Color FieldBackground => new(EvneVik.UI.UiTheme.PanelInner, 1f);

    /// <summary>Borda dos slots.</summary>
    public static Color SlotBorder => EvneVik.UI.UiTheme.SlotBorder;

    /// <summary>Titulo do cartao: topo do degrade.</summary>
    public static Color TitleTop => EvneVik.UI.UiTheme.TitleTop;

    /// <summary>Titulo do cartao: base do degrade.</summary>
    public static Color TitleBottom => EvneVik.UI.UiTheme.TitleBottom;

    /// <summary>Laranja claro do degrade do botao.</summary>
    public static Color ButtonHighlight => EvneVik.UI.UiTheme.Orange.Lightened(0.35f);

    /// <summary>Hint do campo apagado.</summary>
    public static Color HintText => EvneVik.UI.UiTheme.TextDim;

    /// <summary>Vermelho dos botoes de excluir e de perigo.</summary>
    public static Color DangerRed => new("d23a3a");

    /// <summary>Laranja forte.</summary>
    public static Color StrongOrange => EvneVik.UI.UiTheme.Orange;

    /// <summary>Texto das opcoes.</summary>
    public static Color OptionText => EvneVik.UI.UiTheme.BordaForte;

	private static Font titleFont;

	// Fonte serifada de titulo, criada na primeira leitura e reaproveitada depois.
	public static Font TitleFont
	{
		get
		{
			return titleFont ??= new SystemFont
			{
				FontNames = new[] { "Palatino Linotype", "Book Antiqua", "Georgia", "Times New Roman" },
				FontWeight = 700,
				Antialiasing = TextServer.FontAntialiasing.Gray
			};
		}
	}

	// Cantos do cartao em poligono, arredondados em cima e/ou embaixo.
	public static Vector2[] CutCorners(Rect2 rect, float radius, bool top = true, bool bottom = true, int steps = 6)
	{
		List<Vector2> list = new();
		float left = rect.Position.X;
		float upper = rect.Position.Y;
		float right = rect.End.X;
		float lower = rect.End.Y;
		// Corners go clockwise in screen space: top-left, top-right, bottom-right, bottom-left.
		// Each arc starts where the previous one ends in angle, so the points form one closed
		// outline.
		Corner(new Vector2(left + radius, upper + radius), Mathf.Pi, top, new Vector2(left, upper), list, radius, steps);
		Corner(new Vector2(right - radius, upper + radius), 3f * Mathf.Pi / 2f, top, new Vector2(right, upper), list, radius, steps);
		Corner(new Vector2(right - radius, lower - radius), 0f, bottom, new Vector2(right, lower), list, radius, steps);
		Corner(new Vector2(left + radius, lower - radius), Mathf.Pi / 2f, bottom, new Vector2(left, lower), list, radius, steps);
		return list.ToArray();
		static void Corner(Vector2 center, float startAngle, bool rounded, Vector2 sharpPoint, ICollection<Vector2> points, float size, int count)
		{
			// A sharp corner adds one point. A rounded one adds count + 1 points, so a fully
			// rounded card with 6 steps has 28 points.
			if (!rounded || size <= 0f)
			{
				points.Add(sharpPoint);
				return;
			}
			for (int i = 0; i <= count; i++)
			{
				// This sweeps a quarter turn. With count 6, i = 3 is startAngle + π/4.
				float angle = startAngle + Mathf.Pi / 2f * i / count;
				points.Add(center + new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)) * size);
			}
		}
	}

	// Preenchimento poligonal com degrade vertical (de top para bottom).
	public static void FillGradient(CanvasItem item, Vector2[] points, Color top, Color bottom)
	{
		// Min and Max throw on an empty array, so points needs at least one vertex.
		float minY = points.Min(p => p.Y);
		float maxY = points.Max(p => p.Y);
		// Each vertex gets a colour by its height, and the GPU blends between vertices. For minY
		// 10 and maxY 50, a point at 30 gets the midpoint colour. Max(1, …) keeps a flat polygon
		// from dividing by zero.
		item.DrawPolygon(points, points.Select((Vector2 p) => top.Lerp(bottom, (p.Y - minY) / Mathf.Max(1f, maxY - minY))).ToArray());
	}

	// Preenche o cartao inteiro.
	public static void FillCard(CanvasItem item, Rect2 rect, float radius, Color top, Color bottom, bool roundTop = true, bool roundBottom = true)
	{
		FillGradient(item, CutCorners(rect, radius, roundTop, roundBottom, 6), top, bottom);
	}

	// Contorno em linha, fechando no primeiro ponto.
	public static void Outline(CanvasItem item, Vector2[] points, Color color, float width)
	{
		// The first point is appended again so the line closes. An empty array throws here.
		item.DrawPolyline(points.Append(points[0]).ToArray(), color, width, antialiased: true);
	}

	// Contorno do cartao com os cantos cortados.
	public static void OutlineCard(CanvasItem item, Rect2 rect, float radius, Color color, float width)
	{
		Outline(item, CutCorners(rect, radius, true, true, 6), color, width);
	}

	// Brilho em volta do retangulo, feito com a sombra de um StyleBoxFlat quase transparente.
	public static void Glow(CanvasItem item, Rect2 rect, float radius, Color color, int shadowSize)
	{
		// A body alpha of 0.02 keeps the box almost invisible, so only its shadow shows as the
		// glow.
		StyleBoxFlat stylebox = new StyleBoxFlat
		{
			BgColor = new Color(color, 0.02f),
			ShadowColor = color,
			ShadowSize = shadowSize
		};
		// The radius is truncated to whole pixels, so 5.9 becomes 5.
		stylebox.SetCornerRadiusAll((int)radius);
		item.DrawStyleBox(stylebox, rect);
	}

	// Losango: preenchido ou so contornado.
	public static void Diamond(CanvasItem item, Vector2 center, float size, Color color, bool outlined = false)
	{
		Vector2[] points = new Vector2[4]
		{
			center + new Vector2(0f, 0f - size),
			center + new Vector2(size, 0f),
			center + new Vector2(0f, size),
			center + new Vector2(0f - size, 0f)
		};
		if (outlined)
		{
			Outline(item, points, color, 1.2f);
		}
		else
		{
			item.DrawColoredPolygon(points, color);
		}
	}

	// Brilho horizontal que some nas pontas, com losangos no meio.
	public static void Sparkle(CanvasItem item, Vector2 center, float length, Color color)
	{
		// 24 segments per side fade linearly from full alpha at the centre. The last one keeps
		// 1/24 of it.
		for (int i = 0; i < 24; i++)
		{
			float from = i / 24f;
			float to = (i + 1) / 24f;
			Color faded = new Color(color, color.A * (1f - from));
			item.DrawLine(center + new Vector2(length * from, 0f), center + new Vector2(length * to, 0f), faded, 1.2f, antialiased: true);
			item.DrawLine(center - new Vector2(length * from, 0f), center - new Vector2(length * to, 0f), faded, 1.2f, antialiased: true);
		}
		Diamond(item, center, 6f, color, true);
		Diamond(item, center, 3f, color, false);
		foreach (float offset in new float[2] { length * 0.33f, length * 0.66f })
		{
			// The side diamonds at 33% and 66% of the length keep 67% and 34% of the alpha,
			// matching the line fade at that point.
			Diamond(item, center + new Vector2(offset, 0f), 3f, new Color(color, color.A * (1f - offset / length)), false);
			Diamond(item, center - new Vector2(offset, 0f), 3f, new Color(color, color.A * (1f - offset / length)), false);
		}
	}

	// Texto via HudStyle: mesmo desenho do painel principal do jogo.
	public static void DrawText(CanvasItem item, Font font, Vector2 position, string text, int fontSize, Color color, HorizontalAlignment align = HorizontalAlignment.Left, float width = -1f, int outlineSize = 0)
	{
		HudStyle.Text(item, font, position, text, fontSize, color, outlineSize, align, width, true);
	}

	// Duas pessoas lado a lado (cabeca e corpo), a de tras mais clara.
	public static void People(CanvasItem item, Vector2 position, Color color)
	{
		item.DrawCircle(position + new Vector2(-3f, -5f), 4.2f, color);
		// With the bottom left unrounded, the body is rounded shoulders on a flat base.
		item.DrawColoredPolygon(CutCorners(new Rect2(position.X - 10f, position.Y + 1f, 14f, 9f), 4f, true, false, 6), color);
		Color back = new Color(color, 0.75f);
		item.DrawCircle(position + new Vector2(6f, -4f), 3.4f, back);
		item.DrawColoredPolygon(CutCorners(new Rect2(position.X + 2f, position.Y + 1.5f, 10f, 7.5f), 3f, true, false, 6), back);
	}

	// Poligono de escudo.
	public static Vector2[] ShieldPoints(Vector2 center, float size)
	{
		// Vertices run clockwise from the top tip down to the bottom point. Outline and
		// FillGradient rely on this order.
		return new Vector2[6]
		{
			center + new Vector2(0f, 0f - size),
			center + new Vector2(size * 0.85f, (0f - size) * 0.62f),
			center + new Vector2(size * 0.8f, size * 0.15f),
			center + new Vector2(0f, size),
			center + new Vector2((0f - size) * 0.8f, size * 0.15f),
			center + new Vector2((0f - size) * 0.85f, (0f - size) * 0.62f)
		};
	}

	// Escudo preenchido com degrade e contorno.
	public static void Shield(CanvasItem item, Vector2 center, float size, Color fill, Color line)
	{
		Vector2[] points = ShieldPoints(center, size);
		FillGradient(item, points, fill.Lightened(0.25f), fill.Darkened(0.2f));
		Outline(item, points, line, 1.6f);
		// The blades sit 5% of the size above centre and span 55% of it, so they stay inside the
		// shield outline.
		CrossedBlades(item, center + new Vector2(0f, (0f - size) * 0.05f), size * 0.55f, line);
	}

	// Duas laminas cruzadas em X, cada uma com sua guarda.
	public static void CrossedBlades(CanvasItem item, Vector2 center, float size, Color color)
	{
		foreach (int side in new int[2] { -1, 1 })
		{
			Vector2 start = center + new Vector2((0f - size) * side, 0f - size);
			Vector2 end = center + new Vector2(size * side, size);
			item.DrawLine(start, end, color, 2.2f, antialiased: true);
			// The guard sits 45% of the way toward each blade's lower end. Its half-vector (0.3s,
			// -0.3s·side) has a zero dot product with the blade direction (2s·side, 2s), so the
			// guard crosses the blade at a right angle.
			Vector2 guard = center + new Vector2(size * 0.45f * side, size * 0.45f);
			Vector2 guardHalf = new Vector2(size * 0.3f, (0f - size) * 0.3f * side);
			item.DrawLine(guard - guardHalf, guard + guardHalf, color, 2f, antialiased: true);
		}
	}

	// Pino de localizacao com miolo branco.
	public static void Pin(CanvasItem item, Vector2 position, Color color)
	{
		item.DrawColoredPolygon(new Vector2[3]
		{
			position + new Vector2(-4.2f, -1f),
			position + new Vector2(4.2f, -1f),
			position + new Vector2(0f, 6f)
		}, color);
		// The head circle (centre -2.5, radius 4.3) covers the triangle's top edge at -1, leaving
		// no seam.
		item.DrawCircle(position + new Vector2(0f, -2.5f), 4.3f, color);
		item.DrawCircle(position + new Vector2(0f, -2.5f), 1.6f, Colors.White);
	}

	// Moeda dourada (dinheiro).
	public static void Coin(CanvasItem item, Vector2 position)
	{
		item.DrawCircle(position, 7f, new Color("c9921c"));
		item.DrawCircle(position, 5.5f, new Color("f2c94c"));
		// This ring at 3.5 sits inside the 5.5 face, in the rim colour.
		item.DrawArc(position, 3.5f, 0f, (float)System.Math.PI * 2f, 16, new Color("c9921c"), 1.2f, true);
	}

	// Mira (coordenada do mapa).
	public static void Crosshair(CanvasItem item, Vector2 position, float radius, Color color)
	{
		item.DrawArc(position, radius, 0f, (float)System.Math.PI * 2f, 32, color, 1.6f, true);
		item.DrawLine(position + new Vector2((0f - radius) * 0.5f, 0f), position + new Vector2(radius * 0.5f, 0f), color, 1.8f);
		item.DrawLine(position + new Vector2(0f, (0f - radius) * 0.5f), position + new Vector2(0f, radius * 0.5f), color, 1.8f);
	}

	// Lixeira (excluir personagem): tampa com alca e corpo estreitando com tres frisos.
	public static void TrashCan(CanvasItem item, Vector2 position, Color color)
	{
		item.DrawRect(new Rect2(position.X - 8f, position.Y - 7f, 16f, 2.5f), color);
		item.DrawRect(new Rect2(position.X - 3f, position.Y - 9.5f, 6f, 2.5f), color);
		item.DrawColoredPolygon(new Vector2[4]
		{
			position + new Vector2(-6.5f, -3.5f),
			position + new Vector2(6.5f, -3.5f),
			position + new Vector2(5f, 9f),
			position + new Vector2(-5f, 9f)
		}, color);
		float[] stripes = new float[3] { -2.5f, 0f, 2.5f };
		foreach (float stripe in stripes)
		{
			item.DrawLine(position + new Vector2(stripe, -1f), position + new Vector2(stripe, 6.5f), new Color(1f, 1f, 1f, 0.75f), 1f);
		}
	}

	public static void BackArrow(CanvasItem item, Vector2 position, Color color)
	{
		item.DrawColoredPolygon(new Vector2[3]
		{
			position + new Vector2(-9f, 0f),
			position + new Vector2(-2f, -7f),
			position + new Vector2(-2f, 7f)
		}, color);
		// The shaft starts at -3, one pixel inside the head base at -2, so there is no gap between
		// them.
		item.DrawLine(position + new Vector2(-3f, 0f), position + new Vector2(8f, 0f), color, 3.4f);
	}

	public static void Person(CanvasItem item, Vector2 position, Color color)
	{
		item.DrawCircle(position + new Vector2(0f, -16f), 10f, color);
		// The head reaches down to y -6 and the body starts at -4, leaving a 2 px neck gap.
		item.DrawColoredPolygon(CutCorners(new Rect2(position.X - 18f, position.Y - 4f, 36f, 30f), 12f, true, false, 6), color);
	}
}
