/*
 * Holds the market window's data side: static layout sizes, colours, category and tab labels, and
 * sets and a cache shared by every window instance, plus per-window offer lists. Oferta carries
 * one market row and can build an InvItem from its own fields. CardItem holds a row, its selection
 * state and a click callback. Estrela draws a four-pointed star in the highlight colour.
 * FormatarValores joins up to three positive amounts into one text.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using Godot;
using EvneVik.Core;
using EvneVik.Game;

namespace EvneVik.UI
{
    /// <summary>
    /// Janela do mercado: abas, categorias e lista de cards de itens.
    /// </summary>
    public partial class MercadoWindow : ThemedWindow
    {
        /// <summary>
        /// One id array per label in Categorias (16 each); some categories list several ids.
        /// </summary>
        private static readonly int[][] IconesCategoria = new int[][]
        {
            new[]{671}, new[]{31000,20000,19500,2286}, new[]{2220}, new[]{2201}, new[]{2265,5002}, new[]{2301}, new[]{1101}, new[]{2101}, new[]{2501}, new[]{2401}, new[]{2601}, new[]{24000,24001},
            new[]{4001}, new[]{501}, new[]{9001}, new[]{909}
        };

        /// <summary>
        /// Static, so cached pairs outlive a single window and are shared by all instances.
        /// </summary>
        private static readonly Dictionary<(int, int), (long, int)> mediaCache = new Dictionary<(int, int), (long, int)>();
        /// <summary>
        /// Static and starting at -1, so the value outlives the window that set it.
        /// </summary>
        private static int ultimaAba = -1;
        private static readonly string[] Categorias = new string[] { "Todos", "Visuais", "Topos", "Meios", "Baixos", "Armaduras", "Armas", "Escudos", "Capas", "Botas", "Acessorios", "Equip. Sombrios", "Cartas", "Consumiveis", "Mascotes", "Outros" };
        private static readonly string[] NomesAbas = new string[] { "Comprar", "Vender", "Pedido de Compra", "Minhas Ofertas", "Minhas Vendas", "Propostas" };
        private static int margem = 5;
        private static int espaco = 7;
        private static int fonteP = 15;
        private static int alturaCard = 70;
        private static int borda = 3;
        private static int raio = 5;
        private static int alturaLinha = 30;
        private static readonly Color corLaranja = new Color(0.8f, 0.45f, 0.05f, 1f);
        private static readonly Color corVerde = new Color(0.12f, 0.58f, 0.32f, 1f);
        private static readonly HashSet<int> vistos = new HashSet<int>();
        private static readonly HashSet<int> pendentes = new HashSet<int>();
        public static int TesteAba = -1;

        private readonly List<Oferta> linhas = new List<Oferta>();
        private readonly List<Oferta> linhasMinhas = new List<Oferta>();
        private readonly Dictionary<int, int> qtdPorItem = new Dictionary<int, int>();

        private int _porPag = 12; // quantidade de cards por pagina

        public MercadoWindow()
        {
        }

        private sealed partial class Estrela : Control
        {
            public override void _Draw()
            {
                var center = Size / 2f;
                // The radius comes from the width only, so a control taller than it is wide still
                // draws a star sized by its width.
                float outerR = Size.X / 2f;
                float innerR = outerR * 0.28f;
                var pts = new Vector2[8];
                for (int i = 0; i < 8; i++)
                {
                    // Points start at the top (-π/2) and step 45°, with even indices on the outer
                    // radius and odd ones on the inner, giving four tips; for a 20-px-wide control
                    // the radii are 10 and 2.8.
                    float an = -Mathf.Pi / 2f + i * Mathf.Pi / 4f;
                    pts[i] = center + new Vector2(Mathf.Cos(an), Mathf.Sin(an)) * (i % 2 == 0 ? outerR : innerR);
                }
                DrawColoredPolygon(pts, new Color(CorDestaque(), 0.85f));
            }
        }

        private sealed class Oferta
        {
            public char tipo;
            public int id, itemId, Amount, refino, Validade, Moeda, Carta, infoD;
            public long Preco, Imposto, PrecoOferta;
            public bool MinhaOferta, MeuComprar;
            public string Vendedor = "";
            public int[] cartas = new int[4];
            public (int Id, int Value)[] opcoes = new (int, int)[5];
            public InvItem item;
            public InvItem Item()
            {
                // With no attached item, a new InvItem is built on each call, with Amount raised
                // to at least 1 and the four cards and five options copied in.
                var it = item ?? new InvItem { ItemId = itemId, Amount = Math.Max(1, Amount), Refine = refino };
                if (item == null) { Array.Copy(cartas, it.Cards, 4); Array.Copy(opcoes, it.Opcoes, 5); }
                return it;
            }
        }
        private void OnModo1() { AbrirAba(1); }

        /// <summary>
        /// Mesma matches on tipo and id, while MesmoItem matches on id and itemId, so an offer can
        /// pass one check and fail the other.
        /// </summary>
        private bool Mesma(Oferta v) => v.tipo == linhaEscolhida.tipo && v.id == linhaEscolhida.id;
        private bool MesmoItem(Oferta v) => v.id == linhaEscolhida.id && v.itemId == linhaEscolhida.itemId;

        private partial class CardItem : Control
        {
            public Oferta dados;
            public bool selecionado;
            public Action aoClicar;
            private bool sobre;
        }

        private void IniciarPedido() { pedidoNovo = true; BuildDetails(); }

        private readonly List<Button> botoesAba = new();
        private readonly List<Button> botoesCat = new();
        private readonly CaixaMoeda[] paineisMoeda = new CaixaMoeda[3];
        private void OnModo0() { AbrirAba(0); }

        internal static string FormatarValores(long[] s)
        {
            var r = new System.Collections.Generic.List<string>();
            for (int i = 0; i < 3; i++)
            {
                if (s[i] > 0)
                    r.Add(Preco(s[i], i));
            }
            // Indices 0–2 are read, so s needs at least three entries; {0, 5, 2} gives Preco(5,1)
            // + " + " + Preco(2,2), and all-zero or negative input gives "0".
            return r.Count == 0 ? "0" : string.Join(" + ", r);
        }
    }
}
