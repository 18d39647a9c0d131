/*
 * Exercises how the example host resolves and renders reports. The cases cover where a definition
 * comes from (latest stored version, else the file under wwwroot/Reports) and the refusal of
 * missing or out-of-folder names. They also cover query-string parameter conversion,
 * connection-string replacement across a report tree, fallback resolution and its logging,
 * parameter-only data loading, and the per-instance data cache that DeleteInstance clears. Tests
 * seed rows through IReportingDbContext in their own scope and inspect the resolved Report through
 * the HostFixture helpers.
 */
using System.Text;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using Newtonsoft.Json.Linq;
using Talrenia.TelerikReporting.Data;
using Talrenia.TelerikReporting.Example.Reports;
using Telerik.Reporting;
using Telerik.Reporting.Services.AspNetCore;

namespace Talrenia.TelerikReporting.Tests;

[Collection("host")]
public class RenderingTests(HostFixture host)
{
	[Fact]
	public async Task RenderReport_TakesTheLatestDbVersion_ElseTheFile_AndLogsAMissingReport()
	{
		using var scope = host.Services.CreateScope();
		var db = scope.ServiceProvider.GetRequiredService<IReportingDbContext<Guid>>();
		var stored = new ReportHeader { IDReportHeader = Guid.NewGuid(), FileName = $"Db{Guid.NewGuid():N}.trdp" };
		// A deleted header named like the file, with its own version, must be ignored, so
		// "Sales.trdp" below still renders from the file.
		var deleted = new ReportHeader { IDReportHeader = Guid.NewGuid(), FileName = "Sales.trdp", Deleted = true };
		db.ReportHeader.AddRange(stored, deleted);
		db.ReportVersion.AddRange(
			new ReportVersion { ReportHeaderID = stored.IDReportHeader, Version = 1, BinaryData = Encoding.UTF8.GetBytes("<Report Name=\"First\" />") },
			new ReportVersion { ReportHeaderID = stored.IDReportHeader, Version = 2, BinaryData = Encoding.UTF8.GetBytes("<Report Name=\"Second\" />") },
			new ReportVersion { ReportHeaderID = deleted.IDReportHeader, Version = 1, BinaryData = Encoding.UTF8.GetBytes("<Report Name=\"Deleted\" />") });
		await db.SaveChangesAsync();
		var helper = scope.ServiceProvider.GetRequiredService<ITelerikHelper>();

		// With versions 1 and 2 stored, the output names "Second", so the highest version wins.
		Assert.Equal("Report Second", Encoding.UTF8.GetString(await helper.RenderReport(stored.FileName, [])).Trim());
		var sales = Encoding.UTF8.GetString(await helper.RenderReport("Sales.trdp", []));
		Assert.StartsWith("Report Sales", sales);
		// The indented line shows a nested report rendered within the Sales output.
		Assert.Contains("  Report SalesNotes", sales);
		// A name found neither in the database nor in the reports folder throws.
		await Assert.ThrowsAsync<InvalidOperationException>(() => helper.RenderReport("Missing.trdp", []));
		var outside = Path.Combine(Path.GetTempPath(), $"Outside{Guid.NewGuid():N}.trdp");
		await File.WriteAllTextAsync(outside, "<Report Name=\"Outside\" />");
		// Both an absolute path and a relative path climbing out of the reports folder must be
		// refused, even though the file exists.
		foreach (var reportId in new[] { outside, Path.GetRelativePath(Path.GetDirectoryName(SalesFile(scope)), outside) })
		{
			await Assert.ThrowsAsync<InvalidOperationException>(() => helper.RenderReport(reportId, []));
		}
		File.Delete(outside);
		// The failed Missing.trdp render is logged at Error level with this exact text, which
		// LogSink captured.
		Assert.Contains("Error rendering report 'Missing.trdp' as PDF", host.Log.Errors);
	}

