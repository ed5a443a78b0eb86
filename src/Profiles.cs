/*
 * Loads monitor and device hardware profiles from JSON files in a user folder and from embedded
 * resources. Disk files override embedded ones that have the same key, and each merged list is
 * cached until Reload clears it. The lookup methods search those cached lists in order, so disk
 * entries are found first. UpdateAsync fetches the server index, downloads only files whose hash
 * differs from the current copy, writes those whose hash matches the index, then calls Reload.
 */
using System.Net.Http;
using System.Net.Http.Json;
using System.Reflection;
using System.Security.Cryptography;
using System.Text.Json;

namespace SwitchDesk;

/// <summary>
/// Hardware data lives in JSON rather than in the binary, so a new KVM or daisy‑chained monitor
/// is added by dropping a file into the profiles folder beside the configuration. The catalog in
/// profiles/ ships embedded; Check for updates fetches anything newer from the profile server.
/// </summary>
internal static class Profiles
{
	/// <summary>
	/// An empty or unset variable falls back to the built-in server; trailing slashes are trimmed
	/// and exactly one added, so "host//" and "host" both become "host/".
	/// </summary>
	public static readonly string Server = Environment.GetEnvironmentVariable("SWITCHDESK_SERVER") is { Length: > 0 } server
		? server.TrimEnd('/') + "/" : "https://profiles.example/";
	public static readonly string RawBase = Server + "profiles/";

	public static string UserFolder { get; } = Path.Combine(Config.Folder, "profiles");

	public static readonly JsonSerializerOptions Json = new()
	{
		PropertyNameCaseInsensitive = true,
		PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
		WriteIndented = true,
		DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull
	};

	private static List<MonitorProfile>? monitors;
	private static List<DeviceProfile>? devices;

	public static IReadOnlyList<MonitorProfile> Monitors => monitors ??= Load<MonitorProfile>("monitors", p => p.Id);
	/// <summary>
	/// Devices are keyed by their whole pid list joined with commas, so a disk file replaces an
	/// embedded one only when it lists the same pids in the same order.
	/// </summary>
	public static IReadOnlyList<DeviceProfile> Devices => devices ??= Load<DeviceProfile>("devices", p => string.Join(",", p.Pids));

	public static void Reload()
	{
		monitors = null;
		devices = null;
	}

	/// <summary>Files on disk win over the embedded copy, by id/pid.</summary>
	private static List<T> Load<T>(string kind, Func<T, string> key)
	{
		var result = new List<T>();

		var folder = Path.Combine(UserFolder, kind);
		if (Directory.Exists(folder))
		{
			foreach (var file in Directory.GetFiles(folder, "*.json").Order())
			{
				try
				{
					// Only JsonException is caught, so an unreadable file still throws out of
					// Load; a file whose JSON is null is skipped.
					if (JsonSerializer.Deserialize<T>(File.ReadAllText(file), Json) is T item)
						result.Add(item);
				}
				catch (JsonException e)
				{
					Config.Log($"Profile {file} skipped: {e.Message}");
				}
			}
		}

		var assembly = typeof(Profiles).Assembly;
		var embedded = new List<T>();
		foreach (var name in assembly.GetManifestResourceNames()
			         .Where(n => n.StartsWith($"profiles/{kind}/", StringComparison.Ordinal)).Order())
		{
			using var stream = assembly.GetManifestResourceStream(name)!;
			try
			{
				if (JsonSerializer.Deserialize<T>(stream, Json) is T item)
					embedded.Add(item);
			}
			catch (JsonException e)
			{
				Config.Log($"Embedded profile {name} skipped: {e.Message}");
			}
		}

		var keys = new HashSet<string>(result.Select(key), StringComparer.OrdinalIgnoreCase);
		// HashSet.Add returns false for a key already present, so an embedded profile is dropped
		// when a disk file has the same key, ignoring case; disk files sharing a key are all kept.
		// Example: disk "x" with embedded "X" and "y" gives disk x, embedded y.
		result.AddRange(embedded.Where(p => keys.Add(key(p))));
		return result;
	}

	public static MonitorProfile? FindMonitor(string? id) =>
		string.IsNullOrEmpty(id) ? null : Monitors.FirstOrDefault(p => p.Id.Equals(id, StringComparison.OrdinalIgnoreCase));

	public static MonitorProfile? FindMonitor(string manufacturer, string product, IEnumerable<string> modelStrings)
	{
		// EDID maker+product is tried first; the model strings reported by the monitor
		// are only a fallback.
		var edid = Monitors.FirstOrDefault(p =>
			manufacturer.Length > 0 && product.Length > 0 &&
			string.Equals(p.Match.EdidManufacturer, manufacturer, StringComparison.OrdinalIgnoreCase) &&
			string.Equals(p.Match.EdidProduct, product, StringComparison.OrdinalIgnoreCase));
		if (edid != null) return edid;

		var reported = modelStrings.Where(s => !string.IsNullOrWhiteSpace(s)).Select(s => s!).ToList();
		// Each non-empty profile model string is tested as a case-insensitive substring of every
		// reported string, so "XY27" matches a reported "Monitor XY27 Pro"; the first match in
		// list order wins.
		return Monitors.FirstOrDefault(p => p.Match.ModelStrings.Any(
			m => m.Length > 0 && reported.Any(r => r.Contains(m, StringComparison.OrdinalIgnoreCase))));
	}

