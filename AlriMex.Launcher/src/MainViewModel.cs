/*
 * Drives the launcher from start to play. StartAsync checks health and maintenance, then either
 * uses the stored session or sends the player to the browser sign-in. That sign-in uses PKCE, a
 * loopback callback and a code exchange, and both paths end in SignedInAsync. From there the
 * player picks a nick or reaches home, where the game manifest decides between install, update and
 * play, and a newer signed launcher may be offered. Every action built with Command clears Error
 * first and reports failures through Fail, which chooses the page or the message. Settings are
 * edited as copies and written back only by SaveSettings.
 */
using System.Diagnostics;
using System.Net.Http;
using System.Windows;
using System.Windows.Media;
using AlriMex.Launcher.Core;

namespace AlriMex.Launcher;

/// <summary>Where the player's game is: MainWindow hides, closes or stays on Playing, and comes back on Ready.</summary>
public enum PlayState { Ready, Playing }

/// <summary>
/// The launcher's one view model. The core does the work; this joins its calls in the order the
/// program runs them and turns their results and failures into what ShellView shows. Page is the
/// main view, Modal the layer over it (settings, admin_ban, flag).
/// </summary>
public sealed partial class MainViewModel : ObservableObject
{
    /// <summary>
    /// Null only for Demo. Every member that reaches it through services! needs a real instance.
    /// </summary>
    private readonly AppServices? services;
    private readonly LauncherSettings settings;
    private GameManifest? manifest;
    private LauncherRelease? release;
    private PauseGate? gate;
    private CancellationTokenSource? installCts;

    public MainViewModel(AppServices? services)
    {
        this.services = services;
        // Without services, the settings are a fresh default object that is never saved.
        settings = services?.Settings ?? new LauncherSettings();
        Logo = Images.Pack("alrimex.ico", 64);

        RetryCmd = Command(_ => StartAsync());
        SignInCmd = Command(_ => SignInAsync());
        SaveNickCmd = Command(_ => SaveNickAsync());
        ChangeNickCmd = new RelayCommand(_ => { NickInput = User?.Nick ?? ""; Page = "nick"; });
        HomeCmd = new RelayCommand(_ => Page = "home");
        // Install comes before update, and play only when neither is needed. PrimaryText makes the
        // same choice for the button's label.
        PrimaryCmd = Command(_ => NeedsInstall || NeedsUpdate ? InstallAsync(false) : PlayAsync());
        VerifyCmd = Command(_ => InstallAsync(true));
        PauseCmd = new RelayCommand(_ => TogglePause());
        // Does nothing before the first install has run.
        CancelCmd = new RelayCommand(_ => installCts?.Cancel());
        SettingsCmd = new RelayCommand(_ => OpenSettings());
        SaveSettingsCmd = new RelayCommand(_ => SaveSettings());
        BrowseCmd = new RelayCommand(_ => Browse());
        CloseModalCmd = new RelayCommand(_ => Modal = null);
        SignOutCmd = Command(_ => SignOutAsync());
        SelfUpdateCmd = Command(_ => SelfUpdateAsync());
        // UseShellExecute hands the string to the shell, so a web address opens in the default
        // browser.
        OpenUrlCmd = new RelayCommand(url => Process.Start(new ProcessStartInfo((string)url!) { UseShellExecute = true }));
        InitAdmin();
        InitServer();
    }

    /// <summary>An action clears the last failure before it runs, and any failure of its own goes to Fail.</summary>
    private AsyncCommand Command(Func<object?, Task> run) => new(parameter => { Error = null; return run(parameter); }, null, Fail);

    // ---- what MainWindow needs --------------------------------------------------------------

    /// <summary>The UI texts by key.</summary>
    public IReadOnlyDictionary<string, string> T { get; } = Texts.En;
    /// <summary>
    /// Read live from settings, so a saved change applies to the next play.
    /// </summary>
    public OnPlayAction OnPlay => settings.OnPlay;
    /// <summary>
    /// Raised with Playing when the game starts and with Ready when it ends, even if the wait
    /// throws.
    /// </summary>
    public event Action<PlayState>? GameStateChanged;

