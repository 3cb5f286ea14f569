/*
 * Builds the window's profile overlay in code from an AccountProfile, and handles saving the
 * user's own profile and looking up another player by name. Calling BuildProfileContent with null
 * shows a loading line and starts LoadOwnProfileAsync, which fetches the profile and calls
 * BuildProfileContent again with it, or replaces the content with an error. When the own profile
 * is built, the bio box, privacy combo, status line and search box are stored in fields that
 * SaveProfileAsync and SearchPlayerAsync read later; both return early while those fields are
 * null. A successful search passes the found profile to BuildOtherProfileContent and shows the
 * overlay.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using TelleMex.Core;
using TelleMex.App.Navigation;

namespace TelleMex.App;

public partial class MainWindow
{
    // ─── Profile overlay ───

    void BuildProfileContent(AccountProfile? profile)
    {
        // Clearing first lets this method run twice in a row, once for the loading placeholder and
        // once with the fetched profile, without the second build being appended below the first.
        ProfileContent.Children.Clear();

        var levelBrush = GoldBrush();
        var onlineBrush = OnlineBrush();
        var mutedBrush = MutedBrush();
        var chipText = new SolidColorBrush(Color.FromRgb(201, 214, 220));
        var achName = LightBrush();

        // A null profile counts as the user's own, because null means the own profile has not been
        // loaded yet.
        var isOwn = profile is null || profile.IsOwn;

        if (profile is null)
        {
            ProfileOverlayTitle.Text = UiText.T("PROFIL KONTA");
            ProfileContent.Children.Add(new TextBlock
            {
                Text = UiText.T("Ladowanie profilu..."),
                FontSize = 12,
                Foreground = mutedBrush
            });
            // The task is discarded on purpose: LoadOwnProfileAsync catches its own exceptions and
            // calls back into this method with the result, which replaces the placeholder.
            _ = LoadOwnProfileAsync();
            return;
        }

        ProfileOverlayTitle.Text = isOwn
            ? UiText.T("PROFIL KONTA")
            : UiText.T("PROFIL GRACZA");

        // currentProfile is only set once real data exists; the loading placeholder leaves it
        // unchanged.
        currentProfile = profile;

        var header = new DockPanel { Margin = new Thickness(0, 0, 0, 16) };

        if (!string.IsNullOrEmpty(profile.AvatarUrl))
        {
            // The avatar is built only for a non-empty URL; auth.AppearanceUri produces a Uri
            // whose AbsoluteUri string is handed to ApngImage.
            var avatar = new ApngImage
            {
                Width = 64,
                Height = 64,
                SourceUrl = auth.AppearanceUri(profile.AvatarUrl!).AbsoluteUri
            };
            avatar.SetValue(DockPanel.DockProperty, Dock.Left);
            header.Children.Add(avatar);
        }

        var textCol = new StackPanel { Margin = new Thickness(12, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
        textCol.Children.Add(new TextBlock { Text = profile.Name, Style = S("SectionTitle"), FontSize = 20 });

        var badgeRow = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 4, 0, 0) };
        if (profile.IsPremium)
            badgeRow.Children.Add(new TextBlock { Text = "★ Premium", FontSize = 10, Foreground = levelBrush, Margin = new Thickness(0, 0, 10, 0) });
        badgeRow.Children.Add(new TextBlock { Text = profile.IsOnline ? UiText.T("Online") : UiText.T("Offline"), FontSize = 10, Foreground = profile.IsOnline ? onlineBrush : mutedBrush });
        if (!string.IsNullOrEmpty(profile.CreatedAt))
            badgeRow.Children.Add(new TextBlock { Text = " · " + UiText.T("Konto od") + ": " + profile.CreatedAt, FontSize = 10, Foreground = mutedBrush });
        textCol.Children.Add(badgeRow);

        header.Children.Add(textCol);
        ProfileContent.Children.Add(header);

        ProfileContent.Children.Add(new TextBlock { Text = UiText.T("POZIOM KONTA"), Style = S("Eyebrow"), Margin = new Thickness(0, 0, 0, 6) });
        var levelRow = new DockPanel { Margin = new Thickness(0, 0, 0, 4) };
        var levelText = new TextBlock { Text = UiText.T("Poziom") + " " + profile.Level, FontSize = 14, FontWeight = FontWeights.Bold, Foreground = levelBrush };
        levelText.SetValue(DockPanel.DockProperty, Dock.Left);
        levelRow.Children.Add(levelText);
        // XP text and the progress bar only appear when there is a next threshold, so an XpNext of
        // zero or less shows just the level.
        if (profile.XpNext > 0) levelRow.Children.Add(new TextBlock { Text = profile.Xp + "/" + profile.XpNext + " XP", FontSize = 11, Foreground = mutedBrush, HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Center });
        ProfileContent.Children.Add(levelRow);
        if (profile.XpNext > 0)
        {
            var bar = new ProgressBar
            {
                Minimum = 0,
                Maximum = profile.XpNext,
                Value = Math.Min(profile.Xp, profile.XpNext),
                Height = 8,
                Margin = new Thickness(0, 0, 0, 12),
                Style = S("DownloadProgress")
            };
            ProfileContent.Children.Add(bar);
        }

        // Thin divider line, its colour at alpha 85 of 255.
        ProfileContent.Children.Add(new Border { Height = 1, Background = new SolidColorBrush(Color.FromArgb(85, 216, 189, 128)), Margin = new Thickness(0, 6, 0, 12) });

        ProfileContent.Children.Add(new TextBlock { Text = UiText.T("OPIS"), Style = S("Eyebrow"), Margin = new Thickness(0, 0, 0, 6) });
            // The own profile gets an editable box capped at 300 characters that SaveProfileAsync
            // reads; other players' bios are read-only text with a fallback when empty.
            if (isOwn)
            {
                profileBio = new TextBox
                {
                    Text = profile.Bio ?? "",
                    Style = S("InputBox"),
                    Height = 60,
                    Padding = new Thickness(10, 6, 10, 6),
                    TextWrapping = TextWrapping.Wrap,
                    AcceptsReturn = true,
                    VerticalContentAlignment = VerticalAlignment.Top,
                    MaxLength = 300
                };
                ProfileContent.Children.Add(profileBio);
            }
            else
            {
                ProfileContent.Children.Add(new TextBlock
                {
                    Text = string.IsNullOrEmpty(profile.Bio) ? UiText.T("Brak opisu") : profile.Bio,
                    FontSize = 12,
                    Foreground = chipText,
                    TextWrapping = TextWrapping.Wrap,
                    Margin = new Thickness(0, 0, 0, 8)
                });
            }

            if (isOwn)
            {
                ProfileContent.Children.Add(new TextBlock { Text = UiText.T("PRYWATNOSC"), Style = S("Eyebrow"), Margin = new Thickness(0, 12, 0, 6) });
                profilePrivacy = new ComboBox { Height = 28, VerticalContentAlignment = VerticalAlignment.Center, Width = 200, HorizontalAlignment = HorizontalAlignment.Left };
                profilePrivacy.Items.Add(UiText.T("Publiczny"));
                profilePrivacy.Items.Add(UiText.T("Tylko znajomi"));
                profilePrivacy.Items.Add(UiText.T("Prywatny"));
                // Maps the stored privacy string to the item order added above; null or any
                // unknown value falls to index 0, the public option. SaveProfileAsync does the
                // reverse mapping, so the item order must stay in step with both switches.
                profilePrivacy.SelectedIndex = profile.Privacy switch { "friends" => 1, "private" => 2, _ => 0 };
                ProfileContent.Children.Add(profilePrivacy);
                // The status line is created here but added after the save button so it renders
                // below it; SaveProfileAsync and SearchPlayerAsync both write their results into
                // it.
                profileStatus = new TextBlock { FontSize = 11, Foreground = mutedBrush, MinHeight = 14, Margin = new Thickness(0, 8, 0, 0), TextWrapping = TextWrapping.Wrap };
                var saveBtn = new Button { Content = UiText.T("Zapisz profil"), Style = S("PrimaryButton"), FontSize = 12, Padding = new Thickness(16, 7, 16, 7), Margin = new Thickness(0, 10, 0, 0), HorizontalAlignment = HorizontalAlignment.Left };
                // The button is passed in so SaveProfileAsync can disable it while the request
                // runs.
                saveBtn.Click += async (_, _) => await SaveProfileAsync(saveBtn);
                ProfileContent.Children.Add(saveBtn);
                ProfileContent.Children.Add(profileStatus);
            }

            // Achievement and character sections, with their dividers, are left out entirely when
            // the lists are empty.
            if (profile.Achievements.Count > 0)
            {
                ProfileContent.Children.Add(new Border { Height = 1, Background = new SolidColorBrush(Color.FromArgb(85, 216, 189, 128)), Margin = new Thickness(0, 12, 0, 12) });
                ProfileContent.Children.Add(new TextBlock { Text = UiText.T("OSIAGNIECIA") + " (" + profile.Achievements.Count + ")", Style = S("Eyebrow"), Margin = new Thickness(0, 0, 0, 8) });
                var achPanel = new WrapPanel { Orientation = Orientation.Horizontal };
                foreach (var ach in profile.Achievements)
                {
                    // The description is shown both as the card's tooltip and as small wrapped
                    // text, capped at 180 pixels wide.
                    var card = new Border
                    {
                        Background = new SolidColorBrush(Color.FromArgb(51, 7, 20, 30)),
                        BorderBrush = new SolidColorBrush(Color.FromArgb(64, 145, 201, 210)),
                        BorderThickness = new Thickness(1),
                        CornerRadius = new CornerRadius(4),
                        Padding = new Thickness(8, 4, 8, 4),
                        Margin = new Thickness(0, 0, 6, 6),
                        ToolTip = ach.Description
                    };
                    var inner = new StackPanel();
                    inner.Children.Add(new TextBlock { Text = ach.Name, FontSize = 11, FontWeight = FontWeights.SemiBold, Foreground = achName });
                    inner.Children.Add(new TextBlock { Text = ach.Description, FontSize = 9, Foreground = mutedBrush, TextWrapping = TextWrapping.Wrap, MaxWidth = 180 });
                    if (!string.IsNullOrEmpty(ach.UnlockedAt))
                    {
                        inner.Children.Add(new TextBlock { Text = ach.UnlockedAt, FontSize = 8, Foreground = mutedBrush });
                    }

                    card.Child = inner;
                    achPanel.Children.Add(card);
                }

                ProfileContent.Children.Add(achPanel);
            }

            if (profile.Characters.Count > 0)
            {
                ProfileContent.Children.Add(new Border { Height = 1, Background = new SolidColorBrush(Color.FromArgb(85, 216, 189, 128)), Margin = new Thickness(0, 12, 0, 12) });
                ProfileContent.Children.Add(new TextBlock { Text = UiText.T("POSTACIE") + " (" + profile.Characters.Count + ")", Style = S("Eyebrow"), Margin = new Thickness(0, 0, 0, 6) });
                foreach (var ch in profile.Characters)
                {
                    var row = new DockPanel { Margin = new Thickness(0, 3, 0, 3) };
                    // An outfit icon is shown if there is an outfit URL or a positive LookType;
                    // without a URL the path is built from LookType, e.g. LookType 128 gives
                    // "/api/appearance?kind=outfit&id=128".
                    if (!string.IsNullOrEmpty(ch.OutfitUrl) || ch.LookType > 0)
                    {
                        var outfit = new ApngImage
                        {
                            Width = 32,
                            Height = 32,
                            SourceUrl = auth.AppearanceUri(string.IsNullOrEmpty(ch.OutfitUrl) ? "/api/appearance?kind=outfit&id=" + ch.LookType : ch.OutfitUrl).AbsoluteUri
                        };
                        outfit.SetValue(DockPanel.DockProperty, Dock.Left);
                        outfit.SetValue(MarginProperty, new Thickness(0, 0, 8, 0));
                        row.Children.Add(outfit);
                    }

                    var nameCol = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
                    nameCol.Children.Add(new TextBlock { Text = ch.Name, FontSize = 12, Foreground = achName });
                    nameCol.Children.Add(new TextBlock { Text = UiText.T("Poziom") + " " + ch.Level + "  " + ch.Vocation, FontSize = 10, Foreground = mutedBrush });
                    row.Children.Add(nameCol);
                    ProfileContent.Children.Add(row);
                }
            }

            // Player search is only offered from the user's own profile, not from another
            // player's.
            if (isOwn)
            {
                ProfileContent.Children.Add(new Border { Height = 1, Background = new SolidColorBrush(Color.FromArgb(85, 216, 189, 128)), Margin = new Thickness(0, 14, 0, 14) });
                ProfileContent.Children.Add(new TextBlock { Text = UiText.T("WYSZUKAJ GRACZA"), Style = S("Eyebrow"), Margin = new Thickness(0, 0, 0, 6) });
                var searchRow = new DockPanel();
                var searchBtn = new Button { Content = UiText.T("Szukaj"), Style = S("PrimaryButton"), FontSize = 11, Padding = new Thickness(14, 6, 14, 6), Margin = new Thickness(8, 0, 0, 0) };
                searchBtn.SetValue(DockPanel.DockProperty, Dock.Right);
                profileSearchName = new TextBox { Style = S("InputBox"), Height = 32, Padding = new Thickness(10, 0, 10, 0), MaxLength = 30 };
                profileSearchName.KeyDown += (s, ev) =>
                {
                    // Enter runs the same search as the button; marking the event handled stops
                    // further processing of the key, and the discarded task handles its own
                    // exceptions.
                    if (ev.Key == Key.Enter)
                    {
                        ev.Handled = true;
                        _ = SearchPlayerAsync(searchBtn);
                    }
                };
                searchBtn.Click += async (_, _) => await SearchPlayerAsync(searchBtn);
                searchRow.Children.Add(searchBtn);
                searchRow.Children.Add(profileSearchName);
                ProfileContent.Children.Add(searchRow);
            }
    }

    /// <summary>
    /// Fetches the own profile and either rebuilds the overlay with it or replaces the loading line
    /// with the server's message. A cancellation via the closing token is swallowed and leaves the
    /// placeholder in place; any other exception is logged and shown as a connection error.
    /// </summary>
    async Task LoadOwnProfileAsync()
    {
        try
        {
            var (ok, message, prof) = await auth.FetchProfileAsync(closing.Token);
            if (ok && prof is not null)
            {
                BuildProfileContent(prof);
            }
            else
            {
                ProfileContent.Children.Clear();
                ProfileContent.Children.Add(new TextBlock
                {
                    Text = message,
                    FontSize = 12,
                    Foreground = ErrBrush()
                });
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            Log(ex);
            ProfileContent.Children.Clear();
            ProfileContent.Children.Add(new TextBlock
            {
                Text = UiText.T("Nie można połączyć z serwerem"),
                FontSize = 12,
                Foreground = ErrBrush()
            });
        }
    }

    /// <summary>
    /// Sends the edited bio and privacy choice to the server and reports the outcome in the status
    /// line.
    /// </summary>
    async Task SaveProfileAsync(Button btn)
    {
        // These controls exist only after an own profile has been built; before that, the save
        // does nothing.
        if (profileBio is null || profilePrivacy is null || profileStatus is null) return;
        // Trimming means a whitespace-only bio is saved as an empty string.
        var bio = profileBio.Text.Trim();
        // Inverse of the mapping in BuildProfileContent: index 1 gives "friends", 2 gives
        // "private", anything else, including -1 for no selection, gives "public".
        string privacy = profilePrivacy.SelectedIndex switch { 1 => "friends", 2 => "private", _ => "public" };
        // Disabling the button blocks a second save while one is in flight; the finally block
        // re-enables it on success, failure, cancellation or exception.
        btn.IsEnabled = false;
        profileStatus.Foreground = System.Windows.Media.Brushes.LightSteelBlue;
        profileStatus.Text = UiText.T("Zapisywanie");
        try
        {
            var (ok, message) = await auth.UpdateProfileAsync(bio, privacy, closing.Token);
            if (ok)
            {
                profileStatus.Foreground = OkBrush();
                profileStatus.Text = UiText.T("Profil zapisany");
            }
            else
            {
                profileStatus.Foreground = ErrBrush();
                profileStatus.Text = message;
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            Log(ex);
            profileStatus.Foreground = ErrBrush();
            profileStatus.Text = UiText.T("Nie można połączyć z serwerem");
        }
        finally
        {
            btn.IsEnabled = true;
        }
    }

    async Task SearchPlayerAsync(Button btn)
    {
        // The status line is required because search errors are reported there, on the own profile
        // view.
        if (profileSearchName is null || profileStatus is null) return;
        var name = profileSearchName.Text.Trim();
        // An empty or whitespace-only name returns before the button is touched, so nothing is
        // sent.
        if (name.Length == 0) return;
        btn.IsEnabled = false;
        try
        {
            var (ok, message, prof) = await auth.FetchPublicProfileAsync(name, closing.Token);
            if (ok && prof is not null)
            {
                // On success the overlay is rebuilt with the found player and shown; on failure
                // the own profile stays visible with the message in its status line.
                BuildOtherProfileContent(prof);
                ShowOverlay(ProfileOverlay);
            }
            else
            {
                profileStatus.Foreground = ErrBrush();
                profileStatus.Text = message;
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            Log(ex);
            profileStatus.Foreground = ErrBrush();
            profileStatus.Text = UiText.T("Nie można połączyć z serwerem");
        }
        finally
        {
            btn.IsEnabled = true;
        }
    }
    /// <summary>
    /// Opens the rules view: stops the TV content and builds the rules content before navigating,
    /// and passes a callback that collapses the account, wheel and casino hosts.
    /// </summary>
    void OpenRulesClick(object sender, RoutedEventArgs e)
    {
            TvContent.Stop();
            BuildRulesContent();
            NavigateMain(LauncherRoute.Rules, RulesHost, LeftRulesButton, () =>
            {
            AccountHost.Visibility = Visibility.Collapsed;
            WheelHost.Visibility = Visibility.Collapsed;
            CasinoHost.Visibility = Visibility.Collapsed;
        });
    }

}
