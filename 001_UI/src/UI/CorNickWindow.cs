/*
 * A nick-colour picker window: Abrir builds it under the HUD root, Montar creates the controls,
 * and every colour change goes through Mudou, which refreshes the hex field, optionally syncs the
 * sliders, disables Apply for staff-like colours and redraws. Colour comes from palette clicks
 * (_GuiInput), the hue/light sliders (DasBarras) or the hex field (DoCodigo), all writing the
 * shared _cor. The callback is answered exactly once, through Responder or through Close, which
 * answers '' when nothing was chosen. Only one window is kept open at a time through the static
 * _ativa.
 */
using Godot;

namespace EvneVik.UI;

// Janela do Ticket de Cor do Nick: escolhe a cor (paleta + sliders de matiz/luz + codigo
// hex), com previa do nick e do personagem. Cores que sinalizam cargo de staff sao
// bloqueadas (nao aplica, avisa). Resposta: hex da cor, 'BRANCO' para tirar a cor,
// '' ao desistir.
public partial class CorNickWindow : ThemedWindow
{
	const float Ctx = 560f, Cty = 430f, LadoW = 14f, PreviaW = 200f;

	// Layout fixo: previa a esquerda, paleta e sliders a direita.
	float Topo => 40f;
	/// <summary>
	/// The preview box is 200 wide and 300 tall, starting at the top margin.
	/// </summary>
	Rect2 Previa => new Rect2(LadoW, Topo, PreviaW, PreviaW + 100);
	float LadoX => LadoW + PreviaW + 14;

	readonly Rect2[] _swatches = new Rect2[24];
	Color _cor = new Color("4A78C9"); // padrao azul do jogo
	System.Action<string> _responder;
	bool _respondido;
	SpritePreview _boneco;
	HSlider _matiz, _luz;
	LineEdit _hex;
	Button _aplicar;
	/// <summary>
	/// Set while Mudou writes the slider values, so the resulting ValueChanged events do not run
	/// DasBarras and overwrite _cor.
	/// </summary>
	bool _mexendo;
	public static System.Func<EvneVik.Game.CharInfo> Personagem; // preview da personagem

	public static void Abrir(Node perto, int atual, System.Action<string> responder)
	{
		// Opening again closes the previous window first, and that window answers its own callback
		// with ''.
		if (IsInstanceValid(_ativa)) _ativa.Close();
		var root = perto.GetTree().Root.FindChild("HudRoot", true, false) as Control;
		// Without a HUD root no window is shown and the caller gets '' straight away.
		if (root == null) { responder?.Invoke(""); return; }
		var w = new CorNickWindow { Title = EvneVik.Core.Lang.T("Cor do Nick"), _responder = responder, V3 = true };
		_ativa = w;
		// atual holds the packed RGB plus one, with 0 meaning no colour (keep the default blue);
		// e.g. 0x4A78C9+1 gives red 0x4A, green 0x78, blue 0xC9.
		if (atual > 0) w._cor = new Color(((atual - 1) >> 16 & 255) / 255f, ((atual - 1) >> 8 & 255) / 255f, ((atual - 1) & 255) / 255f);
		root.AddChild(w);
		w.Montar();
		w.Open();
	}
	static CorNickWindow _ativa;

	public override void Close()
	{
		// The Visible guard stops a second Close from answering or freeing twice.
		if (!Visible) return;
		if (!_respondido) { _respondido = true; _responder?.Invoke(""); } // fechar = desiste
		base.Close();
		if (_ativa == this) _ativa = null;
		QueueFree();
	}

	void Responder(string r)
	{
		// The flag is set before Close so that Close does not also send ''.
		_respondido = true;
		_responder?.Invoke(r);
		Close();
	}

