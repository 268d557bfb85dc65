/*
 * Shows the player's quests as a searchable list, filtered by tab, on the left and a detail pane
 * for the selected quest on the right, with buttons to toggle the quest, travel to its NPC and
 * track it. Refresh is the single path into the view, and it runs on quest changes, tab clicks,
 * search edits and selection. It rebuilds the list rows only when a signature string changes. It
 * rebuilds the detail through Montar only when the selection differs from what was last built, and
 * it always refreshes the progress bars through Atualizar. Clearing _sig or _montado is how
 * callers force a rebuild. _barras links each objective to the bar and label Montar created, so
 * progress can update without rebuilding.
 */
using System;
using System.Linq;
using Godot;
using EvneVik.Core;
using EvneVik.Game;
using EvneVik.Resources;

namespace EvneVik.UI;

/// <summary>
/// Janela de Missões: banner, lista de missões à esquerda (busca + aba Ativa/Espera/Inativa)
/// e o detalhe da selecionada à direita — descrição, monstros renderizados com o SpritePreview
/// e barra de progresso, recompensa, "Ir até o NPC" e "Acompanhar".
/// </summary>
public partial class QuestWindow : ThemedWindow
{
    /// <summary>
    /// Receives a "map x y" string from OnIrNpc; when it is null, Montar hides the NPC button.
    /// </summary>
    public static Action<string> Navegar;

    /// <summary>
    /// Used to format reward EXP with "N0", so 12345 becomes "12.345".
    /// </summary>
    private static readonly System.Globalization.CultureInfo PtBr = new("pt-BR");
    private static readonly Color Verde = new(0.18f, 0.62f, 0.25f);
    private static readonly Color Azul = new(0.16f, 0.42f, 0.78f);
    private static readonly Color Ciano = new(0.22f, 0.72f, 0.82f);

    private const float AlturaBanner = 62.371586f;
    private const float LarguraW = 820f, AlturaW = 622.3716f, X0 = 12f;
    private const float Lista = 280f, TopoLista = 74f;

    /// <summary>
    /// Top of the area under the banner: 62.371586 + 26 = 88.371586. The tabs sit 10 below it, the
    /// search field 42 below and the list 76 below.
    /// </summary>
    private static float TopoConteudo => AlturaBanner + 26f;
    /// <summary>
    /// Left edge of the detail pane: 12 + 280 + 12 = 304.
    /// </summary>
    private float DetX => X0 + Lista + 12f;

    /// <summary>
    /// Tab index as returned by AbaDe: 0 active, 1 waiting, 2 inactive.
    /// </summary>
    private int _tab;
    /// <summary>
    /// _sel is the selected quest id, with 0 meaning none. _montado is the id whose detail is
    /// currently built in _corpo; Refresh compares the two to decide whether Montar must run.
    /// </summary>
    private uint _sel, _montado;
    /// <summary>
    /// Signature of the last built list; setting it to null forces the rows to be rebuilt on the
    /// next Refresh.
    /// </summary>
    private string _sig;
    /// <summary>
    /// Search text already passed through Normalizar; empty means no filtering.
    /// </summary>
    private string _filtro = "";
    private VBoxContainer _list, _corpo;
    private ScrollContainer _rolagem;
    private Button _toggle, _irNpc, _acompanhar;
    private Texture2D _lesma;
    private LineEdit _busca;
    /// <summary>
    /// One entry per objective of the detail currently built, filled by Montar and read by
    /// Atualizar.
    /// </summary>
    private readonly System.Collections.Generic.List<(QuestObjective Obj, QuestBar Barra, Label Num)> _barras = new();

