/*
 * Reads a published encyclopedia bundle from a store, which is either a local directory or an HTTP
 * data root. OpenAsync first reads current.json to get a pointer whose Version names the bundle
 * folder, then reads that folder's index.json, and wraps both in a session. The session loads item
 * pages, system files and monster files on demand and keeps them for its lifetime, so each path is
 * fetched at most once after a successful read. FindLocalPreview looks for a local preview folder
 * that a directory store can read from.
 */
using System.IO;
using System.Net.Http.Json;
using System.Text.Json;

namespace TelleMex.Core;

/// <summary>Wiersz zasobu.</summary>
public sealed record EncyclopediaItemRow(
    int Id,
    string Name,
    string Article,
    string Description,
    int? Attack,
    int? Defense,
    int? Armor,
    int? Weight,
    string WeaponType,
    string SlotType,
    int? ClientId,
    bool HasSprite,
    IReadOnlyList<string> MonsterIds)
{
    /// <summary>
    /// Alias of Id; both names return the same value.
    /// </summary>
    public int ServerId => Id;
}

/// <summary>Strona przedmiotów.</summary>
public sealed record EncyclopediaItemPage(
    int Page,
    int Pages,
    int PageSize,
    int Count,
    IReadOnlyList<EncyclopediaItemRow> Items);

/// <summary>Indeks opublikowanej paczki.</summary>
public sealed class EncyclopediaIndex
{
    public required string Version { get; init; }
    public bool Verified { get; init; }
    public bool MapCompatible { get; init; }
    /// <summary>
    /// The page size, page count and item count come from the index. ItemPages sets the upper bound
    /// of the page scan in FindItemAsync and is passed to ParseItemPage.
    /// </summary>
    public int ItemPageSize { get; init; }
    public int ItemPages { get; init; }
    public int ItemCount { get; init; }
    public required IReadOnlyList<EncyclopediaMonsterRow> Monsters { get; init; }
    public required IReadOnlyList<EncyclopediaTaskRow> Tasks { get; init; }
    public required IReadOnlyList<EncyclopediaLootItemRow> LootItems { get; init; }
    public required IReadOnlyDictionary<string, bool> Systems { get; init; }
}

/// <summary>Odczyt z jawnego katalogu.</summary>
public sealed class DirectoryEncyclopediaStore : IEncyclopediaStore
{
    private readonly string root;

    /// <summary>
    /// The root is resolved to an absolute path once, so the containment check in ReadAsync
    /// compares two absolute paths.
    /// </summary>
    public DirectoryEncyclopediaStore(string root) => this.root = Path.GetFullPath(root);

    public Task<string> ReadAsync(string relativePath, CancellationToken cancellationToken)
    {
        // Forward slashes are converted so bundle-relative paths work on any OS. GetFullPath
        // collapses ".." segments before the check below, so "../x" is judged by where it really
        // lands.
        var fullPath = Path.GetFullPath(Path.Combine(root, relativePath.Replace('/', Path.DirectorySeparatorChar)));
        // The trailing separator stops a sibling folder that shares the prefix from passing. For
        // example, with root C:\data, the path C:\data2\x fails the check. The comparison ignores
        // case, and the root path itself is also accepted.
        var rootWithSeparator = root.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        if (!fullPath.StartsWith(rootWithSeparator, StringComparison.OrdinalIgnoreCase) &&
            !string.Equals(fullPath, root, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException("Ścieżka encyklopedii poza katalogiem źródła");
        }

        return File.ReadAllTextAsync(fullPath, cancellationToken);
    }
}

public sealed class HttpEncyclopediaStore : IEncyclopediaStore
{
    private readonly HttpClient http;
    private readonly Uri dataRoot;

    public HttpEncyclopediaStore(HttpClient http, Uri origin)
    {
        this.http = http;
        // The leading slash makes this resolve from the host root and drop any path in origin. The
        // trailing slash keeps "data" when relative paths are combined, so "v1/index.json" becomes
        // /static/encyclopedia/data/v1/index.json.
        this.dataRoot = new Uri(origin, "/static/encyclopedia/data/");
    }

    public Task<string> ReadAsync(string relativePath, CancellationToken cancellationToken)
        => http.GetStringAsync(new Uri(dataRoot, relativePath), cancellationToken);
}

/// <summary>Jedna sesja jednej paczki; poszczególne strony ładowane tylko w razie potrzeby.</summary>
public sealed class EncyclopediaSession
{
    private readonly IEncyclopediaStore store;
    /// <summary>
    /// The page cache holds parsed pages keyed by page number. The other two caches hold raw JSON
    /// text keyed by system name and monster id.
    /// </summary>
    private readonly Dictionary<int, EncyclopediaItemPage> itemPages = new();
    private readonly Dictionary<string, string> systems = new(StringComparer.Ordinal);
    private readonly Dictionary<string, string> monsters = new(StringComparer.Ordinal);

