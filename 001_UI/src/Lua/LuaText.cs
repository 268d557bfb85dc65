/*
 * Runs the text form of a script by tokenizing and interpreting it one statement at a time,
 * without building a syntax tree. Lex produces one token on demand into _tk. The statement and
 * expression methods inspect that token and call Next to consume it, so every parse step assumes
 * _tk already holds the next unread token. Expressions are evaluated as they are parsed, so calls
 * run immediately and their first result becomes the value. File-level locals live in a dictionary
 * that shadows the state's globals.
 */
using System.Globalization;
using System.Text;
using EvneVik.Core;
using Enc = EvneVik.Core.Enc;
using B = EvneVik.Core.BinReader;

namespace EvneVik.Lua;

/// <summary>
/// Execução de .lub fonte (texto): parser + executor de statements no nível
/// do arquivo: local, atribuição e chamadas (parênteses, string ou tabela,
/// colon call). Corpos de function e blocos if/for/while/do/repeat são
/// pulados; return/break só consomem a expressão. Resiliente: em erro de
/// statement, pula até o próximo 'local'/'function', sem derrubar o arquivo
/// inteiro (mesma filosofia dos scripts reais).
/// </summary>
public static class LuaText
{
    public static void Run(LuaState state, byte[] data, string name)
    {
        // Latin-1 maps each byte to exactly one char, so byte values pass into the text unchanged.
        var text = Enc.Latin1.GetString(data);
        // A UTF-8 byte order mark arrives as three Latin-1 characters, the first being 0xEF. They
        // are dropped so the lexer, which treats chars above 127 as name characters, does not read
        // them as a name.
        if (text.Length > 0 && text[0] == (char)0xEF && text.StartsWith("ï»¿")) text = text[3..];
        new Interp(state, text, name).Exec();
    }

    private enum T { Eof, Name, Num, Str, Punct }
    /// <summary>
    /// K is the token kind; S holds the text of names, punctuation and strings, and N holds the
    /// value of numbers.
    /// </summary>
    private record struct Toke(T K, string S, double N);

    private sealed class Interp
    {
        private readonly LuaState _g;
        private readonly string _src, _name;
        /// <summary>
        /// Read position in _src; between calls it always points just past _tk.
        /// </summary>
        private int _p;
        private Toke _tk;
        /// <summary>
        /// File-level locals; a name found here shadows the global of the same name, both when read
        /// and when assigned.
        /// </summary>
        private readonly Dictionary<string, object?> _loc = new();

        public Interp(LuaState g, string src, string name)
        {
            _g = g; _src = src; _name = name;
            // Primes _tk so the first Statement call has a token to inspect.
            Next();
        }

