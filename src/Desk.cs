namespace SwitchDesk;

/// <summary>One switchable thing the laptop can see - a monitor or a receiver/keyboard.</summary>
internal sealed record Found(
    string Kind,
    string Match,
    string Name,
    string Type,
    string Detail,
    int? Current,
    List<(int Value, string Label)> Choices,
    bool Known)
{
    public bool IsMonitor => Kind == "monitor";
}

internal static class Desk
{
    /// <summary>One at a time: hardware is read by a single caller, others queue.</summary>
    public static readonly Lock Gate = new();

    /// <summary>When a monitor won't say what it can do, these inputs are offered instead.</summary>
    private static readonly int[] UsualInputs = [15, 16, 17, 18, 27];

    /// <summary>What the attached monitors and receivers can switch between, and where each one stands.</summary>
    public static List<Found> Scan(Config config)
    {
        var found = new List<Found>();
        // Both scans run under one hold of the gate, so a second caller never sees monitors and
        // receivers from different moments.
        using (Gate.EnterScope())
        {
            try
            {
                var monitors = MonitorControl.Open();
                try
                {
                    foreach (var monitor in monitors)
                    {
                        var profile = config.ProfileFor(monitor);
                        var inputs = profile?.Inputs is { Count: > 0 }
                            ? profile.Inputs.Select(i => i.Value).ToList()
                            : MonitorControl.ReadCapabilities(monitor.Handle) is { } caps
                                ? MonitorControl.InputsFromCapabilities(caps)
                                : new List<int>();

                        // Trust the profile over the capabilities string, then fall back to a handful of usual inputs.
                        if (inputs.Count == 0) inputs = UsualInputs.ToList();

                        found.Add(new Found(
                            "monitor",
                            monitor.Manufacturer.Length > 0 && monitor.Product.Length > 0 ? $"{monitor.Manufacturer}-{monitor.Product}" : monitor.Label,
                            monitor.Label,
                            "monitor",
                            "Monitor · " + Count(inputs.Count, "input"),
                            MonitorControl.ReadInput(monitor.Handle),
                            inputs.Select(v => (v, InputLabel(v, profile))).ToList(),
                            monitor.Profile is not null));
                    }
                }
                finally
                {
                    // Handles are released even when a capability or input read throws, before
                    // that exception reaches the catch below.
                    MonitorControl.Close(monitors);
                }
            }
            catch (Exception ex) { Config.Log("Scan: monitors: " + ex.Message); }

            try
            {
                foreach (var receiver in LogitechDevice.OpenAll())
                {
                    using (receiver)
                    {
                        // A device that answered the lookup but reports no change-host index is skipped.
                        if (receiver.ChangeHostIndexOrZero() == 0 && receiver.AnsweredLookup) continue;

                        var ch = receiver.GetChannelOrNull();
                        // Without a read-back channel count or a profile count, three Easy-Switch
                        // channels are assumed.
                        var count = ch?.Count ?? receiver.Profile?.Channels ?? 3;

                        var kind = receiver.DeviceType ?? "device";
                        var transport = receiver.Transport switch
                        {
                            "bluetooth-le" => "Bluetooth",
                            "usb" => "USB",
                            _ => "USB receiver",
                        };
                        found.Add(new Found(
                            "logitech",
                            receiver.Pid ?? receiver.Name,
                            receiver.Name,
                            kind,
                            $"{char.ToUpperInvariant(kind[0])}{kind[1..]} · {transport} · {Count(count, "Easy-Switch channel")}",
                            ch?.Current,
                            Channels(count),
                            receiver.Profile is not null));
                    }
                }
            }
            catch (Exception ex) { Config.Log("Scan: devices: " + ex.Message); }
        }
        return found;
    }

    /// <summary>
    /// Pluralises by adding "s" except for exactly one, e.g. Count(2, "input") gives "2 inputs".
    /// </summary>
    private static string Count(int n, string noun) => $"{n} {noun}{(n == 1 ? "" : "s")}";

    /// <summary>The hardware's own channel numbers, named in general.</summary>
    public static List<(int Value, string Label)> Channels(int count) =>
        Enumerable.Range(1, count).Select(c => (c, $"Channel {c}")).ToList();

    /// <summary>The profile's label for a hardware number, or a generic one when the profile doesn't know it.</summary>
    public static string InputLabel(int value, MonitorProfile? profile)
    {
        var label = Profiles.InputLabel(value, profile);
        return label != "unknown" ? label : $"Input {value}";
    }

    /// <summary>The numbers to offer for a device whose panel read back nothing - what the profile covers for a monitor, what a channel count covers for a receiver.</summary>
    public static List<(int Value, string Label)> FallbackChoices(DeskDevice device)
    {
        if (!device.IsMonitor) return Channels(Profiles.FindDevice(device.Match)?.Channels ?? 3);
        // A match such as "ABC-123" splits into manufacturer and product; any other number of
        // parts searches by name and match alone.
        var parts = device.Match.Split('-');
        var profile = Profiles.FindMonitor(device.Profile)
            ?? Profiles.FindMonitor(parts.Length == 2 ? parts[0] : "", parts.Length == 2 ? parts[1] : "", [device.Name, device.Match]);
        // The same precedence as the scan: profile inputs when it lists any, otherwise the usual
        // inputs.
        var values = profile?.Inputs is { Count: > 0 } ? profile.Inputs.Select(i => i.Value) : UsualInputs;
        return values.Select(v => (v, InputLabel(v, profile))).ToList();
    }
}
