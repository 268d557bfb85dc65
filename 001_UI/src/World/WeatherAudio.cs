using System;
using Godot;

namespace EvneVik.World;

/// <summary>
/// Sons do clima sintetizados em runtime: loops de chuva e vento e trovoes avulsos.
/// Os loops fecham com crossfade entre a cauda e o comeco, entao a emenda nao estala.
/// </summary>
public static class WeatherAudio
{
    const int Rate = 22050;

    static AudioStreamWav rainLoop, heavyRainLoop, windLoop;
    static readonly AudioStreamWav[] thunderCache = new AudioStreamWav[4]; // indice = (variant & 1) | (near ? 2 : 0)

    public static AudioStreamWav RainLoop => rainLoop ??= Loop(RuidoChuva(6f, 55, 0.55f, 1), 6f);
    public static AudioStreamWav HeavyRainLoop => heavyRainLoop ??= Loop(RuidoChuva(5f, 160, 0.9f, 2), 5f);
    public static AudioStreamWav WindLoop => windLoop ??= Loop(Vento(8f, 3), 8f);

    /// <summary>variant escolhe uma de duas sinteses (semente); near = trovao perto, mais curto e com estalo inicial.</summary>
    public static AudioStreamWav Thunder(int variant, bool near)
    {
        // Only the low bit of variant counts. Each of the four combinations has a fixed seed, 100
        // + i, so it always sounds the same.
        int i = (variant & 1) | (near ? 2 : 0);
        return thunderCache[i] ??= Sfx(Trovao(near ? 4.5f : 6.5f, near, 100 + i));
    }

    // ---------------- sintese ----------------

    /// <summary>Chuva: ruido filtrado + pingos aleatorios (tons agudos curtos de decaimento rapido).</summary>
    static float[] RuidoChuva(float dur, int trovoes, float volTrovao, int seed)
    {
        var rnd = new Random(seed);
        int n = (int)(dur * Rate);
        var soa = new float[n];
        float lowA = 0, lowB = 0, gust = 0;
        for (int i = 0; i < n; i++)
        {
            float white = (float)rnd.NextDouble() * 2f - 1f;
            // lowA is a fast low-pass and lowB a slow one. Their difference is a band-pass hiss,
            // and lowB adds the low rumble.
            lowA += 0.55f * (white - lowA);
            lowB += 0.035f * (lowA - lowB);
            gust += 0.0004f * ((float)rnd.NextDouble() - gust); // varia devagar a intensidade local (chuva nao e chapada)
            float ruido = (lowA - lowB) * (0.8f + gust * 0.4f);
            soa[i] = ruido * 0.42f * volTrovao + lowB * 0.35f * volTrovao;
        }
        // trovoes acts as drops per second here: 6 s × 55 = 330 drops.
        int quantos = (int)(dur * trovoes);
        for (int k = 0; k < quantos; k++)
        {
            int start = rnd.Next(n);
            float f0 = 1400f + (float)rnd.NextDouble() * 4200f;
            // The cube pushes most drops quiet, within the range 0.04 to 0.32.
            float amp = 0.04f + (float)Math.Pow(rnd.NextDouble(), 3) * 0.28f;
            float dec = 0.003f + (float)rnd.NextDouble() * 0.006f;
            // About six decay constants, where exp(-6) ≈ 0.0025. Example: dec 0.005 gives 661
            // samples.
            int len = (int)(dec * 6f * Rate);
            float fase = 0;
            for (int i = 0; i < len; i++)
            {
                int p = (start + i) % n; // circular: o pingo que passa do fim continua no comeco do loop
                float t = i / (float)Rate;
                fase += (f0 * (1f - t * 20f)) / Rate;
                soa[p] += MathF.Sin(fase * MathF.Tau) * amp * MathF.Exp(-t / dec);
            }
        }
        return soa;
    }
    /// <summary>Vento: ruido suave com volume variando devagar.</summary>
    static float[] Vento(float dur, int seed)
    {
        var rnd = new Random(seed);
        int n = (int)(dur * Rate);
        var soa = new float[n];
        float lowA = 0, lowB = 0, bnd = 0;
        for (int i = 0; i < n; i++)
        {
            float t = i / (float)Rate;
            // The envelope ranges from 0.1 to 1.0, with periods of dur and dur/3.
            float env = 0.55f + 0.3f * MathF.Sin(t * MathF.Tau / dur) + 0.15f * MathF.Sin(t * MathF.Tau * 3 / dur + 1.3f);
            float white = (float)rnd.NextDouble() * 2f - 1f;
            lowA += 0.02f * (white - lowA);
            lowB += (0.08f + 0.04f * env) * (white - lowB);
            bnd += 0.3f * (lowB - bnd);
            soa[i] = (lowA * 2.2f + (lowB - bnd) * 0.5f) * env;
        }
        return soa;
    }

