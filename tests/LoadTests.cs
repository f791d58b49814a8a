/*
 * Starts a Host on a temp config folder and checks what loading does: the log line, the created
 * folder, default settings and picker capture. It also checks the one-time catalogue export, the
 * timed performance log and language-dependent text. The two tests at the end change static game
 * state directly (Language.currentLanguageName, GameData.Equipment, PreGameController.instance)
 * and restore it in finally blocks so other tests are unaffected.
 */
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Example;
using RoR2;
using Xunit;

namespace RoR2BuildAssistant.Tests
{
    public class LoadTests
    {
        static string Temp() { return Directory.CreateTempSubdirectory().FullName; }

        [Fact]
        public void LoadLogsWhereFromCreatesItsFolderBindsSettingsAndPatchesTheSelectionScreen()
        {
            string config = Temp();
            using var host = new Host(config);

            // The empty command only returns what loading printed, including the DLL path it was
            // loaded from.
            Assert.Matches(@"\[Info\] Carregado de .*RoR2BuildAssistant\.dll", host.Run(""));
            Assert.True(Directory.Exists(Path.Combine(config, "RoR2BuildAssistant")));
            string cfg = File.ReadAllText(Path.Combine(config, "local.ror2buildassistant.cfg"));
            Assert.Contains("Ligar e desligar = F8", cfg);
            Assert.Contains("Medir desempenho = False", cfg);
            host.Run("run commando");
            // Picker capture is checked after a run has started, with two item options that must
            // both be captured.
            Assert.Contains("Opções da seleção capturadas: 2/2", host.Run("picker SYRINGE CROWBAR"));
        }

        [Fact]
        public void CatalogueExportListsEveryItemAndEquipmentOnce()
        {
            string config = Temp(), file = Path.Combine(config, "RoR2BuildAssistant", "catalogo_do_jogo.tsv");
            using var host = new Host(config);
            host.Run("wait 1");

            string[] rows = File.ReadAllLines(file);
            Assert.Equal("categoria\ttoken\tnome\tnivel\toculto\texpansao\tmodelado", rows[0]);
            // Every row, the header included, must have exactly seven tab-separated columns.
            Assert.All(rows, row => Assert.Equal(7, row.Split('\t').Length));
            // Both sides are reduced to "category:token:"; for example "Item:ITEM_SYRINGE_NAME"
            // loses ":ITEM_" and "_NAME" to give "Item:SYRINGE:", the same as the row "Item" + ":"
            // + "SYRINGE" + ":".
            var expected = GameData.Items.Select(def => "Item:" + def.nameToken).Concat(GameData.Equipment.Select(def => "Equipamento:" + def.nameToken))
                .Select(key => Regex.Replace(key, ":(ITEM|EQUIPMENT)_|_NAME$", ":"));
            // Sorted sequences are compared whole, so a missing, extra or duplicated entry fails.
            Assert.Equal(expected.OrderBy(key => key), rows.Skip(1).Select(row => row.Split('\t')[0] + ":" + row.Split('\t')[1] + ":").OrderBy(key => key));
            Assert.Contains("Item\tATTACKSPEEDANDMOVESPEED\tMocha\tTier1\tFalse\tSurvivors of the Void\tTrue", rows);
            Assert.Contains("Item\tSYRINGE\tSoldier's Syringe\tTier1\tFalse\t\tTrue", rows);

            // The export runs once per host: a deleted file is not written again five seconds
            // later.
            File.Delete(file);
            host.Run("wait 5");
            Assert.False(File.Exists(file));
        }

        [Fact]
        public void PerformanceLogEveryTenSecondsOnlyWhenMeasuringIsOn()
        {
            string config = Temp(), cfg = Path.Combine(config, "local.ror2buildassistant.cfg");
            using (var host = new Host(config)) Assert.DoesNotContain("[Desempenho]", host.Run("wait 11"));
            // Switching the setting on by editing the config text takes effect only in a new host
            // on the same folder.
            File.WriteAllText(cfg, File.ReadAllText(cfg).Replace("Medir desempenho = False", "Medir desempenho = True"));

            // Twenty-five seconds with measuring on must log exactly three "[Desempenho]" frame
            // lines.
            using (var host = new Host(config))
                Assert.Equal(3, Regex.Matches(host.Run("wait 25"), @"\[Info\] \[Desempenho\] \d+ quadros").Count);
        }

