/*
 * Options of the reporting library, bound by the host from configuration.
 */
namespace Talrenia.TelerikReporting;

public class TelerikReportingOptions
{
	/// <summary>
	/// A document that the viewer stops asking about for this long is deleted; each GetDocumentInfo
	/// call starts the wait again.
	/// </summary>
	public int RenderPageTimeoutSeconds { get; set; } = 60;

	/// <summary>A document not ready this long after its first GetDocumentInfo call is deleted.</summary>
	public int RenderReportTimeoutSeconds { get; set; } = 600;

	/// <summary>
	/// Gives the connection string for a name (or raw value) that configuration does not hold;
	/// null or empty leaves the value as it is.
	/// </summary>
	public Func<string, string> ResolveConnectionString { get; set; }
}
