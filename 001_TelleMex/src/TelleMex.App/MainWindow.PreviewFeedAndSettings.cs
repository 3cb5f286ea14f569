/*
 * Fills the launcher window with fixed sample data for preview, driven by environment variables,
 * and handles the home feed, the featured-news carousel, external links and launcher settings.
 * PreviewCharacters and PreviewWorld write sample values straight into controls instead of reading
 * the feed, while LoadFeedAsync parses the feed JSON and hands its boosted entries to
 * ApplyBoostedSlot. Navigation goes through NavigateMain, and most routes pass a callback that
 * collapses AccountHost, WheelHost and CasinoHost. The carousel keeps its position in the shared
 * featuredIndex field, which ShowFeatured normalizes and which the click handlers and
 * ChooseLanguage reuse. Settings changes replace the preferences record with a modified copy and
 * save it.
 */
using System.Diagnostics;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using System.Windows.Threading;
using Microsoft.Web.WebView2.Core;
using TelleMex.App.Navigation;
using TelleMex.Core;

namespace TelleMex.App;

public partial class MainWindow
{
    // --- preview mode ---

    public void PreviewCharacters(bool form = false)
    {
        // Shows the logged-in account layout with three hard-coded characters instead of server
        // data; the first two use the long CharacterInfo constructor and the third the short one.
        // Each optional section below is switched on by its own environment variable, and the
        // sections run in order, so their effects stack: the profile, account and page sections
        // each call NavigateMain, and the last one that fires decides the visible route.
        LoginPanel.Visibility = Visibility.Collapsed;
        AccountPanel.Visibility = Visibility.Visible;
        HomeIntro.Visibility = Visibility.Visible;
        AccountName.Text = UiText.T("Witaj!") + " Totoro";
        AccountHint.Text = UiText.T("Wybierz postać i uruchom grę");
        var preview = new[]
        {
            new CharacterInfo(1, "Totoro", 66, "Elite Knight", 131, 0, 0, 0, 0, 0, 0, null, 8, 10, 10, 10, 10, 10, 10, 10),
            new CharacterInfo(2, "Mala Czarodziejka", 37, "Sorcerer", 130, 0, 0, 0, 0, 0, 0, null, 7, 10, 10, 10, 10, 10, 10, 10),
            new CharacterInfo(3, "Lesny Tropiciel", 8, "Paladin", 129)
        };
        // Each row pairs the name, a localized level and vocation line, the CharacterInfo itself
        // and an outfit image URL built from LookType; for example, LookType 131 gives the path
        // /api/appearance?kind=outfit&id=131, resolved by auth.AppearanceUri.
        CharacterList.ItemsSource = preview.Select(c => new CharacterRow(
            c.Name,
            UiText.T("Poziom") + " " + c.Level + "  " + c.Vocation,
            c,
            auth.AppearanceUri("/api/appearance?kind=outfit&id=" + c.LookType).ToString())).ToList();
        // Selecting index 0 makes the first row the SelectedItem that ShowStats reads at the end
        // of this method.
        CharacterList.SelectedIndex = 0;
        CharacterEmpty.Visibility = Visibility.Collapsed;
        UpdateCharacterPager();
        var previewMount = Environment.GetEnvironmentVariable("DALSAVIK_PREVIEW_MOUNT");
        // Only the values 1 and 2 of the mount preview variable enter this block: 2 renders the
        // reward as already claimed, with the claim button and character picker hidden, and 1
        // renders it as unclaimed.
        if (previewMount == "1" || previewMount == "2")
        {
            var previewMounted = previewMount == "2";
            MountRewardPanel.Visibility = Visibility.Visible;
            AccountHint.Visibility = Visibility.Collapsed;
            MountRewardTitle.Text = previewMounted ? "Widow Queen" : UiText.T("Odbierz losowego mounta");
            MountRewardMark.Text = previewMounted ? "✓" : "✕";
            MountRewardMark.Foreground = new SolidColorBrush(previewMounted
                ? Color.FromRgb(0x6F, 0xBF, 0x8F)
                : Color.FromRgb(0xE0, 0x80, 0x6E));
            MountRewardMarkLabel.Text = UiText.T(previewMounted ? "Odebrano" : "Nie odebrano");
            MountRewardDetail.Text = previewMounted
                ? UiText.T("Odebrano dla") + " Totoro"
                : UiText.T("Jednorazowa nagroda — wybierz postać");
            ReferralPanel.Visibility = Visibility.Visible;
            ReferralCode.Text = "VEL-7K2PQX";
            ReferralStatus.Text = UiText.T("Polecone") + ": 3";
            MountCharacterPick.ItemsSource = new[] { "Totoro", "Mala Czarodziejka" };
            MountCharacterPick.SelectedIndex = 0;
            ClaimMountButton.Visibility = previewMounted ? Visibility.Collapsed : Visibility.Visible;
            MountCharacterPick.Visibility = previewMounted ? Visibility.Collapsed : Visibility.Visible;
            // Any value except 0 shows the admin panel here, and so does an unset variable.
            if (Environment.GetEnvironmentVariable("DALSAVIK_PREVIEW_ADMIN") != "0")
            {
                AdminMultiPanel.Visibility = Visibility.Visible;
            }
        }

        // This block runs after the mount block and sets the same controls, so when both variables
        // are set, its unclaimed state overwrites the claimed state from value 2; it also always
        // shows the admin and beta access panels.
        if (Environment.GetEnvironmentVariable("DALSAVIK_PREVIEW_ACCOUNTMAX") == "1")
        {
            MountRewardPanel.Visibility = Visibility.Visible;
            AccountHint.Visibility = Visibility.Collapsed;
            MountRewardTitle.Text = UiText.T("Odbierz losowego mounta");
            MountRewardMark.Text = "✕";
            MountRewardMark.Foreground = ErrBrush();
            MountRewardMarkLabel.Text = UiText.T("Nie odebrano");
            MountRewardDetail.Text = UiText.T("Jednorazowa nagroda — wybierz postać");
            MountCharacterPick.Visibility = Visibility.Visible;
            MountCharacterPick.ItemsSource = new[] { "Totoro", "Mala Czarodziejka" };
            MountCharacterPick.SelectedIndex = 0;
            ClaimMountButton.Visibility = Visibility.Visible;
            ReferralPanel.Visibility = Visibility.Visible;
            ReferralCode.Text = "VEL-7K2PQX";
            ReferralStatus.Text = UiText.T("Polecone") + ": 3";
            AdminMultiPanel.Visibility = Visibility.Visible;
            BetaAccessPanel.Visibility = Visibility.Visible;
            BetaAccessStatus.Text = UiText.T("Zgłoszenie oczekuje na rozpatrzenie.");
            BetaAccessDetail.Text = "";
            BetaAccessButton.Visibility = Visibility.Collapsed;
            BetaAccessMessage.Visibility = Visibility.Collapsed;
        }

        LeftAccountButton.Visibility = Visibility.Visible;
        FuncDonateButton.Visibility = Visibility.Visible;
        HeaderPlayerInfo.Visibility = Visibility.Visible;
        RightProfileCard.Visibility = Visibility.Visible;
        ChatDock.Visibility = Visibility.Visible;
        // The beta shell chrome is applied after the header, profile card and chat dock have been
        // made visible.
        if (IsBetaShell)
        {
            ApplyBetaShellChrome();
        }

        // Chat starts on the friends tab; the chat-tab variable below may switch it.
        UpdatePlayerIdentity("NeoNec", true);
        SetChatTab("friends");
        UpdateVoiceUi();
        BuildSocialPreview();
        var previewTab = Environment.GetEnvironmentVariable("DALSAVIK_PREVIEW_CHATTAB");
        // Any non-empty value other than conversation ends in SetChatTab, so guild and inbox first
        // fill their static content and then still switch to that tab.
        if (!string.IsNullOrEmpty(previewTab))
        {
                if (previewTab == "guild")
                {
                    // Pokaż nagłówek i wpisy gildii (statyczny podgląd bez silnika od gildii).
                    GuildSocialContent.Children.Clear();
                    // The guild view gets a title, a 3/12 member counter and three fixed members,
                    // each shown as a row with an online-coloured dot beside the name and rank.
                    GuildSocialContent.Children.Add(new TextBlock
                    {
                        Text = "Rycerze Velory", FontSize = 11, FontWeight = FontWeights.SemiBold,
                        Foreground = GoldBrush(), Margin = new Thickness(14,2,14,4)
                    });
                    GuildSocialHeader.Visibility = Visibility.Visible;
                    GuildSocialCount.Text = "3/12";
                    foreach (var (m, t) in new (string,string)[] {
                        ("SirGawain","Lider"),("LadyMorgana","Oficer"),("Perceval","Czlonek") })
                    {
                        var b = new Border { Padding = new Thickness(14,4,14,4) };
                        var row = new DockPanel();
                        row.Children.Add(new Ellipse { Width=8, Height=8, Fill=OnlineBrush(),
                            VerticalAlignment=VerticalAlignment.Center, Margin=new Thickness(0,0,8,0)});
                        var txt = new StackPanel();
                        txt.Children.Add(new TextBlock{ Text=m, FontSize=12, Foreground=LightBrush()});
                        txt.Children.Add(new TextBlock{ Text=t, FontSize=9, Foreground=MutedBrush()});
                        row.Children.Add(txt);
                        b.Child = row;
                        GuildSocialContent.Children.Add(b);
                    }
                }
            if (previewTab == "inbox")
            {
                // Pokazuje ekran skrzynki (statyczny podgląd).
                ChatInboxStatus.Text = "3 nowe wiadomosci";
            }
            // The value conversation opens a chat with a fixed name instead of switching tabs.
            if (previewTab == "conversation")
            {
                OpenChat("Das Schnurrhaar");
            }
            else
            {
                SetChatTab(previewTab);
            }
        }

        if (Environment.GetEnvironmentVariable("DALSAVIK_PREVIEW_PROFILE") == "1")
        {
            // The third achievement has a null final argument, while the first two carry a date
            // string.
            var achievements = new System.Collections.Generic.List<Achievement>
            {
                new("a1", "Odkrywca", "Odwiedz 10 miast", null, "2026-01-15"),
                new("a2", "Lowca", "Pokonaj 1000 potworow", null, "2026-03-20"),
                new("a3", "Handlarz", "Sprzedaj 500 przedmiotow", null, null),
            };
            var chars = new[]
            {
                new CharacterInfo(1, "Totoro", 112, "Elite Knight", 131),
                new CharacterInfo(2, "Mala Czarodziejka", 37, "Sorcerer", 130),
            };
            // Content is built before navigating, so the account-management host already holds it
            // when it is shown.
            var profile = new AccountProfile("Totoro", null, "Lubie eksplorować jaskinie i zbierac rzadkie przedmioty. Gram od 2024 roku.",
                42, 3200, 5000, "2024-06-15", true, true, achievements, chars, "public", true, 0);
            BuildAccountManageContent();
            BuildProfileContent(profile);
            NavigateMain(LauncherRoute.AccountManagement, AccountManageHost, LeftAccountButton, HideAccountManagementSiblings);
        }

        if (Environment.GetEnvironmentVariable("DALSAVIK_PREVIEW_PREMIUM") == "1")
        {
            PremiumAccountPanel.Visibility = Visibility.Visible;
            PremiumAccountTitle.Text = UiText.T("KONTO PREMIUM");
            PremiumAccountDetail.Text = UiText.T("Aktywne korzysci Premium");
            PremiumDaysCount.Text = "30";
            PremiumDaysPanel.Visibility = Visibility.Visible;
        }

        // Any integer in the account variable is stored in accountManageTab before
        // BuildAccountManageContent runs, so the content is built for that tab; a missing or
        // non-numeric value skips the block.
        if (int.TryParse(Environment.GetEnvironmentVariable("DALSAVIK_PREVIEW_ACCOUNT"), out var accountTab))
        {
            accountManageTab = accountTab;
            BuildAccountManageContent();
            BuildProfileContent(null);
            NavigateMain(LauncherRoute.AccountManagement, AccountManageHost, LeftAccountButton, HideAccountManagementSiblings);
        }

        if (Environment.GetEnvironmentVariable("DALSAVIK_PREVIEW_RULES") == "1")
        {
            BuildRulesContent();
            NavigateMain(LauncherRoute.Rules, RulesHost, LeftRulesButton);
        }

        // The form flag chooses whether the new-character form is shown; when it is shown, its
        // name box gets a default localized value.
        ShowCharacterForm(form);
        if (form)
        {
            NewCharacterName.Text = UiText.T("Nowy Bohater");
        }

        var scrollTo = Environment.GetEnvironmentVariable("DALSAVIK_PREVIEW_SCROLL");
        // BringIntoView is queued through Dispatcher.BeginInvoke so it runs after this method has
        // returned, not immediately. The value 1 targets the beta access panel, detail the mount
        // reward detail, stats the achievements tab and world the world status.
        if (scrollTo == "1")
        {
            Dispatcher.BeginInvoke(() => BetaAccessPanel.BringIntoView());
        }
        else if (scrollTo == "detail")
        {
            Dispatcher.BeginInvoke(() => MountRewardDetail.BringIntoView());
        }
        else if (scrollTo == "stats")
        {
            Dispatcher.BeginInvoke(() => StatsTabAchievements.BringIntoView());
        }
        else if (scrollTo == "world")
        {
            Dispatcher.BeginInvoke(() => WorldStatus.BringIntoView());
        }

        // For the page variable, help and report build their content before navigating, and
        // mailbox navigates and then fills the list with a single no-messages entry. Settings,
        // wiki and map reuse the normal click handlers with this window as sender. Unknown values
        // do nothing.
        switch (Environment.GetEnvironmentVariable("DALSAVIK_PREVIEW_PAGE"))
        {
            case "help":
                BuildHelpContent();
                NavigateMain(LauncherRoute.Help, HelpHost, null, () =>
                {
                    AccountHost.Visibility = Visibility.Collapsed;
                    WheelHost.Visibility = Visibility.Collapsed;
                    CasinoHost.Visibility = Visibility.Collapsed;
                });
                break;
            case "report":
                BuildReportContent();
                NavigateMain(LauncherRoute.Report, ReportHost, null, () =>
                {
                    AccountHost.Visibility = Visibility.Collapsed;
                    WheelHost.Visibility = Visibility.Collapsed;
                    CasinoHost.Visibility = Visibility.Collapsed;
                });
                break;
            case "settings":
                OpenSettings(this, new RoutedEventArgs());
                break;
            case "mailbox":
                NavigateMain(LauncherRoute.Mailbox, MailboxHost, null, () =>
                {
                    AccountHost.Visibility = Visibility.Collapsed;
                    WheelHost.Visibility = Visibility.Collapsed;
                    CasinoHost.Visibility = Visibility.Collapsed;
                });
                MailboxList.Children.Clear();
                MailboxList.Children.Add(new TextBlock
                {
                    Text = UiText.T("Brak wiadomosci"),
                    FontSize = 12,
                    Foreground = MutedBrush(),
                    Margin = new Thickness(8),
                    TextWrapping = TextWrapping.Wrap
                });
                break;
            case "wiki":
                OpenWikiClick(this, new RoutedEventArgs());
                break;
            case "map":
                OpenMapClick(this, new RoutedEventArgs());
                break;
        }

        // PreviewWorld sets the world status, the status line and the play button; Detail is then
        // overwritten below with the character the game will start as.
        PreviewWorld();
        PlayButton.Content = UiText.T("GRAJ");
        PlayButton.IsEnabled = true;
        Status.Text = UiText.T("Klient gotowy do gry") + "  ·  OTClient Dalsavik 8.60";
        Detail.Text = UiText.T("Wejdziesz do gry jako") + " Totoro";
        Progress.Value = 100;
        // If no row is selected, the stats panel is left unchanged.
        if (CharacterList.SelectedItem is not CharacterRow previewSel)
        {
            return;
        }

        ShowStats(previewSel);
    }

