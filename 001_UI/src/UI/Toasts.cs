/*
 * Keeps a short list of HUD notices and draws them as centered pills stacked from the top of this
 * control, each popping and fading in, then fading out and being removed after a fixed lifetime.
 * Show appends a notice, or resets the age of the newest one if its text repeats. _Process ages
 * every notice by the frame delta and drops expired ones. _Draw repaints the whole list each
 * frame, placing notices by their order in the list. That list is the only state the three methods
 * share.
 */
using Godot;
using EvneVik.Core;
using System.Collections.Generic;

namespace EvneVik.UI
{
    /// <summary>
    /// Notificacoes discretas de HUD que aparecem com morph + pop e desaparecem sozinhas.
    /// Autonomo: flutua acima da area 3D com MouseFilter ignore, nao interfere na UI core.
    /// Usa: Toasts.Show("texto", cor) em qualquer lugar que conheca este nó na cena.
    /// </summary>
    [Godot.ScriptPath("res://src/UI/Toasts.cs")]
    public partial class Toasts : Control
    {
        /// <summary>
        /// Per-notice state; t counts seconds since the notice was added or last refreshed, and Dur
        /// is the lifetime shared by removal and fade-out.
        /// </summary>
        sealed class Toast
        {
            public string Text;
            public Color col;
            public string ic;
            public double t;      // segundos vivos
            public const double Dur = 4.5;
        }
        readonly List<Toast> _list = new();
        /// <summary>
        /// Each notice occupies H + Gap = 48 px of vertical space in the stack.
        /// </summary>
        const float H = 40f, Gap = 8f;
        const float MaxW = 460f;
        /// <summary>Coloque true (via codigo) para ver toasts de demonstracao ao iniciar.
        /// Util para apresentar o visual do sistema sem precisar gerar eventos reais.</summary>
        public static bool Teste = false;

        public Toasts()
        {
            // Ignoring the mouse lets clicks fall through to whatever lies beneath this overlay.
            MouseFilter = MouseFilterEnum.Ignore;
        }

        public override void _Ready()
        {
            // Teste must already be true when the node enters the tree, or no demo notices are
            // shown.
            if (!Teste) return;
            Show(Lang.F("Nivel de classe {0}!", 3), new Color(0.5f, 0.85f, 1f), "▲");
            Show(Lang.F("Nivel de base {0}!", 42), new Color(1f, 0.85f, 0.3f), "▲");
            Show(Lang.T("Voce tem correio novo!"), new Color(1f, 0.8f, 0.35f), "✉");
            Show(Lang.F("{0} esta online", "Amigo"), new Color(0.45f, 0.9f, 0.45f), "♥");
        }

        public void Show(string text, Color color, string icon = "!")
        {
            // Only the newest entry is compared, so repeated text just restarts its timer, while
            // an identical older entry further up is not merged.
            if (_list.Count > 0 && _list[^1].Text == text) { _list[^1].t = 0; return; } // refresh
            _list.Add(new Toast { Text = text, col = color, ic = icon });
            // At most five notices are kept; a sixth evicts the oldest at index 0.
            if (_list.Count > 5) _list.RemoveAt(0);
            QueueRedraw();
        }

        public override void _Process(double delta)
        {
            if (_list.Count == 0) return;
            // Iterating backwards lets RemoveAt drop entries without skipping the next one.
            for (int i = _list.Count - 1; i >= 0; i--)
            {
                _list[i].t += delta;
                if (_list[i].t > Toast.Dur) _list.RemoveAt(i);
            }
            // This is still reached when the loop removed the last notice, so one final redraw
            // clears it from the screen.
            QueueRedraw();
        }