    // ---- state shown by ShellView -----------------------------------------------------------

    private string page = "loading";
    /// <summary>
    /// Every page change clears Error, so Fail always sets the page before the error.
    /// </summary>
    public string Page { get => page; set { if (Set(ref page, value)) Error = null; } }
    private string? modal;
    /// <summary>
    /// ModalOpen is derived, so it is raised whenever Modal actually changes.
    /// </summary>
    public string? Modal { get => modal; set { if (Set(ref modal, value)) Raise(nameof(ModalOpen)); } }
    public bool ModalOpen => Modal is not null;
    private string? error;
    public string? Error { get => error; set => Set(ref error, value); }
    private string? status;
    public string? Status { get => status; set => Set(ref status, value); }

    public ImageSource? Logo { get; }
    public string WebUrl => AppInfo.WebUrl;
    public string? DiscordInvite => settings.DiscordInvite;
    public string ContactMail => AppInfo.ContactMail;

    private ApiUser? user;
    public ApiUser? User
    {
        get => user;
        set { if (Set(ref user, value)) { Raise(nameof(UserName)); Raise(nameof(IsAdmin)); } }
    }
    /// <summary>
    /// The nick is preferred, then the account name, and the result is null when signed out.
    /// </summary>
    public string? UserName => User?.Nick ?? User?.Name;
    /// <summary>
    /// Only the exact role "admin" counts.
    /// </summary>
    public bool IsAdmin => User?.Role == "admin";
    private ImageSource? avatar;
    public ImageSource? Avatar { get => avatar; set => Set(ref avatar, value); }

    private string maintenanceMessage = "";
    public string MaintenanceMessage { get => maintenanceMessage; set => Set(ref maintenanceMessage, value); }
    private string nickInput = "";
    public string NickInput { get => nickInput; set => Set(ref nickInput, value); }
    private string banReason = "";
    public string BanReason { get => banReason; set => Set(ref banReason, value); }
    private string banUntil = "";
    public string BanUntil { get => banUntil; set => Set(ref banUntil, value); }

    // ---- home: versions, install progress, play ---------------------------------------------

    public string InstalledVersion => settings.InstalledVersion ?? T["home_not_installed"];
    /// <summary>
    /// Shows a dash until a manifest has loaded.
    /// </summary>
    public string AvailableVersion => manifest?.Version ?? "—";
    public string? Notes => manifest?.Notes;
    public bool NeedsInstall => settings.InstalledVersion is null;
    /// <summary>
    /// Any difference counts, even when the installed version is newer. With no manifest, nothing
    /// is reported as needing an update.
    /// </summary>
    public bool NeedsUpdate => manifest is not null && settings.InstalledVersion != manifest.Version;
    public string PrimaryText => NeedsInstall ? T["home_install"] : NeedsUpdate ? T["home_update"] : T["home_play"];

    private bool installing;
    public bool Installing { get => installing; set => Set(ref installing, value); }
    private bool paused;
    public bool Paused { get => paused; set { if (Set(ref paused, value)) Raise(nameof(PauseText)); } }
    public string PauseText => Paused ? T["install_resume"] : T["install_pause"];
    private double progress;
    public double Progress { get => progress; set => Set(ref progress, value); }
    private string progressText = "";
    public string ProgressText { get => progressText; set => Set(ref progressText, value); }
    private string speedText = "";
    public string SpeedText { get => speedText; set => Set(ref speedText, value); }
    private string etaText = "";
    public string EtaText { get => etaText; set => Set(ref etaText, value); }
    private string currentFile = "";
    public string CurrentFile { get => currentFile; set => Set(ref currentFile, value); }
    private bool playing;
    public bool Playing { get => playing; set => Set(ref playing, value); }

    /// <summary>
    /// Null hides the update offer.
    /// </summary>
    public string? UpdateText => release is null ? null : string.Format(T["update_available"], release.Version);

    // ---- settings modal: edited here, applied on Save ----------------------------------------

