/*
 * Tail reads at most the last 96 KiB of a log that another process may still be writing or
 * deleting. It returns that text's final lines joined with "\n", or "" when the file cannot be
 * opened or read.
 */
using System.Text;

namespace AlriMex.Launcher.Core;

/// <summary>The tail of the server's log file.</summary>
public static class ServerLog
{
    public static string Tail(string path, int lines = 200)
    {
        try
        {
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read,
                FileShare.ReadWrite | FileShare.Delete);
            const long maxBytes = 96 * 1024;
            if (stream.Length > maxBytes)
                stream.Seek(-maxBytes, SeekOrigin.End);
            using var reader = new StreamReader(stream, Encoding.UTF8);
            var text = reader.ReadToEnd().Replace("\r\n", "\n").TrimEnd();
            var all = text.Split('\n');
            return string.Join("\n", all.Length > lines ? all[^lines..] : all);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return "";
        }
    }
}
