/*
 * Keeps the player's choice in Escolhido, reads the running mode from the RenderingServer in
 * Atual, and makes the two match by writing an override.cfg with Godot's rendering method and
 * drivers, then quitting with restart on exit. The card checks change Escolhido on their own and
 * save it. Like every change of choice, theirs only takes effect through that restart.
 * AplicarSePreciso compares the written file with the running mode, so a card that refuses a mode
 * gets a warning instead of another restart.
 */
using Godot;

namespace EvneVik.Core;

// o escolhido vale quando a execucao abre com ele, acima disso o jogo reinicia
public static class ModoGrafico
{
    public const string Bonito = "bonito";
    public const string Leve = "leve";
    public const string LeveDx = "leve_dx";
    public const string LeveVk = "leve_vk";

    public static string Escolhido = "";

    public static bool Valido(string modo) =>
        modo == Bonito || modo == Leve || modo == LeveDx || modo == LeveVk;

    // placa integrada: pelo tipo informado ou pelo nome da placa
    public static bool PlacaIntegrada
    {
        get
        {
            // A reported IntegratedGpu wins. Otherwise the name patterns decide, with "RX" ruling
            // out dedicated Vega cards.
            if (RenderingServer.GetVideoAdapterType() == RenderingDevice.DeviceType.IntegratedGpu)
                return true;
            string nome = RenderingServer.GetVideoAdapterName().ToUpperInvariant();
            return nome.Contains("RADEON(TM) GRAPHICS") || nome.Contains("RADEON GRAPHICS")
                || (nome.Contains("VEGA") && !nome.Contains("RX"))
                || (nome.Contains("INTEL") && (nome.Contains("UHD") || nome.Contains("IRIS")
                    || nome.Contains("HD GRAPHICS")));
        }
    }

    public static bool SaiuVkIntegrada;

    // integrada no Leve Vulkan: troca para o Leve DirectX
    public static bool SairDoVulkanEmIntegrada()
    {
        // Acts once, on Windows, when both the chosen and the running mode are Leve Vulkan on an
        // integrated card. It changes only the saved choice.
        if (!OS.HasFeature("windows") || SaiuVkIntegrada || Escolhido != LeveVk
            || Atual != LeveVk || !PlacaIntegrada)
            return false;
        SaiuVkIntegrada = true;
        Escolhido = LeveDx;
        Log.Info("Modo grafico: placa integrada (" + RenderingServer.GetVideoAdapterName()
            + ") no Leve Vulkan - trocando para o Leve DirectX");
        ClientConfig.Save();
        return true;
    }

    public static bool TrocouAmd;    // Leve OpenGL caiu em AMD
    public static bool TrocouAmdVk;  // Leve DirectX tambem leu como AMD

    // placa AMD dedicada no Leve OpenGL ou no Leve DirectX: troca para o Leve Vulkan
    public static bool TrocarLeveEmAmd()
    {
        if (!OS.HasFeature("windows"))
            return false;
        // Switches from Leve while TrocouAmd is unset, or from Leve DirectX while only TrocouAmd
        // is set. Both paths set TrocouAmdVk, so neither fires again while the flags stay set.
        bool deOpenGl = !TrocouAmd && Escolhido == Leve;
        bool deDx = TrocouAmd && !TrocouAmdVk && Escolhido == LeveDx;
        if (!deOpenGl && !deDx)
            return false;

        string placa = (RenderingServer.GetVideoAdapterVendor() + " "
            + RenderingServer.GetVideoAdapterName()).ToUpperInvariant();
        if (!placa.Contains("AMD") && !placa.Contains("ATI") && !placa.Contains("RADEON"))
            return false;
        if (PlacaIntegrada)
            return false;

        if (deOpenGl) TrocouAmd = true;
        TrocouAmdVk = true;
        Escolhido = LeveVk;
        Log.Info($"Modo grafico: placa AMD ({placa.Trim()}) no "
            + (deOpenGl ? "Leve OpenGL" : "Leve DirectX") + " - trocando para o Leve Vulkan");
        ClientConfig.Save();
        return true;
    }

    // sem placa de video (renderizando na CPU): trocar de driver nao adianta
    public static bool SemPlaca => RenderingServer.GetVideoAdapterType()
        == RenderingDevice.DeviceType.Cpu;

    public static void FicarSemPlaca()
    {
        Log.Info($"Modo grafico: rodando sem placa de video ({RenderingServer.GetVideoAdapterName()}) no \"{Atual}\" - fica assim");
        // Otherwise the running mode becomes the choice, with quality lowered unless it is Bonito,
        // and the render scale is capped: 1.0 becomes 0.75, while 0.5 stays.
        if (Escolhido == Atual)
            return;
        Escolher(Atual, true);
        GraphicsSettings.RenderScale = Mathf.Min(GraphicsSettings.RenderScale, 0.75f);
        ClientConfig.Save();
    }

