/*
 * Stores each tool's inputs in one string dictionary, which is loaded from a JSON file in the data
 * folder the first time the class is used and written back only when Save is called. Restore and
 * Capture walk the same named, editable controls in a view's logical tree and key each one as
 * "tool.ElementName", so a control's name is its storage identity. Watch debounces change events
 * and then runs a save action supplied by the caller.
 */
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using FensaTia.Services;

namespace FensaTia.Infrastructure;

/// <summary>Per-tool inputs that are kept between visits and between runs.</summary>
internal static class Drafts
{
    private static readonly string FilePath = Path.Combine(AppSettings.DataFolder, "drafts.json");
    /// <summary>
    /// This must come after FilePath, because static initialisers run in declaration order and Load
    /// reads FilePath.
    /// </summary>
    private static readonly Dictionary<string, string> Values = Load();

    public static string? Get(string key)
        => Values.GetValueOrDefault(key);

    public static void Set(string key, string value)
        => Values[key] = value;

    /// <summary>
    /// Every named input in the tool's view, keyed by tool + element name.
    /// </summary>
    public static void Restore(string tool, DependencyObject view)
    {
        foreach (FrameworkElement element in Editable(view))
        {
            // A control with no stored value keeps whatever the view set, so a newly added input
            // starts from its XAML default.
            if (!Values.TryGetValue(tool + "." + element.Name, out string? value))
                continue;
            switch (element)
            {
                case TextBox textBox:
                    textBox.Text = value;
                    break;
                case RichTextBox editor:
                    new TextRange(editor.Document.ContentStart, editor.Document.ContentEnd).Text = value;
                    break;
                case ToggleButton toggle:
                    toggle.IsChecked = value == bool.TrueString;
                    break;
                // A stored index past the current item count is ignored, for example 5 when the
                // list now has 3 items; a stored -1 clears the selection.
                case ComboBox comboBox when int.TryParse(value, out int index) && index < comboBox.Items.Count:
                    comboBox.SelectedIndex = index;
                    break;
            }
        }
    }

    public static void Capture(string tool, DependencyObject view)
    {
        foreach (FrameworkElement element in Editable(view))
        {
            string key = tool + "." + element.Name;
            // Every control found gets a value, so any existing key is overwritten. RichTextBox
            // text loses its trailing whitespace, and a toggle in the indeterminate state is
            // stored as "False".
            Values[key] = element switch
            {
                TextBox textBox => textBox.Text,
                RichTextBox editor => new TextRange(editor.Document.ContentStart, editor.Document.ContentEnd).Text.TrimEnd(),
                ToggleButton toggle => (toggle.IsChecked ?? false).ToString(),
                ComboBox comboBox => comboBox.SelectedIndex.ToString(),
                _ => ""
            };
        }
    }

    /// <summary>Debounces these inputs and calls save once they stop changing.</summary>
    public static void Watch(UIElement view, Action save)
    {
        Debouncer debouncer = new(800, save);
        // Handlers on the view receive these routed events as they bubble up from any descendant,
        // and each event restarts the 800 ms wait.
        view.AddHandler(TextBoxBase.TextChangedEvent, new TextChangedEventHandler((_, _) => debouncer.Kick()));
        view.AddHandler(ToggleButton.CheckedEvent, new RoutedEventHandler((_, _) => debouncer.Kick()));
        view.AddHandler(ToggleButton.UncheckedEvent, new RoutedEventHandler((_, _) => debouncer.Kick()));
        view.AddHandler(ComboBox.SelectionChangedEvent, new SelectionChangedEventHandler((_, _) => debouncer.Kick()));
    }

    public static void Save()
    {
        try
        {
            // A failed write is dropped silently, but the values stay in memory, so the next Save
            // writes them all again.
            SafeFile.WriteAllText(FilePath, JsonSerializer.Serialize(Values));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        { }
    }

    private static Dictionary<string, string> Load()
    {
        try
        {
            // A missing file, a read error, malformed JSON or a JSON null each yield an empty
            // dictionary.
            return File.Exists(FilePath) ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(FilePath)) ?? [] : new();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        { return new(); }
    }

    private static IEnumerable<FrameworkElement> Editable(DependencyObject node)
    {
        foreach (DependencyObject child in LogicalTreeHelper.GetChildren(node).OfType<DependencyObject>())
        {
            // TextBoxBase covers both TextBox and RichTextBox. Read-only and unnamed controls are
            // skipped, but the walk still descends into their children.
            if (child is FrameworkElement { Name.Length: > 0 } element &&
                element is TextBoxBase { IsReadOnly: false } or ToggleButton or ComboBox)
                yield return element;
            foreach (FrameworkElement descendant in Editable(child))
                yield return descendant;
        }
    }
}
