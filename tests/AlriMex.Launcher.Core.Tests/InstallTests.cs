/*
 * Tests the game installer, the launcher self-updater and the server runner against files served
 * by the fixture and the test game binary in the output folder. J4 writes a small game into the
 * fixture's game folder, then plans and installs it into a separate folder. It changes the source
 * between steps to cover an update, a removal, a repair after damage, a pause, a cancel, a resume
 * of a partial download, and the refusal of corrupt data. J9 signs a launcher release with a fresh
 * Ed25519 key, then checks, downloads, swaps and rolls it back before tampering with the file. J17
 * saves server configs and waits for the status file each server process writes.
 */
using System.Text.Json;
using AlriMex.Launcher.Core;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Security;

namespace AlriMex.Launcher.Core.Tests;

/// <summary>The file jobs (J4, J9, J17) against the stand-in server's folders and the game stand-in.</summary>
public sealed class InstallTests(StubFixture stub) : IClassFixture<StubFixture>
{
    /// <summary>Reports on the download's own thread, so a test acts between two chunks.</summary>
    private sealed class Reporter<T>(Action<T> report) : IProgress<T>
    {
        public void Report(T value) => report(value);
    }

    /// <summary>A download store that answers every request with the one file at this address.</summary>
    private sealed class OneFile(Uri address) : DelegatingHandler(new HttpClientHandler())
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            // Every request is rewritten to the one fixed address, so the installer gets that
            // archive whatever file hash it asked for.
            request.RequestUri = address;
            return base.SendAsync(request, ct);
        }
    }

    [Fact]
    public async Task J4InstallsUpdatesRemovesPausesResumesAndRefusesCorruption()
    {
        File.WriteAllText(Path.Combine(stub.GameDir, "AlriMex.exe"), "game v1");
        Directory.CreateDirectory(Path.Combine(stub.GameDir, "Data"));
        // Random bytes barely compress, so the served archive stays large enough to report
        // progress more than once, which the pause and cancel steps below rely on.
        File.WriteAllBytes(Path.Combine(stub.GameDir, "Data", "level.pak"), Enumerable.Range(0, 300_000).Select(_ => (byte)Random.Shared.Next()).ToArray());
        File.WriteAllText(Path.Combine(stub.GameDir, "old.txt"), "to be dropped");
        var installDir = Path.Combine(stub.Root, "Game");
        // This HttpClient has no base address; each install call is given downloadBase as an
        // absolute address instead.
        var installer = new GameInstaller(new HttpClient());
        var downloadBase = new Uri(stub.BaseAddress, "dl/").ToString();
        using var http = stub.Http();
        async Task<(GameManifest, InstallPlan)> Plan(bool verify = false)
        {
            // Each plan fetches the manifest again, so every change to the game folder shows up in
            // the next plan.
            var manifest = GameManifest.Parse(await http.GetStringAsync("dl/manifest.json"));
            return (manifest, await installer.PlanAsync(manifest, installDir, verify, null, CancellationToken.None));
        }
        async Task Install(GameManifest manifest, InstallPlan plan, List<InstallProgress>? seen = null)
            => await installer.InstallAsync(manifest, installDir, plan, downloadBase, seen is null ? null : new Reporter<InstallProgress>(seen.Add),
                new PauseGate(), new Throttle(() => 0), CancellationToken.None);

        var (first, plan) = await Plan();
        // On an empty folder all three files (the exe, level.pak and old.txt) need downloading,
        // and none is up to date.
        Assert.Equal(("1.2.0", 3, 0), (first.Version, plan.Download.Count, plan.UpToDate));
        var seen = new List<InstallProgress>();
        await Install(first, plan, seen);
        // The last report is the finished state: a fraction of 1.0 with all three files done.
        Assert.Equal(1.0, seen[^1].Fraction);
        Assert.Equal((3, 3), (seen[^1].FilesDone, seen[^1].FilesTotal));
        Assert.Equal(File.ReadAllBytes(Path.Combine(stub.GameDir, "Data", "level.pak")), File.ReadAllBytes(Path.Combine(installDir, "Data", "level.pak")));
        Assert.Equal("1.2.0", InstallState.Load(installDir).Version);
        Assert.False((await Plan()).Item2.NeedsWork);

        // The publisher changes one file and drops another.
        File.WriteAllText(Path.Combine(stub.GameDir, "AlriMex.exe"), "game v2");
        File.Delete(Path.Combine(stub.GameDir, "old.txt"));
        var (second, update) = await Plan();
        // Only the changed exe is fetched again, and old.txt, which is no longer in the manifest,
        // is listed for removal.
        Assert.Equal(["AlriMex.exe"], update.Download.Select(f => f.Path));
        Assert.Equal(["old.txt"], update.Remove);
        await Install(second, update);
        Assert.Equal("game v2", File.ReadAllText(Path.Combine(installDir, "AlriMex.exe")));
        Assert.False(File.Exists(Path.Combine(installDir, "old.txt")));

        // Verify after damage. A pause after the first bytes holds the download until Resume; a cancel
        // at the next bytes keeps the .part, and the next install fetches only the rest.
        File.WriteAllText(Path.Combine(installDir, "Data", "level.pak"), "damaged");
        // The plan is asked to verify, and the damaged pak comes back as the only download.
        var (third, repair) = await Plan(verify: true);
        var pak = repair.Download.Single();
        // A partial download sits in the staging folder, named by the file's hash plus
        // ".zst.part".
        var part = Path.Combine(installDir, GameInstaller.StagingFolder, pak.Sha256 + ".zst.part");
        var (gate, cts, chunks) = (new PauseGate(), new CancellationTokenSource(), 0);
        var interrupted = installer.InstallAsync(third, installDir, repair, downloadBase, new Reporter<InstallProgress>(p =>
        {
            // The first report with bytes pauses the gate. The first report after the resume
            // cancels, which leaves part of the archive in the .part file.
            if (p.BytesDone > 0 && chunks++ == 0) gate.Pause();
            else if (p.BytesDone > 0) cts.Cancel();
        }), gate, new Throttle(() => 0), cts.Token);
        // A second later the paused install must still be pending.
        await Task.WhenAny(interrupted, Task.Delay(1000));
        Assert.False(interrupted.IsCompleted);
        gate.Resume();
        // Resume lets the download reach its next chunk, where the cancel fires and the install
        // throws OperationCanceledException.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => interrupted);
        var kept = new FileInfo(part).Length;
        seen.Clear();
        await Install(third, repair, seen);
        // The new install's first report already counts the kept bytes, so the download continued
        // from the .part instead of starting over.
        Assert.Equal(kept, seen[0].BytesDone);
        Assert.Equal(File.ReadAllBytes(Path.Combine(stub.GameDir, "Data", "level.pak")), File.ReadAllBytes(Path.Combine(installDir, "Data", "level.pak")));

        // A complete .part that is not the archive is refused and dropped, and nothing is written.
        File.WriteAllText(Path.Combine(installDir, "Data", "level.pak"), "damaged again");
        var (fourth, broken) = await Plan(verify: true);
        // A part file of the full download size counts as complete, so it is unpacked without any
        // fetching, and it fails because its bytes are not a zstd archive.
        File.WriteAllBytes(part, new byte[pak.DownloadSize]);
        Assert.Equal("zstd", (await Assert.ThrowsAsync<InvalidDataException>(() => Install(fourth, broken))).Message);
        Assert.False(File.Exists(part));
        Assert.Equal("damaged again", File.ReadAllText(Path.Combine(installDir, "Data", "level.pak")));

        // So is a served archive that unpacks to other bytes than the manifest's hash.
        var other = new Uri(stub.BaseAddress, $"dl/files/{second.Files.Single(f => f.Path == "AlriMex.exe").Sha256}.zst");
        var served = new GameInstaller(new HttpClient(new OneFile(other)));
        Assert.Equal("hash", (await Assert.ThrowsAsync<InvalidDataException>(() => served.InstallAsync(fourth, installDir, broken, downloadBase,
            null, new PauseGate(), new Throttle(() => 0), CancellationToken.None))).Message);
        Assert.False(File.Exists(part));
        Assert.Equal("damaged again", File.ReadAllText(Path.Combine(installDir, "Data", "level.pak")));
    }

    [Fact]
    public async Task J9SelfUpdateDownloadsSwapsAndRollsBack()
    {
        // A fresh key is made for every run, and the updater gets its public half to check the
        // release signature.
        var key = new Ed25519PrivateKeyParameters(new SecureRandom());
        var exe = "new launcher"u8.ToArray();
        File.WriteAllBytes(Path.Combine(stub.LauncherDir, "AlriMexLauncher-2.0.0.exe"), exe);
        var release = RulesTests.Sign(key, new LauncherRelease
        {
            Version = "2.0.0", File = "AlriMexLauncher-2.0.0.exe", Sha256 = Hashing.Sha256Hex(exe), Size = exe.Length,
        });
        File.WriteAllText(Path.Combine(stub.LauncherDir, "latest.json"), JsonSerializer.Serialize(release));
        var updater = new SelfUpdater(stub.Http(), key.GeneratePublicKey().GetEncoded());

        // The running version is not offered as an update, while an older running version is.
        Assert.Null(await updater.CheckAsync("2.0.0"));
        var offered = await updater.CheckAsync("1.9.9");
        Assert.Equal("2.0.0", offered!.Version);

        var current = Path.Combine(stub.Root, "AlriMexLauncher.exe");
        File.WriteAllText(current, "old launcher");
        var downloaded = await updater.DownloadAsync(offered, current, null);
        // Swap moves the old launcher aside, puts the download in its place and returns the old
        // file's path. Rollback restores that file and removes the moved copy.
        var old = SelfUpdater.Swap(current, downloaded);
        Assert.Equal(("new launcher", "old launcher"), (File.ReadAllText(current), File.ReadAllText(old)));
        SelfUpdater.Rollback(current);
        Assert.Equal("old launcher", File.ReadAllText(current));
        Assert.False(File.Exists(old));

        // A file that is not the signed one is deleted, never swapped in.
        File.WriteAllText(Path.Combine(stub.LauncherDir, "AlriMexLauncher-2.0.0.exe"), "tampered!!!!");
        // The served file changed while the signed release did not, so the hash check fails and
        // the .new download is removed.
        Assert.Equal("hash", (await Assert.ThrowsAsync<InvalidDataException>(() => updater.DownloadAsync(offered, current, null))).Message);
        Assert.False(File.Exists(current + ".new"));
    }

    [Fact]
    public async Task J17ServerRunsWithTheConfigAndReportsStatusAndLog()
    {
        var dir = Path.Combine(stub.Root, "Server");
        var gameDir = AppContext.BaseDirectory;
        var exe = OperatingSystem.IsWindows() ? "AlriMex.exe" : "AlriMex";
        async Task<(ServerStatus, string)> Run(ServerConfig config, string name)
        {
            var configFile = Path.Combine(dir, name + ".json");
            config.Save(configFile);
            var (log, status) = (Path.Combine(dir, name + ".log"), Path.Combine(dir, name + ".status.json"));
            using var process = ServerProcess.Start(gameDir, exe, configFile, "ticket", log, status);
            try
            {
                // Polls up to 100 times at 100 ms, about ten seconds, until the server process has
                // written its status file.
                for (var i = 0; i < 100 && ServerStatus.Read(status) is null; i++) await Task.Delay(100);
                // The finally block kills the process after the status and log are read, and also
                // when reading them fails.
                return (ServerStatus.Read(status)!, ServerLog.Tail(log));
            }
            finally { process.Kill(); }
        }

        var (running, log) = await Run(new ServerConfig { Name = "Loop Cup", MaxPlayers = 8 }, "good");
        Assert.Equal(("running", "Loop Cup", 8), (running.State, running.Room, running.MaxPlayers));
        Assert.Contains("Room \"Loop Cup\" open on port 7777", log);

        var (refused, _) = await Run(new ServerConfig { Name = "x" }, "bad");
        // A one-character name is refused by the server process itself, which writes an error
        // state and the message into its status file instead of opening a room.
        Assert.Equal(("error", "The server name needs 3 to 32 characters."), (refused.State, refused.Error));
    }
}
