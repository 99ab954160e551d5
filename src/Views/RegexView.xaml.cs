/*
 * Runs a regex pattern over the input text on a worker thread, lists the matches and overlays
 * rounded rectangles on the input for matches in its visible lines. Text edits go through
 * _run.Kick and option changes through _run.Flush, and both end up calling Run. Run captures its
 * inputs on the UI thread, drops results from superseded runs through _runVersion, and stores the
 * accepted rows in _rows, which DrawMarks reads. Scrolling redraws the marks at once, while other
 * triggers go through QueueMarks, which collapses repeated requests into one dispatcher callback.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Shapes;

using FensaTia.Infrastructure;
using FensaTia.Services;

namespace FensaTia.Views;

/// <summary>
/// 패턴과 본문을 함께 두고, 되는 자리마다 본문에 표시한다.
/// 결과 집합은 유한하고 창 밖은 스크롤로만 닿으니, 보이는 줄만 골라 그린다.
/// </summary>
public partial class RegexView
{
    /// <summary>
    /// Wraps Run and is constructed with 150 in the constructor.
    /// </summary>
    private readonly Debouncer _run;
    /// <summary>
    /// Rows of the latest accepted run, and it is emptied on input edits so stale positions are
    /// never drawn.
    /// </summary>
    private IReadOnlyList<RegexMatchRow> _rows = [];

    /// <summary>
    /// True while a DrawMarks callback is pending.
    /// </summary>
    private bool _marksQueued;

    // 결과가 도착한 순서와 요청한 순서가 다를 수 있어, 마지막 요청의 결과만 받는다.
    private int _runVersion;

    public RegexView()
    {
        InitializeComponent();
        _run = new Debouncer(150, Run);
        // DrawMarks draws nothing while the view is hidden, so becoming visible needs a redraw.
        IsVisibleChanged += (_, _) => QueueMarks();
    }

    private void Input_Changed(object sender, TextChangedEventArgs e)
    {
        InputMeta.Text = Ui.Stats(InputText.Text);

        // 예전 인덱스로 그린 표시가 남지 않게 일찍 비운다.
        _rows = [];
        MatchMarks.Children.Clear();
        _run.Kick();
    }

    // 초기화 중 불리는 체크 변경은 건너뛴다.
    private void Option_Changed(object sender, RoutedEventArgs e)
    {
        if (IsInitialized)
        {
            // Options take effect at once instead of through Kick.
            _run.Flush();
        }
    }

    private async void Run()
    {
        // Controls are read here on the UI thread because the lambda given to Task.Run executes on
        // a worker thread.
        int version = ++_runVersion;
        string pattern = PatternText.Text;
        string input = InputText.Text;
        bool ignoreCase = IgnoreCaseOption.IsChecked == true;
        bool multiline = MultilineOption.IsChecked == true;

        // An empty pattern or empty input skips the regex, and the null result clears the metadata
        // and the list.
        RegexRunResult? result = pattern.Length == 0 || input.Length == 0
            ? null
            : await Task.Run(
                () => RegexRunner.Run(pattern, input, ignoreCase, multiline));
        if (version != _runVersion)
        {
            return;
        }

        PatternMeta.Text = "";
        SummaryMeta.Text = "";
        _rows = [];
        if (result is not null)
        {
            // Rows are kept even when Error is set.
            _rows = result.Rows;
            if (result.Error is not null)
            {
                PatternMeta.SetResourceReference(TextBlock.ForegroundProperty, "DangerBrush");
                PatternMeta.Text = result.Error;
            }
            else
            {
                // Example: Total 1200 with 1000 rows shows the count and says only the first 1000
                // are displayed.
                SummaryMeta.Text = result.Total == 0
                    ? "일치하는 곳이 없습니다"
                    : result.Total > result.Rows.Count
                        ? $"{result.Total:N0}개 · 앞 {result.Rows.Count:N0}개만 표시합니다"
                        : $"{result.Total:N0}개";
            }
        }

        MatchList.ItemsSource = _rows;
        QueueMarks();
    }

    private void MatchList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // A position past the current text length is not scrolled to.
        if (MatchList.SelectedItem is RegexMatchRow row && row.Position <= InputText.Text.Length)
        {
            InputText.ScrollToLine(InputText.GetLineIndexFromCharacterIndex(row.Position));
        }
        QueueMarks();
    }

    private void InputText_ScrollChanged(object sender, ScrollChangedEventArgs e)
        => DrawMarks();

    // 창 폭이 바뀌면 한 줄의 걸침도 달라진다.
    private void InputText_SizeChanged(object sender, SizeChangedEventArgs e)
        => QueueMarks();

    private void QueueMarks()
    {
        if (_marksQueued)
        {
            return;
        }
        _marksQueued = true;
        // Loaded priority runs after layout, so character rectangles reflect the current wrapping.
        Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Loaded, () =>
        {
            // The flag is reset before drawing so that a request made during drawing schedules a
            // new callback.
            _marksQueued = false;
            DrawMarks();
        });
    }

    private void DrawMarks()
    {
        MatchMarks.Children.Clear();
        TextBox box = InputText;
        string text = box.Text;
        if (!box.IsVisible || _rows.Count == 0 || text.Length == 0)
        {
            return;
        }

        int firstVisible = box.GetFirstVisibleLineIndex();
        // The last visible index is clamped to an existing line.
        int lastVisible = Math.Min(box.GetLastVisibleLineIndex(), box.LineCount - 1);
        // Negative or inverted indices mean the box is not laid out yet.
        if (firstVisible < 0 || lastVisible < firstVisible)
        {
            return;
        }

        int viewStart = box.GetCharacterIndexFromLineIndex(firstVisible);
        // viewEnd is one past the last character of the last visible line, including its line
        // break.
        int viewEnd = box.GetCharacterIndexFromLineIndex(lastVisible) + box.GetLineLength(lastVisible);
        RegexMatchRow? selected = MatchList.SelectedItem as RegexMatchRow;

        foreach (RegexMatchRow row in _rows)
        {
            int matchStart = row.Position;
            int matchEnd = row.Position + row.Length;
            // Skips zero-length matches, matches past the text end, and matches wholly outside the
            // view, for example a match ending at viewStart 100.
            if (row.Length == 0 || matchEnd > text.Length || matchEnd <= viewStart || matchStart >= viewEnd)
            {
                continue;
            }

            // 맺는 자리에 줄바꿈이 붙어 있으면 그 글자는 그리지 않는다.
            int lastLine = Math.Min(lastVisible, box.GetLineIndexFromCharacterIndex(matchEnd - 1));
            for (int line = Math.Max(firstVisible, box.GetLineIndexFromCharacterIndex(matchStart));
                 line <= lastLine;
                 line++)
            {
                int lineStart = box.GetCharacterIndexFromLineIndex(line);
                int start = Math.Max(matchStart, lineStart);
                // Example: a line starting at 10 with length 6 ending in "\r\n" and a match from
                // 12 to 20 gives start 12 and end 16, which the trim reduces to 14.
                int end = Math.Min(matchEnd, lineStart + box.GetLineLength(line));
                while (end > start && (text[end - 1] == '\n' || text[end - 1] == '\r'))
                {
                    end--;
                }
                if (end <= start)
                {
                    continue;
                }

                Rect from = box.GetRectFromCharacterIndex(start);
                // The trailing edge of the last character gives the right side of the mark, and
                // Math.Max keeps very narrow marks at least 2 wide.
                Rect to = box.GetRectFromCharacterIndex(end - 1, true);
                if (from.IsEmpty || to.IsEmpty)
                {
                    continue; // 아직 배치되지 않은 줄
                }

                var mark = new Rectangle
                {
                    Width = Math.Max(2, to.Left - from.Left),
                    Height = from.Height,
                    RadiusX = 3,
                    RadiusY = 3
                };
                // The selected match uses PrimaryBrush at 45% opacity, and the others use
                // SearchHitBrush.
                mark.SetResourceReference(
                    Shape.FillProperty,
                    ReferenceEquals(row, selected)
                        ? "PrimaryBrush"
                        : "SearchHitBrush");
                if (ReferenceEquals(row, selected))
                {
                    mark.Opacity = 0.45;
                }
                Canvas.SetLeft(mark, from.Left);
                Canvas.SetTop(mark, from.Top);
                MatchMarks.Children.Add(mark);
            }
        }
    }

    private void CopyValue_Click(object sender, RoutedEventArgs e)
    {
        if (MatchList.SelectedItem is RegexMatchRow row)
        {
            Ui.Copy(row.Value);
        }
    }

    private void Paste_Click(object sender, RoutedEventArgs e)
    {
        if (Ui.PasteText() is { } text)
        {
            // A null result from PasteText leaves the input unchanged.
            InputText.Text = text;
        }
    }

    private void Clear_Click(object sender, RoutedEventArgs e)
    {
        PatternText.Clear();
        InputText.Clear();
    }
}
