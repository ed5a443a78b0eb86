using System.Net.Http;
using System.Net.Http.Json;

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
			using var response = await http.PostAsJsonAsync(Profiles.Server + "report",
				new { version = App.Version, detect, contributor, notes }, Profiles.Json);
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
