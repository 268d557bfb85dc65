/*
 * Runs the character selection screen: a list of slots, keyboard shortcuts, and the dialogs for
 * deleting a character. _Ready builds the background, the language toggle and the PIN button, and
 * subscribes to the GameClient events for the character list, errors, notices and deletion
 * outcomes. _ExitTree removes those same handlers. Arrow keys move the selection around the slots
 * and Enter enters the game, but both are blocked while a dialog (_sobreposicao) or another
 * overlay child is open. The deletion steps are mark, countdown with cancel, and a final
 * confirmation by birth date or e-mail. Each step opens through AbrirDialogo, which first closes
 * the previous one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Godot;
using EvneVik.Core;
using EvneVik.Game;
using EvneVik.Resources;
using EvneVik.World;
using static EvneVik.UI.LoginScreen;

namespace EvneVik.UI;

/// <summary>Tela de seleção de personagem: lista, atalhos de teclado e diálogos de exclusão.</summary>
public partial class CharSelectScreen : Control
{
    /// <summary>
    /// Crops a region of win_make.bmp and turns it into a soft-edged title texture, or returns null
    /// when the image cannot be loaded.
    /// </summary>
    private static Texture2D TituloWinMake(Rect2I regiao, bool suaveDireita, bool suaveEsquerda, float suave)
    {
        Image img = ResourceCache.GetTexture(LoginScreen.UiDir + "login_interface\\win_make.bmp")?.GetImage(); if (img == null) { return null; } img = img.GetRegion(regiao); img.Convert(Image.Format.Rgba8);
        // Alpha pelo canal mais escuro (fundo claro some) e borda macia embaixo e nos lados pedidos (`suave` px).
        int largura = img.GetWidth(); for (int altura = img.GetHeight() , py = 0; py < altura; py++) { for (int px = 0; px < largura; px++) { Color cor = img.GetPixel(px, py); float minimo = Mathf.Min(cor.R, Mathf.Min(cor.G, cor.B)); float opaco = Mathf.Clamp((1f - minimo) * 3.2f, 0f, 1f); float borda = Mathf.Clamp((altura - 1 - py) / suave, 0f, 1f); if (suaveDireita) { borda = Mathf.Min(borda, Mathf.Clamp((largura - 1 - px) / suave, 0f, 1f)); } if (suaveEsquerda) { borda = Mathf.Min(borda, Mathf.Clamp(px / suave, 0f, 1f)); } img.SetPixel(px, py, new Color(cor.R, cor.G, cor.B, opaco * borda)); } }
        return ImageTexture.CreateFromImage(img);
    }

    /// <summary>
    /// Builds a silhouette mask from a region of a UI image. A pixel becomes opaque white only when
    /// its alpha is above 0.5 and the predicate accepts its colour; every other pixel becomes fully
    /// transparent white. Returns null when the image cannot be loaded.
    /// </summary>
    private static Texture2D MascaraBranca(string arquivo, Rect2I regiao, Func<Color, bool> manter)
    {
        Image img = ResourceCache.GetTexture(LoginScreen.UiDir + arquivo)?.GetImage(); if (img == null) { return null; } img = img.GetRegion(regiao); img.Convert(Image.Format.Rgba8);
        for (int py = 0; py < img.GetHeight(); py++) { for (int px = 0; px < img.GetWidth(); px++) { Color cor = img.GetPixel(px, py); img.SetPixel(px, py, cor.A > 0.5f && manter(cor) ? Colors.White : new Color(1f, 1f, 1f, 0f)); } }
        return ImageTexture.CreateFromImage(img);
    }

    /// <summary>Carrega a textura e torna transparente o magenta de cor-chave.</summary>
    private static Texture2D SemCorChave(string arquivo)
    {
        // Unlike the two helpers above, this one works on the whole image without cropping.
        Image img = ResourceCache.GetTexture(LoginScreen.UiDir + arquivo)?.GetImage(); if (img == null) { return null; } img.Convert(Image.Format.Rgba8);
        // The thresholds (R and B above 0.94, G below 0.08) also catch near-magenta pixels, not
        // only exact magenta. Other pixels keep their colour and alpha.
        for (int py = 0; py < img.GetHeight(); py++) { for (int px = 0; px < img.GetWidth(); px++) { Color cor = img.GetPixel(px, py); if (cor.R > 0.94f && cor.G < 0.08f && cor.B > 0.94f) { img.SetPixel(px, py, new Color(1f, 1f, 1f, 0f)); } } }
        return ImageTexture.CreateFromImage(img);
    }

    /// <summary>
    /// Fills the polygon that EstiloV3.Cantos builds from ret and canto, with per-vertex colours
    /// that EstiloV3.Degrade computes between the start and end colours.
    /// </summary>
    private static void DesenharDegrade(CanvasItem alvo, Rect2 ret, Color corInicio, Color corFim, float canto) { Vector2[] pontos = EstiloV3.Cantos(ret, canto); alvo.DrawPolygon(pontos, EstiloV3.Degrade(pontos, ret, corInicio, corFim)); }

    /// <summary>Fonte pesada do jogo (Arial Black e similares).</summary>
    private static Font FonteJogo
    {
        // Created on first access and cached in _fonte. The system picks the first installed name
        // from the list, in order.
        get { return _fonte ?? (_fonte = new SystemFont { FontNames = new[] { "Arial Black", "Segoe UI Black", "Verdana", "Arial" }, FontWeight = 900, Antialiasing = TextServer.FontAntialiasing.Gray }); }
    }
    static float TamanhoBase { get { return 844f; } }
    static float TamanhoPainel { get { return 550f; } }
    /// <summary>
    /// With these values: 2 * (844 - 18 - 550) = 552.
    /// </summary>
    static float TamanhoLivre { get { return 2f * (TamanhoBase - 18f - TamanhoPainel); } }

    public override void _Ready()
    {
        // The background is added first so every later child draws above it.
        SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect); AddChild(new ThemedBackground(ClientConfig.Fora("assets/login_bg.jpg"), fromDisk: true, blur: true));
        // The veil ignores the mouse so that clicks pass through to the controls beneath it.
        AddChild(new VeuDoFundo { MouseFilter = Control.MouseFilterEnum.Ignore }); MontarSelecaoHeranca();
        // Switching language re-renders the countdown, because its text goes through Lang.
        LanguageToggle toggle = new LanguageToggle { Changed = () => { AtualizarContagem(); } };
        toggle.SetAnchorsPreset(Control.LayoutPreset.TopRight, false); toggle.OffsetLeft = -90f; toggle.OffsetRight = -16f; toggle.OffsetTop = 16f; toggle.OffsetBottom = 46f;
        AddChild(toggle);
        // Starts hidden. _Process decides its visibility and text on every frame.
        _botaoPin = new BotaoPerigo { Texto = Lang.T("Trocar PIN"), Visible = false, Apertou = () => GameClient.Instance.TrocarPin() };
        _botaoPin.SetAnchorsPreset(Control.LayoutPreset.TopRight, false); _botaoPin.OffsetLeft = -214f; _botaoPin.OffsetRight = -100f; _botaoPin.OffsetTop = 12f; _botaoPin.OffsetBottom = 50f;
        AddChild(_botaoPin);
        // Every subscription here is mirrored in _ExitTree. A new handler must be removed there
        // too, so the events stop calling this screen after it leaves the tree.
        GameClient.Instance.CharListChanged += AtualizarLista; GameClient.Instance.CharError += MostrarErro; GameClient.Instance.CharAviso += MostrarAviso;
        GameClient.Instance.ExclusaoSemResposta += AoExclusaoSemResposta; GameClient.Instance.ExclusaoMarcada += AoExclusaoMarcada;
        // Reposicionar returns early until _telaSelecao exists, so calling it here is harmless if
        // the panel is not built yet.
        AtualizarLista(); Reposicionar(); GetViewport().SizeChanged += Reposicionar;
        // Deferred so the create flow starts only after _Ready has finished.
        if (TestOpenCreate) { Callable.From(CriarNaProximaVaga).CallDeferred(); }
        if (TestTrocar) { adiantarDesenho(); }
    }

    /// <summary>
    /// Logs frames longer than 80 ms during the first 6 s after _abriuEm. For example, a 95 ms gap
    /// at 4200 ms is logged. The first frame is skipped because _ultimoQuadroMs is still 0. The PIN
    /// button shows only when a PIN is active and no dialog is open, and it is redrawn only when
    /// its text changes. Once per second, if any character is marked, the cards, the name box and
    /// the open countdown are refreshed.
    /// </summary>
    public override void _Process(double d) { ulong agora = Time.GetTicksMsec(); if (_ultimoQuadroMs > 0UL && agora - _abriuEm < 6000UL && agora - _ultimoQuadroMs > 80UL) { Log.Info($"[charsel] quadro lento: {agora - _ultimoQuadroMs} ms (aos {agora - _abriuEm} ms)"); } _ultimoQuadroMs = agora; if (_botaoPin != null) { _botaoPin.Visible = GameClient.Instance.PinAtivo && _sobreposicao == null; string textoPin = Lang.T(GameClient.Instance.SemPin ? "Criar PIN" : "Trocar PIN"); if (_botaoPin.Texto != textoPin) { _botaoPin.Texto = textoPin; _botaoPin.QueueRedraw(); } }        ulong desdeUltimo = agora - _ultimoRefrescoMs; if (desdeUltimo >= 1000UL) { _ultimoRefrescoMs = agora; if (Session.Characters.Values.Any(c => c.MarcadoParaApagar)) { CartaoChar[] cards = _quadros; foreach (CartaoChar card in cards) { card?.QueueRedraw(); } _caixaDeNome?.QueueRedraw(); AtualizarContagem(); } } }
    /// <summary>
    /// Guards against a resize arriving before the selection panel exists or after it has been
    /// freed.
    /// </summary>
    private void Reposicionar() { if (_telaSelecao == null || !GodotObject.IsInstanceValid(_telaSelecao)) { return; } Centralizar(); }
    public override void _ExitTree() { GameClient.Instance.CharListChanged -= AtualizarLista; GameClient.Instance.CharError -= MostrarErro; GameClient.Instance.CharAviso -= MostrarAviso; GameClient.Instance.ExclusaoSemResposta -= AoExclusaoSemResposta; GameClient.Instance.ExclusaoMarcada -= AoExclusaoMarcada; Viewport viewport = GetViewport(); if (viewport != null) { viewport.SizeChanged -= Reposicionar; } }

    /// <summary>Enter (ou o Enter do teclado numérico) entra com o personagem selecionado.
    /// Ignorado com um diálogo ou overlay aberto.</summary>
    public override void _UnhandledInput(InputEvent e)
    {
        // Enter reaches this handler only if no focused control consumed it first.
        if (_sobreposicao != null || OverlayAberto) { return; }
        if (e is InputEventKey ev && ev.Pressed && !ev.Echo)
        {
            if (ev.Keycode == Key.Enter || ev.Keycode == Key.KpEnter)
            {
                Entrar(); GetViewport().SetInputAsHandled();
            }
        }
    }

    /// <summary>true com um overlay aberto por cima da tela.</summary>
    private bool OverlayAberto { get { return GetChildren().Any(c => c is Control co && co.Visible && co.MouseFilter != Control.MouseFilterEnum.Ignore && !(co is LanguageToggle) && co != _botaoPin && co != _telaSelecao); } }

    /// <summary>
    /// Arrows are handled in _Input, so they move the selection before GUI controls receive the
    /// key. Echo is not filtered here, so holding an arrow keeps stepping.
    /// </summary>
    public override void _Input(InputEvent e)
    {
        if (_sobreposicao != null || !IsVisibleInTree() || OverlayAberto) { return; }
        if (!(e is InputEventKey ev) || !ev.Pressed) { return; }
        Control foco = GetViewport().GuiGetFocusOwner();
        // Covers any focused LineEdit or TextEdit.
        if (foco is LineEdit || foco is TextEdit) { return; }                // digitando num campo: as setas ficam com ele
        // Left and Up step back; Right and Down step forward. Any other key gives 0 and is
        // ignored.
        int deltaSlot = (ev.Keycode == Key.Left || ev.Keycode == Key.Up) ? -1 : (ev.Keycode == Key.Right || ev.Keycode == Key.Down) ? 1 : 0;
        if (deltaSlot == 0) { return; }
        MoverSelecao(deltaSlot); GetViewport().SetInputAsHandled();
    }

    /// <summary>
    /// Wraps around the slots. With 9 slots, stepping -1 from 0 gives (0 - 1 + 9) % 9 = 8. No
    /// selection (-1) counts as slot 0, so the first press lands on slot 1 or on the last slot.
    /// </summary>
    private void MoverSelecao(int passo) { int total = Slots; MostrarVaga((((_selected < 0 ? 0 : _selected) + passo) + total) % total, false); }
    private void MostrarErro(string texto) { _selecaoStatus.SetError(texto); }
    private void MostrarAviso(string texto) { _selecaoStatus.SetInfo(texto); }

    // === Seleção ============================================================
    private void Entrar()
    {
        // A character marked for deletion is refused here, before any request is sent.
        if (_selected >= 0 && Session.Characters.TryGetValue(_selected, out CharInfo info) && info.MarcadoParaApagar) { _selecaoStatus.SetError(Lang.T("Este personagem esta marcado para exclusao. Cancele a exclusao para jogar com ele.")); return; }
        // Nothing happens when the selected slot is empty.
        if (_selected >= 0 && Session.Characters.ContainsKey(_selected)) { _selecaoStatus.SetBusy("Entrando no mapa..."); GameClient.Instance.SelectChar(_selected); }
    }
    private void GirarDirecao(int passo)
    {
        // There are 8 facings. Adding 8 keeps the value non-negative, so 0 with step -1 becomes 7.
        _direcaoDosBonecos = (_direcaoDosBonecos + passo + 8) % 8;
        // info is null for an empty slot and is still passed to the preview.
        Session.Characters.TryGetValue(_selected, out CharInfo info); _preview?.Show(info, _direcaoDosBonecos);
    }

    // === Controle de slots / criação ========================================
    private int SlotLivre()
    {
        // Whatever the server reports, the slot limit is kept between 3 and 15.
        int maximo = Math.Clamp(Session.MaxSlots, 3, 15);
        // If the selection already sits on an empty slot, that slot wins over the first free one.
        if (_selected >= 0 && !Session.Characters.ContainsKey(_selected)) { return _selected; } // já está num vazio (ex.: acabou de criar)
        // Returns the lowest empty slot below the limit, or -1 when all are taken.
        for (int slot = 0; slot < maximo; slot++) { if (!Session.Characters.ContainsKey(slot)) { return slot; } }
        return -1;
    }

    private void AtualizarLista()
    {
        RefrescarSelecao();
        // Sprite warm-up is skipped when TestSemAdiantar is set.
        if (!TestSemAdiantar) { PreAquecer(); }
    }

    private void PreAquecer()
    {
        // aquece os sprites dos personagens numa thread, fora da main
        List<CharInfo> alvos = Session.Characters.OrderBy(x => x.Key).Select(x => x.Value).ToList();
        // The list is built on the main thread first, so the background task never enumerates
        // Session.Characters itself. The task is not awaited.
        Task.Run(() => adiantarSprites(alvos));
    }

    private void Selecionar(int slot, bool imediato = false) { MostrarVaga(slot, imediato); }

    /// <summary>Distribui os personagens pelos cards em volta do cursor, sem repetir nenhum;
    /// clicar num card seleciona o personagem dele.</summary>
    private void DistribuirCards()
    {
        // Character slots in ascending order; the cards are placed relative to this order.
        List<int> IDsEmOrdemEstática = Session.Characters.Keys.OrderBy(createKey => createKey).ToList();
        // -1 when the selected slot has no character. Every card is then hidden.
        int posicaoCursor = IDsEmOrdemEstática.IndexOf(_selected);
        int totalOpções = IDsEmOrdemEstática.Count;
        // Seeded with the selection so the selected character never appears on a card.
        HashSet<int> engodosDetectados = new HashSet<int> { _selected };
        // Cards are visited by relative position, then by the slot of the character they last
        // showed.
        foreach ((SpritePreview previa, RotuloClicavel rotuloSprite, int posicaoRelativa) in _previewsAnimados.OrderBy(j => j.Item3).ThenBy(pair => pair.Item1.Info?.Slot ?? 0)) {
            int idParaExibir = -1;
            if (posicaoCursor >= 0 && totalOpções > 1) {
                // The double modulo handles negative offsets. With slots [0, 2, 5], cursor index 0
                // and offset -1, ((0 - 1) % 3 + 3) % 3 = 2, which gives slot 5.
                int posiçãoPrévia = IDsEmOrdemEstática[((posicaoCursor + posicaoRelativa) % totalOpções + totalOpções) % totalOpções];
                // With few characters, several offsets wrap to the same slot. Only the first card
                // keeps it and the rest stay at -1.
                if (engodosDetectados.Add(posiçãoPrévia)) { idParaExibir = posiçãoPrévia; }
            }
            // A lookup with -1 finds nothing, so inf is null and the card and its label are
            // hidden.
            Session.Characters.TryGetValue(idParaExibir, out CharInfo inf);
            previa.Visible = rotuloSprite.Visible = inf != null;
            if (inf != null) { previa.Show(inf, _direcaoDosBonecos); }
            // idParaExibir is a fresh local on each iteration, so every click action captures its
            // own slot.
            rotuloSprite.AoClicar = idParaExibir >= 0 ? new Action(() => Selecionar(idParaExibir)) : null;
        }
    }

    // === Diálogos ============================================================
    private (Control, ThemedCard, VBoxContainer) AbrirDialogo(string titulo, float largura)
    {
        // Closing first keeps one dialog at a time. The dim backdrop is the overlay root and the
        // card is its child, so freeing the backdrop removes the whole dialog.
        FecharDialogo(); ColorRect fundo = new ColorRect { Color = new Color(0f, 0f, 0f, 0.55f) }; fundo.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect); AddChild(fundo);
        ThemedCard card = new ThemedCard { Title = titulo }; card.SetAnchorsPreset(Control.LayoutPreset.Center); fundo.AddChild(card);
        VBoxContainer corpo = new VBoxContainer { Position = new Vector2(22f, 42f), CustomMinimumSize = new Vector2(largura - 44f, 0f) }; corpo.AddThemeConstantOverride("separation", 10); card.AddChild(corpo);
        // The card height is the body height plus 58 + 22. It is centred on the viewport,
        // converted into the backdrop's local coordinates.
        Action ajustar = () => { card.Size = new Vector2(largura, corpo.Size.Y + 58f + 22f); card.Position = fundo.GetScreenTransform().AffineInverse() * GetViewportRect().Size / 2f - card.Size / 2f; };
        corpo.MinimumSizeChanged += ajustar;
        // Also run once deferred, after the body has had its first layout.
        Callable.From(ajustar).CallDeferred();
        // While this is set, both key handlers do nothing and the PIN button is hidden.
        _sobreposicao = fundo; return (fundo, card, corpo);
    }
    /// <summary>
    /// Clearing the detail references stops AtualizarContagem from touching the freed dialog.
    /// Controls listed in _controlesExtras are shown again and the list is emptied.
    /// </summary>
    private void FecharDialogo() { _sobreposicao?.QueueFree(); _sobreposicao = null; _previewDetalhe = null; _animacao = null; _rotuloDetalhe = null; _personagemDetalhe = null; _botaoDetalhe = null; foreach (Control co in _controlesExtras) { if (GodotObject.IsInstanceValid(co)) { co.Visible = true; } } _controlesExtras.Clear(); }

    private void AoClicarSlot(int slot) { Selecionar(slot); }

    /// <summary>Texto da contagem até poder apagar o personagem; vazio se ele não está marcado.</summary>
    public static string TextoDaContagem(CharInfo c, bool curto = false) { DateTime? apagaEm = c?.ApagaEm; DateTime prazo; if (apagaEm.HasValue) { prazo = apagaEm.GetValueOrDefault(); } else { return ""; } TimeSpan falta = prazo - DateTime.Now; if (falta <= TimeSpan.Zero) { return Lang.T(curto ? "Pode apagar" : "Ja pode apagar de vez."); } string texto = falta.TotalDays >= 1 ? Lang.F("{0}d {1}h", (int)falta.TotalDays, falta.Hours.ToString("00")) : $"{(int)falta.TotalHours:00}:{falta.Minutes:00}:{falta.Seconds:00}"; return curto ? texto : Lang.F("Faltam {0} para poder apagar.", texto); }

    /// <summary>Marcar o personagem selecionado para exclusão, ou apagá-lo na hora pelo e-mail da conta.</summary>
    private void PedirExclusao()
    {
        // Does nothing when the selected slot has no character.
        if (!Session.Characters.TryGetValue(_selected, out CharInfo c)) { return; }
        if (c.MarcadoParaApagar) { MostrarContagem(c); return; }             // ja marcada: abre so a contagem + cancelar
        var (_, _, z) = AbrirDialogo(Lang.T("Apagar personagem"), 440f);
        z.AddChild(CreateLabel(Lang.F("Marcar {0} (Nv {1}) para exclusao?", Enc.ToDisplay(c.Name), c.BaseLevel), new Color(1f, 0.75f, 0.7f, 1f), 13));
        z.AddChild(CreateLabel(Lang.T("O personagem fica marcado pelo prazo do servidor e nao pode ser usado. Depois do prazo, voce confirma com a data de nascimento da conta. Antes disso, voce ainda pode cancelar."), new Color(1f, 1f, 1f, 0.8f), 12));
        HBoxContainer hBoxContainer = new HBoxContainer { Alignment = BoxContainer.AlignmentMode.End }; HBoxContainer ac = hBoxContainer; ac.AddThemeConstantOverride("separation", 8);
        // The e-mail option opens its own dialog, replacing this one.
        Button button = UiTheme.Button(Lang.T("Apagar com e-mail"), () => ApagarComEmail(c)); button.CustomMinimumSize = new Vector2(150f, 36f); button.TooltipText = Lang.T("Jeito antigo: apaga na hora com o e-mail da conta, se o servidor deixar."); Button ak = UiTheme.Button(Lang.T("Cancelar"), FecharDialogo); ak.CustomMinimumSize = new Vector2(100f, 36f);
        // Sends the mark request and leaves the dialog open. The result arrives through
        // ExclusaoMarcada or ExclusaoSemResposta.
        Button button2 = UiTheme.Button(Lang.T("Marcar"), () => GameClient.Instance.MarcarExclusao(c.CharId), true); button2.CustomMinimumSize = new Vector2(100f, 36f);
        ac.AddChild(button);
        ac.AddChild(ak);
        ac.AddChild(button2);
        z.AddChild(ac);
    }
    /// <summary>Diálogo de um personagem já marcado: contagem regressiva, cancelar a exclusão
    /// e o "Apagar de vez", que só fica ativo depois do prazo.</summary>
    private void MostrarContagem(CharInfo c)
    {
        var (_, _, z) = AbrirDialogo(Lang.T("Exclusao de personagem"), 440f);
        z.AddChild(CreateLabel(Lang.F("{0} (Nv {1}) ja esta marcado para exclusao.", Enc.ToDisplay(c.Name), c.BaseLevel), new Color(1f, 0.75f, 0.7f, 1f), 13));
        // Storing the label and the character lets _Process and the language toggle refresh the
        // countdown while this dialog is open.
        _rotuloDetalhe = CreateLabel("", new Color(1f, 0.86f, 0.55f, 1f), 15); _personagemDetalhe = c; z.AddChild(_rotuloDetalhe);
        HBoxContainer hBoxContainer = new HBoxContainer { Alignment = BoxContainer.AlignmentMode.End }; HBoxContainer ac = hBoxContainer; ac.AddThemeConstantOverride("separation", 8);
        Button button = UiTheme.Button(Lang.T("Fechar"), FecharDialogo); button.CustomMinimumSize = new Vector2(90f, 36f);
        Button button2 = UiTheme.Button(Lang.T("Cancelar exclusao"), () => GameClient.Instance.CancelarExclusao(c.CharId)); button2.CustomMinimumSize = new Vector2(150f, 36f);
        // Its enabled state is set by the AtualizarContagem call at the end.
        _botaoDetalhe = UiTheme.Button(Lang.T("Apagar de vez"), () => ConfirmarExclusao(c), true); _botaoDetalhe.CustomMinimumSize = new Vector2(130f, 36f);
        ac.AddChild(button);
        ac.AddChild(button2);
        ac.AddChild(_botaoDetalhe);
        z.AddChild(ac); AtualizarContagem();
    }
    /// <summary>Atualiza a contagem e liga o "Apagar de vez" so
    /// quando o prazo venceu. Chamado pelo _Process e ao abrir o dialogo.</summary>
    private void AtualizarContagem()
    {
        // Returns when no countdown dialog is open, or when its label has been freed.
        if (_personagemDetalhe == null || _rotuloDetalhe == null || !GodotObject.IsInstanceValid(_rotuloDetalhe)) { return; }
        _rotuloDetalhe.Text = TextoDaContagem(_personagemDetalhe);
        // Enabled only when the character reports that it can be deleted now.
        if (_botaoDetalhe != null && GodotObject.IsInstanceValid(_botaoDetalhe)) { _botaoDetalhe.Disabled = !_personagemDetalhe.PodeApagarAgora; }
    }
    /// <summary>Última confirmação da exclusão: pede a data de nascimento (AAMMDD) ou o e-mail da conta.</summary>
    private void ConfirmarExclusao(CharInfo c)
    {
        var (_, _, z) = AbrirDialogo(Lang.T("Apagar de vez"), 440f);
        z.AddChild(CreateLabel(Lang.F("Apagar {0} (Nv {1}) para sempre?\nEssa acao nao pode ser desfeita.", Enc.ToDisplay(c.Name), c.BaseLevel), new Color(1f, 0.75f, 0.7f, 1f), 13));
        z.AddChild(LoginScreen.Caption(Lang.T("DATA DE NASCIMENTO DA CONTA (AAMMDD) OU O E-MAIL"))); ThemedField campo = new ThemedField(ThemedField.IconKind.Mail, false); campo.Edit.PlaceholderText = Lang.T("ex.: 950321 - em branco se a conta nao tem"); z.AddChild(campo);
        Label erro = CreateLabel("", new Color(1f, 0.6f, 0.55f, 1f), 11); z.AddChild(erro);
        HBoxContainer hBoxContainer = new HBoxContainer { Alignment = BoxContainer.AlignmentMode.End }; HBoxContainer ac = hBoxContainer; ac.AddThemeConstantOverride("separation", 8);
        // Whatever is typed is sent unchanged, including an empty string.
        Action apagar = () => GameClient.Instance.DeleteChar(c.CharId, campo.Edit.Text);
        // Going back rebuilds the countdown dialog, which replaces this one.
        Button button = UiTheme.Button(Lang.T("Voltar"), () => MostrarContagem(c)); button.CustomMinimumSize = new Vector2(110f, 36f);
        Button button2 = UiTheme.Button(Lang.T("Apagar"), apagar, true); button2.CustomMinimumSize = new Vector2(120f, 36f);
        ac.AddChild(button);
        ac.AddChild(button2);
        z.AddChild(ac);
        // Pressing Enter in the field also deletes. Focus is requested deferred, after the dialog
        // has been added.
        campo.Edit.TextSubmitted += texto => apagar(); campo.Edit.CallDeferred(Control.MethodName.GrabFocus);
    }
    /// <summary>Apaga na hora com o e-mail da conta.</summary>
    private void ApagarComEmail(CharInfo c)
    {
        var (_, _, z) = AbrirDialogo(Lang.T("Apagar personagem"), 420f);
        z.AddChild(CreateLabel(Lang.F("Tem certeza que deseja apagar {0} (Lv {1})?\nEssa acao nao pode ser desfeita.", Enc.ToDisplay(c.Name), c.BaseLevel), new Color(1f, 0.75f, 0.7f, 1f), 13));
        // These texts and the button labels below are not passed through Lang.
        z.AddChild(LoginScreen.Caption("E-MAIL DA CONTA (EM BRANCO SE VOCE NUNCA DEFINIU)")); ThemedField campo = new ThemedField(ThemedField.IconKind.Mail, false); campo.Edit.PlaceholderText = "deixe em branco"; z.AddChild(campo);
        HBoxContainer hBoxContainer = new HBoxContainer { Alignment = BoxContainer.AlignmentMode.End }; HBoxContainer ac = hBoxContainer; ac.AddThemeConstantOverride("separation", 8);
        Button button = UiTheme.Button("Cancelar", FecharDialogo); button.CustomMinimumSize = new Vector2(120f, 36f);
        // Sends the typed e-mail unchanged, including an empty one.
        Button button2 = UiTheme.Button("Apagar", () => GameClient.Instance.DeleteChar(c.CharId, campo.Edit.Text), true); button2.CustomMinimumSize = new Vector2(120f, 36f);
        ac.AddChild(button);
        ac.AddChild(button2);
        z.AddChild(ac);
        campo.Edit.CallDeferred(Control.MethodName.GrabFocus);
    }
    /// <summary>O servidor nao respondeu a marcacao: oferece apagar pelo e-mail da conta.</summary>
    private void AoExclusaoSemResposta(uint charId)
    {
        // The error is shown even if no character matches the id.
        _selecaoStatus.SetError(Lang.T("O servidor nao respondeu a marcacao. Use o e-mail da conta para apagar."));
        // The first character with this id gets the e-mail dialog.
        foreach (CharInfo c in Session.Characters.Values) { if (c.CharId == charId) { ApagarComEmail(c); return; } }
    }
    /// <summary>Marcacao confirmada: se o personagem ja pode ser apagado, abre a confirmacao final.</summary>
    private void AoExclusaoMarcada(uint charId)
    {
        foreach (CharInfo c in Session.Characters.Values)
        {
            if (c.CharId == charId)
            {
                // When the deadline has not passed yet, nothing opens and the current dialog stays
                // as it is.
                if (c.PodeApagarAgora) { ConfirmarExclusao(c); }
                return;
            }
        }
    }
}
