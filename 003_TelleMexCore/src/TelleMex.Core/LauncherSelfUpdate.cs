/*
 * Fetches, signature-checks and stages launcher self-updates. FetchAsync downloads a manifest and
 * its detached signature, and Verify checks the RSA signature before parsing and validating the
 * release. StageAsync re-verifies that pair, downloads the package, checks its SHA-256 and SHA-1,
 * and writes a folder holding a generated feed and copies of the manifest. The public key and base
 * address are fixed at construction.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace TelleMex.Core;

public sealed record SignedLauncherRelease(LauncherRelease Release, byte[] Bytes, byte[] Signature);
public sealed class LauncherSelfUpdate : IDisposable
{
    private readonly ReleaseClient remote;
    private readonly Uri source;
    private readonly string key;
    public LauncherSelfUpdate(Uri source, string publicKey, HttpMessageHandler? handler = null)
    { this.source = new(source.AbsoluteUri.TrimEnd('/') + "/"); key = publicKey; remote = new(this.source, key, handler); }
    public static SignedLauncherRelease Verify(byte[] bytes, byte[] signature, string key)
    {
        if (bytes.Length > 64 * 1024) throw new InvalidDataException("Manifest launchera jest za duzy");
        using var rsa = RSA.Create(); rsa.ImportFromPem(key);
        // The signature is checked over the raw bytes before any JSON parsing, so unsigned content
        // never reaches the deserializer.
        if (!rsa.VerifyData(bytes, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)) throw new CryptographicException("Nieprawidlowy podpis aktualizacji launchera");
        var r = JsonSerializer.Deserialize<LauncherRelease>(bytes, ManifestSecurity.Json) ?? throw new InvalidDataException("Brak manifestu launchera");
        Validate(r); return new(r,bytes,signature);
    }
    public static void Validate(LauncherRelease r)
    {
        if (r.Schema != 1 || r.ApplicationId != "TelleMex" || !Version.TryParse(r.Version, out var v) || v.Build < 0 || v.Revision > 0) throw new InvalidDataException("Nieprawidlowa wersja launchera");
        ManifestSecurity.ValidatePath(r.Package.Path); ManifestSecurity.ValidateHash(r.Package.Sha256, r.Package.Size);
        // The package name must follow from the version (1.2.3 requires
        // "TelleMex-1.2.3-full.nupkg"), and Sha1 must be exactly 40 hex characters.
        if (r.Package.Path != $"TelleMex-{r.Version}-full.nupkg" || r.Package.Size == 0 || r.Sha1.Length != 40 || r.Sha1.Any(c => !Uri.IsHexDigit(c))) throw new InvalidDataException("Nieprawidlowa paczka launchera");
    }
    public static bool IsNewer(LauncherRelease release, string current) => Version.Parse(release.Version) > Version.Parse(current);
    public async Task<SignedLauncherRelease> FetchAsync(CancellationToken ct = default)
    {
        var bytes = await remote.GetBoundedAsync(new Uri(source,"manifest.json"), 64*1024, ct);
        var sig = await remote.GetBoundedAsync(new Uri(source,"manifest.sig"), 8*1024, ct);
        return Verify(bytes, sig, key);
    }
    public async Task<string> StageAsync(SignedLauncherRelease signed, string state, IProgress<UpdateProgress>? progress=null, CancellationToken ct=default)
    {
        // Re-verifying with this instance's key and comparing the result ties staging to the
        // signed bytes rather than to the Release value the caller passes in.
        var verified = Verify(signed.Bytes, signed.Signature, key);
        if (verified.Release != signed.Release) throw new InvalidDataException("Manifest zmieniono po weryfikacji");
        var r = verified.Release;
        Directory.CreateDirectory(state);
        // Requires three times the package size plus 100 MiB free on the state drive, so a 50 MiB
        // package needs 250 MiB.
        if (new DriveInfo(Path.GetPathRoot(Path.GetFullPath(state))!).AvailableFreeSpace < r.Package.Size*3+100L*1024*1024) throw new IOException("Za malo miejsca na aktualizacje launchera");
        var file = await remote.DownloadAsync(r.Package, Path.Combine(state,"cache"), progress, ct);
        // The folder name is the version plus the first 12 SHA-256 characters, so different builds
        // of one version land in separate folders.
        var local = Path.Combine(state,"verified",$"{r.Version}-{r.Package.Sha256[..12]}");
        Directory.CreateDirectory(local);
        var package = ManifestSecurity.Target(local,r.Package.Path);
        File.Copy(file,package,true);
        if (!await ManifestSecurity.MatchesAsync(package,r.Package,ct)) throw new CryptographicException("Blad SHA256 paczki launchera");
        await using (var stream=File.OpenRead(package)) if(!Convert.ToHexString(await SHA1.HashDataAsync(stream,ct)).Equals(r.Sha1,StringComparison.OrdinalIgnoreCase)) throw new CryptographicException("Blad metadanych paczki launchera");
        File.WriteAllText(Path.Combine(local,"releases.win.json"), BuildFeed(r));
        File.WriteAllBytes(Path.Combine(local,"manifest.json"), signed.Bytes); File.WriteAllBytes(Path.Combine(local,"manifest.sig"), signed.Signature);
        return local;
    }
    /// <summary>
    /// The feed has a single Full asset, with both hashes uppercased.
    /// </summary>
    public static string BuildFeed(LauncherRelease r) { Validate(r); return JsonSerializer.Serialize(new { Assets = new[] { new { r.ApplicationId, r.Version, Type = "Full", FileName=r.Package.Path, SHA1=r.Sha1.ToUpperInvariant(), SHA256=r.Package.Sha256.ToUpperInvariant(), Size=r.Package.Size } } }); }
    public void Dispose() => remote.Dispose();
}