        // ---- léxico ----
        private Toke Lex()
        {
            while (_p < _src.Length)
            {
                char c = _src[_p];
                if (char.IsWhiteSpace(c)) { _p++; continue; }
                // A '--' starts a comment. When a long bracket such as '[[' or '[=[' follows, the
                // whole bracket is skipped; otherwise the rest of the line is.
                if (c == '-' && Pk(1) == '-')
                {
                    _p += 2;
                    if (Pk(0) == '[' && LongLevel() >= 0) { ReadLong(); continue; }
                    while (_p < _src.Length && _src[_p] != '\n') _p++;
                    continue;
                }
                break;
            }
            if (_p >= _src.Length) return new Toke(T.Eof, "", 0);
            char ch = _src[_p];
            // Characters above 127 count as name characters, so Latin-1 accented letters can
            // appear in identifiers.
            if (char.IsLetter(ch) || ch == '_' || ch > 127)
            {
                int s = _p;
                while (_p < _src.Length && (char.IsLetterOrDigit(_src[_p]) || _src[_p] == '_' || _src[_p] > 127)) _p++;
                return new Toke(T.Name, _src[s.._p], 0);
            }
            if (char.IsDigit(ch) || (ch == '.' && char.IsDigit(Pk(1))))
            {
                int s = _p;
                // Hex literals are parsed as integers and stored as double, e.g. 0x1F gives 31.
                if (ch == '0' && (Pk(1) == 'x' || Pk(1) == 'X'))
                {
                    _p += 2;
                    while (_p < _src.Length && Uri.IsHexDigit(_src[_p])) _p++;
                    return new Toke(T.Num, "", long.Parse(_src[(s + 2).._p], NumberStyles.HexNumber));
                }
                // A sign is accepted only right after e or E, so 1e-3 is one token, while 1-3
                // lexes as 1, '-', 3.
                while (_p < _src.Length && (char.IsDigit(_src[_p]) || _src[_p] == '.' || _src[_p] == 'e'
                       || _src[_p] == 'E' || (_src[_p] is '-' or '+') && (_src[_p - 1] is 'e' or 'E'))) _p++;
                return new Toke(T.Num, "", double.Parse(_src[s.._p], CultureInfo.InvariantCulture));
            }
            if (ch == '"' || ch == '\'') return new Toke(T.Str, ReadQuoted(ch), 0);
            if (ch == '[' && LongLevel() >= 0) return new Toke(T.Str, ReadLong(), 0);
            // Longer operators are tried first, so '...' is not split into '..' and '.', and '=='
            // is not read as two '='.
            foreach (var op in new[] { "...", "..", "==", "~=", "<=", ">=" })
                if (string.CompareOrdinal(_src, _p, op, 0, op.Length) == 0)
                { _p += op.Length; return new Toke(T.Punct, op, 0); }
            // Any other character becomes a one-character punctuation token.
            _p++;
            return new Toke(T.Punct, ch.ToString(), 0);
        }

        private char Pk(int k) => _p + k < _src.Length ? _src[_p + k] : '\0';
        /// <summary>
        /// Called with _p on '['. Returns the number of '=' between two opening brackets, e.g. 2
        /// for '[==[', or -1 when this is not a long bracket, as in a plain index '[x]'.
        /// </summary>
        private int LongLevel()
        {
            int i = _p + 1, lvl = 0;
            while (i < _src.Length && _src[i] == '=') { i++; lvl++; }
            return i < _src.Length && _src[i] == '[' ? lvl : -1;
        }
        private string ReadLong()
        {
            int lvl = LongLevel();
            // Skips the opener: two brackets plus lvl equals signs.
            _p += lvl + 2;
            // A line break directly after the opener is not kept in the string.
            if (Pk(0) == '\r') _p++;
            if (Pk(0) == '\n') _p++;
            string close = "]" + new string('=', lvl) + "]";
            // Only a closer of the same level ends the string, so ']]' inside '[=[ ... ]=]' stays
            // in the content.
            int e = _src.IndexOf(close, _p, StringComparison.Ordinal);
            // An unclosed long string or comment runs to the end of the text.
            if (e < 0) e = _src.Length;
            string s = _src[_p..e];
            _p = Math.Min(_src.Length, e + close.Length);
            return s;
        }
        private string ReadQuoted(char q)
        {
            _p++;
            var sb = new StringBuilder();
            while (_p < _src.Length && _src[_p] != q)
            {
                char c = _src[_p++];
                if (c != '\\') { sb.Append(c); continue; }
                char e = _p < _src.Length ? _src[_p++] : '\0';
                switch (e)
                {
                    case 'n': sb.Append('\n'); break;
                    case 't': sb.Append('\t'); break;
                    case 'r': sb.Append('\r'); break;
                    case 'a': sb.Append('\a'); break;
                    case 'b': sb.Append('\b'); break;
                    // A backslash before a line break keeps the line break in the string.
                    case '\n': sb.Append('\n'); break;
                    default:
                        // Decimal escapes take up to three digits and keep the low byte, so '\65'
                        // gives 'A' and '\300' gives char 44. Any other escaped character, such as
                        // a quote or a backslash, is kept as itself.
                        if (char.IsDigit(e))
                        {
                            int code = e - '0';
                            for (int i = 1; i < 3 && _p < _src.Length && char.IsDigit(_src[_p]); i++)
                                code = code * 10 + (_src[_p++] - '0');
                            sb.Append((char)(code & 0xFF));
                        }
                        else sb.Append(e);
                        break;
                }
            }
            // Steps past the closing quote.
            _p++;
            return sb.ToString();
        }

