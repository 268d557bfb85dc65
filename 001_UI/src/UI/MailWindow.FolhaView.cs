/*
 * Small Controls used on the mail window's sliding reading and writing sheet, each painting itself
 * in _Draw: the sheet's paper with a left-edge shadow, the button-bar background, a dashed
 * divider, the daily login banner, the attachments box and each attachment icon. LoginBanner
 * redraws every frame to pulse its glow. AnexoMiniItem animates its check mark only while Pego is
 * set. AnexosGrande creates one AnexoMiniItem child per item of its mail in _Ready, so Correio
 * must be assigned before the node enters the tree.
 */
using System;
using System.Linq;
using Godot;
using EvneVik.Core;
using EvneVik.Data;
using EvneVik.Game;

namespace EvneVik.UI;

public partial class MailWindow
{

    /// <summary>A folha que desliza pela janela: papel com uma sombrinha na borda esquerda, pra leitura e
    /// escrita.</summary>
    sealed partial class FolhaView : Control
    {
        public override void _Draw()
        {
            var r = new Rect2(Vector2.Zero, Size);
            // Six 2 px strips to the left of x 0, each at alpha 0.05 × (7 - s) / 6: the farthest
            // (s 6) gets about 0.008 and the one touching the paper (s 1) gets 0.05, so the shadow
            // darkens toward the edge. They are visible only because the window creates the sheet
            // with ClipContents off.
            for (int s = 6; s >= 1; s--)
                DrawRect(new Rect2(-s * 2, 0, 2, Size.Y), new Color(0.16f, 0.24f, 0.39f, 0.05f * (7 - s) / 6f));
            // The paper is painted last so it covers the whole control area.
            DrawRect(r, EstiloV3.Papel);
        }
    }

    /// <summary>Fundo da barra de botões da leitura/escrita, igual ao da barra de baixo da lista.</summary>
    sealed partial class FolhaFundo : Control
    {
        public override void _Draw()
        {
            DrawRect(new Rect2(Vector2.Zero, Size), EstiloV3.Fundo2);
            // One-pixel rule along the top edge, matching the list's bottom bar.
            DrawRect(new Rect2(0, 0, Size.X, 1), EstiloV3.Linha);
        }
    }

    /// <summary>Linha tracejada que separa o cabeçalho do corpo da leitura.</summary>
    sealed partial class Baliza : Control
    {
        /// <summary>
        /// Dashed rule at y 1 across the full width, with 4 px dashes.
        /// </summary>
        public override void _Draw() => DrawDashedLine(new Vector2(0, 1), new Vector2(Size.X, 1), EstiloV3.Linha, 1, 4);
    }

    /// <summary>Faixa do "Logue e Ganhe": o dia da série e o bônus do dia (o item vem do próprio correio).</summary>
    sealed partial class LoginBanner : Control
    {
        /// <summary>
        /// Streak day shown in the header and the caption; the progress bar clamps it to 20.
        /// </summary>
        public int Dia;
        /// <summary>
        /// Bonus item; when null the icon slot stays empty and the name is blank.
        /// </summary>
        public MailItem Item;
        double _t;

        public override void _Process(double delta)
        {
            _t += delta;
            QueueRedraw(); //animação do brilho do ícone
        }