	// Proibida a cor que pode sinalizar cargo: ouro GM (FFE640) e semelhantes.
	public static bool DaStaff(Color c)
	{
		// Works on 0-255 channels: it blocks a colour within Euclidean distance 60 of
		// (255,230,64), or a strong gold of hue 44-62 with max channel above 190 and max-min above
		// 90. E.g. palette FFD93D is (255,217,61), distance about 13, so it is blocked.
		float r = c.R * 255, g = c.G * 255, b = c.B * 255;
		float gm = Mathf.Sqrt((r - 255) * (r - 255) + (g - 230) * (g - 230) + (b - 64) * (b - 64)); // ouro GM
		// faixa ouro/laranja forte (H 44-62, saturacao alta): o dourado usado pro GM
		float maxv = Mathf.Max(r, Mathf.Max(g, b)), minv = Mathf.Min(r, Mathf.Min(g, b)), hue = c.H * 360f;
		bool ouroAlto = hue >= 44 && hue <= 62 && maxv > 190 && (maxv - minv) > 90;
		return gm < 60 || ouroAlto;
	}

	void Montar()
	{
		Size = new Vector2(Ctx, Cty);

		// Previa do personagem.
		_boneco = new SpritePreview
		{
			ViewSize = new Vector2I(192, 250), OrthoSize = 2.6f, CameraHeight = 1.2f,
			Position = new Vector2(18, Topo + 4), MouseFilter = MouseFilterEnum.Ignore
		};
		AddChild(_boneco);
		var p = Personagem?.Invoke();
		if (p != null) _boneco.Show(p, 0);

		// Sliders (matiz 0-359, luz 20-90)
		float by = Topo + 24 + 120 + 8;
		_matiz = new HSlider { MinValue = 0, MaxValue = 359, Step = 1, Position = new Vector2(LadoX + 44, by + 10), Size = new Vector2(Ctx - LadoX - 14 - 54, 16) };
		_luz = new HSlider { MinValue = 20, MaxValue = 90, Step = 1, Position = new Vector2(LadoX + 44, by + 36), Size = new Vector2(Ctx - LadoX - 14 - 54, 16) };
		_matiz.ValueChanged += _ => DasBarras();
		_luz.ValueChanged += _ => DasBarras();
		AddChild(_matiz); AddChild(_luz);
		_hex = new LineEdit { Position = new Vector2(LadoX + 60, by + 62), Size = new Vector2(96, 28), MaxLength = 7 };
		EstiloV3.Campo(_hex, 12);
		_hex.TextSubmitted += t => DoCodigo();
		_hex.FocusExited += () => DoCodigo();
		AddChild(_hex);

		// Botoes
		_aplicar = EstiloV3.BotaoV3(EvneVik.Core.Lang.T("Aplicar"), () => Responder(_cor.ToHtml(false).ToUpperInvariant()), true);
		_aplicar.Position = new Vector2(Ctx - 124, Cty - 42); _aplicar.Size = new Vector2(110, 30);
		AddChild(_aplicar);
		var cancel = EstiloV3.BotaoV3(EvneVik.Core.Lang.T("Cancelar"), Close, false);
		cancel.Position = new Vector2(Ctx - 228, Cty - 42); cancel.Size = new Vector2(96, 30);
		AddChild(cancel);
		var reset = EstiloV3.BotaoV3(EvneVik.Core.Lang.T("Voltar ao branco"), () => Responder("BRANCO"), false);
		reset.Position = new Vector2(Ctx - 366, Cty - 42); reset.Size = new Vector2(130, 30);
		reset.TooltipText = EvneVik.Core.Lang.T("Tira a cor do nome (nao gasta o ticket)");
		AddChild(reset);

		// Paleta 8x3.
		for (int i = 0; i < 24; i++)
		{
			float cx = LadoX + (i % 8) * 38;
			float cy = Topo + 24 + (i / 8) * 40;
			_swatches[i] = new Rect2(cx, cy, 32, 32);
		}

		// Mudou needs _hex, the sliders and _aplicar to exist, so it runs only after they are
		// built; with true it also moves the sliders to the starting colour.
		Mudou(true);
		string teste = TesteCor;
		// A pending TesteCor is used once: it is cleared, then after 2 seconds the window takes
		// that colour and answers with it in upper case, without the Apply button.
		if (teste != null) { TesteCor = null; var pnl = this; GetTree().CreateTimer(2).Timeout += () => { pnl._cor = new Color(teste); pnl.Responder(teste.ToUpperInvariant()); }; }
	}

