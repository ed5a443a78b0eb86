using System.Reflection;

namespace SwitchDesk.Tests;

/// <summary>The tray, the setup and Settings, driven as a user would, on the Xvfb display.</summary>
public sealed class UiTests
{
	private static IEnumerable<Control> All(Control root) => root.Controls.Cast<Control>().SelectMany(c => All(c).Prepend(c));

	private static T Find<T>(Control root, Func<T, bool> which) where T : Control => All(root).OfType<T>().First(which);

	private static void Pump(Func<bool> until)
	{
		for (var i = 0; i < 1500 && !until(); i++)
		{
			Application.DoEvents();
			Thread.Sleep(20);
		}
	}

	[Fact]
	public void SetupFindsTheDeskAndWritesTheConfig()
	{
		TestDesk.OnUiThread(() =>
		{
			new TestDesk();
			var config = new Config();
			using var hotkeys = new HotkeyWindow();
			using var setup = new SetupForm(config, hotkeys);
			setup.Show();
			Pump(() => All(setup).OfType<Label>().Any(l => l.Text.StartsWith("Missing something")));
			var next = Find<Button>(setup, b => b.Text == "Get started");
			next.PerformClick();
			// The catalog knows the Dell and both MX devices, so they start ticked.
			Assert.Equal(3, All(setup).OfType<CheckBox>().Count(c => c.Checked && c.AccessibleName != null));
			Find<CheckBox>(setup, c => c.AccessibleName == "Acme View 24").Checked = true;
			next.PerformClick();
			next.PerformClick(); // the first computer is this one, as the devices stand
			Assert.Equal("Ctrl+Alt+1", Find<HotkeyBox>(setup, b => b.Visible).Text);
			next.PerformClick();
			var saved = Config.Load();
			Assert.True(saved.SetupDone);
			Assert.Equal(4, saved.Devices.Count);
			var here = saved.Targets.Single();
			Assert.Equal("Ctrl+Alt+1", here.Hotkey);
			Assert.Equal(15, here.Positions[saved.Devices.Single(d => d.Name == "DELL U2720Q").Id]);
			Assert.Equal(17, here.Positions[saved.Devices.Single(d => d.Name == "Acme View 24").Id]);
		});
	}

	[Fact]
	public void SettingsRefusesABlankNameAndSavesAChange()
	{
		TestDesk.OnUiThread(() =>
		{
			new TestDesk();
			var config = TestDesk.TwoComputers();
			config.Save();
			var applied = 0;
			using var hotkeys = new HotkeyWindow();
			using var settings = new SettingsForm(config, hotkeys, 0, new SettingsHost(() => ("Not set up", null), () => { }, () => { }, () => applied++));
			settings.Show();
			Pump(() => All(settings).OfType<TextBox>().Any(t => t.AccessibleName == "Computer name" && t.Visible));
			var name = Find<TextBox>(settings, t => t.AccessibleName == "Computer name" && t.Text == "Laptop");
			var apply = Find<Button>(settings, b => b.Text == "Apply");
			name.Text = " ";
			apply.PerformClick();
			Assert.Contains(All(settings).OfType<Label>(), l => l.Text.Contains("A computer: give this computer a name."));
			Assert.Equal(0, applied);
			Assert.Equal("Laptop", Config.Load().Targets[1].Name);

			name.Text = "Work laptop";
			Find<ListBox>(settings, l => l.AccessibleName == "Sections").SelectedIndex = 2;
			Find<TextBox>(settings, t => t.AccessibleName == "Other computer").Text = "127.0.0.1";
			Find<Button>(settings, b => b.Text == "New key").PerformClick();
			apply.PerformClick();
			Assert.Equal(1, applied);
			var saved = Config.Load();
			Assert.Equal("Work laptop", saved.Targets[1].Name);
			Assert.Equal("127.0.0.1", saved.PeerHost);
			Assert.NotNull(ClipWire.ParseKey(saved.Key));
		});
	}

