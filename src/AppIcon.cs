using System.Drawing;
using System.Windows.Forms;

namespace SwitchDesk;

/// <summary>
/// The application icon, loaded from the embedded .ico: the window copy at its default size,
/// the tray copy at the system's small-icon size.
/// </summary>
internal static class AppIcon
{
	public static Icon Window { get; } = Load(null);

	/// <summary>
	/// Creates a new Icon on every access; Window is created once.
	/// </summary>
	public static Icon Tray => Load(SystemInformation.SmallIconSize);

	static Icon Load(Size? size)
	{
		// The stream is disposed on return, so the Icon must not need it afterwards.
		using var stream = typeof(AppIcon).Assembly.GetManifestResourceStream("SwitchDesk.ico")!;
		return size is { } s ? new Icon(stream, s) : new Icon(stream);
	}
}
