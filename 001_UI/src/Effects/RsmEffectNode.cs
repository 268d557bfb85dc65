/*
 * Loads the .rsm model named by the definition's "file" entry and adds it as a child. When the
 * merged bounds of its meshes exceed either size limit, it scales the model down uniformly. The
 * node lasts until the base class's time check ends it.
 */
using System;
using System.Collections.Generic;
using Godot;
using EvneVik.Core;
using EvneVik.Resources;
using EvneVik.World;

namespace EvneVik.Effects;

/// <summary>
/// Efeito montado sobre um modelo .rsm do GRF. O modelo e encolhido para caber em
/// no maximo 2 celulas de largura e 2.2 de altura; vive ate o fim do tempo.
/// </summary>
public partial class RsmEffectNode : EffectNode
{
    private static readonly HashSet<string> _warned = new();
    private readonly EffectDef? _d;
    public RsmEffectNode() { }

    public RsmEffectNode(EffectDef d) => _d = d;

    private const float MaxFootprintCells = 2.0f;
    const float MaxHeightCells = 2.2f;

    public override void Setup()
    {
        string? file = _d!.S("file");
        if (string.IsNullOrEmpty(file)) return;
        // Separators become backslashes and the .rsm extension is added when missing, so "a/b" is
        // looked up as "a\b.rsm".
        file = file.Replace('/', '\\');
        if (!file.EndsWith(".rsm", StringComparison.OrdinalIgnoreCase)) file += ".rsm";
        var model = ModelBuilder.BuildSolto(file, 0.2f * (float)_d.N("size", 1));
        if (model == null) { Log.Warn($"Modelo de efeito nao encontrado: {Enc.ToDisplay(file)}"); return; }
        AddChild(model);
        Aabb? local = null;
        foreach (Node n in model.GetChildren())
        {
            if (n is not MeshInstance3D mi || mi.Mesh == null) continue;
            // Each mesh box is moved into this node's space by the model transform, then merged
            // into one box.
            Aabb w = model.Transform * mi.Mesh.GetAabb();
            local = local == null ? w : local.Value.Merge(w);
        }
        if (local == null) return;
        Vector3 size = local.Value.Size;
        float footprint = Mathf.Max(size.X, size.Z), scale = 1f;

        if (footprint > MaxFootprintCells || size.Y > MaxHeightCells)
        {
            // The smaller ratio satisfies both limits: footprint 4 and height 1.1 give min(0.5, 2)
            // = 0.5.
            scale = Mathf.Min(MaxFootprintCells / Mathf.Max(.01f, footprint), MaxHeightCells / Mathf.Max(.01f, size.Y));
            model.Transform = model.Transform.Scaled(Vector3.One * scale);
        }
        // Sizes are logged once per file path.
        if (_warned.Add(file))
            Log.Info($"Modelo de efeito {Enc.ToDisplay(file)}: {size.X:0.00} x {size.Y:0.00} x {size.Z:0.00} celulas"
                   + (scale < 1f ? $", encolhido para {scale * 100f:0}%" : ""));
    }

    public override bool Tick(double now) => !TimeOver(now);

}
