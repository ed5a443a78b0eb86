/*
 * Builds the plain-text report for `--detect` by walking every monitor and every Logitech device
 * that is found. Each monitor line shows its EDID identity, the profile in use, its current input
 * and the inputs its capabilities string reports. Each device line shows its host-switching
 * channel, or the reason none was read. For a monitor or device with no built-in profile, the
 * report adds a JSON draft profile, indented under the entry, that can be saved and edited.
 * Monitor handles are released before the devices are read, and each device is disposed after its
 * own entry.
 */
using HidSharp;

namespace SwitchDesk;

// `SwitchDesk --detect` reports what this computer found, in terms the profiles use. It only reads
// from monitors and devices and never writes to them.
internal static class Detect
{
    public static string Run(Config config)
    {
        var text = new System.Text.StringBuilder();
        text.AppendLine($"SwitchDesk {App.Version} --detect on Windows {Environment.OSVersion.Version} ({System.Runtime.InteropServices.RuntimeInformation.OSArchitecture})");
        // The header reports how many monitor and device profiles are known and when they were
        // last checked, or that they never were.
        text.AppendLine($"Known profiles: {Profiles.Monitors.Count} monitors, {Profiles.Devices.Count} devices" +
            (config.ProfilesChecked is { } t ? $", last checked for new ones {t:yyyy-MM-dd}" : ", never checked for new ones"));
        text.AppendLine();

        var monitors = MonitorControl.Open();
        // The finally block closes the monitors even if reading one of them throws.
        try
        {
            if (monitors.Count == 0)
                text.AppendLine("No monitor found. DDC/CI may be off in the monitor's menu, or the connection may not carry it.");
            for (var i = 0; i < monitors.Count; i++)
            {
                var m = monitors[i];
                var profile = config.ProfileFor(m);
                // The profile shown is the one matched to the monitor itself. Failing that, it is
                // the one from config.ProfileFor, marked as chosen in Settings, and otherwise
                // "none".
                text.AppendLine($"Monitor {i + 1}: {m.Label}   EDID {m.Manufacturer}-{m.Product}   device {m.Device}   profile: {m.Profile?.Id ?? (profile != null ? profile.Id + " (chosen in Settings)" : "none")}");
                var current = MonitorControl.ReadInput(m.Handle);
                text.AppendLine($"  current input: {current?.ToString() ?? "no answer"}{(current is { } v ? $" ({Profiles.InputLabel(v, profile)})" : "")}");
                var caps = MonitorControl.ReadCapabilities(m.Handle);
                var fromCaps = caps == null ? new List<int>() : MonitorControl.InputsFromCapabilities(caps);
                if (fromCaps.Count > 0)
                    text.AppendLine($"  inputs from capabilities: {string.Join(" ", fromCaps.Select(v => $"{v:X2}"))}  (decimal {string.Join(", ", fromCaps)})");
                else
                    text.AppendLine("  inputs from capabilities: not reported");
                // Input names come from the capabilities when it lists any, and otherwise from the
                // profile's inputs. With neither, the list is empty and the names line is skipped.
                var inputs = fromCaps.Count > 0 ? fromCaps : profile?.Inputs.Select(x => x.Value).ToList() ?? new List<int>();
                if (inputs.Count > 0)
                    text.AppendLine("  input names: " + string.Join(", ", inputs.Select(v => $"{v} {Profiles.InputLabel(v, profile)}")));
                // Long capabilities strings are cut to their first 600 characters and marked with
                // an ellipsis to keep the report readable.
                if (caps != null) text.AppendLine("  raw capabilities: " + (caps.Length <= 600 ? caps : caps[..600] + "…"));
                if (m.Profile == null)
                {
                    text.AppendLine();
                    // The suggested file name is manufacturer-product-slug of the label, in lower
                    // case.
                    text.AppendLine($"  Draft profile (save as profiles/monitors/{(m.Manufacturer + "-" + m.Product + "-" + Config.Slug(m.Label)).ToLowerInvariant()}.json, then fix the names; \"?\" marks an MCCS guess):");
                    text.AppendLine(Indent(DraftMonitor(m, caps, fromCaps)));
                }
                text.AppendLine();
            }
        }
        finally { MonitorControl.Close(monitors); }

        var devices = LogitechDevice.OpenAll();
        if (devices.Count == 0)
            text.AppendLine("No Logitech device found. Bluetooth devices must be paired with this PC; receiver support is untested.");
        for (var i = 0; i < devices.Count; i++)
        {
            // The using declaration disposes each device at the end of its loop pass.
            using var device = devices[i];
            text.AppendLine($"Device {i + 1}: {device.Describe()}");
            try
            {
                // A device that answers with its channel shows the Change Host index and channel.
                // Otherwise, AnsweredLookup decides between "no host switching" and "did not
                // answer".
                text.AppendLine(device.GetChannel() is var (current, count)
                    ? $"  Change Host feature index 0x{device.ChangeHostIndexOrZero():X2}, channel {current} of {count}"
                    : device.AnsweredLookup
                        ? "  no host switching (feature 0x1814 not present, or the device did not answer)"
                        : "  did not answer the feature lookup (asleep or out of range?); try again after pressing a key or moving the mouse");
            }
            catch (Exception exception) { text.AppendLine($"  {exception.Message}"); }
            // The exception handler above only catches failures from the channel lookup, so the
            // draft is still printed after one.
            if (device.Profile == null)
                text.AppendLine(Indent(DraftDevice(device)));
        }
        // TrimEnd drops the blank lines left after the last entry.
        return text.ToString().TrimEnd();
    }

