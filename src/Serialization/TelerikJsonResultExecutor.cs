/*
 * Receives the executor that was registered before it and keeps it as the inner executor. For each
 * JsonResult it either writes the value to the response body itself or passes the whole result on
 * to that inner executor unchanged.
 */
using System.Text.Json;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Infrastructure;

namespace Talrenia.TelerikReporting.Serialization;

/// <summary>
/// An <see cref="IActionResultExecutor{JsonResult}"/> that decides the JSON
/// serializer at execution time.
/// <list type="bullet">
/// <item><description>
///   If the <c>JsonResult.SerializerSettings</c> value is a
///   <see cref="JsonSerializerOptions"/>, the payload is serialized with
///   System.Text.Json using those options.
/// </description></item>
/// <item><description>
///   Otherwise the call is delegated to the default Newtonsoft executor, which
///   supports Telerik's <c>DataSourceResult</c> / <c>WrappedJsonResult</c>.
/// </description></item>
/// </list>
/// </summary>
public sealed class TelerikJsonResultExecutor : IActionResultExecutor<JsonResult>
{
	private readonly IActionResultExecutor<JsonResult> _newtonsoftExecutor;

	public TelerikJsonResultExecutor(IActionResultExecutor<JsonResult> newtonsoftExecutor)
	{
		_newtonsoftExecutor = newtonsoftExecutor;
	}

	public async Task ExecuteAsync(ActionContext context, JsonResult result)
	{
		if (result.SerializerSettings is JsonSerializerOptions stjOptions)
		{
			var response = context.HttpContext.Response;
			// When the result sets no content type, UTF-8 JSON is used. The status code is set
			// only when the result carries one; otherwise the response keeps its current code.
			response.ContentType = result.ContentType ?? "application/json; charset=utf-8";
			if (result.StatusCode is int statusCode)
			{
				response.StatusCode = statusCode;
			}

			// Serializes against the runtime type, so properties declared only on a derived type
			// are still written. A null value falls back to object and writes a JSON null.
			// RequestAborted stops the write when the client disconnects.
			await JsonSerializer.SerializeAsync(response.Body, result.Value, result.Value?.GetType() ?? typeof(object),
				stjOptions, context.HttpContext.RequestAborted);

			return;
		}

		await _newtonsoftExecutor.ExecuteAsync(context, result);
	}

	private static readonly JsonSerializerOptions _fallbackStjOptions = new(JsonSerializerDefaults.Web);
}
