/*
 * Checks that an oversized service log is cut to roughly its newest half before the next entry is
 * appended.
 */
using MiriLio.Service;

namespace MiriLio.Tests;

[Collection("service")]
public sealed class ServiceLogTests
{
    [Fact]
    public void PastTwoMegabytesTheLogKeepsItsNewestHalf()
    {
        var dir = Directory.CreateTempSubdirectory("mirilio-log").FullName;
        ServiceLog.LogPath = Path.Combine(dir, "service.log");
        // 60,000 lines of 41 characters make 2,460,000 characters, past the cap, so this write
        // must trim.
        File.WriteAllText(ServiceLog.LogPath, string.Concat(Enumerable.Range(0, 60_000).Select(i => $"line {i:D6} {new string('.', 28)}\n")));

        ServiceLog.Write("newest");

        var text = File.ReadAllText(ServiceLog.LogPath);
        // About a million characters remain, starting on a whole line, with the new entry last
        // after two spaces.
        Assert.InRange(text.Length, 990_000, 1_000_100);
        Assert.StartsWith("line ", text);
        Assert.EndsWith("  newest" + Environment.NewLine, text);
        Assert.Contains("line 059999", text);
        Directory.Delete(dir, true);
    }
}
