namespace TelleMex.App.Starter;

/// <summary>Kanały gry w starterze ("global" i "beta") i decyzja, czy starter w ogóle pokazać.</summary>
public static class StarterChannels
{
    /// <summary>Wszystko poza "global" to beta – tak jak domyślna edycja konta.</summary>
    public static string Normalize(string? channel) =>
        string.Equals(channel?.Trim(), "global", StringComparison.OrdinalIgnoreCase) ? "global" : "beta";

    /// <summary>Kanał z argumentów <c>--channel beta</c> lub <c>--channel=beta</c>; null, gdy go nie podano.</summary>
    public static string? FromArgs(string[] args)
    {
        for (var i = 0; i < args.Length; i++)
        {
            if (args[i].StartsWith("--channel=", StringComparison.OrdinalIgnoreCase))
                return Normalize(args[i]["--channel=".Length..]);
            if (string.Equals(args[i], "--channel", StringComparison.OrdinalIgnoreCase) && i + 1 < args.Length)
                return Normalize(args[i + 1]);
        }
        return null;
    }

    /// <summary>
    /// Argumenty mają pierwszeństwo (<c>--no-starter</c>, <c>--starter</c>), potem DALSAVIK_SKIP_STARTER,
    /// potem DALSAVIK_STARTER (1/true włącza, inna wartość wyłącza), a na końcu <c>enabled</c> ze starter.json.
    /// </summary>
    public static bool ShouldShow(string[] args, string? skipEnv, bool enabled, string? starterEnv)
    {
        if (args.Contains("--no-starter", StringComparer.OrdinalIgnoreCase)) return false;
        if (args.Contains("--starter", StringComparer.OrdinalIgnoreCase)) return true;
        if (IsOn(skipEnv)) return false;
        if (!string.IsNullOrWhiteSpace(starterEnv)) return IsOn(starterEnv);
        return enabled;
    }

    private static bool IsOn(string? value) =>
        value?.Trim() is "1" || string.Equals(value?.Trim(), "true", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// GLOBAL można wybrać, gdy wymusza go DALSAVIK_PREVIEW_EDITION albo launcher już go zapamiętał
    /// (MainWindow cofa edycję na betę kontom bez uprawnień).
    /// </summary>
    public static bool GlobalSelectable(string? previewEdition, string? launcherEdition) =>
        previewEdition is "global" or "beta"
            ? previewEdition == "global"
            : Normalize(launcherEdition) == "global";
}
