/*
 * Builds and runs the Assistente settings panel, where widgets read and write the shared Cfg
 * object directly and edits call WorldScene.AssistenteSujar so the change gets picked up. The
 * header, tab strip, rule-count badges, content frame and footer are painted in _Draw. The body of
 * the active tab is rebuilt from scratch by Montar into a scrolling VBox whenever the tab changes,
 * the window opens, or the configuration, skill book or usable backpack items change. Small
 * builders (Linha, Check, Numero, Lista, Legenda, Texto) append rows to that body in call order.
 * Key-binding buttons share one capture state, which _Input completes and PararCaptura resets.
 */
using System;
using System.Collections.Generic;
using Godot;

namespace EvneVik.UI;

/// <summary>Painel do Assistente. Quatro abas: Pocoes (uso automatico por porcentagem de
/// HP/SP), Buffs (renovar), Teclas (segurar para repetir, temporizadores) e Equipamento
/// (troca de conjunto e macros). A bola do cabecalho liga e desliga o Assistente.</summary>
public partial class AssistenteWindow : ThemedWindow
{
    /// <summary>
    /// Layout sizes in pixels; the title bar adds a further 26 px on top of ALTURA, which is why
    /// _Ready and _Draw both start from topo = 26.
    /// </summary>
    private const float LARGURA = 680f;
    private const float ALTURA = 500f;
    private const float MARGEM = 14f;
    private const float CABECALHO = 50f;
    private const float FAIXA = 30f;
    /// <summary>
    /// Read on every access, so each builder and draw pass works on whatever object
    /// WorldScene.Assistente currently holds.
    /// </summary>
    private static EvneVik.Core.AssistenteCfg Cfg => EvneVik.Game.WorldScene.Assistente;

    /// <summary>
    /// Index into _abas of the tab whose body is built; 0 and 1 are the only tabs that
    /// AoMudarMochila refreshes.
    /// </summary>
    private int _aba;
    private VBoxContainer _corpo = null!;
    private BolaLiga _ligado = null!;
    private Button _teclaLigar = null!;
    /// <summary>
    /// Sized from the static _abas array, which is already initialized before any instance field
    /// runs; _Draw reads each button's rectangle to paint its tab.
    /// </summary>
    private readonly Button[] _botoesDeAba = new Button[_abas.Length];
    /// <summary>Botao que esta capturando uma tecla; null quando nenhum esta.</summary>
    private Button? _capturando;
    /// <summary>
    /// Receives the pressed keycode (0 for Esc) while a key button is capturing; it is cleared
    /// together with _capturando.
    /// </summary>
    private Action<int>? _aoCapturar;
    /// <summary>Ids dos itens usaveis da mochila na ultima montagem das abas de lista.</summary>
    private string _usaveis = "";

    private static readonly string[] _abas = { "Pocoes", "Buffs", "Teclas", "Equipamento" };

    public override void _Ready()
    {
        base._Ready();
        // Window chrome is set before any child is added; the height grows by 26 px to fit the
        // title bar.
        V3 = true;
        Title = "Assistente";
        Hint = "Alt+T";
        Size = new Vector2(LARGURA, ALTURA + 26f);

        // Cabecalho: a bola que liga e desliga o Assistente, em qualquer aba.
        float topo = 26f;
        _ligado = new BolaLiga
        {
            Position = new Vector2(MARGEM + 10f, topo + 8f + 12f),
            Size = new Vector2(48f, 26f),
        };
        // The ball only writes the flag and marks the config dirty; QueueRedraw is needed because
        // the "Ligado"/"Desligado" text is painted in _Draw, not held in a label.
        _ligado.AoMudar = v =>
        {
            Cfg.Ligado = v;
            EvneVik.Game.WorldScene.AssistenteSujar();
            QueueRedraw();
        };
        AddChild(_ligado);

        _teclaLigar = BotaoTecla(() => Cfg.TeclaLigar, v => Cfg.TeclaLigar = v);
        _teclaLigar.CustomMinimumSize = new Vector2(100, 30);
        // Right-aligned in the header: 670 - 14 - 100 puts the button at x = 556, and _Draw ends
        // the "Liga e desliga com" text 8 px left of this position.
        _teclaLigar.Position = new Vector2(670f - MARGEM - 100f, topo + 8f + 10f);
        _teclaLigar.Size = new Vector2(100, 30);
        AddChild(_teclaLigar);

        // Abas lado a lado, abaixo do cabecalho; o desenho delas fica em _Draw.
        float aba = ((Size.X - 2 * MARGEM) - (_abas.Length - 1) * 6) / _abas.Length;
        for (int i = 0; i < _abas.Length; i++)
        {
            // Copied into a local so each Pressed handler keeps its own tab index instead of the
            // shared loop variable.
            int indice = i;
            var botao = new Button
            {
                Flat = true,
                Position = new Vector2(MARGEM + i * (aba + 6f), topo + CABECALHO + 16f),
                Size = new Vector2(aba, 30f),
                MouseDefaultCursorShape = CursorShape.PointingHand,
            };
            // Every visual state is emptied so the button is only a click area, and the tab look
            // comes from EstiloV3.AbaDesenhada in _Draw.
            foreach (var estado in new[] { "normal", "hover", "pressed", "focus", "hover_pressed" })
                botao.AddThemeStyleboxOverride(estado, new StyleBoxEmpty());
            botao.Pressed += () =>
            {
                _aba = indice;
                Montar();
            };
            // Hover changes must repaint, because _Draw paints the tab and its badge.
            botao.MouseEntered += QueueRedraw;
            botao.MouseExited += QueueRedraw;
            AddChild(_botoesDeAba[i] = botao);
        }

        // Corpo da aba ativa com rolagem; so o conteudo da aba rola.
        var rolagem = new ScrollContainer
        {
            Position = new Vector2(MARGEM + 6f, topo + CABECALHO + 16f + FAIXA + MARGEM),
            Size = new Vector2(LARGURA - 2 * (MARGEM + 6f), 334f),
            HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled,
        };
        _corpo = new VBoxContainer
        {
            CustomMinimumSize = new Vector2(626f, 0f), // folga para a barra de rolagem
        };
        _corpo.AddThemeConstantOverride("separation", 6);
        rolagem.AddChild(_corpo);
        AddChild(rolagem);
        // These three subscriptions are paired one-to-one with the removals in _ExitTree, so
        // handlers do not outlive the node.
        EvneVik.Game.WorldScene.AssistenteAlterado += AoAlterar;
        EvneVik.Game.SkillBook.Changed += AoAlterar;
        EvneVik.Game.Inventory.Changed += AoMudarMochila;
    }

