// Stand-in for the AlriMex game, which cannot be had here: it takes the arguments that the
// launcher gives and does what the launcher watches for, nothing more. Not the game.
//   player: -launchTicket TICKET [-nostadium]    runs until its window is closed
//   server: -server -config FILE -ticket TICKET -logFile FILE -statusFile FILE    runs until stopped
using System.Text.Json;
using AlriMex.Launcher.Core;

var options = new Dictionary<string, string>();
for (var i = 0; i < args.Length; i++)
    if (args[i].StartsWith('-'))
        options[args[i]] = i + 1 < args.Length && !args[i + 1].StartsWith('-') ? args[++i] : "";

if (!options.ContainsKey("-server"))
{
    Console.WriteLine($"AlriMex (game stand-in) signed in with ticket {options.GetValueOrDefault("-launchTicket")}"
        + (options.ContainsKey("-nostadium") ? ", stadium hidden" : "") + ". Close this window to quit.");
    Thread.Sleep(Timeout.Infinite);
}

var config = ServerConfig.Load(options["-config"]);
var logFile = options["-logFile"];
var statusFile = options["-statusFile"];
var json = new JsonSerializerOptions(JsonSerializerDefaults.Web);
void Log(string line) => File.AppendAllText(logFile, $"{DateTime.Now:HH:mm:ss} {line}{Environment.NewLine}");

var errors = config.Validate();
var error = errors.Count > 0 ? string.Join(" ", errors.Values) : null;
Log(error is null ? $"Room \"{config.Name}\" open on port {config.Port} for {config.MaxPlayers} players." : "Config refused: " + error);
while (true)
{
    // Written to a temp file and moved, so the launcher never reads half a status.
    var status = new ServerStatus(error is null ? "running" : "error", error, 0, config.MaxPlayers,
        error is null ? config.Name : null, "stand-in", DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
    File.WriteAllText(statusFile + ".tmp", JsonSerializer.Serialize(status, json));
    File.Move(statusFile + ".tmp", statusFile, true);
    Thread.Sleep(1000);
}
