/*
 * Shows the battle pass in a Godot window: a grid of level cells with their rewards, the current
 * level medal, the time left, today's points and a bonus reward panel. Alternar only asks for data
 * through the Pedir callback. The answer arrives as text through Mensagem. A <BPI> message fills
 * the per-level Bonus list. A <BPS> message updates the shared static state and then either opens
 * the window through Abrir or refreshes the open one. That static state is read directly by each
 * nested Slot cell, while _Process advances the timers that the cells read for the pulse and stamp
 * animations. Montar must run before Atualizar, because Atualizar walks the cells that Montar
 * creates.
 */
using Godot;
using EvneVik.Core;
using EvneVik.Data;

namespace EvneVik.UI;

/// <summary>Janela do passe de batalha: niveis com seus premios, pontos do dia, tempo restante e o premio bonus.</summary>
public partial class PasseWindow : ThemedWindow
{
    // ---- arte ------------------------------------------------------------
    const float W = 750, H = 468, Pad = 18, LarTabela = 420;
    /// <summary>
    /// Montar uses ScrollLeft and ScrollTopo as the width and height of each level cell, 76 by 74.
    /// </summary>
    const float ScrollLeft = 76, ScrollTopo = 74;
    /// <summary>
    /// Corner radius passed to EstiloV3.Cantos for the filled part of the experience bar.
    /// </summary>
    const float Cura = 6;
    /// <summary>
    /// Vis is the number of grid columns, so the 28 cells form 4 rows. CamposX is where the
    /// experience track starts before the left label width is added. CamposY places the no-pass
    /// notice vertically.
    /// </summary>
    const int Vis = 7; const float CamposX = 136f, CamposY = 78f;
    /// <summary>
    /// Pista is the total width shared by the experience track and its two labels.
    /// </summary>
    const float Pista = 574f, PistaY = 3f;
    const float BonusY = 100, BonusX = 110;
    /// <summary>
    /// Vertical offset of the level grid below Topo.
    /// </summary>
    const float GradeY = 110;

    /// <summary>
    /// Margem and Topo are the offsets applied with DrawSetTransform in _Draw, so the title, left
    /// column and experience bar use coordinates relative to them.
    /// </summary>
    static float Margem => 6;
    static float Topo => 12;
    /// <summary>
    /// 750 plus two margins gives a 762 px wide window.
    /// </summary>
    static float Largura => W + Margem * 2;
    static float Altura => 496;
    /// <summary>
    /// Footer top at 450, which is 46 px above the window bottom.
    /// </summary>
    static float FimCampos => Altura - 46;
    static float ColunaX => 53;
    static float GradeX => 139;
    static float BonusTopo => 322;

    /// <summary>
    /// The single window instance; Abrir replaces it each time it builds a new one.
    /// </summary>
    static PasseWindow _win;
    /// <summary>
    /// Callback that asks for the pass state; the reply is expected to come back through Mensagem
    /// as &lt;BPS&gt;.
    /// </summary>
    public static System.Action Pedir;
    /// <summary>Um no qualquer da cena: serve para achar o HudRoot ao abrir a janela.</summary>
    public static Node Perto;
    /// <summary>
    /// SabeDados is true when the last &lt;BPS&gt; marked the pass active. SabeCarimbo becomes true
    /// after the first complete &lt;BPS&gt;. _abrirPendente lets the next &lt;BPS&gt; open the
    /// window after Alternar.
    /// </summary>
    static bool SabeDados, SabeCarimbo, _abrirPendente;
    static int Nivel, Recebido, PontosHoje;
    /// <summary>
    /// Defaults stay until the server sends positive values; Slots never goes above 28.
    /// </summary>
    static int ExqMax = 25000, PtMax = 50000, Slots = 28;
    /// <summary>
    /// Absolute end time in Unix seconds, or 0 when the remaining seconds could not be parsed.
    /// </summary>
    static long FimEm;
    static Rewards PremioAtual;

    /// <summary>Premio de cada nivel do passe, na ordem dos niveis.</summary>
    static readonly System.Collections.Generic.List<Rewards> Bonus = new();
    /// <summary>
    /// Also stores null for missing or unreadable files, so the disk is not checked again for that
    /// name.
    /// </summary>
    static readonly System.Collections.Generic.Dictionary<string, Texture2D> _arte = new();

    static readonly Color CorTexto = new("6b5136");
    static readonly Color CorTextoEscuro = new("4a3420");
    static readonly Color CorTitulo = new("5b4a96");
    static readonly Color CorRotulo = new("f3dfbf");

    /// <summary>
    /// _t accumulates visible time for the pulse. _carimbando holds the level number being stamped,
    /// or -1 when no stamp is animating.
    /// </summary>
    double _t;
    int _carimbando = -1;
    double _carimboT;
    readonly System.Collections.Generic.List<Slot> _cells = new();

    static Texture2D Chapeu
    { get => Arte("guia.png"); }

    static Texture2D Carimbo
    { get => Arte("carimbo.png"); }

    static Texture2D Trofeu
    { get => Arte("trofeu.png"); }

