/*
 * Shows typed text in URL-escaped and URL-decoded form, with MD5, SHA-1, SHA-256 and SHA-512
 * digests of its UTF-8 bytes. It also hashes a dropped or picked file on a worker thread and shows
 * a GUID in a chosen format. Each edit updates the stats at once and schedules Recompute through a
 * Debouncer built with 150. Text hashing and file hashing share _hashVersion: each run increments
 * it, and a file result is shown only if no newer run has started since.
 */
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using FensaTia.Infrastructure;

namespace FensaTia.Views;

public partial class HashView : UserControl
{
    private readonly Debouncer _recompute;
    private Guid _guid = Guid.NewGuid();
    /// <summary>
    /// If a file run captures 3 and the user then types, Recompute raises this to 4, and the
    /// finished file result is discarded.
    /// </summary>
    private int _hashVersion;

    /// <summary>
    /// This order sets the row order in HashList, and ComputeFile pairs each row with its
    /// IncrementalHash by the same index.
    /// </summary>
    private static readonly (string Name, HashAlgorithmName Alg)[] Algorithms =
    [
        ("MD5", HashAlgorithmName.MD5),
        ("SHA-1", HashAlgorithmName.SHA1),
        ("SHA-256", HashAlgorithmName.SHA256),
        ("SHA-512", HashAlgorithmName.SHA512),
    ];

    public HashView()
    {
        InitializeComponent();
        _recompute = new Debouncer(150, Recompute);
        // Runs once directly so the encoded, decoded and hash fields are filled before the first
        // edit.
        Recompute();
        ShowGuid();
    }

    private void InputText_TextChanged(object sender, TextChangedEventArgs e)
    {
        InputMeta.Text = Ui.Stats(InputText.Text);
        _recompute.Kick();
    }

    private void Recompute()
    {
        var text = InputText.Text;

        EncodedText.Text = Uri.EscapeDataString(text);
        DecodedText.Text = WebUtility.UrlDecode(text);

        // Incrementing here also stops any file hash still in progress from replacing these rows
        // when it completes.
        _hashVersion++;
        HashMeta.Text = "UTF-8 바이트 기준";
        var bytes = System.Text.Encoding.UTF8.GetBytes(text);
        // For empty input each row is left blank instead of showing the digest of zero bytes.
        HashList.ItemsSource = Algorithms
            .Select(a => new HashRow(a.Name,
                text.Length == 0 ? "" : Convert.ToHexStringLower(CryptographicOperations.HashData(a.Alg, bytes))))
            .ToArray();
    }

    // 파일 하나를 한 번 읽어 네 해시를 함께 계산한다. 알고리즘마다 다시 읽으면 네 배의 I/O가 든다.
    private async Task HashFileAsync(string path)
    {
        if (Directory.Exists(path))
        {
            Ui.Toast("폴더는 해시를 구할 수 없습니다. 파일을 놓아 주십시오.");
            return;
        }

        // The captured value is compared after the await, because typing or another file may have
        // started a newer run by then.
        var version = ++_hashVersion;
        var name = Path.GetFileName(path);
        HashMeta.Text = name + " 계산 중…";
        // Placeholder rows keep the algorithm names visible while the values are still being
        // computed.
        HashList.ItemsSource = Algorithms.Select(a => new HashRow(a.Name, "")).ToArray();

        try
        {
            var (rows, length) = await Task.Run(() => ComputeFile(path));
            // Stale results are dropped silently, so the newer run's rows and meta text remain.
            if (version != _hashVersion) return;
            HashList.ItemsSource = rows;
            HashMeta.Text = $"{name} · {RestView.FormatSize(length)}";
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            if (version != _hashVersion) return;
            HashMeta.Text = "파일을 읽지 못했습니다";
            Ui.Toast("파일을 읽지 못했습니다: " + ex.Message);
        }
    }

    private static (HashRow[] Rows, long Length) ComputeFile(string path)
    {
        var hashes = Algorithms.Select(a => IncrementalHash.CreateHash(a.Alg)).ToArray();
        try
        {
            // Sharing ReadWrite and Delete lets the file be read while other processes still hold
            // it open for writing or deletion.
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete, 64 * 1024, FileOptions.SequentialScan);
            var buffer = new byte[1 << 20];
            long length = 0;
            int read;
            while ((read = stream.Read(buffer)) > 0)
            {
                length += read;
                // Every chunk goes to all four hashes, so the file is read only once whatever its
                // size.
                foreach (var h in hashes) h.AppendData(buffer, 0, read);
            }
            var rows = Algorithms.Select((a, i) => new HashRow(a.Name, Convert.ToHexStringLower(hashes[i].GetHashAndReset()))).ToArray();
            return (rows, length);
        }
        finally
        {
            foreach (var h in hashes) h.Dispose();
        }
    }

    private void View_PreviewDragOver(object sender, DragEventArgs e)
    {
        // 텍스트도 함께 놓이므로 FileDrop이 있을 때만 파일로 받는다 — 아니면 그대로 입력으로 두어 타이핑 경로와 섞이지 않게 한다.
        if (!e.Data.GetDataPresent(DataFormats.FileDrop)) return;
        e.Effects = DragDropEffects.Copy;
        e.Handled = true;
    }

    private async void View_PreviewDrop(object sender, DragEventArgs e)
    {
        // Only the first path is hashed when several files are dropped.
        if (e.Data.GetData(DataFormats.FileDrop) is not string[] paths || paths.Length == 0) return;
        e.Handled = true;
        await HashFileAsync(paths[0]);
    }

    private async void PickFile_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog { Title = "해시를 구할 파일" };
        // ShowDialog returns a nullable bool, and null is treated the same as a cancel.
        if (dialog.ShowDialog(Window.GetWindow(this)) ?? false)
            await HashFileAsync(dialog.FileName);
    }

    private void Paste_Click(object sender, RoutedEventArgs e)
    {
        var text = Ui.PasteText();
        if (text is not null) InputText.Text = text;
    }

    private void Clear_Click(object sender, RoutedEventArgs e) => InputText.Clear();

    private void CopyEncoded_Click(object sender, RoutedEventArgs e) => Ui.Copy(EncodedText.Text);

    private void CopyDecoded_Click(object sender, RoutedEventArgs e) => Ui.Copy(DecodedText.Text);

    private void CopyGuid_Click(object sender, RoutedEventArgs e) => Ui.Copy(GuidText.Text);

    private void CopyHash_Click(object sender, RoutedEventArgs e)
        => Ui.Copy(((FrameworkElement)sender).DataContext is HashRow row ? row.Value : null);

    // 보임만 바꾸는 옵션 — UUID는 _guid에 그대로 있으니 다시 그려서 형식과 대소문자만 고친다.
    private void ShowGuid()
    {
        // "N" gives 32 hex digits without hyphens, and "D" gives the 36-character hyphenated form.
        var text = _guid.ToString(NoHyphenOption.IsChecked == true ? "N" : "D");
        GuidText.Text = UpperOption.IsChecked == true ? text.ToUpperInvariant() : text;
    }

    private void NewGuid_Click(object sender, RoutedEventArgs e)
    {
        // Only this handler replaces the GUID; the option handlers just redraw the existing one.
        _guid = Guid.NewGuid();
        ShowGuid();
    }

    private void GuidOption_Changed(object sender, RoutedEventArgs e)
    {
        if (IsInitialized) ShowGuid(); // 컨트롤이 만들어지기 전에 불리므로 초기화 완료 뒤에만 다시 그린다.
    }

    private sealed record HashRow(string Name, string Value);
}
