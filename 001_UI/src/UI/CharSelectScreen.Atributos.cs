/*
 * Draws parts of the character selection screen with Godot's `_Draw` calls: an attribute button, a
 * panel that spreads starting points over six attributes, a radial gradient veil over the
 * background, and a gold title with a horizontal and a vertical layout. Neither the button nor the
 * panel changes any points itself; each only reports an index and a step of +1 or -1 through a
 * callback. Whoever owns the panel sets `Valores`, `Restam` and `Custo`, and must then call
 * `Atualizar` so button states, tooltips and text match. `Montar` creates the panel's buttons, so
 * `Atualizar` leaves buttons untouched until `Montar` has run.
 */
using Godot;
using System;
using EvneVik.Core;
using EvneVik.Effects;

namespace EvneVik.UI;

public partial class CharSelectScreen : Control
{
    /// <summary>Botão de atributo: nome em cima e valor embaixo. O clique esquerdo soma e o direito subtrai.</summary>
    private sealed partial class BotaoAtributo : Control
    {
        /// <summary>
        /// `Valor` is only displayed. `Cheio` only changes the border colour, and only when the
        /// button is neither pressed nor hovered.
        /// </summary>
        public string Nome; public int Indice; public int Valor = 1; public bool Cheio;
        /// <summary>
        /// Receives `(Indice, 1)` on a left press and `(Indice, -1)` on a right press. Releases
        /// never invoke it.
        /// </summary>
        public Action<int, int> Apertou;
        private bool _hover, _apertado;

        public override void _Ready()
        {
            MouseFilter = Control.MouseFilterEnum.Stop;
            MouseDefaultCursorShape = Control.CursorShape.PointingHand;
        }

        public override void _Notification(int what)
        {
            if (what == NotificationMouseEnter) { _hover = true; QueueRedraw(); }
            // Clearing `_apertado` on exit keeps the pressed look from staying when the mouse is
            // released outside the button.
            if (what == NotificationMouseExit) { _hover = false; _apertado = false; QueueRedraw(); }
        }

        public override void _GuiInput(InputEvent e)
        {
            if (e is InputEventMouseButton m && m.ButtonIndex == MouseButton.Left)
            {
                // This follows both press and release, so the release redraws the normal look.
                // Only the press fires the callback and the sound.
                _apertado = m.Pressed;
                if (m.Pressed) { Apertou?.Invoke(Indice, 1); SoundManager.PlayButton(false, false); }
                // Accepting both press and release stops either from reaching controls behind the
                // button.
                QueueRedraw(); AcceptEvent();
            }
            else if (e is InputEventMouseButton r && r.ButtonIndex == MouseButton.Right && r.Pressed)
            { Apertou?.Invoke(Indice, -1); AcceptEvent(); }
        }

        public override void _Draw()
        {
            Rect2 caixa = new Rect2(Vector2.Zero, Size);
            if (_apertado)
                CharSelectScreen.DesenharDegrade(this, caixa, CharSelectScreen.Cor("6f93e8"), CharSelectScreen.Cor("3d62c4"), 6f);
            else
                CharSelectScreen.DesenharDegrade(this, caixa, CharSelectScreen.Cor("ffffff"), _hover ? CharSelectScreen.Cor("dfe7f7") : CharSelectScreen.Cor("e6ebf5"), 6f);
            // The fill is transparent, so only the border is drawn over the gradient. Its colour
            // is picked in order: pressed, then hover, then `Cheio`, then the default.
            StyleBox estilo = EstiloV3.Caixa(new Color(0, 0, 0, 0),
                _apertado ? CharSelectScreen.Cor("ebf0f7") :
                _hover ? CharSelectScreen.CorDestaque :
                Cheio ? CharSelectScreen.Cor("c9d0de") : CharSelectScreen.Cor("e5ecf6"), 1, 6);
            DrawStyleBox(estilo, caixa);
            DrawString(EstiloV3.F(900, false), new Vector2(0, 15), Nome, HorizontalAlignment.Center, Size.X, 10, _apertado ? Colors.White : CharSelectScreen.CorRotulo);
            DrawString(EstiloV3.F(900, false), new Vector2(0, 31), Valor.ToString(), HorizontalAlignment.Center, Size.X, 13, _apertado ? Colors.White : CharSelectScreen.CorTexto);
        }
    }

