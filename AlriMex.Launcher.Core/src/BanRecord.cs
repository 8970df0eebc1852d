namespace AlriMex.Launcher.Core;

/// <summary>One ban record.</summary>
public sealed record BanRecord(long Id, long GroupId, string TargetType, string Target,
    string Reason, long CreatedAt, long? ExpiresAt, long? RevokedAt, string RevokeReason,
    long? EvasionOf, bool Active);
