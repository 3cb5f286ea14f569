/*
 * Keeps two small JSON-backed option sets. StarterSettings loads and saves the player's
 * launcher-window preferences as camelCase JSON under local application data, falling back to
 * defaults on any read problem and writing through a temporary file. StarterOptionsFile reads
 * starter.json next to the executable into StarterOptions, logs a parse failure through
 * StarterLoader.Log and returns defaults.
 */
using System;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using TelleMex.Core;

namespace TelleMex.App.Starter;

/// <summary>Local player preferences of the launcher window (volume, mute, motion, intro, layout).</summary>
public sealed class StarterSettings
{
    private static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase
    };

    /// <summary>
    /// Properties missing from the stored JSON keep their initial values, so an older file without
    /// volume still gives 0.8.
    /// </summary>
    public double Volume { get; set; } = 0.8;
    public bool Muted { get; set; }
    public bool ReducedMotion { get; set; }
    public bool SkipIntro { get; set; }
    public bool FullScanNextStart { get; set; }
    public bool WideLayout { get; set; }

    public static string PathOnDisk => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Dalsavik", "starter-settings.json");

    public static StarterSettings Load()
    {
        try
        {
            // A missing file, unreadable JSON or a literal null document all yield default
            // settings.
            return File.Exists(PathOnDisk)
                ? JsonSerializer.Deserialize<StarterSettings>(File.ReadAllText(PathOnDisk), Json) ?? new StarterSettings()
                : new StarterSettings();
        }
        catch
        {
            return new StarterSettings();
        }
    }

    public void SaveSafe()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(PathOnDisk)!);
            // The settings are written to a side file first and then moved over the target, so an
            // interrupted write leaves the previous settings file intact.
            var partial = PathOnDisk + ".new";
            File.WriteAllText(partial, JsonSerializer.Serialize(this, Json));
            File.Move(partial, PathOnDisk, true);
        }
        catch
        {
            // Preferences are optional – the client must work regardless of whether they are stored.
        }
    }
}

public static class StarterOptionsFile
{
    public static string PathOnDisk => Path.Combine(AppContext.BaseDirectory, "starter.json");

    public static StarterOptions Load()
    {
        try
        {
            // A missing starter.json is normal and yields defaults without a log line; only read
            // or parse errors are logged.
            return File.Exists(PathOnDisk)
                ? StarterOptions.Parse(File.ReadAllText(PathOnDisk))
                : new StarterOptions();
        }
        catch (Exception ex)
        {
            StarterLoader.Log($"{StarterErrors.ConfigStarter.Code}: {ex.Message}");
            return new StarterOptions();
        }
    }
}