	[Fact]
	public async Task ReportClass_GetsConvertedParameters_AndItsRowsReachTheDocument()
	{
		// Years is given twice so that the host has to turn repeated query values into one list
		// parameter.
		var text = await host.CreateClient().GetStringAsync("/render/Sales.trdp?Region=West&Years=2024&Years=2025");

		Assert.Contains("Parameter Region = West", text);
		// Rows for both requested years appear, so both Years values reached the report.
		Assert.Contains("  Region=West, Year=2024, Amount=24004", text);
		Assert.Contains("  Region=West, Year=2025, Amount=25004", text);
		// A separate request with another region and a single year shows that parameters are not
		// carried over between requests.
		Assert.Contains("  Region=North, Year=2023, Amount=23005", await host.CreateClient().GetStringAsync("/render/Sales.trdp?Region=North&Years=2023"));
	}

	[Fact]
	public async Task NamedConnectionStrings_AreReplaced_InSubreportsAndActionsToo()
	{
		using var scope = host.Services.CreateScope();
		var salesDb = scope.ServiceProvider.GetRequiredService<IConfiguration>().GetConnectionString("SalesDb");

		// The null argument passes no parameter values to the resolver.
		var report = HostFixture.Document(await scope.ServiceProvider.GetRequiredService<ICustomResolver>().ResolveReport2("Sales.trdp", null));

		// Keyed by item name over the whole tree, so a duplicate item name would make ToDictionary
		// throw.
		var sources = HostFixture.AllItems(report).OfType<DataItem>().ToDictionary(item => item.Name, item => item.DataSource);
		// Items in the main report, its subreports and its navigation targets all end up with the
		// configured SalesDb string instead of the name.
		Assert.All(new[] { "TargetsTable", "NotesTable", "MonthTable" }, name => Assert.Equal(salesDb, ((SqlDataSource)sources[name]).ConnectionString));
		// SalesTable is bound to an ObjectDataSource rather than SQL, so it has no connection
		// string to check.
		Assert.IsType<ObjectDataSource>(sources["SalesTable"]);
	}

	[Fact]
	public void ConnectionStrings_FallBackToTheOptions_AndLogWithoutTheRawString()
	{
		using var scope = host.Services.CreateScope();
		// The options resolver knows only "Other" and throws "unknown" for any other name.
		var options = Options.Create(new TelerikReportingOptions
		{
			ResolveConnectionString = name => name == "Other" ? "Host=fallback" : throw new InvalidOperationException("unknown")
		});
		// ActivatorUtilities uses these options in place of the registered ones and takes the
		// remaining dependencies from the container.
		var manager = ActivatorUtilities.CreateInstance<ConfigurationBasedReportConnectionStringManager>(scope.ServiceProvider, options);
		var xml = "<Report Name=\"Fallback\">"
			+ "<DataItem Name=\"A\"><SqlDataSource Name=\"A\" ConnectionString=\"Other\" /></DataItem>"
			+ "<DataItem Name=\"B\"><SqlDataSource Name=\"B\" ConnectionString=\"Broken\" /></DataItem>"
			+ "<DataItem Name=\"C\"><SqlDataSource Name=\"C\" ConnectionString=\"Host=raw;Port=1\" /></DataItem></Report>";

		var report = HostFixture.Document(manager.UpdateReportSource(new XmlReportSource { Xml = xml }));

		// A resolves through the options to "Host=fallback"; for B and C the resolver throws, so
		// each keeps its original value.
		Assert.Equal(["Host=fallback", "Broken", "Host=raw;Port=1"], report.Items.Select(item => ((SqlDataSource)((DataItem)item).DataSource).ConnectionString));
		Assert.Contains("Failed to resolve connection string 'Broken': unknown", host.Log.Errors);
		// The raw string is logged as "(raw connection string)", keeping its text out of the log.
		Assert.Contains("Failed to resolve connection string '(raw connection string)': unknown", host.Log.Errors);
	}

