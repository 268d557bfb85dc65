/*
 * Builds an in-game settings window with four tabs that are painted and hit-tested by hand, while
 * the rows of the current tab live in one scrolling list. Switching tab, opening the window or
 * muting rebuilds that list from the current values of GraphicsSettings, AudioSettings, UiTheme
 * and Lang, so what it shows follows values changed elsewhere. Each row's control writes its
 * setting at once and then calls Salvar, which reapplies the viewport and post-processing and
 * writes client.cfg. Rows are created only by MudarAba, so _Ready must have built _lista before
 * any tab is shown.
 */
using System;
using Godot;
using EvneVik.Core;

namespace EvneVik.UI;

/// <summary>Configurações dentro do jogo, em abas (Vídeo, Som, Jogo, Interface), sobre
///  GraphicsSettings, AudioSettings e o client.cfg: cada mudança vale na hora e é gravada.</summary>
public partial class SettingsWindow : ThemedWindow
{
    /// <summary>Teste: abre nesta aba (0 = Vídeo).</summary>
    public static int TesteAba = -1;
    /// <summary>Abre a janela de ajuda.</summary>
    public Action AbrirAjuda;

    /// <summary>
    /// Tab names, also used as Lang.T keys; their count sets how many tab rectangles _GuiInput
    /// tests and _Draw paints, and the highest index MudarAba accepts.
    /// </summary>
    private static readonly string[] Abas = { "Video", "Som", "Jogo", "Interface" };
    private const float W = 470, H = 470;
    /// <summary>
    /// Index of the tab on show; it is kept across closing, so Toggle reopens on the last tab used.
    /// </summary>
    private int _aba;
    /// <summary>Passos da escala da interface: os que UiTheme.SetScale guarda (0,6 a 1,6), de 10 % como no Setup.exe.</summary>
    private static readonly float[] Escalas = { 0.6f, 0.7f, 0.8f, 0.9f, 1f, 1.1f, 1.2f, 1.3f, 1.4f, 1.5f, 1.6f };
    /// <summary>
    /// Holds one HBoxContainer per row of the current tab; MudarAba empties and refills it.
    /// </summary>
    private VBoxContainer _lista;

    public override void _Ready()
    {
        base._Ready();
        V3 = true; Title = "Configuracoes"; Hint = "Alt+O";
        Size = new Vector2(W, H);
        // The scroll area starts under the tab strip, whose tabs end at y 64, and is H - 128 = 342
        // high, so it ends at y 414, just above the footer at y 424.
        var rolagem = new ScrollContainer { Position = new Vector2(12, 72), Size = new Vector2(W - 24, H - 128), HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled };
        AddChild(rolagem);
        // The content is W - 44 = 426 wide, 20 less than the 446 of the scroll area, so rows fit
        // without the horizontal scrolling that is disabled.
        _lista = new VBoxContainer { CustomMinimumSize = new Vector2(W - 44, 0) };
        _lista.AddThemeConstantOverride("separation", 6);
        rolagem.AddChild(_lista);
        var rodape = new HBoxContainer { Position = new Vector2(12, H - 46), Size = new Vector2(W - 24, 32), Alignment = BoxContainer.AlignmentMode.End };
        rodape.AddThemeConstantOverride("separation", 6);
        AddChild(rodape);
        rodape.AddChild(EstiloV3.BotaoV3(Lang.T("Ajuda"), () => AbrirAjuda?.Invoke()));
        rodape.AddChild(EstiloV3.BotaoV3(Lang.T("Fechar"), Close, true));
        // Test hook: deferred so it runs after this _Ready has finished; Toggle opens on _aba and
        // MudarAba then switches to the requested tab.
        if (TesteAba >= 0) Callable.From(() => { Toggle(); MudarAba(TesteAba); }).CallDeferred();
    }

    public void Toggle()
    {
        // When hidden, the list is rebuilt before Open so the rows pick up changes made while it
        // was closed, such as ToggleMute or a preset.
        if (Visible) { Close(); return; }
        MudarAba(_aba);
        Open();
    }

    /// <summary>Abre a janela no grupo (aba) <paramref name="grupo"/>, contado a partir de 1.</summary>
    public void AbrirGrupo(int grupo)
    {
        // Groups count from 1: AbrirGrupo(1) shows Vídeo and AbrirGrupo(4) Interface, and MudarAba
        // clamps the rest, so 0 also gives Vídeo and 9 Interface. When hidden, Toggle first builds
        // the last tab and MudarAba then rebuilds the requested one.
        if (!Visible) Toggle();
        MudarAba(grupo - 1);
    }

