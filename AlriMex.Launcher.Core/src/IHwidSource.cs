/*
 * Contract for a source that reads named, optionally null string values.
 */
using System.Management;

namespace AlriMex.Launcher.Core;

public interface IHwidSource
{
    IReadOnlyDictionary<string, string?> Read();
}
