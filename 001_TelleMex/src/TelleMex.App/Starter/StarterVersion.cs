namespace TelleMex.App.Starter;

public static class StarterVersion
{
    /// <summary>Czy manifest wymaga nowszego launchera (ta sama reguła co w MainWindow: minimum &gt; bieżąca).</summary>
    public static bool IsLauncherOutdated(string minimumLauncherVersion, string launcherVersion) =>
        Version.TryParse(minimumLauncherVersion, out var minimum)
        && Version.TryParse(launcherVersion, out var current)
        && minimum > current;
}
