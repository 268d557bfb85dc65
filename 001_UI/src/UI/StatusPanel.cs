/*
 * Draws a top-left character panel and animates it toward values that other code writes into its
 * public fields. Each _Process frame eases the displayed fractions toward Ratio of those fields,
 * resizes the panel when the AP or stamina row appears or vanishes, and decides whether to queue a
 * redraw. _Draw then paints the frame, avatar ring, name line, bars and level badge from the eased
 * values. SetLook only has an effect after _Ready has built the clipped avatar stage and its
 * sprite. Dragging with the left button moves the panel within the viewport, reports each move
 * through Moveu and saves the position on release.
 */
using System;
using System.Linq;
using Godot;
using EvneVik.Core;
using EvneVik.Game;

namespace EvneVik.UI;

/// <summary>
/// The character panel: circular avatar with a level badge, name + class, HP / SP (and AP)
/// bars with live numbers, an optional stamina bar and thin XP / job bars. Sits at the top-left corner.
/// </summary>
public partial class StatusPanel : Control
{
    /// <summary>Where the panel was last dropped; saved with the client settings.</summary>
    public static Vector2 PosSalva = new(8, 8);

    /// <summary>
    /// Raw values written from outside; _Process reads them every frame and never changes them.
    /// </summary>
    public int Hp = 0, Sp = 0, Weight = 0;
    public long BaseExp = 0, JobExp = 0, Zeny = 0;

    /// <summary>
    /// Displayed fractions in 0..1 that ease toward the real ratios; each trail lags behind its bar
    /// when the value falls.
    /// </summary>
    private float _hp = 1, _hpTrail = 1, _sp = 1, _spTrail = 1, _xp, _job;
    // Stamina gauge: shown while it is active.
    private float _folego, _folegoTrail, _bloqueado;
    private bool _tinhaFolego;
    // AP bar — shown only when the character has AP.
    private bool _temAp;
    private float _ap, _apTrail;
    /// <summary>
    /// Seconds accumulated in _Process; drives the sine pulses of the critical HP and stamina bars.
    /// </summary>
    private double _time;
    private int _classe = -1;  // cache key for the class icon
    private Texture2D _icone;
    private SpritePreview _sprite;
    /// <summary>
    /// Last base level seen; -1 means no level has been seen yet, so the first value only records
    /// and does not pop the badge.
    /// </summary>
    private int _nivelVisto = -1;
    /// <summary>
    /// Badge pop progress, set to 1 on a level-up and run down to 0 in _Process.
    /// </summary>
    private float _pulo;
    private bool _arrastando;
    /// <summary>
    /// Hash of the last drawn values; a different hash forces a redraw.
    /// </summary>
    private int _assinVista;
    /// <summary>
    /// Frames since the last queued redraw while nothing was animating.
    /// </summary>
    private int _desenhosParados;

    /// <summary>Raised whenever the panel moves or changes size.</summary>
    public Action<Vector2> Moveu;

    private const float Largura = 320, AlturaBase = 96;
    /// <summary>
    /// AlturaDaBarra is the vertical step between bar rows; AlturaDauma is the height each optional
    /// AP or stamina row adds to the panel.
    /// </summary>
    private const float AlturaDaBarra = 19, AlturaDauma = 19, FolgaDeBaixo = 8;
    private const float COMPOSICAO = 72;
    private const float Margem = 8;
    private const float X0DaBarra = 92;  // where the text column starts
    /// <summary>
    /// Centre of the 72-pixel avatar placed at the 8-pixel margin, so (44, 44).
    /// </summary>
    private static readonly Vector2 CentroDoRetrato = new(8 + COMPOSICAO / 2, 8 + COMPOSICAO / 2);

    /// <summary>Width of the text / bar column.</summary>
    private float TextoW => 218;
    /// <summary>Extra height for the optional AP and stamina rows.</summary>
    private float Extra => (_temAp ? AlturaDauma : 0) + (_tinhaFolego ? AlturaDauma : 0);

    private double _tipTimer;    // throttles the tooltip refresh

