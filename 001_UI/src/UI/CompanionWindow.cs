/*
 * Shows either the pet or the homunculus in a themed window, with one instance per tab kept in a
 * static two-slot registry so that a request for the other tab is handed to that tab's window.
 * Each instance subscribes to the Changed events of both Game.Pet and Game.Homun, and both events
 * lead to Refresh. Refresh places the fixed controls and rebuilds the footer buttons and skill
 * rows only when a signature string changes. _Draw repaints every status panel from the live game
 * values, and _Process requests a redraw each frame while the window is visible, which drives the
 * floating, pulsing and heart animations. Fixo must be set before the node enters the tree,
 * because _Ready reads it once to choose the tab and the registry slot.
 */
using System;
using System.Globalization;
using System.Linq;
using Godot;
using EvneVik.Core;
using EvneVik.Data;
using EvneVik.Game;
using EvneVik.Resources;

namespace EvneVik.UI;

/// <summary>
/// Janela do mascote ou do homunculo, no estilo das outras janelas do jogo. Cada instancia fica
/// presa a uma aba (ver <see cref="Fixo"/>); pedir a outra aba repassa o pedido para a janela dela.
/// O rodape traz os botoes de cuidado (alimentar, truque, voltar ao ovo, chamar para perto).
/// </summary>
public partial class CompanionWindow : ThemedWindow
{
    /// <summary>
    /// Layout constants in pixels: W is the width shared by both tabs, MarginX is the left inset
    /// used by the frame, the tab rectangles and the button row, and the two heights are picked by
    /// H.
    /// </summary>
    private const float W = 520f, MarginX = 10f, HMascote = 470f, HHomunculo = 620f;
    /// <summary>
    /// The tab this window currently draws. It starts from Fixo in _Ready, and Toggle changes it
    /// only when no other instance owns the requested tab.
    /// </summary>
    private int _tab;
    /// <summary>0 = Mascote, 1 = Homunculo: a aba desta instancia da janela.</summary>
    public int Fixo;
    /// <summary>
    /// Registry indexed by tab (0 pet, 1 homunculus). _Ready writes its instance into its slot, so
    /// the last window to become ready for a tab owns that slot.
    /// </summary>
    private static readonly CompanionWindow[] _instancias = new CompanionWindow[2];
    private HBoxContainer _buttons;
    private VBoxContainer _skills;
    private ScrollContainer _skillScroll;
    private AutoToggle _auto;
    private ContactoLapis _lapis;
    private Button _tirar;
    /// <summary>
    /// Mob sprite control, created only when the pet's job has no illustration texture.
    /// </summary>
    private Control _bicho;
    /// <summary>
    /// Starts at -1, so the first Refresh with an active pet whose job is not -1 sets up the
    /// portrait sprite.
    /// </summary>
    private int _bichoJob = -1;
    /// <summary>
    /// Last layout signature built in Refresh. Setting it to null forces the next Refresh to
    /// rebuild the buttons and skill rows.
    /// </summary>
    private string _sig;
    /// <summary>
    /// Seconds accumulated in _Process. These feed the sine waves of the floating portrait and the
    /// pulsing heart.
    /// </summary>
    private double _t;
    /// <summary>
    /// Feed-heart animation value. It is set to 1 on feeding and decays in _Draw at 1.2 per second,
    /// so the heart lasts about 0.83 s.
    /// </summary>
    private float _coracao;
    /// <summary>
    /// Labels indexed by NivelDe, which returns 0 to 4.
    /// </summary>
    private static readonly string[] Intim = ["Distante", "Timido", "Normal", "Cordial", "Leal"];

    /// <summary>
    /// Top of the content area. Every vertical position in the layout is an offset from this value.
    /// </summary>
    private float Topo => 42f;
    private float H => _tab == 0 ? HMascote : HHomunculo;

    /// <summary>Abre a janela da aba pedida se ela estiver fechada; nunca fecha uma janela ja
    /// aberta.</summary>
    public static void Abrir(int qual)
    {
        // The clamp keeps the index inside the two-slot registry. The slot is null until a window
        // for that tab has run _Ready.
        var janela = _instancias[Math.Clamp(qual, 0, 1)];
        // Acts only on a hidden window, so this never reaches Toggle's close branch.
        if (janela is not null && !janela.Visible) janela.Toggle(qual);
    }

    public override void _Ready()
    {
        V3 = true;
        base._Ready();
        // An out-of-range Fixo is clamped to 0 or 1 before it selects the tab and the registry
        // slot.
        _tab = Math.Clamp(Fixo, 0, 1);
        _instancias[_tab] = this;
        // Temporary size. Refresh replaces it with the height of the current tab.
        Size = new Vector2(W, HMascote);
        // The End alignment pushes the care buttons to the right of the footer. Refresh recreates
        // the children.
        _buttons = new HBoxContainer { Alignment = BoxContainer.AlignmentMode.End };
        _buttons.AddThemeConstantOverride("separation", 6);
        AddChild(_buttons);
        // Horizontal scrolling is off. The inner list has a fixed minimum width of W-34, so only
        // vertical scrolling is needed.
        _skillScroll = new ScrollContainer { HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled };
        AddChild(_skillScroll);
        _skills = new VBoxContainer { CustomMinimumSize = new Vector2(W - 34, 0) };
        _skills.AddThemeConstantOverride("separation", 4);
        _skillScroll.AddChild(_skills);
        _auto = new AutoToggle { Size = new Vector2(44, 24) };
        // The target is chosen from _tab at click time. A missing delegate makes the click a no-op
        // for the game, but the toggle has already flipped itself.
        _auto.Tocar = v =>
        {
            if (_tab == 0) Game.Pet.PedirAutoFeed?.Invoke(v);
            else Game.Homun.PedirAutoFeed?.Invoke(v);
        };
        AddChild(_auto);
        _lapis = new ContactoLapis { Size = new Vector2(24, 24) };
        _lapis.Pressed += Renomear;
        AddChild(_lapis);
        // Sends pet menu code 4. Refresh shows this button only on the pet tab, with an active pet
        // that has an accessory.
        _tirar = EstiloV3.BotaoV3(Lang.T("Tirar"), () => Game.Pet.Menu?.Invoke(4), false);
        _tirar.Size = new Vector2(70, 26);
        AddChild(_tirar);
        // Both subscriptions are removed in _ExitTree, so a node that has left the tree stops
        // receiving change notifications.
        Game.Pet.Changed += Refresh;
        Game.Homun.Changed += Refresh;
        // First pass that lays out the controls and builds the buttons for the starting tab.
        Refresh();
    }

