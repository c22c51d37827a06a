/*
 * Checks that a run started on fresh player data reaches a screen offering an OK button.
 */
using Xunit;

namespace ALLATRO.Tests
{
    public class TitleTests
    {
        [Fact]
        public void FreshStartOpensTheNameScreen()
        {
            string output = PlayerRun.Run(PlayerRun.NewData(), new[] { "frames 30", "screen", "quit" });
            Assert.Contains("ui button: OK", output);
        }
    }
}
