using System;
using Godot;
using EvneVik.Core; using EvneVik.Game; using EvneVik.Resources; using EvneVik.World;

namespace EvneVik.Render;

/// <summary>Falcão (RO classic): acompanha o dono e mergulha no alvo. Com noChao é um
/// warg que anda no chão ao lado do dono, com sombra própria.</summary>
public partial class FalcaoVisual : Node3D
{
	/// <summary>
	/// Origem subtracts this from Y for the bird's resting point.
	/// </summary>
	const float Altura = 5.0f;
	const float AltiChao = 3.2f;
	/// <summary>
	/// Duration of phase 1 (the way out); MsMergulho is the duration of the return in phase 2.
	/// </summary>
	const double MsSubida = 320.0;
	const double MsMergulho = 520.0;

	Entity _dono;
	EntitySprite _sprite;
	Vector3 _pos; // alvo atual
	bool _temPos;
	// 1 = ida até o alvo, 2 = mordida e volta à origem, 0 = voo livre seguindo o dono.
	int _fase;
	double _faseDesde;
	Vector3 _de, _alvo;
	bool _noChao;
	bool _andando;   // warg: ação de andar (1) ou parado (0)
	double _mordendoAte; // segura a ação de mordida até este instante
	MeshInstance3D _sombra;
	ShaderMaterial _sombraMat;

	/// <summary>Cria o visual como irmão do dono (filho do mesmo nó pai).</summary>
	public static FalcaoVisual Criar(Entity dono, bool noChao = false)
	{
		// Without a parent there is nothing to attach to, so callers must handle null.
		if (dono?.GetParent() == null) return null;
		var f = new FalcaoVisual { _dono = dono, _noChao = noChao, Name = noChao ? "Warg" : "Falcao" };
        // As a sibling, Position is set in the same space as the owner's Position.
        dono.GetParent().AddChild(f);
		return f;
	}

	public override void _Ready()
	{
		_sprite = new EntitySprite();
		AddChild(_sprite);
		if (_noChao)
		{
			// Warg: Baby_Warg se Job==4098 e o sprite existir, senão Warg.
			string mob = @"data\sprite\" + Enc.Ko("몬스터") + @"\", monstro = _dono.Job == 4098 && Vfs.Exists(mob + Enc.Ko("베이비워그") + ".spr") ? Enc.Ko("베이비워그") : Enc.Ko("워그");
			_sprite.IsPlayerType = false;
			_sprite.SetPart(SpritePartKind.Body, mob + monstro, null, false, false, false);
			_sprite.SetAction(0);
			return;
		}
		// Sprite do pássaro conforme o Job do dono; sem o .spr no grf, cai no falcão padrão.
		string ef = @"data\sprite\" + Enc.Ko("이팩트") + @"\";
		string baseId = _dono.Job switch
		{
			4012 => Enc.Ko("매2"),
			4056 or 4062 or 4084 or 4085 or 4098 => "owl",
			4257 or 4278 => "windhawk_hawk",
			_ => Enc.Ko("매"),
		};
		string nome = Vfs.Exists(ef + baseId + ".spr") ? baseId : Enc.Ko("매");
		_sprite.SetPart(SpritePartKind.Body, ef + nome, null, false, false, false);
		_sprite.SetAction(0);
	}

	// Ponto de repouso relativo ao dono: ao lado dele no chão (warg) ou deslocado em Altura (falcão).
	Vector3 Origem() => _noChao ? _dono.Position + new Vector3(-1.7f, 0, -1.2f) : _dono.Position + new Vector3(0, -Altura, 0);

	/// <summary>Mergulho: sai da posição atual (ou da origem), vai até o alvo e volta.</summary>
	public void Mergulhar(Godot.Vector3 alvoNoRo)
	{
		// Starting from the current position keeps a dive started mid-flight from jumping.
		_de = _temPos ? _pos : Origem();
		if (_noChao)
		{
			// Para um pouco antes do alvo para morder sem ficar em cima dele.
			Vector3 d = alvoNoRo - _de; d.Y = 0;
			// Stops 0.8 short when more than 1.2 away horizontally. A target 5 units away ends 4.2
			// from the start.
			_alvo = d.Length() > 1.2f ? alvoNoRo - d.Normalized() * 0.8f : alvoNoRo;
			_sprite.SetAction(1, true, true);
			_andando = true;
		}
		else
		{
			_alvo = alvoNoRo + new Vector3(0, -1.2f, 0);
		}
		_fase = 1;
		_faseDesde = Time.GetTicksMsec();
	}

