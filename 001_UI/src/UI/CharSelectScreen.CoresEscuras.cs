/*
 * Implements a window header control nested in the character select screen, and holds part of the
 * screen's selection state and page navigation. The header paints everything itself in _Draw: a
 * layered shadow, border, two panel images, title bar with icon and close box, an optional slanted
 * three-layer caption and a striped footer strip. It tracks hover over the close box and invokes
 * AoFechar on a left click there. The screen side keeps three card slots, a selected index,
 * animated preview entries and a table of paired hex color strings. IrParaPagina keeps the
 * selected column when moving to another page, and AcaoSelecionado either enters or opens creation
 * depending on whether the session holds a character at the selected index.
 */
using Godot;
using System;
using System.Collections.Generic;
using System.Linq;
namespace EvneVik.UI;
public partial class CharSelectScreen : Control
{
    private sealed partial class CabecalhoJanela : Control
    {
        /// <summary>
        /// Invoked only on a left-button press inside the close box; if unset, the click is still
        /// accepted but nothing else happens.
        /// </summary>
        public Action AoFechar;

        /// <summary>
        /// Hover state of the close box, read by _Draw to choose highlighted colors.
        /// </summary>
        private bool _fecharEmFoco;

        /// <summary>
        /// Recomputed from the current Size on every call, so the box follows resizes; for a width
        /// of 300 it spans x 274 to 292 and y 3 to 21.
        /// </summary>
        private Rect2 RetanguloFechar()
        {
            return new Rect2(base.Size.X - 26f, 3f, 18f, 18f);
        }

        public override void _Ready()
        {
            // Stop makes this control receive mouse events and keeps them from reaching controls
            // underneath.
            base.MouseFilter = Control.MouseFilterEnum.Stop;
        }

        public override void _GuiInput(InputEvent e)
        {
            InputEventMouseMotion inputEventMouseMotion = e as InputEventMouseMotion;
            if (inputEventMouseMotion != null)
            {
                bool flag = RetanguloFechar().HasPoint(inputEventMouseMotion.Position);
                // Redraws only when the hover state actually flips, not on every motion event.
                if (flag != _fecharEmFoco)
                {
                    _fecharEmFoco = flag;
                    QueueRedraw();
                }
            }
            InputEventMouseButton inputEventMouseButton = e as InputEventMouseButton;
            if (inputEventMouseButton != null && inputEventMouseButton.Pressed && inputEventMouseButton.ButtonIndex == MouseButton.Left && RetanguloFechar().HasPoint(inputEventMouseButton.Position))
            {
                // Marks the click as handled so it does not propagate further before the close
                // callback runs.
                AcceptEvent();
                AoFechar?.Invoke();
            }
        }

