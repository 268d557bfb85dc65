using System;
using System.Collections.Generic;
using System.IO;
using Godot;
using EvneVik.Assets;
using EvneVik.Core;
using EvneVik.Data;
using EvneVik.Net;
using EvneVik.UI;

namespace EvneVik.Game;

public partial class WorldScene
{
	void A(params ushort[] ids) { foreach (var id in ids) iei.TryAdd(id, X); }

	static Color d(uint c) => new((c & 0xFF) / 255f, ((c >> 8) & 0xFF) / 255f, ((c >> 16) & 0xFF) / 255f, 1f);
	void aL()
	{
		iei[0x7FB] = l;
		iei[0x09A] = bD;
		iei[0x1C3] = bd;
		iei[0xBEA] = bE;
		iei[0xBEB] = be;
		iei[0x13C] = x;
		iei[0xAFF] = Y;
		iei[0xB0C] = bF;
		iei[0xAFE] = y;
		iei[0x8FE] = Z;
		iei[0x972] = bf;
		iei[0x973] = bG;
		iei[0x8D6] = bg;
		A(0xBA1, 0xBA2, 0xBA3, 0xBB5);
		iei[0x2C1] = bH;
		iei[0x1B0] = bh;
		iei[0x2F0] = bI;
		iei[0x2F2] = bi;
		iei[0x9D1] = bJ;
		iei[0x291] = bj;
		iei[0x7E2] = bK;
		iei[0x9CD] = bk;
		iei[0x2C2] = bL;
		iei[0xA6F] = bl;
		iei[0xABE] = bM;
		iei[0x147] = bm;
		al();
		Bh();
		iei[0x10A] = bN;
		iei[0x10B] = bn;
		iei[0x10C] = bO;
		iei[0x2CB] = bo;
		iei[0x2CC] = bP;
		iei[0x2CD] = bp;
		iei[0x2CE] = bQ;
		aM();
		aT();
		aj();
		aQ();
		aJ();
		aq();
		@as();
		ai();
		iei[0xB1D] = z;
		A(0xA15, 0xBF6, 0xBEA, 0xBEB, 0xBED, 0xBEE, 0x1B1, 0x99B, 0x1D6, 0x199,
			0xB0D, 0xB8D, 0xB1B, 0xB68, 0xB73, 0x1D0, 0x298, 0x299);
		ak();
	}
	/// Linha do MsgStringTable no chat da janela. `cor` sobrescreve a cor padrão.
	void A(int id, string? extra, Color? cor)
	{
		string texto = extra != null ? EvneVik.Data.MsgStrings.Formatar(id, extra) : EvneVik.Data.MsgStrings.Get(id);
		if (string.IsNullOrEmpty(texto)) return;
		ieo.AddGameChat(texto, cor ?? new Color(0.85f, 0.9f, 1f), kind: ChatKind.System, source: Core.Translator.Source.Server);
	}
	void al()
	{
		var n647 = new Action<Packet>(A);
		var n649 = new Action<Packet>(a);
		var n2938 = new Action<Packet>(B);
		var n2894 = new Action<Packet>(b);
		iei[0x287] = n647;
		iei[0x289] = n649;
		iei[0xB7A] = n2938;
		iei[0xB4E] = n2894;
	}
	void aM()
	{
		am();
		an();
		ao();
		ap();
	}
	void am()
	{
		iei[0x15A] = bq;
		iei[0x839] = bR;
		iei[0x15E] = br;
		iei[0x171] = aA;
		iei[0x173] = bS;
		iei[0x181] = bs;
		iei[0x184] = bT;
		iei[0x185] = bt;
		A(0x163, 0x16D, 0x16C);
	}
	static bool M(string nome)
		=> Session.Current != null && string.Equals(Enc.ToDisplay(Session.Current.Name), nome, StringComparison.Ordinal);
	static void m(string nome)
	{
		foreach (var membro in Guild.Members.Values)
		{
			if (membro.Name == nome) { Guild.RemoveMember(membro.Cid); break; }
		}
	}
	void aN()
	{
		GameClient.Instance.Map?.Send(new PacketWriter(0x9B6, 6).U32(Session.AccountId), false);       // "abrir o banco"
		GameClient.Instance.Map?.Send(new PacketWriter(0x9AB, 6).U32(Session.AccountId), false);
	}
	void an()
	{
		EvneVik.UI.BancoWindow.PedirAbrir = aN;
		EvneVik.UI.BancoWindow.PedirFechar = Q;
		EvneVik.UI.BancoWindow.Depositar = I;
		EvneVik.UI.BancoWindow.Sacar = i;
		EvneVik.UI.BancoWindow.ZenyComVoce = () => _cartZeny >= 0 ? (long)_cartZeny : _statZeny;

		iei[0x9A6] = A;
		iei[0x9A8] = a;
		iei[0x9AA] = B;
		A(0x9B7, 0x9B9);
	}
	void aO() => GameClient.Instance.Map?.Send(new PacketWriter(0xA68, 3).U8(5), false);
	void ao()
	{
		iei[0xA4E] = A;
		iei[0xAB4] = a;
		iei[0xA50] = aa;
		iei[0xAB7] = aB;
		iei[0xB43] = ab;

		EvneVik.UI.LaphineWindow.Fechou = d;
		EvneVik.UI.LaphineWindow.PedirUpgrade = A;
		EvneVik.UI.LaphineWindow.PedirSintese = A;
		iei[0xB8F] = B;
		iei[0xB92] = aC;
		EvneVik.UI.LaphineWindow.FechouReforma = R;
		EvneVik.UI.LaphineWindow.PedirReforma = a;
		EvneVik.UI.InventoryWindow.PedirExpansao = r;
		iei[0xB15] = b;
		iei[0xB17] = C;
		iei[0xB18] = c;

		EvneVik.UI.GradeWindow.Escolher = J;
		EvneVik.UI.GradeWindow.Pedir = A;
		EvneVik.UI.GradeWindow.Fechou = S;
		EvneVik.UI.GradeWindow.Zeny = () => _statZeny;
		iei[0xB5A] = ac;
		iei[0xB5D] = aD;
		iei[0xB5E] = D;

		// Aprimoramento (encantar)
		EvneVik.UI.EnchantWindow.Sortear = A;
		EvneVik.UI.EnchantWindow.Perfeito = A;
		EvneVik.UI.EnchantWindow.Melhorar = a;
		EvneVik.UI.EnchantWindow.Limpar = a;
		EvneVik.UI.EnchantWindow.Fechou = a;
		iei[0xB9F] = ad;
		iei[0xAE2] = d;
		iei[0xB9A] = E;
		iei[0xAF0] = e;
		iei[0xA47] = F;
	}
	void aP()
	{
		var opcoes = new string[]
		{
			Core.Lang.T("Estilo do cabelo"),
			Core.Lang.T("Cor do cabelo"),
			Core.Lang.T("Cor da roupa")
		};
		iep.Choose(Core.Lang.T("Estilista\nO que voce quer trocar?"), opcoes, c => A(opcoes, c), T);
	}
	void ap()
	{
		iei[0x1CD] = A; iei[0xAFB] = a;
		iei[0x442] = B; iei[0x177] = b;
		iei[0x179] = C; iei[0x1B9] = c;
		iei[0x221] = D; iei[0x223] = d;
		iei[0xB65] = E; iei[0x1FE] = e;
		iei[0x18D] = F; iei[0x18F] = f;
		iei[0x25A] = G;
	}
	void A(string titulo, string texto, List<(int Id, int Item, int Amount)> itens, Action<int> escolheu)
	{
		if (itens.Count == 0)
		{
			ieo.AddChat("Nao ha nada para escolher.", imj, ChatKind.System);
			return;
		}
		var porItem = new Dictionary<int, (int Item, int Amount)>();
		var ids = new List<int>();
		foreach (var (id, item, qtd) in itens) { if (porItem.TryAdd(item, (id, qtd))) ids.Add(item); }
		ItemChoiceWindow.Ask(ieo, titulo, texto, ids,
			c => porItem.TryGetValue(c, out var escolhido) ? (MapItemInfo.Display(escolhido.Item), BindDeliveryWindow.Secura(escolhido.Item, escolhido.Amount) ? "prometendo-segura" : "") : ("", ""),
			escolheu, null);
	}
	void aQ()
	{
		iei[0x29B] = bU;
		iei[0x2A2] = aE;
		A(0x29D);
	}
	void b(bool soAbrir = false)
	{
		if (!Mercenario.Ativo) { ieo.AddChat("Voce nao tem um mercenario contratado.", imj, ChatKind.System); return; }
		if (ijp == null || !GodotObject.IsInstanceValid(ijp))
		{
			ijp = new MercenarioWindow();
			ieo.GetNode<Control>("HudRoot").AddChild(ijp);
			ijp.Dispensar = U;
		}
		if (ijp.Visible && !soAbrir) ijp.Close();
		else ijp.Open(new Vector2(40, 260));
	}
	void E(uint gid)
	{
		if (gid != Mercenario.Gid || gid == 0) return;
		Mercenario.Limpar();
		if (ijp != null && GodotObject.IsInstanceValid(ijp)) ijp.Close();
	}
	void aq()
	{
		iei[0x810] = bu;
		iei[0x812] = bV;
		iei[0x813] = bv;
		iei[0x9E6] = bW;
		iei[0x81A] = bw;
	}
	void aR()
	{
		if (!ijq) { ieo.AddChat("Voce nao esta com loja de compra aberta.", imj, ChatKind.System); return; }
		GameClient.Instance.Map?.Send(new PacketWriter(0x815, 2), false);
		ijq = false;
		ieo.AddChat("Loja de compra fechada.", ija, ChatKind.System);
	}
	void A(Action acao)
	{
		long wait = (long)ijt - (long)Time.GetTicksMsec();
		if (wait <= 0) { acao(); return; }
		bool armed = iju != null;
		iju = acao;
		if (armed) return;
		GetTree().CreateTimer(wait / 1000.0).Timeout += CP;
	}
	void ar()
	{
		GameClient.Instance.Map?.Send(new PacketWriter(0xA19, 2), false);
	}
	RoletaWindow aS()
	{
		if (ijr != null && GodotObject.IsInstanceValid(ijr)) return ijr;
		ijr = new RoletaWindow();
		ieo.GetNode<Control>("HudRoot").AddChild(ijr);
		ijr.Girar = Cp;
		ijr.Pegar = CQ;
		ijr.Closed += W;
		return ijr;
	}
	void @as()
	{
		ijs = EvneVik.UI.UiTheme.Button(EvneVik.Core.Lang.T("Colecoes"), aK);
		ijs.SetAnchorsPreset(Control.LayoutPreset.TopRight);
		ijs.OffsetLeft = -176; ijs.OffsetRight = -24;
		ijs.OffsetTop = 322; ijs.OffsetBottom = 346;
		ijs.AddThemeFontSizeOverride("font_size", 11);
		ijs.Visible = false;
		ieo.GetChild(0).AddChild(ijs);
		ieo.GetChild(0).MoveChild(ijs, 0);         // por baixo dos atalhos e dos avisos da party

		iei[0xA1A] = bX;
		iei[0xA1C] = bx;
		iei[0xA20] = bY;
		iei[0xA22] = by;
		A(0xA1E);
	}
	void aT()
	{
		at();
		aU();
		aX();
		ax();
		ay();
		aZ();
		Ba();
		BU();
	}
	void e(uint id)
	{
		GameClient.Instance.Map?.Send(new PacketWriter(0x2D6, 6).U32(id), false);
	}
	void at()
	{
		iei[0xB37] = bZ;
	}
	void g(int valor)
	{
		GameClient.Instance.Map?.Send(new PacketWriter(0x97C, 4).U16(valor), false);
	}
	void aU()
	{
		iei[0xAF7] = bz;
		iei[0x194] = CA;
		NomesPorCid.Perguntar = b;
		iei[0x97D] = Ca;
		iei[0xAF6] = CB;
	}
	void au()
	{
		GameClient.Instance.Map?.Send(new PacketWriter(0x844, 2), false);   // list_cash_item_all_req: abrir a loja de cash
	}
	void aV()
	{
		if (ijx.Count == 0)
		{
			ieo.AddChat("A loja de cash esta vazia.", ijn, ChatKind.System);
			GameClient.Instance.Map?.Send(new PacketWriter(0x84A, 2), false);
			return;
		}
		EvneVik.UI.CashShopWindow.Abrir(ieo, new List<ShopWindow.BuyEntry>(ijx), ijz.ToArray(),
			ika, ijw, aw(),
			A, w);
	}
	void i(double delta)
	{
		if (!TestCash || !ier || ien == null) return;
		ikc += delta;
		if (ikd == 0 && ikc > 8) { ikd = 1; Log.Info($"[testcash] abrindo; estou em ({ien.CellX},{ien.CellY})"); au(); }
		else if (ikd == 1 && ikc > 11 && EvneVik.UI.CashShopWindow.TesteAba < 0) { ikd = 2; Log.Info($"[testcash] janela aberta: {EvneVik.UI.CashShopWindow.Aberta}; fechando"); EvneVik.UI.CashShopWindow.Fechar(); }
		else if (ikd == 2 && ikc > 12) { ikd = 5; Log.Info("[testcash] abrindo pela segunda vez"); au(); }
		else if (ikd == 5 && ikc > 15) { ikd = 6; Log.Info($"[testcash] segunda vez, janela aberta: {EvneVik.UI.CashShopWindow.Aberta}; fechando"); EvneVik.UI.CashShopWindow.Fechar(); }
		else if (ikd == 6 && ikc > 16) { ikd = 3; GameClient.Instance.Map?.Send(new PacketWriter(0x35F, 5).Pos(ien.CellX + 3, ien.CellY), false); Log.Info("[testcash] pedi para andar 3 celulas"); }
		else if (ikd == 3 && ikc > 20) { ikd = 4; TestCash = false; Log.Info($"[testcash] agora estou em ({ien.CellX},{ien.CellY})"); }
	}
	void N(string texto)
	{
		if (GameClient.Instance.Map == null || Session.Current == null)
		{
			return;
		}
		string text = Enc.ToDisplay(Session.Current.Name) + " : " + texto;
		PacketWriter p = new PacketWriter(243, text.Length + 8).U16(0);
		p.Bytes(Enc.FromDisplay(text)).U8(0); GameClient.Instance.Map.Send(p, true);
	}
	void n(string texto)
	{
		if (GameClient.Instance.Map == null || Session.Current == null) return;
		string t = Enc.ToDisplay(Session.Current.Name) + " : @mercado " + texto;
		PacketWriter p = new PacketWriter(243, t.Length + 8).U16(0); p.Bytes(Enc.FromDisplay(t)).U8(0); GameClient.Instance.Map.Send(p, true);
	}
	void av()
	{
		GameClient.Instance.Map?.Send(new PacketWriter(0xA16, 26).Fixed("GOLDPCCAFE", 24), false);
	}
	void aW()
	{
		if (ike == null) return;
		bool cim = ikf >= 0 && ier && !ifs;
		double seg = ikg > 0 ? ikg - Time.GetTicksMsec() / 1000.0 : 0;
		ike.Presenca(Math.Max(0, ikf), seg, cim);
	}
	/// Moeda do Zeny de cash: primeiro tenta o asset (assets/interface/moeda_cash.png, 28×28);
	/// se não existir, desenha uma moeda por código.
	static ImageTexture aw()
	{
		if (ikh != null) return ikh;
		string png = EvneVik.Core.ClientConfig.Fora("assets/interface/moeda_cash.png");
		if (File.Exists(png))
		{
			var img = new Image();
			if (img.Load(png) == Error.Ok)
			{
				img.Resize(28, 28, Image.Interpolation.Lanczos);
				return ikh = ImageTexture.CreateFromImage(img);
			}
		}
		var fb = Image.CreateEmpty(18, 18, false, Image.Format.Rgba8);
		var c = new Vector2(8.5f, 8.5f);
		for (int y = 0; y < 18; y++) for (int x = 0; x < 18; x++)
		{
			float d = new Vector2(x, y).DistanceTo(c);
			Color col = d > 8.6f ? new Color(0, 0, 0, 0)
				: d > 7.2f ? new Color(0.45f, 0.27f, 0.05f)
				: d > 4.6f ? new Color(1f, 0.9f, 0.55f)      // cara mais clara
				: d > 3.4f ? new Color(0.62f, 0.4f, 0.08f)   // anel interno dourado escuro
				:              new Color(1f, 0.84f, 0.4f);    // brilho central
			if (d <= 7.2f && x + y < 11 && d > 4.6f) col = col.Lightened(0.35f);  // brilho no topo esquerdo
			fb.SetPixel(x, y, col);
		}
		return ImageTexture.CreateFromImage(fb);
	}
	void aX()
	{
		ike = new EvneVik.UI.AtalhosDoMinimapa
		{
			AbrirCash = Cr,
			AbrirPresenca = CS,
			AbrirMercado = EvneVik.UI.MercadoWindow.Abrir,
			AbrirRoleta = Cs
		};
		ike.SetAnchorsPreset(Control.LayoutPreset.TopRight);
		ike.OffsetLeft = -248.75f; ike.OffsetRight = ike.OffsetLeft + 237.5f;
		ike.OffsetTop = 232; ike.OffsetBottom = 323.6f;
		ike.Visible = false;
		ieo.Atalhos = ike;
		ieo.GetChild(0).AddChild(ike);
		ieo.GetChild(0).MoveChild(ike, 0);             // por baixo dos avisos da party
		PainelEmCache.Ligar(ike, 12);
		EvneVik.UI.MercadoWindow.Ligar(this);
		EvneVik.UI.MercadoWindow.Enviar = n;
		Friends.PedirClasses = CT;
		EvneVik.Data.CoresLivres.Enviar = N;
		EvneVik.Data.CoresLivres.Mudou = i;
		EvneVik.Data.CoresLivres.Abrir = r;
		EvneVik.Data.CoresLivres.AbrirVisual = S;
		EvneVik.UI.PasseWindow.Pedir = Ct;
		EvneVik.UI.PasseWindow.Perto = this;
		EvneVik.UI.AlbumPeixesWindow.Pedir = CU;
		EvneVik.UI.AlbumPeixesWindow.Perto = this;
		EvneVik.UI.CashTopWindow.Enviar = N;
		EvneVik.UI.CashTopWindow.Perto = this;
		Friends.PedirClassePorNome = s;
		EvneVik.UI.MercadoWindow.Zeny = Cu;
		EvneVik.UI.MercadoWindow.Mochila = X;
		EvneVik.UI.MercadoWindow.Avisar = B;
		iei[0xA15] = Cb;
		iei[0xA17] = ae;
		iei[0xB6E] = CC;
		iei[0x8CA] = Cc;
		iei[0x849] = CD;
	}
}
