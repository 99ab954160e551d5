/*
 * Moves a thumb element under whichever RadioButton in the tab panel is checked. It sets the
 * thumb's X translation relative to the host panel and its width to the tab's width. Checking a
 * tab animates the move, while resizing the host snaps the thumb into place without animation.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;

namespace FensaTia.Infrastructure;

/// <summary>
/// A segmented control's thumb: slides and resizes itself under the checked tab, and re-targets
/// when the host's size changes.
/// </summary>
internal static class SegmentedTabs
{
    public static void Attach(Panel host, Panel tabs, FrameworkElement indicator)
    {
        TranslateTransform transform = new();
        indicator.RenderTransform = transform;

        void Move(RadioButton target, bool animate)
        {
            // Wait until the first layout instead of snapping the thumb to the wrong place.
            if (!host.IsArrangeValid || target.ActualWidth <= 0)
            {
                // The move is deferred to Loaded priority and retried only if the tab is still
                // checked and has a measured width by then.
                if (target.IsVisible)
                    host.Dispatcher.BeginInvoke(DispatcherPriority.Loaded, new Action(() =>
                    { if (target.IsChecked == true && target.ActualWidth > 0) Move(target, false); }));
                return;
            }

            double x = target.TransformToAncestor(host).Transform(new Point()).X;
            // An unset Width is NaN and cannot be animated from, so the first placement always
            // snaps.
            if (!animate || double.IsNaN(indicator.Width))
            {
                // The animation has to be cleared first, because an active animation overrides the
                // local value set on the next line.
                transform.BeginAnimation(TranslateTransform.XProperty, null);
                transform.X = x;
                indicator.BeginAnimation(FrameworkElement.WidthProperty, null);
                indicator.Width = target.ActualWidth;
                return;
            }

            CubicEase ease = new() { EasingMode = EasingMode.EaseOut };
            Duration duration = TimeSpan.FromMilliseconds(150);
            // SnapshotAndReplace starts from the thumb's current animated position, so a click in
            // the middle of a slide turns smoothly toward the new tab.
            transform.BeginAnimation(TranslateTransform.XProperty,
                new DoubleAnimation(x, duration) { EasingFunction = ease }, HandoffBehavior.SnapshotAndReplace);
            indicator.BeginAnimation(FrameworkElement.WidthProperty,
                new DoubleAnimation(target.ActualWidth, duration) { EasingFunction = ease }, HandoffBehavior.SnapshotAndReplace);
        }

        foreach (RadioButton tab in tabs.Children.OfType<RadioButton>())
        {
            tab.Checked += (sender, _) => Move((RadioButton)sender, true);
        }

        host.SizeChanged += (_, _) =>
        {
            if (tabs.Children.OfType<RadioButton>().FirstOrDefault(tab => tab.IsChecked == true) is { } current)
                Move(current, false);
        };
    }
}
