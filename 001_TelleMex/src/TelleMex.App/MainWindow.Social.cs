/*
 * Builds the social side of the main window in code: a static rules page, the friends and guild
 * lists, a tabbed chat pane, the inbox badge and a two-folder mailbox with a compose form. Each
 * list is rebuilt from scratch by clearing its panel and adding newly made TextBlocks, Borders and
 * Buttons, coloured by small brush helpers. Data comes from the auth service's fetch and send
 * calls, all given closing.Token. BuildSocialPanel starts the friends, guild and inbox loads
 * without awaiting them, so they can finish in any order, and each writes only its own controls.
 * The fields chatTab, chatReturnTab, chatTargetName and mailboxFolder carry state between the tab
 * handlers, the chat send and the mailbox reloads.
 */
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Collections.Concurrent;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using TelleMex.Core;
using TelleMex.App.Navigation;

namespace TelleMex.App;

public partial class MainWindow : Window
{
    private void BuildRulesContent()
    {
        // Clearing first means a repeat call rebuilds the page instead of adding a second copy
        // below the first.
        RulesContent.Children.Clear();

        var muted = MutedBrush();
        // Text colour for the rule lines, made once and shared by every line in all sections.
        var light = new SolidColorBrush(Color.FromRgb(201, 214, 220));

        RulesContent.Children.Add(new TextBlock
        {
            Text = UiText.T("Regulamin Dalsavik"),
            Style = S("SectionTitle"),
            FontSize = 18,
            Margin = new Thickness(0, 0, 0, 14)
        });

        // Each tuple holds a header, a key and the section's lines, and every text goes through
        // UiText.T so the page follows the current UI language.
        var sections = new[]
        {
            (UiText.T("REGULAMIN STRONY WWW"), "rules-website", new[]
            {
                UiText.T("1. Konto nalezy do osoby, ktora je zarejestrowala. Udostepnianie danych logowania jest zabronione."),
                UiText.T("2. Zabrania sie rozpowszechniania tresci oszczezczych, wulgarnych lub naruszajacych prawa innych graczy."),
                UiText.T("3. Handel kontami, postaciami lub przedmiotami za realne pieniadze poza oficjalnym systemem jest zabroniony."),
                UiText.T("4. Administracja zastrzega sobie prawo do zmiany regulaminu. Zmiany obowiazuja od momentu publikacji.")
            }),
            (UiText.T("REGULAMIN LAUNCHERA"), "rules-launcher", new[]
            {
                UiText.T("1. Launcher sluzy wylacznie do logowania, aktualizacji i uruchamiania klienta Dalsavik."),
                UiText.T("2. Modyfikacja launchera, dekompilacja lub inzynieria wsteczna sa zabronione."),
                UiText.T("3. Uruchamianie wielu instancji klienta wymaga uprawnienia administracyjnego (multi-client token)."),
                UiText.T("4. Dane logowania sa przechowywane lokalnie z szyfrowaniem DPAPI i nie sa przekazywane osobom trzecim.")
            }),
            (UiText.T("REGULAMIN SERWERA GRY"), "rules-server", new[]
            {
                UiText.T("1. Uzywanie botow, macrowania lub oprogramowania automatyzujacego rozgrywke jest zabronione."),
                UiText.T("2. Wykorzystywanie bledow gry (buguse) nalezy zglosic administracji. Swiadome korzystanie z nich skutkuje kara."),
                UiText.T("3. Blokowanie spawnu, celowe przeszkadzanie innym graczom oraz trollowanie jest karane."),
                UiText.T("4. Nazwy postaci nie moga zawierac tresci wulgarnych, oszczezczych ani nawiazujacych do osob rzeczywistych."),
                UiText.T("5. Handlowanie w grze jest dozwolone na warunkach serwera. Oszustwa w handlu sa karane.")
            })
        };

        // Each section gets an Eyebrow header, its lines and then a divider. The divider follows
        // every section, including the last, so the footer always sits below one.
        foreach (var (header, _, items) in sections)
        {
            RulesContent.Children.Add(new TextBlock
            {
                Text = header,
                Style = S("Eyebrow"),
                Margin = new Thickness(0, 8, 0, 8)
            });

            foreach (var item in items)
            {
                RulesContent.Children.Add(new TextBlock
                {
                    Text = item,
                    FontSize = 12,
                    Foreground = light,
                    LineHeight = 18,
                    TextWrapping = TextWrapping.Wrap,
                    Margin = new Thickness(0, 2, 0, 4)
                });
            }

            // A one-pixel rule with the same RGB as GoldBrush but partly transparent, so it reads
            // as a faint gold line.
            RulesContent.Children.Add(new Border
            {
                Height = 1,
                Background = new SolidColorBrush(Color.FromArgb(85, 216, 189, 128)),
                Margin = new Thickness(0, 10, 0, 6)
            });
        }

        RulesContent.Children.Add(new TextBlock
        {
            Text = UiText.T("Regulamin obowiązuje w launcherze, na portalu oraz w świecie gry."),
            FontSize = 11,
            Foreground = muted,
            Margin = new Thickness(0, 4, 0, 0)
        });
    }

