/*
 * Exercises the launcher's account calls end to end: each test signs players in through the shared
 * StubFixture, drives ApiClient against the in-memory server, and checks the returned records, the
 * error codes and the user-facing texts from ErrorText. The fixture's server is shared by the
 * whole class, so each test signs in its own names and hardware seeds, and one test's users, nicks
 * and keys never collide with another's. The admin test needs Boss to hold the admin role, which
 * only the fixture's startup arguments can grant. J1 starts a second server of its own, because
 * the shared one runs with no maintenance text.
 */
using AlriMex.Launcher.Core;
using AlriMex.Stubs.ApiServer;

namespace AlriMex.Launcher.Core.Tests;

/// <summary>The account jobs (J1–J3, J5, J7, J8, J11–J13, J16) through ApiClient and the stand-in server.</summary>
public sealed class AccountTests(StubFixture stub) : IClassFixture<StubFixture>
{
    [Fact]
    public async Task J1HealthReportsMaintenanceFromTheServer()
    {
        // The shared server gets no maintenance argument, so health reports up, not in
        // maintenance, and an empty message, because the server turns a missing text into "".
        Assert.Equal(new HealthInfo(true, false, ""), await new ApiClient(stub.Http(), new MemorySessionStore()).HealthAsync());
        // Port 0 lets the OS pick a free port, and down.Urls holds the bound address only after
        // StartAsync. await using stops this extra server when the test ends.
        await using var down = StubServer.Build(["--urls", "http://127.0.0.1:0", "--maintenance", "Back at six"]);
        await down.StartAsync();
        // The trailing slash is needed because relative request paths resolve under BaseAddress
        // only when it ends with one.
        var api = new ApiClient(new HttpClient { BaseAddress = new Uri(down.Urls.First() + "/") }, new MemorySessionStore());
        Assert.Equal(new HealthInfo(true, true, "Back at six"), await api.HealthAsync());
    }

    [Fact]
    public async Task J2SignInEndToEndAndItsRefusals()
    {
        var (api, login, _) = await stub.SignInAsync("Alice", "uuid-alice");
        Assert.True(api.HasSession);
        Assert.Equal(new ApiUser(login.User.Id, "Alice", "", "player", null), (await api.MeAsync()).User);

        var other = new ApiClient(stub.Http(), new MemorySessionStore());
        var pkce = Pkce.Create();
        // Cancel makes the consent page redirect with error=access_denied and no code, but the
        // callback still echoes the PKCE state so the client can match the reply to its request.
        var cancelled = await stub.ConsentAsync(other, pkce, "Alice", "cancel");
        Assert.Equal(("access_denied", null, pkce.State), (cancelled.Error, cancelled.Code, cancelled.State));
        var granted = await stub.ConsentAsync(other, pkce, "Alice", "continue");
        // The granted code is bound to pkce's challenge, so a verifier from a new Pkce fails the
        // exchange with 400 invalid_grant, and the client keeps no session.
        var wrong = await Assert.ThrowsAsync<ApiException>(() =>
            other.ExchangeCodeAsync(granted.Code!, Pkce.Create().Verifier, new Dictionary<string, string>()));
        Assert.Equal((400, "invalid_grant"), (wrong.Status, wrong.Code));
        Assert.False(other.HasSession);
    }

    [Fact]
    public async Task ExpiredAccessRefreshesOnceAndASpentRefreshEndsTheSession()
    {
        var (api, login, store) = await stub.SignInAsync("Rita", "uuid-rita");
        // An expiry of 0 makes the stored access token look long expired, so the next call has to
        // refresh before it can reach /me.
        var stale = new SessionData(login.AccessToken, 0, login.RefreshToken);
        store.Save(stale);
        Assert.Equal("Rita", (await api.MeAsync()).User.Name);
        // The refresh rotated the pair: the store now holds a new refresh token, which leaves the
        // one kept in stale already spent.
        Assert.NotEqual(login.RefreshToken, store.Load()!.RefreshToken);

        // Saving the spent refresh token again makes the refresh fail with 401 session_expired.
        // The client turns that into SessionExpiredException and drops its session.
        store.Save(stale);
        await Assert.ThrowsAsync<SessionExpiredException>(() => api.MeAsync());
        Assert.False(api.HasSession);
    }

    [Fact]
    public async Task J8LogoutRevokesTheRefreshToken()
    {
        var (api, login, _) = await stub.SignInAsync("Luke", "uuid-luke");
        await api.LogoutAsync();
        Assert.False(api.HasSession);
        var replay = new MemorySessionStore();
        // With an expiry of long.MaxValue the client sends the old access token as it is. The call
        // still ends in SessionExpiredException, so the tokens that logout revoked cannot be
        // replayed from a second store.
        replay.Save(new SessionData(login.AccessToken, long.MaxValue, login.RefreshToken));
        await Assert.ThrowsAsync<SessionExpiredException>(() => new ApiClient(stub.Http(), replay).MeAsync());
    }

