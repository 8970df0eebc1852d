using System.Windows;
using AlriMex.Launcher.Core;

namespace AlriMex.Launcher;

/// <summary>
/// The program's entry point. The old exe of a self-update is cleared before anything else, so a
/// launcher that was just swapped in leaves no ".old" or ".new" behind.
/// </summary>
public sealed class App : Application
{
    /// <summary>
    /// --api URL points every call at another backend (the stand-in server, for one), --minimized
    /// is the logon start that Startup.Apply registers, and --screenshots DIR renders the views
    /// to PNG and exits.
    /// </summary>
    [STAThread]
    public static void Main(string[] args)
    {
        SelfUpdater.Cleanup(AppInfo.ExePath);
        string? Option(string name) => Array.IndexOf(args, name) is var i and >= 0 && i + 1 < args.Length ? args[i + 1] : null;

        var app = new App { ShutdownMode = ShutdownMode.OnMainWindowClose };
        if (Option("--screenshots") is { } directory)
        {
            Screenshots.Render(directory);
            return;
        }

        var vm = new MainViewModel(AppServices.Create(Option("--api")));
        var window = new MainWindow(vm);
        app.MainWindow = window;
        if (args.Contains("--minimized")) window.HideToTray();
        else window.Show();
        // Started by the dispatcher, so the start runs on the UI thread and its failures reach Fail.
        app.Startup += (_, _) => vm.RetryCmd.Execute(null);
        app.Run();
    }
}
