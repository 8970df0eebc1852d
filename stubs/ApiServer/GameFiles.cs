// Stand-in for the backend's download store: publishes one folder of game files, each packed
// with zstd under its SHA-256, as the real CDN does. Not the real service.
using System.Collections.Concurrent;
using AlriMex.Launcher.Core;
using ZstdSharp;

namespace AlriMex.Stubs.ApiServer;

/// <summary>
/// The manifest is made anew from the folder on every request, so a file changed or removed while
/// the stand-in runs shows up in the next plan.
/// </summary>
public sealed class GameFiles(string? dir, string version, string exe, string? notes)
{
    private readonly ConcurrentDictionary<string, byte[]> packed = new();

    public GameManifest? Manifest()
    {
        if (dir is null || !Directory.Exists(dir)) return null;
        var manifest = new GameManifest { Version = version, Exe = exe, Notes = notes };
        foreach (var path in Directory.EnumerateFiles(dir, "*", SearchOption.AllDirectories).Order(StringComparer.Ordinal))
        {
            var bytes = File.ReadAllBytes(path);
            var sha = Hashing.Sha256Hex(bytes);
            var zst = packed.GetOrAdd(sha, _ => new Compressor().Wrap(bytes).ToArray());
            manifest.Files.Add(new ManifestFile
            {
                Path = Path.GetRelativePath(dir, path).Replace('\\', '/'),
                Size = bytes.Length, Sha256 = sha, CompressedSize = zst.Length,
            });
        }
        return manifest;
    }

    /// <summary>The packed file of that hash, published by the manifest of this run.</summary>
    public byte[]? Packed(string sha)
    {
        if (!packed.ContainsKey(sha)) Manifest();
        return packed.GetValueOrDefault(sha);
    }
}
