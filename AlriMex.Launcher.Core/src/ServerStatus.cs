using System.Text.Json;

namespace AlriMex.Launcher.Core;

/// <summary>
/// The headless server's status file.
/// </summary>
public sealed record ServerStatus(
    string State,
    string? Error,
    int Players,
    int MaxPlayers,
    string? Room,
    string? Version,
    long UpdatedAt)
{
    private static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web);

    /// <summary>The published status, or null when unreadable. Another process
    /// owns the file and may be writing it.</summary>
    public static ServerStatus? Read(string path)
    {
        try
        {
            // The server process owns this file. Sharing read, write and delete lets it update or
            // replace the file while this handle is open.
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read,
                FileShare.ReadWrite | FileShare.Delete);
            // A file caught mid-write fails to parse and yields null, as a missing one does. A
            // status without State also counts as unreadable.
            var status = JsonSerializer.Deserialize<ServerStatus>(stream, Options);
            return status is null || string.IsNullOrEmpty(status.State) ? null : status;
        }
        catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }
}
