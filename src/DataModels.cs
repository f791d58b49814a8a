/*
 * Holds the shared data types for the build assistant. A CombatProfile describes the assumed fight
 * as rates and fractions, and BaseStats holds the character's starting numbers. ItemEffect.Apply
 * changes a CombatState from a stack count and stacked values. Results are kept in CombatResult,
 * ItemGain, PlanStep and GeneratedBuild, and GeneratedBuild reads its name and reason from the
 * BuildArchetype it points to. ItemGain.Describe turns percentage gains into a short
 * invariant-culture summary.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace RoR2BuildAssistant
{
    internal enum BuildTag
    {
        AttackSpeed, Crit, Damage, OnHit, AreaDamage, BossDamage, OnKill, Melee,
        Cooldown, SecondaryCharge, UtilityCharge, Equipment, Mobility, Defense, Healing, Allies
    }

    /// <summary>
    /// Fields named Share are fractions between 0 and 1, while HitsPerSecond, Targets and
    /// KillsPerSecond are rates or counts.
    /// </summary>
    internal sealed class CombatProfile
    {
        public double HitsPerSecond = 2.0;
        public double HitPercent = 2.0;
        public double ProcCoefficient = 1.0;
        public double AttackSpeedShare = 0.70;
        public double CooldownShare = 0.30;
        public double SecondaryShare = 0.15;
        public double NearShare = 0.30;
        public double BossShare = 0.25;
        public double FirstHitShare = 0.15;
        public double BigHitShare = 0.10;
        public double Targets = 1.5;
        public double KillsPerSecond = 0.4;
        public double SprintShare = 0.40;
        public double StillShare = 0.10;
        public double DebuffShare = 0.15;
        public double CritValue = 1.0;
        public double SpeedDamageShare;
        public bool CritBecomesDamage;

        /// <summary>
        /// A negative debuffs or critValue keeps the current value, but critBecomesDamage is always
        /// written, so any call without it resets the flag to false. The profile is changed in
        /// place and the same instance is returned, so call Clone first when the original must stay
        /// as it was. For example, With(0.5) sets DebuffShare to 0.5, keeps CritValue and clears
        /// CritBecomesDamage.
        /// </summary>
        public CombatProfile With(double debuffs = -1, double critValue = -1, bool critBecomesDamage = false)
        {
            if (debuffs >= 0) DebuffShare = debuffs;
            if (critValue >= 0) CritValue = critValue;
            CritBecomesDamage = critBecomesDamage;
            return this;
        }

        /// <summary>
        /// Every field is a double or a bool, so this shallow copy changes independently of the
        /// source.
        /// </summary>
        public CombatProfile Clone() { return (CombatProfile)MemberwiseClone(); }
    }

    internal sealed class BaseStats
    {
        public double Health = 110;
        public double Regen = 1;
        public double Damage = 12;
        public double Armor;
        public double Speed = 7;
        public double Crit = 0.01;
    }

    internal sealed class Objective
    {
        public double Damage = 1;
        public double Survival = 0.7;
        public double Mobility = 0.25;
    }

    /// <summary>
    /// Multipliers start at 1 and additive fields start at 0, so an effect can multiply or add to
    /// them without first checking whether another item has set them. CritMult starts at 2.
    /// </summary>
    internal sealed class CombatState
    {
        public double DamageMult = 1, CritMult = 2, AttackSpeed, Crit, Near, First, Boss;
        public double CooldownMult = 1, SecondaryCharges, Luck;
        public double HealthMult = 1, FlatHealth, ShieldPercent, Armor;
        public double SprintArmor, BlockStacks, HealingMult = 1, Speed, SprintSpeed;
        public double LifePerHit, LifePerCrit;
        public double RegenFlat, StillHealPercent, HealOnKillFlat, HealOnKillPercent;
        public double BarrierOnKill, MedkitPercent, CritAttackSpeedCap;
        public double BandDamage, KillDamage, InstantKillChance, LifeSteal;
        public double EliteExecute, Debuffs, PulseBase, HealDamage, BarrierFromHealing;
        public int TeslaCopies;
        public bool DeathMark;
        public double DpsMult = 1, EffectiveMult = 1;
        /// <summary>
        /// Only the list reference is readonly, so effects can still add to Procs.
        /// </summary>
        public readonly List<ProcEffect> Procs = new List<ProcEffect>();
    }

    /// <summary>
    /// What Compute gives for one inventory: damage per second, effective health, speed and the
    /// objective's weighted score.
    /// </summary>
    internal sealed class CombatResult
    {
        public double Dps, Effective, AttackSpeed, Crit, Health, Block, Speed, Score;
    }

    /// <summary>
    /// One chance-based extra hit. With Total it scales with the full per-hit damage, otherwise
    /// with base damage and crit.
    /// </summary>
    internal sealed class ProcEffect
    {
        public double Chance, Damage, Targets;
        public bool Total;
    }

    internal sealed class ItemEffect
    {
        public string Token, Note;
        public double[] Defaults;
        /// <summary>
        /// Receives the state to change, the stack count and the stacked values.
        /// </summary>
        public Action<CombatState, int, double[]> Apply;
    }

    internal struct ItemGain
    {
        public string Token;
        public double Score, Dps, Effective, Speed;

        /// <summary>
        /// A figure is listed only when its magnitude is at least 0.5, and the fixed phrase is
        /// returned when none qualify. For example, Dps 12.4, Effective 0.3 and Speed -3 give "+12%
        /// dano, -3% velocidade".
        /// </summary>
        public string Describe()
        {
            var parts = new List<string>();
            if (Math.Abs(Dps) >= 0.5) parts.Add(Signed(Dps) + " dano");
            if (Math.Abs(Effective) >= 0.5) parts.Add(Signed(Effective) + " sobrevivência");
            if (Math.Abs(Speed) >= 0.5) parts.Add(Signed(Speed) + " velocidade");
            return parts.Count == 0 ? "quase sem efeito agora" : string.Join(", ", parts);
        }

        private static string Signed(double value)
        {
            // Only non-negative values get an explicit "+", because negative numbers already carry
            // their own minus sign when formatted.
            return (value >= 0 ? "+" : "") + Math.Round(value).ToString(CultureInfo.InvariantCulture) + "%";
        }
    }

    internal sealed class PlanStep
    {
        public string Token;
        public int Copies;
        public ItemGain Gain;
    }

    internal sealed class BuildArchetype
    {
        public string Key, Name, Why;
        public Objective Objective;
        public string[] Tokens;
        public bool NeedsVoid;
        public string[] Must, Core;
    }

    internal sealed class GeneratedBuild
    {
        public BuildArchetype Archetype;
        public Dictionary<string, int> Targets;
        public List<string> Order = new List<string>();
        public double Rating, DamagePercent, SurvivalPercent;
        /// <summary>
        /// Name and Why read through Archetype, so reading either one throws if Archetype is null.
        /// </summary>
        public string Name { get { return Archetype.Name; } }
        public string Why { get { return Archetype.Why; } }
    }
}
