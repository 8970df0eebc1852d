// Stand-in for the AlriMex backend server and for Discord's sign-in page, so that the launcher's
// core can be run and tested here. Not the real service: state lives in memory for one run, and
// the "Discord" page is a plain form that asks for a name.
//   dotnet run --project stubs/ApiServer -- --urls http://127.0.0.1:5080 --game DIR
//     [--game-version 1.0.0] [--game-exe AlriMex.exe] [--game-notes "text"] [--launcher DIR] [--admins a,b] [--maintenance "text"]
using System.Net;
using System.Text.Json;
using AlriMex.Launcher.Core;
using AlriMex.Stubs.ApiServer;

// Builds a minimal web app whose handlers all share one in-memory StubState, filled from the
// startup arguments (admin names, game folder and version, maintenance text), so nothing survives
// a restart. Sign-in runs as a small web flow: the start page posts a name to the consent handler,
// which redirects to the launcher's loopback callback with either a code or error=access_denied,
// and /auth/token trades that code plus the PKCE verifier for tokens. Authed reads the bearer
// token, finds its user and runs the handler inside state.Lock, so requests never touch the state
// at the same time. Admin adds a role check on top of Authed. Every refusal uses one JSON shape,
// an "error" code with any extra fields beside it.
StubServer.Build(args).Run();

namespace AlriMex.Stubs.ApiServer
{
    /// <summary>The wire contracts of the backend, answered with the core's own records.</summary>
    public static class StubServer
    {
        public record TokenRequest(string? Code, string? Code_verifier, Dictionary<string, string>? Hwid);
        public record RefreshRequest(string? RefreshToken);
        public record HwidRequest(Dictionary<string, string>? Hwid);
        public record NickRequest(string? Nick, string? Reason);
        public record BanRequest(string? Scope, string? UserId, string? Reason, int? Hours);
        public record ReasonRequest(string? Reason);
        public record ExceptionRequest(string? Kind, string? Value, string? Note);

