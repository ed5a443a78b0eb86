using System.Diagnostics;

namespace SwitchDesk;

internal static class Switcher
{
	const int Requests = 3;
	const int ConfirmDelay = 500;

	/// <returns>one line per device, and whether it failed.</returns>
	public static List<(string Text, bool IsError)> Switch(Target target, Config config, string from)
	{
		// Switches are serialized: a second click waits here rather than interleaving
		// requests to the same devices.
		using (Desk.Gate.EnterScope())
		{
			var results = new List<(string Text, bool IsError)>();

			// Only devices with a recorded position for this target are switched.
			var mappedDevices = config.Devices.Where(d => !d.IsMonitor && target.Positions.ContainsKey(d.Id)).ToList();
			var moved = new List<(LogitechDevice Device, int DeskChannel, int? WasChannel)>();
			var monitorMoves = new List<(DeskDevice Device, int Input, int? WasInput, string? Error)>();

			// ---- Keyboard and mouse ----
			if (mappedDevices.Count > 0)
			{
				List<LogitechDevice>? attached = null;
				try { attached = LogitechDevice.OpenAll(); }
				catch (Exception e) { results.Add(("Keyboard and mouse: " + e.Message, true)); }

				var seen = new HashSet<DeskDevice>();
				foreach (var device in attached ?? [])
				{
					// Entries with a match string are preferred over catch-all ones.
					var wanted = mappedDevices.Where(w => w.Matches(device)).OrderBy(w => w.Match.Length == 0).FirstOrDefault();
					if (wanted == null)
					{
						// Nothing in this target asked to move it, so it is left where it is.
						device.Dispose();
						continue;
					}

					seen.Add(wanted);
					var channel = target.Positions[wanted.Id];
					var supportsHostSwitching = device.ChangeHostIndexOrZero() != 0;
					var current = supportsHostSwitching ? device.GetChannelOrNull() : null;
					var skip = !supportsHostSwitching ? (device.AnsweredLookup ? "does not support host switching" : "did not answer")
						: current?.Current == channel ? "already there, on channel " + channel
						: current != null && !(channel >= 1 && channel <= current.Value.Count) ? "has no channel " + channel : null;
					if (skip == null)
					{
						try { device.SetChannel(channel); moved.Add((device, channel, current?.Current)); continue; }
						catch (Exception e) { skip = e.Message; }
					}
					// Counted as a failure unless the device is already on the requested channel.
					results.Add((device.Name + ": " + skip, current?.Current != channel));
					device.Dispose();
				}

				// "Not found" is reported only when enumeration succeeded; an OpenAll failure was
				// already reported above.
				if (attached != null)
					foreach (var missing in mappedDevices.Where(w => !seen.Contains(w)))
						results.Add((missing.Name + ": not found", true));
			}

			// ---- Monitors ----
			var monitorDevices = config.Devices.Where(d => d.IsMonitor && target.Positions.ContainsKey(d.Id)).ToList();
			// Started before the first monitor request so the keyboard confirmation time counts
			// toward the monitors' settle delay.
			var timer = Stopwatch.StartNew();
			foreach (var monitor in monitorDevices)
			{
				var input = target.Positions[monitor.Id];
				try { monitorMoves.Add((monitor, input, MonitorControl.SetInput(input, Selector(monitor)), null)); }
				catch (Exception e) { monitorMoves.Add((monitor, input, null, e.Message)); }
			}

			// ---- Confirm the keyboards and mice actually landed ----
			// A device that no longer answers is taken as already switched away.
			foreach (var (device, channel, wasChannel) in moved)
			{
				using (device)
				{
					var requests = 1;
					var switchedAway = false;
					while (true)
					{
						Thread.Sleep(ConfirmDelay);
						var now = device.GetChannelOrNull();
						if (now == null || now.Value.Current == channel)
							break; // landed, or no longer answering here
						// At most Requests (3) attempts, with ConfirmDelay (500 ms) before each
						// read, so roughly 1.5 s per device at worst.
						if (requests == Requests)
						{
							switchedAway = true;
							break;
						}
						try { device.SetChannel(channel); }
						catch (Exception e) when (e is TimeoutException or InvalidOperationException or IOException) { break; }
						requests++;
					}

					var wasText = wasChannel == null ? "" : $" from channel {wasChannel}";
					results.Add(switchedAway
						? ($"{device.Name}: still here after {requests} requests to move{wasText} to channel {channel}", true)
						: (device.Name + ": moved" + wasText + $" to channel {channel}" + (requests > 1 ? $" on request {requests}" : ""), false));
				}
			}

			// ---- Confirm the monitors ----
			// Give a monitor that accepted the request time to change before reading it back.
			var sinceSend = timer.ElapsedMilliseconds;
			// Sleeps only for the remainder, e.g. 180 ms elapsed waits 320 ms more; none if
			// keyboards already took longer.
			if (monitorMoves.Any(m => m.Error == null) && sinceSend < ConfirmDelay)
				Thread.Sleep(ConfirmDelay - (int)sinceSend);

			foreach (var (monitor, input, wasInput, error) in monitorMoves)
			{
				if (error != null)
				{
					results.Add((monitor.Name + ": " + error, true));
					continue;
				}

				int? reported = null;
				try { reported = MonitorControl.GetInput(Selector(monitor)); }
				catch (Exception) { }
				results.Add(($"{monitor.Name}: set to input {input}, was on {wasInput?.ToString() ?? "an input it did not report"}, "
					+ (reported == null ? "does not answer afterwards" : $"reads back {reported} after {timer.ElapsedMilliseconds} ms"), false));
			}

			Config.Log($"Switch to {target.Name} ({from})" +
				string.Concat(results.Select(l => $"{Environment.NewLine}    {(l.IsError ? "error" : "ok")}: {l.Text}")));
			return results;
		}
	}

	/// <summary>An empty string in a config file means "any monitor", which is not a valid selector.</summary>
	static string? Selector(DeskDevice monitor) => monitor.Match.Length > 0 ? monitor.Match : null;
}
