namespace SwitchDesk;

// The shapes of the JSON files in profiles/ and of the site's index.json.

internal sealed class MonitorProfile
{
	public string Id { get; set; } = "";
	public string Brand { get; set; } = "";
	public string Name { get; set; } = "";
	public MonitorMatch Match { get; set; } = new();
	public List<InputName> Inputs { get; set; } = [];
	public string Notes { get; set; } = "";
	public Tested? Tested { get; set; }
	public string Contributor { get; set; } = "";

	public string? InputName(int value) => Inputs.FirstOrDefault(i => i.Value == value)?.Name;
}

internal sealed class MonitorMatch
{
	public string EdidManufacturer { get; set; } = "";
	public string EdidProduct { get; set; } = "";
	public List<string> ModelStrings { get; set; } = [];
}

internal sealed class InputName
{
	public int Value { get; set; }
	public string Name { get; set; } = "";
}

internal sealed class DeviceProfile
{
	/// <summary>Product ids in hex, as LogitechDevice.Pid gives them.</summary>
	public List<string> Pids { get; set; } = [];
	public string Name { get; set; } = "";
	public string Type { get; set; } = "";
	public List<string> Transports { get; set; } = [];
	public int? ChangeHostFeatureIndex { get; set; }
	public int? Channels { get; set; }
	public Tested? Tested { get; set; }
}

internal sealed class Tested
{
	public bool Windows { get; set; }
	public bool Macos { get; set; }
}

internal sealed class ProfileIndex
{
	public List<ProfileEntry> Monitors { get; set; } = [];
	public List<ProfileEntry> Devices { get; set; } = [];
}

internal sealed class ProfileEntry
{
	/// <summary>The path under profiles/, such as "monitors/dell-u2720q.json".</summary>
	public string File { get; set; } = "";
	public string Sha256 { get; set; } = "";
}
