/*
 * Shows the presence points exchange window as a single static instance under the HUD. Abrir and
 * AbrirJa create it under HudRoot, and Montar adds the bubble, the pills and the sparks. Receber
 * parses the server text "pontos;maximo;porHora;resultado|id;quantidade;preco|...", rebuilds the
 * item buttons and handles the trade result. Atualizar lays out the buttons and the bubble from
 * _escolhido, _qtd and _pontos after every change, and _Process animates the window and refreshes
 * the countdown. Close answers a pending responder with 255, or sets _naoReabrir so the next Abrir
 * is skipped.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using EvneVik.Data;
using EvneVik.Game;

namespace EvneVik.UI;

// Janela de troca dos pontos de presenca: o jogador junta pontos com o tempo de jogo e troca por itens.
// 'Abrir' responde ao pedido do servidor; 'AbrirJa' reabre com os ultimos dados recebidos.
public partial class PresencaWindow : ThemedWindow
{
	#region State

	/// <summary>
	/// Scales the background coordinates in _posicoes into window space: (150,159) becomes (102,
	/// 108.12).
	/// </summary>
	private const float Escala = 0.68f;
	private const float Largura = 476f;
	private const float Altura = 266f;
	private const float BalaoLargura = 200f;
	private const float BalaoAltura = 96f;

	/// <summary>
	/// _instancia, _naoReabrir and the cached data are static, so they outlive each window that is
	/// closed and freed.
	/// </summary>
	private static PresencaWindow _instancia;
	private static bool _naoReabrir;
	public new static bool Aberta => _instancia != null && GodotObject.IsInstanceValid(_instancia) && _instancia.Visible;
	public static Func<double> Restante;   // segundos ate o proximo ponto
	public static Action<int> AoMudarPontos;   // os pontos mudaram
	public static int Teste;   // > 0: a proxima abertura escolhe o primeiro item e troca sozinha
	/// <summary>
	/// This responder is used once. It is null while a request is pending and in a window reopened
	/// by AbrirJa, which therefore cannot trade.
	/// </summary>
	private Action<int> _responder;
	/// <summary>
	/// _pontos starts at -1 to mean "nothing received yet", so the first data does not trigger the
	/// point jump.
	/// </summary>
	private int _pontos = -1, _maximo = 300, _porHora = 1;
	private bool _esperando;            // esperando o servidor
	private int _pedido, _fila;         // numero do pedido, e quantos ainda faltam no lote
	private int _escolhido = -1, _qtd = 1;
	private float _fracao, _pulo = 1f;  // andamento do proximo ponto (0..1), e o pulinho de quando ganha pontos
	/// <summary>
	/// _relogio counts down to the next countdown refresh, every 0.25 s.
	/// </summary>
	private double _relogio, _t;
	private string _tempo = "--:--";
	private bool _sobreX;               // o mouse esta sobre o 'X' de fechar
	/// <summary>
	/// _carimbou is the index of the item whose stamp is animating, or -1 for none; _carimboT is
	/// the time since the stamp started.
	/// </summary>
	private int _carimbou = -1;
	private double _carimboT;
	private Balao _balao;
	private EstiloV3.Pilula _menos, _mais, _trocar;
	private EstiloV3.Faiscas _faiscas;
	/// <summary>
	/// True in a window reopened from cached data; Close then sets _naoReabrir.
	/// </summary>
	private bool _aguardandoServidor;
	private int _ultimoN = 1;

	/// <summary>
	/// Ten cell centres in background pixels, two rows of five. Receber keeps at most this many
	/// items.
	/// </summary>
	private static readonly Vector2[] _posicoes=
	{
		new(150,159), new(252,159), new(354,159), new(456,159), new(558,159),
		new(151,266), new(253,266), new(355,266), new(457,266), new(559,266),
	};
	/// <summary>
	/// Already in window coordinates, so it is not scaled by Escala.
	/// </summary>
	private static readonly Vector2 XFechar = new(436,30);

	private static Texture2D _fundo, _carimbo;
	private static string _ultimosDados;
	private static Texture2D Fundo => _fundo ??= EvneVik.Resources.ResourceCache.GetTexture(LoginScreen.UiDir+"illust\\stamp00.png");
	private static Texture2D Carimbo
	{
		get
		{
			// The stamp is extracted once and cached in the static field for the icon, the price
			// pills and the trade animation.
			if (_carimbo != null) return _carimbo;
			Image semCarimbo=EvneVik.Resources.ResourceCache.GetImage(LoginScreen.UiDir+"illust\\stamp00.png");
			Image comCarimbo=EvneVik.Resources.ResourceCache.GetImage(LoginScreen.UiDir+"illust\\stamp10.png");
			if (semCarimbo==null||comCarimbo==null) return null;
			// o carimbo e o que muda entre as duas imagens, dentro deste recorte
			Rect2I corte=new(104,110,94,100);
			// Works on copies so that the in-place Decompress and Convert do not alter the loaded
			// images.
			semCarimbo=(Image)semCarimbo.Duplicate(false); comCarimbo=(Image)comCarimbo.Duplicate(false);
			semCarimbo.Decompress(); comCarimbo.Decompress();
			// Both images use the same format so their pixels can be compared channel by channel.
			semCarimbo.Convert(Image.Format.Rgba8); comCarimbo.Convert(Image.Format.Rgba8);
			Image recorte=Image.CreateEmpty(corte.Size.X,corte.Size.Y,false,Image.Format.Rgba8);
			for (int y=0;y<corte.Size.Y;y++) for (int x=0;x<corte.Size.X;x++)
			{
				Color sem=semCarimbo.GetPixel(corte.Position.X+x,corte.Position.Y+y), com=comCarimbo.GetPixel(corte.Position.X+x,corte.Position.Y+y);
				// A pixel is kept when its RGB differences add up to more than 0.16, for example
				// 0.10, 0.05 and 0.02 give 0.17. Pixels that are not set stay transparent.
				if (Mathf.Abs(sem.R-com.R)+Mathf.Abs(sem.G-com.G)+Mathf.Abs(sem.B-com.B)>0.16f) recorte.SetPixel(x,y,com);
			}
			return _carimbo=ImageTexture.CreateFromImage(recorte);
		}
	}
	#endregion State

	#region Open/close

	public static void Abrir(Node perto, string dados, Action<int> responder)
	{
		// Skips this one opening after a close while waiting, answering 255 at once.
		if (_naoReabrir) { _naoReabrir=false; responder?.Invoke(255); return; }
		// An open window takes the new data instead of opening a second one.
		if (Aberta) { _instancia.Receber(dados,responder); return; }
		// Without a live node in the tree, or without a HudRoot control, nothing opens and the
		// responder gets 255.
		if (perto==null||!GodotObject.IsInstanceValid(perto)||!perto.IsInsideTree()) { responder?.Invoke(255); return; }
		if (perto.GetTree().Root.FindChild("HudRoot",true,false) is not Control hud) { responder?.Invoke(255); return; }
		PresencaWindow janela=new(){Title="",Hint=""};_instancia=janela; hud.AddChild(janela);
		// Montar must come before Receber, because Receber and Atualizar use _faiscas, _balao and
		// the pills.
		janela.Montar();janela.Receber(dados,responder);janela.Open();
		EstiloV3.Pulinho(janela); // a janela cresce de leve ao abrir
		if (Teste > 0)
		{
			// Resetting Teste makes the automatic trade run for one opening only.
			Teste = 0;
			janela.GetTree().CreateTimer(1.5).Timeout += () =>
			{
				if (!GodotObject.IsInstanceValid(janela)) return;
				janela._escolhido = 0;
				janela.Atualizar();
				janela.Trocar();
			};
		}
	}

	public new static void Fechar() { if (Aberta) _instancia.Close(); }

	// reabre sozinha com os ultimos dados recebidos, se houver
	public static void AbrirJa(Node perto)
	{
		// Reopens only when no window is shown and cached data exists.
		if (Aberta || _ultimosDados == null || perto == null || !GodotObject.IsInstanceValid(perto) || !perto.IsInsideTree()) return;
		if (perto.GetTree().Root.FindChild("HudRoot",true,false) is not Control hud) return;
		_naoReabrir = false;
		PresencaWindow janela = new PresencaWindow { Title = "", Hint = "" }; _instancia = janela; hud.AddChild(janela);
		janela.Montar();
		// With a null responder, Receber leaves the cache unchanged and the window cannot send a
		// trade.
		janela.Receber(_ultimosDados, null);
		janela._aguardandoServidor = true;
		janela.Open();
		EstiloV3.Pulinho(janela);
	}

	public static void MudarPontos(int pontos)
	{
		if (!Aberta || _instancia._pontos == pontos) return;
		// ganhou pontos: o numero da um pulinho
		if (pontos > _instancia._pontos) _instancia._pulo = 0f;
		_instancia._pontos = pontos;
		_instancia.Atualizar();
	}

	public override void Close()
	{
		// Guards against a second close, for example the timeout firing after the player has
		// already closed the window.
		if (!Visible) return;
		base.Close();
		// Clears the static only if it still points to this window.
		if (_instancia == this) _instancia = null;
		_fila = 0;
		if (_responder != null) { var r = _responder; _responder = null; r(255); }   // fechou sem escolher
		else if (_esperando || _aguardandoServidor) _naoReabrir = true;   // a proxima abertura e ignorada, uma vez
		QueueFree();
	}

	// Esc fecha o balao do item escolhido, ou a janela
	public override void _UnhandledKeyInput(InputEvent e)
	{
		if (!Visible || e is not InputEventKey { Pressed: true, Keycode: Key.Escape }) return;
		// The first Esc only hides the bubble; a second one closes the window.
		if (_escolhido>=0) { _escolhido=-1; Atualizar(); }
		else Close();
		GetViewport().SetInputAsHandled();
	}
	#endregion Open/close

	#region Layout

	private void Montar()
	{
		Size=new(476,266);
		// o balao e filho da janela, para ir junto com ela
		_balao=new(){Dono=this,Size=new Vector2(BalaoLargura,BalaoAltura),Visible=false,MouseFilter=MouseFilterEnum.Stop};
		// menos/mais, e a pilula da troca com o preco
		_menos = new EstiloV3.Pilula { Texto = "−", Size = new Vector2(22,22), Apertou = () => { _qtd--; Atualizar(); } };
		// The pills only change _qtd; Atualizar then clamps it to the range 1 to maximo.
		_mais = new EstiloV3.Pilula { Texto = "+", Size = new Vector2(22,22), Apertou = () => { _qtd++; Atualizar(); } };
		_trocar = new EstiloV3.Pilula { Rosa = true, Size = new Vector2(96,26), Apertou = Trocar };
		// The pills are children of the bubble, so the positions set in Atualizar are relative to
		// the bubble.
		_balao.AddChild(_menos); _balao.AddChild(_mais); _balao.AddChild(_trocar);
		// The sparks cover the whole window and ignore the mouse. Adding them before the bubble
		// keeps the bubble drawn on top.
		_faiscas = new EstiloV3.Faiscas { MouseFilter = MouseFilterEnum.Ignore, Size = new Vector2(476, 266), RecadoY = 34f };
		AddChild(_faiscas); AddChild(_balao);
	}

	// -------------------- respostas e montar --------------------

	private void Receber(string dados, Action<int> responder)
	{
		// quem abriu com resposta guarda o texto para reabrir depois
		if (responder!=null) { _ultimosDados=dados; _aguardandoServidor=false; }
		string[] partes=dados.Split('|',StringSplitOptions.RemoveEmptyEntries);
		string[] cabeca=partes.Length > 0 ? partes[0].Split(';') : Array.Empty<string>();
		int resultado=0, antes=_pontos;
		// A failed parse sets _pontos to 0, because TryParse writes 0 to its out argument on
		// failure.
		if (cabeca.Length > 0) int.TryParse(cabeca[0],out _pontos);
		// A maximum or a rate that is missing, unreadable or not positive keeps its previous
		// value.
		if (cabeca.Length > 1 && int.TryParse(cabeca[1],out int maximo) && maximo > 0) _maximo = maximo;
		if (cabeca.Length > 2 && int.TryParse(cabeca[2],out int porHora) && porHora > 0) _porHora = porHora;
		// Result 1 stamps the item and continues the batch; results 2 and 3 show the messages
		// below; any other value shows nothing.
		if (cabeca.Length > 3) int.TryParse(cabeca[3],out resultado);
		// The jump plays only when a previous value is known and the points went up.
		if (antes >= 0 && _pontos > antes) { _pulo = 0f; }
		List<Item> itens = new();
		// Reads at most ten items and skips any entry without three integer fields.
		for(int i=1;i<partes.Length&&itens.Count<_posicoes.Length;i++)
		{
			string[] campos=partes[i].Split(';');
			// id;quantidade;preco
			if (campos.Length >= 3 && int.TryParse(campos[0],out int id) && int.TryParse(campos[1],out int quantidade) && int.TryParse(campos[2],out int preco)) itens.Add(new(){Id=id,Quantidade=quantidade,Preco=preco});
		}
		// Bumping _pedido makes the timeouts and batch timers of earlier requests do nothing.
		_responder=responder;_esperando=false;_pedido++;
		// When the item count is unchanged and buttons exist, the current items and buttons are
		// kept.
		if (itens.Count!=_itens.Count || _botoes.Count==0)
		{
			_itens.Clear(); _itens.AddRange(itens);
			foreach (var botao in _botoes) botao.QueueFree(); _botoes.Clear();
			for(int i=0;i<_itens.Count;i++)
			{
				// The loop index is copied so that each closure keeps its own cell index.
				int indice=i;
				ItemBotao botao=new ItemBotao{Item=_itens[i],Dono=this,Size=new(46,60)};
				// Clicking the chosen cell again deselects it; any click resets _qtd to 1.
				botao.AoClicar = () => { _escolhido = _escolhido == indice ? -1 : indice; _qtd = 1; Atualizar(); };
				// Moving the buttons to child index 0 draws them beneath the sparks and the
				// bubble.
				AddChild(botao); MoveChild(botao,0); _botoes.Add(botao);
			}
			// A choice past the new item count is dropped.
			if (_escolhido>=_itens.Count) _escolhido=-1;
		}
		if (resultado==1)
		{
			var item=_itens.ElementAtOrDefault(_escolhido);
			if (_escolhido>=0) { _carimbou=_escolhido; _carimboT=0; }  // carimba o item trocado
			// After a success with requests left in the batch, the next request goes out 0.15 s
			// later, unless another reply bumps _pedido first.
			if (_fila>0) { _fila--;int pedido=_pedido;GetTree().CreateTimer(0.15).Timeout+=()=>{if (GodotObject.IsInstanceValid(this)&&_pedido==pedido) Pedir(_escolhido);}; }
			// no lote, o aviso so aparece no ultimo
			else if (item!=null) { _faiscas.Estourar(Centro(_escolhido),true); _faiscas.Recado(EvneVik.Core.Lang.F("{0} x{1} foi para a sua mochila!",ItemDb.DisplayName(item.Id,true),item.Quantidade*_ultimoN),false); _escolhido=-1; }
		}
		else if (resultado==2 || resultado==3) { _fila=0; _faiscas.Recado(resultado==2?EvneVik.Core.Lang.T("Voce nao tem pontos suficientes."):EvneVik.Core.Lang.T("Voce esta carregando peso demais."),true); }
		// Once a batch ends or is cut short, the quantity goes back to 1.
		if (_fila==0) _qtd=1;
		AoMudarPontos?.Invoke(_pontos);
		Atualizar();
		// Setting _relogio to 0 makes the next frame refresh the countdown.
		_relogio=0;
	}

	// quantas unidades do item os pontos pagam (no maximo 99)
	private int MaximoQtd(Item item)
	{
		// With 250 points and a price of 40 this gives 6. A price of 0 or no item gives 0.
		return (item!=null && item.Preco>0) ? Math.Min(99,_pontos/item.Preco) : 0;
	}

	private static Vector2 Centro(int i) => _posicoes[i]*Escala;

	#endregion Layout

	#region Redraw/timers

	private void Atualizar()
	{
		for (int i=0;i<_botoes.Count;i++)
		{
			// Each button is 46 by 60; the offset puts its point (23,24) on the cell centre.
			_botoes[i].Position=Centro(i)-new Vector2(23,24);
			_botoes[i].Escolhido=i==_escolhido;
			_botoes[i].Pode=_pontos>=_botoes[i].Item.Preco;
			_botoes[i].QueueRedraw();
		}
		Item item=_itens.ElementAtOrDefault(_escolhido);
		_balao.Visible=item!=null;
		if (item!=null)
		{
			Vector2 centro=Centro(_escolhido);
			// The 200 px bubble starts 100 px left of the item and is clamped between x 6 and 270,
			// so it ends by x 470 inside the 476 px window.
			float x=Mathf.Clamp(centro.X-100,6,270);
			// The bubble bottom sits 26 px above the item centre.
			_balao.Position=new Vector2(x,centro.Y-26-96);
			// For an item at x 102, x clamps to 6, so the arrow tip sits 96 px into the bubble.
			_balao.Seta=centro.X-x;
			int maximo = MaximoQtd(item);
			// Using Math.Max keeps the range valid when maximo is 0, so _qtd stays at 1.
			_qtd=Math.Clamp(_qtd,1,Math.Max(1,maximo));
			bool pode=maximo>0;
			_menos.Position=new(10,64);
			_mais.Position=new(10+52,64);
			_trocar.Position=new(10+52+32,62);
			_menos.Visible=pode;_mais.Visible=pode;_trocar.Visible=pode;
			// All three pills are disabled while a reply is pending.
			_menos.Desligado=_qtd<=1||_esperando;
			_mais.Desligado=_qtd>=maximo||_esperando;
			_trocar.Desligado=_esperando;
			_trocar.Texto=_esperando ? "..." : EvneVik.Core.Lang.F("Trocar {0}",item.Preco*_qtd);
			foreach(var pilula in new EstiloV3.Pilula[] { _menos, _mais, _trocar }) pilula.QueueRedraw();
			_balao.QueueRedraw();
		}
		QueueRedraw();
	}

	public override void _Process(double delta)
	{
		if (!Visible) return;
		_t += delta;
		// The jump runs from 0 to 1 over 0.5 s.
		if (_pulo < 1f) _pulo = Mathf.Min(1f, _pulo + (float)delta * 2f);
		// The stamp animation lasts 0.9 s.
		if (_carimbou >= 0 && (_carimboT += delta) > 0.9) _carimbou = -1;
		QueueRedraw();
		// Everything below runs at most four times a second.
		if ((_relogio-=delta) > 0) return;
		_relogio=0.25; double segundos=Restante?.Invoke() ?? 0;
		if (_pontos >= _maximo)
		{
			_tempo=EvneVik.Core.Lang.T("maximo"); _fracao=1; return;
		}
		// With 754 s left this shows "12:34", and the arc fills to 1 − 754/3600, about 0.79.
		if (segundos>0) { _tempo=$"{(int)segundos/60:00}:{(int)segundos%60:00}"; _fracao=Mathf.Clamp(1-(float)(segundos/3600),0,1); }
		else      { _tempo=EvneVik.Core.Lang.T("parado"); _fracao=0; }
	}
	#endregion Redraw/timers

	#region Cursor input

	/// <summary>
	/// Clicks within 11 px of the X centre count as a click on the close button.
	/// </summary>
	private static bool NoFechar(Vector2 p) => p.DistanceTo(XFechar) <= 11;   // o 'X' de fechar
	public override void _GuiInput(InputEvent e)
	{
		if (e is InputEventMouseButton { Pressed: true, ButtonIndex: MouseButton.Left } clique)
		{
			if (NoFechar(clique.Position)) { Close(); AcceptEvent(); return; }
			if (_escolhido>=0) { _escolhido=-1; Atualizar(); }   // fora do item, o balao vai embora
		}
		// The cursor changes only when the mouse crosses the edge of the button.
		if (e is InputEventMouseMotion movimento) { bool sobre=NoFechar(movimento.Position); if (sobre!=_sobreX) { _sobreX=sobre; MouseDefaultCursorShape=sobre?CursorShape.PointingHand:CursorShape.Arrow; } }
		base._GuiInput(e);
	}
	#endregion Cursor input

	#region Hit/notification/draw

	/// <summary>
	/// The whole window rectangle takes the mouse.
	/// </summary>
	public override bool _HasPoint(Vector2 point) => new Rect2(Vector2.Zero,Size).HasPoint(point);
	public override void _Notification(int what) { if (what==NotificationMouseExit) _sobreX=false; }

	public override void _Draw()
	{
		var fundo=Fundo;
		// Without the background texture, a plain purple box is drawn instead.
		if (fundo!=null) DrawTextureRect(fundo,new Rect2(0,0,476,266),false);
		else DrawStyleBox(EstiloV3.Caixa(EstiloV3.C("9b6bd2"),EstiloV3.C("a64ecf"),2,18),new Rect2(10,40,456,206));
		DrawCircle(XFechar+new Vector2(0,1),9+2, new Color(0.24f,0.16f,0.55f,0.35f));
		DrawCircle(XFechar,9+1, _sobreX?EstiloV3.C("e0473f"):EstiloV3.C("3b4660"));
		DrawArc(XFechar,9+1,0,Mathf.Tau,32,Colors.White,2,true);
		DrawLine(XFechar+new Vector2(-3.5f,-3.5f),XFechar+new Vector2(3.5f,3.5f),Colors.White,2,true);
		DrawLine(XFechar+new Vector2(3.5f,-3.5f),XFechar+new Vector2(-3.5f,3.5f),Colors.White,2,true);
		DesenharPontos(19);
		// o carimbo do item trocado: nasce grande, cai sobre o item, ligeiramente girado, e some
		if (_carimbou>=0 && Carimbo is { } carimbo)
		{
			float t=(float)_carimboT;
			// At t 0.125 the stamp is at scale 1.7 and alpha 0.5. From t 0.6 it fades out over 0.3
			// s, so at t 0.75 alpha is 0.5 again.
			float escala=t<0.25f?Mathf.Lerp(2.4f,1f,t/0.25f):1f;
			float alfa=t<0.25f?t/0.25f : t<0.6f?1f : Mathf.Max(0f,1f-(t-0.6f)/0.3f);
			Vector2 centro=Centro(_carimbou);
			// The stamp is drawn tilted by -0.21 radians around the item centre.
			DrawSetTransform(centro,-0.21f,new Vector2(escala,escala));
			DrawTextureRect(carimbo,new Rect2(-26,-28,52,55),false,new Color(1,1,1,alfa));
			DrawSetTransform(Vector2.Zero);
		}
	}

	// a pastilha com os pontos e o relogio do proximo ponto
	private void DesenharPontos(float y)
	{
		// The "N0" format adds group separators and no decimals.
		string numero=_pontos.ToString("N0"),rotulo=" "+EvneVik.Core.Lang.T("pontos");
		float larguraNumero=EstiloV3.F(900).GetStringSize(numero,0,-1,14).X, larguraRotulo=EstiloV3.F(900).GetStringSize(rotulo,0,-1,11).X;
		float larguraTempo=EstiloV3.F(800).GetStringSize(_tempo,0,-1,10).X;
		float largura=26+larguraNumero+larguraRotulo+24+larguraTempo+10;
		// The pill is centred on the window and then moved 20 px right.
		Rect2 caixa=new Rect2((476-(largura))/2+20,y,largura,24);
		DrawStyleBox(EstiloV3.Caixa(new Color(0.2f,0.15f,0.5f,0.2f),default,0,12),new Rect2(caixa.Position+new Vector2(0,2),caixa.Size));
		// The border turns red at 90 percent of the maximum, for example from 270 points when the
		// maximum is 300.
		DrawStyleBox(EstiloV3.Caixa(new Color(1,1,1,0.94f),_pontos>=_maximo*0.9f?EstiloV3.C("e0473f"):EstiloV3.C("9aa3b5"),1,12),caixa);
		float x=caixa.Position.X+4;
		Texture2D icone=Carimbo;
		if (icone!=null) DrawTextureRect(icone,new Rect2(x,caixa.Position.Y+2,20,21),false);   // o carimbo e o icone dos pontos
		x+=23;
		// pulinho do numero quando ganha pontos
		float pulo=_pulo<1f ? 1f+0.35f*Mathf.Sin(Mathf.Min(1f,_pulo/0.4f)*Mathf.Pi) : 1f;
		DrawSetTransform(new(x+larguraNumero/2,caixa.Position.Y+12),0,new(pulo,pulo));
		DrawString(EstiloV3.F(900),new Vector2(-larguraNumero/2,5),numero,0,-1,14,_pontos>=_maximo*0.9f?EstiloV3.C("e0473f"):EstiloV3.Tinta);   // perto do maximo, o numero avisa
		DrawSetTransform(Vector2.Zero);
		x+=larguraNumero;
		DrawString(EstiloV3.F(900),new Vector2(x,caixa.Position.Y+16),rotulo,0,-1,11,EstiloV3.Apagado);
		// o arco mostra quanto falta para o proximo ponto
		x+=larguraRotulo+12;
		Vector2 relogio=new(x,caixa.GetCenter().Y);
		DrawArc(relogio,6,0,Mathf.Tau,24,EstiloV3.C("6d7891"),3,true);
		// The arc starts at the top and is skipped when almost empty.
		if (_fracao>0.005f) DrawArc(relogio,6,-Mathf.Pi/2,-Mathf.Pi/2+_fracao*Mathf.Tau,24,EstiloV3.C("37c3ee"),3,true);
		DrawString(EstiloV3.F(800),new Vector2(x+10,caixa.Position.Y+16),_tempo,0,-1,10,EstiloV3.C("444763"));
	}
	#endregion Hit/notification/draw

	// a primeira linha util da descricao do item, sem os codigos de cor
	private static string Resumo(int item)
	{
		ItemInfo info=ItemDb.Get(item);if (info==null) return "";
		foreach(string linha in info.Desc)
		{
			// Removes each "^" followed by six hex digits, then trims. The first line left
			// non-empty is returned; with none, the result is "".
			string texto=System.Text.RegularExpressions.Regex.Replace(linha??"","\\^[0-9a-fA-F]{6}","").Trim();
			if (texto.Length>0) return texto;
		}
		return "";
	}
}
