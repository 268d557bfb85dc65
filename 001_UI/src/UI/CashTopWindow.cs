/*
 * Shows a server-computed ranking of the best-selling Cash Shop items in a Godot window, with
 * positions one to three drawn on a podium and later positions in a list. Server text arrives
 * through Mensagem, which collects rows in a staging list and copies them into the shown ranking
 * only when the closing packet arrives, then rebuilds or opens the window. Tab presses go through
 * Pedir, which marks a fetch as in progress and sends the request through the Enviar delegate.
 * Ranking data and the current selection live in static fields shared with the single instance in
 * _janela, so they outlast closing the window. The host must set Enviar and Perto before requests
 * or auto-opening can work.
 */
using System;
using Godot;
using EvneVik.Core;
using EvneVik.Data;

namespace EvneVik.UI;

/// <summary>
/// "Mais Vendidos": ranking dos itens da Loja de Cash, pedido ao servidor com <c>@cashtop</c>.
/// Os tres primeiros vao num podio e os seguintes numa lista.
/// </summary>
public partial class CashTopWindow : ThemedWindow
{
    /// <summary>
    /// Fixed canvas size in pixels; every layout helper below derives its rectangles from these
    /// constants, so changing one moves the banner, tabs, columns and footer together.
    /// </summary>
    const float Canvas_W = 900f, Canvas_H = 640f;
    const float Pad = 12f;
    const float Banner_H = 104f;
    const float Tabs_H = 28f;
    const float Rodape_H = 34f;
    const float Coluna_W = 430f;
    const float Aba_H = 27f;
    const float Barra_H = 3f;
    /// <summary>
    /// The one live window, or null. It can also point at a freed node, which is why every use
    /// checks IsInstanceValid first.
    /// </summary>
    static CashTopWindow _janela;

    /// <summary>Envia um comando ao servidor.</summary>
    public static System.Action<string> Enviar;

    /// <summary>Um no da arvore, usado para achar o <c>HudRoot</c> ao abrir a janela.</summary>
    public static Node Perto;

    /// <summary>
    /// Selected period index into _periodos, starting at 3 ("Desde o inicio"), and selected order
    /// index into _ordens, starting at 0 (quantity). A "T" header from the server overwrites both.
    /// </summary>
    static int _periodo = 3;
    static int _ordem = 0;
    /// <summary>
    /// Totals from the "T" header, shown in the banner chips and the footer. Cash is a long because
    /// it can exceed int.
    /// </summary>
    static int _itens, _compras, _jogadores;
    static long _cash;
    /// <summary>
    /// True from the moment Pedir sends a request until an "F" or "F!" packet arrives. It blocks
    /// further requests and switches the footer and podium to their waiting text.
    /// </summary>
    static bool _buscando;

    // Pulsacao do holofote e das estrelas do banner: contada em cima do tempo do quadro.
    double _t = 0;

    /// <summary>Se a janela esta aberta.</summary>
    public static bool Aberta => _janela != null && GodotObject.IsInstanceValid(_janela) && _janela.Visible;

    // Itens da resposta em montagem e o ranking ja completo.
    static readonly System.Collections.Generic.List<Linha> _passo = new();
    /// <summary>
    /// Only ever replaced as a whole from _passo, so drawing never sees a half-received ranking.
    /// </summary>
    static readonly System.Collections.Generic.List<Linha> _ranking = new();

    /// <summary>
    /// Both button lists are indexed by the value they select, so Montar can mark the pressed tab
    /// by comparing the index with _periodo or _ordem.
    /// </summary>
    readonly System.Collections.Generic.List<Button> _btn_Periodo = new();
    readonly System.Collections.Generic.List<Button> _btn_Ordem = new();
    readonly System.Collections.Generic.List<Linha_do_Ranking> _linha_Do_Ranking = new();

    static readonly string[] _periodos = { "Hoje", "7 dias", "30 dias", "Desde o inicio" };
    static readonly string[] _ordens = { "Quantidade", "Cash" };
    /// <summary>Posicao 1 a 3 do podio.</summary>
    static readonly Color[] _medalha = { new("ffd36b"), new("cfd8e8"), new("e3a06a") };
    /// <summary>
    /// Pedestal heights in pixels for positions one, two and three. Podio_Caixa also uses them to
    /// place each item box above its pedestal.
    /// </summary>
    static readonly float[] _alturaDoPodio = { 88, 64, 46 };

