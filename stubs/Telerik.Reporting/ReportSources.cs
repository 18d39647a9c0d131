/*
 * Stand-in for the engine's report sources: where a report definition comes from, with the
 * parameter values to render it with.
 */
using Telerik.Reporting.XmlSerialization;

namespace Telerik.Reporting;

public abstract class ReportSource
{
	public ParameterCollection Parameters { get; } = [];

	internal abstract Report LoadReport();
}

/// <summary>A report definition file, by its path.</summary>
public class UriReportSource : ReportSource
{
	public string Uri { get; set; }

	internal override Report LoadReport()
	{
		using var stream = File.OpenRead(Uri);
		return new ReportPackager().Unpackage(stream);
	}
}

public class InstanceReportSource : ReportSource
{
	public IReportDocument ReportDocument { get; set; }

	internal override Report LoadReport() => (Report)ReportDocument;
}

/// <summary>A report definition held as XML text.</summary>
public class XmlReportSource : ReportSource
{
	public string Xml { get; set; }

	internal override Report LoadReport() => (Report)new ReportXmlSerializer().Deserialize(System.Xml.XmlReader.Create(new StringReader(Xml)));
}
