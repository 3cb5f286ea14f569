/*
 * Runs two panels of the main window: a map page hosted in a WebView2 control and an encyclopedia
 * browser. The map path runs from InitMapWebViewAsync through navigation and the
 * NavigationCompleted handler into WaitUntilMapReadyAsync, which polls the page until it looks
 * settled and then calls RevealMapView to replay floor and layer state. Messages to the page go
 * through PostMap, which queues JSON in mapOutbox whenever posting is not possible, and FlushMap
 * drains that queue in order. The map's side list is filtered by the search box and paged into
 * fixed slots whose Tag strings ActivateSlot parses back into selections. The encyclopedia loads
 * once through LoadWikiAsync, preferring a remote session and falling back to a local preview, and
 * repaints through PaintWikiBook.
 */
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using Microsoft.Web.WebView2.Core;
using TelleMex.App.Navigation;
using TelleMex.Core;

namespace TelleMex.App;

public partial class MainWindow : Window
{
    /// <summary>
    /// Can be called repeatedly. When the map is already ready it only reshows the view and replays
    /// state. While a load is in flight it returns at once. mapLoading is cleared only by
    /// RevealMapView or by one of the failure paths.
    /// </summary>
    async Task InitMapWebViewAsync()
    {
        if (mapWebViewReady)
        {
            HideMapLoading();
            MapWebView.Visibility = Visibility.Visible;
            MapFallback.Visibility = Visibility.Collapsed;
            PushMapState();
            return;
        }
        if (mapLoading) return;

        mapLoading = true;
        ShowMapLoading();
        // Progress moves through fixed steps: 8, 18 and 28 before navigation, then 40 to 85 from
        // the tile count, and 100 on reveal.
        SetMapProgress(8, null);
        MapWebView.Visibility = Visibility.Visible;
        MapWebView.DefaultBackgroundColor = System.Drawing.Color.FromArgb(255, 3, 8, 14);

        try
        {
            // WebView2 cannot initialise into a zero-sized host, so give the layout
            // a few passes until the control has a real width.
            for (var tick = 0; tick < 40 && MapWebView.ActualWidth < 2; tick++)
                await Dispatcher.InvokeAsync(() => { }, System.Windows.Threading.DispatcherPriority.Background);
            // Once initialised, the control keeps its environment: a retry must not hand it a new one.
            if (MapWebView.CoreWebView2 is null)
            {
                // Passing null as the browser folder uses the installed WebView2 runtime. User
                // data and cache go in a fixed folder under LocalApplicationData.
                var environment = await CoreWebView2Environment.CreateAsync(null, Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Dalsavik", "WebView2Cache"));
                await MapWebView.EnsureCoreWebView2Async(environment);
            }
            SetMapProgress(18, null);

            // These settings are reapplied on every call, which is harmless because the core is
            // reused.
            MapWebView.CoreWebView2.Settings.AreDefaultContextMenusEnabled = false;
            MapWebView.CoreWebView2.Settings.AreDevToolsEnabled = false;
            MapWebView.CoreWebView2.Settings.IsStatusBarEnabled = false;
            MapWebView.CoreWebView2.Settings.IsZoomControlEnabled = false;
            // The core survives a failed load, so these flags keep a retry from registering the
            // document-created script and the event handlers a second time.
            if (!mapScriptReady)
            {
                await MapWebView.CoreWebView2.AddScriptToExecuteOnDocumentCreatedAsync(AtlasScript);
                mapScriptReady = true;
            }
            if (!mapHooksReady)
            {
                // The flag is set before registration, so a throw part-way through still prevents
                // a second set of handlers.
                mapHooksReady = true;
                // Requests matching these three patterns get an empty 204 answer, so the page
                // never receives those two scripts or that stylesheet. The handler ignores the URL
                // and answers every filtered request the same way.
                MapWebView.CoreWebView2.AddWebResourceRequestedFilter("*encyclopedia/map-panel.js*", CoreWebView2WebResourceContext.All);
                MapWebView.CoreWebView2.AddWebResourceRequestedFilter("*encyclopedia/bestiary.js*", CoreWebView2WebResourceContext.All);
                MapWebView.CoreWebView2.AddWebResourceRequestedFilter("*encyclopedia/bestiary.css*", CoreWebView2WebResourceContext.All);
                MapWebView.CoreWebView2.WebResourceRequested += (_, args) =>
                    args.Response = MapWebView.CoreWebView2.Environment.CreateWebResourceResponse(
                        new MemoryStream(), 204, "No Content", "Content-Length: 0");
                // Reading WebMessageAsJson can throw; such a message is dropped. Valid ones go to
                // ApplyAtlasPosition on the UI thread.
                MapWebView.CoreWebView2.WebMessageReceived += (_, args) =>
                {
                    string raw;
                    try { raw = args.WebMessageAsJson; } catch { return; }
                    _ = Dispatcher.InvokeAsync(() => ApplyAtlasPosition(raw));
                };
                MapWebView.CoreWebView2.NavigationCompleted += (_, args) =>
                    _ = Dispatcher.InvokeAsync(async () =>
                    {
                        var url = MapWebView.CoreWebView2?.Source ?? "";
                        // about: pages such as a blank document are skipped, so they trigger
                        // neither a failure nor the readiness wait.
                        if (url.StartsWith("about:", StringComparison.OrdinalIgnoreCase)) return;
                        if (!args.IsSuccess)
                        {
                            mapLoading = false;
                            mapWebViewReady = false;
                            Log(new Exception($"MapWebView NavigationCompleted failed: {args.WebErrorStatus} http={args.HttpStatusCode} {url}"));
                            ShowMapFailure("Nie mozna zaladowac mapy — blad nawigacji");
                            return;
                        }
                        // The script also runs on the already-loaded document, on top of the
                        // document-created registration. A failure here is only logged, and the
                        // readiness wait still proceeds.
                        try { if (MapWebView.CoreWebView2 is { } webView) await webView.ExecuteScriptAsync(AtlasScript); }
                        catch (Exception error) { Log(error); }
                        SetMapProgress(40, "Wczytywanie kafelkow...");
                        await WaitUntilMapReadyAsync();
                    });
                // Clearing both flags lets the next InitMapWebViewAsync call navigate again. The
                // existing core and its environment are kept.
                MapWebView.CoreWebView2.ProcessFailed += (_, args) =>
                {
                    Log(new Exception($"MapWebView ProcessFailed: {args.ProcessFailedKind}"));
                    _ = Dispatcher.InvokeAsync(() =>
                    {
                        mapLoading = false;
                        mapWebViewReady = false;
                        ShowMapFailure("Nie mozna zaladowac mapy — restart WebView2");
                    });
                };
            }

            SetMapProgress(28, null);
            var mapUrl = new Uri(new Uri(config.PortalUrl.TrimEnd('/') + "/"), "mapa");
            MapWebView.CoreWebView2.Navigate(mapUrl.AbsoluteUri);
        }
        catch (Exception error)
        {
            // mapWebViewReady is left as it was here. Only mapLoading is reset, so a later call
            // can retry.
            mapLoading = false;
            Log(error);
            ShowMapFailure("Nie mozna zaladowac mapy — brak WebView2");
        }
    }

    // Tiles stream in after NavigationCompleted: wait until the picture stops changing.
    async Task WaitUntilMapReadyAsync()
    {
        // 100 polls with a 120 ms delay between them give roughly 12 s, plus the time each script
        // call takes.
        const int MaxTicks = 100; // ~12s
        const int StableNeeded = 3;
        var lastTiles = -1;
        var stable = 0;
        for (var tick = 0; tick < MaxTicks; tick++)
        {
            if (MapWebView.CoreWebView2 is null) return;
            var tiles = 0;
            var ready = false;
            try
            {
                // ExecuteScriptAsync returns JSON. If the page function returns a string, that
                // string arrives JSON-encoded, so it is unwrapped once before being parsed as an
                // object.
                var raw = await MapWebView.CoreWebView2.ExecuteScriptAsync("window.__dalsavikAtlasState&&window.__dalsavikAtlasState()");
                if (!string.IsNullOrEmpty(raw) && raw != "null")
                {
                    if (raw.Length >= 2 && raw[0] == '"')
                        raw = System.Text.Json.JsonSerializer.Deserialize<string>(raw) ?? raw;
                    using var state = System.Text.Json.JsonDocument.Parse(raw);
                    var stateRoot = state.RootElement;
                    tiles = stateRoot.TryGetProperty("tiles", out var tilesEl) && tilesEl.TryGetInt32(out var t) ? t : 0;
                    ready = stateRoot.TryGetProperty("ready", out var readyEl) && readyEl.ValueKind == System.Text.Json.JsonValueKind.True;
                }
            }
            catch (Exception error) { Log(error); }

            // stable counts consecutive polls that see the same positive tile count; any change,
            // or a count of zero, resets it. For example, tiles 10, 12, 12, 12, 12 give stable 0,
            // 0, 1, 2, 3.
            if (tiles == lastTiles && tiles > 0) stable++; else { lastTiles = tiles; stable = 0; }
            // For example, 10 tiles give 40 + 22 = 62%. Twenty-one tiles would give 46.2, which is
            // capped at 45, so 85%.
            var percent = 40 + Math.Min(45, tiles * 2.2d);
            // When encyclopediaSettled is set, the displayed progress never drops below 88%.
            if (encyclopediaSettled) percent = Math.Max(percent, 88);
            SetMapProgress(percent, ready ? "Przygotowywanie widoku..." : "Wczytywanie kafelkow...");
            // Either exit needs ready. The quick exit also needs three stable polls and a settled
            // encyclopedia. The slow exit needs six stable polls and at least 20 ticks, about 2.4
            // s.
            if ((ready && stable >= StableNeeded && encyclopediaSettled) ||
                (ready && stable >= 6 && tick >= 20))
                break;

            await Task.Delay(120);
        }

        // A timeout still reveals the map. Only a missing core returns early without revealing.
        SetMapProgress(100, "Przygotowywanie widoku...");
        await Task.Delay(80);
        RevealMapView();
    }

    /// <summary>
    /// This is the only place that sets mapWebViewReady to true. The fitting loop is started
    /// without being awaited.
    /// </summary>
    void RevealMapView()
    {
        mapLoading = false;
        mapWebViewReady = true;
        MapWebView.Visibility = Visibility.Visible;
        MapFallback.Visibility = Visibility.Collapsed;
        HideMapLoading();
        PushMapState();
        _ = KeepMapFittedAsync();
    }

    async Task KeepMapFittedAsync()
    {
        // Calls the page's fit function six times, 200 ms apart (about 1.2 s), so the view is
        // refitted while layout settles. It stops early if the core disappears or a script call
        // throws.
        for (var attempt = 0; attempt < 6; attempt++)
        {
            await Task.Delay(200);
            if (MapWebView.CoreWebView2 is null) return;
            try { await MapWebView.CoreWebView2.ExecuteScriptAsync("window.__dalsavikAtlasFit&&window.__dalsavikAtlasFit()"); }
            catch (Exception error) { Log(error); break; }
        }
    }

    /// <summary>
    /// Closes the loading popup and swaps the web view for the fallback panel. The message is
    /// passed through UiText.T before being shown.
    /// </summary>
    void ShowMapFailure(string text)
    {
        mapLoading = false;
        MapLoadPopup.IsOpen = false;
        MapStatus.Text = UiText.T(text);
        MapFallback.Visibility = Visibility.Visible;
        MapWebView.Visibility = Visibility.Collapsed;
    }

    void PostMap(object payload)
    {
        // The payload is serialized before the check, so a queued message is the same text that
        // would have been sent.
        var json = JsonSerializer.Serialize(payload);
        if (MapWebView.CoreWebView2 is null)
        {
            mapOutbox.Add(json);
            return;
        }
        try { MapWebView.CoreWebView2.PostWebMessageAsJson(json); }
        catch (Exception error)
        {
            Log(error);
            mapOutbox.Add(json);
        }
    }

    void PushMapState()
    {
        // The first flush sends older queued messages ahead of the current floor and layers. The
        // second flush sends anything that this call itself had to queue.
        FlushMap();
        PostMap(new { floor = atlasFloor });
        foreach (var pair in mapLayers)
            PostMap(new { layer = new { key = pair.Key, on = pair.Value } });
        FlushMap();
    }

    void FlushMap()
    {
        if (MapWebView.CoreWebView2 is null) return;
        // Iterates over a snapshot because sent items are removed from the list. It stops at the
        // first failure, so the rest stay queued in their original order.
        foreach (var json in mapOutbox.ToArray())
        {
            try
            {
                MapWebView.CoreWebView2.PostWebMessageAsJson(json);
                mapOutbox.Remove(json);
            }
            catch { break; }
        }
    }

    /// <summary>
    /// An empty or whitespace-only box gives an empty query, and every filter below treats that as
    /// match-all.
    /// </summary>
    string Query() => MapSearchBox.Text.Trim();

    /// <summary>
    /// A row matches on a culture-aware, case-insensitive name substring, or an exact
    /// case-insensitive id, or when its id is in extra (the item hits).
    /// </summary>
    bool Matches(string name, string id, IEnumerable<string> extra)
    {
        var query = Query();
        if (query.Length == 0) return true;
        return name.Contains(query, StringComparison.CurrentCultureIgnoreCase) ||
            id.Equals(query, StringComparison.OrdinalIgnoreCase) || extra.Contains(id);
    }

    /// <summary>
    /// Returns the monster ids of every item whose name contains the query or whose id equals it.
    /// The id check here is case-sensitive, unlike in Matches. This lets searching for an item list
    /// the monsters tied to it.
    /// </summary>
    IEnumerable<string> ItemHits()
    {
        var query = Query();
        return query.Length == 0 ? Array.Empty<string>() : atlasItems
            .Where(item => item.Name.Contains(query, StringComparison.CurrentCultureIgnoreCase) || item.Id == query)
            .SelectMany(item => item.MonsterIds);
    }

    void PaintWiki()
    {
        if (!atlasReady) return;
        // Marshals synchronously onto the UI thread, so a caller on another thread waits for the
        // repaint.
        if (!Dispatcher.CheckAccess()) { Dispatcher.Invoke(PaintWiki); return; }
        foreach (var child in MapWikiTabs.Children.OfType<Button>())
            PaintChip(child, Equals(child.Tag, wikiTab));
        var rows = CurrentRows();
        // Pages hold five rows. For example, 12 rows give 3 pages, and 0 rows still give 1 page,
        // so the counter reads "1 / 1".
        var pages = Math.Max(1, (int)Math.Ceiling(rows.Count / 5d));
        // Clamps a page left out of range after the row count has shrunk.
        if (wikiPage >= pages) wikiPage = pages - 1;
        if (wikiPage < 0) wikiPage = 0;
        MapWikiPage.Text = $"{wikiPage + 1} / {pages}";
        MapWikiPrev.IsEnabled = wikiPage > 0;
        MapWikiNext.IsEnabled = wikiPage + 1 < pages;
        // On the places tab with no monster selected, the status prompts for a choice instead of
        // reporting no results. Otherwise it shows the count with a noun that depends on the tab.
        MapWikiStatus.Text = rows.Count == 0
            ? wikiTab == "places" && selectedMonster is null ? "Wybierz potwora" : "Brak wyników"
            : $"{rows.Count}" + (wikiTab == "tasks" ? " tasków" : wikiTab == "places" ? " miejsc" : " potworów");
        for (var index = 0; index < WikiSlots; index++)
        {
            var row = wikiPage * WikiSlots + index;
            var slot = wikiSlots[index];
            var stack = (StackPanel)slot.Child;
            var title = (TextBlock)stack.Children[0];
            var detail = (TextBlock)stack.Children[1];
            // Unused slots are Hidden, which keeps their layout space. Their Tag is cleared, so
            // ActivateSlot ignores clicks on them.
            if (row >= rows.Count) { slot.Tag = null; slot.Visibility = Visibility.Hidden; title.Text = ""; detail.Text = ""; continue; }
            slot.Visibility = Visibility.Visible;
            slot.Tag = rows[row].Tag;
            title.Text = rows[row].Title;
            detail.Text = rows[row].Detail;
            var selected = rows[row].Selected;
            // Selected rows get a stronger background and a solid border; both brushes are
            // recreated on every paint.
            slot.Background = new SolidColorBrush(selected ? Color.FromArgb(0x66, 0x1A, 0x4A, 0x5E) : Color.FromArgb(0x33, 0x07, 0x14, 0x1E));
            slot.BorderBrush = new SolidColorBrush(selected ? Color.FromRgb(0xE6, 0xD0, 0xA1) : Color.FromArgb(0x40, 0xD8, 0xBD, 0x80));
            slot.BorderThickness = new Thickness(1);
        }
    }

    /// <summary>
    /// The monsters list is the default for any tab value other than tasks or places. Each row's
    /// Tag uses a "kind:" prefix that ActivateSlot decodes.
    /// </summary>
    List<WikiRow> CurrentRows()
    {
        if (wikiTab == "tasks")
            return atlasTasks.Where(task => Matches(task.Name, task.Id, Array.Empty<string>()))
                .Select(task => new WikiRow(task.Name, "Task #" + task.Id, "task:" + task.Id, task.Id == selectedTask)).ToList();
        if (wikiTab == "places")
        {
            // Places exist only for the selected monster's entry in atlasSpots. They are filtered
            // by name only, and the spot highlight compares the same "x:y:z" text that
            // ActivateSlot stores.
            if (selectedMonster is null || !atlasSpots.TryGetValue(selectedMonster, out var spots)) return new List<WikiRow>();
            var query = Query();
            return spots.Where(spot => query.Length == 0 || spot.Name.Contains(query, StringComparison.CurrentCultureIgnoreCase))
                .Select(spot => new WikiRow(spot.Name, FloorLong(spot.Z) + " · " + spot.X + ", " + spot.Y, "spot:" + spot.X + ":" + spot.Y + ":" + spot.Z,
                    selectedSpot == spot.X + ":" + spot.Y + ":" + spot.Z)).ToList();
        }
        // The item hits are built once into a set, so each monster's id lookup stays cheap.
        var hits = ItemHits().ToHashSet();
        return atlasMonsters.Where(monster => Matches(monster.Name, monster.Id, hits))
            .Select(monster => new WikiRow(monster.Name, monster.Hp.ToString("N0") + " HP · " + monster.Spawns + " spawnów", "monster:" + monster.Id, monster.Id == selectedMonster)).ToList();
    }

    void ActivateSlot(int index)
    {
        if (wikiSlots[index].Tag is not string tag) return;
        // A monster or task selection is started without being awaited.
        if (tag.StartsWith("monster:")) _ = SelectMonsterAsync(tag["monster:".Length..], true);
        else if (tag.StartsWith("task:")) _ = SelectTaskAsync(tag["task:".Length..]);
        else if (tag.StartsWith("spot:"))
        {
            // For example, "spot:100:200:7" gives x=100, y=200, z=7. A tag that does not split
            // into exactly three integers is ignored.
            var parts = tag["spot:".Length..].Split(':');
            if (parts.Length == 3 && int.TryParse(parts[0], out var x) && int.TryParse(parts[1], out var y) && int.TryParse(parts[2], out var z))
            {
                // selectedSpot is set and repainted before the jump, so the highlight appears even
                // while the map moves.
                selectedSpot = x + ":" + y + ":" + z;
                PaintWiki();
                Jump(x, y, z);
            }
        }
    }

    async Task SelectTaskAsync(string id)
    {
        // Only the task's first monster is selected. If the task is unknown or has no monsters,
        // only the task highlight changes.
        selectedTask = id;
        var task = atlasTasks.FirstOrDefault(item => item.Id == id);
        PaintWiki();
        if (task is null || task.MonsterIds.Length == 0) return;
        await SelectMonsterAsync(task.MonsterIds[0], true);
        // selectedTask is set again after the await, so the task stays highlighted whatever
        // happened to it during the monster selection.
        selectedTask = id;
        PaintWiki();
    }

    void OpenWikiClick(object sender, RoutedEventArgs e)
    {
        // Stops TvContent playback and collapses the other hosts before the encyclopedia is built
        // and loaded. The load runs without being awaited.
        TvContent.Stop();
        NavigateMain(LauncherRoute.Wiki, WikiHost, NavWiki, () =>
        {
            AccountHost.Visibility = WheelHost.Visibility = CasinoHost.Visibility = Visibility.Collapsed;
        });
        EnsureWikiChrome();
        _ = LoadWikiAsync();
    }

    void EnsureWikiChrome()
    {
        // The tab buttons are built only once; later calls return immediately.
        if (wikiChrome) return;
        wikiChrome = true;
        foreach (var tab in EncyclopediaCatalog.Tabs)
        {
            var id = tab.Id;
            var button = new Button
            {
                Tag = id,
                Cursor = Cursors.Hand,
                Padding = new Thickness(6, 4, 6, 4),
                Margin = new Thickness(2, 0, 2, 0),
                MinWidth = 0,
                FontSize = 11,
                FontFamily = new FontFamily("Segoe UI"),
                BorderThickness = new Thickness(1),
                HorizontalContentAlignment = HorizontalAlignment.Center,
                ToolTip = UiText.T(tab.Label)
            };
            var content = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center };
            // If the icon cannot be loaded, the error is logged and the button shows its label
            // only.
            try
            {
                var image = new Image
                {
                    Source = new BitmapImage(new Uri("pack://application:,,,/" + tab.Icon)),
                    Width = 28, Height = 28,
                    HorizontalAlignment = HorizontalAlignment.Center
                };
                RenderOptions.SetBitmapScalingMode(image, BitmapScalingMode.HighQuality);
                content.Children.Add(image);
            }
            catch (Exception error) { Log(error); }
            content.Children.Add(new TextBlock
            {
                Text = UiText.T(tab.Label), FontSize = 10, Margin = new Thickness(0, 2, 0, 0),
                HorizontalAlignment = HorizontalAlignment.Center,
                Foreground = new SolidColorBrush(Color.FromRgb(0xE6, 0xD0, 0xA1))
            });
            button.Content = content;
            // Switching tabs resets the page and clears the selection before repainting.
            button.Click += (_, _) => { wikiKind = id; wikiBookPage = 0; wikiSelected = null; PaintWikiBook(); };
            wikiTabButtons[id] = button;
            WikiTabs.Children.Add(button);
        }
        PaintWikiBook();
    }

