/*
 * Adds or removes a per-user Run registry value holding the quoted executable path so Windows
 * starts the app at logon.
 */
using Microsoft.Win32;

namespace SwitchDesk;

internal static class Startup
{
	const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
	const string RunValue = "SwitchDesk";

	public static bool Enabled
	{
		get
		{
			using var key = Registry.CurrentUser.OpenSubKey(RunKey);
			var value = key?.GetValue(RunValue) as string;
			// Enabled only counts when the stored command contains this executable's current path.
			return value != null && value.Contains(Environment.ProcessPath!, StringComparison.OrdinalIgnoreCase);
		}
		set
		{
			using var key = Registry.CurrentUser.CreateSubKey(RunKey)!;
			if (value)
				key.SetValue(RunValue, $"\"{Environment.ProcessPath}\"");
			else
				key.DeleteValue(RunValue, throwOnMissingValue: false);
		}
	}
}
