/*
 * Drives the build list through a text-driven Host, or through a BuildCoach directly, and checks
 * both the rendered screen and the files and settings written to a temp folder. The Host tests
 * send command lines through Do and read element numbers, item counts and build names back out of
 * the returned text with regexes. Most tests open a second Host on the same folder so that state
 * written by the first has to be read back after a restart. The last two tests skip the screen and
 * call BuildCoach directly, using Replan to wait until it finishes a plan.
 */
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using Example;
using Xunit;

namespace RoR2BuildAssistant.Tests
{
    public class ListTests
    {
        /// <summary>
        /// Runs each command in order and joins their outputs, so one string holds everything
        /// printed by the whole sequence.
        /// </summary>
        static string Do(Host host, params string[] lines) { return string.Concat(lines.Select(host.Run)); }

        /// <summary>The number of the first element whose line contains text.</summary>
        static string N(string screen, string text)
        {
            // Only lines with "] " count as clickable elements, so plain text that happens to
            // contain the search text is skipped; the first match wins.
            string line = screen.Split('\n').FirstOrDefault(candidate => candidate.Contains(text) && candidate.Contains("] "));
            Assert.True(line != null, "not on screen: " + text);
            // Takes the digits in the first bracket pair, so a line like "[12] button tip: X"
            // yields "12", the id that "click" and "drag" expect.
            return Regex.Match(line, @"\[(\d+)\]").Groups[1].Value;
        }

        /// <summary>
        /// Offsets an element number, for example 7 with offset 2 gives "9"; the editor test relies
        /// on the controls of a row being numbered right after its tip line.
        /// </summary>
        static string Plus(string screen, string text, int offset) { return (int.Parse(N(screen, text)) + offset).ToString(); }

        /// <summary>The items of the list (name, count still wanted), in screen order.</summary>
        static List<KeyValuePair<string, int>> Slots(string screen)
        {
            // Each "click tip (name): count" line becomes one pair; the name is whatever sits
            // between the parentheses, so names containing ')' would not match.
            return Regex.Matches(screen, @"click tip \(([^)]+)\): (\d+)").Select(match => new KeyValuePair<string, int>(match.Groups[1].Value, int.Parse(match.Groups[2].Value))).ToList();
        }

        /// <summary>
        /// FirstOrDefault on a KeyValuePair yields a default pair, so an item that is not on screen
        /// reads as 0 rather than throwing.
        /// </summary>
        static int Slot(string screen, string name) { return Slots(screen).FirstOrDefault(slot => slot.Key == name).Value; }

        static List<string> Builds(string screen)
        {
            // The chosen build is wrapped in cIsHealing style and the others are not, so the
            // optional groups strip that wrapper; the lazy name stops at the two spaces before the
            // cStack tag.
            return Regex.Matches(screen, @"button tip: (?:<style=cIsHealing>)?(.+?)(?:</style>)?  <style=cStack>").Select(match => match.Groups[1].Value).ToList();
        }

        /// <summary>
        /// Returns an empty string when no build carries the cIsHealing style, which makes equality
        /// checks against a build name fail.
        /// </summary>
        static string Chosen(string screen) { return Regex.Match(screen, @"button tip: <style=cIsHealing>(.+?)</style>").Groups[1].Value; }

        static string Cfg(string folder) { return File.ReadAllText(Path.Combine(folder, "local.ror2buildassistant.cfg")); }

        static float Setting(string folder, string key)
        {
            // Reads "key = value" from the multiline config, Trim drops a trailing '\r', and
            // parsing uses the invariant culture so "-30" or "106" parse the same on any locale; a
            // missing key leaves an empty string and float.Parse throws.
            return float.Parse(Regex.Match(Cfg(folder), "^" + Regex.Escape(key) + " = (.+)$", RegexOptions.Multiline).Groups[1].Value.Trim(), CultureInfo.InvariantCulture);
        }