    public override void _ExitTree()
    {
        EvneVik.Game.WorldScene.AssistenteAlterado -= AoAlterar;
        EvneVik.Game.SkillBook.Changed -= AoAlterar;
        EvneVik.Game.Inventory.Changed -= AoMudarMochila;
    }

    /// <summary>Remonta as abas Pocoes e Buffs so quando o conjunto de itens usaveis da
    /// mochila muda de verdade.</summary>
    private void AoMudarMochila()
    {
        // Skipped when hidden or on the Teclas or Equipamento tabs, since only the Pocoes and
        // Buffs bodies list backpack items.
        if (!Visible || _aba > 1) return;
        // Builds a sorted, de-duplicated id signature: usable items 502, 501, 502 give "501,502",
        // so a change that only alters quantities leaves the signature equal and skips the
        // rebuild.
        var ids = new List<int>();
        foreach (var item in EvneVik.Game.Inventory.Items.Values)
            if (item.IsUsable && !ids.Contains(item.ItemId)) ids.Add(item.ItemId);
        ids.Sort();
        string assinatura = string.Join(",", ids);
        if (assinatura == _usaveis) return;
        _usaveis = assinatura;
        Montar();
    }

    /// <summary>Remonta a aba quando a configuracao ou as habilidades mudam, se o painel estiver aberto.</summary>
    private void AoAlterar()
    {
        if (Visible) Montar();
    }

    /// <summary>Abre o assistente na aba pedida; se ja estiver aberto, so troca a aba.</summary>
    public void AbrirNaAba(int aba)
    {
        // Out-of-range requests are clamped, e.g. 7 becomes 3 (Equipamento) and -1 becomes 0
        // (Pocoes).
        _aba = Math.Clamp(aba, 0, _abas.Length - 1);
        // Open only when hidden; Montar always runs so an already open panel switches tabs.
        if (!Visible) Open();
        Montar();
    }

    /// <summary>Liga ou desliga o painel pelo atalho de teclado.</summary>
    public void Toggle()
    {
        if (Visible) Close();
        else { Open(); Montar(); }
    }

    public override void Close()
    {
        PararCaptura(); // nao deixa captura presa na proxima vez que o painel abrir
        base.Close();
    }

    public override void _Draw()
    {
        base._Draw();
        float topo = 26f;
        // Cabecalho: titulo e estado a esquerda, a tecla de ligar a direita.
        var cabecalho = new Rect2(MARGEM, topo + 8f, 652f, CABECALHO);
        DrawStyleBox(EstiloV3.Caixa(EstiloV3.C("f3f7fd"), EstiloV3.Linha, 1, 5), cabecalho);
        float xTexto = 84f; // depois da bola
        DrawString(EstiloV3.F(900), new Vector2(xTexto, cabecalho.Position.Y + 22f), EvneVik.Core.Lang.T("Assistente"),
            HorizontalAlignment.Left, -1, 14, EstiloV3.Marinho);
        DrawString(EstiloV3.F(800), new Vector2(xTexto, cabecalho.Position.Y + 39f), EvneVik.Core.Lang.T(Cfg.Ligado ? "Ligado" : "Desligado"),
            HorizontalAlignment.Left, -1, 11, Cfg.Ligado ? EstiloV3.Verde : EstiloV3.Apagado);
        // Right alignment with a width equal to the key button's x makes the text end just before
        // that button.
        DrawString(EstiloV3.F(800), new Vector2(0f, cabecalho.GetCenter().Y + 4f), EvneVik.Core.Lang.T("Liga e desliga com"),
            HorizontalAlignment.Right, _teclaLigar.Position.X - 8f, 11, EstiloV3.Apagado);

        // Abas: a ativa destacada; Pocoes e Buffs mostram quantas regras estao ligadas.
        for (int i = 0; i < _abas.Length; i++)
        {
            var botao = _botoesDeAba[i];
            // Badge count for tabs 0 and 1 is the number of enabled potion or buff rules; -1 marks
            // tabs that show no badge.
            int pendente = i switch { 0 => Cfg.Pocoes.FindAll(p => p.Ativa).Count, 1 => Cfg.Buffs.FindAll(p => p.Ativo).Count, _ => -1 };
            var r = new Rect2(botao.Position, botao.Size);
            EstiloV3.AbaDesenhada(this, r, EvneVik.Core.Lang.T(_abas[i]), i == _aba);
            if (pendente >= 0)
            {
                string txt = pendente.ToString();
                // The pill is the text width plus 10 px of padding, placed 8 px from the tab's
                // right edge and centered vertically on it.
                float dw = EstiloV3.F(900).GetStringSize(txt, HorizontalAlignment.Left, -1, 10).X + 10f;
                var pilula = new Rect2(r.End.X - dw - 8f, r.GetCenter().Y - 8f, dw, 16f);
                DrawStyleBox(EstiloV3.Caixa(i == _aba ? new Color(1, 1, 1, 0.25f) : EstiloV3.C("e3ebf7"), new Color(0, 0, 0, 0), 0, 8), pilula);
                DrawString(EstiloV3.F(900), new Vector2(pilula.Position.X, pilula.End.Y - 4f), txt,
                    HorizontalAlignment.Center, dw, 10, i == _aba ? Colors.White : EstiloV3.Azul);
            }
        }

        // Area do conteudo da aba ativa (o ScrollContainer que rola esta dentro dela).
        var area = new Rect2(MARGEM, topo + CABECALHO + 16f + FAIXA + 8f, 652f, 346f);
        EstiloV3.Quadro(this, area);
        // Footer strip at y = 26 + 500 - 44 = 482; only a 1 px top line and the hint text are
        // visible.
        var rodape = new Rect2(MARGEM - 9f, topo + ALTURA - 44f, 670f, 39f);
        DrawRect(rodape, new Color(0, 0, 0, 0));
        DrawRect(new Rect2(rodape.Position, new Vector2(rodape.Size.X, 1)), EstiloV3.Linha);
        DrawString(EstiloV3.F(700), new Vector2(16f, rodape.GetCenter().Y + 4f),
            EvneVik.Core.Lang.T("O assistente so usa itens da sua mochila"),
            HorizontalAlignment.Left, -1, 10, EstiloV3.Apagado);
    }

