using Godot;
using EvneVik.Core;
using EvneVik.Data;
using EvneVik.Game;
using System;
using System.Collections.Generic;

namespace EvneVik.UI;

/// <summary>
/// Barra de atalhos com 9 slots por linha (1 a 4 linhas) que conjuram a
/// habilidade ou usam o item associado. Segurar o botao esquerdo sobre um
/// espaco livre move a barra pela tela; duplo clique restaura o ponto base.
/// </summary>
public partial class HotBar : Control
{
	public const int MaxLinhas = 4;
	public const int PerRow = 9;
	/// <summary>
	/// Must stay MaxLinhas * PerRow, because SlotsVisiveis reaches 36 with four rows. Entries in
	/// hidden rows are kept, not cleared.
	/// </summary>
	public const int Slots = 36;        // grade maxima; a visivel respeita Linhas
	private const float S = 32f;        // slot 32px
	private const float Gap = 4f;
	private const float Cab = 11f;      // faixa das teclas acima de cada linha
	private const float LateralW = 8f;
	private const float Margem = 5f;    // borda superior/inferior
	private const float GapLinha = 5f;  // espaco entre linhas
	private const float BotaoW = 18f;   // coluna do botao "+" e dos numeros

	/// <summary>Modo classico: imagens dos quadros (data/shortcut).</summary>
	private const float Sc = 34f;       // altura de cada quadro classico
	private const float SlotC = 29f;    // passo entre slots classicos
	private const float IconeC = 24f;
	private const float BarW = 290f;    // cada quadro classico tem 290x34px

	public readonly HotkeyEntry[] Entries = new HotkeyEntry[Slots];
	public static HotBar Atual;
	/// <summary>Numero de linhas visiveis, 1 a 4, escolhido no proprio menu.</summary>
	public static int Linhas = 2;

	/// <summary>Quantidade de slots nas linhas visiveis.</summary>
	private static int SlotsVisiveis => Linhas * PerRow;

	/// <summary>Posicao habitual na tela; valor negativo = padrao da janela atual.</summary>
	public static Vector2 PosSalva = new(-1f, -1f);
	public static bool Movida => PosSalva.X >= 0f;
	/// <summary>Chamado ao fixar uma aba, para a barra acompanhar a nova janela.</summary>
	public Action Recolocar;
	private bool _movendo;
	private int _hover = -1;
	private int _flash = -1;
	private double _flashTime;

	// Contagem regressiva de mana na propria barra: so aparece se o proprio
	// jogador conjurar (o pacote de conjuracao alheia nao anuncia o tempo).
	private int _castSkill;
	private double _castInicio, _castDur;
	/// <summary>
	/// A new call replaces any countdown in progress.
	/// </summary>
	public void Conjurar(int skill, float segundos)
	{
		_castSkill = skill;
		_castInicio = Time.GetTicksMsec() / 1000.0;
		// The 0.05 s floor keeps CastRatio from dividing by zero or a negative duration.
		_castDur = System.Math.Max(0.05, segundos);
	}
	public void PararConjuracao() => _castSkill = 0;

	public event Action<int> SlotActivated;
	public event Action<int, HotkeyEntry> EntryChanged;

	public override void _Ready()
	{
		AjustarTamanho();                // fixa a area pela configuracao Linhas
		MouseFilter = MouseFilterEnum.Stop;
		TooltipText = " ";               // habilita _MakeCustomTooltip
	}

	/// <summary>Area de cada slot, conforme o modo ativo (numeros ficam fora).</summary>
	private Rect2 SlotRect(int i)
	{
		// Example: slot 10 (row 1, column 1) sits at x = 8 + 36 = 44, y = 5 + 11 + 48 = 64.
		if (!Classico.Ligado)
			return new Rect2(LateralW + (i % PerRow) * (S + Gap),
				Margem + Cab + (i / PerRow) * (S + Cab + GapLinha), S, S);
		return new Rect2(16f + (i % PerRow) * SlotC,
			5f + (i / PerRow) * Sc, IconeC, IconeC);
	}

	/// <summary>Redimensiona a area conforme Classico e Linhas.</summary>
	public void AjustarClassico()
	{
		AjustarTamanho();
		QueueRedraw();
	}