    public string CharName = "", ClassName = "";
    public int MaxHp = 1, MaxSp = 1, BaseLevel = 1, JobLevel = 1;
    public int MaxWeight = 1;
    public long NextBaseExp = 1, NextJobExp = 1;
    /// <summary>The avatar stage, where the character renders.</summary>
    public Control MascaraDoRosto { get; private set; }

    /// <summary>Shows the character's look in the avatar and refreshes the class icon.</summary>
    public void SetLook(Game.CharInfo c)
    {
        if (_sprite == null) return; // ainda não pronto — o próximo SetLook mostra
        _sprite.Show(c, 0);
        // These two job values get a tighter framing than every other class; 1.9 / 1.75 matches
        // the sprite's initial settings in _Ready.
        bool baixinho = c.Job == 4218 || c.Job == 4308;
        _sprite.Enquadrar(baixinho ? 1.55f : 1.9f, baixinho ? 1.15f : 1.75f);
        // The icon is fetched only when the class changes; _classe starts at -1, so the first look
        // always loads one.
        if (c.Job != _classe)
        {
            _classe = c.Job;
            _icone = EstiloV3.IconeDaClasse(c.Job);
        }
    }

    public override void _Ready()
    {
        CustomMinimumSize = new Vector2(Largura, AlturaBase);
        // Size is set together with the minimum so the panel starts at exactly 320 × 96.
        Size = CustomMinimumSize;
        // Pass lets the panel receive clicks for dragging; AcceptEvent below keeps handled ones
        // from going further.
        MouseFilter = MouseFilterEnum.Pass;
        // The clip disc: children are clipped to the white circle this control draws.
        var rostoStage = new Stage
        {
            Position = new Vector2(Margem, Margem), Size = new Vector2(COMPOSICAO, COMPOSICAO),
            ClipChildren = CanvasItem.ClipChildrenMode.Only, MouseFilter = MouseFilterEnum.Ignore,
        };
        // ClipChildrenMode.Only draws the children only inside the white disc the Stage paints,
        // without the disc itself showing, so the sprite appears as a round portrait.
        AddChild(rostoStage);
        MascaraDoRosto = rostoStage;
        _sprite = new SpritePreview { ViewSize = new Vector2I((int)COMPOSICAO, (int)COMPOSICAO),
            OrthoSize = 1.9f, CameraHeight = 1.75f,
            MouseFilter = MouseFilterEnum.Ignore };
        rostoStage.AddChild(_sprite);
    }

    public override void _GuiInput(InputEvent e)
    {
        // A left press starts a drag; the release ends it and persists the spot in PosSalva. Both
        // are consumed.
        if (e is InputEventMouseButton mb && mb.ButtonIndex == MouseButton.Left)
        {
            if (mb.Pressed)
                _arrastando = true;
            else if (_arrastando)
            {
                _arrastando = false;
                PosSalva = Position;
                ClientConfig.Save();
            }
            AcceptEvent();
            return;
        }
        if (e is InputEventMouseMotion mm && _arrastando)
        {
            // This assignment also refreshes the drag flag from the live button mask, so a release
            // missed outside the panel ends the drag on the next motion.
            if (_arrastando = (mm.ButtonMask & MouseButtonMask.Left) != 0)
            {
                // The limit is floored at zero so a panel larger than the view is pinned at the
                // origin instead of getting a negative range.
                Vector2 limite = (UiTheme.ViewSize(this) - Size).Max(Vector2.Zero);
                Position = (Position + mm.Relative).Clamp(Vector2.Zero, limite);
                Moveu?.Invoke(Position);
                AcceptEvent();
            }
        }
    }

    private sealed partial class Stage : Control
    {
        public override void _Draw()
        {
            DrawCircle(Size / 2, Size.X / 2, Colors.White);
        }
    }

    /// <summary>
    /// A non-positive max yields 0; otherwise the ratio is clamped, e.g. 150/200 gives 0.75 and
    /// 250/200 gives 1.
    /// </summary>
    private static float Ratio(long v, long max) => max > 0 ? Mathf.Clamp((float)v / max, 0, 1) : 0;

