/*
 * Holds character stats: six basic and six trait attributes, each with base, bonus and raise-cost
 * arrays, plus scalar combat values, all filled from server packets and announced through Changed.
 * Attribute packets carry a parameter id, which becomes an array index after subtracting the first
 * id of its group: 13 for base and bonus, 32 for raise cost, 219 and 247 for the trait
 * equivalents. OnParam sets single scalar values by parameter id. Raise and RaiseTrait are hooks
 * that nothing here invokes.
 */
using EvneVik.Core;
using System;

namespace EvneVik.Game
{
    /// <summary>
    /// Status do personagem. Os Need* são o custo em pontos pra subir cada atributo.
    /// </summary>
    public static class CharStats
    {
        /// <summary>
        /// SP_STR through SP_STR + 5 map to indexes 0 to 5 in StatNames order; the same offset
        /// scheme applies to the other first-id constants.
        /// </summary>
        public const int SP_STR = 13;
        public const int SP_USTR = 32;
        public const int SP_STATUSPOINT = 9;
        public static int Points, Atk1, Atk2, Matk1, Matk2, Def1, Def2, Mdef1, Mdef2, Hit, Flee1, Flee2, Crit, Amotion;

        public static readonly string[] StatNames = { "STR", "AGI", "VIT", "INT", "DEX", "LUK" };
        /// <summary>
        /// Parallel arrays indexed like StatNames.
        /// </summary>
        public static readonly int[] Base = new int[6], Bonus = new int[6], Need = new int[6];

        public const int SP_POW = 219;
        public const int SP_PATK = 225;
        public const int SP_TRAITPOINT = 231;
        public const int SP_UPOW = 247;

        /// <summary>Atributos de trait (POW..CRT).</summary>
        public static readonly string[] TraitNames = { "POW", "STA", "WIS", "SPL", "CON", "CRT" };
        /// <summary>
        /// Parallel arrays indexed like TraitNames.
        /// </summary>
        public static readonly int[] TBase = new int[6], TBonus = new int[6], TNeed = new int[6];
        public static int TraitPoints, PAtk, SMatk, Res, Mres, HPlus, CRate;
        /// <summary>AP só existe nas classes 4 (ver Classe4).</summary>
        public static int Ap, MaxAp, Job;
        public static bool Classe4(int job) => job is >= 4252 and <= 4264 or >= 4278 and <= 4281 or >= 4302 and <= 4316 or 4355;
        public static bool TemAp => Classe4(Job);
        /// <summary>
        /// True as soon as any trait scalar or any element of TBase or TBonus is nonzero.
        /// </summary>
        public static bool TemTrait => TraitPoints > 0 || PAtk != 0 || SMatk != 0 || Res != 0 || Mres != 0 || HPlus != 0 || CRate != 0 ||
            Array.Exists(TBase, v => v != 0) || Array.Exists(TBonus, v => v != 0);
        public static event Action Changed;
        public static Action<int> Raise, RaiseTrait;

        /// <summary>ASPD mostrado a partir do amotion.</summary>
        public static int Aspd => Amotion > 0 ? Math.Max(0, (2000 - Amotion) / 10) : 0;

        public static void Clear()
        {
            Array.Clear(Base); Array.Clear(Bonus); Array.Clear(Need);
            Array.Clear(TBase); Array.Clear(TBonus); Array.Clear(TNeed);
            // Job is not reset here, so TemAp keeps its value after Clear.
            MaxAp = Ap = CRate = HPlus = Mres = Res = SMatk = PAtk = TraitPoints = Amotion = Crit = Flee2 = Flee1 = Hit = Mdef2 = Mdef1 = Def2 = Def1 = Matk2 = Matk1 = Atk2 = Atk1 = Points = 0;
            SafeEvents.Invoke(Changed);
        }

