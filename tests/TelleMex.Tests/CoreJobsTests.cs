/*
 * Tests the launcher's core jobs end to end against FakeServer, an in-memory HttpMessageHandler.
 * Each test scripts it through Api or Files and inspects what was sent through Requests. Most
 * release tests use ReleaseFixture, which publishes a signed client release and supplies the key,
 * folders and updater. The tests cover login, session restore and logout with a stored token;
 * release check, install, scan modes, refusal of bad signatures and hashes, resumed and parallel
 * downloads, and launch. They also cover staging the launcher's self-update, reading the
 * encyclopedia, and extracting a release bundle appended to an installer.
 */
using System.Diagnostics;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using TelleMex.Core;
using TelleMex.Installer;

namespace TelleMex.Tests;

/// <summary>
/// Keeps the stored token in memory as Saved, so a test can preset it and then read what
/// AuthService saved or cleared. CasinoApiClientTests uses it too.
/// </summary>
public sealed class MemoryTokenStore : ITokenStore
{
    public string? Saved { get; set; }
    public string? Load() => Saved;
    public void Save(string token) => Saved = token;
    public void Clear() => Saved = null;
}

public class AuthJobTests
{
    private static readonly Uri Portal = new("http://127.0.0.1/");

    /// <summary>
    /// Scripts the portal. A login succeeds only when the body contains "password":"right", and
    /// then returns the token t-1. A session check succeeds only with Bearer t-1. Any other path
    /// gets null from Api. Each guarded arm has to come before the unguarded arm for the same path,
    /// or the unguarded arm would catch every request.
    /// </summary>
    private static FakeServer Portal_()
    {
        var server = new FakeServer();
        server.Api = (request, body) => request.RequestUri!.AbsolutePath switch
        {
            "/api/launcher/login" when body.Contains("\"password\":\"right\"") =>
                FakeServer.Json(new { ok = true, token = "t-1", account = new { name = "Tester" }, characters = Array.Empty<object>() }),
            "/api/launcher/login" => FakeServer.Json(new { ok = false, errorMessage = "Nieprawidlowe haslo" }, HttpStatusCode.Unauthorized),
            "/api/launcher/session" when request.Headers.Authorization?.Parameter == "t-1" =>
                FakeServer.Json(new { ok = true, account = new { name = "Tester" } }),
            "/api/launcher/session" => FakeServer.Json(new { ok = false }, HttpStatusCode.Unauthorized),
            "/api/launcher/logout" => FakeServer.Json(new { ok = true }),
            _ => null
        };
        return server;
    }

    [Fact]
    public async Task Login_accepts_the_right_password_and_shows_the_servers_refusal()
    {
        var store = new MemoryTokenStore();
        using var auth = new AuthService(Portal, store, Portal_());

        var refused = await auth.LoginAsync("tester@dalsavik.test", "wrong", remember: true);
        Assert.False(refused.Ok);
        Assert.Equal("Nieprawidlowe haslo", refused.Message);
        // A refused login stores nothing, even with remember set to true.
        Assert.Null(store.Saved);

        var ok = await auth.LoginAsync("tester@dalsavik.test", "right", remember: true);
        Assert.True(ok.Ok);
        Assert.Equal("Tester", auth.Current!.Name);
        // The remembered value is the token, a newline and the password.
        Assert.Equal("t-1\nright", store.Saved);
    }

    [Fact]
    public async Task A_remembered_session_is_restored_then_logged_out()
    {
        // Presets the store in the same token-newline-password format. RestoreAsync should then
        // confirm t-1 through /api/launcher/session and recover the password "right".
        var store = new MemoryTokenStore { Saved = "t-1\nright" };
        var server = Portal_();
        using var auth = new AuthService(Portal, store, server);

        var restored = await auth.RestoreAsync();
        Assert.True(restored.Ok);
        Assert.Equal("Tester", auth.Current!.Name);
        Assert.Equal("right", auth.Password);

        await auth.LogoutAsync();
        Assert.Null(auth.Current);
        Assert.Null(store.Saved);
        // The logout request must still carry the old token as its Bearer parameter, even though
        // Current and the store are empty afterwards.
        var logout = server.Requests.Last();
        Assert.Equal("/api/launcher/logout", logout.Request.RequestUri!.AbsolutePath);
        Assert.Equal("t-1", logout.Request.Headers.Authorization!.Parameter);

        // The token "stale" with an empty password is refused by the session check. The failed
        // restore then also clears the store.
        store.Saved = "stale\n";
        Assert.False((await auth.RestoreAsync()).Ok);
        Assert.Null(store.Saved);
    }
}

