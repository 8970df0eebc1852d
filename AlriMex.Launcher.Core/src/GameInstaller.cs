/*
 * Brings a game folder in line with a parsed manifest in two passes. PlanAsync checks each listed
 * file against installed.json's cached size, hash and write time, hashing only when these disagree
 * or a full check is asked for. It sorts files into download, remove and up-to-date. InstallAsync
 * deletes removals, fetches each planned file as a hash-named zstd archive into .download,
 * decompresses and verifies it, and moves it into place. Both methods load and save the same
 * installed.json, so a later plan can skip hashing files this run wrote.
 */
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using ZstdSharp;

namespace AlriMex.Launcher.Core;

/// <summary>Result of planning: what is already on disk vs what needs downloading.</summary>
public sealed class InstallPlan
{
    /// <summary>
    /// Files missing on disk or with the wrong size or hash; InstallAsync fetches them in this
    /// order.
    /// </summary>
    public List<ManifestFile> Download { get; } = [];
    public List<string> Remove { get; } = [];
    public int UpToDate { get; set; }
    /// <summary>
    /// Uses compressed sizes where known, so it matches the byte counter InstallAsync reports
    /// against.
    /// </summary>
    public long DownloadBytes => Download.Sum(f => f.DownloadSize);
    public bool NeedsWork => Download.Count > 0 || Remove.Count > 0;
}

/// <summary>
/// Install/update logic against a folder.
/// Does not talk to the UI; communicates only via IProgress. Files are downloaded as
/// {sha256}.zst and unpacked into {dir}/{path} via the ".download" staging folder and a move into place.
/// </summary>
public sealed class GameInstaller(HttpClient http)
{
    public const string StagingFolder = ".download";

    /// <summary>Compare disk against the manifest: size/mtime first, hash only on mismatch (or fullVerify). Writes installed.json.</summary>
    public async Task<InstallPlan> PlanAsync(GameManifest manifest, string dir, bool fullVerify,
        IProgress<(int done, int total)>? progress, CancellationToken ct)
    {
        var state = InstallState.Load(dir);
        var plan = new InstallPlan();
        // The comparison ignores case, so an installed.json key that differs only in case is not
        // scheduled for removal.
        var wanted = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var done = 0;

        foreach (var file in manifest.Files)
        {
            ct.ThrowIfCancellationRequested();
            // Backslashes become forward slashes, so either spelling maps to one installed.json
            // key.
            var key = file.Path.Replace('\\', '/');
            wanted.Add(key);
            var full = Resolve(dir, file.Path);
            var info = new FileInfo(full);
            var ok = false;

            if (info.Exists && info.Length == file.Size)
            {
                // The cache is trusted only when hash, size and write time all match. Otherwise
                // the file is hashed, and a match refreshes its cache entry.
                if (!fullVerify && state.Files.TryGetValue(key, out var cached)
                    && cached.Sha256 == file.Sha256 && cached.Size == info.Length
                    && cached.MTimeTicks == info.LastWriteTimeUtc.Ticks)
                    ok = true;
                else if (await Hashing.Sha256FileAsync(full, ct) == file.Sha256)
                {
                    ok = true;
                    state.Files[key] = new(file.Size, file.Sha256, info.LastWriteTimeUtc.Ticks);
                }
            }

            if (ok) plan.UpToDate++; else plan.Download.Add(file);
            progress?.Report((++done, manifest.Files.Count));
        }

        // Only recorded entries can become removals; files never written to installed.json are
        // left alone.
        foreach (var path in state.Files.Keys)
            if (!wanted.Contains(path)) plan.Remove.Add(path);

        // A folder that doesn't exist is not created, so planning a fresh install writes nothing.
        if (Directory.Exists(dir)) state.Save(dir);
        return plan;
    }

    /// <summary>Download and unpack the plan's files and delete files no longer in the manifest. Aborts on ct.</summary>
    public async Task InstallAsync(GameManifest manifest, string dir, InstallPlan plan,
        string downloadBase, IProgress<InstallProgress>? progress, PauseGate pause, Throttle throttle, CancellationToken ct)
    {
        var state = InstallState.Load(dir);
        var staging = Path.Combine(dir, StagingFolder);
        Directory.CreateDirectory(staging);
        foreach (var rel in plan.Remove)
        {
            // An IOException on delete is ignored, but the entry still leaves the state.
            try { File.Delete(Resolve(dir, rel)); } catch (IOException) { }
            state.Files.Remove(rel);
        }

        var started = Stopwatch.StartNew();
        // Holds (seconds, bytes done) samples for a rolling speed; samples older than 3 s are
        // dropped, always keeping at least one.
        var window = new Queue<(double t, long bytes)>();
        long done = 0, total = plan.DownloadBytes;
        var filesDone = 0;

        void Report(string current)
        {
            var now = started.Elapsed.TotalSeconds;
            window.Enqueue((now, done));
            while (window.Count > 1 && now - window.Peek().t > 3) window.Dequeue();
            var (t0, b0) = window.Peek();
            // Example: samples of 2 MB at 1.0 s and 8 MB at 3.0 s give 3 MB/s. With under 0.2 s of
            // history, speed is 0 and the ETA is null.
            var speed = now - t0 > 0.2 ? (done - b0) / (now - t0) : 0;
            TimeSpan? eta = speed > 1 ? TimeSpan.FromSeconds((total - done) / speed) : null;
            progress?.Report(new(done, total, speed, eta, current, filesDone, plan.Download.Count));
        }

        foreach (var file in plan.Download)
        {
            ct.ThrowIfCancellationRequested();
            // The callback sets done to before plus this file's bytes. The cap keeps an oversized
            // archive from overrunning its share.
            var before = done;

            await DownloadFileAsync(file, dir, staging, downloadBase, pause, throttle,
                n => { done = before + Math.Min(n, file.DownloadSize); Report(file.Path); }, ct);
            // Recording the write time lets the next PlanAsync skip hashing this file.
            state.Files[file.Path.Replace('\\', '/')] = new(file.Size, file.Sha256,
                File.GetLastWriteTimeUtc(Resolve(dir, file.Path)).Ticks);
            filesDone++;
            Report(file.Path);
        }
        // Any exception above skips this save, so installed.json keeps its old version and
        // entries.
        state.Version = manifest.Version;
        state.Save(dir);
        progress?.Report(new(total, total, 0, TimeSpan.Zero, "", filesDone, plan.Download.Count));
    }