	private void AjustarTamanho()
	{
		if (Classico.Ligado)
		{
			CustomMinimumSize = new Vector2(BarW, Linhas * Sc);
			Size = CustomMinimumSize;
			return;
		}
		// Default layout with 2 rows: width 8*2 + 9*32 + 8*4 + 18 = 354, height 5*2 + 2*(32+11) +
		// 1*5 = 101.
		CustomMinimumSize = new Vector2(
			LateralW * 2 + PerRow * S + (PerRow - 1) * Gap + BotaoW,
			Margem * 2 + Linhas * (S + Cab) + (Linhas - 1) * GapLinha);
		Size = CustomMinimumSize;
	}

	/// <summary>Botao "+": na barra padrao fica a direita da area principal
	/// (acima dos numeros); no layout classico, sobre o quadro da direita.</summary>
	private Rect2 BotaoLinhas
	{
		get
		{
			if (!Classico.Ligado)
				return new Rect2(Size.X - BotaoW - 3f, 3f, BotaoW, 16f);
			return new Rect2(BarW - 15f, 19f, 12f, 12f);
		}
	}

	/// <summary>Cicla o numero de linhas (1 a 4) e salva a escolha.</summary>
	private void TrocarLinhas()
	{
		// Cycles 1, 2, 3, 4, 1: with 4 rows, 4 % 4 + 1 = 1.
		Linhas = Linhas % MaxLinhas + 1;
		AjustarTamanho();
		ClientConfig.Save();
		Recolocar?.Invoke();
		QueueRedraw();
	}

	/// <summary>Tecla de atalho client-side de cada slot (sempre checavel no ESC).</summary>
	public static string IdDaTecla(int i)
		=> $"barra{i / PerRow + 1}_{i % PerRow + 1}";

	/// <summary>Nome curto da tecla do slot conforme o mapeamento ATUAL
	/// (o jogador pode ter redefinido: Barra 2 linha 1 => Ctrl+4).</summary>
	public static string KeyLabel(int i) => Teclas.Curto(IdDaTecla(i));

	private int SlotAt(Vector2 p)
	{
		// Only visible rows are tested. The 3 px margin covers most of the 4 px gaps, and -1 means
		// free area, which starts a move.
		for (int i = 0; i < SlotsVisiveis; i++)
			if (SlotRect(i).Grow(3f).HasPoint(p)) return i;
		return -1;
	}

	public void SetEntry(int i, HotkeyEntry e, bool notify)
	{
		if (i < 0 || i >= Slots) return;
		Entries[i] = e;
		if (notify) EntryChanged?.Invoke(i, e);
	}

