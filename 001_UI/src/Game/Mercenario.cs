using System;
using Godot;
using EvneVik.Core;

namespace EvneVik.Game;

/// <summary>Mercenario em servico. O estado e preenchido de fora; esta classe so guarda.</summary>
public static class Mercenario
{
    public static uint Gid;
    public static int Nivel, Atk, Matk, Hit, Critico, Def, Mdef, Flee, Aspd,
        Hp, MaxHp, Sp, MaxSp, Fe, Chamados, Abates;
    public static double FimDoContrato;
    public static string Nome = "";

    /// <summary>
    /// A Gid of 0 means there is no mercenary.
    /// </summary>
    public static bool Ativo => Gid != 0;
    public static event Action Mudou;
    public static void Avisar() => SafeEvents.Invoke(Mudou);

    public static void Limpar()
    {
        // Only Gid is reset, so the other fields keep their old values until they are filled
        // again.
        Gid = 0;
        Avisar();
    }
}
