using System;
using System.Collections.Generic;
using EvneVik.Core;

namespace EvneVik.Game;

/// <summary>As habilidades do personagem: lista do servidor, pontos livres, recargas
/// e o nível de uso escolhido para cada uma.</summary>
public static class SkillBook
{
    /// <summary>Cada entrada da lista (ZC_SKILLINFO_LIST / ZC_ADD_SKILL) ocupa 37 bytes.</summary>
    public const int EntrySize = 37;

    public static readonly Dictionary<int, Skill> Skills = new();
    /// <summary>Nível escolhido para usar cada habilidade (guardado no client.cfg).</summary>
    public static readonly Dictionary<int, int> NivelEscolhido = new();
    public static int Points { get; private set; }
    public static event Action Changed;

    /// <summary>(id, nível): pede ao servidor para usar a habilidade.</summary>
    public static Action<int, int> UseSkill;
    /// <summary>Pede um ponto na habilidade.</summary>
    public static Action<int> UpgradeSkill;

    private static readonly Dictionary<int, (long Inicio, long Duracao)> _recargas = new();

    private static void Notify() => SafeEvents.Invoke(Changed);

    public static void Clear()
    {
        Skills.Clear(); _recargas.Clear(); Points = 0;
        Notify();
    }

    public static void SetPoints(int pontos) { Points = pontos; Notify(); }

    /// <summary>Uma habilidade de 37 bytes: id, inf, nível, sp, alcance, nome aegis, pode subir.</summary>
    public static Skill Parse(byte[] d, int o) => new()
    {
        Id = BitConverter.ToUInt16(d, o),
        Inf = (SkillTarget)BitConverter.ToInt32(d, o + 2),
        Level = BitConverter.ToUInt16(d, o + 6),
        Sp = BitConverter.ToUInt16(d, o + 8),
        Range = BitConverter.ToUInt16(d, o + 10),
        Aegis = new BinReader(d, o + 12).FixedString(24),
        Upgradable = d[o + 36] != 0,
    };

    /// <summary>010F ZC_SKILLINFO_LIST: u16 tipo, u16 tamanho, depois as entradas.</summary>
    public static void SetList(byte[] d)
    {
        Skills.Clear();
        for (int o = 4; o + EntrySize <= d.Length; o += EntrySize)
        {
            var s = Parse(d, o);
            Skills[s.Id] = s;
        }
        Notify();
    }

    public static void Add(Skill s) { Skills[s.Id] = s; Notify(); }

    public static void Remove(int id) { if (Skills.Remove(id)) Notify(); }

    /// <summary>Nível, sp, alcance e se pode subir; <paramref name="inf"/> negativo mantém o alvo.</summary>
    public static void Update(int id, int level, int sp, int range, bool upgradable, int inf)
    {
        if (!Skills.TryGetValue(id, out var s)) Skills[id] = s = new Skill { Id = id };
        s.Level = level; s.Sp = sp; s.Range = range; s.Upgradable = upgradable;
        if (inf >= 0) s.Inf = (SkillTarget)inf;
        Notify();
    }

    /// <summary>Nível com que a habilidade é usada: o escolhido, limitado ao aprendido.</summary>
    public static int NivelDeUso(int id)
    {
        int max = Skills.TryGetValue(id, out var s) ? s.Level : 0;
        return NivelEscolhido.TryGetValue(id, out int n) && n > 0 ? Math.Clamp(n, 1, Math.Max(1, max)) : max;
    }

    /// <summary>Sobe ou desce o nível de uso (entre 1 e o aprendido) e grava no client.cfg.</summary>
    public static void MudarNivelDeUso(int id, int passo)
    {
        if (!Skills.TryGetValue(id, out var s) || s.Level <= 0) return;
        int n = Math.Clamp(NivelDeUso(id) + passo, 1, s.Level);
        if (n == s.Level) NivelEscolhido.Remove(id); else NivelEscolhido[id] = n;
        ClientConfig.Save();
        Notify();
    }

    public static void StartCooldown(int id, double segundos)
    {
        if (segundos <= 0) _recargas.Remove(id);
        else _recargas[id] = (Environment.TickCount64, (long)(segundos * 1000));
    }

    /// <summary>Quanto falta da recarga: 1 no começo, 0 pronta.</summary>
    public static float CooldownRatio(int id)
    {
        if (!_recargas.TryGetValue(id, out var r)) return 0f;
        long falta = r.Inicio + r.Duracao - Environment.TickCount64;
        if (falta > 0) return (float)falta / r.Duracao;
        _recargas.Remove(id);
        return 0f;
    }
}
