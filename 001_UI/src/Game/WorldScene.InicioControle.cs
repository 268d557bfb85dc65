/*
 * Builds the world scene's node tree, wires its HUD, dialog and window callbacks to scene methods,
 * and fills _handlers so each incoming packet id dispatches to a handler. _Ready creates the
 * camera first because the weather and reflection systems take it, and it calls the Registrar...
 * helpers for more packet groups. The rest of the file turns mouse clicks in capture or
 * ally-command mode into packets. It also translates gamepad state into synthetic key and mouse
 * events. Two dictionaries remember what each button pressed, so every synthetic press gets
 * exactly one matching release.
 */
using System;
using System.Collections.Generic;
using EvneVik.Core;
using EvneVik.Data;
using EvneVik.Effects;
using EvneVik.Net;
using EvneVik.Render;
using EvneVik.UI;
using EvneVik.World;
using Godot;

namespace EvneVik.Game;

public partial class WorldScene : Node
{
	/// <summary>
	/// Read-only view of _jogador, which stays null until the scene has a player entity.
	/// </summary>
	public Entity? Player => _jogador;

	public override void _Ready()
	{
		_camera = new CameraRig();
		// Godot processes lower ProcessPriority first, so the rig runs after default-priority
		// nodes and the NoTardio node at 200 runs ProcessoTardio after both.
		_camera.ProcessPriority = 10;
		// Seguir receives the method, so the rig queries the player's position each time instead
		// of holding a copied value.
		_camera.Seguir = PlayerGlobalPosition;
		AddChild(_camera);
		AddChild(new NoTardio { ProcessPriority = 200, Acao = ProcessoTardio });
		// Mundo no espaço clássico do RO (Y e Z invertidos)
		_raizDoJogador = new Node3D
		{
			Name = "RoSpaceFixo",
			Transform = new Transform3D(new Basis(new Vector3(1f, 0f, 0f), new Vector3(0f, -1f, 0f), new Vector3(0f, 0f, -1f)), Vector3.Zero)
		};
		// The basis negates Y and Z, so a point (2, 3, 4) placed under this node appears at (2,
		// -3, -4).
		AddChild(_raizDoJogador);
		GraphicsManager.FocusDistance = CameraDistance;
		mapaVivo = new MapaVivo();
		AddChild(mapaVivo);
		ambiente = new Ambiente();
		AddChild(ambiente);
		_clima = new WeatherSystem { Rig = _camera };
		_clima.CellToGlobal = CellToGlobal;
		_clima.PlayerCell = PlayerCell;
		// The handler is subscribed before AddChild, so children the weather node adds while
		// entering the tree are also seen.
		_clima.ChildEnteredTree += AoEntrarFilhoClima;
		AddChild(_clima);
		// Needs _camera.Camera, so the rig must already exist, as it does from the first line of
		// this method.
		reflexos = new ReflectionSystem { MainCamera = _camera.Camera, GroundY = PlayerWaterHeight, Wet = WaterWetness };
		AddChild(reflexos);
		_hud = new Hud();
		AddChild(_hud);
		_hud.ChatSubmitted += EnviarChat;
		_hud.EmoteEscolhido += EnviarEmote;
		_hud.PediuSentar += Sentar;
		// CameraRig.RodaOcupada is assigned on the type, not the instance, so it is shared by
		// every rig.
		CameraRig.RodaOcupada = FreeCameraHeld;
		PmWindow.Enviar = EnviarPm;
		PmWindow.Comando = EnviarChat;
		_hud.MinimapClicked += AoClicarMinimapa;
		_clima.Changed += SetWeather;
		_hud.Respawn = Renascer;
		_hud.ReviverComToken = PedirReviverComToken;
		_hud.BackToCharSelect = VoltarSelecao;
		_hud.QuitGame = BeginExitProbe;
		// _handlers is keyed by packet id, and a later assignment to the same id replaces the
		// earlier handler.
		_handlers[0x018B] = OnDisconnectAck;

		// Names live on their own canvas layer; the Ignore filter lets clicks pass through the
		// full-screen control to the world below.
		var camadaNomes = new CanvasLayer { Layer = 0 };
		AddChild(camadaNomes);
		// NameLayer is assigned on Entity itself, so every entity draws its name into this one
		// control.
		Entity.NameLayer = new Control { MouseFilter = Control.MouseFilterEnum.Ignore };
		Entity.NameLayer.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect);
		camadaNomes.AddChild(Entity.NameLayer);

