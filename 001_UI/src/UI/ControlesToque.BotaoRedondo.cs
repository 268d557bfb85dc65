/*
 * Draws a round button by hand and reports a tap through the Tocado event. It sizes itself from
 * Raio in _Ready and accepts only points inside that circle. It fires Tocado when a release
 * follows a press it has already seen. When drawing, it uses the texture from Icone if there is
 * one, otherwise the Desenho symbol, otherwise the Rotulo text. A numbered badge is added on top
 * when Numero is positive. Size is set from Raio only in _Ready, so a later change to Raio also
 * needs Size updated to match.
 */
using Godot;

namespace EvneVik.UI;

public partial class ControlesToque
{
    public partial class BotaoRedondo : Control
    {
        public float Raio = 50f;
        public Color Cor = new(0.25f, 0.25f, 0.3f, 1f);
        public string Rotulo = "";
        public Simbolo Desenho;
        public int Numero;
        public System.Func<Texture2D> Icone;
        public event System.Action Tocado;
        bool _apertado;

        /// <summary>
        /// Keeps the control's middle at the given point using the current Size, so Size must be
        /// final first: with Size 60x60, setting (100,100) gives Position (70,70).
        /// </summary>
        public Vector2 Centro { get => Position + Size / 2; set => Position = value - Size / 2; }

        public override void _Ready()
        {
            Size = new Vector2(Raio * 2, Raio * 2);
            MouseFilter = MouseFilterEnum.Stop;
        }

        public override void _GuiInput(InputEvent e)
        {
            // Only touches and the left mouse button count, so a right click neither arms nor
            // fires the button.
            bool baixou = (e is InputEventScreenTouch st && st.Pressed) ||
                          (e is InputEventMouseButton mb && mb.Pressed && mb.ButtonIndex == MouseButton.Left);
            bool subiu = (e is InputEventScreenTouch st2 && !st2.Pressed) ||
                         (e is InputEventMouseButton mb2 && !mb2.Pressed && mb2.ButtonIndex == MouseButton.Left);
            if (baixou)
            {
                _apertado = true;
                QueueRedraw();
                AcceptEvent();
            }
            else if (subiu && _apertado)
            {
                _apertado = false;
                QueueRedraw();
                // The event fires only after this control saw the press, so a release with no
                // earlier press does nothing.
                Tocado?.Invoke();
                AcceptEvent();
            }
        }

        /// <summary>
        /// The hit test is a circle rather than the square rect: with Raio 50 and Size 100, the
        /// point (90,90) lies about 56.6 from (50,50) and is rejected.
        /// </summary>
        public override bool _HasPoint(Vector2 p) => p.DistanceTo(Size / 2) <= Raio;

        public override void _Draw()
        {
            var centro = Size / 2;
            Color cor = _apertado ? Cor.Lightened(0.25f) : Cor;
            DrawCircle(centro, Raio, new Color(cor, 0.82f));
            DrawArc(centro, Raio, 0, Mathf.Tau, 48, new Color(1, 1, 1, 0.35f), 2.5f, true);
            // Icone is called on every redraw, so a changed texture shows at the next redraw.
            var icone = Icone?.Invoke();
            if (icone != null)
            {
                // The icon square is 1.15 times the radius and centred: a Raio of 46 gives a side
                // of about 52.9.
                float lado = Raio * 1.15f;
                DrawTextureRect(icone, new Rect2(centro - new Vector2(lado, lado) / 2, lado, lado),
                                false, transpose: false);
            }
            else if (Desenho != Simbolo.Nenhum) DesenharSimbolo(centro);
            else if (Rotulo.Length > 0)
                HudStyle.Text(this, HudStyle.Bold, centro + new Vector2(-Raio, Raio * 0.22f), Rotulo,
                              (int)(Raio * 0.5f), new Color(1, 1, 1, 0.9f), 2, HorizontalAlignment.Center, Raio * 2);
            // A zero or negative Numero means no badge.
            if (Numero > 0) DesenharEtiqueta();
        }

        /// <summary>Numera o atalho numa etiqueta no canto do botão.</summary>
        void DesenharEtiqueta()
        {
            // The badge scales with the radius and sits slightly above the top edge: a Raio of 30
            // gives a side of 18.6 with y at about -3.35.
            float medida = Raio * 0.62f;
            var canto = new Vector2(Size.X * 0.13f, -medida * 0.18f);
            var borda = new Rect2(canto, medida, medida);
            DrawRect(borda, new Color(0.08f, 0.09f, 0.12f, 0.92f), true);
            DrawRect(borda, new Color(1, 1, 1, 0.25f), false, 1.5f);
            HudStyle.Text(this, HudStyle.Bold, canto + new Vector2(0, medida * 0.78f), Numero.ToString(),
                          (int)(medida * 0.72f), new Color(1, 1, 1, 0.95f), 0, HorizontalAlignment.Center, medida);
        }

        void DesenharSimbolo(Vector2 centro)
        {
            // Light ink is used on dark buttons (luminance below 0.42) and dark ink on light ones,
            // so the symbol stays visible.
            Color cor = Cor.Luminance < 0.42f ? new Color(0.88f, 0.9f, 0.96f, 0.95f) : new Color(0.16f, 0.18f, 0.24f, 0.95f);
            // Every symbol coordinate is a fraction of the radius, so symbols scale with the
            // button.
            float k = Raio;
            switch (Desenho)
            {
                case Simbolo.Espada:
                    var ponta = centro + new Vector2(k * 0.30f, -k * 0.66f);
                    var cruz_esq = centro + new Vector2(-k * 0.16f, -k * 0.02f);
                    var cruz_dir = centro + new Vector2(k * 0.10f, -k * 0.14f);
                    DrawColoredPolygon(new[] { ponta, cruz_dir, cruz_esq }, cor);
                    DrawLine(ponta, (cruz_esq + cruz_dir) / 2, new Color(1, 1, 1, 0.5f), k * 0.06f);
                    DrawLine(centro + new Vector2(-k * 0.36f, k * 0.10f), centro + new Vector2(k * 0.20f, -k * 0.16f), cor, k * 0.12f);
                    DrawLine(centro + new Vector2(-k * 0.08f, k * 0.08f), centro + new Vector2(-k * 0.30f, k * 0.46f), cor, k * 0.13f);
                    DrawCircle(centro + new Vector2(-k * 0.34f, k * 0.52f), k * 0.1f, cor);
                    break;
                case Simbolo.Mapa:
                    for (int i = 0; i < 3; i++)
                    {
                        // Three panels step 0.52k apart; the outer two shift up by 0.1k and the
                        // middle one down, giving a folded look.
                        float x = centro.X + (i - 1) * k * 0.52f, dy = i % 2 == 0 ? -k * 0.1f : k * 0.1f;
                        DrawRect(new Rect2(x - k * 0.24f, centro.Y - k * 0.44f + dy, k * 0.48f, k * 0.86f), cor);
                    }
                    break;
                case Simbolo.Chat:
                    DrawRect(new Rect2(centro.X - k * 0.56f, centro.Y - k * 0.48f, k * 1.12f, k * 0.76f), cor);
                    DrawColoredPolygon(new[] { centro + new Vector2(-k * 0.30f, k * 0.26f),
                        centro + new Vector2(-k * 0.04f, k * 0.26f), centro + new Vector2(-k * 0.30f, k * 0.6f) }, cor);
                    break;
            }
        }

        /// <summary>
        /// Nenhum makes _Draw fall through to the text label.
        /// </summary>
        public enum Simbolo { Nenhum, Espada, Mapa, Chat }
    }
}
