using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Telerik.Reporting;
using Telerik.Reporting.Services;
using Telerik.Reporting.Services.AspNetCore;
using Talrenia.Common.Helpers;
using Talrenia.TelerikReporting.Data;
using Talrenia.TelerikReporting.Reports;

namespace Talrenia.TelerikReporting
{
    /// <summary>
    /// Resolves a report by loading it through CustomReportSourceResolver and then, when a
    /// ReportBase class is marked with a ReportAttribute for that report file, creating that class
    /// and linking it to per-instance state. That state lives in the static ReportSources and
    /// ReportControllerCommon.ReportClasses maps, keyed by controller.InstanceId. Given parameters
    /// are merged over stored values and handed to ReportBaseDataSourceManager. Connection strings
    /// are rewritten last. The synchronous ResolveReport entry point blocks on the asynchronous
    /// ResolveReport2.
    /// </summary>
    public class CustomResolver<TKey> : UriReportSourceResolver, ICustomResolver
        where TKey : struct, IEquatable<TKey>
    {
        private string dir;
        private IReportingDbContext<TKey> db;
        private readonly ILogger Logger;
        private readonly IServiceProvider serviceProvider;
        /// <summary>
        /// Static, so stored client report sources are shared by every resolver in the process and
        /// looked up by controller.InstanceId.
        /// </summary>
        internal static ConcurrentDictionary<string, ClientReportSource> ReportSources = [];

        public ICustomResolverController controller { get; private set; }
        public ReportBase reportInstance { get; set; }
        /// <summary>
        /// Wraps the token in a new CustomResolverController, which takes the third branch below
        /// when no stored entry matches its InstanceId.
        /// </summary>
        public CustomResolver(string repositoryDirectory, IServiceProvider serviceProvider, ILogger logger, CancellationToken cancellationToken)
            : this(repositoryDirectory, serviceProvider, new CustomResolverController() { CancellationToken = cancellationToken }, logger)
        {

        }

        public CustomResolver(string repositoryDirectory, IServiceProvider serviceProvider, ICustomResolverController controller, ILogger logger)
            : base(repositoryDirectory)
        {
            this.dir = repositoryDirectory;
            // GetRequiredService throws when no reporting context is registered, so construction
            // fails before any report is resolved.
            this.db = serviceProvider.GetRequiredService<IReportingDbContext<TKey>>();
            Logger = logger;
            this.controller = controller;
            // Links the controller back to this resolver.
            this.controller.resolver = this;
            this.serviceProvider = serviceProvider;
        }

        protected override ReportSource ResolveReport(string report)
        {
            // Blocks the calling thread until the asynchronous resolution finishes; no parameters
            // are passed on this path.
            return ResolveReport2(report, null).GetAwaiter().GetResult();
        }

        public virtual async Task<ReportSource> ResolveReport2(string report, ParameterCollection parameters)
        {
            try
            {
                CustomReportSourceResolver<TKey> resolver = new CustomReportSourceResolver<TKey>(dir, db, Logger);
                ReportSource source = resolver.Resolve(report, OperationOrigin.ResolveReportParameters, null);

                // Picks the first loaded type carrying a ReportAttribute whose ReportFile equals
                // the report name exactly.
                TypeWithAttribute? typeWithAttribute = TypeLoader.Instance.FindTypesWithAttribute<ReportAttribute>().Where(a => a.Attributes.OfType<ReportAttribute>().Where(b => b.ReportFile == report).FirstOrDefault() != null).FirstOrDefault();
                if (typeWithAttribute != null)
                {
                    // ActivatorUtilities passes db as an explicit argument and takes the rest of
                    // the constructor's arguments from the service provider; a type that is not a
                    // ReportBase yields null.
                    reportInstance = ActivatorUtilities.CreateInstance(serviceProvider, typeWithAttribute.Type, db) as ReportBase;
                }

                // When no type matched, reportInstance keeps whatever value it already had, so an
                // earlier or externally set instance is used here.
                if (reportInstance != null)
                {
                    ClientReportSource clientReportSource = null;
                    ReportBase reportBase;
                    // The instance already has a report class: the new object takes over its
                    // InstanceId and progress fields and replaces it in the shared map.
                    if (controller.InstanceId != null && ReportControllerCommon.ReportClasses.ContainsKey(controller.InstanceId))
                    {
                        clientReportSource = ReportSources[controller.InstanceId];
                        reportBase = ReportControllerCommon.ReportClasses[controller.InstanceId];
                        reportInstance.InstanceId = controller.InstanceId;
                        reportInstance.ProgressPercentage = reportBase.ProgressPercentage;
                        reportInstance.ProgressComplete = reportBase.ProgressComplete;
                        reportInstance.ProgressSpinner = reportBase.ProgressSpinner;
                        ReportControllerCommon.ReportClasses[controller.InstanceId] = reportInstance;
                    }
                    else if (controller.InstanceId != null && ReportSources.ContainsKey(controller.InstanceId))
                    {
                        clientReportSource = ReportSources[controller.InstanceId];
                        reportInstance.InstanceId = controller.InstanceId;
                        ReportControllerCommon.ReportClasses[controller.InstanceId] = reportInstance;
                    }
                    else if (controller is CustomResolverController)
                    {
                        reportInstance.InstanceId = controller.InstanceId;
                    }

                    if (parameters != null)
                    {
                        if (parameters.Count > 0)
                        {
                            if (clientReportSource == null)
                            {
                                clientReportSource = new ClientReportSource();
                            }

                            if (clientReportSource.ParameterValues == null)
                            {
                                clientReportSource.ParameterValues = new Dictionary<string, object?>();
                            }

                            // A copy keeps the stored values, with the given parameters over them.
                            clientReportSource = new ClientReportSource()
                            {
                                ParameterValues = new Dictionary<string, object?>(clientReportSource.ParameterValues)
                            };

                            foreach (var item in parameters)
                            {
                                clientReportSource.ParameterValues[item.Name] = item.Value;
                            }

                            // The parameters are also appended to the resolved source's own
                            // parameter list.
                            source.Parameters.AddRange(parameters);
                        }
                    }

                    // The data source manager gets the instance, the merged values, the
                    // controller's ParametersOnly flag and source, and its cancellation token.
                    source = await new ReportBaseDataSourceManager<TKey>(reportInstance, db, clientReportSource, controller.ParametersOnly, controller.source).UpdateReportSource(source, controller.CancellationToken);
                }
                else if (parameters != null)
                {
                    source.Parameters.AddRange(parameters);
                }

                // This step runs last, on the source returned by the data source manager.
                ConfigurationBasedReportConnectionStringManager connectionStringManager = serviceProvider.GetRequiredService<ConfigurationBasedReportConnectionStringManager>();
                source = connectionStringManager.UpdateReportSource(source);

                return source;
            }
            catch (Exception ex)
            {
                // Logs the report name and rethrows the same exception, so callers still see the
                // failure.
                Logger.LogError(ex, "Error resolving report '{Report}'", report);
                throw;
            }
        }
    }
}
