/*
 * Nested controls for the character selection screen: a header with four text fields, a labelled
 * button, a two-arrow pager and a character card. Each one paints itself in _Draw with direct
 * drawing calls; the card also holds a SpritePreview child. Clicks are handled in _GuiInput and
 * reported through Action fields (MudarPara, ClicaSimples, ClicaDuplo) that the owning screen
 * assigns. The owner pushes state in: it sets Pagina on the pager and calls Mostra on each card,
 * and both controls then call QueueRedraw.
 */
using System;
using System.IO.Compression;
using Godot;
using EvneVik.Core;
using EvneVik.Data;
using EvneVik.Effects;
using EvneVik.Game;

namespace EvneVik.UI
{
    /// <summary>
    /// Seleção de personagem.
    /// </summary>
    public partial class CharSelectScreen : Control
    {
        private sealed partial class CabecalhoJanela : Control
        {
            /// <summary>
            /// The header fields start as empty strings rather than null.
            /// </summary>
            public string Titulo = "";
            public string Grande1 = "";
            public string Pequeno = "";
            public string Grande2 = "";
        }

        private sealed partial class BotaoRotulo : BotaoDesenhado
        {
            public bool Principal, Perigo;
            public string Texto = "";

            /// <summary>
            /// The colour set is chosen by priority: Desligado wins over everything, then
            /// Principal, then Perigo, then the default style. A button flagged both Principal and
            /// Perigo is drawn as Principal, and the pressed state beats hover where both change
            /// the fill.
            /// </summary>
            public override void _Draw()
            {
                var r = new Rect2(Vector2.Zero, Size);
                Color fund, borda, linha, txt;
                if (Desligado)
                {
                    fund = Cor("f4f6fa"); borda = Cor("e9edf4"); linha = Cor("e2e7f1");
                    txt = Cor("aab3c6");
                }
                else if (Principal)
                {
                    fund = _apertado ? Cor("3d62c4") : _hover ? Cor("86a6f0") : Cor("6f93e8");
                    borda = _apertado ? Cor("2e4a96") : Cor("3d62c4");
                    linha = Cor("2e4a96");
                    txt = Colors.White;
                }
                else if (Perigo)
                {
                    fund = _apertado ? Cor("ecd2d2") : Cor("f7e3e3");
                    borda = _hover ? Cor("ecd2d2") : Cor("f1dede");
                    linha = _hover ? Cor("a85b5b") : Cor("c08a8a");
                    txt = CorAlerta;
                }
                else
                {
                    fund = _apertado ? Cor("d3dbec") : Cor("ffffff");
                    borda = _hover ? Cor("e6ecf8") : Cor("dbe2f0");
                    linha = _hover ? CorDestaque : Cor("8796bb");
                    txt = Cor("2b3554");
                }
                DesenharDegrade(this, r, fund, borda, 4);
                // Transparent fill, so this only traces the outline in the chosen line colour on
                // top of the fill drawn above.
                DrawStyleBox(EstiloV3.Caixa(new Color(0, 0, 0, 0), linha, 1, 4), r);
                // Only an enabled primary button gets a faint white highlight line, inset 4 px
                // from each side.
                if (Principal && !Desligado)
                    DrawLine(new Vector2(4, 1.5f), new Vector2(Size.X - 4, 1.5f), new Color(1, 1, 1, .4f), 1);
                // The baseline sits 4.5 px below the vertical middle, roughly centring the text;
                // primary buttons use size 13, others 12.
                DrawString(EstiloV3.F(900), new Vector2(0, Size.Y / 2 + 4.5f), Texto,
                    HorizontalAlignment.Center, Size.X, Principal ? 13 : 12, txt);
            }
        }

        private sealed partial class PaginacaoControl : Control
        {
            public int Pagina;
            public Action<int> MudarPara;

            public override void _Ready() { MouseFilter = MouseFilterEnum.Stop; }

            /// <summary>
            /// Arrow boxes are 26x22 at y 1. With Size.X 300 the centre is 150, so the left arrow
            /// spans 66..92 and the right one 208..234, leaving the middle free for the page label.
            /// </summary>
            private Rect2 SetaRect(bool dir) => new Rect2(Size.X / 2 + (dir ? 58 : -84), 1, 26, 22);

            public override void _GuiInput(InputEvent e)
            {
                if (!(e is InputEventMouseButton mb) || !mb.Pressed || mb.ButtonIndex != MouseButton.Left) return;
                // Pagina itself is not changed here: the callback gets the requested index, and
                // the owner must set Pagina and redraw. Clicks past the first or last page do
                // nothing.
                if (SetaRect(false).HasPoint(mb.Position) && Pagina > 0) MudarPara?.Invoke(Pagina - 1);
                else if (SetaRect(true).HasPoint(mb.Position) && Pagina < Paginas - 1) MudarPara?.Invoke(Pagina + 1);
                // Any left press is consumed, even one outside both arrows, so it does not reach
                // controls underneath.
                AcceptEvent();
            }