    /// <summary>
    /// The feed URL supplies only the scheme and host, because the absolute path
    /// /clientcreateaccount.php replaces its path. The language is read through a callback each
    /// time the view asks for it, and the second callback lets the view trigger RefreshFeed, which
    /// returns to the home route and reloads the feed.
    /// </summary>
    private AccountView CreateAccountView()
    {
        var view = new AccountView(new Uri(new Uri(config.FeedUrl), "/clientcreateaccount.php"), () => UiText.Language, () => RefreshFeed(this, new RoutedEventArgs()));
        AccountHost.Children.Add(view);
        return view;
    }

    /// <summary>
    /// Check and repair share CheckAsync and differ only by ScanMode: Verify for checking, Repair
    /// for repairing.
    /// </summary>
    private async void CheckClick(object sender, RoutedEventArgs e)
    {
        await CheckAsync(false, ScanMode.Verify);
    }

    private async void RepairClick(object sender, RoutedEventArgs e)
    {
        await CheckAsync(false, ScanMode.Repair);
    }

    /// <summary>
    /// Stops TV playback before returning to the home route, and reloads the feed only after the
    /// navigation call has switched the view.
    /// </summary>
    private async void RefreshFeed(object sender, RoutedEventArgs e)
    {
        TvContent.Stop();
        NavigateMain(LauncherRoute.Home, HomeContent, NavHome, () =>
        {
            AccountHost.Visibility = Visibility.Collapsed;
            WheelHost.Visibility = Visibility.Collapsed;
            CasinoHost.Visibility = Visibility.Collapsed;
        });
        await LoadFeedAsync();
    }

