using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Godot;
using EvneVik.Core;
using EvneVik.Data;
using EvneVik.Game;

namespace EvneVik.UI;

/// <summary>Mercado: o estado da janela, a conversa com o servidor (<c>@mercado</c>), preços, moedas e taxas.</summary>
public partial class MercadoWindow : ThemedWindow
{
    /// <summary>Manda um comando ao servidor (vai como <c>@mercado comando</c>).</summary>
    public static Action<string> Enviar;
    /// <summary>O zeny do personagem.</summary>
    public static Func<long> Zeny;
    /// <summary>Os itens da mochila.</summary>
    public static Func<IEnumerable<InvItem>> Mochila;
    /// <summary>Mostra ao jogador a resposta do servidor.</summary>
    public static Action<string> Avisar;
    /// <summary>Teste: ao abrir, vai à aba Vender com o item deste ID ou nome escolhido.</summary>
    public static string TesteVender;

    /// <summary>
    /// Any node in the scene. It is only used to reach the tree and find HudRoot when the window is
    /// first built.
    /// </summary>
    static Node perto;
    /// <summary>
    /// The single window instance. Every Abrir call reuses it while it stays valid.
    /// </summary>
    static MercadoWindow janela;

    // Condições do servidor: taxa %, dias da oferta, ofertas (máx./suas), proposta mínima % e dias, propostas (máx./suas); saldos de cash e RMT.
    static int taxaPct, diasOferta, maxOfertas, suasOfertas, propostaMinimaPct, diasProposta, maxPropostas, suasPropostas;
    static long saldoCash, saldoRmt;
    /// <summary>Cor do cash.</summary>
    static readonly Color corCash = new(0.79f, 0.42f, 0.08f);

    // Aba aberta, início da página, ordem, categoria, total de linhas, lista que chega (-1 nenhuma), filtros de moeda, refino e carta.
    int abaAberta, ejw, ordemLista, ejy, totalLinhas, listaRecebida = -1, filtroMoeda, filtroRefino, filtroCarta;
    /// <summary>Linha escolhida.</summary>
    Oferta linhaEscolhida;
    /// <summary>O painel mostra o formulário de um pedido novo.</summary>
    bool pedidoNovo;
    /// <summary>Altura já ocupada no painel de detalhes.</summary>
    float alturaDetalhes;
    Control painelCategorias, conteudoLista, painelDetalhes, cabecalhoColunas, conteudoDetalhes;
    ScrollContainer rolagemLista;
    LineEdit campoBusca, campoCarta;
    OptionButton opcoesOrdem, opcoesMoeda, opcoesRefino;
    Label rotuloDestaque, rotuloSaldos, rotuloCondicoes, rotuloPagina, rotuloMensagem, tituloLista, rotuloContagem, cabecalhoPreco;
    Button botaoAnterior, botaoProxima;

    /// <summary>
    /// The list messages (L, R, F, T) are applied only while this is true. A hidden or freed window
    /// ignores them.
    /// </summary>
    static bool Aberta => janela != null && GodotObject.IsInstanceValid(janela) && janela.Visible;

    /// <summary>Guarda um nó da cena, para achar o <c>HudRoot</c> ao abrir.</summary>
    public static void Ligar(Node no) => perto = no;

    /// <summary>Abre a janela (na aba de <see cref="TesteAba"/>, se houver) ou a traz para a frente e atualiza.</summary>
    public static void Abrir()
    {
        // An existing window is reopened and asks for a fresh list instead of being rebuilt.
        if (janela != null && GodotObject.IsInstanceValid(janela))
        {
            janela.Open();
            janela.MoveToFront();
            janela.RecarregarLista();
            return;
        }
        // Nothing is created without a live node in the tree and a HudRoot Control, so callers
        // must check Aberta afterwards.
        if (perto == null || !GodotObject.IsInstanceValid(perto) || !perto.IsInsideTree()
            || perto.GetTree().Root.FindChild("HudRoot", true, false) is not Control hud) return;
        janela = new MercadoWindow { Title = Lang.T("Mercado"), V3 = true };
        hud.AddChild(janela);
        janela.MontarJanela();
        janela.Open();
        // A negative test tab falls back to tab 0.
        janela.AbrirAba(Math.Max(0, TesteAba));
        if (TesteVender == null) return;
        // The test text is normalised with Buscar and then cleared, so this selection runs only
        // once. It matches a row by item ID or by a normalised title that contains it.
        string t = Buscar(TesteVender);
        TesteVender = null;
        janela.AbrirAba(1);
        janela.EscolherLinha(janela.linhasMinhas.FirstOrDefault(o => o.itemId.ToString() == t || Buscar(ItemTitle(o)).Contains(t)));
    }

