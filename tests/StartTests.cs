using Xunit;

public class StartTests
{
    [Fact]
    public void UnknownPlayerExitsWithCode2()
    {
        using (var desktop = new Desktop())
        {
            var program = desktop.Start("--player", "Nope");
            Assert.True(program.WaitForExit(10000));
            // Exit code 2 is expected for an unknown player name.
            Assert.Equal(2, program.ExitCode);
        }
    }

    [Fact]
    public void PlayerNotRunningGetsBlankSamplesUntilStdinCloses()
    {
        using (var desktop = new Desktop())
        {
            var program = desktop.Start("--player", "KuGou");
            // A blank sample is expected even though no KuGou process runs.
            var sample = desktop.Until(s => true);
            Assert.Equal("KuGou", sample.player);
            Assert.Equal("Unknown", sample.status);
            Assert.Null(sample.positionMs);
            desktop.Until(s => s.observedAtMs > sample.observedAtMs);
            // Closing stdin is what ends the program.
            program.StandardInput.Close();
            Assert.True(program.WaitForExit(5000));
        }
    }
}
