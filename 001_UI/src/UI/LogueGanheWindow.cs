/*
 * Shows the daily login reward event in a single reused window. It has a grid of reward cells per
 * day, an animated progress bar with milestone markers, a side panel for the highlighted day, and
 * Receive and Close buttons. The static Mostrar creates or reuses the one instance held in Sempre,
 * loads the claimed-day count and whether today was claimed, and calls Atualizar, which pushes
 * that state into every Celula and the Receive button. Rewards and the event period come from
 * logue_ganhe.json, read once per instance in Montar. The Receive button only invokes the external
 * Receber action; the window's state changes when Recebido is called, which advances the count and
 * starts the stamp animation.
 */
using System.Collections.Generic;
using System.Linq;
using EvneVik.Core;
using EvneVik.Data;
using EvneVik.Game;
using static EvneVik.UI.EstiloV3;

namespace EvneVik.UI;

/// <summary>
/// Logue e Ganhe — o evento diario de login: grade de premios por dia, barra de progresso com marcos,
/// item em destaque no painel do lado e o botao Receber.
/// </summary>
public partial class LogueGanheWindow : ThemedWindow
{
    // layout
    private const float L = 480f;            // largura da janela
    /// <summary>
    /// Also used as the NPC preview width, and matches the 158 px centering width used for the side
    /// panel text.
    /// </summary>
    private const float LadoL = 158f;        // largura do painel do item em destaque
    private const float GradeY = 92f;        // topo do bloco de celulas
    private const float CelulaA = 58f;       // altura de cada celula
    /// <summary>
    /// Four rows of 61 px (58 px cell plus 3 px gap) plus the 4 px top inset take 248 px, so this
    /// block fits 20 days in the five columns.
    /// </summary>
    private const float GradeA = 249f;       // altura do bloco de celulas
    private const int Colunas = 5;

    /// <summary>
    /// The one live instance. Mostrar reuses it, and Close clears it, so the next Mostrar builds a
    /// fresh window and rereads the reward file.
    /// </summary>
    private static LogueGanheWindow Sempre;
    /// <summary>Acao do botao Receber; quem liga e o dono da janela.</summary>
    public static System.Action Receber;

    /// <summary>
    /// Reward per day, where index 0 is day 1. Its count is the event length used by the bar, the
    /// rarities and the completion check.
    /// </summary>
    private readonly List<(int item, int qtd)> _itens = new();   // 1..N dias
    private readonly List<Celula> _celulas = new();
    // Kafra da janela Logue e Ganhe
    private const string NpcKafra = "4_F_KAFRA1";
    private SpritePreview _npc;
    private bool _temNpc;
    /// <summary>
    /// _inicio and _fim are yyyymmdd-packed integers from the file; zero when missing, which hides
    /// the period line and the days-left count. _dias is how many days have been claimed.
    /// </summary>
    private int _inicio, _fim, _dias;
    private bool _hojeRecebido;
    private int _escolhido = 0;               // 0 = segue o dia atual
    /// <summary>
    /// Day whose cell should replay the stamp animation; Atualizar consumes it once and resets it
    /// to zero.
    /// </summary>
    private int _carimbar = 0;                // recebimento recem-feito (carimbo)
    private double _t;
    private float _barra;                     // barra animada
    private bool _sobreX;
    /// <summary>
    /// Set by the callbacks passed to Bicho; while an entry is false, a poring is drawn in that
    /// banner corner instead.
    /// </summary>
    private readonly bool[] _fada = new bool[2];         // angeling x archangeling
    private Pilula _receber, _fechar;
    private Faiscas _faiscas;

    // marcos da barra de progresso
    private static readonly int[] Escolhidos = { 5, 10, 15, 20 };

    private float GradeW => 298f;             // largura da grade
    private float H => 394f;                  // altura da janela

    /// <summary>
    /// Day that can be claimed next. With 3 days claimed and today unclaimed this is 4; once today
    /// is claimed it stays at 3, the last claimed day.
    /// </summary>
    private int Hoje => _hojeRecebido ? _dias : _dias + 1;

    /// <summary>
    /// Day shown in the side panel: the chosen cell if any, else today clamped to 1..item count.
    /// For example, 20 of 20 claimed with today unclaimed gives Hoje 21, shown as 20.
    /// </summary>
    private int Mostrado => _escolhido > 0 ? _escolhido : System.Math.Clamp(Hoje, 1, System.Math.Max(1, _itens.Count));

    /// <summary>
    /// Entry point. If the Rates window is mid-choice, it defers itself and only reruns if raiz is
    /// still valid. Otherwise it creates or reuses the instance, loads the given state, clears any
    /// chosen cell and opens the window.
    /// </summary>
    public static void Mostrar(Godot.Control raiz, int dias, bool hojeRecebido)
    {
        // a janela Rates escolhe a moeda primeiro e volta aqui quando a escolha cai
        if (RatesWindow.Escolhendo)
        { RatesWindow.DepoisDeEscolher(() => { if (Godot.GodotObject.IsInstanceValid(raiz)) { Mostrar(raiz, dias, hojeRecebido); } }); return; }
        // A freed instance counts as absent, so a window closed through Close, which frees it, is
        // rebuilt here.
        bool nova = Sempre == null || !Godot.GodotObject.IsInstanceValid(Sempre);
        if (nova)
        {
            Sempre = new LogueGanheWindow();
            raiz.AddChild(Sempre);
            // Montar runs after AddChild and before the state is set, because it reads the file
            // and builds the cells that Atualizar iterates.
            Sempre.Montar();
            PainelEmCache.Ligar(Sempre, 24, 10, Sempre._npc);
        }
        Sempre._dias = dias;
        Sempre._hojeRecebido = hojeRecebido;
        Sempre._escolhido = 0;
        Sempre.Atualizar();
        // Read before Open so the bounce plays only when the window was hidden or just built, not
        // when Mostrar refreshes an already open window.
        bool visivel = Sempre.Visible && !nova;
        Sempre.Open();
        if (!visivel)
        { EstiloV3.Pulinho(Sempre); }
    }

