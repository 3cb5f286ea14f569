using System.Windows;
using System.Windows.Controls;

namespace TelleMex.App;

/// <summary>An overlay's panel takes at most width × height and shrinks with a smaller window.</summary>
public static class AdaptiveOverlay
{
    public static void Configure(Border overlay, double width, double height, double verticalMargin = 24)
    {
        if (overlay.Child is not FrameworkElement panel) return;
        panel.MaxWidth = width;
        panel.MaxHeight = height;
        panel.Margin = new Thickness(24, verticalMargin, 24, verticalMargin);
    }
}
