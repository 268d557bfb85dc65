/*
 * Handles the world scene's combat, chat, emotion, look and status packets, and the slash-command
 * bar for outgoing chat. Incoming handlers read values at fixed offsets of Packet.Data, look
 * entities up in _entidades by id, and update entities, the HUD and Session.Current. On the combat
 * path, the attacker of each target is stored in ultimoAtacantePorAlvo, so that the delayed hit
 * sound in OnAction and the one in MostrarDano can both choose a sound by who struck.
 * ultimoSomDeGolpePorAlvo limits hit sounds to one per target every 70 ms. Outgoing text enters
 * through EnviarChat, which routes it by its first character to commands, whispers, guild, party
 * or public chat.
 */
using Godot;
using EvneVik.Core;
using EvneVik.Data;
using EvneVik.Effects;
using EvneVik.Net;
using EvneVik.Render;
using EvneVik.UI;
using EvneVik.World;

namespace EvneVik.Game;

public partial class WorldScene : Node
{
	/// <summary>
	/// Reads the attacker id, target id, attack duration (tempo), damage, hit count, action type
	/// and an extra value at fixed offsets. Either entity may be missing, which leaves src or dst
	/// null, so every branch guards against null. Types 2 and 3 start and end an open-ended block
	/// pose, type 1 plays action 3 for 400 ms, and every other type is handled as a hit.
	/// </summary>
	private void OnAction(Packet p)
	{
		var aid = BitConverter.ToUInt32(p.Data, 2);
		var tgt = BitConverter.ToUInt32(p.Data, 6);
		var tempo = BitConverter.ToInt32(p.Data, 14);
		var hp    = BitConverter.ToInt32(p.Data, 22);
		var hits  = BitConverter.ToUInt16(p.Data, 27);
		var type  = p.Data[29];
		var extra = BitConverter.ToInt32(p.Data, 30);
		_entidades.TryGetValue(aid, out var src); _entidades.TryGetValue(tgt, out var dst);
		if (testeDeHabilidadeAtivo) EvneVik.Core.Log.Info($"[testskill] golpe comum de {aid} em {tgt}: {hp} x{hits}, tipo {type}, t={EffectManager.Now:0}");
		// Stores the attacker now, so a damage number shown before the delayed sound fires can
		// already pick the right hit sound.
		MemorizarAtacante(src, dst);
		switch (type)
		{
			case 2: // bloquear/suportar: pose de bloqueio sem prazo
				src?.PlayAction(2, float.PositiveInfinity);
				// The blocking flag is only tracked for the local player; other entities just show
				// the pose.
				if (src is not null && src == _jogador) jogadorBloqueando = true;
				return;
			case 3: // fim da pose
				src?.Sprite.SetAction(0, true, true);
				if (src is not null && src == _jogador) jogadorBloqueando = false;
				return;
			case 1:
				src?.PlayAction(3, 400f);
				return;
			default:
				if (src is not null)
				{
					// Turns the attacker toward the target from the rounded cell difference; for
					// example, target at (12.4, 10) and attacker at (10, 10) gives (2, 0).
					if (dst is not null && dst != src)
						src.ServerDir = PathFinder.ServerDir(Mathf.RoundToInt(dst.CellX - src.CellX), Mathf.RoundToInt(dst.CellY - src.CellY));
					// Only a positive duration replaces GolpeMs, but Attack still receives tempo
					// when it is zero or negative.
					if (tempo > 0) src.GolpeMs = tempo;
					src.Attack(tempo);
				}
				if (dst is not null)
				{
					// The sound later plays only when hp + extra is positive; 0 + 0 is silent.
					var soar = hp + extra;
					// The duration is clamped to 100..1000 ms, halved and turned into seconds:
					// tempo 600 gives 0.3 s, tempo 50 gives 0.05 s and tempo 2000 gives 0.5 s.
					double atraso = System.Math.Clamp(tempo, 100, 1000) / 1000d * 0.5;
					// projétil: flecha para arco de jogador; efeito próprio de alguns monstros a partir de 2 células
					string? proj = src is null || dst == src ? null
						: src.Kind == EntityKind.Player && EvneVik.Data.WeaponActionTable.IsBow(src.Weapon) ? "ef_arrow_projectile"
						: src.Kind == EntityKind.Monster && projetilPorJobDeMonstro.TryGetValue(src.Job, out var efeito)
						  && Mathf.Abs(src.CellX - dst.CellX) + Mathf.Abs(src.CellY - dst.CellY) >= 2f ? efeito : null;
					// With a projectile, the effect starts after 55% of the clamped duration and
					// the sound comes 160 ms later; for tempo 600 that is a flight of 330 ms and a
					// sound at 0.49 s.
					if (proj is not null)
					{
						double voo = System.Math.Clamp(tempo, 100, 1000) * 0.55;
						_efeitos?.Spawn(proj, new EffectContext { Owner = dst, Other = src, StartMs = EffectManager.Now + voo });
						atraso = (voo + 160d) / 1000d;   // o golpe soa 160 ms depois do disparo
					}
					// processAlways lets the timer run while the tree is paused. Either entity may
					// be freed before it fires, hence the validity check. The attacker is stored
					// again because another hit in the meantime may have replaced it.
					GetTree().CreateTimer(atraso, processAlways: true).Timeout += () =>
					{ if (GodotObject.IsInstanceValid(src) && GodotObject.IsInstanceValid(dst)) { MemorizarAtacante(src, dst); if (soar > 0) TocarSomDaPancada(dst); } };
				}
				return;
		}
	}

