/*
 * Checks that Localizer returns an untranslated key as it is and fills format placeholders, and
 * that ErrorLog keeps only the first line of each of its last 40 entries, oldest first.
 */
using App.Security;
using Xunit;

namespace PiHeadTracker.Tests;

public class TextAndLogTests
{
    [Fact]
    public void Translate_WithoutTranslations_ReturnsKey()
    {
        Assert.Equal("unit key", Localizer.Translate("unit key"));
    }

    [Fact]
    public void TranslateFormat_FillsPlaceholders()
    {
        Assert.Equal("a 1 b x", Localizer.TranslateFormat("a {0} b {1}", 1, "x"));
    }

    [Fact]
    public void ErrorLog_KeepsFirstLinesOfLast40EntriesNewestLast()
    {
        string tag = "unit-" + Guid.NewGuid().ToString("N");
        for (int i = 0; i < 45; i++)
            ErrorLog.LogError($"{tag}-{i}\nsecond line");

        var all = ErrorLog.GetRecentEntries(100);
        // Even when asked for 100 entries, only 40 are kept, and each keeps only the text before
        // its first newline.
        Assert.Equal(40, all.Count);
        Assert.DoesNotContain(all, e => e.Contains('\n'));
        // Other classes may log concurrently, so only the order of this test's entries is checked.
        var mine = all.Where(e => e.Contains(tag)).ToList();
        // Forty-five entries go in and only 40 are kept, so at least the oldest one, entry 0, is
        // gone.
        Assert.DoesNotContain(mine, e => e.EndsWith($"{tag}-0"));
        Assert.EndsWith($"{tag}-44", mine[^1]);
        // The numeric suffixes must already be in ascending order, which places the newest entry
        // last.
        Assert.Equal(mine.OrderBy(e => int.Parse(e[(e.LastIndexOf('-') + 1)..])), mine);
    }
}
