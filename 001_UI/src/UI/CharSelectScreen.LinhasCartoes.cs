/*
 * Draws the character selection screen's custom cards with Godot's immediate drawing calls: the
 * card for each character row, the dashed "create" card in a compact and a full layout, and the
 * details panel for the selected character. CharRow and CartaoDeCriar keep small state (vertical
 * offset, selection and hover flags) and call QueueRedraw when it changes, so _Draw repaints from
 * that state. PainelBarras draws from the CharInfo in Ch plus optional extras looked up in
 * Session.ExtrasDaSelecao. It stacks its rows with a running y passed by reference.
 */
using System;
using System.Linq;
using Godot;
using EvneVik.Core;
using EvneVik.Data;
using EvneVik.Game;
using EvneVik.Resources;

namespace EvneVik.UI;

// Tela de selecao/criacao/delecao de personagem
public partial class CharSelectScreen : Control
{
    sealed partial class CharRow : Control
    {
        /// <summary>
        /// Layering order matters: shadow first, then the card fill and border, then icon and
        /// texts, and last the red border for a character marked for deletion so it covers the
        /// normal border.
        /// </summary>
        void DesenharCard(CharInfo ce)
        {
            // The top edge moves up as _dx grows, e.g. _dx = 3 puts the top at y = 1; the height
            // stays fixed, so the card is shifted, not resized.
            Rect2 card = new Rect2(1, 4 - _dx, Size.X - 2, Size.Y - 6);
            // sombra suave embaixo do card
            DrawStyleBox(EstiloV3.Caixa(new Color(0, 0, 0, 0.35f), new Color(0, 0, 0, 0), 0, 8), new Rect2(card.Position + new Vector2(0, 3), card.Size));
            // card: selecionado ganha fundo dourado destacado; hover ganha borda dourada
            if (_on)
            {
                // The selected card is a polygon rather than a style box so the gradient from
                // Degrade can be given per vertex.
                var pts = EstiloV3.Cantos(card, 8).ToArray();
                DrawPolygon(pts, EstiloV3.Degrade(pts, card, new Color(0.24f, 0.18f, 0.08f, 0.92f), new Color(0.12f, 0.1f, 0.08f, 0.92f)));
                DrawStyleBox(EstiloV3.Caixa(new Color(0, 0, 0, 0), new Color("f2c24e"), 2, 8), card);
            }
            else
            {
                // Unselected cards use the gold border only while hovered, otherwise a faint blue
                // one.
                DrawStyleBox(EstiloV3.Caixa(new Color(0.07f, 0.1f, 0.2f, 0.85f), _hoverEntra ? new Color("f2c24e") : new Color(0.55f, 0.68f, 0.92f, 0.35f), 1, 8), card);
            }
            // icone da classe acima do nome
            var icone = EstiloV3.IconeDaClasse(ce.Job);
            // A job with no icon just leaves the space above the name empty.
            if (icone != null)
                DrawTextureRect(icone, new Rect2(card.GetCenter().X - 15, card.Position.Y + 9, 30, 30), false);
            DrawString(EstiloV3.F(900), new Vector2(card.Position.X + 4, card.Position.Y + 57), Enc.ToDisplay(ce.Name), HorizontalAlignment.Center, card.Size.X - 8, 13, Colors.White);
            // A card marked for deletion shows the text from TextoDaContagem in red in place of
            // the level line.
            if (ce.MarcadoParaApagar)
            {
                DrawStyleBox(EstiloV3.Caixa(new Color(0, 0, 0, 0), new Color(0.95f, 0.35f, 0.3f, 0.9f), 2, 8), card);
                DrawString(EstiloV3.F(900), new Vector2(card.Position.X + 2, card.Position.Y + 74), TextoDaContagem(ce, true), HorizontalAlignment.Center, card.Size.X - 4, 11, new Color(1f, 0.55f, 0.5f, 1f));
            }
            else
                DrawString(EstiloV3.F(800), new Vector2(card.Position.X + 4, card.Position.Y + 74), Lang.F("Nv {0}", ce.BaseLevel), HorizontalAlignment.Center, card.Size.X - 8, 11, _on ? new Color("f2c24e") : new Color(0.7f, 0.77f, 0.9f, 1f));
        }

        /// <summary>
        /// Stores the offset read by DesenharCard and requests a repaint, so the card moves on the
        /// next frame.
        /// </summary>
        void DefinirDesl(float x) { _dx = x; QueueRedraw(); }
    }