    /// <summary>Jumps the animated bars straight to the current values.</summary>
    public void SnapValues()
    {
        // Bars and their trails are set equal, so no loss trail shows; recording the level
        // prevents a badge pop for the new level.
        _hp = _hpTrail = Ratio(Hp, MaxHp);
        _sp = _spTrail = Ratio(Sp, MaxSp);
        _xp = Ratio(BaseExp, NextBaseExp);
        _job = Ratio(JobExp, NextJobExp);
        _nivelVisto = BaseLevel;
    }

    public override void _Process(double delta)
    {
        _time += delta;
        // Frame-rate independent easing factors: at 60 fps k ≈ 0.15 and trail ≈ 0.04, so the trail
        // closes roughly four times slower than the bar.
        float k = 1 - Mathf.Exp(-(float)delta * 10), trail = 1 - Mathf.Exp(-(float)delta * 2.5f);
        float hp2 = Ratio(Hp, MaxHp), sp2 = Ratio(Sp, MaxSp);
        _hp = Mathf.Lerp(_hp, hp2, k);
        // The trail only lags on a loss; when the value rises or holds it sticks to the bar, so
        // gains show no trail.
        _hpTrail = hp2 < _hpTrail ? Mathf.Lerp(_hpTrail, hp2, trail) : _hp;
        _sp = Mathf.Lerp(_sp, sp2, k);
        _spTrail = sp2 < _spTrail ? Mathf.Lerp(_spTrail, sp2, trail) : _sp;
        // The stamina gauge: fraction left; a dark segment tails off as it runs out,
        // just like the HP loss animation.
        float foldeg = Folego.Ativo ? Folego.Fracao : 0;
        _folego = Mathf.Lerp(_folego, foldeg, k);
        _folegoTrail = foldeg < _folegoTrail ? Mathf.Lerp(_folegoTrail, foldeg, trail) : _folego;
        // The blocked share of the stamina gauge, with the divisor kept at least 1; it eases to 0
        // while stamina is inactive.
        _bloqueado = Mathf.Lerp(_bloqueado, Folego.Ativo ? Folego.Bloqueado / Mathf.Max(1, Folego.Maximo) : 0, k);
        // The AP gauge
        bool temAp = CharStats.TemAp;
        float ap2 = Ratio(CharStats.Ap, CharStats.MaxAp);
        _ap = Mathf.Lerp(_ap, ap2, k);
        _apTrail = ap2 < _apTrail ? Mathf.Lerp(_apTrail, ap2, trail) : _ap;
        // The panel height depends on these flags through Extra, so both are stored before
        // resizing, and Moveu tells listeners the bounds changed.
        if (Folego.Ativo != _tinhaFolego || temAp != _temAp)
        {
            _tinhaFolego = Folego.Ativo;
            _temAp = temAp;
            CustomMinimumSize = new Vector2(Largura, AlturaBase + Extra);
            Size = CustomMinimumSize;
            Moveu?.Invoke(Position);
        }
        _xp = Mathf.Lerp(_xp, Ratio(BaseExp, NextBaseExp), k);
        _job = Mathf.Lerp(_job, Ratio(JobExp, NextJobExp), k);
        if (_nivelVisto != BaseLevel)
        {
            // first appearance (or a reset) just snaps; only a real advance pops the badge
            if (_nivelVisto > 0 && BaseLevel > _nivelVisto) _pulo = 1f;
            _nivelVisto = BaseLevel;
        }
        // The pop fades at 1.2 per second, so it lasts about 0.83 s.
        _pulo = Mathf.MoveToward(_pulo, 0, (float)delta * 1.2f);
        // The tooltip content changes with the values, so it's rebuilt a couple of times a second.
        _tipTimer -= delta;
        if (_tipTimer <= 0)
        {
            // The tooltip is rebuilt every half second; its job percentage uses the eased _job,
            // not the raw ratio.
            _tipTimer = 0.5;
            TooltipText = $"{ClassName}\nHP {Hp:N0}/{MaxHp:N0}\nSP {Sp:N0}/{MaxSp:N0}\n" +
                $"EXP base {BaseExp:N0}/{NextBaseExp:N0}\nEXP classe {JobExp:N0}/{NextJobExp:N0} ({_job * 100:0.0}%)";
        }
        const float eps = 0.0005f;
        // Any eased value still more than 0.0005 from its target, a running pop, or HP under a
        // quarter (which pulses) counts as animating.
        bool animando = Mathf.Abs(_hp - hp2) > eps || Mathf.Abs(_hpTrail - _hp) > eps || Mathf.Abs(_sp - sp2) > eps || Mathf.Abs(_spTrail - _sp) > eps ||
            Mathf.Abs(_ap - ap2) > eps || Mathf.Abs(_apTrail - _ap) > eps || Mathf.Abs(_folego - foldeg) > eps || Mathf.Abs(_folegoTrail - _folego) > eps ||
            Mathf.Abs(_xp - Ratio(BaseExp, NextBaseExp)) > eps || Mathf.Abs(_job - Ratio(JobExp, NextJobExp)) > eps ||
            Mathf.Abs(_bloqueado - (Folego.Ativo ? Folego.Bloqueado / Mathf.Max(1, Folego.Maximo) : 0)) > eps ||
            _pulo > 0 || Hp < MaxHp * 0.25f;
        // Redraw while animating, when anything shown changes, or every 30 frames otherwise.
        int assin = HashCode.Combine(
            HashCode.Combine(Hp, MaxHp, Sp, MaxSp, BaseExp, NextBaseExp, JobExp, NextJobExp),
            HashCode.Combine(BaseLevel, JobLevel, CharName, ClassName, CharStats.Ap, CharStats.MaxAp, UiTheme.Escuro, _icone));
        // The post-increment compares the old count, so with nothing changing a redraw is queued
        // once the counter has reached 31; a changed hash redraws at once.
        if (animando || assin != _assinVista || _desenhosParados++ > 30)
        {
            _assinVista = assin;
            _desenhosParados = 0;
            QueueRedraw();
        }
    }

