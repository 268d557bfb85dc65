/*
 * Custom-drawn pieces of the market window: a currency box, a scalloped awning, an item frame, an
 * emblem, and the clickable card that shows one market entry. Each helper control paints itself in
 * _Draw from its public fields and the window's accent and theme colors, so after a field changes,
 * QueueRedraw must be called before the change shows. CardItem works in two stages: Montar builds
 * its child labels once from the card's data, and _Draw repaints only the background and icon
 * frame, reading the hover and selection flags. The mouse handlers flip the hover flag and request
 * a redraw, and clicks go to the card's callback or to the inventory info view.
 */
using System.Collections.Generic;
using System.Linq;
using Godot;
using EvneVik.Core;
using EvneVik.Data;

namespace EvneVik.UI;

public partial class MercadoWindow : ThemedWindow
{
    private sealed partial class CaixaMoeda : Control
    {
        /// <summary>
        /// Currency code that picks the icon, the name and the value color. 2 draws green, 1 uses
        /// the cash color, and any other value uses navy.
        /// </summary>
        public int Moeda;
        /// <summary>
        /// Text drawn as-is, so callers pass an already formatted amount.
        /// </summary>
        public string Valor = "0";

        public override void _Draw()
        {
            Rect2 area = new(Vector2.Zero, Size);
            // Drop shadow: the same rounded box shifted 2 px down, drawn before the face so the
            // face covers all of it except the bottom edge.
            DrawStyleBox(EstiloV3.Caixa(EstiloV3.C("e3ebf7"), new Color(0, 0, 0, 0), 0, 17), new Rect2(0, 2, Size.X, Size.Y));
            DrawStyleBox(EstiloV3.Caixa(EstiloV3.Papel, EstiloV3.C("d3deef"), 1, 17), area);
            Texture2D icone = MercadoWindow.TexturaMoeda(Moeda);
            if (icone != null) DrawTextureRect(icone, new Rect2(9, 7, 20, 20), false);
            Color cor = Moeda == 2 ? EstiloV3.C("3bb46a") : Moeda == 1 ? corCash : EstiloV3.Marinho;
            DrawString(EstiloV3.F(900), new Vector2(36, 23), Valor, HorizontalAlignment.Left, Size.X - 40, 16, cor);
            // Measures the value at the same font and size (16) so the currency name can follow it
            // with a 4 px gap. For example, a 60 px wide value puts the name at x = 100.
            float largura = EstiloV3.F(900).GetStringSize(Valor, HorizontalAlignment.Left, -1, 16).X;
            DrawString(EstiloV3.F(800), new Vector2(40 + largura, 23), MercadoWindow.NomeMoeda(Moeda), HorizontalAlignment.Left, Size.X - 44 - largura, 12, EstiloV3.Apagado);
        }
    }

    /// <summary>Toldo: fileira de meias-luas alternando as cores de destaque.</summary>
    private sealed partial class Toldo : Control
    {
        public override void _Draw()
        {
            // One scallop per roughly 18 px, with at least one so a narrow control still draws.
            // For example, a width of 100 gives 5 columns, each 20 px wide.
            int colunas = Mathf.Max(1, (int)(Size.X / 18));
            float largura = Size.X / colunas;
            for (int i = 0; i < colunas; i++)
            {
                // Even columns use the second accent color and odd columns use the main accent at
                // 95% opacity, so the stripes alternate.
                Color cor = i % 2 == 0 ? CorSegundoDestaque() : new Color(CorDestaque(), 0.95f);
                // Centres sit on the top edge (y = 0), so each shape hangs down from it.
                Vector2 centro = new(i * largura + largura / 2, 0);
                var pontos = new List<Vector2>();
                for (int k = 0; k <= 12; k++)
                {
                    // 13 points from angle 0 to π trace the lower half of an ellipse, with half a
                    // column width across and the full control height down, since y grows
                    // downward.
                    float angulo = Mathf.Pi * k / 12;
                    pontos.Add(centro + new Vector2(Mathf.Cos(angulo) * largura / 2, Mathf.Sin(angulo) * Size.Y));
                }
                DrawColoredPolygon(pontos.ToArray(), cor);
            }
        }
    }

