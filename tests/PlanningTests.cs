/*
 * Unit tests for BuildEngine's item-target planner and for BuildCoach's background planning.
 * Engine builds an engine from default combat and stat inputs. Plan calls PlanTargets, which
 * returns a token-to-count map and fills the order list it is given. The tests check per-tier
 * quotas and per-token caps, the anchor count and first place of a must token, that a void item
 * and its base are never planned together, and that a token with no tier entry is left out. The
 * coach test polls until builds appear, giving up after 600 polls of 50 ms.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using RoR2BuildAssistant;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RoR2BuildAssistant.Tests
{
    public class PlanningTests
    {
        /// <summary>
        /// A null objective becomes a default Objective, so only tests that weigh damage, survival
        /// or mobility themselves need to pass one.
        /// </summary>
        static BuildEngine Engine(Objective objective = null)
        {
            return new BuildEngine(new CombatProfile(), new BaseStats(), objective ?? new Objective());
        }

        /// <summary>
        /// PlanTargets takes the tokens before the tier table. A null order becomes a fresh list
        /// the caller never sees, so tests that check the order pass their own list. A null must
        /// means there is no must token.
        /// </summary>
        static Dictionary<string, int> Plan(BuildEngine engine, Dictionary<string, string> tiers, string[] tokens, string[] must, List<string> order = null)
        {
            return engine.PlanTargets(tokens, tiers, order ?? new List<string>(), must);
        }

        [Fact]
        public void CoachPlansSignatureBuildsFirstWithThreeItemsOrMore()
        {
            var catalog = new ItemCatalogReader();
            catalog.RefreshIfReady();
            var coach = new BuildCoach(System.IO.Directory.CreateTempSubdirectory().FullName);
            // Update starts planning in the background. Builds stays empty until Poll collects the
            // result, so the loop below waits for up to 600 × 50 ms = 30 s before the asserts.
            coach.Update("COMMANDO_BODY_NAME", "Commando", new BaseStats(), SurvivorCombat.For("COMMANDO"), 0, 1, catalog.Items);
            for (int i = 0; i < 600 && coach.Builds.Count == 0; i++) { Thread.Sleep(50); coach.Poll(); }

            Assert.NotEmpty(coach.Builds);
            // The first build must be a signature build, whose archetype key starts with cmd_ for
            // Commando. That same first build must also be the one selected.
            Assert.StartsWith("cmd_", coach.Builds[0].Archetype.Key);
            Assert.All(coach.Builds, build => Assert.True(build.Targets.Count >= 3));
            Assert.Same(coach.Builds[0], coach.Selected);
        }

        [Fact]
        public void CapsPerTokenAndQuotasPerTierHold()
        {
            var tiers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                ["SYRINGE"] = "Tier1", ["FEATHER"] = "Tier1", ["CRITGLASSES"] = "Tier1",
                ["BEHEMOTH"] = "Tier3", ["CLOVER"] = "Tier3", ["ICICLE"] = "Tier3", ["ALIENHEAD"] = "Tier3", ["HEADHUNTER"] = "Tier3", ["DAGGER"] = "Tier3",
            };
            // Must is null, so all nine tokens compete freely for their tier's share.
            var targets = Plan(Engine(), tiers, tiers.Keys.ToArray(), null);

            // All Tier3 items together may take at most 4 copies, and each may take at most 2. The
            // Tier1 Syringe must get 1 to 14 copies, and Feather at most 3.
            Assert.True(targets.Where(pair => tiers[pair.Key] == "Tier3").Sum(pair => pair.Value) <= 4);
            Assert.All(targets.Where(pair => tiers[pair.Key] == "Tier3"), pair => Assert.True(pair.Value <= 2));
            Assert.InRange(targets.GetValueOrDefault("SYRINGE"), 1, 14);
            Assert.True(targets.GetValueOrDefault("FEATHER") <= 3);
        }

        [Fact]
        public void MustTokenStartsAtItsAnchorAndComesFirst()
        {
            var tiers = new Dictionary<string, string> { ["BEAR"] = "Tier1", ["SYRINGE"] = "Tier1", ["CROWBAR"] = "Tier1", ["TOOTH"] = "Tier1" };
            var order = new List<string>();
            // Survival and mobility are weighted 0, so the count of 5 checked below is the anchor
            // a must token starts at, not a value BEAR earned by its own merit.
            var damageOnly = new Objective { Damage = 1, Survival = 0, Mobility = 0 };
            var targets = Plan(Engine(damageOnly), tiers, tiers.Keys.ToArray(), new[] { "BEAR" }, order);

            Assert.Equal(5, targets["BEAR"]);
            Assert.Equal("BEAR", order[0]);
            // Order must list each planned token once, with no duplicates.
            Assert.Equal(order.Count, order.Distinct().Count());
        }

        [Fact]
        public void VoidItemAndItsBaseAreNotPlannedTogether()
        {
            var tiers = new Dictionary<string, string> { ["BEAR"] = "Tier1", ["BEARVOID"] = "VoidTier1", ["SYRINGE"] = "Tier1", ["MISSILE"] = "Tier2", ["MISSILEVOID"] = "VoidTier2" };
            var engine = Engine(new Objective { Damage = 1, Survival = 1.4, Mobility = 0.25 });

            // Runs once with no must token, once with the base item as must and once with the void
            // item as must. Each time at most one item of each pair is planned, and order holds
            // exactly the planned tokens.
            foreach (var must in new[] { null, new[] { "BEAR" }, new[] { "BEARVOID" } })
            {
                var order = new List<string>();
                var targets = Plan(engine, tiers, tiers.Keys.ToArray(), must, order);
                Assert.False(targets.ContainsKey("BEAR") && targets.ContainsKey("BEARVOID"));
                Assert.False(targets.ContainsKey("MISSILE") && targets.ContainsKey("MISSILEVOID"));
                Assert.Equal(targets.Keys.OrderBy(key => key), order.OrderBy(key => key));
            }
            // A copy of the base item taken beside its void item turns into the void item.
            var held = new Dictionary<string, int> { ["BEARVOID"] = 1 };
            // With BEARVOID already held, a base copy gains the same as one more void copy, to 6
            // decimals.
            Assert.Equal(engine.Gain(held, "BEARVOID").Score, engine.Gain(held, "BEAR").Score, 6);
            engine.Extend(held, tiers.Keys, tiers, "Tier1", 10, 1);
            Assert.DoesNotContain("BEAR", held.Keys);
        }

        [Fact]
        public void ItemNotAvailableNeverEntersAPlan()
        {
            var tiers = new Dictionary<string, string> { ["SYRINGE"] = "Tier1", ["CROWBAR"] = "Tier1", ["BEAR"] = "Tier1" };
            // BEHEMOTH is listed both as a token and as a must, but it has no tier entry, so the
            // plan drops it while still planning the three Tier1 items.
            var targets = Plan(Engine(), tiers, new[] { "SYRINGE", "CROWBAR", "BEAR", "BEHEMOTH" }, new[] { "BEHEMOTH" });

            Assert.DoesNotContain("BEHEMOTH", targets.Keys);
            Assert.NotEmpty(targets);
        }
    }
}
