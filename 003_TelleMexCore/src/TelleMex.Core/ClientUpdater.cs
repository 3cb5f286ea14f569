/*
 * Keeps a client installation under a root directory in step with a signed release manifest
 * fetched from a ReleaseClient. CheckAsync first rolls back any interrupted install, then compares
 * local files with the manifest (quickly through index entries or fully by hashing) and collects
 * changed and obsolete files into an UpdatePlan. InstallAsync downloads the changed files to a
 * cache, backs up every path it will touch, writes a journal and only then replaces, deletes and
 * re-hashes files; any failure replays the journal through Recover. LaunchAsync runs a quick check
 * and re-hashes the executable and init.lua before starting the client. The index, manifest copy,
 * journal and rollback backups all live in a state directory inside the root.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text.Json;

namespace TelleMex.Core;

/// <summary>
/// Holds no lock, so concurrent calls on one root would read and write the same index, journal and
/// backup files.
/// </summary>
public sealed class ClientUpdater
{
    private readonly string root;
    private readonly string state;
    /// <summary>
    /// Public key passed to ManifestSecurity.Verify and OwnedHistory.Import to check stored
    /// manifests.
    /// </summary>
    private readonly string key;
    /// <summary>
    /// Raw version string compared with the one saved in the index; a different value forces a full
    /// scan in Auto and Refresh modes.
    /// </summary>
    private readonly string? launcherVersionText;
    private readonly ReleaseClient remote;
    /// <summary>
    /// Longest age of the last full scan before Auto or Refresh mode scans fully again.
    /// </summary>
    public TimeSpan FullScanInterval { get; set; } = TimeSpan.FromDays(7);
    public CleanupReport LastCleanup { get; private set; } = CleanupReport.Empty;
    public ScanMode LastScanMode { get; private set; } = ScanMode.Full;
    /// <summary>
    /// Cap on the files that prefix rules may match, counted across all rules in one FindObsolete
    /// call; going over aborts the check with an exception.
    /// </summary>
    public int RuleRemovalLimit { get; set; } = 20000;
    private readonly Version launcherVersion;

    /// <summary>
    /// Version.Parse throws on a malformed currentVersion, and on a single number such as "1". The
    /// root is normalised to a full path because later prefix checks compare against it as a
    /// string.
    /// </summary>
    public ClientUpdater(string clientRoot, ReleaseClient remote, string publicKey, string currentVersion = "0.1.0")
    {
        launcherVersionText = currentVersion;
        launcherVersion = Version.Parse(currentVersion);
        root = Path.GetFullPath(clientRoot);
        state = Path.Combine(root, ".dalsavik");
        key = publicKey;
        this.remote = remote;
        Directory.CreateDirectory(state);
    }

    /// <summary>
    /// Skips reparse points, so rule enumeration does not descend through links or junctions into
    /// folders outside the root.
    /// </summary>
    private static readonly EnumerationOptions NoLinks = new()
    {
        RecurseSubdirectories = true,
        IgnoreInaccessible = true,
        AttributesToSkip = FileAttributes.ReparsePoint
    };

    private string IndexPath => Path.Combine(state, "index.json");

    /// <summary>
    /// Looks up processes named after the executable and three fixed client names, and reports true
    /// only when one's main module lies inside the root. A Win32Exception while reading the module
    /// counts as running, so an unreadable process blocks the update. A process that exits
    /// mid-check raises InvalidOperationException and is skipped. Every Process object is disposed
    /// in the finally block, even after an early return.
    /// </summary>
    public bool ClientRunning(string executable)
    {
        string[] names = [Path.GetFileNameWithoutExtension(executable), "otclient", "otclient_gl_x64", "otclient_dx_x64"];
        foreach (string name in names.Distinct(StringComparer.OrdinalIgnoreCase))
        {
            Process[] processes = Process.GetProcessesByName(name);
            try
            {
                foreach (Process process in processes)
                {
                    try
                    {
                        if (process.MainModule?.FileName is { } path && path.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                            return true;
                    }
                    catch (System.ComponentModel.Win32Exception) { return true; }
                    catch (InvalidOperationException) { }
                }
            }
            finally { foreach (Process process in processes) process.Dispose(); }
        }
        return false;
    }

    /// <summary>
    /// Returns null only when no manifest.json is stored; otherwise it reads the manifest and its
    /// signature and returns what ManifestSecurity.Verify gives.
    /// </summary>
    private VerifiedRelease? Previous()
    {
        string manifest = Path.Combine(state, "manifest.json");
        return File.Exists(manifest) ? ManifestSecurity.Verify(File.ReadAllBytes(manifest), File.ReadAllBytes(Path.Combine(state, "manifest.sig")), key) : null;
    }

    /// <summary>
    /// True for an empty index, a launcher version change, no recorded full scan, a scan older than
    /// FullScanInterval, or a timestamp in the future after the clock moved back. Example: a scan
    /// eight days ago with the default seven days gives true.
    /// </summary>
    private bool NeedsFullScan(InstallIndex index) =>
        index.Count == 0 ||
        index.LauncherVersion != launcherVersionText ||
        index.LastFullScanUtc is not { } scan ||
        DateTimeOffset.UtcNow - scan > FullScanInterval ||
        DateTimeOffset.UtcNow < scan;

    /// <summary>
    /// A missing file or a size mismatch drops the index entry and fails. In quick mode an index
    /// entry that Trusts accepts passes without hashing. Otherwise the hash from the index is
    /// compared with the manifest SHA-256 ignoring case, and a null hash fails.
    /// </summary>
    private static async Task<bool> VerifyAsync(InstallIndex index, string root, ReleaseFile file, bool quick, CancellationToken ct)
    {
        string target = ManifestSecurity.Target(root, file.Path);
        if (!File.Exists(target))
        {
            index.Forget(file.Path);
            return false;
        }
        if (quick && index.Trusts(file.Path, target, file))
            return true;
        FileInfo info = new(target);
        if (info.Length != file.Size)
        {
            index.Forget(file.Path);
            return false;
        }
        string? hash = await index.HashAsync(file.Path, target, ct);
        return hash is not null && hash.Equals(file.Sha256, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Index write errors are swallowed, so a failed save never fails a check or an install.
    /// </summary>
    private void SaveIndex(InstallIndex index)
    { try { index.Save(IndexPath); } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { } }

    /// <summary>
    /// IO and access errors give an empty report instead of failing the caller.
    /// </summary>
    public CleanupReport Cleanup(IReadOnlyCollection<ReleaseFile> pending)
    {
        try { LastCleanup = StateJanitor.Clean(root, pending); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { LastCleanup = CleanupReport.Empty; }
        return LastCleanup;
    }

    public async Task<UpdatePlan> CheckAsync(IProgress<UpdateProgress>? progress = null, CancellationToken ct = default, ScanMode mode = ScanMode.Auto)
    {
        // Rolls back an interrupted install first, so half-written files are restored before they
        // are scanned.
        Recover();
        VerifiedRelease release = await remote.FetchAsync(ct);
        // Stops when the release requires a newer launcher than the one given to the constructor.
        if (Version.Parse(release.Manifest.MinimumLauncherVersion) > launcherVersion)
            throw new InvalidOperationException("Wymagany nowszy launcher Pobierz instalator ze strony Dalsavik");
        VerifiedRelease? previous = Previous();

        InstallIndex index = InstallIndex.Load(IndexPath);
        // Full, FullScan, Verify and Repair always hash everything; Auto and Refresh do so only
        // when NeedsFullScan says so; any other mode is quick.
        bool full = mode is ScanMode.Full or ScanMode.FullScan or ScanMode.Verify or ScanMode.Repair || (mode is ScanMode.Auto or ScanMode.Refresh && NeedsFullScan(index));
        LastScanMode = full ? ScanMode.Full : ScanMode.Quick;
        string label = full ? "Sprawdzanie integralnosci " : "Sprawdzanie ";
        List<ReleaseFile> changed = [];
        int checkedFiles = 0;
        foreach (ReleaseFile file in release.Manifest.Files)
        {
            ct.ThrowIfCancellationRequested();
            // Percent is files checked so far over the manifest count, e.g. the 3rd of 200 files
            // reports 1.5.
            progress?.Report(new(label + file.Path, ++checkedFiles * 100d / release.Manifest.Files.Count, 0, 0, 0, 0, 0));
            if (!await VerifyAsync(index, root, file, !full, ct))
                changed.Add(file);
        }
        // Drops index entries for paths the new manifest no longer lists.
        index.Retain(release.Manifest.Files.Select(f => f.Path));
        if (full)
        {
            // Only a full scan refreshes the timestamp and version, so quick scans cannot postpone
            // the next full scan.
            index.LastFullScanUtc = DateTimeOffset.UtcNow;
            index.LauncherVersion = launcherVersionText;
        }
        SaveIndex(index);
        // The marker's presence decides whether obsolete rules are applied and rule directories
        // pruned.
        InstallMarker? marker = InstallMarker.Ensure(root, state, previous is not null);
        OwnedHistory owned = OwnedHistory.Load(state);
        // History is imported once when none was loaded, and saved only if the import added
        // entries.
        if (!owned.Loaded && owned.Import(state, key) > 0)
            TrySave(owned);
        var (removed, bytes) = FindObsolete(release.Manifest, previous, owned, marker is not null);
        Cleanup(changed);
        if (marker is not null) LastCleanup = LastCleanup.Add(PruneRuleDirectories(release.Manifest));
        return new(release, changed, removed, bytes);
    }

    /// <summary>
    /// Must be set before CheckAsync for rules that require "cloudSession" to take effect.
    /// </summary>
    public bool CloudSessionConfirmed { get; set; }

    private void TrySave(OwnedHistory owned)
    { try { owned.Save(state); } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { } }

    /// <summary>
    /// A rule is active when it has no requirement, or requires "cloudSession" and the session is
    /// confirmed; any other requirement value keeps it inactive.
    /// </summary>
    private IEnumerable<ObsoleteRule> ActiveRules(ReleaseManifest manifest) =>
        (manifest.Obsolete ?? []).Where(r => r.Requires is null || (r.Requires == "cloudSession" && CloudSessionConfirmed));

    /// <summary>
    /// Gives null for paths that ManifestSecurity.Target rejects, so callers skip them.
    /// </summary>
    private string? SafeTarget(string relative)
    {
        try { return ManifestSecurity.Target(root, relative); }
        catch (InvalidDataException) { return null; }
    }

    /// <summary>
    /// Candidates are the previous manifest's files, paths in the owned history and rule matches; a
    /// candidate is reported only if the new manifest lacks it, the preserve policy does not cover
    /// it and it exists on disk. Bytes is the sum of those files' sizes.
    /// </summary>
    private (List<string> Removed, long Bytes) FindObsolete(ReleaseManifest manifest, VerifiedRelease? previous, OwnedHistory owned, bool rulesAllowed)
    {
        HashSet<string> active = new(manifest.Files.Select(f => f.Path), StringComparer.OrdinalIgnoreCase);
        PreservePolicy preserve = new(manifest.Preserve);
        HashSet<string> eligible = new(StringComparer.OrdinalIgnoreCase);

        foreach (ReleaseFile file in previous?.Manifest.Files ?? [])
            eligible.Add(file.Path);
        foreach (string path in owned.Active)
            eligible.Add(path);

        if (rulesAllowed)
        {
            int ruleCount = 0;
            foreach (ObsoleteRule rule in ActiveRules(manifest))
            {
                if (rule.Path is not null)
                    eligible.Add(rule.Path);
                else if (rule.Prefix is { } prefix && SafeTarget(prefix[..^1]) is { } directory && Directory.Exists(directory))
                    foreach (string file in Directory.EnumerateFiles(directory, "*", NoLinks))
                    {
                        // Converted to a root-relative path with forward slashes so it matches
                        // manifest paths in the set.
                        string relative = Path.GetRelativePath(root, file).Replace(Path.DirectorySeparatorChar, '/');
                        try { ManifestSecurity.ValidatePath(relative); } catch (InvalidDataException) { continue; }
                        // Counted only after validation, so rejected paths do not use up the
                        // limit.
                        if (++ruleCount > RuleRemovalLimit)
                            throw new InvalidOperationException("Reguly usuwania wskazuja zbyt wiele plikow. Aktualizacja wstrzymana dla bezpieczenstwa");
                        eligible.Add(relative);
                    }
            }
        }

        List<string> removed = [];
        long bytes = 0;
        // Sorted so the removal list comes out in a stable order.
        foreach (string path in eligible.Order(StringComparer.OrdinalIgnoreCase))
        {
            if (active.Contains(path) || preserve.Covers(path)) continue;
            string? target = SafeTarget(path);
            if (target is not null && File.Exists(target)) { removed.Add(path); bytes += new FileInfo(target).Length; }
        }
        return (removed, bytes);
    }

    /// <summary>
    /// Deletes empty directories depth-first and returns how many it deleted. It refuses reparse
    /// points, paths outside the root, the state directory and preserved directories. Example: if a
    /// holds only an empty b, b is deleted, a becomes empty and is deleted too, giving 2.
    /// </summary>
    private int PruneEmpty(string dir, PreservePolicy preserve)
    {
        if (!Directory.Exists(dir) || File.GetAttributes(dir).HasFlag(FileAttributes.ReparsePoint)) return 0;
        string path = Path.GetFullPath(dir);
        if (!path.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) ||
            path.StartsWith(state, StringComparison.OrdinalIgnoreCase))
            return 0;
        if (preserve.CoversDirectory(Path.GetRelativePath(root, path).Replace(Path.DirectorySeparatorChar, '/')))
            return 0;
        int removedCount = 0;
        foreach (string child in Directory.EnumerateDirectories(path))
            removedCount += PruneEmpty(child, preserve);
        if (!Directory.EnumerateFileSystemEntries(path).Any())
        {
            try
            {
                // Non-recursive delete, so a file created since the emptiness check makes it fail,
                // and that failure is ignored.
                Directory.Delete(path, false);
                removedCount++;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }
        return removedCount;
    }

    /// <summary>
    /// Prunes empty directories under each active prefix rule's folder and reports the count with a
    /// second value of zero.
    /// </summary>
    private CleanupReport PruneRuleDirectories(ReleaseManifest manifest)
    {
        PreservePolicy preserve = new(manifest.Preserve);
        int removed = 0;
        foreach (ObsoleteRule rule in ActiveRules(manifest).Where(r => r.Prefix is not null))
            if (SafeTarget(rule.Prefix![..^1]) is { } directory)
                removed += PruneEmpty(directory, preserve);
        return new(removed, 0);
    }

    /// <summary>
    /// Climbs from each removed file's folder towards the root, deleting empty folders and stopping
    /// at the first one that is kept or not empty. A rejected path falls back to the root's parent,
    /// which fails the loop test at once.
    /// </summary>
    private void PruneParents(IEnumerable<string> removedPaths, PreservePolicy preserve)
    {
        foreach (string path in removedPaths)
        {
            string? directory = Path.GetDirectoryName(SafeTarget(path) ?? root);
            while (directory is not null && directory.Length > root.Length && directory.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            {
                if (Directory.Exists(directory) && !Directory.EnumerateFileSystemEntries(directory).Any() && PruneEmpty(directory, preserve) > 0)
                    directory = Path.GetDirectoryName(directory);
                else break;
            }
        }
    }

    private string JournalPath => Path.Combine(state, "transaction.json");
    /// <summary>
    /// Existed tells Recover whether to restore a backup copy or delete the file the install
    /// created.
    /// </summary>
    private sealed record Change(string Path, bool Existed);
    private sealed record Journal(string Backup, List<Change> Changes, bool HadManifest);

    /// <summary>
    /// Writes a sibling ".new" file and then moves it over the target, so the target is replaced by
    /// a rename instead of being rewritten in place.
    /// </summary>
    private static void Atomic(string path, byte[] bytes)
    {
        string staged = path + ".new";
        File.WriteAllBytes(staged, bytes);
        File.Move(staged, path, true);
    }

    public void Recover()
    {
        if (!File.Exists(JournalPath)) return;
        // Cached hashes may describe half-installed files, so the index is discarded.
        InstallIndex.Delete(IndexPath);
        Journal journal = JsonSerializer.Deserialize<Journal>(File.ReadAllText(JournalPath), ManifestSecurity.Json) ?? throw new InvalidDataException("Uszkodzony dziennik odzyskiwania");
        // The backup id must be a 32-digit "N" GUID, so the journal can only name a plain folder
        // under rollback.
        if (!Guid.TryParseExact(journal.Backup, "N", out _)) throw new InvalidDataException("Nieprawidlowy backup");
        string backup = Path.Combine(state, "rollback", journal.Backup);
        // Undone in reverse order of recording; files with a copy are restored, and files the
        // install created are deleted.
        foreach (Change change in journal.Changes.AsEnumerable().Reverse())
        {
            string live = ManifestSecurity.Target(root, change.Path), stored = ManifestSecurity.Target(backup, change.Path);
            if (change.Existed)
            {
                if (!File.Exists(stored)) throw new IOException("Brak kopii pliku " + change.Path);
                Directory.CreateDirectory(Path.GetDirectoryName(live)!);
                File.Copy(stored, live, true);
            }
            else if (File.Exists(live)) File.Delete(live);
        }
        foreach (string metadata in new[] { "manifest.json", "manifest.sig" })
        {
            string target = Path.Combine(state, metadata);
            // Restores the earlier manifest and signature, or removes them if none existed before
            // the install.
            if (journal.HadManifest) File.Copy(Path.Combine(backup, "metadata", metadata), target, true);
            else if (File.Exists(target)) File.Delete(target);
        }
        // The journal is deleted only after every restore, so a crash partway through repeats the
        // whole recovery next time.
        File.Delete(JournalPath);
        try { Directory.Delete(backup, true); } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    public async Task InstallAsync(UpdatePlan plan, IProgress<UpdateProgress>? progress = null, CancellationToken ct = default)
    {
        if (ClientRunning(plan.Release.Manifest.Executable))
            throw new InvalidOperationException("Wyloguj sie i zamknij klienta przed aktualizacja");
        Recover();
        string cache = Path.Combine(state, "cache");
        long existing = plan.Changed.Select(f => f.Path).Concat(plan.Removed).Distinct(StringComparer.OrdinalIgnoreCase)
            .Select(p => ManifestSecurity.Target(root, p)).Where(File.Exists).Sum(p => new FileInfo(p).Length);
        // Twice the download size plus the size of every file to replace or delete, plus 100 MiB
        // spare; e.g. 50 MiB to download and 30 MiB existing requires 230 MiB free.
        long required = plan.DownloadBytes * 2 + existing + 100L * 1024 * 1024;
        if (new DriveInfo(Path.GetPathRoot(root)!).AvailableFreeSpace < required)
            throw new IOException("Za malo miejsca na dysku");

        Dictionary<string, string> downloads = [];
        int current = 0;
        long completed = 0;
        foreach (ReleaseFile file in plan.Changed)
        {
            ct.ThrowIfCancellationRequested();
            string fileLabel = file.Path;
            // Adds the current file's bytes to the bytes already finished, so overall progress
            // grows steadily within each file.
            var inline = new InlineProgress<UpdateProgress>(p => progress?.Report(new(
                $"Pobieranie {fileLabel}  {current + 1}/{plan.Changed.Count}",
                plan.DownloadBytes == 0 ? 100 : (completed + p.Bytes) * 100d / plan.DownloadBytes,
                completed + p.Bytes, plan.DownloadBytes, p.BytesPerSecond, p.Bytes, p.Total)));
            progress?.Report(new($"Pobieranie {fileLabel}  {current + 1}/{plan.Changed.Count}", plan.DownloadBytes == 0 ? 100 : completed * 100d / plan.DownloadBytes, completed, plan.DownloadBytes, 0, 0, file.Size));
            downloads[file.Path] = await remote.DownloadAsync(file, cache, inline, ct);
            current++;
            completed += file.Size;
            progress?.Report(new("Pobrano " + fileLabel, plan.DownloadBytes == 0 ? 100 : completed * 100d / plan.DownloadBytes, completed, plan.DownloadBytes, 0, file.Size, file.Size));
        }
        // Checked again because the client may have been started during a long download.
        if (ClientRunning(plan.Release.Manifest.Executable)) throw new InvalidOperationException("Klient zostal uruchomiony podczas pobierania");

        string backupId = Guid.NewGuid().ToString("N");
        string backup = Path.Combine(state, "rollback", backupId);
        List<Change> changes = [];
        // Distinct keeps a path that is both changed and removed from being recorded or copied
        // twice.
        foreach (string path in plan.Changed.Select(f => f.Path).Concat(plan.Removed).Distinct(StringComparer.OrdinalIgnoreCase))
        {
            string target = ManifestSecurity.Target(root, path);
            bool existed = File.Exists(target);
            changes.Add(new(path, existed));
            if (existed)
            {
                string copy = ManifestSecurity.Target(backup, path);
                Directory.CreateDirectory(Path.GetDirectoryName(copy)!);
                File.Copy(target, copy, true);
            }
        }
        bool hadManifest = File.Exists(Path.Combine(state, "manifest.json"));
        if (hadManifest)
        {
            Directory.CreateDirectory(Path.Combine(backup, "metadata"));
            foreach (string metadata in new[] { "manifest.json", "manifest.sig" })
                File.Copy(Path.Combine(state, metadata), Path.Combine(backup, "metadata", metadata), true);
        }
        InstallIndex.Delete(IndexPath);
        // The journal is committed before any live file changes; from this point Recover can undo
        // the install.
        Atomic(JournalPath, JsonSerializer.SerializeToUtf8Bytes(new Journal(backupId, changes, hadManifest), ManifestSecurity.Json));
        try
        {
            foreach (ReleaseFile file in plan.Changed)
            {
                ct.ThrowIfCancellationRequested();
                string target = ManifestSecurity.Target(root, file.Path);
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                // A unique staging name beside the target keeps the final move on one volume; the
                // finally block removes a leftover staged copy.
                string staged = target + "." + Guid.NewGuid().ToString("N") + ".dalsavik-new";
                try
                {
                    File.Copy(downloads[file.Path], staged);
                    File.Move(staged, target, true);
                }
                finally { if (File.Exists(staged)) File.Delete(staged); }
            }
            PreservePolicy preserve = new(plan.Release.Manifest.Preserve);
            foreach (string path in plan.Removed)
            {
                ct.ThrowIfCancellationRequested();
                // Preserved paths are left in place even when the plan lists them.
                if (!preserve.Covers(path))
                {
                    string target = ManifestSecurity.Target(root, path);
                    // Attributes are reset so a read-only file can be deleted.
                    if (File.Exists(target)) { File.SetAttributes(target, FileAttributes.Normal); File.Delete(target); }
                }
            }
            PruneParents(plan.Removed, preserve);
            // A fresh index forces every manifest file to be hashed again; any mismatch throws and
            // the catch block rolls back.
            InstallIndex index = new();
            int verified = 0;
            foreach (ReleaseFile file in plan.Release.Manifest.Files)
            {
                progress?.Report(new("Sprawdzanie instalacji " + file.Path, ++verified * 100d / plan.Release.Manifest.Files.Count, 0, 0, 0, 0, 0));
                if (!await VerifyAsync(index, root, file, false, ct)) throw new IOException("Kontrola instalacji nie powiodla sie");
            }
            Atomic(Path.Combine(state, "manifest.json"), plan.Release.Bytes);
            Atomic(Path.Combine(state, "manifest.sig"), plan.Release.Signature);
            // Deleting the journal is the commit point; the new manifest and signature are stored
            // first, so a crash before it restores the old ones.
            File.Delete(JournalPath);
            index.LastFullScanUtc = DateTimeOffset.UtcNow;
            index.LauncherVersion = launcherVersionText;
            SaveIndex(index);
        }
        catch { Recover(); throw; }
        // History is updated only after the commit, outside the rollback block.
        OwnedHistory owned = OwnedHistory.Load(state);
        if (!owned.Loaded) owned.Import(state, key);
        owned.Record(plan.Release.Manifest);
        owned.MarkRemoved(plan.Removed, plan.Release.Manifest.Version);
        TrySave(owned);
        Cleanup([]);
        progress?.Report(new("Instalacja zakonczona", 100, 0, 0, 0, 0, 0));
    }

    public async Task<Process> LaunchAsync(CancellationToken ct = default, IReadOnlyDictionary<string, string>? environment = null, bool allowMultiple = false)
    {
        // A quick check can pass through index entries, so the two startup files are hashed fully
        // below.
        UpdatePlan plan = await CheckAsync(null, ct, ScanMode.Quick);
        if (plan.NeedsUpdate) throw new InvalidOperationException("Dostepna aktualizacja Pobierz pliki przed gra");
        InstallIndex verifiedStartup = InstallIndex.Load(IndexPath);
        foreach (ReleaseFile file in plan.Release.Manifest.Files)
            if ((file.Path.Equals(plan.Release.Manifest.Executable, StringComparison.OrdinalIgnoreCase) ||
                 file.Path.Equals("init.lua", StringComparison.OrdinalIgnoreCase)) &&
                !await VerifyAsync(verifiedStartup, root, file, false, ct))
            { SaveIndex(verifiedStartup); throw new InvalidOperationException("Dostepna aktualizacja Pobierz pliki przed gra"); }
        SaveIndex(verifiedStartup);
        if (!allowMultiple && ClientRunning(plan.Release.Manifest.Executable)) throw new InvalidOperationException("Klient jest juz uruchomiony");
        // Shell execution is off because the argument list and environment edits need it off.
        ProcessStartInfo info = new(ManifestSecurity.Target(root, plan.Release.Manifest.Executable)) { WorkingDirectory = root, UseShellExecute = false };
        // Falls back to "pl" when no language is stored; Validate runs before the value becomes an
        // argument.
        string language = InstallPreferences.Load().Language ?? "pl";
        UiText.Validate(language);
        info.ArgumentList.Add("--dalsavik-locale=" + language);
        // Removes these variables so values inherited from the launcher's environment do not reach
        // the client; only the caller's dictionary can set them.
        foreach (string consumed in new[] { "DALSAVIK_LAUNCH_PIPE", "DALSAVIK_DEVICE_TOKEN", "DALSAVIK_ACCOUNT", "DALSAVIK_PASSWORD", "DALSAVIK_CHARACTER", "DALSAVIK_LAUNCH_PERMIT" })
            info.Environment.Remove(consumed);
        if (environment is not null) foreach (var pair in environment) info.Environment[pair.Key] = pair.Value;
        return new ClientLaunchGuard(null, null).Start(info, ct, allowMultiple);
    }
}