		_dialogoNpc = new NpcDialog();
		AddChild(_dialogoNpc);
		_hud.ShowLoading("Entrando no mapa...");

		_handlers[0x0283] = OnAccountId;
		// Both ids go to OnAcceptEnter, so both packet layouts must carry the packed position at
		// offset 6.
		_handlers[0x02EB] = OnAcceptEnter;
		_handlers[0x0A18] = OnAcceptEnter;
		_handlers[0x0074] = OnRefuseEnter;
		_handlers[0x0081] = OnBan;
		_handlers[0x09FF] = OnStandEntry;
		_handlers[0x09FE] = OnNewEntry;
		_handlers[0x09FD] = OnMoveEntry;
		_handlers[0x0080] = OnVanish;
		_handlers[0x0086] = OnEntityMove;
		_handlers[0x0087] = OnPlayerMove;
		_handlers[0x0088] = OnStopMove;
		_handlers[0x009C] = OnChangeDirection;
		_handlers[0x08C8] = OnAction;
		_handlers[0x008D] = OnChat;
		_handlers[0x008E] = OnPlayerChat;
		_handlers[0x009A] = OnBroadcast;
		_handlers[0x01C3] = OnBroadcast2;
		_handlers[0x09DE] = OnWhisper;
		_handlers[0x09DF] = OnWhisperAck;
		_handlers[0x0095] = OnName;
		_handlers[0x0A30] = OnNameAll;
		_handlers[0x0ADF] = OnNameTitle;
		_handlers[0x0195] = OnNameAllOld;
		_handlers[0x00B4] = OnNpcSay;
		_handlers[0x00B5] = OnNpcNext;
		_handlers[0x00B6] = OnNpcClose;
		_handlers[0x00B7] = OnNpcMenu;
		_handlers[0x0142] = OnNpcInputNumber;
		_handlers[0x01D4] = OnNpcInputText;
		_handlers[0x0091] = OnMapMove;
		_handlers[0x0AC7] = OnServerMove;
		_handlers[0x00B0] = OnParChange;
		_handlers[0x00B1] = OnLongParChange;
		_handlers[0x0ACB] = OnLongParChange2;
		_handlers[0x00BD] = OnStatus;
		// Some handlers live on the shared Lambdas.Instancia object rather than on this scene.
		_handlers[0x0141] = Lambdas.Instancia.OnCoupleStatus;
		_handlers[0x00BE] = OnStatusChange;
		_handlers[0x00BC] = OnStatusChangeAck;
		// CharStats raises stat points through this scene's RaiseStatus and RaiseTraitStatus.
		CharStats.Raise = RaiseStatus;
		CharStats.RaiseTrait = RaiseTraitStatus;
		_handlers[0x01D7] = OnSpriteChange;
		_handlers[0x0B8C] = OnStatusExtra;
		_handlers[0x0148] = OnResurrection;
		_handlers[0x00B3] = OnRestartAck;
		_handlers[0x007F] = OnServerTime;
		_handlers[0x00C0] = OnEmotion;
		_handlers[0x0CF2] = OnExtraNotice;
		_handlers[0x0977] = OnMonsterHp;
		_handlers[0x0229] = OnStateChange;
		_handlers[0x0144] = OnCompass;
		_handlers[0x01D3] = OnSound;
		_handlers[0x01B3] = OnShowImage;

