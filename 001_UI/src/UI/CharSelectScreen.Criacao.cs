/*
 * Runs the new-character form of the selection screen. FormCriacao holds the choices, meaning race
 * (through the starting class), sex, hair style and colour, and attribute values bought from a
 * 48-point budget. After every change it calls Atualizar to push them to the preview and the
 * controls. Criar subscribes to GameClient's list and error events and sends the request. The list
 * handler closes the form once the slot appears, and FecharCriacao frees the window and shows
 * again the controls in _controlesExtras.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using EvneVik.Core;
using EvneVik.Data;
using EvneVik.Game;
using EvneVik.Resources;

namespace EvneVik.UI;

/// <summary>Seleção de personagem: a criação, a volta ao login e as peças que faltavam.</summary>
public partial class CharSelectScreen : Control
{
    /// <summary>
    /// No attribute goes above 20, and MudouStat and Zerar keep each one at 1 or more.
    /// </summary>
    private const int PontosDaCriacao = 48, AtributoMaximo = 20;

    private BotaoPerigo _botaoPin;   // botão do PIN (criar/trocar)
    private ulong _ultimoQuadroMs, _ultimoRefrescoMs;    // último quadro e último refresco de um segundo (ms)
    private int _direcaoDosBonecos;           // direção dos bonecos, 0 a 7

    /// <summary>"Voltar": fecha as conexões e volta à tela de login.</summary>
    private void ClosingMainWindow() => GameClient.Instance.ShowLogin();

    /// <summary>Fecha a janela de criação e mostra de novo o que ela escondeu.</summary>
    private void FecharCriacao()
    {
        // The window may already be gone, so validity is checked before freeing it. Both
        // references are nulled either way, so nothing else sees an open form.
        if (_telaCriacao != null && GodotObject.IsInstanceValid(_telaCriacao)) _telaCriacao.QueueFree();
        _telaCriacao = null;
        _janelaCriacao = null;
        foreach (Control co in _controlesExtras) if (GodotObject.IsInstanceValid(co)) co.Visible = true;
        _controlesExtras.Clear();
    }

    /// <summary>Recorte <paramref name="regiao"/> de uma imagem da interface, com os pixels de
    /// <paramref name="transparente"/> apagados.</summary>
    private static Texture2D IconeRecortado(string arquivo, Rect2I regiao, Func<Color, bool> transparente)
    {
        Image img = ResourceCache.GetTexture(LoginScreen.UiDir + arquivo)?.GetImage();
        if (img == null) return null;
        img = img.GetRegion(regiao);
        // Converting to Rgba8 gives the crop an alpha channel, so the cleared pixels below can
        // actually become transparent.
        img.Convert(Image.Format.Rgba8);
        for (int py = 0; py < img.GetHeight(); py++)
            for (int px = 0; px < img.GetWidth(); px++)
                if (transparente(img.GetPixel(px, py))) img.SetPixel(px, py, new Color(1f, 1f, 1f, 0f));
        return ImageTexture.CreateFromImage(img);
    }

    /// <summary>Custo do próximo ponto num atributo que está em <paramref name="valor"/>.</summary>
    private static int CustoDoPonto(int valor) => 2 + (valor - 1) / 10;

    /// <summary>Rótulo clicável sob um boneco.</summary>
    private sealed partial class RotuloClicavel : Label
    {
        public Action AoClicar;

        /// <summary>
        /// Godot labels ignore the mouse by default; without Stop, _GuiInput would never receive
        /// the click.
        /// </summary>
        public override void _Ready() => MouseFilter = MouseFilterEnum.Stop;

        public override void _GuiInput(InputEvent e)
        {
            // Only a left-button press reacts, and only when a handler is set. AcceptEvent keeps
            // the click from reaching controls behind the label.
            if (e is InputEventMouseButton { Pressed: true, ButtonIndex: MouseButton.Left } && AoClicar != null) { AoClicar(); AcceptEvent(); }
        }
    }

    private sealed partial class TituloDourado : Control
    {
        public string Texto = "";
    }

    private sealed partial class PaginacaoControl : Control
    {
        public int Paginas = 1;
    }

    /// <summary>O formulário da criação aberta: as escolhas, os controles que as mostram e o pedido ao servidor.</summary>
    private sealed class FormCriacao
    {
        public int Slot, Cabelo, CorCabelo, Genero, Classe, SelecaoHexagono, SelecaoPainel;
        public int[] Valores;
        public CharSelectScreen Tela;
        public CharInfo Personagem;
        public BotaoV3 AbaHumano, AbaDoram, AbaHomem, AbaMulher;
        public SpritePreview Preview;
        public List<BotaoPagina> Cores;
        public Label ContadorCabelo, Contador, Aviso;
        public RadarV3 Hexagono;
        public PainelStatsLayer Painel;
        public LineEdit Nome;
        public BotaoRotulo BotaoCriar;
        public StatusLine Status;
        private string _criando;

        private bool Doram => CustomJobs.Iniciais[Classe].Id == CustomJobs.Doram;
        /// <summary>
        /// 48 minus the accumulated cost of all current values. MudouStat never spends past it, so
        /// it stays at 0 or above.
        /// </summary>
        private int Restam => PontosDaCriacao - Valores.Sum(CustoAcum);
        private int Custo(int i) => CustoDoPonto(Valores[i]);
        private string NomeLimpo => Nome.Text.Trim();

        public void EscolherHumano() => Raca(false);
        public void EscolherDoram() => Raca(true);
        public void EscolherMasculino() { Genero = 1; Atualizar(); }
        public void EscolherFeminino() { Genero = 0; Atualizar(); }
        public void CabeloAnterior() => TrocarCabelo(-1);
        public void ProximoCabelo() => TrocarCabelo(1);
        public void EscolherCor(int indice) { CorCabelo = indice; Atualizar(); }
        public void Zerar() { Array.Fill(Valores, 1); Atualizar(); }
        public void NomeMudou(string _) => Atualizar();
        public void NomeConfirmado(string _) => Criar();

        private void Raca(bool doram)
        {
            // Picks the first starting class whose Doram-ness matches the race, and Max turns a -1
            // from FindIndex into 0. Classe must change first so that MaxCabelo reflects the new
            // race. For example, hair 25 becomes 10 when switching to Doram.
            Classe = Math.Max(0, Array.FindIndex(CustomJobs.Iniciais, c => (c.Id == CustomJobs.Doram) == doram));
            Cabelo = Math.Min(Cabelo, MaxCabelo);
            Atualizar();
        }

        private int MaxCabelo => Doram ? 10 : 32;

        private void TrocarCabelo(int passo)
        {
            // Wraps within 1..MaxCabelo. With 32 styles, style 1 plus step -1 gives
            // (1-1-1+32)%32+1 = 32, and style 32 plus step +1 gives 1.
            Cabelo = (Cabelo - 1 + passo + MaxCabelo) % MaxCabelo + 1;
            Atualizar();
        }

        /// <summary>Clique no hexágono ou nos +/−: sobe um ponto se há pontos para ele, desce até 1.</summary>
        public void MudouStat(int stat, int delta)
        {
            // Adds a point only below 20 and when the remaining budget covers it. CustoDoPonto
            // charges 2 to raise values 1–10 and 3 to raise 11–19, so going from 10 to 11 costs 2
            // and from 11 to 12 costs 3.
            if (delta > 0 && Valores[stat] < AtributoMaximo && Restam >= Custo(stat)) Valores[stat]++;
            else if (delta < 0 && Valores[stat] > 1) Valores[stat]--;
            Atualizar();
        }

        public void Criar()
        {
            string nome = NomeLimpo;
            // Only the trimmed length is checked here.
            if (nome.Length < 4) { Status.SetError(Lang.T("O nome precisa ter de 4 a 23 letras.")); return; }
            // _criando stays set after the first attempt, so retries after an error don't attach
            // the handlers twice.
            if (_criando == null)
            {
                GameClient.Instance.CharListChanged += AoMudarLista;
                GameClient.Instance.CharError += AoErro;
            }
            _criando = nome;
            GuardarPontos(nome, Valores);
            Status.SetBusy(Lang.T("Criando o personagem..."));
            BotaoCriar.Desligado = true;
            GameClient.Instance.CreateChar(nome, Slot, CorCabelo, Cabelo, Genero, CustomJobs.Iniciais[Classe].Id, Valores);
        }

        private bool Soltar()
        {
            // The handlers stay attached while Status is alive. After it is freed, the next event
            // detaches both, and callers return without touching freed controls.
            if (GodotObject.IsInstanceValid(Status)) return false;
            GameClient.Instance.CharListChanged -= AoMudarLista;
            GameClient.Instance.CharError -= AoErro;
            return true;
        }

        private void AoMudarLista()
        {
            // A list that doesn't yet hold this slot leaves the form open and waiting.
            if (Soltar() || !Session.Characters.ContainsKey(Slot)) return;
            Tela.FecharCriacao();
            Tela.MostrarVaga(Slot);
        }

        private void AoErro(string erro)
        {
            if (Soltar()) return;
            Status.SetError(erro);
            // Re-enabling the button lets the player change the name and try Criar again.
            BotaoCriar.Desligado = false;
        }

        /// <summary>Passa as escolhas para o boneco e para todos os controles.</summary>
        public void Atualizar()
        {
            Personagem.Job = CustomJobs.Iniciais[Classe].Id;
            Personagem.Hair = Cabelo;
            Personagem.HairColor = CorCabelo;
            Personagem.Sex = Genero;
            Preview.Trocar(Personagem);
            foreach (var (aba, ligada) in new[] { (AbaHumano, !Doram), (AbaDoram, Doram), (AbaHomem, Genero == 1), (AbaMulher, Genero == 0) })
            {
                aba.Ligado = ligada;
                aba.QueueRedraw();
            }
            foreach (BotaoPagina cor in Cores)
            {
                cor.Escolhido = cor.Numero == CorCabelo;
                cor.QueueRedraw();
            }
            ContadorCabelo.Text = Lang.F("Cabelo {0} de {1}", Cabelo, MaxCabelo);
            int letras = NomeLimpo.Length;
            Contador.Text = $"{Nome.Text.Length}/23";
            Aviso.Text = letras is > 0 and < 4 ? Lang.T("Minimo de 4 letras") : "";
            // Hexagon and panel share the same array and cost delegate, so they read the live
            // values rather than a copy.
            Hexagono.Valores = Painel.Valores = Valores;
            Hexagono.Restam = Painel.Restam = Restam;
            Hexagono.Custo = Painel.Custo = Custo;
            Hexagono.AtualizarChips();
            Hexagono.QueueRedraw();
            Painel.Atualizar();
            BotaoCriar.Desligado = letras < 4;
        }
    }
}