        public override void _Draw()
        {
            float yoff = 0;
            foreach (var tst in _list)
            {
                float age = (float)tst.t;
                // fade in/out
                float fIn = Mathf.Clamp(age / 0.25f, 0, 1);
                // fIn reaches 1 at 0.25 s; fOut starts falling at 3.9 s, e.g. at t = 4.2 it is 0.3
                // / 0.6 = 0.5, and a takes the smaller of the two.
                float fOut = Mathf.Clamp((float)(Toast.Dur - tst.t) / 0.6f, 0, 1);
                float a = Mathf.Min(fIn, fOut);

                float tw = HudStyle.Bold.GetStringSize(tst.Text, HorizontalAlignment.Left, -1, 14).X;
                // Text width plus 74 px for padding and the icon area, capped at MaxW; longer text
                // gets clipped by the width limit passed to DrawString.
                float w = Mathf.Min(MaxW, tw + 20 + 40 + 14);
                // Centered horizontally; while fading in, the pill slides down from 14 px above
                // its slot.
                var r = new Rect2((Size.X - w) / 2f, yoff + (1 - fIn) * -14, w, H);

                // morph: elástico suave ao surgir (0..0.35s)
                float t0 = Mathf.Clamp(age / 0.35f, 0, 1);
                // Scale peaks at 1.06 when t0 = 0.5 (0.175 s) and returns to exactly 1 at 0.35 s.
                float sc = t0 < 1 ? 1 + Mathf.Sin(t0 * Mathf.Pi) * 0.06f : 1;
                var center = r.GetCenter();
                // Offsetting by center - center * sc makes the scale pivot on the pill's center
                // instead of the control origin.
                DrawSetTransform(center - center * sc, 0, new Vector2(sc, sc));

                // morph do fundo na cor da notificação
                for (int s = 3; s >= 1; s--)
                    DrawStyleBox(UiTheme.Flat(new Color(tst.col, 0.07f * a), default, 0, 20 + s * 4), r.Grow(s * 4));
                var bg = new StyleBoxFlat { BgColor = new Color(0.05f, 0.06f, 0.09f, 0.94f * a), BorderColor = new Color(tst.col, 0.75f * a), ShadowColor = new Color(0, 0, 0, 0.45f * a), ShadowSize = 8, AntiAliasing = true };
                bg.SetBorderWidthAll(1); bg.SetCornerRadiusAll(20);
                DrawStyleBox(bg, r);
                // Six overlapping tint bands start at the left edge, with widths shrinking from H
                // + 0.7(w - H) toward H, so the color builds up strongest near the icon.
                for (int k = 0; k < 6; k++)
                    DrawStyleBox(UiTheme.Flat(new Color(tst.col, 0.035f * a), default, 0, 19), new Rect2(r.Position + new Vector2(1, 1), new Vector2(H + (w - H) * (1 - k / 6f) * 0.7f, H - 2)));
                DrawStyleBox(UiTheme.Flat(new Color(1, 1, 1, 0.07f * a), default, 0, 18, true), new Rect2(r.Position + new Vector2(2, 2), new Vector2(w - 4, H * 0.42f)));
                // brilho varrendo um pouco após surgir
                if (age < 0.9f)
                {
                    // During the first 0.9 s a slanted highlight crosses the pill; its alpha peaks
                    // halfway across.
                    float k = age / 0.9f;
                    float sx = Mathf.Lerp(r.Position.X + 18, r.End.X - 30, k);
                    float sa = Mathf.Sin(k * Mathf.Pi) * 0.22f * a;
                    DrawColoredPolygon(new[] { new Vector2(sx + 8, r.Position.Y + 2), new Vector2(sx + 20, r.Position.Y + 2), new Vector2(sx + 12, r.End.Y - 2), new Vector2(sx, r.End.Y - 2) }, new Color(1, 1, 1, sa));
                }
                // ícone
                var ic = new Vector2(r.Position.X + 20 + 2, center.Y);
                DrawCircle(ic, 15, new Color(tst.col, 0.18f * a));
                DrawCircle(ic, 12.5f, new Color(tst.col.Darkened(0.25f), a));
                DrawCircle(ic + new Vector2(0, -3), 9, new Color(tst.col.Lightened(0.25f), 0.55f * a));
                DrawArc(ic, 12.5f, 0, Mathf.Tau, 32, new Color(1, 1, 1, 0.55f * a), 1.2f, true);
                var iconCol = new Color(1, 1, 1, a);
                // ícone: seta desenhada como polígono pintado (uma seta cheia, sem o "A" da fonte)
                if (tst.ic == "▲")
                {
                    // The "▲" icon is drawn as a filled arrow polygon; any other icon string is
                    // rendered as text.
                    DrawColoredPolygon(new[]
                    {
                        ic + new Vector2(0, -7), ic + new Vector2(6.5f, 0), ic + new Vector2(2.5f, 0),
                        ic + new Vector2(2.5f, 6), ic + new Vector2(-2.5f, 6), ic + new Vector2(-2.5f, 0),
                        ic + new Vector2(-6.5f, 0),
                    }, iconCol);
                }
                else
                {
                    // The same glyph is drawn one pixel lower in translucent black as a drop
                    // shadow.
                    DrawString(HudStyle.Bold, new Vector2(ic.X - 10f, ic.Y + 6f), tst.ic, HorizontalAlignment.Center, 20, 14, new Color(0, 0, 0, 0.35f * a));
                    DrawString(HudStyle.Bold, new Vector2(ic.X - 10f, ic.Y + 5f), tst.ic, HorizontalAlignment.Center, 20, 14, iconCol);
                }
                // texto
                var pos = new Vector2(r.Position.X + H + 12, center.Y + 5);
                // The width limit w - H - 24 keeps text from running past the rounded right end.
                DrawString(HudStyle.Bold, pos + new Vector2(0, 1.5f), tst.Text, HorizontalAlignment.Left, w - H - 24, 14, new Color(0, 0, 0, 0.6f * a));
                DrawString(HudStyle.Bold, pos, tst.Text, HorizontalAlignment.Left, w - H - 24, 14, new Color(1, 1, 1, a));

                // volta ao estado normal no fim da volta
                DrawSetTransform(Vector2.Zero, 0, Vector2.One);

                // Older notices sit higher and newer ones below, so removing one shifts the rest
                // up on the next frame.
                yoff += H + Gap;
            }
        }
    }
}
