/*
 * A Godot window that runs an equipment-refining flow. The player picks an eligible item from a
 * filtered inventory list. The host is told through SelectItem and answers with SetMaterials. The
 * player then picks a material, DoRefine raises Refine, and ShowResult later reports the outcome.
 * One phase field decides which forge animation plays, which clicks count and what the right-hand
 * column shows; _Process advances frames and moves from the request animation to the waiting
 * animation, then to the result once a result is stored. The Refinar button is placed during
 * _Draw, under the material rows.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using EvneVik.Core;
using EvneVik.Data;
using EvneVik.Effects;
using EvneVik.Game;
using EvneVik.Net;
using EvneVik.Resources;
namespace EvneVik.UI;
public partial class RefineWindow : ThemedWindow
{
    /// <summary>
    /// Invoked from Escolher and from the "again" button so the host can send that item's materials
    /// back through SetMaterials.
    /// </summary>
    public Action<InvItem>? SelectItem;
    /// <summary>
    /// Receives the item, the chosen material item id, and whether the blessing checkbox was both
    /// visible and checked.
    /// </summary>
    public Action<InvItem, int, bool>? Refine;
    /// <summary>
    /// Raised from Close only for windows opened through ServerOpen.
    /// </summary>
    public Action? CloseUi;
    InvItem? _sel;
    /// <summary>
    /// Blessing count sent with the materials; the checkbox appears only while this is above zero.
    /// </summary>
    int _blessNeed;
    readonly List<Material> _mats = new();
    /// <summary>
    /// Index into _mats, or -1 when nothing is selected; every reader bounds-checks it against
    /// _mats.Count before use.
    /// </summary>
    int _matSel = -1;
    /// <summary>
    /// W and H give the window size; the list column starts at R and is LW wide, and the forge art
    /// rect is FW by FH.
    /// </summary>
    const float W = 800, H = 470, R = 13, LW = 250, FW = 262, FH = 301;
    ScrollContainer _rolagem = null!;
    VBoxContainer _equips = null!;
    LineEdit _busca = null!;
    CheckBox _bless = null!;
    Button _go = null!;
    /// <summary>
    /// Set only by ServerOpen so Close knows whether to notify the host.
    /// </summary>
    bool _serverOpen;
    /// <summary>
    /// Vazio has no item, Escolhido accepts material picks and refining, Processo and Animando play
    /// while a request is pending, Resultado marks success and Falhou every other outcome.
    /// </summary>
    enum Fase { Vazio, Escolhido, Processo, Animando, Resultado, Falhou }
    Fase _fase = Fase.Vazio;
    /// <summary>
    /// Material item ids treated as protective: they switch the forge art to its b variant, the
    /// slot frame to red, the icon spot and the notice text.
    /// </summary>
    static readonly System.Collections.Generic.HashSet<int> ProtectiveIds = new() { 6225, 6226, 6240, 6241, 6438, 6439, 1000335, 1000336, 1000369, 1000371 };
    /// <summary>
    /// Frame counter and seconds since the last frame; both reset on each MudarFase call.
    /// </summary>
    int _quadro;
    double _relogio;
    /// <summary>
    /// Outcome stored by ShowResult until the waiting animation can hand off to the result phase;
    /// null while a request is pending.
    /// </summary>
    int? _resultado;
    public sealed class Material { public int ItemId; public int Chance; public int Zeny; }
    float Topo => 40;
    Vector2 ForjaPos => new(273, Topo);
    /// <summary>
    /// With the constants, DetX is 273 + 262 + 12 = 547 and DetW is 800 - 547 - 13 = 240 px.
    /// </summary>
    float DetX => ForjaPos.X + FW + 12;
    float DetW => W - DetX - R;
    public override void _Ready()
    {
        // Set before base._Ready so the base class sees it during its own setup.
        V3 = true;
        base._Ready();
        Title = Lang.T("Refinar equipamento");
        Size = new Vector2(W, H);
        _busca = new LineEdit { PlaceholderText = Lang.T("Buscar..."), Position = new Vector2(R, Topo + 18), Size = new Vector2(LW, 28) };
        EstiloV3.Campo(_busca, 12);
        _busca.TextChanged += _ => RebuildEquips();
        AddChild(_busca);
        // The height works out to 470 - 40 - 16 - 38 - 57 - 5 = 314 px, which leaves room below
        // the list.
        _rolagem = new ScrollContainer { Position = new Vector2(R + 4, Topo + 16 + 38), Size = new Vector2(LW - 8, H - Topo - 16 - 38 - 57 - 5), HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled };
        AddChild(_rolagem);
        _equips = new VBoxContainer { CustomMinimumSize = new Vector2(LW - 20, 0) };
        _equips.AddThemeConstantOverride("separation", 4);
        _rolagem.AddChild(_equips);
        // Hidden until RebuildMats finds a blessing requirement.
        _bless = new CheckBox { Text = Lang.T("Usar Bencao do Ferreiro"), FocusMode = Control.FocusModeEnum.None, Visible = false };
        UiTheme.StyleCheckBox(_bless);
        AddChild(_bless);
        // Position and size are set later in _Draw, under the material rows.
        _go = EstiloV3.BotaoV3(Lang.T("Refinar"), DoRefine, principal: true);
        AddChild(_go);
        var fechar = EstiloV3.BotaoV3(Lang.T("Fechar"), Close, principal: false);
        fechar.Size = new Vector2(84, 30);
        fechar.Position = new Vector2(703, 428);
        AddChild(fechar);
        // Paired with the unsubscribe in _ExitTree so a freed window is not called back.
        Inventory.Changed += OnInventory;
    }
    public override void _ExitTree() => Inventory.Changed -= OnInventory;
    /// <summary>
    /// Resets the selection and materials before showing, so nothing from an earlier session stays
    /// on screen.
    /// </summary>
    public void ServerOpen()
    {
        _serverOpen = true;
        _sel = null;
        _mats.Clear();
        MudarFase(Fase.Vazio);
        RebuildEquips();
        RebuildMats();
        Open();
    }
    public override void Close()
    {
        // The Visible guard keeps a second Close from notifying the host twice.
        if (!Visible) { return; }
        base.Close();
        if (!_serverOpen) { return; }
        _serverOpen = false;
        CloseUi?.Invoke();
    }
    void OnInventory()
    {
        if (!Visible) { return; }
        // Inventory updates may replace the InvItem object, so the selection is fetched again by
        // slot index. If the slot is gone during a result phase, for example after the item broke,
        // the old object is kept so the result stays visible.
        if (_sel != null && Inventory.Items.TryGetValue(_sel.Index, out var atual)) { _sel = atual; }
        else if (_sel != null && _fase != Fase.Resultado && _fase != Fase.Falhou) { _sel = null; _mats.Clear(); MudarFase(Fase.Vazio); RebuildMats(); }
        RebuildEquips();
        QueueRedraw();
    }
    void RebuildEquips()
    {
        // QueueFree defers removal, so the old rows leave the tree only at the end of the frame
        // while the new ones are added.
        foreach (Node n in _equips.GetChildren(false)) { n.QueueFree(); }
        string busca = _busca?.Text.Trim() ?? "";
        // Lists only identified, undamaged, equipable items of type 4 or 5. When the search box is
        // non-empty they are filtered by a case-insensitive name match, then sorted equipped first
        // and by slot index.
        var itens = Inventory.Items.Values
            .Where(i => i.IsEquipable && i.Identified && !i.Damaged && (i.Type == 4 || i.Type == 5))
            .Where(i => busca.Length == 0 || ItemDb.DisplayName(i.ItemId).Contains(busca, StringComparison.OrdinalIgnoreCase))
            .OrderByDescending(i => i.IsEquipped).ThenBy(i => i.Index).ToList();
        if (itens.Count == 0) { _equips.AddChild(MakeLabel(Lang.T("Nenhum equipamento."), 11, color: EstiloV3.Apagado)); }
        foreach (InvItem i in itens)
        {
            // Each row captures its own item, so a click calls Escolher with that item.
            _equips.AddChild(new LinhaItem { Item = i, Escolhida = _sel?.Index == i.Index, CustomMinimumSize = new Vector2(LW - 20, 44), AoEscolher = () => Escolher(i) });
        }
    }
    void Escolher(InvItem i)
    {
        // Picks are ignored while a refine request or its animation is running.
        if (_fase == Fase.Processo || _fase == Fase.Animando) { return; }
        // Materials are dropped until SetMaterials answers for the new item.
        _sel = i; _mats.Clear(); _matSel = -1;
        SelectItem?.Invoke(i);
        MudarFase(Fase.Escolhido);
        RebuildEquips();
        RebuildMats();
    }
    /// <summary>
    /// Selects the item and fires DoRefine 1.5 seconds later; DoRefine still returns early if no
    /// usable material has arrived by then.
    /// </summary>
    public void TestPick(InvItem it)
    {
        Escolher(it);
        GetTree().CreateTimer(1.5).Timeout += DoRefine;
    }
    public void SetMaterials(int index, int blessing, List<Material> mats)
    {
        // Replies for any item other than the current selection are dropped.
        if (_sel == null || _sel.Index != index) { return; }
        _blessNeed = blessing;
        _mats.Clear();
        // At most five materials are kept, one per hex slot in SlotsMat, and the first one is
        // preselected.
        _mats.AddRange(mats.Take(5));
        _matSel = mats.Count > 0 ? 0 : -1;
        RebuildMats();
    }
    void RebuildMats()
    {
        bool podeBless = _sel != null && _blessNeed > 0 && _fase == Fase.Escolhido;
        _bless.Visible = podeBless;
        _bless.Text = Lang.F("Usar Bencao do Ferreiro (x{0})", _blessNeed);
        // The button text shows the selected material's zeny cost; for example, 12000 becomes
        // "Refinar · 12,000 z" with N0 grouping in the current culture.
        _go.Disabled = !PodeRefinar;
        _go.Text = _matSel >= 0 && _matSel < _mats.Count ? Lang.F("Refinar · {0:N0} z", _mats[_matSel].Zeny) : Lang.T("Refinar");
        QueueRedraw();
    }
    /// <summary>
    /// Refining needs a selected item, the Escolhido phase, a valid material index and at least one
    /// of that material in the inventory.
    /// </summary>
    bool PodeRefinar => _sel != null && _fase == Fase.Escolhido && _matSel >= 0 && _matSel < _mats.Count && Tem(_mats[_matSel].ItemId) > 0;
    /// <summary>
    /// Sums Amount over all stacks with the id, so split stacks count together; the result is zero
    /// when none exist.
    /// </summary>
    static int Tem(int id) => Inventory.Items.Values.Where(i => i.ItemId == id).Sum(i => i.Amount);
    void DoRefine()
    {
        if (!PodeRefinar) { return; }
        // The blessing counts only when the checkbox is shown and checked, so a check left on a
        // hidden box has no effect.
        Refine?.Invoke(_sel!, _mats[_matSel].ItemId, _bless.Visible && _bless.ButtonPressed);
        // Clears any earlier outcome so _Process waits for the new ShowResult.
        _resultado = null;
        MudarFase(Fase.Processo);
    }
    public void ShowResult(int result, int index, int level)
    {
        // Result 0 is success, 1 means the item broke, 2 means it dropped to level, and any other
        // value is a protected failure.
        var (texto, cor) = result switch
        {
            0 => (Lang.F("Sucesso! Agora esta +{0}.", level), EstiloV3.Verde),
            1 => (Lang.T("Falhou... o item quebrou."), EstiloV3.Vermelho),
            2 => (Lang.F("Falhou e caiu para +{0}.", level), EstiloV3.C("f39a3c")),
            _ => (Lang.T("Falhou, mas o item foi protegido."), EstiloV3.C("e8ad2a")),
        };
        _textoResultado = texto; _corResultado = cor; _nivelResultado = level;
        // Updates the shown item's refine level at once so the header and the list reflect it.
        if (_sel != null && _sel.Index == index) { _sel.Refine = level; }
        _resultado = result;
        // While the animations run, the phase change is left to _Process; otherwise the result
        // phase is entered immediately.
        if (_fase != Fase.Processo && _fase != Fase.Animando)
        {
            MudarFase(result == 0 ? Fase.Resultado : Fase.Falhou);
        }
        RebuildEquips();
    }
    /// <summary>
    /// Art comes from the refining_renewal folder under LoginScreen.UiDir as .bmp; callers either
    /// fall back or skip drawing when the texture is null.
    /// </summary>
    static Texture2D? Arte(string nome) => ResourceCache.GetTexture(LoginScreen.UiDir + "refining_renewal\\" + nome + ".bmp");
    (string nome, int frames, bool loop, int ofs, double passo) PostoQuadros() => _fase switch
    {
        Fase.Vazio => ("bg_refining_wait", 4, true, 0, 0.22),
        Fase.Escolhido => (MaterialProtege ? "bg_refiningb_ready" : "bg_refininga_ready", 3, false, 0, 0.09),
        Fase.Processo => (MaterialProtege ? "bg_refiningb_process" : "bg_refininga_process", 9, false, 0, 0.09),
        Fase.Animando => ("bg_refining_process", 5, false, 9, 0.09),
        Fase.Resultado => ("bg_refining_success", 17, false, 0, 0.08),
        _ => ("bg_refining_fail", 20, false, 0, 0.08),
    };
    /// <summary>
    /// True only when a valid material is selected and its id is in ProtectiveIds.
    /// </summary>
    bool MaterialProtege => _matSel >= 0 && _matSel < _mats.Count && ProtectiveIds.Contains(_mats[_matSel].ItemId);
    void MudarFase(Fase f)
    {
        if (f != _fase)
        {
            // A sound plays only on a real change of phase.
            string? s = f switch { Fase.Processo => "effect/refine/bs_refine_1", Fase.Animando => "effect/refine/bs_refine_2", Fase.Resultado => "effect/refine/bs_refine_success", Fase.Falhou => "effect/refine/bs_refine_failed", _ => null };
            if (s != null) { SoundManager.PlayUi(s, 0.85f); }
        }
        // The frame and clock reset even when the same phase is entered again, which restarts its
        // animation.
        _fase = f; _quadro = 0; _relogio = 0;
        RebuildMats();
        QueueRedraw();
    }
    public override void _Process(double delta)
    {
        if (!Visible) { return; }
        // PostoQuadros maps each phase to an art base name, frame count, looping flag, frame
        // offset and seconds per frame.
        var umPosto = PostoQuadros();
        int total = umPosto.frames;
        bool loop = umPosto.loop; double passo = umPosto.passo;
        _relogio += delta;
        if (_relogio < passo) { return; }
        // Resetting the clock to zero drops any overshoot, so frames are at least passo apart;
        // Processo, with 9 frames at 0.09 s, takes at least 0.81 s.
        _relogio = 0;
        _quadro++;
        // Non-looping strips hold their last frame. In Processo, for example, _quadro reaching 9
        // is clamped to 8.
        if (!loop && _quadro >= total)
        {
            _quadro = total - 1;
            // Processo hands off to Animando at once, but Animando holds its last frame until
            // ShowResult has stored an outcome.
            if (_fase == Fase.Processo) { MudarFase(Fase.Animando); }
            else if (_fase == Fase.Animando && _resultado != null) { MudarFase(_resultado.Value == 0 ? Fase.Resultado : Fase.Falhou); }
        }
        QueueRedraw();
    }
    /// <summary>
    /// These hit rects use forge-art coordinates offset by ForjaPos; the zeny bar applies only in
    /// Escolhido and the two buttons only in result phases.
    /// </summary>
    Rect2 BarraZeny => new(ForjaPos + new Vector2(88, 250), new Vector2(90, 44));
    Rect2 BotaoDeNovo => new(ForjaPos + new Vector2(14, 250), new Vector2(101, 50));
    Rect2 BotaoVoltar => new(ForjaPos + new Vector2(147, 256), new Vector2(101, 38));
    static readonly Godot.Vector2[] SlotsMat = { new Vector2(32, 65), new Vector2(81, 65), new Vector2(130, 65), new Vector2(179, 65), new Vector2(229, 65) };
    static readonly Godot.Vector2 ProtetPos = new Vector2(91, 145);
    static readonly Godot.Vector2 MatPos = new Vector2(171, 145);
    /// <summary>
    /// The hit box is 34 by 38 and centred on the slot point. Slot 0 at forge + (32, 65) spans
    /// (288, 86) to (322, 124) in window coordinates.
    /// </summary>
    Rect2 HexRect(int i) => new(ForjaPos + SlotsMat[i] - new Vector2(17, 19), new Vector2(34, 38));
    bool Resultado => _fase == Fase.Resultado || _fase == Fase.Falhou;
    int _nivelResultado;
    string _textoResultado = "";
    Godot.Color _corResultado;
    bool _sobreRefinar, _sobreDeNovo, _sobreVoltar;
    public override void _GuiInput(InputEvent e)
    {
        if (e is InputEventMouseButton b && b.Pressed && b.ButtonIndex == MouseButton.Left)
        {
            if (_fase == Fase.Escolhido)
            {
                // Hex slots are tested before the right-hand rows; both select the same material.
                for (int i = 0; i < _mats.Count; i++) { if (HexRect(i).HasPoint(b.Position)) { _matSel = i; RebuildMats(); AcceptEvent(); return; } }
                for (int i = 0; i < _mats.Count; i++) { if (LinhaMat(i).HasPoint(b.Position)) { _matSel = i; RebuildMats(); AcceptEvent(); return; } }
                // A click on the zeny bar acts like the Refinar button and still goes through
                // PodeRefinar.
                if (BarraZeny.HasPoint(b.Position)) { DoRefine(); AcceptEvent(); return; }
            }
            if (Resultado)
            {
                // "Again" keeps the item and its current materials and asks the host for them
                // again through SelectItem.
                if (BotaoDeNovo.HasPoint(b.Position)) { _resultado = null; MudarFase(_sel == null ? Fase.Vazio : Fase.Escolhido); if (_sel != null) { SelectItem?.Invoke(_sel); } AcceptEvent(); return; }
                // "Return" clears the item and materials and restarts from the empty phase.
                if (BotaoVoltar.HasPoint(b.Position)) { _sel = null; _mats.Clear(); _resultado = null; MudarFase(Fase.Vazio); RebuildEquips(); AcceptEvent(); return; }
            }
        }
        if (e is InputEventMouseMotion m)
        {
            // f1 to f3 are hover states for the zeny bar and the two result buttons; a redraw is
            // queued only when one of them changes.
            bool f1 = _fase == Fase.Escolhido && BarraZeny.HasPoint(m.Position) && PodeRefinar;
            bool f2 = Resultado && BotaoDeNovo.HasPoint(m.Position);
            bool f3 = Resultado && BotaoVoltar.HasPoint(m.Position);
            bool sobre = f1 || f2 || f3 || (_fase == Fase.Escolhido && Enumerable.Range(0, _mats.Count).Any(i => HexRect(i).HasPoint(m.Position) || LinhaMat(i).HasPoint(m.Position)));
            if (f1 != _sobreRefinar || f2 != _sobreDeNovo || f3 != _sobreVoltar) { _sobreRefinar = f1; _sobreDeNovo = f2; _sobreVoltar = f3; QueueRedraw(); }
            // Shows the hand cursor over any clickable area. Otherwise the arrow comes back only
            // if the hand was set and EstiloV3.NoX is false for the point.
            if (sobre) { MouseDefaultCursorShape = CursorShape.PointingHand; }
            else if (MouseDefaultCursorShape == CursorShape.PointingHand && !EstiloV3.NoX(m.Position, Size)) { MouseDefaultCursorShape = CursorShape.Arrow; }
        }
        // Events accepted above return early, so only the rest reach the base window.
        base._GuiInput(e);
    }
    float MatY => Topo + 104;
    /// <summary>
    /// Each row starts 34 px below the one before it from MatY (40 + 104 = 144) and is 30 px tall;
    /// row 2, for example, starts at y 212.
    /// </summary>
    Rect2 LinhaMat(int i) => new(DetX, MatY + i * 34, DetW, 30);
    public override void _Draw()
    {
        base._Draw();
        DrawString(EstiloV3.F(900), new Vector2(R, Topo + 10), Lang.T("EQUIPAMENTOS"), HorizontalAlignment.Left, -1, 11, EstiloV3.Azul);
        var lista = new Rect2(R, Topo + 50, LW, H - Topo - 50 - 56);
        DrawStyleBox(EstiloV3.Caixa(EstiloV3.C("f7faff"), EstiloV3.Linha, 1, 4), lista);
        Vector2 forja = ForjaPos;
        var rolha = new Rect2(forja, new Vector2(FW, FH));
        // A shadow box 4 px lower sits behind the forge art.
        DrawStyleBox(EstiloV3.Caixa(new Color(0, 0, 0, 0.18f), new Color(0, 0, 0, 0), 0, 8), new Rect2(forja + new Vector2(0, 4), rolha.Size));
        var (post, frames, loop, ofs, _) = PostoQuadros();
        // Looping strips wrap with modulo, the others clamp to their last frame, then the offset
        // is added. Animando with _quadro 7 draws 9 + 4 = 13, loaded as "bg_refining_process_13".
        int q = ofs + (loop ? _quadro % frames : Math.Min(_quadro, frames - 1));
        var tex = Arte($"{post}_{q:00}");
        // A plain box is drawn when the frame texture is missing.
        if (tex != null) { DrawTextureRect(tex, rolha, false); }
        else { DrawStyleBox(EstiloV3.Caixa(EstiloV3.C("dfe8f6"), EstiloV3.C("b9c9e6"), 1, 6), rolha); }
        DrawStyleBox(EstiloV3.Caixa(new Color(0, 0, 0, 0), EstiloV3.C("a3b2cc"), 1, 6), rolha);
        var barra = new Rect2(forja + new Vector2(64, 12), new Vector2(134, 20));
        if (_sel != null)
        {
            // The header shows the new level on success and the ShowResult level on failure;
            // otherwise it shows current to next, e.g. "+4 → +5".
            string porcento = _fase == Fase.Resultado ? ("+" + _sel.Refine + " " + Lang.T("SUCESSO!")) : _fase == Fase.Falhou ? (Lang.T("Falhou") + " · +" + _nivelResultado) : ("+" + _sel.Refine + "  →  +" + (_sel.Refine + 1));
            var cor = _fase == Fase.Resultado ? EstiloV3.C("e0603f") : _fase == Fase.Falhou ? EstiloV3.C("e0473f") : EstiloV3.C("2a3f8f");
            DrawString(EstiloV3.F(900), new Vector2(barra.Position.X, barra.End.Y - 5), porcento, HorizontalAlignment.Center, barra.Size.X, 12, cor);
        }
        if (_sel != null && _fase != Fase.Vazio)
        {
            var sit = ItemDb.Icon(_sel.ItemId);
            if (sit != null) { DrawTextureRect(sit, new Rect2(forja + new Vector2(117, 196), new Vector2(28, 28)), false); }
        }
        if (_fase == Fase.Escolhido)
        {
            for (int i = 0; i < _mats.Count; i++)
            {
                var hx = HexRect(i);
                int tem = Tem(_mats[i].ItemId);
                if (i == _matSel)
                {
                    // The selected slot's frame is red for protective materials and blue
                    // otherwise.
                    var foco = Arte(ProtectiveIds.Contains(_mats[i].ItemId) ? "slot_select_red" : "slot_select_blue0");
                    if (foco != null) { DrawTextureRect(foco, new Rect2(hx.GetCenter() - new Vector2(23, 29), new Vector2(46, 53)), false); }
                }
                var ic = ItemDb.Icon(_mats[i].ItemId);
                // Icons of materials not held are drawn grey and half transparent.
                if (ic != null) { DrawTextureRect(ic, new Rect2(hx.GetCenter() - new Vector2(12, 12), new Vector2(24, 24)), false, tem > 0 ? Colors.White : new Color(0.6f, 0.6f, 0.6f, 0.5f)); }
                string sl = tem.ToString();
                // The count badge's width is the text width plus 8 px, anchored at the slot's
                // lower right.
                float lr = EstiloV3.F(900).GetStringSize(sl, HorizontalAlignment.Left, -1, 9).X + 8;
                var blc = new Rect2(hx.End.X - lr + 6, hx.End.Y - 10, lr, 13);
                DrawStyleBox(EstiloV3.Caixa(new Color(0.08f, 0.12f, 0.24f, 0.82f), new Color(0, 0, 0, 0), 0, 6), blc);
                DrawString(EstiloV3.F(900), new Vector2(blc.Position.X, blc.End.Y - 3), sl, HorizontalAlignment.Center, lr, 9, Colors.White);
            }
            if (_matSel >= 0 && _matSel < _mats.Count)
            {
                var ic = ItemDb.Icon(_mats[_matSel].ItemId);
                // The selected material's icon is drawn at one of two fixed forge spots, chosen by
                // whether it is protective.
                if (ic != null) { var c = forja + (MaterialProtege ? MatPos : ProtetPos); DrawTextureRect(ic, new Rect2(c - new Vector2(13, 13), new Vector2(26, 26)), false); }
            }
            if (_matSel >= 0 && _matSel < _mats.Count)
            {
                var t = new Rect2(forja + new Vector2(99, 272), new Vector2(68, 14));
                // The cost is drawn twice, one pixel apart, to give the white text a dark shadow.
                DrawString(EstiloV3.F(900), new Vector2(t.Position.X + 1, t.End.Y - 2), _mats[_matSel].Zeny.ToString("N0"), HorizontalAlignment.Right, t.Size.X, 11, new Color(0, 0, 0, 0.6f));
                DrawString(EstiloV3.F(900), new Vector2(t.Position.X, t.End.Y - 3), _mats[_matSel].Zeny.ToString("N0"), HorizontalAlignment.Right, t.Size.X, 11, Colors.White);
            }
            if (_sobreRefinar) { DrawStyleBox(EstiloV3.Caixa(new Color(1, 1, 1, 0.12f), new Color(1, 1, 1, 0.5f), 1, 6), BarraZeny.Grow(-4)); }
        }
        if (Resultado)
        {
            string av = _fase == Fase.Resultado ? "success" : "fail";
            BotaoArte(BotaoDeNovo, "bt_refining_again_" + av + "_" + (_sobreDeNovo ? "press" : "normal"), Lang.T("Refinar de novo"));
            BotaoArte(BotaoVoltar, "bt_refining_return_" + av + "_" + (_sobreVoltar ? "press" : "normal"), Lang.T("Voltar"));
        }
        // Local X and W shadow the constant W for the rest of _Draw, so W here is the detail
        // column width.
        float X = DetX, W = DetW;
        if (_sel == null)
        {
            DrawString(EstiloV3.F(700), new Vector2(X, Topo + 150), Lang.T("Escolha um equipamento na lista."), HorizontalAlignment.Center, W, 12, EstiloV3.Apagado);
            // _go visibility is set here on each frame. With no item the button is hidden and
            // nothing else is drawn.
            _go.Visible = false;
            return;
        }
        DrawString(EstiloV3.F(900), new Vector2(X, Topo + 14), ItemDb.DisplayName(_sel.ItemId), HorizontalAlignment.Left, W, 15, EstiloV3.Marinho);
        DrawString(EstiloV3.F(800), new Vector2(X, Topo + 31), Lang.T(_sel.IsEquipped ? "equipado" : "na mochila"), HorizontalAlignment.Left, W, 11, EstiloV3.Apagado);
        var st = new Rect2(X, Topo + 42, W, 52);
        DrawStyleBox(EstiloV3.Caixa(EstiloV3.C("f7faff"), EstiloV3.Linha, 1, 5), st);
        int chance = _matSel >= 0 && _matSel < _mats.Count ? _mats[_matSel].Chance : 0;
        // Colour bands: 60 and above is green, 25 to 59 is orange, and below 25 is red.
        var CorChance = chance >= 60 ? EstiloV3.Verde : chance >= 25 ? EstiloV3.C("f39a3c") : EstiloV3.Vermelho;
        DrawString(EstiloV3.F(800), new Vector2(st.Position.X + 10, st.Position.Y + 22), Lang.T("Chance de sucesso"), HorizontalAlignment.Left, -1, 10, EstiloV3.Apagado);
        // A dash is shown when the host sent no materials.
        DrawString(EstiloV3.F(900), new Vector2(st.Position.X + 10, st.Position.Y + 25), _mats.Count > 0 ? chance + "%" : "—", HorizontalAlignment.Right, W - 20, 20, CorChance);
        var barrar = new Rect2(st.Position.X + 10, st.End.Y - 16, W - 20, 8);
        DrawStyleBox(EstiloV3.Caixa(EstiloV3.C("e3ebf7"), new Color(0, 0, 0, 0), 0, 4), barrar);
        if (chance > 0)
        {
            // The fill width scales with chance over the bar, with a minimum of 8 px; 50% of 220
            // px, for example, gives 110 px.
            var p = new Rect2(barrar.Position, new Vector2(Math.Max(8, barrar.Size.X * chance / 100f), barrar.Size.Y));
            Color CorFim, CorComeco;
            if (chance >= 60) { CorComeco = EstiloV3.C("6fd39a"); CorFim = EstiloV3.C("3bb46a"); }
            else if (chance >= 25) { CorComeco = EstiloV3.C("f8c27a"); CorFim = EstiloV3.C("f39a3c"); }
            else { CorComeco = EstiloV3.C("f6a06a"); CorFim = EstiloV3.C("e0473f"); }
            var pts = EstiloV3.Cantos(p, 4);
            // Vertex colours are interpolated by horizontal position, which makes a left-to-right
            // gradient.
            DrawPolygon(pts, pts.Select(v => CorComeco.Lerp(CorFim, (v.X - p.Position.X) / p.Size.X)).ToArray());
        }
        // A selected item with an empty material list is reported as not refinable.
        if (_mats.Count == 0 && _fase == Fase.Escolhido)
        {
            DrawString(EstiloV3.F(700), new Vector2(X, MatY + 16), Lang.T("Este item nao pode ser refinado."), HorizontalAlignment.Left, W, 11, EstiloV3.Apagado);
        }
        for (int i = 0; i < _mats.Count; i++)
        {
            var baixar = LinhaMat(i);
            var m = _mats[i];
            int tem = Tem(m.ItemId);
            bool sel = i == _matSel;
            Color apa = new(1, 1, 1, tem > 0 ? 1f : 0.5f);
            DrawStyleBox(EstiloV3.Caixa(sel ? EstiloV3.C("e8f0fc") : EstiloV3.Papel, sel ? EstiloV3.Azul : EstiloV3.Linha, 1, 5), baixar);
            var ic = ItemDb.Icon(m.ItemId);
            if (ic != null) { DrawTextureRect(ic, new Rect2(baixar.Position + new Vector2(5, 3), new Vector2(24, 24)), false, apa); }
            // The count text is measured first so the name can be clipped to leave room for it.
            string s = (ProtectiveIds.Contains(m.ItemId) ? Lang.T("protege") + " · " : "") + "x" + tem;
            float lr = EstiloV3.F(900).GetStringSize(s, HorizontalAlignment.Left, -1, 10).X;
            DrawString(EstiloV3.F(800), new Vector2(baixar.Position.X + 34, baixar.Position.Y + 19), ItemDb.DisplayName(m.ItemId), HorizontalAlignment.Left, baixar.Size.X - 46 - lr, 11, EstiloV3.Tinta * apa);
            DrawString(EstiloV3.F(900), new Vector2(baixar.End.X - 8 - lr, baixar.Position.Y + 19), s, HorizontalAlignment.Left, -1, 10, EstiloV3.Apagado);
        }
        // The layout flows down from the rows and reserves one row when there are none. With 3
        // materials, ty = 144 + 102 + 4 = 250 places the button, and the notice starts at 292, or
        // at 318 when the blessing box is shown.
        float ty = MatY + Math.Max(1, _mats.Count) * 34 + 4;
        _go.Visible = true;
        _go.Position = new Vector2(X, ty);
        _go.Size = new Vector2(W, 34);
        ty += 42;
        if (_bless.Visible)
        {
            _bless.Position = new Vector2(X - 4, ty - 4);
            ty += 26;
        }
        // Notice priority: the result text first, then the protective material note, then the
        // warning for refine 7 and above, else the low-level message.
        string aviso = Resultado ? _textoResultado : (MaterialProtege ? Lang.T("Com material que protege, se falhar o item nao quebra.") : _sel.Refine >= 7 ? Lang.T("Se falhar, o item pode perder refino ou quebrar.") : Lang.T("Ate o +7 a falha nao tira nada do item."));
        var icAviso = Arte("ico_notice");
        if (icAviso != null) { DrawTextureRect(icAviso, new Rect2(X, ty + 1, 14, 13), false); }
        DrawMultilineString(EstiloV3.F(Resultado ? 900 : 700), new Vector2(X + 19, ty + 11), aviso, HorizontalAlignment.Left, W - 20, Resultado ? 12 : 10, -1, Resultado ? _corResultado : EstiloV3.Apagado);
    }
    /// <summary>
    /// Draws optional button art with a centred label and a one-pixel dark shadow beneath it.
    /// </summary>
    void BotaoArte(Rect2 r, string arte, string texto)
    {
        var tex = Arte(arte);
        if (tex != null) { DrawTextureRect(tex, r, false); }
        DrawString(EstiloV3.F(900), new Vector2(r.Position.X + 1, r.GetCenter().Y + 5), texto, HorizontalAlignment.Center, r.Size.X, 11, new Color(0, 0, 0, 0.55f));
        DrawString(EstiloV3.F(900), new Vector2(r.Position.X, r.GetCenter().Y + 4), texto, HorizontalAlignment.Center, r.Size.X, 11, Colors.White);
    }
    private sealed partial class LinhaItem : Godot.Control
    {
        /// <summary>
        /// A row control for one inventory item. Escolhida and the hover flag choose its colours,
        /// and AoEscolher runs on click.
        /// </summary>
        public InvItem Item = null!;
        public bool Escolhida;
        public Action? AoEscolher;
        bool _sobre;
        public override void _Ready()
        {
            // Stopping mouse events lets row clicks reach _GuiInput and lets the enter and exit
            // signals toggle the hover highlight.
            MouseFilter = MouseFilterEnum.Stop;
            MouseDefaultCursorShape = CursorShape.PointingHand;
            MouseEntered += () => { _sobre = true; QueueRedraw(); };
            MouseExited += () => { _sobre = false; QueueRedraw(); };
        }
        /// <summary>
        /// A left press runs the row callback and consumes the event.
        /// </summary>
        public override void _GuiInput(InputEvent e) { if (e is InputEventMouseButton b && b.Pressed && b.ButtonIndex == MouseButton.Left) { AoEscolher?.Invoke(); AcceptEvent(); } }
        public override void _Draw()
        {
            var casa = new Rect2(Vector2.Zero, Size);
            // For fill and border, the selected look wins over hover, which wins over normal.
            DrawStyleBox(EstiloV3.Caixa(Escolhida ? EstiloV3.C("e8f0fc") : _sobre ? EstiloV3.C("f4f8fe") : EstiloV3.Papel, Escolhida ? EstiloV3.Azul : _sobre ? EstiloV3.C("b9c9e6") : EstiloV3.Linha, 1, 5), casa);
            var colorido = new Rect2(6, (Size.Y - 34) / 2, 34, 34);
            var pts = EstiloV3.Cantos(colorido, 5);
            DrawPolygon(pts, EstiloV3.Degrade(pts, colorido, EstiloV3.C("f7faff"), EstiloV3.C("e3ebf7")));
            DrawStyleBox(EstiloV3.Caixa(new Color(0, 0, 0, 0), EstiloV3.C("c6d6ee"), 1, 5), colorido);
            var ic = ItemDb.Icon(Item.ItemId);
            if (ic != null) { DrawTextureRect(ic, new Rect2(colorido.GetCenter() - new Vector2(12, 12), new Vector2(24, 24)), false); }
            string pr = "+" + Item.Refine;
            float lr = EstiloV3.F(900).GetStringSize(pr, HorizontalAlignment.Left, -1, 11).X + 14;
            var pili = new Rect2(Size.X - lr - 7, (Size.Y - 18) / 2, lr, 18);
            // The refine badge turns gold at +10 and above; its width is the text width plus 14
            // px.
            DrawStyleBox(EstiloV3.Caixa(Item.Refine >= 10 ? EstiloV3.C("e8ad2a") : EstiloV3.Azul, new Color(0, 0, 0, 0), 0, 9), pili);
            DrawString(EstiloV3.F(900), new Vector2(pili.Position.X, pili.End.Y - 4.5f), pr, HorizontalAlignment.Center, lr, 11, Colors.White);
            float x = colorido.End.X + 8;
            // The name and location text are clipped to end 6 px before the badge.
            float maxW = pili.Position.X - x - 6;
            DrawString(EstiloV3.F(900), new Vector2(x, Size.Y / 2 - 1), ItemDb.DisplayName(Item.ItemId), HorizontalAlignment.Left, maxW, 12, EstiloV3.Tinta);
            DrawString(EstiloV3.F(800), new Vector2(x, Size.Y / 2 + 13), Lang.T(Item.IsEquipped ? "equipado" : "na mochila"), HorizontalAlignment.Left, maxW, 10, Item.IsEquipped ? EstiloV3.Azul : EstiloV3.Apagado);
        }
    }
}