        public override void _Draw()
        {
            var inner = new Rect2(0, 0, Size.X, Size.Y - 2);
            // The pink box is offset 2 px down and the paper box is drawn over it 2 px shorter, so
            // only a 2 px pink strip shows below.
            DrawStyleBox(EstiloV3.Caixa(EstiloV3.C("f6dbe5"), new Color(0, 0, 0, 0), 0, 6),
                new Rect2(0, 2, Size.X, Size.Y - 2)); //sombrinha rosa
            DrawStyleBox(EstiloV3.Caixa(EstiloV3.Papel, EstiloV3.C("f6dbe5"), 1, 6), inner);
            // Header strip 20 px tall with rounded top corners, closed by a 1 px rule at y 21.
            DrawStyleBox(new StyleBoxFlat { BgColor = EstiloV3.C("fde2ec"), CornerRadiusTopLeft = 5, CornerRadiusTopRight = 5 },
                new Rect2(1, 1, Size.X - 2, 20));
            DrawRect(new Rect2(1, 21, Size.X - 2, 1), EstiloV3.C("f6dbe5"));
            DrawString(EstiloV3.F(900), new Vector2(9, 15), Lang.T("LOGUE E GANHE"), fontSize: 10, modulate: EstiloV3.C("c2557a"));
            // Right-aligned inside a width of Size.X - 9, so the text ends 9 px from the right
            // edge.
            DrawString(EstiloV3.F(900), new Vector2(0, 15), Lang.F("Dia {0} de 20", Dia),
                HorizontalAlignment.Right, Size.X - 9, modulate: EstiloV3.C("c2557a"), fontSize: 10);
            // o bônus do dia (vem como anexo de item do correio)
            var iarea = new Rect2(9, 29, 44, 44);
            // br swings between 0.15 and 0.45 with a period of about 2.5 s (2π / 2.5).
            float br = 0.3f + 0.15f * (float)Math.Sin(_t * 2.5); //brilho dourado pulsando atrás do ícone
            // Four layers at br / 4 each, growing 1.5 px per step, overlap most near the slot, so
            // the glow is strongest close to the icon.
            for (int s = 4; s >= 1; s--)
                DrawStyleBox(EstiloV3.Caixa(new Color(0.94f, 0.67f, 0.24f, br / 4), new Color(0, 0, 0, 0), 0, 4 + s),
                    iarea.Grow(s * 1.5f));
            // 44 px icon slot with a vertical gradient fill and a thin border.
            DrawPolygon(EstiloV3.Cantos(iarea, 3), EstiloV3.Degrade(EstiloV3.Cantos(iarea, 3), iarea, EstiloV3.Papel, EstiloV3.C("eef3fb")));
            DrawStyleBox(EstiloV3.Caixa(new Color(0, 0, 0, 0), EstiloV3.C("c6d6ee"), 1, 3), iarea);
            if (Item != null)
            {
                var ic = ItemDb.Icon(Item.ItemId);
                if (ic != null) DrawTextureRect(ic, new Rect2(iarea.GetCenter() - new Vector2(14, 14), new Vector2(28, 28)), false);
            }
            string iname = Item != null ? ItemDb.DisplayName(Item.ItemId, true) : "";
            DrawString(EstiloV3.F(900), new Vector2(63, 46), iname, fontSize: 14, modulate: EstiloV3.C("30507a"));
            if (Item != null)
            {
                // The amount goes 4 px after the name (63 + 4); its position is capped at Size.X -
                // 120 so it stays inside the banner when the name is long.
                float wname = Mathf.Min(EstiloV3.F(900).GetStringSize(iname, fontSize: 14).X, Size.X - 120);
                DrawString(EstiloV3.F(900), new Vector2(67 + wname, 46), "x" + Item.Amount,
                    fontSize: 14, modulate: EstiloV3.Rosa);
            }
            // a barrinha de progresso da série, até o dia 20
            var br2 = new Rect2(9, 80, Size.X - 18, 6);
            DrawStyleBox(EstiloV3.Caixa(EstiloV3.C("f8e3ec"), EstiloV3.Linha, 1, 3), br2);
            // Fraction of the 20-day streak: day 5 gives 0.25, a quarter of the inner width; day
            // 20 or more fills the bar, and 0 draws no fill.
            float t = Mathf.Clamp(Dia / 20f, 0f, 1f);
            if (t > 0)
            {
                // The fill is inset 1 px inside the bar's border on every side.
                var fill = new Rect2(br2.Position + new Vector2(1, 1), new Vector2((br2.Size.X - 2) * t, br2.Size.Y - 2));
                var p = EstiloV3.Cantos(fill, 2);
                // Each vertex is colored by its horizontal position in the fill, from the first
                // color at the left to Rosa at the right; the width is floored at 1 so a tiny fill
                // never divides by zero.
                DrawPolygon(p, p.Select(v => EstiloV3.C("7aa8d9").Lerp(EstiloV3.Rosa, (v.X - fill.Position.X) / Mathf.Max(1, fill.Size.X))).ToArray());
            }
            DrawString(EstiloV3.F(800), new Vector2(9, 98), Lang.F("{0} dia(s) seguidos", Dia), fontSize: 10, modulate: EstiloV3.C("c96a14"));
        }
    }

    /// <summary>Zeny + itens do correio na página de leitura.</summary>
    sealed partial class AnexosGrande : Control
    {
        /// <summary>
        /// Must be set before the node enters the tree; _Ready and _Draw use it without a null
        /// check.
        /// </summary>
        public MailEntry Correio;
        float _check;

        public override void _Ready()
        {
            // Icons start at x 8 and y 24, 42 px wide and 46 px apart, so there is a 4 px gap:
            // three items sit at x 8, 54 and 100.
            float x = 8;
            foreach (var it in Correio.Items)
            {
                // Pego comes from the mail's HasItems, so every icon of the mail is marked
                // collected together.
                var ic = new AnexoMiniItem { Item = it, Pego = !Correio.HasItems, Position = new Vector2(x, 24), Size = new Vector2(42, 42) };
                AddChild(ic);
                x += 46;
            }
        }

