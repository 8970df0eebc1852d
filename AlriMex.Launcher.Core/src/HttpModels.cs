/*
 * Immutable records that System.Text.Json maps to and from HTTP JSON bodies, each property bound
 * to an explicit key by JsonPropertyName on its generated property. They hold no logic and relate
 * only by nesting, as lists of rows or as an ApiUser inside MeResult and LoginResult. Keys mix
 * snake_case and camelCase, so a new field must copy the server's exact key.
 */
using System.Collections.Generic;

using System.Text.Json.Serialization;




namespace AlriMex.Launcher.Core;




/// <summary>
/// Ok and Maintenance are separate flags, so one reply can report both; an absent key falls back to
/// the parameter default (false or null) instead of failing.
/// </summary>
public sealed record HealthInfo(
    [property: JsonPropertyName("ok")]          bool   Ok,
    [property: JsonPropertyName("maintenance")] bool   Maintenance,
    [property: JsonPropertyName("message")]     string Message);

/// <summary>
/// The unit of ExpiresAt is not stated here, unlike BanInfo's epoch ms.
/// </summary>
public sealed record TicketReply(
    [property: JsonPropertyName("ticket")]     string Ticket,
    [property: JsonPropertyName("expires_at")] long   ExpiresAt);

/// <summary>
/// Only the nick fields are nullable, matching ApiUser's rule that a nick may not exist yet; the
/// other longs read as 0 when absent.
/// </summary>
public sealed record AdminUserRow(
    [property: JsonPropertyName("id")]                        string Id,
    [property: JsonPropertyName("discord_id")]                string DiscordId,
    [property: JsonPropertyName("name")]                      string Name,
    [property: JsonPropertyName("avatar")]                    string Avatar,
    [property: JsonPropertyName("role")]                      string Role,
    [property: JsonPropertyName("nick")]                      string? Nick,
    [property: JsonPropertyName("nick_changed_at")]           long?  NickChangedAt,
    [property: JsonPropertyName("nick_change_available_at")]  long?  NickChangeAvailableAt,
    [property: JsonPropertyName("created_at")]                long   CreatedAt,
    [property: JsonPropertyName("last_login_at")]             long   LastLoginAt,
    [property: JsonPropertyName("banned")]                    bool   Banned);

/// <summary>
/// No default list is supplied, so a missing "users" key leaves Users null.
/// </summary>
public sealed record AdminUserList(
    [property: JsonPropertyName("users")] List<AdminUserRow> Users);

/// <summary>
/// FirstSeen and LastSeen bound when this hash was observed.
/// </summary>
public sealed record HwidRow(
    [property: JsonPropertyName("hash")]       string Hash,
    [property: JsonPropertyName("kind")]       string Kind,
    [property: JsonPropertyName("first_seen")] long   FirstSeen,
    [property: JsonPropertyName("last_seen")]  long   LastSeen);

public sealed record EosRow(
    [property: JsonPropertyName("puid")]       string Puid,
    [property: JsonPropertyName("first_seen")] long   FirstSeen,
    [property: JsonPropertyName("last_seen")]  long   LastSeen);

/// <summary>
/// A reduced ApiUser carrying only identity and the optional nick.
/// </summary>
public sealed record LinkedUser(
    [property: JsonPropertyName("id")]   string Id,
    [property: JsonPropertyName("name")] string Name,
    [property: JsonPropertyName("nick")] string? Nick);

/// <summary>
/// Nick stays null until the player picks one, which is how the launcher knows to ask for it.
/// Role is "admin" or "player".
/// </summary>
public sealed record ApiUser(
    [property: JsonPropertyName("id")]     string  Id,
    [property: JsonPropertyName("name")]   string  Name,
    [property: JsonPropertyName("avatar")] string  Avatar,
    [property: JsonPropertyName("role")]   string  Role,
    [property: JsonPropertyName("nick")]   string? Nick);

/// <summary>
/// Wraps the user under a "user" key rather than at the top level.
/// </summary>
public sealed record MeResult(
    [property: JsonPropertyName("user")] ApiUser User);

/// <summary>
/// ExpiresIn is in seconds; ApiClient stores the session from it before the caller sees the user.
/// </summary>
public sealed record LoginResult(
    [property: JsonPropertyName("accessToken")]  string  AccessToken,
    [property: JsonPropertyName("expiresIn")]    int     ExpiresIn,
    [property: JsonPropertyName("refreshToken")] string  RefreshToken,
    [property: JsonPropertyName("user")]         ApiUser User);

/// <summary>
/// Sent as "ban" inside a "banned" error. A null ExpiresAt (epoch ms) means the ban is permanent.
/// </summary>
public sealed record BanInfo(
    [property: JsonPropertyName("reason")]    string Reason,
    [property: JsonPropertyName("expiresAt")] long?  ExpiresAt);
