/*
 * Checks, installs and launches the game client from the main window, and keeps the window's
 * controls in step with that work. CheckAsync scans for updates (or takes a plan handed over on
 * the first run), may install on first run, then shows either Ready or Available. PrimaryClick
 * either installs a pending plan or confirms the device and session, reserves a launch, starts the
 * client and hands the process to WaitForClientAsync, which runs a new check once the client
 * exits. The shared fields busy, running, plan and operation link these steps: Busy and ApplyGate
 * work out the play button from them, and each operation ends in a finally that clears busy and
 * applies the gate again. The remaining methods animate overlays and views and refresh the account
 * UI after session changes.
 */
using System.Security.Cryptography;
using System.Net.Http;
using System.Net.Http.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using System.Net.Sockets;
using System.Text.Json;
using System.Diagnostics;
using System.IO;
using Shapes = System.Windows.Shapes;
using TelleMex.Core;
using TelleMex.App.Diagnostics;
using TelleMex.App.Navigation;
using TelleMex.App.Services;
using TelleMex.App.State;
using TelleMex.App.Starter;

namespace TelleMex.App;

public partial class MainWindow : System.Windows.Window
{
    /// <summary>
    /// Builds the base environment variables for the client process. It reuses the cached device
    /// task and reports again once if the result is null. A report that is not fresh is sent again,
    /// and the result is cached as a completed task so later calls reuse it. Each wait is limited:
    /// 20 seconds per report and 15 for the resend, and WaitAsync throws TimeoutException when the
    /// time runs out.
    /// </summary>
    private async Task<Dictionary<string,string>> ClientEnvironmentAsync(CancellationToken ct)
    {
        if(device is null)device=ReportDeviceAsync();
        var report=await device.WaitAsync(TimeSpan.FromSeconds(20),ct);
        // The second attempt runs only when the first attempt completes with null; an exception or
        // a timeout from the first wait propagates instead.
        if(report is null){device=ReportDeviceAsync();report=await device.WaitAsync(TimeSpan.FromSeconds(20),ct);}
        if(report is not null && !report.Fresh)
            {report=await DeviceInfo.SendAsync(report.Report,DeviceEndpoint,ct).WaitAsync(TimeSpan.FromSeconds(15),ct);
            device=Task.FromResult(report);}
        // The method refuses to continue when there is no token or the report is still stale, even
        // after a successful resend.
        if(string.IsNullOrEmpty(report?.DeviceToken) || !report.Fresh)throw new InvalidOperationException("Nie mozna potwierdzic urzadzenia. Uruchomienie gry zablokowane.");
        // Launch validation runs only after the device check passes, and the auth UI is refreshed
        // before its failure is thrown.
        var gate=await auth.ValidateForLaunchAsync(ct);
        if(!gate.Ok){UpdateAuthUi();throw new InvalidOperationException(gate.Message);}
        // Holds only the device token and asset profile; PrimaryClick adds the account, the
        // character and the launch keys on top of these.
        return new()
        {
            ["DALSAVIK_DEVICE_TOKEN"]=report.DeviceToken,
            ["DALSAVIK_ASSET_PROFILE"]=preferences.ResolvedProfileId,
        };
    }
    /// <summary>
    /// Returns false when the dialog is cancelled, with nothing changed. Otherwise it saves the new
    /// directory and auto-update choice, then rebuilds the updater for the new root. root must be
    /// assigned before the updater is constructed. plan is cleared so that the next action rescans
    /// the new location.
    /// </summary>
    private bool ChooseDirectory()
    {
        var options=new InstallOptionsWindow(root,preferences.AutoUpdate,preferences.Language??"pl"){Owner=this};
        if(options.ShowDialog()!=true)return false;
        preferences=preferences with{ClientDirectory=options.Selected.ClientDirectory,AutoUpdate=options.Selected.AutoUpdate};
        preferences.Save();
        root=preferences.ClientDirectory;
        updater=new(root,releases,publicKey,config.LauncherVersion);
        plan=null;
        return true;
    }
    /// <summary>
    /// Progress&lt;T&gt; captures the synchronization context at construction, so when this is
    /// created on the UI thread its handler runs there. Reports that arrive after closing, or when
    /// no operation is busy, are dropped so they cannot overwrite the final status. The percent is
    /// clamped, so a report of 104 shows 100.
    /// </summary>
    private IProgress<UpdateProgress> Reporter() => new Progress<UpdateProgress>(p=>
        {
            if(closing.IsCancellationRequested || !busy)return;
            Status.Text=UiText.T(p.Message);Progress.Value=Math.Clamp(p.Percent,0,100);
            Detail.Text=UiText.T(p.Total>0?TransferDisplay.Summary(p):"");
            FileProgress.Text=UiText.T(p.FileTotal>0?"Plik  "+TransferDisplay.Size(p.FileBytes)+" / "+TransferDisplay.Size(p.FileTotal):"");
        });
    /// <summary>
    /// Play also needs the client not running and no pending login. Repair only needs the window
    /// idle, and Cancel is enabled only while busy. ApplyGate may later override Play's enabled
    /// state.
    /// </summary>
    private void Busy(bool value)
    {
        busy=value;
        PlayButton.IsEnabled=!value && !running && !LoginRequired();
        RepairButton.IsEnabled=!value && !running;
        CancelButton.IsEnabled=value;
    }
    /// <summary>
    /// CompleteLoadStage(3) already paints stages 0 through 3, so the call with 2 adds nothing new.
    /// </summary>
    private void Ready()
    {
        CompleteLoadStage(2);
        CompleteLoadStage(3);
        var editionLabel = preferences.ResolvedProfileId == "dalsavik-full-hd-860"
            ? "[HD] Client Dalsavik (polecany)"
            : "OTClient Dalsavik 8.60";
        Status.Text=UiText.T("Klient gotowy do gry") + "  ·  " + editionLabel;
        // Freed space is shown only from 1 MiB upward. For example, 3,145,728 bytes shows 3.00
        // MiB; smaller amounts show the verification message instead.
        Detail.Text=updater.LastCleanup.Bytes>=1_048_576?UiText.T($"Zwolniono miejsce {updater.LastCleanup.Bytes/1_048_576.0:F2} MiB"):UiText.T("Podpis i pliki zweryfikowane");
        Progress.Value=100;
        ApplyGate();
    }
    private void ResetLoadStages() { foreach(var n in LoadStageNames) PaintLoadStage(n,false); }
    private void CompleteLoadStage(int index)
    {
        // Paints every stage from the first through index, stopping at the array's end. For
        // example, index 1 paints stages 0 and 1.
        for(var i=0;i<=index && i<LoadStageNames.Length;i++)PaintLoadStage(LoadStageNames[i],true);
    }
    private void PaintLoadStage(string name,bool done)
    {
        var green=Color.FromRgb(61,220,151);
        var dim=Color.FromRgb(92,107,102);
        // Elements are found by the name plus a suffix. A stage without a matching Mark, Icon or
        // Label element is skipped for that part.
        if(FindName(name+"Mark") is Border mark)
            mark.Background=new SolidColorBrush(done?Color.FromRgb(30,77,50):Color.FromRgb(34,48,56));
        if(FindName(name+"Icon") is TextBlock icon)
        {
            icon.Opacity=done?1:0;
            icon.Foreground=new SolidColorBrush(done?green:dim);
        }
        if(FindName(name+"Label") is TextBlock label)
            label.Foreground=new SolidColorBrush(done?Color.FromRgb(125,206,160):dim);
    }
    /// <summary>
    /// True only when a plan exists with no update pending and either no login or no confirmed
    /// character. With no plan, or with an update pending, Play stays usable for checking or
    /// updating.
    /// </summary>
    private bool LoginRequired()=>plan is not null && !plan.NeedsUpdate && (LoggedIn is not true || !CharacterChosen);
    private CharacterInfo? SelectedCharacter => confirmedCharacter;
    private bool CharacterChosen => confirmedCharacter is not null;
    private void ApplyGate()
    {
        // Returns early while busy or while an update is pending, which leaves the button text set
        // by Available or by an error handler.
        if(busy || plan is null || plan.NeedsUpdate)return;
        // The token comes from the box, falling back to the saved preference. A whitespace-only
        // token counts as none.
        var multi=(MultiLaunchTokenBox?.Password??preferences.MultiLaunchToken??"").Trim().Length>0;
        if(running && !multi)
        {
            PlayButton.Content=UiText.T("URUCHOMIONY");
            PlayButton.IsEnabled=false;
            return;
        }
        PlayButton.Content=UiText.T(LoggedIn ? (running ? "GRAJ+" : "GRAJ") : "ZALOGUJ SIE");
        PlayButton.IsEnabled=LoggedIn && CharacterChosen && !EditionBlocksPlay() && !WhitelistBlocksPlay();
        // The edition and whitelist messages can be overwritten by the login and character
        // branches below.
        if(EditionBlocksPlay())
        {
            Status.Text=editionGateDetail;
            Detail.Text="";
        }
        else if(WhitelistBlocksPlay())
        {
            Status.Text=whitelistGateDetail;
            Detail.Text="";
        }
        var gateMessages=new[]{
            UiText.T("Aby wejsc do gry, musisz sie najpierw zalogowac"),
            UiText.T("Wybierz postac albo utworz nowa")};
        if(!LoggedIn)
        {
            Status.Text=gateMessages[0];
            Detail.Text=UiText.T("Klient jest gotowy Zaloguj sie w panelu powyzej albo zaloz konto");
        }
        else if(!CharacterChosen)
        {
            Status.Text=gateMessages[1];
            Detail.Text=UiText.T(auth.Characters.Count==0?"Na koncie nie ma jeszcze postaci. Kliknij Nowa postać":"Potwierdź postać w panelu bohatera");
        }
        else if(gateMessages.Contains(Status.Text))
        {
            Status.Text=UiText.T("Klient gotowy do gry");
            Detail.Text=UiText.T("Wejdziesz do gry jako")+" "+SelectedCharacter!.Name;
        }
    }
    private void Available()
    {
        Status.Text=UiText.T("Dostepna aktualizacja klienta");
        // Sizes are shown in MiB with two decimals; 5,242,880 bytes shows 5.00 MiB. The removal
        // part is added only when files are to be removed.
        Detail.Text=UiText.T($"{plan!.Changed.Count} plikow  {plan.DownloadBytes/1_048_576.0:F2} MiB")+
            (plan.Removed.Count > 0 ? UiText.T($"  Do usuniecia {plan.Removed.Count}  {plan.RemovedBytes/1_048_576.0:F2} MiB"):"");
        PlayButton.Content=UiText.T("AKTUALIZUJ");
    }

