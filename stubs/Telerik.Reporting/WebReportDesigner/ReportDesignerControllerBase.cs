/*
 * Stand-in for the web report designer service: a controller base whose routed, virtual actions
 * list the definition folders and reports, get, save and delete a definition through the
 * configured definition storage.
 */
using Microsoft.AspNetCore.Mvc;

namespace Telerik.WebReportDesigner.Services.Controllers;

public abstract class ReportDesignerControllerBase : ControllerBase
{
	private readonly IReportDesignerServiceConfiguration configuration;

	protected ReportDesignerControllerBase(IReportDesignerServiceConfiguration configuration)
	{
		this.configuration = configuration;
	}

	[HttpGet("definitionfolders")]
	public virtual async Task<IActionResult> GetFolder(string uri)
	{
		try
		{
			return Ok(await ((IAssetsStorage)configuration.DefinitionStorage).GetFolderAsync(uri));
		}
		catch (ResourceFolderNotFoundException)
		{
			return NotFound();
		}
	}

	[HttpGet("definitions")]
	public virtual IActionResult ListDefinitions() => Ok(configuration.DefinitionStorage.ListDefinitions());

	[HttpGet("definitions/{definitionId}")]
	public virtual IActionResult GetDefinition(string definitionId)
		=> configuration.DefinitionStorage.GetDefinition(definitionId) is { } definition ? File(definition, "application/octet-stream") : NotFound();

	[HttpPut("definitions/{definitionId}")]
	public virtual async Task<IActionResult> SaveDefinition(string definitionId)
	{
		using var body = new MemoryStream();
		await Request.Body.CopyToAsync(body);
		configuration.DefinitionStorage.SaveDefinition(definitionId, body.ToArray());
		return NoContent();
	}

	[HttpDelete("definitions/{definitionId}")]
	public virtual IActionResult DeleteDefinition(string definitionId)
	{
		configuration.DefinitionStorage.DeleteDefinition(definitionId);
		return NoContent();
	}
}