    private sealed partial class MolduraItem : Control
    {
        /// <summary>
        /// Chooses the item-art background color instead of the light default.
        /// </summary>
        public bool Arte;
        /// <summary>
        /// When true, a question-mark placeholder is drawn over the frame.
        /// </summary>
        public bool Vazia;

        public override void _Draw()
        {
            Rect2 area = new(Vector2.Zero, Size);
            // Glow: four translucent layers drawn largest first (grown 8, 6, 4, then 2 px, with
            // radius 22 down to 16). The overlaps stack, so the glow is strongest near the frame.
            for (int k = 4; k >= 1; k--) DrawStyleBox(UiTheme.Flat(new Color(CorDestaque(), 0.07f), radius: 14 + k * 2), area.Grow(k * 2));
            StyleBoxFlat caixa = EstiloV3.Caixa(Arte ? ItemDb.FundoDaArte : EstiloV3.C("f7faff"), EstiloV3.C("b8c7df"), 1, 6);
            DrawStyleBox(caixa, area);
            DrawStyleBox(EstiloV3.Caixa(new Color(0, 0, 0, 0), EstiloV3.C("d3deef"), 1, 4), area.Grow(-5));
            // Frames that hold an item stop here and get no placeholder.
            if (!Vazia) return;
            Vector2 centro = area.GetCenter();
            DrawCircle(centro, 22, new Color(CorDestaque(), 0.25f));
            DrawCircle(centro, 17, new Color(CorDestaque(), 0.55f));
            // The 40 px centred text box starts 20 px left of the centre, so the "?" lands on the
            // circles.
            HudStyle.Text(this, HudStyle.Bold, new Vector2(centro.X - 20, centro.Y + 8), "?", 22, Colors.White, 2, HorizontalAlignment.Center, 40);
        }
    }

    /// <summary>Emblema: dois circulos em sotaque com o icone do item ao centro.</summary>
    private sealed partial class Emblema : Control
    {
        public override void _Draw()
        {
            // Circle radii come from the width only, so a non-square control keeps round circles.
            Vector2 centro = Size / 2;
            DrawCircle(centro, Size.X / 2, new Color(CorDestaque(), 0.12f));
            DrawCircle(centro, Size.X / 2 - 8, new Color(CorDestaque(), 0.18f));
            Texture2D icone = ItemDb.Icon(671, true);
            if (icone != null) DrawTextureRect(icone, new Rect2(centro - new Vector2(24, 24), new Vector2(48, 48)), false);
        }
    }

