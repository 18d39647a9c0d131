/*
 * Drives the report designer's definition endpoints over HTTP against the database-backed
 * definition storage. The test seeds a header with one version. It then lists and reads the
 * definition, and saves it by file name, by header GUID and under a new name, checking that each
 * save to the seeded header added a version. Finally it deletes both definitions and expects them
 * to be gone from reads and from the list. An unknown definition folder is expected to give 404.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Talrenia.TelerikReporting.Data;

namespace Talrenia.TelerikReporting.Tests;

[Collection("host")]
public class DesignerTests(HostFixture host)
{
	[Fact]
	public async Task DbDefinitionStorage_ListsGetsSavesByNameOrGuid_AndSoftDeletes()
	{
		// Random file names keep this header apart from other rows in the shared test database.
		var header = new ReportHeader { IDReportHeader = Guid.NewGuid(), FileName = $"Designer{Guid.NewGuid():N}.trdp" };
		using (var scope = host.Services.CreateScope())
		{
			var db = scope.ServiceProvider.GetRequiredService<IReportingDbContext<Guid>>();
			db.ReportHeader.Add(header);
			db.ReportVersion.Add(new ReportVersion { ReportHeaderID = header.IDReportHeader, Version = 1, BinaryData = Encoding.UTF8.GetBytes("v1") });
			await db.SaveChangesAsync();
		}

		var client = host.CreateClient();
		var definition = $"api/reportdesigner/definitions/{header.FileName}";
		// Save PUTs the raw text as octet-stream bytes, and any non-success status fails the test.
		async Task Save(string id, string text)
		{
			var content = new ByteArrayContent(Encoding.UTF8.GetBytes(text));
			content.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
			(await client.PutAsync($"api/reportdesigner/definitions/{id}", content)).EnsureSuccessStatusCode();
		}

		Assert.Contains(header.FileName, await client.GetStringAsync("api/reportdesigner/definitions"));
		Assert.Equal("v1", await client.GetStringAsync(definition));
		await Save(header.FileName, "v2");
		// The header GUID and its file name address the same definition, so this save follows "v2"
		// and the read below gives "v3".
		await Save(header.IDReportHeader.ToString(), "v3");
		var freshName = $"New{Guid.NewGuid():N}.trdp";
		var fresh = $"api/reportdesigner/definitions/{freshName}";
		// A name with no existing header creates a new definition, readable straight away by that
		// name.
		await Save(freshName, "new");
		Assert.Equal("new", await client.GetStringAsync(fresh));
		Assert.Equal("v3", await client.GetStringAsync(definition));
		using (var scope = host.Services.CreateScope())
		{
			var versions = scope.ServiceProvider.GetRequiredService<IReportingDbContext<Guid>>().ReportVersion.Where(v => v.ReportHeaderID == header.IDReportHeader);
			// Saves add versions rather than overwrite: the seeded 1, then 2 for "v2" and 3 for
			// "v3".
			Assert.Equal([1, 2, 3], await versions.OrderBy(v => v.Version).Select(v => v.Version).ToListAsync());
		}

		await client.DeleteAsync(fresh);
		Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync(fresh)).StatusCode);
		// Deleting by GUID also makes the definition unreachable by its file name and drops it
		// from the listing.
		await client.DeleteAsync($"api/reportdesigner/definitions/{header.IDReportHeader}");
		Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync(definition)).StatusCode);
		Assert.DoesNotContain(header.FileName, await client.GetStringAsync("api/reportdesigner/definitions"));
		// A folder uri that matches nothing is expected to produce 404, not an error status.
		Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync("api/reportdesigner/definitionfolders?uri=Nowhere")).StatusCode);
	}
}
