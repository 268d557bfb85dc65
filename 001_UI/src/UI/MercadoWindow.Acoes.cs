using System;
using Godot;
using EvneVik.Core;
using EvneVik.Data;
using EvneVik.Game;

namespace EvneVik.UI;

/// <summary>Mercado: as ações do painel de detalhes (comprar, propor, aceitar, vender a um pedido, anunciar, pedir) e o seletor de moeda.</summary>
public partial class MercadoWindow : ThemedWindow
{
    /// <summary>Compra da oferta escolhida.</summary>
    private sealed class Comprador
    {
        public MercadoWindow Este;
        public int quantidade;
        public Action<long> total;
        public void MudouQuantidade(double v)
        {
            // The cast truncates, so 2.9 becomes 2.
            quantidade = (int)v;
            // Example: Preco 150 and quantidade 3 report 450.
            total?.Invoke(Este.linhaEscolhida.Preco * quantidade);
        }
        /// <summary>
        /// Reads linhaEscolhida when clicked, so the command targets whatever line is selected at
        /// that moment.
        /// </summary>
        public void Comprar() => Enviar?.Invoke($"comprar {Este.linhaEscolhida.id} {quantidade}");
    }

    /// <summary>Proposta de preço para a oferta escolhida.</summary>
    private sealed class Negociar
    {
        public MercadoWindow Este;
        /// <summary>total: o menor valor aceito; piso: o valor de partida; proposta: o digitado.</summary>
        public long total, piso, proposta;
        public Label total0;
        /// <summary>
        /// Starts at 1 so the proposal total is not zero before the quantity spinner first changes.
        /// </summary>
        int quantidade = 1;
        /// <summary>O digitado, ou o de partida enquanto o digitado fica abaixo do aceito.</summary>
        long Valor => proposta >= total ? proposta : piso;
        public void MudouQuantidade(double v) { quantidade = (int)v; Atualizar(); }
        public void MudouProposta(double v) { proposta = (long)v; Atualizar(); }
        public void Atualizar()
        {
            if (total0 != null) total0.Text = Lang.F("Total da proposta: {0}", Preco(Valor * quantidade, Este.linhaEscolhida.Moeda));
        }
        public void Enviar() => MercadoWindow.Enviar?.Invoke($"proposta {Este.linhaEscolhida.id} {quantidade} {Valor}");
    }

    /// <summary>Aceite da proposta escolhida; <see cref="qTotal"/> é o valor dela.</summary>
    private sealed class Taxa
    {
        public MercadoWindow Este;
        public long qTotal;
        public void Aceitar() => Enviar?.Invoke($"aceitar {Este.linhaEscolhida.id}");
    }

    /// <summary>Venda de um item da mochila para o pedido escolhido.</summary>
    private sealed class Entregar
    {
        public MercadoWindow Este;
        public InvItem item;
        public int quantidade;
        public Label aviso;
        public void MudouQuantidade(double v) { quantidade = (int)v; Atualizar(); }
        public void Atualizar()
        {
            // If the label isn't assigned yet, only quantidade changes.
            if (aviso != null) aviso.Text = Recebe(Este.linhaEscolhida.Preco * quantidade, Este.linhaEscolhida.Moeda);
        }
        public void Vender() => Enviar?.Invoke($"vender {Este.linhaEscolhida.id} {item.Index} {quantidade}");
    }

    /// <summary>Anúncio do item da mochila escolhido.</summary>
    private sealed class Vender
    {
        public MercadoWindow Este;
        public int quantidade, moeda;
        public long preco;
        public Label aviso;
        public void MudouQuantidade(double v) { quantidade = (int)v; Atualizar(); }
        public void MudouMoeda(int m) { moeda = m; Atualizar(); }
        public void MudouPreco(double v) { preco = (long)v; Atualizar(); }
        public void Atualizar()
        {
            if (aviso != null) aviso.Text = Recebe(preco * quantidade, moeda);
        }
        public void Anunciar() => Enviar?.Invoke($"anunciar {Este.linhaEscolhida.id} {quantidade} {moeda} {preco}");
    }

    /// <summary>Formulário de um pedido novo: max é o item achado (0 nenhum), qtd a moeda, proposta o preço por unidade.</summary>
    private sealed class NovoPedido
    {
        public MercadoWindow este;
        public Label onde, carta0, proposta0;
        public LineEdit cartaCampo;
        public int max, quantidade, qtd, refino, carta;
        public long proposta;
        public void MudouItem(string t)
        {
            max = BuscarItem(t);
            // Blank or whitespace text clears the label instead of showing the not-found message.
            onde.Text = max != 0 ? ItemDb.DisplayName(max) : t.Trim() == "" ? "" : Lang.T("Item nao encontrado");
            Atualizar();
        }
        public void MudouCarta(string t)
        {
            carta = BuscarCarta(t);
            carta0.Text = carta != 0 ? ItemDb.DisplayName(carta) : t.Trim() == "" ? "" : Lang.T("Carta nao encontrada");
        }
        public void MudouQuantidade(double v) { quantidade = (int)v; Atualizar(); }
        /// <summary>
        /// Doesn't refresh because the reserved amount doesn't depend on refino.
        /// </summary>
        public void MudouRefino(double v) => refino = (int)v;
        public void MudouMoeda(int m) { qtd = m; Atualizar(); }
        public void MudouPreco(double v) { proposta = (long)v; Atualizar(); }
        public void Atualizar()
        {
            // Example: proposta 200 and quantidade 5 reserve 1000 in currency qtd.
            if (proposta0 != null) proposta0.Text = Lang.F("Fica reservado: {0}", Preco(proposta * quantidade, qtd));
        }
        public void Criar()
        {
            // max 0 means no item matched, so nothing is sent and a message is shown instead.
            if (max == 0) { este.MostrarMensagem(Lang.T("Escolha o item do pedido."), false); return; }
            Enviar?.Invoke($"pedido {max} {quantidade} {refino} {carta} {qtd} {proposta}");
        }
        public void Voltar()
        {
            // Cleared first so the rebuild happens with the new-request form closed.
            este.pedidoNovo = false;
            este.BuildDetails();
        }
    }

    /// <summary>Os botões de moeda de um <see cref="Seletor"/>.</summary>
    private sealed class GrupoMoeda
    {
        public Action<int> aoTrocar;
        public Button[] botoes;
    }

    /// <summary>Botão <see cref="moeda"/> de um <see cref="GrupoMoeda"/>.</summary>
    private sealed class CMoeda
    {
        public GrupoMoeda grupo;
        public int moeda;
        /// <summary>Marca este botão, solta os outros e avisa a moeda escolhida.</summary>
        public void Marcar()
        {
            // Uses SetPressedNoSignal so unpressing the other buttons fires no toggled signal and
            // Marcar is not re-entered; the button whose index in botoes equals moeda stays
            // pressed, so moeda must be that index.
            for (int k = 0; k < grupo.botoes.Length; k++) grupo.botoes[k].SetPressedNoSignal(k == moeda);
            grupo.aoTrocar?.Invoke(moeda);
        }
    }
}
