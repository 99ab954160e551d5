using System.Windows;
using System.Windows.Input;
using FensaTia.Services;

namespace FensaTia.Infrastructure;

/// <summary>
/// One font size for every code or text surface the user can touch, instead of the same XAML
/// literal repeated (and drifting apart) in every view.
/// </summary>
public static class EditorZoom
{
    /// <summary>
    /// Limits in device-independent units, enforced by Apply for both wheel input and direct calls.
    /// </summary>
    public const double MinSize = 9;
    public const double MaxSize = 28;

    /// <summary>Attach once to the scrolling host below the tool chrome.</summary>
    public static readonly DependencyProperty IsEnabledProperty =
        DependencyProperty.RegisterAttached("IsEnabled", typeof(bool), typeof(EditorZoom),
            new PropertyMetadata(false, OnIsEnabledChanged));

    public static bool GetIsEnabled(DependencyObject element)
        => (bool)element.GetValue(IsEnabledProperty);

    public static void SetIsEnabled(DependencyObject element, bool value)
        => element.SetValue(IsEnabledProperty, value);

    private static void OnIsEnabledChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not UIElement element)
            return;
        // Removing before adding keeps the handler from being attached twice when the value is set
        // again.
        element.PreviewMouseWheel -= OnPreviewMouseWheel;
        if ((bool)e.NewValue)
            element.PreviewMouseWheel += OnPreviewMouseWheel;
    }

    private static void OnPreviewMouseWheel(object sender, MouseWheelEventArgs e)
    {
        // Only Ctrl alone zooms; Ctrl+Shift or other combinations scroll as usual.
        if (Keyboard.Modifiers != ModifierKeys.Control)
            return;

        // Keeps the zoom gesture from also scrolling the text.
        e.Handled = true;
        // One step per wheel notch whatever the Delta size, so a high-resolution wheel steps once
        // per event.
        Apply(AppSettings.Current.EditorFontSize + (e.Delta > 0 ? 1 : -1));
    }

    public static void Apply(double size)
    {
        size = Math.Clamp(size, MinSize, MaxSize);

        // Resizes every surface bound to the shared resource.
        Application.Current.Resources["EditorFontSize"] = size;

        // The resource is set even when the size is unchanged, so a call at startup still applies
        // the stored size.
        if (AppSettings.Current.EditorFontSize == size)
            return;
        AppSettings.Current.EditorFontSize = size;
        AppSettings.Save();
    }
}
