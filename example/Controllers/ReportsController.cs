/*
 * Serves the report viewer's REST routes under api/reports. Each overridden action passes its
 * arguments, the injected resolver controller and the matching base action as a delegate to
 * ReportControllerCommon, which decides whether and how the base action runs. GetProgress adds one
 * route of its own that reads a report's progress by instance id.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Options;
using Telerik.Reporting.Services;
using Telerik.Reporting.Services.AspNetCore;

namespace Talrenia.TelerikReporting.Example.Controllers;

/// <summary>The viewer's REST service, with each call handed through ReportControllerCommon.</summary>
[Route("api/reports")]
public class ReportsController(ReportServiceConfiguration configuration, ICustomResolverController resolverController,
	IOptions<TelerikReportingOptions> options) : ReportsControllerBase(configuration)
{
	public override IActionResult GetParameters(string clientID, [FromBody] ClientReportSource reportSource)
		=> ReportControllerCommon.GetParameters<Guid>(clientID, reportSource, resolverController, base.GetParameters);

	/// <summary>
	/// Each call makes a new Guid string and passes it ahead of the client id.
	/// </summary>
	public override IActionResult CreateInstance(string clientID, [FromBody] ClientReportSource reportSource)
		=> ReportControllerCommon.CreateInstance<Guid>(Guid.NewGuid().ToString(), clientID, reportSource, resolverController, base.CreateInstance);

	public override IActionResult DeleteInstance(string clientID, string instanceID)
	{
		// The lambda drops the base action's result.
		ReportControllerCommon.DeleteInstance<Guid>(clientID, instanceID, resolverController, (client, instance) => base.DeleteInstance(client, instance));
		// The response is 204 No Content whatever the base action returned.
		return NoContent();
	}

	public override IActionResult CreateDocument(string clientID, string instanceID, [FromBody] CreateDocumentArgs args)
		=> ReportControllerCommon.CreateDocument(clientID, instanceID, args, resolverController, base.CreateDocument);

	/// <summary>
	/// This action passes the controller itself and the current bound options, not the resolver
	/// controller.
	/// </summary>
	public override IActionResult GetDocumentInfo(string clientID, string instanceID, string documentID)
		=> ReportControllerCommon.GetDocumentInfo(this, base.GetDocumentInfo, options.Value, clientID, instanceID, documentID);

	/// <summary>
	/// Extra route GET api/reports/instances/{instanceID}/progress, which the base controller
	/// lacks. The status object is returned as JSON.
	/// </summary>
	[HttpGet("instances/{instanceID}/progress")]
	public ReportProgressStatus GetProgress(string instanceID) => ReportControllerCommon.GetProgress(instanceID);
}
