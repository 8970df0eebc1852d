/*
 * Adds the admin panel to the view model: its commands search accounts, open one account's detail,
 * ban, unban or force a nick on it, and add or remove ip and hwid exceptions, each through
 * services.Api. Every action on a user ends in AfterUserActionAsync, which reloads that user's
 * detail and then the search list and both logs. Exception changes reload only the logs. The
 * command properties stay null until the constructor calls InitAdmin. DemoAdmin fills the same
 * properties with fixed rows and never calls the API.
 */
using AlriMex.Launcher.Core;

namespace AlriMex.Launcher;

/// <summary>
/// The admin panel, opened from the title bar by an account whose role is admin. Each
/// action reloads what it changed from the server, so the panel never shows a guess.
/// </summary>
public sealed partial class MainViewModel
{
    /// <summary>
    /// The number is the hours sent to the ban API, and null means permanent. Index 1, one day, is
    /// what BanCmd preselects.
    /// </summary>
    public DurationOption[] DurationOptions { get; } =
    [
        new("1 hour", 1), new("1 day", 24), new("7 days", 168), new("30 days", 720), new("Permanent", null),
    ];
    /// <summary>
    /// AddExceptionCmd sends every kind other than "ip" as an hwid exception.
    /// </summary>
    public string[] ExceptionKinds { get; } = ["ip", "hwid"];

    private string adminQuery = "";
    public string AdminQuery { get => adminQuery; set => Set(ref adminQuery, value); }
    private List<AdminUserRow> adminUsers = [];
    public List<AdminUserRow> AdminUsers { get => adminUsers; set => Set(ref adminUsers, value); }
    private AdminDetail? detail;
    public AdminDetail? Detail { get => detail; set => Set(ref detail, value); }
    private List<AuditRow> audit = [];
    public List<AuditRow> Audit { get => audit; set => Set(ref audit, value); }
    private List<ExceptionRow> exceptions = [];
    public List<ExceptionRow> Exceptions { get => exceptions; set => Set(ref exceptions, value); }

    private string actionReason = "";
    public string ActionReason { get => actionReason; set => Set(ref actionReason, value); }
    private string forceNick = "";
    public string ForceNick { get => forceNick; set => Set(ref forceNick, value); }
    private DurationOption? banDuration;
    public DurationOption? BanDuration { get => banDuration; set => Set(ref banDuration, value); }
    private string exceptionKind = "ip";
    public string ExceptionKind { get => exceptionKind; set => Set(ref exceptionKind, value); }
    private string exceptionValue = "";
    public string ExceptionValue { get => exceptionValue; set => Set(ref exceptionValue, value); }
    private string exceptionNote = "";
    public string ExceptionNote { get => exceptionNote; set => Set(ref exceptionNote, value); }

    public AsyncCommand AdminCmd { get; private set; } = null!;
    public AsyncCommand SearchCmd { get; private set; } = null!;
    public AsyncCommand OpenUserCmd { get; private set; } = null!;
    public RelayCommand BanCmd { get; private set; } = null!;
    public AsyncCommand ConfirmBanCmd { get; private set; } = null!;
    public AsyncCommand UnbanCmd { get; private set; } = null!;
    public AsyncCommand ForceNickCmd { get; private set; } = null!;
    public AsyncCommand AddExceptionCmd { get; private set; } = null!;
    public AsyncCommand RemoveExceptionCmd { get; private set; } = null!;