    /// <summary>Reconstroi o corpo da aba ativa a partir da configuracao guardada.</summary>
    private void Montar()
    {
        // Capture is stopped first because the capturing button may be among the children freed
        // below.
        PararCaptura();
        // Definir sets the ball without animation or callback, so a rebuild never writes back into
        // Cfg.Ligado.
        _ligado.Definir(Cfg.Ligado);
        _teclaLigar.Text = NomeDaTecla(Cfg.TeclaLigar);
        QueueRedraw();
        // Children are removed before QueueFree so the new rows lay out at once instead of sharing
        // the container with nodes that are only freed at the end of the frame.
        foreach (var filho in _corpo.GetChildren())
        {
            _corpo.RemoveChild(filho);
            filho.QueueFree();
        }
        // Any index other than 0, 1 or 2 builds the Equipamento tab.
        switch (_aba)
        {
            case 0:
                AbaPocoes();
                break;
            case 1:
                AbaBuffs();
                break;
            case 2:
                AbaTeclas();
                break;
            default:
                AbaEquipamento();
                break;
        }
    }

    private void Texto(string t, bool negrito = false)
    {
        // Bold text is a 13 px heading in Marinho; normal text is 11 px in Apagado. Both wrap at
        // 628 px.
        var rotulo = MakeLabel(Core.Lang.T(t), negrito ? 13 : 11, negrito, negrito ? EstiloV3.Marinho : EstiloV3.Apagado);
        rotulo.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        rotulo.CustomMinimumSize = new Vector2(628f, 0f);
        _corpo.AddChild(rotulo);
    }

    /// <summary>
    /// Returns the inner HBox, so callers add columns to it while the outer panel is appended to
    /// _corpo; rows therefore appear in the order they are created.
    /// </summary>
    private HBoxContainer Linha(bool ligada = true)
    {
        var painel = new PanelContainer
        {
            Modulate = new Color(1, 1, 1, ligada ? 1f : 0.6f), // esmaecida quando desligada
        };
        var caixa = EstiloV3.Caixa(EstiloV3.Papel, EstiloV3.Linha, 1, 5);
        caixa.ContentMarginLeft = caixa.ContentMarginRight = 9f;
        caixa.ContentMarginTop = caixa.ContentMarginBottom = 5f;
        painel.AddThemeStyleboxOverride("panel", caixa);
        var linha = new HBoxContainer();
        linha.AddThemeConstantOverride("separation", 8);
        painel.AddChild(linha);
        _corpo.AddChild(painel);
        return linha;
    }

    private static void Legenda(HBoxContainer linha, string texto, float minimo = 0f)
    {
        var rotulo = MakeLabel(Core.Lang.T(texto), 12);
        // A positive minimum width keeps the following columns lined up across rows.
        if (minimo > 0f) rotulo.CustomMinimumSize = new Vector2(minimo, 0);
        linha.AddChild(rotulo);
    }

    private CheckBox Check(HBoxContainer linha, bool marcado, Action<bool> aoMudar, string texto = "")
    {
        var caixa = new CheckBox() { Text = texto, ButtonPressed = marcado };
        UiTheme.StyleCheckBox(caixa);
        // The caller's handler runs before the config is marked dirty; in the potion tab that
        // handler also rebuilds the body.
        caixa.Toggled += v =>
        {
            aoMudar(v);
            EvneVik.Game.WorldScene.AssistenteSujar();
        };
        linha.AddChild(caixa);
        return caixa;
    }

    private SpinBox Numero(HBoxContainer linha, int valor, int minimo, int maximo, int passo, Action<int> aoMudar, float largura = 84f)
    {
        // Value is set again after MinValue and Step and clamped, e.g. a stored 20 with a minimum
        // of 100 shows 100.
        var caixa = MakeSpin(maximo, valor, largura);
        caixa.MinValue = minimo;
        caixa.Step = passo;
        caixa.Value = Math.Clamp(valor, minimo, maximo);
        // Subscribed only after the initial Value is set, so showing a clamped value does not
        // write it back into the config.
        caixa.ValueChanged += v =>
        {
            aoMudar((int)v);
            EvneVik.Game.WorldScene.AssistenteSujar();
        };
        linha.AddChild(caixa);
        return caixa;
    }