    /// <summary>
    /// Each helper returns a new, unfrozen brush on every call, so one element's brush can change
    /// without affecting others. OkBrush and OnlineBrush use the same colour.
    /// </summary>
    private static SolidColorBrush GoldBrush() => new SolidColorBrush(Color.FromRgb(216, 189, 128));
    private static SolidColorBrush MutedBrush() => new SolidColorBrush(Color.FromRgb(145, 170, 183));
    private static SolidColorBrush LightBrush() => new SolidColorBrush(Color.FromRgb(237, 228, 209));
    private static SolidColorBrush ErrBrush() => new SolidColorBrush(Color.FromRgb(224, 128, 110));
    private static SolidColorBrush OkBrush() => new SolidColorBrush(Color.FromRgb(111, 191, 143));
    private static SolidColorBrush OnlineBrush() => new SolidColorBrush(Color.FromRgb(111, 191, 143));

    /// <summary>
    /// Resets the voice controls and reselects the current chatTab before the lists load, so the
    /// pane shows the right tab at once. A single loading line stands in for the friends list until
    /// LoadSocialAsync replaces it.
    /// </summary>
    private void BuildSocialPanel()
    {
        UpdateVoiceUi();
        SetChatTab(chatTab);
        SocialContent.Children.Clear();
        SocialContent.Children.Add(new TextBlock
        {
            Text = UiText.T("Ladowanie..."),
            FontSize = 11,
            Foreground = MutedBrush(),
            Margin = new Thickness(14, 4, 14, 4)
        });
        // These three tasks are not awaited. The friends load fills SocialContent, the guild load
        // fills GuildSocialContent and the inbox load sets the badge, so their completion order
        // does not matter.
        _ = LoadSocialAsync();
        _ = BuildGuildSocialSectionAsync();
        _ = UpdateInboxBadgeAsync();
    }

    /// <summary>
    /// Five tab names are recognised: friends, guild, inbox, voice and conversation. Any other
    /// string marks no header button and collapses all five panes.
    /// </summary>
    private void SetChatTab(string tab)
    {
        // Only list tabs are remembered, so Back never returns to the conversation itself. For
        // example, friends, then a chat opened from a friend row, then Back, lands on friends
        // again.
        if (tab != "conversation")
        {
            chatReturnTab = tab;
        }

        chatTab = tab;
        // The selected header button gets Tag "active" and the others get null. For conversation,
        // which has no header button, all four tags are cleared.
        ChatTabFriends.Tag = tab == "friends" ? "active" : null;
        ChatTabGuild.Tag = tab == "guild" ? "active" : null;
        ChatTabInbox.Tag = tab == "inbox" ? "active" : null;
        ChatTabVoice.Tag = tab == "voice" ? "active" : null;
        ChatPaneFriends.Visibility = tab == "friends" ? Visibility.Visible : Visibility.Collapsed;
        ChatPaneGuild.Visibility = tab == "guild" ? Visibility.Visible : Visibility.Collapsed;
        ChatPaneInbox.Visibility = tab == "inbox" ? Visibility.Visible : Visibility.Collapsed;
        VoicePanel.Visibility = tab == "voice" ? Visibility.Visible : Visibility.Collapsed;
        ChatPaneConversation.Visibility = tab == "conversation" ? Visibility.Visible : Visibility.Collapsed;
    }

