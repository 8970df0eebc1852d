/*
 * Holds progress snapshots plus two controls the download loop awaits between chunks: a pause gate
 * and a bandwidth throttle. It also holds installed.json, the per-file cache of size, hash and
 * write time that lets planning skip rehashing.
 */
namespace AlriMex.Launcher.Core;

public sealed record InstallProgress(
    long BytesDone, long BytesTotal, double SpeedBytesPerSecond,
    TimeSpan? Eta, string Current, int FilesDone, int FilesTotal)
{
    /// <summary>
    /// With nothing to download the fraction is 1, so an empty install reads as complete.
    /// </summary>
    public double Fraction => BytesTotal > 0 ? Math.Clamp((double)BytesDone / BytesTotal, 0, 1) : 1;
}

public sealed class PauseGate
{
    /// <summary>
    /// Non-null while paused; WaitAsync callers await its task until Resume completes it.
    /// </summary>
    volatile System.Threading.Tasks.TaskCompletionSource? paused;

    public bool IsPaused => paused is not null;

    /// <summary>
    /// Keeps an existing pause, so repeated calls share one task.
    /// </summary>
    public void Pause()  => paused ??= new(System.Threading.Tasks.TaskCreationOptions.RunContinuationsAsynchronously);
    /// <summary>
    /// Clears the field and releases the waiters on the task it took.
    /// </summary>
    public void Resume() => System.Threading.Interlocked.Exchange(ref paused, null)?.TrySetResult();

    /// <summary>Wait until resumed (returns immediately if not paused).</summary>
    public System.Threading.Tasks.Task WaitAsync(System.Threading.CancellationToken ct)
    {
        var p = paused;
        return p is null ? System.Threading.Tasks.Task.CompletedTask : p.Task.WaitAsync(ct);
    }
}

/// <summary>Bandwidth throttle over a short time window.</summary>
public sealed class Throttle
{
    /// <summary>
    /// Read on every call, so a new limit applies from the next chunk; zero or less means
    /// unlimited.
    /// </summary>
    private Func<int> limitKBps;
    long windowStart;
    long windowBytes;

    public Throttle(Func<int> limitKBps) { this.limitKBps = limitKBps; windowStart = System.Diagnostics.Stopwatch.GetTimestamp(); }

    /// <summary>Account for <paramref name="bytes"/> just received and wait if over budget.</summary>
    public async Task WaitAsync(int bytes, System.Threading.CancellationToken ct)
    {
        var max = limitKBps() * 1024L;
        if (max <= 0) return; // unlimited
        windowBytes += bytes;
        var elapsed = System.Diagnostics.Stopwatch.GetElapsedTime(windowStart).TotalSeconds;
        // Example: 1 MB against a 512 KB/s limit needs 2 s; at 0.5 s elapsed the call waits 1 s,
        // the per-call cap.
        var needed = windowBytes / (double)max;
        if (needed > elapsed)
            await Task.Delay(TimeSpan.FromSeconds(Math.Min(needed - elapsed, 1)), ct);
        // After 2 s the window restarts, so earlier bursts stop affecting the pace.
        if (elapsed > 2) { windowStart = System.Diagnostics.Stopwatch.GetTimestamp(); windowBytes = 0; }
    }
}

/// <summary>installed.json on disk: last applied version + per-file cache used by delta-update.</summary>
public sealed record InstalledFile(long Size, string Sha256, long MTimeTicks);

public sealed class InstallState
{
    public string? Version { get; set; }
    /// <summary>Populated on load, not replaced, so the keys keep their case-insensitive comparer.</summary>
    [System.Text.Json.Serialization.JsonObjectCreationHandling(System.Text.Json.Serialization.JsonObjectCreationHandling.Populate)]
    public Dictionary<string, InstalledFile> Files { get; set; } = new(StringComparer.OrdinalIgnoreCase);

    public static InstallState Load(string dir)
    {
        // A missing file or bad JSON yields an empty state, which makes PlanAsync hash every
        // present file.
        try { return System.Text.Json.JsonSerializer.Deserialize<InstallState>(File.ReadAllText(Path.Combine(dir, "installed.json"))) ?? new(); }
        catch (Exception ex) when (ex is IOException or System.Text.Json.JsonException) { return new(); }
    }

    public void Save(string dir)
    {
        Directory.CreateDirectory(dir);
        var path = Path.Combine(dir, "installed.json");
        // Writing to .tmp and then moving it keeps an interrupted write from truncating the old
        // file.
        File.WriteAllText(path + ".tmp", System.Text.Json.JsonSerializer.Serialize(this));
        File.Move(path + ".tmp", path, true);
    }
}
