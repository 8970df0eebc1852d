using AlriMex.Launcher.Core;
using AlriMex.Stubs.ApiServer;
using Microsoft.AspNetCore.Builder;

namespace AlriMex.Launcher.Core.Tests;

/// <summary>
/// One stand-in server on a free loopback port for the whole test class, with a game folder and a
/// launcher-release folder that the tests fill. "Boss" signs in as an admin.
/// </summary>
public sealed class StubFixture : IAsyncLifetime
{
    public string Root { get; } = Directory.CreateTempSubdirectory("alrimex-stub-").FullName;
    public string GameDir => Path.Combine(Root, "publish");
    public string LauncherDir => Path.Combine(Root, "releases");
    public Uri BaseAddress { get; private set; } = null!;
    private WebApplication app = null!;

    public async Task InitializeAsync()
    {
        Directory.CreateDirectory(GameDir);
        Directory.CreateDirectory(LauncherDir);
        app = StubServer.Build(["--urls", "http://127.0.0.1:0", "--game", GameDir, "--game-version", "1.2.0",
            "--launcher", LauncherDir, "--admins", "Boss"]);
        await app.StartAsync();
        BaseAddress = new Uri(app.Urls.First() + "/");
    }

    public async Task DisposeAsync()
    {
        await app.DisposeAsync();
        Directory.Delete(Root, true);
    }

    public HttpClient Http() => new() { BaseAddress = BaseAddress };

    /// <summary>The player's sign-in as the launcher runs it, with the consent page's Continue pressed.</summary>
    public async Task<(ApiClient Api, LoginResult Login, MemorySessionStore Store)> SignInAsync(string name, string hwid)
    {
        var store = new MemorySessionStore();
        var api = new ApiClient(Http(), store);
        var pkce = Pkce.Create();
        var callback = await ConsentAsync(api, pkce, name, "continue");
        Assert.Equal(pkce.State, callback.State);
        var login = await api.ExchangeCodeAsync(callback.Code!, pkce.Verifier,
            HwidBuilder.Build(new Dictionary<string, string?> { ["smbios"] = hwid }));
        return (api, login, store);
    }

    /// <summary>Opens LoginUrl, answers the consent form, and returns what reached the loopback receiver.</summary>
    public async Task<LoopbackReceiver.Callback> ConsentAsync(ApiClient api, Pkce pkce, string name, string action)
    {
        using var receiver = new LoopbackReceiver();
        var waiting = receiver.WaitAsync(TimeSpan.FromSeconds(20), CancellationToken.None);
        using var browser = new HttpClient();
        var page = await browser.GetStringAsync(api.LoginUrl(pkce, receiver.Port));
        Assert.Contains(pkce.Challenge, page);
        var form = new Dictionary<string, string>
        {
            ["name"] = name, ["port"] = receiver.Port.ToString(), ["state"] = pkce.State,
            ["challenge"] = pkce.Challenge, ["action"] = action,
        };
        (await browser.PostAsync(new Uri(BaseAddress, "auth/discord/consent"), new FormUrlEncodedContent(form))).EnsureSuccessStatusCode();
        return (await waiting)!;
    }
}