    public override void _Ready()
    {
        // All controls are created before subscribing and calling Refresh, because Refresh returns
        // early while _list is still null.
        base._Ready();
        Title = "Missoes";
        V3 = true;
        Size = new Vector2(LarguraW, AlturaW);

        // The banner is optional and is skipped when the image is missing.
        var banner = Imagens.Interface("missoes/banner");
        if (banner != null)
            AddChild(new TextureRect { Texture = banner, ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
                                       StretchMode = TextureRect.StretchModeEnum.Scale,
                                       Position = new Vector2(X0, 34f), Size = new Vector2(LarguraW - 2 * X0, AlturaBanner - 8f),
                                       TextureFilter = TextureFilterEnum.LinearWithMipmaps, MouseFilter = MouseFilterEnum.Ignore });

        _lesma = EvneVik.Resources.ResourceCache.GetTexture(LoginScreen.UiDir + @"renew_questui\bg_detail_quest.bmp");

        _busca = new LineEdit { Position = new Vector2(38f, TopoConteudo + 42f), Size = new Vector2(254f, 26f),
                                PlaceholderText = Lang.T("Buscar missao..."), ClearButtonEnabled = true };
        EstiloV3.Campo(_busca);
        _busca.TextChanged += OnBusca;
        AddChild(_busca);

        // List height is 622.3716 - 88.371586 - 88 = 446 pixels.
        var rolagemList = new ScrollContainer { Position = new Vector2(X0, TopoConteudo + 76f),
                                                Size = new Vector2(Lista, AlturaW - TopoConteudo - 88f),
                                                HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled };
        AddChild(rolagemList);
        _list = new VBoxContainer { CustomMinimumSize = new Vector2(Lista - 14f, 0) };
        _list.AddThemeConstantOverride("separation", 4);
        rolagemList.AddChild(_list);

        var x1 = DetX;
        // Detail pane starts at y ≈ 180.37 and is 820 - 304 - 12 = 504 wide and 622.37 - 88.37 -
        // 74 - 76 = 384 tall.
        _rolagem = new ScrollContainer { Position = new Vector2(x1, TopoConteudo + 10f + 74f + 8f),
                                         Size = new Vector2(LarguraW - x1 - X0, AlturaW - TopoConteudo - 74f - 76f),
                                         HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled };
        AddChild(_rolagem);
        _corpo = new VBoxContainer { CustomMinimumSize = new Vector2(LarguraW - x1 - X0 - 14f, 0) };
        _corpo.AddThemeConstantOverride("separation", 6);
        _rolagem.AddChild(_corpo);

        const float dh = 32f;
        // Buttons are laid out right to left along the bottom: toggle at x = 688, NPC at 688 - 8 -
        // 132 = 548, and track at 548 - 8 - 150 = 390.
        const float topoBotoes = AlturaW - 46f;
        _toggle = EstiloV3.BotaoV3(Lang.T("Desativar"), OnToggle, false);
        EstiloV3.Botao(_toggle, rosa: false);
        _toggle.Position = new Vector2(LarguraW - X0 - 120f, topoBotoes);
        _toggle.Size = new Vector2(120f, dh);
        AddChild(_toggle);
        _irNpc = EstiloV3.BotaoV3(Lang.T("Ir ate o NPC"), OnIrNpc, true);
        EstiloV3.Botao(_irNpc, rosa: true);
        _irNpc.Position = new Vector2(LarguraW - X0 - 120f - 8f - 132f, topoBotoes);
        _irNpc.Size = new Vector2(132f, dh);
        AddChild(_irNpc);
        _acompanhar = EstiloV3.BotaoV3(Lang.T("Acompanhar"), OnAcompanhar, false);
        EstiloV3.Botao(_acompanhar, rosa: false);
        _acompanhar.Position = new Vector2(LarguraW - X0 - 120f - 8f - 132f - 8f - 150f, topoBotoes);
        _acompanhar.Size = new Vector2(150f, dh);
        AddChild(_acompanhar);

        // Unsubscribed in _ExitTree so a freed window is not called back.
        Quests.Changed += Refresh;
        Refresh();
    }

    public override void _ExitTree() => Quests.Changed -= Refresh;

    public void Selecionar(uint id)
    {
        // Clearing both the signature and the built id rebuilds the list highlight and the detail.
        // Refresh may still replace this id with the first listed quest if it is not in the
        // current tab and filter.
        _sel = id;
        _sig = null;
        _montado = 0;
        Refresh();
    }

    public void Toggle()
    {
        if (Visible) Close();
        else
        {
            // On opening, both caches are cleared so the content is rebuilt before the window
            // becomes visible.
            _sig = null;
            _montado = 0;
            Refresh();
            Open();
            EstiloV3.Pulinho(this, 0f, 1f);
        }
    }

