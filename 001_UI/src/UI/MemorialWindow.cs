/*
 * Shows a countdown window for the memorial dungeon instance the player entered, with its overall
 * deadline, its closes-when-empty deadline, level, coin reward, how many group members are inside,
 * and a button that asks the server to destroy it. Callers push state in through Mostrar,
 * NovoLimite and Acabou. _Process calls Atualizar every half second, and _Draw paints everything
 * from the fields. The window can collapse into a pill that keeps its right edge, handled in
 * _GuiInput. A player close while an instance is set stops Mostrar from reopening it until the
 * instance name changes or the shortcut is used.
 */
using System;
using System.Linq;
using Godot;
using EvneVik.Core;
using EvneVik.Game;
using EvneVik.Net;

namespace EvneVik.UI;

/// <summary>
/// Janela da Masmorra Memorial (mockup v3). Mostra a instancia em que eu
/// entrei, os tempos dela e, se eu for o lider, pode pedir para destrui-la.
/// </summary>
public partial class MemorialWindow : ThemedWindow
{
    /// <summary>
    /// Layout metrics in pixels. AlturaJanela also bounds the footer strip, and the mini pill uses
    /// LarguraMin by AlturaMin.
    /// </summary>
    private const float LarguraJanela = 290f;
    private const float AlturaJanela = 318f;
    private const float Margem = 13f;
    private const float AlturaBanner = 84f;
    private const float AlturaTempos = 92f;
    private const float AlturaInfo = 38f;
    private const float LarguraMin = 210f;
    private const float AlturaMin = 36f;
    /// <summary>
    /// Created in Montar. Atualizar and _Draw dereference it with !, so Montar must run first,
    /// which Criar ensures.
    /// </summary>
    private Button? _destruir;
    /// <summary>
    /// Null means there is no instance to show. Mostrar compares against it to detect a new
    /// instance.
    /// </summary>
    private string? _instancia;
    /// <summary>
    /// Deadlines in Unix seconds. Zero or less means no deadline, because Restante then returns 0.
    /// </summary>
    private long _fim;
    private long _fimVazia;
    /// <summary>
    /// Largest remaining time seen since the instance changed. It is the denominator of each bar's
    /// fill, so the bar drains from whatever value was first observed.
    /// </summary>
    private long _totalFim;
    private long _totalVazia;
    /// <summary>
    /// -1 marks unknown data when InstanciasWindow has no entry for the instance.
    /// </summary>
    private int _nivel = -1;
    private int _premio = -1;
    /// <summary>
    /// Seconds until the next Atualizar. _t accumulates visible time and drives the one-second
    /// blink.
    /// </summary>
    private double _relogio;
    private double _t;
    /// <summary>
    /// Set by Close while an instance is active. It blocks the automatic opening in Mostrar.
    /// </summary>
    private bool _fechadaPeloJogador;
    private bool _mini;
    /// <summary>
    /// True while the mouse is within 10 px of CentroMin in full mode.
    /// </summary>
    private bool _sobreMin;
    private Texture2D? _imagem;
    /// <summary>
    /// One-shot hook: the next Mostrar clears it and schedules PedirDestruir three seconds later.
    /// </summary>
    public static bool TesteDestruir;
    /// <summary>
    /// Global mouse position of the last left press while minimized, used to tell a click from a
    /// drag.
    /// </summary>
    private Vector2 _apertou;

    /// <summary>
    /// Vertical layout: banner at 40, time card at 40+84+8=132, info boxes at 132+92+8=232, footer
    /// at 272. CentroMin is the center of the minimize circle in local coordinates.
    /// </summary>
    private float BannerY => 40f;
    private float TemposY => BannerY + AlturaBanner + 8f;
    private float InfoY => TemposY + AlturaTempos + 8f;
    private float RodapeY => 272f;
    private Vector2 CentroMin => new Vector2(246f, 19f);