    /// <summary>Distribuidor dos pontos iniciais entre os seis atributos.</summary>
    private sealed partial class PainelStatsLayer : Control
    {
        private static readonly string[] Nome = new[] { "FOR", "AGI", "VIT", "INT", "DES", "SOR" };
        /// <summary>
        /// Rows start every 26 px and are 23 px tall. The sixth row starts at y 130 and ends at
        /// 153, which leaves a gap before the points bar at 161. The minus and plus buttons are 22
        /// px wide, at x 138 and x 163.
        /// </summary>
        private const float AltLinha = 23f, Passo = 26f, ColMenos = 138f, ColMais = 163f, ResTop = 161f;
        public int[] Valores = { 1, 1, 1, 1, 1, 1 };
        /// <summary>
        /// The starting total of 48 is also written into the "{0} / {1}" text in `_Draw`, so
        /// changing it here alone would leave the displayed maximum wrong.
        /// </summary>
        public int Restam = 48;
        /// <summary>
        /// By default every attribute costs 2 points. `Custo` is called for every row on each
        /// `Atualizar` and `_Draw`, so a replacement should be cheap and have no side effects.
        /// </summary>
        public Func<int, int> Custo = _ => 2;
        /// <summary>
        /// Receives `(index, -1)` or `(index, 1)`. The panel leaves changing `Valores` and `Restam`
        /// to the owner.
        /// </summary>
        public Action<int, int> Ajustar;
        private readonly BotaoDanger[] _menos = new BotaoDanger[6], _mais = new BotaoDanger[6];

        public void Montar()
        {
            for (int i = 0; i < 6; i++)
            {
                // A C# `for` loop shares one `i` across all iterations, so the lambdas capture
                // this copy. Without it, every button would report 6 and index past the six
                // attributes.
                int x = i;
                _menos[i] = new BotaoDanger { Texto = "−", Apertou = () => Ajustar?.Invoke(x, -1) };
                _mais[i] = new BotaoDanger { Texto = "+", Apertou = () => Ajustar?.Invoke(x, 1) };
                // Each button is inset 1 px into its row and is `Passo - 5` = 21 px tall. For
                // example, row 2 gets y 53, height 21.
                CharSelectScreen.FixarRodape(_menos[i], new Rect2(ColMenos, i * Passo + 1, 22, Passo - 5));
                CharSelectScreen.FixarRodape(_mais[i], new Rect2(ColMais, i * Passo + 1, 22, Passo - 5));
                AddChild(_menos[i]); AddChild(_mais[i]);
            }
        }

        public void Atualizar()
        {
            for (int i = 0; i < 6; i++)
                if (_menos[i] != null)
                {
                    // Attributes never go below 1, so minus is off at 1. Plus is off once the
                    // remaining points can't pay the cost; for example, `Restam` 1 with cost 2
                    // disables it.
                    _menos[i].Desligado = Valores[i] <= 1;
                    _mais[i].Desligado = Restam < Custo(i);
                    _mais[i].TooltipText = Lang.F("Custa {0} pontos", Custo(i));
                    _menos[i].QueueRedraw(); _mais[i].QueueRedraw();
                }
            QueueRedraw();
        }

