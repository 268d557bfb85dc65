/*
 * Shows a two-sided trade between the local player and a partner, drawing both offers from the
 * shared Game.Trade state and sending the player's actions back through its delegates (AddItem,
 * AddZeny, Lock, Commit, Cancel). The window subscribes to Trade's Changed, Opened and Closed
 * events in _Ready and removes them in _ExitTree. Each Changed event runs Refresh, which updates
 * the buttons and queues redraws of the window and its two OfferPanel children. Items arrive by
 * drag and drop from the inventory and pass through an amount dialog before AddItem. The flow runs
 * from offering, to locking with "Confirmar oferta", to pressing "Trocar" once both sides are
 * locked.
 */
using System;
using Godot;
using EvneVik.Core;
using EvneVik.Data;
using EvneVik.Game;

namespace EvneVik.UI;

/// <summary>Janela de troca com outro jogador.</summary>
public partial class TradeWindow : ThemedWindow
{
    private const float WindowW=620f;
    private const float WindowH=430f;
    private const float Pad=14f;
    private const float SlotPitch=48f;
    private const float Gap=36f;
    private const float PanelTop=40f;
    private const float PanelH=270f;
    private const int Cols=5;
    private const int Rows=2;
    private SpinBox _zeny;
    private Button _lock;
    private Button _commit;
    private Button _cancel;
    private OfferPanel _mine;
    private OfferPanel _theirs;

    /// <summary>
    /// Width of each offer panel: (620 - 2*14 - 36) / 2 = 556 / 2 = 278 px.
    /// </summary>
    private static float PanelWidth()=>(WindowW-Pad*2-Gap)/2f;
    public override void _Ready()
    {
        V3  =true;
        base._Ready();
        Title="Troca";
        Size=new Vector2(WindowW,WindowH);
        // The panels sit at x=14 and x=14+278+36=328, each spanning y 40 to 310.
        _mine  =new OfferPanel(true){Position=new Vector2(Pad,PanelTop),Size=new Vector2(PanelWidth(),PanelH)};
        _theirs=new OfferPanel(false){Position=new Vector2(Pad+PanelWidth()+Gap,PanelTop),Size=new Vector2(PanelWidth(),PanelH)};
        AddChild(_mine);AddChild(_theirs);

        // The zeny row starts at y 320, just below the panels, and is as wide as the left panel.
        HBoxContainer zenyRow=new(){Position=new Vector2(Pad,320),Size=new Vector2(PanelWidth(),32)};
        zenyRow.AddThemeConstantOverride("separation",6);
        AddChild(zenyRow);
        _zeny=MakeSpin(1_000_000_000,0,150);
        _zeny.Suffix="z";
        _zeny.CustomMinimumSize=new Vector2(150,32);
        EstiloV3.Campo(_zeny.GetLineEdit(),13);
        zenyRow.AddChild(_zeny);
        zenyRow.AddChild(EstiloV3.BotaoV3(Lang.T("Oferecer zeny"),OfferZeny));

        // The action row is right-aligned at y 384, over the footer band drawn in _Draw from y
        // 376.
        HBoxContainer ret=new(){Position=new Vector2(Pad,384),Size=new Vector2(WindowW-Pad*2,34)};
        ret.Alignment=BoxContainer.AlignmentMode.End;
        ret.AddThemeConstantOverride("separation",8);
        AddChild(ret);
        _cancel=EstiloV3.BotaoV3(Lang.T("Cancelar"),()=>Game.Trade.Cancel?.Invoke());
        _lock  =EstiloV3.BotaoV3(Lang.T("Confirmar oferta"),()=>Game.Trade.Lock?.Invoke(),true);
        _commit=EstiloV3.BotaoV3(Lang.T("Trocar"),()=>
        {
            // Committed is set locally before Commit fires, so the Refresh below already disables
            // "Trocar" and the footer switches to the waiting message without waiting for a
            // Changed event.
            Game.Trade.Committed=true;
            Game.Trade.Commit?.Invoke();
            Refresh();
        },true);
        _cancel.AddThemeColorOverride("font_color",EstiloV3.Vermelho);
        _cancel.AddThemeColorOverride("font_hover_color",EstiloV3.Vermelho);
        ret.AddChild(_cancel);
        ret.AddChild(_lock);
        ret.AddChild(_commit);

        // These handlers must be removed in _ExitTree; otherwise the shared Trade events would
        // keep calling into a freed window.
        Game.Trade.Changed+=Refresh;
        Game.Trade.Opened+=OnOpened;
        Game.Trade.Closed+=OnClosed;
        Refresh();
    }
    public override void _ExitTree()
    {
        Game.Trade.Changed-=Refresh;
        Game.Trade.Opened-=OnOpened;
        Game.Trade.Closed-=OnClosed;
    }
    private void OnOpened()
    {
        // Each new trade starts with the zeny spin box back at 0.
        _zeny.Value=0;
        Vector2 viewSize=UiTheme.ViewSize(this);
        // Places the window left of the view centre. A 1920-wide view gives 960-620-10 = 330; a
        // 1200-wide view gives -30, which is clamped to 8.
        Open(new Vector2(Math.Max(8f,viewSize.X/2f-WindowW-10f),90));
        Refresh();
        // Asks the HUD to show the inventory, since items are dragged from there.
        Hud.Instance?.ShowInventory();
    }
    /// <summary>
    /// Calls the base Close directly so the override below does not send another Cancel.
    /// </summary>
    private void OnClosed()=>base.Close();
    /// <summary>
    /// While a trade is open, closing only sends Cancel and returns. The window then hides when the
    /// Closed event reaches OnClosed.
    /// </summary>
    public override void Close()
    {
        if(Game.Trade.IsOpen)
        {
            Game.Trade.Cancel?.Invoke();
            return;
        }
        base.Close();
    }
    private void OfferZeny()
    {
        // Apply pushes any text still being typed in the line edit into Value before it is read.
        _zeny.Apply();
        long amount=(long)_zeny.Value;
        Game.Trade.AddZeny?.Invoke(amount);
    }