    /// <summary>
    /// Trovao: ruido grave com ataque rapido, decaimento longo e retumbos parciais.
    /// <paramref name="near"/> = perto: decai um pouco mais rapido e tem um estalo inicial.
    /// </summary>
    static float[] Trovao(float dur, bool near, int seed)
    {
        var rnd = new Random(seed);
        int n = (int)(dur * Rate);
        var soa = new float[n];
        float lowA = 0, lowB = 0, ncrack = 0;
        // Four to seven rumbles.
        int ncrest = 4 + rnd.Next(4);
        var tCrest = new float[ncrest];
        var aCrest = new float[ncrest];
        for (int k = 0; k < ncrest; k++)
        {
            tCrest[k] = (near ? 0.15f : 0.3f) + (float)rnd.NextDouble() * dur * 0.6f; // retumbos parciais ao longo do decaimento
            aCrest[k] = 0.4f + (float)rnd.NextDouble() * 0.6f;
        }
        for (int i = 0; i < n; i++)
        {
            float t = i / (float)Rate;
            float white = (float)rnd.NextDouble() * 2f - 1f;
            lowA += 0.012f * (white - lowA);
            lowB += 0.05f * (lowA - lowB); // fundo grave do estrondo
            float env = (1f - MathF.Exp(-t * 6f)) * MathF.Exp(-t * (near ? 0.9f : 0.7f));
            for (int k = 0; k < ncrest; k++)
            {
                float d = t - tCrest[k];
                // Each rumble peaks about 0.31 s after its start, at roughly 0.92 × aCrest.
                if (d > 0) env += aCrest[k] * d * 8f * MathF.Exp(-d * 3.2f);
            }
            float boom = lowB * 9f * env;
            if (near && t < 0.35f) // estalo inicial agudo antes do estrondo grave
            {
                ncrack += 0.6f * (white - ncrack);
                boom += ncrack * MathF.Exp(-t * 14f) * 0.9f;
            }
            soa[i] = boom;
        }
        // Clip rescales the whole buffer so its peak equals alvo. Quiet buffers are scaled up, not
        // only loud ones cut.
        Clip(soa, near ? 0.95f : 0.7f);
        // The fade covers the last 0.5 s (11025 samples), so dur must be at least that.
        for (int i = 0, f = Rate / 2; i < f; i++) soa[n - 1 - i] *= i / (float)f; // fade-out final: o sfx de trovao nao loopa, nao pode terminar em degrau
        return soa;
    }

    // ---------------- utilitarios ----------------

    static void Clip(float[] soa, float alvo)
    {
        // The floor avoids dividing by zero on a silent buffer.
        float peak = 0.0001f;
        foreach (float v in soa) peak = MathF.Max(peak, MathF.Abs(v));
        float g = alvo / peak;
        for (int i = 0; i < soa.Length; i++) soa[i] *= g;
    }
    /// <summary>Loop sem estalo: cauda cruzada com crossfade linear no comeco.</summary>
    static AudioStreamWav Loop(float[] soa, float dur)
    {
        Clip(soa, 0.8f);
        // 0.5 s is trimmed from the end, so a 6 s loop plays 121275 samples, about 5.5 s.
        int fade = (int)(float)(Rate * 0.5f);
        int n = soa.Length - fade;
        var outp = new float[n];
        Array.Copy(soa, outp, n);
        for (int i = 0; i < fade; i++) // a cauda cortada entra cruzada no comeco: o fim do loop emenda sem estalo
        {
            float a = i / (float)fade;
            // At i = 0 the output is soa[n], the sample right after the cut. Wrapping from
            // outp[n-1] back to outp[0] therefore continues the original signal.
            outp[i] = outp[i] * a + soa[n + i] * (1f - a);
        }
        var s = ToStream(outp);
        s.LoopMode = AudioStreamWav.LoopModeEnum.Forward;
        s.LoopBegin = 0;
        s.LoopEnd = n;
        return s;
    }
    static AudioStreamWav Sfx(float[] soa) => ToStream(soa);

    static AudioStreamWav ToStream(float[] soa)
    {
        var bytes = new byte[soa.Length * 2];
        for (int i = 0; i < soa.Length; i++)
        {
            // Clamped to the short range, then written as little-endian bytes.
            short v = (short)Math.Clamp((int)(soa[i] * 32767f), short.MinValue, short.MaxValue);
            bytes[i * 2] = (byte)v;
            bytes[i * 2 + 1] = (byte)(v >> 8);
        }
        return new AudioStreamWav { Format = AudioStreamWav.FormatEnum.Format16Bits, MixRate = Rate, Stereo = false, Data = bytes };
    }
}
