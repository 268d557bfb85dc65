/*
 * Nested, self-painted controls for the character selection screen: a row card for one character
 * slot and several custom buttons. Each class paints itself in _Draw with EstiloV3 boxes,
 * gradients and fonts. It calls QueueRedraw when hover, selection or animation time changes.
 * CharRow reads its character from Session.Characters by Slot and turns left-button presses into
 * its click or double-click event. The buttons rely on BotaoDesenhado's _hover and Desligado,
 * which decide the lift, the colours and whether glow and shine are drawn.
 */
using System;
using Godot;
using EvneVik.Core;
using EvneVik.Data;
using EvneVik.Game;
using EvneVik.Net;

namespace EvneVik.UI;

/// <summary>
/// Tela de selecao de personagem.
/// </summary>
public partial class CharSelectScreen : Control
{
    // ------------------------------------------------- subcomponentes
    private sealed partial class CharRow : Control
    {
        /// <summary>
        /// Key into Session.Characters, and shown to the player one-based as "#Slot+1".
        /// </summary>
        public readonly int Slot;
        private Action? _onClick, _onDbl;
        private bool _hoverEntra;
        private bool _on;
        private float _dx;
        public bool Escura;
        /// <summary>
        /// Leaves Slot at 0 and keeps the default mouse filter and cursor.
        /// </summary>
        public CharRow() { }
        /// <summary>
        /// Pass lets the row handle mouse events while still letting them continue up to its
        /// parents.
        /// </summary>
        public CharRow(int slot) { Slot = slot; MouseFilter = MouseFilterEnum.Pass; MouseDefaultCursorShape = CursorShape.PointingHand; }
        /// <summary>Clique simples: seleciona o personagem.</summary>
        public event Action OnClick { add => _onClick += value; remove => _onClick -= value; }
        /// <summary>Clique duplo: seleciona e entra no jogo.</summary>
        public event Action OnDoubleClick { add => _onDbl += value; remove => _onDbl -= value; }
        public override void _Notification(int what)
        {
            // Only hover enter and exit matter here; every other notification is ignored.
            if (what != NotificationMouseEnter && what != NotificationMouseExit) return;
            _hoverEntra = what == NotificationMouseEnter;
            // Tweens from the current _dx rather than from 0 or 3, so leaving halfway through the
            // enter animation slides back from where the card is.
            CreateTween().TweenMethod(Callable.From<float>(v => { _dx = v; QueueRedraw(); }), _dx, _hoverEntra ? 3f : 0f, 0.14);
        }
        public override void _GuiInput(InputEvent e)
        {
            if (e is InputEventMouseButton { Pressed: true, ButtonIndex: MouseButton.Left } m)
            {
                // In Godot the first press of a double click still arrives as a single click, so a
                // double click raises OnClick and then OnDoubleClick.
                if (m.DoubleClick) _onDbl?.Invoke(); else _onClick?.Invoke();
                AcceptEvent();
            }
        }
        /// <summary>
        /// The setter redraws so the selection highlight appears at once.
        /// </summary>
        public bool On { get => _on; set { _on = value; QueueRedraw(); } }
        public override void _Draw()
        {
            // An empty slot draws nothing at all.
            if (!Session.Characters.TryGetValue(Slot, out var ch)) return;
            // The dark variant is drawn entirely by DesenharCard, without the hover offset or
            // selection styling below.
            if (Escura) { DesenharCard(ch); return; }
            // The card shifts right by _dx and is 4 px narrower, leaving room for the 3 px hover
            // slide.
            Rect2 card = new(_dx, 0, Size.X - 4, Size.Y);
            if (_on) DrawStyleBox(EstiloV3.Caixa(new Color(EstiloV3.Azul, 0.18f), new Color(0, 0, 0, 0), 0, 10), card.Grow(2));
            DrawStyleBox(EstiloV3.Caixa(_on ? EstiloV3.PapelSel : EstiloV3.Papel, _on ? EstiloV3.Azul : _hoverEntra ? EstiloV3.AzulForte : EstiloV3.Linha, 1, 8), card);
            // Left accent bar of the selected card, inset 9 px from the top and bottom.
            if (_on)
                DrawStyleBox(EstiloV3.Caixa(EstiloV3.Azul, new Color(0, 0, 0, 0), 0, 2), new Rect2(card.Position.X - 1, 9, 3, Size.Y - 18));

            // retrato da classe
            Rect2 r = new(card.Position.X + 8, (Size.Y - 40) / 2f, 40, 40);
            // The 40x40 portrait square is vertically centred, with corners rounded by 6 px.
            var ptsR = EstiloV3.Cantos(r, 6);
            DrawPolygon(ptsR, EstiloV3.Degrade(ptsR, r, EstiloV3.PapelFundo, EstiloV3.Papel));
            DrawStyleBox(EstiloV3.Caixa(new Color(0, 0, 0, 0), EstiloV3.Linha, 1, 6), r);
            var icon = EstiloV3.IconeDaClasse(ch.Job);
            // The icon is 26x26, centred in the portrait by offsetting the centre by half its
            // size.
            if (icon != null) DrawTextureRect(icon, new Rect2(r.GetCenter() - new Vector2(13, 13), new Vector2(26, 26)), false);

            // Text starts 9 px after the portrait, and 56 px at the right are kept for the level
            // and slot labels; for a 300 px card at _dx 0, x0 is 57 and tw is 187.
            float x0 = r.End.X + 9, tw = card.End.X - x0 - 56;
            DrawString(EstiloV3.F(900), new Vector2(x0, Size.Y / 2f - 3), Enc.ToDisplay(ch.Name), HorizontalAlignment.Left, tw, 14, EstiloV3.Marinho);
            DrawString(EstiloV3.F(800), new Vector2(x0, Size.Y / 2f + 13), JobNames.Get(ch.Job) + "  ·  " + MapNames.Display(ch.MapName), HorizontalAlignment.Left, tw, 10, EstiloV3.Apagado);
            // Level and slot number are right-aligned against the card edge minus 10 px.
            DrawString(EstiloV3.F(900), new Vector2(card.Position.X, Size.Y / 2f - 2), Lang.F("Nv {0}", ch.BaseLevel), HorizontalAlignment.Right, card.Size.X - 10, 12, EstiloV3.Azul);
            DrawString(EstiloV3.F(800), new Vector2(card.Position.X, Size.Y / 2f + 13), $"#{Slot + 1}", HorizontalAlignment.Right, card.Size.X - 10, 10, EstiloV3.Apagado);
        }
    }

