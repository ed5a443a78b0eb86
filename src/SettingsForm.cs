using System.Security.Cryptography;

namespace SwitchDesk;

/// <summary>What Settings needs from the tray: the shared clipboard's state, starting and showing it, and a call once a change is saved.</summary>
internal sealed record SettingsHost(Func<(string Text, bool? Ok)> ClipState, Action StartClipboard, Action ShowClipboard, Action Applied);

/// <summary>Everything the setup leaves to later: the desk, the clipboard shortcuts, the shared clipboard and the look.</summary>
internal sealed class SettingsForm : Form
{
	private static readonly string[] Sections = ["Desk", "Shortcuts", "Shared clipboard", "General"];
	private readonly Config config;
	private readonly SettingsHost host;
	private readonly DeskDraft draft;
	private readonly HotkeyCheck check;
	private readonly ComputerGrid grid;
	private readonly TableLayoutPanel devices = new() { ColumnCount = 4, AutoSize = true };
	private readonly ListBox nav = new() { Dock = DockStyle.Fill, BorderStyle = BorderStyle.None, IntegralHeight = false, AccessibleName = "Sections" };
	private readonly Panel content = new() { Dock = DockStyle.Fill };
	private readonly List<Control> pages = [];
	private readonly List<(string Name, HotkeyBox Box, Label Status)> clipKeys = [];
	private readonly TextBox peerBox = new() { AccessibleName = "Other computer" };
	private readonly TextBox keyBox = new() { AccessibleName = "Key" };
	private readonly Label clipState = Ui.Text("");
	private readonly Label problems;
	private readonly CheckBox autoUpdate = new() { Text = "Update hardware profiles automatically", AutoSize = true };
	private readonly ComboBox theme = new() { DropDownStyle = ComboBoxStyle.DropDownList, AccessibleName = "Theme" };
	private readonly ToolTip tip = new();