	public static DeviceProfile? FindDevice(string? pid) =>
		string.IsNullOrEmpty(pid) ? null : Devices.FirstOrDefault(d => d.Pids.Any(p => p.Equals(pid, StringComparison.OrdinalIgnoreCase)));

	public static readonly IReadOnlyDictionary<int, string> StandardInputs = new Dictionary<int, string>
	{
		[1] = "VGA 1", [2] = "VGA 2", [3] = "DVI 1", [4] = "DVI 2", [5] = "Composite 1", [6] = "Composite 2",
		[7] = "S-Video 1", [8] = "S-Video 2", [12] = "Component 1", [13] = "Component 2", [14] = "Component 3",
		[15] = "DisplayPort 1", [16] = "DisplayPort 2", [17] = "HDMI 1", [18] = "HDMI 2", [27] = "USB-C",

		[144] = "HDMI 1 (LG)", [145] = "HDMI 2 (LG)", [208] = "DisplayPort 1 (LG)", [209] = "DisplayPort 2 (LG)",
		[210] = "USB-C (LG)"
	};

	public static string InputLabel(int value, MonitorProfile? profile) =>
		profile?.InputName(value) is { } name ? name
		: StandardInputs.TryGetValue(value, out var standard) ? $"{standard}?" : "unknown";

	public sealed record UpdateResult(int Added, int Updated, int Total, string? Error)
	{
		public override string ToString() => Error != null ? $"Profile update failed: {Error}"
			: Added + Updated == 0 ? $"Hardware profiles are up to date ({Total} known)."
			: $"Hardware profiles: {Added} new, {Updated} updated ({Total} known).";
	}

	/// <summary>
	/// Fetches the published index and any files it lists whose hash differs from the local file,
	/// or from the embedded copy when there is no local file. Files are only written when their
	/// content hash matches the index, so a corrupted or partial download cannot replace a good file.
	/// </summary>
	public static async Task<UpdateResult> UpdateAsync(CancellationToken ct = default)
	{
		try
		{
			using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(20) };
			http.DefaultRequestHeaders.UserAgent.ParseAdd("SwitchDesk/" + App.Version);

			var index = await http.GetFromJsonAsync<ProfileIndex>(RawBase + "index.json", Json, ct)
				?? throw new InvalidOperationException("empty index");

			// Only paths under monitors/ or devices/ without ".." are processed, and Total in the
			// result counts these.
			var entries = index.Monitors.Concat(index.Devices)
				.Where(e => (e.File.StartsWith("monitors/") || e.File.StartsWith("devices/")) && !e.File.Contains(".."))
				.ToList();

			int added = 0, updated = 0;
			foreach (var entry in entries)
			{
				var local = Path.Combine(UserFolder, entry.File.Replace('/', Path.DirectorySeparatorChar));
				var existed = File.Exists(local);
				// Without a local file the embedded copy's hash is compared, and with neither the
				// null hash differs from the index hash, so the file is downloaded; comparisons
				// ignore case because Hash yields lowercase hex.
				var currentHash = existed ? Hash(await File.ReadAllBytesAsync(local, ct)) : EmbeddedHash(entry.File);
				if (string.Equals(currentHash, entry.Sha256, StringComparison.OrdinalIgnoreCase))
					continue;

				var bytes = await http.GetByteArrayAsync(RawBase + entry.File, ct);
				// A download whose hash differs from the index is skipped uncounted, leaving the
				// current file.
				if (!string.Equals(Hash(bytes), entry.Sha256, StringComparison.OrdinalIgnoreCase))
					continue;
				// The result is discarded; invalid JSON throws here and ends the whole update
				// through the catch, keeping files already written.
				JsonSerializer.Deserialize<JsonElement>(bytes);

				Directory.CreateDirectory(Path.GetDirectoryName(local)!);
				await File.WriteAllBytesAsync(local, bytes, ct);
				if (existed) updated++; else added++;
			}

			// Reached only when every entry succeeded; on an error the caches are left as they
			// were.
			Reload();
			return new UpdateResult(added, updated, entries.Count, null);
		}
		catch (Exception e) { return new UpdateResult(0, 0, 0, e.Message); }
	}

	private static string? EmbeddedHash(string file)
	{
		using var stream = typeof(Profiles).Assembly.GetManifestResourceStream("profiles/" + file);
		if (stream == null) return null;
		using var buffer = new MemoryStream();
		stream.CopyTo(buffer);
		return Hash(buffer.ToArray());
	}

	private static string? Hash(byte[] bytes) => Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();
}
