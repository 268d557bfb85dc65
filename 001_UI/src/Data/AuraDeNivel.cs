// =====================================================
// aura_de_nivel.cs
//
// Quais efeitos o nivel do personagem acende, e a que nivel.
// =====================================================
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace EvneVik.Data
{
    /// <summary>
    /// Maps a job number to its level cap and to the name of the aura effect that shows once that
    /// cap is reached.
    /// </summary>
    public static class AuraDeNivel
    {
        /// <summary>
        /// Jobs with a cap of 200; a job in neither set gets 99.
        /// </summary>
        private static readonly HashSet<int> CLASSES_200 = new HashSet<int>
        {
            4054, 4055, 4056, 4057, 4058, 4059, 4060, 4061, 4062, 4063,
            4064, 4065, 4066, 4067, 4068, 4069, 4070, 4071, 4072, 4073,
            4074, 4075, 4076, 4077, 4078, 4079, 4080, 4081, 4082, 4083,
            4084, 4085, 4086, 4087,
            4096, 4097, 4098, 4099, 4100, 4101, 4102, 4103, 4104, 4105,
            4106, 4107, 4108, 4109, 4110, 4111, 4112,
            4190, 4191, 4211, 4212, 4215, 4218, 4220, 4223, 4224, 4229,
            4239, 4240, 4241, 4242, 4243, 4244, 4353
        };

        /// <summary>
        /// Jobs with a cap of 275; NivelMaximo checks this set first, so a job listed in both sets
        /// would get 275.
        /// </summary>
        private static readonly HashSet<int> CLASSES_275 = new HashSet<int>
        {
            4252, 4253, 4254, 4255, 4256, 4257, 4258, 4259, 4260, 4261,
            4262, 4263, 4264, 4278, 4279, 4280, 4281,
            4302, 4303, 4304, 4305, 4306, 4307, 4308, 4316, 4354, 4355
        };

        public static int NivelMaximo(int job)
        {
            return CLASSES_275.Contains(job) ? 275 : CLASSES_200.Contains(job) ? 200 : 99;
        }

        /// <summary>
        /// Inclusive range 4054 to 4112, which also covers 4088 to 4095; those are in neither cap
        /// set and so keep the 99 cap.
        /// </summary>
        private static bool EHKarma(int job) { return job >= 4054 && job <= 4112; }

        /// <summary>
        /// True for 4252 to 4299, 4302 to 4329, 4355 or 4360, all inclusive.
        /// </summary>
        private static bool EHTiger(int job) { return job >= 4252 && job <= 4299 || job >= 4302 && job <= 4329 || job == 4355 || job == 4360; }

        private static bool EHBebe(int job) { return job >= 4023 && job <= 4045; }

        // Qual efeito o nivel acende (nome SEM extensao) ou null
        public static string Efeito(int job, int nivel)
        {
            // Returns null below the cap, so the aura appears only at the cap or above it. The
            // checks run in order Tiger, Karma, cap of 200 or more, Bebe. Job 4060 at level 200
            // gives "aura_185". Job 4353 at 200 has cap 200 and is not Karma, so it gives
            // "aura_150". Job 4023 at 99 gives "aura_99_bebe".
            int nivel_max = NivelMaximo(job);

            if (nivel < nivel_max)
                return null;

            return EHTiger(job) ? "aura_4a" : EHKarma(job) ? "aura_185" : nivel_max >= 200 ? "aura_150" : EHBebe(job) ? "aura_99_bebe" : "aura_99";
        }
    }

    /// <summary>
    /// Four float settings reloaded from alturas.json with the same throttle and write-time check
    /// as the flight values, but without a version counter.
    /// </summary>
    public static class Alturas
    {
        private static ulong ultimaConferencia;
        private static DateTime ultimaEscrita;
        private static bool conferido;

        // Relê alturas.json quando o arquivo muda, no maximo uma vez por segundo
        public static void Conferir()
        {
            ulong agora = Godot.Time.GetTicksMsec();

            if (conferido && agora - ultimaConferencia < 1000UL)
                return;

            ultimaConferencia = agora;
            string caminho = EvneVik.Core.ClientConfig.SystemFile("alturas.json", null);
            // A missing file gives default(DateTime), and the defaults below then stay in place.
            DateTime escrita = File.Exists(caminho) ? File.GetLastWriteTimeUtc(caminho) : default(DateTime);

            if (conferido && escrita == ultimaEscrita)
                return;

            // Stored before parsing, so a broken file is parsed again only after it is saved
            // again, not every second.
            ultimaEscrita = escrita;
            conferido = true;

            if (escrita == default(DateTime))
                return;

            try
            {
                using (JsonDocument doc = JsonDocument.Parse(File.ReadAllText(caminho)))
                {
                    // Each key keeps its current value when it is missing or not a number.
                    Fala = Ler(doc.RootElement, "fala", Fala);
                    BarraDeConjuracao = Ler(doc.RootElement, "barra_de_conjuracao", BarraDeConjuracao);
                    BarraDeVida = Ler(doc.RootElement, "barra_de_vida", BarraDeVida);
                    TamanhoDaBarra = Ler(doc.RootElement, "tamanho_da_barra_de_vida", TamanhoDaBarra);
                    EvneVik.Core.Log.Info($"alturas.json: fala={Fala} barra={BarraDeConjuracao}");
                }
            }
            catch (Exception e)
            {
                EvneVik.Core.Log.Warn("alturas.json: " + e.Message);
            }
        }

        private static float Ler(JsonElement raiz, string nome, float padrao) { return !raiz.TryGetProperty(nome, out var v) || v.ValueKind != JsonValueKind.Number ? padrao : v.GetSingle(); }

        /// <summary>
        /// Setters are private, so only Conferir changes these values after start.
        /// </summary>
        public static float Fala { get; private set; } = 0.75f;

        public static float BarraDeConjuracao { get; private set; } = 0.15f;

        public static float BarraDeVida { get; private set; } = -0.06f;

        public static float TamanhoDaBarra { get; private set; } = 0.97f;
    }
}
