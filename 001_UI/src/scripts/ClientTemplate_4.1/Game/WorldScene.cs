using Godot;
using EvneVik.Core;
using EvneVik.Data;
using EvneVik.Effects;
using EvneVik.Net;
using EvneVik.Render;
using EvneVik.Sprites;
using EvneVik.UI;
using EvneVik.World;
using System;
using System.Collections.Generic;
using System.Linq;

namespace EvneVik.Game;

public partial class WorldScene
{
	void Revistar(bool on)
	{
		GraphicsManager.SemCorAlvo = on ? 1f : 0f;
		if (on && ien is not null && iek is not null && ipn is null)
		{
			var sim = new Entity { Id = 0, Kind = EntityKind.Player,
				Job = ien.Job, Sex = ien.Sex, Hair = ien.Hair,
				HairColor = ien.HairColor, ClothesColor = ien.ClothesColor,
				HeadTop = ien.HeadTop, HeadMid = ien.HeadMid, HeadBottom = ien.HeadBottom,
				Weapon = ien.Weapon, Shield = ien.Shield, Robe = ien.Robe,
				BodyStyle = ien.BodyStyle, ServerDir = ien.ServerDir };
			iek.Root.AddChild(sim);
			sim.Init(iek);
			sim.SetPosition((int)Mathf.Round(ien.CellX), (int)Mathf.Round(ien.CellY));
			sim.BarsProvider = ien.BarsProvider;
			ipn = sim;
			ipp = ien.BarsProvider;
			ien.BarsProvider = null;
			ien.SemDesenho = true;
			ien.Voa = true;
			ien.ApplyStates(true);
			ipo = GaviaoEspiritual.Criar(ien, iek);
		}
		else if (!on) Desfazer();
		ieo?.AddChat(on ? Lang.T("Voce virou um gaviao. Ninguem te ve, e voce so pode olhar - mas voa por cima de tudo.")
			               : Lang.T("Voce voltou para o corpo."),
			new Color(0.75f, 0.8f, 0.95f), ChatKind.System);
	}
	void Desfazer()
	{
		if (ipo is not null) { if (GodotObject.IsInstanceValid(ipo)) ipo.QueueFree(); ipo = null; }
		if (ipn is not null) { if (GodotObject.IsInstanceValid(ipn)) ipn.QueueFree(); ipn = null; }
		if (ien is not null && GodotObject.IsInstanceValid(ien))
		{
			if (ipp is not null) ien.BarsProvider = ipp;
			ien.SemDesenho = false;
			ien.Voa = false;
			ien.ApplyStates(true);
		}
		ipp = null;
	}
	void LimparFacadas()
	{
		foreach (var f in iot) iel?.RemoveTag(f.a);
		iot.Clear();
		foreach (var n in ioa.Values)
			if (n is not null && GodotObject.IsInstanceValid(n)) n.QueueFree();
		ioa.Clear();
	}
	// Exclamacao estilo RO -- "!!" -- como texto que sobe e some, no movimento do GRITO.
	void GritouSkill(Entity quem, int id)
	{
		if (quem is null || id == 0) return;
		if (quem.Kind != EntityKind.Player && quem.Kind != EntityKind.Homunculus && quem.Kind != EntityKind.Mercenary) return;
		if (ipq.Contains(id)) return;
		var agora = EffectManager.Now;
		if (ipr.TryGetValue((quem.Id, id), out var ultimo) && agora - ultimo < 250) return;
		ipr[(quem.Id, id)] = agora;
		var nome = SkillDb.NomeDoGrito(id);
		if (string.IsNullOrEmpty(nome)) return;
		var cam = iem?.Camera;
		if (cam is null || !GodotObject.IsInstanceValid(quem)) return;
		// Logo ACIMA da cabeca, pela projecao 2D da camera.
		var alto = (quem.Sprite?.AlturaCelulas ?? 1.6f) + 0.35f;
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
		var cam = iem?.Camera;
		if (cam is null || !GodotObject.IsInstanceValid(alvo)) return;
		var esc = Mathf.Clamp(60f / Mathf.Max(10f, iem.Distance), 0.6f, 1.6f);
		var i = FloatingText.Spawn(Entity.NameLayer, cam, alvo, texto, cor, size,
			new Vector2(0, subida * esc));
		i.Duration = duracao;
		i.RiseSpeed = deriva;
	}
	void RegistrarPacotes()
	{
		iei[0x201] = (p) => OnFriendsList(p);
		iei[0x206] = OnFriendLogin;
		iei[0x207] = (p) => OnFriendRequest(p);
		iei[0x209] = OnFriendOutcome;
		iei[0x20A] = (p) => OnFriendRemoved(p);
		Friends.Add = AddFriend;
		Friends.Remove = (f) => RemoveFriend(f);
		iei[0x9E7] = OnMailUnread;
		iei[0xAC2] = (p) => OnMailList(p);
		iei[0xB63] = (p) => OnMailListV2(p);
		iei[0x9F2] = OnMailZenyResult;
		iei[0x9F4] = OnMailItemResult;
		iei[0x9F6] = (p) => OnMailDeleted(p);
		iei[0xA12] = OnMailRecipientCheck;
		iei[0xA51] = (p) => OnMailNameCheck(p);
		iei[0xB3F] = OnMailRead;
		iei[0xA07] = (p) => OnMailAttachResult(p);
		iei[0x9ED] = (p) => OnMailWriteResult(p);
		AgenciaWindow.PedirEntrada = (c, nl) => GameClient.Instance.Map?.Send(new PacketWriter((ushort)0x985, 10).U32(c).U32((nl > 9999) ? 9999 : nl), false);
		iei[0xAE7] = (p) => OnMailWindowResult(p);
		iei[0xAFA] = OnMailSent;

		Mail.Open = () => PacketCatalog.Enviar(_mapServer, "MailboxOpen");
		Mail.Refresh = () => PacketCatalog.Enviar(_mapServer, "MailRefresh");
		Mail.RequestRead = (m) => PacketCatalog.Enviar(_mapServer, "MailRead", "mailId", m.MailId);
		Mail.TakeZeny = (m) => PacketCatalog.Enviar(_mapServer, "MailGetZeny", "mailId", m.MailId);
		Mail.TakeItems = (m) => PacketCatalog.Enviar(_mapServer, "MailGetItem", "mailId", m.MailId);
		Mail.Delete = (m) => PacketCatalog.Enviar(_mapServer, "MailDelete", "mailId", m.MailId);
		Mail.BeginWrite = (rcpt) => PacketCatalog.Enviar(_mapServer, "MailWindowOpen", "recipient", rcpt);
		Mail.CheckName = (rcpt) => PacketCatalog.Enviar(_mapServer, "MailRecipientCheck", "recipient", rcpt);
		Mail.AttachItem = (it, amt) => PacketCatalog.Enviar(_mapServer, "MailAttach", "invIndex", it.Index, "amount", amt);
		Mail.DetachItem = (mailIdx, att) => PacketCatalog.Enviar(_mapServer, "MailRemoveItem", "attachIndex", att);
		Mail.CancelWrite = () => PacketCatalog.Enviar(_mapServer, "MailWindowClose");
		Mail.Send = (rcpt, nid, title, body, zeny) => PacketCatalog.Enviar(_mapServer, "MailSend",
			"receiver", rcpt, "charId", nid, "title", title, "msg", body, "zenyAmount", zeny);
	}
	bool EuSouUmaIlusao => ien is not null && BuffBar.Ativo(IdIlusao);
	static int IdIlusao
	{ get
		{
			if (iqa <= 0) iqa = BuffBar.IdDoEfst("EFST_ILLUSION");
			return iqa > 0 ? iqa : 34;
		} }
	void AtualizarEfeitos(double dt)
	{
		AtualizarMorte(dt);
		AtualizarAlucinacao(dt);
	}
	void AtualizarMorte(double dt)
	{
		const float MORTA = 0.5f, VEL_TINTA = 0.005f;
		bool morto = false;
		if (ien is not null)
			foreach (var s in ipx)
				if (BuffBar.Ativo(s)) { morto = true; break; }
		float alvo = morto ? MORTA : 1f;
		var tint = MapView.TintoDeStatus;
		if (Mathf.IsEqualApprox(tint.X, alvo) && Mathf.IsEqualApprox(tint.Y, alvo)) return;
		float passo = (float)(VEL_TINTA * dt * 1000d / 24d);
		float m = Mathf.MoveToward(tint.X, alvo, passo);
		MapView.TintoDeStatus = new Vector3(m, m, 1f);         // G/B vao com o R: nao tinge a cor
		iek?.ApplyLight();
	}
	void AtualizarAlucinacao(double dt)
	{
		const float FADE = 0.8f;
		bool eu = EuSouUmaIlusao;
		float alvo = eu ? 1f : 0f;
		if (iqb == alvo && !eu) { RetirarIlusoes(); return; }
		iqb = Mathf.MoveToward(iqb, alvo, (float)dt * FADE);
		if (iqc is null)
		{
			iqc = new CanvasLayer { Layer = -9 };
			AddChild(iqc);
			var copia = new BackBufferCopy { CopyMode = BackBufferCopy.CopyModeEnum.Viewport };
			iqc.AddChild(copia);                       // antes do ColorRect: le o que ja foi desenhado
			iqe = new ShaderMaterial { Shader = GD.Load<Shader>("res://shaders/alucinacao.gdshader") };
			iqd = new ColorRect { Material = iqe, MouseFilter = Control.MouseFilterEnum.Ignore };
			iqd.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect);
			iqc.AddChild(iqd);
		}
		iqc.Visible = iqb > 0.001f;
		iqe.SetShaderParameter(SN.De("forca"), iqb);
		if (!eu || iek is null || ien is null) return;
		// SO quem e ilusao gera as fantasias -- para (e apaga) se o jogador perde o status.
		double agora = Time.GetTicksMsec();
		if (agora < iqf) return;
		iqf = agora + 1200 + iqh.NextDouble() * 1800;
		InventarSosia();
	}
	void InventarSosia()
	{
		iqg.RemoveAll(e => !GodotObject.IsInstanceValid(e));
		if (iqg.Count >= 4) return;
		var escolha = new List<Entity>();
		foreach (var e in iej.Values)
			if (GodotObject.IsInstanceValid(e) && !e.IsDead && e.Sprite is not null && e.Visible
				&& (e.Kind == EntityKind.Player || e.Kind == EntityKind.NPC
					|| e.Kind == EntityKind.Monster)
				&& Mathf.Abs(e.CellX - ien.CellX) <= 12 && Mathf.Abs(e.CellY - ien.CellY) <= 12)
				escolha.Add(e);
		escolha.Add(ien);                          // voce tambem pode estar por perto
		Entity falso;
		if (iqh.Next(5) == 0)
			falso = new Entity { Id = 0, Kind = EntityKind.Monster, Job = 1079 };
		else
		{
			var model = escolha[iqh.Next(escolha.Count)];
			falso = new Entity { Id = 0, Kind = model.Kind == EntityKind.Player ? EntityKind.Player : model.Kind,
				Job = model.Job, Sex = model.Sex, Hair = model.Hair, HairColor = model.HairColor,
				ClothesColor = model.ClothesColor, HeadTop = model.HeadTop, HeadMid = model.HeadMid,
				HeadBottom = model.HeadBottom, Weapon = model.Weapon, Shield = model.Shield,
				Robe = model.Robe, BodyStyle = model.BodyStyle,
				ServerDir = iqh.Next(8) };           // vira pro lado, nao te olha
		}
		// Aparece perto, SEMPRE fora da celula do jogador (nao "pisa" em cima dele do nada).
		int x = 0, y = 0; bool ok = false;
		for (int t = 0; t < 12 && !ok; t++)
		{
			x = (int)Mathf.Round(ien.CellX) + iqh.Next(-6, 7);
			y = (int)Mathf.Round(ien.CellY) + iqh.Next(-6, 7);
			ok = (x != (int)ien.CellX || y != (int)ien.CellY) && iek.Gat.IsWalkable(x, y);
		}
		if (!ok) return;
		iek.Root.AddChild(falso);
		falso.Init(iek);
		falso.SetPosition(x, y);
		if (iem is not null) falso.SetCameraDirection(iem.SpriteDirection);  // mesma direcao dos outros
		iqg.Add(falso);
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
		if (iqg.Count == 0) return;
		foreach (var s in iqg)
			if (GodotObject.IsInstanceValid(s)) s.QueueFree();
		iqg.Clear();
	}
	void TocarAtaqueSosia(Entity sosia, float delay)
	{
		if (!EuSouUmaIlusao || iem?.Camera is null) return;
		int n = 1 + iqh.Next(2);                      // 1 ou 2 golpes "no nada"
		for (int q = 0; q < n; q++)
		{
			double d = 0.08 + iqh.NextDouble() * 0.35;
			GetTree().CreateTimer(d).Timeout += () =>
			{
				if (GodotObject.IsInstanceValid(sosia)) sosia.AttackPerformed();
			};
		}
	}
	void RegistrarPacotesHomEMercenario()
	{
		Storage.Clear();
		iei[0xF2] = (p) => OnStorageList(p);
		iei[0xB44] = (p) => OnStorageOpen(p);
		iei[0xF6] = (p) => OnStorageOpen(p);
		iei[0xF8] = (p) => SystemSound.Tocar("silk-winding");
		Storage.PutIn = (it, amt) => PacketCatalog.Enviar(_mapServer, "MoveToStore",
			"invIndex", it.Index, "amount", amt);
		Storage.TakeOut = (it, amt) => PacketCatalog.Enviar(_mapServer, "MoveFromStore",
			"storeIndex", it.Index, "amount", amt);
		Storage.ParaCarrinho = (it, amt) => PacketCatalog.Enviar(_mapServer, "MoveFromStoreToCart",
			"storeIndex", it.Index, "amount", amt);
		Cart.ParaArmazem = (it, amt) => PacketCatalog.Enviar(_mapServer, "MoveStoreToCart",
			"invIndex", it.Index, "amount", amt);
		Storage.Close = () => SystemSound.Tocar("silk-scroll", 1.10f);
	}
	void AtualizarHover(double dt)
	{
		if (ien is null || iek is null) return;
		RodarAutomacoesTestes();
		Vector2I dir = DirecaoDoTeclado();
		if (dir == Vector2I.Zero)
		{
			if (iql)
			{
				iql = false;
				int px = (int)Mathf.Round(ien.CellX), py = (int)Mathf.Round(ien.CellY);
				if (ien.IsWalking && TileWalkable(px + iqk.X, py + iqk.Y))
					WalkTo(px + iqk.X, py + iqk.Y);
			}
			iqj = new Vector2I(-1, -1);
			return;
		}
		int cx = (int)Mathf.Round(ien.CellX), cy = (int)Mathf.Round(ien.CellY);
		bool mesma = dir == iqk;
		if (mesma && ien.IsWalking && iqj.X >= 0 &&
			Math.Max(Math.Abs(iqj.X - cx), Math.Abs(iqj.Y - cy)) > 3) return;
		if ((iqi -= dt) > 0 && mesma) return;
		iqi = 0.15;
		var alvo = new Vector2I(cx, cy);
		for (int s = 1; s <= 8; s++)
		{
			var t = new Vector2I(cx + dir.X * s, cy + dir.Y * s);
			if (!TileWalkable(t.X, t.Y)) break;
			alvo = t;
		}
		if (alvo.X == cx && alvo.Y == cy)
		{
			ien.ServerDir = PathFinder.ServerDir(dir.X, dir.Y);
			return;
		}
		if (alvo == iqj && ien.IsWalking && mesma) return;
		iqj = alvo; iqk = dir; iql = true;
		StopWalking();
		imu = 0;
		WalkTo(alvo.X, alvo.Y);
	}
	void RodarAutomacoesTestes()
	{
		if (TestAndarTeclado is null || ien is null) return;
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
		if (!GraphicsSettings.AndarPeloTeclado) return false;
		if (!Teclas.Segurando(nome) || Teclas.De(nome) is not Teclas.Acao acao) return false;
		int tecla = (int)acao.Tecla;
		var cfg = Assistente;
		if (cfg is null) return true;
		if (cfg.TeclaLigar == tecla || cfg.TeclaTroca == tecla) return false;
		foreach (var macro in cfg.Macros)
			if (macro.Tecla == tecla) return false;
		return true;
	}
	Vector2I DirecaoDoTeclado()
	{
		if (ieo.IsTyping || iep.IsBlocking || ien.IsDead || igb || inw != 0) return Vector2I.Zero;
		if (GetViewport().GuiGetFocusOwner() is LineEdit or TextEdit) return Vector2I.Zero;
		if (Input.IsKeyPressed(Key.Alt) || Input.IsKeyPressed(Key.Ctrl)) return Vector2I.Zero;
		float mx = 0, my = 0;
		if (AndarPeloTeclado("andar_cima")) mx += 1;
		if (AndarPeloTeclado("andar_baixo")) mx -= 1;
		if (AndarPeloTeclado("andar_direita")) my += 1;
		if (AndarPeloTeclado("andar_esquerda")) my -= 1;
		if (AndarPeloTeclado("andar_cima_esq")) { mx += 1; my -= 1; }
		if (AndarPeloTeclado("andar_cima_dir")) { mx += 1; my += 1; }
		if (AndarPeloTeclado("andar_baixo_esq")) { mx -= 1; my -= 1; }
		if (AndarPeloTeclado("andar_baixo_dir")) { mx -= 1; my += 1; }
		var joy = EixoDoControle();
		mx += joy.Y;
		my += joy.X;
		if (mx == 0 && my == 0) return Vector2I.Zero;
		var cam = iem.Camera;
		var inv = iek.Root.GlobalTransform.AffineInverse().Basis;
		var framente = inv * -cam.GlobalBasis.Z;
		var direita = inv * cam.GlobalBasis.X;
		var d = new Vector2(framente.X, framente.Z);
		var l = new Vector2(direita.X, direita.Z);
		if (d.LengthSquared() < 1e-6f || l.LengthSquared() < 1e-6f) return Vector2I.Zero;
		var world = d.Normalized() * mx + l.Normalized() * my;
		if (world.LengthSquared() < 1e-6f) return Vector2I.Zero;
		world = world.Normalized();
		var resultado = new Vector2I(
			world.X >  0.383f ? 1 : world.X < -0.383f ? -1 : 0,
			world.Y >  0.383f ? 1 : world.Y < -0.383f ? -1 : 0);
		if (iql && resultado != iqk && iqk != Vector2I.Zero
			&& world.Dot(new Vector2(iqk.X, iqk.Y).Normalized()) > 0.87f)
			return iqk;
		return resultado;
	}
	void RegistrarPacotesCartStorage()
	{
		Cart.Clear();
		iei[0x121] = (p) => OnCart(p);
		iei[0xB45] = (p) => OnCart(p);
		iei[0x125] = (p) => OnCartItemAdded(p);
		iei[0x12B] = OnCartSize;
		iei[0x12C] = OnCartAddFail;

		Cart.PutIn = (it, amt) => PacketCatalog.Enviar(_mapServer, "MoveToCart",
			"invIndex", it.Index, "amount", amt);
		Cart.TakeOut = (it, amt) => PacketCatalog.Enviar(_mapServer, "MoveFromCart",
			"cartIndex", it.Index, "amount", amt);

		iei[0x12D] = OnCartClosed;
		iei[0x1AD] = OnCartNotice;

		ieo.VendSetup.SendOpen = EnviarAbrirLoja;
		ieo.VendSetup.SendCancel = () => PettyVender.Cancelar();
		iei[0xA28] = OnLojaAberta;
		iei[0xB40] = OnLojaItens;
		iei[0x9E5] = OnLojaVendido;
		iei[0x131] = OnPlacaLoja;
		iei[0x132] = OnPlacaFechada;
		iei[0xB3D] = OnLojaCatalogo;
		ieo.VendBuy.SendBuy = (id, vd, itens) => PacketCatalog.Enviar(_mapServer, "BuyVending",
			"shopId", id, "uniqueId", vd, "entries", itens);
		iei[0x135] = OnLojaCompraFalhou;
	}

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
		it.ItemId = (int)BitConverter.ToUInt32(data, itemIdOff);
		it.Type = data[typeOff];
		it.Identified = data[identOff] != 0;
		it.Damaged = data[identOff + 1] != 0;
		it.Refine = data[refineOff];
		it.Amount = amount;
		for (int i = 0; i < 4; i++)
			it.Cards[i] = (int)BitConverter.ToUInt32(data, cardsOff + i * 4);
		return it;
	}
	void SetPetto(uint accountId, string titulo)
	{
		var qKey = accountId;
		ShopSign placa;
		if (!iqm.TryGetValue(qKey, out placa) ||
			!GodotObject.IsInstanceValid(placa))
		{
			placa = new ShopSign();
			Entity.NameLayer?.AddChild(placa);
			iqm[qKey] = placa;
			var aKey = accountId;
			placa.Clicked = () => AbrirMinhaLoja(aKey);
			placa.Visible = !SemPlacasDeLoja;
		}
		placa.SetTitle(titulo);
	}

	void RemovePetto(uint accountId)
	{
		if (iqm.Remove(accountId, out var placa) &&
			GodotObject.IsInstanceValid(placa))
		{
			placa.QueueFree();
		}
	}

	void ClearAllPetto()
	{
		foreach (var placa in iqm.Values)
		{
			if (GodotObject.IsInstanceValid(placa)) placa.QueueFree();
		}
		iqm.Clear();
	}

	bool TemPlaca(uint accountId)
	{
		return iqm.ContainsKey(accountId);
	}


	void AbrirMinhaLoja(uint accountId)
	{
		if (accountId == Session.AccountId && ijq)
		{
			ConfirmDialog.Ask(Lang.T("Loja de compra"), Lang.T("Fechar a sua loja de compra?"),
				Lang.T("Fechar"), Lang.T("Cancelar"), ConfirmarFecharLoja,
				0d);
			return;
		}
		if (accountId == Session.AccountId) { ieo.VendMine.Open(); return; }
		if (iki.Contains(accountId))
		{
			GameClient.Instance.Map?.Send(new PacketWriter(0x817, 6)
				.U32(accountId), false);
			return;
		}
		GameClient.Instance.Map?.Send(new PacketWriter(0x130, 6)
			.U32(accountId), false);
	}
}
