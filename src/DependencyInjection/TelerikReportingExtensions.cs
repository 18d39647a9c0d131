/*
 * Registers the reporting services. Report definitions are stored in the database, and designer
 * settings and resources go under a per-host temp folder. It also adds the custom resolver, the
 * rendering helper that uses it, SQL Server distributed locking, cache storage with a no-op
 * compressor, and the ReportServiceConfiguration that ties the storage, resolver and compressor
 * together. IReportSourceResolver is forwarded to ICustomResolver, so both resolve to the same
 * scoped instance. AddTelerikReporting ends by wrapping the JSON result executor, so a Newtonsoft
 * executor must already be registered when it is called.
 */
using Medallion.Threading;
using Medallion.Threading.SqlServer;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Infrastructure;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Telerik.Reporting;
using Telerik.Reporting.Cache.Interfaces;
using Telerik.Reporting.Services;
using Telerik.Reporting.XmlSerialization;
using Telerik.WebReportDesigner.Services;
using Talrenia.TelerikReporting.Reports;

namespace Talrenia.TelerikReporting.DependencyInjection;

public static class TelerikReportingExtensions
{
	public static void AddTelerikReporting<TKey>(this IServiceCollection services)
		where TKey : struct, IEquatable<TKey>
	{
		// Lets report data sources open SQL Server connections through the connection string
		// manager.
		ReportConnectionStringManager.RegisterSqlClientProvider();
		services.AddScoped<IDefinitionStorage, DbDefinitionStorage<TKey>>();
		// These are singletons, so the storage folders are computed once, on first resolution,
		// from ReportingStorageRoot.
		services.AddSingleton<ISettingsStorage>(sp => new FileSettingsStorage(Path.Combine(ReportingStorageRoot(sp), "Settings")));
		services.AddSingleton<IResourceStorage>(sp => new ResourceStorage(Path.Combine(ReportingStorageRoot(sp), "Resources")));
		// TryAdd keeps a designer configuration that the host registered earlier; only if none
		// exists is one built from the storages above.
		services.TryAddScoped<IReportDesignerServiceConfiguration>(sp => new ReportDesignerServiceConfiguration
		{
			DefinitionStorage = sp.GetRequiredService<IDefinitionStorage>(),
			ResourceStorage = sp.GetRequiredService<IResourceStorage>(),
			SettingsStorage = sp.GetRequiredService<ISettingsStorage>()
		});

		services.AddScoped<ICustomResolverController, CustomResolverController>();

		// Report files are looked up under wwwroot/Reports in the content root.
		services.AddScoped<ICustomResolver>(sp =>
			new CustomResolver<TKey>(Path.Combine(sp.GetService<IWebHostEnvironment>().ContentRootPath, "wwwroot", "Reports"), sp,
				sp.GetRequiredService<ICustomResolverController>(), sp.GetRequiredService<ILogger<CustomResolver<TKey>>>()));

		services.AddScoped<IReportSourceResolver>(sp => sp.GetRequiredService<ICustomResolver>());
		services.AddScoped<ITelerikHelper, TelerikHelper>();

		// An existing lock provider is kept; otherwise locks use the "DefaultConnection"
		// connection string.
		services.TryAddSingleton<IDistributedLockProvider>(sp =>
		{
			var config = sp.GetRequiredService<IConfiguration>();
			var connectionString = config.GetConnectionString("DefaultConnection");
			return new SqlDistributedSynchronizationProvider(connectionString);
		});
		services.AddScoped<IStorage, CustomCacheStorage>();
		services.AddScoped<Telerik.Reporting.Services.Engine.ICompressor, NoOpCacheCompressor>();

		services.AddTransient<ConfigurationBasedReportConnectionStringManager>();
		services.AddScoped<ReportServiceConfiguration>(sp =>
		{
			var config = sp.GetRequiredService<IConfiguration>();
			var environment = sp.GetRequiredService<IWebHostEnvironment>();
			// With no configured HostAppId the id is the entry assembly name plus the environment,
			// e.g. "Shop.Web" and "Development" give "Shop.Web.Development", as for the storage
			// folders. Otherwise the configured HostAppId is used.
			var hostAppId = string.IsNullOrWhiteSpace(sp.GetService<IOptions<ReportServiceConfiguration>>()?.Value?.HostAppId)
				? System.Reflection.Assembly.GetEntryAssembly().GetName().Name + "." + environment.EnvironmentName
				: sp.GetService<IOptions<ReportServiceConfiguration>>().Value.HostAppId;
			return new ReportServiceConfiguration
			{
				ReportingEngineConfiguration = config,
				HostAppId = hostAppId,
				Storage = sp.GetRequiredService<IStorage>(),
				ReportSourceResolver = sp.GetRequiredService<IReportSourceResolver>(),
				CacheCompressor = sp.GetRequiredService<Telerik.Reporting.Services.Engine.ICompressor>()
			};
		});

		AddTelerikReportingJsonResultExecutor(services);
	}

