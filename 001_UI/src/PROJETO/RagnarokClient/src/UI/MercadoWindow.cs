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
        public int Moeda;
        public string Valor = "0";

        public override void _Draw()
        {
            Rect2 area = new(Vector2.Zero, Size);
            DrawStyleBox(EstiloV3.Caixa(EstiloV3.C("e3ebf7"), new Color(0, 0, 0, 0), 0, 17), new Rect2(0, 2, Size.X, Size.Y));
            DrawStyleBox(EstiloV3.Caixa(EstiloV3.Papel, EstiloV3.C("d3deef"), 1, 17), area);
            Texture2D icone = MercadoWindow.B(Moeda);
            if (icone != null) DrawTextureRect(icone, new Rect2(9, 7, 20, 20), false);
            Color cor = Moeda == 2 ? EstiloV3.C("3bb46a") : Moeda == 1 ? ejn : EstiloV3.Marinho;
            DrawString(EstiloV3.F(900), new Vector2(36, 23), Valor, HorizontalAlignment.Left, Size.X - 40, 16, cor);
            float largura = EstiloV3.F(900).GetStringSize(Valor, HorizontalAlignment.Left, -1, 16).X;
            DrawString(EstiloV3.F(800), new Vector2(40 + largura, 23), MercadoWindow.b(Moeda), HorizontalAlignment.Left, Size.X - 44 - largura, 12, EstiloV3.Apagado);
        }
    }

    /// <summary>Toldo: fileira de meias-luas alternando as cores de destaque.</summary>
    private sealed partial class Toldo : Control
    {
        public override void _Draw()
        {
            int colunas = Mathf.Max(1, (int)(Size.X / 18));
            float largura = Size.X / colunas;
            for (int i = 0; i < colunas; i++)
            {
                Color cor = i % 2 == 0 ? c() : new Color(b(), 0.95f);
                Vector2 centro = new(i * largura + largura / 2, 0);
                var pontos = new List<Vector2>();
                for (int k = 0; k <= 12; k++)
                {
                    float angulo = Mathf.Pi * k / 12;
                    pontos.Add(centro + new Vector2(Mathf.Cos(angulo) * largura / 2, Mathf.Sin(angulo) * Size.Y));
                }
                DrawColoredPolygon(pontos.ToArray(), cor);
            }
        }
    }

    private sealed partial class MolduraItem : Control
    {
        public bool Arte;
        public bool Vazia;

        public override void _Draw()
        {
            Rect2 area = new(Vector2.Zero, Size);
            for (int k = 4; k >= 1; k--) DrawStyleBox(UiTheme.Flat(new Color(b(), 0.07f), radius: 14 + k * 2), area.Grow(k * 2));
            StyleBoxFlat caixa = EstiloV3.Caixa(Arte ? ItemDb.FundoDaArte : EstiloV3.C("f7faff"), EstiloV3.C(""), 1, 6);
            DrawStyleBox(caixa, area);
            DrawStyleBox(EstiloV3.Caixa(new Color(0, 0, 0, 0), EstiloV3.C(""), 1, 4), area.Grow(-5));
            if (!Vazia) return;
            Vector2 centro = area.GetCenter();
            DrawCircle(centro, 22, new Color(b(), 0.25f));
            DrawCircle(centro, 17, new Color(b(), 0.55f));
            HudStyle.Text(this, HudStyle.Bold, new Vector2(centro.X - 20, centro.Y + 8), "?", 22, Colors.White, 2, HorizontalAlignment.Center, 40);
        }
    }

    /// <summary>Emblema: dois circulos em sotaque com o icone do item ao centro.</summary>
    private sealed partial class Emblema : Control
    {
        public override void _Draw()
        {
            Vector2 centro = Size / 2;
            DrawCircle(centro, Size.X / 2, new Color(b(), 0.12f));
            DrawCircle(centro, Size.X / 2 - 8, new Color(b(), 0.18f));
            Texture2D icone = ItemDb.Icon(671, true);
            if (icone != null) DrawTextureRect(icone, new Rect2(centro - new Vector2(24, 24), new Vector2(48, 48)), false);
        }
    }

    private partial class vh : Control
    {
        // Monta o card: icone com moldura em sotaque, titulo do item (com slot), texto de status e preco.
        public void Montar(MercadoWindow janela)
        {
            MouseFilter = MouseFilterEnum.Stop;
            MouseDefaultCursorShape = CursorShape.PointingHand;
            TooltipText = " ";
            var item = elu;
            var icone = new TextureRect
            {
                ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize, Texture = ItemDb.Icon(item.a, true),
                StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered, TextureFilter = TextureFilterEnum.Nearest,
                MouseFilter = MouseFilterEnum.Ignore,
                Position = new Vector2(12, 10), Size = new Vector2(32, 32)
            };
            AddChild(icone);
            if (item.b > 0)
            {
                Label refino = MakeLabel("+" + item.b, 10, true, Colors.White);
                refino.AutoTranslateMode = AutoTranslateModeEnum.Disabled;
                refino.AddThemeStyleboxOverride("normal", EstiloV3.Caixa(EstiloV3.C(""), EstiloV3.C(""), 1, 4));
                refino.Position = new Vector2(27, 31);
                refino.Size = new Vector2(22, 14);
                refino.HorizontalAlignment = HorizontalAlignment.Center;
                AddChild(refino);
            }
            string nm = MercadoWindow.A(item), st, pc = "";
            switch (item.elj)
            {
                case 'O':
                    st = (item.elo ? Lang.T("Sua oferta") : item.elq) + "  -  " + Lang.F("vence em {0}", MercadoWindow.D(item.C));
                    if (item.elr.Any(q => q > 0)) st += "  -  " + Lang.T("com cartas");
                    pc = "x" + item.B;
                    MercadoWindow.A(item.ell, item.D);
                    if (janela.ejv == 3) nm = Lang.T("[Oferta] ") + nm;
                    break;
                case 'P':
                    st = (item.elo ? Lang.T("Seu pedido") : item.elq) + "  -  " + Lang.F("vence em {0}", MercadoWindow.D(item.C));
                    if (item.b > 0) st += "  -  " + Lang.F("+{0} ou mais", item.b);
                    if (item.d > 0) st += "  -  " + Lang.F("com {0}", ItemDb.DisplayName(item.d, true));
                    pc = "x" + item.B;
                    MercadoWindow.A(item.ell, item.D);
                    if (janela.ejv == 3) nm = Lang.T("[Pedido] ") + nm;
                    break;
                case 'F':
                    st = (item.elo ? Lang.F("Sua proposta para {0}", item.elq) : Lang.F("Proposta de {0}", item.elq)) +
                         "  -  " + Lang.F("vence em {0}", MercadoWindow.D(item.C)) +
                         "  -  " + Lang.F("pedido: {0}", MercadoWindow.A(item.eln, item.D));
                    pc = "x" + item.B;
                    MercadoWindow.A(item.ell, item.D);
                    nm = (item.elo ? Lang.T("[Enviada] ") : Lang.T("[Recebida] ")) + nm;
                    break;
                case 'H':
                    st = (item.elp ? Lang.F("Vendido para {0}", item.elq) : Lang.F("Comprado de {0}", item.elq)) +
                         "  -  " + Lang.F("ha {0}", MercadoWindow.D(item.C));
                    pc = "x" + item.B;
                    _ = (!item.elp ? "-" : "+") + MercadoWindow.A(item.elp ? item.ell - item.elm : item.ell, item.D);
                    break;
                default:
                    st = item.elt != null && item.elt.Cards.Any(q => q > 0) ? Lang.T("com cartas") : "";
                    pc = "x" + item.B;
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
            quantidade.Position = new Vector2(Size.X - 250, 15);
            quantidade.Size = new Vector2(84, 22);
            quantidade.HorizontalAlignment = HorizontalAlignment.Center;
            quantidade.AutoTranslateMode = AutoTranslateModeEnum.Disabled;
            AddChild(quantidade);
            if (item.elj != 'I')
            {
                bool historico = item.elj == 'H';
                long valor = historico && item.elp ? item.ell - item.elm : item.ell;
                MercadoWindow.A(this, valor, item.D, Size.X - 10, 14, 15, historico && item.elp ? new Color(0.15f, 0.55f, 0.2f) : null, historico ? (item.elp ? "+" : "-") : "");
            }
            MouseEntered += AoEntrar;
            MouseExited += AoSair;
        }

        public override void _GuiInput(InputEvent e)
        {
            if (e is not InputEventMouseButton mb || !mb.Pressed) return;
            if (mb.ButtonIndex == MouseButton.Left)
            {
                elw?.Invoke();
                AcceptEvent();
            }
            else if (mb.ButtonIndex == MouseButton.Right)
            {
                (InventoryWindow.ShowInfo)?.Invoke(elu.a, elu.A());
                AcceptEvent();
            }
        }

        public override Control _MakeCustomTooltip(string forText) => InventoryWindow.MakeItemTooltip(elu.a, elu.A(), 0f);

        public override void _Draw()
        {
            Rect2 fundo = new(Vector2.Zero, Size);
            DrawStyleBox(UiTheme.Flat(new Color(0, 0, 0, MercadoWindow.B() ? 0.25f : 0.07f), radius: 8), new Rect2(1, 2, Size.X - 1, Size.Y));
            DrawStyleBox(EstiloV3.Caixa(elv ? MercadoWindow.F() : elx ? MercadoWindow.e() : MercadoWindow.E(), elv ? MercadoWindow.c() : elx ? EstiloV3.C("") : MercadoWindow.d(), elv ? 2 : 1, 4), fundo);
            Rect2 moldura = new(7, 5, 42, 42);
            Vector2[] cantos = EstiloV3.Cantos(moldura, 3);
            DrawPolygon(cantos, EstiloV3.Degrade(cantos, moldura, EstiloV3.C("f7faff"), EstiloV3.C("")));
            DrawStyleBox(EstiloV3.Caixa(new Color(0, 0, 0, 0), elx || elv ? EstiloV3.C("") : EstiloV3.C(""), 1, 3), moldura);
        }

        private void AoEntrar()
        {
            elx = true;
            QueueRedraw();
        }

        private void AoSair()
        {
            elx = false;
            QueueRedraw();
        }
    }
}