    /// <summary>
    /// The window is added under raiz before Montar runs. Callers should use this instead of the
    /// constructor so _destruir exists.
    /// </summary>
    public static MemorialWindow Criar(Control raiz)
    {
        var w = new MemorialWindow { Title = Lang.T("Masmorra Memorial"), V3 = true };
        raiz.AddChild(w);
        w.Montar();
        return w;
    }

    private void Montar()
    {
        // Places the destroy button at the footer's right: x = 290-13-92 = 185, y = 272+8 = 280.
        Size = new Vector2(LarguraJanela, AlturaJanela);
        _destruir = EstiloV3.BotaoV3(Lang.T("Destruir"), PedirDestruir);
        _destruir.AddThemeColorOverride("font_color", EstiloV3.Vermelho);
        _destruir.AddThemeColorOverride("font_hover_color", EstiloV3.Vermelho);
        _destruir.Position = new Vector2(LarguraJanela - Margem - 92f, RodapeY + 8f);
        _destruir.Size = new Vector2(92f, 28f);
        AddChild(_destruir);
    }

    /// <summary>
    /// Abre ou atualiza (as janelas duram uma sessao inteira, o que esta valendo
    /// e a instancia atual).
    /// </summary>
    public void Mostrar(string nome, long fim, long fimVazia)
    {
        // True on the first call, when _instancia is still null, and whenever a different instance
        // name arrives. A repeat with the same name only refreshes the deadlines.
        var noMapa = nome != _instancia;
        _instancia = nome;
        _fim = fim;
        _fimVazia = fimVazia;
        if (noMapa)
        {
            // A new instance clears the player-closed flag and the bar totals, so both bars start
            // full again.
            _fechadaPeloJogador = false;
            _totalFim = _totalVazia = 0;
            var dados = InstanciasWindow.DadosDaInstancia(nome);
            _imagem = dados?.Imagem;
            _nivel = dados?.Nivel ?? -1;
            _premio = dados?.TotalMoeda ?? -1;
        }

        // Atualizar runs before opening so the button state and the totals are current for the
        // first draw.
        Atualizar();
        // Opens only when not already visible and not closed by the player. The window appears
        // with its right edge 14 px from the viewport's right, at y=300.
        if (!_fechadaPeloJogador && !Visible)
        {
            var view = UiTheme.ViewSize(this);
            Open(new Vector2(view.X - Size.X - 14f, 300f));
        }

        // The flag is cleared before the timer is created, so only one destroy request is
        // scheduled per set.
        if (TesteDestruir)
        {
            TesteDestruir = false;
            GetTree()
                .CreateTimer(3d, true, false, false)
                .Timeout += PedirDestruir;
        }
    }

    /// <summary>
    /// Atualiza o prazo enquanto a instancia continua a mesma, sem reabrir a
    /// janela no modo full (se o jogador a minimizou, continua minimizada).
    /// </summary>
    public void NovoLimite(long limite)
    {
        // Ignored when no instance is active, so a late limit after Acabou does not revive the
        // window. Visibility and the minimized state are left as they are.
        if (_instancia is null)
            return;
        _fim = limite;
        Atualizar();
    }

    /// <summary>
    /// A masmorra terminou no servidor: a janela nao tem mais o que mostrar.
    /// </summary>
    public void Acabou()
    {
        // The name is cleared before Close so the Close override does not mark this as a player
        // close. A later Mostrar for any instance will then open the window again.
        _instancia = null;
        if (Visible)
            Close();
    }

    /// <summary>Atalho: abre/fecha. Fechada pelo jogador, nao volta sozinha.</summary>
    public void AlternarPeloAtalho()
    {
        // When visible, closing goes through the override, which sets _fechadaPeloJogador if an
        // instance is active.
        if (Visible)
        {
            Close();
            return;
        }

        if (_instancia is null)
            return;
        // The flag is cleared first so that Mostrar, called with the same name (no reset), passes
        // its open check.
        _fechadaPeloJogador = false;
        Atualizar();
        Mostrar(_instancia, _fim, _fimVazia);
    }

