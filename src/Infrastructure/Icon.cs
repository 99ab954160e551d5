using System.Windows;
using System.Windows.Media;

namespace FensaTia.Infrastructure;

/// <summary>
/// Attached path geometry for an icon drawn beside a control's text, so a shared template can
/// bind to it and no view needs its own icon template.
/// </summary>
public static class Icon
{
    /// <summary>
    /// No default metadata, so an element without the property has null and the template shows no
    /// icon.
    /// </summary>
    public static readonly DependencyProperty DataProperty =
        DependencyProperty.RegisterAttached("Data", typeof(Geometry), typeof(Icon));

    public static Geometry? GetData(DependencyObject element)
        => (Geometry?)element.GetValue(DataProperty);

    public static void SetData(DependencyObject element, Geometry? value)
        => element.SetValue(DataProperty, value);
}