    /// <summary>Dropdown no tom do painel. O menu do OptionButton e um Popup proprio e
    /// recebe a fonte por override.</summary>
    private static OptionButton Lista(float largura)
    {
        var lista = new OptionButton
        {
            CustomMinimumSize = new Vector2(largura, 26),
            ClipText = true,
            FitToLongestItem = false,
        };
        // The popup menu is a separate control, so it needs its own font overrides below to match
        // the button.
        lista.AddThemeFontOverride("font", EstiloV3.F(700));
        lista.AddThemeFontSizeOverride("font_size", 12);
        foreach (var cor in new[] { "font_color", "font_hover_color", "font_pressed_color", "font_focus_color", "font_hover_pressed_color" })
            lista.AddThemeColorOverride(cor, EstiloV3.Tinta);
        var caixa = UiTheme.Flat(UiTheme.CampoBg, EstiloV3.Linha, 1, 3, false);
        caixa.ContentMarginLeft = 8;
        caixa.ContentMarginRight = 22; // clipa o texto antes da seta de abrir
        caixa.ContentMarginTop = caixa.ContentMarginBottom = 3;
        foreach (var estado in new[] { "normal", "hover", "pressed", "focus", "disabled" })
            lista.AddThemeStyleboxOverride(estado, caixa);
        var menu = lista.GetPopup();
        menu.AddThemeFontOverride("font", EstiloV3.F(700));
        menu.AddThemeFontSizeOverride("font_size", 12);
        return lista;
    }

    /// <summary>
    /// Builds a usable-item dropdown whose item ids are item ids, with id 0 meaning no item.
    /// </summary>
    private OptionButton Lista(HBoxContainer linha, int valor, Action<int> aoMudar, float largura = 200f)
    {
        var lista = Lista(largura);
        // Entry 0 "(nenhum)" is selected when valor is 0 or negative.
        lista.AddItem(EvneVik.Core.Lang.T("(nenhum)"), 0);
        var ids = new HashSet<int>();
        // The HashSet skips stacks of an item already listed, so each usable id appears once.
        foreach (var item in EvneVik.Game.Inventory.Items.Values)
            if (item.IsUsable && ids.Add(item.ItemId))
                lista.AddItem(EvneVik.Data.ItemDb.DisplayName(item.ItemId), item.ItemId);
        // Example: a rule set to item 501 after the last 501 was used still shows "name (acabou)"
        // and stays selected, instead of silently switching to "(nenhum)".
        if (valor > 0 && !ids.Contains(valor)) // item configurado que ja acabou
            lista.AddItem(EvneVik.Data.ItemDb.DisplayName(valor) + EvneVik.Core.Lang.T(" (acabou)"), valor);
        // Ids are unique, so at most one entry matches and gets selected.
        for (int i = 0; i < lista.ItemCount; i++)
            if (lista.GetItemId(i) == valor) lista.Select(i);
        lista.ItemSelected += _ =>
        {
            // ItemSelected passes the entry index; GetItemId turns it back into the item id stored
            // in the config.
            aoMudar(lista.GetItemId((int)_ ));
            EvneVik.Game.WorldScene.AssistenteSujar();
        };
        linha.AddChild(lista);
        return lista;
    }

    // === Aba Pocoes ===