    public static bool Aberta => _win != null && GodotObject.IsInstanceValid(_win) && _win.Visible;

    /// <summary>Arte do passe lida do disco (pasta passe do SystemDir), guardada por nome.</summary>
    static Texture2D Arte(string nome)
    {
        // A cached null also returns here, so a file added later is not picked up until restart.
        if (_arte.TryGetValue(nome, out var c)) return c;
        var p = System.IO.Path.Combine(ClientConfig.SystemDir, "passe", nome);
        if (System.IO.File.Exists(p))
        {
            var img = Image.LoadFromFile(p);
            // If loading fails, c keeps the default from TryGetValue and null is cached below.
            if (img != null) { img.GenerateMipmaps(false); c = ImageTexture.CreateFromImage(img); }
        }
        return _arte[nome] = c;
    }

    public static void Alternar()
    {
        // Opening does not happen here; it waits for the <BPS> reply that Pedir triggers.
        if (Aberta) { _win.Close(); return; }
        _abrirPendente = true; Pedir?.Invoke();
    }

    /// <summary>Trata as mensagens do passe (&lt;BPI&gt; e &lt;BPS&gt;). Devolve true se a mensagem era do passe.</summary>
    public static bool Mensagem(string texto)
    {
        if (texto == null) return false;

        // Example: "<BPI>3;501:1,502:10" stores the rewards of levels 3 and 4 in Bonus[2] and
        // Bonus[3].
        if (texto.StartsWith("<BPI>"))   // <BPI>faixa inicial;id:qtd,id:qtd,...
        {
            var cabec = texto.Substring(5).Split(';');
            if (cabec.Length == 2 && int.TryParse(cabec[0], out int ini) && ini >= 1)
            {
                var codigos = cabec[1].Split(',', System.StringSplitOptions.RemoveEmptyEntries);
                // Index 27 is the last one written regardless of Slots. The padding loop fills
                // gaps with null so the indexed assignment is always in range.
                for (int i = 0; i < codigos.Length && ini - 1 + i < 28; i++)
                {
                    while (Bonus.Count <= ini - 1 + i) Bonus.Add(null);
                    // A malformed code stores null, which the cell draws as an empty slot without
                    // a tooltip.
                    Bonus[ini - 1 + i] = Premio(codigos[i]);
                }
            }
            // The message counts as handled even when its header is malformed.
            return true;
        }
        if (!texto.StartsWith("<BPS>")) return false;

        // A '!' right after the tag forces the window to open.
        bool abrirJa = texto.Length > 5 && texto[5] == '!';
        var t = texto.Substring(abrirJa ? 6 : 5).Split(';');
        // <BPS>[!]ativo;nivel;exp;expMax;ptHoje;ptMax;segundos;premio;slots
        if (t.Length < 9) return true;
        // Captured before the update so a level increase and a first activation can be detected
        // afterwards.
        bool eraAtivo = SabeDados && SabeCarimbo;
        int nivelAntes = Nivel;
        SabeDados = t[0] == "1";
        // On a parse failure TryParse writes 0, so a bad field resets the value instead of keeping
        // the old one.
        int.TryParse(t[1], out Nivel);
        int.TryParse(t[2], out Recebido);
        // Non-positive or unparsable maxima keep the previous value, which keeps the experience
        // fraction divisor positive.
        if (int.TryParse(t[3], out int exqMax) && exqMax > 0) ExqMax = exqMax;
        int.TryParse(t[4], out PontosHoje);
        if (int.TryParse(t[5], out int ptMax) && ptMax > 0) PtMax = ptMax;
        // Remaining seconds become an absolute time. For example, 90000 seconds makes Falta show
        // "1d 1h"; a bad value stores 0, which shows "-".
        FimEm = long.TryParse(t[6], out long segundos) ? System.DateTimeOffset.UtcNow.ToUnixTimeSeconds() + segundos : 0;
        // premio viaja como ITEMID:QTD
        PremioAtual = Premio(t[7]);
        // The cap comes from the server, but Bonus is trimmed to the uncapped count.
        if (int.TryParse(t[8], out int slots) && slots > 0)
        {
            Slots = System.Math.Min(slots, 28);
            while (Bonus.Count > slots) Bonus.RemoveAt(Bonus.Count - 1);
        }

        // Set only after a full <BPS>, so eraAtivo on the next message reflects known data.
        SabeCarimbo = true;

        if (Aberta)
        {
            // The stamp plays only when the pass was already active and stays active, the level
            // went up, and the window is open.
            bool virouPasse = eraAtivo && SabeDados && Nivel > nivelAntes;
            // _carimboT reinicia a 0 para o carimbo do novo nivel entrar animado
            if (virouPasse) { _win._carimbando = Nivel; _win._carimboT = 0; }
            _win.Atualizar();
        }
        else if (abrirJa || _abrirPendente || (SabeDados && !eraAtivo)) Abrir();
        // Cleared on every complete <BPS>, so an old request cannot open the window later.
        _abrirPendente = false;
        return true;
    }