	/// <summary>Runs a test on the tray, made as the program makes it, for two computers with the shared clipboard and its shortcuts set up.</summary>
	private static void OnTray(Action<TestDesk, TrayContext> test)
	{
		TestDesk.OnUiThread(() =>
		{
			var desk = new TestDesk();
			var config = TestDesk.TwoComputers();
			config.PeerHost = "127.0.0.1";
			config.Key = Convert.ToBase64String(new byte[32].Select((_, i) => (byte)i).ToArray());
			config.CopyHotkey = "Ctrl+Alt+C";
			config.PasteHotkey = "Ctrl+Alt+V";
			config.Save();
			var tray = new TrayContext();
			try { test(desk, tray); }
			finally { tray.ExitThread(); }
		});
	}

	private static object Field(TrayContext tray, string name) => typeof(TrayContext).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(tray)!;

	/// <summary>A shortcut, as Windows reports it: WM_HOTKEY with the id it was registered under.</summary>
	private static void Press(TrayContext tray, int id)
	{
		var hotkeys = Field(tray, "hotkeys");
		var press = Message.Create(((Control)hotkeys).Handle, 0x0312, (IntPtr)id, IntPtr.Zero);
		typeof(HotkeyWindow).GetMethod("WndProc", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(hotkeys, [press]);
	}

	[Fact]
	public void TrayMenuSwitchesAndSharesTheWindowsClipboard()
	{
		OnTray((desk, tray) =>
		{
			var menu = (ContextMenuStrip)Field(tray, "menu");
			var items = menu.Items.OfType<ToolStripMenuItem>().ToList();
			Assert.Equal(["Switch to Desktop", "Switch to Laptop"], items.Where(i => i.Text.StartsWith("Switch")).Select(i => i.Text));
			Assert.Equal("Ctrl+Alt+2", items[1].ShortcutKeyDisplayString);

			items[1].PerformClick();
			Pump(() => desk.Text.Contains("monitor ACM 0042 18"));
			Assert.Contains("device B35B keyboard 2 3", desk.Text);

			Press(tray, 1); // Desktop's shortcut
			Pump(() => desk.Text.Contains("monitor ACM 0042 17"));
			Assert.Contains("device B35B keyboard 1 3", desk.Text);

			// Another app copies; "Send Windows Clipboard to Shared" takes it, and the tray's own listener holds it.
			File.WriteAllText(desk.File + ".clipboard", "from another app");
			items.Single(i => i.Text == "Send Windows Clipboard to Shared").PerformClick();
			Pump(() => items.Any(i => i.Text == "Shared clipboard: 16 characters"));
			Assert.Contains(items, i => i.Text == "Shared clipboard: 16 characters");
			items.Single(i => i.Text == "Show Shared Clipboard…").PerformClick();
			var window = Application.OpenForms.OfType<ClipboardForm>().Single();
			Assert.Contains(All(window).OfType<TextBox>(), t => t.Text == "from another app");
			window.Close();

			var startup = items.Single(i => i.Text == "Start with Windows");
			var was = Startup.Enabled;
			startup.PerformClick();
			Assert.Equal((!was, !was), (Startup.Enabled, startup.Checked));
		});
	}

	[Fact]
	public void CopyAndPasteShortcutsBorrowTheWindowsClipboard()
	{
		OnTray((desk, tray) =>
		{
			var clipboard = desk.File + ".clipboard";
			File.WriteAllText(clipboard, "the user's own copy");
			File.WriteAllText(desk.File + ".selection", "line one\nline two");
			var slot = (SharedSlot)Field(tray, "slot");

			// The copy shortcut: Ctrl+C to the app with the focus, and what it copied into the shared clipboard.
			Press(tray, 0x1001);
			Pump(() => !(bool)Field(tray, "clipBusy"));
			Assert.Equal("line one\nline two", slot.Value.Text);
			Assert.Equal("the user's own copy", File.ReadAllText(clipboard));

			// The paste shortcut: the shared text on the Windows clipboard for a Ctrl+V, then the user's copy again.
			Press(tray, 0x1002);
			Pump(() => !(bool)Field(tray, "clipBusy"));
			Assert.Equal("line one\r\nline two", File.ReadAllText(desk.File + ".pasted"));
			Assert.Equal("the user's own copy", File.ReadAllText(clipboard));
		});
	}
}