    /// <summary>
    /// Three tab hit areas 90.33 wide and spaced 93.33 apart from X0, so tab 1 starts at x ≈
    /// 105.33.
    /// </summary>
    private Rect2 TabRect(int i) => new Rect2(X0 + i * 93.333336f, TopoConteudo + 10f, 90.333336f, 26f);

    private static int AbaDe(QuestEntry q)
    {
        // An inactive quest always goes to tab 2. An active one goes to tab 1 if it is waiting,
        // otherwise to tab 0.
        if (!q.Active) return 2;
        return Espera(q) ? 1 : 0;
    }

    private static bool Espera(QuestEntry q)
    {
        if (!q.Active) return false;
        var t = Quests.Text(q.Id);
        // Waiting when the quest text marks it so, or when the quest has an end time but no
        // objectives.
        return t?.Espera == true || (q.EndTime > 0 && q.Objectives.Count == 0);
    }

    /// <summary>
    /// Lowercases, decomposes to FormD and drops non-spacing marks, so "Missão" matches "missao".
    /// Null becomes an empty string.
    /// </summary>
    private static string Normalizar(string s) => new string(
        (s ?? "").ToLowerInvariant().Normalize(System.Text.NormalizationForm.FormD)
        .Where(c => System.Globalization.CharUnicodeInfo.GetUnicodeCategory(c) != System.Globalization.UnicodeCategory.NonSpacingMark)
        .ToArray()).Trim();

    public override void _GuiInput(InputEvent e)
    {
        // A left press inside a tab switches to it, drops the signature and consumes the event;
        // any other input goes to the base window.
        if (e is InputEventMouseButton mb && mb.Pressed && mb.ButtonIndex == MouseButton.Left)
        {
            for (int i = 0; i < 3; i++)
                if (TabRect(i).HasPoint(mb.Position))
                {
                    _tab = i;
                    _sig = null;
                    Refresh();
                    AcceptEvent();
                    return;
                }
        }
        base._GuiInput(e);
    }

    private void OnBusca(string s)
    {
        _filtro = Normalizar(s);
        _sig = null;
        Refresh();
    }

    private void OnToggle()
    {
        // Only requests the change through the SetActive callback and does not alter q. The
        // buttons and tab change only on a later Refresh.
        if (Quests.List.TryGetValue(_sel, out var q))
            Quests.SetActive?.Invoke(q.Id, !q.Active);
    }

    private void OnIrNpc()
    {
        // Sends "NpcNavi NpcX NpcY" only when the quest text has a non-empty NpcNavi.
        if (Quests.Text(_sel) is { NpcNavi.Length: > 0 } t)
            Navegar?.Invoke($"{t.NpcNavi} {t.NpcX} {t.NpcY}");
    }

    private void OnAcompanhar()
    {
        // A false return means tracking could not be toggled; the chat message states a limit of
        // 5.
        if (!Quests.AlternarAcompanhar(_sel))
            Hud.Instance?.AddChat(Lang.F("Limite de {0} missoes no acompanhamento.", 5),
                new Color(1f, .5f, .5f), ChatKind.System);
    }

    // ---------------- lista / detalhe ----------------

    private bool Passa(QuestEntry q) => AbaDe(q) == _tab
        && (_filtro.Length == 0 || Normalizar(Quests.Title(q.Id)).Contains(_filtro));

    /// <summary>
    /// Complete only with at least one objective and every total positive and reached. A quest
    /// without objectives is never complete.
    /// </summary>
    private static bool Todas(QuestEntry q) => q.Objectives.Count > 0
        && q.Objectives.All(o => o.Total > 0 && o.Killed >= o.Total);

