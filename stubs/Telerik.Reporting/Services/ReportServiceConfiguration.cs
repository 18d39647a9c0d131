/*
 * Stand-in for the REST service's configuration, which a host hands to the service's controller.
 */
using Microsoft.Extensions.Configuration;
using Telerik.Reporting.Cache.Interfaces;
using Telerik.Reporting.Services.Engine;

namespace Telerik.Reporting.Services;

public interface IReportServiceConfiguration
{
	IStorage Storage { get; }

	IReportSourceResolver ReportSourceResolver { get; }

	ICompressor CacheCompressor { get; }

	string HostAppId { get; }

	IConfiguration ReportingEngineConfiguration { get; }
}

/// <summary>
/// Unlike the library's class, this stub has no ClientSessionTimeout or ReportSharingTimeout
/// setting.
/// </summary>
public class ReportServiceConfiguration : IReportServiceConfiguration
{
	public IStorage Storage { get; set; }

	public IReportSourceResolver ReportSourceResolver { get; set; }

	public ICompressor CacheCompressor { get; set; }

	public string HostAppId { get; set; }

	public IConfiguration ReportingEngineConfiguration { get; set; }
}
