/*
 * Holds a list of exception rows, each recording kind, value, admin, note and creation time.
 */
using System.Collections.Generic;

namespace AlriMex.Launcher.Core
{
    public sealed record ExceptionRow(string Kind, string Value, string AdminId, string Note, long CreatedAt);
    public sealed record ExceptionList(List<ExceptionRow> Exceptions);
}