    private static string DraftMonitor(MonitorInfo m, string? caps, List<int> inputs)
    {
        // MCCS input values: DisplayPort 1, DisplayPort 2, HDMI 1, HDMI 2.
        var values = inputs.Count > 0 ? inputs : new List<int> { 15, 16, 17, 18 };
        // The draft leaves Brand and Contributor empty and marks both platforms untested, so the
        // user fills those in.
        var profile = new MonitorProfile
        {
            Id = m.Manufacturer + "-" + m.Product,
            Brand = "",
            Name = m.Label,
            Match = new MonitorMatch
            {
                EdidManufacturer = m.Manufacturer,
                EdidProduct = m.Product,
                ModelStrings = new[] { m.EdidName, caps is null ? null : MonitorControl.ModelFromCapabilities(caps) }
                    .Where(s => !string.IsNullOrWhiteSpace(s)).Select(s => s!).Distinct().ToList()
            },
            Inputs = values.Select(v => new InputName { Value = v, Name = Profiles.InputLabel(v, null) }).ToList(),
            Notes = inputs.Count > 0 ? "" : "The monitor did not list its inputs; these are the usual ones. Check each.",
            Tested = new Tested { Windows = false, Macos = false },
            Contributor = "",
        };
        return System.Text.Json.JsonSerializer.Serialize(profile, Profiles.Json);
    }

    private static string DraftDevice(LogitechDevice d) => System.Text.Json.JsonSerializer.Serialize(new DeviceProfile
    {
        Pids = d.Pid is null ? [] : [d.Pid],
        Name = d.ReportedName ?? d.Name,
        Type = d.DeviceType ?? "",
        Transports = [d.Transport],
        ChangeHostFeatureIndex = d.ChangeHostIndexOrZero() is var index and > 0 ? index : null,
        Channels = d.GetChannelOrNull()?.Count,
        Tested = new Tested { Windows = false, Macos = false },
    }, Profiles.Json);

    /// <summary>
    /// Splits on '\n' and trims a trailing '\r' from each line, so both LF and CRLF text are
    /// indented by two spaces per line.
    /// </summary>
    private static string Indent(string text) => string.Join(Environment.NewLine, text.Split('\n').Select(l => "  " + l.TrimEnd('\r')));
}
