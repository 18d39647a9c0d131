/*
 * Contract for rendering a named report with parameters into document bytes, PDF by default.
 */
using Telerik.Reporting;

namespace Talrenia.TelerikReporting;

public interface ITelerikHelper
{
	Task<byte[]> RenderReport(string ReportName, ParameterCollection ParameterCollection, string Format = "PDF",
		CancellationToken cancellationToken = default);
}
