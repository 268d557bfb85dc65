/*
 * Hosts a level guide window. Abrir parses a delimited string into band titles and map entries,
 * then attaches the window to the HUD. The player browses by band tab, arrow keys or text search,
 * or opens a favorites page placed after the last band; favorites live in a static set saved to a
 * user config file. Closing reports one integer through the callback exactly once: 255 when
 * dismissed, or the chosen entry's index plus one.
 */
using System.Linq;
using System;
using Godot;

namespace EvneVik.UI
{
	public partial class GuiaUpWindow : Control
	{
		/// <summary>
		/// Band titles; their count doubles as the value of _cap that means the favorites page.
		/// </summary>
		private readonly System.Collections.Generic.List<string> _mapas = new System.Collections.Generic.List<string>();
		private readonly System.Collections.Generic.List<Livro> _livros = new System.Collections.Generic.List<Livro>();
		/// <summary>
		/// _respondido keeps the callback to a single call, and _instancia tracks the one open
		/// window.
		/// </summary>
		Action<int> _resposta; bool _respondido; static GuiaUpWindow _instancia;
		/// <summary>
		/// _cap is the shown band, _sel indexes the filtered list rather than _livros, _busca is
		/// the trimmed search text and _nivel the player level.
		/// </summary>
		int _cap, _sel; string _busca = ""; int _nivel;
		/// <summary>
		/// Static, so favorites survive between openings within the same run; the flag below limits
		/// file reading to once.
		/// </summary>
		static readonly System.Collections.Generic.HashSet<string> _favoritos = new System.Collections.Generic.HashSet<string>();
		static bool _favoritosLidos;
		const string _arquivoPref = "user://guia_up.cfg";
		const float _larguraJanela = 960f, _alturaJanela = 610f, _meioJanela = 480f;
		const float _escala = 0.84f;

		Pergaminho _livro;
		VBoxContainer _lista;
		ScrollContainer _rolagem;
		LineEdit _q;
		Control _bichos;
		Button _viajar, _marcar;
		static Texture2D _iconeWarp;

		// Páginas do pergaminho
		static readonly Rect2 _pagE = new Rect2(22, 20, 458, 570), _pagD = new Rect2(480, 20, 458, 570);

		// Paleta
		static readonly Color _cTopo = EstiloV3.C("34509e"), _cPano = EstiloV3.C("3711561f"), _cOuro = EstiloV3.C("e8c25a"), _cOuroSuj = EstiloV3.C("b98d2a"),
			_cTexto = EstiloV3.C("2a2016"), _cClaro = EstiloV3.C("f6efdc"), _cLinhaG = EstiloV3.C("b9a47742"), _cFaixa = EstiloV3.C("c9a22738"), _cCinza = EstiloV3.C("857a63");
		static readonly Color[] _petalas =
		{
			EstiloV3.C("7cc36b"), EstiloV3.C("5fb98a"), EstiloV3.C("4abb8d"), EstiloV3.C("3fa79e"), EstiloV3.C("4ac2c2"), EstiloV3.C("4ab0d6"),
			EstiloV3.C("4a9de0"), EstiloV3.C("8457c9"), EstiloV3.C("8757c1"), EstiloV3.C("b54aa6"), EstiloV3.C("c94a8a"), EstiloV3.C("d6506c"),
			EstiloV3.C("dd5e5a"), EstiloV3.C("e0743b"), EstiloV3.C("e08b2c"), EstiloV3.C("d9a022"), EstiloV3.C("c9a227")
		};
		static readonly string[] _romanos = { "I","II","III","IV","V","VI","VII","VIII","IX","X","XI","XII","XIII","XIV","XV","XVI","XVII","XVIII","XIX","XX" };

		public static bool Aberta => _instancia != null && GodotObject.IsInstanceValid(_instancia);
		/// <summary>
		/// With 3 bands, band 1 takes _petalas[1] and band 3 takes the fixed gold; with more than
		/// 17 bands the colours wrap, so band 18 reuses _petalas[1].
		/// </summary>
		Color Cor(int j) { return j < _mapas.Count ? _petalas[j % _petalas.Length] : EstiloV3.C("e8ad2a"); }

