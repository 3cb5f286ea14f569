namespace TelleMex.Core;

// Never delete user data during cleanup: settings, logs, screenshots, recordings, backups and bot data
// stay alone, together with whatever the manifest adds.
public sealed class PreservePolicy
{
    private readonly HashSet<string> exact = new(BuiltInExact, StringComparer.OrdinalIgnoreCase);
    private readonly List<string> prefixes = BuiltInPrefixes.ToList();

    public PreservePolicy(IEnumerable<string>? manifest)
    {
        foreach (var item in manifest ?? [])
        {
            if (item.EndsWith('/')) prefixes.Add(item);
            else exact.Add(item);
        }
    }

    private static readonly string[] BuiltInExact = ["config.otml", "dalsavik.log", "otclient.log"];
    private static readonly string[] BuiltInPrefixes = ["records/", "screenshots/", "logs/", "backups/", "bot/", "mods/game_bot/configs/", "mods/game_bot/storage/"];
    private static readonly string[] BuiltInExtensions = [".log", ".cam", ".bak"];

    public bool Covers(string path) =>
        exact.Contains(path) ||
        prefixes.Any(p => path.StartsWith(p, StringComparison.OrdinalIgnoreCase)) ||
        BuiltInExtensions.Any(e => path.EndsWith(e, StringComparison.OrdinalIgnoreCase));

    // A directory such as records/ or bot/ counts as preserved as a whole.
    public bool CoversDirectory(string dir)
    {
        dir = dir.TrimEnd('/') + "/";
        // Either inside a preserved prefix, or above one.
        return prefixes.Any(p => p.StartsWith(dir, StringComparison.OrdinalIgnoreCase) ||
                                 dir.StartsWith(p, StringComparison.OrdinalIgnoreCase));
    }
}
