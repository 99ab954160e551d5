/*
 * Decodes a JWT typed or pasted into a rich text box and shows its parts: the input is redrawn
 * with each dot-separated segment colored, and the header, payload, signature, algorithm, issue
 * time and expiry are displayed. Each edit queues one recolor at background priority. The recolor
 * rebuilds the input document, restores the caret by counting non-whitespace characters, then
 * hands the whitespace-free token to JwtDecoder. The decoded header and payload strings are kept
 * in fields and drawn as syntax-colored JSON. A search bar finds case-insensitive matches in the
 * payload only, highlights them and scrolls to the current one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Threading;
using FensaTia.Infrastructure;
using FensaTia.Services;

namespace FensaTia.Views;

// JWT 디코더. 텍스트 도구의 기본 뼈대: 입력 → 출력 → 핵심 조작(복사·검색·검증…).
public partial class JwtView : UserControl
{
    public JwtView()
    {
        InitializeComponent();
        // Starts with an empty paragraph built through NewDocument, so margins match every later
        // rebuilt document.
        TokenInput.Document = NewDocument(new Paragraph());
    }

    /// <summary>
    /// True only while RecolorAndDecode swaps in its own document, so the TextChanged raised by
    /// that swap is ignored.
    /// </summary>
    private bool _rendering;
    private bool _recolorQueued;
    /// <summary>
    /// The last decoded parts, reset to empty when decoding fails; rendering, search and the copy
    /// buttons all read these.
    /// </summary>
    private string _header = "";
    private string _payload = "";
    private string _signature = "";
    /// <summary>
    /// Start offsets of matches in _payload, ascending and non-overlapping; RenderJson walks them
    /// in that order.
    /// </summary>
    private readonly List<int> _hits = new();
    /// <summary>
    /// Index into _hits of the highlighted match, or -1 when there are no hits.
    /// </summary>
    private int _hitIndex = -1;

    // ── 입력 ─────────────────────────────────────────────
    private void TokenInput_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (_rendering || _recolorQueued) return;
        _recolorQueued = true;   // 한 끼니에 여러 번 와도 한 번만
        // Background priority runs after pending input, so a burst of changes such as a paste
        // leads to one recolor of the final text.
        Dispatcher.BeginInvoke(DispatcherPriority.Background, () =>
        {
            // Cleared before the work runs, so edits made later can queue another pass.
            _recolorQueued = false;
            RecolorAndDecode();
        });
    }

    // 조각별로 색을 입혀 다시 그린다.
    private void RecolorAndDecode()
    {
        var doc = TokenInput.Document;
        var text = new TextRange(doc.ContentStart, doc.ContentEnd).Text;
        // The caret is stored as a count of non-whitespace characters because whitespace is
        // stripped from the rebuilt text; a caret after "ab c" gives 3, which lands after "abc".
        var caret = CountNonSpace(new TextRange(doc.ContentStart, TokenInput.CaretPosition).Text);
        var token = new string(text.Where(c => !char.IsWhiteSpace(c)).ToArray());

        var paragraph = new Paragraph();
        // Split keeps empty parts, so "a..b" still draws both dots but no run for the empty
        // middle; any fourth or later part uses the signature brush.
        var parts = token.Split('.');
        for (var i = 0; i < parts.Length; i++)
        {
            // Each dot is its own one-character run, which keeps PositionAt offsets aligned with
            // the token text.
            if (i > 0) paragraph.Inlines.Add(Colored(".", "TextMutedBrush"));
            if (parts[i].Length > 0)
                paragraph.Inlines.Add(Colored(parts[i],
                    i == 0 ? "JwtHeaderBrush" : i == 1 ? "JwtPayloadBrush" : "JwtSignatureBrush"));
        }

        _rendering = true;
        TokenInput.Document = NewDocument(paragraph);
        // For an empty token the paragraph has no runs, so PositionAt returns null and the caret
        // goes to the document end.
        TokenInput.CaretPosition = PositionAt(paragraph, caret) ?? TokenInput.Document.ContentEnd;
        _rendering = false;

        TokenHint.Visibility = token.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
        Decode(token);
    }

    private static int CountNonSpace(string text) => text.Count(c => !char.IsWhiteSpace(c));

    /// <summary>
    /// A resource reference rather than a fixed brush, so the color follows later changes to that
    /// resource.
    /// </summary>
    private static Run Colored(string text, string brushKey)
    {
        var run = new Run(text);
        run.SetResourceReference(TextElement.ForegroundProperty, brushKey);
        return run;
    }

    // N번째 글자 위치를 Run 사이에서 찾는다.
    private static TextPointer? PositionAt(Paragraph paragraph, int offset)
    {
        // An offset equal to a run's length resolves to the end of that run, not the start of the
        // next; it returns null when the offset exceeds all run text.
        foreach (var run in paragraph.Inlines.OfType<Run>())
        {
            if (offset <= run.Text.Length)
                return run.ContentStart.GetPositionAtOffset(offset);
            offset -= run.Text.Length;
        }
        return null;
    }

    private static FlowDocument NewDocument(Paragraph paragraph)
    {
        paragraph.Margin = new Thickness(0);
        var doc = new FlowDocument { PagePadding = new Thickness(0) };
        doc.Blocks.Add(paragraph);
        return doc;
    }

    // 서식 속성까지 딸려오지 않게 글자만 받는다.
    private void TokenInput_Pasting(object sender, DataObjectPastingEventArgs e)
    {
        // Prefers Unicode text and falls back to plain text.
        var text = e.DataObject.GetData(DataFormats.UnicodeText) as string
                   ?? e.DataObject.GetData(DataFormats.Text) as string;
        // The default paste is cancelled either way, so clipboard data without text inserts
        // nothing.
        e.CancelCommand();
        if (text == null) return;
        // Replacing the selection raises TextChanged, which recolors and decodes the pasted text.
        TokenInput.Selection.Text = text;
        TokenInput.CaretPosition = TokenInput.Selection.End;
    }

    private void SetToken(string text)
    {
        // The uncolored single-run document is recolored and decoded by the TextChanged path, not
        // here.
        TokenInput.Document = NewDocument(new Paragraph(new Run(text)));
    }

    private void Paste_Click(object sender, RoutedEventArgs e)
    {
        var text = Ui.PasteText();
        if (text != null) SetToken(text);
    }

    private void Clear_Click(object sender, RoutedEventArgs e) => SetToken("");

    // ── 디코드 ───────────────────────────────────────────
    private void Decode(string token)
    {
        var decoded = JwtDecoder.Decode(token);
        // Reset to muted on every decode because the failure branch may have switched it to the
        // danger color.
        TokenMeta.SetResourceReference(TextBlock.ForegroundProperty, "TextMutedBrush");

        if (decoded == null)
        {
            _header = _payload = _signature = "";
            SignatureOutput.Text = "";
            AlgorithmMeta.Text = "";
            IssuedMeta.Text = "";
            ExpiryChip.Visibility = Visibility.Collapsed;

            TokenMeta.Text = "";
            // An empty token shows no error; the hint text shown by RecolorAndDecode covers that
            // case.
            if (token.Length > 0)
            {
                TokenMeta.SetResourceReference(TextBlock.ForegroundProperty, "DangerBrush");
                TokenMeta.Text = "점(.)으로 나뉜 2~3 조각이어야 합니다";
            }
        }
        else
        {
            _header = decoded.Header;
            _payload = decoded.Payload;
            _signature = decoded.Signature;

            // N0 adds group separators, for example 1234 characters shows as "1,234자" under a
            // culture that uses commas.
            TokenMeta.Text = $"{token.Length:N0}자";
            // A two-part token has an empty signature and shows a placeholder instead.
            SignatureOutput.Text = decoded.Signature.Length > 0 ? decoded.Signature : "(서명 없음)";
            AlgorithmMeta.Text = decoded.Algorithm ?? "";
            IssuedMeta.Text = decoded.IssuedAt is { } issued
                ? $"발급 {issued.ToLocalTime():yyyy-MM-dd HH:mm:ss}" : "";
            ShowExpiry(decoded.Expires);
        }

        // The header is drawn with no query, hits or current match; the payload is drawn through
        // RefreshSearch so an open search is reapplied to the new payload.
        RenderJson(HeaderOutput, _header, 0, Array.Empty<int>(), -1);
        RefreshSearch();
    }

    private void ShowExpiry(DateTimeOffset? expires)
    {
        if (expires is not { } at) { ExpiryChip.Visibility = Visibility.Collapsed; return; }

        // Remaining time is measured once, at decode time, and the chip is not updated until the
        // token is decoded again.
        var left = at - DateTimeOffset.Now;
        var expired = left <= TimeSpan.Zero;
        ExpiryText.Text = $"만료 {at.ToLocalTime():yyyy-MM-dd HH:mm:ss} · " +
                          (expired ? "만료됨" : $"{Remaining(left)} 남음");
        ExpiryText.SetResourceReference(TextBlock.ForegroundProperty, expired ? "DangerBrush" : "SuccessBrush");
        ExpiryChip.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Truncates to the largest whole unit: 1 day 23 hours gives "1일", and 59 seconds gives "1분
    /// 미만".
    /// </summary>
    private static string Remaining(TimeSpan left) =>
        left.TotalDays >= 1 ? $"{(int)left.TotalDays}일"
        : left.TotalHours >= 1 ? $"{(int)left.TotalHours}시간"
        : left.TotalMinutes >= 1 ? $"{(int)left.TotalMinutes}분"
        : "1분 미만";

    // ── JSON 렌더 (문법 색 + 검색 하이라이트) ─────────────
    // 만들어진 Run을 돌려준다 — 검색 결과로 스크롤할 때 쓴다.
    //
    // Run 을 줄 단위로 나누고 줄바꿈은 LineBreak 로 넣는다.
    private enum Mark { None, Hit, Current }

    /// <summary>
    /// Token texts are assumed to join back into text, because segments are sliced from text by
    /// running offsets. For example, with query length 3, hits [5] and a token covering 4..10, it
    /// adds plain 4..5, highlighted 5..8 and plain 8..10.
    /// </summary>
    private static Run? RenderJson(RichTextBox box, string text, int queryLength, IReadOnlyList<int> hits, int current)
    {
        var paragraph = new Paragraph();
        Run? currentRun = null;
        var offset = 0;

        // 이 조각보다 앞에서 끝난 검색 결과는 건너뛴다
        var searchStart = 0;

        foreach (var token in JsonTools.Tokenize(text))
        {
            var brush = token.Kind switch
            {
                JsonTokenKind.PropertyName => "JsonPropertyBrush",
                JsonTokenKind.String => "JsonStringBrush",
                JsonTokenKind.Number => "JsonNumberBrush",
                JsonTokenKind.Literal => "JsonBooleanBrush",
                JsonTokenKind.Punctuation => "JsonPunctuationBrush",
                _ => null
            };
            var start = offset;
            var end = offset + token.Text.Length;
            offset = end;

            while (searchStart < hits.Count && hits[searchStart] + queryLength <= start) searchStart++;

            var segmentStart = start;
            // A match spanning several tokens is highlighted piece by piece, each token drawing
            // only its overlap with the match.
            for (var i = searchStart; i < hits.Count && hits[i] < end; i++)
            {
                var hitStart = Math.Max(hits[i], segmentStart);
                var hitEnd = Math.Min(hits[i] + queryLength, end);
                // Skips hits that do not overlap the part of the token still left to draw.
                if (hitEnd <= hitStart) continue;

                if (hitStart > segmentStart)
                    Add(text[segmentStart..hitStart], brush, Mark.None);

                Add(text[hitStart..hitEnd], brush, i == current ? Mark.Current : Mark.Hit);
                segmentStart = hitEnd;
            }

            if (segmentStart < end)
                Add(text[segmentStart..end], brush, Mark.None);
        }

        box.Document = NewDocument(paragraph);
        return currentRun;

        void Add(string segment, string? brushKey, Mark mark)
        {
            var lines = segment.Split('\n');
            for (var i = 0; i < lines.Length; i++)
            {
                if (i > 0) paragraph.Inlines.Add(new LineBreak());
                // Empty lines still add their LineBreak but no run.
                if (lines[i].Length == 0) continue;

                var run = new Run(lines[i]);
                // The current match replaces the syntax color with the primary colors instead of
                // layering on them.
                if (mark == Mark.Current)
                {
                    run.SetResourceReference(TextElement.BackgroundProperty, "PrimaryBrush");
                    run.SetResourceReference(TextElement.ForegroundProperty, "OnPrimaryBrush");
                    // Only the first piece is kept, so scrolling targets the start of a match
                    // split across runs or lines.
                    currentRun ??= run;
                }
                else
                {
                    if (brushKey != null)
                        run.SetResourceReference(TextElement.ForegroundProperty, brushKey);
                    if (mark == Mark.Hit)
                        run.SetResourceReference(TextElement.BackgroundProperty, "SearchHitBrush");
                }
                paragraph.Inlines.Add(run);
            }
        }
    }

    private void View_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Requires exactly Ctrl; Ctrl+Shift+F is not handled here.
        if (e.Key == Key.F && Keyboard.Modifiers == ModifierKeys.Control)
        {
            OpenSearch();
            e.Handled = true;
        }
    }

    private void SearchToggle_Click(object sender, RoutedEventArgs e)
    {
        if (SearchBar.Visibility == Visibility.Visible) CloseSearch();
        else OpenSearch();
    }

    private void OpenSearch()
    {
        SearchBar.Visibility = Visibility.Visible;
        SearchToggle.Tag = "active";
        SearchBox.Focus();
        SearchBox.SelectAll();
        // Reapplies any query still in the box when the bar is reopened.
        RefreshSearch();
    }

    private void CloseSearch()
    {
        SearchBar.Visibility = Visibility.Collapsed;
        SearchToggle.Tag = null;
        // With the bar hidden Query is empty, so this refresh clears the count and highlights.
        RefreshSearch();
    }

    private void SearchClose_Click(object sender, RoutedEventArgs e) => CloseSearch();
    private void SearchNext_Click(object sender, RoutedEventArgs e) => Step(1);
    private void SearchPrev_Click(object sender, RoutedEventArgs e) => Step(-1);

    private void SearchBox_TextChanged(object sender, TextChangedEventArgs e) => RefreshSearch();

    private void SearchBox_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape)
        {
            CloseSearch();
            e.Handled = true;
        }
        else if (e.Key == Key.Enter)
        {
            Step(Keyboard.Modifiers.HasFlag(ModifierKeys.Shift) ? -1 : 1);
            e.Handled = true;
        }
    }

    /// <summary>
    /// A hidden bar yields an empty query, which disables matching everywhere.
    /// </summary>
    private string Query => SearchBar.Visibility == Visibility.Visible ? SearchBox.Text : "";

    private void RefreshSearch()
    {
        var query = Query;
        _hits.Clear();
        if (query.Length > 0)
        {
            // The next search starts after the previous match, so matches never overlap: "aa" in
            // "aaa" gives only [0].
            int offset = _payload.IndexOf(query, StringComparison.OrdinalIgnoreCase);
            while (offset >= 0)
            {
                _hits.Add(offset);
                offset = _payload.IndexOf(query, offset + query.Length, StringComparison.OrdinalIgnoreCase);
            }
        }
        // Each refresh jumps back to the first match.
        _hitIndex = _hits.Count > 0 ? 0 : -1;
        ShowHits(query);
    }

    private void Step(int delta)
    {
        if (_hits.Count == 0) return;
        // Adding the count keeps the left side non-negative before %, so -1 from index 0 with 3
        // hits gives (0 - 1 + 3) % 3 = 2.
        _hitIndex = (_hitIndex + delta + _hits.Count) % _hits.Count;
        ShowHits(Query);
    }

    private void ShowHits(string query)
    {
        SearchCount.Text = query.Length == 0 ? "" : _hits.Count == 0 ? "없음" : $"{_hitIndex + 1}/{_hits.Count}";

        var current = RenderJson(PayloadOutput, _payload, query.Length, _hits, _hitIndex);
        if (current == null) return;

        // Forces layout of the new document so the character rectangle can be measured.
        PayloadOutput.UpdateLayout();
        var rect = current.ContentStart.GetCharacterRect(LogicalDirection.Forward);

        if (rect.IsEmpty) return;

        // Brings the match about a third of the way down: with a 300-high viewport and rect.Top
        // 450, the offset grows by 450 - 100 = 350.
        if (rect.Top < 0 || rect.Bottom > PayloadOutput.ViewportHeight) // 보이는 화면의 윗부분 넘기 or 보이는 화면의 아래 넘기
            PayloadOutput.ScrollToVerticalOffset(PayloadOutput.VerticalOffset + rect.Top - PayloadOutput.ViewportHeight / 3);
    }

    /// <summary>
    /// Line endings are normalized to the platform newline; the signature has none and is copied
    /// unchanged.
    /// </summary>
    private void CopyHeader_Click(object sender, RoutedEventArgs e) => Ui.Copy(_header.ReplaceLineEndings());
    private void CopyPayload_Click(object sender, RoutedEventArgs e) => Ui.Copy(_payload.ReplaceLineEndings());
    private void CopySignature_Click(object sender, RoutedEventArgs e) => Ui.Copy(_signature);
}