    private void Refresh()
    {
        // Refresh can be called before _Ready has built the buttons; the null check on _lock skips
        // it then.
        if(_lock==null)return;
        Title=Lang.F("Troca com {0}",Game.Trade.PartnerName);
        _lock.Disabled=Game.Trade.MyLocked;
        // "Trocar" is enabled only when both sides are locked and this side has not already
        // committed.
        _commit.Disabled=!Game.Trade.MyLocked||!Game.Trade.TheirLocked||Game.Trade.Committed;
        // Zeny can no longer be edited once this side has locked its offer.
        _zeny.Editable=!Game.Trade.MyLocked;
        _mine.QueueRedraw();_theirs.QueueRedraw();
        QueueRedraw();
    }

    /// <summary>
    /// Drops on the window itself are accepted only for inventory items, and only while this side
    /// is not locked.
    /// </summary>
    public override bool _CanDropData(Vector2 atPosition,Variant data)=>!Game.Trade.MyLocked&&StorageWindow.TryInvItem(data,out _);
    public override void _DropData(Vector2 atPosition,Variant data)=>DropItem(this,data);
    /// <summary>
    /// Shared by the window and the local OfferPanel. It re-checks the lock and the item, shows the
    /// stack's amount in the dialog, and sends the chosen amount to AddItem.
    /// </summary>
    internal static void DropItem(Node near,Variant data)
    {
        if(Game.Trade.MyLocked||!StorageWindow.TryInvItem(data,out InvItem item))return;
        AmountDialog.Ask(near,Lang.T("Oferecer na troca"),ItemDb.DisplayName(item.ItemId,item.Identified),item.Amount,
            amount=>Game.Trade.AddItem?.Invoke(item,amount));
    }
    public override void _Draw()
    {
        base._Draw();
        // Centre of the exchange icon: x = 14+278+18 = 310, the middle of the 36 px gap between
        // the panels (292 to 328).
        Vector2 center=new(Pad+PanelWidth()+18f,175);
        DrawCircle(center,15,EstiloV3.C("dbe6f6"));
        DrawCircle(center,13.5f,EstiloV3.Papel);
        DrawArc(center,13.5f,0,Mathf.Tau,32,EstiloV3.Linha,1,true);
        // The arrows turn green only when both offers are locked.
        Color hc=Game.Trade.MyLocked&&Game.Trade.TheirLocked?EstiloV3.Verde:EstiloV3.Azul;
        DrawLine(center+new Vector2(-6,-3),center+new Vector2(6,-3),hc,2,true);
        DrawColoredPolygon(new[]{center+new Vector2(7,-3),center+new Vector2(3,-7),center+new Vector2(3,1)},hc);
        DrawLine(center+new Vector2(6,4),center+new Vector2(-6,4),hc,2,true);
        DrawColoredPolygon(new[]{center+new Vector2(-7,4),center+new Vector2(-3,0),center+new Vector2(-3,8)},hc);

        // Footer band: y = 430-54 = 376, 49 px tall, inset 5 px on each side.
        Rect2 footer=new(5,WindowH-54f,WindowW-10,49);
        DrawRect(footer,EstiloV3.C("#fbfdff"));
        DrawRect(new Rect2(footer.Position,new Vector2(footer.Size.X,1)),EstiloV3.Linha);
        // Conditions are checked in priority order, so Committed wins over the lock states and the
        // drag hint shows only when nothing is locked.
        string status=Game.Trade.Committed?Lang.T("Aguardando o outro jogador clicar em Trocar..."):
                      Game.Trade.MyLocked&&Game.Trade.TheirLocked?Lang.T("Os dois confirmaram. Clique em Trocar para finalizar."):
                      Game.Trade.MyLocked?Lang.T("Voce confirmou. Aguardando o outro jogador..."):
                      Game.Trade.TheirLocked?Lang.T("O outro jogador confirmou a oferta dele."):
                      Lang.T("Arraste itens do inventario e confirme a oferta.");
        Color statuscol=Game.Trade.MyLocked&&Game.Trade.TheirLocked?EstiloV3.Verde:EstiloV3.Azul;
        // The status dot and text are drawn under the right panel, starting at x=328 with the text
        // baseline at y 340.
        float rightx=Pad+PanelWidth()+Gap;
        DrawCircle(new Vector2(rightx+4,PanelH+66),3.5f,statuscol);
        DrawString(EstiloV3.F(800),new Vector2(rightx+13,PanelH+70),status,HorizontalAlignment.Left,PanelWidth()-13,11,statuscol);
    }
    /// <summary>Um lado da janela de troca: avatar, itens e zeny.</summary>
    private partial class OfferPanel : Control
    {
        /// <summary>
        /// Picks which offer list, lock flag and zeny this panel reads from Game.Trade.
        /// </summary>
        private readonly bool _mine;
        /// <summary>
        /// Index of the hovered slot, or -1 for none.
        /// </summary>
        private int _hover=-1;

