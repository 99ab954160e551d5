namespace FensaTia.Services;

/// <summary>두 텍스트 사이의 줄 단위 차이</summary>
/// <remarks>
/// <para>
/// 줄 하나가 조금만 바뀌어도 지워진 줄 하나와 더해진 줄 하나로 드러난다.
/// </para>
/// <list type="bullet">
/// <item>LCS 표가 칸 수 한도 안에 들면 LCS 로 맞춘다</item>
/// <item>한도를 넘으면 양쪽에 한 번씩만 나오는 줄을 기준으로 잘라 다시 나눈다. <see cref="Diff"/></item>
/// </list>
/// </remarks>
public static class LineDiff
{
    /// <summary>두 텍스트를 줄 단위로 나누고 같은 줄·더해진 줄·지워진 줄의 행으로 합친다</summary>
    /// <remarks>
    /// 앞머리와 꼬리의 같은 줄을 먼저 짚어 내고 남은 틈만 알고리즘에 넘긴다.
    /// </remarks>
    public static List<DiffRow> Compute(string original, string modified)
    {
        var left = Split(original);
        var right = Split(modified);

        // The capacity is only a guess, since a change adds a Removed row and an Added row for one
        // position.
        var rows = new List<DiffRow>(Math.Max(left.Length, right.Length));
        // Depth starts at zero, and each anchor split adds one.
        Diff(left, 0, left.Length, right, 0, right.Length, rows, 0);
        return rows;
    }

    /// <summary>LCS 표가 넘지 않을 칸 수</summary>
    private const long LcsCellCap = 4_000_000;

    /// <summary>기준 줄로 다시 나누는 깊이의 한도</summary>
    private const int MaxDepth = 64;

    /// <summary>한 구간의 차이를 행으로 덧붙인다</summary>
    private static void Diff(
        string[] a, int aStart, int aEnd,
        string[] b, int bStart, int bEnd,
        List<DiffRow> rows, int depth)
    {
        // 앞머리의 같은 줄부터 짚어 낸다.
        while (aStart < aEnd && bStart < bEnd && a[aStart] == b[bStart])
        {
            rows.Add(new DiffRow(DiffKind.Equal, aStart + 1, bStart + 1, a[aStart]));
            aStart++;
            bStart++;
        }

        var tail = 0;
        // The tail must not run into the part the head loop already took, or the same line would
        // be counted twice.
        while (aEnd - tail > aStart && bEnd - tail > bStart && a[aEnd - tail - 1] == b[bEnd - tail - 1])
        {
            tail++;
        }

        aEnd -= tail;
        bEnd -= tail;

        // The long cast keeps the product from overflowing int, for example 70,000 × 70,000 lines.
        if ((long)(aEnd - aStart) * (bEnd - bStart) <= LcsCellCap)
        {
            Lcs(a, aStart, aEnd, b, bStart, bEnd, rows);
        }
        else if (depth >= MaxDepth ||
                 UniqueAnchors(a, aStart, aEnd, b, bStart, bEnd) is not { Count: > 0 } anchors)
        {
            // 기준 줄이 없으면 구간 전체를 지워진 줄과 더해진 줄로 낸다.
            for (var i = aStart; i < aEnd; i++) rows.Add(new DiffRow(DiffKind.Removed, i + 1, 0, a[i]));
            for (var i = bStart; i < bEnd; i++) rows.Add(new DiffRow(DiffKind.Added, 0, i + 1, b[i]));
        }
        else
        {
            // Anchors go left to right with both sides increasing, so each range between anchors
            // is valid.
            foreach (var (ai, bi) in anchors)
            {
                Diff(a, aStart, ai, b, bStart, bi, rows, depth + 1);
                rows.Add(new DiffRow(DiffKind.Equal, ai + 1, bi + 1, a[ai]));
                aStart = ai + 1;
                bStart = bi + 1;
            }

            // This covers what lies after the last anchor up to the tail that was cut off.
            Diff(a, aStart, aEnd, b, bStart, bEnd, rows, depth + 1);
        }

        // The tail lines come last because they follow everything in the range.
        for (var k = 0; k < tail; k++)
        {
            rows.Add(new DiffRow(DiffKind.Equal, aEnd + k + 1, bEnd + k + 1, a[aEnd + k]));
        }
    }

