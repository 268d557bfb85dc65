using Godot;

namespace EvneVik.UI;

/// <summary>
/// Painel estilo Poring Frog: corpo vidro + moldura cromada + cabeçalho azul
/// com brilho e título.
/// </summary>
public partial class PainelOrnado : Control
{
    public string Titulo = "";
    /// <summary>Coloca o escudo-poring azul no lugar do icone de espada.</summary>
    public bool IconeEscudo;
    /// <summary>
    /// This is the header height. It is also used as the title's left x, which keeps the title
    /// clear of the icon at x = 30.
    /// </summary>
    public const float Cabecalho = 54f;

    public override void _Draw()
    {
        var r = new Rect2(Vector2.Zero, Size);
        // Sombra suave
        Desenho.DesenharSombra(this, r, 16f, new Color(Desenho.AzulBrilho, 0.35f), 16);
        // Corpo vidro
        Desenho.RetanguloGradiente(this, r, 16f, Desenho.Vidro, Desenho.VidroBorda, true, true);
        // Cabeçalho azul com gradiente
        var cab = new Rect2(0, 0, Size.X, Cabecalho);
        Desenho.RetanguloGradiente(this, cab, 16f, Desenho.AzulProfundo, Desenho.AzulClaro, true, false);
        DrawLine(new Vector2(16f, 2), new Vector2(Size.X - 16f, 2), new(1, 1, 1, 0.6f), 1f);
        DrawLine(new Vector2(0, Cabecalho), new Vector2(Size.X, Cabecalho), Desenho.AzulBrilho, 2f);
        // Moldura cromada dupla
        Desenho.ContornoArredondado(this, r, 16f, Desenho.CromadoClaro, 2f);
        // The inner frame is inset 6 px, with a smaller radius so its corners follow the outer 16
        // px curve.
        Desenho.ContornoArredondado(this, r.Grow(-6), 11f, new Color(1, 1, 1, 0.75f), 1f);
        // Ornamento: escudo-poring alado OU espadas cruzadas prateadas
        var ic = new Vector2(30, 27);
        if (IconeEscudo) Desenho.EscudoPoring(this, ic, 13f, Desenho.AzulBrilho, Colors.White);
        else Desenho.EspadasCruzadas(this, ic, Desenho.AzulAco);
        // Título
        Desenho.DesenharTexto(this, Desenho.Fonte, new Vector2(Cabecalho, 35), Titulo, 21,
            Desenho.AzulAco, HorizontalAlignment.Left, -1, 0);
        // Detalhe: linha de energia decorativa no cabeçalho
        float ey = 27;
        // There are 30 segments, each 100/30 px long, spanning Size.X - 140 to Size.X - 40. Alpha
        // ramps from 0.15 to about 0.63, so the line fades in toward the glowing dot at Size.X -
        // 32.
        for (int i = 0; i < 30; i++)
        {
            float t = (float)i / 30;
            DrawLine(new Vector2(Size.X - 140 + 100 * t, ey),
                new Vector2(Size.X - 140 + 100 * (t + 1.0f / 30), ey),
                new(Desenho.AzulBrilho, 0.15f + 0.5f * t), 1.2f);
        }
        Desenho.PontoBrilho(this, new Vector2(Size.X - 32, ey), 5f,
            new Color(Desenho.AzulBrilho, 0.85f), true);
        Desenho.PontoBrilho(this, new Vector2(Size.X - 32, ey), 2.5f,
            new Color(Desenho.AzulBrilho, 0.85f), false);
        Desenho.PontoBrilho(this, new Vector2(Size.X - 100, ey), 2.5f,
            new Color(Desenho.AzulBrilho, 0.5f), false);
        // Base com faixa prateada
        Desenho.PontoBrilho(this, new Vector2(Size.X / 2, Size.Y - 7), 4f,
            new Color(Desenho.Cromado, 0.6f), true);
    }
}
