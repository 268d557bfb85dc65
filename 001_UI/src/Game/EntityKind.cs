namespace EvneVik.Game;

/// <summary>O tipo do objeto no mapa, como vem no byte de tipo dos pacotes de unidade.</summary>
public enum EntityKind
{
    Player = 0,
    Npc = 1,
    Monster = 5,
    /// <summary>NPC de evento (tipo 6).</summary>
    NpcEvent = 6,
    Pet = 7,
    Homunculus = 8,
    /// <summary>Mercenário.</summary>
    Merc = 9,
}
