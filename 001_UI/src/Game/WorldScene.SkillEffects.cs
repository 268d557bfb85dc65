/*
 * Turns skill-related packets into visuals in the world scene. Support-skill packets choose a
 * caster pose, spawn target and caster effects, update the buff bar and show heal numbers.
 * Ground-unit and graffiti packets create, per unit id, an effect, a clone, a marker or a label.
 * Units share several dictionaries (unidadesNoChao, celulaDaUnidade, tipoDaUnidade, donoDaUnidade)
 * that RemoveGroundUnit clears together, and their effects carry a "unit:<id>" tag so one
 * RemoveTag removes them. Song tiles and area casts are kept in lists that UpdateSongTiles and
 * ExpireAreaCasts poll, dropping entries that have expired along with their tagged effects.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Godot;
using EvneVik.Core;
using EvneVik.Effects;
using EvneVik.Formats;
using EvneVik.Net;
using EvneVik.Resources;
using EvneVik.UI;
using EvneVik.World;

namespace EvneVik.Game;

public partial class WorldScene : Node
{
	/// <summary>Cart icon for a cart type, taken from the cart sprite's first frame (falls back to the push cart bitmap). Cached per type.</summary>
	internal static Texture2D CartIcon(int cartType)
	{
		// The result below is stored per cart type, including the fallback bitmap, so later calls
		// for that type return it from here.
		if (iconesDeCarrinhoPorTipo.TryGetValue(cartType, out var cached))
			return cached;

		string path = Entity.CaminhoDoCarrinho(cartType, false);
		Spr spr = ResourceCache.GetSpr(path + ".spr");
		Act act = ResourceCache.GetAct(path + ".act");
		// Frames come from the second action when the act has more than one, else from the first;
		// with no act, frames stays null and the fallback bitmap is used.
		Act.Frame[]? frames = act != null && act.Actions.Count > 1
			? act.Actions[1].Frames
			: act != null && act.Actions.Count > 0 ? act.Actions[0].Frames : null;
		// Only the first frame is composed; a missing sprite, act or empty frame list leaves image
		// null.
		Image? image = spr != null && frames != null && frames.Length != 0 ? EmojiWindow.Compor(spr, frames[0]) : null;

		return iconesDeCarrinhoPorTipo[cartType] = image != null
			? ImageTexture.CreateFromImage(image)
			: ResourceCache.GetTexture(LoginScreen.UiDir + "item\\mc_pushcart.bmp", false);
	}

	/// <summary>Starts the song tiles around a caster, replacing any it already had.</summary>
	private void StartSongTiles(Entity caster, int skillId)
	{
		// Does nothing unless effects and map exist, the skill has an entry in
		// tapeteDeCancaoPorSkill and EffectDb knows that effect, so callers can pass any skill id.
		if (_efeitos == null || _mapa == null || !tapeteDeCancaoPorSkill.TryGetValue(skillId, out string? effect) || EffectDb.Get(effect) == null)
			return;

		// Walks backwards so RemoveAt skips nothing; every song this caster already had is dropped
		// with its tiles, so a caster keeps at most one song here.
		for (int i = cancoesNoChao.Count - 1; i >= 0; i--)
		{
			if (cancoesNoChao[i].Artista == caster)
			{
				_efeitos.RemoveTag(cancoesNoChao[i].Marca);
				cancoesNoChao.RemoveAt(i);
			}
		}

		var song = new CancaoEmCurso();
		song.Artista = caster;
		song.Habilidade = skillId;
		song.EfeitoDoChao = effect;
		// The increasing sequence makes each song's tag unique, so removing an old song's tag
		// never touches a newer song's tiles, even for the same caster and skill.
		seqDasCancoes++;
		song.Marca = "cancao:" + seqDasCancoes.ToString();
		// Expiry is fixed at start; UpdateSongTiles compares against it and nothing here extends
		// it, so moving does not lengthen a song.
		song.Validade = EffectManager.Now + 1000d;
		cancoesNoChao.Add(song);
		SpawnSongTiles(song);
	}

	/// <summary>Spawns the 7x7 tile area around the caster's current cell.</summary>
	private void SpawnSongTiles(CancaoEmCurso song)
	{
		// Stores the rounded cell the tiles surround; UpdateSongTiles respawns them when the
		// caster's rounded cell no longer matches.
		song.CelulaX = Mathf.RoundToInt(song.Artista.CellX);
		song.CelulaY = Mathf.RoundToInt(song.Artista.CellY);

		// dx and dy each run from -3 to 3, giving 7 by 7 = 49 tiles centred on the caster.
		for (int dx = -3; dx <= 3; dx++)
		{
			for (int dy = -3; dy <= 3; dy++)
			{
				int x = song.CelulaX + dx;
				int y = song.CelulaY + dy;
				// "288_tapete" is replaced per tile by a random numbered variant: GD.Randi() % 8
				// gives 0..7, plus 1 gives suffixes 1..8. Every other effect name is used
				// unchanged.
				string effect = song.EfeitoDoChao == "288_tapete" ? "288_tapete_" + (1 + (int)(GD.Randi() % 8u)).ToString() : song.EfeitoDoChao;

				// Requires _efeitos and _mapa to be non-null, which both callers check first.
				// Height is sampled at the cell centre and negated. All 49 tiles share the song's
				// tag, so one RemoveTag clears them all.
				_efeitos.Spawn(effect, new EffectContext
				{
					Position = new EffPos(x, y, -_mapa.HeightAt(x + 0.5f, y + 0.5f)),
					Persistent = true,
					Tag = song.Marca
				});
			}
		}
	}

	/// <summary>Drops song tiles whose caster is gone or expired, and moves them along when the caster changes cell.</summary>
	private void UpdateSongTiles()
	{
		if (cancoesNoChao.Count == 0 || _efeitos == null || _mapa == null)
			return;

		// Backwards, so removing an entry doesn't shift ones not yet visited.
		for (int i = cancoesNoChao.Count - 1; i >= 0; i--)
		{
			CancaoEmCurso song = cancoesNoChao[i];

			// IsInstanceValid is tested first so the later member reads only touch a live node;
			// leaving the tree, dying, being hidden or passing Validade all end the song.
			if (!GodotObject.IsInstanceValid(song.Artista) || !song.Artista.IsInsideTree() || song.Artista.IsDead || !song.Artista.Visible || EffectManager.Now > song.Validade)
			{
				_efeitos.RemoveTag(song.Marca);
				cancoesNoChao.RemoveAt(i);
			}
			else if (Mathf.RoundToInt(song.Artista.CellX) != song.CelulaX || Mathf.RoundToInt(song.Artista.CellY) != song.CelulaY)
			{
				_efeitos.RemoveTag(song.Marca);
				SpawnSongTiles(song);
			}
		}
	}

	/// <summary>A skill used by one actor on another: caster pose, effects and heal numbers.</summary>
	private void OnSupportSkill(Packet p)
	{
		// Layout: skill id as uint16 at 2, value as int32 at 4, target id at 8, source id at 12,
		// result byte at 16.
		int skillId = BitConverter.ToUInt16(p.Data, 2);
		int value = BitConverter.ToInt32(p.Data, 4);
		uint targetId = BitConverter.ToUInt32(p.Data, 8);
		uint sourceId = BitConverter.ToUInt32(p.Data, 12);

		if (testeDeHabilidadeAtivo)
			Log.Info($"[testskill] resposta de suporte: skill {skillId} valor {value} alvo {targetId} resultado {p.Data[16]}");

		// The value becomes the skill level only within 1..20; e.g. 5 is kept, while 0 or 1500
		// gives 0.
		if (_efeitos != null)
			_efeitos.NivelDaSkill = value > 0 && value <= 20 ? value : 0;

		// For this skill id EfeitoDeAtordoamento runs on the source before the rest of the
		// handling.
		if (skillId == 2005 && _entidades.TryGetValue(sourceId, out Entity? mirrored))
			EfeitoDeAtordoamento(mirrored, null, skillId);

		_entidades.TryGetValue(sourceId, out Entity? source);
		_entidades.TryGetValue(targetId, out Entity? target);

		// When the player is the source the buff bar records it as used; otherwise, when the
		// player is the target, as received. A self-cast by the player only reaches
		// SkillDoJogador.
		if (source != null && source == _jogador)
			BuffBar.SkillDoJogador(skillId, value);
		else if (target != null && target == _jogador)
			BuffBar.SkillRecebida(skillId);

		// Values 1..7 map to effect ids 467..473 spawned on the source; e.g. value 3 spawns "469".
		if (source != null && skillId == 425 && value >= 1 && value <= 7)
			_efeitos?.Spawn((466 + value).ToString(), new EffectContext { Owner = source });

		// Stamps the source's jump request with Godot's millisecond tick count for these two skill
		// ids.
		if (source != null && (skillId == 426 || skillId == 5023))
			source.PuloPedidoEm = Time.GetTicksMsec();

		if (source != null)
		{
			// The source's cast stops before any pose plays.
			source.StopCast();
			string? action = source.IsPlayerLike ? EffectDb.SkillAction(skillId) : null;
			int[]? officialPose = source.Kind == EntityKind.Player ? ReadOfficialPose(EffectDb.Skill(skillId)) : null;

			// First match wins: a configured use or strike pose (players only), then the
			// five-value poseOficial (players only), then a generic action unless a player's skill
			// has the semPose flag. Non-players always reach the generic branch.
			if ((posesDeUsoPorSkill.TryGetValue(skillId, out var pose) || posesDeGolpePorSkill.TryGetValue(skillId, out pose)) && source.Kind == EntityKind.Player)
			{
				PlaySkillPose(source, pose, 500);
			}
			else if (officialPose != null)
			{
				PlaySkillPose(source, (officialPose[0], officialPose[1], officialPose[2], officialPose[3], officialPose[4]), 500);
			}
			else if (source.Kind != EntityKind.Player || !(EffectDb.Skill(skillId)?.Flag("semPose") ?? false))
			{
				// action is null for sources that are not player-like, so they play action 0;
				// "IDLE" plays nothing; an ATTACK action on a player-like non-player falls through
				// to action 12.
				if (action != null && action.StartsWith("ATTACK") && source.Kind == EntityKind.Player)
					source.Attack(AttackDurationMs(source));
				else if (action == "PICKUP")
					source.PlayAction(3, AttackDurationMs(source));
				else if (action == "READYFIGHT")
					source.PlayAction(4, AttackDurationMs(source));
				else if (action != "IDLE")
					source.PlayAction(source.IsPlayerLike ? 12 : 0, AttackDurationMs(source));
			}

			GritouSkill(source, skillId);
		}

		if (target != null)
		{
			// Target effects come first; the success variant plays only when byte 16 is non-zero.
			_efeitos?.SkillEffects("effectId", skillId, target, source, null, 0d, -1d, null, false);

			if (p.Data[16] != 0)
				_efeitos?.SkillEffects("successEffectId", skillId, target, source, null, 0d, -1d, null, false);
		}

		// Any self-targeted skill is offered to StartSongTiles, which ignores skills without a
		// tile effect.
		if (source != null && targetId == sourceId)
			StartSongTiles(source, skillId);

		if (source != null && source == _jogador && skillId == 154)
			EscolherCarrinho();

		// For self-targeted non-song skills, a ground effect plays on the caster only when the
		// definition has groundEffectId but no effectId; otherwise effectId already played on the
		// same entity above.
		if (source != null && targetId == sourceId && !tapeteDeCancaoPorSkill.ContainsKey(skillId))
		{
			SkillEffectDef? def = EffectDb.Skill(skillId);

			if (def != null && def.Has("groundEffectId") && !def.Has("effectId"))
				_efeitos?.SkillEffects("groundEffectId", skillId, source, source, null, 0d, -1d, null, false);
		}

		if (source != null)
		{
			_efeitos?.SkillEffects("effectIdOnCaster", skillId, source, target, null, 0d, -1d, null, false);

			if (p.Data[16] != 0)
				_efeitos?.SkillEffects("successEffectIdOnCaster", skillId, source, target, null, 0d, -1d, null, false);
		}

		// Only these four skill ids show a number, and only for a positive value.
		bool isHeal = target != null && (skillId == 28 || skillId == 70 || skillId == 2043 || skillId == 2051);

		// Scale is 60 / max(10, camera distance) clamped to 0.6..1.6; e.g. distance 50 gives 1.2,
		// distance 10 or less gives 1.6, distance 200 gives 0.6.
		if (isHeal && value > 0)
			FloatingText.Number(Entity.NameLayer, _camera.Camera, target, "+" + value.ToString("N0"), FloatingText.Style.Heal, Mathf.Clamp(60f / Mathf.Max(10f, _camera.Distance), 0.6f, 1.6f));
	}

	/// <summary>The hotkey list: up to 36 entries of 7 bytes (type, id, count).</summary>
	private void OnHotkeys(Packet p)
	{
		// A non-zero int16 at offset 3 makes the whole packet ignored; shorter packets skip this
		// test and the loop reads no entries.
		if (p.Data.Length >= 5 && BitConverter.ToInt16(p.Data, 3) != 0)
			return;

		for (int i = 0; i < 36; i++)
		{
			// Entries start at 5 and take 7 bytes: a type byte, a 4-byte id, a 2-byte count; e.g.
			// entry 2 spans bytes 19..25.
			int offset = 5 + i * 7;

			// A truncated packet stops at the last complete entry; later slots keep their current
			// contents.
			if (offset + 7 > p.Data.Length)
				break;

			var entry = new HotkeyEntry
			{
				IsSkill = p.Data[offset] != 0,
				Id = (int)BitConverter.ToUInt32(p.Data, offset + 1),
				Count = BitConverter.ToUInt16(p.Data, offset + 5)
			};
			_hud.HotBar.SetEntry(i, entry, false);
		}
	}

	/// <summary>Ends area casts that expired or never got a ground unit, playing their end effect.</summary>
	private void ExpireAreaCasts()
	{
		double now = EffectManager.Now;

		for (int i = efeitosDeArea.Count - 1; i >= 0; i--)
		{
			HabilidadeDeArea area = efeitosDeArea[i];

			// A cast ends after Fim, or once 1500 has passed since Inicio with no attached unit,
			// which also covers casts whose units were all removed by RemoveGroundUnit.
			if (now > area.Fim || area.UnidadesNoChao.Count == 0 && now > area.Inicio + 1500d)
			{
				_efeitos?.RemoveTag(area.Marca);

				// The end effect plays at the stored position, only for positive skill ids.
				if (area.Habilidade > 0)
					_efeitos?.SkillEffects("endEffectId", area.Habilidade, null, null, area.Posicao, 0d, -1d, null, false);

				efeitosDeArea.RemoveAt(i);
			}
		}
	}

	/// <summary>Four translucent copies of the caster that spread out and vanish.</summary>
	private void SpreadMirageClones(Entity source)
	{
		if (_mapa == null || source == null || !GodotObject.IsInstanceValid(source))
			return;

		// Each clone slides from the caster's cell by one of these offsets over 0.4 s with quad
		// easing, then frees itself when the tween finishes.
		Vector3[] offsets =
		{
			new Vector3(-0.55f, 0f, -0.25f),
			new Vector3(0.55f, 0f, -0.25f),
			new Vector3(-0.3f, 0f, 0.35f),
			new Vector3(0.3f, 0f, 0.35f)
		};

		foreach (Vector3 offset in offsets)
		{
			var clone = new Entity
			{
				Id = 0u,
				Kind = EntityKind.Player,
				Job = source.Job,
				Sex = source.Sex,
				Hair = source.Hair,
				HairColor = source.HairColor,
				ClothesColor = source.ClothesColor,
				HeadTop = source.HeadTop,
				HeadMid = source.HeadMid,
				HeadBottom = source.HeadBottom,
				Weapon = source.Weapon,
				Shield = source.Shield,
				Robe = source.Robe,
				BodyStyle = source.BodyStyle,
				ServerDir = source.ServerDir
			};
			_mapa.Root.AddChild(clone);
			clone.Init(_mapa);
			clone.SetPosition(Mathf.RoundToInt(source.CellX), Mathf.RoundToInt(source.CellY), -1);

			if (clone.Sprite != null)
				clone.Sprite.Alpha = 0.4f;

			if (_camera != null)
				clone.SetCameraDirection(_camera.SpriteDirection);

			Vector3 destination = clone.Position + offset;
			Tween tween = clone.CreateTween();
			tween.TweenProperty(clone, "position", destination, 0.4).SetTrans(Tween.TransitionType.Quad).SetEase(Tween.EaseType.Out);
			tween.TweenCallback(Callable.From(() => clone.QueueFree()));
		}

		// After 0.45 s, just after the 0.4 s spread, one white afterimage is left if the caster
		// still exists.
		GetTree().CreateTimer(0.45).Timeout += () =>
		{
			if (GodotObject.IsInstanceValid(source))
				SpawnAfterImage(source, Colors.White);
		};
	}

	/// <summary>Reads the "poseOficial" list of a skill definition: exactly five integers, else null.</summary>
	private static int[]? ReadOfficialPose(SkillEffectDef? def)
	{
		if (def == null || !def.Has("poseOficial"))
			return null;

		var values = new List<int>();

		// Non-numeric entries are skipped; the result is null unless exactly five numbers remain,
		// e.g. six ids, or five with one non-numeric, give null.
		foreach (string id in def.Ids("poseOficial"))
		{
			if (int.TryParse(id, out int number))
				values.Add(number);
		}

		if (values.Count != 5)
			return null;

		return values.ToArray();
	}

	/// <summary>
	/// Duration of the caster's attack motion: the local character's Amotion when known, else the entity's own,
	/// clamped to 150..500 ms (500 when unknown).
	/// </summary>
	private static int AttackDurationMs(Entity entity)
	{
		int ms = entity.GolpeMs;

		// For the local account, a positive Amotion replaces the entity's own value.
		if (entity.Id == Session.AccountId && CharStats.Amotion > 0)
			ms = CharStats.Amotion;

		if (ms <= 0)
			return 500;

		// E.g. 100 becomes 150, 300 stays 300, 800 becomes 500; zero or negative returns 500.
		return Math.Clamp(ms, 150, 500);
	}

	/// <summary>
	/// Scales a pose time by the caster's attack speed relative to 500 ms (at least 100 ms); zero or negative values pass through.
	/// </summary>
	private static int ScaleByAttackSpeed(int time, Entity entity)
	{
		// Integer math: time 400 with a 300 attack gives 400*300/500 = 240; time 100 with 150
		// gives 30, raised to 100.
		if (time > 0)
			return Math.Max(100, time * AttackDurationMs(entity) / 500);

		return time;
	}

	/// <summary>
	/// Plays a skill pose (action, frame, duration, end action, hold) on the caster with its times scaled by attack speed.
	/// A negative action plays the end action only.
	/// </summary>
	private static void PlaySkillPose(Entity caster, (int, int, int, int, int) pose, int defaultDuration)
	{
		// Item3 is the duration, replaced by defaultDuration when not positive, then scaled. Item5
		// is the hold and is scaled only when positive, so -1 survives for the check below.
		int duration = ScaleByAttackSpeed(pose.Item3 > 0 ? pose.Item3 : defaultDuration, caster);
		pose.Item5 = pose.Item5 > 0 ? ScaleByAttackSpeed(pose.Item5, caster) : pose.Item5;

		// A negative action plays only Item4 for the scaled duration, skipping the pose.
		if (pose.Item1 < 0)
		{
			caster.PlayAction(pose.Item4, duration);

			return;
		}

		// A hold of -1 means the whole duration capped at 770; e.g. duration 500 holds 500,
		// duration 900 holds 770. Any other value, including 0, is used as given.
		int hold = pose.Item5 == -1 ? Math.Min(duration, 770) : pose.Item5;

		caster.PoseDeSkill(pose.Item1, pose.Item2, duration, pose.Item4, hold);

		// In diagnostic mode the sprite's action and frame rhythm are logged at quarters of the
		// hold, just after it, and around the end of the duration.
		if (Log.Diag && caster.Sprite is { } sprite)
		{
			double[] times = { 0, hold * 0.25, hold * 0.50, hold * 0.75, hold + 50, duration - 50, duration + 100 };

			for (int i = 0; i < times.Length; i++)
			{
				// t is a fresh copy each iteration, so each timer's callback logs its own time.
				double t = times[i];
				caster.GetTree().CreateTimer(Math.Max(0, t) / 1000.0).Timeout += () => Log.Info("[testskill] pose de ataque de skill - ação " + sprite.Action + " - em " + t.ToString("0") + "ms - ritmo: " + sprite.QuadrosDasPecas());
			}
		}
	}

	/// <summary>Leaves a trail of white afterimages behind an actor while it walks or strikes.</summary>
	private void StartAfterImageTrail(Entity target)
	{
		if (_mapa == null || target == null || !GodotObject.IsInstanceValid(target))
			return;

		// One afterimage appears at once; the timer below adds the rest.
		SpawnAfterImage(target, Colors.White);

		if (testeDeHabilidadeAtivo)
		{
			// In test mode, viewport screenshots are taken at the listed delays and written as
			// PNGs named by delay into a folder under the temp path after 0.8 s, which is after
			// the last 300 ms capture.
			var captures = new List<(string, Image)>();
			string folder = Path.Combine(Path.GetTempPath(), "valviria-teste");
			int[] delays = { 0, 30, 60, 90, 130, 200, 300 };

			for (int i = 0; i < delays.Length; i++)
			{
				int delay = delays[i];
				GetTree().CreateTimer(delay / 1000d).Timeout += () => captures.Add(($"{delay}ms", GetViewport().GetTexture().GetImage()));
			}

			GetTree().CreateTimer(0.8).Timeout += () =>
			{
				Directory.CreateDirectory(folder);

				foreach ((string name, Image image) in captures)
					image.SavePng(Path.Combine(folder, name + ".png"));
			};
		}

		// Ticks twelve times a second; at the first tick where the target is invalid, out of the
		// tree, dead, or neither Andando nor EmGolpeOuDano, the timer frees itself and the trail
		// stops.
		var timer = new Godot.Timer { WaitTime = 1.0 / 12.0, Autostart = true };
		AddChild(timer);
		timer.Timeout += () =>
		{
			if (!GodotObject.IsInstanceValid(target) || !target.IsInsideTree() || target.IsDead || (!target.Andando && !target.EmGolpeOuDano))
			{
				timer.QueueFree();

				return;
			}

			SpawnAfterImage(target, Colors.White);
		};
	}

	/// <summary>A frozen, tinted copy of the actor's current frame that fades out in 0.3 s.</summary>
	private void SpawnAfterImage(Entity source, Color tint)
	{
		if (_mapa == null || source.Sprite == null)
			return;

		int action = source.Sprite.Action;
		// A forced frame on the source wins over its current body frame, so the copy freezes on
		// whatever frame is pinned.
		int frame = source.Sprite.ForcedFrame >= 0 ? source.Sprite.ForcedFrame : source.Sprite.QuadroDoCorpo();

		var ghost = new Entity
		{
			Id = 0u,
			Kind = EntityKind.Player,
			Job = source.Job,
			Sex = source.Sex,
			Hair = source.Hair,
			HairColor = source.HairColor,
			ClothesColor = source.ClothesColor,
			HeadTop = source.HeadTop,
			HeadMid = source.HeadMid,
			HeadBottom = source.HeadBottom,
			Weapon = source.Weapon,
			Shield = source.Shield,
			Robe = source.Robe,
			BodyStyle = source.BodyStyle,
			ServerDir = source.ServerDir
		};
		_mapa.Root.AddChild(ghost);
		ghost.Init(_mapa);
		// SetPosition takes whole cells; the fractional cell and world position are then copied so
		// a source between cells leaves its afterimage exactly where it stands.
		ghost.SetPosition(Mathf.RoundToInt(source.CellX), Mathf.RoundToInt(source.CellY), -1);
		ghost.CellX = source.CellX;
		ghost.CellY = source.CellY;
		ghost.Position = source.Position;

		if (_camera != null)
			ghost.SetCameraDirection(_camera.SpriteDirection);

		if (ghost.Sprite != null)
		{
			// Same action, forced frame held (at least 0), tint applied; alpha starts at 0.55,
			// which the fade below takes to 0 over 0.3 s before freeing the node.
			ghost.Sprite.SetAction(action, true, true);
			ghost.Sprite.ForcedFrame = Math.Max(0, frame);
			ghost.Sprite.QuadroFixoParado = true;
			ghost.Sprite.Tint = tint;
			ghost.Sprite.Alpha = 0.55f;
		}

		Tween fade = ghost.CreateTween();
		fade.TweenMethod(Callable.From<float>(alpha =>
		{
			if (ghost.Sprite != null)
				ghost.Sprite.Alpha = alpha;
		}), 0.55f, 0f, 0.3);
		fade.TweenCallback(Callable.From(() => ghost.QueueFree()));
	}

	/// <summary>Switches a ground unit's effect to another unit type; false when the unit isn't known.</summary>
	private bool SwapUnitEffect(uint unitId, int unitType)
	{
		// False when the id is not in unidadesNoChao or has no stored cell, and without effects or
		// map. Type-294 clones and graffiti never get a cell, so they never swap.
		if (!unidadesNoChao.ContainsKey(unitId) || !celulaDaUnidade.TryGetValue(unitId, out var cell) || _efeitos == null || _mapa == null)
			return false;

		// Already that type: reports success without respawning.
		if (tipoDaUnidade.TryGetValue(unitId, out int current) && current == unitType)
			return true;

		// The type is stored before the lookup, so a type without an effect still becomes current
		// and leaves the unit with its old effect removed and none in its place.
		tipoDaUnidade[unitId] = unitType;
		string? effect = EffectDb.Unit(unitType);
		_efeitos.RemoveTag("unit:" + unitId.ToString());

		if (effect != null && EffectDb.Get(effect) != null)
		{
			// Respawned under the same "unit:<id>" tag; the owner comes from donoDaUnidade, or 0
			// when absent.
			_efeitos.Spawn(effect, new EffectContext
			{
				Position = new EffPos(cell.Item1, cell.Item2, -_mapa.HeightAt(cell.Item1 + 0.5f, cell.Item2 + 0.5f)),
				Persistent = true,
				Tag = "unit:" + unitId.ToString(),
				DonoId = donoDaUnidade.TryGetValue(unitId, out var owner) ? owner.Item1 : 0u
			});
		}

		return true;
	}

	/// <summary>A ground unit appeared: its effect, a mirage clone, or (in diagnostic mode) a colored marker.</summary>
	private void OnGroundUnit(Packet p)
	{
		if (_mapa == null)
			return;

		// Layout: unit id at 4, owner at 8, x and y as int16 at 12 and 14, type as int32 at 16,
		// visibility byte at 21.
		uint unitId = BitConverter.ToUInt32(p.Data, 4);
		int x = BitConverter.ToInt16(p.Data, 12);
		int y = BitConverter.ToInt16(p.Data, 14);
		int unitType = BitConverter.ToInt32(p.Data, 16);
		bool visible = p.Data[21] != 0;

		// Earlier state for this id is cleared first, so a repeated packet replaces instead of
		// duplicating, and an invisible unit just ends up removed.
		RemoveGroundUnit(unitId);

		if (!visible)
			return;

		uint ownerId = BitConverter.ToUInt32(p.Data, 8);

		// From the newest cast backwards, the first cast by the same owner begun less than 1500
		// ago takes the unit, which keeps ExpireAreaCasts from ending it early.
		for (int i = efeitosDeArea.Count - 1; i >= 0; i--)
		{
			if (efeitosDeArea[i].IdDoDono == ownerId && EffectManager.Now - efeitosDeArea[i].Inicio < 1500d)
			{
				efeitosDeArea[i].UnidadesNoChao.Add(unitId);
				break;
			}
		}

		donoDaUnidade[unitId] = (ownerId, EffectManager.Now);

		// Type 294 with a known owner: a grey copy of the owner stands on the unit's cell, hidden
		// for its first second, tracked in unidadesNoChao so RemoveGroundUnit frees it; it gets no
		// cell or type entry.
		if (unitType == 294 && _entidades.TryGetValue(ownerId, out Entity? caster))
		{
			var clone = new Entity
			{
				Id = 0u,
				Kind = EntityKind.Player,
				Job = caster.Job,
				Sex = caster.Sex,
				Hair = caster.Hair,
				HairColor = caster.HairColor,
				ClothesColor = caster.ClothesColor,
				HeadTop = caster.HeadTop,
				HeadMid = caster.HeadMid,
				HeadBottom = caster.HeadBottom,
				Weapon = caster.Weapon,
				Shield = caster.Shield,
				Robe = caster.Robe,
				BodyStyle = caster.BodyStyle,
				ServerDir = caster.ServerDir
			};
			_mapa.Root.AddChild(clone);
			clone.Init(_mapa);
			clone.SetPosition(x, y, -1);

			if (clone.Sprite != null)
				clone.Sprite.Tint = clone.TintBase = new Color(0.68f, 0.68f, 0.68f, 1f);

			unidadesNoChao[unitId] = clone;
			clone.Visible = false;
			GetTree().CreateTimer(1d).Timeout += () =>
			{
				if (GodotObject.IsInstanceValid(clone))
					clone.Visible = true;
			};

			double now = EffectManager.Now;

			// The spreading clones play at most once per owner per 900 of EffectManager.Now, so
			// several such units arriving close together trigger one spread.
			if (!ultimaMiragemPorId.TryGetValue(caster.Id, out double last) || now - last > 900d)
			{
				ultimaMiragemPorId[caster.Id] = now;
				SpreadMirageClones(caster);
			}

			if (testeDeHabilidadeAtivo)
				Log.Info($"[testskill] clone da Miragem em ({x},{y})");

			return;
		}

		celulaDaUnidade[unitId] = (x, y);
		tipoDaUnidade[unitId] = unitType;

		// This type first shows its own effect, then after 1 s switches to type 128;
		// SwapUnitEffect does nothing if the unit was removed meanwhile.
		if (unitType == 129)
			GetTree().CreateTimer(1d).Timeout += () => SwapUnitEffect(unitId, 128);

		string? effect = EffectDb.Unit(unitType);

		if (testeDeHabilidadeAtivo)
			Log.Info($"[testskill] unidade no chao: tipo {unitType} em ({x},{y}), efeito {effect ?? "(nenhum)"}");

		// Effect-backed units are tracked with a null node, since their visuals live in the effect
		// manager under the unit tag.
		if (effect != null && EffectDb.Get(effect) != null && _efeitos != null)
		{
			_efeitos.Spawn(effect, new EffectContext
			{
				Position = new EffPos(x, y, -_mapa.HeightAt(x + 0.5f, y + 0.5f)),
				Persistent = true,
				Tag = "unit:" + unitId.ToString(),
				DonoId = ownerId
			});
			unidadesNoChao[unitId] = null;

			return;
		}

		// Without an effect, the unit is only tracked unless MostrarUnidadesSemEfeito is set, in
		// which case a pulsing coloured plane marks it.
		if (!MostrarUnidadesSemEfeito)
		{
			unidadesNoChao[unitId] = null;

			return;
		}

		Color color = UnitMarkerColor(unitType);
		var marker = new MeshInstance3D { Mesh = new PlaneMesh { Size = new Vector2(0.9f, 0.9f) } };
		var material = new StandardMaterial3D();
		material.ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded;
		material.AlbedoColor = color;
		material.Transparency = BaseMaterial3D.TransparencyEnum.Alpha;
		material.CullMode = BaseMaterial3D.CullModeEnum.Disabled;
		material.BlendMode = BaseMaterial3D.BlendModeEnum.Add;
		marker.MaterialOverride = material;
		marker.CastShadow = GeometryInstance3D.ShadowCastingSetting.Off;
		_mapa.Root.AddChild(marker);
		marker.Position = _mapa.RoPosition(x, y) + new Vector3(0f, -0.06f, 0f);

		// SetLoops(0) repeats without end: scale grows to 1.1 on x and z over 0.5 s and returns
		// over 0.5 s; the tween belongs to the marker and goes with it.
		Tween pulse = marker.CreateTween().SetLoops(0);
		pulse.TweenProperty(marker, "scale", new Vector3(1.1f, 1f, 1.1f), 0.5);
		pulse.TweenProperty(marker, "scale", Vector3.One, 0.5);
		unidadesNoChao[unitId] = marker;
	}

	/// <summary>Marker color for a ground unit without an effect.</summary>
	private static Color UnitMarkerColor(int unitType)
	{
		// Types 125, 128 and 129 share one colour; any type not listed gets the default.
		switch (unitType)
		{
			case 125:
			case 128:
			case 129:
				return new Color(0.3f, 0.6f, 1f, 0.55f);
			case 127:
				return new Color(1f, 0.35f, 0.1f, 0.6f);
			case 134:
				return new Color(0.6f, 0.7f, 1f, 0.5f);
			case 137:
				return new Color(0.4f, 1f, 0.5f, 0.45f);
			default:
				return new Color(0.9f, 0.85f, 0.5f, 0.45f);
		}
	}

	/// <summary>Graffiti on the ground: a billboard label with the unit's text.</summary>
	private void OnGraffiti(Packet p)
	{
		// Needs at least the 17 bytes before the text.
		if (_mapa == null || p.Data.Length < 17)
			return;

		// Layout: unit id at 2, x and y as int16 at 10 and 12, flag bytes at 15 and 16, text from
		// 17.
		uint unitId = BitConverter.ToUInt32(p.Data, 2);
		int x = BitConverter.ToInt16(p.Data, 10);
		int y = BitConverter.ToInt16(p.Data, 12);

		RemoveGroundUnit(unitId);

		// If either flag is zero, the unit is tracked with no label.
		if (p.Data[15] == 0 || p.Data[16] == 0)
		{
			unidadesNoChao[unitId] = null;

			return;
		}

		// Reads a fixed string of at most 80 bytes from offset 17, fewer when the packet is
		// shorter, and converts it for display.
		string text = Enc.ToDisplay(new BinReader(p.Data, 17).FixedString(Math.Min(80, p.Data.Length - 17)));

		if (testeDeHabilidadeAtivo)
			Log.Info($"[testskill] grafite no chao em ({x},{y}): \"{text}\"");

		// Blank text is tracked without a label.
		if (string.IsNullOrWhiteSpace(text))
		{
			unidadesNoChao[unitId] = null;

			return;
		}

		var label = new Label3D
		{
			Text = text,
			FontSize = 48,
			PixelSize = 0.012f,
			Billboard = BaseMaterial3D.BillboardModeEnum.Enabled,
			Modulate = new Color(1f, 0.35f, 0.75f, 1f),
			OutlineModulate = new Color(0f, 0f, 0f, 0.9f),
			OutlineSize = 10,
			NoDepthTest = false,
			Position = _mapa.RoPosition(x, y) + new Vector3(0f, -0.6f, 0f)
		};
		_mapa.Root.AddChild(label);
		unidadesNoChao[unitId] = label;
	}

	/// <summary>Forgets a ground unit and frees its node and effect.</summary>
	private void RemoveGroundUnit(uint unitId)
	{
		// Detaches the unit from every area cast so ExpireAreaCasts sees each cast's real unit
		// count.
		foreach (HabilidadeDeArea area in efeitosDeArea)
			area.UnidadesNoChao.Remove(unitId);

		celulaDaUnidade.Remove(unitId);
		tipoDaUnidade.Remove(unitId);
		donoDaUnidade.Remove(unitId);

		// Ids never stored in unidadesNoChao stop here, so node and tagged effect cleanup only
		// happens for tracked units.
		if (!unidadesNoChao.Remove(unitId, out var node))
			return;

		// A null entry means the unit's visual is only a tagged effect.
		if (node != null && GodotObject.IsInstanceValid(node))
			node.QueueFree();

		_efeitos?.RemoveTag("unit:" + unitId.ToString());
	}

	/// <summary>A special effect the server plays on an actor.</summary>
	private void OnServerEffect(uint actorId, int effectId)
	{
		// These four ids are handled before the effect manager and actor checks, so they work even
		// without either: 5002/5003 open or close a crystal mirror, and 5004/5005 call Revistar.
		if (effectId == 5002 || effectId == 5003)
		{
			ToggleCrystalMirror(actorId, effectId == 5002);

			return;
		}

		if (effectId == 5004 || effectId == 5005)
		{
			Revistar(effectId == 5004);

			return;
		}

		if (_efeitos == null)
			return;

		_entidades.TryGetValue(actorId, out Entity? actor);

		if (actor == null)
			return;

		// When AplicarEswoo returns true, it has handled the effect.
		if (AplicarEswoo(actor, effectId))
			return;

		List<EffectDef>? defs = EffectDb.Get(effectId.ToString());
		// If any definition is truthy for "repeat", the spawn is tagged per actor and effect id so
		// it can later be removed by that tag; one-shot effects get no tag.
		bool persistent = defs != null && defs.Exists(def => def.Truthy("repeat"));

		_efeitos.Spawn(effectId.ToString(), new EffectContext { Owner = actor, Tag = persistent ? $"srv:{actorId}:{effectId}" : null });
	}

	/// <summary>Whether the actor stands within 4 cells of the local player.</summary>
	private bool IsNearPlayer(Entity actor)
	{
		// A square test per axis: an offset of 4 cells on both axes counts, 4.5 on either does
		// not; false when there is no player.
		return _jogador != null && Mathf.Abs(_jogador.CellX - actor.CellX) <= 4f && Mathf.Abs(_jogador.CellY - actor.CellY) <= 4f;
	}

	/// <summary>Opens or closes an actor's crystal mirror area; the HUD's mirror world follows when the player is close.</summary>
	private void ToggleCrystalMirror(uint actorId, bool open)
	{
		if (_mapa == null)
			return;

		// Any existing mirror of this actor is restarted and then closed, whether opening or
		// closing, before it is forgotten.
		if (espelhosDeCristal.TryGetValue(actorId, out var mirror) && GodotObject.IsInstanceValid(mirror))
		{
			mirror.ReiniciarTempo();
			mirror.Fechar();
		}

		espelhosDeCristal.Remove(actorId);

		if (!open)
		{
			_hud.MundoEspelho(false);

			return;
		}

		// The local account resolves to _jogador, others through _entidades; an unknown owner gets
		// no mirror and leaves the HUD unchanged.
		Entity? owner = actorId == Session.AccountId ? _jogador : _entidades.TryGetValue(actorId, out Entity? found) ? found : null;

		if (owner == null)
			return;

		// Opens at the owner's current cell and is stored only when Abrir returns one; the HUD's
		// mirror world turns on when the owner is within 4 cells of the player, even if Abrir
		// returned null.
		EspelhoCristal? opened = EspelhoCristal.Abrir(_mapa, owner.CellX, owner.CellY, 17f);

		if (opened != null)
			espelhosDeCristal[actorId] = opened;

		if (IsNearPlayer(owner))
			_hud.MundoEspelho(true);
	}
}
