using System;
using System.Globalization;
using Godot;
using EvneVik.Core;

namespace EvneVik.UI;

/// <summary>
/// Janela de informacoes basicas do personagem (<c>basic_interface/basewin_bg2.bmp</c>
/// na cheia, <c>basewin_mini.bmp</c> na compacta): nome, classe, niveis, HP/SP,
/// experiencia, peso e zeny, com a faixa do menu de icones logo abaixo.
/// </summary>
public partial class JanelaBasica : Control
{
    // Tamanhos da janela mini e da cheia; a orelha do menu fica por baixo das duas.
    private const float Wmini = 220f, Hmini = 50f;
    private const float Wbasewin = 220f, Hbasewin = 135f;
    private const float Orelha = 9f;

    // Menu de icones: acao por icone, alvo entregue a <c>Abrir</c> e o tooltip.
    private static readonly (string Icone, string Alvo, string Tip)[] itensMenu =
    [
        ("status", "personagem", "Personagem (Alt+Q)"),
        ("item", "inventario", "Inventario (Alt+E)"),
        ("skill", "habilidades", "Habilidades (Alt+S)"),
        ("party", "grupo", "Grupo (Alt+Z)"),
        ("guild", "guilda", "Guilda (Alt+G)"),
        ("quest", "missoes", "Missoes (Alt+U)"),
        ("achievement", "conquistas", "Conquistas"),
        ("mail", "correio", "Correio"),
        ("map", "mundi", "Mapa-mundi (Ctrl+W)"),
        ("option", "config", "Configuracoes (Esc)"),
        ("shop", "cash", "Loja de Cash"),
        ("attendance", "presenca", "Presenca"),
        ("repute", "mercado", "Mercado"),
        ("bank", "banco", "Banco"),
        ("adventureragency", "agencia", "Agencia de Aventureiros"),
        ("navigation", "instancias", "Gerenciador de Instancias"),
        ("booking", "amigos", "Amigos (Alt+H)"),
        ("tip", "assistente", "Assistente (Alt+T)"),
        ("keyboard", "teclas", "Configurar teclas"),
    ];

    // Grade do menu: 5 colunas, passo de 42 px.
    private const int ColsMenu = 5;
    /// <summary>
    /// Ceiling division: 19 items over 5 columns gives 4 rows.
    /// </summary>
    private static int LinhasMenu() => (itensMenu.Length + ColsMenu - 1) / ColsMenu;

    /// <summary>
    /// 16 + rows × 42 - 8. With 4 rows this is 176 px.
    /// </summary>
    private static float AlturaMenu() => 16f + LinhasMenu() * 42f - 8f;

    public StatusPanel? Fonte;
    public Action<string>? Abrir;
    public Action<Vector2>? Moveu;
    public Action? Redimensionou;

    // Modo compacto (mini) ou cheio.
    public static bool Compacta;

    // Menu de icones aberto ou fechado.
    public static bool MenuAberto = true;

    // Icone sob o mouse.
    private int _hover = -1;

    // Realce da faixa do menu e do botao mini.
    private bool _hoverFaixa, _hoverMini;

    // Icone apertado entre o clique e a soltura.
    private int _apertado = -1;

    // Arrasto da janela: so grava a posicao quando houve movimento.
    private bool _arrastando;
    private Vector2 _inicioArrasto;
    private bool _moveu;
    private double _redesenho;

    private static float AlturaBasewin() => Compacta ? Hmini : Hbasewin;

    private static float LarguraJanela() => Compacta ? Wmini : Wbasewin;

    /// <summary>Faixa do menu, logo abaixo da janela, da altura da orelha.</summary>
    private Rect2 FaixaRect => new(0, AlturaBasewin(), Wbasewin, Orelha);

    /// <summary>Botao que troca entre o modo cheio e o compacto, no canto de cima.</summary>
    private static Rect2 MiniRect() => new(LarguraJanela() - 14f, 3f, 11f, 11f);

    private Rect2 IconeRect(int i)
    {
        // Column is i % 5 and row is i / 5. For example, i = 7 sits at x 94, one 42 px row below
        // the first, under the window and the 9 px strip.
        return new Rect2(10f + (i % ColsMenu) * 42f, AlturaBasewin() + Orelha + 8f + (i / ColsMenu) * 42f, 32f, 34f);
    }

