using Godot;
using System;
using System.Collections.Generic;

namespace EvneVik.UI
{
	/// <summary>
	/// Congela o desenho de uma janela em um quadro 2D (SubViewport) e pinta esse quadro no
	/// lugar dela, refazendo a captura só quando algo muda na janela.
	///
	/// Os "vivos" são filhos do alvo que não entram no quadro: seguem desenhados a cada frame,
	/// por cima da captura, por um item próprio do RenderingServer.
	///
	/// Enquanto o alvo estiver com escala diferente de 1, o cache se recolhe e a janela volta a
	/// ser desenhada pelo 2D no lugar de origem.
	///
	/// Desligue o experimento mudando <see cref="Desligado"/> para true: o painel volta a ser
	/// desenhado pelo 2D no lugar de origem.
	/// </summary>
	public partial class PainelEmCache : Control
	{
		public static bool Desligado = false;
		private Control _alvo;
		private Control[] _vivos;
		private float _margem;
		private SubViewport _vp;
		private bool _aoVivo = false;
		private Node2D _suporte;
		private Rid _vivosRid;
		private int _quadros;
		// Refresco por tempo, não por quadro: com intervalo > 0 a captura é refeita no máximo
		// uma vez por intervalo (em segundos); o que chegar antes fica pendente.
		private double _intervalo = 0.0;
		private double _ultimaVez = -1.0;
		private bool _pendente = false;
		// Lembra o que já está inscrito, para o mesmo nó não receber os eventos duas vezes.
		private readonly HashSet<ulong> _registrados = new HashSet<ulong>();

		public static void Ligar(Control alvo, float margem = 12f, params Control[] vivos)
		{
			Ligar(alvo, margem, 0, vivos);
		}

		// porSegundo = quantas capturas por segundo, no máximo; 0 = sem limite.
		public static void Ligar(Control alvo, float margem, int porSegundo, params Control[] vivos)
		{
			if (Desligado || alvo == null)
				return;
			// When porSegundo is 0 or less there is no limit; 4 per second gives 0.25 s between
			// captures. A null vivos becomes empty, so the loops never see null.
			var tela = new PainelEmCache { _alvo = alvo, _vivos = vivos ?? Array.Empty<Control>(), _margem = margem, _intervalo = porSegundo > 0 ? 1.0 / porSegundo : 0.0 };
			// Runs deferred; Montar checks again that the target is still valid and in the tree.
			Callable.From(tela.Montar).CallDeferred();
		}

		private void Montar()
		{
			// Se o alvo sumiu ou não tem pai desenhável, a moldura não tem onde ficar.
			if (!IsInstanceValid(_alvo) || !_alvo.IsInsideTree() || _alvo.GetParent() is not CanvasItem paiDe)
			{
				QueueFree();
				return;
			}
			Name = "Cache_" + _alvo.GetType().Name;
			// Transparente à entrada: o ponteiro segue para a janela de verdade.
			MouseFilter = MouseFilterEnum.Ignore;
			FocusMode = FocusModeEnum.None;
			TextureFilter = TextureFilterEnum.Nearest;
			Material = new CanvasItemMaterial { BlendMode = CanvasItemMaterial.BlendModeEnum.PremultAlpha };

			// Irmã logo depois do alvo, na mesma ordem de pintura.
			paiDe.AddChild(this);
			paiDe.MoveChild(this, _alvo.GetIndex() + 1);

			var raiz = GetTree().Root;
			_vp = new SubViewport
			{
				TransparentBg = true,
				Disable3D = true,
				GuiDisableInput = true,
				HandleInputLocally = false,
				RenderTargetUpdateMode = SubViewport.UpdateMode.Once,
				Size = Vector2I.One,
				// Mesmos ajustes de pintura da janela principal, para a captura sair igual.
				Snap2DTransformsToPixel = raiz.Snap2DTransformsToPixel,
				Snap2DVerticesToPixel = raiz.Snap2DVerticesToPixel,
				CanvasItemDefaultTextureFilter = raiz.CanvasItemDefaultTextureFilter,
			};
			AddChild(_vp);

			// O item do alvo é pendurado neste nó dentro do viewport; o nó não muda de pai.
			_suporte = new Node2D();
			_vp.AddChild(_suporte);

			// Item próprio que leva os vivos, desenhado por cima da captura.
			_vivosRid = RenderingServer.CanvasItemCreate();
			RenderingServer.CanvasItemSetParent(_vivosRid, GetCanvasItem());

			// Alvo saiu da árvore: esta moldura morre junto.
			_alvo.TreeExited += () =>
			{
				// The frame may already be freed when the target leaves the tree.
				if (IsInstanceValid(this))
					QueueFree();
			};

			Ouvir(_alvo);
			Prender();
			Sujar();
		}

