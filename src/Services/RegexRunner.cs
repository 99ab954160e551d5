using System.Text.RegularExpressions;

namespace FensaTia.Services;

/// <summary>정규식 검사 탭의 실행부. 사용자가 친 패턴을 작업 스레드에서 돌린다.</summary>
public static class RegexRunner
{
    /// <summary>목록에 담을 일치 수의 상한. 그 뒤로는 개수만 센다.</summary>
    public const int MaxRows = 1000;

    /// <summary>
    /// A typed pattern can backtrack without end; the timeout stops it and the rows found so far
    /// are kept.
    /// </summary>
    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(2);

    public static RegexRunResult Run(string pattern, string input, bool ignoreCase, bool multiline)
    {
        var options = (ignoreCase ? RegexOptions.IgnoreCase : RegexOptions.None)
                      | (multiline ? RegexOptions.Multiline : RegexOptions.None);
        Regex regex;
        try
        {
            regex = new Regex(pattern, options, Timeout);
        }
        catch (RegexParseException ex)
        {
            return new RegexRunResult([], 0, DescribeError(ex));
        }

        var rows = new List<RegexMatchRow>();
        var total = 0;
        try
        {
            for (var match = regex.Match(input); match.Success; match = match.NextMatch())
            {
                total++;
                if (rows.Count < MaxRows)
                    rows.Add(new RegexMatchRow(match.Index, match.Length, match.Value));
            }
        }
        catch (RegexMatchTimeoutException)
        {
            return new RegexRunResult(rows, total,
                $"{Timeout.TotalSeconds:0}초 안에 끝나지 않아 멈췄습니다. 찾은 {total:N0}개만 보여 줍니다.");
        }
        return new RegexRunResult(rows, total, null);
    }

    /// <summary>
    /// "N번째 글자: reason". Offset already counts from one at the character the parser stopped on.
    /// </summary>
    private static string DescribeError(RegexParseException ex)
    {
        var message = ex.Message;
        var marker = $"offset {ex.Offset}. ";
        // The BCL message repeats the pattern in front of the reason, so only the reason is kept.
        var at = message.IndexOf(marker, StringComparison.Ordinal);
        if (at >= 0) message = message[(at + marker.Length)..];
        return $"{ex.Offset}번째 글자: {message}";
    }
}

/// <summary>한 번 돌린 결과. Total 은 모든 일치 수, Rows 는 앞 [RegexRunner.MaxRows] 개</summary>
public sealed record RegexRunResult(IReadOnlyList<RegexMatchRow> Rows, int Total, string? Error);

/// <summary>일치 하나. 자리는 본문의 0부터 센 글자 위치</summary>
public sealed record RegexMatchRow(int Position, int Length, string Value);
