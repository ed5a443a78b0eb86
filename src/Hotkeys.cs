using System.Runtime.InteropServices;

namespace SwitchDesk;

/// <summary>A hidden window that owns the program's global shortcuts and hears WM_HOTKEY for them.</summary>
internal sealed class HotkeyWindow : Control
{
	private const int WmHotkey = 0x0312;
	private const int ProbeId = 0xBFFF;
	private const uint NoRepeat = 0x4000;
	private readonly Dictionary<int, Keys> registered = new();

	public HotkeyWindow()
	{
		Visible = false;
		CreateHandle();
	}

	public event Action<int>? Pressed;

	public bool Register(int id, Keys keys)
	{
		if (!RegisterHotKey(Handle, id, Modifiers(keys) | NoRepeat, (uint)(keys & Keys.KeyCode))) return false;
		registered[id] = keys;
		return true;
	}

	public void UnregisterAll()
	{
		foreach (var id in registered.Keys) UnregisterHotKey(Handle, id);
		registered.Clear();
	}

	/// <summary>True unless another app holds the keys; this program's own shortcuts count as free.</summary>
	public bool IsFree(Keys keys)
	{
		if (registered.ContainsValue(keys)) return true;
		if (!RegisterHotKey(Handle, ProbeId, Modifiers(keys), (uint)(keys & Keys.KeyCode))) return false;
		UnregisterHotKey(Handle, ProbeId);
		return true;
	}

	protected override void WndProc(ref Message m)
	{
		if (m.Msg == WmHotkey) Pressed?.Invoke(m.WParam.ToInt32());
		base.WndProc(ref m);
	}

	protected override void Dispose(bool disposing)
	{
		if (IsHandleCreated) UnregisterAll();
		base.Dispose(disposing);
	}

	private static uint Modifiers(Keys keys) =>
		(keys.HasFlag(Keys.Alt) ? 1u : 0) | (keys.HasFlag(Keys.Control) ? 2u : 0) | (keys.HasFlag(Keys.Shift) ? 4u : 0);

	[DllImport("user32.dll")] private static extern bool RegisterHotKey(IntPtr window, int id, uint modifiers, uint key);
	[DllImport("user32.dll")] private static extern bool UnregisterHotKey(IntPtr window, int id);
}

/// <summary>Shortcuts as the config writes them, such as "Ctrl+Alt+1".</summary>
internal static class Hotkey
{
	/// <summary>The keys of a shortcut's text; Keys.None for none, or for text that is not a shortcut.</summary>
	public static Keys Parse(string? text)
	{
		if (string.IsNullOrWhiteSpace(text)) return Keys.None;
		var keys = Keys.None;
		foreach (var part in text!.Split('+').Select(p => p.Trim()))
		{
			var modifier = part.ToLowerInvariant() switch
			{
				"ctrl" or "control" => Keys.Control,
				"alt" => Keys.Alt,
				"shift" => Keys.Shift,
				_ => Keys.None,
			};
			if (modifier != Keys.None) { keys |= modifier; continue; }
			// Only one key besides the modifiers; a digit is written as itself.
			if ((keys & Keys.KeyCode) != Keys.None) return Keys.None;
			if (part.Length == 1 && char.IsDigit(part[0])) keys |= Keys.D0 + (part[0] - '0');
			else if (Enum.TryParse(part, true, out Keys key) && key == (key & Keys.KeyCode) && key != Keys.None) keys |= key;
			else return Keys.None;
		}
		return (keys & Keys.KeyCode) == Keys.None ? Keys.None : keys;
	}

	public static string Format(Keys keys)
	{
		var parts = new List<string>();
		if (keys.HasFlag(Keys.Control)) parts.Add("Ctrl");
		if (keys.HasFlag(Keys.Alt)) parts.Add("Alt");
		if (keys.HasFlag(Keys.Shift)) parts.Add("Shift");
		var key = keys & Keys.KeyCode;
		if (key is >= Keys.D0 and <= Keys.D9) parts.Add(((char)('0' + (key - Keys.D0))).ToString());
		else if (key != Keys.None && !IsModifier(key)) parts.Add(key.ToString());
		return string.Join("+", parts);
	}