    private void ChatBackClick(object sender, RoutedEventArgs e)
    {
        SetChatTab(chatReturnTab);
    }

    private void ChatTabFriendsClick(object sender, RoutedEventArgs e) => SetChatTab("friends");

    private void ChatTabGuildClick(object sender, RoutedEventArgs e) => SetChatTab("guild");

    /// <summary>
    /// Opening the inbox tab also recounts unread mail, so the badge is current each time the tab
    /// is shown.
    /// </summary>
    private void ChatTabInboxClick(object sender, RoutedEventArgs e)
    {
        SetChatTab("inbox");
        _ = UpdateInboxBadgeAsync();
    }

    private void ChatTabVoiceClick(object sender, RoutedEventArgs e) => SetChatTab("voice");

    /// <summary>
    /// When not logged in it returns and leaves the controls as they were. Otherwise it puts the
    /// voice area in a fixed placeholder state: dot hidden, status text set, participant count
    /// emptied and all three buttons disabled.
    /// </summary>
    private void UpdateVoiceUi()
    {
        if (!LoggedIn)
        {
            return;
        }

        VoiceTabDot.Visibility = Visibility.Collapsed;
        VoiceConnectionStatus.Text = UiText.T("Transmisja glosu zostanie podlaczona wkrotce");
        VoiceConnectionStatus.Foreground = MutedBrush();
        VoiceParticipantCount.Text = "";
        VoiceMuteButton.IsEnabled = false;
        VoiceDeafenButton.IsEnabled = false;
        VoiceTalkButton.IsEnabled = false;
    }

    private void ToggleVoiceMuteClick(object sender, RoutedEventArgs e)
    {
        voiceMuted = !voiceMuted;
        UpdateVoiceUi();
    }

    private void ToggleVoiceDeafenClick(object sender, RoutedEventArgs e)
    {
        voiceDeafened = !voiceDeafened;
        UpdateVoiceUi();
    }

    /// <summary>
    /// Opens the conversation pane for the team channel. OpenChat recognises this case by the same
    /// translated label.
    /// </summary>
    private void OpenVoiceChatClick(object sender, RoutedEventArgs e)
    {
        OpenChat(UiText.T("Kanał drużynowy"));
    }

