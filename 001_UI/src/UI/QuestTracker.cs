/*
 * Shows a draggable, foldable HUD list of active quests, each with a wrapped summary and objective
 * progress. Only favourited quests are listed when there are any, otherwise all active quests,
 * capped at five. Refazer runs on every Quests.Changed and rebuilds the cached _linhas entries
 * (id, title, summary lines, hit rectangle), then sizes the control from them. _Draw and _GuiInput
 * read that cache plus live objective counts. Position and fold state are static fields that
 * ClientConfig.Save persists after a drag or a fold.
 */
using Godot;
using EvneVik.Core;
using EvneVik.Game;

namespace EvneVik.UI;

/// <summary>
/// Compact list of the active quests, drawn inside the game as a draggable HUD. Clicking an entry opens the full quest window.
/// </summary>
public partial class QuestTracker : Control
{
    private const float Width = 236f;
    private const float HeaderHeight = 9f;
    private const float LineHeight = 24f;
    private const int MaximumSummaryLines = 5;

    /// <summary>
    /// Invoked when a quest entry is clicked while unfolded; if it is null, the click is still
    /// consumed.
    /// </summary>
    public Action? Abrir;
    /// <summary>
    /// Static, so every tracker shares one fold state, and Refazer shrinks the height to the header
    /// row while it is set.
    /// </summary>
    public static bool Recolhido;
    /// <summary>Position in the screen's own coordinates (<c>OffsetLeft/Top</c>, negative when it leans to the right).</summary>
    public static Vector2 PosSalva = new Vector2(-1, -1);

    /// <summary>
    /// _segurando is set by a left press on the header; _arrastou turns true once the mouse has
    /// moved more than 4 px.
    /// </summary>
    private bool _segurando, _arrastou;
    private Vector2 _inicioMouse, _inicioOffset;
    /// <summary>
    /// Number of active quests not shown as entries, displayed as the "+N" footer.
    /// </summary>
    private int _fora;
    private readonly List<Linha> _linhas = new();
    private int _sobre = -2; // -2 none, -1 header, >= 0 line

    private sealed class Linha
    {
        public uint Id;
        public Rect2 Area;
        public string Titulo = "";
        public List<string> Resumo = new();
    }

    public override void _Ready()
    {
        MouseFilter = MouseFilterEnum.Stop;
        Quests.Changed += Refazer;
        Refazer();
        // Deferred, so the placement runs after _Ready returns rather than inside it.
        Callable.From(ColocarNoLugar).CallDeferred();
    }

    private void ColocarNoLugar()
    {
        if (PosSalva.X > -0.5f || PosSalva.Y > -0.5f) { Mover(PosSalva); return; }
        // Classic mode keeps the offsets the control already has.
        if (Classico.Ligado) return;
        // Without a saved spot, the box drops by 20% of the parent height, e.g. 144 px on a
        // 720-high parent.
        Mover(new Vector2(OffsetLeft, OffsetTop + GetParentAreaSize().Y * 0.20f));
    }

    private void Mover(Vector2 p)
    {
        var area = GetParentAreaSize();
        // With a 1280-wide parent, OffsetLeft stays within -1280..-236, so the 236-wide box never
        // extends past either side.
        p.X = Mathf.Clamp(p.X, -area.X, -Width);      // always glues on the right edge
        // Keeps at least the header row on screen; Max handles a parent shorter than one row.
        p.Y = Mathf.Clamp(p.Y, 0f, Mathf.Max(0f, area.Y - LineHeight));
        OffsetLeft = p.X;
        OffsetRight = p.X + Width;
        OffsetTop = p.Y;
    }

    public override void _ExitTree() => Quests.Changed -= Refazer;

