using System.Collections.Generic;
using Godot;
using EvneVik.Core;
using EvneVik.Formats;
using EvneVik.World;

namespace EvneVik.Effects;

/// <summary>
/// Os efeitos permanentes e os sons fixos de um mapa, lidos do .rsw. Os efeitos perto do
/// jogador são ligados (os fixos ficam vivos enquanto ele está perto, os demais são soltos
/// de tempos em tempos) e os sons ambiente tocam em ciclos quando ele chega na área.
/// </summary>
public partial class MapaVivo : Node
{
	private sealed class Efeito
	{
		public EffPos Pos;
		public float[] Params;
		public string Nome;
		public string Tag;
		public double Intervalo;
		public double Quando;
		public bool Fixo;
		public bool Vivo;
	}

	private sealed class Som
	{
		public Vector2 PosNoChao;
		public Vector3 Pos;
		public string Arquivo;
		public float Volume;
		public float Alcance;
		public float RaioMax;     // raio da área do som, em células
		public double Intervalo;
		public double Proximo;
	}

	private const float Raio = 26f;
	private const float Alvo = 15f;       // distância máxima da área do som para tocar
	private const double Estado = 24;     // ms por unidade de delay do .rsw
	private double _relogio;
	private int _avisos;
	private int _geracao;
	private readonly List<Efeito> _efeitos = new();
	private readonly List<Som> _sons = new();

	public void Montar(Rsw rsw, Gnd gnd)
	{
		Limpar();
		if (rsw == null || gnd == null)
			return;
		_geracao++;
		foreach (var fx in rsw.Effects)
		{
			// Effect 47 is looked up by its own name, the rest by their number; ids with no
			// definition are skipped.
			string nome = fx.Id == 47 ? "mapa_tocha" : fx.Id.ToString();
			var defs = EffectDb.Get(nome);
			if (defs == null || defs.Count == 0)
				continue;
			// Moves .rsw coordinates into map space: offset by the ground width and height, minus
			// half a cell, with the .rsw Y negated into Z.
			var pos = new EffPos(fx.Position.X + gnd.Width - 0.5f,
				fx.Position.Z + gnd.Height - 0.5f, -fx.Position.Y);
			double d = fx.Delay / 10.0;
			// Fixed effects are spawned once as persistent and kept while the player is near; the
			// rest are released on a timer.
			bool fixo = d >= 999999 || Pontual(defs) || Cascata(defs);
			// Release spacing is delay/10 times 24 ms, never below one replication cycle: delay
			// 5000 gives 500 * 24 = 12000 ms.
			double iv = System.Math.Max(d * Estado, ReplicaMs(defs));
			// o espaçamento das soltadas deste efeito varia um pouco, como no original
			if (fx.Id == 45)
				iv *= 0.95 + System.Random.Shared.NextDouble() * 0.1;
			// Intervals below 400 ms are raised to 400, and the first release falls at a random
			// point within min(iv, 3000) ms.
			_efeitos.Add(new Efeito
			{
				Pos = pos,
				Params = fx.Params,
				Nome = nome,
				Fixo = fixo,
				Intervalo = System.Math.Max(400, iv),
				Tag = $"mapavivo:{_geracao}:{_efeitos.Count}",
				Quando = System.Random.Shared.NextDouble() * System.Math.Min(iv, 3000)   // escalonado
			});
		}
		foreach (var s in rsw.Sounds)
		{
			// Sounds with no file or zero width are skipped.
			if (string.IsNullOrEmpty(s.File) || s.Width == 0)
				continue;
			// The .wav extension is dropped because PlayAt appends it.
			string arquivo = s.File.EndsWith(".wav", System.StringComparison.OrdinalIgnoreCase)
				? s.File[..^4] : s.File;
			var a = new Vector2(s.Position.X + gnd.Width, s.Position.Z + gnd.Height);
			// Range and area are scaled by 0.2: width 30 and height 40 give a diagonal of 50 and
			// RaioMax 10. Proximo at -1e9 lets the first check pass at once.
			_sons.Add(new Som
			{
				PosNoChao = a,
				Pos = new Vector3(a.X, s.Position.Y, a.Y),
				Arquivo = arquivo,
				Volume = Mathf.Clamp(s.Volume, 0, 1),
				Alcance = s.Range * 0.2f,
				RaioMax = Mathf.Sqrt(s.Width * s.Width + s.Height * s.Height) * 0.2f,
				// ciclo em segundos; 4 s quando o mapa não diz
				Intervalo = (s.Cycle > 0 ? s.Cycle : 4f) * 1000f,
				Proximo = -1e9
			});
		}
		Log.Info($"  mapa vivo: {_efeitos.Count} efeitos e {_sons.Count} sons fixos");
		if (Log.Diag)
			foreach (var e in _efeitos.GetRange(0, System.Math.Min(5, _efeitos.Count)))
				Log.Info($"[diag] efeito do mapa {e.Nome} em ({e.Pos.X:0.0},{e.Pos.Y:0.0},{e.Pos.Z:0.0}) a cada {e.Intervalo:0} ms fixo={e.Fixo}");
	}

