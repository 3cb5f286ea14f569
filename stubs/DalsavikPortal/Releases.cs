// Stand-in of the Dalsavik release server, which can't be had. At start it builds and signs (RSA SHA-256 PKCS#1 over
// the raw manifest.json bytes, key stubs/ClientPrivate.pem) the client release from the folder "ClientRelease"
// (the built stand-in client, stubs/DalsavikClient) and, when a TelleMex-<x.y.z>-full.nupkg lies in "LauncherRelease",
// the launcher's self-update feed. Each feed: manifest.json, manifest.sig, objects/<sha256> (Range requests get 206).
using System.Security.Cryptography;
using System.Text.Json;

namespace DalsavikPortal;

public static class Releases
{
    public static void Map(WebApplication app)
    {
        var config = app.Configuration;
        string PathOf(string key) => Path.GetFullPath(Path.Combine(app.Environment.ContentRootPath, config[key] ?? throw new InvalidDataException("Brak ustawienia " + key)));
        using var rsa = RSA.Create();
        rsa.ImportFromPem(File.ReadAllText(PathOf("SigningKey")));

        var folder = PathOf("ClientRelease");
        if (!Directory.Exists(folder)) throw new DirectoryNotFoundException("Brak plikow klienta " + folder + " (dotnet build stubs/DalsavikClient)");
        var files = Directory.EnumerateFiles(folder, "*", SearchOption.AllDirectories).Order(StringComparer.Ordinal)
            .Select(p => (Path: Path.GetRelativePath(folder, p).Replace('\\', '/'), Full: p, Size: new FileInfo(p).Length, Sha256: Sha256(p))).ToList();
        var executable = config["ClientExecutable"] + (OperatingSystem.IsWindows() ? ".exe" : "");
        if (files.All(f => f.Path != executable)) throw new FileNotFoundException("Brak pliku klienta " + executable + " w " + folder);
        Serve(app, "/release/client", Sign(rsa, new
        {
            schema = 1, version = config["ClientVersion"], minimumLauncherVersion = config["MinimumLauncherVersion"], executable,
            serverHost = config["ServerHost"], loginPort = config.GetValue<int>("LoginPort"), gamePort = config.GetValue<int>("GamePort"),
            protocol = config.GetValue<int>("Protocol"),
            files = files.Select(f => new { path = f.Path, size = f.Size, sha256 = f.Sha256 }),
        }), files.DistinctBy(f => f.Sha256).ToDictionary(f => f.Sha256, f => f.Full));
        app.Logger.LogInformation("Client release: {Count} files from {Folder}, executable {Executable}", files.Count, folder, executable);

        var launcherFolder = PathOf("LauncherRelease");
        var package = !Directory.Exists(launcherFolder) ? null : Directory.GetFiles(launcherFolder, "TelleMex-*-full.nupkg")
            .Where(p => Version.TryParse(VersionOf(p), out var v) && v.Build >= 0 && v.Revision < 0)
            .OrderByDescending(p => Version.Parse(VersionOf(p))).FirstOrDefault();
        if (package is null) { app.Logger.LogInformation("Launcher self-update feed: none in {Folder}", launcherFolder); return; }
        var sha256 = Sha256(package);
        using (var stream = File.OpenRead(package))
            Serve(app, "/release/launcher", Sign(rsa, new
            {
                schema = 1, applicationId = "TelleMex", version = VersionOf(package),
                package = new { path = Path.GetFileName(package), size = new FileInfo(package).Length, sha256 },
                sha1 = Convert.ToHexStringLower(SHA1.HashData(stream)),
            }), new() { [sha256] = package });
        app.Logger.LogInformation("Launcher self-update feed: {Package}", package);
    }

    static string VersionOf(string package) => Path.GetFileName(package)["TelleMex-".Length..^"-full.nupkg".Length];

    static string Sha256(string path)
    {
        using var stream = File.OpenRead(path);
        return Convert.ToHexStringLower(SHA256.HashData(stream));
    }

    static (byte[] Manifest, byte[] Signature) Sign(RSA rsa, object manifest)
    {
        var bytes = JsonSerializer.SerializeToUtf8Bytes(manifest, new JsonSerializerOptions { WriteIndented = true });
        return (bytes, rsa.SignData(bytes, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));
    }

    static void Serve(WebApplication app, string prefix, (byte[] Manifest, byte[] Signature) signed, Dictionary<string, string> objects)
    {
        app.MapGet(prefix + "/manifest.json", () => Results.Bytes(signed.Manifest, "application/json"));
        app.MapGet(prefix + "/manifest.sig", () => Results.Bytes(signed.Signature, "application/octet-stream"));
        app.MapGet(prefix + "/objects/{sha256}", (string sha256) => objects.TryGetValue(sha256.ToLowerInvariant(), out var path)
            ? Results.File(path, "application/octet-stream", enableRangeProcessing: true) : Results.NotFound());
    }
}
