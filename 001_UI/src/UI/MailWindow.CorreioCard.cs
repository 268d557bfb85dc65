/*
 * Draws one row of the mail list: a card that slides in from the right and fades in after its own
 * delay, brightens on hover, and shows an envelope whose shape follows the read state, the title
 * and sender, the first attachment's icon and the days left. The list sets Dados, Escolhida,
 * Atraso and Abrir before adding the card. _Process advances the entry and hover animations and
 * asks for a redraw only while one of them is changing. _Draw then reads those values and the
 * MailEntry, and a left press calls Abrir.
 */
using System;
using System.Linq;
using Godot;
using EvneVik.Core;
using EvneVik.Data;
using EvneVik.Game;

namespace EvneVik.UI;

public partial class MailWindow
{

    /// <summary>Cartão da lista dos correios (papel + envelope que entra em sequência); o do correio aberto
    /// fica destacado em azul.</summary>
    sealed partial class CorreioCard : Control
    {
        /// <summary>
        /// Mail shown by this card; while it is null _Draw returns before drawing anything.
        /// </summary>
        public MailEntry Dados;
        /// <summary>
        /// When true the background uses the fixed selected color and ignores the hover blend.
        /// </summary>
        public bool Escolhida;
        /// <summary>
        /// Seconds after the card's first _Process before the entry animation starts; the list
        /// passes 0.03 s per position, so the fifth row (index 4) starts after 0.12 s.
        /// </summary>
        public float Atraso;
        /// <summary>
        /// Called on a left press; the press is accepted even when this is null.
        /// </summary>
        public Action Abrir;
        float _sobre;    //0-1 destaque do hover
        float _alvo;     //alvo do destaque (1 com o mouse em cima)
        float _entrada;  //0-1 cartão entrando em sequência
        /// <summary>
        /// Time accumulated since the first _Process, compared against Atraso.
        /// </summary>
        double _t;

        public CorreioCard()
        {
            // Stop makes the card itself receive clicks and the mouse enter/exit notifications
            // instead of passing them to the parent.
            MouseFilter = MouseFilterEnum.Stop;
            MouseDefaultCursorShape = CursorShape.PointingHand;
        }

        public override void _Notification(int what)
        {
            // Hover only sets the target; _Process eases _sobre toward it.
            if (what == (int)NotificationMouseEnter) _alvo = 1;
            else if (what == (int)NotificationMouseExit) _alvo = 0;
        }

        public override void _GuiInput(InputEvent e)
        {
            // Only the left-button press opens the mail; AcceptEvent keeps the scroll container
            // and window from handling the same click.
            if (e is InputEventMouseButton mb && mb.Pressed && mb.ButtonIndex == MouseButton.Left)
            {
                Abrir?.Invoke();
                AcceptEvent();
            }
        }

        public override void _Process(double delta)
        {
            _t += delta;
            bool red = false;
            // Entry progress rises at 5 per second, so it goes from 0 to 1 in about 0.2 s once
            // Atraso has passed; red flags the frame for a redraw.
            if (_entrada < 1f && _t > Atraso) { _entrada = Mathf.Min(1f, _entrada + (float)delta * 5f); red = true; }
            float o = _sobre;
            // Hover moves at 8 per second, so a full swing takes about 0.125 s; comparing with the
            // old value lets a settled card skip QueueRedraw.
            _sobre = Mathf.MoveToward(_sobre, _alvo, (float)delta * 8f);
            if (red || o != _sobre) QueueRedraw();
        }