    /// <summary>
    /// One received ranking entry: item id, units sold, purchase count, distinct players and Cash
    /// spent, in the field order of an "I" packet.
    /// </summary>
    sealed class Linha
    {
        public int id, qtd, compras, jogadores;
        public long cash;
    }

    /// <summary>Area do mouse de cada posicao do ranking, para o tooltip do item e o destaque.</summary>
    sealed partial class Linha_do_Ranking : Control
    {
        /// <summary>
        /// Zero-based ranking index. It selects the item for the tooltip and, in DesenharLista, the
        /// row whose highlight this control drives.
        /// </summary>
        public int Posicao;
        /// <summary>Se o mouse esta sobre a linha.</summary>
        public bool Sobre;

        /// <summary>
        /// Pass lets mouse events reach this control and also continue to the window. The tooltip
        /// text must be non-empty for Godot to show a tooltip at all, so a single space enables
        /// _MakeCustomTooltip.
        /// </summary>
        public Linha_do_Ranking() { MouseFilter = MouseFilterEnum.Pass; TooltipText = " "; }

        public override void _Notification(int what)
        {
            // Only hover changes matter. The highlight is painted by the window's _Draw rather
            // than by this control, so the window is asked to redraw.
            if (what != NotificationMouseEnter && what != NotificationMouseExit) return;
            Sobre = what == NotificationMouseEnter;
            if (_janela != null && GodotObject.IsInstanceValid(_janela)) _janela.QueueRedraw();
        }

        public override Control _MakeCustomTooltip(string forText)
        {
            // Antes do ranking carregar nao tem item nesta posicao.
            if (Posicao >= _ranking.Count) return null;
            // The tooltip is built from the item id at this position in the committed ranking.
            return InventoryWindow.MakeItemTooltip(_ranking[Posicao].id, null, 0.0f);
        }
    }

    // ---- Contacto ----

    /// <summary>Le uma resposta <c>CTOP</c> do servidor. Devolve true se o pacote era dela.</summary>
    public static bool Mensagem(string texto)
    {
        // Packets without the "<CTOP>" prefix return false so the caller can hand them to other
        // handlers. The Substring(6) below skips exactly those six prefix characters.
        if (texto is null || !texto.StartsWith("<CTOP>")) return false;
        // Fields are pipe-separated and the first one is the packet kind. For example
        // "<CTOP>I|501|12|9|7|3400" gives p = ["I","501","12","9","7","3400"].
        string[] p = texto.Substring(6).Split('|');
        switch (p[0])
        {
            // Header: fields are period, order, item count, purchases, players and Cash. A header
            // with fewer than seven fields is ignored but still counts as handled.
            case "T":
                if (p.Length < 7) break;
                // A header starts a new response, so rows left from an earlier one are dropped
                // here.
                _passo.Clear();
                _periodo = Reais(p[1]);
                _ordem = Reais(p[2]);
                _itens = Reais(p[3]);
                _compras = Reais(p[4]);
                _jogadores = Reais(p[5]);
                _cash = Enormes(p[6]);
                break;
            // One ranking row per packet, appended in arrival order, so the server's order becomes
            // the display order and position.
            case "I":
                if (p.Length < 6) break;
                _passo.Add(new Linha { id = Reais(p[1]), qtd = Reais(p[2]), compras = Reais(p[3]), jogadores = Reais(p[4]), cash = Enormes(p[5]) });
                break;
            // Both endings commit the staged rows and end the fetch. Only "F!" opens the window
            // when it is closed; plain "F" just refreshes a window that is already open.
            case "F":
            case "F!":
                // Copies rather than swaps, so _passo still holds the same rows until the next
                // header clears it.
                _ranking.Clear();
                _ranking.AddRange(_passo);
                _buscando = false;
                if (Aberta) _janela.Montar();
                else if (p[0] == "F!") Abrir();
                break;
            // Unknown kinds inside a CTOP packet are swallowed: they return true without changing
            // any state.
            default:
                return true;
        }
        return true;
    }

