/*
 * Runs the trade request and draws the item controls of the points exchange window. Trocar starts
 * a batch of _qtd requests and Pedir sends each one through the one-shot _responder, with a 6
 * second timeout. Each reply arrives through Receber, which calls Pedir again while _fila is above
 * zero. ItemBotao draws one grid cell and reports its clicks. Balao draws the bubble for the
 * chosen item from the owner's _itens, _escolhido, _qtd and _pontos.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using EvneVik.Data;
using EvneVik.Game;

namespace EvneVik.UI;

public partial class PresencaWindow
{
	#region Buy request
	// trocar: manda o pedido e espera a resposta do servidor
	private void Trocar()
	{
		// Gives up when nothing is chosen (ElementAtOrDefault returns null for -1), when a request
		// is already pending, when no responder is held, or when the points cannot pay for one
		// unit.
		Item item=_itens.ElementAtOrDefault(_escolhido); if (item==null || _esperando || _responder==null || MaximoQtd(item)<=0) return;
		// _fila counts the requests still to send after this first one: with _qtd 3, _fila becomes
		// 2, so three requests go out. _ultimoN keeps the batch size for the final message.
		_ultimoN=_qtd;_fila=_qtd-1;
		Pedir(_escolhido);
	}

	/// <summary>
	/// Sends one request for the item at indice and waits for the reply.
	/// </summary>
	private void Pedir(int indice)
	{
		// With no responder there is nowhere to send, so the rest of the batch is dropped.
		if (_responder==null) { _fila=0; return; }
		// The responder is cleared before it is called, so each one is used at most once; Receber
		// installs the next one. _esperando makes Atualizar disable the pills and show "...".
		var responder=_responder;_responder=null;_esperando=true;Atualizar();
		// Sends the index plus two, so the first item sends 2. The incremented _pedido is captured
		// for the timeout below.
		responder(indice+2);int pedido=++_pedido;
		// Closes the window after 6 seconds only if it is still waiting and neither a newer
		// request nor a reply has bumped _pedido in the meantime.
		GetTree().CreateTimer(6.0).Timeout+=()=>{if (GodotObject.IsInstanceValid(this)&&_esperando&&_pedido==pedido){_esperando=false;_fila=0;Close();}};
	}
	#endregion Buy request

	#region Items

	/// <summary>
	/// These lists are parallel by index: _botoes[i] shows _itens[i], and both are ordered like
	/// _posicoes.
	/// </summary>
	private readonly List<Item> _itens=new();
	private readonly List<ItemBotao> _botoes=new();
	private sealed class Item { public int Id,Quantidade,Preco; }

	// um item da grade: icone, quantidade e preco, tudo desenhado por codigo
	private sealed partial class ItemBotao:Control
	{
		/// <summary>
		/// Atualizar sets Escolhido and Pode each time it lays out the grid.
		/// </summary>
		public Item Item; public PresencaWindow Dono;
		public bool Escolhido,Pode;
		public Action AoClicar;
		/// <summary>
		/// _sobre eases toward _alvo, which is 1 while the mouse is over the cell and 0 otherwise.
		/// </summary>
		private float _sobre,_alvo;
		/// <summary>
		/// The tooltip text is non-empty so that Godot asks _MakeCustomTooltip for a tooltip.
		/// </summary>
		public ItemBotao(){MouseFilter=MouseFilterEnum.Stop;MouseDefaultCursorShape=CursorShape.PointingHand;TooltipText=" ";}
		/// <summary>
		/// No item tooltip is built for the chosen cell, because the bubble already shows its
		/// details.
		/// </summary>
		public override Control _MakeCustomTooltip(string forText)
			=> Escolhido?null:InventoryWindow.MakeItemTooltip(Item.Id);           // o mesmo tooltip dos itens da mochila
		public override void _Notification(int what)
		{
			if (what==NotificationMouseEnter) _alvo=1; else if (what==NotificationMouseExit) _alvo=0;
		}
		public override void _GuiInput(InputEvent e)
		{
			if (e is InputEventMouseButton { Pressed: true } clique)
			{
				if (clique.ButtonIndex==MouseButton.Left) AoClicar?.Invoke();
				else if (clique.ButtonIndex==MouseButton.Right) InventoryWindow.ShowInfo?.Invoke(Item.Id,null);   // botao direito abre a ficha do item
				// Accepting the click keeps it away from the window's _GuiInput, which would
				// otherwise clear the choice.
				AcceptEvent();
			}
		}
		public override void _Process(double delta)
		{
			// At a rate of 8 per second, a full hover grows in 0.125 s.
			float antes=_sobre;_sobre=Mathf.MoveToward(_sobre,_alvo,(float)delta*8);
			// The chosen cell redraws every frame because its ring keeps spinning.
			if (antes!=_sobre || Escolhido) QueueRedraw();
		}
		public override void _Draw()
		{
			// Hover scales the icon and the quantity by up to 12 percent around the cell centre.
			Vector2 centro=new(23,24);float escala=1+0.12f*_sobre;
			if (Escolhido)
			{
				// Four translucent boxes, each grown by 1.5 px more, form a soft glow up to 6 px
				// wide.
				for(int p=4;p>=1;p--) DrawStyleBox(EstiloV3.Caixa(new Color(0.48f,0.42f,0.88f,0.12f),default,0,8+p),new Rect2(centro-new Vector2(23,23),new Vector2(46,46)).Grow(p*1.5f));
				DrawStyleBox(EstiloV3.Caixa(default,EstiloV3.C("6f62c0"),3,8),new Rect2(centro-new Vector2(23,23),new Vector2(46,46)));
				// The ring turns at 1.2 radians per second, wrapped into 0 to 2π.
				float giro=(float)(Time.GetTicksMsec()/1000.0*1.2%(Mathf.Pi*2));
				for(int s=0;s<12;s++) { float ang=giro+s*Mathf.Tau/12; DrawArc(centro,23+8,ang,ang+0.28f,6,new Color(0.48f,0.42f,0.88f,0.75f),2,true); }  // a borda girando do item escolhido
			}
			// Everything drawn until the reset below is scaled around centro.
			DrawSetTransform(centro,0,new Vector2(escala,escala));
			Color cor=Pode?Colors.White:new Color(0.7f,0.7f,0.74f,0.55f);   // o que o jogador nao pode pagar fica apagado
			Texture2D icone=ItemDb.Icon(Item.Id,true);
			if (icone!=null) DrawTextureRect(icone,new Rect2(-16,-16,32,32),false,cor);
			string quantidade=Item.Quantidade.ToString();Vector2 posicao=new(22,-12);
			// Four one-pixel offsets in white outline the count. The text is right-aligned in a 40
			// px box that ends at x 22.
			foreach(Vector2 desvio in new Vector2[]{new(-1,0),new(1,0),new(0,-1),new(0,1)}) DrawString(EstiloV3.F(900),posicao+desvio-new Vector2(40,0),quantidade,HorizontalAlignment.Right,40,9,Colors.White);
			DrawString(EstiloV3.F(900),posicao-new Vector2(40,0),quantidade,HorizontalAlignment.Right,40,9,new Color("3b4660"));
			DrawSetTransform(Vector2.Zero);
			// The pill width is the price text plus 26 px for the stamp icon and padding.
			string preco=Item.Preco.ToString();float largura=EstiloV3.F(900).GetStringSize(preco,0,-1,11).X+26;
			// The pill is centred under the icon at y 44.
			Rect2 pastilha=new(centro.X-largura/2,44,largura,16);
			DrawStyleBox(EstiloV3.Caixa(new Color(0.3f,0.2f,0.5f,0.18f),default,0,8),new Rect2(pastilha.Position+new Vector2(0,1),pastilha.Size));
			DrawStyleBox(EstiloV3.Caixa(Colors.White,new Color("f0b8b2"),1,8),pastilha);             // a pastilha do preco
			Texture2D carimbo=Carimbo;if (carimbo!=null) DrawTextureRect(carimbo,new Rect2(pastilha.Position.X+3,pastilha.Position.Y+1,14,14),false);
			DrawString(EstiloV3.F(900),new Vector2(pastilha.Position.X+19,pastilha.End.Y-3.5f),preco,HorizontalAlignment.Left,-1,11,Pode?new Color("e0473f"):new Color("9aa3b5"));
		}
	}
	#endregion Items

	#region Balao

	// o balao do item escolhido: nome, descricao, e quantidade ou quantos pontos faltam
	private sealed partial class Balao:Control
	{
		/// <summary>
		/// Seta is the x of the arrow tip inside the bubble; Atualizar sets it.
		/// </summary>
		public PresencaWindow Dono;
		public float Seta;
		public override void _GuiInput(InputEvent e)
		{
			// Swallows clicks so the window does not treat them as a click outside and close the
			// bubble.
			if (e is InputEventMouseButton { Pressed: true }) AcceptEvent();
		}
		public override void _Draw()
		{
			Item item=Dono._itens.ElementAtOrDefault(Dono._escolhido);
			if (item==null) return;
			Rect2 caixa=new(Vector2.Zero,Size);
			DrawStyleBox(EstiloV3.Caixa(new Color(0.24f,0.16f,0.55f,0.25f),default,0,10),new Rect2(caixa.Position+new Vector2(0,4),caixa.Size));
			DrawStyleBox(EstiloV3.Caixa(EstiloV3.Papel,EstiloV3.C("9aa3b5"),1,10),caixa);
			// The tip is kept 14 px from each side so it stays clear of the rounded corners.
			Vector2 ponta=new(Mathf.Clamp(Seta,14,Size.X-14),Size.Y);
			DrawColoredPolygon(new Vector2[]{ponta+new Vector2(-7,-1),ponta+new Vector2(7,-1),ponta+new Vector2(0,7)},EstiloV3.Papel);
			DrawPolyline(new Vector2[]{ponta+new Vector2(-7,0),ponta+new Vector2(0,7),ponta+new Vector2(7,0)},EstiloV3.C("9aa3b5"),1,true);
			// Shows the total received, for example 5 per unit with _qtd 3 gives x15.
			DrawString(EstiloV3.F(900),new Vector2(10,19),ItemDb.DisplayName(item.Id,true)+" x"+(item.Quantidade*Dono._qtd),HorizontalAlignment.Left,Size.X-20,12,EstiloV3.C("3b4660"));
			DrawMultilineString(EstiloV3.F(700),new Vector2(10,34),Resumo(item.Id),HorizontalAlignment.Left,Size.X-20,10,2,EstiloV3.Apagado);
			if (Dono.MaximoQtd(item)<=0)
			{
				// With a price of 40 and 25 points, this shows 15 missing. The return skips the
				// quantity line.
				string falta=EvneVik.Core.Lang.F("Faltam {0} pontos",item.Preco-Dono._pontos);
				DrawString(EstiloV3.F(900),new Vector2(10,Size.Y-14),falta,HorizontalAlignment.Left,Size.X-20,11,EstiloV3.Vermelho);
				return;
			}
			// The quantity is centred in a 28 px slot from x 34 to 62, between the minus and plus
			// pills.
			DrawString(EstiloV3.F(900),new Vector2(34,Size.Y-16),Dono._qtd.ToString(),HorizontalAlignment.Center,28,13,EstiloV3.Tinta);
		}
	}
	#endregion Balao
}