		static Font _serifBold;
		static Font Serif
		{
			get
			{
				if (_serifBold == null)
					_serifBold = new SystemFont { FontNames = new[] { "Cinzel", "Georgia", "Cambria", "Times New Roman" }, FontWeight = 700, Antialiasing = TextServer.FontAntialiasing.Gray };
				return _serifBold;
			}
		}

		// ================= abrir / receber dados =================
		public static void Abrir(Node perto, string dados, Action<int> responder)
		{
			// Every path that opens no window still answers 255, so the caller always gets a
			// reply.
			if (perto == null || !GodotObject.IsInstanceValid(perto) || !perto.IsInsideTree())
			{
				responder?.Invoke(255);
				return;
			}
			// An open window is closed first, which sends its own 255 before the new one replaces
			// it.
			if (_instancia != null && GodotObject.IsInstanceValid(_instancia))
				_instancia.Fechar(255);
			var hud = perto.GetTree().Root.FindChild("HudRoot", true, false) as Control;
			var g = new GuiaUpWindow { _resposta = responder };
			g.Ler(dados);
			// With no HUD or no parsed entries the window is freed before it joins the tree.
			if (hud == null || g._livros.Count == 0)
			{
				responder?.Invoke(255);
				g.QueueFree();
				return;
			}
			_instancia = g;
			g.Size = new Vector2(960, 610);
			g.MouseFilter = MouseFilterEnum.Pass;
			hud.AddChild(g);
			g.Montar();
		}

		private void Ler(string dados)
		{
			// Expected form is titles joined by '~', then '#', then records joined by '|', each
			// "code;name;monsters;level;band[;sprite codes]", for example "1 A~20
			// B#c1;Name;M1,M2;12;1;5,7".
			var partes = dados.Split('#', 2);
			if (partes.Length < 2) return;
			_mapas.AddRange(partes[0].Split('~', StringSplitOptions.RemoveEmptyEntries).Select(m => m.Trim()));
			foreach (var reg in partes[1].Split('|', StringSplitOptions.RemoveEmptyEntries))
			{
				var c = reg.Split(';');
				if (c.Length < 5) continue;
				// Unparsable level or band values become 0, so such an entry falls under the first
				// band.
				int.TryParse(c[3], out int lo);
				int.TryParse(c[4], out int frag);
				var lv = new Livro { Indice = _livros.Count, _cod = c[0].Trim(), Nome = c[1].Trim(), Monstros = c[2].Trim(), _nivel = lo, _fragmento = frag };
				// Sprite codes pair with monsters by position; a code that fails to parse becomes
				// 0, which means no sprite.
				if (c.Length > 5) lv._selos = c[5].Split(',').Select(s => { int.TryParse(s, out int v); return v; }).ToArray();
				_livros.Add(lv);
			}
		}

		// ================= entrada =================
		private void Fechar(int escolha)
		{
			// Only the first call answers; later calls still clean up.
			if (!_respondido) { _respondido = true; _resposta?.Invoke(escolha); }
			// A newer window may already be registered, so the static slot is cleared only when it
			// still points here.
			if (_instancia == this) _instancia = null;
			if (GodotObject.IsInstanceValid(this)) QueueFree();
		}
		public override void _UnhandledInput(InputEvent e)
		{
			if (e is InputEventKey k && k.Pressed && !k.Echo)
			{
				if (k.Keycode == Key.Escape) { Fechar(255); GetViewport().SetInputAsHandled(); }
				else if (_q == null || !_q.HasFocus())
				{
					// Stepping is clamped to 0 through _mapas.Count, the last value being the
					// favorites page.
					if (k.Keycode == Key.Right) { IrPara(Math.Min(_mapas.Count, _cap + 1)); GetViewport().SetInputAsHandled(); }
					else if (k.Keycode == Key.Left) { IrPara(Math.Max(0, _cap - 1)); GetViewport().SetInputAsHandled(); }
				}
			}
		}

		int FaixaDoNivel(int nivel)
		{
			// Scans from the highest band for the first whose title starts with a number not above
			// the level: with titles "1 ..." and "20 ...", level 25 gives 1 and level 5 gives 0.
			for (int i = _mapas.Count - 1; i >= 0; i--)
			{
				var c = _mapas[i].Split(' ');
				if (int.TryParse(c[0], out int n) && nivel >= n) return i;
			}
			return 0;
		}