		_dialogoNpc.Send = EnviarNpc;
		_dialogoNpc.NpcName = NomeDoNpc;
		_dialogoNpc.SendVariable = EnviarNpcVariavel;
		_dialogoNpc.AbrirEstilista = AbrirEstilista;
		_dialogoNpc.AbrirCorNick = AbrirCorNick;
		_dialogoNpc.AbrirDoacao = AbrirDoacao;
		_dialogoNpc.RespostaDoacao = DoacaoWindow.Resposta;
		DoacaoWindow.AbrirLoja = AbrirLojaDoacao;
		CorNickWindow.Personagem = CurrentCharacter;
		_dialogoNpc.AbrirRates = AbrirRates;
		_dialogoNpc.AbrirGuia = AbrirGuia;
		_dialogoNpc.AbrirPresenca = AbrirPresenca;
		PresencaWindow.Restante = PresencaRestante;
		PresencaWindow.AoMudarPontos = AoMudarPontosPresenca;
		CoresWindow.Roupa = CorDaRoupa;
		EstilistaWindow.Visual = VisualEstilista;
		_dialogoNpc.NpcScreenPosition = PosicaoNaTelaDoNpc;

		raizEntidades = CriarEntidades();
		// These stores are cleared through their type names, so this drops state left by any
		// earlier scene before new packets refill them.
		SkillBook.Clear();
		Inventory.Clear();
		CharStats.Clear();
		BuffBar.Clear();
		_handlers[0x0983] = OnBuffStart;
		_handlers[0x0196] = OnBuffChange;
		_handlers[0x0984] = OnBuffEnter;
		_hud.Character.LookProvider = VisualPersonagem;
		_hud.Character.JobBase = JobBaseAtual;
		_hud.Character.OpcaoProvider = OpcaoAtual;
		_hud.Character.RemoverOpcao = RequestCartOff;
		_hud.Character.PedirMostrarEquip = SendShowEquipConfig;
		_handlers[0x02DA] = OnShowEquipConfig;
		_handlers[0x02D9] = OnConfig;

