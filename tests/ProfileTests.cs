/*
 * Checks that an item the engine does not model is valued at the survivor's Allies weight times
 * 0.8, and that an unknown body falls back to the default profile. ValueOfUnmodelledItem updates a
 * coach with that single card and polls up to 200 × 10 ms until SurvivorName is set. Switching
 * survivors revalues at once, before the new plan is shown.
 */
using System.IO;
using System.Threading;
using Xunit;

namespace RoR2BuildAssistant.Tests
{
    public class ProfileTests
    {
        // Squid Polyp is not modelled by the engine and is tagged Allies only.
        static readonly ItemCard Card = new ItemCard { Token = "SQUIDTURRET", Name = "Squid Polyp", Category = "Item", Tier = "Tier2", IsEligible = true };

        /// <summary>
        /// Passing a coach in reuses it, so the second part of the test starts from a coach already
        /// showing Huntress.
        /// </summary>
        static double ValueOfUnmodelledItem(string bodyToken, BuildCoach coach = null)
        {
            coach = coach ?? new BuildCoach(Directory.CreateTempSubdirectory().FullName);
            coach.Update(bodyToken, "x", new BaseStats(), new CombatProfile(), 0, 1, new[] { Card });
            for (int i = 0; i < 200 && coach.SurvivorName == null; i++) { Thread.Sleep(10); coach.Poll(); }
            return coach.OptionValue(Card);
        }

        [Fact]
        public void UnmodelledItemIsValuedByTheSurvivorsWeights()
        {
            double engineer = ValueOfUnmodelledItem("ENGI_BODY_NAME"), huntress = ValueOfUnmodelledItem("HUNTRESS_BODY_NAME");

            Assert.True(engineer > huntress);
            Assert.Equal(SurvivorProfiles.Find("ENGI_BODY_NAME").Weights[BuildTag.Allies] * 0.8, engineer, 6);
            Assert.Equal(SurvivorProfiles.Default.Weights[BuildTag.Allies] * 0.8, ValueOfUnmodelledItem("NOBODY_BODY_NAME"), 6);
            Assert.Same(SurvivorProfiles.Default, SurvivorProfiles.Find("NOBODY_BODY_NAME"));

            // Switching survivors: Engineer's plan runs in the background, and already weighs by
            // Engineer's profile while the first survivor is still shown.
            var coach = new BuildCoach(Directory.CreateTempSubdirectory().FullName);
            ValueOfUnmodelledItem("HUNTRESS_BODY_NAME", coach);
            coach.Update("ENGI_BODY_NAME", "Engineer", new BaseStats(), new CombatProfile(), 0, 1, new[] { Card });
            // OptionValue right after Update, with no Poll, already matches the value computed for
            // Engineer on a fresh coach.
            Assert.Equal(engineer, coach.OptionValue(Card), 6);
        }
    }
}
