/*
 * A flat, borderless button that works as a resize grip. A left press or release flips a dragging
 * flag and fires Comecou or Soltou. Mouse motion while that flag is set is passed on as its
 * relative movement through Arrastou. _Draw paints three diagonal strokes in the corner picked by
 * EmCima. EmCima should be set before _Ready, because the cursor shape is chosen there.
 */
using System;
using Godot;
using EvneVik.Core;

namespace EvneVik.UI
{
    // Alca para redimensionar JANELAS. Esta alca SE ARRASTA: fica no canto
    // de baixo (EmCima = false) ou no canto de cima (EmCima = true).
    public partial class AlcaDeTamanho : Button
    {
        // Relative: quanto o mouse andou desde o arrasto anterior.
        public Action<Vector2> Arrastou;
        public Action Comecou;
        public Action Soltou;
        public bool EmCima;

        private bool _arrastando;

        public override void _Ready()
        {
            Flat = true;
            FocusMode = FocusModeEnum.None;
            MouseDefaultCursorShape = EmCima ? CursorShape.Bdiagsize : CursorShape.Fdiagsize;
            TooltipText = Lang.T("Arraste para mudar o tamanho");
            foreach (string est in new[] { "normal", "hover", "pressed", "hover_pressed", "focus" })
                AddThemeStyleboxOverride(est, new StyleBoxEmpty());
        }

        public override void _GuiInput(InputEvent e)
        {
            if (e is InputEventMouseButton mb && mb.ButtonIndex == MouseButton.Left)
            {
                // Keeping the old state means Comecou and Soltou fire only on a real change, so a
                // repeated press or a stray release without a press fires nothing.
                bool antes = _arrastando;
                _arrastando = mb.Pressed;
                if (mb.Pressed && !antes) Comecou?.Invoke();
                if (!mb.Pressed && antes) Soltou?.Invoke();
                // Marks the left click as handled so it does not reach parent controls.
                AcceptEvent();
                return;
            }
            // So conta o movimento enquanto o botao esta apertado.
            if (e is InputEventMouseMotion mm && _arrastando)
            {
                Arrastou?.Invoke(mm.Relative);
                AcceptEvent();
            }
        }

        public override void _Draw()
        {
            // The strokes use 0.9 alpha while hovered or dragged and 0.4 otherwise.
            bool destaque = _arrastando || IsHovered();
            Color traco = UiTheme.Text; traco.A = destaque ? 0.9f : 0.4f;
            for (int i = 0; i < 3; i++)
            {
                // off takes the values 4, 8 and 12, which gives three parallel strokes that stop 2
                // px from the chosen corner.
                float off = 4 + i * 4;
                if (EmCima) DrawLine(new Vector2(Size.X - off, 2), new Vector2(Size.X - 2, off), traco, 1.5f, true);
                else DrawLine(new Vector2(Size.X - off, Size.Y - 2), new Vector2(Size.X - 2, Size.Y - off), traco, 1.5f, true);
            }
        }

        public override void _Notification(int what)
        {
            // Redrawing on mouse enter and exit keeps the hover highlight in _Draw up to date.
            if (what == (int)NotificationMouseEnter || what == (int)NotificationMouseExit) QueueRedraw();
        }
    }
}
