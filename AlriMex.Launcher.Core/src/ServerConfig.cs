/*
 * ServerConfig holds the dedicated server's editable settings with defaults. Validate checks them
 * against fixed bounds and the option arrays and returns messages keyed by field name. Load reads
 * the JSON file and replaces nulls so callers get non-null strings and collections, falling back
 * to a fresh default config. Save writes a shallow copy through a temporary file and can omit
 * ServerKey.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

namespace AlriMex.Launcher.Core;

/// <summary>
/// The dedicated server's settings, persisted as JSON.
/// </summary>
public sealed class ServerConfig
{
    public string Name { get; set; } = "My AlriMex Server";
    public string Password { get; set; } = "";
    public int MaxPlayers { get; set; } = 12;
    public string Region { get; set; } = "";
    public string Flag { get; set; } = Countries.None;
    public int Port { get; set; } = DefaultPort;
    public string? ServerKey { get; set; }
    public List<string> Admins { get; set; } = [];
    public ServerRules Rules { get; set; } = new();
    public string Motd { get; set; } = "";

    public const int MaxAdmins = 20;
    public const int DefaultPort = 7777;

    // === Options ===
    // The values a listed room can be within, shared by the pickers and the validation.
    public static readonly int[] ScoreLimits = [0, 1, 2, 3, 5, 10];
    public static readonly int[] TimeLimits = [0, 1, 2, 3, 5, 10];
    public static readonly string[] Stadiums = ["SMALL", "CLASSIC", "BIG", "HUGE", "SMALL PONG"];
    public static readonly string[] Balls = ["CLASSIC", "MODERN", "STARS", "FLOW"];
    public static readonly string[] Tiebreaks = ["NO", "GOLDEN GOAL", "PENALTIES"];
    public static readonly string[] TimesOfDay = ["DAY", "DUSK"];

    // === Validation ===

    private static readonly Regex NickFormat = new(@"^[A-Za-z0-9_-]{3,16}$", RegexOptions.Compiled);

    /// <summary>Per-field error messages, empty when the config is valid.</summary>
    public Dictionary<string, string> Validate()
    {
        var errors = new Dictionary<string, string>();
        // Name is counted after trimming and may be null if set directly, so "  ab  " counts as 2
        // characters and is reported.
        var nameLength = (Name?.Trim() ?? "").Length;
        if (nameLength < 3 || nameLength > 32)
            errors["name"] = "The server name needs 3 to 32 characters.";
        if ((Password?.Length ?? 0) > 32)
            errors["password"] = "The password can have up to 32 characters.";
        // Both bounds are inclusive: 2 and 30 pass, 1 and 31 fail.
        if (MaxPlayers is < 2 or > 30)
            errors["maxPlayers"] = "Max players must be between 2 and 30.";
        if ((Region?.Length ?? 0) > 4)
            errors["region"] = "The region can have up to 4 characters.";
        if (!Countries.IsValidFlag(Flag))
            errors["flag"] = "Pick a country from the list, or None.";
        if (Port is < 1024 or > 65535)
            errors["port"] = "The port must be between 1024 and 65535.";
        // A null list or more than 20 entries gives the count message. Only a list within that
        // limit has its nicks checked, so at most one admins message results: "Bob_99" passes,
        // while "ab" and "bob smith" fail.
        if (Admins is null || Admins.Count > MaxAdmins)
            errors["admins"] = $"At most {MaxAdmins} admins.";
        else if (Admins.Any(a => !NickFormat.IsMatch(a)))
            errors["admins"] = "Admin nicks use 3 to 16 letters, digits, _ or -.";
        if ((Motd?.Length ?? 0) > 120)
            errors["motd"] = "The welcome message can have up to 120 characters.";

        // A null Rules is checked as a fresh ServerRules instead of throwing.
        var rules = Rules ?? new ServerRules();
        // Membership uses default equality, so the string checks below are case-sensitive:
        // "classic" fails against "CLASSIC".
        if (!ScoreLimits.Contains(rules.ScoreLimit))
            errors["scoreLimit"] = "Pick a goal limit from the list.";
        if (!TimeLimits.Contains(rules.TimeLimitMinutes))
            errors["timeLimit"] = "Pick a time limit from the list.";
        if (!Stadiums.Contains(rules.Stadium))
            errors["stadium"] = "Pick a stadium from the list.";
        if (!Balls.Contains(rules.Ball))
            errors["ball"] = "Pick a ball from the list.";
        if (!Tiebreaks.Contains(rules.Tiebreak))
            errors["tiebreak"] = "Pick a tiebreak from the list.";
        if (!TimesOfDay.Contains(rules.TimeOfDay))
            errors["timeOfDay"] = "Pick day or dusk.";
        return errors;
    }

    // === Persistence ===

    private static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    /// <summary>The saved config, or defaults when there is none or it is broken.</summary>
    public static ServerConfig Load(string path)
    {
        // Only JSON and IO errors fall back to defaults; other exceptions, such as
        // UnauthorizedAccessException, reach the caller. A file holding just "null" also yields
        // defaults.
        try
        {
            if (File.Exists(path)
                && JsonSerializer.Deserialize<ServerConfig>(File.ReadAllText(path, System.Text.Encoding.UTF8), Options) is { } config)
            {
                // Property initializers do not guard against explicit JSON nulls, so these lines
                // restore non-null values. Name becomes "", not the default name, and Validate
                // then reports it.
                config.Admins ??= [];
                config.Rules ??= new ServerRules();
                config.Name ??= "";
                config.Password ??= "";
                config.Region ??= "";
                config.Flag ??= Countries.None;
                config.Motd ??= "";
                return config;
            }
        }
        catch (Exception ex) when (ex is JsonException or IOException) { }
        return new ServerConfig();
    }

    /// <summary>Atomic save; the key is stripped unless the caller owns it.</summary>
    public void Save(string path, bool includeKey = true)
    {
        // Creates the parent folder first so that the temporary write succeeds on a first save.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // The shallow copy lets ServerKey be cleared for writing while this instance keeps its
        // key.
        var toSave = (ServerConfig)MemberwiseClone();
        if (!includeKey)
            toSave.ServerKey = null;
        var temp = path + ".tmp";
        // Writes UTF-8 without a byte order mark.
        File.WriteAllText(temp, JsonSerializer.Serialize(toSave, Options), new System.Text.UTF8Encoding(false));
        // Replaces the target in one move, so readers see either the old file or the new one. A
        // leftover .tmp from an interrupted save is overwritten on the next save.
        File.Move(temp, path, overwrite: true);
    }
}