        /// <summary>
        /// Leaves _mine false, so a panel built this way shows the partner's side.
        /// </summary>
        public OfferPanel(){}
        /// <summary>
        /// A non-empty TooltipText is needed for Godot to ask _MakeCustomTooltip for a tooltip.
        /// Pass lets mouse events also reach the window.
        /// </summary>
        public OfferPanel(bool mine){_mine=mine;MouseFilter=MouseFilterEnum.Pass;TooltipText=" ";}

        private Game.Trade.Offer OfferAt(int i)
        {
            var offers=_mine?Game.Trade.Mine:Game.Trade.Theirs;
            // Out-of-range indices, including the -1 "no slot", give null.
            return(i>=0&&i<offers.Count)?offers[i]:null;
        }
        private Rect2 SlotRect(int i)
        {
            float side=Cols*SlotPitch;   // 5 cellsof 48px with gaps of 6px
            // The 240 px grid is centred; in a 278 px panel it starts at x=19. Each 42 px box is
            // inset 3 px in its 48 px cell. Slot 7 lands at column 2, row 1: x=19+96+3=118,
            // y=58+48+3=109.
            return new Rect2((Size.X-side)/2+i%Cols*SlotPitch+3,58+(i/Cols*SlotPitch)+3,42,42);
        }
        private int SlotAt(Vector2 pos)
        {
            // Hit-tests only the ten grid slots, the same ones _Draw shows.
            for(int i=0;i<Cols*Rows;i++)if(SlotRect(i).HasPoint(pos))return i;
            return -1;
        }