    [Fact]
    public async Task J3NickIsCheckedAndThenCoolsDown()
    {
        var (nina, _, _) = await stub.SignInAsync("Nina", "uuid-nina");
        var (otto, _, _) = await stub.SignInAsync("Otto", "uuid-otto");
        // A player's first nick is free and starts no cooldown. The taken check ignores case,
        // which is why "nina_1" clashes with "Nina_1" on the next line.
        Assert.Equal("Nina_1", (await nina.SetNickAsync("Nina_1")).Nick);
        Assert.Equal("That nick is already taken.", await ErrorOf(() => otto.SetNickAsync("nina_1")));
        Assert.Equal("Use 3 to 16 letters, digits, _ or -, with no spaces.", await ErrorOf(() => otto.SetNickAsync("no way")));
        Assert.Equal("Otto", (await otto.SetNickAsync("Otto")).Nick);
        // Only a change after the first nick starts the cooldown, so this second nick succeeds and
        // the third change inside the window gets 429 nick_cooldown.
        Assert.Equal("Nina_2", (await nina.SetNickAsync("Nina_2")).Nick);
        var cooldown = await Assert.ThrowsAsync<ApiException>(() => nina.SetNickAsync("Nina_3"));
        Assert.Equal((429, "nick_cooldown"), (cooldown.Status, cooldown.Code));
        Assert.StartsWith("You can change it again on ", ErrorText.For(cooldown));
    }

    [Fact]
    public async Task J5TicketNeedsHashesAndANick()
    {
        var (api, _, _) = await stub.SignInAsync("Paul", "uuid-paul");
        var hwid = HwidBuilder.Build(new Dictionary<string, string?> { ["smbios"] = "uuid-paul" });
        // The server checks hashes before the nick, so the missing nick is tested here with valid
        // hashes, and the empty-hashes case only after a nick exists.
        Assert.Equal("nick_required", (await Assert.ThrowsAsync<ApiException>(() => api.RequestTicketAsync(hwid))).Code);
        await api.SetNickAsync("Paul");
        Assert.Equal("hwid_required", (await Assert.ThrowsAsync<ApiException>(() => api.RequestTicketAsync(new Dictionary<string, string>()))).Code);
        var ticket = await api.RequestTicketAsync(hwid);
        Assert.NotEmpty(ticket.Ticket);
        // ExpiresAt is in Unix milliseconds, and the server sets it 60,000 ms ahead.
        Assert.True(ticket.ExpiresAt > DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());

        // The game stand-in in its folder is started with the ticket and, with HideStadium on, -nostadium;
        // Linux's /proc shows the arguments that the process got.
        using var game = GameProcess.Start(AppContext.BaseDirectory, OperatingSystem.IsWindows() ? "AlriMex.exe" : "AlriMex",
            ticket.Ticket, new LauncherSettings { HideStadium = true });
        // /proc/PID/cmdline separates arguments with NUL and ends with one, so Split gives the
        // program path first and an empty string last. [1..^1] keeps only the arguments. This read
        // works only on Linux.
        try { Assert.Equal(["-launchTicket", ticket.Ticket, "-nostadium"], File.ReadAllText($"/proc/{game.Id}/cmdline").Split('\0')[1..^1]); }
        finally { game.Kill(); }
    }

    [Fact]
    public async Task J16KeysAreCreatedListedRevokedAndLimited()
    {
        var (api, _, _) = await stub.SignInAsync("Kim", "uuid-kim");
        var (other, _, _) = await stub.SignInAsync("Kai", "uuid-kai");
        var created = new List<ServerKeyCreated>();
        // Three keys reach the limit. The fourth attempt is refused with 409 limit, and ErrorText
        // turns that into the message asserted below.
        for (var i = 0; i < 3; i++) created.Add(await api.CreateServerKeyAsync());
        Assert.Equal("You already have 3 server keys. Revoke one to create another.", await ErrorOf(() => api.CreateServerKeyAsync()));
        Assert.Equal(created.Select(k => k.Id), (await api.ListServerKeysAsync()).Select(k => k.Id));
        // A user deleting another user's key gets the same 404 as for an unknown id. The key
        // survives, as the count of 2 after the owner's delete shows.
        Assert.Equal(404, (await Assert.ThrowsAsync<ApiException>(() => other.DeleteServerKeyAsync(created[0].Id))).Status);
        await api.DeleteServerKeyAsync(created[0].Id);
        Assert.Equal(2, (await api.ListServerKeysAsync()).Count);
    }

