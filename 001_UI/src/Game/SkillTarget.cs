using System;

namespace EvneVik.Game;

/// <summary>Alvo da habilidade (campo inf do servidor); 0 = passiva.</summary>
[Flags]
public enum SkillTarget
{
    Passive = 0,
    Attack = 0x01,
    Ground = 0x02,
    Self = 0x04,
    Support = 0x10,
    Trap = 0x20,
}