    private void AbaPocoes()
    {
        Texto("Usa o item sozinho quando a vida ou a mana cai abaixo da porcentagem. A primeira regra que servir e a usada: ponha a de emergencia (porcentagem menor) com o item mais forte.");
        var regras = Cfg.Pocoes.ToArray(); // lista copiada: uma regra pode ser removida enquanto as linhas existem
        for (int i = 0; i < regras.Length; i++)
        {
            // Each row's handlers capture this rule object, so edits go straight into the matching
            // entry of Cfg.Pocoes.
            var regra = regras[i];
            var linha = Linha(regra.Ativa);
            linha.AddThemeConstantOverride("separation", 6);
            Check(linha, regra.Ativa, v =>
            {
                regra.Ativa = v;
                // Rebuilt so the row's fading and the tab badge count follow the new state.
                Montar();
            });
            var tipo = new Button { Text = regra.Sp ? "SP" : "HP" };
            tipo.CustomMinimumSize = new Vector2(52, 24);
            tipo.MouseDefaultCursorShape = CursorShape.PointingHand;
            tipo.TooltipText = EvneVik.Core.Lang.T("Clique para trocar entre HP e SP");
            var cor = regra.Sp ? EstiloV3.C("2a5fbc") : EstiloV3.C("e0473f");
            foreach (var estado in new[] { "normal", "hover", "pressed", "focus" })
                tipo.AddThemeStyleboxOverride(estado, EstiloV3.Caixa(estado == "hover" ? cor.Lightened(0.1f) : cor, new Color(0, 0, 0, 0), 0, 5));
            tipo.AddThemeFontOverride("font", EstiloV3.F(900));
            tipo.AddThemeFontSizeOverride("font_size", 11);
            foreach (var tc in new[] { "font_color", "font_hover_color", "font_pressed_color", "font_focus_color" })
                tipo.AddThemeColorOverride(tc, Colors.White);
            // Flipping HP/SP rebuilds the body because the button's text and color are fixed when
            // the row is built.
            tipo.Pressed += () =>
            {
                regra.Sp = !regra.Sp;
                EvneVik.Game.WorldScene.AssistenteSujar();
                Montar();
            };
            linha.AddChild(tipo);
            Legenda(linha, "abaixo de");
            var porcentagem = MakeLabel($"{regra.Percentual}%", 12, true);
            porcentagem.AddThemeFontOverride("font", EstiloV3.F(900));
            porcentagem.CustomMinimumSize = new Vector2(34, 0);
            // The slider covers 5 to 95 in steps of 5; a stored value outside that range is shown
            // clamped, and the initializer sets Value before ValueChanged is connected.
            var slider = new HSlider
            {
                MinValue = 5,
                MaxValue = 95,
                Step = 5,
                Value = Math.Clamp(regra.Percentual, 5, 95),
                CustomMinimumSize = new Vector2(84, 24),
                SizeFlagsVertical = SizeFlags.ShrinkCenter,
            };
            slider.AddThemeStyleboxOverride("slider", Trilho(EstiloV3.C("e3ebf7")));
            slider.AddThemeStyleboxOverride("grabber_area", Trilho(EstiloV3.Azul));
            slider.AddThemeStyleboxOverride("grabber_area_highlight", Trilho(EstiloV3.Azul));
            // Only the percentage label is updated here, with no rebuild, so dragging does not
            // recreate the slider under the mouse.
            slider.ValueChanged += v =>
            {
                regra.Percentual = (int)v;
                porcentagem.Text = $"{regra.Percentual}%";
                EvneVik.Game.WorldScene.AssistenteSujar();
            };
            linha.AddChild(slider);
            linha.AddChild(porcentagem);
            var icone = new TextureRect
            {
                Texture = regra.ItemId > 0 ? EvneVik.Data.ItemDb.Icon(regra.ItemId) : null,
                CustomMinimumSize = new Vector2(28, 28),
                ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
                StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered,
                MouseFilter = MouseFilterEnum.Ignore,
            };
            linha.AddChild(icone);
            // Choosing an item rebuilds the row so the icon next to the dropdown shows the new
            // item.
            Lista(linha, regra.ItemId, v =>
            {
                regra.ItemId = v;
                Montar();
            }, 150f).SizeFlagsHorizontal = SizeFlags.ExpandFill;
            // Waits between uses are limited to 100..5000 ms in 50 ms steps.
            var espera = Numero(linha, regra.IntervaloMs, 100, 5000, 50, v => regra.IntervaloMs = v, 92f);
            espera.Suffix = "ms";
            espera.TooltipText = EvneVik.Core.Lang.T("Espera entre um uso e outro");
            // The delete button is shown only when there are at least two rules, so this tab can
            // never remove the last one.
            if (Cfg.Pocoes.Count > 1)
            {
                var remover = EstiloV3.BotaoV3("x", () =>
                {
                    Cfg.Pocoes.Remove(regra);
                    EvneVik.Game.WorldScene.AssistenteSujar();
                    Montar();
                }, false);
                remover.CustomMinimumSize = new Vector2(26, 26);
                remover.TooltipText = EvneVik.Core.Lang.T("Apagar");
                linha.AddChild(remover);
            }
        }
        // The add button disappears once there are 8 rules; new rules start enabled at 50% with a
        // 300 ms wait.
        if (Cfg.Pocoes.Count < 8)
        {
            var mais = new Button { Text = EvneVik.Core.Lang.T("+ Adicionar regra") };
            mais.CustomMinimumSize = new Vector2(0, 32);
            mais.MouseDefaultCursorShape = CursorShape.PointingHand;
            var tracejada = EstiloV3.Caixa(new Color(0, 0, 0, 0), EstiloV3.Azul, 1, 5);
            var cheia = EstiloV3.Caixa(EstiloV3.C("e2eefb"), EstiloV3.Azul, 1, 5);
            mais.AddThemeStyleboxOverride("normal", tracejada);
            mais.AddThemeStyleboxOverride("focus", new StyleBoxEmpty());
            mais.AddThemeStyleboxOverride("hover", cheia);
            mais.AddThemeStyleboxOverride("pressed", cheia);
            mais.AddThemeFontOverride("font", EstiloV3.F(800));
            mais.AddThemeFontSizeOverride("font_size", 12);
            foreach (var tc in new[] { "font_color", "font_hover_color", "font_pressed_color" })
                mais.AddThemeColorOverride(tc, EstiloV3.Azul);
            mais.Pressed += () =>
            {
                Cfg.Pocoes.Add(new EvneVik.Core.AssistenteCfg.Pocao
                {
                    Ativa = true,
                    Percentual = 50,
                    IntervaloMs = 300,
                });
                EvneVik.Game.WorldScene.AssistenteSujar();
                Montar();
            };
            _corpo.AddChild(mais);
        }
    }

    /// <summary>Caixa da trilha do slider nos tons do tema.</summary>
    private static StyleBoxFlat Trilho(Color cor)
    {
        // The 3 px top and bottom margins set the thickness of the track and of its filled part.
        var caixa = EstiloV3.Caixa(cor, new Color(0, 0, 0, 0), 0, 3);
        caixa.ContentMarginTop = caixa.ContentMarginBottom = 3;
        return caixa;
    }

    // === Aba Buffs ===