    async Task LoadWikiAsync()
    {
        // A loaded session is reused. A call made while a load is already running returns without
        // doing anything.
        if (wikiSession is not null) { PaintWikiBook(); return; }
        if (wikiLoading) return;
        wikiLoading = true;
        WikiStatus.Text = UiText.T("Wczytywanie encyklopedii…");
        try
        {
            wikiSession = await OpenWikiSessionAsync();
            wikiSprites ??= OpenWikiSprites();
            wikiOtb ??= OpenWikiOtb();
            // The source line shows origin and version, adds a marker for unverified data, and
            // reports whether sprite data and item data were found.
            WikiSource.Text = wikiSession.Origin + " · " + wikiSession.Pointer.Version + (wikiSession.Index.Verified ? "" : " · " + UiText.T("dane niezweryfikowane")) +
                (wikiSprites is null ? " · " + UiText.T("brak Tibia.dat/spr") : " · 860 dat/spr") +
                (wikiOtb is null ? " · " + UiText.T("brak items.otb") : " · items.otb");
            PaintWikiBook();
        }
        catch (Exception error) when (error is not OperationCanceledException)
        {
            Log(error);
            WikiStatus.Text = UiText.T("Encyklopedia niedostępna");
            WikiSource.Text = "";
        }
        finally { wikiLoading = false; }
    }

