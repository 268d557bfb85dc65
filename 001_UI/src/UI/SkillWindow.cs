/*
 * Builds and draws the skill window as a Godot control. SetJob makes one tab per job in the chain
 * whose tree has skills, folds each transcendental job into its normal job's tab, and Rebuild
 * fills a seven-column grid of SkillSlot cells for the selected tab, plus an extra tab for known
 * skills that sit in no tree. Clicking a slot's plus adds points to the static _reserva map,
 * pulling in missing prerequisites through Plano. Only Aplicar sends those points to the server,
 * one upgrade call per point, and after a delay it checks which levels did not rise. The reserve,
 * the prerequisite job in _classe and the single _instance are static so the nested slots and the
 * static planning helpers share them; SkillBook.Changed triggers Rebuild and _Process keeps
 * redrawing so reserve changes appear.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Godot;
using EvneVik.Core;
using EvneVik.Data;
using EvneVik.Game;
using EvneVik.Resources;

namespace EvneVik.UI;

// Janela de habilidades: uma aba por arvore de cada profissao da classe (contando as antecessoras).
// Pontos gastos vao para uma reserva e so viram nivel no Aplicar.
// Duplo clique usa, arrastar manda a barra, botao direito mostra a descricao.
public partial class SkillWindow : Control
{
    /// <summary>
    /// Width and height of every grid cell; Rebuild multiplies it by the row count to size the
    /// window, and the grid frame is 7 cells wide (476 px).
    /// </summary>
    private const float CellSize = 68f;
    private const float Pad = 12f;
    private const float TitleH = 32f;
    private const float TabH = 26f;
    private const float FooterH = 40f;
    private const float HeaderH = 54f;
    /// <summary>
    /// Y offset where the grid starts, below the title, header and tab row; both the GridContainer
    /// position and the drawn grid frame use it.
    /// </summary>
    private const float GridTop = 114f;

    /// <summary>
    /// Job given to SetJob; the header shows its name and icon.
    /// </summary>
    private int _job;
    /// <summary>
    /// Index into _abas, or equal to _abas.Count when the extra tab of other skills is selected.
    /// </summary>
    private int _tab;
    private GridContainer _grid;
    private bool _dragging;
    private Vector2 _dragOffset;
    /// <summary>
    /// True while the pointer is over the close button; it is flipped only when that changes, so
    /// the cursor shape is set once per crossing.
    /// </summary>
    private bool _sobreX;
    /// <summary>
    /// Set by the last window to run _Ready; static helpers and slots reach instance methods
    /// through it with null-conditional calls.
    /// </summary>
    private static SkillWindow _instance;
    /// <summary>
    /// Footer warning text; it is drawn while the current time in seconds is below _avisoAte.
    /// </summary>
    private string _aviso;
    private double _avisoAte;
    /// <summary>
    /// Job passed to SkillDb.PreRequisitos by the static helpers and the slots; the class dump in
    /// TesteDaArvore changes it for a while and restores it.
    /// </summary>
    private static int _classe;
    /// <summary>
    /// Countdown in seconds until the next periodic redraw in _Process.
    /// </summary>
    private double _redesenho;
    /// <summary>
    /// Called by a slot on right click with that slot's skill id.
    /// </summary>
    public static Action<int> ShowInfo;
    private bool _testeFeito;

    /// <summary>
    /// Job ids, one per tab, in the order SkillDb.JobChain returns them, after transcendental jobs
    /// are folded away.
    /// </summary>
    private readonly List<int> _abas = new List<int>();
    // Classe normal -> classe transcendental que divide a aba com ela.
    private readonly Dictionary<int, int> _fundidas = new Dictionary<int, int>();
    /// <summary>
    /// Grid row count set by Rebuild; never below 4.
    /// </summary>
    private int _rows = 5;
    /// <summary>
    /// Free points shown at the last draw; -1 means nothing was shown yet, so the first draw does
    /// not play the bump.
    /// </summary>
    private int _pontosMostrados = -1;
    /// <summary>
    /// Progress of the points bump from 0 to 1; 1 means idle.
    /// </summary>
    private float _pulo = 1f;

    public static readonly Dictionary<int, string> JobTabNames = new Dictionary<int, string>();
    /// <summary>
    /// Skill id to points reserved but not yet sent. It is static so the slots can add and remove
    /// points; it is cleared on close, Cancel, Aplicar, or when it exceeds the server's points.
    /// </summary>
    private static readonly Dictionary<int, int> _reserva = new Dictionary<int, int>();
    // ^RRGGBB vira [color=#RRGGBB]; ^000000 fecha a cor.
    private static readonly Regex CorRegex = new Regex("\\^([0-9a-fA-F]{6})", RegexOptions.Compiled);
    /// <summary>
    /// Null in exported builds; otherwise the first user argument, with leading dashes removed,
    /// that is "testarvore" or starts with "testarvore=".
    /// </summary>
    private static readonly string _teste = OS.HasFeature("template")
        ? null
        : OS.GetCmdlineUserArgs().Select(a => a.TrimStart('-')).FirstOrDefault(a => a == "testarvore" || a.StartsWith("testarvore="));

    /// <summary>
    /// Returns the position-to-skill map of the job; when the job has a merged transcendental job,
    /// that job's cells are added only where the position is still empty, so the normal job's skill
    /// wins on a clash.
    /// </summary>
    private Dictionary<int, int> TreeOf(int job)
    {
        Dictionary<int, int> arvore = SkillDb.Tree(job);
        if (_fundidas.TryGetValue(job, out int avancada))
        {
            foreach (var (pos, id) in SkillDb.Tree(avancada))
                arvore.TryAdd(pos, id);
        }
        return arvore;
    }

    /// <summary>
    /// The grid has seven columns and zero spacing so cells sit exactly CellSize apart; Rebuild is
    /// tied to SkillBook.Changed and the window starts hidden.
    /// </summary>
    public override void _Ready()
    {
        MouseFilter = MouseFilterEnum.Stop;
        _instance = this;
        _grid = new GridContainer { Columns = 7, Position = new Vector2(Pad, GridTop) };
        _grid.AddThemeConstantOverride("h_separation", 0);
        _grid.AddThemeConstantOverride("v_separation", 0);
        AddChild(_grid);
        SkillBook.Changed += Rebuild;
        Visible = false;
    }

    public override void _ExitTree()
    {
        // Pairs with the subscription in _Ready so a freed window is not rebuilt.
        SkillBook.Changed -= Rebuild;
    }

    /// <summary>
    /// Resets the tabs for a job, rebuilds the grid on the last tab and starts the tree dump once
    /// when enabled.
    /// </summary>
    public void SetJob(int job)
    {
        _job = job;
        _classe = job;
        _abas.Clear();
        _fundidas.Clear();
        foreach (int j in SkillDb.JobChain(job))
        {
            // Jobs with an empty tree get no tab.
            if (SkillDb.Tree(j).Count > 0)
                _abas.Add(j);
        }
        // Classes transcendentais (4008..4021) ficam na aba da classe normal correspondente.
        for (int i = _abas.Count - 1; i >= 0; i--)
        {
            int avancada = _abas[i];
            if (avancada >= 4008 && avancada <= 4021)
            {
                // For example 4010 pairs with 4009; the fold happens only when that normal job
                // already has a tab, otherwise the transcendental job keeps its own tab.
                int normal = avancada - 4001;
                if (_abas.IndexOf(normal) >= 0)
                {
                    _fundidas[normal] = avancada;
                    _abas.RemoveAt(i);
                }
            }
        }
        // When no job in the chain has a tree, the job itself becomes the single tab so _tab and
        // TabName always have an index.
        if (_abas.Count == 0)
            _abas.Add(job);
        Log.Info("[habilidades] classe " + job + ": abas " + string.Join(", ", _abas.Select((aba, i) => TabName(i) + " (" + TreeOf(aba).Count + ")")));
        // Selects the last tab, the most advanced job in the chain that has skills.
        _tab = _abas.Count - 1;
        Rebuild();
        TesteDaArvore();
    }

    public void RefreshTexts()
    {
        if (Visible)
            Rebuild();
    }

    /// <summary>
    /// Rebuilds on show so the grid reflects changes made while hidden.
    /// </summary>
    public void Toggle()
    {
        Visible = !Visible;
        if (Visible)
        {
            Rebuild();
            Vector2 tela = UiTheme.ViewSize(this);
            // The window is placed horizontally centred at y 90 whenever its position is exactly
            // the origin, which is the case the first time it opens.
            if (Position == Vector2.Zero)
                Position = new Vector2((tela.X - Size.X) / 2f, 90f);
            EstiloV3.Pulinho(this, 0f, 1f);
        }
    }

    // Habilidades conhecidas que nao estao em nenhuma arvore das abas.
    private List<int> OutrasHabilidades()
    {
        var naArvore = new HashSet<int>();
        foreach (int job in _abas)
        {
            foreach (int id in TreeOf(job).Values)
                naArvore.Add(id);
        }
        return SkillBook.Skills.Keys.Where(id => !naArvore.Contains(id)).OrderBy(id => id).ToList();
    }

    /// <summary>
    /// Replaces every cell for the selected tab and resizes the window to the row count.
    /// </summary>
    public void Rebuild()
    {
        if (_grid == null)
            return;
        foreach (Node filho in _grid.GetChildren())
            filho.QueueFree();
        List<int> outras = OutrasHabilidades();
        int abas = _abas.Count + (outras.Count > 0 ? 1 : 0);
        // Keeps _tab valid when the extra tab disappears or the tab list shrinks.
        _tab = Math.Clamp(_tab, 0, Math.Max(0, abas - 1));
        Dictionary<int, int> arvore;
        if (_tab < _abas.Count)
        {
            arvore = TreeOf(_abas[_tab]);
        }
        else
        {
            // The extra tab lays its skills out in sorted order at positions 0, 1, 2 and so on.
            arvore = new Dictionary<int, int>();
            for (int i = 0; i < outras.Count; i++)
                arvore[i] = outras[i];
        }
        int ultima = arvore.Count > 0 ? arvore.Keys.Max() : 0;
        // For example, a highest position of 30 gives 30 / 7 + 1 = 5 rows, 35 cells; a tab with
        // fewer cells still gets 4 rows.
        _rows = Math.Max(4, ultima / 7 + 1);
        for (int pos = 0; pos < _rows * 7; pos++)
        {
            // Empty positions get id 0, which makes a slot that draws nothing and ignores the
            // mouse.
            arvore.TryGetValue(pos, out int id);
            _grid.AddChild(new SkillSlot(id));
        }
        // With 5 rows the height is 114 + 340 + 6 + 40 + 5 = 505.
        Size = new Vector2(500f, GridTop + _rows * CellSize + 6f + FooterH + 5f);
        QueueRedraw();
    }

    /// <summary>
    /// Sum of effective levels, learned plus reserved, of the tab's skills; the tab badge shows it.
    /// </summary>
    private int GastosNaAba(int i)
    {
        if (i >= _abas.Count)
            return OutrasHabilidades().Sum(Efetivo);
        return TreeOf(_abas[i]).Values.Sum(Efetivo);
    }

    private static Texture2D IconeDaClasse(int job)
    {
        return ResourceCache.GetTexture($"{LoginScreen.UiDir}renewalparty\\icon_jobs_{job}.bmp", false);
    }

    private string TabName(int i)
    {
        if (i >= _abas.Count)
            return "Outras";
        return JobNames.Get(_fundidas.TryGetValue(_abas[i], out int avancada) ? avancada : _abas[i]);
    }

    /// <summary>
    /// Tabs are laid left to right from Pad with a 4 px gap; each x adds the widths of all earlier
    /// tabs.
    /// </summary>
    private Rect2 TabRect(int i)
    {
        float x = Pad;
        for (int k = 0; k < i; k++)
            x += TabWidth(k) + 4f;
        return new Rect2(x, 86f, TabWidth(i), TabH);
    }

    /// <summary>
    /// Label width plus fixed room, including 30 px for the points badge; TabWidthSemPontos below
    /// keeps only 6 px of that.
    /// </summary>
    private float TabWidthLivre(int i)
    {
        return EstiloV3.F(800, false).GetStringSize(TabName(i), HorizontalAlignment.Left, -1f, 12).X + 22f + 30f + 16f;
    }

    private float TabWidthSemPontos(int i)
    {
        return EstiloV3.F(800, false).GetStringSize(TabName(i), HorizontalAlignment.Left, -1f, 12).X + 22f + 6f + 16f;
    }

    // Com espaco, a aba mostra os pontos gastos; sem espaco, perde o selo e, se ainda faltar, encolhe.
    private float TabWidth(int i)
    {
        int abas = _abas.Count + (OutrasHabilidades().Count > 0 ? 1 : 0);
        float total = 0f;
        for (int k = 0; k < abas; k++)
            total += TabWidthLivre(k) + 4f;
        float livre = Size.X - 24f;
        float largura = TabWidthLivre(i);
        if (total <= livre || total <= 0f)
            return largura;
        float semPontos = 0f;
        for (int k = 0; k < abas; k++)
            semPontos += TabWidthSemPontos(k) + 4f;
        float estreita = TabWidthSemPontos(i);
        if (semPontos <= livre)
            return estreita;
        return estreita * (livre / semPontos);
    }

    private static int TotalReservado
    {
        get
        {
            int total = 0;
            foreach (int n in _reserva.Values)
                total += n;
            return total;
        }
    }

    /// <summary>
    /// Server points minus reserved points, never below zero; every reserve check uses this.
    /// </summary>
    private static int PontosLivres => Math.Max(0, SkillBook.Points - TotalReservado);

    /// <summary>
    /// Both buttons are anchored to the bottom-right corner, Cancelar 6 px left of Aplicar, so they
    /// follow the window height Rebuild sets.
    /// </summary>
    private Rect2 AplicarRect => new Rect2(Size.X - Pad - 110f, Size.Y - FooterH + 2f, 110f, 28f);

    private Rect2 CancelarRect => new Rect2(Size.X - Pad - 110f - 6f - 90f, Size.Y - FooterH + 2f, 90f, 28f);

    // Manda a reserva ao servidor um ponto por vez, aba a aba e requisitos antes; depois confere o que subiu.
    private static void Aplicar()
    {
        var esperado = new Dictionary<int, int>();
        foreach (var (id, n) in _reserva
                     .OrderBy(kv => Math.Max(0, _instance?.AbaDa(kv.Key) ?? 0))
                     .ThenBy(kv => Profundidade(kv.Key, 0)))
        {
            // Expected level is the learned level before sending plus the reserved points.
            esperado[id] = (SkillBook.Skills.TryGetValue(id, out Skill skill) ? skill.Level : 0) + n;
            for (int i = 0; i < n; i++)
                SkillBook.UpgradeSkill?.Invoke(id);
        }
        // Cleared at once, so the window goes back to showing server levels while the requests are
        // pending.
        _reserva.Clear();
        if (_instance == null)
            return;
        // After 2.5 s any skill still below its expected level is named in a warning; names that
        // are not found appear as empty strings.
        _instance.GetTree().CreateTimer(2.5).Timeout += () =>
        {
            List<string> falhas = esperado
                .Where(kv => (SkillBook.Skills.TryGetValue(kv.Key, out Skill skill) ? skill.Level : 0) < kv.Value)
                .Select(kv => Lang.T(SkillDb.Name(kv.Key, null) ?? ""))
                .ToList();
            if (falhas.Count > 0)
                _instance?.Avisar(Lang.F("O servidor nao aceitou subir: {0}.", string.Join(", ", falhas)));
        };
    }

    /// <summary>
    /// Shows the warning for six seconds, with time taken in seconds from GetTicksMsec, and copies
    /// it to the chat as a system line.
    /// </summary>
    private void Avisar(string texto)
    {
        _aviso = texto;
        _avisoAte = Time.GetTicksMsec() / 1000d + 6d;
        Hud.Instance?.AddChat(texto, new Color(1f, 0.6f, 0.5f), ChatKind.System);
        QueueRedraw();
    }

    /// <summary>
    /// Index of the first tab whose tree holds the skill, or -1.
    /// </summary>
    private int AbaDa(int id)
    {
        for (int i = 0; i < _abas.Count; i++)
        {
            if (TreeOf(_abas[i]).ContainsValue(id))
                return i;
        }
        return -1;
    }

    // Aba presa: o servidor nao mandou nenhuma habilidade dela, mas alguma ja tem os requisitos cumpridos.
    private bool AbaPresa(int i)
    {
        if (i <= 0 || i >= _abas.Count)
            return false;
        bool presa = false;
        foreach (int id in TreeOf(_abas[i]).Values)
        {
            if (SkillDb.DeMissao(id))
                continue;
            if (SkillBook.Skills.ContainsKey(id))
                return false;
            if (SkillDb.PreRequisitos(id, _classe).All(r => (SkillBook.Skills.TryGetValue(r.Item1, out Skill skill) ? skill.Level : 0) >= r.Item2))
                presa = true;
        }
        return presa;
    }

    /// <summary>
    /// Status text written by the tree dump.
    /// </summary>
    private string Liberacao(int i)
    {
        if (!AbaPresa(i))
            return "liberada";
        return "presa pelo servidor (pontos da classe anterior)";
    }

    /// <summary>
    /// Returns null when the skill's tab is not blocked, including skills in no tab (-1), or when
    /// the reserve already holds points in an earlier tab, since Aplicar sends earlier tabs first;
    /// otherwise it returns a message naming the previous tab.
    /// </summary>
    private string BloqueioDoServidor(int id)
    {
        int aba = AbaDa(id);
        if (!AbaPresa(aba))
            return null;
        if (_reserva.Keys.Any(k =>
            {
                int outra = AbaDa(k);
                return outra >= 0 && outra < aba;
            }))
            return null;
        return Lang.F("Gaste antes os pontos que sobraram de {0}: o servidor so libera as habilidades de {1} depois.", TabName(aba - 1), TabName(aba));
    }

    /// <summary>
    /// Handles a click on a slot's plus and returns true when at least one point was reserved; each
    /// refusal shows its own warning.
    /// </summary>
    private bool ClicarNoMais(int id)
    {
        int max = SkillDb.MaxLevel(id);
        if (max <= 0 || SkillDb.DeMissao(id))
        {
            Avisar(Lang.T("Esta habilidade nao sobe com pontos."));
            return false;
        }
        if (Efetivo(id) >= max)
        {
            Avisar(Lang.T("Esta habilidade ja esta no nivel maximo."));
            return false;
        }
        if (PontosLivres <= 0)
        {
            Avisar(Lang.T("Voce nao tem pontos de habilidade livres."));
            return false;
        }
        string bloqueio = BloqueioDoServidor(id);
        if (bloqueio != null)
        {
            Avisar(bloqueio);
            return false;
        }
        // Directly reservable skills take one point with no plan.
        if (Reservavel(id))
        {
            _reserva[id] = _reserva.GetValueOrDefault(id) + 1;
            return true;
        }
        Dictionary<int, int> plano = Plano(id, out int custo);
        if (plano == null)
        {
            Avisar(Lang.T("Um dos requisitos desta habilidade nao pode ser subido com pontos."));
            return false;
        }
        // Partial fill: with 3 free points and a plan of A:2, B:2 (cost 5), A gets 2 and B gets 1,
        // leaving the target itself unreserved. The loop stops at the first requirement it cannot
        // fully cover.
        if (custo > PontosLivres)
        {
            int sobra = PontosLivres;
            int colocados = 0;
            foreach (var (req, falta) in plano)
            {
                int n = Math.Min(falta, sobra);
                if (n <= 0)
                    break;
                _reserva[req] = _reserva.GetValueOrDefault(req) + n;
                sobra -= n;
                colocados += n;
                if (n < falta)
                    break;
            }
            // PontosLivres has already dropped by the points placed, so adding colocados back
            // gives the count available before the click.
            Avisar(Lang.F("Faltam pontos: com os requisitos precisa de {0} e voce tem {1}. Coloquei {2} nos requisitos.", custo, PontosLivres + colocados, colocados));
            return colocados > 0;
        }
        // Everything fits: all missing requirement levels plus one point for the skill itself.
        foreach (var (req, falta) in plano)
            _reserva[req] = _reserva.GetValueOrDefault(req) + falta;
        _reserva[id] = _reserva.GetValueOrDefault(id) + 1;
        return true;
    }

    public static int Classe => _classe;

    // Nivel contando o que esta reservado.
    private static int Efetivo(int id)
    {
        return (SkillBook.Skills.TryGetValue(id, out Skill skill) ? skill.Level : 0) + _reserva.GetValueOrDefault(id);
    }

    /// <summary>
    /// Length of the longest prerequisite chain: if A needs B and B needs C, C is 0, B is 1 and A
    /// is 2. Past 12 levels the recursion returns its depth, which bounds cyclic requirement data.
    /// </summary>
    private static int Profundidade(int id, int nivel)
    {
        if (nivel > 12)
            return nivel;
        int fundo = 0;
        foreach (var (req, _) in SkillDb.PreRequisitos(id, _classe))
            fundo = Math.Max(fundo, 1 + Profundidade(req, nivel + 1));
        return fundo;
    }

    /// <summary>
    /// Reservable at once when free points remain, the skill is below max and not a quest skill,
    /// and the server marks it upgradable or all its prerequisites are met by effective levels. A
    /// skill with no prerequisites that is not marked upgradable returns false and goes through
    /// Plano, whose empty plan costs 1.
    /// </summary>
    private static bool Reservavel(int id)
    {
        int max = SkillDb.MaxLevel(id);
        if (PontosLivres <= 0 || max <= 0 || Efetivo(id) >= max || SkillDb.DeMissao(id))
            return false;
        if (SkillBook.Skills.TryGetValue(id, out Skill skill) && skill.Upgradable)
            return true;
        List<(int, int)> reqs = SkillDb.PreRequisitos(id, _classe);
        if (reqs.Count > 0)
            return reqs.All(r => Efetivo(r.Item1) >= r.Item2);
        return false;
    }

    /// <summary>
    /// The plan only when it exists and its cost fits in the free points; the tree dump reports it.
    /// </summary>
    private static Dictionary<int, int> PlanoSeCabe(int id)
    {
        Dictionary<int, int> plano = Plano(id, out int custo);
        if (plano == null || custo > PontosLivres)
            return null;
        return plano;
    }

    // Pontos que faltam em cada requisito (recursivo) para subir a habilidade; custo inclui o ponto dela.
    private static Dictionary<int, int> Plano(int id, out int custo)
    {
        custo = 0;
        int max = SkillDb.MaxLevel(id);
        if (max <= 0 || Efetivo(id) >= max || SkillDb.DeMissao(id))
            return null;
        var plano = new Dictionary<int, int>();
        foreach (var (req, nivel) in SkillDb.PreRequisitos(id, _classe))
        {
            if (!Somar(req, nivel, 0))
                return null;
        }
        custo = 1;
        foreach (int n in plano.Values)
            custo += n;
        return plano;

        // Adds to the plan the levels a requirement still lacks after its own sub-requirements.
        // The current level counts what the plan already adds, so two skills that both need B at
        // 3, with B at 1, add 2 points to B only once.
        bool Somar(int req, int nivel, int fundo)
        {
            if (fundo > 12)
                return false;
            int tem = Efetivo(req) + plano.GetValueOrDefault(req);
            if (tem >= nivel)
                return true;
            int maxReq = SkillDb.MaxLevel(req);
            // A requirement above its own max level, with no max, or that is a quest skill cannot
            // be reached with points, which fails the whole plan.
            if (maxReq <= 0 || nivel > maxReq || SkillDb.DeMissao(req))
                return false;
            foreach (var (sub, subNivel) in SkillDb.PreRequisitos(req, _classe))
            {
                if (!Somar(sub, subNivel, fundo + 1))
                    return false;
            }
            plano[req] = plano.GetValueOrDefault(req) + (nivel - tem);
            return true;
        }
    }

    /// <summary>
    /// Active plus: no server block, and either directly reservable or a plan exists while any
    /// point is free; the plan's cost is not checked here, so ClicarNoMais may fill it only partly.
    /// </summary>
    private static bool PodeSubir(int id)
    {
        return _instance?.BloqueioDoServidor(id) == null && (Reservavel(id) || PontosLivres > 0 && Plano(id, out _) != null);
    }

    /// <summary>
    /// Whether the plus is drawn at all. It checks server points, not free points, so with every
    /// point reserved it is still shown, drawn grey only on hover.
    /// </summary>
    private static bool MostraMais(int id)
    {
        return SkillBook.Points > 0 && SkillDb.MaxLevel(id) > 0 && !SkillDb.DeMissao(id) && Efetivo(id) < SkillDb.MaxLevel(id);
    }

    /// <summary>
    /// Left presses are handled in order: close button, Aplicar, Cancelar, tabs, then the title
    /// bar, which starts a drag.
    /// </summary>
    public override void _GuiInput(InputEvent e)
    {
        if (e is InputEventMouseButton botao && botao.ButtonIndex == MouseButton.Left)
        {
            if (botao.Pressed)
            {
                if (EstiloV3.NoX(botao.Position, Size))
                {
                    // Closing throws away the reserve without sending it.
                    _reserva.Clear();
                    Visible = false;
                    AcceptEvent();
                    return;
                }
                // Aplicar and Cancelar react only while the reserve has points, the same condition
                // under which _Draw shows them.
                if (_reserva.Count > 0 && AplicarRect.HasPoint(botao.Position))
                {
                    Aplicar();
                    AcceptEvent();
                    return;
                }
                if (_reserva.Count > 0 && CancelarRect.HasPoint(botao.Position))
                {
                    _reserva.Clear();
                    AcceptEvent();
                    return;
                }
                int abas = _abas.Count + (OutrasHabilidades().Count > 0 ? 1 : 0);
                for (int i = 0; i < abas; i++)
                {
                    if (TabRect(i).HasPoint(botao.Position))
                    {
                        _tab = i;
                        Rebuild();
                        AcceptEvent();
                        return;
                    }
                }
                if (botao.Position.Y < TitleH)
                {
                    _dragging = true;
                    // The offset is the press point in local coordinates; each motion then moves
                    // the window by how far the pointer drifted from it.
                    _dragOffset = botao.Position;
                }
            }
            else
            {
                _dragging = false;
            }
            // Every left press or release is accepted so clicks on the window do not reach
            // controls behind it.
            AcceptEvent();
        }
        else if (e is InputEventMouseMotion sobre && EstiloV3.NoX(sobre.Position, Size) != _sobreX)
        {
            _sobreX = !_sobreX;
            MouseDefaultCursorShape = _sobreX ? CursorShape.PointingHand : CursorShape.Arrow;
        }

        if (e is InputEventMouseMotion movimento && _dragging)
        {
            // The drag ends as soon as motion arrives without the left button, which covers a
            // release outside the window.
            _dragging = (movimento.ButtonMask & MouseButtonMask.Left) != 0;
            if (_dragging)
            {
                Vector2 tela = UiTheme.ViewSize(this);
                // Keeps the window inside the view; Max(Vector2.Zero) pins it to the origin when
                // it is larger than the view.
                Position = (Position + movimento.Position - _dragOffset).Clamp(Vector2.Zero, (tela - Size).Max(Vector2.Zero));
                AcceptEvent();
            }
        }
    }

    /// <summary>
    /// Draws frame, header, free points, tabs, grid frame and footer; the grid cells draw
    /// themselves.
    /// </summary>
    public override void _Draw()
    {
        Color nada = new Color(0f, 0f, 0f, 0f);
        EstiloV3.DesenharMoldura(this, Size);
        EstiloV3.DesenharTitulo(this, Size, Lang.T("Habilidades"), _sobreX);
        // A reserve larger than the server's points, for example after the server reports fewer
        // points, is dropped as a whole.
        if (TotalReservado > SkillBook.Points)
            _reserva.Clear();

        var cabecalho = new Rect2(8f, 36f, Size.X - 24f + 8f, 42f);
        DrawStyleBox(EstiloV3.Caixa(EstiloV3.C("dbe6f6"), nada, 0, 5), new Rect2(cabecalho.Position + new Vector2(0f, 2f), cabecalho.Size));
        DrawStyleBox(EstiloV3.Caixa(EstiloV3.C("ffffff"), EstiloV3.C("d3deef"), 1, 5), cabecalho);
        var emblema = new Rect2(cabecalho.Position.X + 8f, cabecalho.Position.Y + (cabecalho.Size.Y - 34f) / 2f, 34f, 34f);
        for (int y = 3; y >= 1; y--)
            DrawStyleBox(EstiloV3.Caixa(new Color(EstiloV3.Azul, 0.08f), nada, 0, 6 + y), emblema.Grow(y * 1.5f));
        Vector2[] cantos = EstiloV3.Cantos(emblema, 5f);
        DrawPolygon(cantos, EstiloV3.Degrade(cantos, emblema, EstiloV3.C("f7faff"), EstiloV3.C("e3ebf7")));
        DrawStyleBox(EstiloV3.Caixa(nada, EstiloV3.C("b9c9e6"), 1, 5), emblema);
        Texture2D icone = IconeDaClasse(_job);
        if (icone != null)
            DrawTextureRect(icone, new Rect2(emblema.GetCenter() - new Vector2(14f, 14f), new Vector2(28f, 28f)), false);
        float tx = emblema.End.X + 10f;
        DrawString(EstiloV3.F(900, false), new Vector2(tx, cabecalho.Position.Y + 19f), JobNames.Get(_job), HorizontalAlignment.Left, -1f, 14, EstiloV3.Marinho);
        int nivelClasse = Hud.Instance?.JobLevel ?? 0;
        if (nivelClasse > 0)
            DrawString(EstiloV3.F(800, false), new Vector2(tx, cabecalho.Position.Y + 34f), Lang.F("Nivel de classe {0}", nivelClasse), HorizontalAlignment.Left, -1f, 11, EstiloV3.Apagado);

        int livres = PontosLivres;
        // A change in free points after the first draw restarts the bump.
        if (livres != _pontosMostrados)
        {
            if (_pontosMostrados >= 0)
                _pulo = 0f;
            _pontosMostrados = livres;
        }
        DrawString(EstiloV3.F(800, false), new Vector2(0f, cabecalho.Position.Y + 14f), Lang.T("Pontos livres"), HorizontalAlignment.Right, cabecalho.End.X - 10f, 10, EstiloV3.Apagado);
        // The scale follows a sine over the first 0.4 of progress: 1.35 at 0.2, back to 1 at 0.4,
        // and 1 until progress reaches 1. At 2.2 per second the bump lasts about 0.18 s.
        float escala = _pulo < 1f ? 1f + 0.35f * Mathf.Sin(Mathf.Min(1f, _pulo / 0.4f) * MathF.PI) : 1f;
        float largura = EstiloV3.F(900, false).GetStringSize(livres.ToString(), HorizontalAlignment.Left, -1f, 22).X;
        var centro = new Vector2(cabecalho.End.X - 10f - largura / 2f, cabecalho.Position.Y + 28f);
        // The transform moves the origin to the number's centre so it grows in place; it is reset
        // right after.
        DrawSetTransform(centro, 0f, new Vector2(escala, escala));
        DrawString(EstiloV3.F(900, false), new Vector2(-largura / 2f, 8f), livres.ToString(), HorizontalAlignment.Left, -1f, 22, livres > 0 ? EstiloV3.Azul : EstiloV3.Apagado);
        DrawSetTransform(Vector2.Zero, 0f, Vector2.One);

        int abas = _abas.Count + (OutrasHabilidades().Count > 0 ? 1 : 0);
        for (int i = 0; i < abas; i++)
        {
            Rect2 aba = TabRect(i);
            bool ativa = i == _tab;
            var caixa = new StyleBoxFlat
            {
                BgColor = ativa ? EstiloV3.Azul : EstiloV3.C("eef3fa"),
                BorderColor = ativa ? EstiloV3.C("2f5fb8") : EstiloV3.C("c6d6ee"),
                AntiAliasing = true,
                CornerRadiusTopLeft = 5,
                CornerRadiusTopRight = 5
            };
            caixa.SetBorderWidthAll(1);
            caixa.BorderWidthBottom = 0;
            if (ativa)
            {
                caixa.ShadowColor = new Color(EstiloV3.Azul, 0.3f);
                caixa.ShadowSize = 2;
            }
            // The tab is extended 2 px down with no bottom border so it overlaps the grid frame's
            // top edge.
            DrawStyleBox(caixa, new Rect2(aba.Position, aba.Size + new Vector2(0f, 2f)));
            float x = aba.Position.X + 8f;
            if (i < _abas.Count)
            {
                Texture2D iconeAba = IconeDaClasse(_fundidas.TryGetValue(_abas[i], out int avancada) ? avancada : _abas[i]);
                if (iconeAba != null)
                {
                    DrawTextureRect(iconeAba, new Rect2(x, aba.Position.Y + 5f, 16f, 16f), false);
                    x += 20f;
                }
            }
            Color cor = ativa ? Colors.White : EstiloV3.C("4a5a7c");
            // The badge with spent points appears only when the tab got its full width, within 2
            // px; the label width leaves room for it.
            bool cabeSelo = aba.Size.X >= TabWidthLivre(i) - 2f;
            DrawString(EstiloV3.F(800, false), new Vector2(x, aba.Position.Y + 17f), TabName(i), HorizontalAlignment.Left, aba.End.X - x - (cabeSelo ? 30 : 4), 12, cor);
            if (cabeSelo)
            {
                string gastos = GastosNaAba(i).ToString();
                float w = EstiloV3.F(900, false).GetStringSize(gastos, HorizontalAlignment.Left, -1f, 9).X + 10f;
                var selo = new Rect2(aba.End.X - w - 6f, aba.Position.Y + 7f, w, 13f);
                DrawStyleBox(EstiloV3.Caixa(ativa ? new Color(1f, 1f, 1f, 0.25f) : new Color(0f, 0f, 0f, 0.08f), nada, 0, 6), selo);
                DrawString(EstiloV3.F(900, false), new Vector2(selo.Position.X, selo.End.Y - 3f), gastos, HorizontalAlignment.Center, selo.Size.X, 9, cor);
            }
        }

        // The frame's top-left corner is square so the first tab sits flush on it.
        var grade = new Rect2(Pad, GridTop, 476f, _rows * CellSize);
        var moldura = new StyleBoxFlat
        {
            BgColor = EstiloV3.C("f7faff"),
            BorderColor = EstiloV3.Linha,
            AntiAliasing = true,
            CornerRadiusTopRight = 4,
            CornerRadiusBottomLeft = 4,
            CornerRadiusBottomRight = 4
        };
        moldura.SetBorderWidthAll(1);
        DrawStyleBox(moldura, grade.Grow(3f));

        var rodape = new Rect2(5f, Size.Y - FooterH - 5f, Size.X - 10f, FooterH);
        DrawRect(rodape, EstiloV3.C("f5f8fc"));
        DrawRect(new Rect2(rodape.Position, new Vector2(rodape.Size.X, 1f)), EstiloV3.Linha);
        bool avisando = _aviso != null && Time.GetTicksMsec() / 1000d < _avisoAte;
        if (avisando)
        {
            // While Aplicar and Cancelar are shown, the warning wraps at up to two lines to the
            // left of Cancelar.
            float larguraAviso = (_reserva.Count > 0 ? CancelarRect.Position.X - 8f : Size.X - Pad) - Pad;
            DrawMultilineString(EstiloV3.F(800, false), new Vector2(Pad, Size.Y - FooterH + 9f), _aviso, HorizontalAlignment.Left, larguraAviso, 10, 2, EstiloV3.C("c0412b"));
        }
        if (_reserva.Count > 0)
        {
            Rect2 aplicar = AplicarRect;
            Vector2[] cantosAplicar = EstiloV3.Cantos(aplicar, 5f);
            DrawStyleBox(EstiloV3.Caixa(new Color(EstiloV3.Azul, 0.35f), nada, 0, 7), aplicar.Grow(2f));
            DrawPolygon(cantosAplicar, EstiloV3.Degrade(cantosAplicar, aplicar, EstiloV3.C("4a78c9"), EstiloV3.C("2f5fb8")));
            DrawStyleBox(EstiloV3.Caixa(nada, EstiloV3.C("2f5fb8"), 1, 5), aplicar);
            DrawString(EstiloV3.F(900, false), new Vector2(aplicar.Position.X, aplicar.Position.Y + 19f), Lang.F("Aplicar ({0})", TotalReservado), HorizontalAlignment.Center, aplicar.Size.X, 12, Colors.White);
            Rect2 cancelar = CancelarRect;
            DrawStyleBox(EstiloV3.Caixa(EstiloV3.C("eef3fa"), EstiloV3.C("c6d6ee"), 1, 5), cancelar);
            DrawString(EstiloV3.F(800, false), new Vector2(cancelar.Position.X, cancelar.Position.Y + 19f), Lang.T("Cancelar"), HorizontalAlignment.Center, cancelar.Size.X, 12, EstiloV3.C("5c77b5"));
            // With a reserve the footer hint is skipped.
            return;
        }
        if (!avisando)
            DrawString(EstiloV3.F(700, false), new Vector2(Pad, Size.Y - 20f - 1f), Lang.T("Duplo clique usa  ·  arraste para a barra  ·  botao direito: descricao"), HorizontalAlignment.Left, Size.X - 24f, 10, EstiloV3.Apagado);
    }

    public override void _Notification(int what)
    {
        if (what == NotificationMouseExit)
            _sobreX = false;
    }

    /// <summary>
    /// While the bump runs it redraws every frame; otherwise every 0.2 s, which shows reserve and
    /// server changes without explicit calls.
    /// </summary>
    public override void _Process(double delta)
    {
        if (!Visible)
            return;
        bool pulando = _pulo < 1f;
        if (_pulo < 1f)
            _pulo = Mathf.Min(1f, _pulo + (float)delta * 2.2f);
        if (pulando || (_redesenho -= delta) <= 0d)
        {
            _redesenho = 0.2;
            QueueRedraw();
        }
    }

    /// <summary>
    /// Public form of Colorize for callers outside the window.
    /// </summary>
    public static string ToBbcode(string linha)
    {
        return Colorize(linha);
    }

    /// <summary>
    /// Builds a panel whose first description line is a bold blue title. The current level line
    /// appears only for a learned level above 0. Each requirement is green with a check when its
    /// effective level, reserve included, reaches it, and red otherwise. Names are escaped with
    /// [lb] so they cannot open BBCode tags.
    /// </summary>
    public static Control MakeSkillTooltip(int id)
    {
        var painel = new PanelContainer();
        StyleBoxFlat fundo = UiTheme.TooltipBox();
        painel.AddThemeStyleboxOverride("panel", fundo);
        var rotulo = new RichTextLabel
        {
            BbcodeEnabled = true,
            FitContent = true,
            AutowrapMode = TextServer.AutowrapMode.Off,
            ScrollActive = false
        };
        rotulo.AddThemeFontOverride("normal_font", HudStyle.Font);
        rotulo.AddThemeFontOverride("bold_font", HudStyle.Bold);
        float escala = UiTheme.DicaGrande;
        rotulo.AddThemeFontSizeOverride("normal_font_size", Mathf.RoundToInt(12f * escala));
        // The bold size is overridden only when the tooltip scale is above 1.01.
        if (escala > 1.01f)
            rotulo.AddThemeFontSizeOverride("bold_font_size", Mathf.RoundToInt(12f * escala));
        rotulo.AddThemeColorOverride("default_color", UiTheme.Text);

        // Falls back to the skill name when there is no description.
        string[] linhas = (SkillDb.Description(id) ?? SkillDb.Name(id, null)).Split('\n');
        var texto = new StringBuilder();
        for (int i = 0; i < linhas.Length; i++)
        {
            string linha = Colorize(linhas[i]);
            if (i == 0)
                texto.Append("[b][color=#1f4fa8]").Append(linha).Append("[/color][/b]");
            else
                texto.Append(linha);
            texto.Append('\n');
        }
        if (SkillBook.Skills.TryGetValue(id, out Skill skill) && skill.Level > 0)
            texto.Append($"\n[color=#1f6fb8]Nivel atual: {skill.Level}   SP: {skill.Sp}   Alcance: {skill.Range}[/color]");
        List<(int, int)> reqs = SkillDb.PreRequisitos(id, _classe);
        if (reqs.Count > 0)
        {
            texto.Append("\n[color=#7a88a3]").Append(Lang.T("Requisitos:")).Append("[/color] ");
            texto.Append(string.Join(", ", reqs.Select(r =>
                (Efetivo(r.Item1) >= r.Item2 ? "[color=#2b9a4c]" : "[color=#d0563a]")
                + Lang.T(SkillDb.Name(r.Item1, null) ?? "").Replace("[", "[lb]")
                + " " + Lang.F("nv {0}", r.Item2)
                + (Efetivo(r.Item1) >= r.Item2 ? " ✔" : "")
                + "[/color]")));
        }
        rotulo.Text = UiTheme.Bb(texto.ToString().TrimEnd());
        // Width follows the content plus 10 px, capped at 420 px times the tooltip scale.
        rotulo.CustomMinimumSize = new Vector2(Mathf.Min(420f * escala, rotulo.GetContentWidth() + 10), 0f);
        painel.AddChild(rotulo);
        return painel;
    }

    /// <summary>
    /// Escapes "[" first so the text cannot open tags, then each ^RRGGBB closes any open colour and
    /// opens a new one, except ^000000, which only closes. For example "^ff0000Fire^000000 hit"
    /// becomes a colour tag around "Fire" followed by " hit", with the colour first passed through
    /// UiTheme.Legivel.
    /// </summary>
    private static string Colorize(string s)
    {
        s = s.Replace("[", "[lb]");
        var saida = new StringBuilder();
        int desde = 0;
        bool aberta = false;
        foreach (Match m in CorRegex.Matches(s))
        {
            saida.Append(s, desde, m.Index - desde);
            if (aberta)
                saida.Append("[/color]");
            Color cor = Color.FromHtml(m.Groups[1].Value);
            aberta = m.Groups[1].Value != "000000";
            if (aberta)
            {
                cor = UiTheme.Legivel(cor);
                saida.Append("[color=#").Append(cor.ToHtml(false)).Append(']');
            }
            desde = m.Index + m.Length;
        }
        saida.Append(s, desde, s.Length - desde);
        if (aberta)
            saida.Append("[/color]");
        return saida.ToString();
    }

    // So fora do jogo exportado, com --testarvore[=id|=classes]: despeja a arvore no log e, com um id,
    // simula o clique no + e o Aplicar.
    private void TesteDaArvore()
    {
        if (_teste == null || _testeFeito)
            return;
        _testeFeito = true;
        GetTree().CreateTimer(9d).Timeout += () =>
        {
            Log.Info($"[arvore] classe {_classe}, pontos {SkillBook.Points}, habilidades conhecidas {SkillBook.Skills.Count}");
            for (int i = 0; i < _abas.Count; i++)
            {
                Log.Info($"[arvore] aba {TabName(i)} ({_abas[i]}), {Liberacao(i)}");
                foreach (int id in TreeOf(_abas[i]).Values.OrderBy(x => x))
                {
                    List<(int, int)> reqs = SkillDb.PreRequisitos(id, _classe);
                    string estado = SkillBook.Skills.TryGetValue(id, out Skill skill)
                        ? $"nv {skill.Level}{(skill.Upgradable ? " sobe" : "")}"
                        : "fora da lista do servidor";
                    Dictionary<int, int> plano = PlanoSeCabe(id);
                    Log.Info($"[arvore]   {id} {SkillDb.AegisName(id, null)} max {SkillDb.MaxLevel(id)}: {estado}; requisitos [{string.Join(", ", reqs.Select(r => r.Item1 + ":" + r.Item2))}]"
                        + $"; reservavel {Reservavel(id)}; plano {(plano == null ? "nao" : "+" + string.Join(" +", plano.Select(kv => kv.Key + "x" + kv.Value)))}; bloqueio {BloqueioDoServidor(id) ?? "-"}");
                }
            }
            // Class mode logs every skill of jobs 0 to 29 and 4001 to 4340 that have a tree, then
            // restores _classe and stops before the click simulation.
            if (_teste == "testarvore=classes")
            {
                int classe = _classe;
                foreach (int job in Enumerable.Range(0, 30).Concat(Enumerable.Range(4001, 340)))
                {
                    List<int> ids = SkillDb.JobChain(job).SelectMany(j => SkillDb.Tree(j).Values).Distinct().ToList();
                    if (SkillDb.Tree(job).Count == 0)
                        continue;
                    _classe = job;
                    foreach (int id in ids.OrderBy(x => x))
                        Log.Info($"[arvore-classe] {job} {SkillDb.AegisName(id, null)} max {SkillDb.MaxLevel(id)} req {string.Join(",", SkillDb.PreRequisitos(id, job).Select(r => SkillDb.AegisName(r.Item1, null) + ":" + r.Item2))}");
                }
                _classe = classe;
                return;
            }
            // With a numeric id it opens the window, selects the last tab that holds the skill,
            // clicks its plus, applies the reserve 2 s later and logs the levels 3 s after that.
            int alvo = _teste.Contains('=') ? int.Parse(_teste.Substring(_teste.IndexOf('=') + 1)) : 0;
            if (alvo <= 0)
                return;
            if (!Visible)
                Toggle();
            for (int i = 0; i < _abas.Count; i++)
            {
                if (TreeOf(_abas[i]).ContainsValue(alvo))
                {
                    _tab = i;
                    Rebuild();
                }
            }
            int antes = SkillBook.Points;
            bool reservou = ClicarNoMais(alvo);
            Log.Info($"[arvore] clique no + de {alvo}: {(reservou ? "reservou" : "nao reservou")} {string.Join(" ", _reserva.Select(kv => kv.Key + "x" + kv.Value))}; aviso: {_aviso ?? "-"}");
            GetTree().CreateTimer(2d).Timeout += () =>
            {
                if (_reserva.Count > 0)
                    Aplicar();
                GetTree().CreateTimer(3d).Timeout += () =>
                    Log.Info($"[arvore] depois do Aplicar: pontos {antes} -> {SkillBook.Points}; {alvo} nv {(SkillBook.Skills.TryGetValue(alvo, out Skill depois) ? depois.Level : 0)}");
            };
        };
    }

    private sealed partial class SkillSlot : Control
    {
        /// <summary>
        /// 0 marks an empty cell that draws nothing and takes no input.
        /// </summary>
        private readonly int _id;
        private bool _hover;
        private double _redesenho;
        /// <summary>
        /// Truncated names by skill id, shared by all slots; emptied after more than 4000 entries.
        /// </summary>
        private static readonly Dictionary<int, string> NomesCurtos = new Dictionary<int, string>();

        public SkillSlot()
        {
        }

        public SkillSlot(int id)
        {
            _id = id;
            CustomMinimumSize = new Vector2(CellSize, CellSize);
            MouseFilter = id != 0 ? MouseFilterEnum.Stop : MouseFilterEnum.Ignore;
            // A non-empty TooltipText is needed for Godot to show a tooltip and call
            // _MakeCustomTooltip.
            if (id != 0)
                TooltipText = " ";
        }

        private Skill Habilidade
        {
            get
            {
                if (!SkillBook.Skills.TryGetValue(_id, out Skill skill))
                    return null;
                return skill;
            }
        }

        /// <summary>
        /// Cached by id only, so the aegis name matters only on the first call. Characters are
        /// removed until name plus "..." fits in 62 px at size 9, keeping at least two.
        /// </summary>
        private static string NomeQueCabe(int id, string aegis)
        {
            if (NomesCurtos.TryGetValue(id, out string pronto))
                return pronto;
            string nome = Lang.T(SkillDb.Name(id, aegis) ?? "");
            float limite = 62f;
            if (EstiloV3.F(800, false).GetStringSize(nome, HorizontalAlignment.Left, -1f, 9).X > limite)
            {
                while (nome.Length > 2 && EstiloV3.F(800, false).GetStringSize(nome + "...", HorizontalAlignment.Left, -1f, 9).X > limite)
                    nome = nome.Substring(0, nome.Length - 1);
                nome = nome.TrimEnd() + "...";
            }
            if (NomesCurtos.Count > 4000)
                NomesCurtos.Clear();
            NomesCurtos[id] = nome;
            return nome;
        }

        /// <summary>
        /// Hit areas in cell coordinates: plus at top right, reserve minus over the top-left badge,
        /// and the use-level arrows on the left and right sides; none of them overlap.
        /// </summary>
        private Rect2 PlusRect => new Rect2(49f, 3f, 16f, 16f);

        private Rect2 MenosReservaRect => new Rect2(3f, 3f, 30f, 15f);

        private Rect2 MenosRect => new Rect2(2f, 14f, 14f, 18f);

        private Rect2 MaisRect => new Rect2(52f, 22f, 14f, 18f);

        public override void _Notification(int what)
        {
            if (what == NotificationMouseEnter)
            {
                _hover = true;
                return;
            }
            if (what == NotificationMouseExit)
                _hover = false;
        }

        /// <summary>
        /// Redraws every frame while hovered and every 0.25 s otherwise, so reserve and level
        /// changes show.
        /// </summary>
        public override void _Process(double delta)
        {
            if (!IsVisibleInTree())
                return;
            if (_hover || (_redesenho -= delta) <= 0d)
            {
                _redesenho = 0.25;
                QueueRedraw();
            }
        }

        /// <summary>
        /// Order: right click shows info; left click tries the plus, then removes one reserved
        /// point, then the use-level arrows, then a double-click use.
        /// </summary>
        public override void _GuiInput(InputEvent e)
        {
            if (_id == 0 || e is not InputEventMouseButton botao || !botao.Pressed)
                return;
            if (botao.ButtonIndex == MouseButton.Right)
            {
                ShowInfo?.Invoke(_id);
                AcceptEvent();
                return;
            }
            if (botao.ButtonIndex != MouseButton.Left)
                return;
            Skill habilidade = Habilidade;
            Vector2 onde = botao.Position;
            if (PlusRect.HasPoint(onde) && MostraMais(_id))
            {
                _instance?.ClicarNoMais(_id);
                AcceptEvent();
                return;
            }
            if (_reserva.GetValueOrDefault(_id) > 0 && MenosReservaRect.HasPoint(onde))
            {
                // The key is removed at zero so _reserva.Count matches whether the footer buttons
                // show.
                if (--_reserva[_id] <= 0)
                    _reserva.Remove(_id);
                AcceptEvent();
                return;
            }
            // Use-level arrows work only for learned active skills above level 1.
            if (habilidade != null && habilidade.Level > 1 && !habilidade.IsPassive
                && (MenosRect.HasPoint(onde) || MaisRect.HasPoint(onde)))
            {
                SkillBook.MudarNivelDeUso(_id, MaisRect.HasPoint(onde) ? 1 : -1);
                AcceptEvent();
                return;
            }
            if (botao.DoubleClick && habilidade != null && habilidade.Level > 0 && !habilidade.IsPassive)
            {
                // Uses the skill at the chosen use level, not necessarily the learned level.
                SkillBook.UseSkill?.Invoke(_id, SkillBook.NivelDeUso(_id));
                AcceptEvent();
            }
        }

        /// <summary>
        /// Only learned active skills can be dragged; returning default cancels the drag, and the
        /// dictionary carries type and id for the drop target.
        /// </summary>
        public override Variant _GetDragData(Vector2 atPosition)
        {
            Skill habilidade = Habilidade;
            if (habilidade == null || habilidade.Level <= 0 || habilidade.IsPassive)
                return default;
            Texture2D icone = SkillDb.Icon(_id, habilidade.Aegis);
            if (icone != null)
            {
                SetDragPreview(new TextureRect
                {
                    Texture = icone,
                    Size = new Vector2(32f, 32f),
                    ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
                    Modulate = new Color(1f, 1f, 1f, 0.8f)
                });
            }
            return new Godot.Collections.Dictionary
            {
                ["type"] = "skill",
                ["id"] = _id
            };
        }

        public override Control _MakeCustomTooltip(string forText)
        {
            return MakeSkillTooltip(_id);
        }

        public override void _Draw()
        {
            if (_id == 0)
                return;
            Color nada = new Color(0f, 0f, 0f, 0f);
            Skill habilidade = Habilidade;
            int nivel = habilidade != null ? habilidade.Level : 0;
            int max = SkillDb.MaxLevel(_id);
            int reservado = _reserva.GetValueOrDefault(_id);
            Texture2D icone = SkillDb.Icon(_id, habilidade?.Aegis);
            bool trancada = false;
            // The lock shows only when nothing is learned or reserved and some prerequisite is not
            // met by effective levels.
            if (nivel + reservado == 0)
            {
                List<(int, int)> reqs = SkillDb.PreRequisitos(_id, _classe);
                trancada = reqs != null && reqs.Count > 0 && !reqs.All(r => Efetivo(r.Item1) >= r.Item2);
            }
            bool completa = max > 0 && nivel >= max;
            float dy = _hover ? -1 : 0;
            if (_hover)
                DrawStyleBox(EstiloV3.Caixa(EstiloV3.C("f4f8fe"), EstiloV3.C("b9c9e6"), 1, 4), new Rect2(1f, 1f + dy, 66f, 66f));

            var caixa = new Rect2(17f, 4f + dy, 34f, 34f);
            if (completa)
            {
                for (int y = 3; y >= 1; y--)
                    DrawStyleBox(EstiloV3.Caixa(new Color(0.91f, 0.68f, 0.16f, 0.12f), nada, 0, 4 + y), caixa.Grow(y * 1.5f));
            }
            Vector2[] cantos = EstiloV3.Cantos(caixa, 4f);
            DrawPolygon(cantos, EstiloV3.Degrade(cantos, caixa, EstiloV3.C("f7faff"), EstiloV3.C("e3ebf7")));
            DrawStyleBox(EstiloV3.Caixa(nada, completa ? EstiloV3.C("f0c766") : _hover ? EstiloV3.C("8fb0e0") : EstiloV3.C("c6d6ee"), 1, 4), caixa);
            if (icone != null)
            {
                DrawTextureRect(icone, new Rect2(caixa.GetCenter() - new Vector2(12f, 12f), new Vector2(24f, 24f)), false,
                    trancada ? new Color(0.55f, 0.55f, 0.6f, 0.5f) : nivel > 0 ? Colors.White : new Color(1f, 1f, 1f, 0.65f));
            }
            if (trancada)
            {
                Vector2 cadeado = caixa.End - new Vector2(3f, 4f);
                DrawArc(cadeado + new Vector2(0f, -4f), 2.6f, MathF.PI, MathF.PI * 2f, 8, EstiloV3.C("7a88a3"), 1.4f, true);
                DrawStyleBox(EstiloV3.Caixa(EstiloV3.C("e0a23a"), EstiloV3.C("b47a0c"), 1, 1), new Rect2(cadeado + new Vector2(-4f, -3f), new Vector2(8f, 6f)));
            }

            // Level over max, or the use level in green when an active skill is set below its
            // learned level.
            string texto = max > 0 ? $"{nivel}/{max}" : nivel.ToString();
            Color cor = completa ? EstiloV3.C("c48a12") : nivel > 0 ? EstiloV3.Marinho : EstiloV3.Apagado;
            int nivelDeUso = habilidade != null ? SkillBook.NivelDeUso(_id) : 0;
            bool escolheNivel = habilidade != null && nivel > 1 && !habilidade.IsPassive;
            if (escolheNivel && nivelDeUso < nivel)
            {
                texto = Lang.F("Nv {0}", nivelDeUso);
                cor = EstiloV3.Verde;
            }
            DrawString(EstiloV3.F(900, false), new Vector2(0f, 49f + dy), texto, HorizontalAlignment.Center, CellSize, 10, cor);
            if (max > 0)
            {
                var barra = new Rect2(14f, 52f + dy, 40f, 3f);
                DrawRect(barra, EstiloV3.Linha);
                // Example: level 2, 1 reserved, max 5 gives blue over 16 px and green over the
                // next 8 px of the 40 px bar.
                float atual = Mathf.Clamp((float)nivel / max, 0f, 1f);
                float comReserva = Mathf.Clamp((float)(nivel + reservado) / max, 0f, 1f);
                if (comReserva > atual)
                    DrawRect(new Rect2(barra.Position.X + barra.Size.X * atual, barra.Position.Y, barra.Size.X * (comReserva - atual), barra.Size.Y), EstiloV3.Verde);
                if (atual > 0f)
                    DrawRect(new Rect2(barra.Position, new Vector2(barra.Size.X * atual, barra.Size.Y)), completa ? EstiloV3.C("e8ad2a") : EstiloV3.Azul);
            }
            DrawString(EstiloV3.F(800, false), new Vector2(0f, 64f + dy), NomeQueCabe(_id, habilidade?.Aegis), HorizontalAlignment.Center, CellSize, 9, nivel > 0 ? EstiloV3.Tinta : EstiloV3.Apagado);

            if (escolheNivel && _hover)
            {
                Vector2 menos = MenosRect.GetCenter();
                DrawColoredPolygon(new[] { menos + new Vector2(3f, -4f), menos + new Vector2(-3f, 0f), menos + new Vector2(3f, 4f) }, EstiloV3.Azul);
                Vector2 mais = MaisRect.GetCenter();
                DrawColoredPolygon(new[] { mais + new Vector2(-3f, -4f), mais + new Vector2(3f, 0f), mais + new Vector2(-3f, 4f) }, EstiloV3.Azul);
            }
            if (reservado > 0)
            {
                Rect2 selo = MenosReservaRect;
                DrawStyleBox(EstiloV3.Caixa(EstiloV3.Verde, nada, 0, 4), selo);
                DrawString(EstiloV3.F(900, false), new Vector2(selo.Position.X + 3f, selo.End.Y - 3.5f), "+" + reservado, HorizontalAlignment.Left, -1f, 10, Colors.White);
                DrawLine(new Vector2(selo.End.X - 9f, selo.GetCenter().Y), new Vector2(selo.End.X - 4f, selo.GetCenter().Y), Colors.White, 1.6f);
            }
            if (MostraMais(_id))
            {
                Rect2 plus = PlusRect;
                bool pode = PodeSubir(_id);
                // A plus that cannot rise is drawn grey only on hover; this is the last drawing
                // step, so returning skips nothing else.
                if (!pode && !_hover)
                    return;
                if (pode)
                    DrawStyleBox(EstiloV3.Caixa(new Color(EstiloV3.Azul, _hover ? 1f : 0.85f), EstiloV3.C("2f5fb8"), 1, 4), plus);
                else
                    DrawStyleBox(EstiloV3.Caixa(EstiloV3.C("aab4c4"), EstiloV3.C("8e99ad"), 1, 4), plus);
                Vector2 centro = plus.GetCenter();
                DrawLine(centro + new Vector2(-4f, 0f), centro + new Vector2(4f, 0f), Colors.White, 2f);
                DrawLine(centro + new Vector2(0f, -4f), centro + new Vector2(0f, 4f), Colors.White, 2f);
            }
        }
    }
}
