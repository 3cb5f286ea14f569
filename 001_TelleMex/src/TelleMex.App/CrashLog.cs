/*
 * Appends a UTC-timestamped exception record to launcher.log under the local application data
 * folder. A lock serialises writers within the process, and any failure is swallowed.
 */
namespace TelleMex.App;

internal static class CrashLog
{
    private static readonly object Gate = new();

    public static void Write(Exception error)
    {
        try
        {
            lock (Gate)
            {
                var directory = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "Dalsavik",
                    "Logs");
                Directory.CreateDirectory(directory);
                var file = Path.Combine(directory, "launcher.log");
                // Past 2 MiB the log is renamed to .previous, replacing any older copy, so at most
                // two files are kept.
                if (File.Exists(file) && new FileInfo(file).Length > 2 * 1024 * 1024)
                    File.Move(file, file + ".previous", overwrite: true);
                File.AppendAllText(file, $"{DateTimeOffset.UtcNow:O} {error}{Environment.NewLine}");
            }
        }
        catch (Exception)
        {
            // The crash reporter must never introduce a second failure path.
        }
    }
}