    private void AbaBuffs()
    {
        Texto("Renovar buffs", negrito: true);
        Texto("Marque o que deve ser reusado sozinho. O Assistente aprende qual buff cada um da ao usar pela primeira vez e renova quando ele acaba. Se preferir por tempo, ponha os segundos (0 = pelo buff).");

        Texto("Habilidades", negrito: true);
        // Only learned, non-passive skills whose target flags include none of Attack, Ground or
        // Trap are offered, sorted by skill id.
        var candidatas = new List<EvneVik.Game.Skill>();
        foreach (var habilidade in EvneVik.Game.SkillBook.Skills.Values)
            if (habilidade.Level > 0 && !habilidade.IsPassive
                && !habilidade.Inf.HasFlag(EvneVik.Game.SkillTarget.Attack)
                && !habilidade.Inf.HasFlag(EvneVik.Game.SkillTarget.Ground)
                && !habilidade.Inf.HasFlag(EvneVik.Game.SkillTarget.Trap))
                candidatas.Add(habilidade);
        candidatas.Sort((a, b) => a.Id.CompareTo(b.Id));
        if (candidatas.Count == 0)
            Texto("Este personagem ainda nao tem habilidade de usar em si mesmo.");
        foreach (var habilidade in candidatas)
        {
            // Skill entries are matched by Id with Item false, so a skill and an item with the
            // same number never share a config entry.
            var mandada = Cfg.Buffs.Find(p => !p.Item && p.Id == habilidade.Id);
            var linha = Linha(mandada?.Ativo ?? false);
            // Checking a skill with no entry yet creates one through AbaBuffs(int), so a config
            // entry exists only after the user touches the row.
            Check(linha, mandada?.Ativo ?? false, v => AbaBuffs(habilidade.Id).Ativo = v);
            var icone = new TextureRect
            {
                Texture = EvneVik.Data.SkillDb.Icon(habilidade.Id, habilidade.Aegis),
                CustomMinimumSize = new Vector2(24, 24),
                ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
                StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered,
                MouseFilter = MouseFilterEnum.Ignore,
            };
            linha.AddChild(icone);
            var nome = MakeLabel(EvneVik.Data.SkillDb.Name(habilidade.Id, habilidade.Aegis), 12, true);
            nome.CustomMinimumSize = new Vector2(250, 0);
            nome.ClipText = true; // nome longo nao empurra a coluna
            nome.AutoTranslateMode = Node.AutoTranslateModeEnum.Disabled;
            linha.AddChild(nome);
            // The mode text is worked out when the row is built and changes only on the next
            // rebuild.
            Legenda(linha, Modo(mandada), 120f);
            Numero(linha, mandada?.Segundos ?? 0, 0, 3600, 5, v =>
            {
                var buff = AbaBuffs(habilidade.Id);
                buff.Segundos = v;
                // A positive number of seconds clears the learned Efst, which switches the row to
                // renewal by time; setting it back to 0 leaves the entry to learn again on the
                // next use.
                if (v > 0) buff.Efst = 0;
            }, 86f);
            Legenda(linha, "s");
        }
        Texto("Itens", negrito: true);
        // Only entries already marked as items are listed; this loop iterates Cfg.Buffs directly
        // and adds none to it.
        foreach (var buff in Cfg.Buffs)
        {
            if (!buff.Item) continue;
            var linha = Linha(buff.Ativo);
            Check(linha, buff.Ativo, v => buff.Ativo = v);
            Lista(linha, buff.Id, id =>
            {
                // A new item discards both the learned Efst and the timer, so Modo shows "aprende
                // ao usar" again.
                buff.Id = id;
                buff.Efst = 0;
                buff.Segundos = 0;
            }, 284f);
            Legenda(linha, Modo(buff), 120f);
            Numero(linha, buff.Segundos, 0, 3600, 5, v =>
            {
                buff.Segundos = v;
                if (v > 0) buff.Efst = 0;
            }, 86f);
            Legenda(linha, "s");
        }
    }

    /// <summary>O buff configurado para uma habilidade, criando na hora se preciso.</summary>
    private static EvneVik.Core.AssistenteCfg.Buff AbaBuffs(int habilidade)
    {
        // Finds the skill's entry by Id with Item false, or appends a new one holding only that
        // Id.
        var buff = Cfg.Buffs.Find(p => !p.Item && p.Id == habilidade);
        if (buff == null) Cfg.Buffs.Add(buff = new EvneVik.Core.AssistenteCfg.Buff { Id = habilidade });
        return buff;
    }

    /// <summary>Como a renovacao acontece: pelo buff ja aprendido, por tempo, ou ainda a
    /// aprender no primeiro uso.</summary>
    private static string Modo(EvneVik.Core.AssistenteCfg.Buff? buff)
        => buff != null && (buff.Efst != 0 || buff.Segundos != 0)
            ? (buff.Efst > 0 ? "pelo buff" : "por tempo")
            : "aprende ao usar";

    /// <summary>Nome do atalho (F1..F9 / 1..9), com o que estiver nele na barra.</summary>
    private static string NomeDoSlot(int slot)
    {
        // Slots below 9 are named F1..F9 and the next ones count from 1, e.g. slot 0 is "F1" and
        // slot 9 is "1".
        string numero = slot < 9 ? "F" + (slot + 1) : "" + (slot - 9 + 1);
        // Completa com o que esta na barra, para facilitar.
        var barra = Hud.Instance?.HotBar;
        // Without a HUD hotbar, only the key name is returned.
        if (barra == null) return numero;
        var item = barra.Entries[slot];
        // A filled hotbar slot appends a skill or item name, e.g. "F2 - " followed by the name of
        // the item placed there.
        return item.Empty ? numero : $"{numero} - {(item.IsSkill ? EvneVik.Data.SkillDb.Name(item.Id, null) : EvneVik.Data.ItemDb.DisplayName(item.Id))}";
    }

    // === Aba Teclas ===

