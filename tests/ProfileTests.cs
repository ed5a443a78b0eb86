/*
 * Tests the program's profile download and report against an HttpListener on loopback port 8766.
 * The module initializer points SWITCHDESK_SERVER there before any test runs. TestSite serves
 * index.json, which lists each file with its SHA-256, and serves the files by their path under
 * /profiles/. Any other path gets a 404, and every POST body is recorded. The tests run the
 * command line or Profiles.UpdateAsync, then inspect Profiles.UserFolder, Config.Folder and
 * Config.
 */
using System.Net;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;

namespace SwitchDesk.Tests;

/// <summary>Profile updates and reports against a small site on loopback.</summary>
public sealed class ProfileTests
{
	private const string Site = "http://127.0.0.1:8766/";

	/// <summary>
	/// A module initializer runs when the test assembly loads, so every TestDesk.Run sees the
	/// variable.
	/// </summary>
	[ModuleInitializer]
	internal static void PointAtTheTestSite() => Environment.SetEnvironmentVariable("SWITCHDESK_SERVER", Site);

	/// <summary>Serves the files given, by path, with an index; saves what is posted.</summary>
	private sealed class TestSite : IDisposable
	{
		private readonly HttpListener listener = new();
		public readonly List<string> Posted = [];

		/// <summary>
		/// claimedHashes lets a test list, for some files, a hash that does not match their
		/// content.
		/// </summary>
		public TestSite(Dictionary<string, string> files, Dictionary<string, string>? claimedHashes = null)
		{
			listener.Prefixes.Add(Site);
			listener.Start();
			// The computed hash is the SHA-256 of the UTF-8 text, as 64 lower-case hex digits.
			string Hash(string file) => claimedHashes?.TryGetValue(file, out var h) == true ? h
				: BitConverter.ToString(SHA256.Create().ComputeHash(Encoding.UTF8.GetBytes(files[file]))).Replace("-", "").ToLowerInvariant();
			// Any path not under "devices/" is listed among monitors, so "other/elsewhere.json"
			// and the "../" path are offered as monitor files too.
			string Entries(string kind) => string.Join(",", files.Keys.Where(f => !f.StartsWith("devices/") == (kind == "monitors"))
				.Select(f => $"{{\"file\":\"{f}\",\"sha256\":\"{Hash(f)}\"}}"));
			var index = $"{{\"monitors\":[{Entries("monitors")}],\"devices\":[{Entries("devices")}]}}";
			// The loop runs on a pool thread; GetContext throws once Dispose closes the listener,
			// and that ends it.
			Task.Run(() =>
			{
				while (listener.IsListening)
				{
					HttpListenerContext context;
					try { context = listener.GetContext(); } catch (Exception) { return; }
					var path = context.Request.Url!.AbsolutePath.Replace("/profiles/", "");
					// Every POST gets the same answer; a GET gets the index, a known file, or
					// null, which becomes a 404 with an empty body.
					string? body = context.Request.HttpMethod == "POST" ? "Report received." : path == "index.json" ? index : files.TryGetValue(path, out var f) ? f : null;
					if (context.Request.HttpMethod == "POST") Posted.Add(new StreamReader(context.Request.InputStream).ReadToEnd());
					context.Response.StatusCode = body == null ? 404 : 200;
					var bytes = Encoding.UTF8.GetBytes(body ?? "");
					context.Response.OutputStream.Write(bytes, 0, bytes.Length);
					context.Response.Close();
				}
			});
		}

		public void Dispose() => listener.Close();
	}

	private const string Acme = """{ "id": "acme-view-24", "name": "View 24", "match": { "edidManufacturer": "ACM", "edidProduct": "0042" } }""";

	[Fact]
	public void UpdateCountsNewAndChangedThenIsUpToDate()
	{
		new TestDesk();
		// The config starts empty, so every profile the site offers counts as new.
		new Config().Save();
		using (new TestSite(new() { ["monitors/acme.json"] = Acme }))
			Assert.Equal("Hardware profiles: 1 new, 0 updated (1 known).", TestDesk.Run("--update-profiles").Out.Trim());
		// One file changes content and one is added, giving 1 updated and 1 new; the next run
		// finds every hash unchanged.
		using (new TestSite(new() { ["monitors/acme.json"] = Acme.Replace("View 24", "View 24 Pro"), ["devices/k.json"] = """{ "pids": ["B36B"] }""" }))
		{
			Assert.Equal("Hardware profiles: 1 new, 1 updated (2 known).", TestDesk.Run("--update-profiles").Out.Trim());
			Assert.Equal("Hardware profiles are up to date (2 known).", TestDesk.Run("--update-profiles").Out.Trim());
		}
		Assert.Contains("View 24 Pro", File.ReadAllText(Path.Combine(Profiles.UserFolder, "monitors", "acme.json")));
		// The monitor the site described is now recognised by --detect.
		Assert.Contains("profile: acme-view-24", TestDesk.Run("--detect").Out);
		// A successful update records when the profiles were checked.
		Assert.NotNull(Config.Load().ProfilesChecked);
	}

	[Fact]
	public void UpdateWritesOnlyWhatMatchesItsHashInsideTheFolder()
	{
		new TestDesk();
		var files = new Dictionary<string, string>
		{
			["monitors/good.json"] = Acme,
			["monitors/bad.json"] = Acme,
			["monitors/../../escape.json"] = Acme,
			["other/elsewhere.json"] = Acme,
		};
		// bad.json claims a hash that does not match its content.
		using (new TestSite(files, new() { ["monitors/bad.json"] = new string('0', 64) }))
		{
			var result = Profiles.UpdateAsync().Result;
			Assert.Null(result.Error);
			// Only good.json is added; bad.json fails its hash check, and the two paths outside
			// monitors and devices are not written.
			Assert.Equal((1, 0, 2), (result.Added, result.Updated, result.Total));
		}
		Assert.Equal(["good.json"], Directory.GetFiles(Path.Combine(Profiles.UserFolder, "monitors")).Select(Path.GetFileName));
		// The "../../" path was not resolved into a file above the profiles folder.
		Assert.False(File.Exists(Path.Combine(Config.Folder, "escape.json")));
	}

	[Fact]
	public void ReportSendsDetectAndNotes()
	{
		new TestDesk();
		// With no files, the index is empty, but the site still answers the POST.
		using (var site = new TestSite([]))
		{
			var report = TestDesk.Run("--report", "my notes");
			Assert.Equal((0, "Report received.", ""), (report.Code, report.Out.Trim(), report.Error));
			// The posted body is JSON carrying the notes and the detect output, including the
			// first monitor's name.
			Assert.Contains("\"notes\": \"my notes\"", site.Posted.Single());
			Assert.Contains("DELL U2720Q", site.Posted.Single());
		}
		// After the site is disposed, nothing answers, so both the report and the profile update
		// exit with 1.
		var offline = TestDesk.Run("--report");
		Assert.Equal(1, offline.Code);
		Assert.StartsWith("Report failed:", offline.Error);
		Assert.Equal(1, TestDesk.Run("--update-profiles").Code);
	}
}
