/*
 * Shows the hired mercenary's state: name, level, HP and SP bars, five pairs of stats, the
 * contract time left and the number of calls, all read from the static Mercenario members inside
 * _Draw. A redraw is queued whenever Mercenario.Mudou fires, and on every frame while the window
 * is visible so the countdown keeps moving. The only control is a button that invokes the
 * Dispensar callback supplied by the owner.
 */
using Godot;
using EvneVik.Core;
using EvneVik.Net;
using EvneVik.UI;

namespace EvneVik.Game;

public partial class MercenarioWindow : ThemedWindow
{
    /// <summary>
    /// W is the window width, and the bars span W - 28, which leaves PAD on each side (260 - 28 =
    /// 232). BAR sets the vertical step after each bar.
    /// </summary>
    const float W = 260, PAD = 14, BAR = 20;

    /// <summary>
    /// Assigned by the owner; while it is null the button does nothing.
    /// </summary>
    public System.Action Dispensar;

    public override void _Ready()
    {
        base._Ready();
        Title = "Mercenario"; Hint = "Ctrl+R";
        Size = new Vector2(W, 294);

        var b = UiTheme.Button(Lang.T("Dispensar"), () => Dispensar?.Invoke());
        b.Position = new Vector2(W - 110, Size.Y - 40); b.Size = new Vector2(96, 28); AddChild(b);

        Mercenario.Mudou += QueueRedraw;
        // Mudou is static, so the handler is removed when the node leaves the tree; otherwise the
        // event would keep calling a freed window.
        TreeExiting += () => Mercenario.Mudou -= QueueRedraw;
    }

    public override void _Process(double delta)
    {
        if (Visible) QueueRedraw();           // o contrato conta os segundos sozinho
    }

    public override void _Draw()
    {
        UiTheme.Window(this, Size, Title, Hint);
        float top = 48;

        HudStyle.Text(this, HudStyle.Bold, new Vector2(PAD, top), Mercenario.Nome, 14, UiTheme.Text);
        HudStyle.Text(this, HudStyle.Font, new Vector2(176, top), Lang.F("Nivel {0}", Mercenario.Nivel), 12, UiTheme.TextDim);
        top += 12;

        // A zero maximum gives an empty bar instead of a division by zero; for example 450 / 900
        // fills half the bar.
        float hp = Mercenario.MaxHp > 0 ? (float)Mercenario.Hp / Mercenario.MaxHp : 0f;
        float sp = Mercenario.MaxSp > 0 ? (float)Mercenario.Sp / Mercenario.MaxSp : 0f;
        HudStyle.GlossBar(this, new Rect2(PAD, top, W - 28, 14), hp,
            new Color(0.75f, 0.15f, 0.15f), new Color(1f, 0.45f, 0.40f), $"HP {Mercenario.Hp:N0} / {Mercenario.MaxHp:N0}");
        top += BAR - 2;
        HudStyle.GlossBar(this, new Rect2(PAD, top, W - 28, 14), sp,
            new Color(0.15f, 0.35f, 0.80f), new Color(0.45f, 0.70f, 1f), $"SP {Mercenario.Sp:N0} / {Mercenario.MaxSp:N0}");
        // The extra 16 px separates the bars from the stat grid.
        top += BAR + 16;

        // Uma linha por estatistica, com os dois membros do par lado a lado
        void linha(string a, int va, string b, int vb)
        {
            HudStyle.Text(this, HudStyle.Font, new Vector2(PAD, top), Lang.T(a), 12, UiTheme.TextDim);
            HudStyle.Text(this, HudStyle.Bold, new Vector2(76, top), va.ToString("N0"), 12, UiTheme.Text);
            HudStyle.Text(this, HudStyle.Font, new Vector2(136, top), Lang.T(b), 12, UiTheme.TextDim);
            HudStyle.Text(this, HudStyle.Bold, new Vector2(198, top), vb.ToString("N0"), 12, UiTheme.Text);
            top += 20;
        }
        linha("Atk", Mercenario.Atk, "Matk", Mercenario.Matk);
        linha("Hit", Mercenario.Hit, "Critico", Mercenario.Critico);
        linha("Def", Mercenario.Def, "Mdef", Mercenario.Mdef);
        linha("Flee", Mercenario.Flee, "Aspd", Mercenario.Aspd);
        // The row labelled Lealdade shows the Fe value.
        linha("Abates", Mercenario.Abates, "Lealdade", Mercenario.Fe);

        top += 6;
        // FimDoContrato is compared with engine uptime in seconds, so it must be on the same
        // clock. The result is clamped at zero, and 125.7 s left prints as 2 min 05 s.
        double falta = System.Math.Max(0, Mercenario.FimDoContrato - Time.GetTicksMsec() / 1000.0);
        HudStyle.Text(this, HudStyle.Font, new Vector2(PAD, top),
            Lang.F("Contrato: {0} min {1:00} s   Chamados: {2}", (int)falta / 60, (int)falta % 60, Mercenario.Chamados),
            12, UiTheme.OrangeLight);
    }
}
