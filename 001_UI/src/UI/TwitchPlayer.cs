/*
 * Shows a channel's live stream in an embedded web view inside a draggable, two-size panel, but
 * only when a class named WebView is registered in Godot's ClassDB. Abrir creates the web view and
 * shows the panel. Layout sizes and anchors the panel inside its parent, and AplicarTela fits the
 * web view below the top bar whenever the panel's size changes. _GuiInput handles hover, dragging
 * by the top bar and the three header buttons, and _Draw paints the frame, header, live badge and
 * icons from the shared fields grande, movido, arrastando and sobre. Fechar frees the web view
 * and, on Windows, returns keyboard focus to the game window, which _Input also does on every
 * mouse press.
 */
using System;
using System.Collections.Generic;
using Godot;
using EvneVik.Core;
using EvneVik.Effects;

namespace EvneVik.UI
{
    /// <summary>
    /// Player de live da Twitch: player nativo embutido, estilo do painel de Twitch
    /// (drag pelo topo, botões modo/popout/fechar).
    /// </summary>
    public partial class TwitchPlayer : Control
    {
        static readonly Color TwX = new Color("9146ff");   // roxo oficial da Twitch
        static readonly Color TwXp = new Color("8b5cf6"); // borda pastel (combina c/ o jogo)
        static readonly Color TwXg = new Color("c4a1ff");
        static readonly Color VAO = new Color("eb0400");  // vermelho "ao vivo"
        /// <summary>
        /// Height of the header strip; the web view starts at this Y, and presses above it start a
        /// drag.
        /// </summary>
        const float TopBH = 38f;
        /// <summary>
        /// Panel sizes for the two modes: small (400x263) when grande is false, large (820x499)
        /// when it is true.
        /// </summary>
        const float Smin = 400f, Shor = 263f;   // tamanho do player dentro do painel (3:2)
        const float Sgrand = 820f, Shorg = 499f;
        /// <summary>
        /// Set by the constructor, so the most recently constructed panel wins; cleared in
        /// _ExitTree only if it still points at this node.
        /// </summary>
        public static TwitchPlayer Instance { get; private set; }
        public static string Teste;
        /// <summary>
        /// Abrir returns false without doing anything when this is false.
        /// </summary>
        public static bool Disponivel => ClassDB.ClassExists("WebView");
        string login = "", nome = "";
        /// <summary>
        /// grande selects the large size; movido records that the user dragged the panel, so Layout
        /// keeps the position instead of re-anchoring; arrastando is true between a press on the
        /// header and the button release.
        /// </summary>
        bool grande, arrastando, movido;
        /// <summary>
        /// Index of the hovered header button, or -1 for none; _Draw uses it to highlight that
        /// button.
        /// </summary>
        int sobre = -1;
        Vector2 pegou;
        Control web;
        public TwitchPlayer()
        {
            Instance = this;
            // Stop makes the panel consume mouse events, so clicks don't reach controls behind it.
            MouseFilter = MouseFilterEnum.Stop;
            Visible = false;
        }
        public override void _ExitTree()
        {
            if (Instance == this) Instance = null;
        }
        /// <summary>Abre o painel com a live do canal.</summary>
        public bool Abrir(string login, string nome)
        {
            if (!Disponivel) return false;
            this.login = login;
            // An empty or null display name falls back to the login, so the avatar initial and
            // title always have text when the login has any.
            this.nome = string.IsNullOrEmpty(nome) ? login : nome;
            // Each open starts small and re-anchored, whatever size or position the previous
            // stream left.
            grande = false;
            movido = false;
            Visible = true;
            // Runs before the web view exists, so its AplicarTela call does nothing here; the one
            // after AddChild sizes the new view.
            Layout();
            string url = "https://valsalix.example/live.html?c=" + login;
            try
            {
                // Any previous view is queued for freeing before a new one replaces it, so only
                // one view stays in use.
                if (web != null && GodotObject.IsInstanceValid(web))
                {
                    web.QueueFree();
                    web = null;
                }
                // Created through ClassDB by name; a failure here or in the Set calls lands in the
                // catch, which hides the panel.
                web = ClassDB.Instantiate("WebView").As<Control>();
                web.Set("url", url);
                web.Set("full_window_size", false);
                web.Set("transparent", false);
                web.MouseFilter = MouseFilterEnum.Stop;
                AddChild(web);
                AplicarTela();
                Log.Info("[twitch] player aberto: " + login);
                return true;
            }
            catch (Exception e)
            {
                Log.Info("[twitch] player falhou: " + e.Message);
                Fechar();
                return false;
            }
        }
        /// <summary>
        /// Switches to the large size and clears movido, so Layout centres the panel in its parent.
        /// </summary>
        public void Aumentar()
        {
            grande = true;
            movido = false;
            Layout();
        }
        public void Fechar()
        {
            if (web != null && GodotObject.IsInstanceValid(web))
            {
                web.QueueFree();
            }
            web = null;
            Visible = false;

            // Depois de destruir o WebView, devolve o foco à janela do jogo.
            Callable.From(DevolverTeclado).CallDeferred();
        }
        /// <summary>
        /// Windows only: gets the game window's native handle and hands it keyboard focus with the
        /// Win32 SetFocus; any exception is swallowed, and a zero handle is skipped.
        /// </summary>
        static void DevolverTeclado()
        {
            if (!OperatingSystem.IsWindows())
            {
                return;
            }

            try
            {
                IntPtr game = (IntPtr)DisplayServer.WindowGetNativeHandle(DisplayServer.HandleType.WindowHandle);
                if (game != IntPtr.Zero)
                {
                    SetFocus(game);
                }
            }
            catch (Exception)
            {
            }
        }
        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern IntPtr SetFocus(IntPtr hWnd);
        public override void _Input(InputEvent e)
        {
            if (!Visible || web == null)
            {
                return;
            }

            // Any mouse press anywhere while the player is open pulls keyboard focus back to the
            // game window, so key input keeps reaching the game after clicks.
            if (e is InputEventMouseButton mouse && mouse.Pressed)
            {
                DevolverTeclado();
            }
        }
        Vector2 Tela => GetParentAreaSize();
        /// <summary>Tamanho/posição dentro do painel; reancora no canto (ou restaura o centro).</summary>
        void Layout()
        {
            Vector2 area = Tela;
            Size = grande ? new Vector2(Sgrand, Shorg) : new Vector2(Smin, Shor);
            // Unmoved panels are re-anchored: large mode is centred and floored, small mode sits
            // 12 px from the right and 22 px from the bottom. With a 1280x720 parent, small gives
            // (868, 435) and large gives (230, 110).
            if (!movido)
            {
                Position = grande ? ((area - Size) / 2f).Floor()
                                  : new Vector2(area.X - Size.X - 12f, area.Y - Size.Y - 22f);
            }
            // Clamps the position into the parent area; when the panel is larger than the area,
            // Max(0, ...) pins it to 0.
            Position = new Vector2(Mathf.Clamp(Position.X, 0, Mathf.Max(0, area.X - Size.X)),
                                   Mathf.Clamp(Position.Y, 0, Mathf.Max(0, area.Y - Size.Y)));
            AplicarTela();
            QueueRedraw();
        }
        void AplicarTela()
        {
            if (web == null || !GodotObject.IsInstanceValid(web)) return;
            // Vídeo logo abaixo do topo, dentro do painel (sem cobrir o topo onde ficam os botões).
            web.Position = new Vector2(1, TopBH);
            // Leaves a 1 px border on the left, right and bottom: in small mode the view is
            // 398x224 at (1, 38).
            web.Size = new Vector2(Size.X - 2, Size.Y - TopBH - 1);
        }
        public override void _Notification(int what)
        {
            // Resizes come from Layout's Size change, so the web view follows every mode switch.
            if (what == NotificationResized)
            {
                AplicarTela();
                return;
            }
            if (what == NotificationMouseExit && sobre != -1) { sobre = -1; QueueRedraw(); }
        }
        /// <summary>
        /// Three 28x28 squares, 32 px apart, right-aligned with an 8 px margin; at width 400,
        /// buttons 0, 1 and 2 start at X 300, 332 and 364.
        /// </summary>
        Rect2 Btn(int i) => new Rect2(Size.X - 36 - (2 - i) * 32, 5, 28, 28);
        public override void _GuiInput(InputEvent e)
        {
            if (e is InputEventMouseMotion mv)
            {
                if (arrastando)
                {
                    // Moves by the mouse delta, then applies the same clamp as Layout; setting
                    // movido keeps the dragged position when the panel is later laid out without a
                    // mode change.
                    Position += mv.Relative;
                    Vector2 area = Tela;
                    Position = new Vector2(Mathf.Clamp(Position.X, 0, Mathf.Max(0, area.X - Size.X)),
                                           Mathf.Clamp(Position.Y, 0, Mathf.Max(0, area.Y - Size.Y)));
                    movido = true;
                }
                int s = -1;
                // If several rectangles contained the point, the last match would win; the squares
                // don't overlap, so at most one matches.
                for (int i = 0; i < 3; i++) if (Btn(i).HasPoint(mv.Position)) s = i;
                if (s != sobre) { sobre = s; QueueRedraw(); }
                // Pointing hand over a button, move cursor over the rest of the header, and arrow
                // over the video area.
                MouseDefaultCursorShape = s >= 0 ? CursorShape.PointingHand
                    : (mv.Position.Y < TopBH ? CursorShape.Move : CursorShape.Arrow);
                AcceptEvent();
                return;
            }
            if (e is InputEventMouseButton mb && mb.ButtonIndex == MouseButton.Left)
            {
                AcceptEvent();
                // Any left release over the panel ends a drag.
                if (!mb.Pressed) { arrastando = false; return; }
                for (int i = 0; i < 3; i++)
                {
                    if (!Btn(i).HasPoint(mb.Position)) continue;
                    SoundManager.PlayButton();
                    // Toggling size clears movido, so the panel re-anchors to the corner or the
                    // centre for the new size.
                    if (i == 0) { grande = !grande; movido = false; Layout(); }             // tamanho
                    else if (i == 1) OS.ShellOpen("https://www.twitch.tv/" + login);       // popout
                    else Fechar();                                                           // fechar
                    return;
                }
                // A press on the header outside the buttons starts a drag.
                if (mb.Position.Y < TopBH) { arrastando = true; pegou = mb.Position; }
            }        }
        public override void _Draw()
        {
            Rect2 card = new Rect2(Vector2.Zero, Size);
            // Sombra suave em camadas (o jogo desenha painéis chapados).
            for (int L = 4; L >= 1; L--)
            {
                var sh = EstiloV3.Caixa(new Color(0, 0, 0, 0.14f), new Color(0, 0, 0, 0), 0, 10 + L * 2);
                // Four translucent layers, each grown by 2L and shifted 4 px down, so they overlap
                // more near the panel and read as a soft drop shadow.
                Rect2 r = card.Grow(L * 2); r.Position = card.Position + new Vector2(-L * 2, -L * 2 + 4);
                DrawStyleBox(sh, r);
            }
            for (int L = 3; L >= 1; L--)        // glow roxo na borda
                DrawStyleBox(EstiloV3.Caixa(new Color(0, 0, 0, 0), new Color(TwX, 0.13f / L), L * 2, 10 + L * 2), card.Grow(L * 2));
            DrawStyleBox(EstiloV3.Caixa(new Color("0e0913"), TwXp, 1, 10), card);
            // Topo da cor da Twitch (roxo escurinho → mais escuro), curvas só no topo.
            Vector2[] tp = EstiloV3.Cantos(new Rect2(1, 1, Size.X - 2, TopBH + 8f), 9f);
            var tc = new Color[tp.Length];
            for (int i = 0; i < tp.Length; i++)
                tc[i] = new Color("33145c").Lerp(new Color("1d0e33"), Mathf.Clamp(tp[i].X / Size.X, 0, 1));
            DrawPolygon(tp, tc);
            DrawRect(new Rect2(1, TopBH - 1, Size.X - 2, 1), new Color("5b3a99"));
            // Logo da Twitch
            Rect2 lg = new Rect2(10, 7, 24, 24);
            Vector2[] lp = EstiloV3.Cantos(lg, 6);
            DrawPolygon(lp, EstiloV3.Degrade(lp, lg, new Color("a06bff"), new Color("7b3ff2")));
            // Glitch do boneco vendo a tela
            Glitch(lg.GetCenter() + new Vector2(0, 0.5f), 0.55f);
            // Avatar: círculo com a inicial do canal
            Vector2 av = new Vector2(53, 19);
            DrawCircle(av, 13f, TwXp);
            DrawCircle(av, 11f, new Color("5c2bb5"));
            // The avatar shows the uppercased first character of the name, or "?" when the name is
            // empty, centred in a 22 px box around the circle.
            DrawString(F(800), new Vector2(av.X - 11, av.Y + 5), nome.Length > 0 ? nome.Substring(0, 1).ToUpperInvariant() : "?",
                HorizontalAlignment.Center, 22, 13, Colors.White);
            // Nome do canal + selo "AO VIVO"
            float x0 = 74;
            string nomeT = nome;
            // Shortens the title until it fits the width left beside the badge and buttons (Size.X
            // - 240, so 160 px in small mode). Each pass drops two characters and adds an
            // ellipsis, a net loss of one, and it stops at three characters even if the title
            // still doesn't fit.
            while (nomeT.Length > 3 && F(700).GetStringSize(nomeT, HorizontalAlignment.Left, -1, 14).X > Size.X - x0 - 96 - 70)
                nomeT = nomeT.Substring(0, nomeT.Length - 2) + "…";
            DrawString(F(700), new Vector2(x0, 24), nomeT, HorizontalAlignment.Left, -1, 14, Colors.White);
            float selox = x0 + F(700).GetStringSize(nomeT, HorizontalAlignment.Left, -1, 14).X + 8;
            // The badge starts 8 px after the drawn title and is 12 px wider than its translated
            // text.
            Rect2 sel = new Rect2(selox, 11, F(800).GetStringSize(Lang.T("AO VIVO"), HorizontalAlignment.Left, -1, 10).X + 12, 17);
            DrawStyleBox(EstiloV3.Caixa(VAO, new Color(0, 0, 0, 0), 0, 4), sel);
            DrawString(F(800), new Vector2(sel.Position.X, sel.Position.Y + 12.5f), Lang.T("AO VIVO"), HorizontalAlignment.Center, sel.Size.X, 10, Colors.White);
            // Botões (modo / popout / fechar)
            for (int i = 0; i < 3; i++)
            {
                Rect2 r = Btn(i);
                DrawStyleBox(EstiloV3.Caixa(new Color(1, 1, 1, sobre == i ? 0.16f : 0.06f), new Color(0, 0, 0, 0), 0, 6), r);
                Vector2 c = r.GetCenter(); Color ic = new Color("e6deef");
                if (i == 0) // modo: setas em diagonal
                {
                    // d flips the arrowheads: in small mode they sit at the diagonal's ends and
                    // point outward, and in large mode they sit near the centre and point inward.
                    float d = grande ? -1 : 1;
                    DrawLine(c + new Vector2(-5, 5), c + new Vector2(5, -5), ic, 1.8f, true);
                    Vector2 a1 = grande ? c + new Vector2(-1, 1) : c + new Vector2(5, -5);
                    Vector2 a2 = grande ? c + new Vector2(1, -1) : c + new Vector2(-5, 5);
                    DrawPolyline(new[] { a1 + new Vector2(-4 * d, 0), a1, a1 + new Vector2(0, 4 * d) }, ic, 1.8f, true);
                    DrawPolyline(new[] { a2 + new Vector2(4 * d, 0), a2, a2 + new Vector2(0, -4 * d) }, ic, 1.8f, true);
                }
                else if (i == 1) // popout: caixa com seta
                {
                    DrawPolyline(new[] { c + new Vector2(1, -5), c + new Vector2(-5, -5), c + new Vector2(-5, 5), c + new Vector2(5, 5), c + new Vector2(5, -1) }, ic, 1.6f, true);
                    DrawLine(c + new Vector2(-1, 1), c + new Vector2(6, -6), ic, 1.6f, true);
                    DrawPolyline(new[] { c + new Vector2(2, -6), c + new Vector2(6, -6), c + new Vector2(6, -2) }, ic, 1.6f, true);
                }
                else // X
                {
                    DrawLine(c + new Vector2(-4.5f, -4.5f), c + new Vector2(4.5f, 4.5f), ic, 1.8f, true);
                    DrawLine(c + new Vector2(4.5f, -4.5f), c + new Vector2(-4.5f, 4.5f), ic, 1.8f, true);
                }
            }
            // Placeholder text centred in the video area, under where the web view child is
            // placed.
            DrawString(F(600), new Vector2(0, TopBH + (Size.Y - TopBH) / 2f + 5), Lang.T("Carregando a live..."),
                HorizontalAlignment.Center, Size.X, 13, new Color("b3a6c4"));
        }
        static readonly Dictionary<int, Godot.Font> fontes = new Dictionary<int, Godot.Font>();
        /// <summary>
        /// Caches one SystemFont per weight in a static dictionary shared by all instances; the
        /// font tries the listed family names in order.
        /// </summary>
        static Godot.Font F(int peso)
        {
            if (!fontes.TryGetValue(peso, out Godot.Font f))
            {
                var sf = new SystemFont { FontNames = new[] { "Segoe UI", "Verdana", "Arial" }, FontWeight = peso, Antialiasing = TextServer.FontAntialiasing.Gray };
                fontes[peso] = sf; f = sf;
            }
            return f;
        }
        void Glitch(Vector2 c, float s)
        {
            // Maps icon coordinates around centre c, scaled by s, so the shapes below keep their
            // proportions at any size.
            Vector2 P(float x, float y) => c + new Vector2(x, y) * s;
            Vector2[] core = { P(-10, -13), P(12, -13), P(12, 3), P(4, 11), P(-1, 11), P(-5, 15), P(-5, 11), P(-12, 11), P(-12, -8) };
            DrawColoredPolygon(core, Colors.White);
            Vector2[] tela = { P(-8, -10), P(9, -10), P(9, 2), P(4, 7), P(-1, 7), P(-4, 10), P(-4, 7), P(-8, 7) };
            DrawColoredPolygon(tela, new Color("8c4cf8"));
            DrawRect(new Rect2(P(-2, -6), new Vector2(2.6f, 7) * s), Colors.White);
            DrawRect(new Rect2(P(4, -6), new Vector2(2.6f, 7) * s), Colors.White);
        }
    }
}
