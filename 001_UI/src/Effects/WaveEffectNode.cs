/*
 * Draws an expanding arc wave from one effect position toward another. Setup fixes the horizontal
 * heading and its perpendicular, seeds four staggered pulses and loads the frame textures. Tick
 * advances the simulation in fixed 60-per-second steps through Passo, then rebuilds the
 * ImmediateMesh from scratch with one band per lit pulse. The effect ends once every pulse has
 * died.
 */
using System.Collections.Generic;
using Godot;
using static System.Math;

namespace EvneVik.Effects;

/// <summary>Onda em arco que se expande e se desfaz, em 4 pulsos defasados
/// (`maxPulses` limita quantas vezes cada um se repete). Avança 60 passos por
/// segundo: cada pulso acende 25 por passo nos 10 primeiros, depois enfraquece
/// 10 por passo; ao apagar recomeça com o ângulo 20° menor e o raio 0,4 menor,
/// até o ângulo chegar a 40°. O arco é uma tira de 21 pontos, a cada 15° a
/// partir de 195°, desenhada em malha imediata; as texturas de `file` e de
/// `filePattern`+`frames` alternam como quadros.</summary>
public partial class WaveEffectNode : EffectNode
{
    /// <summary>
    /// Passo counts steps in the current flash (negative while delayed), Tick counts all lit steps
    /// and is never reset, So counts finished flashes, and DraX is the outer edge's tilt in
    /// degrees.
    /// </summary>
    private struct Pulso { public bool Viva; public int Passo, So; public float Brilho, Raio, Tick, DraX; }
    private static readonly float[] CurvaH = { 0.4f, 0.5f, 0.6f, 0.7f, 0.8f, 0.9f };

    private readonly EffectDef d;
    private readonly EffPos de, para;
    private Pulso[] pulsos;
    private Vector3 _dir, _perp;
    private float _tamanho;
    private int _quadro, _maxVezes;
    private ImmediateMesh _malha;
    private StandardMaterial3D _mat;
    private Texture2D[] _texturas;

    public WaveEffectNode() { }
    public WaveEffectNode(EffectDef d, EffPos de, EffPos para)
    { this.d = d; this.de = de; this.para = para; }

    public override void Setup()
    {
        Vector3 apontar = Manager.ToRo(para) - Manager.ToRo(de);
        apontar.Y = 0;
        // A zero or purely vertical heading falls back to +X, so the arc still has a direction.
        _dir = apontar.LengthSquared() < 0.0001f ? Vector3.Right : apontar.Normalized();
        _perp = new Vector3(-_dir.Z, 0, _dir.X); // perpendicular ao rumo no plano
        _tamanho = (float)d.N("size", 30);
        _maxVezes = (int)d.N("maxPulses", 0);
        float raio = (float)d.N("radius", 3);
        pulsos = new Pulso[4];
        for (int i = 0; i < 4; i++)
            pulsos[i] = new Pulso { Viva = true, Passo = -8 * i, DraX = 70 - 5 * i, Raio = raio - 0.1f * i };
        var texs = new List<Texture2D>();
        if (d.S("file") is string f) texs.Add(EffectTexture("data\\texture\\" + f.Replace('/', '\\')));
        if (d.S("filePattern") is string p
            && d.Arr("frames") is double[] f3 && f3.Length == 3)
            for (int n = (int)f3[0]; n <= (int)f3[1]; n += Max(1, (int)f3[2]))
                texs.Add(EffectTexture("data\\texture\\" + p.Replace("%02d", n.ToString("00")).Replace('/', '\\')));
        texs.RemoveAll(t => t is null);
        _texturas = texs.ToArray();
        _malha = new ImmediateMesh();
        _mat = new StandardMaterial3D
        {
            ShadingMode = StandardMaterial3D.ShadingModeEnum.Unshaded,
            Transparency = StandardMaterial3D.TransparencyEnum.Alpha,
            BlendMode = StandardMaterial3D.BlendModeEnum.Add,
            CullMode = StandardMaterial3D.CullModeEnum.Disabled,
            VertexColorUseAsAlbedo = true, // brilho por vértice
            DisableReceiveShadows = true,
            AlbedoTexture = _texturas.Length > 0 ? _texturas[0] : null,
        };
        AddChild(new MeshInstance3D { Mesh = _malha, MaterialOverride = _mat,
            CastShadow = GeometryInstance3D.ShadowCastingSetting.Off });
    }

