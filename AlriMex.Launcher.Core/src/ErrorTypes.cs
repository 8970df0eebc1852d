/*
 * Defines the exceptions raised for failed API calls. ApiException keeps a status, an error code
 * that also serves as the exception message, and an optional parsed JSON body. Its accessors read
 * a numeric field, a ban record or a server message from that body. SessionExpiredException
 * signals an expired session with a fixed message.
 */
using System;
using System.Text.Json;

namespace AlriMex.Launcher.Core
{
    // An API error response. Body is the parsed JSON error payload.
    public sealed class ApiException : Exception
    {
        public ApiException(int status, string code, JsonElement? body = null) : base(code)
        {
            Status = status;
            Code = code;
            Body = body;
        }

        public int Status { get; }
        public string Code { get; }
        public JsonElement? Body { get; }

        /// <summary>
        /// Returns null unless Body is a JSON object whose named property is a number; GetInt64
        /// throws for fractional or out-of-range values.
        /// </summary>
        public long? NumberField(string name)
        {
            if (Body is JsonElement e && e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v)
                && v.ValueKind == JsonValueKind.Number) return v.GetInt64();
            return null;
        }

        public BanInfo? Ban
        {
            get
            {
                // A present "ban" property is deserialized on every read, using ApiClient.Json
                // options.
                if (Body is JsonElement e && e.ValueKind == JsonValueKind.Object && e.TryGetProperty("ban", out var b))
                    return JsonSerializer.Deserialize<BanInfo>(b, ApiClient.Json);
                return null;
            }
        }

        public string? ServerMessage
        {
            get
            {
                if (Body is JsonElement e && e.ValueKind == JsonValueKind.Object && e.TryGetProperty("message", out var m))
                    return m.GetString();
                return null;
            }
        }
    }

    public sealed class SessionExpiredException : Exception
    {
        public SessionExpiredException() : base("session_expired") { }
    }
}
