/*
 * Starts the example web host in memory for the tests, points it at a test database, and adds a
 * logger that queues error messages. Every class in the "host" collection shares one instance of
 * the host. Parallel test runs are switched off for the assembly, so tests that use the shared
 * host and database run one at a time. Static helpers walk a resolved report's item tree,
 * following subreports and navigate-to-report actions.
 */
using System.Collections.Concurrent;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Telerik.Reporting;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Talrenia.TelerikReporting.Tests;

/// <summary>The example host on a test database of the local PostgreSQL, with its error logs kept for the tests.</summary>
public class HostFixture : WebApplicationFactory<Program>
{
	/// <summary>
	/// Registered as a logging provider below, so tests can assert on error messages the host logs.
	/// </summary>
	public LogSink Log { get; } = new();

	/// <summary>
	/// This sets DefaultConnection for the host to a dedicated test database on the local server.
	/// </summary>
	protected override void ConfigureWebHost(IWebHostBuilder builder) => builder
		.ConfigureAppConfiguration(configuration => configuration.AddInMemoryCollection(new Dictionary<string, string>
		{
			["ConnectionStrings:DefaultConnection"] = "Host=127.0.0.1;Port=5432;Database=talrenia_reporting_tests;Username=postgres"
		}))
		.ConfigureLogging(logging => logging.AddProvider(Log));

	/// <summary>Every item of a report, with those of its subreports and navigate-to-report actions.</summary>
	public static IEnumerable<ReportItemBase> AllItems(ReportItemBase parent) => parent.Items.SelectMany(item => new[] { item }
		.Concat(AllItems(item))
		.Concat(item is SubReport subReport ? AllItems(Document(subReport.ReportSource)) : [])
		.Concat(item.Action is NavigateToReportAction action ? AllItems(Document(action.ReportSource)) : []));

	/// <summary>
	/// The casts are unchecked, so a source that is not an InstanceReportSource holding a Report
	/// throws InvalidCastException; the helpers work only on fully resolved sources.
	/// </summary>
	public static Report Document(ReportSource source) => (Report)((InstanceReportSource)source).ReportDocument;
}

public sealed class LogSink : ILoggerProvider, ILogger
{
	/// <summary>
	/// A concurrent queue, because the host may log from several threads at once.
	/// </summary>
	public ConcurrentQueue<string> Errors { get; } = new();

	/// <summary>
	/// One object serves as the logger for every category.
	/// </summary>
	public ILogger CreateLogger(string categoryName) => this;

	public IDisposable BeginScope<TState>(TState state) => null;

	/// <summary>
	/// Only Error and Critical pass; lower levels are dropped.
	/// </summary>
	public bool IsEnabled(LogLevel logLevel) => logLevel >= LogLevel.Error;

	public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception exception, Func<TState, Exception, string> formatter)
	{
		if (IsEnabled(logLevel))
		{
			// Only the formatted message is kept, so assertions compare exact message text.
			Errors.Enqueue(formatter(state, exception));
		}
	}

	public void Dispose()
	{
	}
}

/// <summary>
/// The "host" name ties each test class to the one shared HostFixture.
/// </summary>
[CollectionDefinition("host")]
public class HostCollection : ICollectionFixture<HostFixture>;
