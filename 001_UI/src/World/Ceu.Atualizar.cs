using Godot;
using EvneVik.Core;
using Environment = Godot.Environment;

namespace EvneVik.World;

public static partial class Ceu
{
    /// <summary>
    /// Stars are scaled by h, so none show below the horizon, and the estrelas uniform controls
    /// them.
    /// </summary>
    private const string Codigo = @"shader_type sky;
uniform vec3 topo; uniform vec3 horizonte; uniform vec3 sol_cor; uniform vec3 sol_dir; uniform float estrelas;
void sky() {
	float h = clamp(EYEDIR.y, 0.0, 1.0);
	vec3 c = mix(horizonte, topo, sqrt(h));
	c += sol_cor * pow(max(dot(EYEDIR, sol_dir), 0.0), 180.0);
	float n = fract(sin(dot(floor(EYEDIR.xz / (EYEDIR.y + 0.3) * 240.0), vec2(12.9898, 78.233))) * 43758.5453);
	COLOR = c + vec3(step(0.996, n) * estrelas * h);
}";

    /// <summary>Céu da hora no ambiente, a cada quadro: do dia para a noite pelo CicloDia, o laranja do
    /// nascer e do pôr do sol, acinzentado pelas nuvens do tempo, o fundo próprio do mapa (MapSkyData) e
    /// as estrelas à noite; em mapa fechado ou com o céu escondido, só a cor de interior.</summary>
    public static void Atualizar(Environment env)
    {
        if (env == null) return;
        if (!Mostrar || !arLivre)
        {
            // corDoFundo is kept equal to whatever background is shown.
            corDoFundo = CorInterior;
            env.BackgroundMode = Environment.BGMode.Color;
            env.BackgroundColor = corDoFundo;
            return;
        }
        if (!pronto)
        {
            // The sky and its material are built on the first outdoor frame, then reused.
            material = new ShaderMaterial { Shader = new Shader { Code = Codigo } };
            sky = new Sky { SkyMaterial = material };
            pronto = true;
        }
        bool ciclo = GraphicsSettings.CicloDiaNoite;
        // cinza is 0 when NuvensDoCeu is 0, and 0.55 when it is 1.
        float dia = ciclo ? CicloDia.Dia : 1f, ouro = ciclo ? CicloDia.Dourado : 0f, cinza = Nublado - 0.4f;
        // At full golden hour the horizon moves 60% toward the sunset colour.
        Color topo = TopoNoite.Lerp(TopoDia, dia), horizonte = HorizonteNoite.Lerp(HorizonteDia, dia).Lerp(CorPorDoSol, ouro * 0.6f);
        // A map background replaces the gradient. It dims to 30% at night, and the horizon keeps
        // 35% of the computed colour.
        if (dadosDoMapa?.Fundo is Color fundo) { topo = fundo * Mathf.Lerp(0.3f, 1f, dia); horizonte = topo.Lerp(horizonte, 0.35f); }
        // Each colour moves toward a grey of its own brightness, by the cloud amount.
        topo = topo.Lerp(new Color(topo.V, topo.V, topo.V), cinza);
        horizonte = horizonte.Lerp(new Color(horizonte.V, horizonte.V, horizonte.V), cinza);
        corDoFundo = horizonte;
        float rumo = Mathf.DegToRad(ciclo ? CicloDia.RumoExtra : 0f);
        material.SetShaderParameter(SN.De("topo"), new Vector3(topo.R, topo.G, topo.B));
        material.SetShaderParameter(SN.De("horizonte"), new Vector3(horizonte.R, horizonte.G, horizonte.B));
        material.SetShaderParameter(SN.De("sol_cor"), new Vector3(CorSol.R, CorSol.G, CorSol.B) * dia * (1f - cinza));
        // Sun height runs from 0.05 to 0.9. Without the cycle the sun is always high.
        material.SetShaderParameter(SN.De("sol_dir"), new Vector3(Mathf.Sin(rumo), Mathf.Lerp(0.05f, 0.9f, ciclo ? CicloDia.Altura : 1f), -Mathf.Cos(rumo)).Normalized());
        // Maps with no sky entry show stars. Maps with an entry show them only if Star_Effect is
        // true.
        material.SetShaderParameter(SN.De("estrelas"), (dadosDoMapa?.Estrelas ?? true) ? (1f - dia) * (1f - cinza) : 0f);
        env.BackgroundMode = Environment.BGMode.Sky;
        env.Sky = sky;
    }
}
