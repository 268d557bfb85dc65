using System.Runtime.CompilerServices;
using Godot;
using EvneVik.Game;
using EvneVik.World;

namespace EvneVik.Effects;

/// <summary>
/// Pegadas na neve: cada passo de personagem deixa dois pés no chão que somem aos poucos.
/// Uma camada por mapa (Montar), no espaço RO, com até Max marcas reaproveitadas em roda.
/// </summary>
public partial class Pegadas : MultiMeshInstance3D
{
    private const int Max = 256;
    private const double Duracao = 20;
    private const float Lado = 0.14f, Opacidade = 0.5f, NeveMinima = 0.2f;
    /// <summary>
    /// Keyed weakly by map, so a layer does not keep a discarded MapView alive; Montar replaces any
    /// earlier layer for the same map.
    /// </summary>
    private static readonly ConditionalWeakTable<MapView, Pegadas> Camadas = new();
    private readonly double[] _nasceu = new double[Max];
    private int _proxima;
    private double _agora, _recalculo;

    public static Pegadas Montar(MapView map)
    {
        var p = new Pegadas
        {
            Name = "Pegadas",
            CastShadow = ShadowCastingSetting.Off,
            Multimesh = new MultiMesh
            {
                TransformFormat = MultiMesh.TransformFormatEnum.Transform3D, UseColors = true, InstanceCount = Max, VisibleInstanceCount = 0,
                Mesh = new PlaneMesh { Size = new Vector2(0.2f, 0.32f) },
            },
            MaterialOverride = new StandardMaterial3D
            {
                ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded, Transparency = BaseMaterial3D.TransparencyEnum.Alpha,
                VertexColorUseAsAlbedo = true, CullMode = BaseMaterial3D.CullModeEnum.Disabled, AlbedoColor = new Color(0.5f, 0.56f, 0.7f),
            },
        };
        Camadas.AddOrUpdate(map, p);
        return p;
    }

    /// <summary>Passo de uma entidade: só marca personagens, com neve no chão.</summary>
    public static void Marcar(Entity quem, MapView map, Vector2 de, Vector2 para)
    {
        // Marks only player-like entities, and only when snow is at least 0.2.
        if (quem != null && map != null && WeatherSystem.Neve >= NeveMinima && quem.IsPlayerLike) Pisar(map, de, para, quem.Id);
    }

    /// <summary>Dois pés no caminho da célula de para a célula para; quem decide o pé que sai primeiro.</summary>
    public static void Pisar(MapView map, Vector2 de, Vector2 para, ulong quem)
    {
        // No layer mounted for this map, or it was freed: nothing is marked.
        if (!Camadas.TryGetValue(map, out var c) || !IsInstanceValid(c)) return;
        var dir = para - de;
        // A step with no length is skipped, since there is no direction to normalize.
        if (dir.LengthSquared() < 1e-4f) return;
        dir = dir.Normalized();
        var lado = new Vector2(-dir.Y, dir.X) * Lado;
        // The first foot's side comes from the id plus the rounded cell: id 7 at (3,4) gives 14,
        // even, so the first foot goes to the +lado side.
        ulong primeiro = quem + (ulong)(Mathf.RoundToInt(de.X) + Mathf.RoundToInt(de.Y));
        for (int i = 0; i < 2; i++)
        {
            // Feet sit at a quarter and three quarters of the step, on opposite sides, 0.14 off
            // the path.
            var pe = de + dir * (0.25f + 0.5f * i) + lado * (((primeiro + (ulong)i) & 1) == 0 ? 1 : -1);
            var pos = map.RoPosition(pe.X, pe.Y) - new Vector3(0, 0.01f, 0);   // um fio acima do chão (Y do RO desce)
            if (map.WaterY is float agua && pos.Y > -agua) continue;   // debaixo d'água não marca
            c.Por(new Transform3D(new Basis(Vector3.Up, Mathf.Atan2(dir.X, dir.Y)), pos));
        }
    }

    private void Por(Transform3D t)
    {
        int i = _proxima;
        // Ring of 256 marks: the 257th overwrites the oldest.
        _proxima = (_proxima + 1) % Max;
        _nasceu[i] = _agora;
        Multimesh.SetInstanceTransform(i, t);
        Multimesh.SetInstanceColor(i, new Color(1, 1, 1, Opacidade));
        // The visible count only grows, up to Max once the ring has wrapped.
        Multimesh.VisibleInstanceCount = Mathf.Max(Multimesh.VisibleInstanceCount, i + 1);
    }

    public override void _Process(double delta)
    {
        _agora += delta;
        // Alpha is recomputed every 0.25 s and fades linearly over 20 s: a mark 10 s old sits at
        // 0.25.
        if ((_recalculo -= delta) > 0) return;
        _recalculo = 0.25;
        for (int i = 0; i < Multimesh.VisibleInstanceCount; i++)
            Multimesh.SetInstanceColor(i, new Color(1, 1, 1, Opacidade * (float)Mathf.Clamp(1 - (_agora - _nasceu[i]) / Duracao, 0, 1)));
    }
}