	public SettingsForm(Config config, HotkeyWindow hotkeys, int? section, SettingsHost host)
	{
		this.config = config;
		this.host = host;
		draft = new DeskDraft(config);
		check = new HotkeyCheck(hotkeys, () => draft.Targets.Select(t => Hotkey.Parse(t.Hotkey)).Concat(clipKeys.Select(k => k.Box.Value)));
		grid = new ComputerGrid(draft, check);

		Text = "SwitchDesk settings";
		Icon = AppIcon.Window;
		Theme.Style(this);
		StartPosition = FormStartPosition.CenterScreen;
		ClientSize = new Size(Ui.S(this, 1000), Ui.S(this, 600));
		MinimumSize = new Size(Ui.S(this, 640), Ui.S(this, 420));
		problems = Ui.Text("", Ui.S(this, 560));
		problems.ForeColor = Theme.Warn;
		problems.Anchor = AnchorStyles.Left;

		pages.Add(DeskPage());
		pages.Add(ShortcutsPage());
		pages.Add(ClipboardPage());
		pages.Add(GeneralPage());
		foreach (var page in pages) content.Controls.Add(page);

		nav.Items.AddRange(Sections);
		nav.ItemHeight = Ui.S(this, 28);
		nav.BackColor = Theme.Back;
		nav.SelectedIndexChanged += (_, _) => ShowSection(nav.SelectedIndex);

		var apply = Ui.Primary("Apply");
		apply.Click += (_, _) => Apply();
		var close = Ui.Button("Close");
		close.Click += (_, _) => Close();
		close.Margin = new Padding(8, 0, 0, 0);
		var bottom = new TableLayoutPanel { Dock = DockStyle.Bottom, AutoSize = true, ColumnCount = 3, Padding = new Padding(16, 10, 16, 14) };
		bottom.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
		bottom.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
		bottom.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
		bottom.Controls.Add(problems);
		bottom.Controls.Add(apply);
		bottom.Controls.Add(close);

		var main = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, Padding = new Padding(12, 12, 12, 0) };
		main.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, Ui.S(this, 170)));
		main.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
		main.Controls.Add(nav);
		main.Controls.Add(content);
		Controls.Add(main);
		Controls.Add(bottom);
		Load += (_, _) => nav.SelectedIndex = Math.Max(0, Math.Min(section ?? 0, Sections.Length - 1));
	}

	/// <summary>True when the form closed itself to be shown again, on Section, such as after a theme change.</summary>
	public bool Reopen { get; private set; }
	public int Section { get; private set; }
	/// <summary>True when the user asked for the setup to run again.</summary>
	public bool RunSetup { get; private set; }

	private void ShowSection(int index)
	{
		if (index < 0) return;
		Section = index;
		for (var i = 0; i < pages.Count; i++) pages[i].Visible = i == index;
		if (index == 0) RebuildDesk();
		if (index == 2) ShowClipState();
	}

	private static FlowLayoutPanel Page(string heading, string help)
	{
		var page = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoScroll = true, Visible = false, Padding = new Padding(16, 0, 8, 8) };
		page.Controls.Add(Ui.Heading(heading));
		page.Controls.Add(Ui.Text(help, Ui.S(page, 600), subtitle: true));
		return page;
	}

	private static Label Subheading(string text)
	{
		var label = Ui.Text(text, emphasized: true);
		label.Margin = new Padding(0, 16, 0, 6);
		return label;
	}

	private Control DeskPage()
	{
		var page = Page("Desk", "The devices SwitchDesk moves, and for each computer where they go and its shortcut.");
		page.Controls.Add(Subheading("Devices"));
		page.Controls.Add(devices);
		var add = Ui.Button("Add a device");
		add.Click += async (_, _) =>
		{
			add.Enabled = false;
			add.Text = "Looking for devices…";
			await Scan();
			if (IsDisposed) return;
			add.Text = "Add a device";
			add.Enabled = true;
			using (var form = new AddDeviceForm(draft, Scan)) form.ShowDialog(this);
			RebuildDesk();
		};
		page.Controls.Add(add);
		page.Controls.Add(Subheading("Computers"));
		page.Controls.Add(grid);
		var addComputer = Ui.Button("Add a computer");
		addComputer.Click += (_, _) => { draft.AddTarget(); grid.Rebuild(); };
		page.Controls.Add(addComputer);
		return page;
	}

	private async Task Scan() => draft.SetFound(await Task.Run(() => Desk.Scan(config)));

	private void RebuildDesk()
	{
		Ui.Clear(devices);
		foreach (var device in draft.Devices)
		{
			var name = Ui.Text(device.Name, Ui.S(this, 220), bold: true);
			name.Anchor = AnchorStyles.Left;
			name.MinimumSize = new Size(Ui.S(this, 220), 0);
			var remove = Ui.Bin("Remove " + device.Name, tip);
			remove.Click += (_, _) => { draft.Devices.Remove(device); RebuildDesk(); };
			devices.Controls.Add(Ui.Glyph(draft.TypeOf(device)));
			devices.Controls.Add(name);
			devices.Controls.Add(device.IsMonitor ? ProfileChoice(device) : new Label { Size = Size.Empty });
			devices.Controls.Add(remove);
		}
		if (draft.Devices.Count == 0)
		{
			var none = Ui.Text("No devices yet. Add the monitors, keyboards and mice on this desk.", Ui.S(this, 520));
			devices.Controls.Add(none);
			devices.SetColumnSpan(none, 4);
		}
		grid.Rebuild();
	}

	/// <summary>The catalog profile for a monitor that does not say what it is; --detect shows the choice.</summary>
	private ComboBox ProfileChoice(DeskDevice device)
	{
		var box = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = Ui.S(this, 260), AccessibleName = "Profile for " + device.Name, Anchor = AnchorStyles.Left };
		box.Items.Add("No profile chosen");
		foreach (var profile in Profiles.Monitors) box.Items.Add($"{profile.Brand} {profile.Name} ({profile.Id})".Trim());
		var chosen = Profiles.Monitors.ToList().FindIndex(p => p.Id.Equals(device.Profile ?? "", StringComparison.OrdinalIgnoreCase));
		box.SelectedIndex = chosen + 1;
		box.SelectedIndexChanged += (_, _) => device.Profile = box.SelectedIndex > 0 ? Profiles.Monitors[box.SelectedIndex - 1].Id : null;
		return box;
	}

	private Control ShortcutsPage()
	{
		var page = Page("Shortcuts", "Shortcuts for the shared clipboard. Click a box and press two of Ctrl, Alt, Shift plus one more key; Backspace clears it. The computers' shortcuts are on the Desk page.");
		var table = new TableLayoutPanel { AutoSize = true, ColumnCount = 3, Margin = new Padding(0, 12, 0, 0) };
		foreach (var (name, keys) in new[] { ("Copy to shared clipboard", config.CopyHotkey), ("Paste shared clipboard", config.PasteHotkey), ("Send Windows clipboard to shared", config.ShareHotkey) })
		{
			var label = Ui.Text(name, Ui.S(this, 260));
			label.MinimumSize = new Size(Ui.S(this, 260), 0);
			label.Anchor = AnchorStyles.Left;
			var box = new HotkeyBox { PlaceholderText = "Press keys", AccessibleName = name };
			box.Set(Hotkey.Parse(keys));
			var status = Ui.Text("", Ui.S(this, 200));
			status.Anchor = AnchorStyles.Left;
			box.ValueChanged += (_, _) => ShowKeyStatus();
			table.Controls.Add(label);
			table.Controls.Add(new Field(box, Ui.S(this, 150)) { Margin = new Padding(0, 4, 10, 4) });
			table.Controls.Add(status);
			clipKeys.Add((name, box, status));
		}
		ShowKeyStatus();
		page.Controls.Add(table);
		return page;
	}

	private void ShowKeyStatus()
	{
		foreach (var (_, box, status) in clipKeys)
		{
			var problem = check.Problem(box.Value);
			status.Text = problem == null ? (box.Value == Keys.None ? "No shortcut" : "Available") : char.ToUpperInvariant(problem[0]) + problem.Substring(1);
			status.ForeColor = problem != null ? Theme.Warn : box.Value == Keys.None ? Theme.Muted : Theme.Ok;
		}
	}

	private Control ClipboardPage()
	{
		var page = Page("Shared clipboard", "Copy on one computer, paste on the other. Both computers need SwitchDesk with the same key: make a new key here and paste it into the other computer's settings, or paste the other computer's key here.");
		peerBox.Text = config.PeerHost ?? "";
		keyBox.Text = config.Key ?? "";
		var table = new TableLayoutPanel { AutoSize = true, ColumnCount = 3, Margin = new Padding(0, 12, 0, 0) };
		var newKey = Ui.Button("New key");
		newKey.Click += (_, _) =>
		{
			var key = new byte[32];
			RandomNumberGenerator.Fill(key);
			keyBox.Text = Convert.ToBase64String(key);
		};
		foreach (var (name, box, extra) in new (string, TextBox, Control?)[] { ("Other computer (name or address)", peerBox, null), ("Key", keyBox, newKey) })
		{
			var label = Ui.Text(name, Ui.S(this, 220));
			label.Anchor = AnchorStyles.Left;
			table.Controls.Add(label);
			table.Controls.Add(new Field(box, Ui.S(this, 330)) { Margin = new Padding(0, 4, 8, 4) });
			table.Controls.Add(extra ?? new Label { Size = Size.Empty });
		}
		page.Controls.Add(table);
		clipState.Margin = new Padding(0, 12, 0, 8);
		page.Controls.Add(clipState);
		var show = Ui.Button("Show shared clipboard");
		show.Click += (_, _) => host.ShowClipboard();
		page.Controls.Add(show);
		return page;
	}

	private void ShowClipState()
	{
		var (text, ok) = host.ClipState();
		clipState.Text = "State: " + text;
		clipState.ForeColor = ok == null ? Theme.Muted : ok.Value ? Theme.Ok : Theme.Warn;
	}

	private Control GeneralPage()
	{
		var page = Page("General", "How SwitchDesk looks, and whether it fetches new hardware profiles by itself, once a week.");
		theme.Items.AddRange(["Light", "Dark"]);
		theme.SelectedIndex = string.Equals(config.Theme, "dark", StringComparison.OrdinalIgnoreCase) ? 1 : 0;
		theme.Margin = new Padding(0, 12, 0, 8);
		// The colours are read when a form is built, so a new theme saves and opens Settings again.
		theme.SelectedIndexChanged += (_, _) =>
		{
			if (!Apply()) return;
			Reopen = true;
			Close();
		};
		autoUpdate.Checked = config.AutoUpdateProfiles;
		autoUpdate.Margin = new Padding(0, 8, 0, 16);
		var setup = Ui.Button("Run setup again");
		setup.Click += (_, _) => { RunSetup = true; Close(); };
		page.Controls.Add(Ui.Stack(Ui.Text("Theme"), theme));
		page.Controls.Add(autoUpdate);
		page.Controls.Add(setup);
		return page;
	}

	/// <summary>Saves every page when nothing is wrong, and tells the tray; otherwise lists what is wrong.</summary>
	private bool Apply()
	{
		var wrong = grid.Problems();
		wrong.AddRange(clipKeys.Where(k => check.Problem(k.Box.Value) != null).Select(k => $"{k.Name}: shortcut {check.Problem(k.Box.Value)}"));
		if (keyBox.Text.Trim().Length > 0 && ClipWire.ParseKey(keyBox.Text) == null)
			wrong.Add("Key: it must be 32 bytes in base64, as New key makes it");
		if (wrong.Count > 0)
		{
			problems.ForeColor = Theme.Warn;
			problems.Text = string.Join(Environment.NewLine, wrong.Select(w => w + "."));
			return false;
		}
		draft.Apply(config);
		config.CopyHotkey = Format(clipKeys[0].Box.Value);
		config.PasteHotkey = Format(clipKeys[1].Box.Value);
		config.ShareHotkey = Format(clipKeys[2].Box.Value);
		config.PeerHost = peerBox.Text.Trim().Length > 0 ? peerBox.Text.Trim() : null;
		config.Key = keyBox.Text.Trim().Length > 0 ? keyBox.Text.Trim() : null;
		config.AutoUpdateProfiles = autoUpdate.Checked;
		config.Theme = theme.SelectedIndex == 1 ? "dark" : "light";
		config.Save();
		host.StartClipboard();
		host.Applied();
		ShowClipState();
		problems.ForeColor = Theme.Ok;
		problems.Text = "Saved.";
		return true;
	}

	private static string? Format(Keys keys) => keys == Keys.None ? null : Hotkey.Format(keys);
}