    /// <summary>Download to .zst.part (resumed via Range), decompress and hash in one pass, then move into place.</summary>
    private async Task DownloadFileAsync(ManifestFile file, string dir, string staging, string downloadBase,
        PauseGate pause, Throttle throttle, Action<long> onBytes, CancellationToken ct)
    {
        // The name comes from the content hash, so a partial download survives between runs and is
        // resumed.
        var part = Path.Combine(staging, file.Sha256 + ".zst.part");
        var length = File.Exists(part) ? new FileInfo(part).Length : 0;
        var expected = file.CompressedSize;
        // With a known compressed size, a complete .part skips the network; its bytes still count.
        if (expected is null || length < expected.Value)
        {
            using var request = new HttpRequestMessage(HttpMethod.Get,
                new Uri(new Uri(downloadBase), "files/" + file.Sha256 + ".zst"));
            if (length > 0) request.Headers.Range = new(length, null);
            using var response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct);
            // A 416 answer means the resume offset was refused. The .part is discarded, so the
            // next attempt starts from zero.
            if (response.StatusCode == System.Net.HttpStatusCode.RequestedRangeNotSatisfiable) { File.Delete(part); throw new IOException("range"); }
            response.EnsureSuccessStatusCode();
            var resumed = response.StatusCode == System.Net.HttpStatusCode.PartialContent;
            // A 200 answer to a ranged request carries the whole archive, so the count restarts
            // and the .part is overwritten.
            if (!resumed) length = 0;
            await using var net = await response.Content.ReadAsStreamAsync(ct);
            await using var output = new FileStream(part, resumed ? FileMode.Append : FileMode.Create,
                FileAccess.Write, FileShare.None, 64 * 1024, useAsync: true);
            var buffer = new byte[64 * 1024];
            onBytes(length);
            int read;
            while ((read = await net.ReadAsync(buffer, ct)) > 0)
            {
                // Pausing holds the loop between chunks while the response stays open.
                await pause.WaitAsync(ct);
                await output.WriteAsync(buffer.AsMemory(0, read), ct);
                length += read;
                onBytes(length);
                await throttle.WaitAsync(read, ct);
            }
        }
        else onBytes(length);

        // Decompress and hash. A corrupt .zst deletes the .part; the next launcher run starts
        // the file over from scratch.
        var temp = Path.Combine(staging, file.Sha256 + ".tmp");
        string actual;
        try
        {
            await using var input = new FileStream(part, FileMode.Open, FileAccess.Read, FileShare.Read, 64 * 1024, useAsync: true);
            await using var zstd = new DecompressionStream(input, leaveOpen: true, checkEndOfStream: true);
            await using var output = new FileStream(temp, FileMode.Create, FileAccess.Write, FileShare.None, 64 * 1024, useAsync: true);
            // Hashing the decompressed bytes checks the installed content, not the archive.
            using var sha = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            var buffer = new byte[64 * 1024];
            int read;
            while ((read = await zstd.ReadAsync(buffer, ct)) > 0)
            {
                sha.AppendData(buffer, 0, read);
                await output.WriteAsync(buffer.AsMemory(0, read), ct);
            }
            actual = Convert.ToHexStringLower(sha.GetHashAndReset());
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Cancellation is excluded, so a cancelled run keeps its .part for resuming.
            File.Delete(part);
            throw new InvalidDataException("zstd", ex);
        }
        if (actual != file.Sha256)
        {
            File.Delete(part);
            File.Delete(temp);
            throw new InvalidDataException("hash");
        }

        var dest = Resolve(dir, file.Path);
        Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
        // The file reaches its final path only after its hash matched, replacing any older copy.
        File.Move(temp, dest, true);
        File.Delete(part);
    }

    /// <summary>Relative path from the manifest → full path under dir; rejects escapes outside dir.</summary>
    public static string Resolve(string dir, string relative)
    {
        var full = Path.GetFullPath(Path.Combine(dir, relative));
        // The trailing separator stops a sibling from passing: with dir C:\g, the path ..\g2\x
        // resolves to C:\g2\x, which lacks the prefix C:\g\ and is rejected.
        if (!full.StartsWith(Path.GetFullPath(dir).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar,
                StringComparison.OrdinalIgnoreCase))
            throw new ManifestException("Path outside the install folder.");
        return full;
    }
}
