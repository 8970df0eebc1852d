namespace AlriMex.Launcher.Core;

/// <summary>One audit / history row.</summary>
public sealed record HistoryRow(long Id, long At, string ActorId, string Action, string Detail);