        public override void _GuiInput(InputEvent e)
        {
            // Redraws only when the hovered slot changes, not on every mouse move.
            if(e is InputEventMouseMotion m){int h=SlotAt(m.Position);if(h!=_hover){_hover=h;QueueRedraw();}}
            else if(e is InputEventMouseButton b&&b.Pressed&&b.ButtonIndex==MouseButton.Right)
            {
                var o=SlotAt(b.Position)is var i&&i>=0?OfferAt(i):null;  // slot where the right button fired
                // AcceptEvent stops the right click from also being handled by parent controls.
                if(o!=null){InventoryWindow.ShowInfo?.Invoke(o.ItemId,o.Item);AcceptEvent();}
            }
        }
        public override Control _MakeCustomTooltip(string forText)
        {
            var o=OfferAt(_hover);
            return o==null?null:InventoryWindow.MakeItemTooltip(o.ItemId,o.Item);
        }

        // We are dropping something: when it comes from the client inventory (and our offer is still open)
        // we request the trade item with the client.
        public override bool _CanDropData(Vector2 atPosition,Variant data)=>_mine&&!Game.Trade.MyLocked&&StorageWindow.TryInvItem(data,out _);
        /// <summary>
        /// Only the local player's panel forwards drops; the partner's panel ignores them.
        /// </summary>
        public override void _DropData(Vector2 atPosition,Variant data){if(_mine)TradeWindow.DropItem(this,data);}