    /// <summary>Botao azul com icone opcional e brilho animado.</summary>
    private sealed partial class BotaoIcone : BotaoDesenhado
    {
        public string Texto = "";
        public string Icone = "";
        public Texture2D? IconeImg;
        private double _t;
        /// <summary>
        /// Accumulates time and redraws every frame to drive the moving shine.
        /// </summary>
        public override void _Process(double d) { _t += d; QueueRedraw(); }
        public override void _Draw()
        {
            // When enabled and hovered, the button rises 2 px.
            float lift = _hover && !Desligado ? -2 : 0;
            Rect2 r = new Rect2(0, 4 + lift, Size.X, Size.Y - 8);
            // Four translucent rings grown by 8, 6, 4 and 2 px form the glow.
            if (!Desligado) for (int k = 4; k >= 1; k--)
                    DrawStyleBox(EstiloV3.Caixa(new Color(0.25f, 0.42f, 0.77f, 0.08f), new Color(0, 0, 0, 0), 0, 12 + k * 2), r.Grow(k * 2));
            var pts = EstiloV3.Cantos(r, 12);
            Color c1 = Desligado ? new Color("#a3adc4") : new Color(_hover ? "#86aef2" : "#7aa4ee");
            Color c2 = Desligado ? new Color("#7f8aa3") : new Color("#3f6cc4");
            DrawPolygon(pts, EstiloV3.Degrade(pts, r, c1, c2));
            DrawStyleBox(EstiloV3.Caixa(new Color(0, 0, 0, 0), Desligado ? new Color("#7f8aa3") : new Color("#3d67b3"), 1, 12), r);
            if (!Desligado)
            {
                // ph runs from 0 to about 1.67 over each 3 s cycle; the shine shows only while ph
                // is below 1, so it sweeps for 1.8 s and then pauses 1.2 s (t = 0.9 gives ph 0.5,
                // halfway across).
                float ph = (float)(_t % 3.0) / 1.8f;
                if (ph < 1)
                {
                    // sx goes from -60 to width + 60, so the sweep starts and ends fully outside
                    // the button.
                    float sx = -60 + (r.Size.X + 120) * ph;
                    var brilho = new Vector2[] { new(sx, r.Position.Y), new(sx + 40, r.Position.Y), new(sx + 20, r.End.Y), new(sx - 20, r.End.Y) };
                    // Clamping the vertices to 6 px inside the edges flattens the parts of the
                    // shine that lie outside the button.
                    for (int k = 0; k < 4; k++) brilho[k].X = Mathf.Clamp(brilho[k].X, r.Position.X + 6, r.End.X - 6);
                    DrawColoredPolygon(brilho, new Color(1, 1, 1, 0.28f));
                }
            }
            var fnt = ThemeArt.TitleFont;
            const int fs = 22;
            if (IconeImg != null)
            {
                Vector2 sz = IconeImg.GetSize();
                // The icon is 40 px tall with its width set by aspect ratio; Max(1, ...) avoids
                // dividing by a zero height, and an 80x40 texture gives wp 80.
                float h = 40f, wp = h * sz.X / Mathf.Max(1, sz.Y);
                float tw = fnt.GetStringSize(Texto, HorizontalAlignment.Left, -1, fs).X;
                // Icon, a 10 px gap and the text are centred together as one group.
                float x0 = (Size.X - tw - wp - 10f) / 2f;
                DrawTextureRect(IconeImg, new Rect2(x0, r.GetCenter().Y - h / 2, wp, h), false);
                // Dark copy one pixel lower acts as a text shadow under the white text.
                DrawString(fnt, new Vector2(x0 + wp + 10, r.GetCenter().Y + 9), Texto, HorizontalAlignment.Left, -1, fs, new Color(0, 0, 0, 0.3f));
                DrawString(fnt, new Vector2(x0 + wp + 10, r.GetCenter().Y + 8), Texto, HorizontalAlignment.Left, -1, fs, Colors.White);
            }
            else
            {
                // An optional glyph prefix, separated from the text by two spaces.
                string partes = (Icone.Length > 0 ? Icone + "  " : "") + Texto;
                DrawString(fnt, new Vector2(0, r.GetCenter().Y + 9), partes, HorizontalAlignment.Center, Size.X, fs, new Color(0, 0, 0, 0.3f));
                DrawString(fnt, new Vector2(0, r.GetCenter().Y + 8), partes, HorizontalAlignment.Center, Size.X, fs, Colors.White);
            }
        }
    }