    public override void Close()
    {
        // Only a close while an instance is active counts as the player's choice. Acabou clears
        // the name first to avoid this.
        if (_instancia is not null)
            _fechadaPeloJogador = true;
        base.Close();
    }

    public override void _Process(double delta)
    {
        // A hidden window neither ticks its blink clock nor refreshes.
        if (!Visible)
            return;
        _t += delta;
        // Quando estiver piscando, redesenha para a cor variar suavemente.
        var falta = Math.Max(0L, _fim - DateTimeOffset.UtcNow.ToUnixTimeSeconds());
        if (falta > 0 && falta <= 300) // <= 5 min
            QueueRedraw();
        // Throttles Atualizar to about twice per second.
        _relogio -= delta;
        if (_relogio > 0)
            return;
        _relogio = 0.5;
        Atualizar();
    }

    /// <summary>
    /// Example: fim = now+125 gives 125. A past fim gives 0, and fim &lt;= 0 gives 0 without
    /// reading the clock.
    /// </summary>
    private static long Restante(long fim) =>
        fim <= 0 ? 0 : Math.Max(0L, fim - DateTimeOffset.UtcNow.ToUnixTimeSeconds());

    /// <summary>
    /// Example: 3725 gives h=1, m=2, s=5, so "1:02:05". 125 gives "02:05". 0 or less gives "--:--".
    /// </summary>
    private static string Relogio(long segundos)
    {
        if (segundos <= 0)
            return "--:--";
        var h = segundos / 3600;
        var m = segundos % 3600 / 60;
        var s = segundos % 60;
        return h > 0 ? $"{h}:{m:00}:{s:00}" : $"{m:00}:{s:00}";
    }

    /// <summary>
    /// Treats the player as inside any instance when the current map name contains '@'. A null map
    /// name counts as outside.
    /// </summary>
    private static bool DentroDaInstancia() =>
        (Session.MapName ?? "").Contains('@');

    /// <summary>
    /// Totals only grow. For example, seeing 600 and then 590 leaves the total at 600, so the bar
    /// reads 590/600. If NovoLimite extends the deadline, the larger value becomes the new total.
    /// </summary>
    private void Atualizar()
    {
        _totalFim = Math.Max(_totalFim, Restante(_fim));
        _totalVazia = Math.Max(_totalVazia, Restante(_fimVazia));
        // Destroying requires being party leader and standing outside the instance. The tooltip
        // explains this when the button is disabled.
        var podeDestruir = Party.IAmLeader && !DentroDaInstancia();
        _destruir!.Disabled = !podeDestruir;
        _destruir.TooltipText = podeDestruir ? "" : Lang.T("So o lider do grupo, e fora da instancia");
        // The button is hidden in pill mode, because the pill has no footer.
        _destruir.Visible = !_mini;
        QueueRedraw();
    }

    /// <summary>Alterna entre a janela cheia e a pilula minimizada, mantendo a borda direita.</summary>
    private void Minimizar(bool mini)
    {
        // Keeps the right edge fixed. For example, x=100 at full width 290 gives a right edge of
        // 390, so the 210-wide pill moves to x=180.
        if (_mini == mini)
            return;
        var direita = Position.X + Size.X;
        _mini = mini;
        Size = mini ? new Vector2(LarguraMin, AlturaMin) : new Vector2(LarguraJanela, AlturaJanela);
        Position = new Vector2(direita - Size.X, Position.Y);
        _sobreMin = false;
        // In pill mode the whole window acts as a restore button, hence the hand cursor.
        MouseDefaultCursorShape = mini ? CursorShape.PointingHand : CursorShape.Arrow;
        Atualizar();
    }

