/*
 * Runs a dedicated game server from the launcher. The panel loads server.json into Config,
 * validates and saves it, lists, creates and revokes server keys through the API, and starts the
 * game's exe as a server process with a fresh ticket. A one-second timer calls RefreshServer,
 * which reads status.json and the tail of server.log into ServerState and ServerLogText. The timer
 * runs only while the window is active, the panel is open and the process is alive. The process's
 * Exited event and StopServer also refresh, so a stop shows even when the timer is off. A start
 * always saves a valid config first.
 */
using System.Diagnostics;
using System.IO;
using System.Windows.Threading;
using AlriMex.Launcher.Core;

namespace AlriMex.Launcher;

/// <summary>
/// The dedicated server panel. The config, log and status files live in
/// AppServices.ServerDir; the server is the game itself, started with a ticket, and its status
/// and log are read back from those files only while the window is active.
/// </summary>
public sealed partial class MainViewModel
{
    /// <summary>
    /// These are the keys of ServerErrors. A Validate message under any other key is not shown, but
    /// it still blocks the save because SaveConfig counts all errors.
    /// </summary>
    private static readonly string[] ConfigFields =
        ["name", "password", "maxPlayers", "region", "flag", "port", "admins", "motd",
         "scoreLimit", "timeLimit", "stadium", "ball", "tiebreak", "timeOfDay"];

    /// <summary>
    /// Null until a start and after StopServer. A process that exits on its own stays here until
    /// StopServer disposes it.
    /// </summary>
    private Process? server;
    private bool windowActive;
    /// <summary>
    /// A DispatcherTimer ticks on the UI thread, so RefreshServer can set bound properties
    /// directly.
    /// </summary>
    private readonly DispatcherTimer serverTimer = new() { Interval = TimeSpan.FromSeconds(1) };

    private string ServerDir => services!.ServerDir;
    private string ConfigPath => Path.Combine(ServerDir, "server.json");
    private string LogPath => Path.Combine(ServerDir, "server.log");
    private string StatusPath => Path.Combine(ServerDir, "status.json");

    /// <summary>
    /// False both when no server was started and when the started one has exited.
    /// </summary>
    public bool ServerRunning => server is { HasExited: false };

    private bool serverOpen;
    /// <summary>
    /// Opening or closing the panel re-evaluates whether the timer should run.
    /// </summary>
    public bool ServerOpen { get => serverOpen; set { if (Set(ref serverOpen, value)) UpdateServerTimer(); } }
    private ServerConfig config = new();
    /// <summary>
    /// A new Config rewrites AdminsText from its admins joined with ", ". Changing a field inside
    /// Config raises nothing, so PickFlagCmd raises FlagName by hand.
    /// </summary>
    public ServerConfig Config { get => config; set { if (Set(ref config, value)) { Raise(nameof(FlagName)); AdminsText = string.Join(", ", value.Admins); } } }
    private string adminsText = "";
    public string AdminsText { get => adminsText; set => Set(ref adminsText, value); }
    /// <summary>Every field has an entry, empty when it is valid, so the view can bind each one by key.</summary>
    private Dictionary<string, string> serverErrors = ConfigFields.ToDictionary(f => f, _ => "");
    public Dictionary<string, string> ServerErrors { get => serverErrors; set => Set(ref serverErrors, value); }
    public string FlagName => Countries.NameOf(Config.Flag);

    private string flagQuery = "";
    /// <summary>
    /// Each change to the query reruns the search.
    /// </summary>
    public string FlagQuery { get => flagQuery; set { if (Set(ref flagQuery, value)) SearchFlags(); } }
    private List<FlagItem> flags = [];
    public List<FlagItem> Flags { get => flags; set => Set(ref flags, value); }
    /// <summary>
    /// Null when Config's flag is not among the current results.
    /// </summary>
    public FlagItem? CurrentFlag => Flags.FirstOrDefault(f => f.Code == Config.Flag);

    private List<ServerKeyRow> serverKeys = [];
    public List<ServerKeyRow> ServerKeys { get => serverKeys; set => Set(ref serverKeys, value); }
    private string serverState = "";
    public string ServerState { get => serverState; set => Set(ref serverState, value); }
    private string serverLogText = "";
    public string ServerLogText { get => serverLogText; set => Set(ref serverLogText, value); }

