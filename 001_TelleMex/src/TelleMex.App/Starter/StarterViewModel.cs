/*
 * A WPF view model for a starter window that moves through phases and exposes bindable progress,
 * status, error and channel-choice state. Loading starts with Report, which moves Idle to Loading;
 * SetReady or SetError ends it, and ResetForRetry starts loading again. Most commands only raise
 * events for the host to handle; channel selection and the advanced toggle change state directly.
 * Each stored value goes through Set, which raises PropertyChanged only on a real change, and the
 * setters also notify the properties derived from them. The settings-backed properties write into
 * StarterSettings and call SaveSafe on each actual change.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using TelleMex.Core;

namespace TelleMex.App.Starter;

public sealed class StarterViewModel : INotifyPropertyChanged
{
	private StarterPhase phase;

	private double progress;

	/// <summary>
	/// Shown until the first Report or SetReady replaces it.
	/// </summary>
	private string stageText = StarterText.T("Uruchamianie…");

	private string detailText = "";

	private string stageCounter = "";

	private StarterResult result;

	private string errorTitle = "";

	private string errorMessage = "";

	private string errorCode = "";

	private bool canContinueAnyway;

	private ServerState server;

	/// <summary>
	/// Null means ServerText shows the online label with no player suffix.
	/// </summary>
	private string playersText;

	private string globalVersionText = "…";

	private string betaVersionText = "…";

	/// <summary>
	/// Both start true, but the channel and launch commands also require the Ready phase, so
	/// nothing can be chosen before SetReady sets the real values.
	/// </summary>
	private bool isGlobalAvailable = true;

	private bool isBetaAvailable = true;

	private string selectedChannel;

	private bool isAdvancedOpen;

	public StarterSettings Settings { get; }

	public bool GlobalAllowed { get; }

	public event PropertyChangedEventHandler PropertyChanged;

	public event EventHandler LaunchRequested;

	public event EventHandler RetryRequested;

	public event EventHandler ContinueAnywayRequested;

	public event EventHandler ShowDetailsRequested;

	public StarterViewModel(StarterSettings settings, string initialChannel, string launcherVersion, bool globalAllowed = true)
	{
		Settings = settings;
		GlobalAllowed = globalAllowed;
		selectedChannel = NormalizeChannel(initialChannel);
		LauncherVersionText = "Dalsavik Starter · launcher v" + launcherVersion;
		// The command parameter is the channel string, and it can execute only in Ready when that
		// channel is available.
		SelectChannelCommand = new StarterCommand(delegate(object p)
		{
			SelectedChannel = NormalizeChannel(p as string);
		}, (object p) => Phase == StarterPhase.Ready && IsChannelAvailable(p as string));
		// Moving to Launching before raising the event disables this command and channel
		// selection, because both require Ready. This blocks a second launch, and IsReady stays
		// true so the ready panel remains visible.
		LaunchCommand = new StarterCommand(delegate
		{
			Phase = StarterPhase.Launching;
			this.LaunchRequested?.Invoke(this, EventArgs.Empty);
		}, (object _) => Phase == StarterPhase.Ready && IsChannelAvailable(SelectedChannel));
		RetryCommand = new StarterCommand(delegate
		{
			this.RetryRequested?.Invoke(this, EventArgs.Empty);
		}, (object _) => Phase == StarterPhase.Error);
		ContinueAnywayCommand = new StarterCommand(delegate
		{
			this.ContinueAnywayRequested?.Invoke(this, EventArgs.Empty);
		}, (object _) => Phase == StarterPhase.Error && CanContinueAnyway);
		ShowDetailsCommand = new StarterCommand(delegate
		{
			this.ShowDetailsRequested?.Invoke(this, EventArgs.Empty);
		});
		ToggleAdvancedCommand = new StarterCommand(delegate
		{
			IsAdvancedOpen = !IsAdvancedOpen;
		});
	}

	public StarterPhase Phase
	{
		get
		{
			return phase;
		}
		set
		{
			// Each command's CanExecute reads Phase, so WPF is asked to requery them along with
			// the derived visibility flags.
			if (Set(ref phase, value, "Phase"))
			{
				OnChanged("IsLoadingVisible");
				OnChanged("IsReady");
				OnChanged("IsError");
				CommandManager.InvalidateRequerySuggested();
			}
		}
	}

	public bool IsLoadingVisible
	{
		get
		{
			StarterPhase starterPhase = Phase;
			if (starterPhase == StarterPhase.Idle || starterPhase == StarterPhase.Loading)
			{
				return true;
			}
			return false;
		}
	}

	public bool IsReady
	{
		get
		{
			StarterPhase starterPhase = Phase;
			// Launching still counts as ready, so the panel does not vanish while the host handles
			// LaunchRequested.
			if (starterPhase != StarterPhase.Ready && starterPhase != StarterPhase.Launching)
			{
				return false;
			}
			return true;
		}
	}

	public bool IsError => Phase == StarterPhase.Error;

	public double Progress
	{
		get
		{
			return progress;
		}
		private set
		{
			// Clamping keeps the bar in range; for example, 1.2 is stored as 1.0.
			if (Set(ref progress, Math.Clamp(value, 0.0, 1.0), "Progress"))
			{
				OnChanged("PercentText");
			}
		}
	}

	/// <summary>
	/// Flooring means 0.999 shows "99%", so "100%" appears only at exactly 1.0, as SetReady sets.
	/// </summary>
	public string PercentText => $"{(int)Math.Floor(Progress * 100.0)}%";

	public string StageText
	{
		get
		{
			return stageText;
		}
		private set
		{
			Set(ref stageText, value, "StageText");
		}
	}

	public string DetailText
	{
		get
		{
			return detailText;
		}
		private set
		{
			Set(ref detailText, value, "DetailText");
		}
	}

	public string StageCounter
	{
		get
		{
			return stageCounter;
		}
		private set
		{
			Set(ref stageCounter, value, "StageCounter");
		}
	}

	public void Report(StarterProgress p)
	{
		// Only Idle is promoted, so a report that arrives in Ready or Error updates the texts but
		// leaves the phase alone.
		if (Phase == StarterPhase.Idle)
		{
			Phase = StarterPhase.Loading;
		}
		Progress = p.Overall;
		StageText = p.Stage;
		DetailText = p.Detail;
		// StageIndex is zero-based; index 2 of 5 displays as 3/5.
		StageCounter = $"{StarterText.T("etap")} {p.StageIndex + 1}/{p.StageCount}";
		// The server state is kept unless this report carries one.
		if (p.Server.HasValue)
		{
			Server = p.Server.Value;
		}
	}

	public StarterResult Result => result;

	public void SetReady(StarterResult r)
	{
		result = r;
		Progress = 1.0;
		StageText = StarterText.T(r.NeedsUpdate ? "Gotowe! Launcher pobierze aktualizację" : "Gotowe! Wszystkie pliki są aktualne");
		DetailText = ((!r.NeedsUpdate) ? StarterText.T("Wybierz wersję gry, aby kontynuować") : (StarterText.T("Do pobrania") + ": " + TransferText(r.DownloadBytes) + " · " + StarterText.T("zrobi to launcher po starcie")));
		string globalVersionText;
		if (GlobalAllowed)
		{
			globalVersionText = r.GlobalVersion ?? StarterText.T("niedostępna");
		}
		else
		{
			globalVersionText = StarterText.T("Wymaga uprawnień konta");
		}
		GlobalVersionText = globalVersionText;
		BetaVersionText = r.BetaVersion ?? StarterText.T("niedostępna");
		// Global needs account permission plus either a known version or offline mode. Offline
		// mode likewise keeps beta selectable without a version.
		IsGlobalAvailable = GlobalAllowed && (r.GlobalVersion != null || r.Offline);
		IsBetaAvailable = r.BetaVersion != null || r.Offline;
		// An unavailable selection falls back to global if possible, otherwise to beta even when
		// beta is also unavailable. In that case LaunchCommand stays disabled.
		if (!IsChannelAvailable(SelectedChannel))
		{
			SelectedChannel = (IsGlobalAvailable ? "global" : "beta");
		}
		// The phase is set last so the requery it triggers sees the updated availability.
		Phase = StarterPhase.Ready;
	}

	public string ErrorTitle
	{
		get
		{
			return errorTitle;
		}
		private set
		{
			Set(ref errorTitle, value, "ErrorTitle");
		}
	}

	public string ErrorMessage
	{
		get
		{
			return errorMessage;
		}
		private set
		{
			Set(ref errorMessage, value, "ErrorMessage");
		}
	}

	public string ErrorCode
	{
		get
		{
			return errorCode;
		}
		private set
		{
			Set(ref errorCode, value, "ErrorCode");
		}
	}

	public bool CanContinueAnyway
	{
		get
		{
			return canContinueAnyway;
		}
		private set
		{
			Set(ref canContinueAnyway, value, "CanContinueAnyway");
		}
	}

	public void SetError(StarterStageException ex)
	{
		ErrorTitle = ex.Title;
		ErrorMessage = ex.UserMessage;
		// Appending the current StageCounter records the stage that failed next to the code.
		ErrorCode = $"{StarterText.T("Kod błędu")}: {ex.Code} · {StageCounter}";
		CanContinueAnyway = ex.CanContinue;
		// Any code starting with "STATUS" (case-sensitive) marks the server offline before the
		// error panel appears.
		if (ex.Code.StartsWith("STATUS", StringComparison.Ordinal))
		{
			Server = ServerState.Offline;
		}
		Phase = StarterPhase.Error;
	}

	public ServerState Server
	{
		get
		{
			return server;
		}
		set
		{
			// ServerText depends on Server and PlayersText, so both setters notify it.
			if (Set(ref server, value, "Server"))
			{
				OnChanged("ServerText");
			}
		}
	}

	public string PlayersText
	{
		get
		{
			return playersText;
		}
		set
		{
			if (Set(ref playersText, value, "PlayersText"))
			{
				OnChanged("ServerText");
			}
		}
	}

	public string ServerText
	{
		get
		{
			string text;
			// Any state other than Online or Offline shows the checking text.
			switch (Server)
			{
			case ServerState.Online:
				text = ((PlayersText == null) ? StarterText.T("Serwer online") : (StarterText.T("Serwer online") + " · " + PlayersText));
				break;
			case ServerState.Offline:
				text = StarterText.T("Serwer niedostępny");
				break;
			default:
				text = StarterText.T("Sprawdzanie serwera…");
				break;
			}
			return text;
		}
	}

	public string GlobalVersionText
	{
		get
		{
			return globalVersionText;
		}
		private set
		{
			Set(ref globalVersionText, value, "GlobalVersionText");
		}
	}

	public string BetaVersionText
	{
		get
		{
			return betaVersionText;
		}
		private set
		{
			Set(ref betaVersionText, value, "BetaVersionText");
		}
	}

	public bool IsGlobalAvailable
	{
		get
		{
			return isGlobalAvailable;
		}
		private set
		{
			Set(ref isGlobalAvailable, value, "IsGlobalAvailable");
		}
	}

	public bool IsBetaAvailable
	{
		get
		{
			return isBetaAvailable;
		}
		private set
		{
			Set(ref isBetaAvailable, value, "IsBetaAvailable");
		}
	}

	public string SelectedChannel
	{
		get
		{
			return selectedChannel;
		}
		set
		{
			// The value is normalized before comparison, so two inputs that normalize to the same
			// channel raise nothing.
			if (Set(ref selectedChannel, NormalizeChannel(value), "SelectedChannel"))
			{
				OnChanged("IsGlobalSelected");
				OnChanged("IsBetaSelected");
				OnChanged("ChannelHint");
			}
		}
	}

	public bool IsGlobalSelected => SelectedChannel == "global";

	public bool IsBetaSelected => SelectedChannel == "beta";

	public string ChannelHint => ((IsGlobalSelected ? "GLOBAL" : "BETA") + "  ·  " + StarterText.T("zapamiętamy Twój wybór"));

	private bool IsChannelAvailable(string c)
	{
		// Anything that does not normalize to "global" is judged by beta availability.
		if (!(NormalizeChannel(c) == "global"))
		{
			return IsBetaAvailable;
		}
		return IsGlobalAvailable;
	}

	public static string NormalizeChannel(string c)
	{
		return StarterChannels.Normalize(c);
	}

	public bool IsMuted
	{
		get
		{
			return Settings.Muted;
		}
		set
		{
			// The setter writes straight into the shared settings object and persists at once, so
			// each toggle costs one save.
			if (Settings.Muted != value)
			{
				Settings.Muted = value;
				Settings.SaveSafe();
				OnChanged("IsMuted");
			}
		}
	}

	public double Volume
	{
		get
		{
			return Settings.Volume;
		}
		set
		{
			double volume = Math.Clamp(value, 0.0, 1.0);
			// Changes under 0.001 are ignored to avoid a save for tiny slider moves; for example,
			// 0.5 to 0.5004 is dropped.
			if (Math.Abs(Settings.Volume - volume) > 0.001)
			{
				Settings.Volume = volume;
				Settings.SaveSafe();
				OnChanged("Volume");
			}
		}
	}

	public bool ReducedMotion
	{
		get
		{
			return Settings.ReducedMotion;
		}
		set
		{
			if (Settings.ReducedMotion != value)
			{
				Settings.ReducedMotion = value;
				Settings.SaveSafe();
				OnChanged("ReducedMotion");
			}
		}
	}

	public bool SkipIntro
	{
		get
		{
			return Settings.SkipIntro;
		}
		set
		{
			if (Settings.SkipIntro != value)
			{
				Settings.SkipIntro = value;
				Settings.SaveSafe();
				OnChanged("SkipIntro");
			}
		}
	}

	public bool FullScan
	{
		get
		{
			return Settings.FullScanNextStart;
		}
		set
		{
			if (Settings.FullScanNextStart != value)
			{
				Settings.FullScanNextStart = value;
				Settings.SaveSafe();
				OnChanged("FullScan");
			}
		}
	}

	public bool UseWideLayout
	{
		get
		{
			return Settings.WideLayout;
		}
		set
		{
			if (Settings.WideLayout != value)
			{
				Settings.WideLayout = value;
				Settings.SaveSafe();
				OnChanged("UseWideLayout");
			}
		}
	}

	public bool IsAdvancedOpen
	{
		get
		{
			return isAdvancedOpen;
		}
		set
		{
			Set(ref isAdvancedOpen, value, "IsAdvancedOpen");
		}
	}

	public string LauncherVersionText { get; }

	public ICommand SelectChannelCommand { get; }

	public ICommand LaunchCommand { get; }

	public ICommand RetryCommand { get; }

	public ICommand ContinueAnywayCommand { get; }

	public ICommand ShowDetailsCommand { get; }

	public ICommand ToggleAdvancedCommand { get; }

	/// <summary>
	/// Only progress, stage, detail, server and phase are reset. StageCounter and the error fields
	/// keep their old values until the next Report or SetError overwrites them.
	/// </summary>
	public void ResetForRetry()
	{
		Progress = 0.0;
		StageText = StarterText.T("Ponawianie…");
		DetailText = "";
		Server = ServerState.Checking;
		Phase = StarterPhase.Loading;
	}

	private static string TransferText(long bytes)
	{
		// Below 1 GiB the size shows as whole MB (524288000 bytes gives "500 MB"). From 1073741824
		// bytes up it shows as GB with one decimal (1610612736 gives "1.5 GB"), using the current
		// culture's separator.
		if (bytes < 1073741824)
		{
			return $"{bytes / 1048576.0:0} MB";
		}
		return $"{bytes / 1073741824.0:0.0} GB";
	}

	/// <summary>
	/// object.Equals handles null on either side. The return value tells callers whether to notify
	/// derived properties; the callers in this class pass the name explicitly.
	/// </summary>
	private bool Set<T>(ref T field, T value, [CallerMemberName] string name = null)
	{
		if (object.Equals(field, value))
		{
			return false;
		}
		field = value;
		OnChanged(name);
		return true;
	}

	private void OnChanged([CallerMemberName] string name = null)
	{
		this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
	}
}
