/*
 * Draws four clickable shortcut icons (a presence counter, the cash shop, the market and the
 * roulette) in a fixed 147×98 control, reading state and callbacks from Hud.Atalhos. Mouse motion
 * stores the hovered area index in _sobre, which both picks the cursor and brightens that icon
 * when drawing. A left click on an area invokes the matching callback, and the tooltip text also
 * comes from the area under the pointer.
 */
namespace EvneVik.UI;

using Godot;
using EvneVik.Core;

public partial class AtalhosClassicos : Control
{
	public const float Lado = 43f, Caixa = 54f, Gap = 50f;
	public const float Largura = 147, Altura = 98;
	public Hud? Hud;
	int _sobre = -1;
	double _redesenho;

	/// <summary>
	/// Index 0 is the presence box at the origin, 1 is top right, 3 is bottom left, and any other
	/// index (so 2) is bottom right at (104, 55); the four rectangles do not overlap.
	/// </summary>
	static Rect2 Area(int i) => i switch { 0 => new(0, 0, Caixa, 49), 1 => new(104, 0, Lado, Lado), 3 => new(5.5f, Gap + 5f, Lado, Lado), _ => new(104, Gap + 5f, Lado, Lado) };

	public override void _Ready()
	{
		MouseFilter = MouseFilterEnum.Pass;
		TooltipText = " ";
		Size = new Vector2(Largura, Altura);
	}
	/// <summary>
	/// Returns the index of the area containing p, or -1 when no area contains it.
	/// </summary>
	int Em(Vector2 p)
	{
		for (int i = 0; i < 4; i++)
		{
			if (!Area(i).HasPoint(p)) continue;
			// O primeiro some enquanto a presença está inativa.
			if (i == 0 && Hud?.Atalhos?.PresencaVisivel != true) continue;
			return i;
		}
		return -1;
	}

	public override string _GetTooltip(Vector2 p) => Em(p) switch
	{
		0 => Lang.T("Presenca: clique para trocar os pontos."),
		1 => Lang.T("Loja de Cash"),
		2 => Lang.T("Mercado: compre e venda itens com outros jogadores."),
		3 => Lang.T("Roleta da Sorte: gire e suba de fileira."),
		_ => ""
	};

	public override void _GuiInput(InputEvent e)
	{
		// Cursor and redraw change only when the hovered index changes, so steady motion inside
		// one area costs nothing.
		if (e is InputEventMouseMotion m) { int em = Em(m.Position); if (em != _sobre) { _sobre = em; MouseDefaultCursorShape = em >= 0 ? CursorShape.PointingHand : CursorShape.Arrow; QueueRedraw(); } return; }
		if (e is not InputEventMouseButton { Pressed: true, ButtonIndex: MouseButton.Left } mb) return;
		var a = Hud?.Atalhos;
		switch (Em(mb.Position))
		{
			case 0: a?.AbrirPresenca?.Invoke(); break;
			case 1: a?.AbrirCash?.Invoke(); break;
			case 2: a?.AbrirMercado?.Invoke(); break;
			case 3: a?.AbrirRoleta?.Invoke(); break;
			// A click outside every area returns without AcceptEvent, so the event stays
			// unconsumed.
			default: return;
		}
		AcceptEvent();
	}

	public override void _Notification(int what)
	{
		// Leaving the control clears the hover highlight, because no motion event reports the
		// exit.
		if (what != NotificationMouseExit || _sobre == -1) return;
		_sobre = -1;
		QueueRedraw();
	}

	public override void _Process(double delta)
	{
		// A timer that redraws every 0.5 s keeps the presence countdown current without hover
		// changes.
		if ((_redesenho -= delta) > 0) return;
		_redesenho = 0.5;
		QueueRedraw();
	}

	public override void _Draw()
	{
		var a = Hud?.Atalhos;
		// O presença é um contador: o tempo e os pontos ficam por cima do fundo clássico.
		if (a?.PresencaVisivel == true)
		{
			Rect2 r1 = Area(0);
			var fundo = Classico.Tex("basic_interface/mileage_bg1.bmp");
			if (fundo != null) DrawTextureRect(fundo, r1, false);
			// Whole seconds split into minutes and seconds, e.g. 125.7 gives 125, shown as
			// "02:05".
			string tempo = a.PresencaResta > 0 ? $"{(int)a.PresencaResta / 60:00}:{(int)a.PresencaResta % 60:00}" : "--:--";
			HudStyle.Text(this, Classico.Fonte, new Vector2(r1.Position.X + 3, r1.Position.Y + 23), tempo, 12, Colors.White, 2, HorizontalAlignment.Center, r1.Size.X - 6);
			HudStyle.Text(this, Classico.Fonte, new Vector2(r1.Position.X + 20, r1.Position.Y + 42), a.PresencaPontos.ToString(), 12, Colors.White, 2, HorizontalAlignment.Center, r1.Size.X - 24);
			if (_sobre == 0) DrawStyleBox(new StyleBoxFlat { BgColor = new Color(1, 1, 1, 0.18f) }, r1);
		}
		var cash = Classico.Tex("basic_interface/nc_cashshop.bmp");
		if (cash != null) DrawTextureRect(cash, Area(1), false, _sobre == 1 ? new Color(1.15f, 1.15f, 1.15f) : Colors.White);
		var merc = AtalhosDoMinimapa.DesenhoDoMercado;
		if (merc != null) DrawTextureRect(merc, Area(2), false, _sobre == 2 ? new Color(1.15f, 1.15f, 1.15f) : Colors.White);
		var roleta = Classico.Tex("basic_interface/roullette/roulletteicon.bmp");
		if (roleta != null) DrawTextureRect(roleta, Area(3), false, _sobre == 3 ? new Color(1.15f, 1.15f, 1.15f) : Colors.White);
	}
}