        public override void _Draw()
        {
            var m = Dados; if (m == null) return;
            // Cubic ease-out of the entry progress: at _entrada 0.5, u = 1 - 0.125 = 0.875. u is
            // also the alpha of everything drawn below.
            float u = 1f - Mathf.Pow(1f - _entrada, 3);
            // The whole card is shifted right by up to 14 px and reaches 0 as u reaches 1; every
            // position below is relative to this offset.
            DrawSetTransform(new Vector2((1 - u) * 14, 0));
            var bg = Escolhida ? EstiloV3.C("e9f1fd") : EstiloV3.Papel.Lerp(EstiloV3.C("f4f8fe"), _sobre);
            DrawRect(new Rect2(0, 0, Size.X, Size.Y), new Color(bg, u));
            // One-pixel bottom rule separates neighboring cards, since the list stacks them with
            // no spacing.
            DrawRect(new Rect2(0, Size.Y - 1, Size.X, 1), new Color(EstiloV3.C("edf1f8"), u));

            // envelope: aberto = lido, fechado = não lido, com marquinha rosa
            float j = u;
            var env = new Rect2(14, 17, 23, 16);
            // Read mail draws the whole envelope at 55% opacity.
            float de = m.Read ? 0.55f : 1f;
            var tint = new Color(EstiloV3.C("97a3bb"), de * j);
            // Read mail gets an open flap: a triangle rising 9 px above the top edge.
            if (m.Read)
            {
                DrawColoredPolygon(new[] { env.Position, new Vector2(env.End.X, env.Position.Y),
                    env.Position + new Vector2(env.Size.X / 2, -9) }, new Color(EstiloV3.Papel, de * j));
                DrawPolyline(new[] { env.Position, env.Position + new Vector2(env.Size.X / 2, -9),
                    new Vector2(env.End.X, env.Position.Y) }, tint, 1, true);
            }
            // Body corners in clockwise order; the per-vertex colors give Papel on the top two
            // corners and a second color on the bottom two, a vertical gradient.
            var body = new[] { env.Position, new Vector2(env.End.X, env.Position.Y), env.End,
                new Vector2(env.Position.X, env.End.Y) };
            DrawPolygon(body, new[] { new Color(EstiloV3.Papel, de * j), new Color(EstiloV3.Papel, de * j),
                new Color(EstiloV3.C("e8eef6"), de * j), new Color(EstiloV3.C("e8eef6"), de * j) });
            // Appending the first corner closes the outline.
            DrawPolyline(body.Append(env.Position).ToArray(), tint, 1, true);
            // Unread mail gets a closed flap dipping 8 px into the body; read mail gets fold lines
            // from the bottom corners at half the outline alpha.
            if (!m.Read)
                DrawPolyline(new[] { env.Position, env.Position + new Vector2(env.Size.X / 2, 8), new Vector2(env.End.X, env.Position.Y) }, tint, 1, true);
            else
                DrawPolyline(new[] { env.Position + new Vector2(0, env.Size.Y),
                    env.Position + new Vector2(env.Size.X / 2, 7), env.End }, new Color(tint, 0.5f), 1, true);
            // The dot to the left of the envelope marks unread mail.
            if (!m.Read) DrawCircle(new Vector2(env.Position.X - 6, env.Position.Y + 6), 3, new Color(EstiloV3.RosaFofo, j));

            // Título + remetente
            float tw = Size.X - 92;
            // Title x; it moves right past the login tag when one is drawn.
            float xt = 46;
            if (MailWindow.EhLogin(m))
            {
                // Tag width is the text width plus 8 px, and the text is centered inside that
                // width.
                float wl = EstiloV3.F(900).GetStringSize(Lang.T("LOGIN"), fontSize: 9).X + 8;
                DrawStyleBox(EstiloV3.Caixa(new Color(EstiloV3.RosaFofo, j), new Color(0, 0, 0, 0), 0, 2), new Rect2(xt, 11, wl, 13));
                DrawString(EstiloV3.F(900), new Vector2(xt, 21), Lang.T("LOGIN"), HorizontalAlignment.Center,
                    wl, fontSize: 9, modulate: new Color(1, 1, 1, j));
                xt += wl + 5;
            }
            var titCor = m.Read ? EstiloV3.C("8a96ad") : EstiloV3.C("30507a");
            // The title is clipped to tw - xt, with tw leaving the right side for the icon and
            // days: on a card 386 px wide, tw is 294 and an untagged title gets 248 px.
            DrawString(EstiloV3.F(m.Read ? 700 : 800), new Vector2(xt, 22), Cortar(m.Title, EstiloV3.F(m.Read ? 700 : 800), 13, tw - xt),
                fontSize: 13, modulate: new Color(titCor, j));
            // The sender line starts at x 46 and may run to the card's right edge.
            DrawString(EstiloV3.F(900), new Vector2(46, 39), Cortar(Lang.F("De: {0}", m.Sender), EstiloV3.F(900), 11, Size.X - 46),
                fontSize: 11, modulate: new Color(m.Read ? EstiloV3.C("9aa6bb") : EstiloV3.Marinho, j));

            // anexos: o ícone do primeiro item (ou de zeny/pacote), apagado se já coletado
            if (m.HasItems || m.HasZeny || (m.Loaded && m.Items.Count > 0))
            {
                // The icon shows while zeny or items are still attached, or after collection when
                // the loaded item list is not empty.
                var ic = new Vector2(Size.X - 66, 23);
                bool foi = !m.HasItems && !m.HasZeny; //já coletado do correio: fica apagado
                // This transform squashes the y axis to 0.32, so the concentric circles become a
                // flat glow under the icon; the slide offset is kept in it.
                DrawSetTransform(new Vector2((1 - u) * 14, 0) + ic + new Vector2(0, 13), 0, new Vector2(1, 0.32f));
                for (int k = 5; k >= 1; k--) DrawCircle(Vector2.Zero, k * 2.4f, new Color(0.5f, 0.69f, 1f, (foi ? 0.05f : 0.12f) * j));
                // Restores the slide-only transform before the icon is drawn.
                DrawSetTransform(new Vector2((1 - u) * 14, 0), 0, Vector2.One);
                // The first loaded item's icon wins; otherwise a fixed ID is chosen by whether
                // items or only zeny are pending.
                var tex = ItemDb.Icon(m.Loaded && m.Items.Count > 0 ? m.Items[0].ItemId : (m.HasItems ? 603 : 671));
                if (tex != null) DrawTextureRect(tex, new Rect2(ic - new Vector2(12, 14), new Vector2(24, 24)), false, new Color(1, 1, 1, (foi ? 0.35f : 1f) * j));
                // Counts the items after the first: three items show "+2".
                if (m.Loaded && m.Items.Count > 1)
                    DrawString(EstiloV3.F(900), new Vector2(ic.X + 8, ic.Y - 8), "+" + (m.Items.Count - 1), fontSize: 9, modulate: new Color(EstiloV3.Azul, j));
            }

            // vencimento
            int dias = Math.Max(0, m.ExpireSec / 86400);
            // Whole days left, truncated and clamped at 0: 200000 s gives 2; 3 or fewer is drawn
            // in red, right-aligned 12 px from the edge.
            DrawString(EstiloV3.F(900), new Vector2(0, 30), dias + "d", HorizontalAlignment.Right, Size.X - 12,
                fontSize: 12, modulate: new Color(dias <= 3 ? EstiloV3.Vermelho : EstiloV3.C("62779e"), j));
            // Clears the slide offset set at the top of _Draw.
            DrawSetTransform(Vector2.Zero);
        }

        /// <summary>
        /// Returns t if it fits; otherwise drops one character at a time until t plus the ellipsis
        /// fits, stopping at one character even if that is still too wide, and measures the string
        /// on every step.
        /// </summary>
        static string Cortar(string t, Font f, int tam, float largura)
        {
            if (f.GetStringSize(t, fontSize: tam).X <= largura) return t;
            while (t.Length > 1 && f.GetStringSize(t + "…", fontSize: tam).X > largura) t = t.Substring(0, t.Length - 1);
            return t + "…";
        }
    }
}
