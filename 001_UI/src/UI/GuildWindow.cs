/*
 * Shows the player's guild in a themed window built from the static Guild state. Refazer rebuilds
 * the list and the button row when Guild.Changed fires, when the tab changes or when the window
 * opens, but only if a signature of the shown values differs from the last one. Without a guild it
 * offers creation, and otherwise it fills one of three tab views. The tabs are painted in _Draw
 * and hit-tested in _GuiInput through the same AbaRect. Actions leave through nullable Guild
 * delegates, often after a TextPrompt, and right-clicking a member opens a PopupMenu whose item
 * ids encode the action.
 */
using System;
using System.Linq;
using Godot;
using EvneVik.Core;
using EvneVik.Data;
using EvneVik.Game;

namespace EvneVik.UI;

/// <summary>Janela da guilda: abas Informações (emblema, nível, experiência, aviso), Membros
///  (botão direito: cargo / expulsar) e Habilidades. Sem guilda, oferece criar uma.</summary>
public partial class GuildWindow : ThemedWindow
{
    /// <summary>Teste: abre já nesta aba.</summary>
    public static int TesteAba = -1;
    /// <summary>
    /// Indices 0, 1 and 2 map to Informacoes, Membros and Habilidades in Refazer, and index 2 is
    /// also tested directly to request skills.
    /// </summary>
    private static readonly string[] Abas = { "Informacoes", "Membros", "Habilidades" };
    /// <summary>
    /// The list scroll gets H - Topo - 60 = 310 px of height, leaving room for the button row at H
    /// - 44.
    /// </summary>
    private const float W = 460, H = 440, Topo = 70;

    private int _aba;
    private VBoxContainer _lista;
    private HBoxContainer _botoes;
    private PopupMenu _menu;
    /// <summary>
    /// The member the popup was opened for, read later by AoMenu when an item is chosen.
    /// </summary>
    private GuildMember _alvo;
    /// <summary>
    /// Last signature built by Refazer, and setting it to null forces the next call to rebuild.
    /// </summary>
    private string _sig;

    public override void _Ready()
    {
        base._Ready();
        V3 = true; Title = "Guilda"; Hint = "Alt+G";
        Size = new Vector2(W, H);
        var rolagem = new ScrollContainer { Position = new Vector2(12, Topo + 8), Size = new Vector2(W - 24, H - Topo - 60), HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled };
        AddChild(rolagem);
        _lista = new VBoxContainer { CustomMinimumSize = new Vector2(W - 40, 0) };
        _lista.AddThemeConstantOverride("separation", 4);
        rolagem.AddChild(_lista);
        _botoes = new HBoxContainer { Position = new Vector2(12, H - 44), Size = new Vector2(W - 24, 32), Alignment = BoxContainer.AlignmentMode.End };
        _botoes.AddThemeConstantOverride("separation", 6);
        AddChild(_botoes);
        _menu = new PopupMenu();
        _menu.IdPressed += AoMenu;
        AddChild(_menu);
        Guild.Changed += Refazer;
        // Deferred so the window is in the tree before it opens; the tab is clamped to 0..2 and
        // the window only opens if hidden.
        if (TesteAba >= 0) Callable.From(() => { _aba = Math.Clamp(TesteAba, 0, Abas.Length - 1); if (!Visible) Toggle(); }).CallDeferred();
    }

    /// <summary>
    /// Guild.Changed is static, so the handler must be removed or it would keep calling into a
    /// freed window.
    /// </summary>
    public override void _ExitTree() => Guild.Changed -= Refazer;

    public void Toggle()
    {
        if (Visible) { Close(); return; }
        // Asks for fresh data on each open, and asks for skills only when the window reopens on
        // the skills tab.
        Guild.RequestInfo?.Invoke();
        if (_aba == 2) Guild.PedirSkills?.Invoke();
        // Clears the signature so the view is rebuilt even if the guild data has not changed.
        _sig = null; Refazer();
        Open();
    }

    /// <summary>
    /// Tab i spans x 12 + 112i with width 108, leaving 4 px gaps, so tab 2 covers x 236 to 344.
    /// </summary>
    private Rect2 AbaRect(int i) => new(12 + i * 112, 38, 108, 26);

    public override void _GuiInput(InputEvent e)
    {
        // Tabs respond only inside a guild, matching _Draw, which paints them only then.
        if (e is InputEventMouseButton { Pressed: true, ButtonIndex: MouseButton.Left } mb && Guild.InGuild)
            for (int i = 0; i < Abas.Length; i++)
                if (AbaRect(i).HasPoint(mb.Position))
                {
                    _aba = i; _sig = null;
                    if (i == 2) Guild.PedirSkills?.Invoke();
                    Refazer(); AcceptEvent(); return;
                }
        base._GuiInput(e);
    }

