using System.Windows;
using TelleMex.App.Starter.Services;
using TelleMex.Core;

namespace TelleMex.App.Starter;

/// <summary>Decides between starter and the classic launcher.</summary>
public static class StarterBootstrap
{
    /// <summary>
    /// Stores the normalized channel as the launcher edition unless it is
    /// already the stored one.
    /// </summary>
    public static void SaveChannel(string channel)
    {
        // Failures are logged and never thrown, because this also runs inside the LaunchStarted
        // handler.
        try
        {
            // Normalize before comparing and storing.
            channel = StarterChannels.Normalize(channel);
            var prefs = InstallPreferences.Load();
            // Ignore no-op writes so reopening the launcher is a no-op.
            if (!string.Equals(prefs.LauncherEdition, channel, StringComparison.Ordinal))
                (prefs with { LauncherEdition = channel }).Save();
        }
        catch (Exception ex)
        {
            StarterLoader.Log("save channel: " + ex.Message);
        }
    }

    public static void Run(Application app, string[] args, Func<Window> createMainWindow)
    {
        var options = StarterOptionsFile.Load();
        if (!StarterChannels.ShouldShow(args,
                Environment.GetEnvironmentVariable("DALSAVIK_SKIP_STARTER"),
                options.Enabled,
                Environment.GetEnvironmentVariable("DALSAVIK_STARTER")))
        {
            // The starter is skipped here, but a channel given in args is still persisted.
            var ch = StarterChannels.FromArgs(args);
            if (ch != null) SaveChannel(ch);
            app.Run(createMainWindow());
            return;
        }

        AudioService? sound = null;
        StarterWindowBase starter;
        try
        {
            InstallPreferences prefs;
            try { prefs = InstallPreferences.Load(); }
            catch (Exception ex){
                StarterLoader.Log("settings.json: " + ex.Message);
                // Defaults are used when settings.json cannot be loaded, so the starter can still
                // open.
                prefs = new InstallPreferences(null, true, null, null, null, "classic-860", false, null);
            }
            // An ArgumentException from SetLanguage falls back to "pl" rather than aborting the
            // starter.
            try { UiText.SetLanguage(prefs.Language ?? "pl"); }
            catch (ArgumentException) { UiText.SetLanguage("pl"); }
            var settings = StarterSettings.Load();
            bool allowGlobal = StarterChannels.GlobalSelectable(
                Environment.GetEnvironmentVariable("DALSAVIK_PREVIEW_EDITION"), prefs.LauncherEdition);
            // A channel from args always wins. Only a stored "global" without permission is
            // downgraded to "beta".
            var channel = StarterChannels.FromArgs(args) ?? prefs.ResolvedLauncherEdition;
            if (channel == "global" && !allowGlobal && StarterChannels.FromArgs(args) == null)
            {
                channel = "beta";
            }
            var version = typeof(StarterBootstrap).Assembly.GetName().Version?.ToString(3) ?? "?";
            sound = new AudioService(null);
            var viewModel = new StarterViewModel(settings, channel, version, allowGlobal);
            var context = new StarterContext(settings, options, viewModel, sound, new StarterLoader(options));
            starter = settings.WideLayout ? new StarterWindowWide(context) : new StarterWindow(context);
        }
        catch (Exception ex)
        {
            // A starter failure must never stop the launcher from opening.
            StarterLoader.Log($"starter init failed, opening MainWindow: {ex}");
            // The audio may already exist when a later step throws. It is released before falling
            // back.
            sound?.Dispose();
            app.Run(createMainWindow());
            return;
        }
        // This non-null copy is what the handlers below capture.
        var s = sound;

        app.ShutdownMode = ShutdownMode.OnExplicitShutdown;
        Window? main = null;

        starter.LaunchStarted += (_, e) =>
        {
            // Play and update are the unambiguous signal that this launcher
            // version is the user's flavor; saved even if starting fails.
            SaveChannel(e.Channel);
            StarterHandoff.Set(e.Result, e.Channel, options.HandoffMaxAgeSeconds);
        };
        // Lets MainWindow preload the remembered character while the copy
        // animation is still running (fade only at the end).
        starter.PrepareMainWindow += (_, _) =>
        {
            // The window is built once. On failure main stays null, so Completed tries
            // construction again.
            if (main != null) return;
            try { main = createMainWindow(); }
            catch (Exception ex)
            {
                StarterLoader.Log($"MainWindow ctor (prepare): {ex}");
                main = null;
            }
        };
        starter.Completed += (_, e) =>
        {
            if (main == null)
            {
                try { main = createMainWindow(); }
                catch (Exception ex)
                {
                    StarterLoader.Log($"MainWindow ctor: {ex}");
                    // A second failure disposes audio and shuts down with exit code 1 before
                    // rethrowing.
                    s.Dispose();
                    app.Shutdown(1);
                    throw;
                }
            }
            var target = main;
            // Overlay same size and position, then:
            StarterTransition.PlaceOver(target, starter);
            StarterTransition.PrepareReveal(target, starter.MotionReduced);
            // MainWindow is assigned and shown before the starter closes, so at no point are there
            // zero windows under OnMainWindowClose.
            app.MainWindow = target;
            app.ShutdownMode = ShutdownMode.OnMainWindowClose;
            target.Show();
            target.Activate();
            starter.Close();
            // Disposal is delayed by 2.5 s and runs on a thread-pool thread, not the UI thread.
            _ = Task.Delay(2500).ContinueWith(_ => s.Dispose(), TaskScheduler.Default);
        };
        starter.Cancelled += (_, _) =>
        {
            // Under OnExplicitShutdown, cancelling would otherwise leave the process running with
            // no window.
            s.Dispose();
            app.Shutdown();
        };
        app.Run(starter);
    }
}