            public override void _Draw()
            {
                // With one page or fewer, neither the arrows nor the label are drawn.
                if (Paginas <= 1) return;
                for (int i = 0; i < 2; i++)
                {
                    bool seta = i == 1;
                    var r = SetaRect(seta);
                    bool pode = seta ? Pagina < Paginas - 1 : Pagina > 0;
                    DesenharDegrade(this, r, Cor("ffffff"), Cor("dbe2f0"), 4);
                    DrawStyleBox(EstiloV3.Caixa(new Color(0, 0, 0, 0), Cor("8796bb"), 1, 4), r);
                    Vector2 c = r.GetCenter();
                    // An arrow that cannot move is drawn at 30% opacity.
                    var col = new Color(CorRotulo, pode ? 1f : .3f);
                    // f mirrors the chevron: for the right arrow the points are (-2,-4), (2,0),
                    // (-2,4) around the centre, so the tip points right; f = -1 flips it left.
                    float f = seta ? 1 : -1;
                    DrawPolyline(new[] { c + new Vector2(-2 * f, -4), c + new Vector2(2 * f, 0), c + new Vector2(-2 * f, 4) }, col, 2, true);
                }
                // The label is 1-based, so Pagina 0 of 3 pages reads "Pagina 1 de 3".
                DrawString(EstiloV3.F(800), new Vector2(0, 16), Lang.F("Pagina {0} de {1}", Pagina + 1, Paginas),
                    HorizontalAlignment.Center, Size.X, 11, CorSecundaria);
            }
        }

        private sealed partial class CartaoChar : Control
        {
            public Action ClicaSimples, ClicaDuplo;
            private CharInfo _info;
            private int _numero;
            private bool _escolhida, _hover;
            private SpritePreview _ver;

            public override void _Ready()
            {
                MouseFilter = MouseFilterEnum.Stop;
                MouseDefaultCursorShape = CursorShape.PointingHand;
                // The preview ignores the mouse so clicks fall through to the card, and it stays
                // hidden until Mostra supplies a character.
                _ver = new SpritePreview { ViewSize = new Vector2I(186, 146), OrthoSize = 3.4f, CameraHeight = 1.2f, ComSombra = true, Position = new Vector2(0, 8), MouseFilter = MouseFilterEnum.Ignore, Visible = false };
                AddChild(_ver);
            }

            public void Mostra(CharInfo info, int n, bool visivel, bool escolhida)
            {
                // The change test compares references, so passing the same CharInfo object again
                // does not reload the preview even if its fields changed.
                bool trocou = !ReferenceEquals(info, _info); _info = info; _numero = n; _escolhida = escolhida;
                Visible = visivel;
                // _ver can still be null if Mostra runs before _Ready has added the child.
                if (_ver != null) { _ver.Visible = info != null; if (info != null && trocou) _ver.Show(info); }
                QueueRedraw();
            }

            public override void _Notification(int what)
            {
                if (what == (int)NotificationMouseEnter) { _hover = true; QueueRedraw(); }
                else if (what == (int)NotificationMouseExit) { _hover = false; QueueRedraw(); }
            }

            public override void _GuiInput(InputEvent e)
            {
                if (!(e is InputEventMouseButton mb) || !mb.Pressed || mb.ButtonIndex != MouseButton.Left) return;
                AcceptEvent();
                // In Godot the first press of a double click arrives as an ordinary press, so
                // ClicaSimples fires first and ClicaDuplo follows; the double-click path plays no
                // sound.
                if (mb.DoubleClick) { ClicaDuplo?.Invoke(); return; }
                SoundManager.PlayButton();
                ClicaSimples?.Invoke();
            }

