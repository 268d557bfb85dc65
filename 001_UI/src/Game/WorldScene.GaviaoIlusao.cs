/*
 * Runs several WorldScene features that share the player (_jogador), the map (_mapa), the packet
 * handler table (_handlers) and one random source (sorteioDaIlusao). The hawk mode leaves a
 * look-alike body on the ground while the real player is hidden and flies. Shouted skill names and
 * other floating text are drawn over entities. Packet ids are mapped to handlers, and the friends,
 * mail, storage, cart and vending delegates are wired to senders. The per-frame updates fade a
 * death tint and an illusion overlay that spawns short-lived fake entities, and turn held keys or
 * the stick into camera-relative walking. Shop signs are kept in a dictionary keyed by account id.
 */
using Godot;
using EvneVik.Core;
using EvneVik.Data;
using EvneVik.Effects;
using EvneVik.Net;
using EvneVik.Render;
using EvneVik.UI;
using EvneVik.World;
using System;
using System.Collections.Generic;
using System.Linq;

namespace EvneVik.Game;

public partial class WorldScene
{
	/// <summary>
	/// Sets the SemCorAlvo flag to 1 or 0. Turning on builds a player-looking Entity with Id 0 that
	/// copies the player's appearance, places it on the rounded cell and gives it the player's
	/// bars. The copiaDoCorpo null check means a second "on" while already on only repeats the chat
	/// line. Turning off goes through Desfazer.
	/// </summary>
	void Revistar(bool on)
	{
		GraphicsManager.SemCorAlvo = on ? 1f : 0f;
		if (on && _jogador is not null && _mapa is not null && copiaDoCorpo is null)
		{
			var sim = new Entity { Id = 0, Kind = EntityKind.Player,
				Job = _jogador.Job, Sex = _jogador.Sex, Hair = _jogador.Hair,
				HairColor = _jogador.HairColor, ClothesColor = _jogador.ClothesColor,
				HeadTop = _jogador.HeadTop, HeadMid = _jogador.HeadMid, HeadBottom = _jogador.HeadBottom,
				Weapon = _jogador.Weapon, Shield = _jogador.Shield, Robe = _jogador.Robe,
				BodyStyle = _jogador.BodyStyle, ServerDir = _jogador.ServerDir };
			_mapa.Root.AddChild(sim);
			sim.Init(_mapa);
			sim.SetPosition((int)Mathf.Round(_jogador.CellX), (int)Mathf.Round(_jogador.CellY));
			sim.BarsProvider = _jogador.BarsProvider;
			copiaDoCorpo = sim;
			// The provider is saved so Desfazer can give it back, and it is cleared on the player
			// so the bars show only over the copy.
			barrasGuardadas = _jogador.BarsProvider;
			_jogador.BarsProvider = null;
			_jogador.SemDesenho = true;
			_jogador.Voa = true;
			_jogador.ApplyStates(true);
			gaviao = GaviaoEspiritual.Criar(_jogador, _mapa);
		}
		else if (!on) Desfazer();
		_hud?.AddChat(on ? Lang.T("Voce virou um gaviao. Ninguem te ve, e voce so pode olhar - mas voa por cima de tudo.")
			               : Lang.T("Voce voltou para o corpo."),
			new Color(0.75f, 0.8f, 0.95f), ChatKind.System);
	}
	/// <summary>
	/// Frees the hawk and the copy when they are still valid, but always nulls both fields. A
	/// repeated call then finds them null and only resets the player's flags. The bars are restored
	/// only if a provider was saved.
	/// </summary>
	void Desfazer()
	{
		if (gaviao is not null) { if (GodotObject.IsInstanceValid(gaviao)) gaviao.QueueFree(); gaviao = null; }
		if (copiaDoCorpo is not null) { if (GodotObject.IsInstanceValid(copiaDoCorpo)) copiaDoCorpo.QueueFree(); copiaDoCorpo = null; }
		if (_jogador is not null && GodotObject.IsInstanceValid(_jogador))
		{
			if (barrasGuardadas is not null) _jogador.BarsProvider = barrasGuardadas;
			_jogador.SemDesenho = false;
			_jogador.Voa = false;
			_jogador.ApplyStates(true);
		}
		barrasGuardadas = null;
	}
	/// <summary>
	/// Drops the effect tag of every entry in cancoesNoChao, then frees every still-valid node in
	/// unidadesNoChao. Both collections end up empty.
	/// </summary>
	void LimparFacadas()
	{
		foreach (var f in cancoesNoChao) _efeitos?.RemoveTag(f.Marca);
		cancoesNoChao.Clear();
		foreach (var n in unidadesNoChao.Values)
			if (n is not null && GodotObject.IsInstanceValid(n)) n.QueueFree();
		unidadesNoChao.Clear();
	}
	// Exclamacao estilo RO -- "!!" -- como texto que sobe e some, no movimento do GRITO.
	void GritouSkill(Entity quem, int id)
	{
		// Only players, homunculi and mercenaries shout, and skills listed in
		// skillsSemPoseNemGrito never do.
		if (quem is null || id == 0) return;
		if (quem.Kind != EntityKind.Player && quem.Kind != EntityKind.Homunculus && quem.Kind != EntityKind.Merc) return;
		if (skillsSemPoseNemGrito.Contains(id)) return;
		var agora = EffectManager.Now;
		// The throttle is keyed by (entity id, skill id). A shout at Now=1000 blocks that same
		// pair until 1250. It is stamped before the name lookup, so a skill with no shout name is
		// throttled too.
		if (ultimoGritoDeSkill.TryGetValue((quem.Id, id), out var ultimo) && agora - ultimo < 250) return;
		ultimoGritoDeSkill[(quem.Id, id)] = agora;
		var nome = SkillDb.NomeDoGrito(id);
		if (string.IsNullOrEmpty(nome)) return;
		var cam = _camera?.Camera;
		if (cam is null || !GodotObject.IsInstanceValid(quem)) return;
		// Logo ACIMA da cabeca, pela projecao 2D da camera.
		var alto = (quem.Sprite?.AlturaCelulas ?? 1.6f) + 0.35f;
		// Both the feet and a point alto units along the camera's up axis are projected to the
		// screen, so subida is the on-screen head height and is negative when the head is above
		// the feet.
		var pe = cam.UnprojectPosition(quem.GlobalPosition);
		var ca = cam.UnprojectPosition(quem.GlobalPosition + cam.GlobalTransform.Basis.Y * alto);
		float subida = ca.Y - pe.Y;
		var i = FloatingText.Spawn(Entity.NameLayer, cam, quem, nome + " !!",
			new Color(1f, 0.96f, 0.75f), 18, new Vector2(0, Mathf.Min(subida, -40f) - 10f));
		i.Duration = 1.1f;
		i.RiseSpeed = 8f;
	}
	void FloatNoMundo(Entity alvo, string texto, Color cor, int size,
		float subida = -70f, float duracao = 1f, float deriva = 40f)
	{
		var cam = _camera?.Camera;
		if (cam is null || !GodotObject.IsInstanceValid(alvo)) return;
		// The scale shrinks the lift as the camera moves away: distance 50 gives 1.2, anything up
		// to 37.5 clamps to 1.6, and 100 clamps to 0.6. With the default -70 at distance 50, the
		// text starts 84 px up.
		var esc = Mathf.Clamp(60f / Mathf.Max(10f, _camera.Distance), 0.6f, 1.6f);
		var i = FloatingText.Spawn(Entity.NameLayer, cam, alvo, texto, cor, size,
			new Vector2(0, subida * esc));
		i.Duration = duracao;
		i.RiseSpeed = deriva;
	}
	/// <summary>
	/// Maps server packet ids to handlers. The UI delegates (Friends, Mail, AgenciaWindow) are
	/// pointed at methods that send the named catalog packets.
	/// </summary>
	void RegistrarPacotes()
	{
		_handlers[0x201] = (p) => OnFriendsList(p);
		_handlers[0x206] = OnFriendLogin;
		_handlers[0x207] = (p) => OnFriendRequest(p);
		_handlers[0x209] = OnFriendOutcome;
		_handlers[0x20A] = (p) => OnFriendRemoved(p);
		Friends.Add = SendRequest;
		Friends.Remove = (f) => RemoveFriend(f);
		_handlers[0x9E7] = OnMailUnread;
		_handlers[0xAC2] = (p) => OnMailList(p);
		_handlers[0xB63] = OnMailRead;
		_handlers[0x9F2] = OnMailZenyResult;
		_handlers[0x9F4] = OnMailItemResult;
		_handlers[0x9F6] = (p) => OnMailDeleted(p);
		_handlers[0xA12] = OnMailRecipientCheck;
		_handlers[0xA51] = (p) => OnMailNameCheck(p);
		_handlers[0xB3F] = OnAttachResult;
		_handlers[0xA07] = (p) => OnMailAttachResult(p);
		_handlers[0x9ED] = (p) => OnMailWriteResult(p);
		AgenciaWindow.PedirEntrada = RequestAgencyJoin;
		_handlers[0xAE7] = (p) => OnAgencyRequest(p);
		_handlers[0xAFA] = OnPartyJoinReq;

		// PacketCatalog.Enviar takes a packet name followed by alternating field names and values.
		Mail.Open = () => PacketCatalog.Enviar(MapClient(), "MailboxOpen");
		Mail.Refresh = () => PacketCatalog.Enviar(MapClient(), "MailRefresh");
		Mail.RequestRead = ReadMail;
		Mail.TakeZeny = TakeMailZeny;
		Mail.TakeItems = TakeMailItems;
		Mail.Delete = DeleteMail;
		Mail.BeginWrite = OpenMailWrite;
		Mail.CheckName = (rcpt) => PacketCatalog.Enviar(MapClient(), "MailRecipientCheck", "recipient", rcpt);
		Mail.AttachItem = (it, amt) => PacketCatalog.Enviar(MapClient(), "MailAttach", "invIndex", it.Index, "amount", amt);
		Mail.DetachItem = DetachMailItem;
		Mail.CancelWrite = CancelMailWrite;
		Mail.Send = (rcpt, nid, title, body, zeny) => PacketCatalog.Enviar(MapClient(), "MailSend",
			"receiver", rcpt, "charId", nid, "title", title, "msg", body, "zenyAmount", zeny);
	}
	/// <summary>
	/// True only while a player exists and the buff bar shows the illusion status.
	/// </summary>
	bool EuSouUmaIlusao => _jogador is not null && BuffBar.Ativo(IdIlusao);
	static int IdIlusao
	{ get
		{
			// The status id is looked up by name and cached in a static field. While the lookup
			// gives a non-positive id, it is retried on every read and the fixed fallback is
			// returned.
			if (idDoEfstIlusao <= 0) idDoEfstIlusao = BuffBar.IdDoEfst("EFST_ILLUSION");
			return idDoEfstIlusao > 0 ? idDoEfstIlusao : 34;
		} }
	void AtualizarEfeitos(double dt)
	{
		// The death tint is updated before the illusion overlay, once per call.
		AtualizarMorte(dt);
		AtualizarAlucinacao(dt);
	}
	void AtualizarMorte(double dt)
	{
		// The target is 0.5 if any status in statusQueContamComoMorte is active, otherwise 1.
		const float MORTA = 0.5f, VEL_TINTA = 0.005f;
		bool morto = false;
		if (_jogador is not null)
			foreach (var s in statusQueContamComoMorte)
				if (BuffBar.Ativo(s)) { morto = true; break; }
		float alvo = morto ? MORTA : 1f;
		var tint = MapView.TintoDeStatus;
		// Returns early once R and G sit at the target, so ApplyLight is not called every frame.
		if (Mathf.IsEqualApprox(tint.X, alvo) && Mathf.IsEqualApprox(tint.Y, alvo)) return;
		// The step is 0.005 per 24 ms of frame time. Example: dt=0.016 gives about 0.0033, and a
		// full 1 to 0.5 fade takes 2.4 s.
		float passo = (float)(VEL_TINTA * dt * 1000d / 24d);
		float m = Mathf.MoveToward(tint.X, alvo, passo);
		MapView.TintoDeStatus = new Vector3(m, m, 1f);         // G/B vao com o R: nao tinge a cor
		_mapa?.ApplyLight();
	}
	void AtualizarAlucinacao(double dt)
	{
		const float FADE = 0.8f;
		bool eu = EuSouUmaIlusao;
		float alvo = eu ? 1f : 0f;
		// RetirarIlusoes runs only after the strength has faded to 0 and the player is no longer
		// an illusion. While fading out, fakes already on screen stay until their own tweens
		// remove them.
		if (forcaDaAlucinacao == alvo && !eu) { RetirarIlusoes(); return; }
		// Strength moves at 0.8 per second, so a full fade in or out takes 1.25 s.
		forcaDaAlucinacao = Mathf.MoveToward(forcaDaAlucinacao, alvo, (float)dt * FADE);
		// The overlay is built once on first use: a CanvasLayer at -9 holding a full-screen
		// ColorRect that ignores the mouse.
		if (camadaDaAlucinacao is null)
		{
			camadaDaAlucinacao = new CanvasLayer { Layer = -9 };
			AddChild(camadaDaAlucinacao);
			var copia = new BackBufferCopy { CopyMode = BackBufferCopy.CopyModeEnum.Viewport };
			camadaDaAlucinacao.AddChild(copia);                       // antes do ColorRect: le o que ja foi desenhado
			materialDaAlucinacao = new ShaderMaterial { Shader = GD.Load<Shader>("res://shaders/alucinacao.gdshader") };
			telaDaAlucinacao = new ColorRect { Material = materialDaAlucinacao, MouseFilter = Control.MouseFilterEnum.Ignore };
			telaDaAlucinacao.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect);
			camadaDaAlucinacao.AddChild(telaDaAlucinacao);
		}
		// Hiding the layer near zero skips the full-screen shader pass when there is no effect.
		camadaDaAlucinacao.Visible = forcaDaAlucinacao > 0.001f;
		materialDaAlucinacao.SetShaderParameter(SN.De("forca"), forcaDaAlucinacao);
		// A player who is not an illusion still gets the fade above but spawns no fakes.
		if (!eu || _mapa is null || _jogador is null) return;
		// SO quem e ilusao gera as fantasias -- para (e apaga) se o jogador perde o status.
		double agora = Time.GetTicksMsec();
		if (agora < proximoSosiaEmMs) return;
		// The next fake is due 1.2 to 3.0 s from now.
		proximoSosiaEmMs = agora + 1200 + sorteioDaIlusao.NextDouble() * 1800;
		InventarSosia();
	}
	void InventarSosia()
	{
		// Fakes already freed by their tweens are pruned first, so the cap of 4 counts only live
		// ones.
		sosiasDaIlusao.RemoveAll(e => !GodotObject.IsInstanceValid(e));
		if (sosiasDaIlusao.Count >= 4) return;
		var escolha = new List<Entity>();
		// Candidates are live, visible, sprite-bearing players, NPCs or monsters inside a 25 by 25
		// cell box centred on the player.
		foreach (var e in _entidades.Values)
			if (GodotObject.IsInstanceValid(e) && !e.IsDead && e.Sprite is not null && e.Visible
				&& (e.Kind == EntityKind.Player || e.Kind == EntityKind.Npc
					|| e.Kind == EntityKind.Monster)
				&& Mathf.Abs(e.CellX - _jogador.CellX) <= 12 && Mathf.Abs(e.CellY - _jogador.CellY) <= 12)
				escolha.Add(e);
		// Adding the player guarantees the list is never empty for the random pick.
		escolha.Add(_jogador);                          // voce tambem pode estar por perto
		Entity falso;
		// One time in five, a fixed monster job is used instead of copying someone.
		if (sorteioDaIlusao.Next(5) == 0)
			falso = new Entity { Id = 0, Kind = EntityKind.Monster, Job = 1079 };
		else
		{
			var model = escolha[sorteioDaIlusao.Next(escolha.Count)];
			falso = new Entity { Id = 0, Kind = model.Kind == EntityKind.Player ? EntityKind.Player : model.Kind,
				Job = model.Job, Sex = model.Sex, Hair = model.Hair, HairColor = model.HairColor,
				ClothesColor = model.ClothesColor, HeadTop = model.HeadTop, HeadMid = model.HeadMid,
				HeadBottom = model.HeadBottom, Weapon = model.Weapon, Shield = model.Shield,
				Robe = model.Robe, BodyStyle = model.BodyStyle,
				ServerDir = sorteioDaIlusao.Next(8) };           // vira pro lado, nao te olha
		}
		// Aparece perto, SEMPRE fora da celula do jogador (nao "pisa" em cima dele do nada).
		int x = 0, y = 0; bool ok = false;
		// Up to 12 random offsets of -6..6 on each axis are tried. An offset is rejected if it
		// falls on the player's cell or is not walkable in Gat. If all 12 fail, nothing spawns
		// this round.
		for (int t = 0; t < 12 && !ok; t++)
		{
			x = (int)Mathf.Round(_jogador.CellX) + sorteioDaIlusao.Next(-6, 7);
			y = (int)Mathf.Round(_jogador.CellY) + sorteioDaIlusao.Next(-6, 7);
			ok = (x != (int)_jogador.CellX || y != (int)_jogador.CellY) && _mapa.Gat.IsWalkable(x, y);
		}
		if (!ok) return;
		_mapa.Root.AddChild(falso);
		falso.Init(_mapa);
		falso.SetPosition(x, y);
		if (_camera is not null) falso.SetCameraDirection(_camera.SpriteDirection);  // mesma direcao dos outros
		sosiasDaIlusao.Add(falso);
		// Some SOZINHO.
		var tw = falso.CreateTween();
		tw.TweenInterval(2.5);                               // vagueia 2,5 s e some
		tw.TweenMethod(Callable.From<float>(v =>
		{
			if (GodotObject.IsInstanceValid(falso)) falso.Modulate = new Color(1f, 1f, 1f, v);
		}), 1f, 0f, 0.6);                                    // e mistura no ambiente
		tw.TweenCallback(Callable.From(() =>
		{
			if (GodotObject.IsInstanceValid(falso)) { falso.ReproduzirRestolho(); falso.QueueFree(); }
		}));
	}
	void RetirarIlusoes()
	{
		// Frees every still-valid fake and empties the list.
		if (sosiasDaIlusao.Count == 0) return;
		foreach (var s in sosiasDaIlusao)
			if (GodotObject.IsInstanceValid(s)) s.QueueFree();
		sosiasDaIlusao.Clear();
	}
	void TocarAtaqueSosia(Entity sosia, float delay)
	{
		// Plays only while the player is an illusion and a camera exists.
		if (!EuSouUmaIlusao || _camera?.Camera is null) return;
		int n = 1 + sorteioDaIlusao.Next(2);                      // 1 ou 2 golpes "no nada"
		for (int q = 0; q < n; q++)
		{
			double d = 0.08 + sorteioDaIlusao.NextDouble() * 0.35;
			// Each swing waits 0.08 to 0.43 s on a SceneTree timer. The fake may have been freed
			// by then, so validity is checked again.
			GetTree().CreateTimer(d).Timeout += () =>
			{
				if (GodotObject.IsInstanceValid(sosia)) sosia.AttackPerformed();
			};
		}
	}
	void RegistrarPacotesHomEMercenario()
	{
		// Storage is emptied before its handlers are re-registered.
		Storage.Clear();
		_handlers[0xF2] = (p) => OnStorageList(p);
		_handlers[0xB44] = (p) => OnStorageAdd(p);
		_handlers[0xF6] = (p) => OnStorageRemove(p);
		// This packet only plays a sound.
		_handlers[0xF8] = (p) => SystemSound.Tocar("silk-winding");
		// PutIn and Cart.ParaArmazem address the item by inventory index, while TakeOut and
		// ParaCarrinho use the storage index.
		Storage.PutIn = (it, amt) => PacketCatalog.Enviar(MapClient(), "MoveToStore",
			"invIndex", it.Index, "amount", amt);
		Storage.TakeOut = (it, amt) => PacketCatalog.Enviar(MapClient(), "MoveFromStore",
			"storeIndex", it.Index, "amount", amt);
		Storage.ParaCarrinho = (it, amt) => PacketCatalog.Enviar(MapClient(), "MoveFromStoreToCart",
			"storeIndex", it.Index, "amount", amt);
		Cart.ParaArmazem = (it, amt) => PacketCatalog.Enviar(MapClient(), "MoveStoreToCart",
			"invIndex", it.Index, "amount", amt);
		Storage.Close = () => { SystemSound.Tocar("silk-scroll", 1.10f); CloseStorage(); };
	}
	void AtualizarHover(double dt)
	{
		// Test automation runs before the input is read, so its simulated presses count as keys.
		if (_jogador is null || _mapa is null) return;
		RodarAutomacoesTestes();
		Vector2I dir = DirecaoDoTeclado();
		if (dir == Vector2I.Zero)
		{
			// When a keyboard walk is released while still moving, one more step is queued in the
			// last direction if that cell is walkable. The (-1,-1) sentinel then marks "no
			// keyboard target".
			if (andandoPeloTeclado)
			{
				andandoPeloTeclado = false;
				int px = (int)Mathf.Round(_jogador.CellX), py = (int)Mathf.Round(_jogador.CellY);
				if (_jogador.IsWalking && PodeAndar(px + ultimaDirecaoDoTeclado.X, py + ultimaDirecaoDoTeclado.Y))
					AndarAteCelula(new Vector2I(px + ultimaDirecaoDoTeclado.X, py + ultimaDirecaoDoTeclado.Y));
			}
			destinoDoTeclado = new Vector2I(-1, -1);
			return;
		}
		int cx = (int)Mathf.Round(_jogador.CellX), cy = (int)Mathf.Round(_jogador.CellY);
		bool mesma = dir == ultimaDirecaoDoTeclado;
		// Holding the same direction sends no new request while the target is more than 3 cells
		// away (largest axis distance).
		if (mesma && _jogador.IsWalking && destinoDoTeclado.X >= 0 &&
			Math.Max(Math.Abs(destinoDoTeclado.X - cx), Math.Abs(destinoDoTeclado.Y - cy)) > 3) return;
		// The 0.15 s repeat delay applies only to the same direction, and a change of direction
		// bypasses it.
		if ((tempoAteRepetirTeclado -= dt) > 0 && mesma) return;
		tempoAteRepetirTeclado = 0.15;
		var alvo = new Vector2I(cx, cy);
		// Scans up to 8 cells and stops at the first blocked one. Example: from (10,10) heading
		// (1,0) with (15,10) blocked, the target is (14,10).
		for (int s = 1; s <= 8; s++)
		{
			var t = new Vector2I(cx + dir.X * s, cy + dir.Y * s);
			if (!PodeAndar(t.X, t.Y)) break;
			alvo = t;
		}
		// With the first cell blocked, the player only turns to face that way.
		if (alvo.X == cx && alvo.Y == cy)
		{
			_jogador.ServerDir = PathFinder.ServerDir(dir.X, dir.Y);
			return;
		}
		if (alvo == destinoDoTeclado && _jogador.IsWalking && mesma) return;
		destinoDoTeclado = alvo; ultimaDirecaoDoTeclado = dir; andandoPeloTeclado = true;
		PararCaminharSozinho();
		// Clearing _actorId and stopping auto-walk keeps them from overriding the keyboard path.
		_actorId = 0;
		AndarAteCelula(alvo);
	}
	void RodarAutomacoesTestes()
	{
		// TestAndarTeclado is consumed once. Each comma-separated key is pressed 3 s after the
		// previous one and held for 1.5 s through a "ro_test_" action named after its keycode.
		if (TestAndarTeclado is null || _jogador is null) return;
		var teclas = TestAndarTeclado.Split(',');
		TestAndarTeclado = null;
		double t = 3;
		foreach (var nome in teclas)
		{
			var tecla = OS.FindKeycodeFromString(nome.Trim());
			GetTree().CreateTimer(t).Timeout += () => Input.ActionPress("ro_test_" + tecla);
			GetTree().CreateTimer(t + 1.5).Timeout += () => Input.ActionRelease("ro_test_" + tecla);
			t += 3;
		}
	}
	bool AndarPeloTeclado(string nome)
	{
		// A held key walks only if keyboard walking is enabled and the key maps to an Acao.
		if (!GraphicsSettings.AndarPeloTeclado) return false;
		if (!Teclas.Segurando(nome) || Teclas.De(nome) is not Teclas.Acao acao) return false;
		int tecla = (int)acao.Tecla;
		var cfg = Assistente;
		if (cfg is null) return true;
		// Keys also bound to the assistant's toggle, switch or any macro do not walk, so those
		// bindings keep their own use.
		if (cfg.TeclaLigar == tecla || cfg.TeclaTroca == tecla) return false;
		foreach (var macro in cfg.Macros)
			if (macro.Tecla == tecla) return false;
		return true;
	}
	Vector2I DirecaoDoTeclado()
	{
		// Typing, blocking dialogs, death, jogadorBloqueando, a skill being aimed, a focused text
		// field, or held Alt or Ctrl all yield no direction.
		if (_hud.IsTyping || _dialogoNpc.IsBlocking || _jogador.IsDead || jogadorBloqueando || skillEmMira != 0) return Vector2I.Zero;
		if (GetViewport().GuiGetFocusOwner() is LineEdit or TextEdit) return Vector2I.Zero;
		if (Input.IsKeyPressed(Key.Alt) || Input.IsKeyPressed(Key.Ctrl)) return Vector2I.Zero;
		// mx is forward and back and my is right and left. Diagonal keys add to both, and the left
		// stick adds on top.
		float mx = 0, my = 0;
		if (AndarPeloTeclado("andar_cima")) mx += 1;
		if (AndarPeloTeclado("andar_baixo")) mx -= 1;
		if (AndarPeloTeclado("andar_direita")) my += 1;
		if (AndarPeloTeclado("andar_esquerda")) my -= 1;
		if (AndarPeloTeclado("andar_cima_esq")) { mx += 1; my -= 1; }
		if (AndarPeloTeclado("andar_cima_dir")) { mx += 1; my += 1; }
		if (AndarPeloTeclado("andar_baixo_esq")) { mx -= 1; my -= 1; }
		if (AndarPeloTeclado("andar_baixo_dir")) { mx -= 1; my += 1; }
		var joy = EixoEsquerdo();
		mx += joy.Y;
		my += joy.X;
		if (mx == 0 && my == 0) return Vector2I.Zero;
		var cam = _camera.Camera;
		// The camera's forward and right axes are moved into the map root's space and flattened to
		// XZ, so "up" always walks away from the camera.
		var inv = _mapa.Root.GlobalTransform.AffineInverse().Basis;
		var framente = inv * -cam.GlobalBasis.Z;
		var direita = inv * cam.GlobalBasis.X;
		var d = new Vector2(framente.X, framente.Z);
		var l = new Vector2(direita.X, direita.Z);
		if (d.LengthSquared() < 1e-6f || l.LengthSquared() < 1e-6f) return Vector2I.Zero;
		var world = d.Normalized() * mx + l.Normalized() * my;
		if (world.LengthSquared() < 1e-6f) return Vector2I.Zero;
		world = world.Normalized();
		// A threshold of 0.383 (about sin 22.5°) cuts the circle into eight 45° sectors. Example:
		// (0.92, 0.39) becomes (1,1).
		var resultado = new Vector2I(
			world.X >  0.383f ? 1 : world.X < -0.383f ? -1 : 0,
			world.Y >  0.383f ? 1 : world.Y < -0.383f ? -1 : 0);
		// Hysteresis: while walking, a vector within about 29° of the last direction (dot > 0.87)
		// keeps it. Example: last (1,0) and world (0.92, 0.39) stay (1,0).
		if (andandoPeloTeclado && resultado != ultimaDirecaoDoTeclado && ultimaDirecaoDoTeclado != Vector2I.Zero
			&& world.Dot(new Vector2(ultimaDirecaoDoTeclado.X, ultimaDirecaoDoTeclado.Y).Normalized()) > 0.87f)
			return ultimaDirecaoDoTeclado;
		return resultado;
	}
	void RegistrarPacotesCartStorage()
	{
		// Cart is emptied before its handlers and the vending handlers are registered.
		Cart.Clear();
		_handlers[0x121] = (p) => OnCart(p);
		_handlers[0xB45] = (p) => OnCartAdd(p);
		_handlers[0x125] = (p) => OnCartRemove(p);
		_handlers[0x12B] = OnCartOff;
		_handlers[0x12C] = OnCartAddFail;

		Cart.PutIn = (it, amt) => PacketCatalog.Enviar(MapClient(), "MoveToCart",
			"invIndex", it.Index, "amount", amt);
		Cart.TakeOut = (it, amt) => PacketCatalog.Enviar(MapClient(), "MoveFromCart",
			"cartIndex", it.Index, "amount", amt);

		_handlers[0x12D] = OnVendingSetup;
		_handlers[0x1AD] = OnItemArrowList;

		_hud.VendSetup.SendOpen = OpenVendingShop;
		_hud.VendSetup.SendCancel = () => CancelVendingOpen();
		_handlers[0xA28] = OnLojaAberta;
		_handlers[0xB40] = OnLojaItens;
		_handlers[0x9E5] = OnLojaVendido;
		_handlers[0x131] = OnPlacaLoja;
		_handlers[0x132] = OnPlacaFechada;
		_handlers[0xB3D] = OnLojaCatalogo;
		_hud.VendBuy.SendBuy = (id, vd, itens) => PacketCatalog.Enviar(MapClient(), "BuyVending",
			"shopId", id, "uniqueId", vd, "entries", itens);
		_handlers[0x135] = OnLojaCompraFalhou;
	}

	/// <summary>
	/// The buffer is zero-filled and at most tam-1 bytes are copied, so the last byte stays zero.
	/// Example: 30 bytes of text into 24 keeps 23 bytes and a zero.
	/// </summary>
	private static byte[] FixedString(string texto, int tam)
	{
		var log = new byte[tam];
		byte[] por = EvneVik.Core.Enc.FromDisplay(texto ?? "");
		Array.Copy(por, log, Math.Min(tam - 1, por.Length));
		return log;
	}

	private static InvItem LerItem(byte[] data, int len, int itemIdOff, int typeOff, int identOff,
		int cardsOff, int refineOff, int amount)
	{
		InvItem it = new InvItem();
		// The item id is read as four bytes, and identified and damaged come from consecutive
		// bytes at identOff.
		it.ItemId = (int)BitConverter.ToUInt32(data, itemIdOff);
		it.Type = data[typeOff];
		it.Identified = data[identOff] != 0;
		it.Damaged = data[identOff + 1] != 0;
		it.Refine = data[refineOff];
		it.Amount = amount;
		// Four card ids are read as consecutive 4-byte values from cardsOff.
		for (int i = 0; i < 4; i++)
			it.Cards[i] = (int)BitConverter.ToUInt32(data, cardsOff + i * 4);
		return it;
	}
	void SetPetto(uint accountId, string titulo)
	{
		var qKey = accountId;
		ShopSign placa;
		// A missing or already-freed sign is replaced with a new one. Its click opens that
		// account's shop, and it starts hidden when SemPlacasDeLoja is set.
		if (!_vendingShops.TryGetValue(qKey, out placa) ||
			!GodotObject.IsInstanceValid(placa))
		{
			placa = new ShopSign();
			Entity.NameLayer?.AddChild(placa);
			_vendingShops[qKey] = placa;
			var aKey = accountId;
			placa.Clicked = () => AbrirMinhaLoja(aKey);
			placa.Visible = !SemPlacasDeLoja;
		}
		// The title is updated whether or not the sign was just created.
		placa.SetTitle(titulo);
	}

	void RemovePetto(uint accountId)
	{
		// Frees the sign only if the account had one and it is still valid.
		if (_vendingShops.Remove(accountId, out var placa) &&
			GodotObject.IsInstanceValid(placa))
		{
			placa.QueueFree();
		}
	}

	void ClearAllPetto()
	{
		// Frees every live sign and empties the dictionary.
		foreach (var placa in _vendingShops.Values)
		{
			if (GodotObject.IsInstanceValid(placa)) placa.QueueFree();
		}
		_vendingShops.Clear();
	}

	bool TemPlaca(uint accountId)
	{
		// Checks only the dictionary, so a freed sign still counts until it is removed.
		return _vendingShops.ContainsKey(accountId);
	}


	void AbrirMinhaLoja(uint accountId)
	{
		// The checks run in order: the player's own open buying store asks to close, otherwise the
		// player's own account opens the seller window, a known buying-store account gets one
		// request, and anyone else gets the other.
		if (accountId == Session.AccountId && lojaDeCompraAberta)
		{
			ConfirmDialog.Ask(Lang.T("Loja de compra"), Lang.T("Fechar a sua loja de compra?"),
				Lang.T("Fechar"), Lang.T("Cancelar"), ConfirmarFecharLoja,
				0d);
			return;
		}
		if (accountId == Session.AccountId) { _hud.VendMine.Open(); return; }
		if (idsComLojaDeCompra.Contains(accountId))
		{
			GameClient.Instance.Map?.Send(new PacketWriter(0x817, 6)
				.U32(accountId), false);
			return;
		}
		GameClient.Instance.Map?.Send(new PacketWriter(0x130, 6)
			.U32(accountId), false);
	}
}
