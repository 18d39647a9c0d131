/*
 * Stand-in for the engine's report processor. It does no layout and no export formats: whatever
 * the format, the document is plain text computed from the report. The text holds the report's
 * name, each report parameter's name and value (a value passed with the report source wins over
 * the report's own), and for the report and each data item the rows that its data source gives.
 * A SqlDataSource is only named with its connection string; no connection is made. Subreports are
 * rendered in place, indented.
 */
using System.Collections;
using System.Text;

namespace Telerik.Reporting.Processing;

public class RenderingResult
{
	public string Format { get; init; }

	public byte[] DocumentBytes { get; init; }
}

public class ReportProcessor
{
	public RenderingResult RenderReport(string format, ReportSource reportSource, Hashtable deviceInfo, CancellationToken cancellationToken = default)
	{
		var text = new StringBuilder();
		Render(reportSource, text, "", cancellationToken);
		return new RenderingResult { Format = format, DocumentBytes = Encoding.UTF8.GetBytes(text.ToString()) };
	}

	private static void Render(ReportSource reportSource, StringBuilder text, string indent, CancellationToken cancellationToken)
	{
		cancellationToken.ThrowIfCancellationRequested();
		var report = reportSource.LoadReport();
		text.AppendLine($"{indent}Report {report.Name}");
		foreach (var parameter in report.ReportParameters)
		{
			var value = reportSource.Parameters.LastOrDefault(p => p.Name == parameter.Name)?.Value ?? parameter.Value;
			text.AppendLine($"{indent}Parameter {parameter.Name} = {Format(value)}");
		}

		RenderData(report.Name, report.DataSource, text, indent);
		RenderItems(report, text, indent, cancellationToken);
	}

	private static void RenderItems(ReportItemBase parent, StringBuilder text, string indent, CancellationToken cancellationToken)
	{
		foreach (var item in parent.Items)
		{
			if (item is DataItem dataItem)
			{
				RenderData(dataItem.Name, dataItem.DataSource, text, indent);
			}
			else if (item is SubReport { ReportSource: not null } subReport)
			{
				Render(subReport.ReportSource, text, indent + "  ", cancellationToken);
			}

			RenderItems(item, text, indent, cancellationToken);
		}
	}

	private static void RenderData(string itemName, object dataSource, StringBuilder text, string indent)
	{
		switch (dataSource)
		{
			case null:
				break;
			case SqlDataSource sql:
				text.AppendLine($"{indent}{itemName}: SqlDataSource {sql.Name} ({sql.ConnectionString})");
				break;
			case ObjectDataSource objectDataSource:
				text.AppendLine($"{indent}{itemName}:");
				var rows = objectDataSource.DataSource is IEnumerable list and not string ? list.Cast<object>() : [objectDataSource.DataSource];
				foreach (var row in rows)
				{
					text.AppendLine($"{indent}  {FormatRow(row)}");
				}
				break;
			default:
				throw new NotSupportedException($"Data source type '{dataSource.GetType()}' is not supported.");
		}
	}

	private static string FormatRow(object row) => row == null || row is string || row.GetType().IsPrimitive
		? Format(row)
		: string.Join(", ", row.GetType().GetProperties().Select(p => $"{p.Name}={Format(p.GetValue(row))}"));

	private static string Format(object value) => value is IEnumerable list and not string
		? string.Join(",", list.Cast<object>())
		: Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture);
}
