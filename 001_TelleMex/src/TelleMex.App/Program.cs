/*
 * Entry point of the launcher. It installs a crash logger, hands control to Velopack's install and
 * update hooks, and applies a forced preview language. It then checks the arguments for a series
 * of test and tool modes, each of which runs to completion and returns without starting the normal
 * launcher: a two-step self-update test (the first step restarts into the second), an asset
 * export, off-screen renders to PNG that use Settle, a stream-hub lifecycle test that uses
 * FindButton, an edition visibility check and a memory probe. When no mode matches, it takes a
 * machine-wide single-instance lock, optionally saves install preferences from the command line,
 * polls for activation requests from other launchers, and passes the Application to
 * StarterBootstrap.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Velopack;
using TelleMex.Core;

namespace TelleMex.App;

public static class Program
{
    [STAThread]
    public static void Main(string[] args)
    {
        // CRITICAL: always write crash logs even if we crash before WPF starts.
        AppDomain.CurrentDomain.UnhandledException += (_, e) =>
        {
            // Only Exception objects are logged; any other thrown object passes through without a
            // crash log.
            if (e.ExceptionObject is Exception ex) CrashLog.Write(ex);
        };

        // Velopack: must be first thing after AppDomain handler. Hooks Update.exe
        // lifecycle (install/uninstall/update/restart).
        VelopackApp.Build().SetAutoApplyOnStartup(false).Run();

        // This runs before every mode, so a render mode invoked as "--render-preview out.png en"
        // picks up its language from the third argument. That is why the render modes accept two
        // or three arguments.
        ApplyPreviewLanguage(args);

        // Runs after a QA self-update restart: records the new version in the
        // report file, only inside an isolated portable copy.
        if (args.Length == 3 && args[0] == "--qa-update-complete")
        {
            // The QA root is the parent of the install directory. Both QA modes refuse to run
            // unless that path contains "self-update-qa" (case-insensitive) and holds a
            // ".portable" marker file. The check throws before anything is written.
            var qaRoot = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, ".."));
            if (!qaRoot.Contains("self-update-qa", StringComparison.OrdinalIgnoreCase) ||
                !File.Exists(Path.Combine(qaRoot, ".portable"))) throw new InvalidOperationException("QA requires isolated portable copy");
            // args[1] is the report path and args[2] the previous version. Both come from the
            // restart arguments that RunQaUpdate passes to ApplyUpdatesAndRestart, which is why
            // this branch expects exactly three arguments.
            File.WriteAllText(args[1], JsonSerializer.Serialize(new
            {
                Version = Assembly.GetExecutingAssembly().GetName().Version?.ToString(),
                Previous = args[2],
                Path = AppContext.BaseDirectory,
                Portable = true
            }));
            return;
        }
        // Synthetic self-update run in an isolated portable copy: fetch and stage
        // the signed release, then let Velopack apply it and restart.
        if (args.Length == 4 && args[0] == "--qa-self-update")
        {
            var qaRoot = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, ".."));
            if (!qaRoot.Contains("self-update-qa", StringComparison.OrdinalIgnoreCase) ||
                !File.Exists(Path.Combine(qaRoot, ".portable"))) throw new InvalidOperationException("QA requires isolated portable copy");
            // args[1] is the update source URI, args[2] the state location and args[3] the report
            // path. On failure the exception text goes to the report path plus ".error", and the
            // rethrow still makes the process fail.
            try { RunQaUpdate(args[1], args[2], args[3]).GetAwaiter().GetResult(); }
            catch (Exception ex) { File.WriteAllText(args[3] + ".error", ex.ToString()); throw; }
            return;
        }
        // Asset exporter: render the bundled design assets and exit.
        if (args.Length == 2 && args[0] == "--export-assets")
        {
            var app = new Application();
            DesignExporter.Export(new MainWindow(), args[1]);
            app.Shutdown();
            return;
        }

        // Account snapshot test mode: renders the window content to a PNG
        // without any user interaction.
        if (args.Length is 2 or 3 && args[0] == "--render-account")
        {
            var app = new Application();
            var w = new MainWindow();
            // Detaching the content lets the card be measured and rendered as a root element
            // without showing the window. Copying the window's resources keeps resource lookups
            // working. The explicit foreground supplies the text colour that would otherwise be
            // inherited from the window.
            var card = (FrameworkElement)w.Content!;
            w.Content = null;
            card.Resources = w.Resources;
            TextElement.SetForeground(card, new SolidColorBrush(
                Color.FromRgb(0xEB, 0xD7, 0xB0)));
            // Here the preview state is applied after the content is detached. The
            // --render-preview branch applies it before detaching.
            w.PreviewAccount();
            card.Measure(new Size(w.Width, w.Height));
            card.Arrange(new Rect(0, 0, w.Width, w.Height));
            card.UpdateLayout();
            // Settle pumps the dispatcher so queued layout, bindings and animations complete
            // before the bitmap is captured.
            Settle(card);
            // The bitmap is twice the window size in pixels at 192 DPI, which is double the 96 DPI
            // WPF baseline. For example, a 1000 by 600 window produces a 2000 by 1200 pixel PNG at
            // the same logical size.
            var bmp = new RenderTargetBitmap(
                (int)w.Width * 2, (int)w.Height * 2, 192, 192,
                PixelFormats.Pbgra32);
            bmp.Render(card);
            var png = new PngBitmapEncoder();
            png.Frames.Add(BitmapFrame.Create(bmp));
            using (var fs = File.Create(Path.GetFullPath(args[1])))
            {
                png.Save(fs);
            }
            app.Shutdown();
            return;
        }

        // Character-screen test mode, same pattern as --render-account,
        // optionally at minimum window size or with the form shown.
        if (args.Length is 2 or 3 && args[0] == "--render-characters")
        {
            var app = new Application();
            var w = new MainWindow();
            // The minimum-size variant resizes the window before its content is detached, so
            // measure and arrange below use MinWidth and MinHeight.
            if (Environment.GetEnvironmentVariable("DALSAVIK_PREVIEW_MIN_SIZE") == "1")
            {
                w.Width = w.MinWidth;
                w.Height = w.MinHeight;
            }
            var world = (FrameworkElement)w.Content!;
            w.Content = null;
            world.Resources = w.Resources;
            TextElement.SetForeground(world, new SolidColorBrush(
                Color.FromRgb(0xEB, 0xD7, 0xB0)));
            // Setting DALSAVIK_PREVIEW_FORM to "1" renders the character screen with its form
            // shown.
            w.PreviewCharacters(
                Environment.GetEnvironmentVariable("DALSAVIK_PREVIEW_FORM") == "1");
            world.Measure(new Size(w.Width, w.Height));
            world.Arrange(new Rect(0, 0, w.Width, w.Height));
            world.UpdateLayout();
            Settle(world);
            var bmp = new RenderTargetBitmap(
                (int)w.Width * 2, (int)w.Height * 2, 192, 192,
                PixelFormats.Pbgra32);
            bmp.Render(world);
            var png = new PngBitmapEncoder();
            png.Frames.Add(BitmapFrame.Create(bmp));
            using (var fs = File.Create(Path.GetFullPath(args[1])))
            {
                png.Save(fs);
            }
            app.Shutdown();
            return;
        }

        // World snapshot test mode (no UI clicks on the live process, same
        // pattern as --render-account).
        if (args.Length is 2 or 3 && args[0] == "--render-preview")
        {
            var app = new Application();
            var w = new MainWindow();
            if (Environment.GetEnvironmentVariable("DALSAVIK_PREVIEW_TEXT") == "1")
            {
                // This fills the quick-login fields with fixed text so the render shows populated
                // inputs.
                w.QuickEmail.Text = "gracz@game.example";
                w.QuickPassword.Password = "Abcd1234!";
            }
            w.PreviewWorld();
            var world = (FrameworkElement)w.Content!;
            w.Content = null;
            world.Resources = w.Resources;
            TextElement.SetForeground(world, new SolidColorBrush(
                Color.FromRgb(0xEB, 0xD7, 0xB0)));
            world.Measure(new Size(w.Width, w.Height));
            world.Arrange(new Rect(0, 0, w.Width, w.Height));
            world.UpdateLayout();
            Settle(world);
            var bmp = new RenderTargetBitmap(
                (int)w.Width * 2, (int)w.Height * 2, 192, 192,
                PixelFormats.Pbgra32);
            bmp.Render(world);
            var png = new PngBitmapEncoder();
            png.Frames.Add(BitmapFrame.Create(bmp));
            using (var fs = File.Create(Path.GetFullPath(args[1])))
            {
                png.Save(fs);
            }
            app.Shutdown();
            return;
        }

        // Wheel test mode, optionally with the premium state.
        if (args.Length is 2 or 3 && args[0] == "--render-wheel")
        {
            var app = new Application();
            var w = new MainWindow();
            // The premium flag is read from the environment, and the wheel is rendered in the
            // premium state only when it equals "1".
            var havePremium = Environment.GetEnvironmentVariable("DALSAVIK_PREVIEW_PREMIUM") == "1";
            var card = (FrameworkElement)w.Content!;
            w.Content = null;
            card.Resources = w.Resources;
            TextElement.SetForeground(card, new SolidColorBrush(
                Color.FromRgb(0xEB, 0xD7, 0xB0)));
            w.PreviewWheel(havePremium);
            card.Measure(new Size(w.Width, w.Height));
            card.Arrange(new Rect(0, 0, w.Width, w.Height));
            card.UpdateLayout();
            Settle(card);
            var bmp = new RenderTargetBitmap(
                (int)w.Width * 2, (int)w.Height * 2, 192, 192,
                PixelFormats.Pbgra32);
            bmp.Render(card);
            var png = new PngBitmapEncoder();
            png.Frames.Add(BitmapFrame.Create(bmp));
            using (var fs = File.Create(Path.GetFullPath(args[1])))
            {
                png.Save(fs);
            }
            app.Shutdown();
            return;
        }

        // TV in-process lifecycle test: stream start/stop x100 and tab
        // switches, assert the shared instance stops cleanly.
        if (args.Length == 1 && args[0] == "--qa-tv-lifecycle")
        {
            var app = new Application();
            // The hub is laid out at a fixed 1100 by 550 each cycle so its buttons exist in the
            // visual tree before they are searched for.
            using var hub = new StreamHub();
            for (var i = 0; i < 100; i++)
            {
                // Even cycles start in "pl" and odd cycles in "en", so the 100 cycles alternate
                // languages 50 times each.
                hub.StartAsync(i % 2 == 0 ? "pl" : "en").GetAwaiter().GetResult();
                hub.Measure(new Size(1100, 550));
                hub.Arrange(new Rect(0, 0, 1100, 550));
                hub.UpdateLayout();
                foreach (var label in new[] { "Kick", "Twitch", "Wszyscy", "All" })
                {
                    // Each label is clicked through a raised Click event. A label with no matching
                    // button is skipped by the null-conditional, so a missing tab does not fail
                    // the run.
                    FindButton(hub, label)?.RaiseEvent(new RoutedEventArgs(
                        Button.ClickEvent));
                }
                hub.Stop();
            }
            hub.Dispose();
            // This start and stop after Dispose exercises the shared instance once it has been
            // disposed. The success line is printed only if no exception escapes.
            hub.StartAsync("pl").GetAwaiter().GetResult();  // use-after-dispose guard
            hub.Stop();
            Console.WriteLine("TV lifecycle: 100 cycles passed");
            app.Shutdown();
            return;
        }

        // Beta edition check: old-edition controls must not be visible,
        // the core controls must be.
        if (args.Length >= 1 && args[0] == "--qa-edition-beta")
        {
            // The edition variable must be set before MainWindow is constructed so that the window
            // builds its beta layout.
            Environment.SetEnvironmentVariable("DALSAVIK_PREVIEW_EDITION", "beta");
            var app = new Application();
            var window = new MainWindow();
            window.PreviewCharacters();
            window.UpdateLayout();
            Settle(window);
            var errors = new List<string>();
            void MustHide(string name)
            {
                // A name that FindName cannot resolve, or that is not a UIElement, counts as
                // hidden. Only a resolved element that is visible is reported.
                if (window.FindName(name) is UIElement el &&
                    el.Visibility == Visibility.Visible)
                {
                    errors.Add(name + " visible");
                }
            }
            void MustShow(string name)
            {
                // Here a missing name is an error, just like a collapsed or hidden element.
                if (window.FindName(name) is not UIElement el ||
                    el.Visibility != Visibility.Visible)
                {
                    errors.Add(name + " hidden");
                }
            }
            foreach (var hidden in new[]
                     {
                         "NavWiki", "NavMap", "LeftRulesButton", "NavSettings",
                         "LeftCasinoButton", "FuncDonateButton", "HeaderCasinoButton",
                         "EditionSwitchPanel"
                     })
            {
                MustHide(hidden);
            }
            foreach (var shown in new[]
                     {
                         "NavHome", "NavAccount", "PlayButton", "ChatDock",
                         "RightProfileCard", "HeroDrawerHost", "LoadStageRow"
                     })
            {
                MustShow(shown);
            }
            // The welcome card is reported as collapsed only when both its declared Width and its
            // rendered ActualWidth are under 300.
            if (window.FindName("HeroDrawerHost") is FrameworkElement welcomeCard &&
                welcomeCard.Width < 300 && welcomeCard.ActualWidth < 300)
            {
                errors.Add("welcome side card collapsed");
            }
            if (errors.Count == 0)
            {
                Console.WriteLine("QA-EDITION-BETA OK");
            }
            else
            {
                Console.Error.WriteLine(string.Join("; ", errors));
                // A nonzero exit code lets a calling script detect failure, because the errors
                // appear only on standard error.
                Environment.ExitCode = 1;
            }
            app.Shutdown();
            return;
        }

        // In-process memory guard: repeat the character preview and record
        // private memory and handle peaks.
        if (args.Length >= 1 && args[0] == "--qa-memory")
        {
            var cycles = 40;
            // The cycle count defaults to 40. Only values from 1 to 200 replace it, so "0", "500"
            // or a non-number all keep 40.
            if (args.Length >= 2 && int.TryParse(args[1], out var parsed) &&
                parsed is > 0 and <= 200)
            {
                cycles = parsed;
            }
            var app = new Application();
            var window = new MainWindow();
            var process = Process.GetCurrentProcess();
            long maxPrivate = 0;
            var maxHandles = 0;
            for (var cycle = 0; cycle < cycles; cycle++)
            {
                window.PreviewCharacters();
                window.UpdateLayout();
                Settle(window);
                // Refresh is required because Process caches its counters. Without it, every cycle
                // would compare the same stale values.
                process.Refresh();
                if (process.PrivateMemorySize64 > maxPrivate)
                {
                    maxPrivate = process.PrivateMemorySize64;
                }
                if (process.HandleCount > maxHandles)
                {
                    maxHandles = process.HandleCount;
                }
            }
            // Collecting, waiting for finalizers and collecting again also reclaims objects
            // released by finalizers, so the final reading shows memory that is actually retained,
            // next to the peaks.
            GC.Collect();
            GC.WaitForPendingFinalizers();
            GC.Collect();
            process.Refresh();
            // Byte counts are divided by 1048576 to give mebibytes with one decimal place. For
            // example, 52428800 private bytes prints as privateMB=50.0.
            var evidence = $"QA-MEMORY cycles={cycles} privateMB="
                + $"{process.PrivateMemorySize64 / 1048576.0:0.0} peakMB="
                + $"{maxPrivate / 1048576.0:0.0} handles="
                + $"{process.HandleCount} peakHandles={maxHandles}";
            // AppContext.BaseDirectory, never Environment.CurrentDirectory:
            // subprocess cwd/env inheritance from CI is not trusted.
            File.WriteAllText(
                args.Length >= 3 ? args[2] : Path.Combine(AppContext.BaseDirectory, "qa-memory.txt"),
                evidence + Environment.NewLine);
            Console.WriteLine(evidence);
            app.Shutdown();
            return;
        }

        // Acquire has three outcomes. It returns an instance that owns the lock, returns null when
        // the lock is not obtained, or throws UnauthorizedAccessException, which the launcher
        // reports as an instance running in another Windows session.
        LauncherInstance? instance;
        try
        {
            // One launcher at a time (machine-wide named mutex).
            instance = LauncherInstance.Acquire("Global\\TelleMex.v2");
        }
        catch (UnauthorizedAccessException)
        {
            System.Windows.MessageBox.Show(
                "Launcher Dalsavik jest juz uruchomiony w innej sesji Windows.",
                "Dalsavik");
            return;
        }
        if (instance is null)
        {
            // A null instance ends the process silently, without opening any window.
            return;
        }
        // The using declaration keeps the instance alive until Main returns, which is after the
        // application run below. The lock is therefore held for the whole session.
        using var launcherLifetime = instance;

        // "--client-dir" must be followed by a value. Auto-update stays on unless "--auto-update"
        // is immediately followed by exactly "false". A trailing "--auto-update" with no value, or
        // any other value, leaves it true.
        var clientDirIndex = Array.IndexOf(args, "--client-dir");
        if (clientDirIndex >= 0 && clientDirIndex + 1 < args.Length)
        {
            var autoUpdateIndex = Array.IndexOf(args, "--auto-update");
            (InstallPreferences.Load() with
            {
                ClientDirectory = InstallPreferences.ValidateDirectory(
                    args[clientDirIndex + 1]),
                AutoUpdate = autoUpdateIndex < 0
                    || autoUpdateIndex + 1 >= args.Length
                    || args[autoUpdateIndex + 1] != "false"
            }).Save();
        }

        // Activation requests from a second launcher bring the primary
        // window forward.
        var activationTimer = new System.Windows.Threading.DispatcherTimer
        {
            Interval = TimeSpan.FromMilliseconds(300)
        };
        // The timer belongs to this thread's dispatcher, so it ticks only while that dispatcher is
        // pumping, which is inside the bootstrap run below. Each tick polls the instance for an
        // activation request.
        activationTimer.Tick += (_, _) =>
        {
            if (!instance.ActivationRequested())
            {
                return;
            }
            // A request that arrives before the main window exists is ignored at that tick.
            var primary = System.Windows.Application.Current?.MainWindow;
            if (primary is null)
            {
                return;
            }
            primary.Show();
            // Show and Activate alone do not restore a minimized window, so the state is reset to
            // Normal first.
            if (primary.WindowState == System.Windows.WindowState.Minimized)
            {
                primary.WindowState = System.Windows.WindowState.Normal;
            }
            primary.Activate();
        };
        activationTimer.Start();

        var application = new Application();
        // Marking the exception handled keeps the launcher running after the error is logged and
        // shown, instead of letting the dispatcher terminate the process.
        application.DispatcherUnhandledException += (s, e) =>
        {
            CrashLog.Write(e.Exception);
            System.Windows.MessageBox.Show(e.Exception.Message, "Dalsavik");
            e.Handled = true;
        };
        try
        {
            TelleMex.App.Starter.StarterBootstrap.Run(
                application, args, () => new MainWindow());
        }
        finally
        {
            // The finally block stops the timer however the bootstrap run ends.
            activationTimer.Stop();
        }
    }

    /// <summary>
    /// The first argument that is exactly "pl" or "en" wins. Otherwise DALSAVIK_PREVIEW_LANG is
    /// used when it holds one of those values. Any other value leaves ForcedPreviewLanguage
    /// untouched.
    /// </summary>
    private static void ApplyPreviewLanguage(string[] args)
    {
        foreach (var argument in args)
        {
            if (argument is "pl" or "en")
            {
                MainWindow.ForcedPreviewLanguage = argument;
                return;
            }
        }
        var environmentValue = Environment.GetEnvironmentVariable("DALSAVIK_PREVIEW_LANG");
        if (environmentValue is "pl" or "en")
        {
            MainWindow.ForcedPreviewLanguage = environmentValue;
        }
    }

    /// <summary>
    /// Settle pushes a nested dispatcher frame that keeps processing queued work until the timer
    /// clears Continue. The wait defaults to 450 ms, and DALSAVIK_PREVIEW_SETTLE_MS can replace it
    /// with a value from 1 to 8000. A final UpdateLayout catches changes made during that wait.
    /// </summary>
    private static void Settle(FrameworkElement surface)
    {
        var frame = new System.Windows.Threading.DispatcherFrame();
        var delay = 450;
        // The settle delay can be overridden for preview renders.
        if (int.TryParse(
                Environment.GetEnvironmentVariable("DALSAVIK_PREVIEW_SETTLE_MS"),
                out var configuredDelay) &&
            configuredDelay is > 0 and <= 8000)
        {
            delay = configuredDelay;
        }
        var timer = new System.Windows.Threading.DispatcherTimer
        {
            Interval = TimeSpan.FromMilliseconds(delay)
        };
        timer.Tick += (_, _) =>
        {
            timer.Stop();
            frame.Continue = false;
        };
        timer.Start();
        System.Windows.Threading.Dispatcher.PushFrame(frame);
        surface.UpdateLayout();
    }

    /// <summary>
    /// FindButton searches the visual tree depth-first and returns the first Button whose Content
    /// is a string exactly equal to the label. Buttons with non-string content, or labels that
    /// differ in case, never match.
    /// </summary>
    private static System.Windows.Controls.Button? FindButton(
        DependencyObject parent, string label)
    {
        if (parent is System.Windows.Controls.Button button &&
            button.Content is string text &&
            text == label)
        {
            return button;
        }
        for (var i = 0; i < System.Windows.Media.VisualTreeHelper.GetChildrenCount(parent); i++)
        {
            var found = FindButton(
                System.Windows.Media.VisualTreeHelper.GetChild(parent, i), label);
            if (found is not null)
            {
                return found;
            }
        }
        return null;
    }

    private static async Task RunQaUpdate(string source, string state, string report)
    {
        // The Application is created first so that the pack URI used for the embedded public key
        // can be resolved.
        var app = new Application();
        using var input = Application.GetResourceStream(
            new Uri("pack://application:,,,/Assets/ClientPublic.pem")).Stream;
        using var reader = new StreamReader(input);
        using var self = new LauncherSelfUpdate(
            new Uri(source), reader.ReadToEnd(), null);
        // The fetch step gets a signed release from the source URI and verifies it with the
        // embedded public key. The stage step then writes it locally and returns the root that
        // serves as Velopack's feed.
        var signed = await self.FetchAsync().ConfigureAwait(false);
        var localRoot = await self.StageAsync(signed, state, null).ConfigureAwait(false);
        // Exercise Velopack against the locally staged feed.
        var manager = new Velopack.UpdateManager(
            localRoot, null, null);
        // A null result from the update check means the staged feed offers no newer release, which
        // this test treats as a failure.
        var update = await manager.CheckForUpdatesAsync().ConfigureAwait(false)
            ?? throw new InvalidOperationException("QA update not found");
        await manager.DownloadUpdatesAsync(update).ConfigureAwait(false);
        // The restart arguments are exactly the three that the "--qa-update-complete" branch
        // expects. They make the updated process write its report with the staged release version
        // recorded as the previous version.
        manager.ApplyUpdatesAndRestart(
            update.TargetFullRelease,
            ["--qa-update-complete", report, signed.Release.Version]);
    }
}