            public override void _Draw()
            {
                var r = new Rect2(Vector2.Zero, Size);
                // The selection glow extends 3 px beyond the card's bounds.
                if (_escolhida)
                    DrawStyleBox(EstiloV3.Caixa(new Color(CorDestaque, .18f), new Color(0, 0, 0, 0), 0, 6), r.Grow(3));

                Color ouro = Cor("ffffff");
                // The selected fill is more opaque in the dark theme (.22 versus .12).
                if (_escolhida)
                    DesenharDegrade(this, r, new Color(0.357f, 0.482f, 0.835f, UiTheme.Escuro ? .22f : .12f), new Color(ouro, .8f), 3);
                else
                    DrawStyleBox(EstiloV3.Caixa(new Color(ouro, .72f), new Color(0, 0, 0, 0), 0, 3), r);
                // Border colour priority: selected, then hover, then the default border.
                DrawStyleBox(EstiloV3.Caixa(new Color(0, 0, 0, 0), _escolhida ? CorDestaque : (_hover ? Cor("7d8bb0") : CorBorda), 2, 3), r);

                DrawString(EstiloV3.F(800), new Vector2(7, 15), (_numero + 1).ToString(),
                    HorizontalAlignment.Left, -1, 10, Cor("8796bb"));

                if (_info == null)
                {
                    // The transform scales Y by .3 and shifts it down by 0.49·Size.Y, so the
                    // circle centre at 0.7·Size.Y maps to 0.21+0.49 = 0.7·Size.Y: it becomes a
                    // flat 34x10.2 ellipse shadow in the same place. The identity reset keeps the
                    // later text unsquashed.
                    DrawSetTransformMatrix(new Transform2D(new Vector2(1, 0), new Vector2(0, .3f), new Vector2(0, Size.Y * 0.7f * 0.7f)));
                    DrawCircle(new Vector2(Size.X / 2, Size.Y * 0.7f), 34, new Color(.27f, .29f, .35f, .25f));
                    DrawSetTransformMatrix(Transform2D.Identity);
                    DrawString(EstiloV3.F(800), new Vector2(0, 78), Lang.T("Vaga livre"),
                        HorizontalAlignment.Center, Size.X, 12, Cor("3b4668"));
                    // The "Criar" box is only drawn; a click anywhere on the card goes to
                    // ClicaSimples.
                    var criar = new Rect2(Size.X / 2 - 34, 90, 68, 24);
                    DesenharDegrade(this, criar, Cor("ffffff"), Cor("dbe2f0"), 4);
                    DrawStyleBox(EstiloV3.Caixa(new Color(0, 0, 0, 0), Cor("8796bb"), 1, 4), criar);
                    DrawString(EstiloV3.F(900), new Vector2(criar.Position.X, criar.Position.Y + 16.5f), Lang.T("Criar"),
                        HorizontalAlignment.Center, criar.Size.X, 12, Cor("4b5e9c"));
                    return;
                }

                string nv = Lang.F("Nv {0}", _info.BaseLevel);
                // The level badge is as wide as its text plus 14 px of padding and is
                // right-aligned 6 px from the edge.
                float lw = EstiloV3.F(900).GetStringSize(nv, HorizontalAlignment.Left, -1, 10).X + 14;
                var pLv = new Rect2(Size.X - lw - 6, 6, lw, 17);
                DrawStyleBox(EstiloV3.Caixa(CorRotulo, new Color(0, 0, 0, 0), 0, 8), pLv);
                DrawString(EstiloV3.F(900), new Vector2(pLv.Position.X, pLv.Position.Y + 12.5f), nv,
                    HorizontalAlignment.Center, pLv.Size.X, 10, Colors.White);

                DrawString(EstiloV3.F(900), new Vector2(4, Size.Y - 26), Enc.ToDisplay(_info.Name),
                    HorizontalAlignment.Center, Size.X - 8, 13, CorTexto);

                string job = JobNames.Get(_info.Job);
                var icJob = EstiloV3.IconeDaClasse(_info.Job);
                float wJob = EstiloV3.F(700).GetStringSize(job, HorizontalAlignment.Left, -1, 11).X;
                // The icon takes 18 px plus a 4 px gap, and icon and text are centred as one
                // group. With Size.X 186 and text 60 px wide, x0 = 52, so the icon spans 52..70
                // and the text starts at 74.
                float gx = icJob != null ? 22 : 0;
                float x0 = (Size.X - wJob - gx) / 2;
                if (icJob != null)
                    DrawTextureRect(icJob, new Rect2(x0, Size.Y - 22, 18, 18), false);
                DrawString(EstiloV3.F(700), new Vector2(x0 + gx, Size.Y - 8), job,
                    HorizontalAlignment.Left, -1, 11, CorSecundaria);

                // The deletion badge is placed at x 22, to the right of the slot number.
                if (_info.MarcadoParaApagar)
                {
                    var pd = new Rect2(22, 6, 112, 17);
                    DrawStyleBox(EstiloV3.Caixa(Cor("fdeeee"), Cor("e9b0ad"), 1, 8), pd);
                    DrawString(EstiloV3.F(800), new Vector2(pd.Position.X, pd.Position.Y + 12.5f), TextoDaContagem(_info, true),
                        HorizontalAlignment.Center, pd.Size.X, 9, CorAlerta);
                }
            }
        }
    }
}
