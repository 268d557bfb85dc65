/*
 * Builds a search window that lists monsters and NPCs from NavegacaoDb, narrowed by typed text and
 * a four-way filter, with a detail panel and buttons to start or stop pathing. The static
 * delegates MapaAtual, Ir and Parar are assigned from outside. The window reads the current map
 * through MapaAtual and hands the chosen target to Ir. Buscar rebuilds the list rows, and a row
 * click calls Detalhe, which stores the selection in _sel. IrAteOEscolhido later reads _sel to
 * decide where to send the character.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using EvneVik.Core;
using EvneVik.Data;

namespace EvneVik.UI;

/// <summary>
/// Janela pra achar qualquer monstro, NPC ou mapa e mandar o personagem ate la.
/// </summary>
public partial class NavegacaoWindow : ThemedWindow
{
    /// <summary>
    /// Pixel layout constants that the positions in _Ready are derived from. For example, the
    /// search box width is 600 - 12*2 - 120 = 456.
    /// </summary>
    private const float WinW = 600f, WinH = 440f, Pad = 12f;
    private const float LeftPanelW = 268f;

    /// <summary>Nome do mapa atual.</summary>
    public static Func<string> MapaAtual;

    /// <summary>Manda o personagem ate um mapa (e, se souber, uma coordenada).</summary>
    public static Action<string, string, int, int> Ir;

    /// <summary>Parar a navegacao e o desenho do caminho.</summary>
    public static Action Parar;

    /// <summary>
    /// One shared window; IsInstanceValid guards against a reference to a node that has already
    /// been freed.
    /// </summary>
    private static NavegacaoWindow _instancia;

    /// <summary>
    /// Toggles the single window: a visible one closes, a hidden one reopens and comes to the
    /// front, and otherwise a new one is created under HudRoot.
    /// </summary>
    public static void Abrir(Node perto)
    {
        if (_instancia != null && GodotObject.IsInstanceValid(_instancia))
        {
            if (_instancia.Visible) { _instancia.Close(); return; }

            _instancia.Open();
            _instancia.MoveToFront();
            return;
        }

        // The search is recursive with owned set to false, so a HudRoot added at runtime is found
        // too; if there is none, or it is not a Control, nothing opens.
        if (perto.GetTree().Root.FindChild("HudRoot", true, false) is not Control parent) return;

        _instancia = new NavegacaoWindow();
        parent.AddChild(_instancia);
        _instancia.Open();
    }

    private LineEdit _busca;
    private OptionButton _filtro;
    private VBoxContainer _linhas;
    private RichTextLabel _detalhe;
    private Button _marcar;
    private SpritePreview _desenho;
    private Label _quantos;
    private NavegacaoDb.Npc _npcSel;
    /// <summary>
    /// Holds the selected Mob or Npc, or null; rows compare against it by reference to draw their
    /// highlight.
    /// </summary>
    private object _sel;

    public override void _Ready()
    {
        base._Ready();

        Title = "Navegacao";
        Hint = "Alt+N";

        Size = new Vector2(WinW, WinH);
        // Loads the database before the Buscar call at the end of this method reads
        // NavegacaoDb.Mobs and Npcs.
        NavegacaoDb.Ler();

        float y = 36f;

        _filtro = new OptionButton
        {
            Position = new Vector2(Pad, y), Size = new Vector2(112f, 28f),
            FitToLongestItem = false, ClipText = true,
        };
        _filtro.AddThemeFontSizeOverride("font_size", 12);
        _filtro.AddItem(Lang.T("Tudo"));
        _filtro.AddItem(Lang.T("Monstros"));
        _filtro.AddItem(Lang.T("NPCs"));
        _filtro.AddItem(Lang.T("Neste mapa"));
        // Item order fixes the indices Buscar tests: 0 all, 1 monsters, 2 NPCs, 3 current map
        // only.
        _filtro.ItemSelected += (_) => Buscar();
        AddChild(_filtro);

        _busca = new LineEdit
        {
            Position = new Vector2(Pad + 120f, y), Size = new Vector2(WinW - Pad * 2 - 120f, 28f),
            PlaceholderText = Lang.T("Nome do monstro, do NPC ou do mapa"),
            ClearButtonEnabled = true,
        };
        _busca.AddThemeFontSizeOverride("font_size", 12);
        _busca.TextChanged += (_) => Buscar();
        AddChild(_busca);

        y += 36f;
        _quantos = MakeLabel("", 10, color: UiTheme.TextDim);
        _quantos.Position = new Vector2(Pad, y); _quantos.Size = new Vector2(LeftPanelW, 14f);
        AddChild(_quantos);

        // At this point y = 36 + 36 + 16 = 88, so the list height is 440 - 88 - 12 = 340.
        y += 16f;
        var scroll = new ScrollContainer
        {
            Position = new Vector2(Pad, y), Size = new Vector2(LeftPanelW, WinH - y - Pad),
            HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled,
        };
        AddChild(scroll);
        _linhas = new VBoxContainer { CustomMinimumSize = new Vector2(LeftPanelW - 14f, 0f) };
        _linhas.AddThemeConstantOverride("separation", 2);
        scroll.AddChild(_linhas);

        float detalheX = Pad + LeftPanelW + 10f;
        // Starts at y - 16 = 72, level with the count label; its height of 440 - 88 + 16 - 12 - 40
        // = 316 leaves a 40px strip for the buttons.
        var painel = new Panel
        {
            Position = new Vector2(detalheX, y - 16f),
            Size = new Vector2(WinW - detalheX - Pad, WinH - y + 16f - Pad - 40f),
        };
        painel.AddThemeStyleboxOverride("panel", UiTheme.Flat(UiTheme.PanelBg, UiTheme.SlotBorder, 1, 5));
        AddChild(painel);

        _detalhe = new RichTextLabel
        {
            BbcodeEnabled = true, SelectionEnabled = true, FocusMode = Control.FocusModeEnum.None,
        };
        _detalhe.SetAnchorsPreset(Control.LayoutPreset.FullRect);
        _detalhe.OffsetLeft = 10f; _detalhe.OffsetTop = 8f; _detalhe.OffsetRight = -8f; _detalhe.OffsetBottom = -8f;
        _detalhe.AddThemeFontSizeOverride("normal_font_size", 12);
        _detalhe.AddThemeFontSizeOverride("bold_font_size", 13);
        _detalhe.AddThemeColorOverride("default_color", UiTheme.Text);
        painel.AddChild(_detalhe);

        // Mini-preview do monstro selecionado, 128x128 no canto do painel direito;
        // MouseFilter Ignore pra nao roubar o clique do texto.
        _desenho = new SpritePreview
        {
            ViewSize = new Vector2I(128, 128),
            Position = new Vector2(painel.Size.X - (128 + 6), 6f),
            MouseFilter = Control.MouseFilterEnum.Ignore,
            OrthoSize = 4f,
            Visible = false,
        };
        painel.AddChild(_desenho);

        _marcar = UiTheme.Button(Lang.T("Mostrar o caminho"), IrAteOEscolhido);
        _marcar.Position = new Vector2(WinW - Pad - 170f, WinH - 44f);
        _marcar.Size = new Vector2(170f, 30f);
        AddChild(_marcar);

        var parar = UiTheme.Button(Lang.T("Parar"), () => Parar?.Invoke(), primary: false);
        parar.Position = new Vector2(WinW - Pad - 170f - 88f, WinH - 44f);
        parar.Size = new Vector2(80f, 30f);
        AddChild(parar);

        // Shows the placeholder text and disables the path button before anything is selected.
        Detalhe(null);
        Buscar();
        // Deferred so the focus request runs after _Ready returns.
        _busca.CallDeferred(Control.MethodName.GrabFocus);
    }

    private void Buscar()
    {
        // QueueFree removes the old rows at the end of the frame, so each search starts from an
        // empty list.
        foreach (Node n in _linhas.GetChildren()) n.QueueFree();

        string texto = (_busca.Text ?? "").Trim();
        int filtro = _filtro.Selected;

        // Strips ".gat" so the current map compares equal to database map names.
        string mapa = (MapaAtual?.Invoke() ?? "").Replace(".gat", "");
        bool soAqui(IEnumerable<(string, int)> mapas) => mapas.Any(m => m.Item1.Equals(mapa, StringComparison.OrdinalIgnoreCase));

        int total = 0, mostradas = 0;

        if (filtro != 2)
            foreach (NavegacaoDb.Mob m in NavegacaoDb.Mobs)
            {
                bool aqui = soAqui(m.Mapas);
                // With filter 3, only entries on the current map pass. Otherwise, empty text keeps
                // only current-map entries and any text allows the whole game. The name then must
                // match, or text of three or more characters must occur in one of the mob's map
                // names. Typing "pr" matches names only, while "pro" also matches mobs on any map
                // containing "pro".
                if (filtro == 3 ? aqui : (texto.Length != 0 || aqui))
                {
                    if (!Casa(m.Nome) && !m.Mapas.Any(x => texto.Length >= 3 && x.Item1.Contains(texto, StringComparison.OrdinalIgnoreCase))) continue;

                    total++;
                    // At most 150 rows are built, but total still counts every match so the label
                    // can report the truncation.
                    if (mostradas < 150) { mostradas++; NavegacaoDb.Mob mob = m; Linha("M", new Color(0.85f, 0.30f, 0.25f), m.Nome, Lang.F("Nv. {0}", m.Nivel), mob, () => Detalhe(mob)); }
                }
            }

        if (filtro != 1)
            foreach (NavegacaoDb.Npc n in NavegacaoDb.Npcs)
            {
                bool aqui = n.Mapa.Equals(mapa, StringComparison.OrdinalIgnoreCase);
                // Same inclusion rule as for monsters, using the NPC's single map.
                if (filtro == 3 ? aqui : (texto.Length != 0 || aqui))
                    if (Casa(n.Nome) || (texto.Length >= 3 && n.Mapa.Contains(texto, StringComparison.OrdinalIgnoreCase)))
                    {
                        total++;
                        if (mostradas < 150) { mostradas++; NavegacaoDb.Npc npc = n; Linha("N", new Color(0.25f, 0.55f, 0.90f), n.Nome, NomeDoMapa(n.Mapa), npc, () => Detalhe(npc)); }
                    }
            }

        // The order matters: no match, then a truncated list, then the empty-search hint that
        // explains only this map is shown, then the plain count.
        _quantos.Text = total == 0
            ? Lang.T("Nada encontrado")
            : total > mostradas ? Lang.F("{0} resultados (mostrando {1})", total, mostradas)
                                : (texto.Length == 0 && filtro != 3) ? Lang.F("{0} neste mapa - digite para buscar no jogo todo", total) : Lang.F("{0} resultados", total);

        // Declared after use but captures texto; an empty search matches every name.
        bool Casa(string nome) => texto.Length == 0 || nome.Contains(texto, StringComparison.OrdinalIgnoreCase);

        void Linha(string tag, Color cor, string titulo, string texto2, object objeto, Action ao)
        {
            var linha = new ListRow { CustomMinimumSize = new Vector2(LeftPanelW - 14f, 24f) };

            linha.Draw2 = r =>
            {
                // Each repaint re-checks the selection, so a row highlights only while its own
                // object is _sel.
                if (ReferenceEquals(_sel, objeto))
                    r.DrawRect(new Rect2(Vector2.Zero, r.Size), new Color(UiTheme.Orange, 0.18f));
                HudStyle.Text(r, HudStyle.Bold, new Vector2(6f, 17f), tag, 11, cor, 2);
                HudStyle.Text(r, HudStyle.Bold, new Vector2(24f, 17f), titulo, 11, UiTheme.Text, 0, width: r.Size.X - 110f);
                HudStyle.Text(r, HudStyle.Font, new Vector2(r.Size.X - 84f, 17f), texto2, 10, UiTheme.TextDim, 0, HorizontalAlignment.Right, width: 80f);
            };
            linha.LeftClick = () =>
            {
                ao();
                // Redraws every row so the old highlight disappears and the new one appears after
                // Detalhe changes _sel.
                foreach (Node c in _linhas.GetChildren()) (c as Control)?.QueueRedraw();
            };
            _linhas.AddChild(linha);
        }
    }

    /// <summary>Mapa no formato "Prontera (prontera)" quando o client conhece o nome.</summary>
    private static string NomeDoMapa(string mapa)
    {
        // If the display name is missing or equals the code ignoring case, only the code is
        // returned, e.g. "prontera" rather than "prontera (prontera)".
        string display = MapNames.Display(mapa);
        return !string.IsNullOrEmpty(display) && !display.Equals(mapa, StringComparison.OrdinalIgnoreCase)
            ? $"{display} ({mapa})"
            : mapa;
    }

    private void IrAteOEscolhido()
    {
        string mapa = (MapaAtual?.Invoke() ?? "").Replace(".gat", "");

        // NPCs carry exact coordinates, so they are passed straight to Ir.
        if (_sel is NavegacaoDb.Npc npc) { Ir?.Invoke(npc.Nome, npc.Mapa, npc.X, npc.Y); return; }

        // Mob nao tem coordenada - se aparece no mapa atual, vai ate la em si mesmo;
        // senao, vai ate o mapa (o primeiro onde aparece).
        if (_sel is NavegacaoDb.Mob m && m.Mapas.Count > 0)
        {
            // With Mapas [("a",5),("b",3)] and the player on "b", the target is "b"; on any other
            // map it is "a". The -1 coordinates mark that no cell is known.
            string alvo = m.Mapas.Any(x => x.Item1.Equals(mapa, StringComparison.OrdinalIgnoreCase))
                ? mapa : m.Mapas[0].Item1;
            Ir?.Invoke(m.Nome, alvo, -1, -1);
        }
    }

    private void Detalhe(object sel)
    {
        _sel = sel;
        // Null for mobs, which routes the text below to the mob branch or the NPC branch.
        _npcSel = sel as NavegacaoDb.Npc;
        string mapa = (MapaAtual?.Invoke() ?? "").Replace(".gat", "");

        _detalhe.Clear();

        bool podePreview = false;
        // A preview is tried only for mobs with a sprite name; MostrarMonstro's result decides
        // whether it is shown.
        if (sel is NavegacaoDb.Mob mPrev && _desenho != null)
        {
            string nomeSprite = ClientData.JobSpriteName(mPrev.Id);
            if (!string.IsNullOrEmpty(nomeSprite)
                && !nomeSprite.EndsWith(".gr2", StringComparison.OrdinalIgnoreCase)) // .gr2 e formato 3D, nao da pra renderizar como 2D
                podePreview = _desenho.MostrarMonstro(nomeSprite);
        }
        // Hides any earlier preview when an NPC, nothing, or an unrenderable mob is selected.
        if (_desenho != null) _desenho.Visible = podePreview;

        // Quando o preview esta ativo, desenho ocupa o topo-direito; reduz a largura
        // util do texto pra nao escrever por baixo do desenho.
        _detalhe.OffsetRight = podePreview ? -(128f + 10f) : -8f;

        if (sel is NavegacaoDb.Mob m)
        {
            _detalhe.AppendText($"[b]{m.Nome}[/b]" + (m.Chefe ? $"  [color=#c0392b]{Lang.T("Chefe")}[/color]" : "") + "\n");
            _detalhe.AppendText(Lang.F("Nivel {0}", m.Nivel) + "\n");
            _detalhe.AppendText(Lang.F("Elemento: {0} {1}", NavegacaoDb.Traduz(m.Elemento), m.NivelDoElemento) + "\n");
            _detalhe.AppendText(Lang.F("Raca: {0}", NavegacaoDb.Traduz(m.Raca)) + "\n");
            _detalhe.AppendText(Lang.F("Tamanho: {0}", NavegacaoDb.Traduz(m.Tamanho)) + "\n\n");
            _detalhe.AppendText($"[b]{Lang.T("Onde encontrar")}[/b]\n");

            // Lists at most the first 40 maps and colours the player's current map.
            foreach ((string mapaDoMob, int qtd) in m.Mapas.Take(40))
            {
                bool aqui = mapaDoMob.Equals(mapa, StringComparison.OrdinalIgnoreCase);

                _detalhe.AppendText((aqui ? "[color=#d35400]" : "") + $"{NomeDoMapa(mapaDoMob)}  x{qtd}" + (aqui ? "  " + Lang.T("(voce esta aqui)") + "[/color]" : "") + "\n");
            }
        }
        else if (_npcSel != null)
        {
            _detalhe.AppendText($"[b]{_npcSel.Nome}[/b]\n");
            _detalhe.AppendText(Lang.F("Mapa: {0}", NomeDoMapa(_npcSel.Mapa)) + "\n");
            _detalhe.AppendText(Lang.F("Posicao: {0}, {1}", _npcSel.X, _npcSel.Y) + "\n\n");
            _detalhe.AppendText(Lang.T("Mostrar o caminho poe setas no chao ate la, passando pelos portais."));
        }
        else
        {
            _detalhe.AppendText(Lang.T("Escolha um monstro ou NPC na lista.") + "\n\n" + Lang.T("M = monstro   N = NPC"));
        }

        // With nothing selected the button stays disabled; a mob with no maps leaves the button
        // enabled, but IrAteOEscolhido then does nothing.
        _marcar.Disabled = sel == null;
    }
}
