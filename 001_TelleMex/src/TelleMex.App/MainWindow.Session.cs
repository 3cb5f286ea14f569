/*
 * Handles the session side of the launcher window: creating characters, quick login and logout,
 * restoring a saved session at startup, showing premium status and the avatar, and opening the
 * account, casino and wheel panels. Async handlers pass the closing token to the auth calls. A
 * cancelled call is ignored, and any other exception is logged and may set a status message. The
 * account, casino and wheel views are built on first use, kept in fields, and shown through
 * NavigateMain. Its hideOverlays callback collapses the other overlay hosts. After a login or
 * restore succeeds, UpdateAuthUi runs before RefreshRequiredEditionAsync.
 */
using System;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using TelleMex.Core;

namespace TelleMex.App;

public partial class MainWindow : Window
{
    /// <summary>
    /// Shows or hides the three form elements together and disables the new-character button while
    /// the form is open. The status line is reset on both paths. The name box is cleared and
    /// focused only when showing.
    /// </summary>
    private void ShowCharacterForm(bool visible)
    {
        var visibility = visible ? Visibility.Visible : Visibility.Collapsed;
        CharacterForm.Visibility = CharacterFormHost.Visibility = CharacterCreateCard.Visibility = visibility;
        NewCharacterButton.IsEnabled = !visible;
        CharacterStatus.Text = "";
        if (visible)
        {
            NewCharacterName.Clear();
            NewCharacterName.Focus();
        }
    }

    private void NewCharacterClick(object sender, RoutedEventArgs e) => ShowCharacterForm(true);
    private void CancelCharacterClick(object sender, RoutedEventArgs e) => ShowCharacterForm(false);

    private void CharacterNameChanged(object sender, TextChangedEventArgs e)
    {
        // The null check covers the handler running before the hint element has been assigned.
        if (NewCharacterHint is not null) NewCharacterHint.Visibility = NewCharacterName.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    private void CharacterKeyDown(object sender, KeyEventArgs e)
    {
        // Enter submits only while the create button is enabled. The button is disabled during a
        // request, so repeated Enter presses cannot start parallel creations.
        if (e.Key == Key.Enter && CreateCharacterButton.IsEnabled)
        {
            e.Handled = true;
            CreateCharacterClick(sender, e);
        }
    }

    private async void CreateCharacterClick(object sender, RoutedEventArgs e)
    {
        // The finally block re-enables the button on every path, including success, failure and
        // cancellation.
        CreateCharacterButton.IsEnabled = false;
        CharacterStatus.Foreground = Brushes.LightSteelBlue;
        CharacterStatus.Text = UiText.T("Tworzenie postaci");
        try
        {
            var name = NewCharacterName.Text.Trim();
            // Sex is female only when the radio button is checked; false or null sends male. The
            // third argument is always "none".
            var result = await auth.CreateCharacterAsync(name, SexFemale.IsChecked == true ? "female" : "male", "none", closing.Token);
            // A failed result while no longer logged in is treated as an ended session. The auth
            // UI is redrawn and the quick-login status reports it, instead of the form showing the
            // server message.
            if (result.Ok)
            {
                // The new name becomes the remembered last character before the list is refilled.
                // A save failure is only logged, so the form still closes.
                preferences = preferences with { LastCharacter = name };
                try { preferences.Save(); } catch (Exception ex) { Log(ex); }
                ShowCharacterForm(false); FillCharacters();
            }
            else if (!LoggedIn) { UpdateAuthUi(); QuickStatus.Text = UiText.T("Sesja wygasla"); }
            else { CharacterStatus.Foreground = ErrBrush(); CharacterStatus.Text = UiText.T(result.Message); }
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            Log(ex);
            CharacterStatus.Text = UiText.T("Nie można połączyć z serwerem");
        }
        finally { CreateCharacterButton.IsEnabled = true; }
    }

    private async Task RestoreSessionAsync()
    {
        try
        {
            // The required-edition refresh runs only after a successful restore and is awaited
            // here.
            if ((await auth.RestoreAsync(closing.Token)).Ok)
            {
                UpdateAuthUi();
                await RefreshRequiredEditionAsync();
            }
            // Runs whether the restore succeeded or not. It is skipped if restoring or the edition
            // refresh throws.
            availability.OnSessionChanged();
        }
        catch (OperationCanceledException) { }
        catch (Exception ex) { Log(ex); }
    }

    private void QuickChanged(object sender, RoutedEventArgs e)
    {
        // Returns unless both hints exist, so the two hints are always updated together.
        if (QuickEmailHint is null || QuickPasswordHint is null) return;
        QuickEmailHint.Visibility = QuickEmail.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
        QuickPasswordHint.Visibility = QuickPassword.Password.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    private void QuickKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter && QuickLogin.IsEnabled)
        {
            e.Handled = true;
            QuickLoginClick(sender, e);
        }
    }

