using Godot;
using EvneVik.Game;
using System;

namespace EvneVik.UI;

/// <summary>
/// Plaquinha de chatroom que flutua sobre o personagem ("SALA_EXEMPLO 01 (0/30)").
/// Sala privada ganha borda laranja e ícone de cadeado; sala pública, borda azul e
/// bonequinho. Placa de NPC usa caixa escura com borda dourada e ícone à esquerda.
/// </summary>
public partial class ChatRoomSign : Control
{
	public EvneVik.Game.ChatRoomInfo Room;

	public Action Clicked;
	public bool DeNpc;

	/// <summary>Ícone desenhado à esquerda na placa de NPC.</summary>
	public Texture2D Icone;

	private bool _hover;

	private const int TamanhoFonteNpc = 11;

	public ChatRoomSign()
	{
		// Stop keeps clicks on the sign, so they reach _GuiInput and do not pass to the world
		// below.
		MouseFilter              = MouseFilterEnum.Stop;
		MouseDefaultCursorShape  = CursorShape.PointingHand;
	}

	/// <summary>
	/// Recalcula <see cref="Control.Size"/>, <see cref="Control.PivotOffset"/> e a escala a partir
	/// do texto. Placa de NPC mede com fonte 11px e fica entre 74 e 276px; sala de PC mede com
	/// 12px e fica entre 100 e 300px. A escala segue a altura do viewport (referência 1080px).
	/// </summary>
	public void Refresh()
	{
		// The text is measured with the same size that is used to draw it.
		float c = HudStyle.Bold.GetStringSize(Label(), HorizontalAlignment.Left, -1f, DeNpc ? TamanhoFonteNpc : 12).X;

		// For a measured width of 150, the NPC sign is 190 wide and the room sign is 196. For a
		// width of 20, they are 74 and 100. Height is always 28.
		Size = DeNpc
			? new Vector2(Mathf.Ceil(Mathf.Clamp(c + 40f, 74f, 276f)), 28f)
			: new Vector2(Mathf.Clamp(c + 46f, 100f, 300f), 28f);
		// The pivot is at bottom-center, so scaling grows upward from the owner.
		PivotOffset = new Vector2(Size.X / 2f, Size.Y);
		float escala = IsInsideTree() ? Mathf.Max(1f, GetViewportRect().Size.Y / 1080f) : 1f;
		Scale = Vector2.One * escala;
		QueueRedraw();
	}

	private string Label()
	{
		// Without a Room the text is empty, so Refresh falls back to the minimum width.
		if (Room == null) return "";
		return DeNpc ? Room.Title : $"{Room.Title}  ({Room.Users}/{Room.Limit})";
	}

	public override void _Notification(int what)
	{
		if      (what == NotificationMouseEnter) { _hover = true;  QueueRedraw(); }
		else if (what == NotificationMouseExit)  { _hover = false; QueueRedraw(); }
	}

	public override void _GuiInput(InputEvent e)
	{
		// Only the left-button press fires. The event is consumed even when nobody listens to
		// Clicked.
		if (e is InputEventMouseButton botao && botao.Pressed && botao.ButtonIndex == MouseButton.Left)
		{
			Clicked?.Invoke();
			AcceptEvent();
		}
	}

	private void DesenharPlacaDeNpc()
	{
		Rect2 bordaRect = new Rect2(Vector2.Zero, Size);
		Color bordaBase = new Color(0.86f, 0.72f, 0.42f, 1f);
		StyleBoxFlat box = new StyleBoxFlat
		{
			BgColor     = new Color(0.08f, 0.11f, 0.17f, 0.88f),
			BorderColor = _hover ? bordaBase.Lightened(0.35f) : bordaBase,
			ShadowColor = new Color(0f, 0f, 0f, 0.45f),
			ShadowSize  = 4,
		};
		box.SetBorderWidthAll(1);
		box.SetCornerRadiusAll(4);
		DrawStyleBox(box, bordaRect);

		// Ícone quadrado à esquerda, com 3px de margem dentro da caixa.
		Rect2 iconeRect = new Rect2(3f, 3f, Size.Y - 6f, Size.Y - 6f);
		StyleBoxFlat icoBox = new StyleBoxFlat
		{
			BgColor     = new Color(0.16f, 0.20f, 0.28f, 0.95f),
			BorderColor = new Color(bordaBase, 0.6f),
		};
		icoBox.SetBorderWidthAll(1);
		icoBox.SetCornerRadiusAll(3);
		DrawStyleBox(icoBox, iconeRect);
		// Without Icone, only the empty framed square is drawn.
		if (Icone != null) DrawTextureRect(Icone, iconeRect.Grow(-2f), false);

		HudStyle.Text(this, HudStyle.Bold, new Vector2(Size.Y + 4f, Size.Y / 2f + 4f), Label(), TamanhoFonteNpc, _hover ? bordaBase.Lightened(0.5f) : new Color(0.96f, 0.96f, 0.98f, 1f), 2, HorizontalAlignment.Left, Size.X - Size.Y - 10f, true);
	}

	public override void _Draw()
	{
		// Nothing is drawn without a Room, but the control still catches clicks over its last
		// size.
		if (Room == null) return;
		if (DeNpc) { DesenharPlacaDeNpc(); return; }

		Rect2 c = new Rect2(Vector2.Zero, Size);
		Color d = Room.Private ? new Color(0.95f, 0.55f, 0.35f, 1f) : new Color(0.45f, 0.75f, 1f, 1f);

		StyleBoxFlat e = new StyleBoxFlat
		{
			BgColor     = new Color(UiTheme.PanelBg, 0.92f),
			BorderColor = _hover ? d.Lightened(0.3f) : d,
			ShadowColor = new Color(0f, 0f, 0f, 0.4f),
			ShadowSize  = 4,
		};
		e.SetBorderWidthAll(_hover ? 2 : 1);
		e.SetCornerRadiusAll(12);
		DrawStyleBox(e, c);

		// Ícone: cadeado (sala privada) ou bonequinho (sala pública).
		Vector2 g = new Vector2(16f, Size.Y / 2f);
		if (Room.Private)
		{
			// The half-circle from pi to 2pi is the upper half, so the shackle sits above the lock
			// body.
			DrawArc(g + new Vector2(0f, -2f), 4f, Mathf.Pi, 2f * Mathf.Pi, 10, d, 2f);
			DrawRect(new Rect2(g + new Vector2(-6f, -1f), new Vector2(12f, 9f)), d);
		}
		else
		{
			// Bonequinho: cabeça circular com três pintas na cor do fundo, e um triângulo
			// embaixo.
			DrawCircle(g + new Vector2(0f, -1f), 7f, d);
			DrawColoredPolygon(new[]
			{
				g + new Vector2(-4f, 4f), g + new Vector2(-7f, 9f), g + new Vector2(1f, 5f),
			}, d);
			// These dots use the panel color so they look cut out of the head.
			for (int i = -1; i <= 1; i++)
				DrawCircle(g + new Vector2(i * 3f, -1f), 1f, UiTheme.PanelBg);
		}
		// Text starts at x = 30, past the icon, and is limited to Size.X - 36.
		HudStyle.Text(this, HudStyle.Bold, new Vector2(30f, Size.Y / 2f + 4.5f), Label(), 12, _hover ? d.Lightened(0.4f) : UiTheme.Text, 2, HorizontalAlignment.Left, Size.X - 36f, true);
	}
}