	/// <summary>
	/// Registers <see cref="Serialization.TelerikJsonResultExecutor"/>, which decides the JSON
	/// serializer at execution time: System.Text.Json when the
	/// <c>JsonResult.SerializerSettings</c> value is a <see
	/// cref="System.Text.Json.JsonSerializerOptions"/>, otherwise the default
	/// Newtonsoft executor (needed for Telerik <c>DataSourceResult</c> /
	/// <c>WrappedJsonResult</c> payloads).
	/// All JSON results go through this executor, so it must wrap Newtonsoft —
	/// never replace it.
	/// Call after <c>AddNewtonsoftJson()</c>.
	/// </summary>
	public static IServiceCollection AddTelerikReportingJsonResultExecutor(this IServiceCollection services)
	{
		// The last registration is the one DI resolves for a single service, so that is the one
		// being wrapped. If there is none, the call fails immediately.
		var existing = services.LastOrDefault(d => d.ServiceType == typeof(IActionResultExecutor<JsonResult>))
			?? throw new InvalidOperationException(
				$"AddNewtonsoftJson() must be called before {nameof(AddTelerikReportingJsonResultExecutor)}().");

		// The new descriptor is added after the existing one, so it wins resolution. It keeps the
		// existing lifetime and rebuilds the inner executor from whichever form the old descriptor
		// used: a fixed instance, a factory, or a type created through ActivatorUtilities.
		services.Add(ServiceDescriptor.Describe(
			typeof(IActionResultExecutor<JsonResult>),
			sp =>
			{
				var inner = (IActionResultExecutor<JsonResult>)
					(existing.ImplementationInstance
						?? existing.ImplementationFactory?.Invoke(sp)
						?? ActivatorUtilities.CreateInstance(sp, existing.ImplementationType!));
				return new Serialization.TelerikJsonResultExecutor(inner);
			},
			existing.Lifetime));

		return services;
	}

	/// <summary>
	/// With no HostAppId this gives, for example, &lt;temp&gt;/Telerik
	/// Reporting/Shop.Web.Development; the settings and resources folders are created beneath that
	/// path.
	/// </summary>
	private static string ReportingStorageRoot(IServiceProvider sp)
	{
		// Use the per-project unique HostAppId (same key as the host-app cache
		// partition) so two host apps on this machine never read each other's
		// temp settings / resources.
		var hostAppId = sp.GetService<IOptions<ReportServiceConfiguration>>()?.Value?.HostAppId;
		var segment = string.IsNullOrWhiteSpace(hostAppId)
			? System.Reflection.Assembly.GetEntryAssembly().GetName().Name + "." + sp.GetService<IWebHostEnvironment>()?.EnvironmentName
			: hostAppId;
		return Path.Combine(Path.GetTempPath(), "Telerik Reporting", segment);
	}
}
