using System.ComponentModel;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;

namespace TelleMex.App.Starter;

/// <summary>Kanał wybrany przy starcie i wynik etapów startera, który przejmie MainWindow.</summary>
public sealed class StarterLaunchEventArgs(string channel, StarterResult result) : EventArgs
{
    public string Channel { get; } = channel;
    public StarterResult Result { get; } = result;
}

/// <summary>
/// Wspólna logika okien startera (pionowego i szerokiego): etapy <see cref="StarterLoader"/> w modelu widoku,
/// panele według fazy (w XAML), wideo tła i bramy, wybór kanału, ponowienie, start i przekazanie do MainWindow.
/// </summary>
public abstract class StarterWindowBase : Window
{
    /// <summary>
    /// Cancelled on close and linked into every stage run and the players request.
    /// </summary>
    private readonly CancellationTokenSource closing = new();
    private StarterContext? context;
    private CancellationTokenSource? run;
    /// <summary>
    /// Makes Completed fire at most once. It also tells OnClosed whether to raise Cancelled.
    /// </summary>
    private bool completed;

    /// <summary>Nazwa pętli tła (bez rozszerzenia) w Assets/Starter/video obok exe.</summary>
    protected abstract string BackgroundVideo { get; }

    /// <summary>Nazwa wideo otwarcia bramy odtwarzanego po "Graj".</summary>
    protected abstract string GateVideoName { get; }

    public event EventHandler<StarterLaunchEventArgs>? LaunchStarted;
    public event EventHandler? PrepareMainWindow;
    public event EventHandler? Completed;
    public event EventHandler? Cancelled;

    /// <summary>Ograniczone animacje: ustawienie gracza albo animacje wyłączone w systemie.</summary>
    public bool MotionReduced => context?.ViewModel.ReducedMotion == true || !SystemParameters.ClientAreaAnimation;

    private StarterViewModel ViewModel => context!.ViewModel;

    protected void Attach(StarterContext ctx)
    {
        context = ctx;
        DataContext = ctx.ViewModel;
        ctx.Audio.Apply(ctx.ViewModel.IsMuted, ctx.ViewModel.Volume);
        // Ustawienia zapisuje sam model widoku (StarterSettings.SaveSafe); okno stosuje je do dźwięku i animacji.
        ctx.ViewModel.PropertyChanged += OnViewModelChanged;
        ctx.ViewModel.LaunchRequested += (_, _) => Launch();
        ctx.ViewModel.RetryRequested += (_, _) =>
        {
            ctx.ViewModel.ResetForRetry();
            Start();
        };
        // Bez wyniku etapów: oba kanały do wyboru, a MainWindow sprawdzi instalację od zera.
        ctx.ViewModel.ContinueAnywayRequested += (_, _) => ctx.ViewModel.SetReady(StarterLoader.Offline(ctx.ViewModel.SelectedChannel));
        ctx.ViewModel.ShowDetailsRequested += (_, _) => OpenLog();
        MouseLeftButtonDown += (_, e) =>
        {
            if (e.ButtonState == MouseButtonState.Pressed) DragMove();
        };
        Loaded += (_, _) =>
        {
            StarterLocalizer.Apply(this);
            // The background video starts before ApplyMotion, because ApplyMotion only pauses or
            // plays a video that already has a Source.
            PlayVideo("BgVideo", BackgroundVideo, true);
            ApplyMotion();
            Intro();
            // Intro runs before Start, so the stages begin while the Intro phase is shown.
            Start();
            // The players request runs without being awaited. A null result leaves the text unset.
            _ = ShowPlayersAsync();
        };
    }

    /// <summary>
    /// Cancels and disposes the previous run, so only the latest run reaches SetReady or SetError.
    /// This is async void, so every exception has to be caught here.
    /// </summary>
    private async void Start()
    {
        run?.Cancel();
        run?.Dispose();
        var cts = run = CancellationTokenSource.CreateLinkedTokenSource(closing.Token);
        var vm = ViewModel;
        var fullScan = vm.FullScan;
        // A cancellation caused by a retry or by closing is silent. An OperationCanceledException
        // whose token was not cancelled is reported as Unexpected.
        try
        {
            var result = await context!.Loader.RunAsync(vm.SelectedChannel, fullScan, new Progress<StarterProgress>(vm.Report), cts.Token);
            // The full-scan flag is cleared only after a successful run, so a failed or cancelled
            // scan repeats on the next start.
            if (fullScan) vm.FullScan = false;
            vm.SetReady(result);
        }
        catch (OperationCanceledException) when (cts.IsCancellationRequested)
        {
        }
        catch (StarterStageException ex)
        {
            StarterLoader.Log($"{ex.Code}: {ex.InnerException?.Message}");
            vm.SetError(ex);
        }
        catch (Exception ex)
        {
            StarterLoader.Log($"starter: {ex}");
            vm.SetError(new StarterStageException(StarterErrors.Unexpected, ex));
        }
    }

    private async Task ShowPlayersAsync()
    {
        var players = await context!.Loader.PlayersAsync(closing.Token);
        if (players != null) ViewModel.PlayersText = players;
    }

