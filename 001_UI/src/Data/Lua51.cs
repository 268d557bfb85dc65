using System;
using System.Collections.Generic;
using System.Linq;
using EvneVik.Lua;

namespace EvneVik.Data;

/// <summary>Fachada sobre o interpretador Lua 5.1 do projeto (LuaState): carrega os .lub do
/// cliente e mostra tabelas, funcoes e nativas com valores C# (double, string, Tabela, Funcao, Nativa).</summary>
public sealed class Lua51
{
    /// <summary>Funcao C# chamada pelo Lua; devolver null vale nenhum retorno.</summary>
    public delegate object[] Nativa(object[] argumentos);

    /// <summary>Chamadas a nativas aceitas desde o ultimo zerar de Passos.</summary>
    public const int LimitePassos = 100000;
    /// <summary>
    /// Counts calls from Lua into C# natives across every run and is never reset here. The caller
    /// must zero it before each run, or earlier runs eat into the LimitePassos budget.
    /// </summary>
    public int Passos;
    LuaState lua;
    public Tabela G { get; private set; }

    /// <summary>Abre o estado com a biblioteca basica (print, pairs, string, table, math...).</summary>
    public void Basico() { lua = new LuaState(); G = new Tabela(this, lua.Globals); }

    /// <summary>Compila um .lub (bytecode ou texto) num trecho que roda ao ser chamado.</summary>
    public Funcao Carregar(byte[] dados, string nome = "chunk") => new(LuaState.IsBytecode(dados)
        ? lua.LoadBytecode(dados)
        : new NativeFunction(nome, (s, a) => { s.DoBuffer(dados, nome); return LuaUtil.None; }));

    /// <summary>
    /// Arguments go through Para and results through De. Tabela, Funcao and Nativa cross as their
    /// Lua values, and int, long and float arrive in Lua as double.
    /// </summary>
    public object[] Chamar(Funcao f, params object[] argumentos) =>
        lua.Call(f.F, argumentos.Select(Para).ToArray()).Select(De).ToArray();

    /// <summary>
    /// A bool counts as 1 or 0. Anything LuaUtil.ToNumber cannot turn into a number gives 0, so a
    /// missing value and a real 0 look the same.
    /// </summary>
    public static double ComoNumero(object v) => v is bool b ? (b ? 1 : 0) : LuaUtil.ToNumber(v) ?? 0;

    /// <summary>
    /// The LuaClosure arm must stay above the LuaFunction arm, because a closure is also a
    /// LuaFunction. Closures become Funcao so their prototype stays reachable; any other function
    /// becomes a Nativa that calls back into this same state.
    /// </summary>
    object De(object v) => v switch
    {
        LuaTable t => new Tabela(this, t),
        LuaClosure c => new Funcao(c),
        LuaFunction f => new Nativa(a => f.Call(lua, a.Select(Para).ToArray()).Select(De).ToArray()),
        _ => v
    };

    /// <summary>
    /// Each Nativa gets a fresh NativeFunction on every conversion, named after the delegate's
    /// method. Integer and float types are widened to double because Lua 5.1 numbers are doubles.
    /// </summary>
    object Para(object v) => v switch
    {
        Tabela t => t.T,
        Funcao f => f.F,
        Nativa n => new NativeFunction(n.Method.Name, (s, a) =>
        {
            // Every native call counts, including calls made while another native is still
            // running. The throw surfaces inside the Lua run as a LuaException.
            if (++Passos > LimitePassos) throw new LuaException("passos demais");
            // A null return from the native means no return values, not a single nil.
            return n(a.Select(De).ToArray())?.Select(Para).ToArray() ?? LuaUtil.None;
        }),
        int or long or float => Convert.ToDouble(v),
        _ => v
    };

    /// <summary>Tabela Lua; D copia os pares com os valores ja convertidos.</summary>
    public sealed class Tabela
    {
        readonly Lua51 vm;
        internal readonly LuaTable T;
        internal Tabela(Lua51 vm, LuaTable t) { this.vm = vm; T = t; }
        /// <summary>
        /// Builds a new dictionary on every access from T.Hash. Keys are left as raw Lua values, so
        /// numeric keys are double; only the values are converted.
        /// </summary>
        public Dictionary<object, object> D => T.Hash.ToDictionary(p => p.Key, p => vm.De(p.Value));
        /// <summary>
        /// Reads convert with De and writes with Para, so the same table can be used from both
        /// sides.
        /// </summary>
        public object this[object chave] { get => vm.De(T[chave]); set => T[chave] = vm.Para(value); }
    }

    /// <summary>Funcao Lua compilada; P e o prototipo (sem prototipo para trechos em texto).</summary>
    public sealed class Funcao
    {
        internal readonly LuaFunction F;
        internal Funcao(LuaFunction f) => F = f;
        /// <summary>
        /// Text chunks are wrapped in a NativeFunction by Carregar, so for them P is null.
        /// </summary>
        public Proto P => F is LuaClosure c ? new Proto(c.Proto) : null;
    }

    /// <summary>Prototipo: instrucoes, constantes e funcoes internas.</summary>
    public sealed class Proto
    {
        readonly EvneVik.Lua.Proto p;
        internal Proto(EvneVik.Lua.Proto p) => this.p = p;
        public uint[] Codigo => p.Code;
        public object[] K => p.Constants;
        /// <summary>
        /// Wraps each inner prototype anew every time it is enumerated.
        /// </summary>
        public IEnumerable<Proto> Protos => p.Protos.Select(x => new Proto(x));
    }
}
