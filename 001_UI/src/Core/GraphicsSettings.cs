/*
 * Holds the client's graphics, interface and sound options as static state, copies them to and
 * from the "graphics" section of a Godot ConfigFile through Load and Save, and pushes them into
 * the engine. ApplyPreset and SetSpriteSmoothing change groups of values, and AplicarUltraLeve
 * adds the low-memory mode on top of them. ApplyViewport, ApplyWindowMode and AplicarTamanhoJanela
 * copy the current values onto the viewport, the frame cap and the window. The renderer choice is
 * kept separately in an override.cfg whose path APath picks, and it only takes effect after
 * Restart starts a new process. Two property setters and SetSpriteSmoothing notify other code at
 * once, while Load writes fields directly and notifies nothing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Godot;
using EvneVik.World;
using EvneVik.Render;

namespace EvneVik.Core;

/// <summary>
/// Static class with no instance state, so every reader and writer shares one copy of each option
/// for the whole process.
/// </summary>
public static class GraphicsSettings
{
    /// <summary>
    /// Plain flags with no logic here; Load and Save persist each one under the "graphics" section.
    /// </summary>
    public static bool ModoClassico;
    public static bool InverterGiro;
    public static bool InverterZoom;
    public static bool AndarPeloTeclado;
    public static bool UltraLeve;
    /// <summary>
    /// Only persisted by Load and Save; nothing in this class reads it.
    /// </summary>
    public static bool UltraLeveAuto;
    public static bool SetupAberto;
    // 0 = Janela, 1 = Tela cheia
    public static int WindowMode;
    // Janela sem foco (jogo em segundo plano).
    public static bool EmSegundoPlano;
    /* Qualidade do sprite dos personagens/monstros:
       0 Original (pixelado) / 1 Suavizado / 2 HD (xBR)
       / 3 HD anime (rapido) / 4 HD anime (detalhado) */
    public static int SpriteSmoothing = 1; // efetivo = cfg "sprites2"
    /// <summary>
    /// Backing fields for MapaCinza and EscondeObjetos. Load and Save access them directly, so
    /// loading a value does not run the reapply calls in those setters.
    /// </summary>
    private static bool mapaCinza, escondeObjetos;
    /* 0 = Desligado, 1 = FXAA, 2 = SMAA, 3 = MSAA 4x + SMAA. */
    public static int Antialias = 1;
    // 0 = Original do RO, 1 = Remaster, 2 = Cinematico.
    public static int Visual = 1;
    // Resolucao de renderizacao 3D (fator sobre a janela; 2 = 4x os pixels).
    public static float RenderScale = 1f;
    // Nitidez do upscaling.
    public static float Sharpness = 0.35f;
    // Reflexo na agua: 0 Desligado / 1 Normal (meia res) / 2 Alto (cheia)
    public static int Reflections = 0;

    /// <summary>
    /// Not written by Save or read by Load, so these three start as false on every run.
    /// </summary>
    public static bool ShowMouth = false;
    public static bool ShowEars = false;
    public static bool ShowBrows = false;
    // 0 = classica (camera de cima); 1 = atras do ombro.
    public static readonly string[] CameraLabels = { "Classica (de cima)", "Atras do ombro" };
    public static bool UnitBars = true; // barras de HP/SP sobre a cabeca
    public static bool PlayerNamesOnHover = true; // nome do jogador so aparece ao apontar
    public static bool MonstroInfo = true; // tag com o nome do monstro
    // Textura comprimida: bem menos memoria de GPU, imagem levemente pior.
    // Desligado por padrao; o ULTRA LEVE liga.
    public static bool CompressTextures = false;
    public static bool UiSounds = true; // som UI (confirmacao/switch)
    public static bool PassosSom = true; // passos do personagem
    public static bool IaCompanheiro = true; // IA dos companheiros
    public static bool DiscordPresenca = true; // presenca no Discord
    /* Sombra desenhada por personagem x sombra embutida no sprite. */
    public static bool SombraDesenhada = true;

    /* Efeito de quando o monstro morre. */
    public static bool EfeitoMorte = true;
    /* Icones HD x icones do client oficial. */
    public static bool IconesHd = true;
    /* Texturas HD dos mapas, desligadas por padrao. */
    public static bool MapasHd = false;
    /// <summary>
    /// ApplyPreset turns this off in presets 0 and 1 and on in the top preset; presets 2 and 3
    /// leave it as it was.
    /// </summary>
    public static bool CicloDiaNoite = true;
    /* Minimapa redondo por padrao. */
    public static bool MinimapaRedondo = true;
    /* Luzes dinamicas dos mapas. */
    public static bool LuzesDoMapa = true;
    /* Neblina oficial dos mapas. */
    public static bool NeblinaOficial = true;
    /* Luz no chao na base dos personagens, monstros e NPCs. */
    public static bool LuzDoChaoNosPersonagens = true;
    public static bool MostrarFps = false; // mostra o FPS na tela
    /// <summary>
    /// Load and Save persist this and the other Lgp values; the ranges of the integer ones are
    /// enforced only in Load.
    /// </summary>
    public static bool Lgp = false;
    public static int LgpQuadrado = 5; // 1..18
    public static bool LgpQuadradoLigado = false;
    public static bool LgpCirculo = true;
    public static bool LgpAoes = true;
    public static int LgpCirculoRaio = 0; // 0..20 células a mais
    /// <summary>
    /// Load clamps this to 0 through DaltonismoLabels.Length - 1, so the label array sets the valid
    /// range.
    /// </summary>
    public static int Daltonismo = 0; // 0=Desl/1=Protanopia/2=Deuteranopia/3=Tritanopia
    public static readonly string[] DaltonismoLabels = { "Desligado", "Protanopia (vermelho)", "Deuteranopia (verde)", "Tritanopia (azul)" };
    public static int CursorGrowth = 10; // 0..100
    // Sons da UI. O ultimo entry ("") e o som original do jogo.
    public static readonly string[] UiSoundFiles = { "click_001", "click_002", "click_003", "click_004", "click_005", "tick_001", "tick_002", "tick_004", "select_001", "select_002", "select_003", "select_004", "select_005", "select_006", "select_007", "select_008", "switch_001", "switch_002", "switch_003", "switch_004", "switch_005", "switch_006", "switch_007", "toggle_001", "toggle_002", "toggle_003", "toggle_004", "pluck_001", "pluck_002", "glass_001", "glass_002", "glass_003", "confirmation_001", "confirmation_002", "confirmation_003", "confirmation_004", "" };
    /// <summary>
    /// Builds a new array on each access, one label per entry of UiSoundFiles in the same order, so
    /// an index chosen in a list of labels picks the file at that index. Example: "click_001"
    /// becomes "click 001", and the final "" becomes "Original do Ragnarok".
    /// </summary>
    public static string[] UiSoundLabels =>
        Array.ConvertAll(UiSoundFiles, c => c == "" ? "Original do Ragnarok" : c.Replace('_', ' '));
    /// <summary>
    /// Load accepts any string stored for this key, without checking it against UiSoundFiles.
    /// </summary>
    public static string UiClickSound = "click_002";
    public static string UiConfirmSound = "select_002";
    public static float Brightness = 1.0f; // gama emulado, 0.6..1.5
    // Clima: quantas gotas/flocos. 0=Baixo / 1=Medio / 2=Alto.
    public static int WeatherQuality = 1;
    /* Fator do numero de gotas/flocos por qualidade. */
    public static float WeatherScale =>
        WeatherQuality == 0 ? 0.3f : WeatherQuality == 1 ? 0.6f : 1f;
    /// <summary>
    /// Index i labels WeatherQuality i, which Load clamps to 0..2. In WeatherScale, 0 gives 0.3, 1
    /// gives 0.6, and any other value gives 1.
    /// </summary>
    public static readonly string[] WeatherLabels = { "Baixo (mais leve)", "Medio", "Alto (chuva densa)" };
    /* Cap de FPS (0 = sem limite) e o VSync. */
    public static int MaxFps = 0;
    /// <summary>
    /// ApplyViewport and ApplyWindowMode copy this to the window's VSync mode.
    /// </summary>
    public static bool VSync = false;
    /// <summary>
    /// Steps offered for MaxFps. Load only rejects negative values, so a saved value such as 75 is
    /// kept even though it is not in this list.
    /// </summary>
    public static readonly int[] FpsSteps =
        { 0, 30, 60, 90, 144 }; // 0 = sem limite
    // Presets (ApplyPreset): 0 Muito baixa / 1 Baixa / 2 Media / 3 Alta / 4 Ultra.
    public static readonly string[] PresetLabels =
        { "Muito baixa", "Baixa", "Media", "Alta", "Ultra" };
    /// <summary>
    /// Index i labels SpriteSmoothing i; SetSpriteSmoothing and Load both clamp that value to 0..4
    /// to match the five entries.
    /// </summary>
    public static readonly string[] SpriteLabels =
        { "Original (pixelado)", "Suavizado (2x)", "HD (xBR)", "HD Anime (rapido)", "HD Anime (detalhado)" };
    /* AA usa ScreenSpaceAA (FXAA/SMAA) e Viewport.Msaa3D (4x). */
    public static readonly string[] AaLabels =
        { "Desligado", "FXAA", "SMAA", "MSAA 4x + SMAA" };
    // Resolução de renderização (0.5..2.0)
    public static readonly float[] ScaleSteps =
        { 0.5f, 0.75f, 1f, 1.25f, 1.5f, 2.0f };
    // Reflexo na agua
    public static readonly string[] ReflectionLabels =
        { "Desligado", "Normal (meia resolucao)", "Alto (resolucao cheia)" };
    // Visual: Original (sem tratamento) / Remaster (padrão) / Cinematico (+profundidade)
    public static readonly string[] VisualLabels = { "Original do RO", "Remaster (brilho e cores)", "Cinematico (+ profundidade)" };
    // Renderers oferecidos no setup (a troca so vale no proximo start).
    public static readonly (string Codigo, string Rotulo)[] Renderers =
    {
        ("d3d12", "DirectX 12"),
        ("vulkan", "Vulkan"),
    };
    /// <summary>
    /// Index i labels WindowMode i, which Load clamps to 0..1 and ApplyWindowMode reads as windowed
    /// or fullscreen.
    /// </summary>
    public static readonly string[] WindowModeLabels = { "Janela", "Tela cheia" };
    /// <summary>
    /// Has no field of its own and reads and writes CameraRig.EstiloAtual, clamping first; setting
    /// 5 stores style 1 and setting -2 stores style 0.
    /// </summary>
    public static int CameraStyle { get => (int)CameraRig.EstiloAtual; set => CameraRig.EstiloAtual = (CameraRig.Estilo)Math.Clamp(value, 0, 1); }
    /// <summary>
    /// Returns early when the value does not change, so assigning the same value again does not
    /// call GroundBuilder.AplicarCinza.
    /// </summary>
    public static bool MapaCinza { get => mapaCinza; set { if (mapaCinza == value) return; mapaCinza = value; GroundBuilder.AplicarCinza(); } }
    /// <summary>
    /// Same pattern as MapaCinza: MapView.AplicarObjetos runs only when the value actually flips.
    /// </summary>
    public static bool EscondeObjetos { get => escondeObjetos; set { if (escondeObjetos == value) return; escondeObjetos = value; MapView.AplicarObjetos(); } }

    // FPS alvo quando a janela perde o foco (jogo em 2.o plano).
    public const int FpsEmSegundoPlano = 30;
    // Teto de pixels de render acima da escala 1 (2560x1440).
    private const float TetoPixels = 2560f * 1440f;
    /* FPS efetivo: em 2.o plano limita a 30. Honra o cap do usuario quando
       ele for menor. */
    public static int FpsAgora =>
        EmSegundoPlano ? (MaxFps != 0 ? Math.Min(MaxFps, FpsEmSegundoPlano) : FpsEmSegundoPlano) : MaxFps;
    /// <summary>
    /// Raised only by SetSpriteSmoothing after SpriteVersion has been incremented. RefreshSprites
    /// increments the version without raising it.
    /// </summary>
    public static event Action SpritesChanged;
    /// <summary>
    /// Counter that only grows; SetSpriteSmoothing and RefreshSprites each add one, and nothing in
    /// this class resets it.
    /// </summary>
    public static int SpriteVersion { get; private set; }

    /// <summary>
    /// Index 0 is the ultra-light mode and returns early after setting its own list. Indexes 1 to 3
    /// first clear CompressTextures and EfeitosMinimos, and any other value, negatives included,
    /// falls to the Ultra branch. Fields a branch does not name keep their current value; for
    /// example, preset 2 leaves LuzesDoMapa untouched.
    /// </summary>
    public static void ApplyPreset(int p)
    {
        // Set before either branch, so that AplicarUltraLeve sees the new mode: true only for
        // preset 0.
        UltraLeve = p == 0;
        if (p == 0)
        {
            Visual = 0;
            Reflections = 0;
            Antialias = 0;
            RenderScale = 0.5f;
            WeatherQuality = 0;
            // Goes through SetSpriteSmoothing rather than the field, so loaded sprites are told
            // about the change.
            SetSpriteSmoothing(0);
            LuzesDoMapa = false;
            CicloDiaNoite = false;
            SombraDesenhada = false;
            MapasHd = false;
            IconesHd = false;
            EfeitoMorte = false;
            NeblinaOficial = false;
            LuzDoChaoNosPersonagens = false;
            CompressTextures = true;
            // Only this preset sets MaxFps, so moving from preset 0 to a higher preset keeps the
            // 30 FPS cap.
            MaxFps = 30;
            EvneVik.Effects.EffectManager.EfeitosMinimos = true;
            // Sets the 192 MiB sprite limit; the two flags it forces were already set above.
            AplicarUltraLeve();
            return;
        }
        // Cleared before AplicarUltraLeve runs, because that method can only turn these on and
        // never off.
        CompressTextures = false;
        EvneVik.Effects.EffectManager.EfeitosMinimos = false;
        // With UltraLeve now false this only raises SpriteTextures.LimiteBytes back to 1024 MiB.
        AplicarUltraLeve();
        switch (p)
        {
            case 1:
                Visual = 0;
                Reflections = 0;
                Antialias = 0;
                RenderScale = 0.75f;
                WeatherQuality = 0;
                SetSpriteSmoothing(0);
                LuzesDoMapa = false;
                CicloDiaNoite = false;
                SombraDesenhada = false;
                MapasHd = false;
                break;
            case 2:
                Visual = 0;
                Reflections = 0;
                Antialias = 1;
                RenderScale = 1f;
                WeatherQuality = 0;
                SetSpriteSmoothing(1);
                break;
            case 3:
                Visual = 1;
                Reflections = 0;
                Antialias = 1;
                RenderScale = 1f;
                WeatherQuality = 1;
                SetSpriteSmoothing(2);
                break;
            default:
                Visual = 2;
                Reflections = 2;
                Antialias = 0;
                RenderScale = 2f;
                WeatherQuality = 2;
                SetSpriteSmoothing(4);
                LuzesDoMapa = true;
                CicloDiaNoite = true;
                SombraDesenhada = true;
                MapasHd = false;
                IconesHd = true;
                EfeitoMorte = true;
                break;
        }
    }

    /// <summary>
    /// Sets the sprite texture byte limit to 192 MiB in ultra-light mode and 1024 MiB otherwise,
    /// which is 1073741824 bytes. It only forces EfeitosMinimos and CompressTextures to true;
    /// leaving ultra-light mode does not clear them, so callers that leave the mode clear them
    /// first, as ApplyPreset does.
    /// </summary>
    public static void AplicarUltraLeve()
    {
        SpriteTextures.LimiteBytes = (UltraLeve ? 192L : 1024L) * 1024L * 1024L;
        if (UltraLeve)
        {
            EvneVik.Effects.EffectManager.EfeitosMinimos = true;
            CompressTextures = true;
        }
    }

    /// <summary>
    /// Clamps the value to 0..4, so 9 becomes 4 and -1 becomes 0.
    /// </summary>
    public static void SetSpriteSmoothing(int v)
    {
        v = Math.Clamp(v, 0, 4);
        // An unchanged value returns before the version and event, so listeners are not called for
        // nothing.
        if (v == SpriteSmoothing) return;
        SpriteSmoothing = v;
        // HD anime liga a IA de sprites
        if (v >= 3) IaAnime.Iniciar();
        // aplica a todo sprite ja carregado
        SpriteVersion++;
        // Runs after SpriteVersion++, so a handler that reads SpriteVersion already sees the new
        // number.
        SpritesChanged?.Invoke();
    }
    /* Fator real de renderizacao: abaixo de 1 nao vale no opengl3_angle;
       acima de 1 fica limitado a 2560x1440 pixels de render. */
    public static float EffectiveRenderScale(Viewport vp)
    {
        // On the opengl3_angle driver a scale below 1 is replaced by 1. Above 1 the window is
        // capped to TetoPixels render pixels. Example: a 1920x1080 window has 2073600 pixels, so
        // sqrt(3686400 / 2073600) is about 1.333, and a RenderScale of 2 comes out as about 1.333.
        if (RenderScale < 1f && CurrentRenderer == "opengl3_angle") return 1f;
        if (RenderScale <= 1f) return RenderScale;
        var tam = vp.GetVisibleRect().Size;
        // At least 1, so a zero-sized viewport does not divide by zero.
        float max = Math.Max(1f, tam.X * tam.Y);
        float teto = Mathf.Sqrt(TetoPixels / max); // o multiplicador deixa de pesar acima do cap
        // The outer Max keeps the result at 1 or above. For a 3840x2160 window the cap works out
        // to 0.75, so a setting above 1 returns 1 and is never pushed below native resolution.
        return Math.Max(1f, Math.Min(RenderScale, teto));
    }

    /// <summary>
    /// Copies antialiasing, 3D scaling, frame cap and VSync onto the viewport and engine. It reads
    /// the current values on each call, so later changes to Antialias, RenderScale, MaxFps or
    /// EmSegundoPlano only take effect when this runs again. A null viewport is ignored.
    /// </summary>
    public static void ApplyViewport(Viewport vp)
    {
        if (vp == null) return;
        // MSAA is enabled only for option 3; options 1 and 2 use the screen-space pass alone.
        vp.Msaa3D = Antialias == 3 ? Viewport.Msaa.Msaa4X : Viewport.Msaa.Disabled;
        vp.ScreenSpaceAA = Antialias switch
        {
            1 => Viewport.ScreenSpaceAAEnum.Fxaa,
            2 or 3 => Viewport.ScreenSpaceAAEnum.Fxaa, // o Godot 4.4 não tem SMAA
            _ => Viewport.ScreenSpaceAAEnum.Disabled,
        };
        vp.Scaling3DMode = Viewport.Scaling3DModeEnum.Bilinear;
        vp.Scaling3DScale = EffectiveRenderScale(vp);
        // Uses FpsAgora rather than MaxFps, so the background cap applies while EmSegundoPlano is
        // true. Example: MaxFps 144 in the background gives 30, MaxFps 20 gives 20, and MaxFps 0
        // gives 30.
        Engine.MaxFps = FpsAgora;
        var vsync = VSync ? DisplayServer.VSyncMode.Enabled : DisplayServer.VSyncMode.Disabled;
        // The VSync mode is only written when it differs from the current one.
        if (DisplayServer.WindowGetVsyncMode() != vsync)
            DisplayServer.WindowSetVsyncMode(vsync);
    }

    /* Nome do driver de renderizacao em uso. */
    public static string CurrentRenderer => RenderingServer.GetCurrentRenderingDriverName();
    /// <summary>
    /// The editor uses the project's override.cfg; otherwise the file lives in the user data folder
    /// when ClientConfig.NoCelular is set, or in the ClientConfig.AoLadoDoJogo folder.
    /// </summary>
    private static string APath() => OS.HasFeature("editor")
        ? ProjectSettings.GlobalizePath("res://override.cfg")
        : ClientConfig.NoCelular
            ? ProjectSettings.GlobalizePath("user://override.cfg")
            : Path.Combine(ClientConfig.AoLadoDoJogo, "override.cfg");
    /// <summary>
    /// Reads the file from disk on each access. With no readable file, or no driver key in it, the
    /// result is the driver in use now. Only the key with the ".windows" suffix is consulted.
    /// </summary>
    public static string ChosenRenderer
    {
        get
        {
            /* Sem override.cfg = o renderer em uso. */
            var cfg = new ConfigFile();
            if (cfg.Load(APath()) == Error.Ok)
                return (string)cfg.GetValue("rendering", "rendering_device/driver.windows", CurrentRenderer);
            return CurrentRenderer;
        }
    }
    /// <summary>
    /// If the file cannot be loaded, the ConfigFile stays empty and the save writes a file holding
    /// only this key. When it loads, the other keys in the file are kept. The new driver is only
    /// used after a restart.
    /// </summary>
    public static void SetRenderer(string code)
    {
        var cfg = new ConfigFile();
        cfg.Load(APath());
        cfg.SetValue("rendering", "rendering_device/driver.windows", code);
        cfg.Save(APath());
    }

    /// <summary>
    /// Does nothing when ClientConfig.NoCelular is set. Otherwise it starts a copy of the same
    /// executable with the engine arguments and then quits this tree.
    /// </summary>
    public static void Restart(SceneTree tree)
    {
        if (ClientConfig.NoCelular) return;
        var args = new List<string>(OS.GetCmdlineArgs());
        string[] user = OS.GetCmdlineUserArgs();
        // User arguments come back from a separate call, so they are added again after "--" for
        // the new process to see them as user arguments too.
        if (user.Length > 0)
        {
            args.Add("--");
            args.AddRange(user);
        }
        OS.CreateProcess(OS.GetExecutablePath(), args.ToArray());
        tree.Quit();
    }

    /// <summary>
    /// VSync is set again right after a mode change. In windowed mode AplicarTamanhoJanela runs on
    /// every call, and it returns early when the size already matches.
    /// </summary>
    public static void ApplyWindowMode()
    {
        var wanted = WindowMode == 1 ? DisplayServer.WindowMode.Fullscreen : DisplayServer.WindowMode.Windowed;
        if (DisplayServer.WindowGetMode() != wanted)
        {
            DisplayServer.WindowSetMode(wanted);
            // Same VSync value as ApplyViewport, reapplied here because the window was just
            // switched.
            DisplayServer.WindowSetVsyncMode(VSync ? DisplayServer.VSyncMode.Enabled : DisplayServer.VSyncMode.Disabled);
        }
        if (wanted == DisplayServer.WindowMode.Windowed) AplicarTamanhoJanela();
    }

    /* Resolucao da janela no modo janela; tela cheia ignora. Vazio = nao
       mexe no tamanho. Limita a area util da tela e recentraliza. */
    public static string TamanhoJanela = "";
    /// <summary>
    /// Offered sizes in the "WxH" form that AplicarTamanhoJanela parses. Any string of that form
    /// loads, not only these.
    /// </summary>
    public static readonly string[] TamanhosJanela =
    {
        "1024x768", "1280x720", "1366x768", "1600x900", "1920x1080", "2560x1440"
    };
    /// <summary>
    /// Parses TamanhoJanela as "WxH"; null, empty or malformed text returns without resizing.
    /// Example: "1920x1080" on a usable area of 1920x1040 at (0,0) gives a size of 1920x1008,
    /// centred at (0,16).
    /// </summary>
    public static void AplicarTamanhoJanela()
    {
        var partes = (TamanhoJanela ?? "").Split('x');
        if (partes.Length != 2 || !int.TryParse(partes[0], out int w) || !int.TryParse(partes[1], out int h))
            return;
        var tela = DisplayServer.ScreenGetUsableRect(DisplayServer.WindowGetCurrentScreen());
        // 32 pixels of height are kept back from the usable area.
        var tam = new Vector2I(Math.Min(w, tela.Size.X), Math.Min(h, tela.Size.Y - 32));
        // Returns early when the size already matches, so the window is not moved back to the
        // centre.
        if (DisplayServer.WindowGetSize() == tam) return;
        DisplayServer.WindowSetSize(tam);
        DisplayServer.WindowSetPosition(tela.Position + (tela.Size - tam) / 2);
    }

    /// <summary>
    /// Reads values into the fields, falling back to the current value when a key is absent, and
    /// clamps the numeric ones. It calls no engine or notify method except AplicarUltraLeve, so
    /// callers must apply the viewport, window and sprites afterwards.
    /// </summary>
    public static void Load(ConfigFile cfg)
    {
        /* Chave nova e `sprites2`; a antiga (`sprites`) eh legado, mapeada
         * nos valores novos de SpriteSmoothing. */
        if (cfg.HasSectionKey("graphics", "sprites2"))
        {
            // Assigned directly instead of through SetSpriteSmoothing, so SpriteVersion,
            // SpritesChanged and IaAnime.Iniciar are not triggered by loading.
            SpriteSmoothing = Math.Clamp((int)cfg.GetValue("graphics", "sprites2", SpriteSmoothing), 0, 4);
        }
        else if (cfg.HasSectionKey("graphics", "sprites"))
        {
            // Maps the legacy scale to the new one: 0 or below gives 0, 1 gives 1, 6 gives 3, 7
            // gives 4, and any other value, such as 2 or 5, gives 2.
            int legado = (int)cfg.GetValue("graphics", "sprites", 1);
            SpriteSmoothing = legado switch
            {
                <= 0 => 0, // Original (Point)
                1 => 1, // Suavizado (Bilinear+mipmap)
                6 => 3, // HD anime (rapido)
                7 => 4, // HD anime (detalhado)
                _ => 2, // HD (xBRz)
            };
        }
        Antialias = Math.Clamp((int)cfg.GetValue("graphics", "antialias", Antialias), 0, 3);
        // Floats come back from the ConfigFile as doubles, so they are unboxed as double and then
        // narrowed.
        RenderScale = Mathf.Clamp((float)(double)cfg.GetValue("graphics", "render_scale", RenderScale), 0.5f, 2.0f);
        Sharpness = Mathf.Clamp((float)(double)cfg.GetValue("graphics", "sharpness", Sharpness), 0f, 1f);
        Visual = Math.Clamp((int)cfg.GetValue("graphics", "visual", Visual), 0, 2);
        ModoGrafico.Escolhido = (string)cfg.GetValue("graphics", "modo_grafico", ModoGrafico.Escolhido);
        ModoGrafico.TrocouAmd = (bool)cfg.GetValue("graphics", "leve_dx_amd", false);
        ModoGrafico.TrocouAmdVk = (bool)cfg.GetValue("graphics", "leve_vk_amd", false);
        ModoGrafico.SaiuVkIntegrada = (bool)cfg.GetValue("graphics", "saiu_vk_integrada", false);
        Reflections = Math.Clamp((int)cfg.GetValue("graphics", "reflections", Reflections), 0, 2);
        // Missing keys fall back to 0 here instead of the current style, and the CameraStyle
        // setter clamps the value.
        CameraStyle = (int)cfg.GetValue("graphics", "camera_style", 0);
        UnitBars = (bool)cfg.GetValue("graphics", "unit_bars", UnitBars);
        PlayerNamesOnHover = (bool)cfg.GetValue("graphics", "names_on_hover", PlayerNamesOnHover);
        MonstroInfo = (bool)cfg.GetValue("graphics", "monstro_info", MonstroInfo);
        UiSounds = (bool)cfg.GetValue("graphics", "ui_sounds", UiSounds);
        PassosSom = (bool)cfg.GetValue("graphics", "passos_som", PassosSom);
        IaCompanheiro = (bool)cfg.GetValue("graphics", "ia_companheiro", IaCompanheiro);
        DiscordPresenca = (bool)cfg.GetValue("graphics", "discord", DiscordPresenca);
        UltraLeve = (bool)cfg.GetValue("graphics", "ultra_leve", UltraLeve);
        UltraLeveAuto = (bool)cfg.GetValue("graphics", "ultra_leve_auto", UltraLeveAuto);
        SetupAberto = (bool)cfg.GetValue("graphics", "setup_aberto", SetupAberto);
        CompressTextures = (bool)cfg.GetValue("graphics", "comprimir_texturas", CompressTextures);
        EvneVik.Effects.EffectManager.EfeitosMinimos = (bool)cfg.GetValue("graphics", "efeitos_minimos", EvneVik.Effects.EffectManager.EfeitosMinimos);
        // Runs after ultra_leve, comprimir_texturas and efeitos_minimos are read. In ultra-light
        // mode both flags end up true even if they were saved as false, and the sprite limit
        // follows the loaded mode.
        AplicarUltraLeve();
        ModoClassico = (bool)cfg.GetValue("graphics", "modo_classico", ModoClassico);
        EvneVik.UI.JanelaBasica.MenuAberto = (bool)cfg.GetValue("graphics", "classico_menu", EvneVik.UI.JanelaBasica.MenuAberto);
        EvneVik.UI.JanelaBasica.Compacta = (bool)cfg.GetValue("graphics", "classico_compacta", EvneVik.UI.JanelaBasica.Compacta);
        SombraDesenhada = (bool)cfg.GetValue("graphics", "sombra_desenhada", SombraDesenhada);
        EfeitoMorte = (bool)cfg.GetValue("graphics", "efeito_morte", EfeitoMorte);
        IconesHd = (bool)cfg.GetValue("graphics", "icones_hd", IconesHd);
        MapasHd = (bool)cfg.GetValue("graphics", "mapas_hd", MapasHd);
        CicloDiaNoite = (bool)cfg.GetValue("graphics", "ciclo_dia_noite", CicloDiaNoite);
        InverterGiro = (bool)cfg.GetValue("graphics", "inverter_giro", InverterGiro);
        MinimapaRedondo = (bool)cfg.GetValue("graphics", "minimapa_redondo", MinimapaRedondo);
        InverterZoom = (bool)cfg.GetValue("graphics", "inverter_zoom", InverterZoom);
        AndarPeloTeclado = (bool)cfg.GetValue("graphics", "andar_teclado", AndarPeloTeclado);
        LuzesDoMapa = (bool)cfg.GetValue("graphics", "luzes_do_mapa", LuzesDoMapa);
        NeblinaOficial = (bool)cfg.GetValue("graphics", "neblina_oficial", NeblinaOficial);
        LuzDoChaoNosPersonagens = (bool)cfg.GetValue("graphics", "luz_do_chao_personagens", LuzDoChaoNosPersonagens);
        // Writes the backing fields, bypassing the setters, so GroundBuilder and MapView are not
        // called during load.
        mapaCinza = (bool)cfg.GetValue("graphics", "mapa_cinza", mapaCinza);
        escondeObjetos = (bool)cfg.GetValue("graphics", "mapa_sem_objetos", escondeObjetos);
        MostrarFps = (bool)cfg.GetValue("graphics", "mostrar_fps", MostrarFps);
        Lgp = (bool)cfg.GetValue("graphics", "lgp", Lgp);
        LgpQuadrado = Math.Clamp((int)cfg.GetValue("graphics", "lgp_quadrado", LgpQuadrado), 1, 18);
        LgpQuadradoLigado = (bool)cfg.GetValue("graphics", "lgp_quadrado_ligado", LgpQuadradoLigado);
        LgpCirculo = (bool)cfg.GetValue("graphics", "lgp_circulo", LgpCirculo);
        LgpAoes = (bool)cfg.GetValue("graphics", "lgp_aoes", LgpAoes);
        LgpCirculoRaio = Math.Clamp((int)cfg.GetValue("graphics", "lgp_circulo_raio", LgpCirculoRaio), 0, 20);
        Daltonismo = Mathf.Clamp((int)cfg.GetValue("graphics", "daltonismo", Daltonismo), 0, DaltonismoLabels.Length - 1);
        CursorGrowth = Math.Clamp((int)cfg.GetValue("graphics", "cursor_growth", CursorGrowth), 0, 100);
        UiClickSound = (string)cfg.GetValue("graphics", "ui_click_sound", UiClickSound);
        UiConfirmSound = (string)cfg.GetValue("graphics", "ui_confirm_sound", UiConfirmSound);
        Brightness = Mathf.Clamp((float)(double)cfg.GetValue("graphics", "brightness", Brightness), 0.6f, 1.5f);
        WeatherQuality = Math.Clamp((int)cfg.GetValue("graphics", "weather_quality", WeatherQuality), 0, 2);
        // Only negative values are rejected; 0 means no cap.
        MaxFps = Math.Max(0, (int)cfg.GetValue("graphics", "max_fps", MaxFps));
        VSync = (bool)cfg.GetValue("graphics", "vsync", VSync);
        WindowMode = Math.Clamp((int)cfg.GetValue("graphics", "window_mode", WindowMode), 0, 1);
        TamanhoJanela = (string)cfg.GetValue("graphics", "janela_tamanho", TamanhoJanela);
    }

    /// <summary>
    /// Writes each persisted option under "graphics" in the given ConfigFile but does not write it
    /// to disk. The keys match those read by Load.
    /// </summary>
    public static void Save(ConfigFile cfg)
    {
        cfg.SetValue("graphics", "sprites2", SpriteSmoothing);
        /* Apaga a chave legada `sprites` pra ela nao ressuscitar o valor
         * velho depois. */
        if (cfg.HasSectionKey("graphics", "sprites"))
            cfg.EraseSectionKey("graphics", "sprites");
        cfg.SetValue("graphics", "antialias", Antialias);
        cfg.SetValue("graphics", "render_scale", RenderScale);
        cfg.SetValue("graphics", "sharpness", Sharpness);
        cfg.SetValue("graphics", "visual", Visual);
        cfg.SetValue("graphics", "modo_grafico", ModoGrafico.Escolhido);
        cfg.SetValue("graphics", "leve_dx_amd", ModoGrafico.TrocouAmd);
        cfg.SetValue("graphics", "leve_vk_amd", ModoGrafico.TrocouAmdVk);
        cfg.SetValue("graphics", "saiu_vk_integrada", ModoGrafico.SaiuVkIntegrada);
        cfg.SetValue("graphics", "reflections", Reflections);
        cfg.SetValue("graphics", "camera_style", CameraStyle);
        cfg.SetValue("graphics", "unit_bars", UnitBars);
        cfg.SetValue("graphics", "names_on_hover", PlayerNamesOnHover);
        cfg.SetValue("graphics", "monstro_info", MonstroInfo);
        cfg.SetValue("graphics", "ui_sounds", UiSounds);
        cfg.SetValue("graphics", "passos_som", PassosSom);
        cfg.SetValue("graphics", "ia_companheiro", IaCompanheiro);
        cfg.SetValue("graphics", "discord", DiscordPresenca);
        cfg.SetValue("graphics", "ultra_leve", UltraLeve);
        cfg.SetValue("graphics", "ultra_leve_auto", UltraLeveAuto);
        cfg.SetValue("graphics", "setup_aberto", SetupAberto);
        cfg.SetValue("graphics", "comprimir_texturas", CompressTextures);
        cfg.SetValue("graphics", "efeitos_minimos", EvneVik.Effects.EffectManager.EfeitosMinimos);
        cfg.SetValue("graphics", "modo_classico", ModoClassico);
        cfg.SetValue("graphics", "classico_menu", EvneVik.UI.JanelaBasica.MenuAberto);
        cfg.SetValue("graphics", "classico_compacta", EvneVik.UI.JanelaBasica.Compacta);
        cfg.SetValue("graphics", "sombra_desenhada", SombraDesenhada);
        cfg.SetValue("graphics", "efeito_morte", EfeitoMorte);
        cfg.SetValue("graphics", "icones_hd", IconesHd);
        cfg.SetValue("graphics", "mapas_hd", MapasHd);
        cfg.SetValue("graphics", "ciclo_dia_noite", CicloDiaNoite);
        cfg.SetValue("graphics", "inverter_giro", InverterGiro);
        cfg.SetValue("graphics", "minimapa_redondo", MinimapaRedondo);
        cfg.SetValue("graphics", "inverter_zoom", InverterZoom);
        cfg.SetValue("graphics", "andar_teclado", AndarPeloTeclado);
        cfg.SetValue("graphics", "luzes_do_mapa", LuzesDoMapa);
        cfg.SetValue("graphics", "neblina_oficial", NeblinaOficial);
        cfg.SetValue("graphics", "luz_do_chao_personagens", LuzDoChaoNosPersonagens);
        // Writes the backing fields directly, mirroring Load.
        cfg.SetValue("graphics", "mapa_cinza", mapaCinza);
        cfg.SetValue("graphics", "mapa_sem_objetos", escondeObjetos);
        cfg.SetValue("graphics", "mostrar_fps", MostrarFps);
        cfg.SetValue("graphics", "lgp", Lgp);
        cfg.SetValue("graphics", "lgp_quadrado", LgpQuadrado);
        cfg.SetValue("graphics", "lgp_quadrado_ligado", LgpQuadradoLigado);
        cfg.SetValue("graphics", "lgp_circulo", LgpCirculo);
        cfg.SetValue("graphics", "lgp_aoes", LgpAoes);
        cfg.SetValue("graphics", "lgp_circulo_raio", LgpCirculoRaio);
        cfg.SetValue("graphics", "daltonismo", Daltonismo);
        cfg.SetValue("graphics", "cursor_growth", CursorGrowth);
        cfg.SetValue("graphics", "ui_click_sound", UiClickSound);
        cfg.SetValue("graphics", "ui_confirm_sound", UiConfirmSound);
        cfg.SetValue("graphics", "brightness", Brightness);
        cfg.SetValue("graphics", "weather_quality", WeatherQuality);
        cfg.SetValue("graphics", "max_fps", MaxFps);
        cfg.SetValue("graphics", "vsync", VSync);
        cfg.SetValue("graphics", "window_mode", WindowMode);
        cfg.SetValue("graphics", "janela_tamanho", TamanhoJanela);
    }

    /* Sprites mudaram de filtro: nova versao de sprite e limpa o cache
     * de emotes do HeadIcon. */
    public static void RefreshSprites()
    {
        // Adds one to the version without raising SpritesChanged, so only code that compares
        // SpriteVersion notices.
        SpriteVersion++;
        // Also clears the HeadIcon cache, which SetSpriteSmoothing does not do.
        UI.HeadIcon.Limpar();
    }
}
