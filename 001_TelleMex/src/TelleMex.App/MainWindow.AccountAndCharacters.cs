/*
 * Drives the account side of the launcher window: the referral code, the one-time mount reward,
 * the beta access request, admin multi-client tokens, the character carousel with its confirm
 * step, the hero drawer and the stats card. Update and Render methods read state cached on `auth`
 * and toggle panel visibility, while the async click handlers call `auth` with `closing.Token` and
 * re-render from the result. Several fields are shared across these paths: `confirmedCharacter`,
 * `validatedToken`, `betaAccessInfo` and the immutable `preferences` record. FillCharacters
 * rebuilds the list, then refreshes the pager, confirm button, mount reward and beta launch
 * character in that order.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using Microsoft.Win32;
using NAudio.Wave;
using System.Text.Json;
using Velopack;
using TelleMex.Core;

namespace TelleMex.App;

public partial class MainWindow
{
    private void UpdateReferralUi()
    {
        // The referral is used only while logged in, so a logged-out session and a missing
        // referral both collapse the panel and leave its texts untouched.
        var referral = LoggedIn ? auth.Referral : null;
        if (referral is null) { ReferralPanel.Visibility = Visibility.Collapsed; return; }
        ReferralPanel.Visibility = Visibility.Visible;
        ReferralCode.Text = referral.Code;
        ReferralStatus.Text = $"{UiText.T("Polecone")}: {referral.Invited}";
        // The beta shell hides the panel after its texts are filled, so they stay current but
        // never show there.
        if (IsBetaShell) ReferralPanel.Visibility = Visibility.Collapsed;
    }

    private void CopyReferralClick(object sender, RoutedEventArgs e)
    {
        var referral = auth.Referral;
        if (referral is null) return;
        // Clipboard access can fail when another process holds the clipboard, so the exception is
        // logged and the status line shows a failure text instead of crashing the handler.
        try { System.Windows.Clipboard.SetText(referral.Link); ReferralStatus.Text = UiText.T("Skopiowano link"); }
        catch (Exception ex) { Log(ex); ReferralStatus.Text = UiText.T("Nie mozna skopiowac"); }
    }

    private void CopyReferralCodeClick(object sender, RoutedEventArgs e)
    {
        var referral = auth.Referral;
        if (referral is null) return;
        // Same flow as the link copy, but it copies the short code and reports that instead.
        try { System.Windows.Clipboard.SetText(referral.Code); ReferralStatus.Text = UiText.T("Skopiowano kod"); }
        catch (Exception ex) { Log(ex); ReferralStatus.Text = UiText.T("Nie mozna skopiowac"); }
    }

    // ── Mount reward ──
    private void UpdateMountRewardUi()
    {
        // When logged out, the account hint takes the panel's place.
        if (!LoggedIn)
        {
            MountRewardPanel.Visibility = Visibility.Collapsed;
            AccountHint.Visibility = Visibility.Visible;
            return;
        }
        // Substituting a default record when auth has no reward info keeps the checks below free
        // of null handling.
        var reward = auth.MountReward ?? new MountRewardInfo(true, false, null, null, null, null);
        // A reward that is neither eligible nor claimed is hidden like the logged-out case.
        if (!reward.Eligible && !reward.Claimed)
        {
            MountRewardPanel.Visibility = Visibility.Collapsed;
            AccountHint.Visibility = Visibility.Visible;
            return;
        }
        MountRewardPanel.Visibility = Visibility.Visible;
        AccountHint.Visibility = Visibility.Collapsed;
        // A relative picture path is resolved through auth.AppearanceUri; an empty path clears the
        // image.
        if (!string.IsNullOrEmpty(reward.PictureUrl)) MountRewardImage.SourceUrl = auth.AppearanceUri(reward.PictureUrl).ToString();
        else MountRewardImage.SourceUrl = null;
        // Only the eligible case keeps the panel visible; a claimed reward that is no longer
        // eligible takes the else branch and ends collapsed with the hint shown.
        if (reward.Eligible)
        {
            MountRewardTitle.Text = UiText.T("Odbierz losowego mounta");
            MountRewardMark.Text = "✕";
            MountRewardMark.Foreground = ErrBrush();
            MountRewardMarkLabel.Text = UiText.T("Nie odebrano");
            MountRewardDetail.Text = UiText.T("Jednorazowa nagroda — wybierz postać");
            MountCharacterPick.ItemsSource = auth.Characters.Select(c => c.Name).ToList();
            // Preselects the carousel's character, then the first one, and leaves the picker empty
            // when there are no characters.
            MountCharacterPick.SelectedItem = SelectedCharacter?.Name ?? auth.Characters.FirstOrDefault()?.Name;
            MountCharacterPick.Visibility = Visibility.Visible;
            ClaimMountButton.Visibility = Visibility.Visible;
            // With no characters the claim button stays visible but disabled.
            ClaimMountButton.IsEnabled = auth.Characters.Count > 0;
        }
        else
        {
            MountRewardPanel.Visibility = Visibility.Collapsed;
            AccountHint.Visibility = Visibility.Visible;
        }
        if (IsBetaShell) MountRewardPanel.Visibility = Visibility.Collapsed;
    }

    private void UpdateBetaAccessUi()
    {
        if (!LoggedIn)
        {
            BetaAccessPanel.Visibility = Visibility.Collapsed;
            // Clearing the cached status on logout stops CharacterSelected and
            // ConfirmCharacterClick from re-rendering a stale beta state.
            betaAccessInfo = null;
            return;
        }

        BetaAccessPanel.Visibility = Visibility.Visible;
        BetaAccessStatus.Text = UiText.T("Wczytywanie statusu bety");
        BetaAccessDetail.Text = "";
        BetaAccessButton.Visibility = Visibility.Collapsed;
        BetaAccessMessage.Visibility = Visibility.Collapsed;
        // The fetch runs without being awaited; the loading text stays until
        // RefreshBetaAccessUiAsync renders a result or an error.
        _ = RefreshBetaAccessUiAsync();
    }

    private async Task RefreshBetaAccessUiAsync()
    {
        BetaStatusResult result;
        try
        {
            result = await auth.GetBetaAccessStatusAsync(closing.Token);
        }
        catch (OperationCanceledException)
        {
            // Cancellation means the window is closing, so the UI is left as is.
            return;
        }

        // The user may have logged out while the request was in flight, and a late result must not
        // refill the panel.
        if (!LoggedIn)
            return;

        if (!result.Ok)
        {
            BetaAccessStatus.Text = UiText.T("Nie udalo sie pobrac statusu. Sprobuj ponownie.");
            // A failed fetch drops the cache so later selection changes don't render old data.
            betaAccessInfo = null;
            return;
        }

        // The status is cached so selection and confirm clicks can re-render it without another
        // request.
        betaAccessInfo = result.Status;
        RenderBetaAccessUi(result.Status);
    }

    private void RenderBetaAccessUi(BetaAccessStatusInfo info)
    {
        var request = info.Request;
        // No request and a cancelled one are handled alike, by offering the request button.
        if (request is null || request.Status == "cancelled")
        {
            BetaAccessStatus.Text = UiText.T("Poproś o dostęp do beta testów, aby wejść do gry.");
            BetaAccessDetail.Text = "";
            BetaAccessButton.Content = new TextBlock
            {
                Text = UiText.T("POPROŚ O DOSTĘP DO BETA TESTÓW"),
                TextWrapping = TextWrapping.Wrap,
                TextAlignment = TextAlignment.Center,
                FontSize = 10,
            };
            // The button and message box appear only when CharacterChosen is true; otherwise the
            // detail line explains what is missing.
            BetaAccessButton.Visibility = CharacterChosen ? Visibility.Visible : Visibility.Collapsed;
            BetaAccessMessage.Visibility = CharacterChosen ? Visibility.Visible : Visibility.Collapsed;
            if (!CharacterChosen)
                BetaAccessDetail.Text = UiText.T("Utwórz postać, aby wysłać zgłoszenie");
            return;
        }

        // Every existing request starts with the controls hidden, and only a rejected request that
        // may be resent shows them again.
        BetaAccessButton.Visibility = Visibility.Collapsed;
        BetaAccessMessage.Visibility = Visibility.Collapsed;

        // Status strings are matched exactly, and any unknown value is shown raw in the status
        // line by the default branch.
        switch (request.Status)
        {
            case "pending":
                BetaAccessStatus.Text = UiText.T("Zgłoszenie oczekuje na rozpatrzenie.");
                BetaAccessDetail.Text = "";
                break;
            case "approved":
                BetaAccessStatus.Text = UiText.T("Masz dostęp do beta testów.");
                BetaAccessDetail.Text = "";
                break;
            case "rejected":
                BetaAccessStatus.Text = UiText.T("Zgłoszenie odrzucone.");
                BetaAccessDetail.Text = request.PublicReason ?? "";
                // CanRequest wins over ReapplyBlocked, so the blocked note is appended only when
                // no resend is offered; with an empty reason the detail starts with the joining
                // space.
                if (info.CanRequest)
                {
                    BetaAccessButton.Content = new TextBlock
                    {
                        Text = UiText.T("ZGŁOŚ SIĘ PONOWNIE"),
                        TextWrapping = TextWrapping.Wrap,
                        TextAlignment = TextAlignment.Center,
                        FontSize = 10,
                    };
                    BetaAccessButton.Visibility = CharacterChosen ? Visibility.Visible : Visibility.Collapsed;
                    BetaAccessMessage.Visibility = CharacterChosen ? Visibility.Visible : Visibility.Collapsed;
                }
                else if (info.ReapplyBlocked)
                {
                    BetaAccessDetail.Text += " " + UiText.T("Ponowne zgłoszenie wymaga odblokowania przez administrację.");
                }

                break;
            default:
                BetaAccessStatus.Text = request.Status;
                BetaAccessDetail.Text = "";
                break;
        }
    }

    private async void BetaAccessButtonClick(object sender, RoutedEventArgs e)
    {
        // The request goes out for the list's current selection rather than confirmedCharacter,
        // and nothing happens without a selection.
        var character = (CharacterList.SelectedItem as CharacterRow)?.Info;
        if (character is null)
            return;

        // Disabling the button prevents duplicate submissions; the finally block re-enables it on
        // every outcome, cancellation included.
        BetaAccessButton.IsEnabled = false;
        BetaAccessStatus.Text = UiText.T("Wysyłanie zgłoszenia");
        try
        {
            var submit = await auth.RequestBetaAccessAsync(character.Id, BetaAccessMessage.Text, closing.Token);
            if (submit.Ok)
            {
                BetaAccessMessage.Text = "";
                // On success the message box is cleared and the status is fetched again, so the
                // panel shows the server's new state.
                await RefreshBetaAccessUiAsync();
                return;
            }

            // A server rejection is shown as-is, without passing through UiText.T.
            BetaAccessStatus.Text = submit.Message;
        }
        catch (OperationCanceledException)
        {
        }
        finally
        {
            BetaAccessButton.IsEnabled = true;
        }
    }

    private void UpdateAdminMultiUi()
    {
        // The admin panel and header button need both a login and auth.IsAdmin.
        var admin = LoggedIn && auth.IsAdmin;
        AdminMultiPanel.Visibility = admin ? Visibility.Visible : Visibility.Collapsed;
        HeaderAdminButton.Visibility = admin ? Visibility.Visible : Visibility.Collapsed;
        var tok = preferences.MultiLaunchToken;
        // The saved token is copied in only while the box is empty, so repeated calls don't
        // overwrite what the user typed.
        if (!string.IsNullOrEmpty(tok) && MultiLaunchTokenBox.Password.Length == 0)
            MultiLaunchTokenBox.Password = tok;
    }

    private async void ClaimMountClick(object sender, RoutedEventArgs e)
    {
        // The picker's choice wins over the carousel selection, and the name is matched against
        // auth.Characters case-insensitively.
        var name = MountCharacterPick.SelectedItem as string ?? SelectedCharacter?.Name;
        var character = auth.Characters.FirstOrDefault(c => string.Equals(c.Name, name, StringComparison.OrdinalIgnoreCase));
        if (character is null) { MountRewardDetail.Text = UiText.T("Wybierz postac"); return; }
        ClaimMountButton.IsEnabled = false;
        MountRewardDetail.Text = UiText.T("Przyznawanie mounta");
        try
        {
            var (ok, message, reward) = await auth.ClaimMountAsync(character.Id, closing.Token);
            // On success the panel is rebuilt from auth's reward state; on failure the server
            // message goes through UiText.T.
            if (ok) UpdateMountRewardUi();
            else MountRewardDetail.Text = UiText.T(message);
        }
        catch (OperationCanceledException) { }
        catch (Exception ex) { Log(ex); MountRewardDetail.Text = UiText.T("Nie mozna odebrac mounta"); }
        finally { ClaimMountButton.IsEnabled = true; }
    }

    private async void IssueMultiTokenClick(object sender, RoutedEventArgs e)
    {
        IssueMultiTokenButton.IsEnabled = false;
        MultiTokenStatus.Text = UiText.T("Wydawanie tokenu");
        try
        {
            var (ok, message, token) = await auth.IssueMultiLaunchTokenAsync(closing.Token);
            if (ok && token is not null)
            {
                // The new token is shown and saved at once, and the status line warns that it is
                // displayed only once.
                MultiLaunchTokenBox.Password = token;
                SaveMultiToken(token);
                MultiTokenStatus.Text = UiText.T("Token wydany — zapisz go. Pokazywany raz.");
            }
            else MultiTokenStatus.Text = UiText.T(message);
        }
        catch (Exception ex) { Log(ex); MultiTokenStatus.Text = UiText.T("Nie mozna wydac tokenu"); }
        finally { IssueMultiTokenButton.IsEnabled = true; }
    }

    private void MultiTokenChanged(object sender, RoutedEventArgs e)
    {
        // Every edit saves the trimmed token; an empty box saves an empty token and clears the
        // status line.
        var tok = MultiLaunchTokenBox.Password.Trim();
        if (tok.Length > 0) { SaveMultiToken(tok); }
        else { SaveMultiToken(""); MultiTokenStatus.Text = ""; }
        // Any change away from the last validated value invalidates it. For example, after "abc"
        // was accepted, typing "abcd" resets validatedToken to "", and ApplyGate then treats the
        // token as unchecked until it is validated again.
        if (tok != validatedToken)
        {
            validatedToken = "";
            if (tok.Length > 0) MultiTokenStatus.Text = UiText.T("Nacisnij Enter, aby sprawdzic token");
        }
        ApplyGate();
    }

    private void MultiTokenKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        // Marking Enter handled keeps the key from reaching other handlers, and validation starts
        // in the background.
        if (e.Key == Key.Enter) { e.Handled = true; _ = ValidateTokenAsync(); }
    }

    private void MultiTokenCommit(object sender, RoutedEventArgs e)
    {
        var tok = MultiLaunchTokenBox.Password.Trim();
        // Only a non-empty token that differs from the validated one is re-checked, which avoids
        // repeated server calls for an already accepted value.
        if (tok.Length > 0 && tok != validatedToken) _ = ValidateTokenAsync();
    }

    private async Task ValidateTokenAsync()
    {
        var token = MultiLaunchTokenBox.Password.Trim();
        if (token.Length == 0) { MultiTokenStatus.Text = UiText.T("Podaj token multi-klienta."); return; }
        MultiTokenStatus.Foreground = Brushes.LightSteelBlue;
        MultiTokenStatus.Text = UiText.T("Sprawdzanie tokenu");
        try
        {
            var result = await auth.ValidateMultiLaunchAsync(token, closing.Token);
            // A token counts as validated only when the call succeeds and also allows multiple
            // clients.
            if (result.Ok && result.AllowMulti)
            {
                validatedToken = token;
                MultiTokenStatus.Foreground = OkBrush();
                var detail = UiText.T("Token przyjety: drugi klient dozwolony");
                // Instance limits above two are appended, so MaxInstances 4 adds " (max 4)", while
                // 2 is already implied by the base text.
                if (result.MaxInstances > 2) detail += $" (max {result.MaxInstances})";
                if (!string.IsNullOrEmpty(result.ExpiresAt)) detail += " · " + UiText.T("Wygasa") + ": " + result.ExpiresAt;
                MultiTokenStatus.Text = detail;
            }
            else
            {
                validatedToken = "";
                MultiTokenStatus.Foreground = ErrBrush();
                // An empty server message falls back to the generic rejection text.
                MultiTokenStatus.Text = UiText.T(result.Message.Length > 0 ? result.Message : "Token odrzucony");
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception ex) { Log(ex); MultiTokenStatus.Foreground = ErrBrush(); MultiTokenStatus.Text = UiText.T("Nie mozna sprawdzic tokenu"); }
    }

    private void SaveMultiToken(string token)
    {
        // preferences is an immutable record replaced through `with`; a failed save is logged and
        // the in-memory value is kept.
        preferences = preferences with { MultiLaunchToken = token };
        try { preferences.Save(); } catch (Exception ex) { Log(ex); }
    }

    private void FillCharacters()
    {
        // The confirmed character wins as the preferred selection, then the last saved name.
        var wanted = confirmedCharacter?.Name ?? preferences.LastCharacter;
        // Each row's subtitle is the level plus, when the vocation is not empty, two spaces and
        // the translated vocation. For example, level 42 and "Knight" gives "Poziom 42  Knight"
        // before translation of the parts.
        var rows = auth.Characters.Select(c => new CharacterRow(c.Name,
            UiText.T("Poziom") + " " + c.Level + (c.Vocation.Length > 0 ? "  " + UiText.T(c.Vocation) : ""),
            c, ResolveOutfitUrl(c))).ToList();
        CharacterList.ItemsSource = rows;
        CharacterEmpty.Visibility = rows.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        // The preferred name is matched case-insensitively, then the first row is used, and an
        // empty list gives no selection.
        CharacterList.SelectedItem = rows.FirstOrDefault(r => string.Equals(r.Name, wanted, StringComparison.OrdinalIgnoreCase)) ?? rows.FirstOrDefault();
        // A confirmed character missing from the new list, matched by Id, loses its confirmation.
        if (confirmedCharacter is not null && !rows.Any(r => r.Info.Id == confirmedCharacter.Id))
            confirmedCharacter = null;
        UpdateCharacterPager();
        UpdateConfirmCharacterUi();
        UpdateMountRewardUi();
        UpdateBetaLaunchCharacter();
    }

    private string? ResolveOutfitUrl(CharacterInfo c)
    {
        var url = c.OutfitUrl;
        // An explicit outfit URL wins; otherwise a player appearance URL is built from the escaped
        // name, so "Sir Bob" becomes name=Sir%20Bob, and a nameless character gets no image.
        if (!string.IsNullOrEmpty(url)) return auth.AppearanceUri(url).ToString();
        if (c.Name.Length == 0) return null;
        return auth.AppearanceUri("/api/appearance?kind=player&name=" + Uri.EscapeDataString(c.Name)).ToString();
    }

    private void CharacterSelected(object sender, SelectionChangedEventArgs e)
    {
        UpdateCharacterPager();
        var row = CharacterList.SelectedItem as CharacterRow;
        // Moving to a character with a different Id revokes the confirmation, because confirmation
        // is tied to one character.
        if (confirmedCharacter is not null && row?.Info.Id != confirmedCharacter.Id)
            confirmedCharacter = null;
        if (row is not null) ShowStats(row);
        else if (StatsPanel is not null) StatsPanel.Visibility = Visibility.Collapsed;
        UpdateConfirmCharacterUi();
        // The cached beta status is re-rendered because its button visibility depends on
        // CharacterChosen.
        if (betaAccessInfo is { } accessInfo)
            RenderBetaAccessUi(accessInfo);
        // ApplyGate is skipped while busy so the current operation keeps its gate state.
        if (!busy) ApplyGate();
        if (LoggedIn) _ = RefreshRequiredEditionAsync();
    }

    private void ConfirmCharacterClick(object sender, RoutedEventArgs e)
    {
        if (CharacterList.SelectedItem is not CharacterRow row || CharacterList.Items.Count == 0)
            return;
        confirmedCharacter = row.Info;
        // Saving the name as LastCharacter lets FillCharacters preselect it on the next load.
        preferences = preferences with { LastCharacter = row.Name };
        try
        {
            preferences.Save();
        }
        catch (Exception ex)
        {
            Log(ex);
        }

        UpdateConfirmCharacterUi();
        if (betaAccessInfo is { } accessInfo)
            RenderBetaAccessUi(accessInfo);
        ApplyGate();
    }

    private void UpdateConfirmCharacterUi()
    {
        // The guard covers the named elements not yet being assigned, which can happen when
        // selection events fire while the window's markup is still loading.
        if (ConfirmCharacterButton is null || ConfirmCharacterLabel is null)
            return;

        var selected = CharacterList?.SelectedItem as CharacterRow;
        // The button shows as confirmed only when the selection's Id equals the confirmed
        // character's, and the "success" Tag lets its style react.
        var confirmed = confirmedCharacter is not null && selected?.Info.Id == confirmedCharacter.Id;
        ConfirmCharacterSuccessIcon.Visibility = confirmed ? Visibility.Visible : Visibility.Collapsed;
        ConfirmCharacterLabel.Text = UiText.T(confirmed ? "Postać potwierdzona" : "Potwierdź postać");
        ConfirmCharacterButton.Tag = confirmed ? "success" : null;
        ConfirmCharacterButton.IsEnabled = selected is not null;
    }

    private void HeroDrawerToggleClick(object sender, RoutedEventArgs e)
    {
        SetHeroDrawerExpanded(!heroDrawerExpanded);
    }

    private void ScheduleHeroDrawerAutoOpen()
    {
        // Stopping any pending timer first keeps repeated calls from stacking several auto-opens.
        StopHeroDrawerAutoOpenTimer();
        if (!LoggedIn || heroDrawerExpanded)
            return;

        heroDrawerAutoOpenTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(6) };
        // The tick stops its own timer, so it fires once, and it re-checks the login and drawer
        // state because either may have changed during the six seconds.
        heroDrawerAutoOpenTimer.Tick += (_, _) =>
        {
            StopHeroDrawerAutoOpenTimer();
            if (LoggedIn && !heroDrawerExpanded)
                SetHeroDrawerExpanded(true);
        };
        heroDrawerAutoOpenTimer.Start();
    }

    private void StopHeroDrawerAutoOpenTimer()
    {
        heroDrawerAutoOpenTimer?.Stop();
        // Nulling the field makes later Stop calls a no-op.
        heroDrawerAutoOpenTimer = null;
    }

    private void SetHeroDrawerExpanded(bool expanded, bool animate = true)
    {
        // The flag is set before the null checks so toggle logic stays consistent even when the
        // visuals are not yet built.
        heroDrawerExpanded = expanded;
        if (HeroDrawerToggle is not null)
            HeroDrawerToggle.Tag = expanded ? "open" : null;
        if (HeroDrawerToggleIcon is not null)
            HeroDrawerToggleIcon.Source = (System.Windows.Media.ImageSource)FindResource(expanded ? "IconDrawerCollapse" : "IconDrawerExpand");
        if (HeroDrawerHost is null)
            return;

        var targetWidth = expanded ? HeroDrawerWidth : 0;
        // Removing any running or held animation first is needed, because a HoldEnd animation
        // would otherwise keep overriding the width set directly below.
        HeroDrawerHost.BeginAnimation(FrameworkElement.WidthProperty, null);
        if (!animate)
        {
            HeroDrawerHost.Width = targetWidth;
            return;
        }

        // The drawer eases out to its target over 340 ms, and HoldEnd keeps the final width until
        // the next BeginAnimation replaces it.
        var animation = new DoubleAnimation(targetWidth, TimeSpan.FromMilliseconds(340))
        {
            EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut },
            FillBehavior = FillBehavior.HoldEnd,
        };
        HeroDrawerHost.BeginAnimation(FrameworkElement.WidthProperty, animation);
    }

    // ── Character stats card ──
    private void ShowStats(CharacterRow row)
    {
        // The stats card may not be built yet, and in that case nothing is filled.
        if (StatsPanel is null) return;
        StatsPanel.Visibility = Visibility.Visible;
        var info = row.Info;
        StatSkillSword.Text = info.SkillSword.ToString();
        StatSkillAxe.Text = info.SkillAxe.ToString();
        StatSkillClub.Text = info.SkillClub.ToString();
        StatSkillFist.Text = info.SkillFist.ToString();
        StatSkillDist.Text = info.SkillDist.ToString();
        StatSkillShielding.Text = info.SkillShielding.ToString();
        StatSkillFishing.Text = info.SkillFishing.ToString();
        StatMagicLevel.Text = info.MagicLevel.ToString();
        StatLevel.Text = info.Level.ToString();
        StatVocation.Text = info.Vocation;
        // The beta launch character is refreshed each time a card is shown, so it follows the
        // displayed row.
        UpdateBetaLaunchCharacter();
    }

    private void StatsTabSkillsClick(object sender, RoutedEventArgs e)
    {
        // The three tabs are exclusive: one page is visible and only its tab carries the "active"
        // Tag for styling.
        StatsPageSkills.Visibility = Visibility.Visible;
        StatsPageLevel.Visibility = Visibility.Collapsed;
        StatsPageAchievements.Visibility = Visibility.Collapsed;
        StatsTabSkills.Tag = "active";
        StatsTabLevel.Tag = null;
        StatsTabAchievements.Tag = null;
    }

    private void StatsTabLevelClick(object sender, RoutedEventArgs e)
    {
        StatsPageSkills.Visibility = Visibility.Collapsed;
        StatsPageLevel.Visibility = Visibility.Visible;
        StatsPageAchievements.Visibility = Visibility.Collapsed;
        StatsTabSkills.Tag = null;
        StatsTabLevel.Tag = "active";
        StatsTabAchievements.Tag = null;
    }

    private void StatsTabAchievementsClick(object sender, RoutedEventArgs e)
    {
        StatsPageSkills.Visibility = Visibility.Collapsed;
        StatsPageLevel.Visibility = Visibility.Collapsed;
        StatsPageAchievements.Visibility = Visibility.Visible;
        StatsTabSkills.Tag = null;
        StatsTabLevel.Tag = null;
        StatsTabAchievements.Tag = "active";
    }

    private void OpenProfileFromStats(object sender, RoutedEventArgs e) => OpenProfileClick(sender, e);

    private void CharacterPreviousClick(object sender, RoutedEventArgs e) => MoveCharacterSelection(-1);
    private void CharacterNextClick(object sender, RoutedEventArgs e) => MoveCharacterSelection(1);

    private void MoveCharacterSelection(int step)
    {
        if (CharacterList.Items.Count == 0) return;
        // Adding Count before the modulo keeps the index non-negative and wraps both ways. With 3
        // items, index 0 and step -1 gives (0-1+3)%3 = 2; with no selection, index -1 and step +1
        // gives 0.
        CharacterList.SelectedIndex = (CharacterList.SelectedIndex + step + CharacterList.Items.Count) % CharacterList.Items.Count;
    }

    private void UpdateCharacterPager()
    {
        // Math.Max treats no selection as the first position, so index -1 with 5 items shows "1 /
        // 5", and an empty list shows "0 / 0".
        if (CharacterPager is not null)
            CharacterPager.Text = CharacterList.Items.Count == 0
                ? "0 / 0"
                : $"{Math.Max(0, CharacterList.SelectedIndex) + 1} / {CharacterList.Items.Count}";
    }
}
