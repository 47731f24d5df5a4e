using System.IO;
using Xunit;

public class WeSingTests
{
    [Fact]
    public void FollowsASongFromFirstReadingToPausedAndGone()
    {
        using (var desktop = new Desktop())
        {
            var wesing = desktop.Named("WeSing");
            // The element's name 0:05 / 4:29 gives position 5000 ms and duration (4 × 60 + 29) s =
            // 269000 ms.
            desktop.Window(7, wesing.Id, "全民K歌 - 晴天", "50020\t0:05 / 4:29");
            desktop.Start("--player", "WeSing");
            var sample = desktop.Until(s => s.positionMs == 5000);
            Assert.Equal("全民K歌 - 晴天", sample.title);
            Assert.Equal(269000, sample.durationMs);
            Assert.Equal("Unknown", sample.status);

            desktop.Window(7, wesing.Id, "全民K歌 - 晴天", "50020\t0:06 / 4:29");
            Assert.Equal("Playing", desktop.Until(s => s.positionMs == 6000).status);
            // With no further change the reading stands still, and the sample turns Paused at 6000
            // ms.
            Assert.Equal(6000, desktop.Until(s => s.status == "Paused").positionMs);

            // A new title in the same window is a new song.
            desktop.Window(7, wesing.Id, "全民K歌 - 七里香", "50020\t0:07 / 4:59");
            Assert.Equal("Unknown", desktop.Until(s => s.title == "全民K歌 - 七里香").status);

            File.Delete(Path.Combine(desktop.Folder, "7"));
            wesing.Kill();
            Assert.Null(desktop.Until(s => s.title == "").positionMs);
        }
    }

    [Fact]
    public void TakesOnlyTitledWindowsOfAWeSingProcess()
    {
        using (var desktop = new Desktop())
        {
            var wesing = desktop.Named("WeSing");
            desktop.Window(1, wesing.Id, "晴天", "50020\t0:05 / 4:29");
            // Window 1 belongs to WeSing but its title lacks the 全民K歌 - prefix; window 2 has the
            // prefix but belongs to another process.
            desktop.Window(2, desktop.Named("Other").Id, "全民K歌 - 晴天", "50020\t0:05 / 4:29");
            desktop.Start("--player", "WeSing");
            var sample = desktop.Until(s => true);
            Assert.Equal("", sample.title);
            Assert.Null(sample.positionMs);
        }
    }

    /// <summary>
    /// Not a time pair, seconds past 59, and a position past the duration.
    /// </summary>
    [Theory]
    [InlineData("晴天")]
    [InlineData("1:75 / 3:00")]
    [InlineData("3:02 / 3:00")]
    public void TextThatIsNoTimePairGivesNoPosition(string text)
    {
        using (var desktop = new Desktop())
        {
            desktop.Window(1, desktop.Named("WeSing").Id, "全民K歌 - 晴天", "50020\t" + text);
            desktop.Start("--player", "WeSing");
            var sample = desktop.Until(s => s.title == "全民K歌 - 晴天");
            Assert.Null(sample.positionMs);
            Assert.Equal("Unknown", sample.status);
        }
    }
}
