/*
 * Loads the enchantment table lazily from two Godot resource JSON files and serves it by group id.
 * Do runs Carregar on first use; Carregar fills the shared static grupos dictionary with each
 * group's slots, draw tables, perfect items, upgrades and costs, then attaches per-group limits
 * from a second file. Grupo.Cabe uses those limits to decide whether one more enchantment fits an
 * item's current cards.
 */
namespace EvneVik.UI;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Godot;
using EvneVik.Core;

/*
 * Tabela de encantamentos, lida de res://data/encantamentos.json.
 */
public static class Encantamentos
{
	// preço base + materiais (id, quantidade).
	public sealed class Custo
	{
		/// <summary>
		/// Zero when the JSON cost has no preco.
		/// </summary>
		public long Preco;
		/// <summary>
		/// Each pair is read from a two-element JSON array [id, quantity]; empty when materiais is
		/// absent.
		/// </summary>
		public List<(int Id, int Qtd)> Materiais = new();
	}

	public sealed class Perfeito
	{
		public int Item;
		public Custo Custo = new();
	}

	// `de`/`para` são os itens.
	public sealed class Melhoria
	{
		public int De;
		public int Para;
		public Custo Custo = new();
	}

	// `chance` em /100000.
	public sealed class Slot
	{
		public Custo Custo = new();
		/// <summary>
		/// The default 100_000 is the whole scale, but Carregar sets it from the required chance
		/// field of every slot it reads.
		/// </summary>
		public int Chance = 100_000;
		// cópias → peças do sorteio, peso e encanto de cada uma.
		public Dictionary<int, List<(int Peso, int Encanto)>> Sorteio = new();
		public List<Perfeito> Perfeitos = new();
		public List<Melhoria> Melhorias = new();
	}

	public sealed class Grupo
	{
		public int Refino;
		public int Grau;
		public HashSet<int> Alvos = new();
		/// <summary>
		/// Used by Cabe as indices into cartas; entries at or past cartas.Length are ignored there.
		/// </summary>
		public List<int> Ordem = new();
		// alvo → slot; reset custa à parte.
		public Dictionary<int, Slot> Slots = new();
		public Custo Reset;
		/// <summary>
		/// Stays zero, with Reset null, unless the group's reset is a JSON object.
		/// </summary>
		public int ChanceReset;

		// `limites` — quantas vezes cada encanto pode aparecer; os
		// `fantasticos` só até `maxFantasticos` por item.
		// null quando não há limites para o grupo — aí tudo cabe.
		public Dictionary<int, int> Limites;
		public HashSet<int> Fantasticos = new();
		public int MaxFantasticos = 2;

		// há alguma cópia sorteável?
		public bool TemSorteio => Slots.Values.Any(s => s.Sorteio.Values.Any(l => l.Count > 0));

		// cabe `encanto`, com as `cartas` já encantadas?
		public bool Cabe(int[] cartas, int encanto)
		{
			if (Limites == null) return true;
			// An encanto missing from Limites may appear once. With Ordem [0, 1] and cartas [5,
			// 9], 5 already counts 1 >= 1, so a second 5 is refused.
			if (Ordem.Count(c => c < cartas.Length && cartas[c] == encanto) >= Limites.GetValueOrDefault(encanto, 1))
				return false;
			// Fantastic enchantments also share one cap: with MaxFantasticos 2 and two fantastic
			// cards already in Ordem positions, any further fantastic one is refused even if its
			// own limit allows it.
			return !Fantasticos.Contains(encanto)
				|| Ordem.Count(c => c < cartas.Length && Fantasticos.Contains(cartas[c])) < MaxFantasticos;
		}
	}

	// a tabela, carregada uma vez.
	static Dictionary<long, Grupo> grupos;

	/// <summary>
	/// Returns null for an unknown id, which includes every id when the table file was missing or
	/// failed to parse early.
	/// </summary>
	public static Grupo Do(long id) { Carregar(); return grupos.GetValueOrDefault(id); }

	static Custo ParseCusto(JsonElement l) => new()
	{
		Preco = l.TryGetProperty("preco", out var p) ? p.GetInt64() : 0,
		Materiais = l.TryGetProperty("materiais", out var m)
			? m.EnumerateArray().Select(e => (e[0].GetInt32(), e[1].GetInt32())).ToList() : new(),
	};