    private partial class CardItem : Control
    {
        // Monta o card: icone com moldura em sotaque, titulo do item (com slot), texto de status e preco.
        public void Montar(MercadoWindow janela)
        {
            MouseFilter = MouseFilterEnum.Stop;
            MouseDefaultCursorShape = CursorShape.PointingHand;
            // A non-empty tooltip text is needed for Godot to ask for a tooltip at all. The real
            // content comes from _MakeCustomTooltip.
            TooltipText = " ";
            var item = dados;
            var icone = new TextureRect
            {
                ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize, Texture = ItemDb.Icon(item.itemId, true),
                StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered, TextureFilter = TextureFilterEnum.Nearest,
                MouseFilter = MouseFilterEnum.Ignore,
                Position = new Vector2(12, 10), Size = new Vector2(32, 32)
            };
            AddChild(icone);
            // The refine badge shows only for positive levels and sits over the icon's lower right
            // corner.
            if (item.refino > 0)
            {
                Label refino = MakeLabel("+" + item.refino, 10, true, Colors.White);
                refino.AutoTranslateMode = AutoTranslateModeEnum.Disabled;
                refino.AddThemeStyleboxOverride("normal", EstiloV3.Caixa(EstiloV3.C("4a78c9"), EstiloV3.C("2f5fb8"), 1, 4));
                refino.Position = new Vector2(27, 31);
                refino.Size = new Vector2(22, 14);
                refino.HorizontalAlignment = HorizontalAlignment.Center;
                AddChild(refino);
            }
            // nm is the title, st the status line and pc the quantity text. The switch below fills
            // them per entry type.
            string nm = MercadoWindow.ItemTitle(item), st, pc = "";
            switch (item.tipo)
            {
                case 'O':
                    st = (item.MinhaOferta ? Lang.T("Sua oferta") : item.Vendedor) + "  -  " + Lang.F("vence em {0}", MercadoWindow.Dias(item.Validade));
                    if (item.cartas.Any(q => q > 0)) st += "  -  " + Lang.T("com cartas");
                    pc = "x" + item.Amount;
                    MercadoWindow.Preco(item.Preco, item.Moeda);
                    // The prefix is added only on tab 3, where offers and requests appear in one
                    // list.
                    if (janela.abaAberta == 3) nm = Lang.T("[Oferta] ") + nm;
                    break;
                case 'P':
                    st = (item.MinhaOferta ? Lang.T("Seu pedido") : item.Vendedor) + "  -  " + Lang.F("vence em {0}", MercadoWindow.Dias(item.Validade));
                    if (item.refino > 0) st += "  -  " + Lang.F("+{0} ou mais", item.refino);
                    if (item.Carta > 0) st += "  -  " + Lang.F("com {0}", ItemDb.DisplayName(item.Carta, true));
                    pc = "x" + item.Amount;
                    MercadoWindow.Preco(item.Preco, item.Moeda);
                    if (janela.abaAberta == 3) nm = Lang.T("[Pedido] ") + nm;
                    break;
                case 'F':
                    st = (item.MinhaOferta ? Lang.F("Sua proposta para {0}", item.Vendedor) : Lang.F("Proposta de {0}", item.Vendedor)) +
                         "  -  " + Lang.F("vence em {0}", MercadoWindow.Dias(item.Validade)) +
                         "  -  " + Lang.F("pedido: {0}", MercadoWindow.Preco(item.PrecoOferta, item.Moeda));
                    pc = "x" + item.Amount;
                    MercadoWindow.Preco(item.Preco, item.Moeda);
                    nm = (item.MinhaOferta ? Lang.T("[Enviada] ") : Lang.T("[Recebida] ")) + nm;
                    break;
                case 'H':
                    st = (item.MeuComprar ? Lang.F("Vendido para {0}", item.Vendedor) : Lang.F("Comprado de {0}", item.Vendedor)) +
                         "  -  " + Lang.F("ha {0}", MercadoWindow.Dias(item.Validade));
                    pc = "x" + item.Amount;
                    _ = (!item.MeuComprar ? "-" : "+") + MercadoWindow.Preco(item.MeuComprar ? item.Preco - item.Imposto : item.Preco, item.Moeda);
                    break;
                default:
                    // Plain entries show "with cards" only when the entry has an item and that
                    // item has at least one card above zero.
                    st = item.item != null && item.item.Cards.Any(q => q > 0) ? Lang.T("com cartas") : "";
                    pc = "x" + item.Amount;
                    break;
            }
            var titulo = MakeLabel(nm, 14, true);
            titulo.ClipText = true;
            titulo.TextOverrunBehavior = TextServer.OverrunBehavior.TrimEllipsis;
            titulo.AutoTranslateMode = AutoTranslateModeEnum.Disabled;
            AddChild(titulo);
            var status = MakeLabel(st, 10, false, UiTheme.TextDim);
            status.ClipText = true;
            status.TextOverrunBehavior = TextServer.OverrunBehavior.TrimEllipsis;
            status.AutoTranslateMode = AutoTranslateModeEnum.Disabled;
            AddChild(status);
            var quantidade = MakeLabel(pc, 15, true);
            // Placed from the card's current width, so Size must already be set when Montar runs.
            quantidade.Position = new Vector2(Size.X - 250, 15);
            quantidade.Size = new Vector2(84, 22);
            quantidade.HorizontalAlignment = HorizontalAlignment.Center;
            quantidade.AutoTranslateMode = AutoTranslateModeEnum.Disabled;
            AddChild(quantidade);
            // Every type except 'I' gets a right-aligned price.
            if (item.tipo != 'I')
            {
                bool historico = item.tipo == 'H';
                // In history entries where the flag is set, the net amount after tax is shown, in
                // green with "+". For example, Preco 1000 and Imposto 50 show +950. The other
                // history entries show the gross price with "-".
                long valor = historico && item.MeuComprar ? item.Preco - item.Imposto : item.Preco;
                MercadoWindow.LayoutPreco(this, valor, item.Moeda, Size.X - 10, 14, 15, historico && item.MeuComprar ? new Color(0.15f, 0.55f, 0.2f) : null, historico ? (item.MeuComprar ? "+" : "-") : "");
            }
            MouseEntered += AoEntrar;
            MouseExited += AoSair;
        }