    /// <summary>Ir pras Rates e voltar: esta janela se esconde e reabre depois da escolha.</summary>
    public static void SairParaAsRates()
    {
        if (Sempre == null || !Godot.GodotObject.IsInstanceValid(Sempre) || !Sempre.Visible)
        { return; }
        var janela = Sempre;
        janela.Visible = false;   // fecha sem limpar — volta do passeio nas Rates
        // Sempre stays set while the window is hidden, so Recebido and Mostrar still reach this
        // instance during the detour. The callback checks validity because the window may be freed
        // meanwhile.
        RatesWindow.DepoisDeEscolher(() =>
        {
            if (Godot.GodotObject.IsInstanceValid(janela)) { janela.Open(); EstiloV3.Pulinho(janela); }
        });
    }

    /// <summary>O premio do dia foi entregue: avanca o dia, carimba a celula e avisa do envio.</summary>
    public static void Recebido()
    {
        if (Sempre == null || !Godot.GodotObject.IsInstanceValid(Sempre))
        { return; }
        var janela = Sempre;
        // Guarded so a repeated call on the same day does not advance twice; it still clears the
        // chosen day and refreshes.
        if (!janela._hojeRecebido)
        {
            janela._dias++;
            janela._hojeRecebido = true;
            // Marks the newly claimed day, e.g. 3 claimed becomes 4, so Atualizar replays cell 4's
            // stamp.
            janela._carimbar = janela._dias;
            // Sparks and the mail notice appear only when the claimed day has an entry in the
            // list; a count past the list is still recorded.
            if (janela._dias - 1 < janela._itens.Count)
            {
                var (item, qtd) = janela._itens[janela._dias - 1];
                janela._faiscas.Estourar(janela.CentroDoDestaque(), true);
                janela._faiscas.Recado(Lang.F("{0} x{1} enviado pelo correio!", ItemDb.DisplayName(item, true), qtd), false);
            }
        }
        janela._escolhido = 0;
        janela.Atualizar();
    }

    public override void Close()
    {
        // Ignored while hidden, which includes the hidden state used by SairParaAsRates.
        if (!Visible) { return; }
        base.Close();
        // Clears the shared reference only if it still points here, then frees the node, so the
        // next Mostrar starts over with a new instance.
        if (ReferenceEquals(Sempre, this))
        {
            Sempre = null;
        }
        QueueFree();
    }

    public override void _UnhandledKeyInput(Godot.InputEvent e)
    {
        if (!Visible) { return; }
        // Escape closes the window and marks the input handled so no other node reacts to the same
        // key press.
        if (e is Godot.InputEventKey k && k.Pressed && k.Keycode == Godot.Key.Escape)
        { Close(); GetViewport().SetInputAsHandled(); }
    }

    /// <summary>
    /// Fills the period and the reward list from the JSON file in the client's system folder. Any
    /// failure is only logged, leaving whatever was read before the error, possibly an empty list
    /// and zero dates.
    /// </summary>
    private void Ler()
    {
        try
        {
            var txt = System.IO.File.ReadAllText(System.IO.Path.Combine(ClientConfig.SystemDir, "logue_ganhe.json"));
            var json = Godot.Json.ParseString(txt).AsGodotDictionary();
            _inicio = json["inicio"].AsInt32();
            _fim = json["fim"].AsInt32();
            // Each entry of premios becomes one day, so the file's order is the day order.
            foreach (Godot.Variant p in json["premios"].AsGodotArray())
            {
                var d = p.AsGodotDictionary();
                _itens.Add((d["item"].AsInt32(), d["qtd"].AsInt32()));
            }
        }
        catch (System.Exception ex) { Log.Warn("logue_ganhe.json: " + ex.Message); }
    }

    /// <summary>
    /// Splits a yyyymmdd-packed integer: the year is value / 10000, the month is (value / 100) %
    /// 100, and the day is value % 100.
    /// </summary>
    private static System.DateTime DeValviria(int aaaammdd) =>
        new(aaaammdd / 10000, (aaaammdd / 100) % 100, aaaammdd % 100);

    /// <summary>
    /// The last day is checked first, so in a 20-day list day 20 is LENDARIO while days 5, 10 and
    /// 15 are RARO.
    /// </summary>
    private string Raridade(int dia) => dia == _itens.Count ? "LENDARIO" : dia % 5 == 0 ? "RARO" : "COMUM";

