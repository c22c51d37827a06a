/*
 * Loads each shipped text resource from the Resources folder beside the test binary and runs it
 * through its own parser. The test fails on any validation the resource fails, on any problem a
 * parser reports and on anything logged while parsing.
 */
using System.Collections.Generic;
using System.IO;
using ALLATRO.Game;
using ALLATRO.Game.Dye;
using ALLATRO.Sim;
using ALLATRO.Sim.Collection;
using UnityEngine.StandIn;
using Xunit;

namespace ALLATRO.Tests
{
    public class ResourceTests
    {
        static string Text(string path) => File.ReadAllText(Path.Combine(System.AppContext.BaseDirectory, "Resources", path + ".txt"));

        [Fact]
        public void EveryShippedTextResourceIsAcceptedByItsLoader()
        {
            var problems = new List<string>();
            // Log lines go into the same list as the parsers' problems, so the final Assert.Empty
            // fails on any of them.
            Host.LogSink = problems.Add;
            foreach (string lang in new[] { "en", "zh" }) Assert.True(Locale.Parse(Text("Locale/" + lang), problems).Count > 500);
            Assert.True(WorldConfig.Parse(Text("World/world")).Validate(out string why), why);
            Assert.True(RewardTable.Parse(Text("World/rewards")).Validate(out why), why);
            Assert.Equal(48, FigurineCatalog.Parse(Text("Figurines/catalog"), problems).Entries.Count);
            problems.AddRange(MapStyles.ParseDefaults(Text("Styles/defaults"), new string[54]));
            Assert.NotEmpty(DyePresets.Parse(Text("Workshop/presets")).Presets);
            Assert.NotEmpty(DyeRandomPool.Parse(Text("Workshop/random_pool")).Bodies);
            // Each of the three p0 maps must parse with a width of 11.
            for (int i = 1; i <= 3; i++) Assert.Equal(11, MapDefinition.Parse(Text("Maps/p0_map_0" + i), "p0_map_0" + i).Width);
            Assert.Empty(problems);
        }
    }
}
