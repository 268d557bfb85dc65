/*
 * Draws the status area of the character selection screen: a six-row grid that pairs the
 * character's data with its six attributes, two custom-drawn button styles, and a hexagonal radar
 * of six stats with clickable chips around it. The grid reads the character from Char and an
 * optional EXP figure from Session.ExtrasDaSelecao. The radar's owner sets Valores, Restam and
 * Custo. It calls MontarChips after the control has its size, because chip positions come from
 * Size, and calls AtualizarChips when values change. Chip clicks leave through OnChip.
 */
using System;
using Godot;
using EvneVik.Core;
using EvneVik.Data;
using EvneVik.Game;
using EvneVik.Net;

namespace EvneVik.UI;

/// <summary>Tela de selecao de personagem.</summary>
public partial class CharSelectScreen : Control
{
    // ------------------------------------------------------------ status

    // Setas de paginacao.
    private sealed partial class Paginador : Control
    {
        public int Total = 3;
    }

    // Grade de status: seis linhas com os dados do personagem a esquerda e os atributos a direita.
    private sealed partial class GradeStatus : Control
    {
        /// <summary>
        /// Character whose data is drawn; when null, every value cell is empty but all labels still
        /// render.
        /// </summary>
        public CharInfo Char;

        public override void _Draw()
        {
            // EXP shows as a percentage only when the session extras hold an entry for this CharId
            // whose third item is not negative; that item is in tenths, so 537 becomes "53.7%",
            // and without it a selected character shows "-".
            bool resumido = false; float exp = 0;
            if (Char != null && Session.ExtrasDaSelecao.TryGetValue(Char.CharId, out var ex) && ex.Item3 >= 0)
            { resumido = true; exp = ex.Item3 / 10f; }
            // Each row is label, value and optional icon; only the class row carries an icon.
            var linhas = new(string Rot, string Val, Texture2D Icone)[]
            {
                (Lang.T("Nome"), Char != null ? Enc.ToDisplay(Char.Name) : "", null),
                (Lang.T("Classe"), Char != null ? JobNames.Get(Char.Job) : "", Char != null ? EstiloV3.IconeDaClasse(Char.Job) : null),
                (Lang.T("Nivel"), Char != null ? $"{Char.BaseLevel} / {Char.JobLevel}" : "", null),
                ("EXP", Char == null ? "" : resumido ? exp.ToString("0.0") + "%" : "-", null),
                ("HP", Char != null ? $"{Char.Hp:N0} / {Char.MaxHp:N0}" : "", null),
                ("SP", Char != null ? $"{Char.Sp:N0} / {Char.MaxSp:N0}" : "", null),
            };
            // Atributos na coluna da direita, um por linha.
            string[] nomes = { "FOR", "AGI", "VIT", "INT", "DES", "SOR" };
            // Order matches nomes: Str, Agi, Vit, Int, Dex, Luk; the loop below assumes exactly
            // six entries in linhas, nomes and vals.
            int[] vals = Char != null ? new[] { Char.Str, Char.Agi, Char.Vit, Char.Int, Char.Dex, Char.Luk } : null;
            for (int i = 0; i < 6; i++)
            {
                // Rows sit 24 px apart with 21 px cells, leaving 3 px gaps; the right column
                // starts at 226, a 10 px gutter after the 216 px left column.
                Celula(new Rect2(0, i * 24, 216, 21), 62, linhas[i].Rot, linhas[i].Val, linhas[i].Icone);
                Celula(new Rect2(226, i * 24, 196, 21), 50, Lang.T(nomes[i]), vals != null ? vals[i].ToString() : "", null);
            }
        }

        /// <summary>Uma celula: rotulo em fundo claro, valor alinhado a direita. Valor longo corta na virgula
        /// (classe), depois trunca com '…'.</summary>
        private void Celula(Rect2 r, float rotW, string rot, string vv, Texture2D ic)
        {
            DrawRect(new Rect2(r.Position, new Vector2(rotW, r.Size.Y)), new Color(0.957f, 0.965f, 0.98f));
            DrawRect(new Rect2(r.Position + new Vector2(rotW, 0), new Vector2(r.Size.X - rotW, r.Size.Y)), Colors.White);
            DrawString(EstiloV3.F(), new Vector2(r.Position.X + 6, r.Position.Y + 15), rot, HorizontalAlignment.Left, -1, 12, new Color(0.34f, 0.45f, 0.58f));
            // Room for the value is the cell minus the label, minus 14 px padding, minus 21 px for
            // an icon; for the class cell that is 216 - 62 - 14 - 21 = 119 px.
            float maxW = r.Size.X - rotW - 14 - (ic != null ? 21 : 0);
            // An oversized value containing ", " first keeps only the text before the first
            // comma-space.
            if (Metrica(vv) > maxW && vv.Contains(", "))
                vv = vv.Substring(0, vv.IndexOf(", "));
            // Each pass drops the last two characters, trims trailing spaces and appends '…' until
            // the text fits or is one character long; "Guerreiro" becomes "Guerrei…", then
            // "Guerre…".
            while (vv.Length > 1 && Metrica(vv) > maxW)
                vv = vv.Substring(0, vv.Length - 2).TrimEnd() + "…";
            float vw = Metrica(vv);
            // The value is right-aligned 7 px inside the cell end, and the 17 px icon sits 21 px
            // left of where the value starts.
            float vx = r.End.X - 7 - vw;
            DrawString(EstiloV3.F(700), new Vector2(vx, r.Position.Y + 15), vv, HorizontalAlignment.Left, -1, 12, EstiloV3.Preto);
            if (ic != null) DrawTextureRect(ic, new Rect2(vx - 21, r.Position.Y + 2, 17, 17), false);
        }

