/*
 * Tests the launcher parts around the updater. These are the transfer summary text, how each scan
 * mode chooses between trusting the file index and hashing every file, the single-instance guard,
 * the pipe handshake that gives the game client its launch permit, and the installer executable.
 * Launch tests pass a running process, a validation callback and a permit to
 * ClientLaunchSession.AuthenticateAsync. The client side then reads the permit as one line from
 * the session's named pipe. Installer tests either run the built installer as a separate process
 * or call its RunAsync entry directly with a bundle built by hand.
 */
using System.Diagnostics;
using System.IO.Pipes;
using System.Text;
using System.Text.Json;
using TelleMex.App;
using TelleMex.App.Diagnostics;
using TelleMex.App.Services;
using TelleMex.Core;

namespace TelleMex.Tests;

public class InstallLaunchTests
{
    [Fact]
    public void The_transfer_summary_shows_bytes_total_and_speed()
    {
        // 3 << 19 is 1,572,864 bytes, shown as 1.50 MiB, and 2L << 30 is 2 GiB. 512 * 1024 bytes
        // per second shows as 512.0 KiB/s. The interpolated holes keep the expected numbers in the
        // current culture's format.
        Assert.Equal($"Pobrano {1.5:F2} MiB / {2.0:F2} GiB  ·  {512.0:F1} KiB/s",
            TransferDisplay.Summary(new UpdateProgress("Pobieranie game.exe", 1, 3 << 19, 2L << 30, 512 * 1024, 0, 0)));
        // With no bytes done and a speed of zero, sizes stay in KiB with one decimal and the speed
        // part turns into the measuring text.
        Assert.Equal($"Pobrano {0.0:F1} KiB / {2.0:F1} KiB  ·  pomiar predkosci",
            TransferDisplay.Summary(new UpdateProgress("Pobieranie game.exe", 0, 0, 2048, 0, 0, 2048)));
    }

    [Fact]
    public async Task Refresh_trusts_the_index_while_full_scan_verify_and_repair_hash_every_file()
    {
        using var fx = new ReleaseFixture();
        fx.Publish("1.0.0", new Dictionary<string, string> { ["game.exe"] = "exe", ["init.lua"] = "print()" });
        var updater = fx.Updater();
        await updater.InstallAsync(await updater.CheckAsync());
        // Same size and write time: only hashing the file shows the change.
        string exe = Path.Combine(fx.ClientDir, "game.exe");
        DateTime written = File.GetLastWriteTimeUtc(exe);
        // Upper-casing keeps the file at three bytes, and the old write time is put back on the
        // next line.
        File.WriteAllText(exe, "EXE");
        File.SetLastWriteTimeUtc(exe, written);

        // Within the full-scan interval, Refresh trusts size and write time, so the change goes
        // unseen and LastScanMode reports Quick.
        Assert.False((await updater.CheckAsync(mode: ScanMode.Refresh)).NeedsUpdate);
        Assert.Equal(ScanMode.Quick, updater.LastScanMode);
        updater.FullScanInterval = TimeSpan.Zero; // Refresh falls back to a full scan when Auto would.
        // Only game.exe is listed because init.lua still hashes the same as when it was published.
        Assert.Equal(["game.exe"], (await updater.CheckAsync(mode: ScanMode.Refresh)).Changed.Select(f => f.Path));
        Assert.Equal(ScanMode.Full, updater.LastScanMode);
        updater.FullScanInterval = TimeSpan.FromDays(7);
        // These three modes hash every file whatever the interval. The interval is set back to a
        // week first so that only the mode can force hashing.
        foreach (var mode in new[] { ScanMode.FullScan, ScanMode.Verify, ScanMode.Repair })
        {
            Assert.Equal(["game.exe"], (await updater.CheckAsync(mode: mode)).Changed.Select(f => f.Path));
            Assert.Equal(ScanMode.Full, updater.LastScanMode);
        }
    }

    [Fact]
    public void A_second_start_gets_no_instance_and_brings_the_first_forward()
    {
        // A fresh GUID makes the name unique to this run, so no other or earlier run can be
        // holding it.
        string name = "Global\\TelleMex.test-" + Guid.NewGuid().ToString("N");
        using var first = LauncherInstance.Acquire(name);
        Assert.NotNull(first);
        // No second start has happened yet, so no activation is pending.
        Assert.False(first.ActivationRequested());

        // The second Acquire returns null and is expected to signal the first instance, which is
        // polled every 50 ms for up to ten seconds.
        Assert.Null(LauncherInstance.Acquire(name));
        var until = DateTime.UtcNow.AddSeconds(10);
        while (!first.ActivationRequested())
        {
            Assert.True(DateTime.UtcNow < until, "no activation request arrived");
            Thread.Sleep(50);
        }
    }

    [Fact]
    public async Task A_client_that_reads_the_pipe_gets_the_permit_over_it()
    {
        using var fx = new ReleaseFixture();
        string handshake = Path.Combine(fx.Root, "otclient.exe"), plain = Path.Combine(fx.Root, "old.exe");
        // ClientSupportsHandshake is expected to judge a client by text in its binary. The pipe
        // variable name between zero bytes marks a client that reads the pipe; a binary naming
        // only the permit variable does not count.
        File.WriteAllBytes(handshake, [0, .. "getenv DALSAVIK_LAUNCH_PIPE"u8, 0]);
        File.WriteAllBytes(plain, [0, .. "getenv DALSAVIK_LAUNCH_PERMIT"u8, 0]);
        Assert.True(ClientLaunchSession.ClientSupportsHandshake(handshake));
        Assert.False(ClientLaunchSession.ClientSupportsHandshake(plain));

        using var session = new ClientLaunchSession();
        // The test process itself acts as the game, so it stays alive for the whole handshake.
        using var game = Process.GetCurrentProcess();
        bool validated = false;
        Task handOver = session.AuthenticateAsync(game, _ => Task.FromResult(validated = true), CancellationToken.None, "permit-123");
        // The pipe is opened for reading only, as the game would open it. ConnectAsync waits at
        // most five seconds.
        await using var client = new NamedPipeClientStream(".", session.PipeName, PipeDirection.In);
        await client.ConnectAsync(5000);
        using var reader = new StreamReader(client);
        // The permit arrives as one text line. Only after that is the hand-over task awaited, to
        // confirm the callback ran.
        Assert.Equal("permit-123", await reader.ReadLineAsync());
        await handOver;
        Assert.True(validated);
    }