    static Rewards Premio(string s)
    {
        // Example: "501:3" gives Item 501 with Qtd 3. "0:1", "abc" or an extra field gives null.
        // Qtd is not range-checked.
        var p = s.Split(':');
        return p.Length == 2 && int.TryParse(p[0], out int id) && int.TryParse(p[1], out int q) && id > 0
            ? new Rewards { Item = id, Qtd = q } : null;
    }

    // ---- janela ----------------------------------------------------------
    static void Abrir()
    {
        // Returning here leaves _win as it was and shows nothing.
        if (!GodotObject.IsInstanceValid(Perto) || !Perto.IsInsideTree()) return;   // entre cenas o _Process ainda roda
        // Recursive search by name; the false argument means nodes without an owner are found too.
        var hud = Perto.GetTree().Root.FindChild("HudRoot", true, false) as Control;
        if (hud == null) return;
        // A new window is built on each open instead of reusing an old one.
        var win = new PasseWindow { Title = Lang.T("Passe de Batalha"), V3 = true };
        _win = win; hud.AddChild(win);
        // Cells must exist before Atualizar sets their visibility.
        win.Montar();
        win.Atualizar();
        win.Open();
        EstiloV3.Pulinho(win);
    }

    public PasseWindow() { }

    /// <summary>Cria as celulas dos niveis (grade de 7 colunas) e a do premio bonus.</summary>
    void Montar()
    {
        Size = new Vector2(Largura, Altura);
        // All 28 cells are always created; Atualizar hides those past Slots. Example: i = 9 is
        // column 2, row 1, at x 6+139+164 = 309 and y 12+110+80 = 202.
        for (int i = 0; i < 28; i++)
        {
            var cel = new Slot
            {
                Dono = this, Indice = i, Size = new Vector2(ScrollLeft, ScrollTopo),
                Position = new Vector2(Margem + GradeX + i % Vis * 82f, Topo + GradeY + i / Vis * 80f)
            };
            AddChild(cel); _cells.Add(cel);
        }
        // The bonus cell has Indice -1 and draws nothing. It only gives a tooltip over the square
        // that DesenharBonus paints at the same place, plus the Margem and Topo offsets.
        var bonus = new Slot
        {
            Dono = this, Indice = -1, Size = new Vector2(46, 46),
            Position = new Vector2(Margem + ColunaX - 23, Topo + BonusTopo + 24)
        };
        AddChild(bonus); _cells.Add(bonus);
    }

    void Atualizar()
    {
        foreach (var c in _cells)
        {
            // Only level cells are hidden past Slots; the bonus cell stays visible.
            if (c.Indice >= 0) c.Visible = c.Indice < Slots;
            c.QueueRedraw();
        }
        QueueRedraw();
    }

    public override void _Process(double delta)
    {
        // A hidden window stops the timers, so animations pause while closed.
        if (!Visible) return;
        _t += delta;
        // The stamp state ends after 0.5 s, while the cell finishes its growing and fading in the
        // first 0.35 s.
        if (_carimbando > 0)
        {
            _carimboT += delta;
            if (_carimboT > 0.5) _carimbando = -1;
        }
        // Only the pulsing next-level cell and the cell being stamped are redrawn every frame.
        foreach (var c in _cells)
            if (c.Proximo || (_carimbando > 0 && c.Indice + 1 == _carimbando)) c.QueueRedraw();
        // tempo restante: redesenhar duas vezes por segundo basta
        if ((int)(_t * 2) != (int)((_t - delta) * 2)) QueueRedraw();
    }

    /// <summary>
    /// Formats the time left. Under one day it shows hours and minutes: 3700 s gives "1h 1min".
    /// Otherwise it shows days and hours: 90061 s gives "1d 1h".
    /// </summary>
    static string Falta()
    {
        long resta = System.Math.Max(0L, FimEm - System.DateTimeOffset.UtcNow.ToUnixTimeSeconds());
        // An unknown end time shows "-" instead of a count.
        if (FimEm <= 0) return "-";
        long dias = resta / 86400, horas = resta % 86400 / 3600, minutos = resta % 3600 / 60;
        return dias <= 0 ? Lang.F("{0}h {1}min", horas, minutos) : Lang.F("{0}d {1}h", dias, horas);
    }

    /// <summary>
    /// The pt-BR culture groups thousands with a period, so 50000 prints as "50.000".
    /// </summary>
    static string Milhar(int n) => n.ToString("N0", System.Globalization.CultureInfo.GetCultureInfo("pt-BR"));