    private void Montar()
    {
        Title = "";
        Hint = "";
        Ler();
        Size = new Godot.Vector2(L, H);

        // Column step is (298 − 8 + 3) / 5 = 58.6 px; each cell is 3 px narrower (55.6 px) to
        // leave the gap.
        float celula = (GradeW - 8f + 3f) / Colunas;
        for (int i = 0; i < _itens.Count; i++)
        {
            int dia = i + 1;
            // Index i maps to column i % 5 and row i / 5. For example, i = 7 (day 8) sits at x =
            // 12 + 2 × 58.6 = 129.2 and y = 92 + 4 + 61 = 157.
            var cel = new Celula
            {
                Dono = this, Dia = dia, Item = _itens[i].item, Qtd = _itens[i].qtd,
                Final = dia == _itens.Count,   // o ultimo dia — recebe a moldura dourada
                Position = new Godot.Vector2(12f + i % Colunas * celula, GradeY + 4f + i / Colunas * (CelulaA + 3f)),
                Size = new Godot.Vector2(celula - 3f, CelulaA),
            };
            // Clicking the already chosen cell or today's cell returns to following today; any
            // other cell pins the side panel to that day.
            cel.Apertou = () => { _escolhido = _escolhido == dia || dia == Hoje ? 0 : dia; Atualizar(); };
            AddChild(cel);
            _celulas.Add(cel);
        }

        // Buttons sit in the bottom strip: 394 − 45 + 4 = 353.
        var botY = H - 5f - 40f + 4f;
        // The button only invokes the static Receber; the claim state changes only when Recebido
        // is called.
        _receber = new Pilula { Rosa = true, Texto = Lang.T("Receber"), Size = new Godot.Vector2(132, 32), Apertou = () => Receber?.Invoke() };
        _fechar = new Pilula { Texto = Lang.T("Fechar"), Size = new Godot.Vector2(104, 32), Apertou = Close };
        _receber.Position = new Godot.Vector2(104, botY);
        _fechar.Position = new Godot.Vector2(244, botY);
        AddChild(_receber);
        AddChild(_fechar);

        // o personagem do evento, embaixo do item em destaque
        _npc = new SpritePreview { ViewSize = new Godot.Vector2I((int)LadoL, 105),
                                   Position = new Godot.Vector2(314, 192),
                                   MouseFilter = Godot.Control.MouseFilterEnum.Ignore, AutoEnquadrar = true, Folga = 1.08f, ComSombra = true };
        AddChild(_npc);
        // Deferred, so the sprite lookup runs after setup. Until it does, _temNpc stays false and
        // DesenharLado draws a poring placeholder.
        Godot.Callable.From(ColocarNpc).CallDeferred();
        Bicho(this, "angeling", new Godot.Rect2(4, 0, 54, 48), v => _fada[0] = v, 7);
        Bicho(this, "archangeling", new Godot.Rect2(396, 0, 54, 48), v => _fada[1] = v, 0);
        // Added last and sized to the whole window, so its sparks and notice draw above the cells
        // and buttons; it ignores the mouse so clicks pass through.
        _faiscas = new Faiscas { MouseFilter = Godot.Control.MouseFilterEnum.Ignore, Size = Size, RecadoY = 78f };
        AddChild(_faiscas);
    }

    /// <summary>
    /// Fixed point beside the highlighted item in the side panel, used as the spark burst origin.
    /// </summary>
    private Godot.Vector2 CentroDoDestaque() => new(342f, 166f);

    private void ColocarNpc()
    {
        if (Godot.GodotObject.IsInstanceValid(_npc))
        {
            // The preview is shown only if MostrarMonstro reports success; otherwise the poring
            // fallback stays.
            _temNpc = _npc.MostrarMonstro(NpcKafra);
            _npc.Visible = _temNpc;
        }
    }

    /// <summary>
    /// Pushes window state into every cell and the Receive button, then repaints. It is called
    /// after any change of _dias, _hojeRecebido or _escolhido.
    /// </summary>
    private void Atualizar()
    {
        int hoje = Hoje;
        foreach (var c in _celulas)
        {
            // Cells up to the claimed count are marked claimed. Only today's cell gets the pulsing
            // highlight, and only while it is unclaimed.
            c.Recebido = c.Dia <= _dias;
            c.EHoje = !_hojeRecebido && c.Dia == hoje;
            c.Escolhido = _escolhido > 0 && c.Dia == _escolhido;
            // o item recem-recebido ganha o carimbo animado
            if (c.Dia == _carimbar) { c.Carimbo = 0f; _carimbar = 0; }
            c.QueueRedraw();
        }
        // Complete once all days are claimed, which keeps the button disabled from then on.
        bool completo = _dias >= _itens.Count;
        // pronto pra receber so quando o dia mostrado e o de hoje
        bool podeReceber = !_hojeRecebido && !completo && Mostrado == hoje;
        _receber.Desligado = !podeReceber;
        // The two flags are combined with a non-short-circuit or; either one turns the label into
        // the claimed text with a check mark.
        _receber.Texto = _hojeRecebido | completo ? Lang.T("Recebido") + " ✔" : Lang.T("Receber");
        _receber.QueueRedraw();
        QueueRedraw();
    }

    public override void _Process(double delta)
    {
        if (!Visible) { return; }
        _t += delta;
        // Target fill is claimed days over total, e.g. 5 of 20 gives 0.25. Max(1, …) keeps the
        // divisor at least 1 for an empty list.
        float alvo = Godot.Mathf.Clamp((float)_dias / System.Math.Max(1, _itens.Count), 0f, 1f);
        // Frame-rate independent easing: each frame covers 1 − e^(−5·delta) of the remaining gap,
        // about 8% at 60 frames per second.
        _barra = Godot.Mathf.Lerp(_barra, alvo, 1f - Godot.Mathf.Exp(-(float)delta * 5f));
        // Repaints every frame while visible, which also drives the time-based porings and the
        // aura rays.
        QueueRedraw();
    }

    public override void _GuiInput(Godot.InputEvent e)
    {
        // A left click where NoX matches the pointer position closes the window and consumes the
        // event before anything else sees it.
        if (e is Godot.InputEventMouseButton m && m.Pressed && m.ButtonIndex == Godot.MouseButton.Left && NoX(m.Position, Size))
        { Close(); AcceptEvent(); return; }
        if (e is Godot.InputEventMouseMotion mm)
        {
            bool bx = NoX(mm.Position, Size);
            // The cursor shape is changed only when the hover state flips, not on every motion
            // event.
            if (bx != _sobreX) { _sobreX = bx; MouseDefaultCursorShape = bx ? Godot.Control.CursorShape.PointingHand : Godot.Control.CursorShape.Arrow; }
        }
        base._GuiInput(e);
    }

