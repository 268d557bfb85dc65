/*
 * Keeps each entity's free colour choice for clothing bands, hair and skin, and recolours sprite
 * palettes to match it. Pedir queues unknown ids, Agendar batches them on a timer and sends them
 * through Enviar, and Mensagem stores each parsed reply and raises Mudou; unanswered ids are asked
 * for again. MoldeCorpo and MoldeCabeca build and cache a Molde per sprite path, which records the
 * skin indices, the named clothing bands and the hair indices that can be dyed. Pintar joins a
 * choice with these moulds, and Caixa and Tingir produce painted palette copies, cached per source
 * palette, shifted in HSL space. Esquecer resets requests and choices but keeps the mould and
 * palette caches.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;

namespace EvneVik.Data;

/// <summary>Cores livres do personagem (roupa, cabelo e pele) e dos outros.</summary>
public static class CoresLivres
{
	public const int ItemPaleta = 39293;

	/// <summary>
	/// Pintar caps other entities' sprites at this many distinct colour keys; once Custo holds 30
	/// keys, any new key from another entity is not painted.
	/// </summary>
	public const int MaxCombinacoesDeOutros = 30;

	/// <summary>
	/// Agendar puts at most this many ids into one outgoing request; any remaining ids go in later
	/// batches.
	/// </summary>
	private const int MaxPorPacote = 20;

	/// <summary>
	/// Outgoing text sink; while it is null, Agendar does nothing and requested ids stay queued in
	/// Pedindo.
	/// </summary>
	public static Action<string> Enviar;
	public static Action<uint> Mudou;
	public static Action<string> Abrir;
	public static Action<bool, string> Resposta;
	public static Action<string> AbrirVisual;
	public static Action<bool, string> RespostaVisual;

	/// <summary>
	/// A missing key means the choice is unknown, and Chave returns "?". A null value means the
	/// server reported no choice, and Chave returns "".
	/// </summary>
	private static readonly Dictionary<uint, Escolha> Escolhas = new();
	/// <summary>
	/// Ids waiting for the next batch; an id is in Pedindo or NoAr, never both.
	/// </summary>
	private static readonly HashSet<uint> Pedindo = new();
	private static readonly HashSet<uint> NoAr = new(); // pedida e ainda nao chegou
	private static readonly HashSet<string> Custo = new(); // combinacoes dos outros ja vistas
	/// <summary>
	/// Counts resends per id; a reply does not reset it, only Esquecer does.
	/// </summary>
	private static readonly Dictionary<uint, int> Tentativas = new();
	/// <summary>
	/// Keyed by "c|" or "h|" plus sprite path; null moulds are cached too, so a sprite that failed
	/// to load is not looked up again.
	/// </summary>
	private static readonly Dictionary<string, Molde> Moldes = new();
	/// <summary>
	/// Keyed weakly by palette array identity, so cached painted copies disappear with their source
	/// array.
	/// </summary>
	private static readonly ConditionalWeakTable<byte[], Dictionary<string, byte[]>> PalDe = new();
	/// <summary>
	/// True while a batch timer is pending, so a burst of Pedir calls schedules only one timer.
	/// </summary>
	private static bool Enviando;

	/// <summary>
	/// Reference skin tones; EPele treats any colour within 0.04 on every channel of one of them as
	/// skin.
	/// </summary>
	private static readonly Godot.Color[] Pele =
	{
		new("ffc6b2"), new("f6ae9f"), new("dc9084"), new("bd736b"), new("823f3b"),
	};

	// Nomes dos tons, por matiz.
	private static readonly (float Hue, string Nome)[] Matizes =
	{
		(0.00f, "Vermelho"), (0.06f, "Laranja"), (0.13f, "Amarelo"), (0.22f, "Verde-limao"),
		(0.33f, "Verde"), (0.47f, "Verde-agua"), (0.55f, "Azul-claro"), (0.63f, "Azul"),
		(0.72f, "Roxo"), (0.83f, "Rosa"), (0.95f, "Vermelho"),
	};

	/// <summary>
	/// Six lowercase hex digits with no alpha, the form Texto writes.
	/// </summary>
	public static string Hex(Godot.Color c) => c.ToHtml(false).ToLowerInvariant();

	/// <summary>Exige 6 digitos hex: o parser do Godot aceita nomes, abreviados etc.</summary>
	private static bool Cor(string pedaco, out Godot.Color cor)
	{
		cor = default;
		string h = pedaco.Trim().TrimStart('#');
		// "#FF00aa" passes after trimming; "f0a" or a colour name is rejected.
		if (h.Length != 6 || !h.All(Uri.IsHexDigit))
			return false;
		cor = Godot.Color.FromHtml(("#" + h).AsSpan());
		return true;
	}

	/// <summary>Limita a saturacao e a luminosidade da cor.</summary>
	public static Godot.Color Limitar(Godot.Color c)
	{
		var (h, s, l) = ParaHsl(c);
		// Hue is kept; saturation 1.0 becomes 0.85 and lightness 0.95 becomes 0.82.
		return DeHsl(h, Godot.Mathf.Min(s, 0.85f), Godot.Mathf.Clamp(l, 0.12f, 0.82f));
	}

	/// <summary>Chave da escolha, '' se nao ha escolha, ou '?' se ainda nao conhecida
	/// (pediu; a resposta vem pelo Mudou).</summary>
	public static string Chave(uint id)
	{
		if (!Escolhas.TryGetValue(id, out var e))
		{
			// Asks the server as a side effect; when the reply arrives, Mudou fires for this id.
			Pedir(id);
			return "?";
		}

		// Example: "r8=ff0000,c=00ff00|v7.2|m0". The v and m suffixes are not part of Texto, so
		// Pintar's caches ignore them.
		return e == null
			? ""
			: e.Texto() + (e.VisJob != 0 ? $"|v{e.VisJob}.{e.VisEstilo}" : "")
			            + (e.SemMontaria ? "|m0" : "");
	}

	public static Escolha De(uint id) => Escolhas.TryGetValue(id, out var e) ? e : null;

	public static void Pedir(uint id)
	{
		// Skips id 0, ids already known or in flight, and ids already queued (Add returns false).
		if (id != 0 && !Escolhas.ContainsKey(id) && !NoAr.Contains(id) && Pedindo.Add(id))
			Agendar();
	}

	public static void Esquecer()
	{
		Escolhas.Clear(); Pedindo.Clear(); NoAr.Clear(); Custo.Clear(); Tentativas.Clear();
	}

	private static void Agendar()
	{
		// When no scene tree exists, nothing is scheduled; the next Pedir tries again.
		if (Enviando || Enviar == null) return;
		var tree = Godot.Engine.GetMainLoop() as Godot.SceneTree;
		if (tree == null) return;
		Enviando = true;
		// The 0.35 s delay gathers ids requested close together into one message.
		tree.CreateTimer(0.35).Timeout += () =>
		{
			Enviando = false;
			if (Pedindo.Count == 0 || Enviar == null) return;
			var lote = Pedindo.Take(MaxPorPacote).ToList();
			foreach (uint id in lote) { Pedindo.Remove(id); NoAr.Add(id); }
			// Example: "@lumicores ver 12 34 56".
			Enviar("@lumicores ver " + string.Join(' ', lote));
			// Ids beyond the first 20 trigger another delayed batch.
			if (Pedindo.Count > 0) Agendar();
			// Resposta perdida: pede de novo.
			var t2 = Godot.Engine.GetMainLoop() as Godot.SceneTree;
			if (t2 == null) return;
			// After 4 s, ids still in flight with no answer are queued again, at most three times.
			// After that they stay in NoAr, so Pedir ignores them until <CORESUP> or Esquecer.
			t2.CreateTimer(4).Timeout += () =>
			{
				foreach (uint id in lote)
					if (NoAr.Contains(id) && !Escolhas.ContainsKey(id))
					{
						var n = Tentativas.GetValueOrDefault(id) + 1; Tentativas[id] = n;
						if (n > 3) continue; // no maximo 3 tentativas
						NoAr.Remove(id); Pedir(id);
					}
			};
		};
	}

	/// Cada mensagem vinda do servidor: "<CORES>id|chave", "<CORESUP>id", "<CORESABRIR>...".
	public static bool Mensagem(string t)
	{
		if (t == null) return false;
		// Each slice drops the tag, whose length is the number used: "<VISABRIR>" is 10
		// characters.
		if (t.StartsWith("<VISABRIR>")) { AbrirVisual?.Invoke(t[10..]); return true; }
		if (t.StartsWith("<VISOK>")) { RespostaVisual?.Invoke(true, null); return true; }
		if (t.StartsWith("<VISERRO>")) { RespostaVisual?.Invoke(false, t[9..]); return true; }
		// Returns false for other messages, so the caller can handle them elsewhere.
		if (!t.StartsWith("<CORES")) return false;
		if (t.StartsWith("<CORES>"))
		{
			string rest = t[7..];
			int bar = rest.IndexOf('|');
			// "<CORES>42|r8=ff0000" gives id 42; an empty id or a bad number is dropped, but the
			// message still counts as handled.
			if (bar > 0 && uint.TryParse(rest[..bar], out uint id))
			{
				NoAr.Remove(id);
				var e = Escolha.Ler(rest[(bar + 1)..]);
				// A reply with nothing set is stored as null, so Chave then returns "".
				Escolhas[id] = e.SemNada ? null : e;
				Mudou?.Invoke(id);
			}
		}
		else if (t.StartsWith("<CORESUP>"))
		{
			if (uint.TryParse(t[9..].Trim(), out uint id))
			{
				// The server reports a change: the old choice is dropped and fetched again.
				Escolhas.Remove(id); NoAr.Remove(id); Pedir(id);
			}
		}
		else if (t.StartsWith("<CORESABRIR>")) Abrir?.Invoke(t[12..]);
		else if (t.StartsWith("<CORESOK>")) Resposta?.Invoke(true, null);
		else if (t.StartsWith("<CORESERRO>")) Resposta?.Invoke(false, t[11..]);
		else return false;
		return true;
	}

	/// Molde do .spr do corpo (ou da roupa escolhida), ou null.
	public static Molde MoldeCorpo(int job, int sex, int roupa = 0)
	{
		// When a clothing style path exists, it replaces the base body sprite.
		string roupaPath = roupa != 0 ? SpritePaths.RoupaPath(job, sex, roupa) : null;
		string idle = roupaPath ?? SpritePaths.BodyPath(job, sex);
		if (idle == null) return null;
		string key = "c|" + idle;
		if (Moldes.TryGetValue(key, out var m)) return m;

		var spr = EvneVik.Resources.ResourceCache.GetSpr(SpritePaths.SprDaPeca(idle));
		m = null;
		// 1024 bytes is 256 entries of 4 bytes.
		if (spr?.Palette != null && spr.Palette.Length >= 1024)
		{
			// Palette 0 is the file next to palette 1; if it is missing, the sprite's own palette
			// is used.
			var paletas = new List<byte[]>
			{
				(roupaPath != null ? PaletaRoupa0(job, sex, roupa) : Paleta0(SpritePaths.BodyPalette(job, 1, sex))) ?? spr.Palette
			};
			// Adds palettes 1 to 9 and stops at the first one that is missing or short.
			for (int i = 1; i < 10; i++)
			{
				string alt = roupaPath != null ? SpritePaths.RoupaPalette(job, sex, roupa, i) : SpritePaths.BodyPalette(job, i, sex);
				var p = alt == null ? null : EvneVik.Resources.ResourceCache.GetPalette(alt);
				if (p == null || p.Length < 1024) break;
				paletas.Add(p);
			}
			m = MontarMolde(spr, paletas, corpo: true);
		}
		// Cached even when null.
		Moldes[key] = m;
		return m;
	}

	/// Molde do .spr da cabeca, ou null.
	public static Molde MoldeCabeca(int hair, int sex, int job)
	{
		string head = SpritePaths.HeadPath(hair, sex, job);
		if (head == null) return null;
		string key = "h|" + head;
		if (Moldes.TryGetValue(key, out var m)) return m;

		var spr = EvneVik.Resources.ResourceCache.GetSpr(SpritePaths.SprDaPeca(head));
		m = null;
		if (spr?.Palette != null && spr.Palette.Length >= 1024)
		{
			// Same scheme as the body: palette 0 beside palette 1, then palettes 1 to 9 until one
			// is missing.
			var paletas = new List<byte[]> { Paleta0(SpritePaths.HairPalette(hair, 1, sex, job)) ?? spr.Palette };
			for (int i = 1; i < 10; i++)
			{
				string alt = SpritePaths.HairPalette(hair, i, sex, job);
				var p = alt == null ? null : EvneVik.Resources.ResourceCache.GetPalette(alt);
				if (p == null || p.Length < 1024) break;
				paletas.Add(p);
			}
			m = MontarMolde(spr, paletas, corpo: false);
		}
		Moldes[key] = m;
		return m;
	}

	/// <summary>A paleta 0 da roupa, ao lado da paleta 1 ("_1_{roupa}.pal"), ou null.</summary>
	private static byte[] PaletaRoupa0(int job, int sex, int roupa)
	{
		string caminho1 = SpritePaths.RoupaPalette(job, sex, roupa, 1);
		string fim = $"_1_{roupa}.pal";
		if (caminho1 == null || !caminho1.EndsWith(fim)) return null;
		// "x_1_5.pal" becomes "x_0_5.pal".
		var p = EvneVik.Resources.ResourceCache.GetPalette(caminho1[..^fim.Length] + $"_0_{roupa}.pal");
		return p == null || p.Length < 1024 ? null : p;
	}

	/// <summary>A paleta 0 ao lado de uma paleta "_1.pal", ou null.</summary>
	public static byte[] Paleta0(string caminho1)
	{
		if (caminho1 == null || !caminho1.EndsWith("_1.pal")) return null;
		// [..^6] removes "_1.pal", so "a_1.pal" becomes "a_0.pal".
		var p = EvneVik.Resources.ResourceCache.GetPalette(caminho1[..^6] + "_0.pal");
		return p == null || p.Length < 1024 ? null : p;
	}

	/// <summary>
	/// Entries are 4 bytes each; the alpha byte is ignored and 1 is used.
	/// </summary>
	private static Godot.Color Src(byte[] pal, int i) =>
		new(pal[i * 4] / 255f, pal[i * 4 + 1] / 255f, pal[i * 4 + 2] / 255f, 1f);

	/// <summary>Indices usados pelo sprite: os de pele, e no corpo as faixas de cor (de 8 em 8)
	/// agrupadas por nome; no cabelo, os que mudam entre as paletas.</summary>
	private static Molde MontarMolde(EvneVik.Formats.Spr spr, List<byte[]> paletas, bool corpo)
	{
		var usados = new bool[256];
		foreach (var frame in spr.IndexedFrames)
			if (frame.Indices != null)
				foreach (byte b in frame.Indices)
					usados[b] = true;
		// Index 0 is never treated as used.
		usados[0] = false;

		byte[] pal = paletas[0];
		var muda = new bool[256];
		// An index counts as changing if any alternate palette differs from palette 0 in R, G or
		// B.
		for (int i = 1; i < 256; i++)
			for (int k = 1; k < paletas.Count && !muda[i]; k++)
				if (paletas[k][i * 4] != pal[i * 4] || paletas[k][i * 4 + 1] != pal[i * 4 + 1] || paletas[k][i * 4 + 2] != pal[i * 4 + 2])
					muda[i] = true;

		var m = new Molde();
		var pele = new List<int>();
		for (int i = 1; i < 256; i++)
			if (usados[i] && EPele(Src(pal, i)))
				pele.Add(i);
		m.Pele = pele.ToArray();

		if (!corpo)
		{
			// For hair, only indices that the sprite uses and that vary between palettes can be
			// dyed.
			m.Tingiveis = Enumerable.Range(1, 255).Where(i => usados[i] && muda[i]).ToArray();
			return m;
		}

		var peles = new HashSet<int>(pele);
		var faixas = new List<(List<int> Idx, Godot.Color Ref)>();
		// Splits the palette into 32 runs of 8 indices: run f covers f*8 to f*8+7. A run needs at
		// least two used, non-skin indices with value above 0.1.
		for (int f = 0; f < 32; f++)
		{
			var idx = Enumerable.Range(f * 8, 8)
				.Where(i => i > 0 && usados[i] && !peles.Contains(i) && Src(pal, i).V > 0.1f)
				.ToList();
			if (idx.Count < 2) continue;
			// The run's reference is its index with the highest saturation times value.
			int rep = idx.OrderByDescending(i => Src(pal, i).S * Src(pal, i).V).First();
			faixas.Add((idx, Src(pal, rep)));
		}

		var partes = new List<Regiao>();
		foreach (var (idx, cor) in faixas)
		{
			var ultima = partes.Count > 0 ? partes[^1] : null;
			// Joins a run to the previous region when both have the same colour name and the gap
			// is small. For example, a region ending at 15 absorbs a run starting at 24 (24 - 9 =
			// 15). The region keeps the first run's key and reference colour.
			if (ultima != null && NomeDaCor(ultima.Ref) == NomeDaCor(cor) && ultima.Idx[^1] >= idx[0] - 9)
			{
				ultima.Idx = ultima.Idx.Concat(idx).ToArray();
				continue;
			}
			partes.Add(new Regiao { Chave = idx[0], Idx = idx.ToArray(), Ref = cor });
		}

		var contagem = new Dictionary<string, int>();
		foreach (var r in partes)
		{
			string nome = NomeDaCor(r.Ref);
			contagem[nome] = contagem.TryGetValue(nome, out int n) ? n + 1 : 1;
			// Repeated names are numbered: the second "Azul" region is named "Azul 2".
			r.Nome = contagem[nome] == 1 ? nome : $"{nome} {contagem[nome]}";
		}
		m.Partes = partes.ToArray();
		return m;
	}

	private static bool EPele(Godot.Color c)
	{
		foreach (var p in Pele)
			if (Godot.Mathf.Abs(c.R - p.R) <= 0.04f && Godot.Mathf.Abs(c.G - p.G) <= 0.04f && Godot.Mathf.Abs(c.B - p.B) <= 0.04f)
				return true;
		return false;
	}

	public static string NomeDaCor(Godot.Color c)
	{
		// Low-saturation colours are named by value: above 0.75 Branco, above 0.3 Cinza, otherwise
		// Preto.
		if (c.S < 0.15f)
			return c.V > 0.75f ? "Branco" : c.V > 0.3f ? "Cinza" : "Preto";
		float h = c.H;
		// Hue distance wraps around: 0.98 is 0.02 from 0.00, so it is named Vermelho.
		return Matizes
			.OrderBy(m => Godot.Mathf.Min(Godot.Mathf.Abs(m.Hue - h), 1f - Godot.Mathf.Abs(m.Hue - h)))
			.First().Nome;
	}

	/// <summary>Tinge uma peca pelas camadas da escolha do dono.</summary>
	public static void Pintar(EvneVik.Render.EntitySprite s, int job, int sex, int hair,
		Escolha e, int jobBase = 0, bool proprio = true, int bodyStyle = 0)
	{
		if (s == null || e == null || e.Vazia) return;
		string chave = e.Texto();

		// Other entities are skipped entirely in UltraLeve mode.
		if (!proprio)
		{
			if (EvneVik.Core.GraphicsSettings.UltraLeve) return;
			if (!Custo.Contains(chave))
			{
				if (Custo.Count >= MaxCombinacoesDeOutros) return;
				Custo.Add(chave);
			}
		}

		// The style is used only if a clothing path exists for it; otherwise jobBase is tried
		// before job.
		bool estilo = bodyStyle != 0 && SpritePaths.RoupaPath(job, sex, bodyStyle) != null;
		var form = estilo ? MoldeCorpo(job, sex, bodyStyle)
			: jobBase != 0 && jobBase != job ? MoldeCorpo(jobBase, sex) ?? MoldeCorpo(job, sex)
			: MoldeCorpo(job, sex);
		var paletaCorpo = s.PaletaDaPeca(EvneVik.Render.SpritePartKind.Body);
		// The body is left alone when the choice has neither clothing nor skin.
		if (form != null && paletaCorpo != null && (e.Roupa.Count > 0 || e.Pele.HasValue))
			s.PintarPeca(EvneVik.Render.SpritePartKind.Body,
				Caixa(paletaCorpo, "c" + chave, p => TingeCorpo(p, paletaCorpo, form, e)));

		var formHead = MoldeCabeca(hair, sex, job);
		var paletaCabeca = s.PaletaDaPeca(EvneVik.Render.SpritePartKind.Head);
		if (formHead != null && paletaCabeca != null && (e.Cabelo.HasValue || e.Pele.HasValue))
			s.PintarPeca(EvneVik.Render.SpritePartKind.Head,
				Caixa(paletaCabeca, "h" + chave, p => TingeCabeca(p, paletaCabeca, formHead, e)));
	}

	private static void TingeCorpo(byte[] dst, byte[] src, Molde form, Escolha e)
	{
		// Escolha.Roupa keys must match Regiao.Chave, the first index of a region; colours under
		// other keys are ignored.
		foreach (var r in form.Partes)
			if (e.Roupa.TryGetValue(r.Chave, out var cor))
				Tingir(dst, src, r.Idx, cor);
		if (e.Pele is { } pele)
			Tingir(dst, src, form.Pele, pele);
	}

	private static void TingeCabeca(byte[] dst, byte[] src, Molde form, Escolha e)
	{
		if (e.Cabelo is { } cabelo)
			Tingir(dst, src, form.Tingiveis, cabelo);
		// Skin is applied after hair, so indices in both lists end up with the skin colour.
		if (e.Pele is { } pele)
			Tingir(dst, src, form.Pele, pele);
	}

	/// <summary>Copia pintada da paleta, guardada por paleta e por modo.</summary>
	private static byte[] Caixa(byte[] pintada, string modo, System.Action<byte[]> pintar)
	{
		// Cached per source palette and mode ("c" or "h" plus the choice text), so identical
		// choices share one painted copy.
		var d = PalDe.GetOrCreateValue(pintada);
		lock (d)
		{
			if (d.TryGetValue(modo, out var pronta)) return pronta;
			// Paints a clone, so the source palette stays unchanged and Tingir reads from it.
			var copia = (byte[])pintada.Clone();
			pintar(copia);
			// When more than 64 modes are cached for one palette, all of them are dropped before
			// the new one is stored.
			if (d.Count > 64) d.Clear(); // teto por paleta
			return d[modo] = copia;
		}
	}

	public static void Tingir(byte[] dst, byte[] src, int[] idx, Godot.Color alvo)
	{
		if (idx == null || idx.Length == 0) return;
		// Ancora = a mais viva da faixa; as outras guardam a distancia a ela.
		int rep = idx.OrderByDescending(i => Src(src, i).S * Src(src, i).V).First();
		var (_, sRep, lRep) = ParaHsl(Src(src, rep));
		var (hAlvo, sAlvo, lAlvo) = ParaHsl(alvo);

		foreach (int i in idx)
		{
			var (_, s, l) = ParaHsl(Src(src, i));
			// Example: reference lightness 0.5, this index 0.3, target 0.6. Then dl = -0.2 and nl
			// = 0.4, and saturation becomes target × 0.9 plus a quarter of this index's saturation
			// offset from the reference.
			float dl = l - lRep;
			float nl = Godot.Mathf.Clamp(lAlvo + dl, 0.03f, 0.97f);
			float ns = Godot.Mathf.Clamp(sAlvo * (1f - Godot.Mathf.Abs(dl) * 0.5f) + (s - sRep) * 0.25f, 0f, 1f);
			var cor = DeHsl(hAlvo, ns, nl);
			// Only RGB is written; the alpha byte of dst stays as it was.
			dst[i * 4]     = (byte)Godot.Mathf.RoundToInt(cor.R * 255);
			dst[i * 4 + 1] = (byte)Godot.Mathf.RoundToInt(cor.G * 255);
			dst[i * 4 + 2] = (byte)Godot.Mathf.RoundToInt(cor.B * 255);
		}
	}

	public static (float H, float S, float L) ParaHsl(Godot.Color c)
	{
		float max = Godot.Mathf.Max(c.R, Godot.Mathf.Max(c.G, c.B));
		float min = Godot.Mathf.Min(c.R, Godot.Mathf.Min(c.G, c.B));
		float l = (max + min) / 2;
		// Greys return hue 0 and saturation 0.
		if (max == min) return (0, 0, l);
		float d = max - min;
		float s = l > 0.5f ? d / (2 - max - min) : d / (max + min);
		// Hue comes out in [0, 1).
		float h = (max == c.R ? (c.G - c.B) / d + (c.G < c.B ? 6 : 0)
			: max == c.G ? (c.B - c.R) / d + 2
			: (c.R - c.G) / d + 4) / 6;
		return (h, s, l);
	}

	public static Godot.Color DeHsl(float h, float s, float l)
	{
		if (s <= 0) return new Godot.Color(l, l, l);
		float q = l < .5f ? l * (1 + s) : l + s - l * s, p = 2 * l - q;
		return new Godot.Color(Canal(h + 1f / 3, p, q), Canal(h, p, q), Canal(h - 1f / 3, p, q));
	}

	/// <summary>
	/// Wraps t into [0, 1), negatives included: -0.2 becomes 0.8.
	/// </summary>
	static float Canal(float t, float p, float q) =>
		Hue(((t % 1) + 1) % 1, p, q);

	static float Hue(float t, float p, float q) =>
		t < 1f / 6 ? p + (q - p) * 6 * t : t < .5f ? q : t < 2f / 3 ? p + (q - p) * (2f / 3 - t) * 6 : p;

	public sealed class Escolha
	{
		/// <summary>Roupa por camada (chave = primeiro indice da faixa).</summary>
		public readonly SortedDictionary<int, Godot.Color> Roupa = new();
		/// <summary>
		/// Null means that part has no choice.
		/// </summary>
		public Godot.Color? Cabelo, Pele;

		public bool Vazia => Roupa.Count == 0 && !Cabelo.HasValue && !Pele.HasValue;
		public bool SemMontaria;
		/// <summary>
		/// Stricter than Vazia: a vis override or the no-mount flag still counts as a choice.
		/// </summary>
		public bool SemNada => Vazia && VisJob == 0 && !SemMontaria;
		public int VisJob;
		public int VisEstilo;

		public string Texto()
		{
			var lista = new List<string>();
			// Roupa is sorted, so equal choices give the same text and the same cache keys.
			foreach (var par in Roupa) lista.Add($"r{par.Key}={Hex(par.Value)}");
			if (Cabelo is {} c) lista.Add("c=" + Hex(c));
			if (Pele is {} p) lista.Add("p=" + Hex(p));
			return string.Join(',', lista);
		}

		/// <summary>Le itens separados por ',' ou ';': 'rN=cor', 'c=cor', 'p=cor',
		/// 'v=job.estilo' e 'm=0'.</summary>
		public static Escolha Ler(string t)
		{
			var e = new Escolha();
			if (string.IsNullOrWhiteSpace(t)) return e;
			foreach (string item in t.Split(new[] { ',', ';' }))
			{
				int eq = item.IndexOf('=');
				// "v=4.2" sets VisJob 4 and VisEstilo 2; a job of 0 or below, or one that does not
				// parse, is ignored.
				if (eq > 0 && item[..eq] == "v")
				{
					var p = item[(eq + 1)..].Split('.');
					if (int.TryParse(p[0], out int job) && job > 0)
					{
						e.VisJob = job;
						e.VisEstilo = p.Length > 1 && int.TryParse(p[1], out int estilo) ? estilo : 0;
					}
					continue;
				}
				if (eq > 0 && item[..eq] == "m")
				{
					// Only "m=0" sets the flag; any other value clears it.
					e.SemMontaria = item[(eq + 1)..] == "0";
					continue;
				}
				if (eq <= 0 || !CoresLivres.Cor(item[(eq + 1)..], out Godot.Color cor))
					continue;
				// Keys "r1" to "r255" are accepted, and a repeated key keeps the last colour.
				string lado_ = item[..eq];
				if (lado_ == "c") e.Cabelo = cor;
				else if (lado_ == "p") e.Pele = cor;
				else if (lado_.Length > 1 && lado_[0] == 'r' && int.TryParse(lado_[1..], out int parte) && parte > 0 && parte < 256)
					e.Roupa[parte] = cor;
			}
			return e;
		}

		/// <summary>Copia do que esta nos campos.</summary>
		public Escolha Copia()
		{
			// Roupa gets a new dictionary, so later edits to the copy do not touch this choice.
			var c = new Escolha { Cabelo = Cabelo, Pele = Pele, VisJob = VisJob, VisEstilo = VisEstilo, SemMontaria = SemMontaria };
			foreach (var par in Roupa) c.Roupa[par.Key] = par.Value;
			return c;
		}
	}

	/// <summary>As faixas de cor do corpo, as camadas tingiveis do cabelo e os indices de pele.</summary>
	public sealed class Molde
	{
		/// <summary>
		/// Filled only for the body; head moulds keep this empty.
		/// </summary>
		public Regiao[] Partes = Array.Empty<Regiao>();
		public int[] Tingiveis = Array.Empty<int>();
		public int[] Pele = Array.Empty<int>();
	}

	/// <summary>Uma faixa de cor.</summary>
	public sealed class Regiao
	{
		/// <summary>
		/// First index of the region's first run; it is the key used in Escolha.Roupa.
		/// </summary>
		public int Chave;
		public int[] Idx;
		public string Nome;
		/// <summary>
		/// Colour of the first run's most vivid index, used for naming and merging.
		/// </summary>
		public Godot.Color Ref;
	}
}
