using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;

namespace FensaTia.Infrastructure;

/// <summary>
/// A short diagonal wipe across one panel instead of repainting it in place.
/// The new content is placed under a cover showing the old frame, which slides away,
/// so layout, scroll position and editor contents never change underneath the animation.
/// </summary>
internal static class ThemeWipe
{
    [DllImport("user32.dll")]
    private static extern uint GetDpiForSystem();

    /// <summary>
    /// True from the moment the cover is added until the slide completes.
    /// </summary>
    public static bool IsWiping { get; private set; }

    /// <param name="change">The change that the wipe reveals.</param>
    public static void Run(Panel host, Action change, bool reverse = false)
    {
        double width = host.ActualWidth, height = host.ActualHeight;
        // Skipped when animation is off, the panel is not in a window, or it has no area; the
        // change is then applied at once.
        if (!SystemParameters.ClientAreaAnimation ||
            Window.GetWindow(host) is not { } window || width < 1 || height < 1)
        {
            change();
            return;
        }

        DpiScale dpi = VisualTreeHelper.GetDpi(host);
        // The whole window is rendered in physical pixels, because a panel cannot be rendered
        // alone at its place in the window.
        RenderTargetBitmap whole = new(
            (int)Math.Round(window.ActualWidth * dpi.DpiScaleX),
            (int)Math.Round(window.ActualHeight * dpi.DpiScaleY),
            dpi.PixelsPerInchX, dpi.PixelsPerInchY, PixelFormats.Pbgra32);
        whole.Render(window);
        Point at = host.TransformToAncestor(window).Transform(new());
        // Clamped so the crop rectangle always lies inside the rendered bitmap.
        int left = Math.Clamp((int)Math.Round(at.X * dpi.DpiScaleX), 0, whole.PixelWidth - 1);
        int top = Math.Clamp((int)Math.Round(at.Y * dpi.DpiScaleY), 0, whole.PixelHeight - 1);
        CroppedBitmap old = new(whole, new Int32Rect(
            left, top,
            Math.Min((int)Math.Round(width * dpi.DpiScaleX), whole.PixelWidth - left),
            Math.Min((int)Math.Round(height * dpi.DpiScaleY), whole.PixelHeight - top)));

        // The feathered edge lies across the panel's diagonal and moves along it.
        Vector travel = new(width, height);
        travel.Normalize();
        // At right angles to the diagonal, so the feather line lies along the diagonal.
        Vector along = reverse ? new(travel.Y, -travel.X) : new(-travel.Y, travel.X);
        // Where the gradient's 160 DIP feather begins at rest.
        Point edge = reverse ? new(0, height) : new(width, 0);
        TranslateTransform move = new();
        Image cover = new()
        {
            Source = old,
            Stretch = Stretch.Fill,
            IsHitTestVisible = false,
            OpacityMask = new LinearGradientBrush(Colors.Transparent, Colors.Black,
                edge - along * 160, edge)
            {
                MappingMode = BrushMappingMode.Absolute,
                Transform = move
            }
        };
        // Kept above every child, including ones the change may add.
        Panel.SetZIndex(cover, int.MaxValue);

        // Every visual under the cover renders from a bitmap cache while it slides and is released afterwards.
        Action uncache = CacheWhileMoving(host.Children.OfType<UIElement>(), CacheScale(host));
        host.Children.Add(cover);
        IsWiping = true;
        // Runs after the cover is in place, so the user never sees the content change in place.
        change();

        // Far enough that the gradient's 160 DIP feather clears the panel along the diagonal.
        double far = 1 + 160 * Math.Sqrt(width * width + height * height) / (2 * width * height);

        // Starts on the next frame, once the cover and the changed content are rendered.
        EventHandler? start = null;
        start = (_, _) =>
        {
            // Unsubscribes first so this runs on exactly one frame.
            CompositionTarget.Rendering -= start;
            Duration time = TimeSpan.FromMilliseconds(400);
            SineEase ease = new() { EasingMode = EasingMode.EaseInOut };
            DoubleAnimation slideX = new(0, (reverse ? width : -width) * far, time) { EasingFunction = ease };
            DoubleAnimation slideY = new(0, (reverse ? -height : height) * far, time) { EasingFunction = ease };
            Timeline.SetDesiredFrameRate(slideX, 144);
            Timeline.SetDesiredFrameRate(slideY, 144);
            slideX.Completed += (_, _) =>
            {
                // Teardown hangs off the X animation alone; both have the same duration.
                host.Children.Remove(cover);
                uncache();
                IsWiping = false;
            };
            move.BeginAnimation(TranslateTransform.XProperty, slideX);
            move.BeginAnimation(TranslateTransform.YProperty, slideY);
        };
        CompositionTarget.Rendering += start;
    }

    private static double CacheScale(Visual visual)
    {
        double factor = 1;
        if (PresentationSource.FromVisual(visual)?.RootVisual is { } root && root != visual)
        {
            GeneralTransform to = visual.TransformToAncestor(root);
            // Length of a one-unit step after layout and render transforms, giving the panel's
            // scale relative to the root.
            factor = (to.Transform(new Point(1, 0)) - to.Transform(new Point())).Length;
        }
        // The cache renders at the system DPI, so scale by this monitor's DPI relative to it.
        return factor * VisualTreeHelper.GetDpi(visual).PixelsPerInchX / GetDpiForSystem();
    }

    private static Action CacheWhileMoving(IEnumerable<UIElement> elements, double scale)
    {
        var cached = new List<(UIElement Element, BitmapCache Cache)>();
        foreach (UIElement element in elements)
            if (element.CacheMode == null)
            {
                BitmapCache cache = new(scale) { SnapsToDevicePixels = true };
                element.CacheMode = cache;
                cached.Add((element, cache));
            }
        // Reset only the caches this wipe added.
        return () => { foreach (var (element, cache) in cached) if (element.CacheMode == cache) element.CacheMode = null; };
    }
}
