/*
 * Reads and writes the player's launcher settings as one JSON record at a fixed per-user path.
 * Load falls back to built-in defaults when no file exists, Save writes the record back through a
 * temporary file, and the Resolved properties narrow stored strings to the values the launcher
 * accepts.
 */
using System.Text.Json;

namespace TelleMex.Core;

/// <summary>The player's launcher settings, kept in %LOCALAPPDATA%\Dalsavik\settings.json.</summary>
public sealed record InstallPreferences(
    string? ClientDirectory,
    bool AutoUpdate,
    string? Language,
    string? LauncherEdition,
    string? LastCharacter,
    string? AssetProfileId,
    bool HideLauncherWhileGameRuns,
    string? MultiLaunchToken)
{
    public static string PathOnDisk { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Dalsavik", "settings.json");

    /// <summary>
    /// Any value other than exactly "beta", including null or a different casing, resolves to
    /// "global".
    /// </summary>
    public string ResolvedLauncherEdition => LauncherEdition == "beta" ? "beta" : "global";
    /// <summary>
    /// Only the one full-HD profile id is kept as stored; null or any other id falls back to
    /// "classic-860".
    /// </summary>
    public string ResolvedProfileId => AssetProfileId == "dalsavik-full-hd-860" ? AssetProfileId : "classic-860";

    /// <summary>
    /// A stored JSON null deserializes to null and throws; a missing file gives defaults with
    /// AutoUpdate on, the classic-860 profile and the launcher left visible.
    /// </summary>
    public static InstallPreferences Load() =>
        File.Exists(PathOnDisk)
            ? JsonSerializer.Deserialize<InstallPreferences>(File.ReadAllBytes(PathOnDisk), ManifestSecurity.Json) ?? throw new InvalidDataException("settings.json")
            : new InstallPreferences(null, true, null, null, null, "classic-860", false, null);

    public void Save()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(PathOnDisk)!);
        // Writing a sibling ".new" file and then moving it over the target means an interrupted
        // write leaves the previous settings.json in place.
        string temp = PathOnDisk + ".new";
        File.WriteAllBytes(temp, JsonSerializer.SerializeToUtf8Bytes(this, ManifestSecurity.Json));
        File.Move(temp, PathOnDisk, true);
    }

    public static string ValidateDirectory(string path)
    {
        if (string.IsNullOrWhiteSpace(path) || !Path.IsPathFullyQualified(path.Trim()))
            throw new ArgumentException(UiText.T("Wybierz lokalny katalog z pelna sciezka"));
        // The result is trimmed, made absolute and stripped of a trailing separator, so
        // "D:\Games\Client\ " comes back as "D:\Games\Client".
        string full = Path.TrimEndingDirectorySeparator(Path.GetFullPath(path.Trim()));
        if (Path.GetPathRoot(full) is { } drive && Path.TrimEndingDirectorySeparator(drive) == full)
            throw new ArgumentException(UiText.T("Wybierz osobny folder zamiast katalogu dysku"));
        string windows = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
        // Both sides get a trailing separator, so C:\Windows and its subfolders match but a
        // sibling such as C:\WindowsApps does not; an empty Windows path skips this check.
        if (windows.Length > 0 && (full + Path.DirectorySeparatorChar).StartsWith(windows + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            throw new ArgumentException(UiText.T("Nie mozna wybrac katalogu Windows"));
        return full;
    }
}