public class ClientReleaseJobTests
{
    [Fact]
    public async Task Check_install_then_quick_check_of_a_signed_release()
    {
        using var fx = new ReleaseFixture();
        fx.Publish("1.0.0", new Dictionary<string, string> { ["game.exe"] = "exe", ["data/things.dat"] = "things" });
        var updater = fx.Updater();

        var plan = await updater.CheckAsync();
        Assert.True(plan.NeedsUpdate);
        Assert.Equal(2, plan.Changed.Count);
        // 9 is 3 bytes of "exe" plus 6 bytes of "things".
        Assert.Equal(9, plan.DownloadBytes);
        await updater.InstallAsync(plan);
        Assert.Equal("things", File.ReadAllText(Path.Combine(fx.ClientDir, "data", "things.dat")));
        Assert.True(File.Exists(Path.Combine(fx.ClientDir, ".dalsavik", "manifest.sig")));

        var again = await updater.CheckAsync();
        Assert.False(again.NeedsUpdate);
        // Right after an install, the next check runs as a Quick scan and finds nothing to update.
        Assert.Equal(ScanMode.Quick, updater.LastScanMode);

        // "EXE" has the same length as "exe" but different content. A check forced to
        // ScanMode.Full must list only game.exe.
        File.WriteAllText(Path.Combine(fx.ClientDir, "game.exe"), "EXE");
        Assert.Equal(["game.exe"], (await updater.CheckAsync(mode: ScanMode.Full)).Changed.Select(f => f.Path));
    }

    [Fact]
    public async Task A_release_with_a_foreign_signature_is_refused()
    {
        using var fx = new ReleaseFixture();
        // The release is signed with a different 2048-bit key, so checking it against the
        // fixture's public key must throw CryptographicException before anything is installed.
        using var other = RSA.Create(2048);
        fx.Publish("1.0.0", new Dictionary<string, string> { ["game.exe"] = "exe" }, signer: other);
        await Assert.ThrowsAsync<CryptographicException>(() => fx.Updater().CheckAsync());
    }

    [Fact]
    public async Task A_file_whose_hash_does_not_match_is_not_installed()
    {
        using var fx = new ReleaseFixture();
        fx.Publish("1.0.0", new Dictionary<string, string> { ["game.exe"] = "exe" });
        // Replaces the served object at the hash of "exe" with "EXE". The manifest still names the
        // old hash, so InstallAsync must throw, and game.exe must not be written.
        fx.Server.Files["/client/objects/" + ReleaseFixture.Sha("exe"u8.ToArray())] = "EXE"u8.ToArray();
        var updater = fx.Updater();
        var plan = await updater.CheckAsync();
        await Assert.ThrowsAsync<CryptographicException>(() => updater.InstallAsync(plan));
        Assert.False(File.Exists(Path.Combine(fx.ClientDir, "game.exe")));
    }

    [Fact]
    public async Task A_half_downloaded_file_is_resumed_from_where_it_stopped()
    {
        using var fx = new ReleaseFixture();
        byte[] bytes = Encoding.UTF8.GetBytes("0123456789abcdef");
        var file = new ReleaseFile("big.pak", bytes.Length, ReleaseFixture.Sha(bytes));
        fx.Server.Files["/client/objects/" + file.Sha256] = bytes;
        string cache = Path.Combine(fx.Root, "cache");
        Directory.CreateDirectory(cache);
        // Leaves the first 6 of the 16 bytes as <sha256>.blob.part in the cache. The download
        // should make a single request whose Range starts at 6 and still end with all 16 bytes.
        File.WriteAllBytes(Path.Combine(cache, file.Sha256 + ".blob.part"), bytes[..6]);

        using var client = new ReleaseClient(ReleaseFixture.Base, fx.PublicPem, fx.Server);
        string final = await client.DownloadAsync(file, cache, null, default);

        Assert.Equal(bytes, File.ReadAllBytes(final));
        Assert.Equal(6, fx.Server.Requests.Single().Request.Headers.Range!.Ranges.Single().From);
    }