        public override void _Draw()
        {
            Rect2 rect = new Rect2(Vector2.Zero, base.Size);
            // Draws four translucent boxes from largest to smallest, each grown by num*2 on every
            // side and shifted down 6; for num 4 the box starts at (-8, -2) and is 16 larger in
            // both dimensions, so overlapping alpha darkens toward the panel.
            for (int num = 4; num >= 1; num--)
            {
                base.DrawStyleBox(EstiloV3.Caixa(new Color(0f, 0f, 0f, 0.1f), new Color(0f, 0f, 0f, 0f), 0, 6 + num * 2), new Rect2(rect.Position + new Vector2(-num * 2, -num * 2 + 6), rect.Size + new Vector2(num * 4, num * 4)));
            }
            base.DrawStyleBox(EstiloV3.Caixa(CharSelectScreen.Cor("ffffff"), CharSelectScreen.Cor("7d8bb0"), 1, 6), rect);
            // In the dark theme both panel images are tinted with a translucent blue; otherwise
            // they draw unmodified.
            Color modulate = (UiTheme.Escuro ? new Color(0.42f, 0.52f, 0.85f, 0.28f) : Colors.White);
            Texture2D texture2D = CharSelectScreen.ImgPainelPreview;
            if (texture2D != null)
            {
                base.DrawTextureRect(texture2D, new Rect2(1f, 24f, 262f, 189f), tile: false, modulate);
            }
            Texture2D texture2D2 = CharSelectScreen.ImgPainelNome;
            if (texture2D2 != null)
            {
                // The name panel is anchored to the right edge with a 1-pixel inset, 300 wide, at
                // a fixed y of 238.
                base.DrawTextureRect(texture2D2, new Rect2(base.Size.X - 1f - 300f, 238f, 300f, 94f), tile: false, modulate);
            }
            // The title bar gradient fills the 23 pixels inside the top border, and the separator
            // line below sits at y 24, where the preview image begins.
            CharSelectScreen.DesenharDegrade(this, new Rect2(1f, 1f, base.Size.X - 2f, 23f), CharSelectScreen.Cor("f4f6fb"), CharSelectScreen.Cor("dfe4ef"), 5f);
            base.DrawRect(new Rect2(1f, 24f, base.Size.X - 2f, 1f), CharSelectScreen.Cor("aab4cc"));
            base.DrawCircle(new Vector2(14f, 12f), 6f, CharSelectScreen.Cor("3d62c4"));
            base.DrawCircle(new Vector2(14f, 12f), 5f, CharSelectScreen.Cor("6f93e8"));
            base.DrawCircle(new Vector2(12.5f, 10.5f), 2f, CharSelectScreen.Cor("86a6f0"));
            base.DrawString(EstiloV3.F(800), new Vector2(26f, 17f), Titulo, HorizontalAlignment.Left, -1f, 12, CharSelectScreen.Cor("2b3554"));
            // Hovering swaps the close box to a darker gradient pair and its border to
            // CorDestaque.
            CharSelectScreen.DesenharDegrade(this, RetanguloFechar(), _fecharEmFoco ? CharSelectScreen.Cor("e6ecf8") : CharSelectScreen.Cor("ffffff"), _fecharEmFoco ? CharSelectScreen.Cor("cfd9ee") : CharSelectScreen.Cor("e3e8f2"), 4f);
            base.DrawStyleBox(EstiloV3.Caixa(new Color(0f, 0f, 0f, 0f), _fecharEmFoco ? CharSelectScreen.CorDestaque : CharSelectScreen.Cor("aab4cc"), 1, 4), RetanguloFechar());
            Vector2 center = RetanguloFechar().GetCenter();
            // The cross is two diagonals reaching 3.5 pixels from the box center in each
            // direction.
            base.DrawLine(center + new Vector2(-3.5f, -3.5f), center + new Vector2(3.5f, 3.5f), CharSelectScreen.Cor("3b4668"), 1.8f, antialiased: true);
            base.DrawLine(center + new Vector2(3.5f, -3.5f), center + new Vector2(-3.5f, 3.5f), CharSelectScreen.Cor("3b4668"), 1.8f, antialiased: true);
            // Caption baseline sits 60 pixels above the bottom: 46 for the footer strip plus a
            // 14-pixel gap.
            float num2 = base.Size.Y - 46f - 14f;
            // The caption is skipped entirely when Grande2 is empty; Grande1 and Pequeno are only
            // laid out relative to it.
            if (Grande2.Length > 0)
            {
                Font font = CharSelectScreen.FonteJogo;
                float x = font.GetStringSize(Grande2, HorizontalAlignment.Left, -1f, 34).X;
                float x2 = font.GetStringSize(Grande1 + " ", HorizontalAlignment.Left, -1f, 31).X;
                float x3 = font.GetStringSize(Pequeno, HorizontalAlignment.Left, -1f, 18).X;
                float num3 = base.Size.X - 22f;
                // Shear maps (x, y) to (x - 0.16y + 0.16*num2, y), so text at the baseline is not
                // shifted and higher text leans right; the upper line at num2 - 33 moves about 5.3
                // pixels.
                base.DrawSetTransformMatrix(new Transform2D(new Vector2(1f, 0f), new Vector2(-0.16f, 1f), new Vector2(0.16f * num2, 0f)));
                (float, float, Color)[] array = new(float, float, Color)[3]
                {
                    (3f, 4f, new Color(0.16f, 0.22f, 0.43f, 0.3f)),
                    (2f, 2f, UiTheme.Escuro ? new Color(0.03f, 0.04f, 0.07f, 0.9f) : Colors.White),
                    (0f, 0f, CharSelectScreen.Cor("2f3e6e"))
                };
                // Three passes at offsets (3,4), (2,2) and (0,0); later passes draw on top, so the
                // last color is the visible face and the others show as shadow and rim.
                for (int i = 0; i < array.Length; i++)
                {
                    (float, float, Color) tuple = array[i];
                    float item = tuple.Item1;
                    float item2 = tuple.Item2;
                    Color item3 = tuple.Item3;
                    base.DrawString(font, new Vector2(num3 - x2 - x3 + item, num2 - 33f + item2), Grande1 + " ", HorizontalAlignment.Left, -1f, 31, item3);
                    base.DrawString(font, new Vector2(num3 - x3 + item, num2 - 33f + item2), Pequeno, HorizontalAlignment.Left, -1f, 18, item3);
                    base.DrawString(font, new Vector2(num3 - x + item, num2 + item2), Grande2, HorizontalAlignment.Left, -1f, 34, item3);
                }
                // Resets the transform so the footer drawn next is not sheared.
                base.DrawSetTransformMatrix(Transform2D.Identity);
            }
            Rect2 rect2 = new Rect2(1f, base.Size.Y - 46f, base.Size.X - 2f, 45f);
            base.DrawRect(rect2, CharSelectScreen.Cor("e3e8f2"));
            // One-pixel stripes every 3 pixels, starting 2 pixels below the strip's top.
            for (float num4 = rect2.Position.Y + 2f; num4 < rect2.End.Y; num4 += 3f)
            {
                base.DrawRect(new Rect2(rect2.Position.X, num4, rect2.Size.X, 1f), CharSelectScreen.Cor("dfe4ef"));
            }
            // The strip's top border is drawn after the stripes so none of them cover it.
            base.DrawRect(new Rect2(1f, rect2.Position.Y, base.Size.X - 2f, 1f), CharSelectScreen.Cor("b9c3da"));
        }
    }

