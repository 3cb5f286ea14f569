/*
 * Three WPF value converters turn bools into visibility, negate bools, and map a server state to
 * one of three shared brushes for bindings in markup.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;

namespace TelleMex.App.Starter;

// Converters for the starter markup.

public sealed class BoolToVisibilityConverter : IValueConverter
{
    public bool Invert { get; set; }
    /// <summary>
    /// The XOR with Invert flips the result, and a non-bool value counts as false, so the element
    /// collapses unless Invert is set.
    /// </summary>
    public object Convert(object value, Type targetType, object? parameter, CultureInfo culture)
        => (value is bool b && b) ^ Invert ? Visibility.Visible : Visibility.Collapsed;
    /// <summary>
    /// Only Visible maps back to true before the XOR, so Hidden and Collapsed both read as false.
    /// </summary>
    public object ConvertBack(object value, Type targetType, object? parameter, CultureInfo culture)
        => (value is Visibility v && v == Visibility.Visible) ^ Invert;
}

public sealed class InvertBoolConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object? parameter, CultureInfo culture)
        => !(value is bool b && b);
    public object ConvertBack(object value, Type targetType, object? parameter, CultureInfo culture)
        => !(value is bool b && b);
}

/// <summary>Online green / offline red / anything else orange.</summary>
public sealed class ServerStateToBrushConverter : IValueConverter
{
    private static readonly Brush Online = Frozen("#3ECF6E");
    private static readonly Brush Offline = Frozen("#E0806E");
    private static readonly Brush Checking = Frozen("#F0A43A");

    /// <summary>
    /// Freezing makes each brush read-only, so the static instances can be shared by every element
    /// and thread.
    /// </summary>
    private static Brush Frozen(string hex)
    {
        var brush = (Brush)new BrushConverter().ConvertFromString(hex)!;
        brush.Freeze();
        return brush;
    }

    /// <summary>
    /// A non-ServerState value, including null, falls back to the orange brush, as does any state
    /// other than Online and Offline.
    /// </summary>
    public object Convert(object value, Type targetType, object? parameter, CultureInfo culture) => value is ServerState s
        ? s switch
        {
            ServerState.Online => Online,
            ServerState.Offline => Offline,
            _ => Checking
        }
        : Checking;

    public object ConvertBack(object value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
