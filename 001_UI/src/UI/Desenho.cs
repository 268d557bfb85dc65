/*
 * Holds the blue glass-and-chrome palette and drawing helpers. Almost every helper forwards
 * unchanged to the matching ThemeArt primitive, so widgets using Desenho draw exactly like
 * ThemeArt. The two exceptions are EscudoPoring, which adds a face to a ThemeArt shield with
 * direct canvas calls, and IconeEntrar, which is drawn entirely with those calls.
 */
using Godot;

namespace EvneVik.UI;

/// <summary>
/// Desenho do estilo vidro-e-cromo azul (<see cref="PainelOrnado"/>, <see cref="BotaoEntrar"/>,
/// <see cref="TituloOrnado"/>): as cores e as primitivas, feitas pelas do <see cref="ThemeArt"/>.
/// </summary>
public static class Desenho
{
    /// <summary>
    /// These are static readonly, so they are built once at type initialization. Vermelho keeps
    /// whatever ThemeArt.DangerRed held at that moment.
    /// </summary>
    public static readonly Color AzulAco = new("2b4a7e"), AzulBrilho = new("3d8bff"), AzulClaro = new("7fb6ff"),
        AzulIcone = new("3a6fd8"), AzulPressionado = new("1f5fd0"), AzulProfundo = new("1a3f8f"),
        Cromado = new("9fb3cf"), CromadoClaro = new("dbe5f2"), Vermelho = ThemeArt.DangerRed,
        Vidro = new(0.96f, 0.98f, 1f, 0.92f), VidroBorda = new(0.85f, 0.91f, 0.98f, 0.92f), BordaBotao = new("0f3a8a");

    /// <summary>Fonte dos títulos e do botão de entrar.</summary>
    public static Font Fonte => ThemeArt.TitleFont;

    /// <summary>
    /// This and the following wrappers pass every argument straight through, including the defaults
    /// of DesenharTexto.
    /// </summary>
    public static void DesenharSombra(CanvasItem ci, Rect2 r, float raio, Color cor, int tamanho) =>
        ThemeArt.Glow(ci, r, raio, cor, tamanho);

    public static void RetanguloGradiente(CanvasItem ci, Rect2 r, float raio, Color cima, Color baixo, bool cantosCima, bool cantosBaixo) =>
        ThemeArt.FillCard(ci, r, raio, cima, baixo, cantosCima, cantosBaixo);

    public static void PoligonoGradiente(CanvasItem ci, Vector2[] pts, Color cima, Color baixo) =>
        ThemeArt.FillGradient(ci, pts, cima, baixo);

    public static void ContornoArredondado(CanvasItem ci, Rect2 r, float raio, Color cor, float largura) =>
        ThemeArt.OutlineCard(ci, r, raio, cor, largura);

    public static void ContornoPoligono(CanvasItem ci, Vector2[] pts, Color cor, float largura) =>
        ThemeArt.Outline(ci, pts, cor, largura);

    public static void DesenharTexto(CanvasItem ci, Font f, Vector2 pos, string texto, int tamanho, Color cor,
        HorizontalAlignment al = HorizontalAlignment.Left, float largura = -1, int contorno = 0) =>
        ThemeArt.DrawText(ci, f, pos, texto, tamanho, cor, al, largura, contorno);

    /// <summary>Barra que some nas pontas, com losangos.</summary>
    public static void BarraOrnamental(CanvasItem ci, Vector2 centro, float comprimento, Color cor) =>
        ThemeArt.Sparkle(ci, centro, comprimento, cor);

    /// <summary>Losango de brilho: cheio ou só o contorno (<paramref name="contorno"/>).</summary>
    public static void PontoBrilho(CanvasItem ci, Vector2 centro, float tamanho, Color cor, bool contorno) =>
        ThemeArt.Diamond(ci, centro, tamanho, cor, contorno);

    /// <summary>
    /// The blade size is fixed at 10 here; callers only choose centre and colour.
    /// </summary>
    public static void EspadasCruzadas(CanvasItem ci, Vector2 centro, Color cor) => ThemeArt.CrossedBlades(ci, centro, 10f, cor);

    public static void IconeLixeira(CanvasItem ci, Vector2 p, Color cor) => ThemeArt.TrashCan(ci, p, cor);

    public static void IconeVoltar(CanvasItem ci, Vector2 p, Color cor) => ThemeArt.BackArrow(ci, p, cor);

    /// <summary>Escudo com um poring: dois olhos e o brilho no lugar das espadas.</summary>
    public static void EscudoPoring(CanvasItem ci, Vector2 centro, float tamanho, Color cheio, Color linha)
    {
        // The shield's fill goes from the base colour lightened 25% to darkened 20%, with a
        // 1.6-wide outline in the line colour.
        var pts = ThemeArt.ShieldPoints(centro, tamanho);
        ThemeArt.FillGradient(ci, pts, cheio.Lightened(0.25f), cheio.Darkened(0.2f));
        ThemeArt.Outline(ci, pts, linha, 1.6f);
        // The face sits 10% of the size below centre. With size 20, the body has radius 8.4, the
        // eyes sit 3 to each side and 1 above with radius 1.4, and the smile is a 2.4-radius arc.
        var p = centro + new Vector2(0, tamanho * 0.1f);
        ci.DrawCircle(p, tamanho * 0.42f, linha);
        foreach (float lado in new[] { -1f, 1f })
            ci.DrawCircle(p + new Vector2(lado * tamanho * 0.15f, -tamanho * 0.05f), tamanho * 0.07f, cheio.Darkened(0.4f));
        // An arc from 0.3 to π−0.3 rad passes through π/2, which points down in Godot's y-down
        // space, so it curves as a smile.
        ci.DrawArc(p + new Vector2(0, tamanho * 0.08f), tamanho * 0.12f, 0.3f, Mathf.Pi - 0.3f, 8, cheio.Darkened(0.4f), 1.2f, true);
    }

    /// <summary>Seta entrando numa porta.</summary>
    public static void IconeEntrar(CanvasItem ci, Vector2 c, float t, Color cor)
    {
        // t is the half-size. With t = 10, the door bracket runs from x 2 to 10 and y −10 to 10,
        // the shaft from x −10 to 2, and the arrowhead has its tip at x 5 and its base at x −0.5,
        // spanning y ±5.
        ci.DrawPolyline(new[] { c + new Vector2(t * 0.2f, -t), c + new Vector2(t, -t), c + new Vector2(t, t), c + new Vector2(t * 0.2f, t) },
            cor, 2.4f, true);
        ci.DrawLine(c + new Vector2(-t, 0), c + new Vector2(t * 0.2f, 0), cor, 2.6f, true);
        ci.DrawColoredPolygon(new[] { c + new Vector2(t * 0.5f, 0), c + new Vector2(-t * 0.05f, -t * 0.5f), c + new Vector2(-t * 0.05f, t * 0.5f) }, cor);
    }
}
