/*
 * Server key records: only the creation result carries the key itself; listed keys show creation
 * and optional last-use times.
 */
namespace AlriMex.Launcher.Core
{
    public sealed record ServerKeyCreated(string Id, string Key, long CreatedAt);
    public sealed record ServerKeyInfo(string Id, long CreatedAt, long? LastUsedAt);
    public sealed record ServerKeyList(System.Collections.Generic.List<ServerKeyInfo> Keys);
}