    /// <summary>O campo do <c>CTOP</c> como inteiro, <c>0</c> se nao for um.</summary>
    static int Reais(string s) => int.TryParse(s, System.Globalization.NumberStyles.Integer,
        System.Globalization.CultureInfo.InvariantCulture, out int n) ? n : 0;

    /// <summary>O campo do <c>CTOP</c> como inteiro de 64 bits (o Cash gasto passa do limite do <c>int</c>).</summary>
    static long Enormes(string s) => long.TryParse(s, System.Globalization.NumberStyles.Integer,
        System.Globalization.CultureInfo.InvariantCulture, out long n) ? n : 0;

    /// <summary>O numero com separador de milhar (<c>12.345</c>).</summary>
    static string Milhar(long n) => n.ToString("N0", System.Globalization.CultureInfo.GetCultureInfo("pt-BR"));

    // ---- Janela ----

    static void Abrir()
    {
        // Opening needs a node that is inside the scene tree to reach its root. Without one, or
        // without a HudRoot, the call does nothing and the window stays closed.
        if (Perto == null || !GodotObject.IsInstanceValid(Perto) || !Perto.IsInsideTree()) return;
        // Searches the whole tree by name, recursively, and also matches nodes not owned by the
        // scene.
        Control hudRoot = Perto.GetTree().Root.FindChild("HudRoot", true, false) as Control;
        if (hudRoot == null) return;
        _janela = new CashTopWindow { Title = Lang.T("Ranking da Loja de Cash"), V3 = true };
        // Added to the HUD first, then built, filled and opened. Montar relies on the buttons and
        // hover areas that Construir creates.
        hudRoot.AddChild(_janela);
        _janela.Construir();
        _janela.Montar();
        _janela.Open();
    }

    /// <summary>Pede o ranking de um periodo e ordem ao servidor.</summary>
    void Pedir(int periodo, int ordem)
    {
        // Only one request runs at a time. Presses during a fetch are ignored until the reply
        // clears _buscando.
        if (_buscando) return;
        _buscando = true;
        _periodo = periodo;
        _ordem = ordem;
        Montar();
        // For example, choosing "7 dias" while ordering by Cash sends "@cashtop 1 1". The
        // selection and waiting state are already shown before the reply arrives.
        Enviar?.Invoke($"@cashtop {periodo} {ordem}");
    }

    void Construir()
    {
        Size = new Vector2(Canvas_W, Canvas_H);
        EstiloV3.Bicho(this, "4_f_kafra1", new Rect2(18, Cabec() - 14, 96, 116), null, 0);
        // Os dois grupos de aba (periodo e ordem) na mesma linha.
        float x = Pad;
        for (int i = 0; i < _periodos.Length; i++)
        {
            // Copies the loop index so each lambda keeps its own tab number instead of sharing the
            // loop variable.
            int idx = i;
            Button btn = new() { Text = Lang.T(_periodos[i]), ToggleMode = true, FocusMode = FocusModeEnum.None, Position = new Vector2(x, Abas_Y()) };
            btn.AutoTranslateMode = AutoTranslateModeEnum.Disabled;
            EstiloV3.Aba(btn, 12);
            // Tabs laid out left to right with an 8 px gap. With 84 px for the first three and 128
            // px for the last, they start at x = 12, 104, 196 and 288 and end at 416.
            btn.Size = new Vector2(i == 3 ? 128 : 84, Tabs_H);
            btn.Pressed += () => Pedir(idx, _ordem);
            AddChild(btn);
            _btn_Periodo.Add(btn);
            x += btn.Size.X + 8f;
        }
        // Order tabs are placed right to left from the right padding. "Cash" (70 px) lands at x =
        // 818 and "Quantidade" (104 px) at 706.
        float x2 = Canvas_W - Pad;
        for (int i = _ordens.Length - 1; i >= 0; i--)
        {
            int idx = i;
            Button btn = new() { Text = Lang.T(_ordens[i]), ToggleMode = true, FocusMode = FocusModeEnum.None };
            btn.AutoTranslateMode = AutoTranslateModeEnum.Disabled;
            EstiloV3.Aba(btn, 12);
            btn.Size = new Vector2(i == 0 ? 104 : 70, Tabs_H);
            x2 -= btn.Size.X;
            btn.Position = new Vector2(x2, Abas_Y());
            btn.Pressed += () => Pedir(_periodo, idx);
            AddChild(btn);
            // Insert at the front undoes the reverse loop, so _btn_Ordem[0] is the quantity tab.
            // _Draw also uses it to place the "Ordenar:" label.
            _btn_Ordem.Insert(0, btn);
            x2 -= 8f;
        }
        // Uma area de mouse por posicao: as tres do podio e as da lista.
        for (int i = 0; i < 15; i++)
        {
            // Fifteen hover areas are created: indices 0 to 2 take the podium item boxes and 3 to
            // 14 take the twelve list rows.
            Linha_do_Ranking linha = new() { Posicao = i };
            linha.Position = i < 3 ? Podio_Caixa(i).Position : Lista_Regra(i).Position;
            linha.Size = i < 3 ? Podio_Caixa(i).Size : Lista_Regra(i).Size;
            AddChild(linha);
            _linha_Do_Ranking.Add(linha);
        }
    }

