/*
 * Builds the level-guide window and draws its scroll. Montar reads the favourites and picks the
 * band that matches the player's level. It then scales and centres the window and adds the drawn
 * background, one tab per map band plus a trailing favourites tab, a search field, a scrolling
 * list, a monster strip and the travel and favourite buttons. Tab clicks go through IrPara and
 * typing goes through Filtrar, and both end in AtualizarTudo. Pergaminho redraws each frame from
 * the window's _cap, _busca and _sel, and a _cap equal to _mapas.Count means the favourites page.
 */
using System;
using System.Linq;
using Godot;

namespace EvneVik.UI
{
	public partial class GuiaUpWindow
	{
		/// <summary>Centro das setas de trocar de faixa, no rodapé das páginas.</summary>
		static readonly Vector2 SetaEsq = new Vector2(_pagE.Position.X + 34, 576), SetaDir = new Vector2(_pagD.End.X - 34, 576);

		/// <summary>Monta o pergaminho: abas das faixas (e a dos favoritos), busca e lista à esquerda,
		/// monstros, viajar e favoritar à direita; abre na faixa do nível do jogador.</summary>
		private void Montar()
		{
			LerFavoritos();
			// Falls back to level 1 when no HUD instance exists yet.
			_nivel = Hud.Instance?.BaseLevel ?? 1;
			_cap = FaixaDoNivel(_nivel);
			Scale = new Vector2(_escala, _escala);
			var tela = UiTheme.ViewSize(this);
			// Centres the scaled size in the viewport, and Max keeps the top-left corner on screen
			// when the window is larger than the view: a scaled width of 1000 in an 800-wide view
			// gives -100, which becomes 0.
			Position = ((tela - Size * _escala) / 2).Max(Vector2.Zero);
			_livro = new Pergaminho(this) { Size = Size };
			AddChild(_livro);
			// Runs _mapas.Count + 1 times, and the extra last index is the favourites tab.
			for (int i = 0; i <= _mapas.Count; i++)
			{
				// Copy of the loop index, because a C# for-loop variable is shared by every
				// closure, so without it each tab would jump to the final value.
				int k = i;
				var aba = new Aba
				{
					Texto = i < _mapas.Count ? _romanos[i % _romanos.Length] : "★", Cor = Cor(i),
					Dica = i < _mapas.Count ? Rotulo(i) : Core.Lang.T("Favoritos"),
					Position = new Vector2(_larguraJanela - 4, 40 + i * 32), Size = new Vector2(70, 28), AoClicar = () => IrPara(k),
				};
				_botoesLivro.Add(aba);
				AddChild(aba);
			}
			_q = new LineEdit { Position = new Vector2(_pagE.Position.X + 24, 74), Size = new Vector2(_pagE.Size.X - 48, 30), PlaceholderText = Core.Lang.T("Buscar mapa ou monstro..."), ClearButtonEnabled = true };
			EstiloV3.Campo(_q);
			_q.TextChanged += Filtrar;
			AddChild(_q);
			_rolagem = new ScrollContainer { Position = new Vector2(_pagE.Position.X + 14, 112), Size = new Vector2(_pagE.Size.X - 28, 440), HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled };
			AddChild(_rolagem);
			_lista = new VBoxContainer();
			_lista.AddThemeConstantOverride("separation", 2);
			_rolagem.AddChild(_lista);
			_bichos = new Control { Position = new Vector2(_pagD.Position.X + 40, 330), Size = new Vector2(376, 92), MouseFilter = MouseFilterEnum.Ignore };
			AddChild(_bichos);
			_viajar = new Button { Position = new Vector2(_pagD.Position.X + 40, 450), Size = new Vector2(318, 44), Flat = true, FocusMode = FocusModeEnum.None };
			_viajar.Draw += () => DesenharViajar(_viajar);
			_viajar.Pressed += Viajar;
			AddChild(_viajar);
			_marcar = new Button { Position = new Vector2(_pagD.Position.X + 366, 450), Size = new Vector2(44, 42), Flat = true, FocusMode = FocusModeEnum.None, TooltipText = Core.Lang.T("Favoritar") };
			_marcar.Draw += () => DesenharMarcar(_marcar);
			_marcar.Pressed += Favoritar;
			AddChild(_marcar);
			AtualizarTudo();
		}

		/// <summary>Texto da faixa (o que vem depois do nível mínimo).</summary>
		string Rotulo(int i) { var p = _mapas[i].Split(' ', 2); return p.Length > 1 ? p[1] : _mapas[i]; }

		/// <summary>Vai para a faixa (ou, no fim, os favoritos), limpando a busca.</summary>
		private void IrPara(int cap)
		{
			// Count itself is allowed because it is the favourites page.
			_cap = Math.Clamp(cap, 0, _mapas.Count);
			_sel = 0;
			// Clears the search because Pergaminho shows the search header, not the band, whenever
			// _busca is non-empty.
			if (_q != null && _q.Text.Length > 0) _q.Text = "";
			_busca = "";
			AtualizarTudo();
		}

