/*
 * Starts the game executable from its install folder with a launch ticket and optional flags taken
 * from settings.
 */
using System.Diagnostics;

namespace AlriMex.Launcher.Core;

public static class GameProcess
{
    public static List<string> Arguments(string ticket, LauncherSettings settings)
    {
        var args = new List<string> { "-launchTicket", ticket };
        if (settings.HideStadium) args.Add("-nostadium");
        return args;
    }

    public static Process Start(string installDir, string exe, string ticket, LauncherSettings settings)
    {
        var startInfo = new ProcessStartInfo(GameInstaller.Resolve(installDir, exe))
        {
            WorkingDirectory = installDir,
            UseShellExecute = false
        };
        // ArgumentList passes each item as a separate argument, so a ticket containing spaces or
        // quotes stays intact.
        foreach (var argument in Arguments(ticket, settings)) startInfo.ArgumentList.Add(argument);
        return Process.Start(startInfo) ?? throw new InvalidOperationException("The game could not be started.");
    }
}
