/*
 * Handles the whitelist panel's per-row buttons. Each row object holds the item it shows, its
 * buttons and status text, and a shared WhitelistSectionScope that points back to the owning
 * window. A click disables the row's buttons and calls the matching method on the owner's auth
 * field. The call gets a fresh identifier, the item's RowVersion where the method takes one, and
 * the window's closing token. On success the whole section is reloaded into the scope's panel, so
 * rows never update themselves in place. On failure the returned message is shown in the warning
 * brush and the buttons are enabled again for a retry.
 */
using System;
using System.Net.NetworkInformation;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using System.Runtime.InteropServices;
using TelleMex.Core;
using Dalsavik.Config;

namespace TelleMex.App;

public partial class MainWindow : Window
{
    private sealed partial class BetaRequestRow
    {
        /// <summary>
        /// Disables both approve and reject first, so a second click on either cannot send another
        /// decision while this one is still pending.
        /// </summary>
        internal async void OnApproveClick(object sender, RoutedEventArgs e)
        {
            approve.IsEnabled = false;
            reject.IsEnabled = false;
            // The Guid format "N" gives 32 hex digits without hyphens, and a new value is made on
            // every click.
            var result = await section.owner.auth.ApproveBetaRequestAsync(request.Id, UiText.T("Zaakceptowano z panelu launchera"), Guid.NewGuid().ToString("N"), true, true, null, request.RowVersion, section.owner.closing.Token);
            if (result.Ok) await section.owner.LoadWhitelistSectionAsync(section.body);
            else { rowStatus.Text = result.Message; rowStatus.Foreground = section.warn; approve.IsEnabled = true; reject.IsEnabled = true; }
        }

        /// <summary>
        /// Works like OnApproveClick, with RejectBetaRequestAsync in place of the approve call.
        /// </summary>
        internal async void OnRejectClick(object sender, RoutedEventArgs e)
        {
            approve.IsEnabled = false;
            reject.IsEnabled = false;
            var result = await section.owner.auth.RejectBetaRequestAsync(request.Id, UiText.T("Odrzucono z panelu launchera"), null, Guid.NewGuid().ToString("N"), request.RowVersion, section.owner.closing.Token);
            if (result.Ok) await section.owner.LoadWhitelistSectionAsync(section.body);
            else { rowStatus.Text = result.Message; rowStatus.Foreground = section.warn; approve.IsEnabled = true; reject.IsEnabled = true; }
        }
    }

    /// <summary>
    /// Row for one WhitelistAccountMatch; its single button calls GrantWhitelistAsync with the
    /// match's AccountId and has no RowVersion to send.
    /// </summary>
    private sealed class WhitelistMatchRow
    {
        public WhitelistAccountMatch match;
        public Button grantBtn;
        public TextBlock matchStatus;
        public WhitelistSectionScope section;

        internal async void OnGrantClick(object sender, RoutedEventArgs e)
        {
            grantBtn.IsEnabled = false;
            var result = await section.owner.auth.GrantWhitelistAsync(match.AccountId, true, true, null, null, UiText.T("Nadano z panelu launchera"), Guid.NewGuid().ToString("N"), null, section.owner.closing.Token);
            if (result.Ok) await section.owner.LoadWhitelistSectionAsync(section.body);
            else { matchStatus.Text = result.Message; matchStatus.Foreground = section.warn; grantBtn.IsEnabled = true; }
        }
    }

    /// <summary>
    /// Data for one existing grant, kept apart from its buttons so the active and inactive button
    /// sets can share it through WhitelistGrantStatus.
    /// </summary>
    private sealed class WhitelistGrantRow
    {
        public WhitelistGrantInfo grant;
        public WhitelistSectionScope section;
    }

    private sealed class WhitelistGrantStatus
    {
        public TextBlock statusText;
        public WhitelistGrantRow row;

        /// <summary>
        /// The action arrives as a delegate rather than an already started task, so the buttons are
        /// disabled before the request goes out; for example, a suspend click locks both suspend
        /// and revoke and only then runs the call.
        /// </summary>
        internal async Task GrantActionAsync(Func<Task<WhitelistGrantResult>> action, Button[] buttons)
        {
            foreach (var btn in buttons) btn.IsEnabled = false;
            var result = await action();
            if (result.Ok) await row.section.owner.LoadWhitelistSectionAsync(row.section.body);
            else { statusText.Text = result.Message; statusText.Foreground = row.section.warn; foreach (var btn in buttons) btn.IsEnabled = true; }
        }
    }

    /// <summary>
    /// Buttons for a grant that offer suspend and revoke; both are passed to GrantActionAsync, so
    /// both stay locked while either request runs.
    /// </summary>
    private sealed class ActiveGrantButtons
    {
        public Button suspendBtn;
        public Button revokeBtn;
        public WhitelistGrantStatus status;

        internal async void OnSuspendClick(object sender, RoutedEventArgs e)
        {
            // Copying status.row into a local lets the lambda capture the row; it is read only
            // when GrantActionAsync invokes the delegate.
            var row = status.row;
            await status.GrantActionAsync(() => row.section.owner.auth.SuspendWhitelistAsync(row.grant.AccountId, UiText.T("Zawieszono z panelu launchera"), Guid.NewGuid().ToString("N"), row.grant.RowVersion, row.section.owner.closing.Token), new[] { suspendBtn, revokeBtn });
        }

        internal async void OnRevokeClick(object sender, RoutedEventArgs e)
        {
            var row = status.row;
            await status.GrantActionAsync(() => row.section.owner.auth.RevokeWhitelistAsync(row.grant.AccountId, UiText.T("Cofnieto z panelu launchera"), Guid.NewGuid().ToString("N"), row.grant.RowVersion, row.section.owner.closing.Token), new[] { suspendBtn, revokeBtn });
        }
    }

    /// <summary>
    /// Counterpart with only a restore button, so that one button is the only one locked and
    /// re-enabled.
    /// </summary>
    private sealed class InactiveGrantButtons
    {
        public Button restoreBtn;
        public WhitelistGrantStatus status;

        internal async void OnRestoreClick(object sender, RoutedEventArgs e)
        {
            var row = status.row;
            await status.GrantActionAsync(() => row.section.owner.auth.RestoreWhitelistAsync(row.grant.AccountId, UiText.T("Przywrocono z panelu launchera"), Guid.NewGuid().ToString("N"), row.grant.RowVersion, row.section.owner.closing.Token), new[] { restoreBtn });
        }
    }

    /// <summary>
    /// Context shared by every row of one section load: the window whose auth and closing token the
    /// rows use, the panel reloaded on success, and the brush for failure messages.
    /// </summary>
    private sealed class WhitelistSectionScope
    {
        public MainWindow owner;
        public StackPanel body;
        public System.Windows.Media.Brush warn;
    }

    private sealed partial class BetaRequestRow
    {
        /// <summary>
        /// Fields of the partial BetaRequestRow whose click handlers appear above; request supplies
        /// the Id and RowVersion sent on approve or reject.
        /// </summary>
        public Button approve;
        public Button reject;
        public BetaRequestInfo request;
        public TextBlock rowStatus;
        public WhitelistSectionScope section;
    }
}