    [Fact]
    public async Task An_expired_session_sends_no_permit()
    {
        var session = new ClientLaunchSession();
        using var game = Process.GetCurrentProcess();
        // The callback reports the session as invalid, so AuthenticateAsync must fail with
        // InvalidOperationException.
        Task handOver = session.AuthenticateAsync(game, _ => Task.FromResult(false), CancellationToken.None, "permit-123");
        await using var client = new NamedPipeClientStream(".", session.PipeName, PipeDirection.In);
        await client.ConnectAsync(5000);
        await Assert.ThrowsAsync<InvalidOperationException>(() => handOver);
        // Disposing the session closes the server end, so the client reads end of stream instead
        // of a permit line.
        session.Dispose();
        Assert.Null(await new StreamReader(client).ReadLineAsync());
    }

    [Fact]
    public async Task A_client_that_exits_without_connecting_fails_the_launch()
    {
        using var session = new ClientLaunchSession();
        // dotnet --version exits at once without opening the pipe. Its output is redirected to
        // keep it off the test console.
        using var game = Process.Start(new ProcessStartInfo("dotnet", "--version") { RedirectStandardOutput = true })!;
        var error = await Assert.ThrowsAsync<InvalidOperationException>(() =>
            session.AuthenticateAsync(game, _ => Task.FromResult(true), CancellationToken.None, "permit-123"));
        Assert.Equal("Klient nie polaczyl sie z launcherem", error.Message);
    }

    [Fact]
    public void The_installer_started_without_a_folder_prints_its_refusal_and_exits_non_zero()
    {
        // No arguments are passed, so the installer must print its usage line to standard error.
        using var installer = Process.Start(new ProcessStartInfo("dotnet", [Path.Combine(AppContext.BaseDirectory, "TelleMex.Installer.dll")]) { RedirectStandardError = true })!;
        // Standard error is read to the end before WaitForExit so that a full pipe buffer cannot
        // stall the child process.
        Assert.Equal("Podaj folder klienta: TelleMex.Installer <folder> [--auto-update false]", installer.StandardError.ReadToEnd().Trim());
        installer.WaitForExit();
        Assert.Equal(1, installer.ExitCode);
    }

    [Fact]
    public async Task The_installer_extracts_its_bundle_and_starts_the_launcher_with_the_folder()
    {
        using var fx = new ReleaseFixture();
        byte[] raw = fx.Publish("1.0.0", new Dictionary<string, string> { ["game.exe"] = "exe", ["data/a.txt"] = "alpha" });
        string installer = Path.Combine(fx.Root, "TelleMex.Installer.exe");
        using (var output = File.Create(installer))
        {
            output.Write(new byte[64]); // not a PE image: the payload simply ends at the end of the file
            var objects = new List<object>();
            // Each object's bytes are written in manifest order, and its offset is recorded as
            // written so the index can point back into the file.
            foreach (var file in JsonSerializer.Deserialize<ReleaseManifest>(raw, ManifestSecurity.Json)!.Files)
            {
                objects.Add(new { file.Sha256, Offset = output.Position, file.Size });
                output.Write(fx.Server.Files["/client/objects/" + file.Sha256]);
            }
            // The index holds the signed manifest and its signature as base64, plus the object
            // table. Its length as a 64-bit integer and then an eight-byte marker are written
            // after it, so they sit at the very end of the file.
            byte[] index = JsonSerializer.SerializeToUtf8Bytes(new
            {
                Manifest = Convert.ToBase64String(raw),
                Signature = Convert.ToBase64String(fx.Server.Files["/client/manifest.sig"]),
                Objects = objects
            });
            output.Write(index);
            output.Write(BitConverter.GetBytes((long)index.Length));
            output.Write("VELORAC1"u8);
        }
        // A stand-in launcher that writes down the arguments it was started with.
        string launcher = Path.Combine(fx.Root, "TelleMex.exe"), seen = Path.Combine(fx.Root, "args.txt");
        // A shell script at the launcher path prints each argument on its own line into args.txt,
        // and the mode change on the next line makes it executable.
        File.WriteAllText(launcher, $"#!/bin/sh\nprintf '%s\\n' \"$@\" > '{seen}'\n", Encoding.ASCII);
        File.SetUnixFileMode(launcher, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);

        // RunAsync gets the bundle path, the release's public key, the launcher path and the
        // command-line arguments, and returns the launcher process it started.
        using var started = await TelleMex.Installer.Program.RunAsync(installer, fx.PublicPem, launcher, [fx.ClientDir, "--auto-update", "false"]);
        await started!.WaitForExitAsync();

        Assert.Equal("alpha", File.ReadAllText(Path.Combine(fx.ClientDir, "data", "a.txt")));
        // The folder reaches the launcher as --client-dir, and the remaining arguments are passed
        // on unchanged.
        Assert.Equal(["--client-dir", fx.ClientDir, "--auto-update", "false"], File.ReadAllLines(seen));
    }
}
