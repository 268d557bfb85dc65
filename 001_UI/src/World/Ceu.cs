/*
 * Holds the state the 3D sky is coloured from: the map's MapSkyData entry, whether the scene is
 * outdoors, fixed day, night, sunset and interior colours, and a weather-driven cloudiness.
 */
using Godot;
using EvneVik.Core;

namespace EvneVik.World;

/// Cor do ceu da cena 3D usando o clima atual.
public static partial class Ceu
{
    public static bool Mostrar;

    /// <summary>
    /// Call this on each map change. CeuDoMapa returns null when the map has no sky of its own.
    /// </summary>
    public static void Entrar(string mapa, bool aoArLivre)
    {
        dadosDoMapa = CeuDoMapa.Achar(mapa);
        arLivre = aoArLivre;
    }

    /// <summary>
    /// Never below 0.4: weather clouds 0 give 0.4, and 1 gives 0.95.
    /// </summary>
    private static float Nublado => Mathf.Clamp(0.4f + WeatherSystem.NuvensDoCeu * 0.55f, 0f, 1f);
    private static readonly Color TopoDia = new(0.26f, 0.47f, 0.82f);
    private static readonly Color HorizonteDia = new(0.72f, 0.83f, 0.93f);
    private static readonly Color TopoNoite = new(0.015f, 0.025f, 0.075f);
    private static readonly Color HorizonteNoite = new(0.06f, 0.08f, 0.16f);
    private static readonly Color CorPorDoSol = new(0.98f, 0.55f, 0.26f);
    private static readonly Color CorInterior = new(0.045f, 0.045f, 0.06f);
    private static bool arLivre = true;
    private static CeuDoMapa.Dados dadosDoMapa;
    private static Godot.Sky sky;
    private static Godot.ShaderMaterial material;
    private static Color corDoFundo;
    private static bool pronto;
    private static readonly Color CorSol = new(1f, 0.98f, 0.95f);
}