    private void InitAdmin()
    {
        // Opening the panel loads the search results for the current query and both logs in
        // parallel.
        AdminCmd = Command(async _ =>
        {
            Page = "admin";
            await Task.WhenAll(SearchAsync(), LoadLogsAsync());
        });
        SearchCmd = Command(_ => SearchAsync());
        // The parameter must be the user's id as a string; any other value throws, and Command
        // sends that to Fail.
        OpenUserCmd = Command(id => OpenUserAsync((string)id!));
        // The duration resets to one day on every open, but ActionReason is kept, so a reason
        // typed before opening the modal is used.
        BanCmd = new RelayCommand(_ => { BanDuration = DurationOptions[1]; Modal = "admin_ban"; });
        ConfirmBanCmd = Command(async _ =>
        {
            // BanDuration?.Hours is null both for Permanent and when no duration is chosen.
            await services!.Api.AdminBanUserAsync(Detail!.User.Id, ActionReason.Trim(), BanDuration?.Hours);
            // The modal closes only after the call succeeds, so a failed ban leaves it open with
            // the error shown.
            Modal = null;
            await AfterUserActionAsync();
        });
        UnbanCmd = Command(async _ =>
        {
            await services!.Api.AdminUnbanAsync(Detail!.User.Id, ActionReason.Trim());
            await AfterUserActionAsync();
        });
        ForceNickCmd = Command(async _ =>
        {
            await services!.Api.AdminForceNickAsync(Detail!.User.Id, ForceNick.Trim(), ActionReason.Trim());
            await AfterUserActionAsync();
        });
        AddExceptionCmd = Command(async _ =>
        {
            var api = services!.Api;
            // Only the exact string "ip" picks the ip call.
            if (ExceptionKind == "ip") await api.AdminAddIpExceptionAsync(ExceptionValue.Trim(), ExceptionNote.Trim());
            else await api.AdminAddHwidExceptionAsync(ExceptionValue.Trim(), ExceptionNote.Trim());
            // The inputs are cleared only after a successful add, so a failed add keeps what was
            // typed.
            ExceptionValue = ExceptionNote = "";
            await LoadLogsAsync();
        });
        RemoveExceptionCmd = Command(async row =>
        {
            // The row comes from the exceptions list, and its kind and value identify the
            // exception to remove.
            var exception = (ExceptionRow)row!;
            await services!.Api.AdminRemoveExceptionAsync(exception.Kind, exception.Value);
            await LoadLogsAsync();
        });
    }

    /// <summary>The "users" key may be absent, which leaves Users null.</summary>
    private async Task SearchAsync()
        => AdminUsers = (await services!.Api.AdminSearchAsync(AdminQuery.Trim())).Users ?? [];

    private async Task OpenUserAsync(string id)
    {
        // ForceNick starts as the current nick, or empty when there is none. ActionReason is
        // cleared so that a reason typed for one user is not sent with an action on another.
        Detail = await services!.Api.AdminDetailAsync(id);
        ForceNick = Detail.User.Nick ?? "";
        ActionReason = "";
    }

    private async Task LoadLogsAsync()
    {
        var api = services!.Api;
        // The two logs load one after the other, and a missing list becomes empty.
        Audit = (await api.AdminAuditAsync()).Entries ?? [];
        Exceptions = (await api.AdminExceptionsAsync()).Exceptions ?? [];
    }

    /// <summary>A ban, unban or nick changes the user's detail, the list's ban mark and the audit log.</summary>
    private async Task AfterUserActionAsync()
    {
        // The detail is reloaded first, which also clears ActionReason after the action. The list
        // and logs then load in parallel.
        await OpenUserAsync(Detail!.User.Id);
        await Task.WhenAll(SearchAsync(), LoadLogsAsync());
    }

    private void DemoAdmin(string view)
    {
        // Demo calls this for every view it does not handle itself, so all other views leave the
        // admin state empty.
        if (view is not ("admin" or "admin_ban")) return;
        Page = "admin";
        // The rows hold unix milliseconds: now - 86_400_000 is one day ago, and now + 6 *
        // 86_400_000L is six days ahead.
        var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        AdminQuery = "ru";
        AdminUsers =
        [
            new("7", "discord-7", "rudy", "", "player", "Rudy_9", now - 86_400_000, null, now - 9_000_000_000, now, true),
            new("9", "discord-9", "rudolf", "", "player", null, null, null, now - 5_000_000_000, now - 3_600_000, false),
        ];
        Detail = new AdminDetail(new ApiUser("7", "rudy", "", "player", "Rudy_9"),
            [new HwidRow("9f2c4e0b7a11d3c58e6f0a2b4c6d8e0f1a3b5c7d9e1f2a4b6c8d0e2f4a6b8c0d", "smbios", now - 9_000_000_000, now)],
            [new EosRow("0002a1b2c3d4e5f6", now - 9_000_000_000, now)],
            [new LinkedUser("9", "rudolf", null)],
            [new BanRecord(3, 3, "user", "7", "Cheating", now - 3_600_000, now + 6 * 86_400_000L, null, "", null, true)],
            [new HistoryRow(3, now - 3_600_000, "42", "ban", "168 h: Cheating")]);
        ForceNick = "Rudy_9";
        Audit = [new AuditRow(3, now - 3_600_000, "42", "ban", "7", "168 h: Cheating")];
        Exceptions = [new ExceptionRow("ip", "198.51.100.20", "42", "School network", now - 86_400_000)];
        // This view also opens the ban modal with a reason and the 7-day option, index 2.
        if (view == "admin_ban")
        {
            ActionReason = "Cheating";
            BanDuration = DurationOptions[2];
            Modal = "admin_ban";
        }
    }
}