    /// <summary>
    /// One card per position on a page; the selected index modulo 3 picks the column.
    /// </summary>
    private readonly CartaoChar[] _quadros = new CartaoChar[3];

    /// <summary>
    /// -1 means no selection; IrParaPagina then treats the column as 0.
    /// </summary>
    private int _selected = -1;

    private readonly List<(SpritePreview P, RotuloClicavel Data, int PaginaDaJogada)> _previewsAnimados = new List<(SpritePreview, RotuloClicavel, int)>();

    /// <summary>
    /// Set when the instance is constructed, in engine milliseconds since startup.
    /// </summary>
    private ulong _abriuEm = Time.GetTicksMsec();

    private readonly List<Control> _controlesExtras = new List<Control>();

    public CharSelectScreen()
    {
    }

    private void IrParaPagina(int pagina)
    {
        // Target slot is page*3 plus the current column, clamped to the last slot; with _selected
        // 4 and page 2 that is 7, or 5 if Slots is 6.
        int value = Math.Min(Slots - 1, pagina * 3 + ((_selected >= 0) ? (_selected % 3) : 0));
        MostrarVaga(value, false);
    }

    private void AcaoSelecionado()
    {
        // Characters are keyed by slot index, so an empty slot leads to character creation for
        // that same slot.
        if (EvneVik.Game.Session.Characters.ContainsKey(_selected))
            Entrar();
        else
            AbrirCriacao(_selected);
    }

    private void CriarNaProximaVaga()
    {
        // Opens creation on whatever slot SlotLivre returns, independent of the current selection.
        AbrirCriacao(SlotLivre());
    }

