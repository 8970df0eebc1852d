/*
 * Parses and validates a version's manifest.json before any file operation uses it. Parse rejects
 * invalid JSON, a missing version, unsafe or duplicate paths, negative sizes and malformed hashes.
 * It lowercases each hash for exact string comparison later.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace AlriMex.Launcher.Core;

public sealed class ManifestFile
{
    [JsonPropertyName("path")] public string Path { get; set; } = "";
    [JsonPropertyName("size")] public long Size { get; set; }
    [JsonPropertyName("sha256")] public string Sha256 { get; set; } = "";
    /// <summary>Optional direct download URL.</summary>
    [JsonPropertyName("url")] public string? Url { get; set; }
    /// <summary>Size of the zstd archive; null when unknown.</summary>
    [JsonPropertyName("compressed_size")] public long? CompressedSize { get; set; }
    /// <summary>
    /// Falls back to the uncompressed size when the archive size is unknown.
    /// </summary>
    public long DownloadSize => CompressedSize ?? Size;
}

/// <summary>manifest.json of a game version.</summary>
public sealed class GameManifest
{
    [JsonPropertyName("version")] public string Version { get; set; } = "";
    [JsonPropertyName("exe")] public string Exe { get; set; } = "AlriMex.exe";
    [JsonPropertyName("published_at")] public string? PublishedAt { get; set; }
    [JsonPropertyName("notes")] public string? Notes { get; set; }
    [JsonPropertyName("files")] public List<ManifestFile> Files { get; set; } = [];
    public long TotalSize => Files.Sum(f => f.Size);

    /// <summary>
    /// Case-insensitive matching also accepts differently cased keys such as Version.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new() { PropertyNameCaseInsensitive = true };

    public static GameManifest Parse(string json)
    {
        GameManifest? m;
        try { m = JsonSerializer.Deserialize<GameManifest>(json, Options); }
        catch (JsonException) { throw new ManifestException("The manifest is not valid JSON."); }
        if (m is null || string.IsNullOrWhiteSpace(m.Version)) throw new ManifestException("The manifest has no version.");

        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var f in m.Files)
        {
            if (!IsSafeRelativePath(f.Path)) throw new ManifestException("Path not allowed in the manifest.");
            if (f.Size < 0 || !IsSha256(f.Sha256)) throw new ManifestException("Invalid entry in the manifest.");
            // Duplicates are found after slash normalisation and ignoring case, matching
            // installed.json keys, so a/b and A\B collide.
            if (!seen.Add(f.Path.Replace('\\', '/'))) throw new ManifestException("Duplicate path in the manifest.");
            // Lowercased after the hex check, which accepts either case.
            f.Sha256 = f.Sha256.ToLowerInvariant();
        }
        if (!IsSafeRelativePath(m.Exe)) throw new ManifestException("Invalid executable in the manifest.");
        return m;
    }

    /// <summary>Relative path: no root, drive, "..", or control characters.</summary>
    public static bool IsSafeRelativePath(string path)
    {
        if (string.IsNullOrWhiteSpace(path) || path.Length > 260) return false;
        // A colon rules out drive-qualified paths, and a leading slash rules out rooted ones.
        if (path.Contains(':') || path.StartsWith('/') || path.StartsWith('\\')) return false;
        // Each segment must be non-empty, so doubled or trailing separators fail. It must also not
        // be . or .. or hold characters invalid in a file name.
        foreach (var part in path.Split('/', '\\'))
            if (part.Length == 0 || part == "." || part == ".." || part.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
                return false;
        return true;
    }

    public static bool IsSha256(string? s) => s is { Length: 64 } && s.All(Uri.IsHexDigit);
}

public sealed class ManifestException(string message) : Exception(message);