	public override void _GuiInput(InputEvent e)
	{
		if (e is InputEventMouseMotion mm)
		{
			if (_movendo && (mm.ButtonMask & MouseButtonMask.Left) != 0)
			{
				var size = UiTheme.ViewSize(this);
				// The floor at zero pins a bar larger than the view at the origin instead of
				// producing an inverted clamp range.
				var max = (size - Size).Max(Vector2.Zero);
				Position = (Position + mm.Relative).Clamp(Vector2.Zero, max);
				AcceptEvent();
			}
			else
			{
				int h = SlotAt(mm.Position);
				if (h != _hover) { _hover = h; QueueRedraw(); }
				// The move cursor marks where pressing will drag the bar.
				MouseDefaultCursorShape = _hover < 0
					? CursorShape.Move : CursorShape.Arrow;
			}
			return;
		}
		if (e is InputEventMouseButton mb)
		{
			// The release is checked first, so a move ending over a slot still saves the position.
			if (mb.ButtonIndex == MouseButton.Left && !mb.Pressed && _movendo)
			{
				_movendo = false;
				PosSalva = Position;
				ClientConfig.Save();
				AcceptEvent();
				return;
			}
			// Acima dos numeros de linha, no canto direito: +1 linha (1 a 4).
			if (mb.ButtonIndex == MouseButton.Left && mb.Pressed
				&& BotaoLinhas.Grow(2f).HasPoint(mb.Position))
			{
				TrocarLinhas();
				AcceptEvent();
				return;
			}
			// Clique em area livre: segurar e arrastar move a barra;
			// duplo clique devolve ao padrao.
			if (mb.ButtonIndex == MouseButton.Left && mb.Pressed
				&& SlotAt(mb.Position) < 0)
			{
				if (mb.DoubleClick)
				{
					// A negative position makes Movida false, and Recolocar then puts the bar back
					// at the window default.
					PosSalva = new Vector2(-1f, -1f);
					ClientConfig.Save();
					Recolocar?.Invoke();
				}
				else _movendo = true;
				AcceptEvent();
				return;
			}
			// Roda do mouse em cima do icone da skill: cicla o nivel usado na
			// conjuracao (1..nivel aprendido). Cada clique soma um passo,
			// agindo no mesmo clique (sem segundo "hover").
			if (mb.Pressed && (mb.ButtonIndex == MouseButton.WheelUp
				|| mb.ButtonIndex == MouseButton.WheelDown)
				&& _hover >= 0 && Entries[_hover].IsSkill
				&& !Entries[_hover].Empty
				&& EvneVik.Game.SkillBook.Skills.TryGetValue(Entries[_hover].Id, out var sw)
				&& sw.Level > 1)
			{
				var en = Entries[_hover];
				// A Count of zero or less means the learned level. The step wraps, so with Level
				// 3, up from 3 gives 1 and down from 1 gives 3.
				int atual = en.Count <= 0 ? sw.Level
					: Math.Clamp(en.Count, 1, sw.Level);
				int passo = mb.ButtonIndex == MouseButton.WheelUp ? 1 : -1;
				int novo = atual + passo;
				if (novo < 1) novo = sw.Level;
				if (novo > sw.Level) novo = 1;
				en.Count = novo;
				SetEntry(_hover, en, true);
				QueueRedraw();
				AcceptEvent();
				return;
			}
			if (mb.Pressed && _hover >= 0)
			{
				if (mb.ButtonIndex == MouseButton.Left)
					Activate(_hover);
				else if (mb.ButtonIndex == MouseButton.Right
					&& !Entries[_hover].Empty)
				{
					var en = Entries[_hover];
					if (en.IsSkill) SkillWindow.ShowInfo?.Invoke(en.Id);
					else InventoryWindow.ShowInfo?.Invoke(en.Id,
						EvneVik.Game.Inventory.FindByItemId(en.Id));
				}
				// Any press over a slot is consumed, including the wheel on items or single-level
				// skills.
				AcceptEvent();
			}
		}
	}

	// ---------- drag & drop entre janelas e atalhos ----------

	public override Variant _GetDragData(Vector2 atPosition)
	{
		int idx = SlotAt(atPosition);
		// Returning default means no drag starts from empty slots or free area.
		if (idx < 0 || Entries[idx].Empty) return default;
		var en = Entries[idx];
		var tex = en.IsSkill ? SkillDb.Icon(en.Id) : ItemDb.Icon(en.Id, true);
		if (tex != null)
			SetDragPreview(new TextureRect { Texture = tex,
				Size = new Vector2(32, 32), ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize });
		// The slot is emptied as soon as the drag starts, so a drop outside any slot loses the
		// shortcut.
		SetEntry(idx, default, true);
		return new Godot.Collections.Dictionary
		{
			["type"] = en.IsSkill ? "skill" : "item",
			["id"] = en.Id,
		};
	}

	public override bool _CanDropData(Vector2 atPosition, Variant data)
		=> data.VariantType == Variant.Type.Dictionary
			&& SlotAt(atPosition) >= 0
			&& data.AsGodotDictionary().TryGetValue("type", out var type)
			&& (type.AsString() == "skill" || type.AsString() == "item");

	public override void _DropData(Vector2 atPosition, Variant data)
	{
		int idx = SlotAt(atPosition);
		var d = data.AsGodotDictionary();
		// Relies on _CanDropData having accepted the data, which guarantees idx >= 0 but does not
		// check that "id" is present.
		int id = d["id"].AsInt32();
		if (d["type"].AsString() == "item")
			SetEntry(idx, new HotkeyEntry { IsSkill = false, Id = id }, true);
		else
		{
			// Ao arrastar da janela de skills, o atalho usa o NIVEL ATIVO
			// (o que sera conjurado), mantido pela contagem do atalho.
			int nivel = EvneVik.Game.SkillBook.Skills.ContainsKey(id)
				? System.Math.Max(1, EvneVik.Game.SkillBook.NivelDeUso(id)) : 1;
			SetEntry(idx, new HotkeyEntry { IsSkill = true, Id = id, Count = nivel },
				true);
		}
	}

	public override void _Notification(int what)
	{
		if (what == (int)NotificationMouseExit)
		{
			_hover = -1;
			QueueRedraw();
		}
	}

