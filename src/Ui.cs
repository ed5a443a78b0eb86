using System.Drawing.Drawing2D;

namespace SwitchDesk;

/// <summary>The colours of the light and dark themes. Apply picks one; forms read the colours when built.</summary>
internal static class Theme
{
	public static Color Back { get; private set; }
	public static Color Card { get; private set; }
	public static Color Selected { get; private set; }
	public static Color Text { get; private set; }
	public static Color Muted { get; private set; }
	public static Color Accent { get; private set; }
	public static Color Warn { get; private set; }
	public static Color Ok { get; private set; }

	static Theme() => Apply("light");

	public static void Apply(string? name)
	{
		var dark = string.Equals(name, "dark", StringComparison.OrdinalIgnoreCase);
		Back = dark ? Color.FromArgb(32, 32, 32) : Color.FromArgb(243, 243, 243);
		Card = dark ? Color.FromArgb(45, 45, 45) : Color.White;
		Selected = dark ? Color.FromArgb(60, 72, 90) : Color.FromArgb(220, 232, 248);
		Text = dark ? Color.FromArgb(240, 240, 240) : Color.FromArgb(28, 28, 28);
		Muted = dark ? Color.FromArgb(170, 170, 170) : Color.FromArgb(96, 96, 96);
		Accent = dark ? Color.FromArgb(96, 165, 250) : Color.FromArgb(0, 95, 184);
		Warn = dark ? Color.FromArgb(252, 165, 80) : Color.FromArgb(176, 60, 0);
		Ok = dark ? Color.FromArgb(108, 203, 95) : Color.FromArgb(16, 124, 16);
	}

	/// <summary>Gives a form the theme's colours, and every text box, list and drop-down in it, now or added later.</summary>
	public static void Style(Form form)
	{
		form.BackColor = Back;
		form.ForeColor = Text;
		form.Font = new Font("Segoe UI", 9f);
		Follow(form);
	}

	private static void Follow(Control control)
	{
		// A shortcut box colours its own text, muted while it shows its placeholder.
		if (control is TextBoxBase or ComboBox or ListBox && control is not HotkeyBox)
		{
			control.BackColor = Card;
			control.ForeColor = Text;
		}
		control.ControlAdded += (_, e) => Follow(e.Control);
		foreach (Control child in control.Controls) Follow(child);
	}
}

/// <summary>The small building blocks the forms are made of.</summary>
internal static class Ui
{
	private const string IconFont = "Segoe MDL2 Assets";
	// Windows' icon font; elsewhere (Mono) the icons fall back to plain symbols of the default font.
	private static readonly bool HasIconFont = FontFamily.Families.Any(f => f.Name == IconFont);
	private static readonly Lazy<float> Scale = new(() =>
	{
		using var screen = Graphics.FromHwnd(IntPtr.Zero);
		return screen.DpiX / 96f;
	});

	/// <summary>A length in pixels at 96 dpi, scaled to the screen.</summary>
	public static int S(Control control, int pixels) => (int)Math.Round(pixels * Scale.Value);

	/// <summary>A label; with a width it wraps at that width, a subtitle is muted.</summary>
	public static Label Text(string text, int width = 0, bool subtitle = false, bool bold = false, bool emphasized = false, bool enabled = true)
	{
		var label = new Label
		{
			Text = text,
			AutoSize = true,
			UseMnemonic = false,
			Enabled = enabled,
			Margin = new Padding(0, 2, 0, 2),
			ForeColor = subtitle ? Theme.Muted : Theme.Text,
		};
		if (width > 0) label.MaximumSize = new Size(width, 0);
		if (bold) label.Font = new Font(label.Font, FontStyle.Bold);
		if (emphasized) label.Font = new Font(label.Font.FontFamily, 11f, FontStyle.Bold);
		return label;
	}

	public static Label Heading(string text)
	{
		var label = Text(text);
		label.Font = new Font(label.Font.FontFamily, 15f, FontStyle.Bold);
		label.Margin = new Padding(0, 0, 0, 6);
		return label;
	}

	public static Button Button(string text) => new()
	{
		Text = text,
		AutoSize = true,
		AutoSizeMode = AutoSizeMode.GrowAndShrink,
		Padding = new Padding(10, 3, 10, 3),
		FlatStyle = FlatStyle.Flat,
		BackColor = Theme.Card,
		ForeColor = Theme.Text,
		UseVisualStyleBackColor = false,
	};

	public static Button Primary(string text)
	{
		var button = Button(text);
		button.BackColor = Theme.Accent;
		button.ForeColor = Color.White;
		button.FlatAppearance.BorderColor = Theme.Accent;
		return button;
	}

	/// <summary>Controls one under another.</summary>
	public static FlowLayoutPanel Stack(params Control[] controls)
	{
		var stack = new FlowLayoutPanel
		{
			FlowDirection = FlowDirection.TopDown,
			WrapContents = false,
			AutoSize = true,
			AutoSizeMode = AutoSizeMode.GrowAndShrink,
			Margin = new Padding(0),
		};
		stack.Controls.AddRange(controls);
		return stack;
	}

