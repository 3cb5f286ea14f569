/*
 * Runs the launcher's main window. The constructor loads preferences and launcher.json, sets TLS
 * pinning and the UI language, and builds the release, update and auth services. On load it runs
 * the first-run prompts, then restores the session, checks for updates and loads the feed in
 * parallel, and a five-minute timer repeats this work. UpdateLauncherAsync checks a signed
 * launcher release against the Velopack package before restarting into it. The rest fills the wiki
 * detail panel from an encyclopedia session or raw JSON, read through null-tolerant helpers and
 * drawn with sprites. The closing token stops background work once the window really closes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using TelleMex.Core;
using System.Threading.Tasks;

namespace TelleMex.App;

public partial class MainWindow : Window
{
    /// <summary>
    /// Built on first access and then cached in the static field, so every window shares one
    /// client; it follows redirects and gives up after 12 seconds.
    /// </summary>
    private static HttpClient FeedHttp => s_feedHttp ??= new HttpClient(PinnedTls.CreateHandler(allowAutoRedirect: true)) { Timeout = TimeSpan.FromSeconds(12) };
    private bool LoggedIn => auth.Current != null;
    private bool showingBetaShell = true;
    private string editionGateDetail = "";
    private string whitelistGateDetail = "";
    private int atlasFloor = 7;
    private string wikiTab = "monsters";
    /// <summary>
    /// Every map layer starts visible except "names".
    /// </summary>
    private readonly Dictionary<string, bool> mapLayers = new() { ["monsters"] = true, ["houses"] = true, ["poi"] = true, ["teleports"] = true, ["names"] = false };
    private readonly List<string> mapOutbox = new();
    private readonly List<AtlasMonster> atlasMonsters = new();
    private readonly List<AtlasTask> atlasTasks = new();
    private readonly List<AtlasItem> atlasItems = new();
    private readonly Dictionary<string, List<AtlasSpot>> atlasSpots = new();
    /// <summary>
    /// Sixteen floor buttons; atlasFloor starts at index 7 within that range.
    /// </summary>
    private readonly Button[] floorButtons = new Button[16];
    private readonly Border[] wikiSlots = new Border[WikiSlots];
    private readonly Dictionary<string, Button> markerButtons = new();
    private string wikiKind = "tab-monsters";
    private readonly Dictionary<string, Button> wikiTabButtons = new();
    /// <summary>
    /// Cancelled only when the window is really allowed to close, so device reporting and wiki
    /// lookups that take this token stop with it.
    /// </summary>
    private readonly CancellationTokenSource closing = new();
    private readonly Navigation.LauncherRouter router = new();
    private readonly string logs = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Dalsavik", "Logs");
    private string validatedToken = "";
    private string chatTab = "friends";
    private string chatReturnTab = "friends";
    private string mailboxFolder = "inbox";
    private string chatTargetName = "";

    public MainWindow()
    {
        // Preferences are loaded before InitializeComponent so the preview edition override below
        // can replace the saved edition before the UI reads it.
        preferences = InstallPreferences.Load();
        var forcedEdition = Environment.GetEnvironmentVariable("DALSAVIK_PREVIEW_EDITION");
        // Only the values "beta" or "global" override the saved edition; any other value in the
        // variable is ignored.
        if (forcedEdition is "beta" or "global") preferences = preferences with { LauncherEdition = forcedEdition };
        InitializeComponent();
        _activeMainView = HomeContent;
        SetNavActive(NavHome);
        ConfigureAdaptiveOverlays();
        // A missing or null configuration throws here and the window is never built.
        config = JsonSerializer.Deserialize<Config>(
            File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "launcher.json")),
            ManifestSecurity.Json) ?? throw new InvalidDataException("Brak konfiguracji");
        ValidateConfig(config);
        // Pinning is set before ReleaseClient, ClientUpdater and AuthService are created below, so
        // their connections are made after this call.
        PinnedTls.Configure(config.TlsPin);
        var forcedLanguage = ForcedPreviewLanguage ?? Environment.GetEnvironmentVariable("DALSAVIK_PREVIEW_LANG");
        // The forced value is used only when it is "pl" or "en"; otherwise the saved language
        // applies, and "pl" when none is saved.
        UiText.SetLanguage(forcedLanguage is "pl" or "en" ? forcedLanguage : preferences.Language ?? "pl");
        // A folder the user picked wins; otherwise the client lives under LocalApplicationData in
        // the folder named by the config.
        root = preferences.ClientDirectory ??
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), config.ClientFolder);
        Directory.CreateDirectory(root); Directory.CreateDirectory(logs);
        // The embedded PEM key is read once and given to both the release client and the updater.
        using var pem = Application.GetResourceStream(new Uri("pack://application:,,,/Assets/ClientPublic.pem"))!.Stream;
        using var reader = new StreamReader(pem); publicKey = reader.ReadToEnd();
        releases = new ReleaseClient(new Uri(config.ManifestBaseUrl), publicKey);
        updater = new ClientUpdater(root, releases, publicKey, config.LauncherVersion);
        auth = new AuthService(new Uri(config.FeedUrl), new DpapiTokenStore(null));
        availability = new State.LauncherAvailabilityResolver(auth);
        UiLocalizer.Apply(this);
        InitializeLauncherEditionChrome();
        BuildLanguageList();
        StartFeatured();
        Loaded += async (_, _) =>
        {
            // On first run the user must pick a language and then a client folder; cancelling
            // either prompt closes the window.
            if (preferences.Language is null && !ChooseLanguage()) { Close(); return; }
            if (preferences.ClientDirectory is null && !ChooseDirectory()) { Close(); return; }
            // Device reporting is started but not awaited, so it runs alongside the three startup
            // tasks below.
            device = ReportDeviceAsync();
            await Task.WhenAll(RestoreSessionAsync(), CheckAsync(true), LoadFeedAsync());
        };
        // While the game runs or work is busy, closing only minimizes the window, unless an update
        // restart set restarting.
        Closing += (_, e) => { if (!restarting && (running || busy)) { e.Cancel = true; WindowState = WindowState.Minimized; return; } closing.Cancel(); };
        Closed += (_, _) => { auth.Dispose(); TvContent.Dispose(); account?.Dispose(); wheel?.Dispose(); casino?.Dispose(); timer?.Stop(); releases.Dispose(); };
        timer = new DispatcherTimer { Interval = TimeSpan.FromMinutes(5) };
        // Update and edition checks are skipped while busy or while the game runs, but the feed
        // reloads on every tick.
        timer.Tick += async (_, _) => { if (!busy && !running) { await CheckAsync(false); await RefreshRequiredEditionAsync(); } await LoadFeedAsync(); };
        timer.Start();
    }

    /// <summary>
    /// Only the three service URLs are checked; launcher.json may hold other URLs, such as the
    /// launcher update URL, that are not checked here.
    /// </summary>
    private static void ValidateConfig(Config c)
    {
        RequireHttpUrl(nameof(c.ManifestBaseUrl), c.ManifestBaseUrl);
        RequireHttpUrl(nameof(c.FeedUrl), c.FeedUrl);
        RequireHttpUrl(nameof(c.PortalUrl), c.PortalUrl);
    }

    private void ConfigureAdaptiveOverlays()
    {
        AdaptiveOverlay.Configure(PostOverlay, 720, 560);
        AdaptiveOverlay.Configure(AdminOverlay, 860, 640);
        AdaptiveOverlay.Configure(ProfileOverlay, 600, 600, verticalMargin: 40);
    }

    /// <summary>
    /// Returns false when there is nothing to do: not a Velopack install, a portable install, no
    /// update URL, or a signed release that is not newer. Returns true only after
    /// ApplyUpdatesAndRestart has been called without throwing.
    /// </summary>
    private async Task<bool> UpdateLauncherAsync(CancellationToken ct)
    {
        var stateRoot = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Dalsavik", "LauncherUpdates");
        Directory.CreateDirectory(stateRoot);
        var manager = new Velopack.UpdateManager(stateRoot);
        if (!manager.IsInstalled || manager.IsPortable) return false;
        Status.Text = UiText.T("Sprawdzanie aktualizacji launchera");
        Detail.Text = UiText.T("Launcher " + config.LauncherVersion);
        if (string.IsNullOrWhiteSpace(config.LauncherUpdateUrl)) return false;
        using var self = new LauncherSelfUpdate(new Uri(config.LauncherUpdateUrl), publicKey);
        var signed = await self.FetchAsync(ct);
        if (!LauncherSelfUpdate.IsNewer(signed.Release, config.LauncherVersion)) return false;
        // An update is refused while otclient.exe runs, because the restart would happen
        // underneath the game.
        if (updater.ClientRunning("otclient.exe")) throw new InvalidOperationException("Dostepna aktualizacja launchera Zamknij gre aby zastosowac aktualizacje");
        PlayButton.Content = UiText.T("LAUNCHER");
        // The signed release is staged as a local feed, and Velopack then reads from that feed
        // instead of a remote server.
        var feed = await self.StageAsync(signed, stateRoot, Reporter(), ct);
        var feedManager = new Velopack.UpdateManager(feed, new Velopack.UpdateOptions { AllowVersionDowngrade = false });
        var update = await feedManager.CheckForUpdatesAsync();
        // The package Velopack offers must carry the signed version, and a hash it reports must
        // match the signed SHA256 ignoring case; otherwise nothing is downloaded.
        if (update is null || update.TargetFullRelease.Version.ToString() != signed.Release.Version ||
            update.TargetFullRelease.SHA256?.Equals(signed.Release.Package.Sha256, StringComparison.OrdinalIgnoreCase) == false)
            throw new InvalidDataException("Paczka Velopack nie zgadza sie z podpisanym wydaniem");
        Status.Text = UiText.T("Przygotowanie restartu launchera");
        // Progress is marshalled through the Dispatcher because the bar is a UI element.
        await feedManager.DownloadUpdatesAsync(update, p => Dispatcher.Invoke(() => Progress.Value = p), ct);
        ct.ThrowIfCancellationRequested();
        // Preferences are saved and the timer stopped before the restart, so no check fires in
        // between and settings are not lost.
        preferences.Save(); timer.Stop(); CancelButton.IsEnabled = false;
        Status.Text = UiText.T("Aktualizacja launchera Uruchamianie nowej wersji");
        // Records the from and to versions and a UTC completion time in last-update.json in the
        // update state folder.
        File.WriteAllText(Path.Combine(stateRoot, "last-update.json"), JsonSerializer.Serialize(
            new { from = config.LauncherVersion, to = signed.Release.Version, completedAt = DateTimeOffset.UtcNow }, ManifestSecurity.Json));
        await Task.Delay(1200, ct);
        // Set just before applying so the Closing handler lets the window close instead of
        // minimizing; it is reset if applying throws.
        restarting = true;
        try { feedManager.ApplyUpdatesAndRestart(update.TargetFullRelease, ["--self-updated", signed.Release.Version]); }
        catch { restarting = false; throw; }
        return true;
    }

    private void Log(Exception ex) => CrashLog.Write(ex);

    private Uri DeviceEndpoint => new(new Uri(config.FeedUrl), "/api/launcher/device");

    private async Task<DeviceInfo.Submission?> ReportDeviceAsync()
    {
        try
        {
            // The screen size in device-independent units is truncated to whole numbers, for
            // example "1920x1080".
            var resolution = $"{(int)SystemParameters.PrimaryScreenWidth}x{(int)SystemParameters.PrimaryScreenHeight}";
            return await DeviceInfo.CollectAndSendAsync("launcher", config.LauncherVersion, resolution, DeviceEndpoint, closing.Token);
        }
        catch (Exception ex) when (ex is not OperationCanceledException) { Log(ex); return null; }
        catch (OperationCanceledException) { return null; }
    }

    /// <summary>
    /// First asks the session for a full item record. If none is found, it falls back to the first
    /// loot-index entry with the same id and shows only its name, id and source monsters.
    /// </summary>
    private async Task FillItemDetailAsync(int itemId)
    {
        var item = wikiSession is null ? null : await wikiSession.FindItemAsync(itemId, closing.Token);
        if (item is null && wikiSession is not null)
        {
            foreach (var loot in wikiSession.Index.LootItems.Where(entry => entry.Id == itemId.ToString()))
            {
                // The sprite uses the entry's client id, and the OTB mapping of the server id when
                // that is missing.
                WikiDetail.Children.Add(WikiSpriteBox(loot.ClientId ?? wikiOtb?.ClientId(itemId), null, 64));
                AddTitle(loot.Name);
                AddLine("id " + loot.Id);
                AddLine(UiText.T("Występuje w loocie") + ": " + string.Join(", ", loot.MonsterIds));
                return;
            }
        }
        if (item is null) { WikiDetail.Children.Add(Muted(UiText.T("Brak opisu przedmiotu"))); return; }
        WikiDetail.Children.Add(WikiSpriteBox(item.ClientId ?? wikiOtb?.ClientId(item.Id), null, 64));
        AddTitle(item.Name);
        AddLine((item.Article.Length > 0 ? item.Article + " " : "") + item.Name + "  ·  id " + item.Id);
        if (item.Description.Length > 0) AddLine(item.Description);
        if (item.Attack.HasValue) AddLine(UiText.T("Atak") + ": " + item.Attack);
        if (item.Defense.HasValue) AddLine(UiText.T("Obrona") + ": " + item.Defense);
        if (item.Armor.HasValue) AddLine(UiText.T("Pancerz") + ": " + item.Armor);
        // Weight is stored in hundredths, so 1250 shows as "12.5" and 300 as "3".
        if (item.Weight.HasValue) AddLine(UiText.T("Waga") + ": " + (item.Weight.Value / 100d).ToString("0.##"));
        if (item.WeaponType != null) AddLine("weaponType: " + item.WeaponType);
        if (item.SlotType != null) AddLine("slotType: " + item.SlotType);
        AddLine("clientId: " + (item.ClientId?.ToString() ?? "—") + (item.HasSprite ? "" : " · " + UiText.T("brak sprite w dat")));
        if (item.MonsterIds.Count > 0) AddLine(UiText.T("Loot z") + ": " + string.Join(", ", item.MonsterIds));
        AddLine(UiText.T("Sprite przedmiotu pochodzi z Tibia.dat/Tibia.spr, nie z ikon zakładek."));
    }

    /// <summary>
    /// Each row reads like "Gold  50% ×1  id 3031". A missing countMax shows as ×1, a missing
    /// basePercent leaves the number empty, and a missing itemId shows "—".
    /// </summary>
    private void AddLootRows(JsonElement loot)
    {
        WikiDetail.Children.Add(new TextBlock { Text = UiText.T("Loot"), FontSize = 11, Foreground = GoldBrush(), Margin = new Thickness(0, 8, 0, 4) });
        foreach (var row in loot.EnumerateArray())
        {
            var itemId = Int(row, "itemId");
            var clientId = LootClientId(row, itemId);
            var text = Text(row, "name") + "  " + (row.TryGetProperty("basePercent", out var percent) ? percent.ToString() : "") +
                "% ×" + (Int(row, "countMax")?.ToString() ?? "1") + "  id " + (itemId?.ToString() ?? "—");
            var line = new DockPanel();
            var sprite = WikiSpriteBox(clientId, null, 32);
            sprite.Margin = new Thickness(0, 0, 8, 0);
            DockPanel.SetDock(sprite, Dock.Left);
            line.Children.Add(sprite);
            line.Children.Add(new TextBlock { Text = text, FontSize = 12, Foreground = LightBrush(), TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center });
            // Only rows with a positive item id open a detail view; the click stores the key as
            // "item:<id>" and starts a repaint without awaiting it.
            var clickable = itemId is > 0;
            var entry = new Border { Child = line, Padding = new Thickness(0, 2, 0, 2), Cursor = clickable ? Cursors.Hand : Cursors.Arrow };
            if (clickable)
            {
                var itemKey = "item:" + itemId!.Value;
                entry.MouseLeftButtonUp += (_, _) => { wikiSelected = itemKey; PaintWikiDetailAsync(); };
            }
            WikiDetail.Children.Add(entry);
        }
    }

    /// <summary>
    /// Tries three sources in order and takes the first positive value: the row's own clientId,
    /// then the loot index entry for the server id, then the OTB mapping. Returns null when none
    /// gives one.
    /// </summary>
    private int? LootClientId(JsonElement row, int? serverId)
    {
        var direct = Int(row, "clientId");
        if (direct is > 0) return direct;
        if (serverId is > 0)
        {
            var loot = wikiSession?.Index.LootItems.FirstOrDefault(item => item.Id == serverId.Value.ToString());
            if (loot?.ClientId is > 0) return loot.ClientId;
            var mapped = wikiOtb?.ClientId(serverId.Value);
            if (mapped is > 0) return mapped;
        }
        return null;
    }

    private void AddTitle(string text) =>
        WikiDetail.Children.Add(new TextBlock { Text = text, FontSize = 18, FontWeight = FontWeights.SemiBold, Foreground = LightBrush(), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 8) });

    private void AddLine(string text) =>
        WikiDetail.Children.Add(new TextBlock { Text = text, FontSize = 12, Foreground = LightBrush(), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 6) });

    private void AddBlock(string title, IEnumerable<string> lines)
    {
        WikiDetail.Children.Add(new TextBlock { Text = title, FontSize = 11, Foreground = GoldBrush(), Margin = new Thickness(0, 8, 0, 4) });
        // Empty lines are dropped, so a block may show only its title.
        foreach (var line in lines.Where(text => text.Length > 0)) AddLine(line);
    }

    private static TextBlock Muted(string text) =>
        new() { Text = text, FontSize = 12, Foreground = MutedBrush(), TextWrapping = TextWrapping.Wrap };

    /// <summary>
    /// Builds a short summary such as "atk 20 · 3.5 oz" for attack 20 and weight 350. When no parts
    /// apply, it falls back to "id &lt;id&gt;".
    /// </summary>
    private static string ItemLine(EncyclopediaItemRow item)
    {
        var parts = new List<string>();
        if (item.Attack.HasValue) parts.Add("atk " + item.Attack);
        if (item.Defense.HasValue) parts.Add("def " + item.Defense);
        if (item.Armor.HasValue) parts.Add("arm " + item.Armor);
        if (item.Weight.HasValue) parts.Add((item.Weight.Value / 100d).ToString("0.##") + " oz");
        if (!item.HasSprite) parts.Add("brak sprite");
        return parts.Count != 0 ? string.Join(" · ", parts) : "id " + item.Id;
    }

    private static string AttackLine(JsonElement attack)
    {
        var name = Text(attack, "name") ?? "";
        var min = Int(attack, "min");
        var max = Int(attack, "max");
        // The range is shown when min or max is present, and a missing end prints empty, so max 50
        // alone gives "  ..50".
        var range = min.HasValue || max.HasValue ? "  " + min + ".." + max : "";
        // For name "melee", min 0, max 50 and interval 2000 the result is "melee  0..50  i2000"; a
        // missing interval leaves just "  i".
        return name + range + "  i" + Int(attack, "interval");
    }

    /// <summary>
    /// Falls back to the raw vocation id when the root has no localized name for it.
    /// </summary>
    private static string VocationName(JsonElement root, string id) =>
        root.TryGetProperty("vocationNames", out var names) && names.TryGetProperty(id, out var name)
            ? EncyclopediaReader.Localized(name, UiText.Language)
            : id;

    private static string Named(JsonElement item, string field) =>
        item.TryGetProperty(field, out var value) ? EncyclopediaReader.Localized(value, UiText.Language) : "";

    /// <summary>
    /// Returns null for non-object elements, missing properties and non-string values.
    /// </summary>
    private static string? Text(JsonElement item, string name) =>
        item.ValueKind == JsonValueKind.Object && item.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String
            ? value.GetString()
            : null;

    /// <summary>
    /// Returns null when the element is not an object, the property is missing or JSON null, or the
    /// number does not fit in an Int32.
    /// </summary>
    private static int? Int(JsonElement item, string name)
    {
        if (item.ValueKind != JsonValueKind.Object || !item.TryGetProperty(name, out var value)) return null;
        if (value.ValueKind is JsonValueKind.Undefined or JsonValueKind.Null) return null;
        return value.TryGetInt32(out var number) ? number : null;
    }

    /// <summary>
    /// True only for a literal JSON true; a missing property, false, 1 or "true" give false.
    /// </summary>
    private static bool Flag(JsonElement item, string name) =>
        item.ValueKind == JsonValueKind.Object && item.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.True;

    private FrameworkElement WikiSpriteBox(int? clientId, int? lookType, int size)
    {
        // The box is two pixels larger than the image to leave room for the one-pixel border on
        // each side.
        var box = new Border
        {
            Width = size + 2, Height = size + 2, Margin = new Thickness(0, 0, 0, 6),
            Background = new SolidColorBrush(Color.FromRgb(7, 20, 30)),
            BorderBrush = new SolidColorBrush(Color.FromArgb(64, 216, 189, 128)),
            BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(2)
        };
        byte[]? png = null;
        try
        {
            // A creature look type takes priority over an item client id; a non-positive value for
            // both leaves the box empty.
            if (lookType is > 0) png = wikiSprites?.CreaturePng(lookType.Value, 0, 0, 0, 0, 0);
            else if (clientId is > 0) png = wikiSprites?.ItemPng(clientId.Value);
        }
        catch (Exception ex) { Log(ex); }
        if (png is null) return box;
        box.Child = new Image
        {
            Source = PngImage(png), Width = size, Height = size, Stretch = Stretch.Uniform,
            HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center
        };
        // Nearest-neighbour scaling keeps pixel-art sprites sharp when they are stretched to the
        // box size.
        RenderOptions.SetBitmapScalingMode(box.Child, BitmapScalingMode.NearestNeighbor);
        return box;
    }

    private static BitmapImage PngImage(byte[] png)
    {
        var image = new BitmapImage();
        image.BeginInit();
        image.StreamSource = new MemoryStream(png);
        // OnLoad decodes the whole stream during EndInit, so the bitmap does not rely on the
        // memory stream afterwards.
        image.CacheOption = BitmapCacheOption.OnLoad;
        image.EndInit();
        // Freezing makes the bitmap read-only so it can be shared across threads.
        image.Freeze();
        return image;
    }
}