	/// <summary>Tooltip rico (icone + nome + nivel/peso/valor ou descricao) do
	/// item/skill no slot sob o mouse; em slot vazio fica sem tooltip.</summary>
	public override Control _MakeCustomTooltip(string forText)
	{
		// Returning null shows no tooltip.
		if (_hover < 0 || Entries[_hover].Empty) return null;
		var en = Entries[_hover];
		return en.IsSkill
			? SkillWindow.MakeSkillTooltip(en.Id)
			: InventoryWindow.MakeItemTooltip(en.Id,
				EvneVik.Game.Inventory.FindByItemId(en.Id));
	}

	/// <summary>Usa o slot: skill => conjura no alvo atual; item => usa da mochila.</summary>
	public void Activate(int slot)
	{
		_flash = slot;
		// Flash lasts 0.25 s; the drawn alpha is _flashTime / 0.25 scaled, fading from 0.55 (0.6
		// classic) to zero.
		_flashTime = 0.25;
		SlotActivated?.Invoke(slot);
	}

	public override void _EnterTree() => Atual = this;
	/// <summary>
	/// Clears only if it still points here, so a newer bar that entered first is not lost.
	/// </summary>
	public override void _ExitTree() { if (Atual == this) Atual = null; }

	/// <summary>0..1 enquanto o proprio jogador conjura nesta barra; -1 = inativo.</summary>
	private float CastRatio()
	{
		if (_castSkill == 0) return -1f;
		double r = (Time.GetTicksMsec() / 1000.0 - _castInicio) / _castDur;
		if (r < 1) return (float)r;
		// Tempo esgotado: contagem some e o clique no icone volta a funcionar.
		for (int k = 0; k < SlotsVisiveis; k++)
			if (!Entries[k].Empty && Entries[k].IsSkill
				&& Entries[k].Id == _castSkill) { _flash = k; _flashTime = 0.25; break; }
		_castSkill = 0;
		return -1f;
	}

	public override void _Process(double delta)
	{
		// Redesenha so quando ha algo animado (flash, cooldown ou contagem de
		// mana) - a barra fica 100% estatica entre usos.
		bool mudou = _flashTime > 0 || _castSkill != 0;
		// This may go below zero; every reader only tests > 0.
		if (_flashTime > 0) _flashTime -= delta;
		for (int k = 0; k < SlotsVisiveis && !mudou; k++)
			if (!Entries[k].Empty && Entries[k].IsSkill
				&& SkillBook.CooldownRatio(Entries[k].Id) > 0f) mudou = true;
		// When idle it still redraws every 0.2 s, so key labels and inventory counts lag by at
		// most that much.
		_redraw -= delta;
		if (!mudou && _redraw > 0) return;
		_redraw = 0.2;
		QueueRedraw();
	}

	private double _redraw;

