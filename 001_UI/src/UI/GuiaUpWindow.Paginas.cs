/*
 * Draws the two-page scroll as one control that redraws every frame while visible, advancing a
 * running timer. Clicks on its close circle close the window with 255, and its two arrows step the
 * band through IrPara. Drawing helpers for arrows, page footers, dashed frames and outline boxes
 * live alongside it.
 */
using System;
using Godot;
using EvneVik.Data;

namespace EvneVik.UI
{
	public partial class GuiaUpWindow
	{
		// ================================ classes ================================
		/// <summary>Pergaminho de duas páginas, com botão de fechar e setas para trocar de faixa.</summary>
		private sealed partial class Pergaminho : Control
		{
			private readonly GuiaUpWindow _w;
			private double _t;
			/// <summary>
			/// Centre of the close circle, just above the top-right corner and outside the
			/// control's rectangle.
			/// </summary>
			static readonly Vector2 _clicavel = new Vector2(958, -2);
			public Pergaminho(GuiaUpWindow w) { _w = w; TextureFilter = TextureFilterEnum.LinearWithMipmaps; }
			public override void _Process(double delta)
			{
				_t += delta;
				if (IsVisibleInTree()) QueueRedraw();
			}
			/// <summary>
			/// Widens hit testing beyond the body so the close circle and a strip above the top
			/// edge still receive clicks.
			/// </summary>
			public override bool _HasPoint(Vector2 p)
			{
				bool body = new Rect2(Vector2.Zero, Size).HasPoint(p);
				return body || p.DistanceTo(_clicavel) <= 16f || new Rect2(370, -18, 220, 32).HasPoint(p);
			}
			/// <summary>
			/// Repeats the click rules below for the hand cursor; the right arrow may reach
			/// _mapas.Count, which is the favorites page.
			/// </summary>
			private bool Clicavel(Vector2 p) { return p.DistanceTo(_clicavel) <= 16f || (p.DistanceTo(SetaEsq) <= 15 && _w._cap > 0) || (p.DistanceTo(SetaDir) <= 15 && _w._cap < _w._mapas.Count); }
			public override void _GuiInput(InputEvent e)
			{
				if (e is InputEventMouseMotion pm) { MouseDefaultCursorShape = Clicavel(pm.Position) ? CursorShape.PointingHand : CursorShape.Arrow; return; }
				if (!(e is InputEventMouseButton mb) || mb.ButtonIndex != MouseButton.Left || !mb.Pressed) return;
				if (mb.Position.DistanceTo(_clicavel) <= 16) { _w.Fechar(255); AcceptEvent(); }
				else if (mb.Position.DistanceTo(SetaEsq) <= 15 && _w._cap > 0) { _w.IrPara(_w._cap - 1); AcceptEvent(); }
				else if (mb.Position.DistanceTo(SetaDir) <= 15 && _w._cap < _w._mapas.Count) { _w.IrPara(_w._cap + 1); AcceptEvent(); }
			}
			private void Seta(Vector2 c, string s, bool a)
			{
				// Hover highlight applies only to an active arrow; an inactive one is drawn at 35%
				// opacity and ignores the mouse.
				bool h = a && GetLocalMousePosition().DistanceTo(c) <= 15;
				float k = a ? 1f : 0.35f;
				DrawCircle(c, 15, h ? EstiloV3.Azul : new Color(_cTexto, k));
				DrawArc(c, 15, 0, Mathf.Tau, 32, new Color(_cLinhaG, k), 1f, true);
				DrawString(EstiloV3.F(900), c + new Vector2(-15, 6), s, HorizontalAlignment.Center, 30, 16, h ? Colors.White : new Color(_cCinza, k));
			}
			private void Rodape(Rect2 pag, string texto)
			{
				float y = 580f;
				// Centres the text on the page at a fixed height and frames it with two 40-pixel
				// lines set 12 pixels away from each side.
				float wT = Serif.GetStringSize(texto, HorizontalAlignment.Left, -1, 11).X;
				float cx = pag.Position.X + pag.Size.X / 2;
				DrawLine(new Vector2(cx - wT / 2 - 52, y - 4), new Vector2(cx - wT / 2 - 12, y - 4), _cLinhaG);
				DrawLine(new Vector2(cx + wT / 2 + 12, y - 4), new Vector2(cx + wT / 2 + 52, y - 4), _cLinhaG);
				DrawString(Serif, new Vector2(cx - wT / 2, y), texto, HorizontalAlignment.Left, -1, 11, _cCinza);
			}
			private void Tracejado(Rect2 f)
			{
				DrawStyleBox(EstiloV3.Caixa(new Color(_cTexto, 0.6f), new Color(0, 0, 0, 0), 0, 9), f);
				var c = EstiloV3.Cantos(f, 9f);
				// Running length carries the dash phase across corners, so the 4-on, 4-off pattern
				// continues around the rounded outline without restarting at each segment.
				float lu = 0f;
				for (int i = 0; i < c.Length; i++)
				{
					var a = c[i]; var b = c[(i + 1) % c.Length];
					float len = a.DistanceTo(b);
					for (float s = 0; s < len; s++)
						if ((int)((lu + s) / 4) % 2 == 0) DrawLine(a.Lerp(b, s / len), a.Lerp(b, Mathf.Min(1, (s + 1) / len)), _cLinhaG, 1.2f);
					lu += len;
				}
			}

			private static StyleBoxFlat Contorno(Color borda, int larg, int raio)
			{
				var b = EstiloV3.Caixa(new Color(0, 0, 0, 0), borda, larg, raio);
				// With the centre disabled only the border is drawn, leaving what is underneath
				// visible.
				b.DrawCenter = false;
				return b;
			}
		}
	}
}
