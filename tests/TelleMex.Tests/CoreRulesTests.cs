/*
 * Tests the client updater's file rules against a signed release that ReleaseFixture publishes in
 * memory. The rules covered are which installed files a new release removes, recovery of an
 * install left half done, refusal of manifest paths outside the client folder, and pruning of the
 * download cache. Each test publishes a manifest, then drives ClientUpdater through CheckAsync,
 * which returns a plan, and InstallAsync, which applies it. Results are read back from the client
 * folder and its .dalsavik subfolder.
 */
using System.Text;
using System.Text.Json;
using TelleMex.Core;

namespace TelleMex.Tests;

public class CoreRulesTests
{
    [Fact]
    public async Task Files_a_release_dropped_are_removed_but_preserved_ones_stay()
    {
        using var fx = new ReleaseFixture();
        fx.Publish("1.0.0", new Dictionary<string, string> { ["game.exe"] = "exe", ["old.dat"] = "old", ["config.otml"] = "cfg", ["extras/a.lua"] = "a" });
        var updater = fx.Updater();
        await updater.InstallAsync(await updater.CheckAsync());
        // This file was never part of any release. It is written after the first install, so the
        // prefix rule must also catch files the user added in a folder the launcher created.
        File.WriteAllText(Path.Combine(fx.ClientDir, "extras", "user.lua"), "mine");

        // The new release keeps only game.exe. Removed is expected to hold extras/a.lua (dropped
        // and under the prefix), extras/user.lua (only the prefix rule covers it) and old.dat
        // (dropped), in that order. config.otml is dropped too but must survive with its content.
        fx.Publish("1.1.0", new Dictionary<string, string> { ["game.exe"] = "exe2" }, obsolete: [new ObsoleteRule(Prefix: "extras/")]);
        var plan = await updater.CheckAsync();
        Assert.Equal(["extras/a.lua", "extras/user.lua", "old.dat"], plan.Removed);
        await updater.InstallAsync(plan);

        Assert.False(File.Exists(Path.Combine(fx.ClientDir, "old.dat")));
        // Once both files under extras go, the folder itself is expected to be gone as well.
        Assert.False(Directory.Exists(Path.Combine(fx.ClientDir, "extras")));
        Assert.Equal("cfg", File.ReadAllText(Path.Combine(fx.ClientDir, "config.otml")));
    }

    [Fact]
    public async Task Prefix_rules_do_not_delete_in_a_folder_the_launcher_never_installed()
    {
        using var fx = new ReleaseFixture();
        // The folder exists before any install, so the launcher never put a file there and the
        // prefix rule has nothing in it to claim.
        Directory.CreateDirectory(Path.Combine(fx.ClientDir, "extras"));
        File.WriteAllText(Path.Combine(fx.ClientDir, "extras", "user.lua"), "mine");
        fx.Publish("1.0.0", new Dictionary<string, string> { ["game.exe"] = "exe" }, obsolete: [new ObsoleteRule(Prefix: "extras/")]);
        Assert.Empty((await fx.Updater().CheckAsync()).Removed);
    }

    [Fact]
    public async Task An_interrupted_install_is_rolled_back_from_its_journal()
    {
        using var fx = new ReleaseFixture();
        fx.Publish("1.0.0", new Dictionary<string, string> { ["game.exe"] = "exe" });
        var updater = fx.Updater();
        await updater.InstallAsync(await updater.CheckAsync());

        // Builds by hand the journal an interrupted install would leave: a rollback copy under the
        // backup id, a half-written game.exe, and a new.dll the install had added.
        string state = Path.Combine(fx.ClientDir, ".dalsavik"), backup = Guid.NewGuid().ToString("N");
        Directory.CreateDirectory(Path.Combine(state, "rollback", backup));
        File.WriteAllText(Path.Combine(state, "rollback", backup, "game.exe"), "exe");
        File.WriteAllText(Path.Combine(fx.ClientDir, "game.exe"), "half");
        File.WriteAllText(Path.Combine(fx.ClientDir, "new.dll"), "new");
        // existed=true means Recover copies the backed-up file back, and existed=false means the
        // file is deleted. hadManifest=false means no manifest.json should be left afterwards.
        File.WriteAllText(Path.Combine(state, "transaction.json"), JsonSerializer.Serialize(new
        {
            backup, changes = new object[] { new { path = "game.exe", existed = true }, new { path = "new.dll", existed = false } }, hadManifest = false
        }));

        updater.Recover();

        Assert.Equal("exe", File.ReadAllText(Path.Combine(fx.ClientDir, "game.exe")));
        Assert.False(File.Exists(Path.Combine(fx.ClientDir, "new.dll")));
        // The journal itself is removed once the rollback finishes.
        Assert.False(File.Exists(Path.Combine(state, "transaction.json")));
        Assert.False(File.Exists(Path.Combine(state, "manifest.json")));
    }

    [Fact]
    public async Task A_manifest_path_that_leaves_the_client_folder_is_refused()
    {
        using var fx = new ReleaseFixture();
        fx.Publish("1.0.0", new Dictionary<string, string> { ["game.exe"] = "exe", ["../outside.dll"] = "x" });
        // Checking the published manifest and a direct call with a path that climbs out through
        // ".." after a normal folder are both refused with InvalidDataException.
        await Assert.ThrowsAsync<InvalidDataException>(() => fx.Updater().CheckAsync());
        Assert.Throws<InvalidDataException>(() => ManifestSecurity.Target(fx.ClientDir, "data/../../outside.dll"));
    }

    [Fact]
    public async Task Old_download_blobs_are_cleaned_but_pending_ones_are_kept()
    {
        using var fx = new ReleaseFixture();
        fx.Publish("1.0.0", new Dictionary<string, string> { ["game.exe"] = "exe" });
        string cache = Path.Combine(fx.ClientDir, ".dalsavik", "cache");
        Directory.CreateDirectory(cache);
        // pending is the hash of a file the current release needs, so its partial download must be
        // kept. stale is a hash-shaped name that no file in the release has.
        string pending = ReleaseFixture.Sha("exe"u8.ToArray()), stale = new('a', 64);
        File.WriteAllText(Path.Combine(cache, pending + ".blob.part"), "e");
        File.WriteAllText(Path.Combine(cache, stale + ".blob"), "stale");

        // The check alone, without an install, is expected to prune the cache.
        await fx.Updater().CheckAsync();

        Assert.True(File.Exists(Path.Combine(cache, pending + ".blob.part")));
        Assert.False(File.Exists(Path.Combine(cache, stale + ".blob")));
    }
}
