/*
 * Lists map collections and shows details for one, reaching the server only through the Pedir
 * delegate, which the owner must set; while it is null, the buttons do nothing. Grade turns a GRID
 * reply into a summary line plus one button per collection. Each button requests DETAIL for its
 * id, and Detalhe renders the reply as BBCode. The bonus button requests TOTAL_REWARDS, which
 * Bonus renders. Every reply goes through Corpo to strip the echoed command prefix first.
 * Carregando and Falhou set the loading and error states.
 */
using System;
using System.Text;
using Godot;
using EvneVik.UI;

namespace EvneVik.Game;

public partial class ColecaoWindow : ThemedWindow
{
    const float W = 520f, H = 470f, Pad = 14f, ColW = 210f;

    /// <summary>Pede ao servidor: cmd e argumento, depois recebe a resposta.</summary>
    public Action<string, string, Action<string>> Pedir;

    VBoxContainer _lista;
    RichTextLabel _detalhe;
    Label _resumo;

    public override void _Ready()
    {
        base._Ready();
        Title = "Colecoes de mapas";
        Size = new Vector2(W, H);

        _resumo = MakeLabel("", 12, true, UiTheme.OrangeLight);
        _resumo.Position = new Vector2(Pad, 36f);
        _resumo.Size = new Vector2(W - Pad * 2 - 130f, 20f);
        AddChild(_resumo);

        // The reply is handled by Bonus, which overwrites the detail pane.
        var bonus = UiTheme.Button(Core.Lang.T("Bonus ativos"), () => Pedir?.Invoke("TOTAL_REWARDS", "x", Bonus), false);
        bonus.Position = new Vector2(W - Pad - 120f, 32f);
        bonus.Size = new Vector2(120f, 26f);
        AddChild(bonus);

        float topo = 66f;
        var rolagem = new ScrollContainer
        {
            Position = new Vector2(Pad, topo),
            Size = new Vector2(ColW, H - topo - Pad),
            HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled,
        };
        AddChild(rolagem);
        _lista = new VBoxContainer { CustomMinimumSize = new Vector2(ColW - 12f, 0f) };
        _lista.AddThemeConstantOverride("separation", 3);
        rolagem.AddChild(_lista);

        _detalhe = new RichTextLabel
        {
            Position = new Vector2(Pad + ColW + 10f, topo),
            Size = new Vector2(W - Pad * 2 - ColW - 10f, H - topo - Pad),
            BbcodeEnabled = true,
            AutoTranslateMode = Node.AutoTranslateModeEnum.Disabled,
            MouseFilter = Control.MouseFilterEnum.Pass,
        };
        _detalhe.AddThemeFontOverride("normal_font", HudStyle.Font);
        _detalhe.AddThemeFontOverride("bold_font", HudStyle.Bold);
        _detalhe.AddThemeFontSizeOverride("normal_font_size", 12);
        _detalhe.AddThemeFontSizeOverride("bold_font_size", 12);
        _detalhe.AddThemeColorOverride("default_color", UiTheme.Text);
        AddChild(_detalhe);
    }

    public void Carregando()
    {
        _resumo.Text = Core.Lang.T("Carregando...");
        _detalhe.Text = "";
    }

    public void Falhou(string msg)
    {
        _resumo.Text = "";
        // An error shows in the detail pane and clears the summary.
        _detalhe.Text = msg;
    }

    // O servidor manda "CMD|resto" e a linha toda volta ecoada; tira o prefixo pra
    // casar a resposta com o que foi pedido.
    static string Corpo(string resposta, string marca)
    {
        if (resposta == null) return null;
        // The marker plus '|' may appear anywhere in the reply; the text after it is returned. For
        // example, "GRID|3;10|..." gives "3;10|...". A missing marker gives null.
        int i = resposta.IndexOf(marca + "|", StringComparison.Ordinal);
        return i < 0 ? null : resposta.Substring(i + marca.Length + 1);
    }