        private void Next() => _tk = Lex();
        /// <summary>
        /// Keywords are lexed as Name tokens, so this matches keywords and punctuation alike by
        /// their text.
        /// </summary>
        private bool Is(string s) => _tk.K is T.Punct or T.Name && _tk.S == s;
        private void Expect(string s)
        {
            if (!Is(s)) throw new LuaException($"{_name}: esperado '{s}' perto de '{_tk.S}' (pos {_p})");
            Next();
        }

        // ---- executor ----
        public void Exec()
        {
            // Only LuaException is caught per statement; any other exception leaves the loop and
            // Run.
            while (_tk.K != T.Eof)
            {
                try { Statement(); }
                catch (LuaException ex)
                {
                    Core.Log.Warn($"Lua texto: {ex.Message}");
                    Sync();
                }
            }
        }

        /// <summary>Descarta até início de statement seguro (recuperação).</summary>
        private void Sync()
        {
            // pula tokens até achar 'local' ou 'function' ou EOF (heurística)
            const int guard = 100_000;
            int tries = 0;
            while (_tk.K != T.Eof && tries++ < guard)
            {
                // Next runs before the check, so recovery always consumes at least the failing
                // token and cannot stall on it. The guard caps one recovery at 100,000 tokens.
                Next();
                // The keyword found stays in _tk, so the next Statement starts with it.
                if (_tk.K == T.Name && (_tk.S == "local" || _tk.S == "function")) return;
            }
        }

        private void Statement()
        {
            if (Is(";")) { Next(); return; }

            // Function definitions are not compiled. The name is read and the body skipped, so
            // nothing is assigned and the name keeps its earlier value.
            if (Is("function"))
            {
                Next();
                // function a.b.c(...) ... end | function a:m(...) ... end
                var nameParts = new List<string> { Nm() };
                while (Is(".") || Is(":")) { Next(); nameParts.Add(Nm()); }
                Finish();
                return;
            }
            if (Is("local"))
            {
                Next();
                if (Is("function"))
                {
                    Next();
                    Nm();
                    Finish();
                    return;
                }
                var names = new List<string> { Nm() };
                while (Is(",")) { Next(); names.Add(Nm()); }
                // Without '=', nothing is stored, so the names are never registered as locals and
                // later assignments to them go to globals.
                if (Is("="))
                {
                    Next();
                    var vals = ExpList();
                    // Missing values become nil and surplus ones are dropped, e.g. 'local a, b =
                    // 1' stores a = 1 and b = nil.
                    for (int i = 0; i < names.Count; i++) _loc[names[i]] = i < vals.Count ? vals[i] : null;
                }
                return;
            }
            if (Is("if") || Is("for") || Is("while") || Is("do") || Is("repeat"))
            {
                BlockStat();
                return;
            }
            if (Is("return") || Is("break"))
            {
                Next();
                // The returned expressions are still evaluated, so any calls inside them run.
                if (!Is("end") && _tk.K != T.Eof && !Is(";")) ExpList();
                return;
            }
            // atribuição ou chamada
            var targets = new List<(object? tbl, object? key, object? val, bool call)>();
            bool expecting = true;
            while (expecting)
            {
                // Each target is evaluated like an expression, which reads its current value and
                // runs any call inside it. For 'a.b.c' this yields the table a.b and the key "c".
                var (tbl, key, val, wasCall) = PrefixExp();
                targets.Add((tbl, key, val, wasCall));
                if (Is(",")) Next(); else expecting = false;
            }
            // Without '=', the statement is only valid if the last target ended in a call, such as
            // 'f(x)' or 'obj:m()'.
            if (Is("="))
            {
                Next();
                var vals = ExpList();
                for (int i = 0; i < targets.Count; i++)
                {
                    var (tbl, key, val, wasCall) = targets[i];
                    object? v = i < vals.Count ? vals[i] : null;
                    // A bare name has no table. A target such as '(x)' has neither table nor key
                    // and is skipped.
                    if (tbl == null && key is string name)
                    {
                        // variável simples
                        if (_loc.ContainsKey(name)) _loc[name] = v;
                        else _g.Globals[name] = v;
                    }
                    else if (tbl != null)
                    {
                        LuaState.SetIndex(tbl, key, v);
                    }
                }
            }
            else if (!targets.Last().call)
                throw new LuaException($"{_name}: comando invalido perto de '{_tk.S}'");
        }

