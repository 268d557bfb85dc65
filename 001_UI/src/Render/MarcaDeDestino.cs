using Godot;

namespace EvneVik.Render;

/// <summary>
/// O clique no chao desenha sua resposta nele: um anel de luz claro se
/// espalha apagando (~0,45 s) no ponto clicado. Sem isto o jogador so
/// via o personagem virar rumo ao destino, e nao dava para saber se o
/// clique tinha "registrado".
/// </summary>
public partial class MarcaDeDestino : MeshInstance3D
{
    private const float ScopoS = 0.45f;
    private const int Px = 128;

    /// <summary>
    /// Starts at the full duration, so the mark stays hidden until Mostrar resets it.
    /// </summary>
    private double _vivo = ScopoS;
    private StandardMaterial3D _material;

    public override void _Ready()
    {
        Mesh = new PlaneMesh { Size = new Vector2(1f, 1f) };
        _material = new StandardMaterial3D
        {
            ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded,
            Transparency = BaseMaterial3D.TransparencyEnum.Alpha,
            // Dos dois lados: se o mesh ficar de cabeca para baixo ele tambem
            // aparece - sem custo visivel para uma bolha solta no chao.
            CullMode = BaseMaterial3D.CullModeEnum.Disabled,
            AlbedoTexture = Desenhar(),
            AlbedoColor = new Color(1f, 0.93f, 0.72f, 0f),
            NoDepthTest = false,
        };
        MaterialOverride = _material;
        Visible = false;
    }

    /// <summary>Anel radial suave (pico em r=0,82) com um preenchimento
    /// fraco no centro.</summary>
    private static ImageTexture Desenhar()
    {
        var img = Image.CreateEmpty(Px, Px, false, Image.Format.Rgba8);
        // c = 63.5 for 128 px, so x and y run from -1 to 1 across the texture and r reaches 1 at
        // the middle of each edge.
        float c = (Px - 1) / 2f;
        for (int yi = 0; yi < Px; yi++)
            for (int xi = 0; xi < Px; xi++)
            {
                float x = (xi - c) / c;
                float y = (yi - c) / c;
                float r = Mathf.Sqrt(x * x + y * y);

                // Ring: pico perto de r=0,82, queda nos dois lados. O centro
                // leva um resto fraco (marca o "olho" do destino).
                float ringD = Mathf.Abs(r - 0.82f);
                // Nonzero only for r between 0.66 and 0.98.
                float ring = Mathf.Clamp(1f - ringD / 0.16f, 0f, 1f);
                ring = ring * ring; // mais suave na queda do pico
                // At most 0.18 at the centre, fading to 0 at r = 0.78.
                float fill = Mathf.Clamp(1f - r / 0.78f, 0f, 1f) * 0.18f;

                float a = Mathf.Clamp(ring + fill, 0f, 1f);
                // A mascara circular corta o canvas (1,414 nas bordas do
                // quadrado): sem, a borda do plano da um quadrado pela metade.
                if (r > 1f) a = 0f;
                img.SetPixel(xi, yi, new Color(1f, 1f, 1f, a));
            }
        return ImageTexture.CreateFromImage(img);
    }

    /// <summary>Mostra/reinicia o efeito neste ponto.</summary>
    public void Mostrar(Vector3 onde)
    {
        Position = onde;
        // Calling it again while the mark is still showing restarts the animation from the new
        // point.
        _vivo = 0;
        Visible = true;
    }

    public override void _Process(double delta)
    {
        if (!Visible) return;
        _vivo += delta;
        if (_vivo >= ScopoS)
        {
            Visible = false;
            return;
        }
        float t = (float)(_vivo / ScopoS);
        // Cresce rapido no inicio e desacelera ate o tamanho final.
        float s = 0.55f + 0.85f * (1f - (1f - t) * (1f - t));
        Scale = new Vector3(s, 1f, s);
        // Acende rapido (12% do tempo), depois uma rampa constante ate apagar.
        float a = t < 0.12f ? t / 0.12f : 1f - ((t - 0.12f) / 0.88f);
        var c = _material.AlbedoColor;
        _material.AlbedoColor = new Color(c.R, c.G, c.B, a);
    }
}
