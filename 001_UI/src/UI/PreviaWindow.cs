/*
 * Shows the current character wearing one chosen item, inside a single reusable window that is
 * attached to the HUD. Abrir creates the window once, stores the item and calls Mostrar, which
 * rebuilds the character's look and pose in the sprite preview. _Draw paints the stage, the pose
 * and "only the item" chips, and the item card. _GuiInput hit-tests those same chip rectangles,
 * because the chips are drawn rather than being child nodes. The item's slot and visual id come
 * from visual_itens.json, which is read once and cached in a static table shared by every
 * instance.
 */
using Godot;

namespace EvneVik.UI;

/// <summary>
/// V3: Itens > menu > Previa — mostra o personagem vestindo um item (equipado ou na mala), com caixa de chips.
/// </summary>
public partial class PreviaWindow : ThemedWindow
{
    /// <summary>
    /// Act is passed to SetAction, and _pose indexes this array. Act 2 (sitting) also hides the
    /// weapon and shield in Mostrar.
    /// </summary>
    static readonly (string Rotulo, int Act)[] PoseNomes = { ("Parado", 0), ("Andando", 1), ("Sentado", 2) };
    int _pose;

    const float W = 300, H = 486, Pad = 12;
    const float PalcoH = 286;
    float PalcoY => 34f;
    /// <summary>
    /// With PalcoY 34 and PalcoH 286, the chips row sits at y 330 and the item card at y 364.
    /// </summary>
    float ChipsY => PalcoY + PalcoH + 10f;
    float FichaY => ChipsY + 34f;

    /// <summary>
    /// Holds the one live window so that Abrir reuses it. Close clears it.
    /// </summary>
    static PreviaWindow? _instance;
    /// <summary>
    /// Stays null until the first PosItem call. If loading fails it stays an empty dictionary, and
    /// the file is not read again.
    /// </summary>
    static System.Collections.Generic.Dictionary<int, (string Pos, int Id)>? _visuais;
    SpritePreview? _boneco;
    int _item;
    /// <summary>
    /// Facing direction, kept in the range 0..7 by the rotate buttons.
    /// </summary>
    int _dir;
    bool _soItem;

    public static void Abrir(Node perto, int item)
    {
        // IsInstanceValid also catches a window that was freed after Close.
        if (_instance == null || !GodotObject.IsInstanceValid(_instance))
        {
            // Without a HudRoot control in the tree, the window does not open.
            if (perto.GetTree().Root.FindChild("HudRoot", true, false) is not Control hud) return;
            _instance = new PreviaWindow { Title = Core.Lang.T("Previa"), Hint = "Esc", V3 = true };
            hud.AddChild(_instance);
            _instance.Montar();
        }
        // Reopening with another item changes only the item. Pose, direction and the "only the
        // item" toggle keep their values.
        _instance._item = item;
        _instance.Mostrar();
        _instance.Open();
    }

    public static bool TemPrevia(int item)
    {
        var p = PosItem(item);
        // Only the four wearable slots count here. A weapon or shield entry returns false, even
        // though Mostrar would apply it.
        return p != null && (p.Value.Pos == "top" || p.Value.Pos == "mid" || p.Value.Pos == "bottom" || p.Value.Pos == "robe");
    }

    void Montar()
    {
        Size = new Vector2(W, H);
        _boneco = new SpritePreview { ViewSize = new Vector2I(272, 278), OrthoSize = 3.6f, CameraHeight = 1.5f,
            Position = new Vector2(14, PalcoY + 2), MouseFilter = MouseFilterEnum.Ignore };
        AddChild(_boneco);

        // Adding 7 mod 8 on the other button steps back one direction without going negative, for
        // example 0 becomes 7.
        var chipL = new BotaoRedondo { Texto = "⟲", Position = new Vector2(Pad + 10, PalcoY + PalcoH - 46), Size = new Vector2(36, 36), Apertou = () => { _dir = (_dir + 1) % 8; Mostrar(); } };
        var chipR = new BotaoRedondo { Texto = "⟳", Position = new Vector2(W - Pad - 10 - 36, PalcoY + PalcoH - 46), Size = new Vector2(36, 36), Apertou = () => { _dir = (_dir + 7) % 8; Mostrar(); } };
        AddChild(chipL); AddChild(chipR);
        var fechar = EstiloV3.BotaoV3(Core.Lang.T("Fechar"), Close);
        fechar.Position = new Vector2(Pad, H - 42); fechar.Size = new Vector2(W - Pad * 2, 30);
        AddChild(fechar);
    }

    /// <summary>
    /// Pose chips start at x 12, 82 and 152 and are each 66 wide. The toggle chip covers x 218 to
    /// 288, so none of them overlap.
    /// </summary>
    Rect2 ChipPose(int i) => new(Pad + i * 70, ChipsY, 66, 24);
    Rect2 ChipSoItem => new(W - Pad - 70, ChipsY, 70, 24);