	/// <summary>Memoriza a origem do dano dado a um alvo: o som de pancada depende de quem atacou.</summary>
	private void MemorizarAtacante(Entity? src, Entity? dst)
	{
		// Self-hits and unknown entities are not recorded.
		if (src is null || dst is null || src == dst) return;
		// One entry per target id: a later attacker replaces the earlier one together with its
		// timestamp.
		ultimoAtacantePorAlvo[dst.Id] = (src, EffectManager.Now);
		// Past 600 entries the whole map is cleared, so sounds for every target are skipped until
		// their attackers are stored again.
		if (ultimoAtacantePorAlvo.Count > 600) ultimoAtacantePorAlvo.Clear();
	}
	/// <summary>Som de pancada no alvo, escolhido pelo atacante memorizado (vale por até 4 s; no máximo um a cada 70 ms por alvo).</summary>
	private void TocarSomDaPancada(Entity dst)
	{
		// A sound needs both a map root to attach to and a stored attacker for this target.
		if (_mapa?.Root is null || !ultimoAtacantePorAlvo.TryGetValue(dst.Id, out var h)) return;
		var agora = EffectManager.Now;
		// An entry older than 4000 ms, or whose attacker node has been freed, gives no sound.
		if (agora - h.Item2 > 4000 || !GodotObject.IsInstanceValid(h.Item1)) return;
		// Per-target throttle: after a sound at 1000 ms, one at 1050 ms is dropped and one at 1075
		// ms plays. This also stops OnAction's timer and MostrarDano from doubling a sound when
		// they fall within 70 ms of each other.
		if (ultimoSomDeGolpePorAlvo.TryGetValue(dst.Id, out var o) && agora - o < 70) return;
		// The slot is taken before the body check below, so a sound the body plays itself also
		// counts toward the 70 ms limit.
		ultimoSomDeGolpePorAlvo[dst.Id] = agora;
		if (ultimoSomDeGolpePorAlvo.Count > 600) ultimoSomDeGolpePorAlvo.Clear();
		if (dst.IsPlayerLike && dst.Sprite is not null && dst.Sprite.CorpoTemSons)
			return; // o próprio corpo já toca o som
		// A player-like target uses the sound for its own job, which may be null and so silent. A
		// monster struck by a player uses that player's weapon and job. Any other case picks a
		// random suffix from 1 to 4, because Next(4) returns 0 to 3.
		string? p = dst.IsPlayerLike
		? EvneVik.Data.SonsDeArma.DeQuemApanha(dst.Job)
		: h.Item1.Kind == EntityKind.Player
			? EvneVik.Data.SonsDeArma.DoAcerto(h.Item1.Weapon, h.Item1.Job)   // arma do jogador atacante
			: "_enemy_hit_normal" + (1 + System.Random.Shared.Next(4));
		if (p is not null) SoundManager.PlayAt(p, dst.Position, _mapa.Root);
	}

	/// <summary>Toca um som na posição do alvo (ou do próprio jogador, se o alvo não estiver na tela).</summary>
	private void TocarSomNoAlvo(string wav, uint target)
	{
		// When the target is not on screen, the sound plays at the local player; if that player is
		// also null, nothing plays.
		Entity? e = _entidades.TryGetValue(target, out var m) ? m : _jogador;
		if (e is not null && _mapa is not null) EvneVik.Effects.SoundManager.PlayAt(wav, e.Position, _mapa.Root);
	}