        public override void _Draw()
        {
            var r = new Rect2(Vector2.Zero, Size);
            DrawStyleBox(EstiloV3.Caixa(EstiloV3.Fundo2, EstiloV3.Linha, 1, 3), r);
            bool foi = !Correio.HasItems && !Correio.HasZeny;
            // The count shows at least 1, which covers a mail with zeny but an empty item list.
            string cont = Lang.F("Anexos ({0})", Math.Max(1, Correio.Items.Count));
            DrawString(EstiloV3.F(900), new Vector2(8, 16), cont, fontSize: 11, modulate: EstiloV3.Apagado);
            if (foi) //já coletado
            {
                // The "received" note starts 6 px after the count text.
                float wc = EstiloV3.F(900).GetStringSize(cont, fontSize: 11).X;
                DrawString(EstiloV3.F(900), new Vector2(14 + wc, 16), "· " + Lang.T("recebidos") + " ✓",
                    fontSize: 11, modulate: EstiloV3.Verde);
            }
            // The zeny line shows only while zeny is still pending and positive, 9 px above the
            // bottom; the window makes the box taller (92 px instead of 74) in that case.
            if (Correio.HasZeny && Correio.Zeny > 0)
            {
                DrawString(EstiloV3.F(900), new Vector2(8, Size.Y - 9), Lang.F("Zeny anexado: {0:N0} z", Correio.Zeny),
                    fontSize: 12, modulate: EstiloV3.C("b07d10"));
            }
        }
    }

    /// <summary>Ícone de um item anexado na leitura: dica do item ao passar o mouse, informação no
    /// clique direito e um visto quando já recebido.</summary>
    sealed partial class AnexoMiniItem : Control
    {
        /// <summary>
        /// Must be non-null: the tooltip, the input handler and _Draw all dereference it.
        /// </summary>
        public MailItem Item;
        /// <summary>
        /// True when the mail has no items left to take; it dims the icon and starts the check
        /// animation.
        /// </summary>
        public bool Pego;
        float _carimbo;

        public AnexoMiniItem()
        {
            MouseFilter = MouseFilterEnum.Stop;
            // A non-empty TooltipText is what makes Godot show a tooltip at all;
            // _MakeCustomTooltip replaces the blank text with the item tooltip.
            TooltipText = " ";
        }

        public override Control _MakeCustomTooltip(string forText)
            => InventoryWindow.MakeItemTooltip(Item.ItemId, Item.Item, 0f);

        public override void _GuiInput(InputEvent e)
        {
            // A right press opens the item info through ShowInfo; the event is accepted even when
            // that callback is null.
            if (e is InputEventMouseButton mb && mb.Pressed && mb.ButtonIndex == MouseButton.Right)
            {
                InventoryWindow.ShowInfo?.Invoke(Item.ItemId, Item.Item);
                AcceptEvent();
            }
        }

        public override void _Process(double delta)
        {
            // The check advances at 4 per second (about 0.25 s), and redraws stop once it reaches
            // 1.
            if (Pego && _carimbo < 1f) { _carimbo = Mathf.Min(1f, _carimbo + (float)delta * 4f); QueueRedraw(); }
        }

        public override void _Draw()
        {
            var r = new Rect2(Vector2.Zero, Size);
            var p = EstiloV3.Cantos(r, 2);
            DrawPolygon(p, EstiloV3.Degrade(p, r, EstiloV3.Papel, EstiloV3.C("edf2fa")));
            DrawStyleBox(EstiloV3.Caixa(new Color(0, 0, 0, 0), EstiloV3.C("c6d6ee"), 1, 2), r);
            var ic = ItemDb.Icon(Item.ItemId);
            if (ic != null) DrawTextureRect(ic, new Rect2(r.GetCenter() - new Vector2(13, 13), new Vector2(26, 26)), false,
                new Color(1, 1, 1, Pego ? 0.4f : 1f));
            if (Item.Amount > 1)
            {
                // A Papel copy sits 1 px lower and 1 px further right under the dark number,
                // giving it a light shadow.
                DrawString(EstiloV3.F(900), new Vector2(0, 11), Item.Amount.ToString(),
                    HorizontalAlignment.Right, Size.X - 2, modulate: EstiloV3.Papel, fontSize: 10);
                DrawString(EstiloV3.F(900), new Vector2(0, 10), Item.Amount.ToString(),
                    HorizontalAlignment.Right, Size.X - 3, modulate: EstiloV3.C("30507a"), fontSize: 10);
            }
            if (Pego) //o ícone segue visível, só marcado como já tirado
            {
                float t = 1f - Mathf.Pow(1f - _carimbo, 3); //ease-out: a marca espoca e assenta
                // The check scales from 2.4× down to 1× as t rises, and its alpha follows t, so it
                // lands while fading in.
                float k = Mathf.Lerp(2.4f, 1f, t);
                var c = Size / 2;
                DrawSetTransform(c, 0, new Vector2(k, k)); //encolhe no lugar
                var chk = new[] { new Vector2(-9, 0), new Vector2(-3, 7), new Vector2(10, -8) };
                // A thick navy stroke with a thinner Papel stroke over it draws an outlined check.
                DrawPolyline(chk, new Color(EstiloV3.Marinho, t), 6.5f);
                DrawPolyline(chk, new Color(EstiloV3.Papel, t), 3.5f);
                DrawSetTransform(Vector2.Zero, 0, Vector2.One);
            }
        }
    }
}
