/*
 * Shows a skill's details in a draggable popup window. Mostrar reads the known skill from
 * SkillBook and the static data from SkillDb, caches what the top card needs in fields, and lets
 * ParseInfo split the description into body text, level rows, requirements and notes. Pintar turns
 * that into BBCode for the scrolling label, and _Draw paints the card, cost boxes and footer from
 * the cached fields. Each frame _Process fits the scroll area and window height to the label's
 * height and places the buttons. _Ready must run before Mostrar, because it creates the controls
 * that Mostrar writes to.
 */
using Godot;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using EvneVik.Data;
using EvneVik.Game;
using EvneVik.Core;

namespace EvneVik.UI;

public partial class SkillInfoWindow : Control
{
    /// <summary>
    /// Layout constants. RodaY is the height of the cost boxes and also the buttons' offset from
    /// the bottom edge, and FaixaY is the height of the footer strip.
    /// </summary>
    const float W = 440f, Pad = 13f, HealY = 90f;
    const float Icone = 64f, RodaY = 38f, FaixaY = 46f;
    float TopoY => 40f;
    /// <summary>
    /// 40 + 90 + 8 = 138, the Y where the text box and scroll area start, just below the top card.
    /// </summary>
    float MeioY => TopoY + HealY + 8;
    public int SkillId { get; private set; }
    RichTextLabel _texto;
    ScrollContainer _rolagem;
    Button _usar, _fechar;
    bool _arrastando, _sobreX;
    Vector2 _pegada;

    /// <summary>
    /// Cached display state set by Mostrar; _Draw and Pintar read these fields and do not query
    /// SkillBook themselves.
    /// </summary>
    string _titulo = "", _tipo = "";
    Texture2D _icone;
    int _nivel, _max;
    bool _aprendida, _passiva;
    string _sp = "—", _alcance = "—";
    /// <summary>
    /// Requirement badges as (label, met) pairs, drawn in order in the top card.
    /// </summary>
    List<(string, bool)> _gato = new();

    public override void _Ready()
    {
        MouseFilter = MouseFilterEnum.Stop;
        Size = new Vector2(W, 300);
        Visible = false;

        // Sits 1 px inside the text box drawn at MeioY; the 150 height is only the starting value,
        // since _Process overwrites it.
        _rolagem = new ScrollContainer
        { Position = new Vector2(Pad + 1, MeioY + 1), Size = new Vector2(W - Pad * 2 - 2, 150),
          HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled };
        AddChild(_rolagem);

        // FitContent with scrolling off makes the label grow to its full text height, so the
        // ScrollContainer scrolls and _Process can read the real height from _texto.Size.Y.
        _texto = new RichTextLabel
        {
            BbcodeEnabled = true, FitContent = true, ScrollActive = false,
            AutowrapMode = TextServer.AutowrapMode.WordSmart,
            CustomMinimumSize = new Vector2(W - 40, 0),
            SelectionEnabled = true   // copiar
        };
        _texto.AddThemeFontOverride("normal_font", EstiloV3.F(600));
        _texto.AddThemeFontOverride("bold_font", EstiloV3.F(900));
        _texto.AddThemeFontSizeOverride("normal_font_size", 12);
        _texto.AddThemeFontSizeOverride("bold_font_size", 12);
        _texto.AddThemeColorOverride("default_color", EstiloV3.Tinta);
        // Tabelas sem separacao entre celulas.
        _texto.AddThemeConstantOverride("table_h_separation", 0);
        _texto.AddThemeConstantOverride("table_v_separation", 0);
        _rolagem.AddChild(_texto);

        // The level is checked again at click time rather than trusted from Mostrar, and with no
        // UseSkill handler the click does nothing.
        _usar = EstiloV3.BotaoV3(Lang.T("Usar"), () =>
        { if (SkillBook.Skills.TryGetValue(SkillId, out var s) && s.Level > 0) SkillBook.UseSkill?.Invoke(SkillId, SkillBook.NivelDeUso(SkillId)); }, true);
        _usar.Size = new Vector2(80, 28);
        AddChild(_usar);
        _fechar = EstiloV3.BotaoV3(Lang.T("Fechar"), () => Visible = false);
        _fechar.Size = new Vector2(80, 28);
        AddChild(_fechar);
    }