	public override void _Draw()
	{
		if (Classico.Ligado) { DesenharClassico(); return; }
		DrawStyleBox(UiTheme.Flat(new Color(UiTheme.PanelBg, 0.82f),
			UiTheme.PanelBorder, 1, 6, false), new Rect2(Vector2.Zero, Size));
		// faixa de acento laranja da paleta nova
		DrawLine(new Vector2(LateralW, 1), new Vector2(Size.X - LateralW, 1),
			new Color(UiTheme.Orange, 0.6f), 2);
		// Botao "+": alarga a barra em 1 linha a cada clique (1..4).
		var bot = BotaoLinhas;
		DrawStyleBox(UiTheme.Flat(UiTheme.BotaoBg, UiTheme.Orange, 1, 3, false), bot);
		var botC = bot.GetCenter();
		DrawColoredPolygon(new[] { botC + new Vector2(-4, 2), botC + new Vector2(4, 2),
			botC + new Vector2(0, -3) }, UiTheme.Text);
		// Numero da linha em cada faixa de icones
		for (int ln = 0; ln < Linhas; ln++)
		{
			var row = SlotRect(ln * PerRow);
			HudStyle.Text(this, HudStyle.Bold, new Vector2(Size.X - BotaoW - 3f,
				row.GetCenter().Y + 5), (ln + 1).ToString(), 11,
				UiTheme.TextDim, 2, HorizontalAlignment.Center, BotaoW, true);
		}
		for (int i = 0; i < SlotsVisiveis; i++)
		{
			var r = SlotRect(i);
			// letra da tecla acima do slot (centralizada):
			// segue o mapeamento atual.
			HudStyle.Text(this, HudStyle.Bold, new Vector2(r.Position.X,
				r.Position.Y - 3), KeyLabel(i), 9,
				i == _hover ? UiTheme.OrangeLight : UiTheme.TextDim, 2,
				HorizontalAlignment.Center, r.Size.X, true);
			UiTheme.Slot(this, r, i == _hover, true);
			var en = Entries[i];
			if (!en.Empty && en.IsSkill)
			{
				var tex = SkillDb.Icon(en.Id);
				bool aprendida = EvneVik.Game.SkillBook.Skills
					.TryGetValue(en.Id, out var sk) && sk.Level > 0;
				if (tex != null)
					DrawTextureRect(tex, r.Grow(-4), false,
						aprendida ? Colors.White
							: new Color(0.4f, 0.4f, 0.45f));
				float cd = SkillBook.CooldownRatio(en.Id);
				if (cd > 0f) DrawCooldown(r.Grow(-3), cd);
				if (en.Id == _castSkill)
				{
					float castr = CastRatio();
					if (castr >= 0f) DrawConjuracao(r, castr);
				}
				// Count on a skill is the level used on cast; zero or less shows no number.
				if (en.Count > 0)
					HudStyle.Text(this, HudStyle.Bold, new Vector2(r.Position.X + 3,
						r.Position.Y + 11), en.Count.ToString(), 9,
						UiTheme.OrangeLight);   // nivel ativo da skill
			}
			else if (!en.Empty)
			{
				// A count of zero greys the icon and shows the number in red instead of hiding the
				// slot.
				int qtd = EvneVik.Game.Inventory.CountOf(en.Id);
				var tex = ItemDb.Icon(en.Id, true);
				if (tex != null)
					DrawTextureRect(tex, r.Grow(-4), false,
						qtd > 0 ? Colors.White : new Color(0.4f, 0.4f, 0.45f));
				var stxt = qtd.ToString();
				HudStyle.Text(this, HudStyle.Bold, new Vector2(r.Position.X,
					r.End.Y - 3), stxt, 9, qtd > 0 ? Colors.White : new Color(1f, .5f, .5f), 3, HorizontalAlignment.Right, r.Size.X - 3f, true);
			}
			if (i == _flash && _flashTime > 0)
				DrawRect(r.Grow(-1), new Color(UiTheme.OrangeLight,
					(float)(_flashTime / 0.25) * 0.55f));
		}
	}

