using System.Runtime.InteropServices;
using System.Text;

namespace SwitchDesk;

/// <summary>The Windows clipboard's text, read and written through user32 and kernel32.</summary>
internal static class WinClipboard
{
	internal const uint UnicodeText = 13;
	private const uint Moveable = 0x0002;

	/// <summary>Changes on every write to the clipboard, by any app.</summary>
	public static uint Sequence => GetClipboardSequenceNumber();

	public static string? ReadText(IntPtr owner)
	{
		if (!Open(owner)) return null;
		try
		{
			var data = GetClipboardData(UnicodeText);
			if (data == IntPtr.Zero) return null;
			var text = GlobalLock(data);
			if (text == IntPtr.Zero) return null;
			try { return Marshal.PtrToStringUni(text, (int)(GlobalSize(data).ToUInt64() / 2)).Split('\0')[0]; }
			finally { GlobalUnlock(data); }
		}
		finally { CloseClipboard(); }
	}

	/// <summary>Puts text on the clipboard for a paste, marked so that clipboard history and cloud sync pass it by.</summary>
	public static bool SetTemporaryText(IntPtr owner, string text)
	{
		if (!Open(owner)) return false;
		try
		{
			EmptyClipboard();
			if (!Put(UnicodeText, Encoding.Unicode.GetBytes(text + "\0"))) return false;
			Put(RegisterClipboardFormatW("ExcludeClipboardContentFromMonitorProcessing"), new byte[4]);
			Put(RegisterClipboardFormatW("CanIncludeInClipboardHistory"), new byte[4]);
			Put(RegisterClipboardFormatW("CanUploadToCloudClipboard"), new byte[4]);
			return true;
		}
		finally { CloseClipboard(); }
	}

	public static string WindowsLineEndings(string text) => text.Replace("\r\n", "\n").Replace('\r', '\n').Replace("\n", "\r\n");

	/// <summary>Another app may hold the clipboard for a moment; tries for about half a second.</summary>
	internal static bool Open(IntPtr owner)
	{
		for (var tries = 0; tries < 10; tries++)
		{
			if (OpenClipboard(owner)) return true;
			Thread.Sleep(50);
		}
		return false;
	}

	/// <summary>Copies bytes into a new global block and hands it to the open clipboard, which then owns it.</summary>
	internal static bool Put(uint format, byte[] bytes)
	{
		var block = GlobalAlloc(Moveable, (UIntPtr)(uint)bytes.Length);
		if (block == IntPtr.Zero) return false;
		var target = GlobalLock(block);
		Marshal.Copy(bytes, 0, target, bytes.Length);
		GlobalUnlock(block);
		if (SetClipboardData(format, block) != IntPtr.Zero) return true;
		GlobalFree(block);
		return false;
	}

	/// <summary>The bytes of one format on the open clipboard, or null for a format that is not a global block.</summary>
	internal static byte[]? Get(uint format)
	{
		var data = GetClipboardData(format);
		var source = data == IntPtr.Zero ? IntPtr.Zero : GlobalLock(data);
		if (source == IntPtr.Zero) return null;
		try
		{
			var bytes = new byte[(int)GlobalSize(data).ToUInt64()];
			Marshal.Copy(source, bytes, 0, bytes.Length);
			return bytes;
		}
		finally { GlobalUnlock(data); }
	}

	[DllImport("user32.dll")] internal static extern bool OpenClipboard(IntPtr owner);
	[DllImport("user32.dll")] internal static extern bool CloseClipboard();
	[DllImport("user32.dll")] internal static extern bool EmptyClipboard();
	[DllImport("user32.dll")] internal static extern uint EnumClipboardFormats(uint format);
	[DllImport("user32.dll")] private static extern IntPtr GetClipboardData(uint format);
	[DllImport("user32.dll")] private static extern IntPtr SetClipboardData(uint format, IntPtr data);
	[DllImport("user32.dll")] private static extern uint GetClipboardSequenceNumber();
	[DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern uint RegisterClipboardFormatW(string name);
	[DllImport("kernel32.dll")] private static extern IntPtr GlobalAlloc(uint flags, UIntPtr bytes);
	[DllImport("kernel32.dll")] private static extern IntPtr GlobalLock(IntPtr block);
	[DllImport("kernel32.dll")] private static extern bool GlobalUnlock(IntPtr block);
	[DllImport("kernel32.dll")] private static extern UIntPtr GlobalSize(IntPtr block);
	[DllImport("kernel32.dll")] private static extern IntPtr GlobalFree(IntPtr block);
}

/// <summary>What the Windows clipboard held before a copy or paste borrowed it, to be put back after.</summary>
internal sealed class ClipboardSnapshot
{
	// Formats whose data is a handle of another kind (bitmaps, metafiles, palettes, owner display)
	// cannot be copied as bytes; Windows makes most of them again from the formats that can.
	private static readonly uint[] Handles = [2, 3, 9, 14, 0x80, 0x82, 0x83, 0x8E];
	private List<(uint Format, byte[] Bytes)>? formats;

