using EvneVik.Core;
using EvneVik.Lua;

namespace EvneVik.Data;

/// <summary>
/// Monstros desenhados em 3D no lugar do .spr, da tabela <c>Monstros3D</c> das tabelas do projeto:
/// <c>Monstros3D[classe] = { arquivo = "x.glb", altura = 2, sombra = 1, giro = 0 }</c>; o .glb fica em models/monstros.
/// </summary>
public static class Monstros3D
{
    /// <summary>
    /// One Monstros3D entry, already resolved to a disk path with defaults applied.
    /// </summary>
    public sealed class Ficha
    {
        /// <summary>Caminho do .glb em disco.</summary>
        public string Caminho;
        /// <summary>Altura em células.</summary>
        public float Altura;
        /// <summary>Raio da sombra no chão, em células (0 = pela altura).</summary>
        public float Sombra;
        /// <summary>Giro extra do modelo, em graus.</summary>
        public float Giro;
    }

    /// <summary>
    /// Also caches null for classes without a model, so the Lua table is read at most once per
    /// class.
    /// </summary>
    static readonly Dictionary<int, Ficha> _fichas = new();

    /// <summary>A ficha da classe; null quando ela não tem modelo 3D.</summary>
    public static Ficha Achar(int classe)
    {
        if (_fichas.TryGetValue(classe, out Ficha ja)) return ja;
        Ficha f = null;
        // Lua keys are numbers, so the class is looked up as a double. An entry without a string
        // "arquivo" counts as having no model.
        if ((ClientData.Lua.Globals["Monstros3D"] as LuaTable)?[(double)classe] is LuaTable t && t["arquivo"] is string arquivo)
            f = new Ficha
            {
                Caminho = System.IO.Path.Combine(ClientConfig.Fora("models/monstros"), arquivo),
                Altura = t["altura"] is double a && a > 0 ? (float)a : 1.5f,
                Sombra = t["sombra"] is double s ? (float)s : 0f,
                Giro = t["giro"] is double g ? (float)g : 0f,
            };
        // A null result is stored as well. Later changes to Monstros3D are never seen for a class
        // already looked up.
        return _fichas[classe] = f;
    }
}
