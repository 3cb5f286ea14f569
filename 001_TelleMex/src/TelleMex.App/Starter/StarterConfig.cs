/*
 * Loads the launcher settings from launcher.json in the application base directory and turns every
 * failure into a StarterStageException. A missing file gives ConfigMissing. Unreadable JSON, a
 * null result, a non-absolute manifest base URL or an unparsable launcher version give
 * ConfigInvalid.
 */
using System.IO;
using System.Text.Json;
using TelleMex.Core;

namespace TelleMex.App.Starter;

/// <summary>
/// Konfiguracja startera (launcher.json obok exe — dostarczony razem z launcherem).
/// </summary>
public sealed record StarterConfig(
    string ManifestBaseUrl,
    string FeedUrl,
    string PortalUrl,
    string ClientFolder,
    string LauncherVersion,
    string? TlsPin = null)
{
    public static StarterConfig Load()
    {
        var path = Path.Combine(AppContext.BaseDirectory, "launcher.json");
        if (!File.Exists(path))
            throw new StarterStageException(StarterErrors.ConfigMissing, null);

        try
        {
            var cfg = JsonSerializer.Deserialize<StarterConfig>(File.ReadAllText(path), ManifestSecurity.Json)
                      ?? throw new InvalidDataException("pusty plik");
            // Only these two fields are checked; FeedUrl, PortalUrl, ClientFolder and TlsPin pass
            // through as read.
            if (!Uri.TryCreate(cfg.ManifestBaseUrl, UriKind.Absolute, out _)
                || !Version.TryParse(cfg.LauncherVersion, out _))
                throw new InvalidDataException("manifestBaseUrl/launcherVersion");
            return cfg;
        }
        catch (Exception ex) when (ex is not StarterStageException)
        {
            throw new StarterStageException(StarterErrors.ConfigInvalid, ex);
        }
    }
}
