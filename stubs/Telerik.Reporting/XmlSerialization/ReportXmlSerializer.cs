/*
 * Stand-in for the engine's XML report serializer. It reads this stand-in's own plain format:
 *
 *   <Report Name="Sales">
 *     <ReportParameter Name="Region" Value="North"> [<SqlDataSource/> for its available values] </ReportParameter>
 *     [<SqlDataSource/> the report's own data source]
 *     <Item Name="Detail">                 a plain container item
 *       <DataItem Name="Table">            a data-bound item
 *         <SqlDataSource Name="Rows" ConnectionString="Db" SelectCommand="...">
 *           <Parameter Name="@Id" Value="=Parameters.Id.Value"/>
 *         </SqlDataSource>
 *         <NavigateToReportAction> [a report source] </NavigateToReportAction>
 *       </DataItem>
 *       <SubReport Name="Notes"> [a report source] </SubReport>
 *     </Item>
 *   </Report>
 *
 * A report source is <UriReportSource Uri="..."/>, <InstanceReportSource><Report/></InstanceReportSource>
 * or <XmlReportSource>xml text</XmlReportSource>.
 */
using System.Xml;
using System.Xml.Linq;

namespace Telerik.Reporting.XmlSerialization;

public class ReportXmlSerializer
{
	public object Deserialize(XmlReader reader) => ReadReport(XElement.Load(reader));

	private static Report ReadReport(XElement element)
	{
		var report = new Report { DataSource = ReadDataSource(element) };
		foreach (var parameter in element.Elements("ReportParameter"))
		{
			var reportParameter = new ReportParameter { Name = (string)parameter.Attribute("Name"), Value = (string)parameter.Attribute("Value") };
			reportParameter.AvailableValues.DataSource = ReadDataSource(parameter);
			report.ReportParameters.Add(reportParameter);
		}

		return ReadItem(element, report);
	}

	private static T ReadItem<T>(XElement element, T item) where T : ReportItemBase
	{
		item.Name = (string)element.Attribute("Name");
		foreach (var child in element.Elements())
		{
			switch (child.Name.LocalName)
			{
				case "Item":
					item.Items.Add(ReadItem(child, new ReportItemBase()));
					break;
				case "DataItem":
					item.Items.Add(ReadItem(child, new DataItem { DataSource = ReadDataSource(child) }));
					break;
				case "SubReport":
					item.Items.Add(ReadItem(child, new SubReport { ReportSource = ReadReportSource(child) }));
					break;
				case "NavigateToReportAction":
					item.Action = new NavigateToReportAction { ReportSource = ReadReportSource(child) };
					break;
			}
		}

		return item;
	}

	private static SqlDataSource ReadDataSource(XElement parent)
	{
		var element = parent.Element("SqlDataSource");
		if (element == null)
		{
			return null;
		}

		var dataSource = new SqlDataSource
		{
			Name = (string)element.Attribute("Name"),
			ConnectionString = (string)element.Attribute("ConnectionString"),
			SelectCommand = (string)element.Attribute("SelectCommand")
		};
		dataSource.Parameters.AddRange(element.Elements("Parameter")
			.Select(p => new SqlDataSourceParameter { Name = (string)p.Attribute("Name"), Value = (string)p.Attribute("Value") }));
		return dataSource;
	}

	private static ReportSource ReadReportSource(XElement parent)
	{
		var element = parent.Elements().FirstOrDefault(e => e.Name.LocalName.EndsWith("ReportSource"));
		return element?.Name.LocalName switch
		{
			null => null,
			"UriReportSource" => new UriReportSource { Uri = (string)element.Attribute("Uri") },
			"InstanceReportSource" => new InstanceReportSource { ReportDocument = ReadReport(element.Element("Report")) },
			"XmlReportSource" => new XmlReportSource { Xml = element.Value },
			_ => throw new XmlException($"Unknown report source '{element.Name}'.")
		};
	}
}
