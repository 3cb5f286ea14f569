/*
 * Decides which launcher shell (beta or global) is shown and whether Play may be pressed, and runs
 * the atlas map panel. The edition methods combine the sign-in state, the server's
 * required-edition answer held in `auth` and the stored `preferences`. ApplyEditionGate re-checks
 * the edition and whitelist gates after the shell changes, after a server refresh or after an
 * admin save. The atlas half builds its chips once, keeps the floor dial and layer toggles in
 * local fields, and sends each user action to the map through PostMap. ApplyAtlasPosition feeds
 * positions reported by the map back into the floor dial and the coordinate readout.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using TelleMex.App.Navigation;
using TelleMex.Core;

namespace TelleMex.App;

/// <summary>
/// Edition gate: Play stays disabled while the chosen launcher edition differs from the
/// account's required edition or the account is not on the beta whitelist.
/// </summary>
public partial class MainWindow
{
    /// <summary>
    /// Zero-based page of the encyclopedia list. It is reset to 0 when the tab or the search text
    /// changes, the previous button stops at 0, and the next button increments it with no bound in
    /// this file.
    /// </summary>
    int wikiPage;

    /// <summary>
    /// Switches the launcher shell only when the required edition actually changes.
    /// This is the visible half of the edition gate.
    /// </summary>
    void ApplyEditionAccess()
    {
        // Local preview override: skip account edition and auth state.
        string? preview = Environment.GetEnvironmentVariable("DALSAVIK_PREVIEW_EDITION");
        // The check is case-sensitive, so only these exact lowercase values take effect. The
        // preview path only refreshes the switch visibility and leaves the shell flag and
        // preferences alone.
        if (preview == "beta" || preview == "global")
        {
            ApplyEditionSwitchVisibility();
            return;
        }

        if (!LoggedIn)
        {
            // Marking access unknown makes a later sign-in wait for a fresh server answer instead
            // of reusing the old one.
            editionAccessKnown = false;
            // The full UpdateAuthUi rebuild runs only when the shell flag actually flips;
            // otherwise only the switch visibility is refreshed.
            if (!showingBetaShell)
            {
                showingBetaShell = true;
                UpdateAuthUi();
            }
            else
                ApplyEditionSwitchVisibility();
            return;
        }

        // Wait for the server's answer before choosing an edition.
        if (!editionAccessKnown)
        {
            ApplyEditionSwitchVisibility();
            return;
        }

        // Only accounts that can manage the required edition may keep global; everyone else
        // goes back to beta.
        if (!auth.CanManageRequiredEdition &&
            string.Equals(preferences.ResolvedLauncherEdition, "global", StringComparison.OrdinalIgnoreCase))
        {
            // The downgrade is kept in memory even if saving fails, because the failure is only
            // logged, so the shell below still switches to beta.
            preferences = preferences with { LauncherEdition = "beta" };
            try { preferences.Save(); }
            catch (Exception ex) { Log(ex); }
        }

        // Example: an account that can manage, with a resolved edition of "GLOBAL" (compared
        // case-insensitively), gets the global shell. An account that cannot manage gets beta
        // whatever the preference says.
        bool wantBeta = !auth.CanManageRequiredEdition ||
            !string.Equals(preferences.ResolvedLauncherEdition, "global", StringComparison.OrdinalIgnoreCase);
        if (wantBeta != showingBetaShell)
        {
            showingBetaShell = wantBeta;
            UpdateAuthUi();
        }
        else
            ApplyEditionSwitchVisibility();
    }

    /// <summary>
    /// Shows the selected character in the beta shell. A missing element is a harmless no-op.
    /// </summary>
    void UpdateBetaLaunchCharacter()
    {
        // When the element is not in the current shell, FindName returns null and nothing is done.
        if (FindName("BetaLaunchCharacter") is not TextBlock target)
            return;
        if (!LoggedIn || CharacterList.SelectedItem is not CharacterRow row)
        {
            // The prompt depends on whether the user is signed in or is signed in with no
            // character selected.
            target.Text = UiText.T(LoggedIn ? "Wybierz postać" : "Zaloguj się, aby wybrać postać");
            return;
        }
        // The name and detail of the selected character go on two lines.
        target.Text = row.Name + "\n" + row.Detail;
    }

    /// <summary>
    /// Below 850px height the beta shell replaces the boosted/world cells with one compact line.
    /// </summary>
    void ApplyBetaWorldDensity()
    {
        if (FindName("BetaWorldCells") is not UIElement cells ||
            FindName("BetaWorldCompact") is not TextBlock compact)
            return;
        // Before layout, ActualHeight is 0, which counts as wide, so the full cells show at first.
        // For example, 849 gives the compact line and 850 gives the cells.
        bool narrow = ActualHeight > 0 && ActualHeight < 850;
        cells.Visibility = narrow ? Visibility.Collapsed : Visibility.Visible;
        compact.Visibility = narrow ? Visibility.Visible : Visibility.Collapsed;
        // Reads whatever text the other blocks hold at this moment, so the compact line is only as
        // fresh as the last call. A missing block becomes an empty segment, for example " ·  · ".
        string creature = FindName("BoostedCreatureName") is TextBlock creatureName ? creatureName.Text : "";
        string boss = FindName("BoostedBossName") is TextBlock bossName ? bossName.Text : "";
        string world = FindName("WorldStatus") is TextBlock worldStatus ? worldStatus.Text : "";
        compact.Text = creature + " · " + boss + " · " + world;
    }

    void SwitchLocalEdition(string edition)
    {
        // Any value other than "beta", in any letter case, is treated as a request for the
        // non-beta edition.
        bool wantBeta = string.Equals(edition, "beta", StringComparison.OrdinalIgnoreCase);
        // Switching to beta is always allowed. Switching away from it needs a signed-in account, a
        // known server answer and manage rights; otherwise only the switch visibility is
        // refreshed.
        if (!wantBeta && (!LoggedIn || !editionAccessKnown || !auth.CanManageRequiredEdition))
        {
            ApplyEditionSwitchVisibility();
            return;
        }

        // Nothing is done when both the shell shown and the stored preference already match the
        // request.
        if (wantBeta == showingBetaShell &&
            string.Equals(preferences.ResolvedLauncherEdition, edition, StringComparison.OrdinalIgnoreCase))
            return;

        // Never switch while an operation is running.
        // Pull the UI back in sync with the current edition.
        if (busy || running)
        {
            // SyncEditionSwitchUi moves the radio buttons back to the shell that is actually
            // shown, undoing the user's click.
            Status.Text = UiText.T("Nie mozna zmienic wersji podczas operacji.");
            SyncEditionSwitchUi();
            return;
        }

        // Persist the player's choice; the account requirement stays unchanged.
        preferences = preferences with { LauncherEdition = edition };
        // If saving fails, the error is logged and the shell is not switched, though `preferences`
        // in memory already holds the new edition.
        try { preferences.Save(); }
        catch (Exception ex) { Log(ex); return; }

        // The order matters: the shell is rebuilt first, then Play is re-gated against the new
        // edition.
        showingBetaShell = wantBeta;
        UpdateAuthUi();
        ApplyEditionGate();
    }

    void SyncEditionSwitchUi()
    {
        // Each radio button mirrors IsBetaShell; a button missing from the current shell is
        // skipped.
        if (FindName("EditionGlobalOption") is RadioButton globalOption)
            globalOption.IsChecked = !IsBetaShell;
        if (FindName("EditionBetaOption") is RadioButton betaOption)
            betaOption.IsChecked = IsBetaShell;
    }

    /// <summary>
    /// True when the beta edition is blocked because this account is not whitelisted.
    /// Never blocks while signed out or while whitelist access is unknown.
    /// </summary>
    bool WhitelistBlocksPlay()
    {
        // While signed out, whitelistGateDetail is left unchanged.
        if (!LoggedIn)
            return false;
        // Only the beta edition is whitelist-gated; accounts that manage the required
        // edition are never blocked.
        if (!string.Equals(preferences.ResolvedLauncherEdition, "beta", StringComparison.OrdinalIgnoreCase))
        { whitelistGateDetail = ""; return false; }
        // An unknown whitelist answer lets play through. The detail is cleared whenever play is
        // not blocked, so ApplyEditionGate's hasGate sees an empty string on its next run.
        if (auth.CanManageRequiredEdition || !auth.WhitelistAccessKnown || auth.BetaLaunchAllowed)
        { whitelistGateDetail = ""; return false; }
        // Stores the message that ApplyEditionGate shows in Status.
        whitelistGateDetail = UiText.T("To konto nie jest na whiteliście. Poproś o dostęp do beta testów.");
        return true;
    }

    /// <summary>
    /// True when the chosen edition differs from the account's required edition.
    /// A signed-out launcher is never blocked.
    /// </summary>
    bool EditionBlocksPlay()
    {
        // While signed out, editionGateDetail is left unchanged.
        if (!LoggedIn)
            return false;
        string local = preferences.ResolvedLauncherEdition;
        string required = auth.RequiredLauncherEdition;
        // The comparison ignores case, so "Beta" matches "beta" and clears the detail.
        if (string.Equals(local, required, StringComparison.OrdinalIgnoreCase))
        { editionGateDetail = ""; return false; }
        // Managers are told to switch their launcher edition; other accounts are told which
        // edition is required.
        editionGateDetail = auth.CanManageRequiredEdition
            ? UiText.T("Nie możesz wejść do gry. Zmień wersję na " + required + ".")
            : UiText.T("Nie możesz wejść do gry. Wymagana wersja to " + required + ".");
        return true;
    }

    /// <summary>
    /// Applies the edition and whitelist gates to Play once the install is up to date;
    /// when a previous gate clears, the regular gate runs again.
    /// </summary>
    void ApplyEditionGate()
    {
        // Computed before the checks because they clear the detail strings when they pass.
        // Example: an earlier mismatch left editionGateDetail set; after switching,
        // EditionBlocksPlay clears it and returns false, hasGate is true, and ApplyGate re-enables
        // Play.
        bool hasGate = editionGateDetail.Length > 0 || whitelistGateDetail.Length > 0;
        // The edition check comes first; the whitelist is not evaluated while the edition blocks.
        if (EditionBlocksPlay())
        {
            // When the plan is null or an update is pending, the status is left to the update flow
            // and only the detail string is recorded.
            if (plan is { NeedsUpdate: false })
            {
                Status.Text = editionGateDetail;
                Detail.Text = "";
                PlayButton.IsEnabled = false;
            }
        }
        else if (WhitelistBlocksPlay())
        {
            if (plan is { NeedsUpdate: false })
            {
                Status.Text = whitelistGateDetail;
                Detail.Text = "";
                PlayButton.IsEnabled = false;
            }
        }
        else if (hasGate && plan is { NeedsUpdate: false } && LoggedIn && CharacterChosen && !busy && !running)
        {
            ApplyGate();
        }
    }

    /// <summary>
    /// Prefers SelectedCharacter and falls back to the selected list row. An Id of zero or less
    /// counts as no character and yields null.
    /// </summary>
    int? EditionCharacterId()
    {
        if (SelectedCharacter is { Id: > 0 } character)
            return character.Id;
        return (CharacterList.SelectedItem as CharacterRow)?.Info is { Id: > 0 } info
            ? info.Id
            : null;
    }

    async Task RefreshRequiredEditionAsync()
    {
        if (!LoggedIn)
            return;

        try
        {
            // closing.Token cancels the request when the launcher shuts down.
            RequiredEditionResult result = await auth.FetchRequiredEditionAsync(EditionCharacterId(), closing.Token);
            // The user may have signed out during the await, so access is reset and the shell is
            // re-applied.
            if (!LoggedIn)
            {
                editionAccessKnown = false;
                ApplyEditionAccess();
                return;
            }
            // After a failed answer, editionAccessKnown keeps its previous value and nothing is
            // re-applied.
            if (result.Ok)
            {
                editionAccessKnown = true;
                ApplyEditionAccess();
                ApplyEditionGate();
            }
        }
        catch (OperationCanceledException) { /* launcher closing */ }
        catch (Exception ex) { Log(ex); }
    }

    void BuildRequiredEditionSection()
    {
        // The body panel is added before its content arrives, so the async loader fills it in
        // place below the separator and heading.
        AdminContent.Children.Add(new Border
        {
            Height = 1,
            Background = new SolidColorBrush(Color.FromArgb(85, 216, 189, 128)),
            Margin = new Thickness(0, 14, 0, 14)
        });

        AdminContent.Children.Add(new TextBlock
        {
            Text = "WYMAGANA WERSJA LAUNCHERA",
            Style = S("Eyebrow"),
            Margin = new Thickness(0, 0, 0, 8)
        });

        var body = new StackPanel();
        AdminContent.Children.Add(body);
        // The task is discarded; the section fills in whenever the fetch completes.
        _ = LoadRequiredEditionSectionAsync(body);
    }

    async Task LoadRequiredEditionSectionAsync(StackPanel body)
    {
        var muted = MutedBrush();
        // Cleared first so that a repeated load does not stack its content onto an earlier one.
        body.Children.Clear();

        // Captured once, so the save handler below always uses this character's Id even if the
        // selection changes later.
        CharacterInfo? character = SelectedCharacter;
        if (character is null)
        {
            body.Children.Add(new TextBlock
            {
                Text = UiText.T("Wybierz postać, aby zarządzać wymaganą wersją."),
                FontSize = 12,
                Foreground = muted,
                TextWrapping = TextWrapping.Wrap
            });
            return;
        }

        RequiredEditionResult result;
        try
        {
            result = await auth.FetchRequiredEditionAsync(character.Id, closing.Token);
        }
        catch (OperationCanceledException)
        {
            return;
        }

        // A failed fetch and an account without manage rights show the same message.
        if (!result.Ok || !result.CanManage)
        {
            body.Children.Add(new TextBlock
            {
                Text = UiText.T("To okno jest dostępne tylko dla postaci z grupy god."),
                FontSize = 12,
                Foreground = muted,
                TextWrapping = TextWrapping.Wrap
            });
            return;
        }

        body.Children.Add(new TextBlock
        {
            Text = UiText.T("Aktualnie wymagana") + ": " + result.RequiredEdition,
            FontSize = 13,
            Foreground = new SolidColorBrush(Colors.White),
            Margin = new Thickness(0, 0, 0, 8)
        });

        // Each radio button is checked only on an exact lowercase match, so any other value leaves
        // both unchecked.
        string currentRequired = result.RequiredEdition;
        var globalBtn = new RadioButton
        {
            Content = "global",
            IsChecked = currentRequired == "global",
            Margin = new Thickness(0, 0, 12, 0)
        };
        var betaBtn = new RadioButton
        {
            Content = "beta",
            IsChecked = currentRequired == "beta"
        };
        body.Children.Add(new StackPanel
        {
            Orientation = System.Windows.Controls.Orientation.Horizontal,
            Margin = new Thickness(0, 0, 0, 8),
            Children = { globalBtn, betaBtn }
        });

        var status = new TextBlock { FontSize = 11, Foreground = muted, TextWrapping = TextWrapping.Wrap, MinHeight = 14 };
        var save = new Button
        {
            Content = UiText.T("Zatwierdź"),
            Style = S("SecondaryButton"),
            FontSize = 11,
            Padding = new Thickness(12, 6, 12, 6)
        };
        save.Click += async (_, _) =>
        {
            // The button stays disabled until the request returns, so saves cannot overlap.
            save.IsEnabled = false;
            // Anything other than a checked global button sends "beta", including the case where
            // neither button is checked.
            string chosen = globalBtn.IsChecked == true ? "global" : "beta";
            RequiredEditionResult saved = await auth.SetRequiredEditionAsync(character.Id, chosen, closing.Token);
            // On success the saved edition is shown; otherwise the message returned with the
            // result is shown.
            status.Text = saved.Ok
                ? UiText.T("Zapisano wymaganą wersję.") + " " + saved.RequiredEdition
                : saved.Message;
            status.Foreground = saved.Ok
                ? OkBrush()
                : ErrBrush();
            save.IsEnabled = true;
            // Play is re-gated after every save attempt, whether or not it succeeded.
            ApplyEditionGate();
        };
        body.Children.Add(save);
        body.Children.Add(status);
    }

    /// <summary>
    /// Opens the atlas from the map navigation button.
    /// </summary>
    void OpenMapClick(object sender, RoutedEventArgs e) => OpenAtlas(NavMap);
    void OpenAtlas(System.Windows.Controls.Button nav)
    {
        // Stops the TV content before the map page is shown.
        TvContent.Stop();
        NavigateMain(LauncherRoute.Map, MapHost, nav, () =>
        {
            // The callback hides the account, wheel and casino hosts when the map route is shown.
            AccountHost.Visibility = WheelHost.Visibility = CasinoHost.Visibility = Visibility.Collapsed;
        });
        EnsureAtlasChrome();
        // The loading popup is shown only until the map web view is ready.
        if (!mapWebViewReady)
            ShowMapLoading();
        // Both the web view setup and the encyclopedia load start in the background on every open.
        _ = InitMapWebViewAsync();
        _ = LoadEncyclopediaAsync();
    }

    /// <summary>
    /// Opens the map page of the portal.
    /// </summary>
    void MapPortalClick(object sender, RoutedEventArgs e) => OpenPortal("/mapa");

    /// <summary>
    /// Builds the atlas controls once.
    /// </summary>
    void EnsureAtlasChrome()
    {
        if (atlasReady)
            return;
        // The flag is set before building, so the chips are created only once even if several
        // openings happen.
        atlasReady = true;

        // Floor dial 0..15.
        for (int floor = 0; floor < floorButtons.Length; floor++)
        {
            // A per-iteration copy, so each chip selects its own floor and not the loop's final
            // value.
            int captured = floor;
            Button chipButton = Chip(FloorShort(floor), () => SelectFloor(captured));
            chipButton.ToolTip = FloorLong(floor);
            chipButton.Margin = new Thickness(1, 0, 1, 0);
            chipButton.HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch;
            floorButtons[floor] = chipButton;
            MapFloorBar.Children.Add(chipButton);
        }
        // mapLayers must already hold each of these keys, because the toggle reads mapLayers[key]
        // directly.
        AddMarker("monsters", "Potwory");
        AddMarker("houses", "Domy");
        AddMarker("poi", "Miasta");
        AddMarker("teleports", "Teleporty");
        AddMarker("names", "Nazwy");

        foreach (var (label, tab) in new[] { ("Potwory", "monsters"), ("Miejsca", "places"), ("Taski", "tasks") })
        {
            // Changing tabs starts the list again at page 0.
            Button chipButton = Chip(label, () => { wikiTab = tab; wikiPage = 0; PaintWiki(); });
            chipButton.Margin = new Thickness(2, 0, 2, 0);
            chipButton.HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch;
            // The tab key is kept on the chip's Tag.
            chipButton.Tag = tab;
            MapWikiTabs.Children.Add(chipButton);
        }

        // One grid row per slot.
        for (int index = 0; index < WikiSlots; index++)
        {
            var card = new Border
            {
                Margin = new Thickness(0, 2, 0, 2),
                CornerRadius = new CornerRadius(3),
                Padding = new Thickness(8, 4, 8, 4),
                Cursor = System.Windows.Input.Cursors.Hand,
                VerticalAlignment = System.Windows.VerticalAlignment.Stretch
            };
            // A per-iteration copy, so each card activates its own slot.
            int slot = index;
            card.MouseLeftButtonUp += (_, _) => ActivateSlot(slot);
            var stack = new StackPanel { VerticalAlignment = System.Windows.VerticalAlignment.Center };
            // The first line is 12pt and the second is 10pt; both are cut with an ellipsis when
            // they are too long.
            stack.Children.Add(new TextBlock { FontSize = 12, Foreground = LightBrush(), TextTrimming = TextTrimming.CharacterEllipsis });
            stack.Children.Add(new TextBlock { FontSize = 10, Foreground = MutedBrush(), TextTrimming = TextTrimming.CharacterEllipsis });
            card.Child = stack;
            Grid.SetRow(card, index);
            wikiSlots[slot] = card;
            MapWikiCards.Children.Add(card);
        }

        // First paint of the dial, the layer chips and the list, once all the controls exist.
        PaintFloors();
        PaintMarkers();
        PaintWiki();
    }

    /// <summary>A dark chip button that runs the given action when clicked.</summary>
    Button Chip(string text, System.Action click)
    {
        // The starting colours are the same as PaintChip's inactive palette, so a new chip looks
        // inactive until it is painted.
        var button = new Button
        {
            Content = text,
            FontSize = 11,
            Padding = new Thickness(4, 3, 4, 3),
            MinWidth = 0,
            Cursor = Cursors.Hand,
            FontFamily = new FontFamily("Segoe UI"),
            BorderThickness = new Thickness(1),
            HorizontalContentAlignment = System.Windows.HorizontalAlignment.Center,
            Background = new SolidColorBrush(Color.FromRgb(11, 27, 41)),
            BorderBrush = new SolidColorBrush(Color.FromArgb(102, 163, 141, 91)),
            Foreground = new SolidColorBrush(Color.FromRgb(230, 208, 161))
        };
        button.Click += (_, _) => click();
        return button;
    }

    void PaintChip(Button button, bool active)
    {
        // Creates new brushes on every paint, swapping between the active and inactive palettes.
        button.Background = new SolidColorBrush(active ? Color.FromRgb(26, 74, 94) : Color.FromRgb(11, 27, 41));
        button.BorderBrush = new SolidColorBrush(active ? Color.FromRgb(230, 208, 161) : Color.FromArgb(102, 163, 141, 91));
        button.Foreground = new SolidColorBrush(active ? Color.FromRgb(255, 243, 207) : Color.FromRgb(230, 208, 161));
    }

    void AddMarker(string key, string label)
    {
        Button chipButton = Chip(label, () =>
        {
            // Flips the layer, repaints the chips and sends { layer: { key, on } } with the new
            // state to the map.
            mapLayers[key] = !mapLayers[key];
            PaintMarkers();
            PostMap(new { layer = new { key, on = mapLayers[key] } });
        });
        // Keyed by layer, so PaintMarkers can look up each chip's state in mapLayers.
        markerButtons[key] = chipButton;
        MapMarkerBar.Children.Add(chipButton);
    }

    void PaintFloors()
    {
        for (int floor = 0; floor < floorButtons.Length; floor++)
        {
            // A slot that has not been built yet (null) is skipped.
            if (floorButtons[floor] is Button button)
                PaintChip(button, floor == atlasFloor);
        }
    }

    void PaintMarkers()
    {
        foreach (var pair in markerButtons)
            PaintChip(pair.Value, mapLayers[pair.Key]);
    }

    void SelectFloor(int z)
    {
        // The local dial is updated before the floor is sent to the map.
        atlasFloor = z;
        PaintFloors();
        PostMap(new { floor = z });
    }

    // Otclient numbering: 7 is the surface, below counts up toward 15, above counts down.
    static string FloorShort(int z) => z == 7 ? "0" : z > 7 ? "-" + (z - 7) : "+" + (7 - z);
    static string FloorLong(int z) => z == 7 ? "Parter (7)" : z > 7
        ? "-" + (z - 7) + " (" + z + ")" : "+" + (7 - z) + " (" + z + ")";

    void MapSearchChanged(object sender, TextChangedEventArgs e)
    {
        // The hint shows only while the box is empty and does not have keyboard focus.
        MapSearchHint.Visibility = MapSearchBox.Text.Length == 0 && !MapSearchBox.IsKeyboardFocused
            ? Visibility.Visible : Visibility.Collapsed;
        // A new search changes the list, so paging restarts. Painting waits until the controls
        // have been built.
        wikiPage = 0;
        if (atlasReady)
            PaintWiki();
    }

    void MapSearchFocus(object sender, RoutedEventArgs e) =>
        MapSearchHint.Visibility = MapSearchBox.Text.Length == 0 && !MapSearchBox.IsKeyboardFocused
            ? Visibility.Visible : Visibility.Collapsed;

    void MapGotoClick(object sender, RoutedEventArgs e) => TryGoto();

    void MapGotoKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
            TryGoto();
    }

    void MapZoomClick(object sender, RoutedEventArgs e)
    {
        // The button's Tag is parsed as the zoom step; a tag that is not a number sends nothing.
        if (sender is Button button && int.TryParse(button.Tag as string, out int delta))
            PostMap(new { zoomBy = delta });
    }

    void MapPanClick(object sender, RoutedEventArgs e)
    {
        if (sender is not Button button || button.Tag is not string direction)
            return;
        // An unknown direction maps to (0, 0) and sends nothing.
        var (dx, dy) = direction switch
        {
            "n" => (0, -1),
            "s" => (0, 1),
            "w" => (-1, 0),
            "e" => (1, 0),
            _ => (0, 0)
        };
        if (dx != 0 || dy != 0)
            PostMap(new { nudge = new { x = dx, y = dy } });
    }

    /// <summary>
    /// Applies a position reported by the map: moves the floor dial to its floor and
    /// updates the coordinate readout.
    /// </summary>
    void ApplyAtlasPosition(string raw)
    {
        try
        {
            // Messages without an "atlas" property are ignored.
            using var doc = JsonDocument.Parse(raw);
            if (!doc.RootElement.TryGetProperty("atlas", out JsonElement atlasElement))
                return;

            int x = atlasElement.GetProperty("x").GetInt32();
            int y = atlasElement.GetProperty("y").GetInt32();
            // Only z is clamped to 0..15, to fit the floor dial; x and y are shown as they were
            // received.
            int z = Math.Clamp(atlasElement.GetProperty("z").GetInt32(), 0, 15);
            // The dial is repainted only when the floor changes.
            if (z != atlasFloor)
            {
                atlasFloor = z;
                PaintFloors();
            }
            MapCoords.Text = x + ", " + y + ", " + FloorShort(z);
        }
        catch (Exception ex) when (ex is JsonException or KeyNotFoundException or InvalidOperationException)
        {
            // A missing property or a wrong value type is logged and the readout keeps its
            // previous text.
            Log(ex);
        }
    }

    /// <summary>
    /// Stops at the first page.
    /// </summary>
    void MapWikiPrevClick(object sender, RoutedEventArgs e) { if (wikiPage > 0) { wikiPage--; PaintWiki(); } }
    void MapWikiNextClick(object sender, RoutedEventArgs e) { wikiPage++; PaintWiki(); }

    void TryGoto()
    {
        // Every run of digits becomes a number whatever the separators, so "1044, 1014, 7" and
        // "1044/1014/7" both give [1044, 1014, 7]. Minus signs are dropped. A run too long for int
        // becomes int.MaxValue, which then fails the bounds check instead of throwing.
        int[] numbers = Regex.Matches(MapGotoBox.Text, @"\d+").Select(match => int.TryParse(match.Value, out int number) ? number : int.MaxValue).ToArray();
        if (numbers.Length < 2)
        {
            MapWikiStatus.Text = "Wpisz pozycję, np. 1044, 1014, 7";
            return;
        }
        int x = numbers[0], y = numbers[1];
        // A missing third number keeps the current floor; numbers after the third are ignored.
        int z = numbers.Length >= 3 ? Math.Clamp(numbers[2], 0, 15) : atlasFloor;
        // Values above 65535 are rejected for x and y, while z is clamped instead. For example, z
        // = int.MaxValue becomes 15.
        if (x > 65535 || y > 65535)
        {
            MapWikiStatus.Text = "Poza mapą";
            return;
        }
        Jump(x, y, z);
    }

    void Jump(int x, int y, int z)
    {
        // Clamped again because Jump can be called with any z; the jump always uses zoom 5.
        atlasFloor = Math.Clamp(z, 0, 15);
        PaintFloors();
        PostMap(new { go = new { x, y, z = atlasFloor, zoom = 5 } });
    }

    void ShowMapLoading()
    {
        // Every show starts the bar again from 0 and hides the fallback.
        MapLoadPopup.IsOpen = true;
        MapLoadProgress.Value = 0;
        MapLoadPercent.Text = "0%";
        MapLoadStatus.Text = UiText.T("Ladowanie mapy...");
        MapFallback.Visibility = Visibility.Collapsed;
    }

    void SetMapProgress(double value, string? status = null)
    {
        double percent = Math.Clamp(value, 0, 100);
        // Progress only moves forward. Example: 40 followed by 30 keeps 40, and the status text of
        // the lower call is dropped too.
        if (percent < MapLoadProgress.Value)
            return;
        MapLoadProgress.Value = percent;
        // Rounded and formatted with the invariant culture, so 42.6 becomes "43%".
        MapLoadPercent.Text = ((int)Math.Round(percent)).ToString(CultureInfo.InvariantCulture) + "%";
        if (status is not null)
            MapLoadStatus.Text = UiText.T(status);
    }

    void HideMapLoading()
    {
        // The bar is set to full before the popup closes.
        MapLoadProgress.Value = 100;
        MapLoadPercent.Text = "100%";
        MapLoadPopup.IsOpen = false;
    }
}
