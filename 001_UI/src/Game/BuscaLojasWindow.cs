/*
 * A window for searching shops by item name and by whether the shop buys or sells. Abrir must run
 * first: it sets the click mode, clears old rows and shows how many searches remain. When the name
 * has at least two characters, Disparar passes the checkbox state and the typed text to Buscar.
 * Whoever handles Buscar sends pages back through Resultados, which rebuilds the list on the first
 * page, appends rows on later pages and shows the more-results button when there is more. Clicking
 * a row passes its Resultado to Escolheu. ItensPorNome is a separate static lookup of item ids by
 * name, using accent-folding from SemAcento.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using EvneVik.Core;
using EvneVik.Data;
using EvneVik.UI;

namespace EvneVik.Game
{
    /// <summary>
    /// Procura lojas por nome de item. A busca e no SERVIDOR porque o cliente nao conhece
    /// o que as outras lojas vendem nem os precos.
    /// </summary>
    public partial class BuscaLojasWindow : ThemedWindow
    {
        /// <summary>
        /// The first argument is the checkbox state, where true means shops that buy the item; the
        /// second is the raw text, untrimmed, exactly as typed.
        /// </summary>
        public Action<bool, string>? Buscar;
        public Action? MaisResultados;
        public Action<Resultado>? Escolheu;

        private LineEdit _nome = null!;
        private CheckBox _compra = null!;
        private VBoxContainer _linhas = null!;
        private Label _aviso = null!;
        private Button _mais = null!;
        /// <summary>
        /// The window size and margin; the scroll area, row widths and the more-results button are
        /// all placed from these, so changing one moves the rest.
        /// </summary>
        private const float W = 470f, H = 420f, M = 14f;

        public sealed class Resultado
        {
            public uint Loja, Conta;
            public string NomeDaLoja = "";
            public uint Preco;
            public int Item, Quantidade, Refino;
        }

        /// <summary>
        /// Itens do banco cujo nome bate com o texto. Checado ANTES do servidor: o cliente
        /// conhece todos os itens, entao mandar ao servidor um nome que nao existe
        /// so gastava uma das buscas pra receber "nenhum resultado".
        /// </summary>
        public static List<int> ItensPorNome(string texto)
        {
            // Empty or whitespace input returns an empty list rather than null.
            if (string.IsNullOrWhiteSpace(texto)) return new List<int>();

            // Digitou o numero direto: basta que exista.
            if (int.TryParse(texto.Trim(), out int digitado) && ItemDb.Get(digitado) != null)
                return new List<int> { digitado };

            // Example for "pocao": an exact "pocao" ranks 0, "pocao vermelha" ranks 1, "grande
            // pocao" ranks 2; ties go to the shorter name, then the lower id, and only the first
            // 10 ids are returned.
            string alvo = SemAcento(texto.Trim());
            // Comeco do nome primeiro, depois onde aparece, mais curtos antes.
            return ItemDb.All.Select(i => (Id: i.Id, Nome: SemAcento(i.Name)))
                .Where(t => t.Nome.Contains(alvo))
                .OrderBy(t => t.Nome == alvo ? 0 : (t.Nome.StartsWith(alvo) ? 1 : 2))
                .ThenBy(t => t.Nome.Length).ThenBy(t => t.Id)
                .Take(10).Select(t => t.Id).ToList();
        }

        /// <summary>
        /// FormD splits an accented letter into its base letter plus a combining mark; dropping
        /// NonSpacingMark and lowercasing turns "Poção" into "pocao".
        /// </summary>
        private static string SemAcento(string s)
        {
            // Compara sem acento e sem caixa: a pessoa nao acha que "pocao" != "poção".
            var sb = new System.Text.StringBuilder(s.Length);
            foreach (char c in s.Normalize(System.Text.NormalizationForm.FormD))
                if (System.Globalization.CharUnicodeInfo.GetUnicodeCategory(c) != System.Globalization.UnicodeCategory.NonSpacingMark)
                    sb.Append(char.ToLowerInvariant(c));
            return sb.ToString();
        }

        /// <summary>
        /// Read when building notices and row tooltips, so Abrir has to set it before any results
        /// arrive.
        /// </summary>
        private bool _abreDeLonge = true;

        public override void _Ready()
        {
            base._Ready();
            Title = "Busca de lojas";
            Size = new Vector2(W, H);

            _nome = new LineEdit { Position = new Vector2(M, 38), Size = new Vector2(252, 30), PlaceholderText = Lang.T("nome do item (ou o numero)"), MaxLength = 40 };
            UiTheme.StyleLineEdit(_nome);
            // Pressing Enter in the field goes through the same check as the Buscar button.
            _nome.TextSubmitted += _ => Disparar();
            AddChild(_nome);

            _compra = new CheckBox { Text = Lang.T("quem compra"), Position = new Vector2(272, 40), TooltipText = Lang.T("Marcado: procura lojas que COMPRAM o item. Desmarcado: lojas que vendem.") };
            UiTheme.StyleCheckBox(_compra);
            AddChild(_compra);

            var go = UiTheme.Button(Lang.T("Buscar"), Disparar, primary: true);
            go.Position = new Vector2(380, 38);
            go.Size = new Vector2(76, 30);
            AddChild(go);

            _aviso = MakeLabel("", 11, false, UiTheme.TextDim);
            _aviso.Position = new Vector2(M, 74);
            _aviso.Size = new Vector2(W - M * 2, 18);
            AddChild(_aviso);

            // The height H - 148 leaves room below the list for the more-results button at H - 40.
            var rolagem = new ScrollContainer { Position = new Vector2(M, 98), Size = new Vector2(W - M * 2, H - 148), HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled };
            AddChild(rolagem);
            _linhas = new VBoxContainer { CustomMinimumSize = new Vector2(W - M * 2 - 12, 0) };
            _linhas.AddThemeConstantOverride("separation", 3);
            rolagem.AddChild(_linhas);

            // The next page arrives through Resultados with primeiraPagina false, so its rows are
            // appended after the current ones.
            _mais = UiTheme.Button(Lang.T("Mais resultados"), () => MaisResultados?.Invoke());
            _mais.Position = new Vector2(M, H - 40);
            _mais.Size = new Vector2(130, 28);
            _mais.Visible = false;
            AddChild(_mais);
        }

        /// <summary>
        /// Abre a busca. <paramref name="abreDeLonge"/> = a loja abre na hora;
        /// de outro jeito so da pra saber onde fica.
        /// </summary>
        public void Abrir(bool abreDeLonge, int usos)
        {
            _abreDeLonge = abreDeLonge;
            // Clearing here keeps rows from an earlier session, with tooltips for the old mode,
            // from being shown.
            Limpar();
            Aviso(Lang.F("Buscas disponiveis: {0}. {1}", usos,
                Lang.T(abreDeLonge ? "Clicar num resultado abre a loja daqui mesmo."
                                   : "Clicar num resultado mostra onde a loja fica.")));
            Open();
            // Deferred so the field takes focus after Open has shown the window.
            _nome.CallDeferred(Control.MethodName.GrabFocus);
        }

        private void Disparar()
        {
            // Only the trimmed length is checked, so " a " is rejected here with a notice and
            // Buscar is never called.
            if (_nome.Text.Trim().Length < 2)
            {
                Aviso(Lang.T("Escreva pelo menos duas letras do nome."));
                return;
            }
            Buscar?.Invoke(_compra.ButtonPressed, _nome.Text);
        }

        private void Limpar()
        {
            foreach (var c in _linhas.GetChildren())
            {
                // Removing the rows at once, before they are freed, keeps them out of
                // GetChildCount, so the count in Resultados reflects only the new rows.
                _linhas.RemoveChild(c);
                c.QueueFree();
            }
            _mais.Visible = false;
        }

        public void Aviso(string texto) => _aviso.Text = texto;

        public void Resultados(List<Resultado> lista, bool primeiraPagina, bool temMais, int usos)
        {
            if (primeiraPagina) Limpar();

            foreach (var r in lista)
            {
                // Refino 7 gives "+7 " before the name; 0 gives no prefix.
                string desc = (r.Refino > 0 ? "+" + r.Refino + " " : "") + ItemDb.DisplayName(r.Item, true);
                var b = new Button
                {
                    Text = $"{desc}  x{r.Quantidade}   {r.Preco:N0} z   -   {r.NomeDaLoja}",
                    Alignment = HorizontalAlignment.Left,
                    ClipText = true,
                    CustomMinimumSize = new Vector2(W - M * 2 - 14, 30),
                    Icon = ItemDb.Icon(r.Item),
                    ExpandIcon = true,
                    FocusMode = Control.FocusModeEnum.None,
                    TooltipText = Lang.T(_abreDeLonge ? "Abrir esta loja" : "Mostrar onde fica"),
                };
                UiTheme.StyleButton(b);
                b.AddThemeFontSizeOverride("font_size", 12);
                var alvo = r;
                // Each button invokes Escolheu with its own row's result.
                b.Pressed += () => Escolheu?.Invoke(alvo);
                _linhas.AddChild(b);
            }
            _mais.Visible = temMais;
            // The count is the total number of rows shown, including earlier pages. For example,
            // 20 then 5 reads "25 resultados".
            Aviso(Lang.F("{0} resultados. Buscas restantes: {1}.", _linhas.GetChildCount(), usos));
        }
    }
}
