/*
 * Runs the program's Main through TestDesk.Run against the Standard desk file and a config from
 * TwoComputers, then checks exit codes, standard output and standard error. The exit codes seen
 * are 0 for success, 1 when some device could not be moved, and 2 for an unknown target or unknown
 * arguments. The switch test also reads the desk file back, so it can see which inputs and
 * channels Main wrote.
 */
namespace SwitchDesk.Tests;

/// <summary>The command line's jobs, through Program.Main, against the stand-in desk.</summary>
public sealed class CommandTests
{
	[Fact]
	public void VersionListAndUsage()
	{
		new TestDesk();
		TestDesk.TwoComputers().Save();
		Assert.Equal("SwitchDesk 1.2", TestDesk.Run("--version").Out.Trim());
		var list = TestDesk.Run("--list");
		// Each target lists its positions in the order of config.Devices: monitors as inputs,
		// other devices as channels.
		Assert.Contains("Desktop [Ctrl+Alt+1]: Dell input 15, Acme input 17, MX Keys channel 1", list.Out);
		Assert.Contains("Laptop [Ctrl+Alt+2]", list.Out);
		var unknown = TestDesk.Run("--switch", "nope");
		Assert.Equal(2, unknown.Code);
		// An unknown target is a usage error, and the message also lists the known targets.
		Assert.Contains("Unknown target \"nope\". Known targets:", unknown.Error);
		Assert.Contains("Laptop", unknown.Error);
		var usage = TestDesk.Run("--frobnicate");
		Assert.Equal(2, usage.Code);
		Assert.StartsWith("Usage: SwitchDesk", usage.Error);
	}

	[Fact]
	public void StatusReadsMonitorsAndChannels()
	{
		new TestDesk();
		TestDesk.TwoComputers().Save();
		var status = TestDesk.Run("--status").Out;
		// Each current input and channel comes from the desk file's fourth field; "1 of 3" pairs
		// it with the fifth field, the channel count.
		Assert.Contains("Monitor DELL U2720Q (DEL-A0B1): input 15 (DisplayPort)", status);
		Assert.Contains("Monitor Acme View 24 (ACM-0042): input 17 (HDMI 1?)", status);
		Assert.Contains("MX Keys (PID B35B, bluetooth-le, keyboard): channel 1 of 3", status);
		// PID C52B has 0 channels, so the device never offers 0x1814, and its 0xC5 high byte gives
		// it the receiver path.
		Assert.Contains("M185 (PID C52B, receiver, mouse): no host switching", status);
	}

	[Fact]
	public void SwitchMovesEverythingAndReadsBack()
	{
		var desk = new TestDesk();
		TestDesk.TwoComputers().Save();
		var result = TestDesk.Run("--switch", "laptop");
		Assert.Equal(0, result.Code);
		Assert.Contains("MX Keys: moved from channel 1 to channel 2", result.Out);
		Assert.Contains("Dell: set to input 27, was on 15, reads back 27", result.Out);
		Assert.Contains("Acme: set to input 18, was on 17, reads back 18", result.Out);
		Assert.Contains("Switched to Laptop.", result.Out);
		// The fourth field of the first monitor's line is now 27; the trailing space keeps the
		// match off the input list that follows.
		Assert.Contains("monitor DEL A0B1 27 ", desk.Text);
		// The mouse's line was rewritten to channel 2 by the Channel setter, so the next run
		// starts from there.
		Assert.Contains("device B023 mouse 2 3", desk.Text);
		Assert.Contains("input 18", TestDesk.Run("--status").Out);
	}

	[Fact]
	public void SwitchReportsWhatCannotMove()
	{
		new TestDesk();
		var config = TestDesk.TwoComputers();
		// XYZ-0001 matches no desk line, C52B has no channels, and target Odd asks the 3-channel
		// keyboard for channel 5.
		config.Devices.Add(new DeskDevice { Id = "gone", Name = "Ghost", Match = "XYZ-0001", IsMonitor = true });
		config.Devices.Add(new DeskDevice { Id = "r", Name = "M185", Match = "C52B" });
		config.Targets.Add(new Target { Name = "Odd", Positions = new() { ["k"] = 5, ["gone"] = 15, ["r"] = 2, ["mo"] = 1 } });
		config.Save();
		var result = TestDesk.Run("--switch", "Odd");
		// Failures go to standard error with exit code 1, while the mouse's "already there" line
		// goes to standard output.
		Assert.Equal(1, result.Code);
		Assert.Contains("MX Keys: has no channel 5", result.Error);
		Assert.Contains("Ghost: not attached", result.Error);
		Assert.Contains("M185: does not support host switching", result.Error);
		// Already there is said, and is no failure.
		Assert.Contains("MX Master 3: already there, on channel 1", result.Out);
	}

	[Fact]
	public void DetectDraftsProfilesForUnknownHardware()
	{
		new TestDesk();
		var config = TestDesk.TwoComputers();
		// The second monitor is given the first monitor's profile id.
		config.Devices[1].Profile = "dell-u2720q";
		config.Save();
		var detect = TestDesk.Run("--detect").Out;
		Assert.Contains("Known profiles: 1 monitors, 2 devices, never checked for new ones", detect);
		Assert.Contains("Monitor 1: DELL U2720Q   EDID DEL-A0B1   device \\\\.\\DISPLAY1   profile: dell-u2720q", detect);
		// The second monitor's desk inputs 15, 16, 17 and 18 are printed in hex, then again in
		// decimal.
		Assert.Contains("inputs from capabilities: 0F 10 11 12  (decimal 15, 16, 17, 18)", detect);
		// The Acme's profile was chosen in Settings, so it is named as such, and it still gets a draft.
		Assert.Contains("profile: dell-u2720q (chosen in Settings)", detect);
		Assert.Contains("\"edidProduct\": \"0042\"", detect);
		// Feature index 9 is what the launcher's device stream answers when the root feature is
		// asked for 0x1814.
		Assert.Contains("Change Host feature index 0x09, channel 1 of 3", detect);
		Assert.Contains("no host switching (feature 0x1814 not present", detect);
		// Carriage returns are stripped so that the multi-line JSON matches whatever line endings
		// are used; the receiver's PID appears in a draft, the keyboard's does not.
		Assert.Contains("\"pids\": [\n      \"C52B\"", detect.Replace("\r", ""));
		Assert.DoesNotContain("\"B35B\"", detect);
	}
}
