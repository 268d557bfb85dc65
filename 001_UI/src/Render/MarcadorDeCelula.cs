using Godot;
using EvneVik.World;

namespace EvneVik.Render;

/// <summary>
/// O quadrado claro na célula do chão sob o cursor (onde um clique manda andar). Fica na raiz do mapa,
/// no espaço do RO, e acompanha a altura dos quatro cantos da célula (os do .gat).
/// </summary>
public partial class MarcadorDeCelula : MeshInstance3D
{
    private const int Px = 32;
    private Vector2I? _celula;

    public override void _Ready()
    {
        MaterialOverride = new StandardMaterial3D
        {
            ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded,
            Transparency = BaseMaterial3D.TransparencyEnum.Alpha,
            CullMode = BaseMaterial3D.CullModeEnum.Disabled,
            AlbedoTexture = Desenhar(),
            AlbedoColor = new Color(1f, 1f, 1f, 0.7f),
        };
        CastShadow = ShadowCastingSetting.Off;
        Visible = false;
    }

    /// <summary>Moldura clara de cantos suaves com um fundo bem fraco.</summary>
    private static ImageTexture Desenhar()
    {
        var img = Image.CreateEmpty(Px, Px, false, Image.Format.Rgba8);
        for (int y = 0; y < Px; y++)
            for (int x = 0; x < Px; x++)
            {
                int borda = Mathf.Min(Mathf.Min(x, y), Mathf.Min(Px - 1 - x, Px - 1 - y));
                img.SetPixel(x, y, new Color(1f, 1f, 1f, borda < 2 ? 1f : borda < 4 ? 0.45f : 0.12f));
            }
        return ImageTexture.CreateFromImage(img);
    }

    /// <summary>Mostra o marcador na célula (null esconde); só refaz a malha quando a célula muda.</summary>
    public void Mostrar(MapView mapa, Vector2I? celula)
    {
        Visible = celula is Vector2I c && mapa?.Gat != null && mapa.Gat.InBounds(c.X, c.Y);
        if (!Visible || celula == _celula) return;
        _celula = celula;
        c = celula.Value;
        int b = (c.X + c.Y * mapa.Gat.Width) * 4;
        var st = new SurfaceTool();
        st.Begin(Mesh.PrimitiveType.Triangles);
        foreach (var (dx, dy) in new[] { (0, 0), (1, 0), (1, 1), (0, 0), (1, 1), (0, 1) })
        {
            st.SetUV(new Vector2(dx, dy));
            // No espaço do RO o -Y é para cima: um fio acima do chão para não brigar com ele.
            st.AddVertex(new Vector3(c.X + dx, mapa.Gat.Heights[b + dx + 2 * dy] - 0.03f, c.Y + dy));
        }
        Mesh = st.Commit();
    }
}