        static void Replan(BuildCoach coach)
        {
            // A fresh catalog reader supplies the item list that Update plans from.
            var catalog = new ItemCatalogReader();
            catalog.RefreshIfReady();
            int before = coach.Revision;
            coach.Update("COMMANDO_BODY_NAME", "Commando", new BaseStats(), SurvivorCombat.For("COMMANDO"), 0, 1, catalog.Items);
            // Planning finishes asynchronously, so this polls until Revision changes, giving up
            // after 600 × 50 ms, about 30 seconds, rather than hanging the test.
            for (int i = 0; i < 600 && coach.Revision == before; i++) { Thread.Sleep(50); coach.Poll(); }
        }

        [Fact]
        public void LobbyListShowsTheShownSurvivorsBuildsAndCollapses()
        {
            using var host = new Host(Directory.CreateTempSubdirectory().FullName);
            string s = Do(host, "lobby commando", "wait 2", "show");
            string focus = SurvivorProfiles.Find("COMMANDO_BODY_NAME").Focus;
            var signature = SurvivorBuilds.For("COMMANDO").Select(build => build.Name).ToList();
            var names = Builds(s);

            Assert.Contains("BUILDS  Commando", s);
            Assert.Contains(focus, s);
            Assert.Contains(names[0], signature);
            // Checks that the survivor's own builds form an unbroken prefix of the list: for [A,
            // B, X] with A and B signature builds both sides are 2, while [A, X, B] gives 2
            // against 1 and fails.
            Assert.Equal(names.Count(signature.Contains), names.TakeWhile(signature.Contains).Count());
            Assert.Matches(@"button tip: .+  <style=cStack>\d+</style>", s);
            // The items heading names the chosen build, so this ties the list's highlighted build
            // to the one the items come from.
            Assert.Contains("ITENS</style>  " + Chosen(s), s);
            Assert.NotEmpty(Slots(s));
            Assert.Contains("STATUS COM A BUILD", s);
            Assert.Contains("Seletor automático: desligado (F10)", s);
            Assert.Contains("Sobreviver a hit kill: desligado", s);

            // Clicking the heading collapses the list to "(abrir)" and hides the focus text and
            // editor button; a second click reopens it.
            s = Do(host, "click " + N(s, "BUILDS  Commando"), "show");
            Assert.Contains("(abrir)", s);
            Assert.DoesNotContain(focus, s);
            Assert.DoesNotContain("EDITAR BUILD", s);
            s = Do(host, "click " + N(s, "BUILDS  Commando"), "show");
            Assert.Contains(focus, s);

            // Switching survivors in the lobby replaces the heading, focus text and builds, so
            // nothing from the previous survivor may remain.
            s = Do(host, "lobby huntress", "wait 2", "show");
            Assert.Contains("BUILDS  Huntress", s);
            Assert.Contains(SurvivorProfiles.Find("HUNTRESS_BODY_NAME").Focus, s);
            Assert.DoesNotContain(focus, s);
            Assert.Contains(SurvivorBuilds.For("HUNTRESS")[0].Name, Builds(s));
        }

        [Fact]
        public void ChosenBuildFollowsF9AndClicksAndSurvivesARestart()
        {
            string folder = Directory.CreateTempSubdirectory().FullName;
            List<string> names;
            using (var host = new Host(folder))
            {
                string s = Do(host, "lobby commando", "wait 2", "show");
                names = Builds(s);
                // With nothing saved the first build is chosen; F9 then moves forward, a click
                // jumps directly to names[3], and shift+F9 steps back to names[2].
                Assert.Equal(names[0], Chosen(s));
                s = Do(host, "key F9", "show");
                Assert.Equal(names[1], Chosen(s));
                s = Do(host, "click " + N(s, "button tip: " + names[3] + "  "), "show");
                Assert.Equal(names[3], Chosen(s));
                s = Do(host, "key F9 shift", "show");
                Assert.Equal(names[2], Chosen(s));
            }
            // Disposing the host must leave the choice written per survivor, and a new host on the
            // same folder reports that last choice.
            Assert.StartsWith("COMMANDO=", File.ReadAllText(Path.Combine(folder, "RoR2BuildAssistant", "builds_escolhidas.txt")));
            using (var host = new Host(folder))
                Assert.Contains("escolhida: " + names[2], Do(host, "lobby commando", "wait 2"));
        }