    private static Texture2D IconeDaCategoria(uint id)
    {
        var t = Quests.Text(id);
        // Falls back to "ico_nq.bmp" when the quest has no text or an empty icon name.
        string f = string.IsNullOrEmpty(t?.Icon) ? "ico_nq.bmp" : t.Icon;
        return EvneVik.Resources.ResourceCache.GetTexture(LoginScreen.UiDir + @"renew_questui\" + f);
    }

    private void Refresh()
    {
        if (_list == null) return;
        // Quests in the current tab that match the filter, sorted by title.
        var quests = Quests.List.Values.Where(Passa).OrderBy(q => Quests.Title(q.Id)).ToList();
        // The signature combines tab, filter, selection and each listed quest's kill counts, for
        // example "0||12|12:3/5". A new kill or a selection change alters it and rebuilds the
        // rows.
        string sig = $"{_tab}|{_filtro}|{_sel}|" + string.Join(",", quests.Select(q =>
            q.Id + ":" + string.Join("/", q.Objectives.Select(o => o.Killed))));
        if (sig != _sig)
        {
            _sig = sig;
            // QueueFree removes the old rows at the end of the frame, so they stay children until
            // then.
            foreach (var c in _list.GetChildren()) c.QueueFree();
            if (quests.Count == 0)
            {
                var vazio = MakeLabel(_filtro.Length > 0 ? Lang.T("Nenhuma missao encontrada.")
                                      : Lang.T(_tab == 0 ? "Nenhuma missao ativa." : _tab == 1 ? "Nenhuma missao em espera." : "Nenhuma missao inativa."),
                                      12, false, EstiloV3.Apagado);
                vazio.HorizontalAlignment = HorizontalAlignment.Center;
                vazio.CustomMinimumSize = new Vector2(Lista - 14f, 40f);
                _list.AddChild(vazio);
            }
            // A selection outside the visible list is dropped and the first listed quest takes its
            // place. An empty list leaves 0, and Montar then shows the "select a quest" hint.
            if (_sel != 0 && !quests.Any(q => q.Id == _sel))
                _sel = 0;
            if (_sel == 0 && quests.Count > 0) _sel = quests[0].Id;
            foreach (var q in quests)
            {
                var ico = IconeDaCategoria(q.Id);
                var linha = new ListRow { CustomMinimumSize = new Vector2(Lista - 14f, 52f), Selected = q.Id == _sel };
                // The draw callback captures q and its icon, and draws the icon, the title, and
                // then either the progress track or the quest summary.
                linha.Draw2 = row =>
                {
                    if (ico != null) row.DrawTextureRect(ico, new Rect2(7f, 12f, 28f, 28f), false);
                    HudStyle.Text(row, EstiloV3.F(800), new Vector2(42f, 19f), Quests.Title(q.Id), 12, EstiloV3.Tinta, 2,
                        HorizontalAlignment.Left, row.Size.X - 48f, true);
                    bool todas = Todas(q);
                    if (q.Objectives.Count > 0)
                    {
                        // Kills are capped per objective and the total is at least 1 to avoid
                        // dividing by zero. Objectives at 7/5 and 2/10 give k = 5 + 2 = 7 and t =
                        // 15, so the fill is 7/15.
                        int k = q.Objectives.Sum(o => Math.Min(o.Killed, o.Total));
                        int t = Math.Max(1, q.Objectives.Sum(o => o.Total));
                        var trilho = new Rect2(42f, 30f, row.Size.X - 110f, 7f);
                        row.DrawRect(trilho, new Color(0.8f, 0.84f, 0.9f));
                        row.DrawRect(new Rect2(trilho.Position, new Vector2(trilho.Size.X * k / t, trilho.Size.Y)), todas ? Verde : EstiloV3.Azul);
                        HudStyle.Text(row, EstiloV3.F(700), new Vector2(row.Size.X - 62f, 38f),
                            todas ? Lang.T("Completa!") : $"{k}/{t}", 10, todas ? Verde : EstiloV3.Apagado,
                            0, HorizontalAlignment.Right, 56f, true);
                    }
                    else
                        HudStyle.Text(row, EstiloV3.F(700), new Vector2(42f, 38f), Quests.Summary(q.Id), 10, EstiloV3.Apagado,
                            0, HorizontalAlignment.Left, row.Size.X - 48f, true);
                };
                // Clicking a row selects it and drops the signature so the highlight moves to it.
                linha.LeftClick = () =>
                {
                    _sel = q.Id;
                    _sig = null;
                    Refresh();
                };
                _list.AddChild(linha);
            }
        }
        // The detail is rebuilt only when the selection changed. Otherwise Atualizar below updates
        // the existing bars in place.
        if (_montado != _sel) Montar();
        // The track label is reset on every call because tracking changes do not alter the
        // signature.
        if (Quests.List.TryGetValue(_sel, out var s))
            _acompanhar.Text = Lang.T(Quests.Acompanhando(s.Id) ? "Nao acompanhar" : "Acompanhar");
        Atualizar();
        QueueRedraw();
    }

    private void Montar()
    {
        // _montado is recorded first, and _barras is cleared before the old children are queued
        // for freeing, so Atualizar only touches the new bars.
        _montado = _sel;
        _barras.Clear();
        foreach (var c in _corpo.GetChildren()) c.QueueFree();

        float larguraCorpo = LarguraW - DetX - X0 - 14f;
        if (!Quests.List.TryGetValue(_sel, out var q))
        {
            // With no quest selected, all three buttons are hidden.
            _toggle.Visible = _irNpc.Visible = _acompanhar.Visible = false;
            _corpo.AddChild(MakeLabel(Lang.T("Selecione uma missao."), 12, false, EstiloV3.Apagado));
            return;
        }

        var txto = Quests.Text(q.Id);
        _toggle.Visible = true;
        _toggle.Text = Lang.T(q.Active ? "Desativar" : "Ativar");
        // Travel is offered only when the quest has NPC navigation data and Navegar is set.
        _irNpc.Visible = txto is { NpcNavi.Length: > 0 } && Navegar != null;
        // Tracking is offered only for active quests.
        _acompanhar.Visible = q.Active;
        _acompanhar.Text = Lang.T(Quests.Acompanhando(q.Id) ? "Nao acompanhar" : "Acompanhar");

        string desc = Quests.Description(q.Id);
        if (!string.IsNullOrEmpty(desc))
        {
            _corpo.AddChild(Secao(Lang.T("Descricao"), larguraCorpo));
            var rt = new RichTextLabel { BbcodeEnabled = false, FitContent = true,
                                          CustomMinimumSize = new Vector2(larguraCorpo - 8f, 0f),
                                          ScrollActive = false, Text = desc, MouseFilter = MouseFilterEnum.Ignore };
            rt.AddThemeFontOverride("normal_font", EstiloV3.F(700));
            rt.AddThemeFontSizeOverride("normal_font_size", 12);
            rt.AddThemeColorOverride("default_color", EstiloV3.Tinta);
            _corpo.AddChild(Recuo(rt));
        }

        if (q.Objectives.Count > 0)
        {
            _corpo.AddChild(Secao(Lang.T("Monstros"), larguraCorpo));
            // One row per objective, holding a sprite portrait, the monster name, a bar and a
            // counter; each row is registered in _barras.
            foreach (var o in q.Objectives)
            {
                var linha = new HBoxContainer();
                linha.AddThemeConstantOverride("separation", 10);
                linha.AddChild(Retrato(Data.ClientData.JobSpriteName(o.MobId), 72, 3f, 0.75f, true));
                var col = new VBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill };
                col.Alignment = BoxContainer.AlignmentMode.Center;
                col.AddChild(MakeLabel(o.MobName, 13, true));
                var barra = new QuestBar { CustomMinimumSize = new Vector2(larguraCorpo - 110f, 12f) };
                col.AddChild(barra);
                var num = MakeLabel("", 11, false, EstiloV3.Apagado);
                col.AddChild(num);
                linha.AddChild(col);
                _corpo.AddChild(Recuo(linha));
                _barras.Add((o, barra, num));
            }
        }

        // The reward section appears only when there is base EXP, job EXP or at least one item.
        if (txto != null && (txto.RewardExp > 0 || txto.RewardJexp > 0 || txto.RewardItems.Count > 0))
        {
            _corpo.AddChild(Secao(Lang.T("Recompensa"), larguraCorpo));
            var linha = new HBoxContainer();
            var bonus = new VBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill };
            bonus.AddThemeConstantOverride("separation", 4);
            if (txto.RewardExp > 0) bonus.AddChild(Valor(Lang.T("EXP de base"), txto.RewardExp.ToString("N0", PtBr)));
            if (txto.RewardJexp > 0) bonus.AddChild(Valor(Lang.T("EXP de classe"), txto.RewardJexp.ToString("N0", PtBr)));
            // Each reward item comes as an (item, quantity) pair, shown as an icon in a framed
            // panel, its name and "N un.".
            foreach (var (item, qt) in txto.RewardItems)
            {
                var lin = new HBoxContainer();
                lin.AddThemeConstantOverride("separation", 6);
                var icone = new Panel { CustomMinimumSize = new Vector2(30f, 30f), MouseFilter = MouseFilterEnum.Ignore };
                icone.AddThemeStyleboxOverride("panel", UiTheme.Flat(EstiloV3.C("f7faff"), EstiloV3.Linha, 1, 4));
                var tr = new TextureRect { Texture = Data.ItemDb.Icon(item, true), Position = new Vector2(3f, 3f),
                                            Size = new Vector2(24f, 24f), ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
                                            StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered,
                                            MouseFilter = MouseFilterEnum.Ignore };
                icone.AddChild(tr);
                lin.AddChild(icone);
                var nomeItem = MakeLabel(Data.ItemDb.DisplayName(item, true), 12, true);
                nomeItem.VerticalAlignment = VerticalAlignment.Center;
                lin.AddChild(nomeItem);
                var qtd = MakeLabel(Lang.F("{0} un.", qt), 12, false, EstiloV3.Marinho);
                qtd.VerticalAlignment = VerticalAlignment.Center;
                lin.AddChild(qtd);
                bonus.AddChild(lin);
            }
            linha.AddChild(bonus);

            // The NPC sprite is shown unframed beside the rewards when one is named.
            if (!string.IsNullOrEmpty(txto.NpcSpr))
                linha.AddChild(Retrato(txto.NpcSpr, 130, 3.2f, 1.0f, false));
            _corpo.AddChild(Recuo(linha));
        }