    public override void _GuiInput(InputEvent e)
    {
        if (e is InputEventMouseButton b && b.Pressed && b.ButtonIndex == MouseButton.Left)
        {
            for (int i = 0; i < PoseNomes.Length; i++)
                if (ChipPose(i).HasPoint(b.Position)) { _pose = i; Mostrar(); AcceptEvent(); return; }
            // Each handled click consumes the event and returns early, so base._GuiInput only sees
            // clicks that miss every chip.
            if (ChipSoItem.HasPoint(b.Position)) { _soItem = !_soItem; Mostrar(); AcceptEvent(); return; }
        }
        if (e is InputEventMouseMotion mm)
        {
            bool aponta = ChipSoItem.HasPoint(mm.Position);
            for (int i = 0; i < PoseNomes.Length && !aponta; i++) aponta = ChipPose(i).HasPoint(mm.Position);
            // The hand cursor is reset to the arrow only outside the area reported by
            // EstiloV3.NoX.
            if (aponta) MouseDefaultCursorShape = CursorShape.PointingHand;
            else if (MouseDefaultCursorShape == CursorShape.PointingHand && !EstiloV3.NoX(mm.Position, Size))
                MouseDefaultCursorShape = CursorShape.Arrow;
        }
        base._GuiInput(e);
    }

    void Mostrar()
    {
        var ch = Game.Session.Current;
        if (ch == null || _boneco == null) return;
        int top = ch.HeadTop, mid = ch.HeadMid, bot = ch.HeadBottom, robe = ch.Robe, wpn = ch.Weapon, shd = ch.Shield;
        // "Only the item" clears the head gear and robe but keeps the weapon and shield.
        if (_soItem) { top = mid = bot = robe = 0; }
        var p = PosItem(_item);
        if (p != null)
        {
            // The previewed item replaces whatever the character wears in that slot. Slots that
            // are not listed are left unchanged.
            switch (p.Value.Pos)
            {
                case "top": top = p.Value.Id; break;
                case "mid": mid = p.Value.Id; break;
                case "bottom": bot = p.Value.Id; break;
                case "robe": robe = p.Value.Id; break;
                case "weapon": wpn = p.Value.Id; break;
                case "shield": shd = p.Value.Id; break;
            }
        }
        // This runs after the item override, so a previewed weapon or shield is not shown while
        // sitting.
        if (PoseNomes[_pose].Act == 2) wpn = shd = 0; // sentado: nao segura nada
        // JobVisual is used when it is non-zero, otherwise Job.
        _boneco.ShowLook(ch.JobVisual != 0 ? ch.JobVisual : ch.Job, ch.Sex, ch.Hair, ch.HairColor, ch.ClothesColor, top, mid, bot, _dir, wpn, shd, robe, 0);
        _boneco.Sprite?.SetAction(PoseNomes[_pose].Act, true, true);
        // The redraw refreshes the chips and item card so they match the new state.
        QueueRedraw();
    }

    public override void _Draw()
    {
        base._Draw();
        var palco = new Rect2(Pad, PalcoY, W - Pad * 2, PalcoH);
        // palco: recorte biselado como o da janelinha do personagem (nao um retangulo de MMO classico)
        var pts = EstiloV3.Cantos(palco, 10);
        DrawPolygon(pts, EstiloV3.Degrade(pts, palco, EstiloV3.Ouro, EstiloV3.Ouro), null, null);
        DrawCircle(new Vector2(W / 2, PalcoY + PalcoH / 2), 92, new Color(1, 1, 1, 0.35f));
        DrawCircle(new Vector2(W / 2, PalcoY + PalcoH / 2), 70, new Color(1, 1, 1, 0.35f));
        // peanha tipo podio, com um falso-perspectivo (vista de cima): mais larga que alta
        var pl = new Vector2(W / 2, PalcoY + PalcoH - 44);
        // The y scale of 0.32 squashes the circles drawn next: radius 74 becomes an ellipse about
        // 148 wide and 47 tall, centred 44 px above the stage bottom.
        DrawSetTransform(pl, 0f, new Vector2(1f, 0.32f));
        DrawCircle(new Vector2(0, 0), 74, new Color(EstiloV3.Azul, 0.18f));
        DrawArc(new Vector2(0, 0), 74, 0, Mathf.Tau, 48, new Color(EstiloV3.Azul, 0.55f), 3, true);
        DrawArc(new Vector2(0, 0), 56, 0, Mathf.Tau, 48, new Color(1, 1, 1, 0.9f), 2, true);
        // The transform must be reset, or the frame, chips and card would be drawn squashed too.
        DrawSetTransform(Vector2.Zero, 0f, Vector2.One);
        DrawStyleBox(EstiloV3.Caixa(new Color(0,0,0,0), EstiloV3.Ouro, 1, 10), palco);
        // 3 chips redondos de pose + 1 de vestiu/sem items
        for (int i = 0; i < PoseNomes.Length; i++)
            Chip(ChipPose(i), Core.Lang.T(PoseNomes[i].Rotulo), i == _pose);
        Chip(ChipSoItem, Core.Lang.T("So o item"), _soItem);

        // ficha do item, logo abaixo dos chips
        var ficha = new Rect2(Pad, FichaY, W - Pad * 2, 58);
        DrawStyleBox(EstiloV3.Caixa(EstiloV3.Fundo, EstiloV3.Linha, 1, 8), ficha);
        var ic = new Rect2(ficha.Position.X + 9, ficha.Position.Y + 9, 40, 40);
        DrawStyleBox(EstiloV3.Caixa(EstiloV3.Papel, EstiloV3.Linha, 1, 7), ic);
        var icon = Data.ItemDb.Icon(_item);
        if (icon != null) DrawTextureRect(icon, new Rect2(ic.GetCenter() - new Vector2(16, 16), new Vector2(32, 32)), false);
        float tx = ic.End.X + 10;
        DrawString(EstiloV3.F(900), new Vector2(tx, ficha.Position.Y + 26), Data.ItemDb.DisplayName(_item), HorizontalAlignment.Left, ficha.End.X - tx - 8, 13, EstiloV3.Marinho);
        // Weapon, shield and unknown items give an empty label, which hides the slot chip.
        string pos = PosItem(_item)?.Pos switch { "top" => "Topo", "mid" => "Meio", "bottom" => "Baixo", "robe" => "Capa", _ => "" };
        if (pos.Length > 0)
        {
            string txt = Core.Lang.T("Equipa em") + ": " + Core.Lang.T(pos);
            // The text is measured at size 10 with 14 px added, which leaves 7 px on each side to
            // match the +7 text offset.
            float tw = EstiloV3.F(800).GetStringSize(txt, HorizontalAlignment.Left, -1, 10).X + 14;
            var chip = new Rect2(tx, ficha.Position.Y + 33, tw, 17);
            DrawStyleBox(EstiloV3.Caixa(EstiloV3.AzulClaro, EstiloV3.Ouro, 1, 8), chip);
            DrawString(EstiloV3.F(800), new Vector2(chip.Position.X + 7, chip.End.Y - 4.5f), txt, HorizontalAlignment.Left, -1, 10, EstiloV3.Azul);
        }
    }