    private async void QuickLoginClick(object sender, RoutedEventArgs e)
    {
        QuickLogin.IsEnabled = false;
        QuickStatus.Foreground = Brushes.LightSteelBlue;
        QuickStatus.Text = UiText.T("Logowanie");
        try
        {
            // A null remember checkbox counts as false.
            var result = await auth.LoginAsync(QuickEmail.Text, QuickPassword.Password, RememberBox.IsChecked == true, closing.Token);
            if (result.Ok)
            {
                // The password is cleared only on success, so it stays for a retry after a
                // failure. The edition refresh is started without awaiting. The finally block
                // still re-enables the button after this return.
                QuickPassword.Clear();
                UpdateAuthUi();
                _ = RefreshRequiredEditionAsync();
                return;
            }
            QuickStatus.Foreground = ErrBrush();
            QuickStatus.Text = UiText.T(result.Message);
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            Log(ex);
            QuickStatus.Text = UiText.T("Nie można połączyć z serwerem");
        }
        finally { QuickLogin.IsEnabled = true; }
    }

    private async void LogoutClick(object sender, RoutedEventArgs e)
    {
        // Logout is refused while either the busy or running flag is set.
        if (busy || running)
        {
            MessageBox.Show(UiText.T("Zamknij klienta przed wylogowaniem."), "Dalsavik");
            return;
        }
        try
        {
            // A default token is used, so logout is not tied to the window closing. UpdateAuthUi
            // runs even if the call throws.
            await auth.LogoutAsync(default);
        }
        catch (Exception ex)
        {
            Log(ex);
        }
        UpdateAuthUi();
    }

    private void OpenAccount(object sender, RoutedEventArgs e)
    {
        // Three routes: a logged-in beta shell goes Home and opens the character form, any other
        // logged-in user gets account management, and a logged-out user gets the account host.
        if (LoggedIn)
        {
            if (IsBetaShell)
            {
                TvContent.Stop();
                NavigateMain(Navigation.LauncherRoute.Home, HomeContent, NavHome,
                    hideOverlays: () =>
                    {
                        AccountHost.Visibility = WheelHost.Visibility = CasinoHost.Visibility = Visibility.Collapsed;
                    });
                ShowCharacterForm(true);
                return;
            }
            OpenAccountManagement();
            return;
        }

        TvContent.Stop();
        // The account view is created only on this logged-out path.
        account ??= CreateAccountView();

        NavigateMain(Navigation.LauncherRoute.Account, AccountHost, NavAccount,
            hideOverlays: () =>
            {
                WheelHost.Visibility = Visibility.Collapsed;
                CasinoHost.Visibility = Visibility.Collapsed;
            });
    }

