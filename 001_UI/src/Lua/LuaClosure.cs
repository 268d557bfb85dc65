namespace EvneVik.Lua;

/// <summary>Função Lua compilada (Proto + upvalues).</summary>
public sealed class LuaClosure : LuaFunction
{
    public readonly Proto Proto;
    internal readonly Upvalue[] Upvalues;

    internal LuaClosure(Proto p)
    {
        Proto = p;
        // Slots start null; the closure opcode fills each one right after construction.
        Upvalues = new Upvalue[p.NumUpvalues];
    }

    public override object?[] Call(LuaState state, object?[] args) => state.Execute(this, args);
}

/// <summary>Upvalue: aberto aponta para um slot da pilha; fechado guarda o próprio valor.</summary>
internal sealed class Upvalue
{
    public object?[] Stack;
    public int Index;
    public object? Value;
    public bool IsOpen = true;

    /// <summary>
    /// While open, reads and writes go to the owning frame's stack slot, so both sides see each
    /// other's changes.
    /// </summary>
    public object? Get() => IsOpen ? Stack[Index] : Value;

    public void Set(object? v)
    {
        if (IsOpen) Stack[Index] = v;
        else Value = v;
    }
}

/// <summary>Protótipo de função Lua (um .lub compilado).</summary>
public sealed class Proto
{
    public uint[] Code;
    public object?[] Constants;
    public Proto[] Protos;
    public int NumUpvalues, NumParams, MaxStack;
    public bool IsVararg;
    public string Source;
}
