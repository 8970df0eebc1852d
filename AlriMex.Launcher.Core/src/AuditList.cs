using System.Collections.Generic;

namespace AlriMex.Launcher.Core;

/// <summary>One audit-log row.</summary>
public sealed record AuditRow(long Id, long At, string ActorId, string Action,
    string TargetUserId, string Detail);

/// <summary>The admin audit log response.</summary>
public sealed record AuditList(List<AuditRow> Entries);