        // Leaving the panel clears the hover highlight.
        public override void _Notification(int what)
        {
            // Without this, the last hovered slot would stay highlighted after the mouse leaves.
            if(what==(int)NotificationMouseExit&&_hover!=-1){_hover=-1;QueueRedraw();}
        }
        public override void _Draw()
        {
            Rect2 card=new(Vector2.Zero,Size);
            bool locked=_mine?Game.Trade.MyLocked:Game.Trade.TheirLocked;
            // A card in the same shape, shifted down 2 px, acts as a drop shadow.
            DrawStyleBox(EstiloV3.Caixa(EstiloV3.C("dbe6f6"),new Color(0,0,0,0),0,5),new Rect2(card.Position+new Vector2(0,2),card.Size));
            DrawStyleBox(EstiloV3.Caixa(EstiloV3.C("#fbfdff"),locked?EstiloV3.Verde:EstiloV3.Linha,locked?2:1,5),card);

            Rect2 header=new(1,1,Size.X-2,44);
            DrawRect(new Rect2(header.Position.X+4,header.End.Y,header.Size.X-8,1),EstiloV3.Linha);
            Vector2 avatar=new(24,23);
            DrawCircle(avatar,13,_mine?EstiloV3.Azul:EstiloV3.C("#9ab0ca"));
            string who=_mine?Lang.T("Sua oferta"):Game.Trade.PartnerName;
            // The partner's avatar shows the first letter of their name in upper case, or "?" when
            // the name is empty.
            DrawString(EstiloV3.F(900),new Vector2(avatar.X-13,avatar.Y+5),_mine?"EU":(who.Length>0?who.Substring(0,1).ToUpperInvariant():"?"),HorizontalAlignment.Center,26,_mine?10:13,Colors.White);
            DrawString(EstiloV3.F(900),new Vector2(44,21),who,HorizontalAlignment.Left,Size.X-150,14,_mine?EstiloV3.Azul:EstiloV3.Marinho);
            // The partner's level is shown only when it is above 0.
            string count=_mine
                ?Lang.F("{0} item(ns)",Game.Trade.Mine.Count)
                :Game.Trade.PartnerLevel>0
                    ?Lang.F("Nv. {0}  ·  {1} item(ns)",Game.Trade.PartnerLevel,Game.Trade.Theirs.Count)
                    :Lang.F("{0} item(ns)",Game.Trade.Theirs.Count);
            DrawString(EstiloV3.F(700),new Vector2(44,36),count,HorizontalAlignment.Left,Size.X-150,10,EstiloV3.Apagado);
            // The badge is right-aligned: 278-104 = 174 px from the left edge in a 278 px panel.
            Rect2 badge=new(Size.X-104,12,92,21);
            DrawStyleBox(EstiloV3.Caixa(locked?EstiloV3.C("#e5f7ec"):EstiloV3.Papel,locked?EstiloV3.Verde:EstiloV3.Linha,1,10),badge);
            if(locked)
            {
                Vector2 check=new(badge.Position.X+13,badge.GetCenter().Y);
                DrawPolyline(new[]{check+new Vector2(-4,0),check+new Vector2(-1,3),check+new Vector2(4,-3)},EstiloV3.Verde,2,true);
            }
            // When locked, the text is shifted 10 px right to make room for the check mark.
            DrawString(EstiloV3.F(900),new Vector2(badge.Position.X+(locked?10:0),badge.End.Y-6),Lang.T(locked?"Confirmado":"Montando"),HorizontalAlignment.Center,badge.Size.X-(locked?10:0),10,locked?EstiloV3.Verde:EstiloV3.Apagado);

            // Item grid.
            for(int i=0;i<Cols*Rows;i++)
            {
                Rect2 r=SlotRect(i);
                var o=OfferAt(i);
                // Empty slots never get the hover border.
                bool hover=i==_hover&&o!=null;
                DrawStyleBox(EstiloV3.Caixa(o!=null?EstiloV3.Papel:EstiloV3.C("eaf0f9"),
                    hover?EstiloV3.C("#8aa8cb"):o!=null?EstiloV3.C("c7d6ec"):EstiloV3.C("dde6f3"),1,5),r);
                if(o!=null)
                {
                    // A null Item is drawn as identified.
                    Texture2D icon=ItemDb.Icon(o.ItemId,o.Item?.Identified??true);
                    if(icon!=null)DrawTextureRect(icon,new Rect2(r.GetCenter()-new Vector2(16,16),new Vector2(32,32)),false);
                    if(o.Item!=null&&o.Item.Refine>0)
                        DrawString(EstiloV3.F(900),new Vector2(r.Position.X+3,r.Position.Y+11),$"+{o.Item.Refine}",HorizontalAlignment.Left,-1,10,EstiloV3.Azul);
                    if(o.Amount>1)     // quantity with outline so it stands out over the icon
                    {
                        // The white copy, drawn 1 px lower and further right, outlines the dark
                        // copy above it.
                        DrawString(EstiloV3.F(900),new Vector2(r.Position.X,r.End.Y-2),o.Amount.ToString(),HorizontalAlignment.Right,r.Size.X-2,11,Colors.White);
                        DrawString(EstiloV3.F(900),new Vector2(r.Position.X,r.End.Y-3),o.Amount.ToString(),HorizontalAlignment.Right,r.Size.X-3,11,EstiloV3.Tinta);
                    }
                }
            }
            // Hint when the other side has nothing offered (this disappears once they put something).
            if(!_mine&&Game.Trade.Theirs.Count==0&&Game.Trade.TheirZeny==0)
                DrawString(EstiloV3.F(700),new Vector2(0,178),Lang.T("Nada oferecido ainda"),HorizontalAlignment.Center,Size.X,11,EstiloV3.Apagado);
            else if(_mine&&Game.Trade.Mine.Count==0&&!Game.Trade.MyLocked)
                DrawString(EstiloV3.F(700),new Vector2(0,178),Lang.T("Arraste itens do inventario para ca"),HorizontalAlignment.Center,Size.X,11,EstiloV3.Apagado);

            // Zeny.
            long zeny=_mine?Game.Trade.MyZeny:Game.Trade.TheirZeny;
            // The zeny box sits 46 px above the panel bottom: y 224 in a 270 px panel.
            Rect2 zrect=new(10,Size.Y-46,Size.X-20,34);
            DrawStyleBox(EstiloV3.Caixa(zeny>0?EstiloV3.C("#fff8eb"):EstiloV3.Papel,zeny>0?EstiloV3.C("f0c46a"):EstiloV3.Linha,1,5),zrect);
            Vector2 avatar2=new(zrect.Position.X+18,zrect.GetCenter().Y);
            DrawCircle(avatar2,8,EstiloV3.C("e8ad2a"));
            DrawCircle(avatar2,5.5f,EstiloV3.C("#fff8eb"));
            DrawString(EstiloV3.F(800),new Vector2(zrect.Position.X+34,zrect.GetCenter().Y+4),Lang.T("Zeny"),HorizontalAlignment.Left,-1,11,EstiloV3.Apagado);
            // N0 adds thousands separators in the current culture, for example 1500000 becomes
            // 1,500,000 z.
            DrawString(EstiloV3.F(900),new Vector2(zrect.Position.X,zrect.GetCenter().Y+5),$"{zeny:N0} z",HorizontalAlignment.Right,zrect.Size.X-12,14,zeny>0?EstiloV3.C("fdc331"):EstiloV3.Apagado);
        }
    }
}
