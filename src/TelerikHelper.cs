/*
 * Renders a named report to document bytes by asking the injected ICustomResolver for a report
 * source built from the given parameters, then rendering it with a new ReportProcessor in the
 * requested format and an empty device-info table. Any failure is logged with the report name and
 * format, then rethrown unchanged.
 */
using System.Globalization;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using Telerik.Reporting;
using Telerik.Reporting.Cache.Interfaces;
using Telerik.Reporting.Processing;
using Telerik.Reporting.Services;

namespace Talrenia.TelerikReporting;

public class TelerikHelper : ITelerikHelper
{
	public TelerikHelper(ICustomResolver reportSourceResolver, ILogger<TelerikHelper> logger)
	{
		this.reportSourceResolver = reportSourceResolver;
		Logger = logger;
	}

	public virtual async Task<byte[]> RenderReport(string ReportName, ParameterCollection ParameterCollection, string Format = "PDF",
		CancellationToken cancellationToken = default)
	{
		try
		{
			var reportProcessor = new ReportProcessor();
			var deviceInfo = new System.Collections.Hashtable();

			var reportSource = await reportSourceResolver.ResolveReport2(ReportName, ParameterCollection);

			// Captures the current culture and puts it back once RenderReport returns or throws, so
			// the caller's thread keeps the culture it had even if rendering changes it.
			var ci = CultureInfo.CurrentCulture;
			RenderingResult result;
			try
			{
				result = reportProcessor.RenderReport(Format, reportSource, deviceInfo, cancellationToken);
			}
			finally
			{
				CultureInfo.CurrentCulture = ci;
			}

			return result.DocumentBytes;
		}
		catch (Exception e)
		{
			Logger.LogError(e, "Error rendering report '{ReportName}' as {Format}", ReportName, Format);
			throw;
		}
	}

	private readonly ICustomResolver reportSourceResolver;

	private readonly ILogger<TelerikHelper> Logger;
}
