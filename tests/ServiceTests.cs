/*
 * Checks the services that AddTelerikReporting registers in the example host. One scoped object
 * must serve both ICustomResolver and IReportSourceResolver. The service configuration's HostAppId
 * must end with the environment name, and registration on a bare collection must throw. The test
 * also checks which serializer the JsonResult executor picks.
 */
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Abstractions;
using Microsoft.AspNetCore.Mvc.Infrastructure;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.DependencyInjection;
using Talrenia.TelerikReporting.DependencyInjection;
using Telerik.Reporting.Services;

namespace Talrenia.TelerikReporting.Tests;

[Collection("host")]
public class ServiceTests(HostFixture host)
{
	[Fact]
	public void AddTelerikReporting_SharesOneScopedResolver_AndNeedsNewtonsoft()
	{
		using var scope = host.Services.CreateScope();
		using var other = host.Services.CreateScope();
		var resolver = scope.ServiceProvider.GetRequiredService<ICustomResolver>();

		// The same object within one scope, but a different one in another scope, shows a single
		// scoped registration behind both interfaces.
		Assert.Same(resolver, scope.ServiceProvider.GetRequiredService<IReportSourceResolver>());
		Assert.NotSame(resolver, other.ServiceProvider.GetRequiredService<IReportSourceResolver>());
		Assert.EndsWith("." + scope.ServiceProvider.GetRequiredService<IWebHostEnvironment>().EnvironmentName, scope.ServiceProvider.GetRequiredService<ReportServiceConfiguration>().HostAppId);
		// On an empty ServiceCollection with nothing else registered, AddTelerikReporting throws
		// InvalidOperationException.
		Assert.Throws<InvalidOperationException>(() => new ServiceCollection().AddTelerikReporting<Guid>());
	}

	[Fact]
	public async Task JsonExecutor_UsesSystemTextJsonOnlyForItsOptions()
	{
		using var scope = host.Services.CreateScope();
		var executor = scope.ServiceProvider.GetRequiredService<IActionResultExecutor<JsonResult>>();

		// Runs the executor against a fresh HttpContext, capturing the response body in a memory
		// stream.
		async Task<(int Status, string Body)> Execute(JsonResult result)
		{
			var context = new DefaultHttpContext { RequestServices = scope.ServiceProvider };
			var body = new MemoryStream();
			context.Response.Body = body;
			await executor.ExecuteAsync(new ActionContext(context, new RouteData(), new ActionDescriptor()), result);
			return (context.Response.StatusCode, Encoding.UTF8.GetString(body.ToArray()));
		}

		// A JsonResult that carries JsonSerializerOptions is written with those options, keeping
		// PascalCase "InstanceId" and applying its 202 status.
		Assert.Equal((202, "{\"InstanceId\":\"a\"}"), await Execute(new JsonResult(new { InstanceId = "a" }, new JsonSerializerOptions()) { StatusCode = 202 }));
		// Without options, the host's default JSON settings apply: camelCase "instanceId" and
		// status 200.
		Assert.Equal((200, "{\"instanceId\":\"a\"}"), await Execute(new JsonResult(new { InstanceId = "a" })));
	}
}
