/*
 * Checks launcher-core rules that run offline: config validation and save/load, country search
 * ranking, manifest path checks, signed-release trust, hardware-id hashing, API error text and
 * settings fallback. Tests that touch disk work under a temp directory made per instance and
 * deleted recursively in Dispose. xUnit builds a new instance for each test, so tests never share
 * files.
 */
using System.Text;
using System.Text.Json;
using AlriMex.Launcher.Core;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Security;

namespace AlriMex.Launcher.Core.Tests;

/// <summary>The core's rules that need no server.</summary>
public sealed class RulesTests : IDisposable
{
    /// <summary>
    /// Each instance gets its own uniquely named folder, so parallel tests cannot collide on paths.
    /// </summary>
    private readonly string dir = Directory.CreateTempSubdirectory("alrimex-rules-").FullName;

    public void Dispose() => Directory.Delete(dir, true);

    [Fact]
    public void ServerConfigValidateNamesEachBadField()
    {
        // The defaults must stay valid, or every new config would start with errors.
        Assert.Empty(new ServerConfig().Validate());
        var bad = new ServerConfig
        {
            Name = "  ab ", MaxPlayers = 31, Flag = "zz", Port = 80, Admins = ["ok_nick", "no spaces"],
            Rules = new ServerRules { ScoreLimit = 4, Stadium = "TINY" },
        };
        var errors = bad.Validate();
        // Validate keys its errors by field name, one key per bad field; sorting keeps the check
        // independent of insertion order. "ok_nick" passes, but "no spaces" alone flags admins.
        Assert.Equal(["admins", "flag", "maxPlayers", "name", "port", "scoreLimit", "stadium"], errors.Keys.Order());
    }

    [Fact]
    public void ServerConfigRoundTripKeepsWallsAndStripsKeyOnRequest()
    {
        // The Server folder is not created first, so Save has to create it.
        var path = Path.Combine(dir, "Server", "server.json");
        var config = new ServerConfig { Name = "Loop", ServerKey = "secret", Rules = new ServerRules { Walls = true, Rules = true, Ball = "STARS" } };
        // includeKey: false leaves the key out of the file but not out of the object, as the later
        // asserts show.
        config.Save(path, includeKey: false);
        var loaded = ServerConfig.Load(path);
        Assert.Equal((true, true, "STARS"), (loaded.Rules.Walls, loaded.Rules.Rules, loaded.Rules.Ball));
        Assert.Equal("Loop", loaded.Name);
        Assert.Null(loaded.ServerKey);
        Assert.Equal("secret", config.ServerKey);
        config.Save(path);
        Assert.Equal("secret", ServerConfig.Load(path).ServerKey);
    }

    [Fact]
    public void CountriesSearchRanksCodeThenNamePrefixThenWord()
    {
        // "ch" matches Switzerland's code CH first, then names starting with "Ch" in alphabetical
        // order.
        Assert.Equal(["Switzerland", "Chad", "Chile", "China", "Christmas Island"],
            Countries.Search("ch").Take(5).Select(c => c.Name));
        // The query is trimmed and matched case-insensitively against later words, so "korea"
        // finds both Koreas.
        Assert.Equal(["North Korea", "South Korea"], Countries.Search(" korea ").Select(c => c.Name));
        // An empty query returns the same All instance, not a filtered copy.
        Assert.Same(Countries.All, Countries.Search(""));
    }

    /// <summary>
    /// The third path closes its entry and opens a second one, "data\a.PAK", so duplicates are
    /// caught regardless of case and slash direction.
    /// </summary>
    [Theory]
    [InlineData("../evil.dll", "Path not allowed in the manifest.")]
    [InlineData("C:/evil.dll", "Path not allowed in the manifest.")]
    [InlineData("Data/A.pak\",\"size\":1,\"sha256\":\"" + Hash + "\"},{\"path\":\"data\\\\a.PAK", "Duplicate path in the manifest.")]
    public void ManifestParseRefusesUnsafeOrDuplicatePaths(string path, string message)
    {
        // The path is concatenated without escaping, which lets the third case inject a second
        // entry.
        var json = "{\"version\":\"1.0\",\"files\":[{\"path\":\"" + path + "\",\"size\":1,\"sha256\":\"" + Hash + "\"}]}";
        Assert.Equal(message, Assert.Throws<ManifestException>(() => GameManifest.Parse(json)).Message);
    }

    /// <summary>
    /// Mixed-case hex checks that hash casing is accepted.
    /// </summary>
    private const string Hash = "ABCDEF0123456789abcdef0123456789abcdef0123456789abcdef0123456789";

