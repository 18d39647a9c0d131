/*
 * Stand-in for the REST report viewer service: a controller base whose routed, virtual actions a
 * host's ReportsController inherits and may override. It works through ReportEngine, built from
 * the ReportServiceConfiguration that the host passes in.
 */
using Microsoft.AspNetCore.Mvc;
using Telerik.Reporting.Services.Engine;

namespace Telerik.Reporting.Services.AspNetCore;

/// <summary>The report and parameter values a viewer asks for.</summary>
public class ClientReportSource
{
	public string Report { get; set; }

	public IDictionary<string, object> ParameterValues { get; set; } = new Dictionary<string, object>();
}

public class CreateDocumentArgs
{
	public string Format { get; set; }
}

public abstract class ReportsControllerBase : ControllerBase
{
	private readonly ReportEngine engine;

	protected ReportsControllerBase(IReportServiceConfiguration configuration)
	{
		engine = new ReportEngine(configuration);
	}

	protected IReportEngine Engine => engine;

	[HttpPost("clients")]
	public virtual IActionResult RegisterClient() => new JsonResult(new { ClientId = engine.RegisterClient() });

	[HttpPost("clients/{clientID}/parameters")]
	public virtual IActionResult GetParameters(string clientID, [FromBody] ClientReportSource reportSource)
		=> new JsonResult(engine.GetParameters(reportSource));

	[HttpPost("clients/{clientID}/instances")]
	public virtual IActionResult CreateInstance(string clientID, [FromBody] ClientReportSource reportSource)
		=> new JsonResult(new { InstanceId = engine.CreateInstance(clientID, reportSource) });

	[HttpDelete("clients/{clientID}/instances/{instanceID}")]
	public virtual IActionResult DeleteInstance(string clientID, string instanceID)
	{
		engine.DeleteInstance(clientID, instanceID);
		return NoContent();
	}

	[HttpPost("clients/{clientID}/instances/{instanceID}/documents")]
	public virtual IActionResult CreateDocument(string clientID, string instanceID, [FromBody] CreateDocumentArgs args)
		=> new JsonResult(new { DocumentId = engine.CreateDocument(clientID, instanceID, args) });

	[HttpGet("clients/{clientID}/instances/{instanceID}/documents/{documentID}/info")]
	public virtual IActionResult GetDocumentInfo(string clientID, string instanceID, string documentID)
		=> new JsonResult(engine.GetDocumentInfo(clientID, instanceID, documentID));

	/// <summary>
	/// This stub always sends the document as text/plain, whatever format was requested; the real
	/// service sends each document with the content type of its rendered format.
	/// </summary>
	[HttpGet("clients/{clientID}/instances/{instanceID}/documents/{documentID}")]
	public virtual IActionResult GetDocument(string clientID, string instanceID, string documentID)
		=> File(engine.GetDocument(clientID, instanceID, documentID), "text/plain");
}
