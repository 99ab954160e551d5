/*
 * Compares two text boxes line by line. Each edit refreshes both sides' stats and then reruns
 * LineDiff through a 250 ms debouncer, flushing it for small inputs and kicking it for large ones.
 * Recompute turns the diff rows into zero-based sets of removed left lines and added right lines,
 * updates the summary chips and queues a redraw. Drawing covers only the lines visible in each
 * box, so it repeats on every scroll, resize and visibility change. Scrolling one box moves the
 * other to the same offset, and _following swallows the echoed event.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Shapes;
using FensaTia.Infrastructure;
using FensaTia.Services;

namespace FensaTia.Views;

/// <summary>Document-comparison tool: two large text areas with changed lines marked.</summary>
public partial class TextCompareView
{
    /// <summary>Line-count products up to this compare on every keystroke; larger ones batch.</summary>
    private const long InstantCells = 1_000_000;

    private readonly Debouncer _diff;
    /// <summary>
    /// Zero-based LeftBox line indexes the diff reports as removed; each Recompute replaces the
    /// whole set.
    /// </summary>
    private HashSet<int> _leftChanged = [];
    /// <summary>
    /// Zero-based RightBox line indexes the diff reports as added.
    /// </summary>
    private HashSet<int> _rightChanged = [];
    
    /// <summary>The box whose scroll event is being echoed to its partner.</summary>
    private TextBox? _following;
    /// <summary>
    /// Set while a redraw is posted but not yet run, so repeated requests post only one.
    /// </summary>
    private bool _redrawQueued;

    public TextCompareView()
    {
        InitializeComponent();
        // Takes HeaderBar out of Root, so the view renders without that header.
        Root.Children.Remove(HeaderBar);
        _diff = new Debouncer(250, Recompute);
        // DrawSide leaves a hidden box blank, so becoming visible needs a fresh draw.
        IsVisibleChanged += (_, _) => QueueRedraw();
    }

    #region Recomputation

    /// <summary>
    /// The line product is taken as long because two 50,000-line texts give 2,500,000,000, past int
    /// range.
    /// </summary>
    private void Box_TextChanged(object sender, TextChangedEventArgs e)
    {
        LeftMeta.Text = Ui.Stats(LeftBox.Text);
        RightMeta.Text = Ui.Stats(RightBox.Text);

        // Small comparisons are cheap enough to run on every keystroke; larger ones
        // wait until typing pauses.
        if ((long)CountLines(LeftBox.Text) * CountLines(RightBox.Text) <= InstantCells)
            _diff.Flush();
        else
            _diff.Kick();
    }

    /// <summary>
    /// Counts newline characters plus one: "" gives 1 and "a\nb\n" gives 3. A 1,000 × 1,000-line
    /// pair gives 1,000,000 and compares at once, while 1,001 × 1,000 waits.
    /// </summary>
    private static int CountLines(string text) => text.Count(c => c == '\n') + 1;

    private void Recompute()
    {
        var rows = LineDiff.Compute(LeftBox.Text, RightBox.Text);

        // Subtracting 1 turns the diff's line numbers into TextBox line indexes; for example, a
        // removed row with LeftLine 3 marks index 2.
        _leftChanged = rows.Where(r => r.Kind == DiffKind.Removed).Select(r => r.LeftLine - 1).ToHashSet();
        _rightChanged = rows.Where(r => r.Kind == DiffKind.Added).Select(r => r.RightLine - 1).ToHashSet();

        var empty = LeftBox.Text.Length == 0 && RightBox.Text.Length == 0;
        var removed = _leftChanged.Count;
        var added = _rightChanged.Count;

        RemovedChip.Visibility = removed > 0 ? Visibility.Visible : Visibility.Collapsed;
        AddedChip.Visibility = added > 0 ? Visibility.Visible : Visibility.Collapsed;
        RemovedText.Text = $"−{removed:N0}줄 삭제";
        AddedText.Text = $"+{added:N0}줄 추가";
        // The match message shows only when some text exists and no line differs; two empty boxes
        // show nothing.
        SummaryText.Text = empty ? "" : removed + added == 0 ? "두 글이 같습니다." : "";
        QueueRedraw();
    }

    #endregion

    #region Marks and gutters

    /// <summary>
    /// Coalesces redraw requests into a single pass at Loaded priority, so a pane
    /// resize or a visibility change redraws both gutters once.
    /// </summary>
    private void QueueRedraw()
    {
        if (_redrawQueued)
            return;
        _redrawQueued = true;
        // Loaded priority runs after pending layout, so the line geometry DrawSide reads matches
        // the current text and size.
        Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Loaded, () =>
        {
            // Cleared before drawing, so a request made during the draw queues another pass.
            _redrawQueued = false;
            Redraw();
        });
    }

    private void Redraw()
    {
        DrawSide(LeftBox, LeftMarks, LeftGutter, _leftChanged, "DiffDelBrush", "DangerBrush");
        DrawSide(RightBox, RightMarks, RightGutter, _rightChanged, "DiffAddBrush", "SuccessBrush");
    }

    private static void DrawSide(
        TextBox box, Canvas marks, Canvas gutter, HashSet<int> changed, string markBrush, string numberBrush)
    {
        marks.Children.Clear();
        gutter.Children.Clear();
        // Both canvases are already cleared, so a hidden or empty box ends with no marks or
        // numbers.
        if (!box.IsVisible || box.Text.Length == 0)
            return;

        var first = box.GetFirstVisibleLineIndex();
        // The last visible index can exceed the real line count, so it is clamped.
        var last = System.Math.Min(box.GetLastVisibleLineIndex(), box.LineCount - 1);
        // A negative first index or an inverted range means no usable layout yet.
        if (first < 0 || last < first)
            return;

        for (var line = first; line <= last; line++)
        {
            var offset = box.GetCharacterIndexFromLineIndex(line);
            if (offset < 0)
                continue;
            var rect = box.GetRectFromCharacterIndex(offset);
            if (rect.IsEmpty)
                continue;

            var changedLine = changed.Contains(line);

            if (changedLine)
            {
                // A full-width band as tall as the line, placed at the line's top within the box.
                var mark = new Rectangle { Width = marks.ActualWidth, Height = rect.Height };
                // A resource reference, so a theme change repaints existing marks.
                mark.SetResourceReference(Shape.FillProperty, markBrush);
                Canvas.SetTop(mark, rect.Top);
                marks.Children.Add(mark);
            }

            var number = new TextBlock
            {
                Text = (line + 1).ToString(),
                FontFamily = box.FontFamily,
                FontSize = box.FontSize,
                Width = System.Math.Max(0, gutter.ActualWidth - 10),
                TextAlignment = TextAlignment.Right,
                Opacity = changedLine ? 1 : 0.6,
            };
            number.SetResourceReference(TextBlock.ForegroundProperty,
                changedLine ? numberBrush : "TextMutedBrush");
            Canvas.SetTop(number, rect.Top);
            gutter.Children.Add(number);
        }
    }

    #endregion

    #region Scrolling

    private void LeftBox_ScrollChanged(object sender, ScrollChangedEventArgs e) =>
        OnScroll(LeftBox, e, RightBox);

    private void RightBox_ScrollChanged(object sender, ScrollChangedEventArgs e) =>
        OnScroll(RightBox, e, LeftBox);

    private void OnScroll(TextBox source, ScrollChangedEventArgs e, TextBox other)
    {
        // This event is the echo of a scroll this method caused, so it only clears the flag.
        if (ReferenceEquals(source, _following))
        {
            _following = null;
        }
        else if (e.VerticalChange != 0)
        {
            var max = System.Math.Max(0, other.ExtentHeight - other.ViewportHeight);
            // Clamping stops a shorter partner already at its bottom from being scrolled again; if
            // the partner can reach only 300 and the source is at 500, the target is 300.
            var target = System.Math.Min(e.VerticalOffset, max);
            if (System.Math.Abs(other.VerticalOffset - target) > 0.5)
            {
                _following = other;
                other.ScrollToVerticalOffset(e.VerticalOffset);
            }
        }
        // Redrawn directly rather than queued, so the marks follow the scroll without lag.
        Redraw();
    }

    #endregion

    /// <summary>
    /// A size change alters which lines are visible.
    /// </summary>
    private void Box_SizeChanged(object sender, SizeChangedEventArgs e) => QueueRedraw();

    private void Swap_Click(object sender, RoutedEventArgs e)
    {
        var left = LeftBox.Text;
        // Each assignment raises TextChanged, so the stats and the diff update after a swap.
        LeftBox.Text = RightBox.Text;
        RightBox.Text = left;
    }

    private void ClearAll_Click(object sender, RoutedEventArgs e)
    {
        LeftBox.Clear();
        RightBox.Clear();
    }

    private void PasteLeft_Click(object sender, RoutedEventArgs e)
    {
        // A null result from PasteText leaves the box unchanged.
        if (Ui.PasteText() is { } text)
            LeftBox.Text = text;
    }

    private void PasteRight_Click(object sender, RoutedEventArgs e)
    {
        if (Ui.PasteText() is { } text)
            RightBox.Text = text;
    }

    private void CopyLeft_Click(object sender, RoutedEventArgs e) => Ui.Copy(LeftBox.Text);

    private void CopyRight_Click(object sender, RoutedEventArgs e) => Ui.Copy(RightBox.Text);

    private void ClearLeft_Click(object sender, RoutedEventArgs e) => LeftBox.Clear();

    private void ClearRight_Click(object sender, RoutedEventArgs e) => RightBox.Clear();
}
