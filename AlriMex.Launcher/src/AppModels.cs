/*
 * Immutable value records for UI lists; FlagItem.None wraps the Countries.None code.
 */
namespace AlriMex.Launcher;

public sealed record DurationOption(string Label, int? Hours);

public sealed record FlagItem(string Code, string Name)
{
	public static readonly FlagItem None = new(Core.Countries.None, "None");
}

public sealed record ServerKeyRow(string Id, string Text);