	public static string TesteCor;

	void DasBarras()
	{
		if (_mexendo) return;
		// Hue comes from the slider, with saturation fixed at 0.8 and value 1, so the result
		// always has a clear tint before light is applied.
		_cor = Color.FromHsv((float)_matiz.Value / 360f, 0.80f, 1f); // base claramente colorida
		float L = (float)_luz.Value / 100f; // 0.2 .. 0.9
		// Light 0.55 leaves the base as is; below it darkens, above it lightens. E.g. slider 20
		// darkens by 1-0.2/0.55 ≈ 0.64, and slider 90 lightens by 0.35/0.45 ≈ 0.78.
		_cor = L < 0.55f ? _cor.Darkened(1f - L / 0.55f) : _cor.Lightened((L - 0.55f) / 0.45f);
		// false keeps the sliders where the user put them.
		Mudou(false);
	}

	void DoCodigo()
	{
		var t = _hex.Text.Trim().TrimStart('#');
		// Exactly six hex digits are accepted after trimming spaces and a leading '#'; anything
		// else puts back the current colour's code.
		if (t.Length == 6 && Color.HtmlIsValid(t)) { _cor = new Color(t); Mudou(true); }
		else _hex.Text = "#" + _cor.ToHtml(false).ToUpperInvariant();
	}

	void Mudou(bool barras)
	{
		_hex.Text = "#" + _cor.ToHtml(false).ToUpperInvariant();
		if (barras)
		{
			_mexendo = true;
			_matiz.Value = _cor.H * 360f;
			// Light is set from the HSV value, V*70+20, so V=1 maps to 90 and V=0 maps to 20.
			_luz.Value = Mathf.Clamp(_cor.V * 70f + 20f, 20f, 90f);
			_mexendo = false;
		}
		// A staff-like colour can be previewed but not applied.
		_aplicar.Disabled = DaStaff(_cor);
		QueueRedraw();
	}

	public override void _GuiInput(InputEvent e)
	{
		if (e is InputEventMouseButton b && b.Pressed && b.ButtonIndex == MouseButton.Left)
		{
			for (int i = 0; i < 24; i++)
				if (_swatches[i].HasPoint(b.Position))
				{
					var c = new Color(Paleta[i]);
					// A click on a blocked swatch is still consumed, but it leaves the colour
					// unchanged.
					if (!DaStaff(c)) { _cor = c; Mudou(true); }
					AcceptEvent();
					return;
				}
		}
		base._GuiInput(e);
	}

	static readonly string[] Paleta = { "FF5A5A","FF8A3D","FFB3C7","F07AA0","E0477F","C04BE0","9B6BFF","6A5ACD","4A78C9","3DA5FF","5FD0D6","2EC4B6","3BB46A","8BD450","B5E61D","A0522D","C0C0C0","FFFFFF","7F8C8D","2B2B33","00E5FF","FF4FD8","7CFFB2","FFD93D" };

