/*
 * Nested controls that paint themselves through Godot's _Draw with the shared EstiloV3 palette: a
 * selectable character card, a tab button, a slot button, a page button, and a panel that draws
 * stacked percentage bars and formats a relative time. Only the card's Selecionado setter queues a
 * repaint; the other buttons' state fields are plain, so whoever changes them must call
 * QueueRedraw afterwards.
 */
using Godot;
using EvneVik.Core;
using System;
using System.Linq;

namespace EvneVik.UI;

public partial class CharSelectScreen : Control
{
    private sealed partial class CartaoPersonagem : Control
    {
        public string Nome = "", Descricao = "";
        public SpritePreview Retrato;
        private bool _hover, _sel;
        /// <summary>
        /// The setter repaints at once so the card's highlight and check badge follow the
        /// selection.
        /// </summary>
        public bool Selecionado { get => _sel; set { _sel = value; QueueRedraw(); } }
        /// <summary>
        /// Pass lets events the card does not accept still reach its parent; only left clicks are
        /// consumed below.
        /// </summary>
        public CartaoPersonagem() { MouseFilter=MouseFilterEnum.Pass; MouseDefaultCursorShape=CursorShape.PointingHand; }
        /// <summary>
        /// Hover is tracked from enter/exit notifications, and each change repaints the border.
        /// </summary>
        public override void _Notification(int what)
        { if(what==(int)NotificationMouseEnter){_hover=true;QueueRedraw();}if(what==(int)NotificationMouseExit){_hover=false;QueueRedraw();} }
        public override void _GuiInput(InputEvent e)
        { if(e is InputEventMouseButton m&&m.Pressed&&m.ButtonIndex==MouseButton.Left){Click?.Invoke();AcceptEvent();} }
        /// <summary>
        /// Starts with an empty handler, so raising it with no subscribers does nothing.
        /// </summary>
        public event Action Click=delegate{};
        public override void _Draw()
        {
            Rect2 r=new(Vector2.Zero,Size);
            // The halo is drawn first, 2 px larger than the card, so the main box covers it and
            // only a rim shows.
            if(_sel) DrawStyleBox(EstiloV3.Caixa(new Color(EstiloV3.Azul,.18f),new Color(0,0,0,0),0,11),r.Grow(2));
            DrawStyleBox(EstiloV3.Caixa(_sel?EstiloV3.C("f6f8fe"):EstiloV3.Papel,_sel?EstiloV3.Azul:_hover?EstiloV3.C("b7c4dc"):EstiloV3.Linha,1,9),r);
            DrawString(EstiloV3.F(900),new Vector2(0,Size.Y-24),Nome,HorizontalAlignment.Center,Size.X,13,EstiloV3.Marinho);
            // The description is shortened with FitText to the card width minus a 4 px inset on
            // each side.
            DrawString(EstiloV3.F(800),new Vector2(4,Size.Y-9),FitText(Descricao,Size.X-8),HorizontalAlignment.Center,Size.X-8,9,EstiloV3.Apagado);
            // The top-right badge is an outer ring of radius 9 under a radius-7 fill; when
            // selected both are blue and a tick is drawn over them.
            var p=new Vector2(Size.X-14,14);DrawCircle(p,9,_sel?EstiloV3.Azul:EstiloV3.C("c4d0de"));DrawCircle(p,7,_sel?EstiloV3.Azul:EstiloV3.Papel);
            if(_sel)DrawPolyline(new[]{p+new Vector2(-4,0),p+new Vector2(-1,3),p+new Vector2(4,-3)},Colors.White,2,true);
        }
    }
    private sealed partial class BotaoAba : BotaoDesenhado
    {
        public string Texto="";public bool Ligado,Esquerda;
        /// <summary>
        /// The fill is chosen in priority order: on, then hovered, then idle.
        /// </summary>
        public override void _Draw(){Rect2 r=new(Vector2.Zero,Size);var s=EstiloV3.Caixa(Ligado?EstiloV3.Azul:_hover?EstiloV3.C("f4f8fe"):EstiloV3.C("dfe6f2"),Ligado?EstiloV3.C("34457c"):EstiloV3.C("c8d4ea"),1,8);
            // Realca a junção entre abas: remove cantos internos
            if(Esquerda){ s.CornerRadiusTopRight=0;s.CornerRadiusBottomRight=0; } else { s.CornerRadiusTopLeft=0;s.CornerRadiusBottomLeft=0; }
            DrawStyleBox(s,r);DrawString(EstiloV3.F(900),new Vector2(0,r.GetCenter().Y+4.5f),Texto,HorizontalAlignment.Center,Size.X,12,Ligado?Colors.White:EstiloV3.C("44516f"));}
    }
    private sealed partial class BotaoSlot : BotaoDesenhado
    {
        public int Numero;public Texture2D Icone;public bool Escolhido;
        public override void _Draw(){Rect2 r=new(Vector2.Zero,Size);var p=EstiloV3.Cantos(r,7);DrawPolygon(p,EstiloV3.Degrade(p,r,Escolhido?EstiloV3.C("fff4cf"):EstiloV3.C("f7faff"),Escolhido?EstiloV3.C("f7dea2"):EstiloV3.C("dfe8f7")));DrawStyleBox(EstiloV3.Caixa(new Color(0,0,0,0),Escolhido?EstiloV3.Azul:_hover?EstiloV3.C("9aabce"):EstiloV3.Linha,Escolhido?2:1,7),r);
            // A 34x35 icon is centred when present; otherwise the slot number is written.
            if(Icone!=null)DrawTextureRect(Icone,new Rect2(r.GetCenter()-new Vector2(17,17.5f),new Vector2(34,35)),false);else DrawString(EstiloV3.F(900),new Vector2(0,r.GetCenter().Y+5),Numero.ToString(),HorizontalAlignment.Center,Size.X,13,Escolhido?EstiloV3.Azul:EstiloV3.Tinta);}
    }
    private sealed partial class BotaoPagina : BotaoDesenhado
    {
        public int Numero;public Texture2D Com, Vazio;public bool Escolhido;
        public override void _Draw(){var c=Size/2;
            if(Escolhido){DrawCircle(c,Size.X/2,new Color(EstiloV3.Azul,.25f));DrawArc(c,Size.X/2-1,0,Mathf.Tau,32,EstiloV3.Azul,2,true);}
            // When chosen and a Vazio texture exists it replaces Com; hovering grows the icon from
            // 22 to 24 px, and with no texture the number is drawn instead.
            var t=(Escolhido&&Vazio!=null)?Vazio:Com;float z=_hover?24:22;
            if(t!=null)DrawTextureRect(t,new Rect2(c-new Vector2(z,z)/2,new(z,z)),false);else DrawString(EstiloV3.F(900),new Vector2(0,c.Y+4.5f),Numero.ToString(),HorizontalAlignment.Center,Size.X,12,EstiloV3.Tinta);
        }
    }
    private sealed partial class PainelBarras : Control
    {
        /// <summary>
        /// The value is on a 0–1000 scale and clamped, e.g. 250 gives 0.25 and 1500 gives 1; the
        /// bar starts at x=76 and leaves 50 px on the right for the percentage, and y grows by 22
        /// so successive calls stack bars.
        /// </summary>
        private void BarraProgresso(ref float y,string rotulo,int valor){float fracao=Mathf.Clamp(valor/1000f,0,1);DrawString(EstiloV3.F(900),new Vector2(0,y+11),rotulo,HorizontalAlignment.Left,-1,10,EstiloV3.Apagado);var r=new Rect2(76,y+3,Size.X-76-50,9);DrawStyleBox(EstiloV3.Caixa(EstiloV3.C("e3ebf7"),new Color(0,0,0,0),0,5),r);
            if(fracao>.005f){
                // The fill is at least 9 px wide, matching the bar height, so tiny fractions still
                // show a rounded cap.
                var w = new Rect2(r.Position,new Vector2(Mathf.Max(9,r.Size.X*fracao),r.Size.Y));
                var p = EstiloV3.Cantos(w,4.5f);
                // Each vertex is coloured by its horizontal position for a left-to-right gradient;
                // Max(1, …) avoids dividing by zero.
                DrawPolygon(p, p.Select(v=>new Color("7fa6ee").Lerp(new Color("3f6cc4"),(v.X-w.Position.X)/Mathf.Max(1,w.Size.X))).ToArray());
            }
            DrawString(EstiloV3.F(900),new Vector2(0,y+11),$"{fracao*100f:0.0}%",HorizontalAlignment.Right,Size.X,11,EstiloV3.Marinho);y+=22;}
        /// <summary>
        /// Zero means never; otherwise local calendar days are compared: today or a future date
        /// shows the time, 1 day shows yesterday, 2–29 shows the day count, and 30 or more shows
        /// the full date.
        /// </summary>
        private static string QuandoFoi(uint unix) { if (unix==0) return Lang.T("nunca"); var data=DateTimeOffset.FromUnixTimeSeconds(unix).LocalDateTime;var dias=(int)(DateTime.Today-data.Date).TotalDays;return dias<=0?Lang.F("hoje, {0}",data.ToString("HH:mm")):dias==1?Lang.F("ontem, {0}",data.ToString("HH:mm")):dias<30?Lang.F("ha {0} dias",dias):data.ToString("dd/MM/yyyy");}
    }
}