    public void Grade(string resposta)
    {
        // Old buttons are queued for freeing before the list is rebuilt, so a refresh does not
        // duplicate entries.
        foreach (Node n in _lista.GetChildren()) n.QueueFree();

        string d = Corpo(resposta, "GRID");
        if (d == null) { Falhou(Core.Lang.T("O sistema de colecoes nao esta disponivel agora.")); return; }

        // Splitting at only the first '|' separates the header from the whole entry list. For
        // example, "3;10|..." yields "Completas: 3 de 10"; when the total is missing, "?" is
        // shown.
        string[] meio = d.Split('|', 2);
        string[] cab = meio[0].Split(';');
        _resumo.Text = Core.Lang.F("Completas: {0} de {1}", cab[0], cab.Length > 1 ? cab[1] : "?");

        // Without an entry section, only the summary changes and the detail placeholder is not
        // set.
        if (meio.Length < 2) return;
        foreach (string m in meio[1].Split('#', StringSplitOptions.RemoveEmptyEntries))
        {
            // Entries are separated by '#' and their fields by ';': id, name, current count,
            // required count, done flag and tooltip. An entry with fewer than six fields is
            // skipped. For example, "7;Floresta;2;5;0;dica" makes the button "[2/5] Floresta".
            string[] f = m.Split(';');
            if (f.Length < 6) continue;
            string id = f[0];
            bool feito = f[4] == "1";

            var b = new Button
            {
                Text = (feito ? "[OK] " : $"[{f[2]}/{f[3]}] ") + f[1],
                Alignment = HorizontalAlignment.Left,
                ClipText = true,
            };
            b.FocusMode = Control.FocusModeEnum.None;  // sem contorno pontilhado no clique
            b.CustomMinimumSize = new Vector2(ColW - 14f, 28f);
            b.TooltipText = f[5];
            UiTheme.StyleButton(b, feito);
            b.AddThemeFontSizeOverride("font_size", 12);
            // Each button captures its own id, so it requests the details of its own entry.
            b.Pressed += () => Pedir?.Invoke("DETAIL", id, Detalhe);
            _lista.AddChild(b);
        }

        // The hint appears only when the pane is empty, so a detail already on screen survives a
        // list refresh.
        if (_detalhe.Text.Length == 0)
            _detalhe.Text = Core.Lang.T("Escolha um mapa na lista para ver o que falta juntar e a recompensa.");
    }

    void Detalhe(string resposta)
    {
        string d = Corpo(resposta, "DETAIL");
        if (d == null) { _detalhe.Text = Core.Lang.T("Nao foi possivel carregar essa colecao."); return; }

        // The reply holds a header "name;extra", then the reward text, then '#'-separated items of
        // the form "name;source;have;need" with an optional item id.
        string[] partes = d.Split('|');
        string[] head = partes[0].Split(';');
        var sb = new StringBuilder();
        sb.Append("[b]").Append(head[0]).Append("[/b]");
        if (head.Length > 1) sb.Append("  (").Append(head[1]).Append(')');
        sb.Append("\n\n");

        if (partes.Length > 2)
            foreach (string m in partes[2].Split('#', StringSplitOptions.RemoveEmptyEntries))
            {
                string[] f = m.Split(';');
                if (f.Length < 4) continue;
                // Counts are compared as text, so an item counts as ready only when both strings
                // match exactly.
                bool pronto = f[2] == f[3];
                // com o id do item na 5a posicao, o nome vem do banco de itens.
                string nome = f.Length > 4 && int.TryParse(f[4], out int iid)
                           && Data.ItemDb.Get(iid) != null ? Data.ItemDb.DisplayName(iid, true)
                                                           : f[0];
                // Ready items are drawn green and pending ones grey, each followed by a line
                // giving its source.
                sb.Append(pronto ? "[color=#2a8a3a]" : "[color=#444a5a]")
                  .Append(nome).Append("  ").Append(f[2]).Append('/').Append(f[3])
                  .Append("[/color]\n");
                sb.Append("[color=#8a90a0]    ").Append(Core.Lang.F("de {0}", f[1])).Append("[/color]\n");
            }

        // The reward section is added only when that part exists and is not empty.
        if (partes.Length > 1 && partes[1].Length > 0)
            sb.Append("\n[b]").Append(Core.Lang.T("Recompensa")).Append("[/b]\n")
              .Append(partes[1]);

        _detalhe.Text = sb.ToString();
    }

    void Bonus(string resposta)
    {
        string d = Corpo(resposta, "TOTAL_REWARDS");
        // Each '#' in the bonus list becomes a line break.
        _detalhe.Text = d == null ? Core.Lang.T("Nao foi possivel carregar os bonus.")
                                  : "[b]" + Core.Lang.T("Bonus ativos") + "[/b]\n\n" + d.Replace("#", "\n");
    }
}
