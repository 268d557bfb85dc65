/*
 * Builds a Godot window that lists party recruitment ads from an HTTP service on the login host,
 * with filters for level, objective, role and text, and pages of six ads. Alternar opens or closes
 * a single static instance, and Montar lays out every control. Atualizar posts to /party/list,
 * AoListar parses the JSON reply into Anuncio objects and marks the player's own ad, Filtrar
 * narrows them and Mostrar rebuilds the visible rows. Publishing and removing go through Postar,
 * which runs the request on a background task and hands the callback back to the main thread, and
 * both end by reloading the list. An expanded row offers a whisper to the leader and a join
 * request raised through the PedirEntrada delegate.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using Godot;
using EvneVik.Core;
using EvneVik.Game;

namespace EvneVik.UI;

/// <summary>
/// Agencia de Aventureiros.
/// </summary>
public partial class AgenciaWindow : ThemedWindow
{
    /// <summary>
    /// Layout sizes in pixels. Montar places every control at absolute coordinates derived from
    /// Largura and Altura, so changing one means rechecking the positions there.
    /// </summary>
    private const float AlturaBanner = 48.59443f;
    private const float Largura = 620f;
    private const float Altura = 440.59442f;
    private const float Margem = 12f;
    /// <summary>
    /// Row heights for a collapsed ad and for the expanded ad, which also holds the notice and the
    /// action buttons.
    /// </summary>
    private const float LinhaFechada = 26f;
    private const float LinhaAberta = 72f;
    /// <summary>
    /// Port joined to ClientConfig.LoginHost in Postar to form every request URL.
    /// </summary>
    private const int PortaAgencia = 8888;
    /// <summary>
    /// Ads per page, used by Mostrar for both the page count and the Skip/Take slice.
    /// </summary>
    private const int PorPagina = 6;
    /// <summary>
    /// X offsets of the columns inside a row; the header labels add Margem because they sit on the
    /// window, not inside the list.
    /// </summary>
    private const float ColLider = 10f;
    private const float ColNivel = 140f;
    private const float ColObjetivo = 214f;
    private const float ColFuncoes = 296f;
    private const float ColRecado = 390f;

    /// <summary>
    /// Os nomes que a aba <c>Objetivo</c> do cadastro oferecia do 0 ao 6.
    /// </summary>
    internal static readonly string[] Objetivos = { "Todos", "Missao", "Campo", "Calabouco",
        "Instancia", "Paraiso", "Outro" };

    /// <summary>As quatro funcoes: prefixo da imagem e nome mostrado.</summary>
    internal static readonly (string, string)[] Funcoes =
    {
        ("def", "Tanque"), ("atk", "Dano"), ("heal", "Cura"), ("buf", "Apoio"),
    };

    // Os campos vao como multipart/form-data sem Content-Type.
    // Token, identidade e servidor de personagem vao em todo pedido.
    private static readonly System.Net.Http.HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(10) };


    /// <summary>
    /// The window that Alternar created and that is still open; Close clears it, and Aberta also
    /// checks IsInstanceValid because the node is freed with QueueFree.
    /// </summary>
    private static AgenciaWindow _instancia;

    /// <summary>Pedir entrada no grupo: personagem e conta do lider do anuncio.</summary>
    public static Action<uint, uint> PedirEntrada;

    /// <summary>
    /// Test switch: when set, Alternar clears it and publishes a fixed sample ad instead of loading
    /// the list.
    /// </summary>
    public static bool TestePublicar;
    /// <summary>
    /// Test switch read once after a list reply in AoListar: any non-null value expands the second
    /// ad, "registro" also opens the registration dialog, "pedido" shows a sample join request,
    /// then it returns to null.
    /// </summary>
    public static string TesteModo;

    /// <summary>
    /// Every ad from the last list reply; only AoListar fills it, and Filtrar reads it without
    /// changing it.
    /// </summary>
    private readonly List<Anuncio> _todos = new();
    /// <summary>
    /// Ads from _todos that pass the current filters, kept in server order; Mostrar pages over this
    /// list.
    /// </summary>
    private List<Anuncio> _filtrados = new();
    /// <summary>
    /// The player's own ad, found by account id in the list reply; when set, the footer shows the
    /// recruiting bar instead of the register button and Publicar deletes it before adding again.
    /// </summary>
    private Anuncio _meu;
    /// <summary>
    /// Ad whose row is expanded, compared by reference, so each filter pass and each reload resets
    /// it.
    /// </summary>
    private Anuncio _aberto;
    /// <summary>
    /// Zero-based page index; Mostrar clamps it into range.
    /// </summary>
    private int _pagina;
    private VBoxContainer _lista;
    private Label _recado;
    private Label _paginaTxt;
    private LineEdit _min;
    private LineEdit _max;
    private OptionButton _objetivo;
    /// <summary>
    /// One toggle per role, in the same order as Funcoes and Anuncio.Funcoes.
    /// </summary>
    private readonly TextureButton[] _funcao = new TextureButton[4];
    private LineEdit _busca;
    private Button _registrar;
    private Button _antes;
    private Button _depois;
    private PanelContainer _recrutando;
    private AgenciaRegistro _registro;
    private AvisoVazio _vazio;

    public static bool Aberta => _instancia != null && IsInstanceValid(_instancia) && _instancia.Visible;

    /// <summary>
    /// Closes the open window, or builds a new one under the Control named HudRoot found anywhere
    /// below the scene root; if there is no such Control, nothing opens. Montar runs before Open so
    /// the size and children exist when the window appears, and the list is then requested with
    /// Atualizar.
    /// </summary>
    public static void Alternar(Node perto)
    {
        if (Aberta)
        {
            _instancia.Close();
            return;
        }
        if (perto.GetTree().Root.FindChild("HudRoot", true, false) is not Control hud)
            return;

        var janela = new AgenciaWindow { Title = Lang.T("Agencia de Aventureiros"), V3 = true };
        _instancia = janela;
        hud.AddChild(janela);
        janela.Montar();
        janela.Open();
        EstiloV3.Pulinho(janela, 0f, 1f);

        if (TestePublicar)
        {
            TestePublicar = false;
            // Publishing starts its own list reload when the reply arrives, so the return skips
            // the separate Atualizar call.
            janela.Publicar(new Anuncio
            {
                NivelMin = 1,
                NivelMax = 99,
                Objetivo = 3,
                Funcoes = new[] { false, true, true, false },
                Recado = "Up em Glast Heim, 2 vagas",
            });
            return;
        }
        janela.Atualizar();
    }

    /// <summary>
    /// The Visible check turns a second call into a no-op once the node is queued for freeing. The
    /// registration dialog closes first, and the static reference is cleared only if it still
    /// points at this window, so a newer window keeps its reference.
    /// </summary>
    public override void Close()
    {
        if (!Visible)
            return;
        if (_registro != null && IsInstanceValid(_registro))
            _registro.Close();
        base.Close();
        if (_instancia == this)
            _instancia = null;
        QueueFree();
    }

    public override void _UnhandledKeyInput(InputEvent e)
    {
        if (!Visible)
            return;
        // Marking the key as handled keeps other handlers from reacting to the same Escape press.
        if (e is InputEventKey tecla && tecla.Pressed && tecla.Keycode == Key.Escape)
        {
            Close();
            GetViewport().SetInputAsHandled();
        }
    }

    /// <summary>
    /// Builds the image path from the role prefix and the on/off state; for example, index 2 lit
    /// gives "agencia/heal_on". i must be 0 to 3.
    /// </summary>
    internal static Texture2D IconeFuncao(int i, bool ligado)
    {
        return Imagens.Interface("agencia/" + Funcoes[i].Item1 + "_" + (ligado ? "on" : "off"));
    }

    internal static OptionButton ListaDeObjetivos(float largura, bool comTodos)
    {
        var lista = new OptionButton
        {
            Size = new Vector2(largura, 26f),
            ClipText = true,
            FitToLongestItem = false,
            FocusMode = Control.FocusModeEnum.None,
        };
        lista.AddThemeFontOverride("font", HudStyle.Font);
        lista.AddThemeFontSizeOverride("font_size", 12);
        foreach (var cor in new[] { "font_color", "font_hover_color", "font_pressed_color", "font_focus_color", "font_hover_pressed_color" })
            lista.AddThemeColorOverride(cor, EstiloV3.Tinta);
        // This later override replaces the HudStyle font set above for the button face.
        lista.AddThemeFontOverride("font", EstiloV3.F(800, false));

        var caixa = EstiloV3.Caixa(EstiloV3.Papel, EstiloV3.C("d3deef"), 1, 4);
        caixa.ContentMarginLeft = 8f;
        caixa.ContentMarginRight = 22f;
        caixa.ContentMarginTop = 3f;
        caixa.ContentMarginBottom = 3f;
        // One stylebox serves every state, so the closed dropdown looks the same when hovered,
        // pressed or focused.
        foreach (var estado in new[] { "normal", "hover", "pressed", "focus", "disabled" })
            lista.AddThemeStyleboxOverride(estado, caixa);

        var menu = lista.GetPopup();
        menu.AddThemeFontOverride("font", HudStyle.Font);
        menu.AddThemeFontSizeOverride("font_size", 12);
        var fundo = EstiloV3.Caixa(EstiloV3.Papel, EstiloV3.C("c6d6ee"), 1, 6);
        fundo.ContentMarginLeft = fundo.ContentMarginRight = 4f;
        fundo.ContentMarginTop = fundo.ContentMarginBottom = 4f;
        fundo.ShadowColor = new Color(0f, 0f, 0f, 0.3f);
        fundo.ShadowSize = 6;
        menu.AddThemeStyleboxOverride("panel", fundo);
        menu.AddThemeStyleboxOverride("hover", EstiloV3.Caixa(EstiloV3.C("e9f0fb"), EstiloV3.C("b9c9e6"), 1, 4));
        menu.AddThemeColorOverride("font_color", EstiloV3.Tinta);
        menu.AddThemeColorOverride("font_hover_color", EstiloV3.Azul);
        menu.AddThemeConstantOverride("v_separation", 8);
        menu.AddThemeConstantOverride("item_start_padding", 10);

        for (int i = comTodos ? 0 : 1; i < Objetivos.Length; i++)
            lista.AddItem(Lang.T(Objetivos[i]), i);
        // Turns off the radio indicator that OptionButton gives each popup item.
        for (int i = 0; i < menu.ItemCount; i++)
            menu.SetItemAsRadioCheckable(i, false);
        return lista;
    }

    /// <summary>
    /// Lays out the window top to bottom with a running y and the filter bar left to right with a
    /// running x. With the constants, the bar is 620 - 24 = 596 wide, the level fields and role
    /// toggles end at x = 341 and the Buscar button starts at 428, so the search field gets 428 - 6
    /// - 341 = 81 pixels.
    /// </summary>
    private void Montar()
    {
        Size = new Vector2(Largura, Altura);
        // y starts below the title bar.
        float y = 34f;

        var banner = Imagens.Interface("agencia/banner");
        if (banner != null)
        {
            AddChild(new TextureRect
            {
                Texture = banner,
                ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
                StretchMode = TextureRect.StretchModeEnum.Scale,
                Position = new Vector2(Margem, y),
                Size = new Vector2(Largura - 2 * Margem, AlturaBanner - 8f),
                TextureFilter = CanvasItem.TextureFilterEnum.LinearWithMipmaps,
                MouseFilter = Control.MouseFilterEnum.Ignore,
            });
        }
        // The banner height is reserved even when the image is missing, so the rest of the layout
        // does not shift.
        y += AlturaBanner;

        var barra = new Panel { Position = new Vector2(Margem, y), Size = new Vector2(Largura - 2 * Margem, 38f) };
        barra.AddThemeStyleboxOverride("panel", EstiloV3.Caixa(EstiloV3.C("f7faff"), EstiloV3.Linha, 1, 5));
        AddChild(barra);
        float larguraBarra = barra.Size.X;
        float x = 8f;

        var nv = MakeLabel(Lang.T("Nv."), 12, true, EstiloV3.Apagado);
        nv.Position = new Vector2(x, 10f);
        barra.AddChild(nv);
        x += 24f;
        _min = Nivel("1", x);
        x += 46f;
        var til = MakeLabel("~", 12, true);
        til.Position = new Vector2(x, 10f);
        barra.AddChild(til);
        x += 12f;
        _max = Nivel("999", x);
        x += 50f;

        _objetivo = ListaDeObjetivos(100f, true);
        _objetivo.Position = new Vector2(x, 6f);
        barra.AddChild(_objetivo);
        // Objective and role changes filter at once; the level and search fields filter on Enter
        // or through the Buscar button.
        _objetivo.ItemSelected += _ => Filtrar();
        x += 106f;

        for (int i = 0; i < 4; i++)
        {
            var funcao = new TextureButton
            {
                ToggleMode = true,
                IgnoreTextureSize = true,
                StretchMode = TextureButton.StretchModeEnum.Scale,
                FocusMode = Control.FocusModeEnum.None,
                TextureNormal = IconeFuncao(i, false),
                TexturePressed = IconeFuncao(i, true),
                Position = new Vector2(x, 9f),
                Size = new Vector2(20f, 20f),
                TooltipText = Lang.T(Funcoes[i].Item2),
                TextureFilter = CanvasItem.TextureFilterEnum.Nearest,
            };
            funcao.Toggled += _ => Filtrar();
            barra.AddChild(funcao);
            _funcao[i] = funcao;
            x += 23f;
        }
        x += 3f;

        // Buttons are placed right to left from the bar's edge: refresh at 556, Limpar at 492 and
        // Buscar at 428.
        float direita = larguraBarra - 8f - 32f;
        var atualizar = Botao("↻", Atualizar, false, direita, 32f);
        atualizar.AddThemeFontSizeOverride("font_size", 14);
        atualizar.TooltipText = Lang.T("Atualizar a lista");
        direita -= 64f;
        Botao("Limpar", Limpar, false, direita, 60f);
        direita -= 64f;
        Botao("Buscar", Filtrar, true, direita, 60f);

        // The search field takes whatever width is left between the role toggles and the Buscar
        // button.
        _busca = new LineEdit
        {
            PlaceholderText = Lang.T("Procurar..."),
            MaxLength = 40,
            Position = new Vector2(x, 5f),
            Size = new Vector2(direita - 6f - x, 28f),
        };
        EstiloV3.Campo(_busca, 12);
        _busca.AddThemeConstantOverride("minimum_character_width", 0);
        _busca.TextSubmitted += _ => Filtrar();
        barra.AddChild(_busca);
        y += 44f;

        var cabecalho = new Panel
        {
            Position = new Vector2(Margem, y - 3f),
            Size = new Vector2(Largura - 2 * Margem, 22f),
            MouseFilter = Control.MouseFilterEnum.Ignore,
        };
        cabecalho.AddThemeStyleboxOverride("panel", EstiloV3.Caixa(EstiloV3.C("eef4fd"), EstiloV3.Linha, 1, 4));
        AddChild(cabecalho);
        Coluna("Lider", ColLider);
        Coluna("Nivel", ColNivel);
        Coluna("Objetivo", ColObjetivo);
        Coluna("Funcoes", ColFuncoes);
        Coluna("Recado", ColRecado);
        y += 24f;

        // The list fills the space between the header and the footer; with y near 150.6 the height
        // comes to about 206 pixels.
        var rolagem = new ScrollContainer
        {
            Position = new Vector2(Margem, y),
            Size = new Vector2(Largura - 2 * Margem, Altura - y - 84f),
            HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled,
        };
        AddChild(rolagem);
        // This fixed width matches larguraLinha in Mostrar, where the buttons of the expanded row
        // are laid out.
        _lista = new VBoxContainer { CustomMinimumSize = new Vector2(586f, 0f) };
        _lista.AddThemeConstantOverride("separation", 2);
        rolagem.AddChild(_lista);

        // Covers the scroll area; Mostrar shows it only when no ad passes the filters.
        _vazio = new AvisoVazio { Position = rolagem.Position, Size = rolagem.Size, Visible = false };
        AddChild(_vazio);

        float rodape = Altura - 80f;
        // The page buttons only step _pagina; Mostrar clamps it and disables the button at each
        // end.
        _antes = UiTheme.Button("‹", () => { _pagina--; Mostrar(); }, false);
        EstiloV3.Botao(_antes, false, 12);
        _antes.Position = new Vector2(240f, rodape);
        _antes.Size = new Vector2(28f, 24f);
        AddChild(_antes);

        _paginaTxt = MakeLabel("1 / 1", 12, true);
        _paginaTxt.Position = new Vector2(270f, rodape + 3f);
        _paginaTxt.Size = new Vector2(80f, 18f);
        _paginaTxt.HorizontalAlignment = HorizontalAlignment.Center;
        AddChild(_paginaTxt);

        _depois = UiTheme.Button("›", () => { _pagina++; Mostrar(); }, false);
        EstiloV3.Botao(_depois, false, 12);
        _depois.Position = new Vector2(352f, rodape);
        _depois.Size = new Vector2(28f, 24f);
        AddChild(_depois);

        // Status text. Mostrar clears it, so any caller that wants a message kept sets it after
        // Mostrar or Filtrar.
        _recado = MakeLabel("", 11, false, UiTheme.TextDim);
        _recado.Position = new Vector2(14f, rodape + 4f);
        _recado.Size = new Vector2(220f, 18f);
        _recado.ClipText = true;
        AddChild(_recado);

        float fim = Altura - 50f;
        _registrar = UiTheme.Button("Registrar na Agencia de Aventureiros", AbrirRegistro, true);
        EstiloV3.Botao(_registrar, true, 13);
        _registrar.Position = new Vector2(Margem, fim);
        _registrar.Size = new Vector2(Largura - 2 * Margem, 38f);
        AddChild(_registrar);

        // Occupies the register button's exact spot; Mostrar shows one or the other depending on
        // _meu.
        _recrutando = new PanelContainer
        {
            Position = new Vector2(Margem, fim),
            Size = new Vector2(Largura - 2 * Margem, 38f),
            Visible = false,
        };
        var fundo = EstiloV3.Caixa(EstiloV3.C("eef6ff"), EstiloV3.C("b9c9e6"), 1, 6);
        fundo.ContentMarginLeft = 12f;
        fundo.ContentMarginRight = 6f;
        fundo.ContentMarginTop = 4f;
        fundo.ContentMarginBottom = 4f;
        _recrutando.AddThemeStyleboxOverride("panel", fundo);
        AddChild(_recrutando);

        var faixa = new HBoxContainer();
        faixa.AddThemeConstantOverride("separation", 6);
        _recrutando.AddChild(faixa);

        var aviso = MakeLabel(Lang.T("●  Recrutando: seu grupo esta na lista."), 12, true, EstiloV3.Azul);
        aviso.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
        aviso.ClipText = true;
        aviso.VerticalAlignment = VerticalAlignment.Center;
        faixa.AddChild(aviso);

        var editar = UiTheme.Button("Editar", AbrirRegistro, false);
        EstiloV3.Botao(editar, false, 12);
        faixa.AddChild(editar);

        var parar = UiTheme.Button("Parar recrutamento", Remover, false);
        EstiloV3.Botao(parar, false, 12);
        foreach (var cor in new[] { "font_color", "font_hover_color", "font_pressed_color" })
            parar.AddThemeColorOverride(cor, EstiloV3.Vermelho);
        faixa.AddChild(parar);

        // Level field: at most three characters, text selected on focus, filtering on Enter.
        LineEdit Nivel(string texto, float px)
        {
            var campo = new LineEdit
            {
                Text = texto,
                MaxLength = 3,
                Position = new Vector2(px, 5f),
                Size = new Vector2(44f, 28f),
                Alignment = HorizontalAlignment.Center,
                SelectAllOnFocus = true,
            };
            EstiloV3.Campo(campo, 12);
            campo.AddThemeConstantOverride("minimum_character_width", 0);
            campo.TextSubmitted += _ => Filtrar();
            barra.AddChild(campo);
            campo.Size = new Vector2(44f, 28f);
            return campo;
        }

        // Filter-bar button with a fixed position and width; the minimum size is reset so the
        // given width wins over the text length.
        Button Botao(string texto, Action acao, bool principal, float px, float larguraBotao)
        {
            var botao = UiTheme.Button(texto, acao, principal);
            EstiloV3.Botao(botao, principal, 11);
            foreach (var estado in new[] { "normal", "hover", "pressed", "disabled" })
            {
                if (botao.GetThemeStylebox(estado) is StyleBoxFlat caixa)
                {
                    // The stylebox is duplicated before the padding changes so the theme resource,
                    // which other buttons may share, keeps its own margins.
                    var copia = (StyleBoxFlat)caixa.Duplicate();
                    copia.ContentMarginLeft = copia.ContentMarginRight = 4f;
                    botao.AddThemeStyleboxOverride(estado, copia);
                }
            }
            botao.ClipText = false;
            botao.CustomMinimumSize = Vector2.Zero;
            botao.Position = new Vector2(px, 6f);
            botao.Size = new Vector2(larguraBotao, 26f);
            barra.AddChild(botao);
            return botao;
        }

        // Header label placed on the window itself, so Margem is added to the column offset.
        void Coluna(string texto, float px)
        {
            var rotulo = MakeLabel(Lang.T(texto), 11, true, EstiloV3.Apagado);
            rotulo.Position = new Vector2(Margem + px, y);
            AddChild(rotulo);
        }
    }

    /// <summary>
    /// Builds the multipart body with the token, account id and character-server name first, then
    /// the caller's fields in order. Null values become empty strings, and each part name is passed
    /// already wrapped in double quotes.
    /// </summary>
    private static MultipartFormDataContent Formulario(params (string, string)[] campos)
    {
        var form = new MultipartFormDataContent();

        void Campo(string nome, string valor)
        {
            var conteudo = new StringContent(valor ?? "");
            // StringContent adds a text Content-Type header by default; this line removes it from
            // the part.
            conteudo.Headers.ContentType = null;
            form.Add(conteudo, "\"" + nome + "\"");
        }

        Campo("AuthToken", Session.WebToken);
        Campo("AID", Session.AccountId.ToString());
        Campo("WorldName", Session.CharServer?.Name);
        foreach (var (nome, valor) in campos)
            Campo(nome, valor);
        return form;
    }

    /// <summary>
    /// Sends the POST on a thread-pool task so the frame never waits. Any exception, including the
    /// ten-second client timeout, gives ok false with the exception message as text; a non-success
    /// status gives ok false with the response body. The callback is deferred to the main thread
    /// and skipped if the window has been freed, so callbacks can touch nodes directly.
    /// </summary>
    private void Postar(string caminho, MultipartFormDataContent form, Action<bool, string> aoTerminar)
    {
        string url = $"http://{ClientConfig.LoginHost}:{PortaAgencia}{caminho}";
        Task.Run(async () =>
        {
            bool ok = false;
            string texto = "";
            try
            {
                using var resposta = await _http.PostAsync(url, form);
                texto = await resposta.Content.ReadAsStringAsync();
                ok = resposta.IsSuccessStatusCode;
            }
            catch (Exception ex)
            {
                texto = ex.Message;
            }
            Callable.From(() =>
            {
                if (IsInstanceValid(this))
                    aoTerminar(ok, texto);
            }).CallDeferred();
        });
    }

    /// <summary>
    /// Always asks for page 1; paging is done locally over whatever the reply contains. The loading
    /// text stays until AoListar calls Filtrar, whose Mostrar clears it.
    /// </summary>
    private void Atualizar()
    {
        _recado.Text = Lang.T("Carregando...");
        Postar("/party/list", Formulario(("page", "1")), AoListar);
    }

    /// <summary>
    /// Does nothing without a current character. If the player already has an ad, it is deleted
    /// first and the add runs whatever the delete reply was; otherwise the add runs at once.
    /// </summary>
    internal void Publicar(Anuncio anuncio)
    {
        var personagem = Session.Current;
        if (personagem == null)
            return;
        _recado.Text = Lang.T("Registrando na Agencia de Aventureiros. Aguarde.");

        void Adicionar()
        {
            Postar("/party/add", Formulario(
                ("GID", personagem.CharId.ToString()),
                ("CharName", personagem.Name ?? ""),
                ("Type", Math.Clamp(anuncio.Objetivo, 1, Objetivos.Length - 1).ToString()),
                ("Tanker", anuncio.Funcoes[0] ? "1" : "0"),
                ("Dealer", anuncio.Funcoes[1] ? "1" : "0"),
                ("Healer", anuncio.Funcoes[2] ? "1" : "0"),
                ("Assist", anuncio.Funcoes[3] ? "1" : "0"),
                ("MinLV", anuncio.NivelMin.ToString()),
                ("MaxLV", Math.Max(anuncio.NivelMin, anuncio.NivelMax).ToString()),
                ("Memo", (anuncio.Recado ?? "").Replace("\"", "'").Replace("\\", "/"))),
                (ok, texto) =>
                {
                    // Any failure is shown to the player as not being party leader, with the raw
                    // reply only in the log. Both paths reload the list so _meu and the footer
                    // follow the server.
                    if (!ok)
                    {
                        Hud.Instance?.AddChat(Lang.T("Se voce nao e o lider de um grupo, nao pode registrar na Agencia de Aventureiros."),
                            new Color(1f, 0.55f, 0.5f, 1f), ChatKind.System);
                        Log.Warn("Agencia: " + texto);
                        Atualizar();
                        return;
                    }
                    Hud.Instance?.AddChat(Lang.T("Seu grupo foi registrado na Agencia de Aventureiros."),
                        new Color(0.6f, 1f, 0.6f, 1f), ChatKind.System);
                    Atualizar();
                });
        }

        if (_meu != null)
        {
            Postar("/party/del", Formulario(("MasterAID", Session.AccountId.ToString())), (_, _) => Adicionar());
            return;
        }
        Adicionar();
    }

    /// <summary>
    /// Deletes the ad keyed by this account; AoRemover then reloads the list.
    /// </summary>
    private void Remover()
    {
        Postar("/party/del", Formulario(("MasterAID", Session.AccountId.ToString())), AoRemover);
    }

    /// <summary>
    /// A second click closes the open registration dialog; otherwise the dialog opens prefilled
    /// with the player's own ad, or with null if there is none.
    /// </summary>
    private void AbrirRegistro()
    {
        if (_registro != null && IsInstanceValid(_registro))
        {
            _registro.Close();
            return;
        }
        _registro = AgenciaRegistro.Mostrar(this, _meu);
    }

    /// <summary>
    /// Restores the same defaults Filtrar falls back to. SetPressedNoSignal keeps the Toggled
    /// handlers from running four extra filter passes, leaving only the one at the end.
    /// </summary>
    private void Limpar()
    {
        _min.Text = "1";
        _max.Text = "999";
        _objetivo.Select(0);
        _busca.Text = "";
        foreach (var funcao in _funcao)
            funcao.SetPressedNoSignal(false);
        Filtrar();
    }

    /// <summary>
    /// Empty or non-numeric level fields fall back to 1 and 999. An ad passes when its level range
    /// overlaps the filter range: 50 ~ 70 against 1 ~ 60 passes because 70 &gt;= 1 and 50 &lt;= 60,
    /// while against 80 ~ 99 it fails. Objective 0 accepts all ads, each pressed role toggle
    /// requires that role, and the search matches the memo or the leader name, ignoring case.
    /// </summary>
    private void Filtrar()
    {
        int min = int.TryParse(_min.Text, out int valorMin) ? valorMin : 1;
        int max = int.TryParse(_max.Text, out int valorMax) ? valorMax : 999;
        int objetivo = _objetivo.GetSelectedId();
        string busca = _busca.Text.Trim();

        _filtrados = _todos.Where(anuncio =>
            anuncio.NivelMax >= min && anuncio.NivelMin <= max
            && (objetivo == 0 || anuncio.Objetivo == objetivo)
            && Enumerable.Range(0, 4).All(i => !_funcao[i].ButtonPressed || anuncio.Funcoes[i])
            && (busca.Length == 0
                || anuncio.Recado.Contains(busca, StringComparison.OrdinalIgnoreCase)
                || anuncio.Lider.Contains(busca, StringComparison.OrdinalIgnoreCase))).ToList();
        // Each new filter pass starts on the first page with no row expanded.
        _pagina = 0;
        _aberto = null;
        Mostrar();
    }

    /// <summary>
    /// Rebuilds the current page from scratch; the old rows are only queued for freeing.
    /// </summary>
    private void Mostrar()
    {
        foreach (var filho in _lista.GetChildren())
            filho.QueueFree();

        // Ceiling division with at least one page: 13 ads give (13 + 5) / 6 = 3 pages, and 0 ads
        // give 1.
        int paginas = Math.Max(1, (_filtrados.Count + PorPagina - 1) / PorPagina);
        _pagina = Math.Clamp(_pagina, 0, paginas - 1);
        _paginaTxt.Text = $"{_pagina + 1} / {paginas}";
        _antes.Disabled = _pagina == 0;
        _depois.Disabled = _pagina >= paginas - 1;

        bool registrado = _meu != null;
        _registrar.Visible = !registrado;
        _recrutando.Visible = registrado;
        _recado.Text = "";

        // TemAnuncios records whether the server list had any ads at all, apart from whether any
        // of them passed the filters.
        _vazio.TemAnuncios = _todos.Count > 0;
        _vazio.Visible = _filtrados.Count == 0;
        _vazio.QueueRedraw();

        // Falls back to 0 without a character, so no range starting at 1 or above counts as
        // reachable.
        int meuNivel = Session.Current?.BaseLevel ?? 0;
        foreach (var anuncio in _filtrados.Skip(_pagina * PorPagina).Take(PorPagina))
        {
            bool aberto = anuncio == _aberto;
            // The own ad is found by account id here, not by reference to _meu.
            bool meu = anuncio.ContaId == Session.AccountId;

            var linha = new Panel
            {
                CustomMinimumSize = new Vector2(0f, aberto ? LinhaAberta : LinhaFechada),
                MouseFilter = Control.MouseFilterEnum.Stop,
            };
            var estilo = EstiloV3.Caixa(aberto ? EstiloV3.C("e8f0fc") : EstiloV3.Papel, aberto ? EstiloV3.Azul : EstiloV3.Linha, 1, 4);
            linha.AddThemeStyleboxOverride("panel", estilo);
            // Only collapsed rows get the hover highlight; an expanded row keeps its blue border.
            if (!aberto)
            {
                var realce = EstiloV3.Caixa(EstiloV3.C("f4f8fe"), EstiloV3.C("b9c9e6"), 1, 4);
                linha.MouseEntered += () => linha.AddThemeStyleboxOverride("panel", realce);
                linha.MouseExited += () => linha.AddThemeStyleboxOverride("panel", estilo);
            }
            linha.GuiInput += e =>
            {
                if (e is InputEventMouseButton clique && clique.Pressed && clique.ButtonIndex == MouseButton.Left)
                {
                    // Clicking the expanded row collapses it, and clicking another row moves the
                    // expansion there. Mostrar is deferred so the rows are not rebuilt from inside
                    // this row's own input handler.
                    _aberto = _aberto == anuncio ? null : anuncio;
                    Callable.From(Mostrar).CallDeferred();
                }
            };
            _lista.AddChild(linha);

            var lider = MakeLabel(anuncio.Lider, 12, true, EstiloV3.Tinta);
            lider.AddThemeFontOverride("font", EstiloV3.F(900, false));
            lider.Position = new Vector2(ColLider, 4f);
            lider.Size = new Vector2(124f, 18f);
            lider.ClipText = true;
            // Names and memos typed by players are not passed through translation.
            lider.AutoTranslateMode = AutoTranslateModeEnum.Disabled;
            linha.AddChild(lider);

            var nivel = MakeLabel($"{anuncio.NivelMin} ~ {anuncio.NivelMax}", 12, true,
                meuNivel >= anuncio.NivelMin && meuNivel <= anuncio.NivelMax ? EstiloV3.Azul : EstiloV3.Apagado);
            nivel.Position = new Vector2(ColNivel, 4f);
            nivel.Size = new Vector2(72f, 18f);
            nivel.ClipText = true;
            linha.AddChild(nivel);

            var objetivo = MakeLabel(Lang.T(Objetivos[Math.Clamp(anuncio.Objetivo, 0, Objetivos.Length - 1)]), 12, false);
            objetivo.Position = new Vector2(ColObjetivo, 4f);
            objetivo.Size = new Vector2(74f, 18f);
            objetivo.ClipText = true;
            linha.AddChild(objetivo);

            for (int i = 0; i < 4; i++)
            {
                linha.AddChild(new TextureRect
                {
                    Texture = IconeFuncao(i, anuncio.Funcoes[i]),
                    ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
                    StretchMode = TextureRect.StretchModeEnum.Scale,
                    Position = new Vector2(ColFuncoes + i * 21, 4f),
                    Size = new Vector2(18f, 18f),
                    MouseFilter = Control.MouseFilterEnum.Ignore,
                    TextureFilter = CanvasItem.TextureFilterEnum.Nearest,
                    Modulate = anuncio.Funcoes[i] ? Colors.White : new Color(1f, 1f, 1f, 0.45f),
                });
            }

            var recado = MakeLabel(anuncio.Recado, 12, false, EstiloV3.Apagado);
            recado.Position = new Vector2(ColRecado, 4f);
            recado.Size = new Vector2(188f, 18f);
            recado.ClipText = true;
            recado.AutoTranslateMode = AutoTranslateModeEnum.Disabled;
            linha.AddChild(recado);

            // Only the expanded row gets the notice and action buttons below.
            if (!aberto)
                continue;

            bool podeEntrar = meuNivel >= anuncio.NivelMin && meuNivel <= anuncio.NivelMax;
            // The own-ad message takes priority, then the level message; the text is empty when
            // joining is allowed.
            var aviso = MakeLabel(meu ? Lang.T("Este e o seu anuncio.")
                : podeEntrar ? "" : Lang.T("Voce nao tem o nivel exigido para entrar neste grupo."),
                11, false, UiTheme.TextDim);
            aviso.Position = new Vector2(10f, 38f);
            aviso.Size = new Vector2(340f, 18f);
            aviso.ClipText = true;
            linha.AddChild(aviso);

            float larguraLinha = 586f;
            var botoes = new HBoxContainer
            {
                Position = new Vector2(10f, 30f),
                Size = new Vector2(larguraLinha - 20f, 34f),
                Alignment = BoxContainer.AlignmentMode.End,
            };
            botoes.AddThemeConstantOverride("separation", 6);
            linha.AddChild(botoes);

            // The whisper is addressed by leader name and is disabled on the player's own ad.
            var conversa = UiTheme.Button("1:1", () => Hud.Instance?.StartWhisper(anuncio.Lider), false);
            EstiloV3.Botao(conversa, false, 12);
            conversa.Disabled = meu;
            conversa.TooltipText = Lang.T("Conversa particular com o lider");
            botoes.AddChild(conversa);

            var entrar = UiTheme.Button("Entrar no grupo", () =>
            {
                PedirEntrada?.Invoke(anuncio.PersonagemId, anuncio.ContaId);
                Hud.Instance?.AddChat(Lang.T("Pedido de entrada no grupo enviado."), new Color(0.6f, 1f, 0.6f, 1f), ChatKind.System);
            }, true);
            EstiloV3.Botao(entrar, true, 12);
            // Join is disabled on the player's own ad or when the player's level is outside the
            // range.
            entrar.Disabled = meu || !podeEntrar;
            botoes.AddChild(entrar);
        }
    }

    /// <summary>
    /// Clears the list and the own ad before anything else, so a failed request leaves an empty
    /// list. On failure, the status message is set after Filtrar because Mostrar clears it.
    /// </summary>
    private void AoListar(bool ok, string texto)
    {
        _todos.Clear();
        _meu = null;
        if (!ok)
        {
            Log.Warn("Agencia: " + texto);
            Filtrar();
            _recado.Text = Lang.T("Nao consegui falar com a Agencia agora.");
            return;
        }

        try
        {
            // A missing required key or a wrong value type throws and is caught below, and ads
            // read before that item stay in the list. Type is optional and defaults to 0.
            using var doc = JsonDocument.Parse(texto);
            if (doc.RootElement.TryGetProperty("data", out var dados) && dados.ValueKind == JsonValueKind.Array)
            {
                foreach (var item in dados.EnumerateArray())
                {
                    var anuncio = new Anuncio
                    {
                        ContaId = item.GetProperty("AID").GetUInt32(),
                        PersonagemId = item.GetProperty("GID").GetUInt32(),
                        Lider = item.GetProperty("CharName").GetString() ?? "",
                        Recado = item.GetProperty("Memo").GetString() ?? "",
                        Funcoes = new[]
                        {
                            item.GetProperty("Tanker").GetInt32() != 0,
                            item.GetProperty("Dealer").GetInt32() != 0,
                            item.GetProperty("Healer").GetInt32() != 0,
                            item.GetProperty("Assist").GetInt32() != 0,
                        },
                        NivelMin = item.GetProperty("MinLV").GetInt32(),
                        NivelMax = item.GetProperty("MaxLV").GetInt32(),
                        Objetivo = item.TryGetProperty("Type", out var tipo) ? tipo.GetInt32() : 0,
                    };
                    // If several entries share this account id, the last one becomes _meu.
                    if (anuncio.ContaId == Session.AccountId)
                        _meu = anuncio;
                    _todos.Add(anuncio);
                }
            }
        }
        catch (Exception ex)
        {
            Log.Warn("Agencia: resposta que nao entendi: " + ex.Message);
        }

        // Runs after both success and a parse error, so the view always reflects _todos.
        Filtrar();

        if (TesteModo != null)
        {
            // Needs at least two ads in the filtered list; the second one is expanded.
            if (_filtrados.Count > 1)
            {
                _aberto = _filtrados[1];
                Mostrar();
            }
            if (TesteModo == "registro")
                AbrirRegistro();
            if (TesteModo == "pedido")
                AgenciaPedido.Mostrar("Aventureiro Teste", 187, 4252, _ => { });
            TesteModo = null;
        }
    }

    /// <summary>
    /// The delete result is ignored; the reloaded list shows whether the ad is gone.
    /// </summary>
    private void AoRemover(bool ok, string texto)
    {
        Atualizar();
    }

    /// <summary>
    /// Os anuncios chegam assim, conferido na resposta real do servidor:
    /// <c>{"status":"success","data":[{"AID":1,"GID":99,"CharName":"...","MinLV":1,"MaxLV":99,
    /// "Memo":"...","Type":3,"Tanker":0,"Dealer":1,"Healer":0,"Assist":0}],
    /// "page":1,"size":1,"total":1,"picPath":{...}}</c>
    /// </summary>
    internal sealed class Anuncio
    {
        /// <summary>
        /// Leader's account id: it identifies the player's own ad and is passed, with PersonagemId,
        /// to PedirEntrada.
        /// </summary>
        public uint ContaId;
        public uint PersonagemId;
        public string Lider = "";
        public string Recado = "";
        /// <summary>
        /// Indexes match the Funcoes table and the server keys Tanker, Dealer, Healer and Assist.
        /// </summary>
        public bool[] Funcoes = new bool[4];
        public int NivelMin;
        public int NivelMax;
        /// <summary>
        /// Index into Objetivos; 0 when the reply has no Type.
        /// </summary>
        public int Objetivo;
    }
}
