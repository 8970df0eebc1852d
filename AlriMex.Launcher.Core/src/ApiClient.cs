/*
 * Wraps a JSON REST API around an injected HttpClient and keeps access and refresh tokens in an
 * ISessionStore. Every public call goes through SendAsync, which builds the request, gets a bearer
 * token from AccessTokenAsync when auth is set, and turns transport failures and non-success
 * replies into ApiException. An authenticated call answered with 401 is retried once with a forced
 * refresh. AccessTokenAsync runs refreshes one at a time under a semaphore and re-reads the store
 * first, so a token written in the meantime is reused instead of spending the refresh token. A
 * refresh rejected with 400 or 401 clears the stored session and raises SessionExpiredException.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;

namespace AlriMex.Launcher.Core;

/// <summary>
/// Klient REST API. Pri 401 nad expirovaným access tokenom
/// použije refresh token (rotáciu spravuje server: starý refresh token je po
/// použití neplatný, nový ostáva v konfigu). Refresh je serializovaný semaforom,
/// aby paralelné požiadavky nespálili rovnaký refresh token dvakrát. Zlyhanie
/// refreshu = relácia stratená.
/// </summary>
public sealed class ApiClient
{
    /// <summary>
    /// Serves both request bodies and response parsing; web defaults mean camelCase names when
    /// writing and case-insensitive matching when reading, and Never writes null members
    /// explicitly, e.g. hours: null in a ban request.
    /// </summary>
    public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.Never,
    };

    private readonly HttpClient http;
    private readonly ISessionStore store;
    /// <summary>
    /// One slot, so at most one refresh runs per ApiClient instance; it cannot see other processes,
    /// which is why AccessTokenAsync re-reads the store after entering.
    /// </summary>
    private readonly SemaphoreSlim refreshLock = new(1, 1);

    public ApiClient(HttpClient http, ISessionStore store)
    {
        this.http = http;
        this.store = store;
    }

    /// <summary>
    /// Assumes the HttpClient was given a base address; SendAsync's relative paths rely on it as
    /// well.
    /// </summary>
    public Uri BaseAddress => http.BaseAddress!;

    /// <summary>
    /// Only shows that a stored session exists, not that its access token is still valid.
    /// </summary>
    public bool HasSession => store.Load() != null;

    public Task<HealthInfo> HealthAsync(CancellationToken ct = default)
        => SendAsync<HealthInfo>(HttpMethod.Get, "/health", null, auth: false, ct);

    /// <summary>URL externého login flow-u.</summary>
    public Uri LoginUrl(Pkce pkce, int port)
        => new($"{http.BaseAddress!.ToString().TrimEnd('/')}/auth/discord/start?port={port}&state={Uri.EscapeDataString(pkce.State)}&code_challenge={Uri.EscapeDataString(pkce.Challenge)}");

    /// <summary>
    /// Sent without a bearer token; the returned tokens are stored before returning, so the next
    /// authenticated call finds them.
    /// </summary>
    public async Task<LoginResult> ExchangeCodeAsync(
        string code, string verifier, IReadOnlyDictionary<string, string> hwid, CancellationToken ct = default)
    {
        var result = await SendAsync<LoginResult>(
            HttpMethod.Post, "/auth/token", new { code, code_verifier = verifier, hwid }, auth: false, ct);
        Store(result.AccessToken, result.ExpiresIn, result.RefreshToken);
        return result;
    }

    public Task<MeResult> MeAsync(CancellationToken ct = default)
        => SendAsync<MeResult>(HttpMethod.Get, "/me", null, auth: true, ct);

    public async Task<ApiUser> SetNickAsync(string nick, CancellationToken ct = default)
        => (await SendAsync<MeResult>(HttpMethod.Put, "/me/nick", new { nick }, true, ct)).User;

    /// <summary>
    /// Jednorázový ticket na spustenie hry.
    /// </summary>
    public Task<TicketReply> RequestTicketAsync(
        IReadOnlyDictionary<string, string> hwid, CancellationToken ct = default)
        => SendAsync<TicketReply>(HttpMethod.Post, "/launch/ticket", new { hwid }, auth: true, ct);

    public Task<ServerKeyCreated> CreateServerKeyAsync(CancellationToken ct = default)
        => SendAsync<ServerKeyCreated>(HttpMethod.Post, "/servers/keys", new { }, auth: true, ct);

    public async Task<List<ServerKeyInfo>> ListServerKeysAsync(CancellationToken ct = default)
        => (await SendAsync<ServerKeyList>(HttpMethod.Get, "/servers/keys", null, auth: true, ct)).Keys;

    /// <summary>
    /// JsonElement is used as a throwaway result type for endpoints whose reply body is not needed.
    /// </summary>
    public Task DeleteServerKeyAsync(string id, CancellationToken ct = default)
        => SendAsync<JsonElement>(HttpMethod.Delete, "/servers/keys/" + Uri.EscapeDataString(id), null, auth: true, ct);

    /// <summary>Revokuje refresh token na serveri a lokálnu reláciu vyčistí.</summary>
    public async Task LogoutAsync(CancellationToken ct = default)
    {
        // Authenticated, so it may trigger a refresh first; any failure here, including an expired
        // session, is swallowed so the local session is always cleared.
        try { await SendAsync<JsonElement>(HttpMethod.Post, "/auth/logout", new { }, auth: true, ct); }
        catch (Exception) { /* server nedostupný – lokálny logout aj tak prebehne */ }
        store.Save(null);
    }

    // ---- admin API ---------------------------------------------------------

    public Task<AdminUserList> AdminSearchAsync(string query, CancellationToken ct = default)
        => SendAsync<AdminUserList>(HttpMethod.Get, "/admin/users?q=" + Uri.EscapeDataString(query), null, true, ct);

    public Task<AdminDetail> AdminDetailAsync(string userId, CancellationToken ct = default)
        => SendAsync<AdminDetail>(HttpMethod.Get, "/admin/users/" + Uri.EscapeDataString(userId), null, true, ct);

    public Task AdminBanUserAsync(string userId, string reason, int? hours, CancellationToken ct = default)
        => SendAsync<JsonElement>(HttpMethod.Post, "/admin/bans", new { scope = "user", userId, reason, hours }, true, ct);

    public Task AdminUnbanAsync(string userId, string reason, CancellationToken ct = default)
        => SendAsync<JsonElement>(HttpMethod.Post, "/admin/users/" + Uri.EscapeDataString(userId) + "/unban", new { reason }, true, ct);

    public Task AdminForceNickAsync(string userId, string nick, string reason, CancellationToken ct = default)
        => SendAsync<JsonElement>(HttpMethod.Put, "/admin/users/" + Uri.EscapeDataString(userId) + "/nick", new { nick, reason }, true, ct);

    public Task<AuditList> AdminAuditAsync(CancellationToken ct = default)
        => SendAsync<AuditList>(HttpMethod.Get, "/admin/audit?limit=100", null, true, ct);

    public Task<ExceptionList> AdminExceptionsAsync(CancellationToken ct = default)
        => SendAsync<ExceptionList>(HttpMethod.Get, "/admin/exceptions", null, true, ct);

    public Task AdminAddIpExceptionAsync(string ip, string note, CancellationToken ct = default)
        => SendAsync<JsonElement>(HttpMethod.Post, "/admin/exceptions", new { kind = "ip", value = ip, note }, true, ct);

    public Task AdminAddHwidExceptionAsync(string hash, string note, CancellationToken ct = default)
        => SendAsync<JsonElement>(HttpMethod.Post, "/admin/exceptions", new { kind = "hwid", value = hash, note }, true, ct);

    public Task AdminRemoveExceptionAsync(string kind, string value, CancellationToken ct = default)
        => SendAsync<JsonElement>(HttpMethod.Delete, "/admin/exceptions", new { kind, value }, true, ct);

    /// <summary>
    /// Expiry is recorded 30 seconds early: issued at 1000 with expiresIn 3600 gives 4570, so the
    /// token is renewed before the server's deadline.
    /// </summary>
    private void Store(string access, int expiresIn, string refresh)
        => store.Save(new SessionData(access, DateTimeOffset.UtcNow.ToUnixTimeSeconds() + expiresIn - 30, refresh));

    /// <summary>
    /// Access token môže vydať aj iná súbežne bežiaca inštancia launchera (ten istý konfig):
    /// pred použitím refresh tokenu preto vždy znova prečítame úložisko a keď medzitým pribudol
    /// čerstvý access token, použijeme ho. Iba ak už nie je použiteľný (alebo explicitný retry
    /// po 401), skutočne sa použije refresh token (rotácia je na serveri).
    /// </summary>
    private async Task<string> AccessTokenAsync(bool forceRefresh, CancellationToken ct)
    {
        // Fast path outside the lock: a stored, unexpired token is returned without waiting.
        var stored = store.Load();
        if (stored == null) throw new SessionExpiredException();

        // forceRefresh ignores the recorded expiry; SendAsync sets it after a 401.
        if (!forceRefresh && stored.AccessExpiresAt > DateTimeOffset.UtcNow.ToUnixTimeSeconds())
            return stored.AccessToken;

        await refreshLock.WaitAsync(ct);
        try
        {
            // Re-read under the lock; if another caller or launcher instance stored a different,
            // unexpired token meanwhile, it is used and the refresh token is kept.
            var current = store.Load() ?? throw new SessionExpiredException();
            if (current.AccessToken != stored.AccessToken
                && current.AccessExpiresAt > DateTimeOffset.UtcNow.ToUnixTimeSeconds())
                return current.AccessToken;

            try
            {
                // Sent with auth false, so this request never re-enters AccessTokenAsync.
                var result = await SendAsync<Tokens>(
                    HttpMethod.Post, "/auth/refresh", new { refreshToken = current.RefreshToken }, false, ct);
                Store(result.AccessToken, result.ExpiresIn, result.RefreshToken);
                return result.AccessToken;
            }
            catch (ApiException refreshError) when (refreshError.Status is 400 or 401)
            {
                // A 400 or 401 means the refresh token was rejected; other failures, such as
                // network status 0 or 5xx, propagate and leave the session for a later attempt.
                store.Save(null);
                throw new SessionExpiredException();
            }
        }
        finally
        {
            // Released on every path, including returns and exceptions, or later refreshes would
            // wait forever.
            refreshLock.Release();
        }
    }

    /// <summary>
    /// Loops at most twice: the first pass, plus one retry after a 401 on an authenticated call.
    /// </summary>
    private async Task<T> SendAsync<T>(HttpMethod method, string path, object? body, bool auth, CancellationToken ct)
    {
        var attempt = 0;
        while (true)
        {
            // A fresh request is built on each pass because a sent HttpRequestMessage cannot be
            // sent again; trimming the leading slash keeps the path relative, so a base address
            // ending in '/' keeps its own path segment.
            using var request = new HttpRequestMessage(method, path.TrimStart('/'));
            if (body != null)
                request.Content = JsonContent.Create(body, options: Json);
            // On the retry (attempt 1) the token is forced to refresh.
            if (auth)
                request.Headers.Authorization =
                    new AuthenticationHeaderValue("Bearer", await AccessTokenAsync(attempt > 0, ct));

            HttpResponseMessage response;
            // Transport errors and timeouts become ApiException status 0 "network"; a cancellation
            // requested through ct still surfaces as TaskCanceledException.
            try { response = await http.SendAsync(request, ct); }
            catch (HttpRequestException) { throw new ApiException(0, "network"); }
            catch (TaskCanceledException) when (!ct.IsCancellationRequested) { throw new ApiException(0, "network"); }

            using (response)
            {
                // Only the first 401 is retried; a second one falls through to the error path.
                // Calls without auth, such as the refresh itself, are not retried, so their 401
                // reaches AccessTokenAsync's handler.
                if (auth && attempt == 0 && response.StatusCode == HttpStatusCode.Unauthorized)
                {
                    attempt++;
                    continue;
                }

                var text = await response.Content.ReadAsStringAsync(ct);
                // A success body that deserializes to null, such as the literal null, becomes
                // "bad_response".
                if (response.IsSuccessStatusCode)
                    return JsonSerializer.Deserialize<T>(text, Json)
                        ?? throw new ApiException((int)response.StatusCode, "bad_response");

                // Error code defaults to "error" and is replaced by a string "error" property when
                // the body is JSON; a non-JSON body leaves details null.
                JsonElement? details = null;
                var code = "error";
                try
                {
                    using var doc = JsonDocument.Parse(text);
                    // Cloned so details stays usable after the JsonDocument is disposed.
                    details = doc.RootElement.Clone();
                    if (details.Value.TryGetProperty("error", out var e)) code = e.GetString() ?? code;
                }
                catch (JsonException) { }
                throw new ApiException((int)response.StatusCode, code, details);
            }
        }
    }

    /// <summary>
    /// Shape of the /auth/refresh reply.
    /// </summary>
    public sealed record Tokens(string AccessToken, int ExpiresIn, string RefreshToken);
}
