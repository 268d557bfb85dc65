/*
 * Draws light strips as a burst of crossed quads laid along the level direction from _quem toward
 * _alvo, each strip appearing after its own random delay. Setup reads tunable values from the
 * EffectDef with defaults, computes every strip's endpoints, width and delay once, and builds an
 * unshaded, alpha-blended MeshInstance3D around an ImmediateMesh. Each Tick clears that mesh,
 * redraws only the strips currently fading in or out, and keeps returning true until every strip
 * has finished.
 */
using System;
using Godot;

namespace EvneVik.Effects;

/// <summary>
/// Tiras de luz do golpe: waves*4 tiras que saem do alvo, afastando-se do agressor,
/// cada uma com atraso aleatório, subindo (fadeIn) e descendo (fadeOut) em frames de 60 fps
/// (textura padrão effect/alpha_center.tga).
/// </summary>
public partial class StreaksEffectNode : EffectNode
{
    private readonly EffectDef _def; private readonly EffPos _alvo, _quem;

    /// <summary>
    /// Inicio and Fim are the strip's endpoints and Largura is its half-thickness. Atraso is the
    /// frame at which the strip starts to appear.
    /// </summary>
    private struct Tira { public Vector3 Inicio, Fim; public float Largura; public int Atraso; }
    private Tira[] _tiras; private Vector3 _perp;
    private ImmediateMesh _malha; private MeshInstance3D _mi;
    private Godot.Color _cor; private float _sobe, _desce;

    // Construtor sem parâmetros exigido pelo Godot, como em SpeedLinesEffectNode.
    public StreaksEffectNode() { }
    public StreaksEffectNode(EffectDef d, EffPos alvo, EffPos quem) { _def = d; _alvo = alvo; _quem = quem; }

    /// <summary>
    /// Returns a float between 0 and ate.
    /// </summary>
    private static float Sorteio(double ate) => (float)(GD.Randf() * ate);
    public override void Setup()
    {
        var rel = Manager.ToRo(_quem) - Manager.ToRo(_alvo);
        // When _quem has X and Y both zero, there is no aggressor position, so a fixed offset is
        // used instead.
        if (_quem.X == 0 && _quem.Y == 0) rel = new Vector3(-4, 0, 0); // sem agressor: direção padrão
        var frente = -rel; frente.Y = 0; // do agressor para o alvo
        var dir = frente.LengthSquared() < 1e-4f ? Vector3.Right : frente.Normalized();
        _perp = new Vector3(-dir.Z, 0, dir.X);
        int waves = Math.Clamp((int)_def.N("waves", 9), 1, 16); float offset = (float)_def.N("offset", 4);

        _tiras = new Tira[waves * 4];
        for (int i = 0; i < _tiras.Length; i++)
        {
            float alcance = ((float)_def.N("reach", 20) + Sorteio(_def.N("reachRand", 15))) / 5f;
            float altura = ((float)_def.N("liftBase", 4) + Sorteio(_def.N("liftRand", 6))) / 5f;
            // Each start point sits around rel, scattered by up to ±offset/5 in X and Z and
            // lowered by altura. It is also pulled back along dir by up to 3 units and pushed
            // forward by forward/5.
            var inicio = rel + new Vector3((Sorteio(offset * 2) - offset) / 5, -altura, (Sorteio(offset * 2) - offset) / 5) - dir * (Sorteio(15) / 5f) + dir * ((float)_def.N("forward", 0) / 5f);
            float raio = (float)_def.N("radius", 0.02) + Sorteio(_def.N("radiusRand", 0.088));
            _tiras[i] = new Tira { Inicio = inicio, Fim = inicio + dir * alcance,
                                   Largura = Math.Max(raio * 2, 0.35f) / 5f, // largura mínima
                                   Atraso = (int)_def.N("delayBase", 30) + (int)Sorteio(_def.N("delayRand", 110)) + i / 4 };
        }
        _cor = new Godot.Color((float)_def.N("red", 1), (float)_def.N("green", 1), (float)_def.N("blue", 1), 1);
        _sobe = (float)_def.N("fadeIn", 8); _desce = (float)_def.N("fadeOut", 4);

        _malha = new ImmediateMesh();
        var material = new StandardMaterial3D { ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded, Transparency = BaseMaterial3D.TransparencyEnum.Alpha, CullMode = BaseMaterial3D.CullModeEnum.Disabled, VertexColorUseAsAlbedo = true,
                                                DisableReceiveShadows = true, AlbedoTexture = EffectTexture(@"data\texture\"+(_def.S("file")??"effect/alpha_center.tga").Replace('/','\\')) };
        _mi = new MeshInstance3D { Mesh = _malha, MaterialOverride = material, CastShadow = GeometryInstance3D.ShadowCastingSetting.Off };
        AddChild(_mi);
    }

    public override bool Tick(double now)
    {
        if (_tiras == null) return false;
        float t = (float)((now - StartMs) / 1000.0 * 60); // tempo em frames de 60 fps
        _malha.ClearSurfaces();
        if (t < 0) return true;

        // pico is the peak alpha, reached at age 5, and duracao is the age at which fade-out
        // returns to zero. With the defaults fadeIn 8 and fadeOut 4, these are 40 and 5 + 40/4 =
        // 15 frames.
        float pico = 5 * _sobe, duracao = 5f + pico / Math.Max(0.01f, _desce); var up = new Vector3(0, 1, 0); bool aberto = false, vivo = false;
        foreach (var tira in _tiras)
        {
            float idade = t - tira.Atraso;
            // A strip that has not started yet, or is still fading, keeps the effect alive, so
            // Tick returns false only after every strip has passed duracao.
            if (idade < duracao) vivo = true;
            if (idade <= 0 || idade >= duracao) continue;
            // For example, at age 10 with the defaults, alpha is (40 − 5·4)/255 ≈ 0.078.
            float alpha = (idade <= 5 ? idade * _sobe : pico - (idade - 5) * _desce) / 255f;
            if (alpha <= 0) continue;
            // The surface is begun lazily, so a frame with no visible strip adds no surface;
            // SurfaceEnd is then guarded by the same flag.
            if (!aberto) { _malha.SurfaceBegin(Godot.Mesh.PrimitiveType.Triangles); aberto = true; }
            var cor = new Godot.Color(_cor.R, _cor.G, _cor.B, Math.Min(1, alpha * (float)_def.N("alphaBoost", 1)));
            // quatro quads cruzados: horizontal e vertical, cada um em duas larguras
            foreach (var off in new[] { _perp * tira.Largura, up * tira.Largura, _perp * (tira.Largura / 2), up * (tira.Largura / 2) })
            {
                // Each offset yields one quad of two triangles, so a strip emits four quads, or 24
                // vertices, each frame.
                var a1 = tira.Inicio + off; var a2 = tira.Fim + off; var b1 = tira.Inicio - off; var b2 = tira.Fim - off;
                Ponto(a1, 0, 0, cor); Ponto(a2, 1, 0, cor); Ponto(b1, 0, 1, cor);
                Ponto(b1, 0, 1, cor); Ponto(a2, 1, 0, cor); Ponto(b2, 1, 1, cor);
            }
        }
        if (aberto) _malha.SurfaceEnd();
        return vivo;
    }
    private void Ponto(Vector3 v, float u, float w, Godot.Color cor) { _malha.SurfaceSetColor(cor); _malha.SurfaceSetUV(new Vector2(u, w)); _malha.SurfaceAddVertex(v); }
}