    /// <summary>Seta circular de navegacao.</summary>
    private sealed partial class SetaNav : BotaoDesenhado
    {
        public bool Direita;
        public override void _Draw()
        {
            Vector2 cnt = Size / 2;
            float radius = Size.X / 2f;
            DrawCircle(cnt + new Vector2(0, 3), radius, new Color(0, 0, 0, 0.35f));
            DrawCircle(cnt, radius, _hover ? new Color(0.16f, 0.25f, 0.5f, 0.95f) : new Color(0.07f, 0.1f, 0.2f, 0.88f));
            DrawArc(cnt, radius - 0.5f, 0, Mathf.Pi * 2, 40, new Color(0.55f, 0.68f, 0.92f, _hover ? 0.9f : 0.45f), 1.2f, true);
            // sg mirrors the chevron so it points right or left.
            float sg = Direita ? 1f : -1f;
            DrawPolyline(new Vector2[] { cnt + new Vector2(-4 * sg, -8), cnt + new Vector2(4 * sg, 0), cnt + new Vector2(-4 * sg, 8) }, new Color("#8fb4ff"), 3f, true);
        }
    }

    /// <summary>Botao redondo com texto.</summary>
    private sealed partial class BotaoAcao : BotaoDesenhado
    {
        public string Texto = "";
        public override void _Draw()
        {
            Vector2 cnt = Size / 2;
            float radius = Size.X / 2f;
            DrawCircle(cnt + new Vector2(0, 3), radius, new Color(0, 0, 0, 0.25f));
            DrawCircle(cnt, radius, _hover ? EstiloV3.Azul : EstiloV3.Papel);
            DrawArc(cnt, radius - 0.5f, 0, Mathf.Pi * 2, 32, EstiloV3.C("b9c9e6"), 1f, true);
            // Font size and baseline scale with the radius; radius 20 gives size 22 drawn 8.4 px
            // below centre.
            DrawString(EstiloV3.F(900), new Vector2(0, cnt.Y + radius * 0.42f), Texto, HorizontalAlignment.Center, Size.X, (int)(radius * 1.1f), _hover ? Colors.White : EstiloV3.Azul);
        }
    }

    /// <summary>Botao plano com texto; vermelho quando Perigo.</summary>
    private sealed partial class BotaoPerigo : BotaoDesenhado
    {
        public string Texto = "";
        public bool Perigo;
        public override void _Draw()
        {
            float lift = _hover && !Desligado ? -2 : 0;
            Rect2 r = new Rect2(0, 3 + lift, Size.X, Size.Y - 6);
            DrawStyleBox(EstiloV3.Caixa(new Color(0, 0, 0, 0.25f), new Color(0, 0, 0, 0), 0, 10), new Rect2(r.Position + new Vector2(0, 3), r.Size));
            DrawStyleBox(EstiloV3.Caixa(_hover && !Desligado ? EstiloV3.PapelSel : EstiloV3.Papel, _hover && !Desligado ? EstiloV3.Azul : EstiloV3.Linha, 1, 10), r);
            // A disabled button is greyed even when Perigo is set.
            var col = Desligado ? new Color(EstiloV3.Apagado, 0.6f) : Perigo ? EstiloV3.Vermelho : EstiloV3.Marinho;
            DrawString(EstiloV3.F(900), new Vector2(0, r.GetCenter().Y + 5), Texto, HorizontalAlignment.Center, Size.X, 13, col);
        }
    }

    private sealed partial class HeroCard : Control
    {
    }
}
