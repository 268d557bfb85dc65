using System;
using Godot;

namespace EvneVik.World;

/// O sol do jogo: nasce cedo, espera o meio-dia em pé e se deita cedo à noite.
public static partial class CicloDia
{
    /// <summary>
    /// A negative value follows the shared clock; zero or more pins the hour, taken modulo 24.
    /// </summary>
    public static float Fixa = -1f;
    /// <summary>
    /// At 100 real seconds per game hour, a full day lasts 2400 seconds.
    /// </summary>
    public const double SegundosPorHora = 100;

    /// Hora do jogo (0..24).
    public static float Hora
        => Fixa >= 0f ? Fixa % 24f : (float)((WeatherSystem.SharedNow - DateTime.UnixEpoch).TotalSeconds / SegundosPorHora % 24d);

    /// 0 = noite até 1 = dia.
    public static float Dia
    {
        get
        {
            float h = Hora;
            // Ramps run 5–7 and 17.5–19.5; hour 6 gives 0.5 before smoothing.
            float cru = h < 5f || h >= 19.5f ? 0f
                : h < 7f ? (h - 5f) / 2f
                : h < 17.5f ? 1f
                : 1f - (h - 17.5f) / 2f;
            return Mathf.SmoothStep(0f, 1f, cru);
        }
    }

    /// 0..1..0: a hora dourada do amanhecer e do entardecer.
    public static float Dourado => 1f - Mathf.Abs(Dia * 2f - 1f);

    /// Tom do sol e das sombras.
    public static Vector3 CorSprite => Cor.Lerp(Vector3.One, 0.42f);

    /// O sol não passa pelo mesmo lugar toda hora: gira em volta do meio-dia.
    public static float RumoExtra => Mathf.Sin((Hora - 12f) / 24f * Mathf.Tau) * 45f;
    private static readonly Vector3 CorNoite = new(0.42f, 0.47f, 0.66f);
    private static readonly Vector3 CorDia = new(1.18f, 0.96f, 0.8f);

    /// Baixo na aurora, alto ao meio-dia, baixo de novo no entardecer.
    public static float Altura => Mathf.Lerp(0.12f, 1f, Dia);

    public static float ForcaSombra => Mathf.Lerp(0.35f, 1f, Dia);

    public static string Periodo
    {
        get
        {
            float h = Hora;
            return h < 5f ? "Madrugada"
                : h < 7f ? "Amanhecer"
                : h < 11f ? "Manha"
                : h < 14f ? "Meio-dia"
                : h < 17.5f ? "Tarde"
                : h < 19.5f ? "Entardecer"
                : "Noite";
        }
    }

    /// <summary>
    /// Hour 13.5 shows as 13:30.
    /// </summary>
    public static string HoraTexto => $"{(int)Hora:00}:{(int)(Hora % 1f * 60):00}";
}
