/*
 * Builds a read-only view of another player's account inside OtherProfileContent from an
 * AccountProfile, and also holds the window's drag, minimize, maximize-toggle and close handlers.
 * The panel is cleared and then filled top to bottom in append order: a header, a level and XP
 * block, the bio, and optional achievements and characters sections, each of those opened by a
 * thin divider. Image addresses from the profile go through auth.AppearanceUri to become absolute
 * URLs for ApngImage. Visible labels pass through UiText.T, while profile values such as name,
 * dates and vocation are shown as received.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using TelleMex.Core;
using Velopack;

namespace TelleMex.App;

public partial class MainWindow
{
    /// <summary>
    /// Safe to call again for another profile: nothing is kept between calls, and the order of
    /// Children.Add calls alone sets the vertical order of sections.
    /// </summary>
    private void BuildOtherProfileContent(AccountProfile profile)
    {
        // Without this clear, a second profile would be stacked under the one shown before it.
        OtherProfileContent.Children.Clear();
        ProfileOverlayTitle.Text = UiText.T("PROFIL GRACZA");

        var gold = GoldBrush();
        var muted = MutedBrush();
        var bodyBrush = new SolidColorBrush(Color.FromRgb(201, 214, 220));
        var light = LightBrush();

        // Header: avatar + name + status
        var head = new DockPanel { Margin = new Thickness(0, 0, 0, 16) };
        // With no avatar URL the header holds only the text column, which still keeps its 12 px
        // left margin.
        if (!string.IsNullOrEmpty(profile.AvatarUrl))
        {
            // The avatar path is resolved through auth and passed as an absolute URI string,
            // because ApngImage takes SourceUrl as text.
            var ava = new ApngImage
            {
                Width = 64, Height = 64,
                SourceUrl = auth.AppearanceUri(profile.AvatarUrl).AbsoluteUri
            };
            // Docked left so that headRight, added last, fills the remaining width (DockPanel
            // fills with its last child by default).
            ava.SetValue(DockPanel.DockProperty, Dock.Left);
            head.Children.Add(ava);
        }

        var headRight = new StackPanel { Margin = new Thickness(12, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
        headRight.Children.Add(new TextBlock { Text = profile.Name, Style = S("SectionTitle"), FontSize = 20 });

        var statusRow = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 4, 0, 0) };
        if (profile.IsPremium)
            statusRow.Children.Add(new TextBlock { Text = "★ Premium", FontSize = 10, Foreground = gold, Margin = new Thickness(0, 0, 10, 0) });
        // The online/offline label is always added; only its text and brush switch, using
        // OnlineBrush when online and the muted brush otherwise.
        statusRow.Children.Add(new TextBlock { Text = profile.IsOnline ? UiText.T("Online") : UiText.T("Offline"), FontSize = 10, Foreground = profile.IsOnline ? OnlineBrush() : muted });
        if (!string.IsNullOrEmpty(profile.CreatedAt))
            statusRow.Children.Add(new TextBlock { Text = " · " + UiText.T("Konto od") + ": " + profile.CreatedAt, FontSize = 10, Foreground = muted });
        headRight.Children.Add(statusRow);
        head.Children.Add(headRight);
        OtherProfileContent.Children.Add(head);

        // XP bar
        OtherProfileContent.Children.Add(new TextBlock { Text = UiText.T("POZIOM KONTA"), Style = S("Eyebrow"), Margin = new Thickness(0, 0, 0, 6) });
        var xpRow = new DockPanel { Margin = new Thickness(0, 0, 0, 4) };
        var lv = new TextBlock { Text = UiText.T("Poziom") + $" {profile.Level}", FontSize = 14, FontWeight = FontWeights.Bold, Foreground = gold };
        lv.SetValue(DockPanel.DockProperty, Dock.Left);
        xpRow.Children.Add(lv);
        // When XpNext is zero or negative, neither the counter text nor the bar below appears, so
        // only the level label is shown.
        if (profile.XpNext > 0)
            xpRow.Children.Add(new TextBlock { Text = $"{profile.Xp}/{profile.XpNext} XP", FontSize = 11, Foreground = muted, HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Center });
        OtherProfileContent.Children.Add(xpRow);
        if (profile.XpNext > 0)
        {
            // Value is clamped to XpNext, e.g. Xp 1500 with XpNext 1200 shows a full bar at 1200
            // rather than a value above Maximum.
            var xpBar = new ProgressBar
            {
                Minimum = 0, Maximum = profile.XpNext,
                Value = Math.Min(profile.Xp, profile.XpNext),
                Height = 8, Margin = new Thickness(0, 0, 0, 12),
                Style = S("DownloadProgress")
            };
            OtherProfileContent.Children.Add(xpBar);
        }

        // Divider
        OtherProfileContent.Children.Add(new System.Windows.Controls.Border { Height = 1, Background = new SolidColorBrush(Color.FromArgb(85, 216, 189, 128)), Margin = new Thickness(0, 6, 0, 12) });

        // Bio
        OtherProfileContent.Children.Add(new TextBlock { Text = UiText.T("OPIS"), Style = S("Eyebrow"), Margin = new Thickness(0, 0, 0, 6) });
        // A null or empty bio shows the translated placeholder instead of an empty line.
        OtherProfileContent.Children.Add(new TextBlock { Text = string.IsNullOrEmpty(profile.Bio) ? UiText.T("Brak opisu") : profile.Bio, FontSize = 12, Foreground = bodyBrush, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 8) });

        // Achievements
        if (profile.Achievements.Count > 0)
        {
            // Each optional section adds its own divider, so a profile without achievements or
            // characters ends at the bio with no trailing line.
            OtherProfileContent.Children.Add(new System.Windows.Controls.Border { Height = 1, Background = new SolidColorBrush(Color.FromArgb(85, 216, 189, 128)), Margin = new Thickness(0, 12, 0, 12) });
            // The count follows the translated label, e.g. three achievements give the label plus
            // " (3)".
            OtherProfileContent.Children.Add(new TextBlock { Text = UiText.T("OSIAGNIECIA") + $" ({profile.Achievements.Count})", Style = S("Eyebrow"), Margin = new Thickness(0, 0, 0, 8) });
            var achWrap = new WrapPanel { Orientation = Orientation.Horizontal };
            foreach (var ach in profile.Achievements)
            {
                var chip = new System.Windows.Controls.Border
                {
                    Background = new SolidColorBrush(Color.FromArgb(51, 7, 20, 30)),
                    BorderBrush = new SolidColorBrush(Color.FromArgb(64, 145, 201, 210)),
                    BorderThickness = new Thickness(1),
                    CornerRadius = new CornerRadius(4),
                    Padding = new Thickness(8, 4, 8, 4),
                    Margin = new Thickness(0, 0, 6, 6)
                };
                var stk = new StackPanel();
                stk.Children.Add(new TextBlock { Text = ach.Name, FontSize = 11, FontWeight = FontWeights.SemiBold, Foreground = light });
                // The description wraps at 180 px so chips stay narrow in the WrapPanel, and it is
                // repeated as the chip's tooltip below.
                stk.Children.Add(new TextBlock { Text = ach.Description, FontSize = 9, Foreground = muted, TextWrapping = TextWrapping.Wrap, MaxWidth = 180 });
                if (!string.IsNullOrEmpty(ach.UnlockedAt))
                    stk.Children.Add(new TextBlock { Text = ach.UnlockedAt, FontSize = 8, Foreground = muted });
                chip.Child = stk;
                chip.ToolTip = ach.Description;
                achWrap.Children.Add(chip);
            }
            OtherProfileContent.Children.Add(achWrap);
        }

        // Characters
        if (profile.Characters.Count > 0)
        {
            OtherProfileContent.Children.Add(new System.Windows.Controls.Border { Height = 1, Background = new SolidColorBrush(Color.FromArgb(85, 216, 189, 128)), Margin = new Thickness(0, 12, 0, 12) });
            OtherProfileContent.Children.Add(new TextBlock { Text = UiText.T("POSTACIE") + $" ({profile.Characters.Count})", Style = S("Eyebrow"), Margin = new Thickness(0, 0, 0, 6) });
            foreach (var ch in profile.Characters)
            {
                var row = new DockPanel { Margin = new Thickness(0, 3, 0, 3) };
                // An outfit image appears when the character has an explicit URL or a positive
                // LookType; with neither, the row holds only text.
                if (!string.IsNullOrEmpty(ch.OutfitUrl) || ch.LookType > 0)
                {
                    // An explicit OutfitUrl wins; otherwise, e.g. LookType 128 becomes
                    // "/api/appearance?kind=outfit&id=128" before resolution.
                    var outUrl = auth.AppearanceUri(string.IsNullOrEmpty(ch.OutfitUrl) ? "/api/appearance?kind=outfit&id=" + ch.LookType : ch.OutfitUrl).AbsoluteUri;
                    var outfitPin = new ApngImage { Width = 32, Height = 32, SourceUrl = outUrl };
                    outfitPin.SetValue(DockPanel.DockProperty, Dock.Left);
                    // The 8 px right margin separates the outfit image from the name column docked
                    // after it.
                    outfitPin.SetValue(FrameworkElement.MarginProperty, new Thickness(0, 0, 8, 0));
                    row.Children.Add(outfitPin);
                }
                var right = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
                right.Children.Add(new TextBlock { Text = ch.Name, FontSize = 12, Foreground = light });
                // Level and vocation share one muted line, separated by two spaces.
                right.Children.Add(new TextBlock { Text = UiText.T("Poziom") + $" {ch.Level}  {ch.Vocation}", FontSize = 10, Foreground = muted });
                row.Children.Add(right);
                OtherProfileContent.Children.Add(row);
            }
        }
    }

    /// <summary>
    /// DragMove is only called for the left button, since WPF requires the left button to be held
    /// for it.
    /// </summary>
    private void DragWindow(object sender, MouseButtonEventArgs e) { if (e.ChangedButton == MouseButton.Left) DragMove(); }
    private void Minimize(object sender, RoutedEventArgs e) => WindowState = WindowState.Minimized;
    /// <summary>
    /// A maximized window returns to Normal; any other state, minimized included, goes to
    /// Maximized.
    /// </summary>
    private void Maximize(object sender, RoutedEventArgs e) => WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;
    private void CloseWindow(object sender, RoutedEventArgs e) => Close();
}
