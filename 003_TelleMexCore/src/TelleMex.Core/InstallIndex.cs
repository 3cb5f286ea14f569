using System.Diagnostics;
using System.Security.Cryptography;
using System.Text.Json;

namespace TelleMex.Core;

/// <summary>
/// Hash cache of the installed files (.dalsavik/index.json). A quick scan trusts an entry while the file
/// keeps the size and write time it had when it was hashed.
/// </summary>
public sealed class InstallIndex
{
    public sealed record Entry(string Sha256, long Size, long WriteTicks);
    private sealed record Stored(string? LauncherVersion, DateTimeOffset? LastFullScanUtc, Dictionary<string, Entry>? Files);

    private readonly Dictionary<string, Entry> files = new(StringComparer.OrdinalIgnoreCase);
    public int Count => files.Count;
    public string? LauncherVersion { get; set; }
    public DateTimeOffset? LastFullScanUtc { get; set; }

    // Missing or corrupt means an empty index, which forces a full scan.
    public static InstallIndex Load(string path)
    {
        var index = new InstallIndex();
        try
        {
            if (!File.Exists(path)) return index;
            var stored = JsonSerializer.Deserialize<Stored>(File.ReadAllBytes(path), ManifestSecurity.Json);
            if (stored?.Files is null) return index;
            foreach (var (key, entry) in stored.Files) if (entry is not null) index.files[key] = entry;
            index.LauncherVersion = stored.LauncherVersion;
            index.LastFullScanUtc = stored.LastFullScanUtc;
        }
        catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException or NotSupportedException) { }
        return index;
    }

    public static void Delete(string path) { if (File.Exists(path)) File.Delete(path); }

    public void Save(string path)
    {
        string temp = path + ".new";
        File.WriteAllBytes(temp, JsonSerializer.SerializeToUtf8Bytes(new Stored(LauncherVersion, LastFullScanUtc, files), ManifestSecurity.Json));
        File.Move(temp, path, true);
    }

    public void Forget(string relativePath) => files.Remove(relativePath);

    public void Retain(IEnumerable<string> relativePaths)
    {
        var keep = new HashSet<string>(relativePaths, StringComparer.OrdinalIgnoreCase);
        foreach (string path in files.Keys.Where(p => !keep.Contains(p)).ToList()) files.Remove(path);
    }

    public bool Trusts(string relativePath, string targetFullPath, ReleaseFile file)
    {
        if (!files.TryGetValue(relativePath, out var entry) || !entry.Sha256.Equals(file.Sha256, StringComparison.OrdinalIgnoreCase)) return false;
        var info = new FileInfo(targetFullPath);
        return info.Exists && info.Length == file.Size && entry.Size == file.Size && info.LastWriteTimeUtc.Ticks == entry.WriteTicks;
    }

    public async Task<string?> HashAsync(string relativePath, string targetFullPath, CancellationToken ct)
    {
        try
        {
            var info = new FileInfo(targetFullPath);
            long ticks = info.LastWriteTimeUtc.Ticks;
            string hash;
            await using (var stream = new FileStream(targetFullPath, FileMode.Open, FileAccess.Read, FileShare.Read, 128 * 1024, true))
                hash = Convert.ToHexString(await SHA256.HashDataAsync(stream, ct)).ToLowerInvariant();
            files[relativePath] = new Entry(hash, info.Length, ticks);
            return hash;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { files.Remove(relativePath); return null; }
    }
}

/// <summary>Removes leftovers under .dalsavik: old download blobs, temporary files and finished rollback snapshots.</summary>
public static class StateJanitor
{
    public static CleanupReport Clean(string clientRoot, IReadOnlyCollection<ReleaseFile> pending)
    {
        string root = Path.GetFullPath(clientRoot), state = Path.Combine(root, ".dalsavik");
        var report = CleanupReport.Empty;
        if (!Directory.Exists(state)) return report;
        var keep = new HashSet<string>(pending.Select(f => f.Sha256.ToLowerInvariant()));
        string cache = Path.Combine(state, "cache");
        if (Directory.Exists(cache))
            foreach (string file in Directory.EnumerateFiles(cache))
                if (!keep.Contains(Path.GetFileName(file).Split('.')[0].ToLowerInvariant())) report = report.Add(DeleteFile(file));
        foreach (string file in Directory.EnumerateFiles(state, "*.new")) report = report.Add(DeleteFile(file));
        foreach (string file in Directory.EnumerateFiles(root, "*.dalsavik-new", new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true, AttributesToSkip = FileAttributes.ReparsePoint }))
            report = report.Add(DeleteFile(file));
        // Snapshots seed OwnedHistory until its ledger exists; the one a pending journal names must stay.
        string rollback = Path.Combine(state, "rollback"), journal = Path.Combine(state, "transaction.json");
        if (Directory.Exists(rollback) && File.Exists(OwnedHistory.PathIn(state)) && !File.Exists(journal))
            foreach (string dir in Directory.EnumerateDirectories(rollback))
            {
                long bytes = Directory.EnumerateFiles(dir, "*", SearchOption.AllDirectories).Sum(f => new FileInfo(f).Length);
                Directory.Delete(dir, true);
                report = report.Add(new(1, bytes));
            }
        return report;
    }

    private static CleanupReport DeleteFile(string path)
    {
        long bytes = new FileInfo(path).Length;
        File.Delete(path);
        return new(1, bytes);
    }
}

/// <summary>
/// Proof that a folder is an install of this launcher: prefix rules may only delete in such a folder.
/// It is written once a verified manifest has been installed there.
/// </summary>
public sealed class InstallMarker
{
    private InstallMarker() { }

    public static InstallMarker? Ensure(string clientRoot, string stateDir, bool hasPreviousManifest)
    {
        string path = Path.Combine(stateDir, "install.marker");
        if (File.Exists(path)) return new InstallMarker();
        if (!hasPreviousManifest) return null;
        File.WriteAllText(path, Path.GetFullPath(clientRoot));
        return new InstallMarker();
    }
}

/// <summary>Starts the game client while holding a lock that other launchers on this machine share.</summary>
public sealed class ClientLaunchGuard(string? lockName, TimeSpan? wait)
{
    public Process Start(ProcessStartInfo info, CancellationToken ct, bool allowMultiple)
    {
        ct.ThrowIfCancellationRequested();
        using var gate = new Mutex(false, lockName ?? "DalsavikClientLaunch");
        bool owned;
        try { owned = gate.WaitOne(wait ?? TimeSpan.FromSeconds(5)); }
        catch (AbandonedMutexException) { owned = true; }
        if (!owned) throw new InvalidOperationException(UiText.T("Inny launcher uruchamia klienta. Sprobuj ponownie."));
        try
        {
            Process[] running = Process.GetProcessesByName(Path.GetFileNameWithoutExtension(info.FileName));
            foreach (Process process in running) process.Dispose();
            if (!allowMultiple && running.Length > 0) throw new InvalidOperationException(UiText.T("Klient jest juz uruchomiony"));
            return Process.Start(info) ?? throw new InvalidOperationException(UiText.T("Nie mozna sprawdzic uruchomionego klienta."));
        }
        finally { gate.ReleaseMutex(); }
    }
}
