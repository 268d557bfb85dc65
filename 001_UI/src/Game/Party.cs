using System;
using System.Collections.Generic;
using System.Linq;
using EvneVik.Core;

namespace EvneVik.Game;

public static class Party
{
    public static string Name = "";                                 // nome do grupo
    public static readonly Dictionary<uint, PartyMember> Members = new();
    public static int ExpShare, ItemPick, ItemShare;                // opções do grupo

    public static Action<string>? Create;
    public static Action<bool>? SetExpShare;
    public static Action<string>? Invite;
    public static Action? Leave;
    public static Action<PartyMember>? Expel;
    public static Action<PartyMember>? MakeLeader;

    /// <summary>
    /// Membership is judged by the member list, not by Name.
    /// </summary>
    public static bool InParty   => Members.Count > 0;
    /// <summary>
    /// False when the character's own account is not in the list.
    /// </summary>
    public static bool IAmLeader => Members.TryGetValue(Session.AccountId, out var m) && m.Leader;
    /// <summary>Disparado sempre que a interface do grupo deve redesenhar.</summary>
    public static event System.Action? Changed;
    /// <summary>Ordem de exibição: eu primeiro, depois o líder, os online e o resto por nome.</summary>
    public static IEnumerable<PartyMember> Ordered => Members.Values
        .OrderByDescending(m => m.IsMe).ThenByDescending(m => m.Leader)
        .ThenByDescending(m => m.Online).ThenBy(m => m.Name);
    static void Touch() => SafeEvents.Invoke(Changed);
    public static void Clear() { Name = ""; Members.Clear(); Touch(); }

    static string Str(byte[] d, int o, int n) => Enc.ToDisplay(new BinReader(d, o).FixedString(n));

    /// <summary>Membro saiu: AID(2) nome(6,24). Se for eu, o grupo é desfeito.</summary>
    public static string ParseDelete(byte[] d)
    {
        uint aid = BitConverter.ToUInt32(d, 2);
        string who = Str(d, 6, 24);
        // When the character itself leaves, the whole party is dropped; otherwise only that member
        // is removed.
        if (aid == Session.AccountId) { Name = ""; Members.Clear(); }
        else Members.Remove(aid);
        Touch();
        return who;
    }

    /// <summary>Troca de líder: a liderança passa do AID(2) para o AID(6).</summary>
    public static void ParseLeader(byte[] d)
    {
        uint old = BitConverter.ToUInt32(d, 2), nw = BitConverter.ToUInt32(d, 6);
        if (Members.TryGetValue(old, out var a)) a.Leader = false;
        if (Members.TryGetValue(nw, out var b)) b.Leader = true;
        Touch();
    }

    // Lista: nome do grupo(4,24), depois N x 54: AID GID nome(24) mapa(16) líder online job level
    public static void ParseList(byte[] d)
    {
        // A snapshot lets members that are still listed keep their PartyMember objects, including
        // Hp, X, Y and Dead. Members missing from the new list are dropped.
        var old = new Dictionary<uint, PartyMember>(Members);
        Members.Clear();
        Name = Str(d, 4, 24);
        for (int o = 28; o + 54 <= d.Length; o += 54)
        {
            uint aid = BitConverter.ToUInt32(d, o);
            if (!old.TryGetValue(aid, out var m)) m = new PartyMember { Aid = aid };
            m.Gid    = BitConverter.ToUInt32(d, o + 4);
            m.Name   = Str(d, o + 8, 24);
            m.Map    = Str(d, o + 32, 16);
            // Both flags are inverted: 0 means leader and 0 means online.
            m.Leader = d[o + 48] == 0;
            m.Online = d[o + 49] == 0;
            m.Job    = BitConverter.ToInt16(d, o + 50);
            m.Level  = BitConverter.ToInt16(d, o + 52);
            Members[aid] = m;
        }
        Touch();
    }