    private void Passo()
    {
        for (int i = 0; i < pulsos.Length; i++)
        {
            ref var p = ref pulsos[i];
            if (!p.Viva) continue;
            p.Passo++;
            if (p.Passo <= 0) continue;
            p.Tick++;
            // Brightness climbs over steps 1–9 to 225, then falls 10 per step, so it drops below
            // zero at step 32 and the flash restarts with a smaller tilt and radius.
            if (p.Passo < 10) p.Brilho = Min(250, p.Brilho + 25);
            else
            {
                p.Brilho -= 10;
                if (p.Brilho < 0)
                {
                    p.Brilho = 0; p.Passo = 0;
                    p.DraX -= 20; p.Raio -= 0.4f; p.So++;
                    if (p.DraX <= 40 || (_maxVezes > 0 && p.So >= _maxVezes)) p.Viva = false;
                }
            }
        }
    }

    public override bool Tick(double now)
    {
        if (pulsos is null) return false;
        _malha.ClearSurfaces();
        int alvo = (int)((now - StartMs) / 1000.0 * 60.0); // 60 passos por segundo
        if (alvo < 0) return true;
        // Catches up on every step missed since the last frame, capped at 400 in total (about 6.7
        // s).
        while (_quadro < alvo && _quadro < 400) { Passo(); _quadro++; }
        bool algum = false;
        foreach (var p in pulsos) algum |= p.Viva;
        if (!algum) return false;
        bool aberta = false;
        for (int i = 0; i < pulsos.Length; i++)
        {
            ref var p = ref pulsos[i];
            if (!p.Viva || p.Passo <= 0 || p.Brilho <= 0) continue;
            if (!aberta)
            {
                // The material is shared, so the first lit pulse picks the texture for every pulse
                // drawn this frame.
                if (_texturas.Length > 1) _mat.AlbedoTexture = _texturas[p.Passo % _texturas.Length];
                _malha.SurfaceBegin(Mesh.PrimitiveType.Triangles);
                aberta = true;
            }
            // Arc length grows as sin(6°·Passo) until step 15, e.g. half length at step 5.
            float porSin = p.Passo <= 15 ? Mathf.Sin(Mathf.DegToRad(6 * p.Passo)) : 1f;
            float da = Mathf.DegToRad(p.DraX);
            Color cor = new Color(1, 1, 1, p.Brilho / 255f);
            Vector3 dentroAnt = default, foraAnt = default;
            // 21 points from 195° to 495° cover 300° around the heading, leaving a 60° gap between
            // 135° and 195°.
            for (int i2 = 0; i2 <= 20; i2++)
            {
                // Ends taper: points 0–5 use 0.4–0.9, points 20–15 mirror them, and the middle is
                // full length.
                float escala = i2 <= 5 ? CurvaH[i2] : i2 >= 15 ? CurvaH[20 - i2] : 1f;
                float comp = Max(0, _tamanho * escala * porSin);
                float b = Mathf.DegToRad(195 + 15 * i2);
                Vector3 ext = _dir * Mathf.Cos(b) + _perp * Mathf.Sin(b);
                // The inner edge advances 0.75 per lit step and the outer edge 1, so the band
                // widens as it travels; all positions are scaled down by 5.
                Vector3 dentro = (ext * p.Raio + _dir * (0.75f * p.Tick)) / 5f;
                Vector3 fora = (ext * (p.Raio + comp * Mathf.Cos(da)) + _dir * p.Tick) / 5f
                    + new Vector3(0, -comp * Mathf.Sin(da) / 5f, 0);
                if (i2 > 0)
                {
                    // Two triangles per segment; U runs 0 to 1 along the arc, and V is 1 on the
                    // inner edge and 0 on the outer.
                    float cT = (i2 - 1) / 20f, cB = i2 / 20f;
                    Ponto(dentroAnt, cT, 1, cor); Ponto(foraAnt, cT, 0, cor); Ponto(dentro, cB, 1, cor);
                    Ponto(dentro, cB, 1, cor); Ponto(foraAnt, cT, 0, cor); Ponto(fora, cB, 0, cor);
                }
                dentroAnt = dentro; foraAnt = fora;
            }
        }
        if (aberta) _malha.SurfaceEnd();
        return true;
    }

    private void Ponto(Vector3 v, float u, float w, Color cor)
    {
        // ImmediateMesh applies the current color and UV to the next added vertex, so both are set
        // first.
        _malha.SurfaceSetColor(cor);
        _malha.SurfaceSetUV(new Vector2(u, w));
        _malha.SurfaceAddVertex(v);
    }
}
