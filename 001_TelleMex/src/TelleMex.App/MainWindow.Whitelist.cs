/*
 * Builds the whitelist admin section of the overlay inside a caller-supplied StackPanel.
 * LoadWhitelistSectionAsync first fetches the settings and stops early if the account cannot
 * manage the whitelist. It then appends, in order, a mode toggle, the pending beta requests, a
 * manual-add search and the current grants, awaiting one service call per block. Every successful
 * mutating action in the toggle or the add form ends by calling LoadWhitelistSectionAsync again
 * with the same panel, so the section is rebuilt from fresh server data rather than patched in
 * place. Per-row actions on requests and grants are delegated to small helper objects that share
 * one WhitelistSectionScope. The remaining handlers open account management or close the profile
 * overlay.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using TelleMex.Core;

namespace TelleMex.App
{
    /// <summary>
    /// Whitelist administration section in the launcher's admin panel
    /// overlay.
    /// </summary>
    public partial class MainWindow
    {
        /// <summary>
        /// Each call rebuilds the whole section, and every lambda below captures locals from that
        /// call. After a reload, handlers from the previous build belong to controls that were
        /// cleared and are no longer shown.
        /// </summary>
        private async Task LoadWhitelistSectionAsync(StackPanel body)
        {
            // The brushes are resolved once per build and captured by every card and handler
            // below, so all states in one build share the same instances.
            var gold = GoldBrush();
            var muted = MutedBrush();
            var light = LightBrush();
            var good = OkBrush();
            var bad = ErrBrush();

            WhitelistSettingsResult settings;
            // If the window's closing token is cancelled, the method returns silently. The body is
            // not cleared until after this await, so the previous content stays visible while
            // settings load.
            try { settings = await auth.GetWhitelistSettingsAsync(closing.Token); }
            catch (OperationCanceledException) { return; }
            body.Children.Clear();
            // When the settings call fails, the server message is appended to the fixed notice and
            // nothing else is built. No queue or grant requests are made in that case.
            if (!settings.Ok)
            {
                body.Children.Add(new TextBlock { Text = UiText.T("To konto nie zarzadza whitelista bety.") + " " + settings.Message, FontSize = 12, Foreground = muted, TextWrapping = TextWrapping.Wrap });
                return;
            }

            bool enabled = settings.Settings.Enabled;
            // rowVersion is captured once per build and sent with the toggle request. Only a
            // reload after a successful toggle replaces it with the server's current value.
            int rowVersion = settings.Settings.RowVersion;
            // One scope object is shared by every pending-request row and every grant row in this
            // build. It hands them the owning window, the panel to rebuild and the brush used for
            // warnings.
            var section = new WhitelistSectionScope { owner = this, body = body, warn = bad };

            // Toggle row
            var toggleRow = new DockPanel { Margin = new Thickness(0, 0, 0, 12) };
            // The label and colour reflect the state read at load time, not any later change.
            var toggleStatus = new TextBlock { Text = UiText.T("Stan") + ": " + (enabled ? UiText.T("WLACZONA") : UiText.T("WYLACZONA")), FontSize = 13, FontWeight = FontWeights.SemiBold, Foreground = enabled ? good : muted, VerticalAlignment = VerticalAlignment.Center };
            var toggleBtn = new Button { Content = enabled ? UiText.T("Wylacz whitelista") : UiText.T("Wlacz whitelista"), Style = S("SecondaryButton"), FontSize = 11, Padding = new Thickness(12, 6, 12, 6) };
            // The toggle always requests the opposite of the loaded state. Each click sends a
            // fresh GUID in "N" format, which is 32 hex digits without hyphens.
            toggleBtn.Click += async (_, __) =>
            {
                // The button is disabled for the duration of the request to block a second submit.
                // It is re-enabled before the result is checked.
                toggleBtn.IsEnabled = false;
                var r = await auth.SetWhitelistModeAsync(!enabled, "", Guid.NewGuid().ToString("N"), rowVersion, closing.Token);
                toggleBtn.IsEnabled = true;
                // On failure, the error replaces the status text and the section is not reloaded,
                // so the old state and rowVersion remain in place.
                if (!r.Ok) { toggleStatus.Text = UiText.T("Blad") + ": " + r.Message; toggleStatus.Foreground = bad; return; }
                // On success, the section reloads to show the new mode and to pick up a new
                // rowVersion.
                await LoadWhitelistSectionAsync(body);
            };
            // DockPanel fills its last child by default. The right-docked button must therefore be
            // added before the status text, so the text takes the remaining width.
            DockPanel.SetDock(toggleBtn, Dock.Right);
            toggleRow.Children.Add(toggleBtn);
            toggleRow.Children.Add(toggleStatus);
            body.Children.Add(toggleRow);

            // Pending requests
            body.Children.Add(new TextBlock { Text = "ZGLOSZENIA OCZEKUJACE", Style = S("Eyebrow"), FontSize = 9, Margin = new Thickness(0, 0, 0, 6) });
            BetaQueueResult queue;
            // Only the first page of the queue is requested, at most 25 items from offset 0.
            try { queue = await auth.ListBetaRequestQueueAsync(25, 0, closing.Token); }
            catch (OperationCanceledException) { return; }
            // A failed call, a null list and an empty list all show the same "no requests"
            // message, so errors are not reported separately here.
            if (!queue.Ok || queue.Items == null || queue.Items.Count == 0)
            {
                body.Children.Add(new TextBlock { Text = UiText.T("Brak oczekujacych zgloszen."), FontSize = 11, Foreground = muted, Margin = new Thickness(0, 0, 0, 10) });
            }
            else
            {
                foreach (var req in queue.Items)
                {
                    var card = new Border { Background = new SolidColorBrush(Color.FromArgb(48, 11, 28, 41)), BorderBrush = new SolidColorBrush(Color.FromArgb(64, 216, 189, 128)), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(3), Padding = new Thickness(8, 6, 8, 6), Margin = new Thickness(0, 0, 0, 6) };
                    var inner = new StackPanel();
                    inner.Children.Add(new TextBlock { Text = UiText.T("Konto") + " #" + req.AccountId + " — " + UiText.T("postac") + " #" + req.CharacterId, FontSize = 12, Foreground = light, FontWeight = FontWeights.SemiBold });
                    if (!string.IsNullOrWhiteSpace(req.Message))
                    {
                        inner.Children.Add(new TextBlock { Text = req.Message, FontSize = 11, Foreground = muted, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 2, 0, 0) });
                    }
                    var actionRow = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 6, 0, 0) };
                    var rowStatus = new TextBlock { FontSize = 10, Foreground = muted, Margin = new Thickness(8, 4, 0, 0), VerticalAlignment = VerticalAlignment.Center };
                    var approve = new Button { Content = UiText.T("Akceptuj"), Style = S("PrimaryButton"), FontSize = 10, Padding = new Thickness(10, 4, 10, 4) };
                    var reject = new Button { Content = UiText.T("Odrzuc"), Style = S("SecondaryButton"), FontSize = 10, Padding = new Thickness(10, 4, 10, 4), Margin = new Thickness(6, 0, 0, 0) };
                    // Approve and reject are routed through a BetaRequestRow that holds both
                    // buttons, the request, the row's status line and the shared section scope.
                    var betaRow = new BetaRequestRow { approve = approve, reject = reject, request = req, rowStatus = rowStatus, section = section };
                    approve.Click += betaRow.OnApproveClick;
                    reject.Click += betaRow.OnRejectClick;
                    actionRow.Children.Add(approve);
                    actionRow.Children.Add(reject);
                    actionRow.Children.Add(rowStatus);
                    inner.Children.Add(actionRow);
                    card.Child = inner;
                    body.Children.Add(card);
                }
            }

            body.Children.Add(new Border { Height = 1, Background = new SolidColorBrush(Color.FromArgb(85, 216, 189, 128)), Margin = new Thickness(0, 10, 0, 10) });

            // Manual add
            body.Children.Add(new TextBlock { Text = "DODAJ RECZNIE", Style = S("Eyebrow"), FontSize = 9, Margin = new Thickness(0, 0, 0, 6) });
            // The search controls are wired here, but the search runs in the RunUserSearchAsync
            // local function declared at the end of the method.
            var searchRow = new DockPanel { Margin = new Thickness(0, 0, 0, 8) };
            var searchBox = new TextBox { Style = S("InputBox"), Height = 30, Padding = new Thickness(8, 0, 8, 0) };
            var searchBtn = new Button { Content = UiText.T("Szukaj"), Style = S("SecondaryButton"), FontSize = 11, Padding = new Thickness(12, 6, 12, 6), Margin = new Thickness(8, 0, 0, 0) };
            var searchStatus = new TextBlock { FontSize = 10, Foreground = muted, Margin = new Thickness(0, 0, 0, 8) };
            var searchResults = new StackPanel();
            DockPanel.SetDock(searchBtn, Dock.Right);
            searchRow.Children.Add(searchBtn);
            // The box is added last so it fills the space left of the right-docked button.
            searchRow.Children.Add(searchBox);
            searchBtn.Click += async (_, __) => await RunUserSearchAsync();
            // Pressing Enter in the box runs the same search as the button.
            searchBox.KeyDown += async (_, e) => { if (e.Key == System.Windows.Input.Key.Return) await RunUserSearchAsync(); };
            body.Children.Add(searchRow);
            body.Children.Add(searchStatus);
            body.Children.Add(searchResults);

            body.Children.Add(new Border { Height = 1, Background = new SolidColorBrush(Color.FromArgb(85, 216, 189, 128)), Margin = new Thickness(0, 10, 0, 10) });
            body.Children.Add(new TextBlock { Text = "DOSTEPY", Style = S("Eyebrow"), FontSize = 9, Margin = new Thickness(0, 0, 0, 6) });
            WhitelistListResult list;
            // The grant list asks for the first 50 entries from offset 0, with a null first
            // argument.
            try { list = await auth.ListWhitelistAsync(null, 50, 0, closing.Token); }
            catch (OperationCanceledException) { return; }
            // This early return ends only the grant list. The search controls above are already
            // wired, and the local function stays reachable through their handlers.
            if (!list.Ok || list.Items == null || list.Items.Count == 0)
            {
                body.Children.Add(new TextBlock { Text = UiText.T("Brak wpisow na whiteliscie."), FontSize = 11, Foreground = muted });
                return;
            }

            foreach (var grant in list.Items)
            {
                var card = new Border { Background = new SolidColorBrush(Color.FromArgb(48, 11, 28, 41)), BorderBrush = new SolidColorBrush(Color.FromArgb(64, 216, 189, 128)), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(3), Padding = new Thickness(8, 6, 8, 6), Margin = new Thickness(0, 0, 0, 6) };
                var inner = new StackPanel();
                // The status colour maps "active" to the ok brush and "suspended" to gold. Any
                // other value, revoked for example, uses the error brush.
                var statusColor = grant.Status == "active" ? good : grant.Status == "suspended" ? gold : bad;
                // GameAccess decides whether the entry is labelled as launcher plus game or
                // launcher only.
                string kind = grant.GameAccess ? UiText.T("launcher+gra") : UiText.T("tylko launcher");
                inner.Children.Add(new TextBlock { Text = "#" + grant.AccountId + " — " + grant.Status.ToUpperInvariant() + " (" + kind + ")", FontSize = 12, Foreground = statusColor, FontWeight = FontWeights.SemiBold });
                if (!string.IsNullOrWhiteSpace(grant.Reason))
                {
                    inner.Children.Add(new TextBlock { Text = grant.Reason, FontSize = 11, Foreground = muted, Margin = new Thickness(0, 2, 0, 0) });
                }
                var actionRow = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 6, 0, 0) };
                var statusText = new TextBlock { FontSize = 10, Foreground = muted, Margin = new Thickness(8, 4, 0, 0), VerticalAlignment = VerticalAlignment.Center };
                // The grant's status line and a row object holding the grant and the shared scope
                // are bundled so the button handlers can report results and reach the section.
                var grantStatus = new WhitelistGrantStatus { statusText = statusText, row = new WhitelistGrantRow { grant = grant, section = section } };
                // Active grants get suspend and revoke buttons, and every other status gets a
                // single restore button.
                if (grant.Status == "active")
                {
                    var suspend = new Button { Content = UiText.T("Zawiesz"), Style = S("SecondaryButton"), FontSize = 10, Padding = new Thickness(10, 4, 10, 4) };
                    var revoke = new Button { Content = UiText.T("Cofnij"), Style = S("SecondaryButton"), FontSize = 10, Padding = new Thickness(10, 4, 10, 4), Margin = new Thickness(6, 0, 0, 0) };
                    var grantButtons = new ActiveGrantButtons { suspendBtn = suspend, revokeBtn = revoke, status = grantStatus };
                    suspend.Click += grantButtons.OnSuspendClick;
                    revoke.Click += grantButtons.OnRevokeClick;
                    actionRow.Children.Add(suspend);
                    actionRow.Children.Add(revoke);
                }
                else
                {
                    var restore = new Button { Content = UiText.T("Przywroc"), Style = S("PrimaryButton"), FontSize = 10, Padding = new Thickness(10, 4, 10, 4) };
                    // The handler object is not kept in a variable. The delegate subscribed to
                    // Click is what holds it for as long as the button exists.
                    restore.Click += new InactiveGrantButtons { restoreBtn = restore, status = grantStatus }.OnRestoreClick;
                    actionRow.Children.Add(restore);
                }
                actionRow.Children.Add(statusText);
                inner.Children.Add(actionRow);
                card.Child = inner;
                body.Children.Add(card);
            }

            // The search captures the search box, button, status line and results panel from the
            // enclosing build. Each run clears the previous results first.
            async Task RunUserSearchAsync()
            {
                // A null box text becomes an empty string and the query is trimmed, so an empty
                // query is still sent.
                string query = (searchBox.Text ?? "").Trim();
                searchBtn.IsEnabled = false;
                searchStatus.Text = UiText.T("Szukam...");
                searchStatus.Foreground = muted;
                searchResults.Children.Clear();
                UserSearchResult result;
                // Arguments are evaluated left to right, so the account lookup finishes before the
                // first 50 grants are fetched. UserSearchResult.From then merges the two
                // responses.
                try { result = UserSearchResult.From(await auth.LookupWhitelistAccountsAsync(query, closing.Token), await auth.ListWhitelistAsync(null, 50, 0, closing.Token)); }
                catch (OperationCanceledException) { return; }
                searchBtn.IsEnabled = true;
                // A null item list is treated as an error along with a failed result. The count
                // line is reached only when both checks pass.
                if (!result.Ok || result.Items == null)
                {
                    searchStatus.Text = UiText.T("Blad") + ": " + result.Message;
                    searchStatus.Foreground = bad;
                    return;
                }
                searchStatus.Text = UiText.T("Znaleziono") + ": " + result.Items.Count;
                if (result.Items.Count == 0) return;

                foreach (var user in result.Items)
                {
                    var card = new Border { Background = new SolidColorBrush(Color.FromArgb(40, 11, 28, 41)), BorderBrush = new SolidColorBrush(Color.FromArgb(60, 216, 189, 128)), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(3), Padding = new Thickness(8, 6, 8, 6), Margin = new Thickness(0, 0, 0, 6) };
                    var inner = new StackPanel();
                    var header = new DockPanel { Margin = new Thickness(0, 0, 0, 4) };
                    var text = new StackPanel();
                    text.Children.Add(new TextBlock { Text = "#" + user.AccountId + " " + user.Login, FontSize = 12, Foreground = light, FontWeight = FontWeights.SemiBold });
                    string status;
                    var statusColor = muted;
                    // Access is shown in three tiers. Not allowed is an error, allowed without
                    // game access is also an error, and anything else counts as full access.
                    if (!user.Allowed) { status = UiText.T("Brak dostepu"); statusColor = bad; }
                    else if (!user.GameAccess) { status = UiText.T("Brak dostepu do gry"); statusColor = bad; }
                    else { status = UiText.T("Ma dostep"); statusColor = good; }
                    text.Children.Add(new TextBlock { Text = status, FontSize = 11, Foreground = statusColor });
                    if (user.Characters != null)
                    {
                        foreach (var c in user.Characters)
                        {
                            // Only the two exact status strings "Deleted" and "Blocked for
                            // testing" get a label. A null status is compared as an empty string,
                            // and any other value gets no suffix.
                            string statusLabel = new[] { "Deleted", "Blocked for testing" }.Contains(c.Status ?? "") ? (c.Status == "Deleted" ? UiText.T("usunieta") : UiText.T("zablokowana")) : "";
                            string statusSuffix = string.IsNullOrEmpty(statusLabel) ? "" : " (" + statusLabel + ")";
                            text.Children.Add(new TextBlock { Text = "  #" + c.CharacterId + " " + c.CharacterName + " lvl " + c.Level + statusSuffix, FontSize = 10, Foreground = muted });
                        }
                    }
                    header.Children.Add(text);
                    inner.Children.Add(header);

                    // The add form is built only for accounts that are both Allowed and
                    // IdentityEligible. Any other account gets the hint text instead.
                    if (user.Allowed && user.IdentityEligible)
                    {
                        var form = new StackPanel();
                        var charCombo = new ComboBox { Style = S("InputCombo"), Margin = new Thickness(0, 4, 0, 4) };
                        // The first entry has a null Tag to stand for the whole account identity,
                        // while character entries carry their CharacterId as an int? Tag.
                        charCombo.Items.Add(new ComboBoxItem { Content = "<- " + UiText.T("cala identyfikacja konta") + " ->", Tag = (int?)null });
                        // A null Characters list is replaced with an empty one, which leaves only
                        // the identity entry.
                        foreach (var c in user.Characters ?? new System.Collections.Generic.List<UserSearchCharacterInfo>())
                        {
                            string statusLabel = new[] { "Deleted", "Blocked for testing" }.Contains(c.Status ?? "") ? (c.Status == "Deleted" ? UiText.T("usunieta") : UiText.T("zablokowana")) : "";
                            string statusSuffix = string.IsNullOrEmpty(statusLabel) ? "" : " (" + statusLabel + ")";
                            // Characters with one of the two flagged statuses are shown with a "!"
                            // prefix and a status suffix instead of their level.
                            charCombo.Items.Add(new ComboBoxItem { Content = string.IsNullOrEmpty(statusLabel) ? (c.CharacterName + " (lvl " + c.Level + ")") : ("! " + c.CharacterName + statusSuffix), Tag = (int?)c.CharacterId });
                        }
                        charCombo.SelectedIndex = 0;
                        form.Children.Add(charCombo);

                        var kindCombo = new ComboBox { Style = S("InputCombo"), Margin = new Thickness(0, 0, 0, 4) };
                        kindCombo.Items.Add(new ComboBoxItem { Content = "<- " + UiText.T("cala identyfikacja konta") + " ->", Tag = false });
                        kindCombo.SelectedIndex = 0;
                        form.Children.Add(kindCombo);
                        form.Children.Add(new TextBlock { Text = UiText.T("Tryb"), FontSize = 9, Foreground = gold, Margin = new Thickness(0, 0, 0, 2) });
                        var modeRow = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 4) };
                        // gameAccess defaults to false. The two mode buttons set it, and the add
                        // handler reads it when it runs.
                        bool gameAccess = false;
                        var b1 = new Button { Content = "<- " + UiText.T("Tryb") + " ->", Style = S("SecondaryButton"), FontSize = 10, Padding = new Thickness(6, 3, 6, 3) };
                        var b2 = new Button { Content = UiText.T("Caly dostep do gry") + " ->", Style = S("SecondaryButton"), FontSize = 10, Padding = new Thickness(6, 3, 6, 3), Margin = new Thickness(6, 0, 0, 0) };
                        // Each mode button sets gameAccess, gives itself the gold tint and resets
                        // the other button to the faint white background.
                        b1.Click += (_, __) => { gameAccess = false; b1.Background = new SolidColorBrush(Color.FromArgb(24, 216, 189, 128)); b2.Background = new SolidColorBrush(Color.FromArgb(11, 255, 255, 255)); };
                        b2.Click += (_, __) => { gameAccess = true; b2.Background = new SolidColorBrush(Color.FromArgb(24, 216, 189, 128)); b1.Background = new SolidColorBrush(Color.FromArgb(11, 255, 255, 255)); };
                        b1.Background = new SolidColorBrush(Color.FromArgb(11, 255, 255, 255));
                        modeRow.Children.Add(b1); modeRow.Children.Add(b2);
                        form.Children.Add(modeRow);
                        form.Children.Add(new TextBlock { Text = UiText.T("Zakres"), FontSize = 9, Foreground = gold, Margin = new Thickness(0, 0, 0, 2) });
                        var reasonCombo = new ComboBox { Style = S("InputCombo"), Margin = new Thickness(0, 0, 0, 4) };
                        // Each item's Tag holds the reason code that is sent with the grant. The
                        // first item has an empty code and is labelled as no scope restriction.
                        foreach (var item in new[] { new { Reason = "", Label = UiText.T("Brak ograniczenia zakresu") }, new { Reason = "PvP_Farm_Punish", Label = "PvP farm punish" }, new { Reason = "PvM_Farm_Punish", Label = "PvM farm punish" }, new { Reason = "Forbidden_Network", Label = UiText.T("Zakazana siec") }, new { Reason = "Network_Injection", Label = UiText.T("Iniekcja sieciowa") }, new { Reason = "Suspicious_Activity", Label = UiText.T("Podejrzana aktywnosc") } })
                            reasonCombo.Items.Add(new ComboBoxItem { Content = item.Label, Tag = item.Reason });
                        reasonCombo.SelectedIndex = 0;
                        form.Children.Add(reasonCombo);

                        var formStatus = new TextBlock { FontSize = 10, Foreground = muted, Margin = new Thickness(0, 0, 0, 4) };
                        form.Children.Add(formStatus);
                        var addBtn = new Button { Content = "<- " + UiText.T("Dodaj konto") + " /" + UiText.T("Przywroc konto"), Style = S("PrimaryButton"), FontSize = 10, Padding = new Thickness(10, 5, 10, 5), HorizontalAlignment = HorizontalAlignment.Left };
                        addBtn.Click += async (_, __) =>
                        {
                            // Nothing happens if no combo item is selected.
                            if (charCombo.SelectedItem is not ComboBoxItem charItem) return;
                            int? charId = charItem.Tag as int?;
                            // The action counts as a restore when the lifecycle is anything other
                            // than "active", null included. It also counts when the account is
                            // active without game access and game access is requested. For
                            // example, lifecycle "active" with GameAccess false and the
                            // game-access mode selected is a restore, while "active" with
                            // GameAccess true is granted without confirmation.
                            bool isRestore = user.AccountLifecycleStatus != "active" || (user.AccountLifecycleStatus == "active" && !user.GameAccess && gameAccess);
                            if (isRestore)
                            {
                                // For a revoked account with no access status, a gold notice is
                                // shown first, and then the same confirmation dialog as the other
                                // restore branch opens.
                                if (user.AccountLifecycleStatus == "revoked" && (user.AccessStatus == null || user.AccessStatus == ""))
                                {
                                    formStatus.Text = UiText.T("Nie znaleziono konta w aktualnej whitelist.") + " " + UiText.T("Konto nie ma ani rekordu dostepu, ani zapisu lifecycle.") + " " + UiText.T("Potwierdz recznie, ze to konto nalezy przywrocic.");
                                    formStatus.Foreground = gold;
                                    {
                                        var ok = await new ConfirmDialog(UiText.T("Przywrocic konto?"), "Przywrocic " + user.Login + " do lifecycle active?", UiText.T("Przywróc")).ShowDialog();
                                        // A result other than true aborts the action, covering
                                        // both cancel and a null result.
                                        if (ok != true) return;
                                    }
                                }
                                else
                                {
                                    var ok = await new ConfirmDialog(UiText.T("Przywrocic konto?"), "Przywrocic " + user.Login + " do lifecycle active?", UiText.T("Przywróc")).ShowDialog();
                                    if (ok != true) return;
                                }
                            }
                            addBtn.IsEnabled = false;
                            // The reason comes from the selected item's Tag, with an empty string
                            // used when nothing usable is selected.
                            string reason = (reasonCombo.SelectedItem is ComboBoxItem rc) ? (rc.Tag as string ?? "") : "";
                            // A fresh GUID is sent with every grant attempt. The request passes
                            // the account id, true, the chosen game-access mode and the reason
                            // code, with null for the other optional arguments.
                            var r = await auth.GrantWhitelistAsync(user.AccountId, true, gameAccess, null, null, reason, Guid.NewGuid().ToString("N"), null, closing.Token);
                            addBtn.IsEnabled = true;
                            // On failure, the form stays as it is and shows the server message, so
                            // the admin can adjust it and retry.
                            if (!r.Ok)
                            {
                                formStatus.Text = UiText.T("Blad") + ": " + r.Message;
                                formStatus.Foreground = bad;
                                return;
                            }
                            // Success rebuilds the whole section, which also discards the current
                            // search results.
                            await LoadWhitelistSectionAsync(body);
                        };
                        form.Children.Add(addBtn);
                        inner.Children.Add(form);
                    }
                    else
                    {
                        // Non-eligible accounts get this hint and no add form.
                        inner.Children.Add(new TextBlock { Text = UiText.T("To konto nie ma postaci PLHR900.") + " " + UiText.T("Zaloguj sie na nim raz w grze, zeby utworzyc."), FontSize = 10, Foreground = muted, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 2, 0, 0) });
                    }
                    card.Child = inner;
                    searchResults.Children.Add(card);
                }
            }
        }

        private void OpenProfileClick(object sender, RoutedEventArgs e)
        {
            // Delegates straight to OpenAccountManagement.
            OpenAccountManagement();
        }

        private void CloseProfileOverlay(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // Handles a mouse-button event on the overlay, closing it the same way as the close
            // button below.
            CloseOverlay(ProfileOverlay);
        }

        private void CloseProfileOverlayClick(object sender, RoutedEventArgs e)
        {
            // Closes the profile overlay through the shared CloseOverlay helper.
            CloseOverlay(ProfileOverlay);
        }
    }
}