	private ClipboardSnapshot(List<(uint, byte[])> formats) => this.formats = formats;

	/// <summary>The clipboard's formats now, or null while another app holds the clipboard.</summary>
	public static ClipboardSnapshot? Take(IntPtr owner)
	{
		if (!WinClipboard.Open(owner)) return null;
		try
		{
			var saved = new List<(uint, byte[])>();
			for (var format = WinClipboard.EnumClipboardFormats(0); format != 0; format = WinClipboard.EnumClipboardFormats(format))
			{
				if (!Handles.Contains(format) && WinClipboard.Get(format) is { } bytes) saved.Add((format, bytes));
			}
			return new ClipboardSnapshot(saved);
		}
		finally { WinClipboard.CloseClipboard(); }
	}

	public void Restore(IntPtr owner)
	{
		if (formats == null || !WinClipboard.Open(owner)) return;
		try
		{
			WinClipboard.EmptyClipboard();
			foreach (var (format, bytes) in formats) WinClipboard.Put(format, bytes);
		}
		finally
		{
			WinClipboard.CloseClipboard();
			formats = null;
		}
	}

	/// <summary>Keeps what the clipboard holds now; the snapshot is not restored.</summary>
	public void Discard() => formats = null;
}

/// <summary>Keys sent to the focused app, through user32.</summary>
internal static class Keyboard
{
	private const uint KeyUp = 0x0002;

	/// <summary>Waits up to two seconds until none of the shortcut's keys is held down.</summary>
	public static async Task<bool> WaitForRelease(Keys keys)
	{
		var held = new List<Keys> { keys & Keys.KeyCode };
		if (keys.HasFlag(Keys.Control)) held.Add(Keys.ControlKey);
		if (keys.HasFlag(Keys.Alt)) held.Add(Keys.Menu);
		if (keys.HasFlag(Keys.Shift)) held.Add(Keys.ShiftKey);
		for (var waited = 0; waited < 2000; waited += 20)
		{
			if (held.All(k => k == Keys.None || (GetAsyncKeyState((int)k) & 0x8000) == 0)) return true;
			await Task.Delay(20);
		}
		return false;
	}

	/// <summary>Presses Ctrl with one key, such as Ctrl+C, in the focused app.</summary>
	public static void SendCtrl(Keys key)
	{
		Input[] inputs =
		[
			Key(Keys.ControlKey, 0), Key(key, 0), Key(key, KeyUp), Key(Keys.ControlKey, KeyUp),
		];
		SendInput((uint)inputs.Length, inputs, Marshal.SizeOf<Input>());
	}

	private static Input Key(Keys key, uint flags) => new() { Type = 1, Union = new() { Key = new() { Vk = (ushort)key, Flags = flags } } };

	[StructLayout(LayoutKind.Sequential)]
	private struct KeyInput
	{
		public ushort Vk, Scan;
		public uint Flags, Time;
		public IntPtr Extra;
	}

	// Only there to give the union MOUSEINPUT's size, its largest member.
	[StructLayout(LayoutKind.Sequential)]
	private struct MouseInput
	{
		public int X, Y;
		public uint Data, Flags, Time;
		public IntPtr Extra;
	}

	[StructLayout(LayoutKind.Explicit)]
	private struct InputUnion
	{
		[FieldOffset(0)] public MouseInput Mouse;
		[FieldOffset(0)] public KeyInput Key;
	}

	[StructLayout(LayoutKind.Sequential)]
	private struct Input
	{
		public uint Type;
		public InputUnion Union;
	}

	[DllImport("user32.dll")] private static extern short GetAsyncKeyState(int key);
	[DllImport("user32.dll")] private static extern uint SendInput(uint count, Input[] inputs, int size);
}