    /// <summary>Abre na aba Vender com <paramref name="it"/> escolhido.</summary>
    public static void VenderItem(InvItem it)
    {
        Abrir();
        if (!Aberta) return;
        janela.AbrirAba(1);
        // If no row holds this item, EscolherLinha gets null and any current selection is cleared.
        janela.EscolherLinha(janela.linhasMinhas.FirstOrDefault(o => o.item == it));
    }

    /// <summary>
    /// Resposta do servidor, "&lt;MERC&gt;TIPO|campos": C (taxa|dias da oferta|máx. ofertas|ofertas|máx. propostas|propostas|
    /// proposta mín. %|dias da proposta|cash|rmt), L (lista 0-4|total|por página) abre uma lista, R (<see cref="Linha"/>) é uma linha dela,
    /// F a fecha, T (categoria:qtd,...), S (0 ofertas, 1 pedidos|ids dos itens,...), OK|texto, ERRO|texto, ABRIR.
    /// Devolve true se a mensagem era do mercado.
    /// </summary>
    public static bool Mensagem(string texto)
    {
        // "<MERC>" is six characters, hence the slice. Returning false lets the caller treat the
        // text as an ordinary message.
        if (texto == null || !texto.StartsWith("<MERC>")) return false;
        string[] p = texto[6..].Split('|');
        // C and S update static state even with the window closed. The other list cases need w.
        MercadoWindow w = Aberta ? janela : null;
        switch (p[0])
        {
            // There are ten fields after the type. The wire order puts the proposal limits before
            // the minimum percentage and the proposal days.
            case "C" when p.Length >= 11:
                (taxaPct, diasOferta, maxOfertas, suasOfertas, maxPropostas, suasPropostas, propostaMinimaPct, diasProposta) = (Inteiro(p[1]), Inteiro(p[2]), Inteiro(p[3]), Inteiro(p[4]), Inteiro(p[5]), Inteiro(p[6]), Inteiro(p[7]), Inteiro(p[8]));
                (saldoCash, saldoRmt) = (Longo(p[9]), Longo(p[10]));
                w?.AtualizarSaldos();
                break;
            case "L" when p.Length >= 4 && w != null:
                (w.listaRecebida, w.totalLinhas, w._porPag) = (Inteiro(p[1]), Inteiro(p[2]), Math.Max(1, Inteiro(p[3])));
                w.linhas.Clear();
                break;
            // A row needs the type plus 15 fields. Shorter rows are dropped silently.
            case "R" when p.Length >= 16 && w != null:
                w.linhas.Add(Linha(p));
                break;
            case "F" when w != null:
                w.ConcluirListaRecebida();
                break;
            // The counts are replaced wholesale. Malformed pairs are skipped, and a repeated id
            // keeps the last count.
            case "T" when p.Length >= 2 && w != null:
                w.qtdPorItem.Clear();
                foreach (string[] par in p[1].Split(',', StringSplitOptions.RemoveEmptyEntries).Select(s => s.Split(':')).Where(par => par.Length == 2))
                    w.qtdPorItem[Inteiro(par[0])] = Inteiro(par[1]);
                break;
            // Any p[1] other than "1" goes to vistos. The set is replaced, not merged.
            case "S" when p.Length >= 3:
                HashSet<int> ids = p[1] == "1" ? pendentes : vistos;
                ids.Clear();
                ids.UnionWith(p[2].Split(',', StringSplitOptions.RemoveEmptyEntries).Select(Inteiro));
                break;
            case "OK":
            case "ERRO":
                string msg = p.Length > 1 ? p[1] : "";
                Avisar?.Invoke(msg);
                if (w == null) break;
                w.MostrarMensagem(msg, p[0] == "OK");
                // Only OK clears the selection and the new-order form and reloads. After ERRO the
                // form stays filled so the player can correct it.
                if (p[0] != "OK") break;
                (w.linhaEscolhida, w.pedidoNovo) = (null, false);
                w.RecarregarLista();
                break;
            case "ABRIR":
                Abrir();
                break;
        }
        // Unknown types and too-short messages are still consumed as market messages.
        return true;
    }

