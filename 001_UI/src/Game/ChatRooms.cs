using System;
using System.Collections.Generic;
using EvneVik.Core;

namespace EvneVik.Game
{
    /// <summary>Entrada da lista de salas (0xD6/0x2D8)</summary>
    public sealed class ChatRoomInfo
    {
        public uint Owner, Id;   // servidor acha a sala pelo Owner (AID do dono)
        public int Limit, Users, Type;
        public string Title = "";
        public bool Private => Type == 0;   // CHATROOM_TYPE_PRIVATE
    }

    /// <summary>Sala em que estou (0xDB/0xDF/0xE1) + lista de salas (0xD6).</summary>
    public static class ChatRooms
    {
        public static event Action Changed;
        public static bool InRoom;
        public static uint CurrentId;
        public static string CurrentTitle = "";
        public static int CurrentLimit, CurrentType;
        public static readonly Dictionary<uint, ChatRoomInfo> ByOwner = new();   // chave = dono

        /// <summary>(nome, é_o_dono), na ordem do 0xDF</summary>
        public static readonly List<(string Name, bool Owner)> Members = new();
        /// <summary>
        /// False outside a room. The owner is matched by display name against the converted session
        /// name.
        /// </summary>
        public static bool IAmOwner => InRoom && Members.Exists(m => m.Owner && m.Name == Enc.ToDisplay(Session.Current?.Name ?? ""));

        public static Action<string, int, bool, string> Create;   // pub, máx, privada, senha
        public static Action<uint, string> Join;                  // dono da sala, senha
        public static Action Leave;
        public static Action<string> Kick, GiveOwner;             // nome
        public static Action<string, int, bool, string> Change;

        public static void Notify() => SafeEvents.Invoke(Changed);

        public static ChatRoomInfo FindById(uint id)
        {
            // A linear scan, because the dictionary is keyed by owner, not by room id.
            foreach (var s in ByOwner.Values) if (s.Id == id) return s;
            return null;
        }

        public static void RemoveById(uint id)
        {
            uint key = 0;
            // Key 0 stands for "not found", so a room whose owner is 0 is never removed from the
            // dictionary.
            foreach (var (owner, s) in ByOwner) if (s.Id == id) key = owner;
            if (key != 0) ByOwner.Remove(key);
            if (InRoom && CurrentId == id) LeftRoom();   // expulsão (0xE1) por fora do Leave
            Notify();
        }

        public static void LeftRoom()
        {
            InRoom = false; CurrentId = 0;
            Members.Clear();
            Notify();
        }

        public static void Clear() { ByOwner.Clear(); InRoom = false; Members.Clear(); Notify(); }

        /// <summary>Histórico das falas da sala (até 200 linhas).</summary>
        public static readonly List<string> Historico = new();
        public static event Action<string> Falou;
        public static void Fala(string texto)
        {
            // Ignored when not in a room or when empty. History keeps the last 200 lines by
            // dropping the oldest.
            if (!InRoom || string.IsNullOrEmpty(texto)) return;
            Historico.Add(texto);
            if (Historico.Count > 200) Historico.RemoveAt(0);
            Falou?.Invoke(texto);
        }
        public static Action<string> Enviar;   // mensagem
    }
}
