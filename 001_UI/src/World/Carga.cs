/*
 * Lowers thread priority and caps parallel workers for loading that can wait. EmSegundoPlano flags
 * the calling thread, and Opcoes reads that per-thread flag each time it builds ParallelOptions.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace EvneVik.World;

/// Coisas que podem esperar rodam em paralelo e em segundo plano.
public static class Carga
{
    [ThreadStatic]
    public static bool SegundoPlano;

    /// <summary>
    /// With 8 processors a flagged thread gets 6 workers, and never fewer than 1. Otherwise -1
    /// leaves the degree unlimited.
    /// </summary>
    public static ParallelOptions Opcoes => new()
    {
        MaxDegreeOfParallelism = SegundoPlano
            ? Math.Max(1, Environment.ProcessorCount - 2)
            : -1,
    };

    public static T EmSegundoPlano<T>(Func<T> montar)
    {
        Thread atual = Thread.CurrentThread;
        ThreadPriority antes = atual.Priority;
        SegundoPlano = true;
        atual.Priority = ThreadPriority.BelowNormal;
        try { return montar(); }
        finally { SegundoPlano = false; atual.Priority = antes; }
    }
}