    public override void _Notification(int what)
    {
        // Clears the hover state when the pointer leaves the window, so the close mark stops
        // drawing highlighted.
        if (what == Godot.Control.NotificationMouseExit) { _sobreX = false; }
    }

    // ===== desenho =====
    public override void _Draw()
    {
        DesenharMoldura(this, Size);
        // banner do evento
        var banner = new Godot.Rect2(6, 6, L - 12, 46);
        // Vertical gradient: the top two corners take the light blue, the bottom two take Papel.
        DrawPolygon(new[] { banner.Position, new Godot.Vector2(banner.End.X, banner.Position.Y), banner.End, new Godot.Vector2(banner.Position.X, banner.End.Y) },
                    new[] { C("eef4fd"), C("eef4fd"), Papel, Papel });
        // porings no banner enquanto os bichos nao aparecem
        if (!_fada[0]) { DesenharPoring(this, new Godot.Vector2(30, 36), _t, 0.72f); }
        if (!_fada[1]) { DesenharPoring(this, new Godot.Vector2(L - 46, 36), _t, 0.72f, true, 0.4f); }
        DrawString(F(900), new Godot.Vector2(0, 27), Lang.T("Logue e Ganhe do Valviria Fable"),
                   Godot.HorizontalAlignment.Center, L, 14, C("2a3f8f"));
        // The period line is drawn only when the file supplied a start date.
        if (_inicio > 0)
        {
            var mini = 11;
            var prefixo = Lang.T("Periodo:") + " ";
            var faixa = $"{DeValviria(_inicio):dd.MM} ~ {DeValviria(_fim):dd.MM}";
            var sufixo = " " + Lang.T("ate meia-noite");
            var fonteMini = F(800);
            var larguraPrefixo = fonteMini.GetStringSize(prefixo, fontSize: mini).X;
            var larguraFaixa = fonteMini.GetStringSize(faixa, fontSize: mini).X;
            var larguraSufixo = fonteMini.GetStringSize(sufixo, fontSize: mini).X;
            // The three parts are measured separately so the whole line, drawn in two fonts and
            // colors, is centered as one across the window width.
            var x0 = (L - larguraPrefixo - larguraFaixa - larguraSufixo) / 2f;
            DrawString(fonteMini, new Godot.Vector2(x0, 44), prefixo,
                       Godot.HorizontalAlignment.Left, -1, mini, Apagado);
            DrawString(F(900), new Godot.Vector2(x0 + larguraPrefixo, 44), faixa,
                       Godot.HorizontalAlignment.Left, -1, mini, Azul);
            DrawString(fonteMini, new Godot.Vector2(x0 + larguraPrefixo + larguraFaixa, 44), sufixo,
                       Godot.HorizontalAlignment.Left, -1, mini, Apagado);
        }
        DesenharX(this, Size, _sobreX);
        DesenharEspiral();
        DesenharProgresso();
        DrawStyleBox(Caixa(C("whitesmoke"), C("c6d6ee"), 1, 3), new Godot.Rect2(8, GradeY, GradeW, GradeA));
        DesenharLado();                 // item em destaque, depois da caixa
        // faixa dos botoes
        var fR = new Godot.Rect2(5, H - 5 - 40, L - 10, 39);
        DrawRect(fR, C("whitesmoke"));
        DrawRect(new Godot.Rect2(fR.Position, new Godot.Vector2(fR.Size.X, 1)), C("c6d6ee"));
    }

    // 12 argolas da espiral no topo da janela
    private void DesenharEspiral()
    {
        // Twelve rings spread evenly from x = 24 to 451, a step of 427 / 11 ≈ 38.8 px.
        float bx0 = 24f, bx1 = 451f;
        for (int i = 0; i < 12; i++)
        {
            var t = Godot.Mathf.Lerp(bx0, bx1, i / 11f);
            var p = new Godot.Rect2(t, -7, 5, 13);
            // A copy one pixel lower in translucent black acts as the ring's shadow.
            DrawRect(new Godot.Rect2(t, -6, 5, 13), new Godot.Color(0, 0, 0, 0.15f));
            var cen = Cantos(p, 2.5f);
            // Each vertex is shaded by its horizontal distance from the ring's middle: 0 at the
            // center gives the light color, 1 at either edge gives the dark one, for a rounded
            // look.
            DrawPolygon(cen, cen.Select(x => new Godot.Color("e9eef6").Lerp(new Godot.Color("8b9bb5"), Godot.Mathf.Abs((x.X - p.Position.X) / p.Size.X - 0.5f) * 2f)).ToArray());
        }
    }