	/// <summary>Repete os sons registrados, cada um no seu intervalo.</summary>
	private void RepetirSonsEmLoop()
	{
		if (sonsEmLoopDoServidor.Count == 0) return;
		var agora = Godot.Time.GetTicksMsec();
		// copia as chaves: o dicionário é alterado dentro do loop
		foreach (var k in new List<string>(sonsEmLoopDoServidor.Keys))
		{
			// Each entry holds the sound file, the target id, the repeat interval in ms (count)
			// and the tick at which it is next due.
			var (wav, target, count, next) = sonsEmLoopDoServidor[k];
			if (agora < next) continue;
			TocarSomNoAlvo(wav, target);
			// The next due time is counted from the moment it actually played, so a late frame
			// shifts the schedule; a count of 0 plays on every call.
			sonsEmLoopDoServidor[k] = (wav, target, count, agora + (ulong)count);
		}
	}
	/// <summary>Com 90% do peso ou mais não se ataca nem usa habilidade; avisa no chat no máximo a cada 3 s.</summary>
	private bool PesoImpedeAtaque()
	{
		// Integer test for weight ≥ 90%: weight 900 and max 1000 gives 9000 ≥ 9000, so attacks are
		// blocked; 899 gives 8990 and attacks are allowed. The long math avoids overflow, and a
		// max of zero or less never blocks.
		if (_hud.MaxWeight <= 0 || _hud.Weight * 10L < _hud.MaxWeight * 9L) return false;
		double t = Godot.Time.GetTicksMsec();
		// Only the chat warning is throttled to once every 3000 ms; the method still returns true
		// on every call.
		if (t - ultimoAvisoDePesoEm > 3000) { ultimoAvisoDePesoEm = t; _hud.AddChat("Voce esta com 90% do peso ou mais: nao pode atacar nem usar habilidades.", new Color(1f, 0.55f, 0.45f), ChatKind.System); }
		return true;
	}
	private void MostrarDano(Entity alvo, int hpOrHeal, bool mine, bool eNoJogador)
	{
		if (_camera?.Camera is null || !GodotObject.IsInstanceValid(alvo)) return;
		// Text scale is 60 divided by camera distance (floored at 10), clamped to 0.6..1.6:
		// distance 50 gives 1.2, distance 100 gives 0.6.
		float s = Mathf.Clamp(60f / Mathf.Max(10f, _camera.Distance), 0.6f, 1.6f);
		// som da pancada
		if (hpOrHeal > 0) TocarSomDaPancada(alvo);
		if (hpOrHeal <= 0 && !MostrarErros) return;   // "Errou" só aparece com /error
		// The target counts as the player either by reference or by an id equal to the account id.
		eNoJogador |= ReferenceEquals(alvo, _jogador) || alvo.Id == Session.AccountId;
		// Checked in order: miss, then damage on the player, then the player's own damage, else
		// plain.
		var style = hpOrHeal <= 0 ? FloatingText.Style.Miss
		: eNoJogador ? FloatingText.Style.Hurt
		: mine ? FloatingText.Style.Damage
		: FloatingText.Style.Plain;
		if (Core.Log.Diag) Core.Log.Info($"[dano] {hpOrHeal} em {alvo.Name} (id {alvo.Id}, tipo {alvo.Kind}) noJogador={eNoJogador} estilo={style}");
		FloatingText.Number(Entity.NameLayer, _camera.Camera, alvo,
							hpOrHeal > 0 ? hpOrHeal.ToString("N0") : Lang.T("Errou"), style, s);
		// The hit counter is shown only for damage on monsters, never for damage on the player.
		if (hpOrHeal > 0 && !eNoJogador && alvo.Kind == EntityKind.Monster) MostrarContagemDeGolpes(alvo, s);
		if (style == FloatingText.Style.Critical)   // texto CRITICO! subindo
		{
			var crit = FloatingText.Spawn(Entity.NameLayer, _camera.Camera, alvo, Lang.T("CRITICO!"),
										  new Color(1f, 0.55f, 0.15f), 12, new Vector2(0, -104f * s));
			// contorno vermelho escuro em volta do laranja
			crit.AddThemeColorOverride("font_outline_color", new Color(0.25f, 0.05f, 0f));
			crit.PopFrom = 1.6f; crit.Duration = .9f; crit.RiseSpeed = 20f;
		}
	}
	/// <summary>Atualiza o nome na tela quando o servidor manda o de uma entidade (o que vem depois de '#' não aparece).</summary>
	private void ShowName(uint id, string name)
	{
		if (_entidades.TryGetValue(id, out var e))
		{
			// Everything from the first '#' is dropped: "Ana#12" shows as "Ana".
			int h = name.IndexOf('#'); e.Name = h >= 0 ? name[..h] : name; e.UpdateName();
		}
	}
	/// <summary>Tira o "nome : " do começo da fala, para o balão mostrar só o texto.</summary>
	private static string TirarNomeDaFala(string fala)
	{
		// Ordinal search for the first " : ": "Ana : oi : tudo" becomes "oi : tudo", and text
		// without the separator is returned unchanged.
		int i = fala.IndexOf(" : ", StringComparison.Ordinal);
		return i < 0 ? fala : fala[(i + 3)..];
	}
	private void OnChat(Packet p)
	{
		var autor = BitConverter.ToUInt32(p.Data, 4);
		// The author id is at offset 4; the text runs from byte 8 to the end of the packet.
		string txt = Core.Enc.ToDisplay(new BinReader(p.Data, 8).FixedString(p.Data.Length - 8));
		if (CharSelectScreen.EhFalaDosPontos(txt)) return;   // fala dos pontos, não vai para o chat comum
		// Authors missing from _entidades are treated as players.
		bool eNPC = _entidades.TryGetValue(autor, out var no) && no.Kind is EntityKind.Npc or EntityKind.NpcEvent;
		// NPC speech always goes to chat; player speech goes there only when chat hiding is off,
		// and each is tagged with its own translator source.
		if (eNPC || !SemConversaNoChat) _hud.AddGameChat(txt, Godot.Colors.White, ChatKind.General, eNPC ? Core.Translator.Source.NpcChat : Core.Translator.Source.PlayerChat);
		// Player speech is passed to ChatRooms whatever the chat-hiding setting is.
		if (!eNPC) ChatRooms.Fala(txt);
		// balão acima de quem falou
		if (!eNPC && no is not null && !SemConversaNoBalao) no.Falar(TirarNomeDaFala(txt));
	}
	// ================================= Chat whisper ==================================

