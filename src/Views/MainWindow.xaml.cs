using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using FensaTia.Infrastructure;
using FensaTia.Services;

namespace FensaTia.Views;

/// <summary>
/// 도구 막대와 본문, 테마·고정·알림을 묶는 주 창. 닫으면 숨기고, 트레이의 "종료"로만 끝난다.
/// </summary>
public partial class MainWindow : Window
{
    /// <summary>
    /// Views are made on the first visit and kept, so going back to a tool finds it as it was left.
    /// </summary>
    private readonly Dictionary<string, UserControl> _views = [];
    private readonly DispatcherTimer _toastTimer = new() { Interval = TimeSpan.FromSeconds(2.5) };
    /// <summary>Set by ExitApp, so closing stops hiding the window and lets the app end.</summary>
    private bool _exiting;

    public MainWindow()
    {
        InitializeComponent();
        _toastTimer.Tick += (_, _) =>
        {
            _toastTimer.Stop();
            ToastBar.Visibility = Visibility.Collapsed;
        };

        Topmost = AppSettings.Current.Topmost;
        PinToggle.IsChecked = Topmost;
        DarkToggle.IsChecked = ThemeService.IsDark(ThemeService.Current);

        // The rail keeps the saved order first, then the rest as declared; hidden tools are left out.
        var order = AppSettings.Current.RailOrder;
        var buttons = Rail.Children.OfType<RadioButton>().ToList();
        Rail.Children.Clear();
        foreach (var button in buttons.OrderBy(b => order.IndexOf(KeyOf(b)) is var i and >= 0 ? i : int.MaxValue))
        {
            if (!AppSettings.Current.HiddenTools.Contains(KeyOf(button)))
                Rail.Children.Add(button);
        }

        var tools = Rail.Children.OfType<RadioButton>().ToList();
        var start = tools.FirstOrDefault(b => KeyOf(b) == AppSettings.Current.LastTool) ?? tools.FirstOrDefault();
        if (start != null)
            start.IsChecked = true;
    }

    private static string KeyOf(RadioButton button) => (string)button.Tag;

    private void Tool_Checked(object sender, RoutedEventArgs e)
    {
        var button = (RadioButton)sender;
        var key = KeyOf(button);
        if (!_views.TryGetValue(key, out var view))
        {
            view = CreateView(key);
            _views[key] = view;
            Drafts.Restore(key, view);
            Drafts.Watch(view, () =>
            {
                Drafts.Capture(key, view);
                Drafts.Save();
            });
        }

        ToolTitle.Text = (string)button.Content;
        ToolHost.Content = view;
        AppSettings.Current.LastTool = key;
        AppSettings.Save();
    }

    private static UserControl CreateView(string key) => key switch
    {
        "json" => new FormatView(FormatKind.Json),
        "xml" => new FormatView(FormatKind.Xml),
        "base64" => new Base64View(),
        "jwt" => new JwtView(),
        "hash" => new HashView(),
        "regex" => new RegexView(),
        "compare" => new TextCompareView(),
        "rest" => new RestView(),
        "ocr" => new OcrView(),
        "clipboard" => new ClipboardView(),
        _ => throw new ArgumentOutOfRangeException(nameof(key), key, null)
    };

    // ── 테마 ─────────────────────────────────────────────
    private void ThemeButton_Click(object sender, RoutedEventArgs e)
    {
        var menu = new ContextMenu { PlacementTarget = ThemeButton };
        foreach (var option in ThemeService.Options)
        {
            var header = new StackPanel();
            header.Children.Add(new TextBlock { Text = option.Label });
            header.Children.Add(new TextBlock { Text = option.Description, FontSize = 11, Opacity = 0.7 });
            var item = new MenuItem { Header = header, IsChecked = option.Key == ThemeService.Current };
            item.Click += (_, _) => ApplyTheme(option.Key);
            menu.Items.Add(item);
        }
        menu.IsOpen = true;
    }

    private void DarkToggle_Click(object sender, RoutedEventArgs e)
    {
        var dark = ThemeService.IsDark(ThemeService.Current);
        ApplyTheme(ThemeService.DefaultFor(!dark, dark ? AppSettings.Current.LightTheme : AppSettings.Current.DarkTheme));
    }

    private void ApplyTheme(string key)
    {
        // A second change while the cover is still sliding would capture a half-wiped frame.
        if (!ThemeWipe.IsWiping)
        {
            var dark = ThemeService.IsDark(key);
            ThemeWipe.Run(WipeHost, () => ThemeService.Apply(key), reverse: !dark);
            AppSettings.Current.Theme = ThemeService.Current;
            if (dark)
                AppSettings.Current.DarkTheme = ThemeService.Current;
            else
                AppSettings.Current.LightTheme = ThemeService.Current;
            AppSettings.Save();
        }
        // The check box flips itself on click, so it is set back to what is really applied.
        DarkToggle.IsChecked = ThemeService.IsDark(ThemeService.Current);
    }

    // ── 고정·알림 ────────────────────────────────────────
    private void PinToggle_Click(object sender, RoutedEventArgs e)
    {
        Topmost = PinToggle.IsChecked == true;
        AppSettings.Current.Topmost = Topmost;
        AppSettings.Save();
    }

    /// <summary>Shows the message over the bottom of the window; a new one replaces the one showing.</summary>
    public void ShowToast(string message)
    {
        ToastText.Text = message;
        ToastBar.Visibility = Visibility.Visible;
        _toastTimer.Stop();
        _toastTimer.Start();
    }

    // ── 업데이트·종료 ────────────────────────────────────
    private async void Window_Loaded(object sender, RoutedEventArgs e)
    {
        var release = await UpdateService.CheckAsync();
        // True means the installer was started; it needs this process gone to replace the files.
        if (release != null && new UpdateDialog(release) { Owner = this }.ShowDialog() == true)
            ExitApp();
    }

    /// <summary>Closing only hides the window; the tray icon brings it back.</summary>
    protected override void OnClosing(CancelEventArgs e)
    {
        if (!_exiting)
        {
            e.Cancel = true;
            Hide();
        }
        base.OnClosing(e);
    }

    /// <summary>Keeps every open tool's inputs, then really ends the program.</summary>
    public void ExitApp()
    {
        foreach (var (key, view) in _views)
            Drafts.Capture(key, view);
        Drafts.Save();
        _exiting = true;
        Application.Current.Shutdown();
    }
}
