/*
 * Pins the launcher starter's pure decision rules. These cover reading the channel from arguments,
 * the precedence that decides whether the starter is shown, and when the global edition can be
 * chosen. They also cover numeric version comparison, options parsing with defaults and manifest
 * URL resolution, and mapping manifest and verify exceptions to starter errors. No files or
 * network are touched.
 */
using System.Net.Http;
using System.Security.Cryptography;
using TelleMex.App.Starter;

namespace TelleMex.Tests;

public class StarterRulesTests
{
    [Fact]
    public void ChannelFromArgsIsNormalizedAndAbsentWithoutFlag()
    {
        // The flag's value is trimmed and lowercased, and unrelated flags before it are ignored.
        Assert.Equal("global", StarterChannels.FromArgs(["--qa", "--channel", " GLOBAL "]));
        // The "=" form is accepted too, and "preview" is an alias for "beta".
        Assert.Equal("beta", StarterChannels.FromArgs(["--channel=preview"]));
        Assert.Null(StarterChannels.FromArgs(["--client-dir", "C:/Games"]));
    }

    [Fact]
    public void StarterShownByArgsThenSkipEnvThenStarterEnvThenOptions()
    {
        // An explicit flag wins over everything, even a starter env of "1".
        Assert.False(StarterChannels.ShouldShow(["--no-starter"], null, true, "1"));
        Assert.True(StarterChannels.ShouldShow(["--starter"], "1", false, null));
        // The skip env ("true") outranks the starter env "1", even with options enabled.
        Assert.False(StarterChannels.ShouldShow([], "true", true, "1"));
        // The starter env decides over options: "1" shows it despite options being false, and "0"
        // hides it despite options being true.
        Assert.True(StarterChannels.ShouldShow([], null, false, "1"));
        Assert.False(StarterChannels.ShouldShow([], null, true, "0"));
        // With no flag or env set, the options value decides.
        Assert.True(StarterChannels.ShouldShow([], null, true, null));
    }

    [Fact]
    public void GlobalSelectableByPreviewOverrideElseRememberedEdition()
    {
        // A preview override, when present, decides alone. Otherwise the remembered edition is
        // compared without regard to case, and with neither the answer is false.
        Assert.True(StarterChannels.GlobalSelectable("global", "beta"));
        Assert.False(StarterChannels.GlobalSelectable("beta", "global"));
        Assert.True(StarterChannels.GlobalSelectable(null, "Global"));
        Assert.False(StarterChannels.GlobalSelectable(null, null));
    }

    [Fact]
    public void LauncherOutdatedOnlyWhenManifestMinimumIsNewer()
    {
        // Components compare as numbers, so 10 > 9 and "1.10.0" counts as newer than "1.9.3",
        // where a string compare would say the opposite.
        Assert.True(StarterVersion.IsLauncherOutdated("1.10.0", "1.9.3"));
        Assert.False(StarterVersion.IsLauncherOutdated("1.2.0", "1.2.0"));
        // An unparsable minimum never marks the launcher as outdated.
        Assert.False(StarterVersion.IsLauncherOutdated("?", "1.2.0"));
    }

    [Fact]
    public void OptionsFileKeepsDefaultsAndResolvesChannelManifests()
    {
        // Comments in the JSON are tolerated, and keys not given keep their defaults (Enabled
        // true, 120 s handoff age).
        var options = StarterOptions.Parse("""{ "minStageMs": 0, /* beta osobno */ "channels": { "beta": "beta/" } }""");
        Assert.True(options.Enabled);
        Assert.Equal(0, options.MinStageMs);
        Assert.Equal(120, options.HandoffMaxAgeSeconds);
        Assert.Equal("http://127.0.0.1:8080/release", options.ManifestUrl("global", "http://127.0.0.1:8080/release"));
        // The base is treated as a directory, so the relative entry is appended under /release
        // instead of replacing it.
        Assert.Equal("http://127.0.0.1:8080/release/beta/", options.ManifestUrl("beta", "http://127.0.0.1:8080/release"));
        // Scheme case, the default port 80 and a trailing slash are all normalized away.
        Assert.Equal(StarterOptions.NormalizeUrl("http://127.0.0.1:80/release/"), StarterOptions.NormalizeUrl("HTTP://127.0.0.1/release"));
    }

    [Fact]
    public void ManifestFailuresSplitIntoOfflineSignatureAndInvalid()
    {
        Assert.Equal(StarterErrors.ManifestOffline, StarterErrors.ClassifyManifest(new HttpRequestException("refused")));
        // Timeouts surface as TaskCanceledException and count as offline, which lets the starter
        // continue. A signature failure blocks it.
        Assert.Equal(StarterErrors.ManifestOffline, StarterErrors.ClassifyManifest(new TaskCanceledException()));
        Assert.Equal(StarterErrors.ManifestSignature, StarterErrors.ClassifyManifest(new CryptographicException()));
        Assert.Equal(StarterErrors.ManifestInvalid, StarterErrors.ClassifyManifest(new InvalidDataException()));
        Assert.True(StarterErrors.ManifestOffline.CanContinue);
        Assert.False(StarterErrors.ManifestSignature.CanContinue);
    }

    [Fact]
    public void VerifyFailureRecognisesOutdatedLauncherFromClientUpdater()
    {
        var outdated = new InvalidOperationException("Wymagany nowszy launcher Pobierz instalator ze strony Dalsavik");
        // The match relies on the message text, not the exception type: an
        // InvalidOperationException with other text falls to VerifyFailed.
        Assert.Equal(StarterErrors.LauncherOutdated, StarterErrors.ClassifyVerify(outdated));
        Assert.Equal(StarterErrors.ManifestOffline, StarterErrors.ClassifyVerify(new HttpRequestException()));
        Assert.Equal(StarterErrors.VerifyFailed, StarterErrors.ClassifyVerify(new IOException("locked")));
        Assert.Equal(StarterErrors.VerifyFailed, StarterErrors.ClassifyVerify(new InvalidOperationException("Klient jest juz uruchomiony")));
    }
}