    [Fact]
    public async Task A_large_file_is_downloaded_in_parallel_ranges()
    {
        using var fx = new ReleaseFixture();
        byte[] bytes = Encoding.UTF8.GetBytes("0123456789");
        var file = new ReleaseFile("big.pak", bytes.Length, ReleaseFixture.Sha(bytes));
        fx.Server.Files["/client/objects/" + file.Sha256] = bytes;

        // The 10 bytes are above the threshold of 8, so they are fetched as 4-byte chunks: 0–3,
        // 4–7 and 8–9, which makes the 3 requests counted below. No .chunks.done marker may be
        // left beside the finished file.
        using var client = new ReleaseClient(ReleaseFixture.Base, fx.PublicPem, fx.Server) { ChunkSize = 4, ParallelThreshold = 8, Connections = 2 };
        string final = await client.DownloadAsync(file, Path.Combine(fx.Root, "cache"), null, default);

        Assert.Equal(bytes, File.ReadAllBytes(final));
        Assert.Equal(3, fx.Server.Requests.Count);
        Assert.False(File.Exists(final + ".chunks.done"));
    }

    [Fact]
    public async Task The_installed_client_is_launched_with_locale_and_environment()
    {
        // Skipped on Windows, because the client here is a shell script that needs a Unix execute
        // bit.
        if (OperatingSystem.IsWindows()) return;
        using var fx = new ReleaseFixture();
        // The script writes its first argument and DALSAVIK_ACCOUNT to started.txt. Its third
        // argument to Publish names game.sh as the release's executable.
        fx.Publish("1.0.0", new Dictionary<string, string> { ["game.sh"] = "#!/bin/sh\necho \"$1 $DALSAVIK_ACCOUNT\" > started.txt\n" }, "game.sh");
        var updater = fx.Updater();
        await updater.InstallAsync(await updater.CheckAsync());
        // The test sets the execute bit itself after installing, before it launches the script.
        File.SetUnixFileMode(Path.Combine(fx.ClientDir, "game.sh"), UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);

        using Process game = await updater.LaunchAsync(environment: new Dictionary<string, string> { ["DALSAVIK_ACCOUNT"] = "tester" });
        await game.WaitForExitAsync();

        // The first argument is expected to be the saved install language, or "pl" when none is
        // saved.
        Assert.Equal($"--dalsavik-locale={InstallPreferences.Load().Language ?? "pl"} tester", File.ReadAllText(Path.Combine(fx.ClientDir, "started.txt")).Trim());
    }

    [Fact]
    public async Task Launch_is_refused_while_an_update_is_pending()
    {
        using var fx = new ReleaseFixture();
        fx.Publish("1.0.0", new Dictionary<string, string> { ["game.exe"] = "exe" });
        // The release is published but never installed, so the update is still pending and
        // LaunchAsync must throw InvalidOperationException.
        await Assert.ThrowsAsync<InvalidOperationException>(() => fx.Updater().LaunchAsync());
    }
}