        public override void _Draw()
        {
            for (int i = 0; i < 6; i++)
            {
                float y = i * Passo;
                DrawRect(new Rect2(0, y, 44, AltLinha), CharSelectScreen.CorFundoClaro, true);
                DrawRect(new Rect2(44, y, 91, AltLinha), CharSelectScreen.CorFundo, true);
                DrawString(EstiloV3.F(900, false), new Vector2(6, y + 16), Lang.T(Nome[i]),
                    HorizontalAlignment.Left, -1, 12, CharSelectScreen.CorRotulo);
                // The value is right-aligned in the 84 px starting at x 44, so it ends at x 128,
                // inside the 91 px box that spans 44 to 135.
                DrawString(EstiloV3.F(900, false), new Vector2(44, y + 16.5f), Valores[i].ToString(),
                    HorizontalAlignment.Right, 84, 13, CharSelectScreen.CorTexto);
                // The cost is right-aligned in the space between the plus button's right edge (x
                // 185) and the panel's right edge.
                DrawString(EstiloV3.F(800, false), new Vector2(ColMais + 22, y + 15),
                    Custo(i).ToString(),
                    HorizontalAlignment.Right, Size.X - ColMais - 22, 10, CharSelectScreen.Cor("6b7798"));
            }
            // The points bar has a 92 px highlighted label area, and the background colour fills
            // the rest of the width.
            DrawRect(new Rect2(0, ResTop, 92, 26), CharSelectScreen.CorDestaque, true);
            DrawRect(new Rect2(92, ResTop, Size.X - 92, 26), CharSelectScreen.CorFundo, true);
            DrawString(EstiloV3.F(900, false), new Vector2(6, ResTop + 17.5f), Lang.T("Pontos"),
                HorizontalAlignment.Left, -1, 12, Godot.Colors.White);
            // The count turns green once `Restam` reaches 0.
            DrawString(EstiloV3.F(900, false), new Vector2(92, ResTop + 18.5f), Lang.F("{0} / {1}", Restam, 48),
                HorizontalAlignment.Right, Size.X - 92 - 8, 15, Restam > 0 ? CharSelectScreen.CorTexto : CharSelectScreen.Cor("3bb46a"));
            Font tinyFont = EstiloV3.F(700, false);
            string longDesc = Lang.T("O numero pequeno e o custo do proximo ponto. Os pontos que sobrarem ficam para distribuir no jogo.");
            // The bar ends at y 187. This note's baseline is 44 px below the bar's top, at y 205.
            DrawMultilineString(tinyFont, new Vector2(0, ResTop + 44), longDesc,
                HorizontalAlignment.Left, Size.X, 10, -1, CharSelectScreen.CorSecundaria);
        }
    }