    [Fact]
    public void SelfUpdaterTrustsOnlyTheSignedFields()
    {
        var key = new Ed25519PrivateKeyParameters(new SecureRandom());
        var release = Sign(key, new LauncherRelease { Version = "2.0.0", File = "AlriMexLauncher-2.0.0.exe", Sha256 = Hash.ToLowerInvariant(), Size = 10 });
        var updater = new SelfUpdater(new HttpClient(), key.GeneratePublicKey().GetEncoded());
        Assert.True(updater.IsTrusted(release));
        // Changing Size after signing must break trust, because Size is part of the signed text.
        release.Size = 11;
        Assert.False(updater.IsTrusted(release));
        // A public key one byte short of Ed25519's 32 makes the release untrusted instead of
        // throwing, even with a fresh signature.
        Assert.False(new SelfUpdater(new HttpClient(), new byte[31]).IsTrusted(Sign(key, release)));
    }

    /// <summary>Signs the release's text the way its publisher does.</summary>
    internal static LauncherRelease Sign(Ed25519PrivateKeyParameters key, LauncherRelease release)
    {
        // Signs the UTF-8 bytes of SignedText, stores the signature as Base64 and returns the same
        // mutated instance.
        var signer = new Ed25519Signer();
        signer.Init(true, key);
        var text = Encoding.UTF8.GetBytes(release.SignedText());
        signer.BlockUpdate(text, 0, text.Length);
        release.Signature = Convert.ToBase64String(signer.GenerateSignature());
        return release;
    }

    [Fact]
    public void HwidBuilderDropsPlaceholdersAndFoldsCase()
    {
        // The OEM placeholder, the all-zero MAC and the null are dropped. The rest are trimmed and
        // lowercased before hashing, so disk and machineGuid hash alike.
        var hashes = HwidBuilder.Build(new Dictionary<string, string?>
        {
            ["smbios"] = "To Be Filled By O.E.M.", ["mac"] = "000000000000", ["cpu"] = null,
            ["disk"] = "  WD-ABC123 ", ["machineGuid"] = "wd-abc123",
        });
        Assert.Equal(["disk", "machineGuid"], hashes.Keys.Order());
        Assert.Equal(hashes["disk"], hashes["machineGuid"]);
        Assert.Equal(Hashing.Sha256Hex("wd-abc123"), hashes["disk"]);
    }

    [Fact]
    public void ErrorTextExplainsNickCooldownAndInvalidReasons()
    {
        // A fixed UTC instant in milliseconds; the expected text comes from CooldownDate, so the
        // test does not depend on local date format.
        var at = new DateTimeOffset(2026, 3, 7, 12, 0, 0, TimeSpan.Zero).ToUnixTimeMilliseconds();
        Assert.Equal("You can change it again on " + ErrorText.CooldownDate(at) + ".",
            ErrorText.For(Error(429, "nick_cooldown", $"{{\"availableAt\":{at}}}")));
        // Without availableAt the generic cooldown text is used.
        Assert.Equal("You cannot change your nick yet.", ErrorText.For(Error(429, "nick_cooldown", "{}")));
        Assert.Equal("That nick is reserved.", ErrorText.For(Error(400, "nick_invalid", "{\"reason\":\"reserved\"}")));
        Assert.Equal("That nick is not allowed.", ErrorText.For(Error(400, "nick_invalid", "{\"reason\":\"blocked\"}")));
        Assert.Equal("Use 3 to 16 letters, digits, _ or -, with no spaces.", ErrorText.For(Error(400, "nick_invalid", "{}")));
    }

    /// <summary>
    /// Clone gives an element that does not depend on the JsonDocument's lifetime.
    /// </summary>
    private static ApiException Error(int status, string code, string body)
        => new(status, code, JsonDocument.Parse(body).RootElement.Clone());

    [Fact]
    public void LauncherSettingsLoadFallsBackOnMissingOrCorruptFile()
    {
        var path = Path.Combine(dir, "launcher.json");
        // A missing file yields defaults, with the game under DefaultRoot/Game.
        Assert.Equal(Path.Combine(LauncherSettings.DefaultRoot, "Game"), LauncherSettings.Load(path).InstallDir);
        // Unparsable JSON must also fall back to defaults instead of throwing.
        File.WriteAllText(path, "{ not json");
        var corrupt = LauncherSettings.Load(path);
        Assert.Equal(OnPlayAction.Minimize, corrupt.OnPlay);
        Assert.Equal(Path.Combine(LauncherSettings.DefaultRoot, "Game"), corrupt.InstallDir);
        // Round-trips three non-default values through the same path.
        new LauncherSettings { InstallDir = dir, BandwidthLimitKBps = 500, OnPlay = OnPlayAction.Keep }.Save(path);
        var saved = LauncherSettings.Load(path);
        Assert.Equal((dir, 500, OnPlayAction.Keep), (saved.InstallDir, saved.BandwidthLimitKBps, saved.OnPlay));
    }
}