		System.Collections.Generic.List<Livro> Filtrados()
		{
			// A search ignores both band and favorites and matches across every entry.
			if (_busca.Length > 0)
			{
				var n = SemAcento(_busca);
				// Name, monsters and code are joined and normalised the same way as the query, so
				// the match ignores case and accents.
				return _livros.Where(j => SemAcento(j.Nome + " " + j.Monstros + " " + j._cod).Contains(n)).ToList();
			}
			return _cap >= _mapas.Count ? _livros.Where(j => _favoritos.Contains(j._cod)).ToList() : _livros.Where(j => DaFaixa(j)).ToList();
		}
		static string SemAcento(string s)
		{
			// FormD splits accented letters into a base letter and combining marks, which are then
			// dropped; "Poção" becomes "pocao".
			return new string(s.ToLowerInvariant().Normalize(System.Text.NormalizationForm.FormD)
				.Where(ch => System.Globalization.CharUnicodeInfo.GetUnicodeCategory(ch) != System.Globalization.UnicodeCategory.NonSpacingMark).ToArray());
		}
		Livro Sel()
		{
			var lista = Filtrados();
			// The filtered list is rebuilt on every call, so after any filter change an index
			// beyond its end yields null.
			return _sel >= 0 && _sel < lista.Count ? lista[_sel] : null;
		}

		private readonly System.Collections.Generic.List<Aba> _botoesLivro = new System.Collections.Generic.List<Aba>();

		private static void LerFavoritos()
		{
			if (_favoritosLidos) return;
			_favoritosLidos = true;
			var cfg = new ConfigFile();
			// A missing or unreadable file leaves the set empty.
			if (cfg.Load(_arquivoPref) != Error.Ok) return;
			foreach (var id in ((string)cfg.GetValue("guia", "favoritos", "")).Split(',', StringSplitOptions.RemoveEmptyEntries))
				_favoritos.Add(id);
		}
		private static void GravarFavoritos()
		{
			var cfg = new ConfigFile();
			// The whole set is written as one comma-joined value, replacing the earlier file
			// content.
			cfg.SetValue("guia", "favoritos", string.Join(",", _favoritos));
			cfg.Save(_arquivoPref);
		}

		// ---- bichos do livro selecionado ----
		private void MontarBichos()
		{
			// Freeing is deferred, but the new frames are separate nodes, so old and new never
			// share state.
			foreach (var n in _bichos.GetChildren(false)) n.QueueFree();
			var it = Sel();
			if (it == null) return;
			var mostros = it.Monstros.Split(',').Select(m => m.Trim()).Where(m => m.Length > 0).ToArray();

			float x = 0f;
			// At most 4 monsters are shown, placed 94 pixels apart in 88-pixel frames.
			for (int m = 0; m < mostros.Length && m < 4; m++)
			{
				string nome = mostros[m];
				var info = new Bicho { Nome = nome, Cor = Cor(it._fragmento), Position = new Vector2(x, 0), Size = new Vector2(88, 92), MouseFilter = MouseFilterEnum.Ignore };
				_bichos.AddChild(info);
				// A missing or zero sprite code marks the frame as having no drawing; otherwise a
				// failed load reported by the callback does the same.
				int codigo = m < it._selos.Length ? it._selos[m] : 0;
				string sprite = codigo > 0 ? EvneVik.Data.ClientData.JobSpriteName(codigo) : null;
				if (sprite != null)
					EstiloV3.Bicho(info, sprite, new Rect2(12, 4, 64, 60), ok => { info.SemDesenho = !ok; info.QueueRedraw(); }, 0).ComSombra = false;
				else
					info.SemDesenho = true;
				x += 94f;
			}
		}

		private void Viajar()
		{
			var it = Sel();
			if (it == null) return;
			// Index plus one keeps 0 apart from the first entry; entry 0 reports 1.
			Fechar(it.Indice + 1);
		}

