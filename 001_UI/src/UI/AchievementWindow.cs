/*
 * Shows the player's achievements in a window, one category tab at a time, with a list on the left
 * and a details panel on the right. _Ready builds the list, details label and claim button, then
 * subscribes Refresh to Achievements.Changed. Refresh rebuilds the rows only when a state
 * signature changes, and it always updates the details and queues a redraw. Clicking a tab or a
 * row changes _tab or _sel, clears _sig and calls Refresh again. _Draw paints the summary bar, the
 * tab counts and the divider from the current Achievements state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Godot;
using EvneVik.Core;
using EvneVik.Game;

namespace EvneVik.UI;

/// <summary>
/// Achievements window. Summary bar and tabs on top, list on the left
/// ordered by state then id, details of the selected entry on the right.
/// </summary>
public partial class AchievementWindow : ThemedWindow
{
    /// <summary>
    /// _tab indexes Achievements.Categories; _sel is the selected achievement id, where 0 means
    /// nothing is selected.
    /// </summary>
    private int   _tab;
    private uint  _sel;
    private VBoxContainer _list;
    private RichTextLabel _details;
    private Button        _claim;
    private string        _sig;               // skip re-rendering the rows when nothing changed

    /// <summary>
    /// With the constants below, BodyY is 34 + 60 + 8 + 26 + 10 = 138, so the list is 520 - 138 -
    /// 12 = 370 tall. The details label is 58 shorter than the list to leave room for the claim
    /// button.
    /// </summary>
    public override void _Ready()
    {
        base._Ready();
        Title = "Conquistas";
        Hint  = "Alt+Y";
        Size  = new Vector2(W, H);

        // ---- left list ----
        var scroll = new ScrollContainer {
            Position = new Vector2(12, BodyY),
            Size     = new Vector2(ListW, H - BodyY - 12),
            HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled,
        };
        AddChild(scroll);
        _list = new VBoxContainer { CustomMinimumSize = new Vector2(ListW - 14, 0) };
        _list.AddThemeConstantOverride("separation", 3);
        scroll.AddChild(_list);

        // ---- right details ----
        float dx = 12 + ListW + 12;
        // The details panel starts at x = 12 + 300 + 12 = 324 and is 700 - 324 - 12 = 364 wide.
        _details = new RichTextLabel {
            Position       = new Vector2(dx, BodyY),
            Size           = new Vector2(W - dx - 12, H - BodyY - 58),
            BbcodeEnabled  = true,
            ScrollActive   = true,
        };
        _details.AddThemeFontOverride("normal_font", HudStyle.Font);
        _details.AddThemeFontOverride("bold_font", HudStyle.Bold);
        _details.AddThemeFontOverride("italics_font", HudStyle.Font);
        _details.AddThemeFontSizeOverride("normal_font_size", 12);
        _details.AddThemeFontSizeOverride("bold_font_size", 15);
        _details.AddThemeColorOverride("default_color", UiTheme.Text);
        AddChild(_details);

        // The button sits in the bottom-right corner at x = 700 - 12 - 170 = 518, y = 474.
        // UpdateDetails decides whether it is shown.
        _claim = UiTheme.Button(Lang.T("Resgatar recompensa"), OnClaim, primary: true);
        _claim.Position = new Vector2(W - Pad - 170, H - 46);
        _claim.Size     = new Vector2(170, 32);
        AddChild(_claim);

        // The handler is removed in _ExitTree, so the event stops calling Refresh once the window
        // has left the tree.
        Achievements.Changed += Refresh;
        Refresh();
    }

    public override void _ExitTree() => Achievements.Changed -= Refresh;

    /// <summary>
    /// Clearing _sig forces the rows to be rebuilt before the window opens, so it never shows stale
    /// rows from its last visit.
    /// </summary>
    public void Toggle()
    {
        if (Visible) Close();
        else { _sig = null; Refresh(); Open(); }
    }

    private void OnClaim()
    {
        // Only the id is forwarded. If ClaimReward has no handler, nothing happens.
        if (_sel != 0) Achievements.ClaimReward?.Invoke(_sel);
    }

    // ------------------------------------------------------------------
    //  Tabs
    // ------------------------------------------------------------------
    private const float W = 700, H = 520;
    private const float ListW = 300, Pad = 12;
    private const float SummaryH = 60, TabH = 26;

    private float TabsY => 34 + SummaryH + 8;
    private float BodyY => TabsY + 26 + 10;               // tabs sit below the summary bar

    /// <summary>
    /// Splits the width between the pads equally among the categories, with a 4 px gap between
    /// tabs. For example, with four categories tw = 676 / 4 = 169, and each tab is 165 wide.
    /// </summary>
    private Rect2 TabRect(int i)
    {
        float tw = (W - Pad * 2) / Achievements.Categories.Length;
        return new Rect2(Pad + i * tw, TabsY, tw - 4, 26);
    }

    public override void _GuiInput(InputEvent e)
    {
        // A left press inside a tab switches to that tab, clears the selection, forces a rebuild
        // and consumes the event. Any other input falls through to the base window.
        if (e is InputEventMouseButton mb && mb.Pressed && mb.ButtonIndex == MouseButton.Left)
        {
            for (int i = 0; i < Achievements.Categories.Length; i++)
                if (TabRect(i).HasPoint(mb.Position))
                {
                    _tab = i;
                    _sel = 0;
                    _sig = null;
                    Refresh();
                    AcceptEvent();
                    return;
                }
        }
        base._GuiInput(e);
    }

    // Claimable rewards first, then in progress, completed, and not started last.
    private static int Rank(uint id)
    {
        // The sort keys run from -1 to 2. A completed, unclaimed entry with a reward gets -1. A
        // completed entry with no reward, or one already rewarded, gets 1.
        if (!Achievements.List.TryGetValue(id, out var s)) return 2;     // not started
        if (s.Completed && !s.Rewarded && Achievements.Text(id)?.HasReward == true)
            return -1;                                                   // claimable rewards first
        return s.Completed ? 1 : 0;
    }

    private void Refresh()
    {
        // Guards against Changed firing before _Ready has created the controls.
        if (_list == null) return;

        var ids = Achievements.InCategory(_tab)
                              .OrderBy(Rank)
                              .ThenBy(id => id)
                              .ToList();

        // The signature covers the tab, the selection, the tab's entry count and the state of
        // every tracked achievement, not just this tab's. It includes the sum of its step counts,
        // so any progress change anywhere rebuilds the rows.
        string sig = $"{_tab}|{_sel}|{ids.Count}|" +
                     string.Join(",", Achievements.List.Values.Select(s => $"{s.Id}{s.Completed}{s.Rewarded}{s.Counts.Sum()}"));
        if (sig != _sig)
        {
            _sig = sig;
            // QueueFree defers deletion, so old rows disappear at the end of the frame while new
            // ones are added now.
            foreach (Node c in _list.GetChildren()) c.QueueFree();

            // An empty tab shows a loading hint. The loop below then adds no rows.
            if (ids.Count == 0)
            {
                var hint = MakeLabel(Lang.T("Carregando conquistas..."), 12, false, UiTheme.TextDim);
                hint.HorizontalAlignment = HorizontalAlignment.Center;
                hint.CustomMinimumSize = new Vector2(ListW - 14, 40);
                _list.AddChild(hint);
            }

            // With no selection, the first entry in sorted order is selected, which makes it the
            // claimable or in-progress entry when one exists.
            if (_sel == 0 && ids.Count > 0) _sel = ids[0];
            foreach (uint id in ids)
            {
                uint cap = id;                                            // capture for the closure
                var t = Achievements.Text(cap);
                var row = new ListRow {
                    CustomMinimumSize = new Vector2(ListW - 14, 44),
                    Selected          = cap == _sel,
                };
                // The row draws itself from the live Achievements state each time it redraws, not
                // from values copied at build time.
                row.Draw2 = r => DrawRow(r, cap, t);
                // Clearing _sig makes Refresh rebuild the rows so the Selected highlight moves to
                // the clicked row.
                row.LeftClick = () => { _sel = cap; _sig = null; Refresh(); };
                _list.AddChild(row);
            }
        }

        // These run on every Refresh, even when the rows were kept, so the details, summary bar
        // and tab counts follow each change.
        UpdateDetails();
        QueueRedraw();
    }

    private void DrawRow(ListRow r, uint id, AchievementText t)
    {
        // An id missing from Achievements.List counts as not started. When s is null, done is
        // false, so the Rewarded check is never reached.
        var s = Achievements.List.TryGetValue(id, out var st) ? st : null;
        bool done     = s?.Completed ?? false;
        bool claimable = done && !s.Rewarded && t?.HasReward == true;
        // Gold means completed, blue means tracked but not completed, and grey means not started.
        var col = done ? new Color(1f, 0.78f, 0.25f, 1)
               : s != null ? new Color(0.55f, 0.7f, 0.9f, 1)
               :              new Color(0.32f, 0.32f, 0.35f, 1);

        // medal
        var c = new Vector2(18, 22);
        r.DrawCircle(c, 11, col);
        r.DrawCircle(c, 7, new Color(col.Darkened(0.35f), 1));
        // The glyph follows the same three states: a star, an ellipsis or a question mark.
        HudStyle.Text(r, HudStyle.Bold, new Vector2(8, 27), done ? "★" : (s != null ? "…" : "?"), 11, Colors.White, 1,
                      HorizontalAlignment.Center, 20);

        // name
        HudStyle.Text(r, HudStyle.Bold, new Vector2(36, 19), Achievements.Title(id), 12,
                      done ? UiTheme.Text : (s != null ? UiTheme.Text : UiTheme.TextDim), 2, width: r.Size.X - 90);

        // progress line
        string sub = claimable ? Lang.T("Recompensa disponivel!") : done ? Lang.T("Concluida") : Achievements.Summary(id);
        HudStyle.Text(r, HudStyle.Font, new Vector2(36, 36), sub, 10,
                      claimable ? new Color(0.10f, 0.55f, 0.15f) : UiTheme.TextDim, 0, width: r.Size.X - 90);

        // score on the right
        HudStyle.Text(r, HudStyle.Bold, new Vector2(0, 27), $"{t?.Score ?? 0} pts", 11,
                      done ? UiTheme.OrangeLight : UiTheme.TextDim, 0, HorizontalAlignment.Right, r.Size.X - 10);
    }

    // ------------------------------------------------------------------
    //  Right panel
    // ------------------------------------------------------------------
    private void UpdateDetails()
    {
        var t = Achievements.Text(_sel);
        // Without a selection or its text, a placeholder is shown and the claim button is hidden.
        if (_sel == 0 || t == null)
        {
            _details.Text = "[color=#666]" + Lang.T("Selecione uma conquista.") + "[/color]";
            _claim.Visible = false;
            return;
        }

        Achievements.List.TryGetValue(_sel, out var s);
        bool done = s?.Completed ?? false;
        // The button shows for any completed, unrewarded entry, whatever the value of HasReward.
        _claim.Visible = done && !s.Rewarded;

        var b = new StringBuilder();
        b.Append($"[b][color=#1f4fa8]{Esc(Achievements.Title(_sel))}[/color][/b]\n");
        string sum = Achievements.Summary(_sel);
        if (sum != null && sum.Length > 0) b.Append($"[color=#222]{Esc(sum)}[/color]\n");
        b.Append('\n');

        string det = Achievements.Details(_sel);
        if (det != null && det.Length > 0) b.Append(Esc(det)).Append("\n\n");

        // individual steps
        if (t.Steps.Count > 0)
        {
            b.Append("[color=#a86400]").Append(Lang.T("Objetivos")).Append("[/color]\n");
            for (int i = 0; i < t.Steps.Count; i++)
            {
                // Counts are read only for the first ten steps. Steps from index 10 onward always
                // show no count.
                var cnt = s != null && i < 10 ? s.Counts[i] : 0;
                // Once completed, every step gets a check mark and no counts. Before that, a count
                // appears only when it is above zero.
                string mark = done ? "[color=#1a8f1a]✔[/color]" : "•";
                string prog = !done && cnt > 0 ? $" [b]({cnt})[/b]" : "";
                b.Append($"  {mark} {Esc(t.Steps[i])}{prog}\n");
            }
            b.Append('\n');
        }

        b.Append($"[color=#666]{Lang.F("Pontos: {0}", t.Score)}[/color]\n");
        // CompletedAt is read as Unix seconds and shown in local time. A completed entry whose
        // CompletedAt is 0 gets neither this line nor the not-started line.
        if (done && s.CompletedAt > 0)
            b.Append($"[color=#666]{Lang.F("Concluida em {0}", DateTimeOffset.FromUnixTimeSeconds(s.CompletedAt).ToLocalTime().ToString("dd/MM/yyyy HH:mm"))}[/color]\n");
        else if (s == null)
            b.Append("[color=#666]").Append(Lang.T("Ainda nao iniciada.")).Append("[/color]\n");

        if (done && t.HasReward)
            b.Append(s.Rewarded ? "[color=#1a8f1a]" + Lang.T("Recompensa ja resgatada.") + "[/color]\n"
                                : "[color=#1a8f1a]" + Lang.T("Recompensa disponivel!") + "[/color]\n");

        _details.Text = b.ToString();
    }

    // User text goes through BBCode; escape square brackets so content like
    // "[Servidor]" shows up literally instead of being swallowed as a tag.
    private static string Esc(string s) => s.Replace("[", "[lb]");

    // ------------------------------------------------------------------
    //  Drawing
    // ------------------------------------------------------------------
    public override void _Draw()
    {
        // Draws on top of the themed window base each frame; the summary bar uses the same height
        // as SummaryH.
        base._Draw();

        // ---- summary bar across the whole top ----
        var bar = new Rect2(Pad, 34, W - Pad * 2, 60);
        DrawStyleBox(new StyleBoxFlat
        {
            BgColor = UiTheme.SlotBg, BorderColor = UiTheme.SlotBorder,
            BorderWidthLeft = 1, BorderWidthTop = 1, BorderWidthRight = 1, BorderWidthBottom = 1,
            CornerRadiusTopLeft = 6, CornerRadiusTopRight = 6, CornerRadiusBottomLeft = 6, CornerRadiusBottomRight = 6
        }, bar);

        // gold medal + level
        var mc = new Vector2(bar.Position.X + 32, bar.GetCenter().Y);
        DrawCircle(mc, 22, new Color(1f, 0.75f, 0.2f, 1));
        DrawCircle(mc, 18, new Color(0.55f, 0.35f, 0.08f, 1));
        HudStyle.Text(this, HudStyle.Bold, new Vector2(mc.X - 22, mc.Y + 7),
                      Achievements.Level.ToString(), 18, Colors.White, 3, HorizontalAlignment.Center, 44);

        // "Achievement level N" + XP bar
        float nx = bar.Position.X + 66;
        // The XP bar is 676 - 66 - 170 = 440 wide, which leaves 170 on the right for the points
        // and completed texts.
        float nw = bar.Size.X - 66 - 170;
        HudStyle.Text(this, HudStyle.Bold, new Vector2(nx, bar.Position.Y + 22),
                      Lang.F("Nivel de conquista {0}", Achievements.Level), 13, UiTheme.Text, 2);
        // The fill is the fraction of XP toward the next level. For example, Exp 30 with ExpNext
        // 120 fills a quarter. An ExpNext of 0 or less draws an empty bar.
        float frac = Achievements.ExpNext > 0
            ? Mathf.Clamp((float)Achievements.Exp / Achievements.ExpNext, 0, 1) : 0f;
        HudStyle.GlossBar(this, new Rect2(nx, bar.Position.Y + 32, nw, 14), frac,
                          UiTheme.XpA, UiTheme.XpB, $"{Achievements.Exp} / {Achievements.ExpNext}");

        // total points + count of completed
        int doneCount = Achievements.List.Values.Count(s => s.Completed);
        HudStyle.Text(this, HudStyle.Bold, new Vector2(0, bar.Position.Y + 26),
                      Lang.F("{0} pontos", Achievements.TotalScore), 15, UiTheme.OrangeLight, 2,
                      HorizontalAlignment.Right, bar.End.X - 12);
        HudStyle.Text(this, HudStyle.Font, new Vector2(0, bar.Position.Y + 44),
                      Lang.F("{0} concluidas", doneCount), 11, UiTheme.TextDim, 0, HorizontalAlignment.Right, bar.End.X - 12);

        // ---- tabs ----
        for (int i = 0; i < Achievements.Categories.Length; i++)
        {
            // Each tab's total comes from its category ids, and its done count comes from the
            // tracked entries among them.
            int total = 0, doneIn = 0;
            foreach (uint id in Achievements.InCategory(i))
            {
                total++;
                if (Achievements.List.TryGetValue(id, out var s) && s.Completed) doneIn++;
            }
            UiTheme.Tab(this, TabRect(i),
                $"{Lang.T(Achievements.Categories[i])} {doneIn}/{total}", i == _tab, 11);
        }

        // divider between list and details
        DrawRect(new Rect2(12 + ListW + 6, BodyY, 1, H - BodyY - 12), UiTheme.PanelBorder, true);
    }
}
