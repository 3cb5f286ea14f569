/*
 * Builds and runs the account management panel of the main window: a tab strip that switches
 * between an account summary, a security form for changing password and e-mail, and a support view
 * that shows the coin balance. BuildAccountManageContent clears AccountManageContent and rebuilds
 * it from accountManageTab on every tab click, so whatever the panel shows always follows that one
 * field. The security tab stores its input boxes and status blocks in am* fields, which
 * ChangePasswordAsync and ChangeEmailAsync read when their buttons are clicked. Server work goes
 * through auth with closing.Token; cancellation is ignored silently, and other exceptions are
 * logged and shown as a connection error.
 */
using System.Net.Http;
using System.Net.Http.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using Velopack;
using Velopack.Sources;
using TelleMex.Core;

namespace TelleMex.App;

public partial class MainWindow : Window
{
    private void BuildAccountManageContent()
    {
        // Clearing first lets the method rebuild in place, and the tab click handlers rely on
        // this: they only change accountManageTab and call this method again.
        AccountManageContent.Children.Clear();
        var gold = GoldBrush();
        var muted = MutedBrush();
        AccountManageContent.Children.Add(new System.Windows.Controls.TextBlock { Text = UiText.T("Zarzadzanie kontem"), Style = S("SectionTitle"), FontSize=18 });
        AccountManageContent.Children.Add(new System.Windows.Controls.TextBlock { Text = UiText.T("Profil, bezpieczenstwo i wsparcie konta Dalsavik"), Style = S("Description"), FontSize=12, Margin=new System.Windows.Thickness(0,4,0,12) });

        var tabs = new System.Windows.Controls.StackPanel { Orientation=System.Windows.Controls.Orientation.Horizontal, Margin=new System.Windows.Thickness(0,0,0,16) };
        foreach (var tab in new[]{ (0,"Konto"), (1,"Bezpieczenstwo"), (2,"Wsparcie") })
        {
            // The selected tab gets the primary style, so the highlight comes from the rebuild and
            // not from any toggle state.
            var btn = new System.Windows.Controls.Button { Content=UiText.T(tab.Item2), Style=S(accountManageTab==tab.Item1?"PrimaryButton":"SecondaryButton"), FontSize=11, Padding=new System.Windows.Thickness(12,6,12,6), Margin=new System.Windows.Thickness(0,0,7,0) };
            // Copying the index into a local gives each click handler its own fixed value to
            // assign.
            int target = tab.Item1;
            btn.Click += (_, __) => { accountManageTab = target; BuildAccountManageContent(); };
            tabs.Children.Add(btn);
        }
        AccountManageContent.Children.Add(tabs);

        // Only 0 and 2 return early, so any other value, 1 included, falls through to the security
        // form below.
        if (accountManageTab == 0) { BuildAccountOverview(gold, muted); return; }
        if (accountManageTab == 2) { BuildSupportOverview(gold, muted); return; }

        AccountManageContent.Children.Add(new System.Windows.Controls.TextBlock { Text=UiText.T("BEZPIECZENSTWO"), Style=S("Eyebrow"), Margin=new System.Windows.Thickness(0,0,0,6) });
        AccountManageContent.Children.Add(new System.Windows.Controls.TextBlock { Text=UiText.T("ZMIANA HASLA"), Style=S("Eyebrow"), Margin=new System.Windows.Thickness(0,0,0,6) });
        // These fields are replaced with new controls on every rebuild, so the async handlers
        // always read the boxes currently on screen. MaxLength 29 matches the upper bound that
        // ChangePasswordAsync checks.
        amOldPass = new PasswordBox { Style=S("InputPassword"), Height=34, Padding=new System.Windows.Thickness(10,0,10,0), MaxLength=29 };
        amNewPass = new PasswordBox { Style=S("InputPassword"), Height=34, Padding=new System.Windows.Thickness(10,0,10,0), MaxLength=29 };
        amRepeatPass = new PasswordBox { Style=S("InputPassword"), Height=34, Padding=new System.Windows.Thickness(10,0,10,0), MaxLength=29 };
        amPassStatus = new System.Windows.Controls.TextBlock { FontSize=11, Foreground=muted, MinHeight=14, Margin=new System.Windows.Thickness(0,4,0,0), TextWrapping=TextWrapping.Wrap };
        AccountManageContent.Children.Add(Label(UiText.T("Aktualne haslo")));
        AccountManageContent.Children.Add(amOldPass);
        AccountManageContent.Children.Add(Label(UiText.T("Nowe haslo")));
        AccountManageContent.Children.Add(amNewPass);
        AccountManageContent.Children.Add(Label(UiText.T("Powtorz nowe haslo")));
        AccountManageContent.Children.Add(amRepeatPass);
        var changePass = new Button { Content=UiText.T("Zmien haslo"), Style=S("PrimaryButton"), FontSize=12, Padding=new System.Windows.Thickness(16,7,16,7), Margin=new System.Windows.Thickness(0,8,0,0), HorizontalAlignment=System.Windows.HorizontalAlignment.Left };
        changePass.Click += async (_, __) => await ChangePasswordAsync(changePass);
        AccountManageContent.Children.Add(changePass);
        AccountManageContent.Children.Add(amPassStatus);
        // A one-pixel Border with a semi-transparent brush (alpha 85 of 255) acts as the divider
        // between sections.
        AccountManageContent.Children.Add(new System.Windows.Controls.Border{ Height=1, Background=new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(85,216,189,128)), Margin=new System.Windows.Thickness(0,16,0,16) });