	private void OnWhisper(Packet p)  // nick (24) + mensagem
	{
		// The sender's nick is a fixed 24 bytes at offset 8, and the message runs from byte 33 to
		// the end.
		var de = Core.Enc.ToDisplay(new BinReader(p.Data, 8).FixedString(24));
		var txt = Core.Enc.ToDisplay(new BinReader(p.Data, 33).FixedString(p.Data.Length - 33));
		// Kept for /r and for the auto-reply below.
		ultimoQueSussurrou = de;
		ResponderCochichoAutomaticamente(de);
		// The message goes to the yellow chat line only when Recebeu reports that no conversation
		// window is showing it.
		var aberta = PmWindow.Recebeu(de, txt);
		// sem janela de conversa aberta: vai para o chat, em amarelo
		if (!aberta) _hud.AddGameChat("(" + de + ") : " + txt, new Color(1f, 0.85f, 0.3f),
ChatKind.Whisper, Core.Translator.Source.PlayerChat);
	}

	/// <summary>Emoção de uma entidade na tela.</summary>
	private void OnEmotion(Packet p)
	{
		// The entity id is at offset 2 and the emotion byte at offset 6; emotions for unknown
		// entities are ignored.
		if (!_entidades.TryGetValue(BitConverter.ToUInt32(p.Data, 2), out var e)) return;
		ShowEmotion(e, p.Data[6]);   // emoção
	}

	/// <summary>Mostra a emoção recebida: visual próprio, imagem ou quadro da folha de emoções.</summary>
	private void ShowEmotion(Entity src, int tipo)
	{
		// Three fallbacks in order: a dedicated visual, then an image texture, then a frame of the
		// emotion sheet.
		if (Emotes.De(tipo) is not null) { EmoteVisual.Mostrar(src, tipo); return; }
		var imagem = EmotesRo.Textura(EmotesRo.De(tipo));
		if (imagem is not null) { _efeitos?.EmoteImagem(src, imagem); return; }
		_efeitos?.Emote(src, EmotesRo.Quadro(tipo));
	}

