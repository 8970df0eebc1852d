// Stand-in for the AlriMex backend: the accounts, sessions, bans and audit that the real server
// keeps in its database, here held in memory for one run. Not the real service.
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using AlriMex.Launcher.Core;

namespace AlriMex.Stubs.ApiServer;

/// <summary>An account as the stand-in keeps it; the wire records are made from it.</summary>
public sealed class StubUser
{
    public required string Id { get; init; }
    public required string Name { get; init; }
    public required string Role { get; init; }
    public string? Nick { get; set; }
    public long? NickChangedAt { get; set; }
    public long? NickAvailableAt { get; set; }
    public long CreatedAt { get; init; }
    public long LastLoginAt { get; set; }
    public Dictionary<string, HwidRow> Hwids { get; } = [];
    public List<HistoryRow> History { get; } = [];

    public string DiscordId => "discord-" + Id;
    public ApiUser Api => new(Id, Name, "", Role, Nick);
}

/// <summary>
/// Everything the stand-in remembers. One lock guards it all: the stand-in serves one developer,
/// not a crowd.
/// </summary>
public sealed class StubState(IEnumerable<string> adminNames)
{
    public const int AccessSeconds = 900;
    public const int MaxKeys = 3;
    public static readonly TimeSpan NickCooldown = TimeSpan.FromDays(30);
    private static readonly Regex NickFormat = new(@"^[A-Za-z0-9_-]{3,16}$");

    public readonly object Lock = new();
    private readonly HashSet<string> admins = new(adminNames, StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, StubUser> users = [];
    private readonly Dictionary<string, (string Name, string Challenge)> codes = [];
    private readonly Dictionary<string, string> accessTokens = [];
    private readonly Dictionary<string, string> refreshTokens = [];
    private readonly Dictionary<string, (string UserId, ServerKeyCreated Key, long? LastUsedAt)> keys = [];
    public List<BanRecord> Bans { get; } = [];
    public List<AuditRow> Audit { get; } = [];
    public List<ExceptionRow> Exceptions { get; } = [];
    private long nextId = 1;

    public static long Now => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
    public static string NewToken() => Hashing.Base64Url(RandomNumberGenerator.GetBytes(32));
    public long NextId() => nextId++;

    public IEnumerable<StubUser> Users => users.Values;
    public StubUser? User(string id) => users.GetValueOrDefault(id);

    /// <summary>Issued by the consent page; ExchangeCode takes it once.</summary>
    public string NewCode(string name, string challenge)
    {
        var code = NewToken();
        codes[code] = (name, challenge);
        return code;
    }

    /// <summary>
    /// Null when the code is unknown, already used or the verifier's S256 is not the challenge.
    /// A code is spent by any try, right or wrong.
    /// </summary>
    public StubUser? ExchangeCode(string code, string verifier)
    {
        if (!codes.Remove(code, out var grant)) return null;
        var s256 = Hashing.Base64Url(SHA256.HashData(System.Text.Encoding.ASCII.GetBytes(verifier)));
        if (s256 != grant.Challenge) return null;
        var user = users.Values.FirstOrDefault(u => u.Name == grant.Name);
        if (user is null)
        {
            user = new StubUser
            {
                Id = NextId().ToString(), Name = grant.Name, CreatedAt = Now,
                Role = admins.Contains(grant.Name) ? "admin" : "player",
            };
            users[user.Id] = user;
        }
        user.LastLoginAt = Now;
        return user;
    }

    public void RecordHwid(StubUser user, IReadOnlyDictionary<string, string>? hwid)
    {
        foreach (var (kind, hash) in hwid ?? new Dictionary<string, string>())
            user.Hwids[hash] = user.Hwids.TryGetValue(hash, out var seen)
                ? seen with { LastSeen = Now }
                : new HwidRow(hash, kind, Now, Now);
    }

    /// <summary>A new access and refresh token pair; a rotated pair replaces the old one.</summary>
    public LoginResult Issue(StubUser user)
    {
        var access = NewToken();
        var refresh = NewToken();
        accessTokens[access] = user.Id;
        refreshTokens[refresh] = access;
        return new LoginResult(access, AccessSeconds, refresh, user.Api);
    }

    /// <summary>Spends the refresh token: null for one that is unknown or already used.</summary>
    public LoginResult? Refresh(string refresh)
    {
        if (!refreshTokens.Remove(refresh, out var access) || !accessTokens.Remove(access, out var userId)) return null;
        return Issue(users[userId]);
    }

    public StubUser? ByAccess(string access)
        => accessTokens.TryGetValue(access, out var id) ? users[id] : null;

    /// <summary>Revokes the session that this access token belongs to, refresh token and all.</summary>
    public void Logout(string access)
    {
        accessTokens.Remove(access);
        foreach (var (refresh, _) in refreshTokens.Where(r => r.Value == access).ToList())
            refreshTokens.Remove(refresh);
    }

    public static bool IsActive(BanRecord ban)
        => ban.RevokedAt is null && (ban.ExpiresAt is null || ban.ExpiresAt > Now);

    public BanRecord? ActiveBan(StubUser user)
        => Bans.Where(b => b.Target == user.Id && IsActive(b)).OrderByDescending(b => b.ExpiresAt ?? long.MaxValue).FirstOrDefault();

    /// <summary>The error code that a nick gets, or null when it may be taken.</summary>
    public string? NickError(StubUser user, string? nick)
    {
        if (nick is null || !NickFormat.IsMatch(nick)) return "nick_invalid";
        return users.Values.Any(u => u != user && string.Equals(u.Nick, nick, StringComparison.OrdinalIgnoreCase))
            ? "nick_taken" : null;
    }

    public IEnumerable<ServerKeyInfo> KeysOf(StubUser user)
        => keys.Values.Where(k => k.UserId == user.Id).Select(k => new ServerKeyInfo(k.Key.Id, k.Key.CreatedAt, k.LastUsedAt));

    public ServerKeyCreated AddKey(StubUser user)
    {
        var key = new ServerKeyCreated(NextId().ToString(), "amx_" + NewToken(), Now);
        keys[key.Id] = (user.Id, key, null);
        return key;
    }

    public bool RemoveKey(StubUser user, string id)
        => keys.TryGetValue(id, out var key) && key.UserId == user.Id && keys.Remove(id);

    /// <summary>Every admin action lands in the audit log, and in the target's history when it has one.</summary>
    public void Record(StubUser actor, string action, string? target, string detail)
    {
        var id = NextId();
        Audit.Add(new AuditRow(id, Now, actor.Id, action, target ?? "", detail));
        if (target is not null && User(target) is { } user)
            user.History.Add(new HistoryRow(id, Now, actor.Id, action, detail));
    }
}