    public OnPlayAction[] OnPlayChoices { get; } = Enum.GetValues<OnPlayAction>();
    private int bandwidthLimit;
    public int BandwidthLimit { get => bandwidthLimit; set => Set(ref bandwidthLimit, value); }
    private bool startWithWindows;
    public bool StartWithWindows { get => startWithWindows; set => Set(ref startWithWindows, value); }
    private OnPlayAction onPlayChoice;
    public OnPlayAction OnPlayChoice { get => onPlayChoice; set => Set(ref onPlayChoice, value); }
    private bool hideStadium;
    public bool HideStadium { get => hideStadium; set => Set(ref hideStadium, value); }
    private string installDir = "";
    public string InstallDir { get => installDir; set => Set(ref installDir, value); }

    public AsyncCommand RetryCmd { get; }
    public AsyncCommand SignInCmd { get; }
    public AsyncCommand SaveNickCmd { get; }
    public RelayCommand ChangeNickCmd { get; }
    public RelayCommand HomeCmd { get; }
    public AsyncCommand PrimaryCmd { get; }
    public AsyncCommand VerifyCmd { get; }
    public RelayCommand PauseCmd { get; }
    public RelayCommand CancelCmd { get; }
    public RelayCommand SettingsCmd { get; }
    public RelayCommand SaveSettingsCmd { get; }
    public RelayCommand BrowseCmd { get; }
    public RelayCommand CloseModalCmd { get; }
    public AsyncCommand SignOutCmd { get; }
    public AsyncCommand SelfUpdateCmd { get; }
    public RelayCommand OpenUrlCmd { get; }

    // ---- start ------------------------------------------------------------------------------

    /// <summary>Servers first; then a stored session loads /me, and without one the player signs in.</summary>
    public async Task StartAsync()
    {
        // Requires real services, so it is never run in Demo.
        var api = services!.Api;
        Page = "loading";
        HealthInfo health;
        // Only an ApiException from the health check means offline. Other exceptions leave this
        // method for the caller.
        try { health = await api.HealthAsync(); }
        catch (ApiException) { Page = "offline"; return; }
        // Maintenance is checked before the session, so a signed-in player sees the maintenance
        // page too.
        if (health.Maintenance)
        {
            MaintenanceMessage = health.Message;
            Page = "maintenance";
            return;
        }
        // Without a stored session, /me is never called.
        if (!api.HasSession) { Page = "login"; return; }
        // Failures of /me or of loading home go to Fail, which sends an expired session back to
        // sign-in.
        try { await SignedInAsync((await api.MeAsync()).User); }
        catch (Exception e) { Fail(e); }
    }

    /// <summary>
    /// Every failure ends here: an expired session goes back to sign-in, a ban to the banned view,
    /// anything else is shown in ErrorText's words.
    /// </summary>
    private void Fail(Exception e)
    {
        switch (e)
        {
            case SessionExpiredException:
                User = null;
                Page = "login";
                break;
            // A banned code with no ban details does not match this case and is shown as an
            // ordinary error.
            case ApiException { Code: "banned" } banned when banned.Ban is { } ban:
                BanReason = ban.Reason;
                BanUntil = ban.ExpiresAt is { } at
                    ? string.Format(T["banned_until"], DateTimeOffset.FromUnixTimeMilliseconds(at).ToLocalTime().ToString("g"))
                    : T["banned_permanent"];
                Page = "banned";
                // Return, not break, so the banned page gets no error text.
                return;
        }
        // A failure during loading turns the page to offline, with the error on it. On other pages
        // the page stays. An expired session has already moved to login, so its text shows there.
        if (Page == "loading") Page = "offline";
        Error = ErrorText.For(e);
    }

    // ---- sign in ----------------------------------------------------------------------------