    public override void _Draw()
    {
        base._Draw();

        // The art is cut from a 750 by 420 region starting 18 px down in the texture. Without the
        // file, a bordered box fills the same area.
        var cam = new Rect2(Margem, 30, W, 420);
        var chapeu = Chapeu;
        if (chapeu != null)
        {
            DrawTextureRectRegion(chapeu, cam, new Rect2(0, 18, W, 420));
        }
        else DrawStyleBox(EstiloV3.Caixa(EstiloV3.C("fffaf0"), EstiloV3.C("c9a36a"), 2, 4), cam);

        // rodape com a dica de como subir de nivel
        float rodapeY = FimCampos;
        // The footer spans from y 450 to 6 px above the bottom, so it is 40 px tall.
        var barra = new Rect2(6, rodapeY, Largura - 12, Altura - 6 - rodapeY);
        DrawRect(barra, EstiloV3.Fundo2, true);
        DrawRect(new Rect2(barra.Position, new Vector2(barra.Size.X, 1)), EstiloV3.Linha, true);
        DrawString(EstiloV3.F(700, false),
            new Vector2(13, rodapeY + 25),
            Lang.T("Suba cacando monstros (MVP vale 5.000 pontos). Cada premio chega pelo correio ao subir de nivel."),
            HorizontalAlignment.Left, Largura - 26, 10, EstiloV3.Apagado);

        // titulo
        var poder = EstiloV3.F(900, false);
        // Everything drawn until the reset at the end of _Draw is shifted by Margem and Topo.
        DrawSetTransform(new Vector2(Margem, Topo), 0, Vector2.One);
        DrawString(poder, new Vector2(264, 43), Lang.T("Passe de Batalha"), HorizontalAlignment.Center, 300, 14, CorTitulo);
        // The pass counts as complete once the level reaches the visible slot count.
        bool tudo = SabeDados && Nivel >= Slots;

        // coluna esquerda: medalha do nivel, situacao e os blocos de tempo e pontos
        Medalha(new Vector2(ColunaX, 109), SabeDados ? Nivel.ToString() : "0");
        // Label choice: "Sem passe" without data, "Completo!" at the end, otherwise a count such
        // as "5 de 28".
        string rotN = !SabeDados ? Lang.T("Sem passe") : tudo ? Lang.T("Completo!") : Lang.F("{0} de {1}", Nivel, Slots);
        Contornado(new Vector2(3, 166), rotN, 100, 11, Colors.White);

        Bloco(new Rect2(ColunaX - 45, 178, 90, 38), Lang.T("Termina em"), Falta(), -1, Colors.White);
        // Math.Max keeps the divisor at least 1. The value turns reddish once today's points reach
        // the cap.
        Bloco(new Rect2(ColunaX - 45, 224, 90, 52), Lang.T("Pontos de hoje"), Milhar(PontosHoje),
              (float)PontosHoje / System.Math.Max(1, PtMax), PontosHoje >= PtMax ? new Color("ffb0a0") : Colors.White,
              Lang.F("de {0}", Milhar(PtMax)));

        DesenharBonus();

        // barra de experiencia ate o proximo nivel
        float cy = 90;
        var nivelRot = tudo ? Lang.T("Passe completo") : Lang.F("Para o nivel {0}", Nivel + 1);
        var rotulo = tudo ? Lang.T("todos os premios recebidos") : Milhar(Recebido) + " / " + Milhar(ExqMax);
        // Both label widths are measured so the track fills exactly the gap between them.
        float w1 = poder.GetStringSize(nivelRot, HorizontalAlignment.Left, -1, 11).X, w2 = poder.GetStringSize(rotulo, HorizontalAlignment.Left, -1, 11).X;
        DrawString(poder, new Vector2(138, cy + 4), nivelRot, HorizontalAlignment.Left, -1, 11, CorTexto);
        // Right-aligned so the label always ends at x 708.
        DrawString(poder, new Vector2(708 - w2, cy + 4), rotulo, HorizontalAlignment.Left, -1, 11, CorTextoEscuro);

        // Example: with w1 = 90 and w2 = 80, the track starts at 136+102 = 238 and is 574-194 =
        // 380 px wide.
        var trilho = new Rect2(CamposX + w1 + 12, cy - 6, Pista - w1 - w2 - 24, 12);
        DrawStyleBox(EstiloV3.Caixa(EstiloV3.C("e6e1d6"), new Color(0, 0, 0, 0), 0, 6), trilho);
        // Without a pass the bar is empty and when complete it is full. Example: 12500 of 25000
        // gives 0.5.
        float frac = !SabeDados ? 0 : tudo ? 1 : System.Math.Clamp((float)Recebido / ExqMax, 0, 1);
        if (frac > 0)
        {
            // The fill is at least 12 px wide, the track height, even for a tiny fraction.
            var cheio = new Rect2(trilho.Position, new Vector2(System.Math.Max(12, trilho.Size.X * frac), trilho.Size.Y));
            var cantos = EstiloV3.Cantos(cheio, Cura);
            var cor = new Color[cantos.Length];
            // Each vertex gets a color by its horizontal position, so the gradient runs left to
            // right across the fill width.
            for (int i = 0; i < cantos.Length; i++) cor[i] = EstiloV3.C("9a6cf0").Lerp(EstiloV3.C("e870c8"), (cantos[i].X - cheio.Position.X) / cheio.Size.X);
            DrawPolygon(cantos, cor);
            // brilho no topo da barra
            DrawStyleBox(EstiloV3.Caixa(new Color(1, 1, 1, .35f), new Color(0, 0, 0, 0), 0, 2),
                new Rect2(cheio.Position + new Vector2(3, 1), new Vector2(System.Math.Max(0, cheio.Size.X - 6), 4)));
        }
        // Resets the offset so base drawing and later frames start from the origin.
        DrawSetTransform(Vector2.Zero, 0, Vector2.One);
    }

