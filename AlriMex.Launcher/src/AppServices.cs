/*
 * Builds the launcher's shared service bundle and a few Windows helpers. AppServices.Create
 * derives every path from LauncherSettings.DefaultRoot, sets up one HttpClient with a base
 * address, user agent and 20-second timeout, and hands that same client to ApiClient. Images
 * decodes bitmaps from bytes, https URLs or pack resources into frozen images. Startup adds or
 * removes a per-user Run registry entry.
 */
using System.IO;
using System.Net.Http;
using System.Reflection;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Microsoft.Win32;
using AlriMex.Launcher.Core;

namespace AlriMex.Launcher;

public static class AppInfo
{
	public const string DefaultApi = "https://api.game-portal.example/";
	public const string WebUrl = "https://game-portal.example/";
	public const string ContactMail = "contact@game-portal.example";

	public const string UpdatePublicKey = "uPMVT8qQtgW9NLlZvNwri+ez+XLmhspnJVf1CIycSXA=";

	public static string Version
	{
		get { var v = typeof(AppInfo).Assembly.GetName().Version; return v is null ? "0.0.0" : $"{v.Major}.{v.Minor}.{v.Build}"; }
	}

	/// <summary>
	/// Empty string when the process path is unavailable.
	/// </summary>
	public static string ExePath => Environment.ProcessPath ?? "";
}

public sealed class AppServices
{
	public required HttpClient Http { get; init; }
	public required ApiClient Api { get; init; }
	public required LauncherSettings Settings { get; init; }
	public required string SettingsPath { get; init; }
	public required IHwidSource Hwid { get; init; }

	/// <summary>
	/// The Server folder sits beside the settings file; the null-forgiving operator relies on
	/// SettingsPath having a directory part, which Create ensures by combining it with the root.
	/// </summary>
	public string ServerDir => Path.Combine(Path.GetDirectoryName(SettingsPath)!, "Server");
	/// <summary>
	/// Relative Uri combine: if the base ends in a slash, "dl/" is appended; without the trailing
	/// slash, the last segment of the base would be replaced.
	/// </summary>
	public Uri DownloadBase => new(Api.BaseAddress!, "dl/");

	/// <summary>
	/// Keeps its own client with a 30-minute timeout, so the 20-second limit on the API client does
	/// not apply here.
	/// </summary>
	public GameInstaller Installer { get; } = new(new HttpClient { Timeout = TimeSpan.FromMinutes(30) });

	/// <summary>
	/// Re-reads the hardware source on every call; nothing is cached.
	/// </summary>
	public Dictionary<string, string> HwidHashes() => HwidBuilder.Build(Hwid.Read());

	public static AppServices Create(string? apiOverride)
	{
		var root = LauncherSettings.DefaultRoot;
		var settingsPath = Path.Combine(root, "launcher.json");
		// A non-null apiOverride replaces the default base address entirely.
		var http = new HttpClient { BaseAddress = new Uri(apiOverride ?? AppInfo.DefaultApi), Timeout = TimeSpan.FromSeconds(20) };
		http.DefaultRequestHeaders.UserAgent.ParseAdd("ZalveZo/" + AppInfo.Version);
		// Settings are loaded once here, and the session file lives next to launcher.json under
		// the same root.
		return new AppServices
		{
			Http = http,
			Api = new ApiClient(http, new DpapiSessionStore(Path.Combine(root, "session.bin"))),
			Settings = LauncherSettings.Load(settingsPath),
			SettingsPath = settingsPath,
			Hwid = new WindowsHwidSource()
		};
	}
}

/// <summary>Bitmap loading helpers: user images come from https URL strings, built-ins from pack URIs.</summary>
public static class Images
{
	/// <summary>
	/// Returns null instead of throwing on any decode failure; decodeWidth 0 keeps the natural
	/// size. OnLoad decodes during EndInit, so the stream is not needed afterwards, and Freeze lets
	/// other threads use the bitmap.
	/// </summary>
	public static ImageSource? FromBytes(byte[] bytes, int decodeWidth = 0)
	{
		try
		{
			var bmp = new BitmapImage();
			bmp.BeginInit();
			bmp.CacheOption = BitmapCacheOption.OnLoad;
			if (decodeWidth > 0) bmp.DecodePixelWidth = decodeWidth;
			bmp.StreamSource = new MemoryStream(bytes);
			bmp.EndInit();
			bmp.Freeze();
			return bmp;
		}
		catch (Exception) { return null; }
	}

	public static async Task<ImageSource?> FromUrlAsync(HttpClient http, string? url, int decodeWidth)
	{
		// Only absolute https URLs are fetched; empty, relative or http values return null without
		// sending a request.
		if (string.IsNullOrWhiteSpace(url) || !Uri.TryCreate(url, UriKind.Absolute, out var uri) || uri.Scheme != Uri.UriSchemeHttps)
		{
			return null;
		}

		try
		{
			// Network errors and timeouts return null, decode errors already return null inside
			// FromBytes, and any other exception propagates.
			return FromBytes(await http.GetByteArrayAsync(uri), decodeWidth);
		}
		catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
		{
			return null;
		}
	}

	/// <summary>
	/// No try/catch here, so a missing asset throws; the path is taken relative to the
	/// application's Assets resource folder.
	/// </summary>
	public static ImageSource? Pack(string relative, int decodeWidth = 0)
	{
		var bmp = new BitmapImage();
		bmp.BeginInit();
		bmp.CacheOption = BitmapCacheOption.OnLoad;
		if (decodeWidth > 0) bmp.DecodePixelWidth = decodeWidth;
		bmp.UriSource = new Uri("pack://application:,,,/Assets/" + relative, UriKind.Absolute);
		bmp.EndInit();
		bmp.Freeze();
		return bmp;
	}

}

public static class Startup
{
	private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";

	/// <summary>
	/// Does nothing if the Run key cannot be opened for writing.
	/// </summary>
	public static void Apply(bool enabled)
	{
		using var key = Registry.CurrentUser.OpenSubKey(RunKey, true);
		if (key is null)
		{
			return;
		}

		if (enabled)
		{
			// Quotes the executable path so spaces survive, and adds --minimized to the autostart
			// command line.
			key.SetValue("ZalveZo", $"\"{AppInfo.ExePath}\" --minimized");
		}
		else
		{
			// Passing false means no exception is thrown when the value is already absent.
			key.DeleteValue("ZalveZo", false);
		}
	}
}
