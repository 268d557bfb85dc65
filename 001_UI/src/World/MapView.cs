using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Godot;
using EvneVik.Core;
using EvneVik.Effects;
using EvneVik.Formats;
using EvneVik.Resources;

namespace EvneVik.World;

/// <summary>RSW + GND rendered in one Node3D root, converted from BrowEdit's RO space
/// (right-handed, Y-down, Z-south) to Godot (right-handed, Y-up, Z-north) via a
/// single root node that flips Y and Z. Everything stays in RO coordinates below.</summary>
public partial class MapView : Node3D
{
    private static readonly object _loadLock = new(); // serializa a carga de mapa
    private const string GrupoMapas = "mapas_ro";
    public static Vector3 TintoDeStatus = Vector3.One;

    public string MapName { get; private set; } = null!;
    public Rsw Rsw { get; private set; } = null!;
    public Gnd Gnd { get; internal set; } = null!;
    public Gat Gat { get; private set; } = null!;
    public float? WaterY { get; private set; }
    public Node3D Root { get; private set; } = null!;
    /// <summary>Níveis de água por zona, numa grade _zonaW x _zonaH.
    /// null = sem grade (nível único ou sem água).</summary>
    private EvneVik.Formats.RoWater[]? _zonaAgua;
    private int _zonaW, _zonaH;
    public object LuzesDoMapa = null!;
    public GroundBuilder.EstadoChao ChaoHd = null!;
    // luz do chão por célula, montada na carga
    private Vector3[] _luzDoChao = null!;
    // topo do mapa, calculado no primeiro PickCell
    private float? _topoAlvo;
    // modelos, objetos próprios e grama: escondidos juntos pelo GraphicsSettings.EscondeObjetos
    private readonly List<Node3D> _osObjetos = new();

    public bool AguaPorZona => _zonaAgua != null;

    /// <summary>Ajusta WaterY ao nível da zona de água que contém a célula.</summary>
    public void AguaDaCelula(int celX, int celY)
    {
        if (_zonaAgua == null || Gnd == null) return;
        // Max(1, ...) avoids dividing by zero when there are more zones than GND tiles.
        int larguraZona = Math.Max(1, Gnd.Width / _zonaW);
        int alturaZona = Math.Max(1, Gnd.Height / _zonaH);
        // Cells are halved before the zone lookup. With Gnd.Width 100 and _zonaW 4, each zone is
        // 25 wide, so celX 130 gives 65 / 25 = zone 2. Clamp keeps the index inside the grid.
        int zx = Math.Clamp(celX / 2 / larguraZona, 0, _zonaW - 1);
        int zy = Math.Clamp(celY / 2 / alturaZona, 0, _zonaH - 1);
        // Negated because the level is in RO Y-down.
        WaterY = -_zonaAgua[zx + zy * _zonaW].Level;
    }

    // Re-aplica a visibilidade dos objetos sempre que o mapa entra na árvore
    public override void _EnterTree()
    {
        // Maps outside the tree are not found through the group by AplicarObjetos, so a toggle
        // made while detached is applied here.
        foreach (var o in _osObjetos) if (GodotObject.IsInstanceValid(o)) o.Visible = !GraphicsSettings.EscondeObjetos;
    }
    // Aplica a visibilidade dos objetos em todos os mapas já carregados;
    // o EnterTree cobre os que entram depois.
    public static void AplicarObjetos()
    {
        if (Engine.GetMainLoop() is not SceneTree arvore) return;
        foreach (var no in arvore.GetNodesInGroup(GrupoMapas))
            if (no is MapView mv)
                foreach (var o in mv._osObjetos) if (GodotObject.IsInstanceValid(o)) o.Visible = !GraphicsSettings.EscondeObjetos;
    }

