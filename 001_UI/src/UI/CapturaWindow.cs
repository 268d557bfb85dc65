/*
 * Shows a pet-capture window over the HUD. Comecar replaces any open window, builds the labels and
 * the monster preview, and opens it; Resultado later stores the outcome on that window. _Process
 * bobs the monster and animates the dots until at least TempoResolver seconds have passed and an
 * outcome is known, then Mostrar switches to the result text and reveals the close button. Close
 * clears the shared reference and frees the node.
 */
using Godot;

namespace EvneVik.UI
{
    /// <summary>Captura de mascote (coletor): uma bola joga no monstro e a janela
    /// mostra se o mascote foi capturado ou se escapou.</summary>
    public partial class CapturaWindow : ThemedWindow
    {
        const float Largura = 320f;
        const float Altura = 360f;
        const float RaioBola = 92f;
        const int Confetes = 20;
        const double TempoResolver = 2.4;

        /// <summary>
        /// The one window the static methods act on. Comecar replaces it, and Close clears it only
        /// when it still points to that window.
        /// </summary>
        static CapturaWindow _aberta;

        /// <summary>Tela de captura sobre o HUD.</summary>
        public static void Comecar(Node perto, string desenho, string nome)
        {
            // Closes the previous window first, so only one capture screen is tracked at a time.
            if (_aberta != null && GodotObject.IsInstanceValid(_aberta)) _aberta.Close();
            // Searches the whole tree recursively for a node named HudRoot. If there is none, or
            // it is not a Control, no window is created.
            if (perto.GetTree().Root.FindChild("HudRoot", true, false) is not Control hud) return;
            var w = new CapturaWindow { Title = Core.Lang.T("Captura de mascote"), Hint = "Esc" };
            _aberta = w;
            hud.AddChild(w);
            w.Montar(desenho, nome);
            w.Open();
        }

        /// <summary>Resultado da captura: o chamador avisa aqui.</summary>
        public static void Resultado(bool pegou)
        {
            // An outcome arriving with no live window is dropped. Otherwise it is only stored
            // here, and _Process decides when to show it.
            if (_aberta == null || !GodotObject.IsInstanceValid(_aberta)) return;
            _aberta._pegou = pegou;
        }

        static readonly Color Body = new(0.20f, 0.30f, 0.52f, 1f);
        static readonly Color Dim = new(0.10f, 0.14f, 0.26f, 1f);
        static readonly Color Gold = new(1.0f, 0.78f, 0.25f, 1f);
        static readonly Color On = new(0.30f, 0.85f, 0.45f, 1f);
        static readonly Color Bad = new(0.95f, 0.32f, 0.28f, 1f);

        public static bool Aberta => _aberta != null && GodotObject.IsInstanceValid(_aberta) && _aberta.Visible;

        Vector2 Centro => new(Largura * 0.5f, 144f); // alvo da bola (monstro)
        SpritePreview _monstro;
        Label _titulo, _texto, _sub;
        Button _ok;
        string _nome = "";
        double _t, _tFim;
        bool? _pegou;
        bool _mostrado;
        float _angulo;
        Vector2 _posMonstro;
        Texture2D _ovo;

        /// <summary>
        /// Each label spans x 10 to 310 of the 320-wide window, centered, with a height of the font
        /// size plus 8.
        /// </summary>
        Label Rotulo(string texto, int tam, bool negrito, Color cor, float y)
        {
            var l = MakeLabel(texto, tam, negrito, cor);
            l.Position = new Vector2(10, y);
            l.Size = new Vector2(300, tam + 8);
            l.HorizontalAlignment = HorizontalAlignment.Center;
            AddChild(l);
            return l;
        }

        void Montar(string desenho, string nome)
        {
            _nome = nome;
            _monstro = new SpritePreview { Position = Centro };
            AddChild(_monstro);
            if (!string.IsNullOrWhiteSpace(desenho)) _monstro.MostrarMonstro(desenho);
            _titulo = Rotulo(Core.Lang.T("Captura de mascote"), 15, true, Gold, 46);
            _texto = Rotulo(Core.Lang.T("Capturando") + "...", 12, false, new Color(0.85f, 0.88f, 0.98f), 70);
            _sub = Rotulo(nome, 11, false, new Color("9FA8CC"), 92);
            _posMonstro = _monstro.Position;

            // At 140 wide and x = 90, the button is centered on x = 160. It stays hidden until
            // Mostrar.
            _ok = UiTheme.Button(Core.Lang.T("Fechar"), null); _ok.Size = new Vector2(140, 26);
            _ok.Position = new Vector2(90, 200);
            _ok.Visible = false;
            _ok.Pressed += Close;
            AddChild(_ok);
        }