    private void AbaTeclas()
    {
        Texto("Segurar a tecla repete", negrito: true);
        Texto("Nos atalhos marcados, manter a tecla apertada usa de novo sem parar. Habilidade de alvo sai no que estiver embaixo do cursor; a de chao, na celula do cursor.");
        // Two rows of nine boxes cover slots 0..17: the first row is labeled F1..F9 and the second
        // 1..9.
        for (int linhasDeTres = 0; linhasDeTres < 2; linhasDeTres++)
        {
            var linha = Linha();
            for (int coluna = 0; coluna < 9; coluna++)
            {
                int indice = linhasDeTres * 9 + coluna;
                var caixa = Check(linha, Cfg.Repetir.Contains(indice), v =>
                {
                    // Remove before the optional Add keeps each slot in Cfg.Repetir at most once
                    // however often the box is toggled.
                    Cfg.Repetir.Remove(indice);
                    if (v) Cfg.Repetir.Add(indice);
                }, linhasDeTres == 0 ? "F" + (coluna + 1) : "" + (coluna + 1));
                caixa.CustomMinimumSize = new Vector2(58f, 0f);
                caixa.TooltipText = NomeDoSlot(indice);
            }
        }
        var vazao = Linha();
        Legenda(vazao, "Repetir a cada", 0);
        // Repeat interval ranges from 40 to 2000 ms in steps of 10.
        Numero(vazao, Cfg.RepetirMs, 40, 2000, 10, v => Cfg.RepetirMs = v, 86f);
        Legenda(vazao, "ms (minimo 40)");

        Texto("Temporizadores", negrito: true);
        Texto("Usa o atalho sozinho de tempos em tempos. Serve para o que da para usar em si mesmo ou para itens.");
        foreach (var tempo in Cfg.Temporizadores)
        {
            var linha = Linha(tempo.Ativo);
            Check(linha, tempo.Ativo, v => tempo.Ativo = v);
            Legenda(linha, "usar");
            var lista = Lista(300f);
            // Entry ids and indices both run 0..35, so the selected index is stored directly as
            // the slot.
            for (int i = 0; i < 36; i++) lista.AddItem(NomeDoSlot(i), i);
            // An out-of-range stored slot is shown clamped into 0..35.
            lista.Select(Math.Clamp(tempo.Slot, 0, 35));
            lista.ItemSelected += _ =>
            {
                tempo.Slot = (int)_;
                EvneVik.Game.WorldScene.AssistenteSujar();
            };
            linha.AddChild(lista);
            Legenda(linha, "a cada");
            // Timer period is 1 to 3600 seconds.
            Numero(linha, tempo.Segundos, 1, 3600, 1, v => tempo.Segundos = v, 86f);
            Legenda(linha, "s");
        }
    }

    // === Aba Equipamento ===

    private void AbaEquipamento()
    {
        Texto("Troca de equipamento", negrito: true);
        Texto("Vista o conjunto e grave; faca o mesmo com o outro. A tecla alterna entre os dois (por exemplo, ataque e defesa).");
        // Both sets use the same row builder; only the label and the list they fill differ.
        ConjuntoLinha("A", Cfg.ConjuntoA);
        ConjuntoLinha("B", Cfg.ConjuntoB);
        var tecla = Linha();
        Legenda(tecla, "Tecla de troca");
        tecla.AddChild(BotaoTecla(() => Cfg.TeclaTroca, v => Cfg.TeclaTroca = v));

        Texto("Macros", negrito: true);
        Texto("Uma tecla dispara varios atalhos em sequencia, com a espera entre eles. Segurando a tecla, a sequencia se repete sem parar. Escreva os atalhos separados por virgula: F1,F2,3");
        // Macro rows are built only from entries already in Cfg.Macros; this tab has no button to
        // add one.
        foreach (var macro in Cfg.Macros)
        {
            var linha = Linha();
            linha.AddChild(BotaoTecla(() => macro.Tecla, v => macro.Tecla = v));
            Legenda(linha, "usa");
            var entrada = new LineEdit
            {
                Text = _Slots(macro.Slots),
                PlaceholderText = "F1,F2,3",
                CustomMinimumSize = new Vector2(220, 26),
            };
            EstiloV3.Campo(entrada, 12);
            // Parses on every keystroke: the typed text stays in the field, while the config keeps
            // only the slots that parse, so "F1,x,3" is stored as slots 0 and 11.
            entrada.TextChanged += texto =>
            {
                macro.Slots = _Slots(texto);
                EvneVik.Game.WorldScene.AssistenteSujar();
            };
            linha.AddChild(entrada);
            Legenda(linha, "espera");
            Numero(linha, macro.EsperaMs, 100, 5000, 50, v => macro.EsperaMs = v, 86f);
            Legenda(linha, "ms");
        }
    }

    private void ConjuntoLinha(string nome, List<EvneVik.Core.AssistenteCfg.Peca> conjunto)
    {
        var linha = Linha();
        Legenda(linha, EvneVik.Core.Lang.F("Conjunto {0}", nome), 84f);
        var lista = new List<string>();
        foreach (var peca in conjunto)
            lista.Add((peca.Refino > 0 ? "+" + peca.Refino + " " : "") + EvneVik.Data.ItemDb.DisplayName(peca.ItemId));
        var texto = MakeLabel(lista.Count > 0 ? string.Join(", ", lista) : EvneVik.Core.Lang.T("(vazio)"), 11, false, EstiloV3.Apagado);
        texto.AutoTranslateMode = Node.AutoTranslateModeEnum.Disabled; // nomes de item vem da tabela e ja foram traduzidos
        texto.CustomMinimumSize = new Vector2(300f, 0f);
        texto.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        texto.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        linha.AddChild(texto);
        var gravar = EstiloV3.BotaoV3("Gravar o que estou vestindo", () =>
        {
            // Recording replaces the list's contents instead of assigning a new list, so the
            // object held in Cfg stays the same; with no AssistenteEquipado delegate the set ends
            // up empty.
            conjunto.Clear();
            conjunto.AddRange(EvneVik.Game.WorldScene.AssistenteEquipado?.Invoke() ?? new List<EvneVik.Core.AssistenteCfg.Peca>());
            EvneVik.Game.WorldScene.AssistenteSujar();
            Montar();
        }, false);
        gravar.CustomMinimumSize = new Vector2(196f, 26f);
        linha.AddChild(gravar);
    }