        /// <summary>Largura do texto no peso 700, tamanho 12.</summary>
        private static float Metrica(string t) => EstiloV3.F(700).GetStringSize(t, HorizontalAlignment.Left, -1, 12).X;
    }

    // Botao com icone + texto centralizados e selo opcional; Ligado destaca o botao com texto branco.
    private sealed partial class BotaoV3 : BotaoDesenhado
    {
        public string Texto;
        public Texture2D Icone;              // pintado com CorIcone no _Draw
        public Texture2D Selo;               // selo no canto superior direito
        public Color CorIcone = new(0.23f, 0.26f, 0.30f);
        /// <summary>
        /// Hides the base member with new; _Draw reads this field, so setting Ligado through a
        /// BotaoDesenhado reference does not change this drawing.
        /// </summary>
        public new bool Ligado;

        public override void _Draw()
        {
            var r = new Rect2(Vector2.Zero, Size);
            if (Ligado)
            {
                DesenharDegrade(this, r, new Color("fff"), new Color("326cdc"), 4);
            }
            else
            {
                DesenharDegrade(this, r, Colors.White,
                    _hover ? new Color("e6ecf8") : new Color("dbe2f0"), 4);
            }
            DrawStyleBox(EstiloV3.Caixa(new Color(0, 0, 0, 0), Ligado ? new Color("326cdc") : (_hover ? EstiloV3.Borda : EstiloV3.BordaFraca), 1, 4), r);
            // Icone+texto centralizados como um grupo continuo.
            float tw = EstiloV3.F().GetStringSize(Texto, HorizontalAlignment.Left, -1, 12).X;
            float iw = Icone != null ? 19 : 0;
            // Icon and text are centred as one group, with 19 px for the 16 px icon plus a gap; at
            // width 120 with 60 px of text, ix = (120 - 60 - 19) / 2 = 20.5.
            float ix = (Size.X - tw - iw) / 2;
            if (Icone != null) DrawTextureRect(Icone, new Rect2(ix, (Size.Y - 14) / 2, 16, 14), false, Ligado ? Colors.White : CorIcone);
            DrawString(EstiloV3.F(), new Vector2(ix + iw, (Size.Y / 2) + 4.5f), Texto, HorizontalAlignment.Left, -1, 12, Ligado ? Colors.White : new Color("3a3f48"));
            // The seal overhangs the top-right corner, starting 10 px from the right edge and 8 px
            // above the top.
            if (Selo != null) DrawTextureRect(Selo, new Rect2(Size.X - 10, -8, 16, 16), false);
        }
    }

    // Botao de texto centralizado; Desligado pinta fundo cinza claro, borda e texto apagados.
    private sealed partial class BotaoDanger : BotaoDesenhado
    {
        public string Texto;

        public override void _Draw()
        {
            var r = new Rect2(Vector2.Zero, Size);
            if (Desligado)
            {
                DesenharDegrade(this, r, new Color("f4f6fa"), new Color("eceff5"), 4);
            }
            else
            {
                // Pressing darkens the gradient's first colour; hovering lightens its second.
                DesenharDegrade(this, r, _apertado ? new Color("d3dbec") : Colors.White, _hover ? new Color("e6ecf8") : new Color("dbe2f0"), 4);
            }
            DrawStyleBox(EstiloV3.Caixa(new Color(0, 0, 0, 0), Desligado ? new Color("e1e4ea") : (_hover ? EstiloV3.Borda : new Color("8796bb")), 1, 4), r);
            // Centred across the full width; a single letter or digit uses size 12, any other text
            // size 13.
            DrawString(EstiloV3.F(), new Vector2(0, (Size.Y / 2) + 4.5f), Texto, HorizontalAlignment.Center, Size.X, Texto.Length == 1 && char.IsLetterOrDigit(Texto[0]) ? 12 : 13, Desligado ? new Color("9aa5b5") : new Color("3b4759"));
        }
    }