    private int IconeEm(Vector2 p)
    {
        // While the menu is closed, hidden icons never catch hover, tooltips or clicks.
        if (!MenuAberto)
        {
            return -1;
        }

        for (int i = 0; i < itensMenu.Length; i++)
        {
            if (IconeRect(i).HasPoint(p))
            {
                return i;
            }
        }

        return -1;
    }

    ////// DESENHO

    public override void _Ready()
    {
        MouseFilter = MouseFilterEnum.Stop;

        // Sem texto o <c>_GetTooltip</c> nem e chamado; nao aparece para o mouse.
        TooltipText = " ";
        AjustarTamanho();
    }

    /// <summary>Tamanho da janela, mais a orelha e o menu quando aberto.</summary>
    private void AjustarTamanho()
    {
        // Must match the check in _Process, or the size is reset every 0.2 s. Compact and closed
        // gives 220×59; full and open gives 220×320.
        Size = new Vector2(LarguraJanela(), AlturaBasewin() + Orelha + (MenuAberto ? AlturaMenu() : 0));
        // Minimum size follows the size so a parent container cannot shrink the window.
        CustomMinimumSize = Size;
    }

    // Balao do icone sob o mouse.
    public override string _GetTooltip(Vector2 p)
    {
        int h = IconeEm(p);
        return h < 0 ? "" : Lang.T(itensMenu[h].Tip);
    }

    public override void _GuiInput(InputEvent e)
    {
        if (e is InputEventMouseMotion motion)
        {
            if (_arrastando && (motion.ButtonMask & MouseButtonMask.Left) != 0)
            {
                if (!_moveu)
                {
                    // Tolerancia de alguns pixels antes de comecar o arrasto.
                    if ((motion.GlobalPosition - _inicioArrasto).Length() < 4f)
                    {
                        return;
                    }

                    _moveu = true;
                }

                // Prende a janela inteira dentro da tela.
                var size = UiTheme.ViewSize(this) - Size;
                // Max(Zero) keeps the clamp range valid when the window is larger than the
                // viewport; the position is then pinned to 0.
                Position = (Position + motion.Relative).Clamp(Vector2.Zero, size.Max(Vector2.Zero));
                // Fires on every drag step. The position is saved only on release.
                Moveu?.Invoke(Position);
                AcceptEvent();
                return;
            }

            int over = IconeEm(motion.Position);
            var faixaM = FaixaRect;
            // The 1 px grow must match the click test on release, or hover and click disagree at
            // the edge.
            var miniM = MiniRect(); miniM = miniM.Grow(1);
            bool faixa = faixaM.HasPoint(motion.Position);
            bool mini = miniM.HasPoint(motion.Position);
            if (over != _hover || faixa != _hoverFaixa || mini != _hoverMini)
            {
                _hover = over;
                _hoverFaixa = faixa;
                _hoverMini = mini;

                // Cursor de mao sobre a faixa, o botao mini e os icones.
                MouseDefaultCursorShape = over >= 0 || faixa || mini ? CursorShape.PointingHand : CursorShape.Arrow;
                QueueRedraw();
            }

            return;
        }

        if (e is InputEventMouseButton b && b.ButtonIndex == MouseButton.Left)
        {
            if (b.Pressed)
            {
                // An icon opens only if the release lands on the same icon that was pressed.
                _apertado = IconeEm(b.Position);
                // Every left press, even on an icon, starts a possible drag. A release with less
                // than 4 px of motion counts as a click.
                _arrastando = true;
                _moveu = false;
                _inicioArrasto = b.GlobalPosition;
            }
            else
            {
                // After a real drag, the release saves the position and triggers no click action.
                if (_moveu)
                {
                    StatusPanel.PosSalva = Position;
                    ClientConfig.Save();
                }
                else
                {
                    // O botao do canto troca entre o modo cheio e o compacto.
                    var r = MiniRect();
                    r = r.Grow(1);
                    if (r.HasPoint(b.Position))
                    {
                        // Compacta and MenuAberto are static, so every instance shares the mode.
                        Compacta = !Compacta;
                        AjustarTamanho();

                        // O novo tamanho pode sair da tela; prende de novo.
                        var view = UiTheme.ViewSize(this);
                        // Clamps again because the window may have grown past the screen edge.
                        Position = Position.Clamp(Vector2.Zero, (view - Size).Max(Vector2.Zero));
                        Redimensionou?.Invoke();
                        ClientConfig.Save();
                    }
                    else if (FaixaRect.HasPoint(b.Position))
                    {
                        // A faixa abre e fecha o menu de icones.
                        MenuAberto = !MenuAberto;
                        AjustarTamanho();
                        ClientConfig.Save();
                    }
                    else if (_apertado >= 0 && _apertado == IconeEm(b.Position))
                    {
                        Abrir?.Invoke(itensMenu[_apertado].Alvo);
                    }
                }

                // Cleared on every release so a later motion event cannot continue the drag.
                _arrastando = false;
                _apertado = -1;
            }

            QueueRedraw();
            AcceptEvent();
        }
    }