        public override void _Process(double delta)
        {
            if (!Visible) return;
            _t += delta;
            if (!_mostrado)
            {
                // wobble rápido da bola no chão; aos ~2.4s resolve (real ou timeout)
                float dano = (float)System.Math.Max(1.2, 16.0 * (1 - _t / 2.9));
                // The spin rate falls linearly from 16 at t = 0 to 8 at t ≈ 1.45 s, then holds at
                // the 1.2 floor from t ≈ 2.68 s.
                _angulo += dano * (float)delta;
                // Gives 1, 2, 3 dots in a cycle, changing every third of a second. For example, t
                // = 0.5 gives (int)1.5 % 3 = 1, which makes 2 dots.
                _texto.Text = Core.Lang.T("Capturando") + new string('.', 1 + (int)(_t * 3.0) % 3);
                // The monster hops up to 6 px above its rest position, with one hop every π/6 ≈
                // 0.52 s.
                _monstro.Position = _posMonstro + new Vector2(0, -Mathf.Abs(Mathf.Sin((float)_t * 6)) * 6);
                // An early outcome still waits until 2.4 s. With no outcome, the window shows an
                // escape at 8.4 s.
                if (_t >= TempoResolver && _pegou.HasValue) Mostrar(_pegou.Value);
                else if (_t >= TempoResolver + 6.0) Mostrar(false); // sem resposta do server: escapou
            }
            else
            {
                // Seconds elapsed since the result was shown.
                double tf = _t - _tFim;
                // Unless the capture succeeded, the monster shakes sideways, and the amplitude
                // fades from 6 px to 0 over 0.6 s. At tf = 0.3 it is 3 px.
                if (_pegou != true && tf < 0.6)
                    _monstro.Position = _posMonstro + new Vector2(Mathf.Sin((float)tf * 60) * 6 * (float)(1 - tf / 0.6), 0);
                else
                    _monstro.Position = _posMonstro;
                _angulo += (float)delta * 0.6f;
            }
            QueueRedraw();
        }

        void Mostrar(bool pegou)
        {
            // _pegou is set here too, so a timeout leaves false as the stored outcome that the
            // later shake check reads.
            _mostrado = true; _pegou = pegou; _tFim = _t;
            _texto.Text = pegou ? Core.Lang.T("Mascote capturado!") : Core.Lang.T("Escapou!");
            _texto.AddThemeColorOverride("font_color", pegou ? On : new Color("B23A3A"));
            _titulo.AddThemeColorOverride("font_color", pegou ? Gold : new Color("B23A3A"));
            _sub.Text = pegou ? _nome : Core.Lang.T("Tente de novo");
            _monstro.Visible = false; // o ovo/X aparece em confete
            _ok.Visible = true;
        }

        void Estrela(Vector2 p, float r, Color cor)
        {
            DrawLine(p - new Vector2(r, 0), p + new Vector2(r, 0), cor, 1.6f, true);
            DrawLine(p - new Vector2(0, r), p + new Vector2(0, r), cor, 1.6f, true);
            DrawCircle(p, r * 0.35f, cor);
        }

        public override void Close()
        {
            if (!Visible) return;
            base.Close();
            // Clears the reference only when it still points to this window, so a newer window
            // opened by Comecar stays tracked.
            if (_aberta == this) _aberta = null;
            QueueFree();
        }

        public override void _UnhandledKeyInput(InputEvent e)
        {
            // The keys close the window only after the result is shown, so the animation cannot be
            // dismissed early.
            if (!Visible || !_mostrado) return;
            if (e is InputEventKey k && k.Pressed && (k.Keycode == Key.Space || k.Keycode == Key.Escape
                || k.Keycode == Key.Enter || k.Keycode == Key.KpEnter))
            {
                Close();
                GetViewport().SetInputAsHandled();
            }
        }
    }
}
