using Godot;

namespace EvneVik.UI;

/// <summary>Título em destaque + subtítulo espaçado, com barra ornamental.</summary>
public partial class TituloOrnado : Control
{
    public string Texto = "";
    public string Subtitulo = "";

    public override void _Draw()
    {
        float c = Size.X / 2;
        // Título com contorno
        Desenho.DesenharTexto(this, Desenho.Fonte, new Vector2(0, 50),
            Texto, 40, Colors.White, HorizontalAlignment.Center, Size.X, 6);
        // Barra cromada ornamental sob o título
        Desenho.BarraOrnamental(this, new Vector2(c, 72), 300, new Color(0.85f, 0.93f, 1f, 0.95f));

        // A null or empty subtitle draws nothing below the bar.
        if (!string.IsNullOrEmpty(Subtitulo))
        {
            // A space goes between every char, so "ABC" becomes "A B C".
            string esp = string.Join(" ", Subtitulo.ToCharArray()); // letter-spacing
            Desenho.DesenharTexto(this, Desenho.Fonte, new Vector2(0, 104), esp,
                17, Colors.White, HorizontalAlignment.Center, Size.X, 4);
        }
    }
}
