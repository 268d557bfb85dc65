using Godot;
using EvneVik.Game;
using System.Text;

namespace EvneVik.UI;

/// <summary>
/// Balão de bate-papo sobre o personagem: bolha compacta escura com borda âmbar e uma bica
/// pequena na base apontando pro dono. O texto é quebrado antes de ir pro label, e a escala
/// acompanha a altura do viewport (referência 1080px).
/// </summary>
public partial class ChatBubble : Control
{
	private const float PadX       = 9f;
	private const float PadY       = 5f;
	private const float LarguraMax = 230f;
	private const float AlturaBica = 6f;
	private Label _label;

	public override void _Ready()
	{
		// Ignore lets clicks reach whatever is under the bubble, since the bubble only displays
		// text.
		MouseFilter = MouseFilterEnum.Ignore;
		ZIndex      = 5;

		// Label centralizada. A quebra de linha foi feita antes (`SetText`), então aqui
		// `AutowrapMode = Off` deixa o label medir só pelo texto e não cortar no último char.
		_label = new Label
		{
			AutowrapMode        = TextServer.AutowrapMode.Off,
			HorizontalAlignment = HorizontalAlignment.Center,
			MouseFilter         = MouseFilterEnum.Ignore,
			Position            = new Vector2(PadX, PadY),
		};
		_label.AddThemeFontOverride("font", HudStyle.Bold);
		_label.AddThemeFontSizeOverride("font_size", 12);
		_label.AddThemeColorOverride("font_color", new Color(0.97f, 0.96f, 0.92f, 1f));
		_label.AddThemeColorOverride("font_outline_color", new Color(0f, 0f, 0f, 0.9f));
		_label.AddThemeConstantOverride("outline_size", 3);
		AddChild(_label);
	}

	/// <summary>
	/// Define o texto, quebra as linhas que passam de <see cref="LarguraMax"/> px e
	/// redimensiona a caixa pra caber. A escala segue a altura do viewport.
	/// </summary>
	public void SetText(string texto)
	{
		// Before _Ready runs the label does not exist yet, so text set this early is dropped, not
		// queued.
		if (_label == null) return;

		Font fonte = HudStyle.Bold;
		_label.Text = Quebrar(fonte, texto, 12, LarguraMax);

		// Mede com `GetMultilineStringSize`, pois `GetStringSize` ignora `\n`.
		Vector2 tamanho = fonte.GetMultilineStringSize(
			_label.Text,
			HorizontalAlignment.Center,
			-1f, 12, -1,
			TextServer.LineBreakFlag.Mandatory | TextServer.LineBreakFlag.WordBound,
			TextServer.JustificationFlag.Kashida | TextServer.JustificationFlag.WordBound,
			TextServer.Direction.Auto,
			TextServer.Orientation.Horizontal);
		// The box is never smaller than the label's own minimum size, even if the font measurement
		// comes back smaller.
		tamanho = tamanho.Max(_label.GetMinimumSize());
		// This adds slack of 6px wide and 2px tall (PadX - 3, PadY - 3) to the label itself.
		tamanho += new Vector2(PadX - 3f, PadY - 3f);

		_label.Size   = tamanho;
		// For measured text of 100x16, the label becomes 106x18 and the box becomes 124x28 after
		// adding padding on both sides.
		Size          = tamanho + new Vector2(PadX * 2f, PadY * 2f);

		// The scale never drops below 1. At 2160px of viewport height it is 2, at 720px it stays
		// 1, and outside the tree it is 1.
		float escala = IsInsideTree() ? Mathf.Max(1f, GetViewportRect().Size.Y / 1080f) : 1f;

		// Pivot embaixo-meio, logo abaixo da ponta da bica, pra a escala partir do dono.
		PivotOffset = new Vector2(Size.X / 2f, Size.Y + 8f);
		Scale       = Vector2.One * escala;

		QueueRedraw();
	}

