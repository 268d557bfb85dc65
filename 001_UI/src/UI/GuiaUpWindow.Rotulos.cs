/*
 * Side tab for one band, whose width eases toward a target chosen by its lit, player-band and
 * hover state. Clicks count only inside the width drawn at the moment. It paints a shadow, a
 * rounded body, a darker left strip, a white border when lit, shadowed text and a star on the
 * player's band.
 */
using Godot;
using EvneVik.Resources;

namespace EvneVik.UI
{
	public partial class GuiaUpWindow
	{
		/// <summary>Aba de faixa: cresce no hover e fica mais larga quando ligada; estrela na faixa do nível do jogador.</summary>
		private sealed partial class Aba : Control
		{
			public string Texto, Dica;
			public Color Cor;
			public bool Ligada, DoNivel;
			public System.Action AoClicar;
			float _largura = 46f;
			public override void _Ready() { TooltipText = Dica; MouseDefaultCursorShape = CursorShape.PointingHand; MouseEntered += QueueRedraw; MouseExited += QueueRedraw; }
			/// <summary>
			/// Target width is 66 when lit on the player's band, 60 when lit, 52 on hover, else 46;
			/// each frame moves 30% of the gap and stops redrawing once within 0.2.
			/// </summary>
			public override void _Process(double delta) { float to = Ligada ? DoNivel ? 66 : 60 : GetGlobalRect().HasPoint(GetGlobalMousePosition()) ? 52 : 46; if (Mathf.Abs(_largura - to) > 0.2f) { _largura = Mathf.Lerp(_largura, to, 0.3f); QueueRedraw(); } }
			public override void _GuiInput(InputEvent e)
			{
				// The control may be wider than the drawn tab, so presses beyond the current width
				// are ignored.
				if (e is InputEventMouseButton mb && mb.Pressed && mb.ButtonIndex == MouseButton.Left && mb.Position.X <= _largura)
				{
					AoClicar?.Invoke();
					AcceptEvent();
				}
			}
			public override void _Draw()
			{
				var r = new Rect2(0, 0, _largura, Size.Y);
				// The shadow is the same shape shifted 2 pixels right and down, drawn first so the
				// body covers it.
				DrawStyleBox(Sombra(), new Rect2(r.Position + new Vector2(2, 2), r.Size));
				var b = new StyleBoxFlat { BgColor = Cor, CornerRadiusTopRight = 8, CornerRadiusBottomRight = 8, AntiAliasing = true };
				DrawStyleBox(b, r);
				DrawRect(new Rect2(0, 0, 6, Size.Y), Cor.Darkened(0.3f), true);
				DrawRect(new Rect2(0, Size.Y - 2, _largura - 4, 2), new Color(0, 0, 0, 0.15f), true);
				if (Ligada)
				{
					var b2 = new StyleBoxFlat { DrawCenter = false, BorderColor = new Color(1, 1, 1, 0.9f), CornerRadiusTopRight = 8, CornerRadiusBottomRight = 8, AntiAliasing = true };
					b2.SetBorderWidthAll(2);
					DrawStyleBox(b2, r);
				}
				
				var f = EstiloV3.F(900);
				// A 30% black copy one pixel lower gives the white label a drop shadow.
				DrawString(f, new Vector2(9, Size.Y / 2 + 5) + new Vector2(0, 1), Texto, HorizontalAlignment.Left, -1, 11, new Color(0, 0, 0, 0.3f));
				DrawString(f, new Vector2(9, Size.Y / 2 + 5), Texto, HorizontalAlignment.Left, -1, 11, Colors.White);
				
				if (DoNivel)
				{
					// The star sits 15 pixels from the tab's current right edge, so it follows the
					// width animation.
					DrawString(f, new Vector2(_largura - 15, Size.Y / 2 + 4), "★", HorizontalAlignment.Left, -1, 10, EstiloV3.C("d9a022"));
				}
			}
			static StyleBoxFlat Sombra() { return new StyleBoxFlat { BgColor = new Color(0, 0, 0, .25f), CornerRadiusTopRight = 8, CornerRadiusBottomRight = 8 }; }
		}
	}
}