    async Task<EncyclopediaSession> OpenWikiSessionAsync()
    {
        var remote = new Uri(new Uri(config.PortalUrl).GetLeftPart(UriPartial.Authority));
        try
        {
            var session = await EncyclopediaClient.OpenAsync(
                new HttpEncyclopediaStore(FeedHttp!, remote), remote.GetLeftPart(UriPartial.Authority), closing.Token);
            // A remote session is used only if its index has at least one system. An empty index,
            // or an error other than cancellation, falls through to the local preview.
            if (session.Index.Systems.Count > 0) return session;
        }
        catch (Exception error) when (error is not OperationCanceledException)
        {
            Log(error);
        }
        // Looks for the preview in the base directory first, then five levels up from it, and
        // throws if neither has one.
        var preview = EncyclopediaClient.FindLocalPreview(AppContext.BaseDirectory) ??
                      EncyclopediaClient.FindLocalPreview(Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", "..", "..", "..", "..")));
        if (preview is null) throw new InvalidDataException("Brak lokalnego podglądu encyklopedii");
        return await EncyclopediaClient.OpenAsync(
            new DirectoryEncyclopediaStore(preview), "lokalny podgląd VPS", closing.Token);
    }

    ThingSpriteAtlas? OpenWikiSprites()
    {
        try
        {
            // Searches the app root and a "klient" folder found near the base directory. It
            // returns null, after logging, on any load error.
            var spr = ThingSpriteAtlas.FindDirectory([root, FindKlientThingsRoot()]);
            return spr is null ? null : ThingSpriteAtlas.Load(spr);
        }
        catch (Exception error) { Log(error); return null; }
    }

    static string? FindKlientThingsRoot()
    {
        var dir = AppContext.BaseDirectory;
        // Walks up at most eight directories from the base directory. The loop ends early at the
        // filesystem root, where GetParent returns null.
        for (var up = 0; up < 8 && dir is not null; up++, dir = Directory.GetParent(dir)?.FullName)
        {
            var bundled = Path.Combine(dir, "klient");
            if (ThingSpriteAtlas.FindDirectory([bundled]) is not null) return bundled;
        }
        return null;
    }

    ItemOtbMap? OpenWikiOtb()
    {
        try
        {
            // Same search pattern as the sprites, but for a "tfs" folder holding the item file.
            var otb = ItemOtbMap.FindFile([root, FindTfsRoot()]);
            return otb is null ? null : ItemOtbMap.Load(otb);
        }
        catch (Exception error) { Log(error); return null; }
    }

    static string? FindTfsRoot()
    {
        var dir = AppContext.BaseDirectory;
        for (var up = 0; up < 8 && dir is not null; up++, dir = Directory.GetParent(dir)?.FullName)
        {
            var bundled = Path.Combine(dir, "tfs");
            if (ItemOtbMap.FindFile([bundled]) is not null) return bundled;
        }
        return null;
    }

    void WikiSearchChanged(object sender, TextChangedEventArgs e)
    {
        // The hint shows only when the box is empty and not focused. Typing also resets the book
        // to its first page.
        WikiSearchHint.Visibility = WikiSearchBox.Text.Length == 0 && !WikiSearchBox.IsKeyboardFocused ? Visibility.Visible : Visibility.Collapsed;
        wikiBookPage = 0;
        if (wikiChrome) PaintWikiBook();
    }

    void WikiSearchFocus(object sender, RoutedEventArgs e)
    {
        WikiSearchHint.Visibility = WikiSearchBox.Text.Length == 0 && !WikiSearchBox.IsKeyboardFocused ? Visibility.Visible : Visibility.Collapsed;
    }

    void WikiPrevClick(object sender, RoutedEventArgs e)
    {
        // Going back stops at page zero. WikiNextClick increments without a bound here.
        if (wikiBookPage > 0) { wikiBookPage--; PaintWikiBook(); }
    }

    void WikiNextClick(object sender, RoutedEventArgs e)
    {
        wikiBookPage++;
        PaintWikiBook();
    }

    void PaintWikiBook()
    {
        // Does nothing until EnsureWikiChrome has built the tabs. It marshals onto the UI thread
        // synchronously.
        if (!wikiChrome) return;
        if (!Dispatcher.CheckAccess()) { Dispatcher.Invoke(PaintWikiBook); return; }
        foreach (var tab in wikiTabButtons)
            PaintChip(tab.Value, tab.Key == wikiKind);
        // Tab highlighting is updated before the content fill starts; the fill is not awaited.
        _ = FillWikiBookAsync();
    }
}
