using System.Text.Json;
using System.Linq;

namespace TelleMex.Core;

// Entries are immutable records, so editing one means building a new record; the with expression
// spells that out and keeps call sites free of "owner.Paths[x] = old with {...}".
public sealed record OwnedEntry(string FirstVersion, string LastVersion, string Sha256, string? RemovedIn = null);

// Ledger of files ever shipped by this launcher - the release manifest only lists what a release
// still has, so its disappearance is otherwise undetectable. Lives in the state directory, next to
// the current manifest, so history survives switching releases.
public sealed class OwnedHistory
{
    private readonly Dictionary<string, OwnedEntry> paths = new(StringComparer.OrdinalIgnoreCase);

    public static string PathIn(string state) => Path.Combine(state, "owned.json");

    public int Count => paths.Count;
    public bool Loaded { get; private set; }

    // Missing, unreadable or corrupt all mean "no history", not an error.
    public static OwnedHistory Load(string state)
    {
        var history = new OwnedHistory();
        try
        {
            var path = PathIn(state);
            if (!File.Exists(path)) return history;
            var stored = JsonSerializer.Deserialize<Stored>(File.ReadAllBytes(path), ManifestSecurity.Json);
            if (stored is null || stored.Schema != 1 || stored.Paths is null) return history;
            foreach (var (key, entry) in stored.Paths)
            {
                // A tampered ledger must not seed a traversal path into the cleanup set.
                try { ManifestSecurity.ValidatePath(key); } catch (InvalidDataException) { continue; }
                if (entry is not null) history.paths[key] = entry;
            }
            history.Loaded = true;
        }
        catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException or NotSupportedException) { }
        return history;
    }

    public void Save(string state)
    {
        var path = PathIn(state);
        var temp = path + ".new";
        var stored = new Stored(1, new Dictionary<string, OwnedEntry>(paths, StringComparer.OrdinalIgnoreCase));
        File.WriteAllBytes(temp, JsonSerializer.SerializeToUtf8Bytes(stored, ManifestSecurity.Json));
        File.Move(temp, path, true);
        Loaded = true;
    }

    // Called after an apply lands: every file of the manifest now counts as owned from this
    // version on (a path re-added after removal is resurrected - the ledger follows reality).
    public void Record(ReleaseManifest manifest)
    {
        foreach (var file in manifest.Files)
        {
            if (!paths.TryGetValue(file.Path, out var existing))
                paths[file.Path] = new OwnedEntry(manifest.Version, manifest.Version, file.Sha256);
            else
                paths[file.Path] = existing with
                {
                    LastVersion = manifest.Version,
                    Sha256 = file.Sha256,
                    RemovedIn = null
                };
        }
    }

    // Paths this release no longer ships carry the later version instead of being dropped, so
    // the report can name the release in which they disappeared.
    public void MarkRemoved(IEnumerable<string> removed, string version)
    {
        foreach (var path in removed)
        {
            if (paths.TryGetValue(path, out var entry))
                paths[path] = entry with { RemovedIn = version };
        }
    }

    public IEnumerable<string> Active =>
        paths.Where(p => p.Value.RemovedIn is null).Select(p => p.Key);

    // Seed from every verified manifest on disk - the current one and the rollback snapshots -
    // so files an old release shipped are tracked as well.
    public int Import(string state, string publicKey)
    {
        var imported = 0;
        var manifests = new List<string> { Path.Combine(state, "manifest.json") };
        var rollback = Path.Combine(state, "rollback");
        if (System.IO.Directory.Exists(rollback))
            manifests.AddRange(System.IO.Directory.EnumerateDirectories(rollback)
                .Select(d => Path.Combine(d, "metadata", "manifest.json")));

        foreach (var manifestPath in manifests)
        {
            var signaturePath = Path.ChangeExtension(manifestPath, ".sig");
            if (!File.Exists(manifestPath) || !File.Exists(signaturePath)) continue;
            try
            {
                var release = ManifestSecurity.Verify(File.ReadAllBytes(manifestPath),
                    File.ReadAllBytes(signaturePath), publicKey);
                foreach (var file in release.Manifest.Files)
                {
                    if (paths.ContainsKey(file.Path)) continue;
                    paths[file.Path] = new OwnedEntry(release.Manifest.Version, release.Manifest.Version, file.Sha256);
                    imported++;
                }
            }
            catch (Exception ex) when (ex is InvalidDataException or System.Security.Cryptography.CryptographicException or JsonException or IOException) { }
        }
        return imported;
    }

    private sealed record Stored(int Schema, Dictionary<string, OwnedEntry>? Paths);
}
