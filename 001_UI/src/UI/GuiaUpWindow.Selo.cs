/*
 * Controls for the map list and monster frames. A map row selects on click and, on double click,
 * selects and then travels, which closes the window. It draws a selection gradient or hover box,
 * the thumbnail, name, monsters and level, and a tilted badge when the map's level is near the
 * player's. The monster frame here only holds data set by the window, and the medal darkens as its
 * horizontal scale shrinks.
 */
using System;
using System.Linq;
using Godot;
using EvneVik.Resources;

namespace EvneVik.UI
{
	public partial class GuiaUpWindow
	{
		/// <summary>Linha do mapa. Clique simples = seleciona; duplo clique = viaja e fecha a janela.</summary>
		private sealed partial class Linha : Control
		{
			private readonly GuiaUpWindow _w;
			public readonly Livro Item;
			public bool Escolhida;
			public System.Action AoClicar;
			public Linha(GuiaUpWindow w, Livro t) { _w = w; Item = t; TextureFilter = TextureFilterEnum.Linear; }
			public override void _Ready() { MouseDefaultCursorShape = CursorShape.PointingHand; MouseEntered += QueueRedraw; MouseExited += QueueRedraw; }
			public override void _GuiInput(InputEvent e)
			{
				if (e is InputEventMouseButton mb && mb.Pressed && mb.ButtonIndex == MouseButton.Left)
				{
					// AoClicar runs before Viajar so that Sel returns this row's entry when travel
					// reads it.
					if (mb.DoubleClick) { AoClicar?.Invoke(); _w.Viajar(); }
					else AoClicar?.Invoke();
					AcceptEvent();
				}
			}
			public override void _Draw()
			{
				// Row colour comes from the entry's band number, falling back to the fixed gold
				// when that number lies beyond the band list.
				Color cor = _w.Cor(Item._fragmento);
				bool h = GetGlobalRect().HasPoint(GetGlobalMousePosition());
				float ll = h && !Escolhida ? 3 : 0; // leve deslocamento no hover, só quando não selecionada
				var rt = new Rect2(10 + ll, 0, Size.X - 14, Size.Y);
				if (Escolhida)
				{
					var pts = EstiloV3.Cantos(rt, 8);
					// Gradient opacity runs from 0.16 at the left edge down to 0 at the right,
					// computed per outline point from its horizontal position.
					var cs = pts.Select(p => new Color(cor, 0.16f * (1 - (p.X - rt.Position.X) / rt.Size.X))).ToArray();
					DrawPolygon(pts, cs);
					DrawColoredPolygon(new[] { new Vector2(0, Size.Y / 2 - 7), new Vector2(7, Size.Y / 2), new Vector2(0, Size.Y / 2 + 7) }, cor);
				}
				else if (h)
					DrawStyleBox(EstiloV3.Caixa(new Color(EstiloV3.Azul, .07f), new Color(0, 0, 0, 0), 0, 8), rt);
				var codR = new Rect2(rt.Position.X + 6, (Size.Y - 34) / 2, 34, 34);
				// quadro da miniatura do mapa
				var porta = EstiloV3.C("a85244");
				DrawStyleBox(EstiloV3.Caixa(porta, _cLinhaG, 1, 7), codR);
				var mini = Minimapa(Item._cod);
				if (mini != null) DrawTextureRect(mini, codR.Grow(-1f), false);
				float hx = codR.End.X + 10;
				string nvT = Core.Lang.T("Nv") + " " + Item._nivel;
				var fNv = EstiloV3.F(900);
				float wNv = Serif.GetStringSize(nvT, HorizontalAlignment.Left, -1, 12).X;
				// Name and monster text are clipped to the space left after the level label plus a
				// 50-pixel margin for the dashes.
				float w = rt.End.X - hx - wNv - 50;
				DrawString(EstiloV3.F(900), new Vector2(hx, 20), Item.Nome, HorizontalAlignment.Left, w, 13, _cFaixa, TextServer.JustificationFlag.None);
				DrawString(EstiloV3.F(700), new Vector2(hx, 36), Item.Monstros, HorizontalAlignment.Left, w, 10, _cCinza);
				float nivX = rt.End.X - 8 - wNv;
				// tracinhos à esquerda do Nv
				for (float q = nivX - 40; q < nivX - 6; q += 4) DrawRect(new Rect2(q, Size.Y / 2 + 3, 2, 2), _cLinhaG, true);
				DrawString(Serif, new Vector2(nivX, Size.Y / 2 + 5), nvT, HorizontalAlignment.Left, -1, 12, _cFaixa);
				// Badge shows when the map level is within 6 of the player's: a player at level 20
				// sees it on level 26 but not on 27.
				if (Math.Abs(Item._nivel - _w._nivel) <= 6)
				{
					string me = Core.Lang.T("para voce");
					float wm = fNv.GetStringSize(me, HorizontalAlignment.Left, -1, 9).X + 12;
					var mtl = EstiloV3.C("e8ad2a"); // ouro do selo 'para você'
					// The transform tilts the badge 6 degrees at the top-right corner and is reset
					// afterwards so later drawing is unaffected.
					DrawSetTransform(new Vector2(rt.End.X - wm + 4, 2), Mathf.DegToRad(6), Vector2.One);
					DrawStyleBox(EstiloV3.Caixa(mtl, Colors.White, 2, 8), new Rect2(0, 0, wm, 15));
					DrawString(EstiloV3.F(900), new Vector2(6, 11), me, HorizontalAlignment.Left, -1, 9, EstiloV3.C("2a2016"));
					DrawSetTransform(Vector2.Zero, 0, Vector2.One);
				}
			}
		}
		/// <summary>Quadro de um monstro do mapa selecionado.</summary>
		private sealed partial class Bicho : Control
		{
			public string Nome;
			public Color Cor;
			public bool SemDesenho;
		}
		/// <summary>Medalha com frente e verso; escurece enquanto vira (escala X).</summary>
		private sealed partial class Medalha : Control
		{
			public bool Frente;
			public bool Verso;
			public override void _Draw()
			{
				var c = new Rect2(Vector2.Zero, Size);
				var p = EstiloV3.Cantos(c, 4);
				// At full scale m is 0 and nothing darkens; as a flip brings the X scale toward 0,
				// the gold tint and black overlay grow to full strength.
				float m = 1 - Mathf.Abs(Scale.X);
				DrawPolygon(p, p.Select(x => new Color(EstiloV3.C("e8ad2a"), .16f * m)).ToArray());
				DrawRect(c, new Color(0, 0, 0, .12f * m), true);
			}
			public override void _Process(double delta) { if (IsVisibleInTree()) QueueRedraw(); }
		}
	}
}
