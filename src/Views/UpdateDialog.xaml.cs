/*
 * Shows a release's version and notes and, on confirm, downloads and installs the package while
 * showing progress in the window. _busy covers the download and install and blocks Escape and
 * closing. A failure clears it, shows the error and offers a retry on the same button. The dialog
 * result is true only after Install returns, and false when the user declines.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using FensaTia.Services;

namespace FensaTia.Views;

/// <summary>
/// Update prompt: a release card in the app's theme, an in-window progress bar,
/// and a notes list with one entry per line of the release notes.
/// </summary>
internal partial class UpdateDialog : Window
{
    private readonly UpdateService.Release _release;
    /// <summary>
    /// While true, Escape is ignored and OnClosing refuses to close unless DialogResult is true.
    /// </summary>
    private bool _busy;

    public UpdateDialog(UpdateService.Release release)
    {
        InitializeComponent();

        _release = release;
        TitleText.Text = $"새 버전 v{release.Version}";
        // Each non-blank line of the notes, trimmed, becomes one list item.
        NoteList.ItemsSource = release.Notes.Split('\n',
            StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
    }

    private async void UpdateButton_Click(object sender, RoutedEventArgs e)
    {
        _busy = true;
        Footer.Visibility = Visibility.Collapsed;
        ProgressArea.Visibility = Visibility.Visible;
        ProgressLabel.Text = "다운로드 중…";

        // Progress captures the UI context here, so the callback may touch controls. Values are
        // fractions: 0.42 shows "42%" and fills 42% of the track.
        var progress = new Progress<double>(value =>
        {
            ProgressPercent.Text = $"{value:P0}";
            ProgressFill.Width = ProgressTrack.ActualWidth * value;
        });

        try
        {
            var download = await UpdateService.DownloadAsync(_release, progress);
            ProgressLabel.Text = "설치를 시작합니다…";
            UpdateService.Install(download);
            // Setting DialogResult closes the window, and OnClosing lets the close through because
            // the result is true.
            DialogResult = true;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException
            or IOException or UnauthorizedAccessException or InvalidDataException
            or Win32Exception)
        {
            // Clearing the flag lets Escape and closing work again after a failure.
            _busy = false;
            ProgressLabel.Text = "업데이트하지 못했습니다: " + ex.Message;
            ProgressPercent.Text = "";
            UpdateButton.Content = "다시 시도";
            Footer.Visibility = Visibility.Visible;
        }
    }

    private void LaterButton_Click(object sender, RoutedEventArgs e) => DialogResult = false;

    private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape && !_busy)
            DialogResult = false;
    }

    private void Header_MouseLeftButtonDown(object sender, MouseButtonEventArgs e) => DragMove();

    protected override void OnClosing(CancelEventArgs e)
    {
        // The download is not cancellable, and a half-downloaded package must not be
        // applied — keep the window open mid-download.
        e.Cancel = _busy && DialogResult is not true;
        base.OnClosing(e);
    }
}