public class LauncherSelfUpdateJobTests
{
    [Fact]
    public async Task The_launcher_update_is_fetched_verified_and_staged_as_a_velopack_feed()
    {
        using var fx = new ReleaseFixture();
        byte[] package = "nupkg"u8.ToArray();
        // Convert.ToHexString gives uppercase hex. The staged releases.win.json is expected to
        // carry this same string.
        string sha1 = Convert.ToHexString(SHA1.HashData(package));
        var release = new LauncherRelease(1, "TelleMex", "1.2.3", new ReleaseFile("TelleMex-1.2.3-full.nupkg", package.Length, ReleaseFixture.Sha(package)), sha1);
        byte[] raw = JsonSerializer.SerializeToUtf8Bytes(release, ManifestSecurity.Json);
        fx.Server.Files["/launcher/manifest.json"] = raw;
        // Signs the raw manifest bytes with the fixture's key, so FetchAsync can verify them
        // against PublicPem.
        fx.Server.Files["/launcher/manifest.sig"] = fx.Key.SignData(raw, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        fx.Server.Files["/launcher/objects/" + release.Package.Sha256] = package;

        using var update = new LauncherSelfUpdate(new Uri("http://127.0.0.1/launcher"), fx.PublicPem, fx.Server);
        var signed = await update.FetchAsync();
        Assert.True(LauncherSelfUpdate.IsNewer(signed.Release, "1.0.0"));
        // StageAsync returns the folder that should hold the downloaded package and a
        // releases.win.json describing it.
        string staged = await update.StageAsync(signed, Path.Combine(fx.Root, "update"));

        Assert.Equal(package, File.ReadAllBytes(Path.Combine(staged, "TelleMex-1.2.3-full.nupkg")));
        Assert.Contains("\"SHA1\":\"" + sha1 + "\"", File.ReadAllText(Path.Combine(staged, "releases.win.json")));
    }
}

public class EncyclopediaJobTests
{
    [Fact]
    public async Task The_encyclopedia_is_read_from_the_portal()
    {
        // This string is used as the data folder's name; current.json points to it.
        const string version = "0123456789abcdef0123";
        var server = new FakeServer();
        string data = "/static/encyclopedia/data/";
        server.Files[data + "current.json"] = Encoding.UTF8.GetBytes($$"""{"schema":1,"version":"{{version}}"}""");
        // The $$$ raw string leaves the JSON's single and double braces literal, while
        // {{{version}}} interpolates.
        server.Files[data + version + "/index.json"] = Encoding.UTF8.GetBytes($$$"""
            {"meta":{"version":"{{{version}}}","verified":true},"itemCatalog":{"pageSize":30,"pages":1,"count":1},
             "monsters":[{"id":"rat","name":"Rat","hp":20,"exp":5,"race":"blood","look":{"type":21}}],
             "items":[{"id":"3031","name":"gold coin","monsterIds":["rat"],"clientId":3031,"chance":41.5}],"systems":{"quests":true} }
            """);
        server.Files[data + version + "/items/pages/1.json"] = Encoding.UTF8.GetBytes(
            """{"page":1,"pages":1,"pageSize":30,"count":1,"items":[{"id":3031,"name":"gold coin","clientId":3031}]}""");

        using var http = new HttpClient(server);
        var session = await EncyclopediaClient.OpenAsync(new HttpEncyclopediaStore(http, new Uri("http://127.0.0.1/")), "portal", default);

        var rat = Assert.Single(session.Index.Monsters);
        // The index maps look.type to LookType, and the monster keeps its race.
        Assert.Equal(("Rat", 21, "blood"), (rat.Name, rat.LookType, rat.Race));
        var loot = Assert.Single(session.Index.LootItems);
        // The loot entry keeps the item id as the string "3031" and the chance as 41.5.
        Assert.Equal(("3031", 41.5), (loot.ItemId, loot.ChancePercent));
        // FindItemAsync is served from items page 1, which is the only page the catalog declares.
        Assert.Equal("gold coin", (await session.FindItemAsync(3031, default))!.Name);
    }
}

public class ClientBundleJobTests
{
    [Fact]
    public async Task A_bundle_appended_to_the_installer_is_opened_and_extracted()
    {
        using var fx = new ReleaseFixture();
        byte[] raw = fx.Publish("1.0.0", new Dictionary<string, string> { ["game.exe"] = "exe", ["data/a.txt"] = "alpha" });
        var manifest = JsonSerializer.Deserialize<ReleaseManifest>(raw, ManifestSecurity.Json)!;

        string exe = Path.Combine(fx.Root, "setup.exe");
        using (var output = File.Create(exe))
        {
            // 64 zero bytes take the place of the installer's own code ahead of the appended data.
            // Each object's offset is the stream position just before its bytes are written.
            output.Write(new byte[64]);
            var objects = new List<object>();
            foreach (var file in manifest.Files)
            {
                objects.Add(new { sha256 = file.Sha256, offset = output.Position, size = file.Size });
                output.Write(fx.Server.Files["/client/objects/" + file.Sha256]);
            }
            byte[] index = JsonSerializer.SerializeToUtf8Bytes(new
            {
                manifest = Convert.ToBase64String(raw),
                signature = Convert.ToBase64String(fx.Server.Files["/client/manifest.sig"]),
                objects
            });
            // After the objects come the index JSON, its length as 8 bytes in BitConverter's
            // machine byte order, and the trailer "VELORAC1". That is the same layout
            // InstallerBundle writes.
            output.Write(index);
            output.Write(BitConverter.GetBytes((long)index.Length));
            output.Write("VELORAC1"u8);
        }

        // The ! asserts that TryOpen finds the bundle and accepts its signature under PublicPem.
        var bundle = ClientBundle.TryOpen(exe, fx.PublicPem)!;
        await bundle.ExtractAsync(fx.ClientDir, null, default);

        Assert.Equal("alpha", File.ReadAllText(Path.Combine(fx.ClientDir, "data", "a.txt")));
        // Extraction stores the raw manifest bytes under .dalsavik. The check that follows
        // therefore treats the extracted client as installed and finds no update.
        Assert.Equal(raw, File.ReadAllBytes(Path.Combine(fx.ClientDir, ".dalsavik", "manifest.json")));
        Assert.False((await fx.Updater().CheckAsync()).NeedsUpdate);
    }
}
