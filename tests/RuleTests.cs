/*
 * Tests the rules the jobs rely on, without driving the UI: shortcut text, the shortcut problem
 * check, capabilities-string parsing, desk draft checks and profile choice. The shortcut check
 * runs in TestDesk.OnUiThread with two HotkeyWindow instances, one for the program and one for
 * another app. The draft and profile tests construct a TestDesk first. The draft is then built
 * from the two-computer config and a scan of that desk.
 */
namespace SwitchDesk.Tests;

/// <summary>The rules that the jobs rest on: shortcuts, capabilities strings, the desk draft and profile choice.</summary>
public sealed class RuleTests
{
	[Fact]
	public void ShortcutTextBothWays()
	{
		// Parse ignores case, spaces and modifier order, and maps a digit to its D key; Format
		// always writes Ctrl, Alt, Shift in that order.
		Assert.Equal(Keys.Control | Keys.Alt | Keys.D1, Hotkey.Parse("Ctrl+Alt+1"));
		Assert.Equal(Keys.Control | Keys.Shift | Keys.F5, Hotkey.Parse(" control + shift + f5 "));
		Assert.Equal("Ctrl+Alt+Shift+K", Hotkey.Format(Hotkey.Parse("Shift+Alt+Ctrl+K")));
		Assert.Equal("Ctrl+Alt+2", Hotkey.Format(Keys.Control | Keys.Alt | Keys.D2));
		// Null, modifiers alone, two main keys or an unknown key name all parse to Keys.None.
		Assert.Equal(Keys.None, Hotkey.Parse(null));
		Assert.Equal(Keys.None, Hotkey.Parse("Ctrl+Alt"));
		Assert.Equal(Keys.None, Hotkey.Parse("Ctrl+A+B"));
		Assert.Equal(Keys.None, Hotkey.Parse("Ctrl+Banana"));
	}

	[Fact]
	public void ShortcutRule()
	{
		TestDesk.OnUiThread(() =>
		{
			using var mine = new HotkeyWindow();
			using var other = new HotkeyWindow();
			var used = new List<Keys>();
			var check = new HotkeyCheck(mine, () => used);
			// Keys.None is an unset shortcut, so it has no problem.
			Assert.Null(check.Problem(Keys.None));
			Assert.Equal("needs two of Ctrl, Alt, Shift plus one more key", check.Problem(Keys.Control | Keys.D1));
			// ShiftKey counts as a modifier, not as the one more key.
			Assert.Equal("needs two of Ctrl, Alt, Shift plus one more key", check.Problem(Keys.Control | Keys.Alt | Keys.ShiftKey));
			var keys = Keys.Control | Keys.Alt | Keys.D7;
			// Two equal entries give "used twice"; removing one clears the problem.
			used.AddRange([keys, keys]);
			Assert.Equal("used twice", check.Problem(keys));
			used.RemoveAt(0);
			Assert.Null(check.Problem(keys));
			Assert.True(other.Register(1, keys));
			Assert.Equal("taken by another app", check.Problem(keys));
			// The other window must unregister before this program's window can register the same
			// keys.
			other.UnregisterAll();
			// The program's own shortcut is not taken from itself.
			Assert.True(mine.Register(1, keys));
			Assert.Null(check.Problem(keys));
		});
	}

	[Fact]
	public void CapabilitiesString()
	{
		// Inputs come from code 60 inside vcp, read as hex: 0F 11 1B gives 15, 17, 27.
		Assert.Equal([15, 17, 27], MonitorControl.InputsFromCapabilities("(prot(monitor)vcp(02 14(05 08 0B) 60(0F 11 1B) AC)model(U2720Q))"));
		// Without spaces the codes are read two hex digits at a time, so 01030F gives 1, 3, 15.
		Assert.Equal([1, 3, 15], MonitorControl.InputsFromCapabilities("(vcp(0210126014(01)60(01030F)AC))"));
		// A 60 outside vcp, here under cmds, adds no inputs.
		Assert.Empty(MonitorControl.InputsFromCapabilities("(prot(monitor)vcp(02 10 12)cmds(60(0F)))"));
		Assert.Equal("U2720Q", MonitorControl.ModelFromCapabilities("(prot(monitor)model( U2720Q )vcp(60(0F)))"));
		Assert.Null(MonitorControl.ModelFromCapabilities("(prot(monitor))"));
	}

	private static DeskDraft Draft()
	{
		// The scan below reads the desk this TestDesk sets up.
		new TestDesk();
		var draft = new DeskDraft(TestDesk.TwoComputers());
		draft.SetFound(Desk.Scan(new Config()));
		return draft;
	}

	[Fact]
	public void DraftProblems()
	{
		var draft = Draft();
		var (desktop, laptop) = (draft.Targets[0], draft.Targets[1]);
		Assert.Null(draft.Problem(desktop));
		laptop.Name = "  ";
		Assert.Equal("give this computer a name", draft.Problem(laptop));
		// Name matching ignores case, so "DESKTOP" clashes with Desktop.
		laptop.Name = "DESKTOP";
		Assert.Equal("another computer has the same name", draft.Problem(laptop));
		laptop.Name = "Laptop";
		laptop.Positions = new(desktop.Positions);
		Assert.Equal("it moves the devices to the same places as Desktop", draft.Problem(laptop));
		laptop.Positions.Clear();
		Assert.Equal("choose where at least one device goes", draft.Problem(laptop));
	}

	[Fact]
	public void DraftKnowsWhichComputerIsHere()
	{
		var draft = Draft();
		Assert.True(draft.IsHere(draft.Targets[0]));
		Assert.False(draft.IsHere(draft.Targets[1]));
		Assert.False(draft.IsHere(new Target { Name = "Nothing" }));
		// A new first computer is this one, filled from where the devices are.
		draft.Targets.Clear();
		var made = draft.AddTarget();
		Assert.True(draft.IsHere(made));
		Assert.Equal("DisplayPort · HDMI 1? · Channel 1 · Channel 1", draft.Short(made));
		// A device taken off the desk leaves no position behind.
		draft.Devices.RemoveAt(0);
		var config = new Config();
		draft.Apply(config);
		Assert.DoesNotContain("m1", config.Targets[0].Positions.Keys);
	}

	[Fact]
	public void ProfileChosenInSettings()
	{
		new TestDesk();
		var config = TestDesk.TwoComputers();
		var monitors = MonitorControl.Open();
		try
		{
			Assert.Equal("dell-u2720q", config.ProfileFor(monitors[0])!.Id); // matched by the monitor itself
			// With no match from the monitor, the device's Profile setting chooses the profile.
			Assert.Null(config.ProfileFor(monitors[1]));
			config.Devices[1].Profile = "dell-u2720q";
			Assert.Equal("dell-u2720q", config.ProfileFor(monitors[1])!.Id);
		}
		finally { MonitorControl.Close(monitors); }
	}
}