    private void DesenharProgresso()
    {
        // Divisor for marker positions and the total label; kept at least 1 so an empty list still
        // draws.
        int max = System.Math.Max(1, _itens.Count);
        var bar = new Godot.Rect2(20, 64, 390, 6);
        DrawStyleBox(Caixa(C("e6eef9"), C("c6d6ee"), 1, 3), bar);
        if (_barra > 0.002f)                     // animada — quando o dia vira
        {
            // The fill sits 1 px inside the track and spans the animated fraction of its inner 388
            // px width.
            var g2 = new Godot.Rect2(bar.Position + Godot.Vector2.One, new Godot.Vector2((bar.Size.X - 2) * _barra, bar.Size.Y - 2));
            var pq = Cantos(g2, 2f);
            // The gradient runs left to right from light pink to Rosa across the current fill
            // width.
            DrawPolygon(pq, pq.Select(x => C("ff9cbc").Lerp(Rosa, (x.X - g2.Position.X) / Godot.Mathf.Max(1, g2.Size.X))).ToArray());
        }
        foreach (int p in Escolhidos)
        {
            // Markers past the event length are skipped, so a 10-day event shows only 5 and 10.
            if (p > max) { continue; }
            bool alcancado = _dias >= p;
            // Marker x is proportional to day over total: day 5 of 20 lands at 20 + 390 × 5 / 20 =
            // 117.5.
            var centro = new Godot.Vector2(bar.Position.X + bar.Size.X * p / max, bar.GetCenter().Y);
            var r = new Godot.Rect2(centro - new Godot.Vector2(7, 7), new Godot.Vector2(14, 14));
            if (alcancado)
            {
                // Three translucent boxes grown by 4.5, 3 and 1.5 px stack into the glow, largest
                // first.
                for (int h = 3; h >= 1; h--)
                { DrawStyleBox(Caixa(new Godot.Color(0.91f, 0.68f, 0.16f, 0.15f), new Godot.Color(0, 0, 0, 0), 0, 3 + h), r.Grow(h * 1.5f)); }   // o brilho dourado do marco
            }
            DrawStyleBox(Caixa(Papel, alcancado ? C("e8ad2a") : C("c6d6ee"), 1, 3), r);
            // o presente — pictograma sobre a caixa branca
            var presente = alcancado ? (p == max ? C("e8ad2a") : Rosa) : C("aab4c4");
            // A marker on the final day, e.g. 20 of 20, draws a crown instead of the gift box.
            if (p == max)
            {   // ultimo dia -> coroa
                DrawColoredPolygon(new[] { centro + new Godot.Vector2(-4.5f, 3), centro + new Godot.Vector2(-4.5f, -3), centro + new Godot.Vector2(-2, 0),
                                           centro + new Godot.Vector2(0, -4), centro + new Godot.Vector2(2, 0), centro + new Godot.Vector2(4.5f, -3),
                                           centro + new Godot.Vector2(4.5f, 3) }, presente);
            }
            else
            {   // caixinha com laco
                DrawRect(new Godot.Rect2(centro + new Godot.Vector2(-4, -1.5f), new Godot.Vector2(8, 5.5f)), presente);
                DrawRect(new Godot.Rect2(centro + new Godot.Vector2(-4.5f, -3.5f), new Godot.Vector2(9, 2.5f)), presente.Lightened(0.15f));
                DrawRect(new Godot.Rect2(centro + new Godot.Vector2(-0.75f, -3.5f), new Godot.Vector2(1.5f, 7.5f)), Papel);
            }
            DrawString(F(800), new Godot.Vector2(centro.X - 20, centro.Y + 18), p + "º",
                       Godot.HorizontalAlignment.Center, 40, 9, Apagado);
        }
        // numeros grandes — recebidos / total
        DrawString(F(900), new Godot.Vector2(0, 71), _dias.ToString(),
                   Godot.HorizontalAlignment.Right, 440, 13, Rosa);
        // The claimed count is right-aligned to end at x = 440 and the total starts at 442, so
        // they read as one "n / total" label.
        DrawString(F(900), new Godot.Vector2(442, 71), "/ " + max, Godot.HorizontalAlignment.Left, -1, 11, Apagado);
    }