    public override void _ExitTree()
    {
        Game.Pet.Changed -= Refresh;
        Game.Homun.Changed -= Refresh;
    }

    public void Toggle(int tab)
    {
        // When another registered instance owns the requested tab, that instance handles the
        // request and this one returns untouched. A window switches its own _tab only when it is
        // the sole owner or the request is for its own tab.
        if (tab != _tab && _instancias[Math.Clamp(tab, 0, 1)] is { } outra && !ReferenceEquals(outra, this))
        {
            outra.Toggle(tab);
            return;
        }
        // Asking again for the tab that is already visible closes the window.
        if (Visible && _tab == tab) { Close(); return; }
        _tab = tab;
        // Forces Refresh to rebuild the buttons and skill rows even if the signature text would
        // come out the same.
        _sig = null;
        // Only for the pet tab with an active pet, pet menu code 0 is sent before the layout is
        // refreshed.
        if (tab == 0 && Game.Pet.Active) Game.Pet.Menu?.Invoke(0);
        Refresh();
        // Each tab opens at its own spot. The pet window spans x 40 to 560 (width 520) and the
        // homunculus window starts at 580, so the two don't overlap.
        if (!Visible) Open(new Vector2(_tab == 0 ? 40 : 580, 120));
    }

    public override void _Process(double delta)
    {
        // _t advances even while hidden. Redraws, and with them the heart decay in _Draw, happen
        // only while the window is visible.
        _t += delta;
        if (Visible) QueueRedraw();
    }

    /// <summary>
    /// Tab i sits at x MarginX + 132·i with a width of 128, leaving a 4 px gap. For example, i = 1
    /// gives x 142.
    /// </summary>
    private Rect2 TabRect(int i) => new(MarginX + i * 132, 36, 128, 28);

    private void Renomear()
    {
        // The current name is the prompt's default text. Refresh hides the pencil once Renamed is
        // true.
        if (_tab == 0)
            TextPrompt.Ask(Lang.T("Renomear mascote"), Lang.T("Novo nome (so uma vez)"), Game.Pet.Name, n => Game.Pet.Rename?.Invoke(n));
        else
            TextPrompt.Ask(Lang.T("Renomear homunculo"), Lang.T("Novo nome (so uma vez)"), Game.Homun.Name, n => Game.Homun.Rename?.Invoke(n));
    }