    /// <summary>
    /// The browser goes to the sign-in page; its answer comes back to a loopback port. A Cancel
    /// there, or a state that is not ours, is shown as an error and nothing is exchanged.
    /// </summary>
    private async Task SignInAsync()
    {
        var api = services!.Api;
        // Fresh values for each attempt. The receiver is disposed when the method returns,
        // whatever the outcome.
        var pkce = Pkce.Create();
        using var receiver = new LoopbackReceiver();
        Status = T["login_waiting"];
        try
        {
            // The login address carries the PKCE challenge data and the receiver's port, so the
            // answer comes back to this process.
            Process.Start(new ProcessStartInfo(api.LoginUrl(pkce, receiver.Port).ToString()) { UseShellExecute = true });
            // The wait is capped at five minutes. If it ends in OperationCanceledException, the
            // catch below reports a timeout.
            var callback = await receiver.WaitAsync(TimeSpan.FromMinutes(5), CancellationToken.None);
            // A null callback, a reported error or a missing code are all shown as cancelled.
            if (callback?.Error is not null || callback?.Code is null) { Error = T["login_cancelled"]; return; }
            // A state other than the one sent is refused before any exchange.
            if (callback.State != pkce.State) { Error = T["login_state"]; return; }
            // The verifier proves this process started the login, and the hardware hashes go with
            // the exchange.
            var login = await api.ExchangeCodeAsync(callback.Code, pkce.Verifier, services.HwidHashes());
            await SignedInAsync(login.User);
        }
        catch (OperationCanceledException) { Error = T["login_timeout"]; }
        finally { Status = null; }
    }

    private async Task SignedInAsync(ApiUser signedIn)
    {
        User = signedIn;
        // A new account has no nick, so it picks one first and home loads after SaveNickAsync.
        if (signedIn.Nick is null) { NickInput = ""; Page = "nick"; }
        else await LoadHomeAsync();
        // The avatar loads after the page is set, so it does not delay the view, and it loads on
        // both branches.
        Avatar = await Images.FromUrlAsync(services!.Http, signedIn.Avatar, 64);
    }

    // ---- nick -------------------------------------------------------------------------------

    private async Task SaveNickAsync()
    {
        // Read before User is replaced, because the reply carries the new nick.
        var first = User?.Nick is null;
        User = await services!.Api.SetNickAsync(NickInput.Trim());
        // Setting a first nick loads home and the manifest; a later change only returns to home.
        if (first) await LoadHomeAsync(); else Page = "home";
    }

    // ---- install / update / verify, self-update offer ----------------------------------------

    /// <summary>The manifest gives the available version; a newer signed launcher is offered beside it.</summary>
    private async Task LoadHomeAsync()
    {
        // Home shows at once while the manifest loads.
        Page = "home";
        try
        {
            manifest = await FetchManifestAsync();
        }
        catch (Exception e) when (e is HttpRequestException or ManifestException) { Fail(e); }
        RaiseHome();
        // A null result leaves UpdateText null, which hides the offer.
        release = await new SelfUpdater(services!.Http, Convert.FromBase64String(AppInfo.UpdatePublicKey)).CheckAsync(AppInfo.Version);
        Raise(nameof(UpdateText));
    }

    private async Task<GameManifest> FetchManifestAsync()
        => GameManifest.Parse(await services!.Http.GetStringAsync(new Uri(services.DownloadBase, "manifest.json")));

    private void RaiseHome()
    {
        // These properties have no backing fields, so they are raised together after the settings
        // or the manifest change.
        foreach (var name in new[] { nameof(InstalledVersion), nameof(AvailableVersion), nameof(Notes), nameof(PrimaryText), nameof(NeedsInstall) })
            Raise(name);
    }

