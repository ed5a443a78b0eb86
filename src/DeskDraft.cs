namespace SwitchDesk;

/// <summary>
/// The desk being edited by the setup or by Settings: copies of the config's devices and
/// computers, and what the last scan found. Nothing reaches the config before Apply.
/// </summary>
internal sealed class DeskDraft
{
	private List<Found> found = [];

	public DeskDraft(Config config)
	{
		Devices = Copy(config.Devices);
		Targets = Copy(config.Targets);
	}

	public List<DeskDevice> Devices { get; }
	public List<Target> Targets { get; }
	public IReadOnlyList<Found> Found => found;
	public bool Scanned { get; private set; }

	public void SetFound(List<Found> scan)
	{
		found = scan;
		Scanned = true;
	}

	/// <summary>The scan's entry for a desk device, null when the scan did not see it.</summary>
	public Found? FoundFor(DeskDevice device) =>
		found.FirstOrDefault(f => f.IsMonitor == device.IsMonitor && string.Equals(f.Match, device.Match, StringComparison.OrdinalIgnoreCase));

	public bool OnDesk(Found scanned) => Devices.Any(d => FoundFor(d) == scanned);

	/// <summary>Puts a found device on the desk. The computer that is here gets where it stands now.</summary>
	public DeskDevice Add(Found scanned)
	{
		var here = Targets.Where(IsHere).ToList();
		var device = new DeskDevice
		{
			Id = Guid.NewGuid().ToString("N").Substring(0, 8),
			Name = scanned.Name,
			Match = scanned.Match,
			IsMonitor = scanned.IsMonitor,
		};
		Devices.Add(device);
		if (scanned.Current is { } current)
			foreach (var target in here) target.Positions[device.Id] = current;
		return device;
	}

	/// <summary>A new computer: the first is this one, with every device where it stands now.</summary>
	public Target AddTarget()
	{
		var target = new Target { Name = Targets.Count == 0 ? Environment.MachineName : $"Computer {Targets.Count + 1}" };
		if (Targets.Count == 0)
			foreach (var device in Devices)
				if (FoundFor(device)?.Current is { } current) target.Positions[device.Id] = current;
		Targets.Add(target);
		return target;
	}

	/// <summary>What keeps a computer from being saved, or null.</summary>
	public string? Problem(Target target)
	{
		var name = target.Name.Trim();
		if (name.Length == 0) return "give this computer a name";
		if (Targets.Any(t => t != target && string.Equals(t.Name.Trim(), name, StringComparison.OrdinalIgnoreCase)))
			return "another computer has the same name";
		var moves = Moves(target);
		if (moves.Count == 0) return "choose where at least one device goes";
		var twin = Targets.FirstOrDefault(t => t != target && Moves(t) is var other
			&& other.Count == moves.Count && !other.Except(moves).Any());
		return twin == null ? null : "it moves the devices to the same places as " + twin.Name.Trim();
	}

	/// <summary>True when every device that the computer moves, and that read back a position, is there now.</summary>
	public bool IsHere(Target target)
	{
		var known = Devices.Where(d => target.Positions.ContainsKey(d.Id) && FoundFor(d)?.Current != null).ToList();
		return known.Count > 0 && known.All(d => FoundFor(d)!.Current == target.Positions[d.Id]);
	}

	/// <summary>Where the computer puts each device, in a few words: "HDMI 1 · Channel 2".</summary>
	public string Short(Target target) => Moves(target).Count == 0 ? "Moves nothing"
		: string.Join(" · ", Devices.Where(d => target.Positions.ContainsKey(d.Id)).Select(d => Label(d, target.Positions[d.Id])));

	public string Summary(Target target) => Moves(target).Count == 0 ? "Moves nothing"
		: string.Join(", ", Devices.Where(d => target.Positions.ContainsKey(d.Id))
			.Select(d => $"{d.Name}: {Label(d, target.Positions[d.Id])}"));

	public string TypeOf(DeskDevice device) => device.IsMonitor ? "monitor"
		: FoundFor(device)?.Type ?? (Profiles.FindDevice(device.Match)?.Type is { Length: > 0 } type ? type : "device");

	/// <summary>What a device can be set to: what the scan read, else what the profiles say.</summary>
	public List<(int Value, string Label)> ChoicesFor(DeskDevice device) =>
		FoundFor(device) is { Choices.Count: > 0 } scanned ? scanned.Choices : Desk.FallbackChoices(device);

	public void Apply(Config config)
	{
		var ids = Devices.Select(d => d.Id).ToHashSet();
		foreach (var target in Targets)
			foreach (var gone in target.Positions.Keys.Where(id => !ids.Contains(id)).ToList())
				target.Positions.Remove(gone);
		// Copies again, so that edits after Apply stay in the draft until the next Apply.
		config.Devices = Copy(Devices);
		config.Targets = Copy(Targets);
	}

