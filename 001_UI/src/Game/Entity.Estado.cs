/*
 * Holds the per-entity state of this Entity node: display labels, tint, movement speed, path lists
 * and several cached values that start at sentinel values such as -1 or NaN.
 */
using Godot;

namespace EvneVik.Game;

public partial class Entity : Node3D
{
    public string Name       = "";
    public Color  TintBase   = Colors.White;
    /// <summary>
    /// A HashSet ignores duplicate adds, and readonly fixes only the reference, so the contents can
    /// still change.
    /// </summary>
    public readonly System.Collections.Generic.HashSet<int> VirtudeEfst = [];
    public readonly System.Collections.Generic.HashSet<string> VirtudeNaTela = [];
    private int _corpoAntes = -1;  // Corpo anterior

    public string PartyName     = "";
    public string GuildName     = "";
    public string GuildPosition = "";
    public string RateTitulo    = "";
    public float  Speed         = 150f;

    /// <summary>
    /// Like the HashSet fields, this list can still be filled and cleared because only its
    /// reference is readonly.
    /// </summary>
    private readonly System.Collections.Generic.List<Vector2> _path = [];
    /// <summary>Tempo de cada célula do caminho, paralelo a <see cref="_path"/>.</summary>
    private readonly System.Collections.Generic.List<double> _pathTempos = [];
    private int _rotaSeg = -1;
    /// <summary>
    /// NaN compares unequal to every double, itself included.
    /// </summary>
    private double _ultimaHora = double.NaN;
    private float _baixoNpc = float.NaN;
    private int _afterAction = -1;
    private float _shadowStrength = -1f;
    private float _shadowR = -1f;
    private Vector3 _luzDoChao = Vector3.One;
    private int _hpNoNome = -1;

    public int MissaoTipo = -1;                   // -1 = sem marca
}
