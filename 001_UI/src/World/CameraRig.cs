using Godot;
using System;
using System.Collections.Generic;

namespace EvneVik.World
{
    /// <summary>
    /// Camera RO: gira ao redor do alvo, scroll = zoom, arrasto = giro/pitch.
    /// </summary>
    public partial class CameraRig : Node3D
    {
        public Camera3D Camera { get; private set; }

        public Vector3 Target; // ponto de foco (personagem)
        public float Yaw = 0f; // graus
        public float Pitch = 50f; // graus
        public float Distance = 60f;
        public float MinDistance = 20f, MaxDistance = 160f;
        public float MinPitch = 35f, MaxPitch = 65f;

        public float AlvoAcima = 0f;                      // altura do foco acima de Target

        public bool Smooth = true;                      // amortece movimento

        // Função opcional que informa a posição de foco.
        // Se preenchida, sobrescreve Target a cada frame.
        public Func<Vector3?> Seguir;

        // Distância forçada para testes (0 = desligada).
        public static float TestDistance;

        // Mapa usado para testar a altura do terreno atrás da câmera.
        public MapView Mapa;

        // Quando retorna true, a roda do mouse está em uso por outro elemento e não faz zoom.
        public static Func<bool> RodaOcupada;

        /// <summary>
        /// -1 matches no Estilo member, so before AplicarEstilo first runs the rig counts as having
        /// no style applied, and Passo uses the classic step.
        /// </summary>
        private Estilo _estiloPosto = (Estilo)(-1);
        private float _yawTarget;
        private float _distTarget = 60f;
        private float _pitchTarget = 50f;
        private Vector3 _current;
        private bool _dragging;
        private bool _hasPosition;
        private float _pincaAnterior;

        // MODOS DE CAMERA (CAMERA MODES)
        public enum Estilo { Classica, Ombro }
        public static Estilo EstiloAtual = Estilo.Classica;

        // Aplica limites e alvos do estilo; sem suave, a câmera salta direto para eles
        public void AplicarEstilo(Estilo e, bool suave = true)
        {
            _estiloPosto = e;
            if (e == Estilo.Ombro)
            {
                MinPitch = 2f; MaxPitch = 45f;        // mais baixo — fica na linha do ombro do avatar
                MinDistance = 5f; MaxDistance = 40f;    // máx. curto
                _distTarget = 12f;                     // câmera por trás, perto do personagem
                _pitchTarget = 16f;
                AlvoAcima = 1.35f;                      // foco perto da cabeça/ombro
                if (Camera != null) Camera.Fov = 50f;         // abertura mais ampla, sensação de proximidade
            }
            else
            {
                MinPitch = 35f; MaxPitch = 65f;
                MinDistance = 20f; MaxDistance = 160f;
                _distTarget = 60f; 
                _pitchTarget = 50f;
                AlvoAcima = 0f;                         // câmera aponta na raiz do boneco (como sempre foi)
                if (Camera != null) Camera.Fov = 15f;
            }
            // Without the snap, only the targets change and _Process eases Pitch and Distance
            // toward them. Yaw is never touched by a style change.
            if (!suave) { Pitch = _pitchTarget; Distance = _distTarget; }
        }

        // CAMERA
        public override void _Ready()
        {
            // A Fov of 15 matches the classic style. AplicarEstilo overwrites it right after, so
            // both places must stay in agreement.
            Camera = new Camera3D { Fov = 15f, Near = 1f, Far = 1500f, Current = true };
            AddChild(Camera);
            // This must run after Camera exists, or the style's Fov is skipped.
            AplicarEstilo(EstiloAtual, suave: false);
            // This runs after AplicarEstilo because that call resets MinDistance. Lowering the
            // minimum keeps later clamps from pushing a small test distance back up.
            if (TestDistance > 0f) { MinDistance = Mathf.Min(MinDistance, TestDistance); Distance = _distTarget = TestDistance; }
            // Starting values equal their targets, so the first frame does not ease in. Copying
            // Yaw to _yawTarget keeps a preset Yaw from drifting back to 0.
            Pitch = _pitchTarget; Distance = _distTarget; _yawTarget = Yaw;
        }

        // direção (0..7) dos sprites conforme o giro da câmera
        public int SpriteDirection => ((int)Mathf.Floor((Yaw + 22.5f) / 45f) % 8 + 8) % 8;

        // true se o mouse está sobre um controle visível da interface que bloqueia o mouse
        private static bool SobreInterface(Control c)
        {
            // Walks up through Control parents and stops at the first parent that is not a
            // Control. A null hovered control gives false.
            for (; c != null; c = c.GetParent() as Control)
            {
                if (c.MouseFilter == Control.MouseFilterEnum.Stop && c.IsVisibleInTree()) return true;
            }
            return false;
        }

