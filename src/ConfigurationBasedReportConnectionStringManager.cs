using System;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Telerik.Reporting;

namespace Talrenia.TelerikReporting
{
    /// <summary>
    /// Custom <see cref="ReportConnectionStringManager"/> that adds
    /// <see cref="IConfiguration"/>-based connection string resolution, with an optional
    /// fallback resolver.
    /// </summary>
    public class ConfigurationBasedReportConnectionStringManager : ReportConnectionStringManager
    {
        private readonly IConfiguration configuration;
        private readonly Func<string, string> resolveConnectionString;
        private readonly ILogger<ConfigurationBasedReportConnectionStringManager> logger;

        /// <summary>
        /// Gets a service of type <see cref="ReportConnectionStringManager"/> from the supplied DI container.
        /// </summary>
        ///
        /// <param name="serviceProvider">
        /// A DI container.
        /// </param>
        /// <param name="configuration">
        /// An application configuration.
        /// </param>
        /// <param name="options">
        /// Telerik reporting options (holds optional <see cref="TelerikReportingOptions.ResolveConnectionString"/>).
        /// </param>
        /// <param name="logger">
        /// Optional logger used when <paramref name="options"/>' resolver throws.
        /// </param>
        [ActivatorUtilitiesConstructor]
        public ConfigurationBasedReportConnectionStringManager(
            IServiceProvider serviceProvider,
            IConfiguration configuration,
            IOptions<TelerikReportingOptions> options,
            ILogger<ConfigurationBasedReportConnectionStringManager> logger = null)
            : base(serviceProvider, string.Empty)
        {
            this.configuration = configuration;
            this.resolveConnectionString = options?.Value?.ResolveConnectionString;
            this.logger = logger;
        }

        /// <summary>
        /// Legacy constructor kept for backwards binary/source compatibility. It does not
        /// wire a <see cref="TelerikReportingOptions.ResolveConnectionString"/> fallback —
        /// new code should register <see cref="TelerikReportingOptions"/> and switch to the
        /// options-based constructor.
        /// </summary>
        ///
        /// <param name="serviceProvider">
        /// A DI container.
        /// </param>
        /// <param name="configuration">
        /// An application configuration.
        /// </param>
        [Obsolete("Use the constructor that accepts IOptions<TelerikReportingOptions> for fallback support.")]
        public ConfigurationBasedReportConnectionStringManager(
            IServiceProvider serviceProvider,
            IConfiguration configuration)
            : this(serviceProvider, configuration, Options.Create(new TelerikReportingOptions()), null)
        {
        }

        /// <summary>
        /// Sets validated connection strings on report data sources within a report item's children.
        /// </summary>
        ///
        /// <param name="reportItemBase">
        /// The report item for which connection strings are to be set.
        /// </param>
        protected override void SetConnectionString(ReportItemBase reportItemBase)
        {
            if (reportItemBase.Items.Count < 1)
            {
                return;
            }

            // Handle report-level data sources (both from MappedDataItem and ReportParameter)
            if (reportItemBase is Report report)
            {
                // Handle MappedDataItem SqlDataSource (report-level data source)
                if (report.DataSource is SqlDataSource mappedSqlDataSource)
                {
                    string connectionString = GetConnectionStringByName(mappedSqlDataSource.ConnectionString);
                    if (!string.IsNullOrEmpty(connectionString))
                    {
                        ApplyConnectionString(mappedSqlDataSource, connectionString);
                    }
                }

                // Handle ReportParameter available values
                foreach (ReportParameter parameter in report.ReportParameters)
                {
                    if (parameter.AvailableValues.DataSource is SqlDataSource availableValuesDataSource)
                    {
                        string avConnectionString = GetConnectionStringByName(availableValuesDataSource.ConnectionString);
                        if (!string.IsNullOrEmpty(avConnectionString))
                        {
                            ApplyConnectionString(availableValuesDataSource, avConnectionString);
                        }
                    }
                }
            }

            // Recurse into child items
            foreach (ReportItemBase item in reportItemBase.Items)
            {
                SetConnectionString(item);

                if (item.Action is NavigateToReportAction navigateToReportAction)
                {
                    navigateToReportAction.ReportSource = UpdateReportSource(navigateToReportAction.ReportSource);
                }

                if (item is SubReport subReport)
                {
                    subReport.ReportSource = UpdateReportSource(subReport.ReportSource);
                }
                else if (item is DataItem dataItem)
                {
                    if (dataItem.DataSource is SqlDataSource sqlDS)
                    {
                        string connectionString = GetConnectionStringByName(sqlDS.ConnectionString);
                        if (!string.IsNullOrEmpty(connectionString))
                        {
                            ApplyConnectionString(sqlDS, connectionString);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Resolves an application configuration connection string name or a raw
        /// connection string value to an actual connection string. If the value matches a
        /// key in the application <see cref="IConfiguration"/> (via
        /// <see cref="ConfigurationExtensions.GetConnectionString(IConfiguration, string)"/>),
        /// the corresponding value is returned; otherwise the optional resolver is tried and,
        /// failing that, the input is returned unchanged.
        /// </summary>
        ///
        /// <param name="connectionStringNameOrValue">
        /// The connection string name or value.
        /// </param>
        ///
        /// <returns>
        /// The connection string.
        /// </returns>
        private string GetConnectionStringByName(string connectionStringNameOrValue)
        {
            if (string.IsNullOrEmpty(connectionStringNameOrValue))
            {
                return connectionStringNameOrValue;
            }

            bool isRawConnectionString = connectionStringNameOrValue.Contains(";");
            if (!isRawConnectionString)
            {
                string resolved = configuration.GetConnectionString(connectionStringNameOrValue);
                if (!string.IsNullOrEmpty(resolved))
                {
                    return resolved;
                }
            }

            if (resolveConnectionString != null)
            {
                try
                {
                    string fallback = resolveConnectionString(connectionStringNameOrValue);
                    if (!string.IsNullOrEmpty(fallback))
                    {
                        return fallback;
                    }
                }
                catch (Exception ex)
                {
                    string loggedName = isRawConnectionString ? "(raw connection string)" : connectionStringNameOrValue;
                    logger?.LogError(
                        $"Failed to resolve connection string '{loggedName}': {ex.Message}");
                }
            }

            return connectionStringNameOrValue;
        }
    }
}
