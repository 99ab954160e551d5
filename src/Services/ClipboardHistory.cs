using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Interop;

namespace FensaTia.Services;

/// <summary>
/// Watches the system clipboard and keeps the text the user copied, capped at
/// 50 entries and seven days, persisted to disk.
/// </summary>
internal static class ClipboardHistory
{
    public static ObservableCollection<ClipboardItem> Items { get; } = [];

    private static readonly string FilePath = Path.Combine(AppSettings.DataFolder, "clipboard.json");

    /// <summary>Entries older than this are dropped on load and on capture.</summary>
    private static readonly TimeSpan MaxAge = TimeSpan.FromDays(7);
    private const int MaxItems = 50;
    private const int MaxTextLength = 50000;
    private const int WmClipboardUpdate = 0x031D;

    /// <summary>Begins monitoring from the given window's message loop.</summary>
    public static void Start(Window window)
    {
        Load();
        var hwnd = new WindowInteropHelper(window).EnsureHandle();
        // The hook always returns zero without setting handled, so other handlers still see every
        // message.
        HwndSource.FromHwnd(hwnd)!.AddHook((IntPtr source, int message, IntPtr wParam, IntPtr lParam, ref bool handled) =>
        {
            if (message == WmClipboardUpdate)
                Capture();
            return IntPtr.Zero;
        });
        // The hook must be installed before the listener is registered so no update message is
        // missed.
        AddClipboardFormatListener(hwnd);
    }

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool AddClipboardFormatListener(IntPtr hwnd);

    private static async void Capture()
    {
        // A short wait lets the copying application finish placing all its formats before the
        // clipboard is read.
        await System.Threading.Tasks.Task.Delay(80);
        try
        {
            var data = Clipboard.GetDataObject();
            if (data is null || IsExcluded(data))
                return;
            if (data.GetData(DataFormats.UnicodeText) is string text)
                Add(text);
        }
        catch (Exception ex) when (ex is ExternalException or OutOfMemoryException)
        {
            // Clipboard contention only — the next copy retries.
        }
    }

    /// <summary>Whether the source asked clipboard monitors or history to skip this copy.</summary>
    private static bool IsExcluded(IDataObject data)
    {
        const string IgnoreFormat = "ExcludeClipboardContentFromMonitorProcessing";
        const string ViewerIgnoreFormat = "Clipboard Viewer Ignore";
        if (data.GetDataPresent(IgnoreFormat) || data.GetDataPresent(ViewerIgnoreFormat))
            return true;

        // Windows' own notification that a copy must not enter cloud or history sync.
        const string NoHistoryFormat = "CanIncludeInClipboardHistory";
        // Excluded only when the flag is present as at least four bytes reading zero; any other
        // value is kept.
        return data.GetData(NoHistoryFormat) is MemoryStream noHistory
            && noHistory.Length >= 4
            && BitConverter.ToInt32(noHistory.ToArray(), 0) == 0;
    }

    public static void Add(string text)
    {
        // Whitespace-only text and text over 50,000 characters are never stored.
        if (string.IsNullOrWhiteSpace(text) || text.Length > MaxTextLength)
            return;

        var existing = -1;
        // Stops at the first match; entries are unique, so at most one exists.
        for (var i = 0; i < Items.Count && existing < 0; i++)
        {
            if (Items[i].Text == text)
                existing = i;
        }
        if (existing >= 0)
        {
            // A repeat copy updates the existing entry instead of adding a duplicate.
            Items[existing].CopiedAt = DateTime.Now;
            if (existing > 0)
                Items.Move(existing, 0); // refresh "time ago" and favor the newest copy
        }
        else
        {
            Items.Insert(0, new ClipboardItem { Text = text, CopiedAt = DateTime.Now });
        }

        // Runs on every capture so the 50-entry and seven-day limits always hold after an add.
        Prune();
        Save();
    }

    public static void Remove(ClipboardItem item)
    {
        if (Items.Remove(item))
            Save();
    }

    public static void Clear()
    {
        Items.Clear();
        Save();
    }

    /// <summary>Drops entries past the 7-day window, then any beyond the newest 50.</summary>
    private static void Prune()
    {
        // Walk backwards so removals don't shift the indices still to visit.
        var cutoff = DateTime.Now - MaxAge;
        for (var i = Items.Count - 1; i >= 0; i--)
        {
            // Past index 49, any entry is beyond the newest 50 and is removed whatever its age.
            if (i >= MaxItems || Items[i].CopiedAt < cutoff)
                Items.RemoveAt(i);
        }
    }

    private static void Load()
    {
        try
        {
            if (!File.Exists(FilePath))
                return;
            foreach (var item in JsonSerializer.Deserialize<System.Collections.Generic.List<ClipboardItem>>(
                         File.ReadAllText(FilePath)) ?? [])
                Items.Add(item);
            // The saved file may hold entries that aged out while the app was closed.
            Prune();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            // Start fresh.
        }
    }

    private static void Save()
    {
        try
        {
            SafeFile.WriteAllText(FilePath, JsonSerializer.Serialize(Items));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // History not being persisted is non-fatal.
        }
    }
}