        /// <summary>
        /// The app with every endpoint mapped. A test passes "--urls http://127.0.0.1:0" and reads
        /// the port that was bound from Urls after StartAsync.
        /// </summary>
        public static WebApplication Build(string[] args)
        {
            var builder = WebApplication.CreateBuilder(args);
            builder.Logging.SetMinimumLevel(LogLevel.Warning);
            builder.Services.ConfigureHttpJsonOptions(o => o.SerializerOptions.PropertyNameCaseInsensitive = true);
            var app = builder.Build();
            var config = app.Configuration;
            var state = new StubState((config["admins"] ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));
            var game = new GameFiles(config["game"], config["game-version"] ?? "1.0.0", config["game-exe"] ?? "AlriMex.exe", config["game-notes"]);
            var maintenance = config["maintenance"];

            app.MapGet("/health", () => Json(new HealthInfo(true, maintenance is not null, maintenance ?? "")));

            // ---- sign-in ------------------------------------------------------------------
            app.MapGet("/auth/discord/start", (int port, string state, string code_challenge) => Results.Content(
                $"""
                <!doctype html><meta charset="utf-8"><title>Sign in (stand-in for Discord)</title>
                <form method="post" action="/auth/discord/consent">
                <p>AlriMex wants to know who you are. This page stands in for Discord.</p>
                <label>Name <input name="name" required></label>
                <input type="hidden" name="port" value="{port}">
                <input type="hidden" name="state" value="{WebUtility.HtmlEncode(state)}">
                <input type="hidden" name="challenge" value="{WebUtility.HtmlEncode(code_challenge)}">
                <button name="action" value="continue">Continue</button>
                <button name="action" value="cancel" formnovalidate>Cancel</button>
                </form>
                """, "text/html"));

            app.MapPost("/auth/discord/consent", async (HttpRequest request) =>
            {
                var form = await request.ReadFormAsync();
                if (!int.TryParse(form["port"], out var port)) return Error(400, "invalid_request");
                var callback = $"http://127.0.0.1:{port}/callback?state={Uri.EscapeDataString(form["state"].ToString())}";
                var name = form["name"].ToString().Trim();
                if (form["action"] != "continue" || name.Length == 0) return Results.Redirect(callback + "&error=access_denied");
                lock (state.Lock)
                    return Results.Redirect(callback + "&code=" + state.NewCode(name, form["challenge"].ToString()));
            });

            app.MapPost("/auth/token", (TokenRequest body) =>
            {
                lock (state.Lock)
                {
                    if (state.ExchangeCode(body.Code ?? "", body.Code_verifier ?? "") is not { } user)
                        return Error(400, "invalid_grant");
                    state.RecordHwid(user, body.Hwid);
                    return Json(state.Issue(user));
                }
            });

            app.MapPost("/auth/refresh", (RefreshRequest body) =>
            {
                lock (state.Lock)
                    return state.Refresh(body.RefreshToken ?? "") is { } result ? Json(result) : Error(401, "session_expired");
            });

            app.MapPost("/auth/logout", (HttpContext ctx) => Authed(ctx, state, user =>
            {
                state.Logout(Bearer(ctx));
                return Json(new { ok = true });
            }));

            // ---- the player -----------------------------------------------------------------
            app.MapGet("/me", (HttpContext ctx) => Authed(ctx, state, user =>
                state.ActiveBan(user) is { } ban ? Banned(ban) : Json(new MeResult(user.Api))));

            app.MapPut("/me/nick", (HttpContext ctx, NickRequest body) => Authed(ctx, state, user =>
            {
                if (state.NickError(user, body.Nick) is { } code) return NickRefused(code);
                if (user.NickAvailableAt > StubState.Now)
                    return Error(429, "nick_cooldown", new { availableAt = user.NickAvailableAt });
                // The first choice is free; every change after it starts the cooldown.
                if (user.Nick is not null) user.NickAvailableAt = StubState.Now + (long)StubState.NickCooldown.TotalMilliseconds;
                user.Nick = body.Nick;
                user.NickChangedAt = StubState.Now;
                return Json(new MeResult(user.Api));
            }));

            app.MapPost("/launch/ticket", (HttpContext ctx, HwidRequest body) => Authed(ctx, state, user =>
            {
                if (state.ActiveBan(user) is { } ban) return Banned(ban);
                if (body.Hwid is not { Count: > 0 }) return Error(400, "hwid_required");
                if (user.Nick is null) return Error(400, "nick_required");
                state.RecordHwid(user, body.Hwid);
                return Json(new TicketReply(StubState.NewToken(), StubState.Now + 60_000));
            }));

            // ---- server keys ------------------------------------------------------------------
            app.MapPost("/servers/keys", (HttpContext ctx) => Authed(ctx, state, user =>
                state.KeysOf(user).Count() >= StubState.MaxKeys ? Error(409, "limit") : Json(state.AddKey(user))));
            app.MapGet("/servers/keys", (HttpContext ctx) => Authed(ctx, state, user =>
                Json(new ServerKeyList(state.KeysOf(user).ToList()))));
            app.MapDelete("/servers/keys/{id}", (HttpContext ctx, string id) => Authed(ctx, state, user =>
                state.RemoveKey(user, id) ? Json(new { ok = true }) : Error(404, "not_found")));

            // ---- admin ---------------------------------------------------------------------------
            app.MapGet("/admin/users", (HttpContext ctx, string? q) => Admin(ctx, state, admin =>
            {
                var query = q?.Trim() ?? "";
                bool Hit(string? s) => s is not null && s.Contains(query, StringComparison.OrdinalIgnoreCase);
                return Json(new AdminUserList(state.Users.Where(u => Hit(u.Id) || Hit(u.Name) || Hit(u.Nick))
                    .Select(u => new AdminUserRow(u.Id, u.DiscordId, u.Name, "", u.Role, u.Nick, u.NickChangedAt,
                        u.NickAvailableAt, u.CreatedAt, u.LastLoginAt, state.ActiveBan(u) is not null)).ToList()));
            }));

            app.MapGet("/admin/users/{id}", (HttpContext ctx, string id) => Admin(ctx, state, admin =>
            {
                if (state.User(id) is not { } user) return Error(404, "not_found");
                // Linked are the other accounts that were seen with any of this one's hashes.
                var linked = state.Users.Where(u => u != user && u.Hwids.Keys.Any(user.Hwids.ContainsKey))
                    .Select(u => new LinkedUser(u.Id, u.Name, u.Nick)).ToList();
                var bans = state.Bans.Where(b => b.Target == user.Id).Select(b => b with { Active = StubState.IsActive(b) }).ToList();
                return Json(new AdminDetail(user.Api, user.Hwids.Values.ToList(), [], linked, bans,
                    user.History.AsEnumerable().Reverse().ToList()));
            }));

            app.MapPost("/admin/bans", (HttpContext ctx, BanRequest body) => Admin(ctx, state, admin =>
            {
                if (body.Scope != "user" || string.IsNullOrWhiteSpace(body.Reason) || body.Hours <= 0)
                    return Error(400, "invalid_request");
                if (state.User(body.UserId ?? "") is not { } user) return Error(404, "not_found");
                if (user.Role == "admin") return Error(403, "cannot_ban_admin");
                var id = state.NextId();
                long? expires = body.Hours is { } hours ? StubState.Now + hours * 3_600_000L : null;
                state.Bans.Add(new BanRecord(id, id, "user", user.Id, body.Reason, StubState.Now, expires, null, "", null, true));
                state.Record(admin, "ban", user.Id, body.Hours is { } h ? $"{h} h: {body.Reason}" : "permanent: " + body.Reason);
                return Json(new { ok = true, id });
            }));

            app.MapPost("/admin/users/{id}/unban", (HttpContext ctx, string id, ReasonRequest body) => Admin(ctx, state, admin =>
            {
                if (string.IsNullOrWhiteSpace(body.Reason)) return Error(400, "invalid_request");
                if (state.User(id) is null) return Error(404, "not_found");
                for (var i = 0; i < state.Bans.Count; i++)
                    if (state.Bans[i].Target == id && StubState.IsActive(state.Bans[i]))
                        state.Bans[i] = state.Bans[i] with { RevokedAt = StubState.Now, RevokeReason = body.Reason, Active = false };
                state.Record(admin, "unban", id, body.Reason);
                return Json(new { ok = true });
            }));

            app.MapPut("/admin/users/{id}/nick", (HttpContext ctx, string id, NickRequest body) => Admin(ctx, state, admin =>
            {
                if (string.IsNullOrWhiteSpace(body.Reason)) return Error(400, "invalid_request");
                if (state.User(id) is not { } user) return Error(404, "not_found");
                if (state.NickError(user, body.Nick) is { } code) return NickRefused(code);
                state.Record(admin, "force_nick", id, $"{user.Nick} -> {body.Nick}: {body.Reason}");
                user.Nick = body.Nick;
                user.NickChangedAt = StubState.Now;
                return Json(new MeResult(user.Api));
            }));

            app.MapGet("/admin/audit", (HttpContext ctx, int? limit) => Admin(ctx, state, admin =>
                Json(new AuditList(state.Audit.AsEnumerable().Reverse().Take(limit ?? 100).ToList()))));

            app.MapGet("/admin/exceptions", (HttpContext ctx) => Admin(ctx, state, admin =>
                Json(new ExceptionList(state.Exceptions.ToList()))));

            app.MapPost("/admin/exceptions", (HttpContext ctx, ExceptionRequest body) => Admin(ctx, state, admin =>
            {
                if (body.Kind is not ("ip" or "hwid") || string.IsNullOrWhiteSpace(body.Value)) return Error(400, "invalid_request");
                state.Exceptions.RemoveAll(e => e.Kind == body.Kind && e.Value == body.Value);
                state.Exceptions.Add(new ExceptionRow(body.Kind, body.Value, admin.Id, body.Note ?? "", StubState.Now));
                state.Record(admin, "exception_add", null, $"{body.Kind} {body.Value}: {body.Note}");
                return Json(new { ok = true });
            }));

            app.MapDelete("/admin/exceptions", async (HttpContext ctx) =>
            {
                // A DELETE body is not bound by the framework, so it is read here.
                var body = await ctx.Request.ReadFromJsonAsync<ExceptionRequest>(ApiClient.Json);
                return Admin(ctx, state, admin =>
                {
                    if (state.Exceptions.RemoveAll(e => e.Kind == body?.Kind && e.Value == body?.Value) == 0)
                        return Error(404, "not_found");
                    state.Record(admin, "exception_remove", null, $"{body!.Kind} {body.Value}");
                    return Json(new { ok = true });
                });
            });

            // ---- downloads ------------------------------------------------------------------------
            app.MapGet("/dl/manifest.json", () => game.Manifest() is { } manifest ? Json(manifest) : Error(404, "not_found"));
            app.MapGet("/dl/files/{name}", (string name) =>
                name.EndsWith(".zst") && game.Packed(name[..^4]) is { } packed
                    ? Results.File(packed, "application/zstd", enableRangeProcessing: true)
                    : Error(404, "not_found"));
            app.MapGet("/dl/launcher/{name}", (string name) =>
                config["launcher"] is { } dir && Path.GetFileName(name) == name && File.Exists(Path.Combine(dir, name))
                    ? Results.File(Path.GetFullPath(Path.Combine(dir, name)), "application/octet-stream")
                    : Error(404, "not_found"));
            return app;
        }

