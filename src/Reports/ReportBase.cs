/*
 * Base of a report class: a class marked with ReportAttribute for a report file, whose
 * ReportParameter properties get the request's parameter values and whose ReportDataSource methods
 * give the rows of the report's data sources. A data method may report its progress here; the
 * viewer reads it by instance id.
 */
namespace Talrenia.TelerikReporting.Reports;

public abstract class ReportBase
{
	public string InstanceId { get; set; }

	public decimal ProgressPercentage { get; set; }

	public bool ProgressComplete { get; set; }

	public bool ProgressSpinner { get; set; }
}
