/*
 * Extends the report source resolver with an async resolve that takes parameters. It also exposes
 * a controller holding per-request state: instance id, cancellation token, a parameters-only flag,
 * the kind of call being served, and a link back to the resolver.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Caching.Memory;
using Telerik.Reporting;
using Telerik.Reporting.Services;
using Talrenia.TelerikReporting.Reports;

namespace Talrenia.TelerikReporting;

public interface ICustomResolver : IReportSourceResolver
{
	Task<ReportSource> ResolveReport2(string report, ParameterCollection parameters);

	public ICustomResolverController controller { get; }
	public ReportBase reportInstance { get; set; }
}

public interface ICustomResolverController
{
	public string InstanceId {get; set;}
	CancellationToken CancellationToken { get;}
	public bool ParametersOnly {get; set;}
	Source source { get; set; }
	ICustomResolver resolver {get; set;}
}

public enum Source
{
	CreateInstance = 0,
	CreateDocument = 1,
	GetParameters = 2,
	Other = 3
}
