using System.IO;
using System.Text.Json;
using TelleMex.Core;

namespace TelleMex.App.State;

/// <summary>
/// Local availability diagnostics. Writes a JSON line only when the snapshot
/// actually changes, and keeps nothing beyond the snapshot state — no tokens,
/// account names, or server output ever reach this file.
/// </summary>
internal static class AvailabilityLog
{
    private static readonly string LogPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "Dalsavik", "Logs", "availability.log");

    private static LauncherAvailability? _last;

    public static void Record(LauncherAvailability av)
    {
        // Repeated snapshots are dropped here, so only changes reach the file.
        if (av == _last) return;
        // This is stored before the write, so a snapshot whose write fails is not tried again.
        _last = av;
        try
        {
            // Creates the Logs folder on first use and does nothing if it already exists.
            Directory.CreateDirectory(Path.GetDirectoryName(LogPath)!);
            var record = new
            {
                ts = DateTimeOffset.UtcNow,
                @event = "availability_changed",
                session = av.Session.ToString(),
                installation = av.Installation.ToString(),
                operation = av.Operation.ToString(),
                primary_action = av.ResolvePrimaryAction().ToString(),
                online = av.IsOnline,
                can_retry = av.CanRetry,
                error_code = av.ErrorCode
            };
            // Each record ends with a newline, giving one JSON object per line.
            File.AppendAllText(LogPath,
                JsonSerializer.Serialize(record, ManifestSecurity.Json) + "\n");
        }
        catch
        {
            // Diagnostics must never affect launcher behaviour.
        }
    }
}