	private void DesenharClassico()
	{
		var bar1 = Classico.Tex("shortcut/shortcut_frame.bmp");
		// A missing second frame falls back to the first; if both are missing a plain fill is
		// drawn.
		var bar2 = Classico.Tex("shortcut/shortcut_frame_item_2.bmp") ?? bar1;
		// Ate quatro quadros, cada um com seu icone de linha a esquerda.
		for (int ln = 0; ln < Linhas; ln++)
		{
			var tex = ln == 0 ? bar1 : bar2;
			var faixa = new Rect2(0, ln * Sc, BarW, Sc);
			if (tex != null)
				DrawTextureRect(tex, faixa, false);
			else
				DrawRect(faixa, new Color(.95f, .95f, .97f));
		}
		// Numero da linha sobre o icone da esquerda (tecla da linha).
		Color[] cores = new[] { new Color(.55f, .66f, .93f), new Color(.93f, .75f, .82f),
			new Color(.62f, .85f, .65f), new Color(.95f, .85f, .55f) };
		// Rows of 12, 12, 8 and 6 px for 1 to 4 lines. Digits are drawn only at 9 px or more, so 3
		// or 4 lines show only the colored marks.
		float alt = Mathf.Min(12f, IconeC / Linhas);   // cabe todos os numeros no icone de 24px
		for (int ln = 0; ln < Linhas; ln++)
		{
			var cab = new Rect2(4f, 5f + ln * alt, 9f, alt - 1f);
			DrawRect(cab, cores[ln % cores.Length]);
			if (alt >= 9f)
				Classico.Texto(this, new Vector2(cab.Position.X, cab.End.Y - 1f),
					(ln + 1).ToString(), 10, Colors.White, HorizontalAlignment.Center,
					cab.Size.X, true);
		}
		// Botao "+" que troca o numero de linhas (1..4).
		var bt = Classico.Tex("shortcut/btn_plus_normal.bmp");
		if (bt != null)
			DrawTextureRect(bt, new Rect2(BotaoLinhas.Position, new Vector2(11, 11)), false);
		for (int i = 0; i < SlotsVisiveis; i++)
		{
			var r = SlotRect(i);
			var en = Entries[i];
			if (!en.Empty && en.IsSkill)
			{
				var tex = SkillDb.Icon(en.Id);
				bool aprendida = SkillBook.Skills
					.TryGetValue(en.Id, out var sk) && sk.Level > 0;
				if (tex != null)
					DrawTextureRect(tex, r, false,
						aprendida ? Colors.White
							: new Color(0.4f, 0.4f, 0.45f));
				float cd = SkillBook.CooldownRatio(en.Id);
				if (cd > 0f) DrawCooldown(r, cd);
				if (en.Id == _castSkill)
				{
					float castr = CastRatio();
					if (castr >= 0f) DrawConjuracao(r.Grow(2), castr);
				}
			}
			else if (!en.Empty)
			{
				int qtd = Inventory.CountOf(en.Id);
				var tex = ItemDb.Icon(en.Id, true);
				if (tex != null)
					DrawTextureRect(tex, r, false,
						qtd > 0 ? Colors.White : new Color(0.4f, 0.4f, 0.45f));
				var stxt = qtd.ToString();
				HudStyle.Text(this, HudStyle.Font, new Vector2(r.Position.X,
					r.End.Y + 1), stxt, 9, qtd > 0 ? Colors.White : new Color(1f, .5f, .5f), 3, HorizontalAlignment.Right, r.Size.X + 2f, true);
			}
			if (i == _hover)
				DrawRect(r.Grow(1), new Color(0.35f, 0.5f, 0.9f, 0.9f), false, 1);
			if (i == _flash && _flashTime > 0)
				DrawRect(r, new Color(1, 1, 1, (float)(_flashTime / 0.25) * 0.6f));
		}
	}

	/// <summary>Contagem regressiva REAL de mana: barra dourada subindo
	/// + moldura que pulsa.</summary>
	private void DrawConjuracao(Rect2 r, float t)
	{
		var bar = r.Grow(-3);
		// The fill rises from the bottom in proportion to t.
		float frac = bar.Size.Y * t;
		DrawRect(new Rect2(bar.Position.X, bar.End.Y - frac,
			bar.Size.X, frac), new Color(1f, 0.82f, 0.30f, 0.38f));
		DrawLine(new Vector2(bar.Position.X, bar.End.Y - frac),
			new Vector2(bar.End.X, bar.End.Y - frac),
			new Color(1f, 0.95f, 0.65f, 0.9f), 1.5f);
		// Alpha runs between 0.1 and 1.0, at 14 rad/s, about 2.2 pulses per second.
		float pulso = 0.55f + 0.45f * Mathf.Sin((float)(Time.GetTicksMsec() / 1000.0) * 14f);
		DrawRect(r.Grow(-1), new Color(1f, 0.8f, 0.3f, pulso), false, 2.0f);
	}

	/// <summary>Escurece o icone restante como um "relogio" de cooldown.</summary>
	private void DrawCooldown(Rect2 r, float ratio)
	{
		// The radius is 0.75 of the width, which is past the half-diagonal (about 0.71), so once
		// clamped to the rect the fan reaches every corner. It starts at the top (-Pi/2) and
		// sweeps clockwise, since screen Y points down; a ratio of 0.5 darkens half the icon.
		var c = r.GetCenter();
		float rad = r.Size.X * 0.75f;
		int seg = 32;
		var pts = new Vector2[seg + 2];
		pts[0] = c;
		float t0 = -Mathf.Pi / 2f;
		float arc = Mathf.Tau * ratio;
		for (int k = 0; k <= seg; k++)
		{
			float a = t0 + arc * k / seg;
			var p = c + new Vector2(Mathf.Cos(a), Mathf.Sin(a)) * rad;
			pts[k + 1] = p.Clamp(r.Position, r.End);
		}
		var cols = new[] { new Color(0, 0, 0, 0.6f), new Color(0, 0, 0, 0.6f),
			new Color(0, 0, 0, 0.6f) };
		for (int k = 1; k <= seg; k++)
			DrawPrimitive(new[] { pts[0], pts[k], pts[k + 1] }, cols, null);
	}
}
