/*
 * Shows a banner at the top of the HUD when a fish enters the album, and keeps at most one banner
 * at a time through a static field. Mostrar finds the "HudRoot" control, frees any earlier banner,
 * adds a 340x108 banner centred at y = 110 and then calls Montar. Montar adds the fish sprite and
 * a tween that fades in over 0.25 s, waits 4.5 s, fades out over 0.6 s and frees the node. A left
 * click opens the album window if it is closed and removes the banner. _Process redraws every
 * frame so the shine stripe moves.
 */
using Godot;
using EvneVik.Core;

namespace EvneVik.UI
{
    // No topo da tela: um peixe novo entrou no album.
    // Clicando, o jogador vai conhecer a colecao.
    public partial class NovoPeixe : Control
    {
        private static NovoPeixe _instancia;

        private int _peixe;
        private double _t;

        public static void Mostrar(Node perto, int peixe)
        {
            // Returns without effect when the node is gone or outside the scene tree, because
            // GetTree is used just below.
            if (perto == null || !GodotObject.IsInstanceValid(perto) || !perto.IsInsideTree()) return;
            var root = perto.GetTree().Root.FindChild("HudRoot", true, false) as Control;
            if (root == null) return;
            // The older banner is freed so a fast run of new fish never stacks banners.
            if (_instancia != null && GodotObject.IsInstanceValid(_instancia)) _instancia.QueueFree();

            var vi = new NovoPeixe { _peixe = peixe, MouseFilter = MouseFilterEnum.Stop };
            vi.Size = new Vector2(340, 108);
            vi.MouseDefaultCursorShape = CursorShape.PointingHand;
            vi.TooltipText = Lang.T("Clique para ver o Album de Peixes");
            _instancia = vi;
            root.AddChild(vi);
            var srt = UiTheme.ViewSize(vi);
            // Centres the banner horizontally: with a view 1280 px wide, X = (1280 - 340) / 2 =
            // 470.
            vi.Position = new Vector2((srt.X - vi.Size.X) / 2f, 110);
            vi.Montar();
        }

        private void Montar()
        {
            // _peixe is an index into PeixesDoAlbum.Lista, so a value out of range throws here and
            // again in _Draw.
            var bx = Data.PeixesDoAlbum.Lista[_peixe];
            string spr = Data.ClientData.JobSpriteName(bx.Job);
            // The sprite is added only when JobSpriteName returns a name.
            if (spr != null) EstiloV3.Bicho(this, spr, new Rect2(8, 8, 100, 92));
            // The banner starts fully transparent so the first tween step fades it in.
            Modulate = new Color(1, 1, 1, 0);
            var twn = CreateTween();
            twn.TweenProperty(this, "modulate:a", 1f, 0.25);
            twn.TweenInterval(4.5);
            twn.TweenProperty(this, "modulate:a", 0f, 0.6);
            // The node frees itself after about 5.35 s in total unless a click removes it first.
            twn.TweenCallback(Callable.From(QueueFree));
            EstiloV3.Pulinho(this);
        }

        public override void _GuiInput(InputEvent e)
        {
            if (e is InputEventMouseButton mb && mb.Pressed && mb.ButtonIndex == MouseButton.Left)
            {
                AcceptEvent();
                // It only toggles while the album is closed, so a click never closes an album that
                // is already open.
                if (!AlbumPeixesWindow.Aberta) AlbumPeixesWindow.Alternar();
                QueueFree();
            }
        }

        public override void _Process(double delta) { _t += delta; QueueRedraw(); }

        public override void _Draw()
        {
            var bx = Data.PeixesDoAlbum.Lista[_peixe];
            Color raio = AlbumPeixesWindow.cores[bx.Raridade];
            Rect2 srt = new Rect2(Vector2.Zero, Size);
            var cnt = EstiloV3.Cantos(srt, 14);
            DrawPolygon(cnt, EstiloV3.Degrade(cnt, srt, EstiloV3.C("17608f"), EstiloV3.C("082640")));
            // The first corner is repeated at the end so the polyline closes the outline.
            var contorno = new Vector2[cnt.Length + 1]; cnt.CopyTo(contorno, 0); contorno[contorno.Length - 1] = cnt[0];
            DrawPolyline(contorno, raio, 2.5f, true);
            // The stripe moves at 260 px/s and wraps every Size.X + 120 px, then shifts by -60, so
            // it runs from -60 to Size.X + 60 and enters and leaves off the edges. At width 340
            // one pass takes 460 / 260 ≈ 1.77 s.
            float rel = (float)(_t * 260 % (Size.X + 120)) - 60;
            DrawRect(new Rect2(rel, 3, 24, Size.Y - 6), new Color(1, 1, 1, 0.06f));

            var caixa = EstiloV3.F(900);
            DrawString(caixa, new Vector2(118, 30), Lang.T("Novo no album!"), HorizontalAlignment.Left, -1, 13, EstiloV3.C("ffd970"));
            // The dark outline is drawn before the white fill at the same spot, and the width is
            // capped at Size.X - 126 = 214 px to keep the name inside the banner.
            DrawStringOutline(caixa, new Vector2(118, 58), Lang.T(bx.Nome), HorizontalAlignment.Left, Size.X - 126, 19, 3, new Color(0, 0, 0, 0.55f));
            DrawString(caixa, new Vector2(118, 58), Lang.T(bx.Nome), HorizontalAlignment.Left, Size.X - 126, 19, Colors.White);
            DrawString(caixa, new Vector2(118, 80), Lang.T(Data.PeixesDoAlbum.Raridades[bx.Raridade]), HorizontalAlignment.Left, -1, 12, raio);
            DrawString(EstiloV3.F(700), new Vector2(118, 98), Lang.T("Clique para ver o album"), HorizontalAlignment.Left, -1, 9, EstiloV3.C("bfe0ff"));
        }
    }
}