	public static bool IsModifier(Keys key) => key is Keys.ControlKey or Keys.LControlKey or Keys.RControlKey
		or Keys.ShiftKey or Keys.LShiftKey or Keys.RShiftKey or Keys.Menu or Keys.LMenu or Keys.RMenu or Keys.LWin or Keys.RWin;
}

/// <summary>A box that records the shortcut pressed in it. Backspace clears it.</summary>
internal sealed class HotkeyBox : TextBox
{
	private Keys value;
	private string placeholder = "";

	/// <summary>Raised with true while any box records, so the program's own shortcuts can step aside.</summary>
	public static event Action<bool>? Recording;

	public event EventHandler? ValueChanged;

	public HotkeyBox()
	{
		ReadOnly = true;
		ShortcutsEnabled = false;
		BackColor = Theme.Card;
		ForeColor = Theme.Text;
		Cursor = Cursors.Hand;
	}

	public Keys Value => value;

	/// <summary>Shown while the box holds no shortcut (TextBox has no placeholder on .NET Framework).</summary>
	public string PlaceholderText
	{
		get => placeholder;
		set { placeholder = value; ShowValue(); }
	}

	/// <summary>Shows a shortcut without raising ValueChanged.</summary>
	public void Set(Keys keys)
	{
		value = keys;
		ShowValue();
	}

	protected override bool IsInputKey(Keys keyData) => (keyData & Keys.KeyCode) != Keys.Tab || keyData.HasFlag(Keys.Control);

	protected override void OnKeyDown(KeyEventArgs e)
	{
		e.SuppressKeyPress = e.Handled = true;
		if (e.KeyCode == Keys.Back && e.Modifiers == Keys.None)
		{
			Change(Keys.None);
		}
		else if (Hotkey.IsModifier(e.KeyCode))
		{
			Text = Hotkey.Format(e.Modifiers) + "+…";
		}
		else
		{
			Change(e.KeyData);
		}
	}

	protected override void OnKeyUp(KeyEventArgs e)
	{
		if (e.Modifiers == Keys.None) ShowValue(); // modifiers let go without a key
		base.OnKeyUp(e);
	}

	protected override void OnEnter(EventArgs e)
	{
		base.OnEnter(e);
		Recording?.Invoke(true);
	}

	protected override void OnLeave(EventArgs e)
	{
		Recording?.Invoke(false);
		base.OnLeave(e);
	}

	private void Change(Keys keys)
	{
		value = keys;
		ShowValue();
		ValueChanged?.Invoke(this, EventArgs.Empty);
	}

	private void ShowValue()
	{
		Text = value == Keys.None ? placeholder : Hotkey.Format(value);
		ForeColor = value == Keys.None ? Theme.Muted : Theme.Text;
	}
}

/// <summary>The rule a shortcut must meet: two of Ctrl, Alt and Shift and one more key, used once, and not held by another app.</summary>
internal sealed class HotkeyCheck(HotkeyWindow hotkeys, Func<IEnumerable<Keys>> inUse)
{
	/// <summary>What is wrong with a shortcut, or null when nothing is; no shortcut is never wrong.</summary>
	public string? Problem(Keys keys)
	{
		if (keys == Keys.None) return null;
		var modifiers = (keys.HasFlag(Keys.Control) ? 1 : 0) + (keys.HasFlag(Keys.Alt) ? 1 : 0) + (keys.HasFlag(Keys.Shift) ? 1 : 0);
		var key = keys & Keys.KeyCode;
		if (modifiers < 2 || key == Keys.None || Hotkey.IsModifier(key)) return "needs two of Ctrl, Alt, Shift plus one more key";
		if (inUse().Count(k => k == keys) > 1) return "used twice";
		return hotkeys.IsFree(keys) ? null : "taken by another app";
	}
}