	/// <summary>
	/// Sends at most one emotion every 2.05 s. Within that window only the latest request is kept,
	/// and a timer is scheduled only when none is pending (emocaoPendente &lt; 0). Example: sent at
	/// 10.0 s and asked again at 11.0 s gives a timer of 1.05 s.
	/// </summary>
	private void EnviarEmocaoComIntervalo(int tipo)
	{
		if (GameClient.Instance.Map is null) return;
		double now = Godot.Time.GetTicksMsec() / 1000.0;
		double restante = 2.05 - (now - ultimaEmocaoEnviadaEm);
		if (restante > 0)
		{ if (emocaoPendente < 0) GetTree().CreateTimer(restante, processAlways: true).Timeout += EnviarEmocaoPendente; emocaoPendente = tipo; return; }
		ultimaEmocaoEnviadaEm = now;
		GameClient.Instance.Map.Send(new PacketWriter(0xbf, 3).U8(tipo), false);
	}
	private void OnMonsterHp(Packet p)  // aid(4) + hp(4) + max(4)
	{
		// 14 bytes are needed: a 2-byte header plus three 4-byte values.
		if (p.Data.Length < 14) return;
		var aid = BitConverter.ToUInt32(p.Data, 2);
		if (!_entidades.TryGetValue(aid, out var e)) return; // inclui o próprio jogador
		e.Hp = BitConverter.ToInt32(p.Data, 6);
		e.MaxHp = BitConverter.ToInt32(p.Data, 10);
	}
	/// <summary>
	/// type selects which look slot changes, a is its new value, and val2 is read only as the
	/// shield for type 2.
	/// </summary>
	private void OnSpriteChange(Packet p)
	{
		var aid = BitConverter.ToUInt32(p.Data, 2);
		int type = p.Data[6];
		int a = BitConverter.ToInt32(p.Data, 7);
		int val2 = BitConverter.ToInt32(p.Data, 11);
		// A class change is first offered to SwapUnitEffect; if it takes it, the entity is left
		// untouched, even when the id is not in _entidades.
		if (type == 0 && SwapUnitEffect(aid, a)) return;
		if (!_entidades.TryGetValue(aid, out var e)) return;
		switch (type)
		{
			case 0:                           // classe
				e.Job = a;
				if (ReferenceEquals(e, _jogador))
				{
					var me = Session.Current;
					if (me is not null)
					{
						Core.Log.Info($"[visual] servidor mudou minha classe visivel: {a} (de verdade {me.Job}, armadura de forma: {EquipouItemEspecial()})");
						// rec is true within 6000 ms after classeVisualLiberadaEmMs.
						bool rec = Godot.Time.GetTicksMsec() - classeVisualLiberadaEmMs < 6000;
						// A class equal to the real one clears the visual override. Otherwise the
						// override is kept only with the special item, a recent release or one of
						// the three listed values, and the break then skips the real class update
						// below.
						if (a == me.Job) me.JobVisual = 0;
						else if (EquipouItemEspecial() || rec || a is 4048 or 4241 or 4316)
						{ me.JobVisual = a; e.ApplyStates(true); break; }   // só o visual muda; a classe real fica
						else me.JobVisual = 0;
					}
				}
				// Reached for the local player when the new class is taken as the real one, so the
				// session, the HUD class and the states all follow it.
				if (ReferenceEquals(e, _jogador))
				{
					if (Session.Current is not null) Session.Current.Job = a;
					_hud.TrocarClasse(a); e.ApplyStates(true);
				}
				break;
			case 1:  e.Hair = a; break;                              // cabelo
			case 2:  e.Weapon = a; e.Shield = val2; break;           // arma e escudo
			case 3:  e.HeadBottom = a; break;
			case 4:  e.HeadTop = a; break;
			case 5:  e.HeadMid = a; break;
			case 6:  e.HairColor = a; break;
			case 7:  e.ClothesColor = a; break;
			case 8:  e.Shield = a; break;
			case 12: e.Robe = a; break;                              // capa
			case 13: e.BodyStyle = a;                                // roupa
				if (ReferenceEquals(e, _jogador) && Session.Current is not null) { Session.Current.Body = a; Core.Log.Info($"[visual] servidor mudou minha roupa: {a} (desenho: {SpritePaths.RoupaPath(e.Job, e.Sex, a) ?? "normal"})"); }
				break;
			case 9: case 10: case 11: return; // não usados
			default: return;
		}
		// Copies the entity's look back into Session.Current; Job and Body are written in their
		// own cases above.
		if (ReferenceEquals(e, _jogador) && Session.Current is not null)
		{
			var me = Session.Current;
			me.Hair = e.Hair; me.HairColor = e.HairColor; me.ClothesColor = e.ClothesColor;
			me.HeadTop = e.HeadTop; me.HeadMid = e.HeadMid; me.HeadBottom = e.HeadBottom;
			me.Robe = e.Robe; me.Weapon = e.Weapon; me.Shield = e.Shield;
			if (type == 2 || type == 8) Core.Log.Info($"[visual] servidor mudou minha arma/escudo: tipo {type}, arma {e.Weapon}, escudo {e.Shield}");
		}
		// Runs for every handled type; types 9 to 11 and unknown types returned earlier without a
		// refresh.
		e.RefreshLook();
		// o retrato não muda com arma ou escudo
		if (ReferenceEquals(e, _jogador) && type is not (2 or 8))
			_hud.AtualizarRetrato(new CharInfo { Job = e.Job, Sex = e.Sex, Hair = e.Hair, HairColor = e.HairColor, ClothesColor = e.ClothesColor,
												 HeadTop = e.HeadTop, HeadMid = e.HeadMid, HeadBottom = e.HeadBottom, Robe = e.Robe });
	}