    /// <summary>Cuts the text at whole words so the title doesn't turn into a block on the HUD.</summary>
    private static List<string> Cortar(string? texto, float largura, int maximo)
    {
        var linhas = new List<string>();
        // A null or blank summary yields no lines, so that entry gets no summary height.
        if (string.IsNullOrWhiteSpace(texto)) return linhas;
        var fonte = HudStyle.Font;
        var atual = "";
        foreach (var palavra in texto.Replace('\n', ' ').Split(' ', StringSplitOptions.RemoveEmptyEntries))
        {
            var teste = atual.Length == 0 ? palavra : atual + " " + palavra;
            // Measured at size 11, the same size the summary is drawn with.
            if (fonte.GetStringSize(teste, HorizontalAlignment.Left, -1, 11).X <= largura)
                atual = teste;
            else
            {
                // A single word wider than largura still becomes a line on its own.
                if (atual.Length > 0) linhas.Add(atual);
                atual = palavra;
                if (linhas.Count == maximo) break;
            }
        }
        // With maximo 2 and three lines' worth of words, the loop breaks holding the third line's
        // first word, and the second line ends in "..." with any trailing period or comma removed.
        if (linhas.Count < maximo && atual.Length > 0) linhas.Add(atual);
        else if (linhas.Count == maximo && linhas.Count > 0)
            linhas[^1] = linhas[^1].TrimEnd('.', ',') + "...";
        return linhas;
    }

    private void Refazer()
    {
        // Changed may fire after this node was freed, so the rebuild is skipped then.
        if (!GodotObject.IsInstanceValid(this)) return;
        _linhas.Clear();
        // Sorted by Id so entries keep a stable order across rebuilds.
        var todas = Quests.List.Values.Where(q => q.Active).OrderBy(q => q.Id).ToList();
        // Favoritado passa na frente daqui. Se nada foi favoritado, mostra todas as missões ativas.
        var acompanhadas = todas.Where(q => Quests.Acompanhando(q.Id)).ToList();
        var visiveis = acompanhadas.Count == 0 ? todas : acompanhadas;
        visiveis = visiveis.Take(MaximumSummaryLines).ToList();
        // E.g. 8 active with none favourited gives 5 shown and _fora 3; with 2 favourited, 2 are
        // shown and _fora is 6.
        _fora = todas.Count - visiveis.Count;

        // The first entry starts 4 px below the 24 px header.
        float y = LineHeight + 4;
        foreach (var q in visiveis)
        {
            var linha = new Linha
            {
                Id = q.Id,
                Titulo = Quests.Title(q.Id),
                Resumo = Cortar(Quests.Summary(q.Id), Width - 22, 2),
            };
            // Must match _Draw's steps: 23 for the title, 13 per summary line, 17 per counted
            // objective, 6 of padding. Two summary lines and one objective give 72.
            var altura = 23 + linha.Resumo.Count * 13 + q.Objectives.Count(o => o.Total > 0) * 17 + 6;
            linha.Area = new Rect2(0, y, Width, altura);
            _linhas.Add(linha);
            y += altura + 4;
        }
        // Room for the "+N" footer drawn under the last entry.
        if (_fora > 0) y += 16;
        Visible = todas.Count > 0;
        // When folded, only the header row is sized, while the entry rectangles stay in _linhas.
        CustomMinimumSize = new Vector2(Width, Recolhido ? LineHeight : y);
        Size = CustomMinimumSize;
        QueueRedraw();
    }


    /// <summary>Header area, which never changes size when closed or open.</summary>
    private Rect2 Cabecalho => new(0, 0, Width, LineHeight);

    // --- interaction: click on the header folds, dragging the header moves -------------------