    /// <summary>최장 공통 부분열 표로 한 구간을 맞춘다</summary>
    private static void Lcs(
        string[] a, int aStart, int aEnd,
        string[] b, int bStart, int bEnd,
        List<DiffRow> rows)
    {
        var n = aEnd - aStart;
        var m = bEnd - bStart;
        // The extra row and column of zeros mean [i + 1, j] and [i, j + 1] are always inside the
        // table.
        var table = new int[n + 1, m + 1];
        for (var i = n - 1; i >= 0; i--)
        {
            for (var j = m - 1; j >= 0; j--)
            {
                // Entry [i, j] is the LCS length of the suffixes starting at i and j, filled from
                // the end.
                table[i, j] = a[aStart + i] == b[bStart + j]
                    ? table[i + 1, j + 1] + 1
                    : Math.Max(table[i + 1, j], table[i, j + 1]);
            }
        }

        var x = 0;
        var y = 0;
        while (x < n && y < m)
        {
            if (a[aStart + x] == b[bStart + y])
            {
                rows.Add(new DiffRow(DiffKind.Equal, aStart + x + 1, bStart + y + 1, a[aStart + x]));
                x++;
                y++;
            }
            else if (table[x + 1, y] >= table[x, y + 1])
            {
                rows.Add(new DiffRow(DiffKind.Removed, aStart + x + 1, 0, a[aStart + x]));
                x++;
            }
            else
            {
                rows.Add(new DiffRow(DiffKind.Added, 0, bStart + y + 1, b[bStart + y]));
                y++;
            }
        }

        for (; x < n; x++) rows.Add(new DiffRow(DiffKind.Removed, aStart + x + 1, 0, a[aStart + x]));
        for (; y < m; y++) rows.Add(new DiffRow(DiffKind.Added, 0, bStart + y + 1, b[bStart + y]));
    }

    /// <summary>양쪽 구간에 한 번씩만 나오는 줄의 짝 가운데 순서가 어긋나지 않는 가장 긴 사슬</summary>
    /// <remarks>Patience diff 의 기준 줄 고르기.</remarks>
    private static List<(int A, int B)>? UniqueAnchors(
        string[] a, int aStart, int aEnd,
        string[] b, int bStart, int bEnd)
    {
        var positionA = new Dictionary<string, int>(aEnd - aStart);
        for (var i = aStart; i < aEnd; i++)
        {
            // A value of -1 marks a line that appears more than once; otherwise the value is its
            // only index.
            positionA[a[i]] = positionA.ContainsKey(a[i]) ? -1 : i;
        }

        var positionB = new Dictionary<string, int>(bEnd - bStart);
        for (var i = bStart; i < bEnd; i++)
        {
            positionB[b[i]] = positionB.ContainsKey(b[i]) ? -1 : i;
        }

        // 양쪽에 한 번씩만 나오는 줄의 짝을 왼쪽 순서대로 모은다.
        var pairs = new List<(int A, int B)>();
        for (var i = aStart; i < aEnd; i++)
        {
            // Matching index i confirms the line occurs once on the left, and j >= 0 confirms it
            // occurs once on the right.
            if (positionA[a[i]] == i && positionB.TryGetValue(a[i], out var j) && j >= 0)
            {
                pairs.Add((i, j));
            }
        }

        // 오른쪽 위치의 최장 증가 부분열.
        var tails = new List<int>();
        var prev = new int[pairs.Count];
        for (var k = 0; k < pairs.Count; k++)
        {
            var lo = 0;
            var hi = tails.Count;
            while (lo < hi)
            {
                var mid = (lo + hi) / 2;
                // Binary search for the first tail whose right-hand position is not below this
                // pair's.
                if (pairs[tails[mid]].B < pairs[k].B) lo = mid + 1;
                else hi = mid;
            }

            // prev links each pair to the end of the chain it extends, so the chain can be rebuilt
            // later.
            prev[k] = lo > 0 ? tails[lo - 1] : -1;
            if (lo == tails.Count) tails.Add(k);
            else tails[lo] = k;
        }

        var chain = new List<(int A, int B)>(tails.Count);
        // Starting from the last tail walks back through the longest chain; with no pairs the list
        // comes back empty.
        var at = tails.Count > 0 ? tails[^1] : -1;
        while (at >= 0)
        {
            chain.Add(pairs[at]);
            at = prev[at];
        }

        chain.Reverse();
        return chain;
    }

    /// <summary>텍스트를 줄로 나눈다</summary>
    /// <remarks>줄 끝 표기를 모두 하나로 맞추고 세로 탭도 줄바꿈으로 본다. 빈 텍스트는 줄이 없다.</remarks>
    private static string[] Split(string text) =>
        text.Length == 0
            ? Array.Empty<string>()
            : text.ReplaceLineEndings("\n").Replace('\v', '\n').Split('\n');
}

/// <summary>차이 목록의 한 행</summary>
/// <param name="Kind">행의 종류</param>
/// <param name="LeftLine">왼쪽 텍스트의 1부터 센 줄 번호. 더해진 줄이면 0</param>
/// <param name="RightLine">오른쪽 텍스트의 1부터 센 줄 번호. 지워진 줄이면 0</param>
/// <param name="Text">줄의 본문</param>
public readonly record struct DiffRow(DiffKind Kind, int LeftLine, int RightLine, string Text);

/// <summary>차이 행의 종류</summary>
public enum DiffKind { Equal, Added, Removed }
