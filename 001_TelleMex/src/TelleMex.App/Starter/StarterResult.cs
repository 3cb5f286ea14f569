/*
 * Outcome of the starter run: channel, client folder, versions, verified release and update plan,
 * plus the offline, ping and launcher-outdated values.
 */
using TelleMex.Core;

namespace TelleMex.App.Starter;

public sealed record StarterResult(
    string Channel,
    string ClientRoot,
    bool FirstRun,
    string GlobalVersion,
    string BetaVersion,
    VerifiedRelease Release,
    UpdatePlan Plan,
    bool Offline,
    int? PingMs,
    string? PlanManifestUrl = null,
    DateTimeOffset? PlanCreatedUtc = null,
    bool LauncherOutdated = false)
{
    /// <summary>Czy jest do czego aktualizować (lub ściągnąć od zera).</summary>
    public bool NeedsUpdate => Plan?.NeedsUpdate == true;

    /// <summary>
    /// Sums Size over Plan.Changed; a null Plan gives 0.
    /// </summary>
    public long DownloadBytes => Plan?.Changed.Sum(f => f.Size) ?? 0;
}
