/*
 * Scores item inventories by feeding each owned item's effect into one combat state, then turning
 * that state into damage per second, effective health, movement speed and a weighted log score.
 * Stack numbers for each item come from parsed descriptions when these give enough values, and
 * otherwise from built-in defaults. They are fixed when the engine is built and shared by every
 * copy that WithObjective makes. Gain compares the score before and after adding copies, and the
 * ranking, planning, swap and synergy helpers all build on it. GenerateBuilds plans one target
 * inventory per archetype, rates each one on a single scale and drops near-duplicates. The static
 * tables are initialized in textual order, so the item family arrays must stay above Archetypes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace RoR2BuildAssistant
{
    // The assistant scores an inventory by simulating the fight it describes instead of adding
    // up per-item scores. Items that change the hit rate, the critical chance, the sustain or
    // the speed interact, so per-item scores cannot capture them. Every
    // pick is measured as the change in the score the simulation gives the whole inventory,
    // which lets synergies, conversions and obstacles show on their own.
    internal sealed partial class BuildEngine
    {
        /// <summary>
        /// Fight shape read only by Compute: hit rate, the share of each situation, and target and
        /// kill counts.
        /// </summary>
        private readonly CombatProfile profile;
        /// <summary>
        /// Base values that Compute starts from before items add to them: crit, damage, health,
        /// armor, regen and speed.
        /// </summary>
        private readonly BaseStats stats;
        /// <summary>
        /// Weights of the three log terms in Score. It is the only field that WithObjective
        /// replaces.
        /// </summary>
        private readonly Objective objective;
        /// <summary>
        /// Flat arrays of base and per-stack pairs, keyed without regard to case. The constructor
        /// fills them for every modeled effect, so the lookup in Evaluate cannot miss for a token
        /// that passed Effects.TryGetValue.
        /// </summary>
        private readonly Dictionary<string, double[]> numbers;
        /// <summary>
        /// Score that Gain uses for tokens with no modeled effect. When it is null, such tokens
        /// keep their simulated change, which can only come from an item they corrupt through
        /// WithItem.
        /// </summary>
        private readonly Func<string, double> fallback;

        /// <summary>
        /// Both descriptions and fallback are optional. Without descriptions, every effect runs on
        /// its defaults.
        /// </summary>
        public BuildEngine(CombatProfile profile, BaseStats stats, Objective objective,
            IDictionary<string, string> descriptions = null, Func<string, double> fallback = null)
        {
            this.profile = profile;
            this.stats = stats;
            this.objective = objective;
            this.fallback = fallback;
            // Keys ignore case like Effects, so a token spelled in any case finds its numbers.
            numbers = new Dictionary<string, double[]>(StringComparer.OrdinalIgnoreCase);
            // Every modeled effect gets an entry, so the keys of numbers are exactly the keys of
            // Effects.
            foreach (var effect in Effects.Values)
            {
                string text = null;
                // A description is used only when the map has one for this token and it parses to
                // at least one pair. ParseStackNumbers caches by text, so a later engine with the
                // same texts reuses the parse.
                var read = descriptions != null && descriptions.TryGetValue(effect.Token, out text) ? ParseStackNumbers(text) : null;
                // Parsed numbers replace the defaults only when there are at least as many of
                // them, so an effect never indexes past its array. Example: SYRINGE defaults to
                // (15, 15). A text that parses to (10, 5) is used, and one that parses to nothing
                // keeps (15, 15). Effects with empty defaults accept any parsed array, but their
                // lambdas read only the copy count.
                numbers[effect.Token] = read != null && read.Length >= effect.Defaults.Length ? read : effect.Defaults;
            }
        }

        // The same numbers under another aim.
        public BuildEngine WithObjective(Objective other) { return new BuildEngine(this, other); }
        /// <summary>
        /// Shares the numbers dictionary and fallback by reference, so no description is parsed
        /// again and only the objective changes.
        /// </summary>
        private BuildEngine(BuildEngine source, Objective other)
        {
            this.profile = source.profile; this.stats = source.stats; this.objective = other;
            this.numbers = source.numbers; this.fallback = source.fallback;
        }

        /// <summary>
        /// True only for tokens with a built-in effect, with case ignored.
        /// </summary>
        public static bool IsModeled(string token) { return Effects.ContainsKey(token); }
        /// <summary>
        /// Returns null for any token without a built-in effect.
        /// </summary>
        public static string NoteFor(string token) { ItemEffect effect; return Effects.TryGetValue(token, out effect) ? effect.Note : null; }

        /// <summary>
        /// Enumerates the single static table, which is assigned once and never rebuilt.
        /// </summary>
        internal static IEnumerable<ItemEffect> AllEffects { get { return Effects.Values; } }

        // Totals every effect in an inventory into one combat state, then turns that state
        // into numbers.
        public CombatResult Evaluate(IDictionary<string, int> inventory)
        {
            // A fresh state on each call, so the in-place changes Compute makes to it, such as
            // crit conversion, never carry over between evaluations.
            var s = new CombatState();
            foreach (var pair in inventory)
            {
                ItemEffect effect;
                // Zero or negative counts and unknown tokens add nothing. This is how the base
                // items that WithItem zeroes after a void conversion drop out.
                if (pair.Value <= 0 || !Effects.TryGetValue(pair.Key, out effect)) continue;
                double[] stacks = numbers[pair.Key];
                // One stacked value per pair. Integer division ignores an odd trailing number.
                var n = new double[stacks.Length / 2];
                // Linear stacking: value = base + perStack × (copies − 1). Example: SYRINGE (15,
                // 15) with 3 copies gives 15 + 15 × 2 = 45, which its effect turns into +0.45
                // attack speed.
                for (int k = 0; k < n.Length; k++) n[k] = stacks[k * 2] + stacks[k * 2 + 1] * (pair.Value - 1);
                // Each effect receives both the raw copy count and the stacked values. Some
                // effects read one, some the other.
                effect.Apply(s, pair.Value, n);
            }
            return Compute(s);
        }

        // Chance grows a little more than proportionally for players with lucky items on.
        private double Roll(double chance, double luck)
        {
            // The chance is clamped to 0..1 first so the power stays defined. Each point of luck
            // adds one roll: chance 0.10 with luck 1 gives 1 − 0.9² = 0.19. With luck 0 the
            // clamped chance comes back unchanged.
            chance = Math.Max(0, Math.Min(1, chance));
            return 1.0 - Math.Pow(1.0 - chance, 1.0 + luck);
        }

        /// <summary>
        /// Steps run in dependency order. Crit feeds attack speed, attack speed feeds hits, and
        /// hits feed procs and healing per hit. Total damage must be final before life steal and
        /// heal-to-damage read it.
        /// </summary>
        private CombatResult Compute(CombatState s)
        {
            var p = profile;
            // Base crit and item crit are added and capped at 1, then luck rerolls the result.
            double crit = Math.Min(1.0, stats.Crit + s.Crit);
            crit = Roll(crit, s.Luck);
            // With crit conversion on, the raw crit sum (without the cap) is added to the
            // multiplier, and the chance is fixed at 0.85. Example: 0.3 crit with CritMult 2 gives
            // CritMult 2.3. This changes the state in place.
            if (p.CritBecomesDamage)
            {
                s.CritMult += stats.Crit + s.Crit;
                crit = 0.85;
            }
            // Expected crit factor per hit, scaled by the profile's CritValue. Crit 0.5, CritMult
            // 2 and CritValue 1 give 1.5.
            double critValue = 1.0 + crit * (s.CritMult - 1.0) * p.CritValue;

            // The crit-driven attack speed bonus fills in proportion to crits per second divided
            // by 1.5. Example: crit 0.5 at 3 hits per second gives 1.0, which is the full cap.
            double berserk = crit * p.HitsPerSecond / 1.5;
            // Min(1, berserk) means the crit-driven bonus can never exceed the cap summed from
            // ATTACKSPEEDONCRIT.
            double attackSpeed = s.AttackSpeed + s.CritAttackSpeedCap * Math.Min(1.0, berserk);

            // Blend of three shares. The attack speed share scales with 1 + attack speed, the
            // cooldown share with the inverse cooldown multiplier, and any share left over stays
            // at 1. Example: shares 0.5 and 0.3, attack speed 0.45, CooldownMult 0.75 give 0.725 +
            // 0.4 + 0.2 = 1.325.
            double rate = p.AttackSpeedShare * (1.0 + attackSpeed)
                + p.CooldownShare / s.CooldownMult
                + Math.Max(0.0, 1.0 - p.AttackSpeedShare - p.CooldownShare);
            // Each extra secondary charge adds 0.35 of the secondary share to the rate.
            rate += p.SecondaryShare * 0.35 * s.SecondaryCharges;
            double hits = p.HitsPerSecond * rate;

            // Values built on baseDamage carry no situational bonus and no crit. perHit adds both.
            double baseDamage = stats.Damage * s.DamageMult;
            // Situational bonuses apply only within their share of the fight. A 0.75 first-hit
            // bonus with FirstHitShare 0.2 multiplies by 1.15.
            double perHit = baseDamage * p.HitPercent
                * (1.0 + p.NearShare * s.Near)
                * (1.0 + p.FirstHitShare * s.First)
                * (1.0 + p.BossShare * s.Boss)
                * critValue
                * (1.0 + p.SpeedDamageShare * (s.Speed + p.SprintShare * s.SprintSpeed));
            // Direct damage counts at least one target, and 0.6 per target beyond that point: 5
            // targets count as 3, and 1 target counts as 1.
            double total = hits * perHit * Math.Max(1.0, p.Targets * 0.6);

            foreach (var proc in s.Procs)
            {
                // Each proc chance gets the same luck rerolls as crit.
                double chance = Roll(proc.Chance, s.Luck);
                // Procs flagged Total scale with the full per-hit damage, situational bonuses
                // included. The others scale only with base damage times the crit factor.
                double against = proc.Total ? perHit : baseDamage * critValue;
                // A proc hits at least 1 target and at most the lesser of its own reach and the
                // profile's target count.
                double targets = Math.Max(1.0, Math.Min(proc.Targets, p.Targets));
                // Example: 3 hits per second, coefficient 1, chance 0.1, damage 3, against 10 and
                // one target add 9 damage per second.
                total += hits * p.ProcCoefficient * chance * proc.Damage * against * targets;
            }
            // Kill-triggered damage scales with kills per second, base damage and every target,
            // not with hit rate.
            total += p.KillsPerSecond * s.KillDamage * baseDamage * p.Targets;
            // Bands only trigger on big hits.
            total += p.BigHitShare > 0 ? s.BandDamage * perHit * p.Targets / 10.0 * Math.Min(1.0, p.BigHitShare * 5.0) : 0;
            // Pulse damage is flat per second and ignores hit rate, crit and situational bonuses.
            total += s.PulseBase * baseDamage;
            // Example: 1 copy and 2 targets give base × 2 × min(3, 4) = 6 × base.
            if (s.TeslaCopies > 0) total += baseDamage * 2.0 * Math.Min(1 + 2 * s.TeslaCopies, p.Targets * 2.0);
            // Executes count only for the share of the fight that is not against bosses.
            total *= 1.0 + (1.0 - p.BossShare) * Math.Min(0.9, s.InstantKillChance * hits);
            // Example: 2 execute copies give 1 − 1/1.26 ≈ 0.206. With BossShare 0.2 the total is
            // multiplied by 1 + 0.8 × 0.35 × 0.206 ≈ 1.058.
            total *= 1.0 + (1.0 - p.BossShare) * 0.35 * s.EliteExecute;
            // Death mark adds up to 50%, scaled by how often targets carry debuffs: the profile's
            // share plus item debuffs, capped at 1.
            if (s.DeathMark) total *= 1.0 + 0.5 * Math.Min(1.0, p.DebuffShare + s.Debuffs);
            // Flat damage multipliers apply last to everything counted so far. Heal-to-damage,
            // added later, does not get them.
            total *= s.DpsMult;

            // Flat bonuses are added before the multiplier, so halving health also halves the flat
            // health from items.
            double health = (stats.Health + s.FlatHealth) * s.HealthMult;
            double armor = stats.Armor + s.Armor + p.SprintShare * s.SprintArmor;
            // Positive armor raises effective health linearly: 100 armor gives 2. Negative armor
            // divides instead: −50 gives 1/1.5 ≈ 0.67, which stays above zero.
            double reduction = armor >= 0 ? 1.0 + armor / 100.0 : 1.0 / (1.0 - armor / 100.0);
            // Block stacks are hyperbolic: 0.15 stacks block 1 − 1/1.15 ≈ 13%, and the value never
            // reaches 100%.
            double block = 1.0 - 1.0 / (1.0 + s.BlockStacks);
            // Dividing by the unblocked share is the same as multiplying by 1 + BlockStacks. A
            // reduction of 2 with 0.15 stacks gives 2.3.
            double mitigation = reduction / (1.0 - block);

            // Healing per second adds flat regen, per-hit and per-crit healing scaled by the proc
            // coefficient, kill heals, healing while standing still, a tenth of the medkit
            // percent, and life steal on total damage. Total must already be final at this point.
            double regen = stats.Regen + s.RegenFlat
                + (s.LifePerHit * hits * p.ProcCoefficient + s.LifePerCrit * crit * hits * p.ProcCoefficient)
                + p.KillsPerSecond * (s.HealOnKillFlat + s.HealOnKillPercent * health)
                + p.StillShare * s.StillHealPercent * health
                + s.MedkitPercent * health / 10.0
                + s.LifeSteal * total;
            // One multiplier scales every healing source at once, including life steal.
            regen *= s.HealingMult;
            // Healing that becomes damage.
            total += s.HealDamage * regen;
            // Sprint-only speed counts for the sprint share of the fight. The same sum drives both
            // the speed shield and movement.
            double speed = s.Speed + p.SprintShare * s.SprintSpeed;
            // Speed adds up to 75% effective health, reached at +150% speed. Negative speed gives
            // no penalty here.
            double speedShield = 1.0 + 0.5 * Math.Min(Math.Max(0, speed), 1.5);
            // Barrier per kill is counted as 8 seconds' worth of kills, and healing as 4 seconds
            // plus any overheal barrier. Mitigation, effective multipliers and speed then scale
            // the whole sum.
            double effective = (health * (1.0 + s.ShieldPercent)
                + p.KillsPerSecond * 8.0 * s.BarrierOnKill
                + regen * (4.0 + s.BarrierFromHealing))
                * mitigation * s.EffectiveMult * speedShield;
            // Speed counts fully up to +150%, then at a tenth. +200% gives 1 + 1.5 + 0.05 = 2.55
            // times base speed.
            double moving = stats.Speed * (1.0 + Math.Min(speed, 1.5) + Math.Max(0.0, speed - 1.5) * 0.1);

            // Score is a weighted sum of logs, so equal ratios count equally. Doubling DPS adds
            // Damage × ln 2 ≈ 0.69 × Damage whatever the starting DPS. The floors keep the logs
            // finite when a value is zero or negative.
            return new CombatResult
            {
                Dps = total,
                Effective = effective,
                AttackSpeed = 1.0 + attackSpeed,
                Crit = crit,
                Health = health,
                Block = block,
                Speed = moving,
                Score = objective.Damage * Math.Log(Math.Max(total, 0.01))
                    + objective.Survival * Math.Log(Math.Max(effective, 1))
                    + objective.Mobility * Math.Log(Math.Max(moving, 0.1)),
            };
        }

        public static Dictionary<string, int> WithItem(IDictionary<string, int> inventory, string token, int copies)
        {
            // Copies the inventory with case-insensitive keys, so the caller's dictionary is never
            // changed.
            var copy = new Dictionary<string, int>(inventory, StringComparer.OrdinalIgnoreCase);
            int owned;
            copy.TryGetValue(token, out owned);
            // A missing token starts from 0, because TryGetValue leaves owned at its default.
            copy[token] = owned + copies;
            // A void item turns every copy of the item it corrupts into itself, those held before
            // it and those added after it.
            string baseItem;
            // Example: {BEAR: 3} plus one BEARVOID gives {BEAR: 0, BEARVOID: 4}, and {BEARVOID: 1}
            // plus one BEAR gives {BEAR: 0, BEARVOID: 2}. The base entry stays at 0 instead of
            // being removed, and Evaluate skips it.
            if (Corrupts.TryGetValue(token, out baseItem) && copy.TryGetValue(baseItem, out owned) && owned > 0)
            {
                copy[token] += owned;
                copy[baseItem] = 0;
            }
            string voidItem = HeldVoidItem(copy, token);
            if (voidItem != null)
            {
                copy[voidItem] += copy[token];
                copy[token] = 0;
            }
            return copy;
        }

        // The void item held in the inventory that corrupts this token, or null.
        private static string HeldVoidItem(IDictionary<string, int> inventory, string token)
        {
            int held;
            foreach (var pair in Corrupts)
                if (string.Equals(pair.Value, token, StringComparison.OrdinalIgnoreCase) && inventory.TryGetValue(pair.Key, out held) && held > 0) return pair.Key;
            return null;
        }

        public ItemGain Gain(IDictionary<string, int> inventory, string token, int copies = 1)
        {
            // Both evaluations use this engine's objective, so the same item gains a different
            // amount on an engine made by WithObjective.
            var before = Evaluate(inventory);
            var after = Evaluate(WithItem(inventory, token, copies));
            // The score change is multiplied by 100. The other fields are percent changes of the
            // raw outputs.
            var gain = new ItemGain
            {
                Token = token,
                Score = (after.Score - before.Score) * 100.0,
                Dps = Percent(before.Dps, after.Dps),
                Effective = Percent(before.Effective, after.Effective),
                Speed = Percent(before.Speed, after.Speed),
            };
            // Items the build cannot be estimated from still need a score of their own, so
            // ranking, allocation and swaps can consider them.
            if (!Effects.ContainsKey(token) && fallback != null) gain.Score = fallback(token);
            return gain;
        }

        private static double Percent(double before, double after)
        {
            // A baseline of zero or less returns 0 instead of dividing by it. Example: 100 to 150
            // gives 50.
            return before <= 0 ? 0 : (after / before - 1.0) * 100.0;
        }

        public List<ItemGain> Rank(IDictionary<string, int> inventory, IEnumerable<string> pool)
        {
            // Every pool token is simulated against the same inventory and sorted by score,
            // highest first. A token listed twice in the pool appears twice.
            return pool.Select(token => Gain(inventory, token)).OrderByDescending(gain => gain.Score).ToList();
        }

        public List<PlanStep> Plan(IDictionary<string, int> inventory, IList<string> pool, int picks)
        {
            // Works on a copy, so the caller's inventory stays as given.
            var target = new Dictionary<string, int>(inventory, StringComparer.OrdinalIgnoreCase);
            var steps = new List<PlanStep>();
            // Greedy: each pick is ranked against the inventory that already holds every earlier
            // pick, so falling or rising returns show up in later picks.
            for (int copy = 0; copy < picks; copy++)
            {
                var best = pool.Select(token => Gain(target, token))
                    .OrderByDescending(gain => gain.Score).FirstOrDefault();
                // Stops early when no candidate exists or nothing in the pool scores above 0.05.
                if (best.Token == null || best.Score <= 0.05) break;
                // Back-to-back picks of one token merge into a single step with a copy count and a
                // combined gain. The same token picked again after another item starts a new step.
                if (steps.Count > 0 && steps[steps.Count - 1].Token == best.Token)
                {
                    var step = steps[steps.Count - 1];
                    step.Copies++;
                    step.Gain = Combine(step.Gain, best);
                }
                else
                {
                    steps.Add(new PlanStep { Token = best.Token, Copies = 1, Gain = best });
                }
                // WithItem applies void conversion, so later rankings already see the corrupted
                // item gone.
                target = WithItem(target, best.Token, 1);
            }
            return steps;
        }

        // Adds two consecutive gains: scores add up, percentages compound.
        private static ItemGain Combine(ItemGain first, ItemGain second)
        {
            // The merged gain keeps the first token. Score adds linearly because each score is
            // already a difference of logs.
            return new ItemGain
            {
                Token = first.Token,
                Score = first.Score + second.Score,
                Dps = Stack(first.Dps, second.Dps),
                Effective = Stack(first.Effective, second.Effective),
                Speed = Stack(first.Speed, second.Speed),
            };
        }

        private static double Stack(double first, double second)
        {
            // Example: +10% then +20% gives 1.1 × 1.2 − 1 = +32%, not +30%.
            return ((1.0 + first / 100.0) * (1.0 + second / 100.0) - 1.0) * 100.0;
        }

        // Plans one build per archetype, rates them against an empty inventory, and keeps
        // only builds that differ enough from the ones already kept.
        public List<GeneratedBuild> GenerateBuilds(IDictionary<string, string> availableTiers, IList<BuildArchetype> signature = null)
        {
            // The empty inventory is the baseline for every percentage and rating, evaluated under
            // this engine's own objective.
            var empty = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            var start = Evaluate(empty);
            var builds = new List<GeneratedBuild>();
            // A null signature list becomes empty, and signature archetypes are tried before the
            // built-in ones.
            signature = signature ?? new BuildArchetype[0];
            foreach (var archetype in signature.Concat(Archetypes))
            {
                var order = new List<string>();
                // The void archetype is skipped unless one of its tokens both corrupts another
                // item and appears among the available tiers.
                if (archetype.NeedsVoid && !archetype.Tokens.Any(token => Corrupts.ContainsKey(token) && availableTiers.ContainsKey(token))) continue;
                // Targets are chosen by an engine that shares these numbers but weighs by the
                // archetype's objective, so each archetype plans toward its own aim.
                var targets = WithObjective(archetype.Objective).PlanTargets(archetype.Tokens, availableTiers, order, archetype.Must);
                // A plan with fewer than three distinct tokens is not offered.
                if (targets.Count < 3) continue;
                // Evaluated with this engine's objective, not the archetype's, so every raw rating
                // sits on one scale.
                var result = Evaluate(targets);
                builds.Add(new GeneratedBuild
                {
                    Archetype = archetype,
                    Targets = targets,
                    Order = order,
                    DamagePercent = Percent(start.Dps, result.Dps),
                    SurvivalPercent = Percent(start.Effective, result.Effective),
                    Rating = result.Score - start.Score,
                });
            }
            // The defaults for an empty list keep the rescaling loop below harmless.
            double best = builds.Count == 0 ? 1.0 : builds.Max(build => build.Rating);
            double worst = builds.Count == 0 ? 0.0 : builds.Min(build => build.Rating);
            // Ratings are rescaled to 50..100 between worst and best. With raw 1, 2 and 3, the
            // middle build becomes 75. If all ratings lie within 0.0001 of each other, every build
            // gets 100.
            foreach (var build in builds)
                build.Rating = best - worst < 0.0001 ? 100.0 : 50.0 + 50.0 * (build.Rating - worst) / (best - worst);
            // Builds whose archetype has a Must list come first, then signature archetypes, then
            // the rest by rating.
            var sorted = builds.OrderByDescending(build => build.Archetype.Must != null)
                .ThenByDescending(build => signature.Contains(build.Archetype))
                .ThenByDescending(build => build.Rating)
                .ToList();
            var distinct = new List<GeneratedBuild>();
            foreach (var build in sorted)
            {
                // A build is dropped when more than 80% of it overlaps a build already kept, so
                // the build that sorts earlier wins over a similar later one.
                if (!distinct.Any(kept => Overlap(kept.Targets, build.Targets) > 0.8)) distinct.Add(build);
            }
            // The overlap filter runs over all builds before the cut to MaxBuilds.
            return distinct.Take(MaxBuilds).ToList();
        }

        internal static BuildArchetype Signature(string key, string name, string why,
            double damage, double survival, double mobility, params string[] tokens)
        {
            // A signature archetype always includes the CoreKit tokens after its own. Archetype
            // removes duplicates.
            return Archetype(key, name, why, damage, survival, mobility, tokens, CoreKit);
        }

        // Share of the smaller inventory that the other one also holds.
        private static double Overlap(IDictionary<string, int> first, IDictionary<string, int> second)
        {
            // For each token, counts the copies both inventories hold.
            int shared = first.Sum(pair =>
            {
                int other;
                return second.TryGetValue(pair.Key, out other) ? Math.Min(pair.Value, other) : 0;
            });
            // Example: {A: 2, B: 1} and {A: 1, C: 3} share 1 copy, the smaller total is 3, and the
            // overlap is 0.33. Two empty inventories count as full overlap.
            int smaller = Math.Min(first.Values.Sum(), second.Values.Sum());
            return smaller == 0 ? 1.0 : (double)shared / smaller;
        }

        // Adds up to the given number of picks of one tier to a target list.
        public void Extend(IDictionary<string, int> targets, IEnumerable<string> pool, IDictionary<string, string> tiers,
            string tier, int picks, int level)
        {
            // current tracks the simulated inventory, with the void conversions from WithItem,
            // while targets gets only plain counts. Both start from the same contents.
            var current = new Dictionary<string, int>(targets, StringComparer.OrdinalIgnoreCase);
            // Only modeled tokens whose tier string matches exactly are eligible. Each appears
            // once, even if the pool lists it twice in different case.
            var candidates = pool.Where(token => Effects.ContainsKey(token) && tiers.ContainsKey(token) && tiers[token] == tier)
                .Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            for (int pick = 0; pick < picks; pick++)
            {
                var best = candidates.Where(token =>
                    {
                        int owned;
                        current.TryGetValue(token, out owned);
                        // The per-token cap is MaxCopies × level: a Tier2 item at level 2 may
                        // reach 12 copies. As in PlanTargets, the item a held void item corrupts
                        // is no candidate, since its copies would turn into the void item.
                        return owned < MaxCopies(token, tier) * level && HeldVoidItem(current, token) == null;
                    })
                    .Select(token => Gain(current, token))
                    .OrderByDescending(gain => gain.Score).FirstOrDefault();
                // Ends the whole tier when no candidate is under its cap or the best gain is 0.02
                // or less.
                if (best.Token == null || best.Score <= 0.02) return;
                current = WithItem(current, best.Token, 1);
                int count;
                targets.TryGetValue(best.Token, out count);
                // targets is changed in place. A missing key counts from 0.
                targets[best.Token] = count + 1;
            }
        }

        // The owned item that adds most to another item's gain.
        public bool BestSynergy(IDictionary<string, int> inventory, IList<string> pool,
            out string owned, out string other, out double extra)
        {
            // Starts at 0, so only positive synergies are reported.
            owned = null;
            other = null;
            extra = 0;
            // Each owned, modeled item is removed entirely, one at a time, to see how much the
            // other items' gains depend on it.
            foreach (var pair in inventory.Where(pair => pair.Value > 0 && Effects.ContainsKey(pair.Key)))
            {
                var without = new Dictionary<string, int>(inventory, StringComparer.OrdinalIgnoreCase);
                without[pair.Key] = 0;
                foreach (var token in pool)
                {
                    if (token == pair.Key || !Effects.ContainsKey(token)) continue;
                    // Synergy is the candidate's gain with the owned item minus its gain without
                    // it: 12 with and 8 without gives 4. Each pair costs four full evaluations.
                    double difference = Gain(inventory, token).Score - Gain(without, token).Score;
                    if (difference > extra)
                    {
                        extra = difference;
                        owned = pair.Key;
                        other = token;
                    }
                }
            }
            // False when no pairing gives a positive difference. The out values then stay null and
            // 0.
            return owned != null;
        }

        // The trade of one owned item for one of the same tier that gains the most.
        public bool BestSwap(IDictionary<string, int> inventory, IList<string> sameTierOwned, IList<string> sameTierPool,
            out string sell, out string buy, out double net)
        {
            // net starts at 0, so only swaps that gain strictly are reported.
            sell = null;
            buy = null;
            net = 0;
            foreach (var token in sameTierOwned)
            {
                if (!Effects.ContainsKey(token)) continue;
                var without = new Dictionary<string, int>(inventory, StringComparer.OrdinalIgnoreCase);
                // Only one copy is sold. The indexer requires every listed token to be a key of
                // inventory, and the count never goes below 0.
                without[token] = Math.Max(0, without[token] - 1);
                // The replacement is the best same-tier candidate other than the sold item, ranked
                // against the inventory with that copy removed.
                var best = Rank(without, sameTierPool.Where(candidate => candidate != token)).FirstOrDefault();
                if (best.Token == null) continue;
                // Net gain is what the replacement adds minus what putting the sold copy back
                // would add. Replacement 15 against sold copy 10 gives net 5.
                double difference = best.Score - Gain(without, token).Score;
                if (difference > net)
                {
                    net = difference;
                    sell = token;
                    buy = best.Token;
                }
            }
            // False when no swap gains anything. The out values then stay null and 0.
            return sell != null;
        }

        // Caps on how many items go on one build, per tier.
        private const int CommonQuota = 34;    // how many white items go on one build
        private const int UncommonQuota = 13;   // how many green items go on one build
        private const int LegendaryQuota = 4;
        private const int BossQuota = 3;
        private const int LunarQuota = 2;
        private const int CursedQuota = 2;

        /// <summary>
        /// Upper bound on the builds GenerateBuilds returns after the overlap filter.
        /// </summary>
        private const int MaxBuilds = 10;

        /// <summary>
        /// Explicit per-token limits, with case ignored. They override the tier defaults in both
        /// MaxCopies and AnchorCopies.
        /// </summary>
        private static readonly Dictionary<string, int> ItemCaps = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase)
        {
            { "DEATHMARK", 1 }, { "ARMORREDUCTIONONHIT", 1 }, { "WARDONLEVEL", 1 }, { "SLOWONHIT", 1 },
            { "FEATHER", 3 }, { "INCREASEDAMAGEONMULTIKILL", 5 }, { "DELAYEDDAMAGE", 2 }, { "VENGEFULSPIRIT", 1 },
            { "JUMPDAMAGESTRIKE", 2 }, { "EXECUTELOWHEALTHELITE", 2 }, { "PHASING", 2 }, { "TELEPORTONLOWHEALTH", 2 }, { "THORNS", 2 },
        };

        private static int MaxCopies(string token, string tier)
        {
            int explicitCap;
            // An explicit cap wins whatever the tier: FEATHER stops at 3 everywhere.
            if (ItemCaps.TryGetValue(token, out explicitCap)) return explicitCap;
            // Tier names are compared exactly and with case. Any other tier, void tiers included,
            // falls to 2.
            switch (tier)
            {
                case "Tier1": return 14;
                case "Tier2": return 6;
                default: return 2;
            }
        }

        private static int AnchorCopies(string token, string tier)
        {
            // SEED is checked before the explicit caps, so it always anchors 5 copies.
            if (string.Equals(token, "SEED", StringComparison.OrdinalIgnoreCase)) return 5;
            int explicitCap;
            if (ItemCaps.TryGetValue(token, out explicitCap)) return explicitCap;
            // Anchor counts run below MaxCopies: 5, 3 and 1 against 14, 6 and 2.
            switch (tier)
            {
                case "Tier1": return 5;
                case "Tier2": return 3;
                default: return 1;
            }
        }

        // Void tiers share the quota of the tier they mirror.
        private static string QuotaTier(string tier)
        {
            // Tier names that are not listed pass through unchanged, so Tier1 and VoidTier1 end on
            // the same key.
            switch (tier)
            {
                case "VoidTier1": return "Tier1";
                case "VoidTier2": return "Tier2";
                case "VoidTier3": return "Tier3";
                default: return tier;
            }
        }

        // Each void item and the item it corrupts.
        internal static readonly Dictionary<string, string> Corrupts = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { "CRITGLASSESVOID", "CRITGLASSES" }, { "BEARVOID", "BEAR" }, { "MISSILEVOID", "MISSILE" },
            { "CHAINLIGHTNINGVOID", "CHAINLIGHTNING" }, { "BLEEDONHITVOID", "BLEEDONHIT" }, { "MUSHROOMVOID", "MUSHROOM" },
            { "EXPLODEONDEATHVOID", "EXPLODEONDEATH" }, { "SLOWONHITVOID", "SLOWONHIT" },
            { "EQUIPMENTMAGAZINEVOID", "EQUIPMENTMAGAZINE" }, { "ELEMENTALRINGVOID", "FIRERING" },
            { "CLOVERVOID", "CLOVER" }, { "TREASURECACHEVOID", "TREASURECACHE" }, { "EXTRALIFEVOID", "EXTRALIFE" },
        };

        /// <summary>
        /// Tokens that Signature appends to every signature archetype.
        /// </summary>
        private static readonly string[] CoreKit =
            { "HOOF", "SPRINTBONUS", "ATTACKSPEEDANDMOVESPEED", "FEATHER", "SPRINTOUTOFCOMBAT",
              "PERSONALSHIELD", "BEAR", "REPULSIONARMORPLATE", "TELEPORTONLOWHEALTH", "EXECUTELOWHEALTHELITE", "EXTRALIFE" };

        // Parsed descriptions, cached by their text.
        private static readonly Dictionary<string, double[]> ParsedText = new Dictionary<string, double[]>();

        internal static double[] ParseStackNumbers(string description)
        {
            // Null or empty text gives no numbers and is not cached.
            if (string.IsNullOrEmpty(description)) return null;
            double[] ready;
            // Failed parses are cached as null too, so each text is parsed at most once. The cache
            // is static and shared by all engines.
            if (ParsedText.TryGetValue(description, out ready)) return ready;
            ready = ReadStackNumbers(description);
            ParsedText[description] = ready;
            return ready;
        }

        private static double[] ReadStackNumbers(string description)
        {
            // Markup tags are removed before matching, so a tag cannot sit between a number and
            // its stack bonus.
            string text = Regex.Replace(description, "<[^>]*>", string.Empty);
            var values = new List<double>();
            // Each match is a number, an optional percent sign, up to 30 characters with no digits
            // or parentheses, then a signed number in parentheses. Example: "15% attack speed
            // (+15% per stack)" yields 15 and 15.
            foreach (Match m in Regex.Matches(text, @"(\d[\d.,]*)\s*%?[^\d()]{0,30}\(\s*([+-])\s*(\d[\d.,]*)"))
            {
                double baseValue = ParseNumber(m.Groups[1].Value);
                double stack = ParseNumber(m.Groups[3].Value);
                values.Add(baseValue);
                // A minus sign makes the per-stack value negative, so a stack can lower a value.
                values.Add(m.Groups[2].Value == "-" ? -stack : stack);
            }
            // Pairs stay in text order, which must match the order in which each effect reads v.
            return values.Count == 0 ? null : values.ToArray();
        }

        private static double ParseNumber(string text)
        {
            // Trailing separators from sentence punctuation are dropped: "12." becomes "12".
            text = text.TrimEnd('.', ',');
            // A dot followed by exactly three digits is treated as a thousands separator and
            // removed, then commas become decimal points. "1.000" gives 1000, "2,5" gives 2.5, and
            // "1.5" stays 1.5.
            text = Regex.Replace(text, @"\.(?=\d{3}(\D|$))", string.Empty).Replace(',', '.');
            double value;
            // Text that still cannot be parsed counts as 0 instead of throwing.
            return double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value) ? value : 0;
        }

        // Defaults hold base and per-stack values in pairs.
        private static ItemEffect E(string token, string note, double[] defaults, Action<CombatState, int, double[]> apply)
        {
            // Apply receives the state, the copy count and the stacked values, in that order.
            return new ItemEffect { Token = token, Note = note, Defaults = defaults, Apply = apply };
        }

        /// <summary>
        /// Returns the arguments unchanged. P() is an empty array, so the effect reads no stacked
        /// values.
        /// </summary>
        private static double[] P(params double[] pairs) { return pairs; }

        private static void Proc(CombatState s, double chance, double damage, bool total, double targets = 1)
        {
            // Compute reads these later. Luck rerolls the chance, Total decides whether damage
            // scales per-hit or base damage, and the profile caps targets.
            s.Procs.Add(new ProcEffect { Chance = chance, Damage = damage, Total = total, Targets = targets });
        }

        private static Dictionary<string, ItemEffect> BuildEffects()
        {
            // Indexes into v follow pair order: v[0] is the first stacked pair and v[1] the
            // second. Example: BOUNCENEARBY (20, 20, 10, 5) with 2 copies gives v = {40, 15}, a
            // 40% proc reaching up to 15 targets.
            var all = new[]
            {
                // Attack speed and cadence.
                E("SYRINGE", "cadência de todos os ataques", P(15, 15),
                    (s, n, v) => s.AttackSpeed += v[0] / 100.0),
                E("ATTACKSPEEDANDMOVESPEED", "ataca e anda mais rápido", P(7.5, 7.5, 7, 7),
                    (s, n, v) => { s.AttackSpeed += v[0] / 100.0; s.Speed += v[1] / 100.0; }),
                E("POWERORB", "velocidade de ataque fixa", P(),
                    (s, n, v) => s.AttackSpeed += 0.15 * n),
                E("CRITGLASSES", "crítico dobra o dano e ativa efeitos de crítico", P(10, 10),
                    (s, n, v) => s.Crit += v[0] / 100.0),
                E("ATTACKSPEEDONCRIT", "cada crítico acelera os ataques até o limite", P(36, 24),
                    (s, n, v) => s.CritAttackSpeedCap += v[0] / 100.0),
                E("HEALONCRIT", "crítico vira cura", P(8, 4),
                    (s, n, v) => { s.Crit += 0.05; s.LifePerCrit += v[0]; }),
                E("CRITDAMAGE", "cada crítico causa muito mais dano", P(100, 100),
                    (s, n, v) => s.CritMult += v[0] / 100.0),
                E("BOSSDAMAGEBONUS", "só conta contra chefes", P(20, 20),
                    (s, n, v) => s.Boss += v[0] / 100.0),
                E("CROWBAR", "golpe de abertura em inimigos quase cheios", P(75, 75),
                    (s, n, v) => s.First += v[0] / 100.0),
                E("NEARBYDAMAGEBONUS", "só conta a menos de 13 m", P(20, 20),
                    (s, n, v) => s.Near += v[0] / 100.0),
                E("FRAGILEDAMAGEBONUS", "dano fixo, mas quebra se a vida cair demais", P(20, 20),
                    (s, n, v) => s.DamageMult *= 1.0 + v[0] / 100.0),
                E("LUNARDAGGER", "dobra o dano e divide a vida", P(100, 100, 50, 50),
                    (s, n, v) => { s.DamageMult *= Math.Pow(2.0, n); s.HealthMult *= Math.Pow(0.5, n); }),

                // Proc effects, procs and total.
                E("BLEEDONHIT", "dano contínuo por acerto, forte em chefes", P(10, 10),
                    (s, n, v) => { Proc(s, v[0] / 100.0, 2.4, false); s.Debuffs += 0.2; }),
                E("STICKYBOMB", "chance de bomba a cada acerto", P(5, 5),
                    (s, n, v) => Proc(s, v[0] / 100.0, 1.8, true)),
                E("MISSILE", "cada cópia aumenta o dano do míssil", P(300, 300),
                    (s, n, v) => Proc(s, 0.10, v[0] / 100.0, true)),
                E("MOREMISSILE", "mais mísseis nos efeitos que já lançam mísseis", P(),
                    (s, n, v) => { }),
                E("CHAINLIGHTNING", "cada cópia alcança mais alvos", P(3, 2),
                    (s, n, v) => Proc(s, 0.25, 0.8, true, v[0])),
                E("BOUNCENEARBY", "ganchos em vários inimigos", P(20, 20, 10, 5),
                    (s, n, v) => Proc(s, v[0] / 100.0, 1.0, true, v[1])),
                E("FIREBALLSONHIT", "bolas de magma por acerto", P(300, 300),
                    (s, n, v) => Proc(s, 0.10, 3 * (v[0] / 100.0) * 0.5, true, 2)),
                E("LIGHTNINGSTRIKEONHIT", "relâmpago forte por acerto", P(500, 500),
                    (s, n, v) => Proc(s, 0.10, v[0] / 100.0, true)),
                E("BEHEMOTH", "todo acerto vira uma pequena explosão", P(4, 1.5),
                    (s, n, v) => Proc(s, 1.0, 0.6 * (0.6 + 0.4 * n), true, 3)),
                E("PRIMARYSKILLSHURIKEN", "lança shurikens com a habilidade primária", P(400, 100, 3, 1),
                    (s, n, v) => s.KillDamage += v[0] / 100.0 * v[1] / 10.0 / 0.4),
                E("FIRERING", "golpes acima de 400% ativam a faixa", P(300, 300),
                    (s, n, v) => s.BandDamage += v[0] / 100.0),
                E("ICERING", "golpes acima de 400% ativam a faixa", P(3, 3, 250, 250),
                    (s, n, v) => s.BandDamage += v[1] / 100.0),
                E("IGNITEONKILL", "abates incendeiam o grupo", P(12, 4, 150, 75),
                    (s, n, v) => { s.KillDamage += 1.5 + v[1] / 100.0; s.Debuffs += 0.1; }),
                E("EXPLODEONDEATH", "abates viram explosões", P(12, 2.4, 350, 280),
                    (s, n, v) => s.KillDamage += v[1] / 100.0),
                E("DAGGER", "adagas automáticas ao abater", P(150, 150),
                    (s, n, v) => s.KillDamage += 3 * v[0] / 100.0),

                // Luck and cooldowns.
                E("CLOVER", "toda chance rola de novo a seu favor", P(1, 1),
                    (s, n, v) => s.Luck += v[0]),
                E("ALIENHEAD", "reduz a recarga de todas as habilidades", P(25, 25),
                    (s, n, v) => s.CooldownMult *= Math.Pow(0.75, n)),
                E("BANDOLIER", "abates podem zerar as recargas", P(18, 10),
                    (s, n, v) => s.CooldownMult *= 1.0 / (1.0 + 0.5 * v[0] / 100.0)),
                E("SECONDARYSKILLMAGAZINE", "mais cargas da secundária", P(1, 1),
                    (s, n, v) => s.SecondaryCharges += v[0]),
                E("UTILITYSKILLMAGAZINE", "mais cargas da utilitária e recarga menor", P(),
                    (s, n, v) => { s.Speed += 0.08 * n; s.CooldownMult *= Math.Pow(0.9, n); }),

                // Defence and health.
                E("BEAR", "bloqueia golpes inteiros", P(15, 15),
                    (s, n, v) => s.BlockStacks += v[0] / 100.0),
                E("PERSONALSHIELD", "escudo que recarrega fora de perigo", P(8, 8),
                    (s, n, v) => s.ShieldPercent += v[0] / 100.0),
                E("FLATHEALTH", "vida fixa, vale mais no começo", P(25, 25),
                    (s, n, v) => s.FlatHealth += v[0]),
                E("COOKEDSTEAK", "vida máxima alta", P(50, 50, 5, 5),
                    (s, n, v) => { s.FlatHealth += v[0]; s.HealthMult *= 1.0 + v[1] / 100.0; }),
                E("INFUSION", "vida permanente a cada abate", P(1, 1, 100, 100),
                    (s, n, v) => s.FlatHealth += v[1] * 0.6),
                E("SPRINTARMOR", "armadura enquanto corre", P(30, 30),
                    (s, n, v) => s.SprintArmor += v[0]),
                E("POWERCUBE", "armadura fixa", P(),
                    (s, n, v) => s.Armor += 50 * n),
                E("BARRIERONKILL", "abates dão barreira", P(15, 15),
                    (s, n, v) => s.BarrierOnKill += v[0]),
                E("KNURL", "vida e regeneração altas", P(40, 40, 1.6, 1.6),
                    (s, n, v) => { s.FlatHealth += v[0]; s.RegenFlat += v[1]; }),

                // Sustain.
                E("SEED", "cura a cada acerto", P(1, 1),
                    (s, n, v) => s.LifePerHit += v[0]),
                E("TOOTH", "abates soltam cura", P(2, 2),
                    (s, n, v) => { s.HealOnKillFlat += 8; s.HealOnKillPercent += v[0] / 100.0; }),
                E("MEDKIT", "cura logo depois de apanhar", P(5, 5),
                    (s, n, v) => { s.MedkitPercent += v[0] / 100.0; s.RegenFlat += 5; }),
                E("HEALWHILESAFE", "só regenera fora de combate", P(3, 3),
                    (s, n, v) => s.RegenFlat += v[0] * 0.3),
                E("MUSHROOM", "cura em área quando fica parado", P(4.5, 2.25),
                    (s, n, v) => s.StillHealPercent += v[0] / 100.0),
                E("INCREASEHEALING", "multiplica toda cura", P(100, 100),
                    (s, n, v) => s.HealingMult *= 1.0 + v[0] / 100.0),

                // Movement.
                E("HOOF", "velocidade sempre ativa", P(14, 14),
                    (s, n, v) => s.Speed += v[0] / 100.0),
                E("SPRINTBONUS", "só conta correndo", P(25, 25),
                    (s, n, v) => s.SprintSpeed += v[0] / 100.0),
                E("POWERPYRAMID", "velocidade fixa", P(),
                    (s, n, v) => s.Speed += 0.15 * n),
                E("FEATHER", "saltos extras para escapar e alcançar: as primeiras valem muito", P(),
                    (s, n, v) => s.Speed += 0.15 * Math.Sqrt(n)),
                E("JUMPBOOST", "saltos mais altos e rápidos", P(),
                    (s, n, v) => s.Speed += 0.05 * n),
                E("SPRINTOUTOFCOMBAT", "corre muito, mas só fora de combate", P(),
                    (s, n, v) => s.SprintSpeed += 0.10 * n),
                E("MOVESPEEDONKILL", "abates dão velocidade", P(),
                    (s, n, v) => s.Speed += 0.10 * n),

                E("SPEEDBOOSTPICKUP", "orbes dão +12% de velocidade, acumulando 3 (+3 por cópia) vezes", P(),
                    (s, n, v) => s.Speed += 0.12 * Math.Min(3 * n, 1 + n)),
                E("INCREASEDAMAGEONMULTIKILL", "cada abate dá +3,5% (+1%) de dano, até 10 (+5) vezes", P(),
                    (s, n, v) => s.DpsMult *= 1.0 + 0.5 * (0.035 + 0.01 * (n - 1)) * Math.Min(10 + 5 * (n - 1), 12)),
                E("JUMPDAMAGESTRIKE", "andar carrega até +160% de velocidade; pular solta uma explosão", P(),
                    (s, n, v) => { s.Speed += 0.8; s.PulseBase += 0.8 + 0.56 * (n - 1); }),
                E("ATTACKSPEEDPERNEARBYALLYORENEMY", "+10% (+3,5) de ataque por aliado ou inimigo perto, até 3 (+1)", P(),
                    (s, n, v) => s.AttackSpeed += (0.10 + 0.035 * (n - 1)) * Math.Min(2 + n, 3)),
                E("CRITATLOWERELEVATION", "acertar de cima dá crítico e dano de crítico, até 10 vezes", P(),
                    (s, n, v) => { s.Crit += 0.05 * n; s.CritMult += 0.05 * n; }),
                E("HEALINGPOTION", "com menos de 25% de vida, cura 75% e é gasto", P(),
                    (s, n, v) => s.EffectiveMult *= 1.0 + 0.4 * n / (n + 1)),
                E("SHIELDBOOSTER", "escudo de 4% e +30 de armadura enquanto tiver escudo", P(),
                    (s, n, v) => { s.ShieldPercent += 0.04; s.Armor += 15 * n; }),
                E("BARRIERONCOOLDOWN", "barreira quando uma habilidade recarrega", P(),
                    (s, n, v) => s.EffectiveMult *= 1.0 + 0.04 * n),
                E("ENERGIZEDONEQUIPMENTUSE", "+70% de ataque ao usar equipamento", P(),
                    (s, n, v) => s.AttackSpeed += 0.7 * Math.Min(0.8, 0.30 + 0.10 * n)),
                E("BOOSTALLSTATS", "+4% em todos os atributos por efeito ativo, até 4 (+4)", P(),
                    (s, n, v) => {
                        // Example: 1 copy gives 0.04 × min(4, 4) = 0.16, and 2 copies give 0.04 ×
                        // min(6, 8) = 0.24.
                        double b = 0.04 * Math.Min(2 + 2 * n, 4 * n);
                        // The same fraction raises damage, health, attack speed and speed, and
                        // adds 100 × b armor: 16 armor at one copy.
                        s.DamageMult *= 1.0 + b; s.HealthMult *= 1.0 + b; s.AttackSpeed += b; s.Speed += b; s.Armor += 100 * b;
                    }),
                E("STUNANDPIERCE", "15% de bumerangue elétrico que atravessa e atordoa", P(),
                    (s, n, v) => Proc(s, 0.15, 1.2 + 1.2 * n, false, 2)),
                E("METEORATTACKONHIGHDAMAGE", "chance de meteoro; golpes fortes aumentam chance e dano", P(),
                    (s, n, v) => Proc(s, 0.03 + 0.03 * n, 20, false, 3)),
                E("BARRAGEONBOSS", "mísseis que tiram % da vida do chefe", P(),
                    (s, n, v) => s.PulseBase += 2 * n),
                E("GHOSTBLADES", "roubo de vida de 1% (+1%) e lâminas fantasmas", P(),
                    (s, n, v) => { s.LifeSteal += 0.01 * n; s.PulseBase += n; }),
                E("SANGUINECHALICE", "10% de sangramento, e sangrar inimigos cura você", P(),
                    (s, n, v) => { Proc(s, 0.10, 2.4, false); s.RegenFlat += 3 * n; s.Debuffs += 0.1; }),
                E("VENGEFULSPIRIT", "espírito que absorve 50% de todo dano recebido", P(),
                    (s, n, v) => s.EffectiveMult *= 1.6),
                E("SPRINTDAMAGE", "correr carrega velocidade e crânios que causam dano", P(),
                    (s, n, v) => { s.Speed += 0.2; s.PulseBase += 1.5 * n; }),
                E("EXECUTELOWHEALTHELITE", "mata elites com pouca vida na hora", P(),
                    (s, n, v) => s.EliteExecute += 1.0 - 1.0 / (1.0 + 0.13 * n)),
                E("WARCRYONMULTIKILL", "abates em sequência dão fúria: ataca e anda mais rápido", P(),
                    (s, n, v) => { double b = Math.Min(0.8, 0.25 + 0.10 * n); s.AttackSpeed += 1.0 * b; s.Speed += 0.5 * b; }),
                E("DEATHMARK", "inimigos com vários efeitos negativos recebem +50% de dano", P(),
                    (s, n, v) => s.DeathMark = true),
                E("SLOWONHIT", "deixa inimigos lentos, o que ajuda a fugir e soma para a Marca Fatal", P(),
                    (s, n, v) => { s.Debuffs += 0.2; s.EffectiveMult *= 1.0 + 0.12 * n / (n + 1); }),
                E("STUNCHANCEONHIT", "chance de atordoar quem você acerta", P(),
                    (s, n, v) => { s.Debuffs += 0.05; s.EffectiveMult *= 1.0 + 0.10 * n / (n + 3); }),
                E("REPULSIONARMORPLATE", "reduz o dano de cada golpe, ótimo contra muitos golpes fracos", P(),
                    (s, n, v) => s.EffectiveMult *= 1.0 + 0.30 * n / (n + 3)),
                E("OUTOFCOMBATARMOR", "armadura alta enquanto ninguém acerta você", P(),
                    (s, n, v) => s.Armor += 100 * n * 0.25),
                E("DELAYEDDAMAGE", "o próximo golpe é dividido e só o último pedaço pode matar; recarrega em 15 s", P(),
                    (s, n, v) => s.EffectiveMult *= 1.25 + 0.02 * (n - 1)),
                E("TELEPORTONLOWHEALTH", "teleporta para longe quando a vida cai demais", P(),
                    (s, n, v) => s.EffectiveMult *= 1.30 + 0.08 * (n - 1)),
                E("PHASING", "fica invisível e rápido quando a vida cai", P(),
                    (s, n, v) => s.EffectiveMult *= 1.0 + 0.12 * n / (n + 1)),
                E("EXTRALIFE", "uma vida extra: salva a partida de um erro", P(),
                    (s, n, v) => s.EffectiveMult *= 1.0 + 0.35 * n),
                E("WARDONLEVEL", "estandarte que acelera ataques e movimento perto dele", P(),
                    (s, n, v) => { s.AttackSpeed += 0.09; s.Speed += 0.09; }),
                E("FIREWORK", "fogos ao abrir baús, dano pequeno", P(),
                    (s, n, v) => s.KillDamage += 0.20 * n),
                E("THORNS", "devolve dano a quem bate em você", P(),
                    (s, n, v) => s.PulseBase += 0.4 + 0.4 * n),
                E("ICICLE", "cada abate faz crescer um círculo de gelo ao redor", P(),
                    (s, n, v) => s.KillDamage += 3 * n),
                E("LASERTURBINE", "disco que atravessa tudo depois de abates", P(),
                    (s, n, v) => { s.KillDamage += 2 * n; s.PulseBase += n; }),
                E("SHOCKNEARBY", "raios automáticos nos inimigos ao redor", P(),
                    (s, n, v) => s.TeslaCopies = n),
                E("ARMORREDUCTIONONHIT", "tira muita armadura do alvo: todo dano sobe, principalmente em chefes", P(),
                    (s, n, v) => { s.DpsMult *= 1.45; s.Debuffs += 0.2; }),
                E("PERMANENTDEBUFFONHIT", "cada acerto tira armadura para sempre", P(),
                    (s, n, v) => { s.DpsMult *= 1.0 + Math.Min(0.8, 0.2 * n); s.Debuffs += 0.2; }),
                E("HEADHUNTER", "ganha o poder dos elites que abate", P(),
                    (s, n, v) => { s.DpsMult *= 1.0 + 0.06 * n; s.Debuffs += 0.1; }),
                E("BARRIERONOVERHEAL", "cura que sobra vira barreira", P(),
                    (s, n, v) => s.BarrierFromHealing += 3 * n),
                E("NOVAONHEAL", "toda cura vira dano nos inimigos: forte com muita cura", P(),
                    (s, n, v) => s.HealDamage += 2.5 * n),
                E("STRENGTHENBURN", "fogo mais forte", P(),
                    (s, n, v) => { s.KillDamage += 2 * n; s.Debuffs += 0.2; }),
                E("BLEEDONHITANDEXPLODE", "crítico causa sangramento e o alvo explode ao morrer", P(),
                    (s, n, v) => { s.KillDamage += 4 * n; s.Debuffs += 0.2; }),
                E("BEETLEGLAND", "besouros aliados lutam com você", P(),
                    (s, n, v) => { s.PulseBase += 1.5 * n; s.EffectiveMult *= 1.0 + 0.05 * n; }),
                E("SPRINTWISP", "espíritos atacam enquanto você corre", P(),
                    (s, n, v) => s.PulseBase += 1.5 * n),
                E("SIPHONONLOWHEALTH", "drena os inimigos perto e cura", P(),
                    (s, n, v) => { s.PulseBase += 1 * n; s.RegenFlat += 4 * n; s.Debuffs += 0.1; }),
                E("NOVAONLOWHEALTH", "explosão enorme quando a vida cai", P(),
                    (s, n, v) => { s.PulseBase += 1.2 * n; s.EffectiveMult *= 1.0 + 0.05 * n; }),
                E("PARENTEGG", "cura ao tomar dano", P(),
                    (s, n, v) => s.RegenFlat += 6 * n),
                E("PEARL", "mais vida máxima", P(),
                    (s, n, v) => s.HealthMult *= 1.0 + 0.10 * n),
                E("SHINYPEARL", "melhora todos os atributos", P(),
                    (s, n, v) => { s.HealthMult *= 1.0 + 0.10 * n; s.DamageMult *= 1.0 + 0.10 * n; s.AttackSpeed += 0.10 * n; s.Speed += 0.10 * n; s.Crit += 0.10 * n; s.Armor += 10 * n; }),
                E("CRITGLASSESVOID", "chance de abate instantâneo, mas troca os Óculos", P(0.5, 0.5),
                    (s, n, v) => s.InstantKillChance += v[0] / 100.0),
                E("BEARVOID", "bloqueia um golpe a cada recarga, mas troca os Tempos Difíceis", P(15, -10),
                    (s, n, v) => s.BlockStacks += 0.2 + 0.08 * n),
                E("MISSILEVOID", "míssil em todo acerto enquanto tiver escudo, mas troca o Míssil", P(40, 50),
                    (s, n, v) => { s.ShieldPercent += 0.1; Proc(s, 1.0, v[0] / 100.0, true); }),
                E("CHAINLIGHTNINGVOID", "raios repetidos, mas troca o Ukulele", P(3, 3),
                    (s, n, v) => Proc(s, 0.25, 0.6 * v[0], true)),
                E("BLEEDONHITVOID", "colapso forte, mas troca a Adaga Triangular", P(10, 10),
                    (s, n, v) => Proc(s, v[0] / 100.0, 4.0, false)),
                E("MUSHROOMVOID", "cura correndo, mas troca o Fungo", P(2, 2),
                    (s, n, v) => s.RegenFlat += 0.4 * v[0]),
                E("EXPLODEONDEATHVOID", "detona inimigos cheios, mas troca o Fogo Fátuo", P(12, 2.4, 260, 156),
                    (s, n, v) => Proc(s, 0.15, v[1] / 100.0, false, 3)),
                E("HEXCURSE", "divide sua vida máxima", P(30, 30),
                    (s, n, v) => s.HealthMult /= 1.0 + v[0] / 100.0),
                E("LOWERHEALING", "divide toda a cura", P(40, 40),
                    (s, n, v) => s.HealingMult /= 1.0 + v[0] / 100.0),
                E("SLIPPERYGROUND", "chão escorregadio", P(40, 30),
                    (s, n, v) => s.Speed -= 0.10 * n),
            };
            // ToDictionary throws on a duplicate token, with case ignored, so each token may
            // appear only once in the table.
            return all.ToDictionary(effect => effect.Token, StringComparer.OrdinalIgnoreCase);
        }

        // Item families used to generate the archetype boards.
        private static readonly string[] SpeedItems = { "HOOF", "SPRINTBONUS", "ATTACKSPEEDANDMOVESPEED", "POWERPYRAMID",
            "FEATHER", "SPRINTOUTOFCOMBAT", "JUMPBOOST", "MOVESPEEDONKILL", "UTILITYSKILLMAGAZINE" };
        /// <summary>
        /// Families may share tokens. Archetype removes duplicates when it merges them.
        /// </summary>
        private static readonly string[] HealthItems = { "BEAR", "FLATHEALTH", "COOKEDSTEAK", "INFUSION", "PERSONALSHIELD",
            "SPRINTARMOR", "KNURL", "BARRIERONKILL", "TOOTH", "MEDKIT", "SEED", "MUSHROOM", "HEALWHILESAFE", "INCREASEHEALING" };
        private static readonly string[] CritItems = { "CRITGLASSES", "ATTACKSPEEDONCRIT", "HEALONCRIT", "CRITDAMAGE" };
        private static readonly string[] ProcItems = { "SYRINGE", "MISSILE", "CHAINLIGHTNING", "BLEEDONHIT", "STICKYBOMB",
            "BOUNCENEARBY", "FIREBALLSONHIT", "LIGHTNINGSTRIKEONHIT", "CLOVER", "ATTACKSPEEDANDMOVESPEED", "POWERORB" };
        private static readonly string[] ExplosionItems = { "BEHEMOTH", "IGNITEONKILL", "EXPLODEONDEATH", "STICKYBOMB",
            "DAGGER", "CHAINLIGHTNING", "FIREBALLSONHIT", "ICERING", "FIRERING", "BOUNCENEARBY" };
        private static readonly string[] BossItems = { "CROWBAR", "BOSSDAMAGEBONUS", "FIRERING", "ICERING",
            "LIGHTNINGSTRIKEONHIT", "BLEEDONHIT", "FRAGILEDAMAGEBONUS", "SECONDARYSKILLMAGAZINE", "ALIENHEAD", "CRITDAMAGE" };
        private static readonly string[] AttackSpeedItems = { "SYRINGE", "ATTACKSPEEDANDMOVESPEED", "POWERORB",
            "ATTACKSPEEDONCRIT", "CRITGLASSES", "BEHEMOTH", "BOUNCENEARBY", "FIREBALLSONHIT" };
        private static readonly string[] SustainItems = { "HEALONCRIT", "SEED", "TOOTH", "INFUSION", "MEDKIT",
            "INCREASEHEALING", "COOKEDSTEAK", "CRITGLASSES", "ATTACKSPEEDONCRIT" };
        private static readonly string[] ShieldItems = { "PERSONALSHIELD", "BARRIERONKILL", "BEAR", "SPRINTARMOR",
            "KNURL", "FLATHEALTH", "MISSILEVOID", "MEDKIT" };
        private static readonly string[] LuckItems = { "CLOVER", "BLEEDONHIT", "STICKYBOMB", "MISSILE", "CHAINLIGHTNING",
            "FIREBALLSONHIT", "LIGHTNINGSTRIKEONHIT", "BOUNCENEARBY", "CRITGLASSES", "HEALONCRIT" };
        private static readonly string[] CloseItems = { "NEARBYDAMAGEBONUS", "BEHEMOTH", "KNURL", "COOKEDSTEAK", "SEED", "BEAR", "FLATHEALTH",
            "BARRIERONKILL", "IGNITEONKILL", "SYRINGE" };
        private static readonly string[] GlassItems = { "CRITDAMAGE", "CRITGLASSES", "CROWBAR", "FRAGILEDAMAGEBONUS", "LUNARDAGGER",
            "ATTACKSPEEDONCRIT", "BOSSDAMAGEBONUS", "SPRINTBONUS", "HOOF" };
        private static readonly string[] VoidItems = { "CRITGLASSESVOID", "BEARVOID", "MISSILEVOID", "CHAINLIGHTNINGVOID", "BLEEDONHITVOID", "MUSHROOMVOID", "EXPLODEONDEATHVOID" };
        private static readonly string[] CooldownItems = { "ALIENHEAD", "BANDOLIER", "SECONDARYSKILLMAGAZINE", "UTILITYSKILLMAGAZINE", "FIRERING", "ICERING" };

        /// <summary>
        /// Each entry gives a key, a name, a description, the Damage, Survival and Mobility weights
        /// of its objective, then its token families. Static initializers run in textual order, so
        /// the family arrays must stay above this array or they would still be null here.
        /// </summary>
        internal static readonly BuildArchetype[] Archetypes = new[]
        {
            Archetype("cadencia", "Cadência e efeitos", "Muitos golpes por segundo, e cada um ativa efeitos.",
                1.2, 0.4, 0.1, ProcItems, new[] { "BEAR" }),
            Archetype("critico", "Crítico", "Chegue a 100% de crítico e transforme isso em dano e cura.",
                1.2, 0.5, 0.1, CritItems, new[] { "SYRINGE" }),
            Archetype("speed", "Speed", "Sempre em movimento: difícil de acertar e chega em tudo primeiro.",
                0.5, 0.2, 1.6, SpeedItems, new[] { "SYRINGE", "CRITGLASSES", "MISSILE", "CHAINLIGHTNING" }),
            Archetype("speedvida", "Speed + Vida", "Corre muito e aguenta os erros.",
                0.3, 1.1, 1.0, SpeedItems, HealthItems),
            Archetype("speedcritvida", "Speed + Crítico + Vida", "Equilíbrio entre fugir, matar e sobreviver.",
                0.9, 0.8, 0.7, SpeedItems, CritItems, HealthItems),
            Archetype("explosao", "Explosão", "Dano em área e abates em cadeia para limpar grupos.",
                1.3, 0.4, 0.1, ExplosionItems, new[] { "SYRINGE", "CRITGLASSES" }),
            Archetype("tanque", "Tanque", "Vida, bloqueio e cura para nunca sair da luta.",
                0.3, 1.6, 0.1, HealthItems, new[] { "SYRINGE" }),
            Archetype("chefes", "Caça-chefes", "Dano concentrado em um alvo, para o Teleportador e os chefes.",
                1.4, 0.3, 0.1, BossItems, new[] { "CRITGLASSES", "SYRINGE" }),
            Archetype("recarga", "Recarga", "Habilidades sempre prontas.",
                1.1, 0.5, 0.2, CooldownItems, new[] { "SYRINGE", "CRITGLASSES" }),
            Archetype("metralhadora", "Metralhadora", "Cadência de ataque no máximo: cada clique vale mais e os efeitos disparam sem parar.",
                1.5, 0.3, 0.2, AttackSpeedItems, new[] { "CRITGLASSES", "BLEEDONHIT", "STICKYBOMB" }),
            Archetype("vampiro", "Vampiro", "Cura em cada acerto, crítico e abate: o dano que você causa é a sua vida.",
                0.9, 1.0, 0.2, SustainItems, new[] { "SYRINGE", "CRITGLASSES", "HEALONCRIT", "SEED", "TOOTH" }),
            Archetype("escudo", "Escudo e barreira", "Escudo grande, bloqueio e barreira por abate: o dano some antes de chegar na vida.",
                0.5, 1.4, 0.3, ShieldItems, new[] { "SYRINGE", "MISSILE" }),
            Archetype("sortudo", "Sortudo", "Trevo de Quatro Folhas faz todo efeito rolar duas vezes: muitos efeitos baratos viram dano pesado.",
                1.2, 0.5, 0.2, LuckItems, new[] { "SYRINGE", "BEAR" }),
            Archetype("perto", "Corpo a corpo", "Dano extra de perto, explosões a cada golpe e vida para aguentar a briga.",
                1.3, 0.9, 0.3, CloseItems, new[] { "SYRINGE", "BEAR" }),
            Archetype("vidro", "Canhão de vidro", "Dano máximo e vida mínima: crítico gigante e golpe de abertura. Arriscado e muito forte.",
                1.8, 0.1, 0.6, GlassItems, new[] { "SYRINGE", "HOOF" }),
            VoidArchetype(),
        };

        /// <summary>
        /// Archetype never reads Effects, so this table can be built after Archetypes.
        /// </summary>
        private static readonly Dictionary<string, ItemEffect> Effects = BuildEffects();

        // All tokens an archetype uses between its listed families, without duplicates.
        private static BuildArchetype Archetype(string key, string name, string why,
            double damage, double survival, double mobility, params string[][] families)
        {
            // The three weights become the archetype's objective, which GenerateBuilds passes to
            // WithObjective for planning.
            return new BuildArchetype
            {
                Key = key,
                Name = name,
                Why = why,
                Objective = new Objective { Damage = damage, Survival = survival, Mobility = mobility },
                Tokens = families.SelectMany(family => family).Distinct(StringComparer.OrdinalIgnoreCase).ToArray(),
            };
        }

        // The void archetype is only offered when one of its corrupting items is available.
        private static BuildArchetype VoidArchetype()
        {
            // The void tokens come first, then a few base items that fill the build.
            var archetype = Archetype("vazio", "Vazio", "Versões do Vazio dos itens: efeitos mais fortes, mas trocam os itens comuns. Só com a DLC ativa.",
                1.0, 0.8, 0.2, VoidItems,
                new[] { "SYRINGE", "CRITGLASSES", "BEAR", "MISSILE" });
            // GenerateBuilds reads this flag to skip the archetype when no corrupting token is
            // available.
            archetype.NeedsVoid = true;
            return archetype;
        }
    }
}
