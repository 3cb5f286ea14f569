using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace TelleMex.App;

/// <summary>Choice of the client build right before the launch: classic 8.60 or the full HD one.</summary>
public sealed class AssetProfileDialog : Window
{
    /// <summary>
    /// Starts as the current profile and changes only when a profile button is clicked, which also
    /// sets DialogResult true. Cancel closes without setting DialogResult, so the dialog result is
    /// false.
    /// </summary>
    public string SelectedProfileId { get; private set; }

    public AssetProfileDialog(string currentProfileId)
    {
        SelectedProfileId = currentProfileId;
        Title = "Dalsavik"; Width = 470; SizeToContent = SizeToContent.Height;
        WindowStartupLocation = WindowStartupLocation.CenterOwner; ResizeMode = ResizeMode.NoResize;
        WindowStyle = WindowStyle.None; Background = Brushes.Transparent; AllowsTransparency = true;
        var panel = new StackPanel { Background = new SolidColorBrush(Color.FromRgb(10, 28, 40)) }; Content = panel;
        panel.Children.Add(new TextBlock { Text = "KLIENT DALSAVIK", Foreground = Brushes.Wheat, FontSize = 20, Margin = new Thickness(24) });
        // The ids are handed back to the caller; the names are display text only.
        foreach (var (id, name) in new[] { ("dalsavik-full-hd-860", "[HD] Client Dalsavik (polecany)"), ("classic-860", "OTClient Dalsavik 8.60") })
        {
            // A 2 px border marks the current profile. An unknown id marks no button.
            var button = new Button { Content = name, Padding = new Thickness(32, 12, 32, 12), Margin = new Thickness(24, 4, 24, 4), BorderThickness = new Thickness(id == currentProfileId ? 2 : 0) };
            button.Click += (_, _) => { SelectedProfileId = id; DialogResult = true; };
            panel.Children.Add(button);
        }
        var close = new Button { Content = "Anuluj", HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(24, 12, 24, 24), BorderThickness = new Thickness(0) };
        close.Click += (_, _) => Close();
        panel.Children.Add(close);
        UiLocalizer.Apply(this);
    }
}
