/*
 * Holds match settings as mutable properties whose initializers supply defaults: 5 points, 5
 * minutes, and the string options CLASSIC, NO and DAY.
 */
namespace AlriMex.Launcher.Core;

/// <summary>
/// Pravidlá zápasu na serveri.
/// </summary>
public sealed class ServerRules
{
    public int ScoreLimit { get; set; } = 5;
    public int TimeLimitMinutes { get; set; } = 5;
    public string Stadium { get; set; } = "CLASSIC";
    public string Ball { get; set; } = "CLASSIC";
    public bool Walls { get; set; } = true;
    public bool Rules { get; set; } = true;
    public string Tiebreak { get; set; } = "NO";
    public string TimeOfDay { get; set; } = "DAY";
}
