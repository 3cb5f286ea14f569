/*
 * Runs the repository's portal server project as a child process and tests the launcher's services
 * against it over real HTTP. The areas covered are login and token restore, installing and
 * launching the client release the portal publishes, the device report, and the encyclopedia data.
 * PortalStandIn is an xUnit class fixture, so all tests in PortalStandInTests share one server
 * process and one temporary Work folder. Both are killed or deleted after the last test. The
 * constructor returns only once the server answers on its manifest URL.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using TelleMex;
using TelleMex.App.Services;
using TelleMex.Core;

namespace TelleMex.Tests;

/// <summary>Starts the stand-in portal (stubs/DalsavikPortal, built with the tests) on a free 127.0.0.1 port.</summary>
public sealed class PortalStandIn : IDisposable
{
    private readonly Process server;
    public Uri Root { get; }
    public string PublicPem { get; }
    /// <summary>
    /// Scratch folder for the tests, deleted together with the fixture.
    /// </summary>
    public string Work { get; } = Directory.CreateTempSubdirectory("tellemex-portal-").FullName;

    public PortalStandIn()
    {
        // Walks up from the test binaries to the folder that holds TelleMex.slnx, which is the
        // repository root.
        string repo = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(repo, "TelleMex.slnx"))) repo = Path.GetDirectoryName(repo)!;
        // The test binaries sit in bin/<configuration>/<framework>, so the parent folder's name is
        // the configuration the portal is expected to be built under too.
        string configuration = new DirectoryInfo(AppContext.BaseDirectory).Parent!.Name;
        // Binding to port 0 lets the OS choose a free port. The port is read back and released so
        // the server can take it.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        Root = new Uri($"http://127.0.0.1:{port}/");
        PublicPem = File.ReadAllText(Path.Combine(repo, "001_TelleMex", "Assets", "ClientPublic.pem"));
        string portal = Path.Combine(repo, "stubs", "DalsavikPortal");
        server = Process.Start(new ProcessStartInfo("dotnet")
        {
            ArgumentList = { Path.Combine(portal, "bin", configuration, "net10.0", "DalsavikPortal.dll"), "--urls", Root.AbsoluteUri.TrimEnd('/'), "--LoginPort", "0" },
            WorkingDirectory = portal, RedirectStandardOutput = true, RedirectStandardError = true
        })!;
        // Both output streams are drained by empty handlers, so the server cannot block on full
        // pipes and its output stays off the test console.
        server.OutputDataReceived += (_, _) => { };
        server.ErrorDataReceived += (_, _) => { };
        server.BeginOutputReadLine();
        server.BeginErrorReadLine();
        using var http = new HttpClient();
        // Polls the manifest every 250 ms. Connection failures are ignored while less than a
        // minute has passed and the process is still running.
        for (var waited = 0; ; waited += 250)
        {
            try { if (http.GetAsync(new Uri(Root, "release/client/manifest.json")).Result.IsSuccessStatusCode) break; }
            catch (AggregateException) when (waited < 60_000 && !server.HasExited) { }
            // A minute without success, or a server that has exited, ends the wait with an error
            // instead of looping on.
            if (waited >= 60_000 || server.HasExited) throw new InvalidOperationException("The stand-in portal did not start");
            Thread.Sleep(250);
        }
    }

    public void Dispose()
    {
        // Kill(true) takes down the whole process tree started by dotnet.
        server.Kill(true);
        server.Dispose();
        try { Directory.Delete(Work, true); } catch (IOException) { }
    }
}

/// <summary>
/// Receives the one shared PortalStandIn through its constructor.
/// </summary>
public class PortalStandInTests(PortalStandIn portal) : IClassFixture<PortalStandIn>
{
    [Fact]
    public async Task Login_session_and_characters_work_and_bad_credentials_are_refused()
    {
        var store = new MemoryTokenStore();
        using var auth = new AuthService(portal.Root, store);

        // remember: true keeps the token in the store, and the second service below restores from
        // that store.
        Assert.False((await auth.LoginAsync("gracz@game.example", "wrong", remember: true)).Ok);
        Assert.True((await auth.LoginAsync("gracz@game.example", "Gracz12345", remember: true)).Ok);
        Assert.True((await auth.RefreshCharactersAsync()).Ok);
        Assert.Contains(auth.Characters, c => c.Name == "Eryk Kowal");

        // A new service over the same store must restore the session without a password.
        using var restored = new AuthService(portal.Root, store);
        Assert.True((await restored.RestoreAsync()).Ok);
        // A saved value that is not a valid token must fail to restore.
        using var stale = new AuthService(portal.Root, new MemoryTokenStore { Saved = "not-a-token\n" });
        Assert.False((await stale.RestoreAsync()).Ok);
    }

    [Fact]
    public async Task The_stand_in_client_release_is_installed_and_launched()
    {
        string client = Path.Combine(portal.Work, "client");
        // Installs into a folder under Work. The second CheckAsync must then find nothing left to
        // do.
        var updater = new ClientUpdater(client, new ReleaseClient(new Uri(portal.Root, "release/client/"), portal.PublicPem), portal.PublicPem);
        await updater.InstallAsync(await updater.CheckAsync());
        Assert.False((await updater.CheckAsync()).NeedsUpdate);
        string exe = Path.Combine(client, OperatingSystem.IsWindows() ? "otclient.exe" : "otclient");
        // On Unix the execute bit is set before the binary is started.
        if (!OperatingSystem.IsWindows())
            File.SetUnixFileMode(exe, File.GetUnixFileMode(exe) | UnixFileMode.UserExecute);
        Assert.True(ClientLaunchSession.ClientSupportsHandshake(exe));

        // The session is created first because its pipe name goes to the client in
        // DALSAVIK_LAUNCH_PIPE, next to the account name.
        using var session = new ClientLaunchSession();
        using Process game = await updater.LaunchAsync(environment: new Dictionary<string, string> { ["DALSAVIK_ACCOUNT"] = "Gracz", ["DALSAVIK_LAUNCH_PIPE"] = session.PipeName });
        await session.AuthenticateAsync(game, _ => Task.FromResult(true), CancellationToken.None, "permit-123");
        // Half a second after the permit is handed over, the client must still be running; then it
        // is killed.
        await Task.Delay(500);
        Assert.False(game.HasExited);
        game.Kill();
    }

    [Fact]
    public async Task The_device_report_gets_a_fresh_device_token()
    {
        var report = new DeviceInfo.Report(1, DateTimeOffset.UtcNow, "launcher", "0.1.0", "hwid-test", ["machineGuid"], null, null, null, null, null,
            null, null, null, null, null, null, null, null, 2, null, null, null, [], [], [], "test", "linux", null, "x64", "1920x1080", "pl-PL", "UTC");

        // The leading slash resolves the path from the host root. The portal must mark the device
        // token it returns as freshly issued.
        var submission = await DeviceInfo.SendAsync(report, new Uri(portal.Root, "/api/launcher/device"), default);

        Assert.True(submission!.Fresh);
    }

    [Fact]
    public async Task The_encyclopedia_serves_the_systems_of_the_achievement_talent_echo_and_forge_tabs()
    {
        using var http = new HttpClient();
        var session = await EncyclopediaClient.OpenAsync(new HttpEncyclopediaStore(http, portal.Root), "portal", default);
        // Each pair is a system name from the index and the array property its document must
        // contain, such as talents with vocations.
        foreach (var (system, list) in new[] { ("achievements", "achievements"), ("talents", "vocations"), ("echoRaids", "zones"), ("rarity", "chances"), ("sets", "sets") })
        {
            Assert.True(session.Index.Systems.GetValueOrDefault(system), system);
            // The JsonDocument for each system is disposed before the next one is fetched.
            using var document = await session.SystemAsync(system, default);
            Assert.NotEmpty(document.RootElement.GetProperty(list).EnumerateArray());
        }
    }
}