    public AsyncCommand ServerCmd { get; private set; } = null!;
    public RelayCommand CloseServerCmd { get; private set; } = null!;
    public RelayCommand SaveConfigCmd { get; private set; } = null!;
    public RelayCommand FlagCmd { get; private set; } = null!;
    public RelayCommand PickFlagCmd { get; private set; } = null!;
    public AsyncCommand CreateKeyCmd { get; private set; } = null!;
    public AsyncCommand RevokeKeyCmd { get; private set; } = null!;
    public AsyncCommand StartServerCmd { get; private set; } = null!;
    public RelayCommand StopServerCmd { get; private set; } = null!;

    private void InitServer()
    {
        serverTimer.Tick += (_, _) => RefreshServer();
        ServerCmd = Command(async _ =>
        {
            // Each open rereads the file, which drops any unsaved edits, and clears old error
            // marks.
            Config = ServerConfig.Load(ConfigPath);
            ServerErrors = ConfigFields.ToDictionary(f => f, _ => "");
            ServerOpen = true;
            // Refreshing at once shows the state of a server already running, without waiting a
            // second for the timer.
            RefreshServer();
            await LoadKeysAsync();
        });
        CloseServerCmd = new RelayCommand(_ => ServerOpen = false);
        SaveConfigCmd = new RelayCommand(_ => SaveConfig());
        FlagCmd = new RelayCommand(_ => { FlagQuery = ""; SearchFlags(); Modal = "flag"; });
        PickFlagCmd = new RelayCommand(item =>
        {
            // The flag is set inside the current Config, so the Config setter and its FlagName
            // raise do not run.
            Config.Flag = ((FlagItem)item!).Code;
            Raise(nameof(FlagName));
            Modal = null;
        });
        CreateKeyCmd = Command(async _ =>
        {
            var created = await services!.Api.CreateServerKeyAsync();
            // The key is shown only in this reply, so it goes into the saved config at once;
            // unsaved edits of the panel are not written with it.
            var saved = ServerConfig.Load(ConfigPath);
            // The panel's Config gets the key too, so a later save from the panel keeps it.
            saved.ServerKey = Config.ServerKey = created.Key;
            saved.Save(ConfigPath);
            await LoadKeysAsync();
        });
        RevokeKeyCmd = Command(async row =>
        {
            await services!.Api.DeleteServerKeyAsync(((ServerKeyRow)row!).Id);
            await LoadKeysAsync();
        });
        StartServerCmd = Command(_ => StartServerAsync());
        StopServerCmd = new RelayCommand(_ => StopServer());
    }

    /// <summary>
    /// Each row's text fills the localized template with the id, the creation time, and the last
    /// use or the unused text.
    /// </summary>
    private async Task LoadKeysAsync()
        => ServerKeys = (await services!.Api.ListServerKeysAsync()).Select(k => new ServerKeyRow(k.Id,
            string.Format(T["server_key_row"], k.Id, Time(k.CreatedAt), k.LastUsedAt is { } used ? Time(used) : T["server_key_unused"]))).ToList();

    /// <summary>
    /// Converts unix milliseconds to local time, in the current culture's short "g" date and time
    /// format.
    /// </summary>
    private static string Time(long ms) => DateTimeOffset.FromUnixTimeMilliseconds(ms).ToLocalTime().ToString("g");

    private void SearchFlags()
    {
        // FlagItem.None always comes first, ahead of whatever Countries.Search returns for the
        // query. CurrentFlag is raised because the list it searches has changed.
        Flags = [FlagItem.None, .. Countries.Search(FlagQuery).Select(c => new FlagItem(c.Code, c.Name))];
        Raise(nameof(CurrentFlag));
    }