	/// <summary>Removes and disposes every child.</summary>
	public static void Clear(Control control)
	{
		// Disposing a child takes it out of its parent too.
		foreach (var child in control.Controls.Cast<Control>().ToList()) child.Dispose();
	}

	/// <summary>Rebuilds a panel's contents without it jumping back to the top.</summary>
	public static void Quiet(ScrollableControl control, Action build)
	{
		var scrolled = control.AutoScrollPosition;
		control.SuspendLayout();
		try { build(); }
		finally
		{
			control.ResumeLayout(true);
			control.AutoScrollPosition = new Point(-scrolled.X, -scrolled.Y);
		}
	}

	/// <summary>A small remove button with a bin on it.</summary>
	public static Button Bin(string text, ToolTip tip)
	{
		var button = Button(HasIconFont ? "\uE74D" : "\u2715");
		if (HasIconFont) button.Font = new Font(IconFont, 10f);
		button.AccessibleName = text;
		button.Padding = new Padding(2);
		tip.SetToolTip(button, text);
		return button;
	}

	/// <summary>The icon of a kind of device: monitor, keyboard, mouse and so on.</summary>
	public static Label Glyph(string type)
	{
		var label = Text(type switch
		{
			"monitor" => HasIconFont ? "\uE7F4" : "\u25AD",
			"keyboard" => HasIconFont ? "\uE92E" : "\u2328",
			"mouse" or "trackball" or "trackpad" => HasIconFont ? "\uE962" : "\u25C9",
			"receiver" => HasIconFont ? "\uE88E" : "\u25A3",
			_ => HasIconFont ? "\uE772" : "\u25C7",
		});
		label.Font = new Font(HasIconFont ? IconFont : label.Font.FontFamily.Name, 14f);
		label.ForeColor = Theme.Accent;
		label.Anchor = AnchorStyles.Left;
		label.AccessibleName = type;
		return label;
	}

	public static bool Confirm(Control owner, string question, string detail) =>
		MessageBox.Show(owner, detail, question, MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes;
}

/// <summary>A white (or, dark, grey) panel with a thin border that groups a few controls.</summary>
internal class Card : TableLayoutPanel
{
	public Card()
	{
		AutoSize = true;
		AutoSizeMode = AutoSizeMode.GrowAndShrink;
		BackColor = Theme.Card;
		Padding = new Padding(12, 10, 12, 10);
		Margin = new Padding(0, 0, 0, 8);
	}

	protected override void OnPaint(PaintEventArgs e)
	{
		base.OnPaint(e);
		using var border = new Pen(Theme.Selected);
		e.Graphics.DrawRectangle(border, 0, 0, Width - 1, Height - 1);
	}
}

/// <summary>A step's number in a filled circle.</summary>
internal sealed class Badge : Control
{
	public Badge(int number)
	{
		Text = number.ToString();
		Size = new Size(Ui.S(this, 30), Ui.S(this, 30));
		Margin = new Padding(0, 0, 12, 0);
		SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint, true);
	}

	protected override void OnPaint(PaintEventArgs e)
	{
		e.Graphics.Clear(Parent?.BackColor ?? Theme.Card);
		e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
		using var fill = new SolidBrush(Theme.Accent);
		e.Graphics.FillEllipse(fill, 0, 0, Width - 1, Height - 1);
		using var font = new Font(Font, FontStyle.Bold);
		TextRenderer.DrawText(e.Graphics, Text, font, ClientRectangle, Color.White,
			TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
	}
}

/// <summary>A row of bars, the steps done so far in the accent colour.</summary>
internal sealed class StepBar : Control
{
	private readonly int step, count;

	public StepBar(int step, int count)
	{
		this.step = step;
		this.count = count;
		Size = new Size(Ui.S(this, 36) * count, Ui.S(this, 6));
		Anchor = AnchorStyles.Left;
		Margin = new Padding(12, 0, 0, 0);
		SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint, true);
	}

	protected override void OnPaint(PaintEventArgs e)
	{
		e.Graphics.Clear(Parent?.BackColor ?? Theme.Back);
		var width = Width / count;
		for (var i = 0; i < count; i++)
		{
			using var fill = new SolidBrush(i < step ? Theme.Accent : Theme.Selected);
			e.Graphics.FillRectangle(fill, i * width, 0, width - Ui.S(this, 4), Height);
		}
	}
}

/// <summary>A text box in a bordered panel of a fixed width, so boxes look alike in both themes.</summary>
internal sealed class Field : Panel
{
	public Field(TextBox box, int width)
	{
		box.BorderStyle = BorderStyle.None;
		box.BackColor = Theme.Card;
		box.Dock = DockStyle.Fill;
		BackColor = Theme.Card;
		Padding = new Padding(6, 5, 6, 4);
		Size = new Size(width, box.PreferredHeight + Padding.Vertical);
		Controls.Add(box);
	}

	protected override void OnPaint(PaintEventArgs e)
	{
		base.OnPaint(e);
		using var border = new Pen(ContainsFocus ? Theme.Accent : Theme.Muted);
		e.Graphics.DrawRectangle(border, 0, 0, Width - 1, Height - 1);
	}
}