    // item em destaque + cartoes recebidos/faltam
    private void DesenharLado()
    {
        float xn = 314f;
        // The panel text depends on whether the shown day is today and whether it is claimed. With
        // 3 claimed and today unclaimed, day 4 prompts to take the item, day 2 says already
        // claimed, and day 7 says 3 logins to go.
        int exibido = Mostrado;
        int hoje = Hoje;
        bool seleciona = exibido == hoje;       // o mostrado e o de hoje
        bool passado = exibido <= _dias;
        // All days claimed. When the shown day is also today, this replaces the claimed message
        // with the completion message.
        bool ultimoready = _dias >= _itens.Count;
        var bigR = new Godot.Rect2(xn, GradeY, LadoL, 92);
        var bordaBalao = seleciona ? C("e9b6c8") : C("c6d6ee");
        DrawStyleBox(Caixa(seleciona ? C("f6dbe5") : C("e3ebf7"), new Godot.Color(0, 0, 0, 0), 0, 6),
                     new Godot.Rect2(bigR.Position + new Godot.Vector2(0, 2), bigR.Size));
        DrawStyleBox(Caixa(Papel, bordaBalao, 1, 6), bigR);
        // The balloon's tail: a filled triangle below the box covers the bottom border, then a
        // polyline redraws only its two slanted edges.
        var centro = new Godot.Vector2(bigR.GetCenter().X, bigR.End.Y);
        DrawColoredPolygon(new[] { centro + new Godot.Vector2(-6, -1), centro + new Godot.Vector2(6, -1), centro + new Godot.Vector2(0, 6) }, Papel);
        DrawPolyline(new[] { centro + new Godot.Vector2(-6, 0), centro + new Godot.Vector2(0, 6), centro + new Godot.Vector2(6, 0) },
                     bordaBalao, 1f, true);
        string dia1, dizer;
        if (seleciona)
        {
            if (ultimoready) { dia1 = Lang.T("Voce completou tudo!"); dizer = Lang.T("Obrigado por jogar!"); }
            else if (passado) { dia1 = Lang.T("Item recebido!"); dizer = Lang.T("Volte amanha!"); }
            else { dia1 = Lang.F("{0}º dia de login!", exibido); dizer = Lang.T("Pegue seu item!"); }
        }
        else
        {
            dia1 = Lang.F("{0}º dia", exibido);
            dizer = passado ? Lang.T("Ja recebido") : Lang.F("Faltam {0} login(s)", exibido - hoje);
        }
        var diaCor = seleciona ? C("c2557a") : Apagado;
        DrawString(F(900), new Godot.Vector2(xn, bigR.Position.Y + 17), dia1, Godot.HorizontalAlignment.Center, 158, 12, diaCor);
        DrawString(F(800), new Godot.Vector2(xn, bigR.Position.Y + 31), dizer, Godot.HorizontalAlignment.Center, 158, 11, diaCor);
        // Guard for an empty or short list, since Mostrado is still 1 when there are no items.
        if (exibido >= 1 && exibido <= _itens.Count)
        {
            var (itemId, qtd) = _itens[exibido - 1];
            var extra = Raridade(exibido);
            // a celula do destaque, com as auras por raridade
            var celulaCena = new Godot.Vector2(xn + 6 + 22f, bigR.Position.Y + 38 + 22f);
            // Rotating rays appear behind today's unclaimed item, and always behind the last day.
            if ((seleciona && !passado) || exibido == _itens.Count)
            {
                // One full turn every 12 seconds. Ten wedges sit 36° apart, each 0.28 rad wide,
                // fading from 40% alpha at the center to clear at 30 px.
                float ang = (float)(_t / 12.0 * System.Math.PI * 2);
                for (int i = 0; i < 10; i++)
                {
                    float aa = ang + i * Godot.Mathf.Pi * 2 / 10f;
                    DrawPolygon(new[] { celulaCena, celulaCena + Godot.Vector2.Right.Rotated(aa) * 30,
                                        celulaCena + Godot.Vector2.Right.Rotated(aa + 0.28f) * 30 },
                                new[] { new Godot.Color(0.94f, 0.67f, 0.24f, 0.4f), new Godot.Color(0.94f, 0.67f, 0.24f, 0f), new Godot.Color(0.94f, 0.67f, 0.24f, 0f) });
                }
            }
            var celulaR = new Godot.Rect2(celulaCena - new Godot.Vector2(19, 19), new Godot.Vector2(38, 38));
            var borda = extra switch { "LENDARIO" => C("e8ad2a"), "RARO" => C("b08cf5"), _ => C("c6d6ee") };
            // Rare and legendary items get a three-layer glow in their border color; common ones
            // get none.
            if (extra != "COMUM") { for (int r = 3; r >= 1; r--) { DrawStyleBox(Caixa(new Godot.Color(borda, 0.15f), new Godot.Color(0, 0, 0, 0), 0, 3 + r), celulaR.Grow(r * 2)); } }
            var cel = Cantos(celulaR, 3f);
            DrawPolygon(cel, Degrade(cel, celulaR, Papel, C("eef3fb")));
            DrawStyleBox(Caixa(new Godot.Color(0, 0, 0, 0), borda, 1, 3), celulaR);
            var tex = ItemDb.Icon(itemId);
            if (tex != null) { DrawTextureRect(tex, new Godot.Rect2(celulaCena - new Godot.Vector2(13, 13), new Godot.Vector2(26, 26)), false); }
            // nome em cima; embaixo a qtd e o selo da raridade lado a lado
            float xt = xn + 56, larg = 98;
            DrawMultilineString(F(900), new Godot.Vector2(xt, bigR.Position.Y + 52), ItemDb.DisplayName(itemId), Godot.HorizontalAlignment.Left, larg, 11, 2, Tinta);
            DrawString(F(900), new Godot.Vector2(xt, bigR.Position.Y + 76), "x" + qtd, Godot.HorizontalAlignment.Left, -1, 11, Rosa);
            var w1 = F(900).GetStringSize("x" + qtd, fontSize: 11).X;
            // The chip width is the label width plus 8 px of padding, and the chip is placed 6 px
            // after the quantity text.
            var w2 = F(900).GetStringSize(Lang.T(extra), fontSize: 8).X + 8;
            var chip = new Godot.Rect2(xt + w1 + 6, bigR.Position.Y + 67, w2, 12);
            var (corFundo, corBorda, corTexto) = extra switch
            {
                "LENDARIO" => (C("bf2e4e"), C("f0c766"), C("b47a0c")),
                "RARO" => (C("f4efff"), C("c2557a"), C("c2557a")),
                _ => (new Godot.Color(0, 0, 0, 0), C("c6d6ee"), Apagado),
            };
            DrawStyleBox(Caixa(corFundo, corBorda, 1, 2), chip);
            DrawString(F(900), new Godot.Vector2(chip.Position.X, chip.Position.Y + 9.5f), Lang.T(extra), Godot.HorizontalAlignment.Center, w2, 8, corTexto);
        }
        // sem o sprite do Kafra, um poring no lugar
        if (!_temNpc) { DesenharPoring(this, new Godot.Vector2(xn + 79, 281), _t, 1.1f); }
        // === cartoes recebidos e faltam ===
        float cy = 301f;
        float cw = 77f;
        // Days left includes today: on the end date it shows 1, and after it Max holds it at 0. It
        // is 0 when no end date was read.
        int faltam = _fim > 0 ? System.Math.Max(0, (DeValviria(_fim) - System.DateTime.Today).Days + 1) : 0;
        Quadro(new Godot.Rect2(xn, cy, cw, 40), Lang.T("recebidos"), _dias.ToString(), "", C("whitesmoke"), C("f39a3c"), C("c96a14"));
        Quadro(new Godot.Rect2(xn + cw + 4, cy, cw, 40), Lang.T("Faltam"), faltam.ToString(), Lang.T("dias"), C("eef6ff"), C("whitesmoke"), Azul);
    }