        [Fact]
        public void EditsFromTheListAndTheEditorAreKeptUntilRestored()
        {
            string folder = Directory.CreateTempSubdirectory().FullName;
            string raised, lowered, tile;
            int raisedCount, loweredCount;
            using (var host = new Host(folder))
            {
                string s = Do(host, "lobby commando", "wait 2", "show");
                // The lowered slot needs a count above 1 so one right-click leaves it on the list;
                // reaching 0 removes an item, as the Adjust test shows.
                var slots = Slots(s);
                (raised, raisedCount) = (slots[0].Key, slots[0].Value);
                (lowered, loweredCount) = slots.First(slot => slot.Key != raised && slot.Value > 1);
                s = Do(host, "click " + N(s, "(" + raised + ")"), "show");
                s = Do(host, "rclick " + N(s, "(" + lowered + ")"), "show");
                Assert.Equal(raisedCount + 1, Slot(s, raised));
                Assert.Equal(loweredCount - 1, Slot(s, lowered));
                Assert.Contains("Restaurar a build original", s);

                // In the editor, the element one past the item's tip raises its count
                // (raisedCount+1 to +2) and the one two past lowers it back to +1.
                s = Do(host, "click " + N(s, "EDITAR BUILD"), "show");
                s = Do(host, "click " + Plus(s, "tip (" + raised + ")", 1), "show");
                Assert.Matches(@"tip \(" + Regex.Escape(raised) + @"\)\s+x" + (raisedCount + 2), s);
                s = Do(host, "click " + Plus(s, "tip (" + raised + ")", 2), "show");
                Assert.Matches(@"tip \(" + Regex.Escape(raised) + @"\)\s+x" + (raisedCount + 1), s);
                s = Do(host, "click " + N(s, "button: Lendários"), "show");
                // Takes the last line that ends in a tile tip on the "Lendários" tab and confirms
                // through the catalog that it is a Tier3 item before adding it at x1.
                tile = Regex.Match(s, @"button tip \(([^)]+)\)\r?$", RegexOptions.Multiline).Groups[1].Value;
                var catalog = new ItemCatalogReader();
                catalog.RefreshIfReady();
                Assert.Equal("Tier3", catalog.Items.First(card => card.Name == tile).Tier);
                s = Do(host, "click " + N(s, "button tip (" + tile + ")"), "show");
                Assert.Matches(@"tip \(" + Regex.Escape(tile) + @"\)\s+x1", s);
            }
            Assert.Contains("COMMANDO|", File.ReadAllText(Path.Combine(folder, "RoR2BuildAssistant", "ajustes_das_builds.txt")));
            // After a restart all three edits are still applied; restoring drops them, removes the
            // added tile and hides the restore button again.
            using (var host = new Host(folder))
            {
                string s = Do(host, "lobby commando", "wait 2", "show");
                Assert.Equal(raisedCount + 1, Slot(s, raised));
                Assert.Equal(loweredCount - 1, Slot(s, lowered));
                Assert.Equal(1, Slot(s, tile));
                s = Do(host, "click " + N(s, "Restaurar a build original"), "wait 2", "show");
                Assert.Equal(raisedCount, Slot(s, raised));
                Assert.Equal(loweredCount, Slot(s, lowered));
                Assert.DoesNotContain("(" + tile + ")", s);
                Assert.DoesNotContain("Restaurar a build original", s);
            }
        }