    // Arrastar e tratado aqui (a janela nao usa a barra padrao). Sem isto, ao
    // soltar o mouse o clique "voltava" a janela para o tamanho cheio.
    public override void _GuiInput(InputEvent e)
    {
        // While minimized, every event returns before base._GuiInput. Only a left release within 5
        // px of the press position restores the full window.
        if (_mini)
        {
            // O botao age ao soltar e so se foi clique de verdade, sem mover:
            // senao arrastar o mini a partir dele virava restaurar.
            if (e is InputEventMouseButton up && up.ButtonIndex == MouseButton.Left)
            {
                if (up.Pressed)
                {
                    _apertou = up.GlobalPosition;
                }
                else if (up.GlobalPosition.DistanceTo(_apertou) < 5f)
                {
                    Minimizar(false);
                    AcceptEvent();
                }
            }

            return;
        }

        // A left press within 10 px of CentroMin, in local coordinates, collapses the window and
        // consumes the event.
        if (e is InputEventMouseButton b
            && b.Pressed
            && b.ButtonIndex == MouseButton.Left
            && b.Position.DistanceTo(CentroMin) <= 10f)
        {
            Minimizar(true);
            AcceptEvent();
            return;
        }

        // Reacts only when the pointer crosses the 10 px boundary. Entering consumes the motion.
        // Leaving falls through to base._GuiInput.
        if (e is InputEventMouseMotion motion
            && (motion.Position.DistanceTo(CentroMin) <= 10f) != _sobreMin)
        {
            _sobreMin = !_sobreMin;
            MouseDefaultCursorShape = _sobreMin ? CursorShape.PointingHand : CursorShape.Arrow;
            QueueRedraw();
            // E aqui (antes do arrastar do pai): com o botao debaixo do mouse e
            // preciso deixar o clique passar e ignorar o movimento.
            if (_sobreMin)
            {
                AcceptEvent();
                return;
            }
        }

        base._GuiInput(e);
    }

