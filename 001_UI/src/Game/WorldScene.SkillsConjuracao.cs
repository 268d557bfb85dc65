/*
 * Handles skill aiming clicks and the server's skill packets for the world scene. A click while a
 * skill waits for a target picks either an entity or a map cell. It then sends a targeted or
 * ground-use packet, or, when the target is out of range, stores walk-to-target state. Server
 * packets for skill failure, cast start, skill damage and ground use become chat messages, facing
 * changes, poses and timed effects through `_efeitos`, plus area effects kept in `efeitosDeArea`.
 * Several dictionaries keyed by entity id, or by caster and skill, keep timestamps that suppress
 * repeated poses and effects within short windows. It also opens the cart model chooser.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Godot;
using EvneVik.Core;
using EvneVik.Data;
using EvneVik.Effects;
using EvneVik.Net;
using EvneVik.UI;
using EvneVik.World;

namespace EvneVik.Game;

/// <summary>Cena 3D do mundo: mapa estilo RO, personagem, HUD flutuante e chat.</summary>
public partial class WorldScene : Node
{
	// Clique do mouse enquanto uma skill espera alvo: roda troca o nivel, direito cancela,
	// esquerdo escolhe o alvo ou a celula.
	private bool CliqueComSkillAtiva(InputEventMouseButton ev)
	{
		// A zero `skillEmMira` means no skill is waiting for a target, so the click is left to the
		// caller's normal handling.
		if (skillEmMira == 0) return false;

		if (ev.ButtonIndex is MouseButton.WheelUp or MouseButton.WheelDown)
		{
			// Wheel releases are consumed without touching the level, so only the press steps it.
			if (!ev.Pressed) return true;
			// The upper bound is the learned level, at least 1. If the skill is missing from
			// `SkillBook`, the current level is the cap and the wheel can only lower it. Example:
			// learned 5, current 5, WheelUp gives Clamp(6,1,5)=5, so nothing changes.
			int maximo = SkillBook.Skills.TryGetValue(skillEmMira, out var sk) ? Math.Max(1, sk.Level) : nivelEmMira;
			int novo = Math.Clamp(nivelEmMira + (ev.ButtonIndex == MouseButton.WheelUp ? 1 : -1), 1, maximo);
			if (novo != nivelEmMira)
			{
				nivelEmMira = novo;
				// Ground and trap skills prompt for a location, every other target type for a
				// target.
				string target = Core.Lang.T(tipoDeAlvoEmMira.HasFlag(SkillTarget.Ground) || tipoDeAlvoEmMira.HasFlag(SkillTarget.Trap)
					? "o local" : "o alvo");
				skillLabel!.Text = Core.Lang.F("{0} Nv.{1} - escolha {2} (botao direito cancela)",
					new object?[] { EvneVik.Data.SkillDb.Name(skillEmMira, sk?.Aegis), novo, target });
			}
			return true;
		}

		if (ev.ButtonIndex == MouseButton.Right)
		{
			CancelarMira();
			return true;
		}
		// Buttons other than wheel, right and left return false so the caller still sees them.
		if (ev.ButtonIndex != MouseButton.Left) return false;

		if (!(tipoDeAlvoEmMira.HasFlag(SkillTarget.Ground) || tipoDeAlvoEmMira.HasFlag(SkillTarget.Trap)))
		{
			Entity? alvo = EntidadeEm(ev.Position);
			// For support skills, a miss or a non-player hit retries with the player-only picker,
			// keeping the first hit if that finds nobody. Only when still empty is the own
			// character tested.
			if (tipoDeAlvoEmMira.HasFlag(SkillTarget.Support) && (alvo == null || alvo.Kind != EntityKind.Player))
				alvo = JogadorSobOMouse(ev.Position) ?? alvo;
			if (alvo == null && tipoDeAlvoEmMira.HasFlag(SkillTarget.Support))
				alvo = ProprioSobOMouse(ev.Position);
			// With no target the error goes to chat and the aim is dropped, and the click is still
			// consumed.
			if (alvo == null)
			{
				_hud!.AddChat(Core.Lang.F("{0}: esta habilidade precisa de um alvo.", new object?[] { EvneVik.Data.SkillDb.Name(skillEmMira, null) }),
					new Color(1f, 0.75f, 0.45f), ChatKind.System);
				CancelarMira();
				return true;
			}
			UsarSkillNoAlvo(skillEmMira, nivelEmMira, alvo.Id);
		}
		else
		{
			Camera3D cam = _camera!.Camera;
			// A click that misses the map returns before `CancelarMira`, so the aim stays active
			// for another click.
			if (!_mapa!.PickCell(cam.ProjectRayOrigin(ev.Position), cam.ProjectRayNormal(ev.Position), out var celula))
				return true;
			if (skillEmMira == 125 || skillEmMira == 220)
			{
				// Grafite e caixa falante pedem o texto antes de ir para o servidor.
				int skill = skillEmMira;
				int nivel = nivelEmMira;
				TextPrompt.Ask(Core.Lang.T(skill == 220 ? "Grafite" : "Caixa Falante"), Core.Lang.T("O que escrever?"), "",
					texto => EscreverTextoNoChao(skill, nivel, celula, texto), 20);
			}
			else
			{
				// Turns the character toward the clicked cell locally before sending. A click on
				// its own cell leaves the direction as is.
				int difX = celula.X - Mathf.RoundToInt(_jogador!.CellX);
				int difY = celula.Y - Mathf.RoundToInt(_jogador.CellY);
				if (difX != 0 || difY != 0)
					_jogador.ServerDir = PathFinder.ServerDir(difX, difY);
				// Remembered per skill so `InicioDeConjuracao` can size the ground area marker of
				// the player's own cast.
				nivelUsadoNoChao[skillEmMira] = nivelEmMira;
				msDoUltimoUsoDeSkill = Time.GetTicksMsec();
				// Fields after the packet id are level, skill id, cell X and cell Y as 16-bit
				// values, in that order.
				GameClient.Instance.Map.Send(new PacketWriter(870, 10).U16(nivelEmMira).U16(skillEmMira).U16(celula.X).U16(celula.Y), false);
			}
			MarcarCelulaDaHabilidade(celula);
		}
		// Reached after both a target use and a cell use, so the aim ends once the click has been
		// acted on.
		CancelarMira();
		return true;
	}

	// Outro jogador sob o mouse (skills de suporte); o mais perto da camera ganha.
	private Entity? JogadorSobOMouse(Vector2 mouse)
	{
		Camera3D cam = _camera!.Camera;
		Entity? melhor = null;
		float menor = float.MaxValue;
		foreach (Entity e in _entidades.Values)
		{
			// Entities behind the camera are skipped before their screen box is tested.
			if (e == _jogador || e.Kind != EntityKind.Player || e.Sprite == null || !e.Visible || cam.IsPositionBehind(e.GlobalPosition))
				continue;
			if (!CaixaDaEntidadeNaTela(e, cam).HasPoint(mouse))
				continue;
			// When boxes overlap the player nearest the camera wins; on equal distance the first
			// one found stays.
			float dist = cam.GlobalPosition.DistanceTo(e.GlobalPosition);
			if (dist < menor)
			{
				menor = dist;
				melhor = e;
			}
		}
		return melhor;
	}

	// O proprio personagem sob o mouse, com uma margem que acompanha o zoom.
	private Entity? ProprioSobOMouse(Vector2 mouse)
	{
		Camera3D cam = _camera!.Camera;
		// The margin scales inversely with camera distance: at 60 it is 14 px, at 30 it is 28 px,
		// and distances under 10 count as 10, giving at most 84 px.
		float escala = 60f / Mathf.Max(10f, _camera.Distance);
		Rect2 caixa = CaixaDaEntidadeNaTela(_jogador, cam).Grow(14f * escala);
		return caixa.HasPoint(mouse) ? _jogador : null;
	}

	// Fora do alcance: anda ate o alvo antes de usar; senao manda o uso direto.
	private void UsarSkillNoAlvo(int skill, int nivel, uint alvoId)
	{
		// Set before the range check so both the walk path and the direct send record the use.
		ultimaSkillUsada = skill;
		msDoUltimoUsoDeSkill = Time.GetTicksMsec();
		int alcance = EvneVik.Data.SkillDb.Range(skill, nivel);
		// A range of zero or less, a self-target or an id missing from `_entidades` skips the
		// distance check and sends at once.
		if (alcance > 0 && _jogador != null && alvoId != _jogador.Id && _entidades.TryGetValue(alvoId, out var alvo))
		{
			// Distance is the larger axis gap on rounded cells. Example: player (10,10), target
			// (14,12) gives max(4,2)=4, so with range 3 it walks.
			int distX = Mathf.Abs(Mathf.RoundToInt(alvo.CellX) - Mathf.RoundToInt(_jogador.CellX));
			int distY = Mathf.Abs(Mathf.RoundToInt(alvo.CellY) - Mathf.RoundToInt(_jogador.CellY));
			if (Math.Max(distX, distY) > alcance)
			{
				PararCaminharSozinho();
				// The walk state reuses the `_cast` fields: `_castTotal` holds the range and
				// `_castStep` the skill id, while `nivelDaSkillAoChegar` keeps the level.
				// `idDoAlvoEscolhido` is set only when the target is a monster.
				_actorId = alvoId;
				idDoAlvoEscolhido = alvo.Kind == EntityKind.Monster ? alvoId : 0;
				_castTotal = alcance;
				_castStep = skill;
				nivelDaSkillAoChegar = nivel;
				_castStart = 0d;
				_castTick = 12d;
				_lastCastCell = new Vector2I(-1, -1);
				return;
			}
		}
		// Direct use sends level and skill as 16-bit values, then the 32-bit target id.
		GameClient.Instance.Map.Send(new PacketWriter(1080, 10).U16(nivel).U16(skill).U32(alvoId), false);
	}

	// O rotulo da skill em uso segue o mouse.
	private void PosicionarRotuloDaSkill()
	{
		if (!skillLabel!.Visible) return;
		// The offset keeps the label beside the cursor instead of under it.
		skillLabel.Position = GetViewport().GetMousePosition() + new Vector2(18f, 14f);
	}

	// Falha ao usar skill: explica o motivo no chat.
	private void FalhaDeSkill(Packet p)
	{
		// Skill id is read at byte 2 and the reason at byte 13. Packets with a non-zero byte 12
		// are ignored, and so is everything while `SemFalhaDeSkill` is set.
		int skill = BitConverter.ToUInt16(p.Data, 2);
		int motivo = p.Data[13];
		if (p.Data[12] != 0) return;
		if (SemFalhaDeSkill) return;

		// For skill 1, reason 83 gets its own message and any other non-zero reason is silent;
		// only reason 0 continues below.
		if (skill == 1 && motivo == 83)
		{
			_hud!.AddChat(Core.Lang.T("Aqui nao da: ha um NPC perto demais. Afaste-se alguns passos para abrir sala de chat ou loja."),
				new Color(1f, 0.6f, 0.4f), ChatKind.System);
			return;
		}
		if (skill == 1 && motivo != 0) return;

		if (skill == 1)
		{
			// A 32-bit value at byte 4 selects which action was refused.
			int acao = BitConverter.ToInt32(p.Data, 4);
			// An emote refusal is hidden when skill 1 is at level 2 or more, or skill 5018 is at
			// level 1 or more.
			if (acao == 1 && (SkillBook.Skills.TryGetValue(1, out var basicas) && basicas.Level >= 2
				|| SkillBook.Skills.TryGetValue(5018, out var outra) && outra.Level >= 1))
				return;
			string oQue = acao switch
			{
				0 => "trocar itens (nivel 1)",
				1 => "usar emotes (nivel 2)",
				2 => "sentar (nivel 3)",
				3 => "criar sala de chat (nivel 4)",
				4 => "criar ou entrar em grupo (nivel 5 a 7)",
				5 => "gritar no chat",
				_ => "essa acao",
			};
			_hud!.AddChat(Core.Lang.F("Aprenda Habilidades Basicas para {0}.", new object?[] { Core.Lang.T(oQue) }),
				new Color(1f, 0.6f, 0.4f), ChatKind.System);
			return;
		}

		// Reasons 0 to 9 have their own text and any other value gets the generic one.
		string texto = motivo switch
		{
			0 => "Nivel de habilidade insuficiente.",
			1 => "SP insuficiente.",
			2 => "HP insuficiente.",
			3 => "Faltam itens necessarios.",
			4 => "Aguarde para usar novamente.",
			5 => "Zeny insuficiente.",
			6 => "Nao pode ser usada com esta arma.",
			7 => "Precisa de Gema Vermelha.",
			8 => "Precisa de Gema Azul.",
			9 => "Voce esta carregando peso demais.",
			_ => "Falha ao usar a habilidade.",
		};
		_hud!.AddChat(Core.Lang.F("{0}: {1}", new object?[] { EvneVik.Data.SkillDb.Name(skill, null), Core.Lang.T(texto) }),
			new Color(1f, 0.45f, 0.45f), ChatKind.System);
		// Every failure that reaches here also stops the hotbar's cast display.
		HotBar.Atual?.PararConjuracao();
	}

	// Inicio de conjuracao: vira para o alvo, efeitos de cast, area no chao e barra de cast.
	private void InicioDeConjuracao(Packet p)
	{
		// Offsets: caster id 2, target id 6, cell X 10, cell Y 12, skill 14, element 16, cast time
		// in ms 20.
		uint origemId = BitConverter.ToUInt32(p.Data, 2);
		uint alvoId = BitConverter.ToUInt32(p.Data, 6);
		int skill = BitConverter.ToUInt16(p.Data, 14);
		uint tempo = BitConverter.ToUInt32(p.Data, 20);
		if (!_entidades.TryGetValue(origemId, out var origem)) return;

		// The caster turns only when the target is known and is not the caster itself.
		if (_entidades.TryGetValue(alvoId, out var alvo) && alvo != origem)
			origem.ServerDir = PathFinder.ServerDir(Mathf.RoundToInt(alvo.CellX - origem.CellX), Mathf.RoundToInt(alvo.CellY - origem.CellY));

		uint elemento = BitConverter.ToUInt32(p.Data, 16);
		// Reset to 0 for cast effects; `GolpeDeSkill` and `UsoDeSkillNoChao` set it from their
		// packets.
		if (_efeitos != null) _efeitos.NivelDaSkill = 0;
		if (tempo > 0 && _efeitos != null)
			_efeitos.ConjurouAte[(origem.Id, skill)] = EffectManager.Now + tempo + 2500d;
		// Instant casts still show begin effects, for 400 ms here and 1000 ms for the ground
		// effect.
		_efeitos?.SkillEffects("beginCastEffectId", skill, origem, alvo, null, 0d, tempo > 0 ? tempo : 400d, null, true);

		int x = BitConverter.ToInt16(p.Data, 10);
		int y = BitConverter.ToInt16(p.Data, 12);
		// Non-positive coordinates mean there is no ground cell. The map height is negated for the
		// effect position.
		EffPos? chao = x <= 0 || y <= 0 || _mapa == null
			? null
			: new EffPos(x, y, -_mapa.HeightAt(x + 0.5f, y + 0.5f));
		// Without a ground cell the ground effect attaches to the target when it is known, else to
		// the caster.
		_efeitos?.SkillEffects("beginCastGroundEffectId", skill, chao == null && alvo != null ? alvo : origem, origem, chao, 0d,
			tempo > 0 ? tempo : 1000u, null, false);

		if (chao.HasValue && tempo > 0)
		{
			// The level is known only for the player's own ground casts; others use 0.
			// `SkillDb.Scale` is tried first, then `EffectDb.CastSize`, and a size of 0 shows no
			// area marker.
			int nivel = origem == _jogador && nivelUsadoNoChao.TryGetValue(skill, out int nv) ? nv : 0;
			int tamanho = EvneVik.Data.SkillDb.Scale(skill, nivel);
			if (tamanho <= 0)
				tamanho = EffectDb.CastSize(skill, nivel);
			if (tamanho > 0)
				_efeitos?.AlvoNoChao(chao.Value, tamanho, tempo);
		}

		if (tempo > 0)
		{
			// Player-like casters play action 12 for the cast length and others action 0;
			// `StartCast` takes seconds.
			origem.PlayAction(origem.IsPlayerLike ? 12 : 0, tempo);
			origem.StartCast(tempo / 1000f);
			if (origem == _jogador)
				HotBar.Atual?.Conjurar(skill, tempo / 1000f);
			SkillEffectDef? def = EffectDb.Skill(skill);
			if (def == null || !def.Flag("hideCastAura"))
			{
				string? aura = null;
				// The last id listed in `castAuraEffectId` wins. With none, the aura is chosen by
				// the element value from the packet.
				foreach (string id in def?.Ids("castAuraEffectId") ?? Array.Empty<string>())
					aura = id;
				// Aura padrao pelo elemento da conjuracao.
				string? padrao = aura != null ? null : elemento switch
				{
					1u => "EF_BEGINSPELL2",
					2u => "EF_BEGINSPELL5",
					3u => "EF_BEGINSPELL3",
					4u => "EF_BEGINSPELL4",
					5u => "EF_BEGINSPELL7",
					6u or 8u => "EF_BEGINSPELL6",
					7u or 9u => "EF_DARKCASTING",
					_ => "EF_BEGINSPELL",
				};
				// `padrao` is non-null whenever `aura` is null, which the null-forgiving operator
				// relies on.
				_efeitos?.Spawn(aura ?? EffectDb.Const(padrao!), new EffectContext { Owner = origem, DurationMs = tempo });
			}
		}
		GritouSkill(origem, skill);
	}

	// Efeito de rosto em quatro direcoes (DamageEffectpos.lua), virado para a celula do alvo.
	private void EfeitoDeRostoDirecional(Entity? quem, float x, float y, int skill)
	{
		if (_efeitos == null || quem == null || !efeitoDeRostoPorSkill.TryGetValue(skill, out int efeitoBase)) return;
		double agora = EffectManager.Now;
		// At most one face effect per entity every 700 ms.
		if (ultimoEfeitoDeRosto.TryGetValue(quem.Id, out double ultimo) && agora - ultimo < 700d) return;
		float difX = x - quem.CellX;
		float difY = y - quem.CellY;
		if (Mathf.Abs(difX) < 0.01f && Mathf.Abs(difY) < 0.01f) return;
		ultimoEfeitoDeRosto[quem.Id] = agora;
		// Picks the side from the cell offset. Example: difY=-1 gives 0° and side 1, difX=1 gives
		// 90° and side 0, difY=1 gives 180° and side 3, difX=-1 gives 270° and side 2. The spawned
		// effect id is base plus side.
		float angulo = Mathf.PosMod(Mathf.RadToDeg(Mathf.Atan2(difX, -difY)), 360f);
		int lado = angulo < 90f ? 1 : angulo < 180f ? 0 : angulo < 270f ? 3 : 2;
		_efeitos.Spawn((efeitoBase + lado).ToString(), new EffectContext { Owner = quem });
	}

	// Stun (2005): olhos de atordoado, espelhados conforme a diagonal na tela.
	private void EfeitoDeAtordoamento(Entity? quem, Entity? outro, int skill)
	{
		if (_efeitos == null || quem == null || skill != 2005) return;
		double agora = EffectManager.Now;
		// Same 700 ms throttle, kept in its own dictionary.
		if (ultimoAtordoamento.TryGetValue(quem.Id, out double ultimo) && agora - ultimo < 700d) return;
		ultimoAtordoamento[quem.Id] = agora;
		bool diagonal = true;
		Camera3D? cam = GetViewport()?.GetCamera3D();
		if (cam != null && outro != null && outro != quem)
		{
			Vector2 pQuem = cam.UnprojectPosition(quem.GlobalPosition);
			Vector2 pOutro = cam.UnprojectPosition(outro.GlobalPosition);
			// Screen Y grows downward, so a non-positive product means the other entity is
			// up-right or down-left of `quem`. With no camera or other entity the first variant is
			// used.
			diagonal = (pOutro.X - pQuem.X) * (pOutro.Y - pQuem.Y) <= 0f;
		}
		_efeitos.Spawn("1690", new EffectContext { Owner = quem });
		_efeitos.Spawn(diagonal ? "1691" : "1692", new EffectContext { Owner = quem });
	}

	// Dano de skill: pose do atacante, golpes extras, efeitos antes/depois do golpe e impacto.
	private void GolpeDeSkill(byte[] dados, int skill, uint origemId, uint alvoId, int atrasoAtaque, int atrasoDano, int dano, int golpes, int acao)
	{
		_entidades.TryGetValue(origemId, out var origem);
		_entidades.TryGetValue(alvoId, out var alvo);
		if (_efeitos != null)
			_efeitos.NivelDaSkill = dados.Length == 33 ? BitConverter.ToInt16(dados, 28)
				: dados.Length >= 35 ? BitConverter.ToInt16(dados, 30) : 0;

		if (origem != null)
		{
			origem.StopCast();
			// Ground-damage skills neither turn, pose nor shout.
			bool noChao = skill is 254 or 339 || skillsSemPoseNemGrito.Contains(skill) || (EffectDb.Skill(skill)?.Flag("groundDamage") ?? false);
			bool virar = !noChao;
			double agora = EffectManager.Now;
			MemorizarAtacante(origem, alvo);
			if (testeDeHabilidadeAtivo)
				Log.Info($"[testskill] dano da skill {skill} de {origemId} em {alvoId}: {dano} x{golpes}, acao {acao}, t={agora:0}");
			// The same caster and skill again within 150 ms counts as a repeat and neither turns
			// nor poses. The map is cleared past 400 entries to bound its size.
			bool repetido = ultimoDanoDeSkill.TryGetValue((origemId, skill), out double ultimo) && agora - ultimo < 150d;
			ultimoDanoDeSkill[(origemId, skill)] = agora;
			if (ultimoDanoDeSkill.Count > 400)
				ultimoDanoDeSkill.Clear();
			if (repetido) virar = false;
			if (virar && alvo != null && alvo != origem)
				origem.ServerDir = PathFinder.ServerDir(Mathf.RoundToInt(alvo.CellX - origem.CellX), Mathf.RoundToInt(alvo.CellY - origem.CellY));

			string? pose = origem.Kind == EntityKind.Player ? EffectDb.SkillAction(skill) : null;
			SkillEffectDef? def = EffectDb.Skill(skill);
			// Action 5 or 14 counts as the caster taking a splash hit, unless the skill flags
			// `animaNoRespingo`. Players then play no pose.
			bool apanhando = (acao == 5 || acao == 14) && !(def?.Flag("animaNoRespingo") ?? false);
			if (atrasoAtaque > 0 && origem.Kind == EntityKind.Player)
				origem.GolpeMs = atrasoAtaque;
			int[]? poseCustom = origem.Kind == EntityKind.Player ? ReadOfficialPose(def) : null;

			if (!(noChao || repetido) && !(origem.Kind == EntityKind.Player && apanhando))
			{
				// Order of choice: monsters use their attack action. Players use the
				// `posesDeGolpePorSkill` table, then the official pose from the definition, then
				// SKILL, PICKUP or a plain attack unless `semPose` is set.
				if (origem.Kind != EntityKind.Player)
					origem.MonsterAction("attack");
				else if (posesDeGolpePorSkill.TryGetValue(skill, out var combo))
					PlaySkillPose(origem, combo, Math.Max(300, atrasoAtaque));
				else if (poseCustom != null)
					PlaySkillPose(origem, (poseCustom[0], poseCustom[1], poseCustom[2], poseCustom[3], poseCustom[4]), Math.Max(300, atrasoAtaque));
				else if (def?.Flag("semPose") != true)
				{
					if (pose == "SKILL")
						origem.PlayAction(12, AttackDurationMs(origem));
					else if (pose == "PICKUP")
						origem.PlayAction(3, AttackDurationMs(origem));
					else
					{
						int duracaoGolpe = Math.Max(300, atrasoAtaque);
						origem.Attack(duracaoGolpe);
						// Extra swings start halfway through the first and come 200 ms apart, at
						// most 12 in all. Example: duration 400, 3 hits gives timers at 0.4 s and
						// 0.6 s, and the player is held still until now+900 ms.
						if (golpes > 1 && (skill is 136 or 373 or 394))
						{
							int repeticoes = Math.Min(golpes, 12);
							if (origem == _jogador)
								semAndarAteMs = Time.GetTicksMsec() + duracaoGolpe * 0.5 + 200d * (repeticoes - 1) + 300d;
							for (int golpe = 1; golpe < repeticoes; golpe++)
							{
								// The position is captured on each pass so every timer gets the
								// caster's position at creation.
								var posicao = origem.Position;
								GetTree().CreateTimer(duracaoGolpe / 1000d * 0.5 + 0.2 * golpe, true, false, false).Timeout +=
									() => GolpeExtra(origem, posicao);
							}
						}
					}
				}
			}

			// Only non-player-like casters or the own character shout here.
			if (!noChao && (!origem.IsPlayerLike || origem == _jogador))
				GritouSkill(origem, skill);

			if (skill == 271 && _efeitos != null)
			{
				bool grande = origem.Job is 4016 or 4070 or 4077 or 4106 or 4262 or 4342;
				_efeitos.Spawn(grande ? "510" : "328", new EffectContext { Owner = origem });
				_efeitos.Spawn("quake", new EffectContext { Owner = origem });
			}
		}

		// Everything below needs a target.
		if (alvo == null) return;
		if (origem != null && skillsComMergulhoDoFalcao.Contains(skill))
			origem.FalcaoMergulhar(alvo.Position);
		if (origem != null && skillsComAvancoDoWarg.Contains(skill))
			origem.WargAvancar(alvo.Position);
		if (origem != null && alvo != origem)
			EfeitoDeRostoDirecional(origem, alvo.CellX, alvo.CellY, skill);
		if (origem != null)
			EfeitoDeAtordoamento(origem, alvo, skill);

		double inicio = EffectManager.Now;
		int vezes = Math.Max(1, golpes);
		// Hits are spaced 200 ms apart, and hit effects play only when there is damage, delayed by
		// the attack delay. Example: 3 hits with delay 300 put before-hit effects at 0, 200 and
		// 400 ms and hit effects at 300, 500 and 700 ms.
		for (int n = 0; n < vezes; n++)
		{
			double quando = inicio + 200d * n;
			_efeitos?.SkillEffects("beforeHitEffectId", skill, alvo, origem, null, quando, -1d, null, false);
			_efeitos?.SkillEffects("beforeHitEffectIdOnCaster", skill, origem, alvo, null, quando, -1d, null, false);
			if (dano > 0)
			{
				_efeitos?.SkillEffects("hitEffectId", skill, alvo, origem, null, quando + atrasoAtaque, -1d, null, false);
				_efeitos?.SkillEffects("hitEffectIdOnCaster", skill, origem, alvo, null, quando + atrasoAtaque, -1d, null, false);
			}
		}
		_efeitos?.SkillEffects("releaseEffectId", skill, alvo, origem, null, inicio, -1d, null, false);
		// Action 5 skips the main effect.
		if (origem != null && acao != 5)
		{
			_efeitos?.SkillEffects("effectId", skill, alvo, origem, null, inicio + Math.Max(0, atrasoAtaque), -1d, null, false);
			_efeitos?.SkillEffects("effectIdOnCaster", skill, origem, alvo, null, inicio + Math.Max(0, atrasoAtaque), -1d, null, false);
		}

		// Impact fires at half the damage delay, or the attack delay when that is missing, clamped
		// to 80–900 ms, unless `impactDelay` is later. Example: delay 600 gives 0.3 s, and an
		// `impactDelay` of 500 with no before-hit ids and attack delay 200 gives 0.7 s.
		double duracao = Math.Clamp(atrasoDano > 0 ? atrasoDano : atrasoAtaque, 80, 900) / 1000d;
		double impacto = (EffectDb.Skill(skill)?.Num("impactDelay") ?? 0d) / 1000d;
		// The definition is non-null here because a positive `impacto` needs it.
		if (impacto > 0d && !EffectDb.Skill(skill)!.Ids("beforeHitEffectId").Any())
			impacto += Math.Max(0, atrasoAtaque) / 1000d;
		GetTree().CreateTimer(Math.Max(duracao * 0.5, impacto), true, false, false).Timeout +=
			() => AoImpacto(alvo, skill, dano, golpes, acao);
	}

	// Skill usada numa celula: pose, efeitos no chao e efeito de area que dura enquanto a unidade existir.
	private void UsoDeSkillNoChao(Packet p)
	{
		// Offsets: skill 2, caster 4, level 8, cell X 10, cell Y 12.
		int skill = BitConverter.ToUInt16(p.Data, 2);
		uint origemId = BitConverter.ToUInt32(p.Data, 4);
		int x = BitConverter.ToInt16(p.Data, 10);
		int y = BitConverter.ToInt16(p.Data, 12);
		if (!_entidades.TryGetValue(origemId, out var origem)) return;
		if (_efeitos != null)
			_efeitos.NivelDaSkill = BitConverter.ToInt16(p.Data, 8);
		origem.StopCast();

		int difX = x - Mathf.RoundToInt(origem.CellX);
		int difY = y - Mathf.RoundToInt(origem.CellY);
		bool repetido = false;
		// For these skills, a repeat by the same caster within 2.5 s skips turning, pose and
		// shout.
		if (skillsNoChaoDeUsoRepetido.Contains(skill))
		{
			double agora = EffectManager.Now;
			repetido = ultimoUsoNoChao.TryGetValue((origemId, skill), out double ultimo) && agora - ultimo < 2500d;
			ultimoUsoNoChao[(origemId, skill)] = agora;
		}
		if ((difX != 0 || difY != 0) && !skillsSemPoseNemGrito.Contains(skill) && !repetido)
			origem.ServerDir = PathFinder.ServerDir(difX, difY);

		if (!(skillsSemPoseNemGrito.Contains(skill) || repetido))
		{
			if (origem.Kind == EntityKind.Player && posesDeUsoPorSkill.TryGetValue(skill, out var combo))
				PlaySkillPose(origem, combo, 500);
			else
			{
				int[]? poseCustom = origem.Kind == EntityKind.Player ? ReadOfficialPose(EffectDb.Skill(skill)) : null;
				if (poseCustom != null)
					PlaySkillPose(origem, (poseCustom[0], poseCustom[1], poseCustom[2], poseCustom[3], poseCustom[4]), 500);
				else if (origem.Kind != EntityKind.Player || !(EffectDb.Skill(skill)?.Flag("semPose") ?? false))
				{
					if (origem.Kind == EntityKind.Player)
						origem.PlayAction(12, AttackDurationMs(origem));
					else
						origem.MonsterAction("attack");
				}
			}
		}
		if (!repetido)
			GritouSkill(origem, skill);

		var pos = new EffPos(x, y, -_mapa!.HeightAt(x + 0.5f, y + 0.5f));
		EfeitoDeRostoDirecional(origem, x, y, skill);
		if (skillsNoChaoComMergulhoDoFalcao.Contains(skill) && _efeitos != null)
			origem.FalcaoMergulhar(_efeitos.ToRo(pos));

		double duracao = EffectDb.Skill(skill)?.Num("unitDuration") ?? 0d;
		_efeitos?.SkillEffects("startEffectId", skill, origem, origem, pos, 0d, -1d, null, false);
		// Lasting units are keyed by caster, skill and time, and end 500 ms after `unitDuration`.
		// Cast units owned by the same caster and stamped less than 1500 ms earlier are attached.
		// The early return keeps `effectId` from spawning twice.
		if (duracao > 0d && _efeitos != null)
		{
			string chave = $"uso:{origemId}:{skill}:{EffectManager.Now:0}";
			_efeitos.SkillEffects("effectId", skill, origem, origem, pos, 0d, -1d, chave, false);
			var efeito = new HabilidadeDeArea
			{
				IdDoDono = origemId,
				Marca = chave,
				Inicio = EffectManager.Now,
				Fim = EffectManager.Now + duracao + 500d,
				Habilidade = skill,
				Posicao = pos,
			};
			foreach (var (chaveCast, (quem, quando)) in donoDaUnidade)
			{
				if (quem == origemId && efeito.Inicio - quando < 1500d)
					efeito.UnidadesNoChao.Add(chaveCast);
			}
			efeitosDeArea.Add(efeito);
			_efeitos.SkillEffects("effectIdOnCaster", skill, origem, origem, null, 0d, -1d, null, false);
			return;
		}
		_efeitos?.SkillEffects("effectId", skill, origem, origem, pos, 0d, -1d, null, false);
		_efeitos?.SkillEffects("effectIdOnCaster", skill, origem, origem, null, 0d, -1d, null, false);
	}

	// Janela de troca de carrinho: os modelos liberam conforme o nivel de base.
	private void EscolherCarrinho()
	{
		int lv0 = Session.Current?.BaseLevel ?? 1;
		var opcoes = new List<int> { 1 };
		// A model unlocks only when the level is strictly above its threshold: level 40 does not
		// get type 2, 41 does. Type 1 is always offered, and with no session only type 1 is.
		foreach ((int tipo, int jobMin) in new[] { (2, 40), (3, 65), (4, 80), (5, 90),
			(6, 100), (7, 110), (8, 120), (9, 130), (13, 100) })
		{
			if (lv0 > jobMin) opcoes.Add(tipo);
		}
		ItemChoiceWindow.Ask(_hud, Core.Lang.T("Trocar carrinho"), Core.Lang.T("Escolha o modelo do carrinho"), opcoes,
			CartLabel, ChangeCart, null, CartIcon);
	}
}