    private async void OpenTv(object sender, RoutedEventArgs e)
    {
        // Navigates first so the TV host is visible, then starts it with the current UI language.
        NavigateMain(LauncherRoute.Television, TvContent, null, () =>
        {
            AccountHost.Visibility = Visibility.Collapsed;
            WheelHost.Visibility = Visibility.Collapsed;
            CasinoHost.Visibility = Visibility.Collapsed;
        });
        await TvContent.StartAsync(UiText.Language);
    }

    /// <summary>
    /// Downloads the feed with the closing token, so shutting the window cancels the request;
    /// cancellation is swallowed and leaves WorldStatus as it was. Any other failure, including a
    /// missing world property, for which GetProperty throws, sets the unavailable text and logs the
    /// exception. ApplyBetaWorldDensity runs after every outcome.
    /// </summary>
    private async Task LoadFeedAsync()
    {
        try
        {
            using var doc = JsonDocument.Parse(await FeedHttp.GetStringAsync(config.FeedUrl, closing.Token));
            var feed = doc.RootElement;
            var world = feed.GetProperty("world");
            // Only a JSON true literal counts as online; the string true, a missing field or any
            // other value shows OFFLINE in salmon. The player count is shown as the element's raw
            // text and defaults to 0 when absent.
            var online = world.TryGetProperty("online", out var o) && o.ValueKind == JsonValueKind.True;
            var players = world.TryGetProperty("players", out var p) ? p.ToString() : "0";
            WorldStatus.Text = UiText.T(UiText.T((online ? "ONLINE" : "OFFLINE") + "  Gracze " + players));
            WorldStatus.Foreground = online ? Brushes.LightGreen : Brushes.LightSalmon;
            // Both boosted slots are read from the same object; when boosted is absent, the
            // previous labels stay as they were.
            if (feed.TryGetProperty("boosted", out var boost))
            {
                ApplyBoostedSlot(boost, "creature", BoostedCreatureName,
                    BoostedCreatureImage, BoostedCreatureBoost);
                ApplyBoostedSlot(boost, "boss", BoostedBossName, BoostedBossImage,
                    BoostedBossBoost);
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception exception)
        {
            WorldStatus.Text = UiText.T(UiText.T("Status niedostepny"));
            Log(exception);
        }
        ApplyBetaWorldDensity();
    }

    /// <summary>
    /// Writes fixed boosted names, an ONLINE status with zero players and a ready play button
    /// without reading the feed, filling the same controls LoadFeedAsync and ApplyBoostedSlot set.
    /// </summary>
    public void PreviewWorld()
    {
        BoostedCreatureName.Text = "Bat";
        BoostedCreatureBoost.Text = UiText.T("Boost aktywny");
        BoostedBossName.Text = "Grorlam";
        BoostedBossBoost.Text = UiText.T("Boost aktywny");
        WorldStatus.Text = UiText.T("ONLINE  Gracze 0");
        WorldStatus.Foreground = Brushes.LightGreen;
        Status.Text = UiText.T("Klient gotowy do gry") + "  ·  OTClient Dalsavik 8.60";
        Detail.Text = UiText.T("Podpis i pliki zweryfikowane");
        Progress.Value = 100;
        PlayButton.Content = UiText.T("GRAJ");
        PlayButton.IsEnabled = true;
        ApplyBetaWorldDensity();
    }

    /// <summary>
    /// Fills one boosted slot from boost[key]. The slot is shown only when that entry is an object
    /// whose name is a non-empty string; otherwise control falls through to the end, which sets a
    /// dash, no image and empty boost text.
    /// </summary>
    private void ApplyBoostedSlot(JsonElement boost, string key, TextBlock label,
        ApngImage image, TextBlock boostLabel)
    {
        if (boost.TryGetProperty(key, out var creature) &&
            creature.ValueKind == JsonValueKind.Object &&
            creature.TryGetProperty("name", out var name))
        {
            var monsterName = name.GetString();
            if (!string.IsNullOrEmpty(monsterName))
            {
                label.Text = UiText.T(monsterName);
                // The name is URL-escaped, so a space in a name is sent as %20 in the query.
                var appearancePath = "/api/appearance?kind=monster&name=" +
                    Uri.EscapeDataString(monsterName);
                image.SourceUrl = auth.AppearanceUri(appearancePath).AbsoluteUri;
                var boosts = new System.Collections.Generic.List<string>();
                if (creature.TryGetProperty("lootBonus", out var lootBonus) &&
                    lootBonus.ValueKind == JsonValueKind.Number)
                {
                    // The 0 format rounds bonuses to a whole percent, so a lootBonus of 25.4
                    // becomes Loot +25%; zero, negative and non-number values are left out.
                    var percent = lootBonus.GetDouble();
                    if (percent > 0)
                    {
                        boosts.Add("Loot +" + percent.ToString("0") + "%");
                    }
                }
                if (creature.TryGetProperty("xpBonus", out var xpBonus) &&
                    xpBonus.ValueKind == JsonValueKind.Number)
                {
                    var percent = xpBonus.GetDouble();
                    if (percent > 0)
                    {
                        boosts.Add("XP +" + percent.ToString("0") + "%");
                    }
                }
                // A free-text boosts string is appended unchanged after the numeric bonuses.
                if (creature.TryGetProperty("boosts", out var bossBoosts) &&
                    bossBoosts.ValueKind == JsonValueKind.String)
                {
                    var text = bossBoosts.GetString();
                    if (!string.IsNullOrEmpty(text))
                    {
                        boosts.Add(text);
                    }
                }
                // Parts are joined with a middle dot, for example Loot +25% · XP +50%; with no
                // parts, a generic active-boost text is shown, so the label is never empty for a
                // valid slot.
                boostLabel.Text = boosts.Count > 0
                    ? string.Join(" · ", boosts)
                    : UiText.T("Boost aktywny");
                return;
            }
        }
        label.Text = "—";
        image.SourceUrl = null;
        boostLabel.Text = "";
    }

    void OpenPortal(string suffix)
    {
        // Trailing slashes on PortalUrl are trimmed so that a suffix starting with / does not
        // produce a double slash; a base ending in / plus /wiki yields a single /wiki.
        OpenExternal(new ProcessStartInfo(config.PortalUrl.TrimEnd('/') + suffix) { UseShellExecute = true });
    }

    void StartFeatured()
    {
        ShowFeatured(0);
    }

    /// <summary>
    /// The card's Tag holds the post index that ShowFeatured assigned, and a missing or non-numeric
    /// Tag ignores the click. featuredIndex is updated before OpenNews is called.
    /// </summary>
    private void HomeNewsClick(object sender, MouseButtonEventArgs e)
    {
        if (sender is FrameworkElement element && int.TryParse(element.Tag?.ToString(), out var index))
        {
            featuredIndex = index;
            OpenNews(sender, e);
        }
    }

    /// <summary>
    /// Wraps any integer into range with a double modulo so negative values work: index -1 with 5
    /// posts gives (-1 % 5 + 5) % 5 = 4. The featured post fills the main area, and the next two
    /// posts, also wrapped, fill the side cards, whose Tags record their indexes for HomeNewsClick.
    /// With one post, both side cards repeat it; with two, the second card shows the featured post
    /// again. An empty list returns without touching the controls or featuredIndex.
    /// </summary>
    void ShowFeatured(int index)
    {
        var posts = FeaturedPosts.All;
        if (posts.Count == 0)
        {
            return;
        }

        featuredIndex = (index % posts.Count + posts.Count) % posts.Count;
        var language = UiText.Language;
        var post = posts[featuredIndex];
        FeaturedTag.Text = post.Tag(language);
        NewsTitle.Text = post.Title(language);
        NewsBody.Text = post.Text(language);
        NewsBody.ToolTip = post.Text(language);
        FeaturedCounter.Text = (featuredIndex + 1) + " / " + posts.Count;
        var nextIndex = (featuredIndex + 1) % posts.Count;
        var afterIndex = (featuredIndex + 2) % posts.Count;
        ShowSidePost(posts[nextIndex], HomeNewsTagA, HomeNewsTitleA, HomeNewsBodyA);
        HomeNewsCardA.Tag = nextIndex;
        ShowSidePost(posts[afterIndex], HomeNewsTagB, HomeNewsTitleB, HomeNewsBodyB);
        HomeNewsCardB.Tag = afterIndex;

        void ShowSidePost(FeaturedPost sidePost, TextBlock tag, TextBlock title, TextBlock body)
        {
            tag.Text = sidePost.Tag(language);
            title.Text = sidePost.Title(language);
            body.Text = sidePost.Text(language);
        }
    }

    /// <summary>
    /// Steps relative to the stored index, and ShowFeatured wraps past either end.
    /// </summary>
    void FeaturedStep(int delta)
    {
        ShowFeatured(featuredIndex + delta);
    }

    private void FeaturedPrevClick(object sender, RoutedEventArgs e)
    {
        FeaturedStep(-1);
    }

    private void FeaturedNextClick(object sender, RoutedEventArgs e)
    {
        FeaturedStep(1);
    }

    private void FeaturedPause(object sender, MouseEventArgs e)
    {
    }

    private void FeaturedResume(object sender, MouseEventArgs e)
    {
    }

    private void OpenLibrary(object sender, RoutedEventArgs e)
    {
        OpenPortal("/wiki");
    }

    private void OpenFolder(object sender, RoutedEventArgs e)
    {
        // Opens the client directory in Explorer through OpenExternal, so a failure is logged and
        // reported instead of thrown.
        OpenExternal(new ProcessStartInfo("explorer.exe", root) { UseShellExecute = true });
    }

    /// <summary>
    /// The using statement disposes the Process handle at once without waiting for the program;
    /// Process.Start may return null, which using accepts. Any exception is logged and reported in
    /// a message box.
    /// </summary>
    void OpenExternal(ProcessStartInfo info)
    {
        try
        {
            using (Process.Start(info))
            {
            }
        }
        catch (Exception exception)
        {
            Log(exception);
            MessageBox.Show(UiText.T("Nie mozna otworzyc. Szczegoly zapisano w logu launchera."), "Dalsavik");
        }
    }

    private void LegacySettings(object sender, RoutedEventArgs e)
    {
        MessageBox.Show("Katalog klienta: " + root + "\nSerwer: 203.0.113.10  Port 7173  Protokol 860\nPliki sa weryfikowane przed kazdym uruchomieniem", "Ustawienia Dalsavik");
    }

    /// <summary>
    /// Stops TV playback and syncs the checkbox from the saved preferences before the settings page
    /// is shown.
    /// </summary>
    private void OpenSettings(object sender, RoutedEventArgs e)
    {
        TvContent.Stop();
        HideLauncherWhileGameRunsCheckBox.IsChecked = preferences.HideLauncherWhileGameRuns;
        NavigateMain(LauncherRoute.Settings, SettingsHost, NavSettings, () =>
        {
            AccountHost.Visibility = Visibility.Collapsed;
            WheelHost.Visibility = Visibility.Collapsed;
            CasinoHost.Visibility = Visibility.Collapsed;
        });
    }

    /// <summary>
    /// The null check covers the handler firing before the named checkbox field is assigned during
    /// window initialization. The preferences record is replaced by a copy with the new flag and
    /// saved at once; if saving fails, the in-memory copy keeps the change and the error is logged
    /// and reported.
    /// </summary>
    void HideLauncherWhileGameRunsChanged(object sender, RoutedEventArgs e)
    {
        if (HideLauncherWhileGameRunsCheckBox is null)
        {
            return;
        }
        preferences = preferences with
        {
            HideLauncherWhileGameRuns = HideLauncherWhileGameRunsCheckBox.IsChecked == true
        };
        try
        {
            preferences.Save();
        }
        catch (Exception exception)
        {
            Log(exception);
            MessageBox.Show(UiText.T("Nie mozna zapisac ustawien."), "Dalsavik");
        }
    }

    private async void ChooseClientDirectoryFromSettings(object sender, RoutedEventArgs e)
    {
        // Changing the directory is refused while busy or running; after a new directory is
        // chosen, a verify scan runs with true as its first argument.
        if (busy || running)
        {
            MessageBox.Show(UiText.T("Wstrzymaj pobieranie lub zamknij gre przed zmiana ustawien"), "Dalsavik");
            return;
        }
        if (ChooseDirectory())
        {
            await CheckAsync(true, ScanMode.Verify);
        }
    }

    /// <summary>
    /// Returns false without changes when the dialog is cancelled. Otherwise the choice is saved
    /// and made current in UiText, then the window is relocalized, the language list is rebuilt and
    /// the featured post is redrawn at the same index so its text appears in the new language.
    /// </summary>
    bool ChooseLanguage()
    {
        var dialog = new LanguageWindow { Owner = this };
        if (dialog.ShowDialog() != true)
        {
            return false;
        }

        preferences = preferences with { Language = dialog.Selected };
        preferences.Save();
        UiText.SetLanguage(dialog.Selected);
        UiLocalizer.Apply(this);
        BuildLanguageList();
        ShowFeatured(featuredIndex);
        return true;
    }

}