	private static List<DeskDevice> Copy(List<DeskDevice> devices) => devices.Select(d => new DeskDevice
		{ Id = d.Id, Name = d.Name, Match = d.Match, Profile = d.Profile, IsMonitor = d.IsMonitor }).ToList();

	private static List<Target> Copy(List<Target> targets) => targets.Select(t => new Target
		{ Name = t.Name, Hotkey = t.Hotkey, Positions = new Dictionary<string, int>(t.Positions) }).ToList();

	/// <summary>The name of a position: the choice's own, else "Input N" or "Channel N".</summary>
	public string Label(DeskDevice device, int value) =>
		ChoicesFor(device).FirstOrDefault(c => c.Value == value).Label ?? (device.IsMonitor ? $"Input {value}" : $"Channel {value}");

	private List<(string, int)> Moves(Target target) =>
		Devices.Where(d => target.Positions.ContainsKey(d.Id)).Select(d => (d.Id, target.Positions[d.Id])).ToList();
}

/// <summary>A card per found device with a tick that puts it on the desk or takes it off.</summary>
internal sealed class DevicePicker : FlowLayoutPanel
{
	private readonly DeskDraft draft;
	private readonly int rowWidth;
	private readonly bool taskbarOnly;

	/// <param name="taskbarOnly">Only what is found and not on the desk yet, for adding devices.</param>
	public DevicePicker(DeskDraft draft, int rowWidth, bool taskbarOnly)
	{
		this.draft = draft;
		this.rowWidth = rowWidth;
		this.taskbarOnly = taskbarOnly;
		FlowDirection = FlowDirection.TopDown;
		WrapContents = false;
		AutoScroll = true;
	}

	public event Action? Edited;

	public int Rows { get; private set; }

	public void Rebuild() => Ui.Quiet(this, Build);

	private void Build()
	{
		Ui.Clear(this);
		var rows = draft.Found.Where(f => !taskbarOnly || !draft.OnDesk(f))
			.Select(f => (Found: f, Device: draft.Devices.FirstOrDefault(d => draft.FoundFor(d) == f))).ToList();
		// Devices on the desk that the scan did not see can still be taken off it.
		if (!taskbarOnly) rows.AddRange(draft.Devices.Where(d => draft.FoundFor(d) == null).Select(d => ((Found?)null, (DeskDevice?)d))!);
		foreach (var (scanned, device) in rows) Controls.Add(Row(scanned, device));
		Rows = rows.Count;
	}

	private Control Row(Found? scanned, DeskDevice? device)
	{
		var card = new Card { ColumnCount = 3, MinimumSize = new Size(rowWidth, 0), MaximumSize = new Size(rowWidth, 0) };
		card.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
		card.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
		card.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
		var name = scanned?.Name ?? device!.Name;
		var tick = new CheckBox { Checked = device != null, AutoSize = true, Anchor = AnchorStyles.Left, AccessibleName = name };
		tick.CheckedChanged += (_, _) =>
		{
			if (tick.Checked && device == null) device = draft.Add(scanned!);
			else if (!tick.Checked && device != null)
			{
				draft.Devices.Remove(device);
				device = null;
			}
			Edited?.Invoke();
		};
		var detail = scanned == null ? "Not found now: turn it on or connect it to see where it stands"
			: scanned.Detail + (scanned.Known ? "" : " · no profile yet");
		card.Controls.Add(tick);
		card.Controls.Add(Ui.Glyph(scanned?.Type ?? draft.TypeOf(device!)));
		card.Controls.Add(Ui.Stack(Ui.Text(name, bold: true), Ui.Text(detail, rowWidth - Ui.S(this, 110), subtitle: true)));
		return card;
	}
}

/// <summary>The drop-down of where a device goes for a computer: an input, a channel, or nowhere.</summary>
internal static class Choice
{
	private sealed record Item(int? Value, string Label)
	{
		public override string ToString() => Label;
	}

	public static void Fill(ComboBox box, DeskDraft draft, DeskDevice device, Target target)
	{
		box.DropDownStyle = ComboBoxStyle.DropDownList;
		box.Items.Clear();
		box.Items.Add(new Item(null, "Leave where it is"));
		var choices = draft.ChoicesFor(device);
		foreach (var (value, label) in choices) box.Items.Add(new Item(value, label));
		// A position saved earlier stays choosable even when the device no longer lists it.
		if (target.Positions.TryGetValue(device.Id, out var position) && choices.All(c => c.Value != position))
			box.Items.Add(new Item(position, draft.Label(device, position)));
		box.SelectedItem = box.Items.Cast<Item>().First(i => i.Value == (target.Positions.TryGetValue(device.Id, out var p) ? p : null));
	}

	public static void Store(ComboBox box, DeskDevice device, Target target)
	{
		if (box.SelectedItem is Item { Value: { } value }) target.Positions[device.Id] = value;
		else target.Positions.Remove(device.Id);
	}
}
