/*
 * Draws speed lines as flat quads lying parallel to the level direction from _de to _para,
 * scrolling along it with acceleration while fading in and out. Setup fixes the axes and
 * randomizes every piece once, then wraps an ImmediateMesh in an unshaded, alpha-blended
 * MeshInstance3D. Each Tick clears the mesh and rebuilds it from elapsed time alone, so pieces
 * hold no state that changes after Setup.
 */
using System;
using Godot;

namespace EvneVik.Effects;

/// <summary>
/// Linhas de velocidade: pieces*8 quads paralelos à direção de "de" para "para",
/// rolando ao longo dela com fade in/out (textura padrão effect/line3y.tga).
/// </summary>
public partial class SpeedLinesEffectNode : EffectNode
{
    private readonly EffectDef _def; private readonly EffPos _de, _para;
    /// <summary>
    /// Lado is the signed sideways offset and Meia the half-width; both are divided by 5 in Tick.
    /// Fase is the starting point within the 0–200 scroll range.
    /// </summary>
    private struct Peca { public float Lado, Meia, Fase, Comprimento, Velocidade; public Godot.Color Cor; }
    private Peca[] _pecas; // pieces*2*4
    private Vector3 _dir, _perp;
    private ImmediateMesh _malha; private MeshInstance3D _mi;

    // Construtor sem parâmetros exigido pelo Godot; o outro é usado na criação direta do efeito.
    public SpeedLinesEffectNode() { }
    public SpeedLinesEffectNode(EffectDef d, EffPos de, EffPos para) { _def = d; _de = de; _para = para; }
    /// <summary>
    /// Returns an integer from 0 to ate inclusive; for example, Sorteio(2) yields 0, 1 or 2.
    /// </summary>
    private static int Sorteio(int ate) => (int)(GD.Randi() % (uint)(ate + 1));
    public override void Setup()
    {
        var delta = Manager.ToRo(_para) - Manager.ToRo(_de); delta.Y = 0f;
        // Height is dropped so the lines stay level. A near-zero distance falls back to
        // Vector3.Right rather than normalizing a zero vector.
        _dir = delta.LengthSquared() < 1e-4f ? Vector3.Right : delta.Normalized();
        _perp = new Vector3(-_dir.Z, 0, _dir.X);

        int pieces = Math.Clamp((int)_def.N("pieces", 4), 1, 16);
        _pecas = new Peca[pieces * 2 * 4];
        for (int i = 0; i < _pecas.Length; i++)
        {
            // Pieces alternate sides in consecutive groups of four: indices 0–3 go left, 4–7 go
            // right, and so on.
            float lado = i / 4 % 2 == 0 ? -1f : 1f;
            _pecas[i] = new Peca { Lado = lado * (15 + Sorteio(10)), Meia = .5f+.1f*Sorteio(5), Fase = Sorteio(199), Comprimento = 40+Sorteio(30), Velocidade = 1f+.1f*Sorteio(10),
                                   Cor = new Godot.Color(1f,1f,(225-20*Sorteio(2))/255f,1)};
        }

        // triângulos numa ImmediateMesh, refeitos a cada Tick
        _malha = new ImmediateMesh();
        var material = new StandardMaterial3D { ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded, Transparency = BaseMaterial3D.TransparencyEnum.Alpha, CullMode = BaseMaterial3D.CullModeEnum.Disabled, VertexColorUseAsAlbedo = true,
                                                DisableReceiveShadows = true, AlbedoTexture = EffectTexture(@"data\texture\"+(_def.S("file")??"effect/line3y.tga").Replace('/','\\')) };
        _mi = new MeshInstance3D { Mesh = _malha, MaterialOverride = material, CastShadow = GeometryInstance3D.ShadowCastingSetting.Off };
        AddChild(_mi);
    }

    public override bool Tick(double now)
    {
        if (_pecas == null) return false;
        // Elapsed time is converted to 60 fps frames; for example, 500 ms gives 30 frames.
        var frames = (float)((now - StartMs)/1000.0*60);
        _malha.ClearSurfaces();
        if (frames < 0f) return true;

        // Alpha climbs by 20 per frame to 200 at frame 10, holds until frame 20, then drops by 2
        // per frame and reaches 0 at frame 120, where Tick returns false.
        float alpha = frames <= 10 ? 20 * frames : 200f;
        if (frames > 20) alpha = 200f - 2 * (frames - 20);
        if (alpha <= 0f) return false;
        alpha /= 255f;
        var baseY = new Vector3(0, -1.2f, 0);

        _malha.SurfaceBegin(Godot.Mesh.PrimitiveType.Triangles); // dois triângulos por peça
        foreach (var peca in _pecas)
        {
            // Constant speed plus an accelerating term, wrapped at 200. With Fase 0 and Velocidade
            // 1 at frame 20 this gives 20 + 10.5 = 30.5, so the line starts at (30.5−100)/5 =
            // −13.9 along _dir.
            float pos = (peca.Fase + peca.Velocidade * frames + 0.05f * frames * (frames + 1) / 2) % 200;
            var inicio = (pos - 100) / 5f; var fim = (pos + peca.Comprimento - 100) / 5f;
            var esq = _perp*((peca.Lado+peca.Meia)/5) + baseY; var dir = _perp*((peca.Lado-peca.Meia)/5) + baseY;
            var cor = new Godot.Color(peca.Cor.R, peca.Cor.G, peca.Cor.B, alpha);
            var p1=esq+_dir*inicio; var p2=esq+_dir*fim; var p3=dir+_dir*inicio; var p4=dir+_dir*fim;
            Ponto(p1,0,0,cor); Ponto(p2,1,0,cor); Ponto(p3,0,1,cor);
            Ponto(p3,0,1,cor); Ponto(p2,1,0,cor); Ponto(p4,1,1,cor);
        }
        _malha.SurfaceEnd();
        return true;
    }
    private void Ponto(Vector3 v, float u, float w, Godot.Color cor) { _malha.SurfaceSetColor(cor); _malha.SurfaceSetUV(new Vector2(u, w)); _malha.SurfaceAddVertex(v); }
}
