/*
 * Holds the state behind the signed-out launcher screen: the login/register form, the server
 * status line, the hero texts and the launcher's install/update availability. Each setter raises
 * PropertyChanged for its own property and also for any computed property that reads the same
 * field, so bindings to derived values stay current. The primary button's label and enabled state
 * are both derived from `Availability.ResolvePrimaryAction()`. The per-operation progress details
 * live in the separate `InstallProgress` object, which this view model exposes but does not update
 * itself. Commands are built on `RelayCommand`, whose CanExecute refresh is driven by WPF's
 * `CommandManager`.
 */
using System;
using System.ComponentModel;
using System.Windows.Input;
using TelleMex.App.State;

namespace TelleMex.App.Features.GuestShell
{
    public sealed class GuestShellViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// Starts on the login form; `RegisterTabActive` is always its inverse, so the
        /// `LoginTabActive` setter raises both names.
        /// </summary>
        private bool _loginTabActive = true;
        private string _email = "";
        private bool _rememberMe = true;
        private string _statusText = "";
        private bool _isBusy;
        private string _serverStatus = "Łączenie…";
        private bool _serverOnline;
        private string _launcherVersion = "";
        private LauncherAvailability? _availability;
        public InstallProgressViewModel InstallProgress { get; } = new();

        private string _heroTitle = "Dalsavik";
        private string _heroEyebrow = "";
        private string _heroDescription = "";

        public event PropertyChangedEventHandler? PropertyChanged;

        // Auth form mode (true = login, false = register)
        public bool LoginTabActive { get => _loginTabActive; set { _loginTabActive = value; OnChanged(nameof(LoginTabActive)); OnChanged(nameof(RegisterTabActive)); } }
        public bool RegisterTabActive => !_loginTabActive;
        public string Email { get => _email; set { _email = value; OnChanged(nameof(Email)); } }
        public bool RememberMe { get => _rememberMe; set { _rememberMe = value; OnChanged(nameof(RememberMe)); } }
        public string StatusText { get => _statusText; set { _statusText = value; OnChanged(nameof(StatusText)); } }
        /// <summary>
        /// `PrimaryEnabled` reads `IsBusy`, so both names are raised here; without the second
        /// notification the button would stay enabled while busy.
        /// </summary>
        public bool IsBusy { get => _isBusy; set { _isBusy = value; OnChanged(nameof(IsBusy)); OnChanged(nameof(PrimaryEnabled)); } }

        // Server status
        public string ServerStatus { get => _serverStatus; set { _serverStatus = value; OnChanged(nameof(ServerStatus)); } }
        public bool ServerOnline { get => _serverOnline; set { _serverOnline = value; OnChanged(nameof(ServerOnline)); } }
        public string LauncherVersion { get => _launcherVersion; set { _launcherVersion = value; OnChanged(nameof(LauncherVersion)); } }

        // Install/update/play state
        public LauncherAvailability? Availability
        {
            get => _availability;
            set
            {
                // None of these setters compare old and new values, so every assignment notifies,
                // even when the value is unchanged.
                _availability = value;
                OnChanged(nameof(Availability));
                // The label, the enabled flag and the progress visibility are all computed from
                // `_availability`, so all three must be re-raised whenever it is replaced.
                OnChanged(nameof(PrimaryLabel));
                OnChanged(nameof(PrimaryEnabled));
                OnChanged(nameof(ShowInstallProgress));
            }
        }

        // HeroTitle — brand name
        public string HeroTitle { get => _heroTitle; set { _heroTitle = value; OnChanged(nameof(HeroTitle)); } }
        public string HeroEyebrow { get => _heroEyebrow; set { _heroEyebrow = value; OnChanged(nameof(HeroEyebrow)); } }
        public string HeroDescription { get => _heroDescription; set { _heroDescription = value; OnChanged(nameof(HeroDescription)); } }

        // Primary CTA — driven by Availability
        public string PrimaryLabel => _availability?.ResolvePrimaryAction() switch
        {
            PrimaryAction.Install      => "ZAINSTALUJ KLIENTA",
            PrimaryAction.Update       => "AKTUALIZUJ",
            PrimaryAction.Retry        => "PONÓW",
            PrimaryAction.Progress     => "…",
            _                          => "ZALOGUJ SIĘ",
        };

        /// <summary>
        /// Disabled until an availability has been assigned, while the resolved action is
        /// `Progress`, or while busy. With a null availability, `PrimaryLabel` falls through to the
        /// default login text, but the button stays disabled.
        /// </summary>
        public bool PrimaryEnabled => _availability != null
            && _availability.ResolvePrimaryAction() != PrimaryAction.Progress
            && !IsBusy;

        /// <summary>
        /// A null availability makes the pattern test false. `Failed` is included so the progress
        /// panel stays visible and can show the error view.
        /// </summary>
        public bool ShowInstallProgress =>
            _availability?.Operation is LauncherOperation.Downloading
                or LauncherOperation.Verifying or LauncherOperation.Installing
                or LauncherOperation.Failed;

        /// <summary>
        /// Settable, with do-nothing defaults, so bindings always have a command to bind to until
        /// another one is assigned.
        /// </summary>
        public ICommand LoginCommand { get; set; } = new RelayCommand(_ => { });
        public ICommand PrimaryActionCommand { get; set; } = new RelayCommand(_ => { });
        /// <summary>
        /// Each read of this property builds a new command instance.
        /// </summary>
        public ICommand SwitchToLoginCommand => new RelayCommand(_ => LoginTabActive = true);
        public ICommand SwitchToRegisterCommand => new RelayCommand(_ => LoginTabActive = false);
        public ICommand RecoverPasswordCommand { get; set; } = new RelayCommand(_ => { });

        /// <summary>
        /// All calls in this class pass the property name explicitly, so the `CallerMemberName`
        /// default is not relied on here.
        /// </summary>
        private void OnChanged([System.Runtime.CompilerServices.CallerMemberName] string? name = null) =>
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }

    /// <summary>
    /// Minimal `ICommand` that wraps one delegate to run and an optional predicate that decides
    /// whether it can run.
    /// </summary>
    internal sealed class RelayCommand : ICommand
    {
        private readonly Action<object?> _execute;
        private readonly Predicate<object?>? _canExecute;

        public RelayCommand(Action<object?> execute, Predicate<object?>? canExecute = null)
        { _execute = execute; _canExecute = canExecute; }

        /// <summary>
        /// Subscribers are forwarded to `CommandManager.RequerySuggested`, so CanExecute is
        /// re-checked only when WPF requeries or `InvalidateRequerySuggested` is called, not when
        /// this command's own state changes.
        /// </summary>
        public event EventHandler? CanExecuteChanged { add => CommandManager.RequerySuggested += value; remove => CommandManager.RequerySuggested -= value; }
        /// <summary>
        /// With no predicate supplied, the command can always execute.
        /// </summary>
        public bool CanExecute(object? p) => _canExecute?.Invoke(p) ?? true;
        public void Execute(object? p) => _execute(p);
    }
}