    /// <summary>
    /// Ids of zero or less are ignored. It can be called while the window is open to switch skills;
    /// only the first opening positions and animates the window.
    /// </summary>
    public void Mostrar(int skillId)
    {
        if (skillId <= 0) return;
        SkillId = skillId;

        // ss is null when SkillBook doesn't know the skill; SkillDb is then asked with a null
        // Aegis, and SP and range show a dash.
        SkillBook.Skills.TryGetValue(skillId, out var ss);
        _titulo = SkillDb.Name(skillId, ss?.Aegis);
        _icone = SkillDb.Icon(skillId, ss?.Aegis);
        _aprendida = ss != null && ss.Level > 0;
        _nivel = ss?.Level ?? 0;
        _max = SkillDb.MaxLevel(skillId);
        _sp = _aprendida ? ss!.Sp.ToString() : "—";
        _alcance = _aprendida ? ss!.Range.ToString() : "—";

        // A flag Passiva da skill conhecida e a autoridade; sem ela,
        // procura "passiv" no texto da descricao.
        string desc = SkillDb.Description(skillId) ?? "";
        var info = ParseInfo(desc);
        // Example: MaxLevel 0 and a description with five "[Lv N]" lines gives _max = 5.
        if (_max <= 0) _max = info.Niveis.Count;   // sem MaxLv -> infere do "[Lv N]"

        // The regex fallback applies only when ss is null; a known skill's IsPassive wins even if
        // the text says passive.
        _passiva = ss?.IsPassive ?? Regex.IsMatch(desc, "passiv", RegexOptions.IgnoreCase);
        // Ofensiva/Suporte pelo alvo quando nao e passiva: sem alvo de
        // ataque nem de chao -> Suporte.
        _tipo = _passiva ? "Passiva"
            : ss != null && (ss.Inf & (SkillTarget.Attack | SkillTarget.Ground)) == 0
                ? "Suporte" : "Ofensiva";
        if (_passiva) { _sp = "—"; _alcance = "—"; }

        // Requisitos do proprio jogo (SkillDb.PreRequisitos): checados
        // contra as skills aprendidas. Sem eles usa o "Requisitos:" da descricao.
        _gato.Clear();
        // An unlearned prerequisite counts as level 0, so a badge "X 3" is met only when X is at
        // level 3 or higher.
        foreach (var (rid, rlv) in SkillDb.PreRequisitos(skillId, SkillWindow.Classe))
        {
            int atual = SkillBook.Skills.TryGetValue(rid, out var rs) ? rs.Level : 0;
            _gato.Add(($"{Lang.T(SkillDb.Name(rid) ?? "")} {rlv}", atual >= rlv));
        }
        // Requirements taken from the description can't be checked, so they are all shown as met.
        if (_gato.Count == 0) foreach (var r in info.Reqs) _gato.Add((r, true));

        _texto.Text = UiTheme.Bb(Pintar(info));
        // Scroll back to the top so a newly shown skill doesn't keep the old scroll offset.
        _rolagem.ScrollVertical = 0;

        _usar.Visible = _aprendida && !_passiva;

        if (!Visible)
        {
            var vs0 = UiTheme.ViewSize(this);
            // A zero Position means the window was never placed, so it is centred horizontally at
            // Y 120; later openings keep where it was dragged.
            if (Position == Vector2.Zero) Position = new Vector2((vs0.X - W) / 2, 120);
            Visible = true; MoveToFront();
            EstiloV3.Pulinho(this);
        }
        QueueRedraw();
    }

    // ---- parser de descricao: nivel explicito, checkbox de requisito ----