    void Montar()
    {
        // SetPressedNoSignal updates the toggle look without firing Pressed, which would otherwise
        // call Pedir again.
        for (int i = 0; i < _btn_Periodo.Count; i++)
            _btn_Periodo[i].SetPressedNoSignal(i == _periodo);
        for (int i = 0; i < _btn_Ordem.Count; i++)
            _btn_Ordem[i].SetPressedNoSignal(i == _ordem);
        // Hover areas for positions the ranking doesn't fill are hidden, so they show no tooltip
        // or highlight.
        foreach (var l in _linha_Do_Ranking) l.Visible = l.Posicao < _ranking.Count;
        QueueRedraw();
    }

    public override void _Process(double delta)
    {
        if (!Visible) return;
        // _t drives the star and halo animation. Outside a fetch, frames are redrawn only by hover
        // changes or Montar, so the animation advances only then.
        _t += delta;
        // Enquanto espera a resposta, repinta a cada quadro.
        if (_buscando) QueueRedraw();
    }

    static float Cabec() => 32f;
    /// <summary>
    /// Vertical layout chain: header 32, tabs at 32 + 104 + 10 = 146, columns at 146 + 28 + 10 =
    /// 184, and body height 640 − 48 − 184 = 408.
    /// </summary>
    static float Abas_Y() => Cabec() + Banner_H + 10f;
    static float Alim_Y() => Abas_Y() + Tabs_H + 10f;
    static float Corpo_H() => Canvas_H - 48f - Alim_Y();

    static Rect2 Coluna_Podio() => new(Pad, Alim_Y(), Coluna_W, Corpo_H());
    /// <summary>
    /// The list column starts at 12 + 430 + 12 = 454 and is 434 wide, so it ends at 888, the right
    /// padding edge.
    /// </summary>
    static Rect2 Coluna_Lista() => new(Pad + Coluna_W + 12f, Alim_Y(), 434f, Corpo_H());
    static float Centro_X(int lugar)
    {
        var p = Coluna_Podio();
        float c = p.Position.X + p.Size.X / 2f;
        // The podium column's centre is 12 + 215 = 227. Position one (lugar 0) stands there,
        // position two at 91 on the left and position three at 363 on the right.
        return lugar == 1 ? c - 136f : (lugar == 0 ? c : c + 136f);
    }
    /// <summary>Linha de chao das peanhas.</summary>
    static float Base_Podio() => Coluna_Podio().End.Y - Pad;
    /// <summary>A caixa do item no podio, acima da sua peanha.</summary>
    static Rect2 Podio_Caixa(int lugar)
    {
        // For position one: 580 − 88 − 6 − 50 − 124 = 312. The 50 px left under the box holds the
        // name and sales text, so the box is (175, 312, 104, 124).
        float topo = Base_Podio() - _alturaDoPodio[lugar] - 6f - 50f - 124f;
        return new Rect2(Centro_X(lugar) - 52f, topo, 104f, 124f);
    }
    /// <summary>Uma linha da lista, de cima para baixo em ordem de posicao.</summary>
    static Rect2 Lista_Regra(int i)
    {
        var lista = Coluna_Lista();
        // Rows start at list index 3. Index 3 sits at y = 214 and each later index is 30 px lower,
        // so index 14 sits at 544. Each row is 27 px high, leaving a 3 px gap.
        return new Rect2(lista.Position.X + 8f, lista.Position.Y + 30f + (i - 3) * 30f, lista.Size.X - 16f, 27f);
    }

