/*
 * Walks the report viewer's REST protocol end to end over HTTP. It registers a client, reads the
 * parameters, creates an instance and a PDF document, then checks the document info, the content
 * and the instance progress. Finally it deletes the instance and expects the progress to read
 * incomplete and the document info to fail.
 */
using System.Net;
using System.Net.Http.Json;
using Newtonsoft.Json.Linq;

namespace Talrenia.TelerikReporting.Tests;

[Collection("host")]
public class ViewerTests(HostFixture host)
{
	[Fact]
	public async Task ViewerFlow_RunsFromParametersToDelete()
	{
		var client = host.CreateClient();
		// Read awaits the request, fails the test on any non-success status and parses the body as
		// JSON.
		async Task<JToken> Read(Task<HttpResponseMessage> request) => JToken.Parse(await (await request).EnsureSuccessStatusCode().Content.ReadAsStringAsync());
		var reportSource = new { Report = "Sales.trdp", ParameterValues = new Dictionary<string, object> { ["Region"] = "West", ["Years"] = new[] { 2024, 2025 } } };

		// Response field names are camelCase, hence "clientId" here.
		var clientId = (string)(await Read(client.PostAsync("api/reports/clients", null)))["clientId"];
		var parameters = await Read(client.PostAsJsonAsync($"api/reports/clients/{clientId}/parameters", reportSource));
		Assert.Equal([2023, 2024, 2025, 2026], parameters.Single(p => (string)p["name"] == "Years")["availableValues"].Values<int>());
		var instances = $"api/reports/clients/{clientId}/instances";
		var instanceId = (string)(await Read(client.PostAsJsonAsync(instances, reportSource)))["instanceId"];
		var documents = $"{instances}/{instanceId}/documents";
		var documentId = (string)(await Read(client.PostAsJsonAsync(documents, new { Format = "PDF" })))["documentId"];
		// The document is already reported ready right after CreateDocument returns.
		Assert.True((bool)(await Read(client.GetAsync($"{documents}/{documentId}/info")))["documentReady"]);
		Assert.Contains("Region=West, Year=2025, Amount=25004", await client.GetStringAsync($"{documents}/{documentId}"));
		// Progress is queried by instance alone, outside the clients path.
		var progress = await Read(client.GetAsync($"api/reports/instances/{instanceId}/progress"));
		Assert.Equal((100m, true), ((decimal)progress["progressPercentage"], (bool)progress["progressComplete"]));

		Assert.Equal(HttpStatusCode.NoContent, (await client.DeleteAsync($"{instances}/{instanceId}")).StatusCode);
		// After deletion, progress still answers, but reports the instance as incomplete rather
		// than returning an error.
		Assert.False((bool)(await Read(client.GetAsync($"api/reports/instances/{instanceId}/progress")))["progressComplete"]);
		Assert.False((await client.GetAsync($"{documents}/{documentId}/info")).IsSuccessStatusCode);
	}
}
