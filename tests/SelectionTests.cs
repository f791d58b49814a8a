/*
 * Covers the selection and scrapper screens: the marks on options, tooltips, the "+" badge that
 * edits a build, and the automatic picker. It also covers BuildCoach's OptionValue and ScrapValue
 * directly. Host tests open a screen with "picker" or "scrapper" followed by tokens, where a
 * trailing "!" makes a token not available, then read show's output. Option finds an option's
 * button number by name. Planned loads the whole catalogue into a coach and waits for a selected
 * build. Hold then resets every card's count before each Update, so each Hold replaces the counts
 * of the one before.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using Example;
using RoR2BuildAssistant;
using Xunit;

namespace RoR2BuildAssistant.Tests
{
    public class SelectionTests
    {
        static Host NewHost(out string config)
        {
            config = Directory.CreateTempSubdirectory().FullName;
            return new Host(config);
        }

        /// <summary>The number show gave to the selection screen's button of that option; its "+" badge is the next one.</summary>
        static int Option(string shown, string name)
        {
            // The name must be followed by " —" or by the end of the line, so a name that only
            // begins another, longer name does not match.
            Match found = Regex.Match(shown, @"\[(\d+)\] button[^:\n]*: " + Regex.Escape(name) + @"(?: —|\r?$)", RegexOptions.Multiline);
            Assert.True(found.Success, name + " not on the screen:\n" + shown);
            return int.Parse(found.Groups[1].Value);
        }

        /// <summary>
        /// Runs each line in turn and joins the outputs, so a message printed by any step can be
        /// searched.
        /// </summary>
        static string Run(Host host, params string[] lines) { return string.Concat(lines.Select(host.Run)); }

        [Fact]
        public void OptionsGetRankMissingAvoidAndMetMarksButNotAvailableOnesNone()
        {
            using var host = NewHost(out _);
            // Thirty Syringes show as "meta ok", and the held Fruit gets the EVITE mark.
            Run(host, "run commando", "give SYRINGE 30", "give FRUIT", "wait 2");
            string shown = Run(host, "picker SYRINGE CLOVER CROWBAR FRUIT BEHEMOTH!", "show");

            // Clover is first, with a count still missing and a green frame. Crowbar ranks second
            // or third. Behemoth, given with "!", gets no mark at all.
            Assert.Matches(@"57 Leaf Clover — mark: <style=cIsHealing>1º  falta \d+</style> — green frame", shown);
            Assert.Contains("Soldier's Syringe — mark: <style=cStack>meta ok</style>\n", shown);
            Assert.Contains("Foreign Fruit — mark: <style=cDeath>EVITE</style>\n", shown);
            Assert.Matches(@"Crowbar — mark: <style=\w+>[23]º</style>\n", shown);
            Assert.Contains("Brilliant Behemoth — not available\n", shown);
        }

        [Fact]
        public void OptionTooltipHasTheGameDescriptionAndTheReason()
        {
            using var host = NewHost(out _);
            Run(host, "run commando", "wait 2");
            string shown = Run(host, "picker SYRINGE CROWBAR", "show");
            // The tooltip joins the item's description with a line giving how many of the build's
            // target are still missing.
            string tip = host.Run("tip " + Option(shown, "Soldier's Syringe"));

            Assert.Contains("Increases attack speed by 15% (+15% per stack).", tip);
            Assert.Matches(@"Da sua build: faltam \d+ de \d+\.", tip);
        }

        [Fact]
        public void PlusBadgeAddsAndRemovesTheItemFromTheBuild()
        {
            using var host = NewHost(out string config);
            Run(host, "run commando", "wait 2");
            string shown = Run(host, "picker TOOTH CROWBAR", "show");
            Assert.DoesNotContain("Crowbar — mark: <style=cIsHealing>", shown);

            // The "+" badge is the element right after the option's button. Clicking it adds
            // Crowbar to the build with a target of 1 and saves "|CROWBAR=1" to the build
            // adjustments file.
            shown = Run(host, "click " + (Option(shown, "Crowbar") + 1), "show");
            Assert.Matches(@"Crowbar — mark: <style=cIsHealing>1º  falta 1</style> — green frame", shown);
            Assert.Contains("|CROWBAR=1", File.ReadAllText(Path.Combine(config, "RoR2BuildAssistant", "ajustes_das_builds.txt")));

            // Right-clicking the badge takes Crowbar out again, saved as 0. Only the text from the
            // selection screen header onward is searched.
            shown = Run(host, "rclick " + (Option(shown, "Crowbar") + 1), "show");
            Assert.DoesNotContain("falta", shown.Substring(shown.IndexOf("selection screen:")));
            Assert.Contains("|CROWBAR=0", File.ReadAllText(Path.Combine(config, "RoR2BuildAssistant", "ajustes_das_builds.txt")));
        }

        [Fact]
        public void ScrapperMarksSurplusAndWhatTheBuildNeeds()
        {
            using var host = NewHost(out _);
            Run(host, "run commando", "give SYRINGE 30", "give CLOVER", "wait 2");
            // Syringes held beyond their target are marked as scrappable, while the Clover the
            // build needs is flagged to keep.
            string shown = Run(host, "scrapper SYRINGE CLOVER", "show");

            Assert.Contains("scrapper screen:", shown);
            Assert.Contains("Soldier's Syringe — mark: <style=cStack>pode sucatear</style>", shown);
            Assert.Contains("57 Leaf Clover — mark: <style=cDeath>É DA BUILD</style>", shown);
        }

        [Fact]
        public void AutoPickerTakesTheBuildItemAfterAWaitAndMeltsOneSurplus()
        {
            using var host = NewHost(out _);
            string before = Run(host, "run commando", "wait 2", "show");
            // F10 switches the automatic picker on and answers in chat.
            Assert.Contains("[Chat] <style=cIsUtility>Seletor automático LIGADO", host.Run("key F10"));

            // Nothing is picked within 0.5 s. The build's Syringe is picked within the next
            // second, after which the screen closes and the Syringe's missing count drops by one.
            Assert.DoesNotContain("escolheu", Run(host, "picker CROWBAR SYRINGE TOOTH", "wait 0.5"));
            Assert.Contains("Seletor automático escolheu: Soldier's Syringe (da build)", host.Run("wait 1"));
            string after = Run(host, "wait 2", "show");
            Assert.DoesNotContain("selection screen:", after);
            Func<string, int> syringesLeft = text => int.Parse(Regex.Match(text, @"\(Soldier's Syringe\): (\d+)").Groups[1].Value);
            Assert.Equal(syringesLeft(before) - 1, syringesLeft(after));

            // Exactly one item is picked on the scrapper screen, and it is one of the two Crowbars
            // given.
            string melted = Run(host, "give CROWBAR 2", "wait 2", "scrapper SYRINGE CROWBAR CLOVER!", "wait 2");
            Assert.Single(Regex.Matches(melted, "escolheu"));
            Assert.Contains("Seletor automático escolheu: Crowbar (sucata", melted);
        }

        [Fact]
        public void AutoPickerClicksNothingWithoutAChosenBuild()
        {
            using var host = NewHost(out _);
            Run(host, "run commando", "wait 2", "key F10");
            // Selected is null while a plan is still being computed; the host always waits for plans, so this stands for it.
            object coach = typeof(Plugin).GetField("coach", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Plugin.Instance);
            typeof(BuildCoach).GetProperty("Selected").SetValue(coach, null);

            string shown = Run(host, "picker SYRINGE CROWBAR", "wait 2", "show");
            Assert.DoesNotContain("escolheu", shown);
            Assert.Contains("selection screen:", shown);
        }

        // Issue 5: equipment the engine does not model is ranked by its tags and the survivor's weights.
        [Fact]
        public void EquipmentOptionsAreRankedByTagsForTheSurvivor()
        {
            // A fresh host per survivor keeps one run's plan out of the other. Primordial Cube's
            // tooltip must carry the note for values taken from tags.
            foreach (var (survivor, best) in new[] { ("engi", "The Back-up"), ("huntress", "Ocular HUD") })
            {
                using var host = NewHost(out _);
                Run(host, "run " + survivor, "wait 2");
                string shown = Run(host, "picker CRITONUSE BLACKHOLE FRUIT DRONEBACKUP", "show");

                Assert.Contains(best + " — mark: <style=cIsHealing>1º  MELHOR</style>", shown);
                Assert.Contains("Efeito sem cálculo exato; avaliado pelo tipo do item.", host.Run("tip " + Option(shown, "Primordial Cube")));
            }
        }

        // ---- BuildCoach's option and scrap values ----

        static BuildCoach Planned(out List<ItemCard> cards)
        {
            // Waits up to 600 × 50 ms for a selected build and fails if none comes. The cards list
            // is shared with the coach, so later Holds change what it sees.
            var reader = new ItemCatalogReader();
            reader.RefreshIfReady();
            cards = reader.Items;
            var coach = new BuildCoach(Directory.CreateTempSubdirectory().FullName);
            Hold(coach, cards);
            for (int i = 0; i < 600 && coach.Selected == null; i++) { Thread.Sleep(50); coach.Poll(); }
            Assert.NotNull(coach.Selected);
            return coach;
        }

        static void Hold(BuildCoach coach, List<ItemCard> cards, params (string token, int count)[] held)
        {
            // Every card is reset, so a token not named gets 0, and several pairs for one token
            // add up.
            foreach (ItemCard card in cards) card.Count = held.Where(pair => pair.token == card.Token).Sum(pair => pair.count);
            coach.Update("COMMANDO_BODY_NAME", "Commando", new BaseStats(), SurvivorCombat.For("COMMANDO"), 0, 1, cards);
        }

        [Fact]
        public void OptionValueBranches()
        {
            BuildCoach coach = Planned(out List<ItemCard> cards);
            Hold(coach, cards, ("FRUIT", 1));
            Func<string, ItemCard> card = token => cards.Single(each => each.Token == token);

            // A missing build item scores 1000 or more, every other option less.
            Assert.All(cards, each => Assert.Equal(coach.LeftFor(each.Token) > 0, coach.OptionValue(each) >= 1000));
            Assert.Contains(cards, each => coach.LeftFor(each.Token) > 0);
            // Fruit and white scrap come back as the exact values -3 and 2.
            Assert.Equal(-3, coach.OptionValue(card("FRUIT")));
            Assert.Equal(2, coach.OptionValue(card("SCRAPWHITE")));
            // Lunar items are shifted down by 2 and capped at 0.4: Shaped Glass (gain near 30) and an unknown one (gain 0).
            Assert.Equal(0.4, coach.OptionValue(card("LUNARDAGGER")));
            Assert.Equal(-2, coach.OptionValue(new ItemCard { Token = "NOSUCHITEM", Category = "Item", Tier = "Lunar" }));
        }

        [Fact]
        public void ScrapValueKeepsBossAndBuildItemsAndRanksSurplus()
        {
            BuildCoach coach = Planned(out List<ItemCard> cards);
            Dictionary<string, int> targets = coach.Selected.Targets;
            ItemCard card(string token) => cards.Single(each => each.Token == token);
            // The first three Tier1 targets of the selected build serve as surplus, exact and
            // missing, so the build must have at least three.
            var common = targets.Keys.Where(token => card(token).Tier == "Tier1").ToList();
            string surplus = common[0], exact = common[1], missing = common[2];
            // Picks a boss item and a modelled, eligible Tier1 item, neither of which the build
            // targets.
            string boss = cards.First(each => each.Tier == "Boss" && !targets.ContainsKey(each.Token)).Token;
            string outside = cards.First(each => each.Tier == "Tier1" && each.IsEligible && !targets.ContainsKey(each.Token) && BuildEngine.IsModeled(each.Token)).Token;
            // Holds one over the target, exactly the target, one under, two boss copies and one
            // outside item.
            Hold(coach, cards, (surplus, targets[surplus] + 1), (exact, targets[exact]), (missing, targets[missing] - 1), (boss, 2), (outside, 1));

            // Only the surplus scores 50. Items the build still needs or holds exactly, and boss
            // items, score -1 so they are kept.
            Assert.Equal(50, coach.ScrapValue(card(surplus)));
            Assert.Equal(-1, coach.ScrapValue(card(exact)));
            Assert.Equal(-1, coach.ScrapValue(card(missing)));
            Assert.Equal(-1, coach.ScrapValue(card(boss)));
            // Outside the build: 100 minus its gain (the option value of such an item), the gain clamped to 0..99.
            Assert.Equal(100 - Math.Clamp(coach.OptionValue(card(outside)), 0, 99), coach.ScrapValue(card(outside)), 6);
        }
    }
}