    public override void _Draw()
    {
        base._Draw();
        DesenharFaixa();
        DesenharPodio();
        DesenharLista();

        // The label needs the order tabs to exist. It is right-aligned 10 px to the left of the
        // quantity tab, using the measured text width.
        if (_btn_Ordem.Count > 0)
        {
            string ordenar = Lang.T("Ordenar:");
            float rotulo = EstiloV3.F(800, false).GetStringSize(ordenar, HorizontalAlignment.Left, -1, 12).X;
            DrawString(EstiloV3.F(800, false), new Vector2(_btn_Ordem[0].Position.X - 10f - rotulo, Abas_Y() + 19), ordenar, HorizontalAlignment.Left, -1f, 12, EstiloV3.Apagado);
        }

        // Rodape permanente.
        Rect2 foot = new(Pad - 6f, Canvas_H - Rodape_H - 6f, Canvas_W - Pad, Rodape_H);
        // The footer band starts at y = 640 − 34 − 6 = 600. A 1 px line along its top separates it
        // from the columns.
        DrawRect(foot, EstiloV3.Fundo2);
        DrawRect(new Rect2(foot.Position, new Vector2(foot.Size.X, 1)), EstiloV3.Linha);
        // While a fetch runs, the footer shows the waiting message instead of the item count.
        string resumo = _buscando ? Lang.T("Buscando no servidor...") : Lang.F("{0} itens vendidos  -  o Cash de cada item e aproximado quando uma compra leva varios itens", Milhar(_itens));
        DrawString(EstiloV3.F(700, false), new Vector2(Pad + 2, foot.Position.Y + 22), resumo, HorizontalAlignment.Left, 720, 11, EstiloV3.Apagado);
        DrawString(EstiloV3.F(800, false), new Vector2(Canvas_W - Pad - 162, foot.Position.Y + 22), Lang.T("So ADM  -  @cashtop"), HorizontalAlignment.Right, 160, 11, EstiloV3.Apagado);
    }

    // ---- Banner de cabecalho ----