    public override void _Draw()
    {
        float altura = AlturaBase + Extra;
        // The main box leaves 6 pixels at the bottom, where the shadow box drawn next, offset 5
        // down, peeks out.
        var caixa = new Rect2(0, 0, Largura, altura - 6);
        DrawStyleBox(EstiloV3.Caixa(new Color(0.08f, 0.16f, 0.31f, 0.25f), default, 0, 14), new Rect2(1, 5, 318, altura - 6));
        DrawStyleBox(EstiloV3.Caixa(EstiloV3.Papel, EstiloV3.Linha, 1, 14), caixa);
        Vector2[] cantos = EstiloV3.Cantos(caixa.Grow(-1), 13);
        DrawPolygon(cantos, EstiloV3.Degrade(cantos, caixa, EstiloV3.Papel, EstiloV3.C("eef4fd")));
        // The avatar ring
        DrawCircle(CentroDoRetrato, 41, EstiloV3.Azul);
        DrawCircle(CentroDoRetrato, 39, Colors.White);
        DrawCircle(CentroDoRetrato, 36, UiTheme.Escuro ? EstiloV3.C("2a3650") : EstiloV3.C("dbe7f8"));

        Font fonte = EstiloV3.F(900, false);
        float x0 = X0DaBarra;
        float w = TextoW;
        // Name on the left, class + job level right-aligned; the name shrinks, then truncates.
        string classe = $"{Lang.T(ClassName)} · Job {JobLevel}";
        float wClasse = EstiloV3.F(800, false).GetStringSize(classe, HorizontalAlignment.Left, -1, 10).X;
        // Room left for the name after the right-aligned class text, a 10-pixel gap and 22 pixels
        // for the icon when there is one.
        float espaco = w - wClasse - 10 - (_icone != null ? 22 : 0);
        string nome = CharName ?? "";
        int tam = 15;
        // The font first shrinks from 15 down to 11; only if it still overflows at 11 is the name
        // cut.
        while (tam > 11 && fonte.GetStringSize(nome, HorizontalAlignment.Left, -1, tam).X > espaco)
            tam--;
        if (fonte.GetStringSize(nome, HorizontalAlignment.Left, -1, tam).X > espaco)
        {
            // Characters are dropped until the name plus "..." fits, keeping at least one
            // character.
            while (nome.Length > 1 && fonte.GetStringSize(nome + "...", HorizontalAlignment.Left, -1, tam).X > espaco)
                nome = nome.Substring(0, nome.Length - 1);
            nome = nome.TrimEnd() + "...";
        }
        float yNome = 23;
        DrawString(fonte, new Vector2(x0, yNome), nome, HorizontalAlignment.Left, -1, tam, EstiloV3.Marinho);
        if (_icone != null)
            DrawTextureRect(_icone, new Rect2(x0 + fonte.GetStringSize(nome, HorizontalAlignment.Left, -1, tam).X + 5, yNome - 14, 18, 18), false);
        DrawString(EstiloV3.F(800, false), new Vector2(x0, yNome - 1), classe, HorizontalAlignment.Right, w, 10, EstiloV3.Apagado);

        // HP pulses while below a quarter.
        bool critico = Hp < MaxHp * 0.25f;
        // While critical the bar alpha swings between 0.3 and 1.0 at 7 radians per second.
        float pisca = critico ? 0.65f + 0.35f * Mathf.Sin((float)_time * 7) : 1;
        float y = 31;
        // Thick bars start 22 pixels right of the label column.
        float xBarra = x0 + 22, wBarra = w - 22;
        Rotulo("HP", new Vector2(x0, y + 11.5f), critico ? EstiloV3.Vermelho : EstiloV3.Apagado);
        Barra(new Rect2(xBarra, y, wBarra, 15), _hp, _hpTrail,
            critico ? (EstiloV3.C("ff8f7a"), EstiloV3.Vermelho) : (EstiloV3.C("7fe08f"), EstiloV3.C("3bb46a")), $"{Hp:N0} / {MaxHp:N0}", pisca);
        y += AlturaDaBarra;
        Rotulo("SP", new Vector2(x0, y + 11.5f), EstiloV3.Apagado);
        Barra(new Rect2(xBarra, y, wBarra, 15), _sp, _spTrail, (EstiloV3.C("8fbaff"), EstiloV3.C("3a62ad")), $"{Sp:N0} / {MaxSp:N0}", 1);
        y += AlturaDaBarra;
        if (_temAp)
        {
            Rotulo("AP", new Vector2(x0, y + 11.5f), EstiloV3.C("c9921f"));
            Barra(new Rect2(xBarra, y, wBarra, 15), _ap, _apTrail, (EstiloV3.C("ffd970"), EstiloV3.C("e0961a")),
                $"{CharStats.Ap:N0} / {(CharStats.MaxAp > 1 ? CharStats.MaxAp : 0):N0}", 1);
            y += AlturaDaBarra;
        }
        if (_tinhaFolego)
        {
            BarraDeFolego(new Rect2(x0, y, w, 15));
            y += AlturaDaBarra;
        }
        // The two thin bars split the column with a 10-pixel gap: (218 − 10) / 2 = 104 each.
        float meia = (w - 10) / 2;
        Fina(new Vector2(x0, y + 2), meia, "XP", _xp, EstiloV3.C("ffd970"), EstiloV3.C("f0a92a"));
        Fina(new Vector2(x0 + meia + 10, y + 2), meia, "JB", _job, EstiloV3.C("c7b1f6"), EstiloV3.C("9a6cf0"));

        // The level badge below the avatar; it pops on a level-up.
        string nivel = Lang.T("Nv") + " " + BaseLevel;
        float wNivel = fonte.GetStringSize(nivel, HorizontalAlignment.Left, -1, 11).X + 18;
        // The scale follows sin(π·_pulo): 1 at the start and end of the pop, peaking at 1.22
        // halfway.
        float escala = 1 + 0.22f * Mathf.Sin(_pulo * MathF.PI);
        // The badge is drawn around a local origin below the avatar so scaling grows it from its
        // centre.
        DrawSetTransform(new Vector2(CentroDoRetrato.X, 83), 0, new Vector2(escala, escala));
        DrawStyleBox(EstiloV3.Caixa(new Color("4a78c9"), Colors.White, 2, 10), new Rect2(-wNivel / 2, -9, wNivel, 19));
        DrawString(fonte, new Vector2(-wNivel / 2, 5), nivel, HorizontalAlignment.Center, wNivel, 11, Colors.White);
        // Resets the transform so any later drawing is not scaled.
        DrawSetTransform(Vector2.Zero, 0, Vector2.One);
    }