		private void DesenharViajar(Button b)
		{
			var r = new Rect2(Vector2.Zero, b.Size);
			bool hover = b.IsHovered();
			bool press = b.ButtonPressed;
			var baixo = new Rect2(r.Position + new Vector2(0, 3), r.Size);
			b.DrawStyleBox(EstiloV3.Caixa(EstiloV3.C("2f539a"), EstiloV3.C("2f539a"), 0, 10), baixo);
			// Pressing shifts the face 2 pixels down over a base drawn 3 pixels lower, so the
			// button appears to sink.
			var face = new Rect2(r.Position + new Vector2(0, press ? 2 : 0), r.Size - new Vector2(0, 2));
			var pts = EstiloV3.Cantos(face, 10);
			b.DrawPolygon(pts, EstiloV3.Degrade(pts, face, hover ? EstiloV3.C("7aa5ef") : EstiloV3.C("4b79e8"), EstiloV3.C("2f539a")));
			string txt = Core.Lang.T("Viajar para o mapa");
			var f = EstiloV3.F(900);
			float wTxt = f.GetStringSize(txt, HorizontalAlignment.Left, -1, 14).X;
			string gratis = Core.Lang.T("gratis");
			var ff2 = EstiloV3.F(800);
			float wTag = ff2.GetStringSize(gratis, HorizontalAlignment.Left, -1, 10).X + 12f;
			// Width of icon slot (32), text, an 8-pixel gap and the tag; with text 120 and tag 40
			// the total is 200, and a 300-wide button starts it at x 50.
			float tot = 32 + wTxt + 8 + wTag;
			float y = face.Position.Y + face.Size.Y / 2;
			float x0 = (r.Size.X - tot) / 2;
			// ícone de teletransporte (al_warp), direto sobre o fundo do botão
			var ic = IconeWarp;
			if (ic != null)
			{
				var re = new Rect2(x0, y - 12, 24, 24);
				// A pale square slightly larger than the icon sits behind it.
				b.DrawRect(re.Grow(1.5f), new Color(1, 1, 1, 0.55f), true);
				b.DrawTextureRect(ic, re, false);
			}
			b.DrawString(f, new Vector2(x0 + 32, y + 5), txt, HorizontalAlignment.Left, -1, 14, Colors.White);
			var tag = new Rect2(x0 + 32 + wTxt + 8, y - 8, wTag, 16);
			b.DrawStyleBox(EstiloV3.Caixa(new Color(1, 1, 1, 0.18f), new Color(1, 1, 1, 0.18f), 0, 6), tag);
			b.DrawString(ff2, new Vector2(tag.Position.X + 6, y + 4), gratis, HorizontalAlignment.Left, -1, 10, new Color(1, 1, 1, 0.9f));
		}
		// --- favoritos: "☆" / "★" amarelo, persistente entre aberturas ---
		private void DesenharMarcar(Button b)
		{
			var it = Sel();
			// Star state is read from the current selection on every draw, so a redraw after
			// toggling is enough.
			bool fav = it != null && _favoritos.Contains(it._cod);
			var r = new Rect2(Vector2.Zero, b.Size);
			b.DrawStyleBox(EstiloV3.Caixa(_cTexto, fav ? EstiloV3.C("e8ad2a") : _cLinhaG, 1, 10), r);
			b.DrawString(EstiloV3.F(900), new Vector2(0, 29), fav ? "★" : "☆", HorizontalAlignment.Center, r.Size.X, 19, fav ? EstiloV3.C("e8ad2a") : _cCinza);
		}
		private void Favoritar()
		{
			var it = Sel();
			if (it == null) return;
			// HashSet.Add returns false for a code already present, which turns the call into a
			// toggle.
			if (!_favoritos.Add(it._cod)) _favoritos.Remove(it._cod);
			GravarFavoritos();
			// On the favorites page the list itself changes, so the selection returns to the first
			// row and everything is rebuilt.
			if (_cap == _mapas.Count) { _sel = 0; AtualizarTudo(); } else _marcar.QueueRedraw();
		}
		/// <summary>
		/// An entry's band number is compared directly with the shown band index.
		/// </summary>
		private bool DaFaixa(Livro j) { return j._fragmento == _cap; }

		/// <summary>
		/// Changing the search resets the selection to the first match.
		/// </summary>
		private void Filtrar(string t) { _busca = t.Trim(); _sel = 0; AtualizarTudo(); }

		// ================================ classes ================================

		/// <summary>Mapa do guia: código, nome, monstros, nível, faixa e sprites dos monstros.</summary>
		private sealed class Livro
		{
			/// <summary>
			/// Position in _livros at parse time, which is what Viajar reports back.
			/// </summary>
			public int Indice;
			public string _cod, Nome, Monstros;
			public int _nivel, _fragmento;
			public int[] _selos = System.Array.Empty<int>();
		}
	}
}