    public void Refresh()
    {
        // Guard for calls made before _Ready has created the controls.
        if (_buttons is null) return;
        Title = _tab == 0 ? Lang.T("Mascote") : Lang.T("Homunculo");
        Hint = _tab == 0 ? "Alt+J" : "Alt+R";
        // A janela tem dois tamanhos: o do mascote e o do homunculo, mais alto por causa da
        // lista de habilidades.
        Size = new Vector2(W, H);
        bool ativo = _tab == 0 ? Game.Pet.Active : Game.Homun.Active;
        // The button row sits 41 px above the bottom, inside the 45 px footer strip that _Draw
        // paints from H-50.
        _buttons.Position = new Vector2(MarginX, H - 41);
        _buttons.Size = new Vector2(W - 20, 30);
        _auto.Visible = ativo;
        // Places the switch at x 452 and y Topo+236, which is 20 px into the auto-feed box drawn
        // at Topo+216. Its right edge at 496 stays inside the box's right edge at W-16 = 504.
        _auto.Position = new Vector2(W - 68, Topo + 160 + 56 + 20);
        // Syncs the switch with the game's actual state. If a click flipped it but the game value
        // did not change, this reverts it on the next refresh.
        _auto.Definir(_tab == 0 ? Game.Pet.AutoFeed : Game.Homun.AutoFeed);
        _lapis.Visible = ativo && !(_tab == 0 ? Game.Pet.Renamed : Game.Homun.Renamed);
        string nome = _tab == 0 ? Game.Pet.Name : Game.Homun.Name;
        var f = EstiloV3.F();
        float wNome = f.GetStringSize(nome, HorizontalAlignment.Left, -1, 18).X;
        // The pencil follows the name drawn at x 142 in size 18. For example, a name 60 px wide
        // puts the pencil at x 210.
        _lapis.Position = new Vector2(142 + wNome + 8, Topo + 6);
        _tirar.Visible = _tab == 0 && Game.Pet.Active && Game.Pet.Accessory != 0;
        // x 426 plus the 70 px width ends at 496, and y Topo+295 falls inside the accessory box,
        // which runs from Topo+276 to Topo+326.
        _tirar.Position = new Vector2(426, Topo + 160 + 56 + 66 + 13);
        // The sprite is rebuilt only when the active pet's job differs from the one last set up.
        if (_tab == 0 && Game.Pet.Active && Game.Pet.Job != _bichoJob)
        {
            // Trocar de bicho redesenha o sprite; sem ilustracao propria cai no sprite do mob.
            _bichoJob = Game.Pet.Job;
            _bicho?.QueueFree();
            _bicho = null;
            // The illustration takes precedence. The mob sprite is created only when no
            // illustration texture exists and the job has a sprite name.
            if (Ilustracao() is null)
            {
                string sp = ClientData.JobSpriteName(Game.Pet.Job);
                if (!string.IsNullOrEmpty(sp))
                    _bicho = EstiloV3.Bicho(this, sp, new Rect2(20, Topo + 20, 100, 110), _ => { });
            }
        }
        // Hidden on the homunculus tab or when no pet is active, so the sprite never shows over
        // the homunculus panels.
        if (_bicho is not null) _bicho.Visible = _tab == 0 && Game.Pet.Active;
        // The signature covers only what changes which buttons and skill rows exist or how they
        // look, such as the skill levels and upgrade flags. HP, hunger and the other numbers are
        // painted fresh in _Draw. Example: "1|True|True|False|2|3|0|1u,5,0".
        string sig = $"{_tab}|{Game.Pet.Active}|{Game.Homun.Active}|{Game.Homun.Vaporized}|{Game.Homun.SkillPoints}|{Game.Homun.Skills.Count}|{Game.Pet.Accessory}|" +
                     string.Join(",", Game.Homun.Skills.ConvertAll(s => s.Level + (s.Upgradable ? "u" : "")));
        if (sig != _sig)
        {
            _sig = sig;
            // QueueFree defers deletion to the end of the frame. The rebuild below adds new
            // children alongside the ones being removed.
            foreach (var child in _buttons.GetChildren()) child.QueueFree();
            foreach (var child in _skills.GetChildren()) child.QueueFree();
            _skillScroll.Visible = _tab == 1 && Game.Homun.Active;
            // Top of the list is Topo+402 = 444. On the homunculus tab (H 620) the height is 620 -
            // 50 - 444 - 6 = 120 px.
            _skillScroll.Position = new Vector2(MarginX + 4, Topo + 160 + 56 + 66 + 96 + 24);
            _skillScroll.Size = new Vector2(W - 28, H - 50 - _skillScroll.Position.Y - 6);
            if (_tab == 0 && Game.Pet.Active)
            {
                // Menu code 3 is sent only after the player confirms with yes.
                _buttons.AddChild(EstiloV3.BotaoV3(Lang.T("Voltar ao ovo"), () => ConfirmDialog.Ask(Lang.T("Voltar ao ovo"), Lang.F("Guardar {0} de volta no ovo?", Game.Pet.Name), Lang.T("Sim"), Lang.T("Nao"), yes => { if (yes) Game.Pet.Menu?.Invoke(3); }), false));
                _buttons.AddChild(EstiloV3.BotaoV3(Lang.T("Truque"), () => Game.Pet.Menu?.Invoke(2), false));
                // The heart animation starts on the click itself, whatever the game does with the
                // request.
                _buttons.AddChild(EstiloV3.BotaoV3(Lang.T("Alimentar"), () => { Game.Pet.Menu?.Invoke(1); _coracao = 1f; }, true));
            }
            else if (_tab == 1 && Game.Homun.Active)
            {
                _buttons.AddChild(EstiloV3.BotaoV3(Lang.T("Chamar para perto"), () => Game.Homun.Follow?.Invoke(true), false));
                _buttons.AddChild(EstiloV3.BotaoV3(Lang.T("Alimentar"), () => { Game.Homun.Menu?.Invoke(1); _coracao = 1f; }, true));
                foreach (var skill in Game.Homun.Skills)
                {
                    // Each row holds the same HomunSkill object as the list. The row reads Level,
                    // Upgradable and SP from it when it draws.
                    var row = new SkillRow { Skill = skill, CustomMinimumSize = new Vector2(W - 42, 40) };
                    _skills.AddChild(row);
                }
            }
            foreach (var child in _buttons.GetChildren())
                if (child is Button bt) bt.CustomMinimumSize = new Vector2(Mathf.Max(90, bt.GetCombinedMinimumSize().X), 30);
        }
        // Redraws even when the signature has not changed, so the numeric panels reflect the
        // latest values.
        QueueRedraw();
    }

    /// <summary>A ilustracao (pet_X.bmp) do bicho; null se nao ha ilustracao dessa classe e o
    /// chamador usa o sprite do mob.</summary>
    private Texture2D Ilustracao()
    {
        // Returns null when the job has no sprite name. Otherwise it returns whatever the cache
        // gives for the lower-cased path, for example pet_abc.bmp for sprite "ABC".
        string sp = ClientData.JobSpriteName(Game.Pet.Job);
        if (string.IsNullOrEmpty(sp)) return null;
        return ResourceCache.GetTexture($@"data\texture\userinterface\illust\pet_{sp.ToLowerInvariant()}.bmp");
    }

    private static string MobName(int id)
    {
        string sp = ClientData.JobSpriteName(id);
        // Falls back to JobNames when there is no sprite name. Otherwise "BIG_FOOT" becomes "big
        // foot" and then "Big Foot".
        if (string.IsNullOrEmpty(sp)) return JobNames.Get(id);
        sp = sp.Replace('_', ' ').ToLowerInvariant();
        return CultureInfo.InvariantCulture.TextInfo.ToTitleCase(sp);
    }

    /// <summary>
    /// Hunger bands: up to 10, 11–25, 26–75, 76–90, and above 90. For example, 30 gives
    /// "Satisfeito".
    /// </summary>
    private static string Fome(int f) => Lang.T(f <= 10 ? "Faminto" : f <= 25 ? "Com fome" : f <= 75 ? "Satisfeito" : f <= 90 ? "Cheio" : "Empanturrado");
    /// <summary>
    /// Intimacy bands: up to 100 → 0, 101–250 → 1, 251–750 → 2, 751–910 → 3, above 910 → 4. For
    /// example, 800 gives 3, "Cordial".
    /// </summary>
    private static int NivelDe(int i) => i <= 100 ? 0 : i <= 250 ? 1 : i <= 750 ? 2 : i <= 910 ? 3 : 4;