    /// <summary>Slots 0..35 como texto F1,F2... / 1,2...</summary>
    private static string _Slots(List<int> slots)
    {
        // Inverse of _Slots(string): slot 0 is "F1", slot 11 is "3", so [0, 1, 11] gives
        // "F1,F2,3".
        var partes = new List<string>();
        foreach (var slot in slots)
            partes.Add(slot < 9 ? "F" + (slot + 1) : "" + (slot - 9 + 1));
        return string.Join(",", partes);
    }

    /// <summary>Converte "F1,F2,3" em slots; ignora o que nao for reconhecido.</summary>
    private static List<int> _Slots(string texto)
    {
        var slots = new List<int>();
        // Commas, spaces and semicolons all separate entries, so "F1; f2 3" reads the same as
        // "F1,F2,3".
        foreach (var parte in texto.Split(new[] { ',', ' ', ';' }))
        {
            string s = parte.Trim().ToUpperInvariant();
            if (s.Length == 0) continue;
            bool funcao = s[0] == 'F';
            // Only numbers 1..9 are accepted; "F10", "0" or a lone "F" give -1 and are skipped.
            int numero = int.TryParse(funcao ? s.Substring(1) : s, out int n) && n >= 1 && n <= 9 ? n : -1;
            // Function keys map to 0..8 and plain digits to 9..17, e.g. "F2" is 1 and "3" is 11.
            if (numero > 0) slots.Add(funcao ? numero - 1 : 9 + numero - 1);
        }
        return slots;
    }

    /// <summary>Nome da tecla pelo keycode; 0 vira "sem tecla".</summary>
    private static string NomeDaTecla(int tecla)
        => tecla == 0 ? EvneVik.Core.Lang.T("(sem tecla)") : OS.GetKeycodeString((Key)tecla);

    /// <summary>Botao de tecla que captura: clica e aperta qualquer tecla; Esc deixa nenhuma.</summary>
    private Button BotaoTecla(Func<int> ler, Action<int> gravar)
    {
        // Declared first so the click handler can reference its own button.
        Button botao = null!;
        botao = EstiloV3.BotaoV3(NomeDaTecla(ler()), () =>
        {
            // Any other capture in progress is ended first, which restores that button's label.
            PararCaptura();
            _capturando = botao;
            // A tecla chega em _Input, que encerra a captura depois de gravar.
            _aoCapturar = tecla =>
            {
                gravar(tecla);
                EvneVik.Game.WorldScene.AssistenteSujar();
            };
            botao.Text = EvneVik.Core.Lang.T("aperte a tecla...");
        }, false);
        botao.AutoTranslateMode = Node.AutoTranslateModeEnum.Disabled;
        botao.CustomMinimumSize = new Vector2(120, 26);
        botao.TooltipText = EvneVik.Core.Lang.T("Clique e aperte a tecla. Esc deixa sem tecla.");
        // The reader is stored on the button so PararCaptura can restore the label from the config
        // without keeping a reference to this call.
        botao.SetMeta("ler", Callable.From(ler));
        return botao;
    }

    private void PararCaptura()
    {
        // The validity check covers a capturing button that has already been freed, in which case
        // only the state is reset.
        if (_capturando != null && GodotObject.IsInstanceValid(_capturando))
            _capturando.Text = NomeDaTecla(((Callable)_capturando.GetMeta("ler")).Call().AsInt32());
        _capturando = null;
        _aoCapturar = null;
    }

    public override void _Input(InputEvent e)
    {
        // Only a fresh key press counts while capturing; releases and auto-repeat echoes are
        // ignored.
        if (_capturando == null || e is not InputEventKey k || !k.Pressed || k.Echo) return;
        // So modificador apertado sozinho: continua esperando a tecla de verdade.
        switch (k.Keycode)
        {
            case Key.Shift:
            case Key.Ctrl:
            case Key.Alt:
            case Key.Meta:
                return;
        }
        // The value is delivered before PararCaptura, because PararCaptura clears the callback and
        // then reads the newly written key back into the label; Esc stores 0, which NomeDaTecla
        // shows as "(sem tecla)".
        _aoCapturar?.Invoke(k.Keycode == Key.Escape ? 0 : (int)k.Keycode);
        PararCaptura();
        // Marked handled so the captured key does not also reach other input handling.
        GetViewport().SetInputAsHandled();
    }

    /// <summary>Bola de liga/desliga do cabecalho; desliza ao ser clicada.</summary>
    private sealed partial class BolaLiga : Control
    {
        public bool Ligado;
        public Action<bool>? AoMudar;
        /// <summary>
        /// Ranges from 0 (off) to 1 (on) and is animated by the tween in _GuiInput.
        /// </summary>
        private float _pos;

        public BolaLiga()
        {
            // Stop makes this control take the mouse click instead of passing it to the window
            // behind it.
            MouseFilter = MouseFilterEnum.Stop;
            MouseDefaultCursorShape = CursorShape.PointingHand;
        }

        /// <summary>Poe o estado sem animar e sem avisar.</summary>
        public void Definir(bool v)
        {
            Ligado = v;
            _pos = v ? 1 : 0;
            QueueRedraw();
        }

        public override void _GuiInput(InputEvent e)
        {
            if (e is not InputEventMouseButton m || !m.Pressed || m.ButtonIndex != MouseButton.Left) return;
            Ligado = !Ligado;
            // The tween runs from the current position, so a click during an animation reverses it
            // smoothly over 0.2 s.
            CreateTween().TweenMethod(Callable.From<float>(p =>
            {
                _pos = p;
                QueueRedraw();
            }), _pos, Ligado ? 1f : 0f, 0.2);
            // The callback fires immediately with the new state and does not wait for the
            // animation to finish.
            AoMudar?.Invoke(Ligado);
            AcceptEvent();
        }
    }
}