    public static MapView Load(string mapName)
    {
        // Loads are serialized because Carregar reads and writes static state shared across loads.
        lock (_loadLock) return Carregar(mapName);
    }
    private static MapView Carregar(string mapName)
    {
        // tira a extensão .gat/.rsw do nome
        var sw = Stopwatch.StartNew();
        var nome = mapName.EndsWith(".gat", StringComparison.OrdinalIgnoreCase)
                || mapName.EndsWith(".rsw", StringComparison.OrdinalIgnoreCase)
                 ? mapName[..^4] : mapName;
        var rsw = Rsw.Load(Vfs.Read($@"data\{nome}.rsw")
                           ?? throw new Exception($"RSW nao encontrado: {nome}"));
        var gnd = Gnd.Load(Vfs.Read($@"data\{nome}.gnd")
                           ?? throw new Exception($"GND nao encontrado: {nome}"));
        var gat = Gat.Load(Vfs.Read($@"data\{nome}.gat")
                           ?? throw new Exception($"GAT nao encontrado: {nome}"));
        // ajustes do mapa, antes de montar a geometria
        MapaAjustes.Aplicar(nome, rsw, gnd);
        MapaAjustes.AplicarTerreno(gnd, gat);
        MapaAjustes.AplicarChao(gnd);
        MapaAjustes.AplicarSombra(gnd);
        MapaAjustes.AplicarAndar(gat);
        Log.Info($"Mapa {nome}: RSW 0x{rsw.Version:X} GND 0x{gnd.Version:X} {gnd.Width}x{gnd.Height}, {rsw.Models.Count} modelos (parse {sw.ElapsedMilliseconds} ms)");

        var map = new MapView { Name = "Map_" + nome, MapName = nome, Rsw = rsw, Gnd = gnd, Gat = gat };
        map.AoArLivre = MapaAjustes.AoArLivre ?? CalcularAoArLivre(nome);
        map.MostrarCeu = MapaAjustes.Ceu ?? (map.AoArLivre || CeuDoMapa.Achar(nome) != null);
        map.LuzesDoMapa = Luzes.Montar(rsw, gnd);
        map._luzDoChao = LuzDoChao.Montar(gnd, gat);

        // The RO-space root: Y flipped (RO Y-down → Godot Y-up), Z flipped
        // (RO Z-south → Godot Z-north), X unchanged
        map.Root = new Node3D
        {
            Name = "RoSpace",
            Transform = new Transform3D(
                new Basis(new Vector3(1, 0, 0),
                          new Vector3(0, -1, 0),
                          new Vector3(0, 0, -1)),
                Vector3.Zero),
        };
        map.AddChild(map.Root);
        map.Root.AddChild(GroundBuilder.Build(gnd, out var terrainMat));
        GroundBuilder.PorCelulasAndaveis(terrainMat, gat);
        map.ChaoHd = GroundBuilder.PegarMontado();
        Log.Info($"  terreno pronto em {sw.ElapsedMilliseconds} ms");

        map._osObjetos.Add(ModelBuilder.Build(rsw, gnd));
        map._osObjetos.Add(MapaAjustes.MontarNossos3D());
        var gramaMM = GramaBuilder.Build(gat, MapaAjustes.Grama);
        if (gramaMM != null) map._osObjetos.Add(gramaMM);
        // Um único ajuste esconde todos os objetos
        foreach (var o in map._osObjetos) { map.Root.AddChild(o);o.Visible = !GraphicsSettings.EscondeObjetos; }
        map.AddToGroup(GrupoMapas); // o AplicarObjetos acha pelo grupo
        Log.Info($"  modelos prontos em {sw.ElapsedMilliseconds} ms");

        // Água: a do GND, senão a do RSW; o nível do MapaAjustes sobrepõe.
        var water = gnd.ReadWater() ?? rsw.Water;
        // A MapaAjustes level overrides the file's level, or creates water on a map that has none.
        if (water != null && MapaAjustes.AguaNivel is float nivel) water.Level = nivel;
        if (water == null && MapaAjustes.AguaNivel is float ag0)
            water = new EvneVik.Formats.RoWater { Level = ag0 };
        // Grade por zona só quando o ajuste não fixa o nível
        int zw = 0, zh = 0;
        // Zones are only read when no fixed level is set; zw and zh stay 0 otherwise.
        var zonas = MapaAjustes.AguaNivel is null ? gnd.ReadWaterZones(out zw, out zh) : null;
        if (zonas != null)
        {
            var agua = WaterBuilder.BuildZonas(gnd, zonas, zw, zh);
            if (agua != null) map.Root.AddChild(agua);
            map._zonaAgua = zonas; map._zonaW = zw; map._zonaH = zh;
            // Passing the GND size as cell coordinates halves to about _zonaW / 2, _zonaH / 2, so
            // the initial level comes from the middle zone.
            map.AguaDaCelula(gnd.Width, gnd.Height);
        }
        else if (water != null)
        {
            var agua = WaterBuilder.Build(gnd, water);
            if (agua != null) { map.Root.AddChild(agua); map.WaterY = -water.Level; }
        }
        var emissores = EmissoresMapa.Montar(nome, gnd);
        if (emissores != null) map.Root.AddChild(emissores);
        var pegadas = Pegadas.Montar(map);
        if (pegadas != null) map.Root.AddChild(pegadas);
        return map;
    }
    /// <summary>Força das sombras no ciclo do dia.</summary>
    public float ForcaSombraCiclo { get; private set; } = 1f;
    // Direção e comprimento da sombra, em coordenada de mundo.
    public Vector2 DirSombra { get; private set; } = new(0f, 1f);
    public float ComprimentoSombra { get; private set; } = 1f;

    // Mapa a céu aberto: flag do MapaAjustes, senão calculado pelo nome
    // (mapa-mundo sim, interior/dungeon não).
    public bool AoArLivre { get; private set; } = true;
    public bool TemDiaNoite => AoArLivre && MapaAjustes.DiaNoite != false;
    // Se o céu é mostrado neste mapa.
    public bool MostrarCeu { get; private set; } = true;