    public override void _Draw()
    {
        base._Draw();
        // The frame runs from Topo-6 down to H-56, leaving 6 px above the footer strip.
        var quadro = new Rect2(MarginX, Topo - 6, W - 20, H - Topo - 50);
        EstiloV3.Quadro(this, quadro);
        // Faixa do rodape, atras dos botoes:
        var baixo = new Rect2(5, H - 50, W - 10, 45);
        DrawRect(baixo, EstiloV3.C("f5eddc"));
        DrawRect(new Rect2(baixo.Position, new Vector2(baixo.Size.X, 1)), EstiloV3.Linha);

        // Decays by frame time at 1.2 per second and floors at 0, so Retrato stops drawing the
        // heart once the value reaches zero.
        if (_coracao > 0) _coracao = Mathf.Max(0, _coracao - (float)GetProcessDeltaTime() * 1.2f);

        if (_tab == 0)
        {
            if (!Game.Pet.Active)
            {
                Vazio(Lang.T("Nenhum mascote ativo."), Lang.T("Use um ovo de mascote (Incubadora) para chocar."));
                // With no active companion, the placeholder text is the only content below the
                // frame and footer.
                return;
            }
            DrawString(EstiloV3.F(700), new Vector2(12, baixo.GetCenter().Y + 4),
                Lang.T("Alimente com fome: ganha intimidade"), HorizontalAlignment.Left, 220,
                10, EstiloV3.Apagado);
            Retrato();

            var tex = Ilustracao();
            if (tex is not null)
            {
                // Vertical bob of ±4 px at 2.4 rad/s, about a 2.6 s period. The homunculus icon
                // below uses the same motion.
                float flutua = Mathf.Sin((float)_t * 2.4f) * 4;
                var sz = tex.GetSize();
                // Only scales down, never up, to fit 108×138. For example, 216×100 gives factor
                // min(0.5, 1.38) = 0.5, so 108×50.
                sz *= Mathf.Min(1f, Mathf.Min(108f / sz.X, 138f / sz.Y));
                // Centres the scaled image inside the 120×150 portrait box that starts at x 16.
                DrawTextureRect(tex, new Rect2(new Vector2(16 + (120 - sz.X) / 2f, Topo + 2 + (150 - sz.Y) / 2f + flutua), sz), false);
            }
            // The heart size pulses between 6 and 6.9 (6 × 1.15).
            Coracaozinho(new Vector2(122, Topo + 16), 6 * (1 + 0.15f * Mathf.Abs(Mathf.Sin((float)_t * 3))), EstiloV3.C("e0477a"));
            Cabecalho(Game.Pet.Name, Lang.F("Nivel {0}  ·  {1}", Game.Pet.Level, MobName(Game.Pet.Job)));
            float chipX = 142f;
            Chip(new Vector2(chipX, Topo + 52), Fome(Game.Pet.Hunger), EstiloV3.Azul);
            // Placed at a fixed 100 px right of the hunger chip, however wide that chip is.
            Chip(new Vector2(chipX + 100, Topo + 52), Lang.T(Intim[NivelDe(Game.Pet.Intimacy)]), EstiloV3.C("e0477a"));
            // Spans from x 142 to W-24 = 496, a width of 354.
            BarraFome(new Rect2(chipX, Topo + 82, W - 24 - chipX, 54), Game.Pet.Hunger);
            Intimidade(new Rect2(16, Topo + 160, W - 32, 50), Game.Pet.Intimacy, true);
            AutoFeed(new Rect2(16, Topo + 216, W - 32, 52), Game.Pet.AutoFeed);

            // Acessorio equipado no mascote:
            var acc = new Rect2(16, Topo + 276, W - 32, 50);
            DrawStyleBox(EstiloV3.Caixa(EstiloV3.Papel, EstiloV3.Linha, 1, 7), acc);
            var icAc = new Rect2(acc.Position.X + 8, acc.Position.Y + 9, 32, 32);
            DrawStyleBox(EstiloV3.Caixa(EstiloV3.C("ffffff"), EstiloV3.C("ffffff"), 1, 6), icAc);
            if (Game.Pet.Accessory != 0)
            {
                var tx = ItemDb.Icon(Game.Pet.Accessory, true);
                if (tx is not null) DrawTextureRect(tx, icAc.Grow(-4), false);
            }
            DrawString(EstiloV3.F(), new Vector2(icAc.End.X + 9, acc.GetCenter().Y - 1),
                Game.Pet.Accessory != 0 ? ItemDb.DisplayName(Game.Pet.Accessory, true) : Lang.T("Sem acessorio"),
                HorizontalAlignment.Left, acc.Size.X - 140, 12, EstiloV3.Tinta);
            DrawString(EstiloV3.F(800), new Vector2(icAc.End.X + 9, acc.GetCenter().Y + 13), Lang.T("Acessorio do mascote"), HorizontalAlignment.Left, -1, 10, EstiloV3.Apagado);
        }
        else
        {
            if (!Game.Homun.Active)
            {
                // Vaporized selects the resting message instead of the no-homunculus one.
                Vazio(Lang.T(Game.Homun.Vaporized ? "O homunculo esta descansando." : "Nenhum homunculo ativo."),
                      Lang.T("Use a habilidade Chamar Homunculo (alquimista)."));
                return;
            }
            DrawString(EstiloV3.F(700), new Vector2(12, baixo.GetCenter().Y + 4),
                Lang.T("Botao direito na habilidade: usar"), HorizontalAlignment.Left, 200,
                10, EstiloV3.Apagado);
            Retrato();
            // Icone da habilidade de chamar o homunculo, flutuando no retrato:
            var icone = SkillDb.Icon(243);
            if (icone is not null)
            {
                float flutua = Mathf.Sin((float)_t * 2.4f) * 4;
                DrawTextureRect(icone, new Rect2(new Vector2(40, Topo + 2 + 39 + flutua), new Vector2(72, 72)), false);
            }
            Cabecalho(Game.Homun.Name, Lang.F("Nivel {0}", Game.Homun.Level));
            float xx = 142f, wB = W - 24 - xx;
            // A zero MaxHp gives an empty bar instead of dividing by zero. SP uses the same rule.
            BarraValor(new Rect2(xx, Topo + 54, wB, 16), "HP", Game.Homun.MaxHp > 0 ? Game.Homun.Hp / (float)Game.Homun.MaxHp : 0,
                $"{Game.Homun.Hp:N0} / {Game.Homun.MaxHp:N0}", new Color("ff8f7a"), new Color("e0473f"));
            BarraValor(new Rect2(xx, Topo + 76, wB, 16), "SP", Game.Homun.MaxSp > 0 ? Game.Homun.Sp / (float)Game.Homun.MaxSp : 0,
                $"{Game.Homun.Sp:N0} / {Game.Homun.MaxSp:N0}", new Color("7fb0ff"), new Color("3f6cc4"));
            // A zero ExpNext counts as full and is labelled MAX. Otherwise, for example, Exp 250
            // of 1000 shows "25.0%".
            float pct = Game.Homun.ExpNext > 0 ? Game.Homun.Exp / (float)Game.Homun.ExpNext : 1f;
            BarraValor(new Rect2(xx, Topo + 98, wB, 16), "EXP", pct, Game.Homun.ExpNext > 0 ? $"{pct * 100:0.0}%" : "MAX",
                new Color("7fa6ee"), new Color("3f6cc4"));
            // Fome e intimidade lado a lado:
            float meia = 240f;
            // Two 240 px halves with an 8 px gap fill x 16 to 256 and 264 to 504 (W-16).
            BarraFome(new Rect2(16, Topo + 160, meia, 50), Game.Homun.Hunger);
            Intimidade(new Rect2(16 + meia + 8, Topo + 160, meia, 50), Game.Homun.Intimacy, false);
            AutoFeed(new Rect2(16, Topo + 216, W - 32, 52), Game.Homun.AutoFeed);

            // Stats em grade 4x2, cada um numa caixinha propria.
            string[] statN = ["ATQ", "ATQM", "Precisao", "Critico", "DEF", "DEFM", "Esquiva", "Vel. ataque"];
            // The last entry transforms Aspd as (2000 - Aspd) / 10 with integer division. For
            // example, 1500 gives 50, and 0 or negative shows 0.
            int[] statV =
            [
                Game.Homun.Atk, Game.Homun.Matk, Game.Homun.Hit, Game.Homun.Crit,
                Game.Homun.Def, Game.Homun.Mdef, Game.Homun.Flee,
                Game.Homun.Aspd > 0 ? (2000 - Game.Homun.Aspd) / 10 : 0,
            ];
            // (520 - 32 - 15) / 4 = 118.25 px per cell.
            const float wCela = (W - 32 - 5 * 3) / 4f;  // 4 por linha, com 5px de respiro entre
            for (int i = 0; i < 8; i++)
            {
                int col = i % 4, lin = i / 4;
                // Cells step 123.25 px across and 44 px down. For example, i = 5 is column 1, row
                // 1, at x 139.25 and y Topo+320.
                var cela = new Rect2(16 + col * (wCela + 5), Topo + 276 + lin * 44, wCela, 39);
                DrawStyleBox(EstiloV3.Caixa(EstiloV3.Papel, EstiloV3.Linha, 1, 6), cela);
                DrawString(EstiloV3.F(), new Vector2(cela.Position.X + 8, cela.Position.Y + 14),
                    Lang.T(statN[i]), HorizontalAlignment.Left, wCela - 10, 9, EstiloV3.Apagado);
                DrawString(EstiloV3.F(), new Vector2(cela.Position.X + 8, cela.Position.Y + 31),
                    statV[i].ToString(), HorizontalAlignment.Left, wCela - 10, 13, EstiloV3.Marinho);
            }
            // Topo+394, 8 px above the skill list, which starts at Topo+402.
            float dots = Topo + 160 + 56 + 66 + 96 + 16;
            DrawString(EstiloV3.F(), new Vector2(18, dots), Lang.T("HABILIDADES"), HorizontalAlignment.Left, -1, 10, EstiloV3.Azul);
            string sp = Lang.F("{0} ponto(s)", Game.Homun.SkillPoints);
            float spW = EstiloV3.F().GetStringSize(sp, HorizontalAlignment.Left, -1, 10).X + 14;
            // The points tag is as wide as its text plus 14 and right-aligned to W-20.
            var tagSp = new Rect2(W - 20 - spW, dots - 12, spW, 16);
            DrawStyleBox(EstiloV3.Caixa(EstiloV3.C("f0f6ff"), new Color(0, 0, 0, 0), 0, 8), tagSp);
            DrawString(EstiloV3.F(), new Vector2(tagSp.Position.X, tagSp.End.Y - 4), sp, HorizontalAlignment.Center, spW, 10, EstiloV3.Azul);
        }
    }