    /// <summary>Aviso de quem ainda nao tem o passe, desenhado sobre a grade de niveis.</summary>
    void DesenharAviso(CanvasItem ci)
    {
        const float aw = 340, ah = 66;
        // Uses window coordinates, adding Margem and Topo itself, because the calling cell removes
        // its own offset first. It is centered over the track width.
        var faixa = new Rect2(Margem + CamposX + Pista / 2 - aw / 2, Topo + CamposY + 150, aw, ah);
        ci.DrawStyleBox(EstiloV3.Caixa(EstiloV3.C("fffaf0"), EstiloV3.C("c9a36a"), 2, 10), faixa);
        ci.DrawString(EstiloV3.F(900, false), new Vector2(faixa.Position.X, faixa.Position.Y + 26), Lang.T("Voce ainda nao tem o Passe deste mes"),
            HorizontalAlignment.Center, faixa.Size.X, 14, CorTitulo);
        ci.DrawString(EstiloV3.F(700, false), new Vector2(faixa.Position.X, faixa.Position.Y + 48),
            Lang.T("Compre o Passe de Batalha na Loja de Cash e use o item para ativar."),
            HorizontalAlignment.Center, faixa.Size.X, 11, CorTexto);
    }

    void Contornado(Vector2 p, string texto, float largura, int tam, Color cor)
    {
        const int Borda = 3;   // contorno de 3px
        // The outline is drawn first so the fill sits on top of it.
        DrawStringOutline(EstiloV3.F(900, false), p, texto, HorizontalAlignment.Center, largura, tam, Borda, new Color(0, 0, 0, .55f));
        DrawString(EstiloV3.F(900, false), p, texto, HorizontalAlignment.Center, largura, tam, cor);
    }

    /// <summary>Bloco com rotulo, valor contornado, barra de progresso opcional (frac &gt;= 0) e texto de baixo opcional.</summary>
    void Bloco(Rect2 r, string rotulo, string valor, float frac, Color corValor, string embaixo = null)
    {
        // Layout: label at +13, value at +29 and an optional 5 px bar at +33.
        DrawStyleBox(EstiloV3.Caixa(new Color (.16f, .09f, .04f, .45f), new Color(1, .9f, .75f, .35f), 1, 6), r);
        DrawString(EstiloV3.F(800, false), new Vector2(r.Position.X, r.Position.Y + 13), rotulo, HorizontalAlignment.Center, r.Size.X, 9, CorRotulo);
        Contornado(new Vector2(r.Position.X, r.Position.Y + 29), valor, r.Size.X, 12, corValor);
        // A negative frac, as in the "Termina em" block, skips the bar entirely.
        if (frac >= 0)
        {
            var trilho = new Rect2(r.Position.X + 6, r.Position.Y + 33, r.Size.X - 12, 5);
            DrawStyleBox(EstiloV3.Caixa(new Color(1, 1, 1, .25f), new Color(0,0,0,0), 0, 3), trilho);
            if (frac > 0)
            {
                // The fraction is clamped to 1 and the fill kept at least 5 px wide.
                var cheio = new Rect2(trilho.Position, new Vector2(System.Math.Max(5, trilho.Size.X * System.Math.Clamp(frac, 0f, 1f)), trilho.Size.Y));
                var cantos = EstiloV3.Cantos(cheio, 2.5f);
                var cor = new Color[cantos.Length];
                for (int i = 0; i < cantos.Length; i++) cor[i] = EstiloV3.C("ffd36b").Lerp(EstiloV3.C("ff9f43"), (cantos[i].X - cheio.Position.X) / cheio.Size.X);
                DrawPolygon(cantos, cor);
            }
        }
        if (embaixo != null)
            DrawString(EstiloV3.F(800, false), new Vector2(r.Position.X, r.End.Y - 4), embaixo, HorizontalAlignment.Center, r.Size.X, 9, CorRotulo);
    }

