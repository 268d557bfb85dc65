/*
 * Clickable icon button drawn entirely in code: it draws one of five glyphs chosen by Tipo, over
 * an optional square or round background, and blends the glyph color toward pink as hover grows.
 * Mouse enter/exit only set a target; _Process eases toward it at 7 per second and redraws only
 * while the value moves. A left press calls Acao and is accepted even when Acao is null.
 */
using System;
using Godot;

namespace EvneVik.UI;

public partial class MailWindow
{

    /// <summary>Botão de ícone desenhado (atualizar, escrever, lupa e setas de página), que fica rosa no
    /// hover; pode ter fundo quadrado ou redondo.</summary>
    sealed partial class Iconezinho : Control
    {
        public enum Icone { Atualizar, Escrever, Lupa, Anterior, Proxima }

        public Icone Tipo;
        /// <summary>
        /// Quadrado and Redondo are independent; if both are set, both backgrounds are drawn, the
        /// round one on top.
        /// </summary>
        public bool Quadrado;
        public bool Redondo;
        public Action Acao;
        float _sobre;
        float _alvo;

        public Iconezinho()
        {
            // Stop makes the button receive its own clicks and hover notifications.
            MouseFilter = MouseFilterEnum.Stop;
            MouseDefaultCursorShape = CursorShape.PointingHand;
        }

        public override void _Notification(int what)
        {
            if (what == (int)NotificationMouseEnter) _alvo = 1;
            else if (what == (int)NotificationMouseExit) _alvo = 0;
        }

        public override void _GuiInput(InputEvent e)
        {
            if (e is InputEventMouseButton mb && mb.Pressed && mb.ButtonIndex == MouseButton.Left)
            {
                Acao?.Invoke();
                AcceptEvent();
            }
        }

        public override void _Process(double delta)
        {
            float antes = _sobre;
            // At 7 per second a full hover swing takes about 0.14 s.
            _sobre = Mathf.MoveToward(_sobre, _alvo, (float)delta * 7f);
            if (antes != _sobre) QueueRedraw();
        }

        public override void _Draw()
        {
            var r = new Rect2(Vector2.Zero, Size);
            var c = Size / 2;
            // Glyph color blended from the base color to pink by hover.
            var cor = EstiloV3.C("7587a6").Lerp(EstiloV3.C("f07aa0"), _sobre);
            if (Quadrado)
            {
                var p = EstiloV3.Cantos(r, 2);
                DrawPolygon(p, EstiloV3.Degrade(p, r, EstiloV3.Papel, EstiloV3.C("e6edf7")));
                DrawStyleBox(EstiloV3.Caixa(new Color(0, 0, 0, 0), EstiloV3.C("c6d6ee"), 1, 2), r);
            }
            if (Redondo)
            {
                // The round background lightens with hover, and the glyph color is reset to the
                // base, so on round buttons hover changes only the background.
                DrawCircle(c, Size.X / 2, EstiloV3.C("dfe7f3").Lerp(EstiloV3.Papel, 0.5f + _sobre * 0.5f));
                DrawArc(c, Size.X / 2 - 0.5f, 0, Mathf.Tau, 24, EstiloV3.C("c6d6ee"), 1, true);
                cor = EstiloV3.C("7587a6");
            }
            switch (Tipo)
            {
                case Icone.Atualizar:
                {
                    float giro = _sobre * 0.6f; //a seta gira um pouco no hover
                    DrawArc(c, 7.5f, -0.5f + giro, 5.1831856f + giro, 24, cor, 2.2f, true);
                    // At full hover the arc and the arrowhead turn by up to 0.6 rad together; the
                    // head sits at the arc's start angle on the 7.5 px radius, so it follows the
                    // turn.
                    float a = -0.5f + giro;
                    var ponta = c + new Vector2(Mathf.Cos(a), Mathf.Sin(a)) * 7.5f;
                    DrawColoredPolygon(new[] { ponta + new Vector2(-4, -4), ponta + new Vector2(4.5f, -1.5f), ponta + new Vector2(-0.5f, 4) }, cor);
                    break;
                }
                case Icone.Escrever:
                {
                    // The pencil runs diagonally from bottom-left to top-right, with the tip
                    // triangle at the lower end and a short white mark near the upper end.
                    var de = c + new Vector2(-6, 6);
                    var ate = c + new Vector2(6, -6);
                    DrawLine(de, ate, cor, 4, true);
                    DrawColoredPolygon(new[] { de + new Vector2(-2.5f, 2.5f), de + new Vector2(-1.2f, -2.2f), de + new Vector2(2.2f, 1.2f) }, cor);
                    DrawLine(ate + new Vector2(-1.4f, 1.4f), ate + new Vector2(1.4f, -1.4f), Colors.White, 1.2f, true);
                    break;
                }
                case Icone.Lupa:
                    // The magnifier always uses the base color, so only its background reacts to
                    // hover.
                    DrawArc(c + new Vector2(-2, -2), 5.5f, 0, Mathf.Tau, 20, EstiloV3.C("7587a6"), 2, true);
                    DrawLine(c + new Vector2(2, 2), c + new Vector2(7, 7), EstiloV3.C("7587a6"), 2.4f, true);
                    break;
                case Icone.Anterior:
                    DrawColoredPolygon(new[] { c + new Vector2(-4, 0), c + new Vector2(2.5f, -4), c + new Vector2(2.5f, 4) }, cor);
                    break;
                case Icone.Proxima:
                    // Mirror of Anterior: the triangle points right instead of left.
                    DrawColoredPolygon(new[] { c + new Vector2(4, 0), c + new Vector2(-2.5f, -4), c + new Vector2(-2.5f, 4) }, cor);
                    break;
            }
        }
    }
}