    /// <summary>Véu em gradiente radial sobre o fundo, conforme o tema claro ou escuro.</summary>
    private sealed partial class VeuDoFundo : TextureRect
    {
        public override void _Ready()
        {
            SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect);
            ExpandMode = ExpandModeEnum.IgnoreSize;
            StretchMode = StretchModeEnum.Scale;
            // Each theme has its own pair of colours. The edge is far more opaque than the centre,
            // so the veil mainly darkens or lightens the borders.
            Color borda = UiTheme.Escuro ? new Color(0.05f, 0.06f, 0.11f, 0.78f) : new Color(0.75f, 0.82f, 0.92f, 0.72f);
            Color centro = UiTheme.Escuro ? new Color(0.08f, 0.11f, 0.18f, 0.12f) : new Color(0.92f, 0.95f, 0.99f, 0.22f);
            Gradient g = new Gradient();
            g.SetColor(0, centro); g.SetColor(1, borda); // centro claro, bordas escuras
            // The radial centre sits a little below the middle (0.55), and the end point lies past
            // the bottom-right corner. The 256×256 texture is stretched over the whole rect
            // because of `IgnoreSize` and `Scale`.
            Texture = new GradientTexture2D
            {
                Gradient = g, Fill = GradientTexture2D.FillEnum.Radial,
                FillFrom = new Vector2(0.5f, 0.55f), FillTo = new Vector2(1.05f, 1.05f),
                Width = 256, Height = 256
            };
        }
    }

    /// <summary>Título dourado com reflexo e subtítulo espaçado; na versão vertical, com linhas e losangos ao lado do subtítulo.</summary>
    private sealed partial class TituloDourado : Control
    {
        public bool Vertical;

        public override void _Draw()
        {
            if (Vertical) { DesenharVertical(); return; }
            Font f = ThemeArt.TitleFont;
            float y = 46f;
            // A dark brown copy 3 px lower acts as the shadow under the gold text.
            DrawString(f, new Vector2(0, y + 3), Texto, HorizontalAlignment.Center, Size.X, 38, new Color("6b4a12"));
            // Three passes at the same spot, with alpha 0.24, 0.16 and 0.08, stack into a faint
            // glow before the solid gold pass.
            for (int i = 3; i >= 1; i--) DrawString(f, new Vector2(0, y), Texto, HorizontalAlignment.Center, Size.X, 38, new Color(0.96f, 0.84f, 0.48f, 0.08f * i));
            DrawString(f, new Vector2(0, y), Texto, HorizontalAlignment.Center, Size.X, 38, new Color("f6d77a"));
            // Joining the characters with spaces spreads out the letters. The existing space
            // becomes three, so "A F" turns into "A   F".
            string sub = string.Join(" ", "VALVIRIA FABLE".ToCharArray());
            DrawString(EstiloV3.F(900, false), new Vector2(0, y + 23), sub, HorizontalAlignment.Center, Size.X, 12, new Color(0, 0, 0, 0.6f));
            DrawString(EstiloV3.F(900, false), new Vector2(0, y + 22), sub, HorizontalAlignment.Center, Size.X, 12, new Color(1, 1, 1, 0.92f));
        }

        private void DesenharVertical()
        {
            Font f = ThemeArt.TitleFont;
            float y = 56f;
            DrawString(f, new Vector2(0, y + 4), Texto, HorizontalAlignment.Center, Size.X, 46, new Color("5a3a0c"));
            for (int i = 3; i >= 1; i--) DrawString(f, new Vector2(0, y), Texto, HorizontalAlignment.Center, Size.X, 46, new Color(0.96f, 0.84f, 0.48f, 0.08f * i));
            DrawString(f, new Vector2(0, y), Texto, HorizontalAlignment.Center, Size.X, 46, new Color("f3d27a"));
            string sub = string.Join(" ", "VALVIRIA FABLE".ToCharArray());
            // The subtitle is measured at the same size 13 used to draw it, so the side lines
            // start just outside the text.
            float textoW = EstiloV3.F(900, false).GetStringSize(sub, HorizontalAlignment.Left, -1, 13).X;
            float cx = Size.X / 2f;
            float subY = y + 30f;
            DrawString(EstiloV3.F(900, false), new Vector2(0, subY + 1), sub, HorizontalAlignment.Center, Size.X, 13, new Color(0, 0, 0, 0.6f));
            DrawString(EstiloV3.F(900, false), new Vector2(0, subY), sub, HorizontalAlignment.Center, Size.X, 13, new Color(1, 1, 1, 0.95f));
            Color gold = new Color("d9b45a");
            foreach (int side in new[] { -1, 1 })
            {
                // Side -1 mirrors the right side to the left. With `textoW` 200 and `cx` 400, the
                // right line runs from 518 to 650 and the left from 282 to 150.
                float x1 = cx + side * (textoW / 2f + 18f);
                float x2 = cx + side * (textoW / 2f + 150f);
                DrawLine(new Vector2(x1, subY - 5), new Vector2(x2, subY - 5), new Color(gold, 0.85f), 1.2f, true);
                // The diamond sits 2 px inward from the inner end of the line, at the line's
                // height. It has points 3.5 px from its centre; on the right side in the example
                // above, its centre is at x 516.
                Vector2 d = new Vector2(x1 - side * 2, subY - 5);
                DrawColoredPolygon(new[] { d + new Vector2(0, -3.5f), d + new Vector2(3.5f, 0), d + new Vector2(0, 3.5f), d + new Vector2(-3.5f, 0) }, gold);
            }
        }
    }
}
