/*
 * Registers four attached image properties, one each for the normal, hover, pressed and selected
 * states, with typed getters and setters. Markup can store these per-state bitmaps on any element
 * for a style or template to read. None of the registrations gives metadata, so each property
 * defaults to null until something sets it.
 */
using System.Windows;
using System.Windows.Media;

namespace TelleMex.App.Starter;

/// <summary>
/// Attached image states of the bitmap buttons.
/// </summary>
public static class StarterImages
{
    public static readonly DependencyProperty NormalProperty =
        DependencyProperty.RegisterAttached("Normal", typeof(ImageSource), typeof(StarterImages));

    public static readonly DependencyProperty HoverProperty =
        DependencyProperty.RegisterAttached("Hover", typeof(ImageSource), typeof(StarterImages));

    public static readonly DependencyProperty PressedProperty =
        DependencyProperty.RegisterAttached("Pressed", typeof(ImageSource), typeof(StarterImages));

    public static readonly DependencyProperty SelectedProperty =
        DependencyProperty.RegisterAttached("Selected", typeof(ImageSource), typeof(StarterImages));



    /// <summary>
    /// An unset property returns its null default, which the nullable cast passes through. Each
    /// setter stores a local value, which takes precedence over values from style setters.
    /// </summary>
    public static ImageSource? GetNormal(DependencyObject o) => (ImageSource?)o.GetValue(NormalProperty);
    public static void SetNormal(DependencyObject o, ImageSource? v) => o.SetValue(NormalProperty, v);
    public static ImageSource? GetHover(DependencyObject o) => (ImageSource?)o.GetValue(HoverProperty);
    public static void SetHover(DependencyObject o, ImageSource? v) => o.SetValue(HoverProperty, v);
    public static ImageSource? GetPressed(DependencyObject o) => (ImageSource?)o.GetValue(PressedProperty);
    public static void SetPressed(DependencyObject o, ImageSource? v) => o.SetValue(PressedProperty, v);
    public static ImageSource? GetSelected(DependencyObject o) => (ImageSource?)o.GetValue(SelectedProperty);
    public static void SetSelected(DependencyObject o, ImageSource? v) => o.SetValue(SelectedProperty, v);
}