        private string Nm()
        {
            if (_tk.K != T.Name) throw new LuaException($"{_name}: nome esperado perto de '{_tk.S}'");
            string s = _tk.S; Next(); return s;
        }

        /// <summary>Avança até depois do bloco atual ('end'/'until' com depth).</summary>
        private void Finish()
        {
            // Starts at 1 because the opening 'function' was already consumed.
            int depth = 1;
            while (_tk.K != T.Eof)
            {
                if (_tk.K == T.Name)
                {
                    // 'for' and 'while' are not counted, because their bodies open with 'do',
                    // which is.
                    if (_tk.S == "function" || _tk.S == "if" || _tk.S == "do") depth++;
                    else if (_tk.S == "repeat") depth++;
                    else if ((_tk.S == "end" || _tk.S == "until") && --depth == 0) { Next(); return; }
                }
                Next();
            }
        }

        private void BlockStat()
        {
            // Unlike Finish, this starts on the unconsumed keyword at depth 0. 'if x then end'
            // goes to 1 and back to 0; 'while x do end' counts only the 'do'. The 'open' flag
            // keeps an 'end' seen before any opener from ending the skip.
            int depth = 0;
            bool open = false;
            while (_tk.K != T.Eof)
            {
                if (_tk.K == T.Name)
                    switch (_tk.S)
                    {
                        case "function" or "if" or "do" or "repeat": depth++; open = true; break;
                        case "end" or "until": depth--; if (open && depth <= 0) { Next(); return; } break;
                    }
                Next();
            }
        }

        // ---- expressões ----
        private List<object?> ExpList()
        {
            var l = new List<object?> { Expr() };
            while (Is(",")) { Next(); l.Add(Expr()); }
            return l;
        }

        /// <summary>
        /// A higher value binds tighter; -1 marks a token that is not a binary operator.
        /// </summary>
        private static int Prec(string o) => o switch
        {
            "or" => 1, "and" => 2, "<" or ">" or "<=" or ">=" or "~=" or "==" => 3,
            ".." => 5, "+" or "-" => 6, "*" or "/" or "%" => 7, "^" => 10, _ => -1
        };

        private object? Expr(int lim = 0)
        {
            object? v;
            // Unary operators parse their operand with limit 8, below '^' at 10, so -2^2 gives
            // -(2^2) = -4. A non-numeric operand of '-' counts as 0.
            if (Is("-")) { Next(); v = -LuaUtil.ToNumber(Expr(8)).GetValueOrDefault(); }
            else if (Is("not")) { Next(); v = !LuaUtil.Truthy(Expr(8)); }
            else if (Is("#")) { Next(); var t = Expr(8); v = t is LuaTable lt ? (double)lt.Length : LuaUtil.ToStr(t).Length; }
            else v = SimpleExp();

            while (true)
            {
                string op = _tk.K is T.Punct or T.Name ? _tk.S : null;
                int p = op == null ? -1 : Prec(op);
                // Precedence climbing takes only operators binding tighter than lim.
                // Non-operators, including keywords such as 'then', rank -1 and end the
                // expression.
                if (p <= lim) break;
                Next();
                // Right-associative '..' and '^' recurse with p - 1 so the same operator is taken
                // on the right: 'a..b..c' becomes a..(b..c). '1-2-3' gives (1-2)-3 = -4.
                int right = op is ".." or "^" ? p - 1 : p;
                // Both operands are evaluated before Bin, so 'and' and 'or' still evaluate their
                // right side.
                var r = Expr(right);
                v = Bin(op, v, r);
            }
            return v;
        }