    private void Vazio(string titulo, string sub)
    {
        // Centred across the whole window width, with the hint 24 px lower.
        DrawString(EstiloV3.F(), new Vector2(0, Topo + 120), titulo, HorizontalAlignment.Center, W, 15, EstiloV3.Marinho);
        DrawString(EstiloV3.F(700), new Vector2(0, Topo + 120 + 24), sub, HorizontalAlignment.Center, W, 12, EstiloV3.Apagado);
    }

    /// <summary>O quadro do retrato, com o coracaozinho subindo depois de alimentar.</summary>
    private void Retrato()
    {
        var quadro = new Rect2(16, Topo + 2, 120, 150);
        var c = EstiloV3.Cantos(quadro, 10);
        DrawPolygon(c, EstiloV3.Degrade(c, quadro, EstiloV3.C("ffffff"), EstiloV3.C("e3edfb")));
        DrawStyleBox(EstiloV3.Caixa(new Color(0, 0, 0, 0), EstiloV3.C("cfdef2"), 1, 10), quadro);
        if (_coracao > 0)
        {
            // k runs from 0 to 1 as the heart fades, so it rises up to 40 px above the portrait
            // centre while its alpha falls with _coracao.
            float k = 1 - _coracao;
            Coracaozinho(quadro.GetCenter() + new Vector2(0, -k * 40), 10, new Color(EstiloV3.C("e0477a"), _coracao));
        }
    }