    private async Task RefreshPremiumAccountStatusAsync()
    {
        if (!LoggedIn) return;
        try
        {
            var (ok, _, profile) = await auth.FetchProfileAsync(closing.Token);
            // LoggedIn is checked again after the await, so a logout during the request leaves the
            // panel untouched.
            if (!ok || profile is null || !LoggedIn) return;
            PremiumAccountPanel.Visibility = Visibility.Visible;
            PremiumAccountTitle.Text = UiText.T(profile.IsPremium ? "KONTO PREMIUM" : "KONTO FREE");
            PremiumAccountTitle.Foreground = profile.IsPremium ? GoldBrush() : MutedBrush();
            PremiumAccountDetail.Text = profile.IsPremium
                ? UiText.T("Aktywne korzysci Premium")
                : UiText.T("Przejdz na Premium, aby odblokowac korzysci");
            // The days panel shows only for premium with a positive count. Premium with 0 days
            // hides it.
            if (profile.IsPremium && profile.PremiumDays > 0)
            {
                PremiumDaysCount.Text = profile.PremiumDays.ToString();
                PremiumDaysPanel.Visibility = Visibility.Visible;
            }
            else
            {
                PremiumDaysPanel.Visibility = Visibility.Collapsed;
            }
            // With no avatar URL, the previous avatar images stay as they were.
            if (!string.IsNullOrEmpty(profile.AvatarUrl))
            {
                var image = new BitmapImage();
                image.BeginInit();
                // OnLoad keeps the decoded image in memory. One image instance backs both avatar
                // brushes.
                image.CacheOption = BitmapCacheOption.OnLoad;
                image.UriSource = auth.AppearanceUri(profile.AvatarUrl);
                image.EndInit();
                HeaderAvatarBrush.ImageSource = image;
                RightAvatarBrush.ImageSource = image;
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            Log(ex);
        }
    }

    public void PreviewAccount()
    {
        OpenAccount(this, new RoutedEventArgs());
        // The null-forgiving access relies on account already existing, which OpenAccount
        // guarantees only when logged out.
        account!.Rebuild();
    }

    private WheelView CreateWheelView()
    {
        // The language is passed as a callback, so the view reads the current language rather than
        // the value at creation.
        var view = new WheelView(auth, () => UiText.Language);
        WheelHost.Children.Add(view);
        return view;
    }

    private CasinoHub CreateCasinoView()
    {
        // Without a configured casino URL, every occurrence of the feed path is removed from the
        // feed URL. A feed URL ending in /api/launcher/feed becomes its part before that path.
        var baseUrl = config.CasinoBaseUrl ?? config.FeedUrl.Replace("/api/launcher/feed", string.Empty);
        var view = new CasinoHub(new CasinoApiClient(auth, baseUrl));
        CasinoHost.Children.Add(view);
        return view;
    }

    private async void OpenCasinoClick(object sender, RoutedEventArgs e)
    {
        // Logged-out users are stopped before any view is created or any navigation happens.
        if (!LoggedIn)
        {
            MessageBox.Show(UiText.T("Zaloguj sie, aby wejsc do Kasyno Hub."), "Dalsavik");
            return;
        }
        TvContent.Stop();
        casino ??= CreateCasinoView();
        NavigateMain(Navigation.LauncherRoute.Casino, CasinoHost, null,
            hideOverlays: () =>
            {
                AccountHost.Visibility = Visibility.Collapsed;
                WheelHost.Visibility = Visibility.Collapsed;
            });
        await casino.OpenAsync(closing.Token);
    }

    private void ClearCasinoSession()
    {
        // The casino may be null if it was never opened; the host is collapsed in either case.
        casino?.ClearSession();
        CasinoHost.Visibility = Visibility.Collapsed;
    }

    public void PreviewWheel(bool premium)
    {
        // This preview hides the hosts directly instead of calling NavigateMain, and it leaves the
        // casino host as it was.
        TvContent.Stop();
        TvContent.Visibility = Visibility.Collapsed;
        HomeContent.Visibility = Visibility.Collapsed;
        AccountHost.Visibility = Visibility.Collapsed;
        wheel ??= CreateWheelView();
        WheelHost.Visibility = Visibility.Visible;
        // Eight fixed segments are used for the preview only. The status numbers differ between
        // the premium and non-premium previews.
        var segments = new[]
        {
            new WheelSegment("pts10","10 pkt",10), new WheelSegment("empty1","Nic",0), new WheelSegment("pts25","25 pkt",25), new WheelSegment("pts50","50 pkt",50),
            new WheelSegment("empty2","Nic",0), new WheelSegment("pts100","100 pkt",100), new WheelSegment("pts20","20 pkt",20), new WheelSegment("pts500","500 pkt",500)
        };
        wheel.Preview(new WheelStatusInfo(premium ? 3 : 1, premium ? 1 : 0, premium ? 2 : 1, segments));
    }

    private async void OpenWheel(object sender, RoutedEventArgs e)
    {
        TvContent.Stop();
        wheel ??= CreateWheelView();
        NavigateMain(Navigation.LauncherRoute.Wheel, WheelHost, null,
            hideOverlays: () =>
            {
                AccountHost.Visibility = Visibility.Collapsed;
                CasinoHost.Visibility = Visibility.Collapsed;
            });
        // Unlike the casino, navigation happens before the login check, so a logged-out user sees
        // the wheel panel and then the message. RefreshAsync runs only when logged in.
        if (!LoggedIn)
        {
            MessageBox.Show(UiText.T("Zaloguj sie, aby zakrecic kolem fortuny."), "Dalsavik");
            return;
        }
        await wheel.RefreshAsync();
    }
}