    static readonly Regex RxNv = new(@"^\s*\[\s*(?:nv|lv|n[ií]vel|level)\.?\s*(\d+)\s*\]\s*:?\s*(.*)$", RegexOptions.IgnoreCase);
    /// <summary>
    /// RxNv above captures the level and the rest of the line. The others match max-level lines,
    /// requirement lines (an optional leading ^RRGGBB colour tag is allowed), type/form header
    /// lines and the description label, and RxTag matches the colour tags that SemCor strips.
    /// </summary>
    static readonly Regex RxMax = new(@"^\s*(?:max(?:imo)?\.?\s*(?:lv|level|n[ií]vel)|n[ií]vel\s+m[aá]x(?:imo)?)\s*:", RegexOptions.IgnoreCase);
    static readonly Regex RxReq = new(@"^\s*(?:\^[0-9a-fA-F]{6})?\s*(?:pr[eé][\s-]*requisitos?|requisitos?|requirements?)\s*:\s*(.*)$", RegexOptions.IgnoreCase);
    static readonly Regex RxHead = new(@"^\s*(?:tipo|skill\s*form|forma)\s*:", RegexOptions.IgnoreCase);
    static readonly Regex RxDesc = new(@"^\s*(?:descri[cç][aã]o|description)\s*:\s*", RegexOptions.IgnoreCase);
    static readonly Regex RxTag = new(@"\^[0-9a-fA-F]{6}");
    /// <summary>
    /// Columns split on "|" or on a lone lowercase "l" between spaces, for example "10% l 2s" gives
    /// ["10%", "2s"]; the match is case-sensitive.
    /// </summary>
    static readonly Regex RxSplit = new(@"\s*\|\s*|\s+l\s+");
    static string SemCor(string s) => RxTag.Replace(s, "").Trim();
    static bool TemColunas(string s) => RxSplit.IsMatch(s);
    static string[] Colunas(string s) => RxSplit.Split(s).Select(p => p.Trim()).ToArray();

    /// <summary>
    /// Parse result; Cabecalho stays null when no column header line is found.
    /// </summary>
    sealed class Info
    {
        public string[] Cabecalho;
        public readonly List<string> Corpo = new();
        public readonly List<string> Reqs = new();
        public readonly List<string> Notas = new();
        public readonly List<string[]> Niveis = new();
    }

    // Nivel explicito pelo texto: "[Lv 5] ..." marca a linha com aquele
    // nivel. Com mais de uma linha, a 1a e o cabecalho e fica de fora.
    // Texto antes dos niveis vai para o corpo, depois deles para as notas;
    // uma linha em colunas antes dos niveis vira o cabecalho da tabela.
    static Info ParseInfo(string desc)
    {
        var info = new Info();
        var linhas = desc.Split('\n');
        // An empty description splits into one empty line, which adds a single blank entry to
        // Corpo.
        for (int li = linhas.Length > 1 ? 1 : 0; li < linhas.Length; li++)
        {
            var raw = linhas[li].TrimEnd('\r');
            // Blank lines (after tag stripping) keep spacing only in the body; blank lines after
            // the first level row are dropped.
            if (string.IsNullOrWhiteSpace(SemCor(raw)))
            {
                if (info.Niveis.Count == 0) info.Corpo.Add("");
                continue;
            }
            // Matching runs on tag-stripped text, so a coloured "[Lv 3]" still counts, but the
            // stored cells lose their colour tags.
            var m = RxNv.Match(SemCor(raw));
            if (m.Success)
            {
                string resto = m.Groups[2].Value;
                // Rows go in order of appearance; the captured level number isn't stored, and
                // Pintar numbers the rows by position.
                info.Niveis.Add(TemColunas(resto) ? Colunas(resto) : new[] { resto.Trim() });
            }
            else if (!RxMax.IsMatch(SemCor(raw)))  // linha de MaxLv: o contador de niveis ja cobre
            {
                if (RxReq.Match(SemCor(raw)) is { Success: true } r)
                {
                    // Example: "Requisitos: Bash 5; Provoke 3" adds "Bash 5" and "Provoke 3";
                    // empty pieces are skipped.
                    foreach (var p in r.Groups[1].Value.Split(',', ';'))
                        if (p.Trim().Length > 0) info.Reqs.Add(p.Trim());
                }
                else if (!RxHead.IsMatch(SemCor(raw)))
                {
                    string semHeader = SemCor(raw);
                    // A column line counts as the header only before any level row and without a
                    // colon, so "Dano: 10 | 20" stays body text; a later header line replaces an
                    // earlier one.
                    if (info.Niveis.Count == 0 && TemColunas(semHeader) && !semHeader.Contains(':'))
                        info.Cabecalho = Colunas(semHeader);
                    else
                    {
                        // Runs on the raw line with its tags, so the label is removed only when it
                        // starts the line; the tags are kept for Cores to colour later.
                        raw = RxDesc.Replace(raw, "");  // tira o "Descrição:"
                        if (SemCor(raw).Length == 0) continue;  // linha so com a tag e nada de texto
                        (info.Niveis.Count == 0 ? info.Corpo : info.Notas).Add(raw);
                    }
                }
            }
        }
        return info;
    }