    /// <summary>A thin labelled bar with its percentage on the right.</summary>
    private void Fina(Vector2 p, float w, string rotulo, float v, Color a, Color b)
    {
        Rotulo(rotulo, p + new Vector2(0, 8), EstiloV3.Apagado);
        string pct = $"{v * 100:0.0}%";
        float wPct = EstiloV3.F(900, false).GetStringSize(pct, HorizontalAlignment.Left, -1, 10).X;
        // The track leaves 20 pixels for the label and the measured percentage width plus 4 pixels
        // at the right.
        var trilho = new Rect2(p + new Vector2(20, 1.5f), new Vector2(w - 24 - wPct, 7));
        DrawStyleBox(EstiloV3.Caixa(EstiloV3.C("dde6f3"), default, 0, 4), trilho);
        if (v > 0.002f)
        {
            // Any value above 0.2% shows at least 6 pixels so a tiny fraction stays visible.
            var cheio = new Rect2(trilho.Position, new Vector2(Mathf.Max(6, trilho.Size.X * Mathf.Clamp(v, 0, 1)), 7));
            Vector2[] pontos = EstiloV3.Cantos(cheio, 3.5f);
            var cores = new Color[pontos.Length];
            for (int i = 0; i < pontos.Length; i++)
                cores[i] = a.Lerp(b, (pontos[i].X - cheio.Position.X) / Mathf.Max(1, cheio.Size.X));
            DrawPolygon(pontos, cores);
        }
        DrawString(EstiloV3.F(900, false), p + new Vector2(0, 8.5f), pct, HorizontalAlignment.Right, w, 10, EstiloV3.Marinho);
    }

