using System.IO;
using System.Threading;
using Xunit;

namespace RoR2BuildAssistant.Tests
{
    public class ProfileTests
    {
        // Squid Polyp is not modelled by the engine and is tagged Allies only.
        static double ValueOfUnmodelledItem(string bodyToken)
        {
            var coach = new BuildCoach(Directory.CreateTempSubdirectory().FullName);
            var card = new ItemCard { Token = "SQUIDTURRET", Name = "Squid Polyp", Category = "Item", Tier = "Tier2", IsEligible = true };
            coach.Update(bodyToken, "x", new BaseStats(), new CombatProfile(), 0, 1, new[] { card });
            for (int i = 0; i < 200 && coach.SurvivorName == null; i++) { Thread.Sleep(10); coach.Poll(); }
            return coach.OptionValue(card);
        }

        [Fact]
        public void UnmodelledItemIsValuedByTheSurvivorsWeights()
        {
            double engineer = ValueOfUnmodelledItem("ENGI_BODY_NAME"), huntress = ValueOfUnmodelledItem("HUNTRESS_BODY_NAME");

            Assert.True(engineer > huntress);
            Assert.Equal(SurvivorProfiles.Find("ENGI_BODY_NAME").Weights[BuildTag.Allies] * 0.8, engineer, 6);
            Assert.Equal(SurvivorProfiles.Default.Weights[BuildTag.Allies] * 0.8, ValueOfUnmodelledItem("NOBODY_BODY_NAME"), 6);
            Assert.Same(SurvivorProfiles.Default, SurvivorProfiles.Find("NOBODY_BODY_NAME"));
        }
    }
}