    public override void _Draw()
    {
        // correndo means 1 to 300 seconds remain. pisando is true during the first half of each
        // second of _t, giving a 1 Hz blink.
        var restante = Restante(_fim);
        var vazia = Restante(_fimVazia);
        var correndo = restante > 0 && restante <= 300; // <= 5 min
        var pisando = correndo && _t % 1.0 < 0.5;
        var nome = InstanciasWindow.NomeEmPortugues(_instancia ?? "");
        // Desenhar o conteudo da janela minimizada (so a pilula).
        if (_mini)
        {
            DesenharPilula(nome, restante, correndo, pisando);
            return;
        }

        // Pill mode returns before this line, so base._Draw draws the frame only for the full
        // window.
        base._Draw();
        // Botao de minimizar no canto superior direito do titulo.
        var bc = CentroMin;
        // A faint shadow offset 1 px down, then a disc that grows to 8.5 px and changes color on
        // hover, then a minus sign.
        DrawCircle(bc + new Vector2(0f, 1f), 8f, new Color(0f, 0f, 0f, 0.12f));
        DrawCircle(bc, _sobreMin ? 8.5f : 8f, _sobreMin ? EstiloV3.Azul : EstiloV3.Papel);
        DrawArc(bc, 8f, 0f, Mathf.Tau, 32, _sobreMin ? EstiloV3.Marinho.Lightened(0.05f) : EstiloV3.Linha, 1.2f, true);
        DrawLine(bc + new Vector2(-3.5f, 0f), bc + new Vector2(3.5f, 0f),
            _sobreMin ? Colors.White : EstiloV3.Apagado, 1.8f, true);
        var banner = new Rect2(Margem, BannerY, Size.X - Margem * 2, AlturaBanner);
        if (_imagem is not null)
        {
            // A imagem do mapa preenche a faixa do banner, sem esticar.
            var sz = _imagem.GetSize();
            // Takes a source region 58% of the image's width with the banner's aspect ratio,
            // aligned to the image's right edge and centered vertically. Example: banner 264x84
            // and image 1000x600 give a region of 580x184.8 starting at (420, 207.6).
            var escala = new Vector2(sz.X * 0.58f, sz.X * 0.58f * banner.Size.Y / banner.Size.X);
            DrawTextureRectRegion(_imagem, banner,
                new Rect2(new Vector2(sz.X - escala.X, (sz.Y - escala.Y) / 2f), escala));
        }
        else
        {
            // Without an image, a rounded gradient fill with crossed translucent lines near the
            // right edge is drawn instead.
            var caps = EstiloV3.Cantos(banner, 5f);
            DrawPolygon(caps, EstiloV3.Degrade(caps, banner,
                EstiloV3.C("3a5fae"), EstiloV3.Marinho));
            var mc = new Vector2(banner.End.X - 28f, banner.Position.Y + 26f);
            var marmore = new Color(1f, 1f, 1f, 0.3f);
            DrawLine(mc + new Vector2(-12f, -12f), mc + new Vector2(12f, 12f), marmore, 3f, true);
            DrawLine(mc + new Vector2(12f, -12f), mc + new Vector2(-12f, 12f), marmore, 3f, true);
            DrawLine(mc + new Vector2(-12f, 4f), mc + new Vector2(-4f, 12f), marmore, 2f, true);
            DrawLine(mc + new Vector2(12f, 4f), mc + new Vector2(4f, 12f), marmore, 2f, true);
        }

        // A shade from fully transparent at 30% of the banner's height to 0.8 alpha at the bottom
        // edge, drawn under the instance name.
        var y0 = new Vector2(banner.Position.X, banner.Position.Y + banner.Size.Y * 0.30f);
        DrawPolygon(new[] { y0, new Vector2(banner.End.X, y0.Y), banner.End, new Vector2(banner.Position.X, banner.End.Y) },
            new[]
            {
                new Color(0.04f, 0.06f, 0.12f, 0f),
                new Color(0.04f, 0.06f, 0.12f, 0f),
                new Color(0.04f, 0.06f, 0.12f, 0.8f),
                new Color(0.04f, 0.06f, 0.12f, 0.8f),
            });

        DrawStyleBox(EstiloV3.Caixa(new Color(0, 0, 0, 0), EstiloV3.Linha, 1, 5), banner);

        // Only a positive level shows "Nivel N+". The unknown -1 and zero both fall back to the
        // all-levels label.
        var rotuloNivel = _nivel > 0 ? Lang.T("Nivel") + " " + _nivel + "+" : Lang.T("Todos os niveis");
        Selo(new Vector2(banner.Position.X + 9f, banner.Position.Y + 8f),
            rotuloNivel, new Color(EstiloV3.Azul, 0.92f));

        DrawString(EstiloV3.F(900), new Vector2(banner.Position.X + 10f, banner.End.Y - 10f),
            nome, HorizontalAlignment.Left, banner.Size.X - 100f, 15, Colors.White);

        // Quem esta olhando: no mapa da instancia o nome do mapa tem "@".
        var dentro = DentroDaInstancia();
        var voce = dentro ? "● " + Lang.T("Dentro") : Lang.T("Fora");
        // Anchored by its right edge, 8 px in from the banner's right and 25 px above its bottom.
        Selo(new Vector2(banner.End.X - 8f, banner.End.Y - 25f), voce,
            dentro ? new Color(EstiloV3.Verde, 0.92f) : new Color(0.47f, 0.51f, 0.59f, 0.92f),
            daDireita: true);

        // Dois tempos: o da instancia e o que encerra a instancia vazia.
        var cartao = new Rect2(Margem, TemposY, Size.X - Margem * 2, AlturaTempos);
        DrawStyleBox(EstiloV3.Caixa(EstiloV3.Papel, EstiloV3.Linha, 1, 5), cartao);

        // "Sem limite" appears when _fim <= 0. The bar is 0 until a total has been seen, and the
        // palette turns red in the final five minutes.
        Cartao(cartao.Position.Y + 10, Lang.T("Tempo restante"),
            _fim > 0 ? Relogio(restante) : Lang.T("Sem limite"),
            _totalFim > 0 ? restante / (float)_totalFim : 0f,
            correndo ? EstiloV3.Vermelho : EstiloV3.Marinho,
            correndo ? (EstiloV3.C("f6a06a"), EstiloV3.C("e0473f"))
                     : (EstiloV3.C("7fa6ee"), EstiloV3.C("1c42bf")),
            cheio: true, pisando: pisando, aviso: 15);

        var vaziaMarcada = _fimVazia > 0;
        // The label changes only when an empty deadline is set and the player is outside. An unset
        // deadline dims the whole row to 0.55 alpha.
        Cartao(cartao.Position.Y + 52, Lang.T(vaziaMarcada && !dentro ? "Fecha por estar vazia em" : "Fecha se ficar vazia"),
            vaziaMarcada ? Relogio(vazia) : "--:--",
            _totalVazia > 0 ? vazia / (float)_totalVazia : 0f,
            EstiloV3.C("f39a3c"), (EstiloV3.C("f8c27a"), EstiloV3.C("f39a3c")),
            cheio: false, pisando: false, aviso: 13, carga: vaziaMarcada ? 1f : 0.55f);

        // Two boxes of 129 with a 6 px gap fill the 264 px inner width (290 - 2x13).
        const float metade = 129f;
        Quadrinho(new Rect2(Margem, InfoY, metade, AlturaInfo), Lang.T("Premio"),
            _premio > 0 ? Lang.F("{0} Moedas", _premio) : "—");
        // conosco counts online members whose map contains '@', meaning any instance map.
        // outsiders are not tested against this particular instance.
        var outros = Party.Members.Values.Count(m => m.Online);
        var conosco = Party.Members.Values.Count(m => m.Online && (m.Map ?? "").Contains('@'));
        var grupo = !Party.InParty ? "—"
            : conosco == 0 ? Lang.T("ninguem dentro")
            : Lang.F("{0} / {1} dentro", conosco, outros);
        Quadrinho(new Rect2(Margem + metade + 6, InfoY, metade, AlturaInfo), Lang.T("Grupo"), grupo);

        // Footer strip from y=272 to 312 with a 1 px top line.
        var rodapeRect = new Rect2(6, RodapeY, Size.X - 12, AlturaJanela - RodapeY - 6);
        DrawRect(rodapeRect, EstiloV3.Fundo2);
        DrawRect(new Rect2(rodapeRect.Position, new Vector2(rodapeRect.Size.X, 1f)), EstiloV3.Linha);
        // Follows the disabled state that Atualizar last set, so the text matches the button.
        var quem = _destruir!.Disabled
            ? Lang.T("Para destruir: o lider, fora da instancia")
            : Lang.T("Voce lidera o grupo");
        DrawString(EstiloV3.F(700), new Vector2(Margem, RodapeY + 26), quem,
            HorizontalAlignment.Left, 164f, 10, EstiloV3.Apagado);
    }