    private void Rotulo(string t, Vector2 p, Color cor)
    {
        DrawString(EstiloV3.F(900, false), p, t, HorizontalAlignment.Left, -1, 10, cor);
    }

    /// <summary>A thick bar: the trail shows recent loss behind the gradient fill; the numbers sit centred.</summary>
    private void Barra(Rect2 r, float v, float rastro, (Color, Color) cores, string texto, float alfa)
    {
        DrawStyleBox(EstiloV3.Caixa(EstiloV3.C("dde6f3"), default, 0, 5), r);
        // The pale loss segment is drawn under the fill only when the trail is more than 0.2%
        // ahead, at least 10 pixels wide.
        if (rastro > v + 0.002f)
            DrawStyleBox(EstiloV3.Caixa(EstiloV3.C("f6dbe5"), default, 0, 5),
                new Rect2(r.Position, new Vector2(Mathf.Max(10, r.Size.X * Mathf.Clamp(rastro, 0, 1)), r.Size.Y)));
        if (v > 0.002f)
        {
            var cheio = new Rect2(r.Position, new Vector2(Mathf.Max(10, r.Size.X * Mathf.Clamp(v, 0, 1)), r.Size.Y));
            Vector2[] pontos = EstiloV3.Cantos(cheio, 5);
            // The alpha argument is applied to both ends of the gradient, which is how the
            // critical HP pulse dims the whole fill.
            Color[] tons = EstiloV3.Degrade(pontos, cheio, new Color(cores.Item1, alfa), new Color(cores.Item2, alfa));
            DrawPolygon(pontos, tons);
        }
        HudStyle.Text(this, HudStyle.Bold, new Vector2(r.Position.X, r.Position.Y + r.Size.Y / 2 + 4), texto,
            r.Size.Y >= 15 ? 11 : 10, Colors.White, 2, HorizontalAlignment.Center, r.Size.X, true);
    }