    // Card de criar personagem: tracejado nos 4 lados e botao com "+"
    sealed partial class CartaoDeCriar : Control
    {
        public bool Compacto;
        /// <summary>
        /// Raised on a left mouse press only; with no subscriber the click is still consumed.
        /// </summary>
        public event Action OnClick;
        bool _hover;

        public CartaoDeCriar()
        {
            // Pass lets the card receive mouse events, including enter and exit, for the hover
            // state.
            MouseFilter = MouseFilterEnum.Pass;
            MouseDefaultCursorShape = CursorShape.PointingHand;
        }
        public override void _Notification(int what)
        {
            // Each hover change forces a redraw because _Draw picks colors from _hover.
            if (what == NotificationMouseEnter) { _hover = true; QueueRedraw(); }
            else if (what == NotificationMouseExit) { _hover = false; QueueRedraw(); }
        }
        public override void _GuiInput(InputEvent e)
        {
            // AcceptEvent stops the press from also reaching parent controls.
            if (e is InputEventMouseButton m && m.Pressed && m.ButtonIndex == MouseButton.Left) { OnClick?.Invoke(); AcceptEvent(); }
        }
        public override void _Draw()
        {
            // The full layout is 4 px narrower than the control; the compact layout replaces this
            // box below.
            Rect2 box = new Rect2(Vector2.Zero, Size - new Vector2(4, 0));
            if (Compacto)
            {
                // versao compacta: caixa com tracejado e um "+" grande
                box = new Rect2(1, 4, Size.X - 2, Size.Y - 6);
                DrawStyleBox(EstiloV3.Caixa(new Color(0.06f, 0.08f, 0.17f, _hover ? 0.75f : 0.55f), new Color(0, 0, 0, 0), 0, 8), box);
                Color tinta2 = _hover ? new Color("f2c24e") : new Color(0.7f, 0.77f, 0.9f, 0.75f);
                // Four edges, clockwise from the top-left corner, each drawn as its own dashed
                // line.
                var lados2 = new (Vector2 de, Vector2 para)[] { (box.Position, new Vector2(box.End.X, box.Position.Y)), (new Vector2(box.End.X, box.Position.Y), box.End), (box.End, new Vector2(box.Position.X, box.End.Y)), (new Vector2(box.Position.X, box.End.Y), box.Position) };
                foreach (var (de, para) in lados2)
                {
                    DrawDashedLine(de, para, tinta2, 1, dash: 4);
                }
                DrawString(EstiloV3.F(900), new Vector2(0, box.Position.Y + 42), "+", HorizontalAlignment.Center, Size.X, 26, tinta2);
                DrawString(EstiloV3.F(900), new Vector2(0, box.Position.Y + 66), Lang.T("Criar"), HorizontalAlignment.Center, Size.X, 13, tinta2);
                // The compact layout ends here, so none of the full layout below is drawn.
                return;
            }
            // The light fill appears only on hover; otherwise just the dashed outline is drawn.
            if (_hover) DrawStyleBox(EstiloV3.Caixa(EstiloV3.C("e8f0fc"), new Color(0, 0, 0, 0), 0, 8), box);
            Color tinta = _hover ? EstiloV3.Azul : EstiloV3.C("a3b2cc");
            var lados = new (Vector2 de, Vector2 para)[] { (box.Position, new Vector2(box.End.X, box.Position.Y)), (new Vector2(box.End.X, box.Position.Y), box.End), (box.End, new Vector2(box.Position.X, box.End.Y)), (new Vector2(box.Position.X, box.End.Y), box.Position) };
            foreach (var (de, para) in lados)
            {
                DrawDashedLine(de, para, tinta, 1, dash: 4);
            }
            string txt = Lang.T("Criar personagem");
            float wTexto = EstiloV3.F(900).GetStringSize(txt, HorizontalAlignment.Left, -1, 12).X;
            float largura = wTexto + 26;
            // Centers the circle plus label as one group: the group starts at center − largura/2
            // and the circle center sits 9 px in, e.g. wTexto = 100 and center X = 150 give
            // largura = 126 and botao.X = 96.
            Vector2 botao = new Vector2((box.GetCenter().X - (largura / 2)) + 9, box.GetCenter().Y);
            DrawCircle(botao, 9, EstiloV3.Azul);
            // Two 8 px white strokes form the "+" inside the 9 px circle.
            DrawLine(botao + new Vector2(-4, 0), botao + new Vector2(4, 0), Colors.White, 2);
            DrawLine(botao + new Vector2(0, -4), botao + new Vector2(0, 4), Colors.White, 2);
            // Text starts 15 px right of the circle center, 6 px past its edge, and is slightly
            // dimmed when not hovered.
            DrawString(EstiloV3.F(900), new Vector2(botao.X + 15, botao.Y + 4.5f), txt, HorizontalAlignment.Left, -1, 12, new Color(EstiloV3.Azul, _hover ? 1f : 0.85f));
        }
    }