    /// <summary>Medalha do nivel: estrela de pontas com degrade, disco metalico, numero e faixa "NIVEL".</summary>
    void Medalha(Vector2 c, string numero)
    {
        // Flat list of x,y pairs read two at a time.
        var pe = new float[] { 37, 2, 45, 10, 56, 7, 59, 18, 70, 22, 66, 33, 72, 42, 63, 49, 63, 60, 52, 61, 45, 70,
            37, 64, 29, 70, 22, 61, 11, 60, 11, 49, 2, 42, 8, 33, 4, 22, 15, 18, 18, 7, 29, 10 };
        var pontos = new Vector2[pe.Length / 2];
        // Subtracting 37 and 36 places the shape around the center c.
        for (int i = 0; i < pontos.Length; i++) pontos[i] = c + new Vector2(pe[i * 2] - 37, pe[i * 2 + 1] - 36);
        // sombra por baixo
        var baixo = new Vector2[pontos.Length];
        for (int i = 0; i < pontos.Length; i++) baixo[i] = pontos[i] + new Vector2(0, 2);
        DrawColoredPolygon(baixo, new Color(0, 0, 0, .30f));
        var cores = new Color[pontos.Length];
        // Vertical gradient measured from c.Y-34 over 68 px, light at the top and darker at the
        // bottom.
        for (int i = 0; i < pontos.Length; i++) cores[i] = EstiloV3.C("ffe08a").Lerp(EstiloV3.C("b07a1a"), ((pontos[i].Y - (c.Y - 34)) / 68f));
        DrawPolygon(pontos, cores);
        // The first point is repeated so the outline closes.
        var pontos2 = new Vector2[pontos.Length + 1]; pontos.CopyTo(pontos2, 0); pontos2[pontos2.Length - 1] = pontos[0];
        DrawPolyline(pontos2, EstiloV3.C("6b4a12"), 1, true);
        // disco metalico: aneis concentricos
        for (int i = 0; i < 10; i++)
        {
            // Ten rings shrink from radius 24 to 12 and drift up to 3 px up-left while getting
            // lighter.
            float f = i / 9f;
            DrawCircle(c + new Vector2(-3 * f, -3 * f), 24 - 12 * f, EstiloV3.C("d99a1e").Lerp(EstiloV3.C("ffe9a8"), f));
        }
        // 6.2831855 is a full turn, so this draws the complete rim.
        DrawArc(c, 24, 0, 6.2831855f, 48, EstiloV3.C("a3730c"), 2, true);
        DrawArc(c, 19, 3.3929203f, 4.8694687f, 12, new Color(1, 1, 1, .5f), 3, true);
        // Numbers with two or more digits use size 22 instead of 26 so they fit the disc.
        int depelar = numero.Length > 1 ? 22 : 26;
        var pt = new Vector2(c.X - 30, c.Y + depelar * .36f - 2);
        DrawStringOutline(EstiloV3.F(900, false), pt, numero, HorizontalAlignment.Center, 60, depelar, 5, EstiloV3.C("5a3a0c"));
        DrawString(EstiloV3.F(900, false), pt, numero, HorizontalAlignment.Center, 60, depelar, Colors.White);

        // faixa "NIVEL" embaixo
        string rotNivel = Lang.T("Nivel").ToUpperInvariant();
        // Ribbon width is the text width plus 16 px padding.
        float fl = EstiloV3.F(900, false).GetStringSize(rotNivel, HorizontalAlignment.Left, -1, 9).X + 16f;
        var fx = new Rect2(c.X - fl / 2, c.Y + 25, fl, 14);
        var faixa = EstiloV3.Cantos(fx, 7);
        DrawPolygon(faixa, EstiloV3.Degrade(faixa, fx, EstiloV3.C("ffe08a"), EstiloV3.C("e3a32a")));
        DrawStyleBox(EstiloV3.Caixa(new Color(0,0,0,0), EstiloV3.C("b07a1a"), 1, 7), fx);
        DrawString(EstiloV3.F(900, false), new Vector2(fx.Position.X, fx.End.Y - 3.5f), rotNivel, HorizontalAlignment.Center, fx.Size.X, 9, EstiloV3.C("6b4a12"));
    }

    /// <summary>Painel do premio bonus na coluna esquerda: titulo com trofeu, quadro do item e a chance.</summary>
    void DesenharBonus()
    {
        // The panel is 90 by 110 and centered on ColunaX; the shadow box is the same rect moved 2
        // px down.
        var r = new Rect2(ColunaX - 45, BonusTopo, 90, 110);
        DrawStyleBox(EstiloV3.Caixa(new Color(0, 0, 0, .3f), new Color(0, 0, 0, 0), 0, 7), new Rect2(r.Position + new Vector2(0, 2), r.Size));
        var cantos = EstiloV3.Cantos(r, 7);
        DrawPolygon(cantos, EstiloV3.Degrade(cantos, r, EstiloV3.C("fff8eb"), EstiloV3.C("f0d49a")));
        DrawStyleBox(EstiloV3.Caixa(new Color(0, 0, 0, 0), EstiloV3.C("e6b14d"), 1, 7), r);
        string rotulo = Lang.T("Bonus").ToUpperInvariant();
        // centralizado juntando o trofeu e o texto
        float larg = EstiloV3.F(900, false).GetStringSize(rotulo, HorizontalAlignment.Left, -1, 10).X, ini = r.Position.X + (r.Size.X - larg - 19) / 2;
        var trofeu = Trofeu;
        if (trofeu != null) DrawTextureRect(trofeu, new Rect2(ini, r.Position.Y + 5, 16, 16), false);
        DrawString(EstiloV3.F(900, false), new Vector2(ini + 19, r.Position.Y + 17), rotulo, HorizontalAlignment.Left, -1, 10, EstiloV3.C("a0650d"));

        // Same rectangle as the bonus Slot, so its tooltip covers this square.
        var quad = new Rect2(ColunaX - 23, BonusTopo + 24, 46, 46);
        DrawStyleBox(EstiloV3.Caixa(Colors.White, EstiloV3.C("e6b14d"), 1, 5), quad);
        // The art is inset 2 px inside the frame; without a current reward the frame stays empty.
        if (PremioAtual != null) ArteDoItem(this, PremioAtual.Item, quad.Grow(-2), Colors.White);
        DrawString(EstiloV3.F(800, false), new Vector2(r.Position.X + 2, BonusTopo + 84), Lang.T("0,5% de chance"), HorizontalAlignment.Center, r.Size.X - 4, 9, EstiloV3.C("6b5136"));
        DrawString(EstiloV3.F(800, false), new Vector2(r.Position.X + 2, BonusTopo + 96), Lang.T("a cada nivel"), HorizontalAlignment.Center, r.Size.X - 4, 9, EstiloV3.C("6b5136"));
    }

