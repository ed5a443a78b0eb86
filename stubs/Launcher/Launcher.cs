// Stand-in for Logitech devices, not part of SwitchDesk. HidSharp finds only hidraw devices on
// Linux, and these machines have none, so this launcher puts stand-in HID++ 2.0 devices, read from
// the desk file (SWITCHDESK_DESK), into HidSharp's DeviceList.Local and then calls SwitchDesk's own
// Main with its arguments. Each stand-in answers the root feature, 0x0005 (name and type) and,
// when it has channels, 0x1814 (Change Host); a channel it is set to is written back to the file.
//
// Desk file lines:  device <pid> <type> <channel> <channels, 0 without Change Host> <name...>
using System.Reflection;
using HidSharp;

namespace SwitchDesk.Launcher;

internal static class Launcher
{
	[STAThread]
	private static int Main(string[] args)
	{
		typeof(DeviceList).GetField("<Local>k__BackingField", BindingFlags.NonPublic | BindingFlags.Static)!
			.SetValue(null, new DeskDeviceList(Environment.GetEnvironmentVariable("SWITCHDESK_DESK") ?? ""));
		var main = Assembly.Load("SwitchDesk").EntryPoint!;
		try
		{
			return (int)main.Invoke(null, [args])!;
		}
		catch (TargetInvocationException e) when (e.InnerException != null)
		{
			System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(e.InnerException).Throw();
			throw;
		}
	}
}

/// <summary>The desk file's device lines, read afresh on every listing.</summary>
internal sealed class DeskDeviceList(string path) : DeviceList
{
	public override bool AreDriversBeingInstalled => false;

	public override IEnumerable<Device> GetAllDevices()
	{
		if (!File.Exists(path)) return [];
		return File.ReadAllLines(path).Select((line, number) => (Fields: line.Split([' '], 6, StringSplitOptions.RemoveEmptyEntries), number))
			.Where(l => l.Fields.Length == 6 && l.Fields[0] == "device")
			.Select(l => new StandInDevice(path, l.number, l.Fields)).ToList();
	}
}

internal sealed class StandInDevice : HidDevice
{
	public readonly string Path, Name, Type;
	public readonly int Line, Pid, Channels;

	public StandInDevice(string path, int line, string[] fields)
	{
		Path = path;
		Line = line;
		Pid = Convert.ToInt32(fields[1], 16);
		Type = fields[2];
		Channels = int.Parse(fields[4]);
		Name = fields[5].Trim();
	}

	public override int ProductID => Pid;
	public override int VendorID => 0x046D;
	public override int ReleaseNumberBcd => 0x0100;
	// A Bluetooth LE device's path names the HID service; 0xC5xx products are receivers.
	public override string DevicePath => (Pid >> 8) == 0xC5 ? $"standin-usb-vid_046d&pid_{Pid:x4}-{Line}"
		: $"standin-{{00001812-0000-1000-8000-00805f9b34fb}}_dev_vid&02046d_pid&{Pid:x4}-{Line}";
	public override string GetFileSystemName() => DevicePath;
	public override string GetFriendlyName() => Name;
	public override string GetManufacturer(GetStringFlags flags) => "Logitech";
	public override string GetProductName(GetStringFlags flags) => Name;
	public override string GetSerialNumber(GetStringFlags flags) => Line.ToString();
	public override int GetMaxInputReportLength() => 20;
	public override int GetMaxOutputReportLength() => 20;
	public override int GetMaxFeatureReportLength() => 0;
	protected override DeviceStream OpenDeviceDirectly(OpenConfiguration openConfig) => new StandInStream(this);

	/// <summary>The channel the desk file holds now, so that one run's switch is the next run's state.</summary>
	public int Channel
	{
		get => int.Parse(File.ReadAllLines(Path)[Line].Split([' '], 6, StringSplitOptions.RemoveEmptyEntries)[3]);
		set
		{
			var lines = File.ReadAllLines(Path);
			var fields = lines[Line].Split([' '], 6, StringSplitOptions.RemoveEmptyEntries);
			fields[3] = value.ToString();
			lines[Line] = string.Join(" ", fields);
			File.WriteAllLines(Path, lines);
		}
	}
}

/// <summary>Answers HID++ 2.0 long reports the way a device does, one answer per request.</summary>
internal sealed class StandInStream(StandInDevice device) : HidStream(device)
{
	private const int NameType = 2, ChangeHost = 9;
	private static readonly string[] Types = ["keyboard", "remote", "numpad", "mouse", "trackpad", "trackball", "presenter", "receiver"];
	private readonly Queue<byte[]> answers = new();

	public override int ReadTimeout { get; set; } = 1000;
	public override int WriteTimeout { get; set; } = 1000;
	public override void GetFeature(byte[] buffer, int offset, int count) => throw new NotSupportedException();
	public override void SetFeature(byte[] buffer, int offset, int count) => throw new NotSupportedException();
	public override void Flush() { }

	public override int Read(byte[] buffer, int offset, int count)
	{
		lock (answers)
		{
			if (answers.Count == 0) Monitor.Wait(answers, ReadTimeout);
			if (answers.Count == 0) throw new TimeoutException("The stand-in device did not answer.");
			var answer = answers.Dequeue();
			Array.Copy(answer, 0, buffer, offset, Math.Min(count, answer.Length));
			return Math.Min(count, answer.Length);
		}
	}

	public override void Write(byte[] buffer, int offset, int count)
	{
		var request = buffer.Skip(offset).Take(count).ToArray();
		if (request.Length < 20 || request[0] != 0x11) return;
		byte feature = request[2], function = (byte)(request[3] >> 4);
		var p = request.Skip(4).ToArray();
		byte[]? values = (feature, function) switch
		{
			(0, 0) => [(byte)((p[0] << 8 | p[1]) switch { 0x0005 => NameType, 0x1814 when device.Channels > 0 => ChangeHost, _ => 0 })],
			(NameType, 0) => [(byte)device.Name.Length],
			(NameType, 1) => System.Text.Encoding.ASCII.GetBytes(device.Name.Substring(Math.Min(p[0], device.Name.Length))).Take(16).ToArray(),
			(NameType, 2) => [(byte)Math.Max(0, Array.IndexOf(Types, device.Type))],
			(ChangeHost, 0) when device.Channels > 0 => [(byte)device.Channels, (byte)(device.Channel - 1)],
			_ => null,
		};
		if (feature == ChangeHost && function == 1 && device.Channels > 0)
		{
			// The device leaves for the new host at once and sends no answer.
			if (p[0] < device.Channels) device.Channel = p[0] + 1;
			return;
		}
		var answer = new byte[20];
		answer[0] = 0x11;
		answer[1] = request[1];
		if (values == null)
		{
			// HID++ 2.0 error: 0xFF, the feature and function asked for, then the error code.
			answer[2] = 0xFF;
			answer[3] = feature;
			answer[4] = request[3];
			answer[5] = 0x06;
		}
		else
		{
			answer[2] = feature;
			answer[3] = request[3];
			values.CopyTo(answer, 4);
		}
		lock (answers)
		{
			answers.Enqueue(answer);
			Monitor.PulseAll(answers);
		}
	}
}
