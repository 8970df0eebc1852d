/*
 * Turns exceptions into short user-facing messages. The Exception overload sorts by type and
 * routes API errors and HTTP transport failures into the ApiException overload, which switches on
 * the server's error code and reads extra fields from the error for the nick and cooldown cases.
 */
using System.Text.Json;

namespace AlriMex.Launcher.Core;

public static class ErrorText
{
    public static string For(Exception e) => e switch
    {
        SessionExpiredException => "Your session expired. Sign in again.",
        ApiException a => For(a),
        TaskCanceledException or OperationCanceledException => "The operation was cancelled.",
        HttpRequestException => For(new ApiException(0, "network")),
        _ => "Something went wrong. Try again."
    };

    /// <summary>
    /// Unknown codes fall back on the HTTP status: 500 or above gets the server-problem text, and
    /// anything else gets the generic text.
    /// </summary>
    public static string For(ApiException a) => a.Code switch
    {
        "network" => "Cannot reach the AlriMex servers. Check your internet connection and try again.",
        "rate_limited" => "Too many attempts in a row. Wait a minute.",
        "nick_taken" => "That nick is already taken.",
        "nick_invalid" => NickReason(a),
        "nick_cooldown" => a.NumberField("availableAt") is { } availableAt
            ? "You can change it again on " + CooldownDate(availableAt) + "."
            : "You cannot change your nick yet.",
        "nick_required" => "Pick a nick to play.",
        "account_limit" => a.ServerMessage ?? "The maximum number of accounts from this connection has been reached.",
        "banned" => "Your account is suspended.",
        "hwid_required" => "We could not read your hardware. Try running the launcher again.",
        "forbidden" => "You do not have permission to do that.",
        "not_found" => "Not found.",
        "cannot_ban_admin" => "An admin cannot be banned.",
        "limit" => "You already have 3 server keys. Revoke one to create another.",
        "invalid_request" => "Invalid data. Check what you typed.",
        _ => a.Status >= 500 ? "The servers are having a problem. Try again in a few minutes." : "The operation could not be completed."
    };

    private static string NickReason(ApiException a)
    {
        // Reads a reason property only when the body is a JSON object; any other shape, or a
        // missing reason, selects the generic format rule.
        var reason = a.Body is { ValueKind: JsonValueKind.Object } body && body.TryGetProperty("reason", out var value)
            ? value.GetString() : null;
        return reason switch
        {
            "reserved" => "That nick is reserved.",
            "blocked" => "That nick is not allowed.",
            _ => "Use 3 to 16 letters, digits, _ or -, with no spaces."
        };
    }

    /// <summary>
    /// Formats day/month in the machine's local time zone; for example, 86400000 ms is 2 January
    /// 1970 UTC and shows as 02/01 where the offset is zero.
    /// </summary>
    public static string CooldownDate(long epochMs)
        => DateTimeOffset.FromUnixTimeMilliseconds(epochMs).ToLocalTime().ToString("dd/MM");
}