    private static bool CalcularAoArLivre(string nome)
    {
        var n = (nome ?? "").ToLowerInvariant();
        // A name starting with a digit counts as indoor.
        if (n.Length > 0 && char.IsDigit(n[0])) return false;
        if (n == "eden_amplo" || n == "main_hall") return false;
        foreach (var p in new[] { "_in", "_dun", "_cave", "indoor", "prt_are", "_c0" })
            if (n.Contains(p)) return false;
        foreach (var p in new[] { "que_", "in_", "gl_", "gon_dun", "treasure", "job_", "arena" })
            if (n.StartsWith(p)) return false;
        return true;
    }

    /// <summary>Luz do chão na célula dada.</summary>
    public Vector3 LuzDoChaoEm(float cellX, float cellY) => LuzDoChao.Em(_luzDoChao, Gat?.Width ?? 0, Gat?.Height ?? 0, cellX, cellY);

    public float HeightAt(float x, float y) => Gat.HeightAt(x, y);

    /// <summary>Altura (Godot) na posição global (x,z), NaN fora do mapa.</summary>
    public float AlturaGlobal(float globalX, float globalZ)
    {
        // The root flips Z, so global Z maps to negative RO Y; X is unchanged.
        var x = globalX; var y = -globalZ; // o Z da raiz é invertido
        if (x < 0 || y < 0 || x >= Gat.Width || y >= Gat.Height) return float.NaN;
        return -HeightAt(x, y); // RO é Y-down; Godot Y-up (o eixo Y da raiz vira -Y)
    }

    /// <summary>RO-space → Godot-node-local position (centro da célula)</summary>
    public Vector3 RoPosition(float cellX, float cellY) =>
        new(cellX + 0.5f, HeightAt(cellX + 0.5f, cellY + 0.5f), cellY + 0.5f);

    /// <summary>RO-space → global (EvneVikWorld Node3D coordinates)</summary>
    public Vector3 RoToGlobal(Vector3 roPos) => Root.GlobalTransform * roPos;
    // Ponto mais alto do mapa (no RO-space -Y é cima), no mínimo -60
    private float TopoDoMapa()
    {
        float mn = 0f; foreach (var h in Gat.Heights) if (h < mn) mn = h;
        // Min keeps whichever is higher: the real top, or -60 when the map is flatter than that.
        return Math.Min(mn, -60f);
    }

    /// <summary>Ray pick: Godot global ray → RO cell coordinates (Y ignored for pathfinding)</summary>
    public bool PickCell(Vector3 origin, Vector3 dir, out Vector2I cell)
    {
        var t = Root.GlobalTransform;
        var inv = t.AffineInverse();
        var o = inv * origin;
        var d = inv.Basis * dir;
        cell = default;

        // In RO space the ray has to point down (positive Y). A level or upward ray can never
        // reach the ground, and a near-zero d.Y would blow up the division below.
        if (d.Y <= 1e-5f) return false;
        // o raio começa logo acima do ponto mais alto do mapa
        float alvoY = _topoAlvo ??= TopoDoMapa();
        // Start the march 5 units above the map's top (RO is Y-down, so smaller Y is higher),
        // clamped to 0 so it never starts behind the origin. With top -80, o.Y -200 and d.Y 2:
        // (-85 + 200) / 2 = 57.5.
        float ty = Math.Max(0f, (alvoY - 5 - o.Y) / d.Y);
        const float sm = 0.1f;
        const int max = 20000;
        Vector2I miss = default;
        bool haMiss = false;
        int misses = 0;
        // Steps of 0.1 over at most 20000 iterations cover 2000 units of ray length past the
        // start.
        for (int st = 0; st < max; st++, ty += sm)
        {
            var p = o + d * ty;
            // Samples outside the grid are skipped and do not count as misses.
            if (p.X < 0 || p.Z < 0 || p.X >= Gat.Width || p.Z >= Gat.Height)
            {
                if (p.Y > 60f) break; // past the map and far above
                continue;
            }
            // Y-down, so p.Y at or past the ground height means the ray has reached or crossed the
            // surface.
            if (p.Y >= Gat.HeightAt(p.X, p.Z))
            {
                var c = new Vector2I((int)p.X, (int)p.Z);
                if (Gat.IsWalkable(c.X, c.Y)) { cell = c; return true; }
                // sem célula andável: a primeira célula atingida vale como clique
                if (!haMiss) { miss = c; haMiss = true; }
                // After 600 unwalkable hits the first one hit is returned instead.
                if (++misses > 600) break; // não varre o mapa todo
            }
        }
        if (haMiss) { cell = miss; return true; }
        return false;
    }
}