        // botão direito gira (Shift inclina), roda faz zoom, toques usam pinça
        public override void _UnhandledInput(InputEvent e)
        {
            if (e is InputEventMouseButton mb)
            {
                // Double right-click resets the turn target to 0; _Process eases Yaw back to it.
                if (mb.ButtonIndex == MouseButton.Right) { _dragging = mb.Pressed; if (mb.DoubleClick) _yawTarget = 0f; }
                else if ((RodaOcupada == null || !RodaOcupada()) && mb.Pressed
                    && (mb.ButtonIndex == MouseButton.WheelUp || mb.ButtonIndex == MouseButton.WheelDown)
                    && !SobreInterface(GetViewport().GuiGetHoveredControl()))
                {
                    // With InverterZoom off, wheel down brings the camera closer and wheel up
                    // pushes it away; turning it on swaps them.
                    bool maisPerto = (mb.ButtonIndex == MouseButton.WheelUp) == Core.GraphicsSettings.InverterZoom;
                    _distTarget = Mathf.Clamp(_distTarget + (maisPerto ? -Passo : Passo), MinDistance, MaxDistance);
                }
            }
            else if (e is InputEventMouseMotion mm && _dragging)
            {
                // Each pixel of vertical drag adds 0.2 degrees of pitch. The limits are the
                // current style's.
                if (Input.IsKeyPressed(Key.Shift)) _pitchTarget = Mathf.Clamp(_pitchTarget + mm.Relative.Y * 0.2f, MinPitch, MaxPitch);
                else _yawTarget += mm.Relative.X * (Core.GraphicsSettings.InverterGiro ? 0.4f : -0.4f);
                // Mouse drag writes the values directly, so mouse turning has no easing lag. Touch
                // only moves the targets.
                Yaw = _yawTarget; Pitch = _pitchTarget;
            }
            else if (e is InputEventScreenTouch t) Dedo(t);
            else if (e is InputEventScreenDrag sd) Arrastar(sd);
        }

        // celular detecta os dedos para poder usar pinça
        private readonly Dictionary<int, Vector2> _dedos = new();
        /// <summary>
        /// This is static so that other code can check it and ignore ground taps while two fingers
        /// are down.
        /// </summary>
        public static bool GestoDeCamera { get; private set; } // dois dedos - para os toques no chão não dispararem andar

        private void Dedo(InputEventScreenTouch t)
        {
            if (t.Pressed) _dedos[t.Index] = t.Position; else _dedos.Remove(t.Index);
            // Once fewer than two fingers remain, the pinch resets, so the next pinch does not
            // compare against an old spread and jump.
            if (_dedos.Count < 2) _pincaAnterior = 0f;
            GestoDeCamera = _dedos.Count >= 2;
        }

        // com dois dedos: a pinça faz zoom, o arrasto gira e inclina a câmera
        private void Arrastar(InputEventScreenDrag sd)
        {
            // A drag from a finger that never reported a press is ignored.
            if (!_dedos.ContainsKey(sd.Index)) return;
            _dedos[sd.Index] = sd.Position;
            if (_dedos.Count < 2) return;
            GestoDeCamera = true;
            var pos = new Vector2[2]; int n = 0;
            // Only the first two fingers in enumeration order count. A third finger does not
            // change the spread.
            foreach (var p in _dedos.Values) { pos[n++] = p; if (n == 2) break; }
            float afastou = pos[0].DistanceTo(pos[1]);
            if (_pincaAnterior > 0f)
            {
                // Fingers moving together make dif positive and push the camera away. In classic
                // style, shrinking the spread by 50 px gives 50 * 0.02 * 3 = 3 units, the same as
                // one wheel step.
                float dif = (_pincaAnterior - afastou) * 0.02f * Passo;
                _distTarget = Mathf.Clamp(_distTarget + dif, MinDistance, MaxDistance);
            }
            _pincaAnterior = afastou;
            _yawTarget += sd.Relative.X * 0.2f;
            _pitchTarget = Mathf.Clamp(_pitchTarget + sd.Relative.Y * 0.1f, MinPitch, MaxPitch);
        }

        // passo de zoom conforme o estilo da câmera
        private float Passo => _estiloPosto == Estilo.Ombro ? 1.5f : 3f;

        // chamada em toda frame
        public override void _Process(double delta)
        {
            // This picks up changes to the static EstiloAtual made from anywhere, and applies them
            // eased.
            if (_estiloPosto != EstiloAtual) AplicarEstilo(EstiloAtual);
            // Easing factor: at 60 fps t = 1/60 * 6 = 0.1. With Smooth off t = 1, so everything
            // jumps.
            float t = Smooth ? Mathf.Min(1f, (float)delta * 6f) : 1f;
            if (!_hasPosition)
            {
                // On the first frame the focus starts on Target instead of sweeping in from the
                // origin.
                _current = Target;
                _hasPosition = true;
            }
            // A null Seguir, or one that returns null, leaves Target as it was.
            if (Seguir?.Invoke() is Vector3 p) Target = p;
            // no estilo clássico o foco gruda no alvo; no estilo ombro o foco vem amortecido
            _current = EstiloAtual == Estilo.Classica ? Target : _current.Lerp(Target, t);
            // Angles and distance ease at twice the focus rate, also capped at 1.
            float peso = Mathf.Min(1f, t * 2f);
            Yaw = Mathf.Lerp(Yaw, _yawTarget, peso);
            Distance = Mathf.Lerp(Distance, _distTarget, peso);
            Pitch = Mathf.Lerp(Pitch, _pitchTarget, peso);
            Posicionar();
        }