    /// <summary>
    /// Plans against the install folder, then downloads what the plan names. The settings keep the
    /// version only once every file is in place; a cancel or a failure leaves the old one.
    /// </summary>
    private async Task InstallAsync(bool fullVerify)
    {
        var s = services!;
        // The manifest is fetched only if home has not loaded one.
        manifest ??= await FetchManifestAsync();
        installCts = new CancellationTokenSource();
        // A fresh gate and Paused = false mean a pause from the last run never carries over.
        gate = new PauseGate();
        Paused = false;
        Installing = true;
        Progress = 0;
        try
        {
            // The plan's progress shows as "checking" counts in Status. The cancel token covers
            // both planning and download.
            var plan = await s.Installer.PlanAsync(manifest, settings.InstallDir, fullVerify,
                new Progress<(int done, int total)>(p => Status = string.Format(T["install_checking"], p.done, p.total)), installCts.Token);
            // Throttle gets a function, not a number, so it reads settings.BandwidthLimitKBps
            // whenever it calls it.
            await s.Installer.InstallAsync(manifest, settings.InstallDir, plan, s.DownloadBase.ToString(),
                new Progress<InstallProgress>(ShowProgress), gate, new Throttle(() => settings.BandwidthLimitKBps), installCts.Token);
            // Reached only when planning and download both finish. A cancel or a failure jumps
            // past this and keeps the old version.
            settings.InstalledVersion = manifest.Version;
            settings.Save(s.SettingsPath);
            RaiseHome();
        }
        catch (OperationCanceledException) { Error = T["install_cancelled"]; }
        finally
        {
            Installing = false;
            Status = null;
        }
    }

    /// <summary>The plan's last "Checking files" report can land after the download began; the download's progress replaces it.</summary>
    private void ShowProgress(InstallProgress p)
    {
        // Clears any "checking files" text that arrived late from the plan's progress.
        Status = null;
        Progress = p.Fraction;
        // Bytes are divided by 1048576: 412,000,000 of 980,000,000 bytes shows as "392.9 / 934.6
        // MB".
        ProgressText = $"{p.BytesDone / 1048576.0:0.0} / {p.BytesTotal / 1048576.0:0.0} MB · {p.FilesDone}/{p.FilesTotal}";
        // 12,400,000 bytes per second shows as "11.8 MB/s".
        SpeedText = $"{p.SpeedBytesPerSecond / 1048576.0:0.0} MB/s";
        // An unknown time left shows a dash, and 46 seconds shows 00:00:46.
        EtaText = p.Eta is { } eta ? eta.ToString(@"hh\:mm\:ss") : "—";
        CurrentFile = p.Current;
    }

    private void TogglePause()
    {
        // Does nothing before the first install.
        if (gate is null) return;
        if (gate.IsPaused) gate.Resume(); else gate.Pause();
        // Paused follows the gate, so the button text matches the gate's real state.
        Paused = gate.IsPaused;
    }

    // ---- play -------------------------------------------------------------------------------

    /// <summary>The ticket comes first; the game gets it with the settings' arguments and is watched until it exits.</summary>
    private async Task PlayAsync()
    {
        var s = services!;
        // A failed ticket request throws before the game is started, so nothing is launched.
        var ticket = await s.Api.RequestTicketAsync(s.HwidHashes());
        // The process object is disposed when the method returns.
        using var game = GameProcess.Start(settings.InstallDir, (manifest ?? new GameManifest()).Exe, ticket.Ticket, settings);
        Playing = true;
        GameStateChanged?.Invoke(PlayState.Playing);
        // The finally reports Ready even if the wait fails, so MainWindow never stays in the
        // Playing state.
        try { await game.WaitForExitAsync(); }
        finally
        {
            Playing = false;
            GameStateChanged?.Invoke(PlayState.Ready);
        }
    }

    // ---- settings ---------------------------------------------------------------------------

    private void OpenSettings()
    {
        // The modal edits copies, so closing it without saving changes nothing.
        BandwidthLimit = settings.BandwidthLimitKBps;
        StartWithWindows = settings.StartWithWindows;
        OnPlayChoice = settings.OnPlay;
        HideStadium = settings.HideStadium;
        InstallDir = settings.InstallDir;
        Modal = "settings";
    }

    private void SaveSettings()
    {
        // A negative limit is stored as 0.
        settings.BandwidthLimitKBps = Math.Max(0, BandwidthLimit);
        settings.StartWithWindows = StartWithWindows;
        settings.OnPlay = OnPlayChoice;
        settings.HideStadium = HideStadium;
        // Another folder holds its own installed version, or none.
        if (settings.InstallDir != InstallDir.Trim()) settings.InstalledVersion = InstallState.Load(InstallDir.Trim()).Version;
        // The path is trimmed both when compared and when stored, so surrounding spaces never
        // count as a new folder.
        settings.InstallDir = InstallDir.Trim();
        settings.Save(services!.SettingsPath);
        // Startup registration follows the saved setting.
        Startup.Apply(settings.StartWithWindows);
        Modal = null;
        // The installed version may have changed with the folder, so the home properties are
        // raised again.
        RaiseHome();
    }