		// The remaining packet groups are registered by helper methods that add to the same
		// _handlers table.
		RegistrarPacotesInventario();
		RegistrarPacotesHabilidades();
		RegistrarPacotesGrupo();
		RegistrarPacotesLoja();
		CarregarComandos();
		SoundManager.SoOTing = SoOTing;
		// Window snapping is the inverse of the SemJanelasGrudando setting.
		ArrastarJanelas.Grudar = !SemJanelasGrudando;
	}

	void OnAcceptEnter(Packet p)
	{
		// Decode3 unpacks x, y and direction from the bytes at offset 6; they are stored in
		// Session before EntrarNoMapa loads Session.MapName at that cell.
		PosCodec.Decode3(p.Data, 6, out int x, out int y, out int dir);
		Session.StartX = x;
		Session.StartY = y;
		Session.StartDir = dir;
		EntrarNoMapa(Session.MapName, x, y, dir);
	}

	// ---------------------------------------------------------------
	// Pet / homúnculo
	// ---------------------------------------------------------------
	void RegistrarPetHomun()
	{
		// Pet and homunculus state is cleared before their handlers and callbacks are attached.
		Pet.Clear();
		Homun.Clear();
		_handlers[0x01A2] = Lambdas.Instancia.OnPetInfo;
		_handlers[0x01A4] = OnPetChangeState;
		_handlers[0x01A3] = OnPetFeed;
		_handlers[0x01A6] = OnPetEggList;
		_handlers[0x019E] = OnStartCapture;
		_handlers[0x01A0] = OnCaptureResult;
		_handlers[0x01AA] = OnPetEmotion;
		Pet.Menu = PetMenu;
		Pet.Rename = PetRename;
		Pet.Hatch = SendPickEgg;
		Pet.Capture = PetCapture;
		Pet.PedirAutoFeed = PetAutoFeed;
		Homun.PedirAutoFeed = HomunAutoFeed;
		_handlers[0x0BA4] = OnHomunInfo;
		_handlers[0x0BA5] = Lambdas.Instancia.OnHomunParam;
		_handlers[0x0230] = Lambdas.Instancia.OnHomunState;
		_handlers[0x0235] = Lambdas.Instancia.OnHomunSkills;
		_handlers[0x0239] = Lambdas.Instancia.OnHomunSkillUpdate;
		_handlers[0x022F] = OnHomunFeed;
		Homun.Menu = HomunMenu;
		Homun.Rename = HomunRename;
		Homun.Follow = HomunFollow;
		Homun.SkillUp = HomunSkillUp;
		Homun.UseSkillOn = HomunUseSkill;
	}

	// Modo captura: clique esquerdo num monstro tenta capturar, direito cancela.
	bool TratarCliqueCaptura(InputEventMouseButton ev)
	{
		// Returning true marks the click as consumed; outside capture mode or on release, the
		// click falls through.
		if (!modoCaptura || !ev.Pressed)
			return false;
		if (ev.ButtonIndex == MouseButton.Right)
		{
			modoCaptura = false;
			skillLabel.Visible = false;
			return true;
		}
		if (ev.ButtonIndex != MouseButton.Left)
			return false;
		// A left click on empty ground or a non-monster is swallowed, but capture mode stays on so
		// the player can try again.
		Entity? alvo = EntidadeEm(ev.Position);
		if (alvo == null || alvo.Kind != EntityKind.Monster)
			return true;
		// The capture window opens before the request is sent, and the mode is left only after the
		// request.
		CapturaWindow.Comecar(_hud, ClientData.JobSpriteName(alvo.Job), alvo.Name);
		Pet.Capture?.Invoke(alvo.Id);
		modoCaptura = false;
		skillLabel.Visible = false;
		return true;
	}

	// Alt + clique direito: homúnculo (ou mercenário) ataca o monstro ou anda até a célula.
	bool TratarComandoAliado(InputEventMouseButton ev)
	{
		if (!ev.Pressed || ev.ButtonIndex != MouseButton.Right || !ev.AltPressed)
			return false;
		// The homunculus is preferred when it has an id and is active; otherwise the mercenary is
		// used, and an id of 0 means no ally, so the click is not consumed.
		uint aliado = Homun.Gid != 0 && Homun.Active ? Homun.Gid : Mercenario.Gid;
		if (aliado == 0)
			return false;
		Entity? alvo = EntidadeEm(ev.Position);
		bool monstro = alvo != null && alvo.Kind == EntityKind.Monster;
		// Clicking something other than a monster clears the companion target by setting it to 0.
		SetCompanionTarget(monstro ? alvo!.Id : 0u);
		if (monstro)
		{
			// Size 11 is the 2-byte id plus two 4-byte ids plus 1 byte.
			GameClient.Instance.Map?.Send(new PacketWriter(0x0233, 11).U32(aliado).U32(alvo!.Id).U8(1), false);
		}
		else
		{
			Camera3D cam = _camera.Camera;
			// A ray through the mouse picks a map cell; if none is hit, nothing is sent but the
			// click is still consumed. Size 9 is the 2-byte id, 4-byte ally id and 3-byte packed
			// position.
			if (_mapa.PickCell(cam.ProjectRayOrigin(ev.Position), cam.ProjectRayNormal(ev.Position), out Vector2I cel))
				GameClient.Instance.Map?.Send(new PacketWriter(0x0232, 9).U32(aliado).Pos(cel.X, cel.Y, 0), false);
		}
		return true;
	}

	// ---------------------------------------------------------------
	// Controle (gamepad)
	// ---------------------------------------------------------------
	void PrepararControle()
	{
		// The flag makes the setup run only once, however often ProcessarControle calls it.
		if (controlePreparado)
			return;
		controlePreparado = true;
		// Tira os binds de gamepad do InputMap
		foreach (StringName acao in InputMap.GetActions())
		{
			foreach (InputEvent ev in InputMap.ActionGetEvents(acao))
			{
				if (ev is InputEventJoypadButton or InputEventJoypadMotion)
					InputMap.ActionEraseEvent(acao, ev);
			}
		}
		foreach (int dev in Input.GetConnectedJoypads())
			Log.Info($"[controle] conectado: {Input.GetJoyName(dev)} (#{dev})");
		// Deferred so the filter node is added at idle time rather than while the tree is being
		// processed.
		GetTree().Root.CallDeferred(Node.MethodName.AddChild, new FiltroDoControle { Name = "FiltroDoControle" });
		Input.JoyConnectionChanged += JoyCtrl;
	}

	/// <summary>
	/// Returns the first connected pad's device id, or -1 when none is connected.
	/// </summary>
	int PrimeiroControle()
	{
		var conectados = Input.GetConnectedJoypads();
		if (conectados.Count <= 0)
			return -1;
		return conectados[0];
	}

	Vector2 EixoEsquerdo()
	{
		int dev = PrimeiroControle();
		if (dev < 0)
			return Vector2.Zero;
		var eixo = new Vector2(Input.GetJoyAxis(dev, JoyAxis.LeftX), -Input.GetJoyAxis(dev, JoyAxis.LeftY));
		// Dead zone of 0.25: a stick reading (0.1, -0.2) has length about 0.22 and yields zero. Y
		// is negated so pushing up gives positive Y.
		if (!(eixo.Length() < 0.25f))
			return eixo;
		return Vector2.Zero;
	}

	void ProcessarControle(double delta)
	{
		PrepararControle();
		int dev = PrimeiroControle();
		if (dev < 0)
			return;
		// Analógico direito move o cursor
		var direito = new Vector2(Input.GetJoyAxis(dev, JoyAxis.RightX), Input.GetJoyAxis(dev, JoyAxis.RightY));
		if (direito.Length() > 0.25f)
		{
			Viewport vp = GetViewport();
			Vector2 destino = vp.GetMousePosition() + direito * direito.Length() * 1100f * (float)delta;
			Vector2 tela = vp.GetVisibleRect().Size;
			// The warped position is clamped so the cursor stays inside the visible area.
			vp.WarpMouse(new Vector2(Mathf.Clamp(destino.X, 0f, tela.X - 1f), Mathf.Clamp(destino.Y, 0f, tela.Y - 1f)));
		}
		bool dialogo = _dialogoNpc.IsBlocking;
		bool modificador = Input.IsJoyButtonPressed(dev, JoyButton.LeftShoulder);
		// Buttons 0 through 20 are polled, skipping LeftShoulder, which acts only as the modifier.
		// The triggers are treated as pseudo-buttons 100 and 101 once pulled past 0.5.
		for (int b = 0; b <= 20; b++)
		{
			if (b != (int)JoyButton.LeftShoulder)
				AtualizarBotao(b, Input.IsJoyButtonPressed(dev, (JoyButton)b), dialogo, modificador);
		}
		AtualizarBotao(100, Input.GetJoyAxis(dev, JoyAxis.TriggerRight) > 0.5f, dialogo, modificador);
		AtualizarBotao(101, Input.GetJoyAxis(dev, JoyAxis.TriggerLeft) > 0.5f, dialogo, modificador);
	}

	void AtualizarBotao(int botao, bool apertado, bool dialogo, bool modificador)
	{
		// A button never seen before counts as released. Only changes of state go on, so holding a
		// button fires one press.
		botoesDoControleApertados.TryGetValue(botao, out bool antes);
		if (apertado == antes)
			return;
		botoesDoControleApertados[botao] = apertado;
		if (apertado)
		{
			BotaoApertado(botao, dialogo, modificador);
			return;
		}
		// On release, whatever key or click this button started is removed and released. This
		// happens even if the dialog or modifier state has changed since the press.
		if (teclaSeguradaPorBotao.Remove(botao, out var tecla))
			EnviarTecla(tecla.Item1, false, tecla.Item2, tecla.Item3);
		if (cliqueSeguradoPorBotao.Remove(botao, out MouseButton mouse))
			EnviarClique(mouse, false);
	}

	void BotaoApertado(int botao, bool dialogo, bool modificador)
	{
		// While a blocking dialog is open, the d-pad, A and B map to arrows, Enter and Escape;
		// other buttons fall through to the configured bindings.
		if (dialogo)
		{
			switch (botao)
			{
				case (int)JoyButton.DpadUp:
					SegurarTecla(botao, Key.Up);
					return;
				case (int)JoyButton.DpadDown:
					SegurarTecla(botao, Key.Down);
					return;
				case (int)JoyButton.A:
					SegurarTecla(botao, Key.Enter);
					return;
				case (int)JoyButton.B:
					SegurarTecla(botao, Key.Escape);
					return;
			}
		}
		// A null action means the button, with or without the modifier, is unbound.
		var acao = ControleCfg.DoBotao(botao, modificador);
		if (acao == null)
			return;
		// While the controller is busy, only the two click actions get through.
		if (ControleOcupado && acao.Id is not ("clique" or "clique_dir"))
			return;
		switch (acao.Id)
		{
			case "acao":
				AcaoContextual();
				return;
			case "alvo":
				ProximoAlvo();
				return;
			case "clique":
				cliqueSeguradoPorBotao[botao] = MouseButton.Left;
				EnviarClique(MouseButton.Left, true);
				return;
			case "clique_dir":
				cliqueSeguradoPorBotao[botao] = MouseButton.Right;
				EnviarClique(MouseButton.Right, true);
				return;
			case "cancelar":
			case "menu":
				SegurarTecla(botao, Key.Escape);
				return;
		}
		// The 6-character "tecla:" prefix is stripped, so "tecla:X" looks up the key named "X";
		// unknown keys or Key.None send nothing.
		if (acao.Id.StartsWith("tecla:"))
		{
			var tecla = Teclas.De(acao.Id.Substring(6));
			if (tecla != null && tecla.Tecla != Key.None)
				SegurarTecla(botao, tecla.Tecla, tecla.Alt, tecla.Ctrl);
		}
	}

	void SegurarTecla(int botao, Key tecla, bool alt = false, bool ctrl = false)
	{
		teclaSeguradaPorBotao[botao] = (tecla, alt, ctrl);
		EnviarTecla(tecla, true, alt, ctrl);
	}

	static void EnviarTecla(Key tecla, bool apertada, bool alt = false, bool ctrl = false)
	{
		// Both keycode fields are set, so code that checks either one sees the key;
		// ParseInputEvent feeds it to Godot like real input.
		var ev = new InputEventKey { Keycode = tecla, PhysicalKeycode = tecla, Pressed = apertada };
		ev.AltPressed = alt;
		ev.CtrlPressed = ctrl;
		Input.ParseInputEvent(ev);
	}

	void EnviarClique(MouseButton botao, bool apertado)
	{
		Vector2 pos = GetViewport().GetMousePosition();
		var ev = new InputEventMouseButton { ButtonIndex = botao, Pressed = apertado };
		ev.Position = pos;
		ev.GlobalPosition = pos;
		// The button mask is set only on press; a release carries an empty mask.
		ev.ButtonMask = apertado ? (botao == MouseButton.Left ? MouseButtonMask.Left : MouseButtonMask.Right) : 0;
		Input.ParseInputEvent(ev);
	}

	// Botão de ação: fala com o NPC mais próximo, senão ataca o alvo do TAB.
	void AcaoContextual()
	{
		// Does nothing without a living player and a map connection.
		if (_jogador == null || _jogador.IsDead || GameClient.Instance.Map == null)
			return;
		Entity? npc = null;
		// Distance is the larger of the X and Y cell gaps and must be under 3.5, so NPCs up to 3
		// cells away qualify. The nearest wins, and on a tie the first one found is kept.
		float melhor = 3.5f;
		foreach (Entity e in _entidades.Values)
		{
			if (e.Kind is EntityKind.Npc or EntityKind.NpcEvent && e.Sprite != null && e.Sprite.HasBody)
			{
				float dist = Mathf.Max(Mathf.Abs(e.CellX - _jogador.CellX), Mathf.Abs(e.CellY - _jogador.CellY));
				if (dist < melhor)
				{
					melhor = dist;
					npc = e;
				}
			}
		}
		if (npc != null)
		{
			// Size 7 is the 2-byte id, 4-byte NPC id and 1 byte.
			GameClient.Instance.Map.Send(new PacketWriter(0x0090, 7).U32(npc.Id).U8(1), false);
			return;
		}
		if (idDoAlvoEscolhido != 0 && _entidades.TryGetValue(idDoAlvoEscolhido, out Entity? alvo) && !alvo.IsDead)
		{
			// A continuous attack starts only if none is already running; _actionAt records when
			// it was sent.
			if (!AtaqueEmCurso())
			{
				ataqueContinuo = true;
				_actionAt = Time.GetTicksMsec();
				GameClient.Instance.Map.Send(new PacketWriter(0x0437, 7).U32(alvo.Id).U8(7), false);
			}
			return;
		}
		// With no NPC in range and no living chosen target, the fallback action runs.
		AcaoSemAlvo();
	}

	// TAB: próximo monstro vivo num raio de 15 células.
	void ProximoAlvo()
	{
		if (_jogador == null)
			return;
		var perto = new List<Entity>();
		foreach (Entity e in _entidades.Values)
		{
			// Only living monsters within 15 cells, by the same larger-gap distance, are
			// candidates.
			if (e.Kind == EntityKind.Monster && !e.IsDead && Mathf.Max(Mathf.Abs(e.CellX - _jogador.CellX), Mathf.Abs(e.CellY - _jogador.CellY)) <= 15f)
				perto.Add(e);
		}
		if (perto.Count == 0)
		{
			// With no candidates, the chosen target is cleared.
			idDoAlvoEscolhido = 0;
			return;
		}
		perto.Sort(CloserTarget);
		// FindIndex gives -1 when the current target is missing, so (−1 + 1) % n picks the
		// closest. With three monsters and the current one at index 2, (2 + 1) % 3 wraps back to
		// 0.
		int atual = perto.FindIndex(EhAlvoAtual);
		Entity proximo = perto[(atual + 1) % perto.Count];
		idDoAlvoEscolhido = proximo.Id;
		_hud.AddChat(Lang.F("Alvo: {0}", proximo.Name), new Color(1f, 0.85f, 0.5f, 1f), ChatKind.System);
	}

	// ---------------------------------------------------------------
	// Refino / cartas
	// ---------------------------------------------------------------
	void RegistrarRefino()
	{
		// Refine packets and the refine window's callbacks are wired together, so the window's
		// requests and the server's replies meet in this scene.
		_handlers[0x0AA0] = OnRefineOpen;
		_handlers[0x0AA2] = OnRefineAddItem;
		_handlers[0x0188] = OnRefineAck;
		_handlers[0x0ADA] = OnRefineStatus;
		_hud.RefineWin.SelectItem = RefineSelectItem;
		_hud.RefineWin.Refine = RefineItem;
		_hud.RefineWin.CloseUi = RefineClose;
		_handlers[0x017B] = OnCardList;
		_handlers[0x017D] = OnCardResult;
		// Using a card from the inventory asks the server which slots can take it.
		Inventory.UseCard = RequestCardSlots;
	}
}