        /// <summary>
        /// Arithmetic treats non-numbers as 0, and '/' and '%' use 1 as the divisor when the right
        /// side is not a number. The order comparisons compare only the numeric conversions.
        /// </summary>
        private static object? Bin(string op, object? a, object? b) => op switch
        {
            ".." => LuaUtil.ToStr(a) + LuaUtil.ToStr(b),
            "+" => LuaUtil.ToNumber(a).GetValueOrDefault() + LuaUtil.ToNumber(b).GetValueOrDefault(),
            "-" => LuaUtil.ToNumber(a).GetValueOrDefault() - LuaUtil.ToNumber(b).GetValueOrDefault(),
            "*" => LuaUtil.ToNumber(a).GetValueOrDefault() * LuaUtil.ToNumber(b).GetValueOrDefault(),
            "/" => LuaUtil.ToNumber(a).GetValueOrDefault() / LuaUtil.ToNumber(b).GetValueOrDefault(1),
            "%" => Mod(LuaUtil.ToNumber(a).GetValueOrDefault(), LuaUtil.ToNumber(b).GetValueOrDefault(1)),
            "^" => Math.Pow(LuaUtil.ToNumber(a).GetValueOrDefault(), LuaUtil.ToNumber(b).GetValueOrDefault()),
            "==" => LuaUtil.RawEquals(a, b),
            "~=" => !LuaUtil.RawEquals(a, b),
            "<" => LuaUtil.ToNumber(a).GetValueOrDefault() < LuaUtil.ToNumber(b).GetValueOrDefault(),
            ">" => LuaUtil.ToNumber(a).GetValueOrDefault() > LuaUtil.ToNumber(b).GetValueOrDefault(),
            "<=" => LuaUtil.ToNumber(a).GetValueOrDefault() <= LuaUtil.ToNumber(b).GetValueOrDefault(),
            ">=" => LuaUtil.ToNumber(a).GetValueOrDefault() >= LuaUtil.ToNumber(b).GetValueOrDefault(),
            "and" => LuaUtil.Truthy(a) ? b : a,
            "or" => LuaUtil.Truthy(a) ? a : b,
            _ => null
        };

        /// <summary>
        /// Floored modulo, so the result takes the divisor's sign: Mod(-1, 3) = -1 - (-1)*3 = 2.
        /// </summary>
        private static double Mod(double x, double y) => x - Math.Floor(x / y) * y;

        private object? SimpleExp()
        {
            switch (_tk.K)
            {
                case T.Num: { double n = _tk.N; Next(); return n; }
                case T.Str: { string s = _tk.S; Next(); return s; }
                case T.Name:
                    switch (_tk.S)
                    {
                        case "nil": Next(); return null;
                        case "true": Next(); return true;
                        case "false": Next(); return false;
                        // Function expressions evaluate to nil; their bodies are skipped.
                        case "function": Next(); Finish(); return null; // ignora corpo
                    }
                    break;
                case T.Punct:
                    if (_tk.S == "{") return Table();
                    // Varargs have no values at file level and evaluate to nil.
                    if (_tk.S == "...") { Next(); return null; }
                    break;
            }
            // prefixexp
            var (_, _, v, _) = PrefixExp();
            return v;
        }