	[Fact]
	public async Task ParametersOnly_RunsOnlyTheParameterDataSources()
	{
		using var scope = host.Services.CreateScope();
		var db = scope.ServiceProvider.GetRequiredService<IReportingDbContext<Guid>>();
		// Years is given as a JArray, the shape Newtonsoft produces for a JSON array.
		var clientSource = new ClientReportSource { ParameterValues = { ["Region"] = "East", ["Years"] = new JArray(2024) } };

		var report = HostFixture.Document(await new ReportBaseDataSourceManager<Guid>(new SalesReport(db), db, clientSource, true, Source.GetParameters)
			.UpdateReportSource(new UriReportSource { Uri = SalesFile(scope) }, default));

		var yearValues = (ObjectDataSource)report.ReportParameters.Single(p => p.Name == "Years").AvailableValues.DataSource;
		// The Years parameter's available values are filled, as a list of ints with an int-typed
		// data source parameter.
		Assert.Equal([2023, 2024, 2025], (List<int>)yearValues.DataSource);
		Assert.Equal(typeof(int), yearValues.Parameters.Single().DataType);
		var rows = (ObjectDataSource)HostFixture.AllItems(report).OfType<DataItem>().Single(item => item.Name == "SalesTable").DataSource;
		// The report's own row source is left empty, so only the parameter data sources ran.
		Assert.Empty((List<SalesRow>)rows.DataSource);
	}

	[Fact]
	public async Task DeleteInstance_ClearsTheInstancesDataCache()
	{
		using var scope = host.Services.CreateScope();
		var db = scope.ServiceProvider.GetRequiredService<IReportingDbContext<Guid>>();
		// Years arrives as a list holding the string "2024", as a viewer might send it.
		var clientSource = new ClientReportSource { Report = "Sales.trdp", ParameterValues = { ["Region"] = "East", ["Years"] = new List<object> { "2024" } } };
		var instanceId = Guid.NewGuid().ToString();
		// The callback returns instanceId as the created instance, so data cached for the instance
		// sits under a key the test knows.
		ReportControllerCommon.CreateInstance<Guid>(Guid.NewGuid().ToString(), "client", clientSource, new CustomResolverController(),
			(_, _) => new JsonResult(new { InstanceId = instanceId }));
		var resolver = scope.ServiceProvider.GetRequiredService<ICustomResolver>();
		// Setting the resolver's instance ties the rows it loads to that same instance.
		resolver.controller.InstanceId = instanceId;
		// The Years=2025 passed here takes the place of the client's 2024, so SalesTable holds
		// only the East 2025 row.
		var resolved = HostFixture.Document(await resolver.ResolveReport2("Sales.trdp", [new Parameter { Name = "Years", Value = 2025 }]));
		Assert.Equal([new SalesRow("East", 2025, 25004m)], (List<SalesRow>)((ObjectDataSource)HostFixture.AllItems(resolved).OfType<DataItem>().Single(item => item.Name == "SalesTable").DataSource).DataSource);

		// Each call builds a new manager for the same client source, so any reuse of rows has to
		// come from the instance cache.
		async Task<object> Rows()
		{
			var source = await new ReportBaseDataSourceManager<Guid>(new SalesReport(db), db, clientSource, false, Source.CreateDocument)
				.UpdateReportSource(new UriReportSource { Uri = SalesFile(scope) }, default);
			return ((ObjectDataSource)HostFixture.AllItems(HostFixture.Document(source)).OfType<DataItem>().Single(item => item.Name == "SalesTable").DataSource).DataSource;
		}

		var cached = await Rows();
		// The same list object coming back shows that the second call used the cached rows instead
		// of reloading them.
		Assert.Same(cached, await Rows());
		// Deleting the instance clears its cache, so the next call has to build a new list.
		ReportControllerCommon.DeleteInstance<Guid>("client", instanceId, new CustomResolverController(), (_, _) => { });
		Assert.NotSame(cached, await Rows());
	}

	private static string SalesFile(IServiceScope scope)
		=> Path.Combine(scope.ServiceProvider.GetRequiredService<IWebHostEnvironment>().ContentRootPath, "wwwroot", "Reports", "Sales.trdp");
}
