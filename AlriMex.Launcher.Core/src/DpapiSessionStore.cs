/*
 * Persists one session as JSON, encrypted with Windows DPAPI under the current user scope. Load
 * turns a missing, undecryptable or malformed file into null, and Save(null) erases the stored
 * session.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace AlriMex.Launcher.Core;

public sealed record SessionData(string AccessToken, long AccessExpiresAt, string RefreshToken);

public interface ISessionStore
{
    SessionData? Load();
    void Save(SessionData? session);
}

/// <summary>Encrypted with DPAPI for the current Windows user; nothing in plain text on disk.</summary>
public sealed class DpapiSessionStore : ISessionStore
{
    /// <summary>
    /// Protect and Unprotect must get the same entropy bytes; if these bytes change, every file
    /// saved before no longer decrypts and Load returns null.
    /// </summary>
    private static readonly byte[] Entropy = "alrimex-launcher-session-v1"u8.ToArray();
    private readonly string path;

    public DpapiSessionStore(string path) => this.path = path;

    public SessionData? Load()
    {
        try
        {
            if (!File.Exists(path)) return null;
            var blob = File.ReadAllBytes(path);
            var json = ProtectedData.Unprotect(blob, Entropy, DataProtectionScope.CurrentUser);
            return JsonSerializer.Deserialize<SessionData>(json);
        }
        catch (Exception e) when (e is CryptographicException or JsonException or IOException)
        {
            return null;
        }
    }

    public void Save(SessionData? session)
    {
        if (session is null)
        {
            try { File.Delete(path); }
            catch (IOException) { }
            return;
        }
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var cipher = ProtectedData.Protect(JsonSerializer.SerializeToUtf8Bytes(session),
            Entropy, DataProtectionScope.CurrentUser);
        // Writing a temp file and then moving it over the target keeps the previous session intact
        // if the write fails midway.
        var temp = path + ".tmp";
        File.WriteAllBytes(temp, cipher);
        File.Move(temp, path, overwrite: true);
    }
}

public sealed class MemorySessionStore : ISessionStore
{
    private SessionData? data;
    public SessionData? Load() => data;
    public void Save(SessionData? session) => data = session;
}