    private void Browse()
    {
        var dialog = new Microsoft.Win32.OpenFolderDialog { InitialDirectory = InstallDir };
        // ShowDialog returns a nullable bool, and only true takes the chosen folder.
        if (dialog.ShowDialog() == true) InstallDir = dialog.FolderName;
    }

    // ---- sign out, self-update --------------------------------------------------------------

    private async Task SignOutAsync()
    {
        // If logout fails, the rest is skipped and the player stays signed in, with the error
        // shown.
        await services!.Api.LogoutAsync();
        User = null;
        Avatar = null;
        Page = "login";
    }

    /// <summary>
    /// The signed release replaces this exe and is started; when it cannot start, the old exe is
    /// put back and this one keeps running.
    /// </summary>
    private async Task SelfUpdateAsync()
    {
        var exe = AppInfo.ExePath;
        var updater = new SelfUpdater(services!.Http, Convert.FromBase64String(AppInfo.UpdatePublicKey));
        Status = T["update_downloading"];
        try
        {
            // Runs only after the offer was shown, which needs release. The download's fraction
            // drives the same Progress bar as installs.
            var file = await updater.DownloadAsync(release!, exe, new Progress<double>(f => Progress = f));
            SelfUpdater.Swap(exe, file);
            // UseShellExecute is false, so the exe itself is started from its path.
            try { Process.Start(new ProcessStartInfo(exe) { UseShellExecute = false }); }
            catch (Exception)
            {
                // The old exe is restored, and rethrowing sends the failure to Fail.
                SelfUpdater.Rollback(exe);
                throw;
            }
        }
        finally { Status = null; }
        // Reached only when the new exe started. A failure skips the shutdown, and the finally has
        // already cleared Status.
        Application.Current.Shutdown();
    }

    // ---- screenshots ------------------------------------------------------------------------

    /// <summary>A view model in the state of one view, with no services and no network.</summary>
    public static MainViewModel Demo(string view)
    {
        // With services null, nothing touches the network. The admin role lets the admin views
        // render.
        var vm = new MainViewModel(null)
        {
            User = new ApiUser("42", "alex", "", "admin", "Alex_07"),
            Page = view,
        };
        // The demo's own default settings are changed, so nothing is saved. The installed and
        // available versions differ, so home shows an update.
        vm.settings.InstalledVersion = "1.3.0";
        vm.manifest = new GameManifest { Version = "1.4.0", Notes = "New stadium: DUSK lighting.\nFaster matchmaking." };
        switch (view)
        {
            case "login": vm.User = null; break;
            case "nick": vm.User = vm.User! with { Nick = null }; vm.NickInput = "Alex_07"; break;
            case "updating":
                vm.Page = "home";
                vm.Installing = true;
                vm.ShowProgress(new InstallProgress(412_000_000, 980_000_000, 12_400_000, TimeSpan.FromSeconds(46), "Data/stadium_dusk.pak", 3, 9));
                break;
            case "banned": vm.BanReason = "Cheating"; vm.BanUntil = string.Format(vm.T["banned_until"], "20/12/2026 18:00"); break;
            case "settings": vm.Page = "home"; vm.OpenSettings(); break;
            case "maintenance": vm.User = null; vm.MaintenanceMessage = "New season rolling out. Back at 18:00 UTC."; break;
            case "offline": vm.User = null; break;
            // Each helper ignores the views that are not its own, so passing every remaining view
            // to both is harmless.
            default: vm.DemoAdmin(view); vm.DemoServer(view); break;
        }
        // The demo's version fields are set directly, so the home properties are raised once here.
        vm.RaiseHome();
        return vm;
    }
}