    /// <summary>Uma linha R: tipo (O oferta, P pedido, F proposta, H histórico)|id|item|qtd|refino|segundos (validade, ou idade no histórico)|
    /// moeda|carta pedida|preço|taxa|preço da oferta|minha (1)|vendi (1)|o outro jogador|cartas (a,b,c,d).</summary>
    static Oferta Linha(string[] p)
    {
        // Field indexes are one past the documented order because p[0] holds "R". An empty type
        // becomes 'O'.
        Oferta o = new()
        {
            tipo = p[1].Length > 0 ? p[1][0] : 'O', id = Inteiro(p[2]), itemId = Inteiro(p[3]), Amount = Inteiro(p[4]), refino = Inteiro(p[5]),
            Validade = Inteiro(p[6]), Moeda = Inteiro(p[7]), Carta = Inteiro(p[8]), Preco = Longo(p[9]), Imposto = Longo(p[10]),
            PrecoOferta = Longo(p[11]), MinhaOferta = p[12] == "1", MeuComprar = p[13] == "1", Vendedor = p[14],
        };
        string[] c = p[15].Split(',');
        // Only the first four cards are read. Slots the server leaves out keep their default.
        for (int i = 0; i < 4 && i < c.Length; i++) o.cartas[i] = Inteiro(c[i]);
        return o;
    }

