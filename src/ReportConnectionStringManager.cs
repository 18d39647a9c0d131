/*
 * Sets the connection strings of a report's SqlDataSources before it is rendered. This base class
 * gives every data item the one connection string it was made with; subclasses decide per data
 * source by overriding SetConnectionString.
 */
using System.Data.Common;
using Microsoft.Data.SqlClient;
using Telerik.Reporting;

namespace Talrenia.TelerikReporting;

public class ReportConnectionStringManager
{
	private readonly string connectionString;

	public ReportConnectionStringManager(IServiceProvider serviceProvider, string connectionString)
	{
		this.connectionString = connectionString;
	}

	/// <summary>
	/// Registers the SQL Server client factory under its invariant name, so data sources can open
	/// SQL Server connections.
	/// </summary>
	public static void RegisterSqlClientProvider()
	{
		DbProviderFactories.RegisterFactory("Microsoft.Data.SqlClient", SqlClientFactory.Instance);
	}

	/// <summary>
	/// Loads the report of a URI, instance or XML report source, sets its connection strings and
	/// returns it as an InstanceReportSource with the source's parameters. Null stays null.
	/// </summary>
	public ReportSource UpdateReportSource(ReportSource reportSource)
	{
		if (reportSource == null)
		{
			return null;
		}

		Report report = reportSource switch
		{
			UriReportSource uri => LoadPackagedReport(uri.Uri),
			InstanceReportSource instance => (Report)instance.ReportDocument,
			XmlReportSource xml => ReportBaseDataSourceManager<Guid>.DeserializeReport(xml),
			_ => throw new NotImplementedException("Handler for the used ReportSource type is not implemented.")
		};
		SetConnectionString(report);

		var instanceReportSource = new InstanceReportSource { ReportDocument = report };
		instanceReportSource.Parameters.AddRange(reportSource.Parameters);
		return instanceReportSource;
	}

	private static Report LoadPackagedReport(string path)
	{
		using var stream = File.OpenRead(path);
		return new ReportPackager().Unpackage(stream);
	}

	protected virtual void SetConnectionString(ReportItemBase reportItemBase)
	{
		foreach (var item in reportItemBase.Items)
		{
			if (item is DataItem { DataSource: SqlDataSource sqlDataSource })
			{
				ApplyConnectionString(sqlDataSource, connectionString);
			}

			SetConnectionString(item);
		}
	}

	protected void ApplyConnectionString(SqlDataSource sqlDataSource, string connectionString)
	{
		sqlDataSource.ConnectionString = connectionString;
	}
}
