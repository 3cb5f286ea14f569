/*
 * Walks the logical tree from a root and replaces literal interface texts with their StarterText
 * translations whenever the UI language is not Polish. It rewrites TextBlock text, string content
 * of content controls, string tooltips and automation names, skipping any of these that come from
 * a binding, then recurses into every logical child.
 */
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows;
using System.Windows.Data;
using TelleMex.Core;

namespace TelleMex.App.Starter;

/// <summary>Tłumaczy niepowiązane teksty drzewa logicznego, gdy język interfejsu nie jest polski.</summary>
public static class StarterLocalizer
{
    public static void Apply(DependencyObject root)
    {
        if (UiText.Language == "pl")
        {
            return;
        }
        // Bound properties are left alone, because assigning Text would replace the binding with a
        // fixed value.
        if (root is TextBlock text && BindingOperations.GetBindingExpressionBase(text, TextBlock.TextProperty) is null)
        {
            text.Text = StarterText.T(text.Text);
        }
        // Only string content is translated; element content is visited as a logical child
        // instead.
        if (root is ContentControl content)
        {
            if (content.Content is string label && BindingOperations.GetBindingExpressionBase(content, ContentControl.ContentProperty) is null)
            {
                content.Content = StarterText.T(label);
            }
        }
        if (root is FrameworkElement element)
        {
            // A tooltip is translated only when it holds a plain string, with no binding check.
            if (element.ToolTip is string tip)
            {
                element.ToolTip = StarterText.T(tip);
            }
            var name = AutomationProperties.GetName(element);
            if (!string.IsNullOrEmpty(name) && BindingOperations.GetBindingExpressionBase(element, AutomationProperties.NameProperty) is null)
            {
                AutomationProperties.SetName(element, StarterText.T(name));
            }
        }
        // Only the logical tree is walked, so visuals generated by templates are not touched.
        foreach (var child in LogicalTreeHelper.GetChildren(root))
        {
            if (child is DependencyObject node)
            {
                Apply(node);
            }
        }
    }
}