	private void AplicarParametro(int tipo, long valor)
	{
		// Every parameter first goes to AoMudarStatus and CharStats, then to the session, then to
		// the HUD and the player entity. RefreshStatus runs at the end for every type, including
		// unknown ones.
		AoMudarStatus(tipo, valor);
		CharStats.OnParam(tipo, valor);
		if (Session.Current is { } meta)
			switch (tipo)
			{
				case 3: case 4: case 9: case 10: break;
				case 5: meta.Hp = (int)valor; break;
				case 6: meta.MaxHp = (int)valor; break;
				case 7: meta.Sp = (int)valor; break;
				case 8: meta.MaxSp = (int)valor; break;
				case 11: meta.BaseLevel = (int)valor; break;
				case 55: meta.JobLevel = (int)valor; break;
				case 1: meta.BaseExp = valor; break;
				case 2: meta.JobExp = valor; break;
				case 20: meta.Zeny = (int)valor; break;
			}
		switch (tipo)
		{
			case 0:   // velocidade
				// The session keeps speed as a short, while the entity gets the full value.
				if (Session.Current is not null) Session.Current.Speed = (short)valor;
				if (_jogador is not null) { if (Core.Log.Diag) Core.Log.Info($"[diag] velocidade (status): {_jogador.Speed} -> {valor}"); _jogador.Speed = valor; }
				break;
			case 5:   // HP
				// Called before _hud.Hp is overwritten, so the HUD still holds the previous HP
				// during the call.
				TrackHpGain((int)valor);
				_hud.Hp = (int)valor;
				if (_jogador is not null) _jogador.Hp = (int)valor;
				// HP at zero or below plays the player's death.
				if (valor <= 0) _jogador?.Die();
				break;
			case 6: _hud.MaxHp = (int)valor; if (_jogador is not null) _jogador.MaxHp = (int)valor; break;
			case 7: _hud.Sp = (int)valor; if (_jogador is not null) _jogador.Sp = (int)valor; break;
			case 8: _hud.MaxSp = (int)valor; if (_jogador is not null) _jogador.MaxSp = (int)valor; break;
			case 11:
				// The celebration needs the map to be ready, a level already known (> 0, so the
				// first value after entering does not trigger it) and a higher new value.
				if (_mapaPronto && _hud.BaseLevel > 0 && valor > _hud.BaseLevel) { _hud.Toast(Core.Lang.F("Nivel de base {0}!", valor), new(1f, .85f, .3f), "▲"); EvneVik.Effects.SoundManager.PlayUi("levelup", .8f); _jogador?.Sprite?.Comemorar(4d); }
				_hud.BaseLevel = (int)valor; break;
			case 55:
				if (_mapaPronto && _hud.JobLevel > 0 && valor > _hud.JobLevel) { _hud.Toast(Core.Lang.F("Nivel de classe {0}!", valor), new(.5f, .85f, 1f), "▲"); EvneVik.Effects.SoundManager.PlayUi("effect/st_job_level_up", .8f); _jogador?.Sprite?.Comemorar(4d); }
				_hud.JobLevel = (int)valor; break;
			case 1: _hud.BaseExp = valor; break;
			case 2: _hud.JobExp = valor; break;
			case 22: _hud.NextBaseExp = valor; break;
			case 23: _hud.NextJobExp = valor; break;
			case 20: _hud.Zeny = valor; break;
			case 24: _hud.Weight = (int)valor; break;
			case 25: _hud.MaxWeight = (int)valor; break;
			case 3: case 4: case 9: case 10: case 21: break;
		}
		_hud.RefreshStatus();
	}