    public static bool RodandoLeve => RenderingServer.GetCurrentRenderingMethod() == "gl_compatibility";

    private static string OverridePath()
    {
        if (OS.HasFeature("editor"))
            return ProjectSettings.GlobalizePath("res://override.cfg");
        return System.IO.Path.Combine(ClientConfig.AoLadoDoJogo, "override.cfg");
    }

    /// <summary>
    /// mobile maps to LeveVk, gl_compatibility over opengl3_angle to LeveDx, other gl_compatibility
    /// to Leve, and anything else to Bonito.
    /// </summary>
    public static string Atual =>
        RenderingServer.GetCurrentRenderingMethod() == "mobile" ? LeveVk
            : (RodandoLeve ? (RenderingServer.GetCurrentRenderingDriverName() == "opengl3_angle" ? LeveDx : Leve) : Bonito);

    /// <summary>
    /// Leve, for example, gives gl_compatibility with opengl3. The Windows device driver is vulkan
    /// for LeveVk or when ChosenRenderer is vulkan, and d3d12 otherwise.
    /// </summary>
    private static string Override(string modo) =>
        "[rendering]\n\n"
        + "renderer/rendering_method=\"" + (modo == Bonito ? "forward_plus" : (modo == LeveVk ? "mobile" : "gl_compatibility")) + "\"\n"
        + "rendering_device/driver.windows=\""
        + (modo == LeveVk || GraphicsSettings.ChosenRenderer == "vulkan" ? "vulkan" : "d3d12") + "\"\n"
        + "gl_compatibility/driver.windows=\"" + (modo == LeveDx ? "opengl3_angle" : "opengl3") + "\"\n";

    // rodando em GL sem o override pedir o gl_compatibility: a placa so aguenta o leve
    public static bool PlacaSoAguentaLeve
    {
        get
        {
            if (!RodandoLeve)
                return false;
            try
            {
                // Read errors give false, so only a readable file or its absence decides.
                return !System.IO.File.Exists(OverridePath())
                    || !System.IO.File.ReadAllText(OverridePath()).Contains("gl_compatibility");
            }
            catch { return false; }
        }
    }

    private static bool Gravado(string modo)
    {
        // Carriage returns are stripped and the text must match Override exactly, so a hand edit
        // or a changed ChosenRenderer counts as not written.
        try { return System.IO.File.Exists(OverridePath())
            && System.IO.File.ReadAllText(OverridePath()).Replace("\r", "") == Override(modo); }
        catch { return false; }
    }

    // escolhido pelo jogador: vale na proxima abertura
    public static void Escolher(string modo, bool ajustarQualidade)
    {
        Escolhido = modo;
        if (ajustarQualidade && modo != Bonito)
        {
            // fora do bonito: qualidade visual no minimo
            GraphicsSettings.Visual = 0;
            GraphicsSettings.Antialias = 0;
            GraphicsSettings.SetSpriteSmoothing(0);
            GraphicsSettings.Reflections = 0;
            GraphicsSettings.WeatherQuality = 0;
        }
        ClientConfig.Save();
    }

    public static bool AplicarSePreciso(SceneTree arvore)
    {
        if (ClientConfig.NoMac) // mac so tem a Metal, o override pelo driver nao vale
            return false;
        // Until Escolhido is one of the four modes, nothing is written or restarted.
        if (!Valido(Escolhido))
            return false;
        // When already running the choice, the file is refreshed if stale and no restart happens.
        if (Escolhido == Atual)
        {
            if (!Gravado(Escolhido))
                Gravar(Escolhido);
            return false;
        }
        if (Gravado(Escolhido))
        {
            // o override ja pede o escolhido e mesmo assim abriu no outro: seguir assim
            Log.Warn("Modo grafico \"" + Escolhido + "\" pedido, mas o jogo abriu no outro (a placa de video nao aceitou). Seguindo assim.");
            return false;
        }
        // If the file cannot be written, no restart is attempted, since the game would reopen in
        // the same mode.
        if (!Gravar(Escolhido))
            return false;

        Log.Info("Modo grafico: reiniciando em \"" + Escolhido + "\"");
        // Relaunches with the same command-line arguments. A return of true tells the caller the
        // tree is quitting.
        OS.SetRestartOnExit(true, OS.GetCmdlineArgs());
        arvore.Quit();
        return true;
    }

    private static bool Gravar(string modo)
    {
        try
        {
            System.IO.File.WriteAllText(OverridePath(), Override(modo));
            return true;
        }
        catch (System.Exception e)
        {
            Log.Warn("Nao consegui gravar o override.cfg: " + e.Message);
            return false;
        }
    }
}
