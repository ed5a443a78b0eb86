/*
 * Shows the shared slot's text with a status line under it, and a button that runs the share
 * action the caller passes in. The constructor subscribes to the slot's Changed and the peer's
 * StatusChanged events and drops both when the form closes, so a closed window stops being called.
 * Each event queues a redraw onto the window's own thread through BeginInvoke.
 */
namespace SwitchDesk;

/// <summary>Shows what the shared clipboard holds and follows it as it changes.</summary>
internal sealed class ClipboardForm : Form
{
	private readonly SharedSlot slot;
	private readonly ClipPeer peer;
	private readonly TextBox text = new() { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, Dock = DockStyle.Fill, AccessibleName = "Shared clipboard" };
	private readonly Label status;

	public ClipboardForm(SharedSlot slot, ClipPeer peer, Action share)
	{
		this.slot = slot;
		this.peer = peer;
		Text = "Shared clipboard";
		Icon = AppIcon.Window;
		Theme.Style(this);
		StartPosition = FormStartPosition.CenterScreen;
		ClientSize = new Size(Ui.S(this, 640), Ui.S(this, 360));
		Padding = new Padding(12);

		status = Ui.Text("", Ui.S(this, 400), subtitle: true);
		status.Anchor = AnchorStyles.Left;
		var send = Ui.Primary("Send Windows Clipboard to Shared");
		send.Click += (_, _) => share();
		var bottom = new TableLayoutPanel { Dock = DockStyle.Bottom, AutoSize = true, ColumnCount = 2, Padding = new Padding(0, 10, 0, 0) };
		bottom.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
		bottom.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
		bottom.Controls.Add(status);
		bottom.Controls.Add(send);
		Controls.Add(new Field(text, 0) { Dock = DockStyle.Fill });
		Controls.Add(bottom);

		slot.Changed += Follow;
		peer.StatusChanged += Follow;
		FormClosed += (_, _) =>
		{
			slot.Changed -= Follow;
			peer.StatusChanged -= Follow;
		};
		Show(slot.Value);
	}

	/// <summary>The slot and the peer change on other threads; the window follows on its own.</summary>
	private void Follow()
	{
		// Without a handle, or after disposal, BeginInvoke cannot run, so the event is dropped;
		// the constructor's own Show call covers the first display.
		if (!IsHandleCreated || IsDisposed) return;
		try { BeginInvoke(new Action(() => Show(slot.Value))); }
		catch (InvalidOperationException) { } // closed meanwhile
	}

	private void Show((string Text, long Stamp) value)
	{
		// Every line break is first made a bare newline and then widened, so text with either
		// newline form shows as Windows line breaks in the TextBox.
		text.Text = value.Text.Replace("\r\n", "\n").Replace("\n", "\r\n");
		var other = !peer.Configured ? "other computer not set up" : peer.Reachable switch
		{
			true => "other computer connected",
			false => "other computer unreachable",
			null => "other computer not asked yet",
		};
		// A stamp of zero reads as an empty slot; otherwise a length of 1 gives "1 character" and
		// 1200 gives "1,200 characters" in a culture that groups with commas.
		status.Text = (value.Stamp == 0 ? "Empty"
			: $"{value.Text.Length:N0} character{(value.Text.Length == 1 ? "" : "s")}, copied {DateTimeOffset.FromUnixTimeMilliseconds(value.Stamp).LocalDateTime:g}")
			+ " · " + other;
	}
}