		private sealed partial class Pergaminho
		{
			public override void _Draw()
			{
				foreach (var pag in new[] { _pagE, _pagD })
				{
					DrawStyleBox(EstiloV3.Caixa(_cClaro, _cOuroSuj, 2, 10), pag);
					DrawRect(new Rect2(pag.Position.X + 12, pag.Position.Y + 12, pag.Size.X - 24, 4), _cFaixa);
				}
				DrawStyleBox(EstiloV3.Caixa(_cTopo, _cOuro, 2, 12), new Rect2(370, -18, 220, 32));
				DrawString(Serif, new Vector2(370, 4), Core.Lang.T("Guia de niveis"), HorizontalAlignment.Center, 220, 15, _cClaro);
				DrawCircle(_clicavel, 14, _cTopo);
				DrawString(EstiloV3.F(900), _clicavel + new Vector2(-14, 6), "✕", HorizontalAlignment.Center, 28, 14, _cClaro);
				// Any _cap at or past the last band index is the favourites page.
				bool favoritos = _w._cap >= _w._mapas.Count;
				// Header priority: an active search wins, then favourites, then the band's numeral
				// and label.
				string faixa = _w._busca.Length > 0 ? Core.Lang.F("Busca: {0}", _w._busca)
					: favoritos ? Core.Lang.T("Favoritos") : $"{_romanos[_w._cap % _romanos.Length]} · {_w.Rotulo(_w._cap)}";
				DrawString(Serif, new Vector2(_pagE.Position.X + 24, 62), faixa, HorizontalAlignment.Left, _pagE.Size.X - 48, 18, _w.Cor(_w._cap));
				// Redesenhado a cada quadro: a lista filtrada é feita uma vez só, para a escolha e a contagem.
				var lista = _w.Filtrados();
				// A selection outside the filtered list, for example after the filter shrank it,
				// yields null and shows the "choose a map" prompt.
				var it = _w._sel >= 0 && _w._sel < lista.Count ? lista[_w._sel] : null;
				var d = _pagD;
				if (it == null)
					DrawString(Serif, new Vector2(d.Position.X, d.Position.Y + 200), Core.Lang.T("Escolha um mapa na lista"), HorizontalAlignment.Center, d.Size.X, 15, _cCinza);
				else
				{
					DrawString(Serif, new Vector2(d.Position.X + 24, 62), it.Nome, HorizontalAlignment.Left, d.Size.X - 48, 20, _cTexto);
					DrawString(EstiloV3.F(800), new Vector2(d.Position.X + 24, 84), Core.Lang.F("Nivel {0}  ·  {1}", it._nivel, it._cod), HorizontalAlignment.Left, -1, 12, _cCinza);
					var quadro = new Rect2(d.Position.X + 24, 100, d.Size.X - 48, 210);
					Tracejado(quadro);
					if (Minimapa(it._cod) is { } mini)
					{
						// The minimap is a square of side min(frame width, 210) - 16, centred in
						// the dashed frame.
						float lado = Mathf.Min(quadro.Size.X, quadro.Size.Y) - 16;
						DrawTextureRect(mini, new Rect2(quadro.GetCenter() - new Vector2(lado, lado) / 2, new Vector2(lado, lado)), false);
					}
					DrawString(EstiloV3.F(700), new Vector2(d.Position.X + 24, 326), Core.Lang.T("Monstros"), HorizontalAlignment.Left, -1, 11, _cCinza);
				}
				Rodape(_pagE, Core.Lang.F("{0} mapa(s)", lista.Count));
				// The band counter is shown 1-based, so _cap 0 reads "Faixa 1 de N".
				Rodape(_pagD, favoritos ? Core.Lang.T("Favoritos") : Core.Lang.F("Faixa {0} de {1}", _w._cap + 1, _w._mapas.Count));
				// The left arrow is active past band 0, and the right one until the favourites
				// index, so the last band can still step on to favourites.
				Seta(SetaEsq, "‹", _w._cap > 0);
				Seta(SetaDir, "›", _w._cap < _w._mapas.Count);
			}
		}

		private sealed partial class Bicho
		{
			public override void _Draw()
			{
				// The box uses the monster's colour at 12% fill and 60% border, and "?" stands in
				// when it has no drawing.
				DrawStyleBox(EstiloV3.Caixa(new Color(Cor, 0.12f), new Color(Cor, 0.6f), 1, 8), new Rect2(4, 0, 80, 68));
				if (SemDesenho) DrawString(EstiloV3.F(900), new Vector2(4, 42), "?", HorizontalAlignment.Center, 80, 22, new Color(Cor, 0.8f));
				DrawString(EstiloV3.F(800), new Vector2(0, 84), Nome, HorizontalAlignment.Center, Size.X, 10, _cTexto);
			}
		}
	}
}