        AccountManageContent.Children.Add(new System.Windows.Controls.TextBlock { Text=UiText.T("ZMIANA E-MAIL"), Style=S("Eyebrow"), Margin=new System.Windows.Thickness(0,0,0,6) });
        amNewEmail = new System.Windows.Controls.TextBox { Style=S("InputBox"), Height=34, Padding=new System.Windows.Thickness(10,0,10,0) };
        amEmailStatus = new System.Windows.Controls.TextBlock { FontSize=11, Foreground=muted, MinHeight=14, Margin=new System.Windows.Thickness(0,4,0,0), TextWrapping=TextWrapping.Wrap };
        AccountManageContent.Children.Add(Label(UiText.T("Nowy adres e-mail")));
        AccountManageContent.Children.Add(amNewEmail);
        amEmailPass = new PasswordBox { Style=S("InputPassword"), Height=34, Padding=new System.Windows.Thickness(10,0,10,0), MaxLength=29 };
        AccountManageContent.Children.Add(Label(UiText.T("Aktualne haslo")));
        AccountManageContent.Children.Add(amEmailPass);
        AccountManageContent.Children.Add(new System.Windows.Controls.TextBlock { Text=UiText.T("Po zmianie zalogujesz sie nowym adresem w launcherze, na portalu i w grze."), FontSize=10, Foreground=muted, TextWrapping=TextWrapping.Wrap, Margin=new System.Windows.Thickness(0,4,0,0) });
        var changeEmail = new Button { Content=UiText.T("Zmien e-mail"), Style=S("PrimaryButton"), FontSize=12, Padding=new System.Windows.Thickness(16,7,16,7), Margin=new System.Windows.Thickness(0,8,0,0), HorizontalAlignment=System.Windows.HorizontalAlignment.Left };
        changeEmail.Click += async (_, __) => await ChangeEmailAsync(changeEmail);
        AccountManageContent.Children.Add(changeEmail);
        AccountManageContent.Children.Add(amEmailStatus);
        AccountManageContent.Children.Add(new System.Windows.Controls.Border{ Height=1, Background=new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(85,216,189,128)), Margin=new System.Windows.Thickness(0,16,0,16) });

        // Account info
        AccountManageContent.Children.Add(new System.Windows.Controls.TextBlock { Text=UiText.T("INFORMACJE O KONCIE"), Style=S("Eyebrow"), Margin=new System.Windows.Thickness(0,0,0,6) });
        // When auth.Current is null the name becomes an empty string in the concatenation, so only
        // the label is shown.
        AccountManageContent.Children.Add(new System.Windows.Controls.TextBlock { Text=UiText.T("Konto") + " " + auth.Current?.Name, FontSize=12, Foreground=new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(220,230,234)) });
        AccountManageContent.Children.Add(new System.Windows.Controls.TextBlock { Text=UiText.T("Postacie") + ": " + auth.Characters.Count, FontSize=12, Foreground=muted, Margin=new System.Windows.Thickness(0,4,0,0) });
        if (auth.IsAdmin)
        {
            AccountManageContent.Children.Add(new System.Windows.Controls.TextBlock { Text=UiText.T("Typ konta") + ": Administrator", FontSize=12, Foreground=gold, Margin=new System.Windows.Thickness(0,4,0,0) });
        }
    }

    /// <summary>
    /// Lays out a three-column grid: a star-sized info column, a fixed 16-pixel gap and a fixed
    /// 180-pixel action box. The info stack has no column set, so it stays in column 0.
    /// </summary>
    private void BuildAccountOverview(System.Windows.Media.Brush gold, System.Windows.Media.Brush muted)
    {
        var grid = new System.Windows.Controls.Grid();
        grid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition{ Width=new System.Windows.GridLength(1, System.Windows.GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition{ Width=new System.Windows.GridLength(16) });
        grid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition{ Width=new System.Windows.GridLength(180) });

        var info = new StackPanel();
        info.Children.Add(new System.Windows.Controls.TextBlock { Text=UiText.T("TWOJE KONTO"), Style=S("Eyebrow"), Margin=new System.Windows.Thickness(0,0,0,8) });
        info.Children.Add(new System.Windows.Controls.TextBlock { Text=auth.Current?.Name ?? "—", FontSize=17, FontWeight=System.Windows.FontWeights.SemiBold, Foreground=LightBrush() });
        info.Children.Add(new System.Windows.Controls.TextBlock { Text=UiText.T("Postacie") + ": " + auth.Characters.Count, FontSize=12, Foreground=muted, Margin=new System.Windows.Thickness(0,7,0,0) });
        info.Children.Add(new System.Windows.Controls.TextBlock { Text=UiText.T("Ustawienia profilu, awatar i postacie sa dostepne w sekcji Profil."), FontSize=12, Foreground=muted, TextWrapping=System.Windows.TextWrapping.Wrap, Margin=new System.Windows.Thickness(0,12,0,0) });
        grid.Children.Add(info);

        var actions = new System.Windows.Controls.Border{ Background=new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(34,7,20,30)), BorderBrush=gold, BorderThickness=new System.Windows.Thickness(1), CornerRadius=new System.Windows.CornerRadius(5), Padding=new System.Windows.Thickness(12) };
        var actionStack = new StackPanel();
        actionStack.Children.Add(new System.Windows.Controls.TextBlock { Text=UiText.T("SZYBKIE AKCJE"), Style=S("Eyebrow"), FontSize=9, Margin=new System.Windows.Thickness(0,0,0,8) });
        var profile = new Button { Content=UiText.T("Otworz profil"), Style=S("SecondaryButton"), FontSize=11, Padding=new System.Windows.Thickness(10,6,10,6) };
        // Reuses the existing profile click handler and passes a fresh RoutedEventArgs, because
        // this button is created in code and has no routed event of its own to forward.
        profile.Click += (_, __) => OpenProfileClick(profile, new System.Windows.RoutedEventArgs());
        actionStack.Children.Add(profile);
        actions.Child = actionStack;
        System.Windows.Controls.Grid.SetColumn(actions, 2);
        grid.Children.Add(actions);
        AccountManageContent.Children.Add(grid);
    }

    /// <summary>
    /// Shows placeholder text in donateInfo and then starts the balance load without awaiting it,
    /// so the panel appears at once and the text is replaced when the server answers.
    /// </summary>
    private void BuildSupportOverview(System.Windows.Media.Brush gold, System.Windows.Media.Brush muted)
    {
        AccountManageContent.Children.Add(new System.Windows.Controls.TextBlock { Text=UiText.T("WSPARCIE SERWERA"), Style=S("Eyebrow"), Margin=new System.Windows.Thickness(0,0,0,7) });
        AccountManageContent.Children.Add(new System.Windows.Controls.TextBlock { Text=UiText.T("Tibia Coins kupisz w sklepie na portalu Dalsavik. Tam znajdziesz aktualny cennik i dostepne metody platnosci."), FontSize=12, Foreground=muted, TextWrapping=System.Windows.TextWrapping.Wrap, Margin=new System.Windows.Thickness(0,0,0,12) });
        // donateInfo must be assigned before LoadDonateInfoAsync runs, because that method reads
        // the field and does nothing when it is null.
        donateInfo = new System.Windows.Controls.TextBlock { Text=UiText.T("Sprawdzanie salda..."), FontSize=16, FontWeight=System.Windows.FontWeights.SemiBold, Foreground=gold, Margin=new System.Windows.Thickness(0,0,0,12) };
        AccountManageContent.Children.Add(donateInfo);
        var openShop = new Button { Content=UiText.T("Otworz sklep na portalu"), Style=S("PrimaryButton"), FontSize=12, Padding=new System.Windows.Thickness(14,7,14,7), HorizontalAlignment=System.Windows.HorizontalAlignment.Left };
        openShop.Click += (_, __) => OpenPortal("/sklep");
        AccountManageContent.Children.Add(openShop);
        AccountManageContent.Children.Add(new System.Windows.Controls.TextBlock { Text=UiText.T("Punkty trafiaja na konto po zaksiegowaniu platnosci przez serwer."), FontSize=10, Foreground=muted, TextWrapping=System.Windows.TextWrapping.Wrap, Margin=new System.Windows.Thickness(0,10,0,0) });
        // The discard starts the task without awaiting it. LoadDonateInfoAsync catches its own
        // exceptions, so failures end up as text in donateInfo.
        _ = LoadDonateInfoAsync();
    }

    /// <summary>
    /// Validates the three password boxes locally, then asks auth to change the password and
    /// reports the result in amPassStatus. The button stays disabled until the call ends.
    /// </summary>
    private async Task ChangePasswordAsync(Button btn)
    {
        // The fields are null until the security tab has been built once, so the method does
        // nothing in that case.
        if (amOldPass is null || amNewPass is null || amRepeatPass is null || amPassStatus is null) return;
        var oldP = amOldPass.Password;
        var newP = amNewPass.Password;
        var rep = amRepeatPass.Password;
        // The checks run in order: empty fields, then mismatch, then length. If the repeat box
        // alone is empty, the mismatch message is shown and not the empty-fields one.
        if (oldP.Length == 0 || newP.Length == 0)
            { amPassStatus.Foreground = ErrBrush(); amPassStatus.Text = UiText.T("Wypelnij wszystkie pola"); return; }
        if (newP != rep)
            { amPassStatus.Foreground = ErrBrush(); amPassStatus.Text = UiText.T("Hasla sie roznia"); return; }
        // Allowed length is 10 to 29 inclusive. For example, a 9-character password is rejected
        // here and never reaches the server.
        if (newP.Length < 10 || newP.Length > 29)
            { amPassStatus.Foreground = ErrBrush(); amPassStatus.Text = UiText.T("Haslo musi miec 10-29 znakow"); return; }
        btn.IsEnabled = false;
        amPassStatus.Foreground = System.Windows.Media.Brushes.LightSteelBlue;
        amPassStatus.Text = UiText.T("Zmiana hasla");
        try
        {
            // closing.Token cancels the request, and the OperationCanceledException catch below
            // then leaves the status text as it is.
            var (ok, msg) = await auth.ChangePasswordAsync(oldP, newP, closing.Token);
            if (ok)
            {
                amPassStatus.Foreground = OkBrush();
                amPassStatus.Text = UiText.T("Haslo zmienione pomyslnie");
                // Clearing all three boxes only on success keeps the input after a failure, so the
                // user can correct it.
                amOldPass.Clear(); amNewPass.Clear(); amRepeatPass.Clear();
            }
            else
            {
                amPassStatus.Foreground = ErrBrush();
                // A failure message from the server is passed through UiText.T like the built-in
                // texts.
                amPassStatus.Text = UiText.T(msg);
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception ex) { Log(ex); amPassStatus.Foreground = ErrBrush(); amPassStatus.Text = UiText.T("Nie można połączyć z serwerem"); }
        finally { btn.IsEnabled = true; }
    }

    /// <summary>
    /// Validates the new address and current password, refuses while busy or running is set, then
    /// asks auth to change the e-mail. On success the session is ended and the quick-login fields
    /// are prepared for the new address.
    /// </summary>
    private async Task ChangeEmailAsync(Button btn)
    {
        if (amNewEmail is null || amEmailPass is null || amEmailStatus is null) return;
        var email = amNewEmail.Text.Trim();
        var pass = amEmailPass.Password;
        // The only format check is a non-empty trimmed string that contains '@'; any further
        // validation is left to the server.
        if (email.Length == 0 || !email.Contains('@'))
            { amEmailStatus.Foreground = ErrBrush(); amEmailStatus.Text = UiText.T("Podaj poprawny adres e-mail"); return; }
        if (pass.Length == 0)
            { amEmailStatus.Foreground = ErrBrush(); amEmailStatus.Text = UiText.T("Podaj aktualne haslo"); return; }
        // This guard runs after field validation, so a user with bad input sees the input error
        // before the client-state error.
        if (busy || running)
            { amEmailStatus.Foreground = ErrBrush(); amEmailStatus.Text = UiText.T("Zamknij klienta przed zmiana adresu e-mail."); return; }
        btn.IsEnabled = false;
        amEmailStatus.Foreground = System.Windows.Media.Brushes.LightSteelBlue;
        amEmailStatus.Text = UiText.T("Zmiana e-mail");
        try
        {
            var (ok, msg) = await auth.ChangeEmailAsync(email, pass, closing.Token);
            if (ok)
            {
                // zmiana e-maila wymaga ponownego logowania
                try { await auth.LogoutAsync(); } catch (Exception ex) { Log(ex); }
                RefreshFeed(btn, new RoutedEventArgs());
                UpdateAuthUi();
                // Putting the new address in the quick-login box and writing the status there, not
                // in amEmailStatus, moves the user's feedback to the login form shown after
                // logout.
                QuickEmail.Text = email;
                QuickStatus.Foreground = OkBrush();
                QuickStatus.Text = UiText.T("E-mail zmieniony. Zaloguj sie nowym adresem.");
            }
            else
            {
                amEmailStatus.Foreground = ErrBrush();
                amEmailStatus.Text = UiText.T(msg);
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception ex) { Log(ex); amEmailStatus.Foreground = ErrBrush(); amEmailStatus.Text = UiText.T("Nie można połączyć z serwerem"); }
        finally { btn.IsEnabled = true; }
    }

    /// <summary>
    /// Selects the support tab before opening the panel, so a build that reads accountManageTab
    /// shows the balance view. The method does nothing while logged out.
    /// </summary>
    private void OpenDonateClick(object sender, RoutedEventArgs e)
    {
        if (!LoggedIn) return;
        accountManageTab = 2;
        OpenAccountManagement();
    }

    /// <summary>
    /// Fetches the coin balance and writes it into the text block that was current when the call
    /// began.
    /// </summary>
    private async Task LoadDonateInfoAsync()
    {
        // The local copy keeps the result aimed at the block from this load, even if a rebuild
        // replaces donateInfo while the request is pending.
        var target = donateInfo;
        if (target is null) return;
        try
        {
            // Only the success flag and coin count are used; the third tuple item is discarded.
            var (ok, tc, _) = await auth.FetchDonateInfoAsync(closing.Token);
            // Example: ok with tc 150 gives the translated label followed by ": 150 TC"; when ok
            // is false the same fallback text as in the exception path is shown.
            target.Text = ok ? UiText.T("Twoje Tibia Coins") + ": " + tc + " TC" : UiText.T("Nie mozna pobrac salda");
        }
        catch (OperationCanceledException) { }
        catch (Exception ex) { Log(ex); target.Text = UiText.T("Nie mozna pobrac salda"); }
    }

    /// <summary>
    /// Opens the admin overlay only for a logged-in user who has IsAdmin or
    /// CanManageRequiredEdition, and builds its content fresh each time before showing it.
    /// </summary>
    private void OpenAdminPanelClick(object sender, RoutedEventArgs e)
    {
        if (!LoggedIn || (!auth.IsAdmin && !auth.CanManageRequiredEdition)) return;
        BuildAdminContent();
        ShowOverlay(AdminOverlay);
    }

    /// <summary>
    /// Mouse-button variant of the close handler; it closes the same overlay as the click handler
    /// below.
    /// </summary>
    private void CloseAdminOverlay(object sender, MouseButtonEventArgs e)
    {
        CloseOverlay(AdminOverlay);
    }

    private void CloseAdminOverlayClick(object sender, RoutedEventArgs e)
    {
        CloseOverlay(AdminOverlay);
    }
}
