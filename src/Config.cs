using System.Text;
using System.Text.Json;

namespace SwitchDesk;

internal static class App
{
	public const string Version = "1.2";
}

/// <summary>What the Windows Forms source generator writes on newer .NET; net48 has to say it itself.</summary>
internal static class ApplicationConfiguration
{
	public static void Initialize()
	{
		Application.EnableVisualStyles();
		Application.SetCompatibleTextRenderingDefault(false);
	}
}

/// <summary>One computer on the desk: its shortcut and where each desk device goes for it.</summary>
internal sealed class Target
{
	public string Name { get; set; } = "";
	public string? Hotkey { get; set; }

	/// <summary>Monitor input or Easy-Switch channel, keyed by DeskDevice.Id; a device without an entry stays put.</summary>
	public Dictionary<string, int> Positions { get; set; } = new();
}

/// <summary>A monitor or Logitech device that the desk switches.</summary>
internal sealed class DeskDevice
{
	public string Id { get; set; } = "";
	public string Name { get; set; } = "";

	/// <summary>Monitor: EDID maker-product, or its label. Logitech: the product id, or its name. Empty matches any.</summary>
	public string Match { get; set; } = "";

	/// <summary>The monitor profile id chosen in Settings, for a monitor the catalog does not recognise.</summary>
	public string? Profile { get; set; }

	public bool IsMonitor { get; set; }

	public bool Matches(LogitechDevice device) => Match.Length == 0
		|| string.Equals(Match, device.Pid, StringComparison.OrdinalIgnoreCase)
		|| string.Equals(Match, device.Name, StringComparison.OrdinalIgnoreCase);
}

/// <summary>The settings, one JSON file in Folder, and the log beside it.</summary>
internal sealed class Config
{
	public static string Folder { get; } =
		Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "SwitchDesk");

	private static string FilePath => Path.Combine(Folder, "config.json");
	private static readonly object LogGate = new();

	public List<Target> Targets { get; set; } = [];
	public List<DeskDevice> Devices { get; set; } = [];
	public bool SetupDone { get; set; }
	public bool AutoUpdateProfiles { get; set; } = true;
	public DateTime? ProfilesChecked { get; set; }
	public string Theme { get; set; } = "light";
	public string? CopyHotkey { get; set; }
	public string? PasteHotkey { get; set; }
	public string? ShareHotkey { get; set; }
	public string? PeerHost { get; set; }

	/// <summary>The shared clipboard's AES-256 key in base64, the same on both computers.</summary>
	public string? Key { get; set; }

	public static Config Load()
	{
		try
		{
			if (File.Exists(FilePath))
				return JsonSerializer.Deserialize<Config>(File.ReadAllText(FilePath), Profiles.Json) ?? new Config();
		}
		catch (Exception e) when (e is IOException or JsonException or UnauthorizedAccessException)
		{
			Log("Config unreadable, starting afresh: " + e.Message);
		}
		return new Config();
	}

	public void Save()
	{
		Directory.CreateDirectory(Folder);
		// Written beside the file and moved over it, so a crash never leaves half a config.
		var temporary = FilePath + ".new";
		File.WriteAllText(temporary, JsonSerializer.Serialize(this, Profiles.Json));
		if (File.Exists(FilePath)) File.Delete(FilePath);
		File.Move(temporary, FilePath);
	}

	public static void Log(string message)
	{
		try
		{
			lock (LogGate)
			{
				Directory.CreateDirectory(Folder);
				File.AppendAllText(Path.Combine(Folder, "switchdesk.log"),
					$"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {message}{Environment.NewLine}");
			}
		}
		catch (IOException) { } // a log that cannot be written never stops a switch
	}

	/// <summary>Lower-case letters and digits, each other run of characters one hyphen: "Dell U2720Q" gives "dell-u2720q".</summary>
	public static string Slug(string text)
	{
		var slug = new StringBuilder();
		foreach (var c in text.ToLowerInvariant())
		{
			if (char.IsLetterOrDigit(c) && c < 128) slug.Append(c);
			else if (slug.Length > 0 && slug[slug.Length - 1] != '-') slug.Append('-');
		}
		return slug.ToString().Trim('-');
	}

	/// <summary>The monitor's own profile, else the one chosen in Settings for the desk device that is this monitor.</summary>
	public MonitorProfile? ProfileFor(MonitorInfo monitor) => monitor.Profile
		?? Profiles.FindMonitor(Devices.FirstOrDefault(d => d.IsMonitor && d.Profile != null && monitor.Matches(d.Match))?.Profile);

	public Target? FindTarget(string name) =>
		Targets.FirstOrDefault(t => string.Equals(t.Name.Trim(), name.Trim(), StringComparison.OrdinalIgnoreCase));

	public string DescribeTargets()
	{
		if (Targets.Count == 0) return "  (none yet: run the setup from the tray icon)";
		return string.Join(Environment.NewLine, Targets.Select(t =>
			$"  {t.Name} [{t.Hotkey ?? "no shortcut"}]: " + (Devices.Any(d => t.Positions.ContainsKey(d.Id))
				? string.Join(", ", Devices.Where(d => t.Positions.ContainsKey(d.Id))
					.Select(d => $"{d.Name} {(d.IsMonitor ? "input" : "channel")} {t.Positions[d.Id]}"))
				: "moves nothing")));
	}
}
