/*
 * Holds launcher preferences and install state, stored as indented JSON. Load falls back to
 * defaults instead of throwing on a missing or malformed file. Save replaces the file through a
 * temp copy, so a failed write leaves the last good settings.
 */
using System.Text.Json;

namespace AlriMex.Launcher.Core;

public sealed class LauncherSettings
{
    private static readonly JsonSerializerOptions Options = new() { WriteIndented = true };

    public int BandwidthLimitKBps { get; set; }
    public bool StartWithWindows { get; set; }
    /// <summary>
    /// Defaults to Minimize, the enum's first member, when the file does not set it.
    /// </summary>
    public OnPlayAction OnPlay { get; set; }
    public bool HideStadium { get; set; }
    public string InstallDir { get; set; } = "";
    public string? InstalledVersion { get; set; }
    public string? DiscordInvite { get; set; }

    /// <summary><c>%LOCALAPPDATA%\AlriMex</c>.</summary>
    public static string DefaultRoot
        => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "AlriMex");

    public static LauncherSettings Load(string path)
    {
        try
        {
            if (File.Exists(path) && JsonSerializer.Deserialize<LauncherSettings>(File.ReadAllText(path)) is { } loaded)
            {
                // A null, empty or whitespace install path in the file is replaced by the Game
                // folder under DefaultRoot, the same path a fresh default uses.
                if (string.IsNullOrWhiteSpace(loaded.InstallDir))
                    loaded.InstallDir = Path.Combine(DefaultRoot, "Game");
                return loaded;
            }
        }
        catch (Exception e) when (e is JsonException or IOException) { }
        return new LauncherSettings { InstallDir = Path.Combine(DefaultRoot, "Game") };
    }

    public void Save(string path)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var temp = path + ".tmp";
        File.WriteAllText(temp, JsonSerializer.Serialize(this, Options));
        File.Move(temp, path, overwrite: true);
    }
}

public enum OnPlayAction { Minimize, Close, Keep }
