/*
 * Builds the character selection window and the character-creation overlay on one Godot Control,
 * and keeps a small per-name store of six creation stat values on disk. The selection window shows
 * three slot cards per page; MostrarVaga maps a slot index onto the page, the cards, the name box
 * and the footer buttons, and RefrescarSelecao picks the slot to start from. AbrirCriacao hides
 * the selection window, covers the screen with a full-rect Control and builds the creation form,
 * wiring each widget to a FormCriacao that holds the player's choices. Centralizar rescales
 * whichever of the two windows currently exist to fit the viewport. The stored stats travel as a
 * chat command: ComandoDosPontos builds it, ComecarEnvioDosPontos arms it under a new token,
 * PontosParaEnviar hands it out while that token is current, and MensagemPontos reads the server's
 * replies to stop sending or to forget the stored values.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using EvneVik.Core;
using EvneVik.Data;
using EvneVik.Game;
using Idioma = EvneVik.Core.Lang;

namespace EvneVik.UI;

/// <summary>
/// Seleção de personagem no estilo "V3": mesmo shell (painel arredondado,
/// moldura de ouro, banners vermelho/azul) que o login e a criação.
/// Três vagas por página; a criação abre por cima, na mesma tela.
/// A escala se recalcula pelo tamanho atual da janela, clampada de 0,5 a 1,45.
/// </summary>
public partial class CharSelectScreen : Control
{
    // ==================== SELEÇÃO ====================

    private const float BaseW = 760f;
    /// <summary>
    /// Unscaled height of the selection window; with the 760 width above it is the base size that
    /// Centralizar scales to the viewport.
    /// </summary>
    private const float BaseH = 490f;
    /// <summary>
    /// Unscaled size of the creation window, used both when building it and by Centralizar.
    /// </summary>
    private const float CriarBaseW = 760f;
    private const float CriarBaseH = 490f;
    private const int SlotPitch = 48;
    private const int FooterInset = 20;

    private CabecalhoJanela _telaSelecao;
    private GradeStatus _caixaDeNome;
    private PaginacaoControl _paginador;
    private BotaoRotulo _botaoEntrar;
    private BotaoRotulo _botaoApagar;

    /// <summary>
    /// Zero-based page shown by the selection cards; MostrarVaga sets it to the selected slot
    /// divided by 3, and the card click handlers read it when they fire.
    /// </summary>
    private int _paginaVisivel;

    /// <summary>Pontos da criação por nome de personagem em
    /// user://pontos_criacao.txt: tem que sobreviver ao fechar o jogo.</summary>
    private const string ArquivoPontos = "user://pontos_criacao.txt";
    /// <summary>
    /// Loaded lazily by PontosLocais; keys compare case-insensitively, and entries read from the
    /// file hold exactly six integers.
    /// </summary>
    private static System.Collections.Generic.Dictionary<string, int[]> _pontos;

    public const double PontosIntervalo = 3.0;
    /// <summary>
    /// Command still to be sent, or null when nothing is pending; cleared by MensagemPontos, by
    /// DeixarDeInsistir and after 200 hand-outs.
    /// </summary>
    private static string _pontosPendentes;
    /// <summary>
    /// Name whose stored values DeixarDeInsistir forgets once the server answers.
    /// </summary>
    private static string _nomePontos;
    /// <summary>
    /// Counts hand-outs for the current token; reset to 0 whenever a new send starts.
    /// </summary>
    private static int _pontosEnvios;
    /// <summary>
    /// Token of the current send, incremented on each start so a caller holding an older token gets
    /// null.
    /// </summary>
    private static int _pontosVez;

    private const float StepPorPagina = 24f;
    private const float CaixaNomeH = 46f;

    private CabecalhoJanela _janelaCriacao;
    private static Texture2D _imgHuman;
    private static Texture2D _imgDoram;
    private static Texture2D _imgMale;
    private static Texture2D _imgFemale;
    private static Texture2D _imgBadge;
    private static Texture2D _imgPainelPreview;
    private static Texture2D _imgPainelNome;
    private static Font _fonte;
    private const int MargemPadrao = 28;
    private BoxContainer _caixaLista;
    private ScrollContainer _rolagem;
    private SpritePreview _preview;
    private CharRow _lista;
    private CabecalhoJanela _cabecalho;
    private StatusLine _selecaoStatus;
    private PainelBarras _detalhe;
    private SetaNav _botaoAnterior;
    private SetaNav _botaoProximo;
    private CabecalhoJanela _janelaV3;
    private int _indiceLista;
    private Control _telaCriacao;
    private Control _painelExtra;
    private Control _sobreposicao;
    private const float LayoutLargoW = 1100f;
    private const float LayoutLargoH = 780f;
    private const float LayoutTopo = 96f;
    private const float LayoutPainelW = 590f;
    private const float LayoutPainelH = 330f;
    private const float LayoutPainelAltoH = 350f;
    private const float LayoutEspaco = 24f;
    private const float LayoutListaW = 300f;
    private const float LayoutListaH = 520f;
    private const float LayoutDetalheX = 664f;
    private const float LayoutBotaoW = 92f;
    private const float LayoutBotaoH = 96f;
    private const float LayoutRodapeH = 60f;
    private const float LayoutDetalheH = 520f;

    public static bool TestOpenCreate;
    public static int[] TestCreateLook;
    public static int TestCreateClasse;
    public static bool TestTrocar;
    public static bool TestSemAdiantar;

    private ulong _ultimoCliqueMs;
    private ulong _ultimaTeclaMs;
    private Tween _animacao;
    private SpritePreview _previewDetalhe;
    private Label _rotuloDetalhe;
    private CharInfo _personagemDetalhe;
    private Button _botaoDetalhe;

    /// <summary>
    /// Usable slots: the session's MaxSlots held between 3 and 15.
    /// </summary>
    private int Slots => Math.Clamp(Session.MaxSlots, 3, 15);
    /// <summary>
    /// Pages of three, rounded up: 7 slots give (7 + 2) / 3 = 3 pages, the last of which has only
    /// one real slot.
    /// </summary>
    private int Paginas => (Slots + 2) / 3;

    private static Dictionary<string, int[]> PontosLocais
    {
        get
        {
            if (_pontos != null) return _pontos;
            // Assigned before the file is read, so a read error still leaves a cached, possibly
            // partial, dictionary and the file is not read again.
            _pontos = new Dictionary<string, int[]>(StringComparer.OrdinalIgnoreCase);
            try
            {
                string arq = ProjectSettings.GlobalizePath(ArquivoPontos);
                if (System.IO.File.Exists(arq))
                    foreach (string linha in System.IO.File.ReadAllLines(arq, System.Text.Encoding.UTF8))
                    {
                        // Splits at the last '=' so a name containing '=' keeps its earlier ones;
                        // an index of 0 or -1 (empty name or no '=') skips the line.
                        int igual = linha.LastIndexOf('=');
                        if (igual <= 0) continue;
                        string[] partes = linha[(igual + 1)..].Split(',');
                        // Only lines with exactly six integer fields are kept; "abc=3,1,1,1,1,1"
                        // maps abc to [3,1,1,1,1,1], and a later line for the same name replaces
                        // an earlier one.
                        if (partes.Length == 6 && partes.All(p => int.TryParse(p.Trim(), out _)))
                            _pontos[linha[..igual]] = Array.ConvertAll(partes, int.Parse);
                    }
            }
            catch (Exception erro) { Log.Info("[pontos] nao leu o arquivo: " + erro.Message); }
            return _pontos;
        }
    }

    /// <summary>
    /// Rewrites the whole file from the dictionary, one name=v1,...,v6 line per entry, as UTF-8
    /// without a byte-order mark; a failure is only logged, so memory and disk can then differ.
    /// </summary>
    private static void GravarPontos()
    {
        try
        {
            var linhas = PontosLocais.Select(kv => kv.Key + "=" + string.Join(",", kv.Value));
            System.IO.File.WriteAllLines(
                ProjectSettings.GlobalizePath(ArquivoPontos), linhas,
                new System.Text.UTF8Encoding(false));
        }
        catch (Exception erro) { Log.Info("[pontos] nao gravou o arquivo: " + erro.Message); }
    }

    private static void GuardarPontos(string nome, int[] valores)
    {
        // Stores a copy so later changes to the caller's array do not alter what is saved; the
        // file is rewritten on every call.
        PontosLocais[nome] = (int[])valores.Clone();
        GravarPontos();
    }

    public static string ComandoDosPontos(string nome)
    {
        // An empty or unknown name yields null; the log lists the stored names only when some
        // exist.
        if (string.IsNullOrEmpty(nome) || !PontosLocais.TryGetValue(nome, out var valores))
        {
            if (PontosLocais.Count > 0)
                Log.Info($"[pontos] nada para '{nome}' (guardados: {string.Join(", ", PontosLocais.Keys)})");
            return null;
        }
        Log.Info($"[pontos] {nome}: {string.Join(" ", valores)} (manda ao entrar)");
        // Example: stored [5,1,1,3,1,1] gives "@pontosiniciais 5 1 1 3 1 1".
        return "@pontosiniciais " + string.Join(" ", valores);
    }

    /// <summary>
    /// Parses a comma list such as "2,1,1,1,1,1"; int.Parse throws on a non-number, and the count
    /// of values is not checked here.
    /// </summary>
    public static void PontosDeTeste(string nome, string valores)
        => GuardarPontos(nome, Array.ConvertAll(valores.Split(','), int.Parse));

    /// <summary>
    /// Arms a new send: replaces any pending command, resets the counter and returns a fresh token
    /// that callers pass to PontosParaEnviar.
    /// </summary>
    public static int ComecarEnvioDosPontos(string nome, string comando)
    {
        _nomePontos = nome;
        _pontosPendentes = comando;
        _pontosEnvios = 0;
        return ++_pontosVez;
    }

    public static string PontosParaEnviar(int vez)
    {
        // Null when nothing is pending or the token is stale, so a loop from an older send stops
        // receiving the command.
        if (_pontosPendentes == null || vez != _pontosVez) return null;
        // Calls 1 to 200 return the command; the 201st clears it and returns null, and later calls
        // then fail the check above.
        if (++_pontosEnvios > 200) { _pontosPendentes = null; return null; }
        return _pontosPendentes;
    }

    private static void DeixarDeInsistir()
    {
        // Forgets the stored values of the name being sent, and saves the file only if an entry
        // was actually removed.
        if (_nomePontos != null && PontosLocais.Remove(_nomePontos)) GravarPontos();
        _pontosPendentes = null;
        _nomePontos = null;
    }

    public static bool MensagemPontos(string texto)
    {
        if (texto == null) return false;
        // The command echoed back as chat text is taken to mean the server does not know it:
        // sending stops, but the stored values stay.
        if (EhFalaDosPontos(texto))
        {
            if (_pontosPendentes != null)
                Log.Info("[pontos] o servidor nao conhece o comando; parou de mandar");
            _pontosPendentes = null;
            return true;
        }
        // Text without the <PTS> prefix is left for other handlers.
        if (!texto.StartsWith("<PTS>")) return false;
        Log.Info("[pontos] servidor respondeu " + texto);
        // Any <PTS> reply except one starting with <PTS>2 ends the send and deletes the stored
        // values; a <PTS>2 reply leaves both in place, so sending continues.
        if (!texto.StartsWith("<PTS>2")) DeixarDeInsistir();
        return true;
    }

    public static bool EhFalaDosPontos(string texto)
        => texto != null && texto.Contains(" : @pontosiniciais");

    /// <summary>
    /// Total cost to raise a stat from 1 to valor: step n costs 2 + (n - 1) / 10 in integer
    /// division. valor 5 gives 4 × 2 = 8; valor 12 gives ten steps of 2 plus one of 3 = 23; valor 1
    /// or less gives 0.
    /// </summary>
    private static int CustoAcum(int valor)
    {
        int custo = 0;
        for (int n = 1; n < valor; n++) custo += 2 + (n - 1) / 10;
        return custo;
    }

    /// <summary>No tema escuro troca a cor pela da paleta escura, quando houver.</summary>
    private static Color Cor(string hex)
        => new Color(UiTheme.Escuro && CoresEscuras.TryGetValue(hex, out var escuro) ? escuro : hex);

    /// <summary>
    /// Each color is recomputed on every read, so a theme change shows on the next access.
    /// </summary>
    private static Color CorDestaque => Cor("3d62c4");
    private static Color CorBorda => Cor("b9c3da");
    private static Color CorTexto => Cor("26314f");
    private static Color CorRotulo => Cor("33427a");
    private static Color CorSecundaria => Cor("5b6789");
    private static Color CorFundoClaro => Cor("c9d3ea");
    private static Color CorFundo => Cor("e8edf7");
    private static Color CorAlerta => Cor("9a2f2f");
    private static Color CorSucesso => Cor("3bb46a");

    private void MontarSelecaoHeranca()
    {
        _telaSelecao = new CabecalhoJanela
        {
            Titulo = Idioma.T("Selecionar Personagem"),
            Size = new Vector2(BaseW, BaseH),
            Grande1 = Idioma.T("Escolha"),
            Pequeno = Idioma.T("seu"),
            Grande2 = Idioma.T("Personagem"),
            AoFechar = () => ClosingMainWindow(),
        };
        AddChild(_telaSelecao);
        // Three cards at x 70, 286 and 502; the current page decides which absolute slots they
        // stand for.
        for (int slot = 0; slot < 3; slot++)
        {
            // Copy of the loop variable so each closure keeps its own card index.
            int s = slot;
            var bloco = new CartaoChar
            {
                Position = new Vector2(70 + slot * 216, 46f),
                Size = new Vector2(186f, 196f),
            };
            // The absolute slot is computed at click time from the current page, so changing page
            // needs no rewiring.
            bloco.ClicaSimples = () => MostrarVaga(_paginaVisivel * 3 + s);
            // Double click selects the slot and then runs the same action as the Entrar button.
            bloco.ClicaDuplo = () => { MostrarVaga(_paginaVisivel * 3 + s); AcaoSelecionado(); };
            _telaSelecao.AddChild(bloco);
            _quadros[s] = bloco;
        }
        _paginador = new PaginacaoControl
        {
            Position = new Vector2(0f, 254f),
            Size = new Vector2(760f, 24f),
        };
        _paginador.MudarPara = IrParaPagina;
        _telaSelecao.AddChild(_paginador);
        _caixaDeNome = new GradeStatus
        {
            Position = new Vector2(22f, 290f),
            Size = new Vector2(424f, 144f),
            MouseFilter = MouseFilterEnum.Ignore,
        };
        _telaSelecao.AddChild(_caixaDeNome);
        // Footer row y; the status line and the three buttons are placed from it.
        float ry = 444;
        _selecaoStatus = new StatusLine { Claro = !UiTheme.Escuro, Position = new Vector2(8, ry + 11), Size = new Vector2(330, 24) };
        _telaSelecao.AddChild(_selecaoStatus);
        _botaoEntrar = new BotaoRotulo
        {
            Texto = Idioma.T("Entrar"),
            Principal = true,
            Apertou = AcaoSelecionado,
        };
        // Footer buttons run right to left: Entrar at x 642, Voltar at 550, Apagar at 458.
        FixarRodape(_botaoEntrar, new Rect2(642, ry + 8, 104, 30));
        _telaSelecao.AddChild(_botaoEntrar);
        var botaoVoltar = new BotaoRotulo
        {
            Texto = Idioma.T("Voltar"),
            Apertou = () => ClosingMainWindow(),
        };
        FixarRodape(botaoVoltar, new Rect2(550, ry + 9, 84, 28));
        _telaSelecao.AddChild(botaoVoltar);
        _botaoApagar = new BotaoRotulo
        {
            Texto = Idioma.T("Apagar"),
            Perigo = true,
            Apertou = PedirExclusao,
        };
        FixarRodape(_botaoApagar, new Rect2(458, ry + 9, 84, 28));
        _telaSelecao.AddChild(_botaoApagar);
        _selecaoStatus.SetInfo(Idioma.T("Duplo clique entra  ·  setas trocam a vaga"));
    }

    private static void FixarRodape(Control botao, Rect2 rect)
    {
        botao.Position = rect.Position;
        botao.Size = rect.Size;
        // The minimum size is pinned to the rect as well, so the control keeps at least this size.
        botao.CustomMinimumSize = rect.Size;
    }

    private void RefrescarSelecao()
    {
        // Falls back when the current selection is out of range or empty: first the slot
        // remembered for the account, then the lowest occupied slot, else 0. With characters in
        // slots 4 and 7 and an empty remembered slot 2, slot 4 is chosen.
        if (_selected < 0 || _selected >= Slots || !Session.Characters.ContainsKey(_selected))
        {
            _selected = ClientConfig.VagaLembrada(Session.AccountId);
            if (!Session.Characters.ContainsKey(_selected))
                _selected = Session.Characters.Count > 0 ? Session.Characters.Keys.Min() : 0;
        }
        MostrarVaga(_selected, true);
    }

    private void MostrarVaga(int vaga, bool inicial = false)
    {
        // Nothing to update before the selection window is built.
        if (_telaSelecao == null) return;
        // The clamp also covers a remembered slot or key beyond the current slot count.
        vaga = Math.Clamp(vaga, 0, Slots - 1);
        _selected = vaga;
        // Example: slot 7 sets page 2, whose cards show slots 6, 7 and 8.
        _paginaVisivel = vaga / 3;
        for (int slot = 0; slot < 3; slot++)
        {
            int i = _paginaVisivel * 3 + slot;
            Session.Characters.TryGetValue(i, out var ch);
            // Each card gets its character or null, its absolute slot, whether that slot exists
            // (false past Slots on the last page) and whether it is selected.
            _quadros[slot].Mostra(ch, i, i < Slots, i == vaga);
        }
        _paginador.Pagina = _paginaVisivel;
        _paginador.Paginas = Paginas;
        _paginador.QueueRedraw();
        Session.Characters.TryGetValue(vaga, out var sel);
        _caixaDeNome.Char = sel;
        _caixaDeNome.QueueRedraw();
        // An empty slot turns the main button into Criar; a slot marked for deletion disables it
        // and relabels Apagar.
        _botaoEntrar.Texto = sel != null ? Idioma.T("Entrar") : Idioma.T("Criar");
        _botaoEntrar.Desligado = sel is { MarcadoParaApagar: true };
        _botaoApagar.Desligado = sel == null;
        _botaoApagar.Texto = sel is { MarcadoParaApagar: true }
            ? Idioma.T("Exclusao") : Idioma.T("Apagar");
        _botaoEntrar.QueueRedraw();
        _botaoApagar.QueueRedraw();
    }

    private void Centralizar()
    {
        Vector2 vp = GetViewportRect().Size;
        var telas = new (Control Tela, float LarguraBase, float AlturaBase)[]
        {
            (_telaSelecao, BaseW, BaseH),
            (_janelaCriacao, CriarBaseW, CriarBaseH),
        };
        foreach (var (tela, lw, lh) in telas)
        {
            // Windows not yet built or already freed are skipped.
            if (tela == null || !GodotObject.IsInstanceValid(tela)) continue;
            // Scale fits the window inside the viewport less 30 of width and 70 of height, held
            // between 0.5 and 1.45; at 1280×720 it is min(1250/760, 650/490) = min(1.645, 1.327) =
            // 1.327.
            float esc = Mathf.Clamp(Mathf.Min((vp.X - 30f) / lw, (vp.Y - 70f) / lh), 0.5f, 1.45f);
            tela.Scale = new Vector2(esc, esc);
            // Centered horizontally; vertically centered within the height less 30, but never
            // above y 8. At 1280×720 this places the window at about (136, 20).
            tela.Position = new Vector2((vp.X - lw * esc) / 2f,
                Mathf.Max(8f, (vp.Y - 30f - lh * esc) / 2f));
        }
    }

    private void AbrirCriacao(int slot)
    {
        var form = new FormCriacao { Slot = slot, Tela = this };
        // A negative slot stops here with the no-free-slots message, before the selection window
        // is hidden or anything is built.
        if (form.Slot < 0) { _selecaoStatus.SetError(Idioma.T("Nao ha vagas livres.")); return; }
        FecharCriacao();
        // _controlesExtras is refilled with the selection window when it was visible, and that
        // window is then hidden.
        _controlesExtras.Clear();
        if (_telaSelecao != null && _telaSelecao.Visible)
        {
            _controlesExtras.Add(_telaSelecao);
            _telaSelecao.Visible = false;
        }
        // Full-rect layer that stops mouse input, so clicks outside the creation window end at
        // this layer.
        var telaCriacao = new Control { MouseFilter = MouseFilterEnum.Stop };
        telaCriacao.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        AddChild(telaCriacao);
        _telaCriacao = telaCriacao;
        var janela = new CabecalhoJanela
        {
            Titulo = Idioma.T("Criar Personagem"),
            Size = new Vector2(CriarBaseW, CriarBaseH),
            Grande1 = Idioma.T("Crie"),
            Pequeno = Idioma.T("seu"),
            Grande2 = Idioma.T("Personagem"),
            AoFechar = FecharCriacao,
        };
        telaCriacao.AddChild(janela);
        _janelaCriacao = janela;
        // Runs after _janelaCriacao is set, so the new window is scaled and placed as well.
        Centralizar();
        // The test look overrides the hair and its color; without it, hair 1 and color 0.
        form.Cabelo = TestCreateLook?[0] ?? 1;
        form.CorCabelo = TestCreateLook?[1] ?? 0;
        // Any nonzero session sex maps to 1.
        form.Genero = Session.Sex != 0 ? 1 : 0;
        // The test class index wraps into CustomJobs.Iniciais; with four entries, 5 gives 1.
        form.Classe = TestCreateClasse % CustomJobs.Iniciais.Length;
        // Six stats start at 1, the same count that a stored entry holds.
        form.Valores = new[] { 1, 1, 1, 1, 1, 1 };
        // The preview character uses the first tuple item of the chosen starting class as its job.
        form.Personagem = new CharInfo
        {
            Job = CustomJobs.Iniciais[form.Classe].Item1,
            Hair = form.Cabelo,
            HairColor = form.CorCabelo,
            Sex = form.Genero,
        };
        // The form's widget references are cleared before building, and -1 marks no hexagon or
        // panel selection.
        form.AbaHumano = null; form.AbaDoram = null; form.AbaHomem = null; form.AbaMulher = null;
        form.Preview = null;
        form.Cores = new List<BotaoPagina>();
        form.ContadorCabelo = form.Contador = form.Aviso = null;
        form.Hexagono = null; form.Painel = null; form.Nome = null; form.BotaoCriar = null;
        form.SelecaoHexagono = -1;
        form.SelecaoPainel = -1;

        // Vertical offset added to every creation control below the header.
        float faixa = 24f;
        form.AbaHumano = new BotaoV3
        {
            Texto = Idioma.T("Humano"), Icone = ImgHuman, Apertou = form.EscolherHumano,
        };
        form.AbaDoram = new BotaoV3
        {
            Texto = Idioma.T("Doram"), Icone = ImgDoram, Selo = ImgBadge,
            Apertou = form.EscolherDoram,
        };
        // Left column spans x 22 to 234: race tabs at faixa+16, gender tabs at faixa+48, preview
        // at faixa+82, hair arrows at faixa+236, swatches at faixa+268, name field at faixa+304.
        FixarRodape(form.AbaHumano, new Rect2(22f, faixa + 16f, 104f, 26f));
        FixarRodape(form.AbaDoram, new Rect2(130f, faixa + 16f, 104f, 26f));
        janela.AddChild(form.AbaHumano);
        janela.AddChild(form.AbaDoram);
        form.AbaHomem = new BotaoV3
        {
            Texto = Idioma.T("Masculino"), Icone = ImgMale,
            CorIcone = Cor("6f93e8"),
            Apertou = form.EscolherMasculino,
        };
        form.AbaMulher = new BotaoV3
        {
            Texto = Idioma.T("Feminino"), Icone = ImgFemale,
            CorIcone = Cor("e0587f"),
            Apertou = form.EscolherFeminino,
        };
        FixarRodape(form.AbaHomem, new Rect2(22f, faixa + 48f, 104f, 26f));
        FixarRodape(form.AbaMulher, new Rect2(130f, faixa + 48f, 104f, 26f));
        janela.AddChild(form.AbaHomem);
        janela.AddChild(form.AbaMulher);
        form.Preview = new SpritePreview
        {
            ViewSize = new Vector2I(212, 146),
            OrthoSize = 3.4f,
            CameraHeight = 1.2f,
            ComSombra = true,
            Position = new Vector2(22f, faixa + 82f),
            MouseFilter = MouseFilterEnum.Ignore,
        };
        janela.AddChild(form.Preview);
        var esquerda = new BotaoDanger
        {
            Texto = "◀", TooltipText = Idioma.T("Cabelo anterior"), Apertou = form.CabeloAnterior,
        };
        var direita = new BotaoDanger
        {
            Texto = "▶", TooltipText = Idioma.T("Proximo cabelo"), Apertou = form.ProximoCabelo,
        };
        FixarRodape(esquerda, new Rect2(22f, faixa + 236f, 24f, 24f));
        FixarRodape(direita, new Rect2(210f, faixa + 236f, 24f, 24f));
        janela.AddChild(esquerda);
        janela.AddChild(direita);
        // The hair counter sits between the two arrows, from x 50 to 206.
        form.ContadorCabelo = Rotulo("", 11, Cor("3b4668"), 800);
        form.ContadorCabelo.HorizontalAlignment = HorizontalAlignment.Center;
        FixarRodape(form.ContadorCabelo, new Rect2(50f, faixa + 239f, 156f, 18f));
        janela.AddChild(form.ContadorCabelo);
        // Nine swatches at x = 33.5 + (i - 1) × 21, from 33.5 to 201.5; their images use two-digit
        // numbers, color_01 to color_09, each with an _on variant.
        for (int i = 1; i <= 9; i++)
        {
            // Copy for the closure, because the loop variable itself is shared across iterations.
            int indice = i;
            var swatch = new BotaoPagina
            {
                Numero = i,
                Com = Imagens.Interface($"criar/color_{i:00}"),
                Vazio = Imagens.Interface($"criar/color_{i:00}_on"),
            };
            swatch.Apertou = () => form.EscolherCor(indice);
            FixarRodape(swatch, new Rect2(33.5f + (i - 1) * 21, faixa + 268f, 20f, 20f));
            janela.AddChild(swatch);
            form.Cores.Add(swatch);
        }
        var rotuloNome = Rotulo(Idioma.T("Nome"), 13, CorRotulo, 900);
        FixarRodape(rotuloNome, new Rect2(22f, faixa + 306f, 44f, 28f));
        janela.AddChild(rotuloNome);
        // MaxLength 23 matches the "0/23" counter below.
        form.Nome = new LineEdit { MaxLength = 23, PlaceholderText = Idioma.T("Nome do personagem") };
        AplicarCampoCriacao(form.Nome, 12);
        FixarRodape(form.Nome, new Rect2(66f, faixa + 304f, 168f, 28f));
        janela.AddChild(form.Nome);
        form.Aviso = Rotulo("", 10, CorSecundaria, 800);
        FixarRodape(form.Aviso, new Rect2(66f, faixa + 336f, 130f, 16f));
        janela.AddChild(form.Aviso);
        form.Contador = Rotulo("0/23", 10, Cor("8796bb"), 800);
        form.Contador.HorizontalAlignment = HorizontalAlignment.Right;
        FixarRodape(form.Contador, new Rect2(190f, faixa + 336f, 44f, 16f));
        janela.AddChild(form.Contador);
        // Hexagon chips and the stats panel both report changes through form.MudouStat.
        form.Hexagono = new RadarV3
        {
            Position = new Vector2(262f, faixa + 26f),
            Size = new Vector2(250f, 250f),
            OnChip = form.MudouStat,
        };
        janela.AddChild(form.Hexagono);
        form.Hexagono.MontarChips();
        form.Painel = new PainelStatsLayer
        {
            Position = new Vector2(536f, faixa + 30f),
            Size = new Vector2(204f, 236f),
            Ajustar = form.MudouStat,
        };
        janela.AddChild(form.Painel);
        form.Painel.Montar();
        // Same footer y as the selection window, so Criar lands in the same rect where Entrar was.
        float rodapeY = 444f;
        form.Status = new StatusLine
        {
            Claro = !UiTheme.Escuro,
            Position = new Vector2(8f, rodapeY + 11f),
            Size = new Vector2(380f, 24f),
        };
        janela.AddChild(form.Status);
        form.Status.SetInfo(Idioma.T("Clique no hexagono para subir; botao direito desce."));
        form.BotaoCriar = new BotaoRotulo
        {
            Texto = Idioma.T("Criar"),
            Principal = true,
            Apertou = form.Criar,
        };
        FixarRodape(form.BotaoCriar, new Rect2(642f, rodapeY + 8f, 104f, 30f));
        janela.AddChild(form.BotaoCriar);
        var cancelarCriacao = new BotaoRotulo
        {
            Texto = Idioma.T("Cancelar"),
            Apertou = FecharCriacao,
        };
        FixarRodape(cancelarCriacao, new Rect2(542f, rodapeY + 9f, 92f, 28f));
        janela.AddChild(cancelarCriacao);
        var botaoZerar = new BotaoRotulo
        {
            Texto = Idioma.T("Zerar"),
            TooltipText = Idioma.T("Volta todos os atributos para 1"),
            Apertou = form.Zerar,
        };
        FixarRodape(botaoZerar, new Rect2(458f, rodapeY + 9f, 76f, 28f));
        janela.AddChild(botaoZerar);
        // The text signals are connected only after every form reference has been set.
        form.Nome.TextChanged += form.NomeMudou;
        form.Nome.TextSubmitted += form.NomeConfirmado;
        // Atualizar and the focus grab are deferred to idle time, after this build has finished.
        Callable.From(form.Atualizar).CallDeferred();
        form.Nome.CallDeferred(Control.MethodName.GrabFocus);
    }

    private static Label Rotulo(string texto, int tamanho, Color cor, int peso = 800)
    {
        // Labels ignore the mouse so clicks pass through to the controls underneath.
        var rotulo = new Label { Text = texto, MouseFilter = MouseFilterEnum.Ignore };
        rotulo.AddThemeFontOverride("font", EstiloV3.F(peso, false));
        rotulo.AddThemeFontSizeOverride("font_size", tamanho);
        rotulo.AddThemeColorOverride("font_color", cor);
        return rotulo;
    }

    private static void AplicarCampoCriacao(LineEdit campo, int tamanho)
    {
        // The normal, focus and read-only states share one fill and differ only in border:
        // grey-blue, accent, and a lighter grey.
        foreach (var (estado, borda) in new (string, Color)[]
                 {
                     ("normal", Cor("b9c3da")), ("focus", CorDestaque), ("read_only", Cor("d3dbec")),
                 })
        {
            StyleBoxFlat caixa = EstiloV3.Caixa(Cor("f3f5fa"), borda, 1, 3);
            // Text padding of 8 on the left and 4 on the right inside the box.
            caixa.ContentMarginLeft = 8f;
            caixa.ContentMarginRight = 4f;
            campo.AddThemeStyleboxOverride(estado, caixa);
        }
        campo.AddThemeFontOverride("font", EstiloV3.F(700, false));
        campo.AddThemeFontSizeOverride("font_size", tamanho);
        campo.AddThemeColorOverride("font_color", CorTexto);
        campo.AddThemeColorOverride("font_placeholder_color", Cor("98a3bd"));
        campo.AddThemeColorOverride("caret_color", CorDestaque);
    }

    /// <summary>
    /// Icons are loaded once and cached in static fields shared by every instance; the predicate
    /// matches pure magenta (255, 0, 255) pixels.
    /// </summary>
    private static Texture2D ImgHuman => _imgHuman ??= IconeRecortado(
        "make_character_ver2\\img_human_on.bmp", new Rect2I(20, 18, 24, 20),
        cor => cor.R8 == 255 && cor.G8 == 0 && cor.B8 == 255);

    private static Texture2D ImgDoram => _imgDoram ??= IconeRecortado(
        "make_character_ver2\\img_doram_on.bmp", new Rect2I(20, 18, 24, 20),
        cor => cor.R8 == 255 && cor.G8 == 0 && cor.B8 == 255);

    private static Texture2D ImgMale => _imgMale ??= IconeRecortado(
        "make_character_ver2\\bt_male_on.bmp", new Rect2I(20, 2, 24, 21),
        cor => cor.R8 == 255 && cor.G8 == 0 && cor.B8 == 255);

    private static Texture2D ImgFemale => _imgFemale ??= IconeRecortado(
        "make_character_ver2\\bt_female_on.bmp", new Rect2I(19, 2, 24, 21),
        cor => cor.R8 == 255 && cor.G8 == 0 && cor.B8 == 255);

    private static Texture2D ImgBadge => _imgBadge ??= SemCorChave("make_character\\badge_new.bmp");

    /// <summary>
    /// Panel textures are cached the same way, built on first access.
    /// </summary>
    private static Texture2D ImgPainelPreview
        => _imgPainelPreview ??= TituloWinMake(new Rect2I(3, 18, 197, 142), true, false, 36f);

    private static Texture2D ImgPainelNome
        => _imgPainelNome ??= TituloWinMake(new Rect2I(358, 180, 216, 68), false, true, 30f);
}
