/*
 * Reduces session, installation and activity state to one immutable snapshot, from which the play
 * button and panel visibility are derived. The resolver keeps installation, operation, error and
 * connectivity fields, and its On… methods update them. Session readiness is recomputed on every
 * Build from the auth service and a stored session file. Each update goes through Raise, which
 * builds a fresh snapshot, logs it and passes it to Changed subscribers; reading Current builds
 * one without raising.
 */
using TelleMex.Core;

namespace TelleMex.App.State;

/* -------------------------------------------------------------
   Single availability model for the launcher.
   Every UI component (buttons, messages, character rail) derives
   from one resolved state, so the launcher never says "offline"
   while a valid install and session exist.
---------------------------------------------------------------*/

/// <summary>Whether the user has a valid launcher session.</summary>
public enum SessionReadiness { Unknown, Guest, Authenticated, Expired }
/// <summary>What the installation looks like from a structural point of view.</summary>
public enum InstallationReadiness { Unknown, Missing, UpdateRequired, Ready, Failed }
/// <summary>What the launcher is doing right now (background activity).</summary>
public enum LauncherOperation
{
    Idle, Checking, Downloading, Verifying, Installing,
    Launching, GameRunning, Failed, Cancelled
}

/// <summary>The single action the main play button should offer the user.</summary>
public enum PrimaryAction { Login, Install, Update, Play, Retry, Progress, GameRunning }

/// <summary>Resolved, immutable view of what the UI may show/enable.</summary>
public sealed record LauncherAvailability(
    SessionReadiness Session,
    InstallationReadiness Installation,
    LauncherOperation Operation,
    string? ErrorCode,
    bool IsOnline,
    bool CanRetry)
{
    /// <summary>
    /// Checks run in priority order: a retryable failure, then running work, then installation,
    /// then session. A failure without retry, Idle and Cancelled fall through, and only a Ready
    /// installation reaches the session check. Example: OnCheckFailed(code, true) sets Failed with
    /// CanRetry, so the first check returns Retry.
    /// </summary>
    public PrimaryAction ResolvePrimaryAction()
    {
        if (Operation == LauncherOperation.Failed && CanRetry) return PrimaryAction.Retry;
        if (Operation is LauncherOperation.Checking or LauncherOperation.Downloading
            or LauncherOperation.Verifying or LauncherOperation.Installing)
            return PrimaryAction.Progress;
        if (Operation is LauncherOperation.Launching or LauncherOperation.GameRunning)
            return PrimaryAction.GameRunning;

        switch (Installation)
        {
            case InstallationReadiness.UpdateRequired: return PrimaryAction.Update;
            case InstallationReadiness.Unknown:
            case InstallationReadiness.Missing:        return PrimaryAction.Install;
            case InstallationReadiness.Failed when CanRetry: return PrimaryAction.Retry;
            case InstallationReadiness.Failed:         return PrimaryAction.Install;
        }
        return Session switch
        {
            SessionReadiness.Unknown or SessionReadiness.Guest or SessionReadiness.Expired => PrimaryAction.Login,
            SessionReadiness.Authenticated => PrimaryAction.Play,
            _ => PrimaryAction.Login
        };
    }

    /// <summary>
    /// Pattern precedence reads this as (Session is Unknown, Guest or Expired) and (Operation is
    /// Idle or Failed), so the form stays hidden while work is in progress.
    /// </summary>
    public bool ShowLoginForm  => Session is SessionReadiness.Unknown or SessionReadiness.Guest or SessionReadiness.Expired
                                  && Operation is LauncherOperation.Idle or LauncherOperation.Failed;
    public bool ShowInstallCta => Installation == InstallationReadiness.Missing
                                  && Operation is LauncherOperation.Idle or LauncherOperation.Failed;
    public bool ShowCharacterRail => Session == SessionReadiness.Authenticated
                                     && Installation == InstallationReadiness.Ready
                                     && Operation is LauncherOperation.Idle or LauncherOperation.Failed;
}

/// <summary>Holds current availability and raises <see cref="Changed"/>
/// whenever any input is updated. One instance per launcher window.</summary>
public sealed class LauncherAvailabilityResolver
{
    private readonly AuthService _auth;
    private LauncherOperation _operation = LauncherOperation.Idle;
    private InstallationReadiness _installation = InstallationReadiness.Unknown;
    private string? _errorCode;
    private bool _canRetry;
    /// <summary>
    /// Online is assumed until a completed check reports otherwise; failure paths leave it
    /// unchanged.
    /// </summary>
    private bool _isOnline = true;

    public LauncherAvailabilityResolver(AuthService auth)
    {
        _auth = auth;
    }

    public event Action<LauncherAvailability>? Changed;

    public LauncherAvailability Current => Build();

    /// <summary>
    /// A null plan marks the installation Failed but clears the error and the retry flag.
    /// ResolvePrimaryAction then reaches the Failed case without CanRetry and offers Install.
    /// </summary>
    public void OnCheckCompleted(UpdatePlan? plan, bool online)
    {
        _isOnline = online;
        if (plan == null)
        {
            _installation = InstallationReadiness.Failed;
        }
        else
        {
            _installation = plan.NeedsUpdate
                ? InstallationReadiness.UpdateRequired
                : InstallationReadiness.Ready;
        }
        SetOperation(LauncherOperation.Idle, null, false);
    }

    public void OnCheckFailed(string? errorCode, bool canRetry)
    {
        _installation = InstallationReadiness.Failed;
        SetOperation(LauncherOperation.Failed, errorCode, canRetry);
    }

    public void OnOperationStarted(LauncherOperation op) => SetOperation(op, null, false);

    /// <summary>
    /// The installation state stays as it was; only the operation, error code and retry flag
    /// change.
    /// </summary>
    public void OnOperationFailed(LauncherOperation op, string? errorCode, bool canRetry)
        => SetOperation(LauncherOperation.Failed, errorCode, canRetry);

    public void OnInstallMissing()
    {
        _installation = InstallationReadiness.Missing;
        SetOperation(LauncherOperation.Idle, null, false);
    }

    /// <summary>
    /// Session is not cached here, so raising is enough for the next snapshot to pick up the
    /// change.
    /// </summary>
    public void OnSessionChanged() => Raise();

    /// <summary>
    /// Every operation change replaces the error code and the retry flag together, so starting new
    /// work clears an earlier error.
    /// </summary>
    private void SetOperation(LauncherOperation op, string? errorCode, bool canRetry)
    {
        _operation = op;
        _errorCode = errorCode;
        _canRetry = canRetry;
        Raise();
    }

    private LauncherAvailability Build()
    {
        SessionReadiness session;
        // A stored session file without a current session counts as Expired; with neither, the
        // session counts as Guest.
        if (_auth.Current != null) session = SessionReadiness.Authenticated;
        else if (IsTokenStored()) session = SessionReadiness.Expired;
        else session = SessionReadiness.Guest;

        return new LauncherAvailability(
            session,
            _installation,
            _operation,
            _errorCode,
            _isOnline,
            _canRetry);
    }

    /// <summary>
    /// Any failure while resolving the path or probing the file is treated as no stored token, so
    /// the session then counts as Guest.
    /// </summary>
    private bool IsTokenStored()
    {
        try
        {
            var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "Dalsavik", "session.bin");
            return File.Exists(path);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Subscribers run synchronously on the caller's thread after the snapshot is logged.
    /// </summary>
    private void Raise()
    {
        var current = Build();
        AvailabilityLog.Record(current);
        Changed?.Invoke(current);
    }
}