	// ================================= Chat: barra de comandos ==================================
	private void EnviarChat(string msg)
	{
		if (string.IsNullOrWhiteSpace(msg) || GameClient.Instance.Map is null) return;
		if (msg[0] == '/') { ExecutarComando(msg); return; }
		// @fulano → mensagem privada
		if (msg[0] == '@' && SussurrarSeConhecido(msg)) return;
		if (msg[0] == '$') { Guild.Chat?.Invoke(msg.TrimStart('$').Trim()); return; } // $fala → chat de guilda
		if (msg[0] == '%') { EnviarChatDoGrupo(msg.TrimStart('%').Trim()); return; }                 // %fala → chat de grupo
		// o pacote leva "nome : fala"
		string line = Core.Enc.ToDisplay(Session.Current!.Name) + " : " + msg;
		var w = new PacketWriter(0xf3, line.Length + 8).U16(0);
		w.Bytes(Core.Enc.FromDisplay(line)).U8(0);
		GameClient.Instance.Map.Send(w, true);
	}
	private bool ComandoSubirAtributo(string msg)
	{
		// Matches three letters, '+' and an optional number: "/str+" gives 1 and "/agi + 5" gives
		// 5. A number too large for TryParse also falls back to 1.
		var m = System.Text.RegularExpressions.Regex.Match(msg.Trim().ToLowerInvariant(), @"^/([a-z]{3})\s*\+\s*(\d+)?$");
		if (!m.Success) return false;
		int lvl = m.Groups[2].Success && int.TryParse(m.Groups[2].Value, out int n) ? n : 1;
		// "/str+0" counts as handled but sends nothing.
		if (lvl <= 0) return true;
		int i = Array.IndexOf(nomesDosAtributosBasicos, m.Groups[1].Value);
		int p = Array.IndexOf(nomesDosAtributosTrait, m.Groups[1].Value);
		// Basic attributes send 13 + index with at most 255 points; trait attributes send 219 +
		// index with at most 999. An unknown three-letter name returns false, so other commands
		// are tried.
		if (i >= 0) GameClient.Instance.Map?.Send(new PacketWriter(187, 5).U16(13 + i).U8(Math.Min(lvl, 255)), false);
		else if (p >= 0) GameClient.Instance.Map?.Send(new PacketWriter(0xb24, 6).U16(219 + p).U16(Math.Min(lvl, 999)), false);
		else return false;
		return true;
	}
	private void ExecutarComando(string msg)
	{
		// Order matters: attribute raises, then ComandoChat, then the quick-swap aliases. Those
		// aliases match only the whole trimmed text, so "/troca texto" reaches the trade-channel
		// case instead.
		if (ComandoSubirAtributo(msg)) return;
		if (ComandoChat(msg)) return;
		string cmdRaw = msg.Trim().ToLowerInvariant();
		if (cmdRaw is "/troca" or "/trocarapida" or "/equipswitch") { TrocaRapidaWindow.Alternar(); return; }
		string cmd = msg.Split(' ', 2)[0].ToLowerInvariant();
		switch (cmd)
		{
			case "/colecao" or "/colecoes": AlternarColecoes(); break;
			case "/roleta": PedirAbrirRoleta(); break;
			case "/fecharcompra": FecharLojaDeCompra(); break;
			case "/mercenario" or "/merc": AlternarMercenario(false); break;
			case "/cash" or "/loja": AbrirLojaDoacao(); break;
			case "/blacksmith" or "/ferreiros": PedirRanking(0); break;
			case "/alchemist" or "/alquimistas": PedirRanking(1); break;
			case "/taekwon" or "/taekwons": PedirRanking(2); break;
			case "/pk": PedirRanking(3); break;
			case "/bg": PedirCampoDeBatalha(msg.Split(' ', 2).Length > 1 ? msg.Split(' ', 2)[1] : "", 1); break;
			case "/bgsair": if (msg.Split(' ', 2).Length > 1) GameClient.Instance.Map?.Send(new PacketWriter(0x8da, 26).Fixed(msg.Split(' ', 2)[1].Trim(), 24, true), false); break;
			case "/guildskill" or "/habilidadesguilda": MostrarHabilidadesDaGuilda(); break;
			case "/aliancas" or "/alliance": MostrarAliancasDaGuilda(); break;
			case "/cargo": MudarCargoDaGuilda(msg.Split(' ', 2).Length > 1 ? msg.Split(' ', 2)[1] : ""); break;
			case "/bank" or "/banco": PedirAbrirBanco(); break;
			case "/pontos" or "/goldpc": ChamarNpcGoldPc(); break;
			case "/presenca" or "/attendance": PedirPresenca(); break;
			case "/fps": GraphicsSettings.MostrarFps = !GraphicsSettings.MostrarFps; ClientConfig.Save(); _hud.AddChat(Lang.T(GraphicsSettings.MostrarFps ? "Contador de FPS ligado. [/fps ON]" : "Contador de FPS desligado. [/fps OFF]"), new Color(.7f, .85f, 1f), ChatKind.System); break;
			case "/assist" or "/assistente" or "/auto":
				_hud.AssistenteWin.Toggle(); break;
			// /w → /sussurro, /organize → /criargrupo, /invite → /convidar; /r responde o último whisper recebido;
			// /trade → /comercio, /m e /global → /mundial.
			case "/onde" or "/where":
				if (_jogador is not null) _hud.AddChat($"{Data.MapNames.Display(_mapa.MapName)} ({_mapa.MapName}) : {Mathf.RoundToInt(_jogador.CellX)}, {Mathf.RoundToInt(_jogador.CellY)}", new Color(.6f, .9f, 1), ChatKind.General);
				break;
			case "/weather" or "/clima": ComandoClima(msg.Split(' ', 2).Length > 1 ? msg.Split(' ', 2)[1].Trim() : ""); break;
			case "/chuva": ComandoClima("chuva"); break;
			case "/tempestade": ComandoClima("tempestade"); break;
			case "/neve": ComandoClima("neve"); break;
			case "/neblina": ComandoClima("neblina"); break;
			case "/raio": _clima.Strike(true); break;
			case "/hora": ComandoHora(msg.Split(' ', 2).Length > 1 ? msg.Split(' ', 2)[1].Trim() : ""); break;   // /hora ou /hora +3
			case "/tremor" or "/quake": CameraRig.SemTremor = !CameraRig.SemTremor; ClientConfig.Save(); _hud.AddChat(Lang.T(CameraRig.SemTremor ? "Tremor de tela desligado. [/quake OFF]" : "Tremor de tela ligado. [/quake ON]"), new Color(.7f, .85f, 1f), ChatKind.System); break;
			// Toggles effects, saves the setting and sends the new state to the server as 1 or 0.
			case "/efeitos" or "/effect" or "/efeito": _efeitos?.Desligar(!EffectManager.Desligados); ClientConfig.Save();
				GameClient.Instance.Map?.Send(new PacketWriter(0x21D, 6).U32((uint)(EffectManager.Desligados ? 1 : 0)), false);
				_hud.AddChat(Lang.T(EffectManager.Desligados ? "Efeitos desligados. [/effect OFF]" : "Efeitos ligados. [/effect ON]"), new Color(.7f, .85f, 1f), ChatKind.System); break;
			case "/comercio" or "/troca" or "/trade" or "/t":
				// The text after the command and one space is used: "/t oi" sends "oi".
				FalarNoCanal("#trade", msg.Length > cmd.Length ? msg[(cmd.Length + 1)..] : ""); break;
			case "/mundial" or "/global" or "/world" or "/m":
				FalarNoCanal("#global", msg.Length > cmd.Length ? msg[(cmd.Length + 1)..] : ""); break;
			case "/sentar" or "/sit": AlternarSentar(true); break;
			case "/levantar" or "/stand": AlternarSentar(false); break;
			case "/online" or "/quem" or "/who": GameClient.Instance.Map?.Send(new PacketWriter(0xc1, 2), false); break;
			case "/w":
				// "/w" followed by anything whispers; a bare "/w" asks for the online list.
				if (msg.Trim().Length != cmd.Length) { SussurrarPorComando(msg.Length > cmd.Length ? msg[(cmd.Length + 1)..] : ""); break; }
				GameClient.Instance.Map?.Send(new PacketWriter(0xc1, 2), false); break; // "/w" sozinho pede a lista de online
			case "/sussurro" or "/pm":
				SussurrarPorComando(msg.Length > cmd.Length ? msg[(cmd.Length + 1)..] : ""); break;
			case "/r":
				if (ultimoQueSussurrou is null) { _hud.AddChat("Ninguem sussurrou para voce ainda.", new Color(1f, .7f, .4f), ChatKind.Whisper); break; }
				// msg[3..] skips "/r ", so "/r oi" sends "oi".
				EnviarPm(ultimoQueSussurrou, msg.Length > 3 ? msg[3..] : "");
				break;
			case "/organize" or "/criargrupo":
				string gname = msg.Length > cmd.Length ? msg[(cmd.Length + 1)..].Trim() : "";
				if (gname.Length == 0) { _hud.AddChat("Uso: /criargrupo NomeDoGrupo", new Color(1f, .7f, .4f), ChatKind.System); break; }
				Party.Create?.Invoke(gname); break;
			case "/convidar" or "/invite":
				string invName = msg.Length > cmd.Length ? msg[(cmd.Length + 1)..].Trim().Trim('"') : "";
				if (invName.Length == 0) { _hud.AddChat("Uso: /convidar NomeDoPersonagem", new Color(1f, .7f, .4f), ChatKind.System); break; }
				Party.Invite?.Invoke(invName); break;
			case "/criarguilda" or "/guild":
				string gname2 = msg.Length > cmd.Length ? msg[(cmd.Length + 1)..].Trim() : "";
				if (gname2.Length == 0) { _hud.AddChat("Uso: /criarguilda NomeDaGuilda (precisa de Emperium)", new Color(1f, .7f, .4f), ChatKind.System); break; }
				Guild.Create?.Invoke(gname2); break;
			case "/sairgrupo" or "/leave": Party.Leave?.Invoke(); break;
			default:
				// Unknown commands are tried as emote names without the slash, first as 3D emotes
				// and then in the classic table.
				if (Emotes.DoComando(cmd.Substring(1)) is { } em3d) { EnviarEmocaoComIntervalo(em3d.Numero); break; }
				var em = EmotesRo.DoComando(cmd.Substring(1));
				if (em is not null) { EnviarEmocaoComIntervalo(em.Tipo); break; }
				_hud.AddChat("Comando desconhecido.", new Color(1f, .5f, .5f), ChatKind.General); break;
		}
	}

	private void SussurrarPorComando(string resto)
	{
		// A quoted name may hold spaces: "\"Ana Li\" oi" sends "oi" to "Ana Li". A missing closing
		// quote, or an unquoted name with no space after it, shows usage instead; a quoted name
		// with no text still sends an empty message.
		resto = resto.Trim();
		string to; string texto;
		if (resto.StartsWith('"'))
		{
			var fim = resto.IndexOf('"', 1);
			if (fim < 0) { _hud.AddChat("Uso: /w \"Nome\" mensagem", new Color(1f, .7f, .4f), ChatKind.Whisper); return; }
			to = resto.Substring(1, fim - 1); texto = resto[(fim + 1)..].Trim();
		}
		else
		{
			int esp = resto.IndexOf(' ');
			if (esp < 0) { _hud.AddChat("Uso: /w Nome mensagem  (nomes com espaco entre aspas)", new Color(1f, .7f, .4f), ChatKind.Whisper); return; }
			to = resto[..esp]; texto = resto[(esp + 1)..].Trim();
		}
		EnviarPm(to, texto);
	}
}