    /// <summary>The stamina bar: blocked share on the right, colour by level, warning mark when exhausted.</summary>
    private void BarraDeFolego(Rect2 r)
    {
        Rotulo(Lang.T("FOL"), new Vector2(r.Position.X, r.Position.Y + r.Size.Y / 2 + 4), Folego.Cansado ? EstiloV3.Apagado : EstiloV3.Tinta);
        var trilho = new Rect2(r.Position.X + 24, r.Position.Y, r.Size.X - 24, r.Size.Y);
        DrawStyleBox(EstiloV3.Caixa(EstiloV3.C("dde6f3"), default, 0, 5), trilho);
        Rect2 dentro = trilho.Grow(-1);
        if (_bloqueado > 0.004f)
        {
            float wBloq = dentro.Size.X * Mathf.Clamp(_bloqueado, 0, 1);
            // The blocked share is drawn from the right end of the track inward, as a translucent
            // dark block.
            DrawRect(new Rect2(new Vector2(dentro.End.X - wBloq, dentro.Position.Y), new Vector2(wBloq, dentro.Size.Y)), new Color(0.28f, 0.28f, 0.31f, 0.6f));
        }
        if (_folegoTrail > _folego + 0.002f)
            DrawRect(new Rect2(dentro.Position, new Vector2(dentro.Size.X * _folegoTrail, dentro.Size.Y)), EstiloV3.C("f6dbe5"));
        float frac = Mathf.Clamp(_folego, 0, 1);
        // Colour by remaining fraction: above 0.5 green, above 0.2 amber, otherwise red; e.g. 0.3
        // is amber. Cansado overrides it with grey.
        Color cor = frac > 0.5f ? EstiloV3.C("3bb46a") : frac > 0.2f ? EstiloV3.C("e0a92a") : EstiloV3.Vermelho;
        if (Folego.Cansado)
            cor = EstiloV3.C("aab4c4");
        float alfa = 1;
        if (Folego.Critico && !Folego.Cansado)
            alfa = 0.78f + 0.22f * Mathf.Sin((float)_time * 6.5f);
        if (frac > 0.002f)
        {
            float wCheio = dentro.Size.X * frac;
            DrawRect(new Rect2(dentro.Position, new Vector2(wCheio, dentro.Size.Y)), new Color(cor, alfa));
            // A white highlight over the top 40% of the fill.
            DrawRect(new Rect2(dentro.Position, new Vector2(wCheio, dentro.Size.Y * 0.4f)), new Color(1, 1, 1, 0.25f * alfa));
            if (Folego.Forcada)
                DrawRect(new Rect2(new Vector2(dentro.Position.X + wCheio - 3, dentro.Position.Y), new Vector2(3, dentro.Size.Y)), new Color(1, 0.92f, 0.7f, alfa));
        }
        HudStyle.Text(this, HudStyle.Bold, new Vector2(trilho.Position.X, trilho.Position.Y + trilho.Size.Y / 2 + 4),
            $"{(int)Folego.Atual} / {Folego.Maximo}", 10, Colors.White, 2, HorizontalAlignment.Center, trilho.Size.X, true);
        if (Folego.Cansado)
        {
            // The exhausted warning disc sits 8 pixels inside the right end of the track,
            // vertically centred.
            var marca = new Vector2(trilho.End.X - 8, trilho.Position.Y + trilho.Size.Y / 2);
            DrawCircle(marca, 6, EstiloV3.Vermelho);
            DrawString(EstiloV3.F(900, false), new Vector2(marca.X - 6, marca.Y + 4), "!", HorizontalAlignment.Center, 12, 10, Colors.White);
        }
    }
}