    public override void _Notification(int what)
    {
        // Mouse saiu do controle: apaga o realce.
        if (what == NotificationMouseExit)
        {
            _hover = -1;
            _hoverFaixa = _hoverMini = false;
            QueueRedraw();
        }
    }

    public override void _Process(double delta)
    {
        // Runs at most every 0.2 s. Each run redraws so the status values refresh.
        if ((_redesenho -= delta) > 0)
        {
            return;
        }

        _redesenho = 0.2;

        // Reajusta o tamanho se o modo ou o menu mudaram por fora.
        if (Size.X != LarguraJanela() || Size.Y != AlturaBasewin() + Orelha + (MenuAberto ? AlturaMenu() : 0))
        {
            AjustarTamanho();
            Redimensionou?.Invoke();
        }

        QueueRedraw();
    }

    /// <summary>
    /// A max of zero or less gives 0. The result is clamped to 0..1; for example, 150 / 600 gives
    /// 0.25.
    /// </summary>
    private static float Fracao(long v, long max) => max > 0 ? Mathf.Clamp((float)v / max, 0, 1) : 0f;

    public override void _Draw()
    {
        var s = Fonte;
        if (Compacta)
        {
            DesenharCompacta(s);
        }
        else
        {
            DesenharCheia(s);
        }

        DesenharMenu();
    }

    /// <summary>Mini: o fundo montado em faixas a partir do sprite, largura fixa de 220.</summary>
    private void DesenharCompacta(StatusPanel? s)
    {
        var frame = Classico.Tex("basic_interface/basewin_mini.bmp");
        if (frame != null)
        {
            // A borda direita de 6 px vem da borda direita do sprite; o resto, da esquerda.
            float w = frame.GetWidth();
            const float lado = 6f;
            // The leftmost 214 px come from the sprite's left, and the last 6 px from its right
            // edge, whatever the sprite's width.
            float esq = Wbasewin - lado;
            (float L, float T, float H)[] faixas =
            [
                (0f, 0f, 17f), (17f, 17f, 16f), (33f, 17f, 16f), (49f, 33f, 1f),
            ];
            // L is the target y, T the source y and H the height. Sprite rows 17..33 are drawn
            // twice, at y 17 and y 33, giving 17+16+16+1 = 50 = Hmini.
            foreach ((float L, float T, float H) in faixas)
            {
                DrawTextureRectRegion(frame, new Rect2(0f, L, esq, H), new Rect2(0f, T, esq, H));
                DrawTextureRectRegion(frame, new Rect2(esq, L, lado, H), new Rect2(w - lado, T, lado, H));
            }
        }
        else
        {
            // Sem o sprite, caixa branca.
            DrawRect(new Rect2(0f, 0f, Wbasewin, AlturaBasewin()), Colors.White);
        }

        var caixa = Classico.Tex("basic_interface/sys_base_off.bmp");
        if (caixa != null)
        {
            DrawTextureRect(caixa, new Rect2(3, 3, 11, 11), false);
        }

        // Falls back to the off image if the hover image is missing.
        var btnMini = Classico.Tex(_hoverMini ? "basic_interface/sys_mini_on.bmp" : "basic_interface/sys_mini_off.bmp")
            ?? Classico.Tex("basic_interface/sys_mini_off.bmp");
        if (btnMini != null)
        {
            DrawTextureRect(btnMini, MiniRect(), false);
        }

        if (s == null)
        {
            return;
        }

        Classico.Texto(this, new Vector2(17, 13), s.CharName, 12, Colors.Black, traduzir: false);
        // A next-level exp of 1 or less shows "100". Invariant culture keeps the dot as the
        // decimal separator.
        string xp = s.NextBaseExp > 1 ? (Fracao(s.BaseExp, s.NextBaseExp) * 100).ToString("0.0", CultureInfo.InvariantCulture) : "100";
        string nivel = $"Nv. {s.BaseLevel} / {s.ClassName} / Nv. {s.JobLevel} / Exp. {xp} %";
        string hpsp = $"HP. {s.Hp} / {s.MaxHp}  |  SP. {s.Sp} / {s.MaxSp}";
        var fonteMini = Classico.FonteArial(14);

        // Cada linha encolhe a fonte ate caber na largura.
        foreach ((float yv, string txt, Color? cor) in new (float, string, Color?)[]
        {
            (29, nivel, null),
            (45, hpsp, s.MaxHp > 0 && s.Hp * 4 < s.MaxHp ? new Color(0.8f, 0.1f, 0.1f) : null),
        })
        {
            int corpo = 12;
            while (corpo > 9 && fonteMini.GetStringSize(Lang.T(txt), HorizontalAlignment.Left, -1, corpo).X > 206) corpo--;
            Classico.Texto(this, new Vector2(7, yv), txt, corpo, cor, fonte: fonteMini);
        }
    }