    private static Button Botao(string texto, Action acao, bool principal = false)
    {
        var b = EstiloV3.BotaoV3(Lang.T(texto), acao, principal);
        // Buttons are at least 90 px wide, or wider if their text needs it.
        b.CustomMinimumSize = new Vector2(Mathf.Max(90, b.GetCombinedMinimumSize().X), 30);
        return b;
    }

    private Label Texto(string t, int tam = 12, bool negrito = false, Color? cor = null)
    {
        var l = MakeLabel(t, tam, negrito, cor ?? EstiloV3.Tinta);
        l.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        l.CustomMinimumSize = new Vector2(W - 48, 0);
        return l;
    }

    private void Refazer()
    {
        if (_lista == null) return;
        // Only these values are compared, so a change to anything else, such as the notice text or
        // a member's name, does not by itself cause a rebuild.
        string sig = $"{_aba}|{Guild.Id}|{Guild.Level}|{Guild.Exp}|{Guild.NoticeTitle}|{Guild.SkillPoints}|{Guild.Skills.Count}|"
            + string.Join(";", Guild.Members.Values.Select(m => $"{m.Cid}{m.Online}{m.Position}{m.Level}"));
        if (sig == _sig) return;
        _sig = sig;
        // QueueFree frees at the end of the frame, so the old rows linger briefly while the new
        // ones are added.
        foreach (Node c in _lista.GetChildren()) c.QueueFree();
        foreach (Node c in _botoes.GetChildren()) c.QueueFree();
        Title = Guild.InGuild ? Lang.F("Guilda: {0}", Guild.Name) : Lang.T("Guilda");
        if (!Guild.InGuild)
        {
            _lista.AddChild(Texto(Lang.T("Voce nao esta em uma guilda."), 13, true));
            _lista.AddChild(Texto(Lang.T("Crie uma guilda (e preciso o Emperium) ou peca um convite."), 11, false, EstiloV3.Apagado));
            _botoes.AddChild(Botao("Criar guilda", () => TextPrompt.Ask(Lang.T("Criar guilda"), Lang.T("Nome da guilda"), "", n => Guild.Create?.Invoke(n)), true));
        }
        else if (_aba == 0) Informacoes();
        else if (_aba == 1) Membros();
        else Habilidades();
        // Redraws so the tab highlight and the emblem follow the new state.
        QueueRedraw();
    }

    private void Informacoes()
    {
        int online = Guild.Members.Values.Count(m => m.Online);
        _lista.AddChild(Texto(Lang.F("Mestre: {0}", Guild.MasterName), 12, true));
        _lista.AddChild(Texto(Lang.F("Nivel {0}  ·  Experiencia {1}/{2}", Guild.Level, Guild.Exp.ToString("N0"), Guild.MaxExp.ToString("N0"))));
        _lista.AddChild(Texto(Lang.F("Membros: {0} online de {1} (maximo {2})  ·  nivel medio {3}", online, Guild.Members.Count, Guild.MaxMembers, Guild.AvgLevel)));
        _lista.AddChild(Texto(Lang.T("Aviso"), 12, true, EstiloV3.Marinho));
        _lista.AddChild(Texto(Guild.NoticeTitle, 12, true));
        _lista.AddChild(Texto(Guild.NoticeText, 11, false, EstiloV3.Apagado));
        // Masters get two chained prompts, title first and then text, and SetNotice is only called
        // once both are given.
        if (Guild.IsMaster)
            _botoes.AddChild(Botao("Editar aviso", () => TextPrompt.Ask(Lang.T("Aviso da guilda"), Lang.T("Titulo"), Guild.NoticeTitle,
                t => TextPrompt.Ask(Lang.T("Aviso da guilda"), Lang.T("Texto"), Guild.NoticeText, x => Guild.SetNotice?.Invoke(t, x), 120), 60)));
        _botoes.AddChild(Botao("Sair da guilda", () => TextPrompt.Ask(Lang.T("Sair da guilda"), Lang.T("Motivo"), "", m => Guild.Leave?.Invoke(m), 40)));
    }

