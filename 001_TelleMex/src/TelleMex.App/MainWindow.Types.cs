/*
 * Holds the window's shared static tables, a URL check for launcher.json fields, a helper that
 * fills three text blocks from a featured post, and the private record types for atlas, wiki and
 * configuration data. The check and the helper keep no state between calls.
 */
#pragma warning disable CS8618 // Controls are wired in InitializeComponent / x:Name (XAML).

using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;

namespace TelleMex.App;

/// <summary>
/// The Tellemex window.
/// </summary>
public partial class MainWindow : Window
{
    private static readonly string[] LoadStageNames =
    {
        "LoadStageLauncher", "LoadStageFiles", "LoadStageDownload",
        "LoadStageVerify", "LoadStageStart",
    };

    /// <summary>
    /// One shared cubic easing instance set to ease out.
    /// </summary>
    private static readonly CubicEase EaseOut = new() { EasingMode = EasingMode.EaseOut };

    /// <summary>
    /// Each entry pairs a language code with the name shown for it.
    /// </summary>
    private static readonly (string Code, string Name)[] Languages = { ("pl", "Polski"), ("en", "English") };

    // A launcher.json URL field must parse as an absolute http(s) URL;
    // anything else is corrupt and rejected.
    internal static void RequireHttpUrl(string field, string value)
    {
        if (string.IsNullOrWhiteSpace(value)
            || !Uri.TryCreate(value, UriKind.Absolute, out Uri? uri)
            || uri.Scheme is not ("http" or "https"))
        {
            // The message is in Polish and names both the field and the rejected raw value.
            throw new InvalidDataException(
                $"launcher.json: nieprawidłowy URL w polu {field}: \"{value}\"");
        }
    }

    private struct LanguageScope { public string language; }

    /// <summary>
    /// All four lookups use scope.language, and the body tooltip repeats the body text.
    /// </summary>
    private static void Assign(FeaturedPost post, TextBlock tag, TextBlock title, TextBlock body, ref LanguageScope scope)
    {
        tag.Text = post.Tag(scope.language);
        title.Text = post.Title(scope.language);
        body.Text = post.Text(scope.language);
        body.ToolTip = post.Text(scope.language);
    }

    private sealed record AtlasMonster(string Id, string Name, int Hp, int Exp, int Spawns);

    private sealed record AtlasTask(string Id, string Name, string[] MonsterIds);

    private sealed record AtlasItem(string Id, string Name, string[] MonsterIds);

    private sealed record AtlasSpot(string Name, int X, int Y, int Z);

    private sealed record WikiRow(string Title, string Detail, string Tag, bool Selected);

    /// <summary>
    /// ItemClientId and LookType are optional and stay null when not given.
    /// </summary>
    private sealed record WikiBookRow(string Id, string Title, string Detail, int? ItemClientId = null, int? LookType = null);

    private sealed partial record Config(
        string ManifestBaseUrl,
        string FeedUrl,
        string PortalUrl,
        string ClientFolder,
        string LauncherVersion,
        string? LauncherUpdateUrl = null,
        string? TlsPin = null,
        string? CasinoBaseUrl = null,
        string[]? CasinoAllowedHosts = null,
        bool GuestShellV1 = false);
}
