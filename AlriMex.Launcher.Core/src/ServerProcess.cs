/*
 * Arguments builds the fixed headless flags, with the config path, ticket, log file and status
 * file each placed after its flag. Start resolves the executable through GameInstaller.Resolve and
 * runs it from installDir with no shell or window. It returns the started Process so the caller
 * can track it.
 */
using System.Diagnostics;

namespace AlriMex.Launcher.Core;

public static class ServerProcess
{
    /// <summary>The game arguments for a dedicated server, in launch order.</summary>
    public static List<string> Arguments(string config, string ticket, string logFile, string statusFile)
    {
        return [
            "-batchmode", "-nographics", "-server",
            "-config", config,
            "-ticket", ticket,
            "-logFile", logFile,
            "-statusFile", statusFile,
        ];
    }

    public static Process Start(string installDir, string exe, string config, string ticket, string logFile, string statusFile)
    {
        var psi = new ProcessStartInfo(GameInstaller.Resolve(installDir, exe))
        {
            WorkingDirectory = installDir,
            UseShellExecute = false,
            CreateNoWindow = true,
        };
        // ArgumentList quotes each element on its own, so paths containing spaces need no manual
        // quoting.
        foreach (var argument in Arguments(config, ticket, logFile, statusFile))
            psi.ArgumentList.Add(argument);
        // Process.Start returns null when no new process was started; turning that into an
        // exception means callers always receive a Process.
        return Process.Start(psi) ?? throw new InvalidOperationException("The server could not be started.");
    }
}