    // Corpo, tabela dos niveis (a linha do nivel aprendido em destaque) e notas, em BBCode.
    string Pintar(Info info)
    {
        var sb = new System.Text.StringBuilder();
        foreach (var l in info.Corpo) sb.Append(InventoryWindow.Cores(l)).Append('\n');
        if (info.Niveis.Count > 0)
        {
            // One extra column holds the level number. Example: a 2-cell header and 3-cell rows
            // give cols = 4.
            int cols = Math.Max(info.Cabecalho?.Length ?? 0, info.Niveis.Max(n => n.Length)) + 1;
            // Each row is padded with empty cells up to exactly cols cells, because BBCode tables
            // flow cells into rows by count and a short row would pull in the next row's cells.
            void Linha(string nv, string[] cel, string fundo, bool negrito)
            {
                foreach (var c in cel.Prepend(nv).Concat(Enumerable.Repeat("", cols - 1 - cel.Length)))
                    sb.Append($"[cell bg={fundo} padding=4,2,4,2]").Append(negrito ? "[b]" : "").Append(InventoryWindow.Cores(c)).Append(negrito ? "[/b]" : "").Append("[/cell]");
            }
            sb.Append($"[table={cols}]");
            if (info.Cabecalho != null) Linha(Lang.T("Nv"), info.Cabecalho, "#dbe6f6", true);
            // The learned level's row gets a gold background and bold text, and the others
            // alternate white and light blue; at level 0 no row is highlighted.
            for (int i = 0; i < info.Niveis.Count; i++)
                Linha((i + 1).ToString(), info.Niveis[i], i + 1 == _nivel ? "#fff1c9" : i % 2 == 0 ? "#ffffff" : "#f3f7fd", i + 1 == _nivel);
            sb.Append("[/table]\n");
        }
        foreach (var l in info.Notas) sb.Append(InventoryWindow.Cores(l)).Append('\n');
        return sb.ToString().TrimEnd('\n');
    }

    public override void _Process(double delta)
    {
        if (!Visible) return;
        // Example: text 200 px high gives h = 214; short text is held at 70, and anything over 306
        // is capped at 320 and scrolls.
        float h = Mathf.Clamp(_texto.Size.Y + 14, 70, 320);
        _rolagem.Size = new Vector2(W - Pad * 2 - 2, h - 2);
        // With h = 214: 138 + 214 + 8 + 38 + 8 + 46 = 452.
        float alt = MeioY + h + 8 + RodaY + 8 + FaixaY;
        // Resizing and redrawing only on change keeps the window from redrawing every frame.
        if (Size.Y != alt) { Size = new Vector2(W, alt); QueueRedraw(); }
        _usar.Position = new Vector2(W - Pad - _usar.Size.X, Size.Y - RodaY);
        // Fechar sits 6 px left of Usar, or against the right padding when Usar is hidden.
        _fechar.Position = new Vector2((_usar.Visible ? _usar.Position.X - 6 : W - Pad) - _fechar.Size.X, Size.Y - RodaY);
    }

