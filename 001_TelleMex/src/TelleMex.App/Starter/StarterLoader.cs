/*
 * Runs the launcher's start sequence as a fixed series of stages, reports each one through an
 * IProgress callback, and fails with a StarterStageException that carries a classified error code.
 * RunAsync goes through configuration and preferences, fetching and verifying the channel
 * manifests, checking local client files, a TCP ping to the login host and preloading interface
 * images, then packs the outcomes into a StarterResult. The nested helpers share a stage counter
 * and stopwatch, so each stage lasts at least MinStageMs. The helper methods turn their own
 * failures into null results or into lines written to a size-rotated log file under local
 * application data.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using TelleMex.Core;

namespace TelleMex.App.Starter;

/// <summary>
/// Etapy startu: konfiguracja, manifest podpisany RSA (dwa kanały z jednego wydania), SHA-256 plików klienta,
/// ping serwera logowania i wstępne ładowanie grafik interfejsu.
/// </summary>
public sealed class StarterLoader
{
    /// <summary>
    /// Created on first use and shared by every instance; requests go through the pinned TLS
    /// handler and give up after 6 seconds.
    /// </summary>
    private static readonly Lazy<HttpClient> Http = new(() =>
        new HttpClient(PinnedTls.CreateHandler(setUserAgent: true)) { Timeout = TimeSpan.FromSeconds(6) });

    /// <summary>
    /// Serializes log writes coming from thread-pool work and the UI thread within this process.
    /// </summary>
    private static readonly object LogGate = new();
    private readonly StarterOptions options;

    public StarterLoader(StarterOptions options)
    {
        this.options = options;
    }

    public async Task<StarterResult> RunAsync(string channel, bool fullScan, IProgress<StarterProgress> progress, CancellationToken ct)
    {
        channel = StarterChannels.Normalize(channel);
        var stage = 0;
        var sw = Stopwatch.StartNew();

        // Reads the current stage from the enclosing scope, so every report is labelled with
        // whichever stage is running. Local is the 0–1 progress inside that stage, and server is
        // passed only during the ping stage.
        void Report(double local, string detail, ServerState? server = null)
        {
            progress.Report(new StarterProgress(stage, StarterStages.Count, StarterText.T(StarterStages.All[stage].Name), detail,
                StarterStages.Overall(stage, local), server));
        }

        // Closes a stage: it reports it complete, pads it to MinStageMs, then advances the counter
        // and restarts the timer. For example, with MinStageMs 400 and 150 ms already spent, it
        // waits 250 ms; a stage slower than the minimum continues at once.
        async Task StepAsync()
        {
            Report(1, "");
            var remain = options.MinStageMs - (int)sw.ElapsedMilliseconds;
            if (remain > 0)
            {
                await Task.Delay(remain, ct);
            }
            stage++;
            sw.Restart();
        }

        // 1 — konfiguracja wbudowana w exe + ustawienia użytkownika (lokalny katalog gry z launchera).
        Report(0, "launcher.json · settings.json");
        var config = await Task.Run(StarterConfig.Load, ct);
        // The pin from the config is applied here, before the manifest requests of the next stage
        // open any connection.
        PinnedTls.Configure(config.TlsPin);
        InstallPreferences prefs;
        try
        {
            prefs = InstallPreferences.Load();
        }
        catch (Exception ex)
        {
            Log($"settings.json: {ex.Message}");
            // An unreadable settings.json falls back to defaults with a null client directory,
            // which makes this a first run and skips file verification in stage 3.
            prefs = new InstallPreferences(null, true, null, null, null, "classic-860", false, null);
        }
        // Without a saved directory, the path under local application data is only shown to the
        // user, because firstRun stays true.
        var clientRoot = prefs.ClientDirectory
            ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), config.ClientFolder);
        var firstRun = prefs.ClientDirectory is null;
        string publicKey;
        // The public key is an embedded resource, used both to check manifest signatures and to
        // build the updater.
        using (var resource = Application.GetResourceStream(new Uri("pack://application:,,,/Assets/ClientPublic.pem")).Stream)
        using (var reader = new StreamReader(resource))
        {
            publicKey = await reader.ReadToEndAsync(ct);
        }
        Report(0.7, firstRun
            ? StarterText.T("Pierwsze uruchomienie – folder gry wybierzesz w launcherze")
            : clientRoot);
        await StepAsync();

        // 2 — manifest: oba kanały dostarczane z jednego release; podpis RSA weryfikowany lokalnie, zanim klient cokolwiek pobierze.
        var globalUrl = options.ManifestUrl("global", config.ManifestBaseUrl);
        var betaUrl = options.ManifestUrl("beta", config.ManifestBaseUrl);
        var selectedUrl = channel == "global" ? globalUrl : betaUrl;
        Report(0, $"manifest.json + manifest.sig · {channel.ToUpperInvariant()}");
        var globalTask = FetchAsync(globalUrl, publicKey, ct);
        // When both URLs normalize to the same address, beta reuses the global task, so one
        // request serves both channels and both versions in the result come from the same release.
        var betaTask = StarterOptions.NormalizeUrl(betaUrl) == StarterOptions.NormalizeUrl(globalUrl)
            ? globalTask
            : FetchAsync(betaUrl, publicKey, ct);
        // FetchAsync turns every failure except caller cancellation into a tuple, so WhenAll
        // throws only on cancellation and reading Result afterwards does not block.
        await Task.WhenAll(globalTask, betaTask);
        var (global, globalError) = globalTask.Result;
        var (beta, betaError) = betaTask.Result;
        var selected = channel == "global" ? global : beta;
        var selectedError = channel == "global" ? globalError : betaError;
        // Only the selected channel has to succeed; a failed other channel just leaves its version
        // null in the result. A missing error without a release is classified as a generic
        // HttpRequestException.
        if (selected is null)
        {
            Log($"manifest {channel} {selectedUrl}: {selectedError}");
            throw new StarterStageException(StarterErrors.ClassifyManifest(selectedError ?? new HttpRequestException()), selectedError);
        }
        // Computed before verification; when true, stage 3 skips the file check entirely.
        var outdated = StarterVersion.IsLauncherOutdated(selected.Manifest.MinimumLauncherVersion, config.LauncherVersion);
        Report(1, $"{channel.ToUpperInvariant()} · {selected.Manifest.Version} · RSA OK");
        await StepAsync();

        // 3 — update gry (launcher-owned: klient nie ma własnego updatera). Dopóki gra nie jest
        //      doinstalowana, status pokazuje co launcher zrobi.
        UpdatePlan? plan = null;
        if (outdated)
        {
            Report(1, StarterText.T("Launcher zaktualizuje się przed sprawdzeniem plików"));
        }
        else if (firstRun || !Directory.Exists(clientRoot))
        {
            Report(1, StarterText.T("Gra nie jest jeszcze zainstalowana – launcher ją pobierze"));
        }
        else
        {
            using var releases = new ReleaseClient(new Uri(selectedUrl), publicKey);
            var updater = new ClientUpdater(clientRoot, releases, publicKey, config.LauncherVersion);
            // Forwards updater progress synchronously on whatever thread reports it, instead of
            // posting through a captured context as Progress<T> would. Percent is scaled from
            // 0–100, so 45 becomes 0.45, and an empty message is shown as SHA-256.
            var inner = new InlineProgress<UpdateProgress>(u => Report(u.Percent / 100, string.IsNullOrWhiteSpace(u.Message) ? "SHA-256" : u.Message));
            try
            {
                plan = await Task.Run(() => updater.CheckAsync(inner, ct, fullScan ? ScanMode.Full : ScanMode.Quick), ct);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                // Only cancellation requested by the caller propagates unchanged; other
                // cancellations, such as internal timeouts, fall through to classification below.
                throw;
            }
            catch (Exception ex)
            {
                Log($"verify: {ex}");
                var code = StarterErrors.ClassifyVerify(ex);
                // A verification failure saying the launcher is too old is not treated as an
                // error: plan stays null and outdated is reported, as in the first branch of this
                // stage.
                if (code == StarterErrors.LauncherOutdated)
                {
                    // Za stary launcher wykryty przy weryfikacji – launcher zaktualizuje się zamiast zgłaszać błąd.
                    outdated = true;
                    Report(1, StarterText.T("Launcher zaktualizuje się przed sprawdzeniem plików"));
                }
                else
                {
                    throw new StarterStageException(code, ex);
                }
            }
            if (plan is not null)
            {
                // Changed and removed files are summed, so 3 changed and 1 removed show as 4.
                Report(1, plan.NeedsUpdate
                    ? $"{StarterText.T("Zmienione pliki")}: {plan.Changed.Count + plan.Removed.Count} – {StarterText.T("aktualizację zrobi launcher")}"
                    : StarterText.T("Wszystkie pliki zgodne z manifestem"));
            }
        }
        await StepAsync();

        // 4 — serwer
        var manifest = selected.Manifest;
        Report(0, $"{manifest.ServerHost}:{manifest.LoginPort}", ServerState.Checking);
        var ping = await PingAsync(manifest.ServerHost, manifest.LoginPort, ct);
        // A refused connection and one exceeding ServerTimeoutMs both arrive as null and end the
        // start with a status timeout.
        if (ping is null)
        {
            throw new StarterStageException(StarterErrors.StatusTimeout, null);
        }
        Report(0.8, $"{manifest.ServerHost} · ping {ping} ms", ServerState.Online);
        await StepAsync();

        // 5 — grafiki interfejsu: PNG zamraża się w pamięci, żeby główne okno nie czekało na pliki w trakcie startu.
        for (var i = 0; i < options.Preload.Length; i++)
        {
            // Checked before each image, because Task.Run observes the token only before the work
            // starts.
            ct.ThrowIfCancellationRequested();
            // Progress advances per file: with four images it reports 0, 0.25, 0.5 and 0.75 before
            // the final 1, and Max guards the division.
            Report((double)i / Math.Max(1, options.Preload.Length), Path.GetFileName(options.Preload[i]));
            var path = options.Preload[i];
            await Task.Run(() => Preload(path), ct);
        }
        Report(1, StarterText.T("Grafiki, czcionki i dźwięki interfejsu"));
        // The last stage pads itself instead of calling StepAsync, which keeps stage on the final
        // index that Report looks up.
        var remainFinal = options.MinStageMs - (int)sw.ElapsedMilliseconds;
        if (remainFinal > 0)
        {
            await Task.Delay(remainFinal, ct);
        }

        // The check URL and timestamp are filled only when a verification plan exists; skipped or
        // outdated checks leave them null.
        return new StarterResult(
            channel,
            clientRoot,
            firstRun,
            global?.Manifest.Version,
            beta?.Manifest.Version,
            selected,
            plan,
            false,
            ping,
            plan is null ? null : selectedUrl,
            plan is null ? null : DateTimeOffset.UtcNow,
            outdated);
    }

    /// <summary>
    /// Result for starting without the network: normalized channel, empty client root, no
    /// manifests, plan or ping, and the eighth argument true where RunAsync passes false.
    /// </summary>
    public static StarterResult Offline(string channel) => new(
        StarterChannels.Normalize(channel), "", false, null, null, null, null, true, null, null, null, false);

    /// <summary>
    /// Throws only on caller cancellation; any other failure of the release fetch is returned as
    /// the Error half with a null release. The client is disposed after each fetch.
    /// </summary>
    private static async Task<(VerifiedRelease? Release, Exception? Error)> FetchAsync(string url, string key, CancellationToken ct)
    {
        try
        {
            using var releaseClient = new ReleaseClient(new Uri(url), key);
            return (await releaseClient.FetchAsync(ct), null);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception ex)
        {
            return (null, ex);
        }
    }

    /// <summary>
    /// Calls the delegate directly on the reporting thread.
    /// </summary>
    private sealed class InlineProgress<T> : IProgress<T>
    {
        private readonly Action<T> report;

        public InlineProgress(Action<T> report)
        {
            this.report = report;
        }

        public void Report(T value) => report(value);
    }

    /// <summary>TCP connect to the login port; returns the time in ms, or null on failure or timeout.</summary>
    private async Task<int?> PingAsync(string host, int port, CancellationToken ct)
    {
        // The linked source cancels on either the caller's token or the ServerTimeoutMs deadline.
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        cts.CancelAfter(options.ServerTimeoutMs);
        try
        {
            // The measured time includes host name resolution as well as the TCP handshake, since
            // ConnectAsync receives the host name.
            var sw = Stopwatch.StartNew();
            using var tcp = new System.Net.Sockets.TcpClient();
            await tcp.ConnectAsync(host, port, cts.Token);
            return (int)sw.ElapsedMilliseconds;
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // A timeout cancels only the linked token, so it is not rethrown here; it is logged
            // below and turned into null.
            throw;
        }
        catch (Exception ex)
        {
            Log($"ping {host}:{port}: {ex.Message}");
            return null;
        }
    }

    /// <summary>Liczba graczy z endpointu statusu; null jeśli endpoint nie skonfigurowany lub zepsuty.</summary>
    public async Task<string?> PlayersAsync(CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(options.StatusUrl))
        {
            return null;
        }
        try
        {
            using var doc = JsonDocument.Parse(await Http.Value.GetStringAsync(options.StatusUrl, ct));
            var root = doc.RootElement;
            // Accepts either an integer playersOnline at the top level or a players object with an
            // integer online; the flat form is tried first.
            int? online = root.TryGetProperty("playersOnline", out var flat) && flat.TryGetInt32(out var f) ? f
                : root.TryGetProperty("players", out var nested) && nested.ValueKind == JsonValueKind.Object
                  && nested.TryGetProperty("online", out var n) && n.TryGetInt32(out var i) ? i
                : null;
            // Grouping follows the current culture, and commas are then replaced by spaces, so
            // 12345 formatted as 12,345 becomes 12 345.
            return online is null ? null : $"{online:N0} {StarterText.T("graczy")}".Replace(',', ' ');
        }
        catch (Exception ex)
        {
            // Network, HTTP and JSON errors all end as null with a log line.
            Log($"status: {ex.Message}");
            return null;
        }
    }

    /// <summary>Pre-loads an embedded image into the decode cache (UriSource `pack://application:,,,/…`).</summary>
    private static void Preload(string relative)
    {
        try
        {
            var bitmap = new BitmapImage();
            bitmap.BeginInit();
            // The leading slash is trimmed so that "/Assets/x.png" and "Assets/x.png" give the
            // same pack URI.
            bitmap.UriSource = new Uri("pack://application:,,,/" + relative.TrimStart('/'));
            // OnLoad decodes the whole image during EndInit, so load failures surface inside this
            // try.
            bitmap.CacheOption = BitmapCacheOption.OnLoad;
            bitmap.EndInit();
            // Freezing makes the bitmap usable outside the thread-pool thread that created it.
            bitmap.Freeze();
        }
        catch (Exception ex)
        {
            Log($"preload {relative}: {ex.Message}");
        }
    }

    public static string LogPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Dalsavik", "Logs", "starter.log");

    /// <summary>Append-only with a timestamp prefix; rotated at 1 MB, keeping one previous copy.</summary>
    public static void Log(string line)
    {
        // Any I/O failure is swallowed so that logging can never abort the start sequence.
        try
        {
            lock (LogGate)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(LogPath)!);
                // Once the file exceeds 1,048,576 bytes, it replaces any older .previous copy and
                // appending starts a fresh file.
                if (File.Exists(LogPath) && new FileInfo(LogPath).Length > 1_048_576)
                {
                    File.Move(LogPath, LogPath + ".previous", true);
                }
                // Each line starts with a UTC round-trip ISO 8601 timestamp.
                File.AppendAllText(LogPath, $"{DateTimeOffset.UtcNow:O} {line}{Environment.NewLine}");
            }
        }
        catch (Exception)
        {
        }
    }
}