    void DesenharFaixa()
    {
        Rect2 r = new(Pad, Cabec(), Canvas_W - 2 * Pad, Banner_H);
        var cantos = EstiloV3.Cantos(r, 8);
        var fundo = new Color[cantos.Length];
        for (int c = 0; c < cantos.Length; c++)
            fundo[c] = EstiloV3.C("d9e7fa").Lerp(EstiloV3.C("7a1e1e"), (cantos[c].X - r.Position.X) / r.Size.X * 0.55f);
        DrawPolygon(cantos, fundo);
        DrawStyleBox(EstiloV3.Caixa(new(0, 0, 0, 0), EstiloV3.C("58120f"), 1, 8), r);

        // Estrelinhas piscando no banner.
        for (int i = 0; i < 7; i++)
        {
            // Fixed, spread-out star positions come from modular steps. The x offsets for i = 0..6
            // are 0, 97, 194, 291, 388, 485 and 22.
            float sx = r.Position.X + 140 + (i * 97) % 560;
            float sy = r.Position.Y + 14 + (i * 37) % 76;
            // Alpha swings between 0 and 0.7, and the + i phase keeps the stars from blinking
            // together.
            float a = 0.35f + 0.35f * Mathf.Sin((float)_t * 2.0f + i);
            DrawCircle(new Vector2(sx, sy), 1.6f, new Color(1, 1, 1, a));
        }
        float bx = r.Position.X + 118f;

        DrawString(EstiloV3.F(900, true), new Vector2(bx, r.Position.Y + 50), Lang.T("Mais Vendidos"),
            HorizontalAlignment.Left, -1, 30, EstiloV3.Marinho);
        DrawString(EstiloV3.F(700, false), new Vector2(bx + 2, r.Position.Y + 74), Lang.T("O que os jogadores mais compram na Loja de Cash"), HorizontalAlignment.Left, 330, 12, EstiloV3.Tinta);
        DrawString(EstiloV3.F(700, false), new Vector2(bx + 2, r.Position.Y + 92), Lang.F("Periodo: {0}", Lang.T(_periodos[Math.Clamp(_periodo, 0, 3)])), HorizontalAlignment.Left, 330, 11, EstiloV3.Apagado);

        var chips = new (string, string, Color)[]
        {
            (Milhar(_cash), Lang.T("CASH GASTO"), EstiloV3.C("c96a14")),
            (Milhar(_compras), Lang.T("COMPRAS"), EstiloV3.Tinta),
            (Milhar(_jogadores), Lang.T("JOGADORES"), EstiloV3.Tinta),
        };
        // Chips are laid out right to left from 14 px inside the banner edge. The loop runs
        // backwards so CASH GASTO ends up leftmost, and each chip is as wide as its wider text
        // plus 26, with 8 px gaps.
        float cx = r.End.X - 14;
        for (int i = chips.Length - 1; i >= 0; i--)
        {
            var (num, lbl, cor) = chips[i];
            float cw = Math.Max(EstiloV3.F(900, false).GetStringSize(num, HorizontalAlignment.Left, -1, 17).X,
                EstiloV3.F(800, false).GetStringSize(lbl, HorizontalAlignment.Left, -1, 10).X) + 26;
            cx -= cw;
            Rect2 chip = new(cx, r.Position.Y + 28, cw, 48);
            DrawStyleBox(EstiloV3.Caixa(EstiloV3.Papel, EstiloV3.C("4f5f78"), 1, 10), chip);
            DrawString(EstiloV3.F(900, false), new Vector2(chip.Position.X, chip.Position.Y + 23), num, HorizontalAlignment.Center, cw, 17, cor);
            DrawString(EstiloV3.F(800, false), new Vector2(chip.Position.X, chip.Position.Y + 38), lbl, HorizontalAlignment.Center, cw, 10, EstiloV3.Apagado);
            cx -= 8;
        }
    }

    // ---- Podio ----

    void DesenharPodio()
    {
        var coluna = Coluna_Podio();
        EstiloV3.Quadro(this, coluna);
        DrawString(EstiloV3.F(900, false), new Vector2(coluna.Position.X + 12, coluna.Position.Y + 22), Lang.T("Podio"),
            HorizontalAlignment.Left, -1, 14, EstiloV3.C("7a1e1e"));
        if (_ranking.Count == 0)
        {
            DrawString(EstiloV3.F(700, false), new Vector2(coluna.Position.X, coluna.Position.Y + coluna.Size.Y / 2f), _buscando ? Lang.T("Buscando...") : Lang.T("Nenhuma compra nesse periodo."), HorizontalAlignment.Center, coluna.Size.X, 13, EstiloV3.Apagado);
            return;
        }

        for (int pos = 0; pos < Math.Min(3, _ranking.Count); pos++)
        {
            Linha l = _ranking[pos];
            Color cor = _medalha[pos];
            float cx = Centro_X(pos);

            // Halo em volta da caixa; so o primeiro pulsa.
            float holo = pos == 0 ? 0.28f + 0.12f * Mathf.Sin((float)_t * 2.2f) : 0.18f;
            // Four layered boxes, each 2.5 px larger than the last with alpha holo/g, fade
            // outward. The pulsing first place ranges from 0.16 to 0.40.
            for (int g = 4; g >= 1; g--)
                DrawStyleBox(EstiloV3.Caixa(new(cor, holo / g), new(0, 0, 0, 0), 0, 10 + g), Podio_Caixa(pos).Grow(g * 2.5f));
            DrawStyleBox(EstiloV3.Caixa(Colors.White, cor, 2, 8), Podio_Caixa(pos));

            Arte(l.id, Podio_Caixa(pos).Grow(-4));

            // O nome, quebrado em ate duas linhas.
            float textoY = Podio_Caixa(pos).End.Y + 16;
            // Names wrap to at most two 14 px lines, 128 px wide, starting 16 px under the box.
            var nome = Quebrar(ItemDb.DisplayName(l.id, true), 128, 12);
            for (int ln = 0; ln < nome.Count; ln++)
                DrawString(EstiloV3.F(800, false), new Vector2(cx - 66, textoY + ln * 14), nome[ln], HorizontalAlignment.Center, 132, 12, EstiloV3.Tinta);
            // The podium shows only the figure being ranked by: units for order 0, Cash otherwise.
            // The list shows both.
            string vendas = _ordem == 0 ? Lang.F("{0} unid.", Milhar(l.qtd)) : Lang.F("{0} Cash", Milhar(l.cash));
            DrawString(EstiloV3.F(900, false), new Vector2(cx - 66, textoY + 30), vendas, HorizontalAlignment.Center, 132, 12, EstiloV3.C("c96a14"));

            // Peanha.
            Rect2 pod = new(cx - 60, Base_Podio() - _alturaDoPodio[pos], 120, _alturaDoPodio[pos]);
            // The pedestal rises from Base_Podio by its height, filled with a gradient from the
            // medal colour toward dark red.
            var pontos = EstiloV3.Cantos(pod, 6);
            DrawPolygon(pontos, EstiloV3.Degrade(pontos, pod, cor, cor.Lerp(EstiloV3.C("7a1e1e"), 0.75f)));
            DrawStyleBox(EstiloV3.Caixa(new(0, 0, 0, 0), cor.Darkened(0.25f), 1, 6), pod);
            DrawString(EstiloV3.F(900, false), new Vector2(pod.Position.X, pod.Position.Y + 34), (pos + 1).ToString(),
                HorizontalAlignment.Center, pod.Size.X, 28, new Color("3a2a10"));
        }

        DrawRect(new Rect2(coluna.Position.X + Pad + 2, Base_Podio(), coluna.Size.X - 2 * Pad - 4, 2f), EstiloV3.C("7a1e1e"));
    }