    public override void _GuiInput(InputEvent e)
    {
        if (e is InputEventMouseButton mb && mb.ButtonIndex == MouseButton.Left)
        {
            if (mb.Pressed)
            {
                // The close X takes priority. Only the top 34 px start a drag, and _pegada stores
                // the grab point inside the window.
                if (EstiloV3.NoX(mb.Position, Size)) { Visible = false; AcceptEvent(); return; }
                if (mb.Position.Y < 34) { _arrastando = true; _pegada = mb.Position; }
            }
            else _arrastando = false;
            // Every left-button event is consumed so clicks don't reach controls behind the
            // window.
            AcceptEvent();
        }
        else if (e is InputEventMouseMotion mm)
        {
            // The hover state and cursor change only when entering or leaving the X, and the
            // redraw updates its highlight.
            if (EstiloV3.NoX(mm.Position, Size) != _sobreX)
            { _sobreX = !_sobreX; MouseDefaultCursorShape = _sobreX ? CursorShape.PointingHand : CursorShape.Arrow; QueueRedraw(); }
            if (_arrastando)
            {
                // The assignment ends the drag when the left button is no longer held, which
                // covers a release that happened outside the window. Max(Zero) keeps the clamp's
                // upper bound valid when the window is larger than the viewport.
                if (_arrastando = (mm.ButtonMask & MouseButtonMask.Left) != 0)
                    Position = (Position + mm.Position - _pegada).Clamp(Vector2.Zero, (UiTheme.ViewSize(this) - Size).Max(Vector2.Zero));
                AcceptEvent();
            }
        }
    }

    // ---- desenho ----