    /// <summary>Liga ou desliga todo o som.</summary>
    public void ToggleMute()
    {
        // Flips mute, applies it to the audio and writes client.cfg directly, without Salvar, so
        // the viewport is not reapplied.
        AudioSettings.Muted = !AudioSettings.Muted;
        AudioSettings.Apply();
        ClientConfig.Save();
        // Rebuilding the open tab keeps the Sem som checkbox in step with the new value.
        if (Visible) MudarAba(_aba);
    }

    /// <summary>
    /// Tab i spans x 12 + 110·i for 106 pixels at y 38 to 64: tab 0 covers 12 to 118 and tab 3
    /// covers 342 to 448, inside the 470-wide window. The same rectangles serve both drawing and
    /// clicking.
    /// </summary>
    private Rect2 AbaRect(int i) => new(12 + i * 110, 38, 106, 26);

    public override void _GuiInput(InputEvent e)
    {
        // Only a left press inside a tab is consumed; other input, including clicks in the gaps
        // between tabs, goes on to the base window.
        if (e is InputEventMouseButton { Pressed: true, ButtonIndex: MouseButton.Left } mb)
            for (int i = 0; i < Abas.Length; i++)
                if (AbaRect(i).HasPoint(mb.Position)) { MudarAba(i); AcceptEvent(); return; }
        base._GuiInput(e);
    }

    public override void _Draw()
    {
        base._Draw();
        // The tab whose index equals _aba is drawn as the selected one.
        for (int i = 0; i < Abas.Length; i++) EstiloV3.AbaDesenhada(this, AbaRect(i), Lang.T(Abas[i]), i == _aba);
    }

    /// <summary>Grava o client.cfg e reaplica o que depende da tela (o viewport e o pós-processamento).</summary>
    private void Salvar()
    {
        // With no GraphicsManager instance, only the file is written.
        Render.GraphicsManager.Instance?.Apply();
        ClientConfig.Save();
    }

    private void Linha(string rotulo, Control c)
    {
        // Each row is a translated label of fixed 200 width followed by the control, stretched
        // over the rest of the line.
        var h = new HBoxContainer();
        var l = MakeLabel(Lang.T(rotulo), 12, false, EstiloV3.Tinta);
        l.CustomMinimumSize = new Vector2(200, 0);
        h.AddChild(l);
        c.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        h.AddChild(c);
        _lista.AddChild(h);
    }

    private void Escolha(string rotulo, string[] opcoes, int atual, Action<int> mudou)
    {
        var o = new OptionButton();
        foreach (var s in opcoes) o.AddItem(Lang.T(s));
        // IndexOf and FindIndex give -1 when the current value is not among the options; the clamp
        // keeps -1, so no item is shown, and caps any larger index at the last item.
        o.Selected = Math.Clamp(atual, -1, opcoes.Length - 1);
        EstiloV3.Opcoes(o);
        // The handler applies the change before Salvar, so the file that is written holds the new
        // value.
        o.ItemSelected += i => { mudou((int)i); Salvar(); };
        Linha(rotulo, o);
    }

    private void Caixa(string rotulo, bool atual, Action<bool> mudou)
    {
        var c = new CheckBox { ButtonPressed = atual };
        UiTheme.StyleCheckBox(c);
        // Same order as Escolha: apply the bool, then Salvar.
        c.Toggled += v => { mudou(v); Salvar(); };
        Linha(rotulo, c);
    }

    private void Volume(string rotulo, float atual, Action<float> mudou, float minimo = 0)
    {
        // Sliders run from minimo to 1 in steps of 0.05; the two effect-opacity rows pass 0.1, so
        // those go 0.1, 0.15 … 1 and cannot reach zero.
        var s = new HSlider { MinValue = minimo, MaxValue = 1, Step = 0.05, Value = atual, CustomMinimumSize = new Vector2(0, 24) };
        s.ValueChanged += v => { mudou((float)v); AudioSettings.Apply(); Salvar(); };
        Linha(rotulo, s);
    }