        if (q.EndTime > 0)
        {
            // EndTime is in Unix seconds. The remaining time is computed once at build and shown
            // only while in the future, so 2 h 5 min gives "2h 5min" and 45 min gives "45min".
            var dt = DateTimeOffset.FromUnixTimeSeconds(q.EndTime) - DateTimeOffset.UtcNow;
            if (dt.TotalSeconds > 0)
            {
                string tempo = dt.TotalHours >= 1 ? $"{(int)dt.TotalHours}h {dt.Minutes}min" : $"{dt.Minutes}min";
                _corpo.AddChild(Recuo(MakeLabel(Lang.F("Tempo restante: {0}", tempo), 11, false, EstiloV3.Apagado)));
            }
        }

        Atualizar();
    }

    /// <summary>
    /// Bar fraction is kills over total, clamped to 0..1, so 3 of 4 gives 0.75. A total of 0 gives
    /// an empty bar and never counts as complete. Completed objectives turn green and get the
    /// "Completo!" suffix.
    /// </summary>
    private void Atualizar()
    {
        foreach (var (o, barra, num) in _barras)
        {
            bool ok = o.Total > 0 && o.Killed >= o.Total;
            barra.Frac = o.Total > 0 ? Mathf.Clamp((float)o.Killed / o.Total, 0f, 1f) : 0f;
            barra.Cor = ok ? Verde : EstiloV3.Azul;
            barra.QueueRedraw();
            num.Text = ok ? Lang.F("{0} / {1}  Completo!", o.Killed, o.Total) : $"{o.Killed} / {o.Total}";
            num.AddThemeColorOverride("font_color", ok ? Verde : EstiloV3.Apagado);
        }
    }

    private Control Secao(string titulo, float largura)
    {
        // Section header with two leading spaces and a fill halfway between the title's top and
        // bottom colors.
        var t = MakeLabel("  " + titulo, 12, true, UiTheme.TituloLetra);
        t.CustomMinimumSize = new Vector2(largura, 24f);
        t.VerticalAlignment = VerticalAlignment.Center;
        t.AddThemeStyleboxOverride("normal", UiTheme.Flat(UiTheme.TitleTop.Lerp(UiTheme.TitleBottom, 0.5f), EstiloV3.Linha, 1, 4));
        return t;
    }

    private static Control Recuo(Control c)
    {
        // Indents the content 8 pixels from the left of the section headers.
        var m = new MarginContainer();
        m.AddThemeConstantOverride("margin_left", 8);
        m.AddChild(c);
        return m;
    }

    private Control Valor(string nome, string valor)
    {
        var linha = new HBoxContainer();
        var n = MakeLabel(nome, 12, false, EstiloV3.Apagado);
        // The name column has a fixed 110-pixel minimum width so values line up.
        n.CustomMinimumSize = new Vector2(110f, 0);
        linha.AddChild(n);
        linha.AddChild(MakeLabel(valor, 13, true, EstiloV3.Marinho));
        return linha;
    }

    /// <summary>
    /// Square panel of the given side, framed or empty. It holds a sprite preview inset by 2 pixels
    /// on each side and a shadow control added before the preview so it draws behind it. An empty
    /// file name returns just the panel.
    /// </summary>
    private static Control Retrato(string arquivo, int lado, float orto, float altura, bool comQuadro)
    {
        var caixa = new Panel { CustomMinimumSize = new Vector2(lado, lado), MouseFilter = MouseFilterEnum.Ignore };
        caixa.AddThemeStyleboxOverride("panel", comQuadro
            ? UiTheme.Flat(EstiloV3.C("f7faff"), EstiloV3.Linha, 1, 6) : new StyleBoxEmpty());
        if (string.IsNullOrEmpty(arquivo)) return caixa;

        var prev = new SpritePreview { ViewSize = new Vector2I(lado - 4, lado - 4), Position = new Vector2(2f, 2f),
                                        OrthoSize = orto, CameraHeight = altura,
                                        MouseFilter = MouseFilterEnum.Ignore, AutoEnquadrar = true };
        caixa.AddChild(new Lesma { Position = new Vector2(2f, 2f), Size = new Vector2(lado - 4, lado - 4), Ver = prev });
        caixa.AddChild(prev);
        // Loading is deferred to a later call, and IsInstanceValid skips the load if the preview
        // was freed first, for example by another Montar.
        Callable.From(() =>
        {
            if (GodotObject.IsInstanceValid(prev)) prev.MostrarMonstro(arquivo);
        }).CallDeferred();
        return caixa;
    }

    private sealed partial class Lesma : Control
    {
        /// <summary>
        /// Caches the preview's ortho size and camera height and redraws only when either changes.
        /// </summary>
        public SpritePreview Ver;
        private float _orto, _altura;
        public Lesma() { MouseFilter = MouseFilterEnum.Ignore; SetProcess(true); }
        public override void _Process(double delta)
        {
            if (Ver == null || !GodotObject.IsInstanceValid(Ver)) return;
            if (Ver.OrthoSize != _orto || Ver.CameraHeight != _altura)
            {
                _orto = Ver.OrthoSize; _altura = Ver.CameraHeight;
                QueueRedraw();
            }
        }
        public override void _Draw()
        {
            if (_orto <= 0f) return;
            // Scale is height over ortho size, and the camera height moves the centre down. With
            // side 72 (Size.Y 68), ortho 3 and height 0.75, the scale is about 22.67, the centre
            // is at y = 34 + 17 = 51 and the radii are about 10.2 by 3.17.
            float escala = Size.Y / _orto;
            var centro = new Vector2(Size.X / 2f, Size.Y / 2f + _altura * escala);
            var raio = new Vector2(0.45f * escala, 0.14f * escala);
            // The y axis is squashed by the radius ratio, so the circles become ellipses. The four
            // translucent rings overlap and darken towards the centre, and the transform is reset
            // afterwards.
            DrawSetTransform(centro, 0f, new Vector2(1f, raio.Y / Mathf.Max(raio.X, 0.01f)));
            for (int i = 4; i >= 1; i--)
                DrawCircle(Vector2.Zero, raio.X * i / 4f, new Color(0f, 0f, 0f, 0.22f));
            DrawSetTransform(Vector2.Zero, 0f, Vector2.One);
        }
    }

    private sealed partial class QuestBar : Control
    {
        /// <summary>
        /// Fill fraction from 0 to 1; any positive value draws at least 10 pixels so small progress
        /// stays visible.
        /// </summary>
        public float Frac;
        public Color Cor = EstiloV3.Azul;
        public QuestBar() => MouseFilter = MouseFilterEnum.Ignore;
        public override void _Draw()
        {
            var rect = new Rect2(Vector2.Zero, Size);
            DrawStyleBox(UiTheme.Flat(new Color(0.82f, 0.86f, 0.92f), EstiloV3.Linha, 1, 6), rect);
            if (Frac > 0f)
                DrawStyleBox(UiTheme.Flat(Cor, default, 0, 6), new Rect2(1f, 1f, Mathf.Max(10f, (Size.X - 2f) * Frac), Size.Y - 2f));
        }
    }
}