    public override void _Draw()
    {
        EstiloV3.DesenharMoldura(this, Size);
        EstiloV3.DesenharTitulo(this, Size, Lang.T("Habilidade"), _sobreX);

        // Cartao do topo: icone + nome + Passiva/Suporte/Ofensiva + niveis.
        var heal = new Rect2(Pad, TopoY, W - Pad * 2, HealY);
        DrawStyleBox(EstiloV3.Caixa(EstiloV3.C("f7faff"), EstiloV3.C("e1e9f5"), 1, 6), heal);
        DrawRect(new Rect2(heal.Position.X + 4, heal.End.Y, heal.Size.X - 8, 2), EstiloV3.Linha);
        // Counts as maxed only when learned and with a known max above zero.
        bool maxed = _aprendida && _max > 0 && _nivel >= _max;
        var icon = new Rect2(heal.Position.X + 12, heal.Position.Y + 13, Icone, Icone);
        var cantos = EstiloV3.Cantos(icon, 8);
        DrawPolygon(cantos, EstiloV3.Degrade(cantos, icon, EstiloV3.C("f7faff"), EstiloV3.C("e1e9f5")));
        DrawStyleBox(EstiloV3.Caixa(new Color(0, 0, 0, 0), EstiloV3.C("d2dbe9"), 1, 8), icon);
        // An unlearned skill's icon is drawn at 60% alpha.
        if (_icone != null)
            DrawTextureRect(_icone, new Rect2(icon.GetCenter() - new Vector2(24, 24), new Vector2(48, 48)), false,
                _aprendida ? Colors.White : new Color(1, 1, 1, 0.6f));  // nao aprendida: icone apagado
        string lvTag = !_aprendida ? "—" : maxed ? "MAX" : Lang.T("Nv") + " " + _nivel;
        var fB8 = EstiloV3.F(900);
        // The level badge is as wide as its text plus 14 and is anchored to the icon's
        // bottom-right corner, sticking out 6 px.
        float selW = fB8.GetStringSize(lvTag, default, -1, 10).X + 14;
        var sel = new Rect2(icon.End.X - selW + 6, icon.End.Y - 11, selW, 17);
        DrawStyleBox(EstiloV3.Caixa(!_aprendida ? EstiloV3.C("9aa6bb") : maxed ? EstiloV3.C("e8ad2a") : EstiloV3.Azul, EstiloV3.Papel, 2, 9), sel);
        DrawString(fB8, new Vector2(sel.Position.X, sel.End.Y - 4.5f), lvTag,
            HorizontalAlignment.Center, selW, 10, Colors.White);

        float tx = icon.End.X + 14, wMax = heal.End.X - tx - 10;
        var fN = EstiloV3.F(900);
        DrawString(fN, new Vector2(tx, heal.Position.Y + 26), _titulo,
            HorizontalAlignment.Left, wMax, 17, EstiloV3.Marinho);
        float bx = tx, by = heal.Position.Y + 36;
        // _tipo holds the untranslated word, so the comparisons work in any language; it is
        // translated only for display.
        var tipoCor = _tipo == "Passiva" ? EstiloV3.Verde : _tipo == "Suporte" ? EstiloV3.Azul : EstiloV3.C("e0603f");
        bx = Badge(bx, by, Lang.T(_tipo), tipoCor, Colors.White) + 5;
        foreach (var (g, ok) in _gato)
        {
            float gw2 = EstiloV3.F(800).GetStringSize(g, default, -1, 10).X + 26;
            // A badge that would pass the card's right edge wraps to a new row 21 px lower, unless
            // it already starts a row. Once a row would fall below the card's bottom minus 30, the
            // remaining requirements are not drawn.
            if (bx + gw2 > heal.End.X - 8 && bx > tx) { bx = tx; by += 21; }
            if (by > heal.End.Y - 30) break;
            bx = Badge(bx, by, g, EstiloV3.Papel, ok ? EstiloV3.Tinta : EstiloV3.Apagado, ok) + 5;
        }

        // Nivel maximo entre os pontos.
        float pip = heal.End.Y - 14;
        // At most 15 pips are drawn, narrower above 10: ten pips take 10 × 17 = 170 px, and
        // fifteen take 15 × 12 = 180 px.
        int n = Math.Min(_max, 15);
        float pw = n > 10 ? 9f : 14f, pg = 3f;
        for (int i = 0; i < n; i++)
        {
            var pr = new Rect2(tx + i * (pw + pg), pip - 3, pw, 6);
            // Pips up to the current level are filled, in gold when maxed.
            bool feito = i < _nivel;
            DrawStyleBox(EstiloV3.Caixa(feito ? (maxed ? EstiloV3.C("e8ad2a") : EstiloV3.C("1f48d8")) : EstiloV3.C("e3ebf7"),
                new Color(0, 0, 0, 0), 0, 3), pr);
        }
        // The label starts 6 px after the last pip, so its position follows the pip count.
        string lab = _aprendida ? Lang.F("Nivel {0} de {1}", _nivel, _max) : Lang.F("Maximo {0}", _max);
        DrawString(EstiloV3.F(900), new Vector2(tx + n * (pw + pg) + 6, pip + 4), lab,
            HorizontalAlignment.Left, -1, 10, EstiloV3.Apagado);

        // Caixa do texto, na altura da rolagem.
        var text = new Rect2(Pad, MeioY, W - Pad * 2, _rolagem.Size.Y + 2);
        // The text box height follows the scroll area that _Process sizes, which keeps the frame
        // and the content aligned.
        DrawStyleBox(EstiloV3.Caixa(EstiloV3.Papel, EstiloV3.Linha, 1, 5), text);

        // Faixa de custo: SP, Alcance, Nivel.
        float my = text.End.Y + 8;
        // Three 134 px boxes with two 6 px gaps fill exactly W − 2·Pad = 414 px.
        float w3 = 134, gap = 6;
        Quadrinho(new Rect2(Pad, my, w3, RodaY), "SP", _sp);
        Quadrinho(new Rect2(Pad + w3 + gap, my, w3, RodaY), Lang.T("Alcance"), _alcance);
        Quadrinho(new Rect2(Pad + (w3 + gap) * 2, my, w3, RodaY), Lang.T("Nivel"), $"{_nivel} / {_max}");

        // Roda: instrucao + Usar/Fechar.
        var roda = new Rect2(6, Size.Y - FaixaY - 6 + 2, W - 12, FaixaY - 2);
        // The footer starts 50 px above the bottom and is 44 px tall.
        DrawRect(roda, EstiloV3.Fundo2);
        DrawRect(new Rect2(roda.Position, new Vector2(roda.Size.X, 1)), EstiloV3.Linha);
        string msg = _passiva ? Lang.T("Passiva: funciona sozinha") : Lang.T("Arraste o icone para a barra de atalhos");
        // W − 216 limits the message width so it stops before the buttons.
        DrawString(EstiloV3.F(700), new Vector2(Pad + 2, Size.Y - 22), msg, HorizontalAlignment.Left, W - 216, 10, EstiloV3.Apagado);
    }