    /// <summary>Arte do item inteira dentro da area; sem arte, usa o icone (ate 36px) centralizado.</summary>
    static void ArteDoItem(CanvasItem ci, int item, Rect2 area, Color mod)
    {
        // Full art is preferred and falls back to the icon when no art exists.
        var a = ItemDb.Arte(item);
        if (a != null)
        {
            // Scales to fit while keeping the aspect ratio. Example: 100x200 art in a 42x42 area
            // gives scale 0.21, size 21x42 and a 10.5 px horizontal offset.
            var tam = a.GetSize(); float esc = System.Math.Min(area.Size.X / tam.X, area.Size.Y / tam.Y);
            var d = tam * esc;
            ci.DrawTextureRect(a, new Rect2(area.Position + (area.Size - d) / 2, d), false, mod); return;
        }
        var ic = ItemDb.Icon(item, true);
        if (ic != null)
        {
            // The icon is never drawn larger than 36 px, even in a bigger area.
            float s = System.Math.Min(36, System.Math.Min(area.Size.X, area.Size.Y));
            ci.DrawTextureRect(ic, new Rect2(area.Position + (area.Size - new Vector2(s, s)) / 2, new Vector2(s, s)), false, mod);
        }
    }

    /// <summary>
    /// One reward: item id and quantity, built only by Premio.
    /// </summary>
    sealed class Rewards { public int Item, Qtd; }

    // ---- a celula ---------------------------------------------------------

    sealed partial class Slot : Control
    {
        /// <summary>
        /// Owner window whose timers drive the pulse and the stamp.
        /// </summary>
        public PasseWindow Dono;
        public int Indice;                 // 0.. e -1 p/ premio bonus
        /// <summary>
        /// Level cells read Bonus by index and get null past the end of the list; the bonus cell
        /// reads PremioAtual.
        /// </summary>
        Rewards Recompensa => Indice >= 0 ? (Indice < Bonus.Count ? Bonus[Indice] : null) : PremioAtual;
        int Ind => Indice + 1;
        /// <summary>
        /// A level counts as delivered once the current level reaches it, for example level 3 when
        /// Nivel is 5.
        /// </summary>
        bool Entregue => SabeDados && Indice >= 0 && Ind <= Nivel;
        /// <summary>
        /// Only the cell right after the current level is next, and none is once every slot is
        /// reached.
        /// </summary>
        public bool Proximo => SabeDados && Indice >= 0 && Ind == Nivel + 1;

        public override Control _MakeCustomTooltip(string forText)
        {
            var premio = Recompensa;
            // Returning null shows no tooltip for an empty slot.
            return premio == null ? null : InventoryWindow.MakeItemTooltip(premio.Item);
        }

        public Slot()
        {
            // Stop is needed so the cell receives hover and can show its tooltip.
            MouseFilter = MouseFilterEnum.Stop;
            // texto nao vazio para o Godot pedir a dica personalizada
            TooltipText = " ";
        }