    // ---- Lista ----

    void DesenharLista()
    {
        var lista = Coluna_Lista();
        EstiloV3.Quadro(this, lista);

        float cab = lista.Position.Y + 20f;
        float x1 = lista.Position.X + 14, x2 = lista.End.X - 14;
        DrawString(EstiloV3.F(800, false), new Vector2(x1, cab), "#", HorizontalAlignment.Left, -1, 11, EstiloV3.Apagado);
        DrawString(EstiloV3.F(800, false), new Vector2(x1 + 26, cab), Lang.T("Item"), HorizontalAlignment.Left, -1, 11, EstiloV3.Apagado);
        DrawString(EstiloV3.F(800, false), new Vector2(x2 - 168, cab), Lang.T("Unid."), HorizontalAlignment.Right, 70, 11, EstiloV3.Apagado);
        DrawString(EstiloV3.F(800, false), new Vector2(x2 - 92, cab), Lang.T("Cash"), HorizontalAlignment.Right, 92, 11, EstiloV3.Apagado);

        // The list starts after the podium's three entries, and the number drawn is the one-based
        // position.
        for (int i = 3; i < _ranking.Count; i++)
        {
            Linha l = _ranking[i];
            Rect2 regra = Lista_Regra(i);
            // Destaque na linha sob o mouse.
            bool sobre = _linha_Do_Ranking.Count > i && _linha_Do_Ranking[i].Sobre;
            DrawStyleBox(EstiloV3.Caixa(sobre ? EstiloV3.C("fff2c9") : EstiloV3.Papel, sobre ? EstiloV3.C("7a1e1e") : EstiloV3.Linha, 1, 5), regra);
            float ty = regra.Position.Y + 18f;
            DrawString(EstiloV3.F(900, false), new Vector2(regra.Position.X + 6, ty), (i + 1).ToString(), HorizontalAlignment.Left, -1, 12, EstiloV3.Azul);

            Texture2D icone = ItemDb.Icon(l.id, true);
            if (icone != null) DrawTextureRect(icone, new Rect2(regra.Position.X + 28, regra.Position.Y + 2, 24, 24), false);
            // The name gets the row width minus the 58 px for number and icon and 160 px for the
            // two figure columns: 418 − 218 = 200 px in this layout.
            float nomeX = regra.Position.X + 58, nomeLargura = regra.Size.X - 58 - 160;
            DrawString(EstiloV3.F(700, false), new Vector2(nomeX, ty), Aparar(ItemDb.DisplayName(l.id, true), nomeLargura, 12), HorizontalAlignment.Left, nomeLargura, 12, EstiloV3.Tinta);
            DrawString(EstiloV3.F(800, false), new Vector2(regra.End.X - 160, ty), Milhar(l.qtd), HorizontalAlignment.Right, 62, 12, EstiloV3.Verde);
            DrawString(EstiloV3.F(800, false), new Vector2(regra.End.X - 92, ty), Milhar(l.cash), HorizontalAlignment.Right, 86, 12, EstiloV3.C("c96a14"));
        }
    }