    // Um membro: AID(2) GID(6) líder(10) JOB(14) LEVEL(16) POSX(18) POSY(20) online(22)
    // nome do grupo(23,24) nome(47,24) mapa(71,16).
    public static PartyMember ParseMember(byte[] d)
    {
        uint aid = BitConverter.ToUInt32(d, 2);
        // An unknown account id creates the member instead of being ignored.
        if (!Members.TryGetValue(aid, out var m)) Members[aid] = m = new PartyMember { Aid = aid };
        m.Gid    = BitConverter.ToUInt32(d, 6);
        // Here the leader flag is 32 bits wide, and 0 still means leader.
        m.Leader = BitConverter.ToUInt32(d, 10) == 0;
        m.Job    = BitConverter.ToInt16(d, 14);
        m.Level  = BitConverter.ToInt16(d, 16);
        m.X      = BitConverter.ToInt16(d, 18);
        m.Y      = BitConverter.ToInt16(d, 20);
        m.Online = d[22] == 0;
        // Also overwrites the party name from this packet.
        Name     = Str(d, 23, 24);
        m.Name   = Str(d, 47, 24);
        m.Map    = Str(d, 71, 16);
        Touch();
        return m;
    }

    /// <summary>HP: AID(2) CurrentHP(6) MaxHP(10).</summary>
    public static void ParseHp(byte[] d)
    {
        // Updates for account ids that are not members are ignored without notifying.
        if (!Members.TryGetValue(BitConverter.ToUInt32(d, 2), out var m)) return;
        m.Hp    = BitConverter.ToInt32(d, 6);
        m.MaxHp = BitConverter.ToInt32(d, 10);
        Touch();
    }

    /// <summary>Posição: AID(2) POSX(6) POSY(8).</summary>
    public static void ParsePosition(byte[] d)
    {
        if (!Members.TryGetValue(BitConverter.ToUInt32(d, 2), out var m)) return;
        m.X = BitConverter.ToInt16(d, 6);
        m.Y = BitConverter.ToInt16(d, 8);
        Touch();
    }

    /// <summary>O membro saiu do jogo.</summary>
    public static void SetOffline(uint aid)
    {
        if (!Members.TryGetValue(aid, out var m)) return;
        m.Online = false;
        Touch();
    }

    /// <summary>Mapa e posição de um membro no jogo; estado 0 = vivo.</summary>
    public static void SetPosition(uint aid, string map, int estado, int x, int y)
    {
        if (!Members.TryGetValue(aid, out var m)) return;
        m.Online = true; m.Map = map; m.Dead = estado != 0; m.X = x; m.Y = y;
        Touch();
    }

    /// <summary>Estado: AID(2) state(6, 0 = vivo).</summary>
    public static void ParseAlive(byte[] d)
    {
        if (!Members.TryGetValue(BitConverter.ToUInt32(d, 2), out var m)) return;
        m.Dead = d[6] != 0;
        Touch();
    }

    /// <summary>Opções: ExpShare 32b; versão estendida traz pickup/share de item.</summary>
    public static void ParseOptions(byte[] d)
    {
        ExpShare = (int)BitConverter.ToUInt32(d, 2);
        // A 6 byte packet keeps the previous item options.
        if (d.Length >= 8) { ItemPick = d[6]; ItemShare = d[7]; }
        Touch();
    }

    /// <summary>Regras em uma linha para o cabeçalho do painel.</summary>
    public static string RegrasTexto()
    {
        // Only the value 1 means shared experience.
        string exp = ExpShare == 1 ? "Experiencia dividida" : "Experiencia de quem mata";
        // Any other combination, including values above 1, falls to the last case.
        string item = (ItemPick, ItemShare) switch
        {
            (0, 0) => "itens de quem pega",
            (1, 0) => "itens no rodizio",
            (0, 1) => "itens divididos",
            _      => "itens no rodizio e divididos",
        };
        return exp + " - " + item;
    }

    /// <summary>Job e nível: AID(2) JOB(6) LEVEL(8).</summary>
    public static void ParseInfo(byte[] d)
    {
        if (!Members.TryGetValue(BitConverter.ToUInt32(d, 2), out var m)) return;
        m.Job   = BitConverter.ToInt16(d, 6);
        m.Level = BitConverter.ToInt16(d, 8);
        Touch();
    }
}
