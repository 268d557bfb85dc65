namespace EvneVik.Game;

/// <summary>Uma habilidade aprendida pelo personagem.</summary>
public sealed class Skill
{
    public int Id, Level, Sp, Range;
    public SkillTarget Inf;
    public bool Upgradable;
    /// <summary>Nome Aegis (SM_BASH), como o servidor manda.</summary>
    public string Aegis = "";
    public bool IsPassive => Inf == SkillTarget.Passive;
}
