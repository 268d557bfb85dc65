/*
 * Implements the donation window for buying cash or RMT coins, which moves through three screens:
 * choosing an amount, the payment panel, and a thank-you screen. Abrir builds the single open
 * instance and hands it a callback, and Gerar sends the chosen order string back through that
 * callback exactly once. Resposta carries the server's answer in: "OK:" goes to Pedido, which
 * swaps the choose panel for the payment panel, and "ERRO:" goes to Erro. From then on, _Process
 * polls the site every 5 seconds through Consultar until the status is paid, which calls
 * MostrarPago, or until the order is given up on. Close releases the callback with "" if nothing
 * was sent yet.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Threading.Tasks;
using Godot;
using EvneVik.Core;

namespace EvneVik.UI;

// A janela de doar: escolher o valor › gerar o pagamento › (PIX pelo
// Mercado Pago abre aqui mesmo, com QR e código pra copiar; cartão e
// Stripe abrem o navegador) › o cliente consulta o site a cada 5 s e,
// quando o status vira "pago", a janela vira um "obrigado".
//
// Também vende Moeda RMT: a janela fica com as duas abas.
public partial class DoacaoWindow : ThemedWindow
{
	// O lado da janela é fixo no código e a altura é montada a cada tela.
	private const float Largura = 640f;
	private const float Margem = 8f;
	private const float AlturaCorpo = 310f;
	private const float LarguraResumo = 226f;

	private const string Site = "https://loja.example/doacao/";
	private const int MaxRmt = 5000;

	static DoacaoWindow()
	{
		// Static field initializers run before this body, so Http already exists here; the
		// 20-second timeout applies to every status query of every window.
		Http.Timeout = TimeSpan.FromSeconds(20);
	}

	/// <summary>
	/// The only window allowed open at a time; Abrir closes the previous one, and the static
	/// Resposta routes answers to it.
	/// </summary>
	private static DoacaoWindow _aberta;

	// A loja de cash abre por aqui (botão do rodapé do obrigado).
	public static Action AbrirLoja;

	// Teste de tela: TesteTela = rmt / pago / fora leva direto pra aba de
	// Moeda RMT, pra um pagamento já pago ou pra um pagamento fora do
	// jogo — sem dinheiro de verdade.
	public static string TesteResposta;
	public static string TesteTela;
	/// <summary>
	/// Receives either the order string built by Gerar or "" from Close, guarded by _respondido so
	/// it fires at most once.
	/// </summary>
	private Action<string> _responder;
	/// <summary>
	/// Cash per real in the Doacao tab; Abrir may replace this, _min and _max with the first three
	/// fields of its data string.
	/// </summary>
	private int _porReal = 1000;
	/// <summary>
	/// Set by Gerar or Close; once true, Gerar refuses to send again, so a rejected order needs a
	/// new conversation with the NPC.
	/// </summary>
	private bool _respondido;
	private int _min = 1;
	private int _max = 999999;
	private string _metodo = "pix";
	private string _gateway = "mp";
	/// <summary>
	/// Order reference from the server; null means there is nothing to poll or open in the browser.
	/// </summary>
	private string _ref;
	/// <summary>
	/// Height of the title bar area; every panel is positioned below it.
	/// </summary>
	private float _topo;
	// Vende Valviria Cash (false, padrão) ou Moeda RMT (true)
	private bool _rmt;
	private Control _escolher;
	// -- painel de escolher
	private LineEdit _valor;
	private LineEdit _cupom;
	private Label _cash;
	private Label _rValor;
	private Label _rPag;
	private Label _aviso;
	private Label _lTitulo;
	private Label _lSub;
	private Label _lQuanto;
	private Label _lLivre;
	private Label _lCupom;
	private readonly List<Button> _valores = new();
	private Button _abaCash;
	private Button _abaRmt;
	private PagamentoPicker _pix;
	private PagamentoPicker _cartao;
	private Button _mp;
	private Button _stripe;
	private Button _gerar;
	private TextureRect _moeda;
	private double _t;
	// -- painel de pagamento
	private Control _pagamento;
	private Label _estado;
	private TextureRect _qr;
	private LineEdit _codigo;
	/// <summary>
	/// PIX copy-and-paste code from the status reply; empty until the QR arrives, and CopiarCodigo
	/// does nothing while it is empty.
	/// </summary>
	private string _copia = "";
	private Caracol _roda;
	/// <summary>
	/// Stops polling in _Process; set on payment and also when the site keeps reporting the order
	/// as missing.
	/// </summary>
	private bool _pago;
	/// <summary>
	/// Seconds left until the next poll, counted down in _Process.
	/// </summary>
	private double _espera;
	/// <summary>
	/// Count of "nao_existe" replies; polling gives up at three.
	/// </summary>
	private int _semPedido;
	private long _cashDoPedido;
	private Control _rodape;
	/// <summary>
	/// Keeps two queries from running at once while an earlier HTTP request is still pending.
	/// </summary>
	private bool _consultando;

	public static void Abrir(Node perto, string dados, Action<string> responder)
	{
		// Closing the old window first also releases its callback with "", so its NPC conversation
		// does not hang.
		if (_aberta != null && GodotObject.IsInstanceValid(_aberta))
			_aberta.Close();
		var hud = perto.GetTree().Root.FindChild("HudRoot", true, false) as Control;
		// Without the HUD there is nowhere to attach the window; the caller is answered with "" at
		// once, as if it were closed.
		if (hud == null)
		{
			responder?.Invoke("");
			return;
		}

		var janela = new DoacaoWindow
		{
			Title = Lang.T("Doacao"),
			_responder = responder,
			V3 = true,
		};
		_aberta = janela;
		// Data is "porReal;min;max", for example "1000;1;999999"; if any of the three fields fails
		// to parse, all the defaults stay.
		var p = dados.Split(';');
		if (p.Length >= 3 && int.TryParse(p[0], out int a)
			&& int.TryParse(p[1], out int b)
			&& int.TryParse(p[2], out int c))
			(janela._porReal, janela._min, janela._max) = (a, b, c);
		hud.AddChild(janela);
		// Montar must run after AddChild because it uses GetTree for the test timers.
		janela.Montar();
		janela.Open();
	}

	// "OK:ref;metodo;valor;cash[;gateway]" ou "ERRO:mensagem"
	public static void Resposta(string r)
	{
		// Answers arriving after the window closed are dropped; replies with any other prefix are
		// ignored too.
		if (_aberta == null || !GodotObject.IsInstanceValid(_aberta))
			return;
		if (r.StartsWith("OK:"))
			_aberta.Pedido(r.Substring(3).Split(';'));
		else if (r.StartsWith("ERRO:"))
			_aberta.Erro(r.Substring(5));
	}

	// Fechar com o X ou fora do jogo solta a IA do NPC: se nada voltou
	// ainda, avisa ele com "" e o servidor destrava na hora em vez de
	// esperar o tempo limite.
	public override void Close()
	{
		// Close can be reached twice (the X, then the footer button, or Abrir closing an old
		// window); the Visible check keeps the callback and QueueFree from running again.
		if (!Visible)
			return;
		if (!_respondido)
		{
			_respondido = true;
			_responder?.Invoke("");
		}
		base.Close();
		if (_aberta == this)
			_aberta = null;
		QueueFree();
	}

	// ---- Visual ----

	private static readonly System.Net.Http.HttpClient Http = new();
	private static readonly Dictionary<string, Texture2D> _imagens = new();

	private static Texture2D Imagem(string arquivo)
	{
		// Missing files are cached as null too, so the disk is checked only once per file name.
		if (_imagens.TryGetValue(arquivo, out var v))
			return v;
		Texture2D tex = null;
		string path = System.IO.Path.Combine(ClientConfig.SystemDir, "doacao", arquivo);
		if (System.IO.File.Exists(path)) {
			var img = Image.LoadFromFile(path);
			if (img != null)
				tex = ImageTexture.CreateFromImage(img);
		}
		return _imagens[arquivo] = tex;
	}

	private static Label Texto(Control pai, string t, Rect2 r, int tam, Color cor, int peso = 800,
		HorizontalAlignment al = HorizontalAlignment.Left, bool italico = false)
	{
		// Labels ignore the mouse so they never steal clicks from the buttons beneath;
		// auto-translation is off because callers already pass text through Lang.
		var l = new Label
		{
			AutowrapMode = TextServer.AutowrapMode.WordSmart,
			Text = t,
			Position = r.Position,
			Size = r.Size,
			HorizontalAlignment = al,
			VerticalAlignment = VerticalAlignment.Center,
			MouseFilter = MouseFilterEnum.Ignore,
			AutoTranslateMode = AutoTranslateModeEnum.Disabled,
		};
		l.AddThemeFontOverride("font", EstiloV3.F(peso, italico));
		l.AddThemeFontSizeOverride("font_size", tam);
		l.AddThemeColorOverride("font_color", cor);
		pai.AddChild(l);
		return l;
	}

	private static Panel Caixinha(Control pai, Rect2 r, Color fundo,
		Color borda, int raio = 6)
	{
		var u = new Panel
		{
			Position = r.Position,
			Size = r.Size,
			MouseFilter = MouseFilterEnum.Ignore,
		};
		u.AddThemeStyleboxOverride("panel", EstiloV3.Caixa(fundo, borda,
			1, raio));
		pai.AddChild(u);
		return u;
	}

	private static TextureRect Figura(Control pai, Texture2D t, Rect2 r)
	{
		var u = new TextureRect
		{
			ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
			StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered,
			Texture = t,
			Position = r.Position,
			Size = r.Size,
			MouseFilter = MouseFilterEnum.Ignore,
		};
		pai.AddChild(u);
		return u;
	}

	private Button Botao(Control pai, string texto, Rect2 r, Action acao)
	{
		var b = new Button { Text = texto };
		b.Position = r.Position;
		b.Size = r.Size;
		b.FocusMode = FocusModeEnum.None;
		b.MouseDefaultCursorShape = CursorShape.PointingHand;
		b.AddThemeFontOverride("font", EstiloV3.F(900, false));
		b.AddThemeFontSizeOverride("font_size", 12);
		// Wrapped in a lambda so the action is read at press time; Botao sets no colours,
		// PintarChip or PintarAba do that.
		b.Pressed += () => acao();
		pai.AddChild(b);
		return b;
	}

	private static void PintarChip(Button b, bool on)
	{
		// A selected chip is filled blue with white text; an unselected one is paper with a light
		// border, turning blue-bordered on hover.
		var normal = EstiloV3.Caixa(on ? EstiloV3.C("3b5fd9")
			: EstiloV3.Papel, on ? EstiloV3.C("3b5fd9") : EstiloV3.C("d3deef"), 1,
			13);
		var quieto = EstiloV3.Caixa(on ? EstiloV3.C("3b5fd9")
			: EstiloV3.C("f4f8fe"), EstiloV3.C("3b5fd9"), 1, 13);
		b.AddThemeStyleboxOverride("normal", normal);
		b.AddThemeStyleboxOverride("hover", quieto);
		b.AddThemeStyleboxOverride("pressed", quieto);
		b.AddThemeColorOverride("font_color",
			on ? Colors.White : EstiloV3.C("3b5fd9"));
		b.AddThemeColorOverride("font_hover_color",
			on ? Colors.White : EstiloV3.C("3b5fd9"));
	}

	private void Montar()
	{
		_topo = 34f;
		// Total height 34 + 118 + 10 + 310 + 8 + 46 = 526; Rodape reads Size.Y to put the footer
		// at 480, so Size must be set before it.
		Size = new Vector2(Largura, _topo + 118f + 10f + AlturaCorpo + Margem + 46f);
		// -- cabeçalho: a faixa com o logo, o título e as duas abas
		var top = new TopSite { Position = new Vector2(Margem, _topo),
			Size = new Vector2(Largura - Margem * 2, 118f), MouseFilter = MouseFilterEnum.Ignore,
			ClipContents = true };
		AddChild(top);
		Figura(top, Imagem("logo.png"), new Rect2(12f, 10f, 124f, 98f));
		Texto(top, Lang.T("APOIE O SERVIDOR"), new Rect2(150f, 20f, 300f, 14f),
			10, new Color(1, 1, 1, 0.85f), 900);
		_lTitulo = Texto(top, "", new Rect2(148f, 28f, 300f, 38f),
			30, Colors.White, 900, HorizontalAlignment.Left, true);
		_lSub = Texto(top, "", new Rect2(150f, 64f, 300f, 18f), 12, Colors.White);
		_abaCash = Botao(top, Lang.T("Doacao"), new Rect2(150f, 86f, 86f,
			24f), () => TrocarAba(false));
		_abaRmt = Botao(top, Lang.T("Moeda RMT"), new Rect2(242f, 86f, 100f,
			24f), () => TrocarAba(true));
		// o mascote com as moedas, à direita da faixa
		Figura(top, Imagem("poring_moedas.png"),
			new Rect2(top.Size.X - 160f, -2f, 156f, 124f));
		// -- tela 1: escolher
		_escolher = new Control
		{
			Position = new Vector2(0f, _topo + 128f),
			Size = new Vector2(Largura, AlturaCorpo),
			MouseFilter = MouseFilterEnum.Pass,
		};
		AddChild(_escolher);
		// Width of the left column; the summary column starts at x 406, just past 8 + 388.
		const float cont = 388f;
		// contem: os valores e as formas de pagar, empilhados à esquerda
		Caixinha(_escolher, new Rect2(8f, 0f, cont, 140f), EstiloV3.Papel,
			EstiloV3.C("d3deef"));
		_lQuanto = Texto(_escolher, "", new Rect2(20f, 12f, cont, 16f), 11, EstiloV3.C("3b5fd9"), 900);
		// a entrada de valor: R$ + campo estampado
		Texto(_escolher, "R$", new Rect2(20f, 38f, 34f, 44f), 20, EstiloV3.C("3b5fd9"), 900);
		// MaxLength 6 keeps the typed amount to at most six digits, so Valor never overflows int.
		_valor = new LineEdit { Text = "25", Position = new Vector2(54f, 38f),
			Size = new Vector2(140f, 44f), MaxLength = 6,
			Alignment = HorizontalAlignment.Center };
		EstiloV3.Campo(_valor, 26);
		_valor.AddThemeFontOverride("font", EstiloV3.F(900, false));
		// Every keystroke re-checks the limits and refreshes the summary and the Gerar button.
		_valor.TextChanged += _ => Atualizar();
		_escolher.AddChild(_valor);
		_lLivre = Texto(_escolher, "", new Rect2(204f, 40f, 150f, 40f), 10, EstiloV3.C("3b5fd9"));
		// os valores: 5, 10, 25, 50, 100
		int[] vs = { 5, 10, 25, 50, 100 };
		float vx = 20f;
		foreach (int v in vs)
		{
			// Copied into a local so each button's lambda captures its own amount.
			int val = v;
			var b = Botao(_escolher, "R$ " + val, new Rect2(vx, 96f, 64f, 28f),
				() => { _valor.Text = val.ToString(); Atualizar(); });
			// The amount is kept as metadata so Atualizar can highlight the chip that matches the
			// typed value.
			b.SetMeta("v", val);
			_valores.Add(b);
			vx += 70f;
		}
		// -- caixinha 2: forma de pagar
		Caixinha(_escolher, new Rect2(8f, 150f, cont, 160f), EstiloV3.Papel,
			EstiloV3.C("d3deef"));
		Texto(_escolher, Lang.T("FORMA DE PAGAMENTO"), new Rect2(20f, 162f, cont,
			16f), 11, EstiloV3.C("3b5fd9"), 900);
		// Two cards side by side: (388 - 24 - 8) / 2 = 178 px each, with an 8 px gap.
		float mw = (cont - 24f - 8f) / 2f;
		_pix = new PagamentoPicker { Nome = "PIX", Sub = Lang.T("Na hora, QR Code"),
			Tipo = "pix", Position = new Vector2(20f, 188f), Size = new Vector2(mw, 60f),
			Clicado = () => { _metodo = "pix"; Atualizar(); } };
		_cartao = new PagamentoPicker { Nome = Lang.T("Cartao"), Sub = Lang.T("Credito, no navegador"),
			Tipo = "cartao", Position = new Vector2(20f + mw + 8f, 188f),
			Size = new Vector2(mw, 60f), Clicado = () => { _metodo = "cartao"; Atualizar(); } };
		_escolher.AddChild(_pix);
		_escolher.AddChild(_cartao);
		Texto(_escolher, Lang.T("Pagar por"), new Rect2(20f, 264f, 70f, 28f), 11, EstiloV3.C("3b5fd9"), 900);
		_mp = Botao(_escolher, "Mercado Pago", new Rect2(88f, 264f, 124f, 28f),
			() => { _gateway = "mp"; Atualizar(); });
		_stripe = Botao(_escolher, "Stripe", new Rect2(218f, 264f, 90f, 28f),
			() => { _gateway = "stripe"; Atualizar(); });
		// o resumo à direita: o que você recebe, o valor e o pagamento
		float rx = 406f;
		Caixinha(_escolher, new Rect2(rx, 0f, 226f, AlturaCorpo),
			UiTheme.Escuro ? new Color("2d2718") : new Color("fff8e6"),
			UiTheme.Escuro ? new Color("5e4c22") : new Color("f0d49a"), 8);
		_moeda = Figura(_escolher, Imagem("moeda_valviria.png"), new Rect2(rx + 82f, 10f,
			62f, 60f));
		Texto(_escolher, Lang.T("VOCE RECEBE"), new Rect2(rx, 74f, 226f, 14f), 10,
			UiTheme.Escuro ? new Color("e2b54a") : new Color("a3730c"), 900, HorizontalAlignment.Center);
		_cash = Texto(_escolher, "", new Rect2(rx + 4f, 88f, 218f, 36f), 24,
			new Color("d99a1e"), 900, HorizontalAlignment.Center);
		var sep = new ColorRect { Color = UiTheme.Escuro ? new Color("5e4c22") : new Color("f0d49a"),
			Position = new Vector2(rx + 12f, 132f), Size = new Vector2(202f, 1f),
			MouseFilter = MouseFilterEnum.Ignore };
		_escolher.AddChild(sep);
		Texto(_escolher, Lang.T("Valor"),
			new Rect2(rx + 12f, 142f, 80f, 18f), 11, EstiloV3.C("3b5fd9"));
		_rValor = Texto(_escolher, "", new Rect2(rx + 60f, 142f, 154f, 18f),
			11, EstiloV3.C("3b4660"), 900, HorizontalAlignment.Right);
		Texto(_escolher, Lang.T("Pagamento"),
			new Rect2(rx + 12f, 164f, 80f, 18f), 11, EstiloV3.C("3b5fd9"));
		_rPag = Texto(_escolher, "", new Rect2(rx + 76f, 164f, 138f, 18f),
			11, EstiloV3.C("3b4660"), 900, HorizontalAlignment.Right);
		// o cupom de desconto (opcional; some na aba de Moeda RMT)
		_lCupom = Texto(_escolher, Lang.T("Cupom"), new Rect2(rx + 12f, 188f, 50f, 30f),
			11, EstiloV3.C("3b5fd9"));
		_cupom = new LineEdit { PlaceholderText = Lang.T("Opcional"),
			Position = new Vector2(rx + 60f, 188f), Size = new Vector2(154f, 30f), MaxLength = 20,
			Alignment = HorizontalAlignment.Center };
		EstiloV3.Campo(_cupom, 11);
		_escolher.AddChild(_cupom);
		// Gerar is passed as the action, so the button follows its own checks and not just its
		// Disabled state.
		_gerar = EstiloV3.BotaoV3(Lang.T("Gerar pagamento"), Gerar, true);
		_gerar.Position = new Vector2(rx + 12f, 230f);
		_gerar.Size = new Vector2(202f, 38f);
		_escolher.AddChild(_gerar);
		_aviso = Texto(_escolher, Lang.T("Pagamento seguro: Mercado Pago e Stripe"),
			new Rect2(rx + 8f, 272f, 210f, 30f), 9, EstiloV3.C("3b5fd9"), 800, HorizontalAlignment.Center);
		// -- rodapé: a dica + Fechar
		Rodape(Lang.T("O pedido fica guardado: pode fechar e pagar depois."),
			false);
		// The first Atualizar fills every empty label and paints the tabs and chips in the
		// defaults: pix, mp and 25.
		Atualizar();
		// Teste: pedido simulado (valor;metodo;gateway;cupom;rmt)
		string t = TesteResposta;
		if (t != null)
		{
			TesteResposta = null;
			var p = t.Split(';');
			// Run after 2 seconds so the window is already on screen; p[0] is always present
			// because Split returns at least one element.
			GetTree().CreateTimer(2.0).Timeout += () =>
			{
				_valor.Text = p[0];
				_metodo = p.Length > 1 ? p[1] : "pix";
				if (p.Length > 2)
					_gateway = p[2];
				if (p.Length > 3)
					_cupom.Text = p[3];
				_rmt = p.Length > 4 && p[4] == "rmt";
				Atualizar();
				Gerar();
			};
		}

		// Teste de tela: rmt / pago / fora
		string tela = TesteTela;
		if (tela != null)
		{
			TesteTela = null;
			if (tela == "rmt")
			{
				_rmt = true;
				Atualizar();
			}
			else
			{
				GetTree().CreateTimer(1.5).Timeout += () =>
				{
					if (tela == "pago")
					{
						// An empty ref keeps Pedido from polling or opening the browser, so these
						// screens are shown without any real order.
						Pedido(new[] { "", "pix", "25", "25000", "mp" });
						MostrarPago();
						return;
					}
					// "fora" simulates a card order on stripe (the browser panel); any other value
					// simulates PIX on mp.
					Pedido(new[] { "", tela == "fora" ? "cartao" : "pix", "25", "25000",
						tela == "fora" ? "stripe" : "mp" });
				};
			}
		}
	}

	private void Rodape(string dica, bool loja)
	{
		// Each screen replaces the footer; the old one is freed at the end of the frame.
		_rodape?.QueueFree();
		_rodape = new Control
		{
			Position = new Vector2(0f, Size.Y - 46f),
			Size = new Vector2(Largura, 46f),
			MouseFilter = MouseFilterEnum.Pass,
		};
		AddChild(_rodape);
		var fundo = new ColorRect { Color = EstiloV3.Papel,
			Position = new Vector2(1f, 0f),
			Size = new Vector2(Largura - 2, 45f),
			MouseFilter = MouseFilterEnum.Ignore };
		_rodape.AddChild(fundo);
		_rodape.AddChild(new ColorRect { Color = EstiloV3.C("d3deef"),
			Position = new Vector2(1f, 0f), Size = new Vector2(Largura - 2, 1f),
			MouseFilter = MouseFilterEnum.Ignore });
		Texto(_rodape, dica, new Rect2(14f, 8f, 330f, 30f), 10, EstiloV3.C("3b4660"),
			800);
		var fechar = EstiloV3.BotaoV3(Lang.T("Fechar"), Close, false);
		// With the store button present, Fechar moves 150 px left, to x 386, leaving room for the
		// button at 482.
		fechar.Position = new Vector2(Largura - 104f - (loja ? 150 : 0), 8f);
		fechar.Size = new Vector2(90f, 30f);
		_rodape.AddChild(fechar);
		if (loja)
		{
			var botaoLoja = EstiloV3.BotaoV3(Lang.T("Abrir Loja de Cash"), AbrirLojaDeCash, true);
			botaoLoja.Position = new Vector2(482f, 8f);
			botaoLoja.Size = new Vector2(144f, 30f);
			_rodape.AddChild(botaoLoja);
		}
	}

	// ---- Lógica ----

	private static string Milhar(long n) =>
		n.ToString("N0", new System.Globalization.CultureInfo("pt-BR"));

	// Reais com centavos: 25 vira "R$ 25,00"
	private static string Reais(int v) =>
		"R$ " + v.ToString("N2",
			new System.Globalization.CultureInfo("pt-BR"));

	/// <summary>
	/// An empty or non-numeric field gives 0, which is below every minimum and so disables Gerar.
	/// </summary>
	private int Valor()
	{
		int.TryParse(_valor.Text.Trim(), out int v);
		return v;
	}

	// Pelo Stripe o mínimo é R$ 5; no Mercado Pago vale o mínimo do servidor.
	private int Minimo()
	{
		// With _min 1, stripe gives Max(1, 5) = 5, while mp keeps 1.
		if (_gateway != "stripe")
			return _min;
		return Math.Max(_min, 5);
	}

	// Teto: o do servidor na Doacao, MaxRmt moedas na Moeda RMT
	private int Maximo()
	{
		if (!_rmt)
			return _max;
		return MaxRmt;
	}

	// O que o jogador recebe, já formatado
	private string Recebe(long n)
	{
		// Only the RMT tab uses a singular: 1 gives "1 moeda"; cash is always " cash".
		return Milhar(n) + (_rmt
			? " " + Lang.T(n == 1 ? "moeda" : "moedas")
			: " cash");
	}

	private string ImagemMoeda()
	{
		return _rmt ? "moeda_rmt.png" : "moeda_valviria.png";
	}

	private void TrocarAba(bool rmt)
	{
		_rmt = rmt;
		// Switching to RMT with 8000 typed rewrites the field to 5000; switching back to cash
		// leaves the value as it is.
		if (rmt && Valor() > MaxRmt)
			_valor.Text = MaxRmt.ToString();
		Atualizar();
	}

	private static void PintarAba(Button b, bool on)
	{
		var n = EstiloV3.Caixa(on ? Colors.White : new Color(1, 1, 1, 0.16f),
			on ? Colors.White : new Color(1, 1, 1, 0.5f), 1, 12);
		var q = EstiloV3.Caixa(on ? Colors.White : new Color(1, 1, 1, 0.3f),
			Colors.White, 1, 12);
		b.AddThemeStyleboxOverride("normal", n);
		b.AddThemeStyleboxOverride("hover", q);
		b.AddThemeStyleboxOverride("pressed", q);
		foreach (string k in new[] { "font_color", "font_hover_color",
			"font_pressed_color" })
			b.AddThemeColorOverride(k, on
				? new Color("2a3f8f") : Colors.White);
	}

	private void Atualizar()
	{
		int v = Valor();
		// In cash the field is reais and the reward is v times _porReal (25 × 1000 = 25000 cash);
		// in RMT each real is one coin.
		bool ok = v >= Minimo() && v <= Maximo();
		_cash.Text = ok
			? Recebe(_rmt ? v : (long)v * _porReal)
			: v > Maximo()
				? Lang.F("Maximo de {0} moedas", Milhar(MaxRmt))
				: _gateway == "stripe" && v >= _min
				? Lang.T("Pelo Stripe, a partir de R$ 5")
				: Lang.F("A partir de R$ {0}", _min);
		// Error text is shown smaller and in red in the same label that normally shows the reward.
		_cash.AddThemeFontSizeOverride("font_size", ok ? 24 : 12);
		_cash.AddThemeColorOverride("font_color", ok
			? new Color("d99a1e")
			: EstiloV3.C("e0473f"));
		_rValor.Text = Reais(v);
		_rPag.Text = (_metodo == "pix" ? "PIX" : Lang.T("Cartao"))
			+ " · " + (_gateway == "mp" ? "Mercado Pago" : "Stripe");
		// The Gerar button follows the same range check that Gerar repeats before sending.
		_gerar.Disabled = !ok;
		_lTitulo.Text = _rmt ? Lang.T("Moeda RMT") : Lang.T("Doacao");
		_lSub.Text = _rmt
			? Lang.T("Cada R$ 1 vira 1 Moeda RMT ✦")
			: Lang.F("Cada R$ 1 vira {0} Valviria Cash ✦", Milhar(_porReal));
		_lQuanto.Text = _rmt
			? Lang.T("QUANTAS MOEDAS VOCE QUER?")
			: Lang.T("QUANTO VOCE QUER DOAR?");
		_lLivre.Text = _rmt
			? Lang.F("De 1 a {0} moedas\npor pedido", Milhar(MaxRmt))
			: Lang.F("Valor livre\na partir de R$ {0}", _min);
		_moeda.Texture = Imagem(ImagemMoeda());
		// Cupom só na Doacao: na aba de Moeda RMT ele some
		_lCupom.Visible = _cupom.Visible = !_rmt;
		PintarAba(_abaCash, !_rmt);
		PintarAba(_abaRmt, _rmt);
		_pix.On = _metodo == "pix";
		_cartao.On = _metodo == "cartao";
		// The cards draw themselves from On, so they need a redraw after it changes.
		_pix.QueueRedraw();
		_cartao.QueueRedraw();
		PintarChip(_mp, _gateway == "mp");
		PintarChip(_stripe, _gateway == "stripe");
		foreach (var n in _valores)
			PintarChip(n, (int)n.GetMeta("v") == v);
	}

	// -----------------------------------------------------------------
	// Pagamento
	// -----------------------------------------------------------------

	public override void _Process(double delta)
	{
		base._Process(delta);
		_t += delta;
		// The coin rocks by ±0.10 rad around its centre; the pivot is reset each frame in case the
		// size changed.
		if (_moeda != null && GodotObject.IsInstanceValid(_moeda) && _moeda.Visible)
		{
			_moeda.PivotOffset = _moeda.Size / 2f;
			_moeda.Rotation = Mathf.Sin((float)_t * 2.1f) * 0.10f;
		}
		// Polling runs only between a real order and the end state; Pedido's first Consultar also
		// resets _espera to 5.
		if (_ref == null || _pago)
			return;
		_espera -= delta;
		if (_espera > 0)
			return;
		_espera = 5;
		Consultar();
	}

	private void Gerar()
	{
		int v = Valor();
		// Repeats the range check because test code calls Gerar directly, and the _respondido
		// check blocks a second order.
		if (v < Minimo() || v > Maximo() || _respondido)
			return;
		_respondido = true;
		_gerar.Disabled = true;
		_aviso.Text = Lang.T("Gerando o pagamento...");
		// The coupon is upper-cased and stripped to A–Z and 0–9, so "ab-12" is sent as "AB12".
		string favor = System.Text.RegularExpressions.Regex.Replace(
			_cupom.Text.ToUpperInvariant(),
			"[^A-Z0-9]", "");
		// Cash with coupon "25;pix;mp;AB12" or without "25;pix;mp"; RMT always ends in ";;rmt",
		// with an empty coupon field.
		_responder?.Invoke(_rmt ? v + ";" + _metodo + ";" + _gateway + ";;rmt"
			: v + ";" + _metodo + ";" + _gateway
			+ (favor.Length > 0 ? ";" + favor : ""));
	}

	// O servidor recusou (cupom vencido/usado, valor fora da faixa…) e o
	// diálogo segue no fim desta tela
	private void Erro(string texto)
	{
		// The message is shown in the choose panel, which is still visible because Pedido did not
		// run.
		_aviso.Text = texto + " " + Lang.T("Fale de novo com o NPC de Doacoes.");
		_aviso.AddThemeColorOverride("font_color", EstiloV3.C("e0473f"));
	}

	// ref;metodo;valor;cash[;gateway] (ref vazio: nada pra consultar)
	private void Pedido(string[] p)
	{
		// Fewer than four fields leaves the choose panel in place; for example
		// "abc;pix;25;25000;mp" gives ref abc, 25 reais, 25000 cash, gateway mp.
		if (p.Length < 4)
			return;
		_ref = p[0] == "" ? null : p[0];
		_metodo = p[1];
		int.TryParse(p[2], out int valor);
		long.TryParse(p[3], out _cashDoPedido);
		_gateway = p.Length > 4
			? p[4]
			: (_metodo == "pix" ? "mp" : "stripe");
		// Only PIX through mp shows the QR here; every other pairing goes to the browser.
		bool mpPix = _metodo == "pix" && _gateway == "mp";
		_escolher.Visible = false;
		// O painel de pagar fica no lugar do de escolher
		_pagamento = new Control
		{
			Position = new Vector2(0f, _topo + 128f + 20f),
			Size = new Vector2(Largura, 270f),
			MouseFilter = MouseFilterEnum.Pass,
		};
		AddChild(_pagamento);
		if (mpPix)
		{
			// QR à esquerda, os passos à direita
			Caixinha(_pagamento, new Rect2(12f, 4f, 232f, 256f), new Color("ffffff"), EstiloV3.C("d3deef"), 10);
			// Created with no texture; Consultar fills it from the first reply that carries a QR
			// and then stops decoding.
			_qr = Figura(_pagamento, null, new Rect2(32f, 18f, 192f, 192f));
			// o PNG vem pequeno: sem suavização o QR fica nítido
			_qr.TextureFilter = CanvasItem.TextureFilterEnum.Nearest;
			Texto(_pagamento, "◆ PIX · Mercado Pago",
				new Rect2(12f, 222f, 232f, 22f), 10,
				new Color("1f8f84"), 900, HorizontalAlignment.Center);
			float rx = 260f;
			float rw = Largura - rx - 14f;
			Texto(_pagamento, Reais(valor) + "  =  " + Recebe(_cashDoPedido),
				new Rect2(rx, 2f, rw, 28f), 17, EstiloV3.C("3b5fd9"), 900);
			Texto(_pagamento, Lang.T("Pague no app do seu banco. O QR vale por 24 horas."),
				new Rect2(rx, 30f, rw, 18f), 11, EstiloV3.C("3b4660"), 700);
			string[] passos = {
				Lang.T("Abra o app do banco e escolha PIX"),
				Lang.T("Leia o QR Code ou cole o codigo"),
				_rmt ? Lang.T("Confirme: as moedas caem na mochila")
					: Lang.T("Confirme: o cash cai sozinho") };
			for (int i = 0; i < 3; i++)
			{
				int num = i + 1;
				var pin = new Pin { N = num,
					Position = new Vector2(rx, 58 + i * 26),
					Size = new Vector2(20, 20), MouseFilter = MouseFilterEnum.Ignore };
				_pagamento.AddChild(pin);
				Texto(_pagamento, passos[i], new Rect2(rx + 28, 58 + i * 26, rw - 28,
					20), 12, EstiloV3.C("3b4660"), 800);
			}
			// o código do PIX para copiar (o mesmo que está no QR)
			_codigo = new LineEdit { Editable = false,
				Position = new Vector2(rx, 146), Size = new Vector2(rw - 92, 32),
				Text = Lang.T("Gerando o codigo...") };
			EstiloV3.Campo(_codigo, 10);
			_pagamento.AddChild(_codigo);
			var copiar = EstiloV3.BotaoV3(Lang.T("Copiar"), CopiarCodigo, true);
			copiar.Position = new Vector2(rx + rw - 86, 146);
			copiar.Size = new Vector2(86, 32);
			_pagamento.AddChild(copiar);
			Esperando(new Rect2(rx, 190, rw, 34),
				Lang.T("Gerando o QR Code..."));
		}
		else
		{
			// Cartão e/ou Stripe: o pagamento termina no navegador
			const float cc = 320f;
			var chip = new PagamentoPicker { Tipo = _metodo == "pix" ? "pix" : "cartao",
				Nome = "", Sub = "", Position = new Vector2(cc - 27f, 6f),
				Size = new Vector2(54f, 54f),
				MouseFilter = MouseFilterEnum.Ignore };
			_pagamento.AddChild(chip);
			Texto(_pagamento, Lang.T("Abrimos o pagamento no seu navegador"),
				new Rect2(20f, 70f, 600f, 26f), 17, EstiloV3.C("3b5fd9"), 900, HorizontalAlignment.Center);
			Texto(_pagamento, Lang.F("Termine na pagina segura do {0} ({1}, {2}). Pode voltar pro jogo: esta janela avisa quando confirmar.", _gateway == "mp" ? "Mercado Pago" : "Stripe", _metodo == "pix" ? "PIX" : Lang.T("cartao"),
					Reais(valor) + " = " + Recebe(_cashDoPedido)),
				new Rect2(40f, 98f, 560f, 40f), 12, EstiloV3.C("3b4660"), 700, HorizontalAlignment.Center);
			var de_novo = EstiloV3.BotaoV3(Lang.T("Abrir o pagamento de novo"), AbrirPagamento, false);
			de_novo.Position = new Vector2(cc - 110, 148);
			de_novo.Size = new Vector2(220, 32);
			_pagamento.AddChild(de_novo);
			// Without a ref there is no page to open, and the reopen button does nothing.
			if (_ref != null)
				OS.ShellOpen(Site + "?r=" + _ref);
			Esperando(new Rect2(Largura / 2f - 170f, 196f, 340f, 34f),
				Lang.T("Esperando a confirmacao..."));
		}
		Rodape(_rmt
			? Lang.T("Pode fechar: as moedas caem na mochila quando o pagamento confirmar.")
			: Lang.T("Pode fechar: o cash entra sozinho quando o pagamento confirmar."), false);
		// The first query runs at once instead of waiting 5 seconds, so the QR shows quickly.
		if (_ref != null)
			Consultar();
	}

	private void Esperando(Rect2 r, string texto)
	{
		Caixinha(_pagamento, r, new Color(0.16f, 0.6f, 0.36f, 0.08f),
			new Color(0.16f, 0.6f, 0.36f, 0.35f), 7);
		// The spinner is centred vertically in the box: an offset of (34 - 16) / 2 = 9 px.
		_roda = new Caracol { Position = r.Position + new Vector2(8, (r.Size.Y - 16) / 2),
			Size = new Vector2(16, 16), MouseFilter = MouseFilterEnum.Ignore };
		_pagamento.AddChild(_roda);
		_estado = Texto(_pagamento, texto, new Rect2(r.Position.X + 30, r.Position.Y, r.Size.X - 36,
			r.Size.Y), 11, EstiloV3.C("20a363"), 900);
	}

	private async Task Consultar()
	{
		// Called without await from _Process and Pedido; this guard, with the reset of _espera,
		// keeps only one request in flight.
		if (_consultando || _ref == null)
			return;
		_consultando = true;
		_espera = 5;
		try
		{
			string texto = await Http.GetStringAsync(Site + "pix.php?r="
				+ _ref);
			// The window may have been closed and freed while the request was pending; touching
			// its labels then would fail.
			if (!GodotObject.IsInstanceValid(this))
				return;
			using var json = JsonDocument.Parse(texto);
			var d = json.RootElement;
			string status = d.TryGetProperty("status", out var s)
				? s.GetString() : "";
			// The QR is decoded only while no texture is set, so later replies do not rebuild it.
			if (_qr != null && _qr.Texture == null && d.TryGetProperty("qr", out var qr))
			{
				string b64 = qr.GetString();
				if (b64 != null && b64.Length > 0)
				{
					var img = new Image();
					// If the PNG fails to load, the QR stays empty and the next reply tries again;
					// the copy code and state text are still updated.
					if (img.LoadPngFromBuffer(Convert.FromBase64String(b64)) == Error.Ok)
						_qr.Texture = ImageTexture.CreateFromImage(img);
					_copia = d.TryGetProperty("copia", out var c)
						? c.GetString() ?? "" : "";
					if (_codigo != null)
						_codigo.Text = _copia;
					_estado.Text = Lang.T("Esperando o pagamento... (atualiza sozinho)");
				}
			}
			if (status == "nao_existe")
			{
				// Three replies in a row are needed before giving up, so a brief lag on the site
				// does not end polling.
				if (++_semPedido >= 3)
				{
					_estado.Text = Lang.T("O site nao achou este pedido. Fale de novo com o NPC de Doacoes.");
					_estado.AddThemeColorOverride("font_color", EstiloV3.C("e0473f"));
					// Stops polling without showing the thank-you screen.
					_pago = true;
				}
			}
			if (d.TryGetProperty("erro", out var er))
			{
				_estado.Text = er.GetString();
				_estado.AddThemeColorOverride("font_color", EstiloV3.C("e0473f"));
			}
			// Any of these four statuses counts as paid; any other status keeps polling.
			if (status == "pago" || status == "rmt_pago"
				|| status == "rmt_entregando" || status == "entregue")
				MostrarPago();
		}
		catch (System.Exception e)
		{
			EvneVik.Core.Log.Warn("Doacao: " + e.Message);
		}
		finally
		{
			// Released even on error, so the next tick can query again.
			_consultando = false;
		}
	}

	private void MostrarPago()
	{
		_pago = true;
		// The payment panel is only hidden; the QR screen is absent on the test path, hence the
		// check.
		if (_pagamento != null && GodotObject.IsInstanceValid(_pagamento))
			_pagamento.Visible = false;
		var ok = new Control
		{
			Position = new Vector2(0f, _topo + 128f + 20f),
			Size = new Vector2(Largura, 270f),
			MouseFilter = MouseFilterEnum.Ignore,
		};
		AddChild(ok);
		var tex = Imagem(ImagemMoeda());
		(Rect2, float)[] m =
		{
			(new Rect2(232f, 44f, 56f, 54f), 0.15f),
			(new Rect2(352f, 40f, 56f, 54f), 0.30f),
			(new Rect2(276f, 06f, 88f, 84f), 0.00f),
		};
		// Each coin starts at scale zero and grows to full size in 0.55 s after its delay (0.15,
		// 0.30 and 0 s); the Back transition overshoots a little before settling.
		foreach (var (o, w) in m)
		{
			var f = Figura(ok, tex, o);
			f.PivotOffset = o.Size / 2f;
			f.Scale = Vector2.Zero;
			var tw = CreateTween();
			tw.TweenInterval(w);
			tw.TweenProperty(f, "scale", Vector2.One, 0.55f)
				.SetTrans(Tween.TransitionType.Back)
				.SetEase(Tween.EaseType.Out);
		}
		Texto(ok, "✦      ✧      ✦",
			new Rect2(0f, 0f, Largura, 16f), 14, new Color("f5c542"), 900, HorizontalAlignment.Center);
		Texto(ok, Lang.T("Pagamento confirmado!"),
			new Rect2(0f, 104f, Largura, 32f), 22, EstiloV3.C("3bb46a"), 900, HorizontalAlignment.Center);
		Texto(ok, "+" + Recebe(_cashDoPedido),
			new Rect2(0f, 138f, Largura, 32f), 24, new Color("d99a1e"), 900, HorizontalAlignment.Center);
		Texto(ok, _rmt
			? Lang.T("Obrigado pela compra! As moedas caem na sua mochila em alguns segundos. Se a mochila estiver cheia, libere espaco.")
			: Lang.T("Obrigado por apoiar o Valviria Fable! O cash ja esta na sua conta e voce pode usar agora na Loja de Cash."),
			new Rect2(90f, 176f, Largura - 180f, 40f), 12, EstiloV3.C("3b4660"), 700, HorizontalAlignment.Center);
		// Only the cash tab gets the button to the cash store.
		Rodape(_rmt ? Lang.T("Obrigado! ✦")
				: Lang.T("Obrigado! ✦"),
			!_rmt);
	}

	private void AbrirLojaDeCash()
	{
		// Invokes the hook first, then closes; if nothing is set in AbrirLoja, the window just
		// closes.
		AbrirLoja?.Invoke();
		Close();
	}

	private void CopiarCodigo()
	{
		if (_copia == "")
			return;
		DisplayServer.ClipboardSet(_copia);
		_estado.Text = Lang.T("Codigo copiado! No app do banco, escolha pagar com PIX e cole.");
	}

	private void AbrirPagamento()
	{
		if (_ref != null)
			OS.ShellOpen(Site + "?r=" + _ref);
	}

	// A faixa do cabeçalho: degradê azul, halos e pontinhos de brilho
	private sealed partial class TopSite : Control
	{
		public override void _Draw()
		{
			// The gradient runs mostly left to right: t = 0.8·x/width + 0.2·y/height, clamped to
			// 0–1, then used to blend the two blues.
			Vector2[] pts = EstiloV3.Cantos(new Rect2(Vector2.Zero, Size), 7f);
			var cores = new Color[pts.Length];
			for (int k = 0; k < pts.Length; k++)
			{
				float t = Mathf.Clamp(pts[k].X / Size.X * 0.8f + pts[k].Y / Size.Y * 0.2f, 0f, 1f);
				cores[k] = new Color("3a5fbf").Lerp(new Color("6f9ae6"), t);
			}
			DrawPolygon(pts, cores);
			// Six overlapping faint circles with radii 84 down to 14 build up a halo that is
			// brighter toward the centre.
			for (int n = 6; n > 0; n--)
				DrawCircle(new Vector2(Size.X * 0.82f, Size.Y * 0.42f), 14 * n,
					new Color(1, 1, 1, 0.035f));
			// A fixed seed draws the same 28 sparkles on every redraw, so they do not jump around.
			var rng = new RandomNumberGenerator { Seed = 7 };
			for (int i = 0; i < 28; i++)
				DrawCircle(new Vector2(rng.RandfRange(8f, Size.X - 8f), rng.RandfRange(6f, Size.Y - 6f)),
					rng.RandfRange(0.8f, 1.6f), new Color(1, 1, 1, 0.35f));
		}
	}

	// O cartão de escolher a forma de pagar (PIX ou cartão)
	private sealed partial class PagamentoPicker : Control
	{
		public string Nome;
		public string Sub;
		public string Tipo;
		public bool On;
		public bool Sobre;
		public Action Clicado;

		public override void _Ready()
		{
			MouseDefaultCursorShape = CursorShape.PointingHand;
			MouseEntered += () => { Sobre = true; QueueRedraw(); };
			MouseExited += () => { Sobre = false; QueueRedraw(); };
		}

		public override void _GuiInput(InputEvent e)
		{
			// Only a left-button press counts; AcceptEvent keeps the click from reaching controls
			// underneath.
			if (e is InputEventMouseButton mb && mb.Pressed && mb.ButtonIndex == MouseButton.Left)
			{
				Clicado?.Invoke();
				AcceptEvent();
			}
		}

		public override void _Draw()
		{
			var r = new Rect2(Vector2.Zero, Size);
			// Border priority: selected blue, then hover blue, then the plain light border.
			DrawStyleBox(EstiloV3.Caixa(EstiloV3.Papel,
				On ? EstiloV3.C("4a78c9") : Sobre ? EstiloV3.C("8fb0e0") : EstiloV3.C("d3deef"), 2, 8), r);
			if (On)
				DrawStyleBox(EstiloV3.Caixa(new Color(0, 0, 0, 0),
					new Color(EstiloV3.C("4a78c9"), 0.18f), 3, 10), r.Grow(2f));
			var icone = new Rect2(10f, (Size.Y - 34f) / 2f, 34f, 34f);
			Vector2[] cantos = EstiloV3.Cantos(icone, 8f);
			DrawPolygon(cantos, EstiloV3.Degrade(cantos, icone,
				Tipo == "pix" ? new Color("32bcad") : new Color("7a73ff"),
				Tipo == "pix" ? new Color("1f8f84") : new Color("635bff")));
			Vector2 c = icone.GetCenter();
			if (Tipo == "pix")
			{
				// Four small white diamonds around the centre form the PIX mark; any Tipo other
				// than "pix" draws the card icon.
				foreach (var d in new[] { new Vector2(0f, -6f), new Vector2(-6f, 0f),
					new Vector2(6f, 0f), new Vector2(0f, 6f) })
					DrawPolygon(new[] { c + d + new Vector2(0f, -4f), c + d + new Vector2(4f, 0f),
						c + d + new Vector2(0f, 4f), c + d + new Vector2(-4f, 0f) },
						new[] { Colors.White });
			}
			else
			{
				DrawRect(new Rect2(c.X - 10f, c.Y - 7f, 20f, 14f), Colors.White, false, 2f);
				DrawLine(new Vector2(c.X - 10f, c.Y - 2f), new Vector2(c.X + 10f, c.Y - 2f), Colors.White, 2f);
				DrawLine(new Vector2(c.X - 6f, c.Y + 3f), new Vector2(c.X - 1f, c.Y + 3f), Colors.White, 2f);
			}
			DrawString(EstiloV3.F(900, false), new Vector2(54f, Size.Y / 2f - 3f), Nome,
				HorizontalAlignment.Left, Size.X - 60f, 13, EstiloV3.C("3b4660"));
			DrawString(EstiloV3.F(800, false), new Vector2(54f, Size.Y / 2f + 13f), Sub,
				HorizontalAlignment.Left, Size.X - 60f, 10, EstiloV3.C("7a88a3"));
			if (On)
			{
				var o = new Vector2(Size.X - 12f, 12f);
				DrawCircle(o, 8f, EstiloV3.C("3bb46a"));
				DrawPolyline(new[] { o + new Vector2(-4f, 0f), o + new Vector2(-1f, 3f),
					o + new Vector2(4f, -3f) }, Colors.White, 2f);
			}
		}
	}

	// A rodinha de "esperando"
	private sealed partial class Caracol : Control
	{
		private float _a;

		public override void _Process(double delta)
		{
			// Turns at 7 rad/s and redraws every frame; the bright arc is 1.6 rad long over a
			// faint full ring.
			_a += (float)delta * 7f;
			QueueRedraw();
		}

		public override void _Draw()
		{
			Vector2 c = Size / 2f;
			DrawArc(c, 6f, 0f, Mathf.Tau, 24, new Color(EstiloV3.C("4a78c9"), 0.25f), 2.5f, true);
			DrawArc(c, 6f, _a, _a + 1.6f, 12, EstiloV3.C("4a78c9"), 2.5f, true);
		}
	}

	// O número de cada passo do PIX
	private sealed partial class Pin : Control
	{
		public int N;

		public override void _Draw()
		{
			// Radius 10 fills the 20×20 box Pedido gives it; the number is centred across the full
			// width.
			DrawCircle(Size / 2f, 10f, EstiloV3.C("32bcad"));
			DrawString(EstiloV3.F(900, false), new Vector2(0f, Size.Y / 2f + 4f), N.ToString(),
				HorizontalAlignment.Center, Size.X, 11, Colors.White);
		}
	}
}