        public override void _Draw()
        {
            // The bonus cell only gives a tooltip; its picture is drawn by the window.
            if (Indice < 0) return;
            var r = new Rect2(Vector2.Zero, Size);
            var premio = Recompensa;
            // Cells neither delivered nor next are dimmed and locked; without a pass, every cell
            // is.
            bool apagado = !Entregue && !Proximo;
            // Pulse value between 0 and 1 with a period of about 1.57 s.
            float osso = 0.5f + 0.5f * Mathf.Sin((float)Dono._t * 4);
            // a moldura do proximo nivel pulsa
            if (Proximo)
                DrawStyleBox(EstiloV3.Caixa(new Color(.94f, .63f, .13f, .18f + .22f * osso), new Color(0, 0, 0, 0), 0, 10), r.Grow(3 + 2*osso));
            // Soft shadow 1 px below the card.
            DrawStyleBox(EstiloV3.Caixa(new Color(.35f, .24f, .08f, .18f), new Color(0, 0, 0, 0), 0, 7), new Rect2(0, 1, Size.X, Size.Y));
            DrawStyleBox(EstiloV3.Caixa(Entregue ? EstiloV3.C("f3efe6") : Proximo ? EstiloV3.C("fffaf0") : EstiloV3.C("faf7f0"),
                Proximo ? EstiloV3.C("f0a020") : EstiloV3.C("e9d9a6"), Proximo ? 2 : 1, 7), r);

            if (premio != null)
            {
                // Delivered rewards get a faded warm tint and locked ones a grey translucent tint;
                // only the next reward is drawn in full color.
                var mod = Entregue ? new Color(.95f, .88f, .75f, .78f) : apagado ? new Color(.75f, .75f, .75f, .45f) : Colors.White;
                // A 50x56 box centered in the cell; in a 76x74 cell it starts at (13, 9).
                PasseWindow.ArteDoItem(this, premio.Item, new Rect2((Size.X - 50) / 2, (Size.Y - 56) / 2, 50, 56), mod);
                // The quantity badge appears only for more than one unit.
                if (premio.Qtd > 1)
                {
                    string q = "x" + Milhar(premio.Qtd);
                    float lq = EstiloV3.F(900,false).GetStringSize(q, HorizontalAlignment.Left, -1, 10).X + 10;
                    // Badge sits in the bottom-right corner, 3 px from the edge.
                    var bq = new Rect2(Size.X - lq - 3, Size.Y - 16, lq, 14);
                    DrawStyleBox(EstiloV3.Caixa(EstiloV3.C("6b5136"), new Color(0,0,0,0), 0, 6), bq);
                    DrawString(EstiloV3.F(900,false), new Vector2(bq.Position.X, bq.End.Y - 3), q, HorizontalAlignment.Center, bq.Size.X, 10, Colors.White);
                }
            }

            // numero do nivel num circulo no canto superior esquerdo
            var sino = new Vector2(5.5f, 4.5f);
            DrawCircle(sino + new Vector2(0, 1), 10.5f, new Color(0, 0, 0, .2f));
            DrawCircle(sino, 10.5f, EstiloV3.C("fffaf0"));
            // Inner disc color shows the state: green when delivered, orange when next, grey
            // otherwise.
            DrawCircle(sino, 9, Entregue ? EstiloV3.C("5fb98a") : Proximo ? EstiloV3.C("f0a020") : EstiloV3.C("a8957a"));
            DrawString(EstiloV3.F(900, false), new Vector2(sino.X - 10, sino.Y + 3.5f), Ind.ToString(),
                HorizontalAlignment.Center, 20, 9, Colors.White);
            // cadeado dos niveis ainda nao alcancados
            if (apagado)
            {
                // Small lock in the top-right corner.
                var lock_tc = new Vector2(Size.X - 9, 9);
                var cinza = EstiloV3.C("a8957a");
                DrawArc(lock_tc + new Vector2(0, -1), 2.6f, Mathf.Pi, Mathf.Tau, 10, cinza, 1.4f, true);
                DrawRect(new Rect2(lock_tc + new Vector2(-4, -1), new Vector2(8, 5.5f)), cinza);
            }

            // carimbo inclinado sobre os niveis ja recebidos
            if (Entregue)
            {
                var chap = PasseWindow.Carimbo;
                if (chap != null)
                {
                    float Fx = 1f, Fa = 1f;
                    // Only the level being stamped starts larger and transparent.
                    if (Dono._carimbando == Ind)   // nivel recem-alcancado: o carimbo encolhe e aparece
                    {
                        // f ramps from 0 to 1 over 0.35 s. At 0.175 s, f is 0.5, so the size
                        // factor is 1.4 and the alpha 0.5.
                        float f = System.Math.Clamp((float)(Dono._carimboT / .35), 0f, 1f);
                        Fx = 1.8f - 0.8f*f; Fa = f;
                    }
                    // alt is the drawn width, 66 px times the factor, and larg the height scaled
                    // by the texture's aspect ratio.
                    var tam = chap.GetSize(); float alt = 66f * Fx, larg = alt * tam.Y / tam.X;
                    // Rotates -14 degrees around the cell center, so the rectangle is centered on
                    // the new origin.
                    DrawSetTransform(Size / 2, Mathf.DegToRad(-14f), Vector2.One);
                    DrawTextureRect(chap, new Rect2(-alt / 2, -larg / 2, alt, larg), false, new Color(1, 1, 1, Fa));
                    DrawSetTransform(Vector2.Zero, 0, Vector2.One);
                }
            }
            if (Proximo)
            {
                string rotulo = Lang.T("Proximo");
                float lr = EstiloV3.F(900, false).GetStringSize(rotulo, HorizontalAlignment.Left, -1, 9).X + 12;
                // The badge hangs over the bottom edge of the cell.
                var br = new Rect2((Size.X - lr) / 2, Size.Y - 7, lr, 13);
                DrawStyleBox(EstiloV3.Caixa(EstiloV3.C("f0a020"), Colors.White, 1, 6), br);
                DrawString(EstiloV3.F(900, false), new Vector2(br.Position.X, br.End.Y - 3), rotulo, HorizontalAlignment.Center, br.Size.X, 9, Colors.White);
            }

            // a ultima celula desenha o aviso de "sem passe" por cima das outras, nas coordenadas da janela
            if (!PasseWindow.SabeDados && Indice == PasseWindow.Slots - 1)
            {
                // Moving by -Position cancels the cell's offset, so the notice uses window
                // coordinates. The last visible level cell draws after its level siblings, so the
                // notice covers them.
                DrawSetTransform(-Position, 0, Vector2.One);
                Dono.DesenharAviso(this);
                DrawSetTransform(Vector2.Zero, 0, Vector2.One);
            }
        }
    }
}
