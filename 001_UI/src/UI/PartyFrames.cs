/*
 * Draws a compact party panel with one row for each member except the local player, showing class
 * icon, name, and either an HP bar or an offline label. Resize, run on Party.Changed, sets the
 * panel's height and visibility. _Process limits repaints to about ten per second so _Draw picks
 * up HP changes. Dragging with the left button moves the panel inside the viewport, and releasing
 * saves the position to a config file that _Ready reads back.
 */
using System.Linq;
using Godot;
using EvneVik.Core;
using EvneVik.Game;

namespace EvneVik.UI;

/// <summary>Quadro do grupo: nome, classe e HP dos colegas. Arrasta e fixa a posição.</summary>
public partial class PartyFrames : Control
{
    /// <summary>
    /// Row height plus gap sets both the panel height in Resize and the row step in _Draw; three
    /// members give 3 * 38 = 114 pixels.
    /// </summary>
    private const float W = 176f, RowH = 34f, Gap = 4f;

    /// <summary>Disparado quando o jogador pede pra ir a um membro (menu).</summary>
    public System.Action<PartyMember>? Clicked;

    private const string PrefsPath = "user://quadro_do_grupo.cfg"; private bool _arrastando; private double _redraw;

    public override void _Ready()
    {
        MouseFilter = MouseFilterEnum.Stop; MouseDefaultCursorShape = CursorShape.Move;
        var f = new ConfigFile();
        // If the file or key is missing, the current Position is kept.
        if (f.Load(PrefsPath) == Error.Ok) Position = (Vector2)f.GetValue("quadro", "posicao", Position);
        // The handler is removed in _ExitTree, so a freed panel is not called back.
        Party.Changed += Resize; Resize();
    }
    public override void _GuiInput(InputEvent e)
    {
        if (e is InputEventMouseButton mb && mb.ButtonIndex == MouseButton.Left)
        {
            _arrastando = mb.Pressed;
            if (!mb.Pressed) { var f = new ConfigFile(); f.SetValue("quadro", "posicao", Position); f.Save(PrefsPath); }
            AcceptEvent();
        }
        else if (e is InputEventMouseMotion mm && _arrastando)
        {
            var vs = GetViewportRect().Size;
            var np = Position + mm.Relative;
            // Keeps the panel inside the viewport; Max(0, ...) keeps the upper bound valid when
            // the panel is larger than the viewport.
            Position = new Vector2(Mathf.Clamp(np.X, 0, System.Math.Max(0, vs.X - Size.X)),
                Mathf.Clamp(np.Y, 0, System.Math.Max(0, vs.Y - Size.Y)));
            AcceptEvent();
        }
    }
    public override void _ExitTree() => Party.Changed -= Resize;

    private void Resize()
    {
        int n = Party.Members.Values.Count(c => !c.IsMe);
        Size = new Vector2(W, System.Math.Max(0, n * (RowH + Gap)));
        Visible = n > 0;
    }
    public override void _Process(double delta)
    {
        // Subtracts elapsed time and redraws only when the countdown runs out, then restarts it at
        // 0.1 seconds.
        if ((_redraw -= delta) > 0) return;
        _redraw = 0.1;
        QueueRedraw();
    }

    /// <summary>Barra de HP reusável (cor + trilho) — também usada na janela do grupo.</summary>
    public static void BarraHp(CanvasItem ci, Rect2 r, int hp, int maxHp, bool caido)
    {
        ci.DrawStyleBox(EstiloV3.Caixa(EstiloV3.C("e3ebf7"), new Color(0, 0, 0, 0), 0, (int)(r.Size.Y / 2)), r);
        // An unknown max HP shows a full bar; 30 of 120 gives 0.25, which picks the red shades
        // below.
        float pct = maxHp > 0 ? Mathf.Clamp(hp / (float)maxHp, 0f, 1f) : 1f;
        if (!caido && pct > 0)
        {
            var claro = pct <= .25f ? EstiloV3.C("f6a06a") : pct <= .5f ? EstiloV3.C("f8c27a") : EstiloV3.C("6fd39a");
            var cor = pct <= .25f ? EstiloV3.Vermelho : pct <= .5f ? EstiloV3.C("f39a3c") : EstiloV3.C("2fae64");
            // The fill is never narrower than the bar is tall, so the rounded capsule ends still
            // form; at width 138 and 5%, the fill is 10 instead of 6.9.
            var seg = new Rect2(r.Position, new Vector2(Mathf.Max(r.Size.Y, r.Size.X * pct), r.Size.Y));
            // Gradiente horizontal por borda (vertex colors) nas cápsulas da v3.
            var cant = EstiloV3.Cantos(seg, r.Size.Y / 2);
            // Each corner vertex gets a colour lerped by its horizontal position, which gives the
            // left-to-right gradient.
            ci.DrawPolygon(cant, cant.Select(p => claro.Lerp(cor, (p.X - seg.Position.X) / Mathf.Max(1, seg.Size.X))).ToArray());
        }
        // A living member with unknown max HP gets a bar but no text.
        if (maxHp <= 0 && !caido) return;
        var txt = caido ? Lang.T("Caido") : (r.Size.X >= 110 ? $"{hp:N0} / {maxHp:N0}" : $"{hp:N0}");
        int fs = r.Size.Y >= 12 ? 9 : 8;
        ci.DrawString(EstiloV3.F(900), new Vector2(r.Position.X, r.End.Y - (r.Size.Y - fs) / 2 - 1.5f), txt,
            HorizontalAlignment.Center, r.Size.X, fs, new Color(0, 0, 0, .35f));
        ci.DrawString(EstiloV3.F(900), new Vector2(r.Position.X, r.End.Y - (r.Size.Y - fs) / 2 - 2), txt,
            HorizontalAlignment.Center, r.Size.X, fs, caido ? EstiloV3.Vermelho : Colors.White);
    }

    public override void _Draw()
    {
        float y = 0;
        foreach (var m in Party.Ordered)
        {
            if (m.IsMe) continue;
            var row = new Rect2(0, y, W, RowH);
            // Only online members count as fallen; offline ones get the dimmed icon and label
            // instead.
            bool caido = m.Online && (m.Dead || (m.MaxHp > 0 && m.Hp <= 0));
            DrawStyleBox(EstiloV3.Caixa(new Color(EstiloV3.Papel, 0.9f), m.Leader ? EstiloV3.C("f0c766") : EstiloV3.C("d3deef"), 1, 5), row);
            var ico = !caido && m.Online ? EstiloV3.IconeDaClasse(m.Job) : (PartyWindow.IconeCaido(m.Job) ?? EstiloV3.IconeDaClasse(m.Job));
            if (ico != null) DrawTextureRect(ico, new Rect2(5, y + 6, 22, 22), false, new Color(1, 1, 1, m.Online ? 1f : 0.6f));
            DrawString(EstiloV3.F(900), new Vector2(32, y + 14), (m.Leader ? "♛ " : "") + m.Name, HorizontalAlignment.Left, 138, 11,
                m.Online ? EstiloV3.Tinta : EstiloV3.Apagado);
            if (m.Online)
                BarraHp(this, new Rect2(32, y + 19, 138, 10), m.Hp, m.MaxHp, caido);
            else
                DrawString(EstiloV3.F(800), new Vector2(32, y + 29), Lang.T("Offline"), HorizontalAlignment.Left, -1, 9, EstiloV3.Apagado);
            y += RowH + Gap;
        }
    }
}
