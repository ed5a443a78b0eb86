using HidSharp;

namespace SwitchDesk;

/// <summary>
/// A Logitech keyboard, mouse or receiver spoken to over HID++ 2.0 long reports: report id 0x11,
/// 20 bytes of device index, feature index, function and software id, then 16 parameter bytes.
/// </summary>
internal sealed class LogitechDevice : IDisposable
{
	private const byte LongReport = 0x11;
	private const byte SoftwareId = 0x0A;
	private const int Timeout = 1000;
	private const ushort DeviceNameType = 0x0005, ChangeHost = 0x1814;
	private static readonly int[] Receivers = [0xC52B, 0xC532, 0xC534, 0xC539, 0xC53A, 0xC53F, 0xC545, 0xC547, 0xC548];
	private static readonly string[] Types =
		["keyboard", "remote control", "numpad", "mouse", "trackpad", "trackball", "presenter", "receiver", "headset", "webcam"];

	private readonly HidDevice hid;
	private readonly HidStream stream;
	private readonly byte deviceIndex;
	private int? changeHostIndex;
	private bool identified;
	private string? reportedName, deviceType;

	private LogitechDevice(HidDevice hid, HidStream stream)
	{
		this.hid = hid;
		this.stream = stream;
		stream.ReadTimeout = Timeout;
		Pid = hid.ProductID.ToString("X4");
		Transport = hid.DevicePath.IndexOf("00001812-", StringComparison.OrdinalIgnoreCase) >= 0 ? "bluetooth-le"
			: Receivers.Contains(hid.ProductID) ? "receiver" : "usb";
		// A receiver passes reports on to its first paired device; a direct connection is index 0xFF.
		deviceIndex = Transport == "receiver" ? (byte)1 : (byte)0xFF;
	}

	/// <summary>Each Logitech HID++ interface that HidSharp lists, opened.</summary>
	public static List<LogitechDevice> OpenAll()
	{
		var result = new List<LogitechDevice>();
		foreach (var hid in DeviceList.Local.GetHidDevices(0x046D))
		{
			// The HID++ interface is the one whose reports carry the 20-byte long form.
			if (hid.GetMaxOutputReportLength() < 20 || hid.GetMaxInputReportLength() < 20) continue;
			if (hid.TryOpen(out HidStream stream)) result.Add(new LogitechDevice(hid, stream));
		}
		return result;
	}

	public string? Pid { get; }
	public string Transport { get; }
	public DeviceProfile? Profile => Profiles.FindDevice(Pid);

	/// <summary>True once the device answered the root feature's lookup, even to say a feature is absent.</summary>
	public bool AnsweredLookup { get; private set; }

	public string? ReportedName { get { Identify(); return reportedName; } }
	public string? DeviceType { get { Identify(); return deviceType; } }
	public string Name => ReportedName ?? Profile?.Name ?? SafeProductName() ?? "Logitech device " + Pid;

	public string Describe() => $"{Name} (PID {Pid}, {Transport}{(DeviceType is { } type ? ", " + type : "")})";

	/// <summary>The feature index of Change Host, or 0 when the device lacks it or did not answer.</summary>
	public int ChangeHostIndexOrZero() => changeHostIndex ??= FeatureIndex(ChangeHost);

	/// <summary>The current channel and the channel count, counted from 1; null without host switching.</summary>
	public (int Current, int Count)? GetChannel()
	{
		var index = ChangeHostIndexOrZero();
		if (index == 0) return null;
		var reply = Request((byte)index, 0, []) ?? throw new TimeoutException(Name + " did not answer");
		return (reply[1] + 1, reply[0]);
	}

	public (int Current, int Count)? GetChannelOrNull()
	{
		try { return GetChannel(); }
		catch (Exception e) when (e is IOException or TimeoutException or InvalidOperationException) { return null; }
	}

	/// <summary>Asks the device to move to a channel. It leaves at once, so no answer is awaited.</summary>
	public void SetChannel(int channel)
	{
		var index = ChangeHostIndexOrZero();
		if (index == 0) throw new InvalidOperationException(Name + " does not support host switching");
		Send((byte)index, 1, [(byte)(channel - 1)]);
	}

	public void Dispose() => stream.Dispose();

	private string? SafeProductName()
	{
		try { return hid.GetProductName(); }
		catch (Exception e) when (e is IOException or UnauthorizedAccessException or NotSupportedException) { return null; }
	}

	private void Identify()
	{
		if (identified) return;
		identified = true;
		try
		{
			var index = FeatureIndex(DeviceNameType);
			if (index == 0) return;
			var length = Request((byte)index, 0, [])?[0] ?? 0;
			var name = new System.Text.StringBuilder();
			while (name.Length < length && Request((byte)index, 1, [(byte)name.Length]) is { } part)
			{
				var chunk = System.Text.Encoding.UTF8.GetString(part, 0, Math.Min(16, length - name.Length)).TrimEnd('\0');
				if (chunk.Length == 0) break;
				name.Append(chunk);
			}
			reportedName = name.Length > 0 ? name.ToString() : null;
			var type = Request((byte)index, 2, [])?[0];
			deviceType = type is { } t && t < Types.Length ? Types[t] : null;
		}
		catch (Exception e) when (e is IOException or TimeoutException) { }
	}

	/// <summary>The root feature's getFeature: the index of a feature, 0 when absent or unanswered.</summary>
	private int FeatureIndex(ushort feature)
	{
		try
		{
			var reply = Request(0, 0, [(byte)(feature >> 8), (byte)feature]);
			if (reply == null) return 0;
			AnsweredLookup = true;
			return reply[0];
		}
		catch (Exception e) when (e is IOException or TimeoutException)
		{
			return 0;
		}
	}

	private void Send(byte feature, byte function, byte[] parameters)
	{
		var report = new byte[20];
		report[0] = LongReport;
		report[1] = deviceIndex;
		report[2] = feature;
		report[3] = (byte)(function << 4 | SoftwareId);
		parameters.CopyTo(report, 4);
		stream.Write(report);
	}

	/// <summary>The 16 parameter bytes of the answer, or null when the device reports an error or stays silent.</summary>
	private byte[]? Request(byte feature, byte function, byte[] parameters)
	{
		Send(feature, function, parameters);
		var deadline = DateTime.UtcNow.AddMilliseconds(Timeout);
		var buffer = new byte[Math.Max(20, hid.GetMaxInputReportLength())];
		while (DateTime.UtcNow < deadline)
		{
			int read;
			try { read = stream.Read(buffer, 0, buffer.Length); }
			catch (TimeoutException) { return null; }
			if (read < 20 || buffer[0] != LongReport || buffer[1] != deviceIndex) continue;
			// An error answer names the feature and function that failed in its next bytes.
			if (buffer[2] == 0xFF && buffer[3] == feature && buffer[4] == (byte)(function << 4 | SoftwareId)) return null;
			if (buffer[2] == feature && buffer[3] == (byte)(function << 4 | SoftwareId)) return buffer.Skip(4).Take(16).ToArray();
		}
		return null;
	}
}
