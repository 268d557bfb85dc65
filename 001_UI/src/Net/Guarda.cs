using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace EvneVik.Net;

/// <summary>
/// Guarda do cliente: a chave que abre os blocos cifrados do Valviria.pkg (AES-GCM: nonce de 12 bytes,
/// cifra, etiqueta de 16) e a vigia feita antes de cada entrada no mapa (módulo injetado, relógio acelerado).
/// </summary>
public static class Guarda
{
    /// <summary>?guardadados=: senha dos dados (teste); liga a proteção também fora da atualização.</summary>
    public static string TestDados;
    /// <summary>?guardadll=: nome de um módulo que a vigia trata como injetado (teste).</summary>
    public static string TestDll;
    /// <summary>?guardarelogio=: fator que acelera o relógio visto pela vigia (teste).</summary>
    public static double TestRelogio = 1;

    public static bool DadosProtegidos { get; private set; }
    /// <summary>O que a última vigia achou; null se nada.</summary>
    public static string Suspeita { get; private set; }

    private static byte[] _chave;
    private static long _ticks;
    private static DateTime _hora;

    /// <summary>Dados só pelo pacote cifrado: guarda a chave derivada da senha dos dados.</summary>
    public static void ProtegerDados()
    {
        // With TestDados null, _chave keeps whatever it held before. PacoteAbrir throws while it
        // is still null.
        if (TestDados != null) _chave = SHA256.HashData(Encoding.UTF8.GetBytes(TestDados));
        DadosProtegidos = true;
    }

    /// <summary>Decifra um bloco do pacote (nonce, cifra, etiqueta); bloco adulterado lança CryptographicException.</summary>
    public static byte[] PacoteAbrir(byte[] bloco)
    {
        if (_chave == null) throw new InvalidDataException("pacote cifrado sem a chave dos dados (Guarda.ProtegerDados)");
        // The block is a 12-byte nonce, then the ciphertext, then a 16-byte tag, so the plaintext
        // is the length minus 28. A 128-byte block gives 100 bytes. A block under 28 bytes makes
        // the array size negative and throws.
        var claro = new byte[bloco.Length - 28];
        // The tag size must match the 16-byte tail read below. The key is a SHA-256 digest of 32
        // bytes, which selects AES-256.
        using var aes = new AesGcm(_chave, 16);
        aes.Decrypt(bloco.AsSpan(0, 12), bloco.AsSpan(12, claro.Length), bloco.AsSpan(bloco.Length - 16), claro);
        return claro;
    }

    /// <summary>Vigia antes de entrar no mapa: módulo injetado no processo e relógio andando mais rápido
    /// que a hora do sistema desde a vigia anterior.</summary>
    public static void Preparar()
    {
        // Reset on every call, so Suspeita reflects only this check. When several modules match,
        // the last one is kept.
        Suspeita = null;
        if (!string.IsNullOrEmpty(TestDll))
            foreach (ProcessModule m in Process.GetCurrentProcess().Modules)
                if (m.ModuleName.Contains(TestDll, StringComparison.OrdinalIgnoreCase)) Suspeita = "modulo injetado: " + m.ModuleName;
        long agora = Stopwatch.GetTimestamp();
        DateTime hora = DateTime.UtcNow;
        double real = (hora - _hora).TotalSeconds, relogio = (agora - _ticks) * TestRelogio / Stopwatch.Frequency;
        // The _ticks check skips the first call, when _hora is still default and the elapsed span
        // would be huge. The check needs over 5 s of wall time and a stopwatch more than 10%
        // ahead: 10 s real against 12 s stopwatch reports 1.20x. ??= keeps a module finding ahead
        // of this one.
        if (_ticks != 0 && real > 5 && relogio > real * 1.1) Suspeita ??= $"relogio acelerado ({relogio / real:0.00}x)";
        (_ticks, _hora) = (agora, hora);
        if (Suspeita != null) Core.Log.Warn("[guarda] " + Suspeita);
    }
}
