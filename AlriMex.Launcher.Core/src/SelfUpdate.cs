/*
 * Checks, downloads and installs launcher updates described by a signed JSON release record.
 * CheckAsync accepts a record only when its fields are well formed, its Ed25519 signature verifies
 * and its version is newer. DownloadAsync writes the file beside the current executable as .new
 * and rejects it unless size and SHA-256 match. Swap moves it into place and keeps a .old copy for
 * Rollback, and Cleanup deletes the leftovers.
 */
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Serialization;
using AlriMex.Platform;

namespace AlriMex.Launcher.Core;

public sealed class LauncherRelease
{
    [JsonPropertyName("version")] public string Version { get; set; } = "";
    [JsonPropertyName("file")] public string File { get; set; } = "";
    [JsonPropertyName("sha256")] public string Sha256 { get; set; } = "";
    [JsonPropertyName("size")] public long Size { get; set; }
    [JsonPropertyName("signature")] public string Signature { get; set; } = "";
    [JsonPropertyName("notes")] public string? Notes { get; set; }
    [JsonPropertyName("published_at")] public string? PublishedAt { get; set; }

    /// <summary>
    /// The exact text the signature covers; any change to this layout or field order makes every
    /// existing signature fail.
    /// </summary>
    public string SignedText() => $"alrimex-launcher|{Version}|{File}|{Sha256}|{Size}";
}

public sealed class SelfUpdater
{
    private readonly HttpClient http;
    private readonly byte[] publicKey;

    public SelfUpdater(HttpClient http, byte[] publicKey)
    {
        this.http = http;
        this.publicKey = publicKey;
    }

    public async Task<LauncherRelease?> CheckAsync(string currentVersion, CancellationToken ct = default)
    {
        string json;
        try
        {
            // Only transport failures become null here; a malformed body throws from Deserialize.
            json = await http.GetStringAsync("dl/launcher/latest.json", ct);
        }
        catch (HttpRequestException)
        {
            return null;
        }
        var release = System.Text.Json.JsonSerializer.Deserialize<LauncherRelease>(json);
        if (release is null || !IsTrusted(release)) return null;
        // Compares as System.Version, so 1.10.0 beats 1.9.0; an unparseable string on either side,
        // or an equal version, yields null.
        return Version.TryParse(release.Version, out var remote)
            && Version.TryParse(currentVersion, out var current)
            && remote > current ? release : null;
    }

    public bool IsTrusted(LauncherRelease release)
    {
        // Cheap field checks run before the signature check; a positive Size also keeps the
        // progress division in DownloadAsync from dividing by zero.
        if (!IsReleaseFileName(release.File) || !GameManifest.IsSha256(release.Sha256) || release.Size <= 0) return false;
        try
        {
            return Ed25519.Verify(publicKey, Encoding.UTF8.GetBytes(release.SignedText()),
                Convert.FromBase64String(release.Signature));
        }
        catch (FormatException)
        {
            return false;
        }
    }

    /// <summary>
    /// Allows only ASCII letters, digits, hyphens and dots, so the name cannot put slashes or query
    /// characters into the download URL.
    /// </summary>
    private static bool IsReleaseFileName(string name)
        => name.StartsWith("AlriMexLauncher-", StringComparison.Ordinal)
            && name.EndsWith(".exe", StringComparison.Ordinal)
            && name.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '.');

    public async Task<string> DownloadAsync(LauncherRelease release, string currentExe,
        IProgress<double>? progress, CancellationToken ct = default)
    {
        // Checked again because DownloadAsync can be given any release object, not only one
        // returned by CheckAsync.
        if (!IsTrusted(release)) throw new InvalidDataException("signature");
        var target = currentExe + ".new";
        // ResponseHeadersRead streams the body instead of buffering it, and the hash is built
        // chunk by chunk as each buffer is written.
        using var response = await http.GetAsync("dl/launcher/" + release.File, HttpCompletionOption.ResponseHeadersRead, ct);
        response.EnsureSuccessStatusCode();
        using var sha = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        long total = 0;
        await using (var net = await response.Content.ReadAsStreamAsync(ct))
        await using (var output = new FileStream(target, FileMode.Create, FileAccess.Write, FileShare.None, 65536, true))
        {
            var buffer = new byte[65536];
            int read;
            while ((read = await net.ReadAsync(buffer, ct)) > 0)
            {
                sha.AppendData(buffer, 0, read);
                await output.WriteAsync(buffer.AsMemory(0, read), ct);
                total += read;
                progress?.Report((double)total / release.Size);
            }
        }
        // Length and hash must both match the signed values, the hash in either case as IsSha256
        // takes it. On a mismatch the partial file is deleted so it cannot be swapped in.
        if (total != release.Size || !string.Equals(Convert.ToHexStringLower(sha.GetHashAndReset()), release.Sha256, StringComparison.OrdinalIgnoreCase))
        {
            File.Delete(target);
            throw new InvalidDataException("hash");
        }
        return target;
    }

    public static string Swap(string currentExe, string newFile)
    {
        var old = currentExe + ".old";
        if (File.Exists(old)) File.Delete(old);
        // The current file is renamed aside rather than deleted; if moving the new file in fails,
        // it is moved back and the error rethrown.
        File.Move(currentExe, old);
        try
        {
            File.Move(newFile, currentExe);
        }
        catch
        {
            File.Move(old, currentExe);
            throw;
        }
        return old;
    }

    public static void Rollback(string currentExe)
    {
        var old = currentExe + ".old";
        // With no .old backup this does nothing; otherwise the backup replaces the current file.
        if (!File.Exists(old)) return;
        if (File.Exists(currentExe)) File.Delete(currentExe);
        File.Move(old, currentExe);
    }

    public static void Cleanup(string currentExe)
    {
        // Best effort: File.Delete does not fail on a missing file, and locked or protected files
        // are left in place.
        foreach (var path in new[] { currentExe + ".old", currentExe + ".new" })
        {
            try { File.Delete(path); }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
    }
}
