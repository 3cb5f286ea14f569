/*
 * Turns a `LauncherAvailability` and an optional `UpdateProgress` into the texts, percentage and
 * error details shown on the install progress panel. `Apply` is the single entry point and
 * switches between a progress view and an error view. Pause and Retry only raise events for the
 * owner to handle. The setters that affect whether those commands can run call
 * `CommandManager.InvalidateRequerySuggested`, which makes the buttons refresh their enabled
 * state.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Input;
using TelleMex.App.State;
using TelleMex.Core;

namespace TelleMex.App.Features.GuestShell
{
    public sealed class InstallProgressViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// Initial text matches the label that `Apply` uses for `LauncherOperation.Checking`.
        /// </summary>
        private string _stageLabel = "Sprawdzanie wydania…";
        private string _currentFile = "";
        private double _percent;
        private string _speedEta = "";
        private bool _hasError;
        private string _errorMessage = "";
        private string _errorCode = "";
        private bool _canPause;

        public event PropertyChangedEventHandler? PropertyChanged;

        private void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string? name = null) =>
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

        public string StageLabel { get => _stageLabel; private set { _stageLabel = value; OnPropertyChanged(); } }
        public double Percent { get => _percent; private set { _percent = value; OnPropertyChanged(); OnPropertyChanged(nameof(PercentText)); } }
        public string PercentText => $"{Percent:F0} %";
        public string CurrentFile { get => _currentFile; private set { _currentFile = value; OnPropertyChanged(); } }
        public string SpeedEta { get => _speedEta; private set { _speedEta = value; OnPropertyChanged(); } }
        /// <summary>
        /// `PauseCommand` and `RetryCommand` both test `HasError`, so their CanExecute is
        /// re-queried whenever it is set.
        /// </summary>
        public bool HasError { get => _hasError; private set { _hasError = value; OnPropertyChanged(); OnPropertyChanged(nameof(ShowProgress)); CommandManager.InvalidateRequerySuggested(); } }
        public bool ShowProgress => !_hasError;
        public string ErrorMessage { get => _errorMessage; private set { _errorMessage = value; OnPropertyChanged(); } }
        public string ErrorCode { get => _errorCode; private set { _errorCode = value; OnPropertyChanged(); } }
        /// <summary>
        /// Unlike the other state properties, this one is publicly settable; it gates
        /// `PauseCommand` together with `ShowProgress`.
        /// </summary>
        public bool CanPause { get => _canPause; set { _canPause = value; OnPropertyChanged(); CommandManager.InvalidateRequerySuggested(); } }

        public ICommand PauseCommand { get; }
        public ICommand RetryCommand { get; }
        public ICommand CopyDetailsCommand { get; }
        public event Action? PauseRequested;
        public event Action? RetryRequested;

        public InstallProgressViewModel()
        {
            // Pause is offered only while pausing is allowed and no error is shown. Retry, by
            // contrast, is offered only in the error state.
            PauseCommand = new RelayCommand(
                _ => PauseRequested?.Invoke(),
                _ => CanPause && ShowProgress);

            RetryCommand = new RelayCommand(
                _ => RetryRequested?.Invoke(),
                _ => HasError);

            CopyDetailsCommand = new RelayCommand(_ => CopyDetails());
        }

        /// <summary>
        /// `HasError` is set first so that `ShowProgress` and command availability refresh before
        /// anything else. On failure the method returns early, leaving `Percent`, `CurrentFile` and
        /// `SpeedEta` at their previous values. A null error code is displayed as "UNKNOWN" and
        /// maps to the generic message.
        /// </summary>
        public void Apply(LauncherAvailability av, UpdateProgress? progress)
        {
            HasError = av.Operation == LauncherOperation.Failed;
            if (HasError)
            {
                StageLabel = "Wystąpił błąd";
                ErrorCode = av.ErrorCode ?? "UNKNOWN";
                ErrorMessage = FriendlyMessage(av.ErrorCode);
                return;
            }

            StageLabel = av.Operation switch
            {
                LauncherOperation.Checking => "Sprawdzanie wydania…",
                LauncherOperation.Downloading => "Pobieranie…",
                LauncherOperation.Verifying => "Weryfikacja podpisu i hashy…",
                LauncherOperation.Installing => "Instalacja…",
                LauncherOperation.GameRunning => "Gra uruchomiona",
                _ => "Proszę czekać…"
            };

            // Without progress data, the numbers and texts are reset so no stale values from an
            // earlier operation remain.
            if (progress is not null)
            {
                // Assigned without clamping; `PercentText` rounds to a whole number, so 42.6 is
                // shown as "43 %".
                Percent = progress.Percent;
                CurrentFile = progress.Message ?? "";
                SpeedEta = FormatSpeed(progress);
            }
            else
            {
                Percent = 0;
                CurrentFile = "";
                SpeedEta = "";
            }
        }

        private void CopyDetails()
        {
            var text = $"Kod: {ErrorCode}\n{ErrorMessage}";
            // Clipboard failures are swallowed, so a failed copy has no visible effect.
            try { Clipboard.SetText(text); } catch { }
        }

        /// <summary>
        /// Any code not listed, including null, gets the generic fallback message.
        /// </summary>
        private static string FriendlyMessage(string? code) => code switch
        {
            "NET_TIMEOUT" => "Przekroczono czas połączenia. Sprawdź sieć i spróbuj ponownie.",
            "HASH_MISMATCH" => "Plik instalacyjny jest uszkodzony. Spróbuj ponownie.",
            "DISK_FULL" => "Brakuje miejsca na dysku.",
            "ACCESS_DENIED" => "Brak uprawnień zapisu. Uruchom launcher jako administrator.",
            _ => "Nieznany błąd. Spróbuj ponownie lub skontaktuj się z pomocą techniczną."
        };

        private static string FormatSpeed(UpdateProgress p)
        {
            // Zero or negative speed yields an empty string. For example, 1,572,864 B/s ÷
            // 1,048,576 = 1.5, which is shown as "1.5 MB/s" with the current culture's decimal
            // separator.
            if (p.BytesPerSecond <= 0) return "";
            return $"{p.BytesPerSecond / (1024.0 * 1024.0):F1} MB/s";
        }
    }
}
