/*
 * Plays an animated sprite sheet as a 3D effect: Setup loads and caches the texture, builds an
 * unshaded material whose UV scale covers one grid cell, and adds either a ground plane or a
 * billboard quad. Tick then moves the UV offset to the current cell. Setup must run before Tick,
 * because Tick ends the effect while the material is unset.
 */
using System.Collections.Generic;
using System.IO;
using Godot;
using EvneVik.Core;
using static System.Math;

namespace EvneVik.Effects;

/// <summary>Sprite-sheet animado: uma textura em grade de `columns`×`rows`
/// quadros; cada frame vira o offset de UV da grade. Altura fixa (`height`),
/// largura pela proporção do quadro na grade. Dois modos: `flat` deita um
/// quadrado de lado `size` no chão; senão é um billboard ancorado pelo
/// `pivotY` (1 = pés). Toca a `fps` quadros por segundo, em ciclo ou
/// repetindo o trecho `loopStart`–`loopEnd`.</summary>
public partial class SheetEffectNode : EffectNode
{
    /// <summary>
    /// Shared by every instance and keyed by file name; a missing file caches null, so it is not
    /// looked up again.
    /// </summary>
    private static readonly Dictionary<string, Texture2D> _cache = new();
    private readonly EffectDef d;
    private StandardMaterial3D _mat;
    private int _colunas, _linhas, _quadros;

    public SheetEffectNode() { }
    public SheetEffectNode(EffectDef d) => this.d = d;

    public override void Setup()
    {
        string f = d.S("file") ?? "";
        if (!_cache.TryGetValue(f, out var tex))
        {
            string caminho = ClientConfig.Fora("assets/efeitos/" + f);
            Image img = File.Exists(caminho) ? Image.LoadFromFile(caminho) : null;
            _cache[f] = tex = img != null ? ImageTexture.CreateFromImage(img) : null;
        }
        // Without a texture _mat stays null, so Tick returns false on its first call.
        if (tex is null) return;
        _colunas = Max(1, (int)d.N("columns", 1));
        _linhas = Max(1, (int)d.N("rows", 1));
        // Frame count defaults to every cell and is clamped to the grid, e.g. a 4×2 grid with
        // frames 10 gives 8.
        _quadros = Clamp((int)d.N("frames", _colunas * _linhas), 1, _colunas * _linhas);
        float h = (float)d.N("height", 4);
        // Width keeps one cell's aspect: a 512×256 sheet in 4×2 has 128×128 cells, so w equals h.
        float w = h * ((float)tex.GetWidth() / _colunas) / ((float)tex.GetHeight() / _linhas);
        bool chao = d.Truthy("flat");
        _mat = new StandardMaterial3D
        {
            ShadingMode = StandardMaterial3D.ShadingModeEnum.Unshaded,
            Transparency = StandardMaterial3D.TransparencyEnum.Alpha,
            BlendMode = d.N("blendMode", 0) == 2
                ? StandardMaterial3D.BlendModeEnum.Add
                : StandardMaterial3D.BlendModeEnum.Mix,
            CullMode = StandardMaterial3D.CullModeEnum.Disabled,
            BillboardMode = chao ? StandardMaterial3D.BillboardModeEnum.Disabled
                                 : StandardMaterial3D.BillboardModeEnum.Enabled,
            BillboardKeepScale = true,
            DisableReceiveShadows = true,
            AlbedoTexture = tex,
            AlbedoColor = new Color(1, 1, 1, (float)d.N("alphaMax", 1)),
            Uv1Scale = new Vector3(1f / _colunas, 1f / _linhas, 1),
        };
        // QuadMesh is centred on its position, so pivotY 1 places the quad from -h to 0 on Y and
        // pivotY 0.5 centres it on the origin.
        float topoAcima = ((float)d.N("pivotY", 1) - 0.5f) * h; // pano na altura do pivot
        if (chao)
        {
            float lado = (float)d.N("size", 7);
            AddChild(new MeshInstance3D
            {
                Mesh = new PlaneMesh { Size = new Vector2(lado, lado) },
                MaterialOverride = _mat,
                CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
                Position = new Vector3(0, -0.06f, 0),
                Scale = new Vector3(1, 1, -1),
            });
            return;
        }
        AddChild(new MeshInstance3D
        {
            Mesh = new QuadMesh { Size = new Vector2(w, h) },
            MaterialOverride = _mat,
            CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
            Position = new Vector3(0, -topoAcima, 0),
        });
    }

    public override bool Tick(double now)
    {
        if (_mat is null) return false;
        if (!Persistent && EndMs > 0 && now > EndMs) return false;
        // Elapsed seconds times fps, e.g. 1.5 s at 20 fps is frame 30; times before StartMs read
        // as frame 0.
        int idx = (int)(Max(0, now - StartMs) / 1000.0 * d.N("fps", 20));
        if (d.Has("loopStart")) // a parte que repete do loop
        {
            int a = Clamp((int)d.N("loopStart", 0), 0, _quadros - 1);
            int b2 = Clamp((int)d.N("loopEnd", _quadros - 1), a, _quadros - 1);
            // Frames up to loopEnd play once from 0, then only loopStart–loopEnd repeat: with 8
            // frames and loop 2–5, frame 30 becomes 2 + 28 % 4 = 2.
            if (idx > b2) idx = a + (idx - a) % (b2 - a + 1);
        }
        else idx %= _quadros;
        // Cell column is idx % columns and row is idx / columns; frame 5 in a 4×2 grid gives
        // offset (0.25, 0.5).
        _mat.Uv1Offset = new Vector3((idx % _colunas) / (float)_colunas, (idx / _colunas) / (float)_linhas, 0);
        return true;
    }
}
