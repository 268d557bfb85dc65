/*
 * Runs Lua 5.1 code for the host. A buffer is either compiled Lua 5.1 bytecode or text. Bytecode
 * is parsed by the nested BytecodeReader into a Proto tree and run by a register-based interpreter
 * loop; text is handed to LuaText. The constructor fills Globals with a small standard library of
 * NativeFunction wrappers (base functions plus string, table and math tables), and interpreted
 * code and natives reach each other through Call. Each interpreted call keeps its own register
 * array, constant list and open-upvalue list, while the shared callDepth counter caps nesting at
 * 200 Execute calls. Errors surface as LuaException, which pcall turns into a false result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using EvneVik.Core;
using EvneVik.Lua;

namespace EvneVik.Lua;

/// <summary>Interpretador Lua 5.1.</summary>
public sealed class LuaState {
	/// <summary>
	/// Global environment for every chunk run on this state; the global read and write opcodes go
	/// straight to this table, and string values are indexed through its "string" entry.
	/// </summary>
	public readonly LuaTable Globals = new();

	public LuaState() => InstallStdLib();

	// ---------- API de alto nivel ----------

	public static bool IsBytecode(byte[] data) =>
		data.Length > 12 && data[0] == 27 && data[1] == (byte)'L' && data[2] == (byte)'u' && data[3] == (byte)'a';

	/// <summary>
	/// Besides the signature test, byte 4 must be 0x51, the Lua 5.1 version byte; the remaining
	/// header bytes are checked by BytecodeReader. The parsed main function is wrapped in a closure
	/// ready for Execute.
	/// </summary>
	public LuaClosure LoadBytecode(byte[] data) {
		if (!IsBytecode(data) || data[4] != 0x51)
			throw new LuaException("bytecode Lua 5.1 invalido");
		var reader = new BytecodeReader(data);
		return new LuaClosure(reader.ReadFunction());
	}

	/// <summary>
	/// A LuaFunction is called directly. A table is called through a function stored under __call
	/// in its metatable, with the table passed first and the original arguments after it; that
	/// lookup reads the metatable's Hash, so it is raw. Anything else throws.
	/// </summary>
	public object?[] Call(object? fn, params object?[] args) {
		if (fn is LuaFunction f)
			return f.Call(this, args);
		if (fn is LuaTable t && t.Metatable != null && t.Metatable.Hash.TryGetValue("__call", out var call) && call is LuaFunction cf) {
			var newArgs = new object?[args.Length + 1];
			newArgs[0] = t;
			Array.Copy(args, 0, newArgs, 1, args.Length);
			return cf.Call(this, newArgs);
		}
		throw new LuaException("tentativa de chamar um valor " + LuaUtil.TypeName(fn));
	}

	/// <summary>Executa um script Lua (bytecode ou texto).</summary>
	public void DoBuffer(byte[] data, string name) {
		// Buffers that start with the bytecode signature run as compiled chunks with no arguments;
		// all others are treated as source text.
		if (IsBytecode(data)) {
			LuaClosure c = LoadBytecode(data);
			Execute(c, LuaUtil.None);
			return;
		}
		LuaText.Run(this, data, name);
	}

	// ---------- VM ----------

	private static object?[] Pack(params object?[] values) => values;

	private static object? Arg(object?[] args, int index) =>
		index < args.Length ? args[index] : null;

	/// <summary>
	/// Falls back when the argument is absent or ToNumber yields null; e.g. string.sub with no end
	/// index gets -1.
	/// </summary>
	private static double ArgNumber(object?[] args, int index, double fallback = 0) =>
		LuaUtil.ToNumber(Arg(args, index)) ?? fallback;

	private void Register(LuaTable table, string name, Func<LuaState, object?[], object?[]> fn) =>
		table[name] = new NativeFunction(name, fn);

	private void InstallStdLib() {
		LuaTable globals = Globals;
		globals["_G"] = globals;
		// Arguments are converted with ToStr, joined by tabs and written to the host log.
		Register(globals, "print", static (state, args) => { Log.Info("[lua] " + string.Join("\t", args.Select(LuaUtil.ToStr))); return LuaUtil.None; });
		Register(globals, "type", static (state, args) => Pack(LuaUtil.TypeName(Arg(args, 0))));
		Register(globals, "tostring", static (state, args) => Pack(LuaUtil.ToStr(Arg(args, 0))));
		// With a base argument and a string value, the text is parsed as an integer by
		// Convert.ToInt64, which accepts only bases 2, 8, 10 and 16. Any other base, or unparsable
		// text, is caught and yields nil. Without a base, ToNumber decides.
		Register(globals, "tonumber", static (state, args) => {
			object? v = Arg(args, 0);
			if (args.Length > 1 && v is string str) {
				try { return Pack((double)Convert.ToInt64(str.Trim(), (int)ArgNumber(args, 1, 10))); }
				catch { return Pack((object?)null); }
			}
			return Pack(LuaUtil.ToNumber(v));
		});
		// On success all arguments are returned unchanged, so assert can wrap an expression and
		// pass its values on.
		Register(globals, "assert", static (state, args) => {
			if (!LuaUtil.Truthy(Arg(args, 0))) throw new LuaException(LuaUtil.ToStr(Arg(args, 1) ?? "assertion failed"));
			return args;
		});
		Register(globals, "error", static (state, args) => { throw new LuaException(LuaUtil.ToStr(Arg(args, 0))); });
		// Only LuaException is caught. Success gives true followed by every value the call
		// returned; failure gives false and the message.
		Register(globals, "pcall", static (state, args) => {
			try { object?[] v = state.Call(Arg(args, 0), args.Skip(1).ToArray()); return Pack([true, ..v]); }
			catch (LuaException e) { return Pack(false, e.Message); }
		});
		// args[0] is the selector, so skipping 'start' entries returns values from the start-th
		// extra argument on. E.g. select(2, "a", "b", "c") skips [2, "a"] and returns "b", "c"; an
		// index past the end returns nothing.
		Register(globals, "select", static (state, args) => {
			if (Arg(args, 0) is string first && first == "#") return Pack((double)(args.Length - 1));
			int start = (int)ArgNumber(args, 0, 1);
			return start >= args.Length ? LuaUtil.None : args.Skip(start).ToArray();
		});
		// Reads the table's Hash directly, bypassing metatables; an int key is widened to double
		// before the lookup.
		Register(globals, "rawget", static (state, args) => { Dictionary<object, object?> hash = ((LuaTable)Arg(args, 0)!).Hash; return Pack(hash.TryGetValue(Arg(args, 1) is int n ? (double)n : Arg(args, 1)!, out object? value) ? value : null); });
		Register(globals, "rawset", static (state, args) => { ((LuaTable)Arg(args, 0)!)[Arg(args, 1)!] = Arg(args, 2); return Pack(Arg(args, 0)); });
		Register(globals, "setmetatable", static (state, args) => { ((LuaTable)Arg(args, 0)!).Metatable = Arg(args, 1) as LuaTable; return Pack(Arg(args, 0)); });
		Register(globals, "getmetatable", static (state, args) => Pack((Arg(args, 0) as LuaTable)?.Metatable));
		Register(globals, "unpack", static (state, args) => {
			var t = (LuaTable)Arg(args, 0)!;
			// The range defaults to 1 through the table's Length; an empty or inverted range gives
			// a zero-length result.
			int from = (int)ArgNumber(args, 1, 1), to = args.Length > 2 ? (int)ArgNumber(args, 2, 0) : t.Length;
			var res = new object?[Math.Max(0, to - from + 1)];
			for (int i = from; i <= to; i++) res[i - from] = t[(double)i];
			return res;
		});
		// Scans the hash until the previous key is found and returns the entry after it, so each
		// step costs time proportional to that key's position. A nil key starts at the first
		// entry; a last or absent key gives nil.
		NativeFunction nextFn = new NativeFunction("next", static (state, args) => {
			LuaTable t = (LuaTable)Arg(args, 0)!;
			object? last = Arg(args, 1);
			bool seen = last == null;
			foreach (KeyValuePair<object, object?> kv in t.Hash) {
				if (seen) return Pack(kv.Key, kv.Value);
				if (LuaUtil.RawEquals(kv.Key, last)) seen = true;
			}
			return Pack((object?)null);
		});
		globals["next"] = nextFn;
		// The iterator works on a snapshot of the entries taken when pairs is called, with its
		// position held in the captured idx, and it ignores the arguments passed back to it. Keys
		// removed since the snapshot are skipped, values are read live, and keys added later are
		// not visited.
		Register(globals, "pairs", static (state, args) => {
			LuaTable t = (LuaTable)Arg(args, 0)!;
			int idx = 0;
			var keys = t.Hash.ToArray();
			NativeFunction it = new NativeFunction("pairs_iter", (iterState, iterArgs) => {
				while (idx < keys.Length) {
					KeyValuePair<object, object?> kv = keys[idx++];
					if (t.Hash.ContainsKey(kv.Key)) return Pack(kv.Key, t.Hash[kv.Key]);
				}
				return Pack((object?)null);
			});
			return Pack(it, t, null);
		});
		Register(globals, "ipairs", static (state, args) => {
			LuaTable t = (LuaTable)Arg(args, 0)!;
			// The control value arrives as the second argument; adding 1 gives the next index,
			// starting from the 0.0 returned below, and iteration stops at the first nil.
			NativeFunction it = new NativeFunction("ipairs_iter", (iterState, iterArgs) => {
				double i = ArgNumber(iterArgs, 1) + 1;
				object? v = t[i];
				return v != null ? Pack(i, v) : Pack((object?)null);
			});
			return Pack(it, t, 0.0);
		});
		var stringLib = new LuaTable();
		globals["string"] = stringLib;
		Register(stringLib, "len", static (state, args) => Pack((double)LuaUtil.ToStr(Arg(args, 0)).Length));
		// Indices are 1-based and inclusive, and negatives count from the end. E.g. for "hello"
		// with start -3: st = 5 - 3 + 1 = 3, the end defaults to -1 and becomes 5, so the result
		// is "llo". A start past the length yields "" because the end is clamped to the length.
		Register(stringLib, "sub", static (state, args) => {
			string t = LuaUtil.ToStr(Arg(args, 0));
			int len = t.Length;
			int st = (int)ArgNumber(args, 1, 1), e2 = (int)ArgNumber(args, 2, -1);
			if (st < 0) st = Math.Max(len + st + 1, 1); else if (st == 0) st = 1;
			if (e2 < 0) e2 = len + e2 + 1; else if (e2 > len) e2 = len;
			return Pack(st > e2 ? "" : t.Substring(st - 1, e2 - st + 1));
		});
		Register(stringLib, "lower", static (state, args) => Pack(LuaUtil.ToStr(Arg(args, 0)).ToLowerInvariant()));
		Register(stringLib, "upper", static (state, args) => Pack(LuaUtil.ToStr(Arg(args, 0)).ToUpperInvariant()));
		Register(stringLib, "rep", static (state, args) => Pack(string.Concat(Enumerable.Repeat(LuaUtil.ToStr(Arg(args, 0)), Math.Max(0, (int)ArgNumber(args, 1))))));
		// Returns the code of one character only; an index outside 1..length returns no values.
		Register(stringLib, "byte", static (state, args) => {
			string t = LuaUtil.ToStr(Arg(args, 0));
			int i = (int)ArgNumber(args, 1, 1);
			if (i < 1 || i > t.Length) return LuaUtil.None;
			return Pack((double)t[i - 1]);
		});
		Register(stringLib, "char", static (state, args) => Pack(new string(args.Select(static v => (char)(int)LuaUtil.ToNumber(v).GetValueOrDefault()).ToArray())));
		Register(stringLib, "format", static (state, args) => Pack(Format(LuaUtil.ToStr(Arg(args, 0)), args)));
		// Plain ordinal substring search with no pattern matching; init is 1-based and clamped
		// into the string. A match returns the 1-based start and the inclusive end position.
		Register(stringLib, "find", static (state, args) => {
			string t = LuaUtil.ToStr(Arg(args, 0)), p = LuaUtil.ToStr(Arg(args, 1));
			int init = (int)ArgNumber(args, 2, 1);
			int i = t.IndexOf(p, Math.Clamp(init - 1, 0, t.Length), StringComparison.Ordinal);
			return i >= 0 ? Pack((double)(i + 1), (double)(i + p.Length)) : Pack((object?)null);
		});
		var tableLib = new LuaTable();
		globals["table"] = tableLib;
		// With two arguments the value is appended at Length + 1. With a position, elements from
		// Length down to pos first move up one slot; e.g. inserting x at 2 into {a, b, c} copies c
		// to 4, then b to 3, then writes x at 2.
		Register(tableLib, "insert", static (state, args) => {
			LuaTable t = (LuaTable)Arg(args, 0)!;
			if (args.Length == 2) { t[(double)(t.Length + 1)] = Arg(args, 1); return LuaUtil.None; }
			int pos = (int)ArgNumber(args, 1);
			for (int i = t.Length; i >= pos; i--) t[(double)(i + 1)] = t[(double)i];
			t[(double)pos] = Arg(args, 2);
			return LuaUtil.None;
		});
		Register(tableLib, "getn", static (state, args) => Pack((double)((LuaTable)Arg(args, 0)!).Length));
		Register(tableLib, "concat", static (state, args) => {
			LuaTable t = (LuaTable)Arg(args, 0)!;
			string sep = Arg(args, 1) as string ?? "";
			IEnumerable<string> parts = Enumerable.Range(1, t.Length).Select(i => LuaUtil.ToStr(t[(double)i]));
			return Pack(string.Join(sep, parts));
		});
		var mathLib = new LuaTable();
		globals["math"] = mathLib;
		Register(mathLib, "floor", static (state, args) => Pack(Math.Floor(ArgNumber(args, 0))));
		Register(mathLib, "ceil", static (state, args) => Pack(Math.Ceiling(ArgNumber(args, 0))));
		Register(mathLib, "abs", static (state, args) => Pack(Math.Abs(ArgNumber(args, 0))));
		Register(mathLib, "max", static (state, args) => Pack(args.Select(static v => LuaUtil.ToNumber(v).GetValueOrDefault()).Max()));
		Register(mathLib, "min", static (state, args) => Pack(args.Select(static v => LuaUtil.ToNumber(v).GetValueOrDefault()).Min()));
		// No arguments gives a double in [0, 1). One argument m gives an integer in [1, m] and two
		// give [lo, hi]; e.g. random(3, 5) computes floor(r * 3) + 3, so 3, 4 or 5.
		Register(mathLib, "random", static (state, args) => {
			double r = Random.Shared.NextDouble();
			if (args.Length == 0) return Pack(r);
			double lo = args.Length > 1 ? Math.Floor(ArgNumber(args, 0)) : 1, hi = Math.Floor(ArgNumber(args, args.Length > 1 ? 1 : 0));
			return Pack(Math.Floor(r * (hi - lo + 1)) + lo);
		});
		mathLib["huge"] = double.PositiveInfinity;
		mathLib["pi"] = Math.PI;
	}

	/// <summary>
	/// Handles d, i, f, x, X, s and %%; any other conversion character falls back to ToStr. args[0]
	/// is the format string, hence argIndex starts at 1. E.g. "%05.1f" with 3.14159 gives specText
	/// "05.1", head "05", widthText "5", flags "0" and precision 1, producing "3.1" and then
	/// "003.1" after ApplyWidth.
	/// </summary>
	private static string Format(string format, object?[] args) {
		System.Text.StringBuilder sb = new();
		int argIndex = 1;
		for (int pos = 0; pos < format.Length; pos++) {
			char ch = format[pos];
			// A lone '%' as the last character is copied literally.
			if (ch != '%' || pos + 1 >= format.Length) {
				sb.Append(ch);
				continue;
			}
			int end = pos + 1;
			while (end < format.Length && "-+ #0123456789.".IndexOf(format[end]) >= 0) end++;
			// A spec with flags but no conversion character ends formatting, and the trailing text
			// is dropped.
			if (end >= format.Length) break;
			char spec = format[end];
			string specText = format.Substring(pos + 1, end - pos - 1);
			int dot = specText.IndexOf('.');
			string head = dot >= 0 ? specText[..dot] : specText;
			// TrimStart strips the leading flag characters, so the width is whatever digits remain
			// and the flags are the stripped prefix.
			string widthText = head.TrimStart('-', '+', ' ', '#', '0');
			string flags = head[..(head.Length - widthText.Length)];
			int width = int.TryParse(widthText, out int w) ? w : 0;
			int precision = dot < 0 ? -1 : int.TryParse(specText[(dot + 1)..], out int p) ? p : 0;
			int start = sb.Length;
			object? value = Arg(args, argIndex);
			switch (spec) {
			// %% consumes no argument, so the decrement cancels the increment below.
			case '%': sb.Append('%'); argIndex--; break;
			// For integer conversions, precision is the minimum digit count through the "D"
			// format; e.g. %.3d of 7 gives "007".
			case 'd': case 'i': sb.Append(((long)LuaUtil.ToNumber(value).GetValueOrDefault()).ToString(precision >= 0 ? "D" + precision : "D", System.Globalization.CultureInfo.InvariantCulture)); break;
			case 'f': sb.Append(LuaUtil.ToNumber(value).GetValueOrDefault().ToString("F" + (precision >= 0 ? precision : 6), System.Globalization.CultureInfo.InvariantCulture)); break;
			case 'x': sb.Append(((long)LuaUtil.ToNumber(value).GetValueOrDefault()).ToString(precision >= 0 ? "x" + precision : "x")); break;
			case 'X': sb.Append(((long)LuaUtil.ToNumber(value).GetValueOrDefault()).ToString(precision >= 0 ? "X" + precision : "X")); break;
			// Precision truncates only for %s; other unrecognised conversions print the full ToStr
			// text.
			default: { string sv = LuaUtil.ToStr(value); sb.Append(spec == 's' && precision >= 0 && precision < sv.Length ? sv[..precision] : sv); break; }
			}
			if (spec != '%') ApplyWidth(sb, start, flags, width, spec);
			argIndex++; pos = end;
		}
		return sb.ToString();
	}

	/// <summary>
	/// Pads the text appended since start to the requested width. '+' or ' ' adds a sign only to
	/// non-negative d, i and f output. '-' pads on the right with spaces, '0' pads numeric
	/// conversions with zeros after any sign, and otherwise spaces go on the left.
	/// </summary>
	private static void ApplyWidth(System.Text.StringBuilder sb, int start, string flags, int width, char spec) {
		bool numeric = "dixXf".IndexOf(spec) >= 0;
		if ((spec == 'd' || spec == 'i' || spec == 'f') && (sb.Length == start || sb[start] != '-')) {
			if (flags.Contains('+')) sb.Insert(start, '+');
			else if (flags.Contains(' ')) sb.Insert(start, ' ');
		}
		int missing = width - (sb.Length - start);
		if (missing <= 0) return;
		if (flags.Contains('-')) sb.Append(' ', missing);
		else if (flags.Contains('0') && numeric) sb.Insert(start + (sb.Length > start && "+- ".IndexOf(sb[start]) >= 0 ? 1 : 0), "0", missing);
		else sb.Insert(start, " ", missing);
	}

	/// <summary>
	/// Counts Execute calls currently active on this state.
	/// </summary>
	private int callDepth;
	/// <summary>
	/// Batch size for the table-fill opcode: batch m writes indices (m - 1) * 50 + 1 onward.
	/// </summary>
	private const int FieldsPerFlush = 50;

	/// <summary>
	/// Parses a Lua 5.1 chunk from just past its 12-byte header into a Proto tree, discarding debug
	/// information.
	/// </summary>
	private sealed class BytecodeReader {
		private readonly EvneVik.Core.BinReader reader;
		private readonly int sizeTSize;

		public BytecodeReader(byte[] data) {
			reader = new EvneVik.Core.BinReader(data, 12);
			sizeTSize = data[8];
			// Only little-endian chunks with 4-byte ints, 4-byte instructions and 8-byte
			// floating-point numbers are accepted. Byte 8, the size_t width, decides whether
			// string lengths take 4 or 8 bytes.
			if (data[6] != 1 || data[7] != 4 || data[9] != 4 || data[10] != 8 || data[11] != 0) throw new LuaException("formato de bytecode nao suportado");
		}

		/// <summary>
		/// The stored size counts a trailing NUL, so size - 1 characters are decoded and size bytes
		/// consumed; a size of 0 gives null.
		/// </summary>
		private string? ReadString() {
			long size = sizeTSize == 8 ? (long)reader.U64() : reader.U32();
			if (size == 0) return null;
			string s = EvneVik.Core.Enc.Latin1.GetString(reader.Data, reader.Pos, (int)size - 1);
			reader.Pos += (int)size;
			return s;
		}

		public Proto ReadFunction() {
			Proto proto = new Proto { Source = ReadString() };
			// Two 32-bit fields of the function header are read and discarded.
			reader.I32(); reader.I32();
			proto.NumUpvalues = reader.U8();
			proto.NumParams = reader.U8();
			proto.IsVararg = reader.U8() != 0;
			proto.MaxStack = reader.U8();
			int count = reader.I32();
			proto.Code = new uint[count];
			for (int i = 0; i < count; i++) proto.Code[i] = reader.U32();
			count = reader.I32();
			proto.Constants = new object?[count];
			for (int i = 0; i < count; i++) {
				int type = reader.U8();
				// Constant tags are 0 nil, 1 boolean, 3 number and 4 string; any other tag aborts
				// the load.
				object? value = type switch {
					0 => null,
					1 => reader.U8() != 0,
					3 => reader.F64(),
					4 => ReadString(),
					_ => throw new LuaException($"tipo de constante {type}"),
				};
				proto.Constants[i] = value;
			}
			count = reader.I32();
			proto.Protos = new Proto[count];
			// Nested prototypes are read recursively, in the order the closure opcode indexes
			// them.
			for (int i = 0; i < count; i++) proto.Protos[i] = ReadFunction();
			// The remaining sections (line info, local variable records, upvalue names) are read
			// only to advance the position.
			count = reader.I32(); reader.Skip(count * 4);
			count = reader.I32();
			for (int i = 0; i < count; i++) { ReadString(); reader.I32(); reader.I32(); }
			count = reader.I32();
			for (int i = 0; i < count; i++) ReadString();
			return proto;
		}
	}

	/// <summary>
	/// Runs a closure under a limit of 200 active calls. On overflow the counter is decremented
	/// before throwing, because the finally below is not yet in effect; finally restores it on both
	/// return and exception.
	/// </summary>
	internal object?[] Execute(LuaClosure closure, object?[] args) {
		if (++callDepth > 200) {
			callDepth--;
			throw new LuaException("pilha estourada");
		}
		try { return Run(closure, args); } finally { callDepth--; }
	}

	/// <summary>
	/// Per-call state. It is a struct passed by ref to the helpers, so a resized Stack or a newly
	/// created upvalue list is seen back in Run.
	/// </summary>
	private struct Frame {
		public object?[] Constants;
		public object?[] Stack;
		public List<Upvalue>? OpenUpvalues;
	}

	/// <summary>
	/// Declared parameters are copied into the first registers and missing ones stay nil. When the
	/// prototype is vararg, surplus arguments are kept aside for the vararg opcode. 'top' marks the
	/// end of a variable-length value list produced by a call or vararg and consumed by the next
	/// call, return or table fill.
	/// </summary>
	private object?[] Run(LuaClosure closure, object?[] args) {
		Frame frame = default;
		Proto proto = closure.Proto;
		// Eight spare slots beyond MaxStack, at least 16 in total; EnsureStack grows the array
		// when a variable result list needs more.
		frame.Stack = new object?[Math.Max(proto.MaxStack + 8, 16)];
		object?[] varargs = LuaUtil.None;
		int numParams = proto.NumParams;
		for (int m = 0; m < numParams && m < args.Length; m++) frame.Stack[m] = args[m];
		if (proto.IsVararg && args.Length > numParams) {
			varargs = new object?[args.Length - numParams];
			Array.Copy(args, numParams, varargs, 0, varargs.Length);
		}
		frame.Constants = proto.Constants;
		uint[] code = proto.Code;
		frame.OpenUpvalues = null;
		int top = 0, pc = 0;
		while (true) {
			uint inst = code[pc++];
			// The opcode is in bits 0-5, ia in bits 6-13, ib in bits 14-22 and ic in bits 23-31,
			// and the 18-bit iBx spans ib and ic. sBx removes a bias of 131071, so iBx 131070
			// encodes a jump of -1.
			int op = (int)(inst & 0x3F);
			int ia = (int)(inst >> 6 & 0xFF);
			int ib = (int)(inst >> 14 & 0x1FF);
			int ic = (int)(inst >> 23 & 0x1FF);
			int iBx = (int)(inst >> 14 & 0x3FFFF);
			int sBx = iBx - 131071;
			switch (op) {
			case 0: frame.Stack[ia] = frame.Stack[ic]; break;
			case 1: frame.Stack[ia] = frame.Constants[iBx]; break;
			// Loads a boolean; a nonzero ib also skips the next instruction.
			case 2: frame.Stack[ia] = ic != 0; if (ib != 0) pc++; break;
			case 3:
				for (int m = ia; m <= ic; m++) frame.Stack[m] = null;
				break;
			case 4: frame.Stack[ia] = closure.Upvalues[ic].Get(); break;
			case 5: frame.Stack[ia] = Index(Globals, frame.Constants[iBx]!); break;
			case 6: frame.Stack[ia] = Index(frame.Stack[ic], RegisterOrConstant(ib, ref frame)!); break;
			case 7: SetIndex(Globals, frame.Constants[iBx]!, frame.Stack[ia]); break;
			case 8: closure.Upvalues[ic].Set(frame.Stack[ia]); break;
			case 9: SetIndex(frame.Stack[ia], RegisterOrConstant(ic, ref frame)!, RegisterOrConstant(ib, ref frame)); break;
			case 10: frame.Stack[ia] = new LuaTable(); break;
			// The object is read before either write, so it survives when ia or ia + 1 is the same
			// register as ic. It lands in ia + 1 as the self argument, and the looked-up method
			// goes in ia.
			case 11: { object? obj = frame.Stack[ic]; frame.Stack[ia + 1] = obj; frame.Stack[ia] = Index(obj, RegisterOrConstant(ib, ref frame)!); break; }
			case 12: frame.Stack[ia] = Arith(RegisterOrConstant(ic, ref frame), RegisterOrConstant(ib, ref frame), '+'); break;
			case 13: frame.Stack[ia] = Arith(RegisterOrConstant(ic, ref frame), RegisterOrConstant(ib, ref frame), '-'); break;
			case 14: frame.Stack[ia] = Arith(RegisterOrConstant(ic, ref frame), RegisterOrConstant(ib, ref frame), '*'); break;
			case 15: frame.Stack[ia] = Arith(RegisterOrConstant(ic, ref frame), RegisterOrConstant(ib, ref frame), '/'); break;
			case 16: frame.Stack[ia] = Arith(RegisterOrConstant(ic, ref frame), RegisterOrConstant(ib, ref frame), '%'); break;
			case 17: frame.Stack[ia] = Arith(RegisterOrConstant(ic, ref frame), RegisterOrConstant(ib, ref frame), '^'); break;
			case 18: frame.Stack[ia] = -(LuaUtil.ToNumber(frame.Stack[ic]) ?? throw new LuaException("aritmetica em valor nao numerico")); break;
			case 19: frame.Stack[ia] = !LuaUtil.Truthy(frame.Stack[ic]); break;
			case 20: {
				object? v = frame.Stack[ic];
				// A string gives its length as an int and a table its Length as a double; other
				// values throw.
				frame.Stack[ia] = v is string s ? s.Length : (double)(v as LuaTable ?? throw new LuaException("tamanho de valor invalido")).Length;
				break;
			}
			case 21: {
				var sb = new System.Text.StringBuilder();
				// Concatenates registers ic through ib inclusive.
				for (int m = ic; m <= ib; m++) sb.Append(ToConcatString(frame.Stack[m]));
				frame.Stack[ia] = sb.ToString();
				break;
			}
			case 22: pc += sBx; break;
			// For the comparisons, a result that matches the flag in ia continues with the next
			// instruction, and a mismatch skips it. The two truthiness tests below follow the same
			// rule, with the flag in ib.
			case 23: if (LuaUtil.RawEquals(RegisterOrConstant(ic, ref frame), RegisterOrConstant(ib, ref frame)) == (ia != 0)) break; pc++; break;
			case 24: if (LessThan(RegisterOrConstant(ic, ref frame), RegisterOrConstant(ib, ref frame)) == (ia != 0)) break; pc++; break;
			case 25: if (LessEqual(RegisterOrConstant(ic, ref frame), RegisterOrConstant(ib, ref frame)) == (ia != 0)) break; pc++; break;
			case 26: if (LuaUtil.Truthy(frame.Stack[ia]) == (ib != 0)) break; pc++; break;
			case 27: if (LuaUtil.Truthy(frame.Stack[ic]) == (ib != 0)) frame.Stack[ia] = frame.Stack[ic]; else pc++; break;
			case 28: case 29: {
				// The argument count is ic - 1. When ic is 0 it is every register from ia + 1 up
				// to the top left by the previous call or vararg.
				object?[] callArgs = new object?[Math.Max(ic != 0 ? ic - 1 : top - ia - 1, 0)];
				Array.Copy(frame.Stack, ia + 1, callArgs, 0, callArgs.Length);
				object?[] res = Call(frame.Stack[ia], callArgs);
				// The tail form closes every open upvalue and returns the callee's results as this
				// call's own.
				if (op == 29) {
					CloseUpvalues(0, ref frame);
					return res;
				}
				// An ib of 0 keeps all results and sets top for the next consumer; otherwise
				// exactly ib - 1 results are stored, padded with nil.
				if (ib == 0) {
					EnsureStack(ia + res.Length + 1, ref frame);
					Array.Copy(res, 0, frame.Stack, ia, res.Length);
					top = ia + res.Length;
				} else for (int m = 0; m < ib - 1; m++) frame.Stack[ia + m] = m < res.Length ? res[m] : null;
				break;
			}
			case 30: {
				CloseUpvalues(0, ref frame);
				// Returns ic - 1 values from ia, or everything up to top when ic is 0. Open
				// upvalues are closed first so closures keep the final values.
				int m = ic != 0 ? ic - 1 : top - ia;
				if (m <= 0) return LuaUtil.None;
				var ret = new object?[m];
				Array.Copy(frame.Stack, ia, ret, 0, m);
				return ret;
			}
			case 31: {
				// Adds the step in ia + 2 to the counter in ia and checks it against the limit in
				// ia + 1, upward for a positive step and downward otherwise. While the loop
				// continues, it jumps back and copies the counter into ia + 3.
				double step = (double)frame.Stack[ia + 2]!, idx = (double)frame.Stack[ia]! + step, lim = (double)frame.Stack[ia + 1]!;
				bool cont = step > 0 ? idx <= lim : idx >= lim;
				if (cont) { pc += sBx; frame.Stack[ia] = idx; frame.Stack[ia + 3] = idx; }
				break;
			}
			case 32: {
				double init = LuaUtil.ToNumber(frame.Stack[ia]) ?? throw new LuaException("'for' valor inicial deve ser numero");
				double lim = LuaUtil.ToNumber(frame.Stack[ia + 1]) ?? throw new LuaException("'for' limite deve ser numero");
				double step = LuaUtil.ToNumber(frame.Stack[ia + 2]) ?? throw new LuaException("'for' passo deve ser numero");
				// The counter is pre-decremented by one step so the first loop step lands on init;
				// e.g. init 1 with step 1 stores 0, and the next step yields 1.
				frame.Stack[ia] = init - step; frame.Stack[ia + 1] = lim; frame.Stack[ia + 2] = step;
				pc += sBx;
				break;
			}
			case 33: {
				// The iterator in ia receives the state in ia + 1 and the control value in ia + 2;
				// ib results are stored from ia + 3 onward.
				object?[] res = Call(frame.Stack[ia], frame.Stack[ia + 1], frame.Stack[ia + 2]);
				EnsureStack(ia + 3 + ib + 1, ref frame);
				for (int m = 0; m < ib; m++) frame.Stack[ia + 3 + m] = m < res.Length ? res[m] : null;
				// A non-nil first result becomes the new control value and execution falls through
				// to the next instruction; nil skips that instruction.
				if (frame.Stack[ia + 3] != null) frame.Stack[ia + 2] = frame.Stack[ia + 3]; else pc++;
				break;
			}
			case 34: {
				// Fills table ia from the n registers after it, taking n from top when ic is 0. An
				// ib of 0 means the batch number is stored as the next whole instruction word.
				// E.g. batch 2 with n = 3 writes keys 51, 52 and 53.
				int n = ic != 0 ? ic : top - ia - 1;
				int m = ib != 0 ? ib : (int)code[pc++];
				var tb = (LuaTable)frame.Stack[ia]!;
				int baseIdx = (m - 1) * FieldsPerFlush;
				for (int i2 = 1; i2 <= n; i2++) tb[(double)(baseIdx + i2)] = frame.Stack[ia + i2];
				break;
			}
			case 35: CloseUpvalues(ia, ref frame); break;
			case 36: {
				Proto child = proto.Protos[iBx];
				var newClosure = new LuaClosure(child);
				for (int m = 0; m < child.NumUpvalues; m++) {
					// Each captured variable is described by the next instruction word. Low bits
					// of 0 share the open upvalue for a register of this frame; anything else
					// reuses an upvalue of the enclosing closure. Either way the index comes from
					// bits 23-31.
					uint mov = code[pc++];
					int tp = (int)(mov & 0x3F), idx = (int)(mov >> 23 & 0x1FF);
					newClosure.Upvalues[m] = tp == 0 ? FindUpvalue(idx, ref frame) : closure.Upvalues[idx];
				}
				frame.Stack[ia] = newClosure;
				break;
			}
			case 37: {
				int n = ic - 1;
				// An ic of 0 copies every vararg and sets top; otherwise ic - 1 values are copied,
				// padded with nil when fewer were passed.
				if (ic == 0) { n = varargs.Length; EnsureStack(ia + n + 1, ref frame); top = ia + n; }
				for (int m = 0; m < n; m++) frame.Stack[ia + m] = m < varargs.Length ? varargs[m] : null;
				break;
			}
			default: throw new LuaException($"opcode desconhecido {op}");
			}
		}
	}

	/// <summary>
	/// Numbers are formatted with NumberToString; every other non-string type throws.
	/// </summary>
	private static string ToConcatString(object? value) => value switch {
		string s => s,
		double n => LuaUtil.NumberToString(n),
		_ => throw new LuaException("tentativa de concatenar " + LuaUtil.TypeName(value)),
	};

	/// <summary>
	/// Tables use their indexer, and strings index the global string table, which lets method calls
	/// on strings such as s:len() resolve. Other values throw.
	/// </summary>
	public object? Index(object? obj, object key) {
		switch (obj) {
		case LuaTable t:
			return t[key];
		case string:
			if (Globals["string"] is LuaTable stringLib) return stringLib[key];
			break;
		}
		throw new LuaException($"tentativa de indexar {LuaUtil.TypeName(obj)} (chave {LuaUtil.ToStr(key)})");
	}

	public static void SetIndex(object? obj, object key, object? value) {
		switch (obj) {
		// A NaN key is rejected for tables; non-table targets always throw.
		case LuaTable t when !(key is double dk && double.IsNaN(dk)):
			t[key] = value;
			break;
		case LuaTable:
			throw new LuaException("indice NaN");
		default:
			throw new LuaException("tentativa de indexar " + LuaUtil.TypeName(obj));
		}
	}

	/// <summary>
	/// Both operands must convert via ToNumber. Modulo uses floor division, so the result takes the
	/// divisor's sign: -5 % 3 = -5 - floor(-1.67) * 3 = -5 + 6 = 1.
	/// </summary>
	private static object Arith(object? left, object? right, char op) {
		double? l = LuaUtil.ToNumber(left), r = LuaUtil.ToNumber(right);
		if (l == null || r == null) throw new LuaException("aritmetica em " + LuaUtil.TypeName(l == null ? left : right));
		double x = l.Value, y = r.Value;
		double result = op switch {
			'+' => x + y,
			'-' => x - y,
			'*' => x * y,
			'/' => x / y,
			'%' => x - Math.Floor(x / y) * y,
			_ => Math.Pow(x, y),
		};
		return result;
	}

	/// <summary>
	/// Only two numbers, or two strings in ordinal order, can be compared; mixed types throw.
	/// </summary>
	private static bool LessThan(object? left, object? right) => (left, right) switch {
		(double x, double y) => x < y,
		(string x, string y) => string.CompareOrdinal(x, y) < 0,
		_ => throw new LuaException("comparacao invalida"),
	};

	private static bool LessEqual(object? left, object? right) => (left, right) switch {
		(double x, double y) => x <= y,
		(string x, string y) => string.CompareOrdinal(x, y) <= 0,
		_ => throw new LuaException("comparacao invalida"),
	};

	/// <summary>
	/// Bit 0x100 selects a constant indexed by the low eight bits; e.g. 0x103 reads Constants[3],
	/// while 3 reads register 3.
	/// </summary>
	private static object? RegisterOrConstant(int operand, ref Frame frame) => (operand & 0x100) != 0 ? frame.Constants[operand & 0xFF] : frame.Stack[operand];

	/// <summary>
	/// Array.Resize allocates a new array, so each open upvalue's Stack field is pointed at it to
	/// keep captured registers shared with the frame.
	/// </summary>
	private static void EnsureStack(int size, ref Frame frame) {
		if (size <= frame.Stack.Length) return;
		Array.Resize(ref frame.Stack, size + 16);
		if (frame.OpenUpvalues != null)
			foreach (Upvalue u in frame.OpenUpvalues)
				u.Stack = frame.Stack;
	}

	/// <summary>
	/// Copies the current register value into each open upvalue at or above level and marks it
	/// closed; level 0 closes them all. The list is walked backwards so RemoveAt does not skip
	/// entries.
	/// </summary>
	private static void CloseUpvalues(int level, ref Frame frame) {
		if (frame.OpenUpvalues == null) return;
		for (int i = frame.OpenUpvalues.Count - 1; i >= 0; i--) {
			Upvalue u = frame.OpenUpvalues[i];
			if (u.Index >= level) {
				u.Value = frame.Stack[u.Index];
				u.IsOpen = false;
				frame.OpenUpvalues.RemoveAt(i);
			}
		}
	}

	/// <summary>
	/// Returns the existing open upvalue for a register when there is one, so closures created in
	/// the same frame share one variable. The list is created on first use.
	/// </summary>
	private static Upvalue FindUpvalue(int index, ref Frame frame) {
		if (frame.OpenUpvalues == null) frame.OpenUpvalues = new List<Upvalue>();
		foreach (Upvalue u in frame.OpenUpvalues)
			if (u.Index == index) return u;
		Upvalue created = new Upvalue { Stack = frame.Stack, Index = index };
		frame.OpenUpvalues.Add(created);
		return created;
	}
}