    public EncyclopediaSession(IEncyclopediaStore store, EncyclopediaPointer pointer,
        EncyclopediaIndex index, string origin)
    {
        this.store = store;
        Pointer = pointer;
        Index = index;
        Origin = origin;
    }

    public EncyclopediaPointer Pointer { get; }
    public EncyclopediaIndex Index { get; }
    public string Origin { get; }

    public async Task<EncyclopediaItemPage> ItemPageAsync(int page, CancellationToken cancellationToken)
    {
        // An entry is stored only after reading and parsing succeed, so a failed page is fetched
        // again on the next call.
        if (itemPages.TryGetValue(page, out var cached)) return cached;
        var body = await store.ReadAsync(EncyclopediaReader.ItemPagePath(Pointer.Version, page), cancellationToken);
        var parsed = EncyclopediaReader.ParseItemPage(body, Index.ItemPages);
        itemPages[page] = parsed;
        return parsed;
    }

    public async Task<JsonDocument> SystemAsync(string name, CancellationToken cancellationToken)
    {
        if (!systems.TryGetValue(name, out var raw))
        {
            raw = await store.ReadAsync(EncyclopediaReader.SystemPath(Pointer.Version, name), cancellationToken);
            systems[name] = raw;
        }
        // Raw text is cached instead of a JsonDocument, so every call returns a fresh document
        // that the caller owns and should dispose.
        return JsonDocument.Parse(raw);
    }

    public async Task<JsonDocument> MonsterAsync(string id, CancellationToken cancellationToken)
    {
        if (!monsters.TryGetValue(id, out var raw))
        {
            raw = await store.ReadAsync(EncyclopediaReader.MonsterPath(Pointer.Version, id), cancellationToken);
            monsters[id] = raw;
        }
        return JsonDocument.Parse(raw);
    }

    /// <summary>Znajduje przedmiot przez ID, czytając opublikowane strony tylko po potrzebie.</summary>
    public async Task<EncyclopediaItemRow?> FindItemAsync(int id, CancellationToken cancellationToken)
    {
        // Pages already loaded are checked first, without any I/O. The loop below then reads pages
        // in order; cached pages come back from ItemPageAsync without a read.
        foreach (var known in itemPages.Values)
        {
            var hit = known.Items.FirstOrDefault(item => item.Id == id);
            if (hit is not null) return hit;
        }
        // Math.Max makes sure page 1 is still tried when the index reports zero pages.
        for (var page = 1; page <= Math.Max(1, Index.ItemPages); page++)
        {
            var pageValue = await ItemPageAsync(page, cancellationToken);
            var hit = pageValue.Items.FirstOrDefault(item => item.Id == id);
            if (hit is not null) return hit;
        }
        return null;
    }
}

/// <summary>Otwarcie wskaźnika i indeksu.</summary>
public static class EncyclopediaClient
{
    public static async Task<EncyclopediaSession> OpenAsync(IEncyclopediaStore store,
        string origin, CancellationToken cancellationToken)
    {
        // The pointer must be read first, because its Version forms the index path and every later
        // path the session builds.
        var pointer = EncyclopediaReader.ParsePointer(await store.ReadAsync("current.json", cancellationToken));
        var index = EncyclopediaReader.ParseIndex(await store.ReadAsync(pointer.Version + "/index.json", cancellationToken));
        return new EncyclopediaSession(store, pointer, index, origin);
    }

    /// <summary>Szuka lokalnego podglądu w katalogach nadrzędnych.</summary>
    public static string? FindLocalPreview(string startDirectory)
    {
        var directory = Path.GetFullPath(startDirectory);
        // Checks the start directory and up to seven ancestors, and stops early at the filesystem
        // root. The returned value is the preview folder itself, not its current.json.
        for (var depth = 0; depth < 8 && directory is not null; depth++)
        {
            var candidate = Path.Combine(directory, "website", "_build", "encyclopedia-preview");
            if (File.Exists(Path.Combine(candidate, "current.json"))) return candidate;
            var parent = Directory.GetParent(directory);
            directory = parent?.FullName ?? directory;
            if (parent is null) break;
        }
        return null;
    }
}