    /// <summary>
    /// Anything that is not a plain invariant integer becomes 0, so a bad field never throws.
    /// </summary>
    static int Inteiro(string s) => int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out int n) ? n : 0;
    static long Longo(string s) => long.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out long n) ? n : 0;

    /// <summary>Taxa (%) que o mercado tira de uma venda por oferta ou por pedido: RMT não paga.</summary>
    internal static int AliqOfertaOuPedido(int moeda) => moeda == 2 ? 0 : taxaPct;

    /// <summary>O que sobra de <paramref name="bruto"/> depois da taxa.</summary>
    internal static long Liquido(long bruto, int moeda) => bruto - bruto * AliqOfertaOuPedido(moeda) / 100;

    /// <summary>"Voce recebe: ..." de uma venda de <paramref name="bruto"/>.</summary>
    static string Recebe(long bruto, int moeda) => AliqOfertaOuPedido(moeda) == 0
        ? Lang.F("Voce recebe: {0} (sem taxa)", Preco(bruto, moeda))
        : Lang.F("Voce recebe: {0} (taxa de {1}%)", Preco(Liquido(bruto, moeda), moeda), AliqOfertaOuPedido(moeda));

    /// <summary>Nome da moeda: 0 zeny, 1 cash, 2 RMT.</summary>
    static string NomeMoeda(int moeda) => Lang.T(moeda == 2 ? "RMT" : moeda == 1 ? "Cash" : "Zeny");

    /// <summary>Valor com milhar e o nome da moeda.</summary>
    internal static string Preco(long valor, int moeda) => valor.ToString("N0") + " " + NomeMoeda(moeda);

    static Color CorMoeda(int moeda) => moeda == 2 ? EstiloV3.Verde : moeda == 1 ? corCash : EstiloV3.Marinho;

    /// <summary>Ícone da moeda.</summary>
    static Texture2D TexturaMoeda(int moeda) => moeda == 2 ? ItemDb.Icon(39123, true) : Imagens.Interface(moeda == 1 ? "moeda_cash" : "zeny");

    /// <summary>Ícone da moeda em <paramref name="pai"/>, com a borda direita em <paramref name="direita"/>.</summary>
    static void IconeMoeda(Control pai, int moeda, float direita, float y) => pai.AddChild(new TextureRect
    {
        Texture = TexturaMoeda(moeda), ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize, StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered,
        Position = new(direita - 18f, y), Size = new(18f, 18f), MouseFilter = MouseFilterEnum.Ignore,
    });

    /// <summary>Preço em <paramref name="pai"/>: o valor alinhado à esquerda do ícone da moeda, que fica em <paramref name="direita"/>.</summary>
    static Label LayoutPreco(Control pai, long valor, int moeda, float direita, float y, int tamanho = 16, Color? cor = null, string sinal = "")
    {
        // This centres the icon vertically against the label; with the default size 16 the icon
        // sits at y + 2.
        IconeMoeda(pai, moeda, direita, y + (tamanho - 12) / 2f);
        Label l = MakeLabel(sinal + valor.ToString("N0"), tamanho, true, cor ?? CorMoeda(moeda));
        l.HorizontalAlignment = HorizontalAlignment.Right;
        // The label ends at direita - 24, which leaves 6 px before the 18 px icon at direita - 18.
        l.Position = new(direita - 184f, y);
        l.Size = new(160f, tamanho + 8f);
        // Numbers must not go through the translation lookup.
        l.AutoTranslateMode = AutoTranslateModeEnum.Disabled;
        pai.AddChild(l);
        return l;
    }

    /// <summary>Linha do painel: <paramref name="rotulo"/> e um valor na moeda; devolve quem muda o valor.</summary>
    Action<long> LinhaPreco(string rotulo, int moeda)
    {
        Label r = MakeLabel(rotulo, 12, false, UiTheme.TextDim);
        r.Position = new(12f, alturaDetalhes + 4f);
        r.Size = new(120f, 20f);
        r.ClipText = true;
        r.AutoTranslateMode = AutoTranslateModeEnum.Disabled;
        conteudoDetalhes.AddChild(r);
        // The value starts empty and the returned setter fills it in later. Each row takes 32 px.
        Label v = LayoutPreco(conteudoDetalhes, 0, moeda, 256f, alturaDetalhes);
        v.Text = "";
        alturaDetalhes += 32f;
        return valor => v.Text = valor.ToString("N0");
    }

    /// <summary>Mostra <paramref name="valor"/> na linha de destaque.</summary>
    void MostrarNoDestaque(long valor, int moeda)
    {
        if (rotuloDestaque != null) rotuloDestaque.Text = Preco(valor, moeda);
    }

    /// <summary>Destaque com o total de <paramref name="quantidade"/> a <paramref name="preco"/> na moeda da linha escolhida.</summary>
    void MostrarTotalNoDestaque(int quantidade, int preco) => MostrarNoDestaque((long)quantidade * preco, linhaEscolhida?.Moeda ?? 0);

    /// <summary>Escolhe a linha (a já escolhida, solta) e remonta a lista e o detalhe.</summary>
    void EscolherLinha(Oferta it)
    {
        // Clicking the selected row again unselects it.
        linhaEscolhida = it == linhaEscolhida ? null : it;
        pedidoNovo = false;
        RefreshList();
    }

    /// <summary>
    /// These four read linhaEscolhida.id and need a row to be selected.
    /// </summary>
    void CancelarNoServidor() => Enviar?.Invoke($"cancelar {linhaEscolhida.id}");
    void CancelarPedido() => Enviar?.Invoke($"cancelarpedido {linhaEscolhida.id}");
    void RecusarProposta() => Enviar?.Invoke($"desistir {linhaEscolhida.id}");
    void Recusar() => Enviar?.Invoke($"recusar {linhaEscolhida.id}");

    /// <summary>Título de um painel, no alto de <paramref name="pai"/>.</summary>
    static Label TituloDoPainel(Control pai, string texto, float largura)
    {
        Label l = MakeLabel(texto, 14, true, CorTitulo());
        l.Position = new(12f, 9f);
        l.Size = new(largura - 24f, 22f);
        l.ClipText = true;
        l.AutoTranslateMode = AutoTranslateModeEnum.Disabled;
        pai.AddChild(l);
        return l;
    }

    /// <summary>Botão da janela; a ação principal ganha o destaque com <see cref="DestacarBotao(Button)"/>.</summary>
    static Button CriarBotao(string texto, Action clique, bool principal)
    {
        Button b = UiTheme.Button(texto, clique, principal);
        EstiloV3.Botao(b, false);
        return b;
    }

    /// <summary>Destaque da ação principal: o rosa do v3.</summary>
    static void DestacarBotao(Button b) => EstiloV3.Botao(b, true, 13);

    /// <summary>Ícone da categoria: o primeiro dos seus itens que tiver ícone.</summary>
    static Texture2D IconeDaCategoria(int categoria) => IconesCategoria[categoria].Select(id => ItemDb.Icon(id, true)).FirstOrDefault(t => t != null);

    /// <summary>Marca do mercado, quando falta o banner.</summary>
    static Texture2D LogoDoMercado() => ItemDb.Icon(671, true);

    /// <summary>Nome para a busca de um item sem nome exato na tabela.</summary>
    static string NomeParaBusca(int id) => ItemDb.DisplayName(id);

    // Cores do tema: escuro?, destaque, segundo destaque, título, fundo e borda dos painéis, linha sob o mouse, cartão, escolhido, cabeçalho.
    static bool TemaEscuro() => UiTheme.Escuro;
    static Color CorDestaque() => UiTheme.Orange;
    static Color CorSegundoDestaque() => UiTheme.BordaForte;
    static Color CorTitulo() => UiTheme.TituloLetra;
    static Color CorFundoPainel() => UiTheme.PanelInner;
    static Color CorBordaPainel() => UiTheme.PanelBorder;
    static Color CorSobMouse() => UiTheme.SobreLinha;
    static Color CorCartao() => UiTheme.CampoBg;
    static Color CorEscolhido() => UiTheme.Selecionado;
    static Color CorCabecalho() => UiTheme.SlotBg;
}
