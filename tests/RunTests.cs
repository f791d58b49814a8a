/*
 * End-to-end tests drive the plugin through Host's text commands (run, give, wait, show, click,
 * key, hold and others) and read the text screen it returns. Element and Badge pull element
 * numbers and badges out of show's output by regex. Exported reads the tab-separated catalogue the
 * plugin writes into the config folder. The later tests exercise CombatTelemetry's saved counters
 * and BuildCoach's match percentage and option values directly. Each test takes its own new temp
 * folder, and the counter test hands one folder to two hosts in turn so the second host reads what
 * the first saved.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using Example;
using RoR2;
using UnityEngine;
using Xunit;

namespace RoR2BuildAssistant.Tests
{
    public class RunTests
    {
        /// <summary>
        /// Each call returns a new empty folder, so saved settings and counters never carry between
        /// tests.
        /// </summary>
        static string Temp() { return Directory.CreateTempSubdirectory().FullName; }

        /// <summary>The number show gave the element whose label starts with the text.</summary>
        static int Element(string screen, string label)
        {
            // Matches a line shaped like "[7] kind: label" and returns the bracketed number. A
            // missing label leaves the group empty and int.Parse throws, which fails the test.
            return int.Parse(Regex.Match(screen, @"\[(\d+)\] [^:\r\n]*: " + Regex.Escape(label)).Groups[1].Value);
        }

        /// <summary>The first badge shown for an item: what is still missing, or the OK text.</summary>
        static string Badge(string screen, string name)
        {
            // Returns the rest of the first "tip (name): " line, trimmed. With no match it returns
            // an empty string.
            return Regex.Match(screen, @"tip \(" + Regex.Escape(name) + @"\): (.+)").Groups[1].Value.Trim();
        }

        static string[][] Exported(string config)
        {
            // Rows are split on tabs. The tests read column 0 as category, 1 as token, 2 as
            // display name, 3 as tier and 5 as expansion.
            return File.ReadLines(Path.Combine(config, "RoR2BuildAssistant", "catalogo_do_jogo.tsv")).Select(line => line.Split('\t')).ToArray();
        }

        [Fact]
        public void BarFollowsTheInventoryWithPhaseLevelAndFlags()
        {
            string config = Temp();
            using var host = new Host(config);
            host.Run("run commando");
            host.Run("wait 2");
            string shown = host.Run("show");
            // Turns on the flag that later shows as HIT KILL. F10 switches on the automatic
            // picker, which shows as AUTO.
            host.Run("click " + Element(shown, "Sobreviver a hit kill"));
            host.Run("key F7");
            host.Run("key F10");
            host.Run("wait 2");
            shown = host.Run("show");
            Assert.Contains("DANO PRIMEIRO", shown);
            // Token and tier of each bar slot, through the exported catalogue.
            string[][] items = Exported(config).Where(row => row[0] == "Item").ToArray();
            // Each bar slot reads "] tip (name): n", where n is how many copies are still missing.
            // The name is looked up in the catalogue to get the token and tier, and only Tier1
            // slots are kept.
            var tier1 = Regex.Matches(shown, @"\] tip \((.+?)\): (\d+)").Select(match => (name: match.Groups[1].Value, left: int.Parse(match.Groups[2].Value)))
                .Select(slot => (slot.name, slot.left, row: items.First(row => row[2] == slot.name))).Where(slot => slot.row[3] == "Tier1").ToList();
            Assert.True(tier1.Count >= 2);

            // Giving two more copies than are missing must show the OK badge, not a negative
            // count. One finished slot alone does not raise the level.
            host.Run("give " + tier1[0].row[1] + " " + (tier1[0].left + 2));
            host.Run("wait 2");
            shown = host.Run("show");
            Assert.Equal("<style=cIsHealing>OK</style>", Badge(shown, tier1[0].name));
            Assert.DoesNotContain("NÍVEL", shown);

            // Giving each remaining Tier1 slot exactly what it lacks raises the bar to level 2.
            foreach (var slot in tier1.Skip(1)) host.Run("give " + slot.row[1] + " " + slot.left);
            host.Run("wait 2");
            shown = host.Run("show");
            Assert.Contains("NÍVEL 2", shown);
            Assert.Contains("HIT KILL", shown);
            Assert.Contains("AUTO", shown);
        }

        [Fact]
        public void RunListOpensAtTheStartSortedByMatchWithCurseLineAndArrowsMoveTheBar()
        {
            string config = Temp();
            using var host = new Host(config);
            host.Run("run commando");
            // Two HEXCURSE copies make the curse line appear. BLEEDONHIT gets the default count of
            // the give command.
            foreach (string item in new[] { "HEXCURSE 2", "CROWBAR 3", "SYRINGE 2", "BLEEDONHIT" }) host.Run("give " + item);
            host.Run("wait 2");
            string shown = host.Run("show");
            Assert.Contains("cursor: free", shown);
            Assert.Contains("Maldições:", shown);
            // Each run-list button ends in a match percentage. The list must show at least three
            // of them, sorted from highest to lowest.
            List<int> matches = Regex.Matches(shown, @"button tip: .*?(\d+)%").Select(match => int.Parse(match.Groups[1].Value)).ToList();
            Assert.True(matches.Count >= 3);
            Assert.Equal(matches.OrderByDescending(match => match), matches);

            // 220 units per second, 700 with shift: 220 - 350.
            host.Run("hold RightArrow 1");
            host.Run("hold LeftArrow 0.5 shift");
            // The bar's offset is written to the config file at once under "Distancia do centro".
            // It is parsed with the invariant culture so the machine's locale does not change the
            // number.
            string line = File.ReadLines(Path.Combine(config, "local.ror2buildassistant.cfg")).First(text => text.StartsWith("Distancia do centro"));
            Assert.InRange(float.Parse(line.Split('=')[1], CultureInfo.InvariantCulture), -131f, -129f);

            // After 20 s the list closes by itself and the game takes the cursor back. F7 reopens
            // the list and frees the cursor again.
            host.Run("wait 20");
            shown = host.Run("show");
            Assert.Contains("cursor: held by the game", shown);
            Assert.DoesNotContain("BUILDS", shown);
            host.Run("key F7");
            shown = host.Run("show");
            Assert.Contains("cursor: free", shown);
            Assert.Contains("BUILDS", shown);
        }

        [Fact]
        public void ListOpensByItselfOnlyOnTheFirstStageAndAManualLockStays()
        {
            using var host = new Host(Temp());
            host.Run("run commando");
            // F7 closes the list that opened by itself when the run started.
            host.Run("key F7");
            // On the next stage the list does not open again by itself.
            host.Run("stage");
            host.Run("wait 1");
            Assert.Contains("cursor: held by the game", host.Run("show"));
            // A list opened by hand stays open through a 21 s wait, longer than the 20 s after
            // which the first stage's list closed.
            host.Run("key F7");
            host.Run("wait 21");
            Assert.Contains("cursor: free", host.Run("show"));
        }

        [Fact]
        public void F8HidesAndShowsBarListsAndMarks()
        {
            using var host = new Host(Temp());
            host.Run("lobby commando");
            host.Run("wait 2");
            // F8 in the lobby turns the overlay off, answering "desligado". That off state carries
            // into the run and hides the bar, the marks and the list.
            Assert.Contains("desligado", host.Run("key F8"));
            Assert.DoesNotContain("BUILDS", host.Run("show"));
            host.Run("run commando");
            host.Run("picker SYRINGE CROWBAR");
            host.Run("wait 2");
            string shown = host.Run("show");
            Assert.DoesNotContain("DANO PRIMEIRO", shown);
            Assert.DoesNotContain("mark:", shown);
            Assert.DoesNotContain("BUILDS", shown);

            // The second F8 answers through chat and brings all three back.
            Assert.Contains("[Chat]", host.Run("key F8"));
            host.Run("wait 1");
            shown = host.Run("show");
            Assert.Contains("DANO PRIMEIRO", shown);
            Assert.Contains("mark:", shown);
            Assert.Contains("BUILDS", shown);
        }

        [Fact]
        public void CombatIsSavedPerLoadoutOnQuitAndReadBack()
        {
            string config = Temp();
            using (var host = new Host(config))
            {
                host.Run("run commando");
                // The counters are written when the host is disposed at the end of this using
                // block. After this session the first saved value is 61, and the last value holds
                // the 0.5 from hurt.
                host.Run("hit 60 near");
                host.Run("hurt 0.5");
            }
            // The file name carries the survivor and a loadout part. Single requires that exactly
            // one such file was written.
            string file = Directory.GetFiles(Path.Combine(config, "RoR2BuildAssistant"), "medicao_COMMANDO_*.txt").Single();
            // Values are space-separated in invariant culture, and exactly 13 are expected.
            double[] values = File.ReadAllText(file).Split(' ').Select(value => double.Parse(value, CultureInfo.InvariantCulture)).ToArray();
            Assert.Equal(13, values.Length);
            Assert.Equal(61, values[0]);
            Assert.InRange(values[12], 0.49, 0.51);

            // A second host on the same folder reads the 61 back and adds one new hit, so the file
            // then starts with 62.
            using (var host = new Host(config))
            {
                host.Run("run commando");
                host.Run("hit 1");
            }
            Assert.StartsWith("62 ", File.ReadAllText(file));
        }

        [Fact]
        public void ArtifactsShowInThePhaseAndADroneKeepsTheSurvivorsPlan()
        {
            using var host = new Host(Temp());
            // Both artifacts are turned on before the run so the phase line shows "FARM  VIDRO".
            host.Run("artifact Swarms on");
            host.Run("artifact Glass on");
            host.Run("run commando");
            host.Run("key F7");
            host.Run("wait 2");
            Assert.Contains("FARM  VIDRO", host.Run("show"));
            // Switching to a drone body must not start a "Builds de" plan, so the bar keeps
            // Commando's name.
            Assert.DoesNotContain("Builds de", host.Run("drone") + host.Run("wait 2"));
            Assert.Contains("<style=cStack>Commando</style>", host.Run("show"));
        }

        [Fact]
        public void FlurryPlansItsOwnVariantAndADisabledExpansionLeavesThePlans()
        {
            string config = Temp();
            using var host = new Host(config);
            host.Run("run huntress");
            host.Run("key F7");
            // Choosing the alternate primary plans a flurry variant, and the number after
            // "HUNTRESS|" is captured from its plan line. That number must drop once the expansion
            // is switched off.
            Match flurry = Regex.Match(host.Run("skill primary FireFlurry HUNTRESS_PRIMARY_ALT_NAME") + host.Run("wait 2"), @"\(HUNTRESS\|(\d+)\|flurry ");
            Assert.True(flurry.Success);
            // The expansion's item names are wrapped in parentheses, as the bar shows them. At
            // least one is on screen before the expansion is turned off, and none after.
            string[] voidNames = Exported(config).Where(row => row[5] == "Survivors of the Void").Select(row => "(" + row[2] + ")").ToArray();
            string shown = host.Run("show");
            Assert.Contains(voidNames, name => shown.Contains(name));

            Match fewer = Regex.Match(host.Run("expansion DLC1 off") + host.Run("wait 2"), @"\(HUNTRESS\|(\d+)\|flurry ");
            Assert.True(int.Parse(fewer.Groups[1].Value) < int.Parse(flurry.Groups[1].Value));
            shown = host.Run("show");
            Assert.All(voidNames, name => Assert.DoesNotContain(name, shown));
        }

        // ---- the rules those jobs rest on ----

        static CombatTelemetry Loaded(string values)
        {
            // Writes a counter file for loadout key k. Track with a null body and that key loads
            // it.
            string folder = Temp();
            File.WriteAllText(Path.Combine(folder, "medicao_k.txt"), values);
            var telemetry = new CombatTelemetry(folder);
            telemetry.Track(null, "k");
            return telemetry;
        }

        [Fact]
        public void ApplyKeepsTheEstimateUntilTrustedThenBlendsByHits()
        {
            var estimate = new CombatProfile { HitsPerSecond = 1, NearShare = 0 };
            // hits damage near boss first big kills combat sprint still samples victims lost
            Assert.Same(estimate, Loaded("59 59 59 0 0 0 0 100 0 0 0 0 0").Apply(estimate));
            Assert.Same(estimate, Loaded("60 60 60 0 0 0 0 4.9 0 0 0 0 0").Apply(estimate));

            // 250 hits in 100 s of combat measure 2.5 hits per second, all near. At 250 hits the
            // blend is half and half: (1 + 2.5) / 2 = 1.75 and (0 + 1) / 2 = 0.5. Apply returns a
            // new profile and leaves the estimate at 1.
            CombatProfile half = Loaded("250 250 250 0 0 0 0 100 0 0 0 0 0").Apply(estimate);
            Assert.Equal(1.75, half.HitsPerSecond, 6);
            Assert.Equal(0.5, half.NearShare, 6);
            Assert.Equal(1, estimate.HitsPerSecond);
            // At 1000 hits the measurement counts alone: 1000 / 100 = 10.
            Assert.Equal(10, Loaded("1000 1000 0 0 0 0 0 100 0 0 0 0 0").Apply(estimate).HitsPerSecond, 6);
        }

        [Fact]
        public void MedicaoWithTheWrongNumberOfValuesLoadsAsZero()
        {
            string folder = Temp();
            // Thirteen values load. The second file has twelve, and twelve do not.
            File.WriteAllText(Path.Combine(folder, "medicao_a.txt"), "1000 1000 0 0 0 0 0 100 0 0 0 0 0");
            File.WriteAllText(Path.Combine(folder, "medicao_b.txt"), "1000 1000 0 0 0 0 0 100 0 0 0 0");
            var telemetry = new CombatTelemetry(folder);
            telemetry.Track(null, "a");
            Assert.True(telemetry.Trusted);
            // The counters of the previous loadout do not carry over into a file that does not load.
            telemetry.Track(null, "b");
            Assert.False(telemetry.Trusted);
            Assert.Equal(0, telemetry.HitsPerSecond);
        }

        [Fact]
        public void HitsWithOtherDamageColoursAreIgnored()
        {
            var telemetry = new CombatTelemetry(Temp());
            // A CharacterBody on a fresh GameObject acts as the tracked player body, and the
            // notifications below name it as attacker.
            var body = new GameObject("Body").AddComponent<CharacterBody>();
            var victim = new GameObject("Enemy");
            telemetry.Track(body, "k");
            void Hits(DamageColorIndex color)
            {
                // Each call sends 30 damage notifications from the tracked body. 60 Bleed and Item
                // hits leave the telemetry untrusted, while 60 Default and WeakPoint hits make it
                // trusted.
                for (int i = 0; i < 30; i++)
                    GlobalEventManager.ClientDamageNotified(new DamageDealtMessage { attacker = body.gameObject, victim = victim, damage = 1f, damageColorIndex = color });
            }
            Hits(DamageColorIndex.Bleed);
            Hits(DamageColorIndex.Item);
            Assert.False(telemetry.Trusted);
            Hits(DamageColorIndex.Default);
            Hits(DamageColorIndex.WeakPoint);
            Assert.True(telemetry.Trusted);
            UnityEngine.Object.Destroy(body.gameObject);
            UnityEngine.Object.Destroy(victim);
        }

        static ItemCard Card(string token, string tier, int count)
        {
            // The name equals the token, and each card is eligible and holds the given count.
            return new ItemCard { Token = token, Name = token, Category = "Item", Tier = tier, IsEligible = true, Count = count };
        }

        [Fact]
        public void MatchPercentCountsOnlyModelledNonHexItemsCappedAtTheirTarget()
        {
            var coach = new BuildCoach(Temp());
            var build = new GeneratedBuild { Targets = new Dictionary<string, int> { ["SYRINGE"] = 3, ["HEXCURSE"] = 5, ["SQUIDTURRET"] = 2 } };
            // Counted: 5 Syringes (3 useful) and 1 Crowbar; the curse and the unmodelled Squid Polyp are not.
            coach.Update("COMMANDO_BODY_NAME", "Commando", new BaseStats(), new CombatProfile(), 0, 1,
                new[] { Card("SYRINGE", "Tier1", 5), Card("CROWBAR", "Tier1", 1), Card("HEXCURSE", "Hex", 4), Card("SQUIDTURRET", "Tier2", 2) });
            // Counted items held: 5 Syringes plus 1 Crowbar = 6. Useful: 3 Syringes, capped at the
            // target. So 3 / 6 = 50%.
            Assert.Equal(50, coach.MatchPercent(build));
            coach.Update("COMMANDO_BODY_NAME", "Commando", new BaseStats(), new CombatProfile(), 0, 1, new[] { Card("HEXCURSE", "Hex", 4) });
            // With only the curse held there is nothing to count, and the result is 0.
            Assert.Equal(0, coach.MatchPercent(build));
        }

        [Fact]
        public void SurvivalWeightGrowsWithDangerUpToItsCap()
        {
            var coach = new BuildCoach(Temp());
            ItemCard bear = Card("BEAR", "Tier1", 0);
            double Value(double danger)
            {
                // Danger is Update's fifth argument. Each call revalues BEAR with one Syringe
                // held.
                coach.Update("COMMANDO_BODY_NAME", "Commando", new BaseStats(), new CombatProfile(), danger, 1, new[] { bear, Card("SYRINGE", "Tier1", 1) });
                return coach.OptionValue(bear);
            }
            // The value rises from danger 0 to 0.1 to 1. Danger 5 gives the same value as danger 1
            // to 9 decimals, so the survival weight stops growing by danger 1.
            double calm = Value(0), hurt = Value(0.1), capped = Value(1);
            Assert.True(hurt > calm);
            Assert.True(capped > hurt);
            Assert.Equal(capped, Value(5), 9);
        }

        [Fact]
        public void GlassRunRanksAShortDefenseItemAboveACoreItem()
        {
            var catalog = new ItemCatalogReader();
            catalog.RefreshIfReady();
            var coach = new BuildCoach(Temp());
            // Only three Crowbars are held, so three other items are already owned when the
            // defence choice is weighed.
            foreach (ItemCard card in catalog.Items) card.Count = card.Token == "CROWBAR" ? 3 : 0;
            coach.Update("COMMANDO_BODY_NAME", "Commando", new BaseStats(), SurvivorCombat.For("COMMANDO"), 0, 1, catalog.Items);
            for (int i = 0; i < 600 && coach.Selected == null; i++) { Thread.Sleep(50); coach.Poll(); }
            // The targets are set by hand so BEAR and SYRINGE are both missing items of the
            // selected build.
            coach.Selected.Targets["BEAR"] = 1;
            coach.Selected.Targets["SYRINGE"] = 9;
            ItemCard bear = catalog.Items.First(card => card.Token == "BEAR"), syringe = catalog.Items.First(card => card.Token == "SYRINGE");

            // Rajada weighs survival 0.6 against damage 1.3: with 3 other items one defense item is
            // due only when Glass doubles that need.
            Assert.StartsWith("cmd_rajada", coach.Selected.Archetype.Key);
            Assert.True(coach.OptionValue(syringe) > coach.OptionValue(bear));
            // Setting GlassRun changes the next OptionValue without another Update or Poll.
            coach.GlassRun = true;
            Assert.True(coach.OptionValue(bear) > coach.OptionValue(syringe));
        }
    }
}