    /// <summary>Selo de estado sobre o banner (fundo translucido, texto claro).</summary>
    private void Selo(Vector2 p, string texto, Color fundo, bool daDireita = false)
    {
        // Badge width is the text width at size 10 plus 12 px, which leaves 6 px padding per side.
        // daDireita makes p.X the right edge.
        var larg = EstiloV3.F(900).GetStringSize(texto, HorizontalAlignment.Left, -1, 10).X + 12f;
        var r = new Rect2(daDireita ? p.X - larg : p.X, p.Y, larg, 17);
        DrawStyleBox(EstiloV3.Caixa(fundo, new Color(0, 0, 0, 0), 0, 8), r);
        DrawString(EstiloV3.F(900), new Vector2(r.Position.X + 6, r.End.Y - 4.5f), texto,
            HorizontalAlignment.Left, -1, 10, Colors.White);
    }

    /// <summary>
    /// Uma linha do cartao: icone, rotulo, tempo e a barra (drenando conforme esvazia).
    /// </summary>
    private void Cartao(float y, string rotulo, string tempo, float barra, Color corTempo,
        (Color Alto, Color Baixo) corBarra, bool cheio, bool pisando, int aviso,
        float carga = 1f)
    {
        // All colors in the row are multiplied by this white tone with alpha carga, which fades
        // the whole row at once.
        var tom = new Color(1f, 1f, 1f, carga);
        const float esquerda = 23f;
        const float bola = 11f;
        // Icon center at (34, y+13). cheio draws an hourglass; otherwise a door outline with a
        // knob.
        var caixa = new Vector2(esquerda + bola, y + 13);
        DrawCircle(caixa, bola, (pisando ? EstiloV3.C("ffe1dc") : EstiloV3.Papel) * tom);
        DrawArc(caixa, bola, 0f, Mathf.Tau, 32, (pisando ? EstiloV3.Vermelho : EstiloV3.Linha) * tom, 1f, true);
        var areia = (cheio ? EstiloV3.C("b07a2a") : EstiloV3.Apagado) * tom;
        if (cheio)
        {
            DrawLine(caixa + new Vector2(-4, -6), caixa + new Vector2(4, -6), areia, 1.5f, true);
            DrawLine(caixa + new Vector2(-4, 6), caixa + new Vector2(4, 6), areia, 1.5f, true);
            DrawLine(caixa + new Vector2(-3.5f, -6), caixa + new Vector2(3.5f, 6), areia, 1.2f, true);
            DrawLine(caixa + new Vector2(3.5f, -6), caixa + new Vector2(-3.5f, 6), areia, 1.2f, true);
        }
        else
        {
            // Porta: moldura e macaneta.
            DrawRect(new Rect2(caixa + new Vector2(-4, -6), new Vector2(8, 12)), areia, false, 1.5f);
            DrawCircle(caixa + new Vector2(2, 0.5f), 1, areia);
        }

        // The label starts at x=53, and the time is right-aligned to end at x=267 on the same
        // baseline.
        var x = esquerda + 30f;
        DrawString(EstiloV3.F(800), new Vector2(x, y + 11), rotulo, HorizontalAlignment.Left, -1,
            10, EstiloV3.Apagado * tom);
        DrawString(EstiloV3.F(900), new Vector2(x, y + 11), tempo, HorizontalAlignment.Right,
            267f - x, aviso, corTempo * tom);

        var pista = new Rect2(x, y + 19, 267f - x, 7);
        DrawStyleBox(EstiloV3.Caixa(EstiloV3.C("e3ebf7") * tom, new Color(0, 0, 0, 0), 0, 4), pista);
        // Nothing is drawn at zero. Otherwise the fraction is clamped to 0..1 and the width is
        // kept at least 7 px so the 3.5 px rounded ends fit, e.g. 0.5 of 214 gives 107. Vertex
        // colors blend from Alto to Baixo by horizontal position.
        if (barra > 0)
        {
            var cheia = new Rect2(pista.Position, new Vector2(
                Math.Max(7f, pista.Size.X * Math.Clamp(barra, 0f, 1f)), pista.Size.Y));
            var pontas = EstiloV3.Cantos(cheia, 3.5f);
            DrawPolygon(pontas, pontas.Select(p => corBarra.Alto.Lerp(corBarra.Baixo,
                (p.X - cheia.Position.X) / cheia.Size.X) * tom).ToArray());
        }
    }