    /// <summary>
    /// Desenha a arte do item no quadro dado, encolhendo e mantendo a proporcao para caber.
    /// Sem arte, usa o icone centralizado, com no maximo 48 px.
    /// </summary>
    void Arte(int id, Rect2 area)
    {
        Texture2D arte = ItemDb.Arte(id);
        if (arte != null)
        {
            Vector2 tam = arte.GetSize();
            // The smaller of the two ratios fits the art inside the area with its aspect kept. It
            // also scales up small art. For example, 200×100 art in the 96×116 podium interior
            // gets factor 0.48, becoming 96×48, centred 34 px down.
            float esc = Math.Min(area.Size.X / tam.X, area.Size.Y / tam.Y);
            Vector2 novo = tam * esc;
            DrawTextureRect(arte, new Rect2(area.Position + (area.Size - novo) / 2f, novo), false);
            return;
        }
        Texture2D icone = ItemDb.Icon(id, true);
        if (icone == null) return;
        // The icon fallback is square, capped at 48 px and at the area's shorter side, and
        // centred.
        float lado = Math.Min(48, Math.Min(area.Size.X, area.Size.Y));
        DrawTextureRect(icone, new Rect2(area.Position + (area.Size - new Vector2(lado, lado)) / 2f, new Vector2(lado, lado)), false);
    }

    /// <summary>
    /// Quebra <paramref name="texto"/> em no maximo duas linhas que cabem em <paramref name="largura"/>, cortando
    /// o que sobrar na segunda com <c>...</c>.
    /// </summary>
    static System.Collections.Generic.List<string> Quebrar(string texto, float largura, int tam)
    {
        var linhas = new System.Collections.Generic.List<string>();
        // Text that already fits is returned as a single line, without splitting.
        if (EstiloV3.F(800, false).GetStringSize(texto, HorizontalAlignment.Left, -1, tam).X <= largura)
        {
            linhas.Add(texto);
            return linhas;
        }
        string[] palavras = texto.Split(' ');
        string primeira = "";
        int i = 0;
        for (; i < palavras.Length; i++)
        {
            string teste = primeira.Length == 0 ? palavras[i] : primeira + " " + palavras[i];
            // Words are added to the first line until the next one would overflow. The first word
            // is always taken, even if it alone is too wide.
            if (primeira.Length > 0 && EstiloV3.F(800, false).GetStringSize(teste, HorizontalAlignment.Left, -1, tam).X > largura) break;
            primeira = teste;
        }
        linhas.Add(primeira);
        // Everything after the break goes on the second line, cut with "..." by Aparar if it is
        // still too long.
        if (i < palavras.Length) linhas.Add(Aparar(string.Join(" ", palavras[i..]), largura, tam));
        return linhas;
    }

    /// <summary>Texto inteiro; <c>...</c> so se estourar a largura.</summary>
    static string Aparar(string t, float largura, int tam)
    {
        if (EstiloV3.F(700, false).GetStringSize(t, HorizontalAlignment.Left, -1, tam).X <= largura) return t;
        // Characters are removed from the end one at a time until the text plus "..." fits. At
        // least one character is always kept.
        while (EstiloV3.F(700, false).GetStringSize(t + "...", HorizontalAlignment.Left, -1, tam).X > largura && t.Length > 1)
            t = t[..^1];
        // Trailing spaces left by the cut are trimmed, so the result never ends in " ...".
        return t.TrimEnd() + "...";
    }
}
