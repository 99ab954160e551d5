/*
 * Loads an image from a file, the clipboard or a dropped file, shows it with its pixel size,
 * encodes it as PNG and passes it to OcrEngine.ExtractAsync, then puts the recognized text and its
 * stats in the result box. LoadFileAsync and PasteAsync both end in LoadAsync. Each run takes a
 * number from _runVersion, and it applies progress messages, results, errors and the clearing of
 * _busy only while that number is still current. A later load or Clear_Click therefore silently
 * discards an older run's outcome. _busy stops the result box's TextChanged handler from
 * overwriting the status while a run is in progress.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Imaging;

using FensaTia.Infrastructure;
using FensaTia.Services;

namespace FensaTia.Views;

/// <summary>이미지에서 글자를 뽑아낸다. 일을 시킨 순서와 그림이 다를 수 있으니, 마지막 요청만 받아들인다.</summary>
public partial class OcrView
{
    /// <summary>
    /// Incremented by each LoadAsync and by Clear_Click, and each run compares its captured value
    /// against it.
    /// </summary>
    private int _runVersion;

    public OcrView()
    {
        InitializeComponent();
        // 열어 둔 채 페이지만 번갈아 오가도 키가 닿아야 한다.
        IsVisibleChanged += (_, _) =>
        {
            if (IsVisible)
            {
                // Focus is queued rather than called inline, so it runs after this visibility
                // handler has returned.
                Dispatcher.BeginInvoke(
                    new Func<bool>(Focus),
                    System.Windows.Threading.DispatcherPriority.Input);
            }
        };
    }

    // 비어 있을 때는 밑그림의 클릭을 받지 않아 포커스가 움직이지 않는다.
    private void ImageArea_MouseLeftButtonDown(object sender, MouseButtonEventArgs e) => Focus();

    private async Task LoadAsync(BitmapSource image)
    {
        // Example: load A takes 1 and load B takes 2. When A's extraction finishes, 1 != 2, so A's
        // text is dropped.
        int version = ++_runVersion;
        Preview.Source = image;
        EmptyText.Visibility = Visibility.Collapsed;
        // A resource reference keeps following theme changes, and Clear_Click later replaces it
        // with a fixed brush.
        ImageArea.SetResourceReference(
            Border.BackgroundProperty,
            "PanelSoftBrush");
        ImageMeta.Text = $"{image.PixelWidth:N0} × {image.PixelHeight:N0}";

        ResultText.Clear();
        ShowStatus("추출 중…");
        // While this is set, the TextChanged fired by assigning ResultText.Text below does not
        // write stats, and the final status is set explicitly afterwards.
        _busy = true;
        try
        {
            byte[] png = ClipboardImage.ToPng(image);
            // Progress<T> posts callbacks to the context it was created on, here the UI thread,
            // and it ignores messages from a superseded run.
            var status = new Progress<string>(message =>
            {
                if (version == _runVersion)
                {
                    ShowStatus(message);
                }
            });

            string text = await OcrEngine.ExtractAsync(png, status);
            // A newer load or a clear happened during the await, so the screen belongs to that
            // newer state.
            if (version != _runVersion)
            {
                return;
            }

            ResultText.Text = text;
            ShowStatus(text.Length == 0
                ? "글자를 찾지 못했습니다"
                : Ui.Stats(text));
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            // 토스트+상태 줄로 둘 다 알린다.
            if (version == _runVersion)
            {
                ShowStatus("추출하지 못했습니다", "DangerBrush");
                Ui.Toast($"글을 추출하지 못했습니다: {ex.Message}");
            }
        }
        finally
        {
            // Only the current run may reset _busy, because a stale run finishing must not clear
            // the flag a newer run has set.
            if (version == _runVersion)
            {
                _busy = false;
            }
        }
    }

    private void ShowStatus(string text, string brushKey = "TextMutedBrush")
    {
        StatusText.Text = text;
        StatusText.SetResourceReference(TextBlock.ForegroundProperty, brushKey);
    }

    private async Task LoadFileAsync(string path)
    {
        BitmapSource image;
        try
        {
            // Only these file errors become a toast, and any other exception propagates.
            image = ClipboardImage.FromFile(path);
        }
        catch (Exception error) when (
            error is System.IO.IOException or NotSupportedException
            or UnauthorizedAccessException or System.IO.FileFormatException)
        {
            Ui.Toast($"이미지를 열지 못했습니다: {error.Message}");
            return;
        }

        await LoadAsync(image);
    }

    private async Task PasteAsync()
    {
        BitmapSource? image;
        try
        {
            // 클립보드에서 직접 꺼낸다.
            image = ClipboardImage.FromClipboard();
        }
        catch (Exception error) when (error is System.Runtime.InteropServices.COMException
                                      or System.Runtime.InteropServices.ExternalException)
        {
            // 다른 앱이 클립보드를 잡고 있는 순간은 언제라도 난다. 한 번 다시 누를 말은 준다.
            Ui.Toast("클립보드를 읽지 못했습니다. 잠시 뒤 다시 시도해 주십시오."); return;
        }

        // A null result is treated as no image on the clipboard.
        if (image is null)
        {
            Ui.Toast("클립보드에 이미지가 없습니다");
            return;
        }

        await LoadAsync(image);
    }

    // 결과칸 밖에서 친 Ctrl+V 만 받아 그림을 붙여 넣는다. 결과칸에서는 글상자가 그대로 받는다.
    private async void View_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Modifiers must equal Control exactly, so Ctrl+Shift+V is ignored, and inside the result
        // box the key is left to the text box.
        if (e.Key != Key.V
            || Keyboard.Modifiers != ModifierKeys.Control
            || ResultText.IsKeyboardFocusWithin)
        {
            return;
        }

        // This is set before the await, because once the handler yields the event routing has
        // already finished.
        e.Handled = true;
        await PasteAsync();
    }

    private void View_PreviewDragOver(object sender, DragEventArgs e)
    {
        if (!e.Data.GetDataPresent(DataFormats.FileDrop))
        {
            return;
        }

        // 그림 파일이 하나라도 있으면 받는다.
        e.Effects = e.Data.GetData(DataFormats.FileDrop) is string[] files
                    && files.Any(ClipboardImage.IsImageFile)
            ? DragDropEffects.Copy
            : DragDropEffects.None;
        // The event is marked handled so the effect chosen here stands for this drag.
        e.Handled = true;
    }

    private async void View_PreviewDrop(object sender, DragEventArgs e)
    {
        if (e.Data.GetData(DataFormats.FileDrop) is not string[] files)
        {
            return;
        }

        // 첫 장만 연다.
        e.Handled = true;
        // Non-image files are skipped, and if none qualify the drop is still handled but nothing
        // loads.
        string? first = files.FirstOrDefault(ClipboardImage.IsImageFile);
        if (first is not null)
        {
            await LoadFileAsync(first);
        }
    }

    private async void Paste_Click(object sender, RoutedEventArgs e)
        => await PasteAsync();

    private async void Open_Click(object sender, RoutedEventArgs e)
    {
        // If Extensions held ".png" and ".jpg", the filter would read "이미지|*.png;*.jpg|모든 파일|*.*".
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Title = "글을 추출할 이미지",
            Filter = "이미지|"
                     + string.Join(";", ClipboardImage.Extensions.Select(static x => "*" + x))
                     + "|모든 파일|*.*"
        };
        // ShowDialog returns a nullable bool, and only true means a file was chosen.
        if (dialog.ShowDialog(Window.GetWindow(this)) == true)
        {
            await LoadFileAsync(dialog.FileName);
        }
    }

    private void Clear_Click(object sender, RoutedEventArgs e)
    {
        _runVersion++;   // 돌던 추출은 무시한다
        // This is reset here because the abandoned run no longer matches _runVersion and will not
        // reset it.
        _busy = false;
        Preview.Source = null;
        EmptyText.Visibility = Visibility.Visible;
        // A fixed brush replaces the theme reference that LoadAsync set.
        ImageArea.Background = System.Windows.Media.Brushes.Transparent;
        ImageMeta.Text = "";
        ResultText.Clear();
        ShowStatus("");
    }

    private bool _busy;

    /// <summary>
    /// User edits made outside a run refresh the stats, while emptying the box leaves the previous
    /// status.
    /// </summary>
    private void ResultText_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (!_busy && ResultText.Text.Length > 0)
        {
            ShowStatus(Ui.Stats(ResultText.Text));
        }
    }

    /// <summary>
    /// Copies whatever the box holds, including the user's own edits.
    /// </summary>
    private void Copy_Click(object sender, RoutedEventArgs e)
        => Ui.Copy(ResultText.Text);
}
