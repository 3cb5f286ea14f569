/*
 * Builds parts of the main window in code at run time: the animated language picker, the
 * featured-news overlay, the help FAQ and the contact form, plus the routes that open help, report
 * and account management. The languageListOpen flag is shared by the picker's animation, the
 * outside-click handler and language selection, and keeps them from opening or closing the list
 * twice. Changing the language saves the preference, switches UiText and rebuilds each piece of
 * code-built content that holds translated strings. The help and report views are rebuilt on every
 * visit, and SendReportAsync reads the form fields set by the latest BuildReportContent.
 */
using System.Media;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Input;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using Microsoft.Web.WebView2.Wpf;
using TelleMex.Core;

namespace TelleMex.App;

public partial class MainWindow
{
    /// <summary>
    /// Rebuilds every row from Languages. The row whose code equals UiText.Language gets a check
    /// mark and a tinted background, so this runs again after each language change to move the
    /// tick.
    /// </summary>
    private void BuildLanguageList()
    {
        LanguageCode.Text = UiText.Language.ToUpperInvariant();
        LanguageItems.Children.Clear();
        // Each row is a three-column grid: a fixed 38-pixel column for the code, a stretching
        // column for the label, and an auto-sized column for the check mark.
        foreach (var (code, label) in Languages)
        {
            var current = code == UiText.Language;
            var row = new Grid();
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(38) });
            row.ColumnDefinitions.Add(new ColumnDefinition());
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            var c = new TextBlock { Text = code.ToUpperInvariant(), FontSize = 11, FontWeight = FontWeights.SemiBold, Foreground = (Brush)FindResource("Gold"), VerticalAlignment = VerticalAlignment.Center };
            var l = new TextBlock { Text = label, FontSize = 13, VerticalAlignment = VerticalAlignment.Center };
            Grid.SetColumn(l, 1);
            var ok = new TextBlock { Text = current ? "✓" : "", FontSize = 13, Foreground = (Brush)FindResource("Cyan"), VerticalAlignment = VerticalAlignment.Center };
            Grid.SetColumn(ok, 2);
            row.Children.Add(c);
            row.Children.Add(l);
            row.Children.Add(ok);
            // The resting brush is captured per row so MouseLeave restores that row's own colour.
            // The current language keeps its translucent tint (alpha 85) instead of going
            // transparent.
            var idle = current
                ? new SolidColorBrush(Color.FromArgb(85, 34, 62, 76))
                : Brushes.Transparent;
            var item = new Border
            {
                Child = row,
                Padding = new Thickness(12, 9, 12, 9),
                CornerRadius = new CornerRadius(4),
                Background = idle,
                Cursor = Cursors.Hand
            };
            AutomationProperties.SetName(item, label);
            // The hover colour uses the same RGB as the current-row tint, but fully opaque.
            item.MouseEnter += (_, _) => item.Background = new SolidColorBrush(Color.FromRgb(34, 62, 76));
            item.MouseLeave += (_, _) => item.Background = idle;
            // Each foreach iteration has its own code variable, so every row's handler selects its
            // own language.
            item.MouseLeftButtonUp += async (_, _) => await SelectLanguageAsync(code);
            LanguageItems.Children.Add(item);
        }
    }
    private void ToggleLanguageList(object sender, RoutedEventArgs e) => AnimateLanguageList(!languageListOpen);
    /// <summary>
    /// Opening takes 220 ms with ease-out and closing takes 160 ms with ease-in. The list scales
    /// vertically between 0 and 1, fades with the same timing, and the arrow turns to 180 or 0
    /// degrees.
    /// </summary>
    private void AnimateLanguageList(bool open)
    {
        // Leaves early when the list is already in the requested state, so repeated close requests
        // from outside clicks and from SelectLanguageAsync do nothing.
        if (open == languageListOpen) return;
        languageListOpen = open;
        var duration = TimeSpan.FromMilliseconds(open ? 220 : 160);
        var ease = new CubicEase { EasingMode = open ? EasingMode.EaseOut : EasingMode.EaseIn };
        // On open the list must be visible before it animates. On close it stays visible until the
        // fade finishes, so the closing animation can be seen.
        if (open) LanguageList.Visibility = Visibility.Visible;
        var height = new DoubleAnimation(open ? 1 : 0, duration) { EasingFunction = ease };
        var opacity = new DoubleAnimation(open ? 1 : 0, duration) { EasingFunction = ease };
        var turn = new DoubleAnimation(open ? 180 : 0, duration) { EasingFunction = ease };
        if (!open)
            opacity.Completed += (_, _) =>
            {
                // Checks the flag again because the list may have been reopened during the 160 ms
                // fade. Without this check, the earlier close would collapse a list that is now
                // open.
                if (!languageListOpen) LanguageList.Visibility = Visibility.Collapsed;
            };
        LanguageScale.BeginAnimation(ScaleTransform.ScaleYProperty, height);
        LanguageList.BeginAnimation(OpacityProperty, opacity);
        LanguageArrow.BeginAnimation(RotateTransform.AngleProperty, turn);
    }
    // Clicks anywhere outside the language list and its button close it.
    private void WindowPreviewMouseDown(object sender, MouseButtonEventArgs e)
    {
        // Does nothing when the list is closed or the click source is not a DependencyObject.
        if (!languageListOpen || e.OriginalSource is not DependencyObject source) return;
        // Walks up from the clicked element, using the visual parent for Visual or Visual3D and
        // the logical parent otherwise, such as for a text element inside a TextBlock. A click
        // inside the list or on its button is left alone; if this preview closed the list, the
        // button's toggle would then reopen it.
        for (var current = source; current is not null; current = current is Visual or System.Windows.Media.Media3D.Visual3D ? VisualTreeHelper.GetParent(current) : LogicalTreeHelper.GetParent(current))
            if (ReferenceEquals(current, LanguageList) || ReferenceEquals(current, LanguageButton)) return;
        AnimateLanguageList(false);
    }
    /// <summary>
    /// Closes the list first, and stops there if the language is unchanged. Otherwise it saves the
    /// preference, switches UiText, reapplies localization to the window, and rebuilds code-built
    /// content that was created with the old strings. TV content restarts in the new language only
    /// while it is visible.
    /// </summary>
    private async Task SelectLanguageAsync(string code)
    {
        AnimateLanguageList(false);
        if (code == UiText.Language) return;
        // A with-expression builds a copy of preferences that differs only in Language, and that
        // copy is stored and saved.
        preferences = preferences with { Language = code };
        preferences.Save();
        UiText.SetLanguage(code);
        UiLocalizer.Apply(this);
        BuildLanguageList();
        ShowFeatured(featuredIndex);
        if (TvContent.Visibility == Visibility.Visible) await TvContent.StartAsync(UiText.Language);
        account?.Rebuild();
        wheel?.Rebuild();
    }
    private void CancelDownload(object sender, RoutedEventArgs e) => operation?.Cancel();
    /// <summary>
    /// Marking the event handled stops this mouse click from routing further up to outer elements
    /// that handle the same event.
    /// </summary>
    private void OverlayContentClick(object sender, System.Windows.Input.MouseButtonEventArgs e) => e.Handled = true;
    private void OpenNewsSurface(object sender, System.Windows.Input.MouseButtonEventArgs e) => OpenNews(sender, e);
    /// <summary>
    /// Shows the featured post at featuredIndex, with its tag, title and body in the current UI
    /// language.
    /// </summary>
    private void OpenNews(object sender, RoutedEventArgs e)
    {
        var post = FeaturedPosts.All[featuredIndex];
        var language = UiText.Language;
        PostOverlayTag.Text = post.Tag(language);
        PostOverlayTitle.Text = post.Title(language);
        PostOverlayBody.Text = post.Text(language);
        ShowOverlay(PostOverlay);
    }
    private void ClosePostOverlay(object sender, System.Windows.Input.MouseButtonEventArgs e) => CloseOverlay(PostOverlay);
    private void ClosePostOverlayClick(object sender, RoutedEventArgs e) => CloseOverlay(PostOverlay);
    /// <summary>
    /// Closes the overlay, then opens the portal path of the same featured post.
    /// </summary>
    private void PostOverlayPortalClick(object sender, RoutedEventArgs e)
    {
        CloseOverlay(PostOverlay);
        OpenPortal(FeaturedPosts.All[featuredIndex].PortalPath);
    }
    /// <summary>
    /// Stops TV content and rebuilds the help content so it matches the current language. The
    /// callback passed to NavigateMain collapses the account, wheel and casino hosts.
    /// </summary>
    private void OpenHelp(object sender, RoutedEventArgs e)
    {
        TvContent.Stop();
        BuildHelpContent();
        NavigateMain(Navigation.LauncherRoute.Help, HelpHost, null, () =>
        {
            AccountHost.Visibility = Visibility.Collapsed;
            WheelHost.Visibility = Visibility.Collapsed;
            CasinoHost.Visibility = Visibility.Collapsed;
        });
    }
    /// <summary>
    /// Same pattern as OpenHelp. Rebuilding the form creates new empty inputs, so text typed on an
    /// earlier visit is dropped.
    /// </summary>
    private void OpenReport(object sender, RoutedEventArgs e)
    {
        TvContent.Stop();
        BuildReportContent();
        NavigateMain(Navigation.LauncherRoute.Report, ReportHost, null, () =>
        {
            AccountHost.Visibility = Visibility.Collapsed;
            WheelHost.Visibility = Visibility.Collapsed;
            CasinoHost.Visibility = Visibility.Collapsed;
        });
    }
    // Contact form: personal data, category, description.
    private void BuildReportContent()
    {
        // Clearing the panel and assigning new controls to the report fields means SendReportAsync
        // always reads the inputs of the latest build.
        ReportContent.Children.Clear();
        var muted = MutedBrush();
        ReportContent.Children.Add(new TextBlock
        {
            Text = UiText.T("Zgłoś problem lub skontaktuj się z nami"),
            Style = S("SectionTitle"),
            FontSize = 18,
            Margin = new Thickness(0, 0, 0, 4)
        });
        ReportContent.Children.Add(new TextBlock
        {
            Text = UiText.T("Wypełnij formularz poniżej. Odpowiemy na podany adres e-mail."),
            Style = S("Description"),
            FontSize = 12,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 16)
        });

        // Category picker.
        ReportContent.Children.Add(new TextBlock
        {
            Text = UiText.T("KATEGORIA ZGŁOSZENIA"), Style = S("Eyebrow"),
            Margin = new Thickness(0, 0, 0, 6)
        });
        reportCategory = new ComboBox
        {
            Height = 34,
            Padding = new Thickness(10, 0, 10, 0),
            VerticalContentAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 0, 0)
        };
        reportCategory.Items.Add(UiText.T("Błąd techniczny / Bug"));
        reportCategory.Items.Add(UiText.T("Problem z kontem"));
        reportCategory.Items.Add(UiText.T("Zgłoszenie gracza"));
        reportCategory.Items.Add(UiText.T("Pytanie ogólne"));
        reportCategory.Items.Add(UiText.T("Inne"));
        // The first category is preselected, so SelectedItem is set unless the selection is later
        // cleared.
        reportCategory.SelectedIndex = 0;
        ReportContent.Children.Add(reportCategory);

        ReportContent.Children.Add(Label(UiText.T("Twoje imię / nick")));
        reportName = new TextBox { Style = S("InputBox"), Height = 34, Padding = new Thickness(10, 0, 10, 0) };
        // The name is prefilled from the current account when logged in; the e-mail field always
        // starts empty.
        if (LoggedIn) reportName.Text = auth.Current?.Name ?? "";
        ReportContent.Children.Add(reportName);

        ReportContent.Children.Add(Label(UiText.T("Twój e-mail")));
        reportEmail = new TextBox { Style = S("InputBox"), Height = 34, Padding = new Thickness(10, 0, 10, 0) };
        ReportContent.Children.Add(reportEmail);

        ReportContent.Children.Add(Label(UiText.T("Opis problemu")));
        reportDescription = new TextBox
        {
            Style = S("InputBox"),
            Height = 120,
            Padding = new Thickness(10, 8, 10, 8),
            TextWrapping = TextWrapping.Wrap,
            AcceptsReturn = true,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            VerticalContentAlignment = VerticalAlignment.Top
        };
        ReportContent.Children.Add(reportDescription);

        // The status block is created here but added after the send button, so it appears below
        // it.
        reportStatus = new TextBlock
        {
            FontSize = 11,
            Foreground = muted,
            MinHeight = 16,
            Margin = new Thickness(0, 8, 0, 0),
            TextWrapping = TextWrapping.Wrap
        };
        var sendBtn = new Button
        {
            Content = UiText.T("Wyślij zgłoszenie"),
            Style = S("PrimaryButton"),
            FontSize = 13,
            Padding = new Thickness(20, 9, 20, 9),
            Margin = new Thickness(0, 12, 0, 0),
            HorizontalAlignment = System.Windows.HorizontalAlignment.Left
        };
        // Passes the button so SendReportAsync can disable it while the request is running.
        sendBtn.Click += async (_, _) => await SendReportAsync(sendBtn);
        ReportContent.Children.Add(sendBtn);
        ReportContent.Children.Add(reportStatus);
    }
    /// <summary>
    /// Checks in order: the form has been built, name and e-mail are not empty, the trimmed
    /// description has at least 10 characters, and the e-mail contains '@'. For example, "  too
    /// short " trims to 9 characters and fails with the fill-in message. The e-mail check is only
    /// for an '@'.
    /// </summary>
    private async Task SendReportAsync(Button btn)
    {
        if (reportName is null || reportEmail is null || reportDescription is null ||
            reportCategory is null || reportStatus is null) return;
        var name = reportName.Text.Trim();
        var email = reportEmail.Text.Trim();
        var category = reportCategory.SelectedItem?.ToString() ?? "";
        var description = reportDescription.Text.Trim();
        if (name.Length == 0 || email.Length == 0 || description.Length < 10)
        {
            reportStatus.Foreground = ErrBrush();
            reportStatus.Text = UiText.T("Wypełnij wszystkie pola (opis min. 10 znaków)");
            return;
        }
        if (!email.Contains('@'))
        {
            reportStatus.Foreground = ErrBrush();
            reportStatus.Text = UiText.T("Podaj poprawny adres e-mail");
            return;
        }
        // Disabling the button blocks repeat sends while the request is awaited. The finally block
        // turns it back on after success, failure or cancellation.
        btn.IsEnabled = false;
        reportStatus.Foreground = Brushes.LightSteelBlue;
        reportStatus.Text = UiText.T("Wysyłanie zgłoszenia");
        try
        {
            // Puts the category in brackets, then a blank line, then the description, for example
            // "[Inne]\n\nthe text".
            var message = $"[{category}]\n\n{description}";
            // Cancellation through closing.Token returns without changing the status text, though
            // the finally block still re-enables the button.
            var (success, responseMsg) = await auth.SendContactAsync(name, email, message, closing.Token);
            if (success)
            {
                reportStatus.Foreground = OkBrush();
                reportStatus.Text = UiText.T("Zgłoszenie wysłane! Odpowiemy na podany adres e-mail.");
                // Only the description is cleared on success; name and e-mail stay for a further
                // report.
                reportDescription.Clear();
            }
            else
            {
                reportStatus.Foreground = ErrBrush();
                // When the send fails, the server's message is shown through UiText.T.
                reportStatus.Text = UiText.T(responseMsg);
            }
        }
        catch (OperationCanceledException) { return; }
        catch (Exception ex)
        {
            // Other exceptions are logged, and the user sees a generic connection-failure message
            // instead of the exception text.
            Log(ex);
            reportStatus.Foreground = ErrBrush();
            reportStatus.Text = UiText.T("Nie można połączyć z serwerem");
        }
        finally { btn.IsEnabled = true; }
    }
    /// <summary>
    /// Rebuilds the help view as an accordion. Each FAQ entry is a bordered panel holding a
    /// question button and an answer that starts collapsed, followed by a contact section.
    /// </summary>
    private void BuildHelpContent()
    {
        HelpContent.Children.Clear();
        HelpContent.Children.Add(new TextBlock
        {
            Text = UiText.T("Pomoc i centrum wiedzy"),
            Style = S("SectionTitle"),
            FontSize = 18,
            Margin = new Thickness(0, 0, 0, 4)
        });
        HelpContent.Children.Add(new TextBlock
        {
            Text = UiText.T("Wybierz pytanie, aby rozwinąć odpowiedź. Formularz poniżej służy do kontaktu, nie do zgłaszania błędów."),
            Style = S("Description"),
            FontSize = 12,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 14)
        });
        foreach (var (question, answer) in FaqEntries())
        {
            var answerBlock = new TextBlock
            {
                Text = UiText.T(answer),
                FontSize = 12,
                Foreground = new SolidColorBrush(Color.FromRgb(201, 214, 220)),
                LineHeight = 18,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(12, 8, 12, 10),
                Visibility = Visibility.Collapsed
            };
            var questionBtn = new Button
            {
                Content = $"▸  {UiText.T(question)}",
                Style = S("SecondaryButton"),
                FontSize = 12,
                Padding = new Thickness(12, 8, 12, 8),
                HorizontalContentAlignment = System.Windows.HorizontalAlignment.Left,
                Margin = new Thickness(0, 4, 0, 0)
            };
            questionBtn.Click += (_, _) =>
            {
                // The new state is the opposite of the answer's current visibility, and the arrow
                // glyph switches between ▸ for closed and ▾ for open.
                var open = answerBlock.Visibility != Visibility.Visible;
                answerBlock.Visibility = open ? Visibility.Visible : Visibility.Collapsed;
                // question is captured per iteration, so each button keeps its own translated
                // label when toggled.
                questionBtn.Content = $"{(open ? "▾" : "▸")}  {UiText.T(question)}";
            };
            var container = new Border
            {
                Background = new SolidColorBrush(Color.FromArgb(36, 7, 20, 30)),
                BorderBrush = new SolidColorBrush(Color.FromArgb(54, 145, 201, 210)),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(4),
                Child = new StackPanel { Children = { questionBtn, answerBlock } }
            };
            HelpContent.Children.Add(container);
        }

        // Separator.
        HelpContent.Children.Add(new Border
        {
            Height = 1,
            Background = new SolidColorBrush(Color.FromArgb(85, 216, 189, 128)),
            Margin = new Thickness(0, 16, 0, 16)
        });
        HelpContent.Children.Add(new TextBlock
        {
            Text = UiText.T("KONTAKT I ZGŁOSZENIA"),
            Style = S("Eyebrow"),
            Margin = new Thickness(0, 0, 0, 8)
        });
        HelpContent.Children.Add(new TextBlock
        {
            Text = UiText.T("Masz problem lub chcesz skontaktować się z administracją? Skorzystaj z systemu zgłoszenia."),
            Style = S("Description"), FontSize = 12,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 10)
        });
        var reportButton = new Button
        {
            Content = UiText.T("Otwórz formularz zgłoszeń"),
            Style = S("PrimaryButton"),
            FontSize = 12,
            Padding = new Thickness(16, 8, 16, 8),
            HorizontalAlignment = System.Windows.HorizontalAlignment.Left
        };
        // Builds the report form and navigates to it, with the same host-collapsing callback that
        // OpenReport uses.
        reportButton.Click += (_, _) =>
        {
            BuildReportContent();
            NavigateMain(Navigation.LauncherRoute.Report, ReportHost, null, () =>
            {
                AccountHost.Visibility = Visibility.Collapsed;
                WheelHost.Visibility = Visibility.Collapsed;
                CasinoHost.Visibility = Visibility.Collapsed;
            });
        };
        HelpContent.Children.Add(reportButton);
    }
    /// <summary>
    /// Small caption placed above each report input, with 8 pixels of space above and 4 below.
    /// </summary>
    private TextBlock Label(string text) => new()
    {
        Text = text,
        FontSize = 11,
        Foreground = new SolidColorBrush(Color.FromRgb(145, 201, 210)),
        Margin = new Thickness(0, 8, 0, 4)
    };
    /// <summary>
    /// Looks up a style resource by key and casts it to Style. FindResource throws when the key is
    /// not found.
    /// </summary>
    private Style S(string key) => (Style)FindResource(key);
    /// <summary>
    /// Question and answer pairs are kept as source strings and passed through UiText.T when the
    /// help view is built, so they follow the active language.
    /// </summary>
    private static (string Question, string Answer)[] FaqEntries() =>
    [
        ("Jak założyć konto?", "Kliknij ikonę użytkownika w bocznym panelu launchera i wypełnij formularz rejestracji. Konto działa na stronie, w launcherze i w grze."),
        ("Jak zmienić hasło?", "Zaloguj się w launcherze, kliknij Zarządzaj kontem i wybierz opcję zmiany hasła."),
        ("Co to są Tibia Coins?", "Tibia Coins to waluta serwera. Kupisz je w sklepie na portalu albo zdobędziesz w grze, na przykład na kole fortuny."),
        ("Jak działa koło fortuny?", "Zaloguj się i kliknij ikonę koła w bocznym panelu. Konto darmowe kręci raz dziennie, Premium trzy razy."),
        ("Jak naprawić pliki klienta?", "Kliknij przycisk Napraw pliki w dolnym panelu launchera. Launcher sprawdzi i pobierze brakujące pliki."),
        ("Co to jest boostowany potwór?", "Codziennie losowy potwór i boss dają więcej doświadczenia i lepszy loot. Zobaczysz ich w panelu świata."),
        ("Jak skontaktować się z administracją?", "Kliknij ikonę Zgłoszeń w bocznym panelu lub przycisk poniżej, aby otworzyć formularz zgłoszeń. Możesz też napisać na Discordzie serwera.")
    ];
    /// <summary>
    /// Collapses the same three hosts that the help and report lambdas hide, given here as a named
    /// method for NavigateMain.
    /// </summary>
    private void HideAccountManagementSiblings()
    {
        AccountHost.Visibility = Visibility.Collapsed;
        WheelHost.Visibility = Visibility.Collapsed;
        CasinoHost.Visibility = Visibility.Collapsed;
    }
    /// <summary>
    /// Does nothing unless logged in. Otherwise it stops TV content, builds both management and
    /// profile content, then navigates with LeftAccountButton passed to NavigateMain.
    /// </summary>
    private void OpenAccountManagement()
    {
        if (!LoggedIn) return;
        TvContent.Stop();
        BuildAccountManageContent();
        BuildProfileContent(null);
        NavigateMain(Navigation.LauncherRoute.AccountManagement, AccountManageHost, LeftAccountButton, HideAccountManagementSiblings);
    }
    private void OpenAccountManageClick(object sender, RoutedEventArgs e) => OpenAccountManagement();
}
