/*
 * A virtual joystick that follows one finger, or the left mouse button as finger 0. A press
 * recentres the base at the touch point, drags move the knob inside a clamped radius, and release
 * resets everything. Its output goes to the outer class's static Direcao and PedindoCorrida
 * fields.
 */
using Godot;

namespace EvneVik.UI;

public partial class ControlesToque
{
    public partial class Direcional : Control
    {
        public const float Area = 190f;
        const float RaioBase = 95f, RaioManopla = 44f;
        /// <summary>
        /// A value of -1 means no finger holds the stick; otherwise it is the touch index of that
        /// finger, or 0 for the mouse.
        /// </summary>
        int _dedo = -1;
        Vector2 _centro, _manopla;

        public override void _Ready()
        {
            Size = new Vector2(Area, Area);
            MouseFilter = MouseFilterEnum.Stop;
            _centro = _manopla = new Vector2(RaioBase, RaioBase);
        }

        public override void _GuiInput(InputEvent e)
        {
            switch (e)
            {
                case InputEventScreenTouch st:
                    // While one finger holds the stick, presses from other fingers are ignored.
                    if (st.Pressed && _dedo < 0)
                    {
                        _dedo = st.Index;
                        _centro = _manopla = st.Position;
                        Atualizar();
                        AcceptEvent();
                    }
                    else if (!st.Pressed && st.Index == _dedo)
                    {
                        Soltar();
                        AcceptEvent();
                    }
                    break;
                case InputEventScreenDrag sd when sd.Index == _dedo:
                    _manopla = sd.Position;
                    Atualizar();
                    AcceptEvent();
                    break;
                case InputEventMouseButton m when m.ButtonIndex == MouseButton.Left:
                    if (m.Pressed) { _dedo = 0; _centro = _manopla = m.Position; Atualizar(); }
                    else Soltar();
                    AcceptEvent();
                    break;
                case InputEventMouseMotion mm when _dedo == 0:
                    _manopla = mm.Position;
                    Atualizar();
                    AcceptEvent();
                    break;
            }
        }

        void Soltar()
        {
            _dedo = -1;
            // The rest position is the centre of the 190-unit area.
            _centro = _manopla = new Vector2(RaioBase, RaioBase);
            Direcao = Vector2.Zero;
            PedindoCorrida = false;
            QueueRedraw();
        }

        void Atualizar()
        {
            Vector2 r = _manopla - _centro;
            // The knob stays within the base: an offset of (120,0) becomes (95,0).
            if (r.Length() > RaioBase)
                r = r.Normalized() * RaioBase;
            _manopla = _centro + r;
            Vector2 max = r / RaioBase;
            // Offsets under a quarter of the radius count as a dead zone. Y is flipped so that up
            // means positive: an offset of (0,-95) gives Direcao (0,1).
            Direcao = max.Length() < 0.25f ? Vector2.Zero : new Vector2(max.X, -max.Y);
            // Running needs at least 0.92 of the radius, about 87.4 units.
            PedindoCorrida = max.Length() >= 0.92f;
            QueueRedraw();
        }

        public override void _Draw()
        {
            bool apertado = _dedo >= 0;
            DrawCircle(_centro, RaioBase, new Color(0, 0, 0, apertado ? 0.35f : 0.22f));
            DrawArc(_centro, RaioBase, 0, Mathf.Tau, 48, new Color(1, 1, 1, apertado ? 0.35f : 0.18f), 2f, true);
            DrawCircle(_manopla, RaioManopla, new Color(1, 1, 1, apertado ? 0.35f : 0.2f));
            DrawArc(_manopla, RaioManopla, 0, Mathf.Tau, 32, new Color(1, 1, 1, 0.5f), 2f, true);
        }
    }
}