	static void Carregar()
	{
		// grupos is assigned before reading, so a missing or malformed file is not retried and
		// later calls see whatever was loaded.
		if (grupos != null) return;
		grupos = new();
		const string caminho = "res://data/encantamentos.json";
		// Returning here also skips the limits file, so every group keeps Limites null.
		if (!FileAccess.FileExists(caminho)) { Log.Warn("Tabela de encantamentos nao encontrada: " + caminho); return; }
		try
		{
			using var doc = JsonDocument.Parse(FileAccess.GetFileAsString(caminho));
			foreach (var par in doc.RootElement.EnumerateObject())
			{
				var v = par.Value;
				var g = new Grupo
				{
					Refino = v.GetProperty("refino").GetInt32(),
					Grau = v.GetProperty("grau").GetInt32(),
				};
				foreach (var a in v.GetProperty("alvos").EnumerateArray()) g.Alvos.Add(a.GetInt32());
				foreach (var e in v.GetProperty("ordem").EnumerateArray()) g.Ordem.Add(e.GetInt32());
				if (v.TryGetProperty("reset", out var r) && r.ValueKind == JsonValueKind.Object)
				{
					g.Reset = ParseCusto(r);
					g.ChanceReset = r.GetProperty("chance").GetInt32();
				}
				foreach (var s in v.GetProperty("slots").EnumerateObject())
				{
					var o = s.Value;
					var slot = new Slot { Custo = ParseCusto(o), Chance = o.GetProperty("chance").GetInt32() };
					foreach (var sorteio in o.GetProperty("sorteio").EnumerateObject())
					{
						var lista = new List<(int, int)>();
						foreach (var p in sorteio.Value.EnumerateArray()) lista.Add((p[0].GetInt32(), p[1].GetInt32()));
						// Draw keys are JSON property names parsed as ints; a repeated key
						// replaces the earlier list.
						slot.Sorteio[int.Parse(sorteio.Name)] = lista;
					}
					foreach (var p in o.GetProperty("perfeitos").EnumerateArray())
						slot.Perfeitos.Add(new Perfeito { Item = p.GetProperty("item").GetInt32(), Custo = ParseCusto(p) });
					foreach (var m in o.GetProperty("melhorias").EnumerateArray())
						slot.Melhorias.Add(new Melhoria
						{
							De = m.GetProperty("de").GetInt32(), Para = m.GetProperty("para").GetInt32(),
							Custo = ParseCusto(m),
						});
					g.Slots[int.Parse(s.Name)] = slot;
				}
				// A repeated group id overwrites the earlier group.
				grupos[long.Parse(par.Name)] = g;
			}
		}
		catch (System.Exception ex) { Log.Warn("encantamentos.json: " + ex.Message); }

		// os limites por grupo; ausente: Limites fica null e tudo cabe.
		const string limitesPath = "res://data/encantamentos_limites.json";
		// A parse failure above is only logged; limits are still applied to the groups read before
		// it.
		if (!FileAccess.FileExists(limitesPath)) return;
		try
		{
			using var doc = JsonDocument.Parse(FileAccess.GetFileAsString(limitesPath));
			foreach (var par in doc.RootElement.EnumerateObject())
			{
				// Limits for ids not in the main table are skipped.
				if (!grupos.TryGetValue(long.Parse(par.Name), out var g)) continue;
				// Once created, the group is limited even if limites is empty: every encanto then
				// defaults to one occurrence in Cabe.
				g.Limites = new();
				foreach (var l in par.Value.GetProperty("limites").EnumerateObject())
					g.Limites[int.Parse(l.Name)] = l.Value.GetInt32();
				foreach (var e in par.Value.GetProperty("fantasticos").EnumerateArray())
					g.Fantasticos.Add(e.GetInt32());
				// Replaces the default of 2 for this group.
				g.MaxFantasticos = par.Value.GetProperty("maxFantasticos").GetInt32();
			}
		}
		catch (System.Exception ex) { Log.Warn("encantamentos_limites.json: " + ex.Message); }
	}
}
