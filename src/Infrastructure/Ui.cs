using System.Windows;
using FensaTia.Views;

namespace FensaTia.Infrastructure;

/// <summary>Small helpers every tool needs and should not each reinvent.</summary>
internal static class Ui
{
    /// <summary>The line/character footer under a text pane: "3줄 · 42자", "" for an empty value.</summary>
    public static string Stats(string text)
        => text.Length == 0 ? "" : $"{text.Count(c => c == '\n') + 1:N0}줄 · {text.Length:N0}자";

    /// <summary>Clipboard text, or null when the clipboard is busy or holds something else, so a
    /// refused read can never report an empty paste that the user never pasted.</summary>
    public static string? PasteText()
    {
        try
        { return Clipboard.ContainsText() ? Clipboard.GetText() : null; }
        catch (System.Runtime.InteropServices.COMException)
        {
            // The clipboard can be held by another process; the user is told instead of getting an
            // empty paste.
            Toast("클립보드를 읽지 못했습니다. 잠시 뒤 다시 시도해 주십시오.");
            return null;
        }
    }

    /// <summary>Copies with confirmation, and never leaves a tool silent when another process
    /// holds the clipboard at that moment.</summary>
    public static void Copy(string? text)
    {
        // Nothing to copy, so the clipboard is left as it is and no confirmation is shown.
        if (string.IsNullOrEmpty(text))
            return;
        // Four tries 40 ms apart, blocking the UI thread for at most about 160 ms.
        for (int attempt = 0; attempt < 4; attempt++)
        {
            try
            {
                // True keeps the text on the clipboard after this app exits.
                Clipboard.SetDataObject(text, true);
                Toast("복사되었습니다");
                return;
            }
            catch (System.Runtime.InteropServices.COMException)
            { System.Threading.Thread.Sleep(40); }
        }
        Toast("클립보드를 사용할 수 없습니다. 잠시 뒤 다시 시도해 주십시오.");
    }

    /// <summary>The main window's transient status message.</summary>
    public static void Toast(string message)
        => (Application.Current?.MainWindow as MainWindow)?.ShowToast(message);
}