    // Painel de detalhes do personagem selecionado: status, zeny e onde parou
    sealed partial class PainelBarras : Control
    {
        public CharInfo Ch;
        public override void _Draw()
        {
            float w = Size.X;
            // A null Ch means an empty slot, drawn as a short hint instead of stats.
            if (Ch == null)
            {
                DrawString(EstiloV3.F(900), new Vector2(0, 40), Lang.T("Vaga livre"), HorizontalAlignment.Center, w, 16, EstiloV3.Marinho);
                DrawString(EstiloV3.F(800), new Vector2(0, 62), Lang.T("Crie um personagem para comecar"), HorizontalAlignment.Center, w, 12, EstiloV3.Apagado);
                return;
            }
            DrawBar(4, "HP", Ch.Hp, Ch.MaxHp, new Color("ff8f7a"), new Color("e0473f"));
            DrawBar(28, "SP", Ch.Sp, Ch.MaxSp, new Color("7fb0ff"), new Color("3f6cc4"));
            string[] nomes = { "STR", "AGI", "VIT", "INT", "DEX", "LUK" };
            int[] vals = { Ch.Str, Ch.Agi, Ch.Vit, Ch.Int, Ch.Dex, Ch.Luk };
            // Three columns with two 5 px gaps, e.g. w = 310 gives cw = 100.
            float cw = (w - 10) / 3f;
            for (int i = 0; i < 6; i++)
            {
                // i % 3 picks the column and i / 3 the row, so with cw = 100, i = 4 (VIT) lands at
                // x = 105, y = 96.
                Rect2 r = new Rect2((i % 3) * (cw + 5), 58 + (i / 3) * 38, cw, 33);
                DrawStyleBox(EstiloV3.Caixa(EstiloV3.Papel, EstiloV3.Linha, 1, 6), r);
                DrawString(EstiloV3.F(900), new Vector2(r.Position.X + 9, r.GetCenter().Y + 4), nomes[i], HorizontalAlignment.Left, -1, 11, EstiloV3.Apagado);
                DrawString(EstiloV3.F(900), new Vector2(r.Position.X, r.GetCenter().Y + 6), vals[i].ToString(), HorizontalAlignment.Right, r.Size.X - 9, 16, EstiloV3.Marinho);
            }
            // When no extras exist for this CharId, only the zeny and map rows are drawn.
            bool extra = Session.ExtrasDaSelecao.TryGetValue(Ch.CharId, out var ex);
            // Starts below the stat grid, whose second row ends at 58 + 38 + 33 = 129.
            float yy = 140;
            CardRow(ref yy, ResourceCache.GetTexture(LoginScreen.UiDir + "buyingshop.bmp"), null, $"{Ch.Zeny:N0} z", Lang.T("Zeny"));
            CardRow(ref yy, null, "pino", MapNames.Display(Ch.MapName), Lang.T("Onde parou"));
            if (extra)
            {
                // A positive Item2 is passed as 900000 + Item2, e.g. 3 becomes 900003; otherwise
                // 0. An empty result falls back to the "Cla" label.
                string rate = Entity.TituloDaRate(ex.Item2 > 0 ? 900000 + ex.Item2 : 0);
                CardRow(ref yy, null, "escudo", ex.Item5.Length > 0 ? ex.Item5 : Lang.T("Sem cla"), rate.Length > 0 ? rate : Lang.T("Cla"));
                CardRow(ref yy, null, "relogio", QuandoFoi(ex.Item1), Lang.T("Ultimo acesso"));
                // A negative experience value skips its bar entirely.
                if (ex.Item3 >= 0) BarraProgresso(ref yy, Lang.T("Exp. base"), ex.Item3);
                if (ex.Item4 >= 0) BarraProgresso(ref yy, Lang.T("Exp. classe"), ex.Item4);
            }
        }
        void DrawBar(float y, string rotulo, int cur, int max, Color corIni, Color corFim)
        {
            DrawString(EstiloV3.F(900), new Vector2(0, y + 13), rotulo, HorizontalAlignment.Left, -1, 11, EstiloV3.Apagado);
            Rect2 barra = new Rect2(30, y + 1, Size.X - 30, 16);
            DrawStyleBox(EstiloV3.Caixa(EstiloV3.C("e3ebf7"), new Color(0, 0, 0, 0), 0, 8), barra);
            // Ratio clamped to 0..1, e.g. 50 / 200 = 0.25; cur above max fills the bar, and max of
            // 0 leaves it empty instead of dividing by zero.
            float frac = max > 0 ? Mathf.Clamp((float)cur / max, 0, 1) : 0;
            // Fractions at or below 1% draw no fill at all.
            if (frac > 0.01f)
            {
                // The fill never drops below 16 px wide, e.g. a 200 px bar at 5% gets 16 rather
                // than 10.
                Rect2 cheia = new Rect2(barra.Position, new Vector2(Mathf.Max(16f, barra.Size.X * frac), barra.Size.Y));
                var pts = EstiloV3.Cantos(cheia, 8).ToArray();
                // Vertices past 60% of the fill's width take corFim and the rest corIni, so
                // DrawPolygon blends between the two colors.
                var cores = pts.Select(p => p.X > cheia.Position.X + cheia.Size.X * 0.6f ? corFim : corIni).ToArray();
                DrawPolygon(pts, cores);
            }
            string texto = $"{cur:N0} / {max:N0}";
            // A faint dark copy drawn 0.5 px lower acts as a shadow under the white text drawn
            // next.
            DrawString(EstiloV3.F(900), new Vector2(barra.Position.X, barra.End.Y - 3.5f), texto, HorizontalAlignment.Center, barra.Size.X, 10, new Color(0, 0, 0, 0.35f));
            DrawString(EstiloV3.F(900), new Vector2(barra.Position.X, barra.End.Y - 4), texto, HorizontalAlignment.Center, barra.Size.X, 10, Colors.White);
        }
        // cartao alinhado a esquerda com icone, valor e legenda
        void CardRow(ref float y, Texture2D icone, string desenhado, string valor, string legenda)
        {
            Rect2 card = new Rect2(0, y, Size.X, 32);
            DrawStyleBox(EstiloV3.Caixa(EstiloV3.Papel, EstiloV3.Linha, 1, 6), card);
            // Icon center sits 16 px from the left edge, centered vertically in the row.
            Vector2 o = new Vector2(16, card.GetCenter().Y);
            // A texture takes priority; otherwise the string picks one of three drawn icons, and
            // any other value draws no icon.
            if (icone != null)
                DrawTextureRect(icone, new Rect2(o - new Vector2(9, 9), new Vector2(18, 18)), false);
            else if (desenhado == "pino") ThemeArt.Pin(this, o + new Vector2(0, -2), EstiloV3.Azul);
            else if (desenhado == "escudo") ThemeArt.Shield(this, o, 8, EstiloV3.Azul, Colors.White);
            else if (desenhado == "relogio")
            {
                DrawArc(o, 7, 0, Mathf.Tau, 24, EstiloV3.Azul, 1.6f, true);
                DrawLine(o, o + new Vector2(0, -4.5f), EstiloV3.Azul, 1.6f, true);
                DrawLine(o, o + new Vector2(3.5f, 0), EstiloV3.Azul, 1.6f, true);
            }
            float wLeg = EstiloV3.F(800).GetStringSize(legenda, HorizontalAlignment.Left, -1, 10).X;
            // The value's width limit leaves room for the right-aligned legend, so long values are
            // clipped instead of overlapping it.
            DrawString(EstiloV3.F(800), new Vector2(32, card.GetCenter().Y + 4.5f), valor, HorizontalAlignment.Left, Size.X - 44 - wLeg, 12, EstiloV3.Tinta);
            DrawString(EstiloV3.F(800), new Vector2(0, card.GetCenter().Y + 4), legenda, HorizontalAlignment.Right, Size.X - 9, 10, EstiloV3.Apagado);
            // Each row is 32 px tall plus a 5 px gap, so rows starting at 140 fall at 140, 177,
            // 214 and 251.
            y += 37;
        }
    }
}