        static string SelectionScreenIn(string language)
        {
            // Each call gets its own host and folder, so the two languages share no state.
            using var host = new Host(Temp());
            host.Run("language " + language);
            host.Run("run commando");
            host.Run("wait 3");
            host.Run("picker SYRINGE CROWBAR");
            return host.Run("show");
        }

        // Issue 6: the game's language reaches the marks and the build list.
        [Fact]
        public void MarksAndListFollowTheGamesLanguage()
        {
            string english = SelectionScreenIn("en"), portuguese = SelectionScreenIn("pt-BR");

            // English marks use ordinal suffixes and must contain no "º", while pt-BR uses "1º" or
            // "2º".
            Assert.Matches(@"— mark: [^\n]*(1st|2nd)", english);
            Assert.Contains("EDIT BUILD", english);
            Assert.DoesNotContain("º", english);
            Assert.Matches(@"— mark: [^\n]*(1º|2º)", portuguese);
            Assert.Contains("EDITAR BUILD", portuguese);
        }

        [Fact]
        public void TranslationMatchesWholeWordsAndPrefersTheLongerKey()
        {
            try
            {
                // The language is static, so the finally block puts it back to pt-BR for the other
                // tests.
                Language.currentLanguageName = "en";
                Assert.Equal("damage", L.Tr("dano"));
                // "danos" stays untranslated because "dano" only matches as a whole word, and the
                // full phrase wins over any shorter key inside it.
                Assert.Equal("danos", L.Tr("danos"));
                Assert.Equal("ON (follows the build)", L.Tr("LIGADO (segue a build)"));
            }
            finally { Language.currentLanguageName = "pt-BR"; }
        }

        // Equipment may share an item's internal name; the catalogue key carries the category.
        [Fact]
        public void CatalogKeepsItemAndEquipmentApartAndDropsAnExpansionThatIsOff()
        {
            // The twin uses the next free index and the same SYRINGE token as the item, so only
            // the category keeps the two catalogue entries apart.
            var twin = new EquipmentDef { name = "Syringe", nameToken = "EQUIPMENT_SYRINGE_NAME", equipmentIndex = (EquipmentIndex)GameData.Equipment.Count };
            ExpansionDef dlc = GameData.Expansions["DLC1"];
            var rules = new RuleBook();
            // Marking the expansion's enabled choice inactive in the rule book is what makes its
            // cards ineligible.
            rules.inactive.Add(dlc.enabledChoice);
            GameData.Equipment.Add(twin);
            PreGameController.instance = new PreGameController { readOnlyRuleBook = rules };
            try
            {
                var catalog = new ItemCatalogReader();
                catalog.RefreshIfReady();

                // Both cards for SYRINGE must survive, one per category, and the item stays
                // eligible.
                Assert.Equal(new[] { "Equipamento", "Item" }, catalog.Items.Where(card => card.Token == "SYRINGE").Select(card => card.Category).OrderBy(category => category));
                Assert.True(catalog.Items.Single(card => card.Category == "Item" && card.Token == "SYRINGE").IsEligible);
                Assert.Contains(catalog.Items, card => card.ExpansionDef == dlc);
                // The expansion's cards stay in the catalogue but none of them is eligible.
                Assert.All(catalog.Items.Where(card => card.ExpansionDef == dlc), card => Assert.False(card.IsEligible));
            }
            finally
            {
                // Removes the added equipment and clears the controller so the shared static data
                // is as other tests expect.
                GameData.Equipment.Remove(twin);
                PreGameController.instance = null;
            }
        }
    }
}