    public override void _GuiInput(InputEvent e)
    {
        if (e is InputEventMouseMotion mm && _segurando)
        {
            var delta = GetGlobalMousePosition() - _inicioMouse;
            if (!_arrastou && delta.Length() > 4) _arrastou = true;
            if (_arrastou)
                Mover(_inicioOffset + delta / Mathf.Max(0.01f, GetGlobalTransform().Scale.X));
            AcceptEvent();
        }
        else if (e is InputEventMouseButton mb && !mb.Pressed && mb.ButtonIndex == MouseButton.Left && _segurando)
        {
            _segurando = false;
            if (_arrastou)
            {
                // The position is saved only after a real drag, not after a plain click.
                PosSalva = new Vector2(OffsetLeft, OffsetTop);
                ClientConfig.Save();
            }
            else if (Cabecalho.HasPoint(mb.Position))
            {
                Recolhido = !Recolhido;
                ClientConfig.Save();
                Refazer();
            }
            AcceptEvent();
        }
        else if (e is InputEventMouseMotion hover)
        {
            // -1 marks the header and -2 a folded box; otherwise FindIndex gives the hovered
            // entry's index.
            int sobre = Cabecalho.HasPoint(hover.Position) ? -1
                       : Recolhido ? -2 : _linhas.FindIndex(l => l.Area.HasPoint(hover.Position));
            if (sobre != _sobre) { _sobre = sobre; QueueRedraw(); }
        }
        else if (e is InputEventMouseButton press && press.Pressed && press.ButtonIndex == MouseButton.Left)
        {
            // A header press only arms the drag; the move starts once the 4 px threshold is
            // passed.
            if (Cabecalho.HasPoint(press.Position))
            {
                _segurando = true; _arrastou = false;
                _inicioMouse = GetGlobalMousePosition();
                _inicioOffset = new Vector2(OffsetLeft, OffsetTop);
            }
            else if (!Recolhido && _linhas.Any(l => l.Area.HasPoint(press.Position)))
            {
                Abrir?.Invoke();
            }
            AcceptEvent();
        }
    }

    public override void _Notification(int what)
    {
        // Clears the highlight when the mouse leaves the control.
        if (what == NotificationMouseExit && _sobre != -2) { _sobre = -2; QueueRedraw(); }
    }

    public override void _Draw()
    {
        if (Classico.Ligado) { DesenharClassico(); return; }
        var caixa = new Color(0.06f, 0.07f, 0.10f, 0.62f);
        var borda = new Color(1f, 1f, 1f, 0.10f);
        var dourado = new Color(1f, 0.78f, 0.36f, 1f);

        // Header, always visible (fold and move)
        var fundo = new StyleBoxFlat
        {
            BgColor = new Color(0.10f, 0.12f, 0.18f, _sobre == -1 ? 0.92f : 0.8f),
            BorderColor = new Color(dourado, 0.45f),
        };
        fundo.SetBorderWidthAll(1);
        fundo.SetCornerRadiusAll(6);
        DrawStyleBox(fundo, Cabecalho);
        // Fold arrow (down = open, right = folded)
        var centro = new Vector2(13, 12);
        Vector2[] seta = Recolhido
            ? [centro + new Vector2(-3, -4.5f), centro + new Vector2(4, 0), centro + new Vector2(-3, 4.5f)]
            : [centro + new Vector2(-4.5f, -3), centro + new Vector2(4.5f, -3), centro + new Vector2(0, 4)];
        DrawColoredPolygon(seta, dourado);
        // Counts every active quest, including those beyond the visible entries.
        var ativos = Quests.List.Values.Count(q => q.Active);
        HudStyle.Text(this, HudStyle.Bold, new Vector2(26, 16.5f), Lang.F("Missoes ({0})", ativos), 12, Colors.White);
        HudStyle.Text(this, HudStyle.Font, new Vector2(0, 16), "Alt+U", 10, new Color(1, 1, 1, 0.5f), 0, HorizontalAlignment.Right, Width - 9);
        // When folded, only the header is drawn.
        if (Recolhido) return;

        for (int i = 0; i < _linhas.Count; i++)
        {
            var linha = _linhas[i];
            // An entry whose quest disappeared since the last rebuild is skipped.
            if (!Quests.List.TryGetValue(linha.Id, out var q)) continue;
            var caixaLinha = new StyleBoxFlat
            {
                BgColor = i == _sobre ? new Color(0.12f, 0.14f, 0.20f, 0.8f) : caixa,
                BorderColor = i == _sobre ? new Color(dourado, 0.55f) : borda,
            };
            caixaLinha.SetBorderWidthAll(1);
            caixaLinha.SetCornerRadiusAll(6);
            DrawStyleBox(caixaLinha, linha.Area);
            // Gold accent bar inset 6 px from the entry's top and bottom.
            DrawRect(new Rect2(linha.Area.Position + new Vector2(1, 6), new Vector2(3, linha.Area.Size.Y - 12)), dourado);

            // These text offsets follow the height formula in Refazer, so both must change
            // together.
            float y = linha.Area.Position.Y + 8 + 11;
            HudStyle.Text(this, HudStyle.Bold, new Vector2(11, y), linha.Titulo, 12, dourado, 2, HorizontalAlignment.Left, Width - 20);
            y += 4;
            foreach (var resumo in linha.Resumo)
            {
                y += 13;
                HudStyle.Text(this, HudStyle.Font, new Vector2(11, y), resumo, 11, new Color(1, 1, 1, 0.88f));
            }
            foreach (var ob in q.Objectives)
            {
                if (ob.Total <= 0) continue;
                y += 17;
                // Green once the kill count reaches the total, light blue before that.
                var cor = ob.Killed >= ob.Total ? new Color(0.55f, 1f, 0.6f) : new Color(0.75f, 0.9f, 1f);
                var nome = string.IsNullOrEmpty(ob.MobName) ? Lang.T("Alvo") : ob.MobName;
                HudStyle.Text(this, HudStyle.Font, new Vector2(11, y - 3), nome, 11, cor, 2, HorizontalAlignment.Left, 164);
                // Min caps the shown count, e.g. 12 of 10 shows as 10/10.
                HudStyle.Text(this, HudStyle.Bold, new Vector2(0, y - 3), $"{Math.Min(ob.Killed, ob.Total)}/{ob.Total}", 11, cor, 2, HorizontalAlignment.Right, Width - 9);
                var barra = new Rect2(11, y, Width - 20, 3);
                DrawRect(barra, new Color(1, 1, 1, 0.14f));
                // Total is above zero here because of the earlier continue, and the fill fraction
                // is clamped to 0..1.
                DrawRect(new Rect2(barra.Position, new Vector2(barra.Size.X * Mathf.Clamp((float)ob.Killed / ob.Total, 0, 1), 3)), cor);
            }
        }
        // Drawn 15 px below the last entry, inside the 20 px that Refazer adds after it.
        if (_fora > 0 && _linhas.Count > 0)
            HudStyle.Text(this, HudStyle.Font, new Vector2(0, _linhas[^1].Area.End.Y + 15), Lang.F("+{0} no Alt+U", _fora), 10, new Color(1, 1, 1, 0.7f), 2, HorizontalAlignment.Right, Width - 6);
    }

