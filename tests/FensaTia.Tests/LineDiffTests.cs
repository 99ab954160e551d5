/*
 * Checks LineDiff on a short input and on inputs large enough to pass its LCS cell cap.
 */
using FensaTia.Services;

namespace FensaTia.Tests;

public class LineDiffTests
{
    [Fact]
    public void SmallChangeIsOneRemovedAndOneAddedLine()
    {
        // CR LF and LF both end a line. Each DiffRow gives the one-based left and right line
        // numbers, with 0 on the side where the line is missing.
        var rows = LineDiff.Compute("a\r\nb\nc", "a\nB\nc");

        Assert.Equal(
            [
                new DiffRow(DiffKind.Equal, 1, 1, "a"),
                new DiffRow(DiffKind.Removed, 2, 0, "b"),
                new DiffRow(DiffKind.Added, 0, 2, "B"),
                new DiffRow(DiffKind.Equal, 3, 3, "c"),
            ],
            rows);
    }

    [Fact]
    public void PastTheLcsCap_UniqueLinesAnchorTheMatch()
    {
        // 3,000 × 3,000 lines is over the four-million-cell cap once the ends differ.
        var left = Enumerable.Range(0, 3000).Select(i => "line " + i).ToArray();
        var right = left.ToArray();
        right[0] = "first";
        right[^1] = "last";

        var rows = LineDiff.Compute(string.Join("\n", left), string.Join("\n", right));

        Assert.Equal(2, rows.Count(r => r.Kind == DiffKind.Removed));
        Assert.Equal(2, rows.Count(r => r.Kind == DiffKind.Added));
        Assert.Equal(2998, rows.Count(r => r.Kind == DiffKind.Equal));
        Assert.Equal(new DiffRow(DiffKind.Equal, 2, 2, "line 1"), rows.First(r => r.Kind == DiffKind.Equal));
    }

    [Fact]
    public void PastTheLcsCap_WithNoCommonLineEverythingIsReplaced()
    {
        var left = string.Join("\n", Enumerable.Range(0, 2500).Select(i => "a" + i));
        var right = string.Join("\n", Enumerable.Range(0, 2500).Select(i => "b" + i));

        // 2,500 × 2,500 is 6.25 million cells, over the cap. With no line in common, all 2,500
        // left lines come out removed, ahead of all 2,500 right lines added.
        var rows = LineDiff.Compute(left, right);

        Assert.Equal(5000, rows.Count);
        Assert.All(rows.Take(2500), r => Assert.Equal(DiffKind.Removed, r.Kind));
        Assert.All(rows.Skip(2500), r => Assert.Equal(DiffKind.Added, r.Kind));
    }
}