        /// <summary>
        /// Resolve prefixexp: nome | (exp), depois squence de .campo, [exp],
        /// (args), :metodo(args), {table}. Retorna o último valor e, se foi
        /// uma atribuição a campo de tabela, os parâmetros.
        /// </summary>
        private (object? obj, object? key, object? val, bool isCall) PrefixExp()
        {
            object? lastObj = null, lastKey = null, cur;
            bool sawCall = false;
            // A parenthesized start has no name, so it cannot serve as an assignment target.
            if (Is("("))
            {
                Next();
                cur = Expr();
                Expect(")");
            }
            else
            {
                string nm = Nm();
                // Locals are looked up before globals.
                cur = _loc.TryGetValue(nm, out var lv) ? lv : _g.Globals[nm];
                lastKey = nm;
            }
            while (true)
            {
                if (Is("."))
                {
                    Next();
                    lastObj = cur;
                    lastKey = Nm();
                    // Indexing anything that is not a table yields nil rather than raising an
                    // error.
                    cur = cur is LuaTable t ? t[(string)lastKey] : null;
                    sawCall = false;
                }
                else if (Is("["))
                {
                    Next();
                    var k = Expr();
                    Expect("]");
                    lastObj = cur;
                    lastKey = k;
                    cur = cur is LuaTable t ? t[k] : null;
                    sawCall = false;
                }
                else if (Is("(") || Is("{") || _tk.K == T.Str || Is(":"))
                {
                    // Arguments may be a parenthesized list, a single table constructor or a
                    // single string literal, as in f"x" or f{...}.
                    object? self = null;
                    bool method = Is(":");
                    if (method) { Next(); self = cur; string m = Nm(); cur = cur is LuaTable mt ? mt[m] : null; }
                    var args = new List<object?>();
                    if (Is("(")) { Next(); if (!Is(")")) args = ExpList(); Expect(")"); }
                    else if (Is("{")) { args.Add(Table()); }
                    else { args.Add(_tk.S); Next(); }
                    // Method calls pass the receiver as the first argument.
                    if (method) args.Insert(0, self);
                    var r = cur is LuaFunction f ? Exec1(f, args) : null;
                    // A call result cannot be assigned to, so table and key are cleared. A callee
                    // that is not a function just yields nil.
                    lastObj = null; lastKey = null; cur = r;
                    sawCall = true;
                }
                else break;
            }
            return (lastObj, lastKey, cur, sawCall);
        }

        private object? Exec1(LuaFunction f, List<object?> args)
        {
            // Only the first result is kept, and it is nil when there is none. A LuaException from
            // the callee is swallowed and also yields nil.
            try { return _g.Call(f, args.ToArray()).FirstOrDefault(); }
            catch (LuaException) { return null; }
        }

        private LuaTable Table()
        {
            Expect("{");
            var t = new LuaTable();
            // The positional counter advances only for positional entries, so {10, x = 1, 20}
            // stores [1] = 10, x = 1 and [2] = 20.
            double idx = 1;
            while (!Is("}"))
            {
                if (Is("["))
                {
                    Next();
                    var k = Expr();
                    Expect("]");
                    Expect("=");
                    t[k] = Expr();
                }
                else if (_tk.K == T.Name && LookAhead() == '=')
                {
                    // A name followed by a single '=' is a field key; otherwise the name starts a
                    // positional expression.
                    string k = Nm();
                    Expect("=");
                    t[k] = Expr();
                }
                else
                {
                    t[idx++] = Expr();
                }
                // A separator after the last entry is allowed, because the loop re-checks for '}'.
                if (Is(",") || Is(";")) Next();
                else if (!Is("}")) throw new LuaException($"{_name}: ',' ou '}}' esperado perto de '{_tk.S}'");
            }
            Next();
            return t;
        }

        /// <summary>
        /// Próximo char de 'tk' (após pular espaços) no source, para distinguir
        /// chave de tabela ('name = exp') de expressão que começa com nome.
        /// </summary>
        private char LookAhead()
        {
            // _p already sits past the current Name token, so the scan starts right after it. '=='
            // is rejected, so {a == b} stays a positional entry.
            int i = _p;
            while (i < _src.Length && char.IsWhiteSpace(_src[i])) i++;
            return i < _src.Length && _src[i] == '=' && (i + 1 >= _src.Length || _src[i + 1] != '=') ? '=' : '\0';
        }
    }
}