    [Fact]
    public async Task J7ToJ13AdminBansUnbansRenamesAndAudits()
    {
        var (boss, bossLogin, _) = await stub.SignInAsync("Boss", "uuid-boss");
        // Eve and Eve2 sign in with the same smbios seed, so they share a hardware hash and each
        // shows up as the other's linked account.
        var (eve, eveLogin, _) = await stub.SignInAsync("Eve", "uuid-shared");
        var (_, twinLogin, _) = await stub.SignInAsync("Eve2", "uuid-shared");
        var eveId = eveLogin.User.Id;

        Assert.Equal("forbidden", (await Assert.ThrowsAsync<ApiException>(() => eve.AdminSearchAsync("eve"))).Code);
        // The search ignores case across id, name and nick. "EVE" finds both Eve accounts in the
        // order they signed up, and finds no one else.
        Assert.Equal([eveId, twinLogin.User.Id], (await boss.AdminSearchAsync("EVE")).Users.Select(u => u.Id));
        Assert.Equal("cannot_ban_admin", (await Assert.ThrowsAsync<ApiException>(() => boss.AdminBanUserAsync(bossLogin.User.Id, "no", null))).Code);

        await boss.AdminBanUserAsync(eveId, "Cheating", 24);
        var banned = await Assert.ThrowsAsync<ApiException>(() => eve.MeAsync());
        Assert.Equal((403, "Your account is suspended.", "Cheating"), (banned.Status, ErrorText.For(banned), banned.Ban!.Reason));
        // 24 hours is 86,400,000 ms. The window from 23 to 24 hours allows for the time that
        // passes between the ban and this check.
        Assert.InRange(banned.Ban.ExpiresAt!.Value - DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), 23 * 3_600_000L, 24 * 3_600_000L);
        Assert.True((await boss.AdminSearchAsync(eveId)).Users.Single(u => u.Id == eveId).Banned);

        await boss.AdminUnbanAsync(eveId, "Appeal");
        await boss.AdminForceNickAsync(eveId, "Clean_Eve", "Rude nick");
        Assert.Equal("Clean_Eve", (await eve.MeAsync()).User.Nick);

        var detail = await boss.AdminDetailAsync(eveId);
        Assert.Equal("Clean_Eve", detail.User.Nick);
        Assert.Equal(HwidBuilder.Build(new Dictionary<string, string?> { ["smbios"] = "uuid-shared" })["smbios"], detail.Hwids.Single().Hash);
        Assert.Equal("Eve2", detail.LinkedUsers.Single().Name);
        // Unbanning revokes the ban rather than deleting it, so the ban stays in the detail,
        // inactive, with the appeal as its revoke reason.
        Assert.Equal(("Cheating", false, "Appeal"), (detail.Bans.Single().Reason, detail.Bans.Single().Active, detail.Bans.Single().RevokeReason));
        // The history comes back newest first.
        Assert.Equal(["force_nick", "unban", "ban"], detail.History.Select(h => h.Action));
        Assert.Equal(404, (await Assert.ThrowsAsync<ApiException>(() => boss.AdminDetailAsync("nobody"))).Status);

        await boss.AdminAddIpExceptionAsync("203.0.113.9", "LAN party");
        await boss.AdminAddHwidExceptionAsync(detail.Hwids[0].Hash, "Shared PC");
        Assert.Equal(["ip", "hwid"], (await boss.AdminExceptionsAsync()).Exceptions.Select(e => e.Kind));
        await boss.AdminRemoveExceptionAsync("ip", "203.0.113.9");
        Assert.Equal("Shared PC", (await boss.AdminExceptionsAsync()).Exceptions.Single().Note);
        // The audit is also newest first: the removal leads, then the two adds, then the forced
        // nick from earlier.
        Assert.Equal(["exception_remove", "exception_add", "exception_add", "force_nick"],
            (await boss.AdminAuditAsync()).Entries.Take(4).Select(e => e.Action));

        // A ban for good (no hours) reaches the player with no end.
        await boss.AdminBanUserAsync(eveId, "Again", null);
        // Null hours give the ban no expiry, so the suspension the player sees has no end time.
        Assert.Null((await Assert.ThrowsAsync<ApiException>(() => eve.MeAsync())).Ban!.ExpiresAt);
    }

    /// <summary>
    /// Returns ErrorText's user-facing message for whatever exception the call throws, failing the
    /// test if the call does not throw.
    /// </summary>
    private static async Task<string> ErrorOf(Func<Task> call)
        => ErrorText.For(await Assert.ThrowsAnyAsync<Exception>(call));
}
