/*
 * Plain data holder: five integer fields, an Upgradable flag and a Name that starts empty.
 */
using Godot;
using EvneVik.Core;
using System;

namespace EvneVik.Game
{
    /// <summary>Skill de homunculus.</summary>
    public sealed class HomunSkill
    {
        public int Id, Level, Sp, Range, Inf;
        public bool Upgradable;
        public string Name = "";
    }
}
