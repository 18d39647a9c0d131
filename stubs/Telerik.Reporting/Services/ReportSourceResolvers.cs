/*
 * Stand-in for the REST service's report source resolution: the service asks the configured
 * resolver for the report source of a report name.
 */
namespace Telerik.Reporting.Services;

public enum OperationOrigin
{
	ResolveReportParameters,
	CreateReportInstance,
	GenerateReportDocument
}

public interface IReportSourceResolver
{
	ReportSource Resolve(string report, OperationOrigin operationOrigin, IDictionary<string, object> currentParameterValues);
}

/// <summary>Resolves a report name to the definition file of that name in a folder.</summary>
public class UriReportSourceResolver : IReportSourceResolver
{
	private readonly string repositoryDirectory;

	public UriReportSourceResolver(string repositoryDirectory)
	{
		this.repositoryDirectory = repositoryDirectory;
	}

	public ReportSource Resolve(string report, OperationOrigin operationOrigin, IDictionary<string, object> currentParameterValues)
		=> ResolveReport(report);

	protected virtual ReportSource ResolveReport(string report)
	{
		var path = Path.Combine(repositoryDirectory, report);
		return File.Exists(path) ? new UriReportSource { Uri = path } : throw new FileNotFoundException($"Report '{report}' was not found.", path);
	}
}