    private void MudarAba(int aba)
    {
        // Clamped to 0..3, so callers may pass any int.
        _aba = Math.Clamp(aba, 0, Abas.Length - 1);
        // The list is rebuilt completely on every switch: old rows are queued for freeing and the
        // new ones appended in the same call.
        foreach (Node c in _lista.GetChildren()) c.QueueFree();
        switch (_aba)
        {
            case 0:
                // The quality preset has no current index (-1), so no item shows as chosen. A
                // preset changes many values, and the deferred MudarAba(0) rebuilds the tab once
                // this handler and its Salvar have returned, so every row shows them.
                Escolha("Qualidade", GraphicsSettings.PresetLabels, -1, p => { GraphicsSettings.ApplyPreset(p); Callable.From(() => MudarAba(0)).CallDeferred(); });
                Escolha("Modo da janela", GraphicsSettings.WindowModeLabels, GraphicsSettings.WindowMode, v => { GraphicsSettings.WindowMode = v; GraphicsSettings.ApplyWindowMode(); });
                // An FpsSteps entry of 0 is labelled Sem limite; the current MaxFps is found by
                // exact IndexOf, so a value outside the steps leaves the list blank.
                Escolha("Limite de FPS", Array.ConvertAll(GraphicsSettings.FpsSteps, f => f == 0 ? Lang.T("Sem limite") : f.ToString()),
                    Array.IndexOf(GraphicsSettings.FpsSteps, GraphicsSettings.MaxFps), i => GraphicsSettings.MaxFps = GraphicsSettings.FpsSteps[i]);
                Caixa("Sincronia vertical (VSync)", GraphicsSettings.VSync, v => GraphicsSettings.VSync = v);
                Escolha("Sprites", GraphicsSettings.SpriteLabels, GraphicsSettings.SpriteSmoothing, GraphicsSettings.SetSpriteSmoothing);
                Escolha("Antisserrilhado", GraphicsSettings.AaLabels, GraphicsSettings.Antialias, v => GraphicsSettings.Antialias = v);
                // Scale steps are shown as whole percentages, for example 0.75 becomes "75%".
                Escolha("Resolucao 3D", Array.ConvertAll(GraphicsSettings.ScaleSteps, s => $"{s * 100:0}%"),
                    Array.IndexOf(GraphicsSettings.ScaleSteps, GraphicsSettings.RenderScale), i => GraphicsSettings.RenderScale = GraphicsSettings.ScaleSteps[i]);
                Volume("Nitidez", GraphicsSettings.Sharpness, v => GraphicsSettings.Sharpness = v);
                Escolha("Reflexo na agua", GraphicsSettings.ReflectionLabels, GraphicsSettings.Reflections, v => GraphicsSettings.Reflections = v);
                Escolha("Visual", GraphicsSettings.VisualLabels, GraphicsSettings.Visual, v => GraphicsSettings.Visual = v);
                Escolha("Clima", GraphicsSettings.WeatherLabels, GraphicsSettings.WeatherQuality, v => GraphicsSettings.WeatherQuality = v);
                Caixa("Ciclo de dia e noite", GraphicsSettings.CicloDiaNoite, v => GraphicsSettings.CicloDiaNoite = v);
                Caixa("Luzes do mapa", GraphicsSettings.LuzesDoMapa, v => GraphicsSettings.LuzesDoMapa = v);
                Caixa("Mostrar FPS", GraphicsSettings.MostrarFps, v => GraphicsSettings.MostrarFps = v);
                Caixa("Mapa cinza", GraphicsSettings.MapaCinza, v => GraphicsSettings.MapaCinza = v);
                Caixa("Esconder objetos do mapa", GraphicsSettings.EscondeObjetos, v => GraphicsSettings.EscondeObjetos = v);
                Volume("Meus efeitos", EvneVik.Effects.EffectManager.OpacidadeMinha, v => EvneVik.Effects.EffectManager.OpacidadeMinha = v, 0.1f);
                Volume("Efeitos dos outros", EvneVik.Effects.EffectManager.OpacidadeAlheia, v => EvneVik.Effects.EffectManager.OpacidadeAlheia = v, 0.1f);
                // Renderers are matched by Codigo; choosing one stores its code and calls Restart
                // with the scene tree, as the row label warns.
                Escolha("Renderizador (reinicia o jogo)", Array.ConvertAll(GraphicsSettings.Renderers, r => r.Rotulo), Array.FindIndex(GraphicsSettings.Renderers, r => r.Codigo == GraphicsSettings.ChosenRenderer),
                    i => { GraphicsSettings.SetRenderer(GraphicsSettings.Renderers[i].Codigo); GraphicsSettings.Restart(GetTree()); });
                break;
            case 1:
                // Muting here applies the audio at once, as ToggleMute does.
                Caixa("Sem som", AudioSettings.Muted, v => { AudioSettings.Muted = v; AudioSettings.Apply(); });
                Volume("Volume geral", AudioSettings.Master, v => AudioSettings.Master = v);
                Volume("Efeitos", AudioSettings.Effects, v => AudioSettings.Effects = v);
                Volume("Clima", AudioSettings.Weather, v => AudioSettings.Weather = v);
                Volume("Musica", AudioSettings.Music, v => AudioSettings.Music = v);
                Caixa("Sons da interface", GraphicsSettings.UiSounds, v => GraphicsSettings.UiSounds = v);
                // Click and confirm sounds share one label list and are matched by file name in
                // UiSoundFiles; after the choice is stored, SoundManager.PlayButton is called so
                // the sound plays.
                Escolha("Som do clique", GraphicsSettings.UiSoundLabels, Array.IndexOf(GraphicsSettings.UiSoundFiles, GraphicsSettings.UiClickSound), i => { GraphicsSettings.UiClickSound = GraphicsSettings.UiSoundFiles[i]; Effects.SoundManager.PlayButton(false, true); });
                Escolha("Som de confirmacao", GraphicsSettings.UiSoundLabels, Array.IndexOf(GraphicsSettings.UiSoundFiles, GraphicsSettings.UiConfirmSound), i => { GraphicsSettings.UiConfirmSound = GraphicsSettings.UiSoundFiles[i]; Effects.SoundManager.PlayButton(true, true); });
                Caixa("Passos", GraphicsSettings.PassosSom, v => GraphicsSettings.PassosSom = v);
                break;
            case 2:
                Escolha("Camera", GraphicsSettings.CameraLabels, GraphicsSettings.CameraStyle, v => GraphicsSettings.CameraStyle = v);
                Caixa("Inverter giro da camera", GraphicsSettings.InverterGiro, v => GraphicsSettings.InverterGiro = v);
                Caixa("Inverter zoom", GraphicsSettings.InverterZoom, v => GraphicsSettings.InverterZoom = v);
                Caixa("Andar pelo teclado", GraphicsSettings.AndarPeloTeclado, v => GraphicsSettings.AndarPeloTeclado = v);
                Caixa("Barras de HP/SP sobre a cabeca", GraphicsSettings.UnitBars, v => GraphicsSettings.UnitBars = v);
                Caixa("Nome do jogador so ao apontar", GraphicsSettings.PlayerNamesOnHover, v => GraphicsSettings.PlayerNamesOnHover = v);
                Caixa("Nome dos monstros", GraphicsSettings.MonstroInfo, v => GraphicsSettings.MonstroInfo = v);
                Caixa("IA dos companheiros", GraphicsSettings.IaCompanheiro, v => GraphicsSettings.IaCompanheiro = v);
                Caixa("Efeito de morte", GraphicsSettings.EfeitoMorte, v => GraphicsSettings.EfeitoMorte = v);
                Caixa("Presenca no Discord", GraphicsSettings.DiscordPresenca, v => GraphicsSettings.DiscordPresenca = v);
                Escolha("Daltonismo", GraphicsSettings.DaltonismoLabels, GraphicsSettings.Daltonismo, v => GraphicsSettings.Daltonismo = v);
                break;
            default:
                // Index 1 is the dark theme; after applying it, the HUD's classic mode is
                // reapplied through Hud.Instance if a HUD exists.
                Escolha("Tema", new[] { "Claro", "Escuro" }, UiTheme.Escuro ? 1 : 0, v => { UiTheme.Aplicar(v == 1 ? "escuro" : "claro"); Hud.Instance?.AplicarModoClassico(); });
                Escolha("Escala da interface", Array.ConvertAll(Escalas, s => $"{s * 100:0}%"),
                    Array.IndexOf(Escalas, UiTheme.Scale), i => UiTheme.SetScale(Escalas[i]));
                // Languages are listed by Nome and matched against Lang.Language by Codigo.
                Escolha("Idioma", Array.ConvertAll(Lang.Languages, l => l.Nome), Array.FindIndex(Lang.Languages, l => l.Codigo == Lang.Language), i => Lang.SetLanguage(Lang.Languages[i].Codigo));
                Caixa("Modo classico", GraphicsSettings.ModoClassico, v => { GraphicsSettings.ModoClassico = v; Hud.Instance?.AplicarModoClassico(); });
                Caixa("Minimapa redondo", GraphicsSettings.MinimapaRedondo, v => GraphicsSettings.MinimapaRedondo = v);
                break;
        }
        // The tab strip is painted rather than made of nodes, so it must be redrawn to move the
        // highlight to the new _aba.
        QueueRedraw();
    }
}