/// <summary>
/// Transports starter results into MainWindow. Anything that fails
/// validation is discarded and MainWindow re-verifies the installation
/// from scratch.
/// </summary>
public static class StarterHandoff
{
    /// <summary>
    /// Guards result, Channel and maxAgeSeconds together between Set and TakePlan.
    /// </summary>
    private static readonly object Gate = new();
    private static StarterResult? result;
    /// <summary>
    /// This 120 s default applies only until Set supplies the configured age.
    /// </summary>
    private static int maxAgeSeconds = 120;

    public static string? Channel { get; private set; }

    public static void Set(StarterResult value, string channel, int maxAge)
    {
        lock (Gate)
        {
            result = value;
            Channel = StarterChannels.Normalize(channel);
            maxAgeSeconds = maxAge;
        }
    }

    /// <summary>
    /// Returns the prepared plan exactly once and only while every binding
    /// criterion still matches. <paramref name="clientRoot"/> and
    /// <paramref name="manifestBaseUrl"/> are the launcher's current values.
    /// </summary>
    public static UpdatePlan? TakePlan(string clientRoot, string manifestBaseUrl)
    {
        lock (Gate)
        {
            var current = result;
            // The plan is cleared before any check, so it can be taken at most once even when
            // validation fails. Other fields such as LauncherOutdated are kept.
            result = current == null ? null : current with { Plan = null };
            if (current?.Plan == null || current.PlanManifestUrl == null || current.PlanCreatedUtc == null)
                return null;
            // Roots are compared as full paths, ignoring case.
            if (!string.Equals(Path.GetFullPath(current.ClientRoot), Path.GetFullPath(clientRoot),
                    StringComparison.OrdinalIgnoreCase))
                return null;
            if (StarterOptions.NormalizeUrl(current.PlanManifestUrl) != StarterOptions.NormalizeUrl(manifestBaseUrl))
                return null;
            // For example, with maxAge 120, a plan created 121 s ago is rejected.
            if (DateTimeOffset.UtcNow - current.PlanCreatedUtc.Value.ToUniversalTime() >
                TimeSpan.FromSeconds(maxAgeSeconds))
                return null;
            return current.Plan;
        }
    }

    /// <summary>Whether the starter reported a newer launcher build.</summary>
    public static bool LauncherOutdated => result?.LauncherOutdated ?? false;
}