    /// <summary>
    /// Draws a small stat card with a dashed border on all four sides, a caption, a big number and
    /// an optional bottom word.
    /// </summary>
    private void Quadro(Godot.Rect2 r, string cima, string numero, string baixo, Godot.Color fundo, Godot.Color borda, Godot.Color letra)
    {
        DrawStyleBox(Caixa(fundo, new Godot.Color(0, 0, 0, 0), 0, 3), r);
        // borda tracejada nos quatro lados
        foreach ((Godot.Vector2 a, Godot.Vector2 b) in new[]
        {
            (r.Position, new Godot.Vector2(r.End.X, r.Position.Y)),
            (new Godot.Vector2(r.End.X, r.Position.Y), r.End),
            (r.End, new Godot.Vector2(r.Position.X, r.End.Y)),
            (new Godot.Vector2(r.Position.X, r.End.Y), r.Position),
        })
        {
            DrawDashedLine(a, b, borda, 1, 3);
        }
        // With no bottom word, the number moves down from 27 to 31 to fill the space.
        bool temBaixo = baixo.Length > 0;
        DrawString(F(800), new Godot.Vector2(r.Position.X, r.Position.Y + 12), cima,
                   Godot.HorizontalAlignment.Center, r.Size.X, 9, letra);
        DrawString(F(900), new Godot.Vector2(r.Position.X, r.Position.Y + (temBaixo ? 27 : 31)), numero,
                   Godot.HorizontalAlignment.Center, r.Size.X, 15, letra);
        if (temBaixo)
        {
            DrawString(F(800), new Godot.Vector2(r.Position.X, r.Position.Y + 37), baixo,
                       Godot.HorizontalAlignment.Center, r.Size.X, 9, letra);
        }
    }

    // ===== celula do calendario =====
    private sealed partial class Celula : Godot.Control
    {
        /// <summary>
        /// Dia, Item, Qtd and Final are set once in Montar; Recebido, EHoje, Escolhido and the
        /// Carimbo restart are set by the window's Atualizar.
        /// </summary>
        public LogueGanheWindow Dono;
        public int Dia, Item, Qtd;
        public bool Final, Recebido, EHoje, Escolhido;
        public System.Action Apertou;
        /// <summary>
        /// Eases toward _alvo, which is 0 or 1 as set by mouse enter and exit.
        /// </summary>
        private float _sobre;       // realce do mouse, animado
        private float _alvo;
        private double _t;
        /// <summary>
        /// Stamp progress from 0 to 1; 1 means settled, and Atualizar sets 0 to replay it.
        /// </summary>
        public float Carimbo = 1f;
        /// <summary>
        /// The non-empty tooltip text is needed for Godot to ask _MakeCustomTooltip for the item
        /// tooltip.
        /// </summary>
        public Celula() { MouseFilter = MouseFilterEnum.Stop; MouseDefaultCursorShape = Godot.Control.CursorShape.PointingHand; TooltipText = " "; }
        public override Godot.Control _MakeCustomTooltip(string forText) => InventoryWindow.MakeItemTooltip(Item, null, 0f);
        public override void _Notification(int what)
        {
            if (what == Godot.Control.NotificationMouseEnter) { _alvo = 1f; return; }
            if (what == Godot.Control.NotificationMouseExit) { _alvo = 0f; }
        }
        public override void _GuiInput(Godot.InputEvent e)
        {
            // A left click runs the window's Apertou and a right click opens item info; both are
            // consumed.
            if (e is Godot.InputEventMouseButton mb && mb.Pressed)
            {
                if (mb.ButtonIndex == Godot.MouseButton.Left) { Apertou?.Invoke(); }
                else if (mb.ButtonIndex == Godot.MouseButton.Right) { InventoryWindow.ShowInfo?.Invoke(Item, null); }
                AcceptEvent();
            }
        }
        public override void _Process(double delta)
        {
            _t += delta;
            var antes = _sobre;
            // Hover moves at 8 units per second, so a full lift takes 1/8 s.
            _sobre = Godot.Mathf.MoveToward(_sobre, _alvo, (float)delta * 8f);
            // The stamp takes 0.45 s to go from 0 to 1.
            if (Carimbo < 1f) { Carimbo = Godot.Mathf.Min(1f, Carimbo + (float)delta / 0.45f); }
            // Redraws only while something animates: a hover change, today's pulse or the stamp.
            if (antes != _sobre || EHoje || Carimbo < 1f) { QueueRedraw(); }
        }