		public override void _ExitTree()
		{
			if (_vivosRid.IsValid)
			{
				RenderingServer.FreeRid(_vivosRid);
				// Resetting to default stops a second exit from freeing the same RID again.
				_vivosRid = default;
			}
		}

		private bool EhVivo(Node n)
		{
			foreach (var v in _vivos)
				if (v == n)
					return true;
			return false;
		}

		// Inscreve o nó e seus descendentes (exceto os vivos e o que há abaixo deles): qualquer
		// redesenho, troca de visibilidade, mudança de tamanho ou filho novo pede nova captura.
		private void Ouvir(Node n)
		{
			// Add returns false for an id that is already known, so the rescan every 60 frames
			// adds no second handler. It still recurses to find new children.
			if (n is CanvasItem vivo && !EhVivo(n) && _registrados.Add(n.GetInstanceId()))
			{
				vivo.Draw += Sujar;
				vivo.VisibilityChanged += Sujar;
				if (n is Control controle)
					controle.Resized += Sujar;
				n.ChildEnteredTree += filho =>
				{
					Ouvir(filho);
					Sujar();
				};
				n.ChildExitingTree += filho => Sujar();
			}
			// The live children and their subtree are never subscribed: they draw outside the
			// capture, so their redraws must not trigger a new capture.
			if (EhVivo(n))
				return;
			foreach (var fi in n.GetChildren())
				Ouvir(fi);
		}

		// Prende o item do alvo no suporte do viewport e os vivos no item próprio deles.
		private void Prender()
		{
			// Only the render item is moved into the viewport. The node keeps its scene parent, so
			// input and layout stay with the real window while its pixels go into the capture.
			RenderingServer.CanvasItemSetParent(_alvo.GetCanvasItem(), _suporte.GetCanvasItem());
			foreach (var v in _vivos)
				if (IsInstanceValid(v) && v.IsInsideTree())
					RenderingServer.CanvasItemSetParent(v.GetCanvasItem(), _vivosRid);
		}

		// Pede uma nova captura do viewport, respeitando o intervalo mínimo pelo relógio do Godot.
		private void Sujar()
		{
			if (_vp == null || !IsInstanceValid(_vp))
				return;
			if (_intervalo > 0.0)
			{
				double t = Time.GetTicksMsec() / 1000.0;
				// Example with an interval of 0.25 s: calls at 0.0 s and 0.1 s capture only once
				// and mark the second as pending. _Process retries the pending capture every frame
				// until 0.25 s has passed.
				if (_ultimaVez >= 0.0 && (t - _ultimaVez) < _intervalo)
				{
					_pendente = true;
					return;
				}
				_ultimaVez = t;
				_pendente = false;
			}
			// Once renders a single frame; after that the viewport stops updating until it is set
			// again.
			_vp.RenderTargetUpdateMode = SubViewport.UpdateMode.Once;
		}

