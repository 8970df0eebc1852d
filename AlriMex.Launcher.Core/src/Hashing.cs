/*
 * Provides lowercase hex SHA-256 digests of files, byte arrays and UTF-8 text, and unpadded
 * base64url encoding with its reverse. Pkce.Create combines the random generator, hashing and
 * base64url to build a verifier, challenge and state.
 */
using System.Security.Cryptography;
using System.Text;

namespace AlriMex.Launcher.Core;

public static class Hashing
{
    public static async Task<string> Sha256FileAsync(string path, CancellationToken ct = default)
    {
        // Opens the file read-only while allowing other readers, and hashes it asynchronously in
        // sequential 64 KiB reads; the token can cancel the hashing.
        await using var stream = new FileStream(
            path, FileMode.Open, FileAccess.Read, FileShare.Read,
            bufferSize: 64 * 1024, FileOptions.SequentialScan | FileOptions.Asynchronous);
        return Convert.ToHexStringLower(await SHA256.HashDataAsync(stream, ct));
    }

    public static string Sha256Hex(byte[] data) => Convert.ToHexStringLower(SHA256.HashData(data));

    public static string Sha256Hex(string text) => Sha256Hex(Encoding.UTF8.GetBytes(text));

    public static string Base64Url(byte[] data) => Convert.ToBase64String(data)
        .TrimEnd('=').Replace('+', '-').Replace('/', '_');

    public static byte[] FromBase64Url(string text)
    {
        var encoded = text.Replace('-', '+').Replace('_', '/');
        // Restores the stripped '=' padding to a multiple of four: a length of 22 gives (4 - 2) %
        // 4 = 2 extra characters, while 24 gives (4 - 0) % 4 = 0.
        encoded = encoded.PadRight(encoded.Length + (4 - encoded.Length % 4) % 4, '=');
        return Convert.FromBase64String(encoded);
    }
}

public sealed record Pkce(string Verifier, string Challenge, string State)
{
    public static Pkce Create()
    {
        // 48 random bytes encode to 64 base64url characters without padding, and the 24 state
        // bytes encode to 32. The challenge is the base64url SHA-256 of the verifier's ASCII text.
        var verifier = Hashing.Base64Url(RandomNumberGenerator.GetBytes(48));
        var challenge = Hashing.Base64Url(SHA256.HashData(Encoding.ASCII.GetBytes(verifier)));
        var state = Hashing.Base64Url(RandomNumberGenerator.GetBytes(24));
        return new Pkce(verifier, challenge, state);
    }
}