    // Pilula (canto 9). ok == null: badge do tipo; com ok: requisito,
    // com check verde quando cumprido e traco cinza quando nao.
    float Badge(float x, float y, string txto, Color fundo, Color tinta, bool? ok = null)
    {
        // Returns the badge's right edge so the caller can chain badges. A requirement badge gets
        // 26 px of padding instead of 16 to fit its status circle.
        var f = EstiloV3.F(ok == null ? 900 : 800);
        float w = f.GetStringSize(txto, default, -1, 10).X + (ok == null ? 16 : 26);
        var r = new Rect2(x, y, w, 18);
        DrawStyleBox(EstiloV3.Caixa(fundo, ok == null ? new Color(0, 0, 0, 0) : EstiloV3.Linha,
            ok == null ? 0 : 1, 9), r);
        float txo = x + 8;
        // A met requirement shows a white check drawn from two line segments on green; an unmet
        // one shows a dash on grey.
        if (ok is bool b)
        {
            var of = new Vector2(x + 10, y + 9);
            DrawCircle(of, 6.5f, b ? EstiloV3.Verde : EstiloV3.C("9aa6bb"));
            if (b)
            { DrawLine(of + new Vector2(-3, 0), of + new Vector2(-0.8f, 2.4f), Colors.White, 1.6f, true);
              DrawLine(of + new Vector2(-0.8f, 2.4f), of + new Vector2(3.2f, -2.4f), Colors.White, 1.6f, true); }
            else DrawLine(of + new Vector2(-2.6f, 0), of + new Vector2(2.6f, 0), Colors.White, 1.6f, true);
            txo = x + 20;
        }
        DrawString(EstiloV3.F(ok == null ? 900 : 800), new Vector2(txo, y + 13), txto,
            HorizontalAlignment.Left, -1, 10, tinta);
        return r.End.X;
    }

    /// <summary>
    /// Draws a small grey label above a bold value, with the value clipped to the box width minus
    /// 14.
    /// </summary>
    void Quadrinho(Rect2 r, string rotulo, string valor)
    {
        DrawStyleBox(EstiloV3.Caixa(EstiloV3.Papel, EstiloV3.Linha, 1, 4), r);
        DrawString(EstiloV3.F(800), new Vector2(r.Position.X + 9, r.Position.Y + 14), rotulo,
            HorizontalAlignment.Left, -1, 9, EstiloV3.Apagado);
        DrawString(EstiloV3.F(900), new Vector2(r.Position.X + 9, r.Position.Y + 30), valor,
            HorizontalAlignment.Left, r.Size.X - 14, 13, EstiloV3.Tinta);
    }
}