	public override void _Process(double delta)
	{
		if (_dono == null || !GodotObject.IsInstanceValid(_dono) || _dono.IsQueuedForDeletion()) { QueueFree(); return; }

		// Dono mudou de mapa (warp): o visual passa para o nó do mapa atual.
		if (_dono.GetParent() != null && GetParent() != _dono.GetParent()) { Reparent(_dono.GetParent(), false); _temPos = false; }

		Vector3 origem = Origem(), ant;
		if (!_temPos) { _pos = origem; _temPos = true; }
		ant = _pos;

		double agora = Time.GetTicksMsec();
		switch (_fase)
		{
			case 1: // ida até o alvo, acelerando
				float t = (float)Math.Clamp((agora - _faseDesde) / MsSubida, 0, 1);
				_pos = _de.Lerp(_alvo, t * t);
				// Phase 2 starts where phase 1 ended. The warg holds the bite action for 380 ms.
				if (t >= 1) { _fase = 2; _faseDesde = agora; _de = _pos; if (_noChao) { _sprite.SetAction(2, false, true); _mordendoAte = agora + 380; } }
				break;
			case 2: // mordida (warg) e volta à origem, desacelerando
				// Pushing _faseDesde forward means the return timer starts only after the bite
				// ends.
				if (_noChao && agora < _mordendoAte) { _faseDesde = agora; break; }
				float volta = (float)Math.Clamp((agora - _faseDesde) / MsMergulho, 0, 1);
				// Ease-out toward an origin that is recomputed every frame, so the return follows
				// a moving owner.
				_pos = _de.Lerp(origem, 1 - (1 - volta) * (1 - volta));
				if (volta >= 1) _fase = 0;
				break;
			default: // voo livre seguindo o dono
				if (_pos.DistanceTo(origem) > 14) _pos = origem; // longe demais (teleporte): volta direto pro dono
				else _pos = _pos.Lerp(origem, Mathf.Min(1, (float)delta * 3.2f));
				break;
		}
		Position = _pos;

		// Direção do sprite pelo movimento; quase parado = olha como o dono.
		Vector3 d = _pos - ant;
		if (new Vector2(d.X, d.Z).Length() > 0.01f)
		{
			// Small per-axis motion is ignored so jitter doesn't flip the facing.
			int mx = Math.Sign(Math.Abs(d.X) > 0.004f ? d.X : 0), mz = Math.Sign(Math.Abs(d.Z) > 0.004f ? d.Z : 0);
			if (mx != 0 || mz != 0) _sprite.Direction = PathFinder.ActDir(PathFinder.ServerDir(mx, mz));
		}
		else if (_dono.Sprite != null) _sprite.Direction = _dono.Sprite.Direction; // parado = olha como o pai

		// Warg: alterna andar/parado conforme o movimento, exceto durante a mordida.
		if (_noChao)
		{
			bool andando = new Vector2(d.X, d.Z).Length() > 0.012f;
			// Forced false during the bite, so the first moving frame afterwards sets the walk
			// action again.
			if (agora < _mordendoAte) _andando = false;
			else if (andando != _andando) { _andando = andando; _sprite.SetAction(andando ? 1 : 0, true, true); }
		}

		// Câmera, alfa e visibilidade seguem o dono.
		if (_dono.Sprite != null) { _sprite.CameraDirection = _dono.Sprite.CameraDirection; _sprite.Alpha = _dono.Sprite.Alpha; }
		Visible = _dono.Visible;

		if (_noChao) AtualizarSombra();
	}

	/// <summary>Sombra projetada do warg no chão: força 0.8 × alfa do sprite × ciclo de
	/// sombra do mapa.</summary>
	void AtualizarSombra()
	{
		var map = _dono.Mapa;
		if (map == null || _sprite.SombraTex == null || !GraphicsSettings.SombraDesenhada)
		{
			if (_sombra != null) _sombra.Visible = false;
			return;
		}
		if (_sombra == null)
		{
			_sombraMat = new ShaderMaterial { Shader = GD.Load<Shader>("res://shaders/shadow_sprite.gdshader") };
			_sombra = new MeshInstance3D { Mesh = new PlaneMesh { Size = new Vector2(2f, 2f) }, MaterialOverride = _sombraMat, CastShadow = GeometryInstance3D.ShadowCastingSetting.Off, Layers = 2u, Name = "GroundShadow" };
			AddChild(_sombra);
		}
		// With alpha 1 and a cycle strength of 0.5, the shadow strength is 0.4.
		float forca = 0.8f * Mathf.Clamp(_sprite.Alpha, 0f, 1f) * map.ForcaSombraCiclo;
		_sombra.Visible = forca > 0.001f;
		_sombraMat.SetShaderParameter(SN.De("tex"), _sprite.SombraTex);
		_sombraMat.SetShaderParameter(SN.De("size_px"), _sprite.SombraTam);
		_sombraMat.SetShaderParameter(SN.De("offset_px"), _sprite.SombraPos);
		_sombraMat.SetShaderParameter(SN.De("dir_chao"), map.DirSombra);
		_sombraMat.SetShaderParameter(SN.De("comprimento"), map.ComprimentoSombra);
		_sombraMat.SetShaderParameter(SN.De("forca"), forca);
	}
}
