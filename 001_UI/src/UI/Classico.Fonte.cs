using System.Collections.Generic;
using Godot;
using EvneVik.Core;
using EvneVik.Resources;

namespace EvneVik.UI;

/// <summary>Interface e fonte "clássicas" do iRO.</summary>
public static class Classico
{
    public static bool Ligado => GraphicsSettings.ModoClassico;

    /// <summary>Imagem da pasta de interface (<c>LoginScreen.UiDir</c>).</summary>
    public static Texture2D? Tex(string nome) => ResourceCache.GetTexture(LoginScreen.UiDir + nome.Replace('/', '\\'));

    // Fontes: as TrueType do Windows; se faltarem, uma fonte do sistema as emula.
    private static Font? _fonte, _negrito;

    /// <summary>Verdana 13px — a fonte de todas as janelas e dos rótulos.</summary>
    public static Font Fonte => _fonte ??= FonteDoWindows.Criar("Verdana", 13) ?? Emulada(400);
    public static Font Negrito => _negrito ??= FonteDoWindows.Criar("Verdana", 13, true) ?? Emulada(700);

    public static Font FonteArial(int altura) =>
        _fontesArial.TryGetValue(altura, out var f) ? f : _fontesArial[altura] = FonteDoWindows.Criar("Arial", altura) ?? Fonte;
    private static readonly Dictionary<int, Font> _fontesArial = new();

    private static Font Emulada(int peso)
    {
        var f = new SystemFont { FontNames = new[] { "Arial", "Liberation Sans", "Helvetica" }, FontWeight = peso };
        f.Antialiasing = TextServer.FontAntialiasing.None;
        f.Hinting = TextServer.Hinting.Normal;
        f.SubpixelPositioning = TextServer.SubpixelPositioning.Disabled;
        f.ForceAutohinter = false;
        return f;
    }

    public static readonly Color Letra = Colors.Black;

    /// <summary>Três BMPs lado a lado viram uma barra: esq + meio + dir (cantos e laterais).</summary>
    public static Texture2D? TresPartes(string esq, string meio, string dir)
    {
        var a = ResourceCache.GetImage(LoginScreen.UiDir + esq.Replace('/', '\\'));
        var b = ResourceCache.GetImage(LoginScreen.UiDir + meio.Replace('/', '\\'));
        var c = ResourceCache.GetImage(LoginScreen.UiDir + dir.Replace('/', '\\'));
        if (a == null || b == null || c == null) return null;
        int alt = a.GetHeight();
        var barra = Image.CreateEmpty(a.GetWidth() + b.GetWidth() + c.GetWidth(), alt, false, Image.Format.Rgba8);
        barra.BlitRect((Image)a.Duplicate(), new Rect2I(0, 0, a.GetWidth(), alt), Vector2I.Zero);
        barra.BlitRect((Image)b.Duplicate(), new Rect2I(0, 0, b.GetWidth(), alt), new Vector2I(a.GetWidth(), 0));
        barra.BlitRect((Image)c.Duplicate(), new Rect2I(0, 0, c.GetWidth(), alt), new Vector2I(a.GetWidth() + b.GetWidth(), 0));
        return ImageTexture.CreateFromImage(barra);
    }

    /// <summary>Texto com a fonte do HUD (ou a indicada), preto por padrão e sem contorno.</summary>
    public static void Texto(CanvasItem ci, Vector2 pos, string t, int tamanho = 11, Color? cor = default,
                             HorizontalAlignment al = HorizontalAlignment.Left, float largura = -1, bool traduzir = true,
                             Font? fonte = null) =>
        HudStyle.Text(ci, fonte ?? HudStyle.Font, pos.Round(), t, tamanho, cor ?? Letra, 0, al, largura, traduzir);
}