    // Radar hexagonal de 6 stats (escala 1..20).
    private sealed partial class RadarV3 : Control
    {
        // Ordem visual do hexagono (stat por vertice, sentido horario): FOR, VIT, SOR, INT, DES, AGI.
        private static readonly int[] _ordem = { 0, 2, 5, 3, 4, 1 };
        /// <summary>
        /// Indexed by stat, like Valores, _chips and Custo; _ordem maps a vertex to a stat, so
        /// vertex 1 shows stat 2 (VIT).
        /// </summary>
        private static readonly string[] _abrev = { "FOR", "AGI", "VIT", "INT", "DES", "SOR" };
        /// <summary>
        /// Starting at -90 degrees puts vertex 0 at the top; with Godot's downward y axis, growing
        /// angles move clockwise in 60 degree steps.
        /// </summary>
        private static Vector2 Dir(int i)
        {
            // FOR no topo, girando no sentido horario.
            float a = Mathf.DegToRad(-90 + i * 60);
            return new Vector2(Mathf.Cos(a), Mathf.Sin(a));
        }

        /// <summary>
        /// Receives the stat index and the delta that a chip reports.
        /// </summary>
        public Action<int, int> OnChip;
        public int[] Valores = new[] { 1, 1, 1, 1, 1, 1 };
        /// <summary>
        /// Points left to spend; a chip is marked Cheio when Restam is below that stat's cost.
        /// </summary>
        public int Restam = 48;
        /// <summary>
        /// Cost per stat index; by default every stat costs 2.
        /// </summary>
        public Func<int, int> Custo = _ => 2;

        private Vector2 Centro => new(Size.X / 2, Size.Y / 2);

        private readonly BotaoAtributo[] _chips = new BotaoAtributo[6];
        private const float Raio = 92;

        // Chips em volta do radar, um por vertice; AtualizarChips so atualiza valores e tooltips.
        public void MontarChips()
        {
            for (int i = 0; i < 6; i++)
            {
                int stat = _ordem[i];
                var d = Dir(i);
                var pos = Centro + d * Raio;
                // Top and bottom vertices push 22 px further out vertically, and the four side
                // vertices push 30 px sideways and 6 px vertically; vertex 0 ends 92 + 22 = 114 px
                // above the centre.
                if (Mathf.Abs(d.X) < 0.1f) pos.Y += Mathf.Sign(d.Y) * 22;
                else { pos.X += Mathf.Sign(d.X) * 30; pos.Y += Mathf.Sign(d.Y) * 6; }
                // pos is the chip centre, so half of the 46x38 size is subtracted; Apertou reads
                // OnChip at click time, so OnChip may be assigned after the chips are built.
                var h = new BotaoAtributo { Nome = Lang.T(_abrev[stat]), Indice = stat, Apertou = (s, delta) => OnChip?.Invoke(s, delta), Position = pos - new Vector2(23, 19), Size = new Vector2(46, 38), CustomMinimumSize = new Vector2(46, 38) };
                AddChild(h);
                _chips[stat] = h;
            }
        }
        public void AtualizarChips()
        {
            // Null slots are skipped, so this is harmless before MontarChips runs.
            for (int i = 0; i < 6; i++)
                if (_chips[i] != null) { _chips[i].Valor = Valores[i]; _chips[i].Cheio = Restam < Custo(i); _chips[i].TooltipText = Lang.F("{0}: clique sobe (custa {1}), botao direito desce", Lang.T(_abrev[i]), Custo(i)); _chips[i].QueueRedraw(); }
        }

        public override void _Draw()
        {
            var c = Centro;
            var full = Hex(Raio);
            DrawColoredPolygon(full, new Color(0.09f, 0.13f, 0.20f, 0.55f));
            // Inner rings at one third and two thirds of the radius.
            foreach (var f in new[] { 1 / 3f, 2 / 3f })
            {
                var pts = Hex(Raio * f);
                for (int i = 0; i < 6; i++) DrawLine(pts[i], pts[(i + 1) % 6], new Color(0.957f, 0.965f, 0.98f), 1, true);
            }
            // Three diagonals, each joining vertex i to its opposite vertex i + 3.
            for (int i = 0; i < 3; i++) DrawLine(full[i], full[i + 3], new Color("96b0d0"), 1, true);
            for (int i = 0; i < 6; i++) DrawLine(full[i], full[(i + 1) % 6], new Color("96b0d0"), 1.5f, true);

            var val = new Vector2[6];
            for (int i = 0; i < 6; i++)
            {
                // Value 1 maps to 4% of the radius and 20 to the full radius, clamped outside that
                // range; 10 gives 0.04 + 0.96 * 9 / 19 ≈ 0.495, about 45.5 px.
                float frac = 0.04f + 0.96f * Mathf.Clamp((Valores[_ordem[i]] - 1) / 19f, 0, 1);
                val[i] = c + Dir(i) * Raio * frac;
            }
            DrawColoredPolygon(val, new Color(0.31f, 0.447f, 0.82f, 0.32f));
            for (int i = 0; i < 6; i++) DrawLine(val[i], val[(i + 1) % 6], new Color("4f72d2"), 2, true);

            Vector2[] Hex(float raio)
            {
                var p = new Vector2[6];
                for (int k = 0; k < 6; k++) p[k] = c + Dir(k) * raio;
                return p;
            }
        }
    }
}