    /// <summary>
    /// Each call resets the conversation view. It clears old messages, stores the target that
    /// SendChatMessageClick sends to, shows one hint line and switches to the conversation pane.
    /// </summary>
    private void OpenChat(string name)
    {
        // Czat nie ma wlasnego transportu: rozmowa z graczem idzie przez skrzynke (mailbox/send), kanal druzynowy nie ma wywolania.
        chatTargetName = name;
        ChatOverlayTitle.Text = name;
        ChatMessages.Children.Clear();
        // Channel mode is detected only by equality with the translated label, so this line and
        // OpenVoiceChatClick must pass identical text through UiText.T. In channel mode both the
        // input and the send button are disabled.
        var channel = name == UiText.T("Kanał drużynowy");
        ChatInput.IsEnabled = !channel;
        SendChatButton.IsEnabled = !channel;
        ChatMessages.Children.Add(new TextBlock
        {
            Text = channel ? UiText.T("Czat kanalu zostanie podlaczony wkrotce") : UiText.T("Wiadomosci z czatu trafiaja do skrzynki odbiorcy"),
            FontSize = 11,
            Foreground = MutedBrush(),
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 8)
        });
        SetChatTab("conversation");
    }

    /// <summary>
    /// Sends the typed text as a mail to chatTargetName with a fixed translated subject. It is
    /// async void because it is an event handler.
    /// </summary>
    private async void SendChatMessageClick(object sender, RoutedEventArgs e)
    {
        var text = ChatInput.Text.Trim();
        // Whitespace-only input is dropped without sending a request.
        if (text.Length == 0) return;
        // Disabling the button during the await blocks a second send. ChatInputKeyDown checks the
        // same flag, so Enter does nothing while a send is pending or in channel mode.
        SendChatButton.IsEnabled = false;
        var (ok, error) = await auth.SendMailAsync(chatTargetName, UiText.T("Wiadomosc z czatu"), text, closing.Token);
        SendChatButton.IsEnabled = true;
        // The input is cleared only on success, so failed text stays in the box for a retry.
        // Either the sent text or the error is then appended right-aligned, the error in the error
        // colour.
        if (ok) ChatInput.Clear();
        ChatMessages.Children.Add(new TextBlock
        {
            Text = ok ? text : error,
            FontSize = 12,
            Foreground = ok ? LightBrush() : ErrBrush(),
            TextWrapping = TextWrapping.Wrap,
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(24, 2, 0, 2)
        });
        // Scrolls down so the message just appended is visible.
        ChatScrollViewer.ScrollToEnd();
    }

    private void ChatInputKeyDown(object sender, KeyEventArgs e)
    {
        // Reuses the send handler, passing the key arguments as its routed arguments.
        if (e.Key == Key.Enter && SendChatButton.IsEnabled) SendChatMessageClick(sender, e);
    }

    /// <summary>
    /// Makes one list request and then one detail request per guild, each awaited in turn. N guilds
    /// therefore cost N+1 calls, and rows appear guild by guild.
    /// </summary>
    private async Task BuildGuildSocialSectionAsync()
    {
        var (ok, msg, guilds) = await auth.FetchGuildsAsync(closing.Token);
        GuildSocialContent.Children.Clear();
        GuildSocialCount.Text = "";
        // The header is shown only when the list request succeeded and returned at least one
        // guild.
        GuildSocialHeader.Visibility = ok && guilds.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        if (!ok || guilds.Count == 0)
        {
            // On failure this line shows the server message. On success with no guilds it shows
            // the not-a-member text instead.
            GuildSocialContent.Children.Add(new TextBlock { Text = ok ? UiText.T("Nie nalezysz do zadnej gildii") : msg, FontSize = 11, Foreground = MutedBrush(), Margin = new Thickness(14, 4, 14, 4) });
            return;
        }

        int online = 0, members = 0;
        foreach (var g in guilds)
        {
            var (detailOk, detailMsg, guild) = await auth.FetchGuildDetailAsync(g.Id, closing.Token);
            GuildSocialContent.Children.Add(new TextBlock
            {
                Text = detailOk && guild is not null ? guild.Name : g.Name + " — " + detailMsg, FontSize = 11, FontWeight = FontWeights.SemiBold,
                Foreground = GoldBrush(), Margin = new Thickness(14, 2, 14, 4)
            });
            // A guild whose detail failed adds nothing to the counts and gets no member rows.
            if (!detailOk || guild is null) continue;
            // Online members are counted from the listed Members, but the total comes from
            // MemberCount. For example, guild A lists 4 members, 2 online, with MemberCount 12,
            // and guild B fails, giving "2/12".
            online += guild.Members.Count(m => m.IsOnline);
            members += guild.MemberCount;
            foreach (var m in guild.Members)
            {
                var b = new Border { Padding = new Thickness(14, 4, 14, 4) };
                var row = new DockPanel();
                row.Children.Add(new Ellipse { Width = 8, Height = 8, Fill = m.IsOnline ? OnlineBrush() : MutedBrush(),
                    VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 0) });
                var txt = new StackPanel();
                txt.Children.Add(new TextBlock { Text = m.Name, FontSize = 12, Foreground = m.IsOnline ? LightBrush() : MutedBrush() });
                txt.Children.Add(new TextBlock { Text = m.Role, FontSize = 9, Foreground = MutedBrush() });
                row.Children.Add(txt);
                b.Child = row;
                GuildSocialContent.Children.Add(b);
            }
        }
        // The count is written only after every guild has been processed, so partial totals are
        // never shown.
        GuildSocialCount.Text = $"{online}/{members}";
    }

    /// <summary>
    /// Always reads the inbox folder, whatever mailboxFolder holds. Unread means incoming and not
    /// read. For example, 2 unread incoming mails and 1 unread outgoing mail count as 2, and the
    /// badge is shown.
    /// </summary>
    private async Task UpdateInboxBadgeAsync()
    {
        var (ok, msg, mails) = await auth.FetchMailboxAsync("inbox", closing.Token);
        var unread = mails.Count(m => !m.IsRead && !m.IsOutgoing);
        InboxBadge.Visibility = unread > 0 ? Visibility.Visible : Visibility.Collapsed;
        // On failure the server message replaces the status text. On success it shows either the
        // count or the no-new-mail text.
        ChatInboxStatus.Text = !ok ? msg : unread > 0 ? $"{unread} {UiText.T("nowe wiadomosci")}" : UiText.T("Brak nowych wiadomosci");
    }

    private async Task LoadSocialAsync()
    {
        try
        {
            var (ok, msg, friends) = await auth.FetchFriendsAsync(closing.Token);

            // The panel is cleared only after the response arrives. If the request throws, the
            // loading line stays.
            SocialContent.Children.Clear();
            // A failed request leaves SocialOnlineCount at its previous value.
            if (!ok)
            {
                SocialContent.Children.Add(new TextBlock
                {
                    Text = msg,
                    FontSize = 11,
                    Foreground = MutedBrush(),
                    Margin = new Thickness(14, 4, 14, 4)
                });
                return;
            }

            // Splitting the list into online and offline keeps the server's order within each
            // group.
            var online = friends.Where(f => f.IsOnline).ToList();
            var offline = friends.Where(f => !f.IsOnline).ToList();

            // Written as online/total, so 3 online friends out of 8 give "3/8".
            SocialOnlineCount.Text = $"{online.Count}/{friends.Count}";

            if (online.Count > 0)
            {
                SocialContent.Children.Add(new TextBlock
                {
                    Text = $"{UiText.T("ONLINE")} ({online.Count})",
                    Style = S("Eyebrow"),
                    FontSize = 9,
                    Foreground = OnlineBrush(),
                    Margin = new Thickness(14, 4, 14, 6)
                });
                foreach (var f in online)
                {
                    SocialContent.Children.Add(BuildFriendRow(f));
                }
            }

            if (offline.Count > 0)
            {
                SocialContent.Children.Add(new TextBlock
                {
                    Text = $"{UiText.T("OFFLINE")} ({offline.Count})",
                    Style = S("Eyebrow"),
                    FontSize = 9,
                    Foreground = MutedBrush(),
                    Margin = new Thickness(14, 10, 14, 6)
                });
                foreach (var f in offline)
                {
                    SocialContent.Children.Add(BuildFriendRow(f));
                }
            }

            // With zero friends both group blocks are skipped, so the panel holds only this line
            // and the count reads "0/0".
            if (friends.Count == 0)
            {
                SocialContent.Children.Add(new TextBlock
                {
                    Text = UiText.T("Brak znajomych"),
                    FontSize = 11,
                    Foreground = MutedBrush(),
                    Margin = new Thickness(14, 4, 14, 4)
                });
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            // Cancellation is ignored silently. Other exceptions are logged, and the panel keeps
            // whatever it showed before.
            Log(ex);
        }
    }

    /// <summary>
    /// Builds one clickable friend row. It has a hover highlight, a status dot and the name. Online
    /// friends also get a chat button and an "Online" caption.
    /// </summary>
    private UIElement BuildFriendRow(FriendEntry f)
    {
        var row = new Border
        {
            Padding = new Thickness(10, 4, 6, 4),
            Cursor = Cursors.Hand,
            Background = Brushes.Transparent
        };
        // Hovering tints the row and leaving restores the transparent background. The transparent
        // background also lets the empty parts of the row receive mouse events.
        row.MouseEnter += (_, _) => row.Background = new SolidColorBrush(Color.FromArgb(32, 145, 201, 210));
        row.MouseLeave += (_, _) => row.Background = Brushes.Transparent;

        var panel = new DockPanel();
        if (f.IsOnline)
        {
            var chatBtn = new Button
            {
                Content = "💬",
                Style = S("WindowButton"),
                Width = 24,
                Height = 24,
                VerticalAlignment = VerticalAlignment.Center,
                ToolTip = UiText.T("Czat")
            };
            chatBtn.Click += (_, _) => OpenChat(f.Name);
            // The button is docked right and added before the other children, so DockPanel gives
            // it the right edge. The name stack, added last, fills the remaining space.
            chatBtn.SetValue(DockPanel.DockProperty, Dock.Right);
            panel.Children.Add(chatBtn);
        }

        panel.Children.Add(new Ellipse
        {
            Width = 8,
            Height = 8,
            Fill = f.IsOnline ? OnlineBrush() : MutedBrush(),
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 8, 0)
        });
        var stack = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        stack.Children.Add(new TextBlock
        {
            Text = f.Name,
            FontSize = 12,
            Foreground = f.IsOnline ? LightBrush() : MutedBrush(),
            TextTrimming = TextTrimming.CharacterEllipsis
        });
        if (f.IsOnline)
        {
            stack.Children.Add(new TextBlock
            {
                Text = UiText.T("Online"),
                FontSize = 9,
                Foreground = OnlineBrush()
            });
        }

        panel.Children.Add(stack);
        row.Child = panel;

        // Clicking the row opens the friend's public profile when logged in. Button handles its
        // own left mouse-down, so a click on the chat button opens the chat without also opening
        // the profile.
        row.MouseLeftButtonDown += (_, _) =>
        {
            if (LoggedIn)
            {
                _ = LoadAndShowPublicProfile(f.Name);
            }
        };
        return row;
    }

    /// <summary>
    /// The profile overlay opens only when the request succeeds with a profile. Otherwise nothing
    /// visible happens, and the message is discarded.
    /// </summary>
    private async Task LoadAndShowPublicProfile(string name)
    {
        try
        {
            var (ok, _, profile) = await auth.FetchPublicProfileAsync(name, closing.Token);
            if (ok && profile is not null)
            {
                BuildOtherProfileContent(profile);
                ShowOverlay(ProfileOverlay);
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            Log(ex);
        }
    }

    /// <summary>
    /// Fills the friends panel from a fixed sample list without any request. Unlike BuildFriendRow,
    /// these rows have no hover, no chat button and no click action.
    /// </summary>
    private void BuildSocialPreview()
    {
        SocialContent.Children.Clear();

        (string Name, string Status, bool Online)[] friends =
        {
            ("Whisker Baron", "4/5 RGM", true),
            ("GreenHopper7", "Online", true),
            ("SirWobbleton", "In Game", true),
            ("Nightquill", "In Game", true),
            ("PixelMoth15", "League+", false),
            ("Zyro0", "League+", false),
            ("Lady Crumble", "League+", false),
            ("AzureWing", "League+", false),
            ("TheKestrel", "League+", false),
            ("Velvet Satchel", "Backofenspray", false),
            ("Driftooo", "Away", false)
        };

        // Four of the eleven entries are flagged online, so the count reads "4/11".
        var online = friends.Where(f => f.Online).ToArray();

        SocialOnlineCount.Text = $"{online.Length}/{friends.Length}";

        // Only an online header is added. Offline rows follow directly without a header of their
        // own.
        SocialContent.Children.Add(new TextBlock
        {
            Text = $"{UiText.T("ONLINE")} ({online.Length})",
            Style = S("Eyebrow"),
            FontSize = 9,
            Foreground = OnlineBrush(),
            Margin = new Thickness(14, 4, 14, 6)
        });

        // Shows a status line under every name, green for online entries and muted otherwise.
        void AddFriend((string Name, string Status, bool Online) f)
        {
            var row = new Border
            {
                Padding = new Thickness(14, 4, 14, 4),
                Background = Brushes.Transparent
            };
            var panel = new DockPanel();
            panel.Children.Add(new Ellipse
            {
                Width = 8, Height = 8,
                Fill = f.Online ? OnlineBrush() : MutedBrush(),
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 8, 0)
            });
            var stack = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            stack.Children.Add(new TextBlock
            {
                Text = f.Name, FontSize = 12,
                Foreground = f.Online ? LightBrush() : MutedBrush(),
                TextTrimming = TextTrimming.CharacterEllipsis
            });
            stack.Children.Add(new TextBlock
            {
                Text = f.Status, FontSize = 9,
                Foreground = f.Online ? OnlineBrush() : MutedBrush()
            });
            panel.Children.Add(stack);
            row.Child = panel;
            SocialContent.Children.Add(row);
        }

        foreach (var f in friends) AddFriend(f);
    }

    private void OpenInboxClick(object sender, RoutedEventArgs e)
    {
        // A logged-out user gets a message box and no navigation.
        if (!LoggedIn)
        {
            MessageBox.Show(UiText.T("Zaloguj sie, aby otworzyc skrzynke."), "Dalsavik");
            return;
        }

        // Stops the TV content before navigating to the mailbox.
        TvContent.Stop();
        NavigateMain(
            LauncherRoute.Mailbox,
            MailboxHost,
            null,
            () =>
            {
                AccountHost.Visibility = Visibility.Collapsed;
                WheelHost.Visibility = Visibility.Collapsed;
                CasinoHost.Visibility = Visibility.Collapsed;
            });
        // Loads whichever folder mailboxFolder last held, so the mailbox reopens on the folder
        // chosen before.
        _ = LoadMailboxAsync();
    }

    private void MailboxInboxClick(object sender, RoutedEventArgs e)
    {
        // The folder must be set before the load starts, because LoadMailboxAsync reads the field
        // when it sends the request.
        mailboxFolder = "inbox";
        _ = LoadMailboxAsync();
    }

    private void MailboxSentClick(object sender, RoutedEventArgs e)
    {
        mailboxFolder = "sent";
        _ = LoadMailboxAsync();
    }

    /// <summary>
    /// Shows a loading line, fetches the current folder and rebuilds the list and the detail pane.
    /// On success it selects the first mail.
    /// </summary>
    private async Task LoadMailboxAsync()
    {
        MailboxList.Children.Clear();
        MailboxDetail.Children.Clear();
        MailboxList.Children.Add(new TextBlock
        {
            Text = UiText.T("Ladowanie..."),
            FontSize = 11,
            Foreground = MutedBrush(),
            Margin = new Thickness(8)
        });

        try
        {
            var (ok, message, mails) = await auth.FetchMailboxAsync(mailboxFolder, closing.Token);
            MailboxList.Children.Clear();
            MailboxDetail.Children.Clear();
            // The folder buttons are tagged only after the response arrives, and they match the
            // folder that was actually fetched.
            MailboxInboxButton.Tag = mailboxFolder == "inbox" ? "active" : null;
            MailboxSentButton.Tag = mailboxFolder == "sent" ? "active" : null;
            if (!ok)
            {
                MailboxDetail.Children.Add(new TextBlock
                {
                    Text = message,
                    FontSize = 12,
                    Foreground = ErrBrush(),
                    TextWrapping = TextWrapping.Wrap
                });
                return;
            }

            if (mails.Count == 0)
            {
                // The empty-folder text is chosen by folder.
                MailboxDetail.Children.Add(new TextBlock
                {
                    Text = UiText.T(mailboxFolder == "inbox" ? "Brak odebranych wiadomosci." : "Brak wyslanych wiadomosci."),
                    FontSize = 13,
                    Foreground = MutedBrush()
                });
                return;
            }

            foreach (var mail in mails)
            {
                var row = new Button
                {
                    Style = S("SecondaryButton"),
                    HorizontalContentAlignment = HorizontalAlignment.Left,
                    Padding = new Thickness(9, 7, 9, 7),
                    Margin = new Thickness(0, 0, 0, 5),
                    ToolTip = mail.Subject
                };
                var item = new StackPanel();
                item.Children.Add(new TextBlock
                {
                    Text = mail.IsOutgoing ? mail.Recipient : mail.Sender,
                    FontSize = 11,
                    FontWeight = mail.IsRead || mail.IsOutgoing ? FontWeights.Normal : FontWeights.Bold,
                    Foreground = LightBrush(),
                    TextTrimming = TextTrimming.CharacterEllipsis
                });
                item.Children.Add(new TextBlock
                {
                    Text = mail.Subject,
                    FontSize = 10,
                    Foreground = mail.IsRead || mail.IsOutgoing ? MutedBrush() : GoldBrush(),
                    TextTrimming = TextTrimming.CharacterEllipsis
                });
                item.Children.Add(new TextBlock
                {
                    Text = mail.CreatedAt,
                    FontSize = 8,
                    Foreground = MutedBrush()
                });
                row.Content = item;
                // A click shows the mail first. For unread incoming mail it then marks the mail
                // read and recounts the badge. The row keeps the styling set at build time until
                // the list is reloaded.
                row.Click += async (_, _) =>
                {
                    ShowMail(mail);
                    if (!mail.IsOutgoing && !mail.IsRead)
                    {
                        await auth.MarkMailReadAsync(mail.Id, closing.Token);
                        await UpdateInboxBadgeAsync();
                    }
                };
                MailboxList.Children.Add(row);
            }

            // The first mail is opened straight away. The list cannot be empty here because of the
            // check above.
            ShowMail(mails[0]);
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            // Other failures are logged, and the detail pane shows a connection error. If the
            // request itself threw, the list still shows its loading line.
            Log(ex);
            MailboxDetail.Children.Clear();
            MailboxDetail.Children.Add(new TextBlock
            {
                Text = UiText.T("Nie można połączyć z serwerem"),
                Foreground = ErrBrush(),
                FontSize = 12
            });
        }
    }

    /// <summary>
    /// Replaces the detail pane with the subject, a to-or-from line with the date, and the body.
    /// </summary>
    private void ShowMail(LauncherMail mail)
    {
        MailboxDetail.Children.Clear();
        MailboxDetail.Children.Add(new TextBlock { Text = mail.Subject, FontSize = 16, FontWeight = FontWeights.SemiBold, Foreground = GoldBrush(), TextWrapping = TextWrapping.Wrap });
        MailboxDetail.Children.Add(new TextBlock
        {
            Text = (mail.IsOutgoing ? UiText.T("do") + " " + mail.Recipient : UiText.T("od") + " " + mail.Sender) + " · " + mail.CreatedAt,
            FontSize = 11,
            Foreground = MutedBrush(),
            Margin = new Thickness(0, 4, 0, 12)
        });
        MailboxDetail.Children.Add(new TextBlock { Text = mail.Body, FontSize = 12, Foreground = LightBrush(), LineHeight = 18, TextWrapping = TextWrapping.Wrap });
    }

    /// <summary>
    /// Builds a compose form in the detail pane, replacing any mail shown there.
    /// </summary>
    private void ComposeMailClick(object sender, RoutedEventArgs e)
    {
        MailboxDetail.Children.Clear();
        var recipient = new TextBox { Style = S("InputBox"), Height = 30, Margin = new Thickness(0, 2, 0, 8) };
        var subject = new TextBox { Style = S("InputBox"), Height = 30, Margin = new Thickness(0, 2, 0, 8) };
        var body = new TextBox { Style = S("InputBox"), Height = 160, AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, VerticalContentAlignment = VerticalAlignment.Top };
        var status = new TextBlock { FontSize = 11, Foreground = MutedBrush(), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 0) };
        var send = new Button { Content = UiText.T("Wyslij wiadomosc"), Style = S("PrimaryButton"), HorizontalAlignment = HorizontalAlignment.Left, Padding = new Thickness(14, 6, 14, 6), Margin = new Thickness(0, 10, 0, 0) };
        send.Click += async (_, _) =>
        {
            send.IsEnabled = false;
            // Recipient and subject are trimmed, but the body is sent exactly as typed. The button
            // stays disabled during the request to block a double send.
            var (ok, error) = await auth.SendMailAsync(recipient.Text.Trim(), subject.Text.Trim(), body.Text, closing.Token);
            send.IsEnabled = true;
            // On failure the error appears under the form and the typed text stays for a retry.
            if (!ok) { status.Text = error; status.Foreground = ErrBrush(); return; }
            // On success it switches to the sent folder and reloads, which replaces the form with
            // the list.
            mailboxFolder = "sent";
            await LoadMailboxAsync();
        };
        // Labels are passed through UiText.T when added, and each one sits above its input box.
        foreach (var (label, box) in new[] { ("Odbiorca", recipient), ("Temat", subject), ("Wiadomosc", body) })
        {
            MailboxDetail.Children.Add(new TextBlock { Text = UiText.T(label), FontSize = 10, Foreground = GoldBrush() });
            MailboxDetail.Children.Add(box);
        }
        MailboxDetail.Children.Add(send);
        MailboxDetail.Children.Add(status);
    }
}