        [Fact]
        public void OwnBuildCopiesTheChosenOneAndIsDeleted()
        {
            string folder = Directory.CreateTempSubdirectory().FullName;
            string own = Path.Combine(folder, "RoR2BuildAssistant", "builds_proprias.txt");
            List<KeyValuePair<string, int>> original;
            string first;
            using (var host = new Host(folder))
            {
                string s = Do(host, "lobby commando", "wait 2", "show");
                original = Slots(s);
                first = Builds(s)[0];
                s = Do(host, "click " + N(s, "EDITAR BUILD"), "show");
                // Creating an own build opens it in the editor straight away under the name "Minha
                // build".
                s = Do(host, "click " + N(s, "Nova build minha"), "wait 2", "show");
                Assert.Contains("EDITANDO</style>  Minha build", s);
            }
            Assert.StartsWith("COMMANDO=", File.ReadAllText(own));
            using (var host = new Host(folder))
            {
                string s = Do(host, "lobby commando", "wait 2", "show");
                Assert.Equal("Minha build", Chosen(s));
                Assert.Contains("Minha build</style>  <style=cStack>sua", s);
                // The own build starts as a copy of the chosen one, so its items equal the
                // original list once both are sorted by name.
                Assert.Equal(original.OrderBy(slot => slot.Key), Slots(s).OrderBy(slot => slot.Key));
                s = Do(host, "click " + N(s, "EDITAR BUILD"), "show");
                // Deleting it returns the editor to the first build and removes the survivor's
                // line from the own-builds file.
                s = Do(host, "click " + N(s, "Apagar minha build"), "wait 2", "show");
                Assert.DoesNotContain("Minha build", s);
                Assert.Contains("EDITANDO</style>  " + first, s);
            }
            Assert.DoesNotContain("COMMANDO=", File.ReadAllText(own));
        }

        [Fact]
        public void SurviveButtonAddsSafetyItemsToEveryBuildAndIsASetting()
        {
            string folder = Directory.CreateTempSubdirectory().FullName;
            using (var host = new Host(folder))
            {
                string s = Do(host, "lobby commando", "wait 2", "show");
                // Turning the switch on replans, so "wait 2" gives the new lists time to appear.
                s = Do(host, "click " + N(s, "Sobreviver a hit kill: desligado"), "wait 2", "show");
                Assert.Contains("Sobreviver a hit kill: LIGADO", s);
                // F9 sits in the loop's increment, so build 0 is checked before any key and build
                // 1 after one press; the press that ends the loop is never checked.
                for (int build = 0; build < 2; build++, s = Do(host, "key F9", "show"))
                {
                    Assert.True(Slot(s, "Personal Shield Generator") >= 3, "build " + build);
                    Assert.True(Slot(s, "Tougher Times") >= 3, "build " + build);
                    Assert.True(Slot(s, "Power Elixir") >= 2, "build " + build);
                }
            }
            Assert.Contains("Sobreviver a hit kill = True", Cfg(folder));
            // On a restart the setting alone brings it back: "HIT KILL" must appear in the run
            // screen before its "BUILDS" section.
            using (var host = new Host(folder))
                Assert.Contains("HIT KILL", Do(host, "run commando", "wait 2", "show").Split("BUILDS")[0]);
        }