    private void Cabecalho(string nome, string sub)
    {
        float x = 142f;
        // The name is clipped to W-x-50 = 328 px.
        DrawString(EstiloV3.F(), new Vector2(x, Topo + 24), nome, HorizontalAlignment.Left, W - x - 50, 18, EstiloV3.Marinho);
        DrawString(EstiloV3.F(800), new Vector2(x, Topo + 44), sub, HorizontalAlignment.Left, W - x - 20, 11, EstiloV3.Apagado);
    }

    private void Chip(Vector2 pos, string t, Color cor)
    {
        // The chip is as wide as its text plus 16 and 18 px tall. The text is centred in it.
        float w = EstiloV3.F().GetStringSize(t, HorizontalAlignment.Left, -1, 10).X + 16;
        var r = new Rect2(pos, new Vector2(w, 18));
        DrawStyleBox(EstiloV3.Caixa(EstiloV3.Papel, EstiloV3.Linha, 1, 9), r);
        DrawString(EstiloV3.F(), new Vector2(r.Position.X, r.End.Y - 5), t, HorizontalAlignment.Center, w, 10, cor);
    }

    /// <summary>O coracaozinho no estilo do jogo: dois circulos e um triangulo embaixo.</summary>
    private void Coracaozinho(Vector2 c, float s, Color cor)
    {
        // Two circles of radius 0.55·s form the lobes, offset ±0.5·s sideways and 0.2·s up. The
        // triangle below spans ±1.03·s and points 1.05·s down.
        DrawCircle(c + new Vector2(-s * 0.5f, -s * 0.2f), s * 0.55f, cor);
        DrawCircle(c + new Vector2(s * 0.5f, -s * 0.2f), s * 0.55f, cor);
        DrawColoredPolygon([c + new Vector2(-s * 1.03f, 0), c + new Vector2(s * 1.03f, 0), c + new Vector2(0, s * 1.05f)], cor);
    }

    /// <summary>Auto-alimentar: caixa com o icone da comida e o estado ligado/desligado.</summary>
    private void AutoFeed(Rect2 r, bool on)
    {
        DrawStyleBox(EstiloV3.Caixa(EstiloV3.C("eef6ff"), EstiloV3.C("cfdef2"), 1, 7), r);
        var ic = new Rect2(r.Position.X + 8, r.Position.Y + 9, 34, 34);
        DrawStyleBox(EstiloV3.Caixa(EstiloV3.Papel, EstiloV3.C("c6d6ee"), 1, 6), ic);
        // Fixed item ids choose the food icon for each tab.
        var tx = ItemDb.Icon(_tab == 0 ? 537 : 6098, true);
        if (tx is not null) DrawTextureRect(tx, ic.Grow(-5), false);
        DrawString(EstiloV3.F(), new Vector2(ic.End.X + 10, r.GetCenter().Y - 1), Lang.T("Alimentar sozinho"),
            HorizontalAlignment.Left, -1, 13, EstiloV3.Marinho);
        DrawString(EstiloV3.F(800), new Vector2(ic.End.X + 10, r.GetCenter().Y + 14),
            Lang.T(on ? "Ligado: come sozinho quando a fome cai (precisa da comida na mochila)"
                      : "Desligado"), HorizontalAlignment.Left, r.Size.X - 120, 10,
            on ? EstiloV3.Verde : EstiloV3.Apagado);
    }