    /// <summary>
    /// Keys and values are six-digit lowercase hex strings without a leading #, so only an exact
    /// lowercase key matches; several keys share a value, such as "56647f", "e6e8f0" and "1b1f2b".
    /// </summary>
    private static readonly Dictionary<string, string> CoresEscuras = new Dictionary<string, string>
    {
        {
            "ffffff",
            "1f2431"
        },
        {
            "dfe4ef",
            "171b25"
        },
        {
            "7d8bb0",
            "4d5c7a"
        },
        {
            "aab4cc",
            "38425a"
        },
        {
            "2b3554",
            "e6e8f0"
        },
        {
            "e2e7f1",
            "222838"
        },
        {
            "cfd9ee",
            "2c3550"
        },
        {
            "9aa6c2",
            "56647f"
        },
        {
            "3b4668",
            "c9d1e3"
        },
        {
            "4b5e9c",
            "8fa8ec"
        },
        {
            "f4f6fb",
            "181c26"
        },
        {
            "e3e8f2",
            "1d222e"
        },
        {
            "b9c3da",
            "34405a"
        },
        {
            "dbe2f0",
            "232a3a"
        },
        {
            "8796bb",
            "56647f"
        },
        {
            "2f3e6e",
            "dfe5f3"
        },
        {
            "d3dbec",
            "1a1f2b"
        },
        {
            "e6ecf8",
            "2f3a52"
        },
        {
            "86a6f0",
            "5d7fd6"
        },
        {
            "6f93e8",
            "4f72d1"
        },
        {
            "3d62c4",
            "35539f"
        },
        {
            "2e4a96",
            "6d8ee6"
        },
        {
            "ecd2d2",
            "2a1a1e"
        },
        {
            "f7e3e3",
            "3d262b"
        },
        {
            "f1dede",
            "2d1d22"
        },
        {
            "a85b5b",
            "c0646c"
        },
        {
            "c08a8a",
            "7a4048"
        },
        {
            "9a2f2f",
            "ff8a80"
        },
        {
            "f4f6fa",
            "1e2230"
        },
        {
            "e9edf4",
            "1b1f2b"
        },
        {
            "d3d9e6",
            "343c4f"
        },
        {
            "aab3c6",
            "5f6880"
        },
        {
            "eceff5",
            "1b1f2b"
        },
        {
            "b4bccd",
            "5f6880"
        },
        {
            "cfd7e8",
            "3a4560"
        },
        {
            "9fb3dd",
            "5f78b0"
        },
        {
            "8b97b5",
            "7d89a8"
        },
        {
            "7c88a8",
            "8c97b2"
        },
        {
            "fdeeee",
            "3a2428"
        },
        {
            "e9b0ad",
            "7a4048"
        },
        {
            "26314f",
            "e6e8f0"
        },
        {
            "33427a",
            "b9c8f0"
        },
        {
            "5b6789",
            "9aa3b8"
        },
        {
            "c9d3ea",
            "2f3a55"
        },
        {
            "e8edf7",
            "252c3d"
        },
        {
            "4f5b7c",
            "9aa3b8"
        },
        {
            "4a5a7c",
            "b9c8f0"
        },
        {
            "6b7798",
            "8c97b2"
        },
        {
            "2f8a4f",
            "4fd07f"
        },
        {
            "f6f8fd",
            "1a1f2b"
        },
        {
            "e6ebf5",
            "262d3e"
        },
        {
            "dfe7f7",
            "2f3a52"
        },
        {
            "c9d0de",
            "343c4f"
        },
        {
            "7d93d0",
            "4a5f99"
        },
        {
            "5b78c8",
            "6d8ee6"
        },
        {
            "f3f5fa",
            "151922"
        },
        {
            "a7b2cc",
            "46526c"
        },
        {
            "98a3bd",
            "6b7591"
        }
    };

    /// <summary>
    /// Two mirrored entries for indices -1 and 1, differing only in the sign of DestX and otherwise
    /// sharing alpha 0.8, scale 0.8 and speed 8.
    /// </summary>
    private static readonly (int Indice, float DestX, float Alfa, float Escala, float VelPx)[] PosicoesLaterais = new(int, float, float, float, float)[2]
    {
        (-1, -185f, 0.8f, 0.8f, 8f),
        (1, 185f, 0.8f, 0.8f, 8f)
    };
}