    /// <summary>
    /// The active chip gets a blue fill, a gold border and white text. Inactive chips use paper
    /// fill and navy text.
    /// </summary>
    void Chip(Rect2 r, string texto, bool on)
    {
        DrawStyleBox(EstiloV3.Caixa(on ? EstiloV3.Azul : EstiloV3.Papel, on ? EstiloV3.Ouro : EstiloV3.Linha, 1, 12), r);
        DrawString(EstiloV3.F(800), new Vector2(r.Position.X, r.End.Y - 7.5f), texto, HorizontalAlignment.Center, r.Size.X, 11, on ? Colors.White : EstiloV3.Marinho);
    }

    /// <summary>
    /// The JSON maps item ids, written as string keys, to a [slot, visual id] array. An item that
    /// is absent returns null.
    /// </summary>
    static (string Pos, int Id)? PosItem(int nameId)
    {
        if (_visuais == null)
        {
            _visuais = new();
            try
            {
                var raiz = Json.ParseString(System.IO.File.ReadAllText(System.IO.Path.Combine(Core.ClientConfig.SystemDir, "visual_itens.json")));
                foreach (var kv in raiz.AsGodotDictionary())
                {
                    var a = kv.Value.AsGodotArray();
                    // A bad key or a short array throws and ends the loop. Entries read before
                    // that point remain in the cache.
                    _visuais[int.Parse(kv.Key.AsString())] = (a[0].AsString(), a[1].AsInt32());
                }
            }
            catch (System.Exception ex) { Core.Log.Warn("visual_itens.json: " + ex.Message); }
        }
        if (!_visuais.TryGetValue(nameId, out var v)) return null;
        return v;
    }

    public override void Close()
    {
        // The Visible guard stops a second Close from closing and freeing the window again.
        if (!Visible) return;
        base.Close();
        if (_instance == this) _instance = null;
        // The window is freed rather than hidden, so the next Abrir builds a fresh one through
        // Montar.
        QueueFree();
    }

    public override void _UnhandledKeyInput(InputEvent e)
    {
        if (!Visible) return;
        // Marking the key as handled keeps Escape from reaching other unhandled-input listeners.
        if (e is InputEventKey k && k.Pressed && k.Keycode == Key.Escape) { Close(); GetViewport().SetInputAsHandled(); }
    }

    private sealed partial class BotaoRedondo : BotaoDesenhado
    {
        public string Texto = "";

        public override void _Draw()
        {
            var c = Size / 2f;
            float r = Size.X / 2f;
            // A translucent circle offset 3 px down acts as a drop shadow. The _hover state comes
            // from BotaoDesenhado.
            DrawCircle(c + new Vector2(0, 3), r, new Color(0, 0, 0, 0.2f));
            DrawCircle(c, r, _hover ? EstiloV3.Azul : EstiloV3.Papel);
            DrawArc(c, r - 0.5f, 0, Mathf.Tau, 32, EstiloV3.C("b9c9e6"), 1, true);
            // The glyph size follows the radius: a 36 px button has r 18, giving font size 19.
            DrawString(EstiloV3.F(900), new Vector2(0, c.Y + r * 0.42f), Texto, HorizontalAlignment.Center, Size.X, (int)(r * 1.1f), _hover ? Colors.White : EstiloV3.Azul);
        }
    }
}