        public override void _Draw()
        {
            // Every fifth day is a milestone unless it is the final day, which has its own gold
            // styling.
            bool marco = Dia % 5 == 0 && !Final;
            // sobe um pouco com o mouse em cima
            float dy = EHoje ? 0f : -1f * _sobre;
            var bloco = new Godot.Rect2(0, dy, Size.X, Size.Y);   // a caixa inteira
            Godot.Color fundo = Recebido ? C("edf1f8") : EHoje ? C("fff3f7") : Papel;
            // Border priority: today is pink, then the final day is gold, then milestones,
            // otherwise a blue that deepens with hover.
            Godot.Color Kborda = EHoje ? Rosa : Final ? C("e8ad2a") : marco ? C("efd391") : C("cfdcef").Lerp(C("8fb0e0"), _sobre);
            if (EHoje)
            {
                // The pulse goes 0 → 1 → 0 every 1.6 s and scales the alpha of four stacked glow
                // boxes.
                float pulso = 0.5f - 0.5f * Godot.Mathf.Cos((float)(_t / 1.6 * 2 * System.Math.PI));
                for (int r = 4; r >= 1; r--)
                { DrawStyleBox(Caixa(new Godot.Color(Rosa, 0.18f * pulso), new Godot.Color(0, 0, 0, 0), 0, 2 + r), bloco.Grow(r * 1.5f)); }
            }
            // The final day keeps its gold gradient until claimed, then falls back to the plain
            // claimed fill.
            if (Final && !Recebido) { var cc = Cantos(bloco, 2f); DrawPolygon(cc, Degrade(cc, bloco, C("fff8e0"), C("ffefc2"))); }
            else { DrawStyleBox(Caixa(fundo, new Godot.Color(0, 0, 0, 0), 0, 2), bloco); }
            DrawStyleBox(Caixa(new Godot.Color(0, 0, 0, 0), Kborda, EHoje ? 2 : 1, 2), bloco);
            // a celula escolhida ganha um tracejado em volta
            if (Escolhido)
            {
                var protecao = bloco.Grow(2);
                foreach ((Godot.Vector2 a, Godot.Vector2 b) in new (Godot.Vector2, Godot.Vector2)[]
                {
                    (protecao.Position, new Godot.Vector2(protecao.End.X, protecao.Position.Y)),
                    (new Godot.Vector2(protecao.End.X, protecao.Position.Y), protecao.End),
                    (protecao.End, new Godot.Vector2(protecao.Position.X, protecao.End.Y)),
                    (new Godot.Vector2(protecao.Position.X, protecao.End.Y), protecao.Position),
                })
                { DrawDashedLine(a, b, Azul, 1f, 3f); }
            }
            // o item do dia de hoje pula
            float pul = EHoje ? -2f * (0.5f - 0.5f * Godot.Mathf.Cos((float)(_t / 1.6 * 2 * System.Math.PI))) : 0;
            // The 34 px icon box is centered horizontally; on today's cell it rises by up to 2 px
            // with the same 1.6 s pulse.
            var icoR = new Godot.Rect2((Size.X - 34) / 2, dy + 4 + pul, 34, 34);
            var ic = Cantos(icoR, 2f);
            DrawPolygon(ic, Final ? Degrade(ic, icoR, C("fff6d8"), C("ffe39a")) : Degrade(ic, icoR, C("f7faff"), C("e3ebf7")));
            DrawStyleBox(Caixa(new Godot.Color(0, 0, 0, 0), Final ? C("f0c766") : C("c6d6ee"), 1, 2), icoR);
            var tex = ItemDb.Icon(Item);
            // Claimed items draw at 55% opacity.
            if (tex != null) { DrawTextureRect(tex, new Godot.Rect2(icoR.GetCenter() - new Godot.Vector2(12, 12), new Godot.Vector2(24, 24)), false,
                                             modulate: new Godot.Color(1, 1, 1, Recebido ? 0.55f : 1)); }
            // quantidade no canto, com contorno claro
            var txtQtd = Qtd.ToString();
            // The quantity is right-aligned in a 30 px box ending 1 px inside the icon's right
            // edge. Four copies offset by 1 px in Papel form the outline under the dark text.
            var qcel = new Godot.Vector2(icoR.End.X-1, icoR.Position.Y + 9);
            foreach (var off in new Godot.Vector2[] { new(-1, 0), new(1, 0), new(0, -1), new(0, 1) })
                DrawString(F(900), qcel + off - new Godot.Vector2(30, 0), txtQtd, Godot.HorizontalAlignment.Right, 30, 9, Papel);
            DrawString(F(900), qcel - new Godot.Vector2(30, 0), txtQtd, Godot.HorizontalAlignment.Right, 30, 9, C("3b4660"));
            // faixa dos dias especiais
            if (Final | marco)
            {
                DrawRect(new Godot.Rect2(3, dy + Size.Y - 17, Size.X - 6, 2), Final ? C("e8ad2a") : C("f0c766"));
            }
            if (marco)
            {
                DrawString(F(900), new Godot.Vector2(2, dy + 10), "★", Godot.HorizontalAlignment.Left, -1, 9, C("e8ad2a"));
            }
            var cor = EHoje ? Rosa : Final ? C("b47a0c") : marco ? C("c48a12") : Apagado;
            DrawString(F(800), new Godot.Vector2(0, dy + Size.Y - 4), Dia + "º " + Lang.T("dia"),
                       Godot.HorizontalAlignment.Center, Size.X, 9, cor);
            if (Recebido)                     // o visto de recebido, que entra grande e assenta
            {
                // Cubic ease-out of the stamp progress. At Carimbo 0.5, k = 1 − 0.5³ = 0.875 and
                // the scale is 2.4 − 1.4 × 0.875 = 1.175, so the check shrinks from 2.4× and fades
                // in as it settles.
                float k = 1 - Godot.Mathf.Pow(1 - Carimbo, 3), sc = Godot.Mathf.Lerp(2.4f, 1f, k);
                var c = new Godot.Vector2(Size.X / 2, dy + 20);
                // The transform places the check's origin 20 px down the cell and scales its
                // points; it is reset afterwards so later draws are unaffected.
                DrawSetTransform(c, 0, new Godot.Vector2(sc, sc));
                var m = new[] { new Godot.Vector2(-10, 0), new Godot.Vector2(-3, 8), new Godot.Vector2(11, -9) };
                // The check is drawn three times: a faint shadow shifted by (1, 2), a white 7 px
                // outline, then the green 3.6 px stroke.
                DrawPolyline(new[] { m[0] + new Godot.Vector2(1, 2), m[1] + new Godot.Vector2(1, 2), m[2] + new Godot.Vector2(1, 2) }, new Godot.Color(0.31f, 0.39f, 0.55f, 0.25f * k), 6.5f, true);
                DrawPolyline(m, new Godot.Color(C("ffffff"), k), 7f, true);
                DrawPolyline(m, new Godot.Color(C("3bb46a"), k), 3.6f, true);
                DrawSetTransform(Godot.Vector2.Zero);
            }
        }
    }
}
