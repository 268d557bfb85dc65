/*
 * Holds the pet's state from server packets and raises Changed after each update it applies.
 * ParseInfo fills the name and stats and marks the pet active. ParseState applies one typed
 * update: type 0 stores the gid, and types 1 to 3 apply only when their gid matches the stored
 * one. HungerText and IntimacyText turn the numbers into labels by threshold. AutoFeedConfirmado
 * records the state the server reports, and the remaining delegates are hooks that nothing here
 * invokes.
 */
using Godot;
using EvneVik.Core;
using System;

namespace EvneVik.Game
{
    /// <summary>
    /// Pet do personagem (0xA2/0x1AA/0x1AB/0x1AC/0x1E1).
    /// </summary>
    public static class Pet
    {
        public static uint Gid;
        public static bool Active;
        public static string Name = "";
        public static bool Renamed;
        public static int Level, Hunger, Intimacy, Accessory, Job;
        public static Action<int> Menu;
        public static Action<string> Rename;
        public static Action<int> Hatch;
        public static Action<uint> Capture;
        public static bool AutoFeed;            // /petautofeed on|off do servidor, não cronômetro do cliente
        public static Action<bool> PedirAutoFeed;

        public static event Action Changed;

        public static void AutoFeedConfirmado(bool on) { AutoFeed = on; Notify(); }
        static void Notify() => SafeEvents.Invoke(Changed);

        /// <summary>
        /// Resets only Gid, Active and Name; level, hunger and the other stats keep their values.
        /// </summary>
        public static void Clear() { Gid = 0; Active = false; Name = ""; Notify(); }

        /// <summary>0x1A4: petinfo_a: PetName char24, Renamed byte1, Level uint16, Hunger uint16, Intimacy uint16, Accessory uint16, Job uint16</summary>
        public static void ParseInfo(byte[] d)
        {
            // The name is a fixed 24-byte field starting at 2.
            Name = Enc.ToDisplay(new BinReader(d, 2).FixedString(24));
            Renamed = d[26] != 0;
            // Stats are int16 values, two bytes apart from 27 to 35.
            Level = BitConverter.ToInt16(d, 27);
            Hunger = BitConverter.ToInt16(d, 29);
            Intimacy = BitConverter.ToInt16(d, 31);
            Accessory = BitConverter.ToInt16(d, 33);
            Job = BitConverter.ToInt16(d, 35);
            Active = true;
            Notify();
        }

        /// <summary>0x1AA/0x1AB/0x1AC/0x1E1</summary>
        public static void ParseState(byte[] d)
        {
            int type = d[2];
            // Layout: type byte at 2, gid as uint32 at 3, value as int32 at 7.
            uint gid = BitConverter.ToUInt32(d, 3);
            int value = BitConverter.ToInt32(d, 7);
            switch (type)
            {
                case 0: Gid = gid; Active = true; break;
                // An update for another gid changes nothing but still notifies, e.g. before any
                // type 0, Gid is 0 and a type 1 for gid 5 is dropped.
                case 1: if (gid == Gid) Intimacy = value; break;
                case 2: if (gid == Gid) Hunger = value; break;
                case 3: if (gid == Gid) Accessory = value; break;
                // Type 6 changes nothing but still raises Changed.
                case 6: break;
                default: return; // 4/5 e tipos desconhecidos não mudam nada
            }
            Notify();
        }

        /// <summary>1-10 faminto, 11-25 com fome, 26-75 satisfeito, 76-90 cheio, 91+ empanturrado.</summary>
        public static string HungerText => Hunger switch { <= 10 => "Faminto", <= 25 => "Com fome", <= 75 => "Satisfeito",
            <= 90 => "Cheio", _ => "Empanturrado" };

        /// <summary>0-100 distante, 101-250 tímido, 251-750 normal, 751-910 cordial, 911+ leal.</summary>
        public static string IntimacyText => Intimacy switch { <= 100 => "Distante", <= 250 => "Timido", <= 750 => "Normal", <= 910 => "Cordial", _ => "Leal" };
    }
}