    /// <summary>Validate's messages go beside their fields; nothing is saved while any remain.</summary>
    private bool SaveConfig()
    {
        // The admin list splits on commas, spaces and newlines, trims each entry and drops
        // empties, so "a, b\n\nc" gives [a, b, c]. Config.Admins changes even if validation then
        // fails.
        Config.Admins = AdminsText.Split([',', ' ', '\n'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();
        var errors = Config.Validate();
        // Every field gets an entry, either its message or "", so marks left by a previous save
        // are cleared.
        ServerErrors = ConfigFields.ToDictionary(f => f, f => errors.GetValueOrDefault(f, ""));
        if (errors.Count > 0) return false;
        Config.Save(ConfigPath);
        return true;
    }

    /// <summary>A valid, saved config and a ticket first; a stale status file is removed so the panel never shows the last run.</summary>
    private async Task StartServerAsync()
    {
        // A running server is never started twice, and an invalid config stops the start with its
        // errors shown.
        if (ServerRunning || !SaveConfig()) return;
        var ticket = await services!.Api.RequestTicketAsync(services.HwidHashes());
        // The file is deleted only once the ticket has arrived. Until the new run writes it,
        // RefreshServer shows the starting text.
        File.Delete(StatusPath);
        // With no manifest loaded, the exe name comes from a default GameManifest.
        server = ServerProcess.Start(settings.InstallDir, (manifest ?? new GameManifest()).Exe, ConfigPath, ticket.Ticket, LogPath, StatusPath);
        // Without this, the process does not raise Exited.
        server.EnableRaisingEvents = true;
        // Exited can arrive off the UI thread, so the refresh is queued on the dispatcher. It is
        // skipped when there is no current Application.
        server.Exited += (_, _) => System.Windows.Application.Current?.Dispatcher.BeginInvoke(RefreshServer);
        RefreshServer();
    }

    /// <summary>MainWindow calls this when it shows, hides or minimizes; the files are read only while it is seen.</summary>
    public void SetWindowActive(bool active)
    {
        windowActive = active;
        UpdateServerTimer();
    }

    /// <summary>
    /// If any of the three conditions is false, the timer stops, including when the process has
    /// exited.
    /// </summary>
    private void UpdateServerTimer() => serverTimer.IsEnabled = windowActive && ServerOpen && ServerRunning;

    private void RefreshServer()
    {
        Raise(nameof(ServerRunning));
        UpdateServerTimer();
        // Without services, as in Demo, only the running flag and the timer are updated, and no
        // files are read.
        if (services is null) return;
        var status = ServerStatus.Read(StatusPath);
        // The checks run in order. A stopped process shows stopped even if a status file remains.
        // A running one without status shows starting. Next comes a reported error, and otherwise
        // the room and player counts.
        ServerState = !ServerRunning ? T["server_stopped"]
            : status is null ? T["server_starting"]
            : status.Error is { } error ? string.Format(T["server_error"], error)
            : string.Format(T["server_running"], status.Room, status.Players, status.MaxPlayers);
        ServerLogText = ServerLog.Tail(LogPath, 200);
    }

    /// <summary>Ends the server with everything it started; called by Stop and when the window closes.</summary>
    public void StopServer()
    {
        if (server is null) return;
        // The whole tree is killed, including children. An already exited process is only
        // disposed.
        if (!server.HasExited) server.Kill(entireProcessTree: true);
        server.Dispose();
        server = null;
        // With server null, the refresh shows stopped and turns the timer off.
        RefreshServer();
    }

    private void DemoServer(string view)
    {
        // Demo calls this for every view it does not handle itself, so views outside these four
        // return at once.
        if (view is not ("server" or "flag" or "flag_search" or "flag_current")) return;
        Page = "home";
        ServerOpen = true;
        Config = new ServerConfig { Name = "Alex's Friday Cup", Region = "EU", Admins = ["Alex_07", "Rudy_9"], Motd = "Be nice. First to 5." };
        ServerKeys = [new ServerKeyRow("11", string.Format(T["server_key_row"], "11", "01/12/2026 20:14", T["server_key_unused"]))];
        ServerState = string.Format(T["server_running"], Config.Name, 6, 12);
        ServerLogText = "20:14:02 Room \"Alex's Friday Cup\" open on port 7777 for 12 players.\n20:15:40 Rudy_9 joined.\n20:16:05 Alex_07 joined.";
        if (view == "server") return;
        // The flag_current view sets a flag so that the picker has a current entry to mark.
        if (view == "flag_current") Config.Flag = "SK";
        Raise(nameof(FlagName));
        FlagQuery = view == "flag_search" ? "ger" : "";
        SearchFlags();
        Modal = "flag";
    }
}