    private void BarraValor(Rect2 r, string b, float pct, string txt, Color c, Color c2)
    {
        DrawString(EstiloV3.F(), new Vector2(r.Position.X, r.End.Y - 3), b, HorizontalAlignment.Left, -1, 10, EstiloV3.Apagado);
        // The track starts 32 px in, leaving room for the HP, SP or EXP label.
        var track = new Rect2(r.Position.X + 32, r.Position.Y, r.Size.X - 32, r.Size.Y);
        DrawStyleBox(EstiloV3.Caixa(EstiloV3.C("e3ebf7"), new Color(0, 0, 0, 0), 0, 8), track);
        pct = Mathf.Clamp(pct, 0, 1);
        if (pct > 0.01f)
        {
            // Values under 1% draw no fill. Smaller fills are widened to 16 px so the radius-8
            // corners fit. For example, 2% of a 322 px track is 6.44 px, drawn as 16.
            var fill = new Rect2(track.Position, new Vector2(Mathf.Max(16, track.Size.X * pct), track.Size.Y));
            var pts = EstiloV3.Cantos(fill, 8);
            // Each corner point gets a colour lerped from c to c2 by its x position, producing a
            // horizontal gradient.
            DrawPolygon(pts, System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Select(pts, p => c.Lerp(c2, (p.X - fill.Position.X) / Mathf.Max(1, fill.Size.X)))));
        }
        DrawString(EstiloV3.F(), new Vector2(track.Position.X, track.End.Y - 4), txt, HorizontalAlignment.Center, track.Size.X, 9, Colors.White);
    }

    /// <summary>Barra de fome (0-100) com o rotulo do estado e um trilho em degrade laranja.</summary>
    private void BarraFome(Rect2 r, int fome)
    {
        DrawStyleBox(EstiloV3.Caixa(EstiloV3.Papel, EstiloV3.Linha, 1, 7), r);
        DrawString(EstiloV3.F(), new Vector2(r.Position.X + 9, r.Position.Y + 17), Lang.T("FOME"), HorizontalAlignment.Left, -1, 10, EstiloV3.Apagado);
        DrawString(EstiloV3.F(), new Vector2(r.Position.X, r.Position.Y + 17), $"{Fome(fome)}  ·  {fome}%", HorizontalAlignment.Right, r.Size.X - 9, 11, EstiloV3.Marinho);
        var trilho = new Rect2(r.Position.X + 9, r.End.Y - 19, r.Size.X - 18, 10);
        DrawStyleBox(EstiloV3.Caixa(EstiloV3.C("e3ebf7"), new Color(0, 0, 0, 0), 0, 5), trilho);
        // Hunger is read as a percentage clamped to 0–1. The fill has a 10 px minimum, matching
        // the radius-5 corners.
        float k = Mathf.Clamp(fome / 100f, 0, 1);
        if (k > 0.01f)
        {
            var fill = new Rect2(trilho.Position, new Vector2(Mathf.Max(10, trilho.Size.X * k), trilho.Size.Y));
            var pts = EstiloV3.Cantos(fill, 5);
            DrawPolygon(pts, pts.Select(p => new Color("ffcf6b").Lerp(new Color("e88a26"), (p.X - fill.Position.X) / Mathf.Max(1, fill.Size.X))).ToArray());
        }
    }

    /// <summary>Intimidade: cinco coracoes, um por nivel; no mascote cada um leva o nome do
    /// nivel embaixo e o valor aparece como "x / 1000".</summary>
    private void Intimidade(Rect2 r, int valor, bool comNomes)
    {
        DrawStyleBox(EstiloV3.Caixa(EstiloV3.Papel, EstiloV3.Linha, 1, 7), r);
        int nivel = NivelDe(valor);
        DrawString(EstiloV3.F(), new Vector2(r.Position.X + 9, r.Position.Y + 17), Lang.T("INTIMIDADE"), HorizontalAlignment.Left, -1, 10, EstiloV3.Apagado);
        DrawString(EstiloV3.F(), new Vector2(r.Position.X, r.Position.Y + 17), comNomes ? $"{valor} / 1000" : Lang.T(Intim[nivel]), HorizontalAlignment.Right, r.Size.X - 9, 11, EstiloV3.Marinho);
        // On the pet tab the hearts take five equal columns. On the homunculus tab they sit 20 px
        // apart.
        float caixa = comNomes ? (r.Size.X - 18) / 5f : 20;
        for (int i = 0; i < 5; i++)
        {
            // For the pet (width 488), each column is 94 px, so heart 0 is centred at x 72. For
            // the homunculus half, the hearts start at r.X + 19.
            float bx = r.Position.X + 9 + (comNomes ? caixa * i + caixa / 2f : 10 + i * 20);
            // Hearts up to and including the level are filled, so even level 0 shows one filled
            // heart.
            Coracaozinho(new Vector2(bx, r.End.Y - 20 + (comNomes ? -2 : 0)), 7, i <= nivel ? EstiloV3.C("e0477a") : EstiloV3.C("c7d6ec"));
            if (comNomes)
                DrawString(EstiloV3.F(800), new Vector2(bx - caixa / 2f, r.End.Y - 4), Lang.T(Intim[i]), HorizontalAlignment.Center, caixa, 9, i == nivel ? EstiloV3.C("e0477a") : EstiloV3.Apagado);
        }
    }

    /// <summary>Chave liga/desliga animada do auto-alimentar.</summary>
    private sealed partial class AutoToggle : Control
    {
        public bool Ligado;
        public Action<bool> Tocar;
        /// <summary>
        /// Knob position from 0 (off) to 1 (on). The tween animates it, and Definir sets it
        /// directly.
        /// </summary>
        private float _pos;

        public AutoToggle()
        {
            MouseFilter = MouseFilterEnum.Stop;
            MouseDefaultCursorShape = CursorShape.PointingHand;
        }

        public void Definir(bool v)
        {
            // Skips when the state already matches, so repeated refreshes don't cut short a
            // running animation.
            if (v == Ligado) return;
            Ligado = v;
            _pos = v ? 1 : 0;
            QueueRedraw();
        }

        public override void _GuiInput(InputEvent e)
        {
            // Reacts only to a left-button press.
            if (e is not InputEventMouseButton { Pressed: true, ButtonIndex: MouseButton.Left }) return;
            Ligado = !Ligado;
            // Animates from the current knob position, so a quick second click reverses smoothly
            // from mid-way.
            CreateTween().TweenMethod(Callable.From<float>(p => { _pos = p; QueueRedraw(); }), _pos, Ligado ? 1f : 0f, 0.2f);
            // The new state is reported after the local flip. Refresh later confirms or reverts it
            // through Definir.
            Tocar?.Invoke(Ligado);
            AcceptEvent();
        }

        public override void _Draw()
        {
            // Colour blends from grey to green with _pos. A corner radius of half the height makes
            // the pill shape.
            DrawStyleBox(EstiloV3.Caixa(EstiloV3.C("c7d6ec").Lerp(EstiloV3.Verde, _pos), new Color(0, 0, 0, 0), 0, (int)(Size.Y / 2)), new Rect2(Vector2.Zero, Size));
            float d = Size.Y - 6;
            // With the 44×24 size, d = 18, and the knob centre moves from x 12 to x 32.
            var c = new Vector2(3 + d / 2 + (Size.X - 6 - d) * _pos, Size.Y / 2);
            DrawCircle(c + new Vector2(0, 1), d / 2, new Color(0, 0, 0, 0.2f));
            DrawCircle(c, d / 2, Colors.White);
        }
    }

    /// <summary>Botaozinho de lapis para renomear (so uma vez).</summary>
    private sealed partial class ContactoLapis : Button
    {
        private bool _sobre;

        public ContactoLapis()
        {
            Flat = true;
            MouseDefaultCursorShape = CursorShape.PointingHand;
            TooltipText = Lang.T("Renomear (so uma vez)");
            // Empty styleboxes in every state leave only the custom pencil drawing.
            foreach (string s in new[] { "normal", "hover", "pressed", "focus", "hover_pressed" })
                AddThemeStyleboxOverride(s, new StyleBoxEmpty());
            MouseEntered += () => { _sobre = true; QueueRedraw(); };
            MouseExited += () => { _sobre = false; QueueRedraw(); };
        }

        public override void _Draw()
        {
            var r = new Rect2(Vector2.Zero, Size);
            DrawStyleBox(EstiloV3.Caixa(_sobre ? EstiloV3.Azul : EstiloV3.Papel, _sobre ? EstiloV3.C("2f5fb8") : EstiloV3.C("c6d6ee"), 1, 6), r);
            Color cor = _sobre ? Colors.White : EstiloV3.Azul;
            Vector2 c = Size / 2;
            // A 3 px diagonal stroke forms the body, and the small triangle at its lower-left end
            // forms the tip.
            DrawLine(c + new Vector2(-5, 5), c + new Vector2(4, -4), cor, 3, true);
            DrawColoredPolygon([c + new Vector2(-6.5f, 6.5f), c + new Vector2(-6, 3), c + new Vector2(-3, 6)], cor);
        }
    }

    /// <summary>Linha de uma habilidade do homunculo: "+" sobe de nivel, botao direito ou
    /// duplo clique usa.</summary>
    private sealed partial class SkillRow : Control
    {
        public HomunSkill Skill;
        private bool _sobreMais;

        public SkillRow()
        {
            // Pass lets events this row does not accept, such as the mouse wheel, continue up to
            // the scroll container.
            MouseFilter = MouseFilterEnum.Pass;
            // Godot shows a tooltip only when the tooltip text is not empty. The single space
            // makes it call _MakeCustomTooltip.
            TooltipText = " ";
        }

        /// <summary>
        /// A 24 px square, 8 px from the right edge and vertically centred.
        /// </summary>
        private Rect2 Mais => new(Size.X - 32, (Size.Y - 24) / 2, 24, 24);
        /// <summary>
        /// Raising a level requires the skill to be upgradable and at least one free point.
        /// </summary>
        private bool PodeSubir => Skill.Upgradable && Game.Homun.SkillPoints > 0;

        public override void _GuiInput(InputEvent e)
        {
            // Hover state and cursor are updated only when the pointer crosses the plus box edge.
            if (e is InputEventMouseMotion m && Mais.HasPoint(m.Position) != _sobreMais)
            {
                _sobreMais = !_sobreMais;
                MouseDefaultCursorShape = _sobreMais && PodeSubir ? CursorShape.PointingHand : CursorShape.Arrow;
                QueueRedraw();
            }
            if (e is not InputEventMouseButton { Pressed: true } b || (b.ButtonIndex != MouseButton.Left && b.ButtonIndex != MouseButton.Right)) return;
            // A left click on an active plus raises the level. Otherwise, a right click or a
            // double-click uses the skill with the homunculus Gid as target, but only if the level
            // is above 0.
            if (b.ButtonIndex == MouseButton.Left && Mais.HasPoint(b.Position) && PodeSubir)
                Game.Homun.SkillUp?.Invoke(Skill.Id);
            else if ((b.ButtonIndex == MouseButton.Right || b.DoubleClick) && Skill.Level > 0)
                Game.Homun.UseSkillOn?.Invoke(Game.Homun.Gid, Skill.Id, Skill.Level);
            // Every left or right press reaching here is consumed, including a left click on an
            // inactive plus.
            AcceptEvent();
        }

        public override Control _MakeCustomTooltip(string forText)
        {
            return new Label
            {
                Text = SkillDb.Name(Skill.Id, Enc.ToDisplay(Skill.Name)) + "\n" + Lang.F("{0} SP  ·  alcance {1}", Skill.Sp, Skill.Range),
            };
        }

        public override void _Draw()
        {
            DrawStyleBox(EstiloV3.Caixa(EstiloV3.Papel, EstiloV3.Linha, 1, 6), new Rect2(Vector2.Zero, Size));
            var ic = new Rect2(6, (Size.Y - 30) / 2, 30, 30);
            DrawStyleBox(EstiloV3.Caixa(EstiloV3.C("f7faff"), EstiloV3.C("c6d6ee"), 1, 5), ic);
            var tex = SkillDb.Icon(Skill.Id);
            if (tex is not null) DrawTextureRect(tex, new Rect2(ic.GetCenter() - new Vector2(12, 12), new Vector2(24, 24)), false);
            // The name is clipped to Size.X-150 so it cannot run into the level text.
            DrawString(EstiloV3.F(), new Vector2(ic.End.X + 9, Size.Y / 2 + 4.5f), SkillDb.Name(Skill.Id, Enc.ToDisplay(Skill.Name)), HorizontalAlignment.Left, Size.X - 150, 12, EstiloV3.Tinta);
            // The level is right-aligned ending at Size.X-42, 10 px before the plus box at
            // Size.X-32.
            DrawString(EstiloV3.F(), new Vector2(0, Size.Y / 2 + 4.5f), Lang.F("Nv {0}", Skill.Level), HorizontalAlignment.Right, Size.X - 42, 11, EstiloV3.Azul);
            var mais = Mais;
            bool pode = PodeSubir;
            // Blue when a level can be raised, darker while hovered, and pale grey when not.
            DrawStyleBox(EstiloV3.Caixa(pode ? (_sobreMais ? EstiloV3.C("2f5fb8") : EstiloV3.Azul) : EstiloV3.C("eef3fa"), pode ? EstiloV3.C("2f5fb8") : EstiloV3.Linha, 1, 6), mais);
            DrawString(EstiloV3.F(), new Vector2(mais.Position.X, mais.End.Y - 6), "+", HorizontalAlignment.Center, mais.Size.X, 14, pode ? Colors.White : EstiloV3.Apagado);
        }
    }
}