    private void DesenharCheia(StatusPanel? s)
    {
        var corpo = Classico.Tex("basic_interface/basewin_bg2.bmp");
        if (corpo != null)
        {
            DrawTextureRect(corpo, new Rect2(0, 0, Wbasewin, Hbasewin), false);
        }

        var caixa = Classico.Tex("basic_interface/sys_base_off.bmp");
        if (caixa != null)
        {
            DrawTextureRect(caixa, new Rect2(3, 3, 11, 11), false);
        }

        var btn = Classico.Tex(_hoverMini ? "basic_interface/sys_mini_on.bmp" : "basic_interface/sys_mini_off.bmp")
            ?? Classico.Tex("basic_interface/sys_mini_off.bmp");
        if (btn != null)
        {
            DrawTextureRect(btn, MiniRect(), false);
        }

        Classico.Texto(this, new Vector2(17, 13), "Informacoes basicas", 12, Colors.Black);

        // Nome e classe, HP, SP, niveis de base e classe com a exp, peso e zeny.
        if (s != null)
        {
            Classico.Texto(this, new Vector2(9, 32), s.CharName, traduzir: false);
            Classico.Texto(this, new Vector2(8, 47), s.ClassName, fonte: Classico.FonteArial(14));
            Barra(55, "HP", s.Hp, s.MaxHp, s.MaxHp > 0 && s.Hp * 4 < s.MaxHp);
            Barra(70, "SP", s.Sp, s.MaxSp, false);
            Classico.Texto(this, new Vector2(16, 98), $"Base. {s.BaseLevel}", fonte: Classico.FonteArial(14));
            Classico.Texto(this, new Vector2(16, 110), $"Classe. {s.JobLevel}", fonte: Classico.FonteArial(14));
            if (s.NextBaseExp > 1)
            {
                Exp(93, Fracao(s.BaseExp, s.NextBaseExp));
            }

            if (s.NextJobExp > 1)
            {
                Exp(105, Fracao(s.JobExp, s.NextJobExp));
            }

            // Peso em vermelho a partir da metade da capacidade.
            const string pesoTxt = "Peso : {0} / {1}   Zeny : {2:N0}";
            // Weight is divided by 10 with integer division, so 12345 shows 1234. Zeny uses the
            // current culture's digit grouping.
            string linha = string.Format(pesoTxt, s.Weight / 10, s.MaxWeight / 10, s.Zeny);
            // Red from half capacity up: 500/1000 is red.
            bool pesado = s.MaxWeight > 0 && !(s.Weight * 2 < s.MaxWeight);
            int corPeso = 12;
            while (corPeso > 9 && Classico.FonteArial(14).GetStringSize(Lang.T(linha), HorizontalAlignment.Left, -1, corPeso).X > 208) corPeso--;
            Classico.Texto(this, new Vector2(0, 127), linha, corPeso, pesado ? new Color(0.8f, 0.1f, 0.1f) : null, HorizontalAlignment.Right, 212, fonte: Classico.FonteArial(14));
        }
    }