    private void Membros()
    {
        foreach (var m in Guild.Ordered)
        {
            // Each row draws itself through a closure over its member, so hover and online state
            // update on every redraw.
            var linha = new ListRow { CustomMinimumSize = new Vector2(W - 44, 40) };
            linha.Draw2 = r =>
            {
                // Offline members are drawn at 55% opacity.
                float a = m.Online ? 1f : 0.55f;
                r.DrawStyleBox(EstiloV3.Caixa(r.Hover ? EstiloV3.C("f4f8fe") : EstiloV3.Papel, EstiloV3.Linha, 1, 4), new Rect2(Vector2.Zero, r.Size));
                if (EstiloV3.IconeDaClasse(m.Job) is { } ic) r.DrawTextureRect(ic, new Rect2(8, 8, 24, 24), false, new Color(1, 1, 1, a));
                r.DrawCircle(new Vector2(32, 32), 4, m.Online ? EstiloV3.Verde : EstiloV3.C("9aa6bb"));
                r.DrawString(EstiloV3.F(900), new Vector2(42, 17), m.Name, HorizontalAlignment.Left, 170, 12, new Color(EstiloV3.Tinta, a));
                r.DrawString(EstiloV3.F(700), new Vector2(42, 32), Lang.F("Nv {0}  ·  {1}", m.Level, JobNames.Get(m.Job)), HorizontalAlignment.Left, 190, 10, EstiloV3.Apagado);
                r.DrawString(EstiloV3.F(800), new Vector2(0, 24), Guild.PositionName(m.Position), HorizontalAlignment.Right, r.Size.X - 10, 11, EstiloV3.Azul);
            };
            linha.RightClick = pos => AbrirMenu(m, pos);
            _lista.AddChild(linha);
        }
        if (Guild.CanInvite)
            _botoes.AddChild(Botao("Convidar", () => TextPrompt.Ask(Lang.T("Convidar para a guilda"), Lang.T("Nome exato do personagem"), "", n => Guild.InviteByName?.Invoke(n)), true));
    }

    private void AbrirMenu(GuildMember m, Vector2 pos)
    {
        // There is no menu for yourself, or when the player can neither assign positions nor
        // expel.
        if (m.IsMe || (!Guild.IsMaster && !Guild.CanExpel)) return;
        _alvo = m;
        _menu.Clear();
        // Position items use id 100 + position id, so position 3 becomes 103, and expel uses id 1.
        if (Guild.IsMaster)
            foreach (var (id, nome) in Guild.Positions.OrderBy(p => p.Key))
                _menu.AddItem(Lang.F("Cargo: {0}", nome), 100 + id);
        if (Guild.CanExpel) _menu.AddItem(Lang.T("Expulsar da guilda"), 1);
        _menu.Position = (Vector2I)pos;
        _menu.Popup();
    }

    private void AoMenu(long id)
    {
        if (_alvo is not { } m) return;
        // Ids of 100 or more are decoded back to a position id, and any other id is expel, which
        // first asks for a reason.
        if (id >= 100) Guild.SetMemberPosition?.Invoke(m, (int)id - 100);
        else TextPrompt.Ask(Lang.F("Expulsar {0}", m.Name), Lang.T("Motivo"), "", motivo => Guild.Expel?.Invoke(m, motivo), 40);
    }

    private void Habilidades()
    {
        _lista.AddChild(Texto(Lang.F("Pontos livres: {0}", Guild.SkillPoints), 12, true, EstiloV3.Marinho));
        foreach (var (id, nv, nome, pronta) in Guild.Skills)
        {
            var linha = new HBoxContainer();
            // Ready skills are bold in ink colour, and the rest are greyed.
            var rotulo = Texto($"{SkillDb.Name(id, nome)}  ·  " + Lang.F("Nv {0}", nv), 12, pronta, pronta ? EstiloV3.Tinta : EstiloV3.Apagado);
            rotulo.CustomMinimumSize = new Vector2(W - 150, 0);
            rotulo.SizeFlagsHorizontal = SizeFlags.ExpandFill;
            linha.AddChild(rotulo);
            // "+" appears only for the master, with free points, below the skill's maximum level.
            if (Guild.IsMaster && Guild.SkillPoints > 0 && nv < SkillDb.MaxLevel(id))
                linha.AddChild(Botao("+", () => Guild.SubirSkill?.Invoke(id)));
            _lista.AddChild(linha);
        }
    }

    public override void _Draw()
    {
        base._Draw();
        if (!Guild.InGuild) return;
        for (int i = 0; i < Abas.Length; i++) EstiloV3.AbaDesenhada(this, AbaRect(i), Lang.T(Abas[i]), i == _aba);
        if (Guild.Emblem != null) DrawTextureRect(Guild.Emblem, new Rect2(W - 44, 38, 24, 24), false);
    }
}
