/*
 * Rebuilds the admin panel as one vertical stack in AdminContent, clearing it first and then
 * appending sections in a fixed order: a title, a numbered list of featured posts, read-only
 * launcher config values, a static list of systems, action buttons with a shared status line, and
 * finally a required-edition section and a beta whitelist section. Values come from the window's
 * own state (config, root, plan, logs) and from FeaturedPosts. The whitelist loads asynchronously
 * into a placeholder container, so the panel shows before that data arrives.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using Microsoft.Web.WebView2.Core;
using TelleMex.Core;

namespace TelleMex.App;

public partial class MainWindow : Window
{
    private void BuildAdminContent()
    {
        // Clearing first lets this method be called again to rebuild the panel without stacking a
        // second copy of every section under the first.
        AdminContent.Children.Clear();

        // Both brushes are fetched once and reused by many rows below.
        var gold = GoldBrush();
        var dim = MutedBrush();

        AdminContent.Children.Add(new TextBlock
        {
            Text = UiText.T("Panel Administracyjny Launchera"),
            Style = S("SectionTitle"),
            FontSize = 18,
            Margin = new Thickness(0, 0, 0, 4)
        });
        AdminContent.Children.Add(new TextBlock
        {
            Text = UiText.T("Zarzadzaj zawartoscia launchera: featured posty, FAQ, konfiguracja"),
            Style = S("Description"), FontSize = 12,
            Margin = new Thickness(0, 0, 0, 16)
        });

        // === Featured Posts Section ===
        AdminContent.Children.Add(new TextBlock
        {
            Text = "FEATURED POSTS",
            Style = S("Eyebrow"),
            Margin = new Thickness(0, 0, 0, 6)
        });
        // The count is read from FeaturedPosts.All at build time, so it only changes when the
        // panel is rebuilt.
        AdminContent.Children.Add(new TextBlock
        {
            Text = UiText.T("Posty sa zdefiniowane w kodzie launchera (FeaturedPosts.cs). Aktualnie") + ": " + FeaturedPosts.All.Count + " " + UiText.T("postow"),
            FontSize = 12,
            Foreground = dim,
            Margin = new Thickness(0, 0, 0, 8),
            TextWrapping = TextWrapping.Wrap
        });

        var featuredList = new StackPanel { Margin = new Thickness(0, 0, 0, 12) };
        // Numbering is one-based for display, so three posts give lines "1." to "3.".
        for (int i = 0; i < FeaturedPosts.All.Count; i++)
        {
            var post = FeaturedPosts.All[i];
            // The language is read inside the loop and passed to both Tag and Title, so each line
            // shows the tag and title in the current UI language.
            var lang = UiText.Language;
            featuredList.Children.Add(new TextBlock
            {
                Text = $"{i + 1}. [{post.Tag(lang)}] {post.Title(lang)}",
                FontSize = 11,
                Foreground = new SolidColorBrush(Color.FromRgb(220, 230, 234)),
                Margin = new Thickness(0, 2, 0, 2),
                TextTrimming = TextTrimming.CharacterEllipsis
            });
        }
        AdminContent.Children.Add(featuredList);

        // Alpha 85 of 255 gives a separator at about one third opacity; the same brush values are
        // repeated for every divider in the panel.
        AdminContent.Children.Add(new Border
        {
            Height = 1,
            Background = new SolidColorBrush(Color.FromArgb(85, 216, 189, 128)),
            Margin = new Thickness(0, 8, 0, 14)
        });

        // === Config Section ===
        AdminContent.Children.Add(new TextBlock
        {
            Text = "KONFIGURACJA LAUNCHERA",
            Style = S("Eyebrow"),
            Margin = new Thickness(0, 0, 0, 6)
        });

        var configStack = new StackPanel { Margin = new Thickness(0, 0, 0, 12) };
        configStack.Children.Add(new TextBlock { Text = "Wersja: " + config.LauncherVersion, FontSize = 12, Foreground = new SolidColorBrush(Color.FromRgb(220, 230, 234)), Margin = new Thickness(0, 2, 0, 2) });
        configStack.Children.Add(new TextBlock { Text = "Portal: " + config.PortalUrl, FontSize = 12, Foreground = dim, Margin = new Thickness(0, 2, 0, 2) });
        configStack.Children.Add(new TextBlock { Text = "Feed: " + config.FeedUrl, FontSize = 12, Foreground = dim, Margin = new Thickness(0, 2, 0, 2) });
        configStack.Children.Add(new TextBlock { Text = "Katalog klienta: " + root, FontSize = 12, Foreground = dim, Margin = new Thickness(0, 2, 0, 2), TextWrapping = TextWrapping.Wrap });
        // Without a plan the client version line is simply left out, and the other config lines
        // still show.
        if (plan != null)
        {
            configStack.Children.Add(new TextBlock { Text = $"Wersja klienta: {plan.Release.Manifest.Version}  ({plan.Release.Manifest.Files.Count} plikow)", FontSize = 12, Foreground = dim, Margin = new Thickness(0, 2, 0, 2) });
        }
        AdminContent.Children.Add(configStack);

        AdminContent.Children.Add(new Border
        {
            Height = 1,
            Background = new SolidColorBrush(Color.FromArgb(85, 216, 189, 128)),
            Margin = new Thickness(0, 8, 0, 14)
        });

        // === Systems overview ===
        AdminContent.Children.Add(new TextBlock
        {
            Text = "SYSTEMY I FUNKCJE",
            Style = S("Eyebrow"),
            Margin = new Thickness(0, 0, 0, 6)
        });

        // The rows are fixed (name, description) tuples that are shown as they are, with no check
        // against live state.
        var systems = new[]
        {
            ("Logowanie i sesje", "AuthService — logowanie, sesje DPAPI, walidacja przed startem"),
            ("Aktualizacja klienta", "ClientUpdater — pobieranie, weryfikacja SHA256, instalacja"),
            ("Self-update launchera", "LauncherSelfUpdate — podpisane aktualizacje Velopack"),
            ("Kolo fortuny", "WheelView — integracja z /api/launcher/wheel/*"),
            ("Tworzenie kont", "AccountView — formularz rejestracji, walidacja serwera"),
            ("Mount reward", "Jednorazowa nagroda mounta z /api/launcher/mount/claim"),
            ("Multi-klient (admin)", "Token uprawniajacy do drugiego klienta"),
            ("Raport urzadzenia", "DeviceInfo — identyfikacja i blokada przed startem"),
            ("Handshake klienta", "ClientLaunchSession — IPC przez potok z otclient.exe"),
            ("Featured posts", "FeaturedPosts.cs — karuzela opisow systemow Velory"),
            ("Wsparcie", "Saldo Tibia Coins i przejscie do sklepu na portalu"),
            ("FAQ i kontakt", "Wbudowane FAQ i formularz kontaktowy")
        };

        foreach (var (sys, desc) in systems)
        {
            // DockPanel lays out children left to right here; the last child fills the leftover
            // width, so a long description is cut off with an ellipsis instead of wrapping.
            var row = new DockPanel { Margin = new Thickness(0, 3, 0, 3) };
            row.Children.Add(new TextBlock { Text = "●", FontSize = 8, Foreground = gold, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 0) });
            row.Children.Add(new TextBlock { Text = sys, FontSize = 12, FontWeight = FontWeights.SemiBold, Foreground = LightBrush(), Margin = new Thickness(0, 0, 8, 0) });
            row.Children.Add(new TextBlock { Text = desc, FontSize = 11, Foreground = dim, TextTrimming = TextTrimming.CharacterEllipsis });
            AdminContent.Children.Add(row);
        }

        AdminContent.Children.Add(new Border
        {
            Height = 1,
            Background = new SolidColorBrush(Color.FromArgb(85, 216, 189, 128)),
            Margin = new Thickness(0, 14, 0, 14)
        });

        // === Actions ===
        AdminContent.Children.Add(new TextBlock
        {
            Text = "AKCJE",
            Style = S("Eyebrow"),
            Margin = new Thickness(0, 0, 0, 8)
        });

        // The status line is kept in a field so the button handlers below can write to it after
        // this method returns. A rebuild replaces it with a new TextBlock.
        adminStatus = new TextBlock
        {
            FontSize = 11,
            Foreground = dim,
            MinHeight = 14,
            Margin = new Thickness(0, 8, 0, 0),
            TextWrapping = TextWrapping.Wrap
        };

        var btnStack = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 0) };
        var btnRefresh = new Button
        {
            Content = UiText.T("Odswiez feed"),
            Style = S("SecondaryButton"),
            FontSize = 11,
            Padding = new Thickness(12, 6, 12, 6)
        };
        btnRefresh.Click += async (_, _) =>
        {
            // The "done" text is set only after LoadFeedAsync completes, so while the load runs
            // the status keeps showing the in-progress text.
            adminStatus!.Text = UiText.T("Odswiezanie");
            await LoadFeedAsync();
            adminStatus.Text = UiText.T("Feed odswiezony");
        };

        var btnLogs = new Button
        {
            Content = UiText.T("Otworz logi"),
            Style = S("SecondaryButton"),
            FontSize = 11,
            Padding = new Thickness(12, 6, 12, 6),
            Margin = new Thickness(8, 0, 0, 0)
        };
        // The logs path is passed as explorer.exe's argument, so the folder opens in the system
        // file browser.
        btnLogs.Click += (_, _) => OpenExternal(new ProcessStartInfo("explorer.exe", logs) { UseShellExecute = true });

        btnStack.Children.Add(btnRefresh);
        btnStack.Children.Add(btnLogs);
        AdminContent.Children.Add(btnStack);
        // The status line is added under the button row so it appears below the actions.
        AdminContent.Children.Add(adminStatus);

        // The two calls append to the same AdminContent in turn, so the required-edition section
        // always sits above the whitelist.
        BuildRequiredEditionSection();
        BuildWhitelistSection();
    }

    /// <summary>
    /// Appends a divider, a heading and a container that first holds a loading placeholder, then
    /// starts the whitelist load, which is handed that container to fill.
    /// </summary>
    private void BuildWhitelistSection()
    {
        AdminContent.Children.Add(new Border
        {
            Height = 1,
            Background = new SolidColorBrush(Color.FromArgb(85, 216, 189, 128)),
            Margin = new Thickness(0, 14, 0, 14)
        });

        AdminContent.Children.Add(new TextBlock
        {
            Text = "WHITELISTA BETY",
            Style = S("Eyebrow"),
            Margin = new Thickness(0, 0, 0, 8)
        });

        var container = new StackPanel();
        container.Children.Add(new TextBlock
        {
            Text = UiText.T("Wczytywanie"),
            FontSize = 12,
            Foreground = MutedBrush()
        });
        // The container goes into the tree before the load starts, so the placeholder is visible
        // at once.
        AdminContent.Children.Add(container);

        // The task is discarded and not awaited, so this method and BuildAdminContent return
        // before the whitelist data arrives.
        _ = LoadWhitelistSectionAsync(container);
    }
}
