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
        RulesContent.Children.Clear();

        var muted = new SolidColorBrush(Color.FromRgb(145, 170, 183));
        var light = new SolidColorBrush(Color.FromRgb(201, 214, 220));

        RulesContent.Children.Add(new TextBlock
        {
            Text = UiText.T("Regulamin Dalsavik"),
            Style = S("SectionTitle"),
            FontSize = 18,
            Margin = new Thickness(0, 0, 0, 14)
        });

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

    private static SolidColorBrush GoldBrush() => new SolidColorBrush(Color.FromRgb(216, 189, 128));
    private static SolidColorBrush MutedBrush() => new SolidColorBrush(Color.FromRgb(145, 170, 183));
    private static SolidColorBrush LightBrush() => new SolidColorBrush(Color.FromRgb(237, 228, 209));
    private static SolidColorBrush ErrBrush() => new SolidColorBrush(Color.FromRgb(224, 128, 110));
    private static SolidColorBrush OkBrush() => new SolidColorBrush(Color.FromRgb(111, 191, 143));
    private static SolidColorBrush OnlineBrush() => new SolidColorBrush(Color.FromRgb(111, 191, 143));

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
        _ = LoadSocialAsync();
        _ = BuildGuildSocialSectionAsync();
        _ = UpdateInboxBadgeAsync();
    }

    private void SetChatTab(string tab)
    {
        if (tab != "conversation")
        {
            chatReturnTab = tab;
        }

        chatTab = tab;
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

    private void ChatTabInboxClick(object sender, RoutedEventArgs e)
    {
        SetChatTab("inbox");
        _ = UpdateInboxBadgeAsync();
    }

    private void ChatTabVoiceClick(object sender, RoutedEventArgs e) => SetChatTab("voice");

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

    private void OpenVoiceChatClick(object sender, RoutedEventArgs e)
    {
        OpenChat(UiText.T("Kanał drużynowy"));
    }

    private async Task LoadSocialAsync()
    {
        try
        {
            var (ok, msg, friends) = await auth.FetchFriendsAsync(closing.Token);

            SocialContent.Children.Clear();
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

            var online = friends.Where(f => f.IsOnline).ToList();
            var offline = friends.Where(f => !f.IsOnline).ToList();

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
            Log(ex);
        }
    }

    private UIElement BuildFriendRow(FriendEntry f)
    {
        var row = new Border
        {
            Padding = new Thickness(10, 4, 6, 4),
            Cursor = Cursors.Hand,
            Background = Brushes.Transparent
        };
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

        row.MouseLeftButtonDown += (_, _) =>
        {
            if (LoggedIn)
            {
                _ = LoadAndShowPublicProfile(f.Name);
            }
        };
        return row;
    }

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

        var online = friends.Where(f => f.Online).ToArray();

        SocialOnlineCount.Text = $"{online.Length}/{friends.Length}";

        SocialContent.Children.Add(new TextBlock
        {
            Text = $"{UiText.T("ONLINE")} ({online.Length})",
            Style = S("Eyebrow"),
            FontSize = 9,
            Foreground = OnlineBrush(),
            Margin = new Thickness(14, 4, 14, 6)
        });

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
        if (!LoggedIn)
        {
            MessageBox.Show(UiText.T("Zaloguj sie, aby otworzyc skrzynke."), "Dalsavik");
            return;
        }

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
        _ = LoadMailboxAsync();
    }

    private void MailboxInboxClick(object sender, RoutedEventArgs e)
    {
        mailboxFolder = "inbox";
        _ = LoadMailboxAsync();
    }

    private void MailboxSentClick(object sender, RoutedEventArgs e)
    {
        mailboxFolder = "sent";
        _ = LoadMailboxAsync();
    }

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
                row.Click += async (_, _) =>
                {
                    ShowMail(mail);
                    if (!mail.IsOutgoing && !mail.IsRead)
                    {
                        await auth.MarkMailReadAsync(mail.Id, closing.Token);
                    }
                };
                MailboxList.Children.Add(row);
            }

            ShowMail(mails[0]);
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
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
}
