/*
 * Translates the visible strings of a WPF element tree in place through UiText.T. It covers
 * TextBlock text, string Content and string ToolTips.
 */
using System.Windows;
using System.Windows.Controls;
using TelleMex.Core;

namespace TelleMex.App;

public static class UiLocalizer
{
    public static void Apply(DependencyObject root)
    {
        if (root is TextBlock text) text.Text = UiText.T(text.Text);
        if (root is ContentControl control && control.Content is string content) control.Content = UiText.T(content);
        if (root is FrameworkElement element && element.ToolTip is string tip) element.ToolTip = UiText.T(tip);
        // Logical children can include plain strings, which OfType skips, so recursion only
        // reaches elements.
        foreach (var child in LogicalTreeHelper.GetChildren(root).OfType<DependencyObject>()) Apply(child);
    }
}