        private static IResult Json(object value, int status = 200) => Results.Json(value, ApiClient.Json, statusCode: status);

        /// <summary>The error shape that ApiClient reads: "error" is the code, extra fields beside it.</summary>
        private static IResult Error(int status, string code, object? extra = null)
        {
            var body = new Dictionary<string, object?> { ["error"] = code };
            if (extra is not null)
                foreach (var p in JsonSerializer.SerializeToElement(extra, ApiClient.Json).EnumerateObject())
                    body[p.Name] = p.Value;
            return Json(body, status);
        }

        private static IResult NickRefused(string code)
            => code == "nick_invalid" ? Error(400, code, new { reason = "format" }) : Error(409, code);

        private static IResult Banned(BanRecord ban) => Error(403, "banned", new { ban = new BanInfo(ban.Reason, ban.ExpiresAt) });

        private static string Bearer(HttpContext ctx)
        {
            var header = ctx.Request.Headers.Authorization.ToString();
            return header.StartsWith("Bearer ", StringComparison.Ordinal) ? header["Bearer ".Length..] : "";
        }

        /// <summary>Runs the handler under the state lock for the caller that the bearer token names, else 401.</summary>
        private static IResult Authed(HttpContext ctx, StubState state, Func<StubUser, IResult> handler)
        {
            lock (state.Lock)
                return state.ByAccess(Bearer(ctx)) is { } user ? handler(user) : Error(401, "unauthorized");
        }

        private static IResult Admin(HttpContext ctx, StubState state, Func<StubUser, IResult> handler)
            => Authed(ctx, state, user => user.Role == "admin" ? handler(user) : Error(403, "forbidden"));
    }
}