    private void OnViewModelChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName is nameof(StarterViewModel.IsMuted) or nameof(StarterViewModel.Volume))
            context!.Audio.Apply(ViewModel.IsMuted, ViewModel.Volume);
        else if (e.PropertyName == nameof(StarterViewModel.ReducedMotion))
            ApplyMotion();
    }

    private void ApplyMotion()
    {
        if (FindName("Embers") is EmberField embers) embers.IsRunning = !MotionReduced;
        if (FindName("BgVideo") is MediaElement bg && bg.Source != null)
        {
            if (MotionReduced) bg.Pause();
            else bg.Play();
        }
    }

    /// <summary>Logo rośnie, a interfejs się pojawia; etapy startu biegną już w tle.</summary>
    private void Intro()
    {
        // Skipped when the player turned the intro off, when motion is reduced, or when there is
        // no LogoScale element. If the stages finish or fail within the 900 ms, that phase is kept
        // and not reset to Idle.
        if (ViewModel.SkipIntro || MotionReduced || FindName("LogoScale") is not ScaleTransform scale) return;
        ViewModel.Phase = StarterPhase.Intro;
        var ease = new CubicEase { EasingMode = EasingMode.EaseOut };
        var grow = new DoubleAnimation(0.85, 1, TimeSpan.FromMilliseconds(900)) { EasingFunction = ease };
        grow.Completed += (_, _) =>
        {
            if (ViewModel.Phase == StarterPhase.Intro) ViewModel.Phase = StarterPhase.Idle;
        };
        scale.BeginAnimation(ScaleTransform.ScaleXProperty, grow);
        scale.BeginAnimation(ScaleTransform.ScaleYProperty, grow);
        if (FindName("LogoShift") is TranslateTransform shift)
            shift.BeginAnimation(TranslateTransform.YProperty, new DoubleAnimation(24, 0, TimeSpan.FromMilliseconds(900)) { EasingFunction = ease });
        if (FindName("UiLayer") is UIElement ui)
            ui.BeginAnimation(OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(900)));
    }

    /// <summary>Odtwarza wideo, jeśli plik istnieje; zwraca, czy ruszyło.</summary>
    private bool PlayVideo(string element, string name, bool loop)
    {
        // Looks for the file next to the exe. A missing file or element returns false with nothing
        // changed, so the caller takes its fallback.
        var path = Path.Combine(AppContext.BaseDirectory, "Assets", "Starter", "video", name + ".mp4");
        if (!File.Exists(path) || FindName(element) is not MediaElement media) return false;
        media.MediaFailed += (_, e) => StarterLoader.Log($"video {name}: {e.ErrorException?.Message}");
        if (loop)
        {
            // Loops by rewinding on MediaEnded.
            media.MediaEnded += (_, _) =>
            {
                media.Position = TimeSpan.Zero;
                media.Play();
            };
        }
        media.Source = new Uri(path);
        media.Visibility = Visibility.Visible;
        media.Play();
        return true;
    }

    private void Launch()
    {
        var vm = ViewModel;
        // Raised before any animation, so listeners get the channel and result on the
        // reduced-motion path too.
        LaunchStarted?.Invoke(this, new StarterLaunchEventArgs(vm.SelectedChannel, vm.Result));
        context!.Audio.Play("gate_open");
        if (MotionReduced)
        {
            Finish();
            return;
        }
        if (FindName("UiLayer") is UIElement ui)
            ui.BeginAnimation(OpacityProperty, new DoubleAnimation(0, TimeSpan.FromMilliseconds(300)));
        // Finish runs when the gate video ends, fails, or after 8 s, whichever comes first.
        // Finish's guard makes the later calls harmless.
        if (PlayVideo("GateVideo", GateVideoName, false) && FindName("GateVideo") is MediaElement gate)
        {
            gate.MediaEnded += (_, _) => Finish();
            gate.MediaFailed += (_, _) => Finish();
            var fallback = new DispatcherTimer { Interval = TimeSpan.FromSeconds(8) };
            fallback.Tick += (_, _) =>
            {
                fallback.Stop();
                Finish();
            };
            fallback.Start();
        }
        else if (FindName("Flash") is UIElement flash)
        {
            // Without a gate video, a 450 ms flash fade ends the transition.
            var fade = new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(450));
            fade.Completed += (_, _) => Finish();
            flash.BeginAnimation(OpacityProperty, fade);
        }
        else
        {
            // With no gate video and no flash, Completed fires without PrepareMainWindow ever
            // being raised. The reduced-motion path does the same.
            Finish();
            return;
        }
        // MainWindow powstaje, gdy animacja już trwa (po pierwszych klatkach).
        Dispatcher.InvokeAsync(() => PrepareMainWindow?.Invoke(this, EventArgs.Empty), DispatcherPriority.Background);
    }

    private void Finish()
    {
        if (completed) return;
        completed = true;
        Completed?.Invoke(this, EventArgs.Empty);
    }

    private static void OpenLog()
    {
        try
        {
            if (File.Exists(StarterLoader.LogPath))
                Process.Start(new ProcessStartInfo(StarterLoader.LogPath) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            StarterLoader.Log($"details: {ex.Message}");
        }
    }

    protected void OnLaunchClick(object sender, RoutedEventArgs e)
    {
        // Checks CanExecute, so the click does nothing outside Ready or for an unavailable
        // channel.
        if (ViewModel.LaunchCommand.CanExecute(null)) ViewModel.LaunchCommand.Execute(null);
    }

    protected void OnMinimize(object sender, RoutedEventArgs e) => WindowState = WindowState.Minimized;

    protected void OnClose(object sender, RoutedEventArgs e) => Close();

    protected override void OnClosed(EventArgs e)
    {
        // Cancelled first, so running stages and the players request stop. Cancelled is raised
        // only if Completed never fired.
        closing.Cancel();
        base.OnClosed(e);
        if (!completed) Cancelled?.Invoke(this, EventArgs.Empty);
    }
}