    /// <summary>Quadrinho de rotulo em cima e valor embaixo (prêmio, grupo).</summary>
    private void Quadrinho(Rect2 r, string rotulo, string valor)
    {
        DrawStyleBox(EstiloV3.Caixa(EstiloV3.Papel, EstiloV3.Linha, 1, 4), r);
        DrawString(EstiloV3.F(800), r.Position + new Vector2(8, 14), rotulo, HorizontalAlignment.Left, -1, 9, EstiloV3.Apagado);
        DrawString(EstiloV3.F(900), r.Position + new Vector2(8, 30), valor, HorizontalAlignment.Left, r.Size.X - 14, 12, EstiloV3.Tinta);
    }

    /// <summary>Estado minimizado: uma pilula azul clara, fina e arredondada.</summary>
    private void DesenharPilula(string nome, long rest, bool alerta, bool pisca)
    {
        // A shadow box 4 px lower, a gradient capsule with radius half the height (18), and a 1 px
        // outline.
        var area = new Rect2(Vector2.Zero, Size);
        DrawStyleBox(EstiloV3.Caixa(new Color(0, 0, 0, 0.18f), new Color(0, 0, 0, 0), 0, 18),
            new Rect2(1, 4, Size.X - 2, Size.Y - 2));
        var pontas = EstiloV3.Cantos(area, Size.Y / 2f);
        DrawPolygon(pontas, EstiloV3.Degrade(pontas, area,
            EstiloV3.C("d9e7fa"), EstiloV3.C("b3cbec")));
        DrawStyleBox(EstiloV3.Caixa(new Color(0, 0, 0, 0), EstiloV3.Marinho, 1, (int)(Size.Y / 2f)), area);

        // Ampulheta clara + nome + tempo.
        var caixa = new Vector2(19, Size.Y / 2f);
        DrawCircle(caixa, 11, pisca ? EstiloV3.C("ffe1dc") : EstiloV3.Papel);
        DrawArc(caixa, 11, 0f, Mathf.Tau, 32, pisca ? EstiloV3.Vermelho : EstiloV3.Linha, 1f, true);
        var areia = EstiloV3.C("b07a2a");
        DrawLine(caixa + new Vector2(-4, -6), caixa + new Vector2(4, -6), areia, 1.5f, true);
        DrawLine(caixa + new Vector2(-4, 6), caixa + new Vector2(4, 6), areia, 1.5f, true);
        DrawLine(caixa + new Vector2(-3.5f, -6), caixa + new Vector2(3.5f, 6), areia, 1.2f, true);
        DrawLine(caixa + new Vector2(3.5f, -6), caixa + new Vector2(-3.5f, 6), areia, 1.2f, true);
        // No time text when there is no deadline. The name's maximum width shrinks by the time's
        // width plus margins so the two do not overlap.
        var rel = _fim > 0 ? Relogio(rest) : "";
        var largRel = EstiloV3.F(900).GetStringSize(rel, HorizontalAlignment.Left, -1, 12).X;
        DrawString(EstiloV3.F(900), new Vector2(36, Size.Y / 2f + 4.5f), nome,
            HorizontalAlignment.Left, Size.X - 36 - largRel - 22, 12, EstiloV3.Tinta);
        DrawString(EstiloV3.F(900), new Vector2(Size.X - 14 - largRel, Size.Y / 2f + 4.5f), rel,
            HorizontalAlignment.Left, -1, 12, alerta ? EstiloV3.Vermelho : EstiloV3.Marinho);
    }

    /// <summary>
    /// Asks for confirmation first. On OK, a request packet is sent through the map connection, and
    /// the send is skipped when GameClient.Instance.Map is null.
    /// </summary>
    private void PedirDestruir()
    {
        if (_instancia is null)
            return;
        var nomePt = InstanciasWindow.NomeEmPortugues(_instancia);
        ConfirmDialog.Ask(Lang.T("Masmorra Memorial"),
            Lang.F("Destruir {0}? Todo o progresso do grupo nela sera perdido.", nomePt),
            Lang.T("Destruir"), Lang.T("Cancelar"), ok =>
            {
                if (!ok)
                    return;
                var c = GameClient.Instance.Map;
                // Pede ao servidor a remocao da memorial.
                c?.Send(new PacketWriter(719, 6).U32(3u), false);
            }, 0);
    }
}