	/// <summary>
	/// Quebra `texto` em linhas na medida exata da fonte. Prefere quebrar no espaço entre
	/// palavras; só parte uma palavra quando ela sozinha passa da largura.
	/// </summary>
	private static string Quebrar(Font fonte, string texto, int corpo, float max)
	{
		// If the whole text fits in one line, it is returned untouched.
		if (fonte.GetStringSize(texto,
			HorizontalAlignment.Left,
			-1f, corpo,
			TextServer.JustificationFlag.Kashida | TextServer.JustificationFlag.WordBound,
			TextServer.Direction.Auto,
			TextServer.Orientation.Horizontal).X <= max)
		{
			return texto;
		}

		StringBuilder saida = new StringBuilder();
		string linha = "";

		foreach (string palavra in texto.Split(' '))
		{
			string resto = palavra;
			string tentativa = linha.Length == 0 ? resto : linha + " " + resto;
			if (fonte.GetStringSize(tentativa,
				HorizontalAlignment.Left,
				-1f, corpo,
				TextServer.JustificationFlag.Kashida | TextServer.JustificationFlag.WordBound,
				TextServer.Direction.Auto,
				TextServer.Orientation.Horizontal).X <= max)
			{
				linha = tentativa;
				continue;
			}

			// The pending line is flushed only when it is non-empty, so the output never starts
			// with a blank line.
			if (linha.Length > 0)
			{
				saida.Append(linha).Append('\n');
			}

			// This splits a word wider than max. The Length > 1 guard stops the loop on a single
			// character that is wider than max by itself.
			while (fonte.GetStringSize(resto,
				HorizontalAlignment.Left,
				-1f, corpo,
				TextServer.JustificationFlag.Kashida | TextServer.JustificationFlag.WordBound,
				TextServer.Direction.Auto,
				TextServer.Orientation.Horizontal).X > max && resto.Length > 1)
			{
				int corte = resto.Length - 1;
				// corte never goes below 1, so each pass consumes at least one character and the
				// loop always ends. In that case a chunk may still exceed max.
				while (corte > 1 && fonte.GetStringSize(resto.Substring(0, corte),
					HorizontalAlignment.Left,
					-1f, corpo,
					TextServer.JustificationFlag.Kashida | TextServer.JustificationFlag.WordBound,
					TextServer.Direction.Auto,
					TextServer.Orientation.Horizontal).X > max)
				{
					corte--;
				}
				saida.Append(resto.Substring(0, corte));
				saida.Append('\n');
				resto = resto.Substring(corte);
			}

			// The tail of a split word starts the next line, so following words can still join it.
			linha = resto;
		}

		// The last line gets no trailing newline.
		return saida.Append(linha).ToString();
	}

	public override void _Draw()
	{
		Rect2 caixa = new Rect2(Vector2.Zero, Size);

		Color fundo = new Color(0.09f, 0.08f, 0.1f, 0.5f);
		Color borda = new Color(0.85f, 0.55f, 0.25f, 0.65f);

		DrawStyleBox(Caixa(fundo, borda), caixa);

		float meio = Size.X / 2f;
		// The base starts 1px inside the box so the tail meets the bottom edge with no gap. The
		// tip sits 7px below the box.
		Vector2[] pontos = new Vector2[]
		{
			new Vector2(meio - 6f, Size.Y - 1f),
			new Vector2(meio + 6f, Size.Y - 1f),
			new Vector2(meio, Size.Y + AlturaBica + 1f),
		};
		DrawColoredPolygon(pontos, fundo);
		// Only the two slanted sides get a border, which leaves the base open toward the box.
		DrawLine(pontos[0], pontos[2], borda, 1.2f, antialiased: true);
		DrawLine(pontos[1], pontos[2], borda, 1.2f, antialiased: true);
	}

	/// <summary>
	/// StyleBox da caixa do balão: fundo escuro + borda âmbar 1px + cantos arredondados 6px.
	/// </summary>
	private static StyleBoxFlat Caixa(Color fundo, Color borda)
	{
		StyleBoxFlat estilo = new StyleBoxFlat
		{
			BgColor     = fundo,
			BorderColor = borda,
		};
		estilo.SetBorderWidthAll(1);
		estilo.SetCornerRadiusAll(6);
		return estilo;
	}
}