        /// <summary>Bloco de status: pontos, base/custo de STR..LUK, ataque, defesa, acerto, esquiva, critico e amotion.</summary>
        public static void ParseStatus(byte[] d)
        {
            // Packets shorter than 44 bytes are ignored without notifying.
            if (d.Length < 44) return;
            Points = BitConverter.ToUInt16(d, 2);
            // Base and cost alternate as single bytes, STR at 4 and 5, AGI at 6 and 7, and so on,
            // so this packet carries only values from 0 to 255.
            for (int i = 0; i < 6; i++) { Base[i] = d[4 + i * 2]; Need[i] = d[5 + i * 2]; }
            Atk1 = BitConverter.ToInt16(d, 16); Atk2 = BitConverter.ToInt16(d, 18); Matk1 = BitConverter.ToInt16(d, 20); Matk2 = BitConverter.ToInt16(d, 22);
            Def1 = BitConverter.ToInt16(d, 24); Def2 = BitConverter.ToInt16(d, 26); Mdef1 = BitConverter.ToInt16(d, 28); Mdef2 = BitConverter.ToInt16(d, 30);
            Hit = BitConverter.ToInt16(d, 32); Flee1 = BitConverter.ToInt16(d, 34); Flee2 = BitConverter.ToInt16(d, 36); Crit = BitConverter.ToInt16(d, 38);
            Amotion = BitConverter.ToInt16(d, 40);
            SafeEvents.Invoke(Changed);
        }

        /// <summary>Base e bônus de um atributo (STR..LUK ou POW..CRT).</summary>
        public static void ParseCouple(byte[] d)
        {
            uint var = BitConverter.ToUInt32(d, 2);
            // Both indexes come from the same id, e.g. 219 gives t = 0 (POW) and 15 gives i = 2
            // (VIT); an id outside both ranges returns without notifying.
            int i = (int)var - SP_STR, t = (int)var - SP_POW;
            if (t >= 0 && t < 6)
            {
                TBase[t] = BitConverter.ToInt32(d, 6); TBonus[t] = BitConverter.ToInt32(d, 10);
                SafeEvents.Invoke(Changed); return;
            }
            if (i < 0 || i >= 6) return;
            Base[i] = BitConverter.ToInt32(d, 6); Bonus[i] = BitConverter.ToInt32(d, 10);
            SafeEvents.Invoke(Changed);
        }

        /// <summary>Custo pra subir um atributo (STR..LUK ou POW..CRT).</summary>
        public static void ParseNeed(byte[] d)
        {
            // For example, 34 gives i = 2 (VIT) and 247 gives t = 0 (POW); the trait range is
            // checked first.
            int i = BitConverter.ToUInt16(d, 2) - SP_USTR;
            int t = BitConverter.ToUInt16(d, 2) - SP_UPOW;
            if (t >= 0 && t < 6) { TNeed[t] = d[4]; SafeEvents.Invoke(Changed); return; }
            if (i < 0 || i >= 6) return;
            Need[i] = d[4];
            SafeEvents.Invoke(Changed);
        }

        /// <summary>Resposta ao pedido de subir um atributo (STR..LUK ou POW..CRT).</summary>
        public static bool ParseRaiseAck(byte[] d)
        {
            int i = BitConverter.ToUInt16(d, 2) - SP_STR;
            bool ok = d[4] != 0;
            // The new base is a single byte at 5 and is written only on success; Changed fires and
            // ok is returned either way.
            if (i is >= 0 and < 6 && ok) Base[i] = d[5];
            int t = BitConverter.ToUInt16(d, 2) - SP_POW;
            if (t is >= 0 and < 6 && ok) TBase[t] = d[5];
            SafeEvents.Invoke(Changed);
            return ok;
        }

        /// <summary>Atualização de um parâmetro avulso; parâmetro desconhecido não avisa ninguém.</summary>
        public static void OnParam(int var, long value)
        {
            // The long value is truncated to int.
            int v = (int)value;
            switch (var)
            {
                case SP_STATUSPOINT: Points = v; break;
                case 41: Atk1 = v; break;
                case 42: Atk2 = v; break;
                case 43: Matk1 = v; break;
                case 44: Matk2 = v; break;
                case 45: Def1 = v; break;
                case 46: Def2 = v; break;
                case 47: Mdef1 = v; break;
                case 48: Mdef2 = v; break;
                case 49: Hit = v; break;
                case 50: Flee1 = v; break;
                case 51: Flee2 = v; break;
                case 52: Crit = v; break;
                case 53: Amotion = v; break;
                case SP_PATK: PAtk = v; break;
                case 226: SMatk = v; break;
                case 227: Res = v; break;
                case 228: Mres = v; break;
                case 229: HPlus = v; break;
                case 230: CRate = v; break;
                case SP_TRAITPOINT: TraitPoints = v; break;
                case 232: Ap = v; break;
                case 233: MaxAp = v; break;
                // Unknown parameters return before the notify.
                default: return;
            }
            SafeEvents.Invoke(Changed);
        }
    }
}
