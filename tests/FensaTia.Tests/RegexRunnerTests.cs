/*
 * Checks RegexRunner's row cap, its parse-error text, its two options and its timeout.
 */
using FensaTia.Services;

namespace FensaTia.Tests;

public class RegexRunnerTests
{
    [Fact]
    public void CountsEveryMatchButKeepsTheFirstThousandRows()
    {
        // There are 1,500 single-character matches. Total counts them all, but Rows stops at
        // MaxRows, so the last row is at position 999.
        var result = RegexRunner.Run("a", new string('a', 1500), false, false);

        Assert.Null(result.Error);
        Assert.Equal(1500, result.Total);
        Assert.Equal(1000, result.Rows.Count);
        Assert.Equal(new RegexMatchRow(999, 1, "a"), result.Rows[^1]);
    }

    [Fact]
    public void BadPatternTellsTheCharacterAndReason()
    {
        var result = RegexRunner.Run("a)", "a", false, false);

        Assert.Equal("2번째 글자: Too many )'s.", result.Error);
        Assert.Empty(result.Rows);
    }

    [Fact]
    public void IgnoreCaseAndMultilineFollowTheOptions()
    {
        // Without Multiline, ^ fits only at position 0, and "Ab" matches there only with
        // IgnoreCase. Multiline adds position 3 after the line break, so with both options the
        // matches are at 0 and 3.
        const string input = "Ab\nab";

        Assert.Equal(0, RegexRunner.Run("^ab", input, false, false).Total);
        Assert.Equal(1, RegexRunner.Run("^ab", input, true, false).Total);
        Assert.Equal(1, RegexRunner.Run("^ab", input, false, true).Total);
        var both = RegexRunner.Run("^ab", input, true, true);
        Assert.Equal([0, 3], both.Rows.Select(r => r.Position));
    }

    [Fact]
    public void RunawayPatternStopsWithAnError()
    {
        // The nested quantifiers backtrack with no b to find until the two-second timeout stops
        // them.
        var result = RegexRunner.Run("(a+)+b", new string('a', 40), false, false);

        Assert.NotNull(result.Error);
        Assert.Contains("멈췄습니다", result.Error);
    }
}
