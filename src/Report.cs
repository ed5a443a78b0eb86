using System.Net.Http;
using System.Text;
using System.Text.Json;

namespace SwitchDesk;

/// <summary>Sends what --detect found to the profile site, so a profile can be written for the hardware.</summary>
internal static class Report
{
	public sealed record Result(bool Ok, string Message);

	/// <param name="contributor">Who to credit in a profile made from this report; null sends none.</param>
	public static async Task<Result> SendAsync(string detect, string? contributor, string? notes)
	{
		try
		{
			using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(20) };
			http.DefaultRequestHeaders.UserAgent.ParseAdd("SwitchDesk/" + App.Version);
			// Sent with its length rather than chunked, which not every server takes.
			var body = JsonSerializer.Serialize(new { version = App.Version, detect, contributor, notes }, Profiles.Json);
			using var response = await http.PostAsync(Profiles.Server + "report", new StringContent(body, Encoding.UTF8, "application/json"));
			var answer = (await response.Content.ReadAsStringAsync()).Trim();
			return response.IsSuccessStatusCode
				? new Result(true, answer.Length > 0 ? answer : "Report sent.")
				: new Result(false, $"Report not taken: {(int)response.StatusCode} {answer}".TrimEnd());
		}
		catch (Exception e)
		{
			return new Result(false, "Report failed: " + (e.InnerException?.Message ?? e.Message));
		}
	}
}
