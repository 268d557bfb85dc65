using Godot;
using EvneVik.Core;

namespace EvneVik.World;

public partial class MapView
{
    /// <summary>Luz do mapa na hora do jogo: a cor global ciclo_luz (sol do CicloDia vezes a tinta de
    /// status) e o rumo, o comprimento e a força das sombras, pela luz do RSW (longitude e latitude)
    /// girada e abaixada pelo sol quando o mapa tem dia e noite.</summary>
    public void ApplyLight()
    {
        bool ciclo = TemDiaNoite && GraphicsSettings.CicloDiaNoite;
        RenderingServer.GlobalShaderParameterSet(SN.De("ciclo_luz"), (ciclo ? CicloDia.Cor : Vector3.One) * TintoDeStatus);
        float rumo = Mathf.DegToRad(Rsw.LightLongitude + (ciclo ? CicloDia.RumoExtra : 0f));
        float zenite = Mathf.DegToRad(Mathf.Clamp(Rsw.LightLatitude, 0, 80));
        if (ciclo) zenite = Mathf.Lerp(Mathf.DegToRad(80f), zenite, CicloDia.Altura);
        // a luz desce em (-cos, -sin) no RO; no mundo o Z é invertido
        DirSombra = new Vector2(-Mathf.Cos(rumo), Mathf.Sin(rumo));
        ComprimentoSombra = Mathf.Clamp(Mathf.Tan(zenite), 0.3f, 2.5f);
        ForcaSombraCiclo = ciclo ? CicloDia.ForcaSombra : 1f;
    }
}