    private void DesenharMenu()
    {
        // O botao da faixa que abre ou fecha o menu.
        var fecha = Classico.Tex(MenuAberto ? "menu_icon/bt_menu_close_normal.bmp" : "menu_icon/bt_menu_normal.bmp");
        if (_hoverFaixa)
        {
            // Falls back to the normal image when the hover one is missing.
            fecha = Classico.Tex(MenuAberto ? "menu_icon/bt_menu_close_over.bmp" : "menu_icon/bt_menu_over.bmp") ?? fecha;
        }

        if (fecha != null)
        {
            DrawTextureRect(fecha, new Rect2(0, AlturaBasewin(), fecha.GetWidth(), Orelha), false);
        }

        if (!MenuAberto)
        {
            return;
        }

        // Fundo do menu em nove partes, com margens de 8 px.
        var bg = Classico.Tex("menu_icon/bg_menu.tga");
        var caixa = new Rect2(0, AlturaBasewin() + Orelha, Wbasewin, AlturaMenu());
        if (bg != null)
        {
            DrawStyleBox(new StyleBoxTexture
            {
                Texture = bg,
                TextureMarginLeft = 8, TextureMarginRight = 8, TextureMarginTop = 8, TextureMarginBottom = 8,
            }, caixa);
        }
        else
        {
            DrawRect(caixa, new Color(0, 0, 0, 0.6f));
        }

        for (int i = 0; i < itensMenu.Length; i++)
        {
            string icone = itensMenu[i].Icone;
            // The pressed image shows on hover or press. The plain image is used when the pressed
            // image is missing.
            var t = Classico.Tex("menu_icon/bt_" + icone + (i == _apertado || i == _hover ? "_press" : "") + ".bmp")
                ?? Classico.Tex("menu_icon/bt_" + icone + ".bmp");
            if (t != null)
            {
                DrawTextureRect(t, IconeRect(i), false);
            }
        }
    }

    /// <summary>Barra de HP/SP: rotulo, preenchimento em tres partes, valores por cima e
    /// o percentual ao lado.</summary>
    private void Barra(float y, string rotulo, int v, int max, bool pouco)
    {
        const float vao = 132;
        Classico.Texto(this, new Vector2(15, y + 7), rotulo, fonte: Classico.FonteArial(14));

        float frac = Fracao(v, max);
        var eixo = new Rect2(37, y - 1, vao, 7);
        string cor = pouco ? "gzered" : "gzeblue";
        // Fill width is rounded. Under 1 px no fill is drawn.
        float cheio = Mathf.Round(eixo.Size.X * frac);
        if (cheio >= 1f)
        {
            // Pontas de ate 4 px e o meio esticado.
            var esq = Classico.Tex("basic_interface/" + cor + "_left.bmp");
            var mei = Classico.Tex("basic_interface/" + cor + "_mid.bmp");
            var dir = Classico.Tex("basic_interface/" + cor + "_right.bmp");
            // End caps are at most 4 px and at most half the fill, so both caps fit. For example,
            // a 6 px fill gives 3 px caps and no middle.
            float recuo = Mathf.Min(4, cheio / 2);
            if (esq != null)
            {
                DrawTextureRect(esq, new Rect2(eixo.Position, new Vector2(recuo, eixo.Size.Y)), false);
            }

            if (mei != null)
            {
                DrawTextureRect(mei, new Rect2(eixo.Position.X + recuo, eixo.Position.Y, Mathf.Max(0, cheio - recuo * 2), eixo.Size.Y), false);
            }

            if (dir != null)
            {
                DrawTextureRect(dir, new Rect2(eixo.Position.X + cheio - recuo, eixo.Position.Y, recuo, eixo.Size.Y), false);
            }
        }

        Classico.Texto(this, new Vector2(eixo.Position.X, y + 6), $"{v}  /  {max}", 11, Colors.Black, HorizontalAlignment.Center, eixo.Size.X, fonte: Classico.FonteArial(13));
        // The percentage is truncated: 0.999 shows 99%.
        Classico.Texto(this, new Vector2(173, y + 7), $"{(int)(frac * 100)}%", fonte: Classico.FonteArial(14));
    }

    /// <summary>Barra de exp: azul sobre branco, com borda cinza de 1 px por cima.</summary>
    private void Exp(float y, float frac)
    {
        var eixo = new Rect2(84, y + 2, 112, 6);
        DrawRect(eixo, Colors.White);
        if (frac > 0)
        {
            // The fill is inset 1 px inside the 112 px bar, at (112 - 2) × frac px wide. The
            // border drawn after it covers the edge.
            DrawRect(new Rect2(eixo.Position + Vector2.One, new Vector2((eixo.Size.X - 2) * frac, eixo.Size.Y - 2)),
                new Color(0.27f, 0.42f, 0.78f));
        }

        DrawRect(eixo, new Color(0.55f, 0.56f, 0.6f), false, 1f);
    }
}