        // SKILL SHAKING
        // Tremor de câmera por um intervalo (ex.: impacto de skill)
        public static void Tremer(double inicioMs, double duracaoMs, float forca = 1f)
        {
            if (SemTremor) return;
            // The minimum length is 30 ms. A new call replaces any running shake. inicioMs must be
            // on the same clock as Time.GetTicksMsec.
            _tremorInicio = inicioMs; _tremorFim = inicioMs + Math.Max(30.0, duracaoMs); _tremorForca = forca;
        }
        public static bool SemTremor = false;
        private static double _tremorInicio = 0;
        private static double _tremorFim = 0;
        private static float _tremorForca = 0;
        private static readonly Random _rand = new Random();
        private void Posicionar()
        {
            float y = Mathf.DegToRad(Yaw), p = Mathf.DegToRad(Pitch);
            // At pitch 0 the direction is horizontal and at 90 it points straight up. Yaw 0 points
            // along +Z.
            var dir = new Vector3(Mathf.Sin(y) * Mathf.Cos(p), Mathf.Sin(p), Mathf.Cos(y) * Mathf.Cos(p));
            var foco = _current + Vector3.Up * AlvoAcima;
            var d = DistanciaLivre(foco, dir);
            Camera.GlobalPosition = foco + dir * d;
            Camera.LookAt(foco, Vector3.Up);

            // Aplica o tremor enquanto estiver ativo, diminuindo até o fim.
            double agora = Godot.Time.GetTicksMsec();
            if (agora >= _tremorInicio && agora < _tremorFim)
            {
                // k falls linearly from 1 at the start to 0 at the end of the shake.
                float k = (float)((_tremorFim - agora) / Math.Max(1.0, _tremorFim - _tremorInicio));
                // The amplitude grows with distance so the shake looks about the same size on
                // screen. At d = 60, force 1 and k = 1, that is 0.72 units sideways and 0.43
                // vertically.
                float amp = 0.012f * d * _tremorForca * k;
                Camera.GlobalPosition += Camera.GlobalBasis.X * (float)(_rand.NextDouble() * 2 - 1) * amp
                                       + Camera.GlobalBasis.Y * (float)(_rand.NextDouble() * 2 - 1) * amp * 0.6f;
            }

            // envia aos shaders a distância de esmaecimento (cam_fade) conforme o estilo
            RenderingServer.GlobalShaderParameterSet(Core.SN.De("cam_fade"), _estiloPosto == Estilo.Ombro ? 9f : 5f);
        }

        // Encurta a distância quando o terreno fica entre o foco e a câmera
        float DistanciaLivre(Vector3 foco, Vector3 dir)
        {
            // With no map there is no terrain test, and the full distance is used.
            if (Mapa == null) return Distance;
            // fora do estilo ombro só testa a partir de 60% da distância
            float inicio = MinDistance * 0.5f;
            // Classic at Distance 60: inicio = max(10, 36) = 36, so sampling runs 36, 37.5, … 60.
            // In shoulder style with MinDistance 5 it starts at 2.5.
            if (_estiloPosto != Estilo.Ombro) inicio = Mathf.Max(inicio, Distance * 0.6f);
            const float canto = 1.5f;                        // passo da amostragem
            for (float x = inicio; x <= Distance; x += canto)
            {
                var ponto = foco + dir * x;
                float c = Mapa.AlturaGlobal(ponto.X, ponto.Z);
                // The camera stops one sample short of the first point less than 1.6 above ground,
                // and never closer than inicio. A NaN height counts as no ground.
                if (!float.IsNaN(c) && ponto.Y <= c + 1.6f) return Mathf.Max(inicio, x - canto);
            }
            return Distance;
        }

        // Define distância e giro imediatamente.
        public void SetView(float distance, float yaw)
        {
            // Current and target values are both set, so no easing follows.
            Distance = _distTarget = Mathf.Clamp(distance, MinDistance, MaxDistance);
            Yaw = _yawTarget = yaw;
        }
        /// <summary>
        /// Seguir is not called here. Target must already hold the focus point.
        /// </summary>
        public void SnapToTarget() { _current = Target; _hasPosition = true; Posicionar(); }
    }
}