	public override void _Draw()
	{
		base._Draw();
		var panel = Previa;
		DrawStyleBox(EstiloV3.Caixa(EstiloV3.C("b5ae9f"), EstiloV3.C("857a63"), 1, 8), panel);
		// listras diagonais no fundo da previa
		for (int gy = 0; gy < 18; gy++) DrawLine(new Vector2(panel.Position.X + gy * 24 - 120, panel.End.Y), new Vector2(panel.Position.X + gy * 24 + 180, panel.Position.Y), new Color(1, 1, 1, 0.05f), 10);
		var pers = Personagem?.Invoke();
		// Without a character name the preview shows the placeholder "Nome".
		var nome = pers?.Name != null ? EvneVik.Core.Enc.ToDisplay(pers.Name) : "Nome";
		var pos = new Vector2(panel.Position.X, panel.End.Y - 22);
		// The four diagonal offsets and one drop offset drawn in black give the coloured name an
		// outline and a shadow.
		foreach (var ofs in new[] { new Vector2(-1, -1), new Vector2(1, -1), new Vector2(-1, 1), new Vector2(1, 1), new Vector2(0, 2) })
			DrawString(EstiloV3.F(900), pos + ofs, nome, HorizontalAlignment.Center, panel.Size.X, 15, Colors.Black);
		DrawString(EstiloV3.F(900), pos, nome, HorizontalAlignment.Center, panel.Size.X, 15, _cor);
		DrawString(EstiloV3.F(900), new Vector2(panel.Position.X + 10, panel.Position.Y + 18), EvneVik.Core.Lang.T("Previa"), 0, -1, 10, Colors.White);
		DrawString(EstiloV3.F(900), new Vector2(LadoX, Topo + 14f), EvneVik.Core.Lang.T("Paleta"), 0, -1, 12, UiTheme.Escuro ? EstiloV3.C("E6E3D5") : EstiloV3.Marinho);
		for (int i = 0; i < 24; i++)
		{
			var c = new Color(Paleta[i]);
			var r = _swatches[i];
			bool proibida = DaStaff(c);
			// The selected swatch is found by comparing six-digit HTML codes, so the sliders or
			// hex field can also land on it.
			bool sel = c.ToHtml(false) == _cor.ToHtml(false);
			DrawStyleBox(EstiloV3.Caixa(proibida ? new Color(c, .35f) : c, sel ? EstiloV3.Azul : Colors.White, sel ? 3 : 2, 7), r);
			if (proibida) DrawString(EstiloV3.F(900), new Vector2(r.Position.X, r.GetCenter().Y + 4), "\uD83D\uDD12", HorizontalAlignment.Center, r.Size.X, 11, EstiloV3.Tinta);
		}
		// Same y as the slider row in Montar (below three palette rows of 40), so the labels line
		// up with the controls.
		float sy = Topo + 24 + 120 + 8;
		DrawStyleBox(EstiloV3.Caixa(UiTheme.Escuro ? EstiloV3.C("1f2633") : EstiloV3.C("FFFFFF"), UiTheme.Escuro ? EstiloV3.C("2c3546") : EstiloV3.Linha, 1, 7), new Rect2(LadoX, sy, Ctx - LadoX - 14, 98));
		DrawString(EstiloV3.F(800), new Vector2(LadoX + 8, sy + 22), EvneVik.Core.Lang.T("Cor"), 0, -1, 11, EstiloV3.Apagado);
		DrawString(EstiloV3.F(800), new Vector2(LadoX + 8, sy + 48), EvneVik.Core.Lang.T("Luz"), 0, -1, 11, EstiloV3.Apagado);
		DrawString(EstiloV3.F(800), new Vector2(LadoX + 8, sy + 81), EvneVik.Core.Lang.T("Codigo"), 0, -1, 11, EstiloV3.Apagado);
		DrawStyleBox(EstiloV3.Caixa(_cor, Colors.White, 2, 6), new Rect2(LadoX + 164, sy + 64, 24, 24));
		// The warning sits below the slider box and shows whenever the current colour fails
		// DaStaff, whether it came from the sliders or the hex field.
		if (DaStaff(_cor))
		{
			var warn = new Rect2(LadoX, sy + 106, Ctx - LadoX - 14f, 26);
			DrawStyleBox(EstiloV3.Caixa(EstiloV3.C("FFF4DC"), EstiloV3.C("f0d49a"), 1, 6), warn);
			DrawString(EstiloV3.F(800), new Vector2(warn.Position.X + 8, warn.Position.Y + 17), "\uD83D\uDD12 " + EvneVik.Core.Lang.T("Essa cor e reservada para a staff. Escolha outra."), 0, warn.Size.X - 12, 11, EstiloV3.C("a3510c"));
		}
		// The footer rectangle uses fixed pixel values that match the 560x430 window.
		var footer = new Rect2(6, 378, 548, 46);
		DrawRect(footer, UiTheme.Escuro ? EstiloV3.C("1A1F2A") : EstiloV3.Fundo2, true);
		DrawString(EstiloV3.F(800), new Vector2(14, 408), EvneVik.Core.Lang.T("Aplicar usa 1 Ticket de Cor do Nick"), 0, 150, 10, EstiloV3.Apagado);
	}
}