        public override void _GuiInput(InputEvent e)
        {
            // Only presses are handled, so the release of the same click passes through untouched.
            if (e is not InputEventMouseButton mb || !mb.Pressed) return;
            if (mb.ButtonIndex == MouseButton.Left)
            {
                aoClicar?.Invoke();
                // Consuming the event stops the click from reaching the controls behind the card.
                AcceptEvent();
            }
            else if (mb.ButtonIndex == MouseButton.Right)
            {
                (InventoryWindow.ShowInfo)?.Invoke(dados.itemId, dados.Item());
                AcceptEvent();
            }
        }

        public override Control _MakeCustomTooltip(string forText) => InventoryWindow.MakeItemTooltip(dados.itemId, dados.Item(), 0f);

        public override void _Draw()
        {
            Rect2 fundo = new(Vector2.Zero, Size);
            // Soft shadow, darker on the dark theme (alpha 0.25 against 0.07).
            DrawStyleBox(UiTheme.Flat(new Color(0, 0, 0, MercadoWindow.TemaEscuro() ? 0.25f : 0.07f), radius: 8), new Rect2(1, 2, Size.X - 1, Size.Y));
            // Selection wins over hover for the fill, the border color and the border width (2 px
            // when selected).
            DrawStyleBox(EstiloV3.Caixa(selecionado ? MercadoWindow.CorEscolhido() : sobre ? MercadoWindow.CorSobMouse() : MercadoWindow.CorCartao(), selecionado ? MercadoWindow.CorSegundoDestaque() : sobre ? EstiloV3.C("8fb0e0") : MercadoWindow.CorBordaPainel(), selecionado ? 2 : 1, 4), fundo);
            Rect2 moldura = new(7, 5, 42, 42);
            Vector2[] cantos = EstiloV3.Cantos(moldura, 3);
            // Gradient fill behind the icon, with a border that darkens while the card is hovered
            // or selected.
            DrawPolygon(cantos, EstiloV3.Degrade(cantos, moldura, EstiloV3.C("f7faff"), EstiloV3.C("e3ebf7")));
            DrawStyleBox(EstiloV3.Caixa(new Color(0, 0, 0, 0), sobre || selecionado ? EstiloV3.C("5c77b5") : EstiloV3.C("b8c7df"), 1, 3), moldura);
        }

        private void AoEntrar()
        {
            // The hover flag only changes the look in _Draw, so a redraw is queued right after.
            sobre = true;
            QueueRedraw();
        }

        private void AoSair()
        {
            sobre = false;
            QueueRedraw();
        }
    }
}