    /// <summary>Classic plain-text style, like the small quest window.</summary>
    private void DesenharClassico()
    {
        var amarelo = new Color(1f, 0.85f, 0.15f);
        // The classic style draws no header, yet the header rectangle still folds and drags on
        // input.
        for (int i = 0; i < _linhas.Count; i++)
        {
            var linha = _linhas[i];
            if (!Quests.List.TryGetValue(linha.Id, out var q)) continue;
            // Reuses the boxed layout's rectangles, so entries keep their heights even though
            // classic lines step only 13 px.
            float y = linha.Area.Position.Y + 12f;
            HudStyle.Text(this, HudStyle.Font, new Vector2(2, y), linha.Titulo, 11, i == _sobre ? Colors.White : amarelo, 2, HorizontalAlignment.Left, Width - 4);
            foreach (var resumo in linha.Resumo)
            {
                y += 13;
                HudStyle.Text(this, HudStyle.Font, new Vector2(2, y), resumo, 11, Colors.White);
            }
            foreach (var ob in q.Objectives)
            {
                if (ob.Total <= 0) continue;
                y += 13;
                var nome = string.IsNullOrEmpty(ob.MobName) ? Lang.T("Alvo") : ob.MobName;
                HudStyle.Text(this, HudStyle.Font, new Vector2(2, y), $"{nome} {Math.Min(ob.Killed, ob.Total)}/{ob.Total}", 11, ob.Killed >= ob.Total ? new Color(0.55f, 1f, 0.6f) : Colors.White);
            }
        }
    }
}
