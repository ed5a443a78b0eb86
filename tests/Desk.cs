using System.Reflection;
using HidSharp;
using SwitchDesk.Launcher;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SwitchDesk.Tests;

/// <summary>A stand-in desk for one test: its desk file, a fresh config folder, and the program's Main.</summary>
internal sealed class TestDesk
{
	public const string Standard = """
		monitor DEL A0B1 15 15,17,27 DELL U2720Q
		monitor ACM 0042 17 15,16,17,18 Acme View 24
		device B35B keyboard 1 3 MX Keys
		device B023 mouse 1 3 MX Master 3
		device C52B mouse 1 0 M185
		""";

	public readonly string File;

	public TestDesk(string lines = Standard)
	{
		File = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "desk-" + Guid.NewGuid().ToString("N"));
		System.IO.File.WriteAllText(File, lines.Replace("\r", "") + "\n");
		Environment.SetEnvironmentVariable("SWITCHDESK_DESK", File);
		typeof(DeviceList).GetField("<Local>k__BackingField", BindingFlags.NonPublic | BindingFlags.Static)!
			.SetValue(null, new DeskDeviceList(File));
		if (Directory.Exists(Config.Folder)) Directory.Delete(Config.Folder, true);
		Profiles.Reload();
	}

	public string Text => System.IO.File.ReadAllText(File);

	/// <summary>Two computers: Desktop where everything is now, Laptop elsewhere.</summary>
	public static Config TwoComputers() => new()
	{
		SetupDone = true,
		AutoUpdateProfiles = false,
		Devices =
		[
			new DeskDevice { Id = "m1", Name = "Dell", Match = "DEL-A0B1", IsMonitor = true },
			new DeskDevice { Id = "m2", Name = "Acme", Match = "ACM-0042", IsMonitor = true },
			new DeskDevice { Id = "k", Name = "MX Keys", Match = "B35B" },
			new DeskDevice { Id = "mo", Name = "MX Master 3", Match = "B023" },
		],
		Targets =
		[
			new Target { Name = "Desktop", Hotkey = "Ctrl+Alt+1", Positions = new() { ["m1"] = 15, ["m2"] = 17, ["k"] = 1, ["mo"] = 1 } },
			new Target { Name = "Laptop", Hotkey = "Ctrl+Alt+2", Positions = new() { ["m1"] = 27, ["m2"] = 18, ["k"] = 2, ["mo"] = 2 } },
		],
	};

	/// <summary>
	/// Runs a test's windows on one thread for the whole run, as the program does: Mono's Windows
	/// Forms posts every await's continuation to the thread that first made a control.
	/// </summary>
	public static void OnUiThread(Action test)
	{
		Exception? failure = null;
		using var done = new ManualResetEventSlim();
		UiWork.Add(() =>
		{
			try { test(); }
			catch (Exception e) { failure = e; }
			finally { done.Set(); }
		});
		done.Wait();
		if (failure != null) System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(failure).Throw();
	}

	private static readonly System.Collections.Concurrent.BlockingCollection<Action> UiWork = StartUiThread();

	private static System.Collections.Concurrent.BlockingCollection<Action> StartUiThread()
	{
		var work = new System.Collections.Concurrent.BlockingCollection<Action>();
		var thread = new Thread(() => { foreach (var next in work.GetConsumingEnumerable()) next(); }) { IsBackground = true };
		thread.SetApartmentState(ApartmentState.STA);
		thread.Start();
		return work;
	}

	/// <summary>Runs the program's own Main with arguments, as the command line does.</summary>
	public static (int Code, string Out, string Error) Run(params string[] args)
	{
		var (oldOut, oldError) = (Console.Out, Console.Error);
		var (output, error) = (new StringWriter(), new StringWriter());
		Console.SetOut(output);
		Console.SetError(error);
		try
		{
			var code = (int)typeof(Config).Assembly.EntryPoint!.Invoke(null, [args])!;
			return (code, output.ToString(), error.ToString());
		}
		finally
		{
			Console.SetOut(oldOut);
			Console.SetError(oldError);
		}
	}
}
