using System.Collections.Generic;

namespace AlriMex.Launcher.Core;

/// <summary>The admin account detail view.</summary>
public sealed record AdminDetail(ApiUser User, List<HwidRow> Hwids, List<EosRow> EosIds,
    List<LinkedUser> LinkedUsers, List<BanRecord> Bans, List<HistoryRow> History);