        [Fact]
        public void PositionsAndTheCollapsedLobbyListSurviveARestart()
        {
            string folder = Directory.CreateTempSubdirectory().FullName;
            float top;
            using (var host = new Host(folder))
            {
                string s = Do(host, "lobby commando", "wait 2", "show");
                // Moves the lobby list by (-30, -40) and collapses it; those exact offsets are
                // read back from the config at the end.
                Do(host, "drag " + N(s, "drag") + " -30 -40", "click " + N(s, "BUILDS  Commando"));
                // The first stage opens the run list with the screen locked.
                s = Do(host, "run commando", "wait 2", "show");
                var drags = Regex.Matches(s, @"\[(\d+)\] drag").Select(match => match.Groups[1].Value).ToList();
                // The run screen shows two drag handles, each moved by a different amount so each
                // offset can be matched to its saved setting.
                Do(host, "drag " + drags[0] + " 10 -20", "drag " + drags[1] + " 5 5");
                Assert.Equal(106f, Setting(folder, "Distancia do topo"));
                // Holding the up arrow lowers "Distancia do topo" by more than 100 in half a
                // second.
                Do(host, "hold UpArrow 0.5");
                Assert.True(Setting(folder, "Distancia do topo") < 106f - 100f);
                top = Setting(folder, "Distancia do topo");
                // After F7 the same hold leaves the value unchanged, so the value read before F7
                // is the one that must persist.
                Do(host, "key F7", "hold UpArrow 0.5");
                Assert.Equal(top, Setting(folder, "Distancia do topo"));
            }
            using (var host = new Host(folder))
            {
                // A collapsed lobby list stays collapsed after a restart.
                string s = Do(host, "lobby commando", "wait 2", "show");
                Assert.Contains("(abrir)", s);
                Assert.DoesNotContain("EDITAR BUILD", s);
            }
            Assert.Equal(-30f, Setting(folder, "Lista do lobby X"));
            Assert.Equal(-40f, Setting(folder, "Lista do lobby Y"));
            Assert.Contains("Lista do lobby recolhida = True", Cfg(folder));
            Assert.Equal(10f, Setting(folder, "Distancia do centro"));
            Assert.Equal(top, Setting(folder, "Distancia do topo"));
            Assert.Equal(5f, Setting(folder, "Lista da partida X"));
            Assert.Equal(-157f, Setting(folder, "Lista da partida Y"));
        }

        [Fact]
        public void AdjustClampsAndAZeroStaysRemovedUntilReset()
        {
            // Uses BuildCoach directly, with no Host or screen, so targets can be read and
            // adjusted as numbers.
            var coach = new BuildCoach(Directory.CreateTempSubdirectory().FullName);
            Replan(coach);
            string token = coach.Selected.Targets.Keys.First();
            int generated = coach.TargetOf(token);

            // Adjust clamps the target, so +500 stops at 99, and -500 takes it to 0, which removes
            // the key instead of storing a zero.
            coach.Adjust(token, 500);
            Assert.Equal(99, coach.TargetOf(token));
            coach.Adjust(token, -500);
            Assert.False(coach.Selected.Targets.ContainsKey(token));
            // Switching survive mode replans; the saved 0 still removes the item.
            coach.SurviveMode = true;
            // Changing SurviveMode replans, but the saved 0 still removes the item and still
            // counts as an edit.
            Replan(coach);
            Assert.False(coach.Selected.Targets.ContainsKey(token));
            Assert.True(coach.HasEdits);

            coach.SurviveMode = false;
            // Only ResetEdits followed by a replan brings back the generated count and clears
            // HasEdits.
            coach.ResetEdits();
            Replan(coach);
            Assert.Equal(generated, coach.TargetOf(token));
            Assert.False(coach.HasEdits);
        }

        [Fact]
        public void MissingSavedBuildFallsBackToTheFirstAndCyclingWraps()
        {
            string folder = Directory.CreateTempSubdirectory().FullName;
            // BuildCoach is given the folder that holds its files directly, so the saved choice
            // goes in the folder root and names a build that does not exist.
            File.WriteAllText(Path.Combine(folder, "builds_escolhidas.txt"), "COMMANDO=nao_existe\n");
            var coach = new BuildCoach(folder);
            Replan(coach);

            // An unknown saved name falls back to the first build; CycleBuild wraps both ways, -1
            // from the first going to the last and +1 from the last back to the first.
            Assert.Same(coach.Builds[0], coach.Selected);
            coach.CycleBuild(-1);
            Assert.Same(coach.Builds[coach.Builds.Count - 1], coach.Selected);
            coach.CycleBuild(1);
            Assert.Same(coach.Builds[0], coach.Selected);
        }
    }
}