	public void Limpar()
	{
		var em = EffectManager.Instance;
		if (em != null && GodotObject.IsInstanceValid(em))
			foreach (var e in _efeitos)
				if (e.Vivo)
					em.RemoveTag(e.Tag);
		_efeitos.Clear();
		_sons.Clear();
	}

	/// <summary>Efeitos que se repetem sozinhos, sem duplicar: basta ligá-los uma vez.</summary>
	private static bool Pontual(List<EffectDef> defs)
	{
		foreach (var d in defs)
			if (!d.Truthy("repeat") || d.N("duplicate", 1) > 1)
				return false;
		return true;
	}

	private static bool Cascata(List<EffectDef> defs)
	{
		foreach (var d in defs)
			if (d.Type != "WATERFALL")
				return false;
		// An empty list does not count as a waterfall.
		return defs.Count > 0;
	}

	private static double ReplicaMs(List<EffectDef> defs)
	{
		double iv = 0;
		foreach (var d in defs)
		{
			double n = System.Math.Max(1, d.N("duplicate", 1));
			double between = d.Has("timeBetweenDupli") ? d.N("timeBetweenDupli") : 200;
			// Takes the longest cycle among parts: copies times spacing (200 ms by default), or
			// the duration when not duplicated; 3 copies at 200 give 600.
			iv = System.Math.Max(iv, n > 1 ? n * between : d.N("duration"));
		}
		return iv;
	}

	/// <param name="raiz">O nó onde os sons são tocados; sem ele os sons não tocam.</param>
	public void Atualizar(double delta, Vector2 jogador, Node3D raiz)
	{
		// The clock advances even when the manager is missing, so schedules keep time.
		_relogio += delta * 1000;
		var em = EffectManager.Instance;
		if (em == null || !GodotObject.IsInstanceValid(em))
			return;
		foreach (var e in _efeitos)
		{
			bool perto = Mathf.Abs(e.Pos.X - jogador.X) < Raio && Mathf.Abs(e.Pos.Y - jogador.Y) < Raio;
			if (e.Fixo)
			{
				if (perto && !e.Vivo && Log.Diag && _avisos++ < 3)
					Log.Info($"[diag] ligando efeito do mapa {e.Nome} em ({e.Pos.X:0},{e.Pos.Y:0}); jogador em {jogador}");
				if (perto && !e.Vivo)
				{
					em.Spawn(e.Nome, new EffectContext { Position = e.Pos, Persistent = true, Tag = e.Tag, Silent = true, Params = e.Params });
					e.Vivo = true;
				}
				else if (!perto && e.Vivo && (Mathf.Abs(e.Pos.X - jogador.X) > Raio + 6 || Mathf.Abs(e.Pos.Y - jogador.Y) > Raio + 6))
				{
					em.RemoveTag(e.Tag);   // longe demais
					e.Vivo = false;
				}
				continue;
			}
			if (!perto || _relogio < e.Quando)
				continue;
			e.Quando = _relogio + e.Intervalo;
			em.Spawn(e.Nome, new EffectContext { Position = e.Pos, Tag = e.Tag, Silent = true, Params = e.Params });
			e.Vivo = true;
		}

		if (!GraphicsSettings.PassosSom || raiz == null)
			return;   // a opção religa tudo na hora, os sons se reativam na próxima passada

		int disparados = 0;
		foreach (var s in _sons)
		{
			if (_relogio - s.Proximo < s.Intervalo)
				continue;
			// Distance to the edge of the sound's area: centre distance minus half the diagonal
			// and the range.
			double distancia = s.PosNoChao.DistanceTo(jogador) - s.RaioMax * 0.5f - s.Alcance;   // distância até a área do som
			if (distancia > Alvo)
				continue;
			// Proximo is set even for sounds past the fourth this pass, so a skipped sound waits a
			// full cycle.
			s.Proximo = _relogio;
			// no máximo quatro sons por passada
			if (disparados++ < 4)
				SoundManager.PlayAt(s.Arquivo, s.Pos, raiz, s.Volume, Mathf.Max(20f, s.Alcance * 1.5f));
		}
	}
}
