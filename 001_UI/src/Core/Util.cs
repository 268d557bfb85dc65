using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Godot;

namespace EvneVik.Core;

// Medicao de tempo, por NOME.
public static class Prof
{
    static readonly Dictionary<string, (long t, int n)> _ag = [];
    static readonly Dictionary<string, long> _quadro = [];

    // Ultimo quadro fechado (copiado no EndFrame).
    static Dictionary<string, long> _ultimo = [];
    public static bool On;
    public static long Begin()
    {
        if (!On) return 0;
        // Beyond 32 levels the depth still counts but nothing is stored, and End skips those
        // levels.
        if (_alocDepth < _stack.Length) _stack[_alocDepth] = GC.GetAllocatedBytesForCurrentThread();
        _alocDepth++;
        return Stopwatch.GetTimestamp();
    }
    public static void End(string key, long start)
    {
        // Runs before the On check, so it happens even with the profiler off.
        Vigia.Secao(key);
        if (!On) return;
        long dt = Stopwatch.GetTimestamp() - start;
        _ag.TryGetValue(key, out var a); _ag[key] = (a.t + dt, a.n + 1);
        _quadro.TryGetValue(key, out var q); _quadro[key] = q + dt;
        if (_alocDepth > 0)
        {
            _alocDepth--;
            if (_alocDepth < _stack.Length)
            {
                _aloc.TryGetValue(key, out var b);
                // Nested sections' allocations are also included in the outer key.
                _aloc[key] = b + GC.GetAllocatedBytesForCurrentThread() - _stack[_alocDepth];
            }
        }
    }

    // Bytes de heap alocados por chave. Begin guarda o contador por-thread
    // (GC.GetAllocatedBytesForCurrentThread) numa pilha de ate 32 niveis; End
    // soma a diferenca na chave. So mede com o profiler ligado.
    static readonly Dictionary<string, long> _aloc = [];
    static readonly long[] _stack = new long[32];
    static int _alocDepth;

    static long _lastTotalAlloc;
    static long _totalAlocDesdeUltimoReport;

    public static void EndFrame()
    {
        if (!On) return;
        _ultimo = new Dictionary<string, long>(_quadro);
        // Resetting the depth every frame keeps an unmatched Begin from shifting later levels.
        _quadro.Clear(); _alocDepth = 0;
        long totalGlobal = GC.GetAllocatedBytesForCurrentThread();
        // The first frame only records the baseline.
        if (_lastTotalAlloc != 0)
            _totalAlocDesdeUltimoReport += totalGlobal - _lastTotalAlloc;
        _lastTotalAlloc = totalGlobal;
    }

    public static string LastFrame() =>
        string.Join(" ", _ultimo.OrderByDescending(c => c.Value).Take(6).Select(c => $"{c.Key}={c.Value * 1000.0 / Stopwatch.Frequency:0.0}ms"));

    public static string ReportAloc(int frames)
    {
        // Values are averaged per frame, so frames must be greater than zero.
        string r = $"total {_totalAlocDesdeUltimoReport / 1024.0 / frames:0.0}KB/q  " +
            string.Join("  ", _aloc.OrderByDescending(c => c.Value).Take(10).Select(c => $"{c.Key} {c.Value / 1024.0 / frames:0.0}"));
        _aloc.Clear(); _totalAlocDesdeUltimoReport = 0;
        return r;
    }

    public static string Report(int frames)
    {
        string r = string.Join("  ", _ag.OrderByDescending(k => k.Value.t).Select(k =>
            $"{k.Key} {k.Value.t * 1000.0 / Stopwatch.Frequency / frames:0.00}ms/{k.Value.n / frames}x"));
        _ag.Clear();
        return r;
    }
}

// Eventos do jogo. Invoca item a item: um handler lancando nao derruba nem
// impede os outros.
public static class SafeEvents
{
    public static void Invoke(Action evt)
    {
        if (evt == null) return;
        // The invocation list is a snapshot, so handlers added during the call do not run this
        // time.
        foreach (Delegate h in evt.GetInvocationList())
        {
            try { ((Action)h)(); }
            catch (ObjectDisposedException) { }
            catch (Exception e) { Log.Warn($"Evento com erro em {h.Method.DeclaringType?.Name}.{h.Method.Name}: {e.Message}"); }
        }
    }
}

// StringName por valor, guardado UMA vez, em vez de criar um novo a cada uso.
public static class SN
{
    static readonly Dictionary<string, StringName> _cache = [];
    public static StringName De(string nome)
    {
        if (_cache.TryGetValue(nome, out StringName sn)) return sn;
        // Entries are never removed, giving one StringName per distinct string for the life of the
        // program.
        return _cache[nome] = new StringName(nome);
    }
}