    /// <summary>
    /// Does nothing while closing, busy or running. The linked token source is cancelled when
    /// closing is, and it is stored in operation for the duration of the check.
    /// </summary>
    private async Task CheckAsync(bool first,ScanMode mode=ScanMode.Refresh)
    {
        if(closing.IsCancellationRequested||busy||running)return;
        var op=CancellationTokenSource.CreateLinkedTokenSource(closing.Token);
        operation=op;
        Busy(true);
        PlayButton.Content=UiText.T("SPRAWDZANIE");
        try
        {
            ResetLoadStages();
            // When UpdateLauncherAsync returns true, the check stops here; the finally block still
            // resets busy and the gate.
            if(await UpdateLauncherAsync(op.Token))return;
            CompleteLoadStage(0);
            if(mode==ScanMode.FullScan)Status.Text=UiText.T("Pelna kontrola plikow");
            // Only the first refresh-mode check takes the handed-over plan. A null result from
            // this line makes the ??= below run a real scan.
            plan=first&&mode==ScanMode.Refresh?StarterHandoff.TakePlan(root,config.ManifestBaseUrl):null;
            plan??=await updater.CheckAsync(Reporter(),op.Token,mode);
            CompleteLoadStage(1);
            // Compares versions numerically, so a manifest minimum of 1.10.0 is greater than
            // 1.9.5. A malformed version makes Version.Parse throw, which ends up in the general
            // catch as check_failed.
            if(Version.Parse(plan.Release.Manifest.MinimumLauncherVersion) > Version.Parse(config.LauncherVersion))
                throw new InvalidOperationException("Wymagany nowszy launcher Pobierz instalator ze strony Dalsavik");
            // A first-run install happens when auto-update is on or the client executable is
            // missing. The rescan after it makes plan reflect the installed files.
            if(first && plan.NeedsUpdate && (preferences.AutoUpdate || !File.Exists(ManifestSecurity.Target(root,plan.Release.Manifest.Executable))))
            {
                Status.Text=UiText.T("Pierwsza instalacja klienta");
                availability.OnOperationStarted(LauncherOperation.Installing);
                await updater.InstallAsync(plan,Reporter(),op.Token);
                plan=await updater.CheckAsync(Reporter(),op.Token);
            }
            if(plan.NeedsUpdate)Available();else Ready();
            availability.OnCheckCompleted(plan,true);
        }
        catch(OperationCanceledException)
        {
            Status.Text=UiText.T("Operacja anulowana");
            PlayButton.Content=UiText.T("SPRAWDZ");
            // Clearing plan means the next primary click starts a fresh check instead of
            // launching.
            plan=null;
            availability.OnCheckFailed("cancelled",canRetry:false);
        }
        catch(Exception e)
        {
            Log(e);
            Status.Text=UiText.T("Nie mozna przygotowac klienta");
            Detail.Text=UiText.T(e.Message);
            PlayButton.Content=UiText.T("PONOW");
            plan=null;
            availability.OnCheckFailed("check_failed",canRetry:true);
        }
        finally
        {
            Busy(false);
            ApplyGate();
            // Disposes and clears only if the field still holds this source, in case another
            // operation has replaced it.
            if(ReferenceEquals(operation,op)){op.Dispose();operation=null;}
        }
    }
    /// <summary>
    /// An async void click handler whose body is wrapped in try/catch, so exceptions raised in the
    /// body are logged and shown rather than thrown out of the handler. With no plan it checks;
    /// with an update pending it installs and rescans; otherwise it runs the launch sequence. The
    /// finally block disposes whatever operation holds and clears it.
    /// </summary>
    private async void PrimaryClick(object sender,RoutedEventArgs e)
    {
        var tokenText=MultiLaunchTokenBox?.Password??preferences.MultiLaunchToken??"";
        var multi=tokenText.Trim().Length>0;
        if(busy || (running && !multi))return;
        if(plan is null){await CheckAsync(false);return;}
        operation=CancellationTokenSource.CreateLinkedTokenSource(closing.Token);Busy(true);
        try
        {
            if(plan.NeedsUpdate)
            {
                await updater.InstallAsync(plan,Reporter(),operation.Token);
                plan=await updater.CheckAsync(Reporter(),operation.Token);
                if(plan.NeedsUpdate)Available();else Ready();
                return;
            }
            if(LoggedIn is not true || SelectedCharacter is not { } character){ApplyGate();return;}
            if(EditionBlocksPlay()||WhitelistBlocksPlay()){ApplyEditionGate();return;}
            await RefreshRequiredEditionAsync();
            // The edition and whitelist gates are checked again after refreshing the required
            // edition, because the refresh can change them.
            if(EditionBlocksPlay()||WhitelistBlocksPlay()){ApplyEditionGate();return;}
            // Allow the player to change the build right before the launch itself.
            Busy(false);
            var dialog=new AssetProfileDialog(preferences.ResolvedProfileId){Owner=this};
            if(dialog.ShowDialog()!=true)return;
            if(dialog.SelectedProfileId!=preferences.AssetProfileId)
            {
                preferences=preferences with{AssetProfileId=dialog.SelectedProfileId};
                // A failed save is only logged; the launch goes on with the choice held in memory.
                try{preferences.Save();}catch(Exception exception){Log(exception);}
            }
            Busy(true);
            if(await UpdateLauncherAsync(operation.Token))return;
            CompleteLoadStage(0);
            Status.Text=UiText.T("Kontrola aktualizacji przed startem");
            var environment=await ClientEnvironmentAsync(operation.Token);
            // The confirmed character must still be in the session's list, matching both id and
            // name.
            if(!auth.Characters.Any(c=>c.Id==character.Id && c.Name==character.Name))
                throw new InvalidOperationException("Wybrana postac nie nalezy do aktualnej sesji.");
            environment["DALSAVIK_ACCOUNT"]=auth.Current!.Name;
            environment["DALSAVIK_CHARACTER"]=character.Name;
            var password=auth.Password;
            if(!string.IsNullOrEmpty(password))
                environment["DALSAVIK_PASSWORD"]=password;
            var multiLaunchToken=(MultiLaunchTokenBox?.Password??preferences.MultiLaunchToken??"").Trim();
            var allowMultiple=false;
            if(multiLaunchToken.Length>0)
            {
                // The token is read again here because it may have changed. It is validated with
                // the closing token rather than the operation token.
                var multiCheck=await auth.ValidateMultiLaunchAsync(multiLaunchToken,closing.Token);
                if(!multiCheck.Ok)throw new InvalidOperationException(multiCheck.Message);
                allowMultiple=multiCheck.AllowMulti;
                if(!allowMultiple)throw new InvalidOperationException("Token nieuprawnia do drugiego klienta.");
            }
            // The 32-character hex id ("N" format) names this reservation so it can be released
            // later.
            var launchRequestId=Guid.NewGuid().ToString("N");
            var launch=await auth.ReserveLaunchAsync(environment["DALSAVIK_DEVICE_TOKEN"],
                launchRequestId,preferences.ResolvedLauncherEdition,
                character.Id,closing.Token);
            // A missing reservation endpoint is tolerated: the launch goes ahead without a permit.
            if(!launch.Ok && !launch.EndpointMissing)
            {
                UpdateAuthUi();
                throw new InvalidOperationException(launch.Message);
            }
            var launchPermit=launch.Ok?launch.Permit!.Permit:null;
            // A handshake session is created only when the executable supports it. Without one,
            // the permit goes into the environment after the session has been validated again. The
            // using disposes the session when the try block ends.
            using var launchSession=ClientLaunchSession.ClientSupportsHandshake(
                ManifestSecurity.Target(root,plan.Release.Manifest.Executable))
                ?new ClientLaunchSession():null;
            if(launchSession is null)
            {
                var gate=await auth.ValidateForLaunchAsync(closing.Token);
                if(!gate.Ok)
                {
                    // The reservation is released before throwing, but only when a permit was
                    // granted.
                    if(launchPermit is not null)
                        await auth.ReleaseLaunchAsync(launchRequestId,closing.Token);
                    throw new InvalidOperationException("Sesja wygasla Zaloguj sie ponownie");
                }
                if(launchPermit is not null)
                    environment["DALSAVIK_LAUNCH_PERMIT"]=launchPermit;
            }
            else
            {
                environment["DALSAVIK_LAUNCH_PIPE"]=launchSession.PipeName;
            }
            try
            {
                game=await updater.LaunchAsync(closing.Token,environment,allowMultiple);
                if(launchSession is not null)
                {
                    try
                    {
                        // If the handshake fails, the new process is killed if still alive,
                        // disposed and cleared. The exception is then rethrown so the outer catch
                        // releases the reservation.
                        await launchSession.AuthenticateAsync(game,async ct=>(await auth.ValidateForLaunchAsync(ct)).Ok,
                            closing.Token,launchPermit);
                    }
                    catch
                    {
                        if(!game.HasExited){game.Kill();await game.WaitForExitAsync();}
                        game.Dispose();
                        game=null;
                        throw;
                    }
                }
            }
            catch{if(launchPermit is not null)await auth.ReleaseLaunchAsync(launchRequestId,CancellationToken.None);throw;}
            // running is set only after the client has started and any handshake has passed.
            running=true;
            CompleteLoadStage(4);
            availability.OnOperationStarted(LauncherOperation.GameRunning);
            PlayButton.Content=UiText.T(allowMultiple?"URUCHOMIONY+":"URUCHOMIONY");
            Status.Text=UiText.T("Klient Dalsavik jest uruchomiony");
            Detail.Text=UiText.T(allowMultiple?"Multi-klient aktywny (token admina)":"Aktualizacja jest zablokowana do zamkniecia klienta");
            // Not awaited; WaitForClientAsync catches and logs its own exceptions.
            _=WaitForClientAsync(game);
            if(preferences.HideLauncherWhileGameRuns)Hide();
        }
        catch(Exception exception)
        {
            Log(exception);
            plan=null;
            Status.Text=UiText.T("Operacja nie zostala zakonczona");
            Detail.Text=UiText.T(exception is InvalidOperationException ? exception.Message : "Sprobuj ponownie za chwile. Szczegoly zapisano w logu launchera.");
            PlayButton.Content=UiText.T("SPRAWDZ");
        }
        finally
        {
            Busy(false);
            ApplyGate();
            operation?.Dispose();
            operation=null;
        }
    }
    private async Task WaitForClientAsync(Process process)
    {
        try
        {
            // Cancellation caused by closing is swallowed below; any other failure is logged.
            await process.WaitForExitAsync(closing.Token);
            if(!closing.IsCancellationRequested)
            {
                // After one process exits, another client may still be running, for example a
                // second multi-launch client. Both executable names are checked.
                running=updater.ClientRunning("otclient.exe") || updater.ClientRunning("otclient_gl_x64.exe");
                if(!running)
                {
                    var refreshed=LoggedIn;
                    // Characters are refreshed only while logged in, and the list is refilled only
                    // when that refresh succeeds.
                    if(refreshed) refreshed=(await auth.RefreshCharactersAsync(closing.Token)).Ok;
                    if(refreshed) FillCharacters();
                    // running is false at this point, so CheckAsync is not skipped for that
                    // reason.
                    await CheckAsync(false);
                    if(preferences.HideLauncherWhileGameRuns){Show();WindowState=WindowState.Normal;Activate();}
                }
                else ApplyGate();
            }
        }
        catch(OperationCanceledException)when(closing.IsCancellationRequested){}
        catch(Exception exception){Log(exception);}
        finally
        {
            process.Dispose();
            // Clears game only if it still refers to this process, so a process from a newer
            // launch is kept.
            if(ReferenceEquals(game,process))game=null;
        }
    }
    private void ShowOverlay(Border overlay)
    {
        // Passing null removes any running animation, so setting Opacity to 0 locally takes
        // effect.
        overlay.BeginAnimation(OpacityProperty,null);
        overlay.Opacity=0;
        overlay.Visibility=Visibility.Visible;
        if(overlay.Child is FrameworkElement panel)
        {
            // The panel slides up 8 px, or starts at 0 when reduced motion is on.
            panel.RenderTransform=new TranslateTransform(0,LauncherMotion.ReduceMotion?0:8);
            var slide=new DoubleAnimation(LauncherMotion.ReduceMotion?0:8,0,LauncherMotion.Standard)
            {EasingFunction=EaseOut};
            panel.RenderTransform.BeginAnimation(TranslateTransform.YProperty,slide);
        }
        overlay.BeginAnimation(OpacityProperty,new DoubleAnimation(0,1,LauncherMotion.OverlayIn)
        {EasingFunction=EaseOut});
    }
    private void CloseOverlay(Border overlay)
    {
        if(overlay.Visibility!=Visibility.Visible)return;
        // Starting from the current opacity makes interrupting a fade-in smooth.
        var animation=new DoubleAnimation(overlay.Opacity,0,LauncherMotion.OverlayOut);
        animation.Completed+=(_,_)=>
        {
            overlay.Visibility=Visibility.Collapsed;
            // Removing the animation releases its hold on Opacity once the overlay is collapsed.
            overlay.BeginAnimation(OpacityProperty,null);
        };
        overlay.BeginAnimation(OpacityProperty,animation);
    }
    /// <summary>
    /// Records the new view before anything else. It closes the map popup when leaving the map, and
    /// it runs beforeShow even when the view is already visible.
    /// </summary>
    private void SwitchMainView(FrameworkElement show, Action? beforeShow = null)
    {
        var prev = _activeMainView;
        _activeMainView = show;
        if (show != MapHost)
            MapLoadPopup.IsOpen = false;
        beforeShow?.Invoke();
        // A repeat request for the view already visible and active stops here, after beforeShow
        // has run.
        if (show.Visibility == Visibility.Visible && ReferenceEquals(show, prev))
            return;
        show.BeginAnimation(OpacityProperty, null);
        show.Opacity = 0;
        show.Visibility = Visibility.Visible;
        show.BeginAnimation(OpacityProperty, new DoubleAnimation(0, 1, LauncherMotion.Standard)
        { EasingFunction = EaseOut });
        // The previous view fades out only if it differs and is visible, and it is collapsed when
        // the fade completes.
        if (prev != null && !ReferenceEquals(prev, show) && prev.Visibility == Visibility.Visible)
        {
            var fadeOut = new DoubleAnimation(1, 0, LauncherMotion.Fast);
            fadeOut.Completed += (_, _) => { prev.Visibility = Visibility.Collapsed; prev.BeginAnimation(OpacityProperty, null); };
            prev.BeginAnimation(OpacityProperty, fadeOut);
        }
    }
    private void NavigateMain(TelleMex.App.Navigation.LauncherRoute route,
        FrameworkElement view, Button nav, Action? hideOverlays = null)
    {
        // The router records the previous route before the view changes and the nav button is
        // highlighted.
        router.Navigate(route, recordPrevious: true);
        SwitchMainView(view, hideOverlays);
        SetNavActive(nav);
    }
    /// <summary>
    /// The active button is marked by setting its Tag to "active", and the previously active
    /// button's Tag is cleared.
    /// </summary>
    private void SetNavActive(Button? btn)
    {
        if (_activeNavBtn != null) _activeNavBtn.Tag = null;
        _activeNavBtn = btn;
        if (btn != null) btn.Tag = "active";
    }
    private void UpdateAuthUi()
    {
        // When logged out, and the preview variable is not "global", edition access is reset and
        // the beta shell is forced.
        if(!LoggedIn && Environment.GetEnvironmentVariable("DALSAVIK_PREVIEW_EDITION")!="global")
        {
            editionAccessKnown=false;
            showingBetaShell=true;
        }
        availability.OnSessionChanged();
        LoginPanel.Visibility=LoggedIn?Visibility.Collapsed:Visibility.Visible;
        AccountPanel.Visibility=LoggedIn?Visibility.Visible:Visibility.Collapsed;
        HomeIntro.Visibility=Visibility.Visible;
        AccountName.Text=UiText.T("Witaj!")+" "+auth.Current?.Name;
        QuickStatus.Text="";
        QuickLogin.IsEnabled=true;
        // This hint appears only when logged in without a stored password.
        AccountHint.Text=UiText.T(auth.Password is null&&LoggedIn?"Zaloguj ponownie, aby wejsc do gry bez okna logowania":"Wybierz postać i uruchom grę");
        ShowCharacterForm(false);
        FillCharacters();
        UpdateMountRewardUi();
        UpdateReferralUi();
        UpdateAdminMultiUi();
        UpdateBetaAccessUi();
        LeftAccountButton.Visibility = LoggedIn ? Visibility.Visible : Visibility.Collapsed;
        NavAccount.Visibility = LoggedIn ? Visibility.Collapsed : Visibility.Visible;
        FuncDonateButton.Visibility = LoggedIn ? Visibility.Visible : Visibility.Collapsed;

        // Both casino buttons are hidden whether or not the user is logged in.
        LeftCasinoButton.Visibility = Visibility.Collapsed;
        HeaderCasinoButton.Visibility = Visibility.Collapsed;
        HeaderPlayerInfo.Visibility = LoggedIn ? Visibility.Visible : Visibility.Collapsed;
        RightProfileCard.Visibility = LoggedIn ? Visibility.Visible : Visibility.Collapsed;
        ChatDock.Visibility = LoggedIn ? Visibility.Visible : Visibility.Collapsed;
        if (LoggedIn)
        {
            UpdatePlayerIdentity(auth.Current?.Name ?? "", true);
            var avatar = HeaderAvatarBrush.ImageSource;
            // The header avatar is copied to the right-hand card only once it has been loaded.
            if (avatar != null)
                RightAvatarBrush.ImageSource = avatar;
            // Build the social panel if logged in
            BuildSocialPanel();
            // Not awaited; the premium status refreshes in the background.
            RefreshPremiumAccountStatusAsync();
            ScheduleHeroDrawerAutoOpen();
        }
        else
        {
            // Logging out drops the confirmed character, so LoginRequired and ApplyGate treat the
            // user as having no character.
            confirmedCharacter = null;
            StopHeroDrawerAutoOpenTimer();
            SetHeroDrawerExpanded(false, false);
            SocialContent.Children.Clear();
            GuildSocialContent.Children.Clear();
            GuildSocialHeader.Visibility = Visibility.Collapsed;
            GuildSocialCount.Text = "";
            SocialOnlineCount.Text = "";
            VoicePanel.Visibility = Visibility.Collapsed;
            InboxBadge.Visibility = Visibility.Collapsed;
            PremiumAccountPanel.Visibility = Visibility.Collapsed;
            RightProfileCard.Visibility = Visibility.Collapsed;
            ChatDock.Visibility = Visibility.Collapsed;
            ClearCasinoSession();
        }
        UpdateConfirmCharacterUi();
        if(IsBetaShell)ApplyBetaShellChrome();else RestoreGlobalChrome();
        ApplyEditionSwitchVisibility();
        // Skipped while busy, because the operation's finally block applies the gate when it ends.
        if(!busy)ApplyGate();
    }
    /// <summary>
    /// Writes the same name and online status to both the header and the right-hand card.
    /// </summary>
    private void UpdatePlayerIdentity(string name, bool online)
    {
        HeaderPlayerName.Text = name;
        RightPlayerName.Text = name;
        // Status dots
        var onlineColor = OnlineBrush();
        var offlineColor = ErrBrush();
        var statusColor = online ? onlineColor : offlineColor;
        var statusText = online ? UiText.T("Online") : UiText.T("Offline");
        HeaderStatusDot.Fill = statusColor;
        HeaderStatusText.Text = statusText;
        RightStatusDot.Fill = statusColor;
        RightStatusText.Text = statusText;
    }
}