		public override void _Process(double delta)
		{
			if (_vp == null)
				return;
			if (!IsInstanceValid(_alvo))
			{
				QueueFree();
				return;
			}

			// A moldura vale enquanto a janela estiver visível.
			Visible = _alvo.Visible;

			var pp = GetParent();
			if (!Visible || pp is not CanvasItem pai)
				return;

			// Mantém a moldura logo depois do alvo na mesma sequência da pintura.
			int ia = _alvo.GetIndex();
			int im = GetIndex();
			if (im != ia + 1)
				pai.MoveChild(this, im < ia ? ia : ia + 1);
			if (_alvo.Scale != Vector2.One)
			{
				// Alvo com escala: devolve os itens aos pais de origem e esconde a moldura.
				if (!_aoVivo)
				{
					// The flag makes the items go back to their scene parents once per scaled
					// stretch, not on every frame.
					_aoVivo = true;
					RenderingServer.CanvasItemSetParent(_alvo.GetCanvasItem(), pai.GetCanvasItem());
					foreach (var v in _vivos)
						if (IsInstanceValid(v) && v.GetParent() is CanvasItem pv)
							RenderingServer.CanvasItemSetParent(v.GetCanvasItem(), pv.GetCanvasItem());
				}
				Visible = false;
				return;
			}
			else if (_aoVivo)
			{
				_aoVivo = false;
				// The old image predates the scaling, so a new capture is requested on return to
				// scale 1.
				Sujar();
			}

			// This runs every frame, so the items return to the viewport after the scaled branch
			// has handed them back.
			Prender();
			AjustarImagem(pai);
			// The live item is a child of this frame's canvas item, so the inverse of the frame's
			// transform times the target's transform places the live children where the target
			// sits in the parent.
			RenderingServer.CanvasItemSetTransform(_vivosRid, GetTransform().AffineInverse() * _alvo.GetTransform());
			if (_pendente)
				Sujar();

			// De tempos em tempos, inscreve o que tiver entrado na árvore sem aviso.
			_quadros++;
			if (_quadros % 60 == 0)
				Ouvir(_alvo);
		}

		// Copia a geometria do alvo (transform + tamanho, com margem) para o viewport, o suporte
		// e a própria moldura; qualquer mudança pede nova captura.
		private void AjustarImagem(CanvasItem pai)
		{
			var t = pai.GetGlobalTransformWithCanvas();
			var mt = t * _alvo.GetTransform();
			// The floor of 0.01 keeps the division by the scale below from reaching zero.
			float escala = Mathf.Max(0.01f, t.Scale.X);
			Vector2 margem = new Vector2(_margem, _margem);
			Vector2 minimo = mt * (-margem);
			Vector2 maximo = mt * (_alvo.Size + margem);
			// The origin is rounded down to a whole pixel and the size rounded up. Example: min
			// (10.4, 5.7) and max (110.2, 60.1) give base (10, 5) and size (101, 56).
			Vector2 basePos = minimo.Floor();
			var tamanho = (Vector2I)(maximo - basePos).Ceil();
			// The viewport is kept between 1 and 4096 pixels on each side, whatever the target's
			// size.
			tamanho = new Vector2I(Mathf.Clamp(tamanho.X, 1, 4096), Mathf.Clamp(tamanho.Y, 1, 4096));
			if (tamanho != _vp.Size)
			{
				_vp.Size = tamanho;
				Sujar();
			}
			var destino = t;
			// The support carries the parent's canvas transform, shifted so that basePos lands on
			// the viewport origin; the target's own transform applies beneath it.
			destino.Origin -= basePos;
			if (destino != _suporte.Transform)
			{
				_suporte.Transform = destino;
				Sujar();
			}
			// Converts back to the parent's local space. The size is divided by the X scale, so
			// the captured pixels map one to one on screen.
			Vector2 posTela = t.AffineInverse() * basePos;
			Vector2 medidaTela = (Vector2)tamanho / escala;
			if (Position != posTela) Position = posTela;
			if (Size != medidaTela) Size = medidaTela;
		}

		public override void _Draw()
		{
			// _vp stays null until Montar has run.
			if (_vp != null)
				DrawTextureRect(_vp.GetTexture(), new Rect2(Vector2.Zero, Size), false);
		}
	}
}
